/*
 * Replaces the game's creature health bars with its own bars and keeps the game's health fills
 * invisible by setting their canvas groups to zero alpha. After each UpdateHuds, Run copies the
 * game's hud objects out of the m_huds dictionary and passes each one to three methods. Name
 * shrinks the name text once. Sight fades the whole hud when the creature can't be seen. TickOne
 * builds, places, sizes and colours one bar per hud. Bars, Sights and Shrunk are keyed by Unity
 * instance IDs and drop their entries lazily once those objects are destroyed; switching the style
 * option off makes HideAll disable the bars and bring back the game's fills.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace VeldeVel {
// Creature health bars, restyled.
//
// Each bar is duplicated once, as a child of the panel's parent, and the game's own
// fills are switched off.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class EnemyBars {
        /// <summary>
        /// The m_huds field, found by reflection; its value is cached in _dict for one EnemyHud
        /// instance at a time.
        /// </summary>
        private static FieldInfo _huds;
        private static FieldInfo _fChar, _fGui, _fFast, _fSlow, _fFriend;
        /// <summary>
        /// These field accessors are built once in TickOne; if any of the first five fails, all
        /// five stay null and the FieldInfo fields are read instead.
        /// </summary>
        private static AccessTools.FieldRef<object, Character> _rChar;
        private static AccessTools.FieldRef<object, GameObject> _rGui;
        private static AccessTools.FieldRef<object, Component> _rFast;
        private static AccessTools.FieldRef<object, Component> _rSlow;
        private static AccessTools.FieldRef<object, Component> _rFriend;
        private static AccessTools.FieldRef<object, Component> _rText;
        private static bool _refsLooked;
        private static FieldInfo _fText;
        /// <summary>
        /// Our bars, keyed by the instance ID of each hud's gui object; Gone is a scratch list
        /// shared by Prune, Sight and Name, cleared before each use.
        /// </summary>
        private static readonly Dictionary<int, Bar> Bars = new Dictionary<int, Bar>();
        private static readonly List<int> Gone = new List<int>();
        private static EnemyHud _hudsFor;
        private static IDictionary _dict;
        /// <summary>
        /// A reused copy target for the dictionary's values, grown to the next power of two: 17
        /// huds give 32 slots.
        /// </summary>
        private static object[] HudBuf = new object[16];
        /// <summary>
        /// Set on the first failure in TickOne, so that warning is logged only once while the
        /// plugin is loaded.
        /// </summary>
        private static bool _err;
        private static float _pruneAt;
        private static FieldInfo _fName;
        private static AccessTools.FieldRef<object, Component> _rName;
        private static bool _nameLooked;
        /// <summary>
        /// Name text components that have already been shrunk, so each loses 4 points exactly once
        /// even though Name runs on every update.
        /// </summary>
        private static readonly Dictionary<int, Component> Shrunk = new Dictionary<int, Component>();
        private static PropertyInfo _nameSize;
        private static bool _logged;
        private static FieldInfo _sChar, _sGui;
        /// <summary>
        /// Visibility state for Sight, keyed by the same gui ID as Bars.
        /// </summary>
        private static readonly Dictionary<int, Seen> Sights = new Dictionary<int, Seen>();
        private static float _sightPrune;
        /// <summary>
        /// Any exception is swallowed, so a failure here never reaches the game's UpdateHuds.
        /// </summary>
        private static void Postfix(EnemyHud __instance) {
            try { Run(__instance); } catch { }
        }
        private static void Run(EnemyHud __instance) {
            if (_huds == null) _huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
            // The dictionary is read again only when the EnemyHud instance changes or no
            // dictionary was found before.
            if (__instance != _hudsFor || _dict == null) {
                _hudsFor = __instance;
                _dict = _huds?.GetValue(__instance) as IDictionary;
            }
            IDictionary huds = _dict;
            // With no dictionary nothing is drawn, but if styling is off the game's fills are
            // still restored.
            if (huds == null) {
                if (!VeldeVelPlugin.EnemyBarsStyled.Value) HideAll();
                return;
            }
            bool styled = VeldeVelPlugin.EnemyBarsStyled.Value;
            // Clearing _allHidden lets a later switch to unstyled run HideAll again.
            if (styled) _allHidden = false;
            bool work = styled;
            int n = huds.Count;
            if (n > 0) {
                if (HudBuf.Length < n) HudBuf = new object[Mathf.NextPowerOfTwo(n)];
                huds.Values.CopyTo(HudBuf, 0);
                for (int i = 0; i < n; i++) {
                    object hd = HudBuf[i];
                    // Each slot is nulled as it is read, so the buffer holds no hud objects
                    // between updates.
                    HudBuf[i] = null;
                    if (hd == null) continue;
                    // Name and Sight run even when styling is off, and each swallows its own
                    // failures.
                    try { Name(hd); } catch { }
                    try { Sight(hd); } catch { }
                    // A failure stops TickOne only for the rest of this update; the next update
                    // tries every hud again, but the warning is logged only once.
                    if (work) try { TickOne(hd); } catch (Exception e) {
                        work = false;
                        if (!_err) {
                            _err = true;
                            VeldeVelPlugin.Log.LogWarning($"Creature health bars: {e.Message}");
                        }
                    }
                }
            }
            if (!styled) { HideAll(); return; }
            // Pruning happens only after a pass with no failures, and at most every 5 seconds.
            if (work && Time.unscaledTime >= _pruneAt) Prune();
        }
        /// <summary>
        /// Foe fill colours for each health band, chosen in FoeColour.
        /// </summary>
        internal static readonly Color FoeHealthy    = new Color(0.55f, 0.07f, 0.06f);
        internal static readonly Color FoeWounded    = new Color(0.93f, 0.78f, 0.20f);
        internal static readonly Color FoeBadly      = new Color(0.95f, 0.50f, 0.12f);
        internal static readonly Color FoeNearDeath  = new Color(0.95f, 0.13f, 0.10f);
        internal static readonly Color NumWhite      = new Color(0.92f, 0.88f, 0.80f);
        /// <summary>
        /// One drawn bar. It holds its root and parts, the last size applied, and the number with
        /// its cached text and colour. For each of the game's three fills (fast, slow, friendly) it
        /// also holds the component it hid and that component's canvas group.
        /// </summary>
        private class Bar {
            public RectTransform Rt;
            public Image Back, Fill;
            public RawImage Grit;
            public Image[] Ticks;
            public float W, H;
            public Component Num;
            public float NumAt;
            /// <summary>
            /// MakeNum resets these values so the next tick writes the text and colour again.
            /// </summary>
            public int Now = -1, Max = -1;
            public Color NumCol = Color.clear;
            public readonly Component[] Hid = new Component[3];
            public readonly CanvasGroup[] Groups = new CanvasGroup[3];
        }
        /// <summary>
        /// Fades the whole gui of a creature that is neither a boss nor a player when both its
        /// centre and top points count as hidden from the camera. The fade uses a canvas group on
        /// that gui.
        /// </summary>
        private static void Sight(object hd) {
            if (_sChar == null) {
                Type t = hd.GetType();
                _sChar = AccessTools.Field(t, "m_character");
                _sGui = AccessTools.Field(t, "m_gui");
            }
            // Uses TickOne's fast accessor once it exists, and reflection until then.
            GameObject gui = (_rGui != null ? _rGui(hd) : _sGui?.GetValue(hd)) as GameObject;
            if (gui == null) return;
            int gid = gui.GetInstanceID();
            Sights.TryGetValue(gid, out Seen s);
            // With through-walls on, any group this method faded goes back to full alpha and no
            // checks run.
            if (VeldeVelPlugin.EnemyBarsThroughWalls.Value) {
                if (s != null && s.Group != null && s.Group.alpha != 1f) s.Group.alpha = 1f;
                return;
            }
            Character ch = (_rChar != null ? _rChar((object)hd) : _sChar?.GetValue(hd)) as Character;
            if (ch == null || ch.IsBoss() || ch.IsPlayer()) return;
            if (s == null) {
                // Entries whose gui has been destroyed are pruned when a new entry is added and
                // either more than 256 exist or 10 seconds have passed.
                if (Sights.Count > 256 || Time.unscaledTime >= _sightPrune) {
                    _sightPrune = Time.unscaledTime + 10f;
                    Gone.Clear();
                    foreach (KeyValuePair<int, Seen> p in Sights) {
                        if (p.Value.Gui == null) Gone.Add(p.Key);
                    }
                    for (int i = 0; i < Gone.Count; i++) Sights.Remove(Gone[i]);
                    Gone.Clear();
                }
                // An At of 0 makes the first visibility check run at once.
                s = new Seen { Gui = gui, At = 0f };
                Sights[gid] = s;
            }
            // An inactive gui is registered but not tested.
            if (!gui.activeSelf) return;
            if (Time.unscaledTime >= s.At) {
                // Checks repeat every 0.2 s plus a stagger of up to 0.07 s from the ID's low three
                // bits, which spreads the checks over frames: ID 13 gives 13 & 7 = 5, so 0.25 s.
                s.At = Time.unscaledTime + 0.2f + (gid & 7) * 0.01f;
                GameCamera cam = GameCamera.instance;
                bool hide = false;
                if (cam != null) {
                    Vector3 c = cam.transform.position;
                    // The bar is hidden only when both points count as hidden, so a creature whose
                    // top still shows keeps its bar.
                    hide = ShipBars.Hidden(c, ch.GetCenterPoint())
                        && ShipBars.Hidden(c, ch.GetTopPoint());
                }
                s.Hidden = hide;
            }
            // A canvas group is added only the first time the creature is hidden; huds that are
            // never hidden get no extra component.
            if (s.Group == null && s.Hidden) {
                s.Group = gui.GetComponent<CanvasGroup>() ?? gui.AddComponent<CanvasGroup>();
            }
            if (s.Group != null) {
                float want = s.Hidden ? 0f : 1f;
                if (s.Group.alpha != want) s.Group.alpha = want;
            }
        }
        private class Seen {
            public CanvasGroup Group;
            public float At;
            public bool Hidden;
            public GameObject Gui;
        }
        /// <summary>
        /// Drops bars whose root object has been destroyed, since a destroyed Unity object compares
        /// equal to null.
        /// </summary>
        private static void Prune() {
            _pruneAt = Time.unscaledTime + 5f;
            Gone.Clear();
            foreach (KeyValuePair<int, Bar> p in Bars) {
                if (p.Value.Rt == null) Gone.Add(p.Key);
            }
            for (int i = 0; i < Gone.Count; i++) Bars.Remove(Gone[i]);
        }
        /// <summary>
        /// Cuts each hud's name font size by 4, but not below 6, the first time that text component
        /// is seen: 14 becomes 10 and 8 becomes 6.
        /// </summary>
        private static void Name(object hd) {
            if (_fName == null) _fName = AccessTools.Field(hd.GetType(), "m_name");
            if (!_nameLooked) {
                _nameLooked = true;
                // The fast accessor is tried only once; if that fails, the FieldInfo is read
                // instead.
                try { _rName = AccessTools.FieldRefAccess<Component>(hd.GetType(), "m_name"); }
                catch (Exception) { _rName = null; }
            }
            Component t = (_rName != null ? _rName(hd) : _fName?.GetValue(hd)) as Component;
            if (t == null) return;
            int id = t.GetInstanceID();
            if (Shrunk.ContainsKey(id)) return;
            // Past 2000 entries, those whose component has been destroyed are dropped before the
            // new one is added.
            if (Shrunk.Count > 2000) {
                Gone.Clear();
                foreach (KeyValuePair<int, Component> p in Shrunk) {
                    if (p.Value == null) Gone.Add(p.Key);
                }
                for (int i = 0; i < Gone.Count; i++) Shrunk.Remove(Gone[i]);
                Gone.Clear();
            }
            Shrunk[id] = t;
            // The fontSize property is looked up on the first text component's type and reused for
            // all later ones.
            if (_nameSize == null) _nameSize = AccessTools.Property(t.GetType(), "fontSize");
            if (_nameSize != null) {
                _nameSize.SetValue(t, Mathf.Max(6f,
                    Convert.ToSingle(_nameSize.GetValue(t, null)) - 4f), null);
            }
        }
        /// <summary>
        /// Draws one bar per hud gui, placed over the game's red fill, or over its tamed fill while
        /// that one is showing. The game's three fills are hidden first. The bar is then
        /// positioned, sized, filled and coloured by health, and a current/max number is shown
        /// unless the game's own health text is active. Bosses are left alone.
        /// </summary>
        private static void TickOne(object hd) {
            if (_fChar == null) {
                Type t = hd.GetType();
                _fChar = AccessTools.Field(t, "m_character");
                _fGui = AccessTools.Field(t, "m_gui");
                _fFast = AccessTools.Field(t, "m_healthFast");
                _fSlow = AccessTools.Field(t, "m_healthSlow");
                _fFriend = AccessTools.Field(t, "m_healthFastFriendly");
            }
            // All five accessors share one attempt, so fields are never read half one way and half
            // the other.
            if (!_refsLooked) {
                _refsLooked = true;
                Type t = hd.GetType();
                try {
                    _rChar = AccessTools.FieldRefAccess<Character>(t, "m_character");
                    _rGui = AccessTools.FieldRefAccess<GameObject>(t, "m_gui");
                    _rFast = AccessTools.FieldRefAccess<Component>(t, "m_healthFast");
                    _rSlow = AccessTools.FieldRefAccess<Component>(t, "m_healthSlow");
                    _rFriend = AccessTools.FieldRefAccess<Component>(t, "m_healthFastFriendly");
                } catch (Exception) {
                    _rChar = null; _rGui = null; _rFast = null;
                    _rSlow = null; _rFriend = null;
                }
                // Its own access, so the others are kept if this one fails.
                try {
                    _rText = AccessTools.FieldRefAccess<Component>(t, "m_healthText");
                } catch (Exception) { _rText = null; }
            }
            // fast is true only when all five accessors exist.
            bool fast = _rChar != null && _rGui != null && _rFast != null
                     && _rSlow != null && _rFriend != null;
            Character ch = fast ? _rChar(hd) : _fChar?.GetValue(hd) as Character;
            GameObject gui = fast ? _rGui(hd) : _fGui?.GetValue(hd) as GameObject;
            Component orig = fast ? _rFast(hd) : _fFast?.GetValue(hd) as Component;
            if (ch == null || gui == null || orig == null) return;
            // Bosses keep the game's own bar.
            if (ch.IsBoss()) return;
            if (!_logged) {
                _logged = true;
                VeldeVelPlugin.Log.LogInfo(
                    $"Creature health bars: styling the bar of {ch.name} "
                    + $"({orig.GetType().Name} under "
                    + $"{(orig.transform.parent != null ? orig.transform.parent.name : "none")}).");
            }
            Component friend = fast ? _rFriend(hd) : _fFriend?.GetValue(hd) as Component;
            // Where the bar sits: the tamed fill when it is showing, the red one otherwise.
            Component pos = friend != null && friend.gameObject.activeInHierarchy ? friend : orig;
            RectTransform shape = pos.transform as RectTransform;
            if (shape == null || shape.parent == null) return;
            int gid = gui.GetInstanceID();
            Bars.TryGetValue(gid, out Bar bar);
            // The game's fills are hidden on every tick, before the bar is checked, so they are
            // also hidden in the tick that creates the bar.
            Clear(bar, 0, orig);
            Clear(bar, 1, fast ? _rSlow(hd) : _fSlow?.GetValue(hd) as Component);
            Clear(bar, 2, friend);
            // A new bar is built when none exists, when its root was destroyed, or when the fill's
            // parent changed. The hidden components and their groups carry over, so Clear keeps
            // using the cached groups.
            if (bar == null || bar.Rt == null || bar.Rt.parent != shape.parent) {
                Bar old = Make(shape.parent);
                if (bar != null) {
                    if (bar.Rt != null) UnityEngine.Object.Destroy(bar.Rt.gameObject);
                    for (int k = 0; k < 3; k++) {
                        old.Hid[k] = bar.Hid[k];
                        old.Groups[k] = bar.Groups[k];
                    }
                }
                bar = old;
                Bars[gid] = bar;
            }
            // The bar's active state follows whether the gui is active in the hierarchy and the
            // fill's own object is active.
            Tx.Active(bar.Rt.gameObject, gui.activeInHierarchy && shape.gameObject.activeSelf);
            Rect sr = shape.rect;
            // The width is at least 30 and the height is kept between 4.5 and 8: a 20 by 10 fill
            // gives a 30 by 8 bar.
            float w = Mathf.Max(30f, sr.width);
            float h = Mathf.Clamp(sr.height, 4.5f, 8f);
            // The centre of the fill's rect is taken to world space and back into the parent's
            // space, then used as the bar's position with z set to 0.
            Vector3 wc = shape.parent.InverseTransformPoint(
                shape.TransformPoint(sr.center));
            Vector3 wp = new Vector3(wc.x, wc.y, 0f);
            Vector3 lp = bar.Rt.localPosition;
            // The position is written only when it is off by 0.01 or more, so a still bar doesn't
            // touch its transform.
            if (Mathf.Abs(lp.x - wp.x) >= 0.01f || Mathf.Abs(lp.y - wp.y) >= 0.01f
                || Mathf.Abs(lp.z) >= 0.01f) bar.Rt.localPosition = wp;
            Size(bar, w, h);
            float pct = Mathf.Clamp01(ch.GetHealthPercentage());
            // The fill is inset 1 px on each side and is never narrower than it is tall. With w
            // 100 and h 8, 50% health gives 49 by 6, and 1% gives 6 by 6 rather than 0.98 by 6.
            Tx.Size(bar.Fill.rectTransform, new Vector2(
                Mathf.Max(h - 2f, (w - 2f) * pct), h - 2f));
            // At or below 0.1% health the fill and grit are switched off rather than left at that
            // minimum width.
            Tx.Enabled(bar.Fill, pct > 0.001f);
            Tx.Size(bar.Grit.rectTransform, bar.Fill.rectTransform.sizeDelta);
            Tx.Enabled(bar.Grit, pct > 0.001f);
            // Own side means tamed, showing the game's friendly fill, or a player that Ally
            // accepts.
            bool own = ch.IsTamed()
                || friend != null && friend.gameObject.activeInHierarchy
                || Ally(ch);
            // Own bars use the durability colours at four fixed steps; 0.5 health maps to 0.6.
            Color c = own
                ? HotbarScaler.DurabilityColor(pct > 0.6f ? 0.9f : pct > 0.4f ? 0.6f
                      : pct > 0.2f ? 0.3f : 0.1f)
                : FoeColour(pct);
            if (bar.Fill.color != c) bar.Fill.color = c;
            if (bar.Grit.color != c) bar.Grit.color = c;
            // A missing number is retried at most once a second.
            if (bar.Num == null && Time.unscaledTime >= bar.NumAt) {
                bar.NumAt = Time.unscaledTime + 1f;
                MakeNum(bar);
            }
            if (bar.Num != null) {
                // The FieldInfo fallback for the health text is looked up only when the fast
                // accessor is missing.
                if (_rText == null && _fText == null) {
                    _fText = AccessTools.Field(hd.GetType(), "m_healthText");
                }
                Component eh = _rText != null ? _rText(hd) : _fText?.GetValue(hd) as Component;
                // While the game's health text is showing, our number is hidden, so only one
                // number appears.
                bool showText = eh != null && eh.gameObject.activeInHierarchy;
                Tx.Active(bar.Num.gameObject, !showText);
                if (!showText) {
                    // Health is rounded up, so 12.3 of 40 reads 13/40; the text is rebuilt only
                    // when either number changes.
                    int now = Mathf.CeilToInt(ch.GetHealth());
                    int max = Mathf.CeilToInt(ch.GetMaxHealth());
                    if (now != bar.Now || max != bar.Max) {
                        bar.Now = now;
                        bar.Max = max;
                        GameText.SetText(bar.Num,
                            NumberText.Int(Mathf.Max(0, now)) + "/" + NumberText.Int(max));
                    }
                    Color nc = own ? NumColour(pct) : FoeNumColour(pct);
                    if (bar.NumCol != nc) {
                        bar.NumCol = nc;
                        GameText.SetColor(bar.Num, nc);
                    }
                    RectTransform r = (RectTransform)bar.Num.transform;
                    Tx.Anchored(r, Vector2.zero);
                    Tx.Last(r);
                }
            }
            Tx.Last(bar.Rt);
        }
        /// <summary>
        /// Sets the game fill in slot k (0 fast, 1 slow, 2 friendly) to zero alpha. When the same
        /// component was seen before, its cached group is used and GetComponent is skipped.
        /// </summary>
        private static void Clear(Bar bar, int k, Component c) {
            if (c == null) return;
            CanvasGroup cg = null;
            // ReferenceEquals checks that the slot still holds this exact component; a different
            // component takes the full path and replaces the cache.
            if (bar != null && ReferenceEquals(bar.Hid[k], c) && bar.Groups[k] != null) {
                cg = bar.Groups[k];
            }
            if (cg == null) {
                Clear(c);
                if (bar != null) {
                    bar.Hid[k] = c;
                    bar.Groups[k] = c.GetComponent<CanvasGroup>();
                }
                return;
            }
            if (cg.alpha != 0f) cg.alpha = 0f;
        }
        /// <summary>
        /// Gets or adds a canvas group on the component's object and sets its alpha to 0.
        /// </summary>
        private static void Clear(Component c) {
            if (c == null) return;
            CanvasGroup cg = c.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>();
            if (cg.alpha != 0f) cg.alpha = 0f;
        }

        /// <summary>
        /// Once HideAll has run, further unstyled updates cost nothing until Run sees styling on
        /// again.
        /// </summary>
        private static bool _allHidden;
        /// <summary>
        /// Turns every bar off and puts each cached game fill group back to full alpha, then drops
        /// the bars that have been destroyed.
        /// </summary>
        private static void HideAll() {
            if (_allHidden) return;
            _allHidden = true;
            foreach (KeyValuePair<int, Bar> p in Bars) {
                Bar b = p.Value;
                if (b.Rt != null) Tx.Active(b.Rt.gameObject, false);
                for (int k = 0; k < 3; k++) {
                    CanvasGroup g = b.Groups[k];
                    if (g != null && g.alpha != 1f) g.alpha = 1f;
                }
            }
            Prune();
        }
        /// <summary>
        /// Applies the size only when the width or height changed. A new bar's W and H start at 0,
        /// so its first call always applies.
        /// </summary>
        private static void Size(Bar b,
                                   float w, float h) {
            if (Mathf.Approximately(b.W, w) && Mathf.Approximately(b.H, h)) return;
            b.W = w;
            b.H = h;
            b.Rt.sizeDelta = new Vector2(w, h);
            // The sliced pill's borders are scaled to the height: h 8 gives a multiplier of 2 for
            // the back and 16/6, about 2.67, for the 6 px fill.
            b.Back.pixelsPerUnitMultiplier = 16f / h;
            b.Fill.pixelsPerUnitMultiplier = 16f / Mathf.Max(1f, h - 2f);
            // The texture repeats every 40 px, so the uv rect tiles it rather than
            // stretching one copy across everything.
            b.Grit.uvRect = new Rect(0, 0, w / 40f, h / 40f);
            // Four 1 px marks sit at each fifth of the inner width, shifted half a pixel to centre
            // on the boundary: w 100 puts the first at 20.1 and the last at 78.9.
            for (int k = 0; k < b.Ticks.Length; k++) {
                RectTransform r = b.Ticks[k].rectTransform;
                r.sizeDelta = new Vector2(1f, h - 1f);
                r.anchoredPosition = new Vector2(
                    1f + (w - 2f) * (k + 1) * 0.2f - 0.5f, 0f);
            }
        }
        /// <summary>
        /// Builds a centred bar root under the parent with a dark pill back. Fill, Grit and four
        /// fifth marks are added as children in that order, so later ones draw over earlier ones,
        /// and the number comes last.
        /// </summary>
        private static Bar Make(Transform parent) {
            Sprite pill = ShipBars.Pill();
            Bar b = new Bar();
            GameObject go = new GameObject("RH_CreatureBar",
                typeof(RectTransform));
            go.transform.SetParent(parent, false);
            b.Rt = (RectTransform)go.transform;
            b.Rt.anchorMin = b.Rt.anchorMax = b.Rt.pivot = new Vector2(0.5f, 0.5f);
            b.Back = go.AddComponent<Image>();
            b.Back.sprite = pill;
            b.Back.type = Image.Type.Sliced;
            b.Back.color = new Color(0.06f, 0.045f, 0.03f, 0.92f);
            b.Back.raycastTarget = false;
            b.Fill = Part<Image>(go.transform, "Fill");
            b.Fill.sprite = pill;
            b.Fill.type = Image.Type.Sliced;
            b.Grit = Part<RawImage>(go.transform, "Grit");
            b.Grit.texture = GritTexture.Get();
            b.Ticks = new Image[4];
            for (int k = 0; k < 4; k++) {
                b.Ticks[k] = Part<Image>(go.transform, "Fifth" + (k + 1));
                b.Ticks[k].color = new Color(0.04f, 0.03f, 0.02f, 0.85f);
            }
            MakeNum(b);
            // Number retries wait one second from creation.
            b.NumAt = Time.unscaledTime + 1f;
            return b;
        }
        /// <summary>
        /// Creates the centred number text, using SlotCount's Averia text first and GameText as the
        /// fallback. If both fail, Num stays null and TickOne retries.
        /// </summary>
        private static void MakeNum(Bar b) {
            if (b.Rt == null) return;
            b.Num = SlotCount.MakeAveria(b.Rt)
                ?? GameText.Create(b.Rt, "", 12f, Color.white, false);
            if (b.Num == null) return;
            b.Now = b.Max = -1;
            b.NumCol = Color.clear;
            RectTransform r = (RectTransform)b.Num.transform;
            // Centred rather than left aligned.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(120f, 16f);
            SlotCount.Size(b.Num, 12f);
            // Alignment is set by reflection to the enum member named Center; a type without one
            // keeps its alignment.
            PropertyInfo ai = AccessTools.Property(b.Num.GetType(), "alignment");
            if (ai != null && ai.PropertyType.IsEnum) {
                try { ai.SetValue(b.Num, Enum.Parse(ai.PropertyType, "Center"), null); }
                catch { }
            }
            GameText.SetColor(b.Num, new Color(0.92f, 0.88f, 0.80f, 1f));
            GameText.BlackEdge(b.Num, 0.28f);
        }
        /// <summary>
        /// Counts a player as an ally unless both that player and the local player have PVP on, or
        /// when there is no local player. Anything that isn't a player returns false.
        /// </summary>
        private static bool Ally(Character ch) {
            Player p = ch as Player;
            if (p == null) return false;
            Player me = Player.m_localPlayer;
            return !p.IsPVPEnabled() || me == null || !me.IsPVPEnabled();
        }

        /// <summary>
        /// Maps a health fraction to a band: above 0.6 healthy, above 0.4 wounded, above 0.2 badly
        /// hurt, otherwise near death. 0.5 gives FoeWounded, and exactly 0.2 gives FoeNearDeath.
        /// </summary>
        internal static Color FoeColour(float hp) {
            if (hp > 0.6f) return FoeHealthy;
            if (hp > 0.4f) return FoeWounded;
            if (hp > 0.2f) return FoeBadly;
            return FoeNearDeath;
        }
        /// <summary>
        /// Foe numbers stay off-white above 0.6 and then take the fill's colour.
        /// </summary>
        internal static Color FoeNumColour(float hp) {
            return hp > 0.6f ? NumWhite : FoeColour(hp);
        }
        /// <summary>
        /// Own-side numbers stay off-white above 0.6 and then use the same durability steps as the
        /// own fill.
        /// </summary>
        internal static Color NumColour(float hp) {
            return hp > 0.6f ? NumWhite
                 : HotbarScaler.DurabilityColor(hp > 0.4f ? 0.6f : hp > 0.2f ? 0.3f : 0.1f);
        }
        /// <summary>
        /// Builds a centred number under the given bar rect and places it below the bar: for h 8
        /// its centre sits at y -12, half the height plus 8. Returns null when neither kind of text
        /// can be made.
        /// </summary>
        internal static Component MakeBarNum(RectTransform bar, float h) {
            Component n = SlotCount.MakeAveria(bar) ?? GameText.Create(bar, "", 12f, Color.white, false);
            if (n == null) return null;
            RectTransform r = (RectTransform)n.transform;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(120f, 16f);
            // Below the bar, hanging off its lower edge rather than sitting inside the
            // coloured strip where the fill crosses it.
            r.anchoredPosition = new Vector2(0f, -h * 0.5f - 8f);
            SlotCount.Size(n, 12f);
            PropertyInfo ai = AccessTools.Property(n.GetType(), "alignment");
            if (ai != null && ai.PropertyType.IsEnum) {
                try { ai.SetValue(n, Enum.Parse(ai.PropertyType, "Center"), null); }
                catch { }
            }
            GameText.SetColor(n, NumWhite);
            GameText.BlackEdge(n, 0.28f);
            return n;
        }
        /// <summary>
        /// Adds a child graphic that ignores raycasts, anchored to the parent's left middle and
        /// inset 1 px, so parts w - 2 wide leave equal 1 px margins.
        /// </summary>
        private static T Part<T>(Transform parent, string name)
                where T : Graphic {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 0.5f);
            r.anchoredPosition = new Vector2(1f, 0f);
            T c = go.AddComponent<T>();
            c.raycastTarget = false;
            return c;
        }
    }
    // The distance at which creature bars show. A configured distance above 0 replaces
    // the game's own; otherwise the game's original value is put back.
    [HarmonyPatch(typeof(EnemyHud), "LateUpdate")]
    internal static class EnemyBars_Distance {
        /// <summary>
        /// The EnemyHud whose original show distance is held in _theirs.
        /// </summary>
        private static EnemyHud _for;
        private static float _theirs;
        /// <summary>
        /// The game's value is captured the first time each new instance is seen, before anything
        /// is written, so setting the option back to 0 restores it: with 0 configured and an
        /// original of 30, 30 is written back.
        /// </summary>
        private static void Prefix(EnemyHud __instance) {
            float want = VeldeVelPlugin.EnemyBarDistance.Value;
            if (!ReferenceEquals(_for, __instance)) {
                _for = __instance;
                _theirs = __instance.m_maxShowDistance;
            }
            float set = want > 0f ? want : _theirs;
            // The distance is written only when it differs from the current value.
            if (__instance.m_maxShowDistance != set) __instance.m_maxShowDistance = set;
        }
    }
}
