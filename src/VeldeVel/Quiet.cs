using System.Collections.Generic;

namespace VeldeVel {
    /// <summary>A warning written at most once a minute, not once a frame.</summary>
    static class Quiet {
        static readonly Dictionary<string, float> Said = new Dictionary<string, float>();

        internal static void Warn(string message) {
            if (message == null) return;
            float now = UnityEngine.Time.unscaledTime;
            // The same text within 60 seconds of its last showing is dropped.
            if (Said.TryGetValue(message, out float when) && now - when < 60f) return;
            // Past 200 messages the record is emptied, so any message may show again early.
            if (Said.Count > 200) Said.Clear();
            Said[message] = now;
            VeldeVelPlugin.Log.LogWarning(message);
        }
    }
}
