/*
 * Poses is a list of named pose definitions, applied to one player body per call. Apply finds or
 * builds a cached record for the body around a HumanPoseHandler and reads the animated pose. It
 * zeroes every muscle except the fingers, writes the pose's own values, then tilts and pushes the
 * hips. Last, it moves the hips down so the lowest vertex of the body's skinned meshes rests on
 * the floor found by a downward raycast. The records, the muscle-name table built on the first
 * Apply, and a scratch mesh, vertex list and hit buffer are shared by all calls. Sweep disposes
 * the records of destroyed bodies, and Try builds the Trial pose from text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// A pose as muscle values set over a body whose other muscles are zeroed, the fingers left to
    /// the animations, plus a tilt and a push of the hips.
    /// </summary>
    internal sealed class PoseDef
    {
        public string Name;
        /// <summary>
        /// Pairs of a HumanTrait muscle name and a muscle-space value, where -1 and 1 are the ends
        /// of that muscle's range. Apply skips names it does not know, and a later pair for the
        /// same muscle overwrites an earlier one.
        /// </summary>
        public ValueTuple<string, float>[] Muscles;
        /// <summary>Tilts the hips, in degrees, about the body's right and forward axes.</summary>
        public float Pitch, Roll;
        /// <summary>Metres the hips are pushed along the body's forward.</summary>
        public float HipsForward;
    }

    /// <summary>
    /// The poses a player's body can be held in, applied through a HumanPoseHandler per body and set
    /// down on the floor beneath it, and the name of each pose by its place in the list.
    /// </summary>
    internal static class Poses
    {
        /// <summary>
        /// These fragments are reused: Statue and Against a wall share StraightLegs, and Tucked
        /// serves both Crouched ball and Curled on side, which differ only by Roll.
        /// </summary>
        private static readonly ValueTuple<string, float>[] StraightLegs = {
            Muscle("Left Upper Leg Front-Back", 0.25f), Muscle("Right Upper Leg Front-Back", 0.25f),
            Muscle("Left Lower Leg Stretch", 1f), Muscle("Right Lower Leg Stretch", 1f) };

        private static readonly ValueTuple<string, float>[] ArmsDown = {
            Muscle("Left Arm Down-Up", -0.9f), Muscle("Right Arm Down-Up", -0.9f),
            Muscle("Left Arm Front-Back", 0.15f), Muscle("Right Arm Front-Back", 0.15f),
            Muscle("Left Forearm Stretch", 0.9f), Muscle("Right Forearm Stretch", 0.9f) };

        private static readonly ValueTuple<string, float>[] Tucked = {
            Muscle("Left Upper Leg Front-Back", -1f), Muscle("Right Upper Leg Front-Back", -1f),
            Muscle("Left Lower Leg Stretch", -1f), Muscle("Right Lower Leg Stretch", -1f),
            Muscle("Spine Front-Back", -1f), Muscle("Neck Nod Down-Up", -1f), Muscle("Head Nod Down-Up", -0.6f),
            Muscle("Left Arm Down-Up", -0.3f), Muscle("Right Arm Down-Up", -0.3f),
            Muscle("Left Arm Front-Back", -1f), Muscle("Right Arm Front-Back", -1f),
            Muscle("Left Forearm Stretch", -0.6f), Muscle("Right Forearm Stretch", -0.6f) };

        /// <summary>
        /// Concatenates the fragments in order, so if two of them set the same muscle, the one
        /// given later wins when Apply writes them.
        /// </summary>
        private static ValueTuple<string, float>[] Join(params ValueTuple<string, float>[][] parts) => parts.SelectMany(p => p).ToArray();
        private static ValueTuple<string, float> Muscle(string muscle, float value) => new ValueTuple<string, float>(muscle, value);

        /// <summary>
        /// A pose's number is its place in this array, which is what NameOf reads, so reordering
        /// renumbers poses. Normal has no muscles, so Apply still zeroes every non-finger muscle
        /// for it and adds no tilt.
        /// </summary>
        public static readonly PoseDef[] All = {
            new PoseDef { Name = "Normal" },
            new PoseDef { Name = "Statue",
                Muscles = Join(StraightLegs, ArmsDown) },
            new PoseDef { Name = "Crouched ball", Muscles = Tucked },
            new PoseDef { Name = "Lying on back", Pitch = 95, Muscles = Join(ArmsDown,
                new[] { Muscle("Left Upper Leg Front-Back", 0.35f), Muscle("Right Upper Leg Front-Back", 0.35f),
                        Muscle("Left Lower Leg Stretch", 1f), Muscle("Right Lower Leg Stretch", 1f) }) },
            new PoseDef { Name = "Lying face down", Pitch = -95,
                Muscles = Join(ArmsDown,
                    new[] { Muscle("Left Upper Leg Front-Back", -0.1f), Muscle("Right Upper Leg Front-Back", -0.1f),
                        Muscle("Left Lower Leg Stretch", 1f), Muscle("Right Lower Leg Stretch", 1f),
                        Muscle("Neck Nod Down-Up", 0.6f),
                        Muscle("Left Foot Up-Down", -1f), Muscle("Right Foot Up-Down", -1f) }) },
            new PoseDef { Name = "Sitting", Muscles = new[] {
                Muscle("Left Upper Leg Front-Back", -1f), Muscle("Right Upper Leg Front-Back", -1f),
                Muscle("Left Lower Leg Stretch", -0.6f), Muscle("Right Lower Leg Stretch", -0.6f),
                Muscle("Left Arm Down-Up", -0.9f), Muscle("Right Arm Down-Up", -0.9f),
                Muscle("Left Arm Front-Back", -0.4f), Muscle("Right Arm Front-Back", -0.4f),
                Muscle("Left Forearm Stretch", 0.3f), Muscle("Right Forearm Stretch", 0.3f) } },
            new PoseDef { Name = "Against a wall",
                Muscles = Join(StraightLegs, new[] {
                    Muscle("Left Arm Down-Up", -0.1f), Muscle("Right Arm Down-Up", -0.1f),
                    Muscle("Left Arm Front-Back", 0.7f), Muscle("Right Arm Front-Back", 0.7f),
                    Muscle("Left Forearm Stretch", 1f), Muscle("Right Forearm Stretch", 1f),
                    Muscle("Spine Front-Back", 0.6f), Muscle("Head Nod Down-Up", 0.5f) }) },
            new PoseDef { Name = "Curled on side", Roll = 90, Muscles = Tucked },
            new PoseDef { Name = "Folded over a ledge", Pitch = -90, Muscles = new[] {
                Muscle("Left Upper Leg Front-Back", -1f), Muscle("Right Upper Leg Front-Back", -1f),
                Muscle("Left Lower Leg Stretch", 1f), Muscle("Right Lower Leg Stretch", 1f),
                Muscle("Left Arm Front-Back", -1f), Muscle("Right Arm Front-Back", -1f),
                Muscle("Left Arm Down-Up", -0.2f), Muscle("Right Arm Down-Up", -0.2f),
                Muscle("Left Forearm Stretch", 1f), Muscle("Right Forearm Stretch", 1f),
                Muscle("Neck Nod Down-Up", -1f), Muscle("Head Nod Down-Up", -1f) } },
            new PoseDef { Name = "Playing dead", Pitch = 95, Roll = 15, Muscles = new[] {
                Muscle("Left Arm Down-Up", 0.4f), Muscle("Right Arm Down-Up", -0.5f),
                Muscle("Left Arm Front-Back", 0.2f), Muscle("Right Arm Front-Back", -0.3f),
                Muscle("Left Forearm Stretch", -0.3f), Muscle("Right Forearm Stretch", 0.8f),
                Muscle("Left Upper Leg Front-Back", -0.4f), Muscle("Left Lower Leg Stretch", -0.4f),
                Muscle("Right Upper Leg Front-Back", 0.3f), Muscle("Right Lower Leg Stretch", 1f),
                Muscle("Right Upper Leg In-Out", 0.6f),
                Muscle("Head Nod Down-Up", -0.3f), Muscle("Neck Tilt Left-Right", 0.8f) } },
        };

        /// <summary>A pose typed in through Try, to see it on the body.</summary>
        public static PoseDef Trial;

        // The order is MuscleName's, from HumanTrait's own list of them all.
        private static readonly Dictionary<string, int> MuscleIndex = new Dictionary<string, int>();
        /// <summary>
        /// Scratch mesh for BakeMesh, created by Lowest on first use and reused by LowestDetail,
        /// which in Apply always runs after Lowest.
        /// </summary>
        private static UnityEngine.Mesh _baked;
        /// <summary>
        /// One vertex buffer, refilled for each skin so that no list is allocated per measurement.
        /// </summary>
        private static readonly List<Vector3> Vertices = new List<Vector3>();
        /// <summary>
        /// At most 16 hits per ground ray; RaycastNonAlloc drops any beyond that.
        /// </summary>
        private static readonly RaycastHit[] GroundHits = new RaycastHit[16];

        /// <summary>One pose handler per body that has been posed.</summary>
        private static readonly Dictionary<FirstPersonController, Posed> Handlers = new Dictionary<FirstPersonController, Posed>();
        /// <summary>
        /// The muscles a pose leaves to the animations, the fingers. Found by name, so it survives the
        /// list coming in a different order.
        /// </summary>
        private static bool[] _keepAnimated;

        /// <summary>Asks the next pose applied to your own body to record how far it sits above the floor.</summary>
        public static bool GapRequested;
        /// <summary>
        /// Set together with LastGap: the pose's name, then the root, floor and hips heights and
        /// each mesh's lowest point.
        /// </summary>
        public static string LastGapPose = "";

        /// <summary>
        /// An index outside All, negative or too large, gives "?" instead of throwing.
        /// </summary>
        public static string NameOf(int index)
        {
            if (index < 0 || index >= All.Length) return "?";
            return All[index].Name;
        }

        public static void Apply(FirstPersonController body, PoseDef def)
        {
            if (body == null || def == null) return;
            // Rebuilds the record when the body has none or its animator has been destroyed, which
            // Unity's null check reports as null.
            if (!Handlers.TryGetValue(body, out var posed) || posed.Animator == null)
            {
                var animator = Traverse.Create(body).Field("animator").GetValue<Animator>();
                // A rig that is not human or has no avatar is left unposed and nothing is cached,
                // so the same lookup happens again on the next call.
                if (animator == null || !animator.isHuman || animator.avatar == null) return;
                posed = new Posed
                {
                    Animator = animator,
                    Handler = new HumanPoseHandler(animator.avatar, animator.transform),
                    Hips = animator.GetBoneTransform(HumanBodyBones.Hips)
                };
                // Only skins whose root bone is the hips are kept for the floor measurement; other
                // skinned meshes under the body are ignored.
                var skins = new List<SkinnedMeshRenderer>();
                foreach (var skin in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (skin.rootBone == posed.Hips) skins.Add(skin);
                posed.Skins = skins.ToArray();
                Handlers[body] = posed;
            }

            // The muscle-name table is built once, from the first Apply that reaches here, and
            // shared by every body.
            if (_keepAnimated == null)
            {
                var names = HumanTrait.MuscleName;
                var keep = new bool[names.Length];
                for (var i = 0; i < names.Length; i++)
                {
                    var muscle = names[i];
                    MuscleIndex[muscle] = i;
                    // A muscle is left to the animations when its name contains any of these
                    // words, so all finger and thumb muscles keep their animated values.
                    keep[i] = muscle.Contains("Fingers") || muscle.Contains("Thumb") || muscle.Contains("Index") ||
                              muscle.Contains("Middle") || muscle.Contains("Ring") || muscle.Contains("Little");
                }
                _keepAnimated = keep;
            }

            // Reads the current animated pose into the record's reused HumanPose, so the finger
            // muscles start from what the animation set this frame.
            posed.Handler.GetHumanPose(ref posed.Pose);
            var muscles = posed.Pose.muscles;
            // Any muscle beyond the name table's length is zeroed too.
            for (var i = 0; i < muscles.Length; i++)
                if (i >= _keepAnimated.Length || !_keepAnimated[i]) muscles[i] = 0f;
            if (def.Muscles != null)
                foreach (var (muscle, value) in def.Muscles)
                    if (MuscleIndex.TryGetValue(muscle, out var index)) muscles[index] = value;
            // Writes the muscles back onto the bone transforms. The hips tilt and grounding below
            // work on those new transforms, so they must come after this call.
            posed.Handler.SetHumanPose(ref posed.Pose);

            // Without a hips bone the muscles are applied, but the pose is not tilted or set on
            // the floor.
            if (posed.Hips == null) return;
            var root = body.transform;
            if (def.Pitch != 0f || def.Roll != 0f)
            {
                // The rightmost rotation acts first, so Roll about forward is applied, then Pitch
                // about right. The angles are negated, so a positive Pitch tips the body
                // backwards, which is how Lying on back's 95 lays it down.
                var tilt = Quaternion.AngleAxis(-def.Pitch, root.right) * Quaternion.AngleAxis(-def.Roll, root.forward);
                // Multiplying on the left applies the tilt in world space on top of the hips'
                // posed rotation.
                posed.Hips.rotation = tilt * posed.Hips.rotation;
            }
            // The push follows the root's forward, not the tilted hips', so it is the same for
            // every tilt.
            if (def.HipsForward != 0f) posed.Hips.position += root.forward * def.HipsForward;

            // The lowest point of the mesh is measured again for a new pose and every half second.
            if (posed.MeasuredFor != def || Time.unscaledTime >= posed.MeasuredAt + 0.5f)
            {
                // Poses are compared by reference, so every new Trial made by Try counts as a new
                // pose and is measured again.
                posed.MeasuredFor = def;
                posed.MeasuredAt = Time.unscaledTime;
                // Distance from the hips down to the lowest vertex, for example hips at 1.0 and
                // lowest vertex at 0.1 give 0.9.
                posed.LowestBelowHips = posed.Hips.position.y - Lowest(posed);
            }

            // If no floor is found, the hips stay where the tilt and push left them.
            if (Ground(body, out var floor))
            {
                var hips = posed.Hips.position;
                // Only the height changes: with a floor at 0 and 0.9 stored, the hips go to 0.9
                // and the lowest vertex lands on the floor.
                hips.y = floor + posed.LowestBelowHips;
                posed.Hips.position = hips;
                // A one-shot request, answered only for the owner's body and only when a floor was
                // found.
                if (GapRequested && body.IsOwner)
                {
                    GapRequested = false;
                    // Measured after grounding, so this is 0 when LowestBelowHips is fresh, and
                    // shows any drift since the last measurement, which can be up to half a second
                    // old.
                    LastGap = Lowest(posed) - floor;
                    LastGapPose = def.Name + $" (root {body.transform.position.y:0.000}, floor {floor:0.000}, hips {posed.Hips.position.y:0.000}; " + LowestDetail(posed) + ")";
                }
            }
        }

        /// <summary>
        /// Metres from the floor to the body's lowest vertex at the last requested measurement; a
        /// positive value means the body is floating.
        /// </summary>
        public static float LastGap { get; private set; }

        /// <summary>The lowest point in the world of the body's skinned meshes as they stand now.</summary>
        private static float Lowest(Posed p)
        {
            if (_baked == null) _baked = new UnityEngine.Mesh();
            var lowest = float.PositiveInfinity;
            foreach (var skin in p.Skins)
            {
                if (skin == null || skin.sharedMesh == null) continue;
                // With useScale true the bake already includes scale, so the world matrix below
                // carries only position and rotation.
                skin.BakeMesh(_baked, true);
                _baked.GetVertices(Vertices);
                var toWorld = Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
                foreach (var vertex in Vertices)
                {
                    var y = toWorld.MultiplyPoint3x4(vertex).y;
                    if (y < lowest) lowest = y;
                }
            }
            // With no usable skin, the lowest point is taken as 0.9 below the hips.
            if (float.IsPositiveInfinity(lowest)) lowest = p.Hips.position.y - 0.9f;
            return lowest;
        }

        /// <summary>
        /// The same per-skin measurement as Lowest, but reported for each mesh with its bounds,
        /// scale and active state, for the log.
        /// </summary>
        private static string LowestDetail(Posed p)
        {
            var parts = new List<string>();
            foreach (var skin in p.Skins)
            {
                if (skin == null || skin.sharedMesh == null) continue;
                skin.BakeMesh(_baked, true);
                _baked.GetVertices(Vertices);
                var toWorld = Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
                var lowest = float.PositiveInfinity;
                foreach (var vertex in Vertices) lowest = Mathf.Min(lowest, toWorld.MultiplyPoint3x4(vertex).y);
                parts.Add($"{skin.name} {lowest:0.000} (bounds min {skin.bounds.min.y:0.000}, scale {skin.transform.lossyScale.x:0.###}, active {skin.gameObject.activeInHierarchy})");
            }
            return string.Join("; ", parts);
        }

        /// <summary>
        /// The nearest floor below the body: no part of itself, of another player or of anything that
        /// physics moves.
        /// </summary>
        private static bool Ground(FirstPersonController body, out float y)
        {
            // The ray starts 0.8 above the root and runs 2.5 down, so it finds floors from 0.8
            // above the root to 1.7 below it, on all layers, ignoring triggers.
            var count = Physics.RaycastNonAlloc(body.transform.position + Vector3.up * 0.8f, Vector3.down, GroundHits, 2.5f, -1, QueryTriggerInteraction.Ignore);
            y = float.NegativeInfinity;
            var nearest = float.PositiveInfinity;
            for (var i = 0; i < count; i++)
            {
                var collider = GroundHits[i].collider;
                // Skips the body's own colliders, anything on a non-kinematic rigidbody and any
                // collider under a player, so nothing that moves or is being posed counts as the
                // floor.
                if (collider.transform.IsChildOf(body.transform)) continue;
                var rb = collider.attachedRigidbody;
                if (rb != null && !rb.isKinematic) continue;
                if (collider.GetComponentInParent<FirstPersonController>() != null) continue;
                // RaycastNonAlloc returns hits in no particular order, so the nearest is chosen by
                // distance.
                if (GroundHits[i].distance < nearest)
                {
                    nearest = GroundHits[i].distance;
                    y = GroundHits[i].point.y;
                }
            }
            // False when every hit was filtered out, in which case y stays negative infinity.
            return count > 0 && !float.IsNegativeInfinity(y);
        }

        /// <summary>Lets go of the handlers of bodies that are gone.</summary>
        public static void Sweep()
        {
            // Destroyed bodies compare equal to null. They are collected first, because removing
            // entries while the dictionary is being enumerated would throw.
            if (Handlers.Count == 0) return;
            var gone = new List<FirstPersonController>();
            foreach (var entry in Handlers)
                if (entry.Key == null) gone.Add(entry.Key);
            foreach (var body in gone)
            {
                Handlers[body].Handler?.Dispose();
                Handlers.Remove(body);
            }
        }

        /// <summary>
        /// Sets the trial pose from "muscle=value;muscle=value|pitch roll hipsForward", or clears it with "off".
        /// </summary>
        public static string Try(string text)
        {
            // For example, "Spine Front-Back=-0.5;Neck Nod Down-Up=0.3|90 0 0.1" gives two
            // muscles, Pitch 90, Roll 0 and HipsForward 0.1.
            if (text == "off") { Trial = null; return "ok trial off"; }
            var sections = text.Split('|');
            var muscles = new List<ValueTuple<string, float>>();
            foreach (var entry in sections[0].Split(';'))
            {
                var pair = entry.Split('=');
                // Entries without exactly one '=' are skipped, including the empty one after a
                // trailing ';'.
                if (pair.Length != 2) continue;
                // Parsing uses the invariant culture, so '.' is the decimal mark. A bad value
                // returns an error and leaves Trial unchanged.
                if (!float.TryParse(pair[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    return "error: bad value in '" + entry + "'";
                muscles.Add(new ValueTuple<string, float>(pair[0].Trim(), value));
            }

            var def = new PoseDef { Name = "Trial", Muscles = muscles.ToArray() };
            if (sections.Length > 1)
            {
                var numbers = sections[1].Trim().Split(' ');
                // A missing or unparsable number becomes 0, so "90" alone sets Pitch only.
                float F(int i) =>
                    numbers.Length > i && float.TryParse(numbers[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0f;
                def.Pitch = F(0);
                def.Roll = F(1);
                def.HipsForward = F(2);
            }
            Trial = def;
            // The count includes names that Apply may not recognise.
            return $"ok trying {muscles.Count} muscles";
        }

        /// <summary>
        /// Cached per body: the handler, the HumanPose reused as a buffer on every call, the hips,
        /// the measured skins, and which pose was last measured, when, and how far below the hips
        /// it reached.
        /// </summary>
        private sealed class Posed
        {
            public Animator Animator;
            public HumanPoseHandler Handler;
            public HumanPose Pose;
            public Transform Hips;
            public SkinnedMeshRenderer[] Skins;
            public PoseDef MeasuredFor;
            public float MeasuredAt;
            public float LowestBelowHips;
        }
    }
}
