using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VeldeVel
{
    /// <summary>Click handling for stacks.
    ///   - Click a slot with a stack already picked up (in either inventory) and they combine,
    ///     topping the stack in the slot up, or swap when they differ.
    ///   - Shift-click a stack and the game's own split dialog opens once the mouse button is
    ///     released, instead of always taking the lot.
    ///   - Right click uses a potion, an armour or a torch straight from where it lies.</summary>
    internal static class BeltClicks
    {
        private static FieldInfo _dragItem, _dragInv, _dragAmount, _items;
        private static MethodInfo _setupDrag, _split;
        private static ItemDrop.ItemData _splitItem;
        private static Inventory _splitInv;

        private static void Bind()
        {
            // Lookups run only once; _dragItem being set marks that they are done.
            if (_dragItem != null) return;
            _dragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
            _dragInv = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
            _dragAmount = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
            _setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
            _split = AccessTools.Method(typeof(InventoryGui), "ShowSplitDialog");
            _items = AccessTools.Field(typeof(Inventory), "m_inventory");
        }

        /// <summary>Resolves a shift+click queued earlier once the left mouse button has actually
        /// been let go, so the dialog does not catch the same click.</summary>
        internal static void SplitTick(InventoryGui gui)
        {
            if (_splitItem == null) return;
            // Waits while the left button is still down.
            if (Bisect.KeyHeld(KeyCode.Mouse0)) return;
            var it = _splitItem; var inv = _splitInv;
            // Cleared before opening, so a refused or failing open is not retried every frame.
            _splitItem = null; _splitInv = null;
            OpenSplit(gui, it, inv);
        }

        internal static void OpenSplit(InventoryGui gui, ItemDrop.ItemData it, Inventory inv)
        {
            Bind();
            // The item may have moved or shrunk since it was queued, so it must still be in this
            // inventory and hold at least two.
            if (gui == null || it == null || inv == null || !inv.ContainsItem(it) || it.m_stack < 2) return;
            try { _split?.Invoke(gui, new object[] { it, inv }); }
            catch (Exception ex) { Quiet.Warn("Split: " + ex.Message); }
            // The split dialog may sit several parents deep, so each level from the dialog up to
            // the inventory panel is raised to last sibling and it draws on top.
            try
            {
                var d = AccessTools.Field(typeof(InventoryGui), "m_splitDialog")?.GetValue(gui) as Component;
                if (d != null)
                    for (var t = d.transform; t != null && t.parent != null && t != gui.transform; t = t.parent) t.SetAsLastSibling();
            }
            catch { }
        }

        private static bool Shift => Bisect.KeyHeld(KeyCode.LeftShift) || Bisect.KeyHeld(KeyCode.RightShift);

        /// <summary>
        /// A left click always ends handling for this frame, so it can never also trigger a
        /// right-click use.
        /// </summary>
        internal static void Tick(InventoryGui gui, Player p, Inventory inv, ItemDrop.ItemData here,
            int x, int y, Func<ItemDrop.ItemData, bool> fits, string wrong)
        {
            Bind();
            if (HoverTips.LeftClick())
            {
                var held = _dragItem?.GetValue(gui) as ItemDrop.ItemData;
                if (held != null)
                {
                    var from = _dragInv?.GetValue(gui) as Inventory;
                    Drop(gui, inv, held, from, here, x, y, fits, wrong);
                    HoverTips.DropFrame = Time.frameCount;   // a held item is settling, so silent drops stay silent while it does
                }
                else if (here != null)
                {
                    // Shift on a single item falls through to picking it up normally.
                    if (Shift && here.m_stack > 1) { _splitItem = here; _splitInv = inv; }
                    else
                    {
                        // Picks up the whole stack.
                        try { _setupDrag?.Invoke(gui, new object[] { here, inv, here.m_stack }); } catch { }
                    }
                }
                return;
            }
            // Right-click use applies only when nothing is held and no modal is open.
            if (here != null && p != null && Bisect.KeyDown(KeyCode.Mouse1) && !HoverTips.Dragging(gui) && !HoverTips.Modal())
            {
                try { p.UseItem(inv, here, true); }
                catch (Exception ex) { Quiet.Warn("Use item: " + ex.Message); }
            }
        }

        private static void Drop(InventoryGui gui, Inventory inv, ItemDrop.ItemData drag, Inventory from,
            ItemDrop.ItemData here, int x, int y, Func<ItemDrop.ItemData, bool> fits, string wrong)
        {
            // The slot's rule is checked first for both same-inventory and cross-inventory drops.
            if (!fits(drag)) { Toast.Show(wrong); return; }

            // Picked up in the other inventory: move it over or combine with what sits here.
            if (from != null && from != inv) { FromOther(gui, inv, drag, from, here, x, y); return; }

            // Dropping a stack onto itself only lets go of it.
            if (here == drag) { Release(gui); return; }
            if (here == null)
            {
                var there = inv.GetItemAt(x, y);
                // Something else covering this cell blocks the drop unless Equipment.ToBackpack
                // returns true for it.
                if (there != null && there != drag && !Equipment.ToBackpack(inv, there))
                { Toast.Show("That slot is taken"); return; }
            }

            int give = drag.m_stack;
            // The game's drag amount is clamped to 1 through the stack size. For example, 50 from
            // a stack of 20 gives 20. If it cannot be read, the whole stack is given.
            try { if (_dragAmount != null) give = Mathf.Clamp(Convert.ToInt32(_dragAmount.GetValue(gui)), 1, drag.m_stack); }
            catch { }

            if (here != null && here.m_shared.m_name == drag.m_shared.m_name
                && here.m_quality == drag.m_quality && here.m_stack < here.m_shared.m_maxStackSize)
            {
                // For example, 45 of 50 in the slot with 10 given tops up by 5, and the held stack
                // keeps its other items.
                int top = Mathf.Min(give, here.m_shared.m_maxStackSize - here.m_stack);
                here.m_stack += top;
                // The held item is removed only when all of it went in.
                if (top >= drag.m_stack) inv.RemoveItem(drag);
                else drag.m_stack -= top;
                Equipment.CallChanged(inv);
            }
            else if (give < drag.m_stack)
            {
                // Only part of a stack was picked up and what's here isn't this kind - put that part down
                // in its own slot rather than displacing the lot on top of it.
                if (here != null) { Toast.Show("That slot is taken"); return; }
                var items = _items?.GetValue(inv) as List<ItemDrop.ItemData>;
                if (items == null) return;
                // The part becomes a separate, unequipped entry added straight to the inventory's
                // list; the rest stays behind as drag.
                var part = drag.Clone();
                part.m_stack = give;
                part.m_equipped = false;
                drag.m_stack -= give;
                items.Add(part);
                Equipment.MoveTo(inv, part, x, y);
            }
            else
            {
                // The held stack's old cell is where anything in the target slot is displaced to.
                Equipment.Pos(drag, out int ox, out int oy);
                if (here != null && !Equipment.Displace(inv, here, ox, oy))
                { Toast.Show("No room in your backpack for " + HoverTips.Localize(here.m_shared.m_name)); return; }
                Equipment.MoveTo(inv, drag, x, y);
            }
            Release(gui);
        }

        private static void FromOther(InventoryGui gui, Inventory inv, ItemDrop.ItemData drag, Inventory from,
            ItemDrop.ItemData here, int x, int y)
        {
            // The held item has already left its source, so nothing is done.
            if (!from.ContainsItem(drag)) return;
            int give = drag.m_stack;
            try { if (_dragAmount != null) give = Mathf.Clamp(Convert.ToInt32(_dragAmount.GetValue(gui)), 1, drag.m_stack); }
            catch { }

            if (here == null)
            {
                var there = inv.GetItemAt(x, y);
                if (there != null && !Equipment.ToBackpack(inv, there)) { Toast.Show("That slot is taken"); return; }
                inv.MoveItemToThis(from, drag, give, x, y);
                Release(gui);
                return;
            }

            // Put them together rather than leaving the smaller stack sitting loose in a slot
            // beside the one they both belong in.
            if (here.m_shared.m_name == drag.m_shared.m_name && here.m_quality == drag.m_quality && here.m_shared.m_maxStackSize > 1)
            {
                int top = Mathf.Min(give, here.m_shared.m_maxStackSize - here.m_stack);
                if (top <= 0) { Toast.Show("That slot is full"); return; }
                here.m_stack += top;
                if (top >= drag.m_stack) from.RemoveItem(drag); else drag.m_stack -= top;
                Equipment.CallChanged(inv);
                Equipment.CallChanged(from);
                Release(gui);
                return;
            }

            // Only part was picked up and what's here is something else - refuse rather than
            // displace what was already there.
            if (give < drag.m_stack)
            {
                Toast.Show("That slot is taken");
                return;
            }

            // Something else is there: swap them rather than losing either one.
            if (!Equipment.Pos(drag, out var px, out var py)) { Toast.Show("That slot is taken"); return; }
            if (here.m_equipped)
            {
                var pl = Player.m_localPlayer;
                if (pl == null) return;
                // An equipped item is unequipped before it leaves this inventory.
                pl.UnequipItem(here, false);
            }
            // Removed first so its old cell is free for the swapped item.
            from.RemoveItem(drag);
            if (!from.MoveItemToThis(inv, here, here.m_stack, px, py) && inv.ContainsItem(here))
            {
                // Nowhere for the thing that was in the slot to go - put the held stack back and
                // admit defeat, or it comes out of it lost.
                var gone = _items?.GetValue(from) as List<ItemDrop.ItemData>;
                // The held stack is put straight back in the source list at its old cell.
                if (gone != null) { gone.Add(drag); Equipment.MoveTo(from, drag, px, py); }
                Toast.Show("No room in the chest for " + HoverTips.Localize(here.m_shared.m_name));
                return;
            }
            inv.MoveItemToThis(from, drag, drag.m_stack, x, y);
            // If the move did not place it and the cell is still empty, it is added to the list
            // directly.
            if (!inv.ContainsItem(drag) && inv.GetItemAt(x, y) == null)
            {
                var items = _items?.GetValue(inv) as List<ItemDrop.ItemData>;
                if (items != null) { items.Add(drag); Equipment.MoveTo(inv, drag, x, y); }
            }
            Equipment.CallChanged(inv);
            Equipment.CallChanged(from);
            Release(gui);
        }

        /// <summary>After a held item has been put where this class decided, clear the game's own
        /// drag state rather than leaving a ghost hovering over whatever it came from.</summary>
        private static void Release(InventoryGui gui)
        {
            // A null item with amount 1 clears the game's drag state.
            try { _setupDrag?.Invoke(gui, new object[] { null, null, 1 }); }
            catch { }
        }
    }
}
