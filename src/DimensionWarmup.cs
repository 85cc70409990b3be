using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PortalGun
{
    /// <summary>Have the dimension materials and the Door view camera made before the
    /// first Door opens, one step a frame once the local player's camera is there, so
    /// the first Door does not pay for making them. Starts over with each scene.</summary>
    internal static class DimensionWarmup
    {
        /// <summary>
        /// Counts scene starts; _warmed equal to _take means this scene is done.
        /// </summary>
        static int _take;
        static int _scene = -1;
        static int _warmed = -1;
        static int _step;
        static bool _warned;

        public static void NewTake()
        {
            _take++;
            _step = 0;
        }

        public static void Tick()
        {
            int scene = SceneManager.GetActiveScene().handle;
            // A new scene handle starts the steps over.
            if (scene != _scene) { _scene = scene; NewTake(); }
            if (_warmed == _take || !Dimensions.Possible) return;
            var player = GameAccess.LocalPlayer();
            var cam = player != null ? player.playerCamera : null;
            // No camera yet: retried on the next tick.
            if (cam == null) return;
            try
            {
                var watch = Stopwatch.StartNew();
                // One step per frame spreads the cost over frames.
                int step = _step++;
                string about;
                switch (step)
                {
                    case 0: DimensionLook.Warm(); PaleLook.Warm(); var spiritMaterial = SpiritBullets.MaterialOrNull(); if (spiritMaterial != null) spiritMaterial.SetPass(0); about = "the dimension materials"; break;
                    case 1: PortalRendering.Warm(cam); about = "the Door view camera and one small view of the Pale"; break;
                    default: _warmed = _take; return;
                }
                watch.Stop();
                Plugin.Log.LogInfo($"Dimension warm-up: {about} ready in {watch.Elapsed.TotalMilliseconds:F1} ms (Take {_take} on this peer)");
            }
            catch (System.Exception e)
            {
                // Marked done on failure so it is not retried every frame; the Pale is then made
                // at the first Door.
                _warmed = _take;
                if (!_warned) { _warned = true; Plugin.Log.LogWarning($"Dimension warm-up: could not get the Pale ready ahead of the first Door (it is made then, as before): {e}"); }
            }
        }
    }
}
