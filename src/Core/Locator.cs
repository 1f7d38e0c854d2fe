using System;
using System.Collections.Generic;

/// <summary>
/// Service locator: scene managers register the interfaces they serve; callers resolve them and get
/// null when nothing serves one.
/// </summary>
public static class Locator
{
    static readonly Dictionary<Type, object> itsServices = new Dictionary<Type, object>();

    public static void Register<T>(T theService)
    {
        itsServices[typeof(T)] = theService;
    }

    public static T Resolve<T>()
    {
        object aService;
        if (itsServices.TryGetValue(typeof(T), out aService))
            return (T)aService;

        // During the initialize step a service whose own Initialize has not run yet still counts:
        // its registration belongs before every Resolve, cycles included.
        object aPending = TTLifecycle.FindPending(typeof(T));
        if (aPending == null)
            return default(T);
        itsServices[typeof(T)] = aPending;
        return (T)aPending;
    }

    // A new scene starts with no services.
    public static void Clear()
    {
        itsServices.Clear();
    }
}
