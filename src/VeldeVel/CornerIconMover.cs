/*
 * Finds the HUD's health panel, binds the icons named in a comma-separated setting to matches
 * beneath it, and on each call either hides them or lines them up at a point measured from the
 * screen's top-right corner. Apply keeps the panel, the parsed icon list and the root canvas in
 * static fields, so it is meant to run repeatedly. A missing panel just makes the call return and
 * try again next time. Icons are rebound only when the setting string changes or the panel has to
 * be found again.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VeldeVel
{
    /// Moves or hides the configured icons that sit under the health panel.
    /// Only the icons are moved, the panel and its bars stay put.
    internal static class CornerIconMover
    {
        /// <summary>
        /// Icons in setting order; the index decides the horizontal offset, so the first name
        /// listed ends up rightmost.
        /// </summary>
        private static readonly List<RectTransform> Icons = new List<RectTransform>();
        private static FieldInfo _panelField;
    /// <summary>
    /// Set once the reflection lookup has been tried, so a missing field is not searched for again;
    /// _panelField then stays null and only the name search runs.
    /// </summary>
    private static bool _looked;
    private static bool _hidden;
    private static Transform _panel;
    private static string _spec;
    private static Canvas _canvas;
        /// <summary>
        /// Reads the Hud's m_healthPanel field, accepting either a component or a GameObject, and
        /// otherwise scans every child, inactive ones included, for an exact name match; returns
        /// null when neither finds it.
        /// </summary>
        private static Transform FindPanel(Hud hud)
        {
            if (!_looked)
            {
                _looked = true;
                _panelField = AccessTools.Field(typeof(Hud), "m_healthPanel");
            }

            object o = _panelField != null ? _panelField.GetValue(hud) : null;
            Transform t = o is Component comp ? comp.transform : (o is GameObject obj ? obj.transform : null);
            if (t != null)
            {
                return t;
            }

            // fall back to finding the panel by name
            foreach (Transform child in hud.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == "healthpanel")
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Shows or hides the configured icons and, when moving is enabled,
        /// places them at the configured screen point, spaced by the configured
        /// gap. The screen point is converted to each icon's own parent space.
        /// </summary>
        public static void Apply(Hud hud)
        {
            bool move = VeldeVelPlugin.MoveCornerIcons.Value;
            bool hide = VeldeVelPlugin.HideCornerIcons.Value;
            if ((!move && !hide && !_hidden) || Bisect.FoodOff)
            {
                return;
            }

            // A destroyed panel compares equal to null in Unity, so this also re-finds it after
            // the HUD is rebuilt; clearing _spec and _canvas forces the icons and canvas to be
            // bound again against the new panel.
            if (_panel == null)
            {
                _panel = FindPanel(hud);
                _spec = null;
                _canvas = null;
                if (_panel == null)
                {
                    // can happen early, the next frame finds it
                    return;
                }
            }

            // (re)bind to the configured icons if the setting changed
            string spec = VeldeVelPlugin.CornerIcons.Value;
            if (spec != _spec)
            {
                _spec = spec;
                Icons.Clear();
                foreach (string raw in spec.Split(','))
                {
                    string name = raw.Trim();
                    if (name.Length == 0)
                    {
                        continue;
                    }

                    // Transform.Find matches direct children or slash-separated paths only, and a
                    // match that is not a RectTransform counts as not found.
                    if (_panel.Find(name) is RectTransform icon)
                    {
                        Icons.Add(icon);
                    }
                    else
                    {
                        VeldeVelPlugin.Log.LogWarning("Corner icon not found under the health panel: " + name);
                    }
                }
            }

            if (Icons.Count == 0)
            {
                return;
            }

            // show or hide the configured icons
            for (int i = 0; i < Icons.Count; i++)
            {
                if (Icons[i] != null)
                {
                    Tx.Active(Icons[i].gameObject, !hide);
                }
            }

            _hidden = hide;

            // Hiding takes precedence: with both settings on, the icons are deactivated and never
            // positioned.
            if (hide || !move)
            {
                return;
            }

            // UI scale relative to a 1080 pixel high screen
            float scale = Screen.height / 1080f;

            // right edge of the icon row, measured from the screen's right side
            float right = Screen.width / scale - VeldeVelPlugin.CornerIconsX.Value;

            // height of the icon row, measured from the screen's top
            float y = 1080f - VeldeVelPlugin.CornerIconsY.Value;
            // Unity screen y grows upward, which is why the row height is 1080 minus the
            // configured distance from the top, in 1080-high reference units.
            float gap = VeldeVelPlugin.CornerIconsGap.Value;

            // cache the panel's root canvas
            if (_canvas == null)
            {
                // Positions use the root canvas's render mode and camera, not those of any nested
                // canvas.
                Canvas parentCanvas = _panel.GetComponentInParent<Canvas>();
                _canvas = parentCanvas != null ? parentCanvas.rootCanvas : null;
            }
            // Convert from screen pixels into each icon's own parent space.
            Canvas canvas = _canvas;
            if (canvas == null)
            {
                return;
            }

            for (int i = 0; i < Icons.Count; i++)
            {
                RectTransform icon = Icons[i];
                // A skipped entry still uses up its index, so a destroyed icon leaves an empty
                // space in the row.
                if (icon == null || icon.parent == null)
                {
                    continue;
                }

                // Icon i sits i*gap reference units left of the right edge, then is scaled to
                // pixels: at 2560x1440 (scale 1.333), CornerIconsX 100, CornerIconsY 50 and gap
                // 40, right is 1820 and y is 1030, so icon 1 lands at (2373.3, 1373.3).
                Vector2 screen = new Vector2((right - (i * gap)) * scale, y * scale);
                // In overlay mode a UI element's world position equals screen pixels, so the point
                // is used directly and z is kept; other modes project through the canvas camera
                // onto the parent rect, and an icon whose point misses that rect plane stays where
                // it was.
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    Tx.Pos(icon, new Vector3(screen.x, screen.y, icon.position.z));
                }
                else if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
                             (RectTransform)icon.parent, screen, canvas.worldCamera, out Vector3 world))
                {
                    Tx.Pos(icon, world);
                }
            }
        }
}
}
