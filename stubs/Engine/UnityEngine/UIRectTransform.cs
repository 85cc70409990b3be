// Stand-in for UnityEngine's RectTransform and RectTransformUtility: anchors, pivot and size held, rect and corners computed.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f), _sizeDelta = new Vector2(100f, 100f);

        private static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Vector2 size = Mul(ParentRect.size, _anchorMax - _anchorMin) + _sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        // Where the anchors put the pivot in the parent's space when anchoredPosition is zero.
        private Vector2 AnchorPoint
        {
            get
            {
                Rect p = ParentRect;
                Vector2 a = _anchorMin + Mul(_anchorMax - _anchorMin, _pivot);
                return new Vector2(p.xMin + p.width * a.x, p.yMin + p.height * a.y);
            }
        }

        public Vector2 anchoredPosition
        {
            get { Vector3 p = localPosition; return new Vector2(p.x, p.y) - AnchorPoint; }
            set { Vector2 a = AnchorPoint + value; localPosition = new Vector3(a.x, a.y, localPosition.z); }
        }

        public Vector2 anchorMin { get => _anchorMin; set { if (_anchorMin != value) Change(() => _anchorMin = value); } }
        public Vector2 anchorMax { get => _anchorMax; set { if (_anchorMax != value) Change(() => _anchorMax = value); } }
        public Vector2 pivot { get => _pivot; set { if (_pivot != value) Change(() => _pivot = value); } }
        public Vector2 sizeDelta { get => _sizeDelta; set { if (_sizeDelta != value) Change(() => _sizeDelta = value); } }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(_sizeDelta, _pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Mul(offset, Vector2.one - _pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Mul(offset, _pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentRect.size, span = _anchorMax - _anchorMin;
            sizeDelta = axis == Axis.Horizontal
                ? new Vector2(size - parentSize.x * span.x, _sizeDelta.y)
                : new Vector2(_sizeDelta.x, size - parentSize.y * span.y);
        }

        /// <summary>
        /// Unlike Unity, this stub never checks the array: Unity logs an error and returns when the
        /// array is null or holds fewer than four elements, while this stub writes straight into it
        /// and throws. The corner order is the same as Unity's: bottom-left, top-left, top-right,
        /// bottom-right.
        /// </summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>
        /// The same missing length check holds here: a null or short array throws inside
        /// GetLocalCorners before any point is transformed, where Unity logs an error and returns.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        // A change of anchors, pivot or size keeps this box's anchoredPosition and those of every box under it,
        // as Unity's layout does: their local positions follow the new rectangles.
        private void Change(System.Action set)
        {
            var kept = new List<(RectTransform rt, Vector2 at)>();
            Collect(this, kept);
            set();
            foreach ((RectTransform rt, Vector2 at) in kept) rt.anchoredPosition = at;
        }

        private static void Collect(RectTransform rt, List<(RectTransform, Vector2)> kept)
        {
            kept.Add((rt, rt.anchoredPosition));
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform child) Collect(child, kept);
        }
    }

    public static class RectTransformUtility
    {
        // With no camera (an overlay canvas) world units are screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }

        // Whether the point lies inside the box's four corners as seen on screen.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            float sign = 0f;
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = WorldToScreenPoint(cam, corners[i]), b = WorldToScreenPoint(cam, corners[(i + 1) % 4]);
                float cross = (b.x - a.x) * (screenPoint.y - a.y) - (b.y - a.y) * (screenPoint.x - a.x);
                if (cross == 0f) continue;
                if (sign == 0f) sign = Mathf.Sign(cross);
                else if (Mathf.Sign(cross) != sign) return false;
            }
            return sign != 0f;
        }
    }
}
