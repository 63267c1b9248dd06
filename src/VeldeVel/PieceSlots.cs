/*
 * Frames the building-menu buttons, running at most once every 0.05 seconds. Tick reads the button
 * list and the hovered button from BuildUi by reflection. It fades each new button's background
 * once, asks SlotBorder for a border, and caches the RH_SlotFill image found under that button. On
 * every pass it then colours each cached fill by state: first the selected piece, then the hovered
 * button, otherwise SlotBorder's default fill.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VeldeVel {
    /// <summary>
    /// Puts the same frame round each building-menu slot as the other panels' slots: the button's
    /// own background is made transparent, a border is added once per button, and the slot's fill
    /// shows the selected piece and the hovered button.
    /// </summary>
    internal static class PieceSlots {
        private static FieldInfo _fButtons, _fHover, _fButton, _fIcon;
        private static float _next;
        private static bool _failed;
        // Each framed button's fill image, and the buttons already framed.
        private static readonly Dictionary<int, Image> Fills = new Dictionary<int, Image>();
        private static readonly HashSet<int> Faded = new HashSet<int>();
        /// <summary>
        /// Logs only the first exception passed in; every later call returns without logging.
        /// </summary>
        internal static void Fail(Exception e) {
            if (_failed) return;
            _failed = true;
            VeldeVelPlugin.Log.LogWarning("Build menu slots: " + e.Message);
        }

        internal static void Tick(BuildUi ui) {
            if (ui == null || !ui.gameObject.activeInHierarchy) return;
            // Unscaled time keeps the 0.05-second throttle running while the game is paused.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.05f;
            if (_fButtons == null) {
                _fButtons = AccessTools.Field(typeof(BuildUi), "m_pieceButtons");
                _fHover = AccessTools.Field(typeof(BuildUi), "m_currentHoveredPieceButton");
                _fButton = AccessTools.Field(typeof(BuildUiPieceButton), "m_button");
                _fIcon = AccessTools.Field(typeof(BuildUiPieceButton), "m_icon");
            }
            if (!(_fButtons?.GetValue(ui) is List<BuildUiPieceButton> buttons)) return;
            var hover = _fHover?.GetValue(ui) as BuildUiPieceButton;
            Player p = Player.m_localPlayer;
            Piece selected = p != null ? p.GetSelectedPiece() : null;
            // Each button is framed once; its background is hidden unless that is the piece icon
            if (Faded.Count > 1500) { Faded.Clear(); Fills.Clear(); }
            foreach (BuildUiPieceButton b in buttons) {
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                if (!(b.transform is RectTransform rt)) continue;
                // Buttons are keyed by their RectTransform's instance ID, so a recreated button
                // counts as new and is framed again.
                int instance = rt.GetInstanceID();
                if (!Faded.Contains(instance)) {
                    var icon = _fIcon?.GetValue(b) as Image;
                    Graphic graphic = ((Selectable) _fButton?.GetValue(b) as Button)?.targetGraphic;
                    // The piece icon is never faded: if the button's target graphic is the icon or
                    // is missing, the button's own Image is used instead, and it is skipped if
                    // that is also the icon.
                    if (graphic == null || graphic == icon) graphic = b.GetComponent<Image>();
                    if (graphic != null && graphic != icon) {
                        Color c = graphic.color;
                        c.a = 0f;
                        graphic.color = c;
                    }
                    SlotBorder.Show(rt, !VeldeVelPlugin.HideBuildMenuSlots.Value, false);
                    Faded.Add(instance);

                    Transform hole = rt.Find("RH_SlotFill");
                    if (hole != null) Fills[instance] = hole.GetComponent<Image>();
                }
                // A button with no RH_SlotFill child stays framed but its fill is never coloured.
                if (!Fills.TryGetValue(instance, out Image fill) || fill == null) continue;
                // Selection outranks hover, so a hovered button that is also the selected piece
                // gets alpha 0.24, not 0.12.
                Color wanted = selected != null && b.Piece == selected ? new Color(1f, 0.9f, 0.74f, 0.24f)
                    : b == hover ? new Color(1f, 0.9f, 0.74f, 0.12f)
                    : SlotBorder.FillColour();
                if (fill.color != wanted) fill.color = wanted;
                if (!fill.enabled) fill.enabled = true;
            }

        }
    }
}
