using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // Runs Traversal's skin and height swap around the game's movement step.
    [HarmonyPatch(typeof(FirstPersonController), "ApplyFinalMovements")]
    internal static class ThinCapsuleMovePatch
    {
        /// <summary>
        /// The Postfix puts back, for the same player, the skin and height this Prefix swapped.
        /// </summary>
        private static void Prefix(FirstPersonController __instance)
        {
            Traversal.BeforeMove(__instance);
        }

        private static void Postfix(FirstPersonController __instance)
        {
            Traversal.AfterMove(__instance);
        }
    }
}
