// Stand-in of the mod RecyclePlus: a plugin that puts its "Trash" button under the inventory's player panel
// (InventoryGui.m_player) once the panel exists. Only the name VeldeVel's OtherMods looks for.
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace RecyclePlus
{
    [BepInPlugin("recycleplus", "RecyclePlus", "1.0.0")]
    public class RecyclePlus : BaseUnityPlugin
    {
        private void Update()
        {
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null || gui.m_player.Find("Trash") != null) return;
            var go = new GameObject("Trash", typeof(RectTransform));
            go.transform.SetParent(gui.m_player, false);
            go.AddComponent<Image>();
            go.AddComponent<Button>();
        }
    }
}
