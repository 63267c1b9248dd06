/*
 * Keeps worn items in an extra bottom row of the local player's inventory grid, one column per
 * item type. The grid height and each item's grid position are private fields that are read and
 * written through reflection, and every move then invokes the inventory's Changed method. Tick
 * runs Sync at most every 0.2 s. Sync grows the grid, moves worn items into their columns and
 * moves other items out of the row, and it removes the row again when the option is off. Harmony
 * patches set the backpack row count when the player's items are checked, add the row on Awake and
 * on load, and lower the height for the length of each empty-slot search or room check.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RingHUD
{
    /// <summary>
    /// Equipment slots: the inventory is grown by one bottom row and a worn item lives
    /// there. Positions are kept by the game's own save; the extra row is not saved.
    /// </summary>
    internal static class Equipment
    {
        /// <summary>
        /// The player whose backpack row count was last taken by the DropInvalidItems prefix. Sync
        /// does not wait for a new local player who is this one.
        /// </summary>
        internal static Player SizedFor;
        /// <summary>
        /// The time at which _lastLocal last changed. Sync holds off for 10 s after that unless the
        /// player is SizedFor.
        /// </summary>
        private static float _localSince;
        private static Player _lastLocal;
        /// <summary>
        /// The inventory whose height currently includes the extra row. The DropInvalidItems prefix
        /// subtracts one from this inventory's height to get its backpack rows, and the
        /// SetInventorySize prefix clears it.
        /// </summary>
        internal static Inventory Grown;

        /// <summary>
        /// Private inventory members, reached by reflection.
        /// </summary>
        private static FieldInfo _fWidth, _fHeight, _fGridPos, _fx, _fy;
        private static MethodInfo _changed;

        /// <summary>
        /// Looks up the members once, guarded on _fHeight, so a failed lookup is tried again on the
        /// next call. _fx and _fy are resolved later in Pos, from the runtime type of the grid
        /// position.
        /// </summary>
        private static void Bind()
        {
            if (_fHeight != null) return;
            _fWidth = AccessTools.Field(typeof(Inventory), "m_width");
            _fHeight = AccessTools.Field(typeof(Inventory), "m_height");
            _fGridPos = AccessTools.Field(typeof(ItemDrop.ItemData), "m_gridPos");
            _changed = AccessTools.Method(typeof(Inventory), "Changed");
        }

        internal static Inventory Local
        {
            get { return Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory(); }
        }

        internal static int Height(Inventory inv)
        {
            Bind();
            // Gives 0 for a null inventory or a field that could not be found, so every height
            // check treats that case as having no extra row.
            return inv != null && _fHeight != null ? (int)_fHeight.GetValue(inv) : 0;
        }
        internal static void SetHeight(Inventory inv, int h) { Bind(); if (_fHeight != null) _fHeight.SetValue(inv, h); }

        /// <summary>
        /// The backpack row count, 4 until the DropInvalidItems prefix sets it. Rows are counted
        /// from 0, so this value is also the y index of the equipment row.
        /// </summary>
        internal static int Rows = 4;
        internal static int Width(Inventory inv)
        {
            Bind();
            return inv != null && _fWidth != null ? (int)_fWidth.GetValue(inv) : 0;
        }

        /// <summary>
        /// An item's index in Kinds is its column in the equipment row. For example, type Legs
        /// gives 3, so worn legs sit at x = 3, y = Rows. Labels runs in the same order.
        /// </summary>
        internal static readonly string[] Kinds =
            { "Helmet", "Shoulder", "Chest", "Legs", "Trinket", "Utility" };
        internal static readonly string[] Labels =
            { "Helm", "Cape", "Chest", "Legs", "Trinket", "Belt" };

        /// <summary>
        /// True while the local inventory has the extra row.
        /// </summary>
        internal static bool On
        {
            get
            {
                Inventory inv = Local;
                return inv != null && Height(inv) > Rows;
            }
        }

        internal static bool Pos(ItemDrop.ItemData it, out int x, out int y)
        {
            Bind();
            x = y = -1;
            // With no position value, Pos returns false and leaves x and y at -1, and callers skip
            // the item.
            object g = _fGridPos != null ? _fGridPos.GetValue(it) : null;
            if (g == null) return false;
            if (_fx == null) { _fx = g.GetType().GetField("x"); _fy = g.GetType().GetField("y"); }
            x = (int)_fx.GetValue(g);
            y = (int)_fy.GetValue(g);
            return true;
        }

        internal static void MoveTo(Inventory inv, ItemDrop.ItemData it, int x, int y)
        {
            Move(inv, it, x, y);
        }

        private static void Move(Inventory inv, ItemDrop.ItemData it, int x, int y)
        {
            Bind();
            // Builds a new grid position of the same runtime type through its (x, y) constructor,
            // because the position is replaced as a whole.
            object g = Activator.CreateInstance(_fGridPos.GetValue(it).GetType(), new object[] { x, y });
            _fGridPos.SetValue(it, g);
            CallChanged(inv);
        }

        /// <summary>
        /// Fills each parameter with its declared default, or a zeroed value type, or null, so the
        /// call works whatever parameter list Changed has.
        /// </summary>
        internal static void CallChanged(Inventory inv)
        {
            if (_changed == null) return;
            ParameterInfo[] ps = _changed.GetParameters();
            object[] a = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                a[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                     : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
            _changed.Invoke(inv, a);
        }

        /// <summary>
        /// The slot an item is worn in, by its item type; -1 for none.
        /// </summary>
        internal static int SlotOf(ItemDrop.ItemData it)
        {
            // Gives -1 for a null item, missing shared data, or a type not listed in Kinds.
            if (it == null || it.m_shared == null) return -1;
            string kind = it.m_shared.m_itemType.ToString();
            return Array.IndexOf(Kinds, kind);
        }

        internal static ItemDrop.ItemData InSlot(Inventory inv, int s)
        {
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                int x, y;
                if (!Pos(it, out x, out y)) continue;
                if (y == Rows && x == s) return it;
            }
            return null;
        }

        private static ItemDrop.ItemData ItemAt(Inventory inv, int x, int y)
        {
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                int ix, iy;
                if (Pos(it, out ix, out iy) && ix == x && iy == y) return it;
            }
            return null;
        }

        private static bool Occupied(Inventory inv, int x, int y)
        {
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                int ix, iy;
                if (Pos(it, out ix, out iy) && ix == x && iy == y) return true;
            }
            return false;
        }

        /// <summary>
        /// Searches rows 1 to Rows-1 before row 0. With width 8 and Rows 4, that is x 0 to 7 of
        /// rows 1, 2 and 3, then row 0. Gives false with -1, -1 when every backpack cell is taken.
        /// </summary>
        private static bool FreeBackpackCell(Inventory inv, out int fx, out int fy)
        {
            int w = Width(inv);
            for (int r = 1; r < Rows; r++)
                for (int x = 0; x < w; x++)
                    if (!Occupied(inv, x, r)) { fx = x; fy = r; return true; }
            for (int x = 0; x < w; x++)
                if (!Occupied(inv, x, 0)) { fx = x; fy = 0; return true; }
            fx = fy = -1;
            return false;
        }

        public static void Tick()
        {
            Inventory inv = Local;
            if (inv == null || Time.unscaledTime < _nextSync) return;
            // The 0.2 s throttle uses unscaled time, so it still runs while game time is paused.
            _nextSync = Time.unscaledTime + 0.2f;
            try { Sync(inv); }
            catch (Exception e) { RingHUDPlugin.Log.LogWarning("Equipment slots: " + e.Message); }
        }

        private static float _nextSync;

        private static void Sync(Inventory inv)
        {
            Player lp = Player.m_localPlayer;
            if (lp != _lastLocal)
            {
                _lastLocal = lp;
                _localSince = Time.unscaledTime;
            }
            // For up to 10 s after the local player changes, nothing is synced unless that player
            // is already sized.
            if (lp != SizedFor && Time.unscaledTime - _localSince < 10f) return;

            bool slots = RingHUDPlugin.EquipmentSlots.Value;
            int rows = Height(inv);
            // Grows only when the height is exactly Rows, so any other height is left as it is.
            if (slots && rows == Rows) { SetHeight(inv, Rows + 1); rows = Rows + 1; }
            if (rows <= Rows) return;

            // Both passes go over this snapshot, but Pos reads live positions, so the second pass
            // sees where the first pass put each item.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            foreach (ItemDrop.ItemData it in items)
            {
                int x, y;
                if (!slots || !it.m_equipped || !Pos(it, out x, out y)) continue;
                int s = SlotOf(it);
                // Skips items of no listed type and items already in their own column.
                if (s < 0 || (y >= Rows && x == s)) continue;
                ItemDrop.ItemData occ = ItemAt(inv, s, Rows);
                if (occ == null) { Move(inv, it, s, Rows); continue; }
                // An equipped item already in the column blocks the move. An unequipped one is
                // swapped into the worn item's old cell.
                if (occ.m_equipped) continue;
                Move(inv, occ, x, y);
                Move(inv, it, s, Rows);
            }

            // Moves any item in the extra row that is not a worn item in its own column back to a
            // free backpack cell. With slots off, this applies to every item there. If no cell is
            // free, the item stays.
            foreach (ItemDrop.ItemData it in items)
            {
                int x, y;
                if (!Pos(it, out x, out y) || y < Rows) continue;
                int s = SlotOf(it);
                if (slots && it.m_equipped && s >= 0 && x == s) continue;
                int fx, fy;
                if (FreeBackpackCell(inv, out fx, out fy)) Move(inv, it, fx, fy);
            }

            if (!slots)
            {
                bool extra = false;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    int x, y;
                    if (Pos(it, out x, out y) && y >= Rows) { extra = true; break; }
                }
                // Shrinks only once the extra row is empty, so no item is left outside the grid.
                if (!extra) { SetHeight(inv, Rows); CallChanged(inv); }
                else RingHUDPlugin.Log.LogWarning(
                    "Equipment slots are off, but the backpack is full: the worn items stay in the extra row until there is room.");
            }
        }

        /// <summary>
        /// Empty-slot scans must not see the extra row: while it is there, the local
        /// inventory is shrunk for the scan. Returns true when shrunk (re-grow after
        /// the scan).
        /// </summary>
        internal static bool Shrink(Inventory inv)
        {
            // Only the local player's inventory is shrunk, and only while it has the extra row.
            if (inv == null || inv != Local) return false;
            if (Height(inv) <= Rows) return false;
            SetHeight(inv, Rows);
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class Player_Awake_Equipment
    {
        private static void Postfix(Player __instance)
        {
            if (!RingHUDPlugin.EquipmentSlots.Value) return;
            Inventory inv = __instance.GetInventory();
            // Grows only a backpack of the default height and marks it Grown, so the later row
            // count subtracts the extra row.
            if (inv != null && Equipment.Height(inv) == Equipment.Rows) { Equipment.SetHeight(inv, Equipment.Rows + 1); Equipment.Grown = inv; }
        }
    }

    /// <summary>
    /// A resize sets the backpack's own height, so the extra row is no longer counted in it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetInventorySize")]
    internal static class Player_SetInventorySize_Equipment
    {
        private static void Prefix(Player __instance)
        {
            if (Equipment.Grown == __instance.GetInventory()) Equipment.Grown = null;
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    internal static class Inventory_AddItemAt_Equipment
    {
        /// <summary>
        /// When an inventory named "Inventory" loads an item at or below its last row, up to y =
        /// 12, the height becomes y + 1 so the item fits. For example, at height 4, an item at y 4
        /// sets the height to 5.
        /// </summary>
        private static void Prefix(Inventory __instance, int y)
        {
            if (y < Equipment.Height(__instance) || y > 12) return;
            if (__instance.GetName() != "Inventory") return;
            Equipment.SetHeight(__instance, y + 1);
            Equipment.Grown = __instance;
            RingHUDPlugin.Log.LogInfo("Equipment slots: an item saved in the equipment row was loaded; the extra row was added so it is kept.");
        }
    }

    /// <summary>
    /// Takes the backpack's row count from the loaded inventory and adds the equipment
    /// row below it; items lying beyond it are moved into their free slots.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
    internal static class Humanoid_DropInvalidItems_Equipment
    {
        private static void Prefix(Humanoid __instance)
        {
            Player player = __instance as Player;
            if (player == null || !RingHUDPlugin.EquipmentSlots.Value) return;

            Inventory inv = player.GetInventory();
            if (inv == null) return;
            try
            {
                int h = Equipment.Height(inv);
                // A grown inventory already counts the extra row. For example, height 5 gives h =
                // 4. Values outside 1 to 12 leave everything unchanged.
                if (inv == Equipment.Grown) h--;
                if (h < 1 || h > 12) return;
                Equipment.Rows = h;
                Equipment.SizedFor = player;
                Equipment.SetHeight(inv, h + 1);
                Equipment.Grown = inv;
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    int x, y;
                    // Only items beyond the new equipment row (y > h) are moved, each into its own
                    // column if that column is empty. The others stay where they are.
                    if (!Equipment.Pos(it, out x, out y) || y <= h) continue;
                    int s = Equipment.SlotOf(it);
                    if (s >= 0 && Equipment.InSlot(inv, s) == null) Equipment.MoveTo(inv, it, s, h);
                }
                RingHUDPlugin.Log.LogInfo("Equipment slots: backpack is " + h + " rows; armour row kept below it.");
            }
            catch (Exception e)
            {
                RingHUDPlugin.Log.LogWarning("Equipment slots (resize): " + e.Message);
            }
        }
    }

    /// <summary>
    /// Empty-slot search over the backpack rows only.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
    internal static class Inventory_FindEmptySlot_Equipment
    {
        /// <summary>
        /// __state tells Postfix whether the height was lowered, so only a shrunk inventory is
        /// grown back.
        /// </summary>
        private static void Prefix(Inventory __instance, out bool __state) { __state = Equipment.Shrink(__instance); }
        private static void Postfix(Inventory __instance, bool __state) { if (__state) Equipment.SetHeight(__instance, Equipment.Rows + 1); }
    }

    [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
    internal static class Inventory_HaveEmptySlot_Equipment
    {
        private static void Prefix(Inventory __instance, out bool __state) { __state = Equipment.Shrink(__instance); }
        private static void Postfix(Inventory __instance, bool __state) { if (__state) Equipment.SetHeight(__instance, Equipment.Rows + 1); }
    }

    /// <summary>
    /// Room check on the backpack rows only: free stack space plus free backpack cells;
    /// the equipment row does not count as free space.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "CanAddItem", typeof(ItemDrop.ItemData), typeof(int))]
    internal static class Inventory_CanAddItem_Equipment
    {
        private static MethodInfo _freeStack;

        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            // Falls through to the game's check unless this is the local inventory with the extra
            // row.
            if (item == null || __instance != Equipment.Local || Equipment.Height(__instance) <= Equipment.Rows) return true;
            try
            {
                if (stack <= 0) stack = item.m_stack;
                // The world-level parameter is looked up as float first, then as int, and the
                // argument below is converted to the type that was found.
                if (_freeStack == null)
                    _freeStack = AccessTools.Method(typeof(Inventory), "FindFreeStackSpace", new Type[] { typeof(string), typeof(float) })
                              ?? AccessTools.Method(typeof(Inventory), "FindFreeStackSpace", new Type[] { typeof(string), typeof(int) });
                int freeStackSpace = 0;
                if (_freeStack != null)
                {
                    object wl = _freeStack.GetParameters()[1].ParameterType == typeof(int) ? (object)item.m_worldLevel : (float)item.m_worldLevel;
                    freeStackSpace = Convert.ToInt32(_freeStack.Invoke(__instance, new object[] { item.m_shared.m_name, wl }));
                }
                int used = 0;
                foreach (ItemDrop.ItemData it in __instance.GetAllItems())
                {
                    int ix, iy;
                    if (Equipment.Pos(it, out ix, out iy) && iy < Equipment.Rows) used++;
                }
                // For example, width 8, Rows 4 and 30 items in the backpack rows leave 2 free
                // cells. With a max stack of 50 and 10 free stack space, 110 fits any stack up to
                // 110.
                int freeCells = __instance.GetWidth() * Equipment.Rows - used;
                __result = freeStackSpace + Mathf.Max(0, freeCells) * item.m_shared.m_maxStackSize >= stack;
                // Returning false skips the game's own check. On an exception, the game's check
                // runs instead.
                return false;
            }
            catch (Exception e) { RingHUDPlugin.Log.LogWarning("Room check: " + e.Message); return true; }
        }
    }

    /// <summary>
    /// Empty-slot listing over the backpack rows only.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
    internal static class Inventory_GetEmptySlots_Equipment
    {
        private static void Prefix(Inventory __instance, out bool __state) { __state = Equipment.Shrink(__instance); }
        private static void Postfix(Inventory __instance, bool __state) { if (__state) Equipment.SetHeight(__instance, Equipment.Rows + 1); }
    }
}
