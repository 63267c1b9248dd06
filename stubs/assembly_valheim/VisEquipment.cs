// Stand-in of the game's VisEquipment (what a character model draws: worn item prefab names, hair, colours), written from the mod's callers.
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

    public void SetHelmetItem(string name) => m_helmetItem = name;
    public void SetChestItem(string name) => m_chestItem = name;
    public void SetLegItem(string name) => m_legItem = name;
    public void SetShoulderItem(string name, int variant) { m_shoulderItem = name; m_shoulderItemVariant = variant; }
    public void SetRightItem(string name) => m_rightItem = name;
    public void SetLeftItem(string name, int variant) { m_leftItem = name; m_leftItemVariant = variant; }

    /// <summary>The models for the named items would be rebuilt here; the stand-in counts the redraws.</summary>
    private void UpdateVisuals() => m_drawnVersion++;

    private void Update() => UpdateVisuals();
}
