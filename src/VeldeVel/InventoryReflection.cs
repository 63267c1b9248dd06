/*
 * Looks up fields, properties and a method by reflection through HarmonyLib's AccessTools, and
 * keeps each result in a static dictionary so later calls skip the search. Every lookup follows
 * the same path: check the cache, search on a miss, then store whatever came back. A null result
 * is stored too, so a member that is absent is searched for only once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace VeldeVel;

// Cached reflection lookups: fields of the game's inventory screen, and fields, properties
// and the preferred-size method of other types such as text components.
internal static class InventoryReflection {
    static readonly Dictionary<string, FieldInfo> GuiFields = new Dictionary<string, FieldInfo>();
    static readonly Dictionary<Type, Dictionary<string, PropertyInfo>> Props = new Dictionary<Type, Dictionary<string, PropertyInfo>>();
    static readonly Dictionary<Type, Dictionary<string, FieldInfo>> Fields = new Dictionary<Type, Dictionary<string, FieldInfo>>();
    static readonly Dictionary<Type, MethodInfo> Preferred = new Dictionary<Type, MethodInfo>();

    internal static FieldInfo Gui(string name) {
        FieldInfo f;
        if (!GuiFields.TryGetValue(name, out f)) { f = AccessTools.Field(typeof(InventoryGui), name); GuiFields[name] = f; }
        return f;
    }
    internal static FieldInfo Field(Type t, string name) {
        // A null type returns null before any cache is touched, because Dictionary keys cannot be
        // null.
        if (t == null) return null;
        Dictionary<string, FieldInfo> map;
        // The cache has two levels: one name map per type, created on first use.
        if (!Fields.TryGetValue(t, out map)) { map = new Dictionary<string, FieldInfo>(); Fields[t] = map; }
        FieldInfo f;
        if (!map.TryGetValue(name, out f)) { f = AccessTools.Field(t, name); map[name] = f; }
        return f;
    }
    internal static PropertyInfo Prop(Type t, string name) {
        if (t == null) return null;
        Dictionary<string, PropertyInfo> map;
        if (!Props.TryGetValue(t, out map)) { map = new Dictionary<string, PropertyInfo>(); Props[t] = map; }
        PropertyInfo p;
        if (!map.TryGetValue(name, out p)) { p = AccessTools.Property(t, name); map[name] = p; }
        return p;
    }
    internal static MethodInfo PreferredValues(Type t) {
        if (t == null) return null;
        MethodInfo m;
        if (!Preferred.TryGetValue(t, out m)) {
            // Only the overload taking exactly one string matches; a type without it caches null.
            m = AccessTools.Method(t, "GetPreferredValues", new[] { typeof(string) });
            Preferred[t] = m;
        }
        return m;
    }
}
