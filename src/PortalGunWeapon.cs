/*
 * Base class for a two-portal gun that turns local button presses into shots and spreads each
 * shot's outcome to every client. Subclasses poll input with HeldByLocalPlayer, MayFire and
 * PollTwoButtons, then report where a shot ended through Land or, for head hits, FindHeadshot and
 * Headshot. Each outcome follows the same relay: the firing client acts at once and sends a server
 * RPC, and the server checks the sender owns the named player and that all vectors are finite. The
 * server then rebroadcasts the same fields as an observers RPC, and the other clients replay the
 * placement, fizzle or warp. Writers and readers for each message must list fields in the same
 * order.
 */
using System;
using System.Linq;
using FishNet;
using FishNet.CodeGenerating;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Delegating;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PortalGun
{
    public abstract class PortalGunWeapon : Weapon
    {
        /// <summary>
        /// Message ids for the six RPCs, paired as server then observers; a subclass adding its own
        /// in RegisterMoreRpcs must choose ids that clash with none of these.
        /// </summary>
        private const uint RpcPlaceServer = 240u;
        private const uint RpcPlaceObservers = 241u;
        private const uint RpcFizzleServer = 242u;
        private const uint RpcFizzleObservers = 243u;
        private const uint RpcWarpServer = 246u;
        private const uint RpcWarpObservers = 247u;
        /// <summary>
        /// Guards against registering the handlers twice if early initialization runs more than
        /// once on the same object.
        /// </summary>
        private bool _rpcsRegistered;
        /// <summary>
        /// Button states from the previous PollTwoButtons call, kept so only a press that was up
        /// last time counts.
        /// </summary>
        private bool _wasDownA;
        private bool _wasDownB;
        /// <summary>
        /// Set once the kick animation throws, after which Kick does nothing for the rest of this
        /// gun's life.
        /// </summary>
        private bool _animationFailed;
        /// <summary>
        /// Seconds until the gun may fire again; counted down only inside HeldByLocalPlayer.
        /// </summary>
        protected float CooldownLeft;
        /// <summary>
        /// Shared by every gun: the unscaled time before which Refused stays quiet.
        /// </summary>
        private static float _nextRefusalLog;
        /// <summary>
        /// Frame number of the latest PollTwoButtons call on any gun.
        /// </summary>
        internal static int LocalHeldFrame = -100;

        /// <summary>How much of the cooldown is left.</summary>
        internal float CooldownRemaining
        {
            get { return CooldownLeft; }
        }

        /// <summary>Whether other players hear the shot and see the gun tinted when a portal of
        /// this gun lands or fizzles.</summary>
        protected virtual bool SoundsOnLanding
        {
            get { return true; }
        }

        /// <summary>
        /// Runs the base setup first, then wires each message id to its handler so incoming RPCs
        /// are routed here.
        /// </summary>
        public override void NetworkInitialize___Early()
        {
            base.NetworkInitialize___Early();
            if (_rpcsRegistered)
            {
                return;
            }
            _rpcsRegistered = true;

            base.RegisterServerRpc(RpcPlaceServer, OnPlaceServer);
            base.RegisterObserversRpc(RpcPlaceObservers, OnPlaceObservers);
            base.RegisterServerRpc(RpcFizzleServer, OnFizzleServer);
            base.RegisterObserversRpc(RpcFizzleObservers, OnFizzleObservers);
            base.RegisterServerRpc(RpcWarpServer, OnWarpServer);
            base.RegisterObserversRpc(RpcWarpObservers, OnWarpObservers);
            // Called last, so a subclass's extra handlers register after the six shared ones and
            // also only once.
            RegisterMoreRpcs();
        }

        /// <summary>For a gun with messages of its own, so they get numbers past the ones above.</summary>
        protected virtual void RegisterMoreRpcs() { }

        /// <summary>
        /// Does more than answer the question: it runs the base weapon update and lowers the
        /// cooldown by this frame's delta, so it should be called once per frame. The cooldown
        /// ticks even when the result is false. Layer 7 always answers false; otherwise the answer
        /// is whether the owning controller belongs to this client.
        /// </summary>
        protected bool HeldByLocalPlayer()
        {
            base.WeaponUpdate();
            if (CooldownLeft > 0f) CooldownLeft -= Time.deltaTime;
            if (base.gameObject.layer == 7)
            {
                return false;
            }
            bool held = playerController != null && playerController.IsOwner;
            if (held)
            {
                GunHints.Held(this);
            }
            return held;
        }

        protected bool MayFire()
        {
            // Checks run cheapest first; the last one reads playerController without a null check,
            // which HeldByLocalPlayer returning true has already ensured.
            if (CooldownLeft > 0f)
            {
                return false;
            }
            if (ModeClient.State.PlacementLocked)
            {
                return false;
            }
            if (PauseManager.Instance != null && PauseManager.Instance.pause)
            {
                return false;
            }
            return playerController.sync___get_value_canMove();
        }

        /// <summary>Edge-detects both buttons at once. Portal A is on the Fire1 binding.</summary>
        protected void PollTwoButtons(out bool pressedA, out bool pressedB)
        {
            // Both outputs start false so the early return below reports no press at all.
            pressedA = pressedB = false;
            LocalHeldFrame = Time.frameCount;
            // Zoom is switched off whenever a portal gun reads its buttons.
            playerController.isZooming = false;
            if (fire1 == null || fire2 == null)
            {
                return;
            }
            // With the inverse-fire setting on, Fire2 drives Portal A and Fire1 drives Portal B.
            bool swap = Settings.Instance != null && Settings.Instance.inverseFireBinding;
            // An axis above 0.1 counts as held. Holding Fire1 for three frames gives pressedA true
            // on the first frame only, because _wasDownA is then true.
            bool a = (swap ? fire2 : fire1).ReadValue<float>() > 0.1f;
            bool b = (swap ? fire1 : fire2).ReadValue<float>() > 0.1f;
            pressedA = a && !_wasDownA;
            pressedB = b && !_wasDownB;
            _wasDownA = a;
            _wasDownB = b;
        }

        /// <summary>
        /// Runs on the firing client.
        /// </summary>
        internal void Land(GameObject ownerPlayer, bool isB, ShotResult result, PortalPose pose,
            Vector3 point, Vector3 normal, string reason,
            Dimension dimension = Dimension.Real)
        {
            // Without a shooter there is no player to attach the portal to or name in the message,
            // so nothing happens.
            if (ownerPlayer == null)
            {
                return;
            }

            // A placement that landed before lock can still be in flight when lock arrives.
            // Degrade it to a fizzle here, next to the placement work.
            if (result == ShotResult.Placed && ModeClient.State.PlacementLocked)
            {
                // The fizzle takes the pose's own position and normal, since the point and normal
                // passed in may not match where the portal would have sat.
                result = ShotResult.Fizzle;
                reason = "Portal placement is locked";
                point = pose.Position;
                normal = pose.Normal;
            }

            // The aim was checked a shot ago. The ground moves underneath between then and now.
            if (result == ShotResult.Placed && OverlapsOnLanding(ownerPlayer, isB, pose))
            {
                result = ShotResult.Fizzle;
                reason = "would overlap an existing Portal";
                point = pose.Position;
                normal = pose.Normal;
            }

            // May be null; the Send methods then do nothing, so the local result still shows.
            NetworkObject ownerNo = ownerPlayer.GetComponent<NetworkObject>();
            switch (result)
            {
                case ShotResult.Placed:
                    // The shooter places first, then tells the server; other clients place it when
                    // the observers message returns.
                    PlaceLanded(ownerPlayer, isB, pose, dimension);
                    SendPlace(ownerNo, isB, pose, dimension);
                    break;

                case ShotResult.Fizzle:
                    Plugin.Log.LogInfo("Fizzle (Portal " + (isB ? "B" : "A") + "): " + reason);
                    // The clip is copied now so the delayed effect plays the clip from shot time.
                    AudioClip clip = nobulletClip;
                    // The fizzle effect waits the delay RailBolt gives for this shooter and
                    // portal, while the network message goes out at once.
                    RailBolt.Later(RailBolt.TakeDelay(ownerPlayer, isB),
                        () => PortalVisuals.SpawnFizzle(point, normal,
                            PortalVisuals.ColourFor(true, isB), isB, clip));
                    SendFizzle(ownerNo, isB, point, normal);
                    break;

                // Any other result is only logged and is never sent to other clients.
                default:
                    Plugin.Log.LogInfo("Portal " + (isB ? "B" : "A") + " shot " + reason);
                    break;
            }
        }

        /// <summary>Runs on every client, for the shooter right away and for the others off the
        /// wire. Each gun places its own kind of portal here.</summary>
        internal virtual void PlaceLanded(GameObject ownerPlayer, bool isB, PortalPose pose, Dimension dimension)
        {
            // The default places an ordinary portal; subclasses override this to place their own
            // kind.
            PortalManager.Place(ownerPlayer, isB, pose, false, null, dimension);
        }

        /// <summary>Whether a placement, at the moment it lands rather than the moment it is aimed,
        /// would overlap an existing portal.</summary>
        internal virtual bool OverlapsOnLanding(GameObject ownerPlayer, bool isB, PortalPose pose)
        {
            return PortalManager.Overlaps(pose, ownerPlayer, isB);
        }

        // A shot that lands on a head may warp. The victim must be alive and may not be a
        // teammate while friendly fire is off; otherwise the shot is just a shot.
        internal bool FindHeadshot(
            GameObject ownerPlayer,
            Vector3 origin,
            Vector3 dir,
            float reach,
            out PlayerHealth victim,
            out Vector3 headPoint)
        {
            victim = null;
            headPoint = default(Vector3);
            // No warp is possible with the feature off or when this client cannot send, so the
            // shot is treated as an ordinary shot.
            if (ownerPlayer == null || !HeadshotWarp.Enabled || !CanSend)
            {
                return false;
            }
            if (!HeadshotWarp.FindHead(origin, dir, reach, ownerPlayer, this, out victim, out headPoint))
            {
                return false;
            }
            // A dead victim cannot be warped; the shot continues as a normal shot.
            if (victim.sync___get_value_health() <= 0f)
            {
                return false;
            }
            bool refused;
            // If the friendly-fire check throws, the victim is treated as allowed and the warp
            // goes ahead.
            try
            {
                refused = FriendlyFireCheck(victim);
            }
            catch (Exception)
            {
                refused = false;
            }
            if (!refused)
            {
                return true;
            }
            Plugin.Log.LogInfo("Headshot on teammate " + victim.name + " with friendly fire off: no warp");
            return false;
        }

        internal void Headshot(
            GameObject ownerPlayer,
            bool isB,
            PlayerHealth victim,
            Vector3 headPoint,
            Vector3 dir)
        {
            // Hit feedback plays before any check, so the shooter gets it even when the warp then
            // fails.
            HitFeedback.Headshot(this);
            string victimName = victim.name;
            NetworkObject ownerNo = ownerPlayer.GetComponent<NetworkObject>();
            NetworkObject victimNo = victim.GetComponent<NetworkObject>();

            // A warp needs the opposite portal as the exit and network objects for both players to
            // name in the message.
            if (PortalManager.Find(ownerPlayer, !isB) == null || ownerNo == null || victimNo == null)
            {
                Plugin.Log.LogInfo(string.Format(
                    "Headshot on {0} at {1:F2} (Portal {2} shot), Portal {3} not placed: no warp",
                    victimName, headPoint, isB ? "B" : "A", isB ? "A" : "B"));
                // Falls back to a fizzle at the head, facing back along the shot. The default pose
                // is unused, as a fizzle takes point and normal.
                Land(ownerPlayer, isB, ShotResult.Fizzle, default(PortalPose), headPoint, -dir,
                    "headshot without the other Portal");
                return;
            }

            Plugin.Log.LogInfo(string.Format(
                "Headshot Warp: {0} hit at {1:F2} by a Portal {2} shot, out of Portal {3}",
                victimName, headPoint, isB ? "B" : "A", isB ? "A" : "B"));
            // Only the server RPC goes out here; the shooter's own rings appear when the observers
            // message comes back.
            PooledWriter writer = WriterPool.Retrieve();
            WriteWarp(writer, ownerNo, victimNo, isB, headPoint);
            SendServerRpc(RpcWarpServer, writer, Channel.Reliable);
            writer.Store();
        }

        protected void Kick()
        {
            if (_animationFailed)
            {
                return;
            }
            // A failed animation is caught so the shot itself still goes through.
            try
            {
                base.WeaponAnimation();
            }
            catch (Exception ex)
            {
                _animationFailed = true;
                Plugin.Log.LogWarning("Weapon kick animation failed, disabled for this gun: " + ex.Message);
            }
        }

        /// <summary>
        /// Where this gun's shots visibly come from. For the owner's first-person view this is
        /// shootPoint carried from the weapon camera's field of view into the eye's, so effects
        /// line up with the drawn gun. Everywhere else it is shootPoint itself.
        /// </summary>
        internal Vector3 MuzzlePositionForFx
        {
            get
            {
                // Falls back to the gun's own position when no shoot point is set.
                Vector3 muzzle = shootPoint != null ? shootPoint.position : base.transform.position;
                // Only the local owner's first-person view needs the correction; layer 7 and other
                // players use the plain muzzle.
                if (cam == null || playerController == null || !playerController.IsOwner
                    || base.gameObject.layer == 7)
                {
                    return muzzle;
                }
                Camera weaponCam = WeaponCamera(cam, base.gameObject.layer);
                if (weaponCam == null || weaponCam.fieldOfView <= 0f)
                {
                    return muzzle;
                }
                // Ratio of the half-angle tangents of the two fields of view. With the eye at 90
                // and the weapon camera at 60 degrees this is 1 / 0.577, about 1.73.
                float scale = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad)
                    / Mathf.Tan(weaponCam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                // The muzzle goes into eye space, its x and y are scaled by that ratio and depth
                // is kept, then it comes back to world space. This matches where the weapon camera
                // draws it on screen.
                Vector3 offset = cam.transform.InverseTransformPoint(muzzle);
                return cam.transform.TransformPoint(new Vector3(offset.x * scale, offset.y * scale, offset.z));
            }
        }

        /// <summary>
        /// The child camera of <paramref name="eye"/> that is enabled, draws layer
        /// <paramref name="weaponLayer"/>, and is not the eye itself. Null when there is none.
        /// </summary>
        private static Camera WeaponCamera(Camera eye, int weaponLayer)
        {
            // Returns the first match in GetComponentsInChildren order; the eye itself is skipped
            // because it is among its own children.
            foreach (Camera candidate in eye.GetComponentsInChildren<Camera>())
            {
                if (candidate != eye
                    && candidate.enabled
                    && (candidate.cullingMask & (1 << weaponLayer)) != 0)
                {
                    return candidate;
                }
            }
            return null;
        }

        protected void PlayShotSound()
        {
            if (audio == null || fireClip == null)
            {
                return;
            }
            // Pitch and volume are set on the shared audio source, so they stay changed for
            // anything played on it afterwards.
            audio.pitch = 1.7f;
            audio.PlayOneShot(fireClip, 0.45f);
        }

        protected bool CanSend
        {
            // Messages go out only from a client whose gun object is spawned on the network.
            get { return base.IsClient && base.IsSpawned; }
        }

        /// <summary>
        /// Every message here names the player whose portal it concerns. Only the connection
        /// that owns that player may send it.
        /// </summary>
        protected static bool FromOwner(NetworkObject ownerPlayer, NetworkConnection sender, string what)
        {
            if (ownerPlayer == null)
            {
                return false;
            }
            // A null sender is refused, and the log then shows -1 as its client id.
            if (sender != null && ownerPlayer.Owner == sender)
            {
                return true;
            }
            Refused(string.Format("{0} for {1} came from connection {2}, which does not own that player",
                what, ownerPlayer.name, sender != null ? sender.ClientId : -1));
            return false;
        }

        /// <summary>Refuses a message with a point or direction that is not a number.</summary>
        protected static bool AllFinite(string what, params Vector3[] vectors)
        {
            // Stops at the first non-finite vector, so one bad value refuses the whole message.
            foreach (Vector3 v in vectors)
            {
                if (!NetRead.Finite(v.x, v.y, v.z))
                {
                    Refused(what + " carried a point or direction that is not a number");
                    return false;
                }
            }
            return true;
        }

        private static void Refused(string why)
        {
            // Logs at most once every five seconds of unscaled time across all guns. Messages
            // refused in between are still dropped, only without a log line.
            if (Time.unscaledTime < _nextRefusalLog)
            {
                return;
            }
            _nextRefusalLog = Time.unscaledTime + 5f;
            Plugin.Log.LogInfo("Portal Gun message ignored: " + why);
        }

        private void SendPlace(NetworkObject ownerPlayer, bool isB, PortalPose pose, Dimension dimension)
        {
            if (ownerPlayer == null || !CanSend)
            {
                return;
            }
            // The pooled writer is returned with Store after sending, so it must not be used after
            // that call.
            PooledWriter writer = WriterPool.Retrieve();
            WritePlace(writer, ownerPlayer, isB, pose, dimension);
            SendServerRpc(RpcPlaceServer, writer, Channel.Reliable);
            writer.Store();
        }

        private static void WritePlace(
            PooledWriter writer,
            NetworkObject ownerPlayer,
            bool isB,
            PortalPose pose,
            Dimension dimension)
        {
            // Layout is owner, isB, position, normal, up, dimension byte; OnPlaceServer and
            // OnPlaceObservers read it in exactly this order.
            writer.WriteNetworkObject(ownerPlayer);
            writer.WriteBoolean(isB);
            writer.WriteVector3(pose.Position);
            writer.WriteVector3(pose.Normal);
            writer.WriteVector3(pose.Up);
            writer.WriteByte((byte)dimension);
        }

        private static Dimension ReadDimension(PooledReader reader)
        {
            // Only byte 1 means Pale; every other value reads as Real, so an unknown value passes
            // through the relay as Real.
            return reader.ReadByte() == 1 ? Dimension.Pale : Dimension.Real;
        }

        private void OnPlaceServer(PooledReader reader, Channel channel, NetworkConnection sender)
        {
            // The whole payload is read before any check, so the reader always takes in the full
            // message even when it is then refused.
            NetworkObject ownerPlayer = reader.ReadNetworkObject();
            bool isB = reader.ReadBoolean();
            Vector3 position = reader.ReadVector3();
            Vector3 normal = reader.ReadVector3();
            Vector3 up = reader.ReadVector3();
            PortalPose pose = new PortalPose(position, normal, up);
            Dimension dimension = ReadDimension(reader);
            if (!base.IsServer || !FromOwner(ownerPlayer, sender, "Portal placement"))
            {
                return;
            }
            if (!AllFinite("Portal placement", pose.Position, pose.Normal, pose.Up))
            {
                return;
            }
            // The server writes a fresh message from the checked values rather than forwarding the
            // received bytes.
            PooledWriter writer = WriterPool.Retrieve();
            WritePlace(writer, ownerPlayer, isB, pose, dimension);
            SendObserversRpc(RpcPlaceObservers, writer, Channel.Reliable);
            writer.Store();
        }

        private void OnPlaceObservers(PooledReader reader, Channel channel)
        {
            NetworkObject ownerPlayer = reader.ReadNetworkObject();
            bool isB = reader.ReadBoolean();
            Vector3 position = reader.ReadVector3();
            Vector3 normal = reader.ReadVector3();
            Vector3 up = reader.ReadVector3();
            Dimension dimension = ReadDimension(reader);
            if (ownerPlayer == null)
            {
                return;
            }
            // The shooting client placed it already in Land.
            if (ownerPlayer.IsOwner)
            {
                // The owner placed it already in Land.
                return;
            }

            // Retires the shot shell for this portal first, then places the portal in its place.
            PortalShell.Retire(ownerPlayer.gameObject, isB);
            PlaceLanded(ownerPlayer.gameObject, isB, new PortalPose(position, normal, up), dimension);
            if (SoundsOnLanding)
            {
                // Colour uses the not-own variant, as the viewer here is never the shooter.
                PortalGunModel.Tint(base.gameObject, PortalVisuals.ColourFor(false, isB));
                PlayShotSound();
            }
        }

        /// <summary>
        /// Same guards as SendPlace: needs a shooter and a spawned client.
        /// </summary>
        private void SendFizzle(NetworkObject ownerPlayer, bool isB, Vector3 point, Vector3 normal)
        {
            if (ownerPlayer == null || !CanSend)
            {
                return;
            }
            PooledWriter writer = WriterPool.Retrieve();
            WriteFizzle(writer, ownerPlayer, isB, point, normal);
            SendServerRpc(RpcFizzleServer, writer, Channel.Reliable);
            writer.Store();
        }

        private static void WriteFizzle(
            PooledWriter writer,
            NetworkObject ownerPlayer,
            bool isB,
            Vector3 point,
            Vector3 normal)
        {
            // Layout is owner, isB, point, normal; both fizzle handlers read it in this order.
            writer.WriteNetworkObject(ownerPlayer);
            writer.WriteBoolean(isB);
            writer.WriteVector3(point);
            writer.WriteVector3(normal);
        }

        private void OnFizzleServer(PooledReader reader, Channel channel, NetworkConnection sender)
        {
            NetworkObject ownerPlayer = reader.ReadNetworkObject();
            bool isB = reader.ReadBoolean();
            Vector3 point = reader.ReadVector3();
            Vector3 normal = reader.ReadVector3();
            // Sender ownership is checked before the values, matching the placement handler.
            if (!base.IsServer || !FromOwner(ownerPlayer, sender, "Fizzle"))
            {
                return;
            }
            if (!AllFinite("Fizzle", point, normal))
            {
                return;
            }
            PooledWriter writer = WriterPool.Retrieve();
            WriteFizzle(writer, ownerPlayer, isB, point, normal);
            SendObserversRpc(RpcFizzleObservers, writer, Channel.Reliable);
            writer.Store();
        }

        private void OnFizzleObservers(PooledReader reader, Channel channel)
        {
            NetworkObject ownerPlayer = reader.ReadNetworkObject();
            bool isB = reader.ReadBoolean();
            Vector3 point = reader.ReadVector3();
            Vector3 normal = reader.ReadVector3();
            // The shooter already showed its fizzle in Land, so only other clients act.
            if (ownerPlayer == null || ownerPlayer.IsOwner)
            {
                return;
            }
            PortalShell.Retire(ownerPlayer.gameObject, isB);
            AudioClip clip = nobulletClip;
            // Uses the same delay lookup as Land, so the fizzle can appear at the same moment on
            // every screen.
            RailBolt.Later(RailBolt.TakeDelay(ownerPlayer.gameObject, isB),
                () => PortalVisuals.SpawnFizzle(point, normal, PortalVisuals.ColourFor(false, isB), isB, clip));
            if (SoundsOnLanding)
            {
                PlayShotSound();
            }
        }

        private static void WriteWarp(
            PooledWriter writer,
            NetworkObject ownerPlayer,
            NetworkObject victim,
            bool isB,
            Vector3 headPoint)
        {
            // Layout is owner, victim, isB, head point; both warp handlers read it in this order.
            writer.WriteNetworkObject(ownerPlayer);
            writer.WriteNetworkObject(victim);
            writer.WriteBoolean(isB);
            writer.WriteVector3(headPoint);
        }

        private void OnWarpServer(PooledReader reader, Channel channel, NetworkConnection sender)
        {
            NetworkObject ownerPlayer = reader.ReadNetworkObject();
            NetworkObject victim = reader.ReadNetworkObject();
            bool isB = reader.ReadBoolean();
            Vector3 headPoint = reader.ReadVector3();
            // A missing victim is refused before ownership is checked, so that case writes no log
            // line.
            if (!base.IsServer || victim == null || !FromOwner(ownerPlayer, sender, "Headshot Warp"))
            {
                return;
            }
            if (!AllFinite("Headshot Warp", headPoint))
            {
                return;
            }
            PooledWriter writer = WriterPool.Retrieve();
            WriteWarp(writer, ownerPlayer, victim, isB, headPoint);
            SendObserversRpc(RpcWarpObservers, writer, Channel.Reliable);
            writer.Store();
        }

        private void OnWarpObservers(PooledReader reader, Channel channel)
        {
            NetworkObject ownerPlayer = reader.ReadNetworkObject();
            NetworkObject victim = reader.ReadNetworkObject();
            bool isB = reader.ReadBoolean();
            Vector3 headPoint = reader.ReadVector3();
            // Both players must still exist on this client to show or perform the warp.
            if (ownerPlayer == null || victim == null)
            {
                return;
            }
            // Only other clients retire the shot shell; the shooter's own is left as it is.
            if (!ownerPlayer.IsOwner)
            {
                PortalShell.Retire(ownerPlayer.gameObject, isB);
            }
            // Every client, the shooter included, draws the warp rings here.
            ShowWarp(ownerPlayer.gameObject, isB, headPoint, ownerPlayer.IsOwner);

            // Only the victim's own client moves the victim.
            if (!victim.IsOwner)
            {
                return;
            }
            // A non-null answer is the reason the victim was not moved.
            string blocked = HeadshotWarp.Arrive(ownerPlayer.gameObject, isB);
            if (blocked != null)
            {
                Plugin.Log.LogInfo("Headshot Warp: not warped, " + blocked);
            }
        }

        // Every client's rings and dust, for one Headshot Warp. The entry point is the head,
        // facing toward the shooter. The exit is the other portal's own ring.
        internal static void ShowWarp(
            GameObject ownerPlayer,
            bool isB,
            Vector3 headPoint,
            bool ownedByViewer)
        {
            // Points from the head to one unit above the shooter's position, so the entry ring
            // faces back toward the shooter.
            Vector3 inward = ownerPlayer != null
                ? (ownerPlayer.transform.position + Vector3.up - headPoint)
                : Vector3.up;
            // A vector shorter than 0.01 units cannot be normalized reliably, so it falls back to
            // straight up.
            if (inward.sqrMagnitude < 0.0001f)
            {
                inward = Vector3.up;
            }
            PortalEffects.Opened(
                headPoint,
                inward.normalized,
                isB,
                PortalVisuals.ColourFor(ownedByViewer, isB),
                false);

            // The exit ring is drawn only when the opposite portal exists on this client.
            Portal other = PortalManager.Find(ownerPlayer, !isB);
            if (other != null)
            {
                PortalEffects.Opened(
                    other.Pose.Position,
                    other.Pose.Normal,
                    !isB,
                    PortalVisuals.ColourFor(ownedByViewer, !isB),
                    true);
            }
        }
    }
}
