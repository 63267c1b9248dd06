using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// Single top-layer HUD root. Holds the rings (Health, Stamina, Eitr) and the
    /// optional stagger ring, and drives the other HUD features every frame.
    ///
    /// The Canvas is at sorting order 5, so all children sit on top of the game HUD.
    /// </summary>
    internal class MiberiaController : MonoBehaviour
    {
        private static MiberiaController _instance;
        private Canvas _canvas;
private RectTransform _root;
        internal RectTransform Root { get { return _root; } }

        internal static MiberiaController Instance;

        internal static bool AdrenalineRingShown;

        // Private HUD fields, read without a hard dependency on their presence.
        private static readonly AccessTools.FieldRef<Hud, bool> UserHiddenRef = TryRef<bool>("m_userHidden");
        private static readonly AccessTools.FieldRef<Hud, GameObject> RootObjectRef = TryRef<GameObject>("m_rootObject");

        private Ring _health, _stamina, _eitr, _adren;
        private HealthBar _healthBar;

        // Stagger ring state and the game's stagger widgets it hides.
        private static float _stagShown;
        private static FieldInfo _stagField, _stagProg;
        private static Component _stagC1, _stagC2;
        private static CanvasGroup _stagG1, _stagG2;
        private static bool _stagHiding;

        /// <summary>
        /// Yields null when the field is absent or cannot be bound, so every caller must null-check
        /// the reference before invoking it.
        /// </summary>
        private static AccessTools.FieldRef<Hud, T> TryRef<T>(string name)
        {
            try { return AccessTools.Field(typeof(Hud), name) == null ? null : AccessTools.FieldRefAccess<Hud, T>(name); }
            catch { return null; }
        }

        /// <summary>
        /// Either signal alone counts as hidden. A reference that failed to bind just drops its own
        /// check rather than hiding the rings.
        /// </summary>
        private static bool HudHidden(Hud hud)
        {
            if (UserHiddenRef != null && UserHiddenRef(hud)) return true;
            if (RootObjectRef != null) { GameObject r = RootObjectRef(hud); if (r != null && !r.activeInHierarchy) return true; }
            return false;
        }

        /// <summary>True while the game HUD is absent or toggled away. Public surface
        /// for other features that position themselves over the game bars.</summary>
        internal static bool HudHiddenNow()
        {
            return Hud.instance == null || HudHidden(Hud.instance);
        }
        // Which feature paths have already reported once (SafePatch-style silence).
        private static readonly bool[] _errLogged = new bool[8];
        private static bool _beltKeyErr, _iconErr, _unlockErr, _altErr, _shipErr;

        /// <summary>
        /// Each slot logs only its first failure for the session. Slots must stay below 8, the
        /// array length; 0 to 6 are used below.
        /// </summary>
        private static void Fail(int slot, string what, Exception e)
        {
            if (_errLogged[slot]) return;
            _errLogged[slot] = true;
            VeldeVelPlugin.Log.LogWarning("VeldeVel " + what + ": " + e);
        }

        /// <summary>
        /// Repeated calls do nothing while an instance lives, and DontDestroyOnLoad keeps the
        /// object across scene loads.
        /// </summary>
        public static void Create()
        {
            if (_instance != null) return;
            GameObject go = new GameObject("VeldeVel");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<MiberiaController>();
        }

        private void Awake()
        {
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 5; // above the game HUD

            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // With height matched, scale is screen height / 1080, so a 2160-pixel-tall screen
            // draws at 2x whatever its width.
            scaler.matchWidthOrHeight = 1f; // fit height

            GameObject rootGo = new GameObject("Rings", typeof(RectTransform));
            rootGo.transform.SetParent(transform, false);
            _root = (RectTransform)rootGo.transform;
            Instance = this;

            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.sizeDelta = Vector2.zero; // sized by children

            // Stagger ring. While shown it sits between stamina and eitr.
            _adren = new Ring("Stagger", _root, shineDelay: 0.18f, thickScale: 0.9f, lowTextColor: new Color(1f, 0.75f, 0.35f, 1f))
            { Frameless = true, NumberBonus = 1f, LowBelow = -1f, TextColor = new Color(0.85f, 0.85f, 0.85f, 1f) };

            // Eitr's label switches to the low color below 25 eitr, an absolute amount rather than
            // 25 percent.
            _eitr = new Ring("Eitr", _root, shineDelay: 0.24f, thickScale: 0.9f, lowTextColor: VeldeVelPlugin.LowHealthTextColor.Value)
            { Frameless = true, NumberBonus = 1f, Electric = true, LowBelow = 25f, TextColor = new Color(0.78f, 0.52f, 1f, 1f) };

            // This thickness is only the starting value; UpdateRings reapplies the setting every
            // frame so changes show live.
            _stamina = new Ring("Stamina", _root, shineDelay: 0.12f, rounded: false, thickScale: VeldeVelPlugin.StaminaThickness.Value, lowTextColor: VeldeVelPlugin.LowHealthTextColor.Value)
            { VialBronze = true, NumberBonus = 5f, SoftShadow = true, TextColor = new Color(1f, 0.81f, 0.29f, 1f) };

            // Health is created last, so it is the last sibling and draws over the other rings.
            _health = new Ring("Health", _root, shineDelay: 0f);
            _healthBar = new HealthBar(transform);
        }

        private void OnApplicationFocus(bool focus)
        {
            try
            {
                PotionBelt.FocusChanged(focus);
                if (!focus) { FoodRadial.FocusLost(); ItemRadial.FocusLost(); }
            }
            catch (Exception e) { Quiet.Warn("Focus change: " + e.Message); }
        }

        /// <summary>
        /// LateUpdate runs after every Update, so game values read here are final for the frame.
        /// Each feature has its own try, so one failing feature cannot stop the ones after it.
        /// </summary>
        private void LateUpdate()
        {
            Bisect.CheckHotkey();
            try { HotbarScaler.LateTint(); } catch (Exception e) { Fail(6, "hotbar tint", e); }

            // Skins can be rebuilt without restarting the game.
            if (VeldeVelPlugin.SkinReloadKey.Value != KeyCode.None
                && Bisect.KeyDown(VeldeVelPlugin.SkinReloadKey.Value))
                Skin.Reload();

            if (Bisect.On)
            {
                Player localPlayer = Player.m_localPlayer;
                Bisect.Tick(localPlayer != null
                    && !localPlayer.IsDead()
                    && Hud.instance != null
                    && !HudHidden(Hud.instance));
            }

            try { FirstOpen.Tick(); } catch (Exception e) { Quiet.Warn("First open timing: " + e.Message); }

            // The optional timing overlay and the F8 diagnostic both switch on the
            // stage-by-stage measurement, so the numbers stay current either way.
            bool measuring = VeldeVelPlugin.DebugTiming.Value || Bisect.On || FirstOpen.Active;
            // Stage numbers passed to Perf.End run 5 to 15 in call order; keep that sequence when
            // inserting a feature.
            if (measuring) Perf.Begin();
            try
            {
                if (Bisect.KeyHintsOff) KeyHintHider.Restore();
                else ApplyKeyHints();
            }
            catch (Exception e) { Fail(0, "key hints", e); }

            if (measuring) Perf.End(5);
            try
            {
                // Disabling the canvas here also pauses the tooltip step further down, which
                // checks the canvas.
                if (Bisect.RingsOff) Tx.Enabled(_canvas, false);
                else UpdateRings();
            }
            catch (Exception e) { Fail(1, "rings", e); }

            if (measuring) Perf.End(6);
            if (measuring) Perf.Begin();
            try { Equipment.Tick(); } catch (Exception e) { Fail(2, "equipment", e); }

            if (measuring) Perf.End(7);
            // Ship bars keep their own once-only flag and log only the message, not the full
            // exception.
            try { ShipBars.Tick(); } catch (Exception e) { if (!_shipErr) { _shipErr = true; VeldeVelPlugin.Log.LogWarning("Ship bars: " + e.Message); } }

            if (measuring) Perf.End(8);
            try { InventoryLayout.Apply(); } catch (Exception e) { Fail(3, "inventory", e); }

            if (measuring) Perf.End(9);
            try { BackpackExtras.Tick(); } catch (Exception e) { Fail(4, "backpack", e); }

            if (measuring) Perf.End(10);
            try
            {
                // Must stay after the rings step, which set the canvas flag this frame from player
                // and HUD state, so tooltips pause while dead or with the HUD hidden.
                if (_canvas.enabled)
                {
                    long t = Sub.Start(); HoverTips.Tick(transform); Sub.Stop("tips.hover", t);
                    t = Sub.Start(); ItemRadial.Tick(transform); Sub.Stop("tips.itemRing", t);
                }
                else HoverTips.Hide();
            }
            catch (Exception e) { Fail(5, "tooltips", e); }

            if (measuring) Perf.End(11);
            try { FoodRadial.Tick(transform); }
            catch (Exception e) { FoodRadial.Fail(e); }

            if (measuring) Perf.End(12);
            try { Transmog.Tick(); } catch (Exception e) { Quiet.Warn("Appearance: " + e.Message); }

            if (measuring) Perf.End(13);
            try { PartyPanel.Tick(); } catch (Exception e) { Quiet.Warn("Party panel: " + e.Message); }

            if (measuring) Perf.End(14);
            try { PotionBelt.KeyTick(); } catch (Exception e) { if (!_beltKeyErr) { _beltKeyErr = true; VeldeVelPlugin.Log.LogWarning("Potion belt keys: " + e.Message); } }

            if (measuring) Perf.End(15);
            try { HoverIcon.Tick(); } catch (Exception e) { if (!_iconErr) { _iconErr = true; VeldeVelPlugin.Log.LogWarning("Look-at picture: " + e.Message); } }

            try { AltHint.Tick(); } catch (Exception e) { if (!_altErr) { _altErr = true; VeldeVelPlugin.Log.LogWarning("Alt hint: " + e.Message); } }

            try { UnlockCorner.Tick(); } catch (Exception e) { if (!_unlockErr) { _unlockErr = true; VeldeVelPlugin.Log.LogWarning("Unlock pop-ups: " + e.Message); } }

            try { Warmup.Tick(); } catch (Exception e) { Quiet.Warn("Warm-up: " + e.Message); }

            if (VeldeVelPlugin.DebugTiming.Value || Bisect.On) Perf.Frame();
        }

        private void UpdateRings()
        {
            Player p = Player.m_localPlayer;
            Hud hud = Hud.instance;
            bool wantVisible = p != null
                               && hud != null
                               && !p.IsDead()
                               && !HudHidden(hud);

            // Hide whenever there is nothing to show: no player, dead, or the
            // game HUD is in its toggled-off view.
            // Gating on the whole HUD (not just the health widget) keeps the rings
            // in step with the rest of the vanilla HUD.
            Tx.Enabled(_canvas, wantVisible);
            if (!wantVisible) return;

            // The offset moves the whole ring group from screen center, in reference-resolution
            // units.
            Tx.Anchored(_root, new Vector2(VeldeVelPlugin.OffsetX.Value, VeldeVelPlugin.OffsetY.Value));

            float radius    = VeldeVelPlugin.Radius.Value;
            // Rings sit one step apart. With Thickness 14 and Gap 4 the step is 18: health at
            // Radius, stamina at +18, stagger or eitr at +36, eitr at +54 while stagger shows.
            float ringStep  = VeldeVelPlugin.Thickness.Value + VeldeVelPlugin.Gap.Value;
            float dt        = Time.deltaTime;

            // ---- HEALTH (innermost) ----
            float maxHp = p.GetMaxHealth();
            bool barMode = VeldeVelPlugin.HealthMode.Value != HealthDisplay.Ring;
            _health.SetActive(!barMode);
            _healthBar.SetActive(barMode);
            if (barMode)
            {
                _healthBar.Update(p.GetHealth(), maxHp, dt);
            }
            else
            {
                _health.Update(
                    radius: radius,
                    current: p.GetHealth(),
                    max: maxHp,
                    ticks: true,
                    color: VeldeVelPlugin.HealthColor.Value,
                    fadeWhenFull: VeldeVelPlugin.FadeHealthWhenFull.Value,
                    pulseLow: true,
                    dt: dt);
            }

            // In bar mode the health ring's slot is free, so the other rings move
            // in by one step.
            if (barMode)
            {
                // Pulling the radius in one step puts stamina exactly where health would be:
                // radius 100, step 18 gives stamina at 100.
                radius -= ringStep;
            }

            // ---- STAMINA ----
            float maxSt = p.GetMaxStamina();
            _stamina.ThickScale = VeldeVelPlugin.StaminaThickness.Value;
            _stamina.Update(
                radius: radius + ringStep,
                current: p.GetStamina(),
                max: maxSt,
                ticks: true,
                color: VeldeVelPlugin.StaminaColor.Value,
                fadeWhenFull: VeldeVelPlugin.FadeStaminaWhenFull.Value,
                pulseLow: false,
                dt: dt);

            // ---- STAGGER (the player's own stagger meter) ----
            float stagg = 0f;
            // If the call throws, stagger reads as 0 and the ring eases out instead of breaking
            // the frame.
            try { stagg = Mathf.Clamp01(p.GetStaggerPercentage()); } catch { }
            // _stagShown is static, so it persists across controller instances.
            if (stagg > _stagShown) _stagShown = stagg; // jump up on a hit
            else _stagShown = Mathf.MoveTowards(_stagShown, stagg, dt * 1.5f); // ease down
            // The 0.01 cutoff removes the ring once the eased value is nearly empty, rather than
            // waiting for an exact zero.
            bool staggerReal = VeldeVelPlugin.StaggerRing.Value && _stagShown > 0.01f;
            _adren.SetActive(staggerReal);
            if (staggerReal)
            {
                Color gray = new Color(0.62f, 0.62f, 0.64f, 1f);
                Color warn = new Color(1f, 0.62f, 0.20f, 1f);
                Color full = new Color(0.95f, 0.18f, 0.12f, 1f);
                // Three bands that join without a jump. At 0.5 both lower bands give 30% of the
                // way to warn, and at 0.8 the middle band reaches warn, where the top band starts.
                // Example: 0.65 gives 0.30 + 0.15 / 0.3 * 0.7 = 0.65 of the way to warn.
                Color col = _stagShown < 0.5f ? Color.Lerp(gray, warn, _stagShown * 0.6f)
                          : _stagShown < 0.8f ? Color.Lerp(gray, warn, 0.30f + (_stagShown - 0.5f) / 0.3f * 0.7f)
                          : Color.Lerp(warn, full, (_stagShown - 0.8f) / 0.2f);
                if (_stagShown >= 0.8f) // stagger-ready throb
                    col = Color.Lerp(col, Color.white, (0.5f + 0.5f * Mathf.Sin(Time.time * 14f)) * 0.25f);
                // Fed as 0 to 100, so the number and the low-text threshold read as percent.
                _adren.Update(radius: radius + ringStep * 2f, current: _stagShown * 100f, max: 100f, ticks: false, color: col, fadeWhenFull: false, pulseLow: false, dt: dt);
            }

            // ---- EITR (moves out one step while the stagger ring is shown) ----
            float positionCorrection = staggerReal ? 3f : 2f;
            // Called every frame, even with the setting off, so the game's widgets get restored
            // once after switching it off. Errors are swallowed so eitr still updates.
            try { HideGameStagger(VeldeVelPlugin.StaggerRing.Value); } catch { }
            float maxEitr = p.GetMaxEitr();
            // A character without eitr has a max near 0, which hides the ring.
            bool eitrReal = VeldeVelPlugin.ShowEitr.Value && maxEitr > 0.01f;
            _eitr.SetActive(eitrReal);
            if (eitrReal)
            {
                // Eitr shares the stamina fade setting.
                _eitr.Update(
                    radius: radius + ringStep * positionCorrection,
                    current: p.GetEitr(),
                    max: maxEitr,
                    ticks: VeldeVelPlugin.TicksOnEitr.Value,
                    color: VeldeVelPlugin.EitrColor.Value,
                    fadeWhenFull: VeldeVelPlugin.FadeStaminaWhenFull.Value,
                    pulseLow: false,
                    dt: dt);
            }
        }

        // The game's stagger bar and progress indicator are redundant with the
        // stagger ring, so they are hidden while it is on.
        private static void HideGameStagger(bool hide)
        {
            // Once a restore pass has set _stagHiding false, this returns at once, so the off
            // state costs nothing per frame.
            if (!hide && !_stagHiding) return;
            Hud h = Hud.instance;
            if (h == null) return;
            // Lookups are cached; a field missing from Hud stays null and is looked up again on
            // the next call.
            if (_stagField == null) _stagField = AccessTools.Field(typeof(Hud), "m_staggerAnimator");
            if (_stagProg == null)  _stagProg  = AccessTools.Field(typeof(Hud), "m_staggerProgress");
            Component bar  = _stagField == null ? null : _stagField.GetValue(h) as Component;
            Component prog = _stagProg  == null ? null : _stagProg.GetValue(h)  as Component;
            HideOne(bar,  ref _stagC1, ref _stagG1, hide, h);
            HideOne(prog, ref _stagC2, ref _stagG2, hide, h);
            _stagHiding = hide;
        }

        private static void HideOne(Component c, ref Component was, ref CanvasGroup g, bool hide, Hud hud)
        {
            if (c == null) return;
            // Never touch the HUD root itself, or the whole HUD would fade.
            if (hud.m_rootObject != null && c.gameObject == hud.m_rootObject) return;
            // The group is looked up or added only when the widget instance changes or the cached
            // group is gone.
            if (c != was || g == null)
            {
                was = c;
                // Look up (or add) the group once per change of component, not per frame.
                g = c.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>();
            }
            float a = hide ? 0f : 1f;
            if (g.alpha != a) g.alpha = a;
            // Showing the widget again also puts its scale back to one.
            if (!hide && c.transform.localScale != Vector3.one) c.transform.localScale = Vector3.one;
        }

        private void ApplyKeyHints()
        {
            KeyHintHider.Apply();
        }

        private void OnDestroy()
        {
            // Destroying a second copy leaves the live instance's reference in place.
            if (_instance == this)
                _instance = null;
        }
    }
}
