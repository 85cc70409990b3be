using System.Collections.Generic;
using BepInEx.Configuration;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace PortalGun
{
    // DIMENSION mode: while it runs, a player holds (or toggles) a key to be given a Door Gun by the
    // host. What they held in their hands is stashed when the key goes down and given back when they
    // let go, when their Door lands, or when the Gun leaves their hands. A Gun that is never picked
    // up, or that leaves its owner's hands, is despawned by the host.
    internal sealed class DimensionMode : PortalMode
    {
        public static readonly DimensionMode Instance = new DimensionMode();

        public override PortalModeKind Kind => PortalModeKind.Dimension;
        public override string Name => "Dimension mode";

        private const string Section = "Dimensions";
        // A second key-down from the same player this soon after the last one is ignored.
        private const float PressGuard = 0.4f;
        // A Gun that was never picked up is despawned after this long.
        private const float GiveTimeout = 6f;

        // ----- the config, read at init (Init) -----
        private static ConfigEntry<Key> _key;                // the hold-for-one-Gun key
        private static ConfigEntry<Key> _toggle;             // the press-to-keep-one key
        private static ConfigEntry<Key> _toggleBeside;       // the press-to-keep-one key while both modes can use the same one
        private static ConfigEntry<float> _spiritChance;     // the chance a spawning weapon is a Spirit gun

        // ----- host side -----
        private sealed class KeyGun
        {
            public NetworkObject Object;
            public int PlayerId;          // the one who pressed the key
            public bool Held;             // they have been seen with it in their hands
            public float GiveUpAt;        // it is gone by now if they never picked it up
        }
        private static readonly List<KeyGun> Guns = new List<KeyGun>();
        private static readonly Dictionary<int, float> LastPress = new Dictionary<int, float>();

        // player -> the objectIds they put away, server-side only.
        private static readonly Dictionary<int, List<int>> Stashes = new Dictionary<int, List<int>>();

        // ----- client side -----
        private enum KeyState { Idle, Waiting, Holding }
        private static KeyState _state = KeyState.Idle;
        private static float _deadline;
        private static float _restoreBy;       // when the restore stops trying
        private static float _restoreFrom;     // not before this, so the client's physics settles first
        private static Portal _doorBefore;     // the landed door the player had when the Gun came, if any
        private static bool _toggled;          // the Gun was taken out with the toggle key: keeps it out from there
        private static Vector3 _doorBeforeAt;  // where that landed door was, so a Door landing in a new spot still counts
        private static bool _pendingRestore;
        // the local stash: objectId, and whether it was in the right hand
        private static readonly List<System.ValueTuple<int, bool>> LocalStash = new List<System.ValueTuple<int, bool>>();
        // Debug: holds the Gun out as if the key were down.
        internal static bool DebugHeld;

        // LeftAlt unless configured.
        public static Key Key => _key != null ? _key.Value : Key.LeftAlt;
        public static Key ToggleKey
        {
            get
            {
                Key key = _toggle != null ? _toggle.Value : Key.G;
                // Shared binding for two different jobs: Planar opens its Door Gun and Pocket
                // Portals opens a pocket portal. While Pocket Portals is on and its key is the same
                // as this one, the toggle moves to DoorGunToggleKeyWithPocketPortals (H by default).
                if ((ModeClient.State.Mode == PortalModeKind.PocketPortals
                        || PortalModeSettings.Current.Mode == PortalModeKind.PocketPortals)
                    && key != Key.None
                    && key == PocketPortalsMode.Key) return _toggleBeside != null ? _toggleBeside.Value : Key.H;
                return key;
            }
        }

        static string KeyName(Key key)
        {
            if (key == Key.None) return null;
            // Either Alt key shows as [ALT]; an unbound key gives null, which ControlName leaves
            // out.
            return IsAlt(key) ? "[ALT]" : "[" + key.ToString().ToUpperInvariant() + "]";
        }
        // What the keys do, for display.
        public static string ControlName
        {
            get
            {
                string hold = KeyName(Key), toggle = KeyName(ToggleKey);
                if (hold != null && toggle != null) return "hold " + hold + " or press " + toggle;
                if (hold != null) return "hold " + hold;
                if (toggle != null) return "press " + toggle;
                return "(unbound)";
            }
        }

        static bool IsAlt(Key key) => key == Key.LeftAlt || key == Key.RightAlt; // Alt is two keys; either works

        static bool KeyHeld(Keyboard keyboard)
        {
            if (keyboard == null || Key == Key.None) return false;
            // Alt is checked on both Alt keys, since a LeftAlt binding also stands for RightAlt.
            return IsAlt(Key) ? keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed
                              : keyboard[Key].isPressed;
        }
        static bool KeyPressed(Keyboard keyboard)
        {
            if (keyboard == null || Key == Key.None) return false;
            return IsAlt(Key) ? keyboard.leftAltKey.wasPressedThisFrame || keyboard.rightAltKey.wasPressedThisFrame
                              : keyboard[Key].wasPressedThisFrame;
        }
        static bool TogglePressed(Keyboard keyboard)
        {
            Key key = ToggleKey;
            // A toggle key equal to the hold key is ignored, so one key never both holds and
            // toggles.
            if (keyboard == null || key == Key.None || key == Key) return false;
            return IsAlt(key) ? keyboard.leftAltKey.wasPressedThisFrame || keyboard.rightAltKey.wasPressedThisFrame
                              : keyboard[key].wasPressedThisFrame;
        }

        /// <summary>
        /// Clamped to 0..1, so 1.5 acts as 1 and -0.2 as 0; 0.08 is used before Init.
        /// </summary>
        public static float SpiritChance => _spiritChance != null ? Mathf.Clamp01(_spiritChance.Value) : 0.08f;

        public static bool Running => PortalModes.Active == Instance;
        // Chosen is what the host picked in the mode settings.
        public static bool Chosen => PortalModeSettings.Current.Mode == PortalModeKind.Dimension;

        // ----- the config -----

        public static void Init(ConfigFile config)
        {
            _key = config.Bind(Section, "DoorGunHoldKey", Key.LeftAlt,
                "Dimension mode: hold this key for the Door Gun (LeftAlt: either Alt key); your weapons " +
                "come back when you let go or your Door lands. None: no key.");
            _toggle = config.Bind(Section, "DoorGunToggleKey", Key.G,
                "Dimension mode: press this key to take the Door Gun out, and again to put it away (or " +
                "let your Door land). None: no toggle.");
            _toggleBeside = config.Bind(Section, "DoorGunToggleKeyWithPocketPortals", Key.H,
                "Dimension mode: the Door Gun's toggle key while Pocket Portals is also on and its " +
                "PocketPortalKey is the same as DoorGunToggleKey.");
            _spiritChance = config.Bind(Section, "RealSpiritGunChance", 0.08f,
                "Dimension mode, matches you host: the chance that a weapon spawning in Real is a " +
                "Spirit gun instead (0 to 1).");
            PortalModes.Register(Instance);
        }

        // ----- PortalMode -----

        public override void OnTakeSpawn()
        {
            // Host entries are dropped at spawn and at the end, so no Gun, stash or press time
            // carries into the next round.
            Forget();
            TrickShotsPool.LogOnce(SceneManager.GetActiveScene().name);
        }

        public override void OnTakeStarted()
        {
            // An infinite phase never runs out; the tick alone decides what happens.
            PhaseClock.Start(
                new Phase(Section, float.PositiveInfinity) // watched by the tick, no timer
            );
        }

        public override void ServerTick()
        {
            Sweep();
        }

        public override void OnTakeOver()
        {
            Forget();
        }

        // ----- the host's key hooks -----

        // One weapon was put away by a player: note it and stash it on the host.
        internal static void OnStash(int playerId, int objectId)
        {
            if (!ModeNet.IsServer || !Running) return;
            NetworkObject network = Spawned(objectId);
            // Only spawned item objects are stashed; unknown ids or non-items are ignored.
            if (network == null || network.GetComponent<ItemBehaviour>() == null) return;
            if (!Stashes.TryGetValue(playerId, out List<int> stash)) Stashes[playerId] = stash = new List<int>();
            // An id already in the stash is not listed twice, though the host is told again.
            if (!stash.Contains(objectId)) stash.Add(objectId);
            DimensionNet.HostStash(playerId, objectId, true);
        }

        // The key came down (a client's message, server only).
        internal static void OnKeyDown(int playerId)
        {
            if (!ModeNet.IsServer || !Running) return;
            float now = Time.unscaledTime;
            // The guard time is stamped before the alive and lock checks, so a refused press also
            // starts the 0.4 s window. It uses unscaled time, so time scale does not change it.
            if (LastPress.TryGetValue(playerId, out float last) && now - last < PressGuard) return;
            LastPress[playerId] = now;

            if (!ModePlayers.TryGet(playerId, out ModePlayer player) || !player.Alive) return;
            // Locked-out players never get a Gun; anything they stashed comes back.
            if (Dimensions.IsLocked(playerId))
            {
                // A locked player still has their stash given back, so weapons stashed before the
                // lock are not lost.
                Plugin.Log.LogInfo($"Dimension mode: player {playerId} is locked out of the Pale, no Door Gun given");
                Unstash(playerId, "locked out");
                return;
            }
            // Already out with a Gun.
            Sweep();
            // Sweep runs first so an entry whose Gun is gone or dropped does not block a new Gun;
            // at most one Gun per player is tracked.
            foreach (KeyGun gun in Guns) if (gun.PlayerId == playerId) return;
            PortalGunFamily.EnsureBuilt();
            NetworkObject gift = ModeWeapons.Give(playerId, PortalGunFamily.Prefab(PortalGunKind.Door), true);

            if (gift != null)
            {
                Guns.Add(new KeyGun
                {
                    Object = gift,
                    PlayerId = playerId,
                    GiveUpAt = Time.time + GiveTimeout
                });
            }
            Plugin.Log.LogInfo($"Dimension mode: player {playerId} pressed the Door Gun key, " + (gift != null ? "a Door Gun given" : "nothing given") + $", {(Stashes.TryGetValue(playerId, out List<int> stash) ? stash.Count : 0)} weapon(s) stashed");
        }

        // The key came up (a client's message, server only).
        internal static void OnKeyUp(int playerId)
        {
            // Unlike the key-down, this does not require the mode to be running, so a key-up that
            // arrives after the mode stopped still gives the weapons back.
            if (!ModeNet.IsServer) return;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = Guns.Count - 1; i >= 0; i--)
            {
                if (Guns[i].PlayerId != playerId) continue;
                if (Guns[i].Object != null && Guns[i].Object.IsSpawned)
                    ModeWeapons.Vanish(Guns[i].Object, $"player {playerId}'s Door Gun put away");
                Guns.RemoveAt(i);
            }
            Unstash(playerId, "the Door Gun was put away");
        }

        private static void Unstash(int playerId, string why)
        {
            if (!Stashes.TryGetValue(playerId, out List<int> stash)) return;
            // The entry is removed before the weapons go back; the loop uses the local list, so
            // this does not disturb it.
            Stashes.Remove(playerId);
            foreach (int objectId in stash)
                DimensionNet.HostStash(playerId, objectId, false);
            Plugin.Log.LogInfo($"Dimension mode: player {playerId}'s {stash.Count} stashed weapon(s) back ({why})");
        }

        // Host tick: drop Guns their owner is not holding (they put it down without going through the
        // key, or it was never picked up), and give weapons back to anyone whose player died.
        private static void Sweep()
        {
            for (int i = Guns.Count - 1; i >= 0; i--)
            {
                KeyGun entry = Guns[i];
                // A Gun that is already despawned is just forgotten, with nothing to vanish.
                if (entry.Object == null || !entry.Object.IsSpawned)
                {
                    Guns.RemoveAt(i);
                    continue;
                }
                bool held = ModePlayers.TryGet(entry.PlayerId, out ModePlayer owner)
                    && ModeWeapons.Holds(owner, entry.Object.gameObject);
                if (held)
                {
                    entry.Held = true;
                }
                else if (entry.Held || Time.time > entry.GiveUpAt)
                {
                    Guns.RemoveAt(i);
                    Plugin.Log.LogInfo($"Dimension mode: player {entry.PlayerId}'s Door Gun (object {entry.Object.ObjectId}) " +
                        (entry.Held ? "left their hands" : "was never picked up") + ", despawning it");
                    ModeWeapons.Vanish(entry.Object, "despawned by the Door Gun key");
                }
            }

            if (Stashes.Count == 0) return;
            // Dead players are collected first because Unstash removes from Stashes, which cannot
            // change while its keys are being enumerated.
            var gone = new List<int>();
            foreach (int playerId in Stashes.Keys)
            {
                // Anything put away with a body that died comes back to the player.
                if (!ModePlayers.TryGet(playerId, out ModePlayer player) || !player.Alive)
                    gone.Add(playerId);
            }
            foreach (int playerId in gone) Unstash(playerId, "their player died");
        }

        private static void Forget()
        {
            Guns.Clear();
            LastPress.Clear();
            Stashes.Clear();
        }

        private static NetworkObject Spawned(int objectId)
        {
            NetworkManager nm = ModeNet.Manager();
            return nm != null && nm.ServerManager.Objects.Spawned.TryGetValue(objectId, out NetworkObject network) ? network : null;
        }

        // ----- status text -----

        public static string Describe()
        {
            int stashed = 0;
            // The count covers every player's stash on this peer, which is only filled on the
            // host.
            foreach (List<int> stash in Stashes.Values) stashed += stash.Count;
            return $"{Guns.Count} Door Gun(s) from the key, {stashed} weapon(s) stashed; this peer: " + ClientDescribe();
        }

        // ----- client tick -----

        private static string ClientDescribe() =>
            $"key {_state}, {LocalStash.Count} weapon(s) in the local stash" + (_pendingRestore ? ", taking them back" : "");

        public static void ClientTick()
        {
            // While a restore is pending, keys are not read at all; it ends when every weapon is
            // back or after 3 s.
            if (_pendingRestore) { TakeStashBack(); return; }

            // Leaving the mode or losing the body resets without a restore, and the local stash is
            // cleared.
            if (ModeClient.State.Mode != PortalModeKind.Dimension) { if (_state != KeyState.Idle) Reset("the mode ended"); return; }
            FirstPersonController body = GameAccess.LocalPlayer();
            if (body == null) { if (_state != KeyState.Idle) Reset("no body"); return; }

            Keyboard keyboard = Keyboard.current; // the game's own input system
            bool pressedToggle = TogglePressed(keyboard);
            bool pressedHold = KeyPressed(keyboard);
            // Pressing the hold key while the Gun is out turns a toggle into a hold, so letting
            // that key go then puts the Gun away.
            if (_state != KeyState.Idle && pressedHold)
                _toggled = false;               // the hold key ends a toggle
            bool effectiveHeld  = DebugHeld || _toggled || KeyHeld(keyboard);        // hold to keep the weapon out
            // Debug fakes the press only while Idle, so it fires once per Gun rather than every
            // frame.
            bool effectivePress = DebugHeld ? _state == KeyState.Idle                // debug fakes a key press once at the start
                                 : pressedHold || pressedToggle;
            // This runs before the state switch, so a second toggle press puts the Gun away from
            // either Waiting or Holding.
            if (_state != KeyState.Idle && pressedToggle && _toggled)
            {
                Release("toggle key pressed again");
                return;
            }

            switch (_state)
            {
                case KeyState.Idle:
                    if (effectivePress)
                    {
                        // When both keys go down in the same frame, the hold key wins and nothing
                        // is kept out.
                        _toggled = !DebugHeld && !pressedHold && pressedToggle;
                        Press(body);
                    }
                    break;

                case KeyState.Waiting:
                    if (HoldsDoorGun(body))
                    {
                        _state = KeyState.Holding;
                        _doorBefore = PortalManager.FindDoor(body.gameObject);
                        _doorBeforeAt = _doorBefore != null ? _doorBefore.Pose.Position : Vector3.zero;
                    }
                    else if (Time.time > _deadline || !effectiveHeld)
                        Release("the Door Gun never came" + (effectiveHeld ? "" : " (key let go)"));
                    break;

                case KeyState.Holding:
                    Portal door = PortalManager.FindDoor(body.gameObject);
                    // A landed Door counts as new if it is a different portal, or the same portal
                    // moved more than 0.1 units (squared distance 0.01), so re-placing one Door is
                    // still caught.
                    if (door != null && (door != _doorBefore || (door.Pose.Position - _doorBeforeAt).sqrMagnitude > 0.01f))
                        Release("the Door landed"); // the same portal in a new spot is a new Door landing too
                    else if (!effectiveHeld)
                        Release("key let go");
                    else if (!HoldsDoorGun(body))
                        Release("the Door Gun left the hands"); // thrown away or put down
                    break;
            }
        }

        private static void Press(FirstPersonController body)
        {
            // Not while chatting, paused or frozen.
            PauseManager pause = PauseManager.Instance;
            // A press that is blocked here leaves the state Idle, so the next press tries again.
            if ((pause != null && (pause.chatting || pause.pause)) || ModeClient.LocalFrozen) return;
            if (Dimensions.LocalLocked)
            {
                DimensionHud.Refuse();
                // Without this, a refused debug press would count as a held key and re-press every
                // frame.
                DebugHeld = false; // a debug press that is refused does not hold a phantom gun out
                return;
            }
            PlayerPickup pickup = body.playerPickupScript;
            // Each press starts an empty stash, so only what is held now is recorded.
            LocalStash.Clear();
            if (pickup != null)
            {
                // Both hands are stashed, so nothing held fires ahead of the Door Gun.
                GameObject inHand = pickup.sync___get_value_objInHand();
                GameObject left = pickup.sync___get_value_objInLeftHand();
                Add(inHand, true);
                // When the same object is in both hands it is stashed once, as the right hand.
                if (left != inHand) Add(left, false);
            }
            int[] ids = new int[LocalStash.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = LocalStash[i].Item1;

            // Told to the host, then dropped locally.
            foreach (int objectId in ids) ModeNet.SendRequest(ModeRequest.DoorStash, objectId);
            if (ids.Length > 0) ModeClient.DropSilently(ids);
            foreach (int objectId in ids) DimensionItems.SetStashed(objectId, true, "stashed by the local player");
            ModeNet.SendRequest(ModeRequest.DoorKeyDown);
            _state = KeyState.Waiting;
            // The client waits as long as the host keeps an unclaimed Gun, 6 s.
            _deadline = Time.time + GiveTimeout;
            Plugin.Log.LogInfo($"Dimension mode: Door Gun key down, {ids.Length} weapon(s) stashed");
        }

        // A held weapon to stash, except the Door Gun itself.
        private static void Add(GameObject held, bool right)
        {
            // The Door Gun itself is never stashed, so pressing with it in hand does not put it
            // away.
            if (held == null || held.GetComponent<DoorGunWeapon>() != null) return;
            NetworkObject network = held.GetComponent<NetworkObject>();
            if (network != null) LocalStash.Add(new System.ValueTuple<int, bool>(network.ObjectId, right));
        }

        private static bool HoldsDoorGun(FirstPersonController body)
        {
            PlayerPickup pickup = body.playerPickupScript;
            if (pickup == null) return false;
            GameObject held = pickup.sync___get_value_objInHand();
            return held != null && held.GetComponent<DoorGunWeapon>() != null;
        }

        private static void Release(string why)
        {
            FirstPersonController body = GameAccess.LocalPlayer();
            // The Gun still in hand is dropped first.
            if (body != null && body.playerPickupScript != null && HoldsDoorGun(body))
            {
                // HoldsDoorGun has just checked that the hand holds a Door Gun, so objInHand is
                // not null here.
                NetworkObject gun = body.playerPickupScript.sync___get_value_objInHand().GetComponent<NetworkObject>();
                if (gun != null) ModeClient.DropSilently(new[] { gun.ObjectId });
            }
            ModeNet.SendRequest(ModeRequest.DoorKeyUp);
            foreach (System.ValueTuple<int, bool> stashed in LocalStash)
            {
                // The stashed mark is cleared at once; picking the weapons up again waits for
                // TakeStashBack.
                DimensionItems.SetStashed(stashed.Item1, false, "taken back");
            }
            _state = KeyState.Idle;
            DebugHeld = false; // debug-only; an ordinary close never sets it
            _toggled = false;
            _pendingRestore = LocalStash.Count > 0;
            // Restore waits at least 0.25 s and gives up 3 s after the release.
            _restoreFrom = Time.time + 0.25f;
            _waitLogged = false;
            _restoreBy = Time.time + 3f;
            Plugin.Log.LogInfo($"Dimension mode: Door Gun put away ({why}), {LocalStash.Count} weapon(s) to take back");
        }

        // The wait for the fire buttons is logged once per restore.
        private static bool _waitLogged;

        // Either fire button down (above 0.1) holds the restore back, so the press that put the
        // Gun away does not become a shot from the restored weapon.
        private static bool FireHeld(FirstPersonController body)
        {
            float fire1 = body.fire1 != null ? body.fire1.ReadValue<float>() : 0f;
            float fire2 = body.fire2 != null ? body.fire2.ReadValue<float>() : 0f;
            // The wait is logged only once it has lasted over 1 s past _restoreFrom, that is 1.25
            // s after the release.
            if ((fire1 > 0.1f || fire2 > 0.1f) && !_waitLogged && Time.time > _restoreFrom + 1f)
            {
                _waitLogged = true;
                Plugin.Log.LogInfo($"Dimension mode: waiting for the fire buttons to come up before giving the weapons back (fire1 {fire1:0.##}, fire2 {fire2:0.##})");
            }
            return fire1 > 0.1f || fire2 > 0.1f;
        }

        // Restore goes through ModeClient.HoldAgain; the loop stops at the deadline.
        private static void TakeStashBack()
        {
            FirstPersonController body = GameAccess.LocalPlayer();
            NetworkManager nm = ModeNet.Manager();
            // No body or no network manager also ends the restore, and the queue is dropped.
            if (body == null || nm == null || Time.time > _restoreBy)
            {
                if (LocalStash.Count > 0) Plugin.Log.LogInfo($"Dimension mode: {LocalStash.Count} stashed weapon(s) not taken back");
                LocalStash.Clear();
                _pendingRestore = false;
                return;
            }
            if (Time.time < _restoreFrom || FireHeld(body)) return;

            while (LocalStash.Count > 0)
            {
                (int objectId, bool right) = LocalStash[0];
                // A weapon no longer spawned on this client is dropped from the queue so it cannot
                // stall the rest.
                if (!nm.ClientManager.Objects.Spawned.TryGetValue(objectId, out NetworkObject network) || network == null)
                {
                    Plugin.Log.LogInfo($"Dimension mode: stashed weapon {objectId} is gone (an empty gun the game removed?)");
                    LocalStash.RemoveAt(0);
                    continue;
                }
                // When the hand is not ready, the rest of the stash stays queued in order and
                // _pendingRestore stays true, so the next tick carries on from here.
                if (!ModeClient.HoldAgain(body, network.gameObject, right)) return; // hand not ready, next tick
                LocalStash.RemoveAt(0);
            }
            _pendingRestore = false;
        }

        private static void Reset(string why)
        {
            _state = KeyState.Idle;
            _toggled = false;
            DebugHeld = false;
            LocalStash.Clear();
            _pendingRestore = false;
            Plugin.Log.LogInfo("Dimension mode: Door Gun key reset (" + why + ")");
        }

    }
}
