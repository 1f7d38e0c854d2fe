// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (messages, coroutines, Invoke).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject itsGameObject;
        internal bool itsAwoken;

        public GameObject gameObject { get { return itsGameObject; } }
        public Transform transform { get { return itsGameObject?.itsTransform; } }
        public override string name { get { return itsGameObject != null ? itsGameObject.name : base.name; } set { if (itsGameObject != null) itsGameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() { return itsGameObject.GetComponent<T>(); }
        public Component GetComponent(Type theType) { return itsGameObject.GetComponent(theType); }
        public T[] GetComponents<T>() { return itsGameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return itsGameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool theIncludeInactive) { return itsGameObject.GetComponentInChildren<T>(theIncludeInactive); }
        public T[] GetComponentsInChildren<T>() { return itsGameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return itsGameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return itsGameObject.GetComponentInParent<T>(false); }

        // Called by the engine when the component goes away, whatever the script's own OnDestroy does.
        internal virtual void OnEngineDestroy() { }

        internal override void DestroyNow()
        {
            // Destroying a Transform here destroys its whole game object, whereas Unity refuses to
            // destroy a Transform and logs an error.
            if (this is Transform) { Engine.DestroyGameObject(itsGameObject); return; }
            Engine.DestroyComponent(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool itsEnabled = true;

        public bool enabled
        {
            get { return itsEnabled; }
            set
            {
                if (itsEnabled == value) return;
                itsEnabled = value;
                if (itsAwoken && itsGameObject != null && itsGameObject.activeInHierarchy && !itsDestroyed)
                {
                    Engine.Send(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }
        internal void CopyEnabled(Behaviour theSource) { itsEnabled = theSource.itsEnabled; }
        public bool isActiveAndEnabled { get { return itsEnabled && itsGameObject != null && itsGameObject.activeInHierarchy; } }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool itsStarted;
        public bool didStart { get { return itsStarted; } }
        internal readonly List<Coroutine> itsCoroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator theRoutine) { return Coroutines.Start(this, theRoutine, null); }
        public Coroutine StartCoroutine(string theMethodName) { return StartCoroutine(theMethodName, null); }
        public Coroutine StartCoroutine(string theMethodName, object theValue)
        {
            var aMethod = Engine.FindMethod(GetType(), theMethodName, theValue == null ? 0 : 1);
            if (aMethod == null) { Debug.LogError("Coroutine '" + theMethodName + "' couldn't be started!"); return null; }
            IEnumerator aRoutine = (IEnumerator)aMethod.Invoke(this, theValue == null ? null : new[] { theValue });
            return Coroutines.Start(this, aRoutine, theMethodName);
        }
        public void StopCoroutine(Coroutine theRoutine) { if (theRoutine != null) theRoutine.Stop(); }
        public void StopCoroutine(IEnumerator theRoutine)
        {
            foreach (Coroutine c in itsCoroutines.ToArray()) { if (c.itsRoot == theRoutine) c.Stop(); }
        }
        public void StopCoroutine(string theMethodName)
        {
            foreach (Coroutine c in itsCoroutines.ToArray()) { if (c.itsMethodName == theMethodName) c.Stop(); }
        }
        public void StopAllCoroutines() { foreach (Coroutine c in itsCoroutines.ToArray()) c.Stop(); }

        public void Invoke(string theMethodName, float theTime) { Invokes.Add(this, theMethodName, theTime, -1f); }
        /// <summary>
        /// A repeat rate of zero or less makes the method run once here, because Invokes.Run only
        /// reschedules positive rates; Unity throws for a repeat rate that small.
        /// </summary>
        public void InvokeRepeating(string theMethodName, float theTime, float theRepeatRate) { Invokes.Add(this, theMethodName, theTime, theRepeatRate); }
    }
}
