/*
 * Keeps proximity mines, claymores and damage zones from reacting to players who are on the other
 * side of a Door from them. Apply resolves the Unity methods the game calls, then uses Harmony
 * transpilers to reroute each such call in chosen game methods. The new target is a public static
 * method here that takes the same arguments plus the trap and filters the result through OtherSide
 * or DimensionDamage. Each transpiler records in SwapCounts how many calls it rewrote, and Swap
 * compares that with the expected count to log success or a warning. An exception inside a filter
 * is logged once, and the trap then acts unfiltered.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    /// <summary>Stop the world's traps acting across a Door: a proximity mine, a
    /// claymore or a damage puddle acts on players of its own side and is nothing to
    /// anyone on the other. The game's calls to Unity's physics (CompareTag, Raycast,
    /// OverlapBox, GetComponentInParent) and the mine's instantExplode read are swapped
    /// for stand-ins that differ only in filtering out players on the other side; if a
    /// call is not found where expected, the patch says so in the log.</summary>
    internal static class DimensionTraps
    {
        /// <summary>
        /// DeclaredOnly with every visibility and both instance and static members, so private game
        /// methods are found but inherited ones are not.
        /// </summary>
        const System.Reflection.BindingFlags Declared = System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Static
            | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.DeclaredOnly;

        /// <summary>
        /// Set by the first warning, so WarnOnce logs at most one exception for the life of the
        /// class.
        /// </summary>
        static bool _warned;
        /// <summary>
        /// Delegate built once for reading the mine's private instantExplode field in MineInstant.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<ProximityMine, bool> InstantExplode =
            HarmonyLib.AccessTools.FieldRefAccess<ProximityMine, bool>("instantExplode");
        static System.Reflection.MethodInfo _compareTag;
        static System.Reflection.MethodInfo _unityRaycast;
        static System.Reflection.MethodInfo _unityOverlapBox;
        static System.Reflection.MethodInfo _zoneLookup;
        /// <summary>
        /// Same field as InstantExplode, held as a FieldInfo so SwapMineInstant can match the ldfld
        /// operand.
        /// </summary>
        static System.Reflection.FieldInfo _instantField;
        /// <summary>
        /// Written by the transpilers and read back by Swap right after patching; a missing entry
        /// reads as 0.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<System.Reflection.MethodBase, int> SwapCounts =
            new System.Collections.Generic.Dictionary<System.Reflection.MethodBase, int>();

        /// <summary>Does this collider beside a trap belong to a body on the other
        /// side of a Door from it?</summary>
        static bool OtherSide(Component trap, Collider? collider)
        {
            // Returns false, so the trap acts normally, when either argument is missing or
            // dimensions cannot differ.
            if (trap == null || collider == null || !DimensionOf.CanDiffer) return false;
            try
            {
                var player = TrickShots.PlayerOf(collider);
                // A collider that does not belong to a player is never filtered out.
                if (player == null) return false;
                // The trap's dimension comes from TrickShotExplosions.DimensionOf, and the result
                // is whatever DimensionDamage.Passes says of the area verdict between that
                // dimension and the player.
                return DimensionDamage.Passes(DimensionDamage.JudgeArea(
                    TrickShotExplosions.DimensionOf(trap), player.gameObject));
            }
            catch (Exception e) { WarnOnce(e); return false; }
        }

        /// <summary>The mine's CompareTag, minus a player on the other side of a Door
        /// from the mine.</summary>
        public static bool MineTag(Component col, string tag, ProximityMine mine) =>
            col.CompareTag(tag) && !OtherSide(mine, col as Collider);

        /// <summary>ProximityMine.instantExplode, minus a player on the other side.</summary>
        public static bool MineInstant(ProximityMine mine, Collider col) =>
            InstantExplode(mine) && !OtherSide(mine, col);

        /// <summary>The claymore's sight line: when the nearest hit is a player on the
        /// other side, the nearest hit that is not.</summary>
        public static bool ClaymoreRay(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, Claymore claymore)
        {
            // The single Raycast runs first, and RaycastAll is only paid for when its nearest hit
            // has to be filtered out.
            bool hitAnything = Physics.Raycast(origin, direction, out hit, maxDistance, layerMask);
            if (!hitAnything || !OtherSide(claymore, hit.collider)) return hitAnything;
            var all = Physics.RaycastAll(origin, direction, maxDistance, layerMask);
            int chosen = -1;
            for (int i = 0; i < all.Length; i++)
                if (chosen < 0 || !(all[i].distance >= all[chosen].distance))
                    if (!OtherSide(claymore, all[i].collider)) chosen = i;
            // If every hit is on the other side, no hit is reported, as Physics.Raycast reports
            // for empty space.
            hit = chosen < 0 ? default : all[chosen];
            return chosen >= 0;
        }

        /// <summary>The claymore's overlap test, minus colliders that belong to bodies
        /// on the other side.</summary>
        public static Collider[] ClaymoreBox(Vector3 centre, Vector3 halfExtents, Quaternion orientation, int layerMask, Claymore claymore)
        {
            var box = Physics.OverlapBox(centre, halfExtents, orientation, layerMask);
            // With nothing to filter, Unity's array itself is handed back.
            if (box.Length == 0 || !DimensionOf.CanDiffer) return box;
            System.Collections.Generic.List<Collider>? kept = null;
            for (int i = 0; i < box.Length; i++)
            {
                // kept stays null until the first other-side collider appears, and the earlier
                // entries are copied in at that point. Every accepted collider after that is
                // appended.
                if (!OtherSide(claymore, box[i])) { kept?.Add(box[i]); continue; }
                if (kept == null) { kept = new System.Collections.Generic.List<Collider>(box.Length); for (int j = 0; j < i; j++) kept.Add(box[j]); }
            }
            // Returns the original array when nothing was removed.
            return kept?.ToArray() ?? box;
        }

        /// <summary>The damage zone a player touches, or none when the zone is on the
        /// other side from the player.</summary>
        public static DamageZone? ZoneFor(Component col, FirstPersonController player)
        {
            var zone = col.GetComponentInParent<DamageZone>();
            // With no zone, no player, or no possible difference, the game's own lookup result
            // stands.
            if (zone == null || player == null || !DimensionOf.CanDiffer) return zone;
            try
            {
                // A zone whose dimension cannot be determined stays in effect.
                if (!DimensionEffects.TryDimensionOf(zone.transform, out Dimension dim)) return zone;
                // Null is what GetComponentInParent itself returns when no zone is found.
                return DimensionDamage.Passes(DimensionDamage.JudgeArea(dim, player.gameObject)) ? null : zone;
            }
            catch (Exception e) { WarnOnce(e); return zone; }
        }

        /// <summary>Before a trap's explode effects, have the spirit projectiles look
        /// at it.</summary>
        static void BeforeExplodeEffects(Component __instance)
        {
            // Runs only when DimensionEffects.Needed; a failure is logged once and does not stop
            // the explosion.
            try { if (DimensionEffects.Needed) SpiritProjectiles.Look(__instance); }
            catch (Exception e) { WarnOnce(e); }
        }

        /// <summary>After a trap's Start, settle its dimension.</summary>
        static void AfterTrapStart(Component __instance)
        {
            try
            {
                // DimensionOf is called so the trap's dimension is settled at Start, and its
                // returned value is discarded.
                if (!DimensionEffects.Needed || TrickShotExplosions.ShooterOf(__instance) != null)
                    TrickShotExplosions.DimensionOf(__instance);
            }
            catch (Exception e) { WarnOnce(e); }
        }

        public static void Apply(Harmony harmony)
        {
            // Each Unity method is resolved by its exact parameter list. A null result makes that
            // swap rewrite nothing and log a count of 0.
            _compareTag = typeof(Component).GetMethod("CompareTag", new[] { typeof(string) });
            _unityRaycast = typeof(Physics).GetMethod("Raycast",
                new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });
            _unityOverlapBox = typeof(Physics).GetMethod("OverlapBox",
                new[] { typeof(Vector3), typeof(Vector3), typeof(Quaternion), typeof(int) });
            // Takes the GetComponentInParent<T> definition with no parameters and closes it over
            // DamageZone; overloads that take parameters are skipped.
            _zoneLookup = typeof(Component).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "GetComponentInParent" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)?
                .MakeGenericMethod(typeof(DamageZone));
            _instantField = typeof(ProximityMine).GetField("instantExplode", Declared);
            // Each swap expects exactly one rewritten call, and its last argument names what still
            // happens unfiltered whenever a warning is logged.
            Swap(harmony, typeof(ProximityMine), "OnTriggerStay", nameof(SwapMineTag), 1,
                "a player of the other dimension makes a mine beep");
            Swap(harmony, typeof(ProximityMine), "OnTriggerExit", nameof(SwapMineTag), 1,
                "a player of the other dimension sets off mines");
            Swap(harmony, typeof(ProximityMine), "OnTriggerEnter", nameof(SwapMineInstant), 1,
                "a player of the other dimension sets off touch mines");
            Swap(harmony, typeof(Claymore), "Update", nameof(SwapClaymoreRay), 1,
                "a player of the other dimension sets off claymores");
            Swap(harmony, typeof(Claymore), "HandleExplosion", nameof(SwapClaymoreBox), 1,
                "claymores kill players of the other dimension");
            Swap(harmony, typeof(FirstPersonController), "OnTriggerStay", nameof(SwapZone), 1,
                "puddles hurt players of the other dimension");
            var beforeExplode = new HarmonyMethod(typeof(DimensionTraps), nameof(BeforeExplodeEffects));
            var settle = new HarmonyMethod(typeof(DimensionTraps), nameof(AfterTrapStart));
            foreach (var type in new[] { typeof(ProximityMine), typeof(Claymore) })
            {
                // The explode RPC method is found by name prefix and the first declared match is
                // patched; when none matches, Patch logs it as not found.
                Patch(harmony,
                    type.GetMethods(Declared)
                        .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___ExplodeObservers_", StringComparison.Ordinal)),
                    type.Name + ".RpcLogic___ExplodeObservers_*", beforeExplode, null);
                // Because of DeclaredOnly, Start must be declared on the type itself to be found.
                Patch(harmony, type.GetMethod("Start", Declared), type.Name + ".Start", postfix: settle);
            }
        }

        static void Patch(Harmony harmony, System.Reflection.MethodInfo? target, string name,
            HarmonyMethod? prefix = null, HarmonyMethod? postfix = null)
        {
            // A missing target is logged and skipped, and the other patches still go ahead.
            if (target == null) { Plugin.Log.LogWarning($"Dimension traps: NOT patched {name} (method not found; the game has changed)"); return; }
            // The log names prefix when one is given and postfix otherwise; each call here passes
            // only one of them.
            try { harmony.Patch(target, prefix: prefix, postfix: postfix); Plugin.Log.LogInfo($"Dimension traps: patched {name} ({(prefix != null ? "prefix" : "postfix")})"); }
            catch (Exception e) { Plugin.Log.LogWarning($"Dimension traps: NOT patched {name}: {e.Message}"); }
        }

        static void Swap(Harmony harmony, Type type, string method, string transpiler, int expected, string otherwise)
        {
            var target = type.GetMethod(method, Declared);
            if (target == null) { Plugin.Log.LogWarning($"Dimension traps: NOT patched {type.Name}.{method} (method not found; the game has changed): {otherwise}"); return; }
            try
            {
                // Cleared first, so a count left from an earlier patch of the same method is not
                // read as this one's.
                SwapCounts.Remove(target);
                harmony.Patch(target, transpiler: new HarmonyMethod(typeof(DimensionTraps), transpiler));
                SwapCounts.TryGetValue(target, out int n);
                if (n == expected) Plugin.Log.LogInfo($"Dimension traps: patched {type.Name}.{method} ({n} call{(n == 1 ? "" : "s")})");
                else Plugin.Log.LogWarning($"Dimension traps: patched {type.Name}.{method} ({n} calls) but expected {expected}; the game has changed: {otherwise}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Dimension traps: NOT patched {type.Name}.{method}: {e.Message}: {otherwise}"); }
        }

        /// <summary>Point each of the method's calls to the Unity method at the
        /// stand-in, whose leading parameters are Unity's and whose extra last
        /// parameter is the trap (argument 0). An end of an exception block marked on
        /// the call moves to the stand-in's call.</summary>
        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> SwapCall(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions,
            System.Reflection.MethodBase original, System.Reflection.MethodInfo? unity, string standIn)
        {
            // Rewrites call X(args) into ldarg_0 followed by call Replacement(args, this), so the
            // trap becomes the last argument. For an instance call such as CompareTag, the target
            // object becomes the first parameter.
            var code = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(instructions);
            var stand = typeof(DimensionTraps).GetMethod(standIn, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            int swapped = 0;
            // If either method is unresolved, nothing is rewritten and the count stays 0.
            for (int i = 0; unity != null && stand != null && i < code.Count; i++)
            {
                if (code[i].opcode != System.Reflection.Emit.OpCodes.Call && code[i].opcode != System.Reflection.Emit.OpCodes.Callvirt) continue;
                // Both call and callvirt are matched, since an instance method may be emitted with
                // either.
                if (!Same(code[i].operand as System.Reflection.MethodInfo, unity)) continue;
                var added = new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, stand);
                // An end-of-exception-block marker on the replaced call moves to the inserted
                // call, which now comes last, so the block still closes after the whole pair.
                added.blocks.AddRange(code[i].blocks.Where(b => b.blockType == HarmonyLib.ExceptionBlockType.EndExceptionBlock));
                code[i].blocks.RemoveAll(b => b.blockType == HarmonyLib.ExceptionBlockType.EndExceptionBlock);
                code[i].opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
                code[i].operand = null;
                // ++i steps past the inserted call so the loop does not examine it again.
                code.Insert(++i, added);
                swapped++;
            }
            SwapCounts[original] = swapped;
            return code;
        }

        /// <summary>Is the called method the wanted one: the same reference, or the
        /// same name, declaring type, generic arguments and parameter types?</summary>
        static bool Same(System.Reflection.MethodInfo? called, System.Reflection.MethodInfo? wanted)
        {
            if (called == null || wanted == null) return false;
            if (called == wanted) return true;
            // A MethodInfo read from the IL need not be the same instance as one from GetMethod,
            // so a structural match is the fallback.
            if (called.Name != wanted.Name || called.DeclaringType != wanted.DeclaringType) return false;
            if (called.IsGenericMethod != wanted.IsGenericMethod) return false;
            // For generic methods the type arguments must match as well, so
            // GetComponentInParent<DamageZone> matches no other T.
            if (called.IsGenericMethod && !called.GetGenericArguments().SequenceEqual(wanted.GetGenericArguments())) return false;
            return called.GetParameters().Select(p => p.ParameterType).SequenceEqual(wanted.GetParameters().Select(p => p.ParameterType));
        }

        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> SwapMineTag(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase original)
            => SwapCall(instructions, original, _compareTag, nameof(MineTag));

        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> SwapClaymoreRay(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase original)
            => SwapCall(instructions, original, _unityRaycast, nameof(ClaymoreRay));

        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> SwapClaymoreBox(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase original)
            => SwapCall(instructions, original, _unityOverlapBox, nameof(ClaymoreBox));

        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> SwapZone(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase original)
            => SwapCall(instructions, original, _zoneLookup, nameof(ZoneFor));

        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> SwapMineInstant(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase original)
        {
            var code = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(instructions);
            var stand = typeof(DimensionTraps).GetMethod(nameof(MineInstant), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            int swapped = 0;
            // Only the first ldfld of instantExplode is rewritten because of the break, so the
            // count is 0 or 1.
            for (int i = 0; _instantField != null && i < code.Count; i++)
            {
                if (code[i].opcode == System.Reflection.Emit.OpCodes.Ldfld && Equals(code[i].operand, _instantField))
                {
                    // The mine (this) is already on the stack for the ldfld. Loading argument 1
                    // instead and calling MineInstant(mine, collider) leaves a bool where the
                    // field's value was.
                    code[i].opcode = System.Reflection.Emit.OpCodes.Ldarg_1;
                    code[i].operand = null;
                    code.Insert(++i, new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, stand));
                    swapped++;
                    break;
                }
            }
            SwapCounts[original] = swapped;
            return code;
        }

        static void WarnOnce(Exception e)
        {
            // Any later failure is silent, and the trap keeps acting by the game's own rules.
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning($"Dimension traps: the rule could not be applied to a mine or puddle (it acted by the game's normal rules): {e}");
        }
    }
}
