/*
 * Runs a radial action menu and body-slot drags over the inventory screen, driven entirely by Tick
 * once a frame. Holding the left button still on a grid item for ItemRadialHold seconds calls
 * Show, which picks the actions and has Build lay out one wedge and label per action around the
 * press point. Releasing over a wedge runs it through Do, except Trash, which swaps in a
 * Confirm/Keep ring that needs a fresh click. A press on a body slot that moves or is released
 * instead unequips the item and hands it to the game's drag. PickedDone re-equips it if it lands
 * back on its own slot. All state lives in the static fields below, so only one press, ring or
 * pending pick-up exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>Pie ring around the cursor, opened by holding the mouse on an item.</summary>
    internal static class ItemRadial
    {
        /// <summary>
        /// Confirm and Keep only appear on the second ring that Tick builds after Trash is
        /// released.
        /// </summary>
        private enum Act { Equip, Use, Split, Drop, Trash, Confirm, Keep }

        /// <summary>
        /// Label hangs off _root rather than the rotated wedge, so the text stays upright. It is
        /// typed as Component because it may come from GameText or be the DigitText fallback.
        /// </summary>
        private class Opt { public Act Act; public RectTransform Rt; public Image Disc; public Component Label; }

        /// <summary>
        /// Index order is angle order: entry i is centred i * 360/Count degrees clockwise from
        /// straight up, which is how Tick turns a pointer angle into _hot.
        /// </summary>
        private static readonly List<Opt> Opts = new List<Opt>();

        private static bool _fromSlot;  // the drag came off a body slot → confirm drops it back
        private static bool _pressing;
        private static bool _open;
        /// <summary>
        /// Unscaled time, so the hold timer still runs when the game's time scale is slowed or
        /// zero.
        /// </summary>
        private static float _pressAt;
        private static Vector2 _pressPos;
        private static Vector2 _centre;
        private static ItemDrop.ItemData _item;
        private static Inventory _inv;
        private static RectTransform _root;
        /// <summary>
        /// Index into Opts of the wedge under the pointer, or -1 for none.
        /// </summary>
        private static int _hot = -1;
        private static bool _confirm;  // second ring up: Yes / No before actually trashing
        /// <summary>
        /// Looked up by name on first use and cached. If the lookup gives null, the ?.Invoke calls
        /// skip silently.
        /// </summary>
        private static MethodInfo _setupDrag, _split;
        private static ItemDrop.ItemData _picked;
        private static Inventory _pickedInv;

        internal static bool Open { get { return _open; } }

        /// <summary>What the last drag-from-a-slot picked up, if it's still waiting
        /// to land somewhere.</summary>
        internal static ItemDrop.ItemData Picked { get { return _picked; } }

        private static void PickedDone()
        {
            // Both fields are cleared before any check, so this runs once per pick-up even if a
            // check or EquipItem throws.
            ItemDrop.ItemData it = _picked;
            Inventory inv = _pickedInv;
            _picked = null;
            _pickedInv = null;
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || it == null || inv == null) { return; }
                if (inv != p.GetInventory() || !inv.ContainsItem(it) || it.m_equipped) { return; }
                // Now the drag's over: if it landed back onto the same body
                // slot, re-equip it.
                int gx, gy;
                // Re-equips only when Equipment.Pos finds the item at a row of at least
                // Equipment.Rows and a column equal to its own SlotOf. Anywhere else, the item
                // stays unequipped where it was dropped.
                if (!Equipment.Pos(it, out gx, out gy) || gy < Equipment.Rows) { return; }
                if (Equipment.SlotOf(it) != gx) { return; }
                p.EquipItem(it, false);

            }
            catch (Exception ex) { Quiet.Warn("Armor slot pick-up: " + ex.Message); }
        }

        /// <summary>Run once a frame — it owns the hold-timer.</summary>
        public static void Tick(Transform canvas)
        {
            InventoryGui gui = InventoryGui.instance;
            // Finishes a pending pick-up once the game no longer reports a drag, or the GUI is
            // gone.
            if (_picked != null) { if (gui == null || !HoverTips.Dragging(gui)) { PickedDone(); } }

            bool want = VeldeVelPlugin.ItemRadialOn.Value;
            // Hiding the inventory drops both an open ring and a press still being timed.
            if (gui == null || !InventoryGui.IsVisible()) { Close(); _pressing = false; return; }
            Vector2 m;
            // With no pointer position this frame, every piece of state is left as it is until the
            // next frame.
            if (!HoverTips.Pointer(out m)) return;
            bool held = HoverTips.LeftHeld();

            if (!_open)
            {
                // A Shift or Ctrl press on the grid is never armed, so the game's own modifier
                // clicks still work.
                bool kb = Bisect.KeyHeld(KeyCode.LeftShift) || Bisect.KeyHeld(KeyCode.RightShift) || Bisect.KeyHeld(KeyCode.LeftControl) || Bisect.KeyHeld(KeyCode.RightControl);
                // Under a floating Cost/Skill chip the click is for that,
                // not your inventory.
                if (!_pressing && HoverTips.LeftClick() && !HoverTips.UnderPopup(m, null))
                {
                    Player p = Player.m_localPlayer;
                    int cell, cols;
                    // A body-slot hit wins: cell becomes -1, the grid branch is skipped and the
                    // slot branch below is tried.
                    if (p != null && EquipSlots.Hit(m, out ItemDrop.ItemData hSl, out Rect hOrb)) { cell = -1; } else { cell = InventoryLayout.ElementAt(m); }
                    cols = InventoryLayout.GridWidth;
                    if (cell >= 0 && p != null && cols > 0)
                    {
                        Inventory inv = p.GetInventory();
                        // Cells are row-major, e.g. with 8 columns cell 19 is x = 3, y = 2.
                        ItemDrop.ItemData it = inv.GetItemAt(cell % cols, cell / cols);
                        // Only grid presses depend on ItemRadialOn and the modifier keys.
                        // Body-slot presses are armed regardless, so slots can still be dragged
                        // with the ring turned off.
                        if (it != null && want && !kb)
                        { _pressing = true; _pressAt = Time.unscaledTime; _pressPos = m; _item = it; _inv = inv; _fromSlot = false; }
                    }
                    else if (p != null && !HoverTips.Dragging(gui) && HoverTips.DropFrame != Time.frameCount && EquipSlots.Hit(m, out ItemDrop.ItemData sl, out Rect orb) && sl != null)
                    {
                        // Not armed during a live drag or on the frame HoverTips marks as a drop,
                        // so landing an item on a slot doesn't also pick it up.
                        _pressing = true; _pressAt = Time.unscaledTime; _pressPos = m; _item = sl; _inv = p.GetInventory(); _fromSlot = true;
                    }
                }
                if (_pressing)
                {
                    float dist = (m - _pressPos).magnitude;
                    // Moving more than 10 units scaled by the canvas cancels the hold, e.g. 15
                    // screen units at scale 1.5.
                    if (!held || dist > 10f * canvas.lossyScale.x)
                    {
                        _pressing = false;
                        bool shift = Bisect.KeyHeld(KeyCode.LeftShift) || Bisect.KeyHeld(KeyCode.RightShift);
                        // Shift-click-release on a stacked body-slot item opens the split dialog
                        // instead of a drag.
                        if (!held && _fromSlot && _item != null && !_item.m_equipped && shift && _item.m_stack > 1)
                        { BeltClicks.OpenSplit(gui, _item, _inv); return; }
                        // Grid presses that move or release early do nothing here, leaving the
                        // game's own drag handling. Slot presses unequip, remember the item for
                        // PickedDone, and start a drag of the whole stack.
                        if (_fromSlot && Player.m_localPlayer != null && _item != null && !HoverTips.Dragging(gui))
                        { if (_item.m_equipped) { Player.m_localPlayer.UnequipItem(_item, true); _picked = _item; _pickedInv = _inv; } if (_setupDrag == null) { _setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem"); } try { _setupDrag?.Invoke(gui, new object[] { _item, _inv, _item.m_stack }); } catch (Exception ex) { Quiet.Warn("Armor slot drag: " + ex.Message); } }
                    }
                    else if (want && Time.unscaledTime - _pressAt >= VeldeVelPlugin.ItemRadialHold.Value)
                    {
                        // The hold has elapsed without release or movement. A modal on screen
                        // cancels the ring rather than delaying it.
                        _pressing = false;
                        if (!HoverTips.Modal()) { Show(gui, canvas, m); }
                    }
                }
                return;
            }

            // Open — which way the pointer is, measured from where it first went down.
            _hot = -1;
            float f = canvas.lossyScale.x;
            // Build lays out the ring in _root's local units, so the hit radius multiplies in the
            // canvas scale, e.g. size 100 at scale 1 gives r = 135.
            float r = VeldeVelPlugin.ItemRadialSize.Value * 1.35f * f;
            Vector2 d = m - _centre;
            float dist2 = d.magnitude;
            // The live band runs from 90% of the inner hole to 115% of the outer edge. The hub and
            // points far outside select nothing.
            if (Opts.Count > 0 && dist2 >= r * Inner * 0.9f && dist2 <= r * 1.15f)
            {
                // Swapping Atan2's arguments measures from up, clockwise: a pointer straight
                // right, d = (1, 0), gives 90.
                float ang = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg; // 0 = straight up, clockwise
                if (ang < 0f) { ang += 360f; }
                float step = 360f / Opts.Count;
                // Half a step is added so each wedge owns the angles centred on i*step, e.g. with
                // 5 options (step 72) 100° gives 172/72 = 1, and 350° wraps to 26/72 = 0.
                _hot = Mathf.FloorToInt((ang + step * 0.5f) % 360f / step);
            }

            // Highlight.
            for (int i = 0; i < Opts.Count; i++)
            {
                bool hot = i == _hot;
                // Trash and Confirm share the red colouring; Keep is green, the rest gold when
                // hot.
                bool r2 = Opts[i].Act == Act.Trash || Opts[i].Act == Act.Confirm;
                bool keep = Opts[i].Act == Act.Keep;
                Color c = hot ? (r2 ? new Color(1f, 0.45f, 0.38f, 1f) : keep ? new Color(0.55f, 1f, 0.5f, 1f) : new Color(1f, 0.82f, 0.4f, 1f)) : new Color(0.78f, 0.78f, 0.78f, 1f);
                // Written only when it changes, so an unchanged colour doesn't dirty the Image
                // each frame.
                if (Opts[i].Disc.color != c) { Opts[i].Disc.color = c; }
                float bump = hot ? 1.12f : 1f;
                // The hot label is drawn 12% larger.
                Tx.Scale(Opts[i].Label.transform, new Vector3(bump, bump, 1f));
            }

            if (_confirm)
            {
                // The button was released to reach this ring, so it waits for a new click. Any
                // click closes it, and only one on Confirm trashes.
                if (HoverTips.LeftClickRaw())
                {
                    if (_hot >= 0 && Opts[_hot].Act == Act.Confirm) { Do(gui, Act.Trash); }
                    Close();
                }
                return;
            }

            if (!held)
            {
                // Releasing on Trash replaces the ring in place with Confirm/Keep around the same
                // centre and item, instead of acting.
                if (_hot >= 0 && Opts[_hot].Act == Act.Trash)
                {
                    Build(new List<Act> { Act.Confirm, Act.Keep });
                    _confirm = true; // `_hot` is reset at the top of the Open branch every frame, so it can't carry over
                    return;
                }
                if (_hot >= 0) { Do(gui, Opts[_hot].Act); }
                Close();
            }
        }

        private static void Show(InventoryGui gui, Transform canvas, Vector2 at)
        {
            // The chip following the cursor must go before we stand up.
            if (_setupDrag == null) { _setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem"); }
            // Passing a null item clears whatever is stuck to the cursor, so it can't be dropped
            // through the ring.
            try { _setupDrag?.Invoke(gui, new object[] { null, null, 1 }); }
            catch (Exception ex) { Quiet.Warn("Radial: could not drop the dragged item: " + ex.Message); }

            List<Act> acts = new List<Act>();
            // Equip and Use are exclusive. List order sets positions, e.g. a stacked consumable
            // gets Use, Split, Drop, Trash at 0, 90, 180 and 270 degrees.
            if (_item.IsEquipable()) { acts.Add(Act.Equip); }
            else if (_item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) { acts.Add(Act.Use); }
            if (_item.m_stack > 1) { acts.Add(Act.Split); }
            acts.Add(Act.Drop);
            acts.Add(Act.Trash);

            _centre = at;
            // The root is built once and only shown or hidden afterwards. Close deactivates it.
            if (_root == null)
            {
                GameObject go = new GameObject("RH_ItemRadial", typeof(RectTransform));
                go.transform.SetParent(canvas, false);
                _root = (RectTransform)go.transform;
                _root.pivot = _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
                Canvas c = go.AddComponent<Canvas>();
                // Its own Canvas with a high sorting order draws the ring above the rest of the
                // GUI.
                c.overrideSorting = true; c.sortingOrder = 30001;
                try
                {
                    go.AddComponent<GraphicRaycaster>();
                    CanvasGroup cg = go.AddComponent<CanvasGroup>();
                    cg.ignoreParentGroups = true; cg.blocksRaycasts = true;
                    GameObject blk = new GameObject("Block", typeof(RectTransform));
                    blk.transform.SetParent(go.transform, false);
                    RectTransform br = (RectTransform)blk.transform;
                    br.pivot = br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f);
                    // A huge transparent raycast target, so clicks while the ring is open land on
                    // it and not on the inventory underneath.
                    br.sizeDelta = new Vector2(20000f, 20000f);
                    Graphic bg = blk.AddComponent<Image>(); bg.color = new Color(0f, 0f, 0f, 0f); bg.raycastTarget = true;
                    // No click handler on the block.
                }
                catch (Exception ex) { Quiet.Warn("Radial click sheet: " + ex.Message); }
            }
            Tx.Active(_root.gameObject, true);
            _root.position = new Vector3(at.x, at.y, 0f);
            // The root's position is set before Build, so every wedge and label is centred on the
            // press point.
            Build(acts);
            _open = true;
            _confirm = false;
            _hot = -1;
        }

        private static void Build(List<Act> acts)
        {
            // The trash option's two steps (Trash it / Keep it) differ, so a
            // ring stuck around from the last one can't just be left alone.
            foreach (Opt o in Opts)
            {
                // Labels aren't children of their wedge, so both objects must be destroyed.
                if (o.Rt != null) { UnityEngine.Object.Destroy(o.Rt.gameObject); }
                if (o.Label != null) { UnityEngine.Object.Destroy(o.Label.gameObject); }
            }
            Opts.Clear();
            // Local units under _root. The canvas scale is applied by the hierarchy, unlike Tick's
            // hit test.
            float R = VeldeVelPlugin.ItemRadialSize.Value * 1.35f;
            int n = acts.Count;
            float step = 360f / n;
            for (int i = 0; i < n; i++)
            {
                Opt o = new Opt { Act = acts[i] };
                GameObject g = new GameObject(acts[i].ToString(), typeof(RectTransform));
                g.transform.SetParent(_root, false);
                o.Rt = (RectTransform)g.transform;
                o.Rt.pivot = o.Rt.anchorMin = o.Rt.anchorMax = new Vector2(0.5f, 0.5f);
                o.Rt.sizeDelta = new Vector2(R * 2f, R * 2f);
                // The sprite's left edge is the wedge's clockwise edge.
                float start = (i - 0.5f) * step + 1.5f;
                o.Rt.localRotation = Quaternion.Euler(0f, 0f, -start);
                o.Disc = g.AddComponent<Image>(); o.Disc.sprite = Wedge();
                o.Disc.type = Image.Type.Filled; o.Disc.fillMethod = Image.FillMethod.Radial360;
                o.Disc.fillOrigin = (int)Image.Origin360.Top; o.Disc.fillClockwise = true;
                // The step-3 fill leaves the 3° gap.
                o.Disc.fillAmount = (step - 3f) / 360f; // 3° gap, cut from the clockwise edge
                o.Disc.raycastTarget = false;
                Color tc = (acts[i] == Act.Trash || acts[i] == Act.Confirm) ? new Color(1f, 0.55f, 0.5f, 1f)
                    : (acts[i] == Act.Keep ? new Color(0.6f, 1f, 0.55f, 1f) : Color.white);
                o.Label = GameText.Create(_root, Name(acts[i]), VeldeVelPlugin.ItemRadialText.Value, tc, false);
                // GameText.Create can give null, in which case a DigitText label is made instead.
                if (o.Label == null)
                {
                    DigitText lab = DigitText.Create("Label", _root);
                    lab.rectTransform.anchorMin = lab.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    lab.SetText(Name(acts[i]), R * 0.17f, VeldeVelPlugin.Font.Value);
                    lab.Shadow = 1.2f; lab.color = tc;
                    o.Label = lab;
                }
                // Same clockwise-from-up convention as Tick's Atan2, so each label sits on its
                // wedge's centre line.
                float a = i * step * Mathf.Deg2Rad;
                // 0.68 R is halfway between the inner hole (0.36 R) and the outer edge.
                float lr = R * 1.36f * 0.5f;
                ((RectTransform)o.Label.transform).anchoredPosition = new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * lr;
                Opts.Add(o);
            }
            // The hub floats over the centre: a chip painted like the grid's back
            // tile (Skin chip_back, else the shared circle), with the item's icon
            // on top filling most of it.
            if (_hub == null)
            {
                // Hub and icon are made once. Their sprites are refreshed on every Build.
                GameObject hg = new GameObject("Hub", typeof(RectTransform));
                hg.transform.SetParent(_root, false);
                _hub = hg.AddComponent<Image>(); _hub.raycastTarget = false;
                GameObject ig = new GameObject("Icon", typeof(RectTransform));
                ig.transform.SetParent(hg.transform, false);
                _hubIcon = ig.AddComponent<Image>(); _hubIcon.raycastTarget = false;
                _hubIcon.preserveAspect = true;
                RectTransform iir = (RectTransform)ig.transform;
                iir.anchorMin = new Vector2(0.2f, 0.2f);
                iir.anchorMax = new Vector2(0.8f, 0.8f);
                iir.offsetMin = iir.offsetMax = Vector2.zero;
            }
            _hub.sprite = Skin.Load("chip_back", new Vector4()) ?? FoodLayout.SharedCircle();
            // Diameter is 92% of the hole, e.g. R = 135 gives 135 × 0.36 × 2 × 0.92 ≈ 89.
            _hub.rectTransform.sizeDelta = Vector2.one * (R * Inner * 2f * 0.92f);
            // Sibling order gives wedges at the bottom, hub over them, labels on top (next loop).
            _hub.transform.SetAsLastSibling();
            _hubIcon.sprite = _item != null ? _item.GetIcon() : null;
            _hubIcon.enabled = _hubIcon.sprite != null;

            foreach (Opt o in Opts) { o.Label.transform.SetAsLastSibling(); }
        }

        /// <summary>
        /// Shared by the sprite, Tick's hit band and the hub size, so the three stay matched.
        /// </summary>
        private const float Inner = 0.36f;  // of the outer radius
        private const float GapDeg = 3f;

        /// <summary>Solid ring with a bevel at its outer and inner edges.</summary>
        internal static Sprite Wedge()
        {
            // Built once and shared by every wedge. Each Image shows a slice of it through its
            // radial fill.
            if (_wedge != null) { return _wedge; }
            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[256 * 256];
            // Outer 126.5 leaves a margin inside the 256 texture. The inner radius is about 45.5
            // pixels.
            float c = 128f, outer = 126.5f, inner = outer * Inner;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float r = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c));
                    // Alpha coverage: 1 inside the ring, fading over one pixel at each edge, e.g.
                    // r = 126.5 gives 0.5 and r = 127 gives 0.
                    float col = Mathf.Clamp01(outer + 0.5f - r) * Mathf.Clamp01(r - inner + 0.5f);
                    // Bevel: bright bands near both edges, shaded between.
                    float t = Mathf.Clamp01((r - inner) / (outer - inner));
                    Color base_ = Color.Lerp(new Color(0.20f, 0.155f, 0.11f), new Color(0.12f, 0.09f, 0.065f), t);
                    // Peaks 2.5 pixels inside each edge and fades to nothing 2 pixels either side
                    // of that.
                    float rim = Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(r - (outer - 2.5f)) / 2f),
                        Mathf.Clamp01(1f - Mathf.Abs(r - (inner + 2.5f)) / 2f));
                    base_ = Color.Lerp(base_, new Color(0.55f, 0.43f, 0.26f), rim);
                    px[y * 256 + x] = new Color(base_.r, base_.g, base_.b, col * 0.95f);
                }
            tex.SetPixels32(px);
            tex.Apply();
            _wedge = Sprite.Create(tex, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 100f);
            return _wedge;
        }

        private static Sprite _wedge;
        /// <summary>
        /// Cancels a pending press as well as any open ring.
        /// </summary>
        internal static void FocusLost() { _pressing = false; Close(); }

        private static Image _hub;
        private static Image _hubIcon;

        private static string Name(Act a)
        {
            switch (a)
            {
                case Act.Confirm: return "Trash it";
                // Reads the live equipped state when each ring is built.
                case Act.Equip: return _item.m_equipped ? "Unequip" : "Equip";
                default: return a.ToString();
            }
        }

        private static void Do(InventoryGui gui, Act a)
        {
            Player pl = Player.m_localPlayer;
            // The item may have been moved, used up or removed while the ring was open; then
            // nothing happens.
            if (pl == null || _item == null || _inv == null || !_inv.ContainsItem(_item)) { return; }
            try
            {
                switch (a)
                {
                    case Act.Equip:
                        pl.UseItem(_inv, _item, true);
                        break;
                    case Act.Use:
                        pl.UseItem(_inv, _item, true);
                        break;
                    case Act.Split:
                        // The split dialog is reached by reflection, looked up once.
                        if (_split == null) { _split = AccessTools.Method(typeof(InventoryGui), "ShowSplitDialog"); }
                        _split?.Invoke(gui, new object[] { _item, _inv });
                        break;
                    case Act.Drop:
                        // Drop and Trash unequip first, so nothing equipped leaves the inventory.
                        if (_item.m_equipped) { pl.UnequipItem(_item, true); }
                        pl.DropItem(_inv, _item, _item.m_stack);
                        break;
                    case Act.Trash:
                        if (_item.m_equipped) { pl.UnequipItem(_item, true); }
                        _inv.RemoveItem(_item);
                        break;
                }
            }
            catch (Exception ex) { Quiet.Warn("Radial " + a + " failed: " + ex.Message); }
        }

        private static void Close()
        {
            // Hides without destroying. Opts and the hub stay until the next Build replaces or
            // refreshes them.
            _open = false;
            _hot = -1;
            _confirm = false;
            if (_root != null) { Tx.Active(_root.gameObject, false); }
        }
    }
}
