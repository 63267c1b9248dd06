/*
 * Checks three kinds of map pins: the extra pin kinds in the large map's pin list, pins that
 * follow tagged portals, and sailboat pins left where a ship was last seen. Each test drives
 * Minimap.instance, clicks through CraftingTests.Click or Input, and advances frames with
 * Host.Run.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class MapPinsTests
{
    [Fact]
    public void EachExtraKindChosenInThePinListIsPlacedWithThePictureItsButtonShows()
    {
        Started.Up();
        var mm = Minimap.instance;
        mm.SetMapMode(Minimap.MapMode.Large);
        Host.Run(2);
        // The extra pin buttons sit beside the game's own icon buttons, so the list is the parent
        // of the button that holds the third icon.
        var list = mm.m_selectedIcon3.GetComponentInParent<UnityEngine.UI.Button>(true).transform.parent;
        var kinds = new[] { "oilwell", "water", "pickaxe", "cave" };
        for (int i = 0; i < kinds.Length; i++)
        {
            var button = list.Find("RH_Pin_" + kinds[i]);
            CraftingTests.Click(button);
            // The map image is clicked twice to place a pin of the chosen kind. The pin is removed
            // at once so that each pass finds its own pin last.
            CraftingTests.Click(mm.m_mapImageLarge.transform);
            CraftingTests.Click(mm.m_mapImageLarge.transform);
            var pin = mm.GetPins().Last();
            mm.RemovePin(pin);
            // Pin types count up from 100 in list order: oilwell is 100 and cave is 103.
            Assert.Equal(100 + i, (int)pin.m_type);
            Assert.Equal(button.Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite, pin.m_icon);
        }
        mm.SetMapMode(Minimap.MapMode.Small);
        Host.Run(1);
    }

    [Fact]
    public void APortalGetsAPinWithItsTagThatARightClickLeavesAndThatGoesWithIt()
    {
        Started.Up();
        var mm = Minimap.instance;
        var portal = GameScene.Portal(new Vector3(30, 0, 20), "home");
        Host.Run(70); // portals are looked for once a second
        var pin = mm.GetPins().Single(p => p.m_name == "home");
        Assert.Equal(Minimap.PinType.Icon4, pin.m_type);
        Assert.Equal(portal.transform.position, pin.m_pos);
        var mine = mm.AddPin(pin.m_pos, Minimap.PinType.Icon0, "mine", true, false);
        mm.SetMapMode(Minimap.MapMode.Large);
        Host.Run(1);
        Input.mousePosition = pin.m_uiElement.position;
        // A right-click on the spot removes the player's own pin there and leaves the portal's
        // pin.
        Input.SetMouseButton(1, true); Host.Run(1); Input.SetMouseButton(1, false); Host.Run(1);
        mm.SetMapMode(Minimap.MapMode.Small);
        Assert.DoesNotContain(mine, mm.GetPins());
        Assert.Contains(pin, mm.GetPins());
        Object.Destroy(portal.gameObject);
        Host.Run(1);
        Assert.DoesNotContain(pin, mm.GetPins());
    }

    [Fact]
    public void ASeenShipGetsASailboatThatStaysWhereItWasLastSeen()
    {
        Started.Up();
        var mm = Minimap.instance;
        var ship = GameScene.Boat(new Vector3(20, 0, -30));
        Host.Run(1);
        var pin = mm.GetPins().Single(p => p.m_pos == ship.transform.position);
        Assert.Equal("sailboat", pin.m_icon.name);
        // After the ship has moved and been destroyed, its pin stays, moved to the last place the
        // ship was seen.
        ship.transform.position = new Vector3(300, 0, 40);
        Host.Run(1);
        Object.Destroy(ship.gameObject);
        Host.Run(2);
        Assert.Contains(pin, mm.GetPins());
        Assert.Equal(new Vector3(300, 0, 40), pin.m_pos);
    }
}
