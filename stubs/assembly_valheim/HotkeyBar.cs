// Stand-in of the game's HotkeyBar (the hotbar: the first inventory row as eight slots with icon, amount, durability, equipped mark), written from the mod's callers.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    /// <summary>
    /// Nothing here changes m_selected, so the gamepad highlight stays on the first slot; the game
    /// moves it with the gamepad hotbar buttons.
    /// </summary>
    private int m_selected;
    private List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    private List<ElementData> m_elements = new List<ElementData>();

    public class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public Image m_icon;
        public GuiBar m_durability;
        public TMP_Text m_amount;
        public GameObject m_equiped;
        public GameObject m_queued;
        public GameObject m_selection;
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead()) { foreach (var e in m_elements) Destroy(e.m_go); m_elements.Clear(); return; }
        UpdateIcons(player);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateIcons(Player player)
    {
        m_items.Clear();
        var inv = player.GetInventory();
        for (int x = 0; x < 8; x++) { var it = inv.GetItemAt(x, 0); if (it != null) m_items.Add(it); }
        if (m_elements.Count != 8 && m_elementPrefab != null)
        {
            foreach (var e in m_elements) Destroy(e.m_go);
            m_elements.Clear();
            for (int i = 0; i < 8; i++)
            {
                var go = Instantiate(m_elementPrefab, transform);
                go.SetActive(true);
                ((RectTransform)go.transform).anchoredPosition = new Vector2(i * m_elementSpace, 0f);
                var binding = go.transform.Find("binding")?.GetComponent<TMP_Text>();
                if (binding != null) binding.text = (i + 1).ToString();
                m_elements.Add(new ElementData
                {
                    m_go = go,
                    m_icon = go.transform.Find("icon")?.GetComponent<Image>(),
                    m_durability = go.transform.Find("durability")?.GetComponent<GuiBar>(),
                    m_amount = go.transform.Find("amount")?.GetComponent<TMP_Text>(),
                    m_equiped = go.transform.Find("equiped")?.gameObject,
                    m_queued = go.transform.Find("queued")?.gameObject,
                    m_selection = go.transform.Find("selected")?.gameObject,
                });
            }
        }
        foreach (var e in m_elements) e.m_used = false;
        foreach (var it in m_items)
        {
            if (it.m_gridPos.x < 0 || it.m_gridPos.x >= m_elements.Count) continue;
            var e = m_elements[it.m_gridPos.x];
            e.m_used = true;
            if (e.m_icon != null) { e.m_icon.gameObject.SetActive(true); e.m_icon.sprite = it.GetIcon(); }
            if (e.m_durability != null) { e.m_durability.gameObject.SetActive(it.m_shared.m_useDurability); e.m_durability.SetValue(it.GetDurabilityPercentage()); }
            if (e.m_amount != null) { e.m_amount.gameObject.SetActive(it.m_shared.m_maxStackSize > 1); e.m_amount.text = it.m_stack + "/" + it.m_shared.m_maxStackSize; }
            if (e.m_equiped != null) e.m_equiped.SetActive(it.m_equipped);
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            var e = m_elements[i];
            if (e.m_selection != null) e.m_selection.SetActive(i == m_selected && ZInput.IsGamepadActive());
            if (e.m_used) continue;
            if (e.m_icon != null) e.m_icon.gameObject.SetActive(false);
            if (e.m_durability != null) e.m_durability.gameObject.SetActive(false);
            if (e.m_amount != null) e.m_amount.gameObject.SetActive(false);
            if (e.m_equiped != null) e.m_equiped.SetActive(false);
        }
    }
}
