using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel;

// Moves the guardian power out of the HUD stack into a box beside the hotbar. The game's
// own power slot is faded out while docked, and the box shows the power's icon, its key
// and its cooldown.
internal static class PowerDock
{
    // Last tooltip text, rebuilt when the power or its whole second of cooldown changes.
    private static StatusEffect _hitFor;
    private static int _hitSecs;
    private static string _hitText;

    private static RectTransform _box;
    private static Image _deco, _bg, _ring, _icon, _iconShadow;
    private static DigitText _key, _time;
    private static FieldInfo _fRoot, _fIcon;
    private static CanvasGroup _hidden;
    private static Sprite _decoSprite;
    private static string _timeText;
    /// <summary>
    /// -1 until Limit first runs.
    /// </summary>
    internal static float LimitScreenX = -1f;
    private static RectTransform _limRt;
    private static Canvas _limCanvas;
    private static readonly Vector3[] Lc = new Vector3[4];
    private static string _keyText;
    private static float _keyAt = -10f;
    private static Sprite _thinRing;
    /// <summary>
    /// int.MinValue matches no real second count, so the first cooldown is always formatted.
    /// </summary>
    private static int _timeSecs = int.MinValue;

    // The power's tooltip text: its name, then the game's own tooltip when it has one,
    // otherwise the power's tooltip text, and the ready state last.
    internal static string PowerText(StatusEffect se, float cd)
    {
        string body = "";
        // A tooltip call that throws leaves body empty and falls back to m_tooltip.
        try { body = HoverTips.Localize(se.GetTooltipString() ?? "").Trim(); } catch { }
        if (body.Length == 0) body = HoverTips.Localize(se.m_tooltip ?? "").Trim();
        string parts = HoverTips.Localize(se.m_name);
        if (body.Length > 0) parts += "\n" + body;
        parts += "\n\n<color=#FFFFFF>" + (cd > 0.5f ? "Ready in " + HoverTips.Clock(cd) : "Ready") + "</color>";
        return parts;
    }

    public static bool Hit(Vector2 screen, out string text, out Rect r)
    {
        text = null;
        r = default;
        var player = Player.m_localPlayer;
        // A box that is hidden, or under a hidden parent, gives no tooltip.
        var box = _box != null && _box.gameObject.activeInHierarchy ? _box : null;
        if (player == null || box == null || !HoverTips.Over(box, screen, out r)) return false;
        player.GetGuardianPowerHUD(out var se, out float cd);
        if (se == null) return false;
        // Below 0.5 s counts as ready, the same threshold PowerText uses, so the text is rebuilt
        // only when what it says changes; for example cd 3.2 gives key 4.
        int sec = cd > 0.5f ? Mathf.CeilToInt(cd) : 0;
        if (_hitText == null || se != _hitFor || sec != _hitSecs)
        {
            _hitFor = se;
            _hitSecs = sec;
            _hitText = PowerText(se, cd);
        }
        text = _hitText;
        return true;
    }

    public static void Update(HotkeyBar bar, RectTransform first, float minX, float cy, float size, float pad)
    {
        var hud = Hud.instance;
        var player = Player.m_localPlayer;
        if (hud == null) return;
        // The game's own power slot and its icon, read by reflection.
        if (_fRoot == null) { _fRoot = AccessTools.Field(typeof(Hud), "m_gpRoot"); _fIcon = AccessTools.Field(typeof(Hud), "m_gpIcon"); }
        var root = _fRoot?.GetValue(hud) as Component;
        var srcIcon = _fIcon?.GetValue(hud) as Image;
        bool docked = VeldeVelPlugin.PowerByHotbar.Value;
        // While docked the game's slot is made invisible and click-through through a canvas
        // group, so the game itself keeps running it.
        if (root != null)
        {
            // Resolved again if the game's slot object changes; an existing canvas group is
            // reused, not doubled.
            if (_hidden == null || _hidden.gameObject != root.gameObject) _hidden = root.GetComponent<CanvasGroup>() ?? root.gameObject.AddComponent<CanvasGroup>();
            float a = docked ? 0f : 1f;
            if (!Mathf.Approximately(_hidden.alpha, a)) _hidden.alpha = a;
            if (_hidden.blocksRaycasts == docked) _hidden.blocksRaycasts = !docked;
        }

        // Shown only when docked and the game itself shows the power with an icon.
        bool show = docked && player != null && root != null && root.gameObject.activeSelf
            && srcIcon != null && srcIcon.sprite != null;

        // The box is split into decoration, circle and icon so each can carry its own colour.
        // The box belongs to the hotbar and is rebuilt when the hotbar changes.
        if (_box == null || _box.parent != bar.transform)
        {
            // Destroy takes effect at the end of the frame; the new box is built now either way.
            if (_box != null) UnityEngine.Object.Destroy(_box.gameObject);
            var go = new GameObject("RH_BossPower", typeof(RectTransform));
            go.transform.SetParent(bar.transform, false);
            _box = (RectTransform)go.transform;
            _deco = Child("Band", 1.5f); _deco.sprite = DecoSprite();
            _bg = Child("Circle", 0.95f); _bg.sprite = FoodLayout.SharedCircle();
            _ring = Child("CooldownRing", 1.08f); _ring.sprite = ThinRing();
            _ring.type = Image.Type.Filled; _ring.fillMethod = Image.FillMethod.Radial360;
            _ring.fillOrigin = 2; _ring.fillClockwise = true;
            _iconShadow = Child("IconShadow", 0.7f);
            _icon = Child("Icon", 0.66f);
            _time = DigitText.Create("Cooldown", _box);
            _time.rectTransform.anchorMin = _time.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _key = DigitText.Create("Key", _box);
            _key.rectTransform.anchorMin = _key.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        }
        // Set before the early return, so the hotbar limit follows the first slot while the box is
        // hidden.
        Tx.Active(_box.gameObject, show);
        // The screen limit for the rest of the hotbar: taken from the box when it shows,
        // otherwise from the first slot and its padding.
        Limit(show ? _box : first, show ? 0.56f : 0.5f + pad / Mathf.Max(1f, first.rect.width));
        if (!show) return;

        // The box sits left of the hotbar's first slot, a gap away, on its centre line.
        Tx.Anchors(_box, first.anchorMin, first.anchorMax, new Vector2(0.5f, 0.5f));
        float gap = size * 0.42f;
        Tx.Size(_box, new Vector2(size, size));
        // The box centre is half a box left of its right edge at minX - pad - gap. For size 64,
        // pad 4, minX 0: -4 - 26.88 - 32 = -62.88.
        Tx.Anchored(_box, new Vector2(minX - pad - gap - size * 0.5f, cy));
        var bg = VeldeVelPlugin.PowerBoxColor.Value;
        var key = PowerKey();
        Tx.Enabled(_key, key.Length > 0);
        if (key.Length > 0)
        {
            _key.SetText(key, VeldeVelPlugin.HotbarNumberSize.Value, VeldeVelPlugin.Font.Value);
            _key.Shadow = 1.5f;
            var kc = VeldeVelPlugin.CircleKeyColor.Value;
            if (_key.color != kc) _key.color = kc;
            Tx.Anchored(_key.rectTransform, new Vector2(-size * 0.42f, size * 0.42f));
            // The cooldown text is moved last each frame, so the key only needs to be second to
            // last to draw above the images.
            if (_key.transform.GetSiblingIndex() < _box.childCount - 2) Tx.Last(_key.transform);
        }
        // The icon follows the game's own power icon.
        if (_icon.sprite != srcIcon.sprite) { _icon.sprite = srcIcon.sprite; _iconShadow.sprite = srcIcon.sprite; }
        float cd = 0f;
        // If the call throws, cd stays 0 and the power is drawn as ready.
        try { player.GetGuardianPowerHUD(out _, out cd); } catch { }
        bool used = cd > 0.05f;
        // The cooldown ring stays hidden; its colour is still kept up to date.
        Tx.Enabled(_ring, false);
        Color ringCol = used ? new Color(1f, 1f, 1f, 0.90f) : new Color(1f, 1f, 1f, 0.55f);
        if (_ring.color != ringCol) _ring.color = ringCol;
        // Cooldown overlay: the circle and band fade while the power is used, as the food
        // circles do. Their colour settings carry the alpha once ready.
        float fade = used ? VeldeVelPlugin.PowerUsedFade.Value : 1f;
        var bgUsed = new Color(bg.r, bg.g, bg.b, bg.a * fade);
        if (_bg.color != bgUsed) _bg.color = bgUsed;
        // White on cooldown so the decoration's own colour shows; ready keeps its colour.
        var decoCol = used ? new Color(1f, 1f, 1f, fade) : VeldeVelPlugin.PowerReadyColor.Value;
        if (_deco.color != decoCol) _deco.color = decoCol;
        var iconCol = used ? new Color(0f, 0f, 0f, 0.85f) : Color.white;
        if (_icon.color != iconCol) _icon.color = iconCol;
        var shadowCol = new Color(0f, 0f, 0f, used ? 0 : 0.6f);
        if (_iconShadow.color != shadowCol) _iconShadow.color = shadowCol;
        Tx.Active(_time.gameObject, used);
        if (used)
        {
            int secs = Mathf.CeilToInt(cd);
            if (secs != _timeSecs || _timeText == null)
            {
                _timeSecs = secs;
                // At a minute or more, minutes round up: 60 s shows 1m, 61 s shows 2m, 59 s shows
                // 59s.
                _timeText = secs >= 60 ? Mathf.CeilToInt(secs / 60f) + "m": secs + "s";
            }
            string t = _timeText;
            // The hotbar's scale counted out so the number size stays the same on screen.
            float sdr = Mathf.Max(0.05f, bar.transform.localScale.x);
            _time.SetText(t, VeldeVelPlugin.FoodTimerSize.Value / sdr, VeldeVelPlugin.Font.Value);
            _time.Shadow = VeldeVelPlugin.FoodTimerShadow.Value;
            var c = VeldeVelPlugin.NumberColor.Value;
            if (_time.color != c) _time.color = c;
            Tx.Anchored(_time.rectTransform, new Vector2(size * 0.40f, -size * 0.40f));
            Tx.Last(_time.transform);
        }
    }

    private static Image Child(string name, float scale)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(_box, false);
        var rt = (RectTransform)go.transform;
        // A scale above 1 gives a negative inset: 1.5 gives -0.25, so the band spans -0.25 to 1.25
        // and overflows the box by a quarter on each side.
        float inset = (1f - scale) * 0.5f;
        rt.anchorMin = new Vector2(inset, inset); rt.anchorMax = new Vector2(1f - inset, 1f - inset);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var img = go.AddComponent<Image>();
        img.raycastTarget = false; img.preserveAspect = true;
        return img;
    }

    // Screen x left of the given rect's centre by the given share of its width.
    private static void Limit(RectTransform rt, float halfShare)
    {
        if (rt == null) return;
        if (rt != _limRt || _limCanvas == null) { _limRt = rt; _limCanvas = rt.GetComponentInParent<Canvas>(); }
        var c = _limCanvas;
        // Overlay canvases take a null camera for screen conversion; the other modes use the root
        // canvas's camera.
        Camera cam = c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
        rt.GetWorldCorners(Lc);
        // World corners run clockwise from bottom-left, so 0 is the left edge and 2 the right.
        float l = RectTransformUtility.WorldToScreenPoint(cam, Lc[0]).x, r = RectTransformUtility.WorldToScreenPoint(cam, Lc[2]).x;
        float centre = (l + r) * 0.5f;
        float width = Mathf.Abs(r - l);
        LimitScreenX = centre - width * halfShare;
    }

    // The key bound to the power, from the game's localized key name, re-read every five
    // seconds. An unresolved name falls back to F; long names are cut to four letters.
    private static string PowerKey()
    {
        // Unscaled time keeps the re-read going while game time is paused or slowed.
        if (_keyText != null && Time.unscaledTime - _keyAt < 5f) return _keyText;
        _keyAt = Time.unscaledTime;
        string key = "";
        try { key = HoverTips.Localize("$KEY_GP") ?? ""; } catch { }
        key = Regex.Replace(key, "<[^>]*>", "").Trim();
        // A result still starting with $ or containing KEY_ is an unresolved localization key.
        if (key.Length == 0 || key.StartsWith("$") || key.Contains("KEY_")) key = "F";
        if (key.Length > 4) key = key.Substring(0, 4);
        return _keyText = key;
    }

    // A thin, anti-aliased white ring, built once.
    private static Sprite ThinRing()
    {
        if (_thinRing != null) return _thinRing;
        const int res = 256;
        var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
        var pix = new Color32[res * res];
        float c = res / 2f;
        float radius = 126f;               // outer edge of the stroke
        float width = 3.8912f;             // stroke width
        for (int y = 0; y < res; y++)
        {
            for (int x = 0; x < res; x++)
            {
                float dx = x + 0.5f - c, dy = y + 0.5f - c;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // Product of two one-pixel ramps: 1 inside the stroke, falling to 0 over about a
                // pixel at each edge. With radius 126 in a 256 texture the stroke ends 2 pixels
                // from the border, so clamped edges stay clear.
                float v = Mathf.Clamp01(radius - d + 0.5f) * Mathf.Clamp01(d - (radius - width) + 0.5f);
                pix[y * res + x] = new Color32(255, 255, 255, (byte)(255f * v));
            }
        }
        tex.SetPixels32(pix); tex.Apply();
        return _thinRing = Sprite.Create(tex, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f), 100f);
    }

    // The power box's band sprite, for use elsewhere.
    internal static Sprite Deco() { return DecoSprite(); }

    // Band decoration for the power box: two thin rings, at the inner and outer edge, with
    // 36 pointed teeth between them, anti-aliased and built once.
    private static Sprite DecoSprite()
    {
        if (_decoSprite != null) return _decoSprite;
        const int res = 256;
        var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
        var pix = new Color32[res * res];
        float c = res / 2f;
        float width = 1.792f;                                             // ring width
        float outer = 92.672f, inner = 83.968f;                           // outer and inner ring radius
        for (int y = 0; y < res; y++)
        {
            for (int x = 0; x < res; x++)
            {
                float px = x + 0.5f - c, py = y + 0.5f - c;
                float d = Mathf.Sqrt(px * px + py * py);
                float rowCov = Mathf.Clamp01(d - inner + 0.5f) * Mathf.Clamp01(inner + width - d + 0.5f);
                float colCov = Mathf.Clamp01(d - (outer - width) + 0.5f) * Mathf.Clamp01(outer - d + 0.5f);
                float cov = Mathf.Max(rowCov, colCov) * 0.6f;
                // Place within each of the 36 sectors: 0 at its middle, 1 at its edges.
                float md = Mathf.Atan2(py, px) / (2f * Mathf.PI) * 36f % 1f; if (md < 0f) md += 1f;
                float m = Mathf.Abs(md - 0.5f) * 2f;
                // Tooth tip radius. Mid-sector (m = 0) it is outer - width = 90.88, the inner edge
                // of the outer ring; at the sector edges (m = 1) it is inner + width = 85.76, so
                // the tooth narrows to nothing there.
                float dc = inner + width + (outer - inner - 2f * width) * (1f - m);
                // The tooth reaches the outer ring mid-sector and the inner ring at its edges.
                float cov2 = Mathf.Clamp01(d - (inner + width) + 0.5f) * Mathf.Clamp01(dc - d + 0.5f);
                // Max rather than sum, so where a tooth meets a ring the alpha never goes above
                // the ring's 0.6.
                cov = Mathf.Max(cov, cov2 * 0.45f);
                pix[y * res + x] = new Color32(255, 255, 255, (byte)(255f * cov));
            }
        }
        tex.SetPixels32(pix); tex.Apply();
        return _decoSprite = Sprite.Create(tex, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f), 100f);
    }
}

// The HUD counts as showing a radial menu while the food ring is open.
[HarmonyPatch(typeof(Hud), "InRadial")]
internal static class InRadial_FoodRing
{
    private static void Postfix(ref bool __result)
    {
        // Only forces true; the game's own result stands when the food ring is closed.
        if (FoodRadial.Open) __result = true;
    }
}

// The adrenaline bar: kept at a set height above the bottom of the HUD root, and shrunk to
// nothing while the own adrenaline ring is shown.
[HarmonyPatch(typeof(Hud), "UpdateAdrenaline")]
internal static class Adrenaline_Patch
{
    private static System.Reflection.FieldInfo _root;
    private static System.Reflection.FieldInfo _hudRoot;
    private static bool _logged, _err;

    // Runs after the game's own update, so the scale and position written here hold. The
    // height is given for a 1080-high HUD root and scaled to its actual height.
    private static void Postfix(Hud __instance)
    {
        try
        {
            if (_root == null) { _root = AccessTools.Field(typeof(Hud), "m_adrenalineBarRoot"); _hudRoot = AccessTools.Field(typeof(Hud), "m_rootObject"); }
            // The field can hold either a component or a GameObject; both are tried.
            var rt = (_root?.GetValue(__instance) as Component)?.transform as RectTransform
                ?? (_root?.GetValue(__instance) as GameObject)?.transform as RectTransform;
            if (rt == null) return;
            Transform hudRoot = (_hudRoot?.GetValue(__instance) as GameObject)?.transform ?? __instance.transform;
            // A bar moved under a parent that is scaled to nothing is taken back to the HUD root.
            if (rt.parent != hudRoot)
            {
                bool reanchor = false;
                for (Transform t = rt.parent; t != null && t != hudRoot; t = t.parent)
                    if (t.localScale.x <= 0.0001f) { reanchor = true; break; }
                // A bar moved under a visible parent is left where it is and not positioned here.
                if (!reanchor) return;
                if (!_logged) { _logged = true; VeldeVelPlugin.Log.LogInfo("VeldeVel: adrenaline bar moved out of " + rt.parent.name); }
                rt.SetParent(hudRoot, false);
                // Bottom-centre anchors make anchoredPosition.y the height above the HUD root's
                // bottom edge.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f); rt.pivot = new Vector2(0.5f, 0.5f);
            }
            // For a HUD root 1440 high and AdrenalineY 100, the bar sits at 100 × 1440 / 1080 ≈
            // 133.3.
            float prodScale = hudRoot is RectTransform hr && hr.rect.height > 1f ? hr.rect.height / 1080f : 1f;
            var want = new Vector2(0f, VeldeVelPlugin.AdrenalineY.Value * prodScale);
            var quiet = MiberiaController.AdrenalineRingShown ? new Vector3(0.0001f, 0.0001f, 1f) : Vector3.one;
            if (rt.localScale != quiet) rt.localScale = quiet;
            // A squared distance of 0.01 is 0.1 units, so small float drift does not rewrite the
            // position each frame.
            if ((rt.anchoredPosition - want).sqrMagnitude > 0.01f) rt.anchoredPosition = want;
        }
        catch (System.Exception e) { if (!_err) { _err = true; VeldeVelPlugin.Log.LogWarning("Adrenaline bar: " + e.Message); } }
    }
}

// Hover text: lines that start with a key hint ([...]) are drawn smaller and in the key
// circle colour. The game's text write in UpdateCrosshair is routed through Set.
[HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
internal static class HoverText_Patch
{
    private static FieldInfo _field;
    private static Hud _hud;
    private static object _hoverName;
    private static string _raw, _out;
    private static Color _rawColor;
    private static readonly Regex Tags = new Regex("<[^>]*>");
    private static readonly Regex ColorTag = new Regex("</?color[^>]*>");

    // A key-hint line in the key circle colour, with its own colour tags removed.
    private static string KeyLine(string line)
    {
        string hex = "#" + ColorUtility.ToHtmlStringRGB(VeldeVelPlugin.CircleKeyColor.Value);
        string stripped = ColorTag.Replace(line, "");
        return "<color=" + hex + ">" + stripped + "</color>";
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        return TextSet.Swap(code, AccessTools.Method(typeof(HoverText_Patch), nameof(Set)));
    }
    private static void Set(object target, string value)
    {
        try
        {
            // The component that carries the hover tip; resolved once per Hud and checked
            // by reference, so the common frame stays a couple of compares.
            if (_field == null) _field = AccessTools.Field(typeof(Hud), "m_hoverName");
            var hud = Hud.instance;
            // The field is read again only when a new Hud appears.
            if (hud != _hud) { _hud = hud; _hoverName = hud != null ? _field?.GetValue(hud) : null; }
            if (hud != null && target != null && target == _hoverName && !string.IsNullOrEmpty(value))
            {
                var circleCol = VeldeVelPlugin.CircleKeyColor.Value;
                // Lines are split and restyled only when the text or the key colour changes;
                // otherwise the last result is reused.
                if (value != _raw || circleCol != _rawColor)
                {
                    _raw = value;
                    _rawColor = circleCol;
                    string[] lines = value.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                        if (Tags.Replace(lines[i], "").TrimStart().StartsWith("["))
                            lines[i] = "<size=-4>" + KeyLine(lines[i]) + "</size>";
                    _out = string.Join("\n", lines);
                }
                value = _out;
            }
        }
        catch { }
        // Runs for every target, so text for any other component passes through unchanged, and so
        // does the hover text if restyling threw.
        TextSet.Write(target, value);
    }
}

// Swaps instance set_text(string) calls in patched code for a static wrapper with the
// setter's shape, and writes text through a setter compiled per component type, so any
// component with a text property is served.
internal static class TextSet
{
    private static readonly Dictionary<Type, Action<object, string>> Setters = new Dictionary<Type, Action<object, string>>();

    internal static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code, MethodInfo with)
    {
        int calls = 0;
        foreach (var ci in code)
        {
            if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) && ci.operand is MethodInfo m
                && m.IsStatic == false && m.Name == "set_text"
                && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string))
            {
                // Labels and exception blocks move to the new call so jumps into the old setter
                // still land. The static (object, string) wrapper takes the same two stack values
                // the instance setter did.
                yield return new CodeInstruction(OpCodes.Call, with) { labels = ci.labels, blocks = ci.blocks };
                calls++;
                continue;
            }
            yield return ci;
        }
        // A game update that changes the text write shows up here.
        if (calls == 0) VeldeVelPlugin.Log.LogWarning("VeldeVel: no text write found to restyle in " + with.DeclaringType?.Name);
    }

    // The setter compiled against the component's own type, cached per type.
    internal static void Write(object target, string value)
    {
        if (target == null) return;
        var type = target.GetType();
        if (!Setters.TryGetValue(type, out var set))
        {
            // The true flag also accepts a non-public setter.
            var m = AccessTools.Property(type, "text")?.GetSetMethod(true);
            if (m != null)
            {
                var o = System.Linq.Expressions.Expression.Parameter(typeof(object), "o");
                var v = System.Linq.Expressions.Expression.Parameter(typeof(string), "v");
                set = System.Linq.Expressions.Expression.Lambda<Action<object, string>>(
                    System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Convert(o, type), m, v), o, v).Compile();
            }
            // A type with no text setter is cached as null, so it is looked up once and then
            // skipped without writing.
            Setters[type] = set;
        }
        set?.Invoke(target, value);
    }
}

// Console hook for the party panel: dui_party sets the number of example players
// (0 removes them; no argument brings the six back). Registered once, as a cheat command.
[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class Commands_Patch
{
    private static bool _done;
    private static void Postfix()
    {
        // Set before registering, so a failed registration is not tried again on later terminal
        // inits.
        if (_done) return;
        _done = true;
        try
        {
            new Terminal.ConsoleCommand("dui_party", "[0-24] VeldeVel: example players in the Party panel (0 removes them)",
                args =>
                {
                    int count = 6;
                    // Args[0] is the command itself; with no argument the count stays at 6, and
                    // text that is not a number prints the usage.
                    if (args.Args.Length > 1 && !int.TryParse(args.Args[1], out count))
                    {
                        args.Context.AddString("Use: dui_party 0-24");
                        return;
                    }
                    args.Context.AddString(PartyPanel.SetFakes(count));
                }, true);
        }
        catch (Exception e) { VeldeVelPlugin.Log.LogWarning("Console command: " + e.Message); }
    }
}
