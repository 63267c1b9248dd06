// Stand-in of the game's ItemDrop (an item lying in the world) and its ItemData / SharedData (an item's state and its shared definition), written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// Only this local item's stack changes here, while the game also stores the new stack on the
    /// item's network object.
    /// </summary>
    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize); }

    /// <summary>An item put down in the world: a copy of its prefab at position holding amount of it.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        // The new drop exists only as this local copy, while the game's DropItem also writes the
        // item's data to the network object so other players see it.
        var go = Instantiate(item.m_dropPrefab, position, rotation);
        go.name = item.m_dropPrefab.name;
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        go.SetActive(true);
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
                || t == ItemType.Bow || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs
                || t == ItemType.Shoulder || t == ItemType.Ammo || t == ItemType.Torch || t == ItemType.Utility || t == ItemType.Trinket;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage() { float m = GetMaxDurability(); return m <= 0f ? 1f : Mathf.Clamp01(m_durability / m); }
        public float GetArmor() => GetArmor(m_quality);
        public float GetArmor(int quality) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);
        public float GetBlockPower(int quality, float skillFactor) { float b = m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel; return b + b * skillFactor * 0.4f; }
        public float GetDeflectionForce() => GetDeflectionForce(m_quality);
        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool? x = null)
        {
            // The game's own text: description, then a line per stat the item has.
            var s = new System.Text.StringBuilder();
            // Only these few lines are written in this stub, while the game's tooltip also lists
            // more of the item's stats, such as its crafter and value.
            s.Append(item.m_shared.m_description);
            s.Append("\n");
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (item.m_shared.m_maxStackSize > 1) s.Append("\n$item_weight: <color=orange>" + (item.m_shared.m_weight * stack).ToString("0.0") + "</color>");
            else s.Append("\n$item_weight: <color=orange>" + item.m_shared.m_weight.ToString("0.0") + "</color>");
            if (item.m_shared.m_maxQuality > 1) s.Append("\n$item_quality: <color=orange>" + qualityLevel + "</color>");
            if (item.m_shared.m_useDurability) s.Append("\n$item_durability: <color=orange>" + Mathf.CeilToInt(item.m_durability) + "/" + Mathf.CeilToInt(item.GetMaxDurability(qualityLevel)) + "</color>");
            if (item.m_shared.m_food > 0f) s.Append("\n$item_food_health: <color=orange>" + item.m_shared.m_food + "</color>\n$item_food_stamina: <color=orange>" + item.m_shared.m_foodStamina + "</color>\n$item_food_duration: <color=orange>" + item.m_shared.m_foodBurnTime + "s</color>");
            // Slash is the only damage type listed here, whereas the game lists each damage type
            // the item deals.
            float slash = item.m_shared.m_damages.m_slash + Mathf.Max(0, qualityLevel - 1) * item.m_shared.m_damagesPerLevel.m_slash;
            if (slash > 0f) s.Append("\n$inventory_slash: <color=orange>" + slash + "</color>");
            float armor = item.GetArmor(qualityLevel);
            if (armor > 0f) s.Append("\n$item_armor: <color=orange>" + armor + "</color>");
            if (item.m_shared.m_blockPower > 0f) s.Append("\n$item_blockarmor: <color=orange>" + item.GetBlockPower(qualityLevel, 0f) + "</color>");
            return s.ToString();
        }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
            Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_movementModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_fullAdrenalineSE;
            public float m_maxAdrenaline;
            public float m_equipDuration;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
        }
    }
}
