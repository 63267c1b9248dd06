using System;
using System.Collections.Generic;
using HarmonyLib;

namespace VeldeVel {
    /// <summary>
    /// Types found by full name in the loaded assemblies. Every answer is kept, a missing type as
    /// null too, so each name is looked up only once.
    /// </summary>
    internal static class TypeCache {
        static readonly Dictionary<string, Type> Found = new Dictionary<string, Type>();

        internal static Type ByName(string fullName) {
            if (string.IsNullOrEmpty(fullName)) return null;
            if (!Found.TryGetValue(fullName, out Type t)) { t = AccessTools.TypeByName(fullName); Found[fullName] = t; }
            return t;
        }
    }
}
