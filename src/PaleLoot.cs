using System.Collections.Generic;
using BepInEx.Configuration;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // In matches this machine hosts, the Pale has its own weapons: every
    // floor spawn point of the scene gets a strong weapon (now and then a
    // Spirit gun or a powerup instead), spawned over the network and marked
    // as the Pale's. Once it is taken, the point waits the spawner's own
    // respawn time and then puts a new one there.
    internal static class PaleLoot
    {
        private static ConfigEntry<bool> _enabled;
        private static bool _started;
        /// <summary>
        /// Next pass time; also pulled to 0.1 s after a spawn, so a map with 10 empty points fills
        /// in about 1 s instead of 5 s.
        /// </summary>
        private static float _next; // the host goes over the points twice a second
        private static bool _emptyLogged; // said once, when there is no strong weapon to spawn

        private sealed class Point
        {
            public ItemSpawner Spawner;
            public ItemBehaviour Item; // the weapon lying here now
            public float RespawnAt; // 0 while something is, otherwise the time the next one is
        }

        private static readonly List<Point> Points = new List<Point>();

        /// <summary>
        /// Reads the spawner's own private respawn time by field name; Keep floors it at 0.5 s.
        /// </summary>
        private static readonly AccessTools.FieldRef<Spawner, float> RespawnSeconds =
            AccessTools.FieldRefAccess<Spawner, float>("weaponRespawnTimeInSeconds");

        public static void Init(ConfigFile config)
        {
            _enabled = config.Bind<bool>("Dimensions", "PaleLoot", true,
                "In matches you host, the Pale has its own strong weapons at the map's floor spawn points.");
        }

        public static void Clear()
        {
            Points.Clear();
            _started = false;
            _emptyLogged = false;
        }

        public static void Tick()
        {
            // Host only. _enabled is null until Init, so a Tick before Init does nothing.
            if (!ModeNet.IsServer || _enabled == null || !_enabled.Value) return;
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            if (!_started)
            {
                bool match = DimensionOf.CanDiffer;
                bool doorGun = Dimensions.Possible && GameAccess.LocalPlayer() != null; // a Door Gun can turn up in this Take
                if (!match && !doorGun) return; // the Pale comes up only then
                Start(match ? "the Pale can be reached" : "a Door Gun can turn up in this Take");
            }
            // Points is filled once, in Start; Clear() empties it and resets _started, so the next
            // Tick scans the scene again.
            foreach (Point point in Points)
            {
                if (Keep(point))
                {
                    _next = Time.time + 0.1f; // only one is put there per tick
                    return;
                }
            }
        }

        // Debug command: put the Pale's weapons at the points now, for when
        // the Pale is checked without waiting for the match's own timing.
        public static string Force()
        {
            if (!ModeNet.IsServer) return "error: only the host makes the Pale's loot";
            if (!_started) Start("debug command");
            // Keep still honours running respawn timers here, so a waiting point stays empty.
            foreach (Point point in Points) Keep(point);
            int lying = 0;
            foreach (Point point in Points)
                if (point.Item != null && !point.Item.isTaken) lying++;
            int withGun = 0; foreach (Point point in Points)
                if (point.Item != null && !point.Item.isTaken && SpiritGuns.IsName(point.Item.name)) withGun++;
            int powers = 0;
            foreach (Point point in Points)
                if (point.Item != null && !point.Item.isTaken && Powerups.Is(point.Item.gameObject)) powers++;
            return "ok " + Points.Count + " spawn point(s), " + lying + " with a Pale weapon lying on it ("
                + withGun + " of them a Spirit gun, " + powers + " a powerup); "
                + WeaponTiers.Strong().Count + " strong weapon(s), " + SpiritGuns.All().Count
                + " Spirit gun(s) and " + Powerups.All().Count + " powerup(s) to pick from, "
                + "Spirit gun share " + SpiritGuns.Share.ToString("0.##")
                + ", powerup share " + Powerups.Share.ToString("0.##");
        }

        private static void Start(string why)
        {
            _started = true;
            // Only active spawners are found, so a spawner that is inactive at this moment never
            // gets a point until Start runs again.
            Points.Clear();
            foreach (ItemSpawner spawner in Object.FindObjectsOfType<ItemSpawner>())
                Points.Add(new Point { Spawner = spawner });
            float side = WeaponTiers.MapLongSide();
            Plugin.Log.LogInfo("Pale loot: started (" + why + "), " + Points.Count
                + " floor spawn point(s) in this scene; the play area is " + side.ToString("F0")
                + " m on its longer side, "
                + (side >= WeaponTiers.BigMap ? "a big map" : "not a big map: no big-map weapons"));
        }

        // True when a strong weapon is lying here now (after this call).
        private static bool Keep(Point point)
        {
            // A destroyed spawner compares equal to null, so its point stays empty for good.
            if (point.Spawner == null) return false;
            if (point.Item != null && !point.Item.isTaken) return false; // it is still lying there
            // A taken weapon starts the timer; a running timer is waited out. With no item and no
            // timer (a new point, or the last spawn gave nothing) it spawns at once, so a failed
            // spawn is tried again every pass.
            if (point.Item != null || point.RespawnAt > 0f)
            {
                if (point.RespawnAt <= 0f)
                    point.RespawnAt = Time.time + Mathf.Max(0.5f, RespawnSeconds(point.Spawner));
                point.Item = null; // it was taken, or the point is waiting
                if (Time.time < point.RespawnAt) return false;
            }
            point.RespawnAt = 0f;
            point.Item = Spawn(point.Spawner);
            return point.Item != null;
        }

        private static ItemBehaviour Spawn(ItemSpawner spawner)
        {
            List<GameObject> strong = WeaponTiers.Strong();
            if (strong.Count == 0)
            {
                if (!_emptyLogged)
                {
                    _emptyLogged = true;
                    Plugin.Log.LogInfo("Pale loot: no strong weapon to spawn (the game's "
                        + "weapon list is not loaded yet, or none is strong)");
                }
                return null;
            }
            NetworkManager manager = ModeNet.Manager();
            if (manager == null || !manager.IsServer) return null;
            // Each later roll overrides the one before. With a Spirit gun share of 0.2 and a
            // powerup share of 0.1: powerup 10%, Spirit gun 0.9 * 0.2 = 18%, strong weapon 72%.
            GameObject prefab = strong[Random.Range(0, strong.Count)];
            List<GameObject> guns = SpiritGuns.All();
            if (guns.Count > 0 && Random.value < SpiritGuns.Share)
                prefab = guns[Random.Range(0, guns.Count)];
            List<GameObject> powers = Powerups.All();
            if (powers.Count > 0 && Random.value < Powerups.Share)
                prefab = powers[Random.Range(0, powers.Count)];
            try
            {
                Transform t = spawner.transform;
                // Parented to the spawner, half a metre along its up axis, facing its right axis.
                GameObject instance = Object.Instantiate(prefab,
                    t.position + t.up * 0.5f, Quaternion.LookRotation(t.right), t);
                // FishNet assigns the ObjectId on spawn, so the Pale marking below has to come
                // after this call.
                manager.ServerManager.Spawn(instance);
                // Marked as the Pale's as soon as it exists on the network.
                NetworkObject netObject = instance.GetComponent<NetworkObject>();
                if (netObject != null) DimensionNet.HostSetItem(netObject.ObjectId, Dimension.Pale);
                Plugin.Log.LogInfo("Pale loot: " + prefab.name + " at spawn point '"
                    + spawner.name + "' " + t.position.ToString("F1")
                    + " (weapon " + (netObject != null ? netObject.ObjectId : -1) + ")");
                return instance.GetComponent<ItemBehaviour>();
            }
            catch (System.Exception e)
            {
                // Logged on every failed attempt; Keep tries the point again on the next pass.
                Plugin.Log.LogError("Pale loot: could not spawn " + prefab.name + ": " + e);
                return null;
            }
        }

    }
}
