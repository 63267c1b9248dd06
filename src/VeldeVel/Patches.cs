using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VeldeVel
{
    // Records the backpack height the game asks for, and marks that a resize is under way
    // until the call has finished.
    [HarmonyPatch(typeof(Player), "SetInventorySize")]
    static class Player_SetInventorySize_Equipment
    {
        /// <summary>
        /// True for the length of SetInventorySize. It forces the resize patch to lay out the rows
        /// again.
        /// </summary>
        internal static bool Sizing;

        /// <summary>
        /// Runs ahead of other prefixes and records rows as the caller passed it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(Player __instance, int rows)
        {
            // Before a local player exists, any player's size is taken.
            if (Player.m_localPlayer == null || __instance == Player.m_localPlayer)
                Equipment.Vanilla = Mathf.Clamp(rows, 0, 9);
            Sizing = true;
        }

        /// <summary>
        /// A finalizer runs even when the method throws, so Sizing is cleared either way and the
        /// exception passes on unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception) { Sizing = false; return __exception; }
    }

    // A new character gets the equipment rows straight away.
    [HarmonyPatch(typeof(Player), "Awake")]
    static class Player_Awake_Equipment
    {
        static void Postfix(Player __instance)
        {
            if (!VeldeVelPlugin.EquipOn) return;
            var inv = __instance.GetInventory();
            if (inv != null && Equipment.Height(inv) < Equipment.Rows + Equipment.Extra)
                Equipment.SetHeight(inv, Equipment.Rows + Equipment.Extra);
        }
    }

    // An item loaded into a row below the player's inventory makes the inventory tall
    // enough to hold it, so it is kept rather than dropped.
    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
    static class Inventory_AddItemAt_Equipment
    {
        static void Prefix(Inventory __instance, int y)
        {
            // Only the container named "Inventory", and only for rows up to 12. y + 1 makes the
            // grid just tall enough for the cell.
            if (y >= Equipment.Height(__instance) && y <= 12 && __instance.GetName() == "Inventory")
            {
                Equipment.SetHeight(__instance, y + 1);
                VeldeVelPlugin.Log.LogInfo("Equipment slots: an item saved in the equipment row was loaded; the extra row was added so it is kept.");
            }
        }
    }

    // Before the game drops what no longer fits, the equipment row is placed below the
    // backpack's new height, what was in the old rows is moved down with it, and worn gear
    // found further down is put back into its empty slot.
    [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
    static class Humanoid_DropInvalidItems_Equipment
    {
        static void Prefix(Humanoid __instance)
        {
            var player = __instance as Player;
            if (player == null || !VeldeVelPlugin.EquipOn) return;
            var inv = player.GetInventory();
            if (inv == null) return;
            try
            {
                int rows = Equipment.Height(inv);
                // No resize under way and the rows are already laid out for this player at the
                // right height.
                if (!Player_SetInventorySize_Equipment.Sizing && Equipment.SizedFor == player
                    && rows == Equipment.Rows + Equipment.Extra) return;
                // Without a resize under way the height may already include the extra rows, so the
                // recorded vanilla height is the backpack size.
                if (!Player_SetInventorySize_Equipment.Sizing && Equipment.Vanilla > 0) rows = Equipment.Vanilla;
                int front = BetterArcheryCompat.QuiverRow;
                int backpack = rows;
                if (front > 0)
                {
                    // With a quiver row the backpack ends just above the row before it. Example:
                    // quiver row 5 gives Base 4, equipment row 6 and a height of 8.
                    backpack = front - 1;
                    rows = front + 1;
                }
                // Heights outside 1-14 are left alone.
                if (rows < 1 || rows > 14) return;
                int oldRow = Equipment.Rows;
                // Items move only when this player was laid out before and the row goes down.
                bool shift = Equipment.SizedFor == player && oldRow > 0 && rows > oldRow;
                Equipment.Rows = rows;
                Equipment.Base = backpack;
                Equipment.SizedFor = player;
                Equipment.SetHeight(inv, rows + Equipment.Extra);
                if (shift)
                {
                    // The potion row moves first. Example: moving from row 4 to row 5, the
                    // potion-row items at 5 go to 6, which empties row 5 for the equipment row.
                    var items = new List<ItemDrop.ItemData>(inv.GetAllItems());
                    foreach (var it in items)
                    {
                        int x, y;
                        if (Equipment.Pos(it, out x, out y) && y == oldRow + 1 && inv.GetItemAt(x, rows + 1) == null)
                            Equipment.MoveTo(inv, it, x, rows + 1);
                    }
                    foreach (var it in items)
                    {
                        int x, y;
                        if (Equipment.Pos(it, out x, out y) && y == oldRow && inv.GetItemAt(x, rows) == null)
                            Equipment.MoveTo(inv, it, x, rows);
                    }
                }
                // Gear found below the equipment row goes into its slot if that is empty. Anything
                // else there is left for the game's drop.
                foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    int x, y;
                    if (!Equipment.Pos(it, out x, out y) || y <= rows) continue;
                    int slot = Equipment.SlotOf(it);
                    if (slot >= 0 && Equipment.InSlot(inv, slot) == null)
                        Equipment.MoveTo(inv, it, slot, rows);
                }
                VeldeVelPlugin.Log.LogInfo("Equipment slots: backpack is " + rows + " rows; armor row kept below it.");
            }
            catch (Exception e)
            {
                Quiet.Warn("Equipment slots (resize): " + e.Message);
            }
        }
    }

    // The search for an empty slot sees only the backpack, never the extra rows.
    [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
    static class Inventory_FindEmptySlot_Equipment
    {
        /// <summary>
        /// The finalizer restores the height even if the search throws. A state of 0 means the
        /// height was left untouched.
        /// </summary>
        static void Prefix(Inventory __instance, out int __state)   { __state = Equipment.Shrink(__instance); }
        static void Finalizer(Inventory __instance, int __state) { if (__state > 0) Equipment.SetHeight(__instance, __state); }
    }

    [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
    static class Inventory_HaveEmptySlot_Equipment
    {
        static void Prefix(Inventory __instance, out int __state)   { __state = Equipment.Shrink(__instance); }
        static void Finalizer(Inventory __instance, int __state) { if (__state > 0) Equipment.SetHeight(__instance, __state); }
    }
}
