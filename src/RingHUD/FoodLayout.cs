/*
 * Places the game HUD's food slots in a row beside the health bar on each Apply call, and
 * decorates each slot with a radial time ring, an optional glow and a digit label. Apply resolves
 * the slot array and the timer-label array from Hud fields named in settings, climbs from each
 * entry to its slot rect, then scales, rounds and positions it from HealthBar.Geometry. For each
 * shown slot it calls UpdateTimerRing and UpdateSlotTimer, and both read the fraction of time left
 * from FoodLeft, which walks the player's food list by reflection. Objects added per slot are kept
 * in dictionaries keyed by the slot's instance ID so they are built only once. SlotRts records the
 * shown slots for Hit's hover text, and SetDisabled hides the added objects and hands the labels
 * back to the game.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    /// <summary>Moves the equipped-food slots beside the health bar and scales them. Each
    /// food's remaining time is drawn as a ring around its slot, and the game's timer
    /// labels can be replaced with our own digits.</summary>
    internal static class FoodLayout
    {
        /// <summary>
        /// Last food-field name read from settings and its resolved FieldInfo; the lookup is
        /// repeated only when the setting changes.
        /// </summary>
        private static string _name;
        private static FieldInfo _field;
        /// <summary>
        /// Root canvas found from the first slot that reaches the lookup, then reused for every
        /// later slot and frame.
        /// </summary>
        private static Canvas _canvas;
        private static Sprite _circle;
        private static Sprite _ringSprite;
        /// <summary>
        /// Reflection handles resolved lazily from the runtime types of the food entries and cached
        /// once found; a failed lookup stays null and is retried on the next call.
        /// </summary>
        private static FieldInfo _foodsField;
        private static FieldInfo _foodTimeField;
        private static FieldInfo _foodItemField;
        private static FieldInfo _sharedField;
        private static FieldInfo _burnField;
        private static Sprite _glowSprite;
        /// <summary>
        /// Instance IDs of slots whose plate has already been bound to the circle sprite.
        /// </summary>
        private static readonly HashSet<int> Rounded = new HashSet<int>();
        /// <summary>
        /// Objects added per slot, keyed by slot instance ID; a stored value can be a destroyed
        /// Unity object, which is why every read also checks for null.
        /// </summary>
        private static readonly Dictionary<int, Image> Rings = new Dictionary<int, Image>();
        private static readonly Dictionary<int, Image> Glows = new Dictionary<int, Image>();
        private static readonly Dictionary<int, DigitText> Timers = new Dictionary<int, DigitText>();
        /// <summary>
        /// Every game timer label seen so far, kept so SetDisabled can re-enable them later.
        /// </summary>
        private static readonly List<Graphic> VanillaTimers = new List<Graphic>();
        private static string _timerName;
        private static FieldInfo _timerField;
        /// <summary>
        /// Re-read on every ApplyTimers call; VanillaText reads labels from it by slot index.
        /// </summary>
        private static Array _timerArray;
        /// <summary>
        /// Text property per Graphic type; a missing property is cached as null, so the lookup is
        /// not repeated.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> TextProps = new Dictionary<Type, PropertyInfo>();

        /// <summary>Give a food-slot plate a circular sprite in place of its own, once per slot.</summary>
        private static void RoundSlot(RectTransform slot)
        {
            // Slots already rounded are skipped, so Skin.Bind runs only once per slot.
            if (Rounded.Contains(slot.GetInstanceID())) return;
            Image img = slot.GetComponent<Image>();
            if (img == null) return;
            Skin.Bind(img, "food_circle", CircleSprite, default(Vector4), Image.Type.Simple);
            img.type = Image.Type.Simple; img.preserveAspect = true;
            Rounded.Add(slot.GetInstanceID());
        }

        /// <summary>Fraction of the food's time left, 0..1; negative when unknown. Read
        /// from the player's food list so it works whether or not time is displayed as
        /// a number.</summary>
        private static float FoodLeft(int i)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return -1f;
            // If Player has no such field, the method keeps returning -1, and the ring and the low
            // colour stay off.
            if (_foodsField == null) _foodsField = AccessTools.Field(typeof(Player), "m_foods");
            System.Collections.IList foods = _foodsField != null ? _foodsField.GetValue(p) as System.Collections.IList : null;
            // An index past the list, such as a slot with no food eaten, counts as unknown.
            if (foods == null || i >= foods.Count || foods[i] == null) return -1f;
            Type ft = foods[i].GetType();
            // Field handles come from the type of whichever entry is read first and are reused for
            // every later index.
            if (_foodTimeField == null) _foodTimeField = AccessTools.Field(ft, "m_time");
            if (_foodItemField == null) _foodItemField = AccessTools.Field(ft, "m_item");
            object item = _foodItemField != null ? _foodItemField.GetValue(foods[i]) : null;
            if (item == null || _foodTimeField == null) return -1f;
            Type it = item.GetType();
            if (_sharedField == null) _sharedField = AccessTools.Field(it, "m_shared");
            object shared = _sharedField != null ? _sharedField.GetValue(item) : null;
            if (shared == null) return -1f;
            if (_burnField == null) _burnField = AccessTools.Field(shared.GetType(), "m_foodBurnTime");
            // Convert.ToSingle accepts whatever numeric type the field holds.
            float t = System.Convert.ToSingle(_foodTimeField.GetValue(foods[i]));
            float burn = _burnField != null ? System.Convert.ToSingle(_burnField.GetValue(shared)) : 0f;
            // Example: t = 600 and burn = 1800 give 0.333. A burn time of zero or less gives -1
            // rather than a division.
            return burn > 0 ? Mathf.Clamp01(t / burn) : -1f;
        }

        /// <summary>A ring around a food slot that runs down as the food's drain time
        /// passes, starting at the top and sweeping clockwise. The FoodTimerRing setting
        /// turns it off.</summary>
        private static void UpdateTimerRing(RectTransform slot, int index, bool hasFood)
        {
            int key = slot.GetInstanceID();
            Image ring;
            // The ring is created on first use and created again if the stored one was destroyed.
            if (!Rings.TryGetValue(key, out ring) || ring == null)
            {
                GameObject go = new GameObject("TimerRing");
                go.AddComponent<RectTransform>();
                go.transform.SetParent(slot, false);
                // As the first sibling it is drawn before the plate and icon, so it sits behind
                // them.
                go.transform.SetAsFirstSibling();
                RectTransform rt = (RectTransform)go.transform;
                // Anchors stretch the ring over the whole slot, and the offsets set below push it
                // outward on every side.
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                ring = go.AddComponent<Image>();
                Skin.Bind(ring, "food_ring", RingSprite, default(Vector4), Image.Type.Filled);
                ring.type = Image.Type.Filled; ring.fillMethod = Image.FillMethod.Radial360;
                ring.fillOrigin = (int)Image.Origin360.Top; ring.fillClockwise = true;
                ring.raycastTarget = false; ring.preserveAspect = true;
                Tx.Isolate(ring);
                Rings[key] = ring;
            }
            // The ring reaches a little beyond the slot's edges, growing with the ring size setting,
            // so it sits around the plate rather than over it.
            float apart = 0.0304f * Mathf.Clamp(RingHUDPlugin.FoodRingSize.Value, 0.3f, 4f);
            // Example: at ring size 1 and a 100-unit slot, apart = 0.0304 and the divisor is
            // max(0.2, 0.9766 - 0.0608) = 0.9158, so band = (3.04 - 0.5) / 0.9158 ≈ 2.77 units of
            // overhang on each side.
            float band = (slot.rect.width * apart - 0.5f) / Mathf.Max(0.2f, 1.0f / 1.024f - 2f * apart);
            RectTransform ringT = ring.rectTransform;
            Vector2 rs = new Vector2(band, band);
            // The offsets are written only when they differ noticeably, so an unchanged size does
            // not touch the rect every frame.
            if ((ringT.offsetMax - rs).sqrMagnitude > 0.0001f) { ringT.offsetMin = -rs; ringT.offsetMax = rs; }
            Image glow;
            if (!Glows.TryGetValue(key, out glow)) glow = null;
            // The glow is created only while its alpha setting is above zero; once it exists it is
            // kept and only switched off when the setting drops.
            if (glow == null && RingHUDPlugin.FoodRingGlow.Value > 0f)
            {
                GameObject go = new GameObject("TimerGlow");
                go.AddComponent<RectTransform>();
                go.transform.SetParent(slot, false);
                go.transform.SetAsFirstSibling();
                RectTransform rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                // The glow overhangs the slot by a fixed 12 units, which does not follow the ring
                // size setting.
                rt.offsetMin = new Vector2(-12f, -12f); rt.offsetMax = new Vector2(12f, 12f);
                Image im = go.AddComponent<Image>();
                im.sprite = GlowSprite();
                im.raycastTarget = false; im.preserveAspect = true;
                im.type = Image.Type.Filled; im.fillMethod = Image.FillMethod.Radial360;
                im.fillOrigin = (int)Image.Origin360.Top; im.fillClockwise = true;
                glow = Glows[key] = im;
            }
            // left is -1 when the ring setting is off, the slot's icon is inactive, or FoodLeft
            // cannot tell.
            float left = RingHUDPlugin.FoodTimerRing.Value && hasFood ? FoodLeft(index) : -1f;
            bool show = left >= 0f;
            Tx.Enabled(ring, show);
            if (glow != null) Tx.Enabled(glow, show && RingHUDPlugin.FoodRingGlow.Value > 0f);
            if (!show) return;
            // Small changes under 0.001 are not written back, so the fill is not rewritten every
            // frame.
            if (Mathf.Abs(ring.fillAmount - left) > 0.001f) ring.fillAmount = left;
            if (glow != null && Mathf.Abs(glow.fillAmount - left) > 0.001f) glow.fillAmount = left;
            // Colour bands: below 0.25 the low colour, which flashes; from 0.25 up to 0.5 the
            // normal colour; 0.5 and above the high colour. Example: 0.4 uses FoodRingColor.
            bool low = left < 0.25f;
            // The sine is negative for half of each cycle of 2π / 5.5 ≈ 1.14 s, so a low ring dims
            // for about 0.57 s at a time.
            bool flash = low && Mathf.Sin(Time.time * 5.5f) < 0f;
            Color mid = low ? RingHUDPlugin.FoodRingLowColor.Value
                      : left < 0.5f ? RingHUDPlugin.FoodRingColor.Value
                      : RingHUDPlugin.FoodRingHighColor.Value;
            // The flash dims RGB to 60% and keeps alpha.
            Color col = flash ? new Color(mid.r * 0.6f, mid.g * 0.6f, mid.b * 0.6f, mid.a) : mid;
            if (ring.color != col) ring.color = col;
            if (glow != null)
            {
                // The glow takes the ring's hue, but its alpha always comes from the glow setting.
                Color gc = new Color(col.r, col.g, col.b, RingHUDPlugin.FoodRingGlow.Value);
                if (glow.color != gc) glow.color = gc;
            }
        }

        /// <summary>A soft white halo with a Gaussian falloff around a fixed radius, tinted
        /// with the ring's colour, so the ring stands off a busy background.</summary>
        private static Sprite GlowSprite()
        {
            // Built on first call and cached, so every slot's glow shares one texture.
            if (_glowSprite != null) return _glowSprite;
            const int n = 128;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[n * n];
            const float cx = (n - 1) * 0.5f;
            // sigma = 128 × 0.045 = 5.76 px, and alpha peaks at distance core from the centre.
            const float core = 45.415802f, sigma = n * 0.045f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dist = Mathf.Sqrt((x - cx) * (x - cx) + (y - cx) * (y - cx));
                    // At 5.76 px from the peak radius, alpha is e^-0.5 ≈ 0.61.
                    float a = Mathf.Exp(-(dist - core) * (dist - core) / (2f * sigma * sigma));
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            tex.SetPixels32(px); tex.Apply();
            _glowSprite = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), 100f);
            return _glowSprite;
        }

        /// <summary>Ring drawn for the timer: an anti-aliased band just inside the texture edge,
        /// its width set by the ring size setting. Built once, shared by every slot.</summary>
        private static Sprite RingSprite()
        {
            // Cached after the first build, so later changes to FoodRingSize do not change the
            // band thickness drawn by this sprite.
            if (_ringSprite != null) return _ringSprite;
            const int n = 128;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[n * n];
            float c = (n - 1) * 0.5f;
            // Here width is the band's inner radius. At ring size 1, outer = 62.5 and width = 62.5
            // - 3.8912 ≈ 58.61, so the band is about 3.9 px thick.
            float outer = n * 0.5f - 1.5f;
            float width = outer - 3.8912f * Mathf.Clamp(RingHUDPlugin.FoodRingSize.Value, 0.3f, 4f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    // Each clamped ramp gives a one-pixel soft edge. Alpha is 1 from width + 0.5
                    // out to outer - 0.5 and falls to 0 outside.
                    float a = Mathf.Clamp01(outer + 0.5f - d) * Mathf.Clamp01(d - width + 0.5f);
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            tex.SetPixels32(px);
            tex.Apply();
            _ringSprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            return _ringSprite;
        }

        /// <summary>Resident circle/ring sprites for other widgets.</summary>
        internal static Sprite SharedCircle() { return CircleSprite(); }
        internal static Sprite SharedRing() { return RingSprite(); }
        private static Sprite CircleSprite()
        {
            if (_circle != null) return _circle;
            const int n = 128;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[n * n];
            float r = n * 0.5f - 1.5f;
            float c = (n - 1) * 0.5f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    // Solid disc of radius 62.5 with a one-pixel anti-aliased edge.
                    float a = Mathf.Clamp01(r + 0.5f - d);
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            tex.SetPixels32(px);
            tex.Apply();
            _circle = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            return _circle;
        }

        /// <summary>Turn off the timer rings and our timer digits and give the game's own
        /// timer labels back. Used by Bisect to take this part out.</summary>
        public static void SetDisabled(bool d)
        {
            // Passing false does nothing here; the next Apply turns the parts back on.
            if (!d) return;
            foreach (Image r in Rings.Values) if (r != null) Tx.Enabled(r, false);
            foreach (Image gl in Glows.Values) if (gl != null) Tx.Enabled(gl, false);
            foreach (DigitText t in Timers.Values) if (t != null) Tx.Enabled(t, false);
            // The game's labels are switched back on.
            for (int i = 0; i < VanillaTimers.Count; i++) if (VanillaTimers[i] != null) Tx.Enabled(VanillaTimers[i], true);
        }

        /// <summary>Hide Hud's own food timer labels when the replacements are on. Found by
        /// the configured field name; if that field is missing, a warning is logged.</summary>
        private static void ApplyTimers(Hud hud)
        {
            string nm = RingHUDPlugin.FoodTimerField.Value;
            // The lookup and its warning run only when the configured name changes, not on every
            // frame.
            if (nm != _timerName)
            {
                _timerName = nm;
                _timerField = AccessTools.Field(typeof(Hud), nm);
                if (_timerField == null) RingHUDPlugin.Log.LogWarning("Food timer field not found on Hud: " + nm);
            }
            _timerArray = _timerField != null ? _timerField.GetValue(hud) as Array : null;
            if (_timerArray == null) return;
            bool on = RingHUDPlugin.FoodTimerFont.Value;
            for (int i = 0; i < _timerArray.Length; i++)
            {
                Graphic g = _timerArray.GetValue(i) as Graphic;
                if (g == null) continue;
                // Labels are added only once, so the list grows only when Hud hands out new label
                // objects.
                if (!VanillaTimers.Contains(g)) VanillaTimers.Add(g);
                // The game labels are hidden while FoodTimerFont is on and shown while it is off.
                Tx.Enabled(g, !on);
            }
        }

        /// <summary>The text Hud was going to put on the timer - so our font shows exactly
        /// what Hud computed and we re-format none of it.</summary>
        private static string VanillaText(int index)
        {
            // An empty string tells UpdateSlotTimer to hide its digits.
            if (_timerArray == null || index >= _timerArray.Length) return "";
            Graphic g = _timerArray.GetValue(index) as Graphic;
            // A label that is inactive in the hierarchy yields no text, so our digits vanish
            // together with it.
            if (g == null || !g.gameObject.activeInHierarchy) return "";
            Type t = g.GetType();
            PropertyInfo p;
            if (!TextProps.TryGetValue(t, out p)) { p = AccessTools.Property(t, "text"); TextProps[t] = p; }
            // A missing property or a non-string value becomes an empty string.
            return ((p != null ? p.GetValue(g, null) : null) as string ?? "").Trim();
        }

        /// <summary>
        /// Keeps one digit label per slot in step with the game's timer text: created once,
        /// counter-scaled against the slot, placed at the slot centre plus offsets, and coloured
        /// from FoodLeft.
        /// </summary>
        private static void UpdateSlotTimer(RectTransform slot, int index)
        {
            int key = slot.GetInstanceID();
            DigitText t;
            if (!Timers.TryGetValue(key, out t) || t == null)
            {
                t = DigitText.Create("VikingTimer", slot);
                Tx.Isolate(t);
                Timers[key] = t;
            }
            Tx.Last(t.transform);
            // This is the inverse of the slot scale Apply uses. Example: a slot scale of 1.5 gives
            // 0.667. The 0.05 floor caps the factor at 20.
            float ip = 1f / Mathf.Max(0.05f, RingHUDPlugin.FoodSlotScale.Value);
            Tx.Scale(t.transform, new Vector3(ip, ip, 1));
            // Digits appear only when FoodTimerFont is on and the game's label currently has text.
            string txt = RingHUDPlugin.FoodTimerFont.Value ? VanillaText(index) : "";
            Tx.Enabled(t, txt.Length > 0);
            if (txt.Length == 0) return;
            Vector2 c = slot.rect.center;
            // Placed at the slot's rect centre, shifted by the X and Y settings.
            Tx.Anchored(t.rectTransform, new Vector2(c.x + RingHUDPlugin.FoodTimerX.Value, c.y + RingHUDPlugin.FoodTimerY.Value));
            t.SetText(txt, RingHUDPlugin.FoodTimerSize.Value, RingHUDPlugin.Font.Value);
            t.Shadow = RingHUDPlugin.FoodTimerShadow.Value;
            float left = FoodLeft(index);
            // Below a quarter left, the digits take the ring's low colour; otherwise, including
            // when the time is unknown, they use NumberColor.
            Color want = left >= 0f && left < 0.25f ? RingHUDPlugin.FoodRingLowColor.Value : RingHUDPlugin.NumberColor.Value;
            if (t.color != want) t.color = want;
        }

        /// <summary>The slot under the mouse, described - a food slot has no tooltip of its own.</summary>
        public static bool Hit(Vector2 screen, out string text, out Rect r)
        {
            // The outputs are set first, so every false return leaves them null and default.
            text = null;
            r = default(Rect);
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            List<Player.Food> foods = p.GetFoods();
            // Bounded by both SlotRts and the food count. SlotRts is filled by Apply, so before
            // the first Apply every entry is null and nothing hits.
            for (int i = 0; i < SlotRts.Length && i < foods.Count; i++)
            {
                RectTransform s = SlotRts[i];
                if (s == null || !s.gameObject.activeInHierarchy) continue;
                // The first slot under the pointer decides the result.
                if (!HoverTips.Over(s, screen, out r)) continue;
                Player.Food f = foods[i];
                // A hit on a slot with no item ends the search with false instead of trying later
                // slots.
                if (f == null || f.m_item == null) return false;
                text = HoverTips.Localize(f.m_item.m_shared.m_name)
                     + "\nTime left: <color=orange>" + HoverTips.Clock(f.m_time) + "</color>";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Holds the slots placed by the last Apply; slots hidden by SlotsToShow are stored as
        /// null, and indexes of 16 and above are not recorded.
        /// </summary>
        private static readonly RectTransform[] SlotRts = new RectTransform[16];
        private static FieldInfo _maxFoodsField;        // Player.m_maxFoods, if this client has it
        /// <summary>
        /// Set so the m_maxFoods lookup is tried only once, even when the field does not exist.
        /// </summary>
        private static bool _maxFoodsLooked;

        /// <summary>How many slots to place: the configured count, else how many foods this
        /// character can carry (3 when that is unknown), never more than Hud has.</summary>
        private static int SlotsToShow(int available)
        {
            // A positive setting is used as given, still capped by what Hud has.
            int show = RingHUDPlugin.FoodSlots.Value;
            if (show <= 0)
            {
                show = 3;
                if (!_maxFoodsLooked)
                {
                    _maxFoodsLooked = true;
                    _maxFoodsField = AccessTools.Field(typeof(Player), "m_maxFoods");
                }
                if (_maxFoodsField != null)
                {
                    try
                    {
                        // A static field is read with a null target; an instance field needs the
                        // local player, and with no player the count stays 3.
                        object o = _maxFoodsField.IsStatic ? null : Player.m_localPlayer;
                        if (_maxFoodsField.IsStatic || o != null)
                        {
                            object v = _maxFoodsField.GetValue(o);
                            // Only an int from 1 to 16 is accepted, matching the SlotRts length.
                            // If reading throws, the handle is dropped and, with _maxFoodsLooked
                            // set, never looked up again.
                            if (v is int && (int)v > 0 && (int)v <= 16) show = (int)v;
                        }
                    }
                    catch (Exception e) { RingHUDPlugin.Log.LogWarning("Could not read Player.m_maxFoods: " + e.Message); _maxFoodsField = null; }
                }
            }
            // Example: m_maxFoods = 4 but Hud has 3 slots, so 3 are shown.
            return Mathf.Min(show, available);
        }

        /// <summary>Hide the plate, timer ring, glow and digits of a slot beyond the number to show.</summary>
        private static void HideSpareSlot(RectTransform slot)
        {
            // The plate disabled here is enabled again by Apply if the slot comes back into range.
            Image plate = slot.GetComponent<Image>();
            if (plate != null) Tx.Enabled(plate, false);
            Image ring;
            if (Rings.TryGetValue(slot.GetInstanceID(), out ring) && ring != null) Tx.Enabled(ring, false);
            Image glow;
            if (Glows.TryGetValue(slot.GetInstanceID(), out glow) && glow != null) Tx.Enabled(glow, false);
            DigitText digits;
            if (Timers.TryGetValue(slot.GetInstanceID(), out digits) && digits != null) Tx.Enabled(digits, false);
        }

        public static void Apply(Hud hud)
        {
            // When any of these guards holds, SetDisabled runs on every call and slot positions
            // are left as they are.
            if (Bisect.FoodOff) { SetDisabled(true); return; }
            if (!RingHUDPlugin.MoveFood.Value) { SetDisabled(true); return; }
            if (RingHUDPlugin.HealthMode.Value == HealthDisplay.Ring) { SetDisabled(true); return; }
            // ApplyTimers runs before the food-field check, so the game labels follow
            // FoodTimerFont even when the slot field is missing.
            ApplyTimers(hud);
            string nm = RingHUDPlugin.FoodField.Value;
            if (nm != _name)
            {
                _name = nm;
                _field = AccessTools.Field(typeof(Hud), nm);
                if (_field == null) RingHUDPlugin.Log.LogWarning("Food field not found on Hud: " + nm);
            }
            if (_field == null) return;
            Array arr = _field.GetValue(hud) as Array;
            if (arr == null) return;
            Player pp = Player.m_localPlayer;
            float bx, by, bw, bh, inner, pulse;
            // Health bar geometry depends on max health; 100 is used when there is no local
            // player.
            HealthBar.Geometry(pp != null ? pp.GetMaxHealth() : 100f, out bx, out by, out bw, out bh, out inner, out pulse);
            // Layout values are in 1080-pixel-high units. Example: a 1440 px screen gives scale
            // 1.333.
            float scale = Screen.height / 1080f;
            float spacing = RingHUDPlugin.FoodSpacing.Value;
            // The row's y is by plus half of (inner + 2 × pulse), raised by FoodRaise and 0.4 ×
            // spacing.
            float y = by + (inner + pulse * 2f) * 0.5f + RingHUDPlugin.FoodRaise.Value + spacing * 0.4f;
            int show = SlotsToShow(arr.Length);
            for (int i = 0; i < arr.Length; i++)
            {
                object o = arr.GetValue(i);
                // Entries may be Components or GameObjects; anything else gives null and the entry
                // is skipped.
                Transform t = ((o as Component) != null ? ((Component)o).transform : (o as GameObject != null ? ((GameObject)o).transform : null));
                // Climbs FoodSlotLevel parents from the entry to the slot; running out of parents
                // leaves null, and that entry is skipped.
                for (int k = 0; t != null && k < RingHUDPlugin.FoodSlotLevel.Value; k++) t = t.parent;
                RectTransform rt = t as RectTransform;
                if (rt == null || rt.parent == null) continue;
                if (i < SlotRts.Length) SlotRts[i] = i < show ? rt : null;
                // Slots past the count to show are hidden and removed from hover hits.
                if (i >= show) { HideSpareSlot(rt); continue; }
                Image slotPlate = rt.GetComponent<Image>(); if (slotPlate != null) Tx.Enabled(slotPlate, true);
                if (RingHUDPlugin.RoundFood.Value) RoundSlot(rt);
                float cs = RingHUDPlugin.FoodSlotScale.Value;
                Tx.Scale(rt, new Vector3(cs, cs, 1));
                // Only Component entries get icon scaling, a ring and digits; GameObject entries
                // are placed but not decorated.
                Component icon = o as Component;
                if (icon != null)
                {
                    float k = RingHUDPlugin.FoodIconScale.Value;
                    Tx.Scale(icon.transform, new Vector3(k, k, 1));
                    // Whether the slot holds food is taken from the icon's active state.
                    UpdateTimerRing(rt, i, icon.gameObject.activeInHierarchy);
                    UpdateSlotTimer(rt, i);
                }
                // Example: bw = 300 and spacing = 40 put slot 0 at x = 320 and slot 1 at x = 360,
                // both multiplied by scale.
                Vector2 p = new Vector2((bw + spacing * 0.5f + i * spacing) * scale, y * scale);
                if (_canvas == null) { Canvas cc = rt.GetComponentInParent<Canvas>(); _canvas = cc != null ? cc.rootCanvas : null; }
                Canvas c = _canvas;
                if (c == null) continue;
                // Overlay canvases take the screen point as a position directly; other modes
                // project it onto the parent rect's plane through the canvas camera, and a failed
                // projection leaves the slot where it was.
                if (c.renderMode == RenderMode.ScreenSpaceOverlay) Tx.Pos(rt, new Vector3(p.x, p.y, rt.position.z));
                else { Vector3 wp; if (RectTransformUtility.ScreenPointToWorldPointInRectangle((RectTransform)rt.parent, p, c.worldCamera, out wp)) Tx.Pos(rt, wp); }
            }
        }
    }
}
