// Stand-in of Unity's Object (UnityEngine.Object): identity, fake-null after destruction, Destroy (deferred inside a frame),
// Instantiate (deep clone of a GameObject hierarchy with its components, references into it remapped), Find* over live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_NextId;
        [NonSerialized] internal int m_InstanceID = --s_NextId;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] string m_Name = "";

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal virtual bool IsDead => m_Destroyed;
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.IsDead;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// The delay t is ignored here: inside a frame the object joins the end-of-frame queue like
        /// any Destroy, and outside a frame it is destroyed at once, while Unity waits t seconds
        /// before destroying it.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (Frames.InFrame) Frames.PendingDestroy.Add(obj);
            else DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored in this stub, so every object is destroyed at
        /// once; Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);
        /// <summary>
        /// Empty in this stub, so the call has no effect; in Unity it keeps the target alive across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_Destroyed = true;
        }

        // ---- finding ----
        static IEnumerable<Object> Live(Type type, bool includeInactive)
        {
            foreach (var go in GameObject.s_All.ToArray())
            {
                if (go.IsDead || !includeInactive && !go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) yield return go;
                else foreach (var c in go.m_Components.ToArray()) if (!c.IsDead && type.IsInstanceOfType(c)) yield return c;
            }
        }
        /// <summary>
        /// The sortMode argument is ignored here, so results come in the order Live walks
        /// GameObject.s_All; Unity sorts them by instance ID when InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var l = new List<T>(); foreach (var o in Live(typeof(T), false)) l.Add((T)o); return l.ToArray();
        }

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));

        // Objects that are not part of a GameObject (textures, materials, ...) are copied field by field.
        internal virtual Object CloneAsset() { var o = (Object)MemberwiseClone(); o.m_InstanceID = --s_NextId; return o; }

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? at)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) { var a = original.CloneAsset(); a.name = original.name + "(Clone)"; return a; }

            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(src, map);
            copy.name = src.name + "(Clone)";
            // fields: every copied component gets its original's fields, references into the hierarchy remapped
            foreach (var kv in map)
                if (kv.Key is Component oc && !(oc is Transform)) CopyFields(oc, (Component)kv.Value, map);
            Transform t = copy.transform;
            if (at != null) { t.SetParent(parent, false); t.SetPositionAndRotation(at.Value.pos, at.Value.rot); }
            else if (parent != null) t.SetParent(parent, worldStays);
            if (copy.activeInHierarchy) copy.Activate();
            return map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, true);
            go.m_ActiveSelf = src.m_ActiveSelf; go.m_Layer = src.m_Layer; go.m_Tag = src.m_Tag;
            map[src] = go;
            var srcT = src.transform;
            Transform t = srcT is RectTransform ? go.ReplaceTransform(typeof(RectTransform)) : go.transform;
            t.CopyLocalFrom(srcT);
            map[srcT] = t;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.IsDead) continue;
                var nc = go.CreateComponent(c.GetType());
                if (c is Behaviour b) ((Behaviour)nc).m_Enabled = b.m_Enabled;
                map[c] = nc;
            }
            foreach (var ch in srcT.m_Children)
            {
                var cc = CopyTree(ch.gameObject, map);
                cc.transform.m_Parent = t; t.m_Children.Add(cc.transform);
            }
            return go;
        }

        // The fields Instantiate copies: every instance field down the class chain (public or private) except
        // Unity's own bookkeeping ([NonSerialized]), readonly ones, and the kinds Unity never serializes
        // (delegates, dictionaries and other generic collections but List<T>): those keep the clone's own initial value.
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        internal static FieldInfo[] CopiedFields(Type type)
        {
            if (s_Fields.TryGetValue(type, out var fs)) return fs;
            var l = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var ft = f.FieldType;
                    if (f.IsNotSerialized || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(ft)) continue;
                    if (ft.IsGenericType && !ft.IsValueType && ft.GetGenericTypeDefinition() != typeof(List<>) && (ft.Namespace ?? "").StartsWith("System")) continue;
                    l.Add(f);
                }
            return s_Fields[type] = l.ToArray();
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            foreach (var f in CopiedFields(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map, 0));
        }

        static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // References into the cloned hierarchy go to their clones; arrays, lists, events and [Serializable] plain
        // classes (RectOffset, ColorBlock-like settings) are copied, as Unity's serializer does.
        static object Remap(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case string _: return v;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Events.UnityEventBase e: return e.CloneForInstantiate(x => map.TryGetValue(x, out var y) ? y : x);
                case Array a:
                    {
                        var na = (Array)a.Clone();
                        if (!a.GetType().GetElementType().IsPrimitive) for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map, depth + 1), i);
                        return na;
                    }
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var nl = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var x in l) nl.Add(Remap(x, map, depth + 1));
                        return nl;
                    }
            }
            var t = v.GetType();
            if (depth > 10 || t.IsPrimitive || t.IsEnum || !t.IsSerializable || t.Assembly == typeof(object).Assembly) return v;
            var copy = s_MemberwiseClone.Invoke(v, null);
            for (var bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.FieldType.IsPrimitive) f.SetValue(copy, Remap(f.GetValue(copy), map, depth + 1));
            return copy;
        }
    }
}
