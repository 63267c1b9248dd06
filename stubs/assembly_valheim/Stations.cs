// Stand-in of the game's interactable world objects: Container (a chest with an inventory), TombStone (a grave), Fermenter, Plant, CookingStation, Switch (their hover texts and timers), Ship and TeleportWorld (a portal with its tag), written from the mod's callers. World time is Time.time.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    private Inventory m_inventory;

    private void Awake() { m_inventory = new Inventory(m_name, null, m_width, m_height); }

    public Inventory GetInventory() => m_inventory ?? (m_inventory = new Inventory(m_name, null, m_width, m_height));

    /// <summary>
    /// m_checkGuardStone is ignored here, while the game shows a no-access text instead when a ward
    /// covers the chest.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (GetInventory().NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";

    /// <summary>Take all: asked of the owner, granted at once in one process.</summary>
    public void TakeAll(Humanoid character) { RPC_TakeAllResponse(ZNet.GetUID(), true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        Player.m_localPlayer.GetInventory().MoveAll(GetInventory());
        if (GetInventory().NrOfItems() == 0) GetComponent<TombStone>()?.OnTakeAllSuccess();
    }
}

public class TombStone : MonoBehaviour
{
    public string m_ownerName = "";
    public long m_owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        m_owner = ownerUID;
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnTakeAllSuccess() { Destroy(gameObject); }
}

public class Fermenter : MonoBehaviour
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 6;
    }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private string m_content = "";
    private double m_startTime = -1;

    public void AddItem(string prefabName) { m_content = prefabName; m_startTime = Time.time; }
    private int GetContent() => string.IsNullOrEmpty(m_content) ? 0 : m_content.GetStableHashCode();
    private double GetFermentationTime() => m_startTime < 0 ? -1 : Time.time - m_startTime;

    private Status GetStatus()
    {
        if (string.IsNullOrEmpty(m_content)) return Status.Empty;
        // Exposed is never returned here, while the game reports it for a fermenter that is not
        // under cover.
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private ItemConversion GetItemConversion(int itemHash)
    {
        foreach (var c in m_conversion) if (c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == itemHash) return c;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        var s = GetStatus();
        if (s == Status.Empty) return m_name + " ( $piece_container_empty )";
        var c = GetItemConversion(GetContent());
        string what = c != null ? c.m_from.m_itemData.m_shared.m_name : m_content;
        return m_name + " ( " + what + ", " + (s == Status.Ready ? "$piece_fermenter_ready" : "$piece_fermenter_fermenting") + " )";
    }
}

public class Plant : MonoBehaviour
{
    public string m_name = "Plant";
    public float m_growTime = 3000f;
    public float m_growTimeMax = 3000f;
    private double m_plantTime;

    private void Awake() { m_plantTime = Time.time; }
    private double TimeSincePlanted() => Time.time - m_plantTime;
    /// <summary>
    /// This always gives m_growTime. The game picks each plant's time between m_growTime and
    /// m_growTimeMax, so m_growTimeMax has no effect in this stub.
    /// </summary>
    private float GetGrowTime() => m_growTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (TimeSincePlanted() < m_growTime ? " ( $piece_plant_healthy )" : " ( $piece_plant_ready )");
}

public class Switch : MonoBehaviour
{
    public string m_hoverText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;
}

public class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }

    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public Switch m_addFoodSwitch;
    public bool m_canOvercookItems = true;
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private string[] m_slotItems = new string[0];
    private float[] m_slotStart = new float[0];

    public void SetSlot(int slot, string itemName)
    {
        if (m_slotItems.Length != m_slots.Length) { m_slotItems = new string[m_slots.Length]; m_slotStart = new float[m_slots.Length]; }
        m_slotItems[slot] = itemName;
        m_slotStart[slot] = Time.time;
    }

    private void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool fromStation)
    {
        fromStation = false;
        itemName = slot < m_slotItems.Length ? m_slotItems[slot] : "";
        cookedTime = string.IsNullOrEmpty(itemName) ? 0f : Time.time - m_slotStart[slot];
        var c = string.IsNullOrEmpty(itemName) ? null : GetItemConversion(itemName);
        status = c == null ? Status.NotDone : cookedTime > c.m_cookTime * 2f && m_canOvercookItems ? Status.Burnt : cookedTime >= c.m_cookTime ? Status.Done : Status.NotDone;
    }

    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (var c in m_conversion)
            if (c.m_from != null && c.m_from.gameObject.name == itemName || c.m_to != null && c.m_to.gameObject.name == itemName) return c;
        return null;
    }

    /// <summary>
    /// Only the name is returned, while the game's text also carries the prompt to add food.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
}

public class Ship : MonoBehaviour
{
    private readonly List<Player> m_players = new List<Player>();
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void AddPlayer(Player player) { if (!m_players.Contains(player)) m_players.Add(player); }
    public void RemovePlayer(Player player) => m_players.Remove(player);
    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
    private bool HaveControllingPlayer() => m_players.Count > 0;
}

/// <summary>A portal: its tag is kept on its ZDO.</summary>
public class TeleportWorld : MonoBehaviour, TextReceiver
{
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("tag") : "";
    public void SetText(string text) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tag", text); }
}
