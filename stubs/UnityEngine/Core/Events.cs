// Stand-in for UnityEngine.Events: UnityEvent and UnityAction with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Instantiate gives a copied object fresh events: runtime listeners stay with the original.
    [Serializable]
    public abstract partial class UnityEventBase { }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> itsListeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { itsListeners.Add(call); }
        public void Invoke() { foreach (UnityAction a in itsListeners.ToArray()) a(); }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> itsListeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { itsListeners.Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in itsListeners.ToArray()) a(arg0); }
    }
}
