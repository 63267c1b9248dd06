using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel;

/// <summary>When BetterUI (<c>zenox.betterui</c>) is loaded and <c>OtherModOverlap</c> is on, takes off those of
/// its patches that this mod's enabled features duplicate, keeps its HUD bar lookup away from the bars listed in
/// <c>BetterUIBars</c>, and hides the player panel's trash element.</summary>
internal static class OtherMods
{
  private const string BetterUiGuid = "zenox.betterui";

  /// <summary>Unpatches BetterUI's patch methods whose declaring types match this mod's enabled features, then
  /// prefixes its bar-root lookup for the listed bars, and logs what was done. Does nothing when BetterUI is
  /// absent or the setting is off.</summary>
  internal static void Settle(Harmony h)
  {
    if (!VeldeVelPlugin.OtherModOverlap.Value) return;
    PluginInfo info;
    if (!Chainloader.PluginInfos.TryGetValue(BetterUiGuid, out info) || info.Instance == null) return;
    var owner = info.Instance.GetType();
    var asm = owner.Assembly;
    var names = new HashSet<string>();
    if (VeldeVelPlugin.QualityStars.Value) { names.Add("InventoryGrid_UpdateGui_ItemLevelStars_Patch"); names.Add("HotkeyBar_UpdateIcons_ItemLevelStars_Patch"); }
    if (VeldeVelPlugin.DurabilityColors.Value) { names.Add("InventoryGrid_UpdateGui_DurabilityColor_Patch"); names.Add("HotkeyBar_UpdateIcons_DurabilityColor_Patch"); }
    // BetterUI's station hover-text patches, dropped for each station this mod handles.
    if (Stations.Chests != null && Stations.Chests.Value != Stations.SlotStyle.Off) names.Add("Container_GetHoverText_Style_Patch");
    if (Stations.Fermenter != null && Stations.Fermenter.Value != Stations.TimeStyle.Off) names.Add("Fermenter_GetHoverText_TimeLeft_Patch");
    if (Stations.Plants != null && Stations.Plants.Value != Stations.TimeStyle.Off) names.Add("Plant_GetHoverText_TimeLeft_Patch");
    if (Stations.Cooking != null && Stations.Cooking.Value != Stations.TimeStyle.Off) names.Add("CookingStation_GetHoverText_Style_Patch");
    // BetterUI's combined character stats.
    if (VeldeVelPlugin.EquipOn) names.Add("InventoryGui_UpdateCharacterStats_CombinedStats_Patch");
    var done = new List<string>();
    // The patched-method list is copied first, since unpatching inside the loop changes what
    // Harmony reports as patched.
    foreach (var m in Harmony.GetAllPatchedMethods().ToList())
    {
      if (m == null) continue;
      var info_ = Harmony.GetPatchInfo(m);
      if (info_ == null) continue;
      var todo = new List<MethodInfo>();
      foreach (var p in info_.Prefixes.Concat(info_.Postfixes).Concat(info_.Transpilers).Concat(info_.Finalizers))
      {
        var declaring = p?.PatchMethod?.DeclaringType;
        // Only BetterUI's own assembly is matched, so a same-named patch class in another mod,
        // this one included, is left alone. Every patch method of a listed class is taken off.
        if (declaring == null || declaring.Assembly != asm || !names.Contains(declaring.Name)) continue;
        // A method listed under more than one patch kind is taken off once.
        if (!todo.Contains(p.PatchMethod)) todo.Add(p.PatchMethod);
      }
      // A failed unpatch only warns, and the rest go on. The logged name drops the suffix, so
      // "Plant_GetHoverText_TimeLeft_Patch" becomes "Plant_GetHoverText_TimeLeft".
      foreach (var m2 in todo) try { h.Unpatch(m, m2); done.Add(m2.DeclaringType!.Name.Replace("_Patch", "")); }
        catch (Exception e) { Quiet.Warn($"BetterUI: could not take its patch off {m.DeclaringType?.Name}.{m.Name}: {e.Message}"); }
    }
    // Its HUD bar lookup: the bars named in BetterUIBars resolve to nothing.
    _bars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // A null setting counts as empty. Entries are trimmed and blanks dropped, so " A, ,b" gives
    // {"A", "b"}, matched without regard to case.
    foreach (var b in (VeldeVelPlugin.BetterUIBars.Value ?? "").Split(',')) if (b.Trim().Length > 0) _bars.Add(b.Trim());
    var movedOn = false;
    if (_bars.Count > 0)
      try
      {
        var gbr = AccessTools.Method(owner, "GetBarRoots", new[] { typeof(string) });
        // The prefix writes a RectTransform[] result, so it is attached only when the method
        // returns exactly that type.
        if (gbr != null && gbr.ReturnType == typeof(RectTransform[]))
        {
          h.Patch(gbr, prefix: new HarmonyMethod(typeof(OtherMods), nameof(BarRoots)));
          movedOn = true;
        }
        else VeldeVelPlugin.Log.LogWarning("BetterUI: its HUD bar lookup was not found (a newer version?); its HUD editor still moves the bars this mod places.");
      }
      catch (Exception e) { Quiet.Warn($"BetterUI HUD bars: {e.Message}"); }

    VeldeVelPlugin.Log.LogInfo("BetterUI found: " +
      (done.Count > 0 ? "its " + string.Join(", ", done.ToArray()) + " switched off (this mod draws the same)" : "no shared patches to switch off") +
      (movedOn ? "; its HUD editor no longer moves " + string.Join(", ", _bars.ToArray()) : "") + " (2. Behavior > OtherModOverlap).");
  }

  /// <summary>Prefix on BetterUI's bar-root lookup: a listed bar gets no roots, others go through.</summary>
  private static HashSet<string>? _bars;
  private static readonly RectTransform[] NoRoots = new RectTransform[0];
  private static bool BarRoots(string __0, ref RectTransform[] __result)
  {
    // Taking the bar name by position (__0) keeps the prefix independent of the parameter's name.
    // Returning true lets BetterUI's own lookup run.
    if (_bars == null || __0 == null || !_bars.Contains(__0)) return true;
    // One shared empty array stands for "no roots" and is never written to.
    __result = NoRoots;
    return false;
  }

  /// <summary>While <c>OtherModOverlap</c> and <c>InventoryBins</c> are on, the player panel's "Trash" element is
  /// made invisible and unclickable, otherwise it is shown again. The lookup is repeated when the panel changes,
  /// and at most once a second while nothing was found.</summary>
  private static Transform? _trashFor;
  private static CanvasGroup? _trash;
  private static float _trashLook;

  internal static void Tick(InventoryGui gui)
  {
    if (gui == null || gui.m_player == null) return;
    var on = VeldeVelPlugin.OtherModOverlap.Value && VeldeVelPlugin.InventoryBins.Value;
    // Looks again when the panel object changes, or when nothing was found and the one-second wait
    // has run out.
    if (!ReferenceEquals(_trashFor, gui.m_player) || (_trash == null && Time.unscaledTime >= _trashLook))
    {
      _trashFor = gui.m_player; _trash = null; _trashLook = Time.unscaledTime + 1f;
      // While off, nothing is looked up and _trash stays null. Once switched on, the next lookup
      // comes within a second.
      if (!on) return;
      var t = gui.m_player.Find("Trash");
      if (t == null) return;
      _trash = t.GetComponent<CanvasGroup>();
      // Without a CanvasGroup the element's alpha and clicks could not be switched, so one is
      // added.
      if (_trash == null) _trash = t.gameObject.AddComponent<CanvasGroup>();
    }
    if (_trash == null) return;
    var want = on ? 0f : 1f;
    // Written only when alpha differs. Raycasts and interaction follow the same switch.
    if (_trash.alpha != want) { _trash.alpha = want; _trash.blocksRaycasts = !on; _trash.interactable = !on; }
  }
}
