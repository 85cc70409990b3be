/*
 * Gives the mod typed access to private fields of game and FishNet types, and answers two
 * questions from the game's singletons: is this an exploration map, and who is the local player.
 * Every field ref is built in a static initializer from the field's name as a string, so all of
 * them are resolved together the first time any member of this class is used. Instance refs take
 * the object and hand back a ref to its field, so callers can read or assign through the same
 * call. LocalPlayer is also what the drain sound uses to find where to mount its audio source.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // The game's private fields, looked up by name through Harmony's AccessTools.
    internal static class GameAccess
    {
        /// <summary>
        /// A static-field ref takes no instance; each call reads the menu class's weaponRows field
        /// as it stands at that moment.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<WeaponRow>> WeaponRowsRef
            = AccessTools.StaticFieldRefAccess<List<WeaponRow>>(
                AccessTools.Field(typeof(WeaponRandomizationMenu), "weaponRows"));

        /// <summary>
        /// Hands back the menu's own list object, not a copy, so adding or removing entries changes
        /// the game's rows.
        /// </summary>
        public static List<WeaponRow> WeaponRows()
        {
            return WeaponRowsRef();
        }

        /// <summary>
        /// True when any of three game singletons reports an exploration or test map. Each
        /// singleton is null-checked first, so with none of them alive the answer is false.
        /// </summary>
        public static bool InExplorationMap()
        {
            // Each check returns as soon as it finds true, so the order of the three checks does
            // not change the result.
            if (SteamLobby.Instance != null && SteamLobby.Instance.isInExplorationMap)
            {
                return true;
            }
            if (SceneMotor.Instance != null && SceneMotor.Instance.testMap)
            {
                return true;
            }
            return MapsManager.Instance != null && MapsManager.Instance.inExplorationMap;
        }

        // The local player's controller, or null while there is none or it is inactive.
        public static FirstPersonController LocalPlayer()
        {
            var settings = Settings.Instance;
            // Unity's == null on a destroyed Settings object also counts as null here.
            var fpc = settings != null ? settings.localPlayer : null;
            // A controller that exists but is disabled or inactive also yields null, so callers
            // skip their work instead of touching a player that is not live.
            return fpc == null || !fpc.isActiveAndEnabled ? null : fpc;
        }

        // FirstPersonController's view directions.
        public static readonly AccessTools.FieldRef<FirstPersonController, Vector3> DirForward =
            AccessTools.FieldRefAccess<FirstPersonController, Vector3>("dirForward");
        public static readonly AccessTools.FieldRef<FirstPersonController, Vector3> DirRight =
            AccessTools.FieldRefAccess<FirstPersonController, Vector3>("dirRight");

        // Vertical look limits.
        public static readonly AccessTools.FieldRef<FirstPersonController, float> UpperLookLimit =
            AccessTools.FieldRefAccess<FirstPersonController, float>("upperLookLimit");
        public static readonly AccessTools.FieldRef<FirstPersonController, float> LowerLookLimit =
            AccessTools.FieldRefAccess<FirstPersonController, float>("lowerLookLimit");

        /// <summary>
        /// Assigning through a ref writes into that controller's field: `GameAccess.BFactor(fpc) =
        /// 0f` sets the value the game itself will read next.
        /// </summary>
        public static readonly AccessTools.FieldRef<FirstPersonController, Vector3> BForceFinal =
            AccessTools.FieldRefAccess<FirstPersonController, Vector3>("bforcefinal");
        public static readonly AccessTools.FieldRef<FirstPersonController, Vector3> BDirection =
            AccessTools.FieldRefAccess<FirstPersonController, Vector3>("bdirection");
        public static readonly AccessTools.FieldRef<FirstPersonController, float> BFactor =
            AccessTools.FieldRefAccess<FirstPersonController, float>("bfactor");
        public static readonly AccessTools.FieldRef<FirstPersonController, bool> CanJump =
            AccessTools.FieldRefAccess<FirstPersonController, bool>("canJump");
        public static readonly AccessTools.FieldRef<FirstPersonController, float> FallDistance =
            AccessTools.FieldRefAccess<FirstPersonController, float>("fallDistance");
        public static readonly AccessTools.FieldRef<FirstPersonController, bool> RoundHasStarted =
            AccessTools.FieldRefAccess<FirstPersonController, bool>("roundHasStarted");

        // CustomAddForce's impact vector (launchers and jump pads).
        public static readonly AccessTools.FieldRef<CustomAddForce, Vector3> Impact =
            AccessTools.FieldRefAccess<CustomAddForce, Vector3>("impact");

        // WeaponHandSpawner's placement fields.
        public static readonly AccessTools.FieldRef<WeaponHandSpawner, LayerMask> LandLayer =
            AccessTools.FieldRefAccess<WeaponHandSpawner, LayerMask>("landLayer");
        /// <summary>
        /// Only the field lookup is typed here; whether the preview Transform is set at any moment
        /// is up to the spawner.
        /// </summary>
        public static readonly AccessTools.FieldRef<WeaponHandSpawner, Transform> PlacementPreview =
            AccessTools.FieldRefAccess<WeaponHandSpawner, Transform>("previewObject");
        public static readonly AccessTools.FieldRef<WeaponHandSpawner, float> PlacementReach =
            AccessTools.FieldRefAccess<WeaponHandSpawner, float>("maxInteractionDistance");
        public static readonly AccessTools.FieldRef<WeaponHandSpawner, GameObject> SpawnedObject =
            AccessTools.FieldRefAccess<WeaponHandSpawner, GameObject>("objToSpawn");

        // The player's cameras.
        public static readonly AccessTools.FieldRef<PlayerSetup, Camera[]> PlayerCameras =
            AccessTools.FieldRefAccess<PlayerSetup, Camera[]>("cameras");

        // The weapon the player is holding.
        public static readonly AccessTools.FieldRef<PlayerPickup, Weapon> WeaponInHand =
            AccessTools.FieldRefAccess<PlayerPickup, Weapon>("weaponInHand");

        // WeaponRemapper's preset list and the UI parent its presets sit under.
        public static readonly AccessTools.FieldRef<WeaponRemapper, List<WeaponRemapPreset>> WeaponRemaps =
            AccessTools.FieldRefAccess<WeaponRemapper, List<WeaponRemapPreset>>("_weaponRemaps");
        public static readonly AccessTools.FieldRef<WeaponRemapper, RectTransform> PresetParent =
            AccessTools.FieldRefAccess<WeaponRemapper, RectTransform>("presetParent");

        // FishNet NetworkTransform's teleport and authority settings.
        public static readonly AccessTools.FieldRef<FishNet.Component.Transforming.NetworkTransform, bool> NtEnableTeleport =
            AccessTools.FieldRefAccess<FishNet.Component.Transforming.NetworkTransform, bool>("_enableTeleport");
        /// <summary>
        /// The NetworkTransform type is written out in full so the file needs no FishNet using
        /// directive.
        /// </summary>
        public static readonly AccessTools.FieldRef<FishNet.Component.Transforming.NetworkTransform, float> NtTeleportThreshold =
            AccessTools.FieldRefAccess<FishNet.Component.Transforming.NetworkTransform, float>("_teleportThreshold");
        /// <summary>
        /// Used like the others: pass the NetworkTransform instance, then read or assign the bool
        /// it returns by ref.
        /// </summary>
        public static readonly AccessTools.FieldRef<FishNet.Component.Transforming.NetworkTransform, bool> NtClientAuthoritative =
            AccessTools.FieldRefAccess<FishNet.Component.Transforming.NetworkTransform, bool>("_clientAuthoritative");
    }
}
