/*
 * Adds two inventory-screen helpers: a short on-screen notice and a hold-to-open item wheel.
 * Toast.Show either passes text to the game's centre message or, while the inventory is open,
 * builds one overlay canvas on first use and reuses it, with Update fading and hiding it.
 * ItemRadial.Tick must be called every frame with the HUD canvas. It arms a press on a grid or
 * equipment slot, opens the wheel through Show and Build after the configured hold, tracks which
 * wedge is under the pointer and hands the chosen verb to Do. The wheel's state lives in static
 * fields, so only one wheel exists at a time, and Close hides its objects rather than destroying
 * them.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RingHUD
{
    // ===================================================================== Toast
    // Valheim's own message box is hidden while the inventory is open, so this
    // draws its own line over it then; otherwise the game's centre message is used.

    internal class Toast : MonoBehaviour
    {
        /// <summary>
        /// The single toast behaviour. It stays null until the inventory first needs a toast, after
        /// which its canvas persists across scene loads.
        /// </summary>
        private static Toast _it;
        /// <summary>
        /// Components returned by GameText.Shadowed. Index 1 is the one measured for width, and a
        /// null index 0 means they are gone and must be rebuilt.
        /// </summary>
        private static Component[] _text;
        private static Image _plate;
        /// <summary>
        /// Unscaled time at which the toast disappears; Update fades it over the final half second.
        /// </summary>
        private float _until;

        public static void Show(string msg)
        {
            // Outside the inventory the game's own message is used, and any exception from it is
            // swallowed so a notice cannot throw into the caller.
            if (InventoryGui.instance == null || !InventoryGui.IsVisible())
            {
                try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg); } catch { }
                return;
            }

            if (_it == null)
            {
                var canvas = new GameObject("RH_Toast", typeof(RectTransform));
                DontDestroyOnLoad(canvas);
                var cv = canvas.AddComponent<Canvas>();
                cv.renderMode = RenderMode.ScreenSpaceOverlay;
                // This sort order is higher than the item wheel's 30001.
                cv.sortingOrder = 32000;
                var cs = canvas.AddComponent<CanvasScaler>();
                cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                cs.referenceResolution = new Vector2(1920f, 1080f);
                // Scaling by height only keeps the 52-unit plate and the 170-unit drop at the same
                // share of screen height at any aspect ratio.
                cs.matchWidthOrHeight = 1f;

                var plate = new GameObject("Plate", typeof(RectTransform));
                plate.transform.SetParent(canvas.transform, false);
                _plate = plate.AddComponent<Image>();
                _plate.raycastTarget = false;
                _plate.color = new Color(0.07f, 0.055f, 0.045f, 0.92f);
                var shadow = plate.AddComponent<Outline>();
                shadow.effectColor = new Color(0.62f, 0.48f, 0.28f, 0.9f);
                shadow.effectDistance = new Vector2(1.5f, -1.5f);
                var prt = (RectTransform)plate.transform;
                // Anchored at the top centre; anchoredPosition later moves it down from there.
                prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 1f);
                prt.pivot = new Vector2(0.5f, 0.5f);

                _it = canvas.AddComponent<Toast>();
            }
            if (_text == null || _text[0] == null)
                _text = GameText.Shadowed(_plate.transform, 24f, new Color(1f, 0.85f, 0.55f, 1f), true);

            GameText.Place(_text, Vector2.zero, msg, 900f, 24f, new Color(1f, 0.85f, 0.55f, 1f));
            float w = 60f;
            try
            {
                // Width is the text's preferred width, read by reflection, plus 60 units of
                // padding. If the property is missing, 400 is used (460 total); if reading it
                // throws, the width is 520. The result is capped at 980.
                w += Convert.ToSingle(AccessTools.Property(_text[1].GetType(), "preferredWidth")?.GetValue(_text[1], null) ?? 400.0);
            }
            catch { w = 520f; }

            var prt2 = (RectTransform)_plate.transform;
            prt2.sizeDelta = new Vector2(Mathf.Min(w, 980f), 52f);
            prt2.anchoredPosition = new Vector2(0f, -170f);

            _it.gameObject.SetActive(true);
            // Each call restarts the 2.6-second timer, so a new message replaces the old one at
            // full opacity.
            _it._until = Time.unscaledTime + 2.6f;
            _it.SetAlpha(1f);
        }

        /// <summary>
        /// Fades plate and text together. The plate's colour alpha is scaled from its 0.92 base and
        /// its renderer alpha is set as well, while text components fade only through their
        /// renderers.
        /// </summary>
        private void SetAlpha(float a)
        {
            if (_plate != null)
                _plate.color = new Color(_plate.color.r, _plate.color.g, _plate.color.b, 0.92f * a);
            if (_text != null)
                foreach (var c in _text)
                    if (c is Graphic g) g.canvasRenderer.SetAlpha(a);
            if (_plate != null)
                _plate.canvasRenderer.SetAlpha(a);
        }

        private void Update()
        {
            float left = _until - Time.unscaledTime;
            if (left <= 0f) { gameObject.SetActive(false); return; }
            // Opacity stays full until half a second remains, then falls linearly: with 0.25 s
            // left the alpha is 0.5.
            SetAlpha(Mathf.Clamp01(left / 0.5f));
        }
    }
    // ===================================================================== Radial
    /// <summary>Holding a press on an inventory or equipment slot opens a wheel
    /// where you drag to what you want: equip / use, split, drop, trash. Releasing
    /// over nothing cancels, and trash asks for confirmation first.</summary>
    internal static class ItemRadial
    {
        internal static bool Open => _open;

        /// <summary>
        /// Confirm and Keep appear only in the second ring, which is built after Trash is released
        /// on.
        /// </summary>
        private enum Act { Equip, Use, Split, Drop, Trash, Confirm, Keep }

        /// <summary>
        /// One wedge: a rotated filled disc plus a separately parented label, which is either game
        /// text or a DigitText.
        /// </summary>
        private class Opt
        {
            public Act Act;
            public RectTransform Rt;
            public Image Disc;
            public Component Label;
        }
        private static readonly List<Opt> Opts = new List<Opt>();
        /// <summary>
        /// Index into Opts of the wedge under the pointer, or -1 for none.
        /// </summary>
        private static int _hot = -1;
        /// <summary>
        /// _pressing means a press is armed but the wheel is not open yet; _fromSlot marks a press
        /// that began on an equipment slot rather than the grid.
        /// </summary>
        private static bool _fromSlot, _pressing, _open;
        private static float _pressAt;
        /// <summary>
        /// _centre is the pointer position where the wheel opened, in the same screen units as the
        /// pointer.
        /// </summary>
        private static Vector2 _pressPos, _centre;

        /// <summary>
        /// The item and inventory the wheel acts on. They are kept after Close, and Do checks them
        /// again before acting.
        /// </summary>
        private static ItemDrop.ItemData _item;
        private static Inventory _inv;
        private static RectTransform _root;
        private static bool _confirm;
        /// <summary>
        /// Reflected InventoryGui methods, looked up on first use and cached.
        /// </summary>
        private static MethodInfo _setupDrag;
        private static MethodInfo _split;
        private static Image _hub;
        private static Image _hubIcon;

        public static void Tick(Transform canvas)
        {
            var gui = InventoryGui.instance;
            // Whenever the inventory is hidden or the feature is off, the wheel closes and any
            // armed press is dropped.
            if (gui == null || !InventoryGui.IsVisible() || !RingHUDPlugin.ItemRadialOn.Value)
            { Close(); _pressing = false; return; }
            // Without a pointer position nothing changes this frame.
            if (!HoverTips.Pointer(out var P)) return;
            bool held = HoverTips.LeftHeld();

            if (!_open)
            {
                // A press on an inventory slot OR on an equip slot arms it.
                if (!_pressing && HoverTips.LeftClick())
                {
                    // Grid cells are numbered row by row, so with a grid 8 wide, index 19 is
                    // column 3, row 2.
                    int i = InventoryLayout.ElementAt(P);
                    var pl = Player.m_localPlayer;
                    int W = InventoryLayout.GridWidth;
                    if (i >= 0 && pl != null && W > 0)
                    {
                        var inv = pl.GetInventory();
                        var it = inv.GetItemAt(i % W, i / W);
                        if (it != null) { _pressing = true; _pressAt = Time.unscaledTime; _pressPos = P; _item = it; _inv = inv; _fromSlot = false; }
                    }
                    else if (pl != null && !HoverTips.Dragging(gui) && HoverTips.DropFrame != Time.frameCount
                             && EquipSlots.Hit(P, out var worn, out _) && worn != null)
                    {
                        // Equipment slots are armed only when nothing is being dragged and
                        // HoverTips.DropFrame is not the current frame.
                        _pressing = true; _pressAt = Time.unscaledTime; _pressPos = P;
                        _item = worn; _inv = pl.GetInventory(); _fromSlot = true;
                    }
                }
                if (_pressing)
                {
                    float moved = (P - _pressPos).magnitude;
                    // The press ends on release or once the pointer moves more than 10 canvas
                    // units, converted to screen pixels. A grid press that ends this way does
                    // nothing further here.
                    if (!held || moved > 10f * canvas.lossyScale.x)
                    {
                        _pressing = false;
                        // A quick tap on a worn piece takes it off; pulling away from one drags it.
                        if (!held && _fromSlot && Player.m_localPlayer != null && _item != null && _item.m_equipped)
                        { Player.m_localPlayer.UnequipItem(_item); return; }
                        // Pulling away from a worn piece unequips it and starts a drag of the
                        // whole stack through the reflected SetupDragItem.
                        if (held && _fromSlot && Player.m_localPlayer != null && _item != null && !HoverTips.Dragging(gui))
                        {
                            if (_item.m_equipped) Player.m_localPlayer.UnequipItem(_item);
                            if (_setupDrag == null) _setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
                            try { _setupDrag?.Invoke(gui, new object[] { _item, _inv, _item.m_stack }); }
                            catch (Exception ex) { RingHUDPlugin.Log.LogWarning("Armour slot drag: " + ex.Message); }
                        }
                    }
                    else if (Time.unscaledTime - _pressAt >= RingHUDPlugin.ItemRadialHold.Value)
                    { _pressing = false; Show(gui, canvas, P); }
                }
                // Until the wheel is open the rest of Tick is skipped; the wheel opens once a
                // still press has lasted ItemRadialHold seconds.
                return;
            }

            _hot = -1;
            float sc = canvas.lossyScale.x;
            // Hit-testing works in screen pixels, so the local radius is multiplied by the canvas
            // scale: size 100 at scale 0.5 gives R = 135 × 0.5 = 67.5.
            float R = RingHUDPlugin.ItemRadialSize.Value * 1.35f * sc;
            var v = P - _centre;
            float dd = v.magnitude;
            // A wedge can be hot only inside a band from 90% of the hole's radius (about 21.9 px
            // in that example) to 115% of the rim (about 77.6 px). Nearer the hub or farther out,
            // nothing is selected.
            if (Opts.Count > 0 && dd >= R * Inner * 0.9f && dd <= R * 1.15f)
            {
                // Atan2(x, y) gives degrees clockwise from straight up, matching the wedge layout,
                // and adding half a segment centres each slice on its wedge. With four options
                // (seg 90), 350° becomes (350 + 45) % 360 = 35, which selects wedge 0.
                float ang = Mathf.Atan2(v.x, v.y) * Mathf.Rad2Deg;
                if (ang < 0) ang += 360f;
                float seg = 360f / Opts.Count;
                _hot = Mathf.FloorToInt(((ang + seg * 0.5f) % 360f) / seg);
            }

            for (int i = 0; i < Opts.Count; i++)
            {
                bool hot = i == _hot;
                bool danger = Opts[i].Act == Act.Trash || Opts[i].Act == Act.Confirm;
                bool good = Opts[i].Act == Act.Keep;
                var tint = hot
                    ? (danger ? new Color(1f, 0.45f, 0.38f, 1f) : good ? new Color(0.55f, 1f, 0.5f, 1f) : new Color(1f, 0.82f, 0.4f, 1f))
                    : new Color(0.78f, 0.78f, 0.78f, 1f);
                // The colour is assigned only when it differs from the current one.
                if (Opts[i].Disc.color != tint) Opts[i].Disc.color = tint;
                float k = hot ? 1.12f : 1f;
                Tx.Scale(Opts[i].Label.transform, new Vector3(k, k, 1f));
            }

            // In confirmation mode the choice is made by a fresh click, since the release that
            // picked Trash has already happened. A click on Confirm trashes the item; any other
            // click, Keep included, just closes.
            if (_confirm)
            {
                if (HoverTips.LeftClick())
                {
                    if (_hot >= 0 && Opts[_hot].Act == Act.Confirm) Do(gui, Act.Trash);
                    Close();
                }
                return;
            }
            if (!held)
            {
                // Releasing over Trash takes no action yet: the ring is rebuilt as Confirm and
                // Keep and stays open.
                if (_hot >= 0 && Opts[_hot].Act == Act.Trash) { Build(canvas, new List<Act> { Act.Confirm, Act.Keep }); _confirm = true; return; }
                // Releasing over nothing runs no action and closes the wheel.
                if (_hot >= 0) Do(gui, Opts[_hot].Act);
                Close();
            }
        }

        private static void Show(InventoryGui gui, Transform canvas, Vector2 at)
        {
            if (_setupDrag == null) _setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
            // Clear any item still being dragged, so it doesn't stay pinned to the
            // cursor beside the wheel.
            try { _setupDrag?.Invoke(gui, new object[] { null, null, 1 }); }
            catch (Exception e) { RingHUDPlugin.Log.LogWarning("Radial: could not drop the dragged item: " + e.Message); }

            var acts = new List<Act>();
            // Equip and Use exclude each other, Split needs a stack of more than one, and Drop and
            // Trash are always offered, so the wheel has two to four wedges.
            if (_item.IsEquipable()) acts.Add(Act.Equip);
            else if (_item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) acts.Add(Act.Use);
            if (_item.m_stack > 1) acts.Add(Act.Split);
            acts.Add(Act.Drop); acts.Add(Act.Trash);

            _centre = at;
            // The root is created once under the given canvas, with a nested canvas that overrides
            // sorting at order 30001.
            if (_root == null)
            {
                var rg = new GameObject("RH_ItemRadial", typeof(RectTransform));
                rg.transform.SetParent(canvas, false);
                _root = (RectTransform)rg.transform;
                _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 0.5f);
                var rc = rg.AddComponent<Canvas>();
                rc.overrideSorting = true;
                rc.sortingOrder = 30001;
            }
            Tx.Active(_root.gameObject, true);
            // The root is placed at the pointer position, in the same coordinates Tick uses for
            // hit-testing.
            _root.position = new Vector3(at.x, at.y, 0f);

            // Build reads _item and _root, so both must be set first; the mode flags are reset
            // after it.
            Build(canvas, acts);
            _open = true;
            _confirm = false;
            _hot = -1;
        }

        private static void Build(Transform canvas, List<Act> acts)
        {
            // Wedges and labels are separate children of the root, so both are destroyed whenever
            // the ring is rebuilt for confirmation.
            foreach (var o in Opts)
            {
                if (o.Rt != null) UnityEngine.Object.Destroy(o.Rt.gameObject);
                if (o.Label != null) UnityEngine.Object.Destroy(o.Label.gameObject);
            }
            Opts.Clear();

            // R here is in the root's local units; Tick multiplies the same value by the canvas
            // scale for hit-testing.
            float R = RingHUDPlugin.ItemRadialSize.Value * 1.35f;
            int n = acts.Count;
            float seg = 360f / n;
            // Every wedge is the same dark disc, kept apart by a slim gap, and only
            // the one under the pointer is lit.
            for (int i = 0; i < n; i++)
            {
                var o = new Opt { Act = acts[i] };
                var dgo = new GameObject(o.Act.ToString($"G"), typeof(RectTransform));
                dgo.transform.SetParent(_root, false);
                o.Rt = (RectTransform)dgo.transform;
                o.Rt.anchorMin = o.Rt.anchorMax = o.Rt.pivot = new Vector2(0.5f, 0.5f);
                o.Rt.sizeDelta = new Vector2(R * 2f, R * 2f);
                // Each wedge starts 1.5° past its slice boundary and fills seg − 3 degrees, which
                // leaves a 3° gap. With four options, wedge 0 runs from −43.5° to 43.5°.
                float centre = (i - 0.5f) * seg + 1.5f;
                o.Rt.localRotation = Quaternion.Euler(0f, 0f, -centre);
                o.Disc = dgo.AddComponent<Image>();
                o.Disc.sprite = Wedge();
                o.Disc.type = Image.Type.Filled;
                o.Disc.fillMethod = Image.FillMethod.Radial360;
                o.Disc.fillOrigin = 2; // top - so after the -centre rotation the wedge sits in its own slice
                o.Disc.fillClockwise = true;
                o.Disc.fillAmount = (seg - 3f) / 360f;
                o.Disc.raycastTarget = false;
                var tint = (acts[i] == Act.Trash || acts[i] == Act.Confirm) ? new Color(1f, 0.55f, 0.5f, 1f)
                         : acts[i] == Act.Keep ? new Color(0.6f, 1f, 0.55f, 1f) : Color.white;
                // The game's own text where it can be made, otherwise the built-in digits.
                o.Label = GameText.Create(_root, Name(acts[i]), RingHUDPlugin.ItemRadialText.Value, tint, false);
                if (o.Label == null)
                {
                    var lf = DigitText.Create("Label", _root);
                    lf.rectTransform.anchorMin = lf.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    lf.SetText(Name(acts[i]), R * 0.17f, RingHUDPlugin.Font.Value);
                    lf.Shadow = 1.2f;
                    lf.color = tint;
                    o.Label = lf;
                }
                // The wedge's centre line, out by the label radius, so each verb
                // reads in the middle of its own slice and not against a boundary.
                float ang = i * seg * Mathf.Deg2Rad;
                // 0.68R lies midway between the hole at 0.36R and the rim at R.
                float rad = R * 1.36f * 0.5f;
                ((RectTransform)o.Label.transform).anchoredPosition =
                    new Vector2(Mathf.Sin(ang), Mathf.Cos(ang)) * rad;
                Opts.Add(o);
            }

            // The centre shows the item the wheel acts on.
            if (_hub == null)
            {
                // The hub is built once and kept across rebuilds; only its sprite, size and icon
                // are refreshed.
                var hgo = new GameObject("Hub", typeof(RectTransform));
                hgo.transform.SetParent(_root, false);
                _hub = hgo.AddComponent<Image>();
                _hub.raycastTarget = false;
                // The item's icon, inset in the hub.
                var ig = new GameObject("Icon", typeof(RectTransform));
                ig.transform.SetParent(hgo.transform, false);
                _hubIcon = ig.AddComponent<Image>();
                _hubIcon.raycastTarget = false;
                _hubIcon.preserveAspect = true;
                var irt = (RectTransform)ig.transform;
                irt.anchorMin = new Vector2(0.2f, 0.2f);
                irt.anchorMax = new Vector2(0.8f, 0.8f);
                irt.offsetMin = irt.offsetMax = Vector2.zero;
            }
            // A backing disc, so the icon reads against the wedges.
            _hub.sprite = Skin.Load("chip_back") ?? FoodLayout.SharedCircle();
            // Sized to 92% of the hole's diameter, so a thin clear band separates the hub from the
            // wedges.
            _hub.rectTransform.sizeDelta = Vector2.one * R * Inner * 2f * 0.92f;
            // Sibling order sets drawing order: wedges first, then the hub, then the labels moved
            // last below so they sit on top.
            _hub.transform.SetAsLastSibling();
            _hubIcon.sprite = _item?.GetIcon();
            _hubIcon.enabled = _hubIcon.sprite != null;
            foreach (var o in Opts) o.Label.transform.SetAsLastSibling();
        }

        private static string Name(Act a)
        {
            // Labels use the enum name except for these two, and Equip reads Unequip when the item
            // is already worn.
            switch (a)
            {
                case Act.Confirm: return "Trash it";
                case Act.Equip: return _item.m_equipped ? "Unequip" : "Equip";
                default: return a.ToString();
            }
        }

        private static void Do(InventoryGui gui, Act a)
        {
            var player = Player.m_localPlayer;
            // The item may have moved or vanished while the wheel was open, so nothing runs unless
            // the inventory still holds it.
            if (player == null || _item == null || _inv == null || !_inv.ContainsItem(_item)) return;
            try
            {
                switch (a)
                {
                    case Act.Equip:
                    // Equip and Use both call UseItem; the label says Unequip for a worn item, but
                    // the call is the same.
                    case Act.Use: player.UseItem(_inv, _item, true); break;
                    case Act.Split:
                        if (_split == null) _split = AccessTools.Method(typeof(InventoryGui), "ShowSplitDialog");
                        // Opens the game's split dialog through reflection; nothing happens if the
                        // method was not found.
                        _split?.Invoke(gui, new object[] { _item, _inv }); break;
                    case Act.Drop:
                        if (_item.m_equipped) player.UnequipItem(_item);
                        // A worn item is taken off before the whole stack is dropped.
                        player.DropItem(_inv, _item, _item.m_stack); break;
                    // Trash also unequips first, then removes the item from the inventory without
                    // dropping it.
                    case Act.Trash: if (_item.m_equipped) player.UnequipItem(_item); _inv.RemoveItem(_item); break;
                }
            }
            catch (Exception e) { RingHUDPlugin.Log.LogWarning($"Radial {a} failed: {e.Message}"); }
        }

        /// <summary>
        /// Hides the wheel but keeps its objects and the last item; the armed-press flag is left to
        /// Tick.
        /// </summary>
        private static void Close()
        {
            _open = false; _hot = -1; _confirm = false;
            if (_root != null) Tx.Active(_root.gameObject, false);
        }

        // The wedge ring, drawn once and cached: a dark ring with brass edges.
        private static Sprite Wedge()
        {
            // Draws a 256-pixel ring texture once. Its outer radius is 126.5 pixels and its inner
            // radius is 0.36 of that, about 45.5.
            if (_wedge != null) return _wedge;
            const int s = 256;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color32[s * s];
            float c = s / 2f, R = c - 1.5f, r = R * Inner;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float d = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c));
                    // fill is 1 between the two radii and ramps to 0 across one pixel at each
                    // edge, which smooths both circles.
                    float fill = Mathf.Clamp01(R + 0.5f - d) * Mathf.Clamp01(d - r + 0.5f);
                    // Lighter at the inner wall, darker towards the rim.
                    float depth = Mathf.Clamp01((d - r) / (R - r));
                    var col = Color.Lerp(new Color(0.20f, 0.155f, 0.11f), new Color(0.12f, 0.090f, 0.065f), depth);
                    // A brass line sits 2.5 px inside each edge and fades out 2 px to either side
                    // of it.
                    float edge = Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(d - (R - 2.5f)) / 2f),
                                           Mathf.Clamp01(1f - Mathf.Abs(d - (r + 2.5f)) / 2f));
                    col = Color.Lerp(col, new Color(0.55f, 0.43f, 0.26f), edge);
                    // Alpha follows fill, capped at 0.95.
                    px[y * s + x] = new Color(col.r, col.g, col.b, fill * 0.95f);
                }
            }
            t.SetPixels32(px);
            t.Apply();
            return _wedge = Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
        }
        private static Sprite _wedge;
        /// <summary>
        /// The same ratio drives the texture's hole, the hit band's inner limit and the hub's size,
        /// so changing it moves all three together.
        /// </summary>
        private const float Inner = 0.36f; // the ring's inner radius as a share of its outer radius - the hub takes the middle
        private const float GapDeg = 3f;   // the clear gap between adjacent verbs
    }
}
