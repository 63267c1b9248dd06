// Stand-in of Unity's UI Graphic, MaskableGraphic and the canvas update registry: a graphic marks itself dirty, and when
// Canvas.willRenderCanvases is raised (once a frame by Frames.Tick) the dirty layouts are rebuilt, then every dirty
// graphic: OnPopulateMesh, then each IMeshModifier on its object, then the mesh goes to its CanvasRenderer (.mesh).
// Also GraphicRaycaster (hits of a canvas's raycast-target graphics) and ICanvasRaycastFilter.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }
}

namespace UnityEngine.UI
{
    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }

    // Dirty layout roots and graphics, rebuilt when the canvases are about to render.
    public static class CanvasUpdateRegistry
    {
        static readonly List<Graphic> s_Graphics = new List<Graphic>();
        static bool s_Hooked, s_Updating;

        internal static void Hook() { if (!s_Hooked) { s_Hooked = true; Canvas.willRenderCanvases += PerformUpdate; } }
        internal static void Dirty(Graphic g) { Hook(); if (!s_Graphics.Contains(g)) s_Graphics.Add(g); }
        public static bool IsRebuildingGraphics() => s_Updating;

        static void PerformUpdate()
        {
            s_Updating = true;
            try
            {
                LayoutRebuilder.RebuildDirty();
                // a graphic whose rect changed since it was built (by a layout just now, say) is built again
                foreach (var g in Graphic.s_Enabled.ToArray())
                    if (g != null && !g.m_VertsDirty && g.rectTransform != null && g.rectTransform.rect != g.m_BuiltRect) g.SetVerticesDirty();
                var gs = s_Graphics.ToArray();
                s_Graphics.Clear();
                foreach (var g in gs)
                    if (g != null && g.IsActive())
                        try { g.Rebuild(); } catch (Exception e) { Debug.LogException(e); }
            }
            finally { s_Updating = false; }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_DefaultUI;
        public static Material defaultGraphicMaterial => s_DefaultUI ?? (s_DefaultUI = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });
        protected static Texture2D s_WhiteTexture = White();
        static Texture2D White()
        {
            var t = new Texture2D(4, 4) { name = "UnityWhite" };
            for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) t.SetPixel(x, y, Color.white);
            return t;
        }
        // Every enabled graphic, for the raycasters.
        internal static readonly List<Graphic> s_Enabled = new List<Graphic>();

        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [NonSerialized] CanvasRenderer m_CanvasRenderer;
        [NonSerialized] internal bool m_VertsDirty, m_MaterialDirty;
        [NonSerialized] internal Rect m_BuiltRect;
        static VertexHelper s_VertexHelper;

        public virtual Color color { get => m_Color; set { if (m_Color.Equals(value)) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => s_WhiteTexture;
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// A fixed -1 in this stub. In Unity this is the CanvasRenderer's absolute depth once the
        /// graphic has been drawn, and -1 only before that.
        /// </summary>
        public int depth => -1;

        // The nearest active and enabled canvas up the parents.
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }
        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null) m_CanvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
                return m_CanvasRenderer;
            }
        }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        public virtual void SetVerticesDirty() { if (!IsActive()) return; m_VertsDirty = true; CanvasUpdateRegistry.Dirty(this); }
        public virtual void SetMaterialDirty() { if (!IsActive()) return; m_MaterialDirty = true; CanvasUpdateRegistry.Dirty(this); }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Enabled.Contains(this)) s_Enabled.Add(this);
            SetAllDirty();
        }
        protected override void OnDisable()
        {
            s_Enabled.Remove(this);
            var cr = GetComponent<CanvasRenderer>();
            if (cr != null) cr.Clear();
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            base.OnDisable();
        }
        protected override void OnRectTransformDimensionsChange() { if (gameObject.activeInHierarchy) { SetVerticesDirty(); SetLayoutDirty(); } }
        protected override void OnTransformParentChanged() { SetAllDirty(); }

        // Stand-in of Unity's Rebuild(CanvasUpdate.PreRender): what a dirty graphic does when the canvases render.
        public virtual void Rebuild()
        {
            if (m_VertsDirty) UpdateGeometry();
            if (m_MaterialDirty) UpdateMaterial();
            m_VertsDirty = m_MaterialDirty = false;
        }

        protected virtual void UpdateGeometry()
        {
            var vh = s_VertexHelper ?? (s_VertexHelper = new VertexHelper());
            vh.Clear();
            var r = m_BuiltRect = rectTransform.rect;
            if (r.width >= 0 && r.height >= 0) OnPopulateMesh(vh);
            foreach (var m in GetComponents<IMeshModifier>()) m.ModifyMesh(vh);
            var mesh = new Mesh();
            vh.FillMesh(mesh);
            canvasRenderer.SetMesh(mesh);
        }

        protected virtual void UpdateMaterial()
        {
            canvasRenderer.materialCount = 1;
            canvasRenderer.SetMaterial(materialForRendering, 0);
            canvasRenderer.SetTexture(mainTexture);
        }

        // A quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// Returns the rect unchanged in this stub, unlike Unity, which snaps it to screen pixels
        /// when the canvas is pixel perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
        public virtual void SetNativeSize() { }

        // Whether a screen point hits this graphic: the filters up the parents (masks, canvas groups) must let it through.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            for (var t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c is Canvas cv && cv.overrideSorting) stop = true;
                    if (c is CanvasGroup g)
                    {
                        if (!g.enabled || ignoreParentGroups) continue;
                        if (g.ignoreParentGroups) ignoreParentGroups = true;
                        if (!g.blocksRaycasts) return false;
                    }
                    else if (c is ICanvasRaycastFilter f)
                    {
                        if (c is Behaviour b && !b.enabled) continue;
                        if (!f.IsRaycastLocationValid(sp, eventCamera)) return false;
                    }
                }
                if (stop) break;
            }
            return true;
        }

        /// <summary>
        /// Sets the colour at once and ignores duration, ignoreTimeScale and useAlpha. Unity
        /// instead tweens over duration, and keeps the current alpha when useAlpha is false.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => canvasRenderer.SetColor(targetColor);
        /// <summary>
        /// Sets the alpha at once, unlike Unity, which tweens it over duration.
        /// </summary>
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);
    }

    /// <summary>
    /// No stencil masking or RectMask2D clipping happens in this stub, and maskable only marks the
    /// material dirty. In Unity, maskable decides whether masks affect the graphic.
    /// </summary>
    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] bool m_Maskable = true;
        public bool maskable { get => m_Maskable; set { if (m_Maskable == value) return; m_Maskable = value; SetMaterialDirty(); } }
    }

    // Hits of the raycast-target graphics of this object's canvas, topmost (drawn last) first.
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        /// <summary>
        /// Nothing reads this in the stub, unlike Unity, which skips graphics facing away from the
        /// event camera when it is true.
        /// </summary>
        public bool ignoreReversedGraphics { get; set; } = true;
        Canvas canvas => GetComponent<Canvas>();
        public override Camera eventCamera { get { var c = canvas; return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera; } }
        public override int sortOrderPriority { get { var c = canvas; return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? SortingOrder(c) : base.sortOrderPriority; } }
        public override int renderOrderPriority { get { var c = canvas; return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? c.rootCanvas.renderOrder : base.renderOrderPriority; } }

        // A nested canvas without override sorting draws in its parent canvas's order.
        internal static int SortingOrder(Canvas c)
        {
            for (var t = c.transform; t != null; t = t.parent)
            {
                var k = t.GetComponent<Canvas>();
                if (k != null && (k.overrideSorting || k.isRootCanvas)) return k.sortingOrder;
            }
            return c.sortingOrder;
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            var cam = eventCamera;
            var order = new Dictionary<Transform, int>();
            Number(c.rootCanvas.transform, order);
            var hits = new List<(Graphic g, int depth)>();
            foreach (var g in Graphic.s_Enabled.ToArray())
            {
                if (g == null || !g.raycastTarget || g.canvasRenderer.cull || g.canvas != c) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) continue;
                if (!g.Raycast(eventData.position, cam)) continue;
                // Depth here is the transform's place in the root canvas's hierarchy, not the
                // rendered depth of the graphic that Unity sorts hits by.
                hits.Add((g, order.TryGetValue(g.transform, out var d) ? d : 0));
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));
            int order0 = SortingOrder(c);
            foreach (var h in hits)
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = h.g.gameObject, module = this, distance = 0f, index = resultAppendList.Count, depth = h.depth,
                    sortingLayer = c.sortingLayerID, sortingOrder = order0, screenPosition = eventData.position, worldPosition = h.g.transform.position,
                });
        }

        // Drawing order: parents before children, children in sibling order.
        static void Number(Transform t, Dictionary<Transform, int> order)
        {
            order[t] = order.Count;
            for (int i = 0; i < t.childCount; i++) Number(t.GetChild(i), order);
        }
    }

    [ExecuteAlways]
    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        [NonSerialized] Graphic m_Graphic;
        protected Graphic graphic => m_Graphic != null ? m_Graphic : (m_Graphic = GetComponent<Graphic>());
        protected override void OnEnable() { base.OnEnable(); if (graphic != null) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic != null) graphic.SetVerticesDirty(); base.OnDisable(); }
        public abstract void ModifyMesh(VertexHelper vh);
    }

    // Copies of the geometry drawn under it, offset by effectDistance in effectColor.
    public class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] bool m_UseGraphicAlpha = true;
        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; if (graphic != null) graphic.SetVerticesDirty(); } }
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; if (graphic != null) graphic.SetVerticesDirty(); } }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set { m_UseGraphicAlpha = value; if (graphic != null) graphic.SetVerticesDirty(); } }

        // Appends a copy of verts[start..end) and turns the originals in that range into the shadow.
        protected void ApplyShadow(List<UIVertex> verts, Color32 color, int start, int end, float x, float y)
        {
            for (int i = start; i < end; ++i) verts.Add(verts[i]);
            for (int i = start; i < end; ++i)
            {
                var vt = verts[i];
                var p = vt.position; p.x += x; p.y += y; vt.position = p;
                var c = color;
                if (m_UseGraphicAlpha) c.a = (byte)(c.a * verts[i].color.a / 255);
                vt.color = c;
                verts[i] = vt;
            }
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var output = new List<UIVertex>();
            vh.GetUIVertexStream(output);
            ApplyShadow(output, effectColor, 0, output.Count, effectDistance.x, effectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(output);
        }
    }

    public class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            var d = effectDistance;
            int start = 0, end = verts.Count;
            ApplyShadow(verts, effectColor, start, end, d.x, d.y);
            start = end; end = verts.Count;
            ApplyShadow(verts, effectColor, start, end, d.x, -d.y);
            start = end; end = verts.Count;
            ApplyShadow(verts, effectColor, start, end, -d.x, d.y);
            start = end; end = verts.Count;
            ApplyShadow(verts, effectColor, start, end, -d.x, -d.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }
    }
}
