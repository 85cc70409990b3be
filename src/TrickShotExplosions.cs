using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using ComputerysModdingUtilities;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Steamworks;

namespace PortalGun;

internal static class TrickShotExplosions
{
    /// <summary>
    /// DeclaredOnly keeps Find from matching a method inherited from a base type.
    /// </summary>
    private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Used to read the projectile's and launcher's fields by name, private ones included.
    /// </summary>
    private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Set by the first failure, so WarnOnce logs a single warning for the whole session.
    /// </summary>
    private static bool _warned;
    /// <summary>
    /// Portals counts every passage that was marked and Doors only the passages marked as doors, so
    /// Doors never exceeds Portals. Fired caches the starting dimension the first time FiredOf is
    /// asked.
    /// </summary>
    private sealed class Count
    {
        public int Portals;
        public int Doors;
        public Dimension? Fired;
    }
    /// <summary>
    /// Keyed by the root GameObject, so every component of one projectile shares a single Count.
    /// Entries are weak and go away with the object.
    /// </summary>
    private static readonly ConditionalWeakTable<GameObject, Count> Marks = new();
    /// <summary>
    /// Names of bool fields on DualLauncher. A prefab whose launcher has any of them set to true
    /// cannot make trick shots.
    /// </summary>
    private static readonly string[] NeverCarried = ["obus", "shrapnel", "bubble"];
    private static readonly List<Collider> Kept = [];
    private static readonly List<PlayerHealth> Told = [];
    private static readonly List<Collider> Solid = [];

    /// <summary>
    /// Returns the new Portal count, so the first marked passage returns 1 and the second returns
    /// 2. A null component marks nothing and returns 0.
    /// </summary>
    public static int Mark(Component carried, bool door = false)
    {
        if (carried == null) return 0;
        Count count = Marks.GetOrCreateValue(carried.transform.root.gameObject);
        if (door) count.Doors++;
        count.Portals++;
        if (door) SpiritProjectiles.Carried(carried);
        return count.Portals;
    }

    // The dimension a projectile is in: the one it was fired from, after the
    // doors it went through.
    public static Dimension DimensionOf(Component projectile)
    {
        if (projectile == null) return Dimension.Real;
        return DimensionRule.After(FiredOf(projectile), DoorsOf(projectile));
    }

    /// <summary>
    /// Creates an entry for unmarked projectiles too. The `??=`-style assignment stores the result,
    /// so the shooter is looked up only once, and a projectile without a shooter counts as fired
    /// from Real.
    /// </summary>
    private static Dimension FiredOf(Component projectile)
    {
        Count count = Marks.GetOrCreateValue(projectile.transform.root.gameObject);
        return count.Fired ?? (count.Fired =
            ShooterOf(projectile) is { } shooter ? Dimensions.Of(shooter.gameObject) : Dimension.Real).Value;
    }

    public static int DoorsOf(Component projectile)
    {
        if (projectile == null) return 0;
        // Uses TryGetValue so that reading never creates an entry. An unmarked projectile reads as
        // 0 doors.
        return Marks.TryGetValue(projectile.transform.root.gameObject, out Count count) ? count.Doors : 0;
    }

    public static int PortalsOf(Component projectile)
    {
        if (projectile == null) return 0;
        return Marks.TryGetValue(projectile.transform.root.gameObject, out Count count) ? count.Portals : 0;
    }

    // At the handoff a grenade passes from one syncer to another; its Portal
    // count is carried over to the new one.
    private static void AfterGrenadeHandoff(BallisticPathFollowSyncer __instance, int id)
    {
        try
        {
            // Only the owning game copies the count.
            if (!__instance.IsOwner) return;
            if (!BallisticPathFollowSyncer.idToSyncer.TryGetValue(id, out BallisticPathFollowSyncer previous)) return;
            // An id that already maps to this syncer has nothing to copy from.
            if (previous is null || previous == __instance) return;
            if (!Marks.TryGetValue(previous.transform.root.gameObject, out Count count) || count.Portals == 0) return;
            Count carried = Marks.GetOrCreateValue(__instance.transform.root.gameObject);
            // Max keeps a larger count already on the new object. Only Portals is copied, not
            // Doors or Fired.
            carried.Portals = Mathf.Max(carried.Portals, count.Portals);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Trick Shots: a grenade's Portal count was lost when the game handed it over: " + e.Message); }
    }

    public static bool CanMakeTrickShots(GameObject weaponPrefab)
    {
        if (weaponPrefab == null) return false;
        DualLauncher launcher = weaponPrefab.GetComponentInChildren<DualLauncher>(true);
        // Weapons without a DualLauncher can always make trick shots.
        if (launcher == null) return true;
        foreach (string name in NeverCarried)
        {
            FieldInfo field = typeof(DualLauncher).GetField(name, AnyInstance);
            // A field that is missing or not a bool is skipped instead of failing.
            if (field != null && field.FieldType == typeof(bool) && (bool)field.GetValue(launcher)) return false;
        }
        return true;
    }

    /// <summary>
    /// Caches misses too: a type without the fields is stored with null entries, so each type is
    /// reflected only once.
    /// </summary>
    private static readonly Dictionary<Type, ProjectileFields> FieldsByType = new();

    private sealed class ProjectileFields
    {
        public FieldInfo Shooter;
        public FieldInfo IsOwner;
    }

    private static ProjectileFields FieldsOf(Type type)
    {
        if (FieldsByType.TryGetValue(type, out ProjectileFields kind)) return kind;
        FieldInfo shooter = type.GetField("_rootObject", AnyInstance);
        FieldInfo isOwner = type.GetField("isOwner", AnyInstance);
        // A field is kept only if it has the expected type; otherwise its entry is null and
        // callers fall back.
        kind = new ProjectileFields
        {
            Shooter = shooter != null && shooter.FieldType == typeof(GameObject) ? shooter : null,
            IsOwner = isOwner != null && isOwner.FieldType == typeof(bool) ? isOwner : null
        };
        FieldsByType[type] = kind;
        return kind;
    }

    // The player who fired it.
    internal static Transform ShooterOf(Component projectile)
    {
        if (projectile == null) return null;
        ProjectileFields kind = FieldsOf(projectile.GetType());
        GameObject shooter = kind.Shooter?.GetValue(projectile) as GameObject;
        // Returns the root transform so that it can be compared directly with a player's root in
        // IsShooter.
        return shooter != null ? shooter.transform.root : null;
    }

    private static bool IsShooter(PlayerHealth player, Transform shooter)
    {
        // With no known shooter, no player counts as the shooter.
        return shooter != null && player.transform.root == shooter;
    }

    // Is this game the one that decides what the projectile hit?
    private static bool DecidedHere(Component projectile, Transform shooter)
    {
        if (projectile == null) return false;
        // Checks in order: a spawned network object answers by ownership; an unspawned one falls
        // through to the isOwner field, and then to the shooter check below.
        if (projectile is FishNet.Object.NetworkBehaviour network && network.IsSpawned) return network.IsOwner;
        FieldInfo isOwner = FieldsOf(projectile.GetType()).IsOwner;
        if (isOwner != null) return (bool)isOwner.GetValue(projectile);
        // Otherwise the shooter's own game decides.
        FirstPersonController locally = GameAccess.LocalPlayer();
        return locally != null && shooter != null && locally.transform.root == shooter;
    }

    private static void Tell(Component projectile, Transform shooter, PlayerHealth player, int portals)
    {
        // Dead players are not reported, and only the deciding game reports, so each hit is
        // reported once across games.
        if (!DecidedHere(projectile, shooter) || player.sync___get_value_isKilled()) return;
        // A name such as "Rocket(Clone)" is reported as "Rocket".
        string shot = projectile.name.Replace("(Clone)", "").Trim();
        if (portals > 0) TrickShots.ReportTrickHit(player, portals, shot);
        else TrickShots.ReportIgnored(player, shot);
    }

    // How this projectile treats the player behind this collider.
    private static Verdict Judge(Component projectile, Transform shooter, Collider collider, bool area, out PlayerHealth player)
    {
        player = TrickShots.PlayerOf(collider);
        // Any collider that does not belong to a player is always solid.
        if (player == null) return Verdict.Hit;
        // Area queries are judged as Reach.Radial and single-line ones as Reach.Along, with the
        // projectile's starting dimension and the doors it went through.
        return DamageRule.Of(FiredOf(projectile), DoorsOf(projectile), WeaponKind.Normal,
            area ? Reach.Radial : Reach.Along, Dimensions.Of(player.gameObject), IsShooter(player, shooter));
    }

    // Leaves out the players the projectile passes through, chipping them
    // where the rule says so.
    private static Collider[] WithoutSpirits(Collider[] found, Component projectile, bool area)
    {
        try
        {
            if (projectile == null) return found;
            Transform shooter = ShooterOf(projectile);
            // Asked once for the whole batch, because chipping only happens in the game that
            // decides.
            bool decided = DecidedHere(projectile, shooter);
            Solid.Clear();
            for (int i = 0; i < found.Length; i++) {
                Verdict verdict = Judge(projectile, shooter, found[i], area, out PlayerHealth player);
                // Colliders whose verdict does not pass are kept. A passing Chip verdict damages
                // the player here even though its collider is dropped.
                if (!DimensionDamage.Passes(verdict)) Solid.Add(found[i]);
                else if (verdict == Verdict.Chip && decided) DimensionDamage.ChipByProjectile(player, projectile);
            }
            // Returns the original array when nothing was dropped, which saves a copy.
            if (Solid.Count == found.Length) return found;
            Collider[] kept = Solid.ToArray();
            Solid.Clear();
            return kept;
        }
        catch (Exception e) { WarnOnce(e); return found; }
    }

    // Moves a ray's hit past the players it passes through.
    private static bool PastSpirits(Vector3 origin, Vector3 direction, ref RaycastHit hit, float maxDistance, int layerMask, Component projectile, bool area)
    {
        try
        {
            if (projectile == null) return true;
            Transform shooter = ShooterOf(projectile);
            Verdict verdict = Judge(projectile, shooter, hit.collider, area, out PlayerHealth _);
            if (!DimensionDamage.Passes(verdict)) return true;
            if (verdict == Verdict.Chip && DecidedHere(projectile, shooter)) DimensionDamage.ChipByProjectile(TrickShots.PlayerOf(hit.collider), projectile);
            // A second, full cast is needed because Physics.Raycast reports only the nearest hit.
            RaycastHit[] all = Physics.RaycastAll(origin, direction, maxDistance, layerMask);
            int first = -1;
            for (int i = 0; i < all.Length; i++)
                if (first < 0 || all[i].distance < all[first].distance)
                    if (!DimensionDamage.Passes(Judge(projectile, shooter, all[i].collider, area, out PlayerHealth _))) first = i;
            // If every collider passes, the hit is cleared and the ray counts as a miss.
            hit = first >= 0 ? all[first] : default;
            return first >= 0;
        }
        catch (Exception e) { WarnOnce(e); return true; }
    }

    private static void WarnOnce(Exception e)
    {
        // Later failures are not logged, and the caller still falls back to the game's own result
        // each time.
        if (_warned) return;
        _warned = true;
        Plugin.Log.LogWarning("Trick Shots: the rule could not be applied to a projectile (it hit by the game's normal rules): " + e);
    }

    public static UnityEngine.Collider[] OverlapSphere(UnityEngine.Vector3 position, float radius, int layerMask, object source)
        => Overlap(position, radius, layerMask, source, false);

    /// <summary>
    /// Same as OverlapSphere, but players are judged as caught in an area.
    /// </summary>
    public static UnityEngine.Collider[] OverlapSphereArea(UnityEngine.Vector3 position, float radius, int layerMask, object source)
        => Overlap(position, radius, layerMask, source, true);

    /// <summary>
    /// The dimension filter runs first, then the trick-shot rule on whatever is left. For example,
    /// with no Portal, finding a wall, the shooter and two colliders of player B keeps the wall and
    /// the shooter, and reports B once as ignored.
    /// </summary>
    private static UnityEngine.Collider[] Overlap(UnityEngine.Vector3 position, float radius, int layerMask, object source, bool area)
    {
        Collider[] found = Physics.OverlapSphere(position, radius, layerMask);
        if (DimensionEffects.Needed) SpiritProjectiles.Look(source as Component);
        // Filtering is skipped when dimensions cannot differ, or when nothing was found.
        if (found.Length > 0 && PortalGun.DimensionOf.CanDiffer) found = WithoutSpirits(found, source as Component, area);
        if (found.Length == 0 || !TrickShots.RuleOn) return found;
        try
        {
            Component projectile = source as Component;
            int portals = PortalsOf(projectile);
            Transform shooter = ShooterOf(projectile);
            Kept.Clear();
            Told.Clear();
            for (int i = 0; i < found.Length; i++)
            {
                PlayerHealth player = TrickShots.PlayerOf(found[i]);
                bool foreign = player != null && !IsShooter(player, shooter);
                // The shooter's own colliders and non-player colliders always stay in; other
                // players stay only if the projectile went through a Portal.
                if (!foreign || portals > 0) Kept.Add(found[i]);
                // Told makes sure that a player with several colliders in the sphere is reported
                // only once.
                if (foreign && !Told.Contains(player)) { Told.Add(player); Tell(projectile, shooter, player, portals); }
            }
            Told.Clear();
            if (Kept.Count == found.Length) return found;
            Collider[] kept = Kept.ToArray();
            Kept.Clear();
            return kept;
        }
        catch (Exception e) { WarnOnce(e); return found; }
    }

    public static bool Raycast(UnityEngine.Vector3 origin, UnityEngine.Vector3 direction, out UnityEngine.RaycastHit hit, float maxDistance, int layerMask, object source)
        => Ray(origin, direction, out hit, maxDistance, layerMask, source, false);

    public static bool RaycastArea(UnityEngine.Vector3 origin, UnityEngine.Vector3 direction, out UnityEngine.RaycastHit hit, float maxDistance, int layerMask, object source)
        => Ray(origin, direction, out hit, maxDistance, layerMask, source, true);

    // Without a Portal, a shot passes through other players to the nearest
    // thing behind them.
    private static bool Ray(UnityEngine.Vector3 origin, UnityEngine.Vector3 direction, out UnityEngine.RaycastHit hit, float maxDistance, int layerMask, object source, bool area)
    {
        bool struck = Physics.Raycast(origin, direction, out hit, maxDistance, layerMask);
        if (DimensionEffects.Needed) SpiritProjectiles.Look(source as Component);
        if (struck && PortalGun.DimensionOf.CanDiffer) struck = PastSpirits(origin, direction, ref hit, maxDistance, layerMask, source as Component, area);
        if (!struck || !TrickShots.RuleOn) return struck;
        try
        {
            Component projectile = source as Component;
            Transform shooter = ShooterOf(projectile);
            PlayerHealth struckPlayer = TrickShots.PlayerOf(hit.collider);
            if (struckPlayer == null || IsShooter(struckPlayer, shooter)) return true;
            int portals = PortalsOf(projectile);
            Tell(projectile, shooter, struckPlayer, portals);
            // A shot that went through a Portal keeps the player it hit.
            if (portals > 0) return true;
            // Casts again for the nearest collider that is not another player, so the shot can
            // land on walls or on the shooter behind them. If none exists, the ray misses.
            RaycastHit[] all = Physics.RaycastAll(origin, direction, maxDistance, layerMask);
            int best = -1;
            for (int i = 0; i < all.Length; i++)
            {
                if (best >= 0 && all[i].distance >= all[best].distance) continue;
                PlayerHealth pl = TrickShots.PlayerOf(all[i].collider);
                if (pl != null && !IsShooter(pl, shooter)) continue;
                best = i;
            }
            hit = best >= 0 ? all[best] : default;
            return best >= 0;
        }
        catch (Exception e) { WarnOnce(e); return struck; }
    }

    // The game's methods that hurt by overlap and raycast, with the calls each is expected to
    // hold: overlaps (the first `direct` of them direct hits) and rays (the first one swapped
    // when `carried`).
    private static readonly (Type type, string method, int overlaps, int direct, int rays, bool carried, bool carriedOnly)[] Sites =
    [
        (typeof(PredictedProjectile), nameof(PredictedProjectile.HandleCollision), 3, 1, 2, true, true),
        (typeof(RebondBalle), nameof(RebondBalle.HandleCollision), 1, 1, 1, false, false),
        (typeof(BumpBullet), nameof(BumpBullet.HandleCollision), 2, 1, 0, false, false),
        (typeof(PhysicsGrenade), "RpcLogic___HandleExplosion_*", 1, 0, 1, true, false),
        (typeof(Obus), "RpcLogic___HandleExplosion_*", 1, 0, 0, false, false),
        (typeof(ShrapnelBallistic), nameof(ShrapnelBallistic.Explode), 1, 0, 1, true, false),
        (typeof(ProximityMine), nameof(ProximityMine.HandleExplosion), 1, 0, 0, false, false),
        (typeof(HandGrenade), nameof(HandGrenade.HandleExplosion), 1, 0, 0, false, false),
        (typeof(HandGrenadeTwo), nameof(HandGrenadeTwo.HandleExplosion), 1, 0, 0, false, false)
    ];

    /// <summary>
    /// These are resolved in Apply before any patch is made, and SwapCalls compares calls against
    /// them while Harmony patches.
    /// </summary>
    private static MethodInfo _unityOverlap;
    private static MethodInfo _overlapStandIn;
    private static MethodInfo _overlapAreaStandIn;
    private static MethodInfo _unityRaycast;
    private static MethodInfo _raycastStandIn;
    private static MethodInfo _raycastAreaStandIn;

    // The calls swapped in each patched method, and what was expected of it.
    private static readonly Dictionary<MethodBase, (int overlaps, int rays)> Swapped = new();
    /// <summary>
    /// Apply writes a target's entry before patching it, because the transpiler runs inside Patch
    /// and reads that target's expectations. A missing entry reads as all zeros: every overlap
    /// becomes an area one and no ray is swapped.
    /// </summary>
    private static readonly Dictionary<MethodBase, (int direct, int rays, bool carried, bool carriedOnly)> Wanted = new();

    // A method declared on the type itself, found by name. A name ending in an
    // asterisk stands for the first method with that beginning, which is how
    // the game names an RPC.
    private static MethodInfo Find(Type type, string name)
    {
        if (!name.EndsWith("*", StringComparison.Ordinal)) return type.GetMethod(name, Declared);
        string prefix = name[..^1];
        return type.GetMethods(Declared).FirstOrDefault(m => m.Name.StartsWith(prefix, StringComparison.Ordinal));
    }

    private const string HandoffMethodPrefix = "RpcLogic___Shoot_";

    /// <summary>
    /// The overlap calls up to `direct` become OverlapSphere and any later ones become
    /// OverlapSphereArea. Only the first raycast is swapped, and only if the site is carried and
    /// the method has exactly the expected number of raycasts. For PredictedProjectile that gives
    /// one direct overlap, two area overlaps and a swapped first ray. PhysicsGrenade gets one area
    /// overlap and a RaycastArea.
    /// </summary>
    private static IEnumerable<CodeInstruction> SwapCalls(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        List<CodeInstruction> list = instructions.ToList();
        _ = Wanted.TryGetValue(original, out var expected);
        int rays = list.Count(c => Calls(c, _unityRaycast));
        // If the game's method has a different number of raycasts, none of them is swapped.
        bool swapRay = expected.carried && rays == expected.rays;
        int overlaps = 0;
        int raycasts = 0;
        int raysSeen = 0;
        for (int i = 0; i < list.Count; i++)
        {
            MethodInfo standIn = null;
            if (Calls(list[i], _unityOverlap))
            {
                standIn = overlaps < expected.direct ? _overlapStandIn : _overlapAreaStandIn;
                overlaps++;
            }
            else if (Calls(list[i], _unityRaycast) && raysSeen++ == 0 && swapRay)
            {
                standIn = expected.carriedOnly ? _raycastStandIn : _raycastAreaStandIn;
                raycasts++;
            }
            if (standIn == null) continue;
            // The original call turns into ldarg.0 and keeps its labels, so jumps still land on
            // it, and its arguments stay on the stack. The new call then consumes them together
            // with the pushed source.
            CodeInstruction call = new(OpCodes.Call, standIn);
            // End-of-exception-block markers move to the new call so that a try block that ended
            // at the original call still ends after its replacement.
            call.blocks.AddRange(list[i].blocks.Where(b => b.blockType == ExceptionBlockType.EndExceptionBlock));
            list[i].blocks.RemoveAll(b => b.blockType == ExceptionBlockType.EndExceptionBlock);
            list[i].opcode = OpCodes.Ldarg_0;
            list[i].operand = null;
            // Pre-increment steps over the inserted call, so it is not examined again.
            list.Insert(++i, call);
        }
        // Records what was actually swapped, for Apply to compare.
        Swapped[original] = (overlaps, raycasts);
        return list;
    }

    // The same method, also when it was loaded as a different MethodInfo.
    private static bool Calls(CodeInstruction instruction, MethodInfo method)
    {
        if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) return false;
        if (instruction.operand is not MethodInfo called) return false;
        if (called == method) return true;
        return called.DeclaringType == method.DeclaringType
            && called.Name == method.Name
            && called.GetParameters().Select(p => p.ParameterType).SequenceEqual(method.GetParameters().Select(p => p.ParameterType));
    }

    /// <summary>
    /// A failure at any site is logged and skipped, so the other sites and the handoff postfix are
    /// still patched.
    /// </summary>
    public static void Apply(Harmony harmony)
    {
        // Only these exact overloads are swapped: OverlapSphere(Vector3, float, int) and
        // Raycast(Vector3, Vector3, out RaycastHit, float, int).
        _unityOverlap = typeof(Physics).GetMethod(nameof(Physics.OverlapSphere), [typeof(Vector3), typeof(float), typeof(int)]);
        _unityRaycast = typeof(Physics).GetMethod(nameof(Physics.Raycast), [typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int)]);
        _overlapStandIn = typeof(TrickShotExplosions).GetMethod(nameof(OverlapSphere), BindingFlags.Public | BindingFlags.Static);
        _raycastStandIn = typeof(TrickShotExplosions).GetMethod(nameof(Raycast), BindingFlags.Public | BindingFlags.Static);
        _overlapAreaStandIn = typeof(TrickShotExplosions).GetMethod(nameof(OverlapSphereArea), BindingFlags.Public | BindingFlags.Static);
        _raycastAreaStandIn = typeof(TrickShotExplosions).GetMethod(nameof(RaycastArea), BindingFlags.Public | BindingFlags.Static);
        if (_unityOverlap == null || _unityRaycast == null)
        {
            Plugin.Log.LogWarning("Trick Shots: projectiles and explosions NOT held to the rule, Unity's OverlapSphere / Raycast were not found");
            return;
        }
        HarmonyMethod transpiler = new(typeof(TrickShotExplosions), nameof(SwapCalls));
        foreach (var (type, name, overlaps, direct, rays, carried, carriedOnly) in Sites)
        {
            MethodInfo target = Find(type, name);
            if (target == null)
            {
                Plugin.Log.LogWarning($"Trick Shots: NOT patched {type.Name}.{name} (method not found; the game has changed)");
                continue;
            }
            try
            {
                Wanted[target] = (direct, rays, carried, carriedOnly);
                // Removes any earlier result so that one from a previous Apply is not read.
                Swapped.Remove(target);
                harmony.Patch(target, transpiler: transpiler);
                // Compares what was swapped with what was expected.
                var got = Swapped.Where(kv => kv.Key.DeclaringType == target.DeclaringType && kv.Key.Name == target.Name)
                                 .Select(kv => kv.Value).FirstOrDefault();
                string shape = $"{type.Name}.{target.Name} ({got.overlaps} overlaps, {got.rays} rays)";
                // The expected ray count is 1 for a carried site and 0 otherwise, so
                // PredictedProjectile, which lists 2 rays, expects one swap. If the transpiler did
                // not run, got is (0, 0).
                if (got.overlaps == overlaps && got.rays == (carried ? 1 : 0))
                    Plugin.Log.LogInfo($"Trick Shots: patched {shape}");
                else
                    Plugin.Log.LogWarning($"Trick Shots: patched {shape} but expected {overlaps} overlaps, {(carried ? 1 : 0)} rays; the game has changed, this weapon may hurt players without a Trick shot");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Trick Shots: NOT patched {type.Name}.{target.Name}: {e.Message}"); }
        }
        // Carries the Portal count across a grenade's handoff.
        try
        {
            // The method is found by prefix, like the RPCs above.
            MethodInfo handoff = Find(typeof(BallisticPathFollowSyncer), HandoffMethodPrefix + "*");
            if (handoff == null)
            {
                Plugin.Log.LogWarning($"Trick Shots: NOT patched BallisticPathFollowSyncer.{HandoffMethodPrefix}* (method not found; the game has changed)");
                return;
            }
            // A postfix runs after the game has registered the new syncer under the id, which
            // AfterGrenadeHandoff looks up.
            harmony.Patch(handoff,
                postfix: new HarmonyMethod(typeof(TrickShotExplosions), nameof(AfterGrenadeHandoff)));
            Plugin.Log.LogInfo($"Trick Shots: patched BallisticPathFollowSyncer.{handoff.Name} (postfix)");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Trick Shots: NOT patched BallisticPathFollowSyncer.{HandoffMethodPrefix}*: {e.Message}"); }
    }
}
