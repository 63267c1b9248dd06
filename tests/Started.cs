using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Xunit;

// One game for the whole run, as the plugin is loaded once per process: started through the
// example's own path with the settings in a fresh folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Started
{
    public static readonly List<string> Log = new List<string>();
    private static bool _up;

    public static void Up()
    {
        if (_up) return;
        _up = true;
        Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vv-tests-" + System.Guid.NewGuid().ToString("N"))).FullName;
        ManualLogSource.LogWritten += line => { lock (Log) Log.Add(line); };
        Host.Start();
        Host.Run(10);
    }
}
