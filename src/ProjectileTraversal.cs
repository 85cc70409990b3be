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

    private const float ExitLead = 1.05f;

    /// <summary>
    /// Only types with direction, move rate, physics flag and force are registered. Radius, last
    /// position and damage are optional and fall back or are skipped when absent.
    /// </summary>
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
        if (k.Direction == null || k.MoveRate == null || k.UsePhysics == null || k.Force == null) return false;
        Kinds[type] = k;
        return true;
    }

    public static void BeforeUpdate(MonoBehaviour __instance)
    {
        Carry(__instance);
        SpiritProjectiles.Look(__instance);
    }

    private static void Carry(MonoBehaviour __instance)
    {
        var mouths = PortalPhysics.CurrentMouths();
        if (mouths.Count == 0) return;
        if (!Kinds.TryGetValue(__instance.GetType(), out var k)) return;

        // The stored direction carries the speed as its length. A near-zero length is left alone
        // rather than normalised.
        var speed = (Vector3)k.Direction.GetValue(__instance);
        var speedScalar = speed.magnitude;
        if (speedScalar < 0.0001f) return;
        var direction = speed / speedScalar;
        var meterPerSecond = speedScalar *
            ((bool)k.UsePhysics.GetValue(__instance)
                ? (float)k.Force.GetValue(__instance)
                : (float)k.MoveRate.GetValue(__instance));

        var radius = k.Radius != null ? (float)k.Radius.GetValue(__instance) : 0.2f;
        // The look-ahead covers two frames of flight plus the radius and a 0.2 m margin. At 50
        // m/s, 0.02 s frames and radius 0.2: 50*0.02*2+0.2+0.2 = 2.4 m.
        var travel = Mathf.Max(meterPerSecond, 0f) * Time.deltaTime * 2f + radius + 0.2f;

        var t = __instance.transform;
        var dimension = TrickShotExplosions.DimensionOf(__instance);

        if (!PortalPhysics.NextMouth(mouths, t.position, direction, travel, out var mouth,
                out var at, dimension))
            return;

        var position = t.position + direction * at;
        var through = 0f;
        // A map teleporter reports the shot at its entry and again at its exit, with the same
        // damage. Portals report nothing.
        if (mouth is MapTeleporter)
        {
            through = k.Damage != null ? (float)k.Damage.GetValue(__instance) : 0f;
            MapTeleporters.ShotThrough(position, through);
        }
        mouth.Carry(ref position, ref direction);
        if (mouth is MapTeleporter)
        {
            MapTeleporters.ShotThrough(position, through);
        }

        const float lead = ExitLead;
        // The shot is put 1.05 m past the exit mouth rather than on it.
        var exit = position + direction * lead;

        // The speed keeps its size; only its heading turns.
        k.Direction.SetValue(__instance, direction * speedScalar);
        // The previous position is moved just behind the exit, so it no longer lies back on the
        // entry side.
        k.LastPosition?.SetValue(__instance, exit - direction * 0.01f);
        t.SetPositionAndRotation(exit, Quaternion.LookRotation(direction));

        var portal = TrickShotExplosions.Mark(__instance, (mouth as LinkedPortalMouth)?.IsDoor == true);
        Plugin.Log.LogInfo($"Shoot-through: {__instance.name} went through a {(mouth is MapTeleporter ? "Map Teleporter" : "Portal")} at {meterPerSecond:F1} m/s (Portal {portal} of its flight)");
    }
}
