using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

/// <summary>
/// The project's lifecycle on top of Unity's: Initialize once on every registered IInitializable
/// before its Start, then UpdateMethod once a frame on every ITickable. Both run as player loop
/// systems, so objects that appear later are initialized before the Start batch that reaches them.
/// </summary>
public static partial class TTLifecycle
{
    public static class Systems
    {
        public struct InitializePending { }
        public struct TickAll { }
        public struct StartGui { }
    }

    static readonly HashSet<IInitializable> itsInitialized = new HashSet<IInitializable>();
    static List<IInitializable> itsPending;
    static bool itsSceneStarted;

    /// <summary>Places the initialize step before the Start batch, the GUI start after it (OnGuiStarted may use
    /// what Start set), and the tick after Update().</summary>
    public static void Install()
    {
        itsInitialized.Clear();
        itsSceneStarted = false;
        PlayerLoopSystem aLoop = PlayerLoop.GetCurrentPlayerLoop();
        for (int i = 0; i < aLoop.subSystemList.Length; i++)
        {
            List<PlayerLoopSystem> aChildren = new List<PlayerLoopSystem>(aLoop.subSystemList[i].subSystemList ?? new PlayerLoopSystem[0]);
            aChildren.RemoveAll(s => s.type != null && s.type.DeclaringType == typeof(Systems));
            if (aLoop.subSystemList[i].type == typeof(EarlyUpdate))
            {
                int aStart = aChildren.FindIndex(s => s.type == typeof(EarlyUpdate.ScriptRunDelayedStartupFrame));
                aChildren.Insert(Math.Max(0, aStart), new PlayerLoopSystem { type = typeof(Systems.InitializePending), updateDelegate = InitializeAll });
                aChildren.Insert(aChildren.FindIndex(s => s.type == typeof(EarlyUpdate.ScriptRunDelayedStartupFrame)) + 1, new PlayerLoopSystem { type = typeof(Systems.StartGui), updateDelegate = StartGui });
            }
            if (aLoop.subSystemList[i].type == typeof(Update))
                aChildren.Add(new PlayerLoopSystem { type = typeof(Systems.TickAll), updateDelegate = TickAll });
            aLoop.subSystemList[i].subSystemList = aChildren.ToArray();
        }
        PlayerLoop.SetPlayerLoop(aLoop);
    }

    /// <summary>Initialize on every registered object that has not had it, in registration order.</summary>
    public static void InitializeAll()
    {
        List<IInitializable> aPending = KGFAccessor.GetObjects<IInitializable>().FindAll(o => !itsInitialized.Contains(o));
        if (aPending.Count > 0)
        {
            itsPending = aPending;
            try
            {
                foreach (IInitializable anObject in aPending)
                {
                    itsInitialized.Add(anObject);
                    try
                    {
                        anObject.Initialize();
                    }
                    catch (Exception anException)
                    {
                        Debug.LogException(anException);
                    }
                }
            }
            finally
            {
                itsPending = null;
            }
        }
    }

    static void StartGui()
    {
        StartGuiControls(!itsSceneStarted);
        if (!itsSceneStarted)
            TTStartupTimeline.MarkStartupComplete("GUI started");
        itsSceneStarted = true;
    }

    static partial void StartGuiControls(bool theSceneStart);

    /// <summary>A not yet initialized object serving theType, while the initialize step runs.</summary>
    public static object FindPending(Type theType)
    {
        if (itsPending == null)
            return null;
        foreach (IInitializable anObject in itsPending)
        {
            if (theType.IsInstanceOfType(anObject) && !itsInitialized.Contains(anObject))
                return anObject;
        }
        return null;
    }

    /// <summary>UpdateMethod on every enabled ticking object whose Start has run, as the tick uses what Start
    /// set (a hidden one ticks too: the banner shows itself from its tick); the frame calls it, and so does
    /// code that needs a tick at once.</summary>
    public static void TickAll()
    {
        foreach (ITickable aTickable in KGFAccessor.GetObjects<ITickable>())
        {
            MonoBehaviour aBehaviour = aTickable as MonoBehaviour;
            if (aBehaviour == null || !aBehaviour.enabled || !aBehaviour.didStart)
                continue;
            try
            {
                aTickable.UpdateMethod();
            }
            catch (Exception anException)
            {
                Debug.LogException(anException);
            }
        }
    }
}
