/*
 * Carries projectiles of registered types through portal mouths before each frame's own move.
 * Register reads a type's fields by reflection once and caches them. BeforeUpdate runs Carry, then
 * SpiritProjectiles.Look. Carry takes the speed from the direction vector's length and the type's
 * rate, looks for a mouth within this frame's reach, and moves the projectile out the far side
 * with its direction turned. A type must be registered before its projectiles are carried.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PortalGun;

internal static class ProjectileTraversal
{
    private sealed class Kind
    {
        public FieldInfo Direction;
        public FieldInfo MoveRate;
        public FieldInfo UsePhysics;
        public FieldInfo Force;
        public FieldInfo Radius;
        public FieldInfo LastPosition;
        public FieldInfo Damage;
    }

    private static readonly Dictionary<Type, Kind> Kinds = new();

    /// <summary>
    /// Metres past the exit point, along the new direction, where the projectile is placed.
    /// </summary>
    private const float ExitLead = 1.05f;

    public static bool Register(Type type)
    {
        var k = new Kind
        {
            Direction = type.GetField("_direction", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            MoveRate = type.GetField("MOVE_RATE", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            UsePhysics = type.GetField("usePhysics", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            Force = type.GetField("_force", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            Radius = type.GetField("radius", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            LastPosition = type.GetField("lastPosition", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            Damage = type.GetField("damage", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
        };
        // Only these four fields are required; a missing Radius, LastPosition or Damage falls back
        // to a default or is skipped.
        if (k.Direction == null || k.MoveRate == null || k.UsePhysics == null || k.Force == null) return false;
        Kinds[type] = k;
        return true;
    }

    public static void BeforeUpdate(MonoBehaviour __instance)
    {
        Carry(__instance);
        SpiritProjectiles.Look(__instance);
    }

    private static void Carry(MonoBehaviour projectile)
    {
        var mouths = PortalPhysics.CurrentMouths();
        if (mouths.Count == 0) return;
        if (!Kinds.TryGetValue(projectile.GetType(), out var k)) return;

        var scaledDirection = (Vector3)k.Direction.GetValue(projectile);
        // The stored direction holds the speed scale in its length, so a near-zero vector is left
        // alone.
        var speedFactor = scaledDirection.magnitude;
        if (speedFactor < 0.0001f) return;
        var direction = scaledDirection / speedFactor;
        // For example, length 2 with physics on and force 10 gives 20 m/s.
        var meterPerSecond = speedFactor *
            ((bool)k.UsePhysics.GetValue(projectile)
                ? (float)k.Force.GetValue(projectile)
                : (float)k.MoveRate.GetValue(projectile));

        var radius = k.Radius != null ? (float)k.Radius.GetValue(projectile) : 0.2f;
        // At 20 m/s, a 0.02 s frame and radius 0.2, the reach is 0.8 + 0.2 + 0.2 = 1.2 m.
        var travel = Mathf.Max(meterPerSecond, 0f) * Time.deltaTime * 2f + radius + 0.2f;

        var t = projectile.transform;
        var dimension = TrickShotExplosions.DimensionOf(projectile);

        if (!PortalPhysics.NextMouth(mouths, t.position, direction, travel, out var mouth,
                out var at, dimension))
            return;

        var position = t.position + direction * at;
        var damage = 0f;
        if (mouth is MapTeleporter)
        {
            damage = k.Damage != null ? (float)k.Damage.GetValue(projectile) : 0f;
            // Map teleporters get ShotThrough twice with the same damage: once where the
            // projectile enters and once where it leaves.
            MapTeleporters.ShotThrough(position, damage);
        }
        mouth.Carry(ref position, ref direction);
        if (mouth is MapTeleporter)
        {
            MapTeleporters.ShotThrough(position, damage);
        }

        var exit = position + direction * ExitLead;

        // Keeps the original speed scale on the turned direction.
        k.Direction.SetValue(projectile, direction * speedFactor);
        // The last position is set a centimetre behind the exit.
        k.LastPosition?.SetValue(projectile, exit - direction * 0.01f);
        t.SetPositionAndRotation(exit, Quaternion.LookRotation(direction));

        var portalCount = TrickShotExplosions.Mark(projectile, (mouth as LinkedPortalMouth)?.IsDoor == true);
        Plugin.Log.LogInfo($"Shoot-through: {projectile.name} went through a {(mouth is MapTeleporter ? "Map Teleporter" : "Portal")} at {meterPerSecond:F1} m/s (Portal {portalCount} of its flight)");
    }
}
