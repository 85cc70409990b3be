/*
 * Adds a Portal Settings button and window to the lobby by cloning the game's Swapper Settings
 * button and window and replacing their contents. Tick runs each frame: it finds a Swapper button,
 * builds the button (plus a second one for joined players), keeps both placed, and while the
 * window is open it handles key capture, auto-closing and delayed refits. The window is built on
 * the first click, from a copy of the Swapper window made under an inactive holder. Each entry of
 * the static row list becomes a copy of the Swapper row template, whose two dropdowns show a label
 * and a value. Rows read and write settings through delegates, and Refresh re-reads every row's
 * value, visibility and editability after any change. Init must hand over the config before the
 * row list is first built, or the Advanced rows never appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet;
using FishNet.Managing;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PortalGun
{
    // The lobby's "Portal Settings" button and its window.
    //
    // The button is a copy of the game's own Swapper Settings button, placed
    // beside it in the lobby settings. The window is a copy of the game's
    // Swapper Settings window: its preset and map columns are hidden, its
    // override list is emptied, and the rows below are built in its place.
    // The left column holds the host's lobby settings, the right one the
    // player's own; Advanced Settings swaps both for the config file's entries.
    internal static class PortalSettingsUi
    {
        const string ButtonName = "PortalSettingsButton";
        const string PanelName = "PortalSettingsPanel";
        /// <summary>
        /// Seconds between searches for a Swapper button while no Portal Settings button exists, so
        /// Tick scans the scene at most once per second.
        /// </summary>
        const float RetryInterval = 1f;
        /// <summary>
        /// Lobby data key read by StrafStacksOn; its value counts as on only when it ends with
        /// ";On".
        /// </summary>
        const string StrafStacksKey = "StrafStacks";
        /// <summary>
        /// Appended after each help paragraph and entry: a newline, then an empty line at half
        /// size, which leaves a gap smaller than a full blank line.
        /// </summary>
        const string BreakLine = "\n<size=50%>\n</size>";

        // Where the button can go, as multiples of its own size.
        static readonly (string spot, Vector2 offset)[] Spots =
        {
            ("just above Swapper Settings", new Vector2(0f, 1.2f)),
            ("left of Swapper Settings", new Vector2(-1.1f, 0f)),
            ("right of Swapper Settings", new Vector2(1.1f, 0f)),
            ("two rows above Swapper Settings", new Vector2(0f, 2.4f)),
            ("below Swapper Settings", new Vector2(0f, -1.2f)),
        };

        /// <summary>
        /// Setting and Key rows have a value box (see HasValue); Heading, SubHeading and Status
        /// rows show only their name box, styled by StyleAsHeading.
        /// </summary>
        enum RowKind { Setting, Heading, SubHeading, Key, Status, }

        // One line in the list: a setting with its choices, a key, a status
        // line, or a bare heading with no box.
        sealed class Row
        {
            /// <summary>
            /// Defaults to Setting, the enum's first member, so rows built without a Kind are
            /// setting rows.
            /// </summary>
            public RowKind Kind;
            /// <summary>
            /// Text of the name box for every kind except Status, whose text comes from Text.
            /// </summary>
            public string Label;
            /// <summary>
            /// Optional distinct identity for logs and object names. Id falls back to Label when
            /// this is null, which is why rows that share a label, such as the two Portal Gun rows,
            /// set it.
            /// </summary>
            public string Name;
            /// <summary>
            /// Puts the row in the right-hand list when BuildWindow made one; otherwise every row
            /// goes into the single list.
            /// </summary>
            public bool Right;
            /// <summary>
            /// Null means always shown; Refresh calls it on every pass to show or hide the row.
            /// </summary>
            public Func<bool> Shown;
            /// <summary>
            /// Dropdown choices; an index into this array is what Current returns and Choose takes.
            /// </summary>
            public string[] Options;
            /// <summary>
            /// Index of the saved value within Options; Refresh pushes it into the dropdown without
            /// raising its change event.
            /// </summary>
            public Func<int> Current;
            /// <summary>
            /// Applies an index; called only from OnPicked, after the host, personal and locked
            /// checks pass.
            /// </summary>
            public Action<int> Choose;
            /// <summary>
            /// Read only by OnPicked's log line; it changes neither visibility nor editability.
            /// </summary>
            public Func<bool> Used;
            /// <summary>
            /// Extra text drawn after the label at 70% size by BuildRow.
            /// </summary>
            public string Note;
            /// <summary>
            /// Text of a Status row; a null or empty result makes Refresh hide the row.
            /// </summary>
            public Func<string> Text;
            /// <summary>
            /// The binding a Key row shows and rebinds through PlayerKeys.
            /// </summary>
            public PlayerKeys.Binding Key;
            /// <summary>
            /// The row's copy of the template; null until BuildWindow runs, and reset to null when
            /// opening fails.
            /// </summary>
            public GameObject Go;
            /// <summary>
            /// The value dropdown; stays null for headings, status lines and key rows, so code that
            /// walks the dropdowns skips those.
            /// </summary>
            public TMP_Dropdown Dropdown;
            /// <summary>
            /// Name box, its caption and the value box; FitText and SplitColumns resize these.
            /// </summary>
            public RectTransform NameBox;
            public TMP_Text NameText;
            public RectTransform ValueBox;
            public TMP_Text ValueText;
            /// <summary>
            /// The value caption's colour as copied from the template; ShowKey goes back to it once
            /// a key no longer warns.
            /// </summary>
            public Color ValueColor;
            /// <summary>
            /// The caption's font size as built; FitText, SplitColumns and FitLine always scale
            /// from this base, so repeated fits do not shrink the text further each time.
            /// </summary>
            public float NameSize;
            /// <summary>
            /// The value caption's base font size, used the same way as NameSize.
            /// </summary>
            public float ValueSize;
            /// <summary>
            /// Set only by TimeRow; a non-null value is what lets UpdateTimeOptions rebuild the
            /// row's choices.
            /// </summary>
            public PortalModeTime? Time;
            /// <summary>
            /// A time row's fixed choices, in seconds.
            /// </summary>
            public float[] Presets;
            /// <summary>
            /// The presets plus the saved time when it is not one of them, sorted; Options is
            /// formatted from this array index for index.
            /// </summary>
            public float[] Values;
            /// <summary>
            /// A player's own setting: a player who is not the host may still change it.
            /// </summary>
            public bool Personal;
            /// <summary>
            /// When it returns true the dropdown is disabled and any pick is ignored.
            /// </summary>
            public Func<bool> Locked;
            // The config-file rows, in their own list.
            public bool Advanced;
            /// <summary>
            /// Shown in the right column's hint line while the pointer is over the row; a non-null
            /// hint also makes BuildRow add a RowHover.
            /// </summary>
            public string Hint;
            /// <summary>
            /// Draws a status row in a muted green instead of the warning colour.
            /// </summary>
            public bool Dim;
            /// <summary>
            /// A row with neither Name nor Label gives a null Id; the status rows avoid this by
            /// setting Name.
            /// </summary>
            public string Id { get { return Name ?? Label; } }
            /// <summary>
            /// Only these two kinds get a value box, a size in FitText and a share of the column in
            /// SplitColumns.
            /// </summary>
            public bool HasValue { get { return Kind == RowKind.Setting || Kind == RowKind.Key; } }
        }

        // Shows the hint of the Advanced row under the pointer.
        sealed class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            /// <summary>
            /// The row's hint, set by BuildRow.
            /// </summary>
            public string Hint;

            /// <summary>
            /// Hover stores the hint and refreshes, so the hint status line redraws at once.
            /// </summary>
            public void OnPointerEnter(PointerEventData eventData)
            {
                Hover(Hint);
            }

            /// <summary>
            /// Clears the hint only when it is still this row's, so leaving one row after entering
            /// the next does not wipe the newer hint.
            /// </summary>
            public void OnPointerExit(PointerEventData eventData)
            {
                if (_hint == Hint)
                {
                    Hover(null);
                }
            }
        }

        // Logs every click on a dropdown, for diagnostics.
        sealed class ClickLog : MonoBehaviour, IPointerClickHandler
        {
            /// <summary>
            /// The row's Id, copied in by BuildRow for the log line.
            /// </summary>
            public string Label;

            public void OnPointerClick(PointerEventData eventData)
            {
                // The component sits on the value dropdown's own object, so this finds that
                // dropdown.
                TMP_Dropdown dropdown = GetComponent<TMP_Dropdown>();
                Plugin.Log.LogInfo("Portal Settings: " + Label + " dropdown clicked (interactable="
                    + (dropdown != null && dropdown.IsInteractable()) + ", list open=" + (dropdown != null && dropdown.IsExpanded) + ")");
            }
        }

        /// <summary>
        /// Percentages in the same order as the Taunt volume options; when the saved volume is not
        /// one of them, the row shows index 3, 300%.
        /// </summary>
        static readonly float[] TauntVolumes = { 100f, 150f, 200f, 300f, 400f, 500f };
        /// <summary>
        /// Built lazily by Rows; Refresh returns early while this is still null.
        /// </summary>
        static Row[] _rows;
        /// <summary>
        /// Order of the Portal Gun row's choices: a dropdown index maps to a choice through this
        /// array, and Current maps back with Array.IndexOf.
        /// </summary>
        static readonly PortalGunSetChoice[] SetOrder =
        {
            PortalGunSetChoice.Off, PortalGunSetChoice.Launcher, PortalGunSetChoice.Rail, PortalGunSetChoice.Mine,
        };
        /// <summary>
        /// Order of the mode Portal Gun row's choices, used the same way as SetOrder.
        /// </summary>
        static readonly ModePortalGunChoice[] ModeGunOrder =
        {
            ModePortalGunChoice.Launcher, ModePortalGunChoice.Rail, ModePortalGunChoice.Mine,
        };
        /// <summary>
        /// Built on first use and kept, so rows added later, such as the Advanced ones after a late
        /// Init, never join the list.
        /// </summary>
        static Row[] Rows { get { return _rows != null ? _rows : _rows = BuildRowList(); } }

        /// <summary>
        /// The Swapper button the current button was copied from. Tick does not rebuild from the
        /// same one, and SwapperWindow reads its weaponRemapper field.
        /// </summary>
        static CustomizeButton _builtFrom;
        /// <summary>
        /// Unscaled time before which Tick does not search for a Swapper button again.
        /// </summary>
        static float _nextTry;
        /// <summary>
        /// The game's Swapper button, which the Portal Settings button follows and copies.
        /// </summary>
        static RectTransform _swapper;
        /// <summary>
        /// The lobby settings area found by SettingsRoot; Place keeps the button inside it and
        /// checks it against the controls in it.
        /// </summary>
        static RectTransform _settingsRoot;
        /// <summary>
        /// While this is set, Tick only follows and handles the window. Once Unity destroys it with
        /// its scene it compares equal to null, and Tick goes back to searching.
        /// </summary>
        static RectTransform _button;
        /// <summary>
        /// The chosen spot, in multiples of the Swapper button's size; Place sets it and Follow
        /// applies it.
        /// </summary>
        static Vector2 _spot;
        /// <summary>
        /// The Swapper position and size Follow last applied; when both are unchanged Follow does
        /// nothing.
        /// </summary>
        static Vector2 _followedPos;
        static Vector2 _followedSize;
        /// <summary>
        /// The built window, or null before the first open and after a failed or discarded build.
        /// </summary>
        static RectTransform _panel;
        /// <summary>
        /// Unscaled time at which Tick logs the dropdown and fit diagnostics once; 0 means none is
        /// pending.
        /// </summary>
        static float _diagnoseAt;
        /// <summary>
        /// Frame from which Tick runs FitText once more; 0 means no refit is pending.
        /// </summary>
        static int _refitFrame;
        /// <summary>
        /// The key row waiting for a key press, or null.
        /// </summary>
        static Row _listening;
        /// <summary>
        /// The frame in which listening started; ListenForKey takes no key in that frame.
        /// </summary>
        static int _listenFrame;
        /// <summary>
        /// Joined players' button, its holder beside the host's bar, the rounds box it sits above,
        /// and whether it has been placed yet.
        /// </summary>
        static RectTransform _guestButton;
        static RectTransform _guestHolder;
        static RectTransform _roundsBox;
        static bool _guestPlaced;
        /// <summary>
        /// The window's parent when it was built, where the host's window goes back to.
        /// </summary>
        static Transform _panelHome;
        /// <summary>
        /// The close button that anchors the How to play and Advanced buttons; null when none was
        /// found or made.
        /// </summary>
        static RectTransform _closeRect;
        /// <summary>
        /// The window's direct children that hold the left and right lists; ShowHelp hides them
        /// while the help page shows.
        /// </summary>
        static Transform _leftColumn;
        static Transform _rightColumn;
        /// <summary>
        /// The help page, its text, its button's label, and whether it is showing.
        /// </summary>
        static RectTransform _helpPage;
        static TextMeshProUGUI _helpText;
        static TMP_Text _helpLabel;
        static bool _helpOn;
        /// <summary>
        /// The copied preset caption, reused as the window title; LayoutTopButtons starts the top
        /// buttons after its text.
        /// </summary>
        static TMP_Text _titleText;
        /// <summary>
        /// The two top buttons, whether the Advanced rows are shown, and the Advanced button's
        /// label.
        /// </summary>
        static RectTransform _helpButton;
        static RectTransform _advancedButton;
        static bool _advancedOn;
        static TMP_Text _advancedLabel;

        // Whether the lobby's Portal mode is the given one.
        static bool ModeIs(PortalModeKind mode)
        {
            // Reads the current setting each time, so delegates built on this follow the host's
            // changes.
            return PortalModeSettings.Current.Mode == mode;
        }

        /// <summary>
        /// With a mode, the heading shows only while that mode is chosen; without one, Shown stays
        /// null and it always shows.
        /// </summary>
        static Row Heading(string label, string note = null, PortalModeKind? mode = null, bool right = false)
        {
            return new Row
            {
                Kind = RowKind.Heading,
                Label = label,
                Note = note,
                Right = right,
                Shown = mode == null ? (Func<bool>)null : delegate { return ModeIs(mode.Value); },
            };
        }

        // A row for one of a mode's times.
        static Row TimeRow(string label, string modeName, PortalModeTime which, PortalModeKind mode, params float[] presets)
        {
            // The mode name goes in front so rows sharing a label, such as Setup time for Arena
            // and Trick Shots, get distinct ids.
            string id = modeName + ": " + label;
            // Used and Shown both follow the same mode, so the row is hidden whenever its time
            // does not apply.
            Row row = new Row { Label = label, Name = id, Time = which, Presets = presets,
                Used = delegate { return ModeIs(mode); }, Shown = delegate { return ModeIs(mode); } };
            // Searches Values, not Presets; -1 when the saved time is missing from it.
            row.Current = delegate { return IndexOf(row.Values, PortalModeSettings.TimeOf(which)); };
            row.Choose = delegate(int i)
            {
                // Picks from Values, so a saved non-preset time that was added as an extra choice
                // can be chosen again.
                PortalModeSettings.SetTime(which, row.Values[i]);
                Plugin.Log.LogInfo("Portal Settings: " + id + " set to " + FormatTime(PortalModeSettings.TimeOf(which)) + " by host");
            };
            // Fills Values and Options now, so BuildRow has choices to load.
            UpdateTimeOptions(row);
            return row;
        }

        // Rebuilds a time row's options when the saved time is not among
        // them, adding it when it is not a preset. Returns whether they changed.
        static bool UpdateTimeOptions(Row row)
        {
            // Non-time rows never change, so Refresh may call this for every row.
            if (row.Time == null)
            {
                return false;
            }
            float now = PortalModeSettings.TimeOf(row.Time.Value);
            // The current choices are kept when the saved time is already listed and the list is
            // either just the presets or the saved time is its extra entry. Example: presets 5 to
            // 60 (seven values) with 12 saved give eight values; once 15 is saved, 15 is a preset
            // and the list still has eight, so it is rebuilt without 12.
            if (row.Values != null && IndexOf(row.Values, now) >= 0
                && (row.Values.Length == row.Presets.Length || IndexOf(row.Presets, now) < 0))
            {
                return false;
            }
            // A saved time that is not a preset becomes one extra choice.
            List<float> all = new List<float>(row.Presets);
            if (IndexOf(row.Presets, now) < 0)
            {
                all.Add(now);
            }
            // Sorting puts the extra value in order among the presets, so the dropdown stays in
            // rising order.
            all.Sort();
            row.Values = all.ToArray();
            row.Options = Array.ConvertAll(row.Values, FormatTime);
            // True tells Refresh to reload the dropdown's options.
            return true;
        }

        /// <summary>
        /// Returns the first match within 0.01 seconds, which absorbs rounding in saved floats; -1
        /// when nothing matches or the array is null.
        /// </summary>
        static int IndexOf(float[] values, float seconds)
        {
            if (values == null)
            {
                return -1;
            }
            for (int i = 0; i < values.Length; i++)
            {
                if (Mathf.Abs(values[i] - seconds) < 0.01f)
                {
                    return i;
                }
            }
            return -1;
        }

        static string FormatTime(float seconds)
        {
            // 0 or less (the Trick Shots fight preset 0) reads as no limit.
            if (seconds <= 0.001f)
            {
                return "No limit";
            }
            // The small addition lets a value a hair under a whole second count as that second, so
            // rounding does not show it as a fraction.
            int whole = Mathf.FloorToInt(seconds + 0.001f);
            float part = seconds - whole;
            // Minutes and zero-padded seconds: 90 gives "1:30".
            string result = (whole / 60) + ":" + (whole % 60).ToString("00");
            // A fraction above 0.01 is added without its leading zero: 75.5 gives "1:15" plus
            // ".5", so "1:15.5".
            return part > 0.01f ? result + part.ToString("0.##", CultureInfo.InvariantCulture).Substring(1) : result;
        }

        /// <summary>
        /// The order here is the display order inside each column; rows marked Right go to the
        /// right list. The Portal mode row's Current casts the mode to int, so its Options must
        /// stay in PortalModeKind's numeric order, and it is locked while StrafStacks is on and no
        /// Portal mode is chosen.
        /// </summary>
        static Row[] BuildRowList()
        {
            List<Row> rows = new List<Row>
            {
                Heading("Lobby", "(host sets)"),
                new Row
                {
                    Label = "Portal mode", Options = new[] {
                        PortalModeSettings.Describe(PortalModeKind.Off),
                        PortalModeSettings.Describe(PortalModeKind.Arena),
                        PortalModeSettings.Describe(PortalModeKind.HideAndSeek),
                        PortalModeSettings.Describe(PortalModeKind.Territory),
                        PortalModeSettings.Describe(PortalModeKind.TrickShots),
                        PortalModeSettings.Describe(PortalModeKind.PocketPortals),
                        PortalModeSettings.Describe(PortalModeKind.Dimension),
                    },
                    Current = delegate { return (int)PortalModeSettings.Current.Mode; }, Choose = ChooseMode,
                    Used = delegate { return true; }, Locked = delegate { return StrafStacksOn() && !PortalModeSettings.ModeOn; }
                },
                new Row { Kind = RowKind.Status, Name = "Lobby status", Text = LobbyStatus },
                new Row
                {
                    Label = "Portal Gun", Name = "Portal Guns", Options = Array.ConvertAll(SetOrder, PortalGunSet.Describe),
                    Current = delegate { return Array.IndexOf(SetOrder, PortalGunSet.Current); },
                    Choose = delegate(int i)
                    {
                        // The index picks a choice through SetOrder; the log reads the choice back
                        // after PortalGunSet applies it.
                        PortalGunSet.Choose(SetOrder[i]);
                        Plugin.Log.LogInfo("Portal Settings: Portal Gun (normal play) set to " + PortalGunSet.Describe(PortalGunSet.Current) + " by host");
                    },
                    Used = delegate { return !PortalModeSettings.ModeOn; }, Shown = delegate { return !PortalModeSettings.ModeOn; }
                },
                new Row
                {
                    Label = "Portal Gun", Name = "Mode Portal Gun", Options = Array.ConvertAll(ModeGunOrder, delegate(ModePortalGunChoice g) { return PortalModeSettings.Describe(g); }),
                    Current = delegate { return Array.IndexOf(ModeGunOrder, PortalModeSettings.Current.Gun); },
                    Choose = delegate(int i)
                    {
                        // The index picks a mode gun through ModeGunOrder; like the other rows,
                        // the log reads the value back.
                        PortalModeSettings.SetGun(ModeGunOrder[i]);
                        Plugin.Log.LogInfo("Portal Settings: Mode Portal Gun set to " + PortalModeSettings.Describe(PortalModeSettings.Current.Gun) + " by host");
                    },
                    Used = ModePortalGunUsed, Shown = ModePortalGunUsed
                },
                new Row
                {
                    Label = "Rift weapons", Options = new[] { "On", "Off" },
                    Current = delegate { return PortalGunSet.RiftWeapons ? 0 : 1; },
                    Choose = delegate(int i)
                    {
                        // Index 0 is On, matching Current, which returns 0 while Rift weapons are
                        // on.
                        PortalGunSet.ChooseRift(i == 0);
                        Plugin.Log.LogInfo("Portal Settings: Rift weapons set " + (PortalGunSet.RiftWeapons ? "on" : "off") + " by host");
                    },
                    Used = delegate { return !PortalModeSettings.ModeOn; }, Shown = delegate { return !PortalModeSettings.ModeOn; }
                },
                Heading("Arena", mode: PortalModeKind.Arena),
                TimeRow("Setup time", "Arena", PortalModeTime.Setup, PortalModeKind.Arena, 5, 10, 15, 20, 30, 45, 60),
                Heading("Hide and Seek", mode: PortalModeKind.HideAndSeek),
                TimeRow("Hide time", "Hide and Seek", PortalModeTime.Hide, PortalModeKind.HideAndSeek, 10, 15, 20, 30, 45, 60),
                TimeRow("Seek time", "Hide and Seek", PortalModeTime.Seek, PortalModeKind.HideAndSeek, 30, 45, 60, 90, 120, 180, 240, 300),
                new Row
                {
                    Label = "Hider's Portals", Options = new[] { HidersPortalsChoice.Stay.ToString(), HidersPortalsChoice.Clear.ToString() },
                    Current = delegate { return (int)PortalModeSettings.Current.HidersPortals; },
                    Choose = delegate(int i)
                    {
                        // The index is cast straight to the enum, so the Stay, Clear order of the
                        // options must match HidersPortalsChoice's numbers.
                        PortalModeSettings.SetHidersPortals((HidersPortalsChoice)i);
                        Plugin.Log.LogInfo("Portal Settings: Hider's Portals set to " + PortalModeSettings.Current.HidersPortals + " by host");
                    },
                    Used = delegate { return ModeIs(PortalModeKind.HideAndSeek); }, Shown = delegate { return ModeIs(PortalModeKind.HideAndSeek); }
                },
                new Row
                {
                    Label = "Forced taunt", Name = "Hide and Seek: Forced taunt", Options = new[] { "Off", "On" },
                    Current = delegate { return PortalModeSettings.Current.ForcedTaunt ? 1 : 0; },
                    Choose = delegate(int i)
                    {
                        // Here index 1 is On, the reverse of the Rift weapons row.
                        PortalModeSettings.SetForcedTaunt(i == 1);
                        Plugin.Log.LogInfo("Portal Settings: Forced taunt set to " + (PortalModeSettings.Current.ForcedTaunt ? "On" : "Off") + " by host");
                    },
                    Used = delegate { return ModeIs(PortalModeKind.HideAndSeek); }, Shown = delegate { return ModeIs(PortalModeKind.HideAndSeek); }
                },
                ForcedTauntOnly(TimeRow("Taunt every", "Hide and Seek", PortalModeTime.TauntInterval, PortalModeKind.HideAndSeek, 10, 15, 20, 30, 45, 60, 90, 120)),
                ForcedTauntOnly(new Row
                {
                    Label = "Taunt volume", Name = "Hide and Seek: Forced taunt volume",
                    Options = new[] { "100%", "150%", "200%", "300%", "400%", "500%" },
                    Current = delegate
                    {
                        // Exact float comparison against the listed volumes; any other saved
                        // volume shows as 300%.
                        int noted = Array.IndexOf(TauntVolumes, PortalModeSettings.Current.TauntVolume);
                        return noted < 0 ? 3 : noted;
                    },
                    Choose = delegate(int i)
                    {
                        // The index picks from TauntVolumes, which lines up with the option texts.
                        PortalModeSettings.SetTauntVolume(TauntVolumes[i]);
                        Plugin.Log.LogInfo("Portal Settings: Forced taunt volume set to " + PortalModeSettings.Current.TauntVolume.ToString("0") + "% by host");
                    },
                    Used = delegate { return ModeIs(PortalModeKind.HideAndSeek); }
                }),
                Heading("Territory", mode: PortalModeKind.Territory),
                TimeRow("Fight time", "Territory", PortalModeTime.Territory, PortalModeKind.Territory, 30, 60, 90, 120, 180, 240, 300),
                TimeRow("Closing time", "Territory", PortalModeTime.Closing, PortalModeKind.Territory, 15, 30, 45, 60, 90, 120),
                Heading("Trick Shots", mode: PortalModeKind.TrickShots),
                TimeRow("Setup time", "Trick Shots", PortalModeTime.TrickShotsSetup, PortalModeKind.TrickShots, 10, 15, 20, 30, 45, 60),
                TimeRow("Fight time", "Trick Shots", PortalModeTime.TrickShotsFight, PortalModeKind.TrickShots, 0, 60, 90, 120, 180, 240, 300),
                Heading("Just you", right: true),
                new Row
                {
                    Label = "Portal look", Right = true, Options = new[] { PortalLook.Kind.Torn.ToString(), PortalLook.Kind.Simple.ToString() },
                    Current = delegate { return (int)PortalLook.ChosenKind; }, Choose = delegate(int i) { PortalLook.Choose((PortalLook.Kind)i); },
                    Used = delegate { return true; }, Personal = true
                },
                new Row
                {
                    Label = "Portal opening sound", Right = true,
                    Options = new[] { PortalSounds.Opening.Original.ToString(), PortalSounds.Opening.Crisp.ToString() },
                    Current = delegate { return (int)PortalSounds.ChosenOpening; }, Choose = delegate(int i) { PortalSounds.Choose((PortalSounds.Opening)i); },
                    Used = delegate { return true; }, Personal = true
                },
                new Row
                {
                    Label = "Teleporter view", Right = true, Options = new[] { "Signal", "Black" },
                    Current = delegate { return MapTeleporters.SeeThroughChosen ? 0 : 1; },
                    Choose = delegate(int i) { MapTeleporters.SetSeeThrough(i == 0); },
                    Used = delegate { return true; }, Personal = true
                },
                Heading("Your keys", "(click, then press a key)", right: true),
            };
            // The group last seen: a subheading is added whenever the group changes, so one
            // group's bindings must sit together in PlayerKeys.All or its heading repeats.
            string group = null;
            foreach (PlayerKeys.Binding bind in PlayerKeys.All)
            {
                if (bind.Group != group)
                {
                    group = bind.Group;
                    // The subheading's Name gets a prefix so its Id differs from any key label.
                    rows.Add(new Row { Kind = RowKind.SubHeading, Label = group, Name = "Keys " + group, Right = true });
                }
                // Key rows have no Options; BuildRow turns their value box into a button instead.
                rows.Add(new Row { Kind = RowKind.Key, Label = bind.Label, Name = "Key " + bind.Label, Key = bind,
                    Right = true, Personal = true, Used = delegate { return true; } });
            }
            // Shows the listening prompt or the clash line, and hides while both are empty.
            rows.Add(new Row { Kind = RowKind.Status, Name = "Keys status", Right = true, Text = KeyStatus });
            // Adds nothing when Init has not supplied a config.
            AddAdvancedRows(rows);
            return rows.ToArray();
        }

        // Dimension mode brings its own gun, so the choice is not used there.
        static bool ModePortalGunUsed()
        {
            // True only when some Portal mode is on and it is not Dimension.
            return PortalModeSettings.ModeOn && !ModeIs(PortalModeKind.Dimension);
        }

        // Whether the lobby data says StrafStacks is on.
        static bool StrafStacksOn()
        {
            // Any failure in the Steam calls counts as off, so the lobby rows keep working without
            // Steam.
            try
            {
                SteamLobby lobby = SteamLobby.Instance;
                // Not in a Steam lobby, or a lobby ID of 0, means there is no lobby data to read.
                if (lobby == null || !lobby.inSteamLobby || lobby.CurrentLobbyID == 0UL)
                {
                    return false;
                }
                string data = SteamMatchmaking.GetLobbyData(new CSteamID(lobby.CurrentLobbyID), StrafStacksKey);
                // Only a value ending in ";On" counts; a missing key gives an empty or null
                // string, which is off.
                return data != null && data.EndsWith(";On", StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The line under the Portal mode row, or null when there is nothing to say.
        static string LobbyStatus()
        {
            // The StrafStacks message is checked first and only applies while no Portal mode is
            // on, which matches when the Portal mode row is locked.
            if (StrafStacksOn() && !PortalModeSettings.ModeOn)
            {
                return "Off while StrafStacks is on";
            }
            if (PortalModeSettings.ModeOn)
            {
                return "Map Portal Guns and Rift weapons: off";
            }
            return null;
        }

        // Shown only in Hide and Seek with the forced taunt on.
        static Row ForcedTauntOnly(Row row)
        {
            // Replaces the Shown delegate TimeRow or the caller set, adding the forced-taunt
            // condition on top of the mode.
            row.Shown = delegate { return ModeIs(PortalModeKind.HideAndSeek) && PortalModeSettings.Current.ForcedTaunt; };
            return row;
        }

        // Runs every frame. Builds the button when a Swapper Settings button
        // appears and, while the window is open, handles keys, closing and
        // refitting.
        public static void Tick()
        {
            // With a button, Tick only maintains it and the window; without one it tears down any
            // old window and searches for a Swapper button.
            if (_button != null)
            {
                Follow();
                FollowRole();
                if (_panel != null && _panel.gameObject.activeSelf)
                {
                    // While a key is being captured, the pressed key takes up the whole frame, so
                    // an Escape that cancels capture does not also close the window.
                    if (_listening != null && ListenForKey())
                    {
                        return;
                    }
                    // Checked every frame while the window shows; a reason closes it.
                    string reason = AutoCloseReason();
                    if (reason != null)
                    {
                        Close(reason);
                    }
                    else
                    {
                        // Rechecked every frame because the host role or a lock can change while
                        // the window is open.
                        UpdateInteractable();
                        // The refit waits for the frame asked for, once layout groups have sized
                        // rows that just appeared.
                        if (_refitFrame > 0 && Time.frameCount >= _refitFrame)
                        {
                            _refitFrame = 0;
                            FitText();
                        }
                        // One delayed diagnostic pass, half a second after Open.
                        if (_diagnoseAt > 0f && Time.unscaledTime >= _diagnoseAt)
                        {
                            _diagnoseAt = 0f;
                            LogDropdownState();
                            LogFit();
                        }
                    }
                }
                return;
            }
            // The button went with its scene but the window is still there; close and destroy it
            // so the next lobby builds a fresh one.
            if (_panel != null)
            {
                Close("the lobby menu was removed");
                Object.Destroy(_panel.gameObject);
            }
            _panel = null;
            if (Time.unscaledTime < _nextTry)
            {
                return;
            }
            // Set before the search, so a failed search waits a full interval before the next one.
            _nextTry = Time.unscaledTime + RetryInterval;
            SteamLobby lobby = SteamLobby.Instance;
            if (lobby == null)
            {
                return;
            }
            // The first Swapper button found in a loaded scene.
            CustomizeButton source = FindSwapperButton();
            // The same button as last time is not rebuilt. _builtFrom is set before the try, so a
            // failed build is not retried for that button either.
            if (source == null || source == _builtFrom)
            {
                return;
            }
            _builtFrom = source;
            try
            {
                BuildButton(source, lobby);
            }
            catch (Exception ex)
            {
                // On failure any half-built button is removed, and Tick keeps searching for a
                // different Swapper button.
                Plugin.Log.LogWarning("Portal Settings button could not be built (the settings can still be changed in the BepInEx config): " + ex);
                if (_button != null)
                {
                    Object.Destroy(_button.gameObject);
                }
                _button = null;
            }
        }

        static string AutoCloseReason()
        {
            // Escape is checked first, so the log names it even when another reason also holds.
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                return "Escape";
            }
            // The window is active itself but a parent was hidden, which happens when the player
            // leaves the lobby panel.
            if (!_panel.gameObject.activeInHierarchy)
            {
                return "the lobby panel was left";
            }
            // Compares the active scene's name, so any scene other than the main menu closes the
            // window.
            if (SceneManager.GetActiveScene().name != "MainMenu")
            {
                return "a match started";
            }
            return null;
        }

        // Puts the saved settings back on screen; call when they may have
        // changed underneath the lobby (a lobby was joined or opened).
        public static void Refresh()
        {
            if (_rows == null)
            {
                return;
            }
            bool resized = false;
            foreach (Row row in Rows)
            {
                if (row.Go == null)
                {
                    continue;
                }
                // A status row is there only while it has something to say.
                string shownText = row.Kind == RowKind.Status ? row.Text() : null;
                // A row shows when its status text is non-empty (status rows only), its Shown
                // passes, and its Advanced flag matches the current page, which is how the normal
                // and Advanced rows swap places.
                bool shown = (row.Kind != RowKind.Status || !string.IsNullOrEmpty(shownText)) && (row.Shown == null || row.Shown()) && row.Advanced == _advancedOn;
                if (row.Go.activeSelf != shown)
                {
                    // An open dropdown list is closed before its row hides, so no list is left
                    // floating.
                    if (!shown && row.Dropdown != null)
                    {
                        row.Dropdown.Hide();
                    }
                    row.Go.SetActive(shown);
                    // Only rows that appear need a refit; rows that hide need none.
                    resized |= shown;
                }
                // A changed status text goes into the name dropdown's only option as well as its
                // caption, so a later redraw of the caption from that option keeps the new text.
                if (shownText != null && row.NameText != null && row.NameText.text != shownText)
                {
                    TMP_Dropdown nameDropdown = row.NameBox != null ? row.NameBox.GetComponent<TMP_Dropdown>() : null;
                    if (nameDropdown != null && nameDropdown.options.Count > 0)
                    {
                        nameDropdown.options[0].text = shownText;
                    }
                    row.NameText.text = shownText;
                    FitLine(row);
                }
                if (row.Kind == RowKind.Key)
                {
                    // Key rows are redrawn on every refresh, since the listening row and any
                    // clashes can change.
                    ShowKey(row);
                }
                if (row.Dropdown == null)
                {
                    continue;
                }
                // A time row whose saved value left its list gets new options, and the column is
                // refitted for the new text.
                if (UpdateTimeOptions(row))
                {
                    row.Dropdown.ClearOptions();
                    row.Dropdown.AddOptions(new List<string>(row.Options));
                    resized = true;
                }
                // SetValueWithoutNotify avoids raising onValueChanged, which would call OnPicked
                // and Refresh again.
                int saved = row.Current();
                if (row.Dropdown.value != saved)
                {
                    row.Dropdown.SetValueWithoutNotify(saved);
                }
            }
            UpdateInteractable();
            // Fits now and again on the next frame, once layout has given the newly shown rows
            // their size.
            if (resized && _panel != null && _panel.gameObject.activeInHierarchy)
            {
                FitText();
                _refitFrame = Time.frameCount + 1;
            }
        }

        // Everyone may look at the rows; only the host may change the lobby
        // ones, everyone their own, and no one a locked row.
        static void UpdateInteractable()
        {
            // Whether this player is the one who sets the lobby; read once per pass.
            bool host = PortalGunSet.IsChooser;
            foreach (Row row in Rows)
            {
                if (row.Dropdown == null)
                {
                    continue;
                }
                // Example: a player who is not the host gets a personal row enabled and a lobby
                // row disabled; a locked row is disabled even for the host.
                bool wanted = (host || row.Personal) && (row.Locked == null || !row.Locked());
                if (row.Dropdown.interactable != wanted)
                {
                    row.Dropdown.interactable = wanted;
                }
            }
        }

        // SetMode refuses Territory unless the lobby has exactly two sides;
        // the player is told why.
        static void ChooseMode(int i)
        {
            // SetMode returns false when it refuses the mode; the dropdown then shows the saved
            // mode again through OnPicked's Refresh.
            if (PortalModeSettings.SetMode((PortalModeKind)i))
            {
                Plugin.Log.LogInfo("Portal Settings: Portal mode set to " + PortalModeSettings.Describe(PortalModeSettings.Current.Mode) + " by host");
                return;
            }
            // Only Territory's refusal is explained; other refusals are silent.
            if (i == (int)PortalModeKind.Territory)
            {
                Plugin.Log.LogInfo("Portal Settings: Territory needs exactly two sides (1v1, or two teams)");
                try
                {
                    // The message also goes to the game's PauseManager when one exists; any
                    // exception there is ignored so the pick does not fail.
                    if (PauseManager.Instance != null)
                    {
                        PauseManager.Instance.WriteOfflineLog("Territory needs exactly two sides (1v1, or two teams)");
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // Clicking a key row starts listening for it; clicking the same row
        // again stops.
        static void OnKeyClicked(Row row)
        {
            // The row that was listening is kept before StopListening clears it, to tell a second
            // click on the same row from a click on another.
            Row was = _listening;
            // A null reason clears the listener without a log line.
            StopListening(null);
            if (!ReferenceEquals(was, row))
            {
                _listening = row;
                _listenFrame = Time.frameCount;
                Plugin.Log.LogInfo("Portal Settings: waiting for a key for " + row.Label);
            }
            // Redraws the key rows and the status line, which now show the prompt.
            Refresh();
        }

        // The first key pressed after the click's frame: Escape cancels,
        // Backspace or Delete clears the key.
        static bool ListenForKey()
        {
            Keyboard keyboard = Keyboard.current;
            // No key is taken in the frame of the click that started listening.
            if (keyboard == null || Time.frameCount == _listenFrame)
            {
                return false;
            }
            // The first key in allKeys order pressed this frame wins; the others in the same frame
            // are ignored.
            foreach (KeyControl control in keyboard.allKeys)
            {
                if (control != null && control.wasPressedThisFrame)
                {
                    Key key = control.keyCode;
                    Row row = _listening;
                    if (key == Key.Escape)
                    {
                        StopListening("Escape");
                    }
                    else
                    {
                        // Backspace and Delete are stored as no key.
                        if (key == Key.Backspace || key == Key.Delete)
                        {
                            key = Key.None;
                        }
                        // Cleared before Set, so the Refresh below shows the new key rather than
                        // the prompt.
                        _listening = null;
                        PlayerKeys.Set(row.Key, key);
                    }
                    // Escape cancels and other keys bind; either way the rows and status line are
                    // redrawn.
                    Refresh();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing when no row is listening, so Close and OnKeyClicked may call it freely.
        /// </summary>
        static void StopListening(string why)
        {
            if (_listening == null)
            {
                return;
            }
            if (why != null)
            {
                Plugin.Log.LogInfo("Portal Settings: no new key for " + _listening.Label + " (" + why + ")");
            }
            _listening = null;
        }

        static void ShowKey(Row row)
        {
            if (row.ValueText == null)
            {
                return;
            }
            // The listening row shows the prompt; others show their key's name.
            bool waiting = ReferenceEquals(_listening, row);
            string text = waiting ? "Press a key" : PlayerKeys.Name(row.Key, row.Key.Value);
            // The warning colour marks both the waiting row and a key that clashes with another
            // binding.
            Color colour = waiting || PlayerKeys.Clashes(row.Key).Count > 0 ? _warnColor : row.ValueColor;
            // Text and colour are set only when they differ, since Refresh calls this often.
            if (row.ValueText.text != text)
            {
                row.ValueText.text = text;
            }
            if (row.ValueText.color != colour)
            {
                row.ValueText.color = colour;
            }
        }

        static string KeyStatus()
        {
            // The capture prompt takes priority over the clash line; when neither applies the row
            // hides.
            if (_listening != null)
            {
                return _listening.Label + ": press a key (Backspace: none, Esc: cancel)";
            }
            return PlayerKeys.ClashLine();
        }

        // The game's Swapper Settings button in a loaded scene.
        static CustomizeButton FindSwapperButton()
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets; the scene check drops
            // those outside a loaded scene, and the first one left is used.
            CustomizeButton[] all = Resources.FindObjectsOfTypeAll<CustomizeButton>();
            foreach (CustomizeButton button in all)
            {
                if (button != null && button.gameObject.scene.IsValid())
                {
                    return button;
                }
            }
            return null;
        }

        static void BuildButton(CustomizeButton source, SteamLobby lobby)
        {
            // A button without a RectTransform cannot be placed, so building stops with an
            // exception Tick logs.
            _swapper = source.transform as RectTransform;
            if (_swapper == null)
            {
                throw new InvalidOperationException("the Swapper Settings button is not a RectTransform");
            }
            // Measured before the copy exists, so the new button is not part of the area search.
            _settingsRoot = SettingsRoot(_swapper, lobby);

            // Copy strips the game's scripts, so the new button does nothing the Swapper button
            // does.
            _button = Copy(_swapper, _swapper.parent, ButtonName);
            // Right after the Swapper button in the sibling order.
            _button.SetSiblingIndex(_swapper.GetSiblingIndex() + 1);
            // Ignored by the parent's layout group, so the bar keeps its layout and Follow alone
            // positions the button.
            _button.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            SetUpButton(_button, "Portal Settings", TogglePanel);
            // Copy leaves the copy inactive; it is shown only once it is set up.
            _button.gameObject.SetActive(true);

            // Place runs after the button exists, since it measures the button at each spot.
            string report = Place();
            string guest = BuildGuestButton();
            Plugin.Log.LogInfo("Portal Settings button built from '" + Path(_swapper) + "' (" + report + "); panel area '" + Path(_settingsRoot) + "'; " + guest);
        }

        // A second copy of the button for players who joined, in a holder of
        // its own beside the host's button bar, so it does not move the
        // bar's layout. It is placed above the "Win N Rounds" box.
        static string BuildGuestButton()
        {
            // The host's button bar, its parent, and the parent above, which is searched for the
            // rounds box.
            RectTransform bar = _swapper.parent as RectTransform;
            Transform barParent = bar != null ? bar.parent : null;
            Transform barGrandparent = barParent != null ? barParent.parent : null;
            FirstToWinsText rounds = barGrandparent != null ? barGrandparent.GetComponentInChildren<FirstToWinsText>(true) : null;
            _roundsBox = rounds != null ? rounds.transform as RectTransform : null;
            if (_roundsBox == null || bar == null)
            {
                return "no button for joined players (no 'Win N Rounds' box found)";
            }
            // A holder beside the bar rather than inside it, so the bar's layout is untouched.
            GameObject holderObject = new GameObject("PortalSettingsGuestHolder", typeof(RectTransform));
            _guestHolder = holderObject.GetComponent<RectTransform>();
            // Same parent, next sibling index, and a copy of the bar's anchors, size, position and
            // rotation, so the holder covers the bar's area.
            _guestHolder.SetParent(barParent, false);
            _guestHolder.SetSiblingIndex(bar.GetSiblingIndex() + 1);
            _guestHolder.anchorMin = bar.anchorMin;
            _guestHolder.anchorMax = bar.anchorMax;
            _guestHolder.pivot = bar.pivot;
            _guestHolder.sizeDelta = bar.sizeDelta;
            _guestHolder.anchoredPosition = bar.anchoredPosition;
            _guestHolder.localRotation = bar.localRotation;
            _guestHolder.localScale = Vector3.one;

            // Copied from the Swapper button, like the host's, so both buttons look the same.
            _guestButton = Copy(_swapper, _guestHolder, "PortalSettingsButtonGuest");
            _guestButton.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            SetUpButton(_guestButton, "Portal Settings", TogglePanel);
            // First child of its holder, so it draws below anything added to the holder later,
            // such as a joined player's window.
            _guestButton.SetAsFirstSibling();
            // Centre anchors and pivot, with the Swapper button's size and scale, so
            // PlaceGuestButton can position it by its centre.
            _guestButton.anchorMin = _guestButton.anchorMax = _guestButton.pivot = new Vector2(0.5f, 0.5f);
            _guestButton.sizeDelta = _swapper.rect.size;
            _guestButton.localScale = _swapper.localScale;
            _guestButton.localRotation = Quaternion.identity;
            // Placed later by FollowRole, once the rounds box has been laid out.
            _guestPlaced = false;
            // Visible only to joined players from the start; FollowRole keeps this up to date.
            _guestButton.gameObject.SetActive(IsGuest);
            return "joined players' button above '" + _roundsBox.name + "'";
        }

        // Shows the joined players' button only to them, and places it once.
        static void FollowRole()
        {
            // Read before the null check so the role is known even without a joined players'
            // button.
            bool guest = IsGuest;
            if (_guestButton == null)
            {
                return;
            }
            if (_guestButton.gameObject.activeSelf != guest)
            {
                _guestButton.gameObject.SetActive(guest);
            }
            // Placing is retried each frame until it succeeds, then done once only.
            if (guest && !_guestPlaced)
            {
                PlaceGuestButton();
            }
        }

        // Space between the rounds box and the button, as a share of the
        // box's height.
        const float GuestGap = 0.35f;

        /// <summary>
        /// A running NetworkManager that is not the server; no NetworkManager at all counts as not
        /// joined.
        /// </summary>
        static bool IsGuest
        {
            get
            {
                NetworkManager network = InstanceFinder.NetworkManager;
                return network != null && !network.IsServer;
            }
        }

        static void PlaceGuestButton()
        {
            // An inactive rounds box has no layout to measure, so placing waits.
            if (_roundsBox == null || !_roundsBox.gameObject.activeInHierarchy)
            {
                return;
            }
            // Brings layout up to date so both world rects are current.
            Canvas.ForceUpdateCanvases();
            Rect rounds = WorldRect(_roundsBox);
            Rect mine = WorldRect(_guestButton);
            // Zero sizes mean layout has not run yet; _guestPlaced stays false so the next frame
            // tries again.
            if (rounds.width <= 1f || mine.height <= 0.01f)
            {
                return;
            }
            // Centred over the rounds box, with its bottom edge above the box's top by 35% of the
            // box's height. Example: a box 40 high and a button 30 high put the button's centre 15
            // + 14 above the box's top.
            _guestButton.position = new Vector3(rounds.center.x, rounds.yMax + mine.height * 0.5f + rounds.height * GuestGap, _guestButton.position.z);
            _guestPlaced = true;
        }

        // Moves the window to the host's settings area or, for a joined
        // player, to the holder above the rounds box.
        static void PutPanelForRole()
        {
            // Does nothing before BuildWindow has recorded the host's place.
            if (_panel == null || _panelHome == null)
            {
                return;
            }
            // Joined players use the holder above the rounds box when one exists; everyone else
            // uses the host's place.
            Transform wanted = IsGuest && _guestHolder != null ? _guestHolder : _panelHome;
            if (_panel.parent == wanted)
            {
                return;
            }
            _panel.SetParent(wanted, false);
            // Back at home, the recorded sibling index is restored, clamped to the current child
            // count.
            if (wanted == _panelHome && _panelHomeIndex >= 0)
            {
                _panel.SetSiblingIndex(Mathf.Min(_panelHomeIndex, wanted.childCount - 1));
            }
            Plugin.Log.LogInfo("Portal Settings window moved to '" + wanted.name + "' (" + (IsGuest ? "a joined player" : "the host") + ")");
        }

        // Points a copied button at one action and gives it a label.
        static void SetUpButton(RectTransform copy, string text, UnityAction onClick)
        {
            // Includes inactive children, since the copy is still inactive here.
            Button button = copy.GetComponentInChildren<Button>(true);
            if (button == null)
            {
                throw new InvalidOperationException("the copied button has no Button");
            }
            // A new event object drops every listener the copy carried over, persistent ones
            // included, so only the given action runs.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            button.interactable = true;
            // Every caption in the copy gets the text, so no Swapper wording is left.
            foreach (TMP_Text label in copy.GetComponentsInChildren<TMP_Text>(true))
            {
                label.text = text;
            }
            // The game's ButtonSizeTween, which Copy keeps, carries its own text, so it gets the
            // same label.
            foreach (ButtonSizeTween tween in copy.GetComponentsInChildren<ButtonSizeTween>(true))
            {
                tween.customText = text;
            }
        }

        // Tries each spot in turn until the button stays inside the settings
        // area (when that area can be measured) and overlaps none of its
        // other controls. If nothing fits, the first spot is used.
        static string Place()
        {
            // Layout must be current before rects are measured.
            Canvas.ForceUpdateCanvases();
            List<Rect> obstacles = Obstacles();
            Rect area = WorldRect(_settingsRoot);
            Rect swapper = WorldRect(_swapper);
            // The area is used only when it is more than 1.5 times the Swapper button in both
            // directions; a smaller one suggests SettingsRoot fell back to something too tight to
            // judge.
            bool measure = area.width > swapper.width * 1.5f && area.height > swapper.height * 1.5f;
            foreach ((string name, Vector2 spot) in Spots)
            {
                _spot = spot;
                // Forced, since the Swapper button has not moved and Follow would otherwise skip
                // applying the new spot.
                Follow(true);
                // Shrunk by 4% on each side, so a button that only touches a neighbour's edge does
                // not count as overlapping it.
                Rect mine = Shrink(WorldRect(_button), 0.04f);
                if (measure && !Inside(area, mine))
                {
                    continue;
                }
                bool free = true;
                foreach (Rect rect in obstacles)
                {
                    if (rect.Overlaps(mine))
                    {
                        free = false;
                        break;
                    }
                }
                if (free)
                {
                    return "placed " + name;
                }
            }
            // The first spot, just above the Swapper button, is used when every spot fails.
            _spot = Spots[0].offset;
            Follow(true);
            return "no free spot among " + Spots.Length + " checked against " + obstacles.Count + " controls, placed " + Spots[0].spot;
        }

        // Keeps the button at its spot beside the Swapper button.
        static void Follow(bool force = false)
        {
            if (_swapper == null || _button == null)
            {
                return;
            }
            Vector2 anchored = _swapper.anchoredPosition;
            Vector2 size = _swapper.rect.size;
            // Without force, nothing is done while the Swapper button keeps its position and size.
            if (!force && anchored == _followedPos && size == _followedSize)
            {
                return;
            }
            _followedPos = anchored;
            _followedSize = size;
            // Copies the Swapper button's anchors, pivot and size, so the offset is measured in
            // the same frame of reference.
            _button.anchorMin = _swapper.anchorMin;
            _button.anchorMax = _swapper.anchorMax;
            _button.pivot = _swapper.pivot;
            _button.sizeDelta = _swapper.sizeDelta;
            // Example: spot (0, 1.2) with a Swapper button 160 by 40 gives an offset of (0, 48):
            // one button height plus a gap of 8 units above it.
            _button.anchoredPosition = anchored + Vector2.Scale(_spot, size);
        }

        // Every visible control and text in the settings area, except our own
        // button and whatever encloses the Swapper button.
        static List<Rect> Obstacles()
        {
            List<Rect> list = new List<Rect>();
            Rect swapper = WorldRect(_swapper);
            // The same RectTransform can hold both a Selectable and a text; this set counts it
            // once.
            HashSet<RectTransform> seen = new HashSet<RectTransform>();

            // Only active components (false excludes inactive ones), so hidden controls are no
            // obstacle.
            foreach (Selectable s in _settingsRoot.GetComponentsInChildren<Selectable>(false))
            {
                Add(s);
            }
            foreach (TMP_Text text in _settingsRoot.GetComponentsInChildren<TMP_Text>(false))
            {
                Add(text);
            }
            return list;

            void Add(Component c)
            {
                // The Portal Settings button and its children are skipped, or it would block
                // itself.
                if (c == null || !c.gameObject.activeInHierarchy || c.transform.IsChildOf(_button))
                {
                    return;
                }
                RectTransform rt = c.transform as RectTransform;
                if (rt == null || !seen.Add(rt))
                {
                    return;
                }
                Rect rect = WorldRect(rt);
                // Zero-sized rects overlap nothing useful and are dropped.
                if (rect.width <= 0.01f || rect.height <= 0.01f)
                {
                    return;
                }
                // A rect that encloses the whole Swapper button but is not part of it is taken for
                // a background, not a control.
                if (rect.Contains(swapper.min) && rect.Contains(swapper.max) && !rt.IsChildOf(_swapper))
                {
                    return; // a background around the Swapper button
                }
                list.Add(rect);
            }
        }

        // The lobby settings area: the nearest ancestor of the Swapper button
        // that also holds one of the lobby's toggles, else its grandparent.
        static RectTransform SettingsRoot(RectTransform swapper, SteamLobby lobby)
        {
            // The first of these toggles that exists decides the area; the loop moves to the next
            // only when a toggle is null or shares no ancestor.
            Toggle[] controls = { lobby.midMatchJoiningToggle, lobby.enemyOutlineToggle, lobby.friendlyFireToggle };
            foreach (Toggle control in controls)
            {
                if (control == null)
                {
                    continue;
                }
                // Climbs from the Swapper button's parent, so the first ancestor that also holds
                // the toggle is the smallest such area.
                for (Transform t = swapper.parent; t != null; t = t.parent)
                {
                    if (control.transform.IsChildOf(t) && t is RectTransform found)
                    {
                        return found;
                    }
                }
            }
            // Falls back to the grandparent, or the parent when there is none.
            Transform candidate = swapper.parent != null && swapper.parent.parent != null ? swapper.parent.parent : swapper.parent;
            // A fallback that is not a RectTransform gives the Swapper button itself, so later
            // measurements always have a rect.
            return candidate as RectTransform ?? swapper;
        }

        // Diagnostics: opens the window and returns what happened.
        public static string DebugOpen()
        {
            // The checks run in order, so the reply names the first thing that blocks opening.
            if (_button == null)
            {
                return "error: no Portal Settings button (open the lobby's Lobby Settings first)";
            }
            if (!_button.gameObject.activeInHierarchy)
            {
                return "error: the Portal Settings button is not showing (no hosted lobby yet?)";
            }
            if (_panel != null && _panel.gameObject.activeSelf)
            {
                return "ok (already open)";
            }
            // The same path as a click, so failures are logged at the failing step.
            TogglePanel();
            if (_panel == null || !_panel.gameObject.activeInHierarchy)
            {
                // _stage still names the step BuildWindow reached when it threw.
                return "error: the window did not open (step '" + _stage + "', see LogOutput.log)";
            }
            return "ok";
        }

        public static string DebugClose()
        {
            if (_panel == null || !_panel.gameObject.activeSelf)
            {
                return "ok (not open)";
            }
            Close("debug command");
            // Reports whether Close actually hid the window.
            return _panel.gameObject.activeSelf ? "error: the window is still open" : "ok";
        }

        static void TogglePanel()
        {
            // A click on either Portal Settings button while the window shows closes it.
            if (_panel != null && _panel.gameObject.activeSelf)
            {
                Close("Portal Settings button clicked again");
                return;
            }
            try
            {
                // The window is built once and reused; it is built again only after it has been
                // discarded.
                if (_panel == null)
                {
                    BuildWindow();
                }
                Open();
            }
            catch (Exception ex)
            {
                // Whatever is half-built is thrown away, and every row's references are cleared,
                // so the next click builds from scratch.
                Plugin.Log.LogWarning("Portal Settings window could not be opened at step '" + _stage + "' (the settings can still be changed in the BepInEx config): " + ex);
                if (_panel != null)
                {
                    Object.Destroy(_panel.gameObject);
                }
                _panel = null;
                // Rows are kept, only their links to the discarded objects go, so their delegates
                // and choices stay valid.
                foreach (Row row in Rows)
                {
                    row.Go = null;
                    row.Dropdown = null;
                    row.NameBox = row.ValueBox = null;
                    row.NameText = row.ValueText = null;
                }
            }
        }

        static void Open()
        {
            // The copied Swapper help screen is kept hidden on every open.
            if (_helpScreen != null)
            {
                _helpScreen.SetActive(false);
            }
            // Opening always starts on the normal rows, with the help page and Advanced rows
            // closed.
            ShowHelp(false);
            if (_advancedOn)
            {
                ShowAdvanced(false);
            }
            // A joined player's window moves above the rounds box before it shows.
            PutPanelForRole();
            // Last sibling, so it draws over the other lobby controls under the same parent.
            _panel.SetAsLastSibling();
            _panel.gameObject.SetActive(true);
            Canvas.ForceUpdateCanvases();
            // Run after ForceUpdateCanvases, since it measures the title and Close button.
            LayoutTopButtons();
            // Loads the saved values before the first fit, so the text that is fitted is current.
            Refresh();
            FitText();
            Plugin.Log.LogInfo("Portal Settings panel opened (" + (PortalGunSet.IsChooser ? "host, editable" : "not the host, read-only") + "; " + ChooserState() + ")");
            // The diagnostics run once, half a second later, from Tick.
            _diagnoseAt = Time.unscaledTime + 0.5f;
        }

        // Logs whether each column's rows fit its list area.
        static void LogFit()
        {
            // False is the left column, true the right.
            bool[] columns = { false, true };
            foreach (bool right in columns)
            {
                // Any built row of the column leads to its scroll view.
                Row any = Array.Find(Rows, delegate(Row r) { return r.Right == right && r.Go != null; });
                ScrollRect scroll = any != null ? any.Go.GetComponentInParent<ScrollRect>() : null;
                string name = right ? "right column" : "left column";
                if (scroll == null || scroll.content == null || scroll.viewport == null)
                {
                    Plugin.Log.LogInfo("Portal Settings: the " + name + "'s rows are not in a scroll view");
                    continue;
                }
                Canvas.ForceUpdateCanvases();
                // Counts only the rows showing now.
                int shown = Array.FindAll(Rows, delegate(Row r) { return r.Right == right && r.Go != null && r.Go.activeSelf; }).Length;
                // The content's height against the viewport's tells whether the rows fit, scroll
                // or overflow.
                float needed = scroll.content.rect.height;
                float available = scroll.viewport.rect.height;
                Plugin.Log.LogInfo("Portal Settings: the " + name + "'s " + shown + " rows take " + needed.ToString("0")
                    + " of " + available.ToString("0") + " units of its list area ("
                    + (needed <= available ? "they fit"
                        : (scroll.enabled && scroll.vertical ? "the list scrolls" : "OVERFLOW, the list does not scroll")) + ")");
            }
        }

        // Every text a row's value box may show.
        static string[] ValueStrings(Row row)
        {
            if (row.Kind == RowKind.Key)
            {
                // A key row must fit its current key name, the capture prompt and a longer sample
                // name, so its box does not overflow when the key changes.
                return new[] { PlayerKeys.Name(row.Key, row.Key.Value), "Press a key", "Right Shift" };
            }
            return row.Options;
        }

        // Splits the columns, then shrinks the names and the values, each kind
        // to one share of the game's font size, so the longest fits its box.
        static void FitText()
        {
            Canvas.ForceUpdateCanvases();
            // Both columns are split first, since the split sets the box widths the fonts are
            // fitted to.
            SplitColumns(false);
            SplitColumns(true);
            // Layout is refreshed again so the new widths are measured.
            Canvas.ForceUpdateCanvases();
            List<(TMP_Text cell, float max, string[] strings)> names = new List<(TMP_Text, float, string[])>();
            List<(TMP_Text cell, float max, string[] strings)> values = new List<(TMP_Text, float, string[])>();
            foreach (Row row in Rows)
            {
                if (row.Go == null)
                {
                    continue;
                }
                // Headings and status lines are fitted one by one and do not affect the shared
                // sizes.
                if (!row.HasValue)
                {
                    // A heading has no value box, so it is fitted on its own.
                    FitLine(row);
                    continue;
                }
                // Rows whose base size was never recorded are left out, since their font cannot be
                // scaled from it.
                if (row.NameText != null && row.NameSize > 0f)
                {
                    names.Add((row.NameText, row.NameSize, new[] { row.NameText.text }));
                }
                if (row.ValueText != null && row.ValueSize > 0f)
                {
                    values.Add((row.ValueText, row.ValueSize, ValueStrings(row)));
                }
            }
            // One share for all names and one for all values, so rows of one kind keep a single
            // font size.
            float name = FitColumn(names);
            float value = FitColumn(values);
            Plugin.Log.LogInfo("Portal Settings: names drawn at " + name.ToString("P0") + ", values at " + value.ToString("P0") + " of the game's font size, so each fits its box");
        }

        // Splits one column's width between the name boxes and the value
        // boxes: half each, unless the longest name or value needs more and
        // the other side can spare it. Headings span the whole width.
        static void SplitColumns(bool rightColumn)
        {
            // The first row in the column with both boxes and both captions serves as the template
            // for the edges and gap.
            Row template = Array.Find(Rows, delegate(Row r) { return r.Right == rightColumn && r.HasValue && r.ValueBox != null && r.NameBox != null && r.NameText != null && r.ValueText != null; });
            if (template == null)
            {
                return;
            }
            RectTransform nameBox0 = template.NameBox;
            RectTransform valueBox0 = template.ValueBox;
            // Boxes with different parents cannot share edges, and boxes with no width have not
            // been laid out; either way the split is left alone.
            if (nameBox0.parent != valueBox0.parent || nameBox0.rect.width <= 1f || valueBox0.rect.width <= 1f)
            {
                return;
            }
            // The template row's outer edges and the gap between its boxes, in the parent's space.
            // Example: name box from -150 to 0 and value box from 10 to 150 give left -150, gap
            // 10, right 150 and span 290.
            float left = LeftOf(nameBox0);
            float gap = LeftOf(valueBox0) - RightOf(nameBox0);
            float right = RightOf(valueBox0);
            float span = right - left - gap;
            // The part of each box that is not text room (the box width minus the caption's usable
            // width), added back to each text's width so a wish covers the whole box.
            float nameSide = nameBox0.rect.width - TextRoom(template.NameText);
            float valueSide = valueBox0.rect.width - TextRoom(template.ValueText);
            float nameWish = 0f;
            float valueWish = 0f;
            foreach (Row row in Rows)
            {
                if (row.Right != rightColumn || !row.HasValue || row.ValueBox == null)
                {
                    continue;
                }
                if (row.NameText != null && row.NameSize > 0f)
                {
                    // Measured at the base size, so an earlier shrink does not lower the wishes.
                    row.NameText.fontSize = row.NameSize;
                    nameWish = Mathf.Max(nameWish, row.NameText.GetPreferredValues(row.NameText.text).x + nameSide);
                }
                TMP_Text value = row.ValueText;
                if (value == null || row.ValueSize <= 0f)
                {
                    continue;
                }
                value.fontSize = row.ValueSize;
                foreach (string option in ValueStrings(row))
                {
                    // Every value the row can show is measured, not only the current one.
                    valueWish = Mathf.Max(valueWish, value.GetPreferredValues(option).x + valueSide);
                }
            }
            // Starts at half. Example with span 300: nameWish 180 and valueWish 90 give max(150,
            // min(180, 210)) = 180; with valueWish 140 it is min(180, 160) = 160. If instead names
            // fit and valueWish is 200, the name side shrinks to min(150, max(nameWish, 100)).
            float nameWidth = span * 0.5f;
            if (nameWish > nameWidth)
            {
                // The name side grows no further than the values can spare and never below half.
                nameWidth = Mathf.Max(nameWidth, Mathf.Min(nameWish, span - valueWish));
            }
            else if (valueWish > span - nameWidth)
            {
                // The name side shrinks for long values but never below the longest name.
                nameWidth = Mathf.Min(nameWidth, Mathf.Max(nameWish, span - valueWish));
            }
            foreach (Row row in Rows)
            {
                if (row.Right != rightColumn || row.NameBox == null)
                {
                    continue;
                }
                if (!row.HasValue || row.ValueBox == null)
                {
                    // Headings and status lines have no value box and span the whole width.
                    SetSpan(row.NameBox, left, right);
                    continue;
                }
                // Every value row in the column gets the same split, so the boxes line up.
                SetSpan(row.NameBox, left, left + nameWidth);
                SetSpan(row.ValueBox, left + nameWidth + gap, right);
            }
        }

        static float TextRoom(TMP_Text text)
        {
            // The caption's width less its left and right margins: the width text may use.
            return text.rectTransform.rect.width - text.margin.x - text.margin.z;
        }

        /// <summary>
        /// Edges in the parent's space, from the local position plus the rect; they agree only for
        /// boxes that share a parent, which SplitColumns checks.
        /// </summary>
        static float LeftOf(RectTransform rt)
        {
            return rt.localPosition.x + rt.rect.xMin;
        }

        static float RightOf(RectTransform rt)
        {
            return rt.localPosition.x + rt.rect.xMax;
        }

        // Sets a box to the given left and right edges in its parent,
        // anchored on the parent's left edge.
        static void SetSpan(RectTransform rt, float left, float right)
        {
            // Example: parent rect from -200, left -180, width 100 and pivot 0.5 give an anchored
            // x of -180 + 200 + 50 = 70 from the parent's left edge, which puts the box's left
            // edge at -180.
            Rect area = ((RectTransform)rt.parent).rect;
            float width = right - left;
            // Both horizontal anchors go to the parent's left edge, so sizeDelta.x becomes the
            // width itself; vertical anchors are untouched.
            rt.anchorMin = new Vector2(0f, rt.anchorMin.y);
            rt.anchorMax = new Vector2(0f, rt.anchorMax.y);
            rt.sizeDelta = new Vector2(width, rt.sizeDelta.y);
            rt.anchoredPosition = new Vector2(left - area.xMin + rt.pivot.x * width, rt.anchoredPosition.y);
        }

        // The largest share of each box's font size at which every text fits
        // its box (with a little margin), applied to all the boxes alike.
        static float FitColumn(List<(TMP_Text cell, float max, string[] strings)> cells)
        {
            // Starts at full size; only a text that is too wide lowers it.
            float floor = 1f;
            foreach ((TMP_Text cell, float max, string[] strings) in cells)
            {
                // Measured at the base size, so shares do not compound across fits.
                cell.fontSize = max;
                float area = TextRoom(cell);
                // A box without room yet (before layout) is skipped rather than driving the share
                // to zero.
                if (area <= 1f)
                {
                    continue;
                }
                foreach (string text in strings)
                {
                    float wanted = cell.GetPreferredValues(text).x;
                    if (wanted > area)
                    {
                        // 3% less than an exact fit. Example: 125 units wanted in 100 of room
                        // gives 0.8 * 0.97, about 0.78.
                        floor = Mathf.Min(floor, area / wanted * 0.97f);
                    }
                }
            }
            foreach ((TMP_Text cell, float max, string[] _) in cells)
            {
                // Every box gets the same share of its own base size.
                cell.fontSize = max * floor;
            }
            return floor;
        }

        static void Close(string how)
        {
            // Already closed or never built: nothing to do.
            if (_panel == null || !_panel.gameObject.activeSelf)
            {
                return;
            }
            // An unfinished key capture is cancelled and logged.
            StopListening("the window closed");
            foreach (Row row in Rows)
            {
                if (row.Dropdown != null)
                {
                    // Open dropdown lists are closed first, since they are drawn apart from the
                    // window and would otherwise stay on screen.
                    row.Dropdown.Hide();
                }
            }
            _panel.gameObject.SetActive(false);
            Plugin.Log.LogInfo("Portal Settings window closed (" + how + ")");
        }

        // Copies the Swapper window and fills it with our rows. Any step can
        // fail; the caller takes the window down and logs the step.
        static void BuildWindow()
        {
            // Each step writes _stage first, so a failure is logged with the step it happened in.
            _stage = "find the Swapper window";
            WeaponRemapper source = SwapperWindow();
            if (source == null)
            {
                throw new InvalidOperationException("the game's Swapper Settings window (WeaponRemapper) was not found");
            }
            // An inactive holder: a copy made under it starts inactive, so its scripts do not wake
            // up while they are being stripped.
            GameObject dormant = new GameObject("PortalSettingsBuild");
            dormant.SetActive(false);
            try
            {
                _stage = "copy the Swapper window";
                WeaponRemapper copy = Object.Instantiate(source, dormant.transform, false);
                copy.gameObject.name = PanelName;
                // The copy's own flag is also cleared, so it stays hidden once it leaves the
                // holder.
                copy.gameObject.SetActive(false);
                _panel = (RectTransform)copy.transform;

                // Each part is read on its own, so one missing field does not
                // lose the others.
                _stage = "read the copy's parts";
                // Private fields of the game's window, read by name through Harmony's Traverse; a
                // missing one gives null.
                RectTransform list = Field<RectTransform>(copy, "selectorParent");
                WeaponRemapperSelector template = Field<WeaponRemapperSelector>(copy, "weaponRemapperSelectorTemplate");
                RectTransform presetColumn = Field<RectTransform>(copy, "presetParent");
                RectTransform mapColumn = Field<RectTransform>(copy, "mapParent");
                TMP_Text presetCaption = Field<TMP_Text>(copy, "selectedPresetText");
                TMP_Text mapCaption = Field<TMP_Text>(copy, "selectedMapText");
                // The copy's help screen, kept so Open can keep it hidden.
                _helpScreen = copy.helpScreen;
                Plugin.Log.LogInfo("Portal Settings window: template '" + Path(source.transform) + "'; parts found: selectorParent="
                    + (list != null) + ", selectorTemplate=" + (template != null) + ", presetParent=" + (presetColumn != null)
                    + ", mapParent=" + (mapColumn != null) + ", selectedPresetText=" + (presetCaption != null)
                    + ", selectedMapText=" + (mapCaption != null) + ", helpScreen=" + (_helpScreen != null));
                // The list and row template are required; the other parts are optional and only
                // change what gets hidden.
                if (list == null)
                {
                    throw new InvalidOperationException("the Swapper window's override list (selectorParent) was not found");
                }
                if (template == null)
                {
                    throw new InvalidOperationException("the Swapper window's row template (weaponRemapperSelectorTemplate) was not found");
                }
                // BuildRow needs both dropdowns of every row copy.
                if (template.oldWeaponDropDown == null || template.newWeaponDropDown == null)
                {
                    throw new InvalidOperationException("the Swapper row template has no dropdowns");
                }
                // The window is finally placed under the original's parent, so the original must
                // have one.
                if (source.transform.parent == null)
                {
                    throw new InvalidOperationException("the Swapper window has no parent");
                }

                _stage = "hide the preset and map columns";
                StringBuilder report = new StringBuilder();
                Transform firstHiddenColumn = null;
                // The same steps for the preset and the map column, with a noun for the report.
                foreach ((string noun, Transform part) in new[] { ("preset column", (Transform)presetColumn), ("map column", (Transform)mapColumn) })
                {
                    // The largest part holding the column but not the list, so hiding it can never
                    // hide the rows.
                    Transform column = ColumnOf(part, list);
                    if (column == null)
                    {
                        continue;
                    }
                    // The first hidden column's place is later taken by the right list.
                    if (firstHiddenColumn == null)
                    {
                        firstHiddenColumn = column;
                    }
                    column.gameObject.SetActive(false);
                    report.Append(noun + " '" + column.name + "' hidden; ");
                }
                // The map caption is hidden unless it encloses the list.
                if (mapCaption != null && !list.IsChildOf(mapCaption.transform))
                {
                    mapCaption.gameObject.SetActive(false);
                }
                if (_helpScreen != null)
                {
                    _helpScreen.SetActive(false);
                }

                _stage = "empty the overrides list";
                // Backwards, since destroying changes the indexes; DestroyImmediate keeps
                // childCount accurate while the loop runs.
                for (int i = list.childCount - 1; i >= 0; i--)
                {
                    Transform child = list.GetChild(i);
                    // The row template stays, as every row is copied from it.
                    if (child == template.transform)
                    {
                        continue;
                    }
                    Object.DestroyImmediate(child.gameObject);
                }

                // The first hidden column's place holds the right-hand list.
                _stage = "make the second column";
                // May return null, in which case all rows go into the single list.
                RectTransform rightList = SecondColumn(list, firstHiddenColumn, report);

                _stage = "rewire buttons and title";
                // Collects the close buttons to decide below which of them stay and which anchor
                // the top buttons.
                report.Append(RewireButtons(copy.transform, source.transform, out List<Button> closers));
                // The row template is skipped so its texts stay intact for the copies.
                report.Append(Retitle(copy.transform, template.transform));
                // The preset caption becomes the title, and its colour becomes the heading colour
                // used for headings and top buttons.
                if (presetCaption != null)
                {
                    presetCaption.text = "Portal Settings";
                    _titleText = presetCaption;
                    presetCaption.gameObject.SetActive(true);
                    _headingColor = presetCaption.color;
                }
                // Counts close buttons moved out of hidden columns; with none, and none visible
                // where it is, a Close button is added.
                int keptClosers = 0;
                foreach (Button closer in closers)
                {
                    // A close button inside a hidden column is moved onto the
                    // window itself so it stays visible.
                    if (closer.gameObject.activeSelf && HiddenInWindow(closer.transform))
                    {
                        // Moved with its world position kept, so it stays where it was drawn.
                        closer.transform.SetParent(_panel, true);
                        if (_closeRect == null)
                        {
                            _closeRect = (RectTransform)closer.transform;
                        }
                        keptClosers++;
                    }
                    else if (_closeRect == null && closer.gameObject.activeSelf && !HiddenInWindow(closer.transform))
                    {
                        // A close button that stays visible where it is also anchors the top buttons.
                        _closeRect = (RectTransform)closer.transform;
                    }
                }
                report.Append(keptClosers + " close button(s) kept from the hidden columns; ");

                // The copy must not act as the game's Swapper window or save
                // anything; the game's other scripts are kept and listed.
                _stage = "remove the Swapper scripts";
                // Names of the game scripts left on the copy, sorted for the log.
                SortedSet<string> kept = new SortedSet<string>();
                // The game's own assembly, found through one of its types; scripts from other
                // assemblies are never touched.
                Assembly gameAssembly = typeof(SteamLobby).Assembly;
                foreach (MonoBehaviour part in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (part == null || part.GetType().Assembly != gameAssembly)
                    {
                        continue;
                    }
                    // Scripts that act as the Swapper window, save data or act as the Swapper
                    // button are removed at once, before any can run.
                    if (part is WeaponRemapper || part is ISaveable || part is SaveableEntity || part is CustomizeButton)
                    {
                        Object.DestroyImmediate(part);
                    }
                    else if (!(part is WeaponRemapperSelector))
                    {
                        // The row script is not listed here; BuildRow removes it from each copied
                        // row.
                        kept.Add(part.GetType().Name);
                    }
                }

                _stage = "build the rows";
                foreach (Row row in Rows)
                {
                    // Rows for the right column fall back to the single list when there is no
                    // right list.
                    RectTransform into = row.Right && rightList != null ? rightList : list;
                    BuildRow(row, template, into);
                }

                _stage = "add the Close button";
                // A Close button is added only when no close button stays visible.
                if (keptClosers == 0 && !closers.Exists(delegate(Button c) { return c.gameObject.activeSelf && !HiddenInWindow(c.transform); }))
                {
                    AddCloseButton(source.transform);
                }

                _stage = "add How to play";
                // Needs _closeRect, so it comes after the close buttons are settled.
                BuildHelp(list, rightList, report);

                // Parented only now, so the window was not among the controls
                // Place checked against.
                _stage = "place the window beside the original";
                // Next to the original window under the same parent, leaving the inactive holder.
                _panel.SetParent(source.transform.parent, false);
                _panel.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
                // The host's place for the window; a joined player's window
                // goes above the rounds box instead (PutPanelForRole).
                _panelHome = _panel.parent;
                // Recorded so PutPanelForRole can return the window to the same place.
                _panelHomeIndex = _panel.GetSiblingIndex();
                Plugin.Log.LogInfo("Portal Settings window built from '" + Path(source.transform) + "': " + report
                    + "rows in '" + list.name + "' from '" + template.name + "'; game scripts kept: " + (kept.Count > 0 ? string.Join(", ", kept) : "none"));
            }
            finally
            {
                // Runs on success and failure; after a failure the copy is still under the holder
                // and goes with it.
                Object.Destroy(dormant);
            }
        }

        // A Close button, copied from the Swapper button, for a window that
        // kept none of its own; it sits in the window's top right corner.
        static void AddCloseButton(Transform originalWindow)
        {
            // Copied from the Swapper button, so it looks like the game's buttons.
            RectTransform close = Copy(_swapper, _panel, "PortalSettings Close");
            close.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            SetUpButton(close, "Close", delegate { Close("Close button"); });
            // Sized in the window's scale so it matches the Swapper button on
            // screen.
            float windowScale = originalWindow.lossyScale.x;
            // Example: a Swapper button 200 units wide on screen in a window scaled 2 gets a local
            // width of 100, so it matches on screen.
            Vector2 sizeDelta = WorldRect(_swapper).size / (windowScale > 0f ? windowScale : 1f);
            // Anchored and pivoted on the top right corner.
            close.anchorMin = close.anchorMax = close.pivot = new Vector2(1f, 1f);
            close.localScale = Vector3.one;
            close.localRotation = Quaternion.identity;
            close.sizeDelta = sizeDelta;
            // Inset from the right and top by half its height.
            close.anchoredPosition = new Vector2(-sizeDelta.y * 0.5f, -sizeDelta.y * 0.5f);
            close.SetAsLastSibling();
            close.gameObject.SetActive(true);
            // The new button anchors the top buttons.
            _closeRect = close;
        }

        // True when a parent between the transform and the window is inactive.
        static bool HiddenInWindow(Transform t)
        {
            // Stops at the window, so the window's own state does not count.
            for (Transform walk = t.parent; walk != null && walk != _panel; walk = walk.parent)
            {
                if (!walk.gameObject.activeSelf)
                {
                    return true;
                }
            }
            return false;
        }

        // The Swapper window the game's button opens, else any in a loaded
        // scene that is not our own copy.
        static WeaponRemapper SwapperWindow()
        {
            // Logged for diagnostics before the search.
            LogSwapperListeners();
            try
            {
                if (_builtFrom != null)
                {
                    // Read through Traverse; any failure falls through to the scene search below.
                    WeaponRemapper window = Traverse.Create(_builtFrom).Field("weaponRemapper").GetValue() as WeaponRemapper;
                    if (window != null)
                    {
                        return window;
                    }
                }
            }
            catch (Exception)
            {
            }
            WeaponRemapper[] all = Resources.FindObjectsOfTypeAll<WeaponRemapper>();
            foreach (WeaponRemapper window in all)
            {
                // Skips assets outside a loaded scene and the copy named PanelName.
                if (window != null && window.gameObject.scene.IsValid() && window.gameObject.name != PanelName)
                {
                    return window;
                }
            }
            return null;
        }

        // Logs what the game's Swapper Settings button calls when clicked.
        static void LogSwapperListeners()
        {
            try
            {
                // Includes inactive children, since the Swapper button may be hidden at this time.
                Button button = _swapper != null ? _swapper.GetComponentInChildren<Button>(true) : null;
                if (button == null)
                {
                    Plugin.Log.LogInfo("Portal Settings: the Swapper Settings button has no Button");
                    return;
                }
                StringBuilder calls = new StringBuilder();
                // Only persistent listeners set in the editor can be listed; ones added in code
                // are not visible here.
                for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                {
                    Object target = button.onClick.GetPersistentTarget(i);
                    string targetName = target is Component c ? Path(c.transform) : target is GameObject g ? Path(g.transform) : "null";
                    calls.Append("[" + (target != null ? target.GetType().Name : "null") + " '" + targetName + "'."
                        + button.onClick.GetPersistentMethodName(i) + "] ");
                }
                Plugin.Log.LogInfo("Portal Settings: the Swapper Settings button calls " + (calls.Length > 0 ? calls.ToString() : "nothing persistent"));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogInfo("Portal Settings: could not read the Swapper Settings button's listeners: " + ex.Message);
            }
        }

        // A field of the game's script, or null if it cannot be read.
        static T Field<T>(object owner, string name) where T : class
        {
            try
            {
                // Null both when the field is missing and when it holds something other than T.
                return Traverse.Create(owner).Field(name).GetValue() as T;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The largest part of the window that holds part but not keep.
        static Transform ColumnOf(Transform part, Transform keep)
        {
            // A part that holds keep itself cannot be hidden without hiding keep.
            if (part == null || keep.IsChildOf(part))
            {
                return null;
            }
            Transform column = part;
            // Climbs while the next parent still does not hold keep and is not the window.
            while (column.parent != null && column.parent != _panel && !keep.IsChildOf(column.parent))
            {
                column = column.parent;
            }
            // The window itself is never returned as a column.
            return column == _panel ? null : column;
        }

        // Hides the copied window's Swapper buttons and points its close
        // buttons at Close; those are returned.
        static string RewireButtons(Transform window, Transform original, out List<Button> closers)
        {
            int hidden = 0;
            closers = new List<Button>();
            // Looks at each button's persistent listeners to decide what it was for.
            foreach (Button button in window.GetComponentsInChildren<Button>(true))
            {
                bool swapper = false;
                bool closes = false;
                bool outside = false;
                for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                {
                    Object target = button.onClick.GetPersistentTarget(i);
                    string method = button.onClick.GetPersistentMethodName(i);
                    // A call on the Swapper window or to one of its known methods marks the button
                    // as a Swapper action.
                    if (target is WeaponRemapper || SwapperMethods.Contains(method))
                    {
                        swapper = true;
                    }
                    Transform targetTransform = target is Component c ? c.transform : target is GameObject g ? g.transform : null;
                    // A call aimed outside the copied window would act on the game's live objects.
                    if (targetTransform != null && !targetTransform.IsChildOf(window))
                    {
                        outside = true;
                    }
                    // A SetActive call on the window or the original is taken as a close button.
                    if (method == "SetActive" && targetTransform != null && (targetTransform == window || targetTransform == original))
                    {
                        closes = true;
                    }
                }
                // Swapper actions that do not close are hidden.
                if (swapper && !closes)
                {
                    button.gameObject.SetActive(false);
                    hidden++;
                }
                else if (closes || outside)
                {
                    // Close buttons and buttons that reached outside the window are all rewired to
                    // Close and returned.
                    button.onClick = new Button.ButtonClickedEvent();
                    button.onClick.AddListener(delegate { Close("the Swapper window's own close button"); });
                    closers.Add(button);
                }
            }
            return hidden + " Swapper button(s) hidden, " + closers.Count + " close button(s) rewired; ";
        }

        // Renames every text that mentions swapping, keeping its case.
        static string Retitle(Transform window, Transform rowTemplate)
        {
            int renamed = 0;
            foreach (TMP_Text text in window.GetComponentsInChildren<TMP_Text>(true))
            {
                // Skips row template texts, empty texts and texts without "swap" in any case.
                if (text.transform.IsChildOf(rowTemplate) || string.IsNullOrEmpty(text.text) || text.text.IndexOf("swap", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                // An all-caps text gets the all-caps title.
                bool upper = text.text == text.text.ToUpperInvariant();
                text.text = upper ? "PORTAL SETTINGS" : "Portal Settings";
                renamed++;
            }
            return renamed + " title text(s) renamed; ";
        }

        // The window's direct child that holds t.
        static Transform ColumnOf(Transform t)
        {
            // Returns null when t is null or not inside the window.
            if (t == null)
            {
                return null;
            }
            Transform column = t;
            while (column.parent != null && column.parent != _panel)
            {
                column = column.parent;
            }
            // Null when the climb ended at a root that is not the window.
            return column.parent == _panel ? column : null;
        }

        static Rect RectInPanel(Transform t)
        {
            // Converts the bottom-left and top-right world corners into the window's space, so
            // rects of parts at different depths compare directly.
            Vector3[] corners = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(corners);
            Vector2 a = _panel.InverseTransformPoint(corners[0]);
            Vector2 b = _panel.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        // The How to play page: a copy of the left column, emptied, spread
        // over both columns, holding one scrolling text. Also adds the two
        // buttons beside Close that open it and the Advanced rows.
        static void BuildHelp(RectTransform list, RectTransform rightList, StringBuilder report)
        {
            // Both columns are found again here, for ShowHelp to hide and show.
            _leftColumn = ColumnOf(list);
            _rightColumn = ColumnOf(rightList);
            if (_leftColumn == null || _closeRect == null)
            {
                report.Append("no How to play page (no column or no Close button); ");
                return;
            }
            // The list's path inside its column, used to find the same list in the copy.
            string path = RelativePath(list, _leftColumn);
            // The page copies the left column so it keeps the game's frame and scroll view.
            RectTransform page = (RectTransform)Object.Instantiate(_leftColumn.gameObject, _panel, false).transform;
            page.name = "PortalSettingsHelp";
            // An empty path means the column is the list itself.
            RectTransform content = path.Length == 0 ? page : page.Find(path) as RectTransform;
            if (content == null)
            {
                Object.DestroyImmediate(page.gameObject);
                report.Append("no How to play page (its list was not found); ");
                return;
            }
            // Backwards, for the same reason as emptying the overrides list.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(content.GetChild(i).gameObject);
            }
            // The page covers both columns: the union of their rects in the window's space.
            Rect area = RectInPanel(_leftColumn);
            if (_rightColumn != null)
            {
                Rect right = RectInPanel(_rightColumn);
                area = Rect.MinMaxRect(Mathf.Min(area.xMin, right.xMin), Mathf.Min(area.yMin, right.yMin), Mathf.Max(area.xMax, right.xMax), Mathf.Max(area.yMax, right.yMax));
            }
            Vector2 centre = _panel.rect.center;
            page.anchorMin = page.anchorMax = page.pivot = new Vector2(0.5f, 0.5f);
            page.sizeDelta = area.size;
            // The page is anchored on the window's centre, so the area's centre is taken relative
            // to it.
            page.anchoredPosition = area.center - centre;
            ScrollRect scroll = page.GetComponentInChildren<ScrollRect>(true);
            // The scroll view is stretched over the page with a 6-unit inset on each side.
            if (scroll != null && scroll.transform != page)
            {
                RectTransform view = (RectTransform)scroll.transform;
                view.anchorMin = Vector2.zero;
                view.anchorMax = Vector2.one;
                view.offsetMin = new Vector2(6f, 6f);
                view.offsetMax = new Vector2(-6f, -6f);
                Plugin.Log.LogInfo("Portal Settings: How to play scroll sensitivity " + scroll.scrollSensitivity + " -> 30");
                // The sensitivity is raised to at least 30, never lowered.
                scroll.scrollSensitivity = Mathf.Max(scroll.scrollSensitivity, 30f);
            }
            GameObject textObject = new GameObject("Text", typeof(RectTransform));
            textObject.transform.SetParent(content, false);
            RectTransform textRect = (RectTransform)textObject.transform;
            // Anchored along the top edge, spanning the content's width, so the text grows
            // downward.
            textRect.anchorMin = new Vector2(0f, 1f);
            textRect.anchorMax = new Vector2(1f, 1f);
            textRect.pivot = new Vector2(0.5f, 1f);
            textRect.sizeDelta = new Vector2(0f, 400f);
            _helpText = textObject.AddComponent<TextMeshProUGUI>();
            // The first value row, whose name caption gives the font, size and colour.
            Row sample = Array.Find(Rows, delegate(Row r) { return r.HasValue && r.NameText != null; });
            TMP_FontAsset font = sample != null ? sample.NameText.font : PhaseHud.GameFont();
            if (font != null)
            {
                _helpText.font = font;
            }
            // A quarter larger than the rows' names, or 13 when no row is built.
            _helpText.fontSize = sample != null && sample.NameSize > 0f ? sample.NameSize * 1.25f : 13f;
            _helpText.lineSpacing = 25f;
            _helpText.color = sample != null ? sample.NameText.color : Color.white;
            _helpText.alignment = TextAlignmentOptions.TopLeft;
            _helpText.enableWordWrapping = true;
            // The text takes no raycasts, so scrolling works through it.
            _helpText.raycastTarget = false;
            _helpText.margin = new Vector4(4f, 2f, 10f, 2f);
            VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
            // Without a layout group that sizes its children's heights, the text sizes itself, so
            // the scroll content grows with it.
            if (layout == null || !layout.childControlHeight)
            {
                textObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            // The page stays hidden until the How to play button is clicked.
            page.gameObject.SetActive(false);
            _helpPage = page;
            // Placed right to left: How to play beside Close, then Advanced beside How to play.
            _helpButton = TopButton("PortalSettings HowToPlay", "How to play", _closeRect, delegate { ShowHelp(!_helpOn); }, out _helpLabel);
            _advancedButton = TopButton("PortalSettings Advanced", "Advanced Settings", _helpButton, delegate { ShowAdvanced(!_advancedOn); }, out _advancedLabel);
            report.Append("How to play page and button, Advanced button; ");
        }

        // Fits the Advanced and How to play buttons between the title and
        // the Close button, sharing the room by their labels' widths.
        static void LayoutTopButtons()
        {
            // Only when both top buttons and the Close button exist.
            if (_closeRect == null || _helpButton == null || _advancedButton == null)
            {
                return;
            }
            Rect close = RectInPanel(_closeRect);
            // Without a title, four Close widths left of Close is the start.
            float left = close.xMin - close.width * 4f;
            if (_titleText != null)
            {
                Rect title = RectInPanel(_titleText.transform);
                // The title may be scaled apart from the window, so its text width is converted
                // into the window's units.
                float scale = _panel.lossyScale.x > 0f ? _titleText.transform.lossyScale.x / _panel.lossyScale.x : 1f;
                left = title.xMin + _titleText.GetPreferredValues(_titleText.text).x * scale;
            }
            float gap = close.height * 0.4f;
            // The room between the title's end and Close, less a gap on each side.
            float room = close.xMin - gap - (left + gap);
            if (room <= 0f)
            {
                return;
            }
            float advancedWish = LabelWidth(_advancedButton);
            float helpWish = LabelWidth(_helpButton);
            // Shared by label widths. Example: wishes of 150 and 100 with 300 of room and a gap of
            // 10 give 0.6 of 290, so 174 for Advanced and 116 for How to play.
            float share = advancedWish + helpWish > 0f ? advancedWish / (advancedWish + helpWish) : 0.5f;
            float advancedWidth = (room - gap) * share;
            float helpWidth = room - gap - advancedWidth;
            Place(_advancedButton, left + gap + advancedWidth * 0.5f, close.center.y, advancedWidth, close.height);
            Place(_helpButton, left + gap + advancedWidth + gap + helpWidth * 0.5f, close.center.y, helpWidth, close.height);
            // Both labels are drawn at the same size, whichever auto-size came out smaller.
            SameLabelSize(_advancedButton, _helpButton);
        }

        // Gives the buttons' labels the smallest of their auto-sized fonts.
        static void SameLabelSize(params RectTransform[] buttons)
        {
            float smallest = float.MaxValue;
            List<TMP_Text> labels = new List<TMP_Text>();
            foreach (RectTransform button in buttons)
            {
                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                if (label == null)
                {
                    continue;
                }
                labels.Add(label);
                // Auto-sizing is run once, to learn each label's fitted size.
                label.enableAutoSizing = true;
                label.ForceMeshUpdate(false, false);
                // ForceMeshUpdate applies the auto-size, so fontSize holds the fitted size here.
                smallest = Mathf.Min(smallest, label.fontSize);
            }
            // No labels were found, so nothing changes.
            if (smallest == float.MaxValue)
            {
                return;
            }
            foreach (TMP_Text label in labels)
            {
                // Auto-sizing is turned off, so the shared size stays.
                label.enableAutoSizing = false;
                label.fontSize = smallest;
            }
        }

        // The width a button's label wants at full size, at least that of "Back".
        static float LabelWidth(RectTransform button)
        {
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label == null)
            {
                // A button without a label counts 1, so the share has no zero in it.
                return 1f;
            }
            // Measured on one line.
            label.enableWordWrapping = false;
            // Measured at the largest size the label could use.
            float full = label.enableAutoSizing ? label.fontSizeMax : label.fontSize;
            float was = label.fontSize;
            label.fontSize = full;
            // The label switches to "Back" while its page shows, so the button needs room for both
            // texts.
            float width = Mathf.Max(label.GetPreferredValues(label.text).x, label.GetPreferredValues("Back").x);
            // The size is put back after measuring.
            label.fontSize = was;
            return width;
        }

        static void Place(RectTransform button, float centerX, float centerY, float width, float height)
        {
            button.pivot = new Vector2(0.5f, 0.5f);
            // The size is divided by the button's scale, so its drawn size matches width and
            // height.
            button.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width / Mathf.Max(0.0001f, button.localScale.x));
            button.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height / Mathf.Max(0.0001f, button.localScale.y));
            // Local position, in the window's space, the same space RectInPanel uses.
            button.localPosition = new Vector3(centerX, centerY, button.localPosition.z);
        }

        // A copy of the Close button, a little wider, to the left of its
        // right neighbour, with its own label and action.
        static RectTransform TopButton(string name, string label, RectTransform rightNeighbour, UnityAction action, out TMP_Text text)
        {
            // A copy of the Close button, so it shares its look and place in the window.
            RectTransform copy = (RectTransform)Object.Instantiate(_closeRect.gameObject, _panel, false).transform;
            copy.name = name;
            // 45% wider than Close, applied through sizeDelta so it works with the copy's anchors.
            float width = _closeRect.rect.width * 1.45f;
            copy.sizeDelta = new Vector2(copy.sizeDelta.x + (width - _closeRect.rect.width), copy.sizeDelta.y);
            float gap = _closeRect.rect.height * 0.15f;
            // Moved left from its neighbour by the neighbour's width left of its pivot, a gap of
            // 15% of Close's height, and its own width right of its pivot.
            copy.anchoredPosition = rightNeighbour.anchoredPosition - new Vector2(rightNeighbour.rect.width * rightNeighbour.pivot.x + gap + width * (1f - copy.pivot.x), 0f);
            Button button = copy.GetComponent<Button>() ?? copy.GetComponentInChildren<Button>(true);
            if (button != null)
            {
                // A new event object, so the copied Close action is gone.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(action);
            }
            text = null;
            foreach (TMP_Text caption in copy.GetComponentsInChildren<TMP_Text>(true))
            {
                caption.text = label;
                caption.enableAutoSizing = true;
                if (_headingColor != default(Color))
                {
                    caption.color = _headingColor;
                }
                // The last caption found is returned for later relabelling.
                text = caption;
            }
            copy.SetAsLastSibling();
            copy.gameObject.SetActive(true);
            return copy;
        }

        static GameObject _helpScreen;
        /// <summary>
        /// The build step last started; DebugOpen and TogglePanel report it.
        /// </summary>
        static string _stage = "";
        /// <summary>
        /// Used for the capture prompt, clashing keys and status lines.
        /// </summary>
        static Color _warnColor = new Color(1f, 0.72f, 0.3f);
        /// <summary>
        /// -1 until BuildWindow records the window's place.
        /// </summary>
        static int _panelHomeIndex = -1;

        // Methods of the game's Swapper window; a copied button that calls
        // one of them is hidden.
        static readonly HashSet<string> SwapperMethods = new HashSet<string>
        {
            "AddNewPreset", "AddPreset", "InitPreset", "AddAllMapsFromSelectedPlaylist",
            "AddNewMap", "AddNewOverride", "TriggerSave", "DeselectPreset", "Export",
            "Import", "ToggleHelpScreen",
        };
        /// <summary>
        /// Replaced by the title caption's colour when the window is built.
        /// </summary>
        static Color _headingColor = new Color(0.72f, 0.95f, 0.48f);

        /// <summary>
        /// One buffer reused by every WorldRect call.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];

        static void Hover(string hint)
        {
            // Nothing changes when the hint is the same, which avoids a refresh on every pointer
            // move.
            if (_hint == hint)
            {
                return;
            }
            _hint = hint;
            Refresh();
        }

        /// <summary>
        /// Must run before Rows is first read; the row list is built once, and Advanced rows need
        /// the config.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            _config = config;
        }

        // Diagnostics: shows the hint of the Advanced row with the given label.
        public static string DebugHint(string label)
        {
            // Only rows with a hint, that is Advanced rows, are matched, by label and ignoring
            // case.
            Row row = Array.Find(Rows, delegate(Row r) { return r.Hint != null && string.Equals(r.Label, label, StringComparison.OrdinalIgnoreCase); });
            // The active UI input module's name is reported, for diagnosing pointer events.
            string ui = EventSystem.current != null && EventSystem.current.currentInputModule != null ? EventSystem.current.currentInputModule.GetType().FullName : "none";
            if (row == null)
            {
                return "error: no Advanced setting labelled '" + label + "' (UI input module: " + ui + ")";
            }
            Hover(row.Hint);
            return "ok hint '" + row.Hint + "' (UI input module: " + ui + ")";
        }

        static string _hint;
        static ConfigFile _config;

        static void ShowAdvanced(bool on)
        {
            // One page at a time: the help page closes first.
            if (_helpOn)
            {
                ShowHelp(false);
            }
            _advancedOn = on;
            // The old hint is cleared so the new page starts with the default line.
            _hint = null;
            if (_advancedLabel != null)
            {
                _advancedLabel.text = on ? "Back" : "Advanced Settings";
            }
            Plugin.Log.LogInfo("Portal Settings: Advanced rows " + (on ? "shown" : "hidden"));
            // Refreshes now and refits next frame, only while the window shows.
            if (_panel != null && _panel.gameObject.activeInHierarchy)
            {
                Refresh();
                _refitFrame = Time.frameCount + 1;
            }
        }

        static string Percent(float v)
        {
            // Example: 1.15 gives "115%".
            return Mathf.RoundToInt(v * 100f) + "%";
        }

        static string Seconds(float v)
        {
            // One decimal at most: 2.5 gives "2.5 s", 3 gives "3 s".
            return v.ToString("0.#", CultureInfo.InvariantCulture) + " s";
        }

        static string Metres(float v)
        {
            return v.ToString("0.#", CultureInfo.InvariantCulture) + " m";
        }

        static string Whole(float v)
        {
            return Mathf.RoundToInt(v).ToString();
        }

        // The config file's entries as Advanced rows: the host's on the left,
        // shown only to the host, the player's own on the right.
        static void AddAdvancedRows(List<Row> rows)
        {
            // With no config there are no Advanced rows; Init must run first.
            if (_config == null)
            {
                return;
            }
            // Host-only rows show only to the host.
            Func<bool> host = delegate { return PortalGunSet.IsChooser; };
            Group("Advanced settings", "(host only)", false, host);
            // Shown only to players who are not the host, so their left Advanced column is not
            // blank.
            rows.Add(new Row { Kind = RowKind.Status, Name = "Advanced host only", Advanced = true, Dim = true,
                Shown = delegate { return !PortalGunSet.IsChooser; },
                Text = delegate { return "<i>Only the host has settings here.</i>"; } });

            SubGroup("Hide and Seek", false, host);
            // Section and key name the config entry; presets are the numeric choices, to which the
            // saved value is added when missing.
            Setting("Portal modes", "CatchDistance", "Catch distance", "How close a Seeker must get", false, Metres, 1f, 1.5f, 2f, 2.5f, 3f);
            Setting("Portal modes", "HideAndSeekEndExtra", "Reveal at the end", "Hiders show through walls at the end", false, Seconds, 0f, 3f, 5f, 10f);

            SubGroup("Dimension mode", false, host);
            // No format or presets: a bool or enum entry.
            Setting("Dimensions", "Drain", "Drain", "The Pale takes your health", false);
            Setting("Dimensions", "PaleSpeedBoost", "Speed in the Pale", "How fast players move in the Pale", false, Percent, 1f, 1.1f, 1.15f, 1.25f, 1.5f);
            Setting("Dimensions", "PaleLoot", "Pale weapons", "Strong weapons spawn in the Pale", false);
            Setting("Dimensions", "RealSpiritGunChance", "Spirit guns in Real", "Chance a weapon in Real is one", false, Percent, 0f, 0.04f, 0.08f, 0.15f, 0.25f);
            Setting("Dimensions", "SpiritGunShare", "Spirit guns in the Pale", "Share of Pale weapons", false, Percent, 0f, 0.1f, 0.25f, 0.4f);
            Setting("Dimensions", "PowerupShare", "Powerups in the Pale", "Share of Pale pickups", false, Percent, 0f, 0.06f, 0.12f, 0.2f, 0.3f);
            Setting("Dimensions", "AnchorSeconds", "Anchor time", "How long Anchor stops the Drain", false, Seconds, 3f, 5f, 8f, 10f);
            Setting("Dimensions", "SiphonSeconds", "Siphon time", "How long Siphon lasts", false, Seconds, 5f, 8f, 12f);
            Setting("Dimensions", "SiphonShare", "Siphon health", "Share of damage you get back", false, Percent, 0.25f, 0.5f, 0.75f, 1f);

            Group("Advanced settings", "(just you)", true, null);
            // The hint line, showing the hint of the row under the pointer or a default prompt.
            rows.Add(new Row { Kind = RowKind.Status, Name = "Advanced hint", Right = true, Advanced = true, Dim = true, Text = delegate { return "<i>" + (_hint ?? "Point at a setting to see what it does.") + "</i>"; } });

            SubGroup("Sound and effects", true, null);
            Setting("Effects", "Volume", "Portal Gun volume", "Shots, openings and fizzles", true, Percent, 0f, 0.25f, 0.5f, 0.75f, 1f);
            Setting("Dimensions", "DrainSoundVolume", "Drain sound volume", "The tick you hear in the Pale", true, Percent, 0f, 0.25f, 0.5f, 0.8f, 1f);
            Setting("Effects", "Recoil", "Recoil", "How hard the Portal Guns kick", true, Percent, 0f, 0.5f, 1f, 1.5f);
            // No presets, so this entry is shown as on/off or its names.
            Setting("Effects", "BallEnergy", "Energy style", "Applies after a game restart", true);

            SubGroup("Portal views", true, null);
            Setting("Rendering", "SeeThroughPortals", "See through Portals", "Off: Portals look solid", true);
            Setting("Rendering", "PortalResolutionScale", "View sharpness", "Lower is faster and blurrier", true, Percent, 0.25f, 0.5f, 0.75f, 1f);
            Setting("Rendering", "PortalRecursionDepth", "Portals in Portals", "How many deep you can see", true, Whole, 1f, 2f, 3f, 4f, 6f);
            Setting("Rendering", "PortalMaxViewsPerFrame", "Most views at once", "Lower if your frame rate drops", true, Whole, 4f, 8f, 12f, 16f, 24f, 32f);
            Setting("Rendering", "SkipUnseenViews", "Skip hidden views", "Off if a Portal stays black", true);
            Setting("Rendering", "FitViewResolution", "Fit views to size", "Off if far Portals look blurry", true);

            SubGroup("Play", true, null);
            Setting("HeadshotWarp", "Enabled", "Headshot Warp", "For your shots", true);
            Setting("HeadshotWarp", "LaunchSpeed", "Warp throw", "How hard a warp throws you", true, Whole, 8f, 12f, 16f, 24f, 32f);
            Setting("Traversal", "CloseRangePortals", "Close-up Portals", "Walk right up to wall Portals", true);
            Setting("Teleporters", "UpgradeMapTeleporters", "Teleporter upgrade", "Everyone should use the same", true);
            Setting("Portal modes", "TerritoryGroundTint", "Territory colours", "Tint enemy ground red", true);

            SubGroup("Mode cards", true, null);
            Setting("Portal modes", "IntroCardSeconds", "Start card", "How long it stays", true, Seconds, 2f, 4f, 6f, 8f);
            Setting("Portal modes", "IntroLineSeconds", "Short start card", "How long it stays", true, Seconds, 2f, 3f, 5f);
            Setting("Portal modes", "SummaryCardSeconds", "End card", "How long it stays", true, Seconds, 2f, 4f, 6f, 8f);

            void Group(string label, string note, bool right, Func<bool> shown = null)
            {
                // Advanced headings have no Name, so their Id is the label.
                rows.Add(new Row { Kind = RowKind.Heading, Label = label, Note = note, Right = right, Advanced = true, Shown = shown });
            }

            void SubGroup(string label, bool right, Func<bool> shown = null)
            {
                // Advanced subheadings get a prefixed Name so their ids differ from the normal
                // rows.
                rows.Add(new Row { Kind = RowKind.SubHeading, Label = label, Name = "Advanced " + label, Right = right, Advanced = true, Shown = shown });
            }

            void Setting(string section, string key, string label, string note, bool personal, Func<float, string> format = null, params float[] presets)
            {
                // Null for a missing entry or an unsupported type; the row is then left out.
                Row row = SettingRow(section, key, label, personal, format, presets);
                if (row == null)
                {
                    return;
                }
                // A personal entry goes right; a host entry goes left and shows only to the host.
                row.Right = personal;
                row.Advanced = true;
                if (!personal)
                {
                    row.Shown = host;
                }
                // The short note becomes the hover hint rather than text drawn after the label.
                row.Hint = note;
                rows.Add(row);
            }
        }

        // A row for one config entry: on/off for a bool, its names for an
        // enum, the presets plus the current value for a number.
        static Row SettingRow(string section, string key, string label, bool personal, Func<float, string> format, float[] presets)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            // A missing entry is logged and its row left out, instead of failing the whole list.
            if (!_config.ContainsKey(definition))
            {
                Plugin.Log.LogWarning("Portal Settings: no config entry [" + section + "] " + key + "; its Advanced row is left out");
                return null;
            }
            ConfigEntryBase entry = _config[definition];
            Type type = entry.SettingType;
            // Advanced rows keep the entry itself, so Current always reads its live value.
            Row row = new Row { Label = label, Name = "Advanced " + label, Personal = personal, Used = delegate { return true; } };
            if (type == typeof(bool))
            {
                row.Options = new[] { "On", "Off" };
                // On is index 0, matching the options.
                row.Current = delegate { return (bool)entry.BoxedValue ? 0 : 1; };
                row.Choose = delegate(int i) { entry.BoxedValue = i == 0; };
            }
            else if (type.IsEnum)
            {
                string[] names = Enum.GetNames(type);
                row.Options = names;
                // Matches by the value's name; a value without a name gives -1.
                row.Current = delegate { return Array.IndexOf(names, entry.BoxedValue.ToString()); };
                // Parses the chosen name back into the enum.
                row.Choose = delegate(int i) { entry.BoxedValue = Enum.Parse(type, names[i]); };
            }
            else if (type == typeof(float) || type == typeof(int))
            {
                // The value at build time is added to the presets once; later changes made
                // elsewhere are not added.
                float now = Convert.ToSingle(entry.BoxedValue);
                List<float> all = new List<float>(presets);
                // Matching within 0.001 avoids a duplicate from float rounding.
                if (all.FindIndex(delegate(float v) { return Mathf.Abs(v - now) < 0.001f; }) < 0)
                {
                    all.Add(now);
                }
                all.Sort();
                float[] values = all.ToArray();
                // Without a format, the plain number in invariant culture.
                Func<float, string> text = format ?? delegate(float v) { return v.ToString(CultureInfo.InvariantCulture); };
                row.Options = Array.ConvertAll(values, delegate(float v) { return text(v); });
                row.Current = delegate
                {
                    float current = Convert.ToSingle(entry.BoxedValue);
                    // Example: presets 1, 1.5, 2 with 1.75 saved give values 1, 1.5, 1.75, 2, and
                    // Current returns 2.
                    int i = Array.FindIndex(values, delegate(float v) { return Mathf.Abs(v - current) < 0.001f; });
                    // A value missing from the list shows as the first choice.
                    return i < 0 ? 0 : i;
                };
                // An int entry is rounded and boxed as int, so BoxedValue gets the type it
                // expects.
                row.Choose = delegate(int i) { entry.BoxedValue = type == typeof(int) ? Mathf.RoundToInt(values[i]) : (object)values[i]; };
            }
            else
            {
                Plugin.Log.LogWarning("Portal Settings: [" + section + "] " + key + " is a " + type.Name + "; no Advanced row for that type");
                return null;
            }
            // Every choice is logged when made.
            Action<int> choose = row.Choose;
            // Wraps the type-specific Choose so every change is logged with its option text.
            row.Choose = delegate(int i)
            {
                choose(i);
                Plugin.Log.LogInfo("Portal Settings: " + label + " set to " + row.Options[i] + (personal ? "" : " by host"));
            };
            return row;
        }

        static void ShowHelp(bool on)
        {
            // Without a help page, the How to play button does not exist either, so nothing
            // changes.
            if (_helpPage == null)
            {
                return;
            }
            // One page at a time: the other leaves before this one opens.
            if (on && _advancedOn)
            {
                ShowAdvanced(false);
            }
            if (on)
            {
                // The text is rebuilt each time the page opens, so the key names shown are
                // current.
                _helpText.text = HelpText();
            }
            _helpOn = on;
            _helpPage.gameObject.SetActive(on);
            if (_leftColumn != null)
            {
                // The columns hide while the page shows, since it covers the same area.
                _leftColumn.gameObject.SetActive(!on);
            }
            if (_rightColumn != null)
            {
                _rightColumn.gameObject.SetActive(!on);
            }
            if (_helpLabel != null)
            {
                _helpLabel.text = on ? "Back" : "How to play";
            }
            if (on)
            {
                ScrollRect scroll = _helpPage.GetComponentInChildren<ScrollRect>(true);
                if (scroll != null)
                {
                    // Each open starts at the top.
                    scroll.verticalNormalizedPosition = 1f;
                }
                Plugin.Log.LogInfo("Portal Settings: How to play page shown");
            }
            else if (_panel != null && _panel.gameObject.activeInHierarchy)
            {
                // On close, the rows are refreshed now and refitted next frame.
                Refresh();
                _refitFrame = Time.frameCount + 1;
            }
        }

        static string Cap(string key)
        {
            // A key name drawn in bold in a fixed colour.
            return "<color=#FFE6A0><b>" + key + "</b></color>";
        }

        static string KeyName(Key key)
        {
            if (key == Key.None)
            {
                return "(no key)";
            }
            // Left Alt is written ALT; other keys as their upper-case enum names.
            return Cap(key == Key.LeftAlt ? "ALT" : key.ToString().ToUpperInvariant());
        }

        static string HelpText()
        {
            // Headings use the heading colour as an HTML colour, with a fixed fallback when the
            // colour is unset.
            string head = _headingColor != default(Color) ? "#" + ColorUtility.ToHtmlStringRGB(_headingColor) : "#9fdc8f";
            string Paragraph(string text)
            {
                return text + BreakLine;
            }
            string Section(string title)
            {
                // A section title: a break before, larger bold capitals in the heading colour,
                // then a break.
                return BreakLine + "<size=125%><color=" + head + "><b>" + title.ToUpperInvariant() + "</b></color></size>" + BreakLine;
            }
            string Entry(string name, string what)
            {
                // The name in bold heading colour, then the text indented 24%, so entry texts line
                // up.
                return "<color=" + head + "><b>" + name + "</b></color><indent=24%>" + what + "</indent>" + BreakLine;
            }
            StringBuilder text = new StringBuilder();
            text.Append("<size=150%><color=" + head + "><b>How to play</b></color></size>" + BreakLine);
            text.Append(Paragraph("Everyone in the lobby needs this mod. The host sets the <b>left side</b> of this window; the <b>right side</b> is just for you."));

            text.Append(Section("Portal Guns"));
            text.Append(Paragraph(Cap("LEFT CLICK") + " opens Portal <color=#5fe3ff><b>A</b></color>, " + Cap("RIGHT CLICK") + " opens Portal <color=#ffb347><b>B</b></color>. Walk into one and come out of the other, keeping your speed. Shots and grenades go through too."));
            text.Append(Entry("Launcher", "The main one. Fires a shell that opens a Portal where it lands."));
            text.Append(Entry("Rail", "Opens each Portal instantly where you aim."));
            text.Append(Entry("Portal Mine", "Place one mine, then a second. Together they blow open two Portals and pull in anyone within 4 m. Stand back!"));
            text.Append(Entry("Headshot Warp", "Hit a player's head with a Portal shot to throw them out of your other Portal."));
            text.Append(Entry("Try them", "On Training Ground: " + Cap("F8") + " Launcher, " + Cap("SHIFT") + "+" + Cap("F8") + " Rail, " + Cap("CTRL") + "+" + Cap("F8") + " Mine."));
            text.Append(Paragraph("With no Portal mode, the host's <b>Portal Gun</b> row picks which one spawns on the map."));

            text.Append(Section("Portal modes"));
            text.Append(Paragraph("The host picks one. Each mode gives everyone a Portal Gun, so none spawn on the map."));
            text.Append(Entry("Arena", "Place your Portals during Setup, when nobody can be hurt. Then fight through them."));
            text.Append(Entry("Hide and Seek", "Hiders hide, then Seekers catch them by getting close. Hiders: " + KeyName(HiderLook.WheelKey) + " pose, " + KeyName(HiderView.SelfKey) + " see yourself, " + KeyName(HiderView.FreeKey) + " free camera once frozen."));
            text.Append(Entry("Territory", "Two sides, each with its own ground. Enemy ground is red and kills you. It closes in; the last side alive wins."));
            text.Append(Entry("Trick Shots", "Only shots that went through a Portal hurt. Set up your angles during Setup."));
            text.Append(Entry("Pocket Portals", "A normal fight, but " + KeyName(PocketPortalsMode.Key) + " pulls out a Portal Gun at any time."));
            text.Append(Entry("Dimension", "Your Door Gun: hold " + KeyName(DimensionMode.Key) + " or press " + KeyName(DimensionMode.ToggleKey) + ". Open a Door into the Pale for the strong weapons and powerups. It drains you; at 1 HP you go back for the rest of the Take."));
            text.Append(Entry("Ghosts", "Players in the other dimension. Normal guns do 1 damage to them; Spirit guns (lilac glow) do full damage."));

            text.Append(Section("Rift weapons"));
            text.Append(Entry("Lucky Rift", "Throw it like a grenade. Its Rift spits out three random weapons, sometimes a live grenade."));
            text.Append(Entry("Rift Blade", "Its swing leaves a tear in the air for 2 s. Anyone who crosses it is hurt and pulled along."));
            text.Append(Paragraph("The host can turn them off. They never spawn in a Portal mode."));

            text.Append(Section("Settings"));
            text.Append(Entry("Portal look", "Simple is easier on slow PCs."));
            text.Append(Entry("Your keys", "Click a key on the right, then press the new one."));
            text.Append(Entry("More", "<b>Advanced Settings</b> has volume, recoil, Portal views and the rest."));
            return text.ToString();
        }

        // A copy of the list's column, put where the hidden column was, for
        // the right-hand rows. Returns the copy's list, or null.
        static RectTransform SecondColumn(RectTransform list, Transform hiddenColumn, StringBuilder report)
        {
            Transform column = list;
            // Climbs to the window's direct child that holds the list.
            while (column.parent != null && column.parent != _panel)
            {
                column = column.parent;
            }
            // A second column needs a direct child of the window and a hidden column to stand in
            // for.
            if (column.parent != _panel || hiddenColumn == null || !(hiddenColumn is RectTransform) || !(column is RectTransform))
            {
                report.Append("no second column (one list); ");
                return null;
            }
            string path = RelativePath(list, column);
            // A copy of the whole column, so the right list keeps the game's frame and scroll
            // view.
            RectTransform right = (RectTransform)Object.Instantiate(column.gameObject, _panel, false).transform;
            right.name = "PortalSettingsRightColumn";
            // Right after the original column in the sibling order.
            right.SetSiblingIndex(column.GetSiblingIndex() + 1);
            RectTransform source = (RectTransform)hiddenColumn;
            // The copy takes the hidden column's anchors, pivot, size and position, so it fills
            // the hidden column's place.
            right.anchorMin = source.anchorMin;
            right.anchorMax = source.anchorMax;
            right.pivot = source.pivot;
            right.sizeDelta = source.sizeDelta;
            right.anchoredPosition = source.anchoredPosition;
            right.gameObject.SetActive(true);
            // The same list inside the copy, found by its path.
            RectTransform rightList = path.Length == 0 ? right : right.Find(path) as RectTransform;
            report.Append(rightList != null ? "second column '" + right.name + "' in place of '" + hiddenColumn.name + "'; " : "second column made but its list was not found (one list); ");
            return rightList;
        }

        static string RelativePath(Transform t, Transform root)
        {
            StringBuilder b = new StringBuilder();
            // Stops at root, so root's own name is not in the path.
            for (Transform walk = t; walk != null && walk != root; walk = walk.parent)
            {
                // Names are inserted at the front with a slash, building a path like
                // "Viewport/Content"; t being root gives an empty string.
                b.Insert(0, b.Length > 0 ? walk.name + "/" : walk.name);
            }
            return b.ToString();
        }

        // Builds a row from a copy of the Swapper row template: its first
        // dropdown shows the name, its second the value (or the key).
        static void BuildRow(Row row, WeaponRemapperSelector template, RectTransform parent)
        {
            // Copied straight under its list; the template's active state is overridden at the
            // end.
            GameObject copy = Object.Instantiate(template.gameObject, parent, false);
            // Rows sharing a label are kept apart by their Id.
            copy.name = "PortalSettings " + row.Id;
            if (row.Hint != null)
            {
                copy.AddComponent<RowHover>().Hint = row.Hint;
            }

            WeaponRemapperSelector selector = copy.GetComponent<WeaponRemapperSelector>();
            if (selector == null || selector.newWeaponDropDown == null)
            {
                throw new InvalidOperationException("the copied row for '" + row.Id + "' has no WeaponRemapperSelector dropdowns");
            }
            // The dropdowns and delete button are taken from the script before it is destroyed.
            TMP_Dropdown nameBox = selector.oldWeaponDropDown;
            TMP_Dropdown valueBox = selector.newWeaponDropDown;
            Button deleteButton = selector.deleteButton;
            // The game's row script goes, so it cannot act on our dropdowns.
            Object.DestroyImmediate(selector);

            // There is nothing to delete in these rows.
            if (deleteButton != null)
            {
                deleteButton.gameObject.SetActive(false);
            }
            row.Go = copy;
            if (nameBox != null)
            {
                // A new event object drops the game's listeners.
                nameBox.onValueChanged = new TMP_Dropdown.DropdownEvent();
                nameBox.ClearOptions();
                // Status rows take their text from Text (empty when null); others show the label,
                // with the note at 70% size.
                string label = row.Kind == RowKind.Status
                    ? (row.Text() ?? "")
                    : row.Note == null ? row.Label : row.Label + " <size=70%>" + row.Note + "</size>";
                // One option only, so the name box shows its label like a plain caption.
                nameBox.AddOptions(new List<string> { label });
                nameBox.SetValueWithoutNotify(0);
                nameBox.RefreshShownValue();
                // Disabled so it cannot be opened, but kept at full colour.
                KeepReadable(nameBox);
                nameBox.interactable = false;
                if (nameBox.captionText != null)
                {
                    // Names are kept on one line, which FitText depends on.
                    nameBox.captionText.enableWordWrapping = false;
                }
                row.NameBox = (RectTransform)nameBox.transform;
                row.NameText = nameBox.captionText;
                if (row.NameText != null)
                {
                    // The base size for later fits.
                    row.NameSize = row.NameText.fontSize;
                }
                // The arrow is hidden since the name box cannot be opened.
                Transform nameArrow = nameBox.transform.Find("Arrow");
                if (nameArrow != null)
                {
                    nameArrow.gameObject.SetActive(false);
                }
            }
            // Headings and status lines lose the value box and are styled as text.
            if (!row.HasValue)
            {
                valueBox.gameObject.SetActive(false);
                StyleAsHeading(row, nameBox);
                copy.SetActive(true);
                return;
            }
            row.ValueBox = (RectTransform)valueBox.transform;
            row.ValueText = valueBox.captionText;
            if (row.ValueText != null)
            {
                // The base size and colour for later fits and key colouring.
                row.ValueSize = row.ValueText.fontSize;
                row.ValueColor = row.ValueText.color;
            }
            // The game's tween gets the row's label instead of the template's text.
            foreach (ButtonSizeTween tween in copy.GetComponentsInChildren<ButtonSizeTween>(true))
            {
                tween.customText = row.Label;
            }
            // Key rows become buttons and get no dropdown choices.
            if (row.Kind == RowKind.Key)
            {
                MakeKeyButton(row, valueBox);
                copy.SetActive(true);
                return;
            }
            valueBox.onValueChanged = new TMP_Dropdown.DropdownEvent();
            // Time rows get choices that match the saved time before they are loaded.
            UpdateTimeOptions(row);
            valueBox.ClearOptions();
            valueBox.AddOptions(new List<string>(row.Options));
            // Shown without raising the change event, so building does not apply a pick.
            valueBox.SetValueWithoutNotify(row.Current());
            valueBox.RefreshShownValue();
            KeepReadable(valueBox);
            // Each pick goes through OnPicked, which applies the role and lock checks.
            valueBox.onValueChanged.AddListener(delegate(int i) { OnPicked(row, i); });
            // Every click is logged, for diagnosing dropdowns that do not open.
            valueBox.gameObject.AddComponent<ClickLog>().Label = row.Id;
            // Only rows with a value dropdown set this, which is what Refresh and
            // UpdateInteractable look for.
            row.Dropdown = valueBox;
            copy.SetActive(true);
        }

        // A heading or status line: no background, its own colour and size.
        static void StyleAsHeading(Row row, TMP_Dropdown nameBox)
        {
            if (nameBox == null || row.NameText == null)
            {
                return;
            }
            Image background = nameBox.GetComponent<Image>();
            if (background != null)
            {
                // The background image is hidden, so the line reads as text, not a box.
                background.enabled = false;
            }
            TMP_Text caption = row.NameText;
            // Status lines are dim or in the warning colour, headings in the heading colour, and
            // subheadings halfway between it and the caption's own colour.
            caption.color = row.Kind == RowKind.Status ? (row.Dim ? new Color(0.58f, 0.66f, 0.56f) : _warnColor)
                : row.Kind == RowKind.Heading ? _headingColor : Color.Lerp(_headingColor, caption.color, 0.5f);
            if (row.Kind == RowKind.SubHeading)
            {
                // A step in from the heading above it.
                caption.margin = new Vector4(caption.margin.x + 6f, caption.margin.y, caption.margin.z, caption.margin.w);
            }
            // A fixed size with overflow, so only FitLine shrinks the text.
            caption.enableAutoSizing = false;
            caption.overflowMode = TextOverflowModes.Overflow;
            // Headings are 20% larger and subheadings 10% smaller than the base, kept in NameSize
            // so later fits start from it.
            row.NameSize *= row.Kind == RowKind.Heading ? 1.2f : row.Kind == RowKind.SubHeading ? 0.9f : 1f;
            caption.fontSize = row.NameSize;
        }

        // Shrinks a line with no value box until it fits its box.
        static void FitLine(Row row)
        {
            TMP_Text line = row.NameText;
            if (line == null || row.NameSize <= 0f)
            {
                return;
            }
            // Starts from the base size each time, so repeated fits do not compound.
            line.fontSize = row.NameSize;
            float area = TextRoom(line);
            // A box without room yet is left at base size.
            if (area <= 1f)
            {
                return;
            }
            float wanted = line.GetPreferredValues(line.text).x;
            if (wanted > area)
            {
                // Example: a line wanting 120 units in 100 of room is drawn at the base size times
                // 100 / 120 * 0.97, about 0.81 of it.
                line.fontSize = row.NameSize * area / wanted * 0.97f;
            }
        }

        // Turns a row's value dropdown into a button that listens for a key,
        // keeping its look and its caption as the label.
        static void MakeKeyButton(Row row, TMP_Dropdown valueBox)
        {
            // The colours and background are kept before the dropdown goes, so the new button can
            // take them over.
            ColorBlock colors = valueBox.colors;
            Graphic background = valueBox.targetGraphic;
            if (valueBox.template != null)
            {
                // The dropdown's list template is destroyed, since no list will open.
                Object.DestroyImmediate(valueBox.template.gameObject);
            }
            Transform arrow = valueBox.transform.Find("Arrow");
            if (arrow != null)
            {
                arrow.gameObject.SetActive(false);
            }
            GameObject holder = valueBox.gameObject;
            // Removed at once, so the object that remains responds to clicks only through the
            // Button added below.
            Object.DestroyImmediate(valueBox);
            if (row.ValueText != null)
            {
                // The key name is centred in the button.
                row.ValueText.alignment = TextAlignmentOptions.Center;
            }
            Button button = holder.AddComponent<Button>();
            button.targetGraphic = background;
            button.colors = colors;
            button.onClick.AddListener(delegate { OnKeyClicked(row); });
            // Shows the current key at once.
            ShowKey(row);
        }

        static void KeepReadable(TMP_Dropdown d)
        {
            // A dropdown that is not interactable would otherwise draw in its
            // translucent disabled colour.
            ColorBlock colors = d.colors;
            // The disabled colour is set to the normal one.
            colors.disabledColor = colors.normalColor;
            d.colors = colors;
        }

        // Applies a pick if the player may make it, then shows the saved
        // values again.
        static void OnPicked(Row row, int index)
        {
            bool host = PortalGunSet.IsChooser;
            // Every pick is logged with its option, whether it will apply, and whether the chosen
            // mode uses the row.
            Plugin.Log.LogInfo("Portal Settings: " + row.Id + " picked '" + (index >= 0 && index < row.Options.Length ? row.Options[index] : index.ToString()) + "' (" + (row.Personal ? "own setting" : host ? "host" : "not the host, ignored") + "; " + (row.Used() ? "used by the chosen Portal mode" : "not used by the chosen Portal mode yet") + ")");
            bool locked = row.Locked != null && row.Locked();
            if (locked)
            {
                Plugin.Log.LogInfo("Portal Settings: " + row.Id + " is locked right now, not changed");
            }
            // Applied only by the host or on a personal row, when not locked and the index is
            // within the options.
            if ((host || row.Personal) && !locked && index >= 0 && index < row.Options.Length)
            {
                row.Choose(index);
            }
            // Always refreshed, so a refused pick snaps the dropdown back to the saved value.
            Refresh();
        }

        static string ChooserState()
        {
            NetworkManager network = InstanceFinder.NetworkManager;
            // The network state behind IsGuest and the host check, for the Open log line.
            return network == null ? "no NetworkManager" : "NetworkManager server=" + network.IsServer + " client=" + network.IsClient;
        }

        // Logs each dropdown's state and what a click on its middle would hit.
        static void LogDropdownState()
        {
            try
            {
                Canvas.ForceUpdateCanvases();
                EventSystem system = EventSystem.current;
                foreach (Row row in Rows)
                {
                    TMP_Dropdown d = row.Dropdown;
                    if (d == null)
                    {
                        continue;
                    }
                    // Whether the dropdown still has its own list template under it.
                    bool hasTemplate = d.template != null && d.template.IsChildOf(d.transform);
                    string clicked = "no EventSystem";
                    if (system != null)
                    {
                        Transform expected = d.transform;
                        Canvas canvas = expected.GetComponentInParent<Canvas>();
                        // Overlay canvases need no camera; other modes use the root canvas's
                        // camera.
                        Camera camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
                        RectTransform box = (RectTransform)expected;
                        // The dropdown's centre on screen, where a simulated click is aimed.
                        Vector2 where = RectTransformUtility.WorldToScreenPoint(camera, box.TransformPoint(box.rect.center));
                        PointerEventData data = new PointerEventData(system) { position = where };
                        List<RaycastResult> results = new List<RaycastResult>();
                        system.RaycastAll(data, results);
                        // The top raycast hit is either part of this dropdown or something
                        // covering it.
                        clicked = results.Count == 0 ? "nothing" : "'" + results[0].gameObject.name + "'"
                            + (results[0].gameObject.transform.IsChildOf(d.transform) ? " (this dropdown)" : " (BLOCKS it)");
                    }
                    Plugin.Log.LogInfo("Portal Settings: " + row.Id + " dropdown: interactable=" + d.IsInteractable()
                        + ", own list template=" + hasTemplate + ", game listeners=" + d.onValueChanged.GetPersistentEventCount()
                        + ", a click on it hits " + clicked);
                }
            }
            catch (Exception ex)
            {
                // Diagnostics never break the window; a failure is only logged.
                Plugin.Log.LogWarning("Portal Settings: could not check the dropdowns: " + ex.Message);
            }
        }

        // Copies a game object while it is inactive, drops the game's own
        // scripts except ButtonSizeTween, then puts the copy under parent.
        static RectTransform Copy(RectTransform template, Transform parent, string name)
        {
            // An inactive holder, so the copy's scripts stay asleep while they are stripped.
            GameObject dormant = new GameObject("PortalSettingsBuild");
            dormant.SetActive(false);
            try
            {
                GameObject copy = Object.Instantiate(template.gameObject, dormant.transform, false);
                copy.name = name;
                copy.SetActive(false);
                Assembly game = typeof(SteamLobby).Assembly;
                foreach (MonoBehaviour part in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Every game script is removed except the game's ButtonSizeTween; scripts from
                    // other assemblies stay.
                    if (part != null && part.GetType().Assembly == game && !(part is ButtonSizeTween))
                    {
                        Object.DestroyImmediate(part);
                    }
                }
                // Moved to its real parent, still inactive; the caller activates it.
                copy.transform.SetParent(parent, false);
                return (RectTransform)copy.transform;
            }
            finally
            {
                // Destroyed after the copy has left it, or with the copy inside it when the copy
                // was not moved.
                Object.Destroy(dormant);
            }
        }

        static Rect WorldRect(RectTransform rt)
        {
            // The world rect's corners; rotated rects give their bounding box.
            rt.GetWorldCorners(Corners);
            Vector3 min = Corners[0];
            Vector3 max = Corners[0];
            for (int i = 1; i < 4; i++)
            {
                min = Vector3.Min(min, Corners[i]);
                max = Vector3.Max(max, Corners[i]);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        static Rect Shrink(Rect r, float fraction)
        {
            // Example: 4% of a 200 by 50 rect takes 8 off each side and 2 off the top and bottom.
            float x = r.width * fraction;
            float y = r.height * fraction;
            return Rect.MinMaxRect(r.xMin + x, r.yMin + y, r.xMax - x, r.yMax - y);
        }

        static bool Inside(Rect outer, Rect inner)
        {
            // Touching edges count as inside.
            return inner.xMin >= outer.xMin && inner.xMax <= outer.xMax
                && inner.yMin >= outer.yMin && inner.yMax <= outer.yMax;
        }

        static string Path(Transform t)
        {
            // The full path from the root, for logs.
            StringBuilder s = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null; p = p.parent)
            {
                s.Insert(0, p.name + "/");
            }
            return s.ToString();
        }
    }
}
