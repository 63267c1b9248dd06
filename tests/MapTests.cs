/*
 * Checks the mod's map changes on the shared game: the small minimap's corner, round mesh, rim and
 * biome label, a mate's colour arriving by routed RPC and saved to the colours file, ctrl-drag
 * strokes on the large map, the large map's wooden frame, and a minimap click while the inventory
 * is open. Each test calls Started.Up, sets input or game state, and steps the game with Host.Run
 * before asserting. Tests that switch to the large map or hold keys put the small map back and
 * release the keys afterwards, two of them in finally blocks so a failed assertion does not leave
 * the shared game changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using VeldeVel;
using Xunit;

public class MapTests
{
    /// <summary>
    /// Searches every descendant of type T, inactive ones included because of the true argument,
    /// for an exact name; First throws when nothing matches, so a missing object fails the test at
    /// the lookup.
    /// </summary>
    private static T Under<T>(Transform root, string name) where T : Component
        => root.GetComponentsInChildren<T>(true).First(c => c.name == name);

    [Fact]
    public void TheMinimapSitsBottomRightClippedRoundWithItsBiomeUnderIt()
    {
        Started.Up();
        Host.Run(2);
        var mm = Minimap.instance;
        var small = (RectTransform)mm.m_smallRoot.transform;
        var c = new Vector3[4];
        small.GetWorldCorners(c);
        // GetWorldCorners returns corner 0 as bottom-left and corner 2 as top-right, so these two
        // checks put the right edge within 120 units of the screen's right side and the bottom
        // edge within 120 units of the screen's bottom.
        Assert.InRange(c[2].x, Screen.width - 120f, Screen.width);
        Assert.InRange(c[0].y, 0f, 120f);

        // Round: the map image is drawn as a disc, every rim point at the same distance from its centre.
        var mesh = mm.m_mapImageSmall.canvasRenderer.mesh;
        Assert.Equal(74, mesh.vertices.Count);
        float r = mm.m_mapImageSmall.rectTransform.rect.width / 2f;
        // Skip(1) leaves out vertex 0, which is taken as the centre; the cast to Vector2 drops z,
        // and each distance must equal half the rect width to 2 decimal places.
        Assert.All(mesh.vertices.Skip(1), v => Assert.Equal(r, ((Vector2)(v - mesh.vertices[0])).magnitude, 2));
        Assert.True(Under<Image>(small.parent, "BronzeRim").isActiveAndEnabled);

        // The biome name in the mod's font on its plate at the rim's bottom; the game's label hidden.
        var biome = Under<DigitText>(small.parent, "VikingBiome");
        Assert.True(biome.isActiveAndEnabled);
        Assert.NotEmpty(biome.canvasRenderer.mesh.vertices);
        Assert.False(mm.m_biomeNameSmall.enabled);
        var centre = mm.m_mapImageSmall.rectTransform.TransformPoint(Vector3.zero);
        // r is in local units, so it is scaled by the small root's lossy y scale before it is
        // compared with world positions; for example, r = 100 at scale 0.5 requires the label to
        // sit more than 40 units below the centre.
        Assert.True(biome.rectTransform.position.y < centre.y - r * small.lossyScale.y * 0.8f);
    }

    [Fact]
    public void AMatesColourArrivingOverTheMarkerRpcTintsTheirPinAndIsKept()
    {
        Started.Up();
        var mm = Minimap.instance;
        var ana = new ZNet.PlayerInfo { m_name = "Ana", m_userID = 7, m_publicPosition = true, m_position = new Vector3(60, 0, 40) };
        ZNet.instance.GetPlayerList().Add(ana);
        mm.SetMapMode(Minimap.MapMode.Large);
        Host.Run(1);
        // Single fails unless exactly one pin is named Ana after one step in Large mode.
        var pin = mm.GetPins().Single(p => p.m_name == "Ana");
        var gameColour = pin.m_iconElement.color;
        // 7 matches Ana's m_userID; the last argument, 5, is the colour index that is checked
        // through MapMarker.Swatch below.
        ZRoutedRpc.instance.HandleRoutedRPC(7, "VeldeVel_MapMarker", "Ana", 0, 5);
        Host.Run(1);
        Assert.Equal(MapMarker.Swatch(5), pin.m_iconElement.color);
        Assert.NotEqual(gameColour, pin.m_iconElement.color);
        // The stored line is the name in lower case, a tab and the index, so Ana with 5 becomes
        // "ana\t5".
        Assert.Contains("ana\t5", File.ReadAllLines(Path.Combine(Paths.ConfigPath, "VeldeVel.playercolours.txt")));

        ZNet.instance.GetPlayerList().Remove(ana);
        mm.SetMapMode(Minimap.MapMode.Small);
        Host.Run(1);
        // The same pin object must be gone, not just recoloured.
        Assert.DoesNotContain(pin, mm.GetPins());
    }

    [Fact]
    public void CtrlDragOnTheBigMapDrawsAStrokeThatIsSentAndFades()
    {
        Started.Up();
        var mm = Minimap.instance;
        var sent = new List<object[]>();
        // Only the argument arrays of VeldeVel_MapLine sends are kept; the spy is unhooked in
        // finally so later tests do not keep adding to this list.
        Action<long, string, object[]> spy = (to, method, args) => { if (method == "VeldeVel_MapLine") sent.Add(args); };
        ZRoutedRpc.Sent += spy;
        try
        {
            mm.SetMapMode(Minimap.MapMode.Large);
            Host.Run(1);
            int pins = mm.GetPins().Count;
            var from = mm.m_mapImageLarge.rectTransform.position;
            Input.mousePosition = from;
            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetMouseButton(0, true);
            // Each pass steps once and then moves the pointer 10 units right, 20 times, so the
            // drag ends 200 units from its start, which is why the mesh's x span is checked
            // against 180 to 215.
            for (int i = 1; i <= 20; i++) { Host.Run(1); Input.mousePosition = from + new Vector3(i * 10f, 0f, 0f); }
            Input.SetMouseButton(0, false);
            Host.Run(1);
            Input.SetKey(KeyCode.LeftControl, false);
            Host.Run(1);

            // A line under the player's drag, no pin dropped by the clicks, and the points sent to the others.
            var lines = mm.m_mapImageLarge.transform.Find("RH_MapLines").GetComponent<Graphic>();
            Assert.True(lines.enabled, "lines drawn");
            var xs = lines.canvasRenderer.mesh.vertices.Select(v => v.x).ToList();
            Assert.InRange(xs.Max() - xs.Min(), 180f, 215f);
            Assert.Equal(pins, mm.GetPins().Count);
            Assert.NotEmpty(sent);
            Assert.Equal(Player.m_localPlayer.GetPlayerName(), sent[0][0]);
            // Argument 2 of each message is a ';'-separated point list; Distinct drops points
            // repeated across messages before at least 10 are required.
            var pts = sent.SelectMany(a => ((string)a[2]).Split(';')).Distinct().ToList();
            Assert.True(pts.Count >= 10, "points sent");

            // Steps MapDrawSeconds × 60 + 10 times, so a setting of 5 gives 310 steps before the
            // stroke must be gone.
            Host.Run((int)(VeldeVelPlugin.MapDrawSeconds.Value * 60f) + 10);
            Assert.False(lines.enabled);
        }
        finally
        {
            ZRoutedRpc.Sent -= spy;
            Input.SetMouseButton(0, false);
            Input.SetKey(KeyCode.LeftControl, false);
            mm.SetMapMode(Minimap.MapMode.Small);
            Host.Run(1);
        }
    }

    [Fact]
    public void TheBigMapGetsAWoodenFrame()
    {
        Started.Up();
        var mm = Minimap.instance;
        mm.SetMapMode(Minimap.MapMode.Large);
        Host.Run(1);
        var map = mm.m_mapImageLarge.rectTransform;
        var frame = map.parent.Find("RH_MapFrame").GetComponent<Image>();
        Assert.True(frame.isActiveAndEnabled);
        Assert.NotNull(frame.sprite);
        // The frame must be the sibling just before the map image, so it is drawn behind it; its
        // size is the map's plus MapFrameWidth on each side, so a 1000-wide map with a width of 20
        // gives 1040.
        Assert.Equal(map.GetSiblingIndex() - 1, frame.transform.GetSiblingIndex());
        float w = VeldeVelPlugin.MapFrameWidth.Value;
        Assert.Equal(map.rect.width + 2 * w, frame.rectTransform.rect.width, 3);
        Assert.Equal(map.rect.height + 2 * w, frame.rectTransform.rect.height, 3);
        mm.SetMapMode(Minimap.MapMode.Small);
        Host.Run(1);
        // activeSelf checks that the frame object itself is switched off, not merely hidden by a
        // parent.
        Assert.False(frame.gameObject.activeSelf);
    }

    [Fact]
    public void AClickOnTheMinimapWithTheMenuOpenOpensTheBigMap()
    {
        Started.Up();
        var mm = Minimap.instance;
        InventoryGui.instance.Show(null);
        Host.Run(2);
        // TransformPoint(Vector3.zero) gives the small image's pivot in world space, which is used
        // as the click point.
        Input.mousePosition = mm.m_mapImageSmall.rectTransform.TransformPoint(Vector3.zero);
        Input.SetMouseButton(0, true);
        Host.Run(1);
        Input.SetMouseButton(0, false);
        Host.Run(1);
        try
        {
            Assert.False(InventoryGui.IsVisible());
            Assert.True(Minimap.IsOpen());
        }
        finally
        {
            InventoryGui.instance.Hide();
            mm.SetMapMode(Minimap.MapMode.Small);
            Host.Run(1);
        }
    }
}
