// Stand-in for UnityEngine's animation types: AnimationCurve evaluated for real; Animator, Avatar and HumanPose hold parameters and pose values (no animation runs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        List<Keyframe> _keys;
        public AnimationCurve(params Keyframe[] keys) { _keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToList(); }
        public AnimationCurve() : this(new Keyframe[0]) { }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

        // Cubic Hermite between the keys around `time`; clamped outside them.
        public float Evaluate(float time)
        {
            if (_keys.Count == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            Keyframe last = _keys[_keys.Count - 1];
            if (time >= last.time) return last.value;
            int i = 0;
            while (i < _keys.Count - 2 && time > _keys[i + 1].time) i++;
            Keyframe a = _keys[i], b = _keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f || float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }

        public int AddKey(float time, float value)
        {
            int at = _keys.FindIndex(k => k.time >= time);
            if (at >= 0 && _keys[at].time == time) return -1;
            if (at < 0) at = _keys.Count;
            float slope = 0f;
            if (at > 0 && at < _keys.Count) slope = (_keys[at].value - _keys[at - 1].value) / (_keys[at].time - _keys[at - 1].time);
            _keys.Insert(at, new Keyframe(time, value, slope, slope));
            return at;
        }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder,
        LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal, RightThumbProximal, RightThumbIntermediate, RightThumbDistal,
        RightIndexProximal, RightIndexIntermediate, RightIndexDistal, RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
        RightRingProximal, RightRingIntermediate, RightRingDistal, RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone
    }

    public static class HumanTrait
    {
        static string[] _muscles;
        // Unity's muscle list: body, head, legs and arms, then three joints and a spread for each finger.
        public static string[] MuscleName => _muscles ?? (_muscles = BuildMuscles());
        public static int MuscleCount => MuscleName.Length;

        static string[] BuildMuscles()
        {
            var m = new List<string>();
            foreach (string part in new[] { "Spine", "Chest", "UpperChest" }) m.AddRange(new[] { part + " Front-Back", part + " Left-Right", part + " Twist Left-Right" });
            foreach (string part in new[] { "Neck", "Head" }) m.AddRange(new[] { part + " Nod Down-Up", part + " Tilt Left-Right", part + " Turn Left-Right" });
            m.AddRange(new[] { "Left Eye Down-Up", "Left Eye In-Out", "Right Eye Down-Up", "Right Eye In-Out", "Jaw Close", "Jaw Left-Right" });
            foreach (string side in new[] { "Left", "Right" })
                m.AddRange(new[] { " Upper Leg Front-Back", " Upper Leg In-Out", " Upper Leg Twist In-Out", " Lower Leg Stretch", " Lower Leg Twist In-Out", " Foot Up-Down", " Foot Twist In-Out", " Toes Up-Down" }.Select(s => side + s));
            foreach (string side in new[] { "Left", "Right" })
                m.AddRange(new[] { " Shoulder Down-Up", " Shoulder Front-Back", " Arm Down-Up", " Arm Front-Back", " Arm Twist In-Out", " Forearm Stretch", " Forearm Twist In-Out", " Hand Down-Up", " Hand In-Out" }.Select(s => side + s));
            foreach (string side in new[] { "Left", "Right" })
                foreach (string finger in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
                    m.AddRange(new[] { $"{side} {finger} 1 Stretched", $"{side} {finger} Spread", $"{side} {finger} 2 Stretched", $"{side} {finger} 3 Stretched" });
            return m.ToArray();
        }
    }

    public struct HumanBone { public string boneName; public string humanName; }
    public struct HumanDescription { public HumanBone[] human; }

    public class Avatar : Object
    {
        internal HumanDescription description;
        internal Avatar() { }
        public bool isHuman { get; internal set; }
    }

    public static class AvatarBuilder
    {
        /// <summary>
        /// Unity's builder checks the bone mapping against the hierarchy; this one only records the
        /// description, and sets isHuman whenever the bone list is non-empty.
        /// </summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
            => new Avatar { name = go != null ? go.name + "Avatar" : "Avatar", description = humanDescription, isHuman = humanDescription.human != null && humanDescription.human.Length > 0 };
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    // Holds the pose last set; no muscle moves a bone here.
    public class HumanPoseHandler : IDisposable
    {
        readonly Avatar _avatar;
        readonly Transform _root;
        readonly float[] _muscles = new float[HumanTrait.MuscleCount];
        Vector3 _bodyPosition;
        Quaternion _bodyRotation = Quaternion.identity;
        public HumanPoseHandler(Avatar avatar, Transform root) { _avatar = avatar; _root = root; }
        public void GetHumanPose(ref HumanPose humanPose)
        {
            if (humanPose.muscles == null || humanPose.muscles.Length != _muscles.Length) humanPose.muscles = new float[_muscles.Length];
            Array.Copy(_muscles, humanPose.muscles, _muscles.Length);
            humanPose.bodyPosition = _bodyPosition;
            humanPose.bodyRotation = _bodyRotation;
        }
        public void SetHumanPose(ref HumanPose humanPose)
        {
            if (humanPose.muscles != null) Array.Copy(humanPose.muscles, _muscles, Math.Min(_muscles.Length, humanPose.muscles.Length));
            _bodyPosition = humanPose.bodyPosition;
            _bodyRotation = humanPose.bodyRotation;
        }
        public void Dispose() { }
    }

    /// <summary>
    /// Both properties lack setters here, so every event has time 0 and an empty function name;
    /// Unity's are settable.
    /// </summary>
    public sealed class AnimationEvent
    {
        public float time { get; }
        public string functionName { get; } = "";
    }

    /// <summary>
    /// In this stub, length is always 0 and events is always empty; Unity reports the clip's own
    /// length and events, and lets events be set.
    /// </summary>
    public sealed class AnimationClip : Object
    {
        public AnimationClip() { name = ""; }
        public float length { get; }
        public AnimationEvent[] events { get; } = new AnimationEvent[0];
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; } = new AnimationClip[0];
        public string[] layers { get; } = { "Base Layer" };
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> _parameters = new Dictionary<int, object>();
        readonly Dictionary<int, float> _weights = new Dictionary<int, float>();
        /// <summary>
        /// Unlike Unity, there is no setter, so the controller stays null: layerCount is then 0 and
        /// GetLayerName always gives an empty string.
        /// </summary>
        public RuntimeAnimatorController runtimeAnimatorController { get; }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public int layerCount => runtimeAnimatorController != null ? runtimeAnimatorController.layers.Length : 0;
        public string GetLayerName(int layerIndex) => runtimeAnimatorController != null && layerIndex >= 0 && layerIndex < layerCount ? runtimeAnimatorController.layers[layerIndex] : "";
        public float GetLayerWeight(int layerIndex) => _weights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;

        // As Unity's: the CRC-32 of the name.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        T Get<T>(int id) => _parameters.TryGetValue(id, out object v) && v is T t ? t : default;
        /// <summary>
        /// _parameters is never written here, so this always returns false; Unity returns the
        /// controller's parameter value.
        /// </summary>
        public bool GetBool(int id) => Get<bool>(id);
        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);
        /// <summary>
        /// These bodies are empty, so no state starts or advances; Unity's Play switches state, and
        /// its Update steps the animator by deltaTime.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) { }
        public void Update(float deltaTime) { }

        // The bone the avatar maps to this human bone, found by name under the animator (or by the bone's own name).
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) return null;
            string human = humanBoneId.ToString();
            string bone = avatar.description.human?.FirstOrDefault(h => h.humanName == human).boneName;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (bone != null ? t.name == bone : t.name == human || t.name.EndsWith(":" + human)) return t;
            return null;
        }
    }
}
