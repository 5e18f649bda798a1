namespace NorriRio
{
    internal enum SpawnDecision
    {
        Wait,
        HasTeam,
        Open,
        FarFromTemple
    }

    /// <summary>
    /// Decides, once per spawn, whether the wheel opens. The check stays pending while the world, the
    /// intro or the temple is not ready, and ends with the first real decision.
    /// </summary>
    internal sealed class SpawnGate
    {
        internal const float TempleRadius = 35f;

        public bool Pending { get; private set; }

        public void Start() => Pending = true;

        public void Cancel() => Pending = false;

        /// <summary>
        /// The distance to the temple is measured horizontally, as ResolveRoll measures it.
        /// </summary>
        public SpawnDecision Evaluate(bool worldReady, bool intro, bool hasTeam, bool hasTemple,
            float playerX, float playerZ, float templeX, float templeZ)
        {
            if (!worldReady || intro || !hasTemple)
                return SpawnDecision.Wait;
            Pending = false;
            if (hasTeam)
                return SpawnDecision.HasTeam;
            float x = playerX - templeX, z = playerZ - templeZ;
            return x * x + z * z <= TempleRadius * TempleRadius ? SpawnDecision.Open : SpawnDecision.FarFromTemple;
        }
    }
}
