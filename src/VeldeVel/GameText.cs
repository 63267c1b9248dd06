using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    internal static class GameText
    {
        private static Component _sans, _serif;
        private static System.Reflection.PropertyInfo _text, _size, _color, _align, _wrap, _auto;
        private static System.Reflection.PropertyInfo _olWidth, _olColor;
        private static System.Type _olFor;
        private static System.Reflection.PropertyInfo _min, _max;
        private static readonly Dictionary<int, float> FitDone = new Dictionary<int, float>();

        public static void BlackEdge(Component txt, float width = 0.28f)
        {
            if (txt == null) return;
            var t = txt.GetType();
            // Property lookups are cached per component type and redone only when the type
            // changes.
            if (_olFor != t)
            {
                _olFor = t;
                _olWidth = AccessTools.Property(t, "outlineWidth");
                _olColor = AccessTools.Property(t, "outlineColor");
            }
            try
            {
                // PropertyInfo.SetValue does not apply conversion operators, so the boxed value is
                // passed as Color32.
                _olColor?.SetValue(txt, (Color32)new Color(0f, 0f, 0f, 1f), null);
                _olWidth?.SetValue(txt, width, null);
            }
            catch { }
        }

        /// <summary>Set only on change: Unity rebuilds mesh/material/canvas on every assignment.</summary>
        public static void SetColor(Component txt, Color c)
        {
            if (txt == null || _color == null) return;
            // A Graphic is compared and set directly, without reflection.
            if (txt is Graphic g) { if (!g.color.Equals(c)) g.color = c; return; }
            try { if (!((Color)_color.GetValue(txt, null)).Equals(c)) _color.SetValue(txt, c, null); } catch { }
        }
        public static void SetText(Component txt, string text)
        {
            if (txt == null || _text == null) return;
            try { if (!string.Equals(_text.GetValue(txt, null) as string, text)) _text.SetValue(txt, text, null); } catch { }
        }

        /// <summary>Confine a text to a fixed slot, box and size ceiling, so no string can push
        /// past its edge: the text shrinks instead.</summary>
        public static void Fit(Component txt, float width, float maxSize)
        {
            if (txt == null) return;
            if (_max == null) { var t = txt.GetType(); _min = AccessTools.Property(t, "fontSizeMin"); _max = AccessTools.Property(t, "fontSizeMax"); }
            var rt = (RectTransform)txt.transform;
            // The slot is 1.5 times the ceiling tall. For example, maxSize 20 gives a box 30 high.
            var slot = new Vector2(width, maxSize * 1.5f);
            // Small float differences are ignored so the rect isn't reassigned and rebuilt on
            // every call.
            if ((rt.sizeDelta - slot).sqrMagnitude > 0.01f) rt.sizeDelta = slot;
            int key = ((Object)txt).GetInstanceID();
            // The cache is keyed by instance ID. A repeat call with the same ceiling skips the
            // reflection reads, but the slot size above is still checked on every call.
            if (FitDone.TryGetValue(key, out float done) && done == maxSize) return;
            try
            {
                if (!Mathf.Approximately((float)_max.GetValue(txt, null), maxSize))
                {
                    // Auto-sizing may shrink a long text down to size 7, but no further.
                    _min?.SetValue(txt, 7f, null);
                    _max.SetValue(txt, maxSize, null);
                    _size?.SetValue(txt, maxSize, null);
                }
                // Explicit only — never rely on the component default; without it a long text
                // clips instead of shrinking.
                if (_auto != null && !(bool)_auto.GetValue(txt, null)) _auto.SetValue(txt, true, null);
                // The cache is cleared wholesale once it passes 2000 entries. This stops IDs of
                // destroyed texts from piling up, and a cleared entry only costs one more pass of
                // the work below.
                if (FitDone.Count > 2000) FitDone.Clear();
                FitDone[key] = maxSize;
            }
            catch { }
        }

        /// <summary>Lay one text, or a black-twin pair from Shadowed, into a slot centred at pos:
        /// the same string on every copy, each fitted to width and the size ceiling (Fit). The last
        /// copy takes the colour; a twin before it stays black at the colour's opacity, dropped a
        /// little down and to the right. Like Fit and Tx, nothing unchanged is written again.</summary>
        public static void Place(Component[] texts, Vector2 pos, string text, float width, float size, Color color)
        {
            if (texts == null) return;
            // The drop is 6% of the size, at least 1. For example, size 26 drops the twin 1.56.
            float drop = Mathf.Max(1f, size * 0.06f);
            for (int i = 0; i < texts.Length; i++)
            {
                Component t = texts[i];
                if (t == null) continue;
                bool twin = i < texts.Length - 1;
                Fit(t, width, size);
                SetText(t, text);
                SetColor(t, twin ? new Color(0f, 0f, 0f, 0.7f * color.a) : color);
                Tx.Anchored((RectTransform)t.transform, twin ? pos + new Vector2(drop, -drop) : pos);
            }
        }

        /// <summary>A black twin plus the given colour, same vanilla face as everything else here.</summary>
        public static Component[] Shadowed(Transform parent, float size, Color color, bool serif, Component template = null)
        {
            // The edge is created first, so it sits below top among the siblings.
            Component edge = template != null
                ? CreateFrom(template, parent, "", size, new Color(0f, 0f, 0f, 0.7f))
                : Create(parent, "", size, new Color(0f, 0f, 0f, 0.7f), serif);
            Component top = template != null
                ? CreateFrom(template, parent, "", size, color)
                : Create(parent, "", size, color, serif);
            return edge != null && top != null ? new Component[] { edge, top } : null;
        }

        /// <summary>Put a glyph-back pair at the END of its parent, drawn after every sibling.
        /// Nothing is written when the pair already sits last, in order.</summary>
        public static void KeepLast(Component[] t)
        {
            if (t == null) return;
            int present = 0;
            Transform parent = null;
            bool sameParent = true;
            // Only the first two entries count as the pair. Null entries are skipped, so a single
            // text is also kept last.
            for (int i = 0; i < t.Length && i < 2; i++)
            {
                if (t[i] == null) continue;
                var tr = t[i].transform.parent;
                if (present == 0) parent = tr;
                else if (tr != parent) sameParent = false;
                present++;
            }
            if (present == 0) return;
            bool sim = sameParent && parent != null;
            if (sim)
            {
                int seen = 0;
                int end = parent.childCount;
                int j = 0;
                while (j < t.Length && j < 2 && sim)
                {
                    if (t[j] != null)
                    {
                        // The pair is in place only when its present entries fill the last slots
                        // in order. With 10 children and both texts present, edge must be at index
                        // 8 and top at index 9.
                        if ((t[j].transform as Transform).GetSiblingIndex() != end - present + seen)
                            sim = false;
                        seen++;
                    }
                    j++;
                }
            }
            if (sim) return;
            // Moving edge first and then top leaves top last, so it is drawn over its black twin.
            for (int i = 0; i < t.Length && i < 2; i++)
                if (t[i] != null) (t[i].transform as Transform).SetAsLastSibling();
        }

        /// <summary>A text cloned from the game's own, so it carries the game's font and look.</summary>
        public static Component Create(Transform parent, string text, float size, Color color, bool serif = false)
        {
            var iui = InventoryGui.instance;
            if (iui == null) return null;
            if (_sans == null) _sans = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription")?.GetValue(iui) as Component;
            if (_serif == null) _serif = AccessTools.Field(typeof(InventoryGui), "m_recipeName")?.GetValue(iui) as Component;
            // Each face falls back to the other when its source field is missing.
            return CreateFrom(serif ? _serif ?? _sans : _sans ?? _serif, parent, text, size, color);
        }

        private static readonly List<GameObject> Spares = new List<GameObject>();

        // _spareOf names the source the pool was built from; spares are only handed out for it.
        private static Transform _spareBox;
        private static Component _spareOf;

        /// <summary>Build the pool of stripped clones of the sans text ahead of time, so later
        /// clones of that source are taken ready instead of instantiated.</summary>
        internal static bool MakeSpares(int n, int want)
        {
            var iui = InventoryGui.instance;
            if (iui == null) return true;
            if (_sans == null) _sans = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription")?.GetValue(iui) as Component;
            if (_sans == null) return true;
            // The pool is rebuilt when the sans source changes or the box has been destroyed.
            // Spares built for the old source are dropped from the list.
            if (_spareOf != _sans || _spareOf == null || _spareBox == null)
            {
                Spares.Clear();
                _spareOf = _sans;
                var box = new GameObject("RH_SpareTexts", typeof(RectTransform));
                // The box stays inactive, so spares parked under it are neither drawn nor updated.
                box.SetActive(false);
                box.transform.SetParent(iui.transform, false);
                _spareBox = box.transform;
            }
            // Each call builds at most n clones, so the work can be spread over frames until the
            // pool reaches want. The method also returns true when there is no inventory UI or
            // text to clone from.
            for (int i = 0; i < n && Spares.Count < want; i++)
            {
                var go = Object.Instantiate(_sans.gameObject, _spareBox, false);
                Strip(go);
                Spares.Add(go);
            }
            return Spares.Count >= want;
        }

        /// <summary>Strip the game-specific decoration from a cloned text object: any auto-size or
        /// optimal-width layout components, and any children. What remains is the text and nothing
        /// the game wants to resize behind us.</summary>
        private static void Strip(GameObject go)
        {
            go.name = "RH_GameText";
            // Destroy is deferred to the end of the frame, so the children still count until then.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                Object.Destroy(go.transform.GetChild(i).gameObject);
            var glue = go.GetComponents<Component>();
            for (int i = 0; i < glue.Length; i++)
                if (glue[i] is LayoutElement || glue[i] is ContentSizeFitter)
                    Object.Destroy(glue[i]);
        }

        /// <summary>Pull a ready clone out of the pool, giving it the template's active state.</summary>
        private static GameObject TakeSpare(Component template, Transform parent)
        {
            // Spares are handed out only for the exact source the pool was built from. Any other
            // template is always instantiated.
            if (Spares.Count == 0 || _spareBox == null || (object)template != _spareOf || template == null) return null;
            while (Spares.Count > 0)
            {
                int last = Spares.Count - 1;
                var go = Spares[last];
                Spares.RemoveAt(last);
                // A spare destroyed along with its box reads as null and is skipped.
                if (go == null) continue;
                // The spare's active state is set to match the template's. It is then moved out of
                // the inactive box so it takes its new parent's visibility.
                bool active = template.gameObject.activeSelf;
                if (go.activeSelf != active) go.SetActive(active);
                go.transform.SetParent(parent, false);
                return go;
            }
            return null;
        }

        /// <summary>Clone a specific text object — for when one should sit exactly like another.</summary>
        public static Component CreateFrom(Component template, Transform parent, string text, float size, Color color)
        {
            if (template == null) return null;
            // The property lookups come from the first template's type and are reused for every
            // later text.
            if (_text == null)
            {
                var t = template.GetType();
                _text = AccessTools.Property(t, "text");
                _size = AccessTools.Property(t, "fontSize");
                _color = AccessTools.Property(t, "color");
                _align = AccessTools.Property(t, "alignment");
                _wrap = AccessTools.Property(t, "enableWordWrapping");
                _auto = AccessTools.Property(t, "enableAutoSizing");
            }
            var sw = Sub.Start();
            GameObject go = TakeSpare(template, parent);
            if (go == null)
            {
                go = Object.Instantiate(template.gameObject, parent, false);
                Strip(go);
                Sub.Stop("text.newCopy", sw);
            }
            else Sub.Stop("text.spareCopy", sw);
            var comp = go.GetComponent(template.GetType());
            var rect = (RectTransform)go.transform;
            // The anchor and pivot are centred. The default height is 1.6 times the font size, so
            // size 18 gives a 160 by 28.8 box.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(160f, size * 1.6f);
            try
            {
                // Auto-sizing stays off, so the given size holds until Fit turns auto-sizing on.
                _auto?.SetValue(comp, false, null);
                _text?.SetValue(comp, text, null);
                _size?.SetValue(comp, size, null);
                _color?.SetValue(comp, color, null);
                if (_align != null && _align.PropertyType.IsEnum) _align.SetValue(comp, System.Enum.Parse(_align.PropertyType, "Center"), null);
                _wrap?.SetValue(comp, false, null);
                // The label does not catch raycasts, so it never swallows clicks meant for the UI
                // beneath it.
                if (comp is Graphic g) g.raycastTarget = false;
            }
            catch (System.Exception e) { Quiet.Warn("Game text: " + e.Message); }
            return comp;
        }
    }
}
