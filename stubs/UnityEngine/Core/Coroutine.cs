// Stand-in for Unity's coroutine scheduler, the yield instructions and MonoBehaviour.Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float itsSeconds;
        public WaitForSeconds(float seconds) { itsSeconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public partial class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Both values can be set by any caller here; in Unity they are read-only and the engine
        /// updates them.
        /// </summary>
        public bool isDone { get; set; }
        public float progress { get; set; }
        // Finishes the operation, as the engine does when the work is done.
        public void Complete() { isDone = true; progress = 1f; }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour itsOwner;
        internal IEnumerator itsRoot;
        internal string itsMethodName;
        internal readonly Stack<IEnumerator> itsStack = new Stack<IEnumerator>();
        internal object itsWait;
        internal double itsResumeAt;
        internal bool itsDone;

        internal void Stop()
        {
            itsDone = true;
            itsOwner?.itsCoroutines.Remove(this);
            Coroutines.sRunning.Remove(this);
        }
    }

    internal static partial class Coroutines
    {
        internal static readonly List<Coroutine> sRunning = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour theOwner, IEnumerator theRoutine, string theMethodName)
        {
            if (theRoutine == null) return null;
            if (!theOwner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + theOwner.name + "' is inactive!");
                return null;
            }
            Coroutine aCoroutine = new Coroutine { itsOwner = theOwner, itsRoot = theRoutine, itsMethodName = theMethodName };
            aCoroutine.itsStack.Push(theRoutine);
            theOwner.itsCoroutines.Add(aCoroutine);
            sRunning.Add(aCoroutine);
            Advance(aCoroutine);
            return aCoroutine;
        }

        // Runs the routine until its next yield and records what it waits for.
        static void Advance(Coroutine theCoroutine)
        {
            while (!theCoroutine.itsDone)
            {
                IEnumerator aTop = theCoroutine.itsStack.Peek();
                bool aMore;
                try { aMore = aTop.MoveNext(); }
                catch (Exception anException)
                {
                    Debug.LogException(anException);
                    theCoroutine.Stop();
                    return;
                }
                if (!aMore)
                {
                    theCoroutine.itsStack.Pop();
                    if (theCoroutine.itsStack.Count == 0) { theCoroutine.Stop(); return; }
                    continue;
                }
                object aYield = aTop.Current;
                if (aYield is IEnumerator aNested)
                {
                    theCoroutine.itsStack.Push(aNested);
                    continue;
                }
                theCoroutine.itsWait = aYield;
                if (aYield is WaitForSeconds aSeconds) theCoroutine.itsResumeAt = Time.timeAsDouble + aSeconds.itsSeconds;
                return;
            }
        }

        static bool Ready(Coroutine theCoroutine, bool theEndOfFrame)
        {
            object aWait = theCoroutine.itsWait;
            if (aWait is WaitForEndOfFrame) return theEndOfFrame;
            if (theEndOfFrame) return false;
            switch (aWait)
            {
                case WaitForSeconds _: return Time.timeAsDouble >= theCoroutine.itsResumeAt;
                case Coroutine aOther: return aOther.itsDone;
                case AsyncOperation anOp: return anOp.isDone;
                default: return true;
            }
        }

        // Resumes every routine whose wait is over; routines started during this pass wait for the next.
        internal static void Run(bool theEndOfFrame)
        {
            foreach (Coroutine c in sRunning.ToArray())
            {
                if (c.itsDone) continue;
                if (!c.itsOwner) { c.Stop(); continue; }
                if (Ready(c, theEndOfFrame)) Advance(c);
            }
        }
    }

    internal static partial class Invokes
    {
        sealed class Entry
        {
            public MonoBehaviour itsOwner;
            public string itsMethod;
            public double itsAt;
            public float itsRepeat;
        }

        static readonly List<Entry> sEntries = new List<Entry>();

        internal static void Add(MonoBehaviour theOwner, string theMethod, float theTime, float theRepeat)
        {
            sEntries.Add(new Entry { itsOwner = theOwner, itsMethod = theMethod, itsAt = Time.timeAsDouble + theTime, itsRepeat = theRepeat });
        }
        internal static void Cancel(MonoBehaviour theOwner, string theMethod)
        {
            sEntries.RemoveAll(e => e.itsOwner == theOwner && (theMethod == null || e.itsMethod == theMethod));
        }
        internal static void Clear() { sEntries.Clear(); }

        internal static void Run()
        {
            foreach (Entry e in sEntries.ToArray())
            {
                if (!e.itsOwner) { sEntries.Remove(e); continue; }
                if (Time.timeAsDouble < e.itsAt || !sEntries.Contains(e)) continue;
                if (e.itsRepeat > 0f) e.itsAt += e.itsRepeat; else sEntries.Remove(e);
                var aMethod = Engine.FindMethod(e.itsOwner.GetType(), e.itsMethod, 0);
                if (aMethod == null) { Debug.LogError("Trying to Invoke method: " + e.itsOwner.GetType().Name + "." + e.itsMethod + " couldn't be called."); continue; }
                Engine.Call(e.itsOwner, aMethod);
            }
        }
    }
}
