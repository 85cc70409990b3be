/*
 * Polls a command file from a coroutine on a host object and runs each line in order. Commands
 * that span frames (screenshots, injected keys and mouse, waits, sweeps) are awaited as nested
 * coroutines; every other command runs inside one try/catch, so a throw becomes an error result.
 * Each command and its result text are appended to a log file. Init binds the config entries and
 * adds the component only when the debug switch is on, and it sets the paths every handler writes
 * to. Handlers share static state: the injected-input frame mark that the cursor release reads,
 * the held mouse state, the glide velocity applied in Update, and the instance that starts
 * background coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PortalGun
{
    // A file channel for tools/game.sh: while the game runs it answers what the menus and the local player look like, and
    // acts on them, so a script can take a screenshot, know which control is which and click it. Dormant unless
    // DebugCommands is on; the window never needs to be in focus.
    //
    // Commands arrive one per line in BepInEx/portalgun-cmd.txt (the file is deleted once read) and every result,
    // ok or not, is appended to BepInEx/portalgun-cmd.log as `<command><TAB><result>`:
    //   shot <name>                 write <ScreenshotDir>/<name>.png of the next frame
    //   ui-dump [all]               write <ScreenshotDir>/ui-dump.txt: every canvas, with screen rectangles
    //   click <hierarchy path>      fire the object's click event, as if a person had clicked it
    //   select <index> <path>       choose one of a dropdown's options by position
    //   key <name>                  send one Input System key, e.g. key Escape
    //   mouse left|right|middle     send a click at the current pointer position (also <button>-down / <button>-up to
    //                               hold one, move <x> <y> for where the pointer is, as fractions of the screen, and
    //                               scroll-up / scroll-down)
    //   give rail|launcher|mine|door     put an item in the player's hand
    //   give spirit <base> [player id]   give a player a Spirit version of Portal Rail|Launcher|Mine|Door: rail|launcher|mine|door
    //   give gun <prefab> [player id]    give a player any vanilla weapon, by exact prefab name (weapon-tiers lists them)
    //   portal a|b                  put a Portal down in the middle of the local player's view
    //   placement                   describe the held placeable weapons, their previews and what is placed
    //   hands                       describe both hands of the local player (hands take empties them)
    //   taunt [clip]                play a taunt through the game's own taunt logic (default 4)
    //   explore <map>               enter an exploration map by name
    //   look <yaw> <pitch>          aim the player (degrees)
    //   tp <x> <y> <z>              move the player; reports the resulting position
    //   where                       say where the local player is and which scene this is
    //   viewmodel                   write <ScreenshotDir>/viewmodel.txt: every camera on the player, the held weapon's
    //                               slot, grips and model in the eye camera's space, the box of its visible renderers,
    //                               and its lines
    //   parts [name]                write <ScreenshotDir>/parts.txt: every renderer on the held weapon whose object name
    //                               contains name (all of them without one): material, shader, queue, size, transform,
    //                               and where its bounds sit in the camera's space
    //   hand-in [name]              write <ScreenshotDir>/hand-in.txt: the player's transforms whose name contains name
    //                               (default "hand"), in the space of the held weapon's outermost mesh
    //   territory [step <m>]        say where the local player is relative to the Territory Border,
    //                               or step him any distance from it, facing it
    //   teleporters [look|shoot <index> [m]]   say which map teleporters were found, or step to and face one of them,
    //                               or check where a shot through one goes
    //   leave                       go back to the main menu
    //   wait <seconds>              pause between commands, so menu buttons have time to exist again
    internal sealed class DebugCommands : MonoBehaviour
    {
        /// <summary>
        /// Config section that both entries in Init are bound under.
        /// </summary>
        private const string Section = "Debug";

        // Leaving enough time for a frame to render and the capture to reach the disk before the next command looks again.
        private const float PollInterval = 0.25f;

        // Generous, for a slow machine rendering a large window, and because failing is cheaper than waiting forever.
        private const float ShotTimeout = 10f;

        /// <summary>
        /// False until Init has bound the entry, then the live config value. Polling only exists if
        /// the value was true when Init ran, because the component is added only then.
        /// </summary>
        public static bool On => _enabled != null && _enabled.Value;

        // The last frame that may still carry injected input, so FreeCursor does not take it for a person.
        private static int _injectedUntil = -1;

        /// <summary>
        /// Set only by the visual-test command here; "on" sets it and "off" clears it, and any
        /// other argument leaves it unchanged.
        /// </summary>
        internal static bool VisualTest { get; private set; }

        /// <summary>
        /// Shared scratch buffer for GetWorldCorners. Its contents only hold until the next
        /// ScreenRect call, which fills it again.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Harmony field accessor for WeaponHandSpawner's non-public canPlace, built once when the
        /// class initialises and called as CanPlace(spawner) in Placement.
        /// </summary>
        private static readonly AccessTools.FieldRef<WeaponHandSpawner, bool> CanPlace =
            AccessTools.FieldRefAccess<WeaponHandSpawner, bool>("canPlace");
        /// <summary>
        /// Reads a spawner's non-public position field. Placement prints it only when CanPlace is
        /// true, since it is only reported as a place where something can go.
        /// </summary>
        private static readonly AccessTools.FieldRef<WeaponHandSpawner, Vector3> PlacePosition =
            AccessTools.FieldRefAccess<WeaponHandSpawner, Vector3>("position");

        /// <summary>
        /// Null until Init binds it, which is why On checks for null before reading Value.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// The three paths are set only when the switch is on. With it off they stay null, and no
        /// component exists to read them.
        /// </summary>
        private static string _cmdFile;
        private static string _logFile;
        private static string _shotDir;
        /// <summary>
        /// Bound whether or not debug is on, so after Init it is never null. LateUpdate still
        /// checks for null in case it runs before Init.
        /// </summary>
        private static ConfigEntry<bool> _freeCursor;
        /// <summary>
        /// Set in Awake. KeyHold and Track start their background coroutines on it, so they depend
        /// on the component having been added.
        /// </summary>
        private static DebugCommands _instance;

        /// <summary>
        /// Binds both entries every time, so they appear in the config file even when off, then
        /// returns early with the switch off. Only with it on are the paths set, the game set to
        /// keep running unfocused, and the polling component added to host.
        /// </summary>
        public static void Init(ConfigFile config, GameObject host)
        {
            _enabled = config.Bind(Section, "DebugCommands", false,
                "Developer tool. Runs commands from BepInEx/portalgun-cmd.txt (screenshots, UI dumps, clicks) for tools/game.sh. Takes effect on the next game start.");
            _freeCursor = config.Bind(Section, "FreeCursor", true,
                "Developer tool, only while DebugCommands is on: undo the game's cursor lock, so a test run driven by commands does not take the mouse from whoever is using the computer. Once a person presses a key or mouse button in the game's window, the game keeps the cursor (locked and hidden in play) whenever its window has focus.");
            if (!_enabled.Value)
            {
                return;
            }

            // Trimming the trailing separator makes GetDirectoryName return the folder above
            // BepInEx rather than BepInEx itself. For example, "Game/BepInEx/" becomes
            // "Game/BepInEx", whose directory is "Game", so screenshots land in
            // "Game/PortalGunShots".
            string gameDir = Path.GetDirectoryName(Paths.BepInExRootPath.TrimEnd('/', '\\'));
            _cmdFile = Path.Combine(Paths.BepInExRootPath, "portalgun-cmd.txt");
            _logFile = Path.Combine(Paths.BepInExRootPath, "portalgun-cmd.log");
            _shotDir = Path.Combine(gameDir, "PortalGunShots");
            // A run driven by commands is normally outside the game's window.
            Application.runInBackground = true;

            // Adding the component wakes it, and Awake stores the instance. Start then begins the
            // never-ending polling loop.
            host.AddComponent<DebugCommands>();
            Plugin.Log.LogInfo("Debug commands on: polling '" + _cmdFile + "'");
        }

        private void Awake()
        {
            _instance = this;
        }

        // Set by glide: the velocity Update moves the local player at, by real time, until _glideUntil.
        private static Vector3 _glide;
        /// <summary>
        /// A Time.unscaledTime deadline. It starts at zero, so Update does nothing until the first
        /// glide command sets it in the future.
        /// </summary>
        private static float _glideUntil;

        /// <summary>
        /// Moves the character controller by _glide times the scaled frame time each frame, while
        /// the deadline is in real time. Under "timescale 0.5", a glide therefore covers half the
        /// distance in the same real seconds.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime >= _glideUntil) return;
            FirstPersonController player = GameAccess.LocalPlayer();
            // Skipped while the controller is disabled, for example during Tp's teleport. The y
            // velocity is always zero, so Move here adds no vertical motion of its own.
            if (player != null && player.characterController != null && player.characterController.enabled) player.characterController.Move(_glide * Time.deltaTime);
        }

        // Once a person presses a key or mouse button in the focused window (not counting injected frames), the game keeps
        // the cursor for the rest of the session.
        private static bool _played;

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so a release here overrides any cursor
        /// lock the game applied earlier in the same frame. With FreeCursor off it leaves the
        /// cursor to the game entirely.
        /// </summary>
        private void LateUpdate()
        {
            if (_freeCursor == null || !_freeCursor.Value) return;
            // When unfocused, the cursor is always released, even after a person has played. When
            // focused, a detected person hands it back to the game for the rest of the session.
            if (Application.isFocused)
            {
                // Presses up to OwnFrames frames after an injection are ignored, so an injected
                // key cannot flip _played. For example, an injection on frame 100 sets
                // _injectedUntil to 105, and presses on frames 100 to 105 do not count.
                if (!_played && Time.frameCount > _injectedUntil && PersonPressed())
                {
                    _played = true;
                    Plugin.Log.LogInfo("FreeCursor: a person is playing; the game keeps the cursor while its window has focus");
                }
                // A person is playing in this window, so is keeping the cursor.
                if (_played) return;
            }

            // Each property is written only when it differs, so an already free cursor is not
            // reassigned every frame.
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        /// <summary>
        /// True when any keyboard key, or the left, right or middle mouse button, went down this
        /// frame. An absent device counts as not pressed. Injected input also shows here, which is
        /// why LateUpdate checks the frame mark first.
        /// </summary>
        private static bool PersonPressed()
        {
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = UnityEngine.InputSystem.Mouse.current;
            return keyboard != null && keyboard.anyKey.wasPressedThisFrame
                || mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame || mouse.middleButton.wasPressedThisFrame);
        }

        // Queues a device state, and marks the next few frames as injected.
        private static void Inject<TState>(InputDevice device, TState state) where TState : struct, IInputStateTypeInfo
        {
            // The mark is set before the event is queued, so it already covers the frame in which
            // the Input System processes the event. A negative time lets the Input System stamp
            // the event with the current time.
            _injectedUntil = Time.frameCount + OwnFrames;
            InputSystem.QueueStateEvent(device, state, -1d);
        }

        // How many frames after an injection still count as injected.
        private const int OwnFrames = 5;

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine. This loop never exits, so polling lasts
        /// as long as the host object is active.
        /// </summary>
        private IEnumerator Start()
        {
            // Real seconds, not frames: a frame is not a steady length.
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(PollInterval);
            while (true)
            {
                yield return wait;

                // Every line in the file is run, in order, before the next poll.
                string[] commands = null;
                try
                {
                    // If the read succeeds but the delete throws, the catch still leaves commands
                    // set, and the batch runs. The file is still there, so the next poll reads and
                    // runs the same lines again.
                    if (File.Exists(_cmdFile))
                    {
                        commands = File.ReadAllLines(_cmdFile);
                        File.Delete(_cmdFile);
                    }
                }
                catch (Exception e)
                {
                    // The file may still be in use by whoever writes it; it is retried next poll.
                    Plugin.Log.LogInfo("Debug commands: could not read the command file yet: " + e.Message);
                }

                if (commands == null) continue;
                foreach (string raw in commands)
                {
                    string line = raw.Trim();
                    // Blank lines and lines starting with # are skipped without a log entry, so a
                    // command file can carry notes.
                    if (line.Length == 0 || line.StartsWith("#")) continue;

                    // Each command gets its own Result. Yielding the Run enumerator runs it as a
                    // nested coroutine, so the next line starts only after this one has finished,
                    // including any waits inside it.
                    Result result = new Result();
                    yield return Run(line, result);
                    // A handler that never set Text is logged as "ok".
                    Append(line, result.Text ?? "ok");
                }
            }
        }

        /// <summary>
        /// Tabs in the command become spaces, so the first tab on a log line always separates
        /// command from result. Newlines in the result become spaces, so an entry does not break
        /// across lines.
        /// </summary>
        private static void Append(string command, string result)
        {
            try
            {
                // AppendAllText creates the log on first use and adds to it after that; nothing
                // here ever clears it.
                File.AppendAllText(_logFile, command.Replace('\t', ' ') + "\t" + result.Replace('\n', ' ') + "\n");
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("Debug commands: could not write the result log: " + e.Message);
            }
            // Also echoed to the BepInEx log, even when the file append failed.
            Plugin.Log.LogInfo("Debug command '" + command + "': " + result);
        }

        /// <summary>
        /// Splits at the first space: the word before it is the command, and everything after it,
        /// trimmed, is the argument. Commands that span frames sit in the outer switch, because C#
        /// forbids a yield inside a try that has a catch. All the others run in the inner switch,
        /// where any exception becomes an error result.
        /// </summary>
        private static IEnumerator Run(string line, Result result)
        {
            int space = line.IndexOf(' ');
            string cmd = space < 0 ? line : line.Substring(0, space);
            // For example, "select 2 Canvas/Menu/Drop" gives cmd "select" and arg "2
            // Canvas/Menu/Drop". A line with no space gives the whole line as the command and an
            // empty argument.
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (cmd)
            {
                case "shot":
                    yield return Shot(arg, result);
                    break;
                case "key":
                    yield return Key(arg, result);
                    break;
                case "sound-log":
                    result.Text = SoundLog.Set(arg);
                    break;
                // Logs whatever audio the game plays for the given number of seconds.
                case "listen":
                    // Invariant culture, so "0.5" parses the same whatever the machine's locale.
                    // Zero and negative durations are refused.
                    if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds <= 0f)
                    {
                        result.Text = "error: listen <seconds>";
                        break;
                    }
                    // The callback fills the result when listening ends, because a coroutine
                    // cannot return a value to the caller.
                    yield return SoundLog.Listen(seconds, t => result.Text = t);
                    break;
                // Walks the local player by hand for a short real time, and then lets go.
                case "glide":
                    // Needs exactly three numbers. The second one is the z velocity, because glide
                    // never moves vertically.
                    float[] glideArgs = Numbers(arg);
                    if (glideArgs == null || glideArgs.Length != 3) { result.Text = "error: glide <vx> <vz> <seconds>"; break; }
                    // A new glide replaces any running one. The command returns at once and Update
                    // does the moving. For example, "glide 0 2 3" moves along world +z, not the
                    // player's facing, at 2 m/s for 3 real seconds.
                    _glide = new Vector3(glideArgs[0], 0f, glideArgs[1]);
                    _glideUntil = Time.unscaledTime + glideArgs[2];
                    result.Text = string.Format("ok gliding at ({0:0.##}, {1:0.##}) m/s for {2:0.##} s", glideArgs[0], glideArgs[1], glideArgs[2]);
                    break;
                // Aims the local player over a grid of yaws and pitches and reports where the held Portal Mine can be placed.
                case "mine-sweep":
                    yield return MineSweep(arg, result);
                    break;
                // Holds Input System keys down across real frames.
                case "key-hold":
                    // Returns as soon as the hold has started, so later lines run while the keys
                    // are still down.
                    result.Text = KeyHold(arg);
                    break;
                // Logs the other players' positions and playing sounds for a set time.
                case "track":
                    // Also returns at once; the logging runs on in its own coroutine.
                    result.Text = Track(arg);
                    break;
                case "mouse":
                    yield return Mouse(arg, result);
                    break;
                case "hold":
                    yield return Hold(arg, result);
                    break;
                case "wait":
                    // Negative or unparsable pauses are refused, and the pause does not start.
                    if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float pause) || pause < 0f)
                    {
                        result.Text = "error: wait needs a number of seconds";
                        break;
                    }
                    // Real time, so a slowed timescale does not lengthen the pause.
                    yield return new WaitForSecondsRealtime(pause);
                    result.Text = "ok";
                    break;
                default:
                    // Every handler below returns its text without yielding, so this one try/catch
                    // can turn any exception into an "error:" result while the polling loop
                    // carries on.
                    try
                    {
                        switch (cmd)
                        {
                            case "ui-dump":
                                // Only the exact argument "all" expands inactive subtrees; any
                                // other argument behaves as none.
                                result.Text = UiDump(arg == "all");
                                break;
                            case "adv-hint":
                                result.Text = PortalSettingsUi.DebugHint(arg);
                                break;
                            case "open-portal-settings":
                                result.Text = PortalSettingsUi.DebugOpen();
                                break;
                            case "close-portal-settings":
                                result.Text = PortalSettingsUi.DebugClose();
                                break;
                            case "click":
                                result.Text = Click(arg);
                                break;
                            case "select":
                                result.Text = Select(arg);
                                break;
                            case "hit":
                                result.Text = Hit(arg);
                                break;
                            case "give":
                                result.Text = Give(arg);
                                break;
                            case "visual-test":
                                // Anything other than on or off is refused, and the flag keeps its
                                // value.
                                if (arg != "on" && arg != "off") { result.Text = "error: visual-test on|off"; break; }
                                VisualTest = arg == "on";
                                result.Text = VisualTest ? "ok visual test: no Mine Pull, no walking through Portals" : "ok visual test off";
                                break;
                            case "timescale":
                                // Accepts values above 0 and up to 4, so zero, which would stop
                                // scaled time, is refused. For example, "timescale 0.25" slows
                                // play to a quarter while polling, waits and screenshot timeouts
                                // still run in real seconds.
                                if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float scale) || scale <= 0f || scale > 4f) { result.Text = "error: timescale needs a number above 0 and up to 4 (1 = normal)"; break; }
                                Time.timeScale = scale;
                                result.Text = string.Format("ok time runs at {0:0.###}x", scale);
                                break;
                            case "explore":
                                result.Text = Explore(arg);
                                break;
                            // Writes the game's maps, whether each is unlocked and what unlocks it, and the playlists, to maps.txt.
                            case "maps":
                                result.Text = Maps();
                                break;
                            // Goes back to the main menu through SteamLobby.LeaveMatch.
                            case "leave":
                                if (SteamLobby.Instance == null) { result.Text = "error: no SteamLobby"; break; }
                                SteamLobby.Instance.LeaveMatch();
                                result.Text = "ok leaving to the main menu";
                                break;
                            case "local-lobby":
                                result.Text = LocalTwoPlayer.DebugLobby();
                                break;
                            case "local-join":
                                result.Text = LocalTwoPlayer.DebugJoin(arg);
                                break;
                            case "local-ping":
                                result.Text = LocalTwoPlayer.DebugPing();
                                break;
                            // The whole active scene, with components, colliders, animation clips and the game's own fields,
                            // to scene-dump.txt.
                            case "scene-dump":
                                result.Text = SceneDump(arg);
                                break;
                            // The scene's play area and how many spawn points, item spawners and teleporters it has.
                            case "map-info":
                                result.Text = MapInfo();
                                break;
                            case "overview":
                                result.Text = Overview(arg);
                                break;
                            case "look":
                                result.Text = Look(arg);
                                break;
                            case "tp":
                                result.Text = Tp(arg);
                                break;
                            case "where":
                                result.Text = Where();
                                break;
                            case "viewmodel":
                                result.Text = Viewmodel();
                                break;
                            case "parts":
                                result.Text = HeldParts(arg);
                                break;
                            case "hand-in":
                                result.Text = HandIn(arg);
                                break;
                            case "grenade-parts":
                                result.Text = LuckyRift.DumpTemplate();
                                break;
                            case "hide":
                                result.Text = HideHeldPart(arg, true);
                                break;
                            case "show":
                                result.Text = HideHeldPart(arg, false);
                                break;
                            case "territory":
                                result.Text = Territory(arg);
                                break;
                            case "give-item":
                                result.Text = GiveItem(arg);
                                break;
                            // Forces a Lucky Rift's drops to be live grenades (on) or random again (off).
                            case "lucky-grenades":
                                // Any argument other than "on", including none, turns the forcing
                                // off.
                                LuckyRift.ForceGrenades = arg == "on";
                                result.Text = "ok every thing out of a Lucky Rift is " + (LuckyRift.ForceGrenades ? "a live grenade" : "random again");
                                break;
                            case "lucky-rift":
                                result.Text = LuckyRift.DebugOpen();
                                break;
                            case "rift-cut":
                                result.Text = RiftCuts.DebugCut(arg);
                                break;
                            case "portal":
                                result.Text = PlacePortal(arg);
                                break;
                            case "door":
                                result.Text = DimensionDebug.Door();
                                break;
                            case "dimension":
                                result.Text = DimensionDebug.Dimension(arg);
                                break;
                            case "items":
                                result.Text = "ok " + DimensionItems.Describe();
                                break;
                            case "look-undo":
                                result.Text = DimensionLook.UndoOne();
                                break;
                            case "pale-loot":
                                result.Text = PaleLoot.Force();
                                break;
                            case "powerup":
                                result.Text = Powerups.Debug(arg);
                                break;
                            case "weapon-tiers":
                                // The table goes to a .tsv file beside the other dumps. Only the
                                // two counts, returned through out parameters, appear in the
                                // reply.
                                string table = WeaponTiers.Table(out int strong, out int weak);
                                Directory.CreateDirectory(_shotDir);
                                File.WriteAllText(Path.Combine(_shotDir, "weapon-tiers.tsv"), table);
                                result.Text = string.Format("ok {0} strong and {1} weak weapon(s) to weapon-tiers.tsv", strong, weak);
                                break;
                            case "drain":
                                result.Text = DimensionDebug.Drain(arg);
                                break;
                            case "record-audio":
                                // An argument ending in the word "video" picks the video
                                // recording. The whole argument, that word included, is passed on
                                // in either case.
                                result.Text = arg.TrimEnd().EndsWith(" video") ? AudioRecord.StartVideo(arg, _shotDir) : AudioRecord.Start(arg, _shotDir);
                                break;
                            case "drain-look":
                                result.Text = DrainHud.Preview(arg);
                                break;
                            case "pale-set":
                                result.Text = DimensionDebug.PaleSet(arg);
                                break;
                            case "spirit-gun-look":
                                // The words are a look index, then optional fill and rim values. A
                                // value that is missing or does not parse leaves that coat setting
                                // as it was, and a missing or bad index means look 0. Both coat
                                // values are set before SetLook is called.
                                string[] lookWords = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                CultureInfo inv = CultureInfo.InvariantCulture;
                                if (lookWords.Length > 1 && float.TryParse(lookWords[1], NumberStyles.Float, inv, out float fill)) SpiritGuns.CoatFill = fill;
                                if (lookWords.Length > 2 && float.TryParse(lookWords[2], NumberStyles.Float, inv, out float rim)) SpiritGuns.CoatRim = rim;
                                result.Text = SpiritGuns.SetLook(lookWords.Length != 0 && int.TryParse(lookWords[0], out int lookIndex) ? lookIndex : 0);
                                break;
                            case "spirit-set":
                                // ValuesChanged runs after every spirit-set, including one whose
                                // reply is an error.
                                result.Text = DimensionDebug.SpiritSet(arg);
                                SpiritBullets.ValuesChanged();
                                break;
                            case "dimension-sound":
                                result.Text = DimensionSound.DebugSet(arg);
                                break;
                            case "bullet-set":
                                result.Text = SpiritBullets.DebugSet(arg);
                                break;
                            case "placement":
                                result.Text = Placement();
                                break;
                            case "headwarp":
                                result.Text = HeadWarp(arg);
                                break;
                            case "head-probe":
                                result.Text = HeadProbe();
                                break;
                            case "headshot-test":
                                result.Text = HeadshotTest(arg);
                                break;
                            case "aim-head":
                                result.Text = AimHead();
                                break;
                            case "fire":
                                if (arg != "a" && arg != "b") { result.Text = "error: fire a|b"; break; }
                                // Takes the first active Portal Rail this machine owns whose
                                // object is not on layer 7. FindObjectsOfType skips inactive
                                // objects.
                                PortalRailWeapon rail = Object.FindObjectsOfType<PortalRailWeapon>().FirstOrDefault(w => w.IsOwner && w.gameObject.layer != 7);
                                if (rail == null) { result.Text = "error: hold a Portal Rail first (give rail)"; break; }
                                // DebugFire returns null when it fired and a reason when it
                                // refused.
                                string refusal = rail.DebugFire(arg == "b");
                                result.Text = refusal == null ? "ok fired Portal " + arg.ToUpperInvariant() + " (the result is in LogOutput.log)" : "error: " + refusal;
                                break;
                            case "mode-run":
                                // Host only. "stop" clears SoloTest and forces no mode. Otherwise
                                // the argument must name a PortalModeKind for which PortalModes
                                // has a mode.
                                if (!ModeNet.IsServer) { result.Text = "error: host only"; break; }
                                if (arg == "stop")
                                {
                                    HideAndSeekMode.SoloTest = false;
                                    PortalModes.Force(null, true);
                                    result.Text = "ok mode stopped";
                                    break;
                                }
                                // The parse ignores case, so "mode-run territory" gives Territory.
                                if (!Enum.TryParse(arg, true, out PortalModeKind kind) || PortalModes.Get(kind) == null)
                                {
                                    result.Text = "error: mode-run Arena|HideAndSeek|Territory|TrickShots|PocketPortals|Dimension|stop";
                                    break;
                                }
                                // SoloTest is set for Hide and Seek and cleared for every other
                                // kind, so a previous solo run does not carry over into the next
                                // mode.
                                HideAndSeekMode.SoloTest = kind == PortalModeKind.HideAndSeek;
                                PortalModes.Force(PortalModes.Get(kind), true);
                                result.Text = "ok running " + kind;
                                break;
                            case "blind":
                                result.Text = Blind(arg);
                                break;
                            case "summary":
                                result.Text = ModeStats.DebugSummary();
                                break;
                            case "reveal":
                                result.Text = HiderReveal.Debug(arg);
                                break;
                            case "hide-mode":
                                // Like "mode-run HideAndSeek", but limited to exploration maps,
                                // and the reply reports the configured hide time, seek time and
                                // forced taunt.
                                if (!ModeNet.IsServer) { result.Text = "error: host only"; break; }
                                if (!GameAccess.InExplorationMap()) { result.Text = "error: exploration maps only"; break; }
                                if (arg == "stop")
                                {
                                    HideAndSeekMode.SoloTest = false;
                                    PortalModes.Force(null, true);
                                    result.Text = "ok Hide and Seek stopped";
                                    break;
                                }
                                HideAndSeekMode.SoloTest = true;
                                PortalModes.Force(HideAndSeekMode.Instance, true);
                                result.Text = string.Format("ok Hide and Seek started, everyone hides (Hide {0:0} s, Seek {1:0} s, Forced taunt {2})",
                                    PortalModes.Settings.HideTime, PortalModes.Settings.SeekTime, PortalModes.Settings.ForcedTaunt ? "on" : "off");
                                break;
                            case "trick-mode":
                                result.Text = TrickMode(arg);
                                break;
                            case "pocket-mode":
                                result.Text = PocketMode(arg);
                                break;
                            case "trick-rule":
                                result.Text = TrickRule(arg);
                                break;
                            case "trick-show":
                                result.Text = TrickShots.DebugShow(arg);
                                break;
                            case "teleporters":
                                result.Text = Teleporters(arg);
                                break;
                            case "perf":
                                result.Text = PerfProbe.Command(arg);
                                break;
                            case "hands":
                                result.Text = Hands(arg);
                                break;
                            case "door-key":
                                // "down" and "up" set the held flag, while an empty argument or
                                // "state" only reports. Every accepted form ends by describing the
                                // mode.
                                if (arg == "down") DimensionMode.DebugHeld = true;
                                else if (arg == "up") DimensionMode.DebugHeld = false;
                                else if (arg != "" && arg != "state") { result.Text = "error: door-key down|up|state"; break; }
                                result.Text = "ok " + DimensionMode.Describe();
                                break;
                            case "taunt":
                                result.Text = Taunt(arg);
                                break;
                            case "pose":
                                result.Text = PoseCommand(arg);
                                break;
                            case "wheel":
                                // Splitting an empty argument still yields one empty word, so
                                // wheelWords[0] always exists. "open x y" holds the wheel open at
                                // that aim until "release".
                                string[] wheelWords = arg.Split(' ', StringSplitOptions.None);
                                if (wheelWords[0] == "release")
                                {
                                    HiderLook.DebugHeld = false;
                                    result.Text = "ok wheel released";
                                    break;
                                }
                                if (wheelWords[0] == "open" && wheelWords.Length >= 3 && float.TryParse(wheelWords[1], out float wheelX) && float.TryParse(wheelWords[2], out float wheelY))
                                {
                                    HiderLook.DebugAim = new Vector2(wheelX, wheelY);
                                    HiderLook.DebugHeld = true;
                                    result.Text = "ok wheel held open";
                                    break;
                                }
                                result.Text = "error: wheel open <x> <y> | wheel release";
                                break;
                            case "pose-gap":
                                // The reply carries the last measured values from before this
                                // request, because GapRequested is set only after the text is
                                // built. The format prints a sign and three decimals: 0.0123
                                // becomes +0.012, and -0.5 becomes -0.500.
                                result.Text = string.Format("ok {0}: lowest point {1:+0.000;-0.000} m from the floor", Poses.LastGapPose, Poses.LastGap);
                                Poses.GapRequested = true;
                                break;
                            case "self-view":
                                result.Text = PoseDebug.SelfView(arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                                break;
                            case "view":
                                // The first word picks the view: "off", "self" or "free" set the
                                // mode. "fly" and "drift" each need three numbers, and "spin"
                                // needs one.
                                string[] viewWords = arg.Split(' ', StringSplitOptions.None);
                                if (viewWords[0] == "off")
                                {
                                    HiderView.DebugMode = "off";
                                    result.Text = "ok view off";
                                    break;
                                }
                                if (viewWords[0] == "self" || viewWords[0] == "free")
                                {
                                    HiderView.DebugMode = viewWords[0];
                                    result.Text = "ok view " + viewWords[0];
                                    break;
                                }
                                if (viewWords[0] == "fly" && viewWords.Length >= 4 && float.TryParse(viewWords[1], out float flyX) && float.TryParse(viewWords[2], out float flyY) && float.TryParse(viewWords[3], out float flyZ))
                                {
                                    HiderView.DebugFly = new Vector3(flyX, flyY, flyZ);
                                    result.Text = "ok flying";
                                    break;
                                }
                                if (viewWords[0] == "spin" && viewWords.Length >= 2 && float.TryParse(viewWords[1], out float spin))
                                {
                                    HiderView.DebugSpin = spin;
                                    result.Text = string.Format("ok turning {0:0} deg/s", spin);
                                    break;
                                }
                                if (viewWords[0] == "drift" && viewWords.Length >= 4 && float.TryParse(viewWords[1], out float driftRight) && float.TryParse(viewWords[2], out float driftUp) && float.TryParse(viewWords[3], out float driftForward))
                                {
                                    HiderView.DebugDrift = new Vector3(driftRight, driftUp, driftForward);
                                    result.Text = "ok gliding (right, up, forward) m/s";
                                    break;
                                }
                                result.Text = "error: view self|free|off | view fly <dx> <dy> <dz> | view spin <deg/s> | view drift <right> <up> <forward>";
                                break;
                            case "pose-try":
                                result.Text = Poses.Try(arg);
                                break;
                            case "forced-taunt":
                                if (!ModeNet.IsServer) { result.Text = "error: host only"; break; }
                                // A missing or non-numeric argument sends a range of 300. The
                                // command goes out as coming from the local player.
                                ModeNet.SendCommand(ModeCommand.ForcedTaunt, ModePlayers.LocalId(), new[] { int.TryParse(arg, out int range) ? range : 300 }, null);
                                result.Text = "ok forced taunt sent (see the log for its range)";
                                break;
                            case "rig":
                                result.Text = PoseDebug.Rig();
                                break;
                            case "shot-self":
                                result.Text = PoseDebug.ShotSelf(_shotDir, arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                                break;
                            default:
                                // The list in this message names only some of the commands this
                                // switch accepts.
                                result.Text = "error: unknown command '" + cmd + "' (shot, ui-dump, open-portal-settings, close-portal-settings, click, select, hit, key, mouse, give, give-item, portal, placement, trick-mode, trick-rule, trick-show, pocket-mode, hands, taunt, explore, look, tp, where, territory, teleporters, wait)";
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Only the exception type and message go into the result log; the full
                        // exception with its stack goes to the BepInEx log.
                        result.Text = "error: " + e.GetType().Name + ": " + e.Message;
                        Plugin.Log.LogInfo($"Debug command '{line}' threw: {e}");
                    }
                    break;
            }
        }

        // Holds one key for two frames and lets go, through the same keyboard the game's own keys are read from.
        private static IEnumerator Key(string name, Result result)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                result.Text = "error: no keyboard";
                yield break;
            }
            // The parse ignores case, so "escape" and "Escape" both work. Key.None is refused
            // because it presses nothing.
            if (!Enum.TryParse(name, true, out Key key) || key == UnityEngine.InputSystem.Key.None)
            {
                result.Text = "error: '" + name + "' is not an Input System Key name (Escape, Space, Enter, F8, A, ...)";
                yield break;
            }

            // A KeyboardState built from one key has that key down and every other key up.
            Inject(keyboard, new KeyboardState(key));
            yield return null;
            yield return null;
            // The default state has every key up, so this releases the key.
            Inject(keyboard, default(KeyboardState));
            // One more frame for the released state to reach a reader before the next command queues its own.
            yield return null;
            result.Text = "ok";
        }

        // Turns the local player over a grid of aims and reads the held Portal Mine's own placement state at each,
        // logging one row of O (can place), x (flat room), . (nothing) or ? per pitch.
        private static IEnumerator MineSweep(string arg, Result result)
        {
            // Arguments are yaw0 yaw1 pitch0 pitch1 step. A step of zero or less is refused,
            // because the loops only end by stepping past their upper bound.
            float[] sweep = Numbers(arg);
            FirstPersonController player = GameAccess.LocalPlayer();
            if (sweep == null || sweep.Length != 5 || sweep[4] <= 0f || player == null)
            {
                result.Text = "error: mine-sweep yaw0 yaw1 pitch0 pitch1 step (with a local player)";
                yield break;
            }

            PortalMineWeapon mine = Object.FindObjectsOfType<PortalMineWeapon>()
                .FirstOrDefault(w => w.IsOwner && w.gameObject.layer != 7);
            if (mine == null)
            {
                result.Text = "error: no held Portal Mine";
                yield break;
            }

            int can = 0, total = 0;
            CultureInfo ci = CultureInfo.InvariantCulture;
            Plugin.Log.LogInfo(string.Format("MineSweep start body {0:F3}", player.transform.position));
            // Both loops step by the same amount and include an end that float drift misses by up
            // to 0.001. For example, yaw -10 to 10 and pitch 0 to 20 with step 10 give 3 rows of 3
            // aims, 9 in all.
            for (float pitch = sweep[2]; pitch <= sweep[3] + 0.001f; pitch += sweep[4])
            {
                StringBuilder row = new StringBuilder();
                for (float yaw = sweep[0]; yaw <= sweep[1] + 0.001f; yaw += sweep[4])
                {
                    // Look sets the rotation directly. Three frames then pass before the mine's
                    // placement state is read for the new aim.
                    Look(yaw.ToString(ci) + " " + pitch.ToString(ci));
                    yield return null;
                    yield return null;
                    yield return null;

                    // Unity's null check turns true if the mine was destroyed during the yields,
                    // which ends the sweep with an error.
                    if (mine == null)
                    {
                        result.Text = "error: the Portal Mine went away";
                        yield break;
                    }
                    string state = mine.PlacementState;
                    bool ok = state.StartsWith("can place"); total++; if (ok) can++;
                    // The row gets O when the state starts with "can place", x when it mentions
                    // "flat room", a dot when it starts with "nothing", and ? otherwise. The rows
                    // go only to the BepInEx log.
                    row.Append(ok ? 'O' : state.Contains("flat room") ? 'x' : state.StartsWith("nothing") ? '.' : '?');
                    Plugin.Log.LogInfo(string.Format("MineSweep yaw {0:0.#} pitch {1:0.#} eye {2:F3}: {3}", yaw, pitch, player.playerCamera.transform.position, state));
                }
                Plugin.Log.LogInfo(string.Format("MineSweepRow pitch {0,6:0.#} {1}", pitch, row));
            }
            // Only the count of placeable aims reaches the result log; the per-aim states are in
            // the BepInEx log.
            result.Text = string.Format("ok can place at {0} of {1} aims", can, total);
        }

        // Several keys at once, held for a number of real seconds by a coroutine of their own.
        private static string KeyHold(string arg)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return "error: no keyboard";
            string[] words = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The last word is the duration and every word before it is a key. For example,
            // "key-hold W LeftShift 1.5" holds W and LeftShift together for 1.5 real seconds.
            if (words.Length < 2 || !float.TryParse(words[words.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds <= 0f)
                return "error: key-hold <key> [key ...] <seconds>";

            List<Key> keys = new List<Key>();
            for (int i = 0; i < words.Length - 1; i++)
            {
                // One bad key name refuses the whole command before anything is pressed.
                if (!Enum.TryParse(words[i], true, out Key k) || k == UnityEngine.InputSystem.Key.None)
                    return "error: '" + words[i] + "' is not an Input System Key name";
                keys.Add(k);
            }
            // Started on the component rather than nested, so the command replies at once and the
            // hold runs alongside later commands.
            _instance.StartCoroutine(HoldKeys(keyboard, keys.ToArray(), seconds));
            return string.Format("ok holding {0} for {1:0.##} s", string.Join("+", keys), seconds);
        }

        /// <summary>
        /// Injects the full set of keys again every frame until the deadline, which also keeps
        /// moving _injectedUntil forward so FreeCursor ignores the whole hold. It then releases
        /// every key at once.
        /// </summary>
        private static IEnumerator HoldKeys(Keyboard keyboard, Key[] keys, float seconds)
        {
            float until = Time.unscaledTime + seconds;
            while (Time.unscaledTime < until)
            {
                Inject(keyboard, new KeyboardState(keys));
                yield return null;
            }
            Inject(keyboard, default(KeyboardState));
        }

        // Starts logging the other players, their playing sounds and their voice chat sources five times a second.
        private static string Track(string arg)
        {
            if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds <= 0f) return "error: track <seconds>";
            _instance.StartCoroutine(TrackLoop(seconds));
            return "ok tracking for " + seconds.ToString("0.##") + " s (lines start 'Track:')";
        }

        /// <summary>
        /// Each line covers every player and client object this machine does not own, written every
        /// 0.2 real seconds. Objects are searched again on each tick, so players who join or leave
        /// show up.
        /// </summary>
        private static IEnumerator TrackLoop(float seconds)
        {
            float until = Time.unscaledTime + seconds;
            while (Time.unscaledTime < until)
            {
                StringBuilder sb = new StringBuilder("Track: t " + Time.unscaledTime.ToString("F2"));
                foreach (FirstPersonController player in Object.FindObjectsOfType<FirstPersonController>())
                {
                    if (!player.IsOwner)
                    {
                        sb.Append(" | player " + player.OwnerId + " body " + player.transform.position.ToString("F1"));
                        if (player.playerCameraHolder != null)
                            sb.Append(" camHolder " + player.playerCameraHolder.transform.position.ToString("F1"));
                        // Inactive children are searched too, but only sources that are currently
                        // playing are listed.
                        foreach (AudioSource src in player.GetComponentsInChildren<AudioSource>(true))
                            if (src.isPlaying)
                                sb.Append(" playing '" + src.name + "'" + (src.clip != null ? "/" + src.clip.name : "") + " at " + src.transform.position.ToString("F1"));
                    }
                }
                // Client objects are listed with their voice source's position, spatial blend and
                // whether it is playing.
                foreach (ClientInstance ci in Object.FindObjectsOfType<ClientInstance>())
                {
                    if (!ci.IsOwner)
                    {
                        AudioSource src = ci.voiceChatSource;
                        sb.Append(" | client " + ci.OwnerId + " obj " + ci.transform.position.ToString("F1"));
                        if (src != null) sb.Append(" voiceSrc '" + src.name + "' at " + src.transform.position.ToString("F1") + " blend " + src.spatialBlend.ToString("F2") + (src.isPlaying ? " playing" : ""));
                    }
                }
                Plugin.Log.LogInfo(sb.ToString());
                yield return new WaitForSecondsRealtime(0.2f);
            }
        }

        // The mouse state kept between mouse commands: where the pointer is and which buttons are held.
        private static MouseState _heldMouse;

        /// <summary>
        /// Accepts "move x y", "scroll-up"/"scroll-down", a button name, and
        /// "&lt;button&gt;-down"/"&lt;button&gt;-up". Every form injects a whole MouseState built
        /// from _heldMouse, so a button held by an earlier -down stays held through later moves and
        /// clicks until its -up.
        /// </summary>
        private static IEnumerator Mouse(string name, Result result)
        {
            Mouse mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null)
            {
                result.Text = "error: no mouse";
                yield break;
            }

            if (name.StartsWith("move "))
            {
                string[] bits = name.Substring("move ".Length).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (bits.Length != 2 || !float.TryParse(bits[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float fx) || !float.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fy))
                {
                    result.Text = "error: mouse move <x> <y>, fractions of the screen from its top-left (0.5 0.5 = the middle)";
                    yield break;
                }
                // Fractions measured from the top-left become pixels measured from the
                // bottom-left, where the Input System's y starts. For example, "0.25 0.1" on a
                // 1920x1080 screen gives (480, 972).
                _heldMouse.position = new Vector2(fx * Screen.width, (1f - fy) * Screen.height);
                Inject(mouse, _heldMouse);
                yield return null;
                yield return null;
                result.Text = string.Format("ok pointer at {0:0},{1:0} px", _heldMouse.position.x, _heldMouse.position.y);
                yield break;
            }
            // Every other command keeps the pointer where it is now.
            _heldMouse.position = mouse.position.ReadValue();
            if (name == "scroll-up" || name == "scroll-down")
            {
                MouseState scrolled = _heldMouse;
                // A vertical scroll of 120 in one direction for one frame, followed by the same
                // state without scroll, so the scroll arrives once rather than on every frame.
                scrolled.scroll = new Vector2(0f, name == "scroll-up" ? 120f : -120f);
                Inject(mouse, scrolled);
                yield return null;
                Inject(mouse, _heldMouse);
                yield return null;
                result.Text = "ok";
                yield break;
            }

            bool isDown = name.EndsWith("-down");
            bool isUp = name.EndsWith("-up");
            // Strips the suffix: "left-down" minus five characters gives "left", and "right-up"
            // minus three gives "right".
            string button = isDown ? name.Substring(0, name.Length - 5) : isUp ? name.Substring(0, name.Length - 3) : name;
            MouseButton b;
            switch (button)
            {
                case "left": b = MouseButton.Left; break;
                case "right": b = MouseButton.Right; break;
                case "middle": b = MouseButton.Middle; break;
                default:
                    result.Text = "error: mouse left|right|middle, <button>-down / <button>-up to hold one, or scroll-up|scroll-down";
                    yield break;
            }

            if (isDown || isUp)
            {
                // WithButton sets or clears that button in the kept state, so the change persists
                // into later mouse commands.
                _heldMouse = _heldMouse.WithButton(b, isDown);
                Inject(mouse, _heldMouse);
                yield return null;
                yield return null;
                result.Text = "ok";
                yield break;
            }

            // A click presses the button on top of the held state for two frames, then goes back
            // to the held state, leaving any -down buttons as they were.
            MouseState pressed = _heldMouse;
            Inject(mouse, pressed.WithButton(b, true));
            yield return null;
            yield return null;
            Inject(mouse, _heldMouse);
            yield return null;
            result.Text = "ok";
        }

        /// <summary>
        /// Takes a screenshot by name and waits until the PNG stops growing, so an ok reply means
        /// the file is complete.
        /// </summary>
        private static IEnumerator Shot(string name, Result result)
        {
            // No path separator passes this check, so the file always sits directly in the
            // screenshots folder.
            if (name.Length == 0 || name.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.'))
            {
                result.Text = "error: shot needs a name of letters, digits, '-', '_' or '.'";
                yield break;
            }

            // ".png" is added only when missing, so "menu" and "menu.png" both write menu.png.
            string path = Path.Combine(_shotDir, name.EndsWith(".png") ? name : name + ".png");
            try
            {
                Directory.CreateDirectory(_shotDir);
                // An old file of the same name is deleted first, so the size check below cannot
                // mistake it for the new capture.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // CaptureScreenshot only schedules the capture; the file appears after the frame
                // has rendered.
                ScreenCapture.CaptureScreenshot(path);
            }
            catch (Exception e)
            {
                result.Text = "error: " + e.Message;
                yield break;
            }

            // The deadline is in real time, so timescale does not change it.
            float deadline = Time.realtimeSinceStartup + ShotTimeout;
            long lastSize = -1;
            while (Time.realtimeSinceStartup < deadline)
            {
                yield return null;
                // Written asynchronously by the engine: wait for the file to stop growing before calling it done.
                long size = File.Exists(path) ? new FileInfo(path).Length : -1;
                // Done when two checks one frame apart see the same size above zero. For example,
                // sizes -1, 0, 180000, 240000, 240000 finish on the fifth frame.
                if (size > 0 && size == lastSize)
                {
                    result.Text = "ok " + path;
                    yield break;
                }
                lastSize = size;
            }
            result.Text = "error: no screenshot at '" + path + "' after " + ShotTimeout + " s";
        }

        /// <summary>
        /// Lists every root canvas in the loaded scenes, sorted by hierarchy path, and walks each
        /// one, writing one line per object into ui-dump.txt.
        /// </summary>
        private static string UiDump(bool all)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# ui-dump " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "; scene '" + SceneManager.GetActiveScene().name + "'; screen " + Screen.width + "x" + Screen.height
                + "; rect = screen pixels x,y (bottom-left) w x h; inactive subtrees " + (all ? "expanded" : "collapsed (ui-dump all expands them)"));
            int count = 0;
            // FindObjectsOfTypeAll also returns inactive canvases and assets. The valid-scene
            // check drops prefabs and other assets, and isRootCanvas keeps nested canvases from
            // appearing as roots, because their parents' walk already reaches them.
            foreach (Canvas canvas in Resources.FindObjectsOfTypeAll<Canvas>()
                .Where(c => c != null && c.gameObject.scene.IsValid() && c.isRootCanvas)
                .OrderBy(c => FullPath(c.transform)))
            {
                // Without "all", an inactive root canvas is skipped together with its subtree.
                if (!all && !canvas.gameObject.activeInHierarchy) continue;
                // Overlay canvases map to the screen without a camera, so null is passed to the
                // screen conversion; other modes use the canvas's own camera.
                Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                sb.AppendLine("## canvas '" + FullPath(canvas.transform) + "' mode=" + canvas.renderMode + " sortingOrder=" + canvas.sortingOrder);
                DumpNode(canvas.transform, cam, all, sb, ref count);
            }
            Directory.CreateDirectory(_shotDir);
            string file = Path.Combine(_shotDir, "ui-dump.txt");
            File.WriteAllText(file, sb.ToString());
            return "ok " + file + " (" + count + " objects)";
        }

        /// <summary>
        /// Marks each line "+" when the object is active in the hierarchy, "~" when it is active
        /// itself but under an inactive parent, and "-" when it is inactive itself. Then come the
        /// screen rect, the component list and any text.
        /// </summary>
        private static void DumpNode(Transform t, Camera cam, bool all, StringBuilder sb, ref int count)
        {
            count++;
            GameObject go = t.gameObject;
            sb.Append(go.activeInHierarchy ? "+ " : go.activeSelf ? "~ " : "- ");
            sb.Append(FullPath(t));

            if (t is RectTransform rt)
            {
                Rect rect = ScreenRect(rt, cam);
                sb.Append("  [" + rect.x.ToString("F0") + "," + rect.y.ToString("F0") + " " + rect.width.ToString("F0") + "x" + rect.height.ToString("F0") + "]");
            }

            List<string> pieces = new List<string>();
            foreach (Component c in go.GetComponents<Component>())
            {
                // Transform and CanvasRenderer sit on nearly every UI object, so they are left out
                // as noise.
                if (c == null || c is Transform || c is CanvasRenderer) continue;
                string piece = c.GetType().Name;
                // A Selectable is also a Behaviour, so it can carry both marks, for example
                // "Button(off)(disabled)".
                if (c is Selectable sel && !sel.interactable) piece += "(off)";
                if (c is Behaviour beh && !beh.enabled) piece += "(disabled)";
                pieces.Add(piece);
            }
            if (pieces.Count > 0) sb.Append("  {" + string.Join(", ", pieces) + "}");

            if (go.GetComponent<TMP_Text>() is TMP_Text tmp && !string.IsNullOrEmpty(tmp.text)) sb.Append("  \"" + Short(tmp.text) + "\"");
            if (go.GetComponent<Text>() is Text uiText && !string.IsNullOrEmpty(uiText.text)) sb.Append("  \"" + Short(uiText.text) + "\"");
            sb.AppendLine();

            // Without "all", an object inactive on its own is written but its children are not;
            // this is the collapsing the header line mentions.
            if (!go.activeSelf && !all) return;
            for (int i = 0; i < t.childCount; i++) DumpNode(t.GetChild(i), cam, all, sb, ref count);
        }

        /// <summary>
        /// Newlines become a visible \n and carriage returns are dropped, so a label stays on one
        /// line. A 70-character label is cut to its first 60 characters plus "...".
        /// </summary>
        private static string Short(string s)
        {
            s = s.Replace("\n", "\\n").Replace("\r", "");
            return s.Length <= 60 ? s : s.Substring(0, 60) + "...";
        }

        private static Rect ScreenRect(RectTransform rt, Camera cam)
        {
            // The screen rectangle around all four world corners, so a tilted element reports where it appears.
            rt.GetWorldCorners(Corners);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 w in Corners)
            {
                Vector2 s = RectTransformUtility.WorldToScreenPoint(cam, w);
                min = Vector2.Min(min, s);
                max = Vector2.Max(max, s);
            }
            // The rect is in screen pixels from the bottom-left, the same origin the mouse move
            // command converts to.
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// Sends a pointer click straight to the object through ExecuteEvents, with no raycast, so
        /// a control covered by another still gets the click. The hit command tells whether it is
        /// actually reachable.
        /// </summary>
        private static string Click(string path)
        {
            if (path.Length == 0) return "error: click needs a hierarchy path";
            GameObject go = Find(path);
            if (go == null) return "error: nothing at '" + path + "'";
            if (!go.activeInHierarchy) return "error: '" + path + "' is inactive";
            Selectable sel = go.GetComponent<Selectable>();
            // Objects without a Selectable pass this check.
            if (sel != null && !sel.IsInteractable()) return "error: '" + path + "' is not interactable";

            PointerEventData eventData = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            // ExecuteHierarchy walks up from the object to the first ancestor with a click handler
            // and returns that ancestor. A path to a button's label therefore still clicks the
            // button.
            GameObject receiver = ExecuteEvents.ExecuteHierarchy(go, eventData, ExecuteEvents.pointerClickHandler);
            if (receiver == null) return "error: '" + path + "' has no click handler";
            return "ok clicked " + receiver.name + " (" + string.Join(", ", receiver.GetComponents<IPointerClickHandler>().Select(h => h.GetType().Name)) + ")";
        }

        // Says what the EventSystem's raycast finds at the centre of a UI element, to tell a reachable control from one
        // covered by something else.
        private static string Hit(string path)
        {
            GameObject go = Find(path);
            if (go == null) return "error: nothing at '" + path + "'";
            if (!go.activeInHierarchy) return "error: '" + path + "' is inactive";
            RectTransform rt = go.transform as RectTransform;
            if (rt == null) return "error: '" + path + "' is not UI";
            EventSystem es = EventSystem.current;
            if (es == null) return "error: no EventSystem";

            Canvas onCanvas = go.GetComponentInParent<Canvas>();
            // Uses the root canvas's render mode and camera, as UiDump does, so the centre matches
            // the rect in the dump.
            Camera cam = onCanvas != null && onCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? onCanvas.rootCanvas.worldCamera : null;
            Vector2 at = ScreenRect(rt, cam).center;
            List<RaycastResult> hits = new List<RaycastResult>();
            // RaycastAll sorts its hits front to back, so hits[0] is what a click at this point
            // would reach.
            es.RaycastAll(new PointerEventData(es) { position = at }, hits);
            if (hits.Count == 0) return "ok at " + at.x.ToString("0") + "," + at.y.ToString("0") + ": nothing";
            // Counts as reaching when the frontmost hit is the object or one of its children. For
            // example, a button's label being hit first still reaches the button.
            bool first = hits[0].gameObject.transform.IsChildOf(go.transform);
            // Only the first four hits are listed, each with its raycaster type and depth.
            string list = string.Join(" > ", hits.Take(4).Select(r => "'" + r.gameObject.name + "' (" + r.module?.GetType().Name + " depth " + r.depth + ")"));
            return "ok at " + at.x.ToString("0") + "," + at.y.ToString("0") + ": " + (first ? "reaches it" : "BLOCKED") + ": " + list;
        }

        /// <summary>
        /// Sets the dropdown's value as a person's choice would. The reply reads the option text
        /// back through the value it now holds.
        /// </summary>
        private static string Select(string arg)
        {
            int split = arg.IndexOf(' ');
            // The index comes first, so the path after it may contain spaces. For example, "select
            // 1 Canvas/Options/Quality Drop" picks option 1 of "Canvas/Options/Quality Drop".
            if (split < 0 || !int.TryParse(arg.Substring(0, split), out int index)) return "error: select <index> <hierarchy path>";
            string path = arg.Substring(split + 1).Trim();
            GameObject go = Find(path);
            if (go == null) return "error: nothing at '" + path + "'";
            TMP_Dropdown dropdown = go.GetComponent<TMP_Dropdown>();
            if (dropdown == null) return "error: '" + path + "' has no TMP_Dropdown";
            if (!dropdown.IsInteractable()) return "error: '" + path + "' is not interactable";
            // Valid indexes run from 0 to Count - 1. With no options the message reads "out of
            // 0..-1".
            if (index < 0 || index >= dropdown.options.Count) return "error: index " + index + " out of 0.." + (dropdown.options.Count - 1);
            dropdown.value = index;
            return "ok '" + dropdown.options[dropdown.value].text + "' (value " + dropdown.value + ")";
        }

        /// <summary>
        /// Resolves "Root/Child/Grandchild" one name at a time from scene roots, inactive objects
        /// included. When several children share a name the first one is taken. A root whose path
        /// fails is passed over for the next root with the same name.
        /// </summary>
        private static GameObject Find(string path)
        {
            string[] parts = path.Split('/');
            foreach (Transform root in Resources.FindObjectsOfTypeAll<Transform>())
            {
                // Only scene roots with the first name are tried; objects in prefabs and other
                // assets are skipped by the scene check.
                if (root.parent != null || !root.gameObject.scene.IsValid() || root.name != parts[0]) continue;
                Transform t = root;
                for (int i = 1; i < parts.Length && t != null; i++) t = ChildNamed(t, parts[i]);
                if (t != null) return t.gameObject;
            }
            return null;
        }

        private static Transform ChildNamed(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
                if (parent.GetChild(i).name == name) return parent.GetChild(i);
            return null;
        }

        // give rail|launcher|mine|door puts a Portal weapon in the local player's hand through DebugGive; give spirit and
        // give gun hand a player a Spirit version or any vanilla weapon through ModeWeapons. Results in LogOutput.log.
        private static string Give(string what)
        {
            string[] words = what.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // "spirit" and "gun" need a name word. A bare "give spirit" has only one word, so it
            // falls through to the switch below and gets the usage error.
            if (words.Length >= 2 && (words[0] == "spirit" || words[0] == "gun"))
            {
                if (!ModeNet.IsServer) return "error: only the host can give weapons";
                SpawnerManager.PopulateAllWeapons();
                GameObject prefab = words[0] == "spirit"
                    ? SpiritGuns.Prefab(words[1])
                    : SpawnerManager.AllWeapons.FirstOrDefault(w => w != null && string.Equals(w.name, words[1], StringComparison.OrdinalIgnoreCase));
                if (prefab == null)
                    return words[0] == "spirit" ? "error: give spirit " + string.Join("|", SpiritGuns.Bases).ToLowerInvariant() + " [player id]"
                                                : "error: no weapon named '" + words[1] + "' (weapon-tiers lists them)";
                int who = ModePlayers.LocalId();
                // Defaults to the local player; a third word that is not a number is refused.
                if (words.Length > 2 && !int.TryParse(words[2], out who)) return "error: the player id is a number (see 'dimension')";
                // A null weapon back means the give failed, and the reason is in the BepInEx log.
                FishNet.Object.NetworkObject weapon = ModeWeapons.Give(who, prefab, true);
                return weapon == null ? "error: could not give player " + who + " a " + prefab.name + " (see LogOutput.log)"
                                      : string.Format("ok gave player {0} a {1} (weapon {2})", who, prefab.name, weapon.ObjectId);
            }

            PortalGunKind kind;
            switch (what)
            {
                case "rail": kind = PortalGunKind.Rail; break;
                case "launcher": kind = PortalGunKind.Launcher; break;
                case "mine": kind = PortalGunKind.Mine; break;
                case "door": kind = PortalGunKind.Door; break;
                default: return "error: give rail|launcher|mine|door, give spirit <base> [player id], give gun <prefab name> [player id]";
            }

            DebugGive.TryGive(kind, true, true);
            return "ok, into the player's hands (the result is in LogOutput.log)";
        }

        // Drops an item near the local player through GiveItem, then has him pick up the nearest copy of it through the
        // game's own pickup path, trying for up to 120 frames.
        private static IEnumerator Hold(string name, Result result)
        {
            // Spawning goes through GiveItem, so its host-only and name rules apply, and its error
            // is passed straight through.
            string given = GiveItem(name);
            if (!given.StartsWith("ok"))
            {
                result.Text = given;
                yield break;
            }
            FirstPersonController player = GameAccess.LocalPlayer();
            GameObject item = null;
            // Picks the nearest active Weapon whose object name starts with the given name, which
            // matches a spawned copy named "Name(Clone)". The choice is made once, before the
            // pickup attempts start.
            foreach (Weapon w in Object.FindObjectsOfType<Weapon>())
                if (w.name.StartsWith(name))
                    if (item == null || Vector3.Distance(w.transform.position, player.transform.position) < Vector3.Distance(item.transform.position, player.transform.position))
                        item = w.gameObject;
            // Up to 120 tries, one per frame, stopping at the first pickup that succeeds. The item
            // is re-checked for null on each try, in case it was destroyed.
            for (int attempt = 0; attempt < 120; attempt++)
            {
                yield return null;
                if (item != null && ModeClient.DebugPickUp(player, item)) { result.Text = "ok holding " + name; yield break; }
            }
            result.Text = "error: could not hold " + name;
        }

        /// <summary>
        /// Spawns a weapon prefab on the server in front of the local player, or in front of
        /// another player when the name ends in " other", and tosses it as a dispenser drop. An
        /// empty name instead lists the prefabs that carry a WeaponHandSpawner.
        /// </summary>
        private static string GiveItem(string name)
        {
            SpawnerManager.PopulateAllWeapons();
            if (name.Length == 0)
            {
                IEnumerable<string> offered = SpawnerManager.AllWeapons
                    .Where(w => w != null && w.GetComponent<WeaponHandSpawner>() != null)
                    .Select(w => w.name);
                return "error: give-item <name>; placeables: " + string.Join(", ", offered);
            }

            bool other = name.EndsWith(" other");
            // For example, "Claymore other" becomes "Claymore" with other set.
            if (other) name = name.Substring(0, name.Length - " other".Length).Trim();

            // An exact, case-sensitive name match, unlike give gun.
            GameObject prefab = SpawnerManager.AllWeapons.FirstOrDefault(w => w != null && w.name == name);
            if (prefab == null) return "error: no weapon named '" + name + "'";

            FirstPersonController player = GameAccess.LocalPlayer();
            if (player == null) return "error: no local player";
            NetworkManager networkManager = InstanceFinder.NetworkManager;
            // Spawning needs the server; a client gets an error before anything is created.
            if (networkManager == null || !networkManager.IsServer)
                return "error: only the host can spawn weapons";

            Transform anchor = player.transform;
            if (other)
            {
                // The first player object that is not the local one.
                FirstPersonController otherPlayer = Object.FindObjectsOfType<FirstPersonController>().FirstOrDefault(p => p != player);
                if (otherPlayer == null) return "error: no other player";
                anchor = otherPlayer.transform;
            }
            // 1.4 m up and 1.2 m ahead of the anchor. The rotation turns the item's forward toward
            // the anchor's right.
            Vector3 where = anchor.position + Vector3.up * 1.4f + anchor.forward * 1.2f;
            GameObject spawned = Object.Instantiate(prefab, where, Quaternion.LookRotation(anchor.right));
            // FishNet spawns an object that already exists locally, so Instantiate comes first and
            // Spawn then sends it to clients.
            networkManager.ServerManager.Spawn(spawned);
            // An item without an ItemBehaviour is spawned but not tossed.
            spawned.GetComponent<ItemBehaviour>()?.DispenserDrop(anchor.forward * 0.3f + Vector3.up * 0.3f);
            return "ok dropped " + name + " at " + where.ToString("F1");
        }

        // A Portal in the middle of view, or the placement's own refusal and reason.
        private static string PlacePortal(string which)
        {
            if (which != "a" && which != "b") return "error: portal a|b";
            FirstPersonController player = GameAccess.LocalPlayer();
            Camera cam = player != null ? player.playerCamera : null;
            if (player == null || cam == null) return "error: no local player or camera";

            // Resolve aims from the camera with the player's own object passed in. Any result
            // other than Placed returns with its reason and places nothing.
            ShotResult shot = PortalPlacement.Resolve(cam.transform, player.gameObject, null, out PortalPose pose, out Vector3 _, out Vector3 _, out string why, out Dimension dimension, null);
            if (shot != ShotResult.Placed) return string.Format("error: {0} ({1})", shot, why);
            PortalManager.Place(player.gameObject, which == "b", pose, false, null, dimension);
            return string.Format("ok Portal {0} at {1:F2} normal {2:F2} in {3}", which, pose.Position, pose.Normal, Dimensions.Name(dimension));
        }

        // Shows a head warp from the player's own eyes and says whether it carried him out of the other Portal.
        private static string HeadWarp(string which)
        {
            if (which != "a" && which != "b") return "error: headwarp a|b (the colour of the shot)";
            FirstPersonController player = GameAccess.LocalPlayer();
            Camera cam = player != null ? player.playerCamera : null;
            if (player == null || cam == null) return "error: no local player or camera";

            // isB means a "b" shot. The reply names the opposite Portal, A for a B shot, as the
            // one he came out of.
            bool isB = which == "b";
            PortalGunWeapon.ShowWarp(player.gameObject, isB, cam.transform.position, true);
            string refusal = HeadshotWarp.Arrive(player.gameObject, isB);
            // A non-null string from Arrive is its refusal.
            if (refusal != null) return "ok not warped: " + refusal;
            return string.Format("ok warped out of Portal {0}, now at {1:F2}", isB ? "A" : "B", player.transform.position);
        }

        // Probes the local player's own head and chest with a headshot, with his _Col colliders moved from layer 16 to
        // layer 11 for the probe and back after.
        private static string HeadProbe()
        {
            FirstPersonController player = GameAccess.LocalPlayer();
            Camera cam = player != null ? player.playerCamera : null;
            if (player == null || cam == null) return "error: no local player or camera";

            // Only the player's colliders on layer 16 whose names end in "_Col" are moved,
            // inactive objects included, and the list keeps them so finally can put them back.
            List<Collider> moved = new List<Collider>();
            foreach (Collider c in player.GetComponentsInChildren<Collider>(true))
            {
                if (c.gameObject.layer == 16 && c.name.EndsWith("_Col"))
                {
                    c.gameObject.layer = TrickShots.PlayerLayer;
                    moved.Add(c);
                }
            }
            Physics.SyncTransforms();
            try
            {
                return HeadProbeNow(player, cam);
            }
            finally
            {
                // Runs even when the probe throws, and before the result string is returned, so
                // the colliders never stay on the probe layer.
                foreach (Collider c in moved) c.gameObject.layer = 16;
            }
        }

        // Fires a headshot back at the local player from three metres in front of him, with the held Portal Gun.
        private static string HeadshotTest(string which)
        {
            if (which != "a" && which != "b") return "error: headshot-test a|b (the colour of the shot)";
            FirstPersonController player = GameAccess.LocalPlayer();
            Camera cam = player != null ? player.playerCamera : null;
            if (player == null || cam == null) return "error: no local player or camera";

            PortalGunWeapon gun = Object.FindObjectsOfType<PortalGunWeapon>().FirstOrDefault(w => w.IsOwner && w.gameObject.layer != 7);
            string Describe(bool touched, RaycastHit hit)
            {
                if (!touched) return "nothing";
                return string.Format("'{0}' (layer {1}{2}) at {3:F2} m", hit.collider.name, hit.collider.gameObject.layer, hit.collider.isTrigger ? ", trigger" : "", hit.distance);
            }
            if (gun == null) return "error: hold a Portal Gun first (give rail)";

            List<Collider> moved = new List<Collider>();
            foreach (Collider c in player.GetComponentsInChildren<Collider>(true))
            {
                if (c.gameObject.layer == 16 && c.name.EndsWith("_Col"))
                {
                    c.gameObject.layer = TrickShots.PlayerLayer;
                    moved.Add(c);
                }
            }
            // The hat attachment point is shown for the test and returned to its earlier active
            // state in finally.
            Transform hat = player.GetComponent<PlayerSetup>()?.hatToWearPosition;
            bool hatWasOn = hat != null && hat.gameObject.activeSelf;
            if (hat != null) hat.gameObject.SetActive(true);
            Physics.SyncTransforms();
            try
            {
                // Uses the horizontal forward, so the shot is level however the player looks. It
                // starts 3 m ahead of the eyes and travels 6 m back toward them, past the head.
                Vector3 flat = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
                Vector3 from = cam.transform.position + flat * 3f;
                Vector3 back = -flat;
                // The plain trace along the same line is reported alongside, to show what a shot
                // would stop on.
                bool touched = PortalPlacement.Trace(from, back, 6f, null, gun, null, out RaycastHit traceHit, out Vector3 _, out Dimension _);
                string traced = "trace stops on " + Describe(touched, traceHit);
                // A miss returns before any headshot is fired, and the layers are still restored
                // by finally.
                if (!HeadshotWarp.FindHead(from, back, 6f, null, gun, out PlayerHealth victim, out Vector3 point)) return "error: no headshot; " + traced;
                gun.Headshot(player.gameObject, which == "b", victim, point, back);
                return string.Format("ok headshot on {0} at {1:F2}; {2}", victim.name, point, traced);
            }
            finally
            {
                foreach (Collider c in moved) c.gameObject.layer = 16;
                if (hat != null) hat.gameObject.SetActive(hatWasOn);
            }
        }

        // Aims the local player at the nearest other player's head and says what is first along the aim.
        private static string AimHead()
        {
            FirstPersonController player = GameAccess.LocalPlayer();
            Camera cam = player != null ? player.playerCamera : null;
            if (player == null || cam == null) return "error: no local player or camera";

            Collider head = null;
            float nearest = float.MaxValue;
            foreach (PlayerHealth health in Object.FindObjectsOfType<PlayerHealth>())
            {
                // The local player's own head is never a candidate.
                if (health.gameObject == player.gameObject) continue;
                foreach (Collider c in health.GetComponentsInChildren<Collider>())
                {
                    if (c.name != "Head_Col") continue;
                    float distance = Vector3.Distance(c.bounds.center, cam.transform.position);
                    if (distance < nearest)
                    {
                        nearest = distance;
                        head = c;
                    }
                }
            }
            if (head == null) return "error: no other player's head";

            Vector3 toward = head.bounds.center - cam.transform.position;
            // Yaw comes from the horizontal parts; pitch is negative upward. For example, a head 1
            // m above and 1 m ahead gives asin(1/√2) = 45, so pitch is -45.
            float yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Asin(Mathf.Clamp(toward.y / toward.magnitude, -1f, 1f)) * Mathf.Rad2Deg;
            // The body gets only the yaw, and the camera pitch goes through rotationX, as in Look.
            player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            player.rotationX = pitch;
            Physics.SyncTransforms();
            string first = "nothing";
            // NearestHit runs from the eye along the aim for 200 m, with the player's own object
            // passed in.
            if (PortalPlacement.NearestHit(cam.transform.position, toward.normalized, 200f, player.gameObject, null, out RaycastHit hit))
                first = string.Format("'{0}' (layer {1}) at {2:F2} m", hit.collider.name, hit.collider.gameObject.layer, hit.distance);
            return string.Format("ok aimed at {0}'s head at {1:F2}, {2:F1} m (yaw {3:0.#} pitch {4:0.#}, layer {5}{6}); first along the aim: {7}",
                head.transform.root.name, head.bounds.center, nearest, yaw, pitch, head.gameObject.layer, head.enabled ? "" : ", off", first);
        }

        /// <summary>
        /// Casts 3 m in front of the eye back toward it over 4 m, once at eye height and once 0.6 m
        /// lower, then lists the colliders now on the player layer with their off and trigger
        /// marks.
        /// </summary>
        private static string HeadProbeNow(FirstPersonController player, Camera cam)
        {
            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            string Probe(string label, Vector3 target)
            {
                // Each probe starts ahead of its target and ends 1 m behind it, so it passes
                // through the body.
                if (!HeadshotWarp.FindHead(target + forward * 3f, -forward, 4f, null, null, out PlayerHealth victim, out Vector3 point)) return label + ": no headshot";
                return string.Format("{0}: headshot on {1} at {2:F2}", label, victim.name, point);
            }
            Vector3 eye = cam.transform.position;
            string headResult = Probe("head", eye);
            string chestResult = Probe("chest", eye + Vector3.down * 0.6f);
            List<string> hitboxes = new List<string>();
            foreach (Collider c in player.GetComponentsInChildren<Collider>(true))
            {
                if (c.gameObject.layer == TrickShots.PlayerLayer)
                    hitboxes.Add(c.name + (c.enabled ? "" : "(off)") + (c.isTrigger ? "(trigger)" : ""));
            }
            return "ok " + headResult + "; " + chestResult + "; hitboxes: " + string.Join(", ", hitboxes);
        }

        // A spawner's own preview object and what renders it.
        private static string DescribePreview(WeaponHandSpawner w)
        {
            Transform preview = GameAccess.PlacementPreview(w);
            if (preview == null) return "no preview";
            // Inactive renderers are included, with their on/off state.
            IEnumerable<string> renderers = preview.GetComponentsInChildren<Renderer>(true)
                .Select(r => string.Format("{0} layer {1} {2}", r.name, r.gameObject.layer, r.enabled ? "on" : "off"));
            return string.Format("preview {0} at {1:F2} up {2:F2} layer {3}, renderers [{4}]",
                preview.gameObject.activeInHierarchy ? "shown" : "hidden", preview.position, preview.up, preview.gameObject.layer, string.Join(", ", renderers));
        }

        /// <summary>
        /// Describes the held placeables through the field accessors, the held Portal Mines' own
        /// placement state, and what has been placed: every ProximityMine and Claymore plus the
        /// Primed Mines.
        /// </summary>
        private static string Placement()
        {
            // Held means owned by this machine and not on layer 7.
            List<WeaponHandSpawner> held = Object.FindObjectsOfType<WeaponHandSpawner>().Where(w => w.IsOwner && w.gameObject.layer != 7).ToList();
            string text = held.Count == 0 ? "no held placeable weapon" : string.Join("; ", held.Select(w =>
                w.name + ": " + (CanPlace(w) ? string.Format("can place at {0:F2}", PlacePosition(w)) : "cannot place") + ", " + DescribePreview(w)));
            List<string> placed = Object.FindObjectsOfType<ProximityMine>().Select(m => string.Format("{0} at {1:F2}", m.name, m.transform.position))
                .Concat(Object.FindObjectsOfType<Claymore>().Select(c => string.Format("{0} at {1:F2}", c.name, c.transform.position)))
                .ToList();
            List<string> mines = Object.FindObjectsOfType<PortalMineWeapon>().Where(w => w.IsOwner && w.gameObject.layer != 7)
                .Select(w => w.name + ": " + w.PlacementState).ToList();
            // When only Mines are held, the "no held placeable weapon" text is replaced by the
            // Mine lines. For example, no spawners and one Mine give just that Mine's line.
            if (mines.Count > 0) text = (held.Count == 0 ? "" : text + "; ") + string.Join("; ", mines);
            return "ok " + text + "; placed: " + (placed.Count == 0 ? "none" : string.Join(", ", placed)) + "; Primed Mines: " + PrimedMines.Describe();
        }

        /// <summary>
        /// Host only and exploration maps only. "stop" forces no mode, and any other argument
        /// starts Trick Shots.
        /// </summary>
        private static string TrickMode(string arg)
        {
            if (!ModeNet.IsServer) return "error: host only";
            if (!GameAccess.InExplorationMap()) return "error: exploration maps only";
            if (arg == "stop")
            {
                PortalModes.Force(null, true);
                return "ok Trick Shots stopped";
            }
            PortalModes.Force(TrickShotsMode.Instance, true);
            return string.Format("ok Trick Shots started (Setup {0:0} s, fight {1:0} s)", PortalModes.Settings.TrickShotsSetupTime, PortalModes.Settings.TrickShotsFightTime);
        }

        /// <summary>
        /// Same rules as TrickMode. Any argument but "stop" starts Pocket Portals, and the reply
        /// names its key.
        /// </summary>
        private static string PocketMode(string arg)
        {
            if (!ModeNet.IsServer) return "error: host only";
            if (!GameAccess.InExplorationMap()) return "error: exploration maps only";
            if (arg == "stop")
            {
                PortalModes.Force(null, true);
                return "ok Pocket Portals stopped";
            }
            PortalModes.Force(PocketPortalsMode.Instance, true);
            return string.Format("ok Pocket Portals started (Pocket key {0}, {1})", PocketPortalsMode.Key, PocketPortalsMode.Describe());
        }

        /// <summary>
        /// Empty, "on" and "off" only report or change the forced sound flag. "fold" and "unfold"
        /// fall out of the switch to blindfold or free the local player, host only.
        /// </summary>
        private static string Blind(string arg)
        {
            switch (arg)
            {
                case "":
                    return "ok " + BlindSound.Report();
                case "on":
                    BlindSound.Forced = true;
                    return "ok " + BlindSound.Report();
                case "off":
                    BlindSound.Forced = false;
                    return "ok " + BlindSound.Report();
                case "fold":
                case "unfold":
                    if (!ModeNet.IsServer) return "error: host only";
                    break;
                default:
                    return "error: blind [on|off|fold|unfold]";
            }
            int id = ModePlayers.LocalId();
            // LocalId below zero means there is no local player.
            if (id < 0) return "error: no local player";
            ModePlayers.Blindfold(id, arg == "fold");
            return "ok local player " + (arg == "fold" ? "blindfolded" : "no longer blindfolded") + " (takes effect next frame)";
        }

        /// <summary>
        /// Host only and needs a living local player. "take" empties the hands; anything else
        /// reports each hand as name#ObjectId or "empty".
        /// </summary>
        private static string Hands(string arg)
        {
            string Name(FishNet.Object.NetworkObject n) => n == null ? "empty" : string.Format("{0}#{1}", n.name, n.ObjectId);

            if (!ModeNet.IsServer) return "error: host only";
            int id = ModePlayers.LocalId();
            // Fails both when the id is unknown and when that player is dead.
            if (!ModePlayers.TryGet(id, out ModePlayer modePlayer) || !modePlayer.Alive) return "error: no living local player";
            if (arg == "take")
            {
                ModeWeapons.Take(id);
                return "ok taken";
            }
            ModeWeapons.Hands(modePlayer, out FishNet.Object.NetworkObject right, out FishNet.Object.NetworkObject left);
            return "ok right " + Name(right) + ", left " + Name(left) + "; " + PocketPortalsMode.Describe();
        }

        // Lists the Poses, or puts the local player in Hide and Seek as a hider holding one, by number or name.
        private static string PoseCommand(string arg)
        {
            if (arg == "list" || arg.Length == 0)
                return "ok " + string.Join(", ", Poses.All.Select((p, i) => string.Format("{0} {1}", i, p.Name)));
            if (!ModeNet.IsServer) return "error: host only";

            // A number is used directly as the index. Otherwise the name is matched ignoring case,
            // and FindIndex's -1 for no match fails the range check below.
            int index = int.TryParse(arg, out int number) ? number : Array.FindIndex(Poses.All, p => string.Equals(p.Name, arg, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || index >= Poses.All.Length) return "error: no Pose " + arg;
            int id = ModePlayers.LocalId();
            // Switches the server state to Hide and Seek if needed and adds the player to the
            // hiders. Hiders is added to, so a repeated call relies on that collection's own
            // handling of duplicates.
            if (ModeServer.State.Mode != PortalModeKind.HideAndSeek) ModeServer.State.Mode = PortalModeKind.HideAndSeek;
            ModeServer.State.Hiders.Add(id);
            // Pose 0 is stored as no entry; other poses store their index as a byte. The state is
            // then marked dirty and flushed.
            if (index == 0) ModeServer.State.Poses.Remove(id);
            else ModeServer.State.Poses[id] = (byte)index;
            ModeServer.MarkDirty();
            ModeServer.FlushState();
            return string.Format("ok Pose {0} {1}", index, Poses.All[index].Name);
        }

        /// <summary>
        /// Host only. Calls the game's server-side taunt method, found by reflection, on the local
        /// player; the clip is 4 when the argument is not a number.
        /// </summary>
        private static string Taunt(string arg)
        {
            if (!ModeNet.IsServer) return "error: host only";
            FirstPersonController player = GameAccess.LocalPlayer();
            if (player == null) return "error: no local player";
            int clip = int.TryParse(arg, out int n) ? n : 4;
            // A null method means the lookup found nothing, which is refused rather than invoked.
            MethodInfo logic = ModePatches.FindTauntServerLogic();
            if (logic == null) return "error: taunt code not found";
            logic.Invoke(player, new object[] { clip });
            return string.Format("ok taunt clip {0}", clip);
        }

        /// <summary>
        /// Host only. Sets the rule in the server state, marks it dirty and flushes it.
        /// </summary>
        private static string TrickRule(string arg)
        {
            if (!ModeNet.IsServer) return "error: host only";
            if (arg != "on" && arg != "off") return "error: trick-rule on|off";
            ModeServer.State.TrickShotsOnly = arg == "on";
            ModeServer.MarkDirty();
            ModeServer.FlushState();
            // The reply reads TrickShots.RuleOn after the flush, which can differ from the value
            // just set.
            return "ok rule " + (TrickShots.RuleOn ? "on" : "off") + " here";
        }

        /// <summary>
        /// The map must be an exact key of allMapsDict. An empty or unknown name lists the keys in
        /// sorted order.
        /// </summary>
        private static string Explore(string map)
        {
            MapsManager maps = MapsManager.Instance;
            if (maps == null || maps.allMapsDict == null) return "error: no MapsManager yet";
            if (map.Length == 0 || !maps.allMapsDict.ContainsKey(map))
                return "error: explore <map>, one of: " + string.Join(", ", maps.allMapsDict.Keys.OrderBy(k => k));
            if (SteamLobby.Instance == null) return "error: no SteamLobby";
            SteamLobby.Instance.EnterExplorationMap(map);
            return "ok entering " + map;
        }

        /// <summary>
        /// Writes one tab-separated row per map, then the playlists, to maps.txt.
        /// </summary>
        private static string Maps()
        {
            MapsManager maps = MapsManager.Instance;
            if (maps == null || maps.allMaps == null) return "error: no MapsManager yet";

            Dictionary<string, string> unlocks = new Dictionary<string, string>();
            ProgressManager progress = ProgressManager.Instance;
            if (progress != null && progress.instances != null)
            {
                foreach (ProgressInstance tier in progress.instances)
                {
                    if (tier.maps == null) continue;
                    // A map named in several tiers keeps the text of the last tier processed. A
                    // map in no tier is reported as "start".
                    foreach (string mapName in tier.maps)
                        unlocks[mapName] = string.Format("tier {0} xp {1}{2}", tier.index, tier.xpToUnlock, tier.dlcExlusive ? " dlc" : "");
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("index\tname\talt\tdlc\tunlocked\tunlock");
            // Each row is index, name, alt, dlc and unlocked, followed by the unlock text, for
            // example "tier 2 xp 500".
            foreach (Map m in maps.allMaps)
                sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", m.index, m.mapName, m.isAltMap, m.isDlcExclusive, m.isUnlocked, unlocks.TryGetValue(m.mapName, out string unlock) ? unlock : "start"));
            sb.AppendLine();
            // Playlists are loaded from Resources under PlaylistPresets; a null map list prints as
            // empty.
            foreach (PlaylistPreset p in Resources.LoadAll<PlaylistPreset>("PlaylistPresets"))
                sb.AppendLine("playlist " + p.Name + (p.IsDlcExclusive ? " (dlc)" : "") + ": " + string.Join(", ", p.Maps ?? new string[0]));
            Directory.CreateDirectory(_shotDir);
            File.WriteAllText(Path.Combine(_shotDir, "maps.txt"), sb.ToString());
            return string.Format("ok {0} maps to maps.txt", maps.allMaps.Length);
        }

        // The box around every spawn point and item spawner in the scene, or none.
        private static Bounds? PlayArea()
        {
            Bounds? area = null;
            // Starts from a zero-size box at the first point and grows it to enclose each later
            // one. For example, points (0,0,0) and (10,2,-4) give centre (5,1,-2) and size
            // (10,2,4).
            foreach (Component c in Object.FindObjectsOfType<SpawnPoint>().Cast<Component>().Concat(Object.FindObjectsOfType<ItemSpawner>()))
            {
                if (!area.HasValue)
                {
                    area = new Bounds(c.transform.position, Vector3.zero);
                }
                else
                {
                    // Bounds is a struct, so it is copied out, grown and stored back. Calling
                    // Encapsulate on area.Value directly would change only a temporary copy.
                    Bounds grown = area.Value;
                    grown.Encapsulate(c.transform.position);
                    area = grown;
                }
            }
            return area;
        }

        /// <summary>
        /// Writes every transform in the active scene, inactive included, whose path contains the
        /// filter ignoring case, or every transform when there is no filter.
        /// </summary>
        private static string SceneDump(string filter)
        {
            StringBuilder sb = new StringBuilder();
            int count = 0;
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    // Paths come from MapTeleporter.PathOf, so the filter matches the same path
                    // form the teleporter code uses.
                    string path = MapTeleporter.PathOf(t);
                    if (!string.IsNullOrEmpty(filter) && path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    count++;
                    sb.Append(t.gameObject.activeInHierarchy ? "+ " : "- ").Append(path).Append("  tag=").Append(t.tag)
                        .Append(" layer=").Append(t.gameObject.layer).Append(" pos=").Append(t.position.ToString("F1")).AppendLine();
                    foreach (Component c in t.GetComponents<Component>())
                    {
                        if (c == null || c is Transform) continue;
                        sb.Append("    ").Append(c.GetType().Name);
                        if (c is Behaviour behaviour) sb.Append(behaviour.enabled ? "" : " (disabled)");
                        if (c is Collider collider) sb.Append(collider.isTrigger ? " trigger" : "").Append(collider.enabled ? "" : " (disabled)");
                        sb.AppendLine();
                        if (c is Animator animator && animator.runtimeAnimatorController != null)
                        {
                            sb.Append("      controller ").Append(animator.runtimeAnimatorController.name).AppendLine();
                            foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
                            {
                                sb.Append("      clip ").Append(clip.name).Append(' ').Append(clip.length.ToString("F1")).Append(" s");
                                foreach (AnimationEvent animationEvent in clip.events)
                                    sb.Append(" event@").Append(animationEvent.time.ToString("F1")).Append(' ').Append(animationEvent.functionName);
                                sb.AppendLine();
                            }
                        }
                        // The game's own components also list their fields.
                        if (c.GetType().Assembly != typeof(Teleporter).Assembly) continue;
                        // Public and non-public instance fields, including inherited public ones.
                        // A field whose read throws is skipped.
                        foreach (FieldInfo field in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                        {
                            object value;
                            try
                            {
                                value = field.GetValue(c);
                            }
                            catch
                            {
                                continue;
                            }
                            string text;
                            // A destroyed Unity object compares equal to null, so it prints "null"
                            // rather than its name.
                            if (value is Object unityObject) text = unityObject == null ? "null" : unityObject.name;
                            else text = value?.ToString() ?? "null";
                            // Values are cut to 120 characters, so collections or long strings do
                            // not swamp the dump.
                            if (text.Length > 120) text = text.Substring(0, 120);
                            sb.Append("      ").Append(field.Name).Append(" = ").Append(text).AppendLine();
                        }
                    }
                }
            }
            Directory.CreateDirectory(_shotDir);
            string file = Path.Combine(_shotDir, "scene-dump.txt");
            File.WriteAllText(file, sb.ToString());
            return string.Format("ok {0} object(s) to {1}", count, file);
        }

        /// <summary>
        /// The counts include only active objects, because FindObjectsOfType skips inactive ones.
        /// </summary>
        private static string MapInfo()
        {
            int spawns = Object.FindObjectsOfType<SpawnPoint>().Length;
            int items = Object.FindObjectsOfType<ItemSpawner>().Length;
            int teleporters = Object.FindObjectsOfType<Teleporter>().Length;
            Bounds? area = PlayArea();
            string size = !area.HasValue ? "no play area" : string.Format("play area {0:0}x{1:0} m, height {2:0} m, centre {3:0.0} {4:0.0} {5:0.0}",
                area.Value.size.x, area.Value.size.z, area.Value.size.y, area.Value.center.x, area.Value.center.y, area.Value.center.z);
            return string.Format("ok scene {0} spawns {1} items {2} teleporters {3} {4}", SceneManager.GetActiveScene().name, spawns, items, teleporters, size);
        }

        // A top-down orthographic picture of the play area, cut below the roofs over most spawn points.
        private static string Overview(string name)
        {
            if (name.Length == 0 || name.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.'))
                return "error: overview needs a name of letters, digits, '-', '_' or '.'";
            Bounds? area = PlayArea();
            if (!area.HasValue) return "error: no spawn points or item spawners in this scene";
            Bounds box = area.Value;
            // Grows the box by 20 m in x and z, 10 m on each side, and keeps its height.
            box.Expand(new Vector3(20f, 0f, 20f));

            GameObject cameraObject = new GameObject("PortalGun overview camera");
            RenderTexture target = new RenderTexture(1024, 1024, 24);
            Texture2D image = new Texture2D(1024, 1024, TextureFormat.RGB24, false);
            try
            {
                Camera cam = cameraObject.AddComponent<Camera>();
                cam.enabled = false;
                cam.orthographic = true;
                // Orthographic size is half the visible height. On this square image, the larger
                // side fits: a 120x80 m box gives size 60 and shows 120 m by 120 m.
                cam.orthographicSize = Mathf.Max(box.size.x, box.size.z) / 2f;
                // The camera sits 200 m above the top of the box looking straight down, with world
                // +z toward the top of the image.
                cam.transform.position = box.center + Vector3.up * (box.extents.y + 200f);
                cam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

                List<float> roofs = new List<float>();
                foreach (SpawnPoint spawn in Object.FindObjectsOfType<SpawnPoint>())
                {
                    // Casts up to 15 m upward from half a metre above each active spawn point,
                    // ignoring triggers, to find a roof over it.
                    if (Physics.Raycast(spawn.transform.position + Vector3.up * 0.5f, Vector3.up, out RaycastHit roof, 15f, -1, QueryTriggerInteraction.Ignore))
                        roofs.Add(roof.point.y);
                }
                int spawns = Object.FindObjectsOfType<SpawnPoint>().Length;
                string cut = "open sky";
                cam.nearClipPlane = 0.3f;
                // A cut is made only when at least half the spawn points have a roof. The median
                // roof height less 0.3 m becomes the cut. For example, roofs at 4, 5 and 9 give a
                // cut at 4.7.
                if (roofs.Count > 0 && roofs.Count * 2 >= spawns)
                {
                    roofs.Sort();
                    float ceiling = roofs[roofs.Count / 2] - 0.3f;
                    // The near plane sits at the camera's height above the cut, at least 0.3 m, so
                    // everything above the cut is clipped away.
                    cam.nearClipPlane = Mathf.Max(0.3f, cam.transform.position.y - ceiling);
                    cut = string.Format("cut at y {0:0.0}", ceiling);
                }
                // The far plane reaches 600 m past the near plane plus the box's height.
                cam.farClipPlane = cam.nearClipPlane + box.size.y + 600f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.black;
                cam.targetTexture = target;
                // The camera is disabled, so it never draws on its own; Render draws it exactly
                // once, now.
                cam.Render();

                // RenderTexture.active is switched to the target for ReadPixels and restored
                // afterwards.
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0f, 0f, 1024f, 1024f), 0, 0);
                image.Apply();
                RenderTexture.active = previous;

                Directory.CreateDirectory(_shotDir);
                string path = Path.Combine(_shotDir, name.EndsWith(".png") ? name : name + ".png");
                File.WriteAllBytes(path, image.EncodeToPNG());
                return string.Format("ok {0} ({1:0}x{2:0} m, north up, {3})", path, box.size.x, box.size.z, cut);
            }
            finally
            {
                // The camera object, render texture and image are released even when the write
                // fails.
                Object.Destroy(cameraObject);
                target.Release();
                Object.Destroy(target);
                Object.Destroy(image);
            }
        }

        /// <summary>
        /// Replaces the body's whole rotation with pure yaw, dropping any tilt, and sets the camera
        /// pitch through rotationX. Neither angle is clamped here.
        /// </summary>
        private static string Look(string arg)
        {
            FirstPersonController player = GameAccess.LocalPlayer();
            if (player == null) return "error: no local player";
            float[] angles = Numbers(arg);
            if (angles == null || angles.Length != 2) return "error: look <yaw> <pitch>";
            player.transform.rotation = Quaternion.Euler(0f, angles[0], 0f);
            player.rotationX = angles[1];
            return string.Format("ok yaw {0:0.#} pitch {1:0.#}", angles[0], angles[1]);
        }

        /// <summary>
        /// Disables the character controller around Teleport and turns it back on only if it was on
        /// before, so a controller that was already off stays off.
        /// </summary>
        private static string Tp(string arg)
        {
            FirstPersonController player = GameAccess.LocalPlayer();
            if (player == null) return "error: no local player";
            float[] xyz = Numbers(arg);
            if (xyz == null || xyz.Length != 3) return "error: tp <x> <y> <z>";
            Vector3 to = new Vector3(xyz[0], xyz[1], xyz[2]);
            CharacterController controller = player.characterController;
            // A player without a controller is teleported with nothing toggled.
            bool wasOn = controller != null && controller.enabled;
            if (wasOn) controller.enabled = false;
            player.Teleport(to, 0f, false, null, 0f, 0f, true);
            if (wasOn) controller.enabled = true;
            return string.Format("ok at {0:F2}", player.transform.position);
        }

        /// <summary>
        /// Also says whether the scene counts as an exploration map.
        /// </summary>
        private static string Where()
        {
            FirstPersonController player = GameAccess.LocalPlayer();
            if (player == null) return "error: no local player";
            return string.Format("ok at {0:F2} yaw {1:0.#} pitch {2:0.#} ", player.transform.position, player.transform.eulerAngles.y, player.rotationX)
                + string.Format("scene '{0}' exploration {1}", SceneManager.GetActiveScene().name, GameAccess.InExplorationMap());
        }

        // The player's active transforms whose name contains name, in the space of the held weapon's outermost mesh's parent.
        private static string HandIn(string name)
        {
            if (string.IsNullOrEmpty(name)) name = "hand";
            FirstPersonController player = GameAccess.LocalPlayer();
            if (player == null) return "error: no local player";
            Weapon held = GameAccess.WeaponInHand(player.GetComponent<PlayerPickup>());
            if (held == null) return "error: no weapon in hand";

            Renderer outermost = null;
            int outermostDepth = int.MaxValue;
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                int depth = 0;
                // Depth counts the steps from the renderer up to the weapon root. The shallowest
                // MeshRenderer or SkinnedMeshRenderer wins, and the first one found wins ties.
                for (Transform p = r.transform; p != null && p != held.transform; p = p.parent) depth++;
                if (depth < outermostDepth)
                {
                    outermostDepth = depth;
                    outermost = r;
                }
            }
            if (outermost == null) return "error: the held weapon has no meshes";

            // Coordinates are given in the space of that mesh's parent.
            Transform space = outermost.transform.parent != null ? outermost.transform.parent : held.transform;
            CultureInfo ci = CultureInfo.InvariantCulture;
            string V(Vector3 v) => string.Format(ci, "({0:F4}, {1:F4}, {2:F4})", v.x, v.y, v.z);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("space '" + FullPath(space) + "' lossy " + V(space.lossyScale));
            int count = 0;
            // Searches from the root of the player's hierarchy, inactive objects included, but
            // lists only active matches, matching names ignoring case.
            foreach (Transform t in player.transform.root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0 || !t.gameObject.activeInHierarchy) continue;
                sb.AppendLine("'" + FullPath(t) + "' at " + V(space.InverseTransformPoint(t.position)) + " right " + V(space.InverseTransformDirection(t.right))
                    + " up " + V(space.InverseTransformDirection(t.up)) + " fwd " + V(space.InverseTransformDirection(t.forward)));
                count++;
            }
            Directory.CreateDirectory(_shotDir);
            File.WriteAllText(Path.Combine(_shotDir, "hand-in.txt"), sb.ToString());
            Plugin.Log.LogInfo("hand-in: " + sb.ToString().Replace(Environment.NewLine, " | "));
            return string.Format("ok {0} transform(s) in hand-in.txt", count);
        }

        /// <summary>
        /// Writes one line per matching renderer of the held weapon, inactive ones included.
        /// Positions are in the eye camera's space and sizes in world units.
        /// </summary>
        private static string HeldParts(string name)
        {
            FirstPersonController player = GameAccess.LocalPlayer();
            if (player == null) return "error: no local player";
            Weapon held = GameAccess.WeaponInHand(player.GetComponent<PlayerPickup>());
            if (held == null) return "error: no weapon in hand";

            Transform eye = player.playerCamera.transform;
            CultureInfo ci = CultureInfo.InvariantCulture;
            string V(Vector3 v) => string.Format(ci, "({0:F4}, {1:F4}, {2:F4})", v.x, v.y, v.z);

            StringBuilder sb = new StringBuilder();
            int count = 0;
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>(true))
            {
                if (!string.IsNullOrEmpty(name) && r.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // sharedMaterial is read, so describing a renderer does not create a material
                // instance.
                Material material = r.sharedMaterial;
                MeshFilter filter = r.GetComponent<MeshFilter>();
                sb.AppendLine(string.Format("'{0}' active {1} enabled {2} visible {3} ", FullPath(r.transform), r.gameObject.activeInHierarchy, r.enabled, r.isVisible)
                    + string.Format("layer {0} material '{1}' shader '{2}' ", r.gameObject.layer, material != null ? material.name : "none", material != null ? material.shader.name : "-")
                    + string.Format("queue {0} verts {1} ", material != null ? material.renderQueue : -1, filter != null && filter.sharedMesh != null ? filter.sharedMesh.vertexCount : -1)
                    + "localScale " + V(r.transform.localScale) + " lossy " + V(r.transform.lossyScale)
                    + " centre " + V(eye.InverseTransformPoint(r.bounds.center)) + " size " + V(r.bounds.size));
                count++;
            }
            Directory.CreateDirectory(_shotDir);
            File.WriteAllText(Path.Combine(_shotDir, "parts.txt"), sb.ToString());
            return string.Format("ok {0} renderer(s) in parts.txt", count);
        }

        /// <summary>
        /// Turns the held weapon's renderers on or off by a name fragment, ignoring case. The count
        /// covers every match, whatever its state was before.
        /// </summary>
        private static string HideHeldPart(string name, bool hide)
        {
            FirstPersonController player = GameAccess.LocalPlayer();
            if (player == null) return "error: no local player";
            Weapon held = GameAccess.WeaponInHand(player.GetComponent<PlayerPickup>());
            if (held == null) return "error: no weapon in hand";
            if (string.IsNullOrEmpty(name)) return "error: hide <part name>";

            int count = 0;
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>(true))
            {
                if (r.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                r.enabled = !hide;
                count++;
            }
            if (count <= 0) return "error: no renderer named like '" + name + "'";
            return string.Format("ok {0} {1} renderer(s) named like '{2}'", hide ? "hid" : "showed", count, name);
        }

        /// <summary>
        /// Writes the field-of-view settings and every player camera with its settings and pose
        /// relative to the eye. It then writes the held weapon's slot, root, grips, shoot point and
        /// model, the eye-space box around its enabled renderers, and each line renderer.
        /// </summary>
        private static string Viewmodel()
        {
            FirstPersonController player = GameAccess.LocalPlayer();
            if (player == null) return "error: no local player";
            Camera eyeCamera = player.playerCamera;
            if (eyeCamera == null) return "error: the player has no camera";

            Transform eye = eyeCamera.transform;
            CultureInfo ci = CultureInfo.InvariantCulture;
            string V(Vector3 v) => string.Format(ci, "({0:F4}, {1:F4}, {2:F4})", v.x, v.y, v.z);
            string F(float value) => value.ToString("F3", ci);
            // Pose gives position and rotation relative to the eye camera, plus world scale.
            string Pose(Transform t) => "pos " + V(eye.InverseTransformPoint(t.position)) + " rot " + V((Quaternion.Inverse(eye.rotation) * t.rotation).eulerAngles) + " scale " + V(t.lossyScale);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("screen {0}x{1} scene '{2}'", Screen.width, Screen.height, SceneManager.GetActiveScene().name));
            sb.AppendLine("fov setting " + F(Settings.Instance != null ? Settings.Instance.normalFovValue : -1f) + " defaultFOV " + F(player.defaultFOV) + " zoomFOV " + F(player.zoomFOV));

            // A null camera array becomes empty, and null entries print as missing.
            Camera[] cameras = GameAccess.PlayerCameras(player.GetComponent<PlayerSetup>()) ?? new Camera[0];
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera cam = cameras[i];
                if (cam == null)
                {
                    sb.AppendLine(string.Format("camera[{0}] missing", i));
                    continue;
                }
                sb.AppendLine(string.Format("camera[{0}] '{1}' enabled {2} ", i, FullPath(cam.transform), cam.enabled && cam.gameObject.activeInHierarchy)
                    + string.Format("fov {0} near {1} far {2} mask 0x{3:X} ", F(cam.fieldOfView), F(cam.nearClipPlane), F(cam.farClipPlane), cam.cullingMask)
                    + string.Format("depth {0} clear {1} aspect {2} {3}x{4} {5}", F(cam.depth), cam.clearFlags, F(cam.aspect), cam.pixelWidth, cam.pixelHeight, Pose(cam.transform)));
            }
            sb.AppendLine("eye camera '" + FullPath(eye) + "' fov " + F(eyeCamera.fieldOfView));

            Weapon weapon = GameAccess.WeaponInHand(player.GetComponent<PlayerPickup>());
            if (weapon == null)
            {
                sb.AppendLine("no weapon in hand");
            }
            else
            {
                ItemBehaviour item = weapon.GetComponent<ItemBehaviour>();
                sb.AppendLine(string.Format("weapon '{0}' bothHands {1} layer {2}", weapon.name, weapon.requireBothHands, weapon.gameObject.layer)
                    + (item != null ? string.Format(" camChildIndex {0} aimIndex {1} aimWeapon {2} aimFOV {3}", item.camChildIndex, item.aimIndex, item.aimWeapon, F(item.aimFOV)) : ""));
                Transform slot = weapon.transform.parent;
                if (slot != null) sb.AppendLine("slot '" + FullPath(slot) + "' " + Pose(slot));
                sb.AppendLine("weapon root " + Pose(weapon.transform));
                if (item != null && item.gripRight != null) sb.AppendLine("gripRight " + Pose(item.gripRight));
                if (item != null && item.gripLeft != null) sb.AppendLine("gripLeft " + Pose(item.gripLeft));
                if (weapon.shootPoint != null) sb.AppendLine("shootPoint " + Pose(weapon.shootPoint));
                // Only a child named exactly "PortalGunModel" is reported as the model.
                Transform model = weapon.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "PortalGunModel");
                if (model != null) sb.AppendLine("model '" + FullPath(model) + "' " + Pose(model));

                bool any = false;
                Vector3 min = Vector3.positiveInfinity;
                Vector3 max = Vector3.negativeInfinity;
                foreach (Renderer r in weapon.GetComponentsInChildren<Renderer>())
                {
                    // Particle, trail and line renderers are left out of the box. Without the true
                    // flag, inactive objects are skipped too.
                    if (!r.enabled || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                    Bounds bounds = r.bounds;
                    // All eight corners of the world-aligned bounds go into eye space, because a
                    // box stops being axis-aligned once rotated. Bit 0 picks x, bit 1 y and bit 2
                    // z, so corner 5 is (max.x, min.y, max.z).
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 world = new Vector3((corner & 1) == 0 ? bounds.min.x : bounds.max.x, (corner & 2) == 0 ? bounds.min.y : bounds.max.y, (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                        Vector3 local = eye.InverseTransformPoint(world);
                        min = Vector3.Min(min, local);
                        max = Vector3.Max(max, local);
                    }
                    any = true;
                }
                if (any) sb.AppendLine("visible renderers box in eye space min " + V(min) + " max " + V(max));

                foreach (LineRenderer line in weapon.GetComponentsInChildren<LineRenderer>(true))
                {
                    // The first and last points are given only when the line has any.
                    string ends = line.positionCount > 0
                        ? " first " + V(eye.InverseTransformPoint(line.transform.TransformPoint(line.GetPosition(0)))) + " last " + V(eye.InverseTransformPoint(line.transform.TransformPoint(line.GetPosition(line.positionCount - 1))))
                        : "";
                    sb.AppendLine(string.Format("line '{0}/{1}' enabled {2} layer {3} ", line.transform.parent?.name, line.name, line.enabled && line.gameObject.activeInHierarchy, line.gameObject.layer)
                        + string.Format("points {0} width {1}x{2} worldSpace {3} ", line.positionCount, F(line.startWidth), F(line.widthMultiplier), line.useWorldSpace)
                        + string.Format("material '{0}' colour {1} ", line.sharedMaterial != null ? line.sharedMaterial.name : "none", line.startColor)
                        + string.Format("visible {0} bounds {1} size {2}{3}", line.isVisible, V(eye.InverseTransformPoint(line.bounds.center)), V(line.bounds.size), ends));
                }
            }
            Directory.CreateDirectory(_shotDir);
            File.WriteAllText(Path.Combine(_shotDir, "viewmodel.txt"), sb.ToString());
            Plugin.Log.LogInfo("Viewmodel:\n" + sb);
            return string.Format("ok viewmodel.txt: {0} cameras, {1}", cameras.Length, weapon != null ? "holding " + weapon.name : "empty hands");
        }

        /// <summary>
        /// Reads this machine's copy of the mode state. Without a Border set, it only reports the
        /// mode.
        /// </summary>
        private static string Territory(string arg)
        {
            ModeState state = ModeClient.State;
            if (!state.BorderSet) return "ok mode " + state.Mode + ", no Border";
            FirstPersonController player = GameAccess.LocalPlayer();

            // Steps the player along the Border's normal to the given distance from it, a metre up, facing along the normal.
            if (arg.StartsWith("step"))
            {
                // Substring(4) drops the word "step"; "territory step 2.5" leaves " 2.5", and a
                // bare "step" leaves no numbers, which is refused.
                float[] metres = Numbers(arg.Substring(4));
                if (metres == null || metres.Length != 1) return "error: territory step <metres from the Border>";
                if (player == null) return "error: no local player";
                Vector3 p = player.transform.position;
                // Moves along the normal by the wanted distance minus Distance(p), plus 1 m up.
                // For example, Distance 3 and "step 5" move 2 m along the normal.
                Vector3 to = p + state.BorderNormal * (metres[0] - TerritoryClient.Distance(p)) + Vector3.up;
                // Goes through Tp with invariant-culture numbers, so the move follows the same
                // controller rules as the tp command.
                string moved = Tp(to.x.ToString(CultureInfo.InvariantCulture) + " " + to.y.ToString(CultureInfo.InvariantCulture) + " " + to.z.ToString(CultureInfo.InvariantCulture));
                if (!moved.StartsWith("ok")) return moved;
                Vector3 normal = state.BorderNormal;
                // Yaw comes from the normal's x and z parts, and pitch is fixed at 25.
                Look((Mathf.Atan2(normal.x, normal.z) * Mathf.Rad2Deg).ToString(CultureInfo.InvariantCulture) + " 25");
            }
            string where = player == null ? "no local player" : "player " + TerritoryClient.Distance(player.transform.position).ToString("0.00") + " m from it";
            return "ok mode " + state.Mode + ", Border at " + state.BorderPoint.ToString("F2") + " facing " + state.BorderNormal.ToString("F2")
                + ", home side " + TerritoryClient.LocalSide() + ", " + where + "; " + TerritoryLook.Describe();
        }

        // Every map teleporter found here: with no arguments, a description of them; `teleporters look <index> <m>` steps
        // the local player that many metres in front of one, facing it; `teleporters shoot <index>` checks where a shot
        // from the player's eyes through it ends up.
        private static string Teleporters(string arg)
        {
            // No words means describe everything. The other first words are checked in turn, and
            // anything left must be "look" or "shoot".
            string[] words = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return MapTeleporters.Describe();
            }
            if (words[0] == "debug")
            {
                // With no second word, debug toggles; "on" and "off" set it, and any other word is
                // refused.
                bool on = words.Length < 2 ? !MapTeleporters.MurkDebug : words[1] == "on";
                if (words.Length >= 2 && words[1] != "on" && words[1] != "off") return "error: teleporters debug [on|off]";
                return "ok " + MapTeleporters.SetMurkDebug(on);
            }
            if (words[0] == "murk")
            {
                // Passes up to two numbers, with a missing one as null. A word that is not a
                // number is refused.
                float[] n = Numbers(string.Join(" ", words.Skip(1)));
                if (n == null) return "error: teleporters murk [base] [every]";
                return MapTeleporters.SetMurkDetail(n.Length > 0 ? n[0] : (float?)null, n.Length > 1 ? n[1] : (float?)null);
            }
            if (words[0] == "shadows")
            {
                // "shadows" and "hold" toggle with no second word. With one, only "on" turns on,
                // and any other word turns off.
                MapTeleporters.MurkShadows = words.Length < 2 ? !MapTeleporters.MurkShadows : words[1] == "on";
                return "ok Teleporters: Murk drawn " + (MapTeleporters.MurkShadows ? "with" : "without") + " shadows";
            }
            if (words[0] == "hold")
            {
                MapTeleporters.HoldDents = words.Length < 2 ? !MapTeleporters.HoldDents : words[1] == "on";
                return "ok Teleporters: dents " + (MapTeleporters.HoldDents ? "held in" : "free");
            }
            if (words[0] == "rods")
            {
                // A missing or non-numeric index passes -1 to Pick.
                MapTeleporter t = MapTeleporters.Pick(words.Length > 1 && int.TryParse(words[1], out int r) ? r : -1);
                return t == null ? "error: no such teleporter" : "ok " + t.DescribeRods();
            }
            // `teleporters hit <index> [up] [damage]` dents the window `up` metres above its centre.
            if (words[0] == "hit")
            {
                MapTeleporter t = MapTeleporters.Pick(words.Length > 1 && int.TryParse(words[1], out int i) ? i : -1);
                if (t == null) return "error: no such teleporter";
                // up defaults to 0, the window's centre. A missing damage value passes NaN to
                // DentSize.
                float up = words.Length > 2 && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float u) ? u : 0f;
                float size = MapTeleporters.DentSize(words.Length > 3 && float.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : float.NaN);
                Vector3 at = t.Pose.Position + t.Pose.Up * up;
                if (!t.Hit(at, size, 1f, false)) return "error: the point is not on its window (is its view built?)";
                return "ok hit teleporter '" + t.Name + "' at " + at.ToString("F1") + ", dent size " + size.ToString("0.##");
            }
            if (words[0] == "damage") return "ok " + MapTeleporters.DescribeDents();
            if (words[0] == "cost") return "ok " + MapTeleporters.DescribeCost();
            if (words[0] == "views")
            {
                if (words.Length > 1) MapTeleporters.SetSeeThrough(words[1] == "on");
                return "ok Teleporters: views " + (MapTeleporters.SeeThrough ? "on" : "off");
            }
            if (words[0] != "look" && words[0] != "shoot") return "error: teleporters | teleporters look [index] [metres] | teleporters shoot [index] | teleporters hit [index] [up] [damage] | teleporters damage | teleporters cost | teleporters views [on|off] | teleporters hold [on|off] | teleporters rods [index] | teleporters shadows [on|off] | teleporters debug [on|off] | teleporters murk [base] [every]";
            // Every remaining word must be a number. The first one, rounded, is the index, and -1
            // is used when there are none.
            float[] args = Numbers(string.Join(" ", words.Skip(1)));
            if (args == null) return "error: teleporters " + words[0] + " takes numbers";
            MapTeleporter teleporter = MapTeleporters.Pick(args.Length != 0 ? Mathf.RoundToInt(args[0]) : -1);
            // A teleporter that exists but is not Alive is refused like a missing one.
            if (teleporter == null || !teleporter.Alive) return "error: no such teleporter (" + MapTeleporters.All.Count + " found in this map)";
            FirstPersonController player = GameAccess.LocalPlayer();
            if (player == null) return "error: no local player";
            // Finds teleporter's place in All for the messages.
            int index = 0;
            while (MapTeleporters.All[index] != teleporter) index++;
            PortalPose pose = teleporter.Pose;
            CultureInfo ci = CultureInfo.InvariantCulture;

            if (words[0] == "look")
            {
                // A wall teleporter is faced at the height of its entry anchor; floor and ceiling ones along their normal.
                float metres = args.Length > 1 ? args[1] : 4f;
                Vector3 look = pose.Position + pose.Normal * metres;
                // A normal with |y| below 0.7 counts as a wall. For example, (0, 0.5, 0.87) is a
                // wall, while (0, 0.9, 0.44) is floor-like and keeps the height along its normal.
                if (Mathf.Abs(pose.Normal.y) < 0.7f) look.y = teleporter.EntryAnchor.y + 0.1f;
                string stood = Tp(look.x.ToString(ci) + " " + look.y.ToString(ci) + " " + look.z.ToString(ci));
                if (!stood.StartsWith("ok")) return stood;
                Vector3 eyes = player.playerCamera != null ? player.playerCamera.transform.position : look;
                Vector3 toward = pose.Position - eyes;
                float yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
                // Pitch comes from height against horizontal distance and is positive when the
                // teleporter is below the eyes. For example, 1 m below at 4 m gives about 14
                // degrees.
                float pitch = -Mathf.Atan2(toward.y, new Vector2(toward.x, toward.z).magnitude) * Mathf.Rad2Deg;
                Look(yaw.ToString(ci) + " " + pitch.ToString(ci));
                return "ok " + metres.ToString("0.#") + " m in front of teleporter [" + index + "] '" + teleporter.Name + "', facing it";
            }

            // shoot: from the player's eyes at a point just behind the window, through the Portal physics.
            Vector3 eye = player.playerCamera != null ? player.playerCamera.transform.position : player.transform.position + Vector3.up;
            // Aims 2 cm behind the window along its normal, so the ray crosses the window's plane.
            // The reach runs 200 m past it.
            Vector3 aim = pose.Position - pose.Normal * 0.02f - eye;
            float reach = aim.magnitude + 200f;
            Vector3 dir = aim.normalized;
            List<IShotPortal> mouths = PortalPhysics.CurrentMouths();
            if (teleporter.IsDrop)
            {
                // The object casts compare references, because the mouth is typed as IShotPortal
                // while teleporter is a MapTeleporter.
                bool entered = PortalPhysics.NextMouth(mouths, eye, dir, reach, out IShotPortal dropMouth, out float _, null) && (object)dropMouth == teleporter;
                string below = Physics.Raycast(eye, dir, out RaycastHit dropHit, reach, -1, QueryTriggerInteraction.Ignore)
                    ? string.Format("hits '{0}' at {1:F1}", dropHit.collider.name, dropHit.point)
                    : "hits nothing";
                // For a Drop, ok means the shot did not enter it. The reply also says what a plain
                // ray hits instead.
                if (!entered) return string.Format("ok teleporter [{0}] is a Drop: the shot does not go through, it {1}", index, below);
                return string.Format("error: teleporter [{0}] is a Drop but the shot went into it", index);
            }
            if (!PortalPhysics.NextMouth(mouths, eye, dir, reach, out IShotPortal mouth, out float entry, null) || (object)mouth != teleporter)
                return string.Format("error: a shot from {0:F1} at teleporter [{1}] does not enter its trigger (is UpgradeMapTeleporters on, and the player in front of it?)", eye, index);

            // A plain physics ray and the Portal-aware ray, cast along the same line for
            // comparison.
            bool plain = Physics.Raycast(eye, dir, out RaycastHit plainHit, reach);
            bool through = PortalPhysics.Raycast(eye, dir, out RaycastHit portalHit, reach);
            // The entry point and heading are carried through teleporter to tell where and which way the
            // shot leaves.
            Vector3 outAt = eye + dir * entry;
            Vector3 heading = dir;
            teleporter.Carry(ref outAt, ref heading);
            string without = plain ? string.Format("'{0}' at {1:F1} m", plainHit.collider.name, plainHit.distance) : "nothing";
            // The same collider at nearly the same distance means the Portal-aware ray never went
            // through, so the shot stopped before or on the trigger.
            if (plain && through && plainHit.collider == portalHit.collider && Mathf.Abs(plainHit.distance - portalHit.distance) < 0.01f)
                return string.Format("error: the shot at teleporter [{0}] stopped at {1}, {2:F1} m short of the trigger or on something in front of it", index, without, entry);
            return string.Format("ok shot went through teleporter [{0}]: in after {1:F1} m, out at {2:F1} heading {3:F2}, ", index, entry, outAt, heading)
                + (through ? string.Format("hit '{0}' at {1:F1} ({2:F1} m in all)", portalHit.collider.name, portalHit.point, portalHit.distance) : "hit nothing beyond")
                + "; without the teleporter it would hit " + without;
        }

        /// <summary>
        /// Parses every space-separated word with invariant culture. Any failure returns null,
        /// while an empty string returns an empty array, which callers reject through their length
        /// checks.
        /// </summary>
        private static float[] Numbers(string arg)
        {
            string[] words = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            float[] numbers = new float[words.Length];
            for (int i = 0; i < words.Length; i++)
            {
                if (!float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])) return null;
            }
            return numbers;
        }

        /// <summary>
        /// Builds the path by prepending each parent's name. For example, a Text under Canvas/Menu
        /// gives "Canvas/Menu/Text", the same form that Find and ChildNamed resolve.
        /// </summary>
        private static string FullPath(Transform t)
        {
            StringBuilder sb = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null; p = p.parent) sb.Insert(0, p.name + "/");
            return sb.ToString();
        }

        /// <summary>
        /// A reference holder that lets a coroutine hand its text back to the polling loop, because
        /// an iterator method cannot have out or ref parameters.
        /// </summary>
        private sealed class Result
        {
            public string Text;
        }
    }
}
