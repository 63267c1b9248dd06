using System;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    // Horizontal health bar beside the portrait plate: frame, track, delayed trail,
    // health-colored fill, decor and number; or a vial in its place.
    internal class HealthBar
    {
        private readonly GameObject _go;
        private readonly BarGraphic _frame, _track, _trail, _fill;
        private readonly BarDecor _decor;
        private readonly DigitText _label;
        private readonly Image _frameImg, _trackImg, _fillImg, _plateImg;
        private Trail _trailState;
        private float[] _rims;          // polished rim stack, cached per frame ratio
        private float _rimsE;
        private bool _rimsAged;
        private NumberText.Cache _numCache;
        public const float PlateRadius = 30f;
        internal static HealthBar Live;

        // Hover tooltip hit test; an active vial supplies its own hit box.
        public bool Hit(Vector2 screen, out Rect r)
        {
            r = default;
            if (!_go.activeInHierarchy) return false;
            if (_vial != null && _vial.Active) return _vial.Hit(screen, out r);
            return HoverTips.Over(_frame != null && _frame.enabled ? _frame.rectTransform : null, screen, out r)
                || HoverTips.Over(_frameImg != null && _frameImg.enabled ? _frameImg.rectTransform : null, screen, out r);
        }

        public HealthBar(Transform canvas)
        {
            Live = this;
            _go = new GameObject("HealthBar", typeof(RectTransform));
            _go.transform.SetParent(canvas, false);
            var rt = (RectTransform)_go.transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            _frame = BarGraphic.Create("Frame", _go.transform);
            _frameImg = MakeImage("FrameImage", _go.transform);
            _track = BarGraphic.Create("Track", _go.transform);
            _trackImg = MakeImage("TrackImage", _go.transform);
            _trail = BarGraphic.Create("Trail", _go.transform);
            _fill = BarGraphic.Create("Fill", _go.transform);
            _fillImg = MakeImage("FillImage", _go.transform);
            _fillImg.type = Image.Type.Filled; // reveal mask for skin fill sprites
            _fillImg.fillMethod = Image.FillMethod.Horizontal;
            _fillImg.fillOrigin = (int)Image.OriginHorizontal.Left;
            _decor = BarDecor.Create("Decor", _go.transform);
            _plateImg = MakeImage("PlateImage", _go.transform);
            _label = DigitText.Create("Number", _go.transform);
            // Layers that change every frame are isolated from the static ones.
            Tx.Isolate(_trail);
            Tx.Isolate(_fill);
            Tx.Isolate(_fillImg); // per-frame fillAmount
            Tx.Isolate(_label); // digits tick every frame
        }

        // Vial display, created on first use.
        private VialBar _vial;

        private static Image MakeImage(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            var img = go.AddComponent<Image>();
            img.raycastTarget = false;
            img.enabled = false;
            return img;
        }

        private static void Place(Image img, float x, float y, float w, float h)
        {
            var rt = img.rectTransform;
            Tx.Anchored(rt, new Vector2(x, y));
            Tx.Size(rt, new Vector2(w, h));
        }

        // Swap one layer's vector geometry for its skin sprite. Returns true when the
        // sprite exists; the caller then draws the image instead of the graphic.
        private static bool Swap(Image img, Graphic drawn, string name, Vector4 border,
            Image.Type type, bool drawnWanted)
        {
            var s = Skin.Load(name, border);
            bool on = s != null;
            if (on)
            {
                if (img.sprite != s) img.sprite = s;
                if (img.type != type) img.type = type;
            }
            Tx.Enabled(img, on);
            if (drawn != null) Tx.Enabled(drawn, drawnWanted && !on);
            return on;
        }

        public void SetActive(bool on) { if (_go.activeSelf != on) _go.SetActive(on); }

        // Shared bar layout
        public static void Geometry(float max, out float mx, out float my, out float x0, out float len, out float h, out float fw)
        {
            float pad = 37.5f;
            mx = RingHUDPlugin.Edge(RingHUDPlugin.HealthBarMargin) + pad;
            my = RingHUDPlugin.BottomMargin.Value + pad;
            h = RingHUDPlugin.Thickness.Value * 5.4f;
            fw = RingHUDPlugin.FrameWidth.Value;
            x0 = mx + 16.5f;
            len = RingHUDPlugin.GrowWithMax.Value ? Mathf.Clamp(220f * max / 150f, 60f, 420f) : 220f;
        }

        // Low-HP pulse: active below the configured fraction; 0 turns it off.
        private static bool pulseLow(float value)
        {
            float th = RingHUDPlugin.LowHealthPulse.Value;
            return th > 0f && value < th;
        }

        public void Update(float current, float max, float dt)
        {
            // Normalized health, guarded against a zero max.
            float value = max <= 0.0001f ? 0f : Mathf.Clamp01(current / max);
            _trailState.Step(value, dt, true);
            float trail = _trailState.Value;
            Geometry(max, out float mx, out float my, out float x0, out float len, out float h, out float fw);

            // Vial variant or the drawn bar
            bool vial = RingHUDPlugin.HealthMode.Value == HealthDisplay.Vial;
            if (_vial == null && vial) _vial = new VialBar(_go.transform);
            if (_vial != null) _vial.SetActive(vial);
            if (vial)
            {
                // The vial replaces the bar art
                Tx.Enabled(_frame, false);
                Tx.Enabled(_track, false);
                Tx.Enabled(_trail, false);
                Tx.Enabled(_fill, false);
                Tx.Enabled(_decor, false);
                Tx.Enabled(_frameImg, false);
                Tx.Enabled(_trackImg, false);
                Tx.Enabled(_fillImg, false);
                Tx.Enabled(_plateImg, false);
            }
            if (vial)
            {
                var vc = Color.white;
                if (pulseLow(value)) // low-HP pulse tints the vial
                    vc = Color.Lerp(Color.white, new Color(1f, 0.75f, 0.7f),
                        0.5f + 0.5f * Mathf.Sin(Time.time * 8f));
                _vial.Update(mx, my, x0, len, h, value, vc, max, trail);
                _label.DropAlpha = 150; // softer drop shadow under the vial; the halo carries the definition
                _label.HaloInner = 34;
                _label.HaloOuter = 18;
                _label.Shadow = 1.5f;
                _label.Spread = 3f;
                Label(current, max, value, mx, my, 1.12f); // +12% under the vial
                Tx.Last(_label.transform); // drawn over the vial
                return;
            }

            var spec = StylePreset.Get(RingHUDPlugin.Style.Value);
            bool framed = RingHUDPlugin.Style.Value != FrameStyle.Plain;
            bool grit = framed && RingHUDPlugin.Grit.Value;

            float frameH = h + fw * 2f; // frame box: track height plus the frame width on each side
            var ring = RingHUDPlugin.HealthColor.Value;
            float fb = RingHUDPlugin.SkinFrameBorder.Value;
            // Each layer swaps to its skin sprite when one exists.
            bool fSkin = Swap(_frameImg, _frame, "healthbar_frame", new Vector4(fb, fb, fb, fb), Image.Type.Sliced, framed);
            bool tSkin = Swap(_trackImg, _track, "healthbar_track", default, Image.Type.Simple, true);
            bool fillSkin = Swap(_fillImg, _fill, "healthbar_fill", default, Image.Type.Filled, true);
            bool plate = Swap(_plateImg, null, "healthbar_plate", default, Image.Type.Simple, true);
            if (fSkin)
                Place(_frameImg, x0 - 2f, my - frameH * 0.5f, len + fw + 2f, frameH);
            if (tSkin)
                Place(_trackImg, x0, my - h * 0.5f, len, h);
            if (plate)
            {
                const float r0 = 37.5f;
                Place(_plateImg, mx - r0, my - r0, r0 * 2f, r0 * 2f);
            }
            _decor.SetSkin(plate, fSkin);
            if (framed && !fSkin)
            {
                float[] rims = null;
                // Polished rims: cached across frames, rebuilt only when the frame ratio or the aged look changes
                if (spec.Polished)
                {
                    float ratio = fw / Mathf.Max(0.01f, frameH);
                    if (_rims == null || !Mathf.Approximately(ratio, _rimsE) || _rimsAged != spec.Aged)
                    {
                        _rims = StylePreset.PolishedRims(ratio, spec.Aged ? 1.12f : 1.6f);
                        _rimsE = ratio;
                        _rimsAged = spec.Aged;
                    }
                    rims = _rims;
                }
                _frame.Set(x0 - 2f, my - frameH * 0.5f, len + fw + 2f, frameH, spec.Frame,
                    rims, 0.5f, grit, 0f, 0f);
            }

            // Track: dark tint of the health color when framed, else the configured track color
            var track = framed
                ? new Color(ring.r * 0.2f, ring.g * 0.2f, ring.b * 0.2f, 0.92f)
                : RingHUDPlugin.TrackColor.Value;
            _track.Set(x0, my - h * 0.5f, len, h, track, null, 1f, grit, 0f, 0f);
            Tx.Enabled(_trail, true);
            _trail.Set(x0, my - h * 0.5f, len * trail, h, RingHUDPlugin.HealthTrailColor.Value,
                null, 1f, grit, 0f, 0f);

            // Fill: health color; below the low-HP threshold it pulses toward white.
            var fillColor = ring;
            float pulse = RingHUDPlugin.LowHealthPulse.Value;
            if (pulse > 0f && value < pulse)
                fillColor = Color.Lerp(ring, Color.white,
                    (0.5f + 0.5f * Mathf.Sin(Time.time * 8f)) * 0.45f);
            float step = RingHUDPlugin.TickInterval.Value;
            float rStep = max > 0.01f && step > 0.01f ? len * step / max : 0f;
            if (fillSkin)
            {
                // Skin fill sprite revealed by fillAmount.
                Place(_fillImg, x0, my - h * 0.5f, len, h);
                if (Mathf.Abs(_fillImg.fillAmount - value) > 0.001f)
                    _fillImg.fillAmount = value;
                var fc = Color.Lerp(Color.white, fillColor, pulseLow(value) ? 0.5f : 0f);
                if (_fillImg.color != fc) _fillImg.color = fc;
            }
            else
            {
                _fill.Set(x0, my - h * 0.5f, len * value, h, fillColor,
                    spec.FillProfile, spec.FillShade, grit, rStep, RingHUDPlugin.HealthStep.Value);
            }

            Tx.Enabled(_decor, true);
            _decor.Set(mx, my, x0, len, h, fw, max, RingHUDPlugin.ShowTicks.Value
                ? RingHUDPlugin.TickInterval.Value : 0f, framed, spec);

            _label.Shadow = 0f;
            _label.Spread = 0f;
            _label.DropAlpha = 215;
            Label(current, max, value, mx, my);
        }

        // Number label; NumberStyle.Off hides it.
        private void Label(float current, float max, float value, float mx, float my, float scale = 1f)
        {
            var st = RingHUDPlugin.Numbers.Value;
            Tx.Enabled(_label, st != NumberStyle.Off);
            if (st == NumberStyle.Off) return;
            string t = NumberText.Get(ref _numCache, st, current, max, value);
            const float fh = 40f, fhl = 34f;
            const float c = 25f;
            float height = (st == NumberStyle.CurrentAndMax ? c : t.Length > 2 ? fhl : fh) * scale;
            Tx.Anchored(_label.rectTransform, new Vector2(mx, my));
            _label.SetText(t, height, RingHUDPlugin.Font.Value);
            // Low-HP color below the threshold, else the number color; set on change only.
            float low = RingHUDPlugin.LowHealthText.Value;
            var nc = low > 0f && current < low ? RingHUDPlugin.LowHealthTextColor.Value : RingHUDPlugin.NumberColor.Value;
            if (_label.color != nc) _label.color = nc;
        }
    }
}
