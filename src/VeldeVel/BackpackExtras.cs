/*
 * Drives the extra behaviour of the inventory screen from one per-frame Tick: a darkening vignette
 * behind the menu, a restyled item tooltip with aligned label and value columns that is kept
 * inside the screen, extra page tabs with one-click switching, the skills, trophies, achievements
 * and compendium pages fitted over the crafting panel, and tidied crafting rows. Tick calls each
 * step in a fixed order, each inside its own try, so an exception in one step is logged through
 * Fail and the later steps still run. State lives in static fields and caches keyed by instance
 * id; when the InventoryGui instance changes, Tick drops the per-screen caches and page records so
 * they are found again from the new hierarchy. The game's UI parts are found through reflection on
 * field names, object names and persistent click-method names. The on-screen clamp for tooltips
 * runs separately, from Canvas.willRenderCanvases, once Tooltip has hooked it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel;

/// <summary>
/// Extras for the inventory screen: dim the screen while it is open, dress the item tooltip
/// in a framed plate with aligned stat columns, add page tabs, and dock the info pages
/// INSIDE the crafting page instead of floating them beside it. Every piece of the game's UI
/// is looked up by name or by walking the component list of the object.
/// </summary>
internal static partial class BackpackExtras
{
    /// <summary>
    /// The vignette's full-screen rect, created on the root canvas the first time the menu is open
    /// with a positive strength; after that, frames only switch it on or off and recolour it.
    /// </summary>
    private static RectTransform _vig;
    private static Image _vigImg;
    private static Sprite _vigSprite;
    /// <summary>
    /// Set by the first LookForTips call, so the reflection scan of the tooltip type runs once even
    /// when it finds nothing.
    /// </summary>
    private static bool _tipLooked;
    /// <summary>
    /// Recipe list root and row spacing fields of InventoryGui, looked up by name on the first Rows
    /// call and reused.
    /// </summary>
    private static System.Reflection.FieldInfo _fListRoot;
    private static System.Reflection.FieldInfo _fListSpace;
    /// <summary>
    /// The InventoryGui seen last; a different instance makes Tick reset every cache that points
    /// into the old hierarchy.
    /// </summary>
    private static InventoryGui _gui;
    /// <summary>
    /// The game's own recipe row spacing, read once per InventoryGui; -1 marks it as not read yet,
    /// so Rows captures it before it starts scaling.
    /// </summary>
    private static float _space0 = -1f;
    /// <summary>
    /// Instance ids of tooltips that already had StyleTip's one-time styling; later passes over
    /// them only redo the columns.
    /// </summary>
    private static readonly HashSet<int> Plated = new HashSet<int>();

    public static void Tick()
    {
        InventoryGui gui = InventoryGui.instance;
        // open needs both a live instance and the game reporting the screen as visible; the
        // vignette step below runs either way so that it can hide itself when the menu closes.
        var open = gui != null && InventoryGui.IsVisible();

        // Sub.Start returns a value that the matching Sub.Stop takes back together with a label;
        // the same pair brackets most steps below.
        long t = Sub.Start();
        try { Vignette(gui, open); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.vignette", t);

        // With the screen closed, only the steps that clean up after the menu or must keep running
        // are called, each in its own try, and the rest of Tick is skipped.
        if (!open)
        {
            RepairRow.MenuClosed();
            try { CharViewer.Hide(); } catch (Exception e) { Fail(e); }
            try { Grids.TipTick(); } catch (Exception e) { Fail(e); }
            try { MapMarker.PickerTick(); } catch (Exception e) { Fail(e); }
            try { Transmog.MenuTick(); } catch (Exception e) { Fail(e); }
            return;
        }

        // A new screen instance means cached objects may belong to the old hierarchy, so styled
        // ids, cleared crafting images, the crafting CanvasGroup, the tab scan and every page's
        // root, frame and flags are reset and rediscovered on the next steps.
        if (gui != _gui) { _gui = gui; _space0 = -1f; Plated.Clear(); CraftCleared.Clear(); _craftGroup = null; _tabsLooked = false;
            foreach (Page p in Pages) { p.Root = null; p.Box = null; p.Moved = false; p.Stretched = false; p.DlgLooked = false; } }

        // The steps below run in this order on every frame the screen is open; the order matters
        // where a later step reads what an earlier one changed, such as Tabs reading the page
        // roots that Skills fills in.
        t = Sub.Start();
        try { Tooltip(); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.tooltipPlate", t);
        t = Sub.Start();
        try { Rows(gui); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.rows", t);
        t = Sub.Start();
        try { RepairRow.Tick(gui); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.repairRow", t);
        t = Sub.Start();
        try { SearchBox.Tick(gui); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.searchBox", t);
        t = Sub.Start();
        try { BatchCraft.Tick(gui); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.batchCraft", t);
        // This step is not bracketed by Sub.Start and Sub.Stop, unlike its neighbours.
        try { OtherMods.Tick(gui); } catch (Exception e) { Fail(e); }
        t = Sub.Start();
        try { RecipeGroups.Tick(gui); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.recipeGroups", t);
        t = Sub.Start();
        try { CraftBacks(gui); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.craftBacks", t);
        t = Sub.Start();
        try { Skills(gui); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.skills", t);
        t = Sub.Start();
        try { Tabs(gui); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.tabs", t);
        t = Sub.Start();
        try { CharViewer.Tick(); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.viewer", t);
        t = Sub.Start();
        try { Grids.TipTick(); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.gridTips", t);
        t = Sub.Start();
        try { RowHover.Tick(); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.rowHover", t);
        t = Sub.Start();
        try { MapMarker.PickerTick(); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.mapPicker", t);
        t = Sub.Start();
        try { BeltClicks.SplitTick(gui); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.split", t);
        t = Sub.Start();
        try { Bins.Tick(gui); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.bins", t);
        t = Sub.Start();
        try { PotionBelt.MenuTick(); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.potionBelt", t);
        t = Sub.Start();
        try { QuiverColumn.MenuTick(); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.quiver", t);
        t = Sub.Start();
        try { FoodColumn.MenuTick(); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.foodColumn", t);
        t = Sub.Start();
        try { Transmog.MenuTick(); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.transmog", t);
        t = Sub.Start();
        try { PvpButton.Tick(); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.pvp", t);
        t = Sub.Start();
        try { PartyPanel.MenuTick(); } catch (Exception e) { Fail(e); }
        Sub.Stop("bp.party", t);
    }

    /// <summary>
    /// Keys of exceptions already logged by Fail, so the same failure repeating every frame reaches
    /// the log once.
    /// </summary>
    private static readonly HashSet<string> Failed = new HashSet<string>();

    private static void Fail(Exception e)
    {
        // The key is the exception type plus its message; the stack trace is not part of it, so
        // the same error thrown from different places logs only once.
        var key = e.GetType().Name + ": " + e.Message;
        // Once the set holds more than 64 keys nothing further is logged, which bounds both the
        // set and the log; HashSet.Add returning false means this key was logged before.
        if (Failed.Count > 64 || !Failed.Add(key)) return;
        VeldeVelPlugin.Log.LogWarning("Backpack extras: " + key + "\n" + e.StackTrace);
    }

    // Vignette: a full-screen black radial that fades in with the menu.

    private static void Vignette(InventoryGui gui, bool open)
    {
        // The configured strength is both the switch and the darkness: at 0 or below the vignette
        // is not built, or is hidden; above 1 it is clamped to full opacity.
        var k = VeldeVelPlugin.BackpackVignette.Value;
        if (_vig == null)
        {
            // Creation waits for an open menu, a positive strength and a gui with a parent Canvas,
            // so nothing is built for a menu that is never shown.
            if (!open || k <= 0f || gui == null) return;
            var canvas = gui.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            var go = new GameObject("RH_BackpackVignette", typeof(RectTransform));
            // Parented to the root canvas and made its first child, so it draws before, and
            // therefore beneath, every other child of that canvas, the inventory included.
            go.transform.SetParent(canvas.rootCanvas.transform, false);
            go.transform.SetAsFirstSibling();
            _vig = (RectTransform)go.transform;
            // Anchors spanning 0..1 with zero offsets make the rect fill the whole canvas at any
            // resolution.
            _vig.anchorMin = Vector2.zero;
            _vig.anchorMax = Vector2.one;
            _vig.offsetMin = _vig.offsetMax = Vector2.zero;
            _vigImg = go.AddComponent<Image>();
            // Not a raycast target, so clicks pass through the dark layer to whatever lies behind
            // it.
            _vigImg.raycastTarget = false;
            _vigImg.sprite = VigSprite();
        }
        // Tx.Active receives the on state every frame, including frames where the menu has just
        // closed.
        var on = open && k > 0f;
        Tx.Active(_vig.gameObject, on);
        if (!on) return;
        // Pure black with alpha k; the sprite's own alpha carries the radial falloff, so a pixel's
        // final darkness is k times the sprite alpha. The colour is written only when it differs
        // from the current one.
        var c = new Color(0f, 0f, 0f, Mathf.Clamp01(k));
        if (_vigImg.color != c) _vigImg.color = c;
    }

    private static Sprite VigSprite()
    {
        // The sprite is generated once and kept for the rest of the session.
        if (_vigSprite != null) return _vigSprite;
        const int S = 256;
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[S * S];
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // u and v map pixel centres onto -1..1. Example: x=0 gives (0.5/256)·2−1 ≈ −0.996
                // and x=255 gives about +0.996.
                float u = (x + 0.5f) / S * 2f - 1f, v = (y + 0.5f) / S * 2f - 1f;
                // Weighting u² by 0.85 makes the falloff an ellipse wider than it is tall; the
                // centre has r=0 and a corner about √(0.85+1) ≈ 1.36.
                float r = Mathf.Sqrt(u * u * 0.85f + v * v);
                // Smooth ramp from radius 0.25 to radius 1.3: inside 0.25 t is 0, at 1.3 and
                // beyond it is 1.
                float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((r - 0.25f) / 1.05f));
                // Remapped to 0.35..1 so even the centre is dimmed: alpha there is 0.35·255 ≈ 89,
                // while the corners, at r ≈ 1.36, reach 255.
                t = 0.35f + 0.65f * t;
                px[y * S + x] = new Color32(0, 0, 0, (byte)(255f * t));
            }
        tex.SetPixels32(px);
        tex.Apply();
        // Centre pivot at 100 pixels per unit; the vignette rect stretches the sprite over the
        // canvas anyway.
        return _vigSprite = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
    }

    // Tooltip plate.

    private static readonly List<System.Reflection.FieldInfo> TipFields = new List<System.Reflection.FieldInfo>();

    /// <summary>
    /// Collects every static GameObject field, public or not, of the type named UITooltip; reading
    /// those fields later gives the live tooltip objects. If there are none, a warning is logged
    /// once and the tooltip styling and clamping find nothing to work on.
    /// </summary>
    private static void LookForTips()
    {
        if (_tipLooked) return;
        _tipLooked = true;
        // t stays null when no type of that name is found, and TipFields then stays empty.
        Type t = TypeCache.ByName("UITooltip");
        if (t != null)
            foreach (System.Reflection.FieldInfo f in t.GetFields(
                         System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static |
                         System.Reflection.BindingFlags.NonPublic))
                if (f.FieldType == typeof(GameObject)) TipFields.Add(f);
        if (TipFields.Count == 0)
            VeldeVelPlugin.Log.LogWarning("Backpack tooltip: the game's tooltip object was not " +
                                               "found; it keeps its own look.");
    }

    /// <summary>
    /// The tooltip is placed after LateUpdate, so the clamp runs from Canvas.willRenderCanvases,
    /// just before the canvases are rendered, when the tooltips are laid out.
    /// </summary>
    private static bool _clampHooked;

    /// <summary>
    /// Subscribes KeepTipsOnScreen to Canvas.willRenderCanvases at most once; the flag stops a
    /// second subscription, which would make the clamp run twice per render.
    /// </summary>
    internal static void HookKeepOnScreen()
    {
        if (_clampHooked) return;
        _clampHooked = true;
        Canvas.willRenderCanvases += KeepTipsOnScreen;
    }

    /// <summary>
    /// Clamps, while the option is on, the game's item tooltip, then the tooltips from Grids and
    /// the HoverTips one. Each part has its own catch that swallows errors without logging, so a
    /// failure in one part does not skip the others.
    /// </summary>
    private static void KeepTipsOnScreen()
    {
        if (!VeldeVelPlugin.TooltipsOnScreen.Value) return;
        try
        {
            // Called here too, because this can run before Tooltip has ever scanned the tooltip
            // type.
            LookForTips();
            foreach (System.Reflection.FieldInfo f in TipFields)
                try
                {
                    // The fields are static, so GetValue takes null as its target; inactive or
                    // missing tooltips are skipped.
                    var obj = f.GetValue(null) as GameObject;
                    if (obj == null || !obj.activeInHierarchy) continue;
                    // Only the item tooltip.
                    if (!TipBox(obj)) continue;
                    KeepOnScreen(obj.transform as RectTransform);
                }
                catch
                {
                }
        }
        catch
        {
        }

        // Grids clamps its own tooltips through its own method, outside the loop over the game's
        // tooltip fields.
        try { Grids.KeepOwnTipsOnScreen(); } catch { }

        try
        {
            // The HoverTips tooltip is clamped only while its rect exists and is active in the
            // hierarchy.
            if (HoverTips.TipRect != null && HoverTips.TipRect.gameObject.activeInHierarchy)
                KeepOnScreen(HoverTips.TipRect);
        }
        catch { }
    }

    // Reused across every KeepOnScreen call so this stays allocation-free.
    private static readonly Vector3[] Kc = new Vector3[4];
    /// <summary>
    /// Reused list for the child graphics gathered in KeepOnScreen; it is cleared after each use,
    /// so the method allocates nothing per frame.
    /// </summary>
    private static readonly List<Graphic> KeepGraphics = new List<Graphic>();

    /// <summary>
    /// For ANY panel, not just the tooltip: if this one ended up past a screen edge, nudge it on
    /// screen.
    /// </summary>
    internal static void KeepOnScreen(RectTransform rt)
    {
        // Moves a panel by the smallest shift that brings its visible bounds inside an 8-pixel
        // margin of the screen.
        if (rt == null) return;
        var src = rt.GetComponentInParent<Canvas>();
        if (src == null) return;
        // The root canvas decides the render mode and camera used to project points to the screen.
        Canvas root = src.rootCanvas;
        // A Screen-Space-Overlay canvas projects its corners with no camera.
        Camera cam = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
        // The bounds start inverted, so the first projected point sets both min and max.
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = new Vector2(float.MinValue, float.MinValue);
        // Only visible graphics count, so an empty child rect cannot fake a huge size.
        void Grow(RectTransform r)
        {
            // Each of the four world corners is projected to screen pixels and merged into the
            // running bounds.
            r.GetWorldCorners(Kc);
            for (int i = 0; i < 4; i++)
            {
                Vector2 s = RectTransformUtility.WorldToScreenPoint(cam, Kc[i]);
                min = Vector2.Min(min, s);
                max = Vector2.Max(max, s);
            }
        }
        // The panel's own rect always counts, then every visible child graphic, so a child that
        // sticks out past the panel, such as an icon, is kept on screen too.
        Grow(rt);
        // includeInactive is false, so only active graphics are gathered; the list includes any
        // graphic on rt itself.
        rt.GetComponentsInChildren(false, KeepGraphics);
        foreach (Graphic g in KeepGraphics)
        {
            // Disabled graphics, ones at most 1 unit wide or tall and nearly transparent ones
            // (alpha up to 0.01) are left out of the bounds.
            if (!g.enabled || g.rectTransform.rect.width <= 1f || g.rectTransform.rect.height <= 1f || g.color.a <= 0.01f) continue;
            Grow(g.rectTransform);
        }
        KeepGraphics.Clear();
        if (min.x > max.x) return;
        const float edge = 8f;
        float sw = Screen.width, sh = Screen.height;
        float dx = 0f, dy = 0f;
        // Horizontal: first pull the right edge in, then let the left edge win if that pushed it
        // past the margin, so a panel wider than the screen ends up left-aligned. Example on a
        // 1920-wide screen: max.x=2000 gives dx=1912−2000=−88; with min.x=50, 50−88 < 8, so dx
        // becomes 8−50=−42.
        if (max.x > sw - edge) dx = sw - edge - max.x;
        if (min.x + dx < edge) dx = edge - min.x;
        // Vertical uses the same pull-in, then rechecks the top after the bottom fix, so for a
        // panel taller than the screen the top edge is the one kept on screen.
        if (max.y > sh - edge) dy = sh - edge - max.y;
        if (min.y + dy < edge) dy = edge - min.y;
        if (max.y + dy > sh - edge) dy = sh - edge - max.y;
        // Shifts under half a pixel on both axes are ignored, so the panel is not rewritten every
        // frame for rounding noise.
        if (Mathf.Abs(dx) < 0.5f && Mathf.Abs(dy) < 0.5f) return;
        // The shift is added in screen space to the panel's pivot and converted back to a world
        // point on the parent's plane; if the parent is not a RectTransform or the conversion
        // fails, the panel is left where it is.
        Vector2 p = RectTransformUtility.WorldToScreenPoint(cam, rt.position) + new Vector2(dx, dy);
        if (rt.parent is RectTransform r2 && RectTransformUtility.ScreenPointToWorldPointInRectangle(r2, p, cam, out Vector3 w))
            rt.position = w;
    }

    /// <summary>
    /// Runs each frame the screen is open: hooks the clamp (the first call does the work), and when
    /// plating is on styles every active item tooltip and places its stat icons from the ordinary
    /// sheet.
    /// </summary>
    private static void Tooltip()
    {
        HookKeepOnScreen();
        if (!VeldeVelPlugin.BackpackTooltipPlate.Value) return;
        LookForTips();
        // Fetched once per call and shared by every tooltip styled below.
        Sprite sprite = TipSprite();
        foreach (var f in TipFields)
        {
            var obj = f.GetValue(null) as GameObject;
            if (obj == null || !obj.activeInHierarchy) continue;
            if (!TipBox(obj)) continue;
            StyleTip(obj, sprite);
            PlaceIcons(obj, null);
        }
    }

    /// <summary>
    /// True for a tooltip object that is not part of a button or toggle.
    /// </summary>
    private static readonly Dictionary<int, bool> IsTipBox = new Dictionary<int, bool>();

    /// <summary>
    /// Decided once per instance id: the name must contain "tooltip" in any letter case, and no
    /// Button or Toggle may sit on the object or above it. The cache is emptied whole once it holds
    /// more than 256 entries, so ids of destroyed objects cannot grow it without end.
    /// </summary>
    private static bool TipBox(GameObject tip)
    {
        var id = tip.GetInstanceID();
        if (IsTipBox.TryGetValue(id, out var v)) return v;
        v = tip.name.IndexOf("tooltip", StringComparison.OrdinalIgnoreCase) >= 0 &&
            tip.GetComponentInParent<Button>() == null && tip.GetComponentInParent<Toggle>() == null;
        if (IsTipBox.Count > 256) IsTipBox.Clear();
        IsTipBox[id] = v;
        return v;
    }

    /// <summary>
    /// Lets StatIcons place the stat icons on every text of the tooltip, using the labels
    /// remembered for that text.
    /// </summary>
    private static readonly List<Component> TipComps = new List<Component>();
    /// <summary>
    /// PlaceIcons, AlignTitle and Columns each fill their own reused list, because TextsOf clears
    /// the list it is given and the callers must not empty each other's results.
    /// </summary>
    private static readonly List<Component> IconTexts = new List<Component>();
    private static readonly List<Component> ColumnTexts = new List<Component>();

    /// <param name="pick">Chooses the sprite for a label; null means the ordinary sheet.</param>
    internal static void PlaceIcons(GameObject tip, Func<string, Sprite> pick)
    {
        // Active children only. TipComps is shared by PlaceIcons, AlignTitle and Columns, so each
        // empties it right after use.
        tip.GetComponentsInChildren(false, TipComps);
        List<Component> texts = TextsOf(TipComps, IconTexts);
        TipComps.Clear();
        for (int t = 0; t < texts.Count; t++)
        {
            Component comp = texts[t];
            if (comp == null) continue;
            // When no labels were stored for this text, cached stays null and is passed on to
            // StatIcons.Place as null.
            StatIcons.Labels.TryGetValue(comp.GetInstanceID(), out var cached);
            StatIcons.Place(comp, cached, pick);
        }
        IconTexts.Clear();
    }

    /// <summary>The text components in `all`.</summary>
    private static List<Component> TextsOf(List<Component> all)
    {
        // Allocates a fresh list, for a caller that keeps the result while the shared lists get
        // reused.
        return TextsOf(all, new List<Component>(4));
    }

    /// <summary>Like TextsOf, but fills the caller's list, which is reused across calls.</summary>
    private static List<Component> TextsOf(List<Component> all, List<Component> texts)
    {
        // The caller's list is emptied first, so results from an earlier call never mix with this
        // one.
        texts.Clear();
        for (int i = 0; i < all.Count; i++)
        {
            Component cp = all[i];
            if (cp == null) continue;
            Type ct = cp.GetType();
            bool ok;
            // Whether a component type is a text type is asked of TextKind once per type and
            // remembered in IsTextType.
            if (!IsTextType.TryGetValue(ct, out ok)) { ok = TextKind.Is(ct); IsTextType[ct] = ok; }
            if (ok) texts.Add(cp);
        }
        return texts;
    }

    private static readonly Dictionary<Type, bool> IsTextType = new Dictionary<Type, bool>();

    /// <summary>
    /// Plain white, so the plate sprite shows its own colours; an Image colour multiplies the
    /// sprite's colours.
    /// </summary>
    internal static readonly Color TipColor = new Color(1f, 1f, 1f, 1f);

    /// <summary>
    /// First pass over a tooltip: resize and realign its texts, pad its layout groups and put
    /// the plate sprite on its largest image. Every later pass only lays out the columns.
    /// </summary>
    internal static void StyleTip(GameObject tip, Sprite plate = null)
    {
        // A null plate falls back to the shared tooltip sprite.
        if (plate == null) plate = TipSprite();
        // Plated.Add returns false for an id styled before; such a tooltip only has its columns
        // redone. Without this guard the font size changes and the padding below would add up
        // again on every frame.
        if (!Plated.Add(tip.GetInstanceID()))
        {
            Columns(tip);
            return;
        }
        // How much non-title texts shrink, in font units.
        float shrink = VeldeVelPlugin.BackpackTooltipShrink.Value;
        // includeInactive is true, so texts hidden at this moment are styled too and look the same
        // when they appear.
        foreach (Component comp in tip.GetComponentsInChildren<Component>(true))
        {
            if (comp == null || !TextKind.Is(comp.GetType())) continue;
            // fontSize is read by reflection, so any text type with a writable float fontSize
            // qualifies and the others are skipped.
            var size = AccessTools.Property(comp.GetType(), "fontSize");
            if (size == null || !size.CanWrite || size.PropertyType != typeof(float)) continue;
            string nm = comp.name.ToLowerInvariant();
            // Titles are recognised only by the object's name containing topic, title or header.
            bool title = nm.Contains("topic") || nm.Contains("title") || nm.Contains("header");
            var fs = (float)size.GetValue(comp, null);
            // Titles grow by the configured amount, other texts shrink, and no size goes below 8.
            // Example: a 16-point body with shrink 2 becomes 14; a 9-point one with shrink 2
            // becomes 8 instead of 7.
            size.SetValue(comp, Mathf.Max(8f, title ? fs + VeldeVelPlugin.TooltipTitleLarger.Value : fs - shrink), null);
            var align = AccessTools.Property(comp.GetType(), "alignment");
            // The alignment enum value is parsed from the name TopLeft; a type without that name
            // throws, and the throw is ignored.
            if (align != null && align.PropertyType.IsEnum)
                try { align.SetValue(comp, Enum.Parse(align.PropertyType, "TopLeft"), null); } catch { }
            var margin = AccessTools.Property(comp.GetType(), "margin");
            if (margin != null && margin.CanWrite && margin.PropertyType == typeof(Vector4))
                try
                {
                    // The side margin is 7 plus the corner style's extra padding, the gap 4 plus
                    // it. With Forged (Inner 10) that is 17 on the left and right; a title gets 14
                    // above and 3 below, a body 3 above and 14 below.
                    float side = 7f + Inner, gap = 4f + Inner;
                    margin.SetValue(comp, title ? new Vector4(side, gap, side, 3f) : new Vector4(side, 3f, side, gap), null);
                }
                catch { }
            // Every styled text also gets the dark underlay halo.
            Underlay(comp);
        }
        // The image with the largest local rect area, inactive ones included, is taken as the
        // tooltip's background and gets the plate.
        Image best = null;
        float bestArea = 0f;
        foreach (Image im in tip.GetComponentsInChildren<Image>(true))
        {
            float area = im.rectTransform.rect.width * im.rectTransform.rect.height;
            if (area > bestArea) { bestArea = area; best = im; }
        }
        // Each layout group gains 5+inner on its sides and 4+inner on top and bottom, added to its
        // existing padding, which is why the Plated guard above must keep this to one pass.
        foreach (LayoutGroup lg in tip.GetComponentsInChildren<LayoutGroup>(true))
        {
            RectOffset pad = lg.padding;
            int inner = Mathf.RoundToInt(Inner);
            lg.padding = new RectOffset(pad.left + 5 + inner, pad.right + 5 + inner, pad.top + 4 + inner, pad.bottom + 4 + inner);
            // childAlignment is set to enum value 0, which in TextAnchor is UpperLeft.
            var anchor = AccessTools.Property(typeof(LayoutGroup), "childAlignment");
            if (anchor != null)
                try { anchor.SetValue(lg, Enum.ToObject(anchor.PropertyType, 0), null); } catch { }
            // For vertical groups only, children are stretched to the full width and the spacing
            // between them is halved.
            if (lg is HorizontalOrVerticalLayoutGroup hv && lg is VerticalLayoutGroup)
            {
                hv.childControlWidth = true;
                hv.childForceExpandWidth = true;
                hv.spacing *= 0.5f;
            }
        }
        if (best != null)
        {
            // Sliced, so the plate's corners keep their pixel size and only its middle stretches;
            // the slice borders come from the sprite built by Plate.
            best.sprite = plate;
            best.type = Image.Type.Sliced;
            best.pixelsPerUnitMultiplier = 1f;
            best.color = TipColor;
        }
        // Widen runs before Columns, so the columns are laid out against the widened box.
        Widen(tip);
        Columns(tip);
    }

    /// <summary>Extra inner padding the chosen corner style needs.</summary>
    private static float Inner
    {
        // Extra inner padding in units: 10 for Forged, 7 for Inset and 0 for every other style.
        get
        {
            if (VeldeVelPlugin.TooltipCorners.Value == VeldeVelPlugin.CornerStyle.Forged) return 10f;
            if (VeldeVelPlugin.TooltipCorners.Value == VeldeVelPlugin.CornerStyle.Inset) return 7f;
            return 0f;
        }
    }

    /// <summary>
    /// Width factor applied once per tooltip by Widen: 22% wider.
    /// </summary>
    private const float TipWiden = 1.22f;
    private static bool _widenLogged;

    /// <summary>
    /// Widens every LayoutElement that has a preferred width; if there is none, the tooltip's own
    /// rect is widened, but only when no ContentSizeFitter controls its width. Example: a preferred
    /// width of 300 becomes 366. Only the first tooltip's outcome is logged.
    /// </summary>
    private static void Widen(GameObject tip)
    {
        try
        {
            bool widened = false;
            foreach (LayoutElement le in tip.GetComponentsInChildren<LayoutElement>(true))
                if (le.preferredWidth > 0f) { le.preferredWidth *= TipWiden; widened = true; }
            if (!widened && tip.transform is RectTransform rt)
            {
                var fit = tip.GetComponent<ContentSizeFitter>();
                if (fit == null || fit.horizontalFit == ContentSizeFitter.FitMode.Unconstrained)
                {
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.width * TipWiden);
                    widened = true;
                }
            }
            if (!_widenLogged)
            {
                _widenLogged = true;
                VeldeVelPlugin.Log.LogInfo("VeldeVel tooltip width: " + (widened ? "widened" : "left as is") + " (" + tip.name + ")");
            }
        }
        catch { }
    }

    /// <summary>
    /// Group 1 is the percentage with any colour tag closed around it; a trailing "(x / y)"
    /// count is dropped whole.
    /// </summary>
    private static readonly Regex PctPair =
        new Regex(@"^(.*?%(?:</color>)?)\s*\(?\s*(?:<color=[^>]*>)?\s*\d+\s*(?:</color>)?\s*/\s*\d+\s*\)?\s*$");

    /// <summary>
    /// Example: "12% (3 / 25)" gives "12%"; a value without a trailing count is kept whole. Either
    /// way the result passes through SignColour.
    /// </summary>
    internal static string PercentOnly(string v)
    {
        Match m = PctPair.Match(v);
        return SignColour(m.Success ? m.Groups[1].Value : v);
    }

    // A signed percentage at the start of the value, after any leading tags.
    private static readonly Regex SignedPct =
        new Regex(@"^\s*(?:<[^>]*>\s*)*([+-]\s*\d+(?:[.,]\d+)?\s*%)(?:\s*</[^>]*>)*");

    /// <summary>Paints a leading signed percentage green; other text is left alone.</summary>
    internal static string SignColour(string v)
    {
        // A value without any percent sign cannot match, so the regex is skipped for it.
        if (string.IsNullOrEmpty(v) || v.IndexOf('%') < 0) return v;
        Match m = SignedPct.Match(v);
        if (!m.Success) return v;
        // Spaces inside the number are removed: "+ 5 %" becomes "+5%".
        string number = m.Groups[1].Value.Replace(" ", "");
        // The whole matched prefix, including the opening and closing tags it skipped over, is
        // replaced by the green number, and the text after the match is kept. Example: "<b>-3%</b>
        // speed" gives "<color=#7BCB5A>-3%</color> speed".
        return "<color=#7BCB5A>" + number + "</color>" + v.Substring(m.Length);
    }

    /// <summary>
    /// A dark halo around the glyphs, on whatever colour they already have, so the text reads
    /// against the plate.
    /// </summary>
    internal static void Underlay(Component txt)
    {
        try
        {
            // The material comes from the text's fontMaterial property, read by reflection; texts
            // without one are left as they are.
            var mat = InventoryReflection.Prop(txt.GetType(), "fontMaterial")?.GetValue(txt, null) as Material;
            if (mat == null) return;
            // Only where the shader has the underlay properties.
            if (!mat.HasProperty("_UnderlayColor")) return;
            // The halo is black at 65% alpha, offset 0.6 to the right and 0.6 down, widened by
            // 0.15 and softened by 0.35.
            mat.EnableKeyword("UNDERLAY_ON");
            mat.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.65f));
            mat.SetFloat("_UnderlayOffsetX", 0.6f);
            mat.SetFloat("_UnderlayOffsetY", -0.6f);
            mat.SetFloat("_UnderlayDilate", 0.15f);
            mat.SetFloat("_UnderlaySoftness", 0.35f);
        }
        catch
        {
        }
    }

    /// <summary>
    /// True when any row label would get an icon: one from StatIcons, a character-sheet icon stored
    /// under the label without its colon, or a grid tooltip icon whose name matches under
    /// Grids.SameName. Columns uses this to reserve a 26-unit icon gutter.
    /// </summary>
    private static bool AnyIcon(string[] labels)
    {
        foreach (var label in labels)
        {
            if (label == null) continue;
            // Null labels are the non-row lines and are skipped.
            if (StatIcons.For(label) != null) return true;
            // A row may carry a sprite from the character sheet instead of one from our sheets.
            foreach (var tip in CharSheet.LastIcons)
                if (tip.Key == label.Replace(":", "")) return true;
            // Or one taken from the bag grid.
            var gridIcons = Grids.TipIcons;
            if (gridIcons != null)
            {
                // Both sides go through Grids.SameName before they are compared.
                string want = Grids.SameName(label);
                foreach (var tip in gridIcons)
                    if (Grids.SameName(tip.Key) == want) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Italicise and re-colour the description lines. Only lines that carry no colour, italic
    /// or bold tag of their own are touched; blank lines are left alone.
    /// </summary>
    private static string DescOnly(string text)
    {
        // Example: "Sharp.\n\n<color=#FF0000>Cursed</color>" gets its first line wrapped in italic
        // grey tags, keeps the blank line and leaves the coloured line alone. When no line
        // changes, the original string is returned.
        if (string.IsNullOrEmpty(text)) return text;
        var lines = text.Split('\n');
        var changed = false;
        for (int i = 0; i < lines.Length; i++)
        {
            var body = lines[i].Trim();
            if (body.Length == 0) continue;
            // The test is made on the trimmed line, but the wrap goes around the untrimmed line,
            // so leading spaces are kept inside the tags.
            if (body.StartsWith("<i>") || body.StartsWith("<color") || body.StartsWith("<b>")) continue;
            lines[i] = "<i><color=#B9B4AC>" + lines[i] + "</color></i>";
            changed = true;
        }
        return changed ? string.Join("\n", lines) : text;
    }

    /// <summary>
    /// Keep the text's right margin equal to its left one, measured against the plate.
    /// </summary>
    private static readonly Vector3[] MC = new Vector3[4];
    private static System.Reflection.PropertyInfo _margin;

    /// <summary>
    /// Measures, in the text's own units, how far the letters start from the plate's left edge
    /// (rect gap plus left margin) and how far the text rect ends from the plate's right edge, then
    /// sets the right margin so both sides match.
    /// </summary>
    private static void RightMargin(Component comp, RectTransform box)
    {
        if (box == null || !(comp.transform is RectTransform rt)) return;
        // The margin property is looked up from the first text type that reaches here and reused
        // for later calls.
        if (_margin == null) _margin = InventoryReflection.Prop(comp.GetType(), "margin");
        if (_margin == null || _margin.PropertyType != typeof(Vector4)) return;
        try
        {
            box.GetWorldCorners(MC);
            float boxL = MC[0].x, boxR = MC[2].x;
            rt.GetWorldCorners(MC);
            float txtL = MC[0].x, txtR = MC[2].x;
            // Dividing world distances by lossyScale.x turns them into the text's local units; a
            // zero or negative scale falls back to 1.
            float scale = rt.lossyScale.x > 0f ? rt.lossyScale.x : 1f;
            var m = (Vector4)_margin.GetValue(comp, null);
            // Example: the text rect starts 10 units inside the plate with a left margin of 7, so
            // left=17; it ends 5 units short of the plate's right edge, so right=5; the wanted
            // margin is 17−5=12, leaving the letters 17 from each edge.
            float left = (txtL - boxL) / scale + m.x;
            float right = (boxR - txtR) / scale;
            // Skipped when there is no left room, or when the text rect reaches more than 200
            // units past the plate's right edge.
            if (left <= 0f || right < -200f) return;
            // The right margin never drops below 6, even when the rect already reaches past the
            // plate.
            float want = Mathf.Max(6f, left - right);
            // Written only when it changes by more than half a unit, so the text is not dirtied
            // every frame.
            if (Mathf.Abs(m.z - want) > 0.5f)
            {
                m.z = want;
                _margin.SetValue(comp, m, null);
            }
        }
        catch { }
    }

    /// <summary>
    /// Finds the image that carries the tooltip plate sprite, falling back to the tooltip's own
    /// rect, and caches the result by tooltip id; a cached object that was destroyed compares equal
    /// to null and is looked up again.
    /// </summary>
    private static RectTransform PlateOf(GameObject tip)
    {
        var id = tip.GetInstanceID();
        if (TipPlates.TryGetValue(id, out var p) && p != null) return p;
        // The image that carries the plate sprite; the tooltip itself if there is none.
        var box = tip.transform as RectTransform;
        // Until the plate sprite exists no image can match, and the tooltip rect is used.
        Sprite tipSprite = _tipSprite;
        foreach (Image im in tip.GetComponentsInChildren<Image>(true))
            if (im != null && tipSprite != null && im.sprite == tipSprite) { box = im.rectTransform; break; }
        // The cache is emptied whole past 64 entries.
        if (TipPlates.Count > 64) TipPlates.Clear();
        TipPlates[id] = box;
        return box;
    }

    private static readonly Dictionary<int, RectTransform> TipPlates = new Dictionary<int, RectTransform>();

    /// <summary>
    /// Entry point for code elsewhere: null or inactive texts are skipped before RightMargin runs.
    /// </summary>
    internal static void BalanceRight(Component comp, RectTransform box)
    {
        if (comp == null || !comp.gameObject.activeInHierarchy) return;
        RightMargin(comp, box);
    }

    /// <summary>
    /// The room left of a text's letters inside the plate, in the text's units: the gap from the
    /// plate's left edge to the text's, plus its left margin, as RightMargin measures it. 0 when
    /// it cannot be read.
    /// </summary>
    internal static float LeftRoom(Component comp, RectTransform box)
    {
        // Returns 0 for missing inputs, a non-rect transform or a text type without a Vector4
        // margin.
        if (comp == null || box == null || !(comp.transform is RectTransform rt)) return 0f;
        if (_margin == null) _margin = InventoryReflection.Prop(comp.GetType(), "margin");
        if (_margin == null || _margin.PropertyType != typeof(Vector4)) return 0f;
        try
        {
            box.GetWorldCorners(MC);
            float boxL = MC[0].x;
            rt.GetWorldCorners(MC);
            float scale = rt.lossyScale.x > 0f ? rt.lossyScale.x : 1f;
            // Example: a text rect starting 8 world units inside the plate at scale 0.5 with a
            // left margin of 7 gives 8/0.5+7 = 23.
            return (MC[0].x - boxL) / scale + ((Vector4)_margin.GetValue(comp, null)).x;
        }
        catch { return 0f; }
    }

    /// <summary>
    /// Matches a centred line holding one of the rarity glyphs, its newline, and an optional
    /// following spacer line made of a sized single space.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RarityRow =
        new System.Text.RegularExpressions.Regex(@"<align=""?center""?>([^\n]*[◆◇◈][^\n]*)</align>\n(?:<size=\d+> </size>\n)?");

    /// <summary>Puts the centred rarity stars BELOW the title paragraph instead of above it.</summary>
    internal static string RarityBelow(string text)
    {
        // A text without "align" cannot hold the row, so the regex is skipped.
        if (string.IsNullOrEmpty(text) || text.IndexOf("align", StringComparison.Ordinal) < 0) return text;
        Match m = RarityRow.Match(text);
        if (!m.Success) return text;
        // The row is cut out and the text after it is split at its first blank line, the end of
        // the title paragraph; the stars, without their centring tags, go after that paragraph
        // behind a size-6 spacer line.
        string body = text.Remove(m.Index, m.Length);
        string pre = body.Substring(0, m.Index);
        string rest = body.Substring(m.Index).TrimStart('\n');
        int gap = rest.IndexOf("\n\n", StringComparison.Ordinal);
        string stars = m.Groups[1].Value;
        // Example: "<align=center>◆◆</align>\nSword\nIron\n\nStats" becomes "Sword\nIron\n<size=6>
        // </size>\n◆◆\n\nStats"; with no blank line at all, the stars go at the very end.
        if (gap < 0) return pre + rest.TrimEnd('\n') + "\n<size=6> </size>\n" + stars;
        return pre + rest.Substring(0, gap) + "\n<size=6> </size>\n" + stars + rest.Substring(gap);
    }

    private static readonly Dictionary<int, float> OrigW = new Dictionary<int, float>();

    /// <summary>
    /// Remembers the first width seen for each rect id, so Columns can grow panels from that first
    /// size.
    /// </summary>
    private static float OrigWidth(RectTransform rt)
    {
        var id = rt.GetInstanceID();
        if (OrigW.TryGetValue(id, out var w)) return w;
        // Past 500 entries the cache is emptied whole and widths are recorded afresh.
        if (OrigW.Count > 500) OrigW.Clear();
        // The first width seen for this instance.
        w = rt.rect.width;
        OrigW[id] = w;
        return w;
    }

    // One alignment state per tooltip object.
    private class AlignSt { public Component Title, Body; public int Seen, Until; public float Rel = float.NaN; }
    /// <summary>
    /// Per-tooltip alignment state: the title and body texts found, the last frame seen, the frame
    /// the search window runs to, and the last body-minus-title x offset.
    /// </summary>
    private static readonly Dictionary<int, AlignSt> AlignOf = new Dictionary<int, AlignSt>();
    private static readonly List<Component> AlignTexts = new List<Component>();
    private static readonly Vector3[] AlignWc = new Vector3[4];
    /// <summary>
    /// Frame up to which every tooltip's title alignment is recomputed; Columns moves it three
    /// frames ahead whenever it restyles a text.
    /// </summary>
    private static int _alignUntil;

    /// <summary>
    /// Shifts the title's left margin so its letters start at the same x as the body text's
    /// letters.
    /// </summary>
    private static void AlignTitle(GameObject tip)
    {
        int id = tip.GetInstanceID();
        int frame = Time.frameCount;
        AlignSt st;
        // The state map is emptied whole once it holds more than 64 tooltips.
        if (!AlignOf.TryGetValue(id, out st)) { if (AlignOf.Count > 64) AlignOf.Clear(); st = new AlignSt(); AlignOf[id] = st; }
        // A gap in the passes (the tooltip closed and reopened) restarts the window.
        // The text settles within a frame or two of the box being resized around it.
        if (frame - st.Seen > 1) st.Until = frame + 3;
        st.Seen = frame;
        // Example: last seen on frame 100 and seen again on frame 150 sets Until to 153, so frames
        // 150 to 153 search for the texts again and recompute the margin.
        bool moving = frame <= st.Until || frame <= _alignUntil;
        // The search also runs outside the window when a cached text is missing or has gone
        // inactive.
        if (moving || st.Title == null || st.Body == null || !st.Title.gameObject.activeInHierarchy || !st.Body.gameObject.activeInHierarchy)
        {
            moving = true;
            st.Title = null; st.Body = null;
            float bestH = 0f;
            tip.GetComponentsInChildren(false, TipComps);
            List<Component> texts = TextsOf(TipComps, AlignTexts); TipComps.Clear();
            for (int t = 0; t < texts.Count; t++)
            {
                Component comp = texts[t];
                if (comp == null) continue;
                var rt = comp.transform as RectTransform; if (rt == null) continue;
                string nm = ((UnityEngine.Object)comp).name;
                // The first text named like a title becomes the title; among the rest, the tallest
                // becomes the body.
                if (nm.IndexOf("topic", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("title", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("header", StringComparison.OrdinalIgnoreCase) >= 0)
                { if (st.Title == null) st.Title = comp; }
                else { float h = rt.rect.height; if (h > bestH) { bestH = h; st.Body = comp; } }
            }
            AlignTexts.Clear();
        }
        Component title = st.Title, body = st.Body;
        if (title == null || body == null) return;
        RectTransform tr = (RectTransform)title.transform, br = (RectTransform)body.transform;
        tr.GetWorldCorners(AlignWc); float tw = AlignWc[0].x;
        br.GetWorldCorners(AlignWc); float bw = AlignWc[0].x;
        // Outside the window nothing is done while the body-minus-title x offset stays within 0.01
        // of the last pass.
        if (!moving && Mathf.Abs(bw - tw - st.Rel) < 0.01f) return;
        st.Rel = bw - tw;
        System.Reflection.PropertyInfo tp = InventoryReflection.Prop(((object)title).GetType(), "margin");
        System.Reflection.PropertyInfo bp = InventoryReflection.Prop(((object)body).GetType(), "margin");
        // Both texts need a margin property, and the title's must be a writable Vector4.
        if (tp == null || bp == null || !tp.CanWrite || tp.PropertyType != typeof(Vector4)) return;
        Vector4 mt = (Vector4)tp.GetValue(title, null), mb = (Vector4)bp.GetValue(body, null);
        // te and be are where the letters start in world x: the rect's left edge plus the left
        // margin in world units. Example at scale 1: title at 100 with margin 7 and body at 110
        // with margin 10 give 120−107 = 13, so the title margin becomes 20.
        float te = tw + mt.x * tr.lossyScale.x, be = bw + mb.x * br.lossyScale.x;
        float px = tr.lossyScale.x > 0f ? (be - te) / tr.lossyScale.x : 0f;
        if (Mathf.Abs(px) < 0.5f) return;
        // The new margin is never negative.
        mt.x = Mathf.Max(0f, mt.x + px);
        tp.SetValue(title, mt, null);
    }

    /// <summary>
    /// Least gap, in units, between a label and its value when values are right-aligned.
    /// </summary>
    private const float TipRightMargin = 12f;
    /// <summary>
    /// A near-zero line height tag: placed before a line break, it makes the following line advance
    /// almost nothing, so a right-aligned value draws on the label's row. Its presence also marks a
    /// text as already laid out.
    /// </summary>
    private const string TipMark = "<line-height=0.001>";
    /// <summary>
    /// A row wider than this puts its value on a line of its own.
    /// </summary>
    private const float MaxRowW = 900f;

    /// <summary>
    /// Per text id: the last text Columns wrote; a text still equal to it is left alone.
    /// </summary>
    private static readonly Dictionary<int, string> Tabled = new Dictionary<int, string>();
    /// <summary>
    /// Per text id: the text the last layout was built from, used to rebuild it when the box width
    /// changes.
    /// </summary>
    private static readonly Dictionary<int, string> TabledRaw = new Dictionary<int, string>();
    /// <summary>
    /// Per text id: the text rect's width when it was last laid out.
    /// </summary>
    private static readonly Dictionary<int, float> TabledW = new Dictionary<int, float>();
    /// <summary>
    /// Per tooltip rect id: its width when first seen, the least width the tooltip is sized to.
    /// </summary>
    private static readonly Dictionary<int, float> BoxWidth = new Dictionary<int, float>();
    /// <summary>
    /// Per tooltip rect id: the tooltip width minus the text width when first seen, the room the
    /// box adds around its text.
    /// </summary>
    private static readonly Dictionary<int, float> BoxPad = new Dictionary<int, float>();
    /// <summary>
    /// A stat row: a label of 1 to 32 characters without colon, angle brackets or newline, then a
    /// colon and the value. Example: "Armor: 24" gives "Armor" and "24".
    /// </summary>
    private static readonly Regex RowRx = new Regex(@"^\s*([^:<>\n]{1,32}?):\s*(.+)$");
    /// <summary>
    /// A bonus row with no colon: a label, whitespace, then a coloured signed number with an
    /// optional percent, such as "Speed &lt;color=#FFFFFF&gt;+5%&lt;/color&gt;".
    /// </summary>
    private static readonly Regex BonusRx =
        new Regex(@"^\s*([^:<>\n]{1,32}?)\s+(<color=[^>]+>\s*[+-]\s*\d+(?:[.,]\d+)?\s*%?\s*</color>)\s*$");
    /// <summary>
    /// Any markup tag, stripped to get a value's plain characters.
    /// </summary>
    private static readonly Regex Tags = new Regex("<[^>]*>");

    /// <summary>
    /// One-argument array reused for every reflected GetPreferredValues call.
    /// </summary>
    private static readonly object[] MeasureArgs = new object[1];

    /// <summary>
    /// The width s takes in the text's font and size, from its GetPreferredValues(string); 0 for
    /// an empty string, a missing method or a measurement that throws.
    /// </summary>
    private static float Measure(Component comp, System.Reflection.MethodInfo getPreferredValues, string s)
    {
        if (comp == null || getPreferredValues == null || string.IsNullOrEmpty(s)) return 0f;
        try
        {
            MeasureArgs[0] = s;
            // Only the x of the returned Vector2 is the width; any other result counts as 0.
            return getPreferredValues.Invoke(comp, MeasureArgs) is Vector2 v ? v.x : 0f;
        }
        catch { return 0f; }
    }

    /// <summary>
    /// Lays each body text of a tooltip out as label and value columns, either with values at fixed
    /// positions or with values flush right, and grows the tooltip and its parents so the widest
    /// row fits.
    /// </summary>
    private static void Columns(GameObject tip)
    {
        // Title alignment runs on every pass, even with the column option off.
        try { AlignTitle(tip); } catch { }
        if (!VeldeVelPlugin.TooltipColumns.Value) return;
        // The three text caches are emptied together once Tabled passes 300 entries.
        if (Tabled.Count > 300) { Tabled.Clear(); TabledRaw.Clear(); TabledW.Clear(); }
        tip.GetComponentsInChildren(false, TipComps);
        List<Component> texts = TextsOf(TipComps, ColumnTexts); TipComps.Clear();
        foreach (Component comp in texts)
        {
            if (comp == null) continue;
            // Every text, titles included, has its right margin balanced against the plate.
            RightMargin(comp, PlateOf(tip));
            var nm = ((UnityEngine.Object)comp).name;
            // Titles are not split into columns.
            if (nm.IndexOf("topic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                nm.IndexOf("title", StringComparison.OrdinalIgnoreCase) >= 0 ||
                nm.IndexOf("header", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            var prop = InventoryReflection.Prop(comp.GetType(), "text");
            if (prop == null || !prop.CanWrite) continue;
            var text = prop.GetValue(comp, null) as string;
            if (string.IsNullOrEmpty(text)) continue;
            int cid = ((UnityEngine.Object)comp).GetInstanceID();
            var rectT = ((RectTransform)comp.transform).rect;
            float bw = rectT.width;
            string ss;
            // If the component still shows exactly what was written last, it is normally skipped.
            // With values on the right and the text rect at least 2 units wider or narrower than
            // last time, the layout is rebuilt from the stored source text instead.
            if (Tabled.TryGetValue(cid, out ss) && ss == text)
            {
                // Already styled. With the values on the right, a box that changed width is
                // styled again from the text it was styled from.
                if (!VeldeVelPlugin.TooltipValuesRight.Value || !TabledW.TryGetValue(cid, out var oldW) ||
                    Mathf.Abs(oldW - bw) < 2f || !TabledRaw.TryGetValue(cid, out var source)) continue;
                text = source;
            }
            else if (text.Contains("<pos=") || text.Contains(TipMark)) continue; // already styled
            TabledRaw[cid] = text;
            TabledW[cid] = bw;
            // Any restyle opens a three-frame window in which AlignTitle re-measures every
            // tooltip.
            _alignUntil = Time.frameCount + 3;
            string moved = RarityBelow(text);
            // The rarity move is written back at once, so the lines below work on the moved text.
            if (moved != text) { try { prop.SetValue(comp, moved, null); text = moved; } catch { } }
            var raw = text.Split('\n');
            var labels = new string[raw.Length];
            float maxW = 0f;
            // The text type's GetPreferredValues(string), looked up once per call and used by
            // every Measure below.
            var gp = InventoryReflection.PreferredValues(((UnityEngine.Object)comp).GetType());
            for (int i = 0; i < raw.Length; i++)
            {
                // Each line is tried as a stat row; lines that match neither regex keep a null
                // label and are treated as prose.
                Match m = RowRx.Match(raw[i]);
                if (!m.Success)
                {
                    // Bonus rows carry no colon: "Name <color>+1</color>".
                    var b = BonusRx.Match(raw[i]);
                    if (!b.Success) continue;
                    // Rewritten as "Name: <color…>+1</color>" so that the one row regex yields
                    // both the label and the value.
                    raw[i] = b.Groups[1].Value.Trim() + ": " + b.Groups[2].Value;
                    m = RowRx.Match(raw[i]);
                    if (!m.Success) continue;
                }
                // The label as StatIcons.Bare returns it; an empty result turns the line back into
                // prose. maxW keeps the widest measured label.
                labels[i] = StatIcons.Bare(m.Groups[1].Value);
                if (labels[i].Length == 0) labels[i] = null;
                else maxW = Mathf.Max(maxW, Measure(comp, gp, labels[i]));
            }
            // No measured label means the text is prose only, or that measuring failed: it is
            // italicised through DescOnly, recorded as done and its stored labels dropped.
            if (maxW <= 0f)
            {
                // No rows: the whole text is prose.
                string desc = DescOnly(text);
                if (desc != text) { try { prop.SetValue(comp, desc, null); text = desc; } catch { } }
                Tabled[cid] = text;
                StatIcons.Labels.Remove(cid);
                // Undo a minimum width and an icon margin left from an earlier text with rows.
                var ly0 = comp.GetComponent<LayoutElement>();
                // -1 is the LayoutElement value for an unset minimum width.
                if (ly0 != null && ly0.minWidth > 0f) ly0.minWidth = -1f;
                if (VeldeVelPlugin.TooltipStatIcons.Value)
                {
                    var mp0 = InventoryReflection.Prop(comp.GetType(), "margin");
                    if (mp0 != null && mp0.CanWrite)
                    {
                        object mv0 = mp0.GetValue(comp, null);
                        if (mv0 is Vector4)
                        {
                            // With icons on, the left margin goes back to its base of 7 plus the
                            // style's padding.
                            Vector4 v = (Vector4)mv0; float m0 = 7f + Inner;
                            if (Mathf.Abs(v.x - m0) > 0.5f) { v.x = m0; mp0.SetValue(comp, v, null); }
                        }
                    }
                }
                continue;
            }
            // Remember the labels in order, so StatIcons.Place can put the icons on the rows.
            var keep = new List<string>();
            // Only real labels are kept, in row order, for StatIcons.Place.
            foreach (var l in labels) if (l != null) keep.Add(l);
            StatIcons.Labels[cid] = keep;
            if (VeldeVelPlugin.TooltipStatIcons.Value)
            {
                var mp = InventoryReflection.Prop(comp.GetType(), "margin");
                if (mp != null && mp.CanWrite)
                {
                    object mv = mp.GetValue(comp, null);
                    if (mv is Vector4)
                    {
                        Vector4 mg = (Vector4)mv;
                        // With icons on, the left margin of a text with rows is set to 10.
                        float m0 = 10f;
                        if (Mathf.Abs(mg.x - m0) > 0.5f) { mg.x = m0; mp.SetValue(comp, mg, null); }
                    }
                }
            }
            // Label column width: the widest label plus the configured gap, rounded up. Example: a
            // widest label of 83.4 with a gap of 12 gives 96.
            float col = Mathf.Ceil(maxW + VeldeVelPlugin.TooltipColumnGap.Value);
            var pct = new string[raw.Length];
            var pw = new float[raw.Length];
            var pct2 = new string[raw.Length];
            var pw2 = new float[raw.Length];
            float pMax = 0f, pMax2 = 0f;
            for (int i = 0; i < raw.Length; i++)
            {
                string v;
                // A line starting with U+001E is a value with no label. In any value, U+001F
                // splits it into a first and a second value. Labelled rows take the trimmed value
                // group of the row regex.
                if (raw[i].Length > 0 && raw[i][0] == '\u001E') v = raw[i].Substring(1);
                else { if (labels[i] == null) continue; v = RowRx.Match(raw[i]).Groups[2].Value.Trim(); }
                int sep = v.IndexOf('\u001F');
                // Each value goes through PercentOnly and is measured; pMax keeps the widest first
                // value.
                pct[i] = PercentOnly(sep >= 0 ? v.Substring(0, sep) : v);
                pw[i] = Measure(comp, gp, pct[i]);
                pMax = Mathf.Max(pMax, pw[i]);
                // The second value is handled the same way, with pMax2 its widest; col2 below is
                // that width plus at least 16 units, the room kept on the right for it.
                if (sep >= 0) { pct2[i] = PercentOnly(v.Substring(sep + 1)); pw2[i] = Measure(comp, gp, pct2[i]); pMax2 = Mathf.Max(pMax2, pw2[i]); }
            }
            // A second value needs its own room.
            float col2 = pMax2 > 0f ? pMax2 + Mathf.Max(16f, (float)VeldeVelPlugin.TooltipColumnGap.Value) : 0f;
            bool valuesRight = VeldeVelPlugin.TooltipValuesRight.Value;
            float mcol = col + pMax;
            // The label-to-value gap: the configured column gap, but never less than 12.
            float gap = Mathf.Max(TipRightMargin, VeldeVelPlugin.TooltipColumnGap.Value);
            // Values-right mode: the tooltip is grown so its widest row fits on one line.
            if (valuesRight)
            {
                var bxT = (RectTransform)comp.transform;
                bw = bxT.rect.width;
                Vector4 bwMarg = Vector4.zero;
                try { object mvx = InventoryReflection.Prop(((object)comp).GetType(), "margin")?.GetValue(comp, null); if (mvx is Vector4) { Vector4 mvv = (Vector4)mvx; bwMarg = mvv; } }
                catch { }
                float bwStyle = bw - bwMarg.x - bwMarg.z - 2f;
                if (bwStyle > mcol && bwStyle < 1600f) mcol = bwStyle;
                // The widest row: label, gap, value and the second value's room.
                float worstR = 0f;
                // The widest row is label, gap, first value and, where a second value exists, the
                // second column's room.
                for (int i = 0; i < raw.Length; i++)
                {
                    if (labels[i] == null) continue;
                    worstR = Mathf.Max(worstR, Measure(comp, gp, labels[i]) + gap + pw[i] + (pct2[i] != null ? col2 : 0f));
                }
                if (worstR > 0f)
                {
                    // Adds the text's left and right margins, 6 units of slack and 26 for the icon
                    // gutter when any row has an icon, and caps the total at 1600. Example: a
                    // 180-wide row with margins 10 and 12 and icons on gives 180+22+6+26 = 234.
                    worstR += bwMarg.x + bwMarg.z + 6f + (VeldeVelPlugin.TooltipStatIcons.Value && AnyIcon(labels) ? 26f : 0f);
                    if (worstR > 1600f) worstR = 1600f;
                    RectTransform box = tip.transform as RectTransform;
                    if (box != null)
                    {
                        int boxId = box.GetInstanceID();
                        float baseW;
                        // The ungrown width of this tooltip, recorded once.
                        if (!BoxWidth.TryGetValue(boxId, out baseW))
                        {
                            // Both box caches are emptied together past 200 entries.
                            if (BoxWidth.Count > 200) { BoxWidth.Clear(); BoxPad.Clear(); }
                            var bxB = box.rect;
                            baseW = bxB.width;
                            BoxWidth[boxId] = baseW;
                            var bxT2 = bxT.rect;
                            // The room the box adds around its text, as measured on first sight;
                            // it is never negative.
                            BoxPad[boxId] = Mathf.Max(0f, baseW - bxT2.width);
                        }
                        float pad;
                        // What the box adds around its text.
                        pad = BoxPad.TryGetValue(boxId, out var bp) ? bp : 20f;
                        // The tooltip never shrinks below its first width; 20 is the room assumed
                        // when none was recorded.
                        float target = Mathf.Max(baseW, worstR + pad);
                        // Resized only when the width is off by more than a unit.
                        var bxS = box.rect; if (Mathf.Abs(bxS.width - target) > 1f)
                            box.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, target);
                    }
                    float w2 = worstR;
                    // A LayoutElement is added when missing; its minimum width makes the layout
                    // keep the widest row on one line.
                    var ly = comp.GetComponent<LayoutElement>() ?? comp.gameObject.AddComponent<LayoutElement>();
                    if (Mathf.Abs(ly.minWidth - w2) > 0.5f) ly.minWidth = w2;
                    // The parent panels may be sized by their own layout code too; the same growth.
                    float extra = Mathf.Max(0f, w2 - OrigWidth(bxT));
                    // Every ancestor up to the tooltip root whose horizontal anchors meet at a
                    // point grows by the same extra width from its own first width; stretched
                    // ancestors follow their parent and are left alone.
                    bool grown = false;
                    for (Transform p = bxT; p != null; p = p.parent)
                    {
                        var prt = p as RectTransform;
                        if (prt != null && prt.anchorMin.x == prt.anchorMax.x)
                        {
                            float ow = OrigWidth(prt) + extra;
                            var rr = prt.rect;
                            if (Mathf.Abs(rr.width - ow) > 0.5f) { prt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ow); grown = true; }
                        }
                        if (p == tip.transform) break;
                    }
                    // The layout is rebuilt at once, so this frame already draws with the new
                    // widths.
                    if (grown)
                    {
                        var root = tip.transform as RectTransform;
                        if (root != null) LayoutRebuilder.ForceRebuildLayoutImmediate(root);
                    }
                }
            }
            var sb = new StringBuilder(text.Length + 64);
            bool rowsStarted = false;
            // The icon gutter is reserved only when icons are on and at least one label has an
            // icon.
            bool gutter = VeldeVelPlugin.TooltipStatIcons.Value && AnyIcon(labels);
            string open = gutter ? "<indent=" + 26f.ToString(CultureInfo.InvariantCulture) + ">" : "";
            string shut = gutter ? "</indent>" : "";
            // The fixed value positions move right by the gutter width too, matching the indent.
            if (gutter) col += 26f;
            for (int i = 0; i < raw.Length; i++)
            {
                if (i > 0) sb.Append('\n');
                // A value line of its own: the first value sits flush right but held back by the
                // second column, and the second value sits flush right on an overlapped line.
                if (raw[i].Length > 0 && raw[i][0] == '\u001E' && pct[i] != null)
                {
                    // A value line of its own, right-aligned.
                    sb.Append(TipMark).Append("<align=right><margin-right=").Append(col2.ToString("0", CultureInfo.InvariantCulture)).Append("px>").Append(pct[i])
                      .Append("</margin></align>\n<align=right>").Append(pct2[i] ?? "").Append("</align></line-height>");
                }
                else if (labels[i] == null)
                {
                    // Not a stat row: prose before the rows is italic and dimmed, prose after them dimmed.
                    if (!rowsStarted && raw[i].Trim().Length > 0)
                        sb.Append("<i><color=#B9B4AC>").Append(raw[i]).Append("</color></i>");
                    else if (rowsStarted && raw[i].Trim().Length > 0)
                        sb.Append("<color=#B9B4AC>").Append(raw[i]).Append("</color>");
                    else
                        sb.Append(raw[i]);
                }
                else
                {
                    // From the first stat row on, later prose lines are dimmed but not italicised.
                    rowsStarted = true;
                    // Each stat row sits inside the icon indent when there is a gutter.
                    sb.Append(open);
                    if (valuesRight)
                    {
                        // A row wider than MaxRowW puts its value flush right on a line of its
                        // own. Otherwise the label is followed by an invisible, tag-free copy of
                        // the value (alpha 00), so the line is as wide as the full row, and the
                        // real value is then drawn flush right on an overlapped line after
                        // TipMark.
                        if (Measure(comp, gp, labels[i]) + gap + pw[i] + (gutter ? 26f : 0f) > MaxRowW)
                            sb.Append(labels[i]).Append("\n<align=right>").Append(pct[i]).Append("</align>").Append(shut);
                        else if (pct2[i] != null)
                            sb.Append(labels[i])
                              .Append("<space=").Append(gap.ToString("0", CultureInfo.InvariantCulture)).Append("px><alpha=#00>").Append(Tags.Replace(pct[i], ""))
                              .Append("<space=").Append(col2.ToString("0", CultureInfo.InvariantCulture)).Append("px><alpha=#FF>")
                              .Append(TipMark)
                              .Append("\n<align=right><margin-right=").Append(col2.ToString("0", CultureInfo.InvariantCulture)).Append("px>").Append(pct[i])
                              .Append("</margin></align>\n<align=right>").Append(pct2[i])
                              .Append("</align></line-height>").Append(shut);
                        else sb.Append(labels[i])
                              .Append("<space=").Append(gap.ToString("0", CultureInfo.InvariantCulture)).Append("px><alpha=#00>").Append(Tags.Replace(pct[i], ""))
                              .Append("<alpha=#FF>").Append(TipMark)
                              .Append("\n<align=right>").Append(pct[i]).Append("</align></line-height>").Append(shut);
                    }
                    else
                    {
                        // Fixed-position mode: values start at col from the left edge, a second
                        // value at col+pMax+16. Example: col 96 and pMax 40 put the second value
                        // at 152.
                        sb.Append(labels[i]).Append("<pos=").Append(col.ToString(CultureInfo.InvariantCulture)).Append(">").Append(pct[i]);
                        if (pct2[i] != null)
                            sb.Append("<pos=").Append((col + pMax + 16f).ToString(CultureInfo.InvariantCulture)).Append(">").Append(pct2[i]);
                        sb.Append(shut);
                    }
                }
            }
            string val = sb.ToString();
            // This write goes through the text property without a try, unlike the earlier writes
            // in this loop.
            prop.SetValue(comp, val, null);
            // Recording the written text is what makes the ss == text check at the top skip this
            // component next time.
            Tabled[cid] = val; // and every pass after this one leaves it alone
        }
    }

    // Plate sprites.

    private static Sprite _tipSprite;
    /// <summary>
    /// The corner style _tipSprite was built with, compared by PlateSprite.
    /// </summary>
    private static VeldeVelPlugin.CornerStyle _tipStyle;
    /// <summary>
    /// Plate sprites for other styles, built once each.
    /// </summary>
    private static readonly Dictionary<VeldeVelPlugin.CornerStyle, Sprite> Plates = new Dictionary<VeldeVelPlugin.CornerStyle, Sprite>();

    /// <summary>
    /// Built once from the corner style in force at first use; later changes of the style setting
    /// do not rebuild it.
    /// </summary>
    internal static Sprite TipSprite()
    {
        if (_tipSprite != null) return _tipSprite;
        _tipStyle = VeldeVelPlugin.TooltipCorners.Value;
        _tipSprite = Plate(_tipStyle);
        return _tipSprite;
    }

    /// <summary>
    /// Returns the tooltip sprite for the current style when it was built with that style or not
    /// yet built; any other style is built once and kept in Plates.
    /// </summary>
    internal static Sprite PlateSprite(VeldeVelPlugin.CornerStyle style)
    {
        // The current style shares the tooltip sprite when that sprite was built with it. Other
        // styles are built once each and cached.
        if (style == VeldeVelPlugin.TooltipCorners.Value && (_tipSprite == null || _tipStyle == style)) return TipSprite();
        if (!Plates.TryGetValue(style, out var s) || s == null) Plates[style] = s = Plate(style);
        return s;
    }

    /// <summary>
    /// Draws a 64-pixel plate for the simple styles. Each pixel gets a distance d to the outline
    /// and is banded by it: dark edge under 1.2, rim from 1.2 to 3, dark line from 3 to 4, fill
    /// beyond that.
    /// </summary>
    private static Sprite Plate(VeldeVelPlugin.CornerStyle style)
    {
        if (style == VeldeVelPlugin.CornerStyle.Forged) return ForgedPlate();
        if (style == VeldeVelPlugin.CornerStyle.Inset) return InsetPlate();
        const int S = 64;
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[S * S];
        // Corner radius is 4 for Rounded, 16 for Concave and 9 for the rest.
        float r = style == VeldeVelPlugin.CornerStyle.Rounded ? 4f : style == VeldeVelPlugin.CornerStyle.Concave ? 16f : 9f;
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float fx = x + 0.5f, fy = y + 0.5f;
                // ex and ey are the distances to the nearest vertical and horizontal texture edge;
                // d starts as the nearer of the two.
                float ex = Mathf.Min(fx, S - fx), ey = Mathf.Min(fy, S - fy);
                float d = Mathf.Min(ex, ey);
                // Concave bites a radius-16 quarter circle out of each corner, centred on the
                // corner point. Chamfer cuts at 45°, where 0.7071 (1/√2) turns ex + ey - r into a
                // perpendicular distance. Other styles round the corner outward with radius r.
                if (style == VeldeVelPlugin.CornerStyle.Concave) d = Mathf.Min(d, Mathf.Sqrt(ex * ex + ey * ey) - r);
                else if (style == VeldeVelPlugin.CornerStyle.Chamfer) d = Mathf.Min(d, (ex + ey - r) * 0.7071f);
                else if (ex < r && ey < r) d = r - Mathf.Sqrt((r - ex) * (r - ex) + (r - ey) * (r - ey));
                // Only the outermost pixel or so feathers: alpha climbs from 0 to 1 as d goes from
                // 0 to 1.
                float edge = Mathf.Clamp01(d);
                Color c;
                // Row 0 of the texture is its bottom, so fy/S < 0.5 is the lower half, where the
                // rim is 60% of the way to the darker shade.
                if (d < 1.2f) c = new Color(0.05f, 0.04f, 0.03f);
                else if (d < 3f) c = Color.Lerp(new Color(0.46f, 0.36f, 0.22f), new Color(0.3f, 0.23f, 0.14f), fy / S < 0.5f ? 0.6f : 0f);
                else if (d < 4f) c = new Color(0.03f, 0.025f, 0.02f);
                else c = new Color(0.11f, 0.075f, 0.045f);
                // The outline bands are opaque past the feathered edge, while the fill takes the
                // configured tooltip opacity.
                float a = d < 4f ? edge : VeldeVelPlugin.BackpackTooltipOpacity.Value;
                px[y * S + x] = new Color(c.r, c.g, c.b, a);
            }
        tex.SetPixels32(px);
        tex.Apply();
        // A 21-pixel border on every side keeps the corner shapes, up to the 16 radius plus the
        // 4-pixel bands, out of the stretched middle when the image is sliced.
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(21f, 21f, 21f, 21f));
    }

    private static Sprite ForgedPlate()
    {
        // 128-pixel plate whose corners have a 24-pixel square notch cut out; the banding matches
        // Plate, with an extra inner line.
        const int S = 128;
        var px = new Color32[S * S];
        var dark = new Color(0.05f, 0.04f, 0.03f);
        var rim = new Color(0.46f, 0.36f, 0.22f);
        var rimLow = new Color(0.3f, 0.23f, 0.14f);
        var fill = new Color(0.11f, 0.075f, 0.045f);
        var line = new Color(0.03f, 0.025f, 0.02f);
        float alpha = VeldeVelPlugin.BackpackTooltipOpacity.Value;
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float fx = x + 0.5f, fy = y + 0.5f;
                float ex = Mathf.Min(fx, S - fx), ey = Mathf.Min(fy, S - fy);
                // Signed distance to the notched outline; zero or below is outside the plate.
                float d = NotchIn(ex, ey, 24f);
                Color c;
                float a;
                // Outside the outline the pixel is fully transparent; the band thresholds match
                // Plate.
                if (d <= 0f) { c = dark; a = 0f; }
                else if (d < 1.2f) { c = dark; a = Mathf.Clamp01(d); }
                else if (d < 3f) { c = Color.Lerp(rim, rimLow, fy / S < 0.5f ? 0.6f : 0f); a = 1f; }
                else if (d < 4f) { c = line; a = 1f; }
                else
                {
                    c = fill;
                    a = alpha;
                    // An inner line that follows the notched outline.
                    float inner = NotchIn(ex - 18f, ey - 18f, 24f);
                    // glow is 1 within 0.35 of the inner outline and falls to 0 one unit further
                    // away.
                    float glow = 1f - Mathf.Clamp01(Mathf.Abs(inner) - 0.35f);
                    float ix = ex - 18f, iy = ey - 18f;
                    // The inner line follows the outline shifted 18 pixels inward; it is skipped
                    // where a shifted coordinate is negative while both are under 24, and where
                    // either is more than a pixel below zero.
                    if (!(Mathf.Min(ix, iy) < 0f && Mathf.Max(ix, iy) < 24f) && ix >= -1f && iy >= -1f && glow > 0f)
                    {
                        c = Color.Lerp(c, rim, 0.55f * glow);
                        a = Mathf.Lerp(a, 1f, 0.55f * glow);
                    }
                }
                px[y * S + x] = new Color(c.r, c.g, c.b, a);
            }
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(px);
        tex.Apply();
        // 48-pixel slice borders hold the notch, the 18-pixel inset line and its notch in the
        // unstretched corners.
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(48f, 48f, 48f, 48f));
    }

    private static Sprite InsetPlate()
    {
        const int S = 128;
        var px = new Color32[S * S];
        var dark = new Color(0.05f, 0.04f, 0.03f);
        var rim = new Color(0.46f, 0.36f, 0.22f);
        var rimLow = new Color(0.3f, 0.23f, 0.14f);
        var fill = new Color(0.11f, 0.075f, 0.045f);
        var line = new Color(0.03f, 0.025f, 0.02f);
        float alpha = VeldeVelPlugin.BackpackTooltipOpacity.Value;
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float fx = x + 0.5f, fy = y + 0.5f;
                float ex = Mathf.Min(fx, S - fx), ey = Mathf.Min(fy, S - fy);
                // The outline is cut at 45° across each corner where ex+ey < 20; 0.7071 turns
                // ex+ey−20 into a perpendicular distance.
                float d = Mathf.Min(Mathf.Min(ex, ey), (ex + ey - 20f) * 0.7071f);
                Color c;
                float a;
                if (d <= 0f) { c = dark; a = 0f; }
                else if (d < 1.2f) { c = dark; a = Mathf.Clamp01(d); }
                else if (d < 3f) { c = Color.Lerp(rim, rimLow, fy / S < 0.5f ? 0.6f : 0f); a = 1f; }
                else if (d < 4f) { c = line; a = 1f; }
                else
                {
                    c = fill;
                    a = alpha;
                    // An inner chamfered line, inset from the outline.
                    float ix = ex - 12f, iy = ey - 12f;
                    // The inner line follows a smaller chamfer, 12 pixels in with a 13-pixel cut.
                    float inner = Mathf.Min(Mathf.Min(ix, iy), (ix + iy - 13f) * 0.7071f);
                    float glow = 1f - Mathf.Clamp01(Mathf.Abs(inner) - 0.35f);
                    if (glow > 0f)
                    {
                        c = Color.Lerp(c, rim, 0.55f * glow);
                        a = Mathf.Lerp(a, 1f, 0.55f * glow);
                    }
                }
                px[y * S + x] = new Color(c.r, c.g, c.b, a);
            }
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(px);
        tex.Apply();
        // Same 48-pixel slice borders as the forged plate.
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(48f, 48f, 48f, 48f));
    }

    /// <summary>Signed distance to the outline of a corner with a square notch cut out of it.</summary>
    private static float NotchIn(float ex, float ey, float notch)
    {
        // Outside the frame the result is the negative distance past the nearer edge.
        if (ex < 0f || ey < 0f) return Mathf.Min(ex, ey);
        // Inside the notch square the result is negative, by the distance to its nearer inner
        // side.
        if (ex < notch && ey < notch) return -Mathf.Min(notch - ex, notch - ey);
        float toSide = ey >= notch ? ex : Mathf.Sqrt(ex * ex + (notch - ey) * (notch - ey));
        float toTop = ex >= notch ? ey : Mathf.Sqrt(ey * ey + (notch - ex) * (notch - ex));
        float toNotchX = ey <= notch ? Mathf.Abs(ex - notch) : Mathf.Sqrt((ex - notch) * (ex - notch) + (ey - notch) * (ey - notch));
        float toNotchY = ex <= notch ? Mathf.Abs(ey - notch) : Mathf.Sqrt((ex - notch) * (ex - notch) + (ey - notch) * (ey - notch));
        // Otherwise the least of the distances to the outer sides beyond the notch and to the
        // notch's two inner edges. Example with notch 24 at ex=30, ey=10: the notch's vertical
        // edge is |30−24| = 6 away, the smallest of the four.
        return Mathf.Min(Mathf.Min(toSide, toTop), Mathf.Min(toNotchX, toNotchY));
    }

    // Page tabs.

    private const int CraftPage = -2;
    /// <summary>
    /// Page values for tabs that are not game pages: crafting −2, party −3, stats −4; values 0 to 3
    /// index Pages, and −1 marks a tab with no page.
    /// </summary>
    private const int PartyPage = -3;
    private const int StatsPg = -4;

    /// <summary>
    /// Set once the tab row has been scanned for the current screen; Tick clears it when the screen
    /// changes.
    /// </summary>
    private static bool _tabsLooked;
    /// <summary>
    /// The tab under a press, acted on once the left button is released, with the page root that
    /// was open at press time.
    /// </summary>
    private static Tab _pendTab;
    /// <summary>
    /// The toggle's isOn at press time, compared on release.
    /// </summary>
    private static bool _pendOn;
    private static GameObject _pendFrom;
    private static RectTransform _statsTab;
    private static RectTransform _partyTab;
    private static string _tabErr;
    private static RectTransform _craftTab;
    private static Component _nameText;
    private static Vector3 _pvpPos;
    private static Vector3 _pvpScale;
    private static bool _pvpMoved;
    private static RectTransform _pvpGone;
    private static Vector3 _pvpGoneLocal;
    private static bool _craftLogged;
    /// <summary>
    /// Frame of the last Tabs call; a gap of more than 2 frames means the menu was just opened.
    /// </summary>
    private static int _tabsFrame = -10;

    private static readonly List<Tab> TabList = new List<Tab>();
    /// <summary>
    /// Click-method names and tab names in the same order as Pages, so an index found in one fits
    /// the others.
    /// </summary>
    private static readonly string[] OpenMethods = { "OnOpenSkills", "OnOpenTrophies", "OnOpenAchievements", "OnOpenTexts" };
    private static readonly string[] OpenNames = { "Skills", "Trophies", "Achievements", "Compendium" };
    /// <summary>
    /// Keys are the game tabs that SpaceTabs spreads across the row.
    /// </summary>
    private static readonly Dictionary<RectTransform, float> TabHome = new Dictionary<RectTransform, float>();
    /// <summary>
    /// First local position and scale of each tab, so spacing always starts from where the tabs
    /// began and does not drift.
    /// </summary>
    private static readonly Dictionary<RectTransform, Vector3> TabLocal = new Dictionary<RectTransform, Vector3>();
    private static readonly Dictionary<RectTransform, Vector3> TabScale = new Dictionary<RectTransform, Vector3>();
    /// <summary>
    /// Reused by SpaceTabs each frame to avoid allocations.
    /// </summary>
    private static readonly List<RectTransform> SpaceGame = new List<RectTransform>();
    private static readonly List<KeyValuePair<RectTransform, Vector3>> SpaceHome = new List<KeyValuePair<RectTransform, Vector3>>();

    /// <summary>
    /// One click on another page's tab switches straight to it: the click is remembered while
    /// the button is held and carried out on release.
    /// </summary>
    private static void OneClickTabs()
    {
        // On the first frame the left button is not held after a remembered press, the switch is
        // carried out once and the pending state cleared.
        if (_pendTab != null && !HoverTips.LeftHeld())
        {
            Tab tab = _pendTab;
            _pendTab = null;
            GameObject from = _pendFrom;
            _pendFrom = null;
            // Tabs for the party, stats and crafting pages switch by setting the party and stats
            // flags.
            if (tab.Page == PartyPage) { PartyPanel.MenuOpen = true; StatsPage.MenuOpen = false; }
            else if (tab.Page == StatsPg) { StatsPage.MenuOpen = true; PartyPanel.MenuOpen = false; }
            else if (tab.Page == CraftPage) { PartyPanel.MenuOpen = false; StatsPage.MenuOpen = false; }
            if (tab.Tog != null)
            {
                // A toggle is flipped only if it still has the state it had at press time, so one
                // the game already flipped on the press is not flipped back.
                if (tab.Tog.interactable && tab.Tog.isOn == _pendOn) tab.Tog.isOn = !tab.Tog.isOn;
            }
            else if (tab.Page >= 0)
            {
                GameObject root = Pages[tab.Page].Root;
                // A game page's button is clicked only when its page is not already showing; the
                // page that was open at press time is then hidden unless it is the target.
                if ((root == null || !root.activeInHierarchy) && tab.Btn is Button btn) btn.onClick.Invoke();
                root = Pages[tab.Page].Root;
                if (from != null && from != root && from.activeSelf) from.SetActive(false);
            }
            else if (from != null && from.activeSelf) from.SetActive(false);
        }
        // A new press counts only when it is a left click with a known pointer position not over a
        // popup.
        if (!HoverTips.LeftClick() || !HoverTips.Pointer(out Vector2 pos) || HoverTips.UnderPopup(pos, null)) return;
        int open = -1;
        for (int i = 0; i < Pages.Length; i++)
            if (Pages[i].Root != null && Pages[i].Root.activeInHierarchy) { open = i; break; }
        // A press is only remembered while a game page is open.
        if (open < 0) return;
        foreach (Tab tab in TabList)
        {
            if (tab.Btn == null || !tab.Btn.gameObject.activeInHierarchy) continue;
            var canvas = tab.Btn.GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)tab.Btn.transform, pos, cam)) continue;
            // A press on the open page's own tab is ignored.
            if (tab.Page == open) return;
            _pendTab = tab;
            _pendFrom = Pages[open].Root;
            _pendOn = tab.Tog != null && tab.Tog.isOn;
            return;
        }
    }

    /// <summary>
    /// Scans the tab row once per screen, then each frame resets state on a fresh open, carries out
    /// pending clicks, lays out and recolours the tabs, places the PvP toggle and sets the menu
    /// title.
    /// </summary>
    private static void Tabs(InventoryGui gui)
    {
        if (!_tabsLooked)
        {
            _tabsLooked = true;
            TabList.Clear();
            var log = new StringBuilder("VeldeVel character panel buttons:");
            Transform row = null;
            foreach (Button btn in gui.GetComponentsInChildren<Button>(true))
            {
                int page = -1;
                string method = "";
                // Persistent click targets are matched by method name: a known OnOpen method gives
                // the page index; any other method starting with OnOpen or OnShow is kept as the
                // name.
                for (int i = 0; i < btn.onClick.GetPersistentEventCount(); i++)
                {
                    string m = btn.onClick.GetPersistentMethodName(i) ?? "";
                    int n = Array.IndexOf(OpenMethods, m);
                    if (n >= 0) { page = n; method = m; }
                    else if (m.StartsWith("OnOpen") || m.StartsWith("OnShow")) method = m;
                }
                // A button is kept when it opens a known page or its kept method starts with
                // OnOpen; a button whose kept method is an OnShow one is skipped.
                if (page < 0 && !method.StartsWith("OnOpen")) continue;
                // The parent of the first kept button is taken as the tab row; every toggle under
                // it becomes a PvP tab.
                if (row == null) row = btn.transform.parent;
                string name = page >= 0 ? OpenNames[page] : method.Replace("OnOpen", "").Replace("OnShow", "");
                AddTab(btn, null, page, name, log);
            }
            if (row != null)
                foreach (Toggle tg in row.GetComponentsInChildren<Toggle>(true))
                    AddTab(tg, tg, -1, "PvP", log);
            VeldeVelPlugin.Log.LogInfo(log.ToString());
            // The crafting, party and stats tabs are cloned only when the crafting tab option is
            // on.
            if (VeldeVelPlugin.CraftingTab.Value) CraftTab();
        }
        // The menu was just opened: start on the party page when asked to, away from a station.
        if (Time.frameCount - _tabsFrame > 2)
        {
            // On a fresh open, the party page is shown first only when the party panel and
            // party-first options are on and the player is not at a crafting station; no local
            // player counts as not at one.
            PartyPanel.MenuOpen = VeldeVelPlugin.PartyPanelOn.Value && VeldeVelPlugin.PartyFirst.Value &&
                                  (Player.m_localPlayer == null || Player.m_localPlayer.GetCurrentCraftingStation() == null);
            StatsPage.MenuOpen = false;
            _pendTab = null;
            _pendFrom = null;
        }
        _tabsFrame = Time.frameCount;
        try
        {
            OneClickTabs();
            // A game page being open clears the party and stats flags, so those tabs never show as
            // active together with a game page.
            if (AnyPageOpen())
            {
                PartyPanel.MenuOpen = false;
                StatsPage.MenuOpen = false;
            }
            SpaceTabs();
            // With PvpButton on, the PvP toggle is hidden from the row; otherwise it is shown
            // again and either placed by the name or put back home.
            if (PvpButton.On) PvpOffRow();
            else
            {
                PvpBack();
                if (VeldeVelPlugin.PvpByName.Value) PvpByName(gui);
                else PvpHome();
            }
            MenuTitle(gui);
        }
        catch (Exception e)
        {
            // Only a message different from the last one logged is written, so a repeating error
            // logs once.
            if (e.Message != _tabErr)
            {
                _tabErr = e.Message;
                VeldeVelPlugin.Log.LogWarning("Tab click: " + e.Message);
            }
        }
        var lit = new Color(1f, 0.78f, 0.3f, 1f);
        var dim = new Color(0.62f, 0.56f, 0.48f, 1f);
        for (int i = 0; i < TabList.Count; i++)
        {
            Tab tab = TabList[i];
            // A toggle is lit by its own state; crafting is lit when no other page or panel is
            // open; a game page tab when its page root is active.
            bool on = tab.Tog != null ? tab.Tog.isOn
                : tab.Page == PartyPage ? PartyPanel.MenuOpen && !AnyPageOpen()
                : tab.Page == StatsPg ? StatsPage.MenuOpen && !AnyPageOpen()
                : tab.Page == CraftPage ? !AnyPageOpen() && !PartyPanel.MenuOpen && !StatsPage.MenuOpen
                : tab.Page >= 0 && Pages[tab.Page].Root != null && Pages[tab.Page].Root.activeInHierarchy;
            // A toggle that is not interactable is faded to 35% of its alpha.
            float fade = tab.Tog != null && !tab.Tog.interactable ? 0.35f : 1f;
            for (int v = 0; v < tab.Icons.Length; v++)
            {
                if (tab.Icons[v] == null) continue;
                Color o = tab.Orig[v];
                // Unlit icons are darkened per channel toward a warm tone: white becomes (0.42,
                // 0.38, 0.34) with its alpha kept.
                Color c = on ? o : new Color(o.r * 0.42f, o.g * 0.38f, o.b * 0.34f, o.a);
                c.a *= fade;
                if (tab.Icons[v].color != c) tab.Icons[v].color = c;
                // Any override sprite is cleared on every frame, so the tab always shows its own
                // sprite.
                if (tab.Icons[v].overrideSprite != null) tab.Icons[v].overrideSprite = null;
            }
            if (tab.Label != null)
            {
                Color lc = on ? lit : dim;
                lc.a *= fade;
                GameText.SetColor(tab.Label, lc);
            }
        }
    }

    private static void MenuTitle(InventoryGui gui)
    {
        // An empty configured title leaves the player name text alone.
        string title = VeldeVelPlugin.MenuTitle.Value;
        if (string.IsNullOrEmpty(title)) return;
        // The name text is found through the gui's m_playerName field once and cached.
        if (_nameText == null) _nameText = InventoryReflection.Gui("m_playerName")?.GetValue(gui) as Component;
        if (_nameText == null) return;
        var prop = InventoryReflection.Prop(_nameText.GetType(), "text");
        if (prop != null && !string.Equals(prop.GetValue(_nameText, null) as string, title))
            prop.SetValue(_nameText, title, null);
    }

    private static void PvpHome()
    {
        // Puts the toggle back at the position and scale PvpByName saved and shows its label
        // again; does nothing unless PvpByName moved it.
        if (!_pvpMoved) return;
        Tab pvp = TabList.Find(t => t.Tog != null);
        _pvpMoved = false;
        if (pvp == null || pvp.Btn == null) return;
        pvp.Btn.transform.localPosition = _pvpPos;
        pvp.Btn.transform.localScale = _pvpScale;
        if (pvp.Label != null) pvp.Label.gameObject.SetActive(true);
    }

    private static void PvpOffRow()
    {
        Tab pvp = TabList.Find(t => t.Tog != null);
        if (pvp == null || pvp.Btn == null) return;
        // Before the toggle is hidden, its off and on sprites are handed to PvpButton, falling
        // back to the first tab icon that has a sprite.
        if (PvpButton.IconOff == null && pvp.Tog != null)
        {
            if (pvp.Tog.targetGraphic is Image off && off.sprite != null) PvpButton.IconOff = off.sprite;
            if (pvp.Tog.graphic is Image onImg && onImg.sprite != null) PvpButton.IconOn = onImg.sprite;
        }
        if (PvpButton.IconOff == null && pvp.Icons != null)
            foreach (Image im in pvp.Icons)
                if (im != null && im.sprite != null) { PvpButton.IconOff = im.sprite; break; }
        // The toggle's local position is remembered when it is hidden, so PvpGoneCentre can still
        // give SpaceTabs its slot.
        if (_pvpGone == null && pvp.Btn.gameObject.activeSelf)
        {
            _pvpGone = (RectTransform)pvp.Btn.transform;
            _pvpGoneLocal = _pvpGone.localPosition;
        }
        if (pvp.Btn.gameObject.activeSelf) pvp.Btn.gameObject.SetActive(false);
        if (pvp.Label != null && pvp.Label.gameObject.activeSelf) pvp.Label.gameObject.SetActive(false);
    }

    private static void PvpBack()
    {
        // Reactivates the toggle and its label after PvpOffRow hid them.
        if (_pvpGone == null) return;
        Tab pvp = TabList.Find(t => t.Tog != null);
        if (pvp != null && pvp.Btn != null && !pvp.Btn.gameObject.activeSelf) pvp.Btn.gameObject.SetActive(true);
        if (pvp != null && pvp.Label != null && !pvp.Label.gameObject.activeSelf) pvp.Label.gameObject.SetActive(true);
        _pvpGone = null;
    }

    /// <summary>Where the hidden PvP tab's centre would be, while it is hidden.</summary>
    private static Vector3? PvpGoneCentre()
    {
        if (_pvpGone == null || !PvpButton.On) return null;
        // The rect's pivot-to-centre offset in world units is added to the remembered position
        // mapped through the parent. Null while nothing is hidden or PvpButton is off.
        Vector3 off = _pvpGone.TransformVector(_pvpGone.rect.center);
        return (_pvpGone.parent != null ? _pvpGone.parent.TransformPoint(_pvpGoneLocal) : _pvpGoneLocal) + off;
    }

    /// <summary>Shows the PvP toggle beside the player's name, at the name's text height.</summary>
    private static void PvpByName(InventoryGui gui)
    {
        Tab pvp = TabList.Find(t => t.Tog != null);
        if (pvp == null || pvp.Btn == null) return;
        // The toggle's original local position and scale are saved the first time, for PvpHome.
        if (!_pvpMoved)
        {
            _pvpMoved = true;
            _pvpPos = pvp.Btn.transform.localPosition;
            _pvpScale = pvp.Btn.transform.localScale;
        }
        if (_nameText == null) _nameText = InventoryReflection.Gui("m_playerName")?.GetValue(gui) as Component;
        var name = _nameText as Graphic;
        if (name == null || !name.gameObject.activeInHierarchy) return;
        if (pvp.Label != null && pvp.Label.gameObject.activeSelf) pvp.Label.gameObject.SetActive(false);
        var btn = (RectTransform)pvp.Btn.transform;
        RectTransform nameRt = name.rectTransform;
        float textW = 0f, fontSize = 0f;
        try
        {
            // The text's preferred width and font size are read by reflection; failures leave them
            // at 0.
            textW = Convert.ToSingle(InventoryReflection.Prop(name.GetType(), "preferredWidth")?.GetValue(name, null) ?? (object)0f);
            fontSize = Convert.ToSingle(InventoryReflection.Prop(name.GetType(), "fontSize")?.GetValue(name, null) ?? (object)0f);
        }
        catch { }
        // Without a font size, the name rect's height stands in for it.
        if (fontSize <= 0f) fontSize = nameRt.rect.height;
        float h = btn.rect.height;
        if (h <= 1f) return;
        // Scale so the button is 1.05 times the font size tall, corrected for the ratio of world
        // scales. Example: font 20, button 40 high, equal scales: k = 20·1.05/40 = 0.525.
        float k = fontSize * 1.05f / h * (nameRt.lossyScale.y / Mathf.Max(0.0001f, btn.parent != null ? btn.parent.lossyScale.y : 1f));
        var scale = new Vector3(k, k, 1f);
        if ((btn.localScale - scale).sqrMagnitude > 0.0001f) btn.localScale = scale;
        Vector3 centre = nameRt.TransformPoint(nameRt.rect.center);
        // Half the drawn name width, capped at the rect width, in world units.
        float halfName = Mathf.Min(textW, nameRt.rect.width) * 0.5f * nameRt.lossyScale.x;
        float halfBtn = btn.rect.width * 0.5f * btn.lossyScale.x;
        // The button's centre goes right of the name's centre by half the name, a 10-unit gap and
        // half the button, at the name's height.
        Vector3 want = centre + new Vector3(halfName + 10f * nameRt.lossyScale.x + halfBtn, 0f, 0f);
        Vector3 now = btn.TransformPoint(btn.rect.center);
        Vector3 move = want - now;
        move.z = 0f;
        // Moved only when off by more than half a unit.
        if (move.sqrMagnitude > 0.25f) btn.position += move;
    }

    /// <summary>Spreads the game's tabs and ours evenly across the row the game's tabs span.</summary>
    private static void SpaceTabs()
    {
        // Needs the crafting tab and at least two game tabs, both in TabHome and active.
        if (_craftTab == null || TabHome.Count < 2) return;
        List<RectTransform> game = SpaceGame;
        game.Clear();
        foreach (var kv in TabHome)
            if (kv.Key != null && kv.Key.gameObject.activeInHierarchy) game.Add(kv.Key);
        if (game.Count < 2) return;
        // First positions and scales are recorded once per tab.
        foreach (RectTransform rt in game)
            if (!TabLocal.ContainsKey(rt))
            {
                TabLocal[rt] = rt.localPosition;
                TabScale[rt] = rt.localScale;
            }
        if (!TabScale.ContainsKey(_craftTab)) TabScale[_craftTab] = _craftTab.localScale;
        var home = SpaceHome;
        home.Clear();
        foreach (RectTransform rt in game)
        {
            Vector3 local = TabLocal[rt];
            // Each tab's home centre in world space: its recorded local position mapped through
            // the parent, plus the current pivot-to-centre offset.
            Vector3 off = rt.TransformPoint(rt.rect.center) - rt.position;
            Vector3 world = (rt.parent != null ? rt.parent.TransformPoint(local) : local) + off;
            home.Add(new KeyValuePair<RectTransform, Vector3>(rt, world));
        }
        // Sorted left to right; the outermost home centres give the span, and the leftmost one's y
        // is used for our tabs.
        home.Sort((a, b) => a.Value.x.CompareTo(b.Value.x));
        float left = home[0].Value.x, right = home[home.Count - 1].Value.x, y = home[0].Value.y;
        Vector3? gone = PvpGoneCentre();
        // The hidden PvP slot still widens the span.
        if (gone.HasValue)
        {
            left = Mathf.Min(left, gone.Value.x);
            right = Mathf.Max(right, gone.Value.x);
        }
        bool party = _partyTab != null && VeldeVelPlugin.PartyPanelOn.Value;
        if (_partyTab != null && _partyTab.gameObject.activeSelf != party) _partyTab.gameObject.SetActive(party);
        bool stats = _statsTab != null && VeldeVelPlugin.StatsPageOn.Value;
        if (_statsTab != null && _statsTab.gameObject.activeSelf != stats) _statsTab.gameObject.SetActive(stats);
        // Our tabs: crafting always, plus party and stats when on. Order: party first, crafting
        // next, then the game tabs, stats last.
        int extra = 1 + (party ? 1 : 0) + (stats ? 1 : 0);
        int craftAt = 1 + (party ? 1 : 0);
        int count = home.Count + extra;
        // Example: four game tabs from x=100 to 400 with party and stats on give count 7 and step
        // 50; the span widens by 10 on each side to 90..410, so the step becomes 320/6 ≈ 53.3.
        float step = (right - left) / (count - 1);
        if (extra > 1)
        {
            float widen = step * (extra > 2 ? 0.2f : 0.6f);
            left -= widen;
            right += widen;
            step = (right - left) / (count - 1);
        }
        // Labels shrink to 90% with two extra tabs and to 80% with three.
        float labelScale = extra > 2 ? 0.8f : extra > 1 ? 0.9f : 1f;
        foreach (Tab tab in TabList)
            if (tab.Label != null && Mathf.Abs(tab.Label.transform.localScale.x - labelScale) > 0.001f)
                tab.Label.transform.localScale = new Vector3(labelScale, labelScale, 1f);
        // The configured tab scale is clamped to 0.5..1.2 and cut to 80% when there are three
        // extra tabs.
        float scale = Mathf.Clamp(VeldeVelPlugin.TabScale.Value, 0.5f, 1.2f);
        if (extra > 2) scale *= 0.8f;
        if (party)
        {
            if (!TabScale.ContainsKey(_partyTab)) TabScale[_partyTab] = _partyTab.localScale;
            PlaceAt(_partyTab, new Vector3(left, y, _partyTab.position.z), TabScale[_partyTab] * scale);
        }
        if (stats)
        {
            if (!TabScale.ContainsKey(_statsTab)) TabScale[_statsTab] = _statsTab.localScale;
            // Stats takes the last slot, count−1.
            PlaceAt(_statsTab, new Vector3(left + step * (count - 1), y, _statsTab.position.z), TabScale[_statsTab] * scale);
        }
        // Crafting takes slot 0, or slot 1 when party is first.
        PlaceAt(_craftTab, new Vector3(left + step * (craftAt - 1), y, _craftTab.position.z), TabScale[_craftTab] * scale);
        // Game tabs follow from slot craftAt in sorted order, each keeping its own home y.
        for (int i = 0; i < home.Count; i++)
            PlaceAt(home[i].Key, new Vector3(left + step * (i + craftAt), home[i].Value.y, home[i].Key.position.z), TabScale[home[i].Key] * scale);
        if (!_craftTab.gameObject.activeSelf) _craftTab.gameObject.SetActive(true);
        if (!_craftLogged)
        {
            _craftLogged = true;
            VeldeVelPlugin.Log.LogInfo("VeldeVel tabs: " + count + " across " + left.ToString("0") + "-" + right.ToString("0") +
                                            " (step " + step.ToString("0") + ")");
        }
    }

    /// <summary>
    /// Applies the scale first and then moves the tab so its rect centre lands on the target; the z
    /// of the move is dropped.
    /// </summary>
    private static void PlaceAt(RectTransform t, Vector3 worldCentre, Vector3 scale)
    {
        if ((t.localScale - scale).sqrMagnitude > 1e-05f) t.localScale = scale;
        Vector3 now = t.TransformPoint(t.rect.center);
        Vector3 move = worldCentre - now;
        move.z = 0f;
        if (move.sqrMagnitude > 0.25f) t.position += move;
    }

    /// <summary>
    /// True when t belongs to a known game page.
    /// </summary>
    internal static bool InPage(Transform t)
    {
        foreach (Page p in Pages)
            if (p.Root != null && t.IsChildOf(p.Root.transform)) return true;
        return false;
    }

    private static bool AnyPageOpen()
    {
        foreach (Page p in Pages)
            if (p.Root != null && p.Root.activeInHierarchy) return true;
        return false;
    }

    /// <summary>Clones a page tab into crafting, party and stats tabs.</summary>
    private static void CraftTab()
    {
        // Clones the first game page button, so our tabs share the row's look.
        Tab src = TabList.Find(t => t.Page >= 0 && t.Btn is Button);
        if (src == null) return;
        Transform row = src.Btn.transform.parent;
        // If the row already has a RH_CraftTab, no tabs are added.
        if (row.Find("RH_CraftTab") != null) return;

        GameObject craft = UnityEngine.Object.Instantiate(src.Btn.gameObject, row, false);
        craft.name = "RH_CraftTab";
        // Children named RH_ that were copied along are destroyed.
        foreach (Transform ch in craft.GetComponentsInChildren<Transform>(true))
            if (ch != craft.transform && ch.name.StartsWith("RH_")) UnityEngine.Object.Destroy(ch.gameObject);
        Component tip = craft.GetComponent("UITooltip");
        // DestroyImmediate removes the tooltip now; Destroy only acts at the end of the frame, and
        // AddTab below would still find the component.
        if (tip != null) UnityEngine.Object.DestroyImmediate(tip);
        var craftBtn = craft.GetComponent<Button>();
        // A new event replaces the copied click listeners, so the clone no longer opens the source
        // page.
        craftBtn.onClick = new Button.ButtonClickedEvent();
        craftBtn.onClick.AddListener(() =>
        {
            PartyPanel.MenuOpen = false;
            StatsPage.MenuOpen = false;
            foreach (Page p in Pages)
                if (p.Root != null && p.Root.activeSelf) p.Root.SetActive(false);
        });
        Sprite hammer = Skin.Load("tab_hammer", default(Vector4));
        Image icon = null;
        float iconArea = 0f;
        // The largest enabled image that is not a background or frame becomes the hammer icon.
        foreach (Image im in craft.GetComponentsInChildren<Image>(true))
        {
            if (!im.enabled) continue;
            string nm = (im.name + " " + (im.sprite != null ? im.sprite.name : "")).ToLowerInvariant();
            if (nm.Contains("bkg") || nm.Contains("background") || nm.Contains("frame")) continue;
            float area = im.rectTransform.rect.width * im.rectTransform.rect.height;
            if (area > iconArea) { iconArea = area; icon = im; }
        }
        if (icon != null && hammer != null)
        {
            icon.sprite = hammer;
            icon.overrideSprite = null;
            icon.color = Color.white;
            icon.preserveAspect = true;
        }
        craft.transform.SetSiblingIndex(src.Btn.transform.GetSiblingIndex());
        _craftTab = (RectTransform)craft.transform;
        // TabHome is filled from the tabs found so far, before ours are added, so only game tabs
        // are spread as game tabs; the PvP toggle is left out when it sits by the name.
        TabHome.Clear();
        foreach (Tab tab in TabList)
            if (tab.Btn != null && (tab.Tog == null || !VeldeVelPlugin.PvpByName.Value))
                TabHome[(RectTransform)tab.Btn.transform] = tab.Btn.transform.localPosition.x;
        AddTab(craftBtn, null, CraftPage, "Crafting", new StringBuilder());

        // Party and stats are cloned from the finished crafting tab, so their icon is found as the
        // image now holding the hammer sprite.
        GameObject party = UnityEngine.Object.Instantiate(craft, row, false);
        party.name = "RH_PartyTab";
        foreach (Transform ch in party.GetComponentsInChildren<Transform>(true))
            if (ch != party.transform && ch.name.StartsWith("RH_")) UnityEngine.Object.Destroy(ch.gameObject);
        var partyBtn = party.GetComponent<Button>();
        partyBtn.onClick = new Button.ButtonClickedEvent();
        partyBtn.onClick.AddListener(() =>
        {
            PartyPanel.MenuOpen = true;
            StatsPage.MenuOpen = false;
            foreach (Page p in Pages)
                if (p.Root != null && p.Root.activeSelf) p.Root.SetActive(false);
        });
        Sprite partySprite = Skin.Load("tab_party", default(Vector4));
        Image partyIcon = null;
        float partyArea = 0f;
        foreach (Image im in party.GetComponentsInChildren<Image>(true))
        {
            if (!im.enabled) continue;
            float area = im.rectTransform.rect.width * im.rectTransform.rect.height;
            if (im.sprite == hammer && area > partyArea) { partyArea = area; partyIcon = im; }
        }
        if (partyIcon != null && partySprite != null)
        {
            partyIcon.sprite = partySprite;
            partyIcon.overrideSprite = null;
            partyIcon.color = Color.white;
            partyIcon.preserveAspect = true;
        }
        // Inserted at the crafting tab's sibling index; on-screen positions come from SpaceTabs.
        party.transform.SetSiblingIndex(craft.transform.GetSiblingIndex());
        _partyTab = (RectTransform)party.transform;
        AddTab(partyBtn, null, PartyPage, "Party", new StringBuilder());

        GameObject stats = UnityEngine.Object.Instantiate(craft, row, false);
        stats.name = "RH_StatsTab";
        foreach (Transform ch in stats.GetComponentsInChildren<Transform>(true))
            if (ch != stats.transform && ch.name.StartsWith("RH_")) UnityEngine.Object.Destroy(ch.gameObject);
        var statsBtn = stats.GetComponent<Button>();
        statsBtn.onClick = new Button.ButtonClickedEvent();
        statsBtn.onClick.AddListener(() =>
        {
            StatsPage.MenuOpen = true;
            PartyPanel.MenuOpen = false;
            foreach (Page p in Pages)
                if (p.Root != null && p.Root.activeSelf) p.Root.SetActive(false);
        });
        Sprite statsSprite = Skin.Load("tab_stats", default(Vector4));
        Image statsIcon = null;
        float statsArea = 0f;
        foreach (Image im in stats.GetComponentsInChildren<Image>(true))
        {
            if (!im.enabled) continue;
            float area = im.rectTransform.rect.width * im.rectTransform.rect.height;
            if (im.sprite == hammer && area > statsArea) { statsArea = area; statsIcon = im; }
        }
        if (statsIcon != null && statsSprite != null)
        {
            statsIcon.sprite = statsSprite;
            statsIcon.overrideSprite = null;
            statsIcon.color = Color.white;
            statsIcon.preserveAspect = true;
        }
        stats.transform.SetSiblingIndex(craft.transform.GetSiblingIndex());
        _statsTab = (RectTransform)stats.transform;
        AddTab(statsBtn, null, StatsPg, "Stats", new StringBuilder());
    }

    /// <summary>
    /// Records a tab: its icon images, its original colours and a label under it, and removes the
    /// button's own visual effects.
    /// </summary>
    private static void AddTab(Selectable b, Toggle tg, int page, string label, StringBuilder log)
    {
        var tab = new Tab { Btn = b, Tog = tg, Page = page };
        var icons = new List<Image>();
        foreach (Image im in b.GetComponentsInChildren<Image>(true))
        {
            string nm = (im.name + " " + (im.sprite != null ? im.sprite.name : "")).ToLowerInvariant();
            if (nm.Contains("bkg") || nm.Contains("background") || nm.Contains("frame")) continue;
            // The toggle's check graphic is not an icon; the toggle draws it.
            if (tg != null && tg.graphic == im) continue;
            icons.Add(im);
        }
        tab.Icons = icons.ToArray();
        // Transition switched off; Tabs sets the icon colours itself each frame.
        b.transition = Selectable.Transition.None;
        HotbarScaler.StripEffects(b.gameObject);
        // Shadows, glows and near-black overlays are hidden; the list goes to the log.
        var seen = new StringBuilder();
        foreach (Image im in b.GetComponentsInChildren<Image>(true))
        {
            Color c = im.color;
            string nm = im.name.ToLowerInvariant() + " " + (im.sprite != null ? im.sprite.name.ToLowerInvariant() : "");
            // Hidden: images named shadow or glow, and near-black visible ones (brightest channel
            // under 0.2, alpha above 0) that are not on the button object itself. && binds before
            // ||.
            bool hide = nm.Contains("shadow") || nm.Contains("glow") ||
                        Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.2f && c.a > 0f && im.transform != b.transform;
            seen.Append(' ').Append(im.name).Append('(').Append(im.sprite != null ? im.sprite.name : "-").Append(' ')
                .Append(ColorUtility.ToHtmlStringRGBA(c)).Append(hide ? " hidden" : "").Append(')');
            if (hide) im.enabled = false;
        }
        VeldeVelPlugin.Log.LogInfo("VeldeVel tab " + b.name + " images:" + seen);
        // Disabled images are dropped, and Orig holds each remaining icon's colour at the same
        // index.
        tab.Icons = Array.FindAll(tab.Icons, im => im != null && im.enabled);
        tab.Orig = Array.ConvertAll(tab.Icons, im => im.color);
        Component tip = b.GetComponent("UITooltip");
        if (tip != null)
        {
            string topic = AccessTools.Field(tip.GetType(), "m_topic")?.GetValue(tip) as string;
            string text = AccessTools.Field(tip.GetType(), "m_text")?.GetValue(tip) as string;
            string shown = HoverTips.Localize(string.IsNullOrEmpty(topic) ? text ?? "" : topic);
            // The tooltip's localised text replaces the label when it is 1 to 17 characters and
            // does not start with $.
            if (shown.Length > 0 && shown.Length < 18 && !shown.StartsWith("$")) label = shown;
        }
        log.Append(' ').Append(b.name).Append('/').Append(label);
        if (label.Length > 0)
        {
            float size = VeldeVelPlugin.TabLabelSize.Value;
            tab.Label = GameText.Create(b.transform, label, size, Color.white, true);
            if (tab.Label != null)
            {
                var lr = (RectTransform)tab.Label.transform;
                var anchor = new Vector2(0.5f, 0f);
                lr.anchorMax = anchor;
                lr.anchorMin = anchor;
                // The label is anchored at the bottom centre and sits 0.35 times the font size
                // below it.
                lr.anchoredPosition = new Vector2(0f, -size * 0.35f);
            }
        }
        TabList.Add(tab);
    }

    // Pages docked inside the crafting panel.

    private static CanvasGroup _craftGroup;
    /// <summary>
    /// Set after the first compendium layout failure, so it is logged once.
    /// </summary>
    private static bool _compErr;
    private static bool _compPlaced;
    /// <summary>
    /// The frame currently docked beside the crafting panel, with its original parent, sibling
    /// index and rect values, restored by Undock.
    /// </summary>
    private static RectTransform _docked;
    private static Transform _dockHome;
    private static int _dockIndex;
    private static Vector2 _hAMin;
    private static Vector2 _hAMax;
    private static Vector2 _hPivot;
    private static Vector2 _hSize;
    private static Vector2 _hPos;
    private static Vector3 _hScale;
    private static bool _dockLogged;
    private static bool _compLogDone;
    /// <summary>
    /// The compendium's outer close button whose raycasts were switched off, switched back on by
    /// CompendiumRestore.
    /// </summary>
    private static Graphic _outerClose;

    /// <summary>
    /// Order matches OpenMethods and OpenNames; each field names the gui member that holds the
    /// page.
    /// </summary>
    private static readonly Page[] Pages =
    {
        new Page { Field = "m_skillsDialog" },
        new Page { Field = "m_trophiesPanel" },
        new Page { Field = "m_achievementsPanel" },
        new Page { Field = "m_textsDialog" }
    };
    private static readonly Vector3[] Cc = new Vector3[4];
    private static readonly Vector3[] Bc = new Vector3[4];
    /// <summary>
    /// First-seen rect values of each compendium part changed through Keep, put back by
    /// CompendiumRestore.
    /// </summary>
    private static readonly Dictionary<RectTransform, Saved> CompHome = new Dictionary<RectTransform, Saved>();
    /// <summary>
    /// Original alpha of each shade graphic hidden in the compendium.
    /// </summary>
    private static readonly Dictionary<Graphic, float> CompShade = new Dictionary<Graphic, float>();
    private static readonly string[] Shades = { "darken", "blur" };
    private static readonly List<Component> CompComps = new List<Component>();

    internal static void FitNow(InventoryGui gui)
    {
        try { Skills(gui); }
        catch (Exception e) { Quiet.Warn("Page placement: " + e.Message); }
    }

    /// <summary>
    /// Puts each open game page over the crafting panel, or back home when closed, and hides the
    /// crafting panel while any page, the party panel or the stats page covers it.
    /// </summary>
    private static void Skills(InventoryGui gui)
    {
        var craft = InventoryReflection.Gui("m_crafting")?.GetValue(gui) as RectTransform;
        if (craft == null) return;
        bool inPanel = VeldeVelPlugin.SkillsInCraftPanel.Value;
        bool covered = false;
        foreach (Page pg in Pages)
        {
            if (pg.Root == null)
            {
                // The page may be held as a GameObject or as a component; either gives the root.
                object v = InventoryReflection.Gui(pg.Field)?.GetValue(gui);
                pg.Root = v as GameObject ?? (v as Component)?.gameObject;
                pg.Looked = false;
                pg.DlgLooked = false;
            }
            if (pg.Root == null) continue;
            bool texts = pg.Field == "m_textsDialog";
            // With the compendium option off, the compendium is undocked and restored and then
            // skipped.
            if (texts && !VeldeVelPlugin.CompendiumInPanel.Value)
            {
                Undock();
                if (pg.Moved) Restore(pg);
                continue;
            }
            // A page is placed only when the in-panel option is on and its root is active.
            bool show = inPanel && pg.Root.activeInHierarchy;
            if (!pg.Looked)
            {
                pg.Looked = true;
                // First look: the page's frame is found and its rect saved; the compendium prefers
                // a child named Texts_frame.
                pg.Box = texts ? pg.Root.transform.Find("Texts_frame") as RectTransform ?? FindBox(pg.Root) : FindBox(pg.Root);
                if (pg.Box != null) Save(pg);
                if (texts && pg.Box != null) CompendiumLog(pg.Root.transform);
                // The compendium is marked stretched, so StretchInside never runs on it.
                if (texts) pg.Stretched = true;
            }
            if (pg.Box == null) continue;
            // The compendium is docked next to the crafting panel; other pages are fitted over it.
            if (texts)
            {
                if (!show) Undock();
                else
                {
                    covered = true;
                    Dock(pg, craft);
                }
            }
            else if (!show)
            {
                if (pg.Moved) Restore(pg);
            }
            else
            {
                covered = true;
                Fit(pg, craft);
                // Under the crafting panel, the page's own CanvasGroup ignores parent groups, so
                // the crafting group's alpha 0 below neither hides nor blocks it.
                if (pg.Root.transform.IsChildOf(craft))
                {
                    var cg = pg.Root.GetComponent<CanvasGroup>() ?? pg.Root.AddComponent<CanvasGroup>();
                    if (!cg.ignoreParentGroups)
                    {
                        cg.ignoreParentGroups = true;
                        cg.alpha = 1f;
                        cg.blocksRaycasts = true;
                        cg.interactable = true;
                    }
                }
            }
        }
        if (_craftGroup == null) _craftGroup = craft.GetComponent<CanvasGroup>() ?? craft.gameObject.AddComponent<CanvasGroup>();
        // The party panel and stats page also count as covering.
        if (PartyPanel.MenuOpen && VeldeVelPlugin.PartyPanelOn.Value) covered = true;
        if (StatsPage.MenuOpen) covered = true;
        // The crafting page hides while another page sits on top of it.
        float alpha = covered ? 0f : 1f;
        // The group is written only when the wanted alpha changes.
        if (_craftGroup.alpha != alpha)
        {
            _craftGroup.alpha = alpha;
            _craftGroup.blocksRaycasts = !covered;
            _craftGroup.interactable = !covered;
        }
    }

    /// <summary>The page's frame: the largest image that is not screen-sized, walked up to the page's child.</summary>
    private static RectTransform FindBox(GameObject root)
    {
        // Largest image by on-screen area, skipping the root's own image and any at least 80% of
        // the screen wide or 90% tall, then climbed to the ancestor that is a direct child of the
        // root.
        RectTransform best = null;
        float bestArea = 0f;
        var corners = new Vector3[4];
        foreach (Image im in root.GetComponentsInChildren<Image>(true))
        {
            if (im.transform == root.transform) continue;
            im.rectTransform.GetWorldCorners(corners);
            float w = Mathf.Abs(corners[2].x - corners[0].x);
            float h = Mathf.Abs(corners[2].y - corners[0].y);
            if (w >= Screen.width * 0.8f || h >= Screen.height * 0.9f || w * h <= bestArea) continue;
            bestArea = w * h;
            best = im.rectTransform;
        }
        // With no candidate image, the root itself is the frame.
        if (best == null) return root.transform as RectTransform;
        RectTransform box = best;
        while (box.parent != null && box.parent != root.transform)
        {
            if (!(box.parent is RectTransform up)) break;
            box = up;
        }
        return box;
    }

    /// <summary>Children that nearly fill their parent are anchored to stretch with it.</summary>
    private static void StretchInside(RectTransform root)
    {
        // Re-anchors children that nearly fill their parent so they stretch with it when the frame
        // is resized.
        var all = new List<RectTransform>();
        foreach (RectTransform rt in root.GetComponentsInChildren<RectTransform>(true))
            if (rt != root) all.Add(rt);
        var fits = new List<KeyValuePair<RectTransform, Vector4>>();
        foreach (RectTransform rt in all)
        {
            if (!(rt.parent is RectTransform parent)) continue;
            // Scroll content keeps its own layout.
            if (rt.GetComponentInParent<ScrollRect>() != null && rt.parent.GetComponent<ScrollRect>() == null && rt.GetComponent<ScrollRect>() == null)
            {
                // Content inside a scroll view's content keeps its own layout.
                ScrollRect sr = rt.GetComponentInParent<ScrollRect>();
                if (sr.content != null && (rt == sr.content || rt.IsChildOf(sr.content))) continue;
            }
            Rect pr = parent.rect, r = rt.rect;
            if (pr.width < 1f || pr.height < 1f) continue;
            Vector2 min = parent.InverseTransformPoint(rt.TransformPoint(r.min));
            Vector2 max = parent.InverseTransformPoint(rt.TransformPoint(r.max));
            // Wide means at least 70% of the parent's width with a point anchor on x; tall means
            // at least 60% of the height with a point anchor on y.
            bool wide = r.width >= pr.width * 0.7f && rt.anchorMin.x == rt.anchorMax.x;
            bool tall = r.height >= pr.height * 0.6f && rt.anchorMin.y == rt.anchorMax.y;
            // Stored as offsets from the parent's edges; NaN marks an axis left alone.
            if (wide || tall)
                fits.Add(new KeyValuePair<RectTransform, Vector4>(rt, new Vector4(
                    wide ? min.x - pr.xMin : float.NaN, tall ? min.y - pr.yMin : float.NaN,
                    wide ? max.x - pr.xMax : float.NaN, tall ? max.y - pr.yMax : float.NaN)));
        }
        foreach (var kv in fits)
        {
            RectTransform rt = kv.Key;
            Vector4 o = kv.Value;
            Vector2 aMin = rt.anchorMin, aMax = rt.anchorMax, oMin = rt.offsetMin, oMax = rt.offsetMax;
            // Example: in an 800-wide parent, a child spanning 20..780 gets anchors 0..1 with
            // offsetMin.x 20 and offsetMax.x −20.
            if (!float.IsNaN(o.x)) { aMin.x = 0f; aMax.x = 1f; oMin.x = o.x; oMax.x = o.z; }
            if (!float.IsNaN(o.y)) { aMin.y = 0f; aMax.y = 1f; oMin.y = o.y; oMax.y = o.w; }
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = oMin;
            rt.offsetMax = oMax;
        }
    }

    private static void Save(Page pg)
    {
        RectTransform box = pg.Box;
        pg.AMin = box.anchorMin;
        pg.AMax = box.anchorMax;
        pg.Pivot = box.pivot;
        pg.Size = box.sizeDelta;
        pg.Pos = box.localPosition;
        pg.Scale = box.localScale;
    }

    private static void Restore(Page pg)
    {
        RectTransform box = pg.Box;
        // The compendium's inner parts are restored before its frame.
        if (pg.Field == "m_textsDialog") CompendiumRestore();
        box.anchorMin = pg.AMin;
        box.anchorMax = pg.AMax;
        box.pivot = pg.Pivot;
        box.sizeDelta = pg.Size;
        box.localPosition = pg.Pos;
        box.localScale = pg.Scale;
        pg.Moved = false;
    }

    /// <summary>
    /// Fits a page's frame over the crafting panel's world rect with centred anchors and scale 1,
    /// then lays out its dialog.
    /// </summary>
    private static void Fit(Page pg, RectTransform craft)
    {
        RectTransform box = pg.Box;
        if (!(box.parent is RectTransform parent)) return;
        craft.GetWorldCorners(Cc);
        // The first fit also stretches the frame's children.
        if (!pg.Stretched)
        {
            pg.Stretched = true;
            StretchInside(box);
        }
        var mid = new Vector2(0.5f, 0.5f);
        Vector3 centre = (Cc[0] + Cc[2]) * 0.5f;
        // For the compendium, size and centre are measured in the grandparent's space, and the
        // anchored position is offset by the parent's local position and rect centre.
        if (pg.Field == "m_textsDialog" && parent.parent != null)
        {
            Transform up = parent.parent;
            Vector3 lo = up.InverseTransformPoint(Cc[0]);
            Vector3 hi = up.InverseTransformPoint(Cc[2]);
            Vector3 c = up.InverseTransformPoint(centre);
            var size = new Vector2(Mathf.Abs(hi.x - lo.x), Mathf.Abs(hi.y - lo.y));
            // A size under 10 units or not a finite number leaves the frame unchanged.
            if (size.x < 10f || size.y < 10f || float.IsNaN(size.x) || float.IsInfinity(size.x)) return;
            Tx.Anchors(box, mid, mid, mid);
            Tx.Scale(box, Vector3.one);
            Tx.Size(box, size);
            Tx.Anchored(box, new Vector2(c.x - parent.localPosition.x, c.y - parent.localPosition.y) - parent.rect.center);
        }
        else
        {
            // Other pages: size in the parent's space, centred on the crafting panel's world
            // centre.
            Vector3 lo = parent.InverseTransformPoint(Cc[0]);
            Vector3 hi = parent.InverseTransformPoint(Cc[2]);
            var size = new Vector2(Mathf.Abs(hi.x - lo.x), Mathf.Abs(hi.y - lo.y));
            Tx.Anchors(box, mid, mid, mid);
            Tx.Scale(box, Vector3.one);
            Tx.Size(box, size);
            Tx.Pos(box, new Vector3(centre.x, centre.y, box.position.z));
        }
        pg.Moved = true;
        // The dialogs are looked up, then laid out to the new frame by their own helpers.
        Dialogs(pg);
        SkillsDialog sd = pg.Sd;
        if (sd != null) SkillsDialog_Setup_Patch.Layout(sd, box);
        TextsDialog td = pg.Td;
        if (td != null)
            try { CompendiumLayout(td, box); }
            catch (Exception e)
            {
                if (!_compErr)
                {
                    _compErr = true;
                    VeldeVelPlugin.Log.LogWarning("Compendium layout: " + e);
                }
            }
        // Grids.Refresh runs after every fit.
        Grids.Refresh();
    }

    private static void Dialogs(Page pg)
    {
        // Done once a dialog is found or the root is missing; otherwise, after the first look, the
        // search repeats only every 30th frame.
        if (pg.DlgLooked && (pg.Sd != null || pg.Td != null || pg.Root == null)) return;
        // Not found yet: look again every 30 frames.
        if (pg.DlgLooked && Time.frameCount % 30 != 0) return;
        pg.DlgLooked = true;
        pg.Sd = pg.Root.GetComponent<SkillsDialog>() ?? pg.Root.GetComponentInChildren<SkillsDialog>(true);
        pg.Td = pg.Root.GetComponent<TextsDialog>() ?? pg.Root.GetComponentInChildren<TextsDialog>(true);
    }

    /// <summary>Moves the page's frame beside the crafting panel and gives it the same rect.</summary>
    private static void Dock(Page pg, RectTransform craft)
    {
        RectTransform box = pg.Box;
        if (box == null || craft == null || craft.parent == null) return;
        // On docking a different frame, the current one is undocked, this one's home is saved, and
        // it is reparented one sibling after the crafting panel so it draws above it.
        if (_docked != box)
        {
            Undock();
            _docked = box;
            _dockHome = box.parent;
            _dockIndex = box.GetSiblingIndex();
            _hAMin = box.anchorMin;
            _hAMax = box.anchorMax;
            _hPivot = box.pivot;
            _hSize = box.sizeDelta;
            _hPos = box.anchoredPosition;
            _hScale = box.localScale;
            box.SetParent(craft.parent, false);
            box.SetSiblingIndex(craft.GetSiblingIndex() + 1);
        }
        if (!box.gameObject.activeSelf) box.gameObject.SetActive(true);
        // Every frame the frame copies the crafting panel's anchors, pivot, size, position, scale
        // and rotation, so it follows any change to the panel.
        if (box.anchorMin != craft.anchorMin) box.anchorMin = craft.anchorMin;
        if (box.anchorMax != craft.anchorMax) box.anchorMax = craft.anchorMax;
        if (box.pivot != craft.pivot) box.pivot = craft.pivot;
        if (box.sizeDelta != craft.sizeDelta) box.sizeDelta = craft.sizeDelta;
        if (box.anchoredPosition != craft.anchoredPosition) box.anchoredPosition = craft.anchoredPosition;
        if (box.localScale != craft.localScale) box.localScale = craft.localScale;
        if (box.localRotation != craft.localRotation) box.localRotation = craft.localRotation;
        Dialogs(pg);
        TextsDialog td = pg.Td;
        if (td != null)
            try { CompendiumLayout(td, box); }
            catch (Exception e)
            {
                if (!_compErr)
                {
                    _compErr = true;
                    VeldeVelPlugin.Log.LogWarning("Compendium layout: " + e);
                }
            }
        // Logged once, when the frame has a real width.
        if (!_dockLogged && WorldRect(box).width > 10f)
        {
            _dockLogged = true;
            VeldeVelPlugin.Log.LogInfo("VeldeVel compendium docked: page " + WorldRect(box).ToString("0") +
                                            " crafting " + WorldRect(craft).ToString("0") + " under " + craft.parent.name);
        }
    }

    private static void Undock()
    {
        // Puts the docked frame back: compendium parts first, then its parent, sibling index
        // (clamped to the child count) and rect, and makes sure it is active.
        if (_docked == null) return;
        RectTransform box = _docked;
        _docked = null;
        CompendiumRestore();
        if (_dockHome != null)
        {
            box.SetParent(_dockHome, false);
            box.SetSiblingIndex(Mathf.Min(_dockIndex, _dockHome.childCount - 1));
        }
        box.anchorMin = _hAMin;
        box.anchorMax = _hAMax;
        box.pivot = _hPivot;
        box.sizeDelta = _hSize;
        box.anchoredPosition = _hPos;
        box.localScale = _hScale;
        if (!box.gameObject.activeSelf) box.gameObject.SetActive(true);
    }

    private static void CompendiumLog(Transform root)
    {
        if (_compLogDone) return;
        _compLogDone = true;
        var sb = new StringBuilder("VeldeVel compendium (before):\n");
        WalkWorld(sb, root, 0);
        VeldeVelPlugin.Log.LogInfo(sb.ToString());
    }

    /// <summary>
    /// Only the first values seen for a rect are kept, so repeated layouts still restore to the
    /// original.
    /// </summary>
    private static void Keep(RectTransform rt)
    {
        if (rt == null || CompHome.ContainsKey(rt)) return;
        CompHome[rt] = new Saved { AMin = rt.anchorMin, AMax = rt.anchorMax, Pivot = rt.pivot, OMin = rt.offsetMin, OMax = rt.offsetMax };
    }

    private static void Set(RectTransform rt, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
    {
        if (rt == null) return;
        Keep(rt);
        if (rt.anchorMin != aMin) rt.anchorMin = aMin;
        if (rt.anchorMax != aMax) rt.anchorMax = aMax;
        if (rt.offsetMin != oMin) rt.offsetMin = oMin;
        if (rt.offsetMax != oMax) rt.offsetMax = oMax;
    }

    /// <summary>
    /// Restores every kept rect and shade alpha and the outer close button's raycasts, then empties
    /// the caches.
    /// </summary>
    private static void CompendiumRestore()
    {
        foreach (var kv in CompHome)
        {
            if (kv.Key == null) continue;
            kv.Key.anchorMin = kv.Value.AMin;
            kv.Key.anchorMax = kv.Value.AMax;
            kv.Key.pivot = kv.Value.Pivot;
            kv.Key.offsetMin = kv.Value.OMin;
            kv.Key.offsetMax = kv.Value.OMax;
        }
        CompHome.Clear();
        foreach (var kv in CompShade)
        {
            if (kv.Key == null) continue;
            Color c = kv.Key.color;
            c.a = kv.Value;
            kv.Key.color = c;
        }
        CompShade.Clear();
        if (_outerClose != null)
        {
            _outerClose.raycastTarget = true;
            _outerClose = null;
        }
    }

    /// <summary>
    /// Lays the lore page out inside its frame: list on the left, text on the right, close
    /// button at the bottom, and the full-screen shades and outer close button switched off.
    /// </summary>
    private static void CompendiumLayout(TextsDialog td, RectTransform box)
    {
        // Shades named darken and blur are made fully transparent; their original alpha is kept
        // first.
        Transform root = td.transform;
        foreach (string shade in Shades)
        {
            Transform t = root.Find(shade);
            if (t == null) continue;
            var g = t.GetComponent<Graphic>();
            if (g == null) continue;
            if (!CompShade.ContainsKey(g)) CompShade[g] = g.color.a;
            if (g.color.a > 0f)
            {
                Color c = g.color;
                c.a = 0f;
                g.color = c;
            }
        }
        // The outer close button stops catching clicks; it is remembered only when its raycasts
        // were on.
        Transform close = root.Find("Closebutton");
        if (close != null)
        {
            var cg = close.GetComponent<Graphic>();
            if (cg != null && cg.raycastTarget)
            {
                cg.raycastTarget = false;
                _outerClose = cg;
            }
        }
        var left = InventoryReflection.Field(typeof(TextsDialog), "m_leftScrollRect")?.GetValue(td) as Component;
        var area = InventoryReflection.Field(typeof(TextsDialog), "m_textArea")?.GetValue(td) as Component;
        // Each side is the named child if present, otherwise the highest branch holding one scroll
        // part but not the other.
        RectTransform list = box.Find("TextList") as RectTransform
                             ?? (left != null ? Branch(left.transform, area != null ? area.transform : box, box) as RectTransform : null);
        RectTransform text = box.Find("TextArea") as RectTransform
                             ?? (area != null ? Branch(area.transform, left != null ? left.transform : box, box) as RectTransform : null);
        var bkg = box.Find("bkg") as RectTransform;
        var topic = box.Find("topic") as RectTransform;
        var closeRt = box.Find("Closebutton") as RectTransform;
        // The background reaches 13 units past the frame on every side.
        Set(bkg, Vector2.zero, Vector2.one, new Vector2(-13f, -13f), new Vector2(13f, 13f));
        // The topic strip runs along the top, 26 in from each side and from 18 to 66 below the top
        // edge.
        if (topic != null) Set(topic, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(26f, -66f), new Vector2(-26f, -18f));
        if (closeRt != null)
        {
            Keep(closeRt);
            var bottom = new Vector2(0.5f, 0f);
            // The close button is pinned at bottom centre, 14 units up.
            if (closeRt.anchorMin != bottom || closeRt.anchorMax != bottom) closeRt.anchorMin = closeRt.anchorMax = bottom;
            if (closeRt.pivot != bottom) closeRt.pivot = bottom;
            Tx.Anchored(closeRt, new Vector2(0f, 14f));
        }
        if (list != null)
        {
            // The list takes the left 40% and the text the right 60%, both 78 from the bottom and
            // 72 from the top, with 26 at the outer sides and 7 between them.
            Set(list, new Vector2(0f, 0f), new Vector2(0.4f, 1f), new Vector2(26f, 78f), new Vector2(-7f, -72f));
            FillWithBar(list, left as ScrollRect);
        }
        if (text != null)
        {
            Set(text, new Vector2(0.4f, 0f), new Vector2(1f, 1f), new Vector2(7f, 78f), new Vector2(-26f, -72f));
            FillWithBar(text, area != null
                ? area.GetComponentInParent<ScrollRect>() ?? area.GetComponentInChildren<ScrollRect>(true)
                : text.GetComponentInChildren<ScrollRect>(true));
        }
        ScrollRect textScroll = text != null ? text.GetComponentInChildren<ScrollRect>(true) : null;
        if (textScroll != null && textScroll.content != null)
        {
            // The text content stretches across with 6-unit margins, its layout controls child
            // widths, row fitters stop fixing widths and word wrapping is turned on.
            RectTransform content = textScroll.content;
            Keep(content);
            if (content.anchorMin.x != 0f || content.anchorMax.x != 1f)
            {
                content.anchorMin = new Vector2(0f, content.anchorMin.y);
                content.anchorMax = new Vector2(1f, content.anchorMax.y);
            }
            if (content.offsetMin.x != 6f || content.offsetMax.x != -6f)
            {
                content.offsetMin = new Vector2(6f, content.offsetMin.y);
                content.offsetMax = new Vector2(-6f, content.offsetMax.y);
            }
            var vl = content.GetComponent<VerticalLayoutGroup>();
            if (vl != null && (!vl.childControlWidth || !vl.childForceExpandWidth))
            {
                vl.childControlWidth = true;
                vl.childForceExpandWidth = true;
            }
            foreach (Transform row in content)
            {
                var fit = row.GetComponent<ContentSizeFitter>();
                if (fit != null && fit.horizontalFit != ContentSizeFitter.FitMode.Unconstrained)
                    fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                row.GetComponents(CompComps);
                foreach (Component t in TextsOf(CompComps))
                    try { InventoryReflection.Prop(t.GetType(), "enableWordWrapping")?.SetValue(t, true, null); } catch { }
                CompComps.Clear();
            }
        }
        // The list content stretches across with no margins, and rows with point anchors get the
        // scroll view's width.
        if (left is ScrollRect listScroll && listScroll.content != null)
        {
            RectTransform content = listScroll.content;
            Keep(content);
            if (content.anchorMin.x != 0f || content.anchorMax.x != 1f)
            {
                content.anchorMin = new Vector2(0f, content.anchorMin.y);
                content.anchorMax = new Vector2(1f, content.anchorMax.y);
            }
            if (content.offsetMin.x != 0f || content.offsetMax.x != 0f)
            {
                content.offsetMin = new Vector2(0f, content.offsetMin.y);
                content.offsetMax = new Vector2(0f, content.offsetMax.y);
            }
            float w = ((RectTransform)listScroll.transform).rect.width;
            foreach (Transform ch in content)
                if (ch is RectTransform crt && crt.anchorMin.x == crt.anchorMax.x && Mathf.Abs(crt.rect.width - w) > 0.5f)
                    crt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w);
        }
        // Logged once, when the frame has a real width.
        if (!_compPlaced && WorldRect(box).width > 10f)
        {
            _compPlaced = true;
            VeldeVelPlugin.Log.LogInfo("VeldeVel compendium placed: page " + WorldRect(box).ToString("0") +
                                            (list != null ? " list " + WorldRect(list).ToString("0") : " no list") +
                                            (text != null ? " text " + WorldRect(text).ToString("0") : " no text"));
        }
    }

    /// <summary>Stretches the scroll view over its side, leaving room on the right for its bar.</summary>
    private static void FillWithBar(RectTransform side, ScrollRect sr)
    {
        // Stretches the scroll rect and its ancestors up to the side; the scroll rect leaves 14
        // units on the right when there is a bar, which is pinned 10 units wide along the right
        // edge.
        if (side == null) return;
        Scrollbar bar = side.GetComponentInChildren<Scrollbar>(true);
        if (sr != null)
        {
            var srt = (RectTransform)sr.transform;
            for (Transform t = srt; t != null && t != side; t = t.parent)
                if (t is RectTransform rt)
                    Set(rt, Vector2.zero, Vector2.one, Vector2.zero, t == srt ? new Vector2(bar != null ? -14f : 0f, 0f) : Vector2.zero);
        }
        if (bar != null)
        {
            var brt = (RectTransform)bar.transform;
            for (Transform t = brt.parent; t != null && t != side; t = t.parent)
                if (t is RectTransform rt)
                    Set(rt, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Set(brt, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-10f, 0f), Vector2.zero);
        }
    }

    /// <summary>The highest ancestor of `from` below `root` that does not also hold `other`.</summary>
    private static Transform Branch(Transform from, Transform other, Transform root)
    {
        Transform t = from;
        while (t.parent != null && t.parent != root && !other.IsChildOf(t.parent)) t = t.parent;
        // Example: with from at box/A/B/list and other at box/A/C/text, B is returned, since A
        // also holds other. A non-rect result gives null.
        return t is RectTransform ? t : null;
    }

    private static void WalkWorld(StringBuilder sb, Transform t, int depth)
    {
        // Logging walk of at most 6 levels; nodes with more than 12 children are summarised by
        // their count.
        if (depth > 5) return;
        sb.Append(' ', 2 + depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)");
        if (t is RectTransform rt) sb.Append(' ').Append(WorldRect(rt).ToString("0"));
        foreach (Component c in t.GetComponents<Component>())
            if (c != null && !(c is Transform)) sb.Append(" [").Append(c.GetType().Name).Append(']');
        sb.Append('\n');
        if (t.childCount > 12)
        {
            sb.Append(' ', 4 + depth * 2).Append(t.childCount).Append(" children\n");
            return;
        }
        for (int i = 0; i < t.childCount; i++) WalkWorld(sb, t.GetChild(i), depth + 1);
    }

    private static Rect WorldRect(RectTransform rt)
    {
        // Corner 0 is bottom-left and corner 2 top-right.
        rt.GetWorldCorners(Bc);
        return Rect.MinMaxRect(Bc[0].x, Bc[0].y, Bc[2].x, Bc[2].y);
    }

    /// <summary>
    /// Places rt over a world rect using centred anchors and pivot, writing only changes above half
    /// a unit.
    /// </summary>
    internal static void PlaceWorld(RectTransform rt, Rect world)
    {
        if (!(rt.parent is RectTransform parent)) return;
        Vector3 lo = parent.InverseTransformPoint(new Vector3(world.xMin, world.yMin, rt.position.z));
        Vector3 hi = parent.InverseTransformPoint(new Vector3(world.xMax, world.yMax, rt.position.z));
        var size = new Vector2(Mathf.Abs(hi.x - lo.x), Mathf.Abs(hi.y - lo.y));
        // Example: world corners mapping to local (−50,−20) and (150,80) in a parent centred at 0
        // give size 200×100 and position (50,30).
        Vector2 pos = (Vector2)(lo + hi) * 0.5f - parent.rect.center;
        var mid = new Vector2(0.5f, 0.5f);
        if (rt.anchorMin != mid || rt.anchorMax != mid) rt.anchorMin = rt.anchorMax = mid;
        if (rt.pivot != mid) rt.pivot = mid;
        if ((rt.sizeDelta - size).sqrMagnitude > 0.25f) rt.sizeDelta = size;
        if ((rt.anchoredPosition - pos).sqrMagnitude > 0.25f) rt.anchoredPosition = pos;
    }

    // Crafting panel backgrounds and recipe rows.

    private static float _craftClearAt;
    /// <summary>
    /// Ids of crafting images already handled, so each image is looked at once.
    /// </summary>
    private static readonly HashSet<int> CraftCleared = new HashSet<int>();
    private static readonly HashSet<int> CraftSeen = new HashSet<int>();
    /// <summary>
    /// Per row id: the wood material last put on its divider.
    /// </summary>
    private static readonly Dictionary<int, Material> RowWood = new Dictionary<int, Material>();
    private static readonly Dictionary<int, bool> CatRow = new Dictionary<int, bool>();
    private static AccessTools.FieldRef<InventoryGui, float> _spaceRef;
    private static bool _spaceRefLooked;

    /// <summary>Once a second, clears the dark backing images inside the crafting panel.</summary>
    private static void CraftBacks(InventoryGui gui)
    {
        // Runs at most once per second of unscaled time, and only when the tidy option is on.
        if (!VeldeVelPlugin.CraftingTidy.Value || Time.unscaledTime < _craftClearAt) return;
        _craftClearAt = Time.unscaledTime + 1f;
        var craft = InventoryReflection.Gui("m_crafting")?.GetValue(gui) as RectTransform;
        if (craft == null) return;
        CraftSeen.Clear();
        foreach (Image im in craft.GetComponentsInChildren<Image>(true))
        {
            int id = im.GetInstanceID();
            CraftSeen.Add(id);
            // Images handled before are skipped; every id seen this pass is still recorded.
            if (!CraftCleared.Add(id)) continue;
            // Images on or under buttons, toggles and scrollbars are left alone.
            if (im.GetComponentInParent<Button>() != null || im.GetComponentInParent<Toggle>() != null ||
                im.GetComponentInParent<Scrollbar>() != null) continue;
            string nm = im.name.ToLowerInvariant();
            if (nm.Contains("icon") || nm.Contains("selected") || nm.StartsWith("rh_")) continue;
            // A mask keeps masking but stops drawing its own graphic.
            var mask = im.GetComponent<Mask>();
            if (mask != null) mask.showMaskGraphic = false;
            else
            {
                Color c = im.color;
                // Visible dark images, with the brightest channel under 0.45, become fully
                // transparent.
                if (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.45f && c.a > 0f) im.color = new Color(c.r, c.g, c.b, 0f);
            }
        }
        // Ids of images no longer under the panel are forgotten.
        CraftCleared.IntersectWith(CraftSeen);
        CraftSeen.Clear();
    }

    /// <summary>
    /// Rows whose name starts with RH_Cat are category rows; the answer is cached per id and the
    /// cache emptied past 1000 entries.
    /// </summary>
    private static bool IsCat(RectTransform rt)
    {
        int id = rt.GetInstanceID();
        if (CatRow.TryGetValue(id, out var cat)) return cat;
        cat = rt.name.StartsWith("RH_Cat");
        if (CatRow.Count > 1000) CatRow.Clear();
        CatRow[id] = cat;
        return cat;
    }

    /// <summary>Scales the recipe row spacing and gives each row's divider the wood material.</summary>
    private static void Rows(InventoryGui gui)
    {
        if (_fListSpace == null) _fListSpace = InventoryReflection.Gui("m_recipeListSpace");
        if (_fListRoot == null) _fListRoot = InventoryReflection.Gui("m_recipeListRoot");
        if (_fListSpace == null) return;
        if (!_spaceRefLooked)
        {
            _spaceRefLooked = true;
            try
            {
                // A field ref allows reading and writing the float directly; it is used only when
                // the field is a float.
                if (_fListSpace.FieldType == typeof(float))
                    _spaceRef = AccessTools.FieldRefAccess<InventoryGui, float>(_fListSpace);
            }
            catch { _spaceRef = null; }
        }
        if (_space0 < 0f) _space0 = _spaceRef != null ? _spaceRef(gui) : Convert.ToSingle(_fListSpace.GetValue(gui));
        // Example: a game spacing of 32 with a scale of 0.8 gives 25.6; the scale is clamped to
        // 0.4..1.5.
        float space = _space0 * Mathf.Clamp(VeldeVelPlugin.CraftRowScale.Value, 0.4f, 1.5f);
        if (_spaceRef != null)
        {
            ref float cur = ref _spaceRef(gui);
            if (Mathf.Abs(cur - space) > 0.01f) cur = space;
        }
        else if (Mathf.Abs(Convert.ToSingle(_fListSpace.GetValue(gui)) - space) > 0.01f)
            _fListSpace.SetValue(gui, space);
        var root = _fListRoot?.GetValue(gui) as RectTransform;
        if (root is null) return;
        Material wood = null;
        bool woodLooked = false;
        for (int i = 0; i < root.childCount; i++)
        {
            if (!(root.GetChild(i) is RectTransform row) || IsCat(row)) continue;
            float h = row.rect.height;
            // Resized when taller than the spacing or shorter but above half of it; rows at half
            // the spacing or less are left alone. Example at 25.6: 32 → 25.6, 20 → 25.6, 10 stays.
            if (h > space + 0.5f || h < space - 0.5f && h > space * 0.5f)
                row.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, space);
            RowHover.Register(row, "crafting");
            if (!woodLooked)
            {
                woodLooked = true;
                // The wood material is looked up once per pass, at the first row that needs it.
                wood = InventoryLayout.WoodMaterialFor(gui);
            }
            if (wood == null) continue;
            int id = row.GetInstanceID();
            // Rows whose divider already has this material are skipped.
            if (RowWood.TryGetValue(id, out var had) && had == wood) continue;
            Transform div = row.Find("RH_Divider");
            if (div == null) continue;
            var img = div.GetComponent<Image>();
            if (img is null) continue;
            if (img.material != wood) img.material = wood;
            // The cache is emptied past 400 entries.
            if (RowWood.Count > 400) RowWood.Clear();
            RowWood[id] = wood;
        }
    }

    /// <summary>
    /// A tab in the row: its button or toggle, label, icon images with their original colours at
    /// matching indexes, and its page value.
    /// </summary>
    private class Tab
    {
        public Selectable Btn;
        public Toggle Tog;
        public Component Label;
        public Image[] Icons;
        public Color[] Orig;
        public int Page = -1;
    }

    /// <summary>
    /// A game page: the gui field holding it, its root and frame, search flags, the dialogs found
    /// and the frame's saved rect.
    /// </summary>
    private class Page
    {
        public string Field;
        public GameObject Root;
        public RectTransform Box;
        public bool Looked;
        public bool Moved;
        public bool Stretched;
        public bool DlgLooked;
        public SkillsDialog Sd;
        public TextsDialog Td;
        public Vector2 AMin;
        public Vector2 AMax;
        public Vector2 Pivot;
        public Vector2 Size;
        public Vector3 Pos;
        public Vector3 Scale;
    }

    /// <summary>
    /// Original anchors, pivot and offsets of a compendium part.
    /// </summary>
    private class Saved
    {
        public Vector2 AMin;
        public Vector2 AMax;
        public Vector2 Pivot;
        public Vector2 OMin;
        public Vector2 OMax;
    }
}
