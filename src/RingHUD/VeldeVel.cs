/*
 * Two HUD helpers live here. CornerIconMover finds the health panel on a Hud and turns a
 * comma-separated config list of child names into RectTransforms. On each call it hides those
 * icons, or lays them out in a leftward row placed from config offsets in a 1080-tall reference
 * space. WoodPanel builds a procedural wood backdrop behind a HotkeyBar, crossfades a night-tinted
 * copy over it, and adds one inset image under each slot object. All state is static and keyed by
 * instance IDs, and the fade steps by Time.deltaTime, so both are meant to be called every frame
 * with the same objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RingHUD;

internal static class CornerIconMover
{
    /// <summary>
    /// Resolved icons in the same order as the config list; an icon's index sets how far left it is
    /// placed.
    /// </summary>
    private static readonly List<RectTransform> Icons = new();
    private static FieldInfo _panelField;
    /// <summary>
    /// Makes the reflection lookup run only once; if the field is missing, _panelField stays null
    /// and FindPanel falls back to the name search on every call.
    /// </summary>
    private static bool _looked;
    private static Transform _panel;
    private static string _spec;
    private static Canvas _canvas;

    private static Transform FindPanel(Hud hud)
    {
        if (!_looked)
        {
            _looked = true;
            _panelField = AccessTools.Field(typeof(Hud), "m_healthPanel");
        }

        var p = _panelField?.GetValue(hud);
        // The field may hold either a Component or a GameObject; both are reduced to a Transform,
        // and anything else gives null.
        var t = p is Component pc ? pc.transform : p is GameObject pg ? pg.transform : null;
        if (t != null) return t;
        // Fallback searches all descendants, including inactive ones, for a child named exactly
        // "healthpanel".
        foreach (var x in hud.GetComponentsInChildren<Transform>(true))
            if (x.name == "healthpanel")
                return x;
        return null;
    }

    public static void Apply(Hud hud)
    {
        if ((!RingHUDPlugin.MoveCornerIcons.Value && !RingHUDPlugin.HideCornerIcons.Value) || Bisect.FoodOff) return;
        // A destroyed panel also compares equal to null here, so the panel is found again and the
        // spec and canvas caches are cleared, forcing the icons to be resolved under the new
        // panel.
        if (_panel == null)
        {
            _panel = FindPanel(hud);
            _spec = null;
            _canvas = null;
            if (_panel == null) return;
        }

        var spec = RingHUDPlugin.CornerIcons.Value;
        // Names are resolved only when the config string changes. For example, "a, ,b" yields a
        // then b, because blank entries are skipped; a missing name is logged once per change.
        if (spec != _spec)
        {
            _spec = spec;
            Icons.Clear();
            foreach (var raw in spec.Split(','))
            {
                var name = raw.Trim();
                if (name.Length == 0) continue;
                var t = _panel.Find(name) as RectTransform;
                if (t != null)
                    Icons.Add(t);
                else
                    RingHUDPlugin.Log.LogWarning("Corner icon not found under the health panel: " + name);
            }
        }

        if (Icons.Count == 0) return;

        var hide = RingHUDPlugin.HideCornerIcons.Value;
        // Active state is set before the move check, so switching hide off shows the icons again
        // even when moving is disabled.
        for (var i = 0; i < Icons.Count; i++)
            if (Icons[i] != null) Tx.Active(Icons[i].gameObject, !hide);
        if (hide || !RingHUDPlugin.MoveCornerIcons.Value) return;

        // s maps the 1080-tall reference to screen pixels. At 2560x1440, s is about 1.333 and the
        // reference width is 1920; with X=100 and Y=50 this gives rx=1820 and cy=1030.
        var s = Screen.height / 1080f;
        var rx = Screen.width / s - RingHUDPlugin.CornerIconsX.Value;
        var cy = 1080f - RingHUDPlugin.CornerIconsY.Value;
        var gap = RingHUDPlugin.CornerIconsGap.Value;

        if (_canvas == null)
        {
            var c = _panel.GetComponentInParent<Canvas>();
            _canvas = c ? c.rootCanvas : null;
        }

        var canvas = _canvas;
        if (canvas == null) return;
        for (var i = 0; i < Icons.Count; i++)
        {
            var r = Icons[i];
            if (r == null || r.parent == null) continue;
            // Icon i moves left by i*gap reference units (gap 40, i=2 gives rx-80), and the result
            // is scaled back to pixels.
            var sp = new Vector2((rx - i * gap) * s, cy * s);
            // An overlay canvas takes screen pixels directly as world positions. Other modes
            // project the point onto the parent's plane through the canvas camera, and the icon
            // stays put if that projection fails.
            if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                Tx.Pos(r, new Vector3(sp.x, sp.y, r.position.z));
            else if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
                         (RectTransform)r.parent, sp, canvas.worldCamera, out var w))
                Tx.Pos(r, w);
        }
    }
}

internal static class WoodPanel
{
    /// <summary>
    /// Margin by which the wood extends past the slot bounds on every side.
    /// </summary>
    public const float Pad = 8f;
    private static readonly Dictionary<int, Image> Panels = new();
    private static readonly Dictionary<int, Image> Nights = new();
    /// <summary>
    /// Instance IDs of slot objects that already have an inset, so repeated Update calls never add
    /// a second one; InsetObjects keeps the insets for toggling.
    /// </summary>
    private static readonly HashSet<int> Insets = new();
    private static readonly List<GameObject> InsetObjects = new();
    public const int WoodBorder = 14;

    public static void SetDisabled(bool d)
    {
        // The night overlay is a child of each panel image, so it is hidden along with it.
        foreach (var im in Panels.Values)
            if (im != null) Tx.Active(im.gameObject, !d);
        for (var i = 0; i < InsetObjects.Count; i++)
            if (InsetObjects[i] != null) Tx.Active(InsetObjects[i], !d);
    }

    /// <summary>
    /// minX, maxX and maxH describe the slot bounds. For minX=0, maxX=500 and maxH=70, the panel
    /// sits at (-8, 8) from the top-left anchor with size 516x86.
    /// </summary>
    public static void Update(HotkeyBar bar, IList elements,
        FieldInfo goField, float minX, float maxX, float maxH)
    {
        var iid = bar.GetInstanceID();
        var on = RingHUDPlugin.HotbarWood.Value && !Bisect.HotbarHome;

        if (!Panels.TryGetValue(iid, out var img) || img == null)
        {
            // When the wood is off, nothing is created; an existing panel is only deactivated
            // below.
            if (!on) return;
            var go = new GameObject("WoodPanel", typeof(RectTransform));
            go.transform.SetParent(bar.transform, false);
            // Making it the first sibling draws the wood behind the slots.
            go.transform.SetAsFirstSibling();
            img = go.AddComponent<Image>();
            Skin.Bind(img, "hotbar_wood", WoodSprite, new Vector4(WoodBorder, WoodBorder, WoodBorder, WoodBorder),
                Image.Type.Tiled);
            img.raycastTarget = false;
            Panels[iid] = img;
        }

        Tx.Active(img.gameObject, on);
        if (!on) return;

        if (!Nights.TryGetValue(iid, out var nim) || nim == null)
        {
            var no = new GameObject("NightWood", typeof(RectTransform));
            no.transform.SetParent(img.transform, false);
            var nr = (RectTransform)no.transform;
            nr.anchorMin = Vector2.zero;
            nr.anchorMax = Vector2.one;
            nr.offsetMin = nr.offsetMax = Vector2.zero;
            nim = no.AddComponent<Image>();
            Skin.Bind(nim, "hotbar_wood_night", NightSprite, new Vector4(WoodBorder, WoodBorder, WoodBorder, WoodBorder),
                Image.Type.Tiled);
            nim.raycastTarget = false;
            // The night layer starts fully transparent and is faded in below.
            nim.color = new Color(1f, 1f, 1f, 0f);
            Nights[iid] = nim;
        }

        // Alpha moves toward 1 at night and 0 otherwise at 0.6 per second, so a full crossfade
        // takes about 1.7 s.
        var nightTint = RingHUDPlugin.NightWood.Value && EnvMan.instance != null && EnvMan.IsNight() ? 1f : 0f;
        var woodAlpha = nim.color.a;
        if (!Mathf.Approximately(woodAlpha, nightTint))
        {
            var newAlpha = Mathf.MoveTowards(woodAlpha, nightTint, Time.deltaTime * .6f);
            nim.color = new Color(1f, 1f, 1f, newAlpha);
        }

        var rt = img.rectTransform;
        Tx.Anchors(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f));
        Tx.Anchored(rt, new Vector2(minX - Pad, Pad));
        Tx.Size(rt, new Vector2(maxX - minX + Pad * 2f, maxH + Pad * 2f));
        Tx.First(rt);

        for (var i = 0; i < elements.Count; i++)
        {
            var el = elements[i];
            if (el == null || goField == null) continue;
            // Each element's GameObject is read through the reflected goField; elements without
            // one are skipped.
            if (goField.GetValue(el) is not GameObject go || Insets.Contains(go.GetInstanceID()))
                continue;
            var io = new GameObject("Inset", typeof(RectTransform));
            io.transform.SetParent(go.transform, false);
            io.transform.SetAsFirstSibling();
            var ir = (RectTransform)io.transform;
            ir.anchorMin = Vector2.zero;
            ir.anchorMax = Vector2.one;
            ir.offsetMin = ir.offsetMax = Vector2.zero;
            var im = io.AddComponent<Image>();
            Skin.Bind(im, "hotbar_inset", InsetSprite, new Vector4(8, 8, 8, 8), Image.Type.Sliced);
            im.raycastTarget = false;
            Insets.Add(go.GetInstanceID());
            InsetObjects.Add(io);
        }

        // The bevel setting toggles every inset ever created, across all bars.
        var bevel = RingHUDPlugin.SlotBevel.Value;
        for (var j = 0; j < InsetObjects.Count; j++)
            if (InsetObjects[j] != null) Tx.Active(InsetObjects[j], bevel);
    }

    /// <summary>
    /// Value noise: the corners of the integer cell around (x, y) are hashed and blended with
    /// smoothstep weights f*f*(3-2f).
    /// </summary>
    private static float Noise(float x, float y, int seed)
    {
        var ix = Mathf.FloorToInt(x);
        var iy = Mathf.FloorToInt(y);
        float fx = x - ix, fy = y - iy;
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        var a = RingDecor.Hash(ix * 57 + iy * 131, seed);
        var b = RingDecor.Hash((ix + 1) * 57 + iy * 131, seed);
        var c = RingDecor.Hash(ix * 57 + (iy + 1) * 131, seed);
        var d = RingDecor.Hash((ix + 1) * 57 + (iy + 1) * 131, seed);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
    }

    private static Texture2D _wood, _inset;
    private static Sprite _woodSprite, _insetSprite;

    /// <summary>
    /// Built on first request and cached; Unity's bool test also rebuilds the sprite once it has
    /// been destroyed.
    /// </summary>
    internal static Sprite WoodSprite() => _woodSprite ? _woodSprite : (_woodSprite = MakeWood(false, out _wood));

    internal static Sprite NightSprite() => _nightSprite ? _nightSprite : (_nightSprite = MakeWood(true, out _night));

    private static Sprite _nightSprite;
    private static Texture2D _night;
    private static Sprite _plainSprite;
    private static Texture2D _plain;

    /// <summary>
    /// Builds a 96x96 wood board with 10-pixel rounded corners. sd is the distance inward from the
    /// outline: inside a corner square it is measured from the corner arc, elsewhere from the
    /// nearest edge. For pixel (0,0), dx=dy=10 and sd=10-14.14=-4.14, so that pixel is transparent.
    /// </summary>
    private static Sprite MakeWood(bool night, out Texture2D tex)
    {
        const int S = 96;
        var pix = new Color32[S * S];
        var oak = night ? new Color(0.302f, 0.255f, 0.271f) : new Color(0.513f, 0.384f, 0.243f);
        var seam = night ? new Color(0.251f, 0.212f, 0.227f) : new Color(0.447f, 0.329f, 0.204f);
        var hi = night ? new Color(0.42f, 0.365f, 0.388f) : new Color(0.682f, 0.541f, 0.357f);
        var cut = 10f;
        for (var y = 0; y < S; y++)
        for (var x = 0; x < S; x++)
        {
            var dx = Mathf.Max(cut - x, x - (S - 1 - cut));
            var dy = Mathf.Max(cut - y, y - (S - 1 - cut));
            float sd;
            if (dx > 0f && dy > 0f)
                sd = cut - Mathf.Sqrt(dx * dx + dy * dy);
            else
                sd = Mathf.Min(Mathf.Min(x, S - 1 - x), Mathf.Min(y, S - 1 - y));
            if (sd < -.5f)
            {
                pix[y * S + x] = new Color32(0, 0, 0, 0);
                continue;
            }

            // Noise varies slowly along x and fast along y, which stretches the grain into
            // horizontal streaks.
            var grain = Noise(x * .035f, y * .22f, 11);
            var varv = .97f + .06f * RingDecor.Hash(x * 7 + y * 131, 23);
            var c = Color.Lerp(oak, seam, grain) * varv;

            // Within 7 pixels of the outline, bands are drawn: a dark outer line, then a highlight
            // on the left and top edges (high y is the top of a Unity texture) or shading
            // elsewhere, then a softer inner band.
            if (sd < 7f)
            {
                var mn = Mathf.Min(Mathf.Min(x, S - 1 - x), Mathf.Min(y, S - 1 - y));
                var onEdge = mn == x || mn == S - 1 - y;
                var var2 = .9f + .2f * RingDecor.Hash(Mathf.RoundToInt(x + y * 3f), 17f);
                if (sd < 1.5f) c = RingDecor.Shade(c, .3f * var2);
                else if (sd < 4.5f) c = onEdge ? Color.Lerp(c, hi, .45f) : RingDecor.Shade(c, .58f);
                else c = RingDecor.Shade(c, (onEdge ? .92f : .74f) * var2);
            }

            c.a = 1f;
            // sd+0.5 clamped to 0..1 antialiases the outline across one pixel.
            var a = Mathf.Clamp01(sd + .5f);
            pix[y * S + x] = new Color(c.r, c.g, c.b, a);
        }

        tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
        };
        tex.SetPixels32(pix);
        tex.Apply();
        // The border matches WoodBorder, so tiled slicing keeps the bevelled edges and repeats
        // only the centre.
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect,
            new Vector4(WoodBorder, WoodBorder, WoodBorder, WoodBorder));
    }

    /// <summary>
    /// A white rounded rectangle with radius 5, so the Image colour alone decides its final tint;
    /// it is built once and cached.
    /// </summary>
    public static Sprite PlainRoundedSprite()
    {
        if (_plainSprite) return _plainSprite;
        const int S = 32, R = 5;
        var pix = new Color32[S * S];
        for (var y = 0; y < S; y++)
        for (var x = 0; x < S; x++)
        {
            var dx = Mathf.Max(0f, Mathf.Max(R - x, x - (S - 1 - R)));
            var dy = Mathf.Max(0f, Mathf.Max(R - y, y - (S - 1 - R)));
            var d = Mathf.Sqrt(dx * dx + dy * dy);
            var a = Mathf.Clamp01(R + .5f - d);
            pix[y * S + x] = new Color32(255, 255, 255, (byte)(255 * a));
        }

        _plain = new Texture2D(S, S, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
        };
        _plain.SetPixels32(pix);
        _plain.Apply();
        _plainSprite = Sprite.Create(_plain, new Rect(0, 0, S, S), new Vector2(.5f, .5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(8, 8, 8, 8));
        return _plainSprite;
    }

    /// <summary>
    /// Dark translucent 64x64 well with radius 4, used as a sliced slot backdrop.
    /// </summary>
    internal static Sprite InsetSprite()
    {
        if (_insetSprite != null) return _insetSprite;
        const int S = 64, R = 4;
        var pix = new Color32[S * S];
        for (var y = 0; y < S; y++)
        for (var x = 0; x < S; x++)
        {
            var dx = Mathf.Max(0f, Mathf.Max(R - x, x - (S - 1 - R)));
            var dy = Mathf.Max(0f, Mathf.Max(R - y, y - (S - 1 - R)));
            var d = Mathf.Sqrt(dx * dx + dy * dy);
            var a = Mathf.Clamp01(R + .5f - d);
            // Shadow is deepest at the left and top edges. At x=0, dm=0.55 and alpha is 0.585;
            // beyond 19.2 pixels from those edges, alpha drops to 0.42.
            var dm = Mathf.Lerp(.55f, 0f, Mathf.Clamp01(Mathf.Min(x, S - 1 - y) / (S * .3f)));
            var c = new Color(.055f, .035f, .024f, .42f + dm * .30f);
            // The two bottom rows and two right columns get a light rim, which reads as a recessed
            // slot.
            if (y <= 1 || x >= S - 2) c = new Color(.88f, .65f, .39f, .22f);
            c.a *= a;
            pix[y * S + x] = c;
        }

        _inset = new Texture2D(S, S, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
        };
        _inset.SetPixels32(pix);
        _inset.Apply();
        _insetSprite = Sprite.Create(_inset, new Rect(0, 0, S, S), new Vector2(.5f, .5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(8, 8, 8, 8));
        return _insetSprite;
    }
}
