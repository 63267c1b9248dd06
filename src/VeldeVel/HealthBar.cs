/*
 * Draws the player's health as a HUD bar or vial under a given canvas, with a number on the round
 * plate at its left end and an optional carry-weight readout beneath. The constructor builds every
 * child graphic once and records itself in Live. Each Update turns current/max into a 0–1
 * fraction, steps the trail, and gets positions from Geometry, which reads Live to keep the bar
 * inside the screen room that RoomRight reports. Vial mode hides all bar pieces and hands the
 * drawing to a lazily made VialBar. Otherwise Swap picks, piece by piece, a skin sprite or the
 * drawn graphic. Hit and WeightHit let hover tips test the same pieces.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    internal class HealthBar
    {
        private readonly GameObject _go;
        /// <summary>
        /// Drawn bar pieces; each except the trail has an Image twin in _frameImg, _trackImg or
        /// _fillImg that takes over when a skin sprite for it loads.
        /// </summary>
        private readonly BarGraphic _frame, _track, _trail, _fill;
        private readonly BarDecor _decor;
        private readonly DigitText _label;
        private readonly Image _frameImg, _trackImg, _fillImg, _plateImg;
        public const float PlateRadius = 30f;
        /// <summary>
        /// Stepped with the fill fraction on every Update; its Value sets the trail's length as a
        /// fraction of the bar.
        /// </summary>
        Trail _trailState;
        /// <summary>
        /// Polished rim cache: _rims was built for height ratio _rimsE and aged flag _rimsAged.
        /// </summary>
        float[] _rims; float _rimsE; bool _rimsAged;
        /// <summary>
        /// Passed by ref to NumberText.Get on every Label call.
        /// </summary>
        NumberText.Cache _numCache;

        /// <summary>
        /// Set by the constructor, so it holds the most recently built bar; Geometry reads its
        /// transform.
        /// </summary>
        internal static HealthBar Live;

        // The canvas lookup is cached for the last two transforms asked about.
        static Transform _rrT0, _rrT1; static Canvas _rrC0, _rrC1;
        /// <summary>
        /// Returns the x limit in root-canvas units, or -1 when there is no limit, no transform, no
        /// canvas or a near-zero scale. For example, LimitScreenX 1800 with a root lossy scale of
        /// 1.5 gives 1200. A cache miss moves slot 0 into slot 1 before storing the new pair in
        /// slot 0.
        /// </summary>
        internal static float RoomRight(Transform t)
        {
            if (PowerDock.LimitScreenX <= 0f || t == null) return -1f;
            Canvas c;
            if (t == _rrT0 && _rrC0 != null) c = _rrC0;
            else if (t == _rrT1 && _rrC1 != null) c = _rrC1;
            else { c = t.GetComponentInParent<Canvas>(); _rrT1 = _rrT0; _rrC1 = _rrC0; _rrT0 = t; _rrC0 = c; }
            if (c == null) return -1f;
            var rt = c.rootCanvas.transform;
            float s = rt.lossyScale.x;
            // The negated test also rejects a NaN scale.
            if (!(s > 0.0001f)) return -1f;
            return PowerDock.LimitScreenX / s;
        }

        public bool Hit(Vector2 screen, out Rect r)
        {
            r = default(Rect);
            if (!_go.activeInHierarchy) return false;
            // While the vial shows, only the vial is tested; the frame pieces are hidden then.
            if (_vial != null && _vial.Active) return _vial.Hit(screen, out r);
            // Tests the drawn frame first, then the skin frame image, whichever is enabled.
            if (HoverTips.Over(_frame != null && _frame.enabled ? _frame.rectTransform : null, screen, out r)) return true;
            return HoverTips.Over(_frameImg != null && _frameImg.enabled ? _frameImg.rectTransform : null, screen, out r);
        }

        public bool WeightHit(Vector2 screen, out Rect r)
        {
            r = default(Rect);
            if (!_go.activeInHierarchy) return false;
            // When the game-font text exists and shows, it and the icon are the hover areas, and
            // the digit text is not tested.
            if (_wText != null && _wText.gameObject.activeInHierarchy)
            {
                if (HoverTips.Over((RectTransform)_wText.transform, screen, out r)) return true;
                return _weightIcon != null && _weightIcon.enabled && HoverTips.Over(((Graphic)_weightIcon).rectTransform, screen, out r);
            }
            if (_weight == null || !_weight.enabled) return false;
            Vector2 sz = new Vector2(_weight.TextWidth, VeldeVelPlugin.FoodTimerSize.Value);
            // The rect is resized to the text's width and font height only when it is more than
            // 0.5 units off, so the hover area follows the text without a write on every call.
            if ((_weight.rectTransform.sizeDelta - sz).sqrMagnitude > 0.25f) _weight.rectTransform.sizeDelta = sz;
            if (HoverTips.Over(_weight.rectTransform, screen, out r)) return true;
            return _weightIcon != null && _weightIcon.enabled && HoverTips.Over(((Graphic)_weightIcon).rectTransform, screen, out r);
        }

        private readonly DigitText _weight;
        string _wStr;
        int _wNow = -1, _wMax = -1;
        Image _weightIcon;
        Component _wText;
        string _wShown;
        VialBar _vial;
        /// <summary>
        /// Children are created in draw order, so later pieces draw over earlier ones: frame,
        /// track, trail, fill, decor, plate, number, weight. The fill image fills horizontally from
        /// its left edge.
        /// </summary>
        public HealthBar(Transform canvas) { Live = this; _go = new GameObject("HealthBar", typeof(RectTransform));
            _go.transform.SetParent(canvas, false);
            var root = (RectTransform)_go.transform;
            root.anchorMin = root.anchorMax = Vector2.zero;
            root.pivot = Vector2.zero;
            root.sizeDelta = Vector2.zero;
            _frame = BarGraphic.Create("Frame", _go.transform);
            _frameImg = MakeImage("FrameImage", _go.transform);
            _track = BarGraphic.Create("Track", _go.transform);
            _trackImg = MakeImage("TrackImage", _go.transform);
            _trail = BarGraphic.Create("Trail", _go.transform);
            _fill = BarGraphic.Create("Fill", _go.transform);
            _fillImg = MakeImage("FillImage", _go.transform);
            _fillImg.type = Image.Type.Filled;
            _fillImg.fillMethod = Image.FillMethod.Horizontal;
            _fillImg.fillOrigin = 0;
            _decor = BarDecor.Create("Decor", _go.transform);
            _plateImg = MakeImage("PlateImage", _go.transform);
            _label = DigitText.Create("Number", _go.transform);
            _weight = DigitText.Create("Weight", _go.transform);
            Tx.Isolate(_trail); Tx.Isolate(_fill); Tx.Isolate(_fillImg); Tx.Isolate(_label);
            Tx.Isolate(_weight); }

        /// <summary>
        /// The image starts disabled and ignores raycasts; Swap enables it only once a sprite
        /// loads.
        /// </summary>
        static Image MakeImage(string name, Transform parent)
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

        /// <summary>
        /// Places by the bottom-left corner, since images are made with a zero pivot and anchors.
        /// </summary>
        static void Place(Image img, float x, float y, float w, float h)
        {
            RectTransform r = img.rectTransform;
            Tx.Anchored(r, new Vector2(x, y));
            Tx.Size(r, new Vector2(w, h));
        }

        // Shows the skin sprite on the Image when one loads, and hides the drawn graphic it replaces.
        static bool Swap(Image img, Graphic drawn, string name, Vector4 border, Image.Type type, bool drawnWanted)
        {
            // Returns whether a sprite loaded. With drawnWanted false, the drawn graphic stays
            // hidden even when no sprite loads.
            var sp = Skin.Load(name, border);
            bool on = sp != null;
            if (on)
            {
                if (img.sprite != sp) img.sprite = sp;
                if (img.type != type) img.type = type;
            }
            Tx.Enabled(img, on);
            if (drawn != null) Tx.Enabled(drawn, drawnWanted && !on);
            return on;
        }

        public void SetActive(bool on) { if (_go.activeSelf != on) _go.SetActive(on); }

        // Where the health bar's pieces and texts sit, in the bar's own units.
        public static void Geometry(float max, out float mx, out float my,
                                    out float x0, out float len, out float h, out float fw)
        {
            // pr is the plate radius; mx, my is the plate centre and the bar starts 16.5 units to
            // its right. With GrowWithMax, max 150 gives 220 and max 300 gives 440, clamped to
            // 420; a length scale of 1.5 then makes it 630. If the bar would pass 14 units before
            // RoomRight's limit, it is cut to fit, but never below 60.
            const float pr = 37.5f;
            mx = VeldeVelPlugin.Edge(VeldeVelPlugin.HealthBarMargin) + pr;
            my = VeldeVelPlugin.BottomMargin.Value + pr;
            h = VeldeVelPlugin.Thickness.Value * 5.4f;
            fw = VeldeVelPlugin.FrameWidth.Value;
            x0 = mx + 16.5f;
            float scale = Mathf.Clamp(VeldeVelPlugin.HealthBarLengthScale.Value, 0.3f, 4f);
            float full = VeldeVelPlugin.GrowWithMax.Value
                ? Mathf.Clamp(220f * max / 150f, 60f, 420f)
                : 220f;
            len = full * scale;
            float room = RoomRight(Live != null ? Live._go.transform : null);
            if (room > 0f && x0 + len > room - 14f) len = Mathf.Max(60f, room - 14f - x0);
        }

        static bool pulseLow(float value)
        {
            // The threshold is a fraction of max, and 0 turns the pulse off.
            float g = VeldeVelPlugin.LowHealthPulse.Value;
            return g > 0f && value < g;
        }

        public void Update(float current, float max, float dt)
        {
            // A max at or below 0.0001 yields 0 rather than dividing.
            float value = max <= 0.0001f ? 0f : Mathf.Clamp01(current / max);
            _trailState.Step(value, dt, true);
            float trail = _trailState.Value;
            float mx, my, x0, len, h, fw;
            Geometry(max, out mx, out my, out x0, out len, out h, out fw);
            bool vial = VeldeVelPlugin.HealthMode.Value == HealthDisplay.Vial;
            // The vial is made the first time vial mode is seen and then only deactivated when the
            // mode changes.
            if (_vial == null && vial) _vial = new VialBar(_go.transform);
            if (_vial != null) _vial.SetActive(vial);
            if (vial)
            {
                // Every bar piece is turned off, because the bar branch below re-enables each
                // piece it uses.
                Tx.Enabled(_frame, false); Tx.Enabled(_track, false); Tx.Enabled(_trail, false);
                Tx.Enabled(_fill, false); Tx.Enabled(_decor, false);
                Tx.Enabled(_frameImg, false); Tx.Enabled(_trackImg, false);
                Tx.Enabled(_fillImg, false);
                Tx.Enabled(_plateImg, false);
                Color pl = Color.white;
                // The tint swings between white and pale red about 1.3 times a second (8 rad/s).
                if (pulseLow(value))
                    pl = Color.Lerp(Color.white, new Color(1f, 0.75f, 0.70f),
                        0.5f + 0.5f * Mathf.Sin(Time.time * 8f));
                _vial.Update(mx, my, x0, len, h, value, pl, max, trail);
                // The vial path sets halo and shadow values; the bar path at the end of Update
                // resets only Shadow, Spread and DropAlpha.
                _label.DropAlpha = 150; _label.HaloInner = 34; _label.HaloOuter = 18; _label.Shadow = 1.5f; _label.Spread = 3f;
                Label(current, max, value, mx, my, 1.12f);
                Tx.Last(_label.transform);
                Weight(x0, my - h * 0.5f - 13f);
                return;
            }
            var style = StylePreset.Get(VeldeVelPlugin.Style.Value);
            // plain is true for every style except FrameStyle.Plain, and it gates the drawn frame,
            // grit, the derived track colour and the decor.
            bool plain = VeldeVelPlugin.Style.Value != FrameStyle.Plain;
            bool grit = plain && VeldeVelPlugin.Grit.Value;
            // Frame height is the bar height plus a frame width on each side; Thickness 3 and
            // FrameWidth 2 give h 16.2 and innerH 20.2.
            float innerH = h + fw * 2f;
            Color fillCol = VeldeVelPlugin.HealthColor.Value;
            float sfb = VeldeVelPlugin.SkinFrameBorder.Value;
            bool skinFrame = Swap(_frameImg, _frame, "healthbar_frame",
                new Vector4(sfb, sfb, sfb, sfb), Image.Type.Sliced, plain);
            bool skinTrack = Swap(_trackImg, _track, "healthbar_track", Vector4.zero, Image.Type.Simple, true);
            bool skinFill = Swap(_fillImg, _fill, "healthbar_fill", Vector4.zero, Image.Type.Filled, true);
            bool skinPlate = Swap(_plateImg, null, "healthbar_plate", Vector4.zero, Image.Type.Simple, true);
            // The frame starts 2 units left of the track and runs h + 2 further, so it reaches
            // back under the plate's edge.
            if (skinFrame) Place(_frameImg, x0 - 2f, my - innerH * 0.5f, len + h + 2f, innerH);
            if (skinTrack) Place(_trackImg, x0, my - h * 0.5f, len, h);
            // Centred on the plate.
            if (skinPlate) { float pr = 37.5f; Place(_plateImg, mx - pr, my - pr, pr * 2f, pr * 2f); }
            _decor.SetSkin(skinPlate, skinFrame);
            // The drawn frame is set only when the style wants one and no skin frame replaced it.
            if (plain && !skinFrame)
            {
                float[] rims = null;
                if (style.Polished)
                {
                    float pr = h / Mathf.Max(0.01f, innerH);
                    // Rims are rebuilt only when the h to innerH ratio or the aged setting changes.
                    if (_rims == null || !Mathf.Approximately(pr, _rimsE) || style.Aged != _rimsAged)
                        { _rims = StylePreset.PolishedRims(pr, style.Aged ? 1.12f : 1.6f); _rimsE = pr; _rimsAged = style.Aged; }
                    rims = _rims;
                }
                _frame.Set(x0 - 2f, my - innerH * 0.5f, len + h + 2f, innerH, style.Frame, rims, 0.5f, grit, 0f, 0f);
            }
            // Non-Plain styles darken the fill colour to 20 % at 0.92 alpha; Plain uses the
            // configured track colour.
            Color track = plain ? new Color(fillCol.r * 0.2f, fillCol.g * 0.2f, fillCol.b * 0.2f, 0.92f) : VeldeVelPlugin.TrackColor.Value;
            _track.Set(x0, my - h * 0.5f, len, h, track, null, 1f, grit, 0f, 0f);
            // The trail is re-enabled explicitly because vial mode turns it off.
            Tx.Enabled(_trail, true);
            _trail.Set(x0, my - h * 0.5f, len * trail, h, VeldeVelPlugin.HealthTrailColor.Value, null, 1f, grit, 0f, 0f);
            Color flesh = fillCol;
            float gfl = VeldeVelPlugin.LowHealthPulse.Value;
            // When below the threshold, the fill pulses up to 45 % of the way to white.
            if (gfl > 0f && value < gfl)
                flesh = Color.Lerp(fillCol, Color.white, (0.5f + 0.5f * Mathf.Sin(Time.time * 8f)) * 0.45f);
            float tick = VeldeVelPlugin.TickInterval.Value;
            // Pixel spacing of health steps: len 220, tick 25 and max 150 give about 36.7 units
            // per step; 0 disables stepping.
            float stepPx = max > 0.01f && tick > 0.01f ? len * tick / max : 0f;
            if (skinFill)
            {
                Place(_fillImg, x0, my - h * 0.5f, len, h);
                // fillAmount is written only on a change above 0.001, avoiding a mesh rebuild each
                // frame.
                if (Mathf.Abs(_fillImg.fillAmount - value) > 0.001f) _fillImg.fillAmount = value;
                // A skin fill stays untinted white unless health is low; then it takes half the
                // pulsing colour.
                Color want = Color.Lerp(Color.white, flesh, pulseLow(value) ? 0.5f : 0f);
                if (_fillImg.color != want) _fillImg.color = want;
            }
            else _fill.Set(x0, my - h * 0.5f, len * value, h, flesh, style.FillProfile, style.FillShade, grit, stepPx, VeldeVelPlugin.HealthStep.Value);
            Tx.Enabled(_decor, true);
            // A tick interval of 0 is passed when ticks are hidden.
            _decor.Set(mx, my, x0, len, h, fw, max, VeldeVelPlugin.ShowTicks.Value ? VeldeVelPlugin.TickInterval.Value : 0f, plain, style);
            _label.Shadow = 0f; _label.Spread = 0f; _label.DropAlpha = 215;
            Label(current, max, value, mx, my);
            // The weight rides below the frame's bottom edge.
            Weight(x0, my - innerH * 0.5f - 11f);
        }

        // Carried weight / carry limit, with an icon to its left.
        void Weight(float x0, float y)
        {
            Player p = Player.m_localPlayer;
            // Once made, the game-font text replaces the digit text on screen. The digit text is
            // still filled and placed, and its TextWidth feeds hover sizing.
            bool on = VeldeVelPlugin.WeightUnderHealth.Value && p != null;
            if (_wText == null && on) _wText = SlotCount.MakeAveria(_go.transform);
            bool tex = _wText != null;
            Tx.Enabled(_weight, on && !tex);
            if (tex && _wText.gameObject.activeSelf != on) _wText.gameObject.SetActive(on);
            if (_weightIcon != null) Tx.Enabled(_weightIcon, on);
            if (!on) return;
            // Both values are rounded before comparing, so 299.6 and 300.4 both show as 300 and do
            // not rebuild the string.
            int total = Mathf.RoundToInt(p.GetInventory().GetTotalWeight());
            int cap = Mathf.RoundToInt(p.GetMaxCarryWeight());
            float size = VeldeVelPlugin.FoodTimerSize.Value;
            if (total != _wNow || cap != _wMax || _wStr == null)
            {
                _wNow = total; _wMax = cap;
                _wStr = total + "/" + cap;
                _weight.SetText(_wStr, size, VeldeVelPlugin.Font.Value);
            }
            _weight.Shadow = 1.3f;
            // The icon is created once, centred on its own pivot, and kept even when weight
            // display is off.
            if (_weightIcon == null)
            {
                var go = new GameObject("WeightIcon", typeof(RectTransform));
                go.transform.SetParent(_go.transform, false);
                _weightIcon = go.AddComponent<Image>();
                _weightIcon.raycastTarget = false;
                _weightIcon.preserveAspect = true;
                var r = _weightIcon.rectTransform;
                r.anchorMin = r.anchorMax = Vector2.zero;
                r.pivot = new Vector2(0.5f, 0.5f);
            }
            Sprite ws = Skin.Load("badge_weight", Vector4.zero);
            if (_weightIcon.sprite != ws) _weightIcon.sprite = ws;
            // Without a badge sprite the icon hides, but the text keeps the same offset.
            Tx.Enabled(_weightIcon, ws != null);
            float isz = size * 1.05f;
            Tx.Size(_weightIcon.rectTransform, new Vector2(isz, isz));
            Tx.Anchored(_weightIcon.rectTransform, new Vector2(x0 + 18f + isz * 0.5f, y));
            // Red when over the limit, amber from 90 % of it.
            Color col = total > cap ? new Color(1f, 0.32f, 0.27f, 1f)
                      : total >= cap * 0.9f ? new Color(1f, 0.66f, 0.25f, 1f)
                      : VeldeVelPlugin.NumberColor.Value;
            if (_weight.color != col) _weight.color = col;
            // Up against the icon.
            Tx.Anchored(_weight.rectTransform, new Vector2(x0 + 18f + size * 1.05f + 5f + _weight.TextWidth * 0.5f, y));
            if (tex)
            {
                if (_wStr != _wShown) { _wShown = _wStr; GameText.SetText(_wText, _wStr); }
                GameText.SetColor(_wText, col);
                SlotCount.Size(_wText, size + 1f);
                var tr = (RectTransform)_wText.transform;
                Tx.Size(tr, new Vector2(120f, size * 1.6f));
                // The 120-wide box is offset by half its width, the same way the digit text is
                // offset by half its width.
                Tx.Anchored(tr, new Vector2(x0 + 18f + isz + 5f + 60f, y));
            }
        }

        // The health number on the plate.
        void Label(float current, float max, float value, float mx, float my, float scale = 1f)
        {
            NumberStyle s = VeldeVelPlugin.Numbers.Value;
            Tx.Enabled(_label, s != NumberStyle.Off);
            if (s == NumberStyle.Off) return;
            string t = NumberText.Get(ref _numCache, s, current, max, value);
            // CurrentAndMax uses 25, and other styles use 34 for text longer than two characters,
            // else 40. For example, "150" gives 34, and 38.08 at the vial's 1.12 scale.
            float size = s == NumberStyle.CurrentAndMax ? 25 : t.Length > 2 ? 34 : 40;
            size *= scale;
            Tx.Anchored(_label.rectTransform, new Vector2(mx, my));
            _label.SetText(t, size, VeldeVelPlugin.Font.Value);
            float lo = VeldeVelPlugin.LowHealthText.Value;
            // This threshold compares raw current health, unlike the pulse, which compares the 0–1
            // fraction.
            Color c = lo > 0f && current < lo ? VeldeVelPlugin.LowHealthTextColor.Value : VeldeVelPlugin.NumberColor.Value;
            if (_label.color != c) _label.color = c;
        }
    }
}
