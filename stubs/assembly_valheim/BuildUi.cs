// Stand-in of the game's build menu UI: BuildUi (the piece selection panel: a button per piece of the player's building tool in a scrolled grid, and the category tag buttons), its piece and tag buttons, written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class BuildUi : MonoBehaviour
{
    public ScrollRect m_pieceList;
    public BuildUiPieceButton m_pieceButtonPrefab;
    public int m_columns = 6;
    public float m_spacing = 70f;
    private List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    private BuildUiPieceButton m_currentHoveredPieceButton;
    private PieceTable m_shownTable;

    /// <summary>The buttons follow the piece table of the player's building tool; a click selects that piece.</summary>
    private void Update()
    {
        var player = Player.m_localPlayer;
        var table = player != null ? player.GetBuildPieces() : null;
        if (table == m_shownTable && (table == null || m_pieceButtons.Count == table.m_pieces.Count)) return;
        m_shownTable = table;
        foreach (var b in m_pieceButtons) Destroy(b.gameObject);
        m_pieceButtons.Clear();
        if (table == null || m_pieceButtonPrefab == null || m_pieceList == null) return;
        var content = m_pieceList.content;
        for (int i = 0; i < table.m_pieces.Count; i++)
        {
            var piece = table.m_pieces[i].GetComponent<Piece>();
            var b = Instantiate(m_pieceButtonPrefab, content);
            b.gameObject.SetActive(true);
            ((RectTransform)b.transform).anchoredPosition = new Vector2(i % m_columns * m_spacing, -(i / m_columns) * m_spacing);
            b.Piece = piece;
            b.SetIcon(piece.m_icon);
            b.GetComponent<Button>().onClick.AddListener(() => Player.m_localPlayer?.SetSelectedPiece(piece));
            m_pieceButtons.Add(b);
        }
        content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, (table.m_pieces.Count + m_columns - 1) / m_columns * m_spacing);
    }

    public void SetHovered(BuildUiPieceButton button) => m_currentHoveredPieceButton = button;
}

public class BuildUiPieceButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private Button m_button;
    private Image m_icon;
    public Piece Piece { get; set; }

    private void Awake()
    {
        m_button = GetComponent<Button>();
        var icon = transform.Find("icon");
        m_icon = icon != null ? icon.GetComponent<Image>() : null;
    }

    public void SetIcon(Sprite sprite) { if (m_icon != null) m_icon.sprite = sprite; }
    public void OnPointerEnter(PointerEventData eventData) => GetComponentInParent<BuildUi>()?.SetHovered(this);
    public void OnPointerExit(PointerEventData eventData) => GetComponentInParent<BuildUi>()?.SetHovered(null);
}

public class BuildUiTagButton : MonoBehaviour
{
    public string m_tag = "";
}
