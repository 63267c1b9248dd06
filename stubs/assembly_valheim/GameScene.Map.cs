// Stand-in only: the build menu's parts (board, category tags, scrolled piece grid with its scrollbar, the piece button template), the hammer's piece table, and the world pieces a test places for the building and boat jobs (a wall, a boat's storage).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameScene
{
    /// <summary>The piece selection window's contents, laid as the game's: a board, a row of category tags above a scrolled grid of piece buttons with a vertical scrollbar on its right.</summary>
    private static void BuildMenu(RectTransform window, BuildUi ui)
    {
        Img("Background", window, 600f, 400f);
        var tags = Img("Categories", window, 560f, 40f).rectTransform;
        tags.anchoredPosition = new Vector2(0f, 170f);
        string[] names = { "Misc", "Crafting", "Building", "Furniture" };
        for (int i = 0; i < names.Length; i++)
        {
            var t = Img("TabButton", tags, 120f, 36f).rectTransform;
            t.anchoredPosition = new Vector2(-210f + i * 140f, 0f);
            t.gameObject.AddComponent<Button>();
            t.gameObject.AddComponent<BuildUiTagButton>().m_tag = names[i];
            Text("Text", t, names[i], 120f, 36f);
        }

        var scroll = Img("Scroll View", window, 560f, 320f).rectTransform;
        scroll.anchoredPosition = new Vector2(0f, -30f);
        var sr = scroll.gameObject.AddComponent<ScrollRect>();
        var view = Img("Viewport", scroll, 540f, 320f).rectTransform;
        view.anchoredPosition = new Vector2(-10f, 0f);
        view.gameObject.AddComponent<Mask>();
        var content = Rect("Content", view, 540f, 320f);
        content.anchorMin = content.anchorMax = content.pivot = new Vector2(0f, 1f);
        content.anchoredPosition = Vector2.zero;
        var bar = Img("Scrollbar Vertical", scroll, 20f, 320f).rectTransform;
        bar.anchorMin = bar.anchorMax = bar.pivot = new Vector2(1f, 0.5f);
        bar.anchoredPosition = Vector2.zero;
        var sb = bar.gameObject.AddComponent<Scrollbar>();
        var handle = Img("Handle", bar, 0f, 0f).rectTransform;
        sb.handleRect = handle;
        sb.direction = Scrollbar.Direction.BottomToTop;
        sr.content = content;
        sr.viewport = view;
        sr.horizontal = false;
        sr.verticalScrollbar = sb;
        ui.m_pieceList = sr;

        Template("BuildPieceButton", window, 64f, 64f, out var prt);
        prt.anchorMin = prt.anchorMax = prt.pivot = new Vector2(0f, 1f);
        prt.gameObject.AddComponent<Image>();
        prt.gameObject.AddComponent<Button>();
        Img("icon", prt, 56f, 56f);
        ui.m_pieceButtonPrefab = prt.gameObject.AddComponent<BuildUiPieceButton>();
    }

    /// <summary>The hammer's piece table: wooden building pieces, each with its health. Equipping the hammer hands it to Player.SetPlaceMode.</summary>
    public static PieceTable HammerPieces()
    {
        var go = new GameObject("_HammerPieceTable");
        var table = go.AddComponent<PieceTable>();
        foreach (var name in new[] { "wood_wall", "wood_floor", "wood_door", "wood_roof", "wood_stair", "wood_beam", "workbench" })
        {
            var p = new GameObject(name);
            p.SetActive(false);
            var piece = p.AddComponent<Piece>();
            piece.m_name = "$piece_" + name;
            piece.m_icon = Blank("piece_" + name);
            p.AddComponent<WearNTear>();
            p.transform.SetParent(go.transform, false);
            table.m_pieces.Add(p);
        }
        return table;
    }

    /// <summary>A wooden wall standing at pos.</summary>
    public static Piece WoodWall(Vector3 pos)
    {
        var go = new GameObject("wood_wall");
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        var wnt = go.AddComponent<WearNTear>();
        wnt.m_health = 400f;
        var piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_woodwall";
        go.SetActive(true);
        return piece;
    }

    /// <summary>A boat's storage: a container on a child of the ship, as the game's boats carry one.</summary>
    private static void BoatStorage(Ship ship)
    {
        var go = new GameObject("piece_chest");
        go.SetActive(false);
        go.transform.SetParent(ship.transform, false);
        var c = go.AddComponent<Container>();
        c.m_name = "Storage";
        c.m_width = 4;
        go.SetActive(true);
    }
}
