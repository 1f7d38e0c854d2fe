// Stand-in for UnityEngine.Events: UnityEvent and UnityAction with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract partial class UnityEventBase
    {
        protected readonly List<Delegate> itsListeners = new List<Delegate>();
        // A listener that throws is logged and the others still run, as in Unity.
        protected void InvokeAll(params object[] theArgs)
        {
            foreach (Delegate d in itsListeners.ToArray())
            {
                try { d.DynamicInvoke(theArgs); }
                catch (System.Reflection.TargetInvocationException anException) { Debug.LogException(anException.InnerException); }
            }
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { itsListeners.Add(call); }
        public void Invoke() { InvokeAll(); }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { itsListeners.Add(call); }
        public void Invoke(T0 arg0) { InvokeAll(arg0); }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) { itsListeners.Add(call); }
        public void Invoke(T0 arg0, T1 arg1) { InvokeAll(arg0, arg1); }
    }
}
