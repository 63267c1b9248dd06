/*
 * Exercises the inventory menu the way a player uses it. Each test calls Ready, makes throwaway
 * item definitions with GameScene.Craft.Item and adds them through Give, then opens InventoryGui.
 * Clicks go through Started.Click at positions taken from Cell or Shown, with Host.Run advancing
 * frames between steps so the menu can react. Assertions read grid positions, equipped flags,
 * status effects and the text the menu shows, such as toasts and character-sheet lines. Most tests
 * end by hiding the menu and removing the items and definitions they made, so the shared player
 * starts the next test clean.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// Inventory jobs I1-I7: the menu opened as a player opens it, items placed through the game's
// inventory, clicks through the stand-in's Input, results read off what the mod shows or does.
public class InventoryTests
{
    /// <summary>The game started and its local player in place for over ten seconds (the equipment rows hold off sorting a new player's items until then).</summary>
    static void Ready()
    {
        Started.Up();
        while (Time.unscaledTime < 11f) Host.Run(60);
    }

    /// <summary>
    /// Inactive children are searched too, but only an object that is active in the hierarchy is
    /// kept, so a hidden object with the same name is skipped; if none is shown, First throws.
    /// </summary>
    static Transform Shown(string name) => InventoryGui.instance.GetComponentsInChildren<Transform>(true).First(t => t.name == name && t.gameObject.activeInHierarchy);

    static void Click(int button, Vector3 at) => Started.Click(at, button);

    /// <summary>
    /// Looks up the grid element by the item's current m_gridPos and the inventory width, so it
    /// must be called after the item has moved and the menu has been laid out.
    /// </summary>
    static Vector3 Cell(ItemDrop.ItemData item)
    {
        var grid = InventoryGui.instance.m_playerGrid;
        return grid.GetElement(item.m_gridPos.x, item.m_gridPos.y, grid.GetInventory().GetWidth()).transform.position;
    }

    /// <summary>
    /// Returns the last entry with the definition's shared name, which is the item just added
    /// whenever the add creates a new entry.
    /// </summary>
    static ItemDrop.ItemData Give(ItemDrop def)
    {
        var inv = Player.m_localPlayer.GetInventory();
        inv.AddItem(def.gameObject, 1);
        return inv.GetAllItems().Last(i => i.m_shared.m_name == def.m_itemData.m_shared.m_name);
    }

    [Fact]
    public void I2_GearDroppedOnItsSlotIsWornInTheEquipmentRowAndTheSecondUtilitySlotGivesItsEffect()
    {
        Ready();
        var p = Player.m_localPlayer;
        var inv = p.GetInventory();
        Assert.Equal(6, inv.GetHeight()); // the game's 4 rows and the two the mod adds
        var helmetDef = GameScene.Craft.Item("HelmetTest", "$item_helmettest", ItemDrop.ItemData.ItemType.Helmet, s => s.m_armor = 4);
        var se = ScriptableObject.CreateInstance<SE_Stats>();
        se.name = "SE_BeltTest";
        var beltDef = GameScene.Craft.Item("BeltTest", "$item_belttest", ItemDrop.ItemData.ItemType.Utility, s => s.m_equipStatusEffect = se);
        var helmet = Give(helmetDef);
        var belt = Give(beltDef);
        InventoryGui.instance.Show(null);
        Host.Run(20);

        // The first click picks up the helmet from its cell and the second puts it on Slot0, which
        // holds grid cell (0,4), the first cell of the first row the mod adds.
        Click(0, Cell(helmet));
        Click(0, Shown("Slot0").position);
        Host.Run(15);
        Assert.True(helmet.m_equipped);
        Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);

        Click(0, Cell(belt));
        // Slot6 holds cell (6,4). The belt is not marked equipped there, yet its status effect is
        // active, which is what this slot is expected to do.
        Click(0, Shown("Slot6").position);
        Host.Run(15);
        Assert.False(belt.m_equipped);
        Assert.Equal(new Vector2i(6, 4), belt.m_gridPos);
        Assert.True(p.GetSEMan().HaveStatusEffect(se.NameHash()));

        // A right-click on the worn helmet's slot takes it off and sends it back into the backpack
        // rows 0 to 3.
        Click(1, Shown("Slot0").position);
        Host.Run(15);
        Assert.False(helmet.m_equipped);
        Assert.True(helmet.m_gridPos.y < 4);

        InventoryGui.instance.Hide();
        inv.RemoveItem(helmet);
        inv.RemoveItem(belt);
        GameScene.Craft.Remove(helmetDef, beltDef);
        Host.Run(15);
        // The effect has to be gone only once frames have run after the belt was removed.
        Assert.False(p.GetSEMan().HaveStatusEffect(se.NameHash()));
    }

    // With the default settings (the menu opening on the party page), nothing lies over a backpack cell or an equipment slot.
    [Fact]
    public void I2_EveryBackpackCellAndAllEightEquipmentSlotsTakeAClickWithTheMenuOpen()
    {
        Ready();
        InventoryGui.instance.Show(null);
        Host.Run(60);
        try
        {
            var grid = InventoryGui.instance.m_playerGrid;
            int w = grid.GetInventory().GetWidth();
            // Rows 0 to 3 are the backpack; the equipment slots are checked by their names, Slot0
            // to Slot7.
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < w; x++) Assert.True(Started.TakesClick(grid.GetElement(x, y, w).transform), "cell " + x + "," + y);
            for (int i = 0; i < 8; i++) Assert.True(Started.TakesClick(Shown("Slot" + i)), "Slot" + i);
        }
        finally { InventoryGui.instance.Hide(); Host.Run(5); }
    }

    [Fact]
    public void I2_AFullBackpackRefusesAnItemThoughTheEquipmentRowsHaveFreeCells()
    {
        Ready();
        var inv = Player.m_localPlayer.GetInventory();
        var def = GameScene.Craft.Item("StoneTest", "$item_stonetest", ItemDrop.ItemData.ItemType.Material);
        // Tops the backpack up to 32 entries. For example, with 3 items already in rows 0 to 3, 29
        // stones are given.
        var added = Enumerable.Range(0, 32 - inv.GetAllItems().Count(i => i.m_gridPos.y < 4)).Select(_ => Give(def)).ToList();
        // The clone is not in any inventory, so it serves as a fresh item to offer to the full
        // backpack.
        var one = def.m_itemData.Clone();
        Assert.Equal(0, inv.GetEmptySlots());
        Assert.False(inv.HaveEmptySlot());
        Assert.False(inv.CanAddItem(one));
        Assert.False(inv.AddItem(one));
        // The item must not have gone into rows 4 or 5 either, although cells are free there.
        Assert.DoesNotContain(inv.GetAllItems(), i => i.m_gridPos.y >= 4);
        foreach (var it in added) inv.RemoveItem(it);
        GameScene.Craft.Remove(def);
    }

    /// <summary>
    /// Joins the distinct texts of the shown labels under the RH_Toast root with "|". It gives an
    /// empty string when no toast is shown, and the same text on several labels counts once.
    /// </summary>
    static string Toast() => string.Join("|", Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None)
        .Where(t => t.transform.root.name == "RH_Toast" && t.gameObject.activeInHierarchy).Select(t => t.text).Distinct());

    /// <summary>
    /// Moves an item with a left click on its cell and another on the named slot, then allows 15
    /// frames for the move.
    /// </summary>
    static void Drop(ItemDrop.ItemData item, string slot)
    {
        Click(0, Cell(item));
        Click(0, Shown(slot).position);
        Host.Run(15);
    }

    [Fact]
    public void I3_AClickThatWouldSwapWornArmourIsRefusedWithAToast()
    {
        Ready();
        var p = Player.m_localPlayer;
        var inv = p.GetInventory();
        var ironDef = GameScene.Craft.Item("HelmetIronTest", "Iron helmet", ItemDrop.ItemData.ItemType.Helmet);
        var bronzeDef = GameScene.Craft.Item("HelmetBronzeTest", "Bronze helmet", ItemDrop.ItemData.ItemType.Helmet);
        var iron = Give(ironDef);
        var bronze = Give(bronzeDef);
        p.EquipItem(iron);
        InventoryGui.instance.Show(null);
        Host.Run(20);
        // A right-click on the second helmet would swap it in for the worn one. The toast names
        // the worn item by its shared name, which is why these definitions use readable names.
        Click(1, Cell(bronze));
        Assert.True(iron.m_equipped);
        Assert.False(bronze.m_equipped);
        Assert.Equal("Helmet slot is in use: take off Iron helmet first", Toast());
        InventoryGui.instance.Hide();
        p.UnequipItem(iron);
        inv.RemoveItem(iron);
        inv.RemoveItem(bronze);
        GameScene.Craft.Remove(ironDef, bronzeDef);
        Host.Run(1);
    }

    [Fact]
    public void I6_APotionGoesIntoTheBeltAndASwordIsRefusedThere()
    {
        Ready();
        var inv = Player.m_localPlayer.GetInventory();
        var meadDef = GameScene.Craft.Item("MeadTest", "Minor healing mead", ItemDrop.ItemData.ItemType.Consumable, s => s.m_maxStackSize = 10);
        var swordDef = GameScene.Craft.Item("SwordTest", "Bronze sword", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        var mead = Give(meadDef);
        var sword = Give(swordDef);
        InventoryGui.instance.Show(null);
        Host.Run(20);
        Drop(mead, "Potion1");
        // The belt is row 5: Potion1 puts the mead at column 1.
        Assert.Equal(new Vector2i(1, 5), mead.m_gridPos);
        var from = sword.m_gridPos;
        Drop(sword, "Potion2");
        Assert.Equal("Only potions go in the belt", Toast());
        // Potion2's cell is (2,5), and it must stay empty.
        Assert.Null(inv.GetItemAt(2, 5));
        InventoryGui.instance.Hide();
        Host.Run(1);
        // The sword's return to its first cell is checked only after the menu is hidden and a
        // frame has run.
        Assert.Equal(from, sword.m_gridPos);
        inv.RemoveItem(mead);
        inv.RemoveItem(sword);
        GameScene.Craft.Remove(meadDef, swordDef);
    }

    [Fact]
    public void I7_FoodGoesIntoTheFoodSlotsAndAPotionIsRefusedThere()
    {
        Ready();
        var inv = Player.m_localPlayer.GetInventory();
        // Only the meat carries food values, which is the one difference between the two
        // consumables in this test.
        var meatDef = GameScene.Craft.Item("CookedMeatTest", "Cooked meat", ItemDrop.ItemData.ItemType.Consumable, s => { s.m_maxStackSize = 20; s.m_food = 30; s.m_foodStamina = 10; s.m_foodBurnTime = 1200; });
        var meadDef = GameScene.Craft.Item("MeadTest2", "Minor stamina mead", ItemDrop.ItemData.ItemType.Consumable, s => s.m_maxStackSize = 10);
        var meat = Give(meatDef);
        var mead = Give(meadDef);
        InventoryGui.instance.Show(null);
        Host.Run(20);
        Drop(meat, "Food0");
        // Food0 is cell (3,5), so the food slots follow the potion columns in the same row.
        Assert.Equal(new Vector2i(3, 5), meat.m_gridPos);
        Drop(mead, "Food1");
        Assert.Equal("Only food goes here", Toast());
        // Food1's cell is (4,5).
        Assert.Null(inv.GetItemAt(4, 5));
        InventoryGui.instance.Hide();
        Host.Run(1);
        inv.RemoveItem(meat);
        inv.RemoveItem(mead);
        GameScene.Craft.Remove(meatDef, meadDef);
    }

    [Fact]
    public void I1_AnOpenChestGetsItsWoodPanelRoundItsSlotsAndTheScreenItsVignette()
    {
        Ready();
        var chest = GameScene.Chest(new Vector3(2f, 0f, 2f));
        InventoryGui.instance.Show(chest);
        Host.Run(40);
        var panel = (RectTransform)Shown("RH_ContainerPanel");
        var slots = InventoryGui.instance.m_containerGrid.m_gridRoot.GetComponentsInChildren<InventoryElement>();
        Assert.Equal(10, slots.Length);
        // The null camera tests each slot's centre in screen space against the panel rectangle.
        Assert.All(slots, s => Assert.True(RectTransformUtility.RectangleContainsScreenPoint(panel, s.transform.position, null)));
        var vignette = GameScene.Gui.transform.Find("RH_BackpackVignette").GetComponent<UnityEngine.UI.Image>();
        Assert.True(vignette.gameObject.activeInHierarchy);
        // The vignette's alpha must match the configured value to three decimal places.
        Assert.Equal(VeldeVel.VeldeVelPlugin.BackpackVignette.Value, vignette.color.a, 3);
        InventoryGui.instance.Hide();
        Host.Run(1);
        Assert.False(vignette.gameObject.activeInHierarchy);
        Object.Destroy(chest.gameObject);
    }

    [Fact]
    public void I4_TheCharacterSheetShowsThePlayersNameVitalsArmourAndWeight()
    {
        Ready();
        var p = Player.m_localPlayer;
        var inv = p.GetInventory();
        var mailDef = GameScene.Craft.Item("ChestTest", "Leather tunic", ItemDrop.ItemData.ItemType.Chest, s => { s.m_armor = 6; s.m_weight = 12; });
        var mail = Give(mailDef);
        p.EquipItem(mail);
        float health = p.GetHealth();
        p.SetHealth(20f);
        InventoryGui.instance.Show(null);
        Host.Run(40);
        var lines = Shown("RH_CharSheet").GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).Distinct().ToList();
        Assert.Contains(p.GetPlayerName(), lines);
        // Each value label follows its name label. Health reads current over maximum: 20 as set
        // above, out of 25.
        Assert.Equal("20 / 25", lines[lines.IndexOf("Health") + 1]);
        Assert.Equal("6", lines[lines.IndexOf("Armor") + 1]);
        // The weight shown is the tunic's 12 over a carry limit of 300.
        Assert.Equal("12 / 300", lines[lines.IndexOf("Weight") + 1]);
        // With the panels no longer split, the sheet goes with them.
        VeldeVel.VeldeVelPlugin.InventorySplit.Value = false;
        Host.Run(10);
        VeldeVel.VeldeVelPlugin.InventorySplit.Value = true;
        Assert.DoesNotContain(InventoryGui.instance.GetComponentsInChildren<Transform>(), t => t.name == "RH_CharSheet");
        InventoryGui.instance.Hide();
        p.UnequipItem(mail);
        inv.RemoveItem(mail);
        GameScene.Craft.Remove(mailDef);
        p.SetHealth(health);
        Host.Run(1);
    }

    [Fact]
    public void I5_TheCharacterViewShowsACloneOfThePlayerThatTurnsWhenDragged()
    {
        Ready();
        InventoryGui.instance.Show(null);
        Host.Run(40);
        var picture = Shown("Picture").GetComponent<UnityEngine.UI.RawImage>();
        var cam = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Single(c => c.name == "RH_CharacterViewCamera");
        // The camera renders into the very texture the Picture element shows.
        Assert.Same(cam.targetTexture, picture.texture);
        var model = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "RH_CharacterViewModel");
        Assert.NotNull(model.GetComponent<Player>());
        // The model carries its own Player component but is a separate object from the local
        // player.
        Assert.NotSame(Player.m_localPlayer.gameObject, model.gameObject);
        float yaw = model.eulerAngles.y;
        var at = picture.transform.position;
        Input.mousePosition = at; Host.Run(1);
        Input.SetMouseButton(0, true); Host.Run(1);
        // The mouse is dragged 20 px a step for 5 steps, 100 px to the right in all.
        for (int i = 1; i <= 5; i++) { Input.mousePosition = at + new Vector3(20f * i, 0f, 0f); Host.Run(1); }
        Input.SetMouseButton(0, false); Host.Run(1);
        // The 100 px drag is expected to turn the model 60° to the left. Mathf.Repeat wraps both
        // sides into 0 to 360, so a starting yaw of 30 expects 330.
        Assert.Equal(Mathf.Repeat(yaw - 60f, 360f), Mathf.Repeat(model.eulerAngles.y, 360f), 1);
        InventoryGui.instance.Hide();
        Host.Run(1);
    }

    // I1: the menu opens with no opening animation: in the frame Tab shows it, its animator stands at the
    // end of its opening state (with InstantMenu off it has only begun).
    [Fact]
    public void I1_TheMenuOpensWithItsOpeningAnimationAlreadyAtItsEnd()
    {
        Ready();
        var anim = InventoryGui.instance.GetComponent<Animator>();
        float Opened()
        {
            // Tab is held for exactly one frame, and the opening state's normalized time is read
            // in that same frame, before the menu is hidden again.
            Input.SetKey(KeyCode.Tab, true); Host.Run(1); Input.SetKey(KeyCode.Tab, false);
            float t = anim.GetCurrentAnimatorStateInfo(0).normalizedTime;
            InventoryGui.instance.Hide();
            Host.Run(1);
            return t;
        }
        Assert.True(Opened() >= 1f);
        // With InstantMenu off the animation has only begun, so its time is under 0.5. The finally
        // block turns the setting back on so the tests after this one keep the instant menu.
        VeldeVel.VeldeVelPlugin.InstantMenu.Value = false;
        try { Assert.True(Opened() < 0.5f); }
        finally { VeldeVel.VeldeVelPlugin.InstantMenu.Value = true; }
    }
}
