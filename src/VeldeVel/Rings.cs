using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// Damage trail behind a fill: it holds for a moment after a drop, then drains
    /// toward the current value.
    /// </summary>
    internal struct Trail
    {
        public float Value;
        public float Hold;
        public float Rate;
        public float Last;
        public bool Started;

        /// <summary>
        /// Values are fractions 0 to 1 of max. The first call snaps to the value, so no trail
        /// sweeps in from zero at startup.
        /// </summary>
        public void Step(float value, float dt, bool health)
        {
            if (!Started)
            {
                Started = true;
                Value = Last = value;
                return;
            }

            // Non-health path: a rise is followed at once and rearms a 0.35 s hold, then the trail
            // drains at 0.6 per second. A drop from 1.0 to 0.4 is gone about 1.35 s after the last
            // rise.
            if (!health)
            {
                if (value >= Value) { Value = value; Hold = 0.35f; }
                else if (Hold > 0f) Hold -= dt;
                else Value = Mathf.MoveTowards(Value, value, dt * 0.6f);
                Last = value;
                return;
            }

            // A rise clears hold and rate, so the next hit starts fresh.
            if (value >= Value)
            {
                Value = value;
                Hold = 0f;
                Rate = 0f;
            }
            else
            {
                // A fresh hit restarts the hold.
                if (value < Last - 0.0001f)
                {
                    Hold = VeldeVelPlugin.DamageTrailHold.Value;
                    Rate = 0f;
                }
                if (Hold > 0f) Hold -= dt;
                else
                {
                    // The rate is fixed once per hold, so the whole gap closes in DamageTrailDrain
                    // seconds: a 0.3 gap with 0.5 s drains at 0.6 per second. The 0.05 floors keep
                    // a zero setting or a tiny gap from stalling the drain.
                    if (Rate <= 0f)
                        Rate = (Value - value) / Mathf.Max(0.05f, VeldeVelPlugin.DamageTrailDrain.Value);
                    Value = Mathf.MoveTowards(Value, value, Mathf.Max(Rate, 0.05f) * dt);
                }
            }
            Last = value;
        }
    }

    /// <summary>
    /// One ring = one vital. Each ring carries a FRAME arc, a TRACK arc, a damage
    /// TRAIL behind the FILL arc, tick marks, decoration, a shine sweep and an
    /// optional number label.
    /// </summary>
    internal class Ring
    {
        private readonly GameObject _go;
        private readonly GameObject _live;          // isolated sibling that repaints often
        private readonly CanvasGroup _group;
        private readonly RingArc _frameOuter, _frameInner, _track, _trail, _fill;
        private readonly RingTicks _ticks;
        private readonly RingDecor _decor;
        private readonly RingShine _shine;
        private NumberText.Cache _numCache;
        private readonly DigitText _label;

        private Trail _trailState;

        // For "Fade when full": the seconds this ring has been full.
        private float _fullTimer;
        /// <summary>Alpha currently shown (animates toward its target).</summary>
        private float _alpha = 1f;
        private readonly float _shineDelay;

        private float[] _rims;
        private float _rimsE;
        private bool _rimsAged;
        private float[] _vialRims;
        private float _vialRimsE = -1f;
        /// <summary>This vital's own thickness scale (Health follows the ring config, Stamina/Eitr have their own).</summary>
        private float _thickScale;
        internal float ThickScale { set { _thickScale = value; } }
        private readonly Color? _lowTextColor;

        // Per-ring look.
        public bool Frameless, VialBronze;
        public float NumberBonus; public bool SoftShadow;
        public bool Electric;  public float LowBelow;
        public Color? TextColor;
        private EitrFx _fx;
        private EitrFx _runes;

        public Ring(string name, Transform parent, float shineDelay, bool rounded = true, float thickScale = 1f, Color? lowTextColor = null)
        {
            _thickScale = thickScale;
            _lowTextColor = lowTextColor;
            _shineDelay = shineDelay;
            _go = new GameObject(name, typeof(RectTransform));
            _go.transform.SetParent(parent, false);

            // Each ring owns a CanvasGroup so the whole ring fades together.
            _group = _go.AddComponent<CanvasGroup>();
            // The ring never takes clicks or blocks UI beneath it.
            _group.blocksRaycasts = false;
            _group.interactable = false;

            _frameOuter = RingArc.Create("Frame", _go.transform);
            _frameInner = RingArc.Create("FrameInner", _go.transform);
            // Frame and track are created before Live and draw beneath it. Inside Live, creation
            // order puts trail under fill, then ticks, decor, shine and the number on top.
            _track  = RingArc.Create("Track", _go.transform);

            // Everything that repaints every frame — trail, fill, ticks, decor,
            // shine, number — lives in an isolated sibling, so the static
            // frame and track above are not rebuilt whenever the fill moves.
            _live = new GameObject("Live", typeof(RectTransform));
            _live.transform.SetParent(_go.transform, false);
            RectTransform lrt = (RectTransform)_live.transform;
            lrt.anchorMin = lrt.anchorMax = new Vector2(0.5f, 0.5f);
            lrt.sizeDelta = Vector2.zero;
            Tx.Isolate(_live.transform);
            _trail  = RingArc.Create("Trail", _live.transform);
            _fill   = RingArc.Create("Fill", _live.transform);
            // The inner frame arc is left out here; it is always disabled.
            _frameOuter.Rounded = _track.Rounded =
                _trail.Rounded = _fill.Rounded = rounded;
            _ticks  = RingTicks.Create("Ticks", _live.transform);
            _decor  = RingDecor.Create("Decor", _live.transform);
            _shine  = RingShine.Create("Shine", _live.transform);
            _label  = DigitText.Create("Number", _live.transform);
        }
        public void SetActive(bool on) { if (_go.activeSelf != on) _go.SetActive(on); }

        public void Update(float radius, float current, float max, bool ticks,
                           Color color, bool fadeWhenFull, bool pulseLow, float dt)
        {
            // A max at or near zero gives 0 instead of dividing by it; the result is clamped to 0
            // to 1.
            float frac = max <= 0.0001f ? 0f : Mathf.Clamp01(current / max);

            float thickness = VeldeVelPlugin.Thickness.Value * _thickScale;
            float sweep     = VeldeVelPlugin.ArcDegrees.Value;
            if (VeldeVelPlugin.GrowWithMax.Value && VeldeVelPlugin.GrowReference.Value > 0f)
            {
                // Arc length grows with max: ArcDegrees 90, reference 100 and max 150 give 135°,
                // bounded by 20° and MaxArcDegrees.
                sweep = Mathf.Clamp(sweep * max / VeldeVelPlugin.GrowReference.Value,
                                    20f, VeldeVelPlugin.MaxArcDegrees.Value);
            }
            // The arc's anchor angle, also used as the label's angle.
            const float start = 270f;
            bool symmetric = VeldeVelPlugin.Symmetric.Value;

            // pulseLow doubles as the health flag. It picks the health trail behavior, the health
            // trail color and the health low-text rule.
            _trailState.Step(frac, dt, pulseLow);
            float displayFrac = _trailState.Value;

            // ---- frame + decoration: one preset (Bands/Polished) or none (Plain) ----
            StylePreset P = StylePreset.Get(VeldeVelPlugin.Style.Value);
            bool themed = VeldeVelPlugin.Style.Value != FrameStyle.Plain;

            // The bronze vial swaps the preset's frame colors for darker bronze tones.
            if (VialBronze && themed)
            {
                P.Frame    = new Color(0.235f, 0.188f, 0.122f);
                P.Inner    = new Color(0.071f, 0.051f, 0.031f, 0.96f);
                P.Weather  = new Color(0.070f, 0.045f, 0.020f, 1.00f);
            }
            float fw = VeldeVelPlugin.FrameWidth.Value;
            bool vialFrame = themed && !Frameless;
            Tx.Enabled(_frameOuter, vialFrame);
            // The inner frame arc stays off.
            Tx.Enabled(_frameInner, false);
            Tx.Enabled(_decor, vialFrame);

            if (vialFrame)
            {
                // Polished presets add bevel rims to the frame arc.
                float[] rims = null;
                if (P.Polished)
                {
                    // Frame width as a share of the whole frame arc: fw 3 with thickness 14 gives
                    // 3 / 20 = 0.15. Rims are rebuilt only when this share changes.
                    float f = fw / Mathf.Max(0.01f, thickness + fw * 2f);
                    if (_rims == null || !Mathf.Approximately(f, _rimsE) || _rimsAged != P.Aged)
                    { _rims = StylePreset.PolishedRims(f, P.Aged ? 1.12f : 1.60f); _rimsE = f; _rimsAged = P.Aged; }
                    rims = _rims;

                    // Vial: its own, softer rims.
                    if (VialBronze)
                    {
                        if (_vialRims == null || !Mathf.Approximately(f, _vialRimsE))
                        {
                            // Dampen the bright rim segments so the vial's corner bevel stays soft.
                            _vialRims = StylePreset.PolishedRims(f, 1.12f);
                            // Entries are read in pairs; where the first of a pair exceeds 0.5,
                            // the second is cut to 62%.
                            for (int si = 0; si < _vialRims.Length; si += 2)
                                if (_vialRims[si] > 0.5f) _vialRims[si + 1] *= 0.62f;
                            _vialRimsE = f;
                        }
                        // Use dampened bezel.
                        rims = _vialRims;
                    }
                }
                // The frame arc is thicker than the track by fw on each side, e.g. 14 + 6 = 20.
                _frameOuter.Set(radius, thickness + fw * 2f, start, sweep, 1f, symmetric, P.Frame, 0.5f, rims);

                _decor.Set(radius, thickness, fw, start, sweep, P);
            }

            // Grit roughens the frame, track, trail and fill.
            bool grit = themed && VeldeVelPlugin.Grit.Value;
            _frameOuter.Grit = grit;

            // The themed track is a dark tint of the vital's own color.
            Color trackC = themed
                ? new Color(color.r * 0.2f, color.g * 0.2f, color.b * 0.2f, 0.92f)
                : VeldeVelPlugin.TrackColor.Value;
            _track.Grit = grit; _trail.Grit = grit; _fill.Grit = grit;
            _track.Set(radius, thickness, start, sweep, 1f, symmetric, trackC, 1f);
            _trail.Set(radius, thickness, start, sweep, displayFrac, symmetric,
                       pulseLow ? VeldeVelPlugin.HealthTrailColor.Value : VeldeVelPlugin.TrailColor.Value,
                       themed ? 0.75f : 1f);

            Color fillC = color;
            float th = VeldeVelPlugin.LowHealthPulse.Value;
            // The threshold is a fraction of max, and 0 turns the pulse off. 8 rad/s is about 1.3
            // pulses per second, up to 45% white.
            if (pulseLow && th > 0f && frac < th)
            {
                // Pulse below threshold — soft fade toward white.
                float t = 0.5f + 0.5f * Mathf.Sin(Time.time * 8f);
                fillC = Color.Lerp(color, Color.white, t * 0.45f);
            }
            _fill.Set(radius, thickness, start, sweep, frac, symmetric, fillC, P.FillShade, P.FillProfile);

            // Eitr detail: a charged coil over the fill. Built on first need only.
            if (Electric)
            {
                // Built only once. Sibling indices put runes directly above the fill and bolts
                // above the runes, both below ticks, decor and number.
                if (_fx == null)
                {
                    // Runes right over the fill, lightning over the runes.
                    _runes = EitrFx.Create("Runes", _live.transform, EitrFx.Part.Runes);
                    _runes.transform.SetSiblingIndex(_fill.transform.GetSiblingIndex() + 1);
                    _fx = EitrFx.Create("Lightning", _live.transform, EitrFx.Part.Bolts);
                    _fx.transform.SetSiblingIndex(_runes.transform.GetSiblingIndex() + 1);
                    Tx.Isolate(_fx);
                }
                bool on = !Bisect.EitrFxOff;
                Tx.Enabled(_fx, on);
                Tx.Enabled(_runes, on);
                if (on)
                {
                    _runes.Set(radius, thickness, start, sweep, frac, symmetric, fillC);
                    _fx.Set(radius, thickness, start, sweep, frac, symmetric, fillC);
                }
            }

            // Shine sweeps only over themed polished frames.
            Tx.Enabled(_shine, themed && P.Polished && VeldeVelPlugin.Shine.Value);
            if (_shine.enabled)
                _shine.Tick(radius, thickness + fw * 2f, start, sweep, _shineDelay, P.Aged ? 0.22f : 0.55f);

            // Frameless and vial rings get soft, feathered ticks.
            bool peened = ticks && VeldeVelPlugin.ShowTicks.Value;
            bool feathered = VialBronze || Frameless;
            _ticks.Feathered = feathered;
            // max serves as the tick range; it is 0 when ticks are off for this ring or globally.
            _ticks.Set(radius, thickness, start, sweep, symmetric,
                       peened ? max : 0f, VeldeVelPlugin.TickInterval.Value, feathered ? 0.9f : VeldeVelPlugin.TickWidth.Value, VeldeVelPlugin.TickColor.Value);
            if (feathered)
            {
                // Tiled mottle so the fill runs chipped and powdery rather than polished.
                Texture2D mottle = Skin.Load("ring_mottle")?.texture;
                // The repeat mode is set once; later frames find it already set.
                if (mottle != null && mottle.wrapMode != TextureWrapMode.Repeat)
                    mottle.wrapMode = TextureWrapMode.Repeat;
                _fill.SetTexture(mottle, 256f);
                _trail.SetTexture(mottle, 256f);
            }

            // The vial shows studs on its ticks.
            _decor.StudsOnTicks = VialBronze;
            // The vial decor takes grit too.
            bool gritDecor = VialBronze && VeldeVelPlugin.Grit.Value;
            // Material and vertices are marked dirty only when the flag flips, not every frame.
            if (_decor.Gritty != gritDecor)
            { _decor.Gritty = gritDecor; _decor.SetMaterialDirty(); _decor.SetVerticesDirty(); }

            // Decor ticks follow the same spacing as the tick marks.
            _decor.TickMax = peened ? max : 0f;
            _decor.TickEvery = VeldeVelPlugin.TickInterval.Value;
            _decor.TickSym = symmetric;

            UpdateLabel(radius, start, current, max, frac, pulseLow);

            // Fade-when-full: fade to the idle alpha once a vital has been full for
            // the configured delay, so a set of bars full all day reads quieter.
            float targetAlpha = 1f;
            // 0.999 counts as full so float error cannot hold the timer at zero. Any drop below it
            // restarts the delay.
            if (fadeWhenFull && frac >= 0.999f)
            {
                _fullTimer += dt;
                if (_fullTimer >= VeldeVelPlugin.FadeDelay.Value)
                    targetAlpha = VeldeVelPlugin.IdleAlpha.Value;
            }
            else _fullTimer = 0f;
            // Alpha moves 3 units per second, so going from 1 to an idle alpha of 0.4 takes 0.2 s.
            _alpha = Mathf.MoveTowards(_alpha, targetAlpha, dt * 3f);
            if (_group.alpha != _alpha) _group.alpha = _alpha;
        }

        private void UpdateLabel(float radius, float center, float current, float max, float frac, bool isHealth)
        {
            NumberStyle style = VeldeVelPlugin.Numbers.Value;
            if (style == NumberStyle.Off) { Tx.Enabled(_label, false); return; }
            Tx.Enabled(_label, true);
            float rad = center * Mathf.Deg2Rad;
            // The angle is in degrees; at 270 the offset is (0, -radius), straight below center.
            Tx.Anchored(_label.rectTransform,
                new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * radius);

            string s = NumberText.Get(ref _numCache, style, current, max, frac);

            // Larger readout so the number is legible without squinting; each ring adds
            // its own bonus on top of the shared NumberSize (Health +0, Stamina +5, Eitr +1).
            float size = VeldeVelPlugin.NumberSize.Value + NumberBonus;
            _label.SetText(s, size, VeldeVelPlugin.Font.Value);

            // Soft drop shadow and halo.
            if (SoftShadow) { _label.DropAlpha = 170; _label.HaloInner = 40; _label.HaloOuter = 22; _label.Shadow = 1.5f; _label.Spread = 3f; }
            // A positive LowBelow overrides the shared threshold, and stagger's -1 falls back to
            // it. Thresholds compare the raw value, not the fraction.
            float lowAt = LowBelow > 0f ? LowBelow : VeldeVelPlugin.LowHealthText.Value;
            Color want = TextColor ?? VeldeVelPlugin.NumberColor.Value;
            // Health takes the shared low color, and other rings use their own. A ring with
            // neither keeps its normal color below the threshold.
            if (isHealth && lowAt > 0f && current < lowAt)
                want = VeldeVelPlugin.LowHealthTextColor.Value;
            else if (_lowTextColor != null && lowAt > 0f && current < lowAt)
                want = _lowTextColor.Value;
            if (_label.color != want) _label.color = want;
        }
    }
}
