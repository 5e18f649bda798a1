namespace NorriRio
{
    /// <summary>
    /// The values are stored in the roster and in custom data, and Slimes..Draugr index the map icons
    /// as 1..3.
    /// </summary>
    internal enum Team
    {
        None = 0,
        Slimes = 1,
        Wolves = 2,
        Draugr = 3
    }
}
