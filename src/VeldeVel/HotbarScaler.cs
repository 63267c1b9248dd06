/*
 * Restyles the game's hotbar each time Apply runs. For every HotkeyBar found under the HUD, it
 * reads the private slot list and selection index by reflection, then handles each slot in turn:
 * it tints the equipped and selection marks, dresses the slot (durability bar, background parts,
 * key number), eases the slot's scale toward its selected or unselected size, and lays the slots
 * out left to right by their scaled widths; Place then centres the bar at the bottom and passes
 * its extent to WoodPanel and PowerDock. LateTint is a separate pass that recolours durability
 * bars from the Low and Frac values Apply last stored on each slot's Dress. State carried between
 * calls lives in static dictionaries keyed by instance IDs or element objects, most of them pruned
 * or cleared past a size limit. Rounded sprites are generated once per source, size and radius,
 * and RoundedFrom maps each one back to its source so rounding always starts from the original.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VeldeVel
{
    internal static class HotbarScaler
    {
        /// <summary>
        /// Null when the game type has no such field; Apply then logs one warning and does nothing.
        /// </summary>
        private static readonly FieldInfo ElementsField = AccessTools.Field(typeof(HotkeyBar), "m_elements");
        private static readonly FieldInfo SelectedField = AccessTools.Field(typeof(HotkeyBar), "m_selected");
        /// <summary>
        /// Typed accessor built only when m_selected exists and is an int; when it is null, Apply
        /// falls back to boxed reflection through SelectedField.
        /// </summary>
        private static readonly AccessTools.FieldRef<HotkeyBar, int> SelectedRef = SelectedRefOrNull();

        /// <summary>
        /// The slot's root object plus its equipped and selection mark objects, each reduced to a
        /// GameObject.
        /// </summary>
        private class ElCache { public GameObject Go, Eq, Sel; }
        /// <summary>
        /// Keyed by mark GameObject instance ID; holds the graphics found under that mark, so the
        /// child search and first-time setup run once per mark.
        /// </summary>
        private static readonly Dictionary<int, Graphic[]> Marks = new Dictionary<int, Graphic[]>();
        /// <summary>
        /// Keyed by the element object itself; the whole map is cleared once it passes 64 entries.
        /// </summary>
        private static readonly Dictionary<object, ElCache> ElCaches = new Dictionary<object, ElCache>();
        private static readonly Dictionary<string, Sprite> RoundedCache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Maps every generated rounded sprite back to the sprite it was made from, so a rounded
        /// sprite is recognised and never rounded a second time.
        /// </summary>
        private static readonly Dictionary<Sprite, Sprite> RoundedFrom = new Dictionary<Sprite, Sprite>();
        /// <summary>
        /// Per Image instance ID: the rect width (x), height (y) and radius (z) it was last rounded
        /// for.
        /// </summary>
        private static readonly Dictionary<int, Vector3> RoundedAt = new Dictionary<int, Vector3>();
        /// <summary>
        /// The outline Image for each equipped mark, under the same ID as Marks, and dropped
        /// together with it.
        /// </summary>
        private static readonly Dictionary<int, Image> Strokes = new Dictionary<int, Image>();

        /// <summary>
        /// Any exception while building the accessor yields null, so reflection is used instead.
        /// </summary>
        private static AccessTools.FieldRef<HotkeyBar, int> SelectedRefOrNull()
        {
            try
            {
                return SelectedField != null && SelectedField.FieldType == typeof(int)
                    ? AccessTools.FieldRefAccess<HotkeyBar, int>(SelectedField)
                    : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Looked up from the first element type seen and reused for every later element.
        /// </summary>
        private static FieldInfo _goField, _eqField, _selField;
        private static bool _warned, _fieldsLooked;

        // Tint the slot's equipped and selection marks.
        private static void Recolour(object element)
        {
            // The lookup runs once. If m_equiped is missing, Cached leaves Eq null and Tint
            // returns early, so the equipped mark is never tinted.
            if (!_fieldsLooked)
            {
                _fieldsLooked = true;
                _eqField = AccessTools.Field(element.GetType(), "m_equiped");
                _selField = AccessTools.Field(element.GetType(), "m_selection");
                if (_eqField == null)
                {
                    VeldeVelPlugin.Log.LogWarning(
                        "HotkeyBar element has no m_equiped; the equipped slot keeps its usual color.");
                }
            }
            // Cached reads _eqField and _selField, so the lookup above has to happen before this
            // call.
            ElCache C = Cached(element);
            // Only the equipped mark gets the skin sprite, rounded corners and outline; the
            // selection mark is only recoloured.
            Tint(C.Eq, true);
            Tint(C.Sel, false);
        }

        private static ElCache Cached(object e)
        {
            // An entry is reused only while its Go is non-null. A destroyed GameObject compares
            // equal to null in Unity, so a destroyed slot is rebuilt here, and so is any entry
            // whose Go was never found.
            if (ElCaches.TryGetValue(e, out ElCache C) && C.Go != null) return C;
            // The cache is emptied rather than trimmed; entries are rebuilt on their next use.
            if (ElCaches.Count > 64) ElCaches.Clear();
            if (_goField == null) _goField = AccessTools.Field(e.GetType(), "m_go");
            C = new ElCache
            {
                Go = _goField != null ? _goField.GetValue(e) as GameObject : null
            };
            object eq = _eqField != null ? _eqField.GetValue(e) : null;
            object sel = _selField != null ? _selField.GetValue(e) : null;
            // A mark may be stored as a GameObject or as a component; both are reduced to a
            // GameObject, and any other type gives null.
            C.Eq = eq as GameObject ?? (eq as Component)?.gameObject;
            C.Sel = sel as GameObject ?? (sel as Component)?.gameObject;
            ElCaches[e] = C;
            return C;
        }

        private static void Tint(GameObject go, bool ownSprite)
        {
            // A missing mark field or an unset mark leaves nothing to tint.
            if (go == null) return;
            int id = go.GetInstanceID();
            Graphic[] gs;
            // First sight of this mark: gather its graphics, including inactive children, and do
            // the one-time setup.
            if (!Marks.TryGetValue(id, out gs))
            {
                // At 64 entries, only the entries whose first graphic has been destroyed are
                // removed, together with their outlines.
                if (Marks.Count >= 64)
                {
                    var stale = new List<int>();
                    foreach (var kv in Marks)
                        if (kv.Value == null || kv.Value.Length == 0 || kv.Value[0] == null)
                            stale.Add(kv.Key);
                    foreach (int k in stale) { Marks.Remove(k); Strokes.Remove(k); }
                }
                gs = go.GetComponentsInChildren<Graphic>(true);
                if (ownSprite)
                {
                    // The equipped mark takes the skin's sprite, falling back to a plain rounded one.
                    foreach (Graphic g in gs)
                    {
                        if (g is Image gi) Skin.Bind(gi, "hotbar_equipped", (Func<Sprite>)WoodPanel.PlainRoundedSprite);
                    }
                }
                // Switch off the mark's own mesh effects.
                StripEffects(go);
                // Stored here, so the setup above is not repeated for this mark.
                Marks[id] = gs;
            }
            // The colour is read from config on every call, so a changed setting shows at once.
            Color col = VeldeVelPlugin.SelectedColor.Value;
            for (int i = 0; i < gs.Length; i++)
                if (gs[i] != null && gs[i].color != col) gs[i].color = col;
            // Runs every call; RoundCorners returns early when neither the size nor the radius has
            // changed.
            if (ownSprite)
            {
                foreach (Graphic g in gs)
                {
                    if (g is Image ri) RoundCorners(ri);
                }
                Outline(go, id);
            }
        }

        // Round the image's corners by the configured radius, measured against the image's own
        // rect size. The rounded sprite is cached per source sprite, size and radius.
        internal static void RoundCorners(Image img)
        {
            // With no sprite there is nothing to round.
            if (img == null || img.sprite == null) return;
            float t = VeldeVelPlugin.HotbarCornerRadius.Value;
            Vector2 sz = img.rectTransform.rect.size;
            int id = img.GetInstanceID();

            // Early exit when the image already shows a rounded sprite and both its rect size
            // (within half a unit) and its radius match the last pass. For example, a slot once
            // rounded at 64x64 with radius 8 that now measures 64.3x64 is skipped.
            if (RoundedFrom.ContainsKey(img.sprite)
                && RoundedAt.TryGetValue(id, out Vector3 at)
                && Mathf.Abs(at.x - sz.x) < 0.5f && Mathf.Abs(at.y - sz.y) < 0.5f
                && Mathf.Approximately(at.z, t))
                return;
            // The whole table is dropped past 256 entries; the affected images are simply checked
            // again on their next call.
            if (RoundedAt.Count > 256) RoundedAt.Clear();
            RoundedAt[id] = new Vector3(sz.x, sz.y, t);

            // If the image already shows a rounded sprite, its source is used instead, so a radius
            // change never stacks one rounding on another.
            Sprite src = RoundedFrom.TryGetValue(img.sprite, out Sprite orig) ? orig : img.sprite;
            // A radius of about zero, or a rect under 4 units on either side, puts the original
            // sprite back.
            if (t <= 0.01f || sz.x < 4f || sz.y < 4f)
            {
                if (img.sprite != src) img.sprite = src;
                return;
            }

            // For example, source ID 1234 at 63.6x64.2 with radius 8 gives "1234_64x64_8.0"; sizes
            // round to whole units and the radius to one decimal.
            string key = src.GetInstanceID() + "_" + Mathf.RoundToInt(sz.x) + "x" + Mathf.RoundToInt(sz.y) + "_" + t.ToString("0.0");
            if (!RoundedCache.TryGetValue(key, out Sprite rounded))
            {
                // If anything below throws, the source sprite is cached under this key, so the
                // warning shows once per key and the work is not retried.
                rounded = src;
                try
                {
                    // Only the sprite's own rect within its texture is read, which may be a region
                    // of a larger texture.
                    Rect cr = src.textureRect;
                    int w = Mathf.RoundToInt(cr.width), h = Mathf.RoundToInt(cr.height);
                    Color[] px = src.texture.GetPixels(Mathf.RoundToInt(cr.x), Mathf.RoundToInt(cr.y), w, h);
                    // Units of the image rect per texture pixel, so the radius is measured in rect
                    // units whatever the texture's resolution. For example, a 32-pixel texture on
                    // a 64-unit slot gives sx = 2, so a radius of 8 covers 4 pixels.
                    float sx = sz.x / w, sy = sz.y / h;
                    // One pixel of image, in units of the slot: the width of the soft edge.
                    float aa = Mathf.Max(sx, sy);
                    for (int y = 0; y < h; y++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            // The pixel's centre, in rect units.
                            float ax = (x + 0.5f) * sx, ay = (y + 0.5f) * sy;
                            // How far past the centre of its corner circle (t in from each edge)
                            // the pixel lies on each axis; both values are positive only inside a
                            // corner square.
                            float dx = Mathf.Max(Mathf.Max(t - ax, ax - (sz.x - t)), 0f);
                            float dy = Mathf.Max(Mathf.Max(t - ay, ay - (sz.y - t)), 0f);
                            if (dx <= 0f || dy <= 0f) continue;        // inside, or in the middle of an edge
                            float d = Mathf.Sqrt(dx * dx + dy * dy) - t;   // 0 on the arc, + outside, - inside
                            // The alpha ramp spans one pixel: at d = 0 the pixel keeps half its
                            // alpha, at d = aa/2 it is fully clear, and at d = -aa/2 it is fully
                            // opaque.
                            float a = Mathf.Clamp01(0.5f - d / aa);
                            // Alpha is multiplied, not replaced, so existing transparency in the
                            // sprite is kept.
                            px[y * w + x].a *= a;
                        }
                    }
                    // A new texture without mipmaps is made for each rounded sprite; Clamp stops
                    // edge pixels from sampling the opposite side.
                    var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = src.texture.filterMode;
                    tex.SetPixels(px);
                    tex.Apply();
                    // The new sprite keeps the source's pixels per unit, with its pivot at the
                    // centre and a plain full-rect mesh.
                    rounded = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit, 0u, SpriteMeshType.FullRect);
                    // Registered so later calls see it as rounded and find its source.
                    RoundedFrom[rounded] = src;
                }
                catch (Exception e) { Quiet.Warn("Hotbar corners: " + e.Message); }
                RoundedCache[key] = rounded;
            }
            // The generated sprite has no 9-slice border, so it is drawn Simple and stretched over
            // the rect it was sized for.
            if (img.sprite != rounded) { img.sprite = rounded; img.type = Image.Type.Simple; }
        }

        // Switch off a slot's own mesh effect components.
        internal static void StripEffects(GameObject go)
        {
            // Includes inactive children. Effects are only disabled, never removed, and only the
            // ones that are currently enabled are touched.
            foreach (UIBehaviour b in go.GetComponentsInChildren<UIBehaviour>(true))
            {
                if (b is BaseMeshEffect e && e.enabled) e.enabled = false;
            }
        }

        // Index (from 1) of the hotbar slot under the pointer, or 0 if none is.
        internal static int SlotAt(Vector2 screen)
        {
            // Bars are checked in the order Bars() returns them, and the first hovered slot wins;
            // the index is counted within that slot's own bar.
            foreach (HotkeyBar bar in Bars())
            {
                if (bar == null || !bar.isActiveAndEnabled) continue;
                if (!(ElementsField?.GetValue(bar) is IList elements)) continue;
                for (int i = 0; i < elements.Count; i++)
                {
                    object el = elements[i];
                    if (el == null) continue;
                    // m_go may not have been looked up yet if Apply has not run.
                    if (_goField == null) _goField = AccessTools.Field(el.GetType(), "m_go");
                    GameObject go = _goField?.GetValue(el) as GameObject;
                    if (go == null || !go.activeInHierarchy) continue;
                    if (!(go.transform is RectTransform rt)) continue;
                    // Returning i + 1 keeps 0 free to mean "no slot".
                    if (HoverTips.Over(rt, screen, out _)) return i + 1;
                }
            }
            return 0;
        }

        // The accent stroke over the equipped slot: the skin's stroke sprite stretched over the
        // slot, rounded like it, and drawn last so it sits on top.
        internal static void Outline(GameObject eq, int id, bool show = true)
        {
            // Created once per mark ID and made again if it has been destroyed. It is a child that
            // stretches over the whole mark, and raycastTarget is off so it does not catch pointer
            // events.
            if (!Strokes.TryGetValue(id, out Image o) || o == null)
            {
                var go = new GameObject("RH_EquippedOutline", typeof(RectTransform));
                go.transform.SetParent(eq.transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                o = go.AddComponent<Image>();
                o.raycastTarget = false;

                Strokes[id] = o;
            }
            // May be null when the skin has no stroke sprite; the outline is then hidden below.
            Sprite want = Skin.Load("hotbar_equipped_stroke", default(Vector4));
            // RoundCorners swaps in a rounded copy, so the outline's unrounded source is what gets
            // compared. Without this, every call would put back the plain sprite and round it
            // again.
            Sprite basis = o.sprite != null && RoundedFrom.TryGetValue(o.sprite, out Sprite b) ? b : o.sprite;
            if (basis != want) o.sprite = want;
            RoundCorners(o);
            Color sc = VeldeVelPlugin.SelectedStrokeColor.Value;
            // Shown only when requested, when a stroke sprite exists, and when the stroke colour
            // is not fully transparent.
            Tx.Enabled(o, show && want != null && sc.a > 0.001f);
            if (o.color != sc) o.color = sc;
            Tx.Last(o.transform);
        }

        // The item's grid column, or -1 when it has none.
        private static FieldInfo _gridField, _gridX;
        /// <summary>
        /// m_gridPos is read by reflection and its x by reflection on the boxed value; the result
        /// is -1 when either field or the value is missing.
        /// </summary>
        private static int GridX(ItemDrop.ItemData it)
        {
            if (_gridField == null) _gridField = AccessTools.Field(typeof(ItemDrop.ItemData), "m_gridPos");
            object g = _gridField?.GetValue(it);
            if (g == null) return -1;
            if (_gridX == null) _gridX = AccessTools.Field(g.GetType(), "x");
            return _gridX != null && _gridX.GetValue(g) is int x ? x : -1;
        }

        // Which slots hold a gear item that is nearly worn out, per bar. Marked once every quarter
        // second rather than every frame. Sized a little past the game's own row.
        private static readonly Dictionary<int, bool[]> LowFlags = new Dictionary<int, bool[]>();
        /// <summary>
        /// Per bar ID: the durability fraction for each column, or -1 where there is no item that
        /// uses durability.
        /// </summary>
        private static readonly Dictionary<int, float[]> Fracs = new Dictionary<int, float[]>();
        private static readonly Dictionary<int, float> NextLowScan = new Dictionary<int, float>();
        /// <summary>
        /// The bar's item list; each item's slot is its grid column, read through GridX.
        /// </summary>
        private static readonly FieldInfo ItemsField = AccessTools.Field(typeof(HotkeyBar), "m_items");

        private static bool LowSlot(HotkeyBar bar, int i)
        {
            int id = bar.GetInstanceID();
            // Each bar has its own scan timer, so a bar seen for the first time is scanned at once.
            if (!LowFlags.TryGetValue(id, out bool[] low))
            {
                // 16 entries per bar; items in columns 16 and up are ignored.
                low = new bool[16];
                LowFlags[id] = low;
            }
            // A bar with no entry reads 0, so its first call scans at once.
            NextLowScan.TryGetValue(id, out float nextLowScan);
            if (Time.unscaledTime >= nextLowScan)
            {
                // Between scans, the flags from the previous scan are returned unchanged.
                NextLowScan[id] = Time.unscaledTime + 0.25f;
                Array.Clear(low, 0, low.Length);
                if (!Fracs.TryGetValue(id, out float[] fr)) { fr = new float[16]; Fracs[id] = fr; }
                // Every column starts as unknown, so an emptied slot reports -1 after the next
                // scan.
                for (int k = 0; k < fr.Length; k++) fr[k] = -1f;
                // A threshold of 0 or below turns the low flag off, while the fractions are still
                // recorded.
                float thr = VeldeVelPlugin.DurabilityLowRed.Value;
                if (ItemsField != null && ItemsField.GetValue(bar) is IList list)
                    foreach (object o in list)
                        if (o is ItemDrop.ItemData it && it.m_shared != null && it.m_shared.m_useDurability)
                        {
                            int col = GridX(it);
                            if (col >= 0 && col < low.Length)
                            {
                                float fp = it.GetDurabilityPercentage();
                                fr[col] = fp;
                                // For example, with a threshold of 0.2, an item at 0.15 is flagged
                                // low and one at 0.25 is not.
                                low[col] = thr > 0f && fp < thr;
                            }
                        }
            }
            // An index outside the 16 columns is never low.
            return i >= 0 && i < low.Length && low[i];
        }

        // The worn fraction for hotbar slot i on this bar, refreshed with LowSlot's scan.
        private static float SlotFrac(HotkeyBar bar, int i)
        {
            // Reads only what LowSlot last stored, so Apply calls LowSlot first; an unknown bar or
            // an out-of-range index gives -1.
            if (!Fracs.TryGetValue(bar.GetInstanceID(), out float[] fr) || i < 0 || i >= fr.Length) return -1f;
            return fr[i];
        }

        // The colour the durability bar should be for the item's remaining durability (0..1):
        // green, then yellow, orange and finally red as it wears.
        internal static Color DurabilityColor(float frac)
        {
            // Each band is inclusive at its lower bound: 0.745 is green, 0.5 yellow, 0.25 orange
            // and 0.2 red.
            if (frac >= 0.745f) return new Color(0.42f, 0.84f, 0.30f);                     // fresh: green
            if (frac >= 0.495f) return new Color(0.96f, 0.85f, 0.25f);                     // worn: yellow
            if (frac >= 0.245f) return new Color(1.00f, 0.55f, 0.15f);                     // worn hard: orange
            return new Color(0.88f, 0.22f, 0.18f);                                         // nearly spent: red
        }

        // Hand the bar's colour to the inventory layout so it keeps it.
        private static void BackpackExtras_Bar(Transform du, Color c)
        {
            // Used only while the bar is painted; otherwise LateTint calls
            // InventoryLayout.BarRestore.
            if (du != null) InventoryLayout.BarKeeps(du.gameObject, c);
        }

        // Colour every dressed slot's durability bar, after the game has set its own colour, and
        // restyle the slot's quality stars.
        public static void LateTint()
        {
            // This colour paints low slots, and it also marks bars this pass painted earlier, so
            // they can be given back their own colour.
            Color lowColor = VeldeVelPlugin.FoodRingLowColor.Value;
            foreach (Dress d in Dresses.Values)
            {
                if (d == null || d.Durability == null) continue;
                // The fill pieces are gathered once: graphics below the bar root, or the root's
                // own graphic when there are none. The colour each piece had at that moment is
                // recorded.
                if (d.DurFill == null)
                {
                    var fill = new List<Graphic>();
                    foreach (Graphic g in d.Durability.GetComponentsInChildren<Graphic>(true))
                        if (g.transform != d.Durability) fill.Add(g);
                    if (fill.Count == 0)
                    {
                        Graphic own = d.Durability.GetComponent<Graphic>();
                        if (own != null) fill.Add(own);
                    }
                    d.DurFill = fill.ToArray();
                    d.DurOrig = new Color[d.DurFill.Length];
                    for (int i = 0; i < d.DurFill.Length; i++) d.DurOrig[i] = d.DurFill[i].color;
                }
                // Graded colouring needs the setting on and a known fraction; Frac is -1 for home,
                // empty and non-durable slots.
                bool graded = VeldeVelPlugin.DurabilityColors.Value && d.Frac >= 0f;
                Color want = graded ? DurabilityColor(d.Frac) : lowColor;
                for (int i = 0; i < d.DurFill.Length; i++)
                {
                    Graphic g = d.DurFill[i];
                    if (g == null) continue;
                    // Painted slots are forced to the wanted colour. Otherwise a piece still
                    // showing lowColor is put back to its recorded colour, and any other colour is
                    // taken as the game's and recorded, so a repaired item returns to the game's
                    // current colour.
                    if (graded || d.Low)
                    {
                        if (g.color != want) g.color = want;
                    }
                    else if (g.color == lowColor) g.color = d.DurOrig[i];
                    else d.DurOrig[i] = g.color;
                }
                if (graded || d.Low) BackpackExtras_Bar(d.Durability, want);
                else if (d.Durability != null) InventoryLayout.BarRestore(d.Durability.gameObject);
                if (d.Rt != null)
                {
                    // The star lookup runs once per slot, even when nothing is found.
                    if (!d.QualityLooked)
                    {
                        d.QualityLooked = true;
                        d.Quality = QualityStars.Find(d.Rt);
                    }
                    if (d.Quality != null) QualityStars.Apply(d.Quality, VeldeVelPlugin.QualityStars.Value);
                }
            }
        }

        /// <summary>
        /// Per-slot state, built once by GetDress and kept in Dresses under the slot GameObject's
        /// instance ID.
        /// </summary>
        private class Dress
        {
            public RectTransform Rt, Durability;
            public Vector2 DurSize;
            /// <summary>
            /// Set while the durability bar is moved to the bottom; the Dur* values below hold its
            /// earlier layout so it can be restored.
            /// </summary>
            public bool DurDone;
            public Vector2 DurMin, DurMax, DurPivot, DurDelta, DurPos;
            public Vector3 DurScale;
            public float IconW;                  // this slot's icon width, read from its rect when the slot is dressed
            public bool Low;                     // a gear item in this slot is nearly worn out
            /// <summary>
            /// Home is the anchored position when the slot was first dressed; Pos is where the
            /// left-to-right layout puts it.
            /// </summary>
            public Vector2 Home, Pos;
            public bool HasHome;
            public Graphic[] DurFill;            // the durability bar's fill pieces
            public Color[] DurOrig;              // the colour each fill had before being recoloured
            public Graphic Quality;              // the slot's quality star row
            public bool QualityLooked;
            public Graphic[] Backgrounds;        // the template parts that are not icon, counts or marks
            public Graphic Binding;              // the game's own key number text
            public PropertyInfo BindingText;
            public float Frac = -1f;             // the slot's worn fraction this frame (-1 when unknown), for the durability warning
            public DigitText Number;
            public GameObject Equiped;
            public Transform Sel;
        }
        /// <summary>
        /// At 32 entries, the entries whose slot rect has been destroyed are removed.
        /// </summary>
        private static readonly Dictionary<int, Dress> Dresses = new Dictionary<int, Dress>();
        /// <summary>
        /// Children with these names, and anything below them, are not background; IsKnown also
        /// skips "Inset" and "VikingNumber".
        /// </summary>
        private static readonly string[] Known = { "icon", "durability", "amount", "equiped", "queued", "selected", "binding" };

        private static Dress GetDress(object e, GameObject go)
        {
            int id = go.GetInstanceID();
            // Once built, a Dress is reused, so Home stays wherever the slot sat when it was first
            // seen.
            if (Dresses.TryGetValue(id, out Dress d) && d != null) return d;
            if (Dresses.Count >= 32)
            {
                var stale = new List<int>();
                foreach (var kv in Dresses)
                    if (kv.Value == null || kv.Value.Rt == null)
                        stale.Add(kv.Key);
                foreach (int k in stale) Dresses.Remove(k);
            }
            d = new Dress { Rt = go.transform as RectTransform };
            if (d.Rt != null)
            {
                d.Home = d.Pos = d.Rt.anchoredPosition;
                d.HasHome = true;
            }
            d.Durability = go.transform.Find("durability") as RectTransform;
            var icon = go.transform.Find("icon") as RectTransform;
            // The icon's width times its x scale, or the slot's own width when there is no icon or
            // the icon is 1 unit wide or less. For example, a 48-wide icon at scale 1.2 gives
            // 57.6.
            d.IconW = icon != null && icon.rect.width > 1f
                ? icon.rect.width * icon.localScale.x
                : (d.Rt != null ? d.Rt.rect.width : 0f);
            if (d.Durability != null) d.DurSize = d.Durability.rect.size;
            // _eqField is set by Recolour, which Apply calls before this.
            object eq = _eqField?.GetValue(e);
            d.Equiped = eq as GameObject ?? (eq as Component)?.gameObject;
            Transform binding = go.transform.Find("binding");
            if (binding != null)
            {
                d.Binding = binding.GetComponent<Graphic>();
                // The text property is found by reflection on whatever graphic type the number
                // uses.
                if (d.Binding != null) d.BindingText = AccessTools.Property(d.Binding.GetType(), "text");
            }

            // Only parts the slot template carries count as background; anything else was added
            // by another mod and is left alone.
            var parts = new List<Graphic>();
            var found = new StringBuilder();
            var foreign = new StringBuilder();
            HotkeyBar bar = go.GetComponentInParent<HotkeyBar>();
            // With no template, every graphic that is not known counts as background.
            Transform template = bar != null && bar.m_elementPrefab != null ? bar.m_elementPrefab.transform : null;
            foreach (Graphic g in go.GetComponentsInChildren<Graphic>(true))
            {
                if (g == null || IsKnown(g.transform, go.transform)) continue;
                // The root's own graphic always counts as background; any other graphic whose path
                // under the slot is missing from the template is reported as foreign.
                if (template != null && g.transform != go.transform
                    && template.Find(PathUnder(g.transform, go.transform)) == null)
                {
                    if (foreign.Length > 0) foreign.Append(", ");
                    foreign.Append(g.name);
                }
                else
                {
                    parts.Add(g);
                    if (found.Length > 0) found.Append(", ");
                    found.Append(g.transform == go.transform ? "(root)" : g.name).Append(':').Append(g.GetType().Name);
                }
            }
            d.Backgrounds = parts.ToArray();
            // Logged for the first slot dressed only.
            if (!_dressLogged)
            {
                _dressLogged = true;
                if (foreign.Length > 0)
                    VeldeVelPlugin.Log.LogInfo(string.Format(
                        "VeldeVel hotbar slot: parts added by other mods, left alone [{0}]", foreign));
                VeldeVelPlugin.Log.LogInfo(string.Format(
                    "VeldeVel hotbar slot: background parts [{0}]; number text {1}; pivot {2} size {3}",
                    found,
                    d.Binding != null ? d.Binding.GetType().Name : "not found",
                    d.Rt != null ? d.Rt.pivot.ToString() : "?",
                    d.Rt != null ? d.Rt.rect.size.ToString() : "?"));
            }
            Dresses[id] = d;
            return d;
        }

        // A transform's path below root, for looking it up in the slot template.
        private static string PathUnder(Transform t, Transform root)
        {
            // For example, a graphic at slot/frame/glow gives "frame/glow", the form
            // Transform.Find expects. It is only called for transforms below root.
            string p = t.name;
            for (Transform c = t.parent; c != null && c != root; c = c.parent) p = c.name + "/" + p;
            return p;
        }

        private static bool _dressLogged;
        private static bool IsKnown(Transform t, Transform root)
        {
            // Walks from t up to root, without checking root itself, so a graphic anywhere below a
            // known child also counts as known.
            for (Transform c = t; c != null && c != root; c = c.parent)
            {
                string n = c.name;
                if (n == "Inset" || n == "VikingNumber") return true;
                for (int k = 0; k < Known.Length; k++) if (n == Known[k]) return true;
            }
            return false;
        }

        // What one dressed slot draws: the durability bar, the hidden background parts and the
        // key number.
        private static void ApplyDress(Dress d, bool home)
        {
            // The bar moves to the bottom only when the setting is on and the slot is not parked
            // at home.
            if (d.Durability != null && d.Rt != null
                && VeldeVelPlugin.DurabilityAtBottom.Value && !home)
            {
                RectTransform du = d.Durability;
                if (!d.DurDone)            // styling is once per slot; changing a pivot rewrites the rect
                {
                    d.DurDone = true;
                    d.DurMin = du.anchorMin;
                    d.DurMax = du.anchorMax;
                    d.DurPivot = du.pivot;
                    d.DurDelta = du.sizeDelta;
                    d.DurPos = du.anchoredPosition;
                    d.DurScale = du.localScale;
                    // The anchors collapse to a point at bottom centre, and sizeDelta is set to
                    // the size measured when the slot was dressed, so the bar keeps its size.
                    du.anchorMin = du.anchorMax = new Vector2(0.5f, 0f);
                    du.pivot = new Vector2(0.5f, 0f);
                    du.sizeDelta = d.DurSize;
                }
                Tx.Anchored(du, Vector2.zero);
                float iw = d.IconW > 1f ? d.IconW : d.Rt.rect.width;     // icon width, at the row's current size
                // The length scale makes the bar span that share of the icon width. For example, a
                // length of 0.8, an icon 57.6 wide and a bar 48 wide give 0.96; Max(1) guards
                // against a zero-width bar.
                float len = VeldeVelPlugin.DurabilityLength.Value * iw / Mathf.Max(1f, d.DurSize.x);
                Tx.Scale(du, new Vector3(len, VeldeVelPlugin.DurabilityHeight.Value, 1f));
            }
            else if (d.DurDone && d.Durability != null)
            {
                RectTransform du = d.Durability;
                d.DurDone = false;
                Tx.Anchors(du, d.DurMin, d.DurMax, d.DurPivot);
                du.sizeDelta = d.DurDelta;
                Tx.Anchored(du, d.DurPos);
                Tx.Scale(du, d.DurScale);
            }

            // Hide the slot's background parts.
            bool hideBg = VeldeVelPlugin.HideSlotBackground.Value && !home;
            for (int i = 0; i < d.Backgrounds.Length; i++)
                if (d.Backgrounds[i] != null) Tx.Enabled(d.Backgrounds[i], !hideBg);

            // With the large number on, the game's own number text is hidden and its text is
            // drawn by a number of our own instead.
            bool large = VeldeVelPlugin.HotbarNumberFont.Value && !home && d.Binding != null;
            // The game's number is hidden only while our own number replaces it.
            if (d.Binding != null) Tx.Enabled(d.Binding, !large);

            if (!large)
            {
                if (d.Number != null) Tx.Enabled(d.Number, false);
                return;
            }
            if (d.Number == null)
            {
                // Created once under the slot and anchored at its top-left, so the X and Y
                // settings measure from that corner; Y is negated below so a larger value moves
                // the number down.
                d.Number = DigitText.Create("VikingNumber", d.Rt);
                var nr = d.Number.rectTransform;
                nr.anchorMax = nr.anchorMin = new Vector2(0f, 1f);   // top-left
                nr.pivot = new Vector2(0.5f, 0.5f);
            }
            // The text is copied from the game's number on every call; it is empty while that
            // object is inactive, which also hides ours.
            string txt = d.Binding.gameObject.activeInHierarchy
                ? ((d.BindingText?.GetValue(d.Binding, null) as string) ?? "").Trim()
                : "";
            Tx.Enabled(d.Number, txt.Length > 0);
            if (txt.Length == 0) return;
            Tx.Last(d.Number.transform);
            Tx.Anchored(d.Number.rectTransform,
                new Vector2(VeldeVelPlugin.HotbarNumberX.Value, -VeldeVelPlugin.HotbarNumberY.Value));
            d.Number.SetText(txt, VeldeVelPlugin.HotbarNumberSize.Value, VeldeVelPlugin.Font.Value);
            d.Number.Shadow = 1.5f;
            // The "selected" child is found on first use; while it is active the number takes the
            // selected colour.
            if (d.Sel == null && d.Rt != null) d.Sel = d.Rt.Find("selected");
            bool selected = d.Sel != null && d.Sel.gameObject.activeInHierarchy;
            Color nc = selected ? VeldeVelPlugin.NumberColor.Value : VeldeVelPlugin.CircleKeyColor.Value;
            if (d.Number.color != nc) d.Number.color = nc;
        }

        /// <summary>
        /// Per bar rect ID: the anchorMin, anchorMax, pivot and anchored position from the first
        /// time the bar was seen.
        /// </summary>
        private static readonly Dictionary<int, (Vector2, Vector2, Vector2, Vector2)> Saved =
            new Dictionary<int, (Vector2, Vector2, Vector2, Vector2)>();

        // Centre the bar at the bottom of the screen, scaled, with the wood panel behind it. The
        // layout the bar had before is kept, so the setting can be turned off live.
        private static void Place(HotkeyBar bar, IList elements)
        {
            var rt = bar.transform as RectTransform;
            if (rt == null) return;
            int id = rt.GetInstanceID();
            // The snapshot is taken before anything here changes the bar, so restoring returns to
            // the game's layout; scale is reset to 1 rather than saved.
            if (!Saved.ContainsKey(id))
                Saved[id] = (rt.anchorMin, rt.anchorMax, rt.pivot, rt.anchoredPosition);
            if (!VeldeVelPlugin.HotbarBottomCenter.Value || Bisect.HotbarHome)
            {
                // Back to the layout the bar was parked at, so the setting can be turned off live.
                var s = Saved[id];
                Tx.Scale(rt, Vector3.one);
                Tx.Anchors(rt, s.Item1, s.Item2, s.Item3);
                Tx.Anchored(rt, s.Item4);
                return;
            }

            // The horizontal extent of the slots in the bar's local units, using each slot's
            // laid-out Pos where known instead of its scale-adjusted anchored position; maxW holds
            // the tallest slot height.
            float minL = float.MaxValue, maxR = float.MinValue, maxW = 0f;
            for (int i = 0; i < elements.Count; i++)
            {
                object el = elements[i];
                // Without m_go, no slot is measured and the early return below is taken.
                if (el == null || _goField == null) continue;
                var go = _goField.GetValue(el) as GameObject;
                if (!(go?.transform is RectTransform rt2)) continue;
                float ax = Dresses.TryGetValue(go.GetInstanceID(), out Dress bd) && bd.HasHome
                    ? bd.Pos.x : rt2.anchoredPosition.x;
                // For example, a slot at x = 100 that is 64 wide with pivot 0.5 spans 68 to 132.
                minL = Mathf.Min(minL, ax - rt2.rect.width * rt2.pivot.x);
                maxR = Mathf.Max(maxR, ax + rt2.rect.width * (1f - rt2.pivot.x));
                maxW = Mathf.Max(maxW, rt2.rect.height);
            }
            if (minL > maxR) return;                                  // no slots to centre

            // Anchored at bottom centre with a top-left pivot, so the anchored position places the
            // bar's top-left corner.
            Tx.Anchors(rt, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 1f));
            float pad = VeldeVelPlugin.HotbarWood.Value ? 8f : 0f;
            float scale = VeldeVelPlugin.HotbarScale.Value;
            Tx.Scale(rt, new Vector3(scale, scale, 1f));
            // The x shift puts the middle of the extent on the screen centre: an extent of 0 to
            // 600 at scale 1.2 gives -360. The y raises the top edge by the margin plus the scaled
            // padding and height: margin 20, pad 8 and height 64 at scale 1 give 92.
            Tx.Anchored(rt, new Vector2(-(minL + maxR) * 0.5f * scale,
                VeldeVelPlugin.BottomMargin.Value + (pad + maxW) * scale));
            // The wood panel receives the unscaled extent and height.
            WoodPanel.Update(bar, elements, _goField, minL, maxR, maxW);
            // Dock the boss power box beside the bar, by the first slot's vertical centre.
            try
            {
                // Uses the first non-null element that has a RectTransform.
                RectTransform eqRt = null;
                for (int i = 0; i < elements.Count && eqRt == null; i++)
                {
                    if (elements[i] == null) continue;
                    var go = _goField.GetValue(elements[i]) as GameObject;
                    if (go != null && go.transform is RectTransform rt3) eqRt = rt3;
                }
                if (eqRt != null)
                {
                    // The slot's vertical centre: for example, pivot y 1 and height 64 give Pos.y
                    // - 32.
                    float eqY = (Dresses.TryGetValue(eqRt.gameObject.GetInstanceID(), out Dress bd) && bd.HasHome
                            ? bd.Pos.y : eqRt.anchoredPosition.y)
                        + (0.5f - eqRt.pivot.y) * eqRt.rect.height;
                    PowerDock.Update(bar, eqRt, minL, eqY, Mathf.Min(eqRt.rect.width, eqRt.rect.height), pad);
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged.
                if (!_dockErr) { _dockErr = true; VeldeVelPlugin.Log.LogWarning("Boss power box: " + e.Message); }
            }
        }

        private static bool _dockErr;

        private static HotkeyBar[] _bars = new HotkeyBar[0];
        private static float _nextScan;
        internal static HotkeyBar[] Bars()
        {
            // The list is rescanned when it is empty or any cached bar has been destroyed, at most
            // once every 2 seconds of unscaled time.
            bool bad = _bars.Length == 0;
            for (int i = 0; !bad && i < _bars.Length; i++) if (_bars[i] == null) bad = true;
            if (bad && Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 2f;
                var hud = Hud.instance;
                _bars = hud != null ? hud.GetComponentsInChildren<HotkeyBar>(true) : new HotkeyBar[0];
                // Falls back to a scene-wide search when the HUD has no bars or does not exist
                // yet.
                if (_bars.Length == 0) _bars = UnityEngine.Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None);
            }
            return _bars;
        }
        /// <summary>
        /// The running layout state Apply carries from one slot to the next within a bar.
        /// </summary>
        private static float _nextCentre, _prevHalf;
        private static int _laidCount;
        private static Func<bool> _gamepad;

        // Whether the last input was the controller (ZInput, the game's own input layer). Cached;
        // if the member is absent the bar just doesn't do gamepad-only scaling.
        private static bool _gamepadLooked;
        private static bool GamepadActive()
        {
            // Resolved once; a delegate is made only for a static, parameterless method that
            // returns bool. Without it, and whenever the call throws, the result is false.
            if (!_gamepadLooked)
            {
                _gamepadLooked = true;
                try
                {
                    MethodInfo m = AccessTools.Method(TypeCache.ByName("ZInput"), "IsGamepadActive");
                    if (m != null && m.IsStatic && m.ReturnType == typeof(bool) && m.GetParameters().Length == 0)
                        _gamepad = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), m);
                }
                catch (Exception e) { Quiet.Warn("ZInput.IsGamepadActive not found: " + e.Message); }
            }
            try { return _gamepad != null && _gamepad(); } catch { return false; }
        }

        public static void Apply()
        {
            float unsel = VeldeVelPlugin.HotbarUnselectedScale.Value;
            foreach (HotkeyBar bar in Bars())
            {
                if (bar == null) continue;
                // Missing fields end the whole pass, not just this bar.
                if (ElementsField == null || SelectedField == null)
                {
                    if (!_warned)
                    {
                        VeldeVelPlugin.Log.LogWarning("HotkeyBar fields m_elements/m_selected not found; hotbar scaling is off.");
                        _warned = true;
                    }
                    return;
                }
                var elements = ElementsField.GetValue(bar) as IList;
                if (elements == null) continue;
                // Falls back to -1 when the value is not an int, which matches no slot.
                int sel = SelectedRef != null ? SelectedRef(bar)
                    : (SelectedField.GetValue(bar) is int si ? si : -1);
                bool gamepad = GamepadActive();
                bool home = Bisect.HotbarHome;               // park every slot at its default scale and place
                // The layout chain restarts for each bar.
                _laidCount = 0;
                for (int k = 0; k < elements.Count; k++)
                {
                    object el = elements[k];
                    if (el == null) continue;
                    // Recolour comes first because it looks up the mark fields that Cached and
                    // GetDress read.
                    Recolour(el);
                    GameObject go = Cached(el).Go;
                    if (go == null) continue;
                    Dress dress = GetDress(el, go);
                    ApplyDress(dress, home);
                    // LowSlot runs before SlotFrac because SlotFrac reads the arrays that LowSlot
                    // refreshes; at home, neither a low flag nor a fraction is shown.
                    dress.Low = !home && LowSlot(bar, k);
                    dress.Frac = home ? -1f : SlotFrac(bar, k);
                    // Selected when the slot's item is equipped, or when the controller has the
                    // slot selected; the gamepad flag is read once per pass, not per slot.
                    bool isSel = (dress.Equiped != null && dress.Equiped.activeSelf)
                                 || (gamepad && k == sel);
                    float want = home ? 1f : (isSel ? VeldeVelPlugin.HotbarSelectedScale.Value : unsel);
                    float cur = go.transform.localScale.x;
                    // Snaps when within 0.002; otherwise it closes a share of the gap equal to
                    // deltaTime times 14, capped at 1. At 60 fps that is about 23% of the
                    // remaining gap per frame.
                    float next = Mathf.Abs(cur - want) < 0.002f
                        ? want
                        : Mathf.Lerp(cur, want, Mathf.Min(1f, Time.deltaTime * 14f));
                    if (cur != next) go.transform.localScale = new Vector3(next, next, 1f);

                    // Lay the slots out left to right by their current sizes, so a grown slot
                    // pushes the ones after it along.
                    if (dress.HasHome && dress.Rt != null)
                    {
                        float gap = VeldeVelPlugin.HotbarGap.Value;
                        Vector2 piv = dress.Rt.pivot, sz = dress.Rt.rect.size;
                        // Home parks every slot where the game put it.
                        if (gap < 0f || home)
                        {
                            // Negative: the spacing is off, every slot stays where the game put it.
                            dress.Pos = dress.Home;
                        }
                        else
                        {
                            // The floor of 0.05 keeps gap / scale finite.
                            float scale = Mathf.Max(0.05f, VeldeVelPlugin.HotbarScale.Value);
                            float halfHome = dress.IconW * next * 0.5f;   // measured at the size on screen
                            // The first laid slot keeps its icon's left edge fixed and grows
                            // rightward. For example, Home.x 0, pivot 0, width 70 and IconW 60
                            // give an icon edge at 5; at scale 1.2 the half width is 36, so the
                            // centre is 41.
                            if (k == 0 || _laidCount == 0)
                                _nextCentre = dress.Home.x + (0.5f - piv.x) * sz.x - dress.IconW * 0.5f + halfHome;
                            else
                                _nextCentre += _prevHalf + gap / scale + halfHome;   // rows are unscaled, so the gap is too
                            _prevHalf = halfHome;
                            _laidCount++;
                            // Converts the centre back to the pivot-based anchored position.
                            dress.Pos = new Vector2(_nextCentre - (0.5f - piv.x) * sz.x, dress.Home.y);
                        }
                    }

                    // Keep the slot's bottom-centre in place as it scales.
                    if (dress.HasHome && dress.Rt != null)
                    {
                        // Offsets the scale around the pivot. For example, a pivot y of 0.5 and a
                        // height of 64 at scale 1.2 give (0 - 0.5) * 64 * (1 - 1.2) = +6.4, which
                        // keeps the bottom edge still.
                        Vector2 svp = dress.Rt.pivot, svS = dress.Rt.rect.size;
                        Tx.Anchored(dress.Rt,
                            dress.Pos + new Vector2((0.5f - svp.x) * svS.x * (1f - next),
                                                    (0f - svp.y) * svS.y * (1f - next)));
                    }
                }
                // Runs after every slot's Pos has been set this pass, since Place measures the
                // bar's extent from those positions.
                Place(bar, elements);
            }
        }
    }
}
