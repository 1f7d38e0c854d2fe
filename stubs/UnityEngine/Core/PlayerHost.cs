// Stand-in for Unity's player: runs the [RuntimeInitializeOnLoadMethod]s, loads the main scene, then runs
// frames through the current PlayerLoop, taking one typed command a frame from standard input.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.LowLevel;
using Loop = UnityEngine.PlayerLoop;

namespace UnityEngine
{
    // Marks a static method `void X(string[] theArgs)` in the stand-in library as a typed command.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class PlayerCommandAttribute : Attribute
    {
        public readonly string Name;
        public PlayerCommandAttribute(string theName) { Name = theName; }
    }

    public static partial class PlayerHost
    {
        static Dictionary<string, Action<string[]>> sCommands;
        static readonly Dictionary<Type, Action> sEngineSystems = new Dictionary<Type, Action>
        {
            { typeof(Loop.EarlyUpdate.UpdateInputManager), ProcessInput },
            { typeof(Loop.EarlyUpdate.ScriptRunDelayedStartupFrame), Behaviours.RunStart },
            { typeof(Loop.Update.ScriptRunBehaviourUpdate), () => { Behaviours.RunStart(); Behaviours.Run("Update"); } },
            { typeof(Loop.Update.ScriptRunDelayedDynamicFrameRate), () => { Coroutines.Run(false); Invokes.Run(); } },
            { typeof(Loop.PreLateUpdate.ScriptRunBehaviourLateUpdate), () => Behaviours.Run("LateUpdate") },
            { typeof(Loop.PostLateUpdate.FinishFrameRendering), FinishFrame },
        };
        static ConcurrentQueue<string> sInput = new ConcurrentQueue<string>();
        static volatile bool sInputEnded;
        static double sWaitUntil;
        static IEnumerator sRoutine;
        static int sExitCode;

        // Raised where the frame is rendered, before end-of-frame coroutines.
        public static event Action EventRender;
        // Raised by Reset so that stand-ins can drop their static state.
        public static event Action EventReset;

        public static void RegisterCommand(string theName, Action<string[]> theHandler)
        {
            Commands[theName] = theHandler;
        }

        static Dictionary<string, Action<string[]>> Commands
        {
            get
            {
                if (sCommands != null) return sCommands;
                sCommands = new Dictionary<string, Action<string[]>>();
                foreach (Type t in typeof(PlayerHost).Assembly.GetTypes())
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        PlayerCommandAttribute a = m.GetCustomAttribute<PlayerCommandAttribute>();
                        if (a != null) sCommands[a.Name] = (Action<string[]>)m.CreateDelegate(typeof(Action<string[]>));
                    }
                }
                return sCommands;
            }
        }

        // Steps 1-3 of the start: initialize-on-load methods, the scene, AfterSceneLoad.
        public static void Boot(Assembly theAssembly, Action theLoadScene)
        {
            RunInitializers(theAssembly, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(theAssembly, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(theAssembly, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(theAssembly, RuntimeInitializeLoadType.BeforeSceneLoad);
            theLoadScene();
            RunInitializers(theAssembly, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void RunInitializers(Assembly theAssembly, RuntimeInitializeLoadType theType)
        {
            foreach (Type t in theAssembly.GetTypes())
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    RuntimeInitializeOnLoadMethodAttribute a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || a.loadType != theType) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException anException) { Debug.LogException(anException.InnerException); }
                }
            }
        }

        public static void Step(int theFrames = 1)
        {
            for (int i = 0; i < theFrames; i++) RunFrame();
        }

        static void RunFrame()
        {
            Time.BeginFrame();
            RunSystem(LowLevel.PlayerLoop.GetCurrentPlayerLoop());
        }

        static void RunSystem(PlayerLoopSystem theSystem)
        {
            try
            {
                if (theSystem.type != null && sEngineSystems.TryGetValue(theSystem.type, out Action anEngineSystem)) anEngineSystem();
                else theSystem.updateDelegate?.Invoke();
            }
            catch (Exception anException) { Debug.LogException(anException); }
            if (theSystem.subSystemList == null) return;
            foreach (PlayerLoopSystem s in theSystem.subSystemList) RunSystem(s);
        }

        static void FinishFrame()
        {
            try
            {
                // Physics steps once a frame here, at render time. Unity simulates in the
                // FixedUpdate stage at the fixed time step, which can run several times or not at
                // all in one frame.
                Physics.AutoSimulate();
                UI.LayoutRebuilder.RebuildCanvases();
                Rendering.Universal.UniversalRenderPipeline.RenderCameras();
                EventRender?.Invoke();
            }
            catch (Exception anException) { Debug.LogException(anException); }
            Coroutines.Run(true);
            Engine.FlushDestroyed();
        }

        // One command a frame; a running command routine or a wait holds the queue.
        static void ProcessInput()
        {
            if (sRoutine != null)
            {
                bool aMore;
                try { aMore = sRoutine.MoveNext(); }
                catch (Exception anException) { Debug.LogException(anException); aMore = false; }
                if (aMore) return;
                sRoutine = null;
            }
            if (Time.realtimeSinceStartupAsDouble < sWaitUntil) return;
            if (sInput.TryDequeue(out string aLine)) Dispatch(aLine);
            else if (sInputEnded) Application.Quit();
        }

        static bool Busy { get { return sRoutine != null || Time.realtimeSinceStartupAsDouble < sWaitUntil; } }

        // Lets a command go on over the next frames, one step a frame, before the next command runs.
        public static void RunCommandRoutine(IEnumerator theRoutine) { sRoutine = theRoutine; }

        static void Dispatch(string theLine)
        {
            string[] aWords = Split(theLine);
            if (aWords.Length == 0 || aWords[0].StartsWith("#")) return;
            Debug.Log("> " + theLine.Trim());
            if (!Commands.TryGetValue(aWords[0], out Action<string[]> aHandler))
            {
                Debug.LogWarning("Unknown command: " + aWords[0]);
                return;
            }
            try { aHandler(aWords.Skip(1).ToArray()); }
            catch (Exception anException) { Debug.LogException(anException); }
        }

        // Words split at blanks; "double quotes" keep blanks inside one word.
        static string[] Split(string theLine)
        {
            List<string> aWords = new List<string>();
            StringBuilder aWord = null;
            bool aQuoted = false;
            foreach (char c in theLine.Trim())
            {
                if (c == '"') { aQuoted = !aQuoted; aWord ??= new StringBuilder(); continue; }
                if (char.IsWhiteSpace(c) && !aQuoted)
                {
                    if (aWord != null) { aWords.Add(aWord.ToString()); aWord = null; }
                    continue;
                }
                (aWord ??= new StringBuilder()).Append(c);
            }
            if (aWord != null) aWords.Add(aWord.ToString());
            return aWords.ToArray();
        }

        // In-process: runs the command and then frames until it and any wait it started are done.
        public static void Send(string theCommandLine)
        {
            Dispatch(theCommandLine);
            while (Busy && !Application.sQuitRequested)
            {
                double aStart = Time.realtimeSinceStartupAsDouble;
                RunFrame();
                Pace(aStart);
            }
        }

        public static int Run(Assembly theAssembly, Action theLoadScene, TextReader theInput)
        {
            try { Boot(theAssembly, theLoadScene); }
            catch (Exception anException) { Debug.LogException(anException); }
            Thread aReader = new Thread(() =>
            {
                string aLine;
                while ((aLine = theInput.ReadLine()) != null) sInput.Enqueue(aLine);
                sInputEnded = true;
            }) { IsBackground = true, Name = "TypedInput" };
            aReader.Start();
            while (!Application.sQuitRequested)
            {
                double aStart = Time.realtimeSinceStartupAsDouble;
                RunFrame();
                Pace(aStart);
            }
            Shutdown();
            return sExitCode;
        }

        static void Pace(double theFrameStart)
        {
            // A targetFrameRate of zero or below paces frames at 60 a second here. Unity on
            // desktop, with the default of -1, renders as fast as it can.
            int aRate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double aLeft = theFrameStart + 1.0 / aRate - Time.realtimeSinceStartupAsDouble;
            if (aLeft > 0) Thread.Sleep(TimeSpan.FromSeconds(aLeft));
        }

        // As Unity quits: OnApplicationQuit, the quitting event, then every object is destroyed.
        static void Shutdown()
        {
            Behaviours.Broadcast("OnApplicationQuit", null);
            Application.RaiseQuitting();
            Engine.Clear();
        }

        // Destroys every object and clears the engine's static state, so the next test boots fresh.
        public static void Reset()
        {
            Engine.Clear();
            EventReset?.Invoke();
            Time.Reset();
            LowLevel.PlayerLoop.Reset();
            Application.Reset();
            PlayerPrefs.Reset();
            KGFAccessor.Clear();
            sInput = new ConcurrentQueue<string>();
            sInputEnded = false;
            sWaitUntil = 0;
            sRoutine = null;
            sExitCode = 0;
        }

        internal static void SetExitCode(int theCode) { sExitCode = theCode; }

        // PATH is the GameObject names from the root, joined by '/'; only active objects count.
        public static GameObject FindPath(string thePath)
        {
            return GameObject.Find("/" + thePath.Trim('/'));
        }

        static string PathOf(Transform theTransform)
        {
            return theTransform.itsParent == null ? theTransform.name : PathOf(theTransform.itsParent) + "/" + theTransform.name;
        }

        [PlayerCommand("wait")]
        static void CommandWait(string[] theArgs)
        {
            double aSeconds = theArgs.Length > 0 ? double.Parse(theArgs[0], System.Globalization.CultureInfo.InvariantCulture) : 1;
            sWaitUntil = Time.realtimeSinceStartupAsDouble + aSeconds;
        }

        [PlayerCommand("quit")]
        static void CommandQuit(string[] theArgs) { Application.Quit(); }

        [PlayerCommand("ls")]
        static void CommandList(string[] theArgs)
        {
            IEnumerable<GameObject> aStart;
            if (theArgs.Length > 0)
            {
                GameObject aFound = FindPath(string.Join(" ", theArgs));
                if (aFound == null) { Debug.Log("ls: no active object at " + string.Join(" ", theArgs)); return; }
                aStart = new[] { aFound };
            }
            else aStart = Engine.Roots().Where(g => g.activeInHierarchy);
            foreach (GameObject g in aStart) List(g.transform);
        }

        static void List(Transform theTransform)
        {
            if (!theTransform.gameObject.activeInHierarchy) return;
            string aComponents = string.Join(", ", theTransform.gameObject.itsComponents.Where(c => !(c is Transform)).Select(c => c.GetType().Name));
            Debug.Log(PathOf(theTransform) + (aComponents.Length > 0 ? " [" + aComponents + "]" : ""));
            foreach (Transform c in theTransform.itsChildren.ToArray()) List(c);
        }
    }
}
