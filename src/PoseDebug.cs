using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// Debug commands for the posing work: the local player's rig written to the log, a picture of
    /// your own body, and a camera that follows your body from a side.
    /// </summary>
    internal static class PoseDebug
    {
        /// <summary>
        /// Writes one long line to the log and returns only a short reply. Bones are split by " | "
        /// and sections by " || ".
        /// </summary>
        public static string Rig()
        {
            var body = GameAccess.LocalPlayer();
            if (body == null) return "error: no local player";

            // "animator" is a private field read through Traverse. If it is absent, the report
            // says "no animator".
            var animator = Traverse.Create(body).Field("animator").GetValue<Animator>();
            var report = new StringBuilder();
            if (animator == null) report.Append("no animator");
            else
            {
                report.Append($"animator '{animator.name}' human {animator.isHuman} avatar {(animator.avatar ? animator.avatar.name : "none")} " +
                              $"controller {(animator.runtimeAnimatorController ? animator.runtimeAnimatorController.name : "none")} layers {animator.layerCount}");
                for (var i = 0; i < animator.layerCount; i++) report.Append($" [{animator.GetLayerName(i)} w {animator.GetLayerWeight(i):0.##}]");
                if (animator.runtimeAnimatorController)
                    report.Append(" clips: " + string.Join(", ", animator.runtimeAnimatorController.animationClips.Select(c => c.name).Distinct()));
                if (animator.isHuman)
                    // HumanBodyBones.LastBone is not a bone but the count of them.
                    for (var bone = (HumanBodyBones)0; bone < HumanBodyBones.LastBone; bone++)
                    {
                        // Optional bones can be unmapped and return null, so they are left out.
                        var t = animator.GetBoneTransform(bone);
                        if (t != null) report.Append($" | {bone}={t.name}");
                    }
            }

            var setup = body.GetComponent<PlayerSetup>();
            if (setup != null)
            {
                // These are the objects the game hides for its own first person camera.
                var hidden = Traverse.Create(setup).Field("gameObjectsToDisableForMe").GetValue<GameObject[]>();
                // Unity's bool conversion drops destroyed entries along with null ones.
                if (hidden != null) report.Append(" || hidden for me: " + string.Join(", ", hidden.Where(h => h).Select(h => h.name)));
                if (setup.hatToWearPosition != null)
                {
                    var systems = setup.hatToWearPosition.GetComponentsInChildren<ParticleSystem>(true);
                    report.Append($" || hat position '{setup.hatToWearPosition.name}' particle systems: " +
                                  string.Join(", ", systems.Select(p => $"{p.name} emitting {p.emission.enabled}")));
                }
            }

            // Inactive renderers are included, so hidden pieces still show up with "active False".
            foreach (var skin in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                report.Append($" || skinned '{skin.name}' active {skin.gameObject.activeInHierarchy} layer {skin.gameObject.layer} root bone {(skin.rootBone ? skin.rootBone.name : "none")}");

            Plugin.Log.LogInfo("Rig: " + report);
            return "ok rig written to the log";
        }

        /// <summary>
        /// Saves a picture of your own body as a PNG, rendered once by a camera made for it.
        /// The camera is pointed from mid-body across at the yaw you give, by default straight across.
        /// </summary>
        public static string ShotSelf(string dir, string[] args)
        {
            var body = GameAccess.LocalPlayer();
            if (body == null) return "error: no local player";
            if (args.Length < 1) return "error: shot-self <name> [yaw] [distance]";
            var name = args[0];
            // A yaw or distance that does not parse falls back silently to its default. This parse
            // uses the current culture.
            var yaw = args.Length > 1 && float.TryParse(args[1], out var parsedYaw) ? parsedYaw : 0f;
            var distance = args.Length > 2 && float.TryParse(args[2], out var parsedDistance) ? parsedDistance : 2.5f;

            var go = new GameObject("PortalGun self camera");
            const int width = 480, height = 540;
            var target = new RenderTexture(width, height, 24);
            var image = new Texture2D(width, height, TextureFormat.RGB24, false);
            var setup = body.GetComponent<PlayerSetup>();
            var hidden = setup != null ? Traverse.Create(setup).Field("gameObjectsToDisableForMe").GetValue<GameObject[]>() : null;
            // The state is taken before anything is shown, so the finally block restores each
            // piece as it was. Null entries record false.
            var wasShown = hidden != null ? hidden.Select(h => h != null && h.activeSelf).ToArray() : null;
            try
            {
                // For your camera these pieces belong to the first person view and are hidden, so for a
                // picture of you they come back, or the grab would be of a body that ends at the neck.
                if (hidden != null) foreach (var part in hidden) if (part) part.SetActive(true);
                var middle = body.transform.position + Vector3.up * 1.0f;
                var direction = Quaternion.Euler(0f, body.transform.eulerAngles.y + yaw, 0f) * Vector3.forward;
                var cam = go.AddComponent<Camera>();
                // While disabled, the camera draws nothing on its own and renders only at the
                // Render call below.
                cam.enabled = false;
                cam.fieldOfView = 60;
                cam.nearClipPlane = 0.05f;
                // Layers 8 and 25 are left out of the picture.
                cam.cullingMask = ~((1 << 8) | (1 << 25));
                // Yaw 0 puts the camera in front of the body, looking back at it. With the
                // defaults it stands 2.5 m out and 1.3 m above the root, looking down at a point 1
                // m up.
                cam.transform.position = middle + direction * distance + Vector3.up * 0.3f;
                cam.transform.LookAt(middle);
                cam.targetTexture = target;
                cam.Render();

                // ReadPixels reads from the active render texture. The previous one is put back so
                // later rendering is not left pointed at this one.
                var previous = RenderTexture.active;
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                image.Apply();
                RenderTexture.active = previous;

                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, name.EndsWith(".png") ? name : name + ".png");
                File.WriteAllBytes(file, image.EncodeToPNG());
                return "ok " + file;
            }
            finally
            {
                // This runs whether the write succeeded or threw, so the pieces are hidden again
                // and the temporary objects freed either way.
                if (hidden != null)
                    for (var i = 0; i < hidden.Length; i++) if (hidden[i]) hidden[i].SetActive(wasShown[i]);
                UnityEngine.Object.Destroy(go);
                // Release frees the texture's memory at once. Destroy removes the object at the
                // end of the frame.
                target.Release();
                UnityEngine.Object.Destroy(target);
                UnityEngine.Object.Destroy(image);
            }
        }

        // The self view's camera, and the parts shown for it with how they were before.
        private static GameObject _selfView;
        /// <summary>
        /// _shown and _wasShown are parallel: _wasShown[i] is the earlier state of _shown[i].
        /// </summary>
        private static GameObject[] _shown;
        private static bool[] _wasShown;

        /// <summary>
        /// Puts a camera off to a side of your body that follows it, with the pieces hidden for your
        /// own view shown again, the same change the picture makes. "off" takes it away again.
        /// </summary>
        public static string SelfView(string[] args)
        {
            // "off" is checked before a player is needed, so it works with no local player.
            if (args.Length > 0 && args[0] == "off") { StopSelfView(); return "ok self view off"; }
            var body = GameAccess.LocalPlayer();
            if (body == null) return "error: no local player";
            // The old view goes first, so its parts are back in their earlier state before the new
            // snapshot. Otherwise they would be recorded as already shown.
            StopSelfView();

            // Yaw is read from args[1] and distance from args[2]; any other first word turns the
            // view on. For example, "on 90 2" puts the camera 2 m off the body's right.
            var yaw = args.Length > 1 && float.TryParse(args[1], out var parsedYaw) ? parsedYaw : 30f;
            var distance = args.Length > 2 && float.TryParse(args[2], out var parsedDistance) ? parsedDistance : 3f;
            var setup = body.GetComponent<PlayerSetup>();
            _shown = setup != null ? Traverse.Create(setup).Field("gameObjectsToDisableForMe").GetValue<GameObject[]>() : null;
            _wasShown = _shown != null ? _shown.Select(h => h != null && h.activeSelf).ToArray() : null;
            if (_shown != null) foreach (var part in _shown) if (part) part.SetActive(true);

            _selfView = new GameObject("PortalGun self view");
            var cam = _selfView.AddComponent<Camera>();
            // Depth 50 draws after cameras of lower depth, so this view covers the player's own.
            cam.depth = 50;
            cam.fieldOfView = 60;
            cam.nearClipPlane = 0.05f;
            cam.cullingMask = ~((1 << 8) | (1 << 25));
            var follow = _selfView.AddComponent<SelfViewFollow>();
            follow.Body = body;
            follow.Yaw = yaw;
            follow.Distance = distance;
            return $"ok self view on, {distance:0.#} m away at {yaw:0} deg";
        }

        /// <summary>
        /// Destroying the follower's object from inside its LateUpdate is allowed. A second call
        /// does nothing, because both the view and _shown are cleared.
        /// </summary>
        private static void StopSelfView()
        {
            if (_selfView != null) UnityEngine.Object.Destroy(_selfView);
            _selfView = null;
            if (_shown != null)
                for (var i = 0; i < _shown.Length; i++) if (_shown[i]) _shown[i].SetActive(_wasShown[i]);
            _shown = null;
        }

        private sealed class SelfViewFollow : MonoBehaviour
        {
            public FirstPersonController Body;
            public float Yaw, Distance;
            private GameObject[] _parts;

            /// <summary>
            /// LateUpdate places the camera after the body has moved and animated this frame.
            /// </summary>
            private void LateUpdate()
            {
                // Unity's == is true for a destroyed body, and taking the view away destroys this
                // component with it.
                if (Body == null) { StopSelfView(); return; }
                // The parts are found once, by private field names. A missing field gives a null
                // entry, which is skipped below.
                if (_parts == null)
                {
                    var access = Traverse.Create(Body);
                    _parts = new[] { access.Field("torso").GetValue<GameObject>(), access.Field("legLeft").GetValue<GameObject>(), access.Field("legRight").GetValue<GameObject>() };
                }
                // The parts are shown again every frame in case they are hidden again. SetActive
                // is called only when a part is off.
                foreach (var part in _parts) if (part != null && !part.activeSelf) part.SetActive(true);
                // With Yaw 30 and Distance 3, the camera sits 3 m out, 30 degrees from forward and
                // 1.4 m above the root, looking at a point 0.8 m up.
                var middle = Body.transform.position + Vector3.up * 0.8f;
                var direction = Quaternion.Euler(0f, Body.transform.eulerAngles.y + Yaw, 0f) * Vector3.forward;
                transform.position = middle + direction * Distance + Vector3.up * 0.6f;
                transform.LookAt(middle);
            }
        }
    }
}
