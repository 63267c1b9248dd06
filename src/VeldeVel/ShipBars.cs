/*
 * Draws health bars over nearby ships on the HUD canvas. The Ship.Awake patch feeds Woke, which
 * adds ships to a known set; Tick, run each frame, keeps that set current, builds one bar per
 * active ship through Make and then places, scales and fills it. Bars whose ship is gone or
 * inactive are destroyed at the end of each Tick. The rounded pill sprite is built once and shared
 * by every bar and by callers of Pill.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // Enemy style health bars over ships. Bars are parented to the game's Canvas so a screen resolution change is not a problem.
    internal static class ShipBars
    {
        /// <summary>
        /// Bar per ship. Entries are created lazily in Tick and removed once their ship leaves the
        /// Ships list.
        /// </summary>
        private static readonly Dictionary<Ship, Bar> Bars = new Dictionary<Ship, Bar>();
        /// <summary>
        /// Active ships that still exist, rebuilt from Known at most every 0.5s. Between rebuilds
        /// Tick reuses the previous list.
        /// </summary>
        private static readonly List<Ship> Ships = new List<Ship>();
        /// <summary>
        /// Scratch list, so Bars is not changed while it is being enumerated.
        /// </summary>
        private static readonly List<Ship> Gone = new List<Ship>();
        private static readonly HashSet<Ship> Known = new HashSet<Ship>();
        /// <summary>
        /// Scratch list of destroyed ships, removed from Known after the loop that finds them.
        /// </summary>
        private static readonly List<Ship> Lost = new List<Ship>();
        // tracked at wake (Ship.Awake patch) so a full scan of every loaded ship is unnecessary
        internal static void Woke(Ship s) { if (s != null) Known.Add(s); }
        /// <summary>
        /// Unscaled-time deadlines for the 0.5s list refresh and the 10s full scan.
        /// </summary>
        private static float _lookAt, _scanAt;
        private static RectTransform _root;
        private static Sprite _white;
        private static Canvas _canvas;
        private static RectTransform _canvasFor;
        private static Camera _cam;
        private static GameCamera _camFor;
        /// <summary>
        /// Bar width and height in canvas units, and the show distance in world units.
        /// </summary>
        private const float W = 110, H = 4.5f, Range = 20;
        private static Func<Vector3, Vector3, int, bool> _linecast;
        private static bool _castLooked;
        private static int _blockMask;

        /// <summary>
        /// Returns the live set itself, so callers see later additions and removals.
        /// </summary>
        internal static HashSet<Ship> All { get { return Known; } }
        internal static Sprite Pill() { if (_white == null) MakePill(); return _white; }

        // line of sight test so a ship behind a hill does not keep its bar
        internal static bool Hidden(Vector3 from, Vector3 to)
        {
            // Runs once. It looks up Physics.Linecast(Vector3, Vector3, int) by reflection and
            // binds it to a delegate, then builds a mask from four named layers. On any exception
            // it logs and leaves the delegate null.
            if (!_castLooked) { _castLooked = true; try { var l = TypeCache.ByName("UnityEngine.Physics"); var m = l != null ? AccessTools.Method(l, "Linecast", new[] { typeof(Vector3), typeof(Vector3), typeof(int) }) : null; if (m != null) _linecast = (Func<Vector3, Vector3, int, bool>)Delegate.CreateDelegate(typeof(Func<Vector3, Vector3, int, bool>), m); _blockMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece"); } catch (Exception e) { VeldeVelPlugin.Log.LogInfo("Ship bars: no line of sight test (" + e.Message + ")"); } }
            // With no delegate or an empty mask, nothing is ever treated as hidden.
            if (_linecast == null || _blockMask == 0) return false;
            // A linecast that throws disables the test for all later calls.
            try { return _linecast(from, to, _blockMask); } catch { _linecast = null; return false; }
        }

        internal static void Tick()
        {
            var mode = VeldeVelPlugin.ShipBarsMode.Value;
            var hud = Hud.instance;
            var p = Player.m_localPlayer;
            var gc = GameCamera.instance;
            // Caches the Camera component and fetches it again only when the GameCamera instance
            // changes.
            if (gc != null && (gc != _camFor || _cam == null)) { _camFor = gc; _cam = gc.GetComponent<Camera>(); }
            var cam = gc != null ? _cam : Camera.main;
            // Any missing piece hides the existing bars without destroying them, so they return
            // intact later.
            if (mode == VeldeVelPlugin.ShipBarMode.Off || hud == null || p == null || cam == null || MiberiaController.HudHiddenNow()) { HideAll(); return; }

            if (Time.unscaledTime >= _lookAt)
            {
                _lookAt = Time.unscaledTime + 0.5f;
                // Awake-tracked ships are the cheap path, but the belt and braces full scan is capped at once per 10s
                if (Time.unscaledTime >= _scanAt) { _scanAt = Time.unscaledTime + 10f; foreach (var s in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None)) if (s != null) Known.Add(s); }
                Ships.Clear(); Lost.Clear();
                foreach (var s in Known)
                {
                    if (s == null) { Lost.Add(s); continue; }
                    if (s.gameObject.activeInHierarchy) Ships.Add(s);
                }
                foreach (var s in Lost) Known.Remove(s);
            }

            // The root is rebuilt if it was destroyed or detached. Bars is cleared because the old
            // bars belonged to the previous root.
            if (_root == null || _root.parent == null)
            {
                var canvas = hud.GetComponentInParent<Canvas>() ?? hud.GetComponentInChildren<Canvas>();
                if (canvas == null) return;
                var go = new GameObject("RH_ShipBars", typeof(RectTransform));
                go.transform.SetParent(canvas.rootCanvas.transform, false);
                _root = (RectTransform)go.transform;
                _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one;
                _root.offsetMin = _root.offsetMax = Vector2.zero;
                // Being the first sibling makes the bars draw beneath the rest of the HUD.
                _root.SetAsFirstSibling();
                Bars.Clear();
            }
            if (_canvasFor != _root || _canvas == null) { _canvasFor = _root; _canvas = _root.GetComponentInParent<Canvas>(); }
            var rc = _canvas;
            // An overlay canvas must pass a null camera to ScreenPointToLocalPointInRectangle.
            // Other render modes use the canvas's world camera.
            var cam2 = rc != null && rc.renderMode != RenderMode.ScreenSpaceOverlay ? rc.worldCamera : null;
            var ppos = p.transform.position;

            foreach (var s in Ships)
            {
                if (s == null) continue;
                Bar b;
                // A bar whose RectTransform was destroyed is made again.
                if (!Bars.TryGetValue(s, out b) || b.Rt == null) { b = Make(s); Bars[s] = b; }
                // A ship without WearNTear counts as full health.
                var f = b.Wnt != null ? b.Wnt.GetHealthPercentage() : 1f;
                var top = s.transform.position + Vector3.up * b.Top;
                var dist = Vector3.Distance(ppos, s.transform.position);
                bool inBoat = false;
                try { inBoat = s.IsPlayerInBoat(p); } catch { }
                // The bar shows when the player is aboard or within 20 units, and also either the
                // mode is Always or health is below 99.9%.
                bool shouldShow = (inBoat || dist <= Range) && (mode == VeldeVelPlugin.ShipBarMode.Always || f < 0.999f);
                // The line-of-sight test is skipped while aboard, so hull pieces do not hide your
                // own ship's bar.
                if (shouldShow && !inBoat && Hidden(cam.transform.position, top)) shouldShow = false;
                var sp = cam.WorldToScreenPoint(top);
                // A point behind the camera projects with z ≤ 0 and would land mirrored on screen.
                if (sp.z <= 0) shouldShow = false;
                Tx.Active(b.Rt.gameObject, shouldShow);
                if (shouldShow && RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, sp, cam2, out var lp))
                {
                    Tx.Anchored(b.Rt, lp);
                    // The bar shrinks with distance. At 10 units the scale is 0.875, and from 20
                    // units on it stays at 0.75.
                    var sc = Mathf.Lerp(1f, 0.75f, Mathf.Clamp01(dist / Range));
                    Tx.Scale(b.Rt, new Vector3(sc, sc, 1));
                    f = Mathf.Clamp01(f);
                    // The fill spans the 108-unit inner width, with a minimum of 2.5. For example
                    // f = 0.5 gives 54.
                    Tx.Size(b.Fill.rectTransform, new Vector2(Mathf.Max(2.5f, (W - 2) * f), 2.5f));
                    if (b.Grit != null) { Tx.Size(b.Grit.rectTransform, b.Fill.rectTransform.sizeDelta); Tx.Enabled(b.Grit, f > 0.001f); }
                    Tx.Enabled(b.Fill, f > 0.001f);
                    // Health is bucketed to four colour steps. For example f = 0.5 passes 0.6 to
                    // DurabilityColor.
                    var col = HotbarScaler.DurabilityColor(f > 0.6f ? 0.9f : f > 0.4f ? 0.6f : f > 0.2f ? 0.3f : 0.1f);
                    if (b.Fill.color != col) b.Fill.color = col;
                    if (b.Grit != null && b.Grit.color != col) b.Grit.color = col;
                    // if the number text could not be made yet, try again at most once per second
                    if (b.Text == null && Time.unscaledTime >= b.TextAt) { b.TextAt = Time.unscaledTime + 1f; b.Text = EnemyBars.MakeBarNum(b.Rt, H); b.Pct = -1; b.TextCol = Color.clear; }
                    if (b.Text != null)
                    {
                        var tc = EnemyBars.NumColour(f);
                        if (b.TextCol != tc) { b.TextCol = tc; GameText.SetColor(b.Text, tc); }
                        // Without a usable health value the text is a percentage. For example f =
                        // 0.734 gives "74%".
                        var pct = Mathf.CeilToInt(f * 100);
                        var hp = b.Wnt != null ? b.Wnt.m_health : 0f;
                        // With a health value the text is a count instead. For example f = 0.25
                        // and hp = 800 give "200/800".
                        if (hp > 0.5f) pct = Mathf.CeilToInt(f * hp);
                        // The text is rebuilt only when the number changes, or if it was never
                        // set.
                        if (pct != b.Pct || b.PctText == null) { b.Pct = pct; b.PctText = hp > 0.5f ? pct + "/" + Mathf.RoundToInt(hp) : pct + "%"; GameText.SetText(b.Text, b.PctText); }
                    }
                }
            }
            Gone.Clear();
            // Contains is a linear search of Ships, done once per bar.
            foreach (var kv in Bars) if (kv.Key == null || !Ships.Contains(kv.Key)) Gone.Add(kv.Key);
            foreach (var s in Gone) { Bar b; if (Bars.TryGetValue(s, out b) && b.Rt != null) UnityEngine.Object.Destroy(b.Rt.gameObject); Bars.Remove(s); }
        }

        private static void HideAll()
        {
            foreach (var kv in Bars) if (kv.Value.Rt != null) Tx.Active(kv.Value.Rt.gameObject, false);
        }

        private static void MakePill()
        {
            // Builds a 32×16 white stadium: a bar with round ends of radius 8. Alpha is
            // anti-aliased from each pixel's distance to the centre line.
            const int TW = 32, TH = 16;
            var t = new Texture2D(TW, TH, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[TW * TH];
            float r = TH * 0.5f;
            for (int y = 0; y < TH; y++)
                for (int x = 0; x < TW; x++)
                {
                    float dx = x + 0.5f, dy = y + 0.5f;
                    float cx = Mathf.Clamp(dx, r, TW - r);
                    float cy = r;
                    // Signed distance inside the shape. The corner pixel (0,0) gives about -2.6,
                    // so alpha 0. The centre pixel gives 7.5, so full alpha.
                    var d = r - Mathf.Sqrt((dx - cx) * (dx - cx) + (dy - cy) * (dy - cy));
                    px[y * TW + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(d + 0.5f) * 255));
                }
            t.SetPixels32(px);
            t.Apply();
            // The 8-pixel left and right borders let a sliced Image stretch the middle while
            // keeping the round caps.
            _white = Sprite.Create(t, new Rect(0, 0, TW, TH), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(TH * 0.5f, 0, TH * 0.5f, 0));
        }

        private class Bar
        {
            public RectTransform Rt;
            public Image Back, Fill;
            public RawImage Grit;
            public Component Text;
            /// <summary>
            /// Pct = -1 and a clear TextCol force the first text and colour update.
            /// </summary>
            public int Pct = -1;
            public Color TextCol = Color.clear;
            public Image[] Ticks;
            public WearNTear Wnt;
            /// <summary>
            /// World-space height above the ship's origin where the bar is anchored.
            /// </summary>
            public float Top;
            public string PctText;
            /// <summary>
            /// Earliest unscaled time to retry making the number text.
            /// </summary>
            public float TextAt;
        }

        private static Bar Make(Ship s)
        {
            // Wnt may be null. Tick then shows full health.
            var bar = new Bar { Wnt = s.GetComponent<WearNTear>() };
            // hover above the top of the ship's renderers, so it sits over the deck rather than on it
            var h = 3f;
            try
            {
                bool any = false; Bounds bb = default(Bounds);
                foreach (var re in s.GetComponentsInChildren<Renderer>()) if (re != null && re.enabled) { if (!any) { bb = re.bounds; any = true; } else bb.Encapsulate(re.bounds); }
                // The renderer top is measured from the ship's origin and clamped to 2–30. For
                // example, a top 6.2 above the origin puts the bar at 7.7.
                if (any) h = Mathf.Clamp(bb.max.y - s.transform.position.y, 2f, 30f);
            }
            catch { }
            bar.Top = h + 1.5f;
            if (_white == null) MakePill();
            var go = new GameObject("ShipBar", typeof(RectTransform));
            go.transform.SetParent(_root, false);
            bar.Rt = (RectTransform)go.transform;
            bar.Rt.anchorMin = bar.Rt.anchorMax = new Vector2(0, 0);
            bar.Rt.anchorMin = bar.Rt.anchorMax = _root.pivot;
            bar.Rt.sizeDelta = new Vector2(W, H);
            // A higher multiplier shrinks the 8-pixel rounded ends so they fit the 4.5-high bar.
            bar.Back = go.AddComponent<Image>(); bar.Back.sprite = _white; bar.Back.type = Image.Type.Sliced; bar.Back.pixelsPerUnitMultiplier = 16f / H; bar.Back.color = new Color(0.06f, 0.045f, 0.03f, .92f); bar.Back.raycastTarget = false;
            var f = new GameObject("Fill", typeof(RectTransform)); f.transform.SetParent(go.transform, false);
            // Left pivot and anchor, offset by 1, so changing the width grows the fill rightward
            // from inside the back.
            var fr = (RectTransform)f.transform; fr.pivot = new Vector2(0, .5f); fr.anchorMin = fr.anchorMax = new Vector2(0, .5f); fr.anchoredPosition = new Vector2(1, 0);
            bar.Fill = f.AddComponent<Image>(); bar.Fill.sprite = _white; bar.Fill.type = Image.Type.Sliced; bar.Fill.pixelsPerUnitMultiplier = 6.4f; bar.Fill.raycastTarget = false;
            // grit uses the shared dither texture
            var g = new GameObject("Grit", typeof(RectTransform)); g.transform.SetParent(go.transform, false);
            var gr = (RectTransform)g.transform; gr.pivot = new Vector2(0, .5f); gr.anchorMin = gr.anchorMax = new Vector2(0, .5f); gr.anchoredPosition = new Vector2(1, 0);
            bar.Grit = g.AddComponent<RawImage>(); bar.Grit.raycastTarget = false;
            bar.Grit.texture = GritTexture.Get();
            // UV rect tiles the grit texture across the thin bar.
            bar.Grit.uvRect = new Rect(0, 0, 2.75f, 0.1125f);
            bar.Grit.color = Color.white;
            bar.Ticks = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                var gt = new GameObject("Fifth" + (i + 1), typeof(RectTransform));
                gt.transform.SetParent(go.transform, false);
                // Four dividers sit at fifths of the inner width. The first is at x = 1 + 108 ×
                // 0.2 − 0.5 = 22.1.
                var tr = (RectTransform)gt.transform; tr.pivot = new Vector2(0, .5f); tr.anchorMin = tr.anchorMax = new Vector2(0, .5f); tr.sizeDelta = new Vector2(1, H - 1); tr.anchoredPosition = new Vector2(1 + (W - 2) * (i + 1) * .2f - .5f, 0);
                bar.Ticks[i] = gt.AddComponent<Image>(); bar.Ticks[i].raycastTarget = false; bar.Ticks[i].color = new Color(0.04f, 0.03f, 0.02f, .85f);
            }
            bar.Text = EnemyBars.MakeBarNum(bar.Rt, H);
            // If the text could not be made, Tick retries no sooner than one second later.
            bar.TextAt = Time.unscaledTime + 1f;
            return bar;
        }
    }

    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class ShipBars_Awake
    {
        /// <summary>
        /// Each call is wrapped separately, so a failure in one does not stop the other.
        /// </summary>
        private static void Postfix(Ship __instance) { try { ShipBars.Woke(__instance); } catch { } try { BoatNames.Hook(__instance); } catch { } }
    }
}
