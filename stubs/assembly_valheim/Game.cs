// Stand-in of the game's session objects: Game (the running world, player prefab and profile), PlayerProfile, EnvMan (day and night), written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    public GameObject m_playerPrefab;
    private PlayerProfile m_playerProfile = new PlayerProfile("Player");

    private void Awake() { instance = this; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public enum PlayerStatType
{
    Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyHits, EnemyKills, EnemyKillsLastHits, PlayerHits, PlayerKills, HitsTakenEnemies,
    HitsTakenPlayers, ItemsPickedUp, Crafts, Upgrades, PortalsUsed, DistanceTraveled, DistanceWalk, DistanceRun, DistanceSail, DistanceAir,
    TimeInBase, TimeOutOfBase, Sleep, ItemStandUses, ArmorStandUses, WorldLoads, TreeChops, Tree, TreeTier0, Mines, MineHits,
    BossKills, BossLastHits, CraftFood, BuildPiecesRemoved, FishCaught, HarvestCrop, CreatureTamed, ArrowsShot, ConsecutiveDaysSurvivedMax
}

public class PlayerStats
{
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();

    public PlayerStats()
    {
        foreach (PlayerStatType t in System.Enum.GetValues(typeof(PlayerStatType))) m_stats[t] = 0f;
    }

    public float this[PlayerStatType type] { get => m_stats[type]; set => m_stats[type] = value; }
}

public class PlayerProfile
{
    public PlayerStats m_playerStats = new PlayerStats();
    private string m_playerName;
    private long m_playerID = 1;

    public PlayerProfile(string name) { m_playerName = name; }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id, string name) { m_playerID = id; m_playerName = name; }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f;
    private double m_totalSeconds;

    private void Awake() { instance = this; }
    /// <summary>
    /// Game time here moves only by Time.deltaTime in Update; the game's EnvMan takes the day from
    /// the shared world time instead of counting frames itself.
    /// </summary>
    private void Update() { m_totalSeconds += Time.deltaTime; }

    public float GetDayFraction() => (float)(m_totalSeconds / m_dayLengthSec % 1.0);
    public void SetTime(double seconds) => m_totalSeconds = seconds;

    /// <summary>Night from a quarter to the day's end past three quarters.</summary>
    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }
}
