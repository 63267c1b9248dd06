using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel;

/// <summary>
/// A live text box in the row beside the crafting tab. It is a copy of the
/// game's own Chat.m_input field. Filtering is done by a Harmony prefix on
/// InventoryGui.AddRecipeToList, and the panel is refreshed whenever the text
/// changes.
/// </summary>
internal static class SearchBox
{
    private static GameObject _go;
    private static Component _field;
    private static PropertyInfo _text;
    private static PropertyInfo _focused;
    private static MethodInfo _refresh;
    private static string _query = "";
    private static string _applied = "";
    /// <summary>
    /// One shared argument array, so a refresh allocates none.
    /// </summary>
    private static readonly object[] RefreshArgs = { false };
    /// <summary>
    /// Starts far back, so the first Tick counts as a reopening.
    /// </summary>
    private static int _lastFrame = -10;
    private static readonly Vector3[] CraftCorners = new Vector3[4];
    private static readonly Vector3[] TabCorners = new Vector3[4];
    /// <summary>
    /// Time.frameCount is never -1, so the first read always computes.
    /// </summary>
    private static int _focusFrame = -1;
    private static bool _focusVal;

    internal static string Query => _query;

    /// <summary>Whether the recipe's localized item name contains the current
    /// query. An empty query matches everything.</summary>
    internal static bool Matches(Recipe recipe)
    {
        var q = _query;
        if (string.IsNullOrEmpty(q))
        {
            return true;
        }
        // With a query set, a recipe without an item never matches.
        if (recipe == null || recipe.m_item == null)
        {
            return false;
        }
        var name = HoverTips.Localize(recipe.m_item.m_itemData?.m_shared?.m_name ?? "") ?? "";
        return name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Whether the box has keyboard focus this frame. The answer is cached
    /// once per frame.
    /// </summary>
    internal static bool Focused
    {
        get
        {
            if (_field == null || _go == null)
            {
                return false;
            }
            // The key prefixes can ask many times per frame, and caching keeps the reflected
            // isFocused read to once per frame.
            var f = Time.frameCount;
            if (f == _focusFrame)
            {
                return _focusVal;
            }
            _focusFrame = f;
            // Reset before the active check, so an inactive box is cached as not focused for the
            // rest of the frame.
            _focusVal = false;
            if (!_go.activeInHierarchy)
            {
                return false;
            }
            try
            {
                _focusVal = _focused != null && (bool)_focused.GetValue(_field, null);
            }
            catch
            {
                _focusVal = false;
            }
            return _focusVal;
        }
    }

    private static PropertyInfo _colorP;
    private static PropertyInfo _gradOn;
    private static Component _gradChecked;
    private static int _gradAt;

    /// <summary>
    /// Colours the recipe name like the crafting station name when that is
    /// tinted, and a warm orange otherwise. A vertex gradient on the name is
    /// switched off, re-checked every ten frames.
    /// </summary>
    private static void RecipeNameColour(InventoryGui gui)
    {
        var nameC = InventoryReflection.Gui("m_recipeName")?.GetValue(gui) as Component;
        var craftC = InventoryReflection.Gui("m_craftingStationName")?.GetValue(gui) as Component;
        if (nameC == null)
        {
            return;
        }
        // Looked up from the first name component's type and reused while found.
        if (_colorP == null)
        {
            _colorP = AccessTools.Property(nameC.GetType(), "color");
            _gradOn = AccessTools.Property(nameC.GetType(), "enableVertexGradient");
        }
        if (_colorP == null)
        {
            return;
        }
        var want = new Color(1f, 0.72f, 0.3f);
        try
        {
            if (craftC != null)
            {
                if (craftC is Graphic g)
                {
                    var c = g.color;
                    // The station colour counts as a tint when any channel is below 0.97. For
                    // example, (1, 1, 0.9) is used, while pure white keeps the orange.
                    if (c.r < 0.97f || c.g < 0.97f || c.b < 0.97f)
                    {
                        want = c;
                    }
                }
                else
                {
                    var c = _colorP.GetValue(craftC, null);
                    if (c is Color col && (col.r < 0.97f || col.g < 0.97f || col.b < 0.97f))
                    {
                        want = col;
                    }
                }
            }
            // Checked at once when the name component changes, otherwise at most every ten frames.
            if (_gradOn != null && (!ReferenceEquals(nameC, _gradChecked) || Time.frameCount >= _gradAt))
            {
                _gradChecked = nameC;
                _gradAt = Time.frameCount + 10;
                if ((bool)_gradOn.GetValue(nameC, null))
                {
                    _gradOn.SetValue(nameC, false, null);
                }
            }
            if (nameC is Graphic gn)
            {
                // Written only when it differs.
                if (gn.color != want)
                {
                    gn.color = want;
                }
            }
            else
            {
                var c = _colorP.GetValue(nameC, null);
                if (!(c is Color col && col == want))
                {
                    _colorP.SetValue(nameC, want, null);
                }
            }
        }
        catch
        {
        }
    }

    internal static void Tick(InventoryGui gui)
    {
        // Colour and station level run before the search switch is read, so they keep working with
        // search off.
        RecipeNameColour(gui);
        try
        {
            StationLevel.Tick(gui);
        }
        catch (Exception e)
        {
            Quiet.Warn("Station level: " + e.Message);
        }
        // Tick stops while the panel is closed; a gap of more than two frames
        // means it was reopened, so the last search is dropped.
        if (Time.frameCount - _lastFrame > 2 && _query.Length > 0)
        {
            Clear(gui);
        }
        _lastFrame = Time.frameCount;

        // With search switched off the box is hidden and any filter dropped, so the full list
        // comes back.
        if (!VeldeVelPlugin.CraftSearch.Value)
        {
            if (_go != null)
            {
                _go.SetActive(false);
            }
            if (_query.Length > 0)
            {
                Clear(gui);
            }
            return;
        }
        var craft = InventoryReflection.Gui("m_crafting")?.GetValue(gui) as RectTransform;
        var tab = InventoryReflection.Gui("m_tabCraft")?.GetValue(gui) as Button;
        if (craft == null || tab == null)
        {
            return;
        }

        // Parented to the crafting tab's row, and rebuilt if that row changes.
        if (_go == null || _go.transform.parent != tab.transform.parent)
        {
            Make(tab.transform.parent);
        }
        // Make leaves _go null when the chat field is not there, and it is tried again next Tick.
        if (_go == null)
        {
            return;
        }
        bool show = craft.gameObject.activeInHierarchy && tab.gameObject.activeInHierarchy;
        if (_go.activeSelf != show)
        {
            _go.SetActive(show);
        }
        if (!show)
        {
            return;
        }

        var rt = (RectTransform)_go.transform;
        var cc = CraftCorners;
        craft.GetWorldCorners(cc);
        var tc = TabCorners;
        ((RectTransform)tab.transform).GetWorldCorners(tc);
        // The box sits 24px in from the crafting panel's right edge, is
        // vertically centred on the tab and nudged up by 5px.
        var tabRt = (RectTransform)tab.transform;
        float tabH = tabRt.rect.height;
        // The box is 180 wide and 12 shorter than the tab.
        Tx.Size(rt, new Vector2(180f, tabH - 12f));
        // The centre x is the panel's right edge less 24px and half the box width, both scaled.
        // With an edge at 1000, scale 1 and width 180, that gives 886.
        var want = new Vector3(
            cc[2].x - 24f * rt.lossyScale.x - rt.rect.width * 0.5f * rt.lossyScale.x,
            (tc[0].y + tc[1].y) * 0.5f + 5f * rt.lossyScale.y, rt.position.z);
        Vector3 now = rt.TransformPoint(rt.rect.center);
        var d = want - now;
        d.z = 0f;
        // Moved only when more than 0.5 units off (0.25 squared), so tiny drift is ignored.
        if (d.sqrMagnitude > 0.25f)
        {
            rt.position += d;
        }

        // Trimmed, so a whitespace-only entry counts as no search and matches everything.
        var text = (_text?.GetValue(_field, null) as string ?? "").Trim();
        _query = text;
        // The panel is rebuilt only when the trimmed text changes, not every frame.
        if (text != _applied)
        {
            _applied = text;
            Refresh(gui);
        }
    }

    private static void Clear(InventoryGui gui)
    {
        _query = "";
        try
        {
            if (_field != null)
            {
                _text?.SetValue(_field, "", null);
            }
        }
        catch
        {
        }
        // Rebuilds only when a filter was in effect.
        if (_applied.Length > 0)
        {
            _applied = "";
            Refresh(gui);
        }
    }

    private static void Refresh(InventoryGui gui)
    {
        if (_refresh == null)
        {
            // Looked up on first use. If it is not found, the refresh is skipped and the lookup is
            // tried again next time.
            _refresh = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
        }
        try
        {
            _refresh?.Invoke(gui, RefreshArgs);
        }
        catch (Exception e)
        {
            Quiet.Warn("Search: " + e.Message);
        }
    }

    private static void Make(Transform row)
    {
        if (_go != null)
        {
            // The old copy is destroyed before a new one is made in the new row.
            UnityEngine.Object.Destroy(_go);
        }
        _go = null;
        _field = null;
        Component source = null;
        try
        {
            // The source is the chat Terminal's input field, and without a chat instance no box is
            // made.
            source = AccessTools.Field(typeof(Terminal), "m_input")?.GetValue(Chat.instance) as Component;
        }
        catch
        {
        }
        if (source == null)
        {
            return;
        }
        _go = UnityEngine.Object.Instantiate(source.gameObject, row, false);
        _go.name = "RH_CraftSearch";
        _go.SetActive(true);
        // The field has the same component type as the chat source, so its members are reached by
        // reflection.
        _field = _go.GetComponent(source.GetType());
        var ft = _field.GetType();
        _text = AccessTools.Property(ft, "text");
        _focused = AccessTools.Property(ft, "isFocused");
        // Fresh, empty events, so the copy does not call the chat field's
        // handlers.
        foreach (var cb in new[] { "onValueChanged", "onEndEdit", "onSubmit", "onSelect", "onDeselect" })
        {
            var p = AccessTools.Property(ft, cb);
            if (p != null && p.CanWrite)
            {
                try
                {
                    p.SetValue(_field, Activator.CreateInstance(p.PropertyType), null);
                }
                catch
                {
                }
            }
        }
        // Every other behaviour copied from the chat field is switched off;
        // only the field itself, graphics and layout elements stay on.
        foreach (var m in _go.GetComponents<MonoBehaviour>())
        {
            if (m != null && m != _field && !(m is Graphic) && !(m is LayoutElement))
            {
                m.enabled = false;
            }
        }
        try
        {
            _text?.SetValue(_field, "", null);
        }
        catch
        {
        }
        var trt = (RectTransform)_go.transform;
        // Pivot and anchors centred, so Tick can place the box by its centre.
        var mid = new Vector2(0.5f, 0.5f);
        trt.pivot = mid;
        trt.anchorMax = trt.anchorMin = mid;

        // No colour transitions on hover or focus.
        if (_field is Selectable sel)
        {
            sel.transition = Selectable.Transition.None;
        }
        // Canvas groups under the copy are made fully opaque.
        foreach (var g in _go.GetComponentsInChildren<CanvasGroup>(true))
        {
            g.alpha = 1f;
        }
        // A rounded, sliced plate replaces the chat field's background.
        var boxImg = _go.GetComponent<Image>() ?? _go.AddComponent<Image>();
        boxImg.sprite = BackpackExtras.PlateSprite(VeldeVelPlugin.CornerStyle.Rounded);
        boxImg.type = Image.Type.Sliced;
        boxImg.color = Color.white;
        boxImg.enabled = true;
        boxImg.pixelsPerUnitMultiplier = 1.6f;
        // Font and material from the recipe description, when the text
        // components are of the same type.
        try
        {
            var desc = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription")?.GetValue(InventoryGui.instance) as Component;
            foreach (var name in new[] { "textComponent", "placeholder" })
            {
                var c = AccessTools.Property(ft, name)?.GetValue(_field, null) as Component;
                if (c is null)
                {
                    continue;
                }
                var ct = c.GetType();
                // Font and material are copied only when the types match, while size and
                // auto-sizing change either way.
                if (desc != null && desc.GetType() == ct)
                {
                    foreach (var f in new[] { "font", "fontSharedMaterial" })
                    {
                        var p = AccessTools.Property(ct, f);
                        if (p != null && p.CanWrite)
                        {
                            try { p.SetValue(c, p.GetValue(desc, null), null); } catch { }
                        }
                    }
                }
                // Half the chat field's size plus two, with auto-sizing off.
                var fs = AccessTools.Property(ct, "fontSize");
                if (fs != null)
                {
                    // For example, a size of 32 becomes 18.
                    fs.SetValue(c, Convert.ToSingle(fs.GetValue(c, null)) * 0.5f + 2f, null);
                }
                var ap = AccessTools.Property(ct, "enableAutoSizing");
                if (ap != null)
                {
                    ap.SetValue(c, false, null);
                }
            }
        }
        catch (Exception e)
        {
            Quiet.Warn("Search font: " + e.Message);
        }
        // Placeholder reads "Search", dimmed.
        try
        {
            var ph = AccessTools.Property(ft, "placeholder")?.GetValue(_field, null) as Component;
            if (ph is object)
            {
                AccessTools.Property(ph.GetType(), "text")?.SetValue(ph, "Search", null);
                if (ph is Graphic g)
                {
                    g.color = new Color(0.72f, 0.68f, 0.62f, 0.7f);
                }
            }
        }
        catch
        {
        }
    }
}

/// <summary>
/// Filters the vanilla list by what is typed in <see cref="SearchBox"/>.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
internal static class SearchFilter_Patch
{
    private static bool Prefix(Recipe recipe)
    {
        var q = SearchBox.Query;
        // An empty query, a null recipe or a null item lets the recipe be added as usual.
        // Otherwise, returning false skips adding it.
        if (string.IsNullOrEmpty(q) || recipe == null || recipe.m_item == null)
        {
            return true;
        }
        var name = HoverTips.Localize(recipe.m_item.m_itemData?.m_shared?.m_name ?? "") ?? "";
        return name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

/// <summary>
/// While the player is typing, the game's ZInput key and button checks read
/// as not pressed. Escape keeps its job.
/// </summary>
internal static class SearchKeys
{
    internal static void Patch(Harmony h)
    {
        var zi = TypeCache.ByName("ZInput");
        if (zi == null)
        {
            return;
        }
        int n = 0;
        foreach (var m in zi.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static))
        {
            if (m.ReturnType != typeof(bool) || m.IsGenericMethod)
            {
                continue;
            }
            if (m.Name != "GetButtonDown" && m.Name != "GetButton" && m.Name != "GetButtonUp" &&
                m.Name != "GetKeyDown" && m.Name != "GetKey" && m.Name != "GetKeyUp")
            {
                continue;
            }
            var ps = m.GetParameters();
            var pt = ps.Length > 0 ? ps[0].ParameterType : null;
            // The prefix is chosen by the first parameter's type. String names go to a button
            // prefix by call kind (down as 1, held as 2, up as 0), KeyCode goes to PrefixKey, and
            // any other type or no parameter goes to PrefixOther.
            var pre = pt == typeof(string)
                ? (m.Name == "GetButtonDown" ? "PrefixDown" : m.Name == "GetButton" ? "PrefixHeld" : "PrefixButton")
                : pt == typeof(KeyCode) ? "PrefixKey" : "PrefixOther";
            try
            {
                h.Patch(m, prefix: new HarmonyMethod(typeof(SearchKeys), pre));
                n++;
            }
            catch
            {
            }
        }
        // A patch that fails is skipped, and the count covers only the ones applied.
        VeldeVelPlugin.Log.LogInfo($"Crafting search: {n} game key checks held back while typing.");
    }

    /// <summary>
    /// Naming a boat also counts as typing, so the same checks are held back then.
    /// </summary>
    private static bool Typing => SearchBox.Focused || BoatNames.Naming;

    /// <summary>The Sit and AutoPickup buttons read the mod's own key
    /// bindings instead of the game's; while typing they read as not
    /// pressed.</summary>
    private static bool Sit(string btn, int how, ref bool __result)
    {
        // Returns true only when it has set __result itself, and the caller then skips the game's
        // check.
        KeyCode key;
        if (btn == "Sit")
        {
            key = VeldeVelPlugin.SitKey.Value;
        }
        else if (btn == "AutoPickup")
        {
            key = VeldeVelPlugin.AutoPickupKey.Value;
        }
        else
        {
            return false;
        }
        // A key of None leaves the button to the game's own binding.
        if (key == KeyCode.None)
        {
            return false;
        }
        // Mode 2 reads the key as held and mode 1 as just pressed. Mode 0, the button-up check,
        // always reads false for these two buttons.
        __result = !Typing && (how == 2 ? Bisect.KeyHeld(key) : how == 1 ? Bisect.KeyDown(key) : false);
        return true;
    }

    private static bool PrefixDown(string __0, ref bool __result) => Button(__0, 1, ref __result);
    private static bool PrefixHeld(string __0, ref bool __result) => Button(__0, 2, ref __result);
    private static bool PrefixButton(string __0, ref bool __result) => Button(__0, 0, ref __result);

    private static bool Button(string btn, int how, ref bool __result)
    {
        // A Harmony prefix that returns false skips the game's method, so __result stands as set
        // here.
        if (btn != null && Sit(btn, how, ref __result))
        {
            return false;
        }
        if (!Typing)
        {
            return true;
        }
        // Any button whose name contains "Escape", in any case, still reaches the game while
        // typing.
        if (btn != null && btn.IndexOf("Escape", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }
        __result = false;
        return false;
    }

    private static bool PrefixKey(KeyCode __0, ref bool __result)
    {
        if (!Typing)
        {
            return true;
        }
        if (__0 == KeyCode.Escape)
        {
            return true;
        }
        __result = false;
        return false;
    }

    /// <summary>
    /// This prefix cannot tell which key is asked for, so while typing every such check reads
    /// false, Escape included.
    /// </summary>
    private static bool PrefixOther(ref bool __result)
    {
        if (!Typing)
        {
            return true;
        }
        __result = false;
        return false;
    }
}
