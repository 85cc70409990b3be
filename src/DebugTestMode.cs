/*
 * Runs a scripted test on exploration maps for the host, driven by four config entries that Init
 * binds. Tick watches a toggle key and, while TestMode is on, forces this mode through
 * PortalModes. Once the mode is forced, the Take callbacks give everyone the mode's Portal gun and
 * run a four-phase clock. As each phase ends, the players' and weapons' rules change. Tick reads
 * the entries, so it does nothing until Init has bound them.
 */
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace PortalGun
{
    internal sealed class DebugTestMode : PortalMode
    {
        const string Section = "Portal modes debug";
        static ConfigEntry<bool> _always;
        static ConfigEntry<Key> _key;
        static ConfigEntry<bool> _endsTake;
        static ConfigEntry<float> _setup;
        static readonly DebugTestMode Instance = new DebugTestMode();
        /// <summary>
        /// Set when the key stops the mode, so Tick does not force it straight back while TestMode
        /// is on. Pressing the key again to start the mode clears it.
        /// </summary>
        static bool _stoppedByKey;

        public override PortalModeKind Kind { get { return PortalModeKind.Off; } }

        public override string Name { get { return "the debug test mode"; } }

        public static void Init(ConfigFile config)
        {
            _always = config.Bind(Section, "TestMode", false, "Host only, exploration maps only. Run the debug test mode on every Take instead of the Portal mode (it walks through the framework's building blocks).");
            _key = config.Bind(Section, "TestKey", Key.K, "Host only. Starts the debug test mode at once, or stops it. Exploration maps only.");
            _endsTake = config.Bind(Section, "TestEndsTake", true, "The debug test mode ends the Take with no score after its last phase, so the script starts over.");
            _setup = config.Bind(Section, "TestSetupTime", 12f, "Seconds of the debug test mode's Setup phase.");
        }

        // Polls the key, and runs on Takes while TestMode is on.
        public static void Tick()
        {
            // A null _always means Init has not run yet, and the other entries are bound alongside
            // it, so they are null too.
            if (_always == null || !ModeNet.IsServer || !GameAccess.InExplorationMap()) return;
            var keyboard = Keyboard.current;
            var pauseManager = PauseManager.Instance;
            // Key presses are ignored while the chat or pause menu is open, so typing the key's
            // letter in chat does not toggle the mode.
            var typing = pauseManager != null && (pauseManager.chatting || pauseManager.pause);
            if (keyboard != null && !typing && DebugCommands.On && _key.Value != Key.None && keyboard[_key.Value].wasPressedThisFrame)
            {
                if (PortalModes.IsForced(Instance))
                {
                    _stoppedByKey = true;
                    PortalModes.Force(null, true);
                    Plugin.Log.LogInfo("Debug test mode stopped");
                }
                else
                {
                    _stoppedByKey = false;
                    Plugin.Log.LogInfo("Debug test mode started");
                    PortalModes.Force(Instance, true);
                }
                // Returning here keeps the TestMode branch below from forcing the mode again in
                // the same frame the key stopped it.
                return;
            }
            if (_always.Value && !_stoppedByKey && !PortalModes.IsForced(Instance))
            {
                PortalModes.Force(Instance, false);
            }
        }

        public override void OnTakeSpawn()
        {
            // These flags hold through the Setup, Frozen and Blindfold phases. Case 2 of
            // OnPhaseEnded turns the first three off as the Fight begins.
            ModeWeapons.HoldMapWeapons = true;
            ModeDamage.NoDamage = true;
            ModePlayers.VoidRescue = true;
            PortalLifetime.KeepPairsOfDeadOwners = true;
        }

        public override void OnTakeStarted()
        {
            foreach (var player in ModePlayers.All()) ModeWeapons.GiveModePortalGun(player.Id);
            // With the default setup of 12 s, the script lasts 12 + 6 + 4 + 15 = 37 s. The index
            // that OnPhaseEnded receives is the phase that has just ended.
            PhaseClock.Start(new[]
            {
                new Phase("Setup", _setup.Value),
                new Phase("Frozen", 6f),
                new Phase("Blindfold", 4f),
                new Phase("Fight", 15f)
            });
        }

        public override void OnPhaseEnded(int index, Phase phase, bool last)
        {
            switch (index)
            {
                case 0:
                    // Setup is over: no more Portal gun for anyone
                    ModeWeapons.TakeAllGiven();
                    PortalLifetime.PlacementLocked = true;
                    ModePlayers.SendAllToSpawn();
                    foreach (var player in ModePlayers.All()) ModePlayers.Freeze(player.Id, true);
                    break;
                case 1:
                    foreach (var player in ModePlayers.All()) ModePlayers.Blindfold(player.Id, true);
                    break;
                case 2:
                    foreach (var player in ModePlayers.All())
                    {
                        ModePlayers.Blindfold(player.Id, false);
                        ModePlayers.Freeze(player.Id, false);
                    }
                    ModeDamage.NoDamage = false;
                    ModePlayers.VoidRescue = false;
                    ModeWeapons.HoldMapWeapons = false;
                    break;
                // Of the four phases, only index 3, the end of Fight, reaches this case.
                default:
                    if (_endsTake.Value) TakeResult.EndNoScore("the debug test mode's script is over");
                    break;
            }
        }

        public override void OnPlayerDied(int playerId)
        {
            Plugin.Log.LogInfo("Debug test mode: player " + playerId + " died");
        }
    }
}
