using System.Linq;
using UnityEngine;
using Xunit;

public class InventoryItemTests
{
    static void Dump(Transform t, System.Text.StringBuilder sb, int d)
    {
        sb.Append(new string(' ', d * 2)).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)").Append(" [").Append(string.Join(",", t.GetComponents<Component>().Select(c => c.GetType().Name))).Append("]\n");
        for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), sb, d + 1);
    }

    [Fact]
    public void Probe()
    {
        Started.Up();
        Input.SetKey(KeyCode.Tab, true); Host.Run(1); Input.SetKey(KeyCode.Tab, false);
        Host.Run(30);
        var sb = new System.Text.StringBuilder();
        Dump(InventoryGui.instance.transform, sb, 0);
        System.IO.File.WriteAllText("/tmp/inv2/tree.txt", sb.ToString());
        System.IO.File.WriteAllLines("/tmp/inv2/log.txt", Started.Log);
    }
}
