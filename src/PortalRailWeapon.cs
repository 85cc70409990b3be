using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    public class PortalRailWeapon : PortalGunWeapon
    {
        /// <summary>
        /// Seconds between two shots.
        /// </summary>
        public const float Cooldown = 0.3f;

        /// <summary>
        /// How far along its last leg the bolt of a shot that hit nothing is drawn.
        /// </summary>
        private const float MissReach = 150f;

        /// <summary>
        /// These two ids name the shot messages, so every client must use the same ones.
        /// </summary>
        private const uint RpcShotServer = 244;

        private const uint RpcShotObservers = 245;

        private bool _shotRpcsRegistered;

        /// <summary>
        /// True for a variant fixed to one portal, so every trigger squeeze opens Portal A.
        /// </summary>
        protected virtual bool OneRole
        {
            get { return false; }
        }

        /// <summary>
        /// Whether the secondary button is claimed by the variant's own action rather than opening Portal B.
        /// </summary>
        protected virtual bool Secondary()
        {
            return false;
        }

        /// <summary>
        /// Whether the holder is allowed to open a portal at all.
        /// </summary>
        protected virtual bool MayOpen()
        {
            return true;
        }

        /// <summary>
        /// Whether the shot is tested for a headshot along every leg it travelled.
        /// </summary>
        protected virtual bool WarpsOnHeadshot
        {
            get { return true; }
        }

        /// <summary>
        /// The colour a shot on this firearm is painted.
        /// </summary>
        protected virtual Color ShotColour(bool ownedByViewer, bool isB)
        {
            return PortalVisuals.ColourFor(ownedByViewer, isB);
        }

        protected override bool SoundsOnLanding
        {
            get { return false; }
        }

        protected override void RegisterMoreRpcs()
        {
            if (_shotRpcsRegistered) return;
            // The flag keeps the handlers from being registered twice on this object.
            _shotRpcsRegistered = true;

            RegisterServerRpc(RpcShotServer,       OnShotServer);
            RegisterObserversRpc(RpcShotObservers, OnShotObservers);
        }

        private void Update()
        {
            if (!HeldByLocalPlayer() || !inRightHand)
                return;

            PollTwoButtons(out bool pressedA, out bool pressedB);
            if (!pressedA && !pressedB)
            {
                return;
            }

            // MayFire is checked before anything else, so a shot claimed by the secondary action
            // still waits out the cooldown.
            if (!MayFire()) return;

            // The secondary button alone may be claimed by the variant's own action.
            if (!pressedA && Secondary())
            {
                // The secondary action uses up the cooldown even though nothing is fired.
                CooldownLeft = Cooldown;
                return;
            }

            if (!MayOpen())
            {
                return;
            }

            CooldownLeft = Cooldown;
            // With both buttons held, A wins. A one-role variant always opens A.
            Fire(!OneRole && !pressedA);
        }

        /// <summary>
        /// Fires the shot a trigger would have fired, for the /pg debug command to follow exactly the way
        /// the player's own shot does. Returns null on a shot that fired, or why it did not.
        /// </summary>
        internal string DebugFire(bool isB)
        {
            if (!HeldByLocalPlayer() || !inRightHand) return "the Rail is not in the local player's hands";
            if (!MayFire()) return "the Rail may not fire now (cooling down, paused or frozen)";
            if (isB && Secondary())
            {
                CooldownLeft = Cooldown;
                return null;
            }
            if (!MayOpen()) return "its holder is locked out of the Pale";

            CooldownLeft = Cooldown;
            Fire(isB && !OneRole);
            return null;
        }

        /// <summary>
        /// Capacity 2 fits a straight shot: the muzzle and the end.
        /// </summary>
        private readonly List<Vector3> _path = new List<Vector3>(2);
        private readonly List<Vector3> _bends = new List<Vector3>();
        /// <summary>
        /// The server handler and the observer handler both read into this list.
        /// </summary>
        private readonly List<Vector3> _received = new List<Vector3>();
        private readonly List<PortalPlacement.Leg> _legs = new List<PortalPlacement.Leg>();

        private void Fire(bool isB)
        {
            if (cam == null || rootObject == null) return;

            var result = PortalPlacement.Resolve(cam.transform, rootObject, this, out var pose, out var fizzlePoint,
                                                 out var fizzleNormal, out var reason, out var landedIn, _legs);
            // Trace always leaves at least one leg, so _legs is never empty below.
            if (_legs.Count > 1) Plugin.Log.LogInfo($"Rail shot (Portal {(isB ? "B" : "A")}) went through {_legs.Count - 1} Portal(s)");

            // A head for every leg the shot travelled, each looked for along the mouth it came out of.
            for (int i = 0; WarpsOnHeadshot && i < _legs.Count; i++)
            {
                var leg = _legs[i];
                // Every leg before the last ends in the mouth it continues through; the last one is searched
                // for 1500 m.
                float length = i < _legs.Count - 1 ? leg.Length : 1500f;
                if (!FindHeadshot(rootObject, leg.Origin, leg.Direction, length, out var target, out var at))
                    continue;

                BendsOf(_legs, i, _bends);
                Show(rootObject, isB, at);
                Headshot(rootObject, isB, target, at, leg.Direction);
                Kick();
                // A headshot ends the shot here, so Land is never called and no Portal opens.
                return;
            }

            var lastLeg = _legs[_legs.Count - 1];
            Vector3 end;
            switch (result)
            {
                case ShotResult.Fizzle:
                    end = fizzlePoint;
                    break;
                case ShotResult.Placed:
                    end = pose.Position;
                    break;
                default:
                    // A miss draws its bolt no further than 150 m along the last leg.
                    end = lastLeg.Origin + lastLeg.Direction * Mathf.Min(lastLeg.Length, MissReach);
                    break;
            }

            BendsOf(_legs, _legs.Count - 1, _bends);
            Show(rootObject, isB, end);
            Land(rootObject, isB, result, pose, fizzlePoint, fizzleNormal, reason, landedIn);
            Kick();
        }

        /// <summary>
        /// The mouths a shot passed through before leg <paramref name="upTo"/>, in the order it went through them.
        /// </summary>
        private static void BendsOf(List<PortalPlacement.Leg> legs, int upTo, List<Vector3> bends)
        {
            bends.Clear();
            // Each crossing adds two points, for example three legs up to leg 2 give four bends.
            // upTo must be below the number of legs.
            for (int i = 0; i < upTo; i++)
            {
                // The mouth it went into and the one it came out of.
                bends.Add(legs[i].End);
                bends.Add(legs[i + 1].Origin);
            }
        }

        private void Show(GameObject ownerPlayer, bool isB, Vector3 end)
        {
            ShowShot(ownerPlayer, isB, _bends, end, ownedByViewer: true);
            // The shooter draws the shot at once, and every other client draws it from the relayed
            // message.
            SendShot(ownerPlayer.GetComponent<FishNet.Object.NetworkObject>(), isB, _bends, end);
        }

        /// <summary>
        /// Draws a shot: tints the gun, plays its effects and spawns the bolt from the muzzle through every
        /// bend to where it stopped.
        /// </summary>
        private void ShowShot(GameObject ownerPlayer, bool isB, List<Vector3> bends, Vector3 end, bool ownedByViewer)
        {
            var colour = ShotColour(ownedByViewer, isB);
            PortalGunModel.Tint(gameObject, colour);

            var storm = GetComponentInChildren<RailStormFx>(true);
            if (storm != null) storm.Fire(colour);

            var laser = GetComponentInChildren<LaserRailFx>(true);
            if (laser != null) laser.Fire(isB);

            var tear = GetComponentInChildren<DoorGunFx>(true);
            if (tear != null) tear.Fire();

            PortalEffects.Shot(this, PortalGunKind.Rail, isB, colour, ownedByViewer);

            _path.Clear();
            _path.Add(MuzzlePositionForFx);
            _path.AddRange(bends);
            _path.Add(end);
            // The bolt path is the muzzle, then every bend, then the end.
            RailBolt.Spawn(laser != null && laser.gameObject.activeInHierarchy,
                _path, colour, ownerPlayer, isB);
        }

        /// <summary>
        /// Sends the shot to the server so every other client draws it too. It opens nothing.
        /// </summary>
        private void SendShot(FishNet.Object.NetworkObject ownerPlayer, bool isB, List<Vector3> bends, Vector3 end)
        {
            if (ownerPlayer == null || !CanSend)
                return;

            var writer = FishNet.Serializing.WriterPool.Retrieve();
            WriteShot(writer, ownerPlayer, isB, bends, end);
            SendServerRpc(RpcShotServer, writer, FishNet.Transporting.Channel.Reliable, FishNet.Object.DataOrderType.Default);
            writer.Store();
        }

        private static void WriteShot(FishNet.Serializing.PooledWriter writer, FishNet.Object.NetworkObject ownerPlayer,
                                      bool isB, List<Vector3> bends, Vector3 end)
        {
            writer.WriteNetworkObject(ownerPlayer);
            writer.WriteBoolean(isB);
            // The count is sent as a byte. Four crossings give at most eight bends. ReadShot must
            // read the fields in this same order.
            writer.WriteByte((byte)bends.Count);
            for (int i = 0; i < bends.Count; i++)
                writer.WriteVector3(bends[i]);
            writer.WriteVector3(end);
        }

        private static void ReadShot(FishNet.Serializing.PooledReader reader, out FishNet.Object.NetworkObject ownerPlayer,
                                     out bool isB, List<Vector3> bends, out Vector3 end)
        {
            ownerPlayer = reader.ReadNetworkObject();
            isB = reader.ReadBoolean();
            var count = reader.ReadByte();
            bends.Clear();
            for (int i = 0; i < count; i++)
                bends.Add(reader.ReadVector3());
            end = reader.ReadVector3();
        }

        private void OnShotServer(FishNet.Serializing.PooledReader reader, FishNet.Transporting.Channel channel,
                                  FishNet.Connection.NetworkConnection sender)
        {
            // The message is read in full before the checks.
            ReadShot(reader, out var ownerPlayer, out bool isB, _received, out var end);
            // The server relays only shots whose named player belongs to the sender.
            if (!IsServer || !FromOwner(ownerPlayer, sender, "Rail shot"))
                return;

            // A bend or end that is NaN or infinite drops the whole shot before it is relayed.
            if (!AllFinite("Rail shot", new[] { end }) || !AllFinite("Rail shot", _received.ToArray()))
                return;

            var writer = FishNet.Serializing.WriterPool.Retrieve();
            WriteShot(writer, ownerPlayer, isB, _received, end);
            SendObserversRpc(RpcShotObservers, writer, FishNet.Transporting.Channel.Reliable,
                             FishNet.Object.DataOrderType.Default, false, false, false);
            writer.Store();
        }

        private void OnShotObservers(FishNet.Serializing.PooledReader reader, FishNet.Transporting.Channel channel)
        {
            ReadShot(reader, out var ownerPlayer, out bool isB, _received, out var end);
            // The shooter has already drawn its own shot in Show, so the relayed copy is skipped
            // there.
            if (ownerPlayer == null || ownerPlayer.IsOwner)
                return;

            ShowShot(ownerPlayer.gameObject, isB, _received, end, ownedByViewer: false);
        }
    }
}
