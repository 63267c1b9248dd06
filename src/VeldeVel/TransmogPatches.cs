/*
 * Eight Harmony prefixes on VisEquipment, four for the item-name setters and four for the
 * equipped-hash setters, each pass the incoming argument by ref to Transmog along with a fixed
 * slot index. Harmony runs a prefix before the patched method, so whatever Transmog leaves in the
 * argument is the value that method then uses.
 */
using HarmonyLib;

namespace VeldeVel
{
    // The chosen looks reach the drawing: the item name each look slot is set up with, and the
    // hash it is then drawn by, go through Transmog (slot 0 helmet, 1 cape, 2 chest, 3 legs).
    [HarmonyPatch]
    internal static class Transmog_Names
    {
        /// <summary>
        /// A void prefix never skips the original method; it only changes the name that the
        /// original method receives.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "SetHelmetItem"), HarmonyPrefix]
        static void Helmet(VisEquipment __instance, ref string name) { Transmog.SwapName(__instance, 0, ref name); }

        [HarmonyPatch(typeof(VisEquipment), "SetShoulderItem"), HarmonyPrefix]
        static void Cape(VisEquipment __instance, ref string name) { Transmog.SwapName(__instance, 1, ref name); }

        [HarmonyPatch(typeof(VisEquipment), "SetChestItem"), HarmonyPrefix]
        static void Chest(VisEquipment __instance, ref string name) { Transmog.SwapName(__instance, 2, ref name); }

        [HarmonyPatch(typeof(VisEquipment), "SetLegItem"), HarmonyPrefix]
        static void Legs(VisEquipment __instance, ref string name) { Transmog.SwapName(__instance, 3, ref name); }
    }

    [HarmonyPatch]
    internal static class Transmog_Hashes
    {
        /// <summary>
        /// These use the same slot numbers as the name prefixes above, so a slot's name and its
        /// hash go through Transmog under one index.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "SetHelmetEquipped"), HarmonyPrefix]
        static void Helmet(VisEquipment __instance, ref int hash) { Transmog.Swap(__instance, 0, ref hash); }

        [HarmonyPatch(typeof(VisEquipment), "SetShoulderEquipped"), HarmonyPrefix]
        static void Cape(VisEquipment __instance, ref int hash) { Transmog.Swap(__instance, 1, ref hash); }

        [HarmonyPatch(typeof(VisEquipment), "SetChestEquipped"), HarmonyPrefix]
        static void Chest(VisEquipment __instance, ref int hash) { Transmog.Swap(__instance, 2, ref hash); }

        [HarmonyPatch(typeof(VisEquipment), "SetLegEquipped"), HarmonyPrefix]
        static void Legs(VisEquipment __instance, ref int hash) { Transmog.Swap(__instance, 3, ref hash); }
    }
}
