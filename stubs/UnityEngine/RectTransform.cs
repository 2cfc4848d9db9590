// Stand-in for Unity's RectTransform, written for this project: a rect from its anchors, size,
// pivot and scale, placed in its parent rect, with GetWorldCorners answering from those.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);

        /// <summary>Whether adding a component of this type makes its GameObject's Transform a RectTransform.</summary>
        internal static bool Requires(Type type) =>
            typeof(EventSystems.UIBehaviour).IsAssignableFrom(type) || typeof(Canvas).IsAssignableFrom(type) || typeof(CanvasGroup).IsAssignableFrom(type);

        private RectTransform parentRect => parent as RectTransform;

        private Vector2 parentSize => parentRect?.rect.size ?? Vector2.zero;

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Where the anchors put the pivot in the parent's space, before anchoredPosition.</summary>
        private Vector2 AnchorReference()
        {
            RectTransform p = parentRect;
            if (p == null) return Vector2.zero;
            Rect pr = p.rect;
            Vector2 lo = pr.min + Vector2.Scale(pr.size, anchorMin);
            Vector2 hi = pr.min + Vector2.Scale(pr.size, anchorMax);
            return new Vector2(lo.x + (hi.x - lo.x) * pivot.x, lo.y + (hi.y - lo.y) * pivot.y);
        }

        private float z;

        public override Vector3 localPosition
        {
            get { Vector2 p = AnchorReference() + anchoredPosition; return new Vector3(p.x, p.y, z); }
            set { anchoredPosition = (Vector2)value - AnchorReference(); z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 delta = value - offsetMin;
                sizeDelta -= delta;
                anchoredPosition += Vector2.Scale(delta, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 delta = value - offsetMax;
                sizeDelta += delta;
                anchoredPosition += Vector2.Scale(delta, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 anchorSpan = Vector2.Scale(parentSize, anchorMax - anchorMin);
            sizeDelta = axis == Axis.Horizontal
                ? new Vector2(size - anchorSpan.x, sizeDelta.y)
                : new Vector2(sizeDelta.x, size - anchorSpan.y);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            Rect r = rect;
            Vector3 origin = position, scale = lossyScale;
            // This stub scales the corners by lossyScale and adds them to position, so any
            // rotation in the hierarchy is ignored. Unity instead maps the corners through the
            // full local-to-world matrix.
            fourCornersArray[0] = origin + Vector3.Scale(scale, new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = origin + Vector3.Scale(scale, new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = origin + Vector3.Scale(scale, new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = origin + Vector3.Scale(scale, new Vector3(r.xMax, r.yMin));
        }
    }
}
