using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace VeldeVel
{
    // Times the first open of the inventory screen: from the frame it becomes visible, thirty frames
    // are watched, and the slowest of them and the mod's work over them go to the log once.
    internal static class FirstOpen
    {
        /// <summary>
        /// _was is the last frame's visibility. _done makes the measurement happen only once while
        /// the game runs.
        /// </summary>
        static bool _was, _done;
        static int _left;
        static float _worst;

        internal static bool Active { get { return _left > 0; } }

        internal static void Tick()
        {
            if (_done) return;
            bool now = InventoryGui.IsVisible();
            // Only a change to visible starts the window. Perf.Totals here throws away totals
            // gathered before the open.
            if (now && !_was && _left == 0) { _left = 30; _worst = 0; Perf.Totals(); }
            // Updated before the check below, so closing and reopening inside the window does not
            // restart it, since _left is not zero.
            _was = now;
            if (_left <= 0) return;
            float dt = Time.unscaledDeltaTime * 1000f;
            if (dt > _worst) _worst = dt;
            if (--_left == 0)
            {
                // Set before logging, so later opens are never measured.
                _done = true;
                VeldeVelPlugin.Log.LogInfo("VeldeVel first backpack open: slowest frame " + _worst.ToString("0") + " ms (game and all mods); this mod's work over 30 frames in ms:" + Perf.Totals());
                VeldeVelPlugin.Log.LogInfo("VeldeVel first backpack open, the parts (ms in all / slowest single call / calls; a part includes the parts it calls):" + Sub.Report());
            }
        }
    }

    // Named stopwatches for the parts of the mod that a frame pass calls. They count only while
    // FirstOpen is watching.
    internal static class Sub
    {
        private class Part { public string Name; public double Ms, Max; public int Calls; }
        private static readonly Dictionary<string, Part> Parts = new Dictionary<string, Part>();

        /// <summary>
        /// Zero means FirstOpen is not watching, and Stop then does nothing.
        /// </summary>
        internal static long Start() { return FirstOpen.Active ? System.Diagnostics.Stopwatch.GetTimestamp() : 0; }
        internal static void Stop(string name, long t0)
        {
            if (t0 == 0) return;
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0
                / System.Diagnostics.Stopwatch.Frequency;
            Part p;
            if (!Parts.TryGetValue(name, out p)) Parts[name] = p = new Part { Name = name };
            p.Ms += ms;
            p.Calls++;
            if (ms > p.Max) p.Max = ms;
        }
        internal static string Report()
        {
            List<Part> parts = new List<Part>(Parts.Values);
            // Largest total first.
            parts.Sort(delegate(Part a, Part b) { return b.Ms.CompareTo(a.Ms); });
            StringBuilder sb = new StringBuilder();
            foreach (Part p in parts)
            {
                // Parts under 0.2 ms in all are left out. If none remain, the line says so.
                if (p.Ms < 0.2) continue;
                sb.Append(' ').Append(p.Name).Append('=').Append(p.Ms.ToString("0.0"))
                  .Append('/').Append(p.Max.ToString("0.0")).Append('(').Append(p.Calls).Append(')');
            }
            Parts.Clear();
            return sb.Length > 0 ? sb.ToString() : " (none over 0.2 ms)";
        }
    }
}
