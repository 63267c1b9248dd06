// Stand-in of the game's Player (the local character: vitals, foods, build and craft state, equipment toggling), written from the mod's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static List<Player> s_players = new List<Player>();

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenTimeMultiplier = 1f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private int m_maxFoods = 3;
    private List<Food> m_foods = new List<Food>();
    private float m_stamina = 50f;
    private float m_maxStamina = 50f;
    private float m_eitr;
    private float m_maxEitr;
    private float m_adrenaline;
    private float m_staggerDamage;
    private float m_staggerLimit = 50f;
    private bool m_pvp;
    private bool m_noPlacementCost;
    private bool m_teleporting;
    private string m_playerName = "Player";
    private long m_playerID = 1;
    private Piece m_hoveringPiece;
    private PieceTable m_buildPieces;
    private CraftingStation m_currentStation;
    private StatusEffect m_guardianSE;
    private float m_guardianPowerCooldown;
    private Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private List<MinorActionData> m_actionQueue = new List<MinorActionData>();

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public class MinorActionData
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_duration;
        public string m_progressText = "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerName(string name) => m_playerName = name;

    public override float GetMaxHealth()
    {
        float h = m_baseHP;
        foreach (var f in m_foods) h += f.m_health;
        return h;
    }
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public float GetAdrenaline() => m_adrenaline;
    public float GetMaxAdrenaline() => m_trinketItem != null ? m_trinketItem.m_shared.m_maxAdrenaline : 0f;
    public float GetStaggerPercentage() => Mathf.Clamp01(m_staggerDamage / m_staggerLimit);
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public List<Food> GetFoods() => m_foods;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    /// <summary>Host hook: the world isn't simulated, so the host says which piece the player aims at.</summary>
    public void SetHoveringPiece(Piece piece) => m_hoveringPiece = piece;
    /// <summary>Build mode: equipping a building tool hands over its piece table (null leaves build mode).</summary>
    public void SetPlaceMode(PieceTable buildPieces) => m_buildPieces = buildPieces;
    public bool InPlaceMode() => m_buildPieces != null;
    public PieceTable GetBuildPieces() => m_buildPieces;
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    public void SetSelectedPiece(Piece piece) { if (m_buildPieces != null) m_buildPieces.SetSelected(piece); }
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsTeleporting() => m_teleporting;
    public bool IsPVPEnabled() => m_pvp;
    public bool CanSwitchPVP() => true;
    public void SetPVP(bool enabled) => m_pvp = enabled;
    private readonly HashSet<string> m_trophies = new HashSet<string>();
    /// <summary>A trophy picked up is remembered by its prefab name for the trophies page.</summary>
    public void AddTrophy(ItemDrop.ItemData item) { if (item.m_dropPrefab != null) m_trophies.Add(item.m_dropPrefab.name); }
    public List<string> GetTrophies() => new List<string>(m_trophies);
    /// <summary>An achievement earned: its name, description and icon, as the achievements page lists it.</summary>
    public class Achievement { public string m_name, m_description; public Sprite m_icon; }
    public readonly List<Achievement> m_achievements = new List<Achievement>();
    public List<Achievement> GetAchievements() => new List<Achievement>(m_achievements);
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public void GetActionProgress(ref string name, ref float progress)
    {
        if (m_actionQueue.Count > 0 && m_actionQueue[0].m_duration > 0f)
        {
            name = m_actionQueue[0].m_progressText;
            progress = Mathf.Clamp01(m_actionQueue[0].m_time / m_actionQueue[0].m_duration);
            return;
        }
        name = null;
        progress = 0f;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null && m_localPlayer == this) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        // showMessages is ignored here, while the game, when it is true, tells the player why the
        // food is refused.
        foreach (var f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name && !f.CanEatAgain()) return false;
        return m_foods.Count < m_maxFoods || m_foods.Exists(f => f.CanEatAgain());
    }

    protected override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f)
        {
            if (!CanEat(item, true)) return false;
            var f = m_foods.Find(x => x.m_item.m_shared.m_name == item.m_shared.m_name);
            if (f == null)
            {
                if (m_foods.Count >= m_maxFoods) m_foods.Remove(m_foods.Find(x => x.CanEatAgain()));
                f = new Food { m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name };
                m_foods.Add(f);
            }
            f.m_item = item;
            f.m_time = item.m_shared.m_foodBurnTime;
            f.m_health = item.m_shared.m_food;
            f.m_stamina = item.m_shared.m_foodStamina;
            f.m_eitr = item.m_shared.m_foodEitr;
        }
        return base.ConsumeItem(inventory, item);
    }

    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    /// <summary>The backpack grid takes the given number of rows; what no longer fits is dropped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows)
    {
        typeof(Inventory).GetField("m_height", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(m_inventory, rows);
        DropInvalidItems();
    }

    /// <summary>Death: the inventory goes into a tombstone (the respawn that follows in the game is not modelled).</summary>
    protected override void OnDeath() { CreateTombStone(); }

    /// <summary>On death the inventory moves into a tombstone (synced, a grid the inventory's size) left where the player stood.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        // The game instantiates its tombstone prefab at this point, but this stub assembles the
        // object from bare components, so the grave has no model or collider.
        var go = new GameObject("Player_tombstone");
        go.SetActive(false);
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        var container = go.AddComponent<Container>();
        container.m_name = "Grave";
        container.m_width = m_inventory.GetWidth();
        container.m_height = m_inventory.GetHeight();
        go.AddComponent<TombStone>();
        go.SetActive(true);
        container.GetInventory().MoveAll(m_inventory);
        go.GetComponent<TombStone>().Setup(m_playerName, m_playerID);
    }
}
