/*
 * Adds three pieces of inventory UI behaviour. The first draws a hover bar behind registered rows
 * and switches off the rows' own highlight tints. The second keeps fill and edge overlay images on
 * item slots, using sliced sprites it draws in code. The third is a Harmony postfix on the item
 * tooltip: when the item is not equipped, it finds the item worn in the same slot and rewrites
 * each "label: value" line into two columns, with a header line and better or worse colours.
 * Register must run for a row before Tick can light it, and the Plain counter, raised by the two
 * small patches at the end, turns the comparison off while it is above zero.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// Register gives each row one hidden overlay Image, and Tick then turns those overlays on or
    /// off from the pointer position; the two methods share the static dictionaries.
    /// </summary>
    internal static class RowHover
    {
        /// <summary>
        /// Keyed by row. Entries whose row or bar has been destroyed are pruned by Tick.
        /// </summary>
        private static readonly Dictionary<RectTransform, Image> Bars = new Dictionary<RectTransform, Image>();
        /// <summary>
        /// Kinds whose child layout has already been logged, so each kind is dumped at most once.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Caches each row's nearest Canvas so Tick doesn't search the hierarchy on every call.
        /// </summary>
        private static readonly Dictionary<RectTransform, Canvas> RowCanvas = new Dictionary<RectTransform, Canvas>();
        /// <summary>
        /// Does nothing if the row already has a live bar, so calling it again for the same row is
        /// harmless.
        /// </summary>
        public static void Register(RectTransform row, string kind)
        {
            if (row == null)
            {
                return;
            }
            Image existing;
            // Unity's equality treats a destroyed Image as null, so a row whose bar was destroyed
            // gets a new one.
            if (Bars.TryGetValue(row, out existing) && existing != null)
            {
                return;
            }
            // HashSet.Add returns false for a kind seen before, which skips the diagnostic dump.
            if (Logged.Add(kind))
            {
                System.Text.StringBuilder layout = new System.Text.StringBuilder("VeldeVel " + kind + " row (for the hover look):");
                foreach (Transform t in row.GetComponentsInChildren<Transform>(true))
                {
                    layout.Append("\n  ").Append(t.name).Append(':');
                    foreach (Component c in t.GetComponents<Component>())
                    {
                        if (c != null)
                        {
                            layout.Append(' ').Append(c.GetType().Name);
                        }
                    }
                    Image tImg = t.GetComponent<Image>();
                    if (tImg != null)
                    {
                        layout.Append(" color ").Append(tImg.color);
                    }
                    Selectable tSel = t.GetComponent<Selectable>();
                    if (tSel != null)
                    {
                        layout.Append(" transition ").Append(tSel.transition).Append(" hl ").Append(tSel.colors.highlightedColor);
                    }
                }
                VeldeVelPlugin.Log.LogInfo(layout.ToString());
            }
            // Neutralises the row's built-in highlight so only the overlay shows hover. ColorTint
            // selectables get every state colour set to normal, and SpriteSwap is turned off.
            // Scrollbars and sliders keep their own feedback.
            foreach (Selectable sel in row.GetComponentsInChildren<Selectable>(true))
            {
                if (sel is Scrollbar || sel is Slider)
                {
                    continue;
                }
                if (sel.transition == Selectable.Transition.ColorTint)
                {
                    ColorBlock cb = sel.colors;
                    cb.highlightedColor = cb.normalColor;
                    cb.selectedColor = cb.normalColor;
                    cb.pressedColor = cb.normalColor;
                    sel.colors = cb;
                }
                else if (sel.transition == Selectable.Transition.SpriteSwap)
                {
                    sel.transition = Selectable.Transition.None;
                }
            }
            // The bar stretches over the whole row. It is made the first sibling so it draws
            // behind the row's content, it has raycasting off so it never takes pointer events,
            // and it starts hidden.
            GameObject barObject = new GameObject("RH_RowHover", typeof(RectTransform));
            barObject.transform.SetParent(row, false);
            barObject.transform.SetAsFirstSibling();
            RectTransform rt = (RectTransform)barObject.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            Image bar = barObject.AddComponent<Image>();
            bar.raycastTarget = false;
            bar.enabled = false;
            Bars[row] = bar;
        }
        /// <summary>
        /// Lights the bar of each row that is under the pointer and hides the rest. Dead entries
        /// are gathered in a list and removed after the loop, because removing from a Dictionary
        /// while enumerating it throws.
        /// </summary>
        public static void Tick()
        {
            if (Bars.Count == 0)
            {
                return;
            }
            // When this is false, inRow stays false for every row, so all bars go dark on this
            // call.
            bool atScreen = HoverTips.Pointer(out Vector2 pointer);
            List<RectTransform> dead = null;
            Color hoverColor = VeldeVelPlugin.RowHoverColor.Value;
            foreach (KeyValuePair<RectTransform, Image> kv in Bars)
            {
                RectTransform row = kv.Key;
                Image bar = kv.Value;
                // Unity's null check is also true for destroyed objects, so a row destroyed since
                // Register is collected here.
                if (row == null || bar == null)
                {
                    (dead ?? (dead = new List<RectTransform>())).Add(row);
                    continue;
                }
                bool inRow = false;
                if (atScreen && row.gameObject.activeInHierarchy)
                {
                    // The lookup runs again when the cached canvas has been destroyed. If no
                    // canvas is found, nothing is cached and the camera below is null.
                    if (!RowCanvas.TryGetValue(row, out Canvas canvas) || canvas == null)
                    {
                        canvas = row.GetComponentInParent<Canvas>();
                        if (canvas != null)
                        {
                            RowCanvas[row] = canvas;
                        }
                    }
                    // Screen-space overlay canvases need a null camera for screen-point tests.
                    // Other render modes use the root canvas's world camera.
                    Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                        ? canvas.rootCanvas.worldCamera : null;
                    // Visible also rejects rows that lie under the pointer but have scrolled
                    // outside their clipping viewport.
                    inRow = RectTransformUtility.RectangleContainsScreenPoint(row, pointer, cam) && Visible(row, pointer, cam);
                }
                // The colour is written only when it differs, so the graphic isn't dirtied on
                // every call. A hidden bar keeps its old colour until it is next hovered.
                if (inRow && bar.color != hoverColor)
                {
                    bar.color = hoverColor;
                }
                if (bar.enabled != inRow)
                {
                    bar.enabled = inRow;
                }
            }
            if (dead != null)
            {
                foreach (RectTransform gone in dead)
                {
                    Bars.Remove(gone);
                    RowCanvas.Remove(gone);
                }
            }
        }
        /// <summary>
        /// Uses the nearest RectMask2D (GetComponentInParent includes the row itself). Failing
        /// that, it uses a Mask found from the parent upward. With neither, the row counts as
        /// visible.
        /// </summary>
        private static bool Visible(RectTransform row, Vector2 p, Camera cam)
        {
            RectMask2D mask = row.GetComponentInParent<RectMask2D>();
            if (mask == null)
            {
                Mask viewport = row.parent != null ? row.parent.GetComponentInParent<Mask>() : null;
                return viewport == null || RectTransformUtility.RectangleContainsScreenPoint(viewport.rectTransform, p, cam);
            }
            return RectTransformUtility.RectangleContainsScreenPoint(mask.rectTransform, p, cam);
        }
    }

    /// <summary>
    /// Keeps two overlay layers per slot, index 0 for the fill and index 1 for the edge. Images are
    /// cached by the slot's instance ID, and the slots known to lack a layer are remembered so that
    /// hiding it costs no Find.
    /// </summary>
    internal static class SlotBorder
    {
        /// <summary>
        /// Both arrays are indexed by the order argument of Part.
        /// </summary>
        private static readonly Dictionary<int, Image>[] Parts = { new Dictionary<int, Image>(), new Dictionary<int, Image>() };
        private static readonly HashSet<int>[] Missing = { new HashSet<int>(), new HashSet<int>() };
        /// <summary>
        /// The edge sprite is cached together with the style it was drawn in, so changing the style
        /// rebuilds it. The fill sprite is built once.
        /// </summary>
        private static Sprite _sprite;
        private static Sprite _fill;
        private static SlotEdge _spriteStyle;
        /// <summary>
        /// A layer shows only when lite is set and its colour alpha is above 0.001. Otherwise the
        /// layer is hidden if it exists and is never created.
        /// </summary>
        public static void Show(RectTransform slot, bool lite, bool empty)
        {
            if (slot == null)
            {
                return;
            }
            Color fillColour = FillColour();
            Part(slot, "RH_SlotFill", lite && fillColour.a > 0.001f, FillSprite(), fillColour, 0);
            Color edgeColour = VeldeVelPlugin.EmptySlotBorder.Value;
            Part(slot, "RH_EmptyBorder", lite && edgeColour.a > 0.001f, Sprite(), edgeColour, 1);
        }
        internal static Color FillColour()
        {
            // The shade setting is mapped onto 0..1 against 0.32, and the result scales an alpha
            // of up to 0.62. For example, shade 0.16 gives f 0.5 and alpha 0.31, and any shade of
            // 0.32 or more gives 0.62.
            float f = Mathf.Clamp01(VeldeVelPlugin.EmptySlotShade.Value / 0.32f);
            return new Color(0.075f, 0.051f, 0.031f, 0.62f * f);
        }
        /// <summary>
        /// Shows, updates or hides one named overlay child on a slot. Sprite and colour are only
        /// written while the layer is on, and enabled is written only when it changes.
        /// </summary>
        private static void Part(RectTransform slot, string name, bool on, Sprite sp, Color c, int order)
        {
            Dictionary<int, Image> map = Parts[order];
            int key = slot.GetInstanceID();
            // The parent check makes sure a cached image still sits under this slot before it is
            // reused.
            if (map.TryGetValue(key, out Image img) && img != null && img.transform.parent == slot)
            {
                if (on && img.sprite != sp)
                {
                    img.sprite = sp;
                }
                if (on && img.color != c)
                {
                    img.color = c;
                }
                if (img.enabled != on)
                {
                    img.enabled = on;
                }
                return;
            }
            HashSet<int> missing = Missing[order];
            // Hiding a layer the slot is known not to have needs no work.
            if (!on && missing.Contains(key))
            {
                return;
            }
            // Finding the child by name picks up an overlay that exists but is not in the map, for
            // example after the map was cleared.
            Transform child = slot.Find(name);
            if (child == null)
            {
                if (!on)
                {
                    // Clearing the whole set once it passes 1000 entries bounds memory; the only
                    // cost is repeat Find calls later.
                    if (missing.Count > 1000)
                    {
                        missing.Clear();
                    }
                    missing.Add(key);
                    return;
                }
                missing.Remove(key);
                GameObject border = new GameObject(name, typeof(RectTransform));
                border.transform.SetParent(slot, false);
                // Puts the fill at index 0 and the edge at index 1, so the edge draws over the
                // fill and both draw under the slot's own children. The Min keeps the index valid
                // when the slot has only this one child.
                border.transform.SetSiblingIndex(Mathf.Min(order, slot.childCount - 1));
                RectTransform rt = (RectTransform)border.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                Image created = border.AddComponent<Image>();
                created.raycastTarget = false;
                created.sprite = sp;
                // Sliced drawing keeps the sprite's corner borders at a fixed size while the
                // middle stretches.
                created.type = Image.Type.Sliced;
                child = border.transform;
            }
            Image bar = child.GetComponent<Image>();
            // A child with this name but no Image is left alone and is not cached.
            if (bar == null)
            {
                return;
            }
            if (map.Count > 1000)
            {
                map.Clear();
            }
            map[key] = bar;
            if (on && bar.sprite != sp)
            {
                bar.sprite = sp;
            }
            if (on && bar.color != c)
            {
                bar.color = c;
            }
            if (bar.enabled != on)
            {
                bar.enabled = on;
            }
        }
        /// <summary>
        /// Draws a 32x32 white rounded square with a signed-distance test: the distance from an
        /// inner box of half-size 10 minus a radius of 6, and alpha = clamp(0.5 - d) for a
        /// one-pixel soft edge. For pixel (16.5, 0.5), dy = 5.5 and d = -0.5, so it is opaque. For
        /// corner pixel (0.5, 0.5), d ≈ 1.78, so it is clear.
        /// </summary>
        private static Sprite FillSprite()
        {
            if (_fill != null)
            {
                return _fill;
            }
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[1024];
            for (int yy = 0; yy < 32; yy++)
            {
                for (int xx = 0; xx < 32; xx++)
                {
                    float x = xx + 0.5f;
                    float y = yy + 0.5f;
                    float dx = Mathf.Max(Mathf.Abs(x - 16f) - 10f, 0f);
                    float dy = Mathf.Max(Mathf.Abs(y - 16f) - 10f, 0f);
                    float d = Mathf.Sqrt(dx * dx + dy * dy) - 6f;
                    px[yy * 32 + xx] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(0.5f - d)));
                }
            }
            t.SetPixels32(px);
            t.Apply();
            // The 10-pixel slice borders match the flat inner box, so only the solid middle
            // stretches.
            _fill = UnityEngine.Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(10, 10, 10, 10));
            return _fill;
        }
        /// <summary>
        /// Draws the edge sprite for the current style. When the style has changed, the old texture
        /// and sprite are destroyed first, because Unity does not free them on its own. The shape
        /// is a 40x40 rounded square with an inner box of half-size 14 and a radius of 6, and edge
        /// is its filled mask.
        /// </summary>
        private static Sprite Sprite()
        {
            SlotEdge style = VeldeVelPlugin.SlotBorderStyle.Value;
            if (_sprite != null && _spriteStyle == style)
            {
                return _sprite;
            }
            if (_sprite != null)
            {
                UnityEngine.Object.Destroy(_sprite.texture);
                UnityEngine.Object.Destroy(_sprite);
            }
            _spriteStyle = style;
            Color dark = new Color(0f, 0f, 0f, 0.6f);
            Color dim = new Color(1f, 0.9f, 0.74f, 0.26f);
            Color bright = new Color(0.78f, 0.6f, 0.36f, 0.85f);
            Color shadow = new Color(0.25f, 0.16f, 0.08f, 0.7f);
            Texture2D t = new Texture2D(40, 40, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[40 * 40];
            for (int yy = 0; yy < 40; yy++)
            {
                for (int xx = 0; xx < 40; xx++)
                {
                    float x = xx + 0.5f;
                    float y = yy + 0.5f;
                    float dx = Mathf.Max(Mathf.Abs(x - 20f) - 14f, 0f);
                    float dy = Mathf.Max(Mathf.Abs(y - 20f) - 14f, 0f);
                    float d = Mathf.Sqrt(dx * dx + dy * dy) - 6f;
                    float edge = Mathf.Clamp01(0.5f - d);
                    Color col = Color.clear;
                    switch (style)
                    {
                        case SlotEdge.Carved:
                            // The ring keeps only about the outer 2 pixels inside the edge. For
                            // example, d = -0.5 gives ring 1 and d = -3 gives 0. The light value
                            // shades from dim to dark along the diagonal: it rises where y - x is
                            // larger, and texture row 0 is the bottom.
                            float ring = edge * Mathf.Clamp01(d + 1.6f + 0.5f);
                            float light = Mathf.Clamp01(0.5f + 0.5f * ((y - 20f) - (x - 20f)) / 20f * 1.6f);
                            col = Color.Lerp(dim, dark, light);
                            col.a *= ring;
                            break;
                        case SlotEdge.Bronze:
                            // A bright band about 1.8 pixels thick. Inside it, glow marks a band
                            // roughly 1.3 to 2.6 pixels deep, which is drawn in the shadow colour
                            // only where the bright band has faded below half.
                            float band = edge * Mathf.Clamp01(d + 1.3f + 0.5f);
                            float glow = Mathf.Clamp01(-d - 1.3f + 0.5f) * Mathf.Clamp01(d + 2.6f + 0.5f);
                            col = bright;
                            col.a *= band;
                            if (glow > 0f && band < 0.5f)
                            {
                                col = shadow;
                                col.a *= glow;
                            }
                            break;
                        case SlotEdge.Shadow:
                            // out_ is how far the pixel lies inside the edge. The fade runs
                            // linearly to zero at 7 pixels and is squared, so at a depth of 3.5
                            // the alpha is 0.68 × 0.25 = 0.17.
                            float out_ = Mathf.Max(0f, -d);
                            float fade = Mathf.Clamp01(1f - out_ / 7f);
                            col = new Color(0f, 0f, 0f, 0.68f * fade * fade * edge);
                            break;
                        case SlotEdge.Corners:
                            // The ring is drawn only where both offsets from the centre exceed 8,
                            // which is the four corner regions. A small disc of radius about 1.6
                            // near each corner wins wherever it is more opaque than the ring.
                            float inside = (Mathf.Abs(x - 20f) > 8f && Mathf.Abs(y - 20f) > 8f)
                                ? edge * Mathf.Clamp01(d + 2.2f + 0.5f) : 0f;
                            col = bright;
                            col.a *= inside;
                            float kx = x < 20f ? 5.5f : 34.5f;
                            float ky = y < 20f ? 5.5f : 34.5f;
                            float dk = Mathf.Sqrt((x - kx) * (x - kx) + (y - ky) * (y - ky));
                            float knob = Mathf.Clamp01(1.6f - dk);
                            if (knob > col.a)
                            {
                                col = new Color(0.86f, 0.72f, 0.48f, 0.95f * knob);
                            }
                            break;
                    }
                    px[yy * 40 + xx] = new Color32((byte)(255f * col.r), (byte)(255f * col.g), (byte)(255f * col.b), (byte)(255f * Mathf.Clamp01(col.a)));
                }
            }
            t.SetPixels32(px);
            t.Apply();
            // The 13-pixel slice borders keep the rounded corners and the ring at a fixed size.
            _sprite = UnityEngine.Sprite.Create(t, new Rect(0, 0, 40, 40), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(13f, 13f, 13f, 13f));
            return _sprite;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(int) })]
    internal static class ItemCompare
    {
        // A nesting count: while it is above zero, the postfix leaves tooltips untouched.
        internal static int Plain;
        private const string Better = "#7EC95C";
        private const string Worse = "#E0503C";
        private const string Muted = "#9A948A";
        // Group 1 is the leading whitespace, group 2 a label of 1–40 characters without colons,
        // angle brackets or newlines, and group 3 the rest. "  Armor: 24" gives "  ", "Armor" and
        // "24". A line whose label starts with a tag does not match.
        private static readonly Regex Row = new Regex(@"^(\s*)([^:<>\n]{1,40}?):\s*(.+)$");
        private static readonly Regex Tags = new Regex(@"<[^>]*>");
        private static readonly Regex Num = new Regex(@"-?\d+(\.\d+)?");
        // Caches a FieldInfo per field name, null included, so a missing field is looked up once
        // and then always yields null.
        private static readonly Dictionary<string, System.Reflection.FieldInfo> Slots = new Dictionary<string, System.Reflection.FieldInfo>();
        // These fields memoise the last comparison; see the cache check in Postfix.
        private static ItemDrop.ItemData _lastItem;
        private static ItemDrop.ItemData _lastWorn;
        private static string _lastIn;
        private static string _lastOut;
        private static int _lastSig;
        private static float _lastUntil;
        // Makes sure only the first failure is logged.
        private static bool _failed;

        // Column separator and header marker. Compare writes these same two characters as
        // literals.
        internal const char Sep = '\u001F';
        internal const char Head = '\u001E';

        // Runs after the tooltip text is built. It exits early when suppressed, when a setting is
        // off, or when there is no worn counterpart; otherwise it replaces the text with the
        // two-column comparison.
        private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            try
            {
                if (Plain > 0 || !VeldeVelPlugin.ItemCompare.Value ||
                    !VeldeVelPlugin.TooltipColumns.Value ||
                    !VeldeVelPlugin.BackpackTooltipPlate.Value)
                {
                    return;
                }
                // Equipped items are never compared with themselves or with anything else.
                if (__instance == null || __instance.m_equipped || string.IsNullOrEmpty(__result))
                {
                    return;
                }
                ItemDrop.ItemData worn = Worn(Player.m_localPlayer, __instance);
                if (worn == null || worn.m_shared == null || worn == __instance)
                {
                    return;
                }
                // A cheap fingerprint of the worn item's state. For example, quality 2, variant 0
                // and durability 99.6 give (62 + 0) × 31 + 100 = 2022.
                int sig = (worn.m_quality * 31 + worn.m_variant) * 31 + Mathf.RoundToInt(worn.m_durability);
                // Reuses the last output when the item pair, fingerprint and input text all match
                // and less than 0.5 seconds of unscaled time have passed.
                if (_lastItem == __instance && _lastWorn == worn && _lastSig == sig &&
                    Time.unscaledTime < _lastUntil && _lastIn == __result)
                {
                    __result = _lastOut;
                    return;
                }
                string mine = __result;
                // The worn item's tooltip is built at its own quality and world level.
                string theirs = ItemDrop.ItemData.GetTooltip(worn, worn.m_quality, false, worn.m_worldLevel, -1, false);
                __result = Compare(mine, theirs, worn.m_shared.m_name);
                _lastItem = __instance;
                _lastWorn = worn;
                _lastSig = sig;
                _lastIn = mine;
                _lastOut = __result;
                _lastUntil = Time.unscaledTime + 0.5f;
            }
            catch (Exception e)
            {
                if (!_failed)
                {
                    _failed = true;
                    VeldeVelPlugin.Log.LogWarning("Item compare: " + e.Message);
                }
            }
        }
        // Picks the worn item to compare against from the item type's enum name. Each type maps to
        // a Humanoid slot field that is read by reflection.
        private static ItemDrop.ItemData Worn(Player p, ItemDrop.ItemData it)
        {
            if (p == null || it.m_shared == null)
            {
                return null;
            }
            switch (it.m_shared.m_itemType.ToString())
            {
                case "Helmet": return Get(p, "m_helmetItem");
                case "Chest": return Get(p, "m_chestItem");
                case "Legs": return Get(p, "m_legItem");
                case "Shoulder": return Get(p, "m_shoulderItem");
                case "Utility": return Get(p, "m_utilityItem");
                case "Trinket": return Get(p, "m_trinketItem");
                // A shield or bow is compared only with a left-hand item of the same type.
                case "Shield": return Same(Get(p, "m_leftItem"), "Shield");
                case "Bow": return Same(Get(p, "m_leftItem"), "Bow");
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft":
                    // A weapon held in either hand counts.
                    return Same(Get(p, "m_rightItem"), "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft")
                        ?? Same(Get(p, "m_leftItem"), "TwoHandedWeaponLeft");
                default: return null;
            }
        }
        // Returns the item only when its type name is one of kinds, and null otherwise.
        private static ItemDrop.ItemData Same(ItemDrop.ItemData it, params string[] kinds)
        {
            if (it == null || it.m_shared == null)
            {
                return null;
            }
            string kind = it.m_shared.m_itemType.ToString();
            foreach (string k in kinds)
            {
                if (kind == k)
                {
                    return it;
                }
            }
            return null;
        }

        private static ItemDrop.ItemData Get(Player p, string field)
        {
            if (!Slots.TryGetValue(field, out System.Reflection.FieldInfo info))
            {
                info = AccessTools.Field(typeof(Humanoid), field);
                Slots[field] = info;
            }
            return info != null ? info.GetValue(p) as ItemDrop.ItemData : null;
        }

        // Parses the worn item's rows into label → value, keeping their order and prefixes. Each
        // row of the current tooltip becomes "label: my value", then Sep, then their value (or a
        // dash), with numeric differences coloured. Rows only the worn item has are added after
        // the last matched row, and a header goes before the first.
        internal static string Compare(string mine, string theirs, string theirName)
        {
            Dictionary<string, string> sip = new Dictionary<string, string>();
            List<string> order = new List<string>();
            Dictionary<string, string> indent = new Dictionary<string, string>();
            foreach (string l in theirs.Split('\n'))
            {
                Match m = Row.Match(l);
                if (!m.Success)
                {
                    continue;
                }
                string label = m.Groups[2].Value.Trim();
                // When a label appears twice, the first value is kept.
                if (sip.ContainsKey(label))
                {
                    continue;
                }
                sip[label] = m.Groups[3].Value.Trim();
                order.Add(label);
                // Stores the whitespace and raw label so that added rows line up with the worn
                // tooltip's formatting.
                indent[label] = m.Groups[1].Value + m.Groups[2].Value;
            }
            // With no parsable worn rows, the tooltip is returned unchanged.
            if (sip.Count == 0)
            {
                return mine;
            }
            List<string> outp = new List<string>(mine.Split('\n'));
            HashSet<string> have = new HashSet<string>();
            int first = -1;
            int last = -1;
            for (int k = 0; k < outp.Count; k++)
            {
                Match m = Row.Match(outp[k]);
                if (!m.Success)
                {
                    continue;
                }
                string label = m.Groups[2].Value.Trim();
                have.Add(label);
                string value = m.Groups[3].Value.Trim();
                string other = null;
                bool hasOther = sip.TryGetValue(label, out other);
                float cur = 0f;
                float sip2;
                // sip2 is this item's number and cur the worn item's. When the worn item has no
                // such row, cur stays 0. For example, "Armor: 28" against "Armor: 24" gives 28 >
                // 24, so the value is coloured Better.
                bool hasSip = First(value, out sip2) && (!hasOther || First(other, out cur));
                // Differences under 0.005 count as equal, so float noise isn't coloured.
                if (!Skip(label) && hasSip && Mathf.Abs(sip2 - cur) >= 0.005f)
                {
                    bool better = LessIsBetter(label) ? sip2 < cur : sip2 > cur;
                    // Inner tags are stripped so that colour tags in the value can't override the
                    // wrapper.
                    value = "<color=" + (better ? Better : Worse) + ">" + Tags.Replace(value, "") + "</color>";
                }
                outp[k] = m.Groups[1].Value + m.Groups[2].Value + ": " + value + "\u001F" +
                    (hasOther ? "<color=#D9D2C4>" + Tags.Replace(other, "") + "</color>" : "<color=#9A948A>-</color>");
                if (first < 0)
                {
                    first = k;
                }
                last = k;
            }
            // If no line of this tooltip parsed as a row, there is nowhere to place columns, so
            // the text is returned unchanged.
            if (first < 0)
            {
                return mine;
            }
            // Rows only the worn item has follow the last matched row, in the worn tooltip's
            // order.
            int at = last + 1;
            foreach (string label in order)
            {
                if (have.Contains(label))
                {
                    continue;
                }
                string value = sip[label];
                string could = "<color=#9A948A>-</color>";
                float sip3;
                // The dash turns red when the worn item has a positive higher-is-better stat that
                // this item lacks.
                if (!Skip(label) && !LessIsBetter(label) && First(value, out sip3) && sip3 > 0.005f)
                {
                    could = "<color=#E0503C>-</color>";
                }
                outp.Insert(at++, indent[label] + ": " + could + "\u001F<color=#D9D2C4>" + Tags.Replace(value, "") + "</color>");
            }
            // The header is inserted last; inserting it first would push every row down and leave
            // at one line short.
            outp.Insert(first, "\u001E<color=#9A948A>This</color>\u001F<color=#9A948A>" + theirName + "</color>");
            return string.Join("\n", outp.ToArray());
        }

        // Reads the first signed decimal number after stripping tags, in invariant culture.
        // "1.5/2" gives 1.5, and "-" gives false.
        private static bool First(string value, out float v)
        {
            v = 0f;
            Match m = Num.Match(Tags.Replace(value, ""));
            return m.Success && float.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        // Not part of how well the piece is made.
        private static bool Skip(string label)
        {
            // A case-insensitive substring match. Such rows still get both columns but are never
            // coloured.
            string l = label.ToLowerInvariant();
            return l.Contains("durab") || l.Contains("quality") || l.Contains("crafter") ||
                   l.Contains("crafted") || l.Contains("repair") || l.Contains("station") ||
                   l.Contains("value");
        }

        // Labels that mean a lower value is better: weight, draw, or anything ending in "use",
        // such as "Stamina use".
        private static bool LessIsBetter(string label)
        {
            string l = label.ToLowerInvariant();
            return l.Contains("weight") || l.EndsWith("use") || l.Contains("staminause") ||
                   l.Contains("eitruse") || l.Contains("healthuse") || l.Contains("draw");
        }
    }

    // The radial menu gets the plain item text, without the comparison columns.
    [HarmonyPatch(typeof(Valheim.UI.ItemElement), nameof(Valheim.UI.ItemElement.Init), new[] { typeof(ItemDrop.ItemData) })]
    internal static class ItemCompare_RingItem
    {
        // The Finalizer runs even when Init throws, so the count always drops back; the guard
        // keeps it from going below zero.
        private static void Prefix() { ItemCompare.Plain++; }
        private static void Finalizer() { if (ItemCompare.Plain > 0) { ItemCompare.Plain--; } }
    }

    [HarmonyPatch(typeof(Valheim.UI.ThrowElement), nameof(Valheim.UI.ThrowElement.SetDescription), new[] { typeof(ItemDrop.ItemData) })]
    internal static class ItemCompare_RingThrow
    {
        // The same counting as the item element patch, so throw descriptions also skip the
        // comparison.
        private static void Prefix() { ItemCompare.Plain++; }
        private static void Finalizer() { if (ItemCompare.Plain > 0) { ItemCompare.Plain--; } }
    }
}
