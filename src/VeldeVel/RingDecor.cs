/*
 * Draws procedural metal trim for a ring-shaped UI band as one mesh. Set stores the band geometry
 * and a style preset and marks the vertices dirty only when something changed; OnPopulateMesh then
 * adds rope strokes, weathering, studs and end caps in that order. Every shape comes from a few
 * static primitives (discs, ellipses, lines, facets) that append vertices and triangles to the
 * VertexHelper. Angles are in degrees around the local origin, and the arc is centred on _center.
 * A thread-static flag set during population makes those primitives emit position-based UVs for
 * the grit texture.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    internal class RingDecor : MaskableGraphic
    {
        public bool   Gritty, StudsOnTicks;
        public float TickMax, TickEvery;
        public bool   TickSym = true;
        /// <summary>
        /// Tick values seen at the last Set, kept so that a change to TickMax or TickEvery also
        /// triggers a rebuild.
        /// </summary>
        private float _tm, _te;

        /// <summary>
        /// Default stain colour, used when the style's Weather colour has zero alpha.
        /// </summary>
        internal static readonly Color Verdigris = new Color(0.19f, 0.33f, 0.28f, 1f);

        /// <summary>
        /// Geometry from the last Set. The frame centre lines sit at radius ± (thick/2 + fw/2);
        /// center and arc are in degrees.
        /// </summary>
        private float _radius, _thick, _fw, _center, _arc;
        private StylePreset _style;
        private bool _hasStyle;

        /// <summary>
        /// Lets the static primitives know whether to emit grit UVs. It is thread-static, so a
        /// rebuild on one thread does not leak the flag into another.
        /// </summary>
        [System.ThreadStaticAttribute] private static bool s_gritUv;

        /// <summary>
        /// Works together with Uvp: the grit texture only lines up because vertices get
        /// position-scaled UVs while Gritty is set.
        /// </summary>
        public override UnityEngine.Texture mainTexture => Gritty ? GritTexture.Get() : base.mainTexture;

        public static RingDecor Create(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<RingDecor>();
            // Pure decoration, so it is kept out of UI raycasts and cannot swallow pointer input.
            r.raycastTarget = false;
            return r;
        }

        public void Set(float radius, float thick, float fw, float center, float arc, StylePreset style)
        {
            // Approximate float comparison avoids rebuilding the mesh over rounding noise. The
            // cached values are updated below whether or not the result is dirty.
            bool dirty = !_hasStyle
                || !Mathf.Approximately(radius, _radius) || !Mathf.Approximately(thick, _thick)
                || !Mathf.Approximately(fw, _fw) || !Mathf.Approximately(center, _center)
                || !Mathf.Approximately(arc, _arc)
                || style.Cap != _style.Cap || style.Rope != _style.Rope || style.Frame != _style.Frame
                || style.Studs != _style.Studs || style.Inner != _style.Inner
                || style.Accent != _style.Accent || style.Polished != _style.Polished
                || style.Aged != _style.Aged || style.Weather != _style.Weather
                || !Mathf.Approximately(TickMax, _tm) || !Mathf.Approximately(TickEvery, _te);
            _tm = TickMax; _te = TickEvery;
            _radius = radius; _thick = thick; _fw = fw; _center = center; _arc = arc;
            _style = style; _hasStyle = true;
            if (dirty) SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Nothing is drawn until Set has been called at least once, or when the band has no
            // thickness.
            if (!_hasStyle || _thick <= 0) return;
            float half = _arc * 0.5f;
            // Full cap size: the band plus a frame on each side.
            float outerW = _thick + _fw * 2f;
            // Set before any primitive runs and cleared on every exit after it, so helpers called
            // from other code outside this method get zero UVs.
            s_gritUv = Gritty;

            if (_style.Rope) AddRope(vh, half);
            if (_style.Aged) AddWeathering(vh, half);
            if (_style.Studs) AddStuds(vh, half);
            // An arc of 359° or more counts as a closed ring with no ends. Caps are added last, so
            // they are appended after the trim they sit on.
            if (_arc >= 359f || _style.Cap == CapShape.None) { s_gritUv = false; return; }
            // The start cap uses -1 so its tangent points away from the arc. Index 0/1 picks the
            // Rune glyph variant.
            AddCap(vh, _center - half, -1f, outerW, 0);
            AddCap(vh, _center + half, +1f, outerW, 1);
            s_gritUv = false;
        }

        /// <summary>
        /// With grit on, the UV is the local position divided by 160, so the texture repeats every
        /// 160 units; otherwise the UV is zero.
        /// </summary>
        private static Vector2 Uvp(Vector2 p) => s_gritUv ? p / 160f : Vector2.zero;

        private void AddStuds(VertexHelper vh, float half)
        {
            if (StudsOnTicks)
            {
                // Requires at least one tick strictly inside the range.
                if (TickEvery <= 0.01f || TickMax <= TickEvery) return;
                float midR = _radius - _thick * 0.5f - _fw * 0.5f;
                float outR = _radius + _thick * 0.5f + _fw * 0.5f;
                float studR = Mathf.Max(0.8f, _fw * 0.375f);
                // Counts the ticks below TickMax; subtracting 0.01 drops a tick that lands exactly
                // on max. Example: TickMax 100, TickEvery 25 gives floor(99.99/25) = 3, so
                // fractions 0.25, 0.5 and 0.75.
                int prev = Mathf.FloorToInt((TickMax - 0.01f) / TickEvery);
                for (int k = 1; k <= prev && k < 200; k++)
                {
                    float fr = k * TickEvery / TickMax;
                    int side = TickSym ? 2 : 1;
                    for (int s = 0; s < side; s++)
                    {
                        // In symmetric mode each fraction is mirrored out from the centre toward
                        // both ends. Otherwise it runs from the +half end across the whole arc.
                        float deg = TickSym ? (s == 0 ? _center - half * fr : _center + half * fr)
                                            : (_center + half - _arc * fr);
                        float a = deg * Mathf.Deg2Rad;
                        var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        // Keys the jitter to the angle in tenths of a degree, so a given stud
                        // keeps its size across rebuilds.
                        int ix = Mathf.RoundToInt(deg * 10f);
                        // Scales the stud by a factor in [0.85, 1.15).
                        float jit = 0.85f + 0.3f * Hash(ix, 5.1f);
                        AddRivet(vh, dir * midR, studR * jit, _style.Frame, _style.Inner, _style.Aged, _style.Weather);
                        // The outer-rim stud uses a different salt and a darker frame shade than
                        // the inner one.
                        AddRivet(vh, dir * outR, studR * (0.85f + 0.3f * Hash(ix, 6.3f)),
                                 Shade(_style.Frame, 0.65f), _style.Inner, _style.Aged, _style.Weather);
                    }
                }
                return;
            }
            // Default mode places studs evenly along the outer frame line.
            float rOut = _radius + _thick * 0.5f + _fw * 0.5f;
            float r = Mathf.Max(1.4f, _fw * 0.7f);
            // Divides a fixed arc length by the radius to get a spacing in degrees, clamped to
            // 6–18°. Example: rOut 100 gives 9.8°; on a 90° arc, n = floor(80.2/9.8) = 8, so 9
            // studs run from centre-39.2° to centre+39.2°.
            float pitch = Mathf.Clamp(980f / Mathf.Max(20f, rOut), 6f, 18f);
            int n = Mathf.Max(1, Mathf.FloorToInt((_arc - pitch) / pitch));
            float start = _center - n * pitch * 0.5f;
            for (int i = 0; i <= n; i++)
            {
                float a = (start + i * pitch) * Mathf.Deg2Rad;
                AddRivet(vh, new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rOut, r,
                         _style.Frame, _style.Inner, _style.Aged, _style.Weather);
            }
        }

        internal static void AddRivet(VertexHelper vh, Vector2 p, float r, Color metal, Color rim, bool aged, Color stain = default)
        {
            // Upper-left light direction; the inner layers shift toward it to fake a domed
            // highlight.
            var L = new Vector2(-0.7071f, 0.7071f);
            AddDisc(vh, p, r, Shade(metal, 0.5f));                                 // OUTER RIM
            AddDisc(vh, p, r * 0.82f, Shade(metal, 0.7f));
            AddDisc(vh, p + L * r * 0.12f, r * 0.62f, metal);
            // Aged metal gets a duller highlight and a faint warm specular dot instead of a bright
            // white one.
            AddDisc(vh, p + L * r * 0.24f, r * 0.38f, Color.Lerp(metal, Color.white, aged ? 0.2f : 0.45f));
            AddDisc(vh, p + L * r * 0.34f, r * 0.16f, aged ? new Color(0.86f, 0.78f, 0.65f, 0.28f) : new Color(1, 1, 1, 0.95f));
            // The green stain is added only for aged rivets when stain has zero alpha, which
            // includes the default argument.
            if (aged && stain.a <= 0f) AddDisc(vh, p - L * r * 0.3f, r * 0.32f, new Color(Verdigris.r, Verdigris.g, Verdigris.b, 0.45f));
        }

        internal static float Hash(int i, float salt)
        {
            // Sine-based hash: scaling sin by a large constant and keeping the fractional part
            // gives a repeatable value in [0, 1) for each index and salt.
            float v = Mathf.Sin(i * 127.1f + salt * 311.7f) * 43758.5453f;
            return v - Mathf.Floor(v);
        }

        private void AddWeathering(VertexHelper vh, float half)
        {
            // Seeding from the rounded radius gives rings of different sizes different patterns,
            // while each ring keeps the same pattern across rebuilds.
            int rSeed = Mathf.RoundToInt(_radius);
            for (int side = 0; side < 2; side++)
            {
                float rBase = side == 0 ? _radius - _thick * 0.5f - _fw * 0.5f
                                        : _radius + _thick * 0.5f + _fw * 0.5f;
                // Marks sit on multiples of 3° inside the arc. Example: centre 90, half 45 gives
                // i0 = 15 and i1 = 45, so 31 spots per rim.
                int i0 = Mathf.CeilToInt((_center - half) / 3f);
                int i1 = Mathf.FloorToInt((_center + half) / 3f);
                for (int i = i0; i <= i1; i++)
                {
                    float salt = rSeed * 7 + side * 3;
                    // Jitters each spot by up to ±1.2° along the arc.
                    float a = (i * 3f + (Hash(i, salt + 0.37f) - 0.5f) * 2.4f) * Mathf.Deg2Rad;
                    var radial = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    var tang = new Vector2(-radial.y, radial.x);
                    // Pushes the spot off the frame line by up to ±0.15 frame widths.
                    float sag = (Hash(i, salt + 0.74f) - 0.5f) * _fw * 0.3f;
                    Vector2 p = radial * (rBase + sag);
                    // With a uniform hash, about 42% of spots get a patch, 30% a dark knock and
                    // 12% a scratch; the separate salts make these choices independent.
                    if (Hash(i, salt) < 0.42f)   // PATCHES
                    {
                        float s = _fw * (0.25f + Hash(i, salt + 1.11f) * 0.2f);
                        // A style Weather colour with positive alpha replaces verdigris, then each
                        // channel gets a small random lift and alpha falls in 0.3–0.62.
                        Color v0 = _style.Weather.a > 0f ? _style.Weather : Verdigris;
                        var c = new Color(v0.r + Hash(i, salt + 1.48f) * 0.09f,
                                          v0.g + Hash(i, salt + 1.85f) * 0.11f,
                                          v0.b + Hash(i, salt + 2.22f) * 0.08f,
                                          0.3f + Hash(i, salt + 2.59f) * 0.32f);
                        AddEllipse(vh, p, tang, radial, s * 1.7f, s, c);
                    }
                    if (Hash(i, salt + 2.96f) < 0.3f)        // KNOCK
                    {
                        AddDisc(vh, p + tang * (Hash(i, salt + 3.33f) - 0.5f) * _fw * 0.4f,
                                _fw * 0.11f, new Color(0.07f, 0.04f, 0.015f, 0.4f));
                    }
                    if (Hash(i, salt + 3.7f) < 0.12f)        // SCRATCH
                    {
                        float len = _fw * (0.6f + Hash(i, salt + 4.07f) * 0.6f);
                        AddLine(vh, p - tang * len, p + tang * len + radial * (Hash(i, salt + 4.44f) - 0.5f) * _fw * 0.3f,
                                Mathf.Max(0.5f, _fw * 0.08f), new Color(0.91f, 0.81f, 0.63f, 0.2f));
                    }
                }
            }
        }

        internal static void AddEllipse(VertexHelper vh, Vector2 c, Vector2 axisA, Vector2 axisB,
                                        float ra, float rb, Color col)
        {
            int b0 = vh.currentVertCount;
            vh.AddVert(c, col, Uvp(c));
            const int seg = 12;
            // Builds a 12-segment fan around the centre vertex. The axes are scaled by ra and rb,
            // so unit axes give those radii, and the modulo closes the last triangle back to the
            // first rim vertex.
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                var pt = c + axisA * (Mathf.Cos(a) * ra) + axisB * (Mathf.Sin(a) * rb);
                vh.AddVert(pt, col, Uvp(pt));
            }
            for (int i = 0; i < seg; i++) vh.AddTriangle(b0, b0 + 1 + i, b0 + 1 + (i + 1) % seg);
        }

        private void AddRope(VertexHelper vh, float half)
        {
            var knot = Shade(_style.Frame, 0.45f);
            float rOut = _radius + _thick * 0.5f + _fw * 0.5f;
            float rIn = _radius - _thick * 0.5f - _fw * 0.5f;
            // Converts an arc length of 2.2 frame widths into degrees. Example: fw 4 at radius 100
            // gives 0.088 rad ≈ 5.0°, with a floor of 1.5°; Max(1, radius) avoids dividing by
            // zero.
            float pitch = Mathf.Max(1.5f, _fw * 2.2f / Mathf.Max(1f, _radius) * Mathf.Rad2Deg);
            int cycle = 0;
            for (float deg = _center - half + pitch * 0.5f; deg < _center + half; deg += pitch, cycle++)
            {
                for (int side = 0; side < 2; side++)
                {
                    float r = side == 0 ? rIn : rOut;
                    float a = deg * Mathf.Deg2Rad;
                    var radial = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    var ta = new Vector2(-radial.y, radial.x);
                    Vector2 p = radial * r;
                    // Flipping the sign every step alternates the diagonal's lean, which gives the
                    // twisted-rope look.
                    float phase = (cycle & 1) == 0 ? 1f : -1f;
                    // The tangent plus or minus the radial, normalised, gives a 45° stroke 1.8
                    // frame widths long.
                    Vector2 t = (ta + radial * phase).normalized * (_fw * 0.9f);
                    AddLine(vh, p - t, p + t, Mathf.Max(0.8f, _fw * 0.35f), knot);
                }
            }
        }

        private void AddCap(VertexHelper vh, float deg, float outward, float w, int index)
        {
            float a = deg * Mathf.Deg2Rad;
            var radial = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            // Tangent at the cap point times outward, so it points away from the arc at both ends.
            var ta = new Vector2(-radial.y, radial.x) * outward;
            Vector2 p = radial * _radius;
            var m = _style.Frame;
            var acc = _style.Accent;
            var dark = Shade(m, 0.55f);
            var inner = _style.Inner;

            switch (_style.Cap)
            {
                case CapShape.Diamond:
                    if (_style.Polished)
                    {
                        // The polished diamond is four triangular facets around p, spanning a
                        // radial half-length of big and a tangential half-width of small, each
                        // shaded by its own facing.
                        float big = w * 0.5f + 1.5f;       // RADIAL
                        float small = w * 0.42f * 0.3f;    // TANGENTIAL
                        Vector2 ob = radial * big, ia = -radial * big;
                        Vector2 oR = ta * small, iR = -ta * small;
                        var upV = new Vector2(-0.7071f, 0.7071f);
                        AddFacet(vh, p, ob, oR, m, upV, _style.Aged);
                        AddFacet(vh, p, oR, ia, m, upV, _style.Aged);
                        AddFacet(vh, p, ia, iR, m, upV, _style.Aged);
                        AddFacet(vh, p, iR, ob, m, upV, _style.Aged);
                        AddRivet(vh, p, Mathf.Min(w * 0.2f, small * 0.75f), m, _style.Inner, _style.Aged);
                        break;
                    }
                    float ext = w * 0.5f + 3f;
                    float pw = w * 0.6f;
                    // Five-vertex fan: centre, an accent outer tip, a side point, a dark inner tip
                    // and the other side point, closed by four triangles.
                    int v0 = vh.currentVertCount;
                    vh.AddVert(p, m, Uvp(p));
                    vh.AddVert(p + radial * ext, acc, Uvp(p + radial * ext));
                    vh.AddVert(p + ta * pw, m, Uvp(p + ta * pw));
                    vh.AddVert(p - radial * ext, dark, Uvp(p - radial * ext));
                    vh.AddVert(p - ta * pw, m, Uvp(p - ta * pw));
                    vh.AddTriangle(v0, v0 + 1, v0 + 2);
                    vh.AddTriangle(v0, v0 + 2, v0 + 3);
                    vh.AddTriangle(v0, v0 + 3, v0 + 4);
                    vh.AddTriangle(v0, v0 + 4, v0 + 1);
                    AddDisc(vh, p, w * 0.22f, inner);
                    AddDisc(vh, p + new Vector2(-0.4f, 0.4f), w * 0.11f, acc);
                    break;
                case CapShape.Boss:
                    AddDisc(vh, p, w * 0.66f, inner);
                    AddDisc(vh, p, w * 0.56f, dark);
                    AddDisc(vh, p + new Vector2(-w * 0.04f, w * 0.04f), w * 0.42f, m);
                    AddDisc(vh, p + new Vector2(-w * 0.14f, w * 0.14f), w * 0.13f, acc);
                    break;
                case CapShape.Axe:   // BATTLEAXE
                    {
                        // The blade's centre is pushed 0.25w outward along the tangent so the edge
                        // extends past the arc's end.
                        Vector2 edge = p + ta * (w * 0.25f);
                        float cut = w * 0.85f;
                        int b0 = vh.currentVertCount;
                        vh.AddVert(edge, m, Uvp(edge));
                        vh.AddVert(p + radial * (w * 0.22f), dark, Uvp(p + radial * (w * 0.22f)));
                        // Nine edge points sweep from +65° to -65° around the outward tangent. At
                        // i = 4 the angle is 0, giving the accent-coloured tip.
                        for (int i = 0; i <= 8; i++)
                        {
                            float aa = Mathf.Lerp(65f, -65f, i / 8.0f) * Mathf.Deg2Rad;
                            var pt = edge + (ta * Mathf.Cos(aa) + radial * Mathf.Sin(aa)) * cut;
                            vh.AddVert(pt, i == 4 ? acc : Color.Lerp(m, acc, 0.4f), Uvp(pt));
                        }
                        vh.AddVert(p - radial * (w * 0.22f), dark, Uvp(p - radial * (w * 0.22f)));
                        int n = 11;
                        // Vertices b0+1 through b0+11 form the rim, so ten fan triangles from the
                        // edge point cover it.
                        for (int i = 1; i < n; i++) vh.AddTriangle(b0, b0 + i, b0 + i + 1);
                        AddDisc(vh, p, w * 0.2f, inner);
                        AddDisc(vh, p, w * 0.1f, acc);
                    }
                    break;
                // Uses screen-fixed up and right instead of the radial, so the glyph stays upright
                // wherever the cap sits on the ring.
                case CapShape.Rune:   // vertical bar + two arms
                {
                    AddDisc(vh, p, w * 0.7f, m);
                    AddDisc(vh, p, w * 0.6f, new Color(0.2f, 0.19f, 0.18f, 1f));
                    float len = w * 0.72f, th = Mathf.Max(1f, w * 0.1f);
                    var up = Vector2.up * (len * 0.5f);
                    var side = Vector2.right * (len * 0.32f);
                    AddLine(vh, p - up, p + up, th, acc);
                    // The start cap's arms rise from near the middle to the top ends; the end
                    // cap's arms descend from the top to points just above the middle.
                    if (index == 0)
                    {
                        var st = p + Vector2.up * (len * 0.02f);
                        AddLine(vh, st, p + up - side, th, acc);
                        AddLine(vh, st, p + up + side, th, acc);
                    }
                    else
                    {
                        var st = p + Vector2.up * (len * 0.12f);
                        AddLine(vh, p + up, st - side, th, acc);
                        AddLine(vh, p + up, st + side, th, acc);
                    }
                    break;
                }
            }
        }

        private static void AddFacet(VertexHelper vh, Vector2 p, Vector2 a, Vector2 b, Color metal, Vector2 light, bool aged)
        {
            var N = (a + b).normalized;
            // Brightness from the facet bisector against the light: 0.22–1.22 when polished,
            // 0.42–1.02 when aged.
            float s = 0.72f + (aged ? 0.3f : 0.5f) * Vector2.Dot(N, light);
            // Values above 1 blend toward white instead of over-scaling the colour channels.
            Color lit = s <= 1f ? Shade(metal, s) : Color.Lerp(metal, Color.white, s - 1f);
            Color far = Color.Lerp(lit, Color.white, s > 1f ? 0.35f : 0.1f);
            int b0 = vh.currentVertCount;
            vh.AddVert(p, Shade(lit, 0.85f), Uvp(p));
            vh.AddVert(p + a, far, Uvp(p + a));
            vh.AddVert(p + b, far, Uvp(p + b));
            vh.AddTriangle(b0, b0 + 1, b0 + 2);
        }

        /// <summary>
        /// Scales only RGB, so alpha and transparency are kept.
        /// </summary>
        internal static Color Shade(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a);

        internal static void AddLine(VertexHelper vh, Vector2 a, Vector2 b, float width, Color col)
        {
            var d = b - a;
            // Skips segments shorter than 0.01 units, where normalising the perpendicular would be
            // meaningless.
            if (d.sqrMagnitude < 1e-4f) return;
            // Half-width offset along the perpendicular; the quad is drawn as two triangles.
            var n = new Vector2(-d.y, d.x).normalized * (width * 0.5f);
            int i = vh.currentVertCount;
            vh.AddVert(a - n, col, Uvp(a - n));
            vh.AddVert(a + n, col, Uvp(a + n));
            vh.AddVert(b + n, col, Uvp(b + n));
            vh.AddVert(b - n, col, Uvp(b - n));
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        internal static void AddDisc(VertexHelper vh, Vector2 c, float r, Color col)
        {
            int b = vh.currentVertCount;
            vh.AddVert(c, col, Uvp(c));
            // A 14-segment fan; the modulo closes the final triangle back to the first rim vertex.
            const int seg = 14;
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                var pt = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                vh.AddVert(pt, col, Uvp(pt));
            }
            for (int i = 0; i < seg; i++) vh.AddTriangle(b, b + 1 + i, b + 1 + (i + 1) % seg);
        }
    }
}
