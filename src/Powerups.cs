/*
 * Turns two cloned weapon prefabs into timed powers that the host grants and the clients only
 * display. Prefabs are built lazily from the first suitable one-handed base weapon, dressed with a
 * glowing shape, and registered with each new FishNet manager on Tick. Harmony postfixes on the
 * game's pickup RPC queue marked weapons into Taken. The next host Tick starts the power,
 * announces it through DimensionNet and vanishes the object. Health and killer SyncVar hooks pair
 * each drop in a victim's health with its killer inside a short window, so a Siphoning attacker is
 * healed by a share of the damage. Deadlines live in per-player dictionaries that Tick expires.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // The powerups, Anchor and Siphon. Each is a real weapon prefab, cloned at runtime from a
    // one-handed base weapon the game already ships in Resources/RandomWeapons, so the game
    // accepts it as a weapon it already knows. Its "weaponName" is the powerup's own name.
    //
    // The kind is read from a mark of its own (PowerupMark). When the host sees a marked
    // weapon land in a player's hands (SetObjectInHandServer), the power starts and the
    // object goes.
    //
    // The base weapon's meshes are hidden, and a glowing primitive stands in their place.
    internal static class Powerups
    {
        /// <summary>
        /// One entry per powerup kind; BuildFailed stops EnsureBuilt from retrying a build that
        /// already threw or found no base weapon.
        /// </summary>
        private sealed class Member
        {
            public PowerupKind Kind;
            public string PrefabName;
            public string DisplayName;
            public GameObject Prefab;
            public bool BuildFailed;
        }
        /// <summary>
        /// Tried in this order by Build; the first one found in Resources/RandomWeapons with
        /// ItemBehaviour, NetworkObject and a one-handed Weapon is cloned for every powerup.
        /// </summary>
        private static readonly string[] Bases = { "Couperet", "CurvedKnife", "Stylus", "BaseballBat" };

        /// <summary>
        /// Prefab indexes this array by (int)kind, so each entry must sit at the index equal to its
        /// PowerupKind value.
        /// </summary>
        private static readonly Member[] Members =
        {
            new Member { Kind = PowerupKind.Anchor, PrefabName = "Powerup_Anchor", DisplayName = "anchor" },
            new Member { Kind = PowerupKind.Siphon, PrefabName = "Powerup_Siphon", DisplayName = "siphon" },
        };

        /// <summary>
        /// Emission and light colour of the Anchor's shape; SiphonGlow below is the Siphon's.
        /// </summary>
        internal static readonly Color AnchorGlow = new Color(0.62f, 0.38f, 1f, 1f);
        internal static readonly Color SiphonGlow = new Color(1f, 0.18f, 0.32f, 1f);
        /// <summary>
        /// Albedo of both shapes; the kind's glow is added as emission on top of it.
        /// </summary>
        private static readonly Color Ash = new Color(0.86f, 0.84f, 0.8f, 1f);

        // The share of the Pale's loot that is a powerup, in matches we host: drops are the
        // host's spawns.
        private static ConfigEntry<float> _anchorSeconds;
        private static ConfigEntry<float> _siphonSeconds;
        private static ConfigEntry<float> _siphonShare;
        private static ConfigEntry<float> _share;

        // The FishNet spawnable collection the powerups are registered in.
        public const ushort CollectionId = 615;

        // Damage still waiting for its killer, and the last killer set per victim. Host only.
        private static readonly Dictionary<PlayerHealth, (float, float, float)> PendingDrop = new Dictionary<PlayerHealth, (float, float, float)>();
        /// <summary>
        /// Killer transform and the Time.time it was set, per victim, read by AfterHealthSet to
        /// credit a later drop within CreditWindow.
        /// </summary>
        private static readonly Dictionary<PlayerHealth, (Transform, float)> LastKiller = new Dictionary<PlayerHealth, (Transform, float)>();
        /// <summary>
        /// Player id to the Time.time at which the power ends; a power is running only while
        /// Time.time is below it, and Expire removes past entries.
        /// </summary>
        private static readonly Dictionary<int, float> AnchorUntil = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> SiphonUntil = new Dictionary<int, float>();
        /// <summary>
        /// Pickups queued by AfterSetObjectInHandServer and consumed on the next host Tick; the
        /// NetworkObject is also used to drop a duplicate pickup of the same object.
        /// </summary>
        private static readonly List<(int, NetworkObject, PowerupKind)> Taken = new List<(int, NetworkObject, PowerupKind)>();
        /// <summary>
        /// Scratch list reused by Expire so no list is allocated each tick.
        /// </summary>
        private static readonly List<int> Ids = new List<int>();
        /// <summary>
        /// Health ceiling for Siphon: an attacker already at or above it gains nothing, and a heal
        /// never raises health past it.
        /// </summary>
        private const float MaxHealth = 4f;
        /// <summary>
        /// Health values above this are ignored both as a victim's previous health and as an
        /// attacker's held health.
        /// </summary>
        private const float Untouched = 1000f;
        /// <summary>
        /// Seconds allowed between the killer set and the health drop for the damage to count. For
        /// example, a killer set at 10.0 and a drop at 10.2 are credited at once; a drop at 10.5 is
        /// kept pending.
        /// </summary>
        private const float CreditWindow = 0.3f;
        /// <summary>
        /// The manager the prefabs were last added to; Register compares by reference, so a new
        /// manager instance triggers a fresh registration.
        /// </summary>
        private static NetworkManager _registeredWith;
        /// <summary>
        /// True only while Credit writes the attacker's health, so the patched setter's own postfix
        /// does not treat that write as damage.
        /// </summary>
        private static bool _healing;
        /// <summary>
        /// Guards ApplyPatches so a second call does not patch the same methods twice.
        /// </summary>
        private static bool _patched;

        // What this device shows for the local player, as the host announced it.
        private static float _localAnchorUntil;
        /// <summary>
        /// Both local deadlines are in Time.unscaledTime, not the host's Time.time, and only feed
        /// LocalLeft for display.
        /// </summary>
        private static float _localSiphonUntil;

        /// <summary>
        /// Until this runs, the properties below return their fallbacks, and Share falls back to 0,
        /// so no powerups are dropped.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            _share = config.Bind("Dimensions", "PowerupShare", 0.12f,
                "In matches you host, the share of the Pale's loot that is a powerup (Anchor or Siphon); 0 = none.");
            _anchorSeconds = config.Bind("Dimensions", "AnchorSeconds", 5f, "Seconds the Anchor powerup pauses the Drain.");
            _siphonSeconds = config.Bind("Dimensions", "SiphonSeconds", 8f,
                "Seconds the Siphon powerup turns damage dealt into health.");
            _siphonShare = config.Bind("Dimensions", "SiphonShare", 0.5f,
                "While Siphon runs, the share of the damage a player deals that comes back to them as health (up to full health).");
        }

        // ------------------------------------------------------------------
        // The prefabs and what they MEAN
        // ------------------------------------------------------------------

        public static float Share => _share == null ? 0f : Mathf.Clamp01(_share.Value);
        /// <summary>
        /// Floors at half a second: a configured 0.2 becomes 0.5. SiphonSeconds has the same floor.
        /// </summary>
        public static float AnchorSeconds => _anchorSeconds == null ? 5f : Mathf.Max(0.5f, _anchorSeconds.Value);
        public static float SiphonSeconds => _siphonSeconds == null ? 8f : Mathf.Max(0.5f, _siphonSeconds.Value);
        /// <summary>
        /// Clamped to 0..2, so a setting of 3 gives back twice the damage dealt, still capped at
        /// MaxHealth by Credit.
        /// </summary>
        public static float SiphonShare => _siphonShare == null ? 0.5f : Mathf.Clamp(_siphonShare.Value, 0f, 2f);

        /// <summary>
        /// A weapon counts as a powerup only by its PowerupMark component, whatever its name.
        /// </summary>
        public static bool Is(GameObject go) => go != null && go.GetComponent<PowerupMark>() != null;

        /// <summary>
        /// Builds on first use; returns null for a kind whose build failed.
        /// </summary>
        public static GameObject Prefab(PowerupKind kind)
        {
            EnsureBuilt();
            return Members[(int)kind].Prefab;
        }

        /// <summary>
        /// Skips members whose build failed, so the count can be lower than the number of kinds.
        /// </summary>
        public static List<GameObject> All()
        {
            EnsureBuilt();
            return Members.Where(m => m.Prefab != null).Select(m => m.Prefab).ToList();
        }

        // ------------------------------------------------------------------
        // The effects
        // ------------------------------------------------------------------

        public static bool Anchored(int playerId)
        {
            // A missing entry and an expired one both read as not anchored, even before Tick
            // removes the expired entry.
            return AnchorUntil.TryGetValue(playerId, out float until) && Time.time < until;
        }

        public static bool Siphoning(int playerId)
        {
            return SiphonUntil.TryGetValue(playerId, out float until) && Time.time < until;
        }

        /// <summary>
        /// Clears all host and local power state, but not the built prefabs or the registration
        /// with the current manager.
        /// </summary>
        public static void Reset()
        {
            AnchorUntil.Clear();
            SiphonUntil.Clear();
            Taken.Clear();
            LastKiller.Clear();
            PendingDrop.Clear();
            _localAnchorUntil = _localSiphonUntil = 0f;
        }

        // Registers the prefabs with FishNet the first moment a manager is running; on the host,
        // takes whatever was picked up since the last tick, and lets the powers run out.
        public static void Tick()
        {
            // Runs on every device, so clients also register the prefabs with their own manager;
            // the rest is host-only.
            Register();
            if (!ModeNet.IsServer) return;
            // Each queued pickup is used once, and the queue is cleared afterwards.
            foreach (var (playerId, nob, kind) in Taken) Use(playerId, nob, kind);
            Taken.Clear();
            Expire(AnchorUntil, "Anchor");
            Expire(SiphonUntil, "Siphon");
        }

        private static void Expire(Dictionary<int, float> until, string name)
        {
            // Ids are gathered first and removed afterwards because removing from a Dictionary
            // while enumerating it throws.
            if (until.Count == 0) return;
            Ids.Clear();
            foreach (var kv in until) if (Time.time >= kv.Value) Ids.Add(kv.Key);
            for (int i = 0; i < Ids.Count; i++)
            {
                until.Remove(Ids[i]);
                Plugin.Log.LogInfo($"Powerups: {name} ended for player {Ids[i]}");
            }
        }

        /// <summary>
        /// Starting a power replaces any running deadline instead of adding to it. An Anchor with 3
        /// s left that is taken again ends AnchorSeconds from now, not 3 s later. A null nob, from
        /// the debug start command, starts the power without removing anything.
        /// </summary>
        private static void Use(int playerId, NetworkObject nob, PowerupKind kind)
        {
            var seconds = kind == PowerupKind.Anchor ? AnchorSeconds : SiphonSeconds;
            (kind == PowerupKind.Anchor ? AnchorUntil : SiphonUntil)[playerId] = Time.time + seconds;
            Plugin.Log.LogInfo($"Powerups: player {playerId} took {kind} (object {(nob != null ? nob.ObjectId : -1)}): {seconds:0.#} s"
                + (kind == PowerupKind.Siphon ? $", {SiphonShare:0.##} of damage dealt comes back as health" : ", the Drain is paused"));

            // The clients are told...
            DimensionNet.HostPowerup(playerId, kind, seconds);
            // ...and the powerup they spent goes.
            if (nob != null) ModeWeapons.Vanish(nob, $"used up as {kind} by player {playerId}");
        }

        /// <summary>
        /// Host-only console entry: "state" or no argument reports running powers, "&lt;kind&gt;
        /// start [id]" grants a power directly, and "&lt;kind&gt; [id]" spawns a real powerup in
        /// front of a player so it can be picked up.
        /// </summary>
        public static string Debug(string arg)
        {
            // Lists each running player with seconds left, clamped at 0 for entries Tick has not
            // expired yet.
            string Running(Dictionary<int, float> until)
            {
                if (until.Count == 0) return "nobody";
                return string.Join(", ", until.Select(o => $"player {o.Key} {Mathf.Max(0f, o.Value - Time.time):0.#} s"));
            }

            if (!ModeNet.IsServer) return "error: only the host runs powerups";
            // Lower-cased and split on spaces with empty parts dropped, so "  Anchor   start 3 "
            // parses as anchor, start, 3.
            var args = (arg ?? "").Trim().ToLowerInvariant().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0 || args[0] == "state")
                return $"ok Anchor: {Running(AnchorUntil)}; Siphon: {Running(SiphonUntil)}; built {All().Count} powerup prefab(s), share {Share:0.##}";

            PowerupKind kind;
            if (args[0] == "anchor") kind = PowerupKind.Anchor;
            else if (args[0] == "siphon") kind = PowerupKind.Siphon;
            else return "error: powerup anchor|siphon [player] | anchor|siphon start [player] | state";

            if (args.Length >= 2 && args[1] == "start")
            {
                var target = ModePlayers.LocalId();
                // Without a third argument the local player is the target; a non-numeric id is
                // rejected rather than falling back.
                if (args.Length >= 3 && !int.TryParse(args[2], out target)) return "error: powerup " + args[0] + " start [player id]";
                Use(target, null, kind);
                return $"ok {kind} started for player {target}";
            }

            var prefab = Prefab(kind);
            var manager = ModeNet.Manager();
            if (prefab == null) return $"error: the {kind} prefab was not built";
            var playerId = ModePlayers.LocalId();
            if (args.Length >= 2 && !int.TryParse(args[1], out playerId)) return "error: powerup " + args[0] + " [player id]";
            if (!ModePlayers.TryGet(playerId, out var player) || player.Body == null || manager == null)
                return $"error: no living player {playerId}";

            var body = player.Body.transform;
            var forward = Vector3.ProjectOnPlane(body.forward, Vector3.up).normalized;
            // Two units ahead on the horizontal plane and one unit up, so the drop does not start
            // inside the body.
            var at = body.position + forward * 2f + Vector3.up * 1f;
            var go = Object.Instantiate(prefab, at, Quaternion.LookRotation(forward));
            // Spawned with no owning connection, so the server owns it; it must be spawned before
            // its ObjectId is used below.
            manager.ServerManager.Spawn(go, (NetworkConnection)null);
            go.GetComponent<ItemBehaviour>()?.DispenserDrop(Vector3.zero);
            var nob = go.GetComponent<NetworkObject>();
            var dimension = Dimensions.Of(playerId);
            // The item is placed in the target player's dimension, not the host's.
            if (nob != null) DimensionNet.HostSetItem(nob.ObjectId, dimension);
            return $"ok {kind} laid at {at:F1} in {dimension}, in front of player {playerId} (object {(nob != null ? nob.ObjectId : -1)})";
        }

        // ------------------------------------------------------------------
        // Triggering: dealt damage
        //
        // The host sees the killer and the health SyncVars set, in either order; the damage
        // is credited to the killer when both land within the credit window.
        // ------------------------------------------------------------------

        private static void AfterKillerSet(PlayerHealth __instance, Transform value, bool asServer)
        {
            // Only server-side sets with a real killer are recorded; the time is stored even when
            // no damage is pending.
            if (!asServer || value == null || !ModeNet.IsServer) return;
            LastKiller[__instance] = (value, Time.time);
            // A pending drop is consumed whether or not it is still within the window, so a late
            // killer never credits old damage.
            if (!PendingDrop.TryGetValue(__instance, out var pending)) return;
            PendingDrop.Remove(__instance);
            if (Time.time - pending.Item3 <= CreditWindow) Credit(__instance, value, pending.Item1, pending.Item2);
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the postfix, giving the health held before
        /// the setter ran.
        /// </summary>
        private static void BeforeHealthSet(PlayerHealth __instance, out float __state)
        {
            __state = __instance.health;
        }

        private static void AfterHealthSet(PlayerHealth __instance, float value, bool asServer, float __state)
        {
            // With no player siphoning nothing could be credited, so drops are neither credited
            // nor kept pending.
            if (_healing || !asServer || SiphonUntil.Count == 0 || !ModeNet.IsServer) return;
            // Only a drop in health that was actually held; the Siphon's own healing is skipped.
            var before = __state;
            // Heals, unchanged values, hits on an already dead victim and out-of-range previous
            // health are ignored.
            if (value >= before || before <= 0f || before > Untouched) return;
            // Credited at once if the killer was just set, otherwise kept until it is.
            if (LastKiller.TryGetValue(__instance, out var last) && last.Item1 != null && Time.time - last.Item2 <= CreditWindow)
            {
                Credit(__instance, last.Item1, before, value);
            }
            else PendingDrop[__instance] = (before, value, Time.time);
        }

        /// <summary>
        /// Heals the attacker by SiphonShare of the damage. For example, with held 2, before 3,
        /// after 2.5 and share 0.5, dealt is 0.5 and healed is min(4, 2.25) = 2.25.
        /// </summary>
        private static void Credit(PlayerHealth victim, Transform attackerBody, float before, float after)
        {
            var attacker = ModePlayers.IdOf(attackerBody.gameObject);
            // Unknown attackers and self-damage get nothing, as do attackers whose Siphon is not
            // running.
            if (attacker < 0 || attacker == ModePlayers.IdOf(victim.gameObject) || !Siphoning(attacker)) return;
            if (!ModePlayers.TryGet(attacker, out var player) || !player.Alive || player.Health == null) return;
            var held = player.Health.sync___get_value_health();
            if (held <= 0f || held >= MaxHealth || held > Untouched) return;
            // A negative new health is treated as 0, so an overkill counts only the health the
            // victim actually had: before 1, after -1 gives dealt 1.
            var dealt = before - Mathf.Max(0f, after);
            var healed = Mathf.Min(MaxHealth, held + dealt * SiphonShare);
            _healing = true;
            // The flag is reset in finally so a throwing setter cannot leave every later health
            // change ignored.
            try { player.Health.sync___set_value_health(healed, true); }
            finally { _healing = false; }
            Plugin.Log.LogInfo($"Powerups: Siphon, player {attacker} dealt {dealt / DamageRule.OneHp:0.#} HP and got back "
                + $"{(healed - held) / DamageRule.OneHp:0.#} HP ({held / DamageRule.OneHp:0.#} -> {healed / DamageRule.OneHp:0.#})");
        }

        // ------------------------------------------------------------------
        // Triggering: picked up
        //
        // Hooked after the server logic of SetObjectInHandServer, on the host only: a marked
        // weapon in a player's hands is queued for the next Tick.
        // ----------------------------------------------------------------

        private static void AfterSetObjectInHandServer(PlayerPickup __instance, GameObject obj)
        {
            if (obj == null || !ModeNet.IsServer) return;
            var mark = obj.GetComponent<PowerupMark>();
            if (mark == null) return;
            var nob = obj.GetComponent<NetworkObject>();
            var playerId = ModePlayers.IdOf(__instance.gameObject);
            // Unknown pickers are ignored, and an object already queued this tick is not queued
            // twice.
            if (playerId < 0 || Taken.Any(t => t.Item2 == nob)) return;
            Taken.Add((playerId, nob, mark.Kind));
        }

        // ------------------------------------------------------------------
        // Hooking (the rule of this dll: assume nothing about the game's internals)
        // ------------------------------------------------------------------

        public static void ApplyPatches(Harmony harmony)
        {
            if (_patched) return;
            _patched = true;
            // DeclaredOnly looks only at methods declared on PlayerHealth itself; a null result is
            // handled by Patch as a warning.
            Patch(harmony, typeof(PlayerHealth).GetMethod("sync___set_value_killer",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly), "PlayerHealth.sync___set_value_killer", null, "AfterKillerSet");
            Patch(harmony, typeof(PlayerHealth).GetMethod("sync___set_value_health",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly), "PlayerHealth.sync___set_value_health", "BeforeHealthSet", "AfterHealthSet");
            // The pickup RPC is found as the first declared method whose name starts with this
            // prefix.
            var setInHand = typeof(PlayerPickup).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___SetObjectInHandServer_", System.StringComparison.Ordinal));
            Patch(harmony, setInHand, "PlayerPickup.RpcLogic___SetObjectInHandServer_*", null, "AfterSetObjectInHandServer");
        }

        /// <summary>
        /// Prefix and postfix are method names on Powerups resolved by Harmony; a missing target or
        /// a failing patch is logged and skipped, leaving the other patches in place.
        /// </summary>
        private static void Patch(Harmony harmony, System.Reflection.MethodInfo target, string name, string prefix = null, string postfix = null)
        {
            if (target == null)
            {
                Plugin.Log.LogWarning($"Powerups: NOT patched {name} (method not found; the game has changed)");
                return;
            }
            try
            {
                harmony.Patch(target,
                    prefix == null ? null : new HarmonyMethod(typeof(Powerups), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(Powerups), postfix));
                Plugin.Log.LogInfo($"Powerups: patched {name}");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Powerups: NOT patched {name}: {e.Message}");
            }
        }

        // ------------------------------------------------------------------
        // Prefab construction
        //
        // Cloned from the first one-handed base weapon found, renamed, marked with its kind,
        // given the powerup's weapon name, and dressed.
        // ------------------------------------------------------------------

        private static void Register()
        {
            // Called every Tick, but it only acts when the first running manager differs from the
            // one last registered with.
            var manager = NetworkManager.Instances.FirstOrDefault();
            if (manager == null || ReferenceEquals(manager, _registeredWith)) return;
            _registeredWith = manager;
            EnsureBuilt();
            try
            {
                var collection = manager.GetPrefabObjects<SinglePrefabObjects>(CollectionId, true);
                foreach (var member in Members)
                {
                    // Unbuilt members are skipped, so later members take lower prefab ids in the
                    // collection.
                    if (member.Prefab == null) { Plugin.Log.LogError($"{member.PrefabName} was not built, so it is not registered with FishNet (the prefab ids after it shift)"); continue; }
                    var nob = member.Prefab.GetComponent<NetworkObject>();
                    // Each built prefab is added to the collection with this file's CollectionId,
                    // on host and clients alike, since Tick calls this everywhere.
                    collection.AddObject(nob, true);
                    Plugin.Log.LogInfo($"{member.PrefabName} registered with FishNet: collection {nob.SpawnableCollectionId}, prefab id {nob.PrefabId}");
                }
            }
            catch (System.Exception e) { Plugin.Log.LogError($"Failed to register the powerups with FishNet: {e}"); }
        }

        private static void EnsureBuilt()
        {
            foreach (var m in Members)
            {
                // Built members and members already marked failed are skipped, so a failure is
                // logged once and never retried.
                if (m.Prefab != null || m.BuildFailed) continue;
                try { Build(m); } catch (System.Exception e) { Plugin.Log.LogError($"Failed to build the {m.PrefabName} prefab: {e}"); }
                if (m.Prefab == null) m.BuildFailed = true;
            }
        }

        /// <summary>
        /// Clones the base weapon, renames it, marks it with its kind and gives it the display name
        /// as its weapon name before dressing it.
        /// </summary>
        private static void Build(Member m)
        {
            GameObject source = null;
            foreach (var name in Bases)
            {
                var candidate = Resources.Load<GameObject>("RandomWeapons/" + name);
                // A candidate must carry all three components and must not need both hands;
                // otherwise the next name in Bases is tried.
                if (candidate != null && candidate.GetComponent<ItemBehaviour>() != null && candidate.GetComponent<NetworkObject>() != null
                    && candidate.GetComponent<Weapon>() != null && !candidate.GetComponent<Weapon>().requireBothHands) { source = candidate; break; }
            }
            if (source == null)
            {
                Plugin.Log.LogError("Powerups: no base weapon found in Resources/RandomWeapons ("
                    + string.Join(", ", Bases) + "); the " + m.PrefabName + " is unavailable");
                return;
            }
            // The clone is parented under PortalGunFamily.Holder() instead of being left loose in
            // the scene.
            var go = Object.Instantiate(source, PortalGunFamily.Holder());
            go.name = m.PrefabName;
            // The kind is stored as its integer value on the mark.
            go.AddComponent<PowerupMark>().kind = (int)m.Kind;
            go.GetComponent<ItemBehaviour>().weaponName = m.DisplayName;
            var look = Dress(go, m.Kind);
            m.Prefab = go;
            Plugin.Log.LogInfo($"{m.PrefabName} prefab built from '{source.name}', look: {look}");
        }

        // The base weapon's meshes are hidden and a glowing primitive takes their place, at the
        // centre of their bounds: a cube turned onto its point (a diamond) for the Anchor, a ball
        // for the Siphon, with a point light.
        private static string Dress(GameObject root, PowerupKind kind)
        {
            // Both mesh and skinned renderers are collected, inactive ones included, because every
            // one of them is hidden below.
            var meshes = new List<Renderer>();
            Renderer model = null;
            var best = int.MaxValue;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                meshes.Add(r);
                // The shallowest mesh below the weapon's own root: the game's model.
                var depth = 0;
                // Counts parents up to the root: a renderer directly under the root has depth 1, a
                // grandchild 2. On equal depth the first renderer found is kept.
                for (var t = r.transform; t != null && t != root.transform; t = t.parent) depth++;
                if (depth < best) { model = r; best = depth; }
            }
            if (model == null) return "no meshes to replace";
            // The shape goes under the model's parent so it follows the same transform as the
            // hidden model.
            var parent = model.transform.parent != null ? model.transform.parent : root.transform;
            // When IrisMine.BoundsIn cannot measure the meshes, the shape sits at the parent's
            // origin.
            var centre = IrisMine.BoundsIn(parent, meshes, out var bounds) ? bounds.center : Vector3.zero;
            // Meshes are disabled, not destroyed, so the weapon's hierarchy stays as the game
            // built it.
            foreach (var m in meshes) m.enabled = false;

            var glow = kind == PowerupKind.Anchor ? AnchorGlow : SiphonGlow;
            var shape = GameObject.CreatePrimitive(kind == PowerupKind.Anchor ? PrimitiveType.Cube : PrimitiveType.Sphere);
            // The primitive's collider is removed at once, leaving the base weapon's own colliders
            // as the only ones.
            Object.DestroyImmediate(shape.GetComponent<Collider>());
            shape.name = "PowerupShape";
            shape.transform.SetParent(parent, false);
            shape.transform.SetSiblingIndex(0);
            shape.transform.localPosition = centre;
            // Divides by the parent's world scale so the shape has a fixed world size. With a
            // parent scale of 0.5, half is 0.56 locally, still 0.28 in the world; the Anchor uses
            // 0.8 of that.
            var half = 0.28f / Mathf.Max(0.0001f, parent.lossyScale.x);
            shape.transform.localScale = Vector3.one * (kind == PowerupKind.Anchor ? half * 0.8f : half);
            if (kind == PowerupKind.Anchor) shape.transform.localRotation = Quaternion.Euler(45f, 0f, 35.26f);
            // Layer and shadow mode are copied from the model so the shape is rendered like the
            // weapon it replaces.
            shape.layer = model.gameObject.layer;
            var mr = shape.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = model.shadowCastingMode;

            // If the Standard shader cannot be found, the primitive keeps its default material and
            // gets no emission.
            var shader = Shader.Find("Standard");
            if (shader != null)
            {
                var mat = new Material(shader) { name = "Powerup_" + kind };
                mat.SetColor("_Color", Ash);
                mat.SetFloat("_Glossiness", 0.35f);
                mat.EnableKeyword("_EMISSION");
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                mat.SetColor("_EmissionColor", glow * 0.9f);
                mr.sharedMaterial = mat;
            }

            // The light is a child of the shape, so it moves with it and is hidden along with it.
            var glowObject = new GameObject("PowerupGlow");
            glowObject.transform.SetParent(shape.transform, false);
            var light = glowObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = glow;
            light.intensity = 1.8f;
            light.range = 2.4f;
            light.shadows = LightShadows.None;
            return $"{(kind == PowerupKind.Anchor ? "diamond" : "ball")} on '{parent.name}' ({meshes.Count} base mesh(es) hidden), shader {(shader != null ? "Standard" : "none: the primitive's own")}";
        }

        // ------------------------------------------------------------------
        // State: what each device sees (never authoritative: the host's powers)
        // ------------------------------------------------------------------

        public static void Apply(int playerId, PowerupKind kind, float seconds)
        {
            // Only the local player's own powers are tracked; announcements for others are ignored
            // here.
            if (playerId != ModePlayers.LocalId()) return;
            // A repeated announcement replaces the local deadline, matching the host's
            // replace-not-add rule in Use.
            var until = Time.unscaledTime + seconds;
            if (kind == PowerupKind.Anchor) _localAnchorUntil = until; else _localSiphonUntil = until;
            DimensionHud.Powerup(kind);
        }

        public static float LocalLeft(PowerupKind kind)
        {
            // Never negative: returns 0 once the deadline has passed or when the kind was never
            // started.
            return Mathf.Max(0f, (kind == PowerupKind.Anchor ? _localAnchorUntil : _localSiphonUntil) - Time.unscaledTime);
        }
    }
}
