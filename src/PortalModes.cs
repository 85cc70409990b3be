using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// Server side glue between the hosted Take and whichever Portal mode that Take is played in.
    /// Everything here runs on the host only and pushes its results to the clients through ModeServer.
    /// </summary>
    internal static class PortalModes
    {
        private static readonly Dictionary<PortalModeKind, PortalMode> Registered =
            new Dictionary<PortalModeKind, PortalMode>();

        private static PortalModeConfig _settings = PortalModeConfig.Defaults;
        private static PortalMode _active;
        private static PortalMode _forced;        // a host debug override
        private static bool _takeStarted;
        private static int _lastSpawnFrame = -1;
        private static PortalModeKind _warnedMissing = PortalModeKind.Off;

        /// <summary>The registered mode for a menu entry, or null while it is not built yet.</summary>
        internal static PortalMode Get(PortalModeKind kind)
        {
            return Registered.TryGetValue(kind, out PortalMode mode) ? mode : null;
        }

        /// <summary>The mode being played right now, or null in normal play.</summary>
        public static PortalMode Active => _active;

        /// <summary>Settings of the Take being played.</summary>
        public static PortalModeConfig Settings => _settings;

        /// <summary>True while the active mode's gameplay is running (after TakeStarted).</summary>
        public static bool TakeStarted => _takeStarted;

        /// <summary>Registers a mode; called by each mode class at game load.</summary>
        public static void Register(PortalMode mode)
        {
            // Registering a second mode of the same kind replaces the first.
            Registered[mode.Kind] = mode;
            Plugin.Log.LogInfo($"Portal modes: {mode.Name} registered");
        }

        /// <summary>
        /// Debug tool: play exactly this mode from the next spawn, ignoring the configured type,
        /// or right away when startNow is set. A null mode stops the override.
        /// </summary>
        public static void Force(PortalMode mode, bool startNow)
        {
            if (!ModeNet.IsServer)
            {
                return;
            }

            _forced = mode;
            // Without startNow the override only takes effect at the next spawn; a null mode
            // always stops at once.
            if (!startNow && mode != null)
            {
                return;
            }

            Stop(mode != null ? "debug mode restarted" : "debug mode stopped");
            if (mode == null)
            {
                return;
            }

            Begin(mode);
            // Set before OnTakeStarted, so the round start that follows does not call
            // OnTakeStarted a second time.
            _takeStarted = true;
            Guard("OnTakeStarted", () => mode.OnTakeStarted());
        }

        /// <summary>True while this mode is the host's forced one.</summary>
        public static bool IsForced(PortalMode mode)
        {
            // The null check keeps IsForced(null) false while no override is set.
            return _forced != null && ReferenceEquals(_forced, mode);
        }

        /// <summary>
        /// Called right before the players are spawned: ends the previous Take and, while in play,
        /// starts the mode chosen for the new one. Only the first call of a frame counts.
        /// </summary>
        public static void OnBeforeSpawn()
        {
            if (!ModeNet.IsServer)
            {
                return;
            }

            // Only the first spawn call of a frame ends and begins a Take; later calls in the same
            // frame return. The frame counter is never -1, so the very first call always counts.
            if (Time.frameCount == _lastSpawnFrame)
            {
                return;     // several spawns of the same Take
            }
            _lastSpawnFrame = Time.frameCount;

            Stop("new Take");
            ModePlayers.ResetForNewTake();

            PortalMode chosen = Choose();
            if (chosen != null)
            {
                Begin(chosen);
            }
        }

        /// <summary>The game clock of the chosen Take is running.</summary>
        public static void OnRoundStarted()
        {
            // _takeStarted makes OnTakeStarted run at most once per Take, whether it came from
            // Force or from the round clock.
            if (!ModeNet.IsServer || _active == null || _takeStarted)
            {
                return;
            }

            _takeStarted = true;
            Plugin.Log.LogInfo($"Portal modes: Take started ({_active.Name})");
            // The mode is copied so the callback keeps targeting the same instance if _active
            // changes meanwhile.
            PortalMode mode = _active;
            Guard("OnTakeStarted", () => mode.OnTakeStarted());
        }

        /// <summary>Spawn finished for one player.</summary>
        public static void OnPlayerSpawned(int playerId, Vector3 position, Quaternion rotation)
        {
            ModePlayers.RecordSpawn(playerId, position, rotation);

            PortalMode mode = _active;
            if (mode != null)
            {
                Guard("OnPlayerSpawned", () => mode.OnPlayerSpawned(playerId));
            }
        }

        /// <summary>A player died.</summary>
        public static void OnPlayerDied(int playerId)
        {
            PortalMode mode = _active;
            if (mode != null)
            {
                Guard("OnPlayerDied", () => mode.OnPlayerDied(playerId));
            }

            // Uses the mode seen on entry, so the death is counted even if OnPlayerDied ended the
            // Take.
            if (mode != null)
            {
                ModeStats.Died(playerId);
            }
        }

        /// <summary>A timed phase started. Called by PhaseClock.</summary>
        internal static void OnPhaseStarted(int index, Phase phase)
        {
            PortalMode mode = _active;
            if (mode != null)
            {
                Guard("OnPhaseStarted", () => mode.OnPhaseStarted(index, phase));
            }
        }

        internal static void OnPhaseEnded(int index, Phase phase, bool last)
        {
            PortalMode mode = _active;
            if (mode != null)
            {
                Guard("OnPhaseEnded", () => mode.OnPhaseEnded(index, phase, last));
            }
        }

        /// <summary>Host tick: phase clock, mode tick, state flush.</summary>
        public static void Tick()
        {
            if (!ModeNet.IsServer)
            {
                // No longer the host: drop the mode and the override without OnTakeOver and
                // without sending anything.
                if (_active != null || _forced != null)
                {
                    _active = null;
                    _forced = null;
                    ModeServer.ResetSilently();
                }
                return;
            }

            // Left the match entirely (main menu): give the Take up, the next one starts fresh.
            if (_active != null && !InPlay())
            {
                // The debug override is also dropped, so it does not carry into the next match.
                _forced = null;
                Stop("left the match");
            }

            // Checked again because the Stop above may have cleared the mode this frame.
            if (_active != null)
            {
                PhaseClock.Tick();
                try { _active.ServerTick(); }
                catch (Exception e) { Plugin.Log.LogError("Portal modes: ServerTick failed: " + e); }
            }

            ModeServer.Tick();
        }

        /// <summary>What gets played for the next spawn; null = normal Take.</summary>
        private static PortalMode Choose()
        {
            if (!InPlay())
            {
                return null;
            }

            // The settings are taken once per Take, when it is chosen; later changes apply from
            // the next spawn.
            _settings = PortalModeSettings.Current;
            if (_forced != null)
            {
                // The override also beats Off and the Territory two-sides rule.
                return _forced;      // debug override beats the configured type
            }

            PortalModeKind kind = _settings.Mode;
            if (kind == PortalModeKind.Off)
            {
                return null;
            }

            if (kind == PortalModeKind.Territory && !PortalModeSettings.TwoSides())
            {
                // Territory is two-faction only: anything else plays as a normal Take.
                Plugin.Log.LogInfo("Portal modes: Territory needs exactly two sides; this Take is played normally");
                return null;
            }

            if (!Registered.TryGetValue(kind, out PortalMode mode))
            {
                // Warns once per missing kind; choosing another kind and coming back warns again.
                if (_warnedMissing != kind)
                {
                    _warnedMissing = kind;
                    Plugin.Log.LogWarning($"Portal modes: {PortalModeSettings.Describe(kind)} is chosen but not built yet; Takes are played normally (without Portal Guns from the map)");
                }

                return null;
            }

            return mode;
        }

        private static void Begin(PortalMode mode)
        {
            _active = mode;
            // The new Take waits for OnRoundStarted or Force before its gameplay counts as
            // started.
            _takeStarted = false;
            ModeServer.State.Mode = mode.Kind;
            ModeServer.MarkDirty();
            Plugin.Log.LogInfo($"Portal modes: new Take in {mode.Name} (Mode Portal Gun {_settings.Gun}, Hider's Portals {_settings.HidersPortals})");

            // Fresh stats per Take.
            ModeStats.Reset(mode.Kind);
            ModeStats.ResetHiders();

            // Stats are reset before OnTakeSpawn, so anything the mode records there survives.
            Guard("OnTakeSpawn", () => mode.OnTakeSpawn());
        }

        private static void Stop(string why)
        {
            PortalMode wasActive = _active;
            // Cleared before OnTakeOver, so events raised during it find no active mode.
            _active = null;
            _takeStarted = false;

            if (wasActive != null)
            {
                Plugin.Log.LogInfo($"Portal modes: {wasActive.Name} Take over ({why})");
                Guard("OnTakeOver", () => wasActive.OnTakeOver());
            }

            // The phase clock is stopped after OnTakeOver, and any pending phase continuation of
            // the old Take becomes a no-op.
            PhaseClock.Stop();
            ModeServer.ResetForNewTake();   // nothing leaks into the next Take
        }

        private static bool InPlay()
        {
            PauseManager pm = PauseManager.Instance;
            return pm != null && !pm.inMainMenu && !pm.inVictoryMenu;
        }

        /// <summary>
        /// An exception from a mode is logged and swallowed, so one failing mode callback does not
        /// break the host loop.
        /// </summary>
        private static void Guard(string what, Action call)
        {
            try { call(); }
            catch (Exception e) { Plugin.Log.LogError($"Portal modes: {what} failed: " + e); }
        }
    }

    /// <summary>
    /// Timed phases of a mode, run one after the other. A new start or a stop makes any
    /// pending continuation of the previous run a no-op (run counter).
    /// </summary>
    internal static class PhaseClock
    {
        private static Phase[] _phases = Array.Empty<Phase>();
        private static float _remaining;
        private static int _index = -1;
        private static int _run;              // incremented at every start/stop, see Advance

        public static bool Running => _index >= 0;
        public static int Index => _index;
        public static Phase Current => Running ? _phases[_index] : default;
        public static float Remaining => Running ? Mathf.Max(0f, _remaining) : 0f;

        /// <summary>Runs the phases one after the other, host only.</summary>
        public static void Start(params Phase[] phases)
        {
            if (!ModeNet.IsServer || phases == null || phases.Length == 0)
            {
                return;
            }

            _run++;
            _phases = phases;
            Begin(0);
        }

        public static void Stop()
        {
            // Counted even when nothing runs, so a continuation captured earlier also becomes a
            // no-op.
            _run++;                 // a pending continuation of the previous run becomes a no-op
            if (!Running)
            {
                return;
            }

            _index = -1;
            ModeServer.State.PhaseRunning = false;
            ModeServer.State.PhaseName = "";
            ModeServer.MarkDirty();
        }

        /// <summary>Skips the rest of the current phase (mostly for debugging), host only.</summary>
        public static void EndPhaseNow()
        {
            if (ModeNet.IsServer && Running)
            {
                Advance();
            }
        }

        /// <summary>Host frame loop: counts the current phase down.</summary>
        internal static void Tick()
        {
            if (!Running)
            {
                return;
            }

            _remaining -= Time.deltaTime;
            if (_remaining <= 0f)
            {
                Advance();
            }
        }

        private static void Begin(int index)
        {
            _index = index;
            Phase phase = _phases[index];
            _remaining = phase.Seconds;

            ModeServer.State.PhaseRunning = true;
            // The serial rises even when the same phase name repeats, so clients reset their
            // countdown for each new phase.
            ModeServer.State.PhaseSerial++;     // clients key off this, so a repeated phase still resets them
            ModeServer.State.PhaseName = phase.Name;
            ModeServer.MarkDirty();
            Plugin.Log.LogInfo($"Portal modes: phase '{phase.Name}' started ({phase.Seconds:0.#} s)");

            PortalModes.OnPhaseStarted(index, phase);
        }

        private static void Advance()
        {
            int ended = _index;
            Phase endedPhase = _phases[ended];
            bool last = ended >= _phases.Length - 1;
            int run = _run;

            // On the last phase the clock is marked stopped before OnPhaseEnded runs, so the
            // callback already sees Running false and may start a new run.
            if (last)
            {
                _index = -1;
                ModeServer.State.PhaseRunning = false;
                ModeServer.State.PhaseName = "";
                ModeServer.MarkDirty();
            }

            Plugin.Log.LogInfo($"Portal modes: phase '{endedPhase.Name}' ended");

            PortalModes.OnPhaseEnded(ended, endedPhase, last);

            // The run was captured before OnPhaseEnded, so if that callback called Start or Stop,
            // _run has moved on and the next phase of the old run is not begun over the new one.
            if (!last && run == _run)
            {
                Begin(ended + 1);
            }
        }
    }

    /// <summary>
    /// Host side flush of the mode state: dirty tracking plus a periodic re-send while the
    /// state differs from the clients' default.
    /// </summary>
    internal static class ModeServer
    {
        public static readonly ModeState State = new ModeState();

        private const float ResendInterval = 3f;
        private static readonly string DefaultSignature = new ModeState().Signature();

        /// <summary>
        /// Starting at the default signature means a default state is never sent and never re-sent
        /// on the timer.
        /// </summary>
        private static string _sentSignature = DefaultSignature;    // clients start from the default state
        private static bool _dirty;
        private static float _nextResend;

        /// <summary>Called by mode code after changing any ModeState field.</summary>
        public static void MarkDirty() => _dirty = true;

        internal static void Tick()
        {
            ModeDamage.ServerTick();
            // ModeDamage and ModeWeapons tick every host frame, also in normal play with no active
            // mode.
            ModeWeapons.ServerTick();     // must run while modes are inactive too

            // Same timed condition as in FlushState; FlushState checks it again and may still send
            // nothing.
            if (_dirty || (_sentSignature != DefaultSignature && Time.unscaledTime >= _nextResend))
            {
                FlushState();
            }
        }

        /// <summary>Sends the state when it changed or the re-send interval ran out.</summary>
        public static void FlushState()
        {
            // The timed re-send only applies once a non-default state has been sent; a state back
            // at the default is sent once and then left alone.
            bool timedResend = _sentSignature != DefaultSignature && Time.unscaledTime >= _nextResend;
            string signature = State.Signature();
            bool stateChanged = signature != _sentSignature;
            _dirty = false;

            if (!stateChanged && !timedResend)
            {
                return;
            }

            // Written after the signature is taken, just before sending, so the sent remaining
            // time is current.
            State.PhaseRemaining = PhaseClock.Remaining;
            _sentSignature = signature;
            _nextResend = Time.unscaledTime + ResendInterval;
            ModeNet.SendState(State);
        }

        /// <summary>A new match Take: the state starts over for every client.</summary>
        internal static void ResetForNewTake()
        {
            State.Reset();
            ModeWeapons.ResetForNewTake();
            ModeDamage.ResetForNewTake();
            TakeResult.ResetForNewTake();
            MarkDirty();
            // Flushing at once sends the reset state before the new Take's mode writes to it;
            // nothing is sent when the clients already hold the default.
            FlushState();
        }

        /// <summary>No longer the server: reset everything without sending.</summary>
        internal static void ResetSilently()
        {
            State.Reset();
            // Treat the clients as holding the default state, so no timed re-send happens until
            // the state changes again.
            _sentSignature = DefaultSignature;
            _dirty = false;
            ModeWeapons.ResetForNewTake();
            ModeDamage.ResetForNewTake();
            TakeResult.ResetForNewTake();
            PhaseClock.Stop();
            // PhaseClock.Stop above calls MarkDirty when a phase was running, so the dirty flag is
            // cleared again after it; otherwise the next server tick would flush.
            _dirty = false;
        }
    }

    /// <summary>What a Portal mode Take is played with.</summary>
    internal struct PortalModeConfig
    {
        public PortalModeKind Mode;
        public ModePortalGunChoice Gun;
        public HidersPortalsChoice HidersPortals;

        /// <summary>Arena Setup at the start of every Take.</summary>
        public float SetupTime;

        public float HideTime;
        public float SeekTime;

        public float TerritoryTime;
        public float ClosingTime;

        public float TrickShotsSetupTime;
        public float TrickShotsFightTime;

        /// <summary>Hide and Seek: Hiders play a forced taunt during the Seek time.</summary>
        public bool ForcedTaunt;

        /// <summary>Seconds between forced taunts, 10-120.</summary>
        public float TauntInterval;

        /// <summary>Forced taunt loudness and range, percent of a normal taunt (100-500).</summary>
        public float TauntVolume;

        /// <summary>
        /// Decoders reject any other version, and clients then fall back to Defaults, which is Off.
        /// </summary>
        private const string FormatVersion = "2";

        /// <summary>
        /// A property, so every read yields a fresh copy.
        /// </summary>
        public static PortalModeConfig Defaults => new PortalModeConfig
        {
            Mode = PortalModeKind.Off,
            Gun = ModePortalGunChoice.Launcher,
            HidersPortals = HidersPortalsChoice.Stay,
            SetupTime = 15f,
            HideTime = 20f,
            SeekTime = 90f,
            TerritoryTime = 120f,
            ClosingTime = 60f,
            TrickShotsSetupTime = 20f,
            TrickShotsFightTime = 120f,
            ForcedTaunt = false,
            TauntInterval = 30f,
            TauntVolume = 300f,
        };

        public string Encode()
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // Default settings encode as 2;Off;Launcher;Stay;15;20;90;120;60;20;120;0;30;300. The
            // invariant culture keeps '.' as the decimal mark, so ';' and ',' never clash.
            return string.Join(";",
                FormatVersion,
                Mode.ToString(),
                Gun.ToString(),
                HidersPortals.ToString(),
                SetupTime.ToString("0.##", inv),
                HideTime.ToString("0.##", inv),
                SeekTime.ToString("0.##", inv),
                TerritoryTime.ToString("0.##", inv),
                ClosingTime.ToString("0.##", inv),
                TrickShotsSetupTime.ToString("0.##", inv),
                TrickShotsFightTime.ToString("0.##", inv),
                ForcedTaunt ? "1" : "0",
                TauntInterval.ToString("0.##", inv),
                TauntVolume.ToString("0.##", inv));
        }

        public static bool TryDecode(string text, out PortalModeConfig config)
        {
            config = Defaults;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            string[] p = text.Split(';');
            // The first 11 fields are required; the three taunt fields are optional, so shorter
            // strings still decode with default taunt settings.
            if (p.Length < 11 || p[0] != FormatVersion)
            {
                return false;
            }

            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // A 12-field string still leaves ForcedTaunt at its default, because it is only read
            // together with the interval.
            if (p.Length >= 13)
            {
                config.ForcedTaunt = p[11] == "1";
                if (!float.TryParse(p[12], System.Globalization.NumberStyles.Float, inv, out config.TauntInterval))
                {
                    return false;
                }
            }

            if (p.Length >= 14 && !float.TryParse(p[13], System.Globalization.NumberStyles.Float, inv, out config.TauntVolume))
            {
                return false;
            }

            // Decoded values are not clamped; only FromConfig clamps. On a false return the config
            // may be partly filled.
            return Enum.TryParse(p[1], out config.Mode)
                && Enum.TryParse(p[2], out config.Gun)
                && Enum.TryParse(p[3], out config.HidersPortals)
                && float.TryParse(p[4], System.Globalization.NumberStyles.Float, inv, out config.SetupTime)
                && float.TryParse(p[5], System.Globalization.NumberStyles.Float, inv, out config.HideTime)
                && float.TryParse(p[6], System.Globalization.NumberStyles.Float, inv, out config.SeekTime)
                && float.TryParse(p[7], System.Globalization.NumberStyles.Float, inv, out config.TerritoryTime)
                && float.TryParse(p[8], System.Globalization.NumberStyles.Float, inv, out config.ClosingTime)
                && float.TryParse(p[9], System.Globalization.NumberStyles.Float, inv, out config.TrickShotsSetupTime)
                && float.TryParse(p[10], System.Globalization.NumberStyles.Float, inv, out config.TrickShotsFightTime);
        }
    }

    /// <summary>
    /// Portal mode settings in the config file and in the lobby: the host binds the entries,
    /// publishes the chosen values as lobby data (key "PortalModes"), and every other player
    /// reads them from there - only the host writes the lobby data.
    /// </summary>
    internal static class PortalModeSettings
    {
        private const string LobbyKey = "PortalModes";
        private const float PollInterval = 0.5f;

        private static BepInEx.Configuration.ConfigEntry<PortalModeKind> _mode;
        private static BepInEx.Configuration.ConfigEntry<ModePortalGunChoice> _gun;
        private static BepInEx.Configuration.ConfigEntry<HidersPortalsChoice> _hiders;
        private static BepInEx.Configuration.ConfigEntry<float> _setup;
        private static BepInEx.Configuration.ConfigEntry<float> _hide;
        private static BepInEx.Configuration.ConfigEntry<float> _seek;
        private static BepInEx.Configuration.ConfigEntry<float> _territory;
        private static BepInEx.Configuration.ConfigEntry<float> _closing;
        private static BepInEx.Configuration.ConfigEntry<float> _trickSetup;
        private static BepInEx.Configuration.ConfigEntry<float> _trickFight;
        private static BepInEx.Configuration.ConfigEntry<bool> _forcedTaunt;
        private static BepInEx.Configuration.ConfigEntry<float> _tauntInterval;
        private static BepInEx.Configuration.ConfigEntry<float> _tauntVolume;
        private static PortalModeConfig _current = PortalModeConfig.Defaults;

        private const string Section = "Portal modes";

        private static bool _applied;
        private static float _nextPoll;
        private static string _published;

        /// <summary>What the next Take is played with; on clients this mirrors the host's lobby data.</summary>
        public static PortalModeConfig Current => _current;

        /// <summary>True when the next Take is a Portal mode.</summary>
        public static bool ModeOn => _current.Mode != PortalModeKind.Off;

        /// <summary>True where the portal mode settings are chosen: the lobby host.</summary>
        public static bool IsChooser => PortalGunSet.IsChooser;

        public static void Init(BepInEx.Configuration.ConfigFile config)
        {
            PortalModeConfig d = PortalModeConfig.Defaults;
            _mode = config.Bind(Section, "PortalMode", d.Mode,
                "Portal mode of matches you host: Off (normal play), Arena, HideAndSeek, Territory, TrickShots, PocketPortals or Dimension. The lobby's Portal Settings panel changes this value.");
            _gun = config.Bind(Section, "ModePortalGun", d.Gun,
                "The Portal Gun every Portal mode hands out: Rail, Launcher or Mine (one Portal Mine). The lobby's Portal Settings panel changes this value.");
            _hiders = config.Bind(Section, "HidersPortals", d.HidersPortals,
                "Hide and Seek: do a Hider's Portals Stay or Clear when the Hide time ends? The lobby's Portal Settings panel changes this value.");
            _setup = config.Bind(Section, "SetupTime", d.SetupTime,
                "Portal Arena: seconds of Setup at the start of every Take.");
            _hide = config.Bind(Section, "HideTime", d.HideTime,
                "Hide and Seek: seconds of Hide time.");
            _seek = config.Bind(Section, "SeekTime", d.SeekTime,
                "Hide and Seek: seconds of Seek time.");
            _territory = config.Bind(Section, "TerritoryTimeLimit", d.TerritoryTime,
                "Territory: seconds of fighting before Closing starts.");
            _closing = config.Bind(Section, "ClosingDuration", d.ClosingTime,
                "Territory: seconds No man's land takes to reach the farthest spawn point.");
            _trickSetup = config.Bind(Section, "TrickShotsSetupTime", d.TrickShotsSetupTime,
                "Trick Shots: seconds of Setup at the start of every Take.");
            _trickFight = config.Bind(Section, "TrickShotsFightTime", d.TrickShotsFightTime,
                "Trick Shots: seconds of fighting (only Trick shots hurt) before Open fire; 0 = no Open fire.");
            _forcedTaunt = config.Bind(Section, "ForcedTaunt", d.ForcedTaunt,
                "Hide and Seek: during the Seek time every Hider plays Taunt 5 every TauntInterval seconds (a Hider's own taunt restarts their interval).");
            _tauntInterval = config.Bind(Section, "TauntInterval", d.TauntInterval,
                "Hide and Seek: seconds between Forced taunts (10 to 120).");
            _tauntVolume = config.Bind(Section, "ForcedTauntVolume", d.TauntVolume,
                "Hide and Seek: how loud the Forced taunt is and how far it carries, percent of a normal taunt (100 to 500). A Hider's own taunts stay normal.");

            LobbyDefaults.Reset(new BepInEx.Configuration.ConfigEntryBase[] { _mode, _gun, _hiders, _setup, _hide, _seek, _territory, _closing,
                _trickSetup, _trickFight, _forcedTaunt, _tauntInterval, _tauntVolume });

            _current = FromConfig();
        }

        private static PortalModeConfig FromConfig()
        {
            if (_mode == null)
            {
                return PortalModeConfig.Defaults;
            }

            return new PortalModeConfig
            {
                Mode = _mode.Value,
                Gun = _gun.Value,
                HidersPortals = _hiders.Value,
                SetupTime = Mathf.Max(0f, _setup.Value),
                HideTime = Mathf.Max(0f, _hide.Value),
                SeekTime = Mathf.Max(0f, _seek.Value),
                TerritoryTime = Mathf.Max(0f, _territory.Value),
                ClosingTime = Mathf.Max(1f, _closing.Value),
                TrickShotsSetupTime = Mathf.Max(0f, _trickSetup.Value),
                TrickShotsFightTime = Mathf.Max(0f, _trickFight.Value),
                ForcedTaunt = _forcedTaunt.Value,
                TauntInterval = Mathf.Clamp(_tauntInterval.Value, 10f, 120f),
                TauntVolume = Mathf.Clamp(_tauntVolume.Value, 100f, 500f),
            };
        }

        public static string Describe(PortalModeKind mode)
        {
            switch (mode)
            {
                case PortalModeKind.Arena:
                    return "Portal Arena";
                case PortalModeKind.HideAndSeek:
                    return "Portal Hide and Seek";
                case PortalModeKind.Territory:
                    return "Territory";
                case PortalModeKind.TrickShots:
                    return "Trick Shots";
                case PortalModeKind.PocketPortals:
                    return "Pocket Portals";
                case PortalModeKind.Dimension:
                    return "Dimension mode";
                default:
                    return "Off";
            }
        }

        public static string Describe(ModePortalGunChoice gun)
        {
            switch (gun)
            {
                case ModePortalGunChoice.Launcher:
                    return "Portal Launcher";
                case ModePortalGunChoice.Mine:
                    return "Portal Mine";
                default:
                    return "Portal Rail";
            }
        }

        /// <summary>
        /// True when exactly two sides play: connected teams in a running match, otherwise the
        /// lobby's player count.
        /// </summary>
        public static bool TwoSides()
        {
            try
            {
                // In a running match the connected teams decide; otherwise the lobby's player
                // count does.
                if (GameManager.Instance != null && ScoreManager.Instance != null && ClientInstance.playerInstances.Count > 0)
                {
                    return GameManager.Instance.GetConnectedTeams().Length == 2;
                }

                SteamLobby sl = SteamLobby.Instance;
                return sl != null && sl.players != null && sl.players.Count == 2;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Changes the chosen type (lobby host only). Territory without exactly two sides is refused.</summary>
        public static bool SetMode(PortalModeKind mode)
        {
            if (!IsChooser || _mode == null)
            {
                return false;
            }

            // Refused only at the time of choosing; a Territory already chosen stays even when the
            // sides change later.
            if (mode == PortalModeKind.Territory && !TwoSides())
            {
                return false;
            }

            _mode.Value = mode;
            ApplyNow();
            return true;
        }

        /// <summary>Changes the Mode Portal Gun (lobby host only).</summary>
        public static void SetGun(ModePortalGunChoice gun)
        {
            if (!IsChooser || _gun == null)
            {
                return;
            }

            _gun.Value = gun;
            ApplyNow();
        }

        /// <summary>Changes Hider's Portals when the Hide time ends (lobby host only).</summary>
        public static void SetHidersPortals(HidersPortalsChoice choice)
        {
            if (!IsChooser || _hiders == null)
            {
                return;
            }

            _hiders.Value = choice;
            ApplyNow();
        }

        /// <summary>Changes the Hide and Seek Forced taunt volume, percent (lobby host only).</summary>
        public static void SetTauntVolume(float percent)
        {
            if (!IsChooser || _tauntVolume == null)
            {
                return;
            }

            _tauntVolume.Value = percent;
            ApplyNow();
        }

        /// <summary>Switches the Forced taunt in Hide and Seek (lobby host only).</summary>
        public static void SetForcedTaunt(bool on)
        {
            if (!IsChooser || _forcedTaunt == null)
            {
                return;
            }

            _forcedTaunt.Value = on;
            ApplyNow();
        }

        /// <summary>A mode time of the current settings.</summary>
        public static float TimeOf(PortalModeTime which)
        {
            switch (which)
            {
                case PortalModeTime.Setup: return _current.SetupTime;
                case PortalModeTime.Hide: return _current.HideTime;
                case PortalModeTime.Seek: return _current.SeekTime;
                case PortalModeTime.Territory: return _current.TerritoryTime;
                case PortalModeTime.TrickShotsSetup: return _current.TrickShotsSetupTime;
                case PortalModeTime.TrickShotsFight: return _current.TrickShotsFightTime;
                case PortalModeTime.TauntInterval: return _current.TauntInterval;
                default: return _current.ClosingTime;
            }
        }

        /// <summary>Changes a mode time (lobby host only).</summary>
        public static void SetTime(PortalModeTime which, float seconds)
        {
            // All entries are bound together in Init, so checking one is enough.
            if (!IsChooser || _setup == null)
            {
                return;
            }

            BepInEx.Configuration.ConfigEntry<float> entry;
            switch (which)
            {
                case PortalModeTime.Setup: entry = _setup; break;
                case PortalModeTime.Hide: entry = _hide; break;
                case PortalModeTime.Seek: entry = _seek; break;
                case PortalModeTime.Territory: entry = _territory; break;
                case PortalModeTime.TrickShotsSetup: entry = _trickSetup; break;
                case PortalModeTime.TrickShotsFight: entry = _trickFight; break;
                case PortalModeTime.TauntInterval: entry = _tauntInterval; break;
                // Every unlisted time, Closing included, maps to the Closing entry; TimeOf uses
                // the same default.
                default: entry = _closing; break;
            }

            entry.Value = seconds;
            ApplyNow();
        }

        /// <summary>Makes a just applied setting effective on the same frame.</summary>
        private static void ApplyNow()
        {
            // Clearing the poll time makes the Tick below run now instead of at the next
            // half-second poll.
            _nextPoll = 0f;
            Tick();
        }

        /// <summary>Frame loop hook: the host publishes its config as lobby data, everyone else reads it.</summary>
        public static void Tick()
        {
            if (Time.unscaledTime < _nextPoll)
            {
                return;
            }

            // Set before Publish, so a failed publish can push the next poll ten seconds out.
            _nextPoll = Time.unscaledTime + PollInterval;

            PortalModeConfig resolved = _current;
            bool chooser = IsChooser;
            if (chooser)
            {
                // Territory without two sides stays Territory as a choice - sides can change - and only its Take is skipped.
                resolved = FromConfig();
                Publish(resolved.Encode());
            }
            else if (TryReadLobby(out PortalModeConfig fromLobby))
            {
                resolved = fromLobby;
            }
            else
            {
                // A client without readable lobby data plays with Defaults, which is Off.
                resolved = PortalModeConfig.Defaults;
            }

            string encoded = resolved.Encode();
            // Changes are detected by comparing encodings; the first tick always applies.
            if (_applied && encoded == _current.Encode())
            {
                return;
            }

            // The gun set is only refreshed when play switches between Off and some mode, not when
            // one mode is swapped for another.
            bool modeToggled = !_applied || (resolved.Mode != PortalModeKind.Off) != ModeOn;
            _current = resolved;
            _applied = true;
            Plugin.Log.LogInfo($"Portal mode settings: {encoded} ({(chooser ? "chosen here" : "from the host's lobby data")})");

            if (modeToggled)
            {
                PortalGunSet.Refresh();
            }

            PortalSettingsUi.Refresh();     // the values on display
        }

        private static bool TryLobby(out Steamworks.CSteamID lobby)
        {
            lobby = default;
            SteamLobby sl = SteamLobby.Instance;
            // A lobby ID of 0 counts as no lobby.
            if (sl == null || !sl.inSteamLobby || sl.CurrentLobbyID == 0)
            {
                return false;
            }

            lobby = new Steamworks.CSteamID(sl.CurrentLobbyID);
            return true;
        }

        private static void Publish(string value)
        {
            try
            {
                if (!TryLobby(out Steamworks.CSteamID lobby))
                {
                    // Forgetting the published value makes a new lobby get the settings published
                    // again.
                    _published = null;
                    return;
                }

                // Skipped only when the lobby still holds the value too, so lobby data that was
                // lost gets rewritten.
                if (_published == value && Steamworks.SteamMatchmaking.GetLobbyData(lobby, LobbyKey) == value)
                {
                    return;
                }

                // When Steam refuses the write, _published stays as it was and the next poll tries
                // again.
                if (Steamworks.SteamMatchmaking.SetLobbyData(lobby, LobbyKey, value))
                {
                    _published = value;
                    Plugin.Log.LogInfo($"Portal mode settings: published '{value}' as lobby data");
                }
            }
            catch (Exception e)
            {
                // Steam not ready yet: retry in ten seconds.
                Plugin.Log.LogWarning("Portal mode settings: could not publish lobby data: " + e.Message);
                _nextPoll = Time.unscaledTime + 10f;
            }
        }

        private static bool TryReadLobby(out PortalModeConfig config)
        {
            config = PortalModeConfig.Defaults;
            try
            {
                if (!TryLobby(out Steamworks.CSteamID lobby))
                {
                    return false;
                }

                return PortalModeConfig.TryDecode(Steamworks.SteamMatchmaking.GetLobbyData(lobby, LobbyKey), out config);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Portal mode settings: could not read lobby data: " + e.Message);
                _nextPoll = Time.unscaledTime + 10f;
                return false;
            }
        }
    }

    /// <summary>
    /// A linked portal mouth as seen by the shot solver: entering, swallowing and carrying
    /// points and directions through to the partner.
    /// </summary>
    internal sealed class LinkedPortalMouth : IShotPortal
    {
        private const float SurfaceSlack = 0.08f;
        private const float ExitGap = 0.02f;    // pokes just outside the partner

        private readonly Portal _portal;

        public LinkedPortalMouth(Portal portal)
        {
            _portal = portal;
        }

        public bool IsDoor => _portal.IsDoor;

        public bool OpenTo(Dimension dimension)
        {
            return _portal.OpenTo(dimension);
        }

        public bool TryEnter(Vector3 origin, Vector3 direction, float margin, out float distance)
        {
            distance = 0f;
            if (!_portal.IsLinked)
            {
                return false;
            }

            PortalPose pose = _portal.Pose;
            // Positive when the shot moves against the portal normal, i.e. toward its front.
            float facing = -Vector3.Dot(direction, pose.Normal);    // > 0 heading into our side of the plane
            // Parallel and grazing shots are refused; the small threshold keeps the division below
            // from producing huge distances.
            if (facing < 0.0001f)
            {
                return false;
            }

            float ahead = Vector3.Dot(origin - pose.Position, pose.Normal);
            // The origin must be strictly in front; a point on the plane or behind it does not
            // enter.
            if (ahead <= 0f)
            {
                return false;
            }

            // Distance along the shot to the plane, e.g. 2 m in front with facing 0.5 gives 4 m.
            distance = ahead / facing;
            Vector3 local = pose.ToLocal(origin + direction * distance);
            return InsideShape(local, margin);
        }

        public bool Swallows(Vector3 point, float margin)
        {
            Vector3 local = _portal.Pose.ToLocal(point);
            // Points up to 0.08 above the surface in local z count as swallowed, as does anything
            // below it.
            return local.z <= SurfaceSlack && InsideShape(local, margin);
        }

        public void Carry(ref Vector3 point, ref Vector3 direction)
        {
            PortalPose a = _portal.Pose;
            // Needs a partner; the source only hands out linked portals.
            PortalPose b = _portal.Partner.Pose;
            Quaternion turn = PortalMaths.Turn(a, b);

            // Moves the point by this portal's offset, turned onto the partner, then ExitGap along
            // the partner's normal so it starts just outside the partner.
            point = b.Position + turn * (point - a.Position) + b.Normal * ExitGap;
            direction = turn * direction;
        }

        public Vector3 CarryBack(Vector3 point)
        {
            PortalPose a = _portal.Pose;
            PortalPose b = _portal.Partner.Pose;
            Quaternion back = Quaternion.Inverse(PortalMaths.Turn(a, b));
            // Inverse turn and offset only; the exit gap added by Carry is not taken off.
            return a.Position + back * (point - b.Position);
        }

        private bool InsideShape(Vector3 local, float margin)
        {
            return _portal.Dims.InsideGrown(local, margin);
        }
    }

    /// <summary>Hands the Portal manager's currently linked portals to the shot solver.</summary>
    internal sealed class LinkedPortalSource : IShotPortalSource
    {
        /// <summary>
        /// One mouth per portal is reused across calls, and the table does not keep a destroyed
        /// portal alive.
        /// </summary>
        private readonly ConditionalWeakTable<Portal, LinkedPortalMouth> _mouths =
            new ConditionalWeakTable<Portal, LinkedPortalMouth>();

        public void Collect(List<IShotPortal> into)
        {
            IReadOnlyList<Portal> all = PortalManager.All;
            for (int i = 0; i < all.Count; i++)
            {
                // Only linked portals are handed out, so Carry always finds a partner.
                if (all[i].IsLinked)
                {
                    into.Add(_mouths.GetValue(all[i], p => new LinkedPortalMouth(p)));
                }
            }
        }
    }
}
