/*
 * Defines the style presets that colour the HUD's frames and fills, and hooks the game's Hud.
 * After Awake it builds the mod's controller, and after each Update it runs the layout stages in a
 * fixed order, followed by the build-menu, build-panel and piece-health-bar ticks. Each hook
 * catches its own exceptions, so a failing stage logs a warning instead of breaking the game's
 * HUD.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // Appearance presets: frame, inner and accent colours, cap shape and frame decoration per style.
    internal struct StylePreset
    {
        public Color Frame, Inner, Accent;
        public CapShape Cap;
        public bool Rope;
        public float FillShade;
        public bool Studs, Polished, Aged;

        /// <summary>
        /// Ten numbers read in alternating slots: the even slots climb from 0 to 1, and the odd
        /// slots hold the value at each of those points, rising past 1 at 0.72.
        /// </summary>
        private static readonly float[] GlossyFill = new float[]
        {
            0f, 0.50f, 0.45f, 0.88f,
            0.72f, 1.08f, 0.86f, 1f,
            1f, 0.76f,
        };

        // The highlight stops stand this far in from the outside and inside edge,
        // so the two rims have the same width.
        public static float[] PolishedRims(float e, float gloss = 1.6f)
        {
            // Clamping below 0.5 keeps the stops in order, since 1 - e stays above e; for example,
            // e = 0.1 puts the stops at 0.04, 0.07, 0.1, 0.9, 0.93 and 0.96.
            e = Mathf.Clamp(e, 0.02f, 0.45f);
            return new float[]
            {
                0f, 0.40f, e * 0.4f, gloss,
                e * 0.7f, 1f, e, 0.6f,
                1f - e, 0.6f, 1f - e * 0.7f, 1f,
                1f - e * 0.4f, gloss, 1f, 0.42f,
            };
        }

        public static StylePreset Get(FrameStyle s)
        {
            // Any style without its own case gets the default look, with studs, polish, ageing and
            // GlossyFill.
            switch (s)
            {
                case FrameStyle.Iron:
                    return new StylePreset { Frame = new Color(0.36f, 0.36f, 0.38f), Inner = new Color(0.06f, 0.06f, 0.07f, 0.95f), Accent = new Color(0.78f, 0.78f, 0.80f), Cap = CapShape.Boss, FillShade = 0.55f };
                case FrameStyle.Gold:
                    return new StylePreset { Frame = new Color(0.86f, 0.66f, 0.24f), Inner = new Color(0.22f, 0.13f, 0.05f, 0.95f), Accent = new Color(1f, 0.88f, 0.55f), Cap = CapShape.Axe, Rope = true, FillShade = 0.62f };
                case FrameStyle.Bone:
                    return new StylePreset { Frame = new Color(0.86f, 0.82f, 0.70f), Inner = new Color(0.24f, 0.20f, 0.16f, 0.95f), Accent = new Color(0.95f, 0.92f, 0.82f), Cap = CapShape.Rune, FillShade = 0.65f };
                case FrameStyle.Plain:
                    // Plain leaves Frame, Inner and Accent at their default of all components
                    // zero, so they are fully transparent.
                    return new StylePreset { Cap = CapShape.None, FillShade = 1f };
                default:
                    return new StylePreset { Frame = new Color(0.33f, 0.27f, 0.18f), Inner = new Color(0.055f, 0.043f, 0.031f, 0.96f), Accent = new Color(0.55f, 0.48f, 0.38f), Cap = CapShape.Diamond, FillShade = 0.62f, Studs = true, Polished = true, Aged = true, FillProfile = GlossyFill };
            }
        }

        /// <summary>
        /// Get never sets Weather, and FillProfile is set only in the default case, so it stays
        /// null for every other preset.
        /// </summary>
        public Color Weather;
        public float[] FillProfile;
    }

    [HarmonyPatch(typeof(Hud), "Awake")]
    internal static class Hud_Awake_Patch
    {
        private static void Postfix()
        {
            // If creation throws, the warning carries the full exception and the mod's HUD is not
            // built for this Hud.
            try { MiberiaController.Create(); }
            catch (Exception e) { Quiet.Warn("VeldeVel HUD could not be made: " + e); }
        }
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class Hud_Update_Patch
    {
        private static bool _errLogged;
        /// <summary>
        /// One flag per index passed to Once, so each tick reports only its first failure.
        /// </summary>
        private static readonly bool[] _once = new bool[4];

        private static void Once(int i, string what, Exception e)
        {
            if (_once[i]) return;
            _once[i] = true;
            VeldeVelPlugin.Log.LogWarning(what + ": " + e);
        }

        private static void Postfix(Hud __instance)
        {
            // Failures in Run are logged once per run; later frames still call it, and the ticks
            // below run in their own try blocks either way.
            try { Run(__instance); } catch (Exception e)
            {
                if (!_errLogged) { _errLogged = true; VeldeVelPlugin.Log.LogWarning("VeldeVel HUD update: " + e); }
            }
            try { BuildBars.Tick(__instance); } catch (Exception e) { Once(0, "Build menu", e); }
            try { BuildInfo.Tick(__instance); } catch (Exception e) { Once(1, "Build panel", e); }
            try { PieceBar.Tick(__instance); } catch (Exception e) { Once(3, "Piece health bar", e); }
        }

        private static void Run(Hud __instance)
        {
            // Per-stage timing only while something is actually being measured.
            bool timing = VeldeVelPlugin.DebugTiming.Value || Bisect.On || FirstOpen.Active;
            if (timing) Perf.Begin();
            VanillaHider.Apply(__instance, VeldeVelPlugin.HideVanillaBars.Value && !Bisect.VanillaShown);
            if (timing) Perf.End(Perf.Vanilla);
            FoodLayout.Apply(__instance);
            if (timing) Perf.End(Perf.Food);
            // With chips off, the chip HUD is hidden, the status icons go through StatusLayout
            // instead, and the adrenaline ring flag is cleared.
            if (VeldeVelPlugin.StatusChipsOn.Value && !Bisect.ChipsOff)
            {
                StatusChips.Apply(__instance);
            }
            else
            {
                StatusChips.Hide();
                StatusLayout.Apply(__instance);
                MiberiaController.AdrenalineRingShown = false;
            }
            CornerIconMover.Apply(__instance);
            // CornerDump runs only when LogHudTree is set, and its time is counted in the Status
            // stage.
            if (VeldeVelPlugin.LogHudTree.Value) CornerDump.Tick(__instance);
            if (timing) Perf.End(Perf.Status);
            MinimapMover.Apply();
            if (timing) Perf.End(Perf.Minimap);
            HotbarScaler.Apply();
            if (timing) Perf.End(Perf.Hotbar);
        }
    }
}
