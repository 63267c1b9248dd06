using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // Thins the build menu's scrollbars to a quarter of their thickness, keeping the end
    // they hang from in place, and clears the backgrounds behind the piece and tag buttons.
    internal static class BuildBars
    {
        private static float _next;
        private const float Share = 0.25f;      // a quarter of the bar's thickness

        // The window's parts are logged once, when asked for.
        private static bool _dumped;
        private static GameObject _winFor;
        private static bool _again;

        // A mask keeps its graphic but stops showing it; any other image is made transparent.
        private static void Clear(GameObject go)
        {
            // Each object is handled once, keyed by its instance ID.
            if (!Cleared.Add(go.GetInstanceID())) return;
            var img = go.GetComponent<Image>();
            if (img == null) return;
            if (go.GetComponent<Mask>() is Mask m) { m.showMaskGraphic = false; return; }
            Color c = img.color; c.a = 0; img.color = c;
        }

        internal static void Tick(Hud hud)
        {
            if (hud == null) return;
            // The build UI is preferred. Its absence falls back to the piece selection window.
            GameObject win = hud.m_buildUi != null ? hud.m_buildUi.gameObject : hud.m_pieceSelectionWindow;
            if (win == null || !win.activeInHierarchy)
            {
                // The piece selection window stands in when the build menu is not shown.
                if (hud.m_pieceSelectionWindow != null && hud.m_pieceSelectionWindow.activeInHierarchy) win = hud.m_pieceSelectionWindow;
                else { _winFor = null; return; }
            }
            // Kept up every frame the window is seen; the rest runs at most twice a second.
            try { PieceSlots.Tick(hud.m_buildUi); }
            catch (Exception e) { PieceSlots.Fail(e); }
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;

            // Only worked through again when the window or the size of its tree changed.
            int n = win.transform.hierarchyCount;

            // When nothing has changed and no bar is waiting to be laid out, the pass is skipped.
            if (win == _winFor && n == _treeCount && !_again) return;
            _winFor = win;
            _treeCount = n;
            _again = false;

            if (!_dumped && VeldeVelPlugin.InventoryLogTree.Value) { _dumped = true; try { Dump(win.transform); } catch { } }

            // Each bar is thinned once, and never again.
            win.GetComponentsInChildren(true, Found);
            foreach (var sb in Found)
            {
                if (sb == null) continue;
                var rt = sb.transform as RectTransform;
                // Add both records the bar and reports whether it was already thinned.
                if (rt == null || !Thinned.Add(rt.GetInstanceID())) continue;
                bool vert = sb.direction == Scrollbar.Direction.BottomToTop || sb.direction == Scrollbar.Direction.TopToBottom;
                // The thickness is the width of a vertical bar or the height of a horizontal one.
                float across = vert ? rt.rect.width : rt.rect.height;

                // A bar that has not been laid out yet is tried again on the next pass.
                if (across <= 1f)
                {
                    // The bar is forgotten so the next pass tries it again. _again forces that
                    // pass even when the tree's size is unchanged.
                    Thinned.Remove(rt.GetInstanceID());
                    _again = true;
                    continue;
                }

                // The corner the bar hangs from is put back where it was before the size changed.
                rt.GetWorldCorners(Wc);
                // Wc[2] is the top-right corner. A vertical bar only moves sideways and a
                // horizontal one only up or down. For example, a vertical bar 20 wide becomes 5
                // wide with its right edge where it was.
                Vector3 end = Wc[2];
                rt.SetSizeWithCurrentAnchors(vert ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical, across * Share);
                rt.GetWorldCorners(Wc);
                Vector3 d = end - Wc[2];
                if (vert) d.y = 0; else d.x = 0;
                d.z = 0;
                // Shifts smaller than 0.01 units are ignored.
                if (d.sqrMagnitude > 1e-4f) rt.position += d;
            }
            Found.Clear();

            var board = Board(win);

            // Every image between a piece or tag button and the board is cleared.
            win.GetComponentsInChildren(true, Pieces);
            foreach (var bt in Pieces)
            {
                if (bt == null) continue;
                // Clearing starts at the button's parent, so the button's own image is kept.
                ClearUp(bt.transform.parent, board, win.transform);
            }
            Pieces.Clear();
            win.GetComponentsInChildren(true, Tags);
            foreach (var bt in Tags)
            {
                if (bt == null) continue;
                ClearUp(bt.transform.parent, board, win.transform);
            }
            Tags.Clear();

            // Scroll views and their viewports are cleared too, unless one is the board itself.
            win.GetComponentsInChildren(true, Views);
            foreach (var v in Views)
            {
                if (v == null) continue;
                if (v.transform != board) Clear(v.gameObject);
                if (v.viewport != null && v.viewport != board) Clear(v.viewport.gameObject);
            }
            Views.Clear();
        }

        // The board: the largest shown image in the window that is narrower than the screen.
        static Transform Board(GameObject win)
        {
            win.GetComponentsInChildren(true, Imgs);
            Transform board = null;
            float best = 0;
            foreach (var im in Imgs)
            {
                if (im == null) continue;
                if (!im.gameObject.activeInHierarchy) continue;
                im.rectTransform.GetWorldCorners(Wc);
                // Images spanning at least 95% of the screen width are taken as backdrops and
                // never chosen.
                if (Wc[2].x - Wc[0].x >= Screen.width * 0.95f) continue;
                var r = im.rectTransform.rect;
                float a = r.width * r.height;
                // When two images have equal area, the first one found stays the board.
                if (a <= best) continue;
                best = a;
                board = im.transform;
            }
            Imgs.Clear();
            return board;
        }

        // Clears up to eight levels above a button, stopping at the board or the window.
        static void ClearUp(Transform t, Transform board, Transform stop)
        {
            for (int i = 0; t != null && i < 8; t = t.parent, i++)
            {
                if (t == board || t == stop) return;
                if (!Cleared.Contains(t.gameObject.GetInstanceID())) Clear(t.gameObject);
            }
        }

        static void Dump(Transform root)
        {
            var sb = new System.Text.StringBuilder("VeldeVel build menu parts:\n");
            Walk(root, 0, sb);
            VeldeVelPlugin.Log.LogInfo(sb.ToString());
        }

        // Runs of same-named children are cut short after two.
        static void Walk(Transform t, int depth, System.Text.StringBuilder sb)
        {
            // The depth limit and the 12000-character limit keep the log bounded.
            if (depth > 7 || sb.Length > 12000) return;
            var rt = t as RectTransform;
            sb.Append(' ', depth * 2).Append(t.name);
            if (rt != null) sb.Append(" ").Append(rt.rect.size.ToString("0"));
            var im = t.GetComponent<Image>();
            if (im != null) sb.Append(" img a=").Append(im.color.a.ToString("0.00"));
            if (t.GetComponent<Scrollbar>() != null) sb.Append(" scrollbar");
            if (t.GetComponent<ScrollRect>() != null) sb.Append(" scrollrect");
            if (!t.gameObject.activeSelf) sb.Append(" (off)");
            sb.Append('\n');
            int runs = 0; string last = null;
            foreach (Transform c in t)
            {
                if (c.name == last) { if (++runs >= 2) continue; }
                else { runs = 0; last = c.name; }
                Walk(c, depth + 1, sb);
            }
        }

        private static readonly HashSet<int> Thinned = new HashSet<int>();
        private static readonly List<Scrollbar> Found = new List<Scrollbar>();
        private static readonly Vector3[] Wc = new Vector3[4];
        private static readonly List<ScrollRect> Views = new List<ScrollRect>();
        private static readonly HashSet<int> Cleared = new HashSet<int>();
        private static readonly List<Image> Imgs = new List<Image>();
        private static readonly List<BuildUiPieceButton> Pieces = new List<BuildUiPieceButton>();
        private static readonly List<BuildUiTagButton> Tags = new List<BuildUiTagButton>();

        /// <summary>
        /// Starting at -1 means the first pass always runs.
        /// </summary>
        private static int _treeCount = -1;
    }
}
