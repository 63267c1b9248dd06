using System.Linq;
using System.Text;
using UnityEngine;
using VeldeVel;
using Xunit;
using Xunit.Abstractions;

public class MenuPagesTests
{
    private readonly ITestOutputHelper _out;
    public MenuPagesTests(ITestOutputHelper o) { _out = o; }

    static void Dump(Transform t, StringBuilder sb, int d)
    {
        sb.Append(new string(' ', d * 2)).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)");
        foreach (var c in t.GetComponents<Component>()) if (!(c is Transform)) sb.Append(" [").Append(c.GetType().Name).Append(']');
        sb.Append('\n');
        for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), sb, d + 1);
    }

    [Fact]
    public void Probe()
    {
        Started.Up();
        int n0 = Started.Log.Count;
        InventoryGui.instance.Show(null);
        Host.Run(10);
        var sb = new StringBuilder();
        Dump(InventoryGui.instance.transform, sb, 0);
        System.IO.File.WriteAllText("/tmp/inv3/tree.txt", sb.ToString());
        System.IO.File.WriteAllText("/tmp/inv3/log.txt", string.Join("\n", Started.Log));
        InventoryGui.instance.Hide();
        Host.Run(2);
    }
}
