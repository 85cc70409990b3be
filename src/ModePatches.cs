using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Connection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PortalGun;

// The game hooks of the Portal modes. Each hook checks on its own whether a mode or a setting asks for it.
internal static class ModePatches
{
    /// <summary>
    /// Hook methods are looked up among the private static members of this class.
    /// </summary>
    private const BindingFlags Hooks = BindingFlags.NonPublic | BindingFlags.Static;

    public static void Apply(Harmony harmony)
    {
        // win hooks
        Patch(harmony, "win hooks (Take results, exact death order)",
            AccessTools.Method(typeof(GameManager), "RecordPlayerDeath"), prefix: nameof(DeathPrefix), postfix: nameof(DeathPostfix));
        Patch(harmony, "no-score Take log line",
            AccessTools.Method(typeof(PauseManager), "WriteLog"), prefix: nameof(WriteLogPrefix));
        Patch(harmony, "Take spawn points",
            AccessTools.Method(typeof(PlayerManager), "SpawnPlayer", new[] { typeof(int), typeof(int), typeof(Vector3), typeof(Quaternion) }), postfix: nameof(SpawnPlayerPostfix));
        Patch(harmony, "void rescue (Killz triggers)",
            AccessTools.Method(typeof(FirstPersonController), "OnTriggerEnter"), prefix: nameof(VoidPrefix), finalizer: nameof(VoidFinalizer));
        Patch(harmony, "Freeze",
            AccessTools.Method(typeof(FirstPersonController), "HandleMovementInput"), postfix: nameof(WalkingPostfix));
        Patch(harmony, "Territory ground rule",
            AccessTools.Method(typeof(FirstPersonController), "OnControllerColliderHit"), postfix: nameof(ControllerHitPostfix));
        // map weapon spawners wait while a mode holds its weapons back
        Patch(harmony, "Hold back map weapons",
            AccessTools.Method(typeof(Spawner), "Update"), prefix: nameof(SpawnerUpdatePrefix));
        // Weapon Swap and the random pool would still hand out Portal Guns; with a mode on they do not
        Patch(harmony, "no Portal Guns from Weapon Swap (item spawners)",
            AccessTools.Method(typeof(ItemSpawner), "Spawn"), prefix: nameof(SwapPrefix), finalizer: nameof(SwapFinalizer));
        Patch(harmony, "no Portal Guns from Weapon Swap (weapon droppers)",
            AccessTools.Method(typeof(WeaponDropper), "Spawn"), prefix: nameof(SwapPrefix), finalizer: nameof(SwapFinalizer));
        Patch(harmony, "no Portal Guns from the random pool",
            AccessTools.Method(typeof(SpawnerManager), "GetRandomSpawnableWeapon"), postfix: nameof(RandomWeaponPostfix));
        // Taunts: the server side of the taunt RPC, found by its name
        Patch(harmony, "Taunts (Forced taunt interval)",
            FindTauntServerLogic(), postfix: nameof(TauntPostfix));
        // No damage: the health number shows full health
        Patch(harmony, "No damage HUD number",
            AccessTools.Method(typeof(HealthTween), "Update"), postfix: nameof(HealthTextPostfix));
    }

    /// <summary>
    /// The RPC method is matched by name prefix; when none matches, null comes back and Patch logs
    /// the hook as not applied.
    /// </summary>
    internal static MethodInfo FindTauntServerLogic()
    {
        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(FirstPersonController)))
            if (method.Name.StartsWith("RpcLogic___AboubiPlayServer", StringComparison.Ordinal)) return method;
        return null;
    }

    private static void TauntPostfix(FirstPersonController __instance)
    {
        // Only the server counts taunts.
        if (!ModeNet.IsServer || __instance == null) return;
        HideAndSeekMode.OnTaunt(ModePlayers.IdOf(__instance.gameObject));
    }

    /// Applies one hook; a failure (a game method that moved or changed between game builds) is
    /// logged and does not stop the others.
    private static void Patch(Harmony harmony, string what, MethodBase original, string prefix = null, string postfix = null, string finalizer = null)
    {
        try
        {
            if (original == null)
            {
                Plugin.Log.LogError($"Portal modes: hook '{what}' not applied: the game method was not found (game update?)");
                return;
            }
            // No transpiler is used.
            harmony.Patch(original, Hook(prefix), Hook(postfix), null, Hook(finalizer));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Portal modes: hook '{what}' not applied: {e}");
        }
    }

    /// A hook method of this class, by its name.
    private static HarmonyMethod Hook(string name) => name == null ? null : new HarmonyMethod(typeof(ModePatches).GetMethod(name, Hooks));

    // win hooks
    private static void DeathPrefix(GameManager __instance, int playerId, uint spawnGeneration, out bool __state)
    {
        // The check runs before the game records the death, and its result reaches the postfix
        // through __state.
        __state = PortalModes.Active != null && TakeResult.IsRealDeath(__instance, playerId, spawnGeneration);
    }

    private static void DeathPostfix(GameManager __instance, int playerId, bool __state)
    {
        if (PortalModes.Active == null) return;
        try { TakeResult.AfterDeathRecorded(__instance, playerId, __state); }
        catch (Exception e) { Plugin.Log.LogError("Portal modes: death hook failed: " + e); }
    }

    private static void WriteLogPrefix(ref string text) => TakeResult.RewordLog(ref text);

    private static void SpawnPlayerPostfix(ClientInstance ___ClientScript, Vector3 position, Quaternion rotation)
    {
        if (___ClientScript == null) return;
        PortalModes.OnPlayerSpawned(___ClientScript.PlayerId, position, rotation);
    }

    private static void VoidPrefix(FirstPersonController __instance, Collider col, out bool __state)
    {
        __state = false;
        // Only triggers tagged "Killz" are handled, and only with void rescue on.
        if (!ModeClient.State.VoidRescue || col == null || !col.CompareTag("Killz")) return;
        if (!GameAccess.RoundHasStarted(__instance) || !ModeClient.RescueFromVoid(__instance)) return;
        GameAccess.RoundHasStarted(__instance) = false; // the base trigger only acts on a live round
        __state = true;
    }

    /// <summary>
    /// A finalizer runs even when the original throws, so a flag cleared by the prefix is always
    /// restored.
    /// </summary>
    private static void VoidFinalizer(FirstPersonController __instance, bool __state)
    {
        if (__state) GameAccess.RoundHasStarted(__instance) = true;
    }

    private static void WalkingPostfix(FirstPersonController __instance) => ModeClient.CancelWalking(__instance);

    private static void ControllerHitPostfix(FirstPersonController __instance, ControllerColliderHit collision)
        => TerritoryClient.OnControllerHit(__instance, collision);

    private static void SpawnerUpdatePrefix(ref float ___CountdownTimer)
    {
        // A timer above zero is left to run down; the prefix only acts once it reaches zero.
        if (!ModeWeapons.HoldMapWeapons || ___CountdownTimer > 0f) return;
        // keep the spawner waiting, 50 ms at a time
        ___CountdownTimer = 0.05f;
    }

    /// <summary>
    /// The swaps table is replaced only for the length of this call, and the finalizer puts the
    /// original back even if Spawn throws.
    /// </summary>
    private static void SwapPrefix(out Dictionary<string, string> __state)
    {
        __state = null;
        if (!PortalModeSettings.ModeOn) return;
        SpawnerManager manager = SpawnerManager.Instance;
        if (manager == null || manager.Swaps == null) return;
        Dictionary<string, string> without = WithoutPortalGuns(manager.Swaps);
        // The same reference means nothing was removed, so the table is left as it is and __state
        // stays null.
        if (without == manager.Swaps) return;
        __state = manager.Swaps;
        manager.Swaps = without;
    }

    private static void SwapFinalizer(Dictionary<string, string> __state)
    {
        if (__state != null && SpawnerManager.Instance != null) SpawnerManager.Instance.Swaps = __state;
    }

    /// A copy of the swaps table without the swaps that hand out a Portal Gun, and, with Trick Shots
    /// on, without the weapons it excludes. The copy is kept for the same table and Trick Shots
    /// setting, a second swap reuses it.
    private static Dictionary<string, string> _swapsSeen;
    private static Dictionary<string, string> _swapsWithoutPortalGuns;
    private static bool _swapsForTrickShots;

    private static Dictionary<string, string> WithoutPortalGuns(Dictionary<string, string> swaps)
    {
        bool trickShots = TrickShotsPool.On;
        // The cached copy is keyed by the table reference and the Trick Shots setting.
        if (ReferenceEquals(swaps, _swapsSeen) && _swapsWithoutPortalGuns != null && _swapsForTrickShots == trickShots)
            return _swapsWithoutPortalGuns;
        // The copy is made only at the first removal, so removals never touch the dictionary being
        // enumerated, and a table with nothing to remove comes back as the same reference.
        Dictionary<string, string> without = swaps;
        foreach (KeyValuePair<string, string> swap in swaps)
        {
            if (IsPortalGunName(swap.Value) || (trickShots && TrickShotsPool.Excludes(swap.Value)))
            {
                if (ReferenceEquals(without, swaps)) without = new Dictionary<string, string>(swaps);
                without.Remove(swap.Key);
            }
        }
        _swapsSeen = swaps;
        _swapsWithoutPortalGuns = without;
        _swapsForTrickShots = trickShots;
        return without;
    }

    private static bool IsPortalGunName(string prefabName) =>
        prefabName != null && (prefabName == "PortalGun" || PortalGunFamily.IsFamily(prefabName, out _));

    /// With a mode on the random pool hands out no Portal Gun.
    private static void RandomWeaponPostfix(ref GameObject __result)
    {
        // Null is returned when the pick is filtered out.
        if (__result != null && PortalModeSettings.ModeOn && IsPortalGunName(__result.name)) __result = null;
        // spirit guns only come from the pool once DimensionMode has chosen
        if (__result != null && SpiritGuns.IsName(__result.name) && !DimensionMode.Chosen)
            __result = null;
    }

    private static void HealthTextPostfix(HealthTween __instance, TMP_Text ___text)
    {
        if (!ModeClient.State.NoDamage || ___text == null) return;
        // Only health above 500000 is overwritten; lower values keep the game's text.
        if (__instance.health <= 500000f) return;
        // As a postfix this runs after the game's Update has written the text, so this value is
        // the one shown.
        ___text.text = "100"; // the no-damage health value shows as full health
    }
}
