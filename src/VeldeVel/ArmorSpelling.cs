using System;
using System.Reflection;
using HarmonyLib;

namespace VeldeVel
{
    // Fixes the 'Armour' spelling the game shows for armour. Forces the American 'Armor' everywhere,
    // fixing visible names, not the item ids.
    internal static class ArmorSpelling
    {
        internal static void Hook(Harmony h)
        {
            try
            {
                Type loc = TypeCache.ByName("Localization");
                // Hook the translator, whatever string the game is about to show. Check it first and
                // swap 'armour' for 'armor'. Hook Localize and Translate.
                MethodInfo m = loc != null ? AccessTools.Method(loc, "Localize", new Type[] { typeof(string) }) : null;
                if (m != null) h.Patch(m, postfix: new HarmonyMethod(typeof(ArmorSpelling), nameof(Respell)));
                // Both methods share one postfix. A method not found with a single string
                // parameter is skipped without any warning.
                MethodInfo t = loc != null ? AccessTools.Method(loc, "Translate", new Type[] { typeof(string) }) : null;
                if (t != null) h.Patch(t, postfix: new HarmonyMethod(typeof(ArmorSpelling), nameof(Respell)));
            }
            catch (Exception e) { Quiet.Warn("Armor spelling: " + e.Message); }
        }

        // Swap 'Armour'/'armour'/'ARMOUR' for 'Armor'/'armor'/'ARMOR'.
        internal static string Fix(string s)
        {
            // "rmour" covers both "Armour" and "armour", and "RMOUR" covers the upper form.
            // Strings with neither come back as the same instance without copies, and null or
            // empty passes through unchanged.
            if (string.IsNullOrEmpty(s) || (s.IndexOf("rmour", StringComparison.Ordinal) < 0 && s.IndexOf("RMOUR", StringComparison.Ordinal) < 0)) return s;
            return s.Replace("Armour", "Armor").Replace("armour", "armor").Replace("ARMOUR", "ARMOR");
        }

        // Postfix on Localize or Translate. The string it returns may hold the game's 'Armour'. Fix it.
        private static void Respell(ref string __result) { __result = Fix(__result); }
    }
}
