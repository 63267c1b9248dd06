/*
 * Keeps three food squares as a vertical strip in the right panel, tied to three cells of the
 * player's inventory grid on the potion belt's row, starting at column X0. Layout is called to
 * build the strip once under its parent, then on each call it places the squares and mirrors
 * whatever food sits in those cells: icon, grey placeholder, stack count, key label and tooltip.
 * MenuTick, while the inventory is open, finds the square under the pointer and hands the click to
 * BeltClicks with IsFood as the filter. _root and the Slots array are shared by both, so MenuTick
 * finds nothing until Layout has made and shown the group.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // The right panel's food strip: three squares on the same row as the potion belt.
    internal static class FoodColumn
    {
        internal const int Count = 3;
        /// <summary>
        /// Squares cover grid columns X0 to X0 + Count - 1, that is 3, 4 and 5.
        /// </summary>
        internal const int X0 = 3;         // first square

        /// <summary>
        /// Layout sets it to null only by replacing it; Hide deactivates it, which also makes
        /// SlotAt and MenuTick ignore the squares.
        /// </summary>
        private static RectTransform _root;   // the group - it moves as one
        private static Sprite _ghost;
        /// <summary>
        /// Set only once ObjectDB exists, so calls made earlier keep retrying; after that the
        /// cached result, even null, is returned without looking again.
        /// </summary>
        private static bool _ghostLooked;

        private class Slot
        {
            public RectTransform Rt;
            public Image Hit;
            public Image Icon;
            public Image Ghost;      // grey food silhouette behind an empty square
            public DigitText Num;
            public DigitText Key;
            public Component Cnt;    // the same count badge the hotbar uses
            /// <summary>
            /// TipItem, TipSet and TipAt throttle tooltip rebuilds: one happens on first use, when
            /// the item reference changes, or once TipAt has passed.
            /// </summary>
            public ItemDrop.ItemData TipItem;
            public bool TipSet;
            public float TipAt;
        }

        /// <summary>
        /// Index 0 is the top square, 1 the middle, 2 the bottom; Layout fills all three when it
        /// creates _root.
        /// </summary>
        private static readonly Slot[] Slots = new Slot[Count];

        /// <summary>
        /// Both the food belt setting and the potion belt must be on, so the strip never shows
        /// without the belt row.
        /// </summary>
        internal static bool Shown { get { return VeldeVelPlugin.FoodBeltOn.Value && PotionBelt.On; } }

        // The same row the potion belt walks.
        private static int Row { get { return PotionBelt.Row; } }

        // True when this item sits in one of the three food squares.
        internal static bool Keeps(ItemDrop.ItemData it, int x, int y)
        {
            // Example: with the strip shown, a cooked food item at column 4 of Row is kept, but
            // one at column 6 or a non-food item at column 4 is not.
            return Shown && y == Row && x >= X0 && x < X0 + Count && IsFood(it);
        }

        internal static ItemDrop.ItemData In(Inventory inv, int i)
        {
            // Returns null, without reading the grid, when there is no inventory or Row is zero or
            // less.
            ItemDrop.ItemData it = inv != null && Row > 0 ? inv.GetItemAt(X0 + i, Row) : null;
            return IsFood(it) ? it : null;
        }

        internal static bool IsFood(ItemDrop.ItemData it)
        {
            ItemDrop.ItemData.SharedData s = it != null ? it.m_shared : null;
            // Counts as food only if it is a consumable that gives health, stamina or eitr; other
            // consumables are rejected.
            return s != null && s.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                   && (s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0);
        }

        // A food item's own icon to draw grey.
        private static Sprite Ghost()
        {
            if (_ghostLooked) return _ghost;
            if (ObjectDB.instance == null) return null;
            _ghostLooked = true;   // ObjectDB is ready only in game: look once it is
            try
            {
                string[] enduring = { "CookedMeat", "Raspberry", "Honey" };
                // Names are tried in order and the first prefab with an icon wins; if none yields
                // one, _ghost stays null for good.
                foreach (string name in enduring)
                {
                    GameObject g = ObjectDB.instance.GetItemPrefab(name);
                    ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
                    if (d == null) continue;
                    _ghost = d.m_itemData.GetIcon();
                    if (_ghost != null) break;
                }
            }
            catch { }
            return _ghost;
        }

        internal static void Hide()
        {
            if (_root != null) Tx.Active(_root.gameObject, false);
        }

        // cy is where the middle square stands; the first square is above it, the last below.
        internal static void Layout(RectTransform parent, float cx, float cy, float size, float gap)
        {
            // A new parent destroys the old group with its squares and rebuilds all three, so
            // Slots always belongs to the current _root.
            if (_root == null || _root.parent != parent)
            {
                if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
                GameObject go = new GameObject("RH_FoodBelt", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                _root = (RectTransform)go.transform;
                _root.anchorMin = _root.anchorMax = parent.pivot;   // the panel's own centre
                _root.pivot = new Vector2(0.5f, 0.5f);
                _root.sizeDelta = Vector2.zero;
                for (int i = 0; i < Count; i++) Slots[i] = Make(i);
            }
            Tx.Active(_root.gameObject, true);
            // Moved to the end of the parent's children so the strip draws above the panel's other
            // elements.
            Tx.Last(_root);
            Tx.Anchored(_root, Vector2.zero);
            Player lp = Player.m_localPlayer;
            Inventory inv = lp != null ? lp.GetInventory() : null;
            for (int i = 0; i < Count; i++)
            {
                Slot w = Slots[i];

                // Unity's y grows upward, so with size 40 and gap 4 the offsets are cy + 44, cy
                // and cy - 44 for squares 0, 1 and 2.
                Tx.Anchored(w.Rt, new Vector2(cx, cy - (i - 1) * (size + gap)));
                Tx.Size(w.Rt, new Vector2(size, size));

                ItemDrop.ItemData food = In(inv, i);
                bool filled = food != null;

                SlotBorder.Show(w.Rt, true, !filled);

                Sprite icon = filled ? food.GetIcon() : null;
                // Sprites and colours are assigned only when they differ, to avoid marking the
                // graphic dirty every frame.
                if (w.Icon.sprite != icon) w.Icon.sprite = icon;
                Tx.Enabled(w.Icon, w.Icon.sprite != null);

                // Grey silhouette - empty squares only.
                Sprite ghost = !filled && VeldeVelPlugin.ArmourSilhouettes.Value ? Ghost() : null;
                if (w.Ghost.sprite != ghost) w.Ghost.sprite = ghost;
                Tx.Enabled(w.Ghost, w.Ghost.sprite != null);
                if (w.Ghost.sprite != null)
                {
                    Color ghostColour = VeldeVelPlugin.SilhouetteColor.Value;
                    if (w.Ghost.color != ghostColour) w.Ghost.color = ghostColour;
                }

                // The hotbar's own count badge, made lazily; the plain number is the fallback.
                if (w.Cnt == null) w.Cnt = SlotCount.Make(w.Rt);
                bool badge = w.Cnt != null;
                if (badge) SlotCount.Show(w.Cnt, filled ? food.m_stack : 0);
                // The plain number appears only without a badge and only for stacks above one;
                // font size is at least 12, e.g. size 30 gives 9.6, raised to 12.
                Tx.Enabled(w.Num, !badge && filled && food.m_stack > 1);
                if (!badge && filled && food.m_stack > 1)
                {
                    w.Num.SetText(NumberText.Int(food.m_stack), Mathf.Max(12f, size * 0.32f), VeldeVelPlugin.Font.Value);
                    w.Num.Shadow = 1.3f;
                    if (w.Num.color != Color.white) w.Num.color = Color.white;
                    Tx.Anchored(w.Num.rectTransform, new Vector2(size * 0.28f, -size * 0.3f));
                }

                // Which key opens that square's food.
                string key = PotionBelt.KeyName(i);
                // An empty key name hides the label, but its text is still set so it is current
                // when a key is bound.
                Tx.Enabled(w.Key, key.Length > 0);
                w.Key.SetText(key, Mathf.Max(12f, size * 0.3f), VeldeVelPlugin.Font.Value);
                w.Key.Shadow = 1.3f;
                Color keyColour = VeldeVelPlugin.NumberColor.Value;
                if (w.Key.color != keyColour) w.Key.color = keyColour;
                Tx.Anchored(w.Key.rectTransform, new Vector2(-size * 0.34f, size * 0.32f));
                // Last sibling so the key label draws over the icon, placeholder and count.
                Tx.Last(w.Key.transform);

                // Unscaled time keeps the one-second refresh running while game time is paused.
                if (!w.TipSet || w.TipItem != food || Time.unscaledTime >= w.TipAt)
                {
                    w.TipSet = true;
                    w.TipItem = food;
                    w.TipAt = Time.unscaledTime + 1f;
                    Grids.SetTip(w.Rt,
                        filled ? HoverTips.Localize(food.m_shared.m_name) : "Food",
                        filled ? FullTip(food) : "Drag food here.");
                }
            }
        }

        // The item's own tooltip text, or its description when that fails.
        private static string FullTip(ItemDrop.ItemData it)
        {
            try
            {
                string t = it.GetTooltip();
                if (!string.IsNullOrEmpty(t)) return HoverTips.Localize(t);
            }
            catch { }
            // Reached when GetTooltip throws or returns empty text.
            return HoverTips.Localize(it.m_shared.m_description);
        }

        private static Slot Make(int i)
        {
            Slot w = new Slot();
            GameObject slot = new GameObject("Food" + i, typeof(RectTransform));
            slot.transform.SetParent(_root, false);
            w.Rt = (RectTransform)slot.transform;
            w.Rt.anchorMin = w.Rt.anchorMax = w.Rt.pivot = new Vector2(0.5f, 0.5f);

            w.Hit = slot.AddComponent<Image>();
            // Fully transparent but a raycast target, so the whole square catches the pointer
            // while the child images do not.
            w.Hit.color = new Color(0f, 0f, 0f, 0f);
            w.Hit.raycastTarget = true;

            GameObject ic = new GameObject("Icon", typeof(RectTransform));
            ic.transform.SetParent(slot.transform, false);
            RectTransform iw = (RectTransform)ic.transform;
            // Icon is inset 12% on each side; the placeholder below is inset slightly more, at
            // 14%.
            iw.anchorMin = new Vector2(0.12f, 0.12f);
            iw.anchorMax = new Vector2(0.88f, 0.88f);
            iw.offsetMin = iw.offsetMax = Vector2.zero;
            w.Icon = ic.AddComponent<Image>();
            w.Icon.raycastTarget = false;
            w.Icon.preserveAspect = true;

            // Created after Icon, so it draws above it, but Layout enables only one of the two at
            // a time.
            GameObject gh = new GameObject("Ghost", typeof(RectTransform));
            gh.transform.SetParent(slot.transform, false);
            RectTransform gw = (RectTransform)gh.transform;
            gw.anchorMin = new Vector2(0.14f, 0.14f);
            gw.anchorMax = new Vector2(0.86f, 0.86f);
            gw.offsetMin = gw.offsetMax = Vector2.zero;
            w.Ghost = gh.AddComponent<Image>();
            w.Ghost.raycastTarget = false;
            w.Ghost.preserveAspect = true;

            w.Num = DigitText.Create("Count", slot.transform);
            w.Num.rectTransform.anchorMin = w.Num.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            w.Key = DigitText.Create("Key", slot.transform);
            w.Key.rectTransform.anchorMin = w.Key.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            return w;
        }

        private static int SlotAt(Vector2 screen)
        {
            // Returns -1 when the group is missing or inactive, otherwise the first square whose
            // rectangle contains the screen point.
            if (_root == null || !_root.gameObject.activeInHierarchy) return -1;
            for (int i = 0; i < Count; i++)
            {
                Rect box;
                if (Slots[i] != null && HoverTips.Over(Slots[i].Rt, screen, out box)) return i;
            }
            return -1;
        }

        // Clicks on the three squares while the inventory is open; shares BeltClicks with the potion belt.
        internal static void MenuTick()
        {
            InventoryGui gui = InventoryGui.instance;
            // Each early return leaves the click alone: no open inventory, no visible strip, no
            // player, no pointer, a popup under it, or no square hit.
            if (gui == null || !InventoryGui.IsVisible()) return;
            bool on = _root != null && _root.gameObject.activeInHierarchy;
            Player p = Player.m_localPlayer;
            if (!on || p == null) return;
            Vector2 mouse;
            if (!HoverTips.Pointer(out mouse) || HoverTips.UnderPopup(mouse)) return;
            int at = SlotAt(mouse);
            if (at < 0) return;
            Inventory inv = p.GetInventory();
            // Passes the square's current food, or null, with its grid cell so BeltClicks can
            // take, drop or swap items and refuse non-food with the message.
            BeltClicks.Tick(gui, p, inv, In(inv, at), X0 + at, Row, IsFood, "Only food goes here");
        }
    }
}
