/*
 * Builds a UI graphic whose single mesh draws decorative chrome around a ring arc: twisted rope
 * along both band edges, a patina of stains, pits and scratches, rows of rivets, and shaped stops
 * at both arc ends. A caller makes it with Create and then calls Set with the ring geometry and
 * style. Set stores those values and marks the vertices dirty only when a shaping value differs,
 * after which Unity calls OnPopulateMesh to rebuild. Each layer is appended to the same
 * VertexHelper through static disc, ellipse, line and facet helpers, and these helpers read a
 * thread-static flag to pick uvs. Layers are appended in a fixed order: rope, weathering, studs,
 * then caps.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    // Fully procedural ring chrome. One mesh per ring carries every layer:
    // rope border, studs, weathering and the end caps.
    internal class RingDecor : MaskableGraphic
    {
        /// <summary>
        /// Also read at rebuild time to decide whether vertices carry position-derived uvs (see
        /// Uvp), so that the grit texture tiles across the mesh.
        /// </summary>
        public bool Gritty;                     // draws with the grit texture
        public bool StudsOnTicks;               // rivets follow the value ticks
        /// <summary>
        /// In tick mode, studs sit at every multiple of TickEvery strictly below TickMax; TickMax
        /// 100 and TickEvery 25 give studs for 25, 50 and 75.
        /// </summary>
        public float TickMax;
        public float TickEvery;
        public bool TickSym = true;             // tick studs mirror about the center
        /// <summary>
        /// Tick values seen by the last Set call, compared against the public fields to detect a
        /// change.
        /// </summary>
        float _tm, _te;

        /// <summary>
        /// Last geometry passed to Set, with angles in degrees. The band's edges sit at _radius ±
        /// (_thick/2 + _fw/2).
        /// </summary>
        float _radius, _thick, _fw, _center, _arc;
        StylePreset _style;
        /// <summary>
        /// Stays false until the first Set call, so the mesh stays empty and the first Set always
        /// counts as dirty.
        /// </summary>
        bool _hasStyle;

        /// <summary>
        /// Default stain tint, used whenever the style's Weather colour has zero alpha.
        /// </summary>
        internal static readonly Color Verdigris = new Color(0.19f, 0.33f, 0.28f, 1f);

        public override Texture mainTexture => Gritty ? GritTexture.Get() : base.mainTexture;

        /// <summary>
        /// Raycasting is turned off so the decoration never catches pointer events meant for the
        /// controls underneath.
        /// </summary>
        public static RingDecor Create(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<RingDecor>();
            r.raycastTarget = false;
            return r;
        }

        // Rebuilds the mesh only when a mesh-shaping value has changed.
        public void Set(float radius, float thick, float fw, float center, float arc, StylePreset style)
        {
            // Floats are compared with Approximately, so tiny per-frame jitter does not cause a
            // rebuild; style fields are compared exactly.
            bool vertsDirty = !_hasStyle
                              || !Mathf.Approximately(radius, _radius)
                              || !Mathf.Approximately(thick, _thick)
                              || !Mathf.Approximately(fw, _fw)
                              || !Mathf.Approximately(center, _center)
                              || !Mathf.Approximately(arc, _arc)
                              || style.Cap != _style.Cap
                              || style.Studs != _style.Studs
                              || style.Polished != _style.Polished
                              || style.Accent != _style.Accent
                              || style.Inner != _style.Inner
                              || style.Rope != _style.Rope
                              || style.Frame != _style.Frame
                              || style.Aged != _style.Aged
                              || style.Weather != _style.Weather
                              || !Mathf.Approximately(TickMax, _tm)
                              || !Mathf.Approximately(TickEvery, _te);

            // Studs and weathering are part of this same procedural mesh, so tick
            // metadata is mesh-shaping state after style initialization.
            _tm = TickMax; _te = TickEvery;

            // Values are stored even when nothing changed, so the next comparison is always made
            // against the latest call.
            _radius = radius; _thick = thick; _fw = fw; _center = center; _arc = arc;
            _style = style;
            _hasStyle = true;
            // Queues a rebuild, which makes Unity call OnPopulateMesh before the next draw.
            if (vertsDirty) SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // An empty mesh is produced before the first Set call or when the band has no
            // thickness.
            if (!_hasStyle || _thick <= 0f) return;

            // The arc runs from _center - half to _center + half; a center of 90 with an arc of
            // 120 covers 30 to 150 degrees.
            float half = _arc * 0.5f;
            // This is the full metal width across the band; a thickness of 10 with _fw at 4 gives
            // 18, which sizes the caps.
            float metalW = _thick + _fw * 2f;

            // This must be set before any helper adds vertices, because every helper reads it
            // through Uvp.
            s_gritUv = Gritty;
            if (_style.Rope) AddRope(vh, half);
            if (_style.Aged) AddWeathering(vh, half);
            if (_style.Studs) AddStuds(vh, half);
            // Caps are drawn only on a partial ring; at 359 degrees or more the ring has no
            // visible ends.
            if (_arc < 359f && _style.Cap != CapShape.None)
            {
                // The start cap uses outward -1 and the end cap uses +1, so both shapes point away
                // from the arc; the index lets the Rune cap draw different glyphs at each end.
                AddCap(vh, _center - half, -1f, metalW, 0);
                AddCap(vh, _center + half, +1f, metalW, 1);
                s_gritUv = false;
            }
        }

        // Per-ring uv capture for the grit material: while a gritty ring is
        // being built, vertices carry uv = p / 160; otherwise uv is zero.
        [ThreadStatic] static bool s_gritUv;
        /// <summary>
        /// For example, p = (80, -40) maps to uv (0.5, -0.25).
        /// </summary>
        static Vector2 Uvp(Vector2 p) => s_gritUv ? p / 160f : Vector2.zero;

        // Rivets on the band: either at every value tick on both band edges,
        // or evenly spaced along the outer edge.
        void AddStuds(VertexHelper vh, float half)
        {
            if (StudsOnTicks)
            {
                // At least one tick must fall strictly inside the range, otherwise no tick studs
                // are drawn.
                if (TickEvery <= 0.01f || TickMax <= TickEvery) return;
                float inner = _radius - _thick * 0.5f - _fw * 0.5f;
                float outer = _radius + _thick * 0.5f + _fw * 0.5f;
                float size = Mathf.Max(0.8f, _fw * 0.375f);
                // Subtracting 0.01 drops a tick that lands exactly on TickMax: (100 - 0.01) / 25
                // floors to 3.
                int count = Mathf.FloorToInt((TickMax - 0.01f) / TickEvery);
                // The loop stops at 199 ticks, which bounds the vertex count when TickEvery is
                // tiny compared with TickMax.
                for (int k = 1; k <= count && k < 200; k++)
                {
                    float frac = k * TickEvery / TickMax;
                    // Symmetric ticks spread out from the center in both directions, while
                    // one-sided ticks run from the +half end back toward the start. With center
                    // 90, arc 120 and frac 0.25, symmetric mode gives 75 and 105 and one-sided
                    // mode gives 120.
                    float[] angles = TickSym
                        ? new[] { _center - half * frac, _center + half * frac }
                        : new[] { _center + half - _arc * frac };
                    foreach (float deg in angles)
                    {
                        float a = deg * Mathf.Deg2Rad;
                        var n = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        // The seed comes from the angle, so each stud keeps its size jitter (0.85
                        // to 1.15 times) across rebuilds.
                        int seed = Mathf.RoundToInt(deg * 10f);
                        AddRivet(vh, n * inner, size * (0.85f + 0.3f * Hash(seed, 5.1f)),
                            _style.Frame, _style.Inner, _style.Aged, _style.Weather);
                        // The outer stud of each pair is darkened to 65 percent so the two edges
                        // read differently.
                        AddRivet(vh, n * outer, size * (0.85f + 0.3f * Hash(seed, 6.3f)),
                            Shade(_style.Frame, 0.65f), _style.Inner, _style.Aged, _style.Weather);
                    }
                }
                return;
            }

            // In even mode, rivets run only along the outer band edge.
            float r = _radius + _thick * 0.5f + _fw * 0.5f;
            float rivet = Mathf.Max(1.4f, _fw * 0.7f);
            // Spacing is in degrees and shrinks as the radius grows: r = 98 gives 10, r = 40 gives
            // 24.5 clamped to 18, and any r above about 163 gives 6.
            float spacing = Mathf.Clamp(980f / Mathf.Max(20f, r), 6f, 18f);
            // Rivets are centered within the arc. An arc of 120 with spacing 10 gives
            // floor(110/10) = 11 steps, so 12 rivets span from center-55 to center+55. Short arcs
            // still get two rivets.
            int steps = Mathf.Max(1, Mathf.FloorToInt((_arc - spacing) / spacing));
            float span = steps * spacing;
            for (int i = 0; i <= steps; i++)
            {
                float a = (_center - span * 0.5f + i * spacing) * Mathf.Deg2Rad;
                AddRivet(vh, new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r, rivet,
                    _style.Frame, _style.Inner, _style.Aged, _style.Weather);
            }
        }

        // Steel stud at p: dark rim, lit dome and highlight. Aged studs get a
        // dull highlight and a verdigris stain.
        internal static void AddRivet(VertexHelper vh, Vector2 p, float r, Color metal, Color rim,
            bool aged, Color stain = default)
        {
            // This is a unit vector toward the upper left, and every highlight is offset along it.
            var light = new Vector2(-0.7071f, 0.7071f);
            // The discs are stacked from largest to smallest, so each later, lighter disc sits
            // over the darker one below it.
            AddDisc(vh, p, r, Shade(metal, 0.5f));
            AddDisc(vh, p, r * 0.82f, Shade(metal, 0.7f));
            AddDisc(vh, p + light * r * 0.12f, r * 0.62f, metal);
            AddDisc(vh, p + light * r * 0.24f, r * 0.38f,
                Color.Lerp(metal, Color.white, aged ? 0.2f : 0.45f));
            AddDisc(vh, p + light * r * 0.34f, r * 0.16f,
                aged ? new Color(0.86f, 0.78f, 0.65f, 0.28f) : new Color(1f, 1f, 1f, 0.95f));
            // Per-stud verdigris only when no ring-wide stain colour is given.
            if (aged && stain.a <= 0f) AddDisc(vh, p - light * r * 0.3f, r * 0.32f,
                new Color(Verdigris.r, Verdigris.g, Verdigris.b, 0.45f));
        }

        /// <summary>
        /// Returns the fractional part of a scaled sine, a value from 0 to 1 that stays fixed for
        /// the same index and salt, so the patina does not flicker between rebuilds.
        /// </summary>
        internal static float Hash(int i, float salt)
        {
            float v = Mathf.Sin(i * 127.1f + salt * 311.7f) * 43758.5453f;
            return v - Mathf.Floor(v);
        }

        // Deterministic patina over both band edges: stains, dark pits and
        // pale scratches, seeded by ring radius and position.
        void AddWeathering(VertexHelper vh, float half)
        {
            float[] defaultRadii =
            {
                _radius - _thick * 0.5f - _fw * 0.5f,   // inner band edge
                _radius + _thick * 0.5f + _fw * 0.5f    // outer band edge
            };
            // Seeding by rounded radius makes concentric rings weather differently, while each
            // ring stays the same across rebuilds.
            int rSeed = Mathf.RoundToInt(_radius);
            for (int rad = 0; rad < defaultRadii.Length; rad++)
            {
                float r = defaultRadii[rad];
                // There is one slot every 3 degrees inside the arc; center 90 with half 60 gives
                // slots 10 through 50, which is 41 per edge.
                int w0 = Mathf.CeilToInt((_center - half) / 3f);
                int w1 = Mathf.FloorToInt((_center + half) / 3f);
                for (int wi = w0; wi <= w1; wi++)
                {
                    // The salt differs per ring and per edge, and each feature below adds its own
                    // offset to it.
                    float s = rSeed * 7 + rad * 3;
                    // Each slot's angle is jittered by up to ±1.2 degrees, which breaks the
                    // 3-degree grid.
                    float ang = (wi * 3f + (Hash(wi, s + 0.37f) - 0.5f) * 2.4f) * Mathf.Deg2Rad;
                    var n = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                    var t = new Vector2(-n.y, n.x);
                    // The position is also offset radially by up to ±0.15 of _fw, so marks wander
                    // across the edge.
                    float off = (Hash(wi, s + 0.74f) - 0.5f) * _fw * 0.3f;
                    var p = n * (r + off);

                    // A stain appears only when the slot's hash is below 0.42; pits and scratches
                    // below use separate hashes and thresholds, so one slot can carry several
                    // marks.
                    if (Hash(wi, s) < 0.42f)
                    {
                        // Flat ellipse stain, elongated along the band.
                        float sm = _fw * (0.25f + Hash(wi, s + 1.11f) * 0.2f);
                        // Ring-wide weather tint replaces verdigris when set.
                        var tint = _style.Weather.a > 0f ? _style.Weather : Verdigris;
                        // Each stain varies the tint a little and has an alpha between 0.30 and
                        // 0.62.
                        var stain = new Color(
                            tint.r + Hash(wi, s + 1.48f) * 0.09f,
                            tint.g + Hash(wi, s + 1.85f) * 0.11f,
                            tint.b + Hash(wi, s + 2.22f) * 0.08f,
                            0.30f + Hash(wi, s + 2.59f) * 0.32f);
                        // The long axis lies along the tangent and is 1.7 times the radial one.
                        AddEllipse(vh, p, t, n, sm * 1.7f, sm, stain);
                    }
                    if (Hash(wi, s + 2.96f) < 0.30f)
                    {
                        float jitter = (Hash(wi, s + 3.33f) - 0.5f) * _fw * 0.4f;
                        AddDisc(vh, p + t * jitter, _fw * 0.11f,
                            new Color(0.07f, 0.04f, 0.015f, 0.40f));
                    }
                    if (Hash(wi, s + 3.7f) < 0.12f)
                    {
                        float len = _fw * (0.6f + Hash(wi, s + 4.07f) * 0.6f);
                        // The skew tilts the scratch by up to ±0.15 of _fw radially, so the
                        // scratches are not parallel to the band.
                        var skew = n * ((Hash(wi, s + 4.44f) - 0.5f) * _fw * 0.3f);
                        AddLine(vh, p - t * len, p + t * len + skew,
                            Mathf.Max(0.5f, _fw * 0.08f), new Color(0.91f, 0.81f, 0.63f, 0.20f));
                    }
                }
            }
        }

        // Triangle fan ellipse around center c spanned by axes axisA (ra) and
        // axisB (rb).
        internal static void AddEllipse(VertexHelper vh, Vector2 c, Vector2 axisA, Vector2 axisB,
            float ra, float rb, Color col)
        {
            // This index of the center vertex anchors the fan; the rim vertices follow it at
            // center+1 through center+12.
            int center = vh.currentVertCount;
            vh.AddVert(c, col, Uvp(c));
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2f / 12f;
                vh.AddVert(c + axisA * (Mathf.Cos(a) * ra) + axisB * (Mathf.Sin(a) * rb),
                    col, Uvp(c + axisA * (Mathf.Cos(a) * ra) + axisB * (Mathf.Sin(a) * rb)));
            }
            // The modulo closes the fan by joining the last rim vertex back to the first.
            for (int i = 0; i < 12; i++) vh.AddTriangle(center, center + 1 + i, center + 1 + (i + 1) % 12);
        }

        // Twisted-rope band on the inner and outer edges: slanted segments,
        // alternating lean, evenly spaced.
        void AddRope(VertexHelper vh, float half)
        {
            Color rope = Shade(_style.Frame, 0.45f);
            float outer = _radius + _thick * 0.5f + _fw * 0.5f;
            float inner = _radius - _thick * 0.5f - _fw * 0.5f;
            // The step is the angle covering an arc length of 2.2 × _fw at this radius, but never
            // less than 1.5 degrees. For example, _fw 4 at radius 100 gives 0.088 radians, about
            // 5.04 degrees.
            float step = Mathf.Max(1.5f, _fw * 2.2f / Mathf.Max(1f, _radius) * Mathf.Rad2Deg);
            int idx = 0;
            // Starting half a step in keeps the strands off the exact arc ends.
            for (float ang = _center - half + step * 0.5f; ang < _center + half; ang += step)
            {
                foreach (float edge in new[] { inner, outer })
                {
                    float a = ang * Mathf.Deg2Rad;
                    var n = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    var t = new Vector2(-n.y, n.x);
                    var c = n * edge;
                    // Tangent plus or minus the radial direction leans each strand 45 degrees, and
                    // the lean flips on each step. Because idx changes only per angle, the inner
                    // and outer strands at one angle lean the same way.
                    var axis = (t + n * ((idx & 1) == 0 ? 1f : -1f)).normalized;
                    AddLine(vh, c - axis * (_fw * 0.9f), c + axis * (_fw * 0.9f),
                        Mathf.Max(0.8f, _fw * 0.35f), rope);
                }
                idx++;
            }
        }

        /// <summary>
        /// Draws one stop at angle deg on the band's mid radius, sized from the full metal width w.
        /// </summary>
        void AddCap(VertexHelper vh, float deg, float outward, float w, int index)
        {
            float a = deg * Mathf.Deg2Rad;
            var radial = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            var tan = new Vector2(-radial.y, radial.x) * outward;
            var c = radial * _radius;
            Color metal = _style.Frame;
            Color brass = _style.Accent;
            Color dark = Shade(metal, 0.55f);
            Color ivory = _style.Inner;
            switch (_style.Cap)
            {
                case CapShape.None: return;
                case CapShape.Diamond:
                    // Polished diamonds get a faceted, shaded look; otherwise the code falls
                    // through to the flat five-vertex diamond below.
                    if (_style.Polished)
                    {
                        // Faceted stop: four flat faces lit from the upper
                        // left, with a rivet in the middle.
                        float pr = w * 0.5f + 1.5f;
                        // The depth sets how far the side points reach along the tangent, relative
                        // to the radial half-height pr.
                        float depth = w * 0.42f * 0.30f;
                        var top = radial * pr;
                        var bot = -radial * pr;
                        var lip = tan * depth;
                        var mlip = -tan * depth;
                        var sun = new Vector2(-0.7071f, 0.7071f);
                        // The four facets share the center c and run around the four points, so
                        // each face gets its own shading.
                        AddFacet(vh, c, top, lip, metal, sun, _style.Aged);
                        AddFacet(vh, c, lip, bot, metal, sun, _style.Aged);
                        AddFacet(vh, c, bot, mlip, metal, sun, _style.Aged);
                        AddFacet(vh, c, mlip, top, metal, sun, _style.Aged);
                        // The rivet radius is capped by the depth so the rivet fits inside the
                        // narrow facets. A clear stain colour lets aged rivets get their own
                        // verdigris.
                        AddRivet(vh, c, Mathf.Min(w * 0.2f, depth * 0.75f),
                            metal, ivory, _style.Aged, Color.clear);
                        break;
                    }
                    // The plain diamond is a fan of four triangles around c. Its outer tip is
                    // brass, its inner tip is dark and its side tips are plain metal, so colour
                    // blends across each face.
                    float r = w * 0.5f + 3f;
                    float lat = w * 0.6f;
                    int b = vh.currentVertCount;
                    vh.AddVert(c, metal, Uvp(c)); vh.AddVert(c + radial * r, brass, Uvp(c + radial * r)); vh.AddVert(c + tan * lat, metal, Uvp(c + tan * lat));
                    vh.AddVert(c - radial * r, dark, Uvp(c - radial * r)); vh.AddVert(c - tan * lat, metal, Uvp(c - tan * lat));
                    vh.AddTriangle(b, b + 1, b + 2); vh.AddTriangle(b, b + 2, b + 3);
                    vh.AddTriangle(b, b + 3, b + 4); vh.AddTriangle(b, b + 4, b + 1);
                    AddDisc(vh, c, w * 0.22f, ivory);                       // sunken center
                    AddDisc(vh, c + new Vector2(-0.4f, 0.4f), w * 0.11f, brass);   // small light dot
                    break;
                case CapShape.Boss:
                    AddDisc(vh, c, w * 0.66f, ivory);
                    AddDisc(vh, c, w * 0.56f, dark);
                    AddDisc(vh, c + new Vector2(-w * 0.04f, w * 0.04f), w * 0.42f, metal);  // toward top-left key light
                    AddDisc(vh, c + new Vector2(-w * 0.14f, w * 0.14f), w * 0.13f, brass);  // specular
                    break;
                case CapShape.Axe:
                    // The blade tip is pushed outward along the tangent, and nine edge points fan
                    // across ±65 degrees around it.
                    var tip = c + tan * (w * 0.25f);
                    float dl = w * 0.85f;
                    int center = vh.currentVertCount;
                    vh.AddVert(tip, metal, Uvp(tip));
                    vh.AddVert(c + radial * (w * 0.22f), dark, Uvp(c + radial * (w * 0.22f)));
                    for (int s = 0; s <= 8; s++)
                    {
                        float da = Mathf.Lerp(65f, -65f, s / 8f) * Mathf.Deg2Rad;
                        var p = tip + (tan * Mathf.Cos(da) + radial * Mathf.Sin(da)) * dl;
                        vh.AddVert(p, s == 4 ? brass : Color.Lerp(metal, brass, 0.4f), Uvp(p));   // keen blade edge
                    }
                    vh.AddVert(c - radial * (w * 0.22f), dark, Uvp(c - radial * (w * 0.22f)));
                    // The fan runs from the tip through the outer neck, the blade points and the
                    // inner neck, which forms one closed blade outline.
                    int last = vh.currentVertCount - 1;
                    for (int i = center + 1; i < last; i++) vh.AddTriangle(center, i, i + 1);
                    AddDisc(vh, c, w * 0.2f, ivory); AddDisc(vh, c, w * 0.1f, brass);
                    break;
                case CapShape.Rune:
                    AddDisc(vh, c, w * 0.7f, metal);
                    AddDisc(vh, c, w * 0.6f, new Color(0.20f, 0.19f, 0.18f, 1f));
                    float g = w * 0.72f;
                    float t = Mathf.Max(1f, w * 0.1f);
                    var up = Vector2.up * g * 0.5f;
                    var side = Vector2.right * g * 0.32f;
                    AddLine(vh, c - up, c + up, t, brass);
                    // The start cap has two arms rising from near its center; the end cap has two
                    // strokes dropping from the top.
                    if (index == 0)
                    {
                        var joint = c + Vector2.up * g * 0.02f;
                        AddLine(vh, joint, c + up - side, t, brass);
                        AddLine(vh, joint, c + up + side, t, brass);
                    }
                    else
                    {
                        var joint = c + Vector2.up * g * 0.12f;
                        AddLine(vh, c + up, joint - side, t, brass);
                        AddLine(vh, c + up, joint + side, t, brass);
                    }
                    break;
            }
        }

        // Flat lit facet over tri (p, p + a, p + b): brightest when facing the
        // key light, dimmed on the shadow side. Aged metal is lit flatter.
        static void AddFacet(VertexHelper vh, Vector2 p, Vector2 a, Vector2 b,
            Color metal, Vector2 light, bool aged)
        {
            // A facet's in-plane normal is the direction of its two outer edges combined, and its
            // dot product with the light sets the brightness.
            var nrm = (a + b).normalized;
            // Polished facets range from f = 0.22 to 1.22 and aged facets from 0.42 to 1.02, so
            // aged metal shows less contrast.
            float f = 0.72f + (aged ? 0.30f : 0.5f) * Vector2.Dot(nrm, light);
            // Below 1 the colour is darkened; above 1 it is lerped toward white by the excess.
            Color c = f <= 1f ? Shade(metal, f) : Color.Lerp(metal, Color.white, f - 1f);
            Color edge = Color.Lerp(c, Color.white, f > 1f ? 0.35f : 0.1f);
            int i = vh.currentVertCount;
            vh.AddVert(p, Shade(c, 0.85f), Uvp(p));
            vh.AddVert(p + a, edge, Uvp(p + a));
            vh.AddVert(p + b, edge, Uvp(p + b));
            vh.AddTriangle(i, i + 1, i + 2);
        }

        /// <summary>
        /// Scales only the colour channels and leaves alpha unchanged.
        /// </summary>
        internal static Color Shade(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a);

        internal static void AddLine(VertexHelper vh, Vector2 a, Vector2 b, float width, Color col)
        {
            var d = b - a;
            // Segments shorter than 0.01 are skipped, because their direction could not be
            // normalized.
            if (d.sqrMagnitude < 0.0001f) return;
            // Offsets the ends perpendicular to the segment by half the width, making a quad of
            // two triangles.
            var n = new Vector2(-d.y, d.x).normalized * (width * 0.5f);
            int i = vh.currentVertCount;
            vh.AddVert(a - n, col, Uvp(a - n)); vh.AddVert(a + n, col, Uvp(a + n)); vh.AddVert(b + n, col, Uvp(b + n)); vh.AddVert(b - n, col, Uvp(b - n));
            vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
        }

        internal static void AddDisc(VertexHelper vh, Vector2 c, float r, Color col)
        {
            // Fourteen segments keep the small discs round at a low vertex cost.
            const int N = 14;
            int center = vh.currentVertCount;
            vh.AddVert(c, col, Uvp(c));
            for (int i = 0; i < N; i++)
            {
                float a = i * Mathf.PI * 2f / N;
                var p = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                vh.AddVert(p, col, Uvp(p));
            }
            for (int i = 0; i < N; i++) vh.AddTriangle(center, center + 1 + i, center + 1 + (i + 1) % N);
        }
    }
}
