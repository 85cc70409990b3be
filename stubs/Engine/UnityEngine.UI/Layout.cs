// Stand-in for UnityEngine.UI's layout parts (layout groups, fitters, ScrollRect, CanvasScaler, GraphicRaycaster): values held.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        /// <summary>
        /// This property is read-only and always true here; in Unity it can be set.
        /// </summary>
        public bool childControlHeight { get; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        /// <summary>
        /// Neither content nor viewport has a setter, so both stay null and the
        /// verticalNormalizedPosition setter returns at once. Unity lets both be assigned, and it
        /// also gives verticalNormalizedPosition a getter.
        /// </summary>
        public RectTransform content { get; }
        public RectTransform viewport { get; }
        public bool vertical { get; } = true;
        public float scrollSensitivity { get; set; } = 1f;

        // 1 is the top and 0 the bottom: the content moves up by the part of its height that does not fit.
        public float verticalNormalizedPosition
        {
            set
            {
                if (content == null) return;
                float hidden = Hidden();
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, hidden > 0f ? (1f - value) * hidden : 0f);
            }
        }

        private float Hidden()
        {
            if (content == null) return 0f;
            RectTransform view = viewport != null ? viewport : transform as RectTransform;
            return content.rect.height - (view != null ? view.rect.height : 0f);
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        // The canvas scale for a screen of this size: with ScaleWithScreenSize, width and height ratios blended in log space.
        public float ScaleFor(int width, int height)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f) return scaleFactor;
            float w = width / referenceResolution.x, h = height / referenceResolution.y;
            return Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), matchWidthOrHeight));
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        private Canvas Canvas => GetComponent<Canvas>();

        public override Camera eventCamera
        {
            get { Canvas c = Canvas; return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera; }
        }

        public override int sortOrderPriority
        {
            get { Canvas c = Canvas; return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? c.sortingOrder : int.MinValue; }
        }

        // Every active, enabled raycast target on the canvas whose box holds the point.
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = Canvas;
            if (canvas == null) return;
            Camera cam = eventCamera;
            int depth = 0;
            foreach (Graphic g in GetComponentsInChildren<Graphic>())
            {
                depth++;
                if (!g.enabled || !g.raycastTarget || g.rectTransform == null) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) continue;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, depth = depth, sortingOrder = canvas.sortingOrder,
                });
            }
        }
    }
}
