using UnityEngine;
using UnityEngine.SceneManagement;

namespace PortalGun
{
    // The level's extent, so a shell that leaves the map can be ended.
    //
    // _known marks a measurement for this scene, not a usable box: a scene can have no solid
    // colliders at all, and then the caller falls back to the shell's age limit.
    internal static class LevelBox
    {
        /// <summary>
        /// The cached box belongs to this scene handle. A different active scene is measured
        /// afresh, even when its name matches.
        /// </summary>
        private static int _sceneHandle;
        private static bool _known;
        /// <summary>
        /// Nullable, so a scene with no counted colliders stays distinct from a box at the origin.
        /// </summary>
        private static Bounds? _box;

        // The map's colliders inflated by a margin: a shell is only ended once it is 2 past
        // the edge.
        //
        // Only colliders in the shells' own layers (shotMask) count. Trigger volumes are not the
        // map either.
        private const float Margin = 2f;

        public static Bounds? Get(int shotMask)
        {
            var active = SceneManager.GetActiveScene();
            if (_known && _sceneHandle == active.handle)
            {
                return _box;
            }

            // Starting from null rather than a default Bounds keeps the world origin out of the
            // union.
            Bounds? box = null;
            int count = 0;
            // Measured once per scene, so colliders added or moved later are not counted.
            // FindObjectsOfType returns only active objects.
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if (collider.isTrigger || !collider.enabled ||
                    (((1 << collider.gameObject.layer) & shotMask) == 0))
                {
                    continue;
                }
                var b = collider.bounds;
                if (box == null)
                {
                    box = b;
                }
                else
                {
                    var joined = box.Value;
                    joined.Encapsulate(b);
                    box = joined;
                }
                count++;
            }
            if (box != null)
            {
                var grown = box.Value;
                // Expand grows the total size, so 4 here means 2 on each side: a map from x 0 to
                // 100 becomes -2 to 102.
                grown.Expand(Margin * 2f);
                box = grown;
            }
            _box = box;
            _sceneHandle = active.handle;
            _known = true;

            Plugin.Log.LogInfo(box == null
                ? $"Level box for '{active.name}': no solid colliders, Shells fall back to their age limit"
                : $"Level box for '{active.name}': {count} colliders, min {box.Value.min:F0}, max {box.Value.max:F0}");
            return _box;
        }

        // True once a shell has gone off the map and is still going the wrong way.
        //
        // Heading back into the map never ends it, so a shell that starts outside is not killed at
        // birth. With gravity a shell above the map falls back down, hence the gravity veto on the
        // upward side only.
        public static bool Escaped(Bounds box, Vector3 position, Vector3 velocity, float gravity)
        {
            // A speed of exactly zero on an axis counts as not coming back.
            var min = box.min;
            var max = box.max;
            if (position.y < min.y && velocity.y <= 0f)
            {
                return true;
            }
            // With positive gravity, the top side never ends a shell.
            if (position.y > max.y && gravity <= 0f && velocity.y >= 0f)
            {
                return true;
            }
            if (position.x < min.x && velocity.x <= 0f)
            {
                return true;
            }
            if (position.x > max.x && velocity.x >= 0f)
            {
                return true;
            }
            if (position.z < min.z && velocity.z <= 0f)
            {
                return true;
            }
            if (position.z > max.z && velocity.z >= 0f)
            {
                return true;
            }
            return false;
        }
    }
}
