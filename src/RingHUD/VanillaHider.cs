/*
 * Hides the game HUD elements named in a comma-separated setting by scaling them to zero, and
 * scales them back to one when hiding stops. The field list is rebuilt only when the setting text
 * changes. Before a rebuild, the old elements are restored if they were hidden, so none stay
 * invisible.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RingHUD
{
    /// <summary>
    /// The game's own status bars, food row and indicators, hidden when the rings take over.
    /// </summary>
    internal static class VanillaHider
    {
        static readonly List<FieldInfo> Fields = new List<FieldInfo>();
        static string _cachedSpec;
        static bool _wasHiding;

        public static void Apply(Hud hud, bool hide)
        {
            string spec = RingHUDPlugin.VanillaFieldsToHide.Value;
            if (spec != _cachedSpec)
            {
                _cachedSpec = spec;
                if (_wasHiding)
                    foreach (var old in Fields)
                    {
                        var otr = GetTransform(old.GetValue(hud));
                        if (otr != null) Tx.Scale(otr, Vector3.one);
                    }
                Fields.Clear();
                foreach (var token in spec.Split(','))
                {
                    var name = token.Trim();
                    // Empty tokens are skipped. For example, "a, ,b" yields only a and b.
                    if (name.Length == 0) continue;
                    var f = AccessTools.Field(typeof(Hud), name);
                    if (f == null) { RingHUDPlugin.Log.LogWarning("Hud field not found: " + name); continue; }
                    Fields.Add(f);
                }
            }

            // With nothing hidden and no hiding wanted, nothing runs. A single pass with hide
            // false restores everything, and after it _wasHiding is false.
            if (!hide && !_wasHiding) return;
            foreach (var f in Fields)
            {
                var tr = GetTransform(f.GetValue(hud));
                if (tr != null) Tx.Scale(tr, hide ? Vector3.zero : Vector3.one);
            }
            _wasHiding = hide;
        }

        static Transform GetTransform(object o)
        {
            // A field may hold a component or a GameObject. Any other value gives null and is
            // skipped.
            if (o is Component c) return c.transform;
            if (o is GameObject go) return go.transform;
            return null;
        }
    }
}
