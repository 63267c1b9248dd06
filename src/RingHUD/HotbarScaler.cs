/*
 * On each call, Apply reshapes the game's hot bars. It reads each bar's private element list by
 * reflection and tints the equipped and selection markers. It grows the equipped slot, or the
 * gamepad-selected one, and shrinks the rest, lays the slots side by side from the first slot's
 * home, and then centres the whole bar at the bottom of the screen. Per-slot lookups are cached in
 * Dress records keyed by GameObject instance ID, so child searches run once per slot. LateTint
 * recolours durability bars from the fractions Apply last stored in each Dress, so it shows what
 * the latest Apply saw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RingHUD
{
    internal static class HotbarScaler
    {
        /// <summary>
        /// Reflection handles to private fields of HotkeyBar. A missing field leaves its handle
        /// null, which Apply and LowSlot test before any read.
        /// </summary>
        private static readonly FieldInfo ElementsField = AccessTools.Field(typeof(HotkeyBar), "m_elements");
        private static readonly FieldInfo SelectedField = AccessTools.Field(typeof(HotkeyBar), "m_selected");
        private static readonly FieldInfo ItemsField = AccessTools.Field(typeof(HotkeyBar), "m_items");
        /// <summary>
        /// These are resolved lazily from the runtime type of the first element seen and then
        /// shared by every bar and by SlotAt.
        /// </summary>
        private static FieldInfo _goField, _eqField, _selField;
        private static bool _warned;
        private static bool _fieldsLooked;
        private static bool _dressLogged;
        /// <summary>
        /// Keyed by the marker GameObject's instance ID, each entry holds that marker's child
        /// graphics, found once including inactive ones.
        /// </summary>
        private static readonly Dictionary<int, Graphic[]> Marks = new Dictionary<int, Graphic[]>();
        private static readonly Dictionary<int, Dress> Dresses = new Dictionary<int, Dress>();
        /// <summary>
        /// Child names that belong to the game's slot layout. GetDress treats every other graphic
        /// in a slot as background.
        /// </summary>
        private static readonly string[] Known = { "icon", "durability", "amount", "equiped", "queued", "selected", "binding" };
        /// <summary>
        /// Each bar's original anchors, pivot and position, keyed by its RectTransform instance ID,
        /// so Place can put the bar back.
        /// </summary>
        private static readonly Dictionary<int, (Vector2, Vector2, Vector2, Vector2)> Saved = new Dictionary<int, (Vector2, Vector2, Vector2, Vector2)>();
        private static HotkeyBar[] _bars = new HotkeyBar[0];
        private static float _nextScan;
        /// <summary>
        /// Running layout state for the slot loop in Apply. _nextCentre is the x centre for the
        /// next laid slot, _prevHalf is the half width of the previous one and _laidCount counts
        /// slots laid in the current bar.
        /// </summary>
        private static Vector2 _firstHome;
        private static float _nextCentre;
        private static float _prevHalf;
        private static int _laidCount;

        /// <summary>
        /// Cached lookups and layout state for one slot. Home is the slot's position when first
        /// seen, and Pos is where the layout last placed it.
        /// </summary>
        private class Dress
        {
            public RectTransform Rt;
            public Vector2 Home;
            public Vector2 Pos;
            public bool HasHome;
            public RectTransform Durability;
            public Vector2 DurSize;
            public bool DurDone;
            /// <summary>
            /// The durability bar's own layout, saved the first time it is moved, so ApplyDress can
            /// restore it exactly.
            /// </summary>
            public Vector2 DurMin, DurMax, DurPivot, DurDelta, DurPos;
            public Vector3 DurScale;
            public float IconW;
            public bool Low;
            public Graphic[] DurFill;
            public Color[] DurOrig;
            public Graphic Quality;
            public bool QualityLooked;
            public Graphic[] Backgrounds;
            public Graphic Binding;
            public PropertyInfo BindingText;
            public DigitText Number;
            public GameObject Equiped;
            /// <summary>
            /// -1 means no durability value, which makes LateTint skip the per-quarter colours.
            /// </summary>
            public float Frac = -1f;
        }

        /// <summary>
        /// The equipped and selection fields are resolved once, from the type of the first element
        /// passed in. Only the equipped marker gets the sprite binding, rounded corners and
        /// outline.
        /// </summary>
        private static void Recolour(object element)
        {
            // The flag is set before the lookup, so a missing field warns only once instead of on
            // every call.
            if (!_fieldsLooked)
            {
                _fieldsLooked = true;
                _eqField = AccessTools.Field(element.GetType(), "m_equiped");
                _selField = AccessTools.Field(element.GetType(), "m_selection");
                if (_eqField == null)
                    RingHUDPlugin.Log.LogWarning("HotkeyBar element has no m_equiped; the equipped slot keeps its usual colour.");
            }

            Tint(_eqField, element, true);
            Tint(_selField, element, false);
        }

        /// <summary>
        /// Rounded copies, keyed by source sprite ID, rounded size and radius, so each combination
        /// is built once.
        /// </summary>
        private static readonly Dictionary<string, Sprite> RoundedCache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Maps each generated copy back to its source, so rounding always starts from the original
        /// and an outline can recognise its own sprite.
        /// </summary>
        private static readonly Dictionary<Sprite, Sprite> RoundedFrom = new Dictionary<Sprite, Sprite>();
        /// <summary>
        /// The last size and radius each Image was rounded at, with x and y holding the size and z
        /// the radius.
        /// </summary>
        private static readonly Dictionary<int, Vector3> RoundedAt = new Dictionary<int, Vector3>();
        /// <summary>
        /// One outline Image per equipped marker, keyed like Marks.
        /// </summary>
        private static readonly Dictionary<int, Image> Strokes = new Dictionary<int, Image>();

        private static void Tint(FieldInfo f, object element, bool ownSprite)
        {
            if (f == null) return;
            object v = f.GetValue(element);
            GameObject go = v as GameObject ?? (v as Component)?.gameObject;
            if (go == null) return;

            // Cached, so the children are not searched for on every frame.
            int iid = go.GetInstanceID();
            Graphic[] kids;
            if (!Marks.TryGetValue(iid, out kids))
            {
                // Inactive children are included, so a marker that is hidden now is still tinted
                // once it shows.
                kids = go.GetComponentsInChildren<Graphic>(true);
                if (ownSprite)
                    foreach (Graphic gr in kids)
                        if (gr is Image im) Skin.Bind(im, "hotbar_equipped", WoodPanel.PlainRoundedSprite);
                StripEffects(go);
                Marks[iid] = kids;
            }

            // A colour is written only when it differs, so unchanged graphics are left alone on
            // repeated calls.
            Color want = RingHUDPlugin.SelectedColor.Value;
            for (int i = 0; i < kids.Length; i++)
                if (kids[i] != null && kids[i].color != want)
                    kids[i].color = want;

            // Rounding and outlining run on every call, because RoundCorners returns early once
            // nothing has changed.
            if (ownSprite)
            {
                foreach (Graphic gr in kids)
                    if (gr is Image im) RoundCorners(im);
                Outline(go, iid);
            }
        }

        // Keeps the sprite's own resolution, which makes the corner come out even
        // at any size.
        internal static void RoundCorners(Image img)
        {
            // Skipping also requires the current sprite to be a generated copy. An image whose
            // sprite was set back to an original is therefore processed again, even at the same
            // size.
            if (img == null || img.sprite == null) return;
            float r = RingHUDPlugin.HotbarCornerRadius.Value;
            Vector2 size = img.rectTransform.rect.size;

            // The element is rebuilt by the game from time to time, often to the
            // same size, so nothing is done once the corners are settled.
            if (RoundedFrom.ContainsKey(img.sprite) && RoundedAt.TryGetValue(img.GetInstanceID(), out Vector3 done) &&
                Mathf.Abs(done.x - size.x) < 0.5f && Mathf.Abs(done.y - size.y) < 0.5f && Mathf.Approximately(done.z, r))
                return;
            // The size is recorded before building, so a build that fails is not attempted again
            // for this image at the same size.
            RoundedAt[img.GetInstanceID()] = new Vector3(size.x, size.y, r);

            // Always start from the original sprite, never from a rounded copy.
            Sprite src = RoundedFrom.TryGetValue(img.sprite, out Sprite orig) ? orig : img.sprite;

            // A radius near zero, or a rect under 4 units on either side, shows the original
            // sprite instead.
            if (r <= 0.01f || size.x < 4f || size.y < 4f)
            {
                if (img.sprite != src) img.sprite = src;
                return;
            }

            // Sizes are rounded to whole units for the key. For example, source 1234 at 63.6 by
            // 64.2 with radius 6 gives "1234_64x64_6.0".
            string key = src.GetInstanceID() + "_" + Mathf.RoundToInt(size.x) + "x" + Mathf.RoundToInt(size.y) + "_" + r.ToString("0.0");
            if (!RoundedCache.TryGetValue(key, out Sprite made))
            {
                made = src;
                try
                {
                    Rect tr = src.textureRect;
                    int w = Mathf.RoundToInt(tr.width), h = Mathf.RoundToInt(tr.height);
                    // GetPixels throws on a texture that is not readable. The catch below then
                    // keeps the original sprite.
                    Color[] px = src.texture.GetPixels(Mathf.RoundToInt(tr.x), Mathf.RoundToInt(tr.y), w, h);
                    // These are rect units per texture pixel. Each pixel centre is mapped into
                    // rect space, so the radius is measured in rect units whatever the texture's
                    // resolution.
                    float sx = size.x / w, sy = size.y / h;
                    // One texture pixel's extent in rect units, used as the width of the soft
                    // edge.
                    float aa = Mathf.Max(sx, sy);
                    for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        float px0 = (x + 0.5f) * sx, py0 = (y + 0.5f) * sy;
                        // The distance past the corner circle's centre along x, positive only
                        // within r of the left or right edge. For example, with width 64 and r 8,
                        // a pixel centre at x 2 gives dx 6.
                        float dx = Mathf.Max(Mathf.Max(r - px0, px0 - (size.x - r)), 0f);
                        float dy = Mathf.Max(Mathf.Max(r - py0, py0 - (size.y - r)), 0f);
                        if (dx <= 0f || dy <= 0f) continue;       // inside the straight edges
                        float d = Mathf.Sqrt(dx * dx + dy * dy) - r;
                        // Coverage is 0.5 exactly on the curve and fades over one pixel. For
                        // example, with r 8, dx = dy = 6 and aa 1, d is about 0.485, so the alpha
                        // is scaled by about 0.015.
                        float cov = Mathf.Clamp01(0.5f - d / aa);
                        px[y * w + x].a *= cov;
                    }
                    // A new RGBA32 texture without mipmaps, clamped so edge pixels do not wrap
                    // onto the opposite side.
                    Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    t.wrapMode = TextureWrapMode.Clamp;
                    t.filterMode = src.texture.filterMode;
                    t.SetPixels(px);
                    t.Apply();
                    // The copy keeps the source's pixelsPerUnit and is centred, so its native size
                    // matches the source.
                    made = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
                    RoundedFrom[made] = src;
                }
                catch (Exception e)
                {
                    RingHUDPlugin.Log.LogWarning("Hotbar corners: " + e.Message);
                }
                // A failed build is cached too, as the source itself, so it is not retried for the
                // same key.
                RoundedCache[key] = made;
            }
            if (img.sprite != made)
            {
                img.sprite = made;
                // The copy carries no border, so it is drawn Simple, not Sliced.
                img.type = Image.Type.Simple;
            }
        }

        // Turns off the mesh effects (shadows and outlines) on the slot's graphics.
        internal static void StripEffects(GameObject go)
        {
            foreach (UIBehaviour b in go.GetComponentsInChildren<UIBehaviour>(true))
            {
                if (b is BaseMeshEffect && b.enabled) b.enabled = false;
            }
        }

        /// <summary>Which slot of the hot bar is under a screen point, counted from 1; 0 for none</summary>
        internal static int SlotAt(Vector2 screen)
        {
            // Returns the element index plus one for the first active slot of any active bar whose
            // rect contains the point.
            foreach (HotkeyBar hb in Bars())
            {
                if (hb == null || !hb.isActiveAndEnabled) continue;
                if (!(ElementsField != null && ElementsField.GetValue(hb) is IList els)) continue;
                for (int i = 0; i < els.Count; i++)
                {
                    object el = els[i];
                    if (el == null) continue;
                    // This shares _goField with Apply, so whichever runs first resolves it.
                    if (_goField == null) _goField = AccessTools.Field(el.GetType(), "m_go");
                    if (!(_goField?.GetValue(el) is GameObject go) || go == null || !go.activeInHierarchy) continue;
                    RectTransform rt = go.transform as RectTransform;
                    if (rt != null && HoverTips.Over(rt, screen, out Rect _)) return i + 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// The outline child is created once per marker ID and reused afterwards. It is rebuilt
        /// only if the cached Image has been destroyed.
        /// </summary>
        internal static void Outline(GameObject eq, int id, bool show = true)
        {
            if (!Strokes.TryGetValue(id, out Image ring) || ring == null)
            {
                GameObject o = new GameObject("RH_EquippedOutline", typeof(RectTransform));
                o.transform.SetParent(eq.transform, false);
                RectTransform ort = (RectTransform)o.transform;
                ort.anchorMin = Vector2.zero;
                ort.anchorMax = Vector2.one;
                // Full-stretch anchors with zero offsets make the ring cover the marker exactly.
                ort.offsetMin = ort.offsetMax = Vector2.zero;
                ring = o.AddComponent<Image>();
                // The outline does not take raycasts, so it never blocks clicks on the slot.
                ring.raycastTarget = false;
                Strokes[id] = ring;
            }

            Sprite s = Skin.Load("hotbar_equipped_stroke");
            // After RoundCorners the ring holds a rounded copy, so its source is compared instead.
            // Otherwise the copy would be swapped back and rounded again on every call.
            if ((ring.sprite != null && RoundedFrom.TryGetValue(ring.sprite, out Sprite orig) ? orig : ring.sprite) != s)
                ring.sprite = s;
            RoundCorners(ring);
            Color c = RingHUDPlugin.SelectedStrokeColor.Value;
            // A fully clear colour hides the outline.
            Tx.Enabled(ring, show && s != null && c.a > 0.001f);
            if (ring.color != c) ring.color = c;
            Tx.Last(ring.transform);
        }

        private static FieldInfo _gridField, _gridX;

        // The item's column in the inventory, which is its hotbar slot; -1 if unknown.
        private static int GridX(ItemDrop.ItemData it)
        {
            // Both the m_gridPos field and its x field are found by reflection on their runtime
            // types. Either one missing gives -1.
            if (_gridField == null) _gridField = AccessTools.Field(typeof(ItemDrop.ItemData), "m_gridPos");
            var gp = _gridField?.GetValue(it);
            if (gp == null) return -1;
            if (_gridX == null) _gridX = AccessTools.Field(gp.GetType(), "x");
            return _gridX != null && _gridX.GetValue(gp) is int x ? x : -1;
        }

        /// <summary>
        /// Per-bar arrays of 16 entries, indexed by inventory column, keyed by the bar's instance
        /// ID.
        /// </summary>
        private static readonly Dictionary<int, bool[]> LowFlags = new Dictionary<int, bool[]>();
        private static readonly Dictionary<int, float[]> Fracs = new Dictionary<int, float[]>();
        private static readonly Dictionary<int, float> NextLowScan = new Dictionary<int, float>();

        // Rescanned four times a second: which slots are worn below the warning
        // level, and how worn each slot is.
        private static bool LowSlot(HotkeyBar bar, int i)
        {
            int id = bar.GetInstanceID();
            if (!LowFlags.TryGetValue(id, out bool[] low))
            {
                low = new bool[16];
                LowFlags[id] = low;
            }
            // Throttled on unscaled time, so the scan keeps running while game time is paused.
            if (!NextLowScan.TryGetValue(id, out float due) || Time.unscaledTime >= due)
            {
                NextLowScan[id] = Time.unscaledTime + 0.25f;
                // Both arrays are reset on every scan, so a removed or repaired item does not stay
                // flagged or keep an old fraction.
                Array.Clear(low, 0, low.Length);
                if (!Fracs.TryGetValue(id, out float[] fracs))
                {
                    fracs = new float[16];
                    Fracs[id] = fracs;
                }
                for (int k = 0; k < fracs.Length; k++) fracs[k] = -1f;
                float red = RingHUDPlugin.DurabilityLowRed.Value;
                if (ItemsField != null && ItemsField.GetValue(bar) is IList items)
                {
                    foreach (object o in items)
                    {
                        if (!(o is ItemDrop.ItemData it) || it.m_shared == null || !it.m_shared.m_useDurability) continue;
                        int x = GridX(it);
                        // Columns outside 0 to 15, including the -1 for unknown, are skipped.
                        if (x < 0 || x >= low.Length) continue;
                        float frac = it.GetDurabilityPercentage();
                        fracs[x] = frac;
                        // A warning level of zero or less turns flagging off. For example, with a
                        // level of 0.25, an item at 0.2 is flagged.
                        low[x] = red > 0f && frac < red;
                    }
                }
            }
            // The element index is used as the column, so slot i matches the item in inventory
            // column i.
            return i >= 0 && i < low.Length && low[i];
        }

        /// <summary>
        /// Reads only what the last LowSlot scan stored for this bar, so LowSlot must run first. It
        /// gives -1 when there is no value.
        /// </summary>
        private static float SlotFrac(HotkeyBar bar, int i)
        {
            if (!Fracs.TryGetValue(bar.GetInstanceID(), out float[] fracs) || i < 0 || i >= fracs.Length) return -1f;
            return fracs[i];
        }

        // Green, yellow, orange or red by the quarter of durability left.
        internal static Color DurabilityColor(float frac)
        {
            // The thresholds sit just under each quarter. So 0.75 is green and 0.5 is yellow,
            // while 0.49 is orange.
            if (frac >= 0.745f) return new Color(0.42f, 0.84f, 0.30f, 1f);
            if (frac >= 0.495f) return new Color(0.96f, 0.85f, 0.25f, 1f);
            if (frac >= 0.245f) return new Color(1.00f, 0.55f, 0.15f, 1f);
            return new Color(0.88f, 0.22f, 0.18f, 1f);
        }

        // Applied after the game has finished painting this frame.
        public static void LateTint()
        {
            // The low colour is the configured food-ring low colour, used here for worn slots.
            Color lo = RingHUDPlugin.FoodRingLowColor.Value;
            foreach (Dress d in Dresses.Values)
            {
                if (d == null || d.Durability == null) continue;
                // The fill is every graphic under the durability bar except the bar's own; its own
                // graphic is used only when it has no children. The starting colours are saved
                // alongside.
                if (d.DurFill == null)
                {
                    List<Graphic> fill = new List<Graphic>();
                    foreach (Graphic g in d.Durability.GetComponentsInChildren<Graphic>(true))
                        if (g.transform != d.Durability) fill.Add(g);
                    if (fill.Count == 0 && d.Durability.GetComponent<Graphic>() is Graphic own) fill.Add(own);
                    d.DurFill = fill.ToArray();
                    d.DurOrig = new Color[d.DurFill.Length];
                    for (int i = 0; i < d.DurFill.Length; i++) d.DurOrig[i] = d.DurFill[i].color;
                }
                // Per-quarter colours apply only when they are switched on and the slot has a
                // known fraction.
                bool lined = RingHUDPlugin.DurabilityColors.Value && d.Frac >= 0f;
                Color want = lined ? DurabilityColor(d.Frac) : lo;
                for (int i = 0; i < d.DurFill.Length; i++)
                {
                    Graphic g = d.DurFill[i];
                    if (g == null) continue;
                    if (lined || d.Low) { if (g.color != want) g.color = want; continue; }
                    // When neither colour applies, a graphic still showing the low colour is given
                    // back its saved colour. Otherwise its current colour is saved, so colour
                    // changes made elsewhere are kept.
                    if (g.color == lo) g.color = d.DurOrig[i];
                    else d.DurOrig[i] = g.color;
                }

                if (d.Rt != null)
                {
                    // The star lookup runs once per slot, even when nothing is found.
                    if (!d.QualityLooked) { d.QualityLooked = true; d.Quality = QualityStars.Find(d.Rt); }
                    if (d.Quality != null) QualityStars.Apply(d.Quality, RingHUDPlugin.QualityStars.Value);
                }
            }
        }

        private static bool _gamepadLooked;
        private static Func<bool> _gamepad;

        /// <summary>
        /// Resolved once to a static, parameterless bool method as a delegate. A missing method or
        /// any exception gives false.
        /// </summary>
        private static bool GamepadActive()
        {
            if (!_gamepadLooked)
            {
                _gamepadLooked = true;
                try
                {
                    MethodInfo m = AccessTools.Method(AccessTools.TypeByName("ZInput"), "IsGamepadActive");
                    if (m != null && m.IsStatic && m.ReturnType == typeof(bool) && m.GetParameters().Length == 0)
                        _gamepad = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), m);
                }
                catch (Exception e) { RingHUDPlugin.Log.LogWarning("ZInput.IsGamepadActive not found: " + e.Message); }
            }
            try { return _gamepad != null && _gamepad(); } catch { return false; }
        }

        // Looked up once per slot: its home position, durability bar, number
        // label and the background graphics that are not the game's known parts.
        private static Dress GetDress(object e, GameObject go)
        {
            int id = go.GetInstanceID();
            if (Dresses.TryGetValue(id, out Dress d) && d != null) return d;

            d = new Dress { Rt = go.transform as RectTransform };
            if (d.Rt != null)
            {
                // Home is fixed at first sight. Later layout changes only Pos, so Home keeps the
                // game's own placement.
                d.Home = d.Pos = d.Rt.anchoredPosition;
                d.HasHome = true;
            }
            d.Durability = go.transform.Find("durability") as RectTransform;
            RectTransform icon = go.transform.Find("icon") as RectTransform;
            // Uses the icon's width times its x scale, else the slot's width, else 0. For example,
            // an icon 64 wide at scale 0.8 gives 51.2.
            d.IconW = icon != null && icon.rect.width > 1f
                ? icon.rect.width * icon.localScale.x
                : d.Rt != null ? d.Rt.rect.width : 0f;
            // The unmoved size of the durability bar, later the base for its length scale.
            if (d.Durability != null) d.DurSize = d.Durability.rect.size;

            // This relies on Recolour having already resolved _eqField, which Apply does before
            // calling GetDress.
            object eq = _eqField?.GetValue(e);
            d.Equiped = eq as GameObject ?? (eq as Component)?.gameObject;

            Transform binding = go.transform.Find("binding");
            if (binding != null)
            {
                d.Binding = binding.GetComponent<Graphic>();
                // The text property is looked up on the graphic's runtime type, so any text
                // component with a "text" property can be read.
                if (d.Binding != null) d.BindingText = AccessTools.Property(d.Binding.GetType(), "text");
            }

            List<Graphic> backgrounds = new List<Graphic>();
            StringBuilder names = new StringBuilder();
            // A graphic counts as background when neither it nor any ancestor below the slot is a
            // known part. The slot root's own graphic therefore always counts.
            foreach (Graphic g in go.GetComponentsInChildren<Graphic>(true))
            {
                if (g == null || IsKnown(g.transform, go.transform)) continue;
                backgrounds.Add(g);
                if (names.Length > 0) names.Append(", ");
                names.Append(g.transform == go.transform ? "(root)" : g.name).Append(':').Append(g.GetType().Name);
            }
            d.Backgrounds = backgrounds.ToArray();

            // Logged only for the first slot ever dressed.
            if (!_dressLogged)
            {
                _dressLogged = true;
                RingHUDPlugin.Log.LogInfo(string.Format("VeldeVel hotbar slot: background parts [{0}]; number text {1}; pivot {2} size {3}",
                    names,
                    d.Binding != null ? d.Binding.GetType().Name : "not found",
                    d.Rt != null ? d.Rt.pivot.ToString() : "?",
                    d.Rt != null ? d.Rt.rect.size.ToString() : "?"));
            }

            Dresses[id] = d;
            return d;
        }

        /// <summary>
        /// Walks up from t but stops before root, so the root itself never counts as known.
        /// </summary>
        private static bool IsKnown(Transform t, Transform root)
        {
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
            {
                string name = cur.name;
                // VikingNumber is the label ApplyDress creates, so it is never taken for
                // background.
                if (name == "Inset" || name == "VikingNumber") return true;
                for (int i = 0; i < Known.Length; i++)
                    if (name == Known[i]) return true;
            }
            return false;
        }

        /// <summary>
        /// When home is true, everything goes back to the game's own layout.
        /// </summary>
        private static void ApplyDress(Dress d, bool home)
        {
            if (d.Durability != null && d.Rt != null && RingHUDPlugin.DurabilityAtBottom.Value && !home)
            {
                RectTransform dur = d.Durability;
                // The original layout is saved once before the first change. DurDone then tells
                // the restore branch that there is something to restore.
                if (!d.DurDone)
                {
                    d.DurDone = true;
                    d.DurMin = dur.anchorMin;
                    d.DurMax = dur.anchorMax;
                    d.DurPivot = dur.pivot;
                    d.DurDelta = dur.sizeDelta;
                    d.DurPos = dur.anchoredPosition;
                    d.DurScale = dur.localScale;
                    // The bar is anchored and pivoted at the slot's bottom centre, so a zero
                    // position puts it on the bottom edge.
                    dur.anchorMin = dur.anchorMax = new Vector2(0.5f, 0f);
                    dur.pivot = new Vector2(0.5f, 0f);
                    dur.sizeDelta = d.DurSize;
                }
                Tx.Anchored(dur, Vector2.zero);
                float width = d.IconW > 1f ? d.IconW : d.Rt.rect.width;
                // The scale makes the bar the configured fraction of the icon width. For example,
                // with 0.9, width 51.2 and an original width of 48, the scale is 0.96.
                float length = RingHUDPlugin.DurabilityLength.Value * width / Mathf.Max(1f, d.DurSize.x);
                Tx.Scale(dur, new Vector3(length, RingHUDPlugin.DurabilityHeight.Value, 1f));
            }
            else if (d.DurDone && d.Durability != null)
            {
                RectTransform dur = d.Durability;
                // The bar is restored when the option is turned off or the slot goes home.
                d.DurDone = false;
                Tx.Anchors(dur, d.DurMin, d.DurMax, d.DurPivot);
                dur.sizeDelta = d.DurDelta;
                Tx.Anchored(dur, d.DurPos);
                Tx.Scale(dur, d.DurScale);
            }

            bool hideBackground = RingHUDPlugin.HideSlotBackground.Value && !home;
            for (int i = 0; i < d.Backgrounds.Length; i++)
                if (d.Backgrounds[i] != null) Tx.Enabled(d.Backgrounds[i], !hideBackground);

            // The slot's own digit label replaces the game's binding text only when the option is
            // on, the slot is not home and a binding exists.
            bool ownNumber = RingHUDPlugin.HotbarNumberFont.Value && !home && d.Binding != null;
            if (d.Binding != null) Tx.Enabled(d.Binding, !ownNumber);
            if (!ownNumber)
            {
                if (d.Number != null) Tx.Enabled(d.Number, false);
                return;
            }

            if (d.Number == null)
            {
                // Created once per slot and anchored to the slot's top-left corner.
                d.Number = DigitText.Create("VikingNumber", d.Rt);
                RectTransform nrt = d.Number.rectTransform;
                nrt.anchorMin = nrt.anchorMax = new Vector2(0f, 1f);
                nrt.pivot = new Vector2(0.5f, 0.5f);
            }

            // An inactive binding counts as empty text, which hides the label.
            string text = d.Binding.gameObject.activeInHierarchy
                ? ((d.BindingText?.GetValue(d.Binding, null) as string) ?? "").Trim()
                : "";
            Tx.Enabled(d.Number, text.Length > 0);
            if (text.Length == 0) return;

            Tx.Last(d.Number.transform);
            // Y is negated, so a positive setting moves the label down from the top edge.
            Tx.Anchored(d.Number.rectTransform, new Vector2(RingHUDPlugin.HotbarNumberX.Value, -RingHUDPlugin.HotbarNumberY.Value));
            d.Number.SetText(text, RingHUDPlugin.HotbarNumberSize.Value, RingHUDPlugin.Font.Value);
            d.Number.Shadow = 1.5f;
            Color c = RingHUDPlugin.NumberColor.Value;
            if (d.Number.color != c) d.Number.color = c;
        }

        // Centres the bar at the bottom of the screen, or puts it back where the
        // game had it.
        private static void Place(HotkeyBar bar, IList elements)
        {
            RectTransform rt = bar.transform as RectTransform;
            if (rt == null) return;
            int id = rt.GetInstanceID();
            // Saved only the first time, so a later restore returns to the game's placement rather
            // than to a moved one.
            if (!Saved.ContainsKey(id))
                Saved[id] = (rt.anchorMin, rt.anchorMax, rt.pivot, rt.anchoredPosition);

            if (!RingHUDPlugin.HotbarBottomCenter.Value || Bisect.HotbarHome)
            {
                var saved = Saved[id];
                Tx.Scale(rt, Vector3.one);
                Tx.Anchors(rt, saved.Item1, saved.Item2, saved.Item3);
                Tx.Anchored(rt, saved.Item4);
                return;
            }

            // Extents are measured from the laid-out Pos where a Dress exists, because
            // anchoredPosition also carries the scaling offset. Height is the tallest slot.
            float left = float.MaxValue, right = float.MinValue, height = 0f;
            for (int i = 0; i < elements.Count; i++)
            {
                object el = elements[i];
                if (el == null || _goField == null) continue;
                if (!(_goField.GetValue(el) is GameObject go)) continue;
                if (!(go.transform is RectTransform et)) continue;
                float x = Dresses.TryGetValue(go.GetInstanceID(), out Dress d) && d.HasHome ? d.Pos.x : et.anchoredPosition.x;
                left = Mathf.Min(left, x - et.rect.width * et.pivot.x);
                right = Mathf.Max(right, x + et.rect.width * (1f - et.pivot.x));
                height = Mathf.Max(height, et.rect.height);
            }
            // When no slot is measured, left stays above right and the bar is left as it is.
            if (left > right) return;

            // Anchored at the parent's bottom centre with a top-left pivot, so the position sets
            // the bar's top-left corner.
            Tx.Anchors(rt, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 1f));
            float wood = RingHUDPlugin.HotbarWood.Value ? 8f : 0f;
            float scale = RingHUDPlugin.HotbarScale.Value;
            Tx.Scale(rt, new Vector3(scale, scale, 1f));
            // X is shifted by minus the extents' midpoint times the scale, which centres the
            // slots. For example, left 0, right 400 and scale 1 give -200. Y lifts the top by the
            // margin plus the scaled slot height, plus 8 units when the wood panel is on.
            Tx.Anchored(rt, new Vector2(-(left + right) * 0.5f * scale, RingHUDPlugin.BottomMargin.Value + (wood + height) * scale));
            WoodPanel.Update(bar, elements, _goField, left, right, height);
        }

        /// <summary>
        /// The cached list is rescanned when it is empty or holds a destroyed bar, at most once
        /// every 2 seconds. It falls back to a scene-wide search when the Hud has none.
        /// </summary>
        internal static HotkeyBar[] Bars()
        {
            bool stale = _bars.Length == 0;
            // A destroyed Unity object compares equal to null, which marks the list stale.
            for (int i = 0; i < _bars.Length && !stale; i++)
                if (_bars[i] == null) stale = true;

            if (stale && Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 2f;
                Hud hud = Hud.instance;
                _bars = hud != null ? hud.GetComponentsInChildren<HotkeyBar>(true) : new HotkeyBar[0];
                if (_bars.Length == 0)
                    _bars = UnityEngine.Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None);
            }
            return _bars;
        }

        public static void Apply()
        {
            float unselected = RingHUDPlugin.HotbarUnselectedScale.Value;
            foreach (HotkeyBar bar in Bars())
            {
                if (bar == null) continue;
                // The return is inside the loop, so missing fields stop all bars, not just this
                // one.
                if (ElementsField == null || SelectedField == null)
                {
                    if (!_warned)
                    {
                        RingHUDPlugin.Log.LogWarning("HotkeyBar fields m_elements/m_selected not found; hotbar scaling is off.");
                        _warned = true;
                    }
                    return;
                }
                if (!(ElementsField.GetValue(bar) is IList elements)) continue;

                int selected = SelectedField.GetValue(bar) is int sel ? sel : -1;
                bool gamepad = GamepadActive();
                bool home = Bisect.HotbarHome;
                // Reset for each bar, so each bar's layout starts from its own first slot.
                _laidCount = 0;

                for (int i = 0; i < elements.Count; i++)
                {
                    object el = elements[i];
                    if (el == null) continue;
                    if (_goField == null) _goField = AccessTools.Field(el.GetType(), "m_go");
                    // Recolour runs before GetDress, which reads the equipped field that Recolour
                    // resolves.
                    Recolour(el);
                    if (_goField == null || !(_goField.GetValue(el) is GameObject go)) continue;

                    Dress d = GetDress(el, go);
                    ApplyDress(d, home);
                    // LowSlot runs before SlotFrac, so the fraction comes from a scan that is
                    // current.
                    d.Low = !home && LowSlot(bar, i);
                    d.Frac = home ? -1f : SlotFrac(bar, i);

                    // A slot grows when its equipped marker is active, or when a gamepad is in use
                    // and the slot is selected.
                    bool big = (d.Equiped != null && d.Equiped.activeSelf) || (gamepad && i == selected);
                    float target = home ? 1f : big ? RingHUDPlugin.HotbarSelectedScale.Value : unselected;
                    float now = go.transform.localScale.x;
                    // The scale eases toward the target at a rate of 14 per second and snaps
                    // within 0.002. For example, from 1 toward 1.2 at a delta of 0.016, t is
                    // 0.224, so the next scale is about 1.045.
                    float next = Mathf.Abs(now - target) < 0.002f ? target : Mathf.Lerp(now, target, Mathf.Min(1f, Time.deltaTime * 14f));
                    if (now != next) go.transform.localScale = new Vector3(next, next, 1f);

                    if (d.HasHome && d.Rt != null)
                    {
                        float gap = RingHUDPlugin.HotbarGap.Value;
                        Vector2 pivot = d.Rt.pivot;
                        Vector2 size = d.Rt.rect.size;
                        // A negative gap keeps the game's own slot positions.
                        if (gap < 0f || home)
                        {
                            d.Pos = d.Home;
                        }
                        else
                        {
                            // Slots are laid side by side by their scaled icon width,
                            // the gap measured in screen units.
                            float barScale = Mathf.Max(0.05f, RingHUDPlugin.HotbarScale.Value);
                            // Half the icon's width at the scale applied this frame.
                            float half = d.IconW * next * 0.5f;
                            // The first laid slot is centred so its scaled icon keeps the left
                            // edge that the unscaled icon had at home.
                            if (i == 0 || _laidCount == 0)
                            {
                                _firstHome = d.Home;
                                _nextCentre = d.Home.x + (0.5f - pivot.x) * size.x - d.IconW * 0.5f + half;
                            }
                            else
                            {
                                // The gap is divided by the bar's scale, so it stays the same on
                                // screen. For example, previous half 25, gap 6, scale 1.5 and half
                                // 30 advance the centre by 59.
                                _nextCentre += _prevHalf + gap / barScale + half;
                            }
                            _prevHalf = half;
                            _laidCount++;
                            // Converts the icon centre back into a pivot-based anchored position.
                            d.Pos = new Vector2(_nextCentre - (0.5f - pivot.x) * size.x, d.Home.y);
                        }

                        // Keeps the slot's bottom centre in place while it scales.
                        Tx.Anchored(d.Rt, d.Pos + new Vector2((0.5f - pivot.x) * size.x * (1f - next), -pivot.y * size.y * (1f - next)));
                    }
                }
                // Runs after all slots are laid out, because Place measures their Pos values.
                Place(bar, elements);
            }
        }
    }
}
