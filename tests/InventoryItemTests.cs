using System.Linq;
using UnityEngine;
using Xunit;
using Kit = GameScene.Kit;

public class InventoryItemTests
{
    static void Tap(KeyCode k) { Input.SetKey(k, true); Host.Run(1); Input.SetKey(k, false); Host.Run(1); }

    static void OpenMenu() { if (!InventoryGui.IsVisible()) Tap(KeyCode.Tab); Host.Run(10); }
    static void CloseMenu() { if (InventoryGui.IsVisible()) Tap(KeyCode.Tab); }

    static Vector3 Centre(Transform t) => Started.Centre(t);

    // The menu's layout runs ten times a second.
    static void Click(Transform t, int button = 0) => Started.Click(Centre(t), button, 8);

    static Transform Find(string name) =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name && t.gameObject.activeInHierarchy)
        ?? throw new Xunit.Sdk.XunitException(name + " is not shown");

    static InventoryGrid Grid => InventoryGui.instance.m_playerGrid;
    static Transform Cell(int x, int y) => Grid.GetElement(x, y, Player.m_localPlayer.GetInventory().GetWidth()).transform;
    /// <summary>An empty backpack cell that a click reaches (no page of the menu lies over it).</summary>
    static (int, int) FreeCell()
    {
        var inv = Player.m_localPlayer.GetInventory();
        for (int y = 1; y < 4; y++)
            for (int x = 0; x < inv.GetWidth(); x++)
                if (inv.GetItemAt(x, y) == null && Started.TakesClick(Cell(x, y))) return (x, y);
        throw new Xunit.Sdk.XunitException("no backpack cell can be clicked");
    }

    static ItemDrop.ItemData Give(ItemDrop item, int stack, int x, int y)
    {
        var inv = Player.m_localPlayer.GetInventory();
        inv.AddItem(Kit.Copy(item, stack), stack, x, y);
        return inv.GetItemAt(x, y);
    }
    static void Clear(params ItemDrop[] kinds)
    {
        var inv = Player.m_localPlayer.GetInventory();
        foreach (var it in inv.GetAllItems().Where(i => kinds.Any(k => k.m_itemData.m_shared.m_name == i.m_shared.m_name)).ToList())
        {
            if (it.m_equipped) Player.m_localPlayer.UnequipItem(it);
            inv.RemoveItem(it);
        }
    }

    static bool Draws(Component who, string prefab) => who.transform.Cast<Transform>().Any(c => c.name == prefab);

    // issue 9: the look chosen for the helmet is what the local player's model draws; "-" draws
    // nothing there; another player is drawn as worn.
    [Fact]
    public void AChosenHelmetLookIsDrawnOnTheLocalPlayerOnly()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var bronze = Kit.Item("HelmetBronze", "$item_helmet_bronze", ItemDrop.ItemData.ItemType.Helmet);
        var troll = Kit.Item("HelmetTrollLeather", "$item_helmet_trollleather", ItemDrop.ItemData.ItemType.Helmet);
        var other = Kit.OtherPlayer("Mate", new Vector3(3, 0, 0));
        var mine = Kit.Copy(bronze);
        var theirs = Kit.Copy(bronze);
        p.GetInventory().AddItem(mine);
        other.GetInventory().AddItem(theirs);
        try
        {
            p.m_customData["VeldeVel_look_0"] = "HelmetTrollLeather";
            p.EquipItem(mine);
            other.EquipItem(theirs);
            Host.Run(2);
            Assert.True(Draws(p, "HelmetTrollLeather"));
            Assert.False(Draws(p, "HelmetBronze"));
            Assert.True(Draws(other, "HelmetBronze"));
            p.m_customData["VeldeVel_look_0"] = "-";
            Host.Run(2);
            Assert.False(Draws(p, "HelmetTrollLeather"));
            Assert.False(Draws(p, "HelmetBronze"));
            Assert.True(Draws(other, "HelmetBronze"));
        }
        finally
        {
            p.m_customData.Remove("VeldeVel_look_0");
            p.UnequipItem(mine);
            p.GetInventory().RemoveItem(mine);
            Object.Destroy(other.gameObject);
            Kit.Remove(bronze, troll);
            Host.Run(2);
        }
    }

    // I13: in the Appearance tab a click on the chest slot opens the picker of known chest pieces;
    // the one clicked is stored as "VeldeVel_look_2" and drawn.
    [Fact]
    public void ALookPickedForTheChestIsStoredAndDrawn()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var chest = Kit.Item("ArmorBronzeChest", "$item_chest_bronze", ItemDrop.ItemData.ItemType.Chest);
        p.AddKnownItem(chest.m_itemData);
        OpenMenu();
        try
        {
            Assert.Contains("APPEARANCE", Find("RH_LookTab1").GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text));
            Click(Find("RH_LookTab1"));
            Click(Find("Look2"));
            var picker = Find("RH_LookPicker");
            Click(picker.Find("Cell1"));
            Assert.Equal("ArmorBronzeChest", p.m_customData["VeldeVel_look_2"]);
            Host.Run(1);
            Assert.True(Draws(p, "ArmorBronzeChest"));
            Click(Find("Look2"), 1);
            Assert.False(p.m_customData.ContainsKey("VeldeVel_look_2"));
            Click(Find("RH_LookTab0"));
        }
        finally
        {
            p.m_customData.Remove("VeldeVel_look_2");
            CloseMenu();
            Kit.Remove(chest);
            Host.Run(2);
        }
    }

    // I9: Shift-click on a stack in the potion belt opens the game's split dialog once the button
    // is let go; its half goes where the next click puts it.
    [Fact]
    public void AShiftClickOnABeltStackSplitsItInHalves()
    {
        Started.Up();
        var mead = Kit.Item("MeadHealthMinor", "$item_mead_hp_minor", ItemDrop.ItemData.ItemType.Consumable, s => s.m_maxStackSize = 10);
        var inv = Player.m_localPlayer.GetInventory();
        try
        {
            var stack = Give(mead, 10, 0, VeldeVel.PotionBelt.Row);
            OpenMenu();
            Input.SetKey(KeyCode.LeftShift, true);
            Click(Find("Potion0"));
            Input.SetKey(KeyCode.LeftShift, false);
            Click(Find("OkButton"));
            var (x, y) = FreeCell();
            Click(Cell(x, y));
            Assert.Equal(5, stack.m_stack);
            Assert.Equal(5, inv.GetItemAt(x, y).m_stack);
        }
        finally { CloseMenu(); Clear(mead); Kit.Remove(mead); Host.Run(1); }
    }

    // I10: holding the left button 0.4 s on an item opens the ring; letting go over Drop puts the
    // stack down in the world.
    [Fact]
    public void HoldingOnAnItemOpensTheRingAndDropDropsIt()
    {
        Started.Up();
        var wood = Kit.Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, s => s.m_maxStackSize = 50);
        var inv = Player.m_localPlayer.GetInventory();
        try
        {
            var stack = Give(wood, 7, 2, 1);
            OpenMenu();
            var at = Centre(Cell(2, 1));
            Input.mousePosition = at;
            Input.SetMouseButton(0, true);
            Host.Run(30);   // half a second
            var ring = Find("RH_ItemRadial");
            Assert.Equal(new[] { "Split", "Drop", "Trash" }, ring.Cast<Transform>().Select(t => t.name).Where(n => n == "Split" || n == "Drop" || n == "Trash"));
            // Drop is the second of three wedges, a third of the way round clockwise from the top.
            float r = VeldeVel.VeldeVelPlugin.ItemRadialSize.Value * 1.35f * 0.68f * ring.lossyScale.x;
            Input.mousePosition = at + new Vector3(Mathf.Sin(120f * Mathf.Deg2Rad), Mathf.Cos(120f * Mathf.Deg2Rad), 0f) * r;
            Host.Run(1);
            Input.SetMouseButton(0, false);
            Host.Run(2);
            Assert.False(inv.ContainsItem(stack));
            var dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.gameObject.activeInHierarchy && d.name == "Wood");
            Assert.Equal(7, dropped.m_itemData.m_stack);
            Object.Destroy(dropped.gameObject);
        }
        finally { Input.SetMouseButton(0, false); CloseMenu(); Clear(wood); Kit.Remove(wood); Host.Run(1); }
    }

    // I11: a crafted sword put in the Recycle bin, clicked twice, gives back a fifth of its
    // recipe, rounded down: 2 of 10 wood, 1 of 8 bronze.
    [Fact]
    public void RecyclingACraftedItemReturnsAFifthOfItsMaterials()
    {
        Started.Up();
        var wood = Kit.Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, s => s.m_maxStackSize = 50);
        var bronze = Kit.Item("Bronze", "$item_bronze", ItemDrop.ItemData.ItemType.Material, s => s.m_maxStackSize = 50);
        var sword = Kit.Item("SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        var recipe = Kit.Recipe(sword, (wood, 10), (bronze, 8));
        var inv = Player.m_localPlayer.GetInventory();
        try
        {
            var blade = Give(sword, 1, 3, 1);
            OpenMenu();
            Click(Cell(3, 1));
            Click(Find("RH_Bin_Recycle"));
            Assert.True(inv.ContainsItem(blade));   // the first click only asks
            Click(Find("RH_Bin_Recycle"));
            Assert.False(inv.ContainsItem(blade));
            Assert.Equal(2, inv.CountItems("$item_wood"));
            Assert.Equal(1, inv.CountItems("$item_bronze"));
        }
        finally { CloseMenu(); Clear(wood, bronze, sword); Kit.Remove(recipe, wood, bronze, sword); Host.Run(1); }
    }

    // I12: with the menu open, a click on the hotbar's first slot uses what is there: the sword
    // in the first cell is equipped.
    [Fact]
    public void AClickOnTheHotbarUsesItsItemWhileTheMenuIsOpen()
    {
        Started.Up();
        var sword = Kit.Item("SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        try
        {
            var blade = Give(sword, 1, 0, 0);
            OpenMenu();
            var bar = Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None).Single();
            Click(bar.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf && t.name.StartsWith("HotkeyElement")).First());
            Assert.True(blade.m_equipped);
        }
        finally { CloseMenu(); Clear(sword); Kit.Remove(sword); Host.Run(1); }
    }

    // I14: at death the layout goes on the grave; taking all from it puts the sword back in its
    // cell (the wood picked up since moves aside) and wears the helmet again.
    [Fact]
    public void TakingAllFromTheGravePutsTheLayoutBackAndRewearsIt()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var inv = p.GetInventory();
        var sword = Kit.Item("SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        var helmet = Kit.Item("HelmetBronze", "$item_helmet_bronze", ItemDrop.ItemData.ItemType.Helmet);
        var wood = Kit.Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, s => s.m_maxStackSize = 50);
        try
        {
            var blade = Give(sword, 1, 0, 0);
            var hat = Kit.Copy(helmet);
            inv.AddItem(hat);
            p.EquipItem(hat);
            p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f } });
            var grave = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single();
            Assert.False(inv.ContainsItem(blade));
            p.SetHealth(p.GetMaxHealth());
            inv.AddItem(Kit.Copy(wood, 20));   // picked up on the way back
            Assert.Equal("$item_wood", inv.GetItemAt(0, 0).m_shared.m_name);
            InventoryGui.instance.Show(grave.GetComponent<Container>());
            Host.Run(3);
            Click(Find("TakeAll"));
            Assert.Equal("$item_sword_bronze", inv.GetItemAt(0, 0).m_shared.m_name);
            Assert.True(inv.GetAllItems().Single(i => i.m_shared.m_name == "$item_helmet_bronze").m_equipped);
            Assert.Equal(20, inv.CountItems("$item_wood"));
        }
        finally
        {
            p.SetHealth(p.GetMaxHealth());
            CloseMenu();
            Clear(sword, helmet, wood);
            foreach (var g in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)) Object.Destroy(g.gameObject);
            Kit.Remove(sword, helmet, wood);
            Host.Run(1);
        }
    }

    static void QuiverPlay()
    {
        var p = Player.m_localPlayer;
        var inv = p.GetInventory();
        var quiver = Kit.Copy(Kit.Item("BetterArchery_Quiver", "$item_quiver", ItemDrop.ItemData.ItemType.Utility));
        inv.AddItem(quiver);
        p.EquipItem(quiver);
        var arrow = Kit.Item("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo);
        inv.AddItem(Kit.Copy(arrow, 20), 20, 1, BetterArchery.BetterArchery.QuiverRowIndex);
        Tap(KeyCode.Tab); Host.Run(10);
        var squares = Enumerable.Range(0, 3).Select(i => Find("Quiver" + i)).ToList();
        Launch.Out["icons"] = string.Join(",", squares.Select(s => s.Find("Icon").GetComponent<UnityEngine.UI.Image>())
            .Select(im => im.enabled && im.sprite != null ? im.sprite.name : "-"));
        Launch.Out["count"] = squares[1].GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.enabled && t.text != "").Select(t => t.text).FirstOrDefault();
    }

    // I8: with Better Archery installed and a quiver worn, the menu shows its quiver row as the
    // mod's three squares, the arrows in the square of their column, with their count.
    [Fact]
    public void TheQuiverRowShowsAsThreeSquaresHoldingTheArrows()
    {
        var got = Launch.Game(Launch.Folder(), new[] { "BetterArchery.BetterArchery" }, QuiverPlay);
        Assert.Equal("-,icon_ArrowWood,-", got["icons"]);
        Assert.Equal("20", got["count"]);
    }
}
