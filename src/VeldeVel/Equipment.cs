using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace VeldeVel
{
    // A permanent extra row below the backpack, fixed to the gear that fits in it - helmet,
    // cape, chest, legs, trinket and utility - plus a second utility slot and a key ring.
    // Everything else goes where it always did.
    internal static class Equipment
    {
        /// <summary>
        /// The player whose rows were last laid out by the resize patch. Sync holds off for a newly
        /// loaded local player until this matches or ten seconds have passed.
        /// </summary>
        internal static Player SizedFor;
        static float _localSince;
        static Player _lastLocal;

        /// <summary>
        /// Results are cached per shared item data, so the name test runs once per item kind.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> IsKey = new Dictionary<ItemDrop.ItemData.SharedData, bool>();
        /// <summary>
        /// Words that contain "key" but do not name a key. They are cut out before the test, so
        /// "turkey" fails while "donkey key" still passes.
        /// </summary>
        static readonly string[] NotKeys = { "turkey", "monkey", "donkey", "whiskey", "hockey", "jockey", "lackey", "keyboard", "keystone" };

        internal static bool IsPouchItem(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return false;
            // Only Material and Misc items can go on the key ring.
            if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material
                && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Misc) return false;
            bool known;
            if (IsKey.TryGetValue(it.m_shared, out known)) return known;
            string name = it.m_shared.m_name ?? "";
            string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            known = NamesKey(name) || NamesKey(prefab);
            // Once the cache passes 2000 entries it is cleared whole rather than trimmed, which
            // keeps its size bounded.
            if (IsKey.Count > 2000) IsKey.Clear();
            IsKey[it.m_shared] = known;
            return known;
        }

        static bool NamesKey(string name)
        {
            // This cheap case-insensitive test comes first, so most names never pay for the
            // lowercase copy.
            if (string.IsNullOrEmpty(name) || name.IndexOf("key", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            string s = name.ToLowerInvariant();
            foreach (string w in NotKeys) s = s.Replace(w, "");
            return s.Contains("key");
        }

        /// <summary>
        /// The equipment row plus the potion row under it, which together are the rows added below
        /// Rows.
        /// </summary>
        internal const int Extra = 2;
        /// <summary>
        /// Columns 0-5 of the equipment row match the indices in Kinds. Column 6 is the second
        /// utility slot and column 7 the key ring.
        /// </summary>
        internal const int Belt2 = 6;
        internal const int Pouch = 7;
        internal const int SlotCount = 8;

        internal static bool Fits(ItemDrop.ItemData it, int s)
        {
            switch (s)
            {
                case Pouch: return IsPouchItem(it);
                // The second utility slot takes exactly what the Utility column (index 5) takes.
                case Belt2: return SlotOf(it) == 5;
                default: return SlotOf(it) == s;
            }
        }

        /// <summary>
        /// Only unequipped items on the equipment row itself: a utility item in column 6, or a key
        /// in column 7.
        /// </summary>
        internal static bool ExtraKeeps(ItemDrop.ItemData it, int x, int y)
        {
            return y == Rows && it != null && !it.m_equipped
                && ((x == Belt2 && SlotOf(it) == 5) || (x == Pouch && IsPouchItem(it)));
        }

        /// <summary>
        /// True when a utility item of the same name already sits in the other utility cell or is
        /// worn. The Belt2 cell is only looked at when the inventory is wide enough to have it.
        /// </summary>
        internal static bool Doubled(Inventory inv, ItemDrop.ItemData it, int slot)
        {
            if (inv == null || it == null || it.m_shared == null || SlotOf(it) != 5
                || (slot != 5 && slot != Belt2)) return false;
            string name = it.m_shared.m_name;
            ItemDrop.ItemData other = slot == Belt2
                ? InSlot(inv, 5)
                : (Width(inv) > Belt2 ? InSlot(inv, Belt2) : null);
            if (other != null && !ReferenceEquals(other, it) && other.m_shared.m_name == name) return true;
            foreach (ItemDrop.ItemData o in inv.GetAllItems())
                if (!ReferenceEquals(o, it) && o.m_equipped && SlotOf(o) == 5 && o.m_shared.m_name == name)
                    return true;
            return false;
        }

        // The Better Archery front-line row. Whatever sits in its first three cells and is not
        // arrows is moved out of the way, the quiver row is set just below the backpack, and the
        // equipment row with the potion row under it is moved down below the quiver row together
        // with what was in them.
        static void ArcheryLayout(Inventory inv)
        {
            // When Equipment and Quick Slots is active, that add-on owns the layout and this one
            // stays out.
            if (Compat.EquipmentAndQuickSlots) return;
            if (!BetterArcheryCompat.Present) return;
            int front = BetterArcheryCompat.QuiverRow;
            if (front <= 0) return;
            // No SetInventorySize has been seen yet, so the current backpack height stands in,
            // kept to 1-9.
            if (Vanilla <= 0) Vanilla = Mathf.Clamp(Base, 1, 9);
            // Each Move refreshes the inventory, so the loop walks a copy of the item list.
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                int x, y;
                if (!Pos(it, out x, out y) || y != front || x >= 3 || QuiverColumn.IsArrows(it)) continue;
                if (PotionBelt.IsPotion(it))
                {
                    int c = -1;
                    // A potion goes to the first free one of the three potion-row cells. If that
                    // row is the quiver row itself, it falls through to the backpack.
                    for (int j = 0; j < 3; j++) if (inv.GetItemAt(j, Rows + 1) == null) { c = j; break; }
                    if (c >= 0 && Rows + 1 != front) { Move(inv, it, c, Rows + 1); continue; }
                }
                int fx, fy;
                // With no free backpack cell the item stays where it is.
                if (FreeBackpackCell(inv, out fx, out fy)) Move(inv, it, fx, fy);
            }
            // Example: a backpack of 4 gives quiver row 5, equipment row 6 and potion row 7, so
            // the height becomes at least 8.
            int fr = Vanilla + 1;
            if (front != fr) BetterArcheryCompat.SetQuiverRow(fr);
            int armor = fr + 1;
            // The layout is already done for this backpack height.
            if (Rows == armor && Base == Vanilla) return;
            int oldRow = Rows;
            // The height is only ever raised here.
            if (Height(inv) < armor + 2) SetHeight(inv, armor + 2);
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                int x, y;
                if (!Pos(it, out x, out y)) continue;
                // Only an item in its own column, or in column 6 or 7, moves down, and only into
                // an empty cell. Old potion-row potions in the first three columns follow to the
                // new potion row.
                if (y == oldRow && (SlotOf(it) == x || x == Belt2 || x == Pouch) && inv.GetItemAt(x, armor) == null)
                    Move(inv, it, x, armor);
                else if (y == oldRow + 1 && x < 3 && PotionBelt.IsPotion(it) && inv.GetItemAt(x, armor + 1) == null)
                    Move(inv, it, x, armor + 1);
            }
            VeldeVelPlugin.Log.LogInfo("Equipment slots: Better Archery's rows at " + Vanilla + "-" + fr
                + ", armor row now " + armor + " (was " + oldRow + ").");
            // Base and Rows change last, after every item has moved off the old rows.
            Base = Vanilla;
            Rows = armor;
        }

        // Puts an item displaced from a cell back where it was if that cell may hold it,
        // otherwise into the backpack.
        internal static bool Displace(Inventory inv, ItemDrop.ItemData old, int ox, int oy)
        {
            if (inv == null || old == null) return false;
            // A cell inside the backpack rows (y < Base) takes anything. A cell below them takes
            // only what KeepsAt allows there.
            if (ox >= 0 && oy >= 0 && ox < Width(inv) && (oy < Base || KeepsAt(inv, old, ox, oy)))
            {
                Move(inv, old, ox, oy);
                return true;
            }
            return ToBackpack(inv, old);
        }

        internal static bool KeepsAt(Inventory inv, ItemDrop.ItemData it, int x, int y)
        {
            if (it == null) return false;
            if (PotionBelt.Keeps(it, x, y) || FoodColumn.Keeps(it, x, y)) return true;
            // The second utility slot refuses a copy of a utility item already worn or in the
            // first utility slot.
            if (ExtraKeeps(it, x, y)) return !(x == Belt2 && Doubled(inv, it, Belt2));
            int row = BetterArcheryCompat.QuiverRow;
            return row > 0 && y == row && QuiverColumn.IsArrows(it);
        }

        // The inventory's size, an item's grid position and Changed are reached through
        // reflection.
        static FieldInfo _fWidth, _fHeight, _fGridPos, _fx, _fy;
        static MethodInfo _changed;
        static float _nextSync;

        // Reading the grid position through FieldInfo.GetValue would allocate one box for
        // every call; a generated getter that loads the two fields straight off the struct
        // allocates nothing. If the struct ever changes shape this falls back to the slow
        // reflection path.
        static Func<ItemDrop.ItemData, int> _getX, _getY;
        static bool _gettersTried;

        static Func<ItemDrop.ItemData, int> Getter(FieldInfo outer, FieldInfo inner)
        {
            // The final true skips visibility checks, so the method can read the non-public
            // fields.
            var m = new DynamicMethod("RH_GridPos_" + inner.Name, typeof(int),
                new Type[] { typeof(ItemDrop.ItemData) }, typeof(Equipment), true);
            var il = m.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // Ldflda gives the address of the struct inside the item, so ldfld reads x or y
            // without copying or boxing it.
            il.Emit(OpCodes.Ldflda, outer);
            il.Emit(OpCodes.Ldfld, inner);
            il.Emit(OpCodes.Ret);
            return (Func<ItemDrop.ItemData, int>)m.CreateDelegate(typeof(Func<ItemDrop.ItemData, int>));
        }

        static void Bind()
        {
            // The fields are looked up once; a found m_height marks the lookup as done.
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
            return inv == null || _fHeight == null ? 0 : (int)_fHeight.GetValue(inv);
        }

        internal static void SetHeight(Inventory inv, int h)
        {
            Bind();
            if (_fHeight != null) _fHeight.SetValue(inv, h);
        }

        internal static int Width(Inventory inv)
        {
            Bind();
            return inv == null || _fWidth == null ? 0 : (int)_fWidth.GetValue(inv);
        }

        internal static bool On
        {
            get
            {
                if (Compat.EquipmentAndQuickSlots) return false;
                var inv = Local;
                // The extra rows exist only when the height is above the equipment row's index.
                return inv != null && Height(inv) > Rows;
            }
        }

        internal static bool Pos(ItemDrop.ItemData it, out int x, out int y)
        {
            Bind();
            x = y = -1;
            if (!_gettersTried && _fGridPos != null)
            {
                // Set before the attempt, so a failure is not retried on every call.
                _gettersTried = true;
                try
                {
                    Type g = _fGridPos.FieldType;
                    // The address-based getter only works for a value type holding int x and y.
                    FieldInfo fx = g.IsValueType ? g.GetField("x") : null;
                    FieldInfo fy = g.IsValueType ? g.GetField("y") : null;
                    if (fx != null && fy != null && fx.FieldType == typeof(int) && fy.FieldType == typeof(int))
                    {
                        var gx = Getter(_fGridPos, fx);
                        var gy = Getter(_fGridPos, fy);
                        // Both delegates are stored only after both are built, so a non-null _getX
                        // always has a matching _getY.
                        _getX = gx;
                        _getY = gy;
                    }
                }
                catch (Exception e)
                {
                    _getX = null; _getY = null;
                    VeldeVelPlugin.Log.LogInfo("Equipment slots: grid positions read the slow way (" + e.Message + ")");
                }
            }
            if (_getX != null && it != null) { x = _getX(it); y = _getY(it); return true; }
            var p = _fGridPos == null ? null : _fGridPos.GetValue(it);
            if (p == null) return false;
            // _fx and _fy are shared with XY, which reloads them when it meets a different type.
            if (_fx == null)
            {
                _fx = p.GetType().GetField("x");
                _fy = p.GetType().GetField("y");
            }
            if (_fx == null || _fy == null) return false;
            x = (int)_fx.GetValue(p);
            y = (int)_fy.GetValue(p);
            return true;
        }

        /// <summary>
        /// Reads the int fields x and y of any boxed struct, and returns false for null or for a
        /// type without them.
        /// </summary>
        internal static bool XY(object v, out int x, out int y)
        {
            x = y = -1;
            if (v == null) return false;
            // cache per runtime value-type; Vector2i is the only one in practice
            if (_fx == null || _fx.DeclaringType != v.GetType())
            {
                _fx = v.GetType().GetField("x");
                _fy = v.GetType().GetField("y");
            }
            if (_fx == null || _fy == null) return false;
            x = (int)_fx.GetValue(v);
            y = (int)_fy.GetValue(v);
            return true;
        }

        internal static void MoveTo(Inventory inv, ItemDrop.ItemData it, int x, int y)
        {
            Move(inv, it, x, y);
        }

        static void Move(Inventory inv, ItemDrop.ItemData it, int x, int y)
        {
            if (!SetPos(it, x, y)) return;
            CallChanged(inv);
        }

        // Moves only the item, without refreshing the container. A caller that is about to
        // move several items can use this and refresh once at the end.
        internal static bool SetPos(ItemDrop.ItemData it, int x, int y)
        {
            Bind();
            if (_fGridPos == null || it == null) return false;
            object p = _fGridPos.GetValue(it);
            if (p == null) return false;
            // The position is a struct, so a new boxed value with (x, y) is written back; this
            // needs a constructor taking two ints. Changing a read copy would leave the item
            // unmoved.
            object np = Activator.CreateInstance(p.GetType(), x, y);
            _fGridPos.SetValue(it, np);
            return true;
        }

        static object[] _changedArgs;
        internal static void CallChanged(Inventory inv)
        {
            if (_changed == null || inv == null) return;
            // The arguments are built once and reused: a parameter's declared default, or else
            // zero or null.
            if (_changedArgs == null)
            {
                var ps = _changed.GetParameters();
                var a = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    a[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                        : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                }
                _changedArgs = a;
            }
            _changed.Invoke(inv, _changedArgs);
        }

        /// <summary>
        /// The index of a kind is its column in the equipment row. Labels has one entry for each of
        /// the eight columns.
        /// </summary>
        internal static readonly string[] Kinds = { "Helmet", "Shoulder", "Chest", "Legs", "Trinket", "Utility" };
        internal static readonly string[] Labels = { "Helmet", "Cape", "Chest", "Legs", "Trinket", "Equipment", "Equipment", "Key ring" };

        // The type's name, which is all SlotOf compares. Enum.ToString allocates, so each of
        // these is resolved once: a plain array index afterwards, and ToString is left only
        // for a value outside the table.
        static readonly string[] TypeNames = new string[128];

        internal static string TypeName(ItemDrop.ItemData.ItemType t)
        {
            int i = (int)t;
            if (i < 0 || i >= TypeNames.Length) return t.ToString();
            return TypeNames[i] ?? (TypeNames[i] = t.ToString());
        }

        internal static int SlotOf(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return -1;
            string t = TypeName(it.m_shared.m_itemType);
            // -1 for any type that is not one of the six kinds.
            return Array.IndexOf(Kinds, t);
        }

        internal static ItemDrop.ItemData InSlot(Inventory inv, int s)
        {
            // Column s of the equipment row.
            return inv.GetItemAt(s, Rows);
        }

        static ItemDrop.ItemData ItemAt(Inventory inv, int x, int y) { return inv.GetItemAt(x, y); }
        static bool Occupied(Inventory inv, int x, int y) { return ItemAt(inv, x, y) != null; }

        internal static int Rows = 4;     // the equipment row, just below the backpack
        internal static int Base = 4;     // the rows that count as the backpack
        // the backpack's own rows, with Better Archery's layout removed, recorded the first
        // time a character's layout is done so it can be done again by the same amount
        internal static int Vanilla = -1;

        static bool FreeBackpackCell(Inventory inv, out int fx, out int fy)
        {
            int w = Width(inv);
            // Rows 1 to Base-1 are searched first. Row 0, the game's hotbar row, is used only when
            // they are full.
            for (int y = 1; y < Base; y++)
                for (int x = 0; x < w; x++)
                    if (!Occupied(inv, x, y)) { fx = x; fy = y; return true; }
            for (int x = 0; x < w; x++)
                if (!Occupied(inv, x, 0)) { fx = x; fy = 0; return true; }
            fx = fy = -1;
            return false;
        }

        internal static bool FreeBackpackCellOf(Inventory inv, out int fx, out int fy)
        {
            if (inv != null) return FreeBackpackCell(inv, out fx, out fy);
            fx = fy = -1;
            return false;
        }

        internal static bool HasRoom(Inventory inv)
        {
            int fx, fy;
            return inv != null && FreeBackpackCell(inv, out fx, out fy);
        }

        internal static bool ToBackpack(Inventory inv, ItemDrop.ItemData it)
        {
            if (inv == null || it == null) return false;
            int fx, fy;
            if (FreeBackpackCell(inv, out fx, out fy))
            {
                Move(inv, it, fx, fy);
                return true;
            }
            // full backpack: a stack is spread over part stacks of the same item already in the
            // backpack, but only if they can take all of it
            if (it.m_shared == null || it.m_shared.m_maxStackSize <= 1 || it.m_equipped || it.m_stack <= 0) return false;
            // measure first and then move
            int room = 0;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            // Counting stops as soon as there is room enough.
            for (int i = 0; i < all.Count && room < it.m_stack; i++)
                if (SameStack(all[i], it)) room += all[i].m_shared.m_maxStackSize - all[i].m_stack;
            // All or nothing. Example: 30 items against part stacks with 10 and 5 free is 15 < 30,
            // so nothing moves.
            if (room < it.m_stack) return false;
            for (int i = 0; i < all.Count && it.m_stack > 0; i++)
            {
                ItemDrop.ItemData other = all[i];
                if (!SameStack(other, it)) continue;
                int take = Mathf.Min(other.m_shared.m_maxStackSize - other.m_stack, it.m_stack);
                if (take <= 0) continue;
                other.m_stack += take;
                it.m_stack -= take;
            }
            // By here the stack is 0; the emptied item is removed.
            inv.RemoveItem(it);
            return true;
        }

        static bool SameStack(ItemDrop.ItemData other, ItemDrop.ItemData it)
        {
            int px, py;
            if (other == null || other == it || other.m_shared == null) return false;
            if (other.m_shared.m_name != it.m_shared.m_name || other.m_quality != it.m_quality
                || other.m_worldLevel != it.m_worldLevel || other.m_stack >= other.m_shared.m_maxStackSize) return false;
            // Only part stacks inside the backpack rows take the overflow.
            return Equipment.Pos(other, out px, out py) && py >= 0 && py < Equipment.Base;
        }
        static readonly List<ItemDrop.ItemData> SyncItems = new List<ItemDrop.ItemData>();

        public static void Tick()
        {
            var inv = Local;
            if (inv == null || Time.unscaledTime < _nextSync) return;
            // Runs at most every 0.2 s of unscaled time, so it keeps running while the game's time
            // scale is changed.
            _nextSync = Time.unscaledTime + 0.2f;
            if (Compat.EquipmentAndQuickSlots) return;
            // Kept in separate tries, so one failure does not stop the other.
            try { Sync(inv); }
            catch (Exception e) { Quiet.Warn("Equipment slots: " + e.Message); }
            try { Belt2Effect(inv); }
            catch (Exception e) { Quiet.Warn("Second equipment slot: " + e.Message); }
        }

        // The status effect of a utility item resting unequipped in the second equipment
        // slot, applied as if it were worn.
        static int _belt2Se;
        static Player _belt2For;

        internal static ItemDrop.ItemData Belt2Item(Inventory inv)
        {
            var it = VeldeVelPlugin.EquipOn && inv != null && Height(inv) > Rows && Width(inv) > Belt2
                ? InSlot(inv, Belt2) : null;
            return it == null || it.m_equipped || SlotOf(it) != 5 ? null : it;
        }

        internal static StatusEffect Belt2StatusEffect(Inventory inv)
        {
            var it = Belt2Item(inv);
            return it == null || it.m_shared == null ? null : it.m_shared.m_equipStatusEffect;
        }

        static void Belt2Effect(Inventory inv)
        {
            var ch = Player.m_localPlayer;
            if (ch == null) return;
            // A different character starts without a tracked effect.
            if (ch != _belt2For) { _belt2For = ch; _belt2Se = 0; }
            var sm = ch.GetSEMan();
            if (sm == null) return;
            var it = Belt2Item(inv);
            var se = it != null ? it.m_shared.m_equipStatusEffect : null;
            int hash = se != null ? se.NameHash() : 0;
            // The previous effect is removed only when it has changed and no worn item gives the
            // same effect, so a worn copy keeps it.
            if (_belt2Se != 0 && _belt2Se != hash && !WornGives(inv, _belt2Se))
                sm.RemoveStatusEffect(_belt2Se, true);
            _belt2Se = hash;
            // A hash of 0 means no effect to add.
            if (se != null && !sm.HaveStatusEffect(hash))
                sm.AddStatusEffect(se, false, it.m_quality);
        }

        static bool WornGives(Inventory inv, int hash)
        {
            foreach (var o in inv.GetAllItems())
                if (o.m_equipped && o.m_shared.m_equipStatusEffect != null
                    && o.m_shared.m_equipStatusEffect.NameHash() == hash) return true;
            return false;
        }

        // Keeps worn gear in its own cell of the equipment row and returns anything else found
        // below the backpack to it. With the equipment row off, the inventory shrinks back to
        // the backpack once nothing is left in the extra rows.
        static void Sync(Inventory inv)
        {
            var local = Player.m_localPlayer;
            if (local != _lastLocal) { _lastLocal = local; _localSince = Time.unscaledTime; }
            // Items are not moved with a previous player's row numbers before the resize patch has
            // laid out the new one.
            if (local != SizedFor && Time.unscaledTime - _localSince < 10f) return;
            bool on = VeldeVelPlugin.EquipOn;
            if (on)
            {
                try { ArcheryLayout(inv); }
                catch (Exception e) { Quiet.Warn("Better Archery rows: " + e.Message); }
            }
            int h = Height(inv);
            // The height only grows here.
            if (on && h < Rows + Extra)
            {
                SetHeight(inv, Rows + Extra);
                h = Rows + Extra;
            }
            // what counts as the backpack. With the equipment row off the backpack shrinks back
            // to only its own rows, so anything this mod put below them is released into it.
            int backpack = Rows;
            if (!on)
            {
                int front = BetterArcheryCompat.QuiverRow;
                // With the rows off, the quiver row stays part of the backpack. Example: quiver
                // row 5 keeps rows 0-5, a backpack of 6.
                if (front > 0 && front + 1 > backpack) backpack = front + 1;
            }
            if (h <= backpack) return;
            // One list reused every tick, holding a snapshot taken before anything is moved.
            var all = SyncItems;
            all.Clear();
            all.AddRange(inv.GetAllItems());
            // first, anything worn whose home is wrong is put back in its cell of the equipment row
            if (on) foreach (var it in all)
            {
                if (!it.m_equipped || !Pos(it, out int x, out int y)) continue;
                int slot = SlotOf(it);
                if (slot < 0) continue;
                // Already in its own column at or below the equipment row.
                if (y >= Rows && x == slot) continue;
                var occupant = ItemAt(inv, slot, Rows);
                if (occupant == null) { Move(inv, it, slot, Rows); continue; }
                // Two worn items of one kind are left for the game.
                if (occupant.m_equipped) continue;    // two worn of a kind: leave for the game
                // The occupant is moved into the worn item's old cell first, so the slot is empty
                // when the worn item arrives.
                Move(inv, occupant, x, y);
                Move(inv, it, slot, Rows);
            }
            // then anything else below the backpack goes back into it
            foreach (var it in all)
            {
                if (!Pos(it, out int x, out int y) || y < backpack) continue;
                if (on && (PotionBelt.Keeps(it, x, y) || FoodColumn.Keeps(it, x, y) || ExtraKeeps(it, x, y))) continue;
                int slot = SlotOf(it);
                if (on && it.m_equipped && slot >= 0 && x == slot) continue;
                // The item held by ItemRadial.Picked is left where it is.
                if (ReferenceEquals(it, ItemRadial.Picked)) continue;
                // The warning is logged at most once a minute.
                if (!ToBackpack(inv, it) && Time.unscaledTime >= _strayLogAt)
                {
                    _strayLogAt = Time.unscaledTime + 60f;
                    VeldeVelPlugin.Log.LogWarning("Equipment slots: " + it.m_shared.m_name
                        + " x" + it.m_stack + " sits in hidden cell (" + x + ", " + y
                        + ") and the backpack is full; it goes back to the backpack when there is room.");
                }
            }
            if (!on)
            {
                bool left = false;
                foreach (var it in inv.GetAllItems())
                    if (Pos(it, out int x, out int y) && y >= backpack) { left = true; break; }
                if (!left)
                {
                    // Shrinks only once the extra rows are empty, so nothing falls outside the
                    // grid.
                    SetHeight(inv, backpack);
                    CallChanged(inv);
                    _offWarned = false;
                    return;
                }
                if (!_offWarned)
                {
                    _offWarned = true;
                    VeldeVelPlugin.Log.LogWarning("Equipment slots are off, but the backpack is full: the items in the extra rows stay there until there is room.");
                }
            }
            else _offWarned = false;
        }
        static float _strayLogAt;
        static bool _offWarned;

        // Cuts the local player's inventory down to the backpack for the length of a call that
        // must not see the extra rows; returns the height to restore afterwards, or 0.
        internal static int Shrink(Inventory inv)
        {
            // Only the local player's inventory is cut, and only when Equipment and Quick Slots is
            // not active.
            if (inv == null || inv != Local || Compat.EquipmentAndQuickSlots) return 0;
            int h = Height(inv);
            int backpack = Base;
            if (!VeldeVelPlugin.EquipOn)
            {
                backpack = Rows;
                int front = BetterArcheryCompat.QuiverRow;
                if (front > 0 && front + 1 > backpack) backpack = front + 1;
            }
            else if (h <= Rows) return 0;
            if (h <= backpack) return 0;
            // Example: height 6 with Base 4 is cut to 4, and 6 is returned for the caller to
            // restore.
            SetHeight(inv, backpack);
            return h;
        }

    }
}
