// Stand-in for the engine's native object bookkeeping: messages, activation, destruction, Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static partial class Engine
    {
        internal static readonly List<GameObject> sGameObjects = new List<GameObject>();
        internal static readonly List<GameObject> sRootOrder = new List<GameObject>();
        internal static readonly List<Object> sDestroyQueue = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> sMethods = new Dictionary<(Type, string), MethodInfo>();

        internal static IEnumerable<GameObject> Roots() { return sRootOrder.Where(g => !g.itsDestroyed).ToArray(); }

        // Unity finds a message on the most derived class that declares it, private or not.
        internal static MethodInfo FindMethod(Type theType, string theName, int theParameters)
        {
            var aKey = (theType, theName + "/" + theParameters);
            if (sMethods.TryGetValue(aKey, out MethodInfo aFound)) return aFound;
            for (Type t = theType; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                aFound = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == theName && m.GetParameters().Length == theParameters && !m.IsGenericMethod);
                if (aFound != null) break;
            }
            sMethods[aKey] = aFound;
            return aFound;
        }

        internal static void Call(Component theTarget, MethodInfo theMethod)
        {
            try
            {
                object aResult = theMethod.Invoke(theTarget, null);
                // Any message whose result is an IEnumerator is started as a coroutine here, Awake
                // and OnEnable included, whereas Unity does not let Awake or OnEnable act as
                // coroutines.
                if (aResult is IEnumerator aRoutine && theTarget is MonoBehaviour aBehaviour) aBehaviour.StartCoroutine(aRoutine);
            }
            catch (TargetInvocationException anException) { Debug.LogException(anException.InnerException ?? anException); }
            catch (Exception anException) { Debug.LogException(anException); }
        }

        internal static bool Send(Component theTarget, string theMessage)
        {
            if (!(theTarget is MonoBehaviour)) return false;
            MethodInfo aMethod = FindMethod(theTarget.GetType(), theMessage, 0);
            if (aMethod == null) return false;
            Call(theTarget, aMethod);
            return true;
        }

        // Awake once, then OnEnable when the behaviour is enabled, as AddComponent and activation do.
        internal static void Activate(Component theComponent)
        {
            if (theComponent.itsDestroyed) return;
            if (!theComponent.itsAwoken)
            {
                theComponent.itsAwoken = true;
                if (theComponent is MonoBehaviour aBehaviour) Behaviours.Add(aBehaviour);
                Send(theComponent, "Awake");
            }
            if (theComponent is Behaviour b && b.enabled && !b.itsDestroyed && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        // Runs OnEnable/OnDisable down the tree after the hierarchy's active state changed.
        internal static void Propagate(GameObject theObject, bool theActive, bool theIsRoot = true)
        {
            if ((!theIsRoot && !theObject.itsActiveSelf) || theObject.itsDestroyed) return;
            foreach (Component c in theObject.itsComponents.ToArray())
            {
                if (theActive) Activate(c);
                else if (c.itsAwoken && c is Behaviour b && b.enabled && !b.itsDestroyed)
                {
                    Send(b, "OnDisable");
                    if (b is MonoBehaviour m) m.StopAllCoroutines();
                }
            }
            foreach (Transform t in theObject.itsTransform.itsChildren.ToArray()) Propagate(t.itsGameObject, theActive, false);
        }

        internal static IEnumerable<T> ComponentsBelow<T>(GameObject theObject, bool theIncludeInactive)
        {
            if (!theIncludeInactive && !theObject.activeInHierarchy) yield break;
            foreach (Component c in theObject.itsComponents.ToArray())
            {
                if (c is T aMatch && !c.itsDestroyed) yield return aMatch;
            }
            foreach (Transform t in theObject.itsTransform.itsChildren.ToArray())
            {
                foreach (T c in ComponentsBelow<T>(t.itsGameObject, theIncludeInactive)) yield return c;
            }
        }

        // Live objects on active GameObjects, as FindObjectsByType finds them.
        internal static IEnumerable<T> FindAll<T>() where T : Object
        {
            // Results follow the creation order of the GameObjects, an order Unity does not
            // promise unless a sort mode asks for one.
            foreach (GameObject g in sGameObjects.ToArray())
            {
                if (g.itsDestroyed || !g.activeInHierarchy) continue;
                if (g is T aGameObject) yield return aGameObject;
                foreach (Component c in g.itsComponents.ToArray())
                {
                    if (c is T aMatch && !c.itsDestroyed) yield return aMatch;
                }
            }
        }

        internal static void DestroyComponent(Component theComponent)
        {
            if (theComponent.itsDestroyed) return;
            GameObject aOwner = theComponent.itsGameObject;
            if (theComponent.itsAwoken && theComponent is Behaviour b && b.enabled && aOwner.activeInHierarchy) Send(b, "OnDisable");
            if (theComponent is MonoBehaviour m) { m.StopAllCoroutines(); Invokes.Cancel(m, null); }
            if (theComponent.itsAwoken) Send(theComponent, "OnDestroy");
            try { theComponent.OnEngineDestroy(); }
            catch (Exception anException) { Debug.LogException(anException); }
            aOwner.itsComponents.Remove(theComponent);
            theComponent.itsDestroyed = true;
            lock (Object.sLive) Object.sLive.Remove(theComponent);
        }

        internal static void DestroyGameObject(GameObject theObject)
        {
            if (theObject.itsDestroyed) return;
            if (theObject.activeInHierarchy) Propagate(theObject, false);
            DestroyTree(theObject);
            Transform t = theObject.itsTransform;
            if (t.itsParent != null) t.itsParent.itsChildren.Remove(t);
            sRootOrder.Remove(theObject);
        }

        static void DestroyTree(GameObject theObject)
        {
            foreach (Transform c in theObject.itsTransform.itsChildren.ToArray()) DestroyTree(c.itsGameObject);
            foreach (Component c in theObject.itsComponents.ToArray())
            {
                if (c is Transform) continue;
                if (c is MonoBehaviour m) { m.StopAllCoroutines(); Invokes.Cancel(m, null); }
                if (c.itsAwoken) Send(c, "OnDestroy");
                try { c.OnEngineDestroy(); }
                catch (Exception anException) { Debug.LogException(anException); }
                c.itsDestroyed = true;
                lock (Object.sLive) Object.sLive.Remove(c);
            }
            theObject.itsTransform.itsDestroyed = true;
            theObject.itsDestroyed = true;
            sGameObjects.Remove(theObject);
            lock (Object.sLive) { Object.sLive.Remove(theObject); Object.sLive.Remove(theObject.itsTransform); }
        }

        // End of frame: the objects Destroy() queued.
        internal static void FlushDestroyed()
        {
            while (sDestroyQueue.Count > 0)
            {
                Object anObject = sDestroyQueue[0];
                sDestroyQueue.RemoveAt(0);
                if (!anObject.itsDestroyed) anObject.DestroyNow();
            }
        }

        internal static void Clear()
        {
            foreach (GameObject g in Roots()) { try { DestroyGameObject(g); } catch (Exception anException) { Debug.LogException(anException); } }
            sGameObjects.Clear();
            sRootOrder.Clear();
            sDestroyQueue.Clear();
            Behaviours.Clear();
            Coroutines.sRunning.Clear();
            Invokes.Clear();
            lock (Object.sLive) Object.sLive.Clear();
        }
    }
}
