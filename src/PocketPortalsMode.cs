using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace PortalGun
{
    /// <summary>
    /// Pocket Portals: pressing the Pocket key hands the player the mode's portal gun in both hands, or
    /// the Portal Mine into one hand when the mode's gun is the Mine. A press while a gun it gave is still
    /// on its way does nothing, and with a pair already in hand it gives no second pair. Guns that leave
    /// the hands, or are never picked up, are despawned.
    /// </summary>
    internal sealed class PocketPortalsMode : PortalMode
    {
        public static readonly PocketPortalsMode Instance = new PocketPortalsMode();

        private const string Section = "Portal modes";
        /// <summary>
        /// Presses within this many seconds of a player's last accepted press are ignored.
        /// </summary>
        private const float PressGuard = 0.5f; // seconds
        // A press that came back empty-handed is given up on after a few seconds.
        private const float GiveTimeout = 6f;

        // Null until Init binds it.
        private static ConfigEntry<Key> _key;
        /// <summary>The bound Pocket key, None when unbound. Read for the key conflict check.</summary>
        public static Key Key => _key == null ? Key.None : _key.Value;

        /// <summary>Every Pocket Portal Gun spawned and not yet given back, with who asked.</summary>
        private static readonly List<PocketGun> Guns = new List<PocketGun>();
        /// <summary>
        /// Keyed by player id and stamped with unscaled time, so time scale does not stretch the
        /// guard.
        /// </summary>
        private static readonly Dictionary<int, float> LastPress = new Dictionary<int, float>();

        public override PortalModeKind Kind => PortalModeKind.PocketPortals;
        public override string Name => "Pocket Portals";

        public static void Init(ConfigFile config)
        {
            _key = config.Bind(Section, "PocketPortalKey", Key.G,
                "Pocket Portals: the Pocket key. Press it to get the Mode Portal Gun in your hands, whatever you hold. None turns it off.");
            PortalModes.Register(Instance);
        }

        public static string Describe() => $"{Guns.Count} Pocket Portal Gun(s) tracked";

        // --- Client input ---

        public static void ClientTick()
        {
            if (_key == null || _key.Value == Key.None || ModeClient.State.Mode != PortalModeKind.PocketPortals) return;
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !keyboard[_key.Value].wasPressedThisFrame) return;
            PauseManager pause = PauseManager.Instance;
            // No request goes out while chatting, paused, frozen or without a local player. The
            // server checks the mode and the player's state again for itself.
            if ((pause != null && (pause.chatting || pause.pause)) || ModeClient.LocalFrozen
                || GameAccess.LocalPlayer() == null) return;
            ModeNet.SendRequest(ModeRequest.PocketKey);
        }

        // --- Server ---

        internal static void OnPocketKey(int playerId)
        {
            // Only the server acts. The mode is checked again because a request can arrive after
            // the mode has changed.
            if (!ModeNet.IsServer || PortalModes.Active != Instance) return;

            float now = Time.unscaledTime;
            float last;
            if (LastPress.TryGetValue(playerId, out last) && now - last < PressGuard) return;
            // The press is stamped before the alive check, so a press made while dead still starts
            // the guard.
            LastPress[playerId] = now;

            ModePlayer player;
            if (!ModePlayers.TryGet(playerId, out player) || !player.Alive) return;

            // Sweeps first, so a gun that was lost or never picked up does not block this press.
            Sweep();
            // A gun still on its way blocks the press; a pair already in hand only blocks another pair.
            bool holdsPair = false;
            foreach (PocketGun gun in Guns)
                if (gun.PlayerId == playerId)
                {
                    // Any gun of this player that has not reached a hand yet cancels the whole
                    // press, including a Mine press.
                    if (!gun.Held) return;
                    holdsPair = true;
                }

            PortalGunFamily.EnsureBuilt();
            int spawned = 0;
            // The Mine is given even to a player already holding a pair. Only the two-handed guns
            // are blocked by that pair.
            if (PortalModes.Settings.Gun == ModePortalGunChoice.Mine)
                spawned += GiveMine(player);
            else if (!holdsPair)
                spawned += GiveTwoHanded(playerId);
            if (spawned > 0) ModeStats.PocketPull(playerId);
            Plugin.Log.LogInfo($"Pocket Portals: player {playerId} pressed the Pocket key, {spawned} Pocket Portal Gun(s) given");
        }

        private static int GiveTwoHanded(int playerId)
        {
            int spawned = 0;
            if (PortalModes.Settings.Gun == ModePortalGunChoice.Launcher)
                spawned += Track(playerId, ModeWeapons.Give(playerId, PortalGunFamily.Prefab(PortalGunKind.Launcher), true));
            else
                spawned += Track(playerId, ModeWeapons.Give(playerId, PortalGunFamily.Prefab(PortalGunKind.Rail), true));
            return spawned;
        }

        private static int GiveMine(ModePlayer player)
        {
            FishNet.Object.NetworkObject right, left;
            ModeWeapons.Hands(player, out right, out left);

            bool rightIsPocket = IsPocketGun(right, player.Id);
            bool leftIsPocket = IsPocketGun(left, player.Id);
            // The same object in both hands means one item held with both hands.
            bool sameObject = right != null && right == left; // both of the game's hands on one object

            bool mineGoesRight;
            if (rightIsPocket) mineGoesRight = true;          // the right hand is the Pocket one: keep it there
            else if (leftIsPocket) mineGoesRight = false;     // the left hand is: keep it there
            else if (sameObject || right == null) mineGoesRight = true;
            else mineGoesRight = false;

            int spawned = Track(player.Id, ModeWeapons.Give(player.Id, PortalGunFamily.Prefab(PortalGunKind.Mine), mineGoesRight));
            Plugin.Log.LogInfo($"Pocket Portals: player {player.Id} hands before: right {Describe(right, rightIsPocket)}, left {Describe(left, leftIsPocket)}; Portal Mine to the {(mineGoesRight ? "right" : "left")} hand");
            return spawned;
        }

        private static bool IsPocketGun(FishNet.Object.NetworkObject nob, int playerId)
        {
            if (nob == null) return false;
            foreach (PocketGun gun in Guns)
                if (gun.PlayerId == playerId && gun.Object == nob) return true;
            return false;
        }

        private static string Describe(FishNet.Object.NetworkObject nob, bool pocket)
        {
            if (nob == null) return "empty";
            return pocket ? "Pocket Portal Gun" : nob.name;
        }

        private static int Track(int playerId, FishNet.Object.NetworkObject nob)
        {
            // A failed give returns 0 and is not tracked.
            if (nob == null) return 0;
            // The give-up time uses scaled time, unlike the press guard. Example: a gun given at
            // t=10 is despawned after t=16 if it was never picked up.
            Guns.Add(new PocketGun { Object = nob, PlayerId = playerId, GiveUpAt = Time.time + GiveTimeout });
            return 1;
        }

        /// <summary>
        /// Both this and OnTakeOver only stop tracking. Neither despawns the guns.
        /// </summary>
        public override void OnTakeSpawn() => Forget();

        public override void ServerTick()
        {
            Sweep();
        }

        public override void OnTakeOver() => Forget();

        /// <summary>
        /// Drops guns that are gone, and despawns the ones that left the hands that held them or were
        /// never picked up in time.
        /// </summary>
        private static void Sweep()
        {
            // Walks backwards so that RemoveAt does not skip the element after a removed one.
            for (int i = Guns.Count - 1; i >= 0; i--)
            {
                PocketGun gun = Guns[i];
                // A gun that is already gone is dropped without being despawned again.
                if (gun.Object == null || !gun.Object.IsSpawned) { Guns.RemoveAt(i); continue; }

                ModePlayer player;
                if (ModePlayers.TryGet(gun.PlayerId, out player) && ModeWeapons.Holds(player, gun.Object.gameObject))
                {
                    // Held stays true once set, so from then on leaving the hands despawns the gun
                    // at the next sweep.
                    gun.Held = true;
                    continue;
                }
                if (!gun.Held && Time.time <= gun.GiveUpAt) continue;

                Guns.RemoveAt(i);
                Plugin.Log.LogInfo($"Pocket Portals: player {gun.PlayerId}'s Pocket Portal Gun (object {gun.Object.ObjectId}) " +
                                   (gun.Held ? "left their hands" : "was never picked up") + ", despawning it");
                ModeWeapons.TakeBack(gun.Object, "despawned by Pocket Portals");
            }
        }

        private static void Forget()
        {
            Guns.Clear();
            // Clearing LastPress too means the first press after a reset is never held back by the
            // guard.
            LastPress.Clear();
        }

        private sealed class PocketGun
        {
            public FishNet.Object.NetworkObject Object;
            public int PlayerId;
            public bool Held;       // grabbed at least once
            public float GiveUpAt;
        }
    }
}
