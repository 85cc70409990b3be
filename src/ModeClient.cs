using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace PortalGun;

/// <summary>
///     This computer's side of a Portal Mode: the state the host reports, the commands it sends
///     (go back to spawn, receive a weapon, drop what you are holding, vanish a barrel, clear
///     Portals, die, show a card), and the local player effects — freeze in place, no walking
///     while frozen, and being returned to spawn when a rule makes falling a death.
/// </summary>
internal static class ModeClient
{
    /// <summary>Seconds a given weapon may take to become visible before the give is given up on.</summary>
    private const float GiveTimeout = 6f;

    /// <summary>Below this height, under "Falls into the void" rooms, the player is sent back to spawn.</summary>
    private const float VoidHeight = -250f;

    /// <summary>
    /// One weapon waiting to be put in hand. Entries are handled one at a time, oldest first, at
    /// most one per frame.
    /// </summary>
    private sealed class PendingGive
    {
        public int   ObjectId;
        public bool  RightHand;
        public float GiveUpAt;
        /// <summary>
        /// Counts the frames in which the object was found spawned and client-initialized. The
        /// pick-up runs on the third one.
        /// </summary>
        public int   FramesSeen;
    }

    /// <summary>The host's current state. Read-only for the rest of the mod.</summary>
    public static readonly ModeState State = new();

    /// <summary>
    /// This starts as the signature of an empty state, so a first report of "no mode" is not logged
    /// as a change.
    /// </summary>
    private static string _signature        = new ModeState().Signature();
    private static float  _phaseEndsAt;
    private static readonly List<PendingGive> Gives      = [];

    private static FirstPersonController _body;
    private static Vector3               _spawnPosition;
    private static Quaternion            _spawnRotation;

    private static bool    _pendingSpawn;
    private static Vector3 _pendingSpawnPosition;
    private static Quaternion _pendingSpawnRotation;

    private static bool    _frozenApplied;
    private static Vector3 _frozenAt;

    /// <summary>A soundless one-frame clip kept swapped onto the dropper while the mode takes things away.</summary>
    private static AudioClip _silence;

    /// <summary>Seconds left in the running phase (0 with no phase).</summary>
    public static float PhaseRemaining => State.PhaseRunning ? Mathf.Max(0f, _phaseEndsAt - Time.time) : 0f;

    /// <summary>This computer is frozen right now.</summary>
    public static bool LocalFrozen { get; private set; }

    /// <summary>This computer is blindfolded right now.</summary>
    public static bool LocalBlindfolded { get; private set; }

    // ---- Host reports ----------------------------------------------------------------------

    /// <summary>A state report arrived.</summary>
    internal static void TakeState(BinaryReader reader)
    {
        State.Read(reader);
        // This is refreshed on every report, even an unchanged one, so the local countdown follows
        // the host's clock rather than drifting.
        _phaseEndsAt = Time.time + State.PhaseRemaining;

        string text = State.Signature();
        // The signature leaves out the seconds remaining, so a report that only advances the
        // countdown stops here without logging.
        if (text == _signature)
            return;
        _signature = text;

        Plugin.Log.LogInfo($"Portal modes: state now mode {State.Mode}, phase " +
                           $"{(State.PhaseRunning ? $"'{State.PhaseName}' {State.PhaseRemaining:0.#} s" : "none")}, " +
                           $"no damage {State.NoDamage}, void rescue {State.VoidRescue}, placement locked {State.PlacementLocked}, " +
                           $"keep Pairs {State.KeepPairsOfDeadOwners}, trick shots only {State.TrickShotsOnly}, " +
                           $"frozen [{string.Join(",", State.Frozen)}], blindfolded [{string.Join(",", State.Blindfolded)}]");
    }

    // ---- Host commands ---------------------------------------------------------------------

    /// <summary>A weapon the host already gave to somebody is held in the visible hand till it shows up.</summary>
    internal static void GiveLocal(int objectId, bool rightHand) =>
        Gives.Add(new PendingGive { ObjectId = objectId, RightHand = rightHand, GiveUpAt = Time.time + GiveTimeout });

    /// <summary>A command aimed at a player (or, with -1, at every open computer) arrived.</summary>
    internal static void Run(ModeCommand command, int playerId, int[] ids, string text)
    {
        // A negative player id means the command is for every computer.
        bool mine = playerId < 0 || playerId == ModePlayers.LocalId();

        switch (command)
        {
            // Kill and MoveSpawn also require a real player id, so a broadcast (-1) can never kill
            // everyone or move everyone's spawn.
            case ModeCommand.SendToSpawn when mine:
            {
                GoToSpawn("sent back by the mode");
                break;
            }

            // ids[0] is the networked object id and a non-zero ids[1] means the right hand. A
            // shorter array is ignored.
            case ModeCommand.Give when mine && ids.Length >= 2:
            {
                Gives.Add(new PendingGive { ObjectId = ids[0], RightHand = ids[1] != 0, GiveUpAt = Time.time + GiveTimeout });
                break;
            }

            // This is not filtered by player. Each computer drops only what it actually holds from
            // the list.
            case ModeCommand.DropObjects:
            {
                DropHeld(ids);
                break;
            }

            case ModeCommand.VanishObjects:
            {
                // The object is hidden before the silent drop, so it does not show or sound in the
                // instant it leaves the hand.
                Hide(ids);
                DropHeld(ids, silently: true);
                break;
            }

            case ModeCommand.ClearPair:
            {
                PortalShell.ClearAll("a Portal Pair was cleared by the mode");
                PortalManager.ClearPairOf(playerId, "cleared by the mode");
                break;
            }

            case ModeCommand.ClearAllPortals:
            {
                PortalShell.ClearAll("cleared by the mode");
                PortalManager.ClearAll("cleared by the mode", true);
                break;
            }

            case ModeCommand.Kill when mine && playerId >= 0:
            {
                Die(text);
                break;
            }

            case ModeCommand.Summary:
            {
                ModeCards.ShowSummary(text);
                break;
            }

            case ModeCommand.ForcedTaunt:
            {
                // With no ids, the value 100 is passed.
                HiderLook.PlayForcedTaunt(playerId, ids.Length > 0 ? ids[0] : 100);
                break;
            }

            case ModeCommand.MoveSpawn when mine && playerId >= 0:
            {
                // The new spawn is only stored here and applied in Tick once a body exists. A pose
                // that fails to decode is ignored.
                if (ModePlayers.TryDecodePose(text, out var position, out var rotation))
                {
                    _pendingSpawn = true;
                    _pendingSpawnPosition = position;
                    _pendingSpawnRotation = rotation;
                }

                break;
            }
        }
    }

    // ---- Local effects ---------------------------------------------------------------------

    /// <summary>Runs every frame: keeps the mode's view here up to date and enforces it.</summary>
    public static void Tick()
    {
        // Disconnected: forget the host's state so the next session is reported afresh.
        if (_signature != DefaultSignature && !ModeNet.IsServer && ModeNet.IsOffline)
        {
            // Pending gives are dropped as well, since their object ids belong to the session that
            // just ended.
            State.Reset();
            _signature = DefaultSignature;
            Gives.Clear();
            Plugin.Log.LogInfo("Portal modes: disconnected, state cleared");
        }

        FirstPersonController body = GameAccess.LocalPlayer();
        // A different body (or none) means the player respawned or left. The old freeze anchor no
        // longer applies.
        if (!ReferenceEquals(body, _body))
        {
            _body = body;
            _frozenApplied = false;
            if (body != null)
            {
                // The spawn point is taken from where the new body first appears, keeping yaw only
                // so the player stands upright.
                _spawnPosition = body.transform.position;
                _spawnRotation = Quaternion.Euler(0f, body.transform.eulerAngles.y, 0f);
                ClearCorpses();
            }
        }

        // This runs after the body-change block, so a moved spawn overrides the position just
        // captured from the new body.
        if (_pendingSpawn && body != null)
        {
            _pendingSpawn = false;
            _spawnPosition = _pendingSpawnPosition;
            _spawnRotation = _pendingSpawnRotation;
            GoToSpawn("spawn point moved by the mode");
        }

        int localId = ModePlayers.LocalId();
        // Without a body or a known local id, nothing counts as frozen or blindfolded.
        LocalFrozen = body != null && localId >= 0 && State.Frozen.Contains(localId);
        LocalBlindfolded = body != null && localId >= 0 && State.Blindfolded.Contains(localId);

        if (body == null)
            return;

        // This runs every frame while the rule is on, in addition to RescueFromVoid, which
        // replaces the game's own kill.
        if (State.VoidRescue && body.transform.position.y < VoidHeight)
            GoToSpawn("fell below the map");

        TryGives(body);
    }

    /// <summary>
    ///     Late in the frame, after the game has walked the character like every frame: while
    ///     frozen the character stands still and jumping is off, whatever the keys say.
    /// </summary>
    public static void LateTick()
    {
        FirstPersonController body = _body;
        if (body == null)
            return;

        if (LocalFrozen)
        {
            Vector3 position = body.transform.position;
            if (!_frozenApplied)
            {
                _frozenApplied = true;
                _frozenAt = position;
                Plugin.Log.LogInfo($"Portal modes: frozen at {position:F1}");
            }

            // Jumping is turned off again every frame while frozen, in case the game set it back.
            GameAccess.CanJump(body) = false;

            float dx = position.x - _frozenAt.x, dz = position.z - _frozenAt.z;
            // Only horizontal drift beyond 0.02 units snaps back (squared: 0.0004). Height is
            // kept, so the player can still fall or land.
            if (dx * dx + dz * dz > 0.02f * 0.02f)
            {
                body.transform.position = new Vector3(_frozenAt.x, position.y, _frozenAt.z);
                // Physics must see the moved transform this frame, or the character controller
                // pushes back from the old spot.
                Physics.SyncTransforms();
            }
        }
        else if (_frozenApplied)
        {
            // Jumping is only turned back on if this code turned it off.
            _frozenApplied = false;
            GameAccess.CanJump(body) = true;
            Plugin.Log.LogInfo("Portal modes: unfrozen");
        }
    }

    /// <summary>Called inside <see cref="FirstPersonController.Movement" />: stands the character still while frozen.</summary>
    internal static void CancelWalking(FirstPersonController body)
    {
        if (!LocalFrozen || !ReferenceEquals(body, _body))
            return;
        // The vertical part is kept so gravity keeps acting while walking input is cancelled.
        body.moveDirection = new Vector3(0f, body.moveDirection.y, 0f);
    }

    /// <summary>Called in place of the kill-under-the-map for "Falls into the void" rooms.</summary>
    internal static bool RescueFromVoid(FirstPersonController body)
    {
        // Returning false lets the game kill the player as usual. Only the local body is ever
        // rescued.
        if (!State.VoidRescue || body == null || !ReferenceEquals(body, _body))
            return false;
        GoToSpawn("fell into the void");
        return true;
    }

    private static void GoToSpawn(string why)
    {
        FirstPersonController body = _body;
        if (body == null)
            return;

        try
        {
            body.transform.SetPositionAndRotation(_spawnPosition, _spawnRotation);
            Physics.SyncTransforms();
            // Pitch is reset while the camera's lean (z) is kept. The stored move directions are
            // recomputed from the new facing.
            body.rotationX = 0f;
            if (body.playerCameraHolder != null)
            {
                float lean = body.playerCameraHolder.transform.localEulerAngles.z;
                body.playerCameraHolder.transform.localRotation = Quaternion.Euler(0f, 0f, lean);
            }

            GameAccess.DirForward(body) = body.transform.TransformDirection(Vector3.forward);
            GameAccess.DirRight(body) = body.transform.TransformDirection(Vector3.right);
            // Every stored force and velocity is cleared so no momentum from before carries over
            // to the spawn.
            body.moveDirection = Vector3.zero;
            body.force = Vector3.zero;
            body.forceFactor = 0f;
            body.forceAdded = Vector3.zero;
            GameAccess.BFactor(body) = 0f;
            GameAccess.BDirection(body) = Vector3.zero;
            GameAccess.BForceFinal(body) = Vector3.zero;
            body.customForceFinal = Vector3.zero;
            if (body.customForceScript != null)
                GameAccess.Impact(body.customForceScript) = Vector3.zero;
            // Zeroing the fall distance keeps the teleport from counting as a fall.
            GameAccess.FallDistance(body) = 0f;
            // If the player is still frozen, the freeze is re-anchored at the spawn rather than
            // pulling them back.
            _frozenAt = _spawnPosition;
            Traversal.Reset();

            Plugin.Log.LogInfo($"Portal modes: back at spawn {_spawnPosition:F1} ({why})");
        }
        catch (Exception error)
        {
            Plugin.Log.LogError($"Portal modes: could not send the player back to spawn: {error}");
        }
    }

    /// <summary>
    ///     Puts a weapon the host gave in the visible hand once its objects exist here, by running the
    ///     game's own pick-up logic on it with the client-side sync variables set — the same end state
    ///     a normal pick-up has, so the weapon works like any other.
    /// </summary>
    private static void TryGives(FirstPersonController body)
    {
        if (Gives.Count == 0)
            return;

        var manager = ModeNet.Manager();
        if (manager == null)
            return;

        var pending = Gives[0];
        bool done = false;

        if (Time.time > pending.GiveUpAt)
        {
            Plugin.Log.LogWarning($"Portal modes: the weapon given by the mode (object {pending.ObjectId}) never arrived in hand");
            done = true;
        }
        else if (manager.ClientManager.Objects.Spawned.TryGetValue(pending.ObjectId, out var networked) &&
                 networked != null && networked.ClientInitialized)
        {
            // Waiting three frames after the object is initialized gives its components time to be
            // ready here.
            if (++pending.FramesSeen >= 3)
            {
                try
                {
                    // False means a hand could not be emptied yet, so the entry stays and is
                    // retried next frame until its timeout.
                    done = PickUp(body, networked.gameObject, pending.RightHand);
                }
                catch (Exception error)
                {
                    Plugin.Log.LogError($"Portal modes: could not take the given weapon in hand: {error}");
                    // A failing pick-up is dropped rather than retried, so one bad object cannot
                    // block later gives.
                    done = true;
                }
            }
        }

        if (done)
            Gives.RemoveAt(0);
    }

    /// <summary>Drops what this computer is holding (when asked nothing in particular, everything it holds that the mode can take).</summary>
    private static void DropHeld(int[] objectIds, bool silently = false)
    {
        FirstPersonController body = _body;
        if (body == null || body.playerPickupScript == null)
            return;

        var pickup = body.playerPickupScript;

        // A vanishing weapon drops without a sound: the pick-up's drop and switch clips are
        // swapped for silence and put back afterwards.
        object previousDrop = null, previousSwitch = null;
        if (silently)
        {
            // The clip is created once (1 sample, 1 channel, 44100 Hz) and reused for every silent
            // drop.
            if (_silence == null)
                _silence = AudioClip.Create("Portal modes silence", 1, 1, 44100, false);
            // If the game lacks these fields, the reflection handles are null and the drop simply
            // plays its normal sounds.
            previousDrop = DropClipField?.GetValue(pickup);
            previousSwitch = SwitchClipField?.GetValue(pickup);
            DropClipField?.SetValue(pickup, _silence);
            SwitchClipField?.SetValue(pickup, _silence);
        }

        try
        {
            // The left hand is dropped first. The right hand is checked again after its first
            // drop, and dropped a second time if it still holds a listed object.
            if (IsOneOf(pickup.sync___get_value_objInLeftHand(), objectIds))
                pickup.LeftHandDrop();
            if (IsOneOf(pickup.sync___get_value_objInHand(), objectIds))
                pickup.RightHandDrop();
            if (IsOneOf(pickup.sync___get_value_objInHand(), objectIds))
                pickup.RightHandDrop();
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning($"Portal modes: could not drop a weapon the mode takes away: {error.Message}");
        }
        finally
        {
            // The original clips are restored even if a drop threw.
            if (silently)
            {
                DropClipField?.SetValue(pickup, previousDrop);
                SwitchClipField?.SetValue(pickup, previousSwitch);
            }
        }
    }

    /// <summary>Makes given objects invisible here — "the weapon vanishes".</summary>
    private static void Hide(int[] objectIds)
    {
        var manager = ModeNet.Manager();
        if (manager == null)
            return;

        foreach (int id in objectIds)
        {
            if (!manager.ClientManager.Objects.Spawned.TryGetValue(id, out var networked) || networked == null)
                continue;

            // Inactive children are included, and colliders are turned off too, so the object can
            // no longer be seen, lit, touched or picked up here.
            foreach (var renderer in networked.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            foreach (var light in networked.GetComponentsInChildren<Light>(true))
                light.enabled = false;
            foreach (var collider in networked.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;

            // A barrel that has already landed must never play its thud here, even after a teleport
            // moves it — the flag is the game's own once-per-object guard.
            foreach (var item in networked.GetComponentsInChildren<ItemBehaviour>(true))
                LandingPlayedField?.SetValue(item, true);

            foreach (var sound in networked.GetComponentsInChildren<AudioSource>(true))
                sound.mute = true;
        }
    }

    private static bool IsOneOf(GameObject held, int[] objectIds)
    {
        // An empty hand, or an object without a NetworkObject, never matches.
        var networked = held != null ? held.GetComponent<NetworkObject>() : null;
        return networked != null && Array.IndexOf(objectIds, networked.ObjectId) >= 0;
    }

    private static void ClearCorpses()
    {
        // Bodies are cleared only while a mode is on and on the exploration map. All RagdollDress
        // objects in the scene are destroyed, not only the local player's.
        if (State.Mode == PortalModeKind.Off || !GameAccess.InExplorationMap())
            return;

        int cleared = 0;
        foreach (var dress in UnityEngine.Object.FindObjectsOfType<RagdollDress>())
        {
            UnityEngine.Object.Destroy(dress.gameObject);
            cleared++;
        }
        if (cleared > 0)
            Plugin.Log.LogInfo($"Portal modes: cleared {cleared} body(ies) of the last Take");
    }

    /// <summary>
    /// These are looked up once by name and are null when the game lacks them. Every use checks for
    /// that.
    /// </summary>
    private static readonly MethodInfo SetObjectInHandServer =
        AccessTools.Method(typeof(PlayerPickup), "SetObjectInHandServer");

    private static readonly FieldInfo RigBuilderField =
        AccessTools.Field(typeof(PlayerPickup), "RigBuilder");

    private static readonly FieldInfo DropClipField =
        AccessTools.Field(typeof(PlayerPickup), "dropClip");
    private static readonly FieldInfo SwitchClipField =
        AccessTools.Field(typeof(PlayerPickup), "switchWeaponsClip");

    private static readonly FieldInfo LandingPlayedField =
        AccessTools.Field(typeof(ItemBehaviour), "alreadyPlayed");

    internal static void DropSilently(int[] objectIds) => DropHeld(objectIds, silently: true);

    internal static bool HoldAgain(FirstPersonController body, GameObject weaponObject, bool rightHand) =>
        PickUp(body, weaponObject, rightHand);

    /// <summary>Puts a weapon from the room — anyone's, spawned or plain — in the local visible hand.</summary>
    internal static bool DebugPickUp(FirstPersonController body, GameObject weaponObject) =>
        PickUp(body, weaponObject, true);

    /// <summary>Holds a weapon in hand by running the game's own hold-down logic (network calls stub to host-only).</summary>
    private static bool PickUp(FirstPersonController body, GameObject weaponObject, bool rightHand)
    {
        var pickup = body.playerPickupScript;
        var weaponBehaviour = weaponObject.GetComponent<Weapon>();
        var item = weaponObject.GetComponent<ItemBehaviour>();
        if (pickup == null || weaponBehaviour == null || item == null || SetObjectInHandServer == null)
        {
            Plugin.Log.LogWarning("Portal modes: cannot hold the given weapon (game pick-up code not found)");
            // Returning true discards the give instead of retrying a pick-up that can never work.
            return true;
        }

        bool bothHands = weaponBehaviour.requireBothHands;
        bool rightFull = pickup.sync___get_value_hasObjectInHand();
        bool leftFull = pickup.sync___get_value_hasObjectInLeftHand();
        // The left hand has to be free if the weapon needs both hands, goes to the left, or the
        // right hand is already taken.
        bool needLeftHand = bothHands || !rightHand || rightFull;

        if (needLeftHand && leftFull)  pickup.LeftHandDrop();
        if ((bothHands || rightHand) && rightFull) pickup.RightHandDrop();

        // If a drop did not empty the needed hand yet, nothing is set and the caller retries.
        if ((needLeftHand && pickup.sync___get_value_hasObjectInLeftHand()) || ((bothHands || rightHand) && pickup.sync___get_value_hasObjectInHand()))
            return false;

        // The body itself stands in when there is no player camera.
        var cameraObject = body.playerCamera != null ? body.playerCamera.gameObject : body.gameObject;
        var objectTransform = weaponObject.transform;

        if (bothHands || rightHand)
        {
            pickup.sync___set_value_objInHand(weaponObject, true);
            pickup.sync___set_value_hasObjectInHand(true, true);
            SetObjectInHandServer.Invoke(pickup, [weaponObject, objectTransform.position, objectTransform.rotation, cameraObject, true]);
            pickup.SetRightIKTarget(item.gripRight);
            if (bothHands)
                pickup.SetLeftIKTarget(item.gripLeft);
        }
        else
        {
            SetObjectInHandServer.Invoke(pickup, [weaponObject, objectTransform.position, objectTransform.rotation, cameraObject, false]);
            pickup.sync___set_value_objInLeftHand(weaponObject, true);
            pickup.sync___set_value_hasObjectInLeftHand(true, true);
            pickup.SetLeftIKTarget(item.gripLeft);
        }

        // The hand models belong to the rig; rebuild it so the weapon really appears.
        RebuildRig(pickup);

        Plugin.Log.LogInfo($"Portal modes: holding the {weaponObject.name} the mode gave (" +
                           (bothHands ? "both hands" : rightHand ? "right hand" : "left hand") + ")");
        return true;
    }

    private static void RebuildRig(PlayerPickup pickup)
    {
        object rig = RigBuilderField?.GetValue(pickup);
        // If the rig field or its Build method is missing, this does nothing.
        rig?.GetType().GetMethod("Build", Type.EmptyTypes)?.Invoke(rig, null);
    }

    /// <summary>
    /// This is the signature of an empty state. Tick compares against it to tell whether any host
    /// state is held.
    /// </summary>
    private static readonly string DefaultSignature = new ModeState().Signature();

    private static void Die(string logText)
    {
        var body = _body;
        if (body == null)
            return;

        try
        {
            // The log line is written before the body is despawned.
            if (!string.IsNullOrEmpty(logText) && PauseManager.Instance != null)
                PauseManager.Instance.WriteLog(logText);

            body.DespawnObject(body.gameObject);
        }
        catch (Exception error)
        {
            Plugin.Log.LogError($"Portal modes: the mode's kill failed: {error}");
        }
    }

    /// <summary>Dies right now — the button's way of ending a Portal Hide.</summary>
    internal static void DieNow(string logText) => Die(logText);
}
