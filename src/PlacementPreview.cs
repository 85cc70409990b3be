/*
 * Runs after each placement update on the owner's weapon spawner. While the preview is active, it
 * moves every part of the preview to layer 0 and records each part's former layer. Once the
 * preview is inactive, it puts those layers back.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// While the owner's placement marker is showing, every part of it is put on layer 0; once it is
    /// hidden again, the parts get their own layers back.
    /// </summary>
    [HarmonyPatch(typeof(WeaponHandSpawner), "HandlePlacement")]
    internal static class PlacementPreview
    {
        private const int WorldLayer = 0;

        /// <summary>
        /// Keyed weakly by spawner, so a destroyed spawner does not keep its record alive. Each
        /// entry maps a moved object to its former layer.
        /// </summary>
        private static readonly ConditionalWeakTable<WeaponHandSpawner, Dictionary<GameObject, int>> Moved
            = new ConditionalWeakTable<WeaponHandSpawner, Dictionary<GameObject, int>>();

        private static readonly List<Transform> Parts = new List<Transform>();

        private static void Postfix(WeaponHandSpawner __instance)
        {
            if (!__instance.IsOwner) return;
            Transform preview = GameAccess.PlacementPreview(__instance);
            if (preview == null) return;

            bool active = preview.gameObject.activeSelf;
            Moved.TryGetValue(__instance, out Dictionary<GameObject, int> restore);

            if (active)
            {
                if (restore == null)
                {
                    restore = new Dictionary<GameObject, int>();
                    Moved.Add(__instance, restore);
                }
                preview.GetComponentsInChildren(true, Parts);
                foreach (Transform part in Parts)
                {
                    GameObject go = part.gameObject;
                    // Parts already on layer 0 are skipped, including ones moved on an earlier
                    // frame, so a recorded layer is never overwritten with 0.
                    if (go.layer == WorldLayer) continue;
                    restore[go] = go.layer;
                    go.layer = WorldLayer;
                }
                Parts.Clear();
            }
            else if (restore != null)
            {
                foreach (KeyValuePair<GameObject, int> entry in restore)
                    if (entry.Key != null && entry.Key.layer == WorldLayer) entry.Key.layer = entry.Value;
                Moved.Remove(__instance);
            }
        }
    }
}
