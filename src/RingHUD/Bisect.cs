using BepInEx.Bootstrap;
using HarmonyLib;
using RingHUD;
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RingHUD
{
    /// <summary>
    /// Finds which feature is costing the frame rate, without asking people to be measurers.
    ///
    /// Each feature is measured over <b>Reps</b> pairs of <b>Slot</b>-second slots: in the first slot
    /// of a pair everything is on, in the second that feature is switched off.
    ///
    /// The on state and the off state are measured next to each other, so if the game's own frame rate
    /// drifts the drift cancels out: the only thing that differs inside a pair is the feature. At the
    /// end the mod writes the frame rate it managed in each state to the log.
    ///
    /// A run is started by the FpsTest setting or by the FpsTestKey hotkey.
    /// </summary>
    internal static class Bisect
    {
        /// <summary>How long each half of a pair is measured for, in seconds.</summary>
        public const float Slot = 3f;
        /// <summary>Frames right after a switch are mostly the change landing in one frame, so they are not counted.</summary>
        public const float Settle = 0.75f;
        /// <summary>Each setting is measured over this many on/off pairs, so a bang or an autosave is a smaller part.</summary>
        public const int Reps = 3;

        public const int Features = 9;

        static readonly string[] Names =
        {
            "rings + health bar",                "food row + status row", "minimap move",
            "hotbar move",                        "key hints",             "hiding vanilla bars",
            "round map + rim + biome + wind",     "status chips (vs the game's list)", "eitr lightning + runes",
        };
        static readonly double[] OnFrames = new double[Features];
        static readonly double[] OnTime = new double[Features];
        static readonly double[] OffFrames = new double[Features];
        static readonly double[] OffTime = new double[Features];

        static int _slot;
        static int _frames;
        static float _slotTime;
        static double _time;
        static bool _manual;

        static System.Func<KeyCode, bool> _keyDown;
        static bool _keyLooked;

        /// <summary>
        /// Whether the key went down this frame. Input is looked up by reflection once; if it cannot be
        /// found, the key path stays off.
        /// </summary>
        internal static bool KeyDown(KeyCode key)
        {
            if (!_keyLooked)
            {
                _keyLooked = true;
                try
                {
                    var t = AccessTools.TypeByName("UnityEngine.Input");
                    var m = t != null ? AccessTools.Method(t, "GetKeyDown", new[] { typeof(KeyCode) }) : null;
                    if (m != null) _keyDown = (System.Func<KeyCode, bool>)Delegate.CreateDelegate(typeof(System.Func<KeyCode, bool>), m);
                }
                catch (Exception e) { RingHUDPlugin.Log.LogWarning("FPS test key unavailable, use the FpsTest setting instead: " + e.Message); }
            }
            return _keyDown != null && _keyDown(key);
        }

        static int SlotsPerFeature => 6;
        static int Feature => Mathf.Min(_slot / SlotsPerFeature, Features - 1);
        static bool OffSlot => _slot % 2 == 1;            // even: on, odd: the feature switched off

        public static bool On => _manual || (RingHUDPlugin.FpsTest != null && RingHUDPlugin.FpsTest.Value);

        static bool FeatureOff(int f) => On && OffSlot && Feature == f;

        public static bool RingsOff => FeatureOff(0);
        public static bool FoodOff => FeatureOff(1);
        public static bool MinimapHome => FeatureOff(2);
        public static bool HotbarHome => FeatureOff(3);
        public static bool KeyHintsOff => FeatureOff(4);
        public static bool VanillaShown => FeatureOff(5);
        public static bool MapExtrasOff => FeatureOff(6);
        public static bool ChipsOff => FeatureOff(7);
        public static bool EitrFxOff => FeatureOff(8);

        static void Say(string text)
        {
            RingHUDPlugin.Log.LogInfo("VeldeVel " + text);
            try
            {
                var hud = MessageHud.instance;
                if (hud != null)
                    hud.ShowMessage(MessageHud.MessageType.Center, "VeldeVel: " + text, 0, null, false, true);
            }
            catch { /* the log still has it */ }
        }

        /// <summary>
        /// The FPS test key starts and stops a run without opening the config menu.
        /// </summary>
        public static void CheckHotkey()
        {
            if (RingHUDPlugin.FpsTestKey == null) return;
            var k = RingHUDPlugin.FpsTestKey.Value;
            if (k == KeyCode.None || !KeyDown(k)) return;
            if (_manual) { Stop("cancelled"); return; }
            _manual = true;
            Begin();
        }

        static void Reset()
        {
            _slot = 0;
            _slotTime = 0f;
            _time = 0d;
            _frames = 0;
            for (int i = 0; i < Features; i++) OnFrames[i] = OnTime[i] = OffFrames[i] = OffTime[i] = 0d;
        }

        public static void Begin()
        {
            Reset();
            Perf.Report();
            int total = Mathf.RoundToInt(Slot * SlotsPerFeature * Features);
            Say("FPS test running, about " + total + " seconds. Keep playing normally, it stops on its own.");
            Say("measuring " + Names[0] + " (1 of " + Features + ")");
        }

        public static void Stop(string why)
        {
            _manual = false;
            Reset();
            Say("FPS test " + why + ". Send BepInEx/LogOutput.log; the results are the lines starting 'VeldeVel result'.");
        }

        /// <summary>Called once per frame while a run is going.</summary>
        public static void Tick(bool playing)
        {
            if (!On || !playing) return;

            float dt = Time.unscaledDeltaTime;
            _slotTime += dt;
            if (_slotTime > Settle) { _time += dt; _frames++; }
            if (_slotTime < Slot) return;

            int f = Feature;
            if (OffSlot) { OffTime[f] += _time; OffFrames[f] += _frames; }
            else { OnTime[f] += _time; OnFrames[f] += _frames; }

            _slotTime = 0f;
            _time = 0d;
            _frames = 0;
            _slot++;

            if (_slot >= SlotsPerFeature * Features) { Report(); Stop("finished"); return; }
            if (Feature != f) Say("measuring " + Names[Feature] + " (" + (Feature + 1) + " of " + Features + ")");
        }

        static void Report()
        {
            RingHUDPlugin.Log.LogInfo("VeldeVel result: each feature was switched on and off " + Reps + " times over, " + Slot + "s a turn, so drift in the game's own frame rate cancels out.");
            for (int i = 0; i < Features; i++)
            {
                double on = OnTime[i] > 0.01 ? OnFrames[i] / OnTime[i] : 0;
                double off = OffTime[i] > 0.01 ? OffFrames[i] / OffTime[i] : 0;
                RingHUDPlugin.Log.LogInfo("VeldeVel result " + Names[i].PadRight(22)
                    + " on=" + on.ToString("0.0") + "fps  off=" + off.ToString("0.0") + "fps  costs=" + (off - on).ToString("+0.0;-0.0") + "fps");
            }
            RingHUDPlugin.Log.LogInfo("VeldeVel result mod code ms per frame:" + Perf.Report());
        }
    }
}
