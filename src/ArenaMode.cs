/*
 * Runs Portal Arena as a fixed sequence of hooks. OnTakeSpawn raises the setup flags.
 * OnTakeStarted gives every player the mode's Portal Gun and starts a two-phase clock.
 * OnPhaseEnded uses the phase index to end Setup by locking placement and freezing everyone at
 * spawn, then ends Get ready by releasing them with damage on.
 */
namespace PortalGun
{
    // Arena: a setup phase in which every player holds the mode's Portal Gun and nobody takes
    // damage, then a get-ready phase with everyone frozen at spawn, then the fight.
    internal sealed class ArenaMode : PortalMode
    {
        /// <summary>
        /// Only the second phase has a fixed length; Setup's length comes from the mode settings.
        /// </summary>
        private const float GetReadySeconds = 3f;

        public override PortalModeKind Kind { get { return PortalModeKind.Arena; } }
        public override string Name { get { return "Portal Arena"; } }

        public static void Init() { PortalModes.Register(new ArenaMode()); }

        public override void OnTakeSpawn()
        {
            ModeWeapons.HoldMapWeapons = true;
            ModeDamage.NoDamage = true;
            ModePlayers.VoidRescue = true;
            PortalLifetime.KeepPairsOfDeadOwners = true;
        }

        public override void OnTakeStarted()
        {
            foreach (ModePlayer p in ModePlayers.All())
                ModeWeapons.GiveModePortalGun(p.Id);
            PhaseClock.Start(new Phase[] { new Phase("Setup", PortalModes.Settings.SetupTime),
                             new Phase("Get ready", GetReadySeconds) });
        }

        public override void OnPhaseEnded(int index, Phase phase, bool last)
        {
            // Index 0 is Setup. Any other index can only be Get ready, since just two phases are
            // started, and its end begins the fight.
            if (index == 0)
            {
                ModeWeapons.TakeAllGiven();
                PortalLifetime.PlacementLocked = true;
                ModePlayers.SendAllToSpawn();
                foreach (ModePlayer p in ModePlayers.All())
                    ModePlayers.Freeze(p.Id, true);
                ModeWeapons.HoldMapWeapons = false;
            }
            else
            {
                foreach (ModePlayer p in ModePlayers.All())
                    ModePlayers.Freeze(p.Id, false);
                ModeDamage.NoDamage = false;
                ModePlayers.VoidRescue = false;
            }
        }
    }
}
