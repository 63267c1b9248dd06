// Stand-in of Unity's UI Image and RawImage: the quads they draw (Image: simple, nine-sliced from the sprite's border,
// tiled, and filled horizontally, vertically or radially by fillAmount; RawImage: one quad with uvRect), and the
// Image's preferred size for layouts.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum Origin360 { Bottom, Right, Top, Left }

        [SerializeField] Sprite m_Sprite;
        [NonSerialized] Sprite m_OverrideSprite;
        [SerializeField] Type m_Type = Type.Simple;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] bool m_FillCenter = true;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_FillClockwise = true;
        [SerializeField] int m_FillOrigin;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;
        [SerializeField] bool m_UseSpriteMesh;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => activeSprite; set { if (m_OverrideSprite == value) return; m_OverrideSprite = value; SetAllDirty(); } }
        Sprite activeSprite => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite;
        public Type type { get => m_Type; set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get => m_PreserveAspect; set { if (m_PreserveAspect == value) return; m_PreserveAspect = value; SetVerticesDirty(); } }
        public bool fillCenter { get => m_FillCenter; set { if (m_FillCenter == value) return; m_FillCenter = value; SetVerticesDirty(); } }
        public FillMethod fillMethod { get => m_FillMethod; set { if (m_FillMethod == value) return; m_FillMethod = value; m_FillOrigin = 0; SetVerticesDirty(); } }
        public float fillAmount { get => m_FillAmount; set { value = Mathf.Clamp01(value); if (m_FillAmount == value) return; m_FillAmount = value; SetVerticesDirty(); } }
        public bool fillClockwise { get => m_FillClockwise; set { if (m_FillClockwise == value) return; m_FillClockwise = value; SetVerticesDirty(); } }
        public int fillOrigin { get => m_FillOrigin; set { if (m_FillOrigin == value) return; m_FillOrigin = value; SetVerticesDirty(); } }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set { m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); SetVerticesDirty(); } }
        /// <summary>
        /// Nothing reads this in the stub. Unity draws a Simple image with the sprite's own mesh
        /// when it is true.
        /// </summary>
        public bool useSpriteMesh { get => m_UseSpriteMesh; set { m_UseSpriteMesh = value; SetVerticesDirty(); } }
        /// <summary>
        /// Only stored: in this stub Image is not an ICanvasRaycastFilter, so no alpha hit test
        /// happens. Unity rejects points where the sprite's alpha is below this threshold.
        /// </summary>
        public float alphaHitTestMinimumThreshold { get; set; }
        public bool hasBorder => activeSprite != null && activeSprite.border != Vector4.zero;

        public override Texture mainTexture
        {
            get
            {
                if (activeSprite != null) return activeSprite.texture;
                return m_Material != null && m_Material.mainTexture != null ? m_Material.mainTexture : s_WhiteTexture;
            }
        }

        // Sprite pixels per canvas unit.
        public float pixelsPerUnit
        {
            get
            {
                float sp = activeSprite != null ? activeSprite.pixelsPerUnit : 100f;
                var c = canvas;
                float reference = c != null ? c.referencePixelsPerUnit : 100f;
                return sp / reference;
            }
        }
        float multipliedPixelsPerUnit => pixelsPerUnit * m_PixelsPerUnitMultiplier;

        public override void SetNativeSize()
        {
            if (activeSprite == null) return;
            var rt = rectTransform;
            rt.anchorMax = rt.anchorMin;
            rt.sizeDelta = activeSprite.rect.size / pixelsPerUnit;
            SetAllDirty();
        }

        // ---- layout ----
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float preferredWidth => PreferredSize(0);
        public virtual float preferredHeight => PreferredSize(1);
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
        float PreferredSize(int axis)
        {
            var s = activeSprite;
            if (s == null) return 0f;
            if (m_Type == Type.Sliced || m_Type == Type.Tiled) return (axis == 0 ? s.border.x + s.border.z : s.border.y + s.border.w) / pixelsPerUnit;
            return s.rect.size[axis] / pixelsPerUnit;
        }

        // ---- geometry ----
        static Vector4 OuterUV(Sprite s)
        {
            var t = s.texture; var r = s.textureRect;
            float w = t != null ? t.width : 1f, h = t != null ? t.height : 1f;
            return new Vector4(r.xMin / w, r.yMin / h, r.xMax / w, r.yMax / h);
        }
        static Vector4 InnerUV(Sprite s)
        {
            var t = s.texture; var r = s.textureRect; var b = s.border;
            float w = t != null ? t.width : 1f, h = t != null ? t.height : 1f;
            return new Vector4((r.xMin + b.x) / w, (r.yMin + b.y) / h, (r.xMax - b.z) / w, (r.yMax - b.w) / h);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            if (activeSprite == null) { base.OnPopulateMesh(vh); return; }
            vh.Clear();
            switch (m_Type)
            {
                // The quad spans the whole drawing rect here, while Unity also insets it by the
                // sprite's padding.
                case Type.Simple: Quad(vh, DrawingRect(m_PreserveAspect), OuterUV(activeSprite)); break;
                case Type.Sliced: Sliced(vh); break;
                case Type.Tiled: Tiled(vh); break;
                case Type.Filled: Filled(vh); break;
            }
        }

        // The rect drawn into, shrunk to the sprite's aspect (about the pivot) when asked.
        Rect DrawingRect(bool keepAspect)
        {
            var r = GetPixelAdjustedRect();
            var size = activeSprite.rect.size;
            if (keepAspect && size.x > 0f && size.y > 0f && r.width > 0f && r.height > 0f)
            {
                float spriteRatio = size.x / size.y, rectRatio = r.width / r.height;
                var pivot = rectTransform.pivot;
                if (spriteRatio > rectRatio)
                {
                    float old = r.height; r.height = r.width / spriteRatio; r.y += (old - r.height) * pivot.y;
                }
                else
                {
                    float old = r.width; r.width = r.height * spriteRatio; r.x += (old - r.width) * pivot.x;
                }
            }
            return r;
        }

        void Quad(VertexHelper vh, Rect r, Vector4 uv) => AddQuad(vh, r.min, r.max, color, new Vector2(uv.x, uv.y), new Vector2(uv.z, uv.w));

        static void AddQuad(VertexHelper vh, Vector2 posMin, Vector2 posMax, Color32 c, Vector2 uvMin, Vector2 uvMax)
        {
            int s = vh.currentVertCount;
            vh.AddVert(new Vector3(posMin.x, posMin.y), c, new Vector2(uvMin.x, uvMin.y));
            vh.AddVert(new Vector3(posMin.x, posMax.y), c, new Vector2(uvMin.x, uvMax.y));
            vh.AddVert(new Vector3(posMax.x, posMax.y), c, new Vector2(uvMax.x, uvMax.y));
            vh.AddVert(new Vector3(posMax.x, posMin.y), c, new Vector2(uvMax.x, uvMin.y));
            vh.AddTriangle(s, s + 1, s + 2);
            vh.AddTriangle(s + 2, s + 3, s);
        }

        // Borders in canvas units, shrunk when the rect is smaller than the two borders together.
        Vector4 AdjustedBorders(Vector4 border, Rect rect)
        {
            for (int axis = 0; axis <= 1; axis++)
            {
                float combined = border[axis] + border[axis + 2];
                if (rect.size[axis] < combined && combined != 0f)
                {
                    float ratio = rect.size[axis] / combined;
                    border[axis] *= ratio; border[axis + 2] *= ratio;
                }
            }
            return border;
        }

        void Sliced(VertexHelper vh)
        {
            if (!hasBorder) { Quad(vh, DrawingRect(false), OuterUV(activeSprite)); return; }
            var outer = OuterUV(activeSprite); var inner = InnerUV(activeSprite);
            var rect = GetPixelAdjustedRect();
            var b = AdjustedBorders(activeSprite.border / multipliedPixelsPerUnit, rect);
            var xs = new[] { rect.xMin, rect.xMin + b.x, rect.xMax - b.z, rect.xMax };
            var ys = new[] { rect.yMin, rect.yMin + b.y, rect.yMax - b.w, rect.yMax };
            var us = new[] { outer.x, inner.x, inner.z, outer.z };
            var vs = new[] { outer.y, inner.y, inner.w, outer.w };
            Color32 c = color;
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 3; y++)
                {
                    if (!m_FillCenter && x == 1 && y == 1) continue;
                    AddQuad(vh, new Vector2(xs[x], ys[y]), new Vector2(xs[x + 1], ys[y + 1]), c, new Vector2(us[x], vs[y]), new Vector2(us[x + 1], vs[y + 1]));
                }
        }

        // The border stretched as when sliced; the centre repeats the sprite's inner part at its own size.
        void Tiled(VertexHelper vh)
        {
            var s = activeSprite;
            var outer = OuterUV(s); var inner = InnerUV(s);
            var rect = GetPixelAdjustedRect();
            var b = AdjustedBorders(s.border / multipliedPixelsPerUnit, rect);
            float tileW = (s.rect.width - s.border.x - s.border.z) / multipliedPixelsPerUnit;
            float tileH = (s.rect.height - s.border.y - s.border.w) / multipliedPixelsPerUnit;
            float x0 = rect.xMin + b.x, x1 = rect.xMax - b.z, y0 = rect.yMin + b.y, y1 = rect.yMax - b.w;
            if (tileW <= 0f) tileW = x1 - x0;
            if (tileH <= 0f) tileH = y1 - y0;
            // at most 16000 tiles, as the mesh holds at most 65000 vertices
            if (tileW > 0f && tileH > 0f)
            {
                double n = Math.Ceiling((x1 - x0) / tileW) * Math.Ceiling((y1 - y0) / tileH);
                if (n > 16000) { float k = (float)Math.Sqrt(n / 16000); tileW *= k; tileH *= k; }
            }
            Color32 c = color;
            if (m_FillCenter && tileW > 0f && tileH > 0f)
                for (float y = y0; y < y1 - 1e-4f; y += tileH)
                {
                    float ya = Mathf.Min(y + tileH, y1);
                    for (float x = x0; x < x1 - 1e-4f; x += tileW)
                    {
                        float xa = Mathf.Min(x + tileW, x1);
                        var uvMax = new Vector2(inner.x + (inner.z - inner.x) * (xa - x) / tileW, inner.y + (inner.w - inner.y) * (ya - y) / tileH);
                        AddQuad(vh, new Vector2(x, y), new Vector2(xa, ya), c, new Vector2(inner.x, inner.y), uvMax);
                    }
                }
            if (!hasBorder) return;
            var xs = new[] { rect.xMin, x0, x1, rect.xMax };
            var ys = new[] { rect.yMin, y0, y1, rect.yMax };
            var us = new[] { outer.x, inner.x, inner.z, outer.z };
            var vs = new[] { outer.y, inner.y, inner.w, outer.w };
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 3; y++)
                    if (x != 1 || y != 1)
                        AddQuad(vh, new Vector2(xs[x], ys[y]), new Vector2(xs[x + 1], ys[y + 1]), c, new Vector2(us[x], vs[y]), new Vector2(us[x + 1], vs[y + 1]));
        }

        void Filled(VertexHelper vh)
        {
            if (m_FillAmount < 0.001f) return;
            var r = DrawingRect(m_PreserveAspect);
            var uv = OuterUV(activeSprite);
            Color32 c = color;
            switch (m_FillMethod)
            {
                case FillMethod.Horizontal:
                case FillMethod.Vertical:
                    {
                        int a = m_FillMethod == FillMethod.Horizontal ? 0 : 1;
                        float lo = r.min[a], hi = r.max[a], ulo = uv[a], uhi = uv[a + 2];
                        if (m_FillOrigin == 1) { lo = hi - (hi - lo) * m_FillAmount; ulo = uhi - (uhi - ulo) * m_FillAmount; }
                        else { hi = lo + (hi - lo) * m_FillAmount; uhi = ulo + (uhi - ulo) * m_FillAmount; }
                        Vector2 pMin = r.min, pMax = r.max, tMin = new Vector2(uv.x, uv.y), tMax = new Vector2(uv.z, uv.w);
                        pMin[a] = lo; pMax[a] = hi; tMin[a] = ulo; tMax[a] = uhi;
                        AddQuad(vh, pMin, pMax, c, tMin, tMax);
                        break;
                    }
                default: Radial(vh, r, uv, c); break;
            }
        }

        // A wedge of the rect about the fill centre, from the origin's direction, fillAmount of the full sweep,
        // clockwise or not; drawn as a fan from the centre.
        void Radial(VertexHelper vh, Rect r, Vector4 uv, Color32 c)
        {
            Vector2 centre; float start, full;
            int o = m_FillOrigin;
            bool cw = m_FillClockwise;
            switch (m_FillMethod)
            {
                case FillMethod.Radial90:
                    {
                        full = 90f;
                        centre = new Vector2(o == 2 || o == 3 ? r.xMax : r.xMin, o == 1 || o == 2 ? r.yMax : r.yMin);
                        float cwStart = new[] { 90f, 0f, -90f, 180f }[o & 3];
                        start = cw ? cwStart : cwStart - 90f;
                        break;
                    }
                case FillMethod.Radial180:
                    {
                        full = 180f;
                        centre = (o & 3) switch
                        {
                            0 => new Vector2(r.center.x, r.yMin),
                            1 => new Vector2(r.xMin, r.center.y),
                            2 => new Vector2(r.center.x, r.yMax),
                            _ => new Vector2(r.xMax, r.center.y),
                        };
                        float cwStart = new[] { 180f, 90f, 0f, -90f }[o & 3];
                        start = cw ? cwStart : cwStart - 180f;
                        break;
                    }
                default:
                    full = 360f;
                    centre = r.center;
                    start = new[] { -90f, 0f, 90f, 180f }[o & 3];
                    break;
            }
            float sweep = full * m_FillAmount, dir = cw ? -1f : 1f;
            var pts = new List<Vector2> { centre, Edge(r, centre, start) };
            var corners = new List<(float rel, Vector2 p)>();
            foreach (var k in new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax), new Vector2(r.xMax, r.yMin) })
            {
                var d = k - centre;
                if (d.sqrMagnitude < 1e-8f) continue;
                float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                float rel = ((dir * (ang - start)) % 360f + 360f) % 360f;
                if (rel > 1e-3f && rel < sweep - 1e-3f) corners.Add((rel, k));
            }
            corners.Sort((a, b) => a.rel.CompareTo(b.rel));
            foreach (var k in corners) pts.Add(k.p);
            pts.Add(Edge(r, centre, start + dir * sweep));
            int s0 = vh.currentVertCount;
            foreach (var p in pts)
            {
                float u = r.width > 0f ? (p.x - r.xMin) / r.width : 0f, v = r.height > 0f ? (p.y - r.yMin) / r.height : 0f;
                vh.AddVert(new Vector3(p.x, p.y), c, new Vector2(Mathf.Lerp(uv.x, uv.z, u), Mathf.Lerp(uv.y, uv.w, v)));
            }
            for (int i = 1; i + 1 < pts.Count; i++) vh.AddTriangle(s0, s0 + i, s0 + i + 1);
        }

        // Where the ray from the centre at the angle (degrees) leaves the rect.
        static Vector2 Edge(Rect r, Vector2 c, float angle)
        {
            float a = angle * Mathf.Deg2Rad, dx = Mathf.Cos(a), dy = Mathf.Sin(a);
            float t = float.MaxValue;
            if (dx > 1e-6f) t = Mathf.Min(t, (r.xMax - c.x) / dx); else if (dx < -1e-6f) t = Mathf.Min(t, (r.xMin - c.x) / dx);
            if (dy > 1e-6f) t = Mathf.Min(t, (r.yMax - c.y) / dy); else if (dy < -1e-6f) t = Mathf.Min(t, (r.yMin - c.y) / dy);
            if (t == float.MaxValue) t = 0f;
            return new Vector2(c.x + dx * t, c.y + dy * t);
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); SetMaterialDirty(); } }
        public Rect uvRect { get => m_UVRect; set { if (m_UVRect == value) return; m_UVRect = value; SetVerticesDirty(); } }
        public override Texture mainTexture
            => m_Texture != null ? m_Texture : m_Material != null && m_Material.mainTexture != null ? m_Material.mainTexture : s_WhiteTexture;

        public override void SetNativeSize()
        {
            var tex = mainTexture;
            if (tex == null) return;
            var rt = rectTransform;
            rt.anchorMax = rt.anchorMin;
            // The size is not rounded here, unlike Unity, which rounds each side to a whole number
            // of pixels.
            rt.sizeDelta = new Vector2(tex.width * uvRect.width, tex.height * uvRect.height);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            var tex = mainTexture;
            vh.Clear();
            if (tex == null) return;
            var r = GetPixelAdjustedRect();
            float sx = tex.width * tex.texelSize.x, sy = tex.height * tex.texelSize.y;
            Color32 c = color;
            int s = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(m_UVRect.xMin * sx, m_UVRect.yMin * sy));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(m_UVRect.xMin * sx, m_UVRect.yMax * sy));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(m_UVRect.xMax * sx, m_UVRect.yMax * sy));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(m_UVRect.xMax * sx, m_UVRect.yMin * sy));
            vh.AddTriangle(s, s + 1, s + 2);
            vh.AddTriangle(s + 2, s + 3, s);
        }
    }
}
