/*
 * Starts the shared game once and checks the plugin's startup: its load line is logged, no patch
 * is reported as unapplied, each class marked HarmonyPatch really has registered patches, and a
 * MiberiaController exists.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VeldeVel;
using Xunit;

public class StartTests
{
    [Fact]
    public void EveryPatchClassAppliesAndTheHudControllerComesUpWithTheHud()
    {
        Started.Up();
        Assert.Contains(Started.Log, l => l.Contains("VeldeVel 1.1.0 loaded"));
        Assert.DoesNotContain(Started.Log, l => l.Contains("was not applied"));
        // Collects the declaring type of every prefix, postfix, transpiler and finalizer owned by
        // the plugin's GUID, across all patched methods.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
            .Where(p => p.owner == VeldeVelPlugin.GUID).Select(p => p.PatchMethod.DeclaringType).ToList();
        var classes = typeof(VeldeVelPlugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
        Assert.NotEmpty(classes);
        Assert.All(classes, t => Assert.Contains(t, applied));
        Assert.NotEmpty(Object.FindObjectsByType<MiberiaController>(FindObjectsSortMode.None));
    }
}
