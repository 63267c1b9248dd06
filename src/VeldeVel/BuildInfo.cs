using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VeldeVel {
    /// <summary>
    /// Turns the piece-info panel into a plate like the rest of the interface and moves it into a
    /// screen corner. The biggest image on the panel is padded and given the tooltip backing, a
    /// framed slot is put behind the selected piece's icon, the two text lines are restyled and
    /// left-aligned, and the whole panel is drawn at half its own scale.
    /// </summary>
    internal static class BuildInfo {
        // The panel being handled, its graphics and the scale and position it had before this took over.
        private static RectTransform _rt;
        /// <summary>
        /// Every Graphic under the panel, inactive ones included; refilled only on a recount.
        /// </summary>
        private static readonly List<Graphic> Gs = new List<Graphic>();
        /// <summary>
        /// -1 matches no real hierarchy count, so a new panel is always listed on its first frame.
        /// </summary>
        private static int _treeCount = -1;
        private static float _listedAt = -1f;
        private static Vector3 _homeScale;
        private static Vector3 _homePos;
        private static bool _moved;
        /// <summary>
        /// Corner buffers reused each frame, in the order bottom-left, top-left, top-right,
        /// bottom-right.
        /// </summary>
        private static readonly Vector3[] Wc = new Vector3[4];
        private static readonly Vector3[] Tc = new Vector3[4];
        /// <summary>
        /// Fraction of the home scale, e.g. a home scale of 1 is drawn at 0.5.
        /// </summary>
        internal const float Size = 0.5f;
        // The title and description texts, read from Hud's fields.
        private static FieldInfo _fTitle;
        private static FieldInfo _fDesc;
        private static PropertyInfo _align;
        private static Component _alignedFor;
        // Space added round the panel's backing on every side.
        private const float Padding = 16f;
        /// <summary>
        /// Instance IDs of backings already grown, so a repeat call never adds another 16 on each
        /// side.
        /// </summary>
        private static readonly HashSet<int> Padded = new HashSet<int>();
        private static bool _padded;
        // The canvas the panel sits on, cached per panel.
        private static Canvas _cv;
        private static RectTransform _cvFor;
        // The two text lines, styled once per pair: the description smaller-looking grey italic,
        // both a bit larger, and the description moved clear of the piece icon.
        private const string IconSlot = "RH_BuildIconSlot";
        private const float TextLarger = 1.4f;
        private const float IconGap = 14f;
        private static Hud _titleFor;
        private static RectTransform _titleRt;
        private static RectTransform _descRt;
        private static Component _titleC;
        private static readonly HashSet<int> TextStyled = new HashSet<int>();
        /// <summary>
        /// Screen y of the panel's bottom after placement, or -1 when the panel is off or hidden;
        /// UnlockCorner only stacks below it when it is above 0.
        /// </summary>
        internal static float BottomY = -1f;
        /// <summary>Pads the largest active image on the panel, gives it the tooltip backing, and puts
        /// a framed slot behind the selected piece's icon.</summary>
        /// <returns>false until the panel has an image to pad, so that is tried again next frame.</returns>
        private static bool Pad() {
            // The largest visible image is taken as the backing; on equal areas the first one
            // listed wins.
            Image strip = null;
            float area = 0f;
            for (int j = 0; j < Gs.Count; j++) {
                Image img = Gs[j] as Image;
                if (img == null || !img.isActiveAndEnabled) continue;
                Rect q = img.rectTransform.rect;
                float a = q.width * q.height;
                if (a <= area) continue;
                area = a;
                strip = img;
            }
            if (strip == null) return false;
            // Each backing is padded only once
            if (!Padded.Add(strip.GetInstanceID())) return true;
            RectTransform rt = strip.rectTransform;
            // Grows the rect by 16 units on each side, e.g. 200 x 100 becomes 232 x 132.
            rt.offsetMin -= new Vector2(Padding, Padding);
            rt.offsetMax += new Vector2(Padding, Padding);
            Sprite tip = BackpackExtras.TipSprite();
            if (tip != null) {
                strip.sprite = tip;
                strip.type = Image.Type.Sliced;
                strip.color = BackpackExtras.TipColor;
                // Outlines are switched off so only the sliced sprite's own edge shows.
                foreach (Outline o in strip.GetComponents<Outline>()) o.enabled = false;
            }
            // The selection's piece icon gets a framed slot behind it
            try {
                Hud hud = Hud.instance;
                Image bi = hud != null ? hud.m_buildIcon : null;
                // The Find check keeps a single slot per icon parent, even when a new panel or hud
                // reaches here.
                if (bi != null && bi.transform.parent != null && bi.transform.parent.Find(IconSlot) == null) {
                    GameObject box = new GameObject(IconSlot, typeof(RectTransform));
                    box.transform.SetParent(bi.transform.parent, false);
                    // Taking the icon's index pushes the icon one place later, so the slot is
                    // drawn beneath it.
                    box.transform.SetSiblingIndex(bi.transform.GetSiblingIndex());
                    RectTransform r = (RectTransform) box.transform;
                    RectTransform src = bi.rectTransform;
                    r.anchorMin = src.anchorMin;
                    r.anchorMax = src.anchorMax;
                    r.pivot = src.pivot;
                    r.anchoredPosition = src.anchoredPosition;
                    // 10 units more than the icon's size delta, so the frame shows round the
                    // icon's edges.
                    r.sizeDelta = src.sizeDelta + new Vector2(10f, 10f);
                    r.localScale = src.localScale;
                    r.localRotation = src.localRotation;
                    SlotBorder.Show(r, true, true);
                }
            } catch { }
            return true;
        }
        /// <summary>Left-aligns the title and moves it sideways so that its left edge lines up with
        /// the description's.</summary>
        private static void TitleLeft(Hud hud) {
            if (_fTitle == null) {
                _fTitle = AccessTools.Field(typeof(Hud), "m_buildSelection");
                _fDesc = AccessTools.Field(typeof(Hud), "m_pieceDescription");
            }
            // Looked up again when the hud changes or a cached transform has been destroyed.
            if (hud != _titleFor || _titleRt == null || _descRt == null) {
                _titleFor = hud;
                _titleC = null;
                _titleRt = null;
                _descRt = null;
                Component tc = _fTitle?.GetValue(hud) as Component;
                Component dc = _fDesc?.GetValue(hud) as Component;
                // Returning with _titleRt still null makes the next frame try the lookup again.
                if (tc == null || dc == null) return;
                RectTransform trt = tc.transform as RectTransform, drt = dc.transform as RectTransform;
                if (trt == null || drt == null) return;
                _titleC = tc; _titleRt = trt; _descRt = drt;
                StyleTexts(tc, dc, drt);
            }
            Component title = _titleC;
            RectTransform rt = _titleRt, drtGo = _descRt;
            if (title == null || rt == null || drtGo == null) return;
            // Alignment is set once per title component.
            if (_alignedFor != title) {
                _alignedFor = title;
                _align = AccessTools.Property(title.GetType(), "alignment");
                if (_align != null && _align.PropertyType.IsEnum) {
                    // A type whose enum has no "Left" throws in Enum.Parse, and the title keeps
                    // its alignment.
                    try { _align.SetValue(title, Enum.Parse(_align.PropertyType, "Left"), null); } catch { /* best effort */ }
                }
            }
            // Shift the title by the difference between the two lines' left edges
            drtGo.GetWorldCorners(Tc);
            float target = Tc[0].x;
            rt.GetWorldCorners(Tc);
            float d = target - Tc[0].x;
            // Shifts under 0.05 are skipped, so an aligned title is not rewritten every frame.
            if (Mathf.Abs(d) > 0.05f) rt.position += new Vector3(d, 0f, 0f);
        }
        /// <summary>Styles the two lines: larger text, grey italic description moved clear of the
        /// icon; set once per description text.</summary>
        private static void StyleTexts(Component title, Component desc, RectTransform drt) {
            // Keyed on the description, so sizes are multiplied only once and never compound.
            if (!TextStyled.Add(desc.GetInstanceID())) return;
            foreach (Component lbl in new[] { title, desc }) {
                PropertyInfo fs = AccessTools.Property(lbl.GetType(), "fontSize");
                // Only float font sizes are scaled; a label with an int fontSize keeps its size.
                if (fs == null || !fs.CanWrite || fs.PropertyType != typeof(float)) continue;
                // E.g. a size of 20 becomes 28.
                try { fs.SetValue(lbl, (float) fs.GetValue(lbl, null) * TextLarger, null); } catch { /* best effort */ }
            }
            if (desc is Graphic dg) dg.color = new Color(0.74f, 0.71f, 0.66f);
            PropertyInfo fst = AccessTools.Property(desc.GetType(), "fontStyle");
            if (fst != null && fst.PropertyType.IsEnum) {
                try { fst.SetValue(desc, Enum.Parse(fst.PropertyType, "Italic"), null); } catch { /* best effort */ }
            }
            // Only the left edge moves, 14 units right; the right edge stays where it was.
            drt.offsetMin += new Vector2(IconGap, 0f);
        }


        /// <summary>Run every frame with the hud: scales the panel down and moves its top-left
        /// corner to the configured margins.</summary>
        internal static void Tick(Hud hud) {
            GameObject panel = hud != null ? hud.m_buildHud : null;
            if (panel == null) return;
            RectTransform rt = panel.transform as RectTransform;
            if (rt == null) return;

            // A new panel drops the old panel's state: its home values are captured again, it is
            // relisted and padded.
            if (rt != _rt) {
                _rt = rt;
                _moved = false;
                _treeCount = -1;
                _padded = false;
            }

            if (!VeldeVelPlugin.BuildInfoCorner.Value) {
                BottomY = -1f;
                if (_moved) {
                    // Turned off: give the panel its own scale and position back
                    rt.localScale = _homeScale;
                    rt.position = _homePos;
                    _moved = false;
                }
                return;
            }
            // While hidden, BottomY is -1 so unlock messages go to the top of the screen.
            if (!panel.activeInHierarchy) {
                BottomY = -1f;
                return;
            }
            // Home scale and position are captured only before the first change, so scaling is
            // always from the game's own scale.
            if (!_moved) {
                _homeScale = rt.localScale;
                _homePos = rt.position;
                _moved = true;
            }
            // The title is lined up before the graphics are measured.
            try { TitleLeft(hud); } catch { /* best effort */ }

            // A change in hierarchy count triggers a relist; otherwise it is relisted at most once
            // a second.
            int n = rt.hierarchyCount;
            bool recount = n != _treeCount || Time.unscaledTime - _listedAt > 1f;
            if (recount) {
                _treeCount = n;
                _listedAt = Time.unscaledTime;
                panel.GetComponentsInChildren(true, Gs);
            }
            // Pad is retried every frame until it finds an image to pad.
            if (recount || !_padded) { try { _padded = Pad(); } catch { /* best effort */ } }

            // Only written when it is off, so the scale is not rewritten every frame
            Vector3 target = _homeScale * Size;
            if ((rt.localScale - target).sqrMagnitude > 1e-8f) rt.localScale = target;

            // The visible graphics' top-left corner and bottom, leaving out anything near screen-wide
            float left = float.MaxValue, top = float.MinValue, bottom = float.MaxValue;
            for (int j = 0; j < Gs.Count; j++) {
                Graphic g = Gs[j];
                // Near-transparent graphics (alpha under 0.02) do not count towards the panel's
                // bounds.
                if (g == null || !g.isActiveAndEnabled || g.color.a < 0.02f) continue;
                RectTransform c = g.transform as RectTransform;
                if (c == null) continue;
                c.GetWorldCorners(Wc);
                // Graphics at least 90% of the screen width, e.g. 1728 of 1920, are left out of
                // the bounds.
                if (Wc[2].x - Wc[0].x >= Screen.width * 0.9f) continue;
                if (Wc[1].x < left) left = Wc[1].x;
                if (Wc[1].y > top) top = Wc[1].y;
                if (Wc[0].y < bottom) bottom = Wc[0].y;
            }
            // With nothing visible the position and BottomY are left as they were last frame.
            if (left == float.MaxValue) return;
            if (_cvFor != rt || _cv == null) {
                _cvFor = rt;
                _cv = rt.GetComponentInParent<Canvas>();
            }
            Canvas cv = _cv;
            if (cv == null) return;
            // Overlay canvases use a null camera in the conversions below.
            Camera cam = cv.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : cv.rootCanvas.worldCamera;
            // Margins are scaled by screen height against 1080, e.g. 1.333 at 1440 high.
            float s = Screen.height / 1080f;
            float m = VeldeVelPlugin.Edge(VeldeVelPlugin.HealthBarMargin) * s;
            float bottomMargin = VeldeVelPlugin.BottomMargin.Value * s;
            // Screen y counts from the bottom, so this point is the margin's distance below the
            // top.
            var anchorPoint = new Vector2(m, Screen.height - bottomMargin);
            Vector2 sp = RectTransformUtility.WorldToScreenPoint(cam, new Vector3(left, top, rt.position.z));
            Vector2 move = anchorPoint - sp;
            float height = sp.y - RectTransformUtility.WorldToScreenPoint(cam, new Vector3(left, bottom, rt.position.z)).y;
            // E.g. an anchor y of 1040 and a height of 200 give BottomY 840; it is set before the
            // early return so it stays current.
            BottomY = anchorPoint.y - height;
            // Less than half a pixel away (0.25 is 0.5 squared) counts as in place.
            if (move.sqrMagnitude < 0.25f) return;
            RectTransform parent = rt.parent as RectTransform;
            if (parent == null) return;
            // Both points are projected onto the parent's plane and the panel moved by their
            // difference, so camera canvases work too.
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, sp, cam, out Vector3 before) &&
                RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, anchorPoint, cam, out Vector3 after))
                rt.position += after - before;
        }
    }

    /// <summary>
    /// Moves the game's unlock messages into a holder of its own, drawn a little smaller, and places
    /// that holder at the left margin: below the piece-info panel when it is showing, otherwise at
    /// the top of the screen.
    /// </summary>
    internal static class UnlockCorner {
        private static FieldInfo _list, _space;
        // Holds every message at a reduced scale; the spacing between messages is measured in its space.
        private static RectTransform _holder;
        /// <summary>
        /// The holder's scale, so every message is drawn at 70%.
        /// </summary>
        private const float Size = 0.7f;
        private static MessageHud _for;
        private static List<GameObject> _msgs;
        private static float _step;
        private static readonly List<Image> PlateImgs = new List<Image>();
        private static readonly Vector3[] Wc = new Vector3[4];
        private static Canvas _cv;
        private static RectTransform _cvFor;
        internal static void Tick() {
            MessageHud mh = MessageHud.instance;
            if (mh == null || !VeldeVelPlugin.UnlockCorner.Value) return;
            if (_list == null) {
                _list = AccessTools.Field(typeof(MessageHud), "m_unlockMessages");
                _space = AccessTools.Field(typeof(MessageHud), "m_maxUnlockMsgSpace");
            }
            if (mh != _for || _msgs == null) {
                _for = mh;
                _msgs = _list?.GetValue(mh) as List<GameObject>;
                _step = 0f;
                // Works whether the field is int or float; on failure the step stays 0.
                try { _step = Convert.ToSingle(_space?.GetValue(mh) ?? 0); } catch { }
            }
            List<GameObject> msgs = _msgs;
            if (msgs == null || msgs.Count == 0) return;
            // Rebuilt when destroyed or reparented; it fills its parent and pivots at top-left, so
            // the scale shrinks it towards that corner.
            if (_holder == null || _holder.parent != mh.transform) {
                var go = new GameObject("RH_UnlockHolder", typeof(RectTransform));
                go.transform.SetParent(mh.transform, false);
                _holder = (RectTransform) go.transform;
                _holder.anchorMin = Vector2.zero;
                _holder.anchorMax = Vector2.one;
                _holder.offsetMin = _holder.offsetMax = Vector2.zero;
                _holder.pivot = new Vector2(0f, 1f);
            }
            // Every message is moved into the holder; the first one still there and its index are kept
            int n = -1;
            RectTransform first = null;
            for (int i = 0; i < msgs.Count; i++) {
                GameObject o = msgs[i];
                if (o == null) continue;
                // Local values are kept, so each message keeps its own offset within the holder.
                if (o.transform.parent != _holder) o.transform.SetParent(_holder, false);
                if (first == null) {
                    first = (RectTransform) o.transform;
                    n = i;
                }
            }
            // A little smaller than the game's own lines
            var lscale = new Vector3(Size, Size, 1f);
            if ((_holder.localScale - lscale).sqrMagnitude > 1e-6f) _holder.localScale = lscale;
            // All entries null: the holder is scaled but not moved.
            if (first == null) return;
            if (_cvFor != _holder || _cv == null) {
                _cvFor = _holder;
                _cv = _holder.GetComponentInParent<Canvas>();
            }
            Canvas cv = _cv;
            if (cv == null) return;
            Camera cam = cv.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : cv.rootCanvas.worldCamera;
            float drop = _step;
            // The top-left corner of the first message's backing, raised by the slots above it
            Plate(first, Wc);
            // Raised by the slots above the first message, in holder space, so the anchor stays
            // where slot 0 is; e.g. step 40 and n 2 raise it 80 units, 56 in world at 0.7.
            Vector3 apply = Wc[1] + _holder.TransformVector(new Vector3(0f, drop * n, 0f));
            Vector2 sp = RectTransformUtility.WorldToScreenPoint(cam, apply);
            float s = Screen.height / 1080f;
            float m = VeldeVelPlugin.Edge(VeldeVelPlugin.HealthBarMargin) * s;
            float bottomMargin = VeldeVelPlugin.BottomMargin.Value * s;
            // Half a margin below the panel when it is placed, otherwise the top margin.
            float y = BuildInfo.BottomY > 0f ? BuildInfo.BottomY - bottomMargin * 0.5f : Screen.height - bottomMargin;
            var anchorPoint = new Vector2(m, y);
            Vector2 move = anchorPoint - sp;
            if (move.sqrMagnitude < 0.25f) return;
            RectTransform parent = _holder.parent as RectTransform;
            if (parent != null && RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, sp, cam, out Vector3 before) &&
                RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, anchorPoint, cam, out Vector3 after))
                _holder.position += after - before;
        }
        /// <summary>The world corners of the largest active image inside the message, or of the
        /// message itself if it has none.</summary>
        private static void Plate(RectTransform msg, Vector3[] into) {
            RectTransform best = msg;
            float bestArea = 0f;
            // Active images only; the message itself is used if none has a positive area.
            msg.GetComponentsInChildren(false, PlateImgs);
            for (int i = 0; i < PlateImgs.Count; i++) {
                Image g = PlateImgs[i];
                if (g == null) continue;
                Rect r = g.rectTransform.rect;
                float area = r.width * r.height;
                if (area <= bestArea) continue;
                bestArea = area;
                best = g.rectTransform;
            }
            // Cleared so the shared list keeps no references to the message's images.
            PlateImgs.Clear();
            best.GetWorldCorners(into);
        }
    }
}
