// Stand-in of UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners (AddListener,
// RemoveListener, RemoveAllListeners, Invoke) and persistent ones (set up in the editor; here by AddPersistentListener).
// Instantiate copies an event's persistent calls (retargeted to the clones) and drops its runtime listeners, as Unity does.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Persistent calls are delegates on a scene object's method; runtime calls are any delegates.
        [NonSerialized] internal List<Delegate> m_Persistent = new List<Delegate>();
        [NonSerialized] internal List<Delegate> m_Calls = new List<Delegate>();

        public int GetPersistentEventCount() => m_Persistent.Count;
        public string GetPersistentMethodName(int index) => m_Persistent[index].Method.Name;
        public void RemoveAllListeners() => m_Calls.Clear();

        internal UnityEventBase CloneForInstantiate(Func<Object, Object> remap)
        {
            var e = (UnityEventBase)MemberwiseClone();
            e.m_Persistent = m_Persistent.ConvertAll(d => d.Target is Object o && remap(o) != o ? Delegate.CreateDelegate(d.GetType(), remap(o), d.Method) : d);
            e.m_Calls = new List<Delegate>();
            return e;
        }
        // Persistent calls first, then runtime ones; a destroyed target is skipped.
        internal List<Delegate> Calls()
        {
            var l = m_Persistent.FindAll(d => !(d.Target is Object o) || o != null);
            l.AddRange(m_Calls);
            return l;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
        public void Invoke() { foreach (UnityAction a in Calls()) a(); }
        // Stand-in hook: what the editor would wire up (a method of a scene object).
        public void AddPersistentListener(UnityAction call) => m_Persistent.Add(call);
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Calls()) a(arg0); }
        public void AddPersistentListener(UnityAction<T0> call) => m_Persistent.Add(call);
    }
}
