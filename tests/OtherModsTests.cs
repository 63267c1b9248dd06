using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using VeldeVel;
using Xunit;

/// <summary>
/// A launch of the game of its own inside the test run, with a given settings folder and other mods installed.
/// The other mods are there from the start, as in a player's install: the plugin and every mod load once per
/// game, and the compat step runs once, in the plugin's Start (Compat's presence is fixed after frame 2, and
/// type lookups by name are kept once made), so it can't be run again on the shared game of Started, which
/// loads none of them. Each launch gets a fresh AppDomain, i.e. fresh statics: its own Chainloader, plugin,
/// Harmony patches and scene, started by the same Host.Start; it is unloaded afterwards, leaving the shared
/// game untouched. Code of a launch runs in its domain and hands strings back through Out.
/// </summary>
public static class Launch
{
    public static readonly Dictionary<string, string> Out = new Dictionary<string, string>();
    public static readonly List<string> Log = new List<string>();

    public static Dictionary<string, string> Game(string configDir, string[] mods, CrossAppDomainDelegate play)
    {
        var d = AppDomain.CreateDomain("launch", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
        try
        {
            d.SetData("cfg", configDir);
            d.SetData("mods", mods);
            d.DoCallBack(Start);
            if (play != null) d.DoCallBack(play);
            d.DoCallBack(Hand);
            return (Dictionary<string, string>)d.GetData("out");
        }
        finally { AppDomain.Unload(d); }
    }

    /// <summary>A new settings folder, holding onslaught.veldevel.cfg with these lines when given.</summary>
    public static string Folder(string veldevelCfg = null)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vv-launch-" + Guid.NewGuid().ToString("N"))).FullName;
        if (veldevelCfg != null) File.WriteAllText(Path.Combine(dir, "onslaught.veldevel.cfg"), veldevelCfg);
        return dir;
    }

    private static void Start()
    {
        Paths.ConfigPath = (string)AppDomain.CurrentDomain.GetData("cfg");
        ManualLogSource.LogWritten += l => Log.Add(l);
        // Each mod's stand-in is an assembly of its own, named by its namespace's last part (TXC.SharedMap.Plugin is in
        // SharedMap): only the mods named are loaded, so the others' types stay out of the mod's lookups by name.
        foreach (var mod in (string[])AppDomain.CurrentDomain.GetData("mods"))
        {
            var ns = mod.Substring(0, mod.LastIndexOf('.'));
            Chainloader.Load(Type.GetType(mod + ", " + ns.Substring(ns.LastIndexOf('.') + 1), true));
        }
        Host.Start();
        Host.Run(10);
    }

    private static void Hand()
    {
        Out["log"] = string.Join("\n", Log);
        AppDomain.CurrentDomain.SetData("out", Out);
    }

    /// <summary>The patch classes (by full name) still patching any method.</summary>
    public static string PatchClasses(string ns) => string.Join(",", Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
        .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
        .Select(p => p.PatchMethod.DeclaringType.FullName).Where(n => n.StartsWith(ns)).Distinct().OrderBy(n => n));
}

public class OtherModsTests
{
    const string Eaqs = "EquipmentAndQuickSlots.EquipmentAndQuickSlots";

    static void RowsAndPatches()
    {
        Launch.Out["theirs"] = Launch.PatchClasses("EquipmentAndQuickSlots.");
        Launch.Out["rows"] = Player.m_localPlayer.GetInventory().GetHeight().ToString();
    }

    [Fact]
    public void EquipmentAndQuickSlotsHasItsPatchesTakenOffOrOwnsTheRows()
    {
        var mine = Launch.Game(Launch.Folder(), new[] { Eaqs }, RowsAndPatches);
        Assert.Equal("", mine["theirs"]);
        Assert.Equal("6", mine["rows"]);
        Assert.Contains("Equipment and Quick Slots found: its 1 patches were taken off", mine["log"]);

        var theirs = Launch.Game(Launch.Folder("[2. Behavior]\nEquipmentAndQuickSlotsMode = EquipmentAndQuickSlots\n"), new[] { Eaqs }, RowsAndPatches);
        Assert.Equal("EquipmentAndQuickSlots.EquipmentAndQuickSlots+Player_Awake_Patch", theirs["theirs"]);
        Assert.Equal("5", theirs["rows"]);
        Assert.Contains("this mod's equipment slots, potion belt, food slots and quiver column are off", theirs["log"]);
    }

    static void BetterUiPlay()
    {
        Launch.Out["patches"] = Launch.PatchClasses("BetterUI.");
        var hud = Hud.instance;
        Launch.Out["health"] = ((RectTransform)hud.m_healthBarRoot.transform).anchoredPosition.ToString();
        Launch.Out["stamina"] = ((RectTransform)hud.m_staminaBar2Root.transform).anchoredPosition.ToString();
        InventoryGui.instance.Show(null);
        Host.Run(3);
        var trash = InventoryGui.instance.m_player.Find("Trash").GetComponent<CanvasGroup>();
        Launch.Out["trash"] = trash.alpha + " " + trash.blocksRaycasts;
        InventoryGui.instance.Hide();
    }

    [Fact]
    public void BetterUiDuplicatesComeOffItsListedBarsStayAndTheTrashButtonHides()
    {
        var got = Launch.Game(Launch.Folder("[2. Behavior]\nBetterUIBarsLeftAlone = HealthBar\n"),
            new[] { "BetterUI.Main", "RecyclePlus.RecyclePlus" }, BetterUiPlay);
        Assert.Equal("BetterUI.Hud_Update_HudEditor_Patch", got["patches"]);
        Assert.NotEqual(new Vector2(-700f, -400f).ToString(), got["health"]);
        Assert.Equal(new Vector2(700f, -400f).ToString(), got["stamina"]);
        Assert.Equal("0 False", got["trash"]);
    }

    static void ArcheryPlay()
    {
        Launch.Out["patches"] = Launch.PatchClasses("BetterArchery.");
        var p = Player.m_localPlayer;
        var inv = p.GetInventory();
        Launch.Out["rows"] = inv.GetHeight() + " " + BetterArchery.BetterArchery.QuiverRowIndex;
        var arrows = GameScene.Craft.Item("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo).m_itemData.Clone();
        inv.AddItem(arrows, 20, 0, BetterArchery.BetterArchery.QuiverRowIndex);
        p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 10000f } });
        Host.Run(2);
        Launch.Out["graves"] = string.Join(",", UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
            .Select(c => c.name + ":" + c.GetInventory().NrOfItems()));
    }

    [Fact]
    public void BetterArcheryLeavesOneGraveAndRoomForItsQuiverRow()
    {
        var got = Launch.Game(Launch.Folder(), new[] { "BetterArchery.BetterArchery" }, ArcheryPlay);
        Assert.Equal("", got["patches"]);
        // Its recovery ran for the spawned player after the inventory was made tall enough for the
        // quiver row (4) and the two rows below it.
        Assert.Equal("7 4", got["rows"]);
        Assert.Equal("Player_tombstone:1", got["graves"]);
    }

    static void SharedMapPlay()
    {
        var me = Player.m_localPlayer.GetPlayerName();
        Input.SetKey(KeyCode.M, true); Host.Run(1); Input.SetKey(KeyCode.M, false);
        var client = TXC.SharedMap.SharedMapClient.Instance;
        client.ApplyPinOp(new TXC.SharedMap.PinOp { Type = (int)Minimap.PinType.Icon0, Pos = new Vector3(10, 0, 10), OwnerName = me });
        client.ApplyPinOp(new TXC.SharedMap.PinOp { Type = (int)Minimap.PinType.Icon1, Pos = new Vector3(-10, 0, 10), OwnerName = "Stranger" });
        client.ApplyPinOp(new TXC.SharedMap.PinOp { Type = 101, Pos = new Vector3(20, 0, -10), OwnerName = "Stranger" });
        Host.Run(2);
        var pins = Minimap.instance.GetPins();
        Color Of(Vector3 pos) => pins.First(x => x.m_pos == pos).m_iconElement.color;
        Launch.Out["mine"] = (Of(new Vector3(10, 0, 10)) == MapMarker.Swatch(MapMarker.MyColor)).ToString();
        Launch.Out["stranger"] = (Of(new Vector3(-10, 0, 10)) == TXC.SharedMap.Plugin.PublicMarkerColor.Value).ToString();
        Launch.Out["kind"] = pins.Exists(x => (int)x.m_type == 101).ToString();
        var sent = new List<string>();
        ZRoutedRpc.Sent += (to, name, args) => sent.Add(to + " " + name);
        ZRoutedRpc.instance.HandleRoutedRPC(7L, "VeldeVel_PinKindsAsk");
        Launch.Out["answer"] = string.Join(",", sent);
    }

    [Fact]
    public void SharedMapPublicPinsTakeTheirOwnersColourAndTheModsKindsAreShared()
    {
        var got = Launch.Game(Launch.Folder(), new[] { "TXC.SharedMap.Plugin" }, SharedMapPlay);
        Assert.Equal("True", got["mine"]);
        Assert.Equal("True", got["stranger"]);
        Assert.Equal("True", got["kind"]);
        Assert.Equal("7 VeldeVel_PinKindsAnswer", got["answer"]);
    }

    /// <summary>The shared game of the run has none of the other mods: nothing of theirs is looked for or taken off.</summary>
    [Fact]
    public void WithoutTheOtherModsNothingIsTouched()
    {
        Started.Up();
        Assert.DoesNotContain(Started.Log, l => l.Contains("Equipment and Quick Slots") || l.Contains("BetterUI") || l.Contains("Better Archery")
            || l.Contains("SharedMap") || l.Contains("BetterMap"));
        var owners = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).SelectMany(p => p.Owners).Distinct().ToList();
        Assert.Equal(new[] { VeldeVelPlugin.GUID }, owners);
        Assert.True(VeldeVelPlugin.EquipOn);
        Assert.Equal(Equipment.Rows + Equipment.Extra, Player.m_localPlayer.GetInventory().GetHeight());
    }
}
