// Stand-in of the game's build menu UI: BuildUi (the piece selection panel), its piece and tag buttons, written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BuildUi : MonoBehaviour
{
    private List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    private BuildUiPieceButton m_currentHoveredPieceButton;

    public void AddButton(BuildUiPieceButton button) => m_pieceButtons.Add(button);
    public void SetHovered(BuildUiPieceButton button) => m_currentHoveredPieceButton = button;
}

public class BuildUiPieceButton : MonoBehaviour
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
}

public class BuildUiTagButton : MonoBehaviour
{
    public string m_tag = "";
}
