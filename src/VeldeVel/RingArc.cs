using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// One arc of a ring band, centred on the angle start (degrees around the local origin) and
    /// spanning sweep, as RingDecor and RingShine take it. Only frac of the sweep is drawn:
    /// symmetric arcs shrink from both ends toward the middle, the others empty from the
    /// start - sweep / 2 end toward the other. The mesh is rebuilt only when a value changed.
    /// </summary>
    internal class RingArc : MaskableGraphic
    {
        private float _radius, _thick, _start, _sweep, _frac, _shade = 1f, _texSize;
        private bool _sym, _rounded, _grit;
        private float[] _profile;
        private Texture2D _tex;

        /// <summary>Round ends: each end of the drawn part is a half ellipse, half the thickness deep.</summary>
        public bool Rounded { set { if (_rounded != value) { _rounded = value; SetVerticesDirty(); } } }

        /// <summary>Grit swaps in the shared grit texture, repeating every GritTexture.Scale units.</summary>
        public bool Grit { set { if (_grit != value) { _grit = value; SetMaterialDirty(); SetVerticesDirty(); } } }

        /// <summary>A texture set by SetTexture takes the place of grit.</summary>
        public override Texture mainTexture => _tex != null ? _tex : _grit ? GritTexture.Get() : base.mainTexture;

        public static RingArc Create(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var a = go.AddComponent<RingArc>();
            a.raycastTarget = false;
            return a;
        }

        /// <summary>
        /// The profile holds pairs of (fraction across the band, brightness factor), as BarGraphic's
        /// does from the bar's bottom; the arcs hang below their centre, so 0 is the outer edge.
        /// Without one the band shades from shade at the outer edge to 1 at the inner. Factors
        /// above 1 blend toward white.
        /// </summary>
        public void Set(float radius, float thickness, float start, float sweep, float frac, bool symmetric,
                        Color c, float shade, float[] profile = null)
        {
            bool dirty = !Mathf.Approximately(radius, _radius) || !Mathf.Approximately(thickness, _thick)
                || !Mathf.Approximately(start, _start) || !Mathf.Approximately(sweep, _sweep)
                || !Mathf.Approximately(frac, _frac) || symmetric != _sym || color != c
                || !Mathf.Approximately(shade, _shade) || profile != _profile;
            _radius = radius; _thick = thickness; _start = start; _sweep = sweep; _frac = frac;
            _sym = symmetric; _shade = shade; _profile = profile;
            if (color != c) color = c;
            if (dirty) SetVerticesDirty();
        }

        /// <summary>Lays tex over the arc, repeating every size units; null takes it off.</summary>
        public void SetTexture(Texture2D tex, float size)
        {
            if (tex == _tex && Mathf.Approximately(size, _texSize)) return;
            if (tex != _tex) SetMaterialDirty();
            _tex = tex; _texSize = size;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_frac <= 0f || _thick <= 0f || _sweep <= 0f || _radius <= 0f) return;
            float half = _sweep * 0.5f;
            float a0 = _sym ? _start - half * _frac : _start + half - _sweep * _frac;
            float a1 = _sym ? _start + half * _frac : _start + half;
            float[] prof = _profile ?? new[] { 0f, _shade, 1f, 1f };

            // Rows across the band: the profile's stops and, for round ends, every eighth too.
            var rows = new List<float>();
            for (int i = 0; i < prof.Length; i += 2) rows.Add(prof[i]);
            if (_rounded) for (int i = 1; i < 8; i++) rows.Add(i / 8f);
            rows.Sort();

            // A round end is half the thickness deep, or half the drawn part when that is shorter,
            // so the ends stay within a0 and a1. Columns are at most 3° apart.
            float cap = _rounded ? Mathf.Min(_thick * 0.5f / _radius * Mathf.Rad2Deg, (a1 - a0) * 0.5f) : 0f;
            int segs = Mathf.Max(2, Mathf.CeilToInt((a1 - a0) / 3f));
            float uv = _tex != null ? 1f / Mathf.Max(1f, _texSize) : _grit ? 1f / GritTexture.Scale : 0f;
            Color c = color;
            for (int r = 0; r < rows.Count; r++)
            {
                float t = rows[r], y = t * 2f - 1f;
                float inset = cap * (1f - Mathf.Sqrt(Mathf.Max(0f, 1f - y * y)));
                float rad = _radius + (0.5f - t) * _thick;
                float f = At(prof, t);
                Color rc = f <= 1f ? RingDecor.Shade(c, f) : Color.Lerp(c, new Color(1f, 1f, 1f, c.a), f - 1f);
                for (int s = 0; s <= segs; s++)
                {
                    float a = Mathf.Lerp(a0 + inset, a1 - inset, s / (float)segs) * Mathf.Deg2Rad;
                    var p = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad;
                    vh.AddVert(p, rc, p * uv);
                    if (r == 0 || s == 0) continue;
                    int v = r * (segs + 1) + s;   // the same column one row back is segs + 1 earlier
                    vh.AddTriangle(v - segs - 2, v - 1, v);
                    vh.AddTriangle(v - segs - 2, v, v - segs - 1);
                }
            }
        }

        /// <summary>The profile's brightness at t, linear between its stops.</summary>
        private static float At(float[] prof, float t)
        {
            for (int i = 2; i < prof.Length; i += 2)
                if (t <= prof[i])
                    return Mathf.Lerp(prof[i - 1], prof[i + 1], Mathf.Clamp01((t - prof[i - 2]) / Mathf.Max(1e-5f, prof[i] - prof[i - 2])));
            return prof[prof.Length - 1];
        }
    }
}
