// Stand-in of Unity's RectTransform and RectTransformUtility: anchors, pivot, sizeDelta and anchoredPosition laid out
// against the parent's rect. A RectTransform without a RectTransform parent (a root canvas) is the screen:
// Screen.width x Screen.height (divided by its scale), centred on the screen centre; world units are screen pixels.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        [NonSerialized] internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        [NonSerialized] internal Vector2 m_AnchoredPosition, m_SizeDelta = new Vector2(100f, 100f), m_Pivot = new Vector2(0.5f, 0.5f);
        [NonSerialized] internal Rect m_LastRect;   // for OnRectTransformDimensionsChange

        internal override void CopyLocalFrom(Transform src)
        {
            base.CopyLocalFrom(src);
            var r = (RectTransform)src;
            m_AnchorMin = r.m_AnchorMin; m_AnchorMax = r.m_AnchorMax; m_AnchoredPosition = r.m_AnchoredPosition; m_SizeDelta = r.m_SizeDelta; m_Pivot = r.m_Pivot;
        }

        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; Changed(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; Changed(); } }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z);
            set { m_AnchoredPosition = value; m_LocalPosition.z = value.z; }
        }
        public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; Changed(); } }
        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Changed(); } }
        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                var d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
                Changed();
            }
        }
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                var d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += Vector2.Scale(d, m_Pivot);
                Changed();
            }
        }

        bool IsRoot => !(m_Parent is RectTransform);
        Rect ParentRect => IsRoot ? default : ((RectTransform)m_Parent).rect;
        Vector2 AnchorReference(Rect pr) => pr.min + Vector2.Scale(pr.size, m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot));

        public Rect rect
        {
            get
            {
                if (IsRoot)
                {
                    float s = lossyScale.x == 0 ? 1f : lossyScale.x;
                    var size = new Vector2(Screen.width / s, Screen.height / s);
                    return new Rect(-size * 0.5f, size);
                }
                var pr = ParentRect;
                var sz = Vector2.Scale(pr.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-Vector2.Scale(m_Pivot, sz), sz);
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            // A RectTransform with no parent always reports the screen centre here, and
            // SetLocalPosition only changes anchoredPosition, which this getter then ignores; in
            // Unity a root RectTransform keeps the localPosition it was given unless a Canvas
            // drives it.
            if (m_Parent == null) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, m_LocalPosition.z);
            var p = AnchorReference(ParentRect) + m_AnchoredPosition;
            return new Vector3(p.x, p.y, m_LocalPosition.z);
        }
        internal override void SetLocalPosition(Vector3 v)
        {
            m_AnchoredPosition = (Vector2)v - AnchorReference(ParentRect);
            m_LocalPosition.z = v.z;
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var sd = m_SizeDelta;
            sd[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = sd;
            Changed();
        }
        // Unity tells a RectTransform's components when its rect changed size or place in its parent, and the
        // same for its children whose rects follow: done when a setter, SetParent or a scale change moves it,
        // and swept once a frame by Frames.Tick (screen size changes).
        internal override void Changed()
        {
            var r = rect;
            if (r == m_LastRect) return;
            m_LastRect = r;
            foreach (var c in m_GameObject.m_Components.ToArray()) if (!(c is Transform) && c.m_EnableCalled) Messages.Send(c, "OnRectTransformDimensionsChange");
            foreach (var ch in m_Children.ToArray()) ch.Changed();
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    public static class RectTransformUtility
    {
        // Screen-space overlay: a screen point is a world point; with a camera, the camera projects.
        static Vector3 ToWorld(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var plane = rect.position;
            if (cam == null) return new Vector3(screenPoint.x, screenPoint.y, plane.z);
            var ray = cam.ScreenPointToRay(screenPoint);
            var n = rect.rotation * Vector3.forward;
            float den = Vector3.Dot(ray.direction, n);
            float t = den == 0 ? 0 : Vector3.Dot(plane - ray.origin, n) / den;
            return ray.GetPoint(t);
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => rect.rect.Contains((Vector2)rect.InverseTransformPoint(ToWorld(rect, screenPoint, cam)));
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(ToWorld(rect, screenPoint, cam));
            // Always true here, even when the ray runs parallel to the rect's plane (the origin of
            // the ray is then used); Unity returns false when the screen point does not hit that
            // plane.
            return true;
        }
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = ToWorld(rect, screenPoint, cam);
            // Also always true, for the same reason as ScreenPointToLocalPointInRectangle.
            return true;
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
