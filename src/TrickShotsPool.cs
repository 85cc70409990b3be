/*
 * Restricts which weapons spawn while Trick Shots or Dimension mode is chosen, by hooking three
 * game spawn paths with Harmony. A postfix on the random weapon pick may substitute a Spirit gun
 * roll; otherwise it keeps a permitted result, rerolls up to 24 times, and then falls back to a
 * random permitted substitute. Prefixes on item spawners and weapon droppers swap their prefabs
 * for that one call, and finalizers put the originals back. Permission comes from one of two
 * name-keyed verdict caches, Trick Shots' shooting-weapon rule or Real's exclusion rule, chosen by
 * whether Dimension mode is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PortalGun;

internal static class TrickShotsPool
{
    private const int Rerolls = 24;

    public static bool On => PortalModeSettings.Current.Mode == PortalModeKind.TrickShots;

    /// <summary>Either rule makes its own pool.</summary>
    private static bool Any => On || DimensionMode.Chosen;

    /// <summary>Verdict cache for Real's pool.</summary>
    private static readonly Dictionary<string, bool> RealVerdicts = new();

    /// <summary>Real's pool: no Portal-family gun, Spirit gun, powerup or
    /// strong weapon. Verdicts are cached by name.</summary>
    private static bool AllowedInReal(GameObject prefab)
    {
        // The verdict is cached by name only, so prefabs sharing a name share one verdict.
        if (prefab == null) return false;
        if (RealVerdicts.TryGetValue(prefab.name, out bool known)) return known;
        bool family = PortalGunFamily.IsFamily(prefab.name, out _);
        bool allowed = !family && prefab.name != "PortalGun"
            && !SpiritGuns.IsName(prefab.name)
            && !Powerups.Is(prefab) && !WeaponTiers.IsStrong(prefab);
        RealVerdicts[prefab.name] = allowed;
        return allowed;
    }

    /// <summary>The pool in force: Trick Shots' unless Dimension mode is
    /// chosen, then Real's.</summary>
    private static bool Permitted(GameObject prefab)
        => !DimensionMode.Chosen ? IsAllowed(prefab) : AllowedInReal(prefab);

    /// <summary>Weapon classes that count as shooting weapons.</summary>
    private static readonly Type[] ShootingWeaponTypes =
    {
        typeof(Gun),
        typeof(Shotgun),
        typeof(Minigun),
        typeof(LargeRaycastGun),
        typeof(BeamGun),
        typeof(ChargeGun),
        typeof(BumpGun),
        typeof(DualLauncher),
    };

    /// <summary>Names barred before anything else.</summary>
    private static readonly HashSet<string> Blocked = new();

    /// <summary>
    /// IsAllowed's cache, separate from RealVerdicts.
    /// </summary>
    private static readonly Dictionary<string, bool> Verdicts = new();

    /// <summary>
    /// Each hook is applied on its own; a failure logs an error and leaves the other hooks in
    /// place.
    /// </summary>
    public static void Apply(Harmony harmony)
    {
        Patch(harmony, "Trick Shots pool (random weapons)",
            AccessTools.Method(typeof(SpawnerManager), nameof(SpawnerManager.GetRandomSpawnableWeapon)),
            postfix: nameof(RandomPostfix));
        Patch(harmony, "Trick Shots pool (item spawners)",
            AccessTools.Method(typeof(ItemSpawner), nameof(ItemSpawner.Spawn)),
            nameof(ItemSpawnerPrefix), finalizer: nameof(ItemSpawnerFinalizer));
        Patch(harmony, "Trick Shots pool (weapon droppers)",
            AccessTools.Method(typeof(WeaponDropper), nameof(WeaponDropper.Spawn)),
            nameof(DropperPrefix), finalizer: nameof(DropperFinalizer));
    }

    /// <summary>Whether the Trick Shots pool leaves this weapon out. False for
    /// anything that is not a weapon.</summary>
    public static bool Excludes(string prefabName)
    {
        // Names that are empty or missing from the weapon dictionary count as not excluded.
        if (string.IsNullOrEmpty(prefabName)
            || !SpawnerManager.NameToWeaponDict.TryGetValue(prefabName, out var prefab))
            return false;
        // Always uses the Trick Shots rule, even when Dimension mode is chosen.
        return !IsAllowed(prefab);
    }

    /// <summary>Whether a weapon may turn up in a round where Portals are the rule.</summary>
    private static bool IsAllowed(GameObject prefab)
    {
        if (prefab == null) return false;
        if (Verdicts.TryGetValue(prefab.name, out bool known)) return known;
        // Cheap name checks run first. The component search includes inactive children, and
        // CanMakeTrickShots is reached only for weapons that pass everything before it.
        bool shoots = !Blocked.Contains(prefab.name)
            && !PortalGunFamily.IsFamily(prefab.name, out _)
            && !SpiritGuns.IsName(prefab.name)
            && prefab.name != "PortalGun"
            && ShootingWeaponTypes.Any(t => prefab.GetComponentInChildren(t, true) != null)
            && TrickShotExplosions.CanMakeTrickShots(prefab);
        Verdicts[prefab.name] = shoots;
        return shoots;
    }

    /// <summary>Logs the pool once per scene.</summary>
    public static void LogOnce(string matchKey)
    {
        // A repeated key does nothing; a new scene name logs the pool again.
        if (_loggedFor == matchKey) return;
        _loggedFor = matchKey;
        var names = SpawnerManager.NameToWeaponDict.Values
            .Where(Permitted)
            .Select(p => p.name)
            .OrderBy(n => n)
            .ToList();
        Plugin.Log.LogInfo(
            $"{(DimensionMode.Chosen ? "Dimension mode: Real's" : "Trick Shots:")} weapon pool ({names.Count}): {string.Join(", ", names)}"
            + (DimensionMode.Chosen ? $"; Spirit gun chance {DimensionMode.SpiritChance:0.##}" : ""));
    }

    private static string _loggedFor;

    /// <summary>Dimension mode's rare Spirit gun draw, or null.</summary>
    private static GameObject SpiritRoll()
    {
        // Returns null unless Dimension mode is chosen; with a SpiritChance of 0.1, about one call
        // in ten passes.
        if (!DimensionMode.Chosen || UnityEngine.Random.value >= DimensionMode.SpiritChance)
            return null;
        var all = SpiritGuns.All();
        return all.Count > 0 ? all[UnityEngine.Random.Range(0, all.Count)] : null;
    }

    /// <summary>A permitted weapon picked at random.</summary>
    private static GameObject Substitute()
    {
        var pool = new List<GameObject>();
        foreach (var pair in SpawnerManager.NameToWeaponDict)
        {
            if (!Permitted(pair.Value)) continue;
            // Weapons without a weaponInfo entry count as spawnable. The result is null when
            // nothing is permitted.
            if (!SpawnerManager.weaponInfo.TryGetValue(pair.Key, out var info) || info.IsSpawnable)
                pool.Add(pair.Value);
        }
        return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
    }

    /// <summary>Guards the reroll against its own postfix.</summary>
    private static bool _rerolling;

    private static void RandomPostfix(SpawnerManager __instance, ref GameObject __result)
    {
        // The rerolls below call GetRandomSpawnableWeapon, which runs this postfix again;
        // _rerolling makes those inner calls return their raw results.
        if (!Any || _rerolling || __result == null) return;
        var spirit = SpiritRoll();
        // A Spirit roll wins even when the original result was already permitted.
        if (spirit != null) { __result = spirit; return; }
        if (Permitted(__result)) return;
        _rerolling = true;
        try
        {
            for (int i = 0; i < Rerolls; i++)
            {
                var proposal = __instance.GetRandomSpawnableWeapon();
                if (proposal != null && Permitted(proposal))
                {
                    __result = proposal;
                    return;
                }
            }
            // After 24 misses, a direct pick from the permitted pool; this is null when the pool
            // is empty.
            __result = Substitute();
        }
        finally { _rerolling = false; }
    }

    /// <summary>Swaps the spawner's item for a Spirit gun roll or a permitted
    /// substitute for the call; the finalizer restores it.</summary>
    private static void ItemSpawnerPrefix(ItemSpawner __instance, out GameObject __state)
    {
        __state = null;
        // __state stays null in every early exit, so the finalizer restores nothing. Spawners are
        // left alone while the game's randomise switch is on.
        if (!Any || RandomOn() || __instance.itemToSpawn == null) return;
        var replacement = SpiritRoll();
        if (replacement == null && Permitted(__instance.itemToSpawn)) return;
        if (replacement == null) replacement = Substitute();
        if (replacement == null) return;
        __state = __instance.itemToSpawn;
        // The swap lasts only for this Spawn call; the finalizer restores the original even if
        // Spawn throws.
        __instance.itemToSpawn = replacement;
    }

    private static void ItemSpawnerFinalizer(ItemSpawner __instance, GameObject __state)
    {
        if (__state != null) __instance.itemToSpawn = __state;
    }

    /// <summary>Same swap around a dropper. Per prefab: only the items that
    /// fail the rule are replaced.</summary>
    private static void DropperPrefix(WeaponDropper __instance, out GameObject[] __state)
    {
        __state = null;
        // Nothing changes when every item already passes.
        if (!Any || RandomOn() || __instance.itemsToSpawn == null
            || __instance.itemsToSpawn.All(Permitted)) return;
        // Each failing item gets its own substitute, and null substitutes are dropped, so the
        // array can shrink: [allowed A, barred B] becomes [A, a random permitted weapon].
        var swapped = __instance.itemsToSpawn
            .Select(p => Permitted(p) ? p : Substitute())
            .Where(p => p != null)
            .ToArray();
        // If every item was dropped, the dropper keeps its original list.
        if (swapped.Length == 0) return;
        __state = __instance.itemsToSpawn;
        __instance.itemsToSpawn = swapped;
    }

    private static void DropperFinalizer(WeaponDropper __instance, GameObject[] __state)
    {
        if (__state != null) __instance.itemsToSpawn = __state;
    }

    /// <summary>The game's own randomise switch is on.</summary>
    private static bool RandomOn()
        => SpawnerManager.Instance != null
           && SpawnerManager.Instance.sync___get_value_randomiseWeapons();

    /// <summary>
    /// A null original or a Harmony exception is logged and the hook is skipped.
    /// </summary>
    private static void Patch(Harmony harmony, string what, System.Reflection.MethodBase original, string prefix = null, string postfix = null, string finalizer = null)
    {
        try
        {
            if (original == null)
            {
                Plugin.Log.LogError($"Trick Shots: hook '{what}' not applied: the game method was not found (game update?)");
                return;
            }
            harmony.Patch(original, Hook(prefix), Hook(postfix), null, Hook(finalizer));
        }
        catch (Exception e) { Plugin.Log.LogError($"Trick Shots: hook '{what}' not applied: " + e); }
    }

    private static HarmonyMethod Hook(string name)
        => name == null ? null : new HarmonyMethod(typeof(TrickShotsPool).GetMethod(name, AccessTools.all));
}
