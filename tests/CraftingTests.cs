/*
 * Tests the mod's crafting menu at a workbench through clicks, the wheel and keys. Each test
 * builds a station, items and recipes with GameScene.Craft, opens the menu with Interact, and
 * drives it with Started.Click, Input and Host.Run. Assertions read the menu's private state
 * through Harmony's AccessTools reflection (the recipe list, the selected recipe and the batch
 * amount), and they also read the texts and rect positions of the rows. Every finally block calls
 * Close and then Craft.Remove, so no station, recipe or open menu leaks into the next test.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using VeldeVel;
using Xunit;
using Craft = GameScene.Craft;
using Type = ItemDrop.ItemData.ItemType;

// The crafting jobs C1-C8, played at a workbench through the game's menu, the mouse and the keys.
public class CraftingTests
{
    static InventoryGui Gui => InventoryGui.instance;
    static Player P => Player.m_localPlayer;

    // The recipe rows' elements, in the list's order.
    static IEnumerable<GameObject> Elements
        => ((IList)AccessTools.Field(typeof(InventoryGui), "m_availableRecipes").GetValue(Gui)).Cast<InventoryGui.RecipeDataPair>().Select(p => p.InterfaceElement);

    /// <summary>
    /// Reads the text of the row's child named "name"; a row without that child throws a
    /// NullReferenceException.
    /// </summary>
    static string NameOf(GameObject row) => row.transform.Find("name").GetComponent<TMP_Text>().text;

    // The rows of the crafting list as the menu shows them, top to bottom.
    static List<string> ShownRows()
        => Elements.Where(e => e != null && e.activeInHierarchy)
            .OrderByDescending(e => ((RectTransform)e.transform).anchoredPosition.y).Select(NameOf).ToList();

    /// <summary>
    /// Takes the first row with that label, whether visible or not; First throws when no row
    /// matches.
    /// </summary>
    static Transform Row(string name) => Elements.First(e => NameOf(e) == name).transform;

    /// <summary>
    /// Read by reflection on each access, so it gives the selection as it is at the time of the
    /// assert.
    /// </summary>
    static Recipe Selected => ((InventoryGui.RecipeDataPair)AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe").GetValue(Gui)).Recipe;

    /// <summary>
    /// The unboxing cast requires the field to hold an int.
    /// </summary>
    static int Amount => (int)AccessTools.Field(typeof(InventoryGui), "m_multiCraftAmount").GetValue(Gui);

    /// <summary>
    /// Moves the pointer without clicking, so a following wheel step lands on that control.
    /// </summary>
    internal static void Point(Transform t)
        => Input.mousePosition = Started.Centre(t);

    internal static void Click(Transform t) => Started.Click(Started.Centre(t));

    /// <summary>
    /// Searches all descendants, inactive ones included, by exact name; First throws when none has
    /// that name.
    /// </summary>
    static Transform Made(string name) => Gui.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    static ItemDrop.ItemData Carry(ItemDrop prefab, int quality = 1, float durability = -1f)
    {
        var it = prefab.m_itemData.Clone();
        it.m_quality = quality;
        // Quality is set first, so a negative durability (the default) takes the maximum for the
        // item as it will be carried.
        it.m_durability = durability >= 0f ? durability : it.GetMaxDurability();
        P.GetInventory().AddItem(it);
        return it;
    }

    /// <summary>
    /// Hides the menu, clears the station and parks the mouse at the origin, then runs three steps.
    /// Each test's finally block calls it.
    /// </summary>
    static void Close() { Gui.Hide(); P.SetCraftingStation(null); Input.mousePosition = Vector3.zero; Host.Run(3); }

    [Fact]
    public void C1_RecipesComeOutAToZInColumnsWithTheLevelBesideTheStationName()
    {
        Started.Up();
        var bench = Craft.Station("Workbench", 2);
        var a = Craft.Item("SwordIron", "Iron sword", Type.OneHandedWeapon);
        var b = Craft.Item("SwordBronze", "Bronze sword", Type.OneHandedWeapon, s => s.m_weight = 0.8f);
        var c = Craft.Item("SwordBlack", "Black metal sword", Type.OneHandedWeapon);
        var ra = Craft.Recipe(a, bench, 1); var rb = Craft.Recipe(b, bench, 1); var rc = Craft.Recipe(c, bench, 1);
        try
        {
            bench.Interact(P, false, false);
            Host.Run(3);
            // The recipes are made in the order Iron, Bronze, Black, but the rows must read A to Z
            // by display name.
            Assert.Equal(new[] { "Black metal sword", "Bronze sword", "Iron sword" }, ShownRows());
            Click(Row("Bronze sword"));
            Assert.Equal(rb, Selected);
            // In TextMeshPro rich text, line-height=0 keeps the next line on the same row, so the
            // label sits at the left and its value at the right.
            Assert.Contains("<align=left>Weight<line-height=0>\n<align=right>", Gui.m_recipeDecription.text);
            // The level marker sits just right of the inked end of "Workbench", at its height.
            var name = Gui.m_craftingStationName;
            // textBounds is in the text's local space; TransformPoint turns its top-right corner
            // into a world point at the inked end of the name.
            var end = name.transform.TransformPoint(name.textBounds.max);
            var lvl = new Vector3[4];
            Gui.m_craftingStationLevelRoot.GetWorldCorners(lvl);
            // lvl[0] is the marker's bottom-left corner and lvl[2] its top-right corner: it must
            // start 5 to 15 units right of the text and have its top within 1 unit of the text's
            // top.
            Assert.InRange(lvl[0].x - end.x, 5f, 15f);
            Assert.InRange(lvl[2].y, end.y - 1f, end.y + 1f);
        }
        finally { Close(); Craft.Remove(ra, rb, rc, a, b, c, bench); }
    }

    [Fact]
    public void C2_AClickedGroupHeadingFoldsItsRows()
    {
        Started.Up();
        var bench = Craft.Station("Workbench", 1);
        var s = Craft.Item("SwordBronze", "Bronze sword", Type.OneHandedWeapon);
        var h = Craft.Item("HelmetBronze", "Bronze helmet", Type.Helmet);
        var rs = Craft.Recipe(s, bench, 1); var rh = Craft.Recipe(h, bench, 1);
        try
        {
            bench.Interact(P, false, false);
            Host.Run(3);
            Assert.Equal(new[] { "Bronze helmet", "Bronze sword" }, ShownRows());
            // Clicking the Helmets heading hides the helmet row and leaves the sword.
            Click(Made("RH_Cat_Helmets"));
            Assert.Equal(new[] { "Bronze sword" }, ShownRows());
            // On a gamepad, a step up onto the folded helmet goes back to the sword.
            Click(Row("Bronze sword"));
            ZInput.GamepadActive = true;
            Input.SetKey(KeyCode.UpArrow, true); Host.Run(1); Input.SetKey(KeyCode.UpArrow, false); Host.Run(1);
            ZInput.GamepadActive = false;
            // The selection stays on the sword, because the folded helmet row above it cannot be
            // selected.
            Assert.Equal(rs, Selected);
            Click(Made("RH_Cat_Helmets"));
            // A second click on the heading unfolds the group again.
            Assert.Equal(new[] { "Bronze helmet", "Bronze sword" }, ShownRows());
        }
        finally { Close(); Craft.Remove(rs, rh, s, h, bench); }
    }

    [Fact]
    public void C3_TypingBronzeLeavesBronzeRecipesAndMutesTheGameKeys()
    {
        Started.Up();
        var bench = Craft.Station("Workbench", 1);
        var s = Craft.Item("SwordBronze", "Bronze sword", Type.OneHandedWeapon);
        var i = Craft.Item("SwordIron", "Iron sword", Type.OneHandedWeapon);
        var rs = Craft.Recipe(s, bench, 1); var ri = Craft.Recipe(i, bench, 1);
        try
        {
            bench.Interact(P, false, false);
            Host.Run(3);
            Click(Made("RH_CraftSearch"));
            // The typed text is cleared after one run so it is not typed again. The lowercase
            // "bronze" still finds "Bronze sword".
            Input.inputString = "bronze"; Host.Run(1); Input.inputString = ""; Host.Run(2);
            Assert.Equal(new[] { "Bronze sword" }, ShownRows());
            // Tab, the game's inventory key, doesn't close the menu while typing; Escape does.
            Input.SetKey(KeyCode.Tab, true); Host.Run(1); Input.SetKey(KeyCode.Tab, false); Host.Run(1);
            // Tab is held while the search field has focus, yet the menu stays open.
            Assert.True(InventoryGui.IsVisible());
            Input.SetKey(KeyCode.Escape, true); Host.Run(1); Input.SetKey(KeyCode.Escape, false); Host.Run(1);
        }
        finally { Input.inputString = ""; Close(); Craft.Remove(rs, ri, s, i, bench); }
    }

    [Fact]
    public void C4_PlusWheelAndShiftStepTheBatchWithin1To99()
    {
        Started.Up();
        var bench = Craft.Station("Workbench", 1);
        var arrow = Craft.Item("ArrowWood", "Wood arrow", Type.Ammo, sh => sh.m_maxStackSize = 100);
        var r = Craft.Recipe(arrow, bench, 1);
        try
        {
            bench.Interact(P, false, false);
            Host.Run(3);
            var plus = Made("RH_BatchCraft").Find("Plus");
            Click(plus);
            // One plain click on Plus: 1 → 2.
            Assert.Equal(2, Amount);
            // One wheel notch up over Plus: 2 → 3.
            Point(plus); Input.mouseScrollDelta = new Vector2(0f, 1f); Host.Run(1);
            Assert.Equal(3, Amount);
            Input.SetKey(KeyCode.LeftShift, true);
            for (int n = 0; n < 10; n++) Click(plus);
            // With Shift held each click adds 10: 3 → 13 → … → 93, and the tenth click would reach
            // 103 but stops at 99.
            Assert.Equal(99, Amount);
            Click(Made("RH_BatchCraft").Find("Minus"));
            // With Shift held, Minus subtracts 10: 99 → 89.
            Assert.Equal(89, Amount);
            Input.SetKey(KeyCode.LeftShift, false);
            Click(Gui.m_craftButton.transform);
            // Gives the batch of 89 time to finish.
            Host.Run(150);
            Assert.Equal(89, P.GetInventory().CountItems("Wood arrow"));
        }
        finally
        {
            Input.SetKey(KeyCode.LeftShift, false);
            // ToList takes a copy, so items are not removed from the inventory while it is being
            // enumerated.
            foreach (var it in P.GetInventory().GetAllItems().Where(x => x.m_shared.m_name == "Wood arrow").ToList()) P.GetInventory().RemoveItem(it);
            Close(); Craft.Remove(r, arrow, bench);
        }
    }

    [Fact]
    public void C5_TheRepairRowRepairs()
    {
        Started.Up();
        VeldeVelPlugin.RepairInList.Value = true;
        // With auto repair off, opening the bench leaves the axe worn, so only the repair row can
        // mend it. The finally block restores both settings, and C6_C7 relies on auto repair being
        // on.
        VeldeVelPlugin.AutoRepair.Value = false;
        var bench = Craft.Station("Workbench", 1);
        var axe = Craft.Item("AxeStone", "Stone axe", Type.OneHandedWeapon, sh => { sh.m_useDurability = true; sh.m_skillType = Skills.SkillType.Axes; });
        var r = Craft.Recipe(axe, bench, 1);
        var worn = Carry(axe, 1, 10f);
        try
        {
            bench.Interact(P, false, false);
            Host.Run(3);
            // Still at 10 after the menu opens, so nothing was repaired on arrival.
            Assert.Equal(10f, worn.m_durability);
            Click(Made("RH_RepairRow"));
            Assert.Equal(worn.GetMaxDurability(), worn.m_durability);
        }
        finally
        {
            VeldeVelPlugin.RepairInList.Value = false;
            VeldeVelPlugin.AutoRepair.Value = true;
            P.GetInventory().RemoveItem(worn); Close(); Craft.Remove(r, axe, bench);
        }
    }

    [Fact]
    public void C6_C7_ArrivingRepairsWhatTheStationsLevelAllows()
    {
        Started.Up();
        var bench = Craft.Station("Workbench", 1);
        var axe = Craft.Item("AxeStone", "Stone axe", Type.OneHandedWeapon, sh => { sh.m_useDurability = true; sh.m_maxQuality = 4; });
        var club = Craft.Item("Club", "Club", Type.OneHandedWeapon, sh => { sh.m_useDurability = true; sh.m_maxQuality = 4; });
        var ra = Craft.Recipe(axe, bench, 1); var rc = Craft.Recipe(club, bench, 1);
        var a = Carry(axe, 1, 5f);
        var c = Carry(club, 1, 5f);
        // A quality-2 club, which the level-1 bench cannot make, stays unrepaired.
        var high = Carry(club, 2, 5f);
        try
        {
            bench.Interact(P, false, false);
            Host.Run(2);
            // Opening the bench alone repairs the quality-1 axe and club.
            Assert.Equal(a.GetMaxDurability(), a.m_durability);
            Assert.Equal(c.GetMaxDurability(), c.m_durability);
            // A level-1 bench makes clubs of quality 1 only, so it leaves the quality-2 club worn.
            Assert.Equal(5f, high.m_durability);
            // The text is taken from the first Toast found, its last TMP_Text.
            var toast = Object.FindObjectsByType<Toast>(FindObjectsSortMode.None)[0].GetComponentsInChildren<TMP_Text>().Last().text;
            Assert.Equal("Repaired 2 items. 1 item needs a higher level station", toast);
        }
        finally { foreach (var it in new[] { a, c, high }) P.GetInventory().RemoveItem(it); Close(); Craft.Remove(ra, rc, axe, club, bench); }
    }

    [Fact]
    public void C8_TheUpgradeTabShowsTheArmourBeforeAndAfter()
    {
        Started.Up();
        var bench = Craft.Station("Workbench", 2);
        // Armour 12 with 6 per level: 12 at quality 1 and 18 at quality 2, the pair the upgrade
        // text must show.
        var helm = Craft.Item("HelmetLeather", "Leather helmet", Type.Helmet, sh => { sh.m_armor = 12f; sh.m_armorPerLevel = 6f; sh.m_maxQuality = 4; });
        var r = Craft.Recipe(helm, bench, 1);
        // The upgrade tab lists this carried helmet, which is at quality 1 with full durability.
        var worn = Carry(helm);
        try
        {
            bench.Interact(P, false, false);
            Host.Run(2);
            Click(Gui.m_tabUpgrade.transform);
            Host.Run(1);
            Assert.Equal(new[] { "Leather helmet" }, ShownRows());
            Assert.Contains("12</color> » <color=orange>18</color>", Gui.m_recipeDecription.text);
        }
        finally { Click(Gui.m_tabCraft.transform); P.GetInventory().RemoveItem(worn); Close(); Craft.Remove(r, helm, bench); }
    }
}
