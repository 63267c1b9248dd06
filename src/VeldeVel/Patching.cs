/*
 * Harmony patches that restyle parts of the inventory screen. Opening the skills, trophies,
 * achievements or texts page calls a window fit, and the texts page is fitted again every frame.
 * Each grid redraw retints its cells and the equipment bars. The crafting list is re-sorted by
 * shown name and its rows repositioned before the recipe groups are laid out. Recipe descriptions
 * are rewritten into label/value rows through SetDesc, and the Postfix on the same method compares
 * the text on screen against the cached output to catch later rewrites by other code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // The skills, trophies, achievements and texts pages: fit the window each time
    // one of them is opened.
    [HarmonyPatch]
    internal static class OpenPage_Patch
    {
        /// <summary>
        /// Only names that AccessTools resolves on InventoryGui are yielded, so a missing method is
        /// skipped rather than breaking the patch.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new string[] { "OnOpenSkills", "OnOpenTrophies", "OnOpenAchievements", "OnOpenTexts" })
            {
                MethodInfo m = AccessTools.Method(typeof(InventoryGui), name);
                if (m != null) yield return m;
            }
        }

        static void Postfix(InventoryGui __instance)
        {
            BackpackExtras.FitNow(__instance);
        }
    }

    // The texts page keeps updating while it is open, so it is fitted every frame.
    [HarmonyPatch(typeof(TextsDialog), "Update")]
    internal static class TextsDialog_Update_Patch
    {
        /// <summary>
        /// While no InventoryGui instance is set, the null check skips fitting.
        /// </summary>
        static void Postfix()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui != null)
                BackpackExtras.FitNow(gui);
        }
    }

    // Each grid redraw: retint its cells and the equipment bars.
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class GridUpdate_Patch
    {
        static void Postfix(InventoryGrid __instance)
        {
            // Both calls share one try, so if TintNow throws, RetintBars is skipped for that
            // redraw and the exception does not escape the redraw.
            try
            {
                InventoryLayout.TintNow(__instance);
                EquipSlots.RetintBars();
            }
            catch { }
        }
    }

    // The crafting list: sorted by name, names lined up with their icons, and a
    // divider under each row; then the recipe groups are laid out.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class RecipeList_Patch
    {
        /// <summary>
        /// These reflection members are resolved on first use and kept for every later call.
        /// </summary>
        private static FieldInfo _list;
        private static FieldInfo _space;
        private static PropertyInfo _elem;

        /// <summary>
        /// The two steps sit in separate try blocks, so a failure while tidying still lets the
        /// groups be laid out over the re-sorted list.
        /// </summary>
        static void Postfix(InventoryGui __instance)
        {
            try { Tidy(__instance); }
            catch (Exception e) { Quiet.Warn("Crafting list: " + e.Message); }

            try { RecipeGroups.Layout(__instance); }
            catch (Exception e) { Quiet.Warn("Crafting groups: " + e.Message); }
        }

        static void Tidy(InventoryGui gui)
        {
            if (!VeldeVelPlugin.CraftingTidy.Value) return;

            // Both fields are looked up together but keyed on _list alone; if _list resolves to
            // null, the lookup is repeated on every call.
            if (_list == null)
            {
                _list = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
                _space = AccessTools.Field(typeof(InventoryGui), "m_recipeListSpace");
            }

            IList list = _list?.GetValue(gui) as IList;
            if (list == null || list.Count == 0) return;

            // The property is taken from the runtime type of the first entry and reused, so all
            // later lists are read as that same type.
            if (_elem == null)
                _elem = AccessTools.Property(list[0].GetType(), "InterfaceElement");

            // The shown name of each row, rich-text tags stripped, is the sort key.
            List<KeyValuePair<string, object>> rows = new List<KeyValuePair<string, object>>();
            foreach (object entry in list)
            {
                GameObject element = _elem?.GetValue(entry, null) as GameObject;
                // A row with no element, no "name" child or no text component keeps an empty key,
                // and empty keys sort before every non-empty name.
                string name = "";
                Transform label = element != null ? element.transform.Find("name") : null;
                if (label != null)
                {
                    foreach (Component comp in label.GetComponents<Component>())
                    {
                        if (comp != null && TextKind.Is(comp.GetType()))
                        {
                            name = AccessTools.Property(comp.GetType(), "text")?.GetValue(comp, null) as string ?? "";
                            break;
                        }
                    }
                }
                // Tags are removed before sorting, so "<color=red>Axe</color>" sorts as "Axe".
                rows.Add(new KeyValuePair<string, object>(Regex.Replace(name, "<[^>]*>", ""), entry));
            }

            // List.Sort is not stable, so rows whose keys compare equal may swap places between
            // redraws.
            rows.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.CurrentCultureIgnoreCase));

            float space = Convert.ToSingle(_space.GetValue(gui));
            // The same entries are put back in sorted order, and row i is placed at y = -i *
            // space; with a spacing of 32, row 3 sits at -96.
            list.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                list.Add(rows[i].Value);
                GameObject element = _elem?.GetValue(rows[i].Value, null) as GameObject;
                if (element == null) continue;

                ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -i * space);
                CentreName(element.transform);
                // Divider is only called for a row that has no child named RH_Divider.
                if (element.transform.Find("RH_Divider") == null)
                    SkillsDialog_Setup_Patch.Divider((RectTransform)element.transform);
            }
        }

        // Left-aligns the row's name and moves it level with the icon's centre.
        static void CentreName(Transform element)
        {
            // The row is left untouched unless it has both an "icon" and a "name" child.
            RectTransform icon = element.Find("icon") as RectTransform;
            if (icon == null) return;
            RectTransform name = element.Find("name") as RectTransform;
            if (name == null) return;

            foreach (Component comp in name.GetComponents<Component>())
            {
                if (comp == null || !TextKind.Is(comp.GetType())) continue;
                PropertyInfo alignment = AccessTools.Property(comp.GetType(), "alignment");
                if (alignment != null && alignment.PropertyType.IsEnum)
                {
                    // "Left" is parsed into the component's own alignment enum; if that enum has
                    // no such member, Enum.Parse throws and the alignment stays as it was.
                    try { alignment.SetValue(comp, Enum.Parse(alignment.PropertyType, "Left"), null); }
                    catch { }
                }
            }

            // Centres are compared in world space and only the vertical gap is applied: an icon
            // centre at y 100 and a name centre at y 97 move the name up 3, while gaps of 0.1 or
            // less are ignored.
            Vector3 iconCentre = icon.TransformPoint(icon.rect.center);
            Vector3 nameCentre = name.TransformPoint(name.rect.center);
            Vector3 shift = new Vector3(0f, iconCentre.y - nameCentre.y, 0f);
            if (Mathf.Abs(shift.y) > 0.1f)
                name.position += shift;
        }
    }

    // The recipe description: stat rows split into a left label and a right value,
    // the opening lines in italics, and labels handed on to the stat icons. The
    // requirement slots lose their dark backings.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class RecipeText_Patch
    {
        private static FieldInfo _desc;
        private static FieldInfo _reqs;
        private static PropertyInfo _text;

        // The last text this patch wrote itself, and what it came from.
        private static string _lastOut;
        /// <summary>
        /// Together, the raw text and the icon setting act as the key for _lastOut and _lastLabels.
        /// </summary>
        private static string _lastRaw;
        private static bool _lastIcons;
        private static List<string> _lastLabels;

        // The last text written by someone else after this patch, and its result.
        private static string _extRaw;
        /// <summary>
        /// Text found on screen that this patch did not write, with its formatted result, so an
        /// unchanged external rewrite is formatted only once.
        /// </summary>
        private static string _extOut;
        private static List<string> _extLabels;

        /// <summary>
        /// Scratch list that Format refills on each call; it is copied before being stored so
        /// cached label lists are not changed by later calls.
        /// </summary>
        private static readonly List<string> _labels = new List<string>();
        /// <summary>
        /// Instance IDs of requirement slots whose backings were already processed; entries are
        /// never removed.
        /// </summary>
        private static readonly HashSet<int> Cleared = new HashSet<int>();
        private static readonly Dictionary<int, Image> ReqIcons = new Dictionary<int, Image>();
        /// <summary>
        /// The label is 1 to 32 characters with no colon, angle bracket or newline, so it ends at
        /// the first colon: "Damage: 25" gives "Damage" and "25", while a line with a tag before
        /// its colon does not match.
        /// </summary>
        private static readonly Regex Row = new Regex("^\\s*([^:<>\\n]{1,32}?):\\s*(.+)$");

        // The icon image of a requirement slot, cached per slot.
        static Image ReqIcon(RectTransform slot)
        {
            int id = slot.GetInstanceID();
            Image cached;
            // A cached image is reused only while it still exists and is still a direct child of
            // the slot; otherwise "res_icon" is looked up before "icon".
            if (ReqIcons.TryGetValue(id, out cached) && cached != null && cached.transform.parent == slot)
                return cached;

            Transform child = slot.Find("res_icon") ?? slot.Find("icon");
            Image icon = child != null ? child.GetComponent<Image>() : null;
            if (icon != null)
            {
                // The cache is emptied completely once it holds more than 64 entries.
                if (ReqIcons.Count > 64) ReqIcons.Clear();
                ReqIcons[id] = icon;
            }
            return icon;
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // The method's instructions go to TextSet.Swap together with SetDesc.
            return TextSet.Swap(code, AccessTools.Method(typeof(RecipeText_Patch), "SetDesc"));
        }

        /// <summary>
        /// The text is reformatted only when tidying is on, the value is non-empty, a GUI instance
        /// exists and the target is the recipe description; every other write, and any write whose
        /// formatting throws, passes on unchanged.
        /// </summary>
        static void SetDesc(object target, string value)
        {
            try
            {
                if (VeldeVelPlugin.CraftingTidy.Value && !string.IsNullOrEmpty(value) && InventoryGui.instance != null)
                {
                    if (_desc == null)
                    {
                        _desc = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription");
                        _reqs = AccessTools.Field(typeof(InventoryGui), "m_recipeRequirementList");
                    }

                    if (target == _desc?.GetValue(InventoryGui.instance))
                    {
                        bool icons = VeldeVelPlugin.TooltipStatIcons.Value;
                        // Redrawing the same recipe with the same icon setting reuses _lastOut
                        // without formatting again.
                        if (value != _lastRaw || icons != _lastIcons || _lastOut == null || _lastLabels == null)
                        {
                            _lastRaw = value;
                            _lastIcons = icons;
                            string source = value;
                            try
                            {
                                // When the upgrade preview throws, the unmodified value is
                                // formatted instead.
                                if (VeldeVelPlugin.UpgradePreview.Value)
                                    source = UpgradePreview.Apply(value);
                            }
                            catch { }
                            _lastOut = Format(source, _labels);
                            _lastLabels = new List<string>(_labels);
                        }
                        value = _lastOut;
                    }
                }
            }
            catch { }
            TextSet.Write(target, value);
        }

        /// <summary>
        /// Running last among postfixes lets this one see text that other patches wrote after
        /// SetDesc.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(new string[] { "author.example.Runeforging" })]
        static void Postfix(InventoryGui __instance)
        {
            if (!VeldeVelPlugin.CraftingTidy.Value) return;

            try
            {
                if (_desc == null)
                {
                    _desc = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription");
                    _reqs = AccessTools.Field(typeof(InventoryGui), "m_recipeRequirementList");
                }

                Component desc = _desc?.GetValue(__instance) as Component;
                if (desc != null)
                {
                    if (_text == null)
                        _text = AccessTools.Property(desc.GetType(), "text");

                    string shown = _text?.GetValue(desc, null) as string;
                    List<string> shownLabels = _lastLabels;
                    // Non-empty text matching neither cached output was written by other code; it
                    // goes through the same preview and formatting, and the result is written
                    // back.
                    if (!string.IsNullOrEmpty(shown) && shown != _lastOut && shown != _extOut)
                    {
                        // Another mod rewrote the description after us: format its text too.
                        if (shown != _extRaw)
                        {
                            _extRaw = shown;
                            string source = shown;
                            try
                            {
                                if (VeldeVelPlugin.UpgradePreview.Value)
                                    source = UpgradePreview.Apply(shown);
                            }
                            catch { }
                            _extOut = Format(source, _labels);
                            _extLabels = new List<string>(_labels);
                        }
                        try { _text.SetValue(desc, _extOut, null); }
                        catch { }
                        shownLabels = _extLabels;
                    }
                    else if (shown == _extOut && _extLabels != null)
                    {
                        shownLabels = _extLabels;
                    }

                    // Labels are stored per description component for StatIcons.
                    if (shownLabels != null)
                        StatIcons.Labels[desc.GetInstanceID()] = shownLabels;

                    List<string> labels;
                    StatIcons.Labels.TryGetValue(desc.GetInstanceID(), out labels);
                    ICollection recipes = InventoryReflection.Gui("m_availableRecipes")?.GetValue(__instance) as ICollection;
                    // If the recipe list cannot be read it counts as non-empty; an empty list
                    // places icons with no labels.
                    bool anyRecipes = recipes == null || recipes.Count > 0;
                    StatIcons.Place(desc, anyRecipes ? labels : null, null);
                }

                GameObject[] reqs = _reqs?.GetValue(__instance) as GameObject[];
                if (reqs != null)
                {
                    foreach (GameObject req in reqs)
                    {
                        if (req != null && req.activeInHierarchy)
                        {
                            RectTransform slot = req.transform as RectTransform;
                            if (slot != null)
                            {
                                Image icon = ReqIcon(slot);
                                // A slot counts as empty when its icon is missing, disabled,
                                // inactive or has no sprite.
                                bool empty = icon == null || !icon.enabled || !icon.gameObject.activeSelf || icon.sprite == null;
                                SlotBorder.Show(slot, VeldeVelPlugin.InventoryHideEmptyBacks.Value, empty);
                            }
                        }

                        // Dark backings of each slot are made transparent, once per slot.
                        if (req != null && !Cleared.Contains(req.GetInstanceID()))
                        {
                            Cleared.Add(req.GetInstanceID());
                            foreach (Image img in req.GetComponentsInChildren<Image>(true))
                            {
                                if (img.name.ToLowerInvariant().Contains("icon")) continue;
                                if (img.sprite == null && img.color.a <= 0f) continue;
                                Color col = img.color;
                                if (Mathf.Max(col.r, Mathf.Max(col.g, col.b)) < 0.45f)
                                    img.color = new Color(col.r, col.g, col.b, 0f);
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Quiet.Warn("Crafting text: " + e.Message); }
        }

        // Lines up to the first blank line are the intro and go in italics; "label: value"
        // rows become a left label and a right value; short lines that have a stat icon
        // are indented. Labels that get an icon are collected into labels.
        internal static string Format(string raw, List<string> labels = null)
        {
            // The caller's list is cleared, so it holds only labels from this text.
            labels?.Clear();
            bool icons = VeldeVelPlugin.TooltipStatIcons.Value;
            string indentOpen = icons ? "<indent=1.45em>" : "";
            string indentClose = icons ? "</indent>" : "";
            string[] lines = raw.Split(new[] { '\n' }, StringSplitOptions.None);
            StringBuilder sb = new StringBuilder(raw.Length + 200);
            bool intro = true;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (i > 0) sb.Append('\n');
                // The intro ends at the first blank line, or earlier at the first row after the
                // first line.
                if (intro && line.Trim().Length == 0) intro = false;

                Match row = Row.Match(line);
                // Because of the i > 0 test, the first line is never treated as a row.
                if (row.Success && (!intro || i > 0))
                {
                    intro = false;
                    string label = row.Groups[1].Value.Trim();
                    labels?.Add(label);
                    // The label is written left-aligned and followed by a zero-height line break,
                    // so the right-aligned value shares its visual line; line height is then
                    // restored to 100%.
                    sb.Append(indentOpen).Append("<align=left>").Append(label)
                      .Append("<line-height=0>\n<align=right>").Append(BackpackExtras.PercentOnly(row.Groups[2].Value.Trim()))
                      .Append("<line-height=100%><align=left>").Append(indentClose);
                    continue;
                }

                string trimmed = line.Trim();
                if (intro && trimmed.Length > 0)
                {
                    sb.Append("<i><color=#B9B4AC>").Append(line).Append("</color></i>");
                }
                else if (!intro && trimmed.Length > 0 && trimmed.Length <= 32 && line.IndexOf('<') < 0 && StatIcons.For(trimmed) != null)
                {
                    labels?.Add(trimmed);
                    sb.Append(indentOpen).Append(line).Append(indentClose);
                }
                else
                {
                    sb.Append(line);
                }
            }
            return sb.ToString();
        }
    }
}
