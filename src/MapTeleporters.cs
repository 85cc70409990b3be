using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace PortalGun
{
    // The map's own teleporters (the black frames with purple orbs around
    // doors): see through them and shoot through them.
    internal static class MapTeleporters
    {
        const float ScanDelay = 0.5f;                 // after a scene finishes its objects
        const float RecheckEvery = 2f;                // catches teleporters a mod adds later

        static ConfigEntry<bool> _upgrade;
        static ConfigEntry<bool> _seeThrough;         // what it shows; never shooting through it
        static bool _scanDue;
        static float _scanAt;
        static float _recheckAt;
        static int _componentsSeen;

        const float MinObjectSize = 0.35f;
        const float MaxObjectSize = 1f;

        // Development look, on exploration maps only (GameAccess.InExplorationMap).
        static ConfigEntry<Key> _debugKey;
        static bool _murkDebug;

        public static bool Enabled => _upgrade != null && _upgrade.Value;
        public static bool SeeThrough => Enabled && _seeThrough != null && _seeThrough.Value;
        /// <summary>
        /// The player's choice regardless of Enabled. It is true before Init binds the entry.
        /// </summary>
        public static bool SeeThroughChosen => _seeThrough == null || _seeThrough.Value;
        // The menu switch. It only changes what this player sees.
        public static void SetSeeThrough(bool on)
        {
            // An unchanged value writes nothing and logs nothing.
            if (_seeThrough == null || _seeThrough.Value == on) return;
            _seeThrough.Value = on;
            Plugin.Log.LogInfo("Teleporters: see-through " + (on ? "on" : "off"));
        }

        public static IReadOnlyList<MapTeleporter> All => Found;
        static readonly List<MapTeleporter> Found = new List<MapTeleporter>();
        static readonly Dictionary<FirstPersonController, Passer> Passers =
            new Dictionary<FirstPersonController, Passer>();

        // Something passed through a teleporter: it shows on the window.
        public static void ObjectThrough(Teleporter teleporter, GameObject thing)
        {
            if (!SeeThrough || teleporter == null || thing == null) return;
            for (int i = 0; i < Found.Count; i++)
            {
                if (Found[i].Teleporter != teleporter) continue;
                Vector3 point;
                if (!Found[i].OnWindow(thing.transform.position, out point)) return;   // behind it
                Found[i].BodyThrough(point, ObjectSize(thing), 1f, thing.name);
                // Scan makes one entry per Teleporter component, so the first match is the only
                // one. Off the window nothing is shown.
                return;
            }
        }

        // Rough size of a thing from its enabled renderers.
        static float ObjectSize(GameObject thing)
        {
            float size = 0f;                          // largest renderer half-bounds
            foreach (Renderer renderer in thing.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled) continue;
                Vector3 half = renderer.bounds.extents;
                size = Mathf.Max(size, half.x, half.y, half.z);
            }
            // Dividing by 0.35 cancels the 0.35 m per size unit used for the radius (see DentOf),
            // so the dent radius equals the thing's largest half-extent, held between about 0.12
            // and 0.35 m. A 0.2 m half-extent gives size 0.57. No enabled renderer gives the
            // minimum.
            return Mathf.Clamp(size / MinObjectSize, MinObjectSize, MaxObjectSize);
        }

        public static bool IsDrop(Teleporter teleporter)
        {
            if (!Enabled || teleporter == null) return false;
            for (int i = 0; i < Found.Count; i++)
                if (Found[i].Teleporter == teleporter) return Found[i].IsDrop;
            return false;
        }

        /// <summary>
        /// Requires an exploration map too, so a flag left on changes nothing elsewhere.
        /// </summary>
        public static bool MurkDebug => _murkDebug && GameAccess.InExplorationMap();
        public static string SetMurkDetail(float? baseDetail, float? every)
        {
            if (!GameAccess.InExplorationMap()) return "error: Murk detail can only be tried on an exploration map";
            // Clamped to 2–128 and, below, to 5–100000 screen px.
            if (baseDetail.HasValue) MapTeleporter.MurkBaseDetail = Mathf.Clamp(baseDetail.Value, 2f, 128f);
            if (every.HasValue) MapTeleporter.MurkDetailEvery = Mathf.Clamp(every.Value, 5f, 100000f);
            string note = string.Format("Teleporters: Murk detail {0:0.#} + 1 per {1:0.#} screen px ",
                MapTeleporter.MurkBaseDetail, MapTeleporter.MurkDetailEvery)
                + string.Format("(defaults {0:0.#}, {1:0.#})", 16f, 30f);
            Plugin.Log.LogInfo(note);
            return "ok " + note;
        }

        // A shot with a known point and damage leaves a dent.
        public static void ShotThrough(Vector3 point, float damage)
        {
            if (!SeeThrough) return;
            Dent(point, DentSize(damage), 1f, null);
        }

        // The dent: a roundish hole whose radius scales together with its depth.
        public static bool Dent(Vector3 point, float size, float tall, MapTeleporter skip, bool body = false)
        {
            for (int i = 0; i < Found.Count; i++)
                if (Found[i] != skip && Found[i].Hit(point, size, tall, body)) return true;
            return false;
        }
        // A player passing: a hole the player is sized to, with the same scale
        // as a dent carved by a sniper, so the window always shows from what
        // passed through. Shape, not force: the hole never depends on speed.
        public static float BodySize => PortalShape.PlayerRadius / MinObjectSize;
        public static float BodyTall => PortalShape.PlayerHeight * 0.42f / PortalShape.PlayerRadius;

        const float PassTime = 0.6f;                  // passing window
        const float ExitReach = 3f;                   // how near the exit counts as arrived
        const float PassJump = 4f;                    // records apart by more than a step is a new passage
        static FirstPersonController[] _bodies = new FirstPersonController[0];
        static float _bodiesAt;
        const float BodiesEvery = 1f;                 // how often the scene is asked for players

        // A player is recognised from one frame to the next: it was at a
        // teleporter and is now at the exit. Records that go quiet expire.
        static void WatchPlayers()
        {
            // With nothing to watch, all records are dropped so none keeps a teleporter from an
            // earlier scan.
            if (!SeeThrough || Found.Count == 0) { if (Passers.Count > 0) Passers.Clear(); return; }
            float now = Time.time;
            // The second test also refreshes when Time.time is earlier than the last refresh, so a
            // clock that went back cannot stall the list.
            if (now >= _bodiesAt || now < _bodiesAt - BodiesEvery)
            {
                _bodiesAt = now + BodiesEvery;
                _bodies = UnityEngine.Object.FindObjectsOfType<FirstPersonController>();
                // Records keyed by controllers that no longer exist are only dropped here. More
                // than 8 beyond the live count empties them all.
                if (Passers.Count > _bodies.Length + 8) Passers.Clear();
            }
            // Shifts from the controller's origin, at PlayerOriginHeight, up to the body's
            // mid-height, so window and exit tests use the body's centre.
            float originUp = PortalShape.PlayerHeight * 0.5f - PortalShape.PlayerOriginHeight;
            for (int i = 0; i < _bodies.Length; i++)
            {
                FirstPersonController body = _bodies[i];
                if (body == null || !body.gameObject.activeInHierarchy) continue;
                Vector3 pos = body.transform.position + Vector3.up * originUp;
                Passer p;
                if (!Passers.TryGetValue(body, out p)) Passers[body] = p = new Passer();

                MapTeleporter last = p.Near;
                // A record goes stale 0.6 s after the body was last on a window, or as soon as
                // that teleporter is no longer alive.
                if (last != null && (now - p.NearTime > PassTime || !last.Alive))
                { p.Near = null; last = null; }

                // At the exit: the body came out the other way (or stood there).
                if (last != null && (pos - last.Teleporter.teleportPoint.position).sqrMagnitude < ExitReach * ExitReach)
                {
                    // Being within 3 m of the exit is not enough. The body must also be more than
                    // 4 m from where it was last seen on the window, a distance no single step
                    // covers. So standing by an exit that sits close to its own window shows
                    // nothing. Clearing Near afterwards lets one passage show only once.
                    if ((pos - p.NearPoint).sqrMagnitude > PassJump * PassJump)  // a new passage shows once
                    {
                        last.BodyThrough(p.NearPoint, BodySize, BodyTall, "a player");
                        p.Near = null;
                    }
                }
                // This runs after the exit check, so that check compares against the previous
                // frame's window point before this frame can overwrite it. The first window the
                // body is on wins.
                for (int k = 0; k < Found.Count; k++)
                {
                    Vector3 on;
                    if (!Found[k].BodyAt(pos, out on)) continue;
                    p.Near = Found[k];
                    p.NearPoint = on;
                    p.NearTime = now;
                    break;
                }
            }
        }

        public static float DentSize(float damage)
        {
            // NaN would pass through Pow and Clamp unchanged, so it is treated as a sniper-sized
            // shot.
            if (float.IsNaN(damage)) return 1f;
            // Cube root of the damage against the sniper's, so a sniper shot is size 1.
            return Mathf.Clamp(Mathf.Pow(Mathf.Max(0f, damage) / SniperDamage(), 1f / 3f), MinSize, MaxSize);
        }
        const float FallbackSniperDamage = 10f;
        const float MinSize = 0.3f, MaxSize = 1.25f;
        static float _sniperDamage = -1f;
        const string SniperPrefix = "M2000";

        // The sniper's damage, read once from its prefab; the fallback when it
        // is not found.
        static float SniperDamage()
        {
            // _sniperDamage starts at -1 and then always holds a positive value, found or
            // fallback, so the lookup and its log run once.
            if (_sniperDamage > 0f) return _sniperDamage;
            Weapon sniper = SniperPrefab();
            // A zero or negative damage falls back to 10, keeping DentSize's division finite.
            _sniperDamage = sniper != null && sniper.damage > 0f ? sniper.damage : FallbackSniperDamage;
            Plugin.Log.LogInfo("Teleporters: dents scale from the sniper's damage, "
                + _sniperDamage.ToString("0.##") + (sniper == null ? " (its prefab was not found; the fallback)" : " ('" + sniper.name + "')"));
            return _sniperDamage;
        }

        static Weapon SniperPrefab()
        {
            SpawnerManager.PopulateAllWeapons();
            if (SpawnerManager.AllWeapons == null) return null;
            foreach (GameObject weapon in SpawnerManager.AllWeapons)
            {
                if (weapon == null || !weapon.name.StartsWith(SniperPrefix, StringComparison.Ordinal)) continue;
                Weapon reference = weapon.GetComponent<Weapon>();
                if (reference != null && reference.ScopeAimWeapon) return reference;   // the scope-aim rifle is the sniper
            }
            return null;
        }

        // Diagnostic: what each weapon's shot would dent, against the sniper.
        public static string DescribeDents()
        {
            SpawnerManager.PopulateAllWeapons();
            if (SpawnerManager.AllWeapons == null) return "no weapons loaded";
            List<string> lines = new List<string> { string.Format("sniper damage {0:0.##}; dent = size x ({1})",
                SniperDamage(), DentOf(1f)) };
            foreach (GameObject weapon in SpawnerManager.AllWeapons)
            {
                Weapon reference = weapon != null ? weapon.GetComponent<Weapon>() : null;
                if (reference == null) continue;
                float size = DentSize(reference.damage);
                lines.Add(string.Format("{0} ({1}): damage {2:0.##}, size {3:0.##}, {4}",
                    weapon.name, reference.GetType().Name, reference.damage, size, DentOf(size)));
            }
            string list = string.Join("\n", lines);
            Plugin.Log.LogInfo("Teleporters: dents by weapon\n" + list);
            return list;
        }

        /// <summary>
        /// Size 1, a sniper shot, reads as radius 0.35 m and depth 0.80 m.
        /// </summary>
        static string DentOf(float size) =>
            string.Format("radius {0:0.00} m, depth {1:0.00} m", MinObjectSize * size, 0.8f * size);

        internal static readonly System.Diagnostics.Stopwatch CostClock = new System.Diagnostics.Stopwatch();
        internal static readonly System.Diagnostics.Stopwatch RodsClock = new System.Diagnostics.Stopwatch();
        internal static long CostFeeds, CostVertices;
        static int _costFrame;
        static float _costTime;

        // The whole bill since the last call: view time per frame, the same with
        // the rods alone, how many feeds a frame animated, their vertex buckets,
        // and which view cycle the solver is running.
        public static string DescribeCost()
        {
            // On the first call, or twice in one frame, only the span is started. Per-feed figures
            // show 0 when no feed ran.
            int frames = Time.frameCount - _costFrame;
            float seconds = Time.unscaledTime - _costTime;
            string text = frames <= 0 ? "Teleporters: cost span started"
                : string.Format("Teleporters: over {0} frames ({1:F1} s, {2:F2} ms a frame): ", frames, seconds, 1000f * seconds / frames)
                    + string.Format("feeds {0:F3} ms a frame ", CostClock.Elapsed.TotalMilliseconds / frames)
                    + string.Format("(rods {0:F3}), {1:F1} feeds animated a frame, ", RodsClock.Elapsed.TotalMilliseconds / frames, (float)CostFeeds / frames)
                    + string.Format("{0} feed vertices each, {1:F3} ms each, views every {2} frame(s)",
                        CostFeeds > 0 ? CostVertices / CostFeeds : 0L,
                        CostFeeds > 0 ? CostClock.Elapsed.TotalMilliseconds / CostFeeds : 0.0, MurkEvery);
            // Every counter restarts together, so the next bill covers one span.
            CostClock.Reset(); RodsClock.Reset(); CostFeeds = CostVertices = 0; _costFrame = Time.frameCount; _costTime = Time.unscaledTime;
            Plugin.Log.LogInfo(text);
            return text;
        }

        // Views run every MurkEvery frames, about MurkRate times a second, and
        // at most every fourth frame. Eased so frame hitches do not flicker the rate.
        public static int MurkEvery { get; private set; } = 1;
        public const float MurkRate = 60f;
        static float _frameTime = 1f / 60f;
        static void PaceViews()
        {
            // Moves 5% a frame toward the frame time, clamped to 1–100 ms, so one hitch barely
            // shifts the rate.
            _frameTime = Mathf.Lerp(_frameTime, Mathf.Clamp(Time.unscaledDeltaTime, 1f / 1000f, 0.1f), 0.05f);
            // At 60 fps this gives 1, so views run every frame. At 144 fps, 2.4 rounds to 2, about
            // 72 views a second. At 240 fps it gives 4. At 30 fps, 0.5 is clamped up to 1.
            MurkEvery = Mathf.Clamp(Mathf.RoundToInt(1f / (_frameTime * MurkRate)), 1, 4);
        }

        public static bool HoldDents;
        public static bool MurkShadows;

        public static string SetMurkDebug(bool on)
        {
            _murkDebug = on;
            // Reapplied to every found teleporter so the switch shows at once.
            for (int i = 0; i < Found.Count; i++) Found[i].ApplyLook();
            string note = "Teleporters: Murk debug look " + (on ? "on" : "off")
                + (on && !GameAccess.InExplorationMap() ? " (shows on exploration maps only)" : "");
            Plugin.Log.LogInfo(note);
            return note;
        }

        public static void Init(ConfigFile config)
        {
            _upgrade = config.Bind("Teleporters", "UpgradeMapTeleporters", true,
                "The map's own black one-way teleporters show a static-filled TV-signal view of their exit and let shots through to the exit. Off: they are left exactly as the game made them. Every player should use the same value.");
            _seeThrough = config.Bind("Teleporters", "SeeThroughMapTeleporters", true,
                "The map's black teleporters show their exit as a weak, torn, static-filled TV signal (never a clear view; the Rendering settings can only make it coarser). Off: they stay black, but shots still go through them while UpgradeMapTeleporters is on. Only changes what you see, so players may differ.");
            _debugKey = config.Bind("Teleporters", "MurkDebugKey", Key.F4,
                "Exploration maps only: switches the teleporters' debug look on and off (neon green vignette, magenta cross on the centre). None turns the key off.");
            PortalPhysics.Sources.Add(new ShotSource());
            // Both events can fire for one load. Each pushes the scan to 0.5 s after the latest
            // call, so only one scan runs.
            SceneManager.sceneLoaded += (s, m) => ScanSoon($"scene loaded");
            SceneManager.activeSceneChanged += (from, to) => ScanSoon($"scene change");
            Plugin.Log.LogInfo("Teleporters: upgrade " + (Enabled ? "on" : "off") + ", see-through " + (SeeThrough ? "on" : "off"));
        }

        // A scene change: forget what was found and scan again shortly.
        static void ScanSoon(string reason)
        {
            // Forgotten at once, not at scan time, so nothing from the old scene is dented or
            // watched during the delay.
            if (Found.Count > 0) Clear(reason);
            _scanDue = true;
            _scanAt = Time.unscaledTime + ScanDelay;
        }

        static void Clear(string reason)
        {
            for (int i = 0; i < Found.Count; i++) Found[i].Dispose();
            Passers.Clear();
            Plugin.Log.LogInfo($"Teleporters: {Found.Count} forgotten ({reason})");
            Found.Clear();
        }

        public static int ViewCount
        {
            get
            {
                int views = 0;
                for (int i = 0; i < Found.Count; i++) if (Found[i].HasView) views++;
                return views;
            }
        }

        public static void CollectViews(List<IViewSurface> into)
        {
            for (int i = 0; i < Found.Count; i++) if (Found[i].HasView) into.Add(Found[i]);
        }

        public static void Tick()
        {
            DebugKey();
            PaceViews();
            if (!Enabled)
            {
                if (Found.Count > 0) Clear("switched off");
                // Leaves a scan pending whose time has already passed, so the first tick after
                // switching on scans at once.
                _scanDue = true;                    // switching on rescans
                return;
            }
            // Unscaled, so scan and recheck timers keep running while the game is paused.
            float now = Time.unscaledTime;                      // pause does not hide what the game did
            // While a scan is pending, players are not watched and no recheck runs.
            if (_scanDue) { if (now >= _scanAt) Scan(); return; }
            WatchPlayers();
            if (now < _recheckAt) return;
            _recheckAt = now + RecheckEvery;
            // Rescans when the number of Teleporter components differs from the last scan, or when
            // a found teleporter or its trigger has been destroyed.
            bool rescan = UnityEngine.Object.FindObjectsOfType<Teleporter>().Length != _componentsSeen;
            for (int i = 0; !rescan && i < Found.Count; i++)     // a teleporter or its trigger going away
                rescan = Found[i].Teleporter == null || Found[i].Trigger == null;
            if (rescan) Scan();
        }

        static void DebugKey()
        {
            // Also needs DebugCommands.On. Key None disables it.
            if (_debugKey == null || _debugKey.Value == Key.None || !DebugCommands.On) return;   // opt-in dev switch
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !keyboard[_debugKey.Value].wasPressedThisFrame) return;
            if (!GameAccess.InExplorationMap()) return;     // the look belongs to the maps it is built for
            PauseManager manager = PauseManager.Instance;   // typing keeps its own keys
            // Ignored while chatting or paused, so typing the key does not toggle the look.
            if (manager != null && (manager.chatting || manager.pause)) return;
            SetMurkDebug(!_murkDebug);
        }

        static void Scan()
        {
            // Cleared first and the recheck pushed 2 s out, so Tick does not start another scan
            // straight away.
            _scanDue = false;
            _recheckAt = Time.unscaledTime + RecheckEvery;
            // Detail tried with SetMurkDetail does not carry to other maps. 16 and 30 are the
            // defaults SetMurkDetail reports.
            if (!GameAccess.InExplorationMap())      // off exploration maps the detail is back to its defaults
            {
                MapTeleporter.MurkBaseDetail = 16f;
                MapTeleporter.MurkDetailEvery = 30f;
            }
            if (Found.Count > 0) Clear("scanning again");

            Teleporter[] all = UnityEngine.Object.FindObjectsOfType<Teleporter>();
            _componentsSeen = all.Length;
            string scene = SceneManager.GetActiveScene().name;
            if (all.Length == 0)
            {
                Plugin.Log.LogInfo("Teleporters: none in scene '" + scene + "'");
                return;
            }

            PortalShape.EnsureMeasured();
            MeshRenderer[] renderers = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
            int solid = PortalPlacement.SolidMask(null);
            int kept = 0;
            for (int i = 0; i < all.Length; i++)
            {
                Teleporter teleporter = all[i];
                Collider trigger = TriggerOf(teleporter);
                if (trigger == null || teleporter.teleportPoint == null)
                {
                    Plugin.Log.LogInfo("Teleporters: '" + MapTeleporter.PathOf(teleporter.transform) + "' left alone ("
                        + (teleporter.teleportPoint == null ? "it has no exit point" : "no trigger tagged Teleport on it") + ")");
                    continue;
                }
                MapTeleporter found = new MapTeleporter(teleporter, trigger);
                string measured = found.Measure(renderers, solid);
                // Set before Add, so it equals the index in Found afterwards.
                found.Slot = Found.Count;            // its index in the list
                Found.Add(found);
                if (found.Surface != null) kept++;
                Plugin.Log.LogInfo($"Teleporters: [{Found.Count - 1}] {measured}");
            }
            // A second pass, because FindExitOpening looks across the whole list and needs every
            // teleporter measured.
            for (int i = 0; i < Found.Count; i++)   // after every measure: any of them
            {                                        // may be a door's opening
                string opening = Found[i].FindExitOpening(Found);
                if (opening != null) Plugin.Log.LogInfo($"Teleporters: [{i}] {opening}");
            }
            Plugin.Log.LogInfo($"Teleporters: {Found.Count} in scene '{scene}', {kept} with a surface to see through ({renderers.Length} renderers looked at)");
        }

        static UnityEngine.Collider TriggerOf(Teleporter teleporter)
        {
            // Only teleporters tagged Teleport.
            if (!teleporter.CompareTag("Teleport")) return null;
            // The largest enabled trigger on the object.
            Collider best = null;
            // Starting below zero lets even a zero-size trigger be chosen. Size is the squared
            // diagonal of its bounds.
            float bestSize = -1f;
            foreach (Collider collider in teleporter.GetComponents<Collider>())
            {
                if (!collider.isTrigger || !collider.enabled) continue;
                float size = collider.bounds.size.sqrMagnitude;
                if (size > bestSize) { best = collider; bestSize = size; }
            }
            return best;
        }

        // index >= 0 picks one, otherwise the first that has a solid to see through.
        public static MapTeleporter Pick(int index)
        {
            // A negative index picks the first with a surface, otherwise the first found. An empty
            // list gives null.
            if (index >= 0) return index < Found.Count ? Found[index] : null;   // out of range: the list above
            for (int i = 0; i < Found.Count; i++) if (Found[i].Surface != null) return Found[i];
            return Found.Count > 0 ? Found[0] : null;
        }

        // One line per teleporter: where it is, what it uses, whether its view
        // is still being drawn.
        public static string Describe()
        {
            StringBuilder text = new StringBuilder($"ok {Found.Count} teleporter(s), upgrade {(Enabled ? "on" : "off")}, see-through {(SeeThrough ? "on" : "off")}");
            for (int i = 0; i < Found.Count; i++)
            {
                MapTeleporter found = Found[i];
                string surface = found.Surface == null ? "no surface"
                    : found.LastShownFrame < 0 ? "view never drawn"
                    : $"view drawn {Time.frameCount - found.LastShownFrame} frame(s) ago";
                text.Append(
                    $"; [{i}] '{found.Name}'{(found.IsDrop ? " (Drop)" : "")} "
                    + (found.Surface != null ? $"surface '{found.Surface.name}' {found.HalfWidth * 2f:F1}x{found.HalfHeight * 2f:F1} m" : "")
                    + $" at {found.Pose.Position:F1} facing {found.Pose.Normal:F2}, exit {(found.Alive ? found.Teleporter.teleportPoint.position.ToString("F1") : "gone")}"
                    + (found.ExitOpening != null ? $" through '{found.ExitOpening.Name}' stretched {found.ExitScale.x:F2}x{found.ExitScale.y:F2}" : "")
                    + ", " + surface);
            }
            return text.ToString();
        }

        // Shots go through every live teleporter except the drops.
        sealed class ShotSource : IShotPortalSource
        {
            public void Collect(List<IShotPortal> into)
            {
                // Drops and teleporters that are no longer alive pass no shots.
                if (!Enabled) return;
                for (int i = 0; i < Found.Count; i++)
                    if (Found[i].Alive && !Found[i].IsDrop) into.Add(Found[i]);
            }
        }

        // What is remembered of one player near a teleporter.
        sealed class Passer
        {
            public MapTeleporter Near;
            public Vector3 NearPoint;
            public float NearTime;
        }
    }

    // The implosion: a bright ring held over the mine while it is primed,
    // collapsing to nothing when it goes off, with dust drawn in toward it.
    public sealed class MineImplosion : UnityEngine.MonoBehaviour
    {
        const float Fps = 24f;
        const float RingFrom = 8f;                // frames: the first moment is black
        const float DustFrom = 8f;                // the first moment has no light
        const float DustArrives = 18f;            // where the void has closed to
        const float CollapseFrames = 5f;          // the burst, once the mine opened
        const float RingHeight = 0.35f;           // metres above the mine
        const int Motes = 70, RingPoints = 96;

        Color _colour;
        float _primed, _slam = -1f;               // seconds; when primed, when the burst came
        LineRenderer _core, _ring, _halo;
        Light _flash;
        LineRenderer[] _dust;
        Vector3[] _dir;
        float[] _from, _height, _start;

        internal static MineImplosion Begin(Transform mine, Color colour)
        {
            // Without the line material, nothing is created and the caller gets null.
            if (PortalEffects.LineMaterial == null) return null;
            GameObject holder = new GameObject("MineImplosion");
            holder.transform.SetPositionAndRotation(mine.position, mine.rotation);
            MineImplosion run = holder.AddComponent<MineImplosion>();
            run.Build(colour);
            return run;
        }

        // The mine went off: the ring collapses to nothing.
        public void Slam() { if (_slam < 0f) _slam = Time.time; }

        void Build(Color colour)
        {
            _colour = colour;
            _primed = Time.time;
            _core = Line(0.10f, true);
            _ring = Line(0.32f, true);
            _halo = Line(0.90f, true);
            _flash = new GameObject("ImplosionLight").AddComponent<Light>();
            _flash.transform.SetParent(transform, false);
            _flash.transform.localPosition = Vector3.up * 0.4f;
            _flash.type = LightType.Point;
            _flash.color = colour;
            _flash.range = 5f;
            _flash.shadows = LightShadows.None;
            _flash.intensity = 0f;
            _dust = new LineRenderer[Motes];
            _dir = new Vector3[Motes];
            _from = new float[Motes];
            _height = new float[Motes];
            _start = new float[Motes];
            for (int i = 0; i < Motes; i++)
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                _dir[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                _from[i] = UnityEngine.Random.Range(0.8f, 4f);
                _height[i] = UnityEngine.Random.Range(0f, 0.6f);
                _start[i] = RingFrom + UnityEngine.Random.Range(0f, 4f);
                _dust[i] = Line(UnityEngine.Random.Range(0.06f, 0.12f), false);
            }
        }

        LineRenderer Line(float width, bool loop)
        {
            LineRenderer l = Bolts.NewLine(base.transform, false, width);
            // The same width along the line's whole length.
            l.widthCurve = AnimationCurve.Constant(0f, 1f, width);
            l.loop = loop;
            l.sharedMaterial = BandMaterial();
            return l;
        }

        static Material _band;

        // A texture across the line's width gives a soft band, bright in the
        // middle and fading to both edges.
        static Material BandMaterial()
        {
            // One texture and material, built on first use, shared by every implosion.
            if (_band != null) return _band;
            const int across = 32;
            Texture2D map = new Texture2D(4, across, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, name = "ImplosionBand"
            };
            for (int y = 0; y < across; y++)
            {
                // side is 0 at the middle row and near 1 at the edge rows. Edge rows get about
                // 0.006 brightness, middle rows about 0.95.
                float side = Mathf.Abs((y + 0.5f) / across * 2f - 1f);
                float lit = Mathf.Pow(1f - side, 1.5f);
                for (int x = 0; x < 4; x++) map.SetPixel(x, y, new Color(lit, lit, lit, lit));
            }
            map.Apply();
            _band = new Material(PortalEffects.LineMaterial) { name = "ImplosionBand", mainTexture = map };
            return _band;
        }

        void Update()
        {
            // Time is counted in 24 fps frames: 0.5 s is frame 12.
            float t = (Time.time - _primed) * Fps;                     // frames of game time
            float slam = _slam < 0f ? -1f : (Time.time - _slam) * Fps;
            // Without a burst, the effect ends 30 frames (1.25 s) after priming. After a burst, it
            // lasts at least 7 frames (0.29 s) past it, so the collapse finishes.
            if (t > 30f && (slam < 0f || slam > CollapseFrames + 2f))
            {
                Destroy(gameObject);
                return;
            }
            DrawRing(t, slam);
            DrawDust(t);
        }

        void DrawRing(float f, float slam)
        {
            // Nothing is drawn for the first 8 frames, a third of a second.
            if (f < RingFrom) { Hide(); return; }
            float radius, height, alpha;
            if (slam < 0f)
            {
                // Held: closes a little and brightens, then stays still.
                radius = 4f - 0.25f * Smooth((f - RingFrom) / 4f);
                height = RingHeight;
                alpha = Smooth((f - RingFrom) / 2f);
            }
            else if (slam < CollapseFrames)
            {
                // On the mine: from its end to nothing, and the last thing up,
                // dropping to the ground as it does.
                float k = Mathf.Clamp01((slam + 1f) / CollapseFrames);
                radius = Mathf.Max(3.75f * (1f - k * k), 0.05f);
                height = RingHeight * (1f - Smooth(slam / CollapseFrames));
                alpha = 1f;
            }
            else { Hide(); return; }
            // Three layers: a white core, the looped colour, and a flat halo.
            Circle(_core, radius, height);
            Circle(_ring, radius, height);
            Circle(_halo, radius, height);
            Bolts.Colour(_core, Color.white, alpha);
            Bolts.Colour(_ring, _colour, alpha);
            // The halo is drawn at 0.35 of the ring's alpha.
            Bolts.Colour(_halo, _colour, alpha * 0.35f);
            // And a light, brightest as the ring closes.
            float closeness = 1f - radius / 4f;
            _flash.intensity = alpha * (1.5f + 10f * closeness * closeness);
        }

        void Hide()
        {
            _core.positionCount = _ring.positionCount = _halo.positionCount = 0;
            if (_flash != null) _flash.intensity = 0f;
        }

        static void Circle(LineRenderer l, float radius, float height)
        {
            l.positionCount = RingPoints;
            for (int i = 0; i < RingPoints; i++)
            {
                float a = Mathf.PI * 2f * i / RingPoints;
                l.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, height, Mathf.Sin(a) * radius));
            }
        }

        void DrawDust(float f)
        {
            for (int i = 0; i < Motes; i++)
            {
                LineRenderer d = _dust[i];
                // Starts fall in frames 8–12 and all dust arrives at frame 18, so each mote lives
                // 6–10 frames. The divisor is never zero.
                float age = (f - _start[i]) / (DustArrives - _start[i]);
                if (f < _start[i] || age >= 1f) { d.positionCount = 0; continue; }
                // Drawn in toward the mine, faster as it arrives.
                float along = Mathf.Clamp01(age), eased = along * along;
                // Squaring the progress makes each mote speed up as it nears the centre.
                Vector3 from = _dir[i] * (_from[i] * (1f - eased)) + Vector3.up * (_height[i] * (1f - eased));
                Vector3 now = from + _dir[i] * (0.15f + 1.2f * eased) + Vector3.up * (0.6f * eased * _height[i] / Mathf.Max(_from[i], 0.1f));
                d.positionCount = 2;
                d.SetPosition(0, from);
                d.SetPosition(1, now);
                // Each mote fades in over its first 2 frames.
                Bolts.Colour(d, _colour, Mathf.Min((f - _start[i]) / 2f, 1f));
            }
        }

        static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
    }
}
