using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    /// <summary>
    /// The trail remembers the highest value seen recently and eases its stale part down after a
    /// short hold. Placed behind the fill, it shows how much was just lost.
    ///
    /// For health, a drop starts a hold of DamageTrailHold seconds; after it the trail drains to the
    /// current value over about DamageTrailDrain seconds.
    /// </summary>
    internal struct Trail
    {
        public float Value;
        public float Hold;
        public float Rate;    // the rate the current drop drains at, fixed when the hold ends
        public float Last;
        public bool Started;

        public void Step(float value, float dt, bool health)
        {
            if (!Started) { Started = true; Value = Last = value; return; }
            if (!health)
            {
                // Stamina drains constantly while sprinting, so its trail holds only briefly and
                // then eases down at a fixed rate.
                if (value >= Value) { Value = value; Hold = 0.35f; }   // new top: clear any stale slack
                else if (Hold > 0f) Hold -= dt;
                else Value = Mathf.MoveTowards(Value, value, dt * 0.6f);
                Last = value;
                return;
            }
            if (value >= Value) { Value = value; Hold = 0f; Rate = 0f; }
            else
            {
                // A hit is recognised from the value going down, which restarts the hold.
                if (value < Last - 0.0001f) { Hold = RingHUDPlugin.DamageTrailHold.Value; Rate = 0f; }
                if (Hold > 0f) Hold -= dt;
                else
                {
                    if (Rate <= 0f) Rate = (Value - value) / Mathf.Max(0.05f, RingHUDPlugin.DamageTrailDrain.Value);
                    Value = Mathf.MoveTowards(Value, value, Mathf.Max(Rate, 0.05f) * dt);
                }
            }
            Last = value;
        }
    }

    /// <summary>
    /// One ring: optional outer frame, a track, the trail, the fill, the tick marks, the decor,
    /// the shine and the number. Instantiated three times (health, stamina, eitr).
    /// </summary>
    internal class Ring
    {
        private readonly GameObject _go;
        private readonly GameObject _live;
        private readonly CanvasGroup _group;
        private readonly RingArc _frameOuter, _frameInner, _track, _trail, _fill;
        private readonly RingTicks _ticks;
        private readonly RingDecor _decor;
        private readonly RingShine _shine;
        private readonly DigitText _label;
        private NumberText.Cache _numCache;
        private Trail _trailState;
        private float _fullTimer;
        public bool Frameless;
        public bool VialBronze;
        public float NumberBonus;
        public bool SoftShadow;
        public bool Electric;
        public float LowBelow;
        public Color? TextColor;
        EitrFx _fx;
        EitrFx _runes;

        private float _alpha = 1f;
        private readonly float _shineDelay;
        float[] _rims;
        float _rimsE;
        bool _rimsAged;
        float[] _vialRims;
        float _vialRimsE = -1f;
        readonly float _thickScale;
        readonly Color? _lowTextColor;

        public Ring(string name, Transform parent, float shineDelay, bool rounded = true, float thickScale = 1f, Color? lowTextColor = null)
        {
            _thickScale = thickScale;
            _lowTextColor = lowTextColor;
            _shineDelay = shineDelay;
            _go = new GameObject(name, typeof(RectTransform));
            _go.transform.SetParent(parent, false);
            _group = _go.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            _group.interactable = false;

            _frameOuter = RingArc.Create("Frame", _go.transform);
            _frameInner = RingArc.Create("FrameInner", _go.transform);
            _track = RingArc.Create("Track", _go.transform);
            // The parts that change every frame (trail, fill, ticks, decor, shine, number) share
            // this parent, which is isolated from the rest of the ring.
            _live = new GameObject("Live", typeof(RectTransform));
            _live.transform.SetParent(_go.transform, false);
            var liveRt = (RectTransform)_live.transform;
            liveRt.anchorMin = liveRt.anchorMax = new Vector2(0.5f, 0.5f);  // match the parent's footprint
            liveRt.sizeDelta = Vector2.zero;
            Tx.Isolate(_live.transform);

            _trail = RingArc.Create("Trail", _live.transform);
            _fill = RingArc.Create("Fill", _live.transform);
            _frameOuter.Rounded = _track.Rounded = _trail.Rounded = _fill.Rounded = rounded;
            _ticks = RingTicks.Create("Ticks", _live.transform);
            _decor = RingDecor.Create("Decor", _live.transform);
            _shine = RingShine.Create("Shine", _live.transform);
            _label = DigitText.Create("Number", _live.transform);
        }

        public void SetActive(bool on) { if (_go.activeSelf != on) _go.SetActive(on); }

        public void Update(float radius, float current, float max, bool ticks, Color color, bool fadeWhenFull, bool pulseLow, float dt)
        {
            float frac = max <= 0.0001f ? 0f : Mathf.Clamp01(current / max);
            float thick = RingHUDPlugin.Thickness.Value * _thickScale;

            // Growing arc: a bigger max draws a wider sweep, clamped so a huge max cannot close the ring.
            float arc = RingHUDPlugin.ArcDegrees.Value;
            if (RingHUDPlugin.GrowWithMax.Value && RingHUDPlugin.GrowReference.Value > 0f)
                arc = Mathf.Clamp(arc * max / RingHUDPlugin.GrowReference.Value, 20f, RingHUDPlugin.MaxArcDegrees.Value);
            float start = 270f;
            bool sym = RingHUDPlugin.Symmetric.Value;

            _trailState.Step(frac, dt, pulseLow);
            float trailFrac = _trailState.Value;

            var style = StylePreset.Get(RingHUDPlugin.Style.Value);
            bool frame = RingHUDPlugin.Style.Value != FrameStyle.Plain;
            // VialBronze rings use a dark bronze palette in place of the style's own colours.
            if (VialBronze && frame)
            {
                style.Frame = new Color(0.235f, 0.188f, 0.122f);
                style.Inner = new Color(0.071f, 0.051f, 0.031f, 0.96f);
                style.Weather = new Color(0.07f, 0.045f, 0.02f, 1f);
            }
            float frameWidth = RingHUDPlugin.FrameWidth.Value;
            // The frame and its decor are drawn only when the style has a frame and the ring is not frameless.
            bool chrome = frame && !Frameless;
            Tx.Enabled(_frameOuter, chrome);
            Tx.Enabled(_frameInner, false);
            Tx.Enabled(_decor, chrome);
            if (chrome)
            {
                float[] rims = null;
                if (style.Polished)
                {
                    // rims scale with the frame's share of the whole band width; cached until that changes
                    float ow = frameWidth / Mathf.Max(0.01f, thick + frameWidth * 2f);
                    if (_rims == null || !Mathf.Approximately(ow, _rimsE) || _rimsAged != style.Aged) { _rims = StylePreset.PolishedRims(ow, style.Aged ? 1.12f : 1.6f); _rimsE = ow; _rimsAged = style.Aged; }
                    rims = _rims;
                    if (VialBronze)
                    {
                        if (_vialRims == null || !Mathf.Approximately(ow, _vialRimsE))
                        {
                            // aged brightness, with the bright rim steps lowered
                            _vialRims = StylePreset.PolishedRims(ow, 1.12f);
                            for (int v = 0; v < _vialRims.Length; v += 2)
                                if (_vialRims[v] > 0.5f) _vialRims[v + 1] *= 0.62f;
                            _vialRimsE = ow;
                        }
                        rims = _vialRims;
                    }
                }
                _frameOuter.Set(radius, thick + frameWidth * 2f, start, arc, 1f, sym, style.Frame, 0.5f, rims);
                _decor.Set(radius, thick, frameWidth, start, arc, style);
            }
            // grit on the frame, track, trail and fill follows the Grit setting when there is a frame
            bool grit = frame && RingHUDPlugin.Grit.Value;
            _frameOuter.Grit = grit;
            _track.Grit = grit;
            _trail.Grit = grit;
            _fill.Grit = grit;

            var trackColor = frame
                ? new Color(color.r * 0.2f, color.g * 0.2f, color.b * 0.2f, 0.92f)
                : RingHUDPlugin.TrackColor.Value;
            _track.Set(radius, thick, start, arc, 1f, sym, trackColor);

            var trailColor = pulseLow ? RingHUDPlugin.HealthTrailColor.Value : RingHUDPlugin.TrailColor.Value;
            _trail.Set(radius, thick, start, arc, trailFrac, sym, trailColor, frame ? 0.75f : 1f);

            var fillColor = color;
            // Low-health warning: below the LowHealthPulse fraction the fill pulses toward white.
            float lowPct = RingHUDPlugin.LowHealthPulse.Value;
            if (pulseLow && lowPct > 0f && frac < lowPct)
            {
                float prime = 0.5f + 0.5f * Mathf.Sin(Time.time * 8f);
                fillColor = Color.Lerp(color, Color.white, prime * 0.45f);
            }
            _fill.Set(radius, thick, start, arc, frac, sym, fillColor, shade: style.FillShade, profile: style.FillProfile);

            // Eitr-only lightning and runes, built on first use so the other rings never pay for them.
            // Placed right above the fill.
            if (Electric)
            {
                if (_fx == null)
                {
                    _runes = EitrFx.Create("Runes", _live.transform, EitrFx.Part.Runes);
                    _runes.transform.SetSiblingIndex(_fill.transform.GetSiblingIndex() + 1);
                    _fx = EitrFx.Create("Lightning", _live.transform, EitrFx.Part.Bolts);
                    _fx.transform.SetSiblingIndex(_runes.transform.GetSiblingIndex() + 1);
                    Tx.Isolate(_fx);
                }
                bool fxOn = !Bisect.EitrFxOff;
                Tx.Enabled(_fx, fxOn);
                Tx.Enabled(_runes, fxOn);
                if (fxOn)
                {
                    _runes.Set(radius, thick, start, arc, frac, sym, fillColor);
                    _fx.Set(radius, thick, start, arc, frac, sym, fillColor);
                }
            }

            Tx.Enabled(_shine, frame && style.Polished && RingHUDPlugin.Shine.Value);
            if (_shine.enabled)
                _shine.Tick(radius, thick + frameWidth * 2f, start, arc, _shineDelay, style.Aged ? 0.22f : 0.55f);

            bool drawTicks = ticks && RingHUDPlugin.ShowTicks.Value;
            bool feather = VialBronze || Frameless;
            _ticks.Feathered = feather;
            _ticks.Set(radius, thick, start, arc, sym,
                drawTicks ? max : 0f, RingHUDPlugin.TickInterval.Value,
                feather ? 0.9f : RingHUDPlugin.TickWidth.Value,
                RingHUDPlugin.TickColor.Value);
            if (feather)
            {
                // the mottle texture is laid over the fill and the trail
                var mottle = Skin.Load("ring_mottle", default)?.texture;
                if (mottle != null) mottle.wrapMode = TextureWrapMode.Repeat;
                _fill.SetTexture(mottle, 256f);
                _trail.SetTexture(mottle, 256f);
            }
            _decor.StudsOnTicks = VialBronze;
            bool gritNow = VialBronze && RingHUDPlugin.Grit.Value;
            if (_decor.Gritty != gritNow)
            {
                _decor.Gritty = gritNow;
                _decor.SetMaterialDirty(); _decor.SetVerticesDirty();
            }
            _decor.TickMax = drawTicks ? max : 0f;
            _decor.TickEvery = RingHUDPlugin.TickInterval.Value;
            _decor.TickSym = sym;

            UpdateLabel(radius, thick, start, current, max, frac, pulseLow);

            // Fade applies to the full state only, and only alpha is driven.
            float targetAlpha = 1f;
            if (fadeWhenFull && frac >= 0.999f)
            {
                _fullTimer += dt;
                if (_fullTimer >= RingHUDPlugin.FadeDelay.Value) targetAlpha = RingHUDPlugin.IdleAlpha.Value;
            }
            else _fullTimer = 0f;
            _alpha = Mathf.MoveTowards(_alpha, targetAlpha, dt * 3f);
            if (_group.alpha != _alpha) _group.alpha = _alpha;
        }

        private void UpdateLabel(float radius, float thick, float start, float current, float max, float frac, bool isHealth)
        {
            var style = RingHUDPlugin.Numbers.Value;
            if (style == NumberStyle.None) { Tx.Enabled(_label, false); return; }

            Tx.Enabled(_label, true);
            float deg = start * Mathf.Deg2Rad;
            Tx.Anchored(_label.rectTransform, new Vector2(Mathf.Cos(deg), Mathf.Sin(deg)) * radius);

            string str = NumberText.Get(ref _numCache, style, current, max, frac);
            float size = RingHUDPlugin.NumberSize.Value + NumberBonus;
            _label.SetText(str, size, RingHUDPlugin.Font.Value);
            if (SoftShadow) { _label.DropAlpha = 170; _label.HaloInner = 40; _label.HaloOuter = 22; _label.Shadow = 1.5f; _label.Spread = 3f; }
            // this ring's own threshold when it has one; otherwise the low-health setting
            float low = LowBelow > 0f ? LowBelow : RingHUDPlugin.LowHealthText.Value;
            var color = TextColor ?? RingHUDPlugin.NumberColor.Value;
            if (isHealth && low > 0f && current < low) color = RingHUDPlugin.LowHealthTextColor.Value;
            else if (_lowTextColor.HasValue && low > 0f && current < low) color = _lowTextColor.Value;
            if (_label.color != color) _label.color = color;
        }
    }
}
