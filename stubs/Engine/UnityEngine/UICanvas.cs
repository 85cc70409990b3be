// Stand-in for UnityEngine's Canvas and CanvasRenderer (+ RenderMode, TextAnchor, RectOffset): values held; a root canvas fits its box to the screen.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public sealed class CanvasRenderer : Component { }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }

        // Lays every root screen-space canvas over the screen, as the engine does before drawing.
        public static void ForceUpdateCanvases()
        {
            foreach (Canvas canvas in FindObjectsOfType<Canvas>()) canvas.Fit();
        }

        private void Awake() => Fit();
        private void LateUpdate() => Fit();

        // An overlay canvas spans the screen in pixels (scaled by its CanvasScaler); a camera canvas stands
        // planeDistance in front of its camera, filling its view. A world-space canvas is left as placed.
        private void Fit()
        {
            if (!isRootCanvas || renderMode == RenderMode.WorldSpace || !(transform is RectTransform rt)) return;
            CanvasScaler scaler = GetComponent<CanvasScaler>();
            if (scaler != null && scaler.enabled) scaleFactor = scaler.ScaleFor(Screen.width, Screen.height);
            float s = scaleFactor > 0f ? scaleFactor : 1f;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            if (renderMode == RenderMode.ScreenSpaceCamera && worldCamera != null)
            {
                Transform cam = worldCamera.transform;
                float high = 2f * planeDistance * Mathf.Tan(worldCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float unit = high / Mathf.Max(1, Screen.height) * s;
                rt.SetPositionAndRotation(cam.position + cam.forward * planeDistance, cam.rotation);
                rt.localScale = new Vector3(unit, unit, unit);
            }
            else
            {
                rt.SetPositionAndRotation(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f), Quaternion.identity);
                rt.localScale = new Vector3(s, s, s);
            }
        }
    }
}
