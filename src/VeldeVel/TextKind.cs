using System;
using System.Collections.Generic;
using System.Reflection;

namespace VeldeVel {
    /// <summary>
    /// Whether a type is a text component: its name contains "Text" and it has a public instance
    /// string property "text". Matched by reflection, so text types from assemblies that are not
    /// loaded are simply never seen. Results are cached per type.
    /// </summary>
    internal static class TextKind {
        static readonly Dictionary<Type, bool> Known = new Dictionary<Type, bool>();

        internal static bool Is(Type t) {
            if (t == null) return false;
            // Negative results are cached too, so each type is checked only once.
            if (Known.TryGetValue(t, out bool tried)) return tried;
            tried = false;
            // The name test comes first, so most types need no reflection.
            if (t.Name.Contains("Text")) {
                try {
                    PropertyInfo p = t.GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                    tried = p != null && p.PropertyType == typeof(string);
                } catch { tried = false; }
            }
            Known[t] = tried;
            return tried;
        }
    }
}
