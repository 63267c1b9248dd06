/*
 * Draws eight marker sprites in code, lets the local player pick one of sixteen colours from a
 * small picker opened by a button beside the inventory, and puts that colour on the player's own
 * minimap markers. It also tints other players' pins and pings in the colours they chose. MapTick
 * is the map-side entry point: it calls Sync to register a routed RPC and broadcast the local
 * choice, flushes any pending save, then runs Own, Others and Pings against the Minimap's private
 * fields, read through reflection. Choices received in OnMarker go into Known, keyed by a
 * normalised name, and are also written to a text file so ColourOf can still answer later.
 * Original sprites and colours are cached per image, so turning the feature off restores the
 * game's look.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // A coloured marker for the local player on the map, shared with the other players
    // so that their pins and pings show in the colour each of them chose.
    internal static class MapMarker
    {
        /// <summary>
        /// The index into this array is the colour number kept in config, sent over the RPC and
        /// written to the save file. There are sixteen entries; OnMarker clamps received values to
        /// 0..15, and the picker lays them out eight per row, which gives two rows.
        /// </summary>
        internal static readonly Color[] Swatches = new Color[]
        {
            // reds
            new Color(0.58f, 0.08f, 0.14f), new Color(0.90f, 0.20f, 0.18f),
            // warm ground
            new Color(0.98f, 0.52f, 0.12f), new Color(0.72f, 0.50f, 0.28f),
            // yellows and greens
            new Color(0.98f, 0.78f, 0.22f), new Color(1.00f, 0.95f, 0.45f),
            new Color(0.60f, 0.90f, 0.20f), new Color(0.20f, 0.72f, 0.30f), new Color(0.15f, 0.75f, 0.65f),
            // blues and violets
            new Color(0.35f, 0.85f, 1.00f), new Color(0.25f, 0.45f, 0.95f), new Color(0.12f, 0.22f, 0.52f),
            new Color(0.62f, 0.38f, 0.95f), new Color(0.95f, 0.45f, 0.78f),
            // neutrals
            new Color(0.95f, 0.95f, 0.95f), new Color(0.40f, 0.42f, 0.45f)
        };

        /// <summary>
        /// Lazily drawn sprites, one slot per Fill case 0..7; Icon fills a slot on first use and
        /// keeps it for the rest of the session.
        /// </summary>
        private static readonly Sprite[] Icons = new Sprite[8];

        // --------------------------------------------------------------------- sprites
        internal static Sprite Icon(int i)
        {
            // An out-of-range index gives null rather than an exception, and Tinted passes that
            // null on to its caller.
            if (i < 0 || i >= Icons.Length) return null;
            if (Icons[i] == null) Icons[i] = Draw(i);
            return Icons[i];
        }

        /// <summary>
        /// Any index outside 0..15, such as -1 or a hand-edited config value, falls back to white
        /// instead of throwing.
        /// </summary>
        internal static Color Swatch(int i)
        {
            return i >= 0 && i < Swatches.Length ? Swatches[i] : Color.white;
        }

        // The shape of each icon, in [-1, 1] in both axes.
        private static bool Fill(int icon, float u, float v)
        {
            // Each case returns whether the point (u, v) lies inside the shape; v grows upward
            // because Draw maps texture row 0, the bottom row, to v = -1. Shapes are unions of
            // polygons (InPoly), discs compared by squared radius, and thick strokes (Seg).
            switch (icon)
            {
                // A single closed polygon of ten vertices, given as flat x,y pairs.
                case 0:
                    return InPoly(u, v, new[] { 0.00f, 0.96f, 0.34f, 0.10f,
                        0.70f, -0.62f, 0.30f, -0.42f, 0.22f, -0.94f, 0.00f, -0.70f,
                        -0.22f, -0.94f, -0.30f, -0.42f, -0.70f, -0.62f, -0.34f, 0.10f });
                case 1:
                    // A disc of radius 0.84, since 0.84 × 0.84 = 0.7056.
                    return u * u + v * v < 0.7056f;
                case 2:
                    // The union of a vertical bar 0.18 wide, centred on u = -0.18 and running from
                    // v -0.92 to 0.88, with an eight-vertex polygon.
                    return (Mathf.Abs(u + 0.18f) < 0.09f && v > -0.92f && v < 0.88f) ||
                           InPoly(u, v, new[] { -0.12f, 0.72f, 0.25f, 0.80f, 0.62f, 0.96f,
                               0.80f, 0.45f, 0.74f, -0.05f, 0.55f, -0.48f, 0.35f, -0.05f, -0.12f, 0.30f });
                case 3:
                    // A fifteen-vertex polygon joined with a small disc of radius 0.16 (0.0256
                    // squared) centred at (0.52, 0.28).
                    return InPoly(u, v, new[] { -0.95f, 0.05f, -0.45f, 0.20f, -0.20f, 0.72f,
                               0.02f, 0.22f, 0.30f, 0.30f, 0.52f, 0.38f, 0.72f, 0.30f, 0.95f, 0.22f,
                               0.70f, 0.15f, 0.55f, 0.02f, 0.30f, -0.18f, 0.05f, -0.30f,
                               -0.25f, -0.40f, -0.62f, -0.70f, -0.52f, -0.30f })
                        || (((u - 0.52f) * (u - 0.52f) + (v - 0.28f) * (v - 0.28f)) < 0.0256f);
                case 4:
                    return InPoly(u, v, new[] { -0.30f, -0.95f, 0.18f, -0.95f, 0.22f, -0.35f,
                        0.08f, 0.15f, 0.30f, 0.40f, 0.78f, 0.48f, 0.62f, 0.66f, 0.82f, 0.80f,
                        0.40f, 0.86f, 0.05f, 0.90f, -0.30f, 0.62f, -0.36f, 0.10f, -0.20f, -0.35f });
                case 5:
                    // Three strokes of half-width 0.13 that meet at (0, 0.05); Seg rounds their
                    // ends.
                    return Seg(u, v, 0.0f, -0.9f, 0.0f, 0.9f, 0.13f)
                        || Seg(u, v, 0.0f, 0.05f, -0.58f, 0.82f, 0.13f)
                        || Seg(u, v, 0.0f, 0.05f, 0.58f, 0.82f, 0.13f);
                case 6:
                    // The upper half of a disc of radius 0.56 (0.3136 squared) centred at v =
                    // -0.05, a bar below it, a thin stem, and four strokes forming two side arms.
                    return ((u * u + (v + 0.05f) * (v + 0.05f) < 0.3136f) && v > -0.05f)
                        || (Mathf.Abs(u) < 0.66f && v > -0.28f && v <= -0.05f)
                        || (Mathf.Abs(u) < 0.09f && v > -0.62f && v <= -0.28f)
                        || Seg(u, v, -0.52f, 0.12f, -0.82f, 0.42f, 0.10f)
                        || Seg(u, v, -0.82f, 0.42f, -0.74f, 0.86f, 0.08f)
                        || Seg(u, v, 0.52f, 0.12f, 0.82f, 0.42f, 0.10f)
                        || Seg(u, v, 0.82f, 0.42f, 0.74f, 0.86f, 0.08f);
                case 7:
                    // A disc of radius 0.66 (0.4356 squared) centred at v = 0.15, joined with a
                    // rectangle 0.76 wide beneath it.
                    return (u * u + (v - 0.15f) * (v - 0.15f) < 0.4356f)
                        || (Mathf.Abs(u) < 0.38f && v > -0.78f && v < -0.20f);
            }
            // Icon keeps the index within 0..7, so this empty result is not reached through Icon.
            return false;
        }

        // How bright the icon is at a point of its shape, also in [-1, 1] in both axes.
        private static float Shade(int icon, float u, float v)
        {
            // Icon 0 is shaded in layers, and the first test that matches wins: a thin centre line
            // at 0.25, a dot of radius 0.11 at full brightness, a dark ring out to radius 0.15,
            // and then a left-lit body. For example, a right-side point outside the inner polygon
            // gets 0.62 × 0.62 ≈ 0.38, while a left-side point inside it gets 0.9.
            if (icon == 0)
            {
                if (Mathf.Abs(u) < 0.035f && v > -0.62f && v < 0.86f)
                {
                    return 0.25f;
                }
                if (u * u + (v + 0.18f) * (v + 0.18f) < 0.0121f)
                {
                    return 1f;
                }
                if (u * u + (v + 0.18f) * (v + 0.18f) < 0.0225f)
                {
                    return 0.2f;
                }
                float inner = InPoly(u, v, new[] { 0f, 0.8f, 0.26f, 0.06f, 0.52f, -0.5f, 0.2f, -0.3f,
                    0.14f, -0.76f, 0f, -0.56f, -0.14f, -0.76f, -0.2f, -0.3f, -0.52f, -0.5f, -0.26f, 0.06f }) ? 1f : 0.62f;
                return (u < 0f ? 0.9f : 0.62f) * inner;
            }
            // Every other icon is white except its Detail marks, which are black. The sprite is
            // coloured by multiplying with Image.color, so those marks stay dark whatever swatch
            // is chosen.
            if (Detail(icon, u, v))
            {
                return 0f;
            }
            return 1f;
        }

        /// <summary>
        /// Dark marks drawn inside a shape; they only show where Fill is also true, because Draw
        /// calls Shade only for points that Fill accepts.
        /// </summary>
        private static bool Detail(int icon, float u, float v)
        {
            switch (icon)
            {
                case 1:
                    // The mark is a ring of radius 0.30 and half-width 0.07, plus a cross with
                    // arms 0.09 wide running from r 0.36 to 0.84, so the arms reach the edge of
                    // that icon's disc.
                    float r = Mathf.Sqrt(u * u + v * v);
                    return Mathf.Abs(r - 0.30f) < 0.07f
                        || (r > 0.36f && r < 0.84f && (Mathf.Abs(u) < 0.045f || Mathf.Abs(v) < 0.045f));
                case 4:
                    // A dot of radius 0.07 (0.0049 squared) at (0.42, 0.66).
                    return (u - 0.42f) * (u - 0.42f) + (v - 0.66f) * (v - 0.66f) < 0.0049f;
                case 6:
                    return Mathf.Abs(v + 0.16f) < 0.03f && Mathf.Abs(u) < 0.62f;
                case 7:
                    // Two dots of radius 0.17 (0.0289 squared), a small triangle between them, and
                    // three thin vertical lines at u = -0.12, 0 and 0.12 for v between -0.78 and
                    // -0.50.
                    return (u + 0.25f) * (u + 0.25f) + (v - 0.08f) * (v - 0.08f) < 0.0289f
                        || (u - 0.25f) * (u - 0.25f) + (v - 0.08f) * (v - 0.08f) < 0.0289f
                        || InPoly(u, v, new[] { 0f, -0.08f, 0.09f, -0.28f, -0.09f, -0.28f })
                        || (v < -0.50f && v > -0.78f && (Mathf.Abs(u - 0.12f) < 0.03f
                            || Mathf.Abs(u + 0.12f) < 0.03f || Mathf.Abs(u) < 0.03f));
            }
            return false;
        }

        /// <summary>
        /// Even-odd ray casting. p holds x,y pairs; l trails k, so every edge is visited once,
        /// including the closing edge from the last vertex back to the first. An edge flips the
        /// result when it straddles the horizontal line through y and crosses it to the right of x.
        /// If p has an odd length, its last value is ignored.
        /// </summary>
        private static bool InPoly(float x, float y, float[] p)
        {
            bool inside = false;
            int n = p.Length / 2;
            for (int k = 0, l = n - 1; k < n; l = k++)
            {
                float xk = p[k * 2], yk = p[k * 2 + 1], xl = p[l * 2], yl = p[l * 2 + 1];
                // The 1e-6 keeps the divisor from being zero.
                if ((yk > y) != (yl > y) && x < (xl - xk) * (y - yk) / (yl - yk + 1e-6f) + xk)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// True when (x, y) lies within r of segment AB. The projection t is clamped to [0, 1], so
        /// beyond either end the distance is measured to the endpoint, which gives round caps.
        /// </summary>
        private static bool Seg(float x, float y, float ax, float ay, float bx, float by, float r)
        {
            float vx = bx - ax, vy = by - ay;
            float t = Mathf.Clamp01(((x - ax) * vx + (y - ay) * vy) / (vx * vx + vy * vy));
            float dx = ax + vx * t - x, dy = ay + vy * t - y;
            return dx * dx + dy * dy < r * r;
        }

        // 64px, the shape supersampled 3x3 per texel inside a 52px frame, with a soft
        // dark glow around it.
        private static Sprite Draw(int icon)
        {
            // First pass: every texel takes 3×3 samples. cov is the fraction of samples inside the
            // shape, and gap is the sum of their shades over 9, so brightness is already weighted
            // by coverage. Subtracting 6 and dividing by 52 maps texel 6 to u = -1 and texel 58 to
            // u = +1, which leaves a 6px margin for the glow. For example, x = 32 with i = 1 gives
            // (32.5 - 6) / 52 × 2 - 1 ≈ 0.019.
            float[] cov = new float[64 * 64];
            float[] gap = new float[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    const int N = 3;
                    int hit = 0;
                    float dim = 0f;
                    for (int j = 0; j < N; j++)
                    {
                        for (int i = 0; i < N; i++)
                        {
                            float u = ((x + (i + 0.5f) / N) - 6f) / 52f * 2f - 1f;
                            float v = ((y + (j + 0.5f) / N) - 6f) / 52f * 2f - 1f;
                            if (Fill(icon, u, v)) { hit++; dim += Shade(icon, u, v); }
                        }
                    }
                    // 9 is N × N, the number of samples per texel.
                    cov[y * 64 + x] = hit / 9f;
                    gap[y * 64 + x] = dim / 9f;
                }
            }
            // Second pass: a dilation of radius 3. Every neighbour's coverage is weighted by
            // Clamp01(3.5 - distance) and the largest value is kept, so a neighbour at (3, 0)
            // counts half and one at (2, 2), distance 2.83, counts about 0.67.
            float[] glow = new float[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    const int R = 3;
                    float a = 0f;
                    for (int dy = -R; dy <= R; dy++)
                    {
                        for (int dx = -R; dx <= R; dx++)
                        {
                            int sx = x + dx, sy = y + dy;
                            if (sx < 0 || sy < 0 || sx >= 64 || sy >= 64)
                            {
                                continue;
                            }
                            float d = Mathf.Sqrt(dx * dx + dy * dy);
                            if (d > R + 0.5f)
                            {
                                continue;
                            }
                            a = Mathf.Max(a, cov[sy * 64 + sx] * Mathf.Clamp01(R + 0.5f - d));
                        }
                    }
                    glow[y * 64 + x] = a;
                }
            }

            // Alpha is the larger of coverage and 0.9 × glow, so the halo alone never exceeds 0.9.
            // Grey is gap / alpha, which undoes the coverage weighting; in halo-only texels gap is
            // 0, so the halo is black. For example, 5 of 9 hits at shade 1 with glow 1 give alpha
            // 0.9 and grey 0.556 / 0.9 ≈ 0.62, which is 157.
            Color32[] px = new Color32[64 * 64];
            for (int k = 0; k < px.Length; k++)
            {
                float a = cov[k];
                float f2 = Mathf.Clamp01(gap[k]);
                float g = Mathf.Max(a, glow[k] * 0.9f);
                float f = g > 0f ? f2 / g : 0f;
                byte c = (byte)(255f * Mathf.Clamp01(f));
                px[k] = new Color32(c, c, c, (byte)(255f * g));
            }
            // No mipmaps, clamped edges and bilinear filtering; the sprite pivots on its centre at
            // 100 pixels per unit.
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        }

        // --------------------------------------------------------------------- own

        internal static int MyIcon => VeldeVelPlugin.MapIcon.Value;
        /// <summary>
        /// A MyIcon below zero means the game's own marker is kept. Choose only ever writes 0 or
        /// -1, and every check in this class tests just for sign. MyColor is a Swatches index.
        /// </summary>
        internal static int MyColor => VeldeVelPlugin.MapColor.Value;

        /// <summary>
        /// Resetting _sentAt defeats the 60-second throttle in Sync, so the next Sync broadcasts
        /// the new choice at once.
        /// </summary>
        private static void Choose(int icon, int colour)
        {
            VeldeVelPlugin.MapIcon.Value = icon;
            VeldeVelPlugin.MapColor.Value = colour;
            _sentAt = -100f;
        }

        // ------------------------------------------------------------------ button

        private static RectTransform _btn;

        /// <summary>
        /// Builds the button the first time, or again when it is handed a different parent, then
        /// lays it out on every call. Its size is d = max(28, 0.55·es). For es = 64, d = 35.2 and
        /// the centre sits at belt.x - 59.6, so its right edge is 10px left of an es-sized slot
        /// centred on belt and its bottom is level with that slot's bottom.
        /// </summary>
        internal static void Button(RectTransform parent, Vector2 belt, float es)
        {
            if (_btn == null || _btn.parent != parent)
            {
                GameObject go = new GameObject("RH_MapMarkerButton", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                _btn = (RectTransform)go.transform;
                _btn.anchorMin = _btn.anchorMax = _btn.pivot = new Vector2(0.5f, 0.5f);

                // The back image receives raycasts while the icon child does not.
                _btnBack = go.AddComponent<Image>();
                _btnBack.sprite = FoodLayout.SharedCircle();
                _btnBack.raycastTarget = true;
                _btnBack.preserveAspect = true;

                GameObject io = new GameObject("Icon", typeof(RectTransform));
                io.transform.SetParent(_btn, false);
                _btnIcon = io.AddComponent<Image>();
                _btnIcon.raycastTarget = false;
                _btnIcon.preserveAspect = true;
                RectTransform irt = (RectTransform)io.transform;
                irt.anchorMin = Vector2.zero; irt.anchorMax = Vector2.one;
                irt.offsetMin = irt.offsetMax = Vector2.zero;
            }
            Tx.Active(_btn.gameObject, VeldeVelPlugin.MapMarkerOn.Value);
            float d = Mathf.Max(28f, es * 0.55f);
            Tx.Size(_btn, new Vector2(d, d));
            Tx.Anchored(_btn, new Vector2(belt.x - es * 0.5f - 10f - d * 0.5f, belt.y - es * 0.5f + d * 0.5f));
            Tx.Last(_btn);

            // Every property is written only when it differs, so repeated calls leave unchanged
            // graphics alone.
            Color clear = new Color(0f, 0f, 0f, 0f);
            if (_btnBack.color != clear) _btnBack.color = clear;
            Sprite s = Icon(0);
            if (_btnIcon.sprite != s) _btnIcon.sprite = s;
            // In default mode the preview is a translucent white; otherwise it uses the chosen
            // swatch.
            Color c = MyIcon < 0 ? new Color(0.95f, 0.95f, 0.95f, 0.80f) : Swatch(MyColor);
            if (_btnIcon.color != c) _btnIcon.color = c;
            if (_btnIcon.rectTransform.localRotation != Quaternion.identity) _btnIcon.rectTransform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Both are created inside Button, so they are only valid once Button has run.
        /// </summary>
        private static UnityEngine.UI.Image _btnBack;
        private static UnityEngine.UI.Image _btnIcon;

        private static RectTransform _pick;
        private static Transform _pickRoot;
        /// <summary>
        /// Hit regions paired with their actions. PickerTick tests them in list order and runs the
        /// first one under the pointer; BuildPicker refills the list.
        /// </summary>
        private static readonly List<KeyValuePair<RectTransform, Action>> Clicks
            = new List<KeyValuePair<RectTransform, Action>>();
        /// <summary>
        /// IconCells holds the preview's background cell, whose first child is the icon that
        /// Refresh recolours; SwatchCells is in Swatches order, so a list index is a colour number.
        /// </summary>
        private static readonly List<UnityEngine.UI.Image> IconCells = new List<UnityEngine.UI.Image>();
        private static readonly List<UnityEngine.UI.Image> SwatchCells = new List<UnityEngine.UI.Image>();
        private static RectTransform _defaultBtn;

        // --------------------------------------------------------------------- map

        private static System.Reflection.FieldInfo _fSmall, _fLarge, _fPins, _fPinName, _fPinIcon, _fPinIconEl;
        /// <summary>
        /// The coloured images this class adds under the game's small and large markers; Own
        /// re-creates one whenever its parent is no longer that marker.
        /// </summary>
        private static UnityEngine.UI.Image _mySmall, _myLarge;
        private static System.Reflection.FieldInfo _fPings;

        /// <summary>
        /// The sprite and colour each other-player pin image had when first seen, used to restore
        /// it whenever it is not tinted.
        /// </summary>
        private static readonly Dictionary<UnityEngine.UI.Image, Sprite> PinSprite = new Dictionary<UnityEngine.UI.Image, Sprite>();
        private static readonly Dictionary<UnityEngine.UI.Image, Color> PinColour = new Dictionary<UnityEngine.UI.Image, Color>();
        /// <summary>
        /// Instance IDs of markers whose child graphics have already been logged, so each marker
        /// object is described in the log once.
        /// </summary>
        private static readonly HashSet<int> Logged = new HashSet<int>();

        /// <summary>
        /// A cached list of the graphics under one marker. Own rebuilds it when the marker or its
        /// child count changes, or after it meets a destroyed entry.
        /// </summary>
        private class Parts { public Component Marker; public Graphic[] All; public int Kids = -1; }
        private static readonly Parts SmallParts = new Parts();
        private static readonly Parts LargeParts = new Parts();

        // -------------------------------------------------------------------- pings

        private static System.Reflection.FieldInfo _fPinUi;
        private static Sprite _whitePing;
        /// <summary>
        /// The colour each game graphic under a marker had when first seen; Own hides a graphic by
        /// zeroing its alpha and puts this colour back when the feature is inactive.
        /// </summary>
        private static readonly Dictionary<Graphic, Color> GameColour = new Dictionary<Graphic, Color>();
        /// <summary>
        /// Original sprite and colour for every ping image touched, keyed by image; Pings uses them
        /// to decide whether a ping is tinted and to restore it.
        /// </summary>
        private static readonly Dictionary<UnityEngine.UI.Image, Sprite> PingSprite = new Dictionary<UnityEngine.UI.Image, Sprite>();
        private static readonly Dictionary<UnityEngine.UI.Image, Color> PingColour = new Dictionary<UnityEngine.UI.Image, Color>();
        private static readonly List<UnityEngine.UI.Image> PingImgs = new List<UnityEngine.UI.Image>();

        // ----------------------------------------------------------------- others' pins

        // What each pin's icon was before we changed it, so it can be put back.
        private static readonly Dictionary<object, Sprite> PinIconHome = new Dictionary<object, Sprite>();
        /// <summary>
        /// Tinted sprites keyed by icon × 1000 + colour, which stays unique for colour numbers
        /// below 1000.
        /// </summary>
        private static readonly Dictionary<int, Sprite> TintedIcons = new Dictionary<int, Sprite>();

        // ------------------------------------------------------------------ sharing

        private struct Choice { public int Icon; public int Colour; }
        /// <summary>
        /// Each other player's latest choice, keyed by Key(name). Sync clears it whenever a new RPC
        /// instance appears, and OnMarker adds at most 256 names.
        /// </summary>
        private static readonly Dictionary<string, Choice> Known = new Dictionary<string, Choice>();

        /// <summary>
        /// Starting _sentAt at -100 makes the first time check pass. -2 differs from the -1 sent
        /// while off and from every colour number, so the first Sync always sends.
        /// </summary>
        private static float _sentAt = -100f;
        private static int _sentIcon = -2, _sentColour = -2;

        /// <summary>
        /// Memo caches for Key and PingWho; each is cleared once it holds more than 256 entries,
        /// which keeps them bounded.
        /// </summary>
        private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> PingKeys = new Dictionary<string, string>();

        // ------------------------------------------------------------ remembered colours

        private static readonly Dictionary<string, int> Saved = new Dictionary<string, int>();
        /// <summary>
        /// When the save file was last written; WriteSaved allows at most one write every five
        /// seconds.
        /// </summary>
        private static float _savedAt = -100f;

        /// <summary>
        /// Loads the save file once per session. Each line is key, tab, colour; splitting at the
        /// last tab keeps tabs inside the key, tab &gt; 0 rejects empty keys, and lines that do not
        /// parse are skipped. _loaded is set before reading, so a failed read is not retried.
        /// </summary>
        private static void Remembered()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(SavePath)) return;
                foreach (string line in File.ReadAllLines(SavePath))
                {
                    int tab = line.LastIndexOf('\t');
                    int col;
                    if (tab > 0 && int.TryParse(line.Substring(tab + 1), out col))
                    {
                        Saved[line.Substring(0, tab)] = col;
                    }
                }
            }
            catch (Exception e)
            {
                VeldeVelPlugin.Log.LogInfo("Player colors not read: " + e.Message);
            }
        }

        private static void Remember(string key, int colour)
        {
            Remembered();
            // Keys containing line breaks are refused because they would split a line of the file.
            if (string.IsNullOrEmpty(key) || key.IndexOf('\n') >= 0 || key.IndexOf('\r') >= 0)
            {
                return;
            }
            int was;
            if (Saved.TryGetValue(key, out was) && was == colour)
            {
                return;
            }
            // Once 500 names are stored, only names already present can change.
            if (Saved.Count >= 500 && !Saved.ContainsKey(key))
            {
                return;
            }
            Saved[key] = colour;
            _saveDue = true;
            // The write may be held back by the five-second throttle; _saveDue stays set, and
            // MapTick calls WriteSaved again until it goes through.
            WriteSaved();
        }

        private static bool _saveDue;

        /// <summary>
        /// Rewrites the whole file from Saved. _saveDue is cleared before the write, so a failed
        /// write is not retried until the next change.
        /// </summary>
        private static void WriteSaved()
        {
            if (!_saveDue || Time.unscaledTime - _savedAt < 5f)
            {
                return;
            }
            _saveDue = false;
            _savedAt = Time.unscaledTime;
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, int> kv in Saved)
                {
                    sb.Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
                }
                File.WriteAllText(SavePath, sb.ToString());
            }
            catch (Exception e)
            {
                VeldeVelPlugin.Log.LogInfo("Player colors not saved: " + e.Message);
            }
        }

        /// <summary>
        /// Looks in three places in order: a name hash for the example player, then Known for
        /// choices heard this session, then colours saved from earlier sessions. Known entries
        /// count even when that player chose the default icon. A false result leaves c white.
        /// </summary>
        internal static bool ColourOf(string name, bool example, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            if (example)
            {
                // A stable colour per name, for the example player.
                int h = 0;
                // For example, "ab" gives 97 × 31 + 98 = 3105, and 3105 % 16 = 1, so Swatches[1].
                foreach (char ch in name) h = h * 31 + ch;
                c = Swatch(Mathf.Abs(h) % Swatches.Length);
                return true;
            }
            Choice k;
            if (Known.TryGetValue(Key(name), out k))
            {
                c = Swatch(k.Colour);
                return true;
            }
            Remembered();
            int saved;
            if (Saved.TryGetValue(Key(name), out saved))
            {
                c = Swatch(saved);
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ picker

        internal static void PickerTick()
        {
            // Closes the picker whenever the inventory is hidden or the button is inactive, then
            // acts only on a left click with a known pointer position.
            if (InventoryGui.instance == null || !InventoryGui.IsVisible() || _btn == null || !_btn.gameObject.activeInHierarchy)
            {
                ClosePicker();
                return;
            }
            Vector2 screen;
            if (!HoverTips.LeftClick() || !HoverTips.Pointer(out screen))
            {
                return;
            }
            // While the picker is open, a click on a cell runs that cell's action and updates the
            // highlight; a click outside the picker closes it; a click elsewhere inside the picker
            // does nothing.
            if (_pick != null && _pick.gameObject.activeSelf)
            {
                foreach (KeyValuePair<RectTransform, Action> k in Clicks)
                {
                    if (k.Key != null && k.Key.gameObject.activeInHierarchy && Over(k.Key, screen))
                    {
                        k.Value();
                        Refresh();
                        return;
                    }
                }
                if (!Over(_pick, screen)) ClosePicker();
                return;
            }
            // When the picker is closed, a click on the button opens it unless another popup
            // covers that point.
            if (Over(_btn, screen) && !HoverTips.UnderPopup(screen, null))
            {
                OpenPicker();
            }
        }

        /// <summary>
        /// Screen-space overlay canvases need a null camera for the hit test; other render modes
        /// use the root canvas's camera.
        /// </summary>
        private static bool Over(RectTransform rt, Vector2 screen)
        {
            Canvas c = rt.GetComponentInParent<Canvas>();
            Camera cam = c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? c.rootCanvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rt, screen, cam);
        }

        /// <summary>
        /// Builds the picker under the root canvas if needed, shows it and places it.
        /// GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so the picker's
        /// top-right pivot lands 8 scaled units left of the button's left edge, level with its top.
        /// </summary>
        private static void OpenPicker()
        {
            Canvas canvas = _btn.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            Transform root = canvas.rootCanvas.transform;
            // Rebuild if the canvas changed since ours was made.
            if (_pick == null || _pickRoot != root)
            {
                BuildPicker(root);
            }
            Tx.Active(_pick.gameObject, true);
            Tx.Last(_pick);
            Vector3[] w = new Vector3[4];
            _btn.GetWorldCorners(w);
            // Beside the button, pivoting at its own top right.
            _pick.position = new Vector3(w[0].x - 8f * canvas.rootCanvas.transform.lossyScale.x,
                                         w[1].y, 0f);
            // KeepOnScreen may move the picker again after this placement.
            BackpackExtras.KeepOnScreen(_pick);
            Refresh();
        }

        private static void ClosePicker()
        {
            // Closing only deactivates the picker, so the same object is reused the next time it
            // opens.
            if (_pick != null && _pick.gameObject.activeSelf) Tx.Active(_pick.gameObject, false);
        }

        /// <summary>
        /// Destroys any earlier picker and clears the lists that referred to its cells. Everything
        /// is anchored to the picker's top-right corner, so x offsets are negative. The width is w
        /// = 28 + 4 × 40 + 3 × 6 = 206.
        /// </summary>
        private static void BuildPicker(Transform root)
        {
            if (_pick != null) UnityEngine.Object.Destroy(_pick.gameObject);
            Clicks.Clear(); IconCells.Clear(); SwatchCells.Clear();
            _pickRoot = root;
            GameObject go = new GameObject("RH_MapMarkerPicker", typeof(RectTransform));
            go.transform.SetParent(root, false);
            _pick = (RectTransform)go.transform;
            // The picker is passed to HoverTips.Popup, and PickerTick asks HoverTips.UnderPopup
            // before opening it.
            HoverTips.Popup(_pick);
            _pick.anchorMin = _pick.anchorMax = new Vector2(0.5f, 0.5f);
            _pick.pivot = new Vector2(1f, 1f);

            // Its own Canvas, so it sorts above the inventory.
            Canvas cv = go.AddComponent<Canvas>();
            cv.overrideSorting = true;
            cv.sortingOrder = 30002;
            go.AddComponent<GraphicRaycaster>();

            Image img = go.AddComponent<Image>();
            Sprite card = BackpackExtras.TipSprite();
            if (card != null)
            {
                img.sprite = card;
                img.type = Image.Type.Sliced;
                img.color = Color.white;
            }
            else
            {
                img.color = new Color(0.07f, 0.055f, 0.045f, 0.96f);
            }
            img.raycastTarget = true;

            int n = 4;
            float top = 28f, cell = 40f, gap = 6f;
            float w = top + n * cell + (n - 1) * gap;

            Component txo = GameText.Create(go.transform, "Map arrow", 19f, new Color(1f, 0.72f, 0.30f, 1f), true);
            if (txo != null)
            {
                GameText.Place(new[] { txo }, Vector2.zero, "Map arrow", w - top, 19f, new Color(1f, 0.72f, 0.30f, 1f));
                RectTransform trt = (RectTransform)txo.transform;
                trt.anchorMin = trt.anchorMax = new Vector2(1f, 1f);
                trt.pivot = new Vector2(0.5f, 0.5f);
                trt.anchoredPosition = new Vector2(-w * 0.5f, -top + 4f);
            }
            // The preview cell is 56 wide, centred at (-103, -72).
            float py = -44f;
            float big = 56f;
            RectTransform cr = Cell(go.transform, new Vector2(-w * 0.5f, py - big * 0.5f), big,
                                    out UnityEngine.UI.Image back);
            back.color = new Color(0f, 0f, 0f, 0.35f);
            GameObject io = new GameObject("Icon", typeof(RectTransform));
            io.transform.SetParent(cr, false);
            Image ii = io.AddComponent<Image>();
            ii.raycastTarget = false;
            ii.preserveAspect = true;
            ii.sprite = Icon(0);
            RectTransform irt = (RectTransform)io.transform;
            irt.anchorMin = new Vector2(0.10f, 0.10f); irt.anchorMax = new Vector2(0.90f, 0.90f);
            irt.offsetMin = irt.offsetMax = Vector2.zero;
            IconCells.Add(back);

            // Swatch grid. The first row's centres are at y = -44 - 56 - 10 - 9.5 = -119.5. A row
            // spans 8 × 19 + 7 × 4 = 180, so leftFirst = -206 + 13 = -193. Index 9 lands in column
            // 1 of row 1, centred at (-160.5, -142.5).
            float rows0 = py - big - 10f;
            float space = 19f, spaceGap = 4f;
            int perRow = 8;
            float leftFirst = -w + (w - (perRow * space + (perRow - 1) * spaceGap)) * 0.5f;
            for (int idx = 0; idx < Swatches.Length; idx++)
            {
                RectTransform cch = Cell(go.transform, new Vector2(leftFirst + (idx % perRow) * (space + spaceGap) + space * 0.5f,
                    rows0 - (idx / perRow) * (space + spaceGap) - space * 0.5f), space,
                    out UnityEngine.UI.Image bk);
                bk.color = Swatches[idx];
                SwatchCells.Add(bk);
                // Copying the index gives every closure its own value instead of the loop
                // variable's final one.
                int swatch = idx;
                // Picking a swatch also sets icon 0, so it leaves default mode.
                Clicks.Add(new KeyValuePair<RectTransform, Action>(cch, () => Choose(0, swatch)));
            }

            // y = -110 - 46 - 8 = -164, so the default button is centred at -177 with a height of
            // 26.
            float y = rows0 - 2f * (space + spaceGap) - 8f;
            GameObject dgo = new GameObject("Default", typeof(RectTransform));
            dgo.transform.SetParent(go.transform, false);
            _defaultBtn = (RectTransform)dgo.transform;
            _defaultBtn.anchorMin = _defaultBtn.anchorMax = new Vector2(1f, 1f);
            _defaultBtn.pivot = new Vector2(0.5f, 0.5f);
            _defaultBtn.sizeDelta = new Vector2(w - top, 26f);
            _defaultBtn.anchoredPosition = new Vector2(-w * 0.5f, y - 13f);
            Image db = dgo.AddComponent<Image>();
            db.sprite = WoodPanel.PlainRoundedSprite();
            db.type = Image.Type.Sliced;
            db.color = new Color(0f, 0f, 0f, 0.35f);
            // This image takes no raycasts; the click is found through Clicks and Over.
            db.raycastTarget = false;
            Component dt = GameText.Create(dgo.transform, "Game default", 15f,
                                           new Color(0.92f, 0.89f, 0.84f, 1f), false);
            if (dt != null)
            {
                GameText.Place(new[] { dt }, Vector2.zero, "Game default", w - top,
                    15f, new Color(0.92f, 0.89f, 0.84f, 1f));
            }
            // The default choice sets the icon to -1 and keeps the current colour.
            Clicks.Add(new KeyValuePair<RectTransform, Action>(_defaultBtn, () => Choose(-1, MyColor)));

            // y becomes -204, so the picker is 204 tall, including a bottom margin.
            y -= 40f;
            _pick.sizeDelta = new Vector2(w, -y);
            // The picker is built hidden; OpenPicker shows it.
            Tx.Active(go, false);
        }

        /// <summary>
        /// A round cell anchored to the parent's top-right corner. Raycasts are off because clicks
        /// are matched by Over against the Clicks list, not through UI events.
        /// </summary>
        private static RectTransform Cell(Transform parent, Vector2 centre, float size, out UnityEngine.UI.Image back)
        {
            GameObject go = new GameObject("Cell", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = centre;
            back = go.AddComponent<Image>();
            back.sprite = FoodLayout.SharedCircle();
            back.preserveAspect = true;
            back.raycastTarget = false;
            back.color = new Color(0f, 0f, 0f, 0.40f);
            return rt;
        }

        /// <summary>
        /// Colours the preview icon with the own colour, light grey in default mode, and enlarges
        /// the selected swatch by 18 percent only while a custom icon is active.
        /// </summary>
        private static void Refresh()
        {
            Color own = MyIcon < 0 ? new Color(0.9f, 0.9f, 0.9f, 1f) : Swatch(MyColor);
            for (int i = 0; i < IconCells.Count; i++)
            {
                UnityEngine.UI.Image bg = IconCells[i];
                if (bg == null) continue;
                UnityEngine.UI.Image ii = bg.transform.childCount > 0
                    ? bg.transform.GetChild(0).GetComponent<UnityEngine.UI.Image>() : null;
                if (ii != null) ii.color = own;
            }
            for (int j = 0; j < SwatchCells.Count; j++)
            {
                UnityEngine.UI.Image cell = SwatchCells[j];
                if (cell == null) continue;
                float ds = j == MyColor && MyIcon >= 0 ? 1.18f : 1f;
                cell.rectTransform.localScale = new Vector3(ds, ds, 1f);
            }
        }

        // ------------------------------------------------------------------- network

        private const string Rpc = "VeldeVel_MapMarker";
        /// <summary>
        /// The RPC instance that currently holds the handler; a different instance marks a new
        /// session.
        /// </summary>
        private static ZRoutedRpc _registered;

        /// <summary>
        /// The save file lives in the BepInEx config folder.
        /// </summary>
        private static string SavePath => Path.Combine(Paths.ConfigPath, "VeldeVel.playercolours.txt");
        private static bool _loaded;

        /// <summary>
        /// Registers the handler once per RPC instance. It then broadcasts the local choice when
        /// the icon state or colour differs from what was last sent, or when 60 seconds have
        /// passed, so late joiners hear it within a minute.
        /// </summary>
        private static void Sync()
        {
            ZRoutedRpc z = ZRoutedRpc.instance;
            if (z == null) return;
            if (!ReferenceEquals(_registered, z))
            {
                // A new session: register again and start clean.
                _registered = z;
                Known.Clear();
                try { z.Register<string, int, int>(Rpc, OnMarker); }
                catch (Exception e)
                {
                    Quiet.Warn("Map marker sharing is off: " + e.Message);
                }
                _sentAt = -100f;
            }
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return;
            SharedMapCompat.ServerTick();
            if (_sentIcon == (VeldeVelPlugin.MapMarkerOn.Value ? MyIcon : -1) &&
                _sentColour == MyColor && Time.unscaledTime - _sentAt < 60f)
            {
                return;
            }
            // Target 0L is passed to InvokeRoutedRPC as a broadcast.
            Send(0L, p);
        }

        /// <summary>
        /// Records what was sent and when before invoking, so a failed send is still throttled.
        /// While the feature is off it sends icon -1, which lets other players restore their
        /// default view of this player.
        /// </summary>
        private static void Send(long target, Player p)
        {
            _sentAt = Time.unscaledTime;
            int icon = VeldeVelPlugin.MapMarkerOn.Value ? MyIcon : -1;
            _sentIcon = icon;
            _sentColour = MyColor;
            try { ZRoutedRpc.instance.InvokeRoutedRPC(target, Rpc, p.GetPlayerName(), icon, MyColor); }
            catch (Exception e) { Quiet.Warn("Map marker send: " + e.Message); }
        }

        /// <summary>
        /// Ignores messages from this peer and empty names, reduces the icon to -1 or 0, and clamps
        /// the colour. On the first message from a name it replies straight to the sender. For
        /// example, B joins and broadcasts; A replies to B; B is new to A, so B replies; A already
        /// knows B, so the exchange stops.
        /// </summary>
        private static void OnMarker(long sender, string name, int icon, int colour)
        {
            Player local = Player.m_localPlayer;
            string key = Key(name);
            if (sender == ZNet.GetUID() || key.Length == 0) return;
            icon = icon < 0 ? -1 : 0;
            colour = Mathf.Clamp(colour, 0, Swatches.Length - 1);
            bool announce = !Known.ContainsKey(key);
            // Beyond 256 known names, new names are ignored, while known names can still update.
            if (announce && Known.Count >= 256) return;
            Known[key] = new Choice { Icon = icon, Colour = colour };
            // The colour is saved even when the icon is -1, so ColourOf can still answer for that
            // player later.
            Remember(key, colour);
            if (announce && local != null && ZRoutedRpc.instance != null) Send(sender, local);
        }

        // ---------------------------------------------------------- names

        // A ping's name may carry text after ": "; only the part before it names the player.
        private static string PingWho(string name)
        {
            // The result is memoised by the full ping name. For example, "Scout: here" becomes
            // "scout".
            string key;
            if (PingKeys.TryGetValue(name, out key))
            {
                return key;
            }
            if (PingKeys.Count > 256)
            {
                PingKeys.Clear();
            }
            int c = name.IndexOf(": ", StringComparison.Ordinal);
            key = Key(c >= 0 ? name.Substring(0, c) : name);
            PingKeys[name] = key;
            return key;
        }

        /// <summary>
        /// Names compare after trimming and invariant lower-casing, so " Scout " and "scout" match.
        /// A null name gives "", which callers treat as no player.
        /// </summary>
        private static string Key(string name)
        {
            if (name == null) return "";
            string key;
            if (Keys.TryGetValue(name, out key)) return key;
            if (Keys.Count > 256) Keys.Clear();
            key = name.Trim().ToLowerInvariant();
            Keys[name] = key;
            return key;
        }

        // -------------------------------------------------------------------- map tick

        internal static void MapTick()
        {
            // Sync and the pending save run before the minimap check, so sharing continues while
            // there is no map.
            Minimap mm = Minimap.instance;
            Sync();
            if (_saveDue) WriteSaved();
            if (mm == null) return;
            // The three Minimap fields are looked up by name once; a missing field stays null and
            // the ?. calls below skip its part.
            if (_fSmall == null)
            {
                _fSmall = AccessTools.Field(typeof(Minimap), "m_smallMarker");
                _fLarge = AccessTools.Field(typeof(Minimap), "m_largeMarker");
                _fPins = AccessTools.Field(typeof(Minimap), "m_playerPins");
            }
            bool on = VeldeVelPlugin.MapMarkerOn.Value;
            // The small map marker also takes a separate config scale; the large marker uses 1.
            Own(_fSmall?.GetValue(mm) as Component, ref _mySmall, on, VeldeVelPlugin.MapMarkerMiniScale.Value, SmallParts);
            Own(_fLarge?.GetValue(mm) as Component, ref _myLarge, on, 1f, LargeParts);
            Others(mm, on);
            Pings(mm, on);
        }

        /// <summary>
        /// Hides the game's marker graphics by zeroing their alpha while keeping their RGB, then
        /// shows a coloured child image in their place. It restores the stored colours when
        /// inactive. The size is the largest graphic rect, falling back to the marker's own rect
        /// and then 32. For example, 32 × scale 1.5 × extra 0.8 = 38.4.
        /// </summary>
        private static void Own(Component marker, ref UnityEngine.UI.Image mine, bool on, float extra, Parts parts)
        {
            if (marker == null) return;
            bool active = on && MyIcon >= 0;
            if (mine == null || mine.transform.parent != marker.transform)
            {
                GameObject go = new GameObject("RH_MyMarker", typeof(RectTransform));
                go.transform.SetParent(marker.transform, false);
                RectTransform rt = (RectTransform)go.transform;
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                mine = go.AddComponent<Image>();
                mine.raycastTarget = false;
                mine.preserveAspect = true;
            }
            float size = 0f;
            // A StringBuilder is made only the first time a marker is seen, and that once-only
            // description is logged below.
            StringBuilder at = Logged.Add(marker.GetInstanceID())
                ? new StringBuilder("VeldeVel map marker '" + marker.name + "':") : null;
            if (parts.All == null || parts.Marker != marker || parts.Kids != marker.transform.childCount)
            {
                parts.Marker = marker; parts.Kids = marker.transform.childCount;
                parts.All = marker.GetComponentsInChildren<Graphic>(true);
            }
            foreach (Graphic g in parts.All)
            {
                if (g == null) { parts.All = null; continue; }  // recache next frame (destroyed)
                if (g == mine) { continue; }
                Rect r = g.rectTransform.rect;
                size = Mathf.Max(size, Mathf.Max(r.width, r.height));
                if (at != null) at.Append(' ').Append(g.name).Append(' ').Append(r.size);
                // Only Image and RawImage are hidden; other graphics under the marker keep their
                // colour.
                if (g is Image || g is RawImage)
                {
                    if (!GameColour.ContainsKey(g)) GameColour[g] = g.color;
                    Color mc = GameColour[g];
                    Color want = active ? new Color(mc.r, mc.g, mc.b, 0f) : mc;
                    if (g.color != want) g.color = want;
                }
            }
            if (at != null) VeldeVelPlugin.Log.LogInfo(at.ToString());
            // The custom image is placed after the marker's other children whether or not it is
            // active.
            Tx.Active(mine.gameObject, active); Tx.Last(mine.transform);
            if (!active) return;

            Sprite icon = Icon(0);
            if (mine.sprite != icon) mine.sprite = icon;
            Color c = Swatch(MyColor);
            if (mine.color != c) mine.color = c;
            if (size <= 1f)
            {
                Rect r = ((RectTransform)marker.transform).rect;
                size = Mathf.Max(r.width, r.height);
            }
            if (size <= 1f) size = 32f;
            float target = size * VeldeVelPlugin.MapMarkerScale.Value * extra;
            Tx.Size(mine.rectTransform, new Vector2(target, target));
            if (mine.rectTransform.localRotation != Quaternion.identity) mine.rectTransform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Builds once a white dot of radius 6 and two rings of radius 15 and 25, each 3.2 wide.
        /// Edges are antialiased by Clamp01(0.5 - d), and a dark halo is built from Clamp01(1.7 -
        /// d) × 0.55. For example, at r = 17, d = 0.4, so cov = 0.1, alpha = 0.55 and grey ≈ 46.
        /// </summary>
        private static Sprite WhitePing()
        {
            if (_whitePing != null) return _whitePing;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[64 * 64];
            const float c = 32f;
            float[] radius = { 6f, 15f, 25f };
            float[] width = { 6f, 3.2f, 3.2f };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float r = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c));
                    float cov = 0f, glow = 0f;
                    for (int k = 0; k < 3; k++)
                    {
                        float half = width[k] * 0.5f;
                        float d = k == 0
                            ? r - radius[0]
                            : Mathf.Abs(r - radius[k]) - half;
                        cov = Mathf.Max(cov, Mathf.Clamp01(0.5f - d));
                        glow = Mathf.Max(glow, Mathf.Clamp01(1.7f - d));
                    }
                    float a = Mathf.Max(cov, glow * 0.55f);
                    byte v = (byte)(255f * (a > 0f ? cov / a : 0f));
                    px[y * 64 + x] = new Color32(v, v, v, (byte)(255f * a));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            _whitePing = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            return _whitePing;
        }

        /// <summary>
        /// Each ping's colour comes from the local choice when the name is this player's and a
        /// custom icon is set, otherwise from Known, otherwise from its original colour. The sprite
        /// becomes the white rings when the colour differs from the original and reverts when it
        /// matches.
        /// </summary>
        private static void Pings(Minimap mm, bool on)
        {
            if (_fPings == null) _fPings = AccessTools.Field(typeof(Minimap), "m_pingPins");
            System.Collections.IList list = _fPings?.GetValue(mm) as System.Collections.IList;
            if (list == null) return;
            // With no pings and a small cache there is nothing to colour or prune.
            if (list.Count == 0 && PingColour.Count <= 100)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            string mine = me != null ? Key(me.GetPlayerName()) : "";
            for (int i = 0; i < list.Count; i++)
            {
                object p = list[i];
                if (p == null) continue;
                // The pin field lookups are shared with Others and made from whichever pin is seen
                // first.
                if (_fPinName == null)
                {
                    Type t = p.GetType();
                    _fPinName = AccessTools.Field(t, "m_name");
                    _fPinIcon = AccessTools.Field(t, "m_icon");
                    _fPinIconEl = AccessTools.Field(t, "m_iconElement");
                }
                UnityEngine.UI.Image img = _fPinIconEl?.GetValue(p) as UnityEngine.UI.Image;
                if (img == null) continue;
                if (!PingColour.ContainsKey(img)) PingColour[img] = img.color;
                string who = PingWho(_fPinName?.GetValue(p) as string ?? "");
                Color c = PingColour[img];
                if (on && who.Length > 0)
                {
                    if (who == mine && MyIcon >= 0)
                    {
                        c = Swatch(MyColor);
                    }
                    else
                    {
                        Choice k;
                        if (Known.TryGetValue(who, out k) && k.Icon >= 0) c = Swatch(k.Colour);
                    }
                }
                if (img.color != c) img.color = c;
                if (!PingSprite.ContainsKey(img)) PingSprite[img] = img.sprite;
                Sprite want = c == PingColour[img] ? PingSprite[img] : WhitePing();
                if (img.sprite != want) img.sprite = want;

                // The ping's other images follow the same colour, keeping their own alpha.
                System.Reflection.FieldInfo fUi = _fPinUi ?? (_fPinUi = AccessTools.Field(p.GetType(), "m_uiElement"));
                Component ui = fUi?.GetValue(p) as Component;
                // When the pin has no m_uiElement, the icon's parent is searched instead.
                Transform root = !ReferenceEquals(ui, null) ? ui.transform : img.transform.parent;
                if (root == null) continue;
                // The shared list is reused for every ping and cleared after use to avoid
                // allocating per ping.
                List<UnityEngine.UI.Image> imgs = PingImgs;
                root.GetComponentsInChildren(true, imgs);
                for (int j = 0; j < imgs.Count; j++)
                {
                    UnityEngine.UI.Image other = imgs[j];
                    if (other == img) continue;
                    if (!PingColour.ContainsKey(other)) PingColour[other] = other.color;
                    Color home = PingColour[other];
                    Color oc = c == PingColour[img] ? home : new Color(c.r, c.g, c.b, home.a);
                    if (other.color != oc) other.color = oc;
                }
                imgs.Clear();
            }
            // Pruning runs only above 100 entries; Unity's == null is true for destroyed images,
            // and removing them drops both cached values.
            if (PingColour.Count > 100)
            {
                // A pin leaves the map by being destroyed, so its image disappears with it.
                List<UnityEngine.UI.Image> gone = new List<UnityEngine.UI.Image>();
                foreach (UnityEngine.UI.Image img in PingColour.Keys)
                {
                    if (img == null) gone.Add(img);
                }
                foreach (UnityEngine.UI.Image img in gone) { PingColour.Remove(img); PingSprite.Remove(img); }
            }
        }

        /// <summary>
        /// Multiplies every pixel's RGB by the swatch and keeps alpha; for example, grey 200 with
        /// red 0.9 becomes 180 red. The result is cached by icon and colour. An invalid icon gives
        /// null; if reading fails, the untinted source is cached and returned instead.
        /// </summary>
        internal static Sprite Tinted(int i, int c)
        {
            int k = i * 1000 + c;
            Sprite s;
            if (TintedIcons.TryGetValue(k, out s) && s != null) return s;
            Sprite src = Icon(i);
            if (src == null) return null;
            Sprite made = src;
            try
            {
                Texture2D t = src.texture;
                Rect r = src.textureRect;
                Color32[] p = t.GetPixels32();
                Color f = Swatch(c);
                for (int j = 0; j < p.Length; j++)
                {
                    Color32 px = p[j];
                    p[j] = new Color32((byte)(px.r * f.r), (byte)(px.g * f.g), (byte)(px.b * f.b), px.a);
                }
                Texture2D tex = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
                tex.wrapMode = t.wrapMode; tex.filterMode = t.filterMode;
                tex.SetPixels32(p); tex.Apply();
                // The pivot is converted from pixels to the 0..1 fraction that Sprite.Create
                // expects.
                made = Sprite.Create(tex, r, new Vector2(src.pivot.x / r.width, src.pivot.y / r.height), src.pixelsPerUnit);
            }
            catch { /* a sprite from an unreadable texture keeps its untinted icon */ }
            TintedIcons[k] = made;
            return made;
        }

        /// <summary>
        /// For every other-player pin: store the original image sprite and colour once. A pin is
        /// tinted when the feature is on and Known holds its name with a custom icon. It then gets
        /// a tinted sprite in its m_icon field and the coloured icon on its image; otherwise both
        /// are restored.
        /// </summary>
        private static void Others(Minimap mm, bool on)
        {
            System.Collections.IList list = _fPins?.GetValue(mm) as System.Collections.IList;
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                object p = list[i];
                if (p == null) continue;
                if (_fPinName == null)
                {
                    Type t = p.GetType();
                    _fPinName = AccessTools.Field(t, "m_name");
                    _fPinIcon = AccessTools.Field(t, "m_icon");
                    _fPinIconEl = AccessTools.Field(t, "m_iconElement");
                }
                UnityEngine.UI.Image img = _fPinIconEl?.GetValue(p) as UnityEngine.UI.Image;
                if (img == null) continue;
                if (!PinSprite.ContainsKey(img))
                {
                    PinSprite[img] = img.sprite;
                    PinColour[img] = img.color;
                }
                bool tinted = false;
                Choice k = default(Choice);
                // With nothing known yet, the name lookup is skipped and every pin is restored.
                if (on && Known.Count > 0)
                {
                    string name = Key(_fPinName?.GetValue(p) as string ?? "");
                    tinted = Known.TryGetValue(name, out k) && k.Icon >= 0;
                }
                if (_fPinIcon != null)
                {
                    Sprite home = _fPinIcon.GetValue(p) as Sprite;
                    // PinIconHome keeps the icon first seen on that pin object, so m_icon can be
                    // put back later.
                    if (!PinIconHome.ContainsKey(p)) PinIconHome[p] = home;
                    Sprite want = tinted ? Tinted(0, k.Colour) : PinIconHome[p];
                    // The field is written only when the wanted sprite exists and differs.
                    if (want != null && home != want) _fPinIcon.SetValue(p, want);
                }
                if (tinted)
                {
                    Sprite bed = Icon(0);
                    if (img.sprite != bed) img.sprite = bed;
                    Color c = Swatch(k.Colour);
                    if (img.color != c) img.color = c;
                    img.preserveAspect = true;
                }
                else
                {
                    if (img.sprite != PinSprite[img]) img.sprite = PinSprite[img];
                    if (img.color != PinColour[img]) img.color = PinColour[img];
                }
            }
            // Above 200 entries, pins no longer in the map's list are forgotten.
            if (PinIconHome.Count > 200)
            {
                List<object> gone = new List<object>();
                foreach (object p in PinIconHome.Keys)
                {
                    if (!list.Contains(p)) gone.Add(p);
                }
                foreach (object p in gone) PinIconHome.Remove(p);
            }
            // Above 200 entries, destroyed pin images are dropped from both caches.
            if (PinSprite.Count > 200)
            {
                List<UnityEngine.UI.Image> gone = new List<UnityEngine.UI.Image>();
                foreach (UnityEngine.UI.Image img in PinSprite.Keys)
                {
                    if (img == null) gone.Add(img);
                }
                foreach (UnityEngine.UI.Image img in gone) { PinSprite.Remove(img); PinColour.Remove(img); }
            }
        }
    }
}
