// Stand-in only: builders for the world pieces the HUD status jobs read, placed by a test as the game
// would spawn them (a creature near the player).
using UnityEngine;

public static partial class GameScene
{
    /// <summary>A creature standing at pos with the given health of its maximum.</summary>
    public static Character Creature(string name, Vector3 pos, float health, float maxHealth)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        var c = go.AddComponent<Character>();
        c.m_name = name;
        c.m_health = maxHealth;
        go.SetActive(true);
        c.SetHealth(health);
        return c;
    }
}
