// Stand-in only: builders for the inventory tests: a chest standing in the world, as the game spawns the piece.
using UnityEngine;

public static partial class GameScene
{
    /// <summary>A wooden chest (5x2) standing at pos.</summary>
    public static Container Chest(Vector3 pos)
    {
        var go = new GameObject("piece_chest_wood");
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        var c = go.AddComponent<Container>();
        c.m_name = "$piece_chestwood";
        go.SetActive(true);
        return c;
    }
}
