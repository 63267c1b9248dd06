/*
 * Harmony postfix on InventoryGui.UpdateRecipe that, when the CraftingTidy setting is on, rewrites
 * the recipe description into aligned rich-text rows and restyles the ingredient slots. The
 * reflected members are looked up once and cached in static fields. _lastOut holds the last text
 * written, so text is only reformatted when it changes. Cleared keeps row instance IDs, so dark
 * images in each row are cleared only once. Any exception is caught and logged as a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace RingHUD {
[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
 static class RecipeText_Patch {
  static private FieldInfo _desc, _reqs; static private PropertyInfo _text;
  static private string _lastOut;
  static readonly HashSet<int> Cleared = new HashSet<int>();
  /// <summary>
  /// The lazy label is 1 to 32 characters with no colon, angle bracket or newline, so the split
  /// falls at the first colon: "Armor: 12" gives "Armor" and "12".
  /// </summary>
  static readonly Regex Row = new Regex(@"^\s*([^:<>\n]{1,32}?):\s*(.+)$");

  static void Postfix(InventoryGui __instance) {
    if (!RingHUDPlugin.CraftingTidy.Value) return;
    try {
    if (_desc == null) { _desc = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription");
       _reqs = AccessTools.Field(typeof(InventoryGui), "m_recipeRequirementList"); }

    // Description block: reformat the text once per new description
    var t = _desc?.GetValue(__instance) as Component;
    if (t != null) {
      if (_text == null) _text = AccessTools.Property(t.GetType(), "text");
      var raw = _text?.GetValue(t, null) as string;
      // Skipping text equal to _lastOut keeps already formatted output from being formatted again
      // on later calls.
      if (!string.IsNullOrEmpty(raw) && raw != _lastOut) {
        _lastOut = Format(raw);
        _text.SetValue(t, _lastOut, null);
      }
    }

    // Ingredient boxes: update the slot outline and, once per row,
    // make dark non-icon images transparent.
    var reqs = _reqs?.GetValue(__instance) as GameObject[];
    if (reqs != null) foreach (var row in reqs) {
      if (row != null) {
        // Update the slot outline while the row is active.
        if (row.activeInHierarchy && row.transform is RectTransform rrt) {
          var icon = (rrt.Find("res_icon") ?? rrt.Find("icon"))?.GetComponent<Image>();
          // A slot counts as empty when its icon is missing, disabled, inactive or has no sprite.
          bool noitem = icon == null || !icon.enabled || !icon.gameObject.activeSelf || icon.sprite == null;
          SlotBorder.Show(rrt, RingHUDPlugin.InventoryHideEmptyBacks.Value, noitem);
        }
        // The ID is added before the pass runs, so each row object is processed only once.
        if (row == null || Cleared.Contains(row.GetInstanceID())) continue;
        Cleared.Add(row.GetInstanceID());
        foreach (var img in row.GetComponentsInChildren<Image>(true)) {
          if (img.name.ToLowerInvariant().Contains("icon")) continue;   // keep item icon
          if (img.sprite == null && img.color.a <= 0f) continue;        // skip invisible plain images
          var c = img.color;
          // The brightest channel decides, so (0.2, 0.3, 0.4) becomes transparent while (0.5, 0.1,
          // 0.1) stays.
          if (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.45f)              // dark = outline
            img.color = new Color(c.r, c.g, c.b, 0f);
        }
      }
    }
    } catch (Exception e) { RingHUDPlugin.Log.LogWarning("Crafting text: " + e.Message); }
  }

  internal static string Format(string raw) {
    var lines = raw.Split('\n');
    var sb = new System.Text.StringBuilder(raw.Length + 200);
    // Header mode lasts until the first blank line or the first line treated as a row.
    bool expecting = true;
    for (int i = 0; i < lines.Length; i++) {
      string l = lines[i];
      if (i > 0) sb.Append('\n');
      // first real line = stat header: italic and grey
      if (expecting && l.Trim().Length == 0) expecting = false;
      var m = Row.Match(l);
      // A match on the first line while in header mode is styled as header text, not as a row. For
      // a row, line-height=0 and the newline put the right-aligned value on the label's visual
      // line.
      if (m.Success && (!expecting || i > 0)) { expecting = false;
        sb.Append("<align=left>").Append(m.Groups[1].Value.Trim())
          .Append("<line-height=0>\n<align=right>").Append(BackpackExtras.PercentOnly(m.Groups[2].Value.Trim())).Append("<line-height=100%><align=left>");
        continue; }
      if (expecting && l.Trim().Length > 0) sb.Append("<i><color=#B9B4AC>").Append(l).Append("</color></i>");
      else sb.Append(l);
    }
    return sb.ToString();
  }
}
}
