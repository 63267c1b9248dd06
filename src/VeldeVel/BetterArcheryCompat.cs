using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace VeldeVel
{
    internal static class BetterArcheryCompat
    {
        // Better Archery is reached WITHOUT naming its assembly: its type is looked up by
        // name, its field and method by name too, and the row number is read through
        // a field ref taken from the type. No `using BetterArchery;`, no project
        // reference. If it isn't installed, every link below is null and skipped.
        private static bool _looked;
        private static FieldInfo _row;
        private static AccessTools.FieldRef<int> _rowRef;
        private static bool _rowRefLooked;
        private static MethodInfo _equipped;
        private static FieldInfo _hudInst;
        private static FieldInfo _hudRoot;
        private static bool _hudLooked;
        /// <summary>
        /// True once the quiver row field has been found on the looked-up type.
        /// </summary>
        internal static bool Present { get { Look(); return _row != null; } }

        /// <summary>The row Better Archery puts its quiver on.
        /// -1 if it isn't there or not set.</summary>
        internal static int QuiverRow
        {
            get
            {
                Look();
                if (_row == null) return -1;
                // The fast field ref is built at most once; any failure leaves plain reflection as
                // the fallback.
                if (!_rowRefLooked)
                {
                    _rowRefLooked = true;
                    try
                    {
                        // Only a static int field gets the ref; anything else is read through
                        // GetValue and converted.
                        if (_row.IsStatic && _row.FieldType == typeof(int))
                            _rowRef = AccessTools.StaticFieldRefAccess<int>(_row);
                    }
                    catch { _rowRef = null; }
                }
                if (_rowRef != null)
                {
                    // Zero or negative rows count as unset. A ref that throws is dropped for good,
                    // and later reads use reflection.
                    try { int r = _rowRef(); return r > 0 ? r : -1; }
                    catch { _rowRef = null; }
                }
                try { int r = Convert.ToInt32(_row.GetValue(null)); return r > 0 ? r : -1; }
                catch { return -1; }
            }
        }

        /// <summary>Whether Better Archery has a quiver equipped.
        /// Cached for a quarter second; false when it isn't there.</summary>
        internal static bool Equipped()
        {
            Look();
            if (_equipped == null) return false;
            // Cached on unscaled time, so a paused game or changed time scale doesn't stretch the
            // quarter second. _eqAt starts at -1, so the first call always asks.
            if (Time.unscaledTime < _eqAt) return _eq;
            _eqAt = Time.unscaledTime + 0.25f;
            bool v = false;
            try
            {
                object r = _equipped.Invoke(null, null);
                // A non-bool result counts as not equipped.
                if (r is bool) v = (bool)r;
            }
            catch { v = false; }
            _eq = v;
            return _eq;
        }
        private static float _eqAt = -1f;
        private static bool _eq;
        private static void Look()
        {
            // Looked up only once, so if the type isn't loaded by the first call it is never found
            // later.
            if (_looked) return;
            _looked = true;
            Type t = TypeCache.ByName("BetterArchery.BetterArchery");
            if (t == null) return;
            _row = AccessTools.Field(t, "QuiverRowIndex");
            _equipped = AccessTools.Method(t, "IsQuiverEquipped");
        }
        internal static void SetQuiverRow(int row)
        {
            Look();
            // Left alone when Equipment and Quick Slots is installed.
            if (Compat.EquipmentAndQuickSlots) return;
            try
            {
                _row?.SetValue(null, row);
                VeldeVelPlugin.Log.LogInfo("Better Archery: quiver row set to " + row +
                    " (below the backpack, above the armor and potion rows).");
            }
            catch { }
        }

        /// <summary>Hides Better Archery's own quiver display while the quiver column
        /// is shown with the potion belt, and brings it back otherwise.</summary>
        internal static void HudTick()
        {
            if (!Present) return;
            // The HUD fields are looked up once; if they are missing, nothing is hidden.
            if (!_hudLooked)
            {
                _hudLooked = true;
                Type hud = TypeCache.ByName("BetterArchery.QuiverHud");
                if (hud != null)
                {
                    _hudInst = AccessTools.Field(hud, "_instance");
                    _hudRoot = AccessTools.Field(hud, "_slotsRoot");
                }
            }
            // When ours is true, Better Archery's HUD component is disabled and its slot root
            // hidden. Each is written only when it differs, and everything is restored when ours
            // turns false.
            bool ours = VeldeVelPlugin.QuiverColumnOn.Value && PotionBelt.On;
            try
            {
                object inst = _hudInst?.GetValue(null);
                var beh = inst as Behaviour;
                if (beh != null && beh.enabled == ours) beh.enabled = !ours;
                object root = _hudRoot?.GetValue(inst);
                GameObject go = root as GameObject ?? (root as Component)?.gameObject;
                if (go != null && go.activeSelf == ours) go.SetActive(!ours);
            }
            catch { }
        }

        // -----------------------------------------------------------------
        // OneGravestone: while it is on, Better Archery's own parts of its
        // gravestone handling are taken off, so the ONE grave keeps both
        // kinds of loot:
        //  - at death, Better Archery's CreateTombStone patch starts a
        //    second, quiver grave,
        //  - opening any grave, its OnTakeAllSuccess patch moves the items
        //    in the slot rows.
        // While this feature is off, Better Archery is in charge of all of it
        // and this does nothing. No Better Archery types in this code.
        // -----------------------------------------------------------------
        internal static void OneGrave(Harmony h)
        {
            // The setting is read only when this runs, so changing it later has no effect until
            // the next run.
            if (!VeldeVelPlugin.OneGravestone.Value) return;
            if (TypeCache.ByName("BetterArchery.BetterArchery") == null) return;
            Take(h, AccessTools.Method(typeof(Player), "CreateTombStone"),
                 "Player_CreateTombStone_Patch", "its separate quiver gravestone");
            Take(h, AccessTools.Method(typeof(TombStone), "OnTakeAllSuccess"),
                 "TombStone_OnTakeAllSuccess_Patch", "its moving of slot items when a gravestone is emptied");
        }

        private static void Take(Harmony h, MethodBase on, string cls, string what)
        {
            try
            {
                // Only prefixes and postfixes from a class with the given name in the
                // BetterArchery namespace are removed. Other add-ons' patches on the same method
                // stay.
                Patches p = on != null ? Harmony.GetPatchInfo(on) : null;
                if (p == null) return;
                var all = new List<Patch>();
                all.AddRange(p.Prefixes);
                all.AddRange(p.Postfixes);
                foreach (Patch x in all)
                {
                    MethodInfo m = x?.PatchMethod;
                    Type d = m?.DeclaringType;
                    if (d == null || d.Name != cls ||
                        d.FullName == null || !d.FullName.StartsWith("BetterArchery.")) continue;
                    h.Unpatch(on, m);
                    VeldeVelPlugin.Log.LogInfo("Better Archery: " + what + " was taken off (10. Inventory > OneGravestone).");
                }
            }
            catch (Exception e) { Quiet.Warn("Better Archery gravestone: " + e.Message); }
        }

        /// <summary>Before each run of Better Archery's hidden-row recovery, makes the
        /// player inventory tall enough to hold its quiver row and the two rows below it.</summary>
        internal static void Patch(Harmony h)
        {
            try
            {
                Type repair = TypeCache.ByName("BetterArchery.QuiverInventoryRepair");
                MethodInfo mi = repair != null
                    ? AccessTools.Method(repair, "RecoverHiddenRowItems") : null;
                if (mi == null) return;
                h.Patch(mi, prefix: new HarmonyMethod(
                    typeof(BetterArcheryCompat), "RecoverPrefix"));
                VeldeVelPlugin.Log.LogInfo("Better Archery found: armor and potion rows kept below its quiver row.");
            }
            catch (Exception e) { Quiet.Warn("Better Archery support: " + e.Message); }
        }
        /// <summary>
        /// Takes the raw argument array so no Better Archery types are named, and the first
        /// argument must be the Player.
        /// </summary>
        private static void RecoverPrefix(object[] __args)
        {
            try
            {
                if (!VeldeVelPlugin.EquipOn || __args == null || __args.Length == 0) return;
                if (!(__args[0] is Player p)) return;
                Inventory inv = p.GetInventory();
                int row = QuiverRow;
                if (inv == null || row <= 0) return;
                // Raise to at least the quiver row and two rows below it.
                if (Equipment.Height(inv) < row + 1 + 2) Equipment.SetHeight(inv, row + 1 + 2);
            }
            catch { }
        }
    }
}
