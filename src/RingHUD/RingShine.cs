/*
 * Draws a single bright glint that sweeps along a ring arc for 0.9 seconds at the start of each
 * shine interval and is hidden for the rest. Tick runs each frame. It stores the geometry,
 * quantizes the sweep position, and marks the mesh dirty only when something changed. While the
 * glint is hidden the position stays at -1, so an idle ring does not rebuild. OnPopulateMesh turns
 * the stored values into a feathered strip of 13 columns.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // One traveling specular glint swept along an arc. Fires every configured shine
    // interval; the position is quantized and dirty-gated so the mesh only rebuilds on change.
    internal class RingShine : MaskableGraphic
    {
        private float _pos = -1f, _radius, _width, _center, _arc, _strength = 0.55f;
        private const float SweepTime = 0.9f;
        private const float GlintDeg = 14f;

        public static RingShine Create(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<RingShine>();
            s.raycastTarget = false;
            return s;
        }

        public void Tick(float radius, float width, float center, float arc, float delay, float strength)
        {
            if (!Mathf.Approximately(strength, _strength))
            {
                _strength = strength;
                SetVerticesDirty();
            }
            float interval = Mathf.Max(1.5f, VeldeVelPlugin.ShineInterval.Value);
            // Example: with interval 4 and delay 0, at Time.time 4.45 we get t = 0.45 and p =
            // round(15) / 30 = 0.5. At 5.45, t = 1.45 is past the sweep, so p = -1.
            float t = Mathf.Repeat(Time.time - delay, interval);
            float p = t < SweepTime ? Mathf.Round(t / SweepTime * 30f) / 30f : -1f; // quantize
            bool dirty = !Mathf.Approximately(p, _pos) || !Mathf.Approximately(radius, _radius)
                || !Mathf.Approximately(width, _width) || !Mathf.Approximately(center, _center)
                || !Mathf.Approximately(arc, _arc);
            _radius = radius;
            _width = width;
            _center = center;
            _arc = arc;
            _pos = p;
            if (dirty) SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_pos < 0f) return;
            float half = _arc * 0.5f;
            // The peak travels GlintDeg beyond each end of the arc, so the glint slides in and out
            // instead of popping. For arc 90 and center 90 the peak runs from 31 to 149 degrees.
            // At pos 0.5 it is at 90 and gets clipped to the range 76 to 104.
            float peak = Mathf.Lerp(_center - half - GlintDeg, _center + half + GlintDeg, _pos);
            float a0 = Mathf.Max(peak - GlintDeg, _center - half);
            float a1 = Mathf.Min(peak + GlintDeg, _center + half);
            if (a1 <= a0) return;
            float inner = _radius - _width * 0.5f, outer = _radius + _width * 0.5f;
            const int segs = 12;
            for (int i = 0; i <= segs; i++)
            {
                float ang = Mathf.Lerp(a0, a1, i / (float)segs);
                float g = 1f - Mathf.Abs(ang - peak) / GlintDeg;
                float intensity = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(g)) * _strength;
                // Angles are in degrees measured counterclockwise from the local +x axis, and
                // radius is measured from the local origin.
                float r = ang * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(r), Mathf.Sin(r));
                // Brightest just outside the band's middle; inner and outer edges and both ends feathered out
                vh.AddVert(dir * outer, new Color(1f, 0.97f, 0.88f, 0f), Vector2.zero);
                vh.AddVert(dir * Mathf.Lerp(inner, outer, 0.62f), new Color(1f, 0.97f, 0.88f, intensity), Vector2.zero);
                vh.AddVert(dir * inner, new Color(1f, 0.97f, 0.88f, 0f), Vector2.zero);
                if (i > 0)
                {
                    // Column indices assume the helper starts empty, which the earlier vh.Clear
                    // guarantees. Each column adds three vertices: outer, bright, inner.
                    int b0 = (i - 1) * 3, b1 = i * 3;
                    for (int s = 0; s < 2; s++)
                    {
                        // The loop covers the two bands, outer-to-bright and bright-to-inner, with
                        // two triangles each between neighbouring columns.
                        vh.AddTriangle(b0 + s, b1 + s, b1 + s + 1);
                        vh.AddTriangle(b0 + s, b1 + s + 1, b0 + s + 1);
                    }
                }
            }
        }
    }
}
