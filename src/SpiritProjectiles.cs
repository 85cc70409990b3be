/*
 * Gives thrown and fired projectiles, and placed traps, the dimension of whoever fired them. A
 * Harmony postfix on each listed type's Awake adds the projectile to a live list. Tick then walks
 * that list about ten times a second, drops destroyed entries and, while dimension effects are
 * needed, registers each projectile through Look. Carried applies the same Look to every
 * shooter-owned script under a held object's root. Errors are swallowed, and only the first is
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    internal static class SpiritProjectiles
    {
        // The projectile scripts whose Awake is patched, so every one of them is
        // tracked and given its shooter's dimension.
        private static readonly Type[] PatchedTypes =
        {
            typeof(PhysicsGrenade),
            typeof(HandGrenade),
            typeof(HandGrenadeTwo),
            typeof(Obus),
            typeof(ShrapnelBallistic),
            typeof(ProximityMine),
            typeof(Claymore),
        };

        private static float _nextScan;
        private static bool _warned;
        /// <summary>
        /// Every patched projectile whose Awake has run; nothing else removes entries, so Tick's
        /// pruning is what keeps the list short.
        /// </summary>
        private static readonly List<Component> Live = new List<Component>();

        private static bool IsTrap(Component projectile)
            => projectile is ProximityMine || projectile is Claymore;

        public static void Tick()
        {
            if (Time.unscaledTime < _nextScan)
            {
                return;
            }
            // Uses unscaled time, so the scan keeps its 0.1 s pace while the game's time scale is
            // slowed or paused.
            _nextScan = Time.unscaledTime + 0.1f;

            bool tinting = DimensionEffects.Needed;
            try
            {
                for (int i = Live.Count - 1; i >= 0; i--)
                {
                    Component projectile = Live[i];
                    // Unity's null test is also true for destroyed objects, so projectiles that
                    // have exploded or despawned are dropped here.
                    if (projectile == null)
                    {
                        Live.RemoveAt(i);
                        continue;
                    }

                    if (tinting)
                    {
                        // Runs on every scan, not only once, so a projectile keeps being
                        // re-registered with its shooter's current dimension and door count.
                        Look(projectile);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends this scan, so the rest of the list waits for the next tick.
                WarnOnce(e);
            }
        }

        public static void ApplyPatches(Harmony harmony)
        {
            HarmonyMethod after = new HarmonyMethod(typeof(SpiritProjectiles), nameof(AfterAwake));
            foreach (Type type in PatchedTypes)
            {
                // Only a parameterless Awake declared on the type itself qualifies; an Awake
                // inherited from a base class is not patched.
                MethodInfo awake = type.GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake == null)
                {
                    Plugin.Log.LogWarning($"Spirit projectiles: NOT patched {type.Name}.Awake (method not found; the game has changed): these are drawn in both dimensions");
                    continue;
                }
                try
                {
                    harmony.Patch(awake, postfix: after);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Spirit projectiles: NOT patched {type.Name}.Awake: {e.Message}");
                }
            }
        }

        // A projectile script's Awake runs as the projectile starts: from there it
        // is tracked.
        private static void AfterAwake(Component __instance)
        {
            if (__instance != null)
            {
                // No duplicate check is needed, because Awake runs once for each instance.
                Live.Add(__instance);
            }
        }

        // Gives every projectile script under a carried object's root the
        // dimension of its shooter.
        public static void Carried(Component carried)
        {
            if (carried == null)
            {
                return;
            }
            // Searches the whole hierarchy under the root, not only the carried component, and
            // acts only on scripts that have a shooter.
            foreach (MonoBehaviour component in carried.transform.root.GetComponentsInChildren<MonoBehaviour>())
            {
                if (component != null && TrickShotExplosions.ShooterOf(component) != null)
                {
                    Look(component);
                }
            }
        }

        public static void Look(Component projectile)
        {
            if (projectile == null)
            {
                return;
            }

            try
            {
                GameObject go = projectile.transform.root.gameObject;
                // When no dimension effects are needed, only objects already known to
                // DimensionEffects are updated.
                if (!DimensionEffects.Needed && !DimensionEffects.Knows(go))
                {
                    return;
                }
                Transform shooter = TrickShotExplosions.ShooterOf(projectile);
                if (shooter == null)
                {
                    return;
                }

                int shooterId = ModePlayers.IdOf(shooter.gameObject);
                bool own = shooterId == ModePlayers.LocalId();
                Dimension dimension = TrickShotExplosions.DimensionOf(projectile);
                bool throughDoor = TrickShotExplosions.DoorsOf(projectile) > 0;

                // Traps stay still; the other projectiles animate.
                DimensionEffects.Prepare(projectile);
                // The fourth argument is false only for mines and claymores.
                DimensionEffects.Register(go, dimension, throughDoor, !IsTrap(projectile), own);
                DimensionEffects.Push(dimension, throughDoor);
            }
            catch (Exception e)
            {
                WarnOnce(e);
            }
        }

        private static void WarnOnce(Exception e)
        {
            if (_warned)
            {
                return;
            }
            // The flag is never reset, so only the first failure of a session is logged.
            _warned = true;
            Plugin.Log.LogWarning($"Spirit projectiles: a projectile could not be given its dimension (it is drawn in both): {e}");
        }
    }
}
