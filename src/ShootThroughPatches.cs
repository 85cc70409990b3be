using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // Lets shots go through portals. Each weapon's hit test and trail method has its Physics and LineRenderer calls swapped for
    // the mod's stand-ins, which take the same arguments. The trail, impact and fire-effect RPCs are wrapped so their effects are
    // drawn in the right dimension. Each projectile's Update gets a prefix.
    internal static class ShootThroughPatches
    {
        private const string TracerMethodPrefix = "RpcLogic___SpawnBulletTrail_";
        /// <summary>
        /// Number of swapped calls expected in each trail RPC; a different count only produces a
        /// warning from Transpile.
        /// </summary>
        private const int TracerCalls = 2;
        private const string ImpactMethodPrefix = "RpcLogic___SpawnVFX_";
        private const string FireEffectMethodPrefix = "RpcLogic___ShootObserversEffect_";
        private const string PlacementMethod = "HandlePlacement";
        private const int PlacementCalls = 4;
        /// <summary>
        /// DeclaredOnly limits lookups to members the type itself declares, so an inherited method
        /// is not found, and patched a second time, through a subclass.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Methods whose hit tests are transpiled, each with the number of swapped calls it should
        /// have; LargeRaycastGun appears twice because two of its methods are patched.
        /// </summary>
        private static readonly (Type Type, string Method, int Expected)[] HitTests =
        {
            (typeof(Gun), "ShootServer", 4),
            (typeof(Shotgun), "ShootServer", 4),
            (typeof(Minigun), "ShootServer", 4),
            (typeof(LargeRaycastGun), "ShootServer", 5),
            (typeof(LargeRaycastGun), "Fire", 1),
            (typeof(BeamGun), "ShootServer", 4),
            (typeof(ChargeGun), "ShootServer", 4)
        };

        /// <summary>
        /// Weapons whose trail RPC is transpiled and whose trail and impact RPCs are wrapped.
        /// </summary>
        private static readonly Type[] TracerWeapons =
        {
            typeof(Gun), typeof(Shotgun), typeof(Minigun), typeof(LargeRaycastGun), typeof(BeamGun), typeof(ChargeGun)
        };

        /// <summary>
        /// Projectile types whose Update gets the traversal prefix, if ProjectileTraversal.Register
        /// accepts them.
        /// </summary>
        private static readonly Type[] Projectiles = { typeof(PredictedProjectile), typeof(RebondBalle), typeof(BumpBullet) };

        // how many calls each transpiled method had swapped
        private static readonly Dictionary<MethodBase, int> Swapped = new Dictionary<MethodBase, int>();

        // the mod's stand-ins for UnityEngine.Physics (and LineRenderer) — matched by name + parameter types, not by reference
        private static List<(MethodInfo Called, MethodInfo StandIn)> _swaps;

        public static void Apply(Harmony harmony)
        {
            // _swaps must exist before any transpiler runs, because StandInFor reads it on every
            // call it inspects.
            try { _swaps = BuildSwaps(); }
            catch (Exception e)
            {
                // logged rather than thrown: the mod must still load when the stand-ins cannot be matched
                Plugin.Log.LogWarning($"Shoot-through: disabled, could not match the stand-ins to Unity's methods: {e.Message}");
                return;
            }
            var transpiler = new HarmonyMethod(typeof(ShootThroughPatches).GetMethod(nameof(SwapCalls), Declared));
            foreach (var (type, name, expected) in HitTests)
            {
                var target = type.GetMethod(name, Declared);
                Transpile(harmony, transpiler, type, target, name, expected);
            }
            // Receives the same hit-test methods that were just transpiled.
            DimensionPatches.Apply(harmony, HitTests.Select(h => h.Type.GetMethod(h.Method, Declared)));
            // each weapon's trail RPC: its LineRenderer.SetPosition calls go through the mod's own, and the trail and impact effects are wrapped
            foreach (var weapon in TracerWeapons)
            {
                // Matched by name prefix, and only the first matching method is used.
                var target = weapon.GetMethods(Declared).FirstOrDefault(m => m.Name.StartsWith(TracerMethodPrefix, StringComparison.Ordinal));
                // Called even when target is null so the missing method is logged; the continue
                // below then skips both wrappers.
                Transpile(harmony, transpiler, weapon, target, TracerMethodPrefix + "*", TracerCalls);
                if (target == null) continue;
                // A Harmony finalizer runs whether or not the RPC throws, so AfterTracer follows
                // every BeforeTracer that ran.
                try { harmony.Patch(target, new HarmonyMethod(typeof(PortalTracers), nameof(PortalTracers.BeforeTracer)),
                    finalizer: new HarmonyMethod(typeof(PortalTracers), nameof(PortalTracers.AfterTracer))); }
                catch (Exception e) { Plugin.Log.LogWarning($"Shoot-through: no tracer damage for {weapon.Name} (dents at the sniper's size): {e.Message}"); }
                var impact = weapon.GetMethods(Declared).FirstOrDefault(m => m.Name.StartsWith(ImpactMethodPrefix, StringComparison.Ordinal));
                try
                {
                    // Throwing here routes a missing impact RPC to the same warning as a failed
                    // patch.
                    if (impact == null) throw new MissingMethodException(weapon.Name, ImpactMethodPrefix + "*");
                    harmony.Patch(impact, new HarmonyMethod(typeof(SpiritBullets), nameof(SpiritBullets.BeforeImpact)),
                        finalizer: new HarmonyMethod(typeof(SpiritBullets), nameof(SpiritBullets.AfterImpact)));
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Spirit bullets: NOT patched {weapon.Name}'s impact effects (they are drawn in both dimensions): {e.Message}"); }
            }
            // every weapon kind in the game's assembly that has a fire-effect RPC gets it wrapped
            var wrappedFireEffects = 0;
            // Every type in the game's assembly is checked; with DeclaredOnly, only the type that
            // declares the RPC is patched, not subclasses that inherit it.
            foreach (var type in typeof(Weapon).Assembly.GetTypes())
            {
                if (!typeof(Weapon).IsAssignableFrom(type)) continue;
                var effects = type.GetMethods(Declared).FirstOrDefault(m => m.Name.StartsWith(FireEffectMethodPrefix, StringComparison.Ordinal));
                if (effects == null) continue;
                try
                {
                    harmony.Patch(effects, new HarmonyMethod(typeof(SpiritBullets), nameof(SpiritBullets.BeforeFireEffect)),
                        finalizer: new HarmonyMethod(typeof(SpiritBullets), nameof(SpiritBullets.AfterFireEffect)));
                    wrappedFireEffects++;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Spirit bullets: NOT patched {type.Name}'s fire effects (its muzzle flash is drawn in both dimensions): {e.Message}"); }
            }
            // Reported as a count because these types are found by scanning rather than listed.
            Plugin.Log.LogInfo($"Spirit bullets: {wrappedFireEffects} weapon kind(s) name their dimension for their fire effects");
            // the held weapon's placement: only some of its Physics calls are swapped
            Transpile(harmony, new HarmonyMethod(typeof(ShootThroughPatches).GetMethod(nameof(SwapCameraCalls), Declared)),
                typeof(WeaponHandSpawner), typeof(WeaponHandSpawner).GetMethod(PlacementMethod, Declared), PlacementMethod, PlacementCameraCalls.Length);
            var projectileTraversal = new HarmonyMethod(typeof(ProjectileTraversal), nameof(ProjectileTraversal.BeforeUpdate));
            foreach (var type in Projectiles)
            {
                try
                {
                    var method = type.GetMethod("Update", Declared);
                    // The null check comes first, so Register is not called for a projectile
                    // without Update; Register returning false also skips the patch.
                    if (method == null || !ProjectileTraversal.Register(type))
                    {
                        Plugin.Log.LogWarning($"Shoot-through: NOT patched {type.Name}.Update (the game's projectile code has changed)");
                        continue;
                    }
                    harmony.Patch(method, prefix: projectileTraversal);
                    Plugin.Log.LogInfo($"Shoot-through: patched {type.Name}.Update (prefix)");
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Shoot-through: NOT patched {type.Name}.Update: {e.Message}"); }
            }
            TrickShotExplosions.Apply(harmony);
            DimensionTraps.Apply(harmony);
        }

        // replaces every call that has a stand-in
        private static IEnumerable<CodeInstruction> SwapCalls(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Materialised so instructions can be edited in place and the same list returned.
            var code = instructions.ToList();
            var swapped = 0;
            foreach (var instruction in code)
            {
                if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) continue;
                if (!(instruction.operand is MethodInfo called)) continue;
                var standIn = StandInFor(called);
                if (standIn == null) continue;
                instruction.opcode = OpCodes.Call;
                instruction.operand = standIn;
                swapped++;
            }
            // Recorded even when zero, so Transpile can compare the count with the expected one.
            Swapped[original] = swapped;
            return code;
        }

        // replaces only the Physics calls listed in PlacementCameraCalls, and only when the method has the expected number of them
        private static IEnumerable<CodeInstruction> SwapCameraCalls(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var code = instructions.ToList();
            var candidates = new List<(CodeInstruction Instruction, MethodInfo StandIn)>();
            foreach (var instruction in code)
            {
                if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) continue;
                // Only Physics calls are candidates, so a LineRenderer.SetPosition call in the
                // method is neither counted nor swapped.
                if (!(instruction.operand is MethodInfo called) || called.DeclaringType != typeof(Physics)) continue;
                var standIn = StandInFor(called);
                if (standIn != null) candidates.Add((instruction, standIn));
            }
            var swapped = 0;
            // Example: with exactly four Physics candidates, PlacementCameraCalls {0, 2} swaps the
            // first and third; with three or five candidates none are swapped, and Transpile warns
            // because 0 differs from the expected 2.
            if (candidates.Count == PlacementCalls)
            {
                foreach (var index in PlacementCameraCalls)
                {
                    candidates[index].Instruction.opcode = OpCodes.Call;
                    candidates[index].Instruction.operand = candidates[index].StandIn;
                    swapped++;
                }
            }
            Swapped[original] = swapped;
            return code;
        }

        // matched by identity, or else by declaring type, name and parameter types
        private static MethodInfo StandInFor(MethodInfo called)
        {
            // Linear search where the first matching pair wins; return types are not compared here
            // because BuildSwaps already required them to match.
            for (var i = 0; i < _swaps.Count; i++)
            {
                var (original, standIn) = _swaps[i];
                if (called == original) return standIn;
                if (called.DeclaringType != original.DeclaringType || called.Name != original.Name) continue;
                if (called.GetParameters().Select(p => p.ParameterType).SequenceEqual(original.GetParameters().Select(p => p.ParameterType))) return standIn;
            }
            return null;
        }

        private static List<(MethodInfo, MethodInfo)> BuildSwaps()
        {
            var swaps = new List<(MethodInfo, MethodInfo)>();
            // the mod's stand-ins, matched against UnityEngine.Physics's real signatures by name and parameter types
            foreach (var standIn in typeof(PortalPhysics).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                // Any other public methods of PortalPhysics are ignored.
                if (standIn.Name != "Raycast" && standIn.Name != "RaycastAll" && standIn.Name != "CapsuleCast") continue;
                var parameters = standIn.GetParameters().Select(p => p.ParameterType).ToArray();
                var original = typeof(Physics).GetMethod(standIn.Name, BindingFlags.Public | BindingFlags.Static, null, parameters, null);
                if (original == null || original.ReturnType != standIn.ReturnType)
                    throw new MissingMethodException($"UnityEngine.Physics.{standIn.Name}({string.Join(", ", parameters.Select(p => p.Name))})");
                swaps.Add((original, standIn));
            }
            var setPosition = typeof(LineRenderer).GetMethod(nameof(LineRenderer.SetPosition), new[] { typeof(int), typeof(Vector3) });
            if (setPosition == null) throw new MissingMethodException("UnityEngine.LineRenderer.SetPosition(int, Vector3)");
            swaps.Add((setPosition, typeof(PortalTracers).GetMethod(nameof(PortalTracers.SetPosition))));
            return swaps;
        }

        /// <summary>
        /// Applies one transpiler and checks its swap count; a missing target or a throwing patch
        /// is logged and skipped, so one changed weapon does not stop the rest.
        /// </summary>
        private static void Transpile(Harmony harmony, HarmonyMethod transpiler, Type type, MethodInfo target, string name, int expected)
        {
            if (target == null) { Plugin.Log.LogWarning($"Shoot-through: NOT patched {type.Name}.{name} (method not found; the game has changed)"); return; }
            try
            {
                // Clears any earlier count for this method, so a transpiler that did not run reads
                // as 0 and is reported as a mismatch.
                Swapped.Remove(target);
                harmony.Patch(target, transpiler: transpiler);
                // Looked up by declaring type and name rather than by key, so the count is found
                // whatever MethodBase object the transpiler received; FirstOrDefault gives 0 when
                // nothing was recorded.
                var calls = Swapped.Where(kv => kv.Key.DeclaringType == target.DeclaringType && kv.Key.Name == target.Name).Select(kv => kv.Value).FirstOrDefault();
                if (calls == expected) Plugin.Log.LogInfo($"Shoot-through: patched {type.Name}.{target.Name} ({calls} calls)");
                else Plugin.Log.LogWarning($"Shoot-through: patched {type.Name}.{target.Name} ({calls} calls) but expected {expected}; the game has changed, shots from this weapon may not go through Portals correctly");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Shoot-through: NOT patched {type.Name}.{target.Name}: {e.Message}"); }
        }

        // which of the placement method's Physics calls are swapped
        private static readonly int[] PlacementCameraCalls = { 0, 2 };
    }
}
