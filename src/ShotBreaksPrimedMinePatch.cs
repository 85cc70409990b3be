using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // A shot that hits the environment and lands on a primed mine (or anything
    // under one) counts as a hit on that mine.
    [HarmonyPatch(typeof(Weapon), "TriggerEnvironment")]
    internal static class ShotBreaksPrimedMinePatch
    {
        private static void Postfix(GameObject obj)
        {
            // Hits that report no object are ignored.
            if (obj == null) return;
            // Searches the hit object and its parents, so a hit on any child of a mine counts.
            PrimedMineMarker marker = obj.GetComponentInParent<PrimedMineMarker>();
            if (marker != null) PrimedMines.ShotHit(marker);
        }
    }
}
