// Stand-in of Unity's Component, Behaviour and MonoBehaviour: the component side of a GameObject, with the message calls
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) made by reflection as Unity does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal bool m_Awoken, m_EnableCalled;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public override string name { get => m_GameObject.name; set => m_GameObject.name = value; }
        internal override bool IsDead => m_Destroyed || m_GameObject == null || m_GameObject.m_Destroyed;

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => m_GameObject.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> result) => m_GameObject.GetComponentsInChildren(false, result);
        public Component[] GetComponentsInChildren(Type t) => m_GameObject.GetComponentsInChildren(t);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => m_GameObject.GetComponentInParent(t);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        // ---- lifecycle (driven by GameObject and Frames) ----
        internal bool IsEnabledForMessages => !(this is Behaviour b) || b.m_Enabled;

        internal void DoAwake()
        {
            if (m_Awoken) return;
            m_Awoken = true;
            Messages.Send(this, "Awake");
        }
        internal void DoEnable()
        {
            if (m_EnableCalled || IsDead || !IsEnabledForMessages) return;
            m_EnableCalled = true;
            Messages.Send(this, "OnEnable");
        }
        internal void DoDisable()
        {
            if (!m_EnableCalled) return;
            m_EnableCalled = false;
            Messages.Send(this, "OnDisable");
        }

        internal void DestroyComponent()
        {
            if (m_Destroyed) return;
            DoDisable();
            if (m_Awoken) Messages.Send(this, "OnDestroy");
            m_Destroyed = true;
            m_GameObject?.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_GameObject == null || !m_GameObject.activeInHierarchy || IsDead) return;
                if (value) { DoAwake(); DoEnable(); } else DoDisable();
            }
        }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && !IsDead;
    }

    /// <summary>
    /// Only the started flag lives here; Unity's MonoBehaviour also offers StartCoroutine, Invoke,
    /// InvokeRepeating and print, which this stub lacks.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Started;
    }

    // Finds and calls the message methods (any visibility, declared anywhere up the class chain).
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_Cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_Cache[(type, name)] = m;
        }

        internal static void Send(Component c, string name)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return;
            // A Start or other message that returns IEnumerator is invoked here but its enumerator
            // is discarded, unlike Unity, which runs it as a coroutine.
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
