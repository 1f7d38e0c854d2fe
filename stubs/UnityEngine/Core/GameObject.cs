// Stand-in for UnityEngine.GameObject: components, activation down the tree, Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class GameObject : Object
    {
        internal readonly List<Component> itsComponents = new List<Component>();
        internal Transform itsTransform;
        internal bool itsActiveSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string theName) : this(theName, Type.EmptyTypes) { }
        public GameObject(string theName, params Type[] theComponents)
        {
            name = theName;
            bool aRect = theComponents.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            itsTransform = aRect ? new RectTransform() : new Transform();
            Attach(itsTransform);
            Engine.sGameObjects.Add(this);
            Engine.sRootOrder.Add(this);
            foreach (Type aType in theComponents)
            {
                if (!typeof(Transform).IsAssignableFrom(aType)) AddComponent(aType);
            }
        }

        public Transform transform { get { return itsTransform; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return itsActiveSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = itsTransform; t != null; t = t.itsParent)
                {
                    if (!t.itsGameObject.itsActiveSelf) return false;
                }
                return !itsDestroyed;
            }
        }
        /// <summary>
        /// The layer is a plain value here with no range check, while Unity accepts only layers 0
        /// to 31.
        /// </summary>
        public int layer { get; set; }

        internal void Attach(Component theComponent)
        {
            theComponent.itsGameObject = this;
            theComponent.name = name;
            itsComponents.Add(theComponent);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type theType)
        {
            if (typeof(Transform).IsAssignableFrom(theType)) return ReplaceTransform(theType);
            foreach (RequireComponent aReq in theType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type aNeed in new[] { aReq.m_Type0, aReq.m_Type1, aReq.m_Type2 })
                {
                    if (aNeed != null && GetComponent(aNeed) == null) AddComponent(aNeed);
                }
            }
            Component aComponent = (Component)Activator.CreateInstance(theType, true);
            Attach(aComponent);
            if (activeInHierarchy) Engine.Activate(aComponent);
            return aComponent;
        }

        // Unity swaps the Transform for a RectTransform when one is added; the hierarchy stays.
        Component ReplaceTransform(Type theType)
        {
            if (theType.IsInstanceOfType(itsTransform)) return itsTransform;
            Transform anOld = itsTransform;
            Transform aNew = (Transform)Activator.CreateInstance(theType, true);
            aNew.itsGameObject = this;
            aNew.name = name;
            aNew.TakeOver(anOld);
            itsComponents[itsComponents.IndexOf(anOld)] = aNew;
            itsTransform = aNew;
            anOld.itsDestroyed = true;
            return aNew;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type theType)
        {
            foreach (Component c in itsComponents)
            {
                if (theType.IsInstanceOfType(c) && !c.itsDestroyed) return c;
            }
            return null;
        }
        public T[] GetComponents<T>() { return itsComponents.Where(c => !c.itsDestroyed).OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool theIncludeInactive)
        {
            foreach (T c in Engine.ComponentsBelow<T>(this, theIncludeInactive)) return c;
            return default(T);
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Engine.ComponentsBelow<T>(this, includeInactive).ToArray(); }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool theIncludeInactive)
        {
            for (Transform t = itsTransform; t != null; t = t.itsParent)
            {
                if (!theIncludeInactive && !t.itsGameObject.activeInHierarchy) continue;
                T c = t.itsGameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        // Parameter named as src calls it (SetActive(value: ...)).
        public void SetActive(bool value)
        {
            if (itsActiveSelf == value || itsDestroyed) return;
            bool aWas = activeInHierarchy;
            itsActiveSelf = value;
            if (aWas != activeInHierarchy) Engine.Propagate(this, value);
        }

        // Finds an active object by name, or by path "a/b/c" from a root.
        public static GameObject Find(string theName)
        {
            if (theName.Contains('/'))
            {
                string aPath = theName.TrimStart('/');
                string aRoot = aPath.Split('/')[0];
                foreach (GameObject g in Engine.Roots())
                {
                    if (g.name != aRoot || !g.activeInHierarchy) continue;
                    Transform t = aPath.Length == aRoot.Length ? g.transform : g.transform.Find(aPath.Substring(aRoot.Length + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Engine.sGameObjects.FirstOrDefault(g => !g.itsDestroyed && g.name == theName && g.activeInHierarchy);
        }

        public static GameObject CreatePrimitive(PrimitiveType theType)
        {
            GameObject aPrimitive = new GameObject(theType.ToString());
            // Every primitive gets an empty Mesh and a MeshCollider here; Unity gives each shape
            // its built-in mesh, and gives the cube a BoxCollider, the sphere a SphereCollider and
            // the capsule and cylinder a CapsuleCollider.
            aPrimitive.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            aPrimitive.AddComponent<MeshRenderer>();
            aPrimitive.AddComponent<MeshCollider>();
            return aPrimitive;
        }

        internal override void DestroyNow() { Engine.DestroyGameObject(this); }
    }
}
