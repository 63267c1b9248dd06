using System.Collections.Generic;
using UnityEngine;

namespace VeldeVel
{
    // Transform setters that write only when the value actually differs (positions and sizes within a
    // small tolerance), so a per-frame layout pass does not keep dirtying the hierarchy. Toggling and
    // reordering are counted per object, and an object changed on many frames in a row is reported
    // in the log.
    internal static class Tx
    {
        /// <summary>
        /// Differences below 0.01 on every axis count as equal, so drift smaller than that is never
        /// written back.
        /// </summary>
        private const float Eps = 0.01f;

        private static bool Same(Vector2 a, Vector2 b) =>
            Mathf.Abs(a.x - b.x) < Eps && Mathf.Abs(a.y - b.y) < Eps;
        private static bool Same(Vector3 a, Vector3 b) =>
            Mathf.Abs(a.x - b.x) < Eps && Mathf.Abs(a.y - b.y) < Eps && Mathf.Abs(a.z - b.z) < Eps;

        public static void Scale(Transform t, Vector3 v) { if (!Same(t.localScale, v)) t.localScale = v; }
        public static void Pos(Transform t, Vector3 v) { if (!Same(t.position, v)) t.position = v; }
        public static void Anchored(RectTransform t, Vector2 v) { if (!Same(t.anchoredPosition, v)) t.anchoredPosition = v; }
        public static void Size(RectTransform t, Vector2 v) { if (!Same(t.sizeDelta, v)) t.sizeDelta = v; }
        public static void Anchors(RectTransform t, Vector2 min, Vector2 max, Vector2 pivot)
        {
            if (t.anchorMin != min) t.anchorMin = min;
            if (t.anchorMax != max) t.anchorMax = max;
            if (t.pivot != pivot) t.pivot = pivot;
        }

        // Per object, the consecutive frames it was changed on; after 120 in a row it is named in the
        // log, at most eight times per run.
        private static readonly Dictionary<int, long> Churn = new Dictionary<int, long>();
        private static int _churnSaid;

        private static void Changed(UnityEngine.Object o, Transform at, string what)
        {
            // After eight warnings the tracking stops altogether and nothing more is counted.
            if (_churnSaid >= 8) return;
            int id = o.GetInstanceID();
            int frame = Time.frameCount;
            Churn.TryGetValue(id, out long v);
            // The frame number sits above bit 16 and the run length in the low 16 bits. Frame 500
            // with a run of 3 is stored as 500 * 65536 + 3 = 32768003. A missing entry reads as
            // frame 0, run 0.
            int last = (int)(v >> 16), run = (int)(v & 0xFFFF);
            // A second change within the same frame leaves the run as it is. A gap of a frame or
            // more starts it again at 1.
            if (frame == last + 1) run++;
            else if (frame != last) run = 1;
            if (run >= 120)
            {
                // The run starts over after each warning, so a lasting fight is reported again
                // every 120 frames until the cap of eight.
                run = 0;
                _churnSaid++;
                string p = at.name; var a = at.parent;
                for (int i = 0; i < 4 && a != null; i++, a = a.parent) p = a.name + "/" + p;
                VeldeVelPlugin.Log.LogWarning(
                    $"VeldeVel: '{p}' was {what} on 120 frames in a row. Two things may be fighting over it.");
            }
            // This bounds memory. Clearing drops every run in progress, so those objects start
            // counting from 1 again.
            if (Churn.Count > 4000) Churn.Clear();
            Churn[id] = ((long)frame << 16) | (uint)run;
        }

        public static void Isolate(Component c)
        {
            // The object gets a Canvas of its own once only, and null is ignored. A nested Canvas
            // rebuilds its children apart from the parent canvas.
            if (c == null || c.GetComponent<Canvas>() != null) return;
            c.gameObject.AddComponent<Canvas>();
        }

        public static void Active(GameObject g, bool on)
        {
            if (g.activeSelf != on) { g.SetActive(on); Changed(g, g.transform, "switched on and off"); }
        }

        public static void Enabled(Behaviour b, bool on)
        {
            if (b.enabled != on) { b.enabled = on; Changed(b, b.transform, "switched on and off"); }
        }

        // Reorder only when actually out of order.
        public static void First(Transform t) { if (t.GetSiblingIndex() != 0) { t.SetAsFirstSibling(); Changed(t, t, "moved in the drawing order"); } }
        /// <summary>
        /// A root transform has no parent to count siblings in, so it is left where it is.
        /// </summary>
        public static void Last(Transform t) { if (t.parent != null && t.GetSiblingIndex() != t.parent.childCount - 1) { t.SetAsLastSibling(); Changed(t, t, "moved in the drawing order"); } }
    }
}
