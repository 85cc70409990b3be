using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PortalGun
{
    /// <summary>
    /// Splits the game's shooting weapons (the mod's own left out) into strong and weak. A scoped
    /// rifle is strong but only offered on a big map, the heavy classes are strong, and any other
    /// gun is strong when its damage per second is among the top third.
    /// </summary>
    internal static class WeaponTiers
    {
        /// <summary>A play area at least this long on its longer side is a big map.</summary>
        internal const float BigMap = 70f;

        private const float StrongShare = 1f / 3f;

        private static readonly Type[] Shooting =
        {
            typeof(Gun), typeof(Shotgun), typeof(Minigun), typeof(LargeRaycastGun),
            typeof(BeamGun), typeof(ChargeGun), typeof(BumpGun), typeof(DualLauncher),
        };

        private static readonly Type[] HeavyClasses =
        {
            typeof(Minigun), typeof(LargeRaycastGun), typeof(BeamGun), typeof(ChargeGun), typeof(DualLauncher),
        };

        private sealed class Row
        {
            public GameObject Prefab;
            public string Class;
            public float Damage, Interval, PerSecond;
            public bool Scoped, Heavy, Strong;
            public string Why;
        }

        private static readonly List<Row> Rows = new List<Row>();
        private static readonly Dictionary<string, bool> ByName = new Dictionary<string, bool>();
        private static GameObject[] _madeFrom;
        private static int _madeCount = -1;

        /// <summary>The strong weapons this map offers: the big-map ones only on a big map.</summary>
        public static List<GameObject> Strong()
        {
            Rate();
            bool big = MapLongSide() >= BigMap;
            return Rows.Where(r => r.Strong && (big || !r.Scoped)).Select(r => r.Prefab).ToList();
        }

        /// <summary>Whether a weapon is of the strong tier, whatever the map.</summary>
        public static bool IsStrong(GameObject prefab)
        {
            if (prefab == null) return false;
            Rate();
            return ByName.TryGetValue(prefab.name, out bool strong) && strong;
        }

        /// <summary>The play area's longer side on the ground, from the spawn points and item
        /// spawners; 0 in a scene with neither.</summary>
        public static float MapLongSide()
        {
            Bounds? area = null;
            foreach (Component c in Object.FindObjectsOfType<SpawnPoint>().Cast<Component>().Concat(Object.FindObjectsOfType<ItemSpawner>()))
            {
                Bounds grown = area ?? new Bounds(c.transform.position, Vector3.zero);
                grown.Encapsulate(c.transform.position);
                area = grown;
            }
            return area.HasValue ? Mathf.Max(area.Value.size.x, area.Value.size.z) : 0f;
        }

        /// <summary>Every rated weapon as tab-separated rows, strongest first.</summary>
        public static string Table(out int strong, out int weak)
        {
            Rate();
            var text = new StringBuilder("weapon\tclass\tdamage\tinterval_s\tdamage_per_s\tscoped\ttier\twhy\n");
            CultureInfo ci = CultureInfo.InvariantCulture;
            strong = weak = 0;
            foreach (Row r in Rows.OrderByDescending(r => r.Strong).ThenByDescending(r => r.PerSecond))
            {
                if (r.Strong) strong++; else weak++;
                text.Append(r.Prefab.name).Append('\t').Append(r.Class).Append('\t')
                    .Append(r.Damage.ToString("0.##", ci)).Append('\t').Append(r.Interval.ToString("0.###", ci)).Append('\t')
                    .Append(r.PerSecond.ToString("0.#", ci)).Append('\t').Append(r.Scoped ? "yes" : "no").Append('\t')
                    .Append(r.Strong ? "strong" : "weak").Append('\t').Append(r.Why).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>Rates the weapon list again whenever the game's list changed.</summary>
        private static void Rate()
        {
            if (SpawnerManager.AllWeapons == null) SpawnerManager.PopulateAllWeapons();
            GameObject[] all = SpawnerManager.AllWeapons;
            if (all == null || (all == _madeFrom && all.Length == _madeCount)) return;
            _madeFrom = all;
            _madeCount = all.Length;
            Rows.Clear();
            ByName.Clear();

            foreach (GameObject prefab in all)
            {
                Weapon weapon = prefab != null ? prefab.GetComponent<Weapon>() : null;
                if (weapon == null || ByName.ContainsKey(prefab.name) || !Shooting.Any(t => t.IsInstanceOfType(weapon))) continue;
                if (PortalGunFamily.IsFamily(prefab.name, out _) || prefab.name == PortalGunFamily.LegacyName
                    || SpiritGuns.IsName(prefab.name) || Powerups.Is(prefab) || RiftFamily.IsFamily(prefab)) continue;
                float interval = Mathf.Max(weapon.timeBetweenFire, 0.02f);
                Rows.Add(new Row
                {
                    Prefab = prefab, Class = weapon.GetType().Name, Damage = weapon.damage, Interval = weapon.timeBetweenFire,
                    PerSecond = Mathf.Max(0f, weapon.damage) / interval, Scoped = weapon.ScopeAimWeapon,
                    Heavy = HeavyClasses.Any(t => t.IsInstanceOfType(weapon)),
                });
                ByName[prefab.name] = false;
            }

            // The line the top third starts at, among the plain guns' damage per second.
            List<float> plain = Rows.Where(r => !r.Scoped && !r.Heavy)
                .Select(r => r.PerSecond).OrderByDescending(v => v).ToList();
            float line = plain.Count == 0 ? float.MaxValue : plain[Mathf.Clamp(Mathf.CeilToInt(plain.Count * StrongShare) - 1, 0, plain.Count - 1)];
            foreach (Row r in Rows)
            {
                if (r.Scoped) { r.Strong = true; r.Why = "scoped: big maps only"; }
                else if (r.Heavy) { r.Strong = true; r.Why = "heavy class"; }
                else if (r.PerSecond >= line && r.PerSecond > 0f) { r.Strong = true; r.Why = "top third by damage per second"; }
                else r.Why = "below the top third by damage per second";
                ByName[r.Prefab.name] = r.Strong;
            }
            Plugin.Log.LogInfo($"Weapon tiers: {Rows.Count(r => r.Strong)} strong and {Rows.Count(r => !r.Strong)} weak of {all.Length} weapon(s)");
        }
    }
}
