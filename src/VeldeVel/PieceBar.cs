/*
 * Two static HUD helpers. PieceBar.Tick takes the HUD. It hides the game's piece health root by
 * setting a CanvasGroup's alpha. When the styled setting is on and the hovered piece has a
 * WearNTear, it lazily builds a small vertical bar right of screen centre, then places, scales,
 * fills and tints it from the health fraction. Portraits.Get keeps one Face per name: a stripped
 * copy of the player prefab parked far above the world, with a disabled camera rendering it into a
 * texture, redressed from a packed look string made by LookOf or from a live player. Prune frees
 * faces not requested for 20 seconds, and shared lights switch on only while a preview camera
 * culls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// Slim durability bar shown to the right of the crosshair when aiming at a piece that can wear.
    /// It sits beside the vanilla piece health root, which is hidden while the styled bar is on.
    /// </summary>
    internal static class PieceBar
    {
        /// <summary>
        /// Root of the built bar. It stays null until the first Make and is rebuilt whenever the
        /// HUD root's parent changes.
        /// </summary>
        private static RectTransform _rt;
        private static Image _back, _fill;
        private static RawImage _grit;
        private static Image[] _ticks;

        /// <summary>
        /// CanvasGroup on the game's health root, cached per root instance in _hideFor. A different
        /// root gets its own group looked up or added.
        /// </summary>
        private static CanvasGroup _hide;
        private static RectTransform _hideFor;

        /// <summary>What is being pointed at is remembered by identity, not by the value it reads back each frame.</summary>
        private static Piece _pieceFor;
        /// <summary>
        /// WearNTear of the hovered piece. It is looked up only when the hovered piece changes, not
        /// every call.
        /// </summary>
        private static WearNTear _wnt;

        /// <summary>
        /// Canvas found above the bar, cached against the bar instance in _cvFor, so a rebuilt bar
        /// searches again.
        /// </summary>
        private static Canvas _cv;
        private static RectTransform _cvFor;

        /// <summary>
        /// Size in the bar's local units. The fill draws inside a one-unit border, so its area is
        /// W-2 by H-2. Right is the gap from the crosshair at a 1080-pixel-high screen; at 2160
        /// pixels it becomes 44 pixels.
        /// </summary>
        const float W = 4f, H = 30f;
        const float Right = 22f;

        internal static void Tick(Hud hud)
        {
            RectTransform root = hud != null ? hud.m_pieceHealthRoot : null;
            if (root == null || root.parent == null) return;

            bool styled = VeldeVelPlugin.PieceBarStyled.Value;

            // Alpha hides the game's visuals without deactivating the object, so activeInHierarchy
            // on the root still reports whether the game wants the health display shown.
            if (_hideFor != root)
            {
                _hideFor = root;
                _hide = root.GetComponent<CanvasGroup>()
                    ?? root.gameObject.AddComponent<CanvasGroup>();
            }

            float want = styled ? 0f : 1f;
            // Written only when it differs, so repeated calls do not touch the group.
            if (_hide.alpha != want) _hide.alpha = want;

            // With the style off, the game's root is visible again and our bar is put away. With
            // the root inactive, nothing is being aimed at.
            if (!styled || !root.gameObject.activeInHierarchy)
            {
                if (_rt != null && _rt.gameObject.activeSelf) _rt.gameObject.SetActive(false);
                return;
            }

            Player player = Player.m_localPlayer;
            Piece hovering = player != null ? player.GetHoveringPiece() : null;
            // The cast compares references and bypasses Unity's overloaded equality, so a
            // destroyed piece still counts as the same one. The WearNTear null check below uses
            // Unity's equality and so still catches a destroyed component.
            if ((object)hovering != (object)_pieceFor)
            {
                _pieceFor = hovering;
                _wnt = hovering != null ? hovering.GetComponent<WearNTear>() : null;
            }
            WearNTear w = _wnt;

            if (w == null)
            {
                if (_rt != null && _rt.gameObject.activeSelf) _rt.gameObject.SetActive(false);
                return;
            }

            // Make also destroys any older bar, so only one bar exists under the HUD.
            if (_rt == null || _rt.parent != root.parent) Make(root.parent);

            if (!_rt.gameObject.activeSelf) _rt.gameObject.SetActive(true);

            // Place it, and when the HUD canvas is overlay, scale it back to one pixel - our plain
            // RectTransform has no canvas scaler, so without that the bar grows with resolution.
            if (_cvFor != _rt || _cv == null) { _cvFor = _rt; _cv = _rt.GetComponentInParent<Canvas>(); }
            // For an overlay root canvas the camera passed on must be null; for camera or world
            // canvases it is the root canvas's world camera.
            Canvas cv = _cv;
            Camera cam = cv != null && cv.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? cv.rootCanvas.worldCamera : null;
            RectTransform parent = (RectTransform)_rt.parent;
            // Resolution factor against 1080 rows; for example, 1440 rows gives 1.333.
            float screen = Screen.height / 1080f;
            // Screen point just right of centre. On a 2560x1440 screen: x = 1280 + 22 * 1.333 =
            // 1309.3, y = 720.
            Vector2 point = new Vector2(Screen.width * 0.5f + Right * screen, Screen.height * 0.5f);
            Vector2 local;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, point, cam, out local))
            {
                Vector3 cur = _rt.localPosition;
                // Position is rewritten only after a move of more than 0.01, which avoids dirtying
                // the transform every call.
                if (Mathf.Abs(cur.x - local.x) > 0.01f || Mathf.Abs(cur.y - local.y) > 0.01f)
                    _rt.localPosition = new Vector3(local.x, local.y, 0f);
            }
            // Undoes the parent's scale and applies the resolution factor instead. A parent at
            // lossy scale 1.333 on a 1440-row screen gives k = 1; an unscaled parent gives k =
            // 1.333. A zero or negative parent scale falls back to 1.
            float k = parent.lossyScale.x > 0f ? screen / parent.lossyScale.x : 1f;
            if (cam == null && Mathf.Abs(_rt.localScale.x - k) > 0.001f)
                _rt.localScale = new Vector3(k, k, 1f);

            // Clamped to 0..1 so the fill never overshoots the bar.
            float p = Mathf.Clamp01(w.GetHealthPercentage());
            // Fill height is the inner height times p, with at least 2 units; for example, p = 0.5
            // gives 14 of the 28 inner units.
            Tx.Size(_fill.rectTransform, new Vector2(W - 2f, Mathf.Max(2f, (H - 2f) * p)));
            // The minimum height would leave a sliver at zero health, so near zero the fill is
            // switched off instead.
            Tx.Enabled(_fill, p > 0.001f);
            // The grit overlay tracks the fill's size, so texture and colour cover the same area.
            Tx.Size(_grit.rectTransform, _fill.rectTransform.sizeDelta);
            Tx.Enabled(_grit, p > 0.001f);
            // Health is snapped to four bands before picking a colour: above 0.6 uses 0.9, above
            // 0.4 uses 0.6, above 0.2 uses 0.3, otherwise 0.1. For example, p = 0.5 passes 0.6.
            Color fillTone = HotbarScaler.DurabilityColor(
                p > 0.6f ? 0.9f : p > 0.4f ? 0.6f : p > 0.2f ? 0.3f : 0.1f);
            if (_fill.color != fillTone) _fill.color = fillTone;
            if (_grit.color != fillTone) _grit.color = fillTone;
            Tx.Last(_rt);
        }

        /// <summary>
        /// Builds the bar: a pill-sprite back on the host, then fill, grit and four ticks as
        /// children. Each child comes from Part, anchored bottom-centre, so it grows upward from
        /// one unit above the bar's bottom.
        /// </summary>
        private static void Make(Transform parent)
        {
            // Any earlier bar is destroyed so a parent change never leaves two bars.
            if (_rt != null) UnityEngine.Object.Destroy(_rt.gameObject);
            Sprite pill = ShipBars.Pill();

            GameObject host = new GameObject("RH_PieceBar", typeof(RectTransform));
            host.transform.SetParent(parent, false);
            _rt = (RectTransform)host.transform;
            // A centred pivot makes the localPosition set in Tick the bar's centre.
            _rt.pivot = _rt.anchorMin = _rt.anchorMax = new Vector2(0.5f, 0.5f);
            _rt.sizeDelta = new Vector2(W, H);

            _back = host.AddComponent<Image>();
            _back.sprite = pill;
            _back.type = Image.Type.Sliced;
            _back.color = new Color(0.06f, 0.045f, 0.03f, 0.92f);
            _back.raycastTarget = false;
            _back.pixelsPerUnitMultiplier = 4f;

            _fill = Part<Image>(host.transform, "Fill");
            _fill.sprite = pill;
            _fill.type = Image.Type.Sliced;
            _fill.pixelsPerUnitMultiplier = 8f;

            _grit = Part<RawImage>(host.transform, "Grit");
            _grit.texture = GritTexture.Get();
            _grit.uvRect = new Rect(0f, 0f, 0.1f, 3f * 0.25f);

            // Fifth marks: four short lines at 20/40/60/80%, drawn across the fill.
            _ticks = new Image[4];
            // Ticks are added after fill and grit, so as later siblings they draw on top of the
            // fill.
            for (int i = 0; i < 4; i++)
            {
                _ticks[i] = Part<Image>(host.transform, "Fifth" + (i + 1));
                _ticks[i].color = new Color(0.04f, 0.03f, 0.02f, 0.85f);
                RectTransform r = _ticks[i].rectTransform;
                r.sizeDelta = new Vector2(W - 1f, 1f);
                // Puts the one-unit-tall line, pivoted at its bottom, centred on the fill's edge
                // at each fifth. For i = 0: 1 + 28 * 0.2 - 0.5 = 6.1, so the line spans 6.1 to 7.1
                // around the 20% edge at 6.6.
                r.anchoredPosition = new Vector2(0f, 1f + (H - 2f) * ((i + 1) / 5f) - 0.5f);
            }
        }

        /// <summary>
        /// Creates a child Graphic anchored and pivoted at bottom-centre, one unit above the
        /// parent's bottom. raycastTarget is off so the bar does not catch pointer input.
        /// </summary>
        private static T Part<T>(Transform parent, string name) where T : Graphic
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0f);
            r.anchoredPosition = new Vector2(0f, 1f);
            T g = go.AddComponent<T>();
            g.raycastTarget = false;
            return g;
        }
    }
    /// <summary>
    /// Character preview for the party rows. A throwaway Player is instantiated at a far-off spot
    /// with its own layer, an offscreen camera rendering into a texture and lights of its own, and
    /// the peer's look is copied onto it. The model is taken off the game's character lists.
    /// </summary>
    internal static class Portraits
    {
        /// <summary>
        /// Order defines the slot order of the look string. Slot i maps to the i-th field that
        /// actually resolves, so both ends of an exchange must resolve the same set.
        /// </summary>
        internal static readonly string[] LookFields =
        {
            "m_modelIndex", "m_skinColor", "m_hairColor", "m_hairItem", "m_beardItem",
            "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem",
            "m_shoulderItemVariant", "m_utilityItem"
        };

        /// <summary>
        /// Resolved fields, built once on first use.
        /// </summary>
        private static FieldInfo[] _fields;
        private static Light _key;
        private static Light _fill;
        /// <summary>
        /// The lamp is a point light moved to whichever face is being drawn; key and fill are
        /// directional and shared.
        /// </summary>
        private static Light _lamp;
        /// <summary>
        /// Slot counter. It only increases and is reduced modulo 64 when used.
        /// </summary>
        private static int _nextSpot;
        /// <summary>
        /// Set once the lights and the pre-cull hook exist, so they are made only once.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Only the first failure in Get is logged.
        /// </summary>
        private static bool _err;
        private const int TexSize = 128;

        /// <summary>Hairstyle, colours and worn gear fields that exist on VisEquipment.</summary>
        private static FieldInfo[] Fields()
        {
            // Fields missing on VisEquipment are skipped, so the array can be shorter than
            // LookFields.
            if (_fields != null) return _fields;
            List<FieldInfo> a = new List<FieldInfo>();
            foreach (string n in LookFields)
            {
                FieldInfo f = AccessTools.Field(typeof(VisEquipment), n);
                if (f != null) a.Add(f);
            }
            _fields = a.ToArray();
            return _fields;
        }

        /// <summary>Numbers are written and read in the invariant culture.</summary>
        private static string V(float f) { return f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns 0 when the text does not parse.
        /// </summary>
        private static float P(string s)
        {
            float f;
            return float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f) ? f : 0f;
        }

        /// <summary>Packs a model's look into one string.</summary>
        internal static string LookOf(VisEquipment vis)
        {
            // An empty result has no "L:" prefix, so ApplyLook ignores it and Get treats it as no
            // look.
            if (vis == null) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder("L:");
            FieldInfo[] fs = Fields();
            for (int i = 0; i < fs.Length; i++)
            {
                // Every field gets a slot, even an empty one when the value is null or reading
                // throws, so positions stay aligned. For example, a Vector3 of (0.5, 0.25, 1) is
                // written as "0.5;0.25;1".
                if (i > 0) sb.Append('|');
                object v = null;
                try { v = fs[i].GetValue(vis); } catch { }
                if (v is Vector3) { Vector3 p = (Vector3)v; sb.Append(V(p.x)).Append(';').Append(V(p.y)).Append(';').Append(V(p.z)); }
                else if (v is float) sb.Append(V((float)v));
                else if (v != null) sb.Append(v.ToString().Replace("|", "").Replace("\t", ""));
            }
            return sb.ToString();
        }

        /// <summary>Write a peer's look onto a model; changed is set when any field was altered.</summary>
        private static void ApplyLook(VisEquipment vis, string look, out bool changed)
        {
            changed = false;
            // Anything without the prefix is rejected before splitting.
            if (vis == null || string.IsNullOrEmpty(look) || !look.StartsWith("L:")) return;
            string[] s = look.Substring(2).Split('|');
            FieldInfo[] fs = Fields();
            // Walks only as far as the shorter of fields and slots, so a short or long string does
            // not throw.
            for (int i = 0; i < fs.Length && i < s.Length; i++)
            {
                FieldInfo f = fs[i];
                object v = null;
                try
                {
                    Type t = f.FieldType;
                    if (t == typeof(Vector3))
                    {
                        string[] c = s[i].Split(';');
                        if (c.Length == 3) v = new Vector3(P(c[0]), P(c[1]), P(c[2]));
                    }
                    else if (t == typeof(int)) { int n; v = int.TryParse(s[i], out n) ? n : 0; }
                    else if (t == typeof(float)) v = P(s[i]);
                    else if (t == typeof(string)) v = s[i];
                    // A field is written, and changed set, only when the boxed value differs. Each
                    // field has its own try, so one bad slot does not stop the rest.
                    if (v != null && !object.Equals(f.GetValue(vis), v)) { f.SetValue(vis, v); changed = true; }
                }
                catch { }
            }
        }

        /// <summary>Copy a live player's look onto the model.</summary>
        private static void CopyLook(VisEquipment from, VisEquipment to, out bool changed)
        {
            // Copies raw field values from object to object, with no string round trip. Each field
            // fails on its own.
            changed = false;
            if (from == null || to == null) return;
            foreach (FieldInfo f in Fields())
            {
                try
                {
                    object v = f.GetValue(from);
                    if (!object.Equals(v, f.GetValue(to))) { f.SetValue(to, v); changed = true; }
                }
                catch { }
            }
        }

        /// <summary>
        /// One face per requested name. Cams lists the preview cameras so the pre-cull hook can
        /// recognise them.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Face> Faces = new System.Collections.Generic.Dictionary<string, Face>();
        private static readonly System.Collections.Generic.List<Camera> Cams = new System.Collections.Generic.List<Camera>();

        /// <summary>
        /// Seen is the last request time, used by Prune. DrawnAt of 0 means never drawn. SyncAt is
        /// the next allowed live copy. Redraw is a scheduled draw time, with 0 meaning none. Look
        /// is the last applied string. Failed stops further building.
        /// </summary>
        private class Face
        {
            public GameObject Model;
            public VisEquipment Vis;
            public Camera Cam;
            public RenderTexture Rt;
            public Vector3 Spot;
            public float Seen;
            public float DrawnAt;
            public float SyncAt;
            public float Redraw;
            public string Look;
            public bool Failed;
        }

        /// <summary>A name's current face, dressed to match <paramref name="look"/>. The texture may stay null while it is built.</summary>
        internal static Texture Get(string name, string look, Player live)
        {
            if (string.IsNullOrEmpty(name)) return null;
            try
            {
                Face f;
                // New names get an empty face; the model is built just below.
                if (!Faces.TryGetValue(name, out f)) { f = new Face(); Faces[name] = f; }
                // A failed face returns before Seen is refreshed. Prune drops it 20 seconds later,
                // and the next request starts over with a fresh face.
                if (f.Failed) return null;
                f.Seen = Time.unscaledTime;

                // Make returning false without setting Failed, for example with no player prefab
                // yet, is retried on the next call.
                if (f.Model == null) { long sp = Sub.Start(); bool ok = Make(f); Sub.Stop("party.faceMake", sp); if (!ok) return null; }

                bool moved = false;
                // A look string wins over the live player and is applied only when it differs from
                // the last one. Copying from a live player happens at most once per second.
                if (!string.IsNullOrEmpty(look))
                {
                    if (look != f.Look) { ApplyLook(f.Vis, look, out moved); f.Look = look; }
                }
                else if (live != null && Time.unscaledTime >= f.SyncAt)
                {
                    CopyLook(live.GetComponent<VisEquipment>(), f.Vis, out moved);
                    f.SyncAt = Time.unscaledTime + 1f;
                }
                // VisEquipment only builds worn gear while the model is active.
                if (moved && !f.Model.activeSelf) f.Model.SetActive(true);
                // The visuals update is invoked by name. Every child is then put on the preview
                // layer, since gear objects created by the update would otherwise fall outside the
                // camera's culling mask.
                if (moved)
                {
                    try { AccessTools.Method(typeof(VisEquipment), "UpdateVisuals")?.Invoke(f.Vis, null); }
                    catch { }
                    int pl = CharViewer.Layer();
                    foreach (Transform tr in f.Model.GetComponentsInChildren<Transform>(true))
                        if (tr.gameObject.layer != pl) tr.gameObject.layer = pl;
                }
                // Pinned back to its spot on every call.
                f.Model.transform.SetPositionAndRotation(f.Spot, Quaternion.identity);

                // A changed look is drawn 0.4 seconds later, after the gear has been rebuilt.
                if (moved) f.Redraw = Time.unscaledTime + 0.4f;
                // The first draw happens at once and schedules a follow-up 0.6 seconds later. For
                // example, drawn at t = 10 gives Redraw = 10.6; a call at 10.7 draws again, clears
                // Redraw and puts the model to sleep.
                bool first = f.DrawnAt <= 0f;
                bool need = first || (f.Redraw > 0f && Time.unscaledTime >= f.Redraw);
                if (need)
                {
                    f.Redraw = first ? Time.unscaledTime + 0.6f : 0f;
                    f.DrawnAt = Time.unscaledTime;
                    int pl2 = CharViewer.Layer();
                    foreach (Transform tr in f.Model.GetComponentsInChildren<Transform>(true))
                        if (tr.gameObject.layer != pl2) tr.gameObject.layer = pl2;
                    // The single lamp is moved to this face's spot before rendering.
                    if (_lamp != null) _lamp.transform.position = f.Spot + new Vector3(0.35f, 1.9f, 0.9f);
                    long sd = Sub.Start();
                    // The camera is disabled, so it renders only here, on demand.
                    f.Cam.Render();
                    Sub.Stop("party.faceDraw", sd);
                    // After a follow-up draw, stop the animators and let the model sleep until its look changes.
                    if (!first)
                    {
                        // Animators are matched by type name and disabled so a reawakened model
                        // holds its pose.
                        foreach (Component c in f.Model.GetComponentsInChildren<Component>(true))
                        {
                            var mb = c as Behaviour;
                            if (mb != null && c.GetType().Name == "Animator" && mb.enabled) mb.enabled = false;
                        }
                        f.Model.SetActive(false);
                    }
                }
                else if (f.Redraw <= 0f && !moved && f.Model.activeSelf)
                {
                    // A drawn face stays in its texture, so the model can sleep between redraws.
                    f.Model.SetActive(false);
                }
                return f.Rt;
            }
            catch (Exception ex)
            {
                // Any error returns a null texture, so callers must accept null.
                if (!_err) { _err = true; VeldeVelPlugin.Log.LogWarning("Party faces: " + ex); }
                return null;
            }
        }

        /// <summary>Drop faces not asked for in 20 seconds, and the cameras and textures they owned.</summary>
        internal static void Prune()
        {
            // Names are gathered first because the dictionary cannot be changed while it is being
            // enumerated.
            System.Collections.Generic.List<string> gone = null;
            foreach (System.Collections.Generic.KeyValuePair<string, Face> kv in Faces)
                if (Time.unscaledTime - kv.Value.Seen > 20f) (gone ?? (gone = new System.Collections.Generic.List<string>())).Add(kv.Key);
            if (gone == null) return;
            foreach (string n in gone)
            {
                Face f = Faces[n];
                Faces.Remove(n);
                // The camera leaves Cams, so the lights stop reacting to it. It is unhooked from
                // its texture before both are destroyed.
                if (f.Cam != null) { Cams.Remove(f.Cam); f.Cam.targetTexture = null; UnityEngine.Object.Destroy(f.Cam.gameObject); }
                if (f.Rt != null) { f.Rt.Release(); UnityEngine.Object.Destroy(f.Rt); }
                if (f.Model != null) UnityEngine.Object.Destroy(f.Model);
            }
        }

        /// <summary>True when another face with a live model already stands on this spot.</summary>
        private static bool SpotTaken(Face self, Vector3 spot)
        {
            foreach (Face o in Faces.Values)
                if (o != self && o.Model != null && o.Spot == spot) return true;
            return false;
        }

        /// <summary>
        /// Builds a face from scratch: clears leftovers, picks a free spot, instantiates and strips
        /// the player prefab, poses it, then adds a camera, texture and lights.
        /// </summary>
        private static bool Make(Face f)
        {
            // Without a prefab it returns false but does not set Failed, so a later call tries
            // again.
            GameObject prefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
            if (prefab == null) return false;

            // Leftovers from an earlier, failed attempt would be listed twice over.
            if (f.Cam != null)
            {
                Cams.Remove(f.Cam);
                f.Cam.targetTexture = null;
                UnityEngine.Object.Destroy(f.Cam.gameObject);
                f.Cam = null;
            }
            if (f.Rt != null)
            {
                f.Rt.Release();
                UnityEngine.Object.Destroy(f.Rt);
                f.Rt = null;
            }
            f.Look = null;
            f.DrawnAt = 0f;
            f.Redraw = 0f;
            f.SyncAt = 0f;

            try
            {
                // Spots are 12 apart on x across 64 slots, high above the world. For example, a
                // _nextSpot of 65 gives slot 1 and x = 52. A slot still held by a live face is
                // skipped.
                int tries = 0;
                // After 64 tries the last candidate is used even if taken.
                do f.Spot = new Vector3(40f + 12f * (_nextSpot++ % 64), 6000f, 0f);
                while (++tries < 64 && SpotTaken(f, f.Spot));
                // The flag is raised only around Instantiate and lowered in finally, even if
                // instantiation throws.
                ZNetView.m_forceDisableInit = true;
                try { f.Model = UnityEngine.Object.Instantiate(prefab, f.Spot, Quaternion.identity); }
                finally { ZNetView.m_forceDisableInit = false; }
                f.Model.name = "RH_PartyFace";

                Character ch = f.Model.GetComponent<Character>();
                (AccessTools.Field(typeof(Character), "s_characters")?.GetValue(null) as System.Collections.IList)?.Remove(ch);
                (AccessTools.Field(typeof(Player), "s_players")?.GetValue(null) as System.Collections.IList)?.Remove(ch as Player);

                // A model with a rigidbody would fall away from its spot.
                Component rb = f.Model.GetComponent("Rigidbody");
                if (rb != null) UnityEngine.Object.Destroy(rb);

                // Components are sorted by type name. Colliders are disabled through their enabled
                // property, animators are switched to unscaled time, audio is silenced, and every
                // other MonoBehaviour is disabled except VisEquipment, which must keep running to
                // build worn gear.
                foreach (Component c in f.Model.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    string tn = c.GetType().Name;
                    if (tn.EndsWith("Collider"))
                    {
                        try { AccessTools.Property(c.GetType(), "enabled")?.SetValue(c, false, null); } catch { }
                        continue;
                    }
                    // The animator is reached by reflection; update mode 2 is unscaled time.
                    if (tn == "Animator")
                    {
                        var mp = AccessTools.Property(c.GetType(), "updateMode");
                        try { if (mp != null) mp.SetValue(c, System.Enum.ToObject(mp.PropertyType, 2), null); } catch { }
                        continue;
                    }
                    if (tn == "AudioSource") { var a = c as Behaviour; if (a != null) a.enabled = false; continue; }
                    var mb = c as MonoBehaviour;
                    if (mb != null && !(mb is VisEquipment)) mb.enabled = false;
                }

                f.Vis = f.Model.GetComponent<VisEquipment>();

                int layer = CharViewer.Layer();
                foreach (Transform tr in f.Model.GetComponentsInChildren<Transform>(true))
                    tr.gameObject.layer = layer;

                // Step the animator ahead so the model settles into its pose.
                foreach (Component c in f.Model.GetComponentsInChildren<Component>(true))
                {
                    // 40 steps of 0.25 seconds advance the animator by 10 seconds. The first
                    // failing call ends the stepping for that animator.
                    if (c == null || c.GetType().Name != "Animator") continue;
                    var up = AccessTools.Method(c.GetType(), "Update", new Type[] { typeof(float) });
                    for (int i = 0; i < 40 && up != null; i++)
                        try { up.Invoke(c, new object[] { 0.25f }); } catch { break; }
                }

                // The camera object survives scene loads and is left disabled; Get renders it by
                // hand.
                GameObject camGo = new GameObject("RH_PartyFaceCamera");
                UnityEngine.Object.DontDestroyOnLoad(camGo);
                f.Cam = camGo.AddComponent<Camera>();
                // A plain solid backdrop behind the face.
                f.Cam.clearFlags = CameraClearFlags.SolidColor;
                f.Cam.backgroundColor = new Color(0.11f, 0.095f, 0.08f, 1f);
                // It sees only the preview layer. A far clip of 6 keeps a neighbour 12 units away
                // on x out of view.
                f.Cam.cullingMask = 1 << layer;
                f.Cam.fieldOfView = 24f;
                f.Cam.nearClipPlane = 0.05f;
                f.Cam.farClipPlane = 6f;
                f.Cam.allowHDR = false;
                f.Cam.allowMSAA = false;
                f.Cam.enabled = false;

                // The camera sits 1.05 in front of head height and looks back at the head. A
                // 24-degree field of view frames about 2 * 1.05 * tan(12°) = 0.45 units of height.
                Vector3 head = f.Spot + new Vector3(0f, 1.62f, 0f);
                f.Cam.transform.position = head + new Vector3(0f, 0.04f, 1.05f);
                f.Cam.transform.LookAt(head);

                // A 128 square texture with a 24-bit depth buffer, matched by an aspect of 1.
                f.Rt = new RenderTexture(TexSize, TexSize, 24, RenderTextureFormat.ARGB32) { name = "RH_PartyFace" };
                f.Rt.Create();
                f.Cam.targetTexture = f.Rt;
                f.Cam.aspect = 1f;
                // Registering the camera here is what lets the pre-cull hook light it.
                Cams.Add(f.Cam);

                Lights(layer);
                return true;
            }
            catch (Exception ex)
            {
                // A failure marks the face failed and removes the model. Any camera and texture
                // already made stay on the face until Prune destroys them.
                VeldeVelPlugin.Log.LogWarning("Party face could not be made: " + ex.Message);
                f.Failed = true;
                if (f.Model != null) UnityEngine.Object.Destroy(f.Model);
                f.Model = null;
                return false;
            }
        }

        /// <summary>Own lights on the preview layer, without shadows, switched on only while one of
        /// the preview cameras is about to render.</summary>
        private static void Lights(int layer)
        {
            if (_hooked) return;
            _hooked = true;
            GameObject go = new GameObject("RH_PartyFaceLights");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _key = MakeLight(go.transform, LightType.Directional, new Color(1f, 0.93f, 0.82f), 1.1f,
                Quaternion.Euler(20f, 200f, 0f), layer);
            _fill = MakeLight(go.transform, LightType.Directional, new Color(0.62f, 0.7f, 0.85f), 0.55f,
                Quaternion.Euler(10f, 140f, 0f), layer);
            _lamp = MakeLight(go.transform, LightType.Point, new Color(1f, 0.92f, 0.8f), 1.4f, Quaternion.identity, layer);
            _lamp.range = 4f;
            // The hook runs before every camera culls: the lights turn on for a preview camera and
            // off for any other.
            Camera.onPreCull += cam =>
            {
                bool on = cam != null && Cams.Contains(cam);
                if (_key != null && _key.enabled != on) _key.enabled = on;
                if (_fill != null && _fill.enabled != on) _fill.enabled = on;
                if (_lamp != null && _lamp.enabled != on) _lamp.enabled = on;
            };
        }

        /// <summary>
        /// Lights start disabled and touch only the given layer, casting no shadows.
        /// </summary>
        private static Light MakeLight(Transform parent, LightType type, Color c, float intensity, Quaternion rot, int layer)
        {
            GameObject go = new GameObject("RH_PartyFaceLight");
            go.transform.SetParent(parent, false);
            go.transform.rotation = rot;
            Light l = go.AddComponent<Light>();
            l.type = type;
            l.color = c;
            l.intensity = intensity;
            l.cullingMask = 1 << layer;
            l.shadows = LightShadows.None;
            l.enabled = false;
            return l;
        }
    }
}
