// Stand-in of the game's item and recipe database (ObjectDB) with Recipe, Piece and its Requirement, written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (var go in m_items) if (go != null && go.name == name) return go;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (var go in m_items) if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (var r in m_recipes)
            if (r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_StatusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public int m_level = 1;

    /// <summary>
    /// checkExtensions is ignored and m_level comes back as is. In the game, when it is true, each
    /// extension built near the station adds one level.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;

    /// <summary>The player uses the station: it becomes their current one and the menu opens on it.</summary>
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        // Unlike the game, no roof check is made before the station is taken and the menu opens.
        if (repeat || !(user is Player player) || InventoryGui.instance == null) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return true;
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private float m_currentHealth = -1f;

    public float GetHealthPercentage() => m_health <= 0f ? 1f : Mathf.Clamp01((m_currentHealth < 0f ? m_health : m_currentHealth) / m_health);
    public void SetHealth(float health) => m_currentHealth = health;
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled;

    private void Awake() { m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }

    /// <summary>Access is refused inside an enabled ward's radius.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // Any enabled ward in range refuses access, even to its owner and permitted players, whom
        // the game lets through; flash and wardCheck are ignored.
        foreach (var a in m_allAreas)
            if (a.m_enabled && Vector3.Distance(a.transform.position, point) < a.m_radius + radius) return false;
        return true;
    }
}
