using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VeldeVel
{
    // The FPS test. Switch it on with the setting FpsTest or the key FpsTestKey; press the key once
    // and the run starts, and again while it runs stops it.
    //
    // It switches each feature on and off three times each way, 3 seconds a turn. The game's frame
    // rate changes on its own, so switching between turns with everything else the same, and
    // averaging the turns of each state, lets that drift cancel out of the comparison.
    //
    // The results go to the log as 'VeldeVel result' lines.
    internal static class Bisect
    {
        public const float Slot = 3f; // seconds per slot, of which the first 0.75 are not counted
        public const float Settle = 0.75f; // seconds at the start of each slot that are not counted
        public const int Reps = 3; // turns each way

        // What is measured, one name per feature.
        static readonly string[] Names = {
            "rings + health bar", "food row + status row", "minimap move", "hotbar move",
            "key hints", "hiding vanilla bars", "round map + rim + biome + wind", "status chips (vs the game's list)",
            "eitr lightning + runes"
        };

        /// <summary>
        /// Must equal the length of Names and cover the indices 0 to 8 used by the Off properties
        /// below.
        /// </summary>
        public const int Features = 9;

        private static int _slot;
        private static int _frames;
        private static float _slotTime;
        private static double _time;
        private static bool _manual;

        /// <summary>
        /// Frames and counted seconds per feature, summed over its three on slots or its three off
        /// slots.
        /// </summary>
        static readonly double[] OnFrames = new double[Features];
        static readonly double[] OnTime = new double[Features];
        static readonly double[] OffFrames = new double[Features];
        static readonly double[] OffTime = new double[Features];

        static int SlotsPerFeature { get { return Reps * 2; } } // 6 while there are 3
        /// <summary>
        /// Six slots per feature, so slot 13 is feature 2. The index is clamped so it never passes
        /// the last feature.
        /// </summary>
        static int Feature { get { return Mathf.Min(_slot / SlotsPerFeature, Features - 1); } }
        /// <summary>
        /// Slot 13 is odd, so it is an off slot. With six slots per feature, every feature opens
        /// with an on slot.
        /// </summary>
        static bool OffSlot { get { return _slot % 2 == 1; } } // on first, off second, repeated
        internal static bool KeyHeld(KeyCode key)
        {
            // The flag is set before the lookup, so a failed lookup is tried and warned about only
            // once. After that this always answers false.
            if (!_heldLooked)
            {
                _heldLooked = true;
                try
                {
                    Type t = TypeCache.ByName("UnityEngine.Input");
                    MethodInfo mi = t != null
                        ? AccessTools.Method(t, "GetKey", new Type[] { typeof(KeyCode) }) : null;
                    if (mi != null) _keyHeld = (Func<KeyCode, bool>)Delegate.CreateDelegate(
                        typeof(Func<KeyCode, bool>), mi);
                }
                catch (Exception e) { Quiet.Warn("Held keys unavailable: " + e.Message); }
            }
            return _keyHeld != null && _keyHeld(key);
        }

        static Func<KeyCode, bool> _keyDown;
        static bool _keyLooked;
        static Func<KeyCode, bool> _keyHeld;
        static bool _heldLooked;

        internal static bool KeyDown(KeyCode key)
        {
            if (!_keyLooked)
            {
                _keyLooked = true;
                try
                {
                    // Looked up by name, so the mod does not refer to UnityEngine.Input directly.
                    Type t = TypeCache.ByName("UnityEngine.Input");
                    MethodInfo mi = t != null ? AccessTools.Method(t, "GetKeyDown", new Type[] { typeof(KeyCode) }) : null;
                    if (mi != null) _keyDown = (Func<KeyCode, bool>)Delegate.CreateDelegate(typeof(Func<KeyCode, bool>), mi);
                }
                catch (Exception e) { Quiet.Warn("FPS test key unavailable, use the FpsTest setting instead: " + e.Message); }
            }
            return _keyDown != null && _keyDown(key);
        }

        public static bool On { get { return _manual || (VeldeVelPlugin.FpsTest != null && VeldeVelPlugin.FpsTest.Value); } }
        /// <summary>
        /// Only one feature is off at a time, and only in its off slots. Outside a run, all of
        /// these are false.
        /// </summary>
        private static bool FeatureOff(int f) { return On && OffSlot && Feature == f; }
        public static bool RingsOff { get { return FeatureOff(0); } }
        public static bool FoodOff { get { return FeatureOff(1); } }
        public static bool MinimapHome { get { return FeatureOff(2); } }
        public static bool HotbarHome { get { return FeatureOff(3); } }
        public static bool KeyHintsOff { get { return FeatureOff(4); } }
        /// <summary>
        /// Switching off feature 5 means the game's own bars are shown.
        /// </summary>
        public static bool VanillaShown { get { return FeatureOff(5); } }
        public static bool MapExtrasOff { get { return FeatureOff(6); } }
        public static bool ChipsOff { get { return FeatureOff(7); } }
        public static bool EitrFxOff { get { return FeatureOff(8); } }

        // Writes to the log and, when the game's message screen is there, to the middle of the screen.
        private static void Say(string text)
        {
            VeldeVelPlugin.Log.LogInfo("VeldeVel " + text);
            // Failures of the message screen are swallowed, so Say never throws.
            try { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "VeldeVel: " + text); }
            catch { }
        }

        // Once per frame: FpsTestKey starts a run, or stops one that the key started.
        public static void CheckHotkey()
        {
            if (VeldeVelPlugin.FpsTestKey == null) return;
            KeyCode k = VeldeVelPlugin.FpsTestKey.Value;
            if (k == KeyCode.None || !KeyDown(k)) return;
            // A second press stops a run the key started. With the FpsTest setting on, a press
            // instead restarts the run from the first slot.
            if (_manual) { Stop("cancelled"); return; }
            _manual = true;
            Begin();
        }

        private static void Reset()
        {
            _slot = 0;
            _slotTime = 0;
            _time = 0;
            _frames = 0;
            for (int i = 0; i < Features; i++) { OnFrames[i] = OnTime[i] = OffFrames[i] = OffTime[i] = 0; }
        }

        public static void Begin()
        {
            Reset();
            // Clears the per-part totals gathered before the run.
            Perf.Report();
            // The whole run: 3 s × 6 slots × 9 features = 162 s.
            int slots = Mathf.RoundToInt(Slot * SlotsPerFeature * Features);
            Say("FPS test running, about " + slots + " seconds. Keep playing normally, it stops on its own.");
            Say("measuring " + Names[0] + " (1 of " + Features + ")");
        }

        public static void Stop(string why)
        {
            _manual = false;
            // If the FpsTest setting is still on, On stays true and the next Tick starts again at
            // slot 0.
            Reset();
            Say("FPS test " + why + ". Send BepInEx/LogOutput.log; the results are the lines starting 'VeldeVel result'.");
        }

        // The results, once the last slot is done.
        static void Report()
        {
            VeldeVelPlugin.Log.LogInfo("VeldeVel result: each feature was switched on and off " + Reps + " times over, " + Slot + "s a turn, so drift in the game's own frame rate cancels out.");
            for (int i = 0; i < Features; i++)
            {
                // Frames over counted seconds, so 405 frames over 6.75 s give 60.0 fps. Under 0.01
                // s, it reads 0.
                double gOn = OnTime[i] > 0.01 ? OnFrames[i] / OnTime[i] : 0;
                double gOff = OffTime[i] > 0.01 ? OffFrames[i] / OffTime[i] : 0;
                // The cost is off minus on, so a feature that lowers the frame rate shows a
                // positive number.
                VeldeVelPlugin.Log.LogInfo("VeldeVel result " + Names[i].PadRight(22) + " on=" + gOn.ToString("0.0")
                    + "fps  off=" + gOff.ToString("0.0") + "fps  costs=" + (gOff - gOn).ToString("+0.0;-0.0") + "fps");
            }
            VeldeVelPlugin.Log.LogInfo("VeldeVel result mod code ms per frame:" + Perf.Report());
        }

        public static void Tick(bool playing)
        {
            // Time while not playing is not counted, and the slot waits.
            if (!On || !playing) return;
            float dt = Time.unscaledDeltaTime;
            _slotTime += dt;
            if (_slotTime > Settle) { _time += dt; _frames++; } // the settling is not counted
            // Each slot counts about 2.25 of its 3 seconds.
            if (_slotTime < Slot) return;

            int f = Feature;
            // Even slots have the feature on, odd ones off.
            if (OffSlot) { OffTime[f] += _time; OffFrames[f] += _frames; }
            else { OnTime[f] += _time; OnFrames[f] += _frames; }
            _slotTime = 0; _time = 0; _frames = 0;

            _slot++;
            // 9 features × 6 slots = 54 slots. After the last one, the results are logged and
            // everything is reset.
            if (_slot >= SlotsPerFeature * Features) { Report(); Stop("finished"); return; }
            // Announced only when the slot moves on to the next feature, every six slots.
            if (Feature != f) Say("measuring " + Names[Feature] + " (" + (Feature + 1) + " of " + Features + ")");
        }
    }
}
