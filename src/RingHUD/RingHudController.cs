/*
 * A single overlay canvas, kept across scene loads, drives the ring HUD every frame. Create makes
 * the one GameObject. Awake builds the canvas, the ring root, the three rings and the health bar.
 * LateUpdate then runs a fixed order of steps: hotkeys, the FPS-test clock, the key hints, the
 * rings, and then the inventory and tooltip helpers. While a test or DebugTiming is on, Perf
 * records the time after the key hints in slot 5 and the time after the rings in slot 6.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RingHUD
{
    // Ticks every frame, including the main menu (where Player.m_localPlayer is null and the rings hide).
    internal class RingHudController : MonoBehaviour
    {
        private static RingHudController _instance;

        public static void Create()
        {
            // Repeated calls keep a single controller. OnDestroy clears _instance, so a later
            // Create can build a new one.
            if (_instance != null) return;
            var go = new GameObject("VeldeVel");
            // Keeping the object across scene changes lets the same canvas serve the main menu and
            // the world.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<RingHudController>();
        }

        private Canvas _canvas;
        private RectTransform _root;

        /// <summary>
        /// Non-null once Awake() has run.
        /// </summary>
        internal static RingHudController Instance;

        private Ring _health;
        private Ring _stamina;
        private Ring _eitr;
        private HealthBar _healthBar;

        /// <summary>
        /// All three rings are children of this rect rather than of the Canvas, so the whole group is
        /// moved by the offset settings in one place.
        /// </summary>
        internal RectTransform Root => _root;

        private void Awake()
        {
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 5;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 1 scales by screen height only. At 1440 pixels tall the scale factor is
            // 1440/1080 = 1.33, whatever the width.
            scaler.matchWidthOrHeight = 1f;

            var rootGo = new GameObject("Rings", typeof(RectTransform));
            rootGo.transform.SetParent(transform, false);
            _root = (RectTransform)rootGo.transform;
            // Root and Instance are usable only from this point on.
            Instance = this;
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.sizeDelta = Vector2.zero;

            // The rings are created in this order, eitr then stamina then health, so later ones
            // are drawn on top of earlier ones under the shared root.
            _eitr = new Ring("Eitr", _root, shineDelay: 0.24f, thickScale: 0.9f, lowTextColor: RingHUDPlugin.LowHealthTextColor.Value) { Frameless = true,
                NumberBonus = 1f, Electric = true, LowBelow = 25f, TextColor = new Color(0.78f, 0.52f, 1f, 1f) };
            _stamina = new Ring("Stamina", _root, shineDelay: 0.12f, rounded: false, thickScale: RingHUDPlugin.StaminaThickness.Value, lowTextColor: RingHUDPlugin.LowHealthTextColor.Value) { VialBronze = true, NumberBonus = 5f, SoftShadow = true, TextColor = new Color(1f, 0.81f, 0.29f, 1f) };
            _health = new Ring("Health", _root, shineDelay: 0f);
            _healthBar = new HealthBar(transform);
        }

        private void LateUpdate()
        {
            Bisect.CheckHotkey();
            HotbarScaler.LateTint();

            if (RingHUDPlugin.SkinReloadKey.Value != KeyCode.None && Bisect.KeyDown(RingHUDPlugin.SkinReloadKey.Value))
                Skin.Reload();

            var fpsPlayer = Player.m_localPlayer;
            // Tick is passed false when there is no live player or the HUD is hidden, so test
            // slots only advance during normal play.
            Bisect.Tick(fpsPlayer != null && !fpsPlayer.IsDead() && Hud.instance != null && !HudHidden(Hud.instance));

            bool timed = RingHUDPlugin.DebugTiming.Value || Bisect.On;
            if (timed) Perf.Begin();
            // During the key-hints off slot, Restore puts the game's hints back and Apply is
            // skipped for that frame.
            if (Bisect.KeyHintsOff) KeyHintHider.Restore(); else LateUpdate2();
            if (timed) Perf.End(5);   // time after the key hints
            // Disabling the canvas here also makes the check below hide the hover tips and skip
            // the radial menu.
            if (Bisect.RingsOff) Tx.Enabled(_canvas, false); else LateUpdate3();
            if (timed) Perf.End(6);   // time after the rings
            Equipment.Tick();
            InventoryLayout.Apply();
            BackpackExtras.Tick();
            if (_canvas.enabled) { HoverTips.Tick(transform); ItemRadial.Tick(transform); } else HoverTips.Hide();
            if (timed) Perf.Frame();
        }

        private void LateUpdate3()
        {
            var player = Player.m_localPlayer;
            var hud = Hud.instance;
            bool show = player != null && hud != null && !player.IsDead() && !HudHidden(hud);
            Tx.Enabled(_canvas, show);
            if (!show) return;

            // Geometry comes from the config.
            _root.anchoredPosition = new Vector2(RingHUDPlugin.OffsetX.Value, RingHUDPlugin.OffsetY.Value);

            float thickness = RingHUDPlugin.Thickness.Value;
            float radius = RingHUDPlugin.Radius.Value;
            // Each ring sits one spacing further out. With thickness 10, gap 4 and radius 100,
            // spacing is 14, so health is drawn at 100, stamina at 114 and eitr at 128. In bar
            // mode, stamina moves to 100 and eitr to 114.
            float spacing = thickness + RingHUDPlugin.Gap.Value;
            float dt = Time.deltaTime;

            float maxHp = player.GetMaxHealth();
            bool ringHealth = RingHUDPlugin.HealthMode.Value == HealthDisplay.Ring;
            _health.SetActive(ringHealth);
            _healthBar.SetActive(!ringHealth);
            if (!ringHealth) _healthBar.Update(player.GetHealth(), maxHp, dt);
            else _health.Update(radius, player.GetHealth(), maxHp, ticks: true, RingHUDPlugin.HealthColor.Value, RingHUDPlugin.FadeHealthWhenFull.Value, pulseLow: true, dt);
            // With health shown as a bar, the stamina ring moves in to the innermost place.
            if (!ringHealth) radius -= spacing;

            float maxStamina = player.GetMaxStamina();
            _stamina.Update(radius + spacing, player.GetStamina(), maxStamina,
                ticks: true, RingHUDPlugin.StaminaColor.Value, RingHUDPlugin.FadeStaminaWhenFull.Value, pulseLow: false, dt);

            // Only show the eitr ring once the character has any eitr.
            float maxEitr = player.GetMaxEitr();
            bool eitrShown = RingHUDPlugin.ShowEitr.Value && maxEitr > 0.01f;
            _eitr.SetActive(eitrShown);
            if (eitrShown)
                _eitr.Update(radius + spacing * 2f, player.GetEitr(), maxEitr,
                    ticks: RingHUDPlugin.TicksOnEitr.Value, RingHUDPlugin.EitrColor.Value, RingHUDPlugin.FadeStaminaWhenFull.Value, pulseLow: false, dt);
        }

        /// <summary>
        /// Both fields are looked up once. If either is missing it stays null and its check is
        /// skipped.
        /// </summary>
        static readonly FieldInfo UserHiddenField = AccessTools.Field(typeof(Hud), "m_userHidden");
        static readonly FieldInfo RootObjectField = AccessTools.Field(typeof(Hud), "m_rootObject");

        static bool HudHidden(Hud hud)
        {
            // The HUD counts as hidden when the user has hidden it or when its root object is
            // inactive in the hierarchy.
            if (UserHiddenField != null && UserHiddenField.GetValue(hud) is bool userHidden && userHidden) return true;
            if (RootObjectField != null && RootObjectField.GetValue(hud) is GameObject root && !root.activeInHierarchy) return true;
            return false;
        }

        private void LateUpdate2()
        {
            KeyHintHider.Apply();
        }

        void OnDestroy()
        {
            // The static reference is cleared only if it points at this instance.
            if (_instance == this) _instance = null;
        }
    }
}
