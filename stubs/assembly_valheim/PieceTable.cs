// Stand-in of the game's PieceTable (the pieces a building tool can place, and the one selected), written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private int m_selected;

    public Piece GetSelectedPiece() => m_selected >= 0 && m_selected < m_pieces.Count && m_pieces[m_selected] != null ? m_pieces[m_selected].GetComponent<Piece>() : null;
    public void SetSelected(Piece piece) { int i = m_pieces.FindIndex(p => p != null && p.GetComponent<Piece>() == piece); if (i >= 0) m_selected = i; }
}
