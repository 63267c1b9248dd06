// Stand-in of Unity's UI Mask and RectMask2D: what they hold, and their raycast filter (a point outside the mask's rect
// hits nothing below it). Nothing is drawn here, so no clipping is done.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour, ICanvasRaycastFilter
    {
        [SerializeField] bool m_ShowMaskGraphic = true;
        [NonSerialized] Graphic m_Graphic;
        public RectTransform rectTransform => transform as RectTransform;
        public Graphic graphic => m_Graphic != null ? m_Graphic : (m_Graphic = GetComponent<Graphic>());
        public bool showMaskGraphic { get => m_ShowMaskGraphic; set { if (m_ShowMaskGraphic == value) return; m_ShowMaskGraphic = value; if (graphic != null) graphic.SetMaterialDirty(); } }
        public virtual bool MaskEnabled() => IsActive() && graphic != null;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
            => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        protected override void OnEnable() { base.OnEnable(); if (graphic != null) graphic.SetMaterialDirty(); }
        protected override void OnDisable() { if (graphic != null) graphic.SetMaterialDirty(); base.OnDisable(); }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        [SerializeField] Vector4 m_Padding;
        public RectTransform rectTransform => transform as RectTransform;
        // left, bottom, right, top, inwards from the rect's edges.
        public Vector4 padding { get => m_Padding; set => m_Padding = value; }
        /// <summary>
        /// canvasRect here is the rect in the mask's own local space, while Unity's RectMask2D
        /// gives it in the space of its canvas.
        /// </summary>
        public Rect canvasRect => rectTransform.rect;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return true;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, sp, eventCamera, out var local);
            var r = rectTransform.rect;
            return local.x >= r.xMin + m_Padding.x && local.x <= r.xMax - m_Padding.z && local.y >= r.yMin + m_Padding.y && local.y <= r.yMax - m_Padding.w;
        }
    }
}
