using FishNet.Component.Transforming;
using FishNet.Managing.Client;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // After the game fills its weapon lists, the Portal Gun family is added to them.
    [HarmonyPatch(typeof(SpawnerManager), "PopulateAllWeapons")]
    internal static class PopulateAllWeaponsPatch
    {
        private static void Postfix()
        {
            // Runs after the game's own fill, so its lists already exist.
            PortalGunFamily.AddToWeaponLists();
        }
    }

    // No aiming while you hold the Portal Gun: after the game's own player controller update, the aim and the
    // scope aim are turned off for your own player whenever one of your Portal Guns was held this frame or the last.
    [HarmonyPatch(typeof(FirstPersonController), "Update")]
    internal static class NoAimWithPortalGunPatch
    {
        private static void Postfix(FirstPersonController __instance)
        {
            // Other players' controllers also run Update here; only your own is changed.
            if (!__instance.IsOwner) return;
            // A one-frame allowance, so a hold recorded after this Update still counts. Held at
            // frame 100, aim is blocked in frames 100 and 101.
            if (Time.frameCount - PortalGunWeapon.LocalHeldFrame > 1) return;
            __instance.isAiming = false;
            __instance.isScopeAiming = false;
        }
    }

    // A player's network transform teleports instead of sliding when its position jumps further than the
    // threshold, as it does through a portal; set once when the client starts, unless teleporting is already on.
    [HarmonyPatch(typeof(FirstPersonController), "OnStartClient")]
    internal static class SnapOnTraversalPatch
    {
        private const float TeleportThreshold = 1.5f;

        private static void Postfix(FirstPersonController __instance)
        {
            NetworkTransform networkTransform = __instance.GetComponent<NetworkTransform>();
            if (networkTransform == null) return;
            // If teleporting is already on, the game's own threshold is left as it is.
            if (!GameAccess.NtEnableTeleport(networkTransform))
            {
                GameAccess.NtEnableTeleport(networkTransform) = true;
                GameAccess.NtTeleportThreshold(networkTransform) = TeleportThreshold;
            }
        }
    }

    // Around the game's save loading: remembers whether the alternative portal preset was the selected one,
    // then makes sure the preset exists afterwards.
    [HarmonyPatch(typeof(SaveLoadSystem), "Load")]
    internal static class EnsureAltPortalPresetPatch
    {
        private static void Prefix(out bool __state)
        {
            // Read before Load can change the selection; Harmony hands __state to the Postfix.
            __state = AltPortalPreset.IsSelectedInMap();
        }

        private static void Postfix(bool __state)
        {
            AltPortalPreset.EnsureExists(__state);
        }
    }
}
