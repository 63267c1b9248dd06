/*
 * Harmony patches that change game inventory behaviour while the local inventory is taller than
 * Equipment.Rows, meaning it carries extra equipment rows. Each patch first checks for that case
 * and otherwise lets the game's own method run unchanged. The room check and the grid drop take
 * over the call by returning false from their prefix. The empty-slot count and take-all patches
 * change state in a prefix and undo it in a finalizer, which Harmony runs even when the original
 * throws. The OnSelectedItem note keeps the selected item in static fields that the drop patch
 * reads during that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // Room check for the local inventory when it has the extra equipment rows: free stack space
    // plus the empty cells of the backpack rows.
    [HarmonyPatch(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class Inventory_CanAddItem_Equipment
    {
        // Reflection lookups are cached across calls: the float overload of FindFreeStackSpace is
        // tried first and the int overload second, and _freeStackInt records which of the two was
        // found.
        private static MethodInfo _freeStack;
        private static bool _freeStackInt;
        private static Func<Inventory, string, int, int> _roomI;
        private static Func<Inventory, string, float, int> _roomF;

        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            // Any other inventory, a disabled feature, or an inventory without extra rows falls
            // through to the game's own check.
            if (item == null || __instance != Equipment.Local || !VeldeVelPlugin.EquipOn || Equipment.Height(__instance) <= Equipment.Rows)
                return true;
            try
            {
                // A stack of zero or less means the item's whole current stack.
                if (stack <= 0)
                    stack = item.m_stack;

                if (_freeStack == null)
                {
                    _freeStack = AccessTools.Method(typeof(Inventory), "FindFreeStackSpace", new[] { typeof(string), typeof(float) }, null) ??
                        AccessTools.Method(typeof(Inventory), "FindFreeStackSpace", new[] { typeof(string), typeof(int) }, null);
                    _freeStackInt = _freeStack != null && _freeStack.GetParameters()[1].ParameterType == typeof(int);
                }

                int free = 0;
                // These are open-instance delegates, with the Inventory passed as the first
                // argument. If CreateDelegate throws, both stay null and the slower reflection
                // Invoke below is used.
                if (_freeStack != null && _roomI == null && _roomF == null)
                {
                    try
                    {
                        if (_freeStackInt)
                            _roomI = (Func<Inventory, string, int, int>)Delegate.CreateDelegate(typeof(Func<Inventory, string, int, int>), _freeStack);
                        else
                            _roomF = (Func<Inventory, string, float, int>)Delegate.CreateDelegate(typeof(Func<Inventory, string, float, int>), _freeStack);
                    }
                    catch { }
                }
                if (_roomI != null)
                    free = _roomI(__instance, item.m_shared.m_name, item.m_worldLevel);
                else if (_roomF != null)
                    free = _roomF(__instance, item.m_shared.m_name, item.m_worldLevel);
                else if (_freeStack != null)
                {
                    // The level is boxed as the parameter's own type before Invoke.
                    object lvl = _freeStackInt ? (object)item.m_worldLevel : (object)(float)item.m_worldLevel;
                    free = Convert.ToInt32(_freeStack.Invoke(__instance, new object[] { item.m_shared.m_name, lvl }));
                }

                int used = 0;
                // Counts items that sit in rows with y below Equipment.Base. Those rows are the
                // backpack part of the grid.
                foreach (var other in __instance.GetAllItems())
                {
                    int ox, oy;
                    if (Equipment.Pos(other, out ox, out oy) && oy < Equipment.Base)
                        used++;
                }
                // This gives the number of empty backpack cells. For example, a width of 8, a Base
                // of 4 and 30 counted items leave 2 cells.
                int extraCells = __instance.GetWidth() * Equipment.Base - used;

                // Continuing the example, free space 10, max stack 50 and a request of 100 give 10
                // + 2*50 = 110, which is at least 100, so the item fits. Max keeps a negative cell
                // count from lowering the result.
                __result = free + Mathf.Max(0, extraCells) * item.m_shared.m_maxStackSize >= stack;
                // Returning false skips the game's method. The catch below returns true, so the
                // game's check runs if anything here throws.
                return false;
            }
            catch (Exception e) { Quiet.Warn("Room check: " + e.Message); return true; }
        }
    }

    // Empty slot count: the equipment rows are left out while the count runs.
    [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
    internal static class Inventory_GetEmptySlots_Equipment
    {
        private static void Prefix(Inventory __instance, out int __state)
        {
            // Shrink's return value is the height to restore. A value of zero or less leaves the
            // height alone in the finalizer.
            __state = Equipment.Shrink(__instance);
        }

        private static void Finalizer(Inventory __instance, int __state)
        {
            if (__state > 0)
                Equipment.SetHeight(__instance, __state);
        }
    }

    // Take all: items sitting in the equipment rows of the source are parked off the grid while the
    // move runs and put back afterwards, unless they can stay at the same cell of the local inventory.
    [HarmonyPatch(typeof(Inventory), "MoveAll")]
    internal static class Inventory_MoveAll_Equipment
    {
        /// <summary>
        /// An item's cell from before it was parked, used to restore it if it stays in the source.
        /// </summary>
        internal struct Kept { public ItemDrop.ItemData Item; public int X, Y; }

        /// <summary>
        /// Limits logging to the first failure. The prefix and the finalizer share this flag.
        /// </summary>
        private static bool _err;

        private static void Prefix(Inventory __instance, Inventory fromInventory, out List<Kept> __state)
        {
            __state = null;
            try
            {
                Inventory lp = Equipment.Local;
                if (lp == null || __instance != lp || fromInventory == null || fromInventory == lp || !VeldeVelPlugin.EquipOn || Equipment.Height(lp) <= Equipment.Rows)
                    return;
                // Iterates over a copy, so changes to the source's item list during the loop
                // cannot break the enumeration.
                foreach (var it in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
                {
                    int x, y;
                    if (!Equipment.Pos(it, out x, out y) || y < Equipment.Base)
                        continue;
                    // An item that can stay at the same cell of the local inventory, where that
                    // cell is empty, is left in place for the move.
                    if (Equipment.KeepsAt(lp, it, x, y) && lp.GetItemAt(x, y) == null)
                        continue;
                    (__state ?? (__state = new List<Kept>())).Add(new Kept { Item = it, X = x, Y = y });
                    // The original cell is recorded before this overwrites the position.
                    Equipment.SetPos(it, -1, -1);
                }
            }
            catch (Exception e) { if (!_err) { _err = true; VeldeVelPlugin.Log.LogWarning("Take all: " + e.Message); } }
        }

        /// <summary>
        /// Only items still in the source had their positions lost, so only those are put back.
        /// Items the move took are left alone. The original exception is returned unchanged, so it
        /// still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Inventory fromInventory, List<Kept> __state)
        {
            if (__state == null || fromInventory == null)
                return __exception;
            try
            {
                bool moved = false;
                foreach (var k in __state)
                    if (k.Item != null && fromInventory.ContainsItem(k.Item))
                        moved |= Equipment.SetPos(k.Item, k.X, k.Y);
                // The change notification is raised once, and only if at least one SetPos reported
                // a change.
                if (moved)
                    Equipment.CallChanged(fromInventory);
            }
            catch (Exception e) { if (!_err) { _err = true; VeldeVelPlugin.Log.LogWarning("Take all: " + e.Message); } }
            return __exception;
        }
    }

    // Second belt slot: its status effect is taken out of the local player's equipment effects.
    [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
    internal static class Humanoid_UpdateEquipmentStatusEffects_Belt2
    {
        private static FieldInfo _set;
        private static bool _err;

        private static void Prefix(Humanoid __instance)
        {
            try
            {
                Player p = __instance as Player;
                // Only the local player's effects are changed.
                if (p == null || p != Player.m_localPlayer)
                    return;
                StatusEffect se = Equipment.Belt2StatusEffect(p.GetInventory());
                if (se == null)
                    return;
                // The effect is removed from the set before the game's method runs.
                if (_set == null)
                    _set = AccessTools.Field(typeof(Humanoid), "m_equipmentStatusEffects");
                (_set?.GetValue(p) as HashSet<StatusEffect>)?.Remove(se);
            }
            catch (Exception e) { if (!_err) { _err = true; VeldeVelPlugin.Log.LogWarning("Second equipment slot effect: " + e.Message); } }
        }
    }

    // Drop from an equipment slot onto an occupied cell: stacks are left to the game, single items swap,
    // with the displaced item going to a free backpack cell.
    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    internal static class InventoryGrid_DropItem_Equipment
    {
        private static bool _err;

        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, object[] __args, ref bool __result)
        {
            try
            {
                Inventory lp = Equipment.Local;
                if (lp == null || fromInventory != lp || item == null || !VeldeVelPlugin.EquipOn || Equipment.Height(lp) <= Equipment.Rows)
                    return true;

                int srcX, srcY;
                // Only drags that start from a cell at or below row Equipment.Base are handled
                // here.
                if (!Equipment.Pos(item, out srcX, out srcY) || srcY < Equipment.Base)
                    return true;

                Inventory target = __instance.GetInventory();
                int toX, toY;
                // The fourth argument holds the target cell. If it cannot be read, the game
                // handles the drop.
                if (target == null || __args == null || __args.Length < 4 || !Equipment.XY(__args[3], out toX, out toY))
                    return true;

                ItemDrop.ItemData targetItem = target.GetItemAt(toX, toY);
                // Drops onto an empty cell, onto the item itself, or of a partial stack are left
                // to the game.
                if (targetItem == null || targetItem == item || amount != item.m_stack)
                    return true;
                // Items count as stackable when they share a name, have a matching quality (if
                // quality matters) and have a max stack above 1.
                bool stackable = targetItem.m_shared.m_name == item.m_shared.m_name
                    && (item.m_shared.m_maxQuality <= 1 || targetItem.m_quality == item.m_quality)
                    && targetItem.m_shared.m_maxStackSize > 1;
                if (stackable)
                    return true;

                // If the target item can sit in the dragged item's slot, the game's own swap is
                // used.
                if (Equipment.KeepsAt(lp, targetItem, srcX, srcY))
                    return true;
                int nx, ny;
                if (!Equipment.FreeBackpackCellOf(lp, out nx, out ny))
                {
                    Toast.Show("No room in your backpack for " + HoverTips.Localize(targetItem.m_shared.m_name));
                    __result = false;
                    // With no free backpack cell, the drop fails and the game's method is skipped.
                    return false;
                }
                // This is true only while OnSelectedItem is running for this same target item and
                // it was worn.
                bool wasWorn = targetItem == InventoryGui_OnSelectedItem_Note.Target && InventoryGui_OnSelectedItem_Note.TargetWorn;

                // The dragged item is removed first, then the target item goes to the free
                // backpack cell, then the dragged item goes to the target cell.
                fromInventory.RemoveItem(item);
                fromInventory.MoveItemToThis(target, targetItem, targetItem.m_stack, nx, ny);
                target.MoveItemToThis(fromInventory, item, amount, toX, toY);

                // A target item that was worn is re-equipped from its new cell if the move left it
                // unequipped.
                ItemDrop.ItemData sentBack = wasWorn ? lp.GetItemAt(nx, ny) : null;
                if (sentBack != null && !sentBack.m_equipped && Player.m_localPlayer != null)
                    Player.m_localPlayer.EquipItem(sentBack, false);

                __result = true;
                return false;
            }
            catch (Exception e) { if (!_err) { _err = true; VeldeVelPlugin.Log.LogWarning("Slot drop: " + e.Message); } return true; }
        }
    }

    // Remembers the item passed to OnSelectedItem and whether it was worn, for as long as the call runs.
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class InventoryGui_OnSelectedItem_Note
    {
        /// <summary>
        /// The drop patch reads these fields while OnSelectedItem is running.
        /// </summary>
        internal static ItemDrop.ItemData Target;
        internal static bool TargetWorn;

        private static void Prefix(ItemDrop.ItemData item) { Target = item; TargetWorn = item != null && item.m_equipped; }
        /// <summary>
        /// The note is cleared even when the call throws, and the exception still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { Target = null; TargetWorn = false; return __exception; }
    }
}
