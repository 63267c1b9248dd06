// Stand-in of the game's Humanoid (a character with an inventory and worn equipment slots), written from the mod's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    protected VisEquipment m_visEquipment;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem
            || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; break;
            default: UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    /// <summary>
    /// triggerEquipEffects is ignored, as in EquipItem; the game plays unequip effects when it is
    /// true.
    /// </summary>
    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    /// <summary>After a change of gear: the model is told the worn pieces' names, and their effects are updated.</summary>
    private void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
        UpdateEquipmentStatusEffects();
    }

    /// <summary>The worn helmet, cape, chest and legs, by their item prefab names ("" for none), go to the model.</summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        // Only the four worn armor slots reach the model here; the game's version also passes the
        // right and left hand items, so weapons and shields never show on the model in this stub.
        if (visEq == null) return;
        visEq.SetHelmetItem(PrefabName(m_helmetItem));
        visEq.SetShoulderItem(PrefabName(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0);
        visEq.SetChestItem(PrefabName(m_chestItem));
        visEq.SetLegItem(PrefabName(m_legItem));
    }

    private static string PrefabName(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

    public void UnequipAllItems()
    {
        foreach (var it in new List<ItemDrop.ItemData>(m_inventory.GetAllItems())) if (it.m_equipped) UnequipItem(it, false);
    }

    /// <summary>The status effects the worn items give are added, the ones no longer given removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateEquipmentStatusEffects()
    {
        var now = new HashSet<StatusEffect>();
        // Only each item's own equip effect is collected; the game also adds set effects when
        // enough pieces of one armor set are worn, which this stub never does.
        foreach (var it in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (it != null && it.m_shared.m_equipStatusEffect != null) now.Add(it.m_shared.m_equipStatusEffect);
        foreach (var se in m_equipmentStatusEffects) if (!now.Contains(se)) GetSEMan().RemoveStatusEffect(se.NameHash(), true);
        foreach (var se in now) if (!m_equipmentStatusEffects.Contains(se)) GetSEMan().AddStatusEffect(se);
        m_equipmentStatusEffects = now;
    }

    /// <summary>Items outside the grid (after it shrank) are dropped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DropInvalidItems()
    {
        foreach (var it in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            if (it.m_gridPos.x >= m_inventory.GetWidth() || it.m_gridPos.y >= m_inventory.GetHeight())
            {
                if (it.m_equipped) UnequipItem(it, false);
                m_inventory.RemoveItem(it);
            }
    }

    protected ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    public float GetEquipmentMovementModifier()
    {
        float m = 0f;
        foreach (var it in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (it != null) m += it.m_shared.m_movementModifier;
        return m;
    }

    public float GetBodyArmor()
    {
        float a = 0f;
        foreach (var it in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (it != null) a += it.GetArmor();
        return a;
    }

    public virtual bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0) return false;
        if (amount > item.m_stack) amount = item.m_stack;
        if (amount >= item.m_stack) { if (item.m_equipped) UnequipItem(item); inventory.RemoveItem(item); }
        else inventory.RemoveItem(item, amount);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, Quaternion.identity);
        return true;
    }

    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (item.IsEquipable()) { if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item); }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
    }

    protected virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_consumeStatusEffect != null) GetSEMan().AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveItem(item, 1);
        return true;
    }
}
