/*
 * Checks the mod's build and boat screens by playing a running game through its UI. Each test
 * calls Started.Up, places hammer pieces, a wall or boats through GameScene, and drives the mouse
 * and keys through Started.Click and Input. Host.Run advances the game between actions, and the
 * test then asserts on the transforms, colours and texts the mod produced. Every test undoes its
 * setup in a finally block and runs the game further, so later tests start without leftover
 * objects or open menus.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VeldeVel;
using Xunit;

public class BuildBoatTests
{
    /// <summary>
    /// Button 0 is the left mouse button and 1 the right, as in Unity.
    /// </summary>
    private static void Click(Vector3 at, int button = 0) => Started.Click(at, button);

    /// <summary>
    /// Transform.Find returns null for a missing child, so a slot without that child fails with a
    /// NullReferenceException rather than with an assert message.
    /// </summary>
    private static Image Child(Transform t, string name) => t.Find(name).GetComponent<Image>();

    [Fact]
    public void TheBuildPanelSitsTopLeftAtHalfSizeAndTheBuildMenuIsSlimWithFramedSlots()
    {
        Started.Up();
        var hud = Hud.instance;
        var player = Player.m_localPlayer;
        var hammer = GameScene.HammerPieces();
        player.SetPlaceMode(hammer);
        try
        {
            // B1: the panel at half its size, its visible top-left corner at the screen's top left.
            Host.Run(2);
            var panel = (RectTransform)hud.m_buildHud.transform;
            Assert.True(panel.gameObject.activeInHierarchy, "build panel shown");
            Assert.Equal(0.5f, panel.localScale.x);
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order, so c[1] is each graphic's top-left corner. Only enabled graphics with alpha
            // of at least 0.02 count, so invisible padding does not move the measured corner.
            var c = new Vector3[4];
            var corners = panel.GetComponentsInChildren<Graphic>().Where(g => g.isActiveAndEnabled && g.color.a >= 0.02f)
                .Select(g => { g.rectTransform.GetWorldCorners(c); return c[1]; }).ToList();
            Assert.InRange(corners.Min(p => p.x), 0f, 80f);
            // World corners are compared directly with Screen pixels: the visible top must lie
            // within 80 pixels of the screen's top edge.
            Assert.InRange(corners.Max(p => p.y), Screen.height - 80f, Screen.height);

            // B2: the right button opens the menu; its scrollbar keeps its right edge at a quarter of its width.
            var win = hud.m_pieceSelectionWindow;
            var bar = win.GetComponentInChildren<Scrollbar>(true);
            var rt = (RectTransform)bar.transform;
            rt.GetWorldCorners(c);
            // Right edge and width are recorded before the menu opens, because opening it resizes
            // the scrollbar.
            float right = c[2].x, width = rt.rect.width;
            Click(Vector3.zero, 1);
            Host.Run(40);
            Assert.True(win.activeInHierarchy, "build menu open");
            rt.GetWorldCorners(c);
            // Example: a bar 40 wide must become 10 wide while c[2].x stays the same, so it
            // shrinks toward its right edge.
            Assert.Equal(width / 4f, rt.rect.width, 3);
            Assert.Equal(right, c[2].x, 3);
            // Each slot framed, its own background see-through; the clicked one lit as selected.
            var buttons = win.GetComponentsInChildren<BuildUiPieceButton>();
            // One button for each hammer piece.
            Assert.Equal(hammer.m_pieces.Count, buttons.Length);
            Assert.All(buttons, b =>
            {
                // The slot's own Image is fully transparent, while its RH_EmptyBorder child is
                // enabled and draws the frame.
                Assert.Equal(0f, b.GetComponent<Image>().color.a);
                Assert.True(Child(b.transform, "RH_EmptyBorder").enabled);
            });
            // Index 2 is the third slot, so the selected piece must be the third hammer piece, and
            // only that slot's fill has the 0.24 alpha.
            Click(Started.Centre(buttons[2].transform));
            Host.Run(4);
            Assert.Same(hammer.m_pieces[2].GetComponent<Piece>(), player.GetSelectedPiece());
            Assert.Equal(0.24f, Child(buttons[2].transform, "RH_SlotFill").color.a, 3);
            Assert.NotEqual(0.24f, Child(buttons[1].transform, "RH_SlotFill").color.a, 3);
        }
        finally
        {
            // These steps run even when an assert fails, so place mode never carries over into the
            // next test.
            player.SetPlaceMode(null);
            Host.Run(1);
            Object.Destroy(hammer.gameObject);
        }
    }

    [Fact]
    public void AnAimedWallAt30PercentShowsAPill30PercentFullRightOfTheCrosshair()
    {
        Started.Up();
        var player = Player.m_localPlayer;
        var wall = GameScene.WoodWall(new Vector3(0, 0, 3));
        var wnt = wall.GetComponent<WearNTear>();
        // Example: with m_health 100 the wall is left at 30, so the pill should be 30% full.
        wnt.SetHealth(wnt.m_health * 0.3f);
        player.SetHoveringPiece(wall);
        try
        {
            Host.Run(2);
            var bar = Hud.instance.m_pieceHealthRoot.parent.Find("RH_PieceBar");
            Assert.True(bar.gameObject.activeInHierarchy);
            var back = (RectTransform)bar;
            var fill = (RectTransform)bar.Find("Fill");
            // The fill height is compared with the back's height minus 2 units. Example: a back 52
            // high leaves 50, so a fill 15 high gives 0.3.
            Assert.Equal(0.3f, fill.rect.height / (back.rect.height - 2f), 3);
            // Centre 22 pixels right of the screen centre; on a 1920-wide screen that is x = 982.
            Assert.Equal(Screen.width / 2f + 22f, bar.position.x, 1);
            Assert.Equal(Screen.height / 2f, bar.position.y, 1);
        }
        finally
        {
            player.SetHoveringPiece(null);
            Object.Destroy(wall.gameObject);
            Host.Run(1);
        }
        // activeSelf is checked, so the bar must be switched off itself, not merely hidden by a
        // parent.
        Assert.False(Hud.instance.m_pieceHealthRoot.parent.Find("RH_PieceBar").gameObject.activeSelf);
    }

    [Fact]
    public void ADamagedShipWithin20MetresGetsABarAndOneAt40None()
    {
        Started.Up();
        var near = GameScene.Boat(new Vector3(0, 0, 10));
        var far = GameScene.Boat(new Vector3(0, 0, 40));
        // Both boats get the same health, so only their distance decides which one gets a bar.
        near.GetComponent<WearNTear>().SetHealth(40f);
        far.GetComponent<WearNTear>().SetHealth(40f);
        try
        {
            Host.Run(40);
            var root = GameScene.Gui.transform.Find("RH_ShipBars");
            // Enumerating a Transform gives its direct children. Assert.Single fails on zero shown
            // bars as well as on two.
            var shown = root.Cast<Transform>().Where(t => t.gameObject.activeSelf).ToList();
            var bar = Assert.Single(shown);
            // The bar must sit where the camera projects a point 4.5 units above the near boat.
            var at = GameCamera.instance.GetComponent<Camera>().WorldToScreenPoint(near.transform.position + Vector3.up * 4.5f);
            Assert.Equal(at.x, bar.position.x, 1);
            Assert.Equal(at.y, bar.position.y, 1);
            Assert.Equal("40/100", bar.GetComponentInChildren<TMP_Text>().text);
            // Example: 40 of 100 gives 108 × 0.4 = 43.2 units of fill width.
            Assert.Equal(108f * 0.4f, ((RectTransform)bar.Find("Fill")).rect.width, 2);
        }
        finally
        {
            Object.Destroy(near.gameObject);
            Object.Destroy(far.gameObject);
            // Forty runs after the destroy let the bars of the removed boats disappear before the
            // next test.
            Host.Run(40);
        }
    }

    [Fact]
    public void RenamingABoatFromItsStorageTitleKeepsTheNameOnItsZdo()
    {
        Started.Up();
        var ship = GameScene.Boat(new Vector3(5, 0, 5));
        var gui = InventoryGui.instance;
        gui.Show(ship.GetComponentInChildren<Container>());
        try
        {
            Host.Run(2);
            var title = gui.m_containerName;
            Assert.Equal("Storage", title.text);
            Click(title.rectTransform.position);
            // The box must be open right after the click, before any Run.
            Assert.True(TextInput.IsVisible());
            Input.inputString = "Sea Wolf";
            Host.Run(1);
            // Return is held for one run and then released. TextInput.Update closes the box first
            // and then passes the typed text to the receiver.
            Input.SetKey(KeyCode.Return, true);
            Host.Run(1);
            Input.SetKey(KeyCode.Return, false);
            Host.Run(20);
            Assert.False(TextInput.IsVisible());
            // The name is stored on the boat's ZDO under RH_BoatName, and the storage title shows
            // it.
            Assert.Equal("Sea Wolf", ship.GetComponent<ZNetView>().GetZDO().GetString("RH_BoatName"));
            Assert.Equal("Sea Wolf", title.text);
        }
        finally
        {
            // Return is released here as well, in case an assert failed while it was held.
            Input.SetKey(KeyCode.Return, false);
            gui.Hide();
            Object.Destroy(ship.gameObject);
            Host.Run(40); // the keys stay muted for half a second after the rename box
        }
    }
}
