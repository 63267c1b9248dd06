using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VeldeVel
{
    // Hides the game's own HUD parts named, comma-separated, in VanillaFieldsToHide by scaling their
    // transforms to zero; showing them again scales them back to one. Names the Hud does not have are
    // logged and skipped.
    internal static class VanillaHider
    {
        static string _cachedSpec;
        static readonly List<FieldInfo> Fields = new List<FieldInfo>();
        static bool _wasHiding;

        public static void Apply(Hud hud, bool hide)
        {
            string spec = VeldeVelPlugin.VanillaFieldsToHide.Value;
            // The list is rebuilt only when the setting's text changes, so a missing name is
            // warned about once per change.
            if (spec != _cachedSpec)
            {
                _cachedSpec = spec;
                // Parts hidden under the old list are scaled back to one before the list is rebuilt.
                if (_wasHiding)
                    foreach (FieldInfo old in Fields)
                    {
                        Transform ot = GetTransform(old.GetValue(hud));
                        if (ot != null) Tx.Scale(ot, Vector3.one);
                    }
                Fields.Clear();
                foreach (string raw in spec.Split(','))
                {
                    string field = raw.Trim();
                    // Empty entries, such as from "a,,b" or a trailing comma, are skipped.
                    if (field.Length == 0) continue;
                    FieldInfo fi = AccessTools.Field(typeof(Hud), field);
                    if (fi == null) {
                        VeldeVelPlugin.Log.LogWarning("Hud field not found: " + field);
                        continue;
                    }
                    Fields.Add(fi);
                }
            }
            // While nothing is hidden, nothing is written, so showing scales to one only on the
            // first call after a hide.
            if (!hide && !_wasHiding) return;
            foreach (FieldInfo fi in Fields)
            {
                Transform t = GetTransform(fi.GetValue(hud));
                // Values that are null, or neither a Component nor a GameObject, are skipped.
                if (t != null) Tx.Scale(t, hide ? Vector3.zero : Vector3.one);
            }
            _wasHiding = hide;
        }

        static Transform GetTransform(object o)
        {
            var comp = o as Component;
            if (comp != null) return comp.transform;
            var go = o as GameObject;
            if (go != null) return go.transform;
            return null;
        }
    }
}
