/*
 * Draws a column of three squares showing the arrows held in the first three cells of the quiver
 * row, read by column and row from the local player's inventory. Layout runs with the parent and
 * geometry to use, building the column the first time or whenever the parent changes, then
 * refreshing icons, silhouettes, counts, key labels and cached tooltips; Hide only deactivates it.
 * While the inventory is open, MenuTick shrinks or restores the QuiverSlotBkg object and the
 * matching grid cells, then passes clicks on a square to BeltClicks. The squares live in the
 * shared Slots array and _root, so SlotAt and MenuTick only react once Layout has built and
 * activated them.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// BetterArchery's quiver, as a column of three squares.
    /// </summary>
    internal static class QuiverColumn
    {
        /// <summary>
        /// Number of squares, which is also the number of columns (0 to 2) of the quiver row that
        /// In reads and HideTheirs hides.
        /// </summary>
        internal const int Count = 3;

        /// <summary>
        /// One square's UI objects plus a tooltip cache; Hit is a transparent raycast target, so
        /// pointer tests land on the square even when it is empty.
        /// </summary>
        private class Slot
        {
            public RectTransform Rt;
            public Image Hit;
            public Image Icon;
            public Image Ghost;
            public DigitText Num, Key;
            public Component Cnt;   // the shared stack count; Num is drawn only when there is none
            public ItemDrop.ItemData TipItem;   // what Tip last had for this square
            /// <summary>
            /// TipAt is set one second ahead each time the tip is written, so an unchanged item
            /// still gets a fresh tip every second.
            /// </summary>
            public bool TipSet; public float TipAt;  // the tip is rebuilt after this
        }

        /// <summary>
        /// Filled by Make when the root is created; entries stay null until the first Layout, which
        /// SlotAt checks for.
        /// </summary>
        private static readonly Slot[] Slots = new Slot[Count];
        private static RectTransform _root;
        private static Sprite     _ghost;     // what an empty square shows in place of the arrows
        /// <summary>
        /// Set only once ObjectDB exists, so the icon lookup runs at most once after that, even
        /// when it finds nothing.
        /// </summary>
        private static bool       _ghostLooked;
        private static Transform  _theirBkg;      // BetterArchery's QuiverSlotBkg, found by name
        private static float      _bkgLookAt;     // looked for every two seconds until found
        private static FieldInfo  _elements;      // InventoryGrid.m_elements
        private static FieldInfo  _grid;          // InventoryGui.m_playerGrid - to reach the grid of the open inventory
        /// <summary>
        /// Taken from the first cell that is not a Component and reused for later cells.
        /// </summary>
        private static FieldInfo _goField;

        internal static bool Shown
        {
            get
            {
                // All four must hold; a QuiverRow of zero or less means no quiver row is known.
                return VeldeVelPlugin.QuiverColumnOn.Value
                    && !Compat.EquipmentAndQuickSlots
                    && BetterArcheryCompat.QuiverRow > 0 && BetterArcheryCompat.Equipped();
            }
        }

        private static int Row { get { return BetterArcheryCompat.QuiverRow; } }

        /// <summary>The quiver's arrows, or none. Looked up by row and column, not by inventory index.</summary>
        internal static ItemDrop.ItemData In(Inventory inv, int i)
        {
            // i is the column and Row the row. A null inventory, a row of zero or less, or a
            // non-arrow item in that cell all give null, so a quiver item sitting there reads as
            // empty.
            ItemDrop.ItemData it = inv != null && Row > 0 ? inv.GetItemAt(i, Row) : null;
            return IsArrows(it) ? it : null;
        }

        /// <summary>Ammo, but not a quiver itself.</summary>
        internal static bool IsArrows(ItemDrop.ItemData it)
        {
            // Only Ammo and AmmoNonEquipable pass, and then only if neither the drop prefab's name
            // nor the shared name contains "quiver" in any case; a null shared name counts as
            // empty and passes.
            if (it == null || it.m_shared == null) return false;
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    if (it.m_dropPrefab != null && it.m_dropPrefab.name.IndexOf("quiver", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return false;
                    return (it.m_shared.m_name ?? "").IndexOf("quiver", System.StringComparison.OrdinalIgnoreCase) < 0;
                default:
                    return false;
            }
        }

        private static Sprite Ghost()
        {
            // When ObjectDB is not ready, null is returned without marking the lookup done, so a
            // later call tries again. Any exception leaves _ghost null for good.
            if (_ghostLooked) return _ghost;
            if (ObjectDB.instance == null) return null;
            _ghostLooked = true;
            try
            {
                foreach (string name in new[] { "ArrowWood", "ArrowFlint" })
                {
                    var go = ObjectDB.instance.GetItemPrefab(name);
                    var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    // The first prefab in the list whose icon is not null wins.
                    if (drop != null) { _ghost = drop.m_itemData.GetIcon(); if (_ghost != null) break; }
                }
            }
            catch { }
            return _ghost;
        }

        internal static void Hide()
        {
            // The slots survive, so the next Layout reuses them.
            if (_root != null) Tx.Active(_root.gameObject, false);
        }

        /// <summary>
        /// cx and cy place the middle square; the others sit one step of size + gap above and
        /// below. With size 40 and gap 4, square 0 is at cy + 44, square 1 at cy and square 2 at cy
        /// − 44.
        /// </summary>
        internal static void Layout(RectTransform parent, float cx, float cy, float size, float gap)
        {
            if (_root == null || _root.parent != parent)
            {
                // Destroying the old root takes its slot objects with it, so all three are remade
                // below.
                if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
                var root = new GameObject("RH_Quiver", typeof(RectTransform));
                root.transform.SetParent(parent, false);
                _root = (RectTransform)root.transform;
                // A zero-size root anchored at the parent's pivot makes every anchored position
                // below relative to that pivot.
                _root.anchorMin = _root.anchorMax = parent.pivot;
                _root.pivot = new Vector2(0.5f, 0.5f); _root.sizeDelta = Vector2.zero;
                for (int i = 0; i < Count; i++) Slots[i] = Make(i);
            }

            Tx.Active(_root.gameObject, true);
            Tx.Last(_root);
            Tx.Anchored(_root, Vector2.zero);

            var player = Player.m_localPlayer;
            var inv = player != null ? player.GetInventory() : null;

            for (int i = 0; i < Count; i++)
            {
                var s = Slots[i];
                Tx.Anchored(s.Rt, new Vector2(cx, cy - (i - 1) * (size + gap)));
                Tx.Size(s.Rt, new Vector2(size, size));

                ItemDrop.ItemData it = In(inv, i);
                bool has = it != null;
                SlotBorder.Show(s.Rt, true, !has);
                var icon = has ? it.GetIcon() : null;
                if (s.Icon.sprite != icon) s.Icon.sprite = icon;
                Tx.Enabled(s.Icon, icon != null);
                // An arrow outline in the empty square.
                var shape = !has && VeldeVelPlugin.ArmourSilhouettes.Value ? Ghost() : null;
                if (s.Ghost.sprite != shape) s.Ghost.sprite = shape;
                Tx.Enabled(s.Ghost, shape != null);
                if (shape != null) { var c = VeldeVelPlugin.SilhouetteColor.Value; if (s.Ghost.color != c) s.Ghost.color = c; }
                // Retried on each Layout until it returns something; while it is null, the square
                // draws its own count with Num, and only for stacks above 1.
                if (s.Cnt == null) s.Cnt = SlotCount.Make(s.Rt);
                var shared = s.Cnt != null;
                // An empty square passes 0 to the shared count.
                if (shared) SlotCount.Show(s.Cnt, has ? it.m_stack : 0);
                Tx.Enabled(s.Num, !shared && has && it.m_stack > 1);
                if (!shared && has && it.m_stack > 1)
                {
                    // The font never goes below 12: size 30 gives 9.6, raised to 12, while size 50
                    // gives 16.
                    s.Num.SetText(NumberText.Int(it.m_stack), Mathf.Max(12f, size * 0.32f), VeldeVelPlugin.Font.Value);
                    s.Num.Shadow = 1.3f;
                    if (s.Num.color != Color.white) s.Num.color = Color.white;
                    Tx.Anchored(s.Num.rectTransform, new Vector2(size * 0.28f, -size * 0.3f));
                }
                var key = PotionBelt.KeyName(i);
                // An empty key name hides the label, but its text is still set.
                Tx.Enabled(s.Key, key.Length > 0);
                s.Key.SetText(key, Mathf.Max(12f, size * 0.30f), VeldeVelPlugin.Font.Value);
                s.Key.Shadow = 1.3f;
                var nc = VeldeVelPlugin.NumberColor.Value;
                if (s.Key.color != nc) s.Key.color = nc;
                Tx.Anchored(s.Key.rectTransform, new Vector2(-size * 0.34f, size * 0.32f));
                Tx.Last(s.Key.transform);

                // TipItem is compared by reference, so moving a different stack into the square
                // rebuilds the tip at once.
                if (!s.TipSet || s.TipItem != it || Time.unscaledTime >= s.TipAt)
                {
                    s.TipSet = true; s.TipItem = it; s.TipAt = Time.unscaledTime + 1f;
                    string head = has ? HoverTips.Localize(it.m_shared.m_name) : "Quiver";
                    string body = has ? FullTip(it) : "Drag arrows here.";
                    Grids.SetTip(s.Rt, head, body);
                }
            }
        }

        /// <summary>The item's own tooltip - its status buff and stats, not just the flavour line.</summary>
        private static string FullTip(ItemDrop.ItemData it)
        {
            // Uses the item's tooltip when it builds without error and is not empty, otherwise the
            // plain description.
            try { var s = it.GetTooltip(-1); if (!string.IsNullOrEmpty(s)) return HoverTips.Localize(s); } catch { }
            return HoverTips.Localize(it.m_shared.m_description);
        }

        /// <summary>
        /// Must run after _root is set, because the square is parented to it; Layout sets _root
        /// before calling this.
        /// </summary>
        private static Slot Make(int i)
        {
            var slot = new Slot();
            var go = new GameObject("Quiver" + i, typeof(RectTransform));
            go.transform.SetParent(_root, false);
            slot.Rt = (RectTransform)go.transform;
            slot.Rt.pivot = slot.Rt.anchorMin = slot.Rt.anchorMax = new Vector2(0.5f, 0.5f);
            slot.Hit = go.AddComponent<Image>();
            slot.Hit.color = new Color(0f, 0f, 0f, 0f); slot.Hit.raycastTarget = true;

            var ic = new GameObject("Icon", typeof(RectTransform));
            ic.transform.SetParent(go.transform, false);
            var rt = (RectTransform)ic.transform;
            // The icon is inset 12% on each side and the ghost 14%; neither catches raycasts, so
            // Hit receives the pointer.
            rt.anchorMin = new Vector2(0.12f, 0.12f); rt.anchorMax = new Vector2(0.88f, 0.88f);
            rt.offsetMax = rt.offsetMin = Vector2.zero;
            slot.Icon = ic.AddComponent<Image>();
            slot.Icon.raycastTarget = false; slot.Icon.preserveAspect = true;

            var gh = new GameObject("Ghost", typeof(RectTransform));
            gh.transform.SetParent(go.transform, false);
            var ghr = (RectTransform)gh.transform;
            ghr.anchorMin = new Vector2(0.14f, 0.14f); ghr.anchorMax = new Vector2(0.86f, 0.86f);
            ghr.offsetMax = ghr.offsetMin = Vector2.zero;
            slot.Ghost = gh.AddComponent<Image>();
            slot.Ghost.raycastTarget = false; slot.Ghost.preserveAspect = true;

            slot.Num = DigitText.Create("Count", go.transform);
            slot.Num.rectTransform.anchorMin = slot.Num.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            slot.Key = DigitText.Create("Key", go.transform);
            slot.Key.rectTransform.anchorMin = slot.Key.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            return slot;
        }

        private static int SlotAt(Vector2 screen)
        {
            // Returns -1 when the column is missing or inactive or no square is under the point;
            // otherwise the first square that matches.
            if (_root == null || !_root.gameObject.activeInHierarchy) return -1;
            for (int i = 0; i < Count; i++)
            {
                Rect _;
                if (Slots[i] != null && HoverTips.Over(Slots[i].Rt, screen, out _)) return i;
            }
            return -1;
        }

        /// <summary>Handles clicks on the quiver squares while the inventory is open.</summary>
        internal static void MenuTick()
        {
            if (!BetterArcheryCompat.Present) return;
            var gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible()) return;
            bool shown = _root != null && _root.gameObject.activeInHierarchy;
            // Runs before the shown check, so switching the option off restores the hidden objects
            // while the inventory is still open.
            HideTheirs(gui, VeldeVelPlugin.QuiverColumnOn.Value && !Compat.EquipmentAndQuickSlots);
            var player = Player.m_localPlayer; if (!shown || player == null) return;
            Vector2 screen;
            // A pointer over a popup is ignored, so clicks there do not reach the squares.
            if (!HoverTips.Pointer(out screen) || HoverTips.UnderPopup(screen, null)) return;
            int i = SlotAt(screen); if (i < 0) return;

            var inv = player.GetInventory();
            // Passes the square's arrows, its column and row, IsArrows as the filter for what may
            // be placed, and the message shown when an item is refused.
            BeltClicks.Tick(gui, player, inv, In(inv, i), i, Row, IsArrows, "Only arrows go in the quiver");
        }

        /// <summary>
        /// Hides BetterArchery's own quiver, or brings it back.
        /// </summary>
        private static void HideTheirs(InventoryGui gui, bool hide)
        {
            try
            {
                if (_theirBkg == null && Time.unscaledTime >= _bkgLookAt)
                {
                    // The search runs at most every two seconds until the object is found. If it
                    // is later destroyed, Unity's null comparison makes _theirBkg null again and
                    // the search resumes.
                    _bkgLookAt = Time.unscaledTime + 2f;
                    _theirBkg = FindDeep(gui.transform, "QuiverSlotBkg");
                }
                if (_theirBkg != null) Scale(_theirBkg, hide);

                // The quiver row's grid cells go with it.
                if (_grid == null) _grid = AccessTools.Field(typeof(InventoryGui), "m_playerGrid");
                var grid = _grid?.GetValue(gui) as InventoryGrid;
                var inv = grid != null ? grid.GetInventory() : null;
                int row = Row;
                // Cells are only touched once the open grid's inventory and a quiver row are both
                // known.
                if (inv == null || row <= 0) return;
                if (_elements == null) _elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
                var elements = _elements?.GetValue(grid) as System.Collections.IList;
                if (elements == null) return;
                int w = inv.GetWidth();
                for (int i = 0; i < Count; i++)
                {
                    // Cells are stored row by row: with a width of 8 and row 4, the quiver cells
                    // are 32, 33 and 34. Indices outside the list and null cells are skipped.
                    int idx = row * w + i;
                    if (idx < 0 || idx >= elements.Count || elements[idx] == null) continue;
                    var cell = elements[idx];
                    // A cell is either a Component or an object holding its GameObject in m_go.
                    var t = (cell as Component)?.transform;
                    if (t == null)
                    {
                        if (_goField == null) _goField = AccessTools.Field(cell.GetType(), "m_go");
                        t = (_goField?.GetValue(cell) as GameObject)?.transform;
                    }
                    if (t != null) Scale(t, hide);
                }
            }
            catch { }
        }

        // 0.0001, not 0 - a zero scale has no inverse.
        private static readonly Vector3 Gone = new Vector3(0.0001f, 0.0001f, 1f);

        private static void Scale(Transform t, bool hide)
        {
            // Only a scale that is exactly Gone is put back to one, so a scale set elsewhere is
            // left alone.
            if (hide) { if (t.localScale != Gone) t.localScale = Gone; }
            else if (t.localScale == Gone) t.localScale = Vector3.one;
        }

        private static Transform FindDeep(Transform root, string name)
        {
            // Inactive children are searched too; the first match in hierarchy order is returned,
            // which can be root itself.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }
}
