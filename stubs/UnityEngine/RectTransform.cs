// Engine stand-in: the UI transform. Anchors, pivot and size give the rect; the anchored position
// is kept in the local position, as the engine lays it out.
using System;

namespace UnityEngine {
    public sealed class RectTransform : Transform {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_SizeDelta = new Vector2(100, 100), m_Pivot = new Vector2(0.5f, 0.5f);

        internal override void CopyFrom(Transform o) {
            base.CopyFrom(o);
            if (o is RectTransform r) { m_AnchorMin = r.m_AnchorMin; m_AnchorMax = r.m_AnchorMax; m_SizeDelta = r.m_SizeDelta; m_Pivot = r.m_Pivot; }
        }

        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        Vector2 ParentSize {
            get {
                if (parent is RectTransform p) return p.rect.size;
                // Without a RectTransform parent, this stub uses the screen size, so stretched
                // anchors span the screen; the engine's SetSizeWithCurrentAnchors and
                // SetInsetAndSizeFromParentEdge take the parent size as zero in that case.
                return new Vector2(Screen.width, Screen.height);
            }
        }
        Vector2 AnchorReference {
            get {
                if (!(parent is RectTransform p)) return Vector2.zero;
                Rect r = p.rect;
                return new Vector2(r.x + Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x) * r.width,
                                   r.y + Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y) * r.height);
            }
        }
        public Vector2 anchoredPosition {
            get => (Vector2)localPosition - AnchorReference;
            set { Vector2 a = AnchorReference + value; localPosition = new Vector3(a.x, a.y, localPosition.z); }
        }
        /// <summary>In local space, with the pivot at the origin.</summary>
        public Rect rect {
            get {
                Vector2 ps = ParentSize;
                float w = m_SizeDelta.x + (m_AnchorMax.x - m_AnchorMin.x) * ps.x;
                float h = m_SizeDelta.y + (m_AnchorMax.y - m_AnchorMin.y) * ps.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }
        public Vector2 offsetMin {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set { Vector2 d = value - offsetMin; m_SizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot); }
        }
        public Vector2 offsetMax {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set { Vector2 d = value - offsetMax; m_SizeDelta += d; anchoredPosition += Vector2.Scale(d, m_Pivot); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size) {
            int i = (int)axis;
            Vector2 sd = m_SizeDelta;
            sd[i] = size - ParentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = sd;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size) {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1 : 0;
            Vector2 amin = m_AnchorMin, amax = m_AnchorMax;
            amin[axis] = anchor; amax[axis] = anchor;
            m_AnchorMin = amin; m_AnchorMax = amax;
            Vector2 sd = m_SizeDelta; sd[axis] = size; m_SizeDelta = sd;
            Vector2 ap = anchoredPosition;
            ap[axis] = end ? -inset - size * (1 - m_Pivot[axis]) : inset + size * m_Pivot[axis];
            anchoredPosition = ap;
        }
        public void GetLocalCorners(Vector3[] corners) {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] corners) {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
        /// <summary>The rect in world (for an overlay canvas, screen) coordinates.</summary>
        internal Rect WorldRect() {
            var c = new Vector3[4];
            GetWorldCorners(c);
            return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
        }
    }
}

namespace UnityEngine {
    public static class RectTransformUtility {
        /// <summary>For an overlay canvas, whose world coordinates are screen pixels.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            rect != null && rect.WorldRect().Contains(screenPoint);
    }
}
