using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // The values every one of the mod's shells uses: read from the Blister's
    // prefab when first asked, with speed and gravity editable in the config file.
    internal static class PortalShellTuning
    {
        public const string BlisterPrefab = "DF_Blister";

        // Its _projectile shell: PredictedProjectile's MOVE_RATE (40) and gravity (16).
        private const float BlisterSpeed = 40f;
        private const float BlisterGravity = 16f;

        // DualLauncher.timeBetweenFire: the Blister fires every fourth of a second
        private const float BlisterFireInterval = 0.25f;

        private static ConfigEntry<float> _speed;
        private static ConfigEntry<float> _gravity;

        /// <summary>
        /// Before Init this is the Blister's constant. After Init it is the config value held to
        /// 1-400, so a zero or negative entry can't stop a shell.
        /// </summary>
        public static float Speed =>
            _speed == null ? BlisterSpeed : Mathf.Clamp(_speed.Value, 1f, 400f);

        /// <summary>
        /// Held to 0-200, where 0 means a shell never falls.
        /// </summary>
        public static float Gravity =>
            _gravity == null ? BlisterGravity : Mathf.Clamp(_gravity.Value, 0f, 200f);

        // The Blister's, read from the prefab when first asked (and never changed
        // after); a miss keeps the 1.4.9f interval
        public static float FireInterval
        {
            get
            {
                // Only the first call looks up the prefab; later calls return the stored value.
                ReadBlister();
                return _fireInterval;
            }
        }

        public static void Init(ConfigFile config)
        {
            _speed = config.Bind("Portal Shell", "ShellSpeed", BlisterSpeed,
                "Speed of a Portal Shell when it leaves a Portal Launcher or Portal Pistol, in metres per" +
                " second. The default is the Blister's; the log prints the Blister's actual value at startup.");
            _gravity = config.Bind("Portal Shell", "ShellGravity", BlisterGravity,
                "How quickly a Portal Shell's fall speeds up, in metres per second each second. The default" +
                " is the Blister's.");
        }

        // DualLauncher keeps the shell in its private _projectile field: the Blister's
        // PredictedProjectile, with MOVE_RATE, the useGravity flag and its own gravity
        // - a physics round flies with the launcher's launchForce instead of MOVE_RATE
        private static void ReadBlister()
        {
            if (_blisterRead)
            {
                return;
            }
            // This is set before the try, so a missing prefab or a thrown read is tried only once,
            // and FireInterval keeps what it had.
            _blisterRead = true;

            try
            {
                GameObject prefab = Resources.Load<GameObject>("RandomWeapons/" + BlisterPrefab);
                DualLauncher launcher = prefab != null ? prefab.GetComponent<DualLauncher>() : null;
                if (launcher == null)
                {
                    Plugin.Log.LogWarning(
                        $"Blister prefab '{BlisterPrefab}' not found; Portal Shells use the 1.4.9f" +
                        $" values (speed {BlisterSpeed}, gravity {BlisterGravity}," +
                        $" fire interval {BlisterFireInterval} s)");
                    return;
                }
                // A zero or negative interval is ignored, which keeps 0.25 s.
                if (launcher.timeBetweenFire > 0.01f)
                {
                    _fireInterval = launcher.timeBetweenFire;
                }
                ItemBehaviour item = prefab.GetComponent<ItemBehaviour>();
                string name = item != null ? item.weaponName : "?";

                // The field is private, so it is read by reflection. A missing field or another
                // type gives null here rather than an exception.
                PredictedProjectile shell = AccessTools.Field(typeof(DualLauncher), "_projectile")
                    ?.GetValue(launcher) as PredictedProjectile;
                if (shell == null)
                {
                    Plugin.Log.LogInfo(
                        $"Blister ('{name}', prefab {BlisterPrefab}): fire interval {_fireInterval:F2} s;" +
                        " its projectile could not be read");
                    return;
                }

                bool physics = Read(shell, "usePhysics", false);
                // A physics round's speed is the launcher's launchForce, any other round's is the
                // shell's MOVE_RATE. Either falls back to 40 if unread.
                float speed = physics ? Read(launcher, "launchForce", BlisterSpeed) : Read(shell, "MOVE_RATE", BlisterSpeed);
                // Gravity counts only when useGravity is set; otherwise the shell is logged with
                // 0.
                float gravity = Read(shell, "useGravity", true) ? Read(shell, "gravity", BlisterGravity) : 0f;

                // The speed and gravity read here only go to the log, next to the config values
                // the shells use.
                Plugin.Log.LogInfo(
                    $"Blister ('{name}', prefab {BlisterPrefab}): fire interval {_fireInterval:F2} s," +
                    $" projectile speed {speed:F1} m/s, gravity {gravity:F1} m/s2." +
                    $" Portal Shells use ShellSpeed {Speed:F1}, ShellGravity {Gravity:F1}");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Could not read the Blister's values, using the 1.4.9f ones: {e.Message}");
            }
        }

        /// <summary>
        /// This starts equal to BlisterFireInterval. It stays there if the prefab is missing or
        /// unread, or gives 0.01 s or less.
        /// </summary>
        private static float _fireInterval = BlisterFireInterval;
        private static bool _blisterRead;

        private static T Read<T>(object instance, string field, T fallback)
        {
            // instance must not be null. A missing field, or a value of another type (a double
            // where float is asked), returns fallback.
            object value = AccessTools.Field(instance.GetType(), field)?.GetValue(instance);
            return value is T typed ? typed : fallback;
        }
    }
}
