// Stand-in of BepInEx's logging: a ManualLogSource writes "[Level: Source] message" lines to stdout
// and raises the stand-in hook ManualLogSource.LogWritten with each line, for the host and tests.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Stand-in hook: raised with every formatted line any log source writes.</summary>
        public static event Action<string> LogWritten;

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogMessage(object data) => Write("Message", data);

        void Write(string level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            Console.WriteLine(line);
            LogWritten?.Invoke(line);
        }
    }
}
