using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace VeldeVel {
    /// <summary>
    /// Equipment and Quick Slots patches some of the same game methods as this mod. When this mod is
    /// set to own the extra inventory rows, that mod's patches are taken off; otherwise they are left
    /// alone and this mod's own rows are switched off.
    /// Which of the two owns the extra inventory rows is VeldeVelPlugin.EaqsMode.
    /// </summary>
    internal static class Compat {
        private const string EaqsGuid = "randyknapp.mods.equipmentandquickslots";

        private static bool _looked, _present;
        private static bool Present {
            // Not cached during the first frames
            get {
                if (!_looked) {
                    // Before frame 2 the answer is looked up every time and not kept, so an early
                    // answer is not fixed for the session.
                    if (UnityEngine.Time.frameCount < 2) return Chainloader.PluginInfos.ContainsKey(EaqsGuid);
                    _looked = true;
                    _present = Chainloader.PluginInfos.ContainsKey(EaqsGuid);
                }
                return _present;
            }
        }

        internal static bool EquipmentAndQuickSlots => Present && VeldeVelPlugin.EaqsMode.Value == EaqsOwner.EquipmentAndQuickSlots;

        internal static void Settle() {
            if (!Chainloader.PluginInfos.TryGetValue(EaqsGuid, out PluginInfo info)) return;
            // Any mode other than Miberia leaves that mod's patches in place.
            if (VeldeVelPlugin.EaqsMode.Value != EaqsOwner.Miberia) {
                VeldeVelPlugin.Log.LogInfo("Equipment and Quick Slots found and set to own the extra inventory rows: this mod's equipment slots, potion belt, food slots and quiver column are off.");
                return;
            }
            // Null when the plugin has no instance; patches are then matched by owner id alone.
            Assembly theirs = info.Instance != null ? info.Instance.GetType().Assembly : null;
            int taken = 0;
            // A snapshot, because unpatching changes the set being walked.
            foreach (MethodBase m in Harmony.GetAllPatchedMethods().ToList()) {
                if (m == null) continue;
                Patches p = Harmony.GetPatchInfo(m);
                if (p == null) continue;
                var mine = new List<MethodInfo>();
                // Each patch method is listed once per target, so it is taken off only once.
                foreach (Patch x in p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
                    if (Theirs(x, theirs) && x.PatchMethod != null && !mine.Contains(x.PatchMethod)) mine.Add(x.PatchMethod);
                foreach (MethodInfo pm in mine) {
                    try {
                        new Harmony("onslaught.veldevel.eaqs").Unpatch(m, pm);
                        // Counts one per patch method taken off a target method.
                        taken++;
                    } catch (Exception ex) {
                        Quiet.Warn("Equipment and Quick Slots: could not take its patch off " + m.DeclaringType?.Name + "." + m.Name + ": " + ex.Message);
                    }
                }
            }
            VeldeVelPlugin.Log.LogInfo("Equipment and Quick Slots found: its " + taken + " patches were taken off so this mod's equipment slots, potion belt, food slots and quiver column work (set 2. Behavior > EquipmentAndQuickSlotsMode to EquipmentAndQuickSlots to let that mod own them instead).");
        }

        private static bool Theirs(Patch x, Assembly theirs) {
            // Patches owned by this mod are never taken off.
            if (x == null || x.owner == "onslaught.veldevel") return false;
            if (theirs != null && x.PatchMethod?.DeclaringType?.Assembly == theirs) return true;
            return x.owner == EaqsGuid;
        }
    }
}
