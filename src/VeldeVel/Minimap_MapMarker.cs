using HarmonyLib;

namespace VeldeVel
{
    // Map overlays, driven from a Minimap.Update postfix. Each step's
    // exceptions are caught separately so one failure doesn't stop the rest.
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Minimap_MapMarker
    {
        /// <summary>
        /// Set on the first marker failure, so that warning logs once instead of every Update
        /// frame.
        /// </summary>
        private static bool _err;

        private static void Postfix()
        {
            // With timing or Bisect on, Run goes through Perf.Time rather than a direct call.
            if (VeldeVelPlugin.DebugTiming.Value || Bisect.On) { Perf.Time(16, Run); return; }
            Run();
        }

        /// <summary>
        /// Same one-shot latch for map drawing failures.
        /// </summary>
        private static bool _drawErr;

        private static void Run()
        {
            try { MapMarker.MapTick(); }
            catch (System.Exception e) { if (!_err) { _err = true; VeldeVelPlugin.Log.LogWarning("Map marker: " + e); } }

            // Shared-map pins.
            try { MapPins.Tick(Minimap.instance); } catch (System.Exception e) { Quiet.Warn("Map pins: " + e.Message); }

            // Player-marked notes / local pins.
            try { MapDraw.Tick(Minimap.instance); } catch (System.Exception e) { if (!_drawErr) { _drawErr = true; VeldeVelPlugin.Log.LogWarning("Map drawing: " + e); } }
        }
    }
}
