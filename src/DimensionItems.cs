/*
 * Keeps, on each machine, which networked weapons are in the Pale and which are stashed, by object
 * id, and acts on the copies lying on the ground. It registers each one with DimensionLook so it
 * is drawn for its dimension, turns off the collider of one hidden from the local player once it
 * has come to rest, and freezes stashed rigidbodies. Apply, SetStashed and ApplySnapshot change
 * the id sets and redraw at once. Tick refreshes the tracked weapons every quarter second, while a
 * Harmony postfix on each weapon's Update handles colliders and freezing frame by frame. Drops
 * feed the sets through Apply; door throws go out as requests through DimensionNet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // Weapons and other pickups, and which dimension each one is in.
    //
    // A weapon on the ground that is not in the local player's dimension, or that is stashed,
    // loses its collider on this machine, and a stashed one is frozen in place.
    internal static class DimensionItems
    {
        /// <summary>
        /// Holds the ids of weapons in the Pale; any id absent from this set counts as Real, so
        /// only Pale membership is stored.
        /// </summary>
        private static readonly HashSet<int> PaleIds = new HashSet<int>();
        private static readonly HashSet<int> StashedIds = new HashSet<int>();
        /// <summary>
        /// Holds only the bodies this class made kinematic, so Thaw never wakes a body that
        /// something else froze.
        /// </summary>
        private static readonly HashSet<Rigidbody> Frozen = new HashSet<Rigidbody>();
        /// <summary>
        /// Tracks the weapons lying on the ground, keyed by component, each with its collider and
        /// refresh state on this machine.
        /// </summary>
        private static readonly Dictionary<ItemBehaviour, Ground> OnGround = new Dictionary<ItemBehaviour, Ground>();
        private static readonly List<ItemBehaviour> Scratch = new List<ItemBehaviour>();

        private static float _nextRefresh;
        private static bool _patched;

        public static IReadOnlyCollection<int> InPale => PaleIds;

        public static Dimension Of(int objectId) =>
            PaleIds.Contains(objectId) ? Dimension.Pale : Dimension.Real;

        // Untracked objects are in the Real, which is the world before this mod ever ran.
        public static Dimension Of(GameObject item)
        {
            var nob = item != null ? item.GetComponent<NetworkObject>() : null;
            return nob != null ? Of(nob.ObjectId) : Dimension.Real;
        }

        internal static void Apply(int objectId, Dimension dimension, string why)
        {
            // HashSet Add and Remove return false when nothing changes, so a repeated call neither
            // logs nor redraws.
            if (!(dimension == Dimension.Pale ? PaleIds.Add(objectId) : PaleIds.Remove(objectId)))
                return;
            // Zeroing the refresh time makes the next Tick refresh at once.
            _nextRefresh = 0f;
            Plugin.Log.LogInfo($"Dimension items: weapon {objectId} is in {Dimensions.Name(dimension)} ({why})");
            ShowNow(objectId);
        }

        // Out of the world entirely, and back.
        internal static void SetStashed(int objectId, bool stashed, string why)
        {
            if (!(stashed ? StashedIds.Add(objectId) : StashedIds.Remove(objectId)))
                return;
            // Leaving the stash also lets its frozen body move again.
            if (!stashed) Thaw(objectId);
            _nextRefresh = 0f;
            Plugin.Log.LogInfo($"Dimension items: weapon {objectId} {(stashed ? "stashed" : "no longer stashed")} ({why})");
            ShowNow(objectId);
        }

        private static bool Hidden(int objectId, Dimension viewed) =>
            Of(objectId) != viewed || StashedIds.Contains(objectId);

        private static void Freeze(Rigidbody body)
        {
            // A body that is already kinematic is left alone and not recorded.
            if (body == null || body.isKinematic) return;
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.isKinematic = true;
            Frozen.Add(body);
        }

        private static void Thaw(int objectId)
        {
            if (Frozen.Count == 0) return;
            // Destroyed bodies compare equal to null, so they are pruned first.
            Frozen.RemoveWhere(b => b == null);
            foreach (Rigidbody body in Frozen)
            {
                var nob = body.GetComponent<NetworkObject>();
                if (nob == null || nob.ObjectId != objectId) continue;
                body.isKinematic = false;
                // Returning right after the removal avoids going on enumerating a set that has
                // just changed.
                Frozen.Remove(body);
                return;
            }
        }

        // Redraws one weapon at once instead of waiting for the next refresh.
        private static void ShowNow(int objectId)
        {
            try
            {
                NetworkManager manager = ModeNet.Manager();
                if (manager == null) return;
                NetworkObject nob = null;
                // The server's spawned table is tried first, then the client's, so a host finds
                // the object either way.
                if (manager.IsServer)
                    manager.ServerManager.Objects.Spawned.TryGetValue(objectId, out nob);
                if (nob == null && manager.IsClient)
                    manager.ClientManager.Objects.Spawned.TryGetValue(objectId, out nob);
                var item = nob != null ? nob.GetComponent<ItemBehaviour>() : null;
                // Held weapons, which have a root object, are not drawn here.
                if (item == null || item.rootObject != null) return;
                Ground ground = Track(item, nob);
                if (ground != null) Draw(ground);
            }
            catch (Exception)
            {
            }
        }

        private static Ground Track(ItemBehaviour item, NetworkObject nob)
        {
            if (OnGround.TryGetValue(item, out Ground ground)) return ground;
            // Only spawned network objects are tracked; the rigidbody is filled in later by
            // Refresh.
            if (nob == null || !nob.IsSpawned) return null;
            ground = new Ground { Item = item, ObjectId = nob.ObjectId, Collider = item.GetComponent<Collider>() };
            OnGround[item] = ground;
            Draw(ground);
            return ground;
        }

        private static void Draw(Ground ground)
        {
            if (ground.Item == null) return;
            // Draw runs again on every refresh with the current dimension and stash flag, so a
            // change reaches the look without a separate path.
            DimensionLook.Register(ground.Item.gameObject, LookKind.Item, Of(ground.ObjectId), OtherLook.Hidden, false,
                StashedIds.Contains(ground.ObjectId));
        }

        // The host's full list of weapons in the Pale: everything not on it is in the Real.
        internal static void ApplySnapshot(List<int> pale)
        {
            // Leaving ids are gathered first because Apply removes them from PaleIds, which cannot
            // change while it is enumerated. With PaleIds {4, 7} and a snapshot of [7, 9], 4 goes
            // to the Real, 7 stays as it is since Apply returns early, and 9 joins the Pale.
            var leaving = new List<int>();
            foreach (int id in PaleIds)
                if (!pale.Contains(id)) leaving.Add(id);
            for (int i = 0; i < leaving.Count; i++) Apply(leaving[i], Dimension.Real, "host snapshot");
            for (int i = 0; i < pale.Count; i++) Apply(pale[i], Dimension.Pale, "host snapshot");
        }

        private sealed class Ground
        {
            public ItemBehaviour Item;
            public int ObjectId;
            public Collider Collider;
            public Rigidbody Body;
            /// <summary>
            /// True only when this class switched the collider off, so only those colliders are
            /// switched back on.
            /// </summary>
            public bool ColliderOff;
            /// <summary>
            /// Cleared at the start of each Refresh and set for each weapon found on the ground
            /// during that pass.
            /// </summary>
            public bool Seen;
        }

        public static void Clear()
        {
            PaleIds.Clear();
            StashedIds.Clear();
            Frozen.Clear(); OnGround.Clear();
            _nextRefresh = 0f;
        }

        // Tracking is only needed while a weapon is in the Pale or stashed, or while players can
        // be in different dimensions.
        private static bool Needed => PaleIds.Count > 0 || StashedIds.Count > 0 || DimensionOf.CanDiffer;

        public static void Tick()
        {
            // Ticks go on while anything is still tracked, even when tracking is no longer needed,
            // so the next refresh can untrack it and restore its collider.
            if (!Needed && OnGround.Count == 0) return;
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.25f;
            Refresh();
        }

        private static void Refresh()
        {
            // Every entry starts unseen; when tracking is not needed, none is seen, so all of them
            // are dropped below.
            foreach (Ground ground in OnGround.Values) ground.Seen = false;
            if (Needed)
            {
                foreach (ItemBehaviour item in AliveObjects.Items())
                {
                    if (item.rootObject != null) continue;
                    Ground ground = Track(item, item.GetComponent<NetworkObject>());
                    if (ground == null) continue;
                    ground.Body = item.GetComponent<Rigidbody>();
                    ground.Seen = true;
                }
            }

            // Whatever was not seen on the ground this pass is no longer tracked.
            Scratch.Clear();
            // Removal waits for the Scratch list because a dictionary cannot change while it is
            // enumerated.
            foreach (KeyValuePair<ItemBehaviour, Ground> pair in OnGround)
            {
                if (pair.Value.Seen) continue;
                if (pair.Key != null) DimensionLook.Forget(pair.Key.gameObject);
                // A collider switched off here is handed back only if the weapon is still on the
                // ground.
                if (pair.Value.ColliderOff && pair.Value.Collider != null && pair.Key.rootObject == null) pair.Value.Collider.enabled = true;
                Scratch.Add(pair.Key);
            }
            for (int i = 0; i < Scratch.Count; i++) OnGround.Remove(Scratch[i]);
            foreach (Ground ground in OnGround.Values) Draw(ground);
        }

        public static void ApplyPatches(Harmony harmony)
        {
            // Patches are applied at most once while this static state lasts.
            if (_patched) return;
            _patched = true;
            // DeclaredOnly keeps to the methods the type itself declares, not inherited ones.
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            Patch(harmony, typeof(ItemBehaviour).GetMethod("Update", flags), "ItemBehaviour.Update", nameof(AfterItemUpdate));
            // The drop method is matched by a name prefix, and the first match found is the one
            // taken.
            MethodInfo drop = typeof(PlayerPickup).GetMethods(flags)
                .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___DropObjectObserver_", StringComparison.Ordinal));
            Patch(harmony, drop, "PlayerPickup.RpcLogic___DropObjectObserver_*", nameof(AfterDrop));
        }

        private static void Patch(Harmony harmony, MethodInfo target, string name, string postfix)
        {
            // A missing target is logged and skipped, and a failing patch is caught, so one
            // problem does not stop the other patch.
            if (target == null)
            {
                Plugin.Log.LogWarning($"Dimension items: NOT patched {name} (method not found; the game has changed)");
                return;
            }
            try
            {
                // The postfix is looked up by name on this class.
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(DimensionItems), postfix));
                Plugin.Log.LogInfo($"Dimension items: patched {name} (postfix)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Dimension items: NOT patched {name}: {e.Message}");
            }
        }

        private static void AfterItemUpdate(ItemBehaviour __instance)
        {
            // A weapon first met here, on the ground while tracking is needed, is tracked at once
            // rather than waiting for the next refresh.
            if (!OnGround.TryGetValue(__instance, out Ground ground))
            {
                if (!Needed || __instance.rootObject != null) return;
                ground = Track(__instance, __instance.GetComponent<NetworkObject>());
                if (ground == null) return;
            }
            // Freezing again on each frame costs little, since Freeze does nothing for a body that
            // is already kinematic.
            if (StashedIds.Contains(ground.ObjectId))
                Freeze(__instance.GetComponent<Rigidbody>());
            if (ground.Collider == null) return;
            // Hidden is judged against the local player's dimension, so each machine switches
            // colliders for its own player only.
            bool hidden = Hidden(ground.ObjectId, Dimensions.OfLocal);
            // A collider switched off here comes back once the weapon shows again on the ground.
            if (ground.ColliderOff && !hidden && __instance.rootObject == null)
            {
                ground.Collider.enabled = true;
                ground.ColliderOff = false;
                return;
            }
            // A collider that is already off, including one disabled by something else, is left
            // unmarked, so it is never turned back on here.
            if (!ground.Collider.enabled || !hidden) return;
            // Still flying: let it land before its collider goes.
            if (ground.Body != null && !ground.Body.isKinematic && ground.Body.velocity.sqrMagnitude > 0.01f) return;
            // A speed above 0.1 units per second counts as still flying; until Refresh has set the
            // body, there is no such wait.
            ground.Collider.enabled = false;
            ground.ColliderOff = true;
        }

        // A dropped weapon lands in the dimension of the player who dropped it.
        private static void AfterDrop(PlayerPickup __instance, GameObject obj)
        {
            try
            {
                if (obj == null || __instance == null) return;
                var nob = obj.GetComponent<NetworkObject>();
                if (nob == null) return;
                // The weapon takes the dimension of the player who dropped it, and any exception
                // is caught so it does not escape from this postfix.
                Apply(nob.ObjectId, Dimensions.Of(__instance.gameObject), "dropped by its holder");
            }
            catch (Exception)
            {
            }
        }

        // A pickup thrown through a door asks to move to the other dimension.
        public static void ThroughDoor(Rigidbody body)
        {
            if (body == null || body.GetComponent<ItemBehaviour>() == null) return;
            var nob = body.GetComponent<NetworkObject>();
            if (nob == null) return;
            // Only a request is sent, asking for the opposite of the weapon's current dimension;
            // the local sets do not change here.
            DimensionNet.RequestItem(nob.ObjectId, Dimensions.Other(Of(nob.ObjectId)));
        }

        /// <summary>
        /// Builds a one-line report: a head with counts, then each ground weapon with its
        /// dimension, position and, when tracked, its look and renderer state, then every weapon
        /// AliveObjects does not list. It ends in " all in AliveObjects" when there is none.
        /// </summary>
        public static string Describe()
        {
            var listed = new StringBuilder();
            int count = 0;
            foreach (ItemBehaviour item in UnityEngine.Object.FindObjectsOfType<ItemBehaviour>())
            {
                if (item.rootObject != null) continue;
                var nob = item.GetComponent<NetworkObject>();
                if (nob == null) continue;
                count++;
                Vector3 pos = item.transform.position;
                string state = "untracked";
                if (OnGround.ContainsKey(item))
                {
                    Drawn drawn = DimensionLook.DrawnOf(item.gameObject, out int owned);
                    int total = 0, drawing = 0;
                    foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
                    {
                        total++;
                        // A renderer counts as drawing only if it is enabled, not forced off and
                        // active in the hierarchy.
                        if (renderer.enabled && !renderer.forceRenderingOff && renderer.gameObject.activeInHierarchy)
                            drawing++;
                    }
                    string stashed = StashedIds.Contains(nob.ObjectId) ? ", stashed" : "";
                    state = $"{drawn.ToString().ToLowerInvariant()}{stashed}, {owned} renderer(s) owned, drawn now {drawing}/{total}";
                }
                string where = Of(nob.ObjectId) == Dimension.Pale ? "Pale" : "Real";
                listed.Append($" {item.name.Replace("(Clone)", "")}#{nob.ObjectId} {where} at ({pos.x:F1}, {pos.y:F1}, {pos.z:F1}) [{state}];");
            }

            var alive = new HashSet<ItemBehaviour>(AliveObjects.Items());
            var missing = new StringBuilder();
            // This pass also covers held weapons, which is why the held flag is printed.
            foreach (ItemBehaviour item in UnityEngine.Object.FindObjectsOfType<ItemBehaviour>())
            {
                if (alive.Contains(item)) continue;
                missing.Append($" {item.name.Replace("(Clone)", "")} (enabled {item.enabled}, active {item.gameObject.activeInHierarchy}, held {item.rootObject != null});");
            }

            string head = $"{count} weapon(s) on the ground, {PaleIds.Count} id(s) in the Pale, {OnGround.Count} tracked:";
            string tail = missing.Length > 0 ? " NOT in AliveObjects:" + missing : " all in AliveObjects";
            return head + listed + tail;
        }
    }
}
