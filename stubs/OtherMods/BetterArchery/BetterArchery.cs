// Stand-in of the mod Better Archery: its plugin with the quiver row (QuiverRowIndex, IsQuiverEquipped), its
// quiver HUD (QuiverHud._instance, _slotsRoot), its recovery of items left in rows the inventory no longer shows
// (QuiverInventoryRepair.RecoverHiddenRowItems, run for each newly spawned local player), and its two gravestone
// patches (Player_CreateTombStone_Patch: the quiver row goes into a second grave; TombStone_OnTakeAllSuccess_Patch:
// after a take-all, what landed below the backpack outside the quiver moves up into it). Only the names VeldeVel's
// BetterArcheryCompat uses.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BetterArchery
{
    [BepInPlugin("betterarchery", "BetterArchery", "1.9.0")]
    public class BetterArchery : BaseUnityPlugin
    {
        /// <summary>The inventory row its quiver uses: the one under the four backpack rows.</summary>
        public static int QuiverRowIndex = 4;
        private Player _recoveredFor;

        public static bool IsQuiverEquipped()
        {
            var p = Player.m_localPlayer;
            return p != null && p.GetInventory().GetAllItems().Exists(i => i.m_equipped && i.m_shared.m_name.ToLower().Contains("quiver"));
        }

        private void Awake()
        {
            var h = new Harmony(Info.Metadata.GUID);
            h.CreateClassProcessor(typeof(Player_CreateTombStone_Patch)).Patch();
            h.CreateClassProcessor(typeof(TombStone_OnTakeAllSuccess_Patch)).Patch();
        }

        private void Update()
        {
            var p = Player.m_localPlayer;
            if (p != null && p != _recoveredFor) { _recoveredFor = p; QuiverInventoryRepair.RecoverHiddenRowItems(p); }
            if (QuiverHud._instance == null && Hud.instance != null)
            {
                var go = new GameObject("BetterArchery_QuiverHud", typeof(RectTransform));
                go.transform.SetParent(Hud.instance.transform, false);
                var hud = go.AddComponent<QuiverHud>();
                hud._slotsRoot = new GameObject("QuiverSlots", typeof(RectTransform));
                hud._slotsRoot.transform.SetParent(go.transform, false);
            }
        }

        /// <summary>A free cell of the backpack rows, or false.</summary>
        internal static bool FreeBackpackCell(Inventory inv, out int x, out int y)
        {
            for (y = 0; y < QuiverRowIndex; y++)
                for (x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null) return true;
            x = y = -1;
            return false;
        }
    }

    public class QuiverHud : MonoBehaviour
    {
        internal static QuiverHud _instance;
        internal GameObject _slotsRoot;
        private void Awake() { _instance = this; }
    }

    public static class QuiverInventoryRepair
    {
        /// <summary>Items sitting in rows below the inventory's height can't be seen or used: each goes to a
        /// free backpack cell.</summary>
        public static void RecoverHiddenRowItems(Player player)
        {
            var inv = player.GetInventory();
            foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                if (it.m_gridPos.y >= inv.GetHeight() && BetterArchery.FreeBackpackCell(inv, out int x, out int y))
                    it.m_gridPos = new Vector2i(x, y);
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    public static class Player_CreateTombStone_Patch
    {
        /// <summary>The quiver row's items go into a grave of their own before the game makes its grave.</summary>
        public static void Prefix(Player __instance)
        {
            var inv = __instance.GetInventory();
            var quiver = inv.GetAllItems().FindAll(i => i.m_gridPos.y == BetterArchery.QuiverRowIndex);
            if (quiver.Count == 0) return;
            var go = new GameObject("BetterArchery_QuiverTombstone");
            go.SetActive(false);
            go.transform.position = __instance.transform.position;
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Container>();
            c.m_name = "Quiver";
            c.m_width = inv.GetWidth();
            c.m_height = 1;
            go.SetActive(true);
            foreach (var it in quiver) c.GetInventory().MoveItemToThis(inv, it, it.m_stack, it.m_gridPos.x, 0);
        }
    }

    [HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
    public static class TombStone_OnTakeAllSuccess_Patch
    {
        /// <summary>What a take-all put below the backpack, outside the quiver row, moves up into the backpack.</summary>
        public static void Postfix()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var inv = p.GetInventory();
            foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                if (it.m_gridPos.y > BetterArchery.QuiverRowIndex && BetterArchery.FreeBackpackCell(inv, out int x, out int y))
                    it.m_gridPos = new Vector2i(x, y);
        }
    }
}
