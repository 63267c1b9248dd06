/*
 * Draws a health vial on a Unity UI canvas: a horizontal glass tube with a flask at its left end,
 * a blood fill that grows with the value, a grey lost-health trail, divider lines per interval and
 * rivets along the tube's outline. The VialBar constructor builds the object hierarchy once. Each
 * Update call then reloads sprites if the skin version or scale changed, places every piece from
 * the flask centre (mx, my) and the bar end, and passes the fill values to VialGradient and
 * VialTicks. Those two graphics rebuild their meshes only when their inputs change. Rivets are
 * re-laid only when the length, maximum, interval, scale or flask mode changes, and Sprites resets
 * the cached length so a skin change also re-lays them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VeldeVel
{
    // -------------------------------------------------------------------------
    //  HpVial
    //
    //  One sealed test tube with a round-bottomed flask at its left end. The
    //  tube is authored 512 px long, the flask is 78 px wide and the neck ends
    //  44 px in; what remains of the tube is the bar.
    // -------------------------------------------------------------------------
    internal class VialBar
    {
        /// <summary>
        /// Slice border passed when loading the mask skin sprite; Sprites then swaps in the
        /// generated capsule, which carries its own 8 and 24 px border.
        /// </summary>
        private static readonly Vector4 MaskBorder = new Vector4(8, 0, 16, 0);
        private static readonly Vector4 OutlineBorder = new Vector4(8, 0, 24, 0);
        /// <summary>
        /// Tube height and outline stroke in authored pixels; Update multiplies both by the scale.
        /// </summary>
        private const float TubeH = 21.5f;
        private const float Stroke = 4f;

        private readonly VialTicks _flaskTicks;
        /// <summary>
        /// Flask sprite size in authored pixels; FlaskCx is the distance of the flask's centre
        /// point from its left and bottom edges, and that point is placed at (mx, my).
        /// </summary>
        private const float FlaskW = 78f, FlaskH = 68f, FlaskCx = 34f;
        private const float NeckEnd = 44f;
        private const float LongW = 512f;   // width the horizontal asset is authored on

        private readonly GameObject _root;
        private readonly Image _mask;
        private readonly Image _track;
        private readonly Image _lag;      // the lost layer, slider_grey_fill; see Update
        private readonly Image _fill;
        private readonly Image _outline;
        private readonly Image _bulb;

        private readonly Image _bulbBlood;

        private readonly Image _back;

        private readonly VialTicks _ticks;
        private readonly VialGradient _grad;
        private readonly RectTransform _studs;
        /// <summary>
        /// Number of rivet sprite variants; the name suffix is picked from Hash times this count.
        /// </summary>
        private const int RivetKinds = 6;

        /// <summary>
        /// True when both seamless flask sprites load and the skin has no vial_bulb.png; the bar
        /// then starts inside the flask and the flask gets its own fill. _laidSeamless holds the
        /// value the studs were last laid for.
        /// </summary>
        private bool _seamless;
        private bool _laidSeamless;

        /// <summary>
        /// _gradOk turns on the per-vertex gradient in place of the plain fill image; _gradTex is
        /// the texture the gradient samples.
        /// </summary>
        private bool _gradOk;
        private Texture2D _gradTex;
        /// <summary>
        /// Pooled rivet images, reused across layouts, and the x positions of the current layout.
        /// </summary>
        private readonly List<Image> _rivets = new List<Image>();
        private readonly List<float> _rivetX = new List<float>();
        /// <summary>
        /// Generated capsule sprite shared by all vials; PillMask builds it on first use.
        /// </summary>
        private static Sprite _pill;

        // Studs are laid out only when one of these changes, not every frame.
        private float _laidLen = -1f;
        private float _laidMax = -1f;
        private float _laidEvery = -1f;
        private float _laidK = -1f;

        /// <summary>
        /// Skin version and scale the sprites were last loaded for; -1 forces the first load.
        /// </summary>
        private int _skinVersion = -1;
        private float _scale = -1f;

        /// <summary>
        /// Children of the tube mask (glass, lost trail, blood, gradient, dividers) are clipped to
        /// the capsule, and later siblings draw on top. The root's children end up ordered
        /// TubeBack, Tube, Outline, Studs, Flask, FlaskBlood, so the flask covers the tube's left
        /// end.
        /// </summary>
        public VialBar(Transform parent)
        {
            _root = new GameObject("Vial", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            Zero((RectTransform)_root.transform);

            _mask = Img("Tube", _root.transform);
            _mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            _track = Img("Glass", _mask.transform);

            _lag = Img("Lost", _mask.transform);
            _lag.type = Image.Type.Filled;
            _lag.fillMethod = Image.FillMethod.Horizontal;
            _lag.fillOrigin = (int)Image.OriginHorizontal.Left;

            _fill = Img("Blood", _mask.transform);
            var gradGo = new GameObject("BloodGradient", typeof(RectTransform));
            gradGo.transform.SetParent(_mask.transform, false);
            Zero((RectTransform)gradGo.transform);
            _grad = gradGo.AddComponent<VialGradient>();
            _grad.raycastTarget = false;
            _fill.type = Image.Type.Filled;
            _fill.fillMethod = Image.FillMethod.Horizontal;
            _fill.fillOrigin = (int)Image.OriginHorizontal.Left;

            var divGo = new GameObject("Dividers", typeof(RectTransform));
            divGo.transform.SetParent(_mask.transform, false);
            Zero((RectTransform)divGo.transform);
            _ticks = divGo.AddComponent<VialTicks>();
            _ticks.raycastTarget = false;

            _outline = Img("Outline", _root.transform);
            _back = Img("TubeBack", _root.transform);
            // Taking the mask's sibling index moves the dark backing ahead of the tube in the
            // list, so it draws behind the glass.
            _back.transform.SetSiblingIndex(_mask.transform.GetSiblingIndex());
            _back.color = new Color(27f/255f, 6f/255f, 9f/255f);

            _studs = new GameObject("Studs", typeof(RectTransform)).GetComponent<RectTransform>();
            _studs.SetParent(_root.transform, false);
            Zero(_studs);

            _bulb = Img("Flask", _root.transform);
            _bulbBlood = Img("FlaskBlood", _root.transform);
            _bulbBlood.type = Image.Type.Filled;
            _bulbBlood.fillMethod = Image.FillMethod.Horizontal;
            _bulbBlood.fillOrigin = (int)Image.OriginHorizontal.Left;
            // A mask with a shown graphic: the flask's blood both draws and clips its children to
            // the filled part.
            _bulbBlood.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            // The flask's dividers, drawn last so they cross the tint.
            var fdGo = new GameObject("FlaskDividers", typeof(RectTransform));
            fdGo.transform.SetParent(_bulbBlood.transform, false);
            Zero((RectTransform)fdGo.transform);
            _flaskTicks = fdGo.AddComponent<VialTicks>();
            _flaskTicks.raycastTarget = false;
        }

        public void SetActive(bool on) { Tx.Active(_root, on); }

        public bool Active { get { return _root.activeInHierarchy; } }

        // The hover region: the flask and the capsule, combined.
        public bool Hit(Vector2 screen, out Rect r)
        {
            Rect flask, capsule;
            bool fl = HoverTips.Over(_bulb.rectTransform, screen, out flask);
            bool cp = HoverTips.Over(_mask.rectTransform, screen, out capsule);
            HoverTips.ScreenRect(_bulb.rectTransform, out flask);
            HoverTips.ScreenRect(_mask.rectTransform, out capsule);
            r = Rect.MinMaxRect(Mathf.Min(flask.xMin, capsule.xMin), Mathf.Min(flask.yMin, capsule.yMin), Mathf.Max(flask.xMax, capsule.xMax), Mathf.Max(flask.yMax, capsule.yMax));
            return fl | cp;
        }

        /// <summary>
        /// Deterministic integer hash mapped to a float from 0 to 1. The same (i, salt) gives the
        /// same value on every layout, so rivet sizes, angles and shades stay fixed between
        /// rebuilds; different salts give separate values for one rivet.
        /// </summary>
        internal static float Hash(int i, int salt)
        {
            // unchecked lets the multiplications wrap; the uint casts make the right shifts
            // logical so the sign bit is not copied in.
            int h = unchecked(i * 374761393 + salt * 668265263);
            h = unchecked((h ^ (int)((uint)h >> 13)) * 1274126177);
            return (float)(uint)(h ^ (int)((uint)h >> 16)) / 4294967295f;
        }

        /// <summary>
        /// Anchors and pivot at the parent's bottom-left with zero size, so nothing stretches with
        /// its parent and every size must be set explicitly afterwards.
        /// </summary>
        private static void Zero(RectTransform rt)
        {
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
        }

        /// <summary>
        /// Raycasts are off on every created image, so the vial never catches pointer input; hover
        /// is tested geometrically in Hit.
        /// </summary>
        private static Image Img(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Zero((RectTransform)go.transform);
            var img = go.AddComponent<Image>();
            img.raycastTarget = false;
            return img;
        }

        private static void Put(Image img, float x, float y, float w, float h)
        {
            Tx.Anchored(img.rectTransform, new Vector2(x, y));
            Tx.Size(img.rectTransform, new Vector2(w, h));
        }

        /// <summary>
        /// Reloads every sprite only when the skin version or the scale changed. The multiplier m =
        /// 2 / scale halves when the scale doubles, so sliced borders grow with the bar: scale 1
        /// gives 2, scale 2 gives 1.
        /// </summary>
        private void Sprites(float scale)
        {
            if (_skinVersion == Skin.Version && Mathf.Approximately(scale, _scale)) return;
            _skinVersion = Skin.Version;
            _scale = scale;
            float m = 2f / scale;
            Set(_mask, "vial_mask", MaskBorder, Image.Type.Sliced, m);
            // The generated capsule replaces whatever the skin supplied and the mask stays
            // enabled, so the tube is clipped even without a vial_mask sprite.
            _mask.sprite = PillMask();
            _mask.type = Image.Type.Sliced;
            _mask.pixelsPerUnitMultiplier = m;
            _mask.enabled = true;
            Set(_outline, "vial_outline", OutlineBorder, Image.Type.Tiled, m);
            Set(_track, "vial_track", default, Image.Type.Simple, m);
            Set(_fill, "vial_fill", default, Image.Type.Filled, m);
            Set(_lag, "vial_fill_grey", default, Image.Type.Filled, m);
            _lag.enabled = true;
            Tx.Last(_ticks.transform);
            // The gradient samples the grey fill texture and is used only if that texture loads
            // and the skin folder has no vial_fill.png, so a skin with its own fill image keeps
            // the plain fill.
            _gradTex = Skin.Load("vial_fill_grey", default(Vector4))?.texture;
            _gradOk = _gradTex != null && !File.Exists(Path.Combine(Skin.Folder, "vial_fill.png"));
            var bulbSp = Skin.Load("vial_flask_empty", default(Vector4));
            var bulbBlood = Skin.Load("vial_flask_blood", default(Vector4));
            // Seamless mode needs both flask sprites and no vial_bulb.png; otherwise the single
            // bulb sprite is used, tinted whole, and the flask fill is hidden.
            _seamless = bulbSp != null && bulbBlood != null
                     && !File.Exists(Path.Combine(Skin.Folder, "vial_bulb.png"));
            if (_seamless)
            {
                Set(_bulb, "vial_flask_empty", default, Image.Type.Simple, m);
                Set(_bulbBlood, "vial_flask_blood", default, Image.Type.Filled, m);
            }
            else { Set(_bulb, "vial_bulb", default, Image.Type.Simple, m); _bulbBlood.enabled = false; }
            // A rebuild changes every size; force the next Update to lay them all out.
            _laidLen = -1f;
        }

        // A horizontally sliced 96 x 48 capsule with a 24 px half-circle cap
        // at its right end.
        private static Sprite PillMask()
        {
            // The texture is white everywhere; only alpha shapes the capsule.
            if (_pill != null) return _pill;
            var t = new Texture2D(96, 48, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var px = new Color32[96 * 48];
            float right = 72f, vy = 24f;
            for (int y = 0; y < 48; y++)
                for (int x = 0; x < 96; x++)
                {
                    float d = x + 0.5f, h = y + 0.5f;
                    float keep = 1f;
                    // Pixels left of x 72 are opaque; to the right, alpha is 24.5 minus the
                    // distance from (72, 24), clamped, giving a half-disc with a one pixel soft
                    // edge. Example: pixel centre (95.5, 23.5) lies about 23.5 away, so alpha is
                    // about 1; at distance 24.2 alpha is 0.3.
                    if (d > right)
                        keep = Mathf.Clamp01(24.5f - Mathf.Sqrt(
                            (d - right) * (d - right) + (h - vy) * (h - vy)));
                    px[y * 96 + x] = new Color32(255, 255, 255, (byte)(255f * keep));
                }
            t.SetPixels32(px); t.Apply();
            // Borders of 8 left and 24 right keep the rounded cap unstretched when sliced; only
            // the middle stretches.
            _pill = Sprite.Create(t, new Rect(0, 0, 96, 48), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(8, 0, 24, 0));
            return _pill;
        }

        /// <summary>
        /// Loads a skin sprite and disables the image when it is missing, so absent skin parts
        /// simply vanish.
        /// </summary>
        private static void Set(Image img, string name, Vector4 border, Image.Type type, float ppu)
        {
            var sp = Skin.Load(name, border);
            img.sprite = sp;
            img.type = type;
            img.pixelsPerUnitMultiplier = ppu;
            img.enabled = sp != null;
        }

        /// <summary>
        /// mx, my is where the flask's centre point goes, x0 + len is the bar's right end, h sets
        /// the scale, value and trail are fractions of the bar, and max is the total the dividers
        /// and gradient stops are measured against.
        /// </summary>
        public void Update(
            float mx, float my, float x0, float len, float h, float value,
            Color tint, float max, float trail = 0f)
        {
            // Scale is 1 at a height of 32.4 and never below 0.2. Example: h = 64.8 gives scale 2.
            float scale = Mathf.Max(0.2f, h / 32.4f);
            Sprites(scale);

            float th = TubeH * scale, st = Stroke * scale;
            float end = x0 + len;
            float neck = mx + NeckEnd * scale;
            // start is 27 authored px left of the flask centre, inside the flask, where the
            // seamless bar begins.
            float start = mx - 27 * scale;
            float interval = VeldeVelPlugin.TickInterval.Value;
            // With even segments, each interval of max gets 54 authored px and the bar length
            // follows max instead of len. Example at scale 1: max 300 with interval 50 gives 6 x
            // 54 = 324, so end = mx + 297; it is never shorter than 24 px past the neck.
            if (_seamless && VeldeVelPlugin.EvenSegments.Value && interval > 0.01f && max > 0.01f)
            {
                float sp = 54f * scale;
                end = Mathf.Max(neck + 24f * scale, start + max / interval * sp);
                len = end - x0;
            }
            // VialTubeGrow adds that many authored px above and below the tube to the mask's
            // height.
            float tankH = th + VeldeVelPlugin.VialTubeGrow.Value * 2f * scale;
            // The mask runs from the flask centre to 1.2 px past the end, leaving room for the
            // last slide of the fill near full.
            Put(_mask, mx, my - tankH * 0.5f, end - mx + 1.2f * scale, tankH);

            Put(_outline, neck - 9 * scale, my - th * 0.5f - st, end - neck + 9 * scale + st, th + st * 2);
            Put(_back, neck - 9 * scale, my - th * 0.5f - st * 0.5f, Mathf.Max(0f, end - 8 * scale - (neck - 9 * scale)), th + st);
            Put(_bulb, mx - FlaskCx * scale, my - FlaskCx * scale, FlaskW * scale, FlaskH * scale);
            Put(_bulbBlood, mx - FlaskCx * scale, my - FlaskCx * scale, FlaskW * scale, FlaskH * scale);

            // BAR in mask-local coordinates.
            float k0 = _seamless ? -27 * scale : neck - mx;
            float k1 = end - mx;
            // value maps linearly onto k0..k1, and from 0.98 to 1 the edge slides a further 1.2 px
            // into the mask's extra room. Example at scale 1 with k0 = -27, k1 = 297: value 0.5
            // gives 135; value 0.99 gives 293.76 + 0.6 = 294.36.
            float bk = value <= 0.0001f ? k0 : k0 + value * (k1 - k0);
            float seg = 1.2f * scale;
            if (value > 0.98f) bk += seg * Mathf.Clamp01((value - 0.98f) / 0.02f);
            // The fill and trail images are 512 px wide and cut by fillAmount = edge / 512, so an
            // edge at 256 shows half at scale 1. The glass spans at least to k1.
            Put(_track, 0f, 0f, Mathf.Max(LongW * scale, k1), tankH);
            Put(_fill, 0f, 0f, LongW * scale, tankH);
            Put(_lag, 0f, 0f, LongW * scale, tankH);
            // The grey trail shows only while trail exceeds value by more than 0.002; its edge
            // uses the same mapping and near-full slide as the fill. Changes under 0.0005 are
            // skipped so the image is not rebuilt for them.
            bool lost = trail > value + 0.002f;
            if (lost)
            {
                float lk = k0 + Mathf.Clamp01(trail) * (k1 - k0);
                if (trail > 0.98f) lk += seg * Mathf.Clamp01((trail - 0.98f) / 0.02f);
                float amount = Mathf.Clamp01(Mathf.Max(0f, lk) / (LongW * scale));
                if (Mathf.Abs(_lag.fillAmount - amount) > 0.0005f)
                    _lag.fillAmount = amount;
                var lostColor = VeldeVelPlugin.HealthTrailColor.Value;
                if (_lag.color != lostColor) _lag.color = lostColor;
            }
            Tx.Enabled(_lag, lost);

            var grad = _gradTex;
            // With the gradient on, the plain fill is disabled; otherwise its enabled state from
            // Sprites stands. The fill's amount and colour are kept current either way.
            bool showGrad = _gradOk;
            Tx.Enabled(_grad, showGrad);
            if (showGrad) Tx.Enabled(_fill, false);
            // perHp converts HP to bar pixels so the gradient's stops sit at fixed HP values.
            // Example: a 300 px bar with max 150 gives 2 px per HP.
            _grad.Set(grad, LongW * scale, neck - mx, k1, tankH, Mathf.Max(0f, bk), tint, k0, max > 0.01f ? (k1 - k0) / max : 1f);
            float amt = Mathf.Clamp01(Mathf.Max(0f, bk) / (LongW * scale));
            if (Mathf.Abs(_fill.fillAmount - amt) > 0.001f) _fill.fillAmount = amt;
            if (_fill.color != tint) _fill.color = tint;

            if (_seamless)
            {
                // The bulb's fill fraction is the bar's position mapped into the flask.
                float af = value <= 0.0001f ? 0f : Mathf.Clamp01((bk + FlaskCx * scale) / (FlaskW * scale));
                if (Mathf.Abs(_bulbBlood.fillAmount - af) > 0.004f) _bulbBlood.fillAmount = af;
                if (_bulbBlood.color != tint) _bulbBlood.color = tint;
            }
            else if (_bulb.color != tint) _bulb.color = tint;

            // Turning ticks off passes an interval of 0, which both tick graphics treat as no
            // lines.
            float every = VeldeVelPlugin.ShowTicks.Value
                ? VeldeVelPlugin.TickInterval.Value : 0f;
            _ticks.Set(k0, k1 - k0, tankH, max, every, 0.9f * scale, VeldeVelPlugin.TickColor.Value, 0f);
            // The flask dividers sit under the flask fill, whose origin is the flask's left edge,
            // so mask coordinates shift by 34 px; the fill's mask clips them to its filled part.
            _flaskTicks.Set(k0 + FlaskCx * scale, k1 - k0, FlaskH * scale, max, every,
                0.9f * scale, VeldeVelPlugin.TickColor.Value, 0f);

            // LayStuds works in x relative to mx (neck - mx, end - mx) and y relative to my; it
            // runs only when one of the cached inputs changes.
            Tx.Anchored(_studs, new Vector2(mx, my));
            if (!Mathf.Approximately(_laidLen, len) || !Mathf.Approximately(_laidMax, max)
                || !Mathf.Approximately(_laidEvery, every)
                || !Mathf.Approximately(_laidK, scale)
                || _laidSeamless != _seamless)
            {
                _laidLen = len; _laidMax = max; _laidEvery = every; _laidK = scale; _laidSeamless = _seamless;
                LayStuds(neck - mx, end - mx, th, st, max, every, scale, k0);
            }
        }

        /// <summary>
        /// Places rivet pairs between 6 px past the neck and 10 px before the end. Anchors are a,
        /// each divider line in that range, and b; a or b is dropped if within 6 px of the nearest
        /// divider. Gaps between anchors get evenly spaced extra rivets at most 60 px apart.
        /// </summary>
        private void LayStuds(float neck, float end, float th, float st, float max, float every, float k, float barStart)
        {
            float a = neck + 6 * k, b = end - 10 * k;
            _rivetX.Clear();
            var ends = new List<float>();
            if (every > 0.01f && max > every)
                for (int i = 1; i * every < max - 0.01f && i < 200; i++)
                {
                    // Same divider positions as VialTicks, so rivets on divider lines line up with
                    // the drawn lines.
                    float x = barStart + i * every / max * (end - barStart);
                    if (x >= a && x <= b) ends.Add(x);
                }
            var xs = new List<float>();
            if ((ends.Count == 0 || ends[0] - a > 6 * k))
                xs.Add(a);
            xs.AddRange(ends);
            if (ends.Count == 0 || b - ends[ends.Count - 1] > 6 * k) xs.Add(b);
            for (int i = 0; i < xs.Count; i++)
            {
                _rivetX.Add(xs[i]);
                if (i == xs.Count - 1) break;
                float x0 = xs[i], gap = xs[i + 1] - x0;
                // Example at scale 1: a 150 px gap gives ceil(2.5) - 1 = 2 extra rivets, at 50 and
                // 100 px; a gap of 60 or less gives none.
                int n = Mathf.Max(0, Mathf.CeilToInt(gap / (60f * k)) - 1);
                for (int j = 1; j <= n; j++) _rivetX.Add(x0 + gap * j / (n + 1));
            }
            // Each x gets a rivet on the top and on the bottom stroke, centred on the outline's
            // line.
            float ron = th * 0.5f + st * 0.5f, roff = -ron;
            int used = 0;
            for (int i = 0; i < _rivetX.Count; i++)
                for (int side = 0; side < 2; side++)
                {
                    // si seeds the hash per rivet, so sprite kind, size (0.82 to 1.14 of 8 px),
                    // jitter, rotation and shade stay stable across layouts. Rivets on divider
                    // lines keep their exact x.
                    int si = i * 2 + side;
                    bool onLine = ends.Contains(_rivetX[i]);
                    var stud = Stud(_rivets, used++, "vial_rivet_" + (int)(Hash(si, 1) * RivetKinds));
                    float s = 8 * k * (0.82f + 0.32f * Hash(si, 2));
                    float rx = onLine ? 0f : (Hash(si, 3) - 0.5f) * 1.2f * k;
                    float ry = (Hash(si, 4) - 0.5f) * 0.9f * k;
                    Place(stud, _rivetX[i] + rx, (side == 0 ? ron : roff) + ry,
                        s, s, Hash(si, 5) * 360f);
                    // Bottom rivets are darkened to 0.65 of the shade; green and blue sit slightly
                    // below red.
                    float sh = (0.86f + 0.2f * Hash(si, 6)) * (side == 0 ? 1f : 0.65f);
                    stud.color = new Color(sh, sh * (0.97f + 0.03f * Hash(si, 7)), sh * 0.95f);
                }

            // One rivet just past the end of the bar.
            var er = Stud(_rivets, used++, "vial_rivet_" + (int)(Hash(9001, 1) * RivetKinds));
            // The fixed seed 9001 gives the end rivet the same sprite and angle on every layout;
            // it sits at the bar's right end at y 0.
            float cex = 8 * k * 0.95f;
            Place(er, end + st * 0.5f - 2 * k, 0f, cex, cex, Hash(9001, 5) * 360f);
            er.color = new Color(0.82f, 0.80f, 0.78f);
            // Rivets left over from a longer earlier layout are deactivated rather than destroyed,
            // so the pool can reuse them.
            for (int i = used; i < _rivets.Count; i++) Tx.Active(_rivets[i].gameObject, false);
        }

        /// <summary>
        /// Returns pool entry i, creating entries up to i as needed; the centre pivot makes Place
        /// position and rotate each rivet about its middle. A missing sprite disables the image but
        /// keeps it in the pool.
        /// </summary>
        private Image Stud(List<Image> pool, int i, string sprite)
        {
            while (pool.Count <= i)
            {
                var g = Img("Stud", _studs);
                g.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                pool.Add(g);
            }
            var r = pool[i];
            Tx.Active(r.gameObject, true);
            var sp = Skin.Load(sprite, default(Vector4));
            if (r.sprite != sp) r.sprite = sp;
            r.enabled = sp != null;
            return r;
        }

        private static void Place(Image r, float x, float y, float w, float h, float rot)
        {
            Tx.Anchored(r.rectTransform, new Vector2(x, y));
            Tx.Size(r.rectTransform, new Vector2(w, h));
            r.rectTransform.localRotation = Quaternion.Euler(0, 0, rot);
        }
    }

    // -------------------------------------------------------------------------
    //  VialGradient
    //
    //  One strip of quads spanning the filled bar. Every vertex carries its
    //  own colour from the stop ramp and the GPU interpolates between them.
    // -------------------------------------------------------------------------
    internal class VialGradient : MaskableGraphic
    {
        /// <summary>
        /// Colour stops paired by index with HpAt; the first two are equal, so the dark colour is
        /// flat from the bar start to the neck.
        /// </summary>
        internal static readonly Color[] Stops =
        {
            new Color(0.47f, 0.06f, 0.2f),
            new Color(0.47f, 0.06f, 0.2f),
            new Color(0.82f, 0.09f, 0.08f),
            new Color(0.95f, 0.3f, 0.05f),
            new Color(1f, 0.47f, 0.06f),
            new Color(1f, 0.62f, 0.1f),
            new Color(1f, 0.8f, 0.22f),
        };
        // HP each stop is pinned to (-1: the neck).
        private static readonly float[] HpAt =
        {
            0f, -1f, 45f, 65f, 75f, 120f, 180f,
        };

        /// <summary>
        /// Set in mask-local pixels: _start is the bar start, _texW the width one texture repeat
        /// spans, _perHp pixels per HP.
        /// </summary>
        private float _start, _texW;
        private float _neck, _end, _h;    // local coords on the mask
        private float _to;                // where the fill reaches
        private float _perHp = 1f;
        private Color _tint = Color.white;
        private Texture2D _tex;

        public override Texture mainTexture
            => _tex != null ? _tex : Graphic.s_WhiteTexture;

        /// <summary>
        /// Stores the layout and marks the mesh dirty only when something changed; a fill edge
        /// moving less than half a pixel is ignored. A new texture is set to repeat, so u values
        /// above 1 tile it.
        /// </summary>
        public void Set(Texture2D tex, float texW, float neck, float end, float h,
                        float to, Color tint, float start, float perHp)
        {
            if (tex != _tex)
            {
                _tex = tex;
                if (_tex != null) _tex.wrapMode = TextureWrapMode.Repeat;
                SetMaterialDirty();
                SetVerticesDirty();
            }
            if (Mathf.Approximately(texW, _texW) && Mathf.Approximately(neck, _neck)
                && Mathf.Approximately(end, _end) && Mathf.Approximately(h, _h)
                && Mathf.Abs(to - _to) < 0.5f && tint == _tint && Mathf.Approximately(start, _start)
                && Mathf.Approximately(perHp, _perHp)) return;
            _texW = texW; _neck = neck; _end = end; _h = h; _to = to; _tint = tint;
            _start = start;
            // The floor keeps HP-pinned stops in increasing order when max is tiny.
            _perHp = Mathf.Max(0.001f, perHp);
            SetVerticesDirty();
        }

        // Where a stop is pinned, in local pixels.
        private float StopX(int i) => HpAt[i] < 0 ? _neck : _start + HpAt[i] * _perHp;

        /// <summary>
        /// Finds the first segment whose right stop is at or beyond x and lerps its two colours; x
        /// past the last stop gets the last colour. Each segment is at least 0.01 px wide, so a
        /// stop pinned left of the neck cannot give a zero span. Example: perHp 2 and start -27 put
        /// the 45 HP stop at 63.
        /// </summary>
        private Color ColourAt(float x)
        {
            for (int i = 1; i < Stops.Length; i++)
            {
                float lo = StopX(i - 1), hi = Mathf.Max(lo + 0.01f, StopX(i));
                if (x <= hi) return Color.Lerp(Stops[i - 1], Stops[i], Mathf.Clamp01((x - lo) / (hi - lo))) * _tint;
            }
            return Stops[Stops.Length - 1] * _tint;
        }

        /// <summary>
        /// Builds one strip from x 0 to the fill edge with a bottom and a top vertex at each x;
        /// nothing is drawn when the fill, height or texture width is too small.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_to <= 0.01f || _h <= 0f || _texW <= 1f) return;

            // Vertex x positions: the start, the neck, every stop inside the
            // fill, and one every 8 px after the neck.
            var xs = new System.Collections.Generic.List<float> { 0f };
            if (_neck > 0f && _neck < _to) xs.Add(_neck);
            for (int i = 1; i < Stops.Length; i++)
            {
                float x = StopX(i);
                if (x > xs[xs.Count - 1] && x < _to) xs.Add(x);
            }
            for (float x = _neck + 8f; x < _to; x += 8f)
            {
                // An 8 px step is added only when it lies more than half a pixel past the last
                // listed x, so steps short of a stop already listed are skipped.
                if (x > xs[xs.Count - 1] + 0.5f) xs.Add(x);
            }
            xs.Sort();
            // The fill edge closes the strip.
            if (xs[xs.Count - 1] < _to) xs.Add(_to);

            for (int i = 0; i < xs.Count; i++)
            {
                float x = xs[i];
                var c = (Color32)ColourAt(x);
                c.a = 255;
                // u follows x over the texture width and v runs from 0 at the bottom to 1 at the
                // top; alpha is forced opaque.
                float u = x / _texW;
                vh.AddVert(new Vector3(x, 0f), c, new Vector2(u, 0f));
                vh.AddVert(new Vector3(x, _h), c, new Vector2(u, 1f));
                if (i == 0) continue;
                // Quad between columns i - 1 and i: for i = 1 the vertices are 0, 1 (left bottom,
                // top) and 2, 3 (right bottom, top), giving triangles 0-1-3 and 0-3-2.
                int b = (i - 1) * 2;
                vh.AddTriangle(b, b + 1, b + 3);
                vh.AddTriangle(b, b + 3, b + 2);
            }
        }
    }

    // -------------------------------------------------------------------------
    //  VialTicks
    //
    //  Translucent divider lines, one per interval of the maximum.
    // -------------------------------------------------------------------------
    internal class VialTicks : MaskableGraphic
    {
        /// <summary>
        /// Last inputs from Set; lines left of _minX are skipped.
        /// </summary>
        private float _start, _span, _h;
        private float _max, _every, _w;
        private float _minX = 0f;

        /// <summary>
        /// Stores the inputs and rebuilds only when one changed; the colour is assigned only on
        /// change, since assigning it marks the graphic dirty as well.
        /// </summary>
        public void Set(float start, float span, float h, float max, float every, float w,
                        Color c, float minX)
        {
            if (Mathf.Approximately(start, _start) && Mathf.Approximately(span, _span)
                && Mathf.Approximately(h, _h) && Mathf.Approximately(max, _max)
                && Mathf.Approximately(every, _every) && Mathf.Approximately(w, _w)
                && color == c && Mathf.Approximately(minX, _minX)) return;
            _start = start; _span = span; _h = h; _max = max;
            _every = every; _w = w;
            _minX = minX;
            if (color != c) color = c;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // No lines without a usable interval, when max is not above it, or on a span under a
            // pixel.
            if (_every <= 0.01f || _max <= _every || _span <= 1f) return;
            Color32 c = color;
            // One line per whole interval strictly below max, capped at 200. Example: max 300 with
            // every 50 draws i = 1 to 5 at 1/6 to 5/6 of the span; the 0.01 margin keeps a line
            // off the full end.
            for (int i = 1; i * _every < _max - 0.01f && i < 200; i++)
            {
                float x = _start + i * _every / _max * _span;
                if (x < _minX) continue;
                // Alpha 0 at x - w, full at x, 0 at x + w.
                var clear = new Color32(c.r, c.g, c.b, 0);
                // Six vertices: clear pairs at x - w and x + w and an opaque pair at x, so the two
                // quads fade from the centre outwards.
                int v = vh.currentVertCount;
                vh.AddVert(new Vector3(x - _w, 0f), clear, Vector2.zero);
                vh.AddVert(new Vector3(x - _w, _h), clear, Vector2.zero);
                vh.AddVert(new Vector3(x, _h), c, Vector2.zero);
                vh.AddVert(new Vector3(x, 0f), c, Vector2.zero);
                vh.AddVert(new Vector3(x + _w, _h), clear, Vector2.zero);
                vh.AddVert(new Vector3(x + _w, 0f), clear, Vector2.zero);
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v, v + 2, v + 3);
                vh.AddTriangle(v + 3, v + 2, v + 4);
                vh.AddTriangle(v + 3, v + 4, v + 5);
            }
        }
    }
}
