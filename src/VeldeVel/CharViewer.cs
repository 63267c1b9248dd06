using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// A live 3D view of the player's own model, drawn into a plate on the
    /// inventory panel so the equipped set shows on the body the way it does in
    /// play. It is a copy of the player's model, not the player: its own
    /// behaviours are switched off and it is kept out of the game's lists.
    /// </summary>
    internal static class CharViewer
    {
        /// <summary>
        /// The copy stands far above the world at this spot, and the camera, the front light and
        /// every aim point are placed relative to it.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(0f, 6000f, 0f);
        private static int _layer = -1;
        // Zoom and pan of the view; each shape has its own home values.
        private static readonly Vector2 HomePan = new Vector2(0f, 0.62f);   // map fraction: the centre line ≈ the figure's chest
        private static float _dist = HomeDist;
        private static Vector2 _pan = HomePan;
        private const float HomeDist = 1.55f;        // so the helmet sits near the top and there is room to turn round

        private static GameObject _model;
        private static VisEquipment _vis;
        private static Camera _cam;
        private static Light _key, _fill, _front, _back;
        private static RenderTexture _rt;
        private static RectTransform _frame;
        private static RawImage _img;
        private static RectTransform _circle, _rim;
        private static Component[] _name;

        private static float _yaw;                  // about the model's own up axis
        private static float _nextSync;
        private static float _lastX;
        private static bool _drag, _panning;
        private static Vector2 _lastMid;
        private static bool _shown;                 // only render while someone can see it
        private static bool _failed;

        // Whether a screen point is over the visible view.
        public static bool Over(Vector2 p)
        {
            if (!_shown || _frame == null || !_frame.gameObject.activeInHierarchy) return false;
            Canvas c = FrameCanvas();
            // Only a screen-space-overlay canvas hit-tests with a null camera. Every other mode
            // needs its root canvas's world camera.
            Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(_frame, p, cam) && !Covered();
        }

        // ----------------------------------------------------------- lifecycle

        /// <summary>
        /// Put a figure on the picture before it is first seen. Making a player
        /// prefab, its equipment, and the first render is a burst of work that
        /// would otherwise happen on opening the window. Done once the world
        /// exists, there is a character to copy, and nobody is looking yet.
        /// </summary>
        public static void Prewarm()
        {
            // This runs once. It is skipped after a failure, once a model exists, or with the
            // option off.
            if (_failed || _model != null || !VeldeVelPlugin.CharacterViewer.Value) return;
            if (!EnsureModel()) return;
            EnsureCamera(new Vector2(240f, 360f));
            Aim();
            _model.transform.SetPositionAndRotation(Spot, Quaternion.Euler(0f, _yaw, 0f));
            try { _cam.Render(); } catch { }
            // The camera and animators are left off after this render, so nothing costs anything
            // until the view is shown.
            if (_cam.enabled) _cam.enabled = false;
            for (int i = 0; i < Anims.Count; i++)
                if (Anims[i] != null && Anims[i].enabled) Anims[i].enabled = false;
        }

        public static void Hide()
        {
            if (!_shown) return;
            _shown = false;
            if (_cam != null) _cam.enabled = false;
            for (int i = 0; i < Anims.Count; i++)
                if (Anims[i] != null && Anims[i].enabled) Anims[i].enabled = false;
            if (_frame != null) _frame.gameObject.SetActive(false);
            _drag = _panning = false;
        }

        // ---------------------------------------------------------- geometry

        /// <summary>Round frame by default.</summary>
        public static void Layout(RectTransform panel, Rect view)
        {
            Layout(panel, view, true);
        }

        public static void Layout(RectTransform panel, Rect view, bool round)
        {
            if (_failed || Player.m_localPlayer == null) { Hide(); return; }
            // The plate is rebuilt when the panel changes. Clearing _name makes the nameplate be
            // built again under the new frame.
            if (_frame == null || _frame.parent != panel)
            {
                if (_frame != null) UnityEngine.Object.Destroy(_frame.gameObject);
                _name = null;
                GameObject go = new GameObject("RH_CharacterView", typeof(RectTransform));
                go.transform.SetParent(panel, false);
                _frame = (RectTransform)go.transform;
                // Anchoring at the panel's pivot makes the anchored position of view.center
                // relative to that pivot.
                _frame.anchorMin = _frame.anchorMax = panel.pivot;
                _frame.pivot = new Vector2(0.5f, 0.5f);

                // Square transparent plate that takes the pointer; the circle
                // inside is where the model renders and where the mask is
                // applied. Nothing of the window square shows around it.
                Graphic plate = go.AddComponent<Image>();
                // Fully transparent, but with raycastTarget on it still catches clicks, scrolls
                // and drags over the whole square.
                plate.color = new Color(0f, 0f, 0f, 0f);
                plate.raycastTarget = true;

                GameObject c = new GameObject("Portrait", typeof(RectTransform));
                c.transform.SetParent(go.transform, false);
                _circle = (RectTransform)c.transform;
                _circle.anchorMin = _circle.anchorMax = new Vector2(0.5f, 1f);  // top of the plate...
                _circle.pivot = new Vector2(0.5f, 1f);                          // ...hanging from its top edge
                Image circle = c.AddComponent<Image>();
                circle.sprite = FoodLayout.SharedCircle();
                circle.raycastTarget = false;
                Mask mask = c.AddComponent<Mask>();
                mask.showMaskGraphic = false;       // cuts the pixels, shows nothing itself
                _mask = mask;
                _maskImg = circle;

                GameObject pic = new GameObject("Picture", typeof(RectTransform));
                pic.transform.SetParent(c.transform, false);
                RectTransform p = (RectTransform)pic.transform;
                p.anchorMin = Vector2.zero; p.anchorMax = Vector2.one; p.offsetMin = p.offsetMax = Vector2.zero;
                _img = pic.AddComponent<RawImage>();
                _img.raycastTarget = false;

                GameObject r = new GameObject("Rim", typeof(RectTransform));
                r.transform.SetParent(go.transform, false);
                _rim = (RectTransform)r.transform;
                _rim.anchorMin = _rim.anchorMax = new Vector2(0.5f, 1f);
                _rim.pivot = new Vector2(0.5f, 0.5f);
                Image rim = r.AddComponent<Image>();
                rim.sprite = Skin.Load("map_rim") ?? MinimapMover.RimSprite();
                rim.preserveAspect = true;
                rim.raycastTarget = false;
                GameObject riv = new GameObject("Rivets", typeof(RectTransform));
                riv.transform.SetParent(r.transform, false);
                RectTransform rivp = (RectTransform)riv.transform;
                rivp.anchorMin = Vector2.zero; rivp.anchorMax = Vector2.one; rivp.offsetMin = rivp.offsetMax = Vector2.zero;
                MapRivets rivets = riv.AddComponent<MapRivets>();
                riv.AddComponent<MapStuds>().Fallback = rivets;
            }

            Tx.Active(_frame.gameObject, true);
            Tx.Last(_frame);
            Tx.Anchored(_frame, view.center);
            Tx.Size(_frame, view.size);

            // The two shapes frame the figure differently and hold it in
            // different places, so each comes back to its own home view
            // whenever the shape changes — the head sat at the bottom of the
            // round one if zoom and pan carried over from the square.
            if (!_modeSet || _round != round)
            {
                _modeSet = true;
                _round = round;
                _yaw = 0f;
                _dist = round ? HomeDist : 4.4f;
                _pan = round ? HomePan : Vector2.zero;
            }
            if (_mask != null && _mask.enabled != round) _mask.enabled = round;      // round crops it, square shows all of it
            if (_maskImg != null && _maskImg.enabled != round) _maskImg.enabled = round;
            if (_rim != null) Tx.Active(_rim.gameObject, round);
            // The round view has a dark backdrop behind the figure; the square
            // one is clear.
            if (_cam != null)
            {
                Color backColor = round
                    ? new Color(0.11f, 0.095f, 0.08f, 1f)
                    : new Color(0f, 0f, 0f, 0f);
                if (_cam.backgroundColor != backColor) _cam.backgroundColor = backColor;
            }

            // f is the circle's diameter: the view's width or its height less 11.7, whichever is
            // smaller, but never under 40. For 240×360 that gives min(240, 348.3) = 240. In the
            // square shape it is 0, and the circle takes the whole view.
            float f = round ? Mathf.Max(40f, Mathf.Min(view.width, view.height - 11.7f)) : 0f;
            Tx.Size(_circle, round ? new Vector2(f, f) : view.size);
            Tx.Anchored(_circle, Vector2.zero);
            // With f = 240, rimD = 2 × 119 / 0.9537366 ≈ 249.6. The rim is centred half a diameter
            // down, on the circle's centre.
            float rimD = 2f * (f * 0.5f - 1f) / 0.9537366f;
            Tx.Size(_rim, new Vector2(rimD, rimD));
            Tx.Anchored(_rim, new Vector2(0f, -f * 0.5f));

            if (!EnsureModel()) { Hide(); return; }
            if (_name == null)
            {
                InventoryGui inv = InventoryGui.instance;
                // The private name label is read by reflection and used as the style source. If
                // the field or the GUI is absent, this stays null.
                Component head = inv != null ? AccessTools.Field(typeof(InventoryGui), "m_playerName")?.GetValue(inv) as Component : null;
                _name = GameText.Shadowed(_frame, 20f, new Color(1f, 0.72f, 0.30f, 1f), true, head);
            }
            if (_name != null) for (int i = 0; i < _name.Length; i++) Tx.Active(_name[i].gameObject, round);
            if (_name != null && round)
            {
                Vector2 top = new Vector2(0.5f, 1f);     // below the circled name
                for (int i = 0; i < _name.Length; i++)
                {
                    RectTransform t = (RectTransform)_name[i].transform;
                    if (t.anchorMin != top) t.anchorMin = top;
                    if (t.anchorMax != top) t.anchorMax = top;
                }
                // The name sits 2.6 above the circle's lower edge. With f = 240 that is y = -237.4
                // from the top.
                GameText.Place(_name, new Vector2(0f, -f + 2.6f), Player.m_localPlayer.GetPlayerName(), view.width, 20f, new Color(1f, 0.72f, 0.30f, 1f));
                GameText.KeepLast(_name);
            }
            EnsureCamera(view.size);

            _shown = true;
            // Zeroing _nextSync makes the next Tick copy the gear at once.
            if (!_model.activeSelf) { _model.SetActive(true); _nextSync = 0; }
            Aim();
            for (int i = 0; i < Anims.Count; i++)
                if (Anims[i] != null && !Anims[i].enabled) Anims[i].enabled = true;
            if (_cam.enabled) _cam.enabled = false;         // rendered on the show cadence below, not every update
        }

        private static bool _modeSet;
        private static bool _round = true;

        // ------------------------------------------------------------- show

        private static Mask _mask;
        private static Image _maskImg;

        private const float NameH = 26f;

        private static Canvas _cv;
        private static RectTransform _cvFor;
        /// <summary>
        /// True while the inventory's split dialog is open over the view, so
        /// clicks meant for it do not spin, drag or reset the figure.
        /// </summary>
        private static bool Covered()
        {
            InventoryGui inv = InventoryGui.instance;
            SplitDialog split = inv != null ? inv.m_splitDialog : null;
            if (split != null && split.gameObject.activeInHierarchy) return true;
            return false;
        }

        private static Canvas FrameCanvas()
        {
            // The canvas is cached per frame object and looked up again when the frame is replaced
            // or the canvas is gone.
            if (_cvFor != _frame || _cv == null) { _cvFor = _frame; _cv = _frame != null ? _frame.GetComponentInParent<Canvas>() : null; }
            return _cv;
        }
        private static FieldInfo[] _fields;
        private static MethodInfo _updateVisuals;

        private static float _nextShot;

        // Draws the picture every frame while the pointer is over it, and about
        // twenty times a second otherwise.
        private static void Shoot()
        {
            if (_cam == null || _cam.targetTexture == null) return;
            if (!(HoverTips.Pointer(out Vector2 p) && Over(p)) && Time.unscaledTime < _nextShot) return;
            // A 0.05 s gap gives twenty renders a second when the pointer is away.
            _nextShot = Time.unscaledTime + 0.05f;
            RenderTexture target = _cam.targetTexture;
            // Max(1) keeps a zero-height texture from dividing by zero.
            float aspect = target.width / (float)Mathf.Max(1, target.height);
            if (Mathf.Abs(_cam.aspect - aspect) > 0.001f) _cam.aspect = aspect;
            try { _cam.Render(); } catch { }
        }

        /// <summary>
        /// The portrait redraws on its own timer, not with the UI; while the
        /// pointer is over it, it is drawn every frame so a spin or a pan
        /// follows the mouse without lag.
        /// </summary>
        public static void Tick()
        {
            if (!_shown || _model == null || _frame == null) return;
            Shoot();
            // Equipment is compared every half second, not every frame.
            if (Time.unscaledTime >= _nextSync) { _nextSync = Time.unscaledTime + 0.5f; Sync(); }

            if (HoverTips.Pointer(out Vector2 mp))
            {
                Canvas cv = FrameCanvas();
                Camera cam = cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.rootCanvas.worldCamera : null;
                bool over = RectTransformUtility.RectangleContainsScreenPoint(_frame, mp, cam) && !Covered();
                // A right click over the view restores the home view of the current shape.
                if (over && HoverTips.Down(1)) { _yaw = 0f; _dist = _round ? HomeDist : 4.4f; _pan = _round ? HomePan : Vector2.zero; }
                InventoryGui invg = InventoryGui.instance;
                // An item just dropped this frame, or one still being dragged, must not start a
                // spin.
                bool dragging = HoverTips.DropFrame == Time.frameCount || (invg != null && HoverTips.Dragging(invg));  // a grabbed piece is moving, not the figure
                bool onName = _name != null && _name[1] != null && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_name[1].transform, mp, cam);
                // This comes first, so a click on the name resets the view rather than starting a
                // drag.
                if (HoverTips.LeftClick() && onName && !dragging && _round) { _yaw = 0; _dist = HomeDist; _pan = HomePan; }   // the nameplate resets too, like the map
                else if (HoverTips.LeftClick() && over && !dragging) { _drag = true; _lastX = mp.x; _lastMid = mp; }
                if (_drag)
                {
                    if (!HoverTips.LeftHeld() || Covered()) _drag = false;
                    else
                    {
                        // Each pixel across turns 0.6°, so 100 px spins the figure 60°.
                        _yaw -= (mp.x - _lastX) * 0.6f;
                        _lastX = mp.x;
                        // Moving the mouse up or down while dragging moves the
                        // view, scaled to the height the picture is drawn at.
                        float h = _frame.rect.height * _frame.lossyScale.y;
                        // This uses the same pixel-to-metre scale as the middle-button pan, but
                        // moves only up and down.
                        _pan.y = Mathf.Clamp(_pan.y - (mp.y - _lastMid.y) * _dist * 0.47f / Mathf.Max(1f, h), -1.3f, 1.3f);
                        _lastMid = mp;
                    }
                }
                float wheel = over ? HoverTips.Scroll() : 0f;
                // Each notch brings the camera 12% closer or moves it 12% away, within 1.1 to 7.
                // For example, 1.55 becomes 1.364.
                if (Mathf.Abs(wheel) > 0.001f) _dist = Mathf.Clamp(_dist * (wheel > 0f ? 0.88f : 1.12f), 1.1f, 7f);
                if (HoverTips.Down(2) && over) { _panning = true; _lastMid = mp; }
                if (_panning)
                {
                    if (!HoverTips.Held(2)) _panning = false;
                    else
                    {
                        float h = _frame.rect.height * _frame.lossyScale.y;
                        // At dist 1.55 on a 360 px-high frame, k ≈ 0.002, so 100 px pans about 0.2
                        // m. Zooming in slows the pan.
                        float k = _dist * 0.47f / Mathf.Max(1f, h);   // map mouse pixels to metres at the figure
                        Vector2 step = mp - _lastMid;
                        _pan += new Vector2(step.x * k, -step.y * k);   // drag down brings the lower part up
                        _pan = new Vector2(Mathf.Clamp(_pan.x, -1.5f, 1.5f), Mathf.Clamp(_pan.y, -1.3f, 1.3f));
                        _lastMid = mp;
                    }
                }
            }

            Aim();
            // Yaw is applied to the model, not the camera, so the lights stay fixed while the
            // figure turns.
            _model.transform.SetPositionAndRotation(Spot, Quaternion.Euler(0f, _yaw, 0f));
            BiomeGlow();
        }

        // The backlight carries the biome: it eases between biome colours
        // rather than snapping, and turns bluer at night.
        private static UnityEngine.Color _glow = new UnityEngine.Color(0.75f, 0.85f, 1f);
        private static UnityEngine.Color BiomeColour(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows:       return new Color(0.62f, 1.00f, 0.45f);
                case Heightmap.Biome.BlackForest:   return new Color(0.20f, 0.62f, 0.32f);
                case Heightmap.Biome.Swamp:         return new Color(0.55f, 0.60f, 0.25f);
                case Heightmap.Biome.Mountain:      return new Color(0.72f, 0.88f, 1.00f);
                case Heightmap.Biome.Plains:        return new Color(1.00f, 0.82f, 0.40f);
                case Heightmap.Biome.Ocean:         return new Color(0.30f, 0.62f, 1.00f);
                case Heightmap.Biome.DeepNorth:     return new Color(0.70f, 0.95f, 1.00f);
                case Heightmap.Biome.AshLands:      return new Color(1.00f, 0.28f, 0.12f);
                case Heightmap.Biome.Mistlands:     return new Color(0.65f, 0.45f, 1.00f);
                default:                            return new Color(0.75f, 0.85f, 1f);
            }
        }
        private static float _glowAt;
        private static void BiomeGlow()
        {
            if (_back == null) return;
            Player pl = Player.m_localPlayer;
            if (pl == null) return;
            UnityEngine.Color tgt = BiomeColour(pl.GetCurrentBiome());
            bool night = false;
            // If the night check throws, the light stays at its day look.
            try { night = EnvMan.IsNight(); } catch { }
            if (night) tgt = UnityEngine.Color.Lerp(tgt, new UnityEngine.Color(0.35f, 0.45f, 0.9f), 0.35f);
            // dt is capped at 0.2 s, so after a pause the colour moves at most 60% of the way in
            // one step. At 60 fps it moves about 5% a frame.
            float dt = Mathf.Clamp(Time.unscaledTime - _glowAt, 0f, 0.2f);
            _glowAt = Time.unscaledTime;
            _glow = UnityEngine.Color.Lerp(_glow, tgt, dt * 3f);
            UnityEngine.Color col = _glow;
            if (_back.color != col) _back.color = col;
            // Nights also dim the backlight from 1.25 to 0.9.
            float want = night ? 0.9f : 1.25f;
            if (!Mathf.Approximately(_back.intensity, want)) _back.intensity = want;
            // The fill carries a little of the biome's hue too.
            if (_fill != null)
            {
                UnityEngine.Color fillCol = UnityEngine.Color.Lerp(new UnityEngine.Color(0.62f, 0.7f, 0.85f), _glow, 0.3f);
                if (_fill.color != fillCol) _fill.color = fillCol;
            }
        }

        internal static int Layer()
        {
            // The choice is made once and cached. The highest layer with no name from 31 down to 8
            // is taken, because layers 0 to 7 belong to Unity. If every layer has a name, 31 is
            // shared.
            if (_layer >= 0) return _layer;
            for (int i = 31; i >= 8; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) { _layer = i; return i; }
            _layer = 31;
            return _layer;
        }

        private static bool EnsureModel()
        {
            if (_model != null) return true;
            Player pl = Player.m_localPlayer;
            GameObject prefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
            if (pl == null || prefab == null) return false;
            try
            {
                // The list is emptied first, so it holds only the animators of this copy.
                Anims.Clear();
                // Instantiating a ZNetView registers it with the game; this
                // keeps the copy out of the network.
                ZNetView.m_forceDisableInit = true;
                try { _model = UnityEngine.Object.Instantiate(prefab, Spot, Quaternion.identity); }
                finally { ZNetView.m_forceDisableInit = false; }
                _model.name = "RH_CharacterViewModel";
                // Logically a different character; physically it stays put.
                Character copy = _model.GetComponent<Character>();
                (AccessTools.Field(typeof(Character), "s_characters")?.GetValue(null) as System.Collections.IList)?.Remove(copy);
                (AccessTools.Field(typeof(Player), "s_players")?.GetValue(null) as System.Collections.IList)?.Remove(copy as Player);
                // The Rigidbody is found by type name and destroyed so the copy hangs in place
                // without physics.
                Component body = _model.GetComponent("Rigidbody");
                if (body != null) UnityEngine.Object.Destroy(body);

                // Collision, locomotion, music, hit reactions: all off, the
                // copy never lives in the world. Animators keep running (that
                // is the point) but nothing of a body's own behaviour does.
                foreach (Component comp in _model.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null) continue;
                    string t = comp.GetType().Name;
                    if (t.EndsWith("Collider")) { try { AccessTools.Property(comp.GetType(), "enabled")?.SetValue(comp, false, null); } catch { } }
                    else if (t == "Animator")
                    {
                        Behaviour a = comp as Behaviour;
                        if (a != null) Anims.Add(a);
                        // On a CULLED renderer its per-frame cost is zero, so the
                        // pose would sit frozen from the frame it came into view.
                        // Always, instead: it draws far from everything anyway.
                        PropertyInfo mode = AccessTools.Property(comp.GetType(), "updateMode");
                        try { if (mode != null) mode.SetValue(comp, Enum.ToObject(mode.PropertyType, 2), null); } catch { }
                    }
                    else if (t == "AudioSource") { Behaviour a = comp as Behaviour; if (a != null) a.enabled = false; }
                    else if (comp is MonoBehaviour m && !(m is VisEquipment)) m.enabled = false;
                }

                _vis = _model.GetComponent<VisEquipment>();
                _yaw = 0;
                // This is the first Sync. It runs before the warm-up, so the animators settle with
                // the gear already attached.
                Sync();                             // copies the equipment fields and rebuilds the attachments
                // Run the animators ahead, forty steps of a quarter second, so
                // the first frame someone sees is already settled.
                foreach (Component p in _model.GetComponentsInChildren<Component>(true))
                {
                    if (p == null || p.GetType().Name != "Animator") continue;
                    MethodInfo upd = AccessTools.Method(p.GetType(), "Update", new Type[] { typeof(float) });
                    // 40 steps of 0.25 s make ten seconds of animation time. The first exception
                    // stops that animator's warm-up only.
                    for (int k = 0; k < 40 && upd != null; k++) { try { upd.Invoke(p, new object[] { 0.25f }); } catch { break; } }
                }
                return true;
            }
            catch (Exception e)
            {
                VeldeVelPlugin.Log.LogWarning("Character viewer could not be made, it stays off: " + e);
                // _failed never clears. Every public entry point checks it, so one failure turns
                // the viewer off for the rest of the session.
                _failed = true;
                if (_model != null) UnityEngine.Object.Destroy(_model);
                _model = null;
                return false;
            }
        }

        private static readonly List<Transform> ModelParts = new List<Transform>();
        private static readonly List<Behaviour> Anims = new List<Behaviour>();

        // The equipment fields copied from the player, field by field.
        private static readonly string[] Copy = {
            "m_leftItem","m_rightItem","m_chestItem","m_legItem","m_helmetItem","m_shoulderItem","m_beardItem","m_hairItem",
            "m_utilityItem","m_leftBackItem","m_rightBackItem","m_trinketItem","m_shoulderItemVariant","m_leftItemVariant","m_leftBackItemVariant",
            "m_rightItemQuality","m_rightBackItemQuality","m_shoulderItemQuality","m_leftItemQuality","m_leftBackItemQuality",
            "m_modelIndex","m_skinColor","m_hairColor"
        };

        /// <summary>
        /// Copy the player's equipment onto the viewer's copy of the model, and
        /// keep every part of it on the viewer's own layer.
        /// </summary>
        private static void Sync()
        {
            Player pl = Player.m_localPlayer;
            VisEquipment src = pl != null ? pl.GetComponent<VisEquipment>() : null;
            if (src == null || _vis == null) return;

            // Compare first, rebuild only on a real change.
            bool dirty = false;
            if (_fields == null)
            {
                var val = new List<FieldInfo>();
                // The field list is resolved once. Names this build of VisEquipment lacks are
                // skipped, not thrown on.
                for (int i = 0; i < Copy.Length; i++) { FieldInfo f = AccessTools.Field(typeof(VisEquipment), Copy[i]); if (f != null) val.Add(f); }
                _fields = val.ToArray();
            }
            for (int i = 0; i < _fields.Length; i++)
            {
                object a = _fields[i].GetValue(src), b = _fields[i].GetValue(_vis);
                // object.Equals compares boxed values and nulls, so an unchanged item never
                // triggers a rebuild.
                if (!object.Equals(a, b)) { _fields[i].SetValue(_vis, a); dirty = true; }
            }
            if (dirty)
            {
                if (_updateVisuals == null) _updateVisuals = AccessTools.Method(typeof(VisEquipment), "UpdateVisuals");
                try { _updateVisuals?.Invoke(_vis, null); } catch { }
            }
            // The layer is reapplied on every Sync, because attachments rebuilt by UpdateVisuals
            // come in on their own layers and the camera would not see them.
            int l = Layer();
            _model.GetComponentsInChildren(true, ModelParts);
            foreach (Transform t in ModelParts)
                if (t.gameObject.layer != l) t.gameObject.layer = l;
            // The list is reused to avoid allocating on each call. Clearing it keeps the
            // transforms from being held between calls.
            ModelParts.Clear();
        }

        private static void EnsureCamera(Vector2 size)
        {
            int layer = Layer();
            if (_cam == null)
            {
                GameObject go = new GameObject("RH_CharacterViewCamera");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _cam = go.AddComponent<Camera>();
                _cam.clearFlags = CameraClearFlags.SolidColor;
                _cam.backgroundColor = new Color(0.11f, 0.095f, 0.08f, 1f);   // the backdrop behind the figure
                _cam.cullingMask = 1 << layer;
                _cam.fieldOfView = NameH;
                _cam.nearClipPlane = 0.1f;
                _cam.farClipPlane = 30f;
                _cam.depth = -50;
                _cam.allowHDR = false;
                _cam.allowMSAA = false;
                _cam.enabled = false;

                _key = MakeLight(go.transform, new Color(1f, 0.93f, 0.82f), 1.15f, Quaternion.Euler(25f, 200f, 0f), layer);
                _fill = MakeLight(go.transform, new Color(0.62f, 0.70f, 0.85f), 0.6f, Quaternion.Euler(10f, 140f, 0f), layer);
                _front = MakeLight(go.transform, new Color(1f, 0.92f, 0.80f), 1.6f, Quaternion.identity, layer);
                _front.type = LightType.Point; _front.range = 7f;
                // A point light hanging close in front of the body, which only
                // the viewer's own layer can see. It is unparented so it stays
                // at the spot rather than following the camera.
                _front.transform.SetParent(null, true);
                UnityEngine.Object.DontDestroyOnLoad(_front.gameObject);
                _front.transform.position = Spot + new Vector3(0.5f, 1.7f, 1.6f);
                _back = MakeLight(go.transform, new Color(0.75f, 0.85f, 1f), 0.7f, Quaternion.Euler(15f, 20f, 0f), layer);
                // Removing before adding keeps one subscription even if a camera is ever made
                // twice.
                Camera.onPreCull -= LightsFor;
                Camera.onPreCull += LightsFor;
            }
            // The texture is drawn at up to twice the UI size, with neither side over 640 px. For
            // 240×360 the factor is min(2, 2.667, 1.778) = 1.778, giving 427×640.
            float quality = Mathf.Min(2f, 640f / Mathf.Max(1f, size.x), 640f / Mathf.Max(1f, size.y));
            int w = Mathf.Max(64, Mathf.RoundToInt(size.x * quality)), h = Mathf.Max(64, Mathf.RoundToInt(size.y * quality));
            if (_rt == null || _rt.width != w || _rt.height != h)
            {
                // The target is detached before the old texture is released, so the camera never
                // holds a destroyed texture.
                if (_rt != null) { _cam.targetTexture = null; _rt.Release(); UnityEngine.Object.Destroy(_rt); }
                _rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { name = "RH_CharacterView" };
                _rt.Create();
                _cam.targetTexture = _rt;
                _cam.aspect = w / (float)h;
            }
            if (_img != null && _img.texture != _rt) _img.texture = _rt;
        }

        // Zoom and pan only — which way the figure faces is set on the model.
        private static void Aim()
        {
            if (_cam == null) return;
            // The aim point is 0.95 m above the spot, moved by the pan.
            Vector3 target = Spot + new Vector3(_pan.x, 0.95f + _pan.y, 0f);
            // The camera stands _dist in front of the aim point and 5% of _dist above it. At dist
            // 1.55 that is 1.55 m out and about 0.08 m up.
            _cam.transform.position = target + new Vector3(0f, 0.05f * _dist, _dist);
            _cam.transform.LookAt(target);
        }

        // The viewer's lights are on only while this camera renders.
        private static void LightsFor(Camera c)
        {
            // This runs for every camera's pre-cull. The viewer's lights switch on only for the
            // viewer camera and off again for the game's own cameras.
            bool on = c != null && c == _cam;
            if (_key != null && _key.enabled != on) _key.enabled = on;
            if (_fill != null && _fill.enabled != on) _fill.enabled = on;
            if (_front != null && _front.enabled != on) _front.enabled = on;
            if (_back != null && _back.enabled != on) _back.enabled = on;
        }

        private static Light MakeLight(Transform parent, Color c, float intensity, Quaternion rot, int layer)
        {
            GameObject go = new GameObject("RH_ViewLight");
            go.transform.SetParent(parent, false);
            go.transform.rotation = rot;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.color = c;
            l.intensity = intensity;
            l.cullingMask = 1 << layer;
            // Our own lights are there to light the portrait, not to cast
            // shadows: a shadow pass nobody can see is pure cost.
            l.shadows = LightShadows.None;
            // Lights start off, and LightsFor turns them on only for the viewer camera.
            l.enabled = false;
            return l;
        }
    }
}
