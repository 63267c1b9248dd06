// Stand-in of Unity's UI ScrollRect: content moved inside the viewport by the scroll wheel (kept inside it unless
// unrestricted), normalized positions read and set from the content's bounds, scrollbars and onValueChanged kept in step.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's ScrollRect, which also handles begin-drag, drag and end-drag, this stub
    /// answers only the scroll wheel, so dragging never moves the content.
    /// </summary>
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content;
        [SerializeField] bool m_Horizontal = true, m_Vertical = true;
        [SerializeField] MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] float m_Elasticity = 0.1f;
        [SerializeField] bool m_Inertia = true;
        [SerializeField] float m_DecelerationRate = 0.135f;
        [SerializeField] float m_ScrollSensitivity = 1f;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
        /// <summary>
        /// These modes are only stored here; no scrollbar is hidden and no viewport is expanded, as
        /// Unity does for the AutoHide modes.
        /// </summary>
        [SerializeField] ScrollbarVisibility m_HorizontalScrollbarVisibility, m_VerticalScrollbarVisibility;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        [NonSerialized] Vector2 m_Velocity;
        [NonSerialized] Vector2 m_PrevPosition;
        [NonSerialized] bool m_HasPrev;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public float elasticity { get => m_Elasticity; set => m_Elasticity = value; }
        public bool inertia { get => m_Inertia; set => m_Inertia = value; }
        public float decelerationRate { get => m_DecelerationRate; set => m_DecelerationRate = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        /// <summary>
        /// Setting a scrollbar only stores it here; Unity's also listens to its onValueChanged, so
        /// moving the bar scrolls the content, which this stub never does.
        /// </summary>
        public Scrollbar horizontalScrollbar { get => m_HorizontalScrollbar; set => m_HorizontalScrollbar = value; }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get => m_HorizontalScrollbarVisibility; set => m_HorizontalScrollbarVisibility = value; }
        public ScrollbarVisibility verticalScrollbarVisibility { get => m_VerticalScrollbarVisibility; set => m_VerticalScrollbarVisibility = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }
        public void StopMovement() => m_Velocity = Vector2.zero;
        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        // The view's and the content's bounds in the view's space; content smaller than the view counts as the view's size.
        void Bounds(out Bounds view, out Bounds content)
        {
            var vr = viewRect.rect;
            view = new Bounds(vr.center, vr.size);
            if (m_Content == null) { content = default; return; }
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (var c in corners) { var p = viewRect.InverseTransformPoint(c); min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            var size = max - min; var centre = (min + max) * 0.5f;
            var excess = (Vector2)view.size - (Vector2)size;
            var pivot = m_Content.pivot;
            if (excess.x > 0) { centre.x -= excess.x * (pivot.x - 0.5f); size.x = view.size.x; }
            if (excess.y > 0) { centre.y -= excess.y * (pivot.y - 0.5f); size.y = view.size.y; }
            content = new Bounds(centre, size);
        }

        public Vector2 normalizedPosition { get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); } }
        public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        float GetNormalizedPosition(int axis)
        {
            Bounds(out var view, out var content);
            if (content.size[axis] <= view.size[axis] || Mathf.Approximately(content.size[axis], view.size[axis]))
                return view.min[axis] > content.min[axis] ? 1f : 0f;
            return (view.min[axis] - content.min[axis]) / (content.size[axis] - view.size[axis]);
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null) return;
            Bounds(out var view, out var content);
            float hidden = content.size[axis] - view.size[axis];
            float wantedMin = view.min[axis] - value * hidden;
            float move = wantedMin - content.min[axis];
            if (Mathf.Abs(move) <= 0.01f) return;
            var p = m_Content.anchoredPosition; p[axis] += move; m_Content.anchoredPosition = p;
            m_Velocity[axis] = 0f;
            Changed();
        }

        // How far the content must move back to stay inside the view, after moving it by delta.
        Vector2 CalculateOffset(Vector2 delta)
        {
            var offset = Vector2.zero;
            if (m_MovementType == MovementType.Unrestricted) return offset;
            Bounds(out var view, out var content);
            Vector2 min = content.min, max = content.max;
            if (m_Horizontal)
            {
                min.x += delta.x; max.x += delta.x;
                float maxOffset = view.max.x - max.x, minOffset = view.min.x - min.x;
                if (minOffset < -0.001f) offset.x = minOffset; else if (maxOffset > 0.001f) offset.x = maxOffset;
            }
            if (m_Vertical)
            {
                min.y += delta.y; max.y += delta.y;
                float maxOffset = view.max.y - max.y, minOffset = view.min.y - min.y;
                if (maxOffset > 0.001f) offset.y = maxOffset; else if (minOffset < -0.001f) offset.y = minOffset;
            }
            return offset;
        }

        // The wheel moves the content; an elastic one settles back inside at once here.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null) return;
            var delta = data.scrollDelta;
            delta.y *= -1f;
            if (m_Vertical && !m_Horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (m_Horizontal && !m_Vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            delta *= m_ScrollSensitivity;
            if (!m_Horizontal) delta.x = 0f;
            if (!m_Vertical) delta.y = 0f;
            delta += CalculateOffset(delta);
            m_Content.anchoredPosition += delta;
            Changed();
        }

        void Changed()
        {
            if (m_Content == null) return;
            var pos = m_Content.anchoredPosition;
            if (m_HasPrev && pos == m_PrevPosition) return;
            m_PrevPosition = pos; m_HasPrev = true;
            UpdateScrollbars();
            m_OnValueChanged.Invoke(normalizedPosition);
        }

        void UpdateScrollbars()
        {
            Bounds(out var view, out var content);
            if (m_HorizontalScrollbar != null)
            {
                m_HorizontalScrollbar.size = content.size.x > 0 ? Mathf.Clamp01(view.size.x / content.size.x) : 1f;
                m_HorizontalScrollbar.SetValueWithoutNotify(horizontalNormalizedPosition);
            }
            if (m_VerticalScrollbar != null)
            {
                m_VerticalScrollbar.size = content.size.y > 0 ? Mathf.Clamp01(view.size.y / content.size.y) : 1f;
                m_VerticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
            }
        }

        /// <summary>
        /// Only a moved content is reported here; unlike Unity, no inertia, deceleration or elastic
        /// spring-back is run, so elasticity, inertia and decelerationRate have no effect and
        /// velocity is never computed from motion.
        /// </summary>
        protected virtual void LateUpdate() => Changed();
    }
}
