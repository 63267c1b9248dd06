// Stand-in of Unity's GameObject: the component list (Transform first), activation with the Awake/OnEnable/OnDisable it causes,
// component lookups over the hierarchy, and destruction of a whole hierarchy.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal int m_Layer;
        [NonSerialized] internal string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { transform.m_GameObject = this; }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool bare)
        {
            this.name = name;
            var t = new Transform(); t.m_GameObject = this;
            m_Components.Add(t);
            s_All.Add(this);
        }

        public Transform transform => (Transform)m_Components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here; Unity only accepts layers from 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (now && !was) Activate();
            else if (was && !now) Deactivate();
        }

        // Awake then OnEnable for each component of each active object, parents first
        // (a disabled Behaviour is woken too, without OnEnable, as in Unity).
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (var c in m_Components.ToArray()) { if (!activeInHierarchy) return; if (c.IsDead) continue; c.DoAwake(); if (!c.IsDead && activeInHierarchy) c.DoEnable(); }
            foreach (var ch in transform.m_Children.ToArray()) if (ch.m_GameObject.m_ActiveSelf) ch.m_GameObject.Activate();
        }
        internal void Deactivate()
        {
            foreach (var c in m_Components.ToArray()) c.DoDisable();
            foreach (var ch in transform.m_Children.ToArray()) if (ch.m_GameObject.m_ActiveSelf) ch.m_GameObject.Deactivate();
        }

        internal void DestroyHierarchy()
        {
            if (m_Destroyed) return;
            var all = new List<GameObject>();
            Collect(all);
            foreach (var g in all) foreach (var c in g.m_Components.ToArray()) c.DoDisable();
            foreach (var g in all) foreach (var c in g.m_Components.ToArray()) if (c.m_Awoken && !(c is Transform)) Messages.Send(c, "OnDestroy");
            var p = transform.m_Parent;
            if (p != null) { p.m_Children.Remove(transform); transform.m_Parent = null; }
            foreach (var g in all) { foreach (var c in g.m_Components) c.m_Destroyed = true; g.m_Destroyed = true; s_All.Remove(g); }
            Frames.Forget();
        }
        void Collect(List<GameObject> into) { into.Add(this); foreach (var ch in transform.m_Children) ch.m_GameObject.Collect(into); }

        // ---- adding components ----
        internal Component CreateComponent(Type type)
        {
            var c = (Component)FormatterServices.GetUninitializedObject(type);
            c.m_GameObject = this;
            type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb) Frames.Register(mb);   // frames run behaviours in creation order
            return c;
        }

        internal Transform ReplaceTransform(Type type)
        {
            var old = transform;
            var nt = (Transform)FormatterServices.GetUninitializedObject(type);
            type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null).Invoke(nt, null);
            nt.m_GameObject = this;
            nt.m_LocalRotation = old.m_LocalRotation; nt.m_LocalScale = old.m_LocalScale;
            nt.m_Parent = old.m_Parent; nt.m_Children.AddRange(old.m_Children);
            foreach (var ch in nt.m_Children) ch.m_Parent = nt;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = nt;
            old.m_Destroyed = true;
            m_Components[0] = nt;
            return nt;
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform)) return transform as RectTransform ?? ReplaceTransform(componentType);
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null) return null;
            var c = CreateComponent(componentType);
            if (activeInHierarchy)
            {
                c.DoAwake();
                if (!c.IsDead) c.DoEnable();
            }
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // ---- lookups ----
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (!c.IsDead && type.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() { var c = GetComponent(typeof(T)); return c == null ? default : (T)(object)c; }
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components)
                if (!c.IsDead) for (var t = c.GetType(); t != typeof(Object); t = t.BaseType) if (t.Name == type || t.FullName == type) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public Component[] GetComponents(Type type) { var l = new List<Component>(); foreach (var c in m_Components) if (!c.IsDead && type.IsInstanceOfType(c)) l.Add(c); return l.ToArray(); }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in m_Components) if (!c.IsDead && c is T t) results.Add(t); }

        void Walk<T>(bool includeInactive, List<T> into, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components) if (!c.IsDead && c is T t) { into.Add(t); if (firstOnly) return; }
            foreach (var ch in transform.m_Children)
            {
                if (!includeInactive && !ch.m_GameObject.m_ActiveSelf) continue;
                ch.m_GameObject.Walk(includeInactive, into, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var l = new List<T>(); Walk(includeInactive, l, true); return l.Count > 0 ? l[0] : default; }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) { var a = GetComponentsInChildren(type, includeInactive); return a.Length > 0 ? a[0] : null; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Walk(includeInactive, l, false); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Walk(includeInactive, results, false); }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>(); Walk(includeInactive, l, false);
            return l.FindAll(type.IsInstanceOfType).ToArray();
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (var t = transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy)
                    foreach (var c in t.m_GameObject.m_Components) if (!c.IsDead && c is T x) l.Add(x);
            return l.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { var a = GetComponentsInParent<T>(includeInactive); return a.Length > 0 ? a[0] : default; }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            foreach (var c in GetComponentsInParent<Component>(includeInactive)) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
    }
}
