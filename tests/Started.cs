using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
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

    /// <summary>The centre of a UI element on the screen.</summary>
    public static Vector3 Centre(Transform t)
    {
        var rt = (RectTransform)t;
        return rt.TransformPoint(rt.rect.center);
    }

    /// <summary>Whether a click at the centre of t reaches t: the first thing the pointer hits there is t or lies under it.</summary>
    public static bool TakesClick(Transform t)
    {
        var es = UnityEngine.EventSystems.EventSystem.current;
        var hits = new List<UnityEngine.EventSystems.RaycastResult>();
        es.RaycastAll(new UnityEngine.EventSystems.PointerEventData(es) { position = Centre(t) }, hits);
        return hits.Count > 0 && hits[0].gameObject.transform.IsChildOf(t);
    }

    /// <summary>A click at a screen point: the pointer rests there a frame, the button goes down
    /// and up, and `after` frames follow.</summary>
    public static void Click(Vector3 at, int button = 0, int after = 1)
    {
        Input.mousePosition = at;
        Host.Run(1);
        Input.SetMouseButton(button, true); Host.Run(1);
        Input.SetMouseButton(button, false); Host.Run(after);
    }
}
