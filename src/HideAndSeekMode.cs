/*
 * Runs Portal Hide and Seek on the Host as one registered PortalMode instance. For each Take,
 * OnTakeSpawn picks one team as Seekers by stepping through the sorted team ids with a Take
 * counter. It puts everyone else into _hiders and freezes and blindfolds the Seekers.
 * OnTakeStarted arms the Hiders and starts a Hide phase and then a Seek phase. When Hide ends, the
 * Hiders are disarmed and frozen, the Seekers are freed and armed, and forced-taunt timers start.
 * During the Seek, ServerTick turns a close, unobstructed Seeker–Hider pair into a Catch, and the
 * Take ends when the Seek time runs out or when every Seeker is out.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// Portal Hide and Seek: Hiders get a Portal Gun for the Hide, Seekers get one for the Seek, and touching a
    /// Hider is the catch. It is a Host-only mode whose two sides are real teams.
    /// </summary>
    internal sealed class HideAndSeekMode : PortalMode
    {
        /// <summary>
        /// Config section shared with the other Portal mode settings.
        /// </summary>
        private const string Section = "Portal modes";

        /// <summary>
        /// Starts at -1 so the first OnTakeSpawn makes it 0 and picks the first team in sorted
        /// order.
        /// </summary>
        private int _takeNumber = -1;
        private readonly HashSet<int> _seekers = new HashSet<int>();
        /// <summary>
        /// Player ids; a caught Hider is removed, so this set holds the Hiders still in play.
        /// </summary>
        private readonly HashSet<int> _hiders = new HashSet<int>();
        /// <summary>
        /// For each Hider, the Time.time at which its next forced taunt is due.
        /// </summary>
        private static readonly Dictionary<int, float> NextTaunt = new Dictionary<int, float>();
        /// <summary>
        /// True only from the end of the Hide until the Take ends; ServerTick, OnPlayerDied and
        /// OnTaunt do nothing while it is false.
        /// </summary>
        private bool _seeking;

        private static ConfigEntry<float> _catchDistance;
        private static HideAndSeekMode _instance;

        /// <summary>The running instance, for the message handlers, or null before the config exists.</summary>
        internal static HideAndSeekMode Instance { get { return _instance; } }

        /// <summary>With fewer than two sides, everyone hides instead of the Take having no Seeker.</summary>
        internal static bool SoloTest;

        public override PortalModeKind Kind { get { return PortalModeKind.HideAndSeek; } }
        public override string Name { get { return "Portal Hide and Seek"; } }

        public static void Init(ConfigFile config)
        {
            _catchDistance = config.Bind(Section, "CatchDistance", 1.5f,
                "Host only. Portal Hide and Seek: metres between a Seeker's and a Hider's body centres that count as a Catch.");
            _instance = new HideAndSeekMode();
            PortalModes.Register(_instance);
        }

        public override void OnTakeSpawn()
        {
            _takeNumber++;
            _seekers.Clear();
            _hiders.Clear();
            _seeking = false;
            NextTaunt.Clear();

            // These mode flags are set again on every Take.
            ModeWeapons.HoldMapWeapons = true;
            ModeDamage.NoDamage = true;                   // the "deaths" are Catches
            ModePlayers.VoidRescue = true;

            // A sorted set gives team ids a fixed order, so the rotation below picks the same team
            // for the same Take number.
            var sides = new SortedSet<int>();
            var everyone = ModePlayers.All();
            foreach (var p in everyone) sides.Add(p.Team);

            if (sides.Count < 2 && SoloTest)
            {
                // A test with one side: everyone hides.
                foreach (var p in everyone)
                {
                    _hiders.Add(p.Id);
                    ModeServer.State.Hiders.Add(p.Id);
                    ModeStats.NoteHider(p.Id);
                }
                ModeServer.MarkDirty();
                Plugin.Log.LogInfo("Portal modes: Hide and Seek solo test Take " + _takeNumber + ": everyone hides (" + string.Join(", ", _hiders) + ")");
                return;
            }

            // Without SoloTest, a single side leaves both sets empty, so no one seeks or hides in
            // this Take.
            if (sides.Count < 2)
            {
                Plugin.Log.LogWarning("Portal modes: Hide and Seek needs at least two sides; this Take has no Seeker");
                return;
            }

            // Example: teams {2, 5, 7} on Take 4 give 4 % 3 = 1, so team 5 seeks.
            var seekerTeam = new List<int>(sides)[_takeNumber % sides.Count];
            foreach (var p in everyone)
            {
                if (p.Team == seekerTeam) _seekers.Add(p.Id);
                else
                {
                    _hiders.Add(p.Id);
                    ModeServer.State.Hiders.Add(p.Id);
                    ModeStats.NoteHider(p.Id);
                }

                // Seekers stay frozen and blindfolded for the whole Hide phase.
                if (p.Team == seekerTeam) { ModePlayers.Freeze(p.Id, true); ModePlayers.Blindfold(p.Id, true); }
            }
            ModeServer.MarkDirty();
            Plugin.Log.LogInfo("Portal modes: Hide and Seek Take " + _takeNumber + ": Seekers " + string.Join(", ", _seekers) + "; Hiders " + string.Join(", ", _hiders));
        }

        public override void OnTakeStarted()          // everyone loaded; starts the Hide
        {
            // Only Hiders are armed during the Hide; the Seekers get their guns when it ends.
            foreach (var id in _hiders) ModeWeapons.GiveModePortalGun(id);
            // OnPhaseEnded receives index 0 when the Hide ends and index 1 when the Seek ends.
            PhaseClock.Start(new[]
            {
                new Phase("Hide", PortalModes.Settings.HideTime),
                new Phase("Seek", PortalModes.Settings.SeekTime),
            });
        }

        public override void OnPhaseEnded(int index, Phase phase, bool last)
        {
            if (index == 0)       // Hide is over: the Seekers are let out and the Hiders are not
            {
                foreach (var id in _hiders)
                {
                    ModeWeapons.Take(id);
                    ModePlayers.Freeze(id, true);
                    // With the Clear setting, each Hider's Portal pair is removed as the Seek
                    // begins.
                    if (PortalModes.Settings.HidersPortals == HidersPortalsChoice.Clear) PortalLifetime.ClearPair(id);
                }
                foreach (var id in _seekers)
                {
                    ModePlayers.Blindfold(id, false);
                    ModePlayers.Freeze(id, false);
                    ModeWeapons.GiveModePortalGun(id);
                }
                ModePlayers.VoidRescue = false;
                _seeking = true;
                NextTaunt.Clear();

                var interval = TauntInterval;
                // Each current Hider gets its first forced taunt one full interval from now.
                if (PortalModes.Settings.ForcedTaunt)
                {
                    var now = Time.time;
                    foreach (var id in _hiders) NextTaunt[id] = now + interval;
                    Plugin.Log.LogInfo("Portal modes: Forced taunt every " + interval.ToString("0.#") + " s for Hiders " + string.Join(", ", _hiders));
                }
                return;
            }
            // Any later phase end is the Seek running out; the teams that still have a living
            // Hider are passed to EndMany.
            _seeking = false;
            TakeResult.EndMany(AliveTeams(_hiders), "the Seek time ran out");
        }

        public override void ServerTick()
        {
            if (!_seeking || TakeResult.Decided) return;

            ForcedTaunts();

            var players = ModePlayers.All();
            // The reach is at least 0.5 m and is compared squared to avoid a square root: 1.5 m
            // gives 2.25.
            var reach = Mathf.Max(0.5f, _catchDistance.Value);
            foreach (var seeker in players)
            {
                if (!seeker.Alive || seeker.Body == null || !_seekers.Contains(seeker.Id)) continue;
                var s = Centre(seeker.Body);
                foreach (var hider in players)
                {
                    if (!hider.Alive || hider.Body == null || !_hiders.Contains(hider.Id)) continue;
                    var h = Centre(hider.Body);
                    if ((h - s).sqrMagnitude > reach * reach || WallBetween(s, h)) continue;

                    // The Hider leaves _hiders before being killed, so it cannot be caught twice.
                    // The elapsed Seek time is recorded, and any Pose it held is cleared and
                    // synced.
                    _hiders.Remove(hider.Id);
                    ModeStats.Catch(seeker.Id, hider.Id, PortalModes.Settings.SeekTime - PhaseClock.Remaining);
                    if (ModeServer.State.Poses.Remove(hider.Id)) ModeServer.MarkDirty();
                    ModePlayers.Kill(hider.Id, "was caught");
                    // At most one Catch happens per tick.
                    return;
                }
            }
        }

        public override void OnPlayerDied(int playerId)
        {
            // Only a Seeker's death during the Seek can end the Take here.
            if (!_seeking || TakeResult.Decided || !_seekers.Contains(playerId)) return;
            if (AliveTeams(_seekers).Count > 0) return;
            var hiding = AliveTeams(_hiders);
            // When no team has a living Seeker, the Take ends only if more than one team still
            // hides; otherwise nothing is decided here.
            if (hiding.Count > 1) TakeResult.EndMany(hiding, "every Seeker is out");
        }

        public override void OnTakeOver()
        {
            _seeking = false;
            NextTaunt.Clear();
            // Clients are marked for a sync only when Poses were actually held.
            if (ModeServer.State.Poses.Count > 0)
            {
                ModeServer.State.Poses.Clear();
                ModeServer.MarkDirty();
            }
        }

        // ---- Pose ----

        /// <summary>A Hider chose a Pose, or stopped (Pose 0).</summary>
        internal static void OnPoseRequest(int playerId, int pose)
        {
            if (_instance == null || PortalModes.Active != _instance || TakeResult.Decided) return;
            // Requests from non-Hiders, or with a Pose outside 0 to Poses.All.Length − 1, are
            // ignored.
            if (!_instance._hiders.Contains(playerId) || pose < 0 || pose >= Poses.All.Length) return;

            byte current;
            // Pose 0 counts as a change only when a Pose was stored. For any other Pose, it counts
            // as a change when none was stored or a different one was. Example: stored 3, asked 3
            // gives no change and no sync.
            var changed = pose == 0
                ? ModeServer.State.Poses.Remove(playerId)
                : !ModeServer.State.Poses.TryGetValue(playerId, out current) || current != pose;
            if (pose != 0) ModeServer.State.Poses[playerId] = (byte)pose;
            if (!changed) return;

            ModeServer.MarkDirty();
            Plugin.Log.LogInfo("Portal modes: Hider " + playerId + " took Pose " + Poses.NameOf(pose));
        }

        // ---- Forced taunt ----

        /// <summary>Seconds between forced taunts, kept between 10 and 120.</summary>
        private static float TauntInterval { get { return Mathf.Clamp(PortalModes.Settings.TauntInterval, 10f, 120f); } }

        /// <summary>A Hider taunted of its own accord: its next forced taunt waits a full interval again.</summary>
        internal static void OnTaunt(int playerId)
        {
            // Only Hiders with a scheduled forced taunt have their timer reset.
            if (_instance == null || !_instance._seeking || !NextTaunt.ContainsKey(playerId)) return;
            NextTaunt[playerId] = Time.time + TauntInterval;
        }

        /// <summary>Taunts every Hider that has waited out its interval, and forgets Hiders that are out.</summary>
        private void ForcedTaunts()
        {
            if (NextTaunt.Count == 0) return;
            var now = Time.time;
            // The keys are copied because the loop writes to and removes from the dictionary.
            foreach (var id in new List<int>(NextTaunt.Keys))
            {
                if (now < NextTaunt[id]) continue;
                // The timer is rescheduled before the checks, and then removed below if the Hider
                // is out.
                NextTaunt[id] = now + TauntInterval;

                if (!_hiders.Contains(id) || !ModePlayers.TryGet(id, out var p) || !p.Alive || p.Body == null) { NextTaunt.Remove(id); continue; }
                ModeStats.ForcedTaunt();
                // The configured taunt volume is rounded to an int and sent to that Hider's
                // client.
                ModeNet.SendCommand(ModeCommand.ForcedTaunt, id, new[] { Mathf.RoundToInt(PortalModes.Settings.TauntVolume) }, null);
            }
        }

        /// <summary>
        /// Returns the teams that have a living player among ids. Life is read from GameManager's
        /// alivePlayers when it exists, and otherwise from each player's Alive flag.
        /// </summary>
        private static HashSet<int> AliveTeams(HashSet<int> ids)
        {
            var teams = new HashSet<int>();
            var gm = GameManager.Instance;
            foreach (var p in ModePlayers.All())
                if ((gm != null ? gm.alivePlayers.Contains(p.Id) : p.Alive) && ids.Contains(p.Id)) teams.Add(p.Team);
            return teams;
        }

        private static Vector3 Centre(FirstPersonController body)
        {
            var cc = body.GetComponent<CharacterController>();
            // Without a CharacterController, the centre is taken as 1 m above the body's position.
            return cc != null ? cc.bounds.center : body.transform.position + Vector3.up;
        }

        /// <summary>Whether something other than a player, a trigger or a moving body lies between the two points.</summary>
        private static bool WallBetween(Vector3 from, Vector3 to)
        {
            var delta = to - from;
            var distance = delta.magnitude;
            // Points closer than 1 cm never have a wall between them.
            if (distance < 0.01f) return false;
            // Casts against every layer, ignoring triggers; players and non-kinematic bodies are
            // skipped, and the first other hit counts as a wall.
            foreach (var hit in Physics.RaycastAll(from, delta / distance, distance, ~0, QueryTriggerInteraction.Ignore))
            {
                var col = hit.collider;
                if (col.GetComponentInParent<FirstPersonController>() != null) continue;
                var body = col.attachedRigidbody;
                if (body != null && !body.isKinematic) continue;
                return true;
            }
            return false;
        }
    }
}
