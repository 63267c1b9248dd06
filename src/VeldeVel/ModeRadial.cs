using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // What the belt is showing, on a radial: hold the key and the belt turns into a chooser.
    // The pick is remembered per character and per world (PotionBelt handles that), so this
    // is also how you set what the hotkey cycles to when you never pick it from the radial.
    internal static class ModeRadial
    {
        /// <summary>
        /// Wedge order is clockwise from the top: index 0 up, 1 right, 2 down, 3 left. Names, the
        /// label positions and Hovered all rely on this same order.
        /// </summary>
        private static readonly PotionBelt.HudMode[] Modes = { PotionBelt.HudMode.Eaten, PotionBelt.HudMode.Potions, PotionBelt.HudMode.Food, PotionBelt.HudMode.Arrows };
        private static readonly string[] Names = { "Hunger", "Potions", "Food", "Arrows" };
        internal static bool IsOpen;

        private const float Outer = 150f;
        private const float Inner = 0.36f;   // hub radius as a fraction of the outer one
        private const float GapDeg = 3f;     // hairline between wedges
        private const float Reach = 70f;     // how far the invisible mouse can carry _v

        private class Opt
        {
            public RectTransform Rt;
            public Image Disc;
            public Image Icon;
            public Component Label;
        }
        private static readonly Opt[] Opts = new Opt[4];
        private static RectTransform _root;
        private static Image _hub;
        private static Image _hubIcon;

        private static Vector2 _v;   // accumulated invisible mouse motion while the radial is open, in UI reference px
        private static int _frame = -1;

        /// <summary>
        /// Out-of-range indexes are clamped, so the -1 that Close returns would read as Eaten; test
        /// for -1 before calling this.
        /// </summary>
        internal static PotionBelt.HudMode ModeOf(int i) { return Modes[Mathf.Clamp(i, 0, 3)]; }

        // The wedge under the pointer, or -1 for the hub, beyond the ring, or a wedge that can't be used.
        private static int Hovered()
        {
            Vector2 ptr;
            if (!HoverTips.Pointer(out ptr)) { return -1; }
            // The canvas scales with height against 1080, so reference px times k gives screen px.
            // At 1440 high, k is 1.33 and the outer edge sits 200 px out.
            float k = Screen.height / 1080f;
            Vector2 d = ptr - new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            float dist = d.magnitude;
            // The hub cutoff is 0.36 × 150 × 0.9 = 48.6 reference px, just inside the drawn hub
            // radius of about 49.7.
            if (dist < Inner * Outer * 0.9f * k || dist > (Outer + 90f) * k) { return -1; }   // hub and beyond: gone
            // The arguments are swapped so that 0° is straight up and angles grow clockwise,
            // matching the wedge layout.
            float ang = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
            if (ang < 0f) { ang += 360f; }
            // Rounding centres each wedge on its axis: 350° gives 3.89, which rounds to 4 and
            // wraps to 0 (up).
            int i = Mathf.RoundToInt(ang / 90f) % 4;
            if (!Available(i)) { return -1; }                    // that wedge can't be picked
            return i;
        }

        internal static void Patch(Harmony h)
        {
            Type zin = TypeCache.ByName("ZInput");
            MethodInfo target = zin != null ? AccessTools.Method(zin, "GetMouseDelta", Type.EmptyTypes) : null;
            // The return type check guards the ref Vector2 in Delta, which binds to nothing else.
            if (target == null || target.ReturnType != typeof(Vector2))
            {
                VeldeVelPlugin.Log.LogInfo("Alt wheel: no mouse movement to read, so the wheel is off.");
                return;
            }
            h.Patch(target, postfix: new HarmonyMethod(typeof(ModeRadial), nameof(Delta)));
        }

        private static void Delta(ref Vector2 __result)
        {
            if (!IsOpen) { return; }
            if (Time.frameCount != _frame)
            {   // once a frame, no matter how many times the game reads the mouse
                _frame = Time.frameCount;
                _v += __result;
                if (_v.magnitude > Reach) { _v = _v.normalized * Reach; }   // an invisible mouse will not go off the screen
            }
            __result = Vector2.zero;   // ... so the mouse's owner doesn't get it and it moves nothing
        }

        // A wedge that isn't actionable is greyed, not removed: otherwise the ring reshuffles
        // under the cursor as you play, and a wedge that was usable a second ago isn't any more.
        private static bool Available(int i) { return PotionBelt.Usable(Modes[i]); }

        internal static void Open()
        {
            IsOpen = true;
            _v = Vector2.zero;
            _frame = -1;   // the next read arrives in a new frame
            try { Build(); Tx.Active(_root.gameObject, true); }
            catch (Exception e)
            {   // a bad first draw must not take the frame with it
                // Left closed so that Delta and FreeCursor stop holding the mouse, and Close
                // returns -1.
                IsOpen = false;
                VeldeVelPlugin.Log.LogWarning("Alt wheel: " + e.Message);
            }
        }

        // Returns the wedge under the cursor, which is the mode to set the belt to (or -1 for the hub).
        internal static int Close()
        {
            // Read before IsOpen is cleared. After a failed Open, IsOpen is already false, so
            // nothing is picked.
            int pick = IsOpen ? Hovered() : -1;
            IsOpen = false;
            if (_root != null) { Tx.Active(_root.gameObject, false); }
            return pick;
        }

        // While the radial is open the cursor is left free.

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
        private static class FreeCursor
        {
            private static bool Prefix()
            {
                if (!ModeRadial.IsOpen) { return true; }
                if (Cursor.lockState != CursorLockMode.None) { Cursor.lockState = CursorLockMode.None; }
                if (!Cursor.visible) { Cursor.visible = true; }
                // Returning false skips the game's own capture, which would otherwise lock the
                // cursor again.
                return false;
            }
        }

        private static void Build()
        {
            // Built once and kept across scene loads; later opens only show it again.
            if (_root != null) { return; }
            GameObject go = new GameObject("RH_AltWheel", typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(go);
            Canvas c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high order puts the wheel over overlay canvases with lower sorting orders.
            c.sortingOrder = 31000;
            CanvasScaler s = go.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080);
            s.matchWidthOrHeight = 1f;
            GameObject wheel = new GameObject("Wheel", typeof(RectTransform));
            wheel.transform.SetParent(go.transform, false);
            _root = (RectTransform)go.transform;
            RectTransform wrt = (RectTransform)wheel.transform;
            wrt.anchorMin = wrt.anchorMax = wrt.pivot = new Vector2(0.5f, 0.5f);
            wrt.sizeDelta = Vector2.zero;
            for (int k = 0; k < 4; k++)
            {
                Opt o = new Opt();
                GameObject g = new GameObject(Names[k], typeof(RectTransform));
                g.transform.SetParent(wrt, false);
                o.Rt = (RectTransform)g.transform;
                o.Rt.anchorMin = o.Rt.anchorMax = o.Rt.pivot = new Vector2(0.5f, 0.5f);
                o.Rt.sizeDelta = new Vector2(Outer + 150f, Outer + 150f);   // big enough that the label sits in its own wedge
                float mid = (k - 0.5f) * 90f + GapDeg * 0.5f;   // the wedge's start, measured from straight up, clockwise
                // For k = 0 the start is -43.5°, so the +43.5° turn moves the fill's top origin
                // back that far. The 87° fill then spans -43.5° to 43.5°, centred on up.
                o.Rt.localRotation = Quaternion.Euler(0f, 0f, -mid);
                o.Disc = g.AddComponent<Image>();
                o.Disc.raycastTarget = false;
                o.Disc.sprite = ItemRadial.Wedge();
                o.Disc.type = Image.Type.Filled;
                o.Disc.fillMethod = Image.FillMethod.Radial360;
                o.Disc.fillOrigin = (int)Image.Origin360.Top;
                o.Disc.fillClockwise = true;
                // 87/360 ≈ 0.242 of the disc, leaving 3° between wedges.
                o.Disc.fillAmount = (90f - GapDeg) / 360f;
                o.Label = GameText.Create(wrt, Names[k], VeldeVelPlugin.ItemRadialText.Value, Color.white, false);
                // Label and icon hang off the unrotated wheel so they stay upright. The angle a
                // runs clockwise from up, as in Hovered.
                float a = k * 90f * Mathf.Deg2Rad;   // up, right, down, left
                float r = 102f;
                Vector2 dir = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
                // The label sits 14 below the point at radius 102 and the icon 14 above it.
                if (o.Label != null) { ((RectTransform)o.Label.transform).anchoredPosition = dir * r + new Vector2(0f, -14f); }
                o.Icon = Img(wrt, "Icon" + k, null, new Vector2(34f, 34f));
                o.Icon.preserveAspect = true;
                ((Graphic)o.Icon).rectTransform.anchoredPosition = dir * r + new Vector2(0f, 14f);
                Opts[k] = o;
            }
            // Made after the wedge discs, the hub covers their centres and turns the full fills
            // into a ring. It is 150 × 0.36 × 2 × 0.92 ≈ 99.4 px across.
            _hub = Img(wrt, "Hub", Skin.Load("chip_back") ?? FoodLayout.SharedCircle(), Vector2.one * Outer * Inner * 2f * 0.92f);
            _hubIcon = Img(_hub.transform, "Icon", null, Vector2.one * Outer * Inner * 2f * 0.92f * 0.6f);
            _hubIcon.preserveAspect = true;
            // Icons and labels move after the hub so they draw over it and the discs.
            foreach (Opt o in Opts)
            {
                if (o.Icon != null) { o.Icon.transform.SetAsLastSibling(); }
                if (o.Label != null) { o.Label.transform.SetAsLastSibling(); }
            }
        }

        private static Image Img(Transform parent, string name, Sprite sprite, Vector2 size)
        {
            GameObject g = new GameObject(name, typeof(RectTransform));
            g.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)g.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            Image i = g.AddComponent<Image>();
            i.sprite = sprite;
            i.raycastTarget = false;
            return i;
        }

        // Every frame while open: the colour, size and icon of each wedge and the hub.

        internal static void Tick()
        {
            if (!IsOpen) { return; }
            if (_root == null) { return; }
            int hover = Hovered();
            int cur = -1;
            // cur stays -1 when the belt's mode is none of the four.
            for (int k = 0; k < Modes.Length; k++) { if (Modes[k] == PotionBelt.Mode) { cur = k; break; } }
            Player p = Player.m_localPlayer;
            Inventory inv = p != null ? p.GetInventory() : null;
            for (int k = 0; k < 4; k++)
            {
                Opt o = Opts[k];
                bool avail = Available(k);
                bool over = k == hover;
                Color disc = over ? new Color(1f, 0.82f, 0.40f, 1f)
                    : avail ? new Color(0.78f, 0.78f, 0.78f, 1f)
                    : new Color(0.45f, 0.45f, 0.45f, 0.6f);
                if (o.Disc.color != disc) { o.Disc.color = disc; }
                // The current mode is marked on its label only when not hovered, since a hovered
                // wedge already shows through its disc.
                Color lab = !avail ? new Color(1f, 1f, 1f, 0.40f)
                    : (k == cur && !over) ? new Color(1.00f, 0.82f, 0.40f, 1f)
                    : Color.white;
                GameText.SetColor(o.Label, lab);
                float ls = over ? 1.12f : 1f;
                if (o.Label != null) { Tx.Scale(o.Label.transform, new Vector3(ls, ls, 1f)); }
                Sprite spr = avail ? IconFor(k, p, inv) : null;
                if (o.Icon.sprite != spr) { o.Icon.sprite = spr; }
                Tx.Enabled(o.Icon, spr != null);
                Tx.Scale(o.Icon.transform, new Vector3(ls, ls, 1f));
            }
            // The hub previews the hovered wedge, or else the current mode. cur is rechecked
            // because it may be unusable.
            int pick = hover >= 0 ? hover : cur;
            Sprite g = (pick >= 0 && Available(pick)) ? IconFor(pick, p, inv) : null;
            if (_hubIcon.sprite != g) { _hubIcon.sprite = g; }
            Tx.Enabled(_hubIcon, g != null);
        }

        // What the mode is showing right now, where there is one to show, on its disc.

        private static Sprite IconFor(int i, Player p, Inventory inv)
        {
            if (p == null || inv == null) { return null; }
            try
            {
                switch (Modes[i])
                {
                    case PotionBelt.HudMode.Eaten:
                        // Eaten shows the first food with an item; the other modes show the first
                        // filled of their three slots.
                        foreach (Player.Food f in p.GetFoods()) { if (f.m_item != null) { return f.m_item.GetIcon(); } }
                        return null;
                    case PotionBelt.HudMode.Potions:
                        for (int k = 0; k < 3; k++) { var it = PotionBelt.In(inv, k); if (it != null) { return it.GetIcon(); } }
                        return null;
                    case PotionBelt.HudMode.Food:
                        for (int k = 0; k < 3; k++) { var it = FoodColumn.In(inv, k); if (it != null) { return it.GetIcon(); } }
                        return null;
                    case PotionBelt.HudMode.Arrows:
                        for (int k = 0; k < 3; k++) { var it = QuiverColumn.In(inv, k); if (it != null) { return it.GetIcon(); } }
                        return null;
                }
            }
            catch { }
            // Any throw while reading the player or inventory also ends here, which hides the
            // icon.
            return null;
        }
    }
}
