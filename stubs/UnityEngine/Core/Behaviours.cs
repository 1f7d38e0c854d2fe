// Stand-in for the engine's script batches: Start, Update and LateUpdate over the live behaviours.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static partial class Behaviours
    {
        static readonly List<MonoBehaviour> sAll = new List<MonoBehaviour>();

        internal static void Add(MonoBehaviour theBehaviour) { sAll.Add(theBehaviour); }
        internal static void Clear() { sAll.Clear(); }

        static bool Live(MonoBehaviour b) { return !b.itsDestroyed && b.enabled && b.itsGameObject.activeInHierarchy; }

        // Start runs once, before the first Update of an enabled behaviour on an active object.
        internal static void RunStart()
        {
            sAll.RemoveAll(b => b.itsDestroyed);
            foreach (MonoBehaviour b in sAll.ToArray())
            {
                if (b.itsStarted || !Live(b)) continue;
                b.itsStarted = true;
                Engine.Send(b, "Start");
            }
        }

        internal static void Run(string theMessage)
        {
            foreach (MonoBehaviour b in sAll.ToArray())
            {
                if (!b.itsStarted || !Live(b)) continue;
                MethodInfo aMethod = Engine.FindMethod(b.GetType(), theMessage, 0);
                if (aMethod != null) Engine.Call(b, aMethod);
            }
        }

        // Messages sent to every live behaviour (OnApplicationQuit, OnApplicationFocus...).
        internal static void Broadcast(string theMessage, object theArgument)
        {
            foreach (MonoBehaviour b in sAll.ToArray())
            {
                if (b.itsDestroyed) continue;
                MethodInfo aMethod = Engine.FindMethod(b.GetType(), theMessage, theArgument == null ? 0 : 1);
                if (aMethod == null) continue;
                try { aMethod.Invoke(b, theArgument == null ? null : new[] { theArgument }); }
                catch (TargetInvocationException anException) { Debug.LogException(anException.InnerException); }
            }
        }
    }
}
