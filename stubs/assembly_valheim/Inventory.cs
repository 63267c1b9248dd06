// Stand-in of the game's Inventory: a width x height grid of items placed by their m_gridPos, written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private string m_name;
    private Sprite m_bkg;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width = 4;
    private int m_height = 4;
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public float GetTotalWeight() => m_totalWeight;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var it in m_inventory) if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so items of every world level are counted; the
    /// game's Inventory uses this flag to leave items out by their world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if ((name == null || it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        return n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - CountInside();

    private int CountInside()
    {
        int n = 0;
        foreach (var it in m_inventory) if (it.m_gridPos.x < m_width && it.m_gridPos.y < m_height) n++;
        return n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => FindEmptySlot(false).x >= 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int yy = topFirst ? 0 : m_height - 1; topFirst ? yy < m_height : yy >= 0; yy += topFirst ? 1 : -1)
            for (int xx = 0; xx < m_width; xx++)
                if (GetItemAt(xx, yy) == null) return new Vector2i(xx, yy);
        return new Vector2i(-1, -1);
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && it.m_stack < it.m_shared.m_maxStackSize && it.m_worldLevel == (int)worldLevel) n += it.m_shared.m_maxStackSize - it.m_stack;
        return n;
    }

    private ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && it.m_quality == quality && it.m_stack < it.m_shared.m_maxStackSize && it.m_worldLevel == (int)worldLevel) return it;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return d != null && CanAddItem(d.m_itemData, stack);
    }

    /// <summary>Stacks onto same-named items first, then takes the first free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool all = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            while (item.m_stack > 0)
            {
                var to = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (to == null) break;
                int put = Mathf.Min(to.m_shared.m_maxStackSize - to.m_stack, item.m_stack);
                to.m_stack += put;
                item.m_stack -= put;
            }
            if (item.m_stack <= 0) { Changed(); return true; }
        }
        var slot = FindEmptySlot(true);
        if (slot.x >= 0) { item.m_gridPos = slot; m_inventory.Add(item); }
        else all = false;
        Changed();
        return all;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null) return false;
        var item = d.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, item.m_shared.m_maxStackSize);
        return AddItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool quiet = false)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Min(amount, item.m_stack);
        var at = GetItemAt(x, y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
        }
        else
        {
            var copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return AddItem(item);
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (amount > item.m_stack) amount = item.m_stack;
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var it in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (AddItem(it, it.m_stack, it.m_gridPos.x, it.m_gridPos.y)) { fromInventory.RemoveItem(it); continue; }
            int before = it.m_stack;
            fromInventory.RemoveItem(it);
            if (!AddItem(it)) fromInventory.AddItem(it);
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool had = m_inventory.Remove(item);
        Changed();
        return had;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    private void Changed()
    {
        m_totalWeight = 0f;
        foreach (var it in m_inventory) m_totalWeight += it.GetWeight();
        m_onChanged?.Invoke();
    }
}
