using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// Rift Cuts: every swing of a Rift Blade tears an opening in the world that stands for about two seconds,
    /// crackling with violet lightning. Anyone else who steps across it takes that swing's damage and is yanked
    /// a few metres along the swing. A player keeps only two at a time, so a third seals the oldest.
    /// </summary>
    internal static class RiftCuts
    {
        public const float Life = 2f;
        public const float Length = 1.5f;
        public const float Reach = 1.5f;
        public const int MaxPerOwner = 2;

        public const float YankDistance = 3f;
        public const float YankTime = 0.15f;

        // Each swing of a Rift Blade hits for this share of the base blade's damage, and a Rift Cut carries what the
        // swing that tore it hits for.
        public const float SlashShare = 0.5f;

        private const float Touch = 0.12f; // metres of slack so the capsule reaching in at all counts as being in it

        private const float MostDistance = 25f;

        private static readonly System.Collections.Generic.List<RiftCut> Live = new();
        private static NetworkManager _registeredWith;
        private static bool _serializers;
        private static float _retryAt;
        private static int _nextId = 1;

        private static Vector3 _yankDir;
        private static float _yanked;
        private static float _yankStart = -1f;

        internal struct CutData
        {
            public int Owner;
            public int Id;
            public Vector3 Centre;
            public Vector3 Swing;
            public Vector3 Forward;
            public int Seed;
            // What this opening does to whoever steps through it — what the swing that tore it hits for, worked out
            // by the player who swung it.
            public float Damage;
        }

        /// <summary>
        /// Runs after every swing from a Rift Blade. The swing a player made is read straight off the weapon,
        /// along with what the sword hits for.
        /// </summary>
        public static void AfterTriggerAttack(MeleeWeapon blade)
        {
            if (!RiftItem.Is(blade.gameObject, RiftKind.RiftBlade)) return;

            FirstPersonController owner = blade.playerController;
            // Only the client that owns the swinging player tears the cut, so remote copies of the
            // same swing add nothing.
            if (owner == null || !owner.IsOwner) return;
            Camera cam = owner.playerCamera != null ? owner.playerCamera : blade.cam;
            if (cam == null) return;

            NetworkObject net = owner.GetComponent<NetworkObject>();
            if (net == null) return;

            // "Secondary attack" is really the aimed swing here — RMB — and it is the only one with a flag of its own.
            bool aimAttack = Traverse.Create(blade).Field<bool>("secondAttackPlaying").Value;

            // At the swing's own reach, clamped so it neither starts inside the attacker nor drops at their feet.
            Transform look = cam.transform;
            Vector3 forward = look.forward;
            float reach = Reach;
            int mask = PortalPlacement.SolidMask(null);
            // Hits on the attacker's own colliders are ignored, so the cut is not pulled in
            // against their own body.
            if (Physics.Raycast(look.position, forward, out RaycastHit hit, 1.8f, mask,
                    QueryTriggerInteraction.Ignore) && !hit.collider.transform.IsChildOf(owner.transform))
            {
                // The 0.3 m backs the cut off the surface that was hit. A hit at 1.0 m gives 0.7
                // m. A hit at 0.5 m would give 0.2 m and is raised to 0.6 m. The 1.8 m ray is
                // Reach + 0.3, so no hit yields more than Reach.
                reach = Mathf.Clamp(hit.distance - 0.3f, 0.6f, Reach);
            }

            // The aimed swing rips straight down. Otherwise it runs across from the side of the hand holding the blade,
            // tilted a little downward.
            Vector3 swing;
            if (aimAttack)
            {
                swing = -look.up;
            }
            else
            {
                float side = blade.inLeftHand ? 1f : -1f;
                // With cos 20° ≈ 0.940 and sin 20° ≈ 0.342 this is already unit length when right
                // and up are orthonormal; normalizing only guards rounding. A left-hand blade runs
                // toward +right and a right-hand blade toward -right.
                swing = (look.right * side * Mathf.Cos(20f * Mathf.Deg2Rad) -
                         look.up * Mathf.Sin(20f * Mathf.Deg2Rad)).normalized;
            }

            CutData data = new CutData
            {
                Owner = net.ObjectId,
                Id = _nextId++,
                Centre = look.position + forward * reach,
                Swing = swing,
                Forward = forward,
                Seed = Random.Range(0, int.MaxValue),
                Damage = DamageOf(blade, aimAttack)
            };

            // The cut is added locally before sending, so the swinger sees it at once and Send
            // only has to reach the others.
            Add(data);
            Send(Write(data));
        }

        /// <summary>
        /// Apply at setup. Scales a light and an aimed swing of the blade by <see cref="SlashShare"/> and remembers the
        /// most a Rift Cut can then carry. Returns a string for the chat.
        /// </summary>
        public static string SplitDamage(MeleeWeapon blade)
        {
            Traverse t = Traverse.Create(blade);
            float wasSlash = t.Field<float>("baseAttackDamage").Value;
            float wasAim = t.Field<float>("secondAttackDamage").Value;
            t.Field("baseAttackDamage").SetValue(wasSlash * SlashShare);
            t.Field("secondAttackDamage").SetValue(wasAim * SlashShare);

            // Example: base slash 20 and aim 30 become 10 and 15, so _mostDamage is 15. Each call
            // scales the current fields again, so a second call halves them once more.
            _mostDamage = Mathf.Max(minDamage, Mathf.Max(wasSlash, wasAim) * SlashShare);
            return $"slash {wasSlash * SlashShare:F1} / aim {wasAim * SlashShare:F1} " +
                   $"(base blade {wasSlash:F1} / {wasAim:F1})";
        }

        // The hardest swing a Rift Cut can carry, so a remote one can be given no more than that worth.
        private static float _mostDamage;

        // The least a Rift Cut ever hurts.
        private const float minDamage = 0.5f;

        private static float DamageOf(MeleeWeapon blade, bool aimAttack)
        {
            float made = Traverse.Create(blade).Field<float>(aimAttack ? "secondAttackDamage" : "baseAttackDamage").Value;
            return Mathf.Max(minDamage, made);
        }

        /// <summary>
        /// A Cut is sent by the player it was torn by. So that no client can hurt everyone else with a Cut that never
        /// happened, one that is not finite or lies too far from that player is rejected, and its damage is clamped
        /// to the most a split swing could carry.
        /// </summary>
        private static bool Plausible(ref CutData data, GameObject owner)
        {
            if (!NetRead.Finite(data.Centre.x, data.Centre.y, data.Centre.z)
                || !NetRead.Finite(data.Swing.x, data.Swing.y, data.Swing.z)
                || !NetRead.Finite(data.Forward.x, data.Forward.y, data.Forward.z)
                || !NetRead.Finite(data.Damage)) return false;

            // The range is compared squared, 625 against 25 m, to avoid a square root. When the
            // owner object cannot be found, the distance is not checked.
            if (owner != null && (owner.transform.position - data.Centre).sqrMagnitude > MostDistance * MostDistance) return false;

            // Until SplitDamage has run, _mostDamage is 0 and remote damage is capped at
            // minDamage. The floor here is 0, not minDamage.
            data.Damage = Mathf.Clamp(data.Damage, 0f, _mostDamage > 0f ? _mostDamage : minDamage);
            return true;
        }

        /// <summary>
        /// Everyone tears one of her own. A third opening seals the oldest straight away, so two is all she ever has.
        /// </summary>
        private static void Add(CutData data)
        {
            GameObject owner = Player(data.Owner);

            int mine = 0;
            // Walking backward lets RemoveAt drop null entries without skipping the next one, and
            // puts the newest cuts first for the count below.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                if (Live[i] == null)
                {
                    Live.RemoveAt(i);
                    continue;
                }
                if (Live[i].Data.Owner != data.Owner) continue;

                // Newest cuts are visited first, so every cut of this owner past the newest
                // MaxPerOwner - 1 is sealed. With MaxPerOwner 2 and two live cuts, the newer gets
                // mine = 1 and stays, the older gets mine = 2 and seals, and the new one makes
                // two. Cuts already sealing still count, which is harmless because Seal keeps its
                // first start time.
                if (++mine >= MaxPerOwner) Live[i].Seal();
            }

            GameObject go = new GameObject("RiftCut");
            RiftCut cut = go.AddComponent<RiftCut>();
            cut.Begin(data, owner);
            Live.Add(cut);
        }

        // ---------------------------------------------------------------- world ticking

        /// <summary>
        /// Each client checks its own player against every live Cut torn by someone else, and applies what crossing
        /// one does to that player.
        /// </summary>
        public static void Tick()
        {
            RegisterMessages();
            // Registration runs before the early return, so messages are set up even while no cut
            // exists.
            if (Live.Count == 0) return;

            FirstPersonController local = GameAccess.LocalPlayer();
            CharacterController cc = local != null ? local.characterController : null;
            if (cc == null || !cc.enabled || DebugCommands.VisualTest) return;

            PlayerHealth health = local.GetComponent<PlayerHealth>();
            if (health == null || health.sync___get_value_health() <= 0f) return;

            NetworkObject n = local.GetComponent<NetworkObject>();
            int mine = n != null ? n.ObjectId : -1;

            // The character capsule.
            Vector3 centre = local.transform.TransformPoint(cc.center);
            // This is half the straight part of the capsule, so low and high are the centres of
            // its end spheres. Height 2 and radius 0.5 give 0.5. If height is below 2 × radius, it
            // collapses to a point.
            float half = Mathf.Max(0f, cc.height * 0.5f - cc.radius);
            Vector3 axis = local.transform.up;
            Vector3 low = centre - axis * half;
            Vector3 high = centre + axis * half;

            for (int i = Live.Count - 1; i >= 0; i--)
            {
                RiftCut cut = Live[i];
                if (cut == null)
                {
                    Live.RemoveAt(i);
                    continue;
                }

                if (!cut.Live) continue; // still opening, or already sealing
                if (cut.Data.Owner == mine) continue; // a player's own Cut never hurts them
                // Each cut hurts a given player at most once.
                if (cut.HitLocal) continue;
                // A segment within radius + Touch of the slit means the capsule surface reaches
                // it.
                if (cut.Distance(low, high) > cc.radius + Touch) continue;

                cut.HitLocal = true;
                Crossed(local, health, cut);
            }
        }

        private static void Crossed(FirstPersonController player, PlayerHealth health, RiftCut cut)
        {
            // The yank runs along the swing, never downward.
            Vector3 away = cut.Data.Swing;
            // An aimed swing is straight down, so removing its downward part leaves nothing. The
            // fallback below then pulls along the horizontal facing instead.
            if (away.y < 0f) away.y = 0f;
            // 0.01 squared is a length of 0.1.
            if (away.sqrMagnitude < 0.01f) away = Vector3.ProjectOnPlane(cut.Data.Forward, Vector3.up);
            _yankDir = away.normalized;
            _yankStart = Time.time;
            _yanked = 0f;

            float damage = cut.Data.Damage;
            GameObject attacker = cut.Owner;
            // Lethality is judged from health before the damage is removed.
            bool lethal = health.sync___get_value_health() - damage <= 0f;

            if (lethal)
            {
                // A lethal crossing ragdolls and bursts the body along the yank.
                health.ChangeKilledState(true);
                health.Explode(false, true, health.gameObject.name, _yankDir, 8f, player.transform.position, true);
            }
            health.RemoveHealth(damage);
            // Credit the hit to whoever tore the Cut.
            if (attacker != null) health.SetKiller(attacker.transform);
            CrackleBurst.Spawn(player.transform.position + Vector3.up, -_yankDir, RiftFamily.Violet,
                6, 10f, 70f, 0.25f, 0.5f, 0.03f, 0.3f);
            Plugin.Log.LogInfo($"Rift Cut {cut.Data.Id}: crossed, {damage:F1} damage{(lethal ? " (lethal)" : "")}, " +
                               $"yanked {YankDistance:F1} m");
        }

        /// <summary>
        /// Runs after the controller resolves its own movement for the frame, so the yank is not walked back into
        /// by the next <c>Move</c>. It is spread over <see cref="YankTime"/> so the player feels dragged, not warped.
        /// </summary>
        public static void LateTick()
        {
            // -1 means no yank is running. A new crossing restarts the yank from zero.
            if (_yankStart < 0f) return;

            FirstPersonController player = GameAccess.LocalPlayer();
            CharacterController cc = player != null ? player.characterController : null;
            if (cc == null || !cc.enabled) { _yankStart = -1f; return; }

            // Each frame moves the gap between the distance due so far and the distance already
            // moved, so the total is YankDistance whatever the frame rate. Frames at 0.05, 0.10
            // and 0.15 s each move 1 m.
            float t = Mathf.Clamp01((Time.time - _yankStart) / YankTime);
            float total = YankDistance * t;
            float step = total - _yanked;
            _yanked = total;
            if (step > 0f) cc.Move(_yankDir * step);

            // The pull is applied after the controller's gravity, so hold any fall it was falling at.
            player.moveDirection = new Vector3(player.moveDirection.x, 0f, player.moveDirection.z);

            if (t >= 1f) _yankStart = -1f;
        }

        /// <summary>Tear a Rift Cut <paramref name="arg"/> metres ahead (default three). Returns a chat line.</summary>
        public static string DebugCut(string arg)
        {
            FirstPersonController player = GameAccess.LocalPlayer();
            if (player == null) return "error: no local player";

            float ahead = 3f;
            // An empty argument keeps 3 m. The invariant culture makes "2.5" parse the same on
            // every locale.
            if (arg.Length > 0 && !float.TryParse(arg, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out ahead))
            {
                return "error: rift-cut [metres]";
            }

            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;

            CutData data = new CutData
            {
                Owner = -1,
                Id = _nextId++,
                Centre = player.transform.position + Vector3.up * 1.2f + forward * ahead,
                Swing = Vector3.Cross(forward, Vector3.up).normalized,
                Forward = forward,
                Seed = Random.Range(0, int.MaxValue),
                Damage = 1f
            };
            Add(data);
            return $"ok Rift Cut {data.Id} at {data.Centre:F1}, swing {data.Swing:F2}, damage {data.Damage:F1}";
        }

        public static void ClearAll()
        {
            foreach (RiftCut cut in Live)
            {
                if (cut != null) Object.Destroy(cut.gameObject);
            }
            Live.Clear();
            // Clearing also cancels any yank in progress.
            _yankStart = -1f;
        }

        // ---------------------------------------------------------------- network

        private static byte[] Write(CutData d)
        {
            using System.IO.MemoryStream ms = new System.IO.MemoryStream();
            using System.IO.BinaryWriter w = new System.IO.BinaryWriter(ms);
            // The field order must match Read exactly: three ints, three vectors of three floats,
            // then a float, 52 bytes in all.
            w.Write(d.Owner);
            w.Write(d.Id);
            w.Write(d.Seed);
            WriteVector(w, d.Centre);
            WriteVector(w, d.Swing);
            WriteVector(w, d.Forward);
            w.Write(d.Damage);
            w.Flush();
            return ms.ToArray();
        }

        private static CutData Read(byte[] data)
        {
            using System.IO.BinaryReader r = new System.IO.BinaryReader(new System.IO.MemoryStream(data));
            // Object initializers run in the order written, which keeps these reads in the same
            // order as Write. Short data throws, and the callers catch it.
            return new CutData
            {
                Owner = r.ReadInt32(),
                Id = r.ReadInt32(),
                Seed = r.ReadInt32(),
                Centre = ReadVector(r),
                Swing = ReadVector(r),
                Forward = ReadVector(r),
                Damage = r.ReadSingle()
            };
        }

        private static void WriteVector(System.IO.BinaryWriter w, Vector3 v)
        {
            w.Write(v.x);
            w.Write(v.y);
            w.Write(v.z);
        }

        private static Vector3 ReadVector(System.IO.BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        private static void RegisterMessages()
        {
            NetworkManager manager = ModeNet.Manager();
            // Registration happens once per manager instance. A new manager registers again, and a
            // failure waits 2 s of unscaled time before retrying.
            if (manager == null || manager == _registeredWith || Time.unscaledTime < _retryAt) return;

            try
            {
                // The generic serializers are process-wide statics, so they are set only once even
                // if the manager changes.
                if (!_serializers)
                {
                    GenericWriter<RiftCutMessage>.Write = (writer, message) => writer.WriteBytesAndSize(message.Data);
                    GenericReader<RiftCutMessage>.Read = reader => new RiftCutMessage { Data = reader.ReadBytesAndSizeAllocated() };
                    GenericWriter<RiftCutRequestMessage>.Write = (writer, message) => writer.WriteBytesAndSize(message.Data);
                    GenericReader<RiftCutRequestMessage>.Read = reader => new RiftCutRequestMessage { Data = reader.ReadBytesAndSizeAllocated() };
                    _serializers = true;
                }

                manager.ClientManager.RegisterBroadcast<RiftCutMessage>(OnMessage);
                manager.ServerManager.RegisterBroadcast<RiftCutRequestMessage>(OnRequest, true);
                _registeredWith = manager;
                Plugin.Log.LogInfo("Rift Cuts: messages registered with FishNet");
            }
            catch (System.Exception e)
            {
                _retryAt = Time.unscaledTime + 2f;
                Plugin.Log.LogError($"Rift Cuts: could not register the FishNet messages yet: {e.Message}");
            }
        }

        private static bool IsHost
        {
            get
            {
                NetworkManager manager = ModeNet.Manager();
                // With no network manager, or when offline, the local game acts as its own host.
                // In that case Send transmits nothing and OnMessage ignores everything.
                return manager == null || manager.IsServer || manager.IsOffline;
            }
        }

        /// <summary>
        /// Clients ask the host to tear it; the host applies an opening it finds plausible and broadcasts that
        /// authoritative copy to everyone. The host's own openings are broadcast straight away.
        /// </summary>
        private static void Send(byte[] data)
        {
            NetworkManager manager = ModeNet.Manager();
            if (manager == null) return;

            try
            {
                if (IsHost)
                {
                    if (manager.IsServer)
                    {
                        manager.ServerManager.Broadcast(new RiftCutMessage { Data = data }, true, Channel.Reliable);
                    }
                    return;
                }

                if (manager.ClientManager.Started)
                {
                    manager.ClientManager.Broadcast(new RiftCutRequestMessage { Data = data }, Channel.Reliable);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Rift Cuts: could not send a Rift Cut: {e.Message}");
            }
        }

        private static void OnRequest(NetworkConnection sender, RiftCutRequestMessage message)
        {
            NetworkManager manager = ModeNet.Manager();
            // The host's own client never arrives here, because Send broadcasts the host's cuts
            // directly.
            if (manager == null || !manager.IsServer || sender == null || sender.IsLocalClient || message.Data == null) return;

            try
            {
                CutData data = Read(message.Data);
                GameObject owner = Player(data.Owner);
                NetworkObject ownerNet = owner != null ? owner.GetComponent<NetworkObject>() : null;
                // Only the connection that owns the named player object may tear a cut in its
                // name.
                if (ownerNet == null || ownerNet.Owner != sender) return;

                if (!Plausible(ref data, owner))
                {
                    Plugin.Log.LogInfo($"Rift Cuts: a Cut from connection {sender.ClientId} ignored, no Rift Blade could have torn it");
                    return;
                }

                Add(data);
                manager.ServerManager.Broadcast(new RiftCutMessage { Data = Write(data) }, true, Channel.Reliable);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Rift Cuts: request failed: {e}");
            }
        }

        private static void OnMessage(RiftCutMessage message)
        {
            // The host has already added every cut it broadcasts, either in AfterTriggerAttack or
            // in OnRequest, so adding it again would duplicate it.
            if (IsHost || message.Data == null) return;

            try
            {
                CutData data = Read(message.Data);
                FirstPersonController player = GameAccess.LocalPlayer();
                NetworkObject mine = player != null ? player.GetComponent<NetworkObject>() : null;
                // The owner added this cut locally in AfterTriggerAttack before sending it, so the
                // broadcast coming back is dropped.
                if (mine != null && mine.ObjectId == data.Owner) return;

                if (!Plausible(ref data, Player(data.Owner))) return;

                Add(data);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Rift Cuts: bad message: {e}");
            }
        }

        private static GameObject Player(int objectId)
        {
            NetworkManager manager = ModeNet.Manager();
            if (manager == null) return null;

            // The server and the client keep separate spawned tables, and a host reads the
            // server's.
            var spawned = manager.IsServer ? manager.ServerManager.Objects.Spawned : manager.ClientManager.Objects.Spawned;
            return spawned.TryGetValue(objectId, out NetworkObject net) && net != null ? net.gameObject : null;
        }
    }

    /// <summary>
    /// One tear in the world: a slit that stands for about <see cref="RiftCuts.Life"/> seconds, where jagged lines
    /// of violet lightning ripple and crackle, then seals.
    /// </summary>
    internal sealed class RiftCut : MonoBehaviour
    {
        private const float OpenTime = 0.08f;
        private const float SealTime = 0.18f;
        private const int Points = 14;

        internal RiftCuts.CutData Data;
        internal GameObject Owner;
        internal bool HitLocal;

        private readonly System.Collections.Generic.List<Vector3> _points = new();
        private readonly System.Collections.Generic.List<Vector3> _crackle = new();
        private readonly System.Collections.Generic.List<Crack> _sparks = new();
        private readonly System.Collections.Generic.List<Vector3> _scaled = new();
        private float _sealStart = -1f;
        private float _born;
        private float _nextCrackle;
        private Crack _seam;
        private LineRenderer _slit;

        /// <summary>
        /// A cut can hurt only after 0.04 s, halfway through OpenTime, and until it starts sealing.
        /// </summary>
        internal bool Live => _sealStart < 0f && Time.time - _born >= 0.04f;

        public void Begin(RiftCuts.CutData data, GameObject owner)
        {
            Data = data;
            Owner = owner;
            _born = Time.time;
            transform.position = data.Centre;

            // A path along the swing, bowing forward in the middle and wandering a little to either side of it.
            System.Random rng = new System.Random(data.Seed);
            Vector3 across = data.Swing.normalized;
            Vector3 depth = Vector3.ProjectOnPlane(data.Forward, across).normalized;
            Vector3 up = Vector3.Cross(across, depth);

            for (int i = 0; i < Points; i++)
            {
                // With Length 1.5, points run from -0.75 to +0.75 m along the swing.
                float along = (i / (float)(Points - 1) - 0.5f) * RiftCuts.Length;
                // The bow peaks midway at 0.18 m, and is zero at both ends.
                float forward = Mathf.Sin(i / (float)(Points - 1) * Mathf.PI) * 0.18f;
                // The ends stay pinned. Wander reaches up to ±0.045 m near the ends and ±0.09 m in
                // the middle. The shared Seed gives every client the same path.
                float wander = i == 0 || i == Points - 1 ? 0f
                    : (float)(rng.NextDouble() - 0.5) * 0.09f * (1f + Mathf.Sin(i / (float)(Points - 1) * Mathf.PI));

                _points.Add(across * along + depth * forward + up * wander);
            }

            _slit = RiftLook.Slit(transform, 0.11f);
            _seam = new Crack(transform, 0.035f, RiftFamily.Violet);
            for (int i = 0; i < 4; i++)
            {
                _sparks.Add(new Crack(transform, 0.018f, RiftFamily.Violet));
            }

            // The tear itself, burst at the swing that made it.
            CrackleBurst.Spawn(data.Centre, data.Forward, RiftFamily.Violet, 5, 30f, 90f, 0.2f, 0.45f, 0.025f, 0.25f);

            RiftLook.Sound(data.Centre, RiftLook.SoundKind.Cut);
        }

        public void Seal()
        {
            // Repeated calls keep the first seal time, so the fade is never restarted.
            if (_sealStart < 0f) _sealStart = Time.time;
        }

        /// <summary>
        /// How near any part of the opening comes to a segment, such as the axis of a player's capsule.
        /// </summary>
        public float Distance(Vector3 a, Vector3 b)
        {
            float nearest = float.PositiveInfinity;
            Vector3 centre = transform.position;
            for (int i = 0; i + 1 < _points.Count; i++)
            {
                nearest = Mathf.Min(nearest, SegmentDistance(a, b, centre + _points[i], centre + _points[i + 1]));
            }
            return nearest;
        }

        private void Update()
        {
            float age = Time.time - _born;

            // A cut lasts Life plus SealTime in all, about 2.18 s.
            if (_sealStart < 0f && age >= RiftCuts.Life) Seal();

            float open = Mathf.Clamp01(age / OpenTime);
            float level = 1f;
            if (_sealStart >= 0f)
            {
                float done = Mathf.Clamp01((Time.time - _sealStart) / SealTime);
                if (done >= 1f)
                {
                    CrackleBurst.Spawn(transform.position, Data.Forward, RiftFamily.Violet, 4, 0f, 180f, 0.1f, 0.25f, 0.02f, 0.2f);
                    Destroy(gameObject);
                    return;
                }
                level = 1f - done;
            }

            // The slit grows along the swing as it opens and shrinks as it seals.
            float shown = open;
            float brightness = level * (0.85f + 0.15f * Mathf.Sin(age * 23f));

            _slit.positionCount = _points.Count;
            // Points past the reached index collapse onto it. At shown 0.5, points 7 to 13 sit on
            // point 6.
            int reached = Mathf.FloorToInt(shown * (_points.Count - 1));
            for (int i = 0; i < _points.Count; i++)
            {
                // As it seals, the slit shrinks toward its centre down to 40 % of full size.
                _slit.SetPosition(i, _points[Mathf.Min(i, reached)] * (0.4f + 0.6f * level));
            }
            _slit.widthMultiplier = brightness;
            _seam.Show(Scaled(level), shown, level);

            // The lightning ripples and crackles, flickering now and then.
            if (Time.time >= _nextCrackle)
            {
                _nextCrackle = Time.time + Random.Range(0.04f, 0.08f);
                foreach (Crack spark in _sparks)
                {
                    // The int Range excludes its maximum, so sparks anchor only on inner points,
                    // never the two ends.
                    Vector3 anchor = _points[Random.Range(1, _points.Count - 1)] * (0.4f + 0.6f * level);
                    EnergyCracks.Wavy(_crackle, anchor, EnergyCracks.OffAxis(Data.Forward, 50f, 110f),
                        Random.Range(0.08f, 0.2f) * level, 0.03f);
                    spark.Show(_crackle, 1f, Random.Range(0.4f, 0.9f) * level);
                }
            }
        }

        private System.Collections.Generic.List<Vector3> Scaled(float level)
        {
            _scaled.Clear();
            float scale = 0.4f + 0.6f * level;
            foreach (Vector3 p in _points) _scaled.Add(p * scale);
            return _scaled;
        }

        private static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);

            // When both segments are points, only the distance between them matters.
            if (a <= 1e-6f && e <= 1e-6f) return Vector3.Distance(p1, p2);

            float s, t;
            if (a <= 1e-6f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-6f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    // For near-parallel segments, s starts at 0 and t is then clamped below.
                    s = denom > 1e-6f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    // Once t is clamped to an end of the second segment, s is recomputed as the
                    // closest point on the first segment to that end.
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }

            return Vector3.Distance(p1 + d1 * s, p2 + d2 * t);
        }
    }

    /// <summary>
    /// Tears a Rift Cut after every swing, through the game's own TriggerAttack.
    /// </summary>
    [HarmonyPatch(typeof(MeleeWeapon), "TriggerAttack")]
    internal static class RiftBladeAttackPatch
    {
        private static void Postfix(MeleeWeapon __instance)
        {
            try
            {
                // Exceptions are caught and logged here so they never propagate into the game's
                // TriggerAttack.
                RiftCuts.AfterTriggerAttack(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Rift Blade: could not tear a Rift Cut: {e}");
            }
        }
    }

    /// <summary>
    /// Marks an item prefab as one of the Rift kinds. It is set as data on the prefab.
    /// </summary>
    public sealed class RiftItem : MonoBehaviour
    {
        [SerializeField] internal int kind;

        internal RiftKind Kind => (RiftKind)kind;

        internal static bool Is(GameObject go, RiftKind kind)
        {
            if (go == null) return false;
            RiftItem item = go.GetComponent<RiftItem>();
            return item != null && item.Kind == kind;
        }
    }
}
