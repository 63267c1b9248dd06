// Stand-in of the game's InventoryGrid (an inventory drawn as a grid of InventoryElement slots; clicks select, drop and use items), written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    private int m_width = 4;
    private int m_height = 4;
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>One element per cell (rebuilt when the grid's size changes), each showing the item at its cell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null || m_elementPrefab == null || m_gridRoot == null) return;
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (w != m_width || h != m_height || m_elements.Count != w * h)
        {
            foreach (var e in m_elements) if (e != null) Destroy(e.gameObject);
            m_elements.Clear();
            m_width = w;
            m_height = h;
            m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w * m_elementSpace);
            m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h * m_elementSpace);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var go = Instantiate(m_elementPrefab, m_gridRoot);
                    go.SetActive(true);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2((x + 0.5f) * m_elementSpace, -(y + 0.5f) * m_elementSpace);
                    var el = go.GetComponent<InventoryElement>();
                    el.m_grid = this;
                    el.m_pos = new Vector2i(x, y);
                    m_elements.Add(el);
                }
        }
        foreach (var el in m_elements) el.Show(m_inventory.GetItemAt(el.m_pos.x, el.m_pos.y), dragItem);
    }

    public InventoryElement GetElement(int x, int y, int width) => x + y * width < m_elements.Count ? m_elements[x + y * width] : null;

    /// <summary>Moves (or stacks, or swaps) an item from an inventory onto a cell of this grid's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        var at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && (at.m_shared.m_name != item.m_shared.m_name || at.m_shared.m_maxStackSize <= 1 || at.m_quality != item.m_quality))
        {
            // Swap: the item in the way goes to where the dragged one came from.
            if (amount != item.m_stack) return false;
            var from = item.m_gridPos;
            fromInventory.RemoveItem(item);
            m_inventory.RemoveItem(at);
            at.m_gridPos = from;
            item.m_gridPos = pos;
            if (fromInventory.GetItemAt(from.x, from.y) == null) AddAt(fromInventory, at, from);
            AddAt(m_inventory, item, pos);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    private static void AddAt(Inventory inv, ItemDrop.ItemData item, Vector2i pos) => inv.AddItem(item, item.m_stack, pos.x, pos.y);

    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (tooltip == null) return;
        tooltip.Set(item.m_shared.m_name, item.GetTooltip());
    }

    internal void OnLeftClick(InventoryElement el)
    {
        var item = m_inventory.GetItemAt(el.m_pos.x, el.m_pos.y);
        var mod = Input.GetKey(KeyCode.LeftShift) ? Modifier.Split : Input.GetKey(KeyCode.LeftControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, item, el.m_pos, mod);
    }

    internal void OnRightClick(InventoryElement el)
    {
        var item = m_inventory.GetItemAt(el.m_pos.x, el.m_pos.y);
        m_onRightClick?.Invoke(this, item, el.m_pos);
    }
}

/// <summary>One slot of an InventoryGrid; children: icon, amount, quality, durability (GuiBar), equiped, queued, selected, noteleport.</summary>
public class InventoryElement : MonoBehaviour, IPointerClickHandler
{
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public GuiBar m_durability;
    public Image m_equiped;
    public Image m_queued;
    public Image m_selected;
    public Image m_dropFocus;
    public UITooltip m_tooltip;
    internal InventoryGrid m_grid;
    internal Vector2i m_pos;

    internal void Show(ItemDrop.ItemData item, ItemDrop.ItemData dragItem)
    {
        bool has = item != null;
        if (m_icon != null) { m_icon.gameObject.SetActive(has); if (has) { m_icon.sprite = item.GetIcon(); m_icon.color = item == dragItem ? new Color(0.5f, 0.5f, 0.5f, 1f) : Color.white; } }
        if (m_amount != null) { m_amount.gameObject.SetActive(has && item.m_shared.m_maxStackSize > 1); if (has) m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize; }
        if (m_quality != null) { m_quality.gameObject.SetActive(has && item.m_shared.m_maxQuality > 1); if (has) m_quality.text = item.m_quality.ToString(); }
        if (m_durability != null) { m_durability.gameObject.SetActive(has && item.m_shared.m_useDurability); if (has) m_durability.SetValue(item.GetDurabilityPercentage()); }
        // Only the equipped marker is set here, so m_queued, m_selected and m_dropFocus keep their
        // prefab state; the game's grid also lights the queued marker for an item that is waiting
        // to be equipped.
        if (m_equiped != null) m_equiped.enabled = has && item.m_equipped;
        if (m_tooltip != null) { if (has) m_tooltip.Set(item.m_shared.m_name, item.GetTooltip()); else m_tooltip.Set("", ""); }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (m_grid == null) return;
        if (eventData.button == PointerEventData.InputButton.Right) m_grid.OnRightClick(this);
        else if (eventData.button == PointerEventData.InputButton.Left) m_grid.OnLeftClick(this);
    }
}
