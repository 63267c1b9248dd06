using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// Eitr detail over the filled part of the eitr arc (RingArc's angles and fill). Runes: a row
    /// of rune glyphs on fixed slots, so they stay put as the fill moves and only whole ones show.
    /// Bolts: up to three lightning strokes crackling along the fill, struck anew ten times a
    /// second.
    /// </summary>
    internal class EitrFx : MaskableGraphic
    {
        public enum Part { Runes, Bolts }

        /// <summary>Rune strokes in a unit box, x along the arc and y up: x0, y0, x1, y1 each.</summary>
        private static readonly float[][] Glyphs =
        {
            new[] { 0f, -1f, 0f, 1f,  0f, 0f, .6f, .5f,  0f, .5f, .6f, 1f },            // fehu
            new[] { 0f, -1f, 0f, 1f,  0f, 1f, -.6f, .4f,  0f, 1f, .6f, .4f },           // tiwaz
            new[] { 0f, -1f, 0f, 1f,  0f, .2f, -.6f, 1f,  0f, .2f, .6f, 1f },            // algiz
            new[] { 0f, -1f, 0f, 1f,  -.5f, .4f, .5f, -.2f },                            // naudiz
            new[] { .4f, 1f, -.4f, .3f,  -.4f, .3f, .4f, -.3f,  .4f, -.3f, -.4f, -1f },   // sowilo
            new[] { 0f, -1f, 0f, 1f,  0f, .5f, .5f, 0f,  .5f, 0f, 0f, -.5f },            // thurisaz
        };

        private Part _part;
        private float _radius, _thick, _start, _sweep, _frac;
        private bool _sym;
        private int _strike = -1;

        public static EitrFx Create(string name, Transform parent, Part part)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<EitrFx>();
            fx.raycastTarget = false;
            fx._part = part;
            return fx;
        }

        public void Set(float radius, float thickness, float start, float sweep, float frac, bool symmetric, Color c)
        {
            int strike = _part == Part.Bolts ? Mathf.FloorToInt(Time.time * 10f) : 0;
            if (strike == _strike && Mathf.Approximately(radius, _radius) && Mathf.Approximately(thickness, _thick)
                && Mathf.Approximately(start, _start) && Mathf.Approximately(sweep, _sweep)
                && Mathf.Approximately(frac, _frac) && symmetric == _sym && color == c) return;
            _strike = strike; _radius = radius; _thick = thickness; _start = start; _sweep = sweep;
            _frac = frac; _sym = symmetric;
            if (color != c) color = c;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_frac <= 0f || _thick <= 0f || _radius <= 0f) return;
            float half = _sweep * 0.5f;
            float a0 = _sym ? _start - half * _frac : _start + half - _sweep * _frac;
            float a1 = _sym ? _start + half * _frac : _start + half;
            Color c = color;
            if (_part == Part.Runes)
            {
                // A glyph is 0.5 thick wide and 0.6 thick tall; slots sit 1.6 thick apart.
                float perDeg = _radius * Mathf.Deg2Rad, pitch = _thick * 1.6f / perDeg, w = _thick * 0.25f / perDeg;
                var ink = new Color(Mathf.Lerp(c.r, 1f, 0.5f), Mathf.Lerp(c.g, 1f, 0.5f), Mathf.Lerp(c.b, 1f, 0.5f), c.a * 0.5f);
                float stroke = Mathf.Max(0.6f, _thick * 0.08f);
                for (int i = Mathf.CeilToInt((a0 + w) / pitch); i * pitch + w <= a1; i++)
                {
                    float[] g = Glyphs[Mathf.FloorToInt(RingDecor.Hash(i, 9.7f) * Glyphs.Length) % Glyphs.Length];
                    float a = i * pitch * Mathf.Deg2Rad;
                    var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    var tan = new Vector2(-dir.y, dir.x);
                    // Glyph up is toward the centre, so the runes stand upright at the ring's bottom.
                    for (int s = 0; s < g.Length; s += 4)
                        RingDecor.AddLine(vh, dir * (_radius - g[s + 1] * _thick * 0.3f) + tan * (g[s] * _thick * 0.25f),
                            dir * (_radius - g[s + 3] * _thick * 0.3f) + tan * (g[s + 2] * _thick * 0.25f), stroke, ink);
                }
                return;
            }

            // Each bolt: a stretch of 12° to 30° of the fill (less if the fill is shorter), zigzagging
            // across the band in steps of about 2.5°, a soft glow under a pale core. About a third
            // of the bolts sit out each strike, so they flicker.
            var glow = new Color(c.r, c.g, c.b, c.a * 0.45f);
            var core = Color.Lerp(c, new Color(1f, 1f, 1f, c.a), 0.8f);
            for (int b = 0; b < 3; b++)
            {
                if (RingDecor.Hash(_strike, b + 0.5f) < 0.35f) continue;
                float len = Mathf.Min(a1 - a0, 12f + 18f * RingDecor.Hash(_strike, b + 1.7f));
                float from = a0 + (a1 - a0 - len) * RingDecor.Hash(_strike, b + 2.9f);
                int n = Mathf.Max(2, Mathf.CeilToInt(len / 2.5f));
                Vector2 prev = default;
                for (int k = 0; k <= n; k++)
                {
                    float a = (from + len * k / n) * Mathf.Deg2Rad;
                    float off = k == 0 || k == n ? 0f : (RingDecor.Hash(_strike * 64 + k, b + 4.1f) - 0.5f) * _thick * 0.8f;
                    var p = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (_radius + off);
                    if (k > 0)
                    {
                        RingDecor.AddLine(vh, prev, p, Mathf.Max(1.5f, _thick * 0.35f), glow);
                        RingDecor.AddLine(vh, prev, p, Mathf.Max(0.8f, _thick * 0.12f), core);
                    }
                    prev = p;
                }
            }
        }
    }
}
