/*
 * Runs the two bins beneath the inventory grid: Layout builds them once per panel and repaints
 * them every frame, and Tick reads each left click on them. The item being dragged is read through
 * reflection on the game's drag fields. Drop hands that item to the game's own drop call. Recycle
 * needs two clicks on the same item and count within four seconds, removes the item, then puts a
 * fifth of its recipe cost into the bag and spawns on the ground whatever does not fit. The armed
 * state is shared between Tick, which sets and clears it, and Layout, which shows it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // The two bins under the grid.
    //
    // Vanilla can already drop anything - drag it into the world - so Drop here
    // is a second way.
    //
    // Recycle asks twice: the first click arms one item, the second destroys it
    // and gives back a fifth of the materials its recipe costs.
    internal static class Bins
    {
        /// <summary>
        /// One bin's UI objects plus a cache of the last text measurement, so the label width is
        /// only re-measured when the text, the room it has or the font size changes.
        /// </summary>
        private class Bin
        {
            public RectTransform Rt;
            public Image Back;
            public Image Icon;
            /// <summary>
            /// Label parts as returned by GameText.Shadowed; element 1 is the one measured for
            /// width, so a label with fewer than two parts counts as zero width.
            /// </summary>
            public Component[] Label;
            public string Title;
            public bool Measured;
            public string MeasText;
            public float MeasW, MeasSize;
            /// <summary>
            /// Preferred width of the label text from the last measurement, used to centre the icon
            /// and the word as one group.
            /// </summary>
            public float Tw;
        }

        /// <summary>
        /// Index 0 is Drop and index 1 is Recycle; Layout and Tick both depend on this order.
        /// </summary>
        private static readonly Bin[] All = new Bin[2];

        /// <summary>
        /// Holds both bins; it is rebuilt whenever the inventory panel it hangs from is a different
        /// object.
        /// </summary>
        private static RectTransform _root;
        /// <summary>
        /// Resolved by name on the first click that hits a bin, then reused; any of them may stay
        /// null, and each use checks for that.
        /// </summary>
        private static FieldInfo _dragItem, _dragInv, _dragAmount;
        private static MethodInfo _setupDrag;
        /// <summary>
        /// The recycle item awaiting its second click, the count it was armed with and the unscaled
        /// time at which the arming lapses.
        /// </summary>
        private static ItemDrop.ItemData _armed;
        private static int _armedAmount;
        private static float _armedUntil;

        // -------- layout ----------------------------------------------------

        internal static void Hide()
        {
            if (_root != null) Tx.Active(_root.gameObject, false);
        }

        // The whole set, across the grid under the inventory panel.
        internal static void Layout(RectTransform panel, Rect area)
        {
            // A new or changed panel means the old bins would sit under the wrong parent, so they
            // are destroyed and both bins are made again.
            if (_root == null || _root.parent != panel)
            {
                if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
                var go = new GameObject("RH_Bins", typeof(RectTransform));
                go.transform.SetParent(panel, false);
                _root = (RectTransform)go.transform;
                // Anchoring at the panel's pivot means the anchored positions below are measured
                // from that pivot, the same space the area rectangle is given in.
                _root.anchorMin = _root.anchorMax = panel.pivot;
                _root.pivot = new Vector2(0.5f, 0.5f);
                _root.sizeDelta = Vector2.zero;

                All[0] = Make("Drop", "Drop", "Drag an item here to drop it on the ground.");
                All[1] = Make("Recycle", "Recycle",
                    "Drag an item here, then click again, to destroy it. " +
                    "A crafted item gives back a fifth of the materials it was made from.");
            }

            Tx.Active(_root.gameObject, true);
            Tx.Last(_root);
            Tx.Anchored(_root, Vector2.zero);

            float gap = 10f;
            // Side by side, each taking half the area's width.
            float w = (area.width - gap) * 0.5f;
            // Example: an area 300 wide with the 10 gap gives w = 145, so the bin centres fall at
            // xMin + 72.5 and xMin + 227.5.
            float h = area.height;

            // The hover highlight only shows while something is being dragged, because a bin only
            // acts on a dragged item.
            bool dragging = InventoryGui.instance != null && HoverTips.Dragging(InventoryGui.instance);
            Vector2 p;
            bool have = HoverTips.Pointer(out p);
            for (int i = 0; i < 2; i++)
            {
                var b = All[i];
                Tx.Size(b.Rt, new Vector2(w, h));
                Tx.Anchored(b.Rt, new Vector2(area.xMin + w * 0.5f + i * (w + gap), area.center.y));

                Rect over;
                bool hover = dragging && have && HoverTips.Over(b.Rt, p, out over);
                // The second click, shown as the second click.
                bool armed = i == 1 && _armed != null && Time.unscaledTime < _armedUntil;
                SlotBorder.Show(b.Rt, true, true);

                // Dark red while armed, amber under a dragged item, otherwise fully transparent so
                // only the slot border shows.
                Color back = armed ? new Color(0.45f, 0.08f, 0.05f, 0.6f)
                    : hover ? new Color(0.35f, 0.25f, 0.08f, 0.5f)
                    : new Color(0f, 0f, 0f, 0f);
                // Writing the colour only when it differs leaves an unchanged frame without any
                // graphic update.
                if (b.Back.color != back) b.Back.color = back;
                string title = armed ? "Click again to recycle" : b.Title;
                var col = hover || armed ? new Color(1f, 0.82f, 0.4f, 1f) : new Color(0.9f, 0.84f, 0.72f, 0.9f);

                // The icon takes 62% of the bin height; the text room is the width left after the
                // icon and an 18 unit margin.
                float iconSize = h * 0.62f;
                float gapIL = 6f;
                float reserve = w - iconSize - 18f;
                // Example: a bin 40 high gets a 24.8 icon and a font of 20, the 20 cap and half
                // the height being equal there.
                float fs = Mathf.Min(20f, h * 0.5f);

                // Measure the word again only when its text, room or size changed.
                if (!b.Measured || !string.Equals(b.MeasText, title) || b.MeasW != reserve || b.MeasSize != fs)
                {
                    // Placed once at the origin with the final text and size so the width read
                    // next is the width of what will be drawn.
                    GameText.Place(b.Label, Vector2.zero, title, reserve, fs, col);
                    try
                    {
                        // A failed measurement counts as zero width, which still leaves the icon
                        // and the word centred on the icon side.
                        b.Tw = b.Label != null && b.Label.Length > 1 ? CharSheet.PrefW(b.Label[1]) : 0f;
                    }
                    catch { b.Tw = 0f; }
                    b.Measured = true; b.MeasText = title; b.MeasW = reserve; b.MeasSize = fs;
                }
                float tw2 = b.Tw;
                // Centred as a whole - icon and word together - not the word alone.
                float total = iconSize + gapIL + tw2;
                // Example: icon 24.8, gap 6 and word 50 give a total of 80.8; the icon centre
                // lands at -28 and the word centre at 15.4, so the pair straddles the bin's
                // middle.
                GameText.Place(b.Label, new Vector2(-total * 0.5f + iconSize + gapIL + tw2 * 0.5f, 0f), title, reserve, fs, col);
                if (((Graphic)b.Icon).color != col) ((Graphic)b.Icon).color = col;
                Tx.Size(b.Icon.rectTransform, new Vector2(iconSize, iconSize));
                Tx.Anchored(b.Icon.rectTransform, new Vector2(-total * 0.5f + iconSize * 0.5f, 0f));
            }
        }

        private static Sprite _drop, _bin;

        /// <summary>
        /// Built on first use and kept for the rest of the session.
        /// </summary>
        private static Sprite DropIcon()
        {
            if (_drop != null) return _drop;
            return _drop = Draw((x, y) =>
            {
                // Texture rows count up from the bottom, so the head, widest at y 32 and narrowing
                // to a point at y 12, points down at the tray.
                bool shaft = x >= 27 && x <= 37 && y >= 26 && y <= 58;
                bool head = y >= 12 && y <= 32 && Mathf.Abs(x - 32) <= (y - 12) * 1.05f;
                bool tray = y >= 2 && y <= 6 && x >= 10 && x <= 54;
                return shaft || head || tray;
            });
        }

        private static Sprite BinIcon()
        {
            if (_bin != null) return _bin;
            return _bin = Draw((x, y) =>
            {
                // The lid spans y 47 to 52 with the handle above it; the body narrows by 0.12 per
                // row going down and loses three vertical slits.
                bool lid = y >= 47 && y <= 52 && x >= 12 && x <= 52;
                bool handle = y > 52 && y <= 57 && x >= 25 && x <= 39;
                bool body = y >= 4 && y <= 43 && x >= 16 + (43 - y) * 0.12f && x <= 48 - (43 - y) * 0.12f;
                bool slits = y >= 11 && y <= 36
                    && (Mathf.Abs(x - 25) <= 1.5f || Mathf.Abs(x - 32) <= 1.5f || Mathf.Abs(x - 39) <= 1.5f);
                return lid || handle || (body && !slits);
            });
        }

        /// <summary>
        /// Rasterises a shape test over a 64 by 64 white texture and turns it into a sprite centred
        /// on its middle; only the alpha carries the shape.
        /// </summary>
        private static Sprite Draw(Func<float, float, bool> inside)
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // 3x3 supersampling, so the edges are not stepped.
                    int hits = 0;
                    for (int j = 0; j < 3; j++)
                        for (int i = 0; i < 3; i++)
                            if (inside(x + (i + 0.5f) / 3f, y + (j + 0.5f) / 3f)) hits++;
                    // Coverage becomes alpha with integer division: 4 of the 9 samples inside
                    // gives 255 * 4 / 9 = 113.
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(255 * hits / 9));
                }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Needs _root to exist already, since the new bin is parented under it.
        /// </summary>
        private static Bin Make(string name, string title, string tip)
        {
            var b = new Bin { Title = title };
            var go = new GameObject("RH_Bin_" + name, typeof(RectTransform));
            go.transform.SetParent(_root, false);
            b.Rt = (RectTransform)go.transform;
            b.Rt.anchorMin = b.Rt.anchorMax = new Vector2(0.5f, 0.5f);
            b.Rt.pivot = new Vector2(0.5f, 0.5f);

            b.Back = go.AddComponent<Image>();
            b.Back.sprite = WoodPanel.PlainRoundedSprite();
            b.Back.type = Image.Type.Sliced;
            // The background receives raycasts so the bin's area can detect the pointer.
            b.Back.raycastTarget = true;

            var icon = new GameObject("Icon", typeof(RectTransform));
            icon.transform.SetParent(go.transform, false);
            b.Icon = icon.AddComponent<Image>();
            // Disabled so the pointer lands on the background rather than the icon.
            b.Icon.raycastTarget = false;
            b.Icon.preserveAspect = true;
            // Only the name "Drop" gets the arrow; any other name gets the bin icon.
            b.Icon.sprite = name == "Drop" ? DropIcon() : BinIcon();
            var ir = b.Icon.rectTransform;
            ir.pivot = new Vector2(0.5f, 0.5f); ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 0.5f);

            b.Label = GameText.Shadowed(go.transform, 18f, Color.white, true, null);
            // Only the text is wanted: strip any images the label came with.
            if (b.Label != null)
                foreach (var c in b.Label)
                    if (c != null) foreach (var im in c.GetComponentsInChildren<Image>(true)) UnityEngine.Object.Destroy(im);
            // The tooltip hangs on the bin's own rectangle, so it covers the icon and the word
            // too.
            Grids.SetTip(b.Rt, title, tip);
            return b;
        }

        /// <summary>
        /// Expected to run every frame while the inventory is open; it only acts on a left click
        /// that lands on a bin while the game is carrying an item.
        /// </summary>
        internal static void Tick(InventoryGui gui)
        {
            if (_root == null || !_root.gameObject.activeInHierarchy) return;
            // An arming that lapses is cleared here even if the pointer never returns to the bin.
            if (_armed != null && Time.unscaledTime >= _armedUntil) _armed = null;

            Vector2 p;
            // A click under a popup belongs to the popup, not to a bin.
            if (!HoverTips.LeftClick() || !HoverTips.Pointer(out p) || HoverTips.UnderPopup(p, null)) return;

            int hit = -1;
            for (int i = 0; i < 2; i++)
            {
                Rect r;
                if (All[i] != null && HoverTips.Over(All[i].Rt, p, out r)) { hit = i; break; }
            }
            if (hit < 0) return;

            // What the game is carrying. Fields are resolved once.
            if (_dragItem == null)
            {
                _dragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
                _dragInv = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
                _dragAmount = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
                _setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
            }
            // Missing fields, a null value or a value of another type all come out as null, and
            // the click is ignored below.
            var item = _dragItem?.GetValue(gui) as ItemDrop.ItemData;
            var from = _dragInv?.GetValue(gui) as Inventory;
            var inv = Player.m_localPlayer;
            // With nothing carried or no local player the click falls through and is not marked as
            // taken.
            if (item == null || from == null || inv == null || item.m_shared == null) return;
            // The click has been taken: a grid beneath the bin must not also act.
            HoverTips.DropFrame = Time.frameCount;

            int count = item.m_stack;
            // The drag amount is clamped to the stack: 0 becomes 1, and 25 of a stack of 10
            // becomes 10; if it cannot be read, the whole stack is used.
            try { if (_dragAmount != null) count = Mathf.Clamp(Convert.ToInt32(_dragAmount.GetValue(gui)), 1, item.m_stack); }
            catch { }

            if (hit == 0)
            {
                // Drop: the game's own call, so the position and the velocity are
                // the game's.
                if (item.m_equipped) inv.UnequipItem(item, true);
                // The equipped item is unequipped before dropping.
                inv.DropItem(from, item, count);
                // Clearing the game's drag afterwards keeps it from carrying an item that has left
                // the inventory.
                Release(gui);
                return;
            }

            // Recycle: arm first, destroy second.
            if (_armed != item || _armedAmount != count || Time.unscaledTime >= _armedUntil)
            {
                _armed = item; _armedAmount = count;
                // Unscaled time keeps the four-second window running even when game time is slowed
                // or paused.
                _armedUntil = Time.unscaledTime + 4f;
                string back = RefundText(item, count);
                Toast.Show("Recycle " + count + " " + HoverTips.Localize(item.m_shared.m_name)
                    + "? Click Recycle again" + (back.Length > 0 ? " (back: " + back + ")" : " (nothing comes back)"));
                return;
            }
            // Disarmed before anything can fail, so a failed attempt needs a fresh pair of clicks.
            _armed = null;

            // The item may have gone in those four seconds.
            if (!from.ContainsItem(item)) { Release(gui); return; }

            // The refund is worked out while the item is still in the inventory and before it is
            // unequipped.
            var refund = Refunds(item, count);
            if (item.m_equipped) inv.UnequipItem(item, true);
            // If removal fails, nothing is refunded.
            if (!from.RemoveItem(item, count)) { Release(gui); return; }
            Release(gui);

            // The refund goes into the bag where it fits.
            var bag = inv.GetInventory();
            foreach (var r in refund)
            {
                int maxStack = MaxStack(r.Key);
                // Whatever AddPrefab could not place, including the full amount when the game's
                // AddItem cannot be found, continues to the ground drop.
                int left = AddPrefab(bag, r.Key, r.Value, maxStack);
                if (left <= 0) continue;
                // Only the part that did not fit is dropped in front of the player.
                try
                {
                    // Spawns at most 50 ground stacks of the resource's largest stack size per
                    // resource; any exception stops the spawning for that resource.
                    for (int guard = 0; left > 0 && guard < 50; guard++)
                    {
                        int put = Mathf.Min(left, maxStack);
                        // 0.8 in front of the player and 1 above, one stack at a time.
                        var go = UnityEngine.Object.Instantiate(r.Key,
                            inv.transform.position + inv.transform.forward * 0.8f + Vector3.up, Quaternion.identity);
                        var drop = go.GetComponent<ItemDrop>();
                        if (drop != null) drop.SetStack(put);
                        left -= put;
                    }
                }
                catch { }
            }
            // The toast recomputes the refund text from the item after its removal, with the same
            // count.
            Toast.Show("Recycled " + HoverTips.Localize(item.m_shared.m_name)
                + (refund.Count > 0 ? ": got back " + RefundText(item, count) : ""));
        }

        /// <summary>
        /// Falls back to 1 for a null prefab, a prefab without item data or a failure, and never
        /// returns less than 1.
        /// </summary>
        private static int MaxStack(GameObject prefab)
        {
            try
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
            }
            catch { return 1; }
        }

        private static MethodInfo _addPrefab;

        // Adds at most one stack per call to Inventory.AddItem(GameObject, int).
        // Returns what could not be placed.
        private static int AddPrefab(Inventory inv, GameObject prefab, int amount, int max)
        {
            if (_addPrefab == null)
                _addPrefab = HarmonyLib.AccessTools.Method(typeof(Inventory), "AddItem", new Type[] { typeof(GameObject), typeof(int) });
            // Without the game's method nothing is added and the whole amount is reported as left
            // over.
            if (_addPrefab == null) return amount;
            int left = amount;
            for (int guard = 0; left > 0 && guard < 50; guard++)
            {
                // Example: 120 with a stack size of 50 tries 50, 50, then 20; if the third cannot
                // be added, 20 is returned.
                int put = Mathf.Min(left, Mathf.Max(1, max));
                if (!inv.CanAddItem(prefab, put)) break;
                bool done;
                // Only a returned true counts as placed; false stops the loop, and an exception
                // returns what is still left.
                try { done = _addPrefab.Invoke(inv, new object[] { prefab, put }) is bool b && b; }
                catch { return left; }
                if (!done) break;
                left -= put;
            }
            return left;
        }

        /// <summary>
        /// Passing null item and inventory to the game's drag setup ends the drag; errors are
        /// swallowed so a bin action still finishes.
        /// </summary>
        private static void Release(InventoryGui gui)
        {
            try { _setupDrag?.Invoke(gui, new object[] { null, null, 1 }); } catch { }
        }

        // -------- refunds ---------------------------------------------------

        private const float Refund = 0.2f;

        /// <summary>
        /// Lists each recipe ingredient with a fifth of its cost, rounded down, and leaves out any
        /// that come to zero; an item with no recipe or no resources yields an empty list.
        /// </summary>
        private static List<KeyValuePair<GameObject, int>> Refunds(ItemDrop.ItemData it, int amount)
        {
            var outp = new List<KeyValuePair<GameObject, int>>();
            Recipe recipe = null;
            try { recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(it) : null; } catch { }
            if (recipe == null || recipe.m_resources == null || recipe.m_resources.Length == 0) return outp;
            float perStack = Mathf.Max(1, recipe.m_amount);
            // For stackable items the count is measured in recipe batches; anything else counts as
            // one item.
            float stacks = it.m_shared.m_maxStackSize > 1 ? amount / perStack : 1f;
            foreach (var req in recipe.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                // The cost of every level up to this item's quality, scaled by
                // the stacks.
                int each = 0;
                // Adds the cost of every quality level from 1 to the item's quality: 5 at level 1
                // and 3 at level 2 make 8, and floor(8 * 0.2) gives 1 back.
                for (int q = 1; q <= Mathf.Max(1, it.m_quality); q++) each += req.GetAmount(q);
                // Example: a recipe giving 20 from 8 wood, recycling 10, is 0.5 batches, so
                // floor(8 * 0.5 * 0.2) = 0 and wood is left out.
                int n = Mathf.FloorToInt(each * stacks * Refund);
                if (n > 0) outp.Add(new KeyValuePair<GameObject, int>(req.m_resItem.gameObject, n));
            }
            return outp;
        }

        /// <summary>
        /// Joins the refund as "count name" pairs separated by commas; an empty result means
        /// nothing comes back.
        /// </summary>
        private static string RefundText(ItemDrop.ItemData it, int amount)
        {
            var sb = new StringBuilder();
            foreach (var r in Refunds(it, amount))
            {
                if (sb.Length > 0) sb.Append(", ");
                var drop = r.Key.GetComponent<ItemDrop>();
                sb.Append(r.Value).Append(' ').Append(drop != null ? HoverTips.Localize(drop.m_itemData.m_shared.m_name) : r.Key.name);
            }
            return sb.ToString();
        }
    }
}
