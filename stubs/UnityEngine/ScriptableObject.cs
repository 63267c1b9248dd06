// Stand-in of Unity's ScriptableObject: a data object outside the scene; CreateInstance calls its Awake and OnEnable.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (var n in new[] { "Awake", "OnEnable" })
                for (var t = type; t != typeof(ScriptableObject); t = t.BaseType)
                {
                    var m = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    // An exception in Awake or OnEnable reaches the caller wrapped in a
                    // TargetInvocationException, while Unity logs it instead.
                    if (m != null) { m.Invoke(o, null); break; }
                }
            return o;
        }
    }
}
