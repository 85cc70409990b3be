using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PortalGun
{
    // Territory. Once every player has spawned for the Take, the server places the Border once
    // between the two teams' spawn points (teammates are first grouped beside each other), facing
    // from team 0 towards team 1. The Take then runs two phases, "Closing in" and "Closing", whose
    // lengths come from the mode's Settings: when the first ends Closing starts, and when the
    // second ends all ground is No man's land. Everyone gets the mode's Portal Gun.
    internal sealed class TerritoryMode : PortalMode
    {
        public const string ClosingInPhase = "Closing in";
        public const string ClosingPhase = "Closing";

        public override PortalModeKind Kind => PortalModeKind.Territory;
        public override string Name => "Territory";

        private static readonly TerritoryMode Instance = new TerritoryMode();

        // minimum distance of a side from the Border line
        private const float MinReach = 4f;
        // how far a player spawning alone on an exploration map has the Border put in front of them
        private const float SoloBorderDistance = 10f;

        private static ConfigEntry<Key> _testKey;
        private bool _borderTried;

        public static void Init(ConfigFile config)
        {
            _testKey = config.Bind("Portal modes debug", "TerritoryTestKey",
                Key.J,
                "Host only, exploration maps only. Starts Territory at once for a player alone on the map (the Border is put in front of the spawn point), or stops it.");
            PortalModes.Register(Instance);
        }

        // Starts Territory at once for a player alone on an exploration map, or stops it again.
        public static void Tick()
        {
            // The test key acts only on the server with debug commands on; setting it to None
            // turns it off.
            if (_testKey == null || _testKey.Value == Key.None || !ModeNet.IsServer || !DebugCommands.On)
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            PauseManager pause = PauseManager.Instance;
            // While chat or the pause menu is open the key is ignored, so typing its letter in
            // chat toggles nothing.
            bool chatOrPaused = pause != null && (pause.chatting || pause.pause);
            if (keyboard == null || chatOrPaused || !keyboard[_testKey.Value].wasPressedThisFrame
                || !GameAccess.InExplorationMap())
            {
                return;
            }

            if (PortalModes.IsForced(Instance))
            {
                PortalModes.Force(null, true);
                Plugin.Log.LogInfo("Territory debug test stopped");
            }
            else
            {
                Plugin.Log.LogInfo("Territory debug test started");
                PortalModes.Force(Instance, true);
            }
        }

        public override void OnTakeSpawn()
        {
            // Cleared each Take, so ServerTick places the Border at most once per Take.
            _borderTried = false;
            TakeResult.ExactDeathOrder = true;
        }

        public override void ServerTick()
        {
            // Tried once only, even if SetBorder gives up; once the Take has started,
            // OnTakeStarted makes the second and last attempt.
            if (!_borderTried && !PortalModes.TakeStarted && EveryoneSpawned())
            {
                _borderTried = true;
                SetBorder();
            }
        }

        public override void OnTakeStarted()
        {
            if (!ModeServer.State.BorderSet)
            {
                // the spawns never all completed: place the Border from what there is now
                _borderTried = true;
                SetBorder();
            }

            foreach (ModePlayer player in ModePlayers.All())
            {
                ModeWeapons.GiveModePortalGun(player.Id);
            }

            // Checked again because the attempt just made may also have found no two sides.
            if (!ModeServer.State.BorderSet)
            {
                Plugin.Log.LogWarning("Portal modes: Territory has no Border this Take; it is played without the ground rule and without Closing");
                return; // no Border: Closing never starts (nothing to push) and no ground rule
            }

            ModeServer.State.GroundRule = true;
            ModeServer.State.ClosingTime = PortalModes.Settings.ClosingTime;
            ModeServer.MarkDirty();
            PhaseClock.Start(new Phase[]
            {
                new Phase(ClosingInPhase, PortalModes.Settings.TerritoryTime),
                new Phase(ClosingPhase, PortalModes.Settings.ClosingTime)
            });
        }

        public override void OnPhaseEnded(int index, Phase phase, bool last)
        {
            // Index 0 is Closing in; any other index ends Closing, which is the last phase.
            if (index == 0)
            {
                // the Border was placed at setup: Closing pushes it to the farthest spawn point
                ModeServer.State.Closing = 1;
                ModeServer.MarkDirty();
                Plugin.Log.LogInfo($"Portal modes: Closing started; No man's land grows {ModeServer.State.BorderReach:0.#} m to each side in {ModeServer.State.ClosingTime:0.#} s");
            }
            else
            {
                ModeServer.State.Closing = 2;
                ModeServer.MarkDirty();
                Plugin.Log.LogInfo("Portal modes: Closing is over; all ground is No man's land");
            }
        }

        private static bool EveryoneSpawned()
        {
            List<ModePlayer> players = ModePlayers.All();
            // An empty player list counts as not everyone spawned, so placement waits, or falls to
            // OnTakeStarted.
            if (players.Count == 0)
            {
                return false;
            }

            foreach (ModePlayer player in players)
            {
                if (!ModePlayers.TryGetSpawn(player.Id, out _, out _))
                {
                    return false;
                }
            }
            return true;
        }

        // every player is moved beside the spawned member of their team with the lowest id, so
        // each team starts grouped before the Border splits them
        private static void GroupTeammates()
        {
            Dictionary<int, int> firstOf = new Dictionary<int, int>(); // team -> a member serving as its spot
            List<ModePlayer> players = ModePlayers.All();
            foreach (ModePlayer player in players)
            {
                if (!ModePlayers.TryGetSpawn(player.Id, out _, out _))
                {
                    continue;
                }
                // The spawned member with the lowest id anchors each team; players without a spawn
                // are never chosen.
                if (!firstOf.TryGetValue(player.Team, out int first) || player.Id < first)
                {
                    firstOf[player.Team] = player.Id;
                }
            }

            // The anchors' own spots are taken first, so nobody is put on top of an anchor.
            List<Vector3> taken = new List<Vector3>();
            foreach (int id in firstOf.Values)
            {
                if (ModePlayers.TryGetSpawn(id, out Vector3 pos, out _))
                {
                    taken.Add(pos);
                }
            }

            foreach (ModePlayer player in players)
            {
                if (!firstOf.TryGetValue(player.Team, out int first) || first == player.Id
                    || !ModePlayers.TryGetSpawn(first, out Vector3 anchor, out Quaternion anchorRot))
                {
                    continue;
                }

                Vector3 spot = SpotBeside(anchor, anchorRot, taken);
                // Each spot handed out is taken, so the next teammate gets a different one.
                taken.Add(spot);
                ModePlayers.MoveSpawn(player.Id, spot, anchorRot);
                Plugin.Log.LogInfo($"Portal modes: Territory moved player {player.Id} beside teammate {first} at {spot:F1}");
            }
        }

        // a free, grounded spot 1.3 or 2.6 m to the right, left, back or front of the anchor,
        // at the anchor's height above its own ground
        private static Vector3 SpotBeside(Vector3 anchor, Quaternion facing, List<Vector3> taken)
        {
            Vector3[] directions = { facing * Vector3.right, facing * Vector3.left, facing * Vector3.back, facing * Vector3.forward };
            foreach (Vector3 direction in directions)
            {
                // This gives only 1.3 and 2.6 m; the 2.73 bound leaves room for float drift (1.3 +
                // 1.3 may be 2.6000001), and 3.9 ends the loop.
                for (float distance = 1.3f; distance <= 2.73f; distance += 1.3f)
                {
                    Vector3 candidate = anchor + direction * distance;
                    if (Crowded(candidate, taken))
                    {
                        continue;
                    }

                    // room for a capsule standing there
                    Vector3 low = candidate + Vector3.up * 0.6f;
                    // With radius 0.45 the test capsule spans 0.15 to 2.05 m above the candidate,
                    // so low ledges under it do not block.
                    Vector3 high = candidate + Vector3.up * 1.6f;
                    if (Blocked(low, high))
                    {
                        continue;
                    }

                    // The ray starts 0.5 m up and is 2 m long, so it finds ground up to 1.5 m
                    // below the candidate; with no ground there the next candidate is tried.
                    if (Physics.Raycast(candidate + Vector3.up * 0.5f, Vector3.down, out RaycastHit ground, 2f, -1, QueryTriggerInteraction.Ignore))
                    {
                        // The anchor's clearance is kept: an anchor 0.1 m above its ground gives a
                        // spot 0.1 m above the ground found here.
                        return ground.point + Vector3.up * (anchor.y - GroundUnder(anchor));
                    }
                }
            }

            Plugin.Log.LogWarning("Portal modes: Territory found no free spot beside a teammate; using one to the right anyway");
            // This fallback is not tested for crowding, obstacles or ground.
            return anchor + directions[0] * 1.3f;
        }

        // a spot closer than 1 m to one already taken
        private static bool Crowded(Vector3 spot, List<Vector3> taken)
        {
            foreach (Vector3 other in taken)
            {
                // A squared distance under 1 means closer than 1 m.
                if ((other - spot).sqrMagnitude < 1f)
                {
                    return true;
                }
            }
            return false;
        }

        // anything solid there but players and loose (non-kinematic) bodies
        private static bool Blocked(Vector3 low, Vector3 high)
        {
            foreach (Collider collider in Physics.OverlapCapsule(low, high, 0.45f, -1, QueryTriggerInteraction.Ignore))
            {
                // Players, including teammates already standing there, never block a spot.
                if (collider.GetComponentInParent<FirstPersonController>() != null)
                {
                    continue;
                }
                Rigidbody body = collider.attachedRigidbody;
                // Static colliders and kinematic bodies block; non-kinematic bodies do not.
                if (body == null || body.isKinematic)
                {
                    return true;
                }
            }
            return false;
        }

        private static float GroundUnder(Vector3 at)
        {
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 2f, -1, QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }
            // With no ground found, the point's own height is returned, so the clearance added in
            // SpotBeside is zero.
            return at.y;
        }

        private void SetBorder()
        {
            // Grouping runs first so the spawn positions read below are the moved ones.
            GroupTeammates();

            // Sorted by team so team 0 comes first and becomes the back side.
            SortedDictionary<int, Vector3> sum = new SortedDictionary<int, Vector3>();
            Dictionary<int, int> count = new Dictionary<int, int>();
            Dictionary<int, List<int>> members = new Dictionary<int, List<int>>(); // team -> counted ids (spawned)
            List<Vector3> spawns = new List<Vector3>();
            Quaternion facing = Quaternion.identity;
            foreach (ModePlayer player in ModePlayers.All())
            {
                if (!ModePlayers.TryGetSpawn(player.Id, out Vector3 position, out Quaternion rotation))
                {
                    // A player without a spawn is counted at their body's position; without a body
                    // they are left out.
                    if (player.Body == null)
                    {
                        continue;
                    }
                    position = player.Body.transform.position;
                    rotation = player.Body.transform.rotation;
                }
                if (spawns.Count == 0)
                {
                    // The first counted player's rotation gives the view used for the solo Border
                    // and the fallback facing.
                    facing = rotation;
                }
                spawns.Add(position);

                sum.TryGetValue(player.Team, out Vector3 s);
                count.TryGetValue(player.Team, out int c);
                sum[player.Team] = s + position;
                count[player.Team] = c + 1;
                if (!members.TryGetValue(player.Team, out List<int> list))
                {
                    list = new List<int>();
                    members[player.Team] = list;
                }
                list.Add(player.Id);
            }

            Vector3 viewed = facing * Vector3.forward;
            viewed.y = 0f;
            // A view within about 6 degrees of straight up or down (horizontal length under 0.1)
            // falls back to world forward.
            viewed = viewed.sqrMagnitude > 0.01f ? viewed.normalized : Vector3.forward;

            List<int> teams = new List<int>(sum.Keys); // ascending: team 0 first
            Vector3 centreOne;
            Vector3 centreOther;
            // Exactly two teams are needed; three or more teams end in the warning below, like
            // none.
            if (teams.Count == 2)
            {
                centreOne = sum[teams[0]] / count[teams[0]];
                centreOther = sum[teams[1]] / count[teams[1]];
            }
            else if (teams.Count == 1 && PortalModes.IsForced(this))
            {
                // a single player spawned alone on an exploration map: the Border sits in front
                // of their spawn point (the host's test key only)
                centreOne = sum[teams[0]] / count[teams[0]];
                // A second centre 20 m ahead puts the midpoint, and so the Border, 10 m in front
                // of the spawn.
                centreOther = centreOne + viewed * (SoloBorderDistance * 2f);
                // Counting the added centre makes the reach at least 10 m.
                spawns.Add(centreOther);
            }
            else
            {
                Plugin.Log.LogWarning($"Portal modes: Territory needs players spawned on exactly two sides to place the Border, found {teams.Count}");
                return;
            }

            Vector3 facingVector = centreOther - centreOne;
            facingVector.y = 0f;
            // Centres less than 0.5 m apart on the ground give no usable direction.
            if (facingVector.magnitude < 0.5f)
            {
                Plugin.Log.LogWarning("Portal modes: both sides spawned on (nearly) the same spot; the Border runs across the first player's view instead");
                facingVector = viewed;
            }
            Vector3 normal = facingVector.normalized;

            // The Border sits halfway between the team centres, with its Normal pointing from team
            // 0 towards team 1.
            Vector3 point = (centreOne + centreOther) * 0.5f;
            float reach = MinReach;
            foreach (Vector3 spawn in spawns)
            {
                // Reach is the farthest spawn's distance across the Border, never under 4 m:
                // spawns 12 m behind and 9 m ahead give 12.
                reach = Mathf.Max(reach, Mathf.Abs(Vector3.Dot(spawn - point, normal)));
            }

            ModeState state = ModeServer.State;
            state.BorderSet = true;
            state.BorderPoint = point;
            state.BorderNormal = normal;
            state.BorderReach = reach;
            state.BorderBack.Clear();
            state.BorderFront.Clear();
            foreach (int member in members[teams[0]])
            {
                state.BorderBack.Add(member);
            }
            // In the solo test the front side stays empty.
            if (teams.Count == 2)
            {
                foreach (int member in members[teams[1]])
                {
                    state.BorderFront.Add(member);
                }
            }
            ModeServer.MarkDirty();
            Plugin.Log.LogInfo($"Portal modes: Border at {point:F1}, facing {normal:F2}; back side players [{string.Join(",", state.BorderBack)}], "
                + $"front side players [{string.Join(",", state.BorderFront)}]; farthest spawn point {reach:0.#} m away");
        }
    }
}
