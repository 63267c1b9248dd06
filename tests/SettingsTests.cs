using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using VeldeVel;
using Xunit;

// Z1 and Z2 are about what a launch does to the settings folder, so each runs fresh launches of the game
// (Launch, see OtherModsTests.cs) on a folder made for it; Z3 reads the shared game's settings. Z4-Z6 are
// switched on in the settings file before a launch, as a player does, so they run on fresh launches too.
public class SettingsTests
{
    static string Value(string cfg, string key) => Regex.Match(File.ReadAllText(cfg), "^" + key + " = (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();

    [Fact]
    public void OldSettingsAreCarriedOverOnlyWhenTheNewFileIsMissing()
    {
        var dir = Launch.Folder();
        File.WriteAllText(Path.Combine(dir, "onslaught.ringhud.cfg"), "[1. Layout]\nRadius = 90\n");
        var got = Launch.Game(dir, new string[0], null);
        Assert.Equal("90", Value(Path.Combine(dir, "onslaught.veldevel.cfg"), "Radius"));
        Assert.Contains("settings carried over from the old settings file", got["log"]);

        dir = Launch.Folder("[1. Layout]\nRadius = 80\n");
        File.WriteAllText(Path.Combine(dir, "onslaught.ringhud.cfg"), "[1. Layout]\nRadius = 90\n");
        Launch.Game(dir, new string[0], null);
        Assert.Equal("80", Value(Path.Combine(dir, "onslaught.veldevel.cfg"), "Radius"));
        Assert.Equal("[1. Layout]\nRadius = 90\n", File.ReadAllText(Path.Combine(dir, "onslaught.ringhud.cfg")));
    }

    [Fact]
    public void OldDefaultsMoveOnceAndChosenValuesStay()
    {
        var dir = Launch.Folder("[1. Layout]\nRadius = 70\nThickness = 9\n\n[2. Behavior]\nSettingsRevision = 0\n");
        var cfg = Path.Combine(dir, "onslaught.veldevel.cfg");
        Launch.Game(dir, new string[0], null);
        Assert.Equal("105", Value(cfg, "Radius"));
        Assert.Equal("9", Value(cfg, "Thickness"));
        Assert.Equal("1", Value(cfg, "SettingsRevision"));
        // A value set back to an old default after the migration stays.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Radius = 105", "Radius = 70"));
        var before = File.ReadAllText(cfg);
        Launch.Game(dir, new string[0], null);
        Assert.Equal(before, File.ReadAllText(cfg));
    }

    [Fact]
    public void InternalAndHiddenSettingsAreKeptOutOfTheSettingsManager()
    {
        Started.Up();
        var config = BepInEx.Bootstrap.Chainloader.PluginInfos[VeldeVelPlugin.GUID].Instance.Config;
        int shown = 0;
        foreach (var p in config)
        {
            bool hidden = p.Value.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.Browsable == false);
            bool meant = p.Value.Description.Description.StartsWith("Internal:") || HiddenSettings.Keys.Contains(p.Key.Section + "|" + p.Key.Key);
            Assert.True(hidden == meant, p.Key.Section + "|" + p.Key.Key);
            if (!hidden) shown++;
        }
        Assert.True(shown > 0);
        Assert.Contains(config, p => p.Key.Key == "SettingsRevision" && p.Value.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.Browsable == false));
    }

    // Z4: templates, then a painted piece in textures/ shown after the reload key.
    static string Textures => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "textures");

    static void RimPixel(string key)
    {
        var rim = Minimap.instance.m_smallRoot.transform.parent.Find("BronzeRim").GetComponent<UnityEngine.UI.Image>();
        var sp = rim.sprite;
        Launch.Out[key] = sp.texture.GetPixel((int)sp.rect.center.x, (int)sp.rect.center.y).ToString();
    }

    static void PaintAndReload()
    {
        RimPixel("before");
        var tex = new Texture2D(2, 2);
        tex.LoadImage(File.ReadAllBytes(Path.Combine(Textures, "templates", "map_rim.png")));
        var red = new Color[tex.width * tex.height];
        for (int i = 0; i < red.Length; i++) red[i] = new Color(1f, 0f, 0f, 1f);
        tex.SetPixels(red);
        File.WriteAllBytes(Path.Combine(Textures, "map_rim.png"), tex.EncodeToPNG());
        Host.Run(2);
        RimPixel("unreloaded");
        Input.SetKey(KeyCode.F9, true); Host.Run(1); Input.SetKey(KeyCode.F9, false); Host.Run(1);
        RimPixel("after");
    }

    [Fact]
    public void WriteTemplatesRewritesTheTemplatesAndAPaintedPieceShowsAfterTheReloadKey()
    {
        var templates = Directory.CreateDirectory(Path.Combine(Textures, "templates")).FullName;
        File.WriteAllText(Path.Combine(templates, "grit.png"), "old");
        File.WriteAllText(Path.Combine(templates, "README.txt"), "old");
        var dir = Launch.Folder("[A. Your own textures]\nWriteTemplates = true\nReloadKey = F9\n");
        try
        {
            var got = Launch.Game(dir, new string[0], PaintAndReload);
            Assert.Equal("false", Value(Path.Combine(dir, "onslaught.veldevel.cfg"), "WriteTemplates"));
            var grit = new Texture2D(2, 2);
            Assert.True(grit.LoadImage(File.ReadAllBytes(Path.Combine(templates, "grit.png"))));
            Assert.Equal(128, grit.width);
            Assert.Contains("map_rim.png", File.ReadAllText(Path.Combine(templates, "README.txt")));
            Assert.Equal(Color.clear.ToString(), got["before"]);
            Assert.Equal(Color.clear.ToString(), got["unreloaded"]);
            Assert.Equal(new Color(1f, 0f, 0f, 1f).ToString(), got["after"]);
        }
        finally { File.Delete(Path.Combine(Textures, "map_rim.png")); }
    }

    // Z5: the FPS test switches one feature off at a time, logs its results, and the key stops it.
    static void FpsRun()
    {
        var rings = UnityEngine.Object.FindObjectsByType<MiberiaController>(FindObjectsSortMode.None)[0].GetComponent<Canvas>();
        var bars = Hud.instance.m_healthBarRoot;
        var seen = new System.Text.StringBuilder();
        char last = ' ';
        void Press() { Input.SetKey(KeyCode.F7, true); Frames.Tick(0.5f); Input.SetKey(KeyCode.F7, false); }
        Press();
        for (int i = 0; i < 340; i++)
        {
            Frames.Tick(0.5f);
            char now = !rings.enabled ? 'R' : bars.transform.localScale != Vector3.zero ? 'V' : '-';
            if (now != last) seen.Append(last = now);
        }
        Launch.Out["seen"] = seen.ToString();
        Press();
        for (int i = 0; i < 8; i++) Frames.Tick(0.5f);
        Launch.Out["stopping"] = (!rings.enabled).ToString();
        Press();
        for (int i = 0; i < 20; i++) Frames.Tick(0.5f);
        Launch.Out["stopped"] = rings.enabled + " " + (bars.transform.localScale == Vector3.zero);
    }

    [Fact]
    public void FpsTestKeySwitchesEachFeatureInTurnsLogsResultsAndStopsOnASecondPress()
    {
        var got = Launch.Game(Launch.Folder("[Z. Debug]\nFpsTestKey = F7\n"), new string[0], FpsRun);
        Assert.Equal("-R-R-R-V-V-V-", got["seen"]);
        // Ticked at 0.5 s a frame, every feature ran at 2 fps both on and off.
        var results = got["log"].Split('\n').Where(l => l.Contains("] VeldeVel result ")).ToList();
        Assert.Equal(10, results.Count);
        Assert.Equal(9, results.Count(l => l.Contains("on=2.0fps  off=2.0fps  costs=+0.0fps")));
        Assert.Contains("FPS test finished", got["log"]);
        Assert.Equal("True", got["stopping"]);
        Assert.Contains("FPS test cancelled", got["log"]);
        Assert.Equal("True True", got["stopped"]);
    }

    // Z6: the diagnostics write the HUD tree, the backpack layout and the timings to the log.
    static void Diagnose()
    {
        for (int i = 0; i < 30; i++) Frames.Tick(0.25f);
        InventoryGui.instance.Show(null);
        Host.Run(3);
        InventoryGui.instance.Hide();
        Host.Run(2);
    }

    [Fact]
    public void DiagnosticsWriteTheTreesAndTimingsToTheLog()
    {
        var got = Launch.Game(Launch.Folder("[Z. Debug]\nLogHudTree = true\nLogPanelTree = true\nLogTiming = true\n"), new string[0], Diagnose);
        var log = got["log"];
        // LogHudTree: the minimap's tree with its small root marked, and the bottom-left corner's graphics.
        Assert.Contains("VeldeVel maptree   > small  [RectTransform, CanvasRenderer, Image]", log);
        Assert.Matches(@"VeldeVel corner \S*/healthpanel/food0  Image at=\(\d+,\d+\)", log);
        // LogPanelTree: the backpack's layout, the first time it opens.
        Assert.Contains("VeldeVel backpack panel layout (LogPanelTree):\n  grid width 8,", log);
        Assert.Contains("    PlayerGrid ", log);
        Assert.DoesNotContain("background copied: none", log);
        // LogTiming: every 5 s the frame rate, the slowest frame (the 0.25 s frames) and the mod's parts.
        Assert.Matches(@"VeldeVel t=5s fps=\d+ slowestFrameMs=250\.0 modWorstMs=[\d.]+ ms/frame:.* ringsAndBar=[\d.]+", log);
    }
}
