using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel;

/// <summary>
/// A horizontal bar graphic: a shading profile swept along the bar's length,
/// optionally drawn as a row of segments that get lighter along the bar.
/// </summary>
internal class BarGraphic : MaskableGraphic
{
    private static readonly Color Lighter = new Color(1.0f, 0.40f, 0.34f, 1f);
    private const float TexSize = 160f;
    private float _x, _y, _w, _h, _shade = 1f;
    // Segmented mode: bars longer than segLen are drawn as rows of segments,
    // each blended further towards Lighter by segStep.
    private float _segLen, _segStep;

    /// <summary>With grit on, the bar uses the shared grit texture instead of
    /// the graphic's own.</summary>
    public override Texture mainTexture => _grit ? GritTexture.Get() : base.mainTexture;

    private float[] _profile;
    private bool _grit;

    public static BarGraphic Create(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = Vector2.zero;
        rt.pivot = Vector2.zero;
        rt.sizeDelta = Vector2.zero;
        var g = go.AddComponent<BarGraphic>();
        g.raycastTarget = false;
        return g;
    }

    public void Set(float x, float y, float w, float h, Color c, float[] profile,
        float shade, bool grit, float segLen = 0, float segStep = 0)
    {
        bool geom = !Mathf.Approximately(x, _x) || !Mathf.Approximately(y, _y)
            || !Mathf.Approximately(w, _w) || !Mathf.Approximately(h, _h)
            || profile != _profile || !Mathf.Approximately(shade, _shade)
            || color != c || !Mathf.Approximately(segLen, _segLen)
            || !Mathf.Approximately(segStep, _segStep);
        if (grit != _grit)
        {
            _grit = grit;
            SetMaterialDirty();
            geom = true;
        }
        _x = x; _y = y; _w = w; _h = h; _profile = profile; _shade = shade;
        _segLen = segLen; _segStep = segStep;
        if (color != c) color = c;
        if (geom) SetVerticesDirty();
    }

    /// <summary>The profile holds pairs of (cross-section fraction from the
    /// bottom, brightness factor); a horizontal bar is that cross-section swept
    /// along its length. Factors above 1 blend towards white.</summary>
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        if (_w <= 0.01f || _h <= 0f) return;

        // Segmented mode: one sweep per segment, each one blended a step
        // further towards Lighter; otherwise a single sweep over the whole bar.
        var prof = _profile ?? new[] { 0f, _shade, 1f, 1f };
        int layers = prof.Length / 2;
        bool segmented = _segLen > 0.01f && _segStep > 0.0001f;
        int count = segmented ? Mathf.Max(1, Mathf.CeilToInt(_w / _segLen - 0.0001f)) : 1;
        for (int i = 0; i < count; i++)
        {
            float x0 = segmented ? _x + i * _segLen : _x;
            float x1 = segmented ? Mathf.Min(_x + _w, x0 + _segLen) : _x + _w;
            Color cf = segmented ? Color.Lerp(color, Lighter, Mathf.Min(1f, i * _segStep)) : color;
            cf.a = color.a;
            int start = vh.currentVertCount;
            for (int l = 0; l < layers; l++)
            {
                float y = _y + prof[l * 2] * _h;
                float sh = prof[l * 2 + 1];
                Color cl = (sh <= 1f
                    ? new Color(cf.r * sh, cf.g * sh, cf.b * sh, cf.a)
                    : Color.Lerp(cf, Color.white, Mathf.Clamp01(sh - 1f)));
                cl.a = cf.a;
                Vector2 left = new Vector2(x0, y), right = new Vector2(x1, y);
                vh.AddVert(left, cl, left / TexSize);
                vh.AddVert(right, cl, right / TexSize);
                if (l > 0)
                {
                    int p = start + (l - 1) * 2;
                    vh.AddTriangle(p, p + 2, p + 3);
                    vh.AddTriangle(p, p + 3, p + 1);
                }
            }
        }
    }
}

/// <summary>Decorations for one bar graphic: segment ticks across the bar and,
/// when framed, weathering, studs and a diamond plate at the bar's cap.</summary>
internal class BarDecor : MaskableGraphic
{
    private float _mx, _my, _x0, _len, _h, _fw, _max, _interval;
    private bool _framed, _has;
    private bool _skipPlate, _skipFrame;
    private StylePreset _style;

    /// <summary>Lets the diamond plate and/or the frame weathering and studs
    /// be left out of this graphic.</summary>
    public void SetSkin(bool skipPlate, bool skipFrame)
    {
        if (skipPlate == _skipPlate && skipFrame == _skipFrame) return;
        _skipPlate = skipPlate; _skipFrame = skipFrame;
        SetVerticesDirty();
    }

    public static BarDecor Create(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = Vector2.zero;
        rt.pivot = Vector2.zero;
        rt.sizeDelta = Vector2.zero;
        var g = go.AddComponent<BarDecor>();
        g.raycastTarget = false;
        return g;
    }

    public void Set(float mx, float my, float x0, float len, float h,
        float fw, float max, float interval, bool framed, StylePreset style)
    {
        bool changed = !_has || !Mathf.Approximately(mx, _mx) || !Mathf.Approximately(my, _my)
            || !Mathf.Approximately(x0, _x0) || !Mathf.Approximately(len, _len)
            || !Mathf.Approximately(h, _h) || !Mathf.Approximately(fw, _fw)
            || !Mathf.Approximately(max, _max) || !Mathf.Approximately(interval, _interval)
            || framed != _framed || style.Frame != _style.Frame || style.Aged != _style.Aged
            || style.Studs != _style.Studs || style.Inner != _style.Inner;
        _mx = mx; _my = my; _x0 = x0; _len = len; _h = h; _fw = fw;
        _max = max; _interval = interval; _framed = framed; _style = style; _has = true;
        if (changed) SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        if (!_has) return;
        // Horizontal bar: the frame rows run above and below the bar, the
        // diamond plate sits at the bar's cap.
        float top = _my + _h * 0.5f;
        float bot = _my - _h * 0.5f;

        // Segment ticks: one line across the bar at every multiple of the
        // interval below the maximum, capped at 199 ticks.
        if (_interval > 0f && _max > 0f)
        {
            int n = Mathf.FloorToInt((_max - 0.01f) / _interval);
            for (int phase = 1; phase <= n && phase < 200; phase++)
            {
                float x = _x0 + _len * (phase * _interval / _max);
                RingDecor.AddLine(vh, new Vector2(x, bot), new Vector2(x, top),
                    VeldeVelPlugin.TickWidth.Value, VeldeVelPlugin.TickColor.Value);
            }
        }
        if (!_framed) return;

        float[] yl = { top + _fw * 0.5f, bot - _fw * 0.5f };
        // Weathering along both frame rows, laid under the plate diamond:
        // verdigris patches and dark rust specks.
        if (_style.Aged && !_skipFrame)
            for (int side = 0; side < 2; side++)
            {
                for (int tile = 0; tile * 4f < _len; tile++)
                {
                    float h0 = 40 + side * 3;
                    Vector2 c = new Vector2(_x0 + tile * 4f + RingDecor.Hash(tile, h0 + .37f) * 3f,
                        yl[side] + (RingDecor.Hash(tile, h0 + .74f) - .5f) * _fw * .3f);
                    if (RingDecor.Hash(tile, h0) < .42f)
                    {
                        float r = _fw * (.25f + RingDecor.Hash(tile, h0 + 1.11f) * .2f);
                        var vg = RingDecor.Verdigris;
                        RingDecor.AddEllipse(vh, c, Vector2.right, Vector2.up, r * 1.7f, r,
                            new Color(vg.r, vg.g, vg.b, .3f + RingDecor.Hash(tile, h0 + 2.59f) * .3f));
                    }
                    if (RingDecor.Hash(tile, h0 + 2.96f) < .3f)
                        RingDecor.AddDisc(vh, c, _fw * .11f, new Color(.07f, .04f, .015f, .4f));
                }
            }
        // Studs along both frame rows.
        if (_style.Studs && !_skipFrame)
        {
            float sr = Mathf.Max(1.4f, _fw * 0.7f);
            for (float xl = _x0 + 13f; xl < _x0 + _len - 4f; xl += 22f)
                foreach (float yy in yl)
                    RingDecor.AddRivet(vh, new Vector2(xl, yy), sr, _style.Frame, _style.Inner,
                        _style.Aged, default);
        }
        if (_skipPlate) return;
        // The plate: a diamond at the bar's cap, four facets lit from the
        // top-left, a darker inner face, then optional weathering and studs.
        float X = 37.5f;                    // diamond half-diagonal
        float R = X * 0.76f;                // inner face half-diagonal
        Vector2 c0 = new Vector2(_mx, _my);

        Vector2[] p = { new Vector2(0, X), new Vector2(X, 0), new Vector2(0, -X), new Vector2(-X, 0) };
        Vector2 lightDir = new Vector2(-0.7071f, 0.7071f);
        for (int i = 0; i < 4; i++)
        {
            Vector2 a = p[i], b = p[(i + 1) % 4];
            float d = 0.72f + (_style.Aged ? 0.32f : 0.5f) * Vector2.Dot((a + b).normalized, lightDir);
            Color fc = d <= 1f
                ? RingDecor.Shade(_style.Frame, d)
                : Color.Lerp(_style.Frame, Color.white, d - 1f);
            int v0 = vh.currentVertCount;
            vh.AddVert(c0, fc, Vector2.zero);
            vh.AddVert(c0 + a, fc, Vector2.zero);
            vh.AddVert(c0 + b, fc, Vector2.zero);
            vh.AddTriangle(v0, v0 + 1, v0 + 2);
        }

        int iv = vh.currentVertCount;
        Color innerCol = RingDecor.Shade(_style.Frame, 0.3f);
        for (int i = 0; i < 4; i++)
            vh.AddVert(c0 + p[i] * (R / X), innerCol, Vector2.zero);
        vh.AddTriangle(iv, iv + 1, iv + 2);
        vh.AddTriangle(iv, iv + 2, iv + 3);

        if (_style.Aged)
            for (int i = 0; i < 12; i++)
            {
                Vector2 a = p[i % 4], b = p[(i + 1) % 4];
                Vector2 at = c0 + Vector2.Lerp(a, b, RingDecor.Hash(i, 77f)) * 0.88f;
                Vector2 dir = (b - a).normalized;
                var vg = RingDecor.Verdigris;
                RingDecor.AddEllipse(vh, at, dir, new Vector2(-dir.y, dir.x), 3.2f, 1.8f,
                    new Color(vg.r, vg.g, vg.b, .25f + RingDecor.Hash(i, 78f) * .3f));
            }
        if (_style.Studs)
            foreach (Vector2 corner in p)
                RingDecor.AddRivet(vh, c0 + corner * 0.86f, 2.7f, _style.Frame, _style.Inner,
                    _style.Aged, default);
    }
}
