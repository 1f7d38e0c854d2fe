// Stand-in for the KGF framework's KGFObject, KGFAccessor and KGFEvent: scene objects registered by type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public partial class KGFObject : MonoBehaviour
{
    // Registers before KGFAwake so that objects can find each other from there on.
    protected virtual void Awake()
    {
        KGFAccessor.Register(this);
        KGFAwake();
    }

    protected virtual void KGFAwake() { }

    // Unregisters even when the script declares its own OnDestroy.
    internal override void OnEngineDestroy() { KGFAccessor.Unregister(this); }
}

public static partial class KGFAccessor
{
    static readonly List<KGFObject> sObjects = new List<KGFObject>();

    internal static void Register(KGFObject theObject) { if (!sObjects.Contains(theObject)) sObjects.Add(theObject); }
    internal static void Unregister(KGFObject theObject) { sObjects.Remove(theObject); }
    internal static void Clear() { sObjects.Clear(); }

    // The first registered live object of type T, or null.
    public static T GetObject<T>() where T : class
    {
        foreach (KGFObject o in sObjects)
        {
            if (o is T aMatch && o) return aMatch;
        }
        return null;
    }

    public static List<T> GetObjects<T>() where T : class
    {
        return sObjects.Where(o => o).OfType<T>().ToList();
    }
}

// Marks a method that a KGFEvent may call.
[AttributeUsage(AttributeTargets.Method)]
public sealed partial class KGFEventExposeAttribute : Attribute { }

public partial class KGFEvent : KGFObject
{
    // The exposed method this event calls, set on the scene object.
    public MonoBehaviour itsTarget;
    public string itsMethodName;

    public void Trigger()
    {
        if (itsTarget == null || string.IsNullOrEmpty(itsMethodName)) return;
        MethodInfo aMethod = itsTarget.GetType().GetMethod(itsMethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (aMethod != null && aMethod.IsDefined(typeof(KGFEventExposeAttribute), true)) aMethod.Invoke(itsTarget, null);
    }
}
