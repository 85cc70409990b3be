using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    /// The two worlds a player can stand in.
    internal enum Dimension : byte
    {
        /// <summary>
        /// Real is 0, so a default Dimension value is Real.
        /// </summary>
        Real = 0,
        Pale = 1
    }

    /// Where everyone is, so the rest of the dimension mode's code can ask here rather than keep
    /// its own set. The host is the authority; clients follow his messages and snapshots.
    internal static class Dimensions
    {
        /// For a presentation that must re-evaluate when a host snapshot changes the state.
        public static event Action<int, Dimension> Changed;
        /// Fires when a player is locked out of the Pale (ApplyEjection and ApplySnapshot fire it).
        public static event Action<int> Ejected;
        /// <summary>
        /// Bumped on every change to either set, so a reader can detect any change by comparing it,
        /// without subscribing.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Only the Pale is stored; an id that is absent is in the Real world.
        /// </summary>
        private static readonly HashSet<int> PaleIds = new HashSet<int>();
        private static readonly HashSet<int> LockedIds = new HashSet<int>();
        // A player's own change is applied at once, and a snapshot that was already on its way
        // may still carry his old answer: for a short while snapshots leave him alone.
        private static int _heldPlayer = -1;
        /// <summary>
        /// Measured in unscaled time, so a changed time scale does not stretch or shorten the hold.
        /// </summary>
        private static float _heldUntil;

        /// Where a player stands. Everyone starts in the Real world.
        public static Dimension Of(int playerId)
        {
            // Any unknown id reads as Real.
            return PaleIds.Contains(playerId) ? Dimension.Pale : Dimension.Real;
        }
        public static Dimension Of(GameObject body) { return Of(ModePlayers.IdOf(body)); }
        /// Where the local player stands.
        public static Dimension OfLocal { get { return Of(ModePlayers.LocalId()); } }

        /// The other of the two worlds.
        public static Dimension Other(Dimension dimension)
        {
            return DimensionRule.Other(dimension);
        }

        /// <summary>Whether the host has locked this player out of the Pale for the rest of the
        /// Take. Cleared when the Take's dimensions reset.</summary>
        public static bool IsLocked(int playerId) { return LockedIds.Contains(playerId); }
        public static bool LocalLocked { get { return LockedIds.Contains(ModePlayers.LocalId()); } }

        /// A portal can place you in two dimensions only in a dimension mode, where there is a Pale
        /// to send you to.
        public static bool Possible
        {
            get
            {
                return DimensionMode.Chosen || ModeClient.State.Mode == PortalModeKind.Dimension
                    || (DebugCommands.On && GameAccess.InExplorationMap());
            }
        }
        public static IReadOnlyCollection<int> InPale { get { return PaleIds; } }
        public static IReadOnlyCollection<int> Locked { get { return LockedIds; } }

        /// Writes one player's world. True only when it changed something; a second broadcast of
        /// the same answer changes nothing.
        internal static bool Apply(int playerId, Dimension dimension, string why)
        {
            // Negative ids are ignored; -1 also marks "nobody held" below.
            if (playerId < 0)
            {
                return false;
            }

            // Add and Remove return false when nothing changes, so a repeated answer neither bumps
            // Version nor fires Changed.
            bool changed = dimension == Dimension.Pale ? PaleIds.Add(playerId) : PaleIds.Remove(playerId);
            if (!changed)
            {
                return false;
            }

            Version++;
            Plugin.Log.LogInfo($"Dimensions: player {playerId} is now in {Name(dimension)} ({why})");
            Changed?.Invoke(playerId, dimension);
            return true;
        }

        /// Applies one ejection's worth of state: back to the Real world, then the lock that keeps
        /// him out of the Pale for the rest of the Take. Ejected fires only when the lock is new,
        /// since a snapshot may have locked him already.
        internal static void ApplyEjection(int playerId)
        {
            if (playerId < 0)
            {
                return;
            }

            // Moved to the Real world before the lock check, so the move happens even when a
            // snapshot has already locked him.
            Apply(playerId, Dimension.Real, "ejected from the Pale");
            if (!LockedIds.Add(playerId))
            {
                return;
            }

            Version++;
            Plugin.Log.LogInfo($"Dimensions: player {playerId} is locked out of the Pale for the rest of the Take");
            Ejected?.Invoke(playerId);
        }

        /// Applies the player's own answer and holds it against snapshots that started out before
        /// it: a snapshot that was already on its way can name the answer he had until a moment ago.
        internal static void ApplyOwn(int playerId, Dimension dimension, string why)
        {
            _heldPlayer = playerId;
            // The hold lasts 1.5 s. Only one player is held at a time, and a second call moves the
            // hold to the new player.
            _heldUntil = Time.unscaledTime + 1.5f;
            Apply(playerId, dimension, why);
        }

        internal static void ApplySnapshot(List<int> pale, List<int> locked)
        {
            // Locks the snapshot carries that have not been heard of yet.
            for (int i = 0; i < locked.Count; i++)
            {
                // A snapshot only ever adds locks; only Reset removes them.
                if (!LockedIds.Contains(locked[i]))
                {
                    LockedIds.Add(locked[i]);
                    Version++;
                    Plugin.Log.LogInfo($"Dimensions: player {locked[i]} is locked out of the Pale (host snapshot)");
                    Ejected?.Invoke(locked[i]);
                }
            }

            // The held player is left alone in both directions.
            int held = Time.unscaledTime < _heldUntil ? _heldPlayer : -1;
            // Out first, then in.
            var leaving = new List<int>();
            // Collected first because Apply removes from PaleIds, and changing a HashSet while
            // enumerating it throws.
            foreach (int id in PaleIds)
            {
                if (id != held && !pale.Contains(id))
                {
                    leaving.Add(id);
                }
            }

            for (int i = 0; i < leaving.Count; i++)
            {
                Apply(leaving[i], Dimension.Real, "host snapshot");
            }

            for (int i = 0; i < pale.Count; i++)
            {
                if (pale[i] != held)
                {
                    Apply(pale[i], Dimension.Pale, "host snapshot");
                }
            }
        }

        /// Everyone back to the Real world and every lock cleared, so the next Take does not
        /// begin in the Pale.
        public static void Reset(string why)
        {
            // Clearing the locks fires neither Ejected nor Changed; only Version moves.
            if (LockedIds.Count > 0)
            {
                LockedIds.Clear();
                Version++;
            }

            if (PaleIds.Count == 0)
            {
                return;
            }

            // Copied for the same reason: Apply removes from PaleIds.
            var ids = new List<int>(PaleIds);
            for (int i = 0; i < ids.Count; i++)
            {
                Apply(ids[i], Dimension.Real, why);
            }
        }

        public static string Name(Dimension dimension)
        {
            return dimension == Dimension.Pale ? "the Pale" : "Real";
        }

        /// How much further the Pale carries you per stride than the Real world.
        public static float SpeedBoost = 1.15f;
    }
}
