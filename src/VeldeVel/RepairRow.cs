using System;
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel;

/// <summary>
/// Repair as one more entry at the top of the recipe list, with the hammer sprite from the game's own Repair button.
/// It reuses the game's recipe element prefab and calls the game's OnRepairPressed.
/// </summary>
internal static class RepairRow
{
    private static GameObject _row;
    private static CanvasGroup _rowGroup, _gameGroup;
    private static FieldInfo _btn, _panel, _prefab, _root, _list, _baseSize;
    private static PropertyInfo _elem;
    private static MethodInfo _press;

    private static CraftingStation _lastStation;
    // The game's single-item repair and its check for anything left to repair.
    private static MethodInfo _repairOne, _haveRepair;

    /// <summary>
    /// Forgetting the station lets the next arrival, even at the same station, trigger auto-repair
    /// again.
    /// </summary>
    internal static void MenuClosed() { _lastStation = null; }

    // A compiled getter for a list entry's element, built once per list type.
    private static System.Func<IList, int, GameObject> _rowAt;
    private static System.Type _rowAtFor;
    private static bool _rowAtFailed;

    /// <summary>
    /// Reads list[i].InterfaceElement through a compiled getter and falls back to reflection per
    /// call. After any failure the compiled path is not tried again.
    /// </summary>
    private static GameObject RowAt(IList list, int i)
    {
        Type t = list.GetType();
        if (!_rowAtFailed && (_rowAt == null || _rowAtFor != t))
        {
            _rowAt = null;
            _rowAtFor = t;
            try
            {
                PropertyInfo ix = t.GetProperty("Item", new Type[] { typeof(int) });
                // The getter is built only when the element property belongs to the list's item
                // type and returns a GameObject.
                if (ix != null && _elem != null && _elem.DeclaringType == ix.PropertyType && _elem.PropertyType == typeof(GameObject))
                {
                    ParameterExpression l = Expression.Parameter(typeof(IList), "l"), n = Expression.Parameter(typeof(int), "n");
                    _rowAt = Expression.Lambda<System.Func<IList, int, GameObject>>(Expression.Property(Expression.Property(Expression.Convert(l, t), ix, n), _elem), l, n).Compile();
                }
                else _rowAtFailed = true;
            }
            catch { _rowAt = null; _rowAtFailed = true; }
        }
        if (_rowAt != null) { try { return _rowAt(list, i); } catch { _rowAt = null; _rowAtFailed = true; } }
        return _elem?.GetValue(list[i], null) as GameObject;
    }

    internal static void Tick(InventoryGui gui)
    {
        // Auto-repair runs first and its errors are swallowed, so the row upkeep below still runs.
        try { AutoRepair(gui); } catch { }
        if (_btn == null)
        {
            _btn = AccessTools.Field(typeof(InventoryGui), "m_repairButton");
            _panel = AccessTools.Field(typeof(InventoryGui), "m_repairPanel");
            _prefab = AccessTools.Field(typeof(InventoryGui), "m_recipeElementPrefab");
            _root = AccessTools.Field(typeof(InventoryGui), "m_recipeListRoot");
            _list = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
            _baseSize = AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");
            _press = AccessTools.Method(typeof(InventoryGui), "OnRepairPressed");
        }
        Button gameBtn = _btn?.GetValue(gui) as Button;
        RectTransform root = _root?.GetValue(gui) as RectTransform;
        if (gameBtn == null || root == null || _press == null) return;

        bool inList = VeldeVelPlugin.RepairInList.Value;

        // Hide the game's repair panel while the list row or auto-repair takes over.
        Component gamePanel = _panel?.GetValue(gui) as Component;
        // Without a repair panel, only the button is hidden.
        GameObject holder = gamePanel != null ? gamePanel.gameObject : gameBtn.gameObject;
        if (_gameGroup == null || _gameGroup.gameObject != holder) _gameGroup = holder.GetComponent<CanvasGroup>() ?? holder.AddComponent<CanvasGroup>();
        bool merged = inList || VeldeVelPlugin.AutoRepair.Value;
        float hide = merged ? 0f : 1f;
        // Alpha doubles as the change marker, so the group is written only when the state flips.
        if (_gameGroup.alpha != hide) { _gameGroup.alpha = hide; _gameGroup.blocksRaycasts = !merged; _gameGroup.interactable = !merged; }

        // A button outside the panel is not hidden along with it, so it gets its own group.
        if (!gameBtn.transform.IsChildOf(holder.transform))
        {
            if (_btnGroup == null || _btnGroup.gameObject != gameBtn.gameObject) _btnGroup = gameBtn.GetComponent<CanvasGroup>() ?? gameBtn.gameObject.AddComponent<CanvasGroup>();
            if (_btnGroup.alpha != hide) { _btnGroup.alpha = hide; _btnGroup.blocksRaycasts = !merged; _btnGroup.interactable = !merged; }
        }

        // The row shows only while the game's own Repair button would.
        bool show = inList && gameBtn.gameObject.activeInHierarchy;
        // The row is rebuilt when the recipe root has changed.
        if (show && (_row == null || _row.transform.parent != root)) Make(gui, root, gameBtn);
        if (_row != null && _row.activeSelf != show) _row.SetActive(show);

        // Push the recipe lines down by the row.
        int shift = show ? 1 : 0;
        if (VeldeVelPlugin.CraftGroups.Value)
        {
            // Group layout does its own shifting. It is laid out again only when the top-row count
            // changes.
            if (RecipeGroups.TopRows != shift)
            {
                RecipeGroups.TopRows = shift;
                try { RecipeGroups.Layout(gui); } catch { }
            }
        }
        else if (show)
        {
            IList list = _list?.GetValue(gui) as IList;
            if (list != null && list.Count > 0)
            {
                float step = gui.m_recipeListSpace;
                if (_elem == null) _elem = AccessTools.Property(list[0].GetType(), "InterfaceElement");
                for (int i = 0; i < list.Count; i++)
                {
                    GameObject go = RowAt(list, i);
                    if (go == null || !(go.transform is RectTransform rt)) continue;
                    // With step 32 and the row shown, the first recipe sits at y = -32.
                    float y = -(i + shift) * step;
                    // A half-pixel tolerance keeps positions from being rewritten when nothing
                    // moved.
                    if (Mathf.Abs(rt.anchoredPosition.y - y) > 0.5f) rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
                }
                // The scroll content grows by the extra row, never below the base size.
                float baseSize = 0f;
                if (!_baseRefLooked)
                {
                    _baseRefLooked = true;
                    try { if (_baseSize != null && _baseSize.FieldType == typeof(float)) _baseRef = AccessTools.FieldRefAccess<InventoryGui, float>(_baseSize); }
                    catch { _baseRef = null; }
                }
                if (_baseRef != null) baseSize = _baseRef(gui);
                else { try { baseSize = Convert.ToSingle(_baseSize?.GetValue(gui) ?? 0); } catch { } }
                // With 10 recipes, step 32 and the row shown, the height is 11 * 32 = 352, unless
                // the base size is larger.
                float want = Mathf.Max(baseSize, (list.Count + shift) * step);
                if (Mathf.Abs(root.rect.height - want) > 0.5f) root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, want);
            }
        }

        if (!show || _row == null) return;
        Tx.Anchored((RectTransform)_row.transform, Vector2.zero);
        // The row dims when the game's button could not repair. Clicks are checked against that
        // button as well.
        float alpha = gameBtn.interactable ? 1f : 0.45f;
        if (_rowGroup.alpha != alpha) _rowGroup.alpha = alpha;
    }

    private static CanvasGroup _btnGroup;

    private static void Make(InventoryGui gui, RectTransform root, Button gameBtn)
    {
        // Only one row is kept, so the old one goes before a new one is made.
        if (_row != null) UnityEngine.Object.Destroy(_row);
        GameObject prefab = _prefab?.GetValue(gui) as GameObject;
        if (prefab == null) return;

        _row = UnityEngine.Object.Instantiate(prefab, root, false);
        _row.name = "RH_RepairRow";
        _row.SetActive(true);
        _rowGroup = _row.GetComponent<CanvasGroup>() ?? _row.AddComponent<CanvasGroup>();

        // The game's own hammer icon, taken from its Repair button.
        Sprite icon = null;
        // Goes through the child sprites in order and stops at one named repair or hammer. With no
        // such name, the last child sprite is used.
        foreach (Image i in gameBtn.GetComponentsInChildren<Image>(true))
            if (i != null && i.sprite != null && i.gameObject != gameBtn.gameObject)
            {
                icon = i.sprite;
                if (i.sprite.name.ToLowerInvariant().Contains("repair") || i.sprite.name.ToLowerInvariant().Contains("hammer")) break;
            }

        // Only the icon and the name matter: hover, selected and the level and durability bars stay off.
        Transform ic = _row.transform.Find("icon");
        if (ic != null)
        {
            var img = ic.GetComponent<Image>();
            if (img != null && icon != null) { img.sprite = icon; img.color = Color.white; }
        }
        Transform nm = _row.transform.Find("name");
        if (nm != null) foreach (Component t in nm.GetComponents<Component>()) if (t != null && TextKind.Is(t.GetType())) { GameText.SetText(t, "Repair"); break; }
        foreach (Transform ch in _row.transform)
        {
            string n = ch.name.ToLowerInvariant();
            if (n == "icon" || n == "name" || ch.name.StartsWith("RH_")) continue;
            // Matching is by substring, so any child whose name contains these words is switched
            // off.
            if (n.Contains("selected") || n.Contains("durability") || n.Contains("quality") || n.Contains("new")) ch.gameObject.SetActive(false);
        }

        // The repair work itself is the game's.
        Button b = _row.GetComponent<Button>() ?? _row.GetComponentInChildren<Button>();
        if (b != null)
        {
            // A fresh event drops whatever listeners came with the prefab.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() =>
                    {
                        InventoryGui g = InventoryGui.instance;
                        Button own = g != null ? _btn?.GetValue(g) as Button : null;
                        // Reads the current instance at click time and repairs only when the
                        // game's own button is interactable.
                        if (g != null && own != null && own.interactable) { try { _press.Invoke(g, null); } catch (Exception e) { Quiet.Warn("Repair: " + e.Message); } }
                    });
        }
        // The divider is added once per row.
        if (_row.transform.Find("RH_Divider") == null) SkillsDialog_Setup_Patch.Divider((RectTransform)_row.transform);
        RowHover.Register((RectTransform)_row.transform, "crafting");
    }

    // Auto-repair.
    // Repair without picking anything in the list, once each time the player arrives at a crafting station.
    // CanRepair reads the station level against the item's quality, so items the station cannot handle are counted and reported.
    private static AccessTools.FieldRef<InventoryGui, float> _baseRef;
    private static bool _baseRefLooked;

    /// <summary>
    /// Runs once per change of station. Leaving sets it to null, so coming back counts as a new
    /// arrival. An arrival while the option is off is used up all the same.
    /// </summary>
    internal static void AutoRepair(InventoryGui gui)
    {
        Player p = Player.m_localPlayer;
        CraftingStation at = p != null ? p.GetCurrentCraftingStation() : null;
        if (at == _lastStation) return;
        _lastStation = at;
        if (at == null || !VeldeVelPlugin.AutoRepair.Value) return;

        if (_repairOne == null) { _repairOne = AccessTools.Method(typeof(InventoryGui), "RepairOneItem"); _haveRepair = AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems"); }
        if (_repairOne == null || _haveRepair == null) return;

        // The pass skips what needs a higher level, so count what the station just refused as it goes.
        int done = 0;
        // Counting is on only for this pass, so the CanRepair postfix records refusals here and
        // nowhere else. The set counts each item once, however often it is checked.
        RepairLevel.TooLow.Clear();
        RepairLevel.Counting = true;
        // The cap of 100 ends the loop if the game keeps reporting repairable items.
        try { while (done < 100 && (bool)_haveRepair.Invoke(gui, null)) { _repairOne.Invoke(gui, null); done++; } }
        catch (Exception e) { Quiet.Warn("Auto repair: " + e.Message); }
        RepairLevel.Counting = false;
        int skipped = RepairLevel.TooLow.Count;
        RepairLevel.TooLow.Clear();
        // Three skipped items give "3 items need a higher level station".
        string noLevel = skipped > 0 ? (skipped == 1 ? "1 item needs" : skipped + " items need") + " a higher level station" : null;

        // With nothing repaired, only the level notice shows, with its first letter capitalized.
        if (done > 0) Toast.Show((done == 1 ? "Repaired 1 item" : "Repaired " + done + " items") + (noLevel != null ? ". " + noLevel : ""));
        else if (noLevel != null) Toast.Show(noLevel.Substring(0, 1).ToUpperInvariant() + noLevel.Substring(1));
    }
}

/// <summary>The game's own tooltip for the selected item at its current quality, set against the next level's figures.</summary>
internal static class UpgradePreview
{
    /// <summary>
    /// For each line of the next-level tooltip whose number differs from the current one,
    /// shows the current value greyed out before the new value.
    /// </summary>
    internal static string Apply(string next)
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null) return next;

        if (_sel == null) _sel = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        object selObj = _sel?.GetValue(gui);
        if (selObj == null) return next;
        if (_selItem == null) { _selItem = AccessTools.Property(selObj.GetType(), "ItemData"); _selRecipe = AccessTools.Property(selObj.GetType(), "Recipe"); }
        ItemDrop.ItemData item = _selItem?.GetValue(selObj, null) as ItemDrop.ItemData;
        Recipe recipe = _selRecipe?.GetValue(selObj, null) as Recipe;
        if (item == null || recipe == null || recipe.m_item == null) return next;

        // The tooltip at the current quality is built from the recipe's item data and compared
        // against the next level's text.
        string theirs = ItemDrop.ItemData.GetTooltip(recipe.m_item.m_itemData, item.m_quality, true, Game.m_worldLevel);
        theirs = Localize(theirs);
        if (string.IsNullOrEmpty(theirs)) return next;

        var gameCost = new System.Collections.Generic.Dictionary<string, string>();
        foreach (string line in theirs.Split('\n'))
        {
            Match m = Row.Match(line);
            // Only the first line for each label is kept.
            if (m.Success && !gameCost.ContainsKey(m.Groups[2].Value.Trim())) gameCost[m.Groups[2].Value.Trim()] = m.Groups[3].Value;
        }
        string[] lines = next.Split('\n');
        bool any = false;
        for (int i = 0; i < lines.Length; i++)
        {
            Match m = Row.Match(lines[i]);
            if (!m.Success || !gameCost.TryGetValue(m.Groups[2].Value.Trim(), out string was)) continue;
            string oldVal = Tags.Replace(was, "").Trim(), newVal = Tags.Replace(m.Groups[3].Value, "").Trim();
            if (oldVal == newVal || !HasDigit(oldVal)) continue; // only changed values that carry a number
            // "Armor: 20" against "Armor: 24" becomes the label, a grey 20, then » 24.
            lines[i] = m.Groups[1].Value + m.Groups[2].Value + ": <color=#9A948A>" + oldVal + "</color> » " + m.Groups[3].Value;
            any = true;
        }
        return any ? string.Join("\n", lines) : next;
    }

    /// <summary>
    /// A label is up to 40 characters with no colon or angle brackets. The lazy match splits at the
    /// first colon.
    /// </summary>
    private static readonly Regex Row = new Regex(@"^(\s*)([^:<>\n]{1,40}?):\s*(.+)$");
    private static readonly Regex Tags = new Regex(@"<[^>]*>");
    private static bool HasDigit(string s) { foreach (char c in s) if (c >= '0' && c <= '9') return true; return false; }

    private static FieldInfo _sel;
    private static PropertyInfo _selItem, _selRecipe;
    private static MethodInfo _localize;
    private static object _locInst;
    private static bool _locLooked;

    private static string Localize(string s)
    {
        if (!_locLooked)
        {
            _locLooked = true;
            Type t = TypeCache.ByName("Localization");
            _locInst = t != null ? AccessTools.Property(t, "instance")?.GetValue(null, null) : null;
            _localize = t != null ? AccessTools.Method(t, "Localize", new Type[] { typeof(string) }) : null;
        }
        // The lookup is retried on the next call while Localization has no instance yet.
        if (_locInst == null || _localize == null) { _locLooked = false; return s; }
        try { return _localize.Invoke(_locInst, new object[] { s }) as string ?? s; } catch { return s; }
    }
}

/// <summary>
/// Repair needs the current crafting station at or above the level the item's recipe asks for at its quality,
/// unless the no-cost cheat is on. Refused items are collected while an auto-repair pass counts them.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "CanRepair")]
internal static class RepairLevel
{
    internal static bool Counting;
    internal static readonly System.Collections.Generic.HashSet<ItemDrop.ItemData> TooLow = new System.Collections.Generic.HashSet<ItemDrop.ItemData>();

    /// <summary>
    /// This only turns a yes into a no. A refusal from the game stands.
    /// </summary>
    private static void Postfix(ItemDrop.ItemData item, ref bool __result)
    {
        if (!__result || item == null || !VeldeVelPlugin.RepairNeedsStationLevel.Value) return;
        try
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.NoCostCheat()) return; // no-cost mode keeps the game's answer
            CraftingStation cs = p.GetCurrentCraftingStation();
            Recipe r = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            if (cs == null || r == null) return;
            // Quality is clamped to at least 1 and, when a max is set, to at most the max. Quality
            // 5 with max 4 uses 4.
            int q = Mathf.Max(1, item.m_shared != null && item.m_shared.m_maxQuality > 0 ? Mathf.Min(item.m_quality, item.m_shared.m_maxQuality) : item.m_quality);
            if (cs.GetLevel(true) >= r.GetRequiredStationLevel(q)) return; // the station's own lookup, on the item's own quality
            __result = false;
            // Refused items are recorded only during an auto-repair pass.
            if (Counting) TooLow.Add(item);
        }
        catch { }
    }
}
