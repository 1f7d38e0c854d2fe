// Stand-in for UnityEngine.Object: lifetime, Unity's `== null` for destroyed objects, Instantiate, Find*.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's flags exist here. HideAndDontSave has Unity's value, but flags such as
    /// DontSave and HideInHierarchy are missing.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        static int sNextId;
        // Every live object, so FindObjectsOfTypeAll and Reset can reach assets too.
        internal static readonly HashSet<Object> sLive = new HashSet<Object>();
        internal bool itsDestroyed;
        internal bool itsDestroyQueued;
        readonly int itsId = ++sNextId;
        string itsName = "";

        public Object() { lock (sLive) sLive.Add(this); }

        public virtual string name { get { return itsName; } set { itsName = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return itsId; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        static bool IsNull(Object theObject) { return ReferenceEquals(theObject, null) || theObject.itsDestroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object theObject) { return !IsNull(theObject); }

        public static void Destroy(Object theObject)
        {
            if (IsNull(theObject) || theObject.itsDestroyQueued) return;
            theObject.itsDestroyQueued = true;
            Engine.sDestroyQueue.Add(theObject);
        }
        public static void DestroyImmediate(Object theObject)
        {
            if (!IsNull(theObject)) theObject.DestroyNow();
        }
        /// <summary>
        /// This does nothing in this stub. Unity would keep the object, and a GameObject's whole
        /// tree, alive when another scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object theObject) { }

        // Tears the object down now: components run OnDisable/OnDestroy, GameObjects take their tree with them.
        internal virtual void DestroyNow()
        {
            itsDestroyed = true;
            lock (sLive) sLive.Remove(this);
        }

        // Copy made by Instantiate for objects that are not GameObjects or Components (textures, materials...).
        protected internal virtual Object CloneForInstantiate() { return (Object)MemberwiseClone(); }

        public static T Instantiate<T>(T theOriginal) where T : Object { return (T)Engine.Instantiate(theOriginal, null, false); }
        public static T Instantiate<T>(T theOriginal, Transform theParent) where T : Object { return Instantiate(theOriginal, theParent, false); }
        public static T Instantiate<T>(T theOriginal, Transform theParent, bool theWorldPositionStays) where T : Object
        {
            return (T)Engine.Instantiate(theOriginal, theParent, theWorldPositionStays);
        }
        public static T Instantiate<T>(T theOriginal, Vector3 thePosition, Quaternion theRotation, Transform theParent) where T : Object
        {
            T aCopy = (T)Engine.Instantiate(theOriginal, theParent, true);
            Transform aTransform = aCopy is GameObject g ? g.transform : (aCopy as Component)?.transform;
            if (aTransform != null) { aTransform.position = thePosition; aTransform.rotation = theRotation; }
            return aCopy;
        }

        public static T FindFirstObjectByType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsSortMode.None); }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode theSort) where T : Object
        {
            IEnumerable<T> aFound = Engine.FindAll<T>();
            if (theSort == FindObjectsSortMode.InstanceID) aFound = aFound.OrderBy(o => o.GetInstanceID());
            return aFound.ToArray();
        }
    }
}
