/*
 * Locates the game's small minimap through a Minimap field whose name comes from config, then on
 * each Apply call restyles and places it. RoundMap runs once per root: it clips the map image to a
 * circle, swaps the backdrop sprite and adds a rim object with rivets beside the root. UpdateBiome
 * and UpdateWind then place a replacement biome label and the wind marker either above the map or
 * on that rim, and Apply finally pins the map to the bottom-right corner or restores its saved
 * layout. All state lives in static fields, and Forget clears the per-root part once the cached
 * root has been destroyed.
 */
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    internal static class MinimapMover
    {
        /// <summary>
        /// Set once per root, when the original anchors, pivot, position and scale below are
        /// captured; Forget clears it so a new root is captured afresh.
        /// </summary>
        private static bool _saved;
        private static Vector2 _aMin, _aMax, _pivot, _pos;
        private static Vector3 _scale = Vector3.one;
        /// <summary>
        /// Cache key for _field: the reflected lookup is redone only when the configured field name
        /// differs from this.
        /// </summary>
        private static string _name;
        private static FieldInfo _field;
        /// <summary>
        /// Last root seen; Apply compares it with Unity's destroyed-object equality to detect a
        /// replaced minimap.
        /// </summary>
        private static RectTransform _mapRoot;

        /// <summary>
        /// Builds a 256x256 ring texture once and caches it in _rimSprite, so the colour and style
        /// are read only on the first build. RoundMap passes this method to Skin.Bind as the
        /// generator for the rim image.
        /// </summary>
        internal static Sprite RimSprite()
        {
            if (_rimSprite != null)
            {
                return _rimSprite;
            }

            Color gold = VeldeVelPlugin.MapRimColor.Value;
            bool aged = StylePreset.Get(VeldeVelPlugin.Style.Value).Aged;
            const float px = 256f;
            // Centre is at (255)*0.5 = 127.5, so the outer radius is 126.5, one pixel inside the
            // edge, and the inner radius is 126.5 - 2.944 = 123.556.
            const float outer = (px - 1f) * 0.5f - 1f;
            const float band = 2.944f;
            const float inner = outer - band;
            Color verdigris = RingDecor.Verdigris;
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var pix = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float dx = x - (px - 1f) * 0.5f;
                    float dy = y - (px - 1f) * 0.5f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Product of two one-pixel ramps: for dist 125 both factors clamp to 1
                    // (opaque); for dist 127 the outer factor is 126.5 + 0.5 - 127 = 0, so the
                    // pixel is transparent.
                    float alpha = Mathf.Clamp01(outer + 0.5f - dist) * Mathf.Clamp01(dist - inner + 0.5f);
                    if (alpha <= 0f)
                    {
                        pix[y * 256 + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // along runs 0 at the inner edge to 1 at the outer edge; mid peaks at 1 in the
                    // band centre, so shade goes from 0.45 at both edges to 1.6 (1.12 when aged)
                    // in the middle.
                    float along = Mathf.Clamp01((dist - inner) / band);
                    float mid = 1f - Mathf.Abs(along - 0.5f) * 2f;
                    float shade = Mathf.Lerp(0.45f, aged ? 1.12f : 1.6f, mid * mid);
                    // Shades up to 1 darken the gold; above 1 it is blended toward white, e.g. 1.6
                    // gives a 0.36 blend and the aged peak 1.12 gives 0.072.
                    Color c = shade <= 1f
                        ? new Color(gold.r * shade, gold.g * shade, gold.b * shade)
                        : Color.Lerp(gold, Color.white, (shade - 1f) * 0.6f);

                    if (aged)
                    {
                        // Maps Atan2's -π..π range onto 0..180, so each integer deg is a cell two
                        // degrees of arc wide and frac is the pixel's offset from that cell's
                        // centre, in -0.5..0.5.
                        float angle = (Mathf.Atan2(y - (px - 1f) * 0.5f, x - (px - 1f) * 0.5f) + Mathf.PI) / (Mathf.PI * 2f) * 180f;
                        int deg = Mathf.FloorToInt(angle);
                        float frac = angle - deg - 0.5f;
                        // RingDecor.Hash is keyed on the cell and a constant, so every pixel of a
                        // cell gets the same value and the pattern is fixed from build to build.
                        if (RingDecor.Hash(deg, 40.000f) < 0.36f)
                        {
                            float cAlong = 0.30f + RingDecor.Hash(deg, 40.740f) * 0.40f;
                            // Ellipse test: below 1 inside a blob reaching ±0.4 of a cell around
                            // its centre and about ±0.35 of the band width around cAlong. The
                            // verdigris blend fades to 0 at the blob's rim.
                            float ddx = frac * frac / 0.16f + (along - cAlong) * (along - cAlong) / 0.12f;
                            if (ddx < 1f)
                            {
                                c = Color.Lerp(c, verdigris, (1f - ddx) * (0.30f + RingDecor.Hash(deg, 42.590f) * 0.35f));
                            }
                        }

                        // Second, smaller dark spot per selected cell: about ±0.14 cell by ±0.22
                        // band, shifted up to ±0.3 cell from the centre.
                        if (RingDecor.Hash(deg, 42.960f) < 0.22f)
                        {
                            float rAlong = 0.25f + RingDecor.Hash(deg, 43.330f) * 0.50f;
                            float rOff = (RingDecor.Hash(deg, 43.700f) - 0.5f) * 0.6f;
                            float ddx = (frac - rOff) * (frac - rOff) / 0.02f + (along - rAlong) * (along - rAlong) / 0.05f;
                            if (ddx < 1f)
                            {
                                c = Color.Lerp(c, new Color(0.07f, 0.04f, 0.015f), (1f - ddx) * 0.5f);
                            }
                        }
                    }

                    // The edge ramp replaces the alpha of the computed colour, so the decoration
                    // never shows outside the band.
                    c.a = alpha;
                    pix[y * 256 + x] = c;
                }
            }

            tex.SetPixels32(pix);
            tex.Apply();
            _rimSprite = Sprite.Create(tex, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 100f);
            return _rimSprite;
        }

        /// <summary>
        /// Replacement biome label. The game's own label stays the source of the text and is only
        /// hidden.
        /// </summary>
        private static DigitText _biome;
        private static Graphic _vanillaBiome;
        /// <summary>
        /// The game label's concrete type is not known here, so its text is read through this
        /// reflected "text" property.
        /// </summary>
        private static PropertyInfo _biomeTextProp;
        /// <summary>
        /// Makes the search for small_biome a one-time attempt per root, so a miss warns only once
        /// until Forget.
        /// </summary>
        private static bool _biomeLooked;
        private static Image _biomePlate;

        /// <summary>
        /// Runs on every Apply while extras are on: it copies the game label's current text into
        /// _biome and places it either above the map or on a plate at the bottom of the rim.
        /// </summary>
        private static void UpdateBiome(RectTransform root)
        {
            bool own = VeldeVelPlugin.BiomeFont.Value;
            if (_vanillaBiome == null && !_biomeLooked)
            {
                _biomeLooked = true;
                Transform vb = root.Find("small_biome");
                _vanillaBiome = vb != null ? vb.GetComponent<Graphic>() : null;
                if (_vanillaBiome != null)
                {
                    _biomeTextProp = AccessTools.Property(_vanillaBiome.GetType(), "text");
                }
                else
                {
                    VeldeVelPlugin.Log.LogWarning("Minimap: no small_biome label found; the biome name keeps the game's font.");
                }
            }

            if (_vanillaBiome == null)
            {
                return;
            }

            // With BiomeFont off, the game label is shown again and both replacement pieces are
            // hidden; nothing is created.
            if (!own)
            {
                Tx.Enabled(_vanillaBiome, true);
                if (_biome != null)
                {
                    Tx.Enabled(_biome, false);
                }
                if (_biomePlate != null)
                {
                    Tx.Enabled(_biomePlate, false);
                }
                return;
            }

            if (_biome == null)
            {
                _biome = DigitText.Create("VikingBiome", root);
                RectTransform brt = _biome.rectTransform;
                brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 1f);
                brt.pivot = new Vector2(0.5f, 0.5f);

                Tx.Isolate(_biome);
            }

            Tx.Enabled(_vanillaBiome, false);
            // A missing property or a null text both end up as an empty string, which hides the
            // label.
            string b = (_biomeTextProp?.GetValue(_vanillaBiome, null) as string ?? "").Trim();
            bool on = b.Length > 0 && root.gameObject.activeInHierarchy;
            Tx.Enabled(_biome, on);
            if (_biomePlate != null && !on)
            {
                Tx.Enabled(_biomePlate, false);
            }
            if (!on)
            {
                return;
            }

            float bsize = VeldeVelPlugin.BiomeSize.Value;
            _biome.SetText(b, bsize, VeldeVelPlugin.Font.Value);
            _biome.Shadow = 1.5f;

            // Bottom placement needs an active rim. Without one it falls through to the above-map
            // placement.
            if (VeldeVelPlugin.BiomeAtBottom.Value && RimOn)
            {
                RectTransform rim = (RectTransform)_rimGo.transform;
                if (_biome.transform.parent != rim)
                {
                    _biome.transform.SetParent(rim, false);
                    RectTransform brt = _biome.rectTransform;
                    brt.pivot = brt.anchorMax = brt.anchorMin = new Vector2(0.5f, 0.5f);
                }

                if (_biomePlate == null)
                {
                    var go = new GameObject("BiomePlate", typeof(RectTransform));
                    go.transform.SetParent(rim, false);
                    _biomePlate = go.AddComponent<Image>();
                    _biomePlate.raycastTarget = false;
                    RectTransform pr = _biomePlate.rectTransform;
                    pr.pivot = pr.anchorMax = pr.anchorMin = new Vector2(0.5f, 0.5f);
                }
                // Loaded on each call, but the sprite and slicing are reassigned only when the
                // loaded sprite differs; the plate is shown only if a sprite was found.
                Sprite plate = Skin.Load("map_plate", new Vector4(20f, 10f, 20f, 10f));
                if (_biomePlate.sprite != plate)
                {
                    _biomePlate.sprite = plate;
                    _biomePlate.type = Image.Type.Sliced;
                    _biomePlate.pixelsPerUnitMultiplier = 2f;
                }
                Tx.Enabled(_biomePlate, plate != null);

                float rimH = rim.rect.height;
                // padH is rimH * 0.5 * (0.9941406 - 0.0202020), about 0.487 of the rim height: for
                // a 200-unit rim, 99.41 - 2.02 = 97.39. The negative value centres plate and label
                // just inside the rim's bottom edge.
                float padH = rimH * 0.5f * 0.9941406f - rimH * 0.5f * 0.04040404f * 0.5f;
                float oy = -(padH);
                Tx.Anchored(_biomePlate.rectTransform, new Vector2(0f, oy));
                // The plate is 22 units wider than the measured text and 8 taller than the font
                // size.
                Tx.Size(_biomePlate.rectTransform, new Vector2(_biome.TextWidth + 22f, bsize + 8f));
                Tx.Anchored(_biome.rectTransform, new Vector2(0f, oy));

                // Orders the siblings as plate, then label, then wind marker on top. The plate may
                // jump above the label here, and the next call moves the label back above it.
                Top(_biomePlate.transform, _biome.transform, _wind);
                Top(_biome.transform, _wind, null);
            }
            else
            {
                if (_biomePlate != null)
                {
                    Tx.Enabled(_biomePlate, false);
                }
                if (_biome.transform.parent != root)
                {
                    _biome.transform.SetParent(root, false);
                    RectTransform brt = _biome.rectTransform;
                    brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 1f);
                    brt.pivot = new Vector2(0.5f, 0.5f);
                }
                Top(_biome.transform, _wind, null);
                // Anchored at the map's top centre with a centred pivot, so y = BiomeRaise + half
                // the size puts the text's bottom BiomeRaise above the map: raise 4 and size 16
                // give y = 12, spanning 4 to 20.
                Tx.Anchored(_biome.rectTransform, new Vector2(0f, VeldeVelPlugin.BiomeRaise.Value + bsize * 0.5f));
            }

            Color num = VeldeVelPlugin.NumberColor.Value;
            if (_biome.color != num)
            {
                _biome.color = num;
            }
        }

        /// <summary>
        /// Moves t to the end of its parent only if a later sibling exists that is not one of the
        /// two exempt ones. For [t, B] it moves; for [A, t, over1] it stays. When it moves, it also
        /// lands above the exempt siblings.
        /// </summary>
        private static void Top(Transform t, Transform over1, Transform over2)
        {
            Transform parent = t.parent;
            if (parent == null)
            {
                return;
            }
            int n = parent.childCount;
            for (int i = t.GetSiblingIndex() + 1; i < n; i++)
            {
                Transform s = parent.GetChild(i);
                if (s != over1 && s != over2)
                {
                    t.SetAsLastSibling();
                    return;
                }
            }
        }

        private static RectTransform _wind;
        private static Image _windImage;
        private static bool _windLooked;

        /// <summary>
        /// Uses the rim's own active flag, not its hierarchy state, which SetDisabled toggles
        /// through Tx.Active.
        /// </summary>
        private static bool RimOn => _rimGo != null && _rimGo.activeSelf;

        /// <summary>
        /// When WindMarker is off, it returns without touching the marker, so the marker keeps
        /// whatever placement an earlier call gave it.
        /// </summary>
        private static void UpdateWind(RectTransform root)
        {
            if (!VeldeVelPlugin.WindMarker.Value)
            {
                return;
            }
            if (_wind == null)
            {
                if (_windLooked)
                {
                    return;
                }
                _windLooked = true;

                // Tries the direct path first, then any descendant with that name, including
                // inactive ones.
                Transform wp = root.Find("map/wind_marker");
                if (wp == null)
                {
                    foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    {
                        if (t.name == "wind_marker")
                        {
                            wp = t;
                            break;
                        }
                    }
                }
                // Null both when nothing was found and when the match is not a RectTransform;
                // either way the one-time flag stops further searches.
                var rt = wp as RectTransform;
                if (rt == null)
                {
                    VeldeVelPlugin.Log.LogWarning("Minimap: wind_marker not found; it stays where the game put it.");
                    return;
                }
                _wind = rt;
                // Reparented onto the map root with top-centre anchoring, the same frame the biome
                // label uses, so the offsets below stack the two.
                _wind.SetParent(root, false);
                _wind.anchorMin = _wind.anchorMax = new Vector2(0.5f, 1f);
                _wind.pivot = new Vector2(0.5f, 0.5f);
                _windImage = _wind.GetComponent<Image>();

                if (_windImage != null)
                {
                    // The marker image gets the wind_arrow skin, with SharedCircle as the
                    // generator passed to Skin.Bind. Type, aspect and a white tint are then
                    // forced.
                    Skin.Bind(_windImage, "wind_arrow", FoodLayout.SharedCircle, default, Image.Type.Simple);
                    _windImage.type = Image.Type.Simple;
                    _windImage.preserveAspect = true;
                    _windImage.color = Color.white;
                }
            }

            // On-rim mode mirrors the bottom plate: the centred marker sits padH above the rim's
            // centre, near its top edge. Its side is WindSize * 1.275, e.g. 20 gives 25.5.
            if (VeldeVelPlugin.WindOnRim.Value && RimOn)
            {
                RectTransform rim = (RectTransform)_rimGo.transform;
                if (_wind.parent != rim)
                {
                    _wind.SetParent(rim, false);
                    _wind.pivot = _wind.anchorMax = _wind.anchorMin = new Vector2(0.5f, 0.5f);
                }
                // Prefers the white arrow variant and falls back to the plain one; if neither
                // loads, the current sprite is kept.
                Sprite ws = Skin.Load("wind_arrow_white") ?? Skin.Load("wind_arrow");
                if (_windImage != null && ws != null && _windImage.sprite != ws)
                {
                    _windImage.sprite = ws;
                }
                float rimH = rim.rect.height;
                float padH = rimH * 0.5f * 0.9941406f - rimH * 0.5f * 0.04040404f * 0.5f;
                float side = VeldeVelPlugin.WindSize.Value * 1.275f;
                Tx.Size(_wind, new Vector2(side, side));
                Tx.Anchored(_wind, new Vector2(0f, padH));
                Tx.Last(_wind);
                return;
            }
            if (_wind.parent != root)
            {
                _wind.SetParent(root, false);
                _wind.anchorMin = _wind.anchorMax = new Vector2(0.5f, 1f);
                _wind.pivot = new Vector2(0.5f, 0.5f);
            }

            float msize = VeldeVelPlugin.WindSize.Value;
            // When the biome label sits on the rim, the marker takes the label's usual spot.
            // Otherwise it stacks above the label: raise 4, label 16, WindRaise 2 and size 20 give
            // 4 + 16 + 2 + 10 = 32, so its bottom is at 22, two units above the label's top at 20.
            float off = VeldeVelPlugin.BiomeAtBottom.Value && RimOn
                ? VeldeVelPlugin.BiomeRaise.Value + VeldeVelPlugin.BiomeSize.Value * 0.5f
                : VeldeVelPlugin.BiomeRaise.Value + VeldeVelPlugin.BiomeSize.Value + VeldeVelPlugin.WindRaise.Value + msize * 0.5f;
            Tx.Size(_wind, new Vector2(msize, msize));
            Tx.Anchored(_wind, new Vector2(0f, off));
            Tx.Last(_wind);
        }

        /// <summary>
        /// True once RoundMap has finished for the current root; it gates SetDisabled and blocks a
        /// second RoundMap.
        /// </summary>
        private static bool _rounded;
        private static CircleClip _clip;
        private static Image _rootImage;
        /// <summary>
        /// Original backdrop sprite, type and aspect, captured so SetDisabled can put the square
        /// look back.
        /// </summary>
        private static Sprite _origSprite;
        private static Image.Type _origType;
        private static bool _origAspect;
        /// <summary>
        /// The rim is a sibling of the map root, not a child; RimFollower keeps it aligned with its
        /// target.
        /// </summary>
        private static GameObject _rimGo;
        private static Sprite _rimSprite;

        /// <summary>
        /// Toggles between the rounded look (d false) and the game's original look (d true); before
        /// RoundMap has run, it does nothing.
        /// </summary>
        public static void SetDisabled(bool d)
        {
            if (!_rounded)
            {
                return;
            }
            if (_clip != null)
            {
                Tx.Enabled(_clip, !d);
            }
            if (_rootImage != null)
            {
                // The backdrop skin is reloaded on each call, falling back to the shared circle.
                // Type and aspect are only reassigned together with a changed sprite.
                Sprite sp = d ? _origSprite : (Skin.Load("map_backdrop") ?? FoodLayout.SharedCircle());
                if (_rootImage.sprite != sp)
                {
                    _rootImage.sprite = sp;
                    _rootImage.type = d ? _origType : Image.Type.Simple;
                    _rootImage.preserveAspect = d ? _origAspect : true;
                }
            }
            if (_rimGo != null)
            {
                Tx.Active(_rimGo, !d);
            }
        }

        /// <summary>
        /// The one-time setup per root; Forget clears _rounded so a replacement root is set up
        /// again.
        /// </summary>
        private static void RoundMap(RectTransform root)
        {
            if (_rounded)
            {
                return;
            }

            var own = root.GetComponent<Image>();
            if (own != null)
            {
                _rootImage = own;
                _origSprite = own.sprite;
                _origType = own.type;
                _origAspect = own.preserveAspect;
                // The backdrop skin with the shared circle as generator; simple type with
                // preserved aspect keeps the circle round on a non-square rect.
                Skin.Bind(own, "map_backdrop", FoodLayout.SharedCircle, default, Image.Type.Simple);
                own.type = Image.Type.Simple;
                own.preserveAspect = true;
            }

            // Prefers the RawImage on the "map" child, else the first RawImage anywhere below,
            // including inactive ones. An existing CircleClip is reused, not added twice.
            Transform mapChild = root.Find("map");
            var raw = mapChild != null ? mapChild.GetComponent<RawImage>() : null;
            if (raw == null)
            {
                raw = root.GetComponentInChildren<RawImage>(true);
            }
            if (raw != null)
            {
                _clip = raw.GetComponent<CircleClip>() ?? raw.gameObject.AddComponent<CircleClip>();
            }
            else
            {
                VeldeVelPlugin.Log.LogWarning("Minimap: no RawImage found under the small map root; the map stays square.");
            }

            _rimGo = new GameObject("BronzeRim", typeof(RectTransform));
            _rimGo.transform.SetParent(root.parent, false);
            RectTransform rimRt = (RectTransform)_rimGo.transform;
            rimRt.pivot = rimRt.anchorMin = rimRt.anchorMax = new Vector2(0.5f, 0.5f);
            var follower = _rimGo.AddComponent<RimFollower>();
            // The rim follows the map image when there is one, else the whole root.
            follower.Target = (raw != null ? (RectTransform)raw.rectTransform : root);
            var rim = _rimGo.AddComponent<Image>();
            Skin.Bind(rim, "map_rim", RimSprite, default, Image.Type.Simple);
            rim.color = Color.white;
            rim.raycastTarget = false;
            rim.preserveAspect = true;

            // A full-stretch child of the rim carrying MapRivets, with MapStuds given that
            // component as its Fallback.
            var rivets = new GameObject("Rivets", typeof(RectTransform));
            rivets.transform.SetParent(_rimGo.transform, false);
            RectTransform rr = (RectTransform)rivets.transform;
            rr.anchorMin = Vector2.zero;
            rr.anchorMax = Vector2.one;
            rr.offsetMin = rr.offsetMax = Vector2.zero;
            var mr = rivets.AddComponent<MapRivets>();
            rivets.AddComponent<MapStuds>().Fallback = mr;

            _rounded = true;
        }

        private static bool _dumped;

        /// <summary>
        /// Logs the map hierarchy once per session. _dumped is not reset by Forget, so a replaced
        /// root is not dumped again. It starts at the parent so the root's siblings show too, and
        /// any exception becomes a warning.
        /// </summary>
        private static void DumpOnce(RectTransform root)
        {
            if (_dumped)
            {
                return;
            }
            _dumped = true;
            try
            {
                VeldeVelPlugin.Log.LogInfo("VeldeVel maptree === minimap small root and its parent ===");
                Transform start = root.parent != null ? root.parent : root;
                Dump(start, 0, root);
            }
            catch (System.Exception e)
            {
                Quiet.Warn("VeldeVel maptree failed: " + e.Message);
            }
        }

        /// <summary>
        /// One log line per transform: two spaces of indent per level, "&gt; " on the map root,
        /// component type names ("missing" where Unity returns a null component), shader, maskable
        /// flag, rect size and an INACTIVE tag.
        /// </summary>
        private static void Dump(Transform t, int depth, Transform mark)
        {
            var sb = new System.Text.StringBuilder("VeldeVel maptree ");
            sb.Append(' ', depth * 2);
            sb.Append(t == mark ? "> " : "  ").Append(t.name);
            Component[] comps = t.GetComponents<Component>();
            sb.Append("  [");
            for (int i = 0; i < comps.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(comps[i] == null ? "missing" : comps[i].GetType().Name);
            }
            sb.Append(']');

            Graphic g = t.GetComponent<Graphic>();
            if (g != null)
            {
                Material m = g.material;
                sb.Append(" shader=").Append(m != null && m.shader != null ? m.shader.name : "none");

                if (g is MaskableGraphic mg)
                {
                    sb.Append(" maskable=").Append(mg.maskable);
                }
            }

            if (t is RectTransform trt)
            {
                sb.Append(" size=").Append(trt.rect.size.ToString("0"));
            }
            sb.Append(t.gameObject.activeSelf ? "" : " INACTIVE");
            VeldeVelPlugin.Log.LogInfo(sb.ToString());
            // A node at depth 4 is still logged but its children are not, so at most five levels
            // appear.
            if (depth > 3)
            {
                return;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Dump(t.GetChild(i), depth + 1, mark);
            }
        }

        /// <summary>
        /// Clears only per-root state. The field cache, _mapRoot, the rim sprite, the dump flag and
        /// the saved original-look values stay.
        /// </summary>
        private static void Forget()
        {
            _rounded = false;
            _clip = null;
            _rootImage = null;
            _origSprite = null;
            _rimGo = null;
            _vanillaBiome = null;
            _biomeTextProp = null;
            _biomeLooked = false;
            _biome = null;
            _biomePlate = null;
            _wind = null;
            _windImage = null;
            _windLooked = false;
            _saved = false;
        }

        /// <summary>
        /// Meant to be called repeatedly. It does nothing until Minimap.instance exists and the
        /// configured field resolves to a RectTransform.
        /// </summary>
        public static void Apply()
        {
            Minimap mm = Minimap.instance;
            if (mm == null)
            {
                return;
            }

            string want = VeldeVelPlugin.MinimapField.Value;
            // A missing field is warned once per name. Later calls return quietly until the
            // configured name changes.
            if (want != _name)
            {
                _name = want;
                _field = AccessTools.Field(typeof(Minimap), want);
                if (_field == null)
                {
                    VeldeVelPlugin.Log.LogWarning("Minimap field not found: " + want);
                }
            }
            if (_field == null)
            {
                return;
            }
            object o = _field.GetValue(mm);
            // The field may hold a Component or a GameObject; either way, a transform that is not
            // a RectTransform ends the call.
            var rt = (o as Component)?.transform ?? (o as GameObject)?.transform as RectTransform;
            if (!(rt is RectTransform small))
            {
                return;
            }

            // The cast compares the raw reference, while the second test uses Unity's equality,
            // which is true for a destroyed object. Together they mean an old root existed and was
            // destroyed, so every cached per-root reference is dropped.
            if ((object)_mapRoot != null && _mapRoot == null)
            {
                Forget();
            }
            _mapRoot = small;
            if (VeldeVelPlugin.LogHudTree.Value)
            {
                DumpOnce(small);
            }

            // RoundMap must run before SetDisabled and the label updates, because they need
            // _rounded and the rim to exist.
            bool round = VeldeVelPlugin.RoundMinimap.Value;
            if (round)
            {
                RoundMap(small);
            }
            // Reverts to the original look when extras are off or rounding is turned off. That
            // only has an effect if the map was rounded earlier.
            SetDisabled(Bisect.MapExtrasOff || !round);

            if (!Bisect.MapExtrasOff)
            {
                // The arrow is switched off below while extras are off, and back on here.
                if (_windImage != null)
                {
                    Tx.Enabled(_windImage, true);
                }
                UpdateBiome(small);
                UpdateWind(small);
            }
            else
            {
                if (_vanillaBiome != null)
                {
                    Tx.Enabled(_vanillaBiome, true);
                }
                if (_biome != null)
                {
                    Tx.Enabled(_biome, false);
                }
                if (_windImage != null)
                {
                    Tx.Enabled(_windImage, false);
                }
            }

            // The snapshot is taken before any move below, so it holds the game's own layout.
            if (!_saved)
            {
                _aMin = small.anchorMin;
                _aMax = small.anchorMax;
                _pivot = small.pivot;
                _pos = small.anchoredPosition;
                _scale = small.localScale;
                _saved = true;
            }

            if (VeldeVelPlugin.MoveMinimap.Value && !Bisect.MinimapHome)
            {
                Vector2 br = new Vector2(1f, 0f);
                // The current rect size is taken before re-anchoring and reapplied after, so
                // changing anchors to the corner keeps the map's size.
                if (small.anchorMin != br || small.anchorMax != br || small.pivot != br)
                {
                    Vector2 keep = small.rect.size;
                    Tx.Anchors(small, br, br, br);
                    Tx.Size(small, keep);
                }
                Tx.Anchored(small, new Vector2(-VeldeVelPlugin.Edge(VeldeVelPlugin.MinimapMargin), VeldeVelPlugin.BottomMargin.Value));
                // The scale is clamped to 0.3..2, e.g. a configured 2.5 becomes 2.
                float ms = Mathf.Clamp(VeldeVelPlugin.MapScale.Value, 0.3f, 2.0f);
                Tx.Scale(small, new Vector3(ms, ms, 1f));
                return;
            }

            // Only anchorMin and position are compared. When either differs, all saved layout
            // values are written back, with sizeDelta set to the current rect size.
            if (small.anchorMin != _aMin || small.anchoredPosition != _pos)
            {
                Vector2 keep = small.rect.size;
                small.anchorMin = _aMin;
                small.anchorMax = _aMax;
                small.pivot = _pivot;
                small.sizeDelta = keep;
                small.anchoredPosition = _pos;
            }
            Tx.Scale(small, _scale);
        }
    }
}
