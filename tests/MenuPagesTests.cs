/*
 * Opens the inventory menu on the shared game, clicks its tabs at their world centres, and checks
 * what each page shows and where the crafting panel, skills frame and compendium frame end up.
 * Open shows the menu and steps 60 times; Close clicks the crafting tab before hiding, so the next
 * test starts from crafting and any docked frame goes home. World gives an element's world rect,
 * which is compared rounded to whole units, and Texts gives the visible TMP strings in hierarchy
 * order. Tests that change settings, profile stats, skill levels, trophies or achievements set
 * them back at their end, and only the compendium test does so in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using VeldeVel;
using Xunit;

// The menu's pages (I15-I20): the tab row, the party, stats, skills and trophy pages and the PvP button.
public class MenuPagesTests
{
    /// <summary>
    /// Looked up under the player panel on every use, so it reflects the current hierarchy.
    /// </summary>
    static Transform Tabs => InventoryGui.instance.m_player.Find("Tabs");

    static void Open() { Started.Up(); InventoryGui.instance.Show(null); Host.Run(60); }

    static void Close()
    {
        // Picking crafting before Hide is also what moves a docked compendium frame back to its
        // own window, as the compendium test checks after Close.
        Click(Tabs.Find("RH_CraftTab"));
        InventoryGui.instance.Hide();
        Host.Run(5);
    }

    // The menu is laid out at 10 Hz.
    static void Click(Transform t) => Started.Click(Started.Centre(t), 0, 10);

    static Rect World(Transform t)
    {
        var c = new Vector3[4];
        ((RectTransform)t).GetWorldCorners(c);
        // Corners 0 and 2 are bottom-left and top-right, so the Rect spans the element's world
        // bounds.
        return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
    }

    static List<string> Texts(Transform t) =>
        t.GetComponentsInChildren<TMP_Text>().Where(x => x.gameObject.activeInHierarchy).Select(x => x.text).ToList();

    static Transform Named(string name) =>
        InventoryGui.instance.GetComponentsInChildren<Transform>(true).Single(t => t.name == name);

    [Fact]
    public void TheMenuOpensOnThePartyPageAndItsCraftingTabBringsBackCraftingAfterTheDockedSkillsPage()
    {
        Open();
        var gui = InventoryGui.instance;
        Assert.Equal("Menu", gui.m_playerName.text);
        var craftTab = Tabs.Find("RH_CraftTab");
        Assert.Contains("Crafting", Texts(craftTab));
        Assert.Contains("Party", Texts(Tabs.Find("RH_PartyTab")));
        Assert.True(Named("RH_Party").gameObject.activeInHierarchy);
        var crafting = gui.m_crafting.GetComponent<CanvasGroup>();
        // The crafting panel is hidden through its CanvasGroup alpha, not by deactivating it, so
        // alpha 0 means hidden while the party page shows.
        Assert.Equal(0f, crafting.alpha);

        Click(Tabs.Find("Skills"));
        Assert.True(gui.m_skillsDialog.activeInHierarchy);
        Assert.False(Named("RH_Party").gameObject.activeInHierarchy);
        // The docked skills frame must cover the crafting panel's world rect once both are rounded
        // to whole units.
        Assert.Equal(World(gui.m_crafting).ToString("0"), World(gui.m_skillsDialog.transform.Find("Skills_frame")).ToString("0"));
        Assert.Equal(0f, crafting.alpha);

        Click(craftTab);
        Assert.False(gui.m_skillsDialog.activeInHierarchy);
        Assert.Equal(1f, crafting.alpha);
        // Alpha 1 together with blocksRaycasts means the panel is both visible and clickable
        // again.
        Assert.True(crafting.blocksRaycasts);
        Close();
    }

    // I15: with CompendiumInPanel on, the compendium's frame moves into the crafting panel's place
    // while it is open, and goes back into its own window when the crafting tab is picked.
    [Fact]
    public void TheCompendiumDocksInTheCraftingPanelAndGoesHomeAfter()
    {
        Started.Up();
        // Set after Started.Up and before Open and the tab click; finally switches it off even
        // when an assertion fails.
        VeldeVelPlugin.CompendiumInPanel.Value = true;
        try
        {
            Open();
            var gui = InventoryGui.instance;
            var frame = Named("Texts_frame");
            Click(Tabs.Find("Texts"));
            Assert.True(frame.gameObject.activeInHierarchy);
            Assert.Equal(gui.m_crafting.parent, frame.parent);
            Assert.Equal(World(gui.m_crafting).ToString("0"), World(frame).ToString("0"));
            Assert.Equal(0f, gui.m_crafting.GetComponent<CanvasGroup>().alpha);
            Close();
            // After Close the frame is back under the texts dialog, and the dialog itself stays
            // inactive.
            Assert.Equal(gui.m_textsDialog.transform, frame.parent);
            Assert.False(gui.m_textsDialog.activeSelf);
        }
        finally { VeldeVelPlugin.CompendiumInPanel.Value = false; }
    }

    [Fact]
    public void AMatesVitalsArriveOverTheRpcAndDuiPartyAddsExamplePlayers()
    {
        Open();
        // The payload is tab-separated; the name comes first and the next four numbers must show
        // as "80/120" and "40/90".
        ZRoutedRpc.instance.HandleRoutedRPC(7L, "VeldeVel_Party", "Astrid\t80\t120\t40\t90\t0\t0\t33\tG:;0\tH:;");
        Host.Run(10);
        var party = Named("RH_Party");
        var texts = Texts(party);
        Assert.Contains("Astrid", texts);
        Assert.Contains("80/120", texts);
        Assert.Contains("40/90", texts);

        // Example players sort in by name among the real ones: the first of the three fit under Astrid.
        Chat.instance.TryRunCommand("dui_party 3");
        Host.Run(10);
        // The chat reply must give the count added; dui_party 0 then removes every example row but
        // leaves the RPC's Astrid.
        Assert.Equal("3 example players added (dui_party 0 removes them).", Chat.instance.GetBuffer().Last());
        Assert.Contains("Bjorn (example)", Texts(party));
        Assert.Contains("Freya (example)", Texts(party));
        Chat.instance.TryRunCommand("dui_party 0");
        Host.Run(10);
        Assert.DoesNotContain(Texts(party), s => s.EndsWith("(example)"));
        Assert.Contains("Astrid", Texts(party));
        Close();
    }

    [Fact]
    public void TheStatsPageListsTheProfilesNumbers()
    {
        Started.Up();
        var stats = Game.instance.GetPlayerProfile().m_playerStats;
        stats[PlayerStatType.EnemyKills] = 1234;
        // 2500 is expected to show as "2.5 km" with one decimal, and the 1234 kills are formatted
        // with N0, for example "1,234" in an English culture.
        stats[PlayerStatType.DistanceTraveled] = 2500;
        Open();
        Click(Tabs.Find("RH_StatsTab"));
        Host.Run(70);
        var texts = Texts(Named("RH_StatsPage"));
        int kills = texts.IndexOf("Kills");
        Assert.True(kills >= 0);
        Assert.Equal(1234.ToString("N0"), texts[kills + 1]);
        Assert.Equal(2.5f.ToString("0.0") + " km", texts[texts.IndexOf("Distance") + 1]);
        stats[PlayerStatType.EnemyKills] = 0;
        stats[PlayerStatType.DistanceTraveled] = 0;
        Close();
    }

    [Fact]
    public void TheSkillRowsAreSortedGivenTheirLevelFigureAndLightUpUnderThePointer()
    {
        Started.Up();
        var skills = Player.m_localPlayer.GetSkills();
        skills.GetSkill(Skills.SkillType.Swords).m_level = 25;
        skills.GetSkill(Skills.SkillType.Axes).m_level = 7;
        Open();
        Click(Tabs.Find("Skills"));
        // Only active rows count, ordered top first by descending anchored y.
        var rows = InventoryGui.instance.m_skillsDialog.GetComponent<SkillsDialog>().m_listRoot.Cast<Transform>().Where(t => t.gameObject.activeSelf)
            .OrderByDescending(t => ((RectTransform)t).anchoredPosition.y).ToList();
        Assert.Equal(new[] { "$skill_axes", "$skill_swords" }, rows.Select(r => r.Find("name").GetComponent<TMP_Text>().text));
        // The level figure is a DigitText, so it is read from its _text field through Traverse;
        // Axes shows "7" and Swords "25".
        Assert.Equal("7", Traverse.Create(rows[0].Find("RH_Level").GetComponent<DigitText>()).Field("_text").GetValue<string>());
        Assert.Equal("25", Traverse.Create(rows[1].Find("RH_Level").GetComponent<DigitText>()).Field("_text").GetValue<string>());
        Assert.NotNull(rows[0].Find("RH_Divider"));

        var hover = rows[1].Find("RH_RowHover").GetComponent<UnityEngine.UI.Image>();
        // With the pointer on the second row's world centre, two steps must light that row's hover
        // image in RowHoverColor and leave the first row unlit.
        Input.mousePosition = World(rows[1]).center;
        Host.Run(2);
        Assert.True(hover.enabled);
        Assert.Equal(VeldeVelPlugin.RowHoverColor.Value, hover.color);
        Assert.False(rows[0].Find("RH_RowHover").GetComponent<UnityEngine.UI.Image>().enabled);
        skills.GetSkill(Skills.SkillType.Swords).m_level = 0;
        skills.GetSkill(Skills.SkillType.Axes).m_level = 0;
        Close();
    }

    [Fact]
    public void TrophiesAndAchievementsLayOutInGridColumnsColumns()
    {
        Started.Up();
        // Seven cells each: GridColumns must be below 7 so that cells[cols] exists; with 4
        // columns, cells 0 to 3 share a y and cell 4 starts a lower row at cell 0's x.
        var items = Enumerable.Range(0, 7).Select(i => GameScene.Craft.Item("TrophyTest" + i, "$trophy_test" + i, ItemDrop.ItemData.ItemType.Trophy)).ToList();
        foreach (var it in items) Player.m_localPlayer.AddTrophy(it.m_itemData);
        var earned = Player.m_localPlayer.m_achievements;
        earned.AddRange(Enumerable.Range(0, 7).Select(i => new Player.Achievement { m_name = "Feat " + i, m_description = "Did " + i }));
        Open();
        int cols = VeldeVelPlugin.GridColumns.Value;
        foreach (var (tab, root) in new[] { ("Trophies", InventoryGui.instance.m_trophieListRoot), ("Achievements", InventoryGui.instance.m_achievementsListRoot) })
        {
            Click(Tabs.Find(tab));
            var cells = root.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(World).ToList();
            Assert.Equal(7, cells.Count);
            Assert.All(cells.Take(cols), c => Assert.Equal(cells[0].y, c.y, 1));
            Assert.True(cells[cols].y < cells[0].y - 1f);
            Assert.Equal(cells[0].x, cells[cols].x, 1);
            Assert.True(cells[1].x > cells[0].x + 1f);
        }
        Close();
        earned.Clear();
        // Clears every achievement, not only the seven added, and removes the test items after
        // Close.
        GameScene.Craft.Remove(items.ToArray());
    }

    [Fact]
    public void TheRoundPvpButtonSwitchesPvp()
    {
        Started.Up();
        VeldeVelPlugin.PvpOnSheet.Value = true;
        Open();
        var p = Player.m_localPlayer;
        Assert.False(p.IsPVPEnabled());
        // With PvpOnSheet on, the game's PVP tab object must be inactive and the round button must
        // toggle the local player's PvP on each click.
        Assert.False(Tabs.Find("PVP").gameObject.activeSelf);
        var button = Named("RH_PvpButton");
        Click(button);
        Assert.True(p.IsPVPEnabled());
        Click(button);
        Assert.False(p.IsPVPEnabled());
        Close();
        VeldeVelPlugin.PvpOnSheet.Value = false;
    }
}
