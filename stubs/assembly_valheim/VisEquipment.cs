// Stand-in of the game's VisEquipment (what a character model draws: worn item prefab names, hair, colours; each look slot set from an item name, then drawn by that name's hash), written from the mod's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    private string m_leftItem = "";
    private string m_rightItem = "";
    private string m_chestItem = "";
    private string m_legItem = "";
    private string m_helmetItem = "";
    private string m_shoulderItem = "";
    private string m_beardItem = "";
    private string m_hairItem = "";
    private string m_utilityItem = "";
    private string m_trinketItem = "";
    private string m_leftBackItem = "";
    private string m_rightBackItem = "";
    private int m_shoulderItemVariant;
    private int m_leftItemVariant;
    private int m_leftBackItemVariant;
    private int m_rightItemQuality;
    private int m_rightBackItemQuality;
    private int m_shoulderItemQuality;
    private int m_leftItemQuality;
    private int m_leftBackItemQuality;
    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private int m_drawnVersion;

    private int m_currentHelmetItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentShoulderItemHash;
    private GameObject m_helmetItemInstance;
    private GameObject m_chestItemInstance;
    private GameObject m_legItemInstance;
    private GameObject m_shoulderItemInstance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHelmetItem(string name) => m_helmetItem = name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChestItem(string name) => m_chestItem = name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLegItem(string name) => m_legItem = name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShoulderItem(string name, int variant) { m_shoulderItem = name; m_shoulderItemVariant = variant; }
    public void SetRightItem(string name) => m_rightItem = name;
    public void SetLeftItem(string name, int variant) { m_leftItem = name; m_leftItemVariant = variant; }

    /// <summary>The models for the named items are rebuilt here; the stand-in counts the redraws.</summary>
    private void UpdateVisuals()
    {
        m_drawnVersion++;
        UpdateEquipmentVisuals();
    }

    /// <summary>Each look slot is drawn by the hash of the item name set on it (0: nothing).</summary>
    private void UpdateEquipmentVisuals()
    {
        SetHelmetEquipped(Hash(m_helmetItem));
        SetShoulderEquipped(Hash(m_shoulderItem), m_shoulderItemVariant);
        SetChestEquipped(Hash(m_chestItem));
        SetLegEquipped(Hash(m_legItem));
    }

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetHelmetEquipped(int hash) => Attach(ref m_currentHelmetItemHash, ref m_helmetItemInstance, hash);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetShoulderEquipped(int hash, int variant) => Attach(ref m_currentShoulderItemHash, ref m_shoulderItemInstance, hash);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetChestEquipped(int hash) => Attach(ref m_currentChestItemHash, ref m_chestItemInstance, hash);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetLegEquipped(int hash) => Attach(ref m_currentLegItemHash, ref m_legItemInstance, hash);

    /// <summary>A changed hash replaces the slot's drawn piece: a child named after the item prefab with that hash.</summary>
    private bool Attach(ref int current, ref GameObject instance, int hash)
    {
        if (current == hash) return false;
        if (instance != null) Destroy(instance);
        instance = null;
        current = hash;
        var prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab != null)
        {
            instance = new GameObject(prefab.name);
            instance.transform.SetParent(transform, false);
        }
        return true;
    }

    private void Update() => UpdateVisuals();
}
