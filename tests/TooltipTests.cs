/*
 * Drives the running game and checks what the plugin shows: item tooltips with comparison columns
 * that stay on screen, a status chip's tip, look-at text for chests and a fermenter, and the
 * armour spelling in a recipe. Each test builds its items, pieces or status effect through
 * GameScene helpers. It moves the pointer with Input.mousePosition and runs frames with Host.Run
 * so the UI catches up. It undoes everything in finally, so later tests in the same game start
 * clean.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VeldeVel;
using Xunit;
using Craft = GameScene.Craft;
using Look = GameScene.Look;
using Type = ItemDrop.ItemData.ItemType;

// The tooltip jobs T1-T3 and the look-at and spelling jobs T4-T6.
public class TooltipTests
{
    static Player P => Player.m_localPlayer;

    // What the look-at text under the crosshair says while the player looks at a piece.
    static string LookAt(string hover)
    {
        // One frame after the hover text is set, the hover name label shows it; the finally blocks
        // pass an empty string to reset it.
        Hud.instance.SetHoverText(hover);
        Host.Run(1);
        return Hud.instance.m_hoverName.text;
    }

    // The box the game shows for what the pointer is over: the item tooltip or the mod's copy of it, found by name on the GUI canvas.
    static GameObject Box(string name) => GameScene.Gui.GetComponentsInChildren<Transform>().Select(t => t.gameObject).SingleOrDefault(g => g.name == name);
    /// <summary>
    /// The tooltip body is the TMP text on the box's child named Text.
    /// </summary>
    static string Body(GameObject box) => box.transform.Find("Text").GetComponent<TMP_Text>().text;
    static Rect OnScreen(GameObject box)
    {
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        // give the minimum and maximum.
        var c = new Vector3[4];
        ((RectTransform)box.transform).GetWorldCorners(c);
        return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
    }

    // An item put in the backpack, the menu opened and the pointer resting on the item's cell.
    static ItemDrop.ItemData HoverInBackpack(ItemDrop prefab)
    {
        var inv = P.GetInventory();
        inv.AddItem(prefab.gameObject, 1);
        // Last takes the newest matching entry, so an earlier copy of the same item is not picked.
        var it = inv.GetAllItems().Last(i => i.m_shared.m_name == prefab.m_itemData.m_shared.m_name);
        InventoryGui.instance.Show(null);
        // These frames let the menu build its grid before the cell is looked up; the frames after
        // the pointer moves let the tooltip appear and place itself.
        Host.Run(3);
        Input.mousePosition = InventoryGui.instance.m_playerGrid.GetElement(it.m_gridPos.x, it.m_gridPos.y, inv.GetWidth()).transform.position;
        Host.Run(4);
        return it;
    }

    /// <summary>
    /// The pointer goes to the origin before hiding, so it is off every cell when the next test
    /// starts.
    /// </summary>
    static void CloseMenu() { Input.mousePosition = Vector3.zero; InventoryGui.instance.Hide(); Host.Run(2); }

    [Fact]
    public void T1_TheItemTooltipGetsItsPlateAndColumnsAndStaysOnScreen()
    {
        Started.Up();
        // A long description makes the box, hung from the pointer, reach past the bottom of the screen.
        var helm = Craft.Item("HelmetIron", "Iron helmet", Type.Helmet, s =>
        {
            s.m_armor = 14f;
            s.m_description = string.Join(" ", Enumerable.Repeat("Forged from iron bars and lined with leather.", 48));
        });
        ItemDrop.ItemData it = null;
        try
        {
            it = HoverInBackpack(helm);
            var box = Box("InventoryTooltip(Clone)");
            Assert.NotNull(box);
            Assert.Same(BackpackExtras.TipSprite(), box.GetComponent<Image>().sprite);
            Assert.Contains("Armor<space=", Body(box));
            Assert.Contains("<align=right><color=orange>14</color></align>", Body(box));
            var r = OnScreen(box);
            // The box is taller than the pointer's height above the bottom edge, so where it hangs
            // it would overflow; the next asserts expect it pushed up to about 8 units from the
            // bottom and kept at least 8 below the top.
            Assert.True(r.height > Input.mousePosition.y, "the box is too short to reach the bottom");
            Assert.InRange(r.yMin, 7.5f, 9f);
            Assert.True(r.yMax <= Screen.height - 8f);
        }
        finally { CloseMenu(); if (it != null) P.GetInventory().RemoveItem(it); Craft.Remove(helm); }
    }

    [Fact]
    public void T2_ABetterSwordShowsItsDamageGreenBesideTheWornOne()
    {
        Started.Up();
        var bronze = Craft.Item("SwordBronze", "Bronze sword", Type.OneHandedWeapon, s => { s.m_damages.m_slash = 35f; s.m_weight = 1.5f; });
        var iron = Craft.Item("SwordIron", "Iron sword", Type.OneHandedWeapon, s => { s.m_damages.m_slash = 55f; s.m_weight = 2.5f; });
        P.GetInventory().AddItem(bronze.gameObject, 1);
        // The bronze sword goes in first and is equipped, so it is the worn item that the iron
        // sword's tooltip compares against.
        var worn = P.GetInventory().GetAllItems().Last(i => i.m_shared.m_name == "Bronze sword");
        ItemDrop.ItemData it = null;
        try
        {
            P.EquipItem(worn);
            it = HoverInBackpack(iron);
            var body = Body(Box("InventoryTooltip(Clone)"));
            var lines = body.Split('\n');
            // After the Slash label line comes the hovered value with a right margin, then the
            // worn value: 55 beats 35, so 55 takes #7EC95C and 35 takes #D9D2C4.
            int slash = System.Array.FindIndex(lines, l => l.Contains("Slash<space="));
            Assert.True(slash >= 0);
            Assert.Matches("^<align=right><margin-right=\\d+px><color=#7EC95C>55</color>", lines[slash + 1]);
            Assert.StartsWith("<align=right><color=#D9D2C4>35</color>", lines[slash + 2]);
            // More weight is worse: red.
            Assert.Contains("<color=#E0503C>2.5</color>", body);
            // The worn item's column is headed with its name.
            Assert.Contains("<align=right><color=#9A948A>Bronze sword</color></align>", body);
        }
        finally
        {
            CloseMenu();
            P.UnequipItem(worn);
            P.GetInventory().RemoveItem(worn);
            if (it != null) P.GetInventory().RemoveItem(it);
            Craft.Remove(bronze, iron);
        }
    }

    [Fact]
    public void T3_HoveringAStatusChipWhileTheMenuIsOpenShowsItsTip()
    {
        Started.Up();
        var rested = ScriptableObject.CreateInstance<StatusEffect>();
        rested.name = "Rested";
        rested.m_name = "Rested";
        rested.m_tooltip = "Health regeneration up.";
        rested.m_ttl = 120f;
        rested.m_icon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
        // With a ttl of 120 and 75 already spent, 45 seconds remain, which the tip should show as
        // 0:45.
        P.GetSEMan().AddStatusEffect(rested).m_time = 75f;
        try
        {
            InventoryGui.instance.Show(null);
            Host.Run(3);
            // The first controller's root is searched, inactive children included, and exactly one
            // active Chip is expected: the one for Rested.
            var chip = Object.FindObjectsByType<MiberiaController>(FindObjectsSortMode.None)[0].Root
                .GetComponentsInChildren<Transform>(true).Single(t => t.name == "Chip" && t.gameObject.activeSelf);
            Input.mousePosition = chip.position;
            Host.Run(3);
            var box = Box("RH_StatTooltip");
            Assert.True(box != null && box.activeSelf);
            Assert.Equal("Rested", box.transform.Find("Topic").GetComponent<TMP_Text>().text);
            Assert.Contains("Health regeneration up.", Body(box));
            Assert.Contains("Time left<space=", Body(box));
            Assert.Contains("<align=right><color=orange>0:45</color></align>", Body(box));
            // The pointer leaves the chip: the tip goes.
            Input.mousePosition = new Vector3(5f, 5f, 0f);
            Host.Run(3);
            Assert.False(box.activeSelf);
        }
        finally { CloseMenu(); P.GetSEMan().RemoveStatusEffect(rested.NameHash()); Host.Run(1); }
    }

    [Fact]
    public void T4_TheKeyLineOfTheLookAtTextIsSmallerAndColoured()
    {
        Started.Up();
        var chest = Look.Chest(8, 4);
        try
        {
            // The key line's colour comes from the CircleKeyColor setting, written as RGB hex
            // without alpha to match the tag.
            string hex = ColorUtility.ToHtmlStringRGB(VeldeVelPlugin.CircleKeyColor.Value);
            var lines = LookAt(chest.GetHoverText()).Split('\n');
            // The interaction hint must be the last line, four sizes smaller and in that colour,
            // while the chest's name stays first.
            Assert.Equal("<size=-4><color=#" + hex + ">[<b>E</b>] Open</color></size>", lines.Last());
            Assert.StartsWith("Chest", lines[0]);
        }
        finally { LookAt(""); Object.Destroy(chest.gameObject); }
    }

    [Fact]
    public void T5_AFermenterSaysHowLongIsLeftAndAChestHowFullItIs()
    {
        Started.Up();
        var honey = Craft.Item("MeadBaseHoney", "Honey mead base", Type.Consumable);
        var fermenter = Look.Fermenter(honey, 2400f);
        var chest = Look.Chest(8, 4);
        try
        {
            fermenter.AddItem("MeadBaseHoney");
            // A tick of 1210 against a 2400 duration is just over half, so the first line should
            // read 50%, with the mead base's name after it.
            Frames.Tick(1210f);
            var text = LookAt(fermenter.GetHoverText());
            Assert.Matches("^<color=#C9C1B4>Fermenting: .+ left \\(50%\\)</color>\n.*Honey mead base", text);
            // An 8 by 4 chest has 32 slots; the twelve added items are expected to fill 12, shown
            // on the second look-at line.
            for (int i = 0; i < 12; i++) chest.GetInventory().AddItem(honey.m_itemData.Clone());
            Assert.Contains("12/32 slots taken", LookAt(chest.GetHoverText()).Split('\n')[1]);
        }
        finally { LookAt(""); Object.Destroy(fermenter.gameObject); Object.Destroy(chest.gameObject); Craft.Remove(honey); }
    }

    [Fact]
    public void T6_ArmourReadsArmor()
    {
        Started.Up();
        var bench = Craft.Station("Workbench", 1);
        var helm = Craft.Item("HelmetLeather", "Leather helmet", Type.Helmet, s => s.m_armor = 2f);
        var r = Craft.Recipe(helm, bench, 1);
        try
        {
            // Using the workbench opens the crafting menu with the recipe made above; its
            // description must spell Armor and contain no "rmour" anywhere.
            bench.Interact(P, false, false);
            Host.Run(2);
            var desc = InventoryGui.instance.m_recipeDecription.text;
            Assert.Contains(">Armor<", desc);
            Assert.DoesNotContain("rmour", desc);
        }
        finally { InventoryGui.instance.Hide(); P.SetCraftingStation(null); Host.Run(2); Craft.Remove(r, helm, bench); }
    }
}
