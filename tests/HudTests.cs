/*
 * Checks the mod's vitals rings, health vial and bar, weight text, food row, potion belt, moved
 * keys and food key. Each test sets player state or presses keys, runs frames with Host.Run, and
 * reads back the mod's drawn meshes and texts and the game's HUD roots. Ring fill is measured from
 * the angles of CanvasRenderer mesh vertices, comparing the fill's angular span with the track's,
 * so the check follows the geometry actually drawn. Item builds loose consumables, and most tests
 * restore settings, food and inventory in a finally block.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using VeldeVel;
using Xunit;

// HUD jobs H1-H7: the vitals, stagger, weight, food row, quick-use keys, moved keys and the food key,
// each driven through the game's objects and the keyboard, read back from what the mod draws.
public class HudTests
{
    /// <summary>
    /// The first MiberiaController's own transform. Ring and Vial find parts by path below it, and
    /// Find returns null for a missing path.
    /// </summary>
    private static Transform Mod => Object.FindObjectsByType<MiberiaController>(FindObjectsSortMode.None)[0].transform;
    private static Transform Ring(string name) => Mod.Find("Rings/" + name);
    private static Transform Vial => Mod.Find("HealthBar/Vial");

    /// <summary>The angles (degrees) an arc's drawn mesh spans, lowest and highest.</summary>
    private static (float lo, float hi) Arc(Transform ring, string part)
    {
        // Each vertex of the part's drawn mesh is turned into its angle about the local origin
        // with Atan2, in degrees from −180 to 180. lo and hi form a true span only while the arc
        // stays off the ±180 seam, where Atan2 wraps.
        var angles = ring.Find(part).GetComponent<CanvasRenderer>().mesh.vertices.Select(v => Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg).ToList();
        return (angles.Min(), angles.Max());
    }

    /// <summary>
    /// The drawn fraction is the fill's angular span over the track's. A fill from 0° to 90° on a
    /// track from −45° to 135° gives 90/180 = 0.5.
    /// </summary>
    private static float Drawn(Transform ring) { var f = Arc(ring, "Live/Fill"); var t = Arc(ring, "Track"); return (f.hi - f.lo) / (t.hi - t.lo); }

    /// <summary>
    /// Reads the string DigitText draws from its private _text field.
    /// </summary>
    private static string Shown(DigitText t) => (string)typeof(DigitText).GetField("_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(t);

    /// <summary>
    /// Holds the key down for one frame and up for one, so both the press and the release are seen
    /// before the test goes on.
    /// </summary>
    private static void Press(KeyCode key) { Input.SetKey(key, true); Host.Run(1); Input.SetKey(key, false); Host.Run(1); }

    /// <summary>
    /// Builds a loose consumable with a stack limit of 10. A positive food value also sets food
    /// stamina to the same amount and a 1200 s burn time; zero food leaves the burn time at 0.
    /// </summary>
    private static ItemDrop.ItemData Item(string name, float weight = 1f, float food = 0f, int stack = 1) => new ItemDrop.ItemData
    {
        m_stack = stack,
        m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = name, m_itemType = ItemDrop.ItemData.ItemType.Consumable, m_maxStackSize = 10, m_weight = weight,
            m_food = food, m_foodStamina = food, m_foodBurnTime = food > 0f ? 1200f : 0f,
        },
    };

    [Fact]
    public void StaminaDrawsItsArcAndHealthFillsTheVialWithItsNumberWhileTheGameBarsHide()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var hud = Hud.instance;
        // Health is 30 of a 120 base, and stamina 50 of 100 after filling, so the arc should draw
        // half its track.
        p.m_baseHP = 120f; p.SetHealth(30f);
        p.SetMaxStamina(100f, false); p.AddStamina(100f); p.UseStamina(50f);
        Host.Run(2);
        try
        {
            Assert.Equal(0.5f, Drawn(Ring("Stamina")), 2);
            // The ring's position must fall inside the screen rectangle.
            Assert.True(new Rect(0f, 0f, Screen.width, Screen.height).Contains(Ring("Stamina").position));
            var number = Mod.Find("HealthBar/Number").GetComponent<DigitText>();
            Assert.Equal("30", Shown(number));
            // The blood reaches a quarter of the tube, measured on the vial's own 25 hp dividers.
            float reach = Vial.Find("Tube/BloodGradient").GetComponent<CanvasRenderer>().mesh.vertices.Max(v => v.x);
            // One vertex out of every six, at index 2, 8 and so on, gives one x per divider line.
            // At 120 hp the dividers fall at 25, 50, 75 and 100.
            var lines = Vial.Find("Tube/Dividers").GetComponent<CanvasRenderer>().mesh.vertices.Where((v, i) => i % 6 == 2).Select(v => v.x).ToList();
            Assert.Equal(4, lines.Count); // 25, 50, 75 and 100 of 120
            // The gap between two lines is 25 hp, and one gap before the first line is 0 hp; the
            // full tube is 120/25 = 4.8 gaps. With lines at x 10 and 20, start is 0 and the tube
            // is 48 wide, so 30 hp reaching 12 gives 0.25.
            float per25 = lines[1] - lines[0], start = lines[0] - per25;
            Assert.Equal(0.25f, (reach - start) / (per25 * 120f / 25f), 2);
            // The game's health, stamina and eitr bar roots are hidden by scaling them to zero.
            Assert.All(new[] { hud.m_healthBarRoot, hud.m_staminaBar2Root, hud.m_eitrBarRoot }, g => Assert.Equal(Vector3.zero, g.transform.localScale));

            Assert.NotEqual(VeldeVelPlugin.LowHealthTextColor.Value, number.color);
            // Dropping health 5 below the LowHealthText threshold turns the number to
            // LowHealthTextColor.
            p.SetHealth(VeldeVelPlugin.LowHealthText.Value - 5f);
            Host.Run(1);
            Assert.Equal(VeldeVelPlugin.LowHealthTextColor.Value, number.color);

            // Back from the vial to the bar, the bar's lagging trail shows again.
            VeldeVelPlugin.HealthMode.Value = HealthDisplay.Bar;
            Host.Run(1);
            Assert.True(Mod.Find("HealthBar/Trail").GetComponent<Graphic>().enabled);
            // A name taken off the hide list gives that game bar back.
            VeldeVelPlugin.VanillaFieldsToHide.Value = "m_healthBarRoot,m_staminaBar2Root";
            Host.Run(1);
            Assert.Equal(Vector3.one, hud.m_eitrBarRoot.transform.localScale);
        }
        finally
        {
            VeldeVelPlugin.HealthMode.Value = HealthDisplay.Vial;
            // The hide list returns to its default, and base health and stamina return to 25 and
            // 50.
            VeldeVelPlugin.VanillaFieldsToHide.Value = (string)VeldeVelPlugin.VanillaFieldsToHide.DefaultValue;
            p.m_baseHP = 25f; p.SetHealth(25f); p.SetMaxStamina(50f, false); p.AddStamina(50f); Host.Run(1);
        }
    }

    [Fact]
    public void FullStaminaFadesOnlyAfterFadeDelayAndComesBackWhenUsed()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var group = Ring("Stamina").GetComponent<CanvasGroup>();
        // Using 10 keeps stamina below full, so the ring stays fully opaque.
        p.UseStamina(10f);
        Host.Run(30);
        Assert.Equal(1f, group.alpha);
        p.AddStamina(100f);
        Host.Run(60); // 1 s full, FadeDelay is 1.5 s
        Assert.Equal(1f, group.alpha);
        // Stamina has been full for two seconds in all, past the fade delay, so alpha must be
        // IdleAlpha within three decimals.
        Host.Run(60);
        Assert.Equal(VeldeVelPlugin.IdleAlpha.Value, group.alpha, 3);
        // Any use brings alpha back to 1 within 30 frames.
        p.UseStamina(10f);
        Host.Run(30);
        Assert.Equal(1f, group.alpha);
        p.AddStamina(100f);
    }

    [Fact]
    public void SymmetricDrainEmptiesFromBothEndsAndOtherwiseFromOne()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        // Half of the maximum is used, so the fill spans half the track.
        p.UseStamina(p.GetMaxStamina() / 2f);
        try
        {
            Host.Run(1);
            var fill = Arc(Ring("Stamina"), "Live/Fill"); var track = Arc(Ring("Stamina"), "Track");
            // With symmetric drain the lost half is split between both ends, so the fill and the
            // track share a centre angle.
            Assert.Equal((track.lo + track.hi) / 2f, (fill.lo + fill.hi) / 2f, 1);
            VeldeVelPlugin.Symmetric.Value = false;
            Host.Run(1);
            fill = Arc(Ring("Stamina"), "Live/Fill");
            // With it off, the fill keeps the track's high end and stops at its middle. A track
            // from −45° to 135° leaves the fill from 45° to 135°.
            Assert.Equal(track.hi, fill.hi, 1);
            Assert.Equal((track.lo + track.hi) / 2f, fill.lo, 1);
        }
        finally { VeldeVelPlugin.Symmetric.Value = true; p.AddStamina(100f); Host.Run(1); }
    }

    [Fact]
    public void EitrRingShowsOnlyWithAMaxAboveZero()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        Host.Run(1);
        // With no eitr maximum, the ring is inactive.
        Assert.False(Ring("Eitr").gameObject.activeSelf);
        // 10 of a 40 maximum should draw a quarter of the track.
        p.SetMaxEitr(40f, false); p.AddEitr(10f);
        try
        {
            Host.Run(1);
            Assert.True(Ring("Eitr").gameObject.activeSelf);
            Assert.Equal(0.25f, Drawn(Ring("Eitr")), 2);
        }
        finally { p.SetMaxEitr(0f, false); Host.Run(1); }
        // Setting the maximum back to zero hides the ring again.
        Assert.False(Ring("Eitr").gameObject.activeSelf);
    }

    [Fact]
    public void StaggerFillsItsRingAndTheGameStaggerBarIsFaded()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        p.AddStaggerDamage(25f, Vector3.zero); // half of the 50 limit
        Host.Run(1);
        Assert.True(Ring("Stagger").gameObject.activeSelf);
        Assert.Equal(0.5f, Drawn(Ring("Stagger")), 2);
        // The game's stagger animator and progress are faded to alpha 0 through their CanvasGroups
        // rather than deactivated.
        Assert.Equal(0f, Hud.instance.m_staggerAnimator.GetComponent<CanvasGroup>().alpha);
        Assert.Equal(0f, Hud.instance.m_staggerProgress.GetComponent<CanvasGroup>().alpha);
        p.AddStaggerDamage(25f, Vector3.zero); // staggered: the meter empties
        // After 40 frames, the ring of the emptied meter is inactive.
        Host.Run(40);
        Assert.False(Ring("Stagger").gameObject.activeSelf);
    }

    [Fact]
    public void CarryWeightUnderTheHealthBarTurnsOrangeNearTheLimitAndRedOver()
    {
        Started.Up();
        var inv = Player.m_localPlayer.GetInventory();
        // The test expects a 300 carry limit and an otherwise weightless inventory. 280 is near
        // the limit and shows orange; 310 is over it and shows red.
        var load = Item("$item_stone", weight: 280f);
        var extra = Item("$item_wood", weight: 30f);
        inv.AddItem(load);
        try
        {
            Host.Run(1);
            // Single requires exactly one TextMeshProUGUI under HealthBar, the weight text.
            var text = Mod.Find("HealthBar").GetComponentsInChildren<TMPro.TextMeshProUGUI>().Single();
            Assert.Equal("280/300", text.text);
            Assert.Equal(new Color(1f, 0.66f, 0.25f, 1f), text.color);
            inv.AddItem(extra);
            Host.Run(1);
            Assert.Equal("310/300", text.text);
            Assert.Equal(new Color(1f, 0.32f, 0.27f, 1f), text.color);
        }
        finally { inv.RemoveItem(load); inv.RemoveItem(extra); Host.Run(1); }
    }

    [Fact]
    public void TwoFoodsSitInARowAboveTheHealthBarWithTheirTimers()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var inv = p.GetInventory();
        PotionBelt.Mode = PotionBelt.HudMode.Eaten; // the circles' first mode leaves the row to the foods eaten
        try
        {
            // Each food is added and then eaten, one at a time.
            foreach (var name in new[] { "$item_bread", "$item_stew" }) { var f = Item(name, food: 30f); inv.AddItem(f); p.UseItem(inv, f, false); }
            Host.Run(2);
            // Each food icon's parent is its slot, and the slots' world positions are compared.
            var slots = Hud.instance.m_foodIcons.Select(i => (RectTransform)i.transform.parent).ToArray();
            Assert.Equal(slots[0].position.y, slots[1].position.y, 1);
            Assert.Equal(VeldeVelPlugin.FoodSpacing.Value, slots[1].position.x - slots[0].position.x, 1);
            // The row must sit between 20 and 120 pixels above the health number.
            float above = slots[0].position.y - Mod.Find("HealthBar/Number").position.y;
            Assert.InRange(above, 20f, 120f); // just above the bar
            // A 1200 s burn time reads as 20m.
            Assert.Equal("20m", Shown(slots[0].Find("VikingTimer").GetComponent<DigitText>()));
            Assert.Equal("20m", Shown(slots[1].Find("VikingTimer").GetComponent<DigitText>()));
            Assert.False(slots[2].GetComponent<Image>().enabled); // no third food, no third backing
        }
        finally { p.ClearFood(); Host.Run(2); }
    }

    [Fact]
    public void ABeltKeyUsesThePotionInItsSlotOrSaysTheSlotIsEmpty()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var inv = p.GetInventory();
        // Two meads go in column 1 of the belt row, and the Z slot stays empty.
        Assert.True(inv.AddItem(Item("$item_mead_hp", stack: 2), 2, 1, PotionBelt.Row)); // the X slot
        var mead = inv.GetItemAt(1, PotionBelt.Row);
        try
        {
            Press(KeyCode.LeftAlt); // a tap of LeftAlt moves the circles to the potions
            Press(KeyCode.Z);
            // The empty slot is reported in the centre message text.
            Assert.Equal("Potion slot Z is empty", MessageHud.instance.m_messageCenterText.text);
            Press(KeyCode.X);
            // X uses one mead, leaving one in the stack.
            Assert.Equal(1, mead.m_stack);
        }
        finally { inv.RemoveItem(mead); Host.Run(2); }
    }

    [Fact]
    public void SitAnswersToNAndAutoPickupToP()
    {
        Started.Up();
        Input.SetKey(KeyCode.N, true); Host.Run(1);
        Assert.True(ZInput.GetButtonDown("Sit"));
        Assert.False(ZInput.GetButtonDown("AutoPickup"));
        // N is released and P pressed within the same frame, so only AutoPickup goes down on it.
        Input.SetKey(KeyCode.N, false); Input.SetKey(KeyCode.P, true); Host.Run(1);
        Assert.False(ZInput.GetButtonDown("Sit"));
        Assert.True(ZInput.GetButtonDown("AutoPickup"));
        Input.SetKey(KeyCode.P, false); Host.Run(1);
    }

    [Fact]
    public void AFoodKeyTapEatsAnotherOfEachFoodThatCanBeEatenAgain()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var inv = p.GetInventory();
        var bread = Item("$item_bread", food: 30f, stack: 2);
        inv.AddItem(bread);
        // Eating one bread leaves one in the inventory and a single food on the player.
        p.UseItem(inv, bread, false);
        VeldeVelPlugin.FoodKey.Value = KeyCode.G;
        try
        {
            var eaten = p.GetFoods().Single();
            eaten.m_time = 100f; // burnt down past half
            // A one-frame press stays under the hold time that opens the ring, so it counts as a
            // tap.
            Press(KeyCode.G);
            // The tap eats the last bread, which resets the food's time to the 1200 s burn time
            // and leaves no bread.
            Assert.Equal(1200f, eaten.m_time);
            Assert.Equal(0, inv.CountItems("$item_bread"));
        }
        finally { VeldeVelPlugin.FoodKey.Value = KeyCode.None; p.ClearFood(); inv.RemoveItem(bread); Host.Run(1); }
    }

    [Fact]
    public void HoldingTheFoodKeyOpensARingAtTheScreensCentreAndLettingGoOverAWedgeEatsItsFood()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var inv = p.GetInventory();
        var bread = Item("$item_bread", food: 30f);
        var stew = Item("$item_stew", food: 30f);
        inv.AddItem(bread); inv.AddItem(stew);
        VeldeVelPlugin.FoodKey.Value = KeyCode.G;
        try
        {
            Input.SetKey(KeyCode.G, true);
            // Holding past FoodRadialHold, converted to frames at 60 a second with two to spare,
            // opens the ring. A 0.5 s hold gives 32 frames.
            Host.Run(Mathf.CeilToInt(VeldeVelPlugin.FoodRadialHold.Value * 60f) + 2);
            // Two foods A-Z: bread's wedge points up from the centre, stew's down.
            Input.mousePosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f - 100f);
            Host.Run(1);
            // Releasing the key over a wedge eats that wedge's food, so stew becomes the only
            // food.
            Input.SetKey(KeyCode.G, false);
            Host.Run(1);
            Assert.Equal("$item_stew", p.GetFoods().Single().m_item.m_shared.m_name);
        }
        finally { Input.SetKey(KeyCode.G, false); VeldeVelPlugin.FoodKey.Value = KeyCode.None; p.ClearFood(); inv.RemoveItem(bread); inv.RemoveItem(stew); Host.Run(1); }
    }
}
