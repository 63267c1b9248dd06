// Stand-in of the mod BetterUI (GUID zenox.betterui): a plugin whose Awake patches the game under its GUID with
// the patch classes VeldeVel's OtherMods names (item-level stars, durability colours, station hover texts) plus
// its HUD editor, which each frame puts the HUD bars it finds through GetBarRoots(name) where the player placed
// them. Only the names OtherMods uses; its drawing of stars and colours is not modelled.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BetterUI
{
    [BepInPlugin("zenox.betterui", "BetterUI", "2.5.0")]
    public class Main : BaseUnityPlugin
    {
        /// <summary>Where the player placed each bar in its HUD editor.</summary>
        public static readonly Dictionary<string, Vector2> Placed = new Dictionary<string, Vector2>
        { { "HealthBar", new Vector2(-700f, -400f) }, { "StaminaBar", new Vector2(700f, -400f) } };

        private void Awake()
        {
            var h = new Harmony(Info.Metadata.GUID);
            foreach (var t in new[] { typeof(InventoryGrid_UpdateGui_ItemLevelStars_Patch), typeof(HotkeyBar_UpdateIcons_ItemLevelStars_Patch),
                typeof(InventoryGrid_UpdateGui_DurabilityColor_Patch), typeof(HotkeyBar_UpdateIcons_DurabilityColor_Patch),
                typeof(Container_GetHoverText_Style_Patch), typeof(Fermenter_GetHoverText_TimeLeft_Patch),
                typeof(Plant_GetHoverText_TimeLeft_Patch), typeof(CookingStation_GetHoverText_Style_Patch), typeof(Hud_Update_HudEditor_Patch) })
                h.CreateClassProcessor(t).Patch();
        }

        /// <summary>The roots of a HUD bar by its editor name.</summary>
        public static RectTransform[] GetBarRoots(string name)
        {
            var hud = Hud.instance;
            GameObject go = hud == null ? null : name == "HealthBar" ? hud.m_healthBarRoot : name == "StaminaBar" ? hud.m_staminaBar2Root : null;
            return go == null ? new RectTransform[0] : new[] { (RectTransform)go.transform };
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")] public static class InventoryGrid_UpdateGui_ItemLevelStars_Patch { public static void Postfix() { } }
    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")] public static class HotkeyBar_UpdateIcons_ItemLevelStars_Patch { public static void Postfix() { } }
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")] public static class InventoryGrid_UpdateGui_DurabilityColor_Patch { public static void Postfix() { } }
    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")] public static class HotkeyBar_UpdateIcons_DurabilityColor_Patch { public static void Postfix() { } }
    [HarmonyPatch(typeof(Container), "GetHoverText")] public static class Container_GetHoverText_Style_Patch { public static void Postfix(ref string __result) { __result += "\n(BetterUI) slots"; } }
    [HarmonyPatch(typeof(Fermenter), "GetHoverText")] public static class Fermenter_GetHoverText_TimeLeft_Patch { public static void Postfix(ref string __result) { __result += "\n(BetterUI) time left"; } }
    [HarmonyPatch(typeof(Plant), "GetHoverText")] public static class Plant_GetHoverText_TimeLeft_Patch { public static void Postfix(ref string __result) { __result += "\n(BetterUI) time left"; } }
    [HarmonyPatch(typeof(CookingStation), "GetHoverText")] public static class CookingStation_GetHoverText_Style_Patch { public static void Postfix(ref string __result) { __result += "\n(BetterUI) cooking"; } }

    /// <summary>Its HUD editor: every bar it knows goes where the player placed it.</summary>
    [HarmonyPatch(typeof(Hud), "Update")]
    public static class Hud_Update_HudEditor_Patch
    {
        public static void Postfix()
        {
            foreach (var bar in Main.Placed)
                foreach (var root in Main.GetBarRoots(bar.Key)) root.anchoredPosition = bar.Value;
        }
    }
}
