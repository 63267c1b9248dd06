using System.Linq;
using UnityEngine;
using VeldeVel;
using Xunit;
using Xunit.Abstractions;

public class HudTests
{
    private readonly ITestOutputHelper _out;
    public HudTests(ITestOutputHelper o) { _out = o; }

    static void Dump(Transform t, string ind, System.Text.StringBuilder sb)
    {
        var comps = string.Join(",", t.GetComponents<Component>().Select(c => c.GetType().Name + ((c is Behaviour b && !b.enabled) ? "(off)" : "")));
        var cr = t.GetComponent<CanvasRenderer>();
        sb.AppendLine(ind + t.name + (t.gameObject.activeSelf ? "" : " [inactive]") + " {" + comps + "} verts=" + (cr?.mesh?.vertices.Count ?? -1) + " scale=" + t.localScale);
        for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), ind + "  ", sb);
    }

    [Fact]
    public void Explore()
    {
        Started.Up();
        Host.Run(5);
        var sb = new System.Text.StringBuilder();
        Dump(GameObject.Find("VeldeVel").transform, "", sb);
        _out.WriteLine(sb.ToString());
        foreach (var l in Started.Log) _out.WriteLine("LOG " + l);
    }
}
