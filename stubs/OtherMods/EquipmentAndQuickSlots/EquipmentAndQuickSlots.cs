// Stand-in of the mod Equipment and Quick Slots (GUID randyknapp.mods.equipmentandquickslots): a plugin whose
// Harmony patch, made in its Awake under its GUID, gives a new player's inventory its own extra row below the
// backpack. Only what VeldeVel's Compat looks at: its GUID and its patches on the game's methods.
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin("randyknapp.mods.equipmentandquickslots", "Equipment and Quick Slots", "2.1.0")]
    public class EquipmentAndQuickSlots : BaseUnityPlugin
    {
        private void Awake() { new Harmony(Info.Metadata.GUID).CreateClassProcessor(typeof(Player_Awake_Patch)).Patch(); }

        /// <summary>Its equipment and quick slots: one row under the four backpack rows.</summary>
        [HarmonyPatch(typeof(Player), "Awake")]
        public static class Player_Awake_Patch
        {
            public static void Postfix(Player __instance)
            {
                var inv = __instance.GetInventory();
                var height = typeof(Inventory).GetField("m_height", BindingFlags.Instance | BindingFlags.NonPublic);
                if ((int)height.GetValue(inv) < 5) height.SetValue(inv, 5);
            }
        }
    }
}
