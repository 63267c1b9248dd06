// Stand-in of UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners (AddListener,
// RemoveListener, RemoveAllListeners, Invoke) and persistent ones (set up in the editor; here by AddPersistentListener).
// Instantiate copies an event's persistent calls and drops its runtime listeners, as Unity does.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Persistent calls: a target and a method name, and the delegate that calls it.
        [NonSerialized] internal List<(Object target, string method, Delegate call)> m_Persistent = new List<(Object, string, Delegate)>();
        [NonSerialized] internal List<Delegate> m_Calls = new List<Delegate>();

        public int GetPersistentEventCount() => m_Persistent.Count;
        public string GetPersistentMethodName(int index) => m_Persistent[index].method;
        public Object GetPersistentTarget(int index) => m_Persistent[index].target;
        public void RemoveAllListeners() => m_Calls.Clear();

        internal UnityEventBase CloneForInstantiate()
        {
            var e = (UnityEventBase)MemberwiseClone();
            e.m_Persistent = new List<(Object, string, Delegate)>(m_Persistent);
            e.m_Calls = new List<Delegate>();
            return e;
        }
        protected void Raise(params object[] args)
        {
            foreach (var p in m_Persistent.ToArray()) if (p.target != null) p.call.DynamicInvoke(args);
            foreach (var d in m_Calls.ToArray()) d.DynamicInvoke(args);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
        public void Invoke() => Raise();
        // Stand-in hook: what the editor would wire up (a method of a scene object).
        public void AddPersistentListener(UnityAction call) => m_Persistent.Add((call.Target as Object, call.Method.Name, call));
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        public void Invoke(T0 arg0) => Raise(arg0);
        public void AddPersistentListener(UnityAction<T0> call) => m_Persistent.Add((call.Target as Object, call.Method.Name, call));
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => m_Calls.Remove(call);
        public void Invoke(T0 arg0, T1 arg1) => Raise(arg0, arg1);
    }
}
