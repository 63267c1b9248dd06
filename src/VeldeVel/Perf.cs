/*
 * Measures how much time the mod's own code takes per frame, split into numbered sections, and
 * logs it. Begin marks a start, End charges the time since the last mark to a section, and Time
 * charges one wrapped action; all three feed the per-section sums in Totals_ and this frame's sum
 * in _frameMod. Frame must run once per frame: it folds _frameMod into the slowest-frame figures,
 * then every five seconds logs averages through Report. Report and Totals both empty Totals_, so
 * whichever is called first takes the sums gathered so far.
 */
using System;
using System.Diagnostics;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace VeldeVel
{
    // Per-frame timing for the mod's own work.
    internal static class Perf
    {
        /// <summary>
        /// Each constant indexes both Names and Totals_, so Count must match the length of Names.
        /// </summary>
        public const int Vanilla = 0;
        public const int Food = 1;
        public const int Status = 2;
        public const int Minimap = 3;
        public const int Hotbar = 4;
        public const int KeyHints = 5;
        public const int Rings = 6;
        public const int Equip = 7;
        public const int Ships = 8;
        public const int Menu = 9;
        public const int Backpack = 10;
        public const int Tips = 11;
        public const int Radials = 12;
        public const int Transmog = 13;
        public const int Party = 14;
        public const int BeltKeys = 15;
        public const int Map = 16;
        public const int Count = 17;

        /// <summary>
        /// Order must follow the section constants: Names[6] is the label for Rings.
        /// </summary>
        static readonly string[] Names = {
            "hideVanillaBars", "food", "statusEffects", "minimap", "hotbar", "keyHints",
            "ringsAndBar", "equipment", "shipBars", "inventoryMenu", "backpack", "tooltips",
            "radials", "transmog", "party", "beltKeys", "mapMarkers" };
        /// <summary>
        /// Milliseconds per section gathered since Report or Totals last emptied it.
        /// </summary>
        static readonly double[] Totals_ = new double[Count];
        static readonly Stopwatch Watch = Stopwatch.StartNew();
        private static long _last;
        private static int _frames;
        private static float _windowStart;
        private static float _nextLog;
        /// <summary>
        /// Negative means no log line has been written yet; the first one sets it so t= counts from
        /// there.
        /// </summary>
        private static float _started = -1f;
        private static float _worst;

        /// <summary>
        /// Marks the start for the next End; End also moves this mark, so several End calls in a
        /// row split one stretch of time between sections.
        /// </summary>
        public static void Begin() { _last = Watch.ElapsedTicks; }
        private static float _worstMod;

        // Inclusive timing: the whole of the work, wherever it goes.
        public static void Time(int section, Action work)
        {
            long t0 = Watch.ElapsedTicks;
            work();
            double ms = (Watch.ElapsedTicks - t0) * 1000.0 / Stopwatch.Frequency;
            Totals_[section] += ms;
            _frameMod += ms;
        }

        /// <summary>
        /// Mod time spent in the current frame; Frame clears it after comparing it with _worstMod.
        /// </summary>
        private static double _frameMod;

        public static void End(int section)
        {
            long now = Watch.ElapsedTicks;
            double ms = (now - _last) * 1000.0 / Stopwatch.Frequency;
            Totals_[section] += ms;
            _frameMod += ms;
            _last = now;
        }

        // Every five seconds a line goes to the log: frames per second the game reached, the slowest single
        // frame in that time, the mod's slowest frame, and how much of each part the mod spent.
        public static void Frame()
        {
            // Backdates the window by this frame's delta, so the first frame's own length counts
            // toward the fps.
            if (_frames == 0) _windowStart = UnityEngine.Time.unscaledTime - UnityEngine.Time.unscaledDeltaTime;
            _frames++;
            float dt = UnityEngine.Time.unscaledDeltaTime * 1000f;
            if (dt > _worst) _worst = dt;
            if (_frameMod > _worstMod) _worstMod = (float)_frameMod;
            _frameMod = 0;

            // Under the bisection Bisect reports the results itself.
            if (Bisect.On) return;
            if (_started < 0) _started = UnityEngine.Time.unscaledTime;
            // _nextLog starts at zero, so the first frame outside an FPS test writes a line at
            // once.
            if (UnityEngine.Time.unscaledTime < _nextLog) return;
            _nextLog = UnityEngine.Time.unscaledTime + 5f;
            // Frames over the seconds since the window began: 300 frames in five seconds give 60.
            string fps = (_frames / Mathf.Max(UnityEngine.Time.unscaledTime - _windowStart, 0.001f)).ToString("0");
            string worst = _worst.ToString("0.0");
            string worstMod = _worstMod.ToString("0.00");
            string elapsed = (UnityEngine.Time.unscaledTime - _started).ToString("0");
            VeldeVelPlugin.Log.LogInfo("VeldeVel t=" + elapsed + "s fps=" + fps + " slowestFrameMs=" + worst + " modWorstMs=" + worstMod + " ms/frame:" + Report());
            _worst = 0;
            _worstMod = 0;
        }

        // The running totals since the last call, as one line, in section order: for the first
        // backpack open.
        public static string Totals()
        {
            StringBuilder sb = new StringBuilder();
            double total = 0;
            for (int i = 0; i < Count; i++)
            {
                double ms = Totals_[i];
                if (ms >= 0.05) sb.Append(' ').Append(Names[i]).Append('=').Append(ms.ToString("0.0"));
                total += ms;
                // _frames is left as it is; only Report resets it.
                Totals_[i] = 0;
            }
            sb.Append(" total=").Append(total.ToString("0.0"));
            return sb.ToString();
        }

        public static string Report()
        {
            // Without frames there is nothing to divide by, and the sums are kept for the next
            // call.
            if (_frames == 0) return " (no frames)";
            StringBuilder sb = new StringBuilder();
            double total = 0;
            for (int i = 0; i < Count; i++)
            {
                // Average per frame: 30 ms over 300 frames gives 0.100.
                double ms = Totals_[i] / _frames;
                if (ms >= 0.001) sb.Append(' ').Append(Names[i]).Append('=').Append(ms.ToString("0.000"));
                total += Totals_[i];
                Totals_[i] = 0;
            }
            sb.Append(" codeTotal=").Append((total / _frames).ToString("0.000"));
            _frames = 0;
            return sb.ToString();
        }
    }
}
