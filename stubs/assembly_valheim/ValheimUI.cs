// Stand-in of the game's radial menu elements (Valheim.UI.ItemElement: an item in a ring; ThrowElement: the throw-away entry), written from the mod's callers.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    public class ItemElement : MonoBehaviour
    {
        public Image m_icon;
        public TMP_Text m_name;
        public string m_description = "";
        public ItemDrop.ItemData m_item;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(ItemDrop.ItemData item)
        {
            m_item = item;
            if (m_icon != null) m_icon.sprite = item.GetIcon();
            if (m_name != null) m_name.text = item.m_shared.m_name;
            m_description = item.GetTooltip();
        }
    }

    public class ThrowElement : MonoBehaviour
    {
        public string m_description = "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDescription(ItemDrop.ItemData item)
        {
            m_description = item == null ? "" : item.m_shared.m_name + "\n" + item.GetTooltip();
        }
    }
}
