using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    /// Patches the game's weapons so that hits follow the dimension damage rule.
    internal static class DimensionPatches
    {
        /// <summary>
        /// Finds only members declared on the type itself, of any visibility, instance or static,
        /// so a method that is only inherited gives null.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance |
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Set by the first exception in OverlapBox or AfterFriendlyFireCheck and never cleared
        /// here, so only the first such failure across both paths is logged.
        /// </summary>
        private static bool _warned;

        // Every hitscan hit test notes the weapon it runs for.
        public static void Apply(Harmony harmony, IEnumerable<MethodInfo> hitTests)
        {
            // Built once and reused for every hit test in the loop.
            var prefix = new HarmonyMethod(typeof(DimensionDamage), nameof(DimensionDamage.BeforeHitTest));
            var postfix = new HarmonyMethod(typeof(DimensionDamage), nameof(DimensionDamage.AfterHitTest));
            // found counts every entry, nulls and failures included, so a log such as "3 of 4"
            // shows that one method was skipped or failed.
            int patched = 0, found = 0;
            foreach (var method in hitTests)
            {
                found++;
                // A null entry is counted in found but not patched, so the totals differ.
                if (method == null)
                {
                    continue;
                }

                try
                {
                    // A failure is logged and the loop goes on, so one bad method does not stop
                    // the rest from being patched.
                    harmony.Patch(method, prefix: prefix, postfix: postfix);
                    patched++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(
                        $"Dimension damage: NOT patched {method.DeclaringType.Name}.{method.Name} " +
                        $"(its shots hit Spirits as ordinary players): {e.Message}");
                }
            }

            Plugin.Log.LogInfo($"Dimension damage: {patched} of {found} hitscan hit tests note their weapon");

            // Only this exact overload (Vector3, Vector3, Quaternion, int) is matched, so calls to
            // other OverlapBox overloads are never swapped.
            _unityOverlapBox = typeof(Physics).GetMethod("OverlapBox",
                new[] { typeof(Vector3), typeof(Vector3), typeof(Quaternion), typeof(int) });
            _overlapBoxStandIn = typeof(DimensionPatches).GetMethod(nameof(OverlapBox),
                BindingFlags.Public | BindingFlags.Static);
            var swap = new HarmonyMethod(typeof(DimensionPatches), nameof(SwapOverlapBox));
            foreach (var (type, member) in BoxTests)
            {
                var method = type.GetMethod(member,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                // If the Unity overload itself is not found, every box weapon is reported as not
                // found.
                if (method == null || _unityOverlapBox == null)
                {
                    Plugin.Log.LogWarning(
                        $"Dimension damage: NOT patched {type.Name}.{member} " +
                        "(method not found; the game has changed)");
                    continue;
                }

                try
                {
                    // Removed first so a count from an earlier Apply is never read if the
                    // transpiler does not run. A missing entry leaves swaps at 0, which warns.
                    Swapped.Remove(method);
                    // Harmony runs the transpiler while patching, so SwapOverlapBox has written
                    // this method's count by the time the next line reads it.
                    harmony.Patch(method, transpiler: swap);
                    // Zero swaps or more than one both warn, but the patch stays in place either
                    // way.
                    if (Swapped.TryGetValue(method, out int swaps) && swaps == 1)
                    {
                        Plugin.Log.LogInfo($"Dimension damage: patched {type.Name}.{member} (1 call)");
                    }
                    else
                    {
                        Plugin.Log.LogWarning(
                            $"Dimension damage: patched {type.Name}.{member} ({swaps} calls) but " +
                            "expected 1; the game has changed, this weapon may hit Spirits as " +
                            "ordinary players");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Dimension damage: NOT patched {type.Name}.{member}: {e.Message}");
                }
            }

            // LargeRaycastGun.ShootServerBox is in both BoxTests and CapSites, so that method
            // carries both transpilers.
            ApplyCap(harmony);

            DimensionItems.ApplyPatches(harmony);
            Powerups.ApplyPatches(harmony);
            SpiritProjectiles.ApplyPatches(harmony);
            AliveObjects.ApplyPatches(harmony);

            // The game's own rule for who a melee swing may hit, and the call that makes it.
            Patch(harmony,
                typeof(Weapon).GetMethod("FriendlyFireCheck", Declared),
                "Weapon.FriendlyFireCheck",
                postfix: new HarmonyMethod(typeof(DimensionPatches), nameof(AfterFriendlyFireCheck)));
            // A prefix, so the bump force can be changed before the game uses it.
            Patch(harmony,
                typeof(MeleeWeapon).GetMethod("BumpPlayerServer", Declared),
                "MeleeWeapon.BumpPlayerServer",
                prefix: new HarmonyMethod(typeof(DimensionPatches), nameof(BeforeMeleeBump)));
        }

        /// <summary>
        /// A null target warns and returns. The info log names "prefix" whenever a prefix is given,
        /// so a call that passes both prefix and postfix logs only "prefix".
        /// </summary>
        private static void Patch(Harmony harmony, MethodInfo target, string name,
            HarmonyMethod prefix = null, HarmonyMethod postfix = null)
        {
            if (target == null)
            {
                Plugin.Log.LogWarning($"Dimension damage: NOT patched {name} (method not found; the game has changed)");
                return;
            }

            try
            {
                harmony.Patch(original: target, prefix: prefix, postfix: postfix);
                Plugin.Log.LogInfo($"Dimension damage: patched {name} ({(prefix != null ? "prefix" : "postfix")})");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Dimension damage: NOT patched {name}: {e.Message}");
            }
        }

        // ===== Pale Spirit gun caps: damage in its own dimension ==================

        // One way of hurting a spirit. Every way hurts through Settings.IncreaseBodyshotsAmount
        // or IncreaseHeadshotsAmount, each called once per hit.
        private static readonly (Type, string)[] CapSites = new[]
        {
            (typeof(Gun), "ShootServer"),
            (typeof(Shotgun), "ShootServer"),
            (typeof(LargeRaycastGun), "ShootServer"),
            (typeof(LargeRaycastGun), "ShootServerBox"),
            (typeof(MeleeWeapon), "HitServer"),
        };
        /// <summary>
        /// The number of adjustments InsertCap placed in each method, read by ApplyCap right after
        /// patching to compare with CapCalls.
        /// </summary>
        private static readonly Dictionary<MethodBase, int> Capped = new Dictionary<MethodBase, int>();
        private static MethodInfo _countHead, _countBody, _adjust;
        private static FieldInfo _headMultiplier;

        /// <summary>
        /// Resolves the two Settings counters, Weapon.headMultiplier and DimensionDamage.Adjust
        /// once, before any site is patched. If a counter or the field is missing, every site is
        /// reported as not found and left unpatched.
        /// </summary>
        private static void ApplyCap(Harmony harmony)
        {
            _countHead = typeof(Settings).GetMethod("IncreaseHeadshotsAmount",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _countBody = typeof(Settings).GetMethod("IncreaseBodyshotsAmount",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _headMultiplier = typeof(Weapon).GetField("headMultiplier",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _adjust = typeof(DimensionDamage).GetMethod(nameof(DimensionDamage.Adjust),
                BindingFlags.Public | BindingFlags.Static);

            var transpiler = new HarmonyMethod(typeof(DimensionPatches), nameof(InsertCap));
            foreach (var (type, member) in CapSites)
            {
                var method = type.GetMethod(member,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (method == null || _countHead == null || _countBody == null || _headMultiplier == null)
                {
                    Plugin.Log.LogWarning(
                        $"Spirit gun cap: NOT patched {type.Name}.{member} " +
                        "(method not found; the game has changed). A Spirit gun of this " +
                        "kind does full damage in its own dimension");
                    continue;
                }

                try
                {
                    Capped.Remove(method);
                    harmony.Patch(method, transpiler: transpiler);
                    // Exactly CapCalls (2) is expected: one adjustment after the headshot counter
                    // and one after the bodyshot counter.
                    if (Capped.TryGetValue(method, out int got) && got == CapCalls)
                    {
                        Plugin.Log.LogInfo($"Spirit gun cap: patched {type.Name}.{member} ({got} calls)");
                    }
                    else
                    {
                        Plugin.Log.LogWarning(
                            $"Spirit gun cap: patched {type.Name}.{member} ({got} calls) but " +
                            $"expected {CapCalls}; the game has changed, a Spirit gun of " +
                            "this kind may do full damage in its own dimension");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Spirit gun cap: NOT patched {type.Name}.{member}: {e.Message}");
                }
            }
        }

        /// <summary>Multiplies the force a hit deals by the Pale rule, around the damage messages.</summary>
        private static IEnumerable<CodeInstruction> InsertCap(IEnumerable<CodeInstruction> instructions,
            MethodBase original)
        {
            List<CodeInstruction> code = instructions.ToList();
            // Set to 0 before any early return, so a method left unchanged reads 0 and ApplyCap
            // warns.
            Capped[original] = 0;

            // The force is the value stored right after it is multiplied by the head multiplier.
            CodeInstruction store = null;
            // Looks for the first ldfld headMultiplier directly followed by mul and takes the
            // instruction after them as the force's store; for example ldfld headMultiplier, mul,
            // stloc.2 gives store = stloc.2. The i + 2 bound keeps code[i + 2] in range.
            for (int i = 0; i + 2 < code.Count && store == null; i++)
            {
                if (code[i].opcode == OpCodes.Ldfld && Equals(code[i].operand, _headMultiplier) &&
                    code[i + 1].opcode == OpCodes.Mul)
                {
                    store = code[i + 2];
                }
            }

            // LoadFor answers null when the instruction after mul is not a plain argument or local
            // store, and the method is then returned unchanged.
            CodeInstruction load = store != null ? LoadFor(store) : null;

            // The player taken, as a stack-neutral load of the method's own argument.
            List<CodeInstruction> victim = new List<CodeInstruction>();
            // Looks for a parameter named enemyHealth of type PlayerHealth; the index is shifted
            // by one because argument 0 is the instance, so a second parameter (index 1) is loaded
            // with ldarg.2.
            int argument = Array.FindIndex(original.GetParameters(), p =>
                p.Name == "enemyHealth" && p.ParameterType == typeof(PlayerHealth));
            if (argument >= 0)
            {
                int index = argument + 1;
                // Short forms cover arguments 1 to 3, and ldarg.s with a byte operand covers the
                // rest.
                victim.Add(index == 1 ? new CodeInstruction(OpCodes.Ldarg_1)
                    : index == 2 ? new CodeInstruction(OpCodes.Ldarg_2)
                    : index == 3 ? new CodeInstruction(OpCodes.Ldarg_3)
                    : new CodeInstruction(OpCodes.Ldarg_S, (byte)index));
            }
            else
            {
                // No such argument, so the victim is read from the weapon's own field.
                var field = original.DeclaringType.GetField("enemyHealth", Declared);
                // Only a field declared on the method's own type is found, not one on a base
                // class.
                if (field != null && field.FieldType == typeof(PlayerHealth))
                {
                    victim.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    victim.Add(new CodeInstruction(OpCodes.Ldfld, field));
                }
            }

            // Without both a force slot and a way to load the victim, nothing is inserted and the
            // count stays 0.
            if (load == null || victim.Count == 0)
            {
                return code;
            }

            List<CodeInstruction> result = new List<CodeInstruction>(code.Count + 16);
            int count = 0;
            // After each call to either counter, four pieces are inserted: the current force, this
            // (the weapon), the victim, and a call to Adjust. Adjust's result is then stored back
            // into the same slot. The store takes the one value Adjust returns, so the stack ends
            // as it was before the insertion.
            foreach (CodeInstruction instruction in code)
            {
                result.Add(instruction);
                if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt)
                {
                    continue;
                }

                if (!(instruction.operand is MethodInfo message) || (message != _countHead && message != _countBody))
                {
                    continue;
                }

                // Fresh copies are made for each insertion so that no instruction object, with its
                // labels or blocks, appears twice in the list.
                result.Add(new CodeInstruction(load.opcode, load.operand));
                result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                foreach (CodeInstruction victimLoad in victim)
                {
                    result.Add(new CodeInstruction(victimLoad.opcode, victimLoad.operand));
                }

                result.Add(new CodeInstruction(OpCodes.Call, _adjust));
                result.Add(new CodeInstruction(store.opcode, store.operand));
                count++;
            }

            // Overwrites the 0 set at the start with the number of counter calls that received the
            // adjustment.
            Capped[original] = count;
            return result;
        }

        /// <summary>
        /// Maps a store to the load of the same slot, for example stloc.s 5 to ldloc.s 5. Any other
        /// instruction, such as stfld, gives null.
        /// </summary>
        private static CodeInstruction LoadFor(CodeInstruction store)
        {
            var opcode = store.opcode;
            if (opcode == OpCodes.Starg_S)
            {
                return new CodeInstruction(OpCodes.Ldarg_S, store.operand);
            }
            if (opcode == OpCodes.Starg)
            {
                return new CodeInstruction(OpCodes.Ldarg, store.operand);
            }
            if (opcode == OpCodes.Stloc_0)
            {
                return new CodeInstruction(OpCodes.Ldloc_0);
            }
            if (opcode == OpCodes.Stloc_1)
            {
                return new CodeInstruction(OpCodes.Ldloc_1);
            }
            if (opcode == OpCodes.Stloc_2)
            {
                return new CodeInstruction(OpCodes.Ldloc_2);
            }
            if (opcode == OpCodes.Stloc_3)
            {
                return new CodeInstruction(OpCodes.Ldloc_3);
            }
            if (opcode == OpCodes.Stloc_S)
            {
                return new CodeInstruction(OpCodes.Ldloc_S, store.operand);
            }
            if (opcode == OpCodes.Stloc)
            {
                return new CodeInstruction(OpCodes.Ldloc, store.operand);
            }

            return null;
        }

        // A shot of a box-shaped weapon reports back every collider it reached, and the
        // damage rule must decide each report on its own.
        private static readonly (Type, string)[] BoxTests = new[]
        {
            // These cast their own box shape through Physics.OverlapBox, so no hit test runs
            // between their hits and the damage messages. Each name is a method in that
            // weapon's own code; Apply checks that exactly one call in each is swapped.
            (typeof(Taser), "ShootServer"),
            (typeof(RepulsiveGun), "ShootServer"),
            (typeof(LargeRaycastGun), "ShootServerBox"),
        };
        private static MethodInfo _unityOverlapBox, _overlapBoxStandIn;
        /// <summary>
        /// The number of OverlapBox calls swapped in each method, written by SwapOverlapBox and
        /// checked by Apply against 1.
        /// </summary>
        private static readonly Dictionary<MethodBase, int> Swapped = new Dictionary<MethodBase, int>();
        /// <summary>
        /// One adjustment per counter: headshot and bodyshot.
        /// </summary>
        private const int CapCalls = 2;

        /// <summary>Replaces the game's own area check with one that leaves out anyone whose
        /// damage rule fails on this gun. The reports carry no weapon of their own, so the
        /// gun is the instance whose method asked.</summary>
        private static IEnumerable<CodeInstruction> SwapOverlapBox(IEnumerable<CodeInstruction> instructions,
            MethodBase original)
        {
            List<CodeInstruction> result = new List<CodeInstruction>();
            int swaps = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // The call instruction is reused as the ldarg.0 rather than replaced, so any
                // labels or exception blocks attached to it stay at the same place in the code.
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                    instruction.operand is MethodInfo called && called == _unityOverlapBox)
                {
                    // The arguments the game built for it stay on the stack, and this object
                    // is added after them.
                    instruction.opcode = OpCodes.Ldarg_0;
                    instruction.operand = null;
                    result.Add(instruction);
                    result.Add(new CodeInstruction(OpCodes.Call, _overlapBoxStandIn));
                    swaps++;
                    continue;
                }

                result.Add(instruction);
            }

            // Recorded even when nothing matched, so Apply sees 0 and warns.
            Swapped[original] = swaps;
            return result;
        }

        /// <summary>What the area check would have answered, minus whoever the gun's verdict
        /// says not to hit.</summary>
        public static Collider[] OverlapBox(Vector3 centre, Vector3 halfExtents, Quaternion orientation,
            int layerMask, object source)
        {
            // The real query always runs first. An empty result, or nobody standing in another
            // world, returns it untouched.
            Collider[] hit = Physics.OverlapBox(centre, halfExtents, orientation, layerMask);
            if (hit.Length == 0 || !DimensionOf.PlayersDiffer)
            {
                return hit;
            }

            try
            {
                // Only the machine that owns the firing player filters. Elsewhere, and for a
                // source that is not a Weapon, the game's full answer is returned.
                if (!(source is Weapon weapon) || weapon.playerController == null ||
                    !weapon.playerController.IsOwner)
                {
                    return hit;
                }

                // Kept is a single static buffer shared by every call, so it is cleared before
                // use.
                Kept.Clear();
                for (int i = 0; i < hit.Length; i++)
                {
                    PlayerHealth victim = TrickShots.PlayerOf(hit[i]);
                    // A collider whose verdict passes is dropped from the answer, and a Chip
                    // verdict also applies the chip through ChipByWeapon first. For example, three
                    // colliders with one passing give a two-element array.
                    Verdict verdict = DimensionDamage.Judge(victim, weapon, 0);
                    if (DimensionDamage.Passes(verdict))
                    {
                        if (verdict == Verdict.Chip)
                        {
                            DimensionDamage.ChipByWeapon(victim, weapon);
                        }

                        continue;
                    }

                    Kept.Add(hit[i]);
                }

                // When nothing was dropped, the original array is returned and no new one is made.
                if (Kept.Count == hit.Length)
                {
                    return hit;
                }

                Collider[] narrowed = Kept.ToArray();
                // Cleared again so the buffer holds no colliders between calls.
                Kept.Clear();
                return narrowed;
            }
            catch (Exception e)
            {
                // On any failure the game's own answer is used, so the weapon still hits by the
                // normal rules.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning(
                        "Dimension damage: the rule could not be applied to a box-shaped hit " +
                        $"(it hit by the game's normal rules): {e}");
                }

                return hit;
            }
        }

        // Who a melee swing may hit, to the game's own question and the damage rule. Every
        // melee weapon reaches the question through the one check the game writes, so the
        // rule has to be read from inside it.
        private static readonly List<Collider> Kept = new List<Collider>();
        /// <summary>
        /// Runs after the game's check. A true result is left as it is, and the verdict can only
        /// turn a false result into true, never the reverse. It stays out of the way while
        /// DimensionDamage.AskingGame is set, so DimensionDamage gets the game's own answer.
        /// </summary>
        private static void AfterFriendlyFireCheck(Weapon __instance, PlayerHealth enemyHealth,
            ref bool __result)
        {
            if (__result || DimensionDamage.AskingGame)
            {
                return;
            }

            try
            {
                // LocalMelee answers Hit for anything that is not judged here, and that leaves the
                // game's false result in place.
                Verdict verdict = LocalMelee(__instance, enemyHealth);
                if (!DimensionDamage.Passes(verdict))
                {
                    return;
                }

                // A passing verdict gives the same result the game would give on its own, and a
                // Chip verdict still records chip damage against the victim.
                __result = true;
                if (verdict == Verdict.Chip)
                {
                    DimensionDamage.ChipByWeapon(enemyHealth, __instance);
                }
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning(
                        $"Dimension damage: the rule could not be applied to a melee hit (it hit by the game's normal rules): {e}");
                }
            }
        }

        // The physics bump rides on the swing too, after the game has asked the question.
        private static void BeforeMeleeBump(MeleeWeapon __instance, ref float force, PlayerHealth ph)
        {
            try
            {
                // A passing verdict zeroes the bump force so the swing does not push the victim.
                // An exception is swallowed and leaves the force as the game set it.
                Verdict verdict = LocalMelee(__instance, ph);
                if (DimensionDamage.Passes(verdict))
                {
                    force = 0f;
                }
            }
            catch (Exception) { }
        }

        /// <summary>The hitting player judges his own swing on his machine. Only melee
        /// weapons: the other weapons answer to their own patches.</summary>
        private static Verdict LocalMelee(Weapon weapon, PlayerHealth victim)
        {
            // Each early exit answers Hit: a weapon that is not melee, no victim, nobody in
            // another world, or a player this machine does not own.
            if (!(weapon is MeleeWeapon) || victim == null)
            {
                return Verdict.Hit;
            }

            if (!DimensionOf.PlayersDiffer)
            {
                return Verdict.Hit;
            }

            if (weapon.playerController == null || !weapon.playerController.IsOwner)
            {
                return Verdict.Hit;
            }

            return DimensionDamage.Judge(victim, weapon, 0);
        }
    }
}
