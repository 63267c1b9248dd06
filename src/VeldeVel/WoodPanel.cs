/*
 * Draws a sliced wooden plate behind each hotbar, a darker copy over it whose alpha eases toward 1
 * at night and 0 by day, and a recessed well behind every slot. Update gets the bar, its slot
 * elements, a reflected field that yields each element's GameObject, and the horizontal span and
 * height the slots cover. It creates the plate and night copy once per bar, lays out the plate on
 * every call, and adds an inset only to slots it has not seen before. The wood, night and inset
 * textures are generated pixel by pixel on first use and cached, so all bars share them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// A wooden panel drawn behind the hotbar slots, and the inset that goes
    /// behind each slot.
    ///
    /// Added at sibling index 0, so it renders under the slot backgrounds and the
    /// keys. The item rows themselves are left alone.
    /// </summary>
    internal static class WoodPanel
    {
        /// <summary>
        /// Keyed by the HotkeyBar's instance ID so several bars each keep their own plate and night
        /// copy.
        /// </summary>
        private static readonly Dictionary<int, Image> Panels = new Dictionary<int, Image>();
        private static readonly Dictionary<int, Image> Nights = new Dictionary<int, Image>();
        /// <summary>
        /// Instance IDs of slot GameObjects that already have an inset, so a slot never gets a
        /// second one however often Update runs.
        /// </summary>
        private static readonly HashSet<int> Insets = new HashSet<int>();
        /// <summary>
        /// The inset objects themselves, kept so the SlotBevel setting can switch them all on or
        /// off.
        /// </summary>
        private static readonly List<GameObject> InsetObjects = new List<GameObject>();

        private static Texture2D _inset;
        private static Sprite _woodSprite;
        private static Sprite _insetSprite;
        private static Sprite _nightSprite;
        private static Sprite _plainSprite;
        private static Texture2D _plain;

        /// <summary>
        /// Pad is the margin added around the slot area on every side; WoodBorder is the sliced
        /// border in pixels, the same border the wood sprites are created with.
        /// </summary>
        public const float Pad = 8f;
        public const int WoodBorder = 14;

        /// <summary>
        /// minX and maxX bound the slots horizontally and maxH is their height. Example: minX 0,
        /// maxX 400, maxH 70 give the plate an anchored position of (-8, 8) and a size of 416 by
        /// 86.
        /// </summary>
        public static void Update(HotkeyBar bar, IList elements, FieldInfo goField, float minX, float maxX, float maxH)
        {
            int key = bar.GetInstanceID();
            bool on = VeldeVelPlugin.HotbarWood.Value && !Bisect.HotbarHome;

            // A null entry means the plate was destroyed along with the UI, so it is rebuilt;
            // while the feature is off no plate is created at all.
            if (!Panels.TryGetValue(key, out Image panel) || panel == null)
            {
                if (!on)
                {
                    return;
                }
                GameObject go = new GameObject("WoodPanel", typeof(RectTransform));
                go.transform.SetParent(bar.transform, false);
                // First sibling so the plate renders beneath the slot backgrounds and keys.
                go.transform.SetAsFirstSibling();
                panel = go.AddComponent<Image>();
                Skin.Bind(panel, "hotbar_wood", WoodSprite, new Vector4(WoodBorder, WoodBorder, WoodBorder, WoodBorder), Image.Type.Sliced);
                panel.raycastTarget = false;
                Panels[key] = panel;
            }

            Tx.Active(panel.gameObject, on);
            if (!on)
            {
                return;
            }

            // The night copy is a child stretched over the plate with zero offsets, so it follows
            // every size change, and it starts fully transparent.
            if (!Nights.TryGetValue(key, out Image night) || night == null)
            {
                GameObject go = new GameObject("NightWood", typeof(RectTransform));
                go.transform.SetParent(panel.transform, false);
                RectTransform rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                night = go.AddComponent<Image>();
                Skin.Bind(night, "hotbar_wood_night", NightSprite, new Vector4(WoodBorder, WoodBorder, WoodBorder, WoodBorder), Image.Type.Sliced);
                night.raycastTarget = false;
                night.color = new Color(1f, 1f, 1f, 0f);
                Nights[key] = night;
            }

            // the night tint fades in and out rather than snapping
            float want = VeldeVelPlugin.NightWood.Value && EnvMan.instance != null && EnvMan.IsNight() ? 1f : 0f;
            float cur = night.color.a;
            if (!Mathf.Approximately(cur, want))
            {
                // Alpha moves by 0.6 per second, so a full switch between day and night takes
                // about 1.7 seconds regardless of frame rate.
                float next = Mathf.MoveTowards(cur, want, Time.deltaTime * 0.6f);
                night.color = new Color(1f, 1f, 1f, next);
            }

            RectTransform rt2 = panel.rectTransform;
            Tx.Anchors(rt2, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            Tx.Anchored(rt2, new Vector2(minX - Pad, Pad));
            Tx.Size(rt2, new Vector2(maxX - minX + Pad * 2f, maxH + Pad * 2f));
            Tx.First(rt2);

            // drop handles to destroyed insets
            if (InsetObjects.Count > 64)
            {
                // Pruning runs only once more than 64 handles have accumulated, so the list is not
                // scanned on every call.
                InsetObjects.RemoveAll(o => o == null);
            }
            for (int i = 0; i < elements.Count; i++)
            {
                object e = elements[i];
                // Without the reflected field a slot's GameObject cannot be reached, so every
                // element is skipped.
                if (e == null || goField == null)
                {
                    continue;
                }
                GameObject owner = goField.GetValue(e) as GameObject;
                if (owner == null || Insets.Contains(owner.GetInstanceID()))
                {
                    continue;
                }
                // The inset becomes the slot's first child, stretched over the slot's whole rect,
                // so it draws under the slot's own graphics.
                GameObject ins = new GameObject("Inset", typeof(RectTransform));
                ins.transform.SetParent(owner.transform, false);
                ins.transform.SetAsFirstSibling();
                RectTransform irt = (RectTransform)ins.transform;
                irt.anchorMin = Vector2.zero;
                irt.anchorMax = Vector2.one;
                irt.offsetMin = irt.offsetMax = Vector2.zero;
                Image bg = ins.AddComponent<Image>();
                // Sliced with 8-pixel borders, matching the border the inset sprite is created
                // with, so its rounded corners keep their shape at any slot size.
                Skin.Bind(bg, "hotbar_inset", InsetSprite, new Vector4(4f * 2, 4f * 2, 4f * 2, 4f * 2), Image.Type.Sliced);
                bg.raycastTarget = false;
                Insets.Add(owner.GetInstanceID());
                InsetObjects.Add(ins);
            }

            // Applied to every tracked inset on every call, so changing SlotBevel takes effect
            // without rebuilding anything.
            bool bevel = VeldeVelPlugin.SlotBevel.Value;
            for (int i = 0; i < InsetObjects.Count; i++)
            {
                if (InsetObjects[i] != null)
                {
                    Tx.Active(InsetObjects[i], bevel);
                }
            }
        }

        /// <summary>Small smooth value noise.</summary>
        private static float Noise(float x, float y, int seed)
        {
            int xi = Mathf.FloorToInt(x);
            int yi = Mathf.FloorToInt(y);
            float fx = x - xi, fy = y - yi;
            // The fractional parts are eased with 3t^2 - 2t^3 so the bilinear blend of the four
            // hashed lattice corners is smooth across cell edges; t 0.5 stays 0.5 while t 0.25
            // becomes 0.156.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float n00 = RingDecor.Hash(xi * 57 + yi * 131, seed);
            float n10 = RingDecor.Hash((xi + 1) * 57 + yi * 131, seed);
            float n01 = RingDecor.Hash(xi * 57 + (yi + 1) * 131, seed);
            float n11 = RingDecor.Hash((xi + 1) * 57 + (yi + 1) * 131, seed);
            return Mathf.Lerp(Mathf.Lerp(n00, n10, fx), Mathf.Lerp(n01, n11, fx), fy);
        }

        /// <summary>
        /// Built on the first request and reused afterwards; the texture handed back through the
        /// out parameter is discarded.
        /// </summary>
        internal static Sprite WoodSprite()
        {
            if (_woodSprite == null)
            {
                _woodSprite = MakeWood(false, out _);
            }
            return _woodSprite;
        }

        internal static Sprite NightSprite()
        {
            if (_nightSprite == null)
            {
                _nightSprite = MakeWood(true, out _);
            }
            return _nightSprite;
        }

        /// <summary>
        /// 96x96 piece of timber with rounded corners and a bevelled rim, drawn by code
        /// rather than shipped as an asset. Night uses a darker palette.
        /// </summary>
        private static Sprite MakeWood(bool night, out Texture2D tex)
        {
            const int size = 96;
            const float Bevel = 10f;
            Color32[] px = new Color32[size * size];
            Color lo = night ? new Color(0.302f, 0.255f, 0.271f) : new Color(0.513f, 0.384f, 0.243f);
            Color dk = night ? new Color(0.251f, 0.212f, 0.227f) : new Color(0.447f, 0.329f, 0.204f);
            Color gr = night ? new Color(0.42f, 0.365f, 0.388f) : new Color(0.682f, 0.541f, 0.357f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // distance from whichever edges the rounding cuts across
                    float dx = Mathf.Max(Bevel - x, x - (size - 1 - Bevel));
                    float dy = Mathf.Max(Bevel - y, y - (size - 1 - Bevel));
                    float dist;
                    // dx and dy are both positive only inside the Bevel-sized corner squares,
                    // where dist is Bevel minus the distance to the rounding centre; elsewhere it
                    // is the distance to the nearest edge. Pixel (0,0) gives 10 - 14.14 = -4.14
                    // and is transparent, while pixel (3,3) gives 0.10.
                    if (dx > 0f && dy > 0f)
                    {
                        dist = Bevel - Mathf.Sqrt(dx * dx + dy * dy);
                    }
                    else
                    {
                        dist = Mathf.Min(Mathf.Min(x, size - 1 - x), Mathf.Min(y, size - 1 - y));
                    }
                    // Pixels more than half a pixel outside the rounded shape are fully
                    // transparent; the rest get a soft one-pixel edge from the alpha computed
                    // below.
                    if (dist < -0.5f)
                    {
                        px[y * size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // The noise advances far faster in y than in x (0.22 versus 0.035 per pixel),
                    // so its bands run along x like grain; g adds a small per-pixel brightness
                    // variation starting at 0.97.
                    float n = Noise(x * 0.035f, y * 0.22f, 11);
                    float g = 0.97f + 0.06f * RingDecor.Hash(x * 7 + y * 131, 23f);
                    Color col = Color.Lerp(lo, dk, n) * g;
                    // Within 7 pixels of the edge the rim is drawn in three bands: an outer line
                    // up to 1.5, a middle band up to 4.5 and an inner band up to 7.
                    if (dist < 7f)
                    {
                        float u = x, v = size - 1 - x, w = y, z = size - 1 - y;
                        float near = Mathf.Min(Mathf.Min(u, v), Mathf.Min(w, z));
                        // grain marks pixels whose nearest edge is the left one (u) or the high-y
                        // one (z), which is the top because texture row 0 is the bottom; those
                        // sides use the gr blend and factor 0.92, the other two use 0.58 and 0.74,
                        // so opposite sides take different tones.
                        bool grain = near == u || near == z;
                        float jit = 0.9f + 0.2f * RingDecor.Hash(Mathf.RoundToInt(x + y * 3f), 17f);
                        if (dist < 1.5f)
                        {
                            col = RingDecor.Shade(col, 0.3f * jit);
                        }
                        else if (dist < 4.5f)
                        {
                            col = grain ? Color.Lerp(col, gr, 0.45f) : RingDecor.Shade(col, 0.58f);
                        }
                        else
                        {
                            col = RingDecor.Shade(col, (grain ? 0.92f : 0.74f) * jit);
                        }
                    }
                    col.a = 1f;
                    // dist 0 gives alpha 0.5 and anything from 0.5 inward is opaque.
                    float a = Mathf.Clamp01(dist + 0.5f);
                    px[y * size + x] = new Color(col.r, col.g, col.b, a);
                }
            }
            tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            tex.Apply();
            // The 14-pixel sprite border covers the 10-pixel rounding and the 7-pixel rim, so both
            // keep their size when the plate is sliced to the hotbar's width.
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect,
                new Vector4(WoodBorder, WoodBorder, WoodBorder, WoodBorder));
        }

        /// <summary>Soft rounded square in white.</summary>
        public static Sprite PlainRoundedSprite()
        {
            if (_plainSprite != null)
            {
                return _plainSprite;
            }
            const int size = 32;
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy measure how far a pixel lies into a 5-pixel corner square, and
                    // alpha is 5.5 minus the distance to the rounding centre: (0,0) is 7.07 away
                    // and transparent, while every pixel outside the corner squares is opaque.
                    float dx = Mathf.Max(0f, Mathf.Max(5f - x, x - (size - 1 - 5)));
                    float dy = Mathf.Max(0f, Mathf.Max(5f - y, y - (size - 1 - 5)));
                    float a = Mathf.Clamp01(5.5f - Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            }
            _plain = new Texture2D(size, size, TextureFormat.RGBA32, false);
            _plain.wrapMode = TextureWrapMode.Clamp;
            _plain.filterMode = FilterMode.Bilinear;
            _plain.SetPixels32(px);
            _plain.Apply();
            // The 8-pixel border covers the 5-pixel rounding so slicing leaves the corners intact.
            _plainSprite = Sprite.Create(_plain, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect,
                new Vector4(8f, 8f, 8f, 8f));
            return _plainSprite;
        }

        /// <summary>
        /// The dark well behind each slot, shaded deeper toward one corner, with a
        /// light rim along the bottom and right edges.
        /// </summary>
        internal static Sprite InsetSprite()
        {
            if (_insetSprite != null)
            {
                return _insetSprite;
            }
            const int size = 64;
            // border sets only the reach of the depth gradient (0.6 of it, 19.2 pixels); the
            // sprite's own slicing border is 8.
            const int border = 32;
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Max(0f, Mathf.Max(4f - x, x - (size - 1 - 4)));
                    float dy = Mathf.Max(0f, Mathf.Max(4f - y, y - (size - 1 - 4)));
                    float a = Mathf.Clamp01(4.5f - Mathf.Sqrt(dx * dx + dy * dy));
                    // depth is 0.55 along the left edge and along the top (high y), falling to 0
                    // beyond 19.2 pixels from both, so the well's alpha runs from 0.585 there down
                    // to 0.42 elsewhere.
                    float depth = Mathf.Lerp(0.55f, 0f, Mathf.Clamp01(Mathf.Min(x, size - 1 - y) / (border * 0.6f)));
                    Color c = new Color(0.055f, 0.035f, 0.024f, 0.42f + depth * 0.3f);
                    // The bottom two rows and right two columns take the light rim colour at alpha
                    // 0.22; the rounded-corner alpha still multiplies in afterwards, so the rim
                    // fades out at the corners.
                    if (y <= 1 || x >= size - 2)
                    {
                        c = new Color(0.88f, 0.65f, 0.39f, 0.22f);
                    }
                    c.a *= a;
                    px[y * size + x] = c;
                }
            }
            _inset = new Texture2D(size, size, TextureFormat.RGBA32, false);
            _inset.wrapMode = TextureWrapMode.Clamp;
            _inset.filterMode = FilterMode.Bilinear;
            _inset.SetPixels32(px);
            _inset.Apply();
            _insetSprite = Sprite.Create(_inset, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect,
                new Vector4(8f, 8f, 8f, 8f));
            return _insetSprite;
        }
    }
}
