using System;
using BepInEx.Configuration;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// A headshot with a Portal Gun sucks the victim into a Portal of that shot's colour and throws them out of
    /// the shooter's other Portal, when that Portal is placed. A head is the game's "Head_Col" or "Neck_1_Col"
    /// collider on a player's hurtbox layer.
    /// </summary>
    internal static class HeadshotWarp
    {
        private const int PlayerHurtBoxLayer = 11;
        private const float DefaultLaunchSpeed = 16f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _launchSpeed;  // each player's own config

        /// <summary>Whether Portal Gun headshots warp; on unless the config turns it off.</summary>
        public static bool Enabled { get { return _enabled == null || _enabled.Value; } }

        public static void Init(ConfigFile config)
        {
            _enabled = config.Bind("HeadshotWarp", "Enabled", true,
                "A Portal Gun headshot sucks the player into a Portal of the shot's colour and throws them out of the shooter's other Portal (when it is placed). Decided by the shooter's client.");
            _launchSpeed = config.Bind("HeadshotWarp", "LaunchSpeed", DefaultLaunchSpeed,
                new ConfigDescription("How fast (m/s) a warped player is thrown out of the exit Portal. Read by the warped player's client.", new AcceptableValueRange<float>(3f, 40f)));
        }

        /// <summary>The first thing a ray through <paramref name="origin"/> along <paramref name="dir"/> hits, when that is a hurtable player's head.</summary>
        public static bool FindHead(Vector3 origin, Vector3 dir, float reach, GameObject shooterRoot, Weapon gun,
            out PlayerHealth victim, out Vector3 point)
        {
            victim = null;
            point = default;
            // Triggers are included, and the hits come back unordered, hence the sort by distance.
            var hits = Physics.RaycastAll(origin, dir, reach, PortalPlacement.ShotMask(gun), QueryTriggerInteraction.Collide);
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            var shooterTransform = shooterRoot != null ? shooterRoot.transform : null;
            foreach (var hit in hits)
            {
                var col = hit.collider;
                // The shooter's own colliders never block or count.
                if (shooterTransform != null && col.transform.IsChildOf(shooterTransform)) continue;
                var health = PlayerOf(col);
                if (health == null) { if (col.isTrigger) continue; return false; }      // a trigger is passed; anything else is in the way
                if (col.gameObject.layer != PlayerHurtBoxLayer) continue;   // the invisible collider that holds them up
                // The nearest hurtbox decides: a body hit in front of the head ends the search
                // with no warp.
                if (!IsHead(col)) return false;
                victim = health;
                point = hit.point;
                return true;
            }
            return false;
        }

        /// <summary>Only a collider named "Head_Col" or "Neck_1_Col" counts as a head.</summary>
        private static bool IsHead(Collider col)
        {
            return col.name == "Head_Col" || col.name == "Neck_1_Col";
        }

        private static PlayerHealth PlayerOf(Collider col)
        {
            var root = col.transform.root;
            // Looks for a root tagged "Player" first, and otherwise searches the collider's
            // parents.
            return root.CompareTag("Player") && root.TryGetComponent<PlayerHealth>(out var p) ? p : col.GetComponentInParent<PlayerHealth>();
        }

        /// <summary>Throws this client's local player out of the shooter's other Portal; returns why not, or null when it did.</summary>
        public static string Arrive(GameObject shooter, bool shotIsB)
        {
            // Runs on the victim's client, so the launch speed comes from that player's config.
            var fpc = GameAccess.LocalPlayer();
            if (fpc == null) return "no local player";
            // The exit is the shooter's Portal of the other colour: a Portal A shot exits through
            // Portal B.
            var other = PortalManager.Find(shooter, !shotIsB);
            if (other == null) return "the shooter has no Portal " + (shotIsB ? "A" : "B");
            var health = fpc.GetComponent<PlayerHealth>();
            // Without a PlayerHealth the death check is skipped.
            if (health != null && health.sync___get_value_health() <= 0f) return "the player is dead";
            if (!fpc.sync___get_value_canMove()) return "the player cannot move (frozen)";

            // Falls back to the same 16 m/s as the config default when Init has not run.
            var speed = _launchSpeed != null ? _launchSpeed.Value : DefaultLaunchSpeed;
            if (!Traversal.Catapult(fpc, other, speed)) return "the player's controller is off";
            return null;
        }
    }
}
