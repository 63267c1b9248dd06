/*
 * Checks the mod's HUD status displays. Each test sets game state through the game's objects, runs
 * frames with Host.Run and reads back what is drawn. Chips under the rings root are found by name
 * and matched by icon sprite, and DigitText strings are read from a private field by reflection.
 * Put and Take add and remove test items in inventory cells. Most tests undo their items, effects
 * and setting changes in a finally block, so the next test starts from the same defaults. Each
 * setting change is followed by at least one Host.Run before anything is read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VeldeVel;
using Xunit;

// HUD jobs H8-H14, each driven from the start: game state set through the game's objects, frames
// ticked, and what the mod shows read back.
public class HudStatusTests
{
    /// <summary>
    /// Each call builds a fresh 32×32 sprite with a centred pivot and 100 pixels per unit, named
    /// after its argument. Tests compare sprites by reference, so an icon must be kept in a
    /// variable to find its chip later.
    /// </summary>
    private static Sprite Icon(string name)
    {
        var s = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new UnityEngine.Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
        s.name = name;
        return s;
    }

    /// <summary>
    /// Reads the string DigitText draws from its private _text field by reflection. If the field is
    /// renamed, GetField returns null and the call throws, which fails any test that uses it.
    /// </summary>
    private static string Shown(DigitText t) => (string)typeof(DigitText).GetField("_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(t);

    /// <summary>
    /// Searches the root and all its descendants, inactive ones included, and returns the first
    /// match in hierarchy order. First throws when no transform has the name, so a missing part
    /// fails the test at once.
    /// </summary>
    private static Transform Under(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    /// <summary>
    /// The rings root of the first MiberiaController found, in no set order. The chip row and the
    /// action label are looked up beneath it.
    /// </summary>
    private static Transform Rings => Object.FindObjectsByType<MiberiaController>(FindObjectsSortMode.None)[0].Root;

    /// <summary>A new item of the type in the first free cell of the row.</summary>
    private static ItemDrop.ItemData Put(Player p, ItemDrop.ItemData.ItemType type, int row)
    {
        var inv = p.GetInventory();
        // Scans columns 0 to width−1 of the given row and takes the lowest one that holds nothing.
        // First throws when the whole row is full.
        int x = Enumerable.Range(0, inv.GetWidth()).First(i => inv.GetItemAt(i, row) == null);
        var it = new ItemDrop.ItemData();
        // The column is part of the name, so two items of one type in a row differ, for example
        // $item_OneHandedWeapon0 and $item_OneHandedWeapon1. Each also gets its own icon sprite of
        // the same name.
        it.m_shared.m_name = "$item_" + type + x;
        it.m_shared.m_itemType = type;
        it.m_shared.m_icons = new[] { Icon(it.m_shared.m_name) };
        // The add at the chosen cell is asserted, so a refused add fails here rather than in a
        // later lookup.
        Assert.True(inv.AddItem(it, 1, x, row));
        return inv.GetItemAt(x, row);
    }

    /// <summary>
    /// Only direct children of StatusChips are enumerated and inactive chips are skipped. The list
    /// follows sibling order, which the tests treat as the chips' order in the row.
    /// </summary>
    private static List<Transform> Chips() => Under(Rings, "StatusChips").Cast<Transform>().Where(c => c.name == "Chip" && c.gameObject.activeSelf).ToList();

    /// <summary>
    /// Matches on the Icon image's sprite reference. Returns null when no active chip shows the
    /// sprite, and throws if two do.
    /// </summary>
    private static Transform ChipOf(Sprite icon) => Chips().SingleOrDefault(c => Under(c, "Icon").GetComponent<Image>().sprite == icon);

    private static void Take(Player p, ItemDrop.ItemData it)
    {
        // Used in finally blocks to undo Put; an item the test equipped is unequipped before it
        // leaves the inventory.
        if (it.m_equipped) p.UnequipItem(it);
        p.GetInventory().RemoveItem(it);
    }

    // H8: chips under the rings with timer rings; the trinket's adrenaline takes the first chip and
    // the game's own list and adrenaline bar step aside.
    [Fact]
    public void StatusEffectsAndAdrenalineShowAsChipsWithTimerRings()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var hud = Hud.instance;
        var rested = ScriptableObject.CreateInstance<StatusEffect>();
        rested.name = "Rested";
        rested.m_name = "$se_rested";
        rested.m_icon = Icon("rested");
        rested.m_ttl = 120f;
        var se = p.GetSEMan().AddStatusEffect(rested);
        // With a 120 s lifetime and 75 s already elapsed, 45 s remain, so the ring should fill
        // 45/120 = 0.375 and the time should read 45s.
        se.m_time = 75f;
        var trinket = Put(p, ItemDrop.ItemData.ItemType.Trinket, 3);
        // A 100 maximum turns the 40 added below into a 0.4 ring and the text 40, a whole number
        // with no unit.
        trinket.m_shared.m_maxAdrenaline = 100f;
        try
        {
            Host.Run(2);
            var chip = ChipOf(rested.m_icon);
            Assert.Equal(0.375f, Under(chip, "Timer").GetComponent<Image>().fillAmount, 2);
            Assert.Equal("45s", Shown(Under(chip, "Time").GetComponent<DigitText>()));
            // While chips are on, the game's own status list is expected to be inactive.
            Assert.False(hud.m_statusEffectListRoot.gameObject.activeSelf);

            p.EquipItem(trinket);
            p.AddAdrenaline(40f);
            Host.Run(2);
            // Adrenaline must come first in sibling order, ahead of the Rested chip added earlier,
            // whose timer is unchanged.
            var first = Chips()[0];
            Assert.Same(trinket.GetIcon(), Under(first, "Icon").GetComponent<Image>().sprite);
            Assert.Equal(0.4f, Under(first, "Timer").GetComponent<Image>().fillAmount, 2);
            Assert.Equal("40", Shown(Under(first, "Time").GetComponent<DigitText>()));
            Assert.Equal("45s", Shown(Under(ChipOf(rested.m_icon), "Time").GetComponent<DigitText>()));
            // The game's adrenaline bar is squeezed to near zero width rather than deactivated, so
            // the check is on its x scale.
            Assert.True(hud.m_adrenalineBarRoot.transform.localScale.x < 0.001f);
        }
        finally
        {
            p.GetSEMan().RemoveStatusEffect(rested.NameHash());
            Take(p, trinket);
            // Subtracting far more than the 100 maximum clears the adrenaline the test added.
            p.AddAdrenaline(-1000f);
            Host.Run(2);
        }
    }

    // H8, action chip: gear that takes time to put on shows as a chip with its icon, the progress as
    // the ring and the action's name under the row, in place of the game's action bar.
    [Fact]
    public void AChipsTimerRingRunsDownAndTheChipGoesWhenItsEffectEnds()
    {
        Started.Up();
        var wet = ScriptableObject.CreateInstance<StatusEffect>();
        wet.name = "Wet";
        wet.m_name = "$se_wet";
        wet.m_icon = Icon("wet");
        wet.m_ttl = 20f;
        Player.m_localPlayer.GetSEMan().AddStatusEffect(wet);
        // At 60 frames a second, as the timings in these tests assume, 600 frames are 10 s of the
        // 20 s lifetime. That leaves half, so the ring should fill 0.5.
        Host.Run(600);
        Assert.Equal(0.5f, Under(ChipOf(wet.m_icon), "Timer").GetComponent<Image>().fillAmount, 2);
        // 660 more frames bring the total to 21 s, past the lifetime, so the effect ends and its
        // chip is expected gone.
        Host.Run(660);
        Assert.Null(ChipOf(wet.m_icon));
    }

    [Fact]
    public void AnEquipActionInProgressShowsAsAChip()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var helmet = Put(p, ItemDrop.ItemData.ItemType.Helmet, 3);
        // A 1 s equip time: after 30 frames, half a second, the ring should be near 0.5, checked
        // to one decimal.
        helmet.m_shared.m_equipDuration = 1f;
        try
        {
            p.QueueEquipAction(helmet);
            Host.Run(30);
            var chip = ChipOf(helmet.GetIcon());
            // The action chip is expected at the end of the row, after any status chips.
            Assert.Same(Chips().Last(), chip);
            Assert.Equal(0.5f, Under(chip, "Timer").GetComponent<Image>().fillAmount, 1);
            var label = Under(Rings, "ActionLabel").GetComponent<DigitText>();
            Assert.True(label.enabled);
            // The label is only checked to contain the item name without its first character, the
            // $ sign.
            Assert.Contains(helmet.m_shared.m_name.Substring(1), Shown(label));
            // The game's own action bar stays inactive while the chip stands in for it.
            Assert.False(Hud.instance.m_actionBarRoot.activeSelf);

            // 40 more frames make 70 in all, beyond the 60 the equip takes. The helmet is then on,
            // its chip is gone and the label is disabled.
            Host.Run(40);
            Assert.True(helmet.m_equipped);
            Assert.Null(ChipOf(helmet.GetIcon()));
            Assert.False(label.enabled);
        }
        finally
        {
            Take(p, helmet);
            Host.Run(1);
        }
    }

    // H8, chips off: the game's own list comes back as a row from the top-right corner.
    [Fact]
    public void WithChipsOffTheGamesStatusListIsARowAtTheTopRight()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var list = Hud.instance.m_statusEffectListRoot;
        // Two plain effects with no lifetime set, each with its own icon, so the row holds two
        // visible entries.
        var effects = new[] { "Wet", "Shelter" }.Select(n =>
        {
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = n;
            se.m_name = n;
            se.m_icon = Icon(n);
            return se;
        }).ToList();
        foreach (var se in effects) p.GetSEMan().AddStatusEffect(se);
        // With chips off, the display goes back to the game's list, which is expected to be laid
        // out at the top right.
        VeldeVelPlugin.StatusChipsOn.Value = false;
        try
        {
            Host.Run(2);
            Assert.True(list.gameObject.activeSelf);
            var icons = list.Cast<Transform>().Where(t => t.gameObject.activeSelf).ToList();
            Assert.Equal(2, icons.Count);
            // Both icons must sit within 120 pixels of the top edge, and the first within 120
            // pixels of the right edge.
            Assert.All(icons, t => Assert.InRange(t.position.y, Screen.height - 120f, Screen.height - 1f));
            Assert.InRange(icons[0].position.x, Screen.width - 120f, Screen.width - 1f);
            // The row runs leftward from the corner. The first child is rightmost, and the second
            // lies exactly StatusSpacing to its left at the same height.
            Assert.Equal(VeldeVelPlugin.StatusSpacing.Value, icons[0].position.x - icons[1].position.x, 1);
            Assert.Equal(icons[0].position.y, icons[1].position.y, 1);
        }
        finally
        {
            VeldeVelPlugin.StatusChipsOn.Value = true;
            foreach (var se in effects) p.GetSEMan().RemoveStatusEffect(se.NameHash());
            Host.Run(2);
        }
    }

    // H9: the fork and knot icons under the health panel are hidden, or moved to the top right.
    [Fact]
    public void CornerIconsHideOrMoveToTheTopRight()
    {
        Started.Up();
        var panel = Hud.instance.m_healthPanel;
        // Both icons are found by name under the health panel. Find returns null for a missing
        // name, and the first activeSelf check then throws.
        var fork = panel.Find("foodicon (1)");
        var knot = panel.Find("healthicon");
        Host.Run(1);
        // With the default settings, both icons are hidden.
        Assert.False(fork.gameObject.activeSelf);
        Assert.False(knot.gameObject.activeSelf);

        VeldeVelPlugin.HideCornerIcons.Value = false;
        try
        {
            Host.Run(1);
            Assert.True(fork.gameObject.activeSelf);
            Assert.True(knot.gameObject.activeSelf);
            // Target spots are measured from the top-right corner. The fork sits CornerIconsX in
            // from the right and CornerIconsY down, and the knot one CornerIconsGap further left
            // on the same line. On a 1920×1080 screen with X 40, Y 30 and gap 36, the fork is at
            // (1880, 1050) and the knot at (1844, 1050).
            float right = Screen.width - VeldeVelPlugin.CornerIconsX.Value, y = Screen.height - VeldeVelPlugin.CornerIconsY.Value;
            Assert.Equal(right, fork.position.x, 1);
            Assert.Equal(right - VeldeVelPlugin.CornerIconsGap.Value, knot.position.x, 1);
            Assert.Equal(y, fork.position.y, 1);
            Assert.Equal(y, knot.position.y, 1);

            // Hidden again, then shown with moving off: the icons come back where they are.
            VeldeVelPlugin.HideCornerIcons.Value = true;
            Host.Run(1);
            // Moving is turned off while the icons are hidden, then hiding is turned off. Only the
            // fork's return to active is checked, not its place.
            VeldeVelPlugin.MoveCornerIcons.Value = false;
            VeldeVelPlugin.HideCornerIcons.Value = false;
            Host.Run(1);
            Assert.True(fork.gameObject.activeSelf);
        }
        finally
        {
            // Both settings go back to on, the state in which this test found the icons hidden.
            VeldeVelPlugin.MoveCornerIcons.Value = true;
            VeldeVelPlugin.HideCornerIcons.Value = true;
            Host.Run(1);
        }
    }

    // H10: the hotbar sits at the bottom centre at HotbarSize, the equipped slot gold and largest,
    // durability in its colour band, numbers in the mod's font; the wood plate darkens at night.
    [Fact]
    public void HotbarSitsBottomCentreWithTheEquippedSlotGold()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var sword = Put(p, ItemDrop.ItemData.ItemType.OneHandedWeapon, 0);
        sword.m_shared.m_useDurability = true;
        // The sword's durability is set to 30 and its bar expected in DurabilityColor(0.3). The
        // axe keeps its durability as created and is expected in DurabilityColor(1).
        sword.m_durability = 30f;
        var axe = Put(p, ItemDrop.ItemData.ItemType.OneHandedWeapon, 0);
        axe.m_shared.m_useDurability = true;
        Assert.True(p.EquipItem(sword));
        var env = EnvMan.instance;
        // The day fraction is saved so the finally block can put the clock back.
        float day = env.GetDayFraction();
        VeldeVelPlugin.HotbarWood.Value = true;
        try
        {
            // Half a day length in, the night plate should be clear; 60 frames run before anything
            // is measured.
            env.SetTime(env.m_dayLengthSec * 0.5f);
            Host.Run(60);
            var bar = Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None)[0];
            // Active slot children named HotkeyElement, in sibling order. Indexing them by an
            // item's grid column takes slot i to show column i.
            var slots = bar.transform.Cast<Transform>().Where(t => t.name.StartsWith("HotkeyElement") && t.gameObject.activeSelf).ToList();
            Assert.Equal(8, slots.Count);
            Assert.Equal(VeldeVelPlugin.HotbarScale.Value, bar.transform.localScale.x, 3);
            var first = new Vector3[4];
            var last = new Vector3[4];
            ((RectTransform)slots[0]).GetWorldCorners(first);
            ((RectTransform)slots[7]).GetWorldCorners(last);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so first[0].x
            // is the row's left edge and last[2].x its right edge. Their midpoint must be within
            // 16 pixels of the screen centre, and the bottom within 200 pixels of the bottom edge.
            Assert.InRange((first[0].x + last[2].x) / 2f, Screen.width / 2f - 16f, Screen.width / 2f + 16f);
            Assert.InRange(first[0].y, 0f, 200f);

            // The equipped sword's slot scales to HotbarSelectedScale and the axe's to
            // HotbarUnselectedScale. The sword's equiped frame takes SelectedColor.
            Assert.Equal(VeldeVelPlugin.HotbarSelectedScale.Value, slots[sword.m_gridPos.x].localScale.x, 2);
            Assert.Equal(VeldeVelPlugin.HotbarUnselectedScale.Value, slots[axe.m_gridPos.x].localScale.x, 2);
            Assert.Equal(VeldeVelPlugin.SelectedColor.Value, slots[sword.m_gridPos.x].Find("equiped").GetComponent<Image>().color);
            Assert.Equal(HotbarScaler.DurabilityColor(0.3f), slots[sword.m_gridPos.x].Find("durability/bar").GetComponent<Image>().color);
            Assert.Equal(HotbarScaler.DurabilityColor(1f), slots[axe.m_gridPos.x].Find("durability/bar").GetComponent<Image>().color);
            // The number text is the column plus one, so column 0 reads 1. The binding graphic in
            // the same slot is disabled.
            Assert.Equal((sword.m_gridPos.x + 1).ToString(), Shown(slots[sword.m_gridPos.x].Find("VikingNumber").GetComponent<DigitText>()));
            Assert.False(slots[sword.m_gridPos.x].Find("binding").GetComponent<Graphic>().enabled);

            var night = Under(bar.transform, "NightWood").GetComponent<Image>();
            Assert.Equal(0f, night.color.a);
            // At 0.9 of the day length, the night plate must reach full opacity within 120 frames.
            env.SetTime(env.m_dayLengthSec * 0.9f);
            Host.Run(120);
            Assert.Equal(1f, night.color.a, 3);
        }
        finally
        {
            VeldeVelPlugin.HotbarWood.Value = false;
            env.SetTime(env.m_dayLengthSec * day);
            Take(p, sword);
            Take(p, axe);
            Host.Run(2);
        }
    }

    // H11: the boss power sits left of the hotbar with its key and cooldown; the game's own spot fades.
    [Fact]
    public void BossPowerDocksByTheHotbarWithItsCooldown()
    {
        Started.Up();
        var p = Player.m_localPlayer;
        var power = ScriptableObject.CreateInstance<StatusEffect>();
        power.name = "GP_Eikthyr";
        power.m_name = "$se_eikthyr";
        power.m_icon = Icon("eikthyr");
        try
        {
            // A 90 s cooldown is expected to read 2m and a 45 s one to read 45s; zero hides the
            // cooldown text.
            p.SetGuardianPower(power, 90f);
            Host.Run(2);
            var bar = Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None)[0];
            var box = bar.transform.Find("RH_BossPower");
            Assert.True(box.gameObject.activeSelf);
            Assert.Same(power.m_icon, box.Find("Icon").GetComponent<Image>().sprite);
            Assert.Equal("2m", Shown(box.Find("Cooldown").GetComponent<DigitText>()));
            Assert.Equal("F", Shown(box.Find("Key").GetComponent<DigitText>()));
            // The game's own power spot is faded to alpha 0 through its CanvasGroup.
            Assert.Equal(0f, Hud.instance.m_gpRoot.GetComponent<CanvasGroup>().alpha);
            var slot = bar.transform.Cast<Transform>().First(t => t.name.StartsWith("HotkeyElement"));
            // The box must lie left of the first hotbar slot in world x.
            Assert.True(box.position.x < slot.position.x);

            p.SetGuardianPower(power, 45f);
            Host.Run(1);
            Assert.Equal("45s", Shown(box.Find("Cooldown").GetComponent<DigitText>()));
            p.SetGuardianPower(power, 0f);
            Host.Run(1);
            Assert.False(box.Find("Cooldown").gameObject.activeSelf);
        }
        finally
        {
            p.SetGuardianPower(null);
            Host.Run(1);
        }
    }

    // H12: the game's key hints are off while HideKeyHints is on, and come back when it is turned off.
    [Fact]
    public void KeyHintsAreHiddenAndComeBackWhenTheSettingIsOff()
    {
        Started.Up();
        var hints = KeyHints.instance;
        // Hints count as shown when either the combat group or the inventory group is active.
        bool Shown() => hints.m_combatHints.activeSelf || hints.m_inventoryHints.activeSelf;
        Host.Run(2);
        Assert.False(Shown());
        VeldeVelPlugin.HideKeyHints.Value = false;
        try
        {
            Host.Run(2);
            Assert.True(Shown());
        }
        finally
        {
            VeldeVelPlugin.HideKeyHints.Value = true;
            Host.Run(2);
        }
        // Checked after the finally block, so the hints are confirmed hidden once the setting is
        // restored.
        Assert.False(Shown());
    }

    // H13: a creature within EnemyBarDistance gets a pill bar filled to its health with "now/max";
    // one beyond it gets none.
    [Fact]
    public void CreatureInReachGetsAPillBarWithItsHealth()
    {
        Started.Up();
        // Both creatures have 40 of 80 health, one at 20 along x and the other at 40. Only the
        // nearer one is expected to get a bar.
        var near = GameScene.Creature("Greyling", new Vector3(20f, 0f, 0f), 40f, 80f);
        var far = GameScene.Creature("Neck", new Vector3(40f, 0f, 0f), 40f, 80f);
        try
        {
            Host.Run(3);
            var root = EnemyHud.instance.m_hudRoot.transform;
            var bars = root.GetComponentsInChildren<Transform>(true).Where(t => t.name == "RH_CreatureBar").ToList();
            // Bars are searched among all descendants, inactive ones included. A hidden bar built
            // for the far creature would therefore still fail the single-bar check.
            Assert.Single(bars);
            var pill = (RectTransform)bars[0];
            Assert.True(pill.gameObject.activeInHierarchy);
            // The creature's name label is a child named Name two levels above the pill.
            Assert.Equal("Greyling", pill.parent.parent.Find("Name").GetComponent<TMP_Text>().text);
            var fill = (RectTransform)pill.Find("Fill");
            // The fill width is the pill width less 2, times the health fraction 40/80. For a
            // 100-wide pill that is 98 × 0.5 = 49.
            Assert.Equal((pill.sizeDelta.x - 2f) * 0.5f, fill.sizeDelta.x, 1);
            Assert.Equal(EnemyBars.FoeColour(0.5f), fill.GetComponent<Image>().color); // not tamed: the foe colour
            // Single requires exactly one text under the pill. The assertion message carries its
            // text so a hidden number can be diagnosed.
            var num = pill.GetComponentsInChildren<TMP_Text>(true).Single();
            Assert.True(num.gameObject.activeInHierarchy, "number hidden; text " + num.text);
            Assert.Equal("40/80", num.text);
        }
        finally
        {
            // Object.Destroy finishes at the end of the frame, so frames run before the next test.
            Object.Destroy(near.gameObject);
            Object.Destroy(far.gameObject);
            Host.Run(2);
        }
    }

    // H14: an unlock pop-up moves into RH_UnlockHolder at 70 %, its plate at the top-left margin.
    [Fact]
    public void UnlockPopupMovesToTheTopLeftAtSeventyPercent()
    {
        Started.Up();
        var mh = MessageHud.instance;
        // The icon, topic and item strings are queued as one unlock message, which is expected to
        // appear in RH_UnlockHolder.
        mh.QueueUnlockMsg(Icon("bronze"), "$msg_newrecipe", "$item_bronze");
        Host.Run(2);
        var holder = mh.transform.Find("RH_UnlockHolder");
        try
        {
            Assert.Equal(0.7f, holder.localScale.x, 3);
            // The newest message is the holder's last child.
            var msg = holder.GetChild(holder.childCount - 1);
            Assert.Equal("$msg_newrecipe", msg.Find("Topic").GetComponent<TMP_Text>().text);
            var c = new Vector3[4];
            ((RectTransform)msg.Find("Icon")).GetWorldCorners(c);
            // c[1] is the icon's top-left corner, which must sit BottomMargin from the left and
            // top edges. The icon's width must be 64 × 0.7 = 44.8 pixels at the holder's scale.
            float m = VeldeVelPlugin.BottomMargin.Value;
            Assert.Equal(m, c[1].x, 0);
            Assert.Equal(Screen.height - m, c[1].y, 0);
            Assert.Equal(64f * 0.7f, c[2].x - c[1].x, 1);
        }
        finally
        {
            // Children are destroyed from the last index down. The removal completes at the
            // frame's end, which Host.Run(1) supplies.
            for (int i = holder.childCount - 1; i >= 0; i--) Object.Destroy(holder.GetChild(i).gameObject);
            Host.Run(1);
        }
    }
}
