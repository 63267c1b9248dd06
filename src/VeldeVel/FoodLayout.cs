using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// The food slots: laid out in one row above the health bar, each with a circular backing, a draining timer ring and its own countdown text. With the potion belt on, the vanilla slots are shrunk away and the belt takes the row's place.
    /// </summary>
    static class FoodLayout
    {
        static string _name;
        static FieldInfo _field;
        static Canvas _canvas;
        static Sprite _circle;
        static Sprite _ringSprite;
        static Sprite _glowSprite;
        /// <summary>
        /// The field name last looked up. A different configured name triggers a new lookup.
        /// </summary>
        static string _timerName;
        static FieldInfo _timerField;
        static System.Array _timerArray;
        // A ring per slot, made on first use inside the slot. The vanilla timers are the game's own Text objects, only switched on or off.
        static readonly HashSet<int> Rounded = new HashSet<int>();
        static readonly Dictionary<int, Image> Rings = new Dictionary<int, Image>();
        /// <summary>
        /// Entries exist only for slots laid out while FoodRingGlow was above zero.
        /// </summary>
        static readonly Dictionary<int, Image> Glows = new Dictionary<int, Image>();

        /// <summary>Round the slot's own square backing, in place: its sprite swapped for a circle, once per slot.</summary>
        static void RoundSlot(RectTransform slot)
        {
            // Instance ids are per object, so a slot recreated by the game is rounded again.
            if (Rounded.Contains(slot.GetInstanceID()))
            {
                return;
            }
            var bg = slot.GetComponent<Image>();
            if (bg == null)
            {
                return;
            }
            Skin.Bind(bg, "food_circle", CircleSprite, default(Vector4), Image.Type.Simple);
            bg.type = Image.Type.Simple;
            // preserveAspect keeps the circle round on a non-square slot.
            bg.preserveAspect = true;
            Rounded.Add(slot.GetInstanceID());
        }

        /// <summary>The fraction of the food left, 1 just eaten, 0 spent, or -1 when there is none: how long the food has left, against how long such a food lasts.</summary>
        static float FoodLeft(int i)
        {
            var p = Player.m_localPlayer;
            if (p == null)
            {
                return -1f;
            }
            var foods = p.GetFoods();
            if (foods == null || i < 0 || i >= foods.Count)
            {
                return -1f;
            }
            var f = foods[i];
            if (f == null || f.m_item == null || f.m_item.m_shared == null)
            {
                return -1f;
            }
            float total = f.m_item.m_shared.m_foodBurnTime;
            // A zero or negative burn time counts as no food, so the division never runs on it.
            if (total <= 0f)
            {
                return -1f;
            }
            // Example: 600 s left of a 1200 s burn gives 0.5. A time above the burn time still
            // reads 1.
            return Mathf.Clamp01(f.m_time / total);
        }

        // The game's own slot limit, read by name and cached; re-read once a second.
        static FieldInfo _maxFoodsField;
        /// <summary>
        /// Set after the first lookup, so a missing field isn't searched for every frame.
        /// </summary>
        static bool _maxFoodsLooked;
        static float _maxFoodsAt;
        static int _maxFoodsVal;
        /// <summary>How many slots the row shows: FoodSlots, or with it at zero the game's own limit (three when it can't be read), never more than the HUD has.</summary>
        static int SlotsToShow(int available)
        {
            int slots = VeldeVelPlugin.FoodSlots.Value;
            if (slots <= 0)
            {
                slots = 3;
                if (!_maxFoodsLooked)
                {
                    _maxFoodsLooked = true;
                    _maxFoodsField = AccessTools.Field(typeof(Player), "m_maxFoods");
                }
                // A good read is reused for one second. When the last read failed or was out of
                // range, _maxFoodsVal is 0, so the next frame reads again.
                if (_maxFoodsField != null && Time.unscaledTime < _maxFoodsAt && _maxFoodsVal > 0)
                {
                    slots = _maxFoodsVal;
                }
                else if (_maxFoodsField != null)
                {
                    _maxFoodsAt = Time.unscaledTime + 1f;
                    _maxFoodsVal = 0;
                    try
                    {
                        // An instance field needs the local player, and a static field is read
                        // with a null target. With no player and an instance field, the row falls
                        // back to three.
                        object o = _maxFoodsField.IsStatic ? null : (object)Player.m_localPlayer;
                        if (_maxFoodsField.IsStatic || o != null)
                        {
                            var v = _maxFoodsField.GetValue(o);
                            if (v is int n)
                            {
                                // Sane range only: a transient garbage read never sticks for a second.
                                if (n > 0 && n <= 16)
                                {
                                    slots = n;
                                    _maxFoodsVal = n;
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Quiet.Warn("Could not read Player.m_maxFoods: " + ex.Message);
                        // After an exception the field is dropped, and _maxFoodsLooked keeps it
                        // from being looked up again. The row stays at three until FoodSlots is
                        // set above zero.
                        _maxFoodsField = null;
                    }
                }
            }
            // Capped by the HUD array length, so n never exceeds the entries the loop visits.
            return Mathf.Min(slots, available);
        }

        /// <summary>
        /// The slot's own backing graphic, cached by id so it isn't looked up every frame. Unity's fake-null check keeps it honest.
        /// </summary>
        static readonly Dictionary<int, Image> SlotBg = new Dictionary<int, Image>();
        static Image SlotImage(RectTransform slot)
        {
            int id = slot.GetInstanceID();
            Image bg;
            // The `!=` is Unity's overloaded null check, so a destroyed Image falls through to a
            // fresh GetComponent.
            if (SlotBg.TryGetValue(id, out bg) && bg != null)
            {
                return bg;
            }
            bg = slot.GetComponent<Image>();
            // Slots rebuilt by the game come back with new ids. Clearing past 64 entries keeps the
            // dead ids from piling up.
            if (SlotBg.Count > 64)
            {
                SlotBg.Clear();
            }
            SlotBg[id] = bg;
            return bg;
        }

        /// <summary>A spare or empty slot: its backing is hidden, and its ring, glow and timer too.</summary>
        static void HideSpareSlot(RectTransform slot)
        {
            var bg = SlotImage(slot);
            if (bg != null)
            {
                Tx.Enabled(bg, false);
            }
            Image ring;
            if (Rings.TryGetValue(slot.GetInstanceID(), out ring) && ring != null)
            {
                Tx.Enabled(ring, false);
            }
            Image glow;
            if (Glows.TryGetValue(slot.GetInstanceID(), out glow) && glow != null)
            {
                Tx.Enabled(glow, false);
            }
            DigitText digits;
            if (Timers.TryGetValue(slot.GetInstanceID(), out digits) && digits != null)
            {
                Tx.Enabled(digits, false);
            }
        }
        static readonly Dictionary<int, DigitText> Timers = new Dictionary<int, DigitText>();
        static readonly List<UnityEngine.UI.Graphic> VanillaTimers = new List<UnityEngine.UI.Graphic>();
        static readonly Dictionary<System.Type, PropertyInfo> TextProps = new Dictionary<System.Type, PropertyInfo>();

        /// <summary>The vanilla timer visibility, every frame: hidden while our own timer text is on and the row is laid out, shown again otherwise.</summary>
        static void ApplyTimers(Hud hud, bool laying)
        {
            string tname = VeldeVelPlugin.FoodTimerField.Value;
            // A changed setting triggers a new lookup. The first frame always looks up, because
            // the cached name starts null.
            if (tname != _timerName)
            {
                _timerName = tname;
                _timerField = AccessTools.Field(typeof(Hud), tname);
                if (_timerField == null)
                {
                    VeldeVelPlugin.Log.LogWarning("Food timer field not found on Hud: " + tname);
                }
            }
            // The array is re-read every frame, so a replaced array on the HUD is picked up.
            _timerArray = _timerField != null ? _timerField.GetValue(hud) as System.Array : null;
            if (_timerArray == null)
            {
                return;
            }
            // Vanilla timers are hidden only when both our timer text and the row layout are on.
            // In every other case they are re-enabled each frame.
            bool timersOff = VeldeVelPlugin.FoodTimerFont.Value && laying;
            for (int i = 0; i < _timerArray.Length; i++)
            {
                var t = _timerArray.GetValue(i) as Graphic;
                if (t == null)
                {
                    continue;
                }
                if (!VanillaTimers.Contains(t))
                {
                    // Destroyed timers are pruned only once the list grows past 32.
                    if (VanillaTimers.Count > 32)
                    {
                        VanillaTimers.RemoveAll(x => x == null);
                    }
                    VanillaTimers.Add(t);
                }
                Tx.Enabled(t, !timersOff);
            }
        }

        /// <summary>The game's own timer text for a slot, trimmed, or empty when that timer is missing or not active.</summary>
        static string VanillaText(int index)
        {
            if (_timerArray == null || index >= _timerArray.Length)
            {
                return "";
            }
            var g = _timerArray.GetValue(index) as Graphic;
            if (g == null || !g.gameObject.activeInHierarchy)
            {
                return "";
            }
            var ty = g.GetType();
            PropertyInfo p;
            if (!TextProps.TryGetValue(ty, out p))
            {
                // The lookup is per concrete type, so any graphic with a `text` property works. A
                // type without one is cached as null and yields empty text.
                p = AccessTools.Property(ty, "text");
                TextProps[ty] = p;
            }
            string s = p != null ? p.GetValue(g, null) as string : null;
            return (s ?? "").Trim();
        }

        /// <summary>Our timer inside the slot, showing the game's own text, sized and placed by the settings relative to the slot's centre.</summary>
        static void UpdateSlotTimer(RectTransform slot, int index)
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
            // The timer keeps its own size: the slot's scale divided out.
            float ts = 1f / Mathf.Max(0.05f, VeldeVelPlugin.FoodSlotScale.Value);
            Tx.Scale(t.transform, new Vector3(ts, ts, 1f));
            string text = VeldeVelPlugin.FoodTimerFont.Value ? VanillaText(index) : "";
            // Nothing to show, nothing drawn.
            Tx.Enabled(t, text.Length > 0);
            if (text.Length == 0)
            {
                return;
            }
            var c = slot.rect.center;
            Tx.Anchored(t.rectTransform, new Vector2(c.x + VeldeVelPlugin.FoodTimerX.Value, c.y + VeldeVelPlugin.FoodTimerY.Value));
            t.SetText(text, VeldeVelPlugin.FoodTimerSize.Value, VeldeVelPlugin.Font.Value);
            t.Shadow = VeldeVelPlugin.FoodTimerShadow.Value;
            // Under a quarter left the timer takes the ring's low colour, otherwise the number colour.
            float left = FoodLeft(index);
            // With no food, left is -1, so the timer keeps the number colour.
            var c2 = (left >= 0f && left < 0.25f)
                ? VeldeVelPlugin.FoodRingLowColor.Value
                : VeldeVelPlugin.NumberColor.Value;
            if (t.color != c2)
            {
                t.color = c2;
            }
        }

        /// <summary>
        /// Indexed by food slot. Null marks a slot not shown.
        /// </summary>
        static readonly RectTransform[] SlotRts = new RectTransform[16];
        static readonly List<KeyValuePair<RectTransform, Transform>> Touched = new List<KeyValuePair<RectTransform, Transform>>();
        static readonly Dictionary<int, Vector2> Home = new Dictionary<int, Vector2>();
        /// <summary>
        /// Reused each frame for the belt's three positions.
        /// </summary>
        static readonly Vector3[] _beltAt = new Vector3[3];
        static Hud _homeHud;
        static bool _beltHudErr;

        /// <summary>With d set, the rings and our timers are hidden and the vanilla timers shown again.</summary>
        public static void SetDisabled(bool d)
        {
            // False does nothing here. The next Apply that lays out the row turns things back on.
            if (!d)
            {
                return;
            }
            foreach (var r in Rings.Values)
            {
                if (r != null)
                {
                    Tx.Enabled(r, false);
                }
            }
            foreach (var gl in Glows.Values)
            {
                if (gl != null)
                {
                    Tx.Enabled(gl, false);
                }
            }
            foreach (var t in Timers.Values)
            {
                if (t != null)
                {
                    Tx.Enabled(t, false);
                }
            }
            for (int i = 0; i < VanillaTimers.Count; i++)
            {
                if (VanillaTimers[i] != null)
                {
                    Tx.Enabled(VanillaTimers[i], true);
                }
            }
        }

        /// <summary>Lay the food slots out in their row, give each a ring and a timer read from the game's own clock, and place the potion belt.</summary>
        public static void Apply(Hud hud)
        {
            if (Bisect.FoodOff)
            {
                SetDisabled(true);
                return;
            }
            // The row is never laid out while health shows as a ring.
            bool laying = VeldeVelPlugin.MoveFood.Value && VeldeVelPlugin.HealthMode.Value != HealthDisplay.Ring;
            ApplyTimers(hud, laying);
            if (!laying)
            {
                if (Touched.Count > 0)
                {
                    Release();
                }
                return;
            }
            string name = VeldeVelPlugin.FoodField.Value;
            if (name != _name)
            {
                _name = name;
                _field = AccessTools.Field(typeof(Hud), name);
                if (_field == null)
                {
                    VeldeVelPlugin.Log.LogWarning("Food field not found on Hud: " + name);
                }
            }
            var arr = _field == null ? null : _field.GetValue(hud) as System.Array;
            if (arr == null)
            {
                return;
            }
            var player = Player.m_localPlayer;
            // Without a player the health bar geometry is taken for 100 max health.
            float maxHp = player != null ? player.GetMaxHealth() : 100f;
            float hw, h, margin, hpY, hpBg, hpH;
            HealthBar.Geometry(maxHp, out hw, out h, out margin, out hpY, out hpBg, out hpH);
            // Layout values are in units of a 1080-line screen. At 1440 lines they are multiplied
            // by 1.333.
            float scale = Screen.height / 1080f;
            float spacing = VeldeVelPlugin.FoodSpacing.Value;
            // Above the health bar, raised by FoodRaise and a share of the spacing.
            float icons = h + (hpBg + hpH * 2f) * 0.5f + VeldeVelPlugin.FoodRaise.Value + spacing * 0.4f;
            // The row shows FoodSlots or the game's own slot limit.
            int n = SlotsToShow(arr.Length);
            RectTransform moved = null;
            RectTransform movedRt = null;
            var foods = player != null ? player.GetFoods() : null;
            int known = foods != null ? foods.Count : 0;
            // Rebuilt every laid-out frame, so Release resets only slots seen in the last layout.
            Touched.Clear();
            // A new Hud brings new slot objects, so home positions recorded for the old ones are
            // dropped.
            if ((object)hud != (object)_homeHud)
            {
                _homeHud = hud;
                Home.Clear();
            }
            for (int i = 0; i < arr.Length; i++)
            {
                object entry = arr.GetValue(i);
                // Component or GameObject, whichever the field holds.
                Transform tr = entry is Component c ? c.transform : (entry is GameObject go ? go.transform : null);
                // FoodSlotLevel climbs that many parents from the entry. Running past the root
                // gives null and the entry is skipped.
                for (int k = 0; tr != null && k < VeldeVelPlugin.FoodSlotLevel.Value; k++)
                {
                    tr = tr.parent;
                }
                var rt = tr as RectTransform;
                if (rt == null || rt.parent == null)
                {
                    continue;
                }
                // The icon transform is kept only when it differs from the slot, so Release can
                // undo FoodIconScale separately.
                Touched.Add(new KeyValuePair<RectTransform, Transform>(rt, (entry as Component) != null && (entry as Component).transform != rt ? (entry as Component).transform : null));
                int key = rt.GetInstanceID();
                // The position is captured only the first time a slot is seen, before it is moved,
                // so Release restores the game's own place.
                if (!Home.ContainsKey(key))
                {
                    Home[key] = rt.anchoredPosition;
                }
                // Only the first 16 slots are recorded for hover. Spare slots are nulled so Hit
                // skips them.
                if (i < SlotRts.Length)
                {
                    SlotRts[i] = i < n ? rt : null;
                }
                if (i >= n)
                {
                    // Spare slots are not shown.
                    HideSpareSlot(rt);
                    continue;
                }

                if (VeldeVelPlugin.RoundFood.Value)
                {
                    RoundSlot(rt);
                }
                // Scale shrinks the rect around its pivot: the slot keeps its layout place.
                float scl = VeldeVelPlugin.FoodSlotScale.Value;
                if (PotionBelt.On && PotionBelt.Mode != PotionBelt.HudMode.Eaten)
                {
                    // The belt owns the food row: the vanilla slots are shrunk away.
                    scl = 0.0001f;
                }
                Tx.Scale(rt, new Vector3(scl, scl, 1f));
                if (entry is Component icon)
                {
                    float is_ = VeldeVelPlugin.FoodIconScale.Value;
                    Tx.Scale(icon.transform, new Vector3(is_, is_, 1f));
                    // The ring belongs to the food: drawn only while its icon is up, so it goes when the food runs out.
                    UpdateTimerRing(rt, i, icon.gameObject.activeInHierarchy);
                    UpdateSlotTimer(rt, i);
                }
                // The first shown slot is the belt's reference.
                if (moved == null)
                {
                    moved = rt;
                    var ic = entry as Component;
                    movedRt = ic != null ? ic.transform as RectTransform : null;
                }
                // Foods are taken to fill the slots from index 0. Slots past the eaten count hide
                // their backing.
                if (i >= known)
                {
                    // No food there: the empty slot's backing is hidden.
                    HideSpareSlot(rt);
                }
                else
                {
                    var bg = SlotImage(rt);
                    if (bg != null)
                    {
                        Tx.Enabled(bg, true);
                    }
                }

                // Slot i is centred at margin + spacing × (i + 0.5) in 1080-line units. Example:
                // margin 20, spacing 70, i = 2 gives 195, times scale.
                var pos = new Vector2((margin + spacing * 0.5f + i * spacing) * scale, icons * scale);
                if (i == 0)
                {
                    // The anchor for the hover hint, recorded with this frame's layout.
                    AltHint.RowLeft = margin * scale;
                    AltHint.RowY = icons * scale;
                    AltHint.Parent = rt.parent;
                    // Records the frame of this layout, so a reader can tell whether the anchor is
                    // current.
                    AltHint.LaidAt = Time.frameCount;
                    AltHint.Canvas = _canvas;
                }
                if (_canvas == null)
                {
                    // The root canvas is looked up once and cached, and it decides how positions
                    // are mapped.
                    var cv = rt.GetComponentInParent<Canvas>();
                    _canvas = cv != null ? cv.rootCanvas : null;
                }
                var canvas = _canvas;
                if (canvas == null)
                {
                    // Without a canvas the slot is scaled and dressed but left unmoved.
                    continue;
                }
                // In an overlay canvas screen pixels are world positions, so the slot's own depth
                // is kept.
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    Tx.Pos(rt, new Vector3(pos.x, pos.y, rt.position.z));
                    continue;
                }
                Vector3 world;
                // Otherwise the screen point is projected through the canvas camera onto the
                // parent's plane. If the projection fails, the slot stays where it was.
                if (RectTransformUtility.ScreenPointToWorldPointInRectangle(rt.parent as RectTransform, pos, canvas.worldCamera, out world))
                {
                    Tx.Pos(rt, world);
                }
            }

            // The potion belt, when it owns the food row: its three boxes laid where the food slots would be.
            try
            {
                // The belt needs at least one shown slot as its reference. Its three positions use
                // the same formula as the slots.
                if (moved != null && _canvas != null && PotionBelt.On && PotionBelt.Mode != PotionBelt.HudMode.Eaten)
                {
                    var ats = _beltAt;
                    float scl = scale, sp = spacing, raise = icons;
                    for (int k = 0; k < ats.Length; k++)
                    {
                        var p = new Vector2((margin + sp * 0.5f + k * sp) * scl, raise * scl);
                        if (_canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                        {
                            ats[k] = new Vector3(p.x, p.y, moved.position.z);
                        }
                        else
                        {
                            Vector3 wpos;
                            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
                                    moved.parent as RectTransform, p, _canvas.worldCamera, out wpos))
                            {
                                ats[k] = wpos;
                            }
                        }
                    }
                    PotionBelt.HudLayout(moved, movedRt, ats);
                }
                else
                {
                    PotionBelt.HudHide();
                }
            }
            catch (System.Exception ex)
            {
                // Belt errors are logged only once, so a failing belt doesn't flood the log every
                // frame.
                if (!_beltHudErr)
                {
                    _beltHudErr = true;
                    VeldeVelPlugin.Log.LogWarning("Potion belt on the HUD: " + ex.Message);
                }
            }
        }   // Apply

        /// <summary>A soft glow band, white so the image tint colours it, drawn behind the ring.</summary>
        static Sprite GlowSprite()
        {
            if (_glowSprite != null)
            {
                return _glowSprite;
            }
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var cols = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            float r = 45.415802f;   // the radius the glow peaks at
            float sd = 5.76f;    // the glow's softness
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    // This is a Gaussian around r. Alpha is 255 at d = r, about 155 one sd (5.76
                    // texels) away, and near zero past three sd.
                    float a = Mathf.Exp(-(d - r) * (d - r) / (2f * sd * sd));
                    cols[y * size + x] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            }
            tex.SetPixels32(cols);
            tex.Apply();
            _glowSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return _glowSprite;
        }

        /// <summary>A ring-shaped sprite, generated in code so no asset pipeline is needed. White, so the image tint colors it.</summary>
        static Sprite RingSprite()
        {
            if (_ringSprite != null)
            {
                return _ringSprite;
            }
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var cols = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            // The band's width scales with FoodRingSize.
            float o = Mathf.Clamp(VeldeVelPlugin.FoodRingSize.Value, 0.3f, 4f);
            float outer = 62.5f;
            // With FoodRingSize 1 the band is 128 × 0.0304 ≈ 3.9 texels wide, with inner ≈ 58.6.
            // At the clamp's top of 4 it is about 15.6 texels.
            float inner = outer - size * 0.0304f * o;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    // Each Clamp01 is a one-texel ramp, so both the outer and the inner edge are
                    // antialiased. Alpha is 1 only between inner + 0.5 and outer - 0.5.
                    float a = Mathf.Clamp01(outer + 0.5f - d) * Mathf.Clamp01(d - inner + 0.5f);
                    cols[y * size + x] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            }
            tex.SetPixels32(cols);
            tex.Apply();
            _ringSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return _ringSprite;
        }

        internal static Sprite SharedCircle()
        {
            return CircleSprite();
        }

        internal static Sprite SharedRing()
        {
            return RingSprite();
        }

        static Sprite CircleSprite()
        {
            if (_circle != null)
            {
                return _circle;
            }
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var cols = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            // r is 62.5, so the disc's edge fades over one texel just inside the texture's border.
            float r = c - 1f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    float a = Mathf.Clamp01(r + 0.5f - d);
                    cols[y * size + x] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            }
            tex.SetPixels32(cols);
            tex.Apply();
            _circle = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return _circle;
        }

        /// <summary>A sweep arc draining as the food burns down, read off the food's time left against its burn time.</summary>
        static void UpdateTimerRing(RectTransform slot, int index, bool hasFood)
        {
            // One ring per slot, under the icon, fill = food left.
            int key = slot.GetInstanceID();
            Image ring;
            if (!Rings.TryGetValue(key, out ring) || ring == null)
            {
                var go = new GameObject("TimerRing", typeof(RectTransform));
                go.transform.SetParent(slot, false);
                // As first sibling the ring draws before the icon, so the icon stays on top.
                go.transform.SetAsFirstSibling();
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                ring = go.AddComponent<Image>();
                Skin.Bind(ring, "food_ring", RingSprite, default(Vector4), Image.Type.Filled);
                ring.type = Image.Type.Filled;
                ring.fillMethod = Image.FillMethod.Radial360;
                ring.fillOrigin = (int)Image.Origin360.Top;
                ring.fillClockwise = true;
                ring.raycastTarget = false;
                ring.preserveAspect = true;
                Tx.Isolate(ring);
                Rings[key] = ring;
            }
            // The ring's inset from the slot's edges, following the band width set by FoodRingSize.
            {
                float sc = 0.0304f * Mathf.Clamp(VeldeVelPlugin.FoodRingSize.Value, 0.3f, 4f);
                // Worked example: FoodRingSize 1 gives sc 0.0304, and a 64-wide slot gives (1.9456
                // - 0.5) / (0.9765625 - 0.0608) ≈ 1.58 units of outset on every side. The divisor
                // never drops below 0.2.
                float inset = (slot.rect.width * sc - 0.5f) / Mathf.Max(0.2f, 0.9765625f - 2f * sc);
                // Anchored to the slot's corners: compare before set, symmetric writes only.
                var rr = ring.rectTransform;
                var m = new Vector2(inset, inset);
                // Only offsetMax is compared, because offsetMin is always written as its mirror.
                if ((rr.offsetMax - m).sqrMagnitude > 0.0001f)
                {
                    rr.offsetMin = -m;
                    rr.offsetMax = m;
                }
            }
            // A soft glow behind the ring, made once the glow is turned on.
            Image glow;
            Glows.TryGetValue(key, out glow);
            // The glow is made only while FoodRingGlow is above zero. Once made it is kept, and
            // only disabled when the setting drops to zero.
            if (glow == null && VeldeVelPlugin.FoodRingGlow.Value > 0f)
            {
                var go = new GameObject("TimerGlow", typeof(RectTransform));
                go.transform.SetParent(slot, false);
                // The ring is always created before the glow, so making the glow first sibling
                // afterwards puts it ahead of the ring in draw order. That keeps the glow behind
                // the ring.
                go.transform.SetAsFirstSibling();
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                // The glow reaches 12 units past the slot's edge on every side.
                rt.offsetMin = new Vector2(-12f, -12f);
                rt.offsetMax = new Vector2(12f, 12f);
                glow = go.AddComponent<Image>();
                glow.sprite = GlowSprite();
                glow.raycastTarget = false;
                glow.preserveAspect = true;
                glow.type = Image.Type.Filled;
                glow.fillMethod = Image.FillMethod.Radial360;
                glow.fillOrigin = (int)Image.Origin360.Top;
                glow.fillClockwise = true;
                Glows[key] = glow;
            }

            // The fill, and the colour: the high colour, the middle colour under half, the low colour under a quarter, where it also flashes darker.
            float left = VeldeVelPlugin.FoodTimerRing.Value && hasFood ? FoodLeft(index) : -1f;
            Tx.Enabled(ring, left >= 0f);
            if (glow != null)
            {
                Tx.Enabled(glow, left >= 0f && VeldeVelPlugin.FoodRingGlow.Value > 0f);
            }
            if (left < 0f)
            {
                return;
            }
            // The fill is written only when it moves by more than 0.001, not every frame.
            if (Mathf.Abs(ring.fillAmount - left) > 0.001f)
            {
                ring.fillAmount = left;
            }
            if (glow != null && Mathf.Abs(glow.fillAmount - left) > 0.001f)
            {
                glow.fillAmount = left;
            }
            bool low = left < 0.25f;
            // sin(t × 5.5) is negative for half of each period of about 1.14 s, so the low ring is
            // dark for about 0.57 s at a time. It runs on Time.time, so it follows the game's time
            // scale.
            bool flash = left < 0.25f && Mathf.Sin(Time.time * 5.5f) < 0f;
            var c = low
                ? VeldeVelPlugin.FoodRingLowColor.Value
                : (left < 0.5f ? VeldeVelPlugin.FoodRingColor.Value : VeldeVelPlugin.FoodRingHighColor.Value);
            // The flash darkens only rgb to 60% and keeps alpha.
            var col = flash ? new Color(c.r * 0.6f, c.g * 0.6f, c.b * 0.6f, c.a) : c;
            if (ring.color != col)
            {
                ring.color = col;
            }
            if (glow != null)
            {
                // The glow takes the ring's colour with the glow setting as its alpha.
                var g = new Color(col.r, col.g, col.b, VeldeVelPlugin.FoodRingGlow.Value);
                if (glow.color != g)
                {
                    glow.color = g;
                }
            }
        }

        /// <summary>Puts the slots back where the game had them and hides the rings, glows and timers: the move turned off.</summary>
        static void Release()
        {
            foreach (var p in Touched)
            {
                var rt = p.Key;
                if (rt == null)
                {
                    continue;
                }
                Tx.Scale(rt, Vector3.one);
                if (p.Value != null)
                {
                    Tx.Scale(p.Value, Vector3.one);
                }
                Vector2 h;
                if (Home.TryGetValue(rt.GetInstanceID(), out h))
                {
                    Tx.Anchored(rt, h);
                }
                var bg = SlotImage(rt);
                if (bg != null)
                {
                    Tx.Enabled(bg, true);
                }
            }
            Touched.Clear();
            foreach (var r in Rings.Values)
            {
                // Hidden, not destroyed: they come back when the row is laid out again.
                if (r != null)
                {
                    Tx.Enabled(r, false);
                }
            }
            foreach (var gl in Glows.Values)
            {
                if (gl != null)
                {
                    Tx.Enabled(gl, false);
                }
            }
            foreach (var t in Timers.Values)
            {
                if (t != null)
                {
                    Tx.Enabled(t, false);
                }
            }
            // With SlotRts cleared, Hit finds no slot until the row is laid out again.
            for (int i = 0; i < SlotRts.Length; i++)
            {
                SlotRts[i] = null;
            }
            PotionBelt.HudHide();
        }
        // The hover text, cached until the food or its remaining second changes.
        static string _hitText;
        static string _hitKey;   // the food the cached text was built for
        static int _hitSecs = int.MinValue;

        /// <summary>
        /// Whether the cursor is on one of the visible slots, and the hover text (name, time left) when it is.
        /// </summary>
        public static bool Hit(Vector2 screen, out string text, out Rect r)
        {
            text = null;
            r = default(Rect);
            var p = Player.m_localPlayer;
            if (p == null)
            {
                return false;
            }
            var foods = p.GetFoods();
            for (int i = 0; i < SlotRts.Length && i < foods.Count; i++)
            {
                var rt = SlotRts[i];
                if (rt == null || !rt.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (!HoverTips.Over(rt, screen, out r))
                {
                    continue;
                }
                var f = foods[i];
                if (f == null || f.m_item == null)
                {
                    // The cursor is on this slot, so no other slot is tried.
                    return false;
                }
                // Rebuilt only when the food or the whole seconds left change.
                int secs = Mathf.Max(0, Mathf.CeilToInt(f.m_time));
                string key = f.m_item.m_shared.m_name;
                // The text is rebuilt only when the food name or the whole second changes.
                if (_hitText == null || secs != _hitSecs || !string.Equals(key, _hitKey))
                {
                    _hitKey = key;
                    _hitSecs = secs;
                    _hitText = HoverTips.Localize(key) + "\nTime left: <color=orange>" + HoverTips.Clock(f.m_time) + "</color>";
                }
                text = _hitText;
                return true;
            }
            return false;
        }
    }
}
