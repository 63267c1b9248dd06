using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VeldeVel
{
    // Keeps the crafting station's level marker beside the station's name: scaled to the
    // height of the name's text and placed a small gap right of its inked end.
    internal static class StationLevel
    {
        private static FieldInfo _name, _root;
        private static System.Reflection.PropertyInfo _bounds, _text;
        private static Type _boundsFor;
        private const float Gap = 10f;

        private static readonly Vector3[] Wc = new Vector3[4];
        private static InventoryGui _gui;
        private static Component _nameC;
        private static RectTransform _lvl;

        // Once placed for a name, the marker is left alone for ten frames while the name
        // stays the same.
        private static string _placedFor;
        private static int _nextFrame;

        internal static void Tick(InventoryGui gui)
        {
            if (_name == null)
            {
                _name = AccessTools.Field(typeof(InventoryGui), "m_craftingStationName");
                _root = AccessTools.Field(typeof(InventoryGui), "m_craftingStationLevelRoot");
            }
            // The name and the level root are looked up again only for a different gui, or
            // when either has gone.
            if (gui != _gui || _nameC == null || _lvl == null)
            {
                _gui = gui;
                _placedFor = null;
                _nameC = _name == null ? null : _name.GetValue(gui) as Component;
                _lvl = _root == null ? null : _root.GetValue(gui) as RectTransform;
            }
            var name = _nameC; var lvl = _lvl;
            // Clearing _placedFor makes the marker get placed again as soon as both parts are
            // shown.
            if (name == null || lvl == null || !lvl.gameObject.activeInHierarchy || !name.gameObject.activeInHierarchy) { _placedFor = null; return; }
            if (_boundsFor != name.GetType())
            {
                _boundsFor = name.GetType();
                _bounds = AccessTools.Property(_boundsFor, "textBounds");
                _text = AccessTools.Property(_boundsFor, "text");
            }
            string word = _text == null ? "" : _text.GetValue(name, null) as string ?? "";
            // The same text within ten frames of the last placement is left alone.
            if (_placedFor != null && word == _placedFor && Time.frameCount < _nextFrame) return;
            _placedFor = null;
            Bounds b;
            var m = _bounds == null ? null : _bounds.GetValue(name, null);
            // Bounds less than one unit tall mean the text has not been laid out, so the marker is
            // not moved.
            if (m is Bounds t && t.size.y >= 1f) b = t; else return;
            var local = name.transform;
            // R is the top-right and r the bottom-right of the text's inked bounds, in world
            // space.
            Vector3 R = local.TransformPoint(new Vector3(b.max.x, b.max.y, 0)), r = local.TransformPoint(new Vector3(b.max.x, b.min.y, 0));
            float hText = R.y - r.y;
            if (hText <= 0.01f) return;
            lvl.GetWorldCorners(Wc);
            float hLvl = Wc[1].y - Wc[0].y;
            if (hLvl <= 0.01f) return;
            _placedFor = word;
            _nextFrame = Time.frameCount + 10;
            // The marker is scaled to the text's height when they differ by more than a percent.
            if (Mathf.Abs(hLvl - hText) > 0.01f * hText) { lvl.localScale *= hText / hLvl; lvl.GetWorldCorners(Wc); }

            float k = local.lossyScale.x;
            if (k <= 0) k = 1;
            // The gap is 10 local units converted to world units through the parent's scale. With
            // a lossy scale of 0.5 and a local scale of 1, the gap is 5.
            float gap = Gap * k / Mathf.Max(0.0001f, local.localScale.x);
            float x = R.x + gap;
            // Vertically centred on the text.
            float y = (R.y + r.y) * 0.5f;
            // The marker is moved so its left edge is at x and its vertical middle is at y.
            float mx = x - Wc[0].x, my = y - (Wc[0].y + Wc[1].y) * 0.5f;
            // Offsets of 0.05 or less are ignored.
            if (Mathf.Abs(mx) > 0.05f || Mathf.Abs(my) > 0.05f) lvl.position += new Vector3(mx, my, 0);
        }
    }
}
