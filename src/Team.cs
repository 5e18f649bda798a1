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

    internal static class Teams
    {
        /// <summary>The three teams in value order, which is also the wheel's order.</summary>
        internal static readonly Team[] All = { Team.Slimes, Team.Wolves, Team.Draugr };
    }
}
