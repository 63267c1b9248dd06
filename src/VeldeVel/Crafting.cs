/*
 * Groups the crafting recipe list into foldable sections, and keeps gamepad selection off hidden
 * rows. Layout reads the gui's recipe list by reflection and sorts each entry into a group by item
 * type or weapon skill. It then reorders the list to match the drawn order, places a header bar
 * for each group and stacks the shown rows beneath it. Tick turns a left click on a header into a
 * toggle of the shared Folded set, then lays out again. RecipePad_Patch compares the selected
 * index before and after the game's gamepad handler, and moves a selection that landed on an
 * inactive row.
 */
namespace VeldeVel {
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

// The crafting list groups recipes under section headers that can be folded by a click.
static class RecipeGroups {
    /// <summary>
    /// One header per group key, reused across layouts; HeadFor replaces an entry whose object is
    /// gone or sits under another root.
    /// </summary>
    static readonly Dictionary<string, Head> Heads = new Dictionary<string, Head>();
    /// <summary>
    /// Keys of folded groups, kept for as long as the static class lives; ignored while a search
    /// query is set.
    /// </summary>
    static readonly HashSet<string> Folded = new HashSet<string>();

    /// <summary>
    /// Name and Count are text components from GameText.Create, Arrow and Line are child images of
    /// Rt, and Key is the group name Tick toggles in Folded.
    /// </summary>
    class Head { public RectTransform Rt; public Component Name; public Component Count; public Image Line; public Image Arrow; public string Key; }

    // Armor, ammo, food, materials, tools and shields go by item type; weapons go by their skill.
    internal static string GroupOf(ItemDrop.ItemData it) {
        // A null item or null shared data gives "Other". Item type is checked before skill, so a
        // shield is "Shields" whatever its skill.
        ItemDrop.ItemData.SharedData d = it != null ? it.m_shared : null;
        if (d == null) return "Other";
        string type = d.m_skillType.ToString();
        switch (d.m_itemType) {
            case ItemDrop.ItemData.ItemType.Helmet:        return "Helmets";
            case ItemDrop.ItemData.ItemType.Chest:         return "Chest armor";
            case ItemDrop.ItemData.ItemType.Legs:          return "Leg armor";
            case ItemDrop.ItemData.ItemType.Shoulder:      return "Capes";
            case ItemDrop.ItemData.ItemType.Utility:       return "Belts and utility";
            case ItemDrop.ItemData.ItemType.Ammo:          case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return "Ammo";
            case ItemDrop.ItemData.ItemType.Consumable:    return "Food and meads";
            case ItemDrop.ItemData.ItemType.Material:      return "Materials";
            case ItemDrop.ItemData.ItemType.Tool:          case ItemDrop.ItemData.ItemType.Torch: return "Tools";
            case ItemDrop.ItemData.ItemType.Shield:        return "Shields";
        }
        // Trinket is matched by its enum name string rather than by a member.
        if (d.m_itemType.ToString() == "Trinket") return "Trinkets";
        // Only items whose type fell through the switch above reach here, e.g. a weapon with skill
        // Knives gives "Knives"; any skill name not listed gives "Other".
        switch (type) {
            case "Swords":        return "Swords";
            case "Axes":          return "Axes";
            case "Clubs":         return "Clubs";
            case "Knives":        return "Knives";
            case "Spears":        return "Spears";
            case "Polearms":      return "Polearms";
            case "Bows":          return "Bows";
            case "Crossbows":     return "Crossbows";
            case "ElementalMagic": case "BloodMagic": return "Staffs";
            case "Pickaxes":      case "WoodCutting": return "Tools";
            default:              return "Other";
        }
    }

    internal static void Layout(InventoryGui gui) {
        // The three field lookups are done once and cached; later calls reuse them.
        if (_list == null) {
            _list = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
            _space = AccessTools.Field(typeof(InventoryGui), "m_recipeListSpace");
            _root = AccessTools.Field(typeof(InventoryGui), "m_recipeListRoot");
        }
        IList available = _list == null ? null : _list.GetValue(gui) as IList;
        RectTransform root = available == null ? null : _root == null ? null : _root.GetValue(gui) as RectTransform;
        // Without a readable list and root, nothing is changed.
        if (root == null) return;
        float space = Convert.ToSingle(_space.GetValue(gui));
        // With grouping off or no recipes, only the headers are hidden, and rows keep the
        // positions the game gave them.
        if (!VeldeVelPlugin.CraftGroups.Value || available.Count == 0) {
            foreach (Head h in Heads.Values) if (h.Rt != null) h.Rt.gameObject.SetActive(false);
            return;
        }

        // Bucket the rows by group, and keep what is not a row or is filtered out by the search.
        if (_elem == null) {
            // Both property lookups come from the first entry's type and are cached, so every
            // entry is read through that type's properties.
            _elem = AccessTools.Property(available[0].GetType(), "InterfaceElement");
            _recipe = AccessTools.Property(available[0].GetType(), "Recipe");
        }
        Dictionary<string, List<object>> buckets = new Dictionary<string, List<object>>();
        Rest.Clear();
        foreach (object pair in available) {
            GameObject row = _elem == null ? null : _elem.GetValue(pair, null) as GameObject;
            if (row == null || row == null) { Rest.Add(pair); continue; }
            Recipe recipe = _recipe == null ? null : _recipe.GetValue(pair, null) as Recipe;
            // Rows not matching the search are deactivated here and are never repositioned below.
            if (!SearchBox.Matches(recipe)) { if (row.activeSelf) row.SetActive(false); Rest.Add(pair); continue; }
            string key = GroupOf(recipe != null && recipe.m_item != null ? recipe.m_item.m_itemData : null);
            List<object> bucket;
            if (!buckets.TryGetValue(key, out bucket)) buckets[key] = bucket = new List<object>();
            bucket.Add(pair);
        }
        // The groups follow a fixed order.
        Groups.Clear();
        // Every key GroupOf can return is in Order, so every non-empty bucket is kept, in Order's
        // sequence.
        foreach (string key in Order) { List<object> bucket; if (buckets.TryGetValue(key, out bucket)) Groups.Add(new KeyValuePair<string, List<object>>(key, bucket)); }
        // The rows go back into the list in the order they are drawn, so the keyboard and the
        // selection walk the rows exactly as they are laid out on screen: down the list, group by
        // group. Whatever is filtered away stays in the list, unselectable and out of the way.
        Shown.Clear();
        foreach (KeyValuePair<string, List<object>> g in Groups) Shown.AddRange(g.Value);
        Shown.AddRange(Rest);
        // The list is only rewritten when each entry was placed exactly once. Rows of folded
        // groups stay at their group's place, inactive, which the gamepad patch then skips.
        if (Shown.Count == available.Count) for (int i = 0; i < Shown.Count; i++) available[i] = Shown[i];
        Shown.Clear();
        Rest.Clear();
        // A search opens every group regardless of Folded.
        bool filtering = !string.IsNullOrEmpty(SearchBox.Query);

        // Header height is 46% of the row spacing, e.g. space 64 gives 29.44, rounded to 29.
        float head = Mathf.Round(space * 0.46f);
        // TopRows row spaces are left free above the first header, e.g. 1 × 64 starts y at -64; y
        // grows more negative going down.
        float y = -TopRows * space;
        // All headers are hidden first, so a group absent this time, e.g. emptied by a search,
        // leaves no bar behind.
        foreach (Head h in Heads.Values) if (h.Rt != null) h.Rt.gameObject.SetActive(false);

        foreach (KeyValuePair<string, List<object>> g in Groups) {
            Head bar = HeadFor(root, g.Key);
            bar.Rt.gameObject.SetActive(true);
            // Moving the bar last among its siblings draws it after the rows.
            bar.Rt.SetAsLastSibling();

            bool open = filtering || !Folded.Contains(g.Key);
            Tx.Size(bar.Rt, new Vector2(root.rect.width, head));
            bar.Rt.anchoredPosition = new Vector2(0f, y);

            float w = root.rect.width;

            // The group's name in gold on the left, the number of recipes on the right.
            GameText.Place(new Component[] { bar.Name }, new Vector2(-w * 0.5f + 24f + 110f, 0f), g.Key, 220f, head * 0.62f + 1f, new Color(1f, 0.72f, 0.3f, 1f));
            // Centre at 48 px from the right edge with width 60 ends the count box 18 px from the
            // right.
            GameText.Place(new Component[] { bar.Count }, new Vector2(w * 0.5f - 18f - 30f, 0f), g.Value.Count.ToString(), 60f, head * 0.55f + 1f, new Color(0.85f, 0.8f, 0.72f, 1f));

            Tx.Size(bar.Arrow.rectTransform, new Vector2(head * 0.42f, head * 0.42f));
            Tx.Anchored(bar.Arrow.rectTransform, new Vector2(-w * 0.5f + 12f, 0f));
            // Open groups show the arrow unrotated; folded ones turn it 90° about z.
            bar.Arrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, open ? 0f : 90f);

            Tx.Size(bar.Line.rectTransform, new Vector2(w - 8f, 1.5f));
            // A 1.5 px line sits just above the bar's bottom edge.
            Tx.Anchored(bar.Line.rectTransform, new Vector2(0f, -head * 0.5f + 1f));

            // Rows start right below their header, each taking one row spacing.
            y -= head;
            foreach (object pair in g.Value) {
                GameObject row = _elem == null ? null : _elem.GetValue(pair, null) as GameObject;
                if (row == null) continue;
                // SetActive is only called when the state actually differs.
                if (row.activeSelf != open) row.SetActive(open);
                // Folded rows do not advance y, so the next header moves up into their space.
                if (!open) continue;
                RectTransform rt = (RectTransform)row.transform;
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
                y -= space;
            }
        }

        float packed = 0f;
        // Any failure reading the base size leaves it at 0.
        try { packed = Convert.ToSingle(InventoryReflection.Gui("m_recipeListBaseSize") == null ? (object)0f : InventoryReflection.Gui("m_recipeListBaseSize").GetValue(gui)); } catch { }
        // The list is at least as tall as its rows, its base size and the panel around it.
        RectTransform panel = root.parent as RectTransform;
        float after = panel == null ? 0f : panel.rect.height;
        // E.g. rows ending at y = -900 with base 600 and panel 500 give 900; the floor is 10.
        float height = Mathf.Max(-y, Mathf.Max(packed, after), 10f);
        // Differences under half a unit are ignored, so an unchanged layout does not resize the
        // root again.
        if (Mathf.Abs(root.rect.height - height) > 0.5f) root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }

    /// <summary>
    /// Returns true when no mask or scroll view is found before a canvas or the top of the
    /// hierarchy, so a hit on the bar alone then counts.
    /// </summary>
    static bool InWindow(RectTransform rt, Vector2 at) {
        // The click counts only inside the nearest mask or scroll viewport above the heading;
        // the canvas ends the walk.
        for (Transform p = rt.parent; p != null; p = p.parent) {
            RectTransform r = p as RectTransform;
            if (r == null) continue;
            Rect c;
            // A mask on a transform is checked before a ScrollRect on the same one.
            if (r.GetComponent<RectMask2D>() != null || r.GetComponent<Mask>() != null) return HoverTips.Over(r, at, out c);
            ScrollRect sr = p.GetComponent<ScrollRect>();
            if (sr != null) return HoverTips.Over(sr.viewport != null ? sr.viewport : r, at, out c);
            if (p.GetComponent<Canvas>() != null) break;
        }
        return true;
    }

    internal static void Tick(InventoryGui gui) {
        // Only a left click is handled, and clicks under a popup are ignored.
        if (!VeldeVelPlugin.CraftGroups.Value || !HoverTips.LeftClick()) return;
        Vector2 at;
        if (!HoverTips.Pointer(out at) || HoverTips.UnderPopup(at, null)) return;
        foreach (Head h in Heads.Values) {
            Rect r;
            // Hidden headers, such as groups not in the current layout, cannot be clicked.
            if (h.Rt == null || !h.Rt.gameObject.activeInHierarchy) continue;
            if (!HoverTips.Over(h.Rt, at, out r)) continue;
            // A hit on a bar scrolled outside the viewport ends the check without toggling any
            // group.
            if (!InWindow(h.Rt, at)) return;
            // Remove returns false when the key was not folded, and then it is added, so each
            // click flips the state.
            if (!Folded.Remove(h.Key)) Folded.Add(h.Key);
            // Laying out right away shows or hides the group's rows at once.
            Layout(gui);
            return;
        }
    }
    static Head HeadFor(RectTransform root, string key) {
        // The cached header is reused only while its object exists and is still a child of this
        // root; otherwise a new one replaces the cache entry.
        Head h; if (Heads.TryGetValue(key, out h) && h.Rt != null && h.Rt.parent == root) return h;
        GameObject go = new GameObject("RH_Cat_" + key, typeof(RectTransform));
        go.transform.SetParent(root, false);
        h = new Head { Key = key, Rt = (RectTransform)go.transform };
        // Anchored at the top of the list.
        h.Rt.anchorMin = h.Rt.anchorMax = new Vector2(0.5f, 1f); h.Rt.pivot = new Vector2(0.5f, 1f);
        Image click = go.AddComponent<Image>();
        // A fully transparent image still catches raycasts across the whole bar.
        click.color = new Color(0f, 0f, 0f, 0f);
        click.raycastTarget = true;
        // The name is aligned to the left, the count to the right.
        h.Name = GameText.Create(go.transform, key, 16f, Color.white, true);
        h.Count = GameText.Create(go.transform, "", 14f, Color.white, false);
        foreach (Component c in new Component[] { h.Name, h.Count }) {
            if (c == null) continue;
            RectTransform t = (RectTransform)c.transform;
            t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
            PropertyInfo a = AccessTools.Property(c.GetType(), "alignment");
            // Alignment is set through reflection on whatever text component GameText made, using
            // enum members named Left and Right; a failed parse leaves the default.
            if (a != null && a.PropertyType.IsEnum) { try { a.SetValue(c, Enum.Parse(a.PropertyType, c == h.Name ? "Left" : "Right"), null); } catch { } }
        }
        GameObject arrow = new GameObject("Arrow", typeof(RectTransform));
        arrow.transform.SetParent(go.transform, false);
        h.Arrow = arrow.AddComponent<Image>();
        h.Arrow.sprite = Triangle();
        h.Arrow.color = new Color(1f, 0.72f, 0.3f, 1f);
        // Arrow and line take no raycasts, so the bar's own image is the only hit area.
        h.Arrow.raycastTarget = false;
        h.Arrow.rectTransform.anchorMin = h.Arrow.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        GameObject line = new GameObject("Line", typeof(RectTransform));
        line.transform.SetParent(go.transform, false);
        h.Line = line.AddComponent<Image>();
        h.Line.color = new Color(0.85f, 0.6f, 0.25f, 0.55f);
        h.Line.raycastTarget = false;
        h.Line.rectTransform.anchorMin = h.Line.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        Heads[key] = h;
        return h;
    }
    static Sprite _tri;
    static Sprite Triangle() {
        // The sprite is built once and cached in _tri.
        if (_tri != null) return _tri;
        const int s = 32;
        Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color32[] px = new Color32[s * s];
        for (int y = 0; y < s; y++) for (int x = 0; x < s; x++) {
            // A triangle pointing up, its edges antialiased.
            float ux = (y + 0.5f) / s, uy = (x + 0.5f) / s;
            float d = Mathf.Min((ux - 0.15f) * 0.6f - Mathf.Abs(uy - 0.5f), 0.85f - ux);
            // The factor 28.8 spreads the edge over about one pixel: d = 0 gives alpha 0.5, i.e.
            // 127, and d = 0.02 already gives 1.0, i.e. 255.
            byte a = (byte)(Mathf.Clamp01(d * 32f * 0.9f + 0.5f) * 255f);
            // Below the base the pixels stay clear, so the base edge is straight.
            px[y * s + x] = new Color32(255, 255, 255, ux < 0.15f ? (byte)0 : a);
        }
        t.SetPixels32(px);
        t.Apply();
        _tri = Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
        return _tri;
    }

    /// <summary>
    /// Alphabetical, except that "Other" comes last.
    /// </summary>
    static readonly string[] Order = new[] { "Ammo", "Axes", "Belts and utility", "Bows", "Capes", "Chest armor", "Clubs", "Crossbows", "Food and meads", "Helmets", "Knives", "Leg armor", "Materials", "Polearms", "Shields", "Spears", "Staffs", "Swords", "Tools", "Trinkets", "Other" };
    /// <summary>
    /// Shown, Rest and Groups are reused scratch lists, cleared at each layout.
    /// </summary>
    static readonly List<object> Shown = new List<object>();
    static readonly List<object> Rest = new List<object>();
    static readonly List<KeyValuePair<string, List<object>>> Groups = new List<KeyValuePair<string, List<object>>>();

    static PropertyInfo _elem;
    static PropertyInfo _recipe;
    static FieldInfo _list;
    static FieldInfo _space;
    static FieldInfo _root;
    /// <summary>
    /// Row spaces left free above the first header; set outside this class.
    /// </summary>
    internal static int TopRows;
}

/// <summary>
///  When the gamepad moves the selection onto a hidden row, the selection moves on in the same
///  direction to the next shown row, or back to where it was.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeGamepadInput")]
static class RecipePad_Patch {
    static MethodInfo _index;
    static MethodInfo _set;
    static FieldInfo _list;
    static PropertyInfo _elem;

    static int Index(InventoryGui gui) {
        // Returns -1 when the method cannot be found; false is passed when it takes one parameter.
        if (_index == null) _index = AccessTools.Method(typeof(InventoryGui), "GetSelectedRecipeIndex");
        if (_index == null) return -1;
        return Convert.ToInt32(_index.Invoke(gui, _index.GetParameters().Length == 1 ? new object[] { false } : null));
    }

    static void Prefix(InventoryGui __instance, out int __state) {
        // Any error leaves -1, and then Postfix does nothing.
        __state = -1;
        try { __state = Index(__instance); } catch { }
    }
    static void Postfix(InventoryGui __instance, int __state) {
        try {
            if (__state < 0) return;
            int now = Index(__instance);
            // An unchanged or invalid selection needs no correction.
            if (now < 0 || now == __state) return;
            // The selection landed on a hidden row: find the next shown row in the direction of
            // the move, or go back to the row it came from.
            if (_list == null) _list = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
            IList list = _list == null ? null : _list.GetValue(__instance) as IList;
            if (list == null || now >= list.Count) return;
            // Cached from the type of the first entry read.
            if (_elem == null) _elem = AccessTools.Property(list[now].GetType(), "InterfaceElement");
            if (_elem == null || IsShown(list[now])) return;
            // The scan follows the move, e.g. from 3 to 4 it checks 5, 6 and on for the first
            // active row; if none is found the selection goes back to 3.
            int dir = now > __state ? 1 : -1;
            int pick = -1;
            for (int i = now + dir; i >= 0 && i < list.Count; i += dir) if (IsShown(list[i])) { pick = i; break; }
            if (pick < 0) pick = __state;
            if (_set == null) _set = AccessTools.Method(typeof(InventoryGui), "SetRecipe", new System.Type[] { typeof(int), typeof(bool) });
            if (_set != null) _set.Invoke(__instance, new object[] { pick, true });
        } catch (Exception ex) { Quiet.Warn("Crafting list gamepad: " + ex.Message); }
    }

    static bool IsShown(object pair) {
        GameObject row = _elem.GetValue(pair, null) as GameObject;
        // This tests the row's own active flag, which Layout sets, not its state in the hierarchy.
        return row != null && row != null && row.activeSelf;
    }
}
}
