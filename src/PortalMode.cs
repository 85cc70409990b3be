namespace PortalGun
{
    /// <summary>
    /// A Portal mode the host can play a Take in. PortalModes calls these hooks on the host only;
    /// each one does nothing unless the mode overrides it.
    /// </summary>
    internal abstract class PortalMode
    {
        public abstract PortalModeKind Kind { get; }
        public abstract string Name { get; }

        /// <summary>The players are about to spawn for a new Take in this mode.</summary>
        public virtual void OnTakeSpawn() { }

        /// <summary>The Take's game clock started (once per Take).</summary>
        public virtual void OnTakeStarted() { }

        /// <summary>Every host frame while this mode is active.</summary>
        public virtual void ServerTick() { }

        /// <summary>The Take ended; the mode is no longer active.</summary>
        public virtual void OnTakeOver() { }

        public virtual void OnPlayerSpawned(int playerId) { }

        public virtual void OnPlayerDied(int playerId) { }

        public virtual void OnPhaseStarted(int index, Phase phase) { }

        /// <summary>A phase ran out; <paramref name="last"/> when it was the last of its run.</summary>
        public virtual void OnPhaseEnded(int index, Phase phase, bool last) { }
    }
}
