using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using Debug = UnityEngine.Debug;

/// <summary>
/// Times one process start: from the moment Unity hands control to script code until the start
/// gesture has run.
///
/// What it says: one line when script code starts (time since process start), one where each
/// observable part of the first frame begins and ends, and one when the start gesture has been raised.
/// Later frames are silent unless a step took a notable time or a frame took a second or more.
///
/// A watchdog, started with the first scene, reports when the main thread stops making progress,
/// together with the main thread's managed stack, and says so again the moment progress resumes.
/// </summary>
public static partial class TTStartupTimeline
{
    public const string LogPrefix = "[TTStartup] ";

    /// <summary>
    /// Environment variable for testing the watchdog: when set to a number of seconds greater than
    /// zero, the main thread is blocked for that long inside the first frame, which is exactly how a
    /// real stall looks to the watchdog.
    /// </summary>
    public const string StallTestVariable = "VELRENO_STARTUP_STALL_TEST";

    /// <summary>The main thread has to stop making progress this long before a stall gets a warning.
    /// Later warnings come at 15, 30, 60, 120, 300 and 600 s; after that there are no more.</summary>
    public static readonly double[] StallReportSeconds = new double[] { 6, 15, 30, 60, 120, 300, 600 };

    /// <summary>0 frame begins.</summary>
    const int FrameBeginIndex = 0;
    /// <summary>1 Start() batch begins.</summary>
    const int StartBeginIndex = 1;
    /// <summary>7 frame ends.</summary>
    const int FrameEndIndex = 7;
    /// <summary>Markers placed in the player loop when every anchor is found.</summary>
    public const int MarkerCount = 8;

    /// <summary>A later frame taking at least this long gets a line.</summary>
    const double SlowFrameSeconds = 1;
    /// <summary>A step taking at least this long gets a line.</summary>
    const double NotableStepSeconds = 0.25;
    /// <summary>
    /// The give-up needs both limits: 3000 frames alone could pass in under a minute at high frame
    /// rates.
    /// </summary>
    const int GiveUpFrames = 3000;
    const double GiveUpSeconds = 120;

    /// <summary>
    /// One player loop marker: which stage it goes into, which system it sits beside, and whether
    /// before or after it.
    /// </summary>
    readonly struct MarkerSpec
    {
        public readonly Type Marker;
        /// <summary>null places the marker at the head or end of the loop rather than next to an anchor.</summary>
        public readonly Type Parent;
        public readonly Type Anchor;
        public readonly bool After;
        public readonly string Label;

        public MarkerSpec( Type theMarker, Type theParent, Type theAnchor, bool theAfter, string theLabel )
        {
            Marker = theMarker;
            Parent = theParent;
            Anchor = theAnchor;
            After = theAfter;
            Label = theLabel;
        }
    }

    // Anchored at the player loop phases whose script batches they bracket.
    static readonly MarkerSpec[] sMarkers = new MarkerSpec[]
    {
        new MarkerSpec( typeof( TTStartupTimeline.Markers.FrameBegin ), null, null, false,
            "frame begins" ),
        new MarkerSpec( typeof( TTStartupTimeline.Markers.StartBatchBegin ), typeof( EarlyUpdate ),
            typeof( EarlyUpdate.ScriptRunDelayedStartupFrame ), false, "Start() batch begins" ),
        new MarkerSpec( typeof( TTStartupTimeline.Markers.StartBatchEnd ), typeof( EarlyUpdate ),
            typeof( EarlyUpdate.ScriptRunDelayedStartupFrame ), true, "Start() batch done" ),
        new MarkerSpec( typeof( TTStartupTimeline.Markers.UpdateBatchEnd ), typeof( Update ),
            typeof( Update.ScriptRunBehaviourUpdate ), true, "Update() batch done" ),
        new MarkerSpec( typeof( TTStartupTimeline.Markers.LateUpdateBatchEnd ), typeof( PreLateUpdate ),
            typeof( PreLateUpdate.ScriptRunBehaviourLateUpdate ), true, "LateUpdate() batch done" ),
        new MarkerSpec( typeof( TTStartupTimeline.Markers.RenderBegin ), typeof( PostLateUpdate ),
            typeof( PostLateUpdate.FinishFrameRendering ), false, "rendering begins" ),
        new MarkerSpec( typeof( TTStartupTimeline.Markers.RenderEnd ), typeof( PostLateUpdate ),
            typeof( PostLateUpdate.FinishFrameRendering ), true, "rendering done" ),
        new MarkerSpec( typeof( TTStartupTimeline.Markers.FrameEnd ), null, null, true,
            "frame done" )
    };

    /// <summary>
    /// Built once and reused, so every install hands the player loop the same delegate per marker
    /// index.
    /// </summary>
    static PlayerLoopSystem.UpdateFunction[] sDelegates;

    /// <summary>True until the start gesture has run or the timeline gives up on waiting for it.</summary>
    public static bool IsActive { get { return sActive; } }
    /// <summary>
    /// Volatile because the watchdog thread polls it to know when to stop.
    /// </summary>
    static volatile bool sActive;

    // Watchdog state. The lock guards the last-progress reading between the main thread (marks) and
    // the watchdog thread; the rest of the members are written by the main thread only.
    static readonly object sLock = new object();
    // Bumped at every subsystem registration: a running watchdog stops once its generation has been
    // replaced, so repeated registrations never accumulate watchdog threads.
    static volatile int sGeneration;
    /// <summary>
    /// Started at subsystem registration; every mark and watchdog time is measured against it.
    /// </summary>
    static Stopwatch sWatch;
    /// <summary>
    /// Seconds between process start and script start, added to watchdog times so lines read as
    /// time since process start.
    /// </summary>
    static double sOriginOffset;
    static Thread sMainThread;
    static double sLastMarkSeconds;
    static string sLastMarkLabel;
    static int sLastMarkFrame;
    /// <summary>
    /// Number of stall warnings since the last mark; indexes StallReportSeconds and is reset to
    /// zero by every mark.
    /// </summary>
    static int sStallReports;

    static int sFrame;
    static double sFrameStartSeconds;
    static bool sLoopMarkersInstalled;
    static bool sCompleteRequested;
    // First-frame bookkeeping for the give-up timeout: the clock starts when the first marker fires.
    static double sFirstFrameSeconds;
    // Reported at completion.
    static double sSlowestDelta;
    static string sSlowestLabel;
    /// <summary>
    /// Stalls that ended with a mark, as opposed to stall warnings issued.
    /// </summary>
    static int sStallCount;
    static double sStallTestSeconds;

    /// <summary>
    /// Runs when no scene is loaded yet. Anchors the timeline: process start and script start on the
    /// same wall clock, the game's own timebase, and a watchdog per process start.
    /// </summary>
    [RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.SubsystemRegistration )]
    static void OnSubsystemRegistration()
    {
        // Retires any watchdog from a previous registration before the next one starts.
        sGeneration++;
        sWatch = Stopwatch.StartNew();
        sMainThread = Thread.CurrentThread;
        sFrame = 0;
        sFrameStartSeconds = 0;
        sFirstFrameSeconds = 0;
        sLoopMarkersInstalled = false;
        sCompleteRequested = false;
        sSlowestDelta = 0;
        sSlowestLabel = String.Empty;
        sStallCount = 0;
        sStallTestSeconds = ReadStallTestSeconds();
        // Reset under the lock since an older watchdog may still be reading these.
        lock ( sLock )
        {
            sLastMarkSeconds = 0;
            sLastMarkLabel = "script code starts";
            sLastMarkFrame = 0;
            sStallReports = 0;
        }

        string aOrigin = ReadOrigin( out sOriginOffset );
        sActive = true;

        Debug.Log( LogPrefix + aOrigin );
        // Remove before adding so a repeated registration never subscribes twice.
        Application.quitting -= OnQuitting;
        Application.quitting += OnQuitting;
        // Last, after sActive is set, because the watchdog loop exits at once while sActive is
        // false.
        StartWatchdog();
    }

    /// <summary>Managed assemblies are loaded.</summary>
    [RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.AfterAssembliesLoaded )]
    static void OnAfterAssembliesLoaded()
    {
        Mark( "assemblies loaded" );
    }

    /// <summary>Before the splash screen is shown.</summary>
    [RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.BeforeSplashScreen )]
    static void OnBeforeSplashScreen()
    {
        Mark( "before splash screen" );
    }

    /// <summary>
    /// The first scene is about to load: the place to put the markers into the player loop.
    /// </summary>
    [RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.BeforeSceneLoad )]
    static void OnBeforeSceneLoad()
    {
        Mark( "before first scene load" );
        InstallLoopMarkers();
    }

    /// <summary>Every Awake() and OnEnable() in the entry scene has returned.</summary>
    [RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.AfterSceneLoad )]
    static void OnAfterSceneLoad()
    {
        Mark( "first scene loaded (Awake/OnEnable done)" );
    }

    /// <summary>Stamp a named point on whichever thread is running.</summary>
    public static void Mark( string theLabel )
    {
        // Forced: these named points are always logged, whatever their delta.
        Mark( theLabel, sFrame, force: true );
    }

    /// <summary>
    /// The start gesture has run. Ends the observation on the spot when the player loop markers are
    /// not installed; otherwise at the end of the current frame.
    /// </summary>
    public static void MarkStartupComplete( string theLabel )
    {
        if ( !sActive )
            return;

        Mark( theLabel, sFrame, force: true );
        // Read at the end of the frame by OnFrameEnd, which then finishes.
        sCompleteRequested = true;

        if ( !sLoopMarkersInstalled )
            Finish( guiReady: true );
    }

    static void Mark( string theLabel, int theFrame, bool force )
    {
        if ( !sActive )
            return;

        double aNow = sWatch.Elapsed.TotalSeconds;
        double aDelta;
        string aAfter;
        bool aStalled;
        // The previous mark is read and replaced in one step so the watchdog never sees a
        // half-updated reading.
        lock ( sLock )
        {
            aDelta = aNow - sLastMarkSeconds;
            aAfter = DescribeMark( sLastMarkLabel, sLastMarkFrame );
            // A nonzero report count means the watchdog already warned about this gap, so this
            // mark ends a stall.
            aStalled = sStallReports > 0;
            sLastMarkSeconds = aNow;
            sLastMarkLabel = theLabel;
            sLastMarkFrame = theFrame;
            sStallReports = 0;
        }

        if ( aDelta > sSlowestDelta )
        {
            sSlowestDelta = aDelta;
            sSlowestLabel = DescribeMark( theLabel, theFrame );
        }

        if ( aStalled )
        {
            sStallCount++;
            Debug.LogWarning( LogPrefix + String.Format( CultureInfo.InvariantCulture,
                "stall over after {0:F1} s: '{1}' -> '{2}'", aDelta, aAfter,
                DescribeMark( theLabel, theFrame ) ) );
        }

        // Later-frame markers are not forced and appear only if notable or ending a stall; e.g. a
        // 0.30 s step is logged, 0.20 s is not.
        if ( force || aStalled || aDelta >= NotableStepSeconds )
            Debug.Log( FormatMark( sOriginOffset + aNow, aDelta, DescribeMark( theLabel, theFrame ) ) );
    }

    /// <summary>One timeline line, in the stream's fixed format. Public so it can be checked without a game.</summary>
    public static string FormatMark( double theSecondsSinceOrigin, double theDeltaSeconds, string theLabel )
    {
        return LogPrefix + String.Format( CultureInfo.InvariantCulture,
            "+{0,7:F2} s  (+{1:F2} s)  {2}", theSecondsSinceOrigin, theDeltaSeconds, theLabel );
    }

    static string DescribeMark( string theLabel, int theFrame )
    {
        // Frame 0 is before the first loop marker, so those labels carry no frame number.
        return theFrame > 0 ? "frame " + theFrame.ToString( CultureInfo.InvariantCulture ) + ": " + theLabel : theLabel;
    }

    /// <summary>
    /// When this process was created and how long script code took to start afterwards. Falls back
    /// to the engine's own start time when the process start cannot be read.
    /// </summary>
    static string ReadOrigin( out double theOffsetSeconds )
    {
        theOffsetSeconds = 0;
        try
        {
            DateTime aStarted = Process.GetCurrentProcess().StartTime;
            // Clamped at zero in case the wall clock moved backwards since the process started.
            theOffsetSeconds = Math.Max( 0, ( DateTime.Now - aStarted ).TotalSeconds );
            return String.Format( CultureInfo.InvariantCulture, "process started {0:yyyy-MM-dd HH:mm:ss.fff}; " +
                "first script code {1:F2} s later (engine, graphics device and assembly load)",
                aStarted, theOffsetSeconds );
        }
        catch ( Exception )
        {
        }

        // Not process start, so the offset may miss time spent before the engine clock began.
        theOffsetSeconds = Math.Max( 0, Time.realtimeSinceStartupAsDouble );
        return String.Format( CultureInfo.InvariantCulture, "first script code {0:F2} s after engine start (now {1:yyyy-MM-dd HH:mm:ss.fff})",
            theOffsetSeconds, DateTime.Now );
    }

    /// <summary>
    /// The loop with a marker placed at each anchor. Pure, so it can be checked on a captured loop.
    /// Installing first removes markers already there, so repeated calls never stack markers up.
    /// </summary>
    public static PlayerLoopSystem InstallMarkers( PlayerLoopSystem theLoop, out int theInstalled )
    {
        theInstalled = 0;
        // Strip first so an install on an already marked loop ends with one set, not two.
        theLoop = RemoveMarkers( theLoop );
        if ( theLoop.subSystemList == null || theLoop.subSystemList.Length == 0 )
            return theLoop;

        // Cloned so the caller's loop array is left untouched.
        PlayerLoopSystem[] aStages = (PlayerLoopSystem[])theLoop.subSystemList.Clone();

        for ( int i = 0; i < aStages.Length; i++ )
        {
            List<PlayerLoopSystem> aChildren = aStages[i].subSystemList != null
                ? new List<PlayerLoopSystem>( aStages[i].subSystemList )
                : new List<PlayerLoopSystem>();
            int aBefore = theInstalled;

            for ( int m = 0; m < sMarkers.Length; m++ )
            {
                MarkerSpec aSpec = sMarkers[m];
                // Head and end markers have no parent and are placed separately below.
                if ( aSpec.Parent == null || aSpec.Parent != aStages[i].type )
                    continue;

                int aAnchor = aChildren.FindIndex( delegate ( PlayerLoopSystem theSystem ) {
                    return theSystem.type == aSpec.Anchor;
                } );
                if ( aAnchor < 0 )
                    continue;

                // Inserting shifts later indices; each spec searches its anchor afresh, so the
                // start-begin and start-end pair still land either side of the same system.
                aChildren.Insert( aSpec.After ? aAnchor + 1 : aAnchor, MakeSystem( m ) );
                theInstalled++;
            }

            if ( i == 0 )
            {
                // Head of the first stage, so it runs before anything else in the frame.
                aChildren.Insert( 0, MakeSystem( FrameBeginIndex ) );
                theInstalled++;
            }

            if ( i == aStages.Length - 1 )
            {
                // Tail of the last stage, after every other system including the render markers.
                aChildren.Add( MakeSystem( FrameEndIndex ) );
                theInstalled++;
            }

            // Stages without markers keep their original array.
            if ( theInstalled != aBefore )
                aStages[i].subSystemList = aChildren.ToArray();
        }

        theLoop.subSystemList = aStages;
        return theLoop;
    }

    /// <summary>The loop without any timeline markers, whether this instance's or an earlier domain's.</summary>
    public static PlayerLoopSystem RemoveMarkers( PlayerLoopSystem theLoop )
    {
        if ( theLoop.subSystemList == null )
            return theLoop;

        List<PlayerLoopSystem> aChildren = new List<PlayerLoopSystem>( theLoop.subSystemList.Length );
        for ( int i = 0; i < theLoop.subSystemList.Length; i++ )
        {
            if ( IsMarker( theLoop.subSystemList[i].type ) )
                continue;
            // Recurses so markers nested at any depth are removed.
            aChildren.Add( RemoveMarkers( theLoop.subSystemList[i] ) );
        }
        theLoop.subSystemList = aChildren.ToArray();
        return theLoop;
    }

    /// <summary>Markers in a loop; zero on a loop without any.</summary>
    public static int CountMarkers( PlayerLoopSystem theLoop )
    {
        int aMarkers = IsMarker( theLoop.type ) ? 1 : 0;
        if ( theLoop.subSystemList != null )
        {
            for ( int i = 0; i < theLoop.subSystemList.Length; i++ )
                aMarkers += CountMarkers( theLoop.subSystemList[i] );
        }
        return aMarkers;
    }

    /// <summary>
    /// A marker is any PlayerLoop type declared in this class: identifying them by type rather than
    /// by delegate means markers an earlier domain installed can be stripped as well.
    /// </summary>
    static bool IsMarker( Type theType )
    {
        // Relies on every marker type being nested in Markers and nothing else there being a
        // player loop system.
        return theType != null && theType.DeclaringType == typeof( TTStartupTimeline.Markers );
    }

    static PlayerLoopSystem MakeSystem( int theIndex )
    {
        if ( sDelegates == null )
        {
            PlayerLoopSystem.UpdateFunction[] aDelegates = new PlayerLoopSystem.UpdateFunction[sMarkers.Length];
            for ( int i = 0; i < aDelegates.Length; i++ )
            {
                // Copied per iteration so each delegate keeps its own index rather than the loop
                // variable.
                int anIndex = i;
                aDelegates[i] = delegate {
                    OnLoopMarker( anIndex );
                };
            }
            sDelegates = aDelegates;
        }

        return new PlayerLoopSystem
        {
            type = sMarkers[theIndex].Marker,
            updateDelegate = sDelegates[theIndex]
        };
    }

    static void InstallLoopMarkers()
    {
        try
        {
            int aInstalled;
            PlayerLoop.SetPlayerLoop( InstallMarkers( PlayerLoop.GetCurrentPlayerLoop(), out aInstalled ) );
            // Partially installed still counts, so completion waits for the end-of-frame marker,
            // which may be missing; then only the give-up ends it.
            sLoopMarkersInstalled = aInstalled > 0;
            if ( aInstalled != MarkerCount )
                Debug.LogWarning( LogPrefix + "only " + aInstalled + " of " + MarkerCount +
                    " frame markers could be placed; frame steps will be incomplete." );
        }
        catch ( Exception anException )
        {
            sLoopMarkersInstalled = false;
            Debug.LogWarning( LogPrefix + "frame markers not installed: " + anException.Message );
        }
    }

    static void RemoveLoopMarkers()
    {
        if ( !sLoopMarkersInstalled )
            return;

        // Cleared before the attempt so a failing removal is not retried.
        sLoopMarkersInstalled = false;
        try
        {
            PlayerLoop.SetPlayerLoop( RemoveMarkers( PlayerLoop.GetCurrentPlayerLoop() ) );
        }
        catch ( Exception anException )
        {
            Debug.LogWarning( LogPrefix + "frame markers not removed: " + anException.Message );
        }
    }

    /// <summary>Main thread, at each marker in the player loop.</summary>
    static void OnLoopMarker( int theIndex )
    {
        if ( !sActive )
            return;

        // A missing head marker would leave the frame at zero; the first marker of any kind then
        // starts frame 1.
        if ( theIndex == FrameBeginIndex || sFrame == 0 )
        {
            sFrame++;
            sFrameStartSeconds = sWatch.Elapsed.TotalSeconds;
            if ( sFrame == 1 )
                sFirstFrameSeconds = sFrameStartSeconds;
        }

        // Every marker in frame 1 is logged; later ones only as Mark's thresholds allow.
        Mark( sMarkers[theIndex].Label, sFrame, force: sFrame == 1 );

        // Diagnostic stall: blocks on the main thread, which is what a stalled process looks like
        // from the watchdog thread. Off unless the environment variable is set.
        if ( theIndex == StartBeginIndex && sFrame == 1 && sStallTestSeconds > 0 )
        {
            Debug.LogWarning( LogPrefix + String.Format( CultureInfo.InvariantCulture,
                "{0} is set: blocking the main thread for {1:F0} s (diagnostic).", StallTestVariable, sStallTestSeconds ) );
            // Sleeps inside the first frame's Start() batch marker, so the watchdog sees no new
            // mark meanwhile.
            Thread.Sleep( TimeSpan.FromSeconds( sStallTestSeconds ) );
        }

        if ( theIndex == FrameEndIndex )
            OnFrameEnd();
    }

    static void OnFrameEnd()
    {
        double aNow = sWatch.Elapsed.TotalSeconds;
        double aFrameSeconds = aNow - sFrameStartSeconds;

        // Later frames are free; only a slow one is worth a line.
        if ( sFrame > 1 && aFrameSeconds >= SlowFrameSeconds )
            Debug.Log( LogPrefix + String.Format( CultureInfo.InvariantCulture, "frame {0} took {1:F2} s",
                sFrame, aFrameSeconds ) );

        if ( sCompleteRequested )
        {
            Finish( guiReady: true );
            return;
        }

        // A scene with no GUI start phase never calls MarkStartupComplete(), so the observation ends
        // once both GiveUpFrames frames and GiveUpSeconds seconds have passed since the first frame.
        if ( sFrame >= GiveUpFrames && aNow - sFirstFrameSeconds >= GiveUpSeconds )
            Finish( guiReady: false );
    }

    static void Finish( bool guiReady )
    {
        if ( !sActive )
            return;

        // Total measured from process start, not script start.
        double aTotal = sOriginOffset + sWatch.Elapsed.TotalSeconds;
        // Cleared first so the watchdog and any further marks stop at once.
        sActive = false;
        RemoveLoopMarkers();

        Debug.Log( LogPrefix + String.Format( CultureInfo.InvariantCulture,
            "{0} after {1:F2} s and {2} frame(s); slowest step {3:F2} s, ending at '{4}'; stalls reported: {5}",
            guiReady ? "startup complete" : "stopped watching (no GUI start phase in this scene)",
            aTotal, sFrame, sSlowestDelta, sSlowestLabel, sStallCount ) );
    }

    static void OnQuitting()
    {
        // No summary line on quit; the observation just stops.
        sActive = false;
        RemoveLoopMarkers();
    }

    static void StartWatchdog()
    {
        // Captured now so the thread compares against the generation it was started for.
        int aGeneration = sGeneration;
        try
        {
            Thread aThread = new Thread( delegate () {
                WatchdogLoop( aGeneration );
            } );
            // Background so the thread never keeps the process alive on exit.
            aThread.IsBackground = true;
            aThread.Name = "TTStartupWatchdog";
            aThread.Start();
        }
        catch ( Exception anException )
        {
            Debug.LogWarning( LogPrefix + "watchdog not started: " + anException.Message );
        }
    }

    static void WatchdogLoop( int theGeneration )
    {
        try
        {
            while ( sActive && theGeneration == sGeneration )
            {
                // Polls four times a second, so a warning comes up to 0.25 s after its threshold.
                Thread.Sleep( 250 );

                double aNow = sWatch.Elapsed.TotalSeconds;
                double aSince;
                string aLast;
                int aReports;

                lock ( sLock )
                {
                    aSince = aNow - sLastMarkSeconds;
                    aReports = sStallReports;

                    // Beyond the last threshold (600 s) no more warnings; otherwise warns once per
                    // threshold, e.g. third report at 30 s.
                    if ( aReports >= StallReportSeconds.Length || aSince < StallReportSeconds[aReports] )
                        continue;

                    sStallReports = aReports + 1;
                    aLast = DescribeMark( sLastMarkLabel, sLastMarkFrame );
                }

                // Rechecked because the lock was released and observation may have ended
                // meanwhile.
                if ( !sActive || theGeneration != sGeneration )
                    break;

                // The main thread's stack is captured at the first and the third report only.
                string aDump = ( aReports == 0 || aReports == 2 ) ? CaptureMainThreadStack() : null;

                Debug.LogWarning( LogPrefix + String.Format( CultureInfo.InvariantCulture,
                    "STALL: no progress for {0:F1} s after '{1}' ({2:F1} s since the origin).{3}", aSince, aLast,
                    sOriginOffset + aNow,
                    aDump == null ? String.Empty : "\nMain thread:\n" + aDump ) );
            }
        }
        catch ( ThreadAbortException )
        {
        }
        catch ( Exception anException )
        {
            Debug.LogWarning( LogPrefix + "watchdog stopped: " + anException.Message );
        }
    }

    /// <summary>
    /// The main thread's managed stack, read through Mono's thread dump. Bounded: the dump runs on
    /// its own thread and is given up after three seconds.
    /// </summary>
    static string CaptureMainThreadStack()
    {
        // Stays as the result if the reader has not finished by the join timeout.
        string aResult = "(stack capture timed out)";
        try
        {
            Thread aReader = new Thread( delegate () {
                aResult = ReadMainThreadStack();
            } );
            aReader.IsBackground = true;
            aReader.Name = "TTStartupStack";
            aReader.Start();
            // Waits GiveUpFrames, 3000, milliseconds, which is the three seconds the summary
            // states.
            aReader.Join( GiveUpFrames );
        }
        catch ( Exception anException )
        {
            aResult = "(stack capture failed: " + anException.Message + ")";
        }

        return aResult;
    }

    static string ReadMainThreadStack()
    {
        try
        {
            // Looked up by reflection, since not every runtime has it; the dump is walked through
            // IDictionary and each entry's ToString.
            MethodInfo aMethod = typeof( Thread ).GetMethod( "Mono_GetStackTraces",
                BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public );
            if ( aMethod == null )
                return "(managed stack not available on this runtime)";

            System.Collections.IDictionary aDump = aMethod.Invoke( null, null ) as System.Collections.IDictionary;
            Thread aMain = sMainThread;
            if ( aDump == null || aMain == null )
                return "(managed stack not available)";

            foreach ( System.Collections.DictionaryEntry anEntry in aDump )
            {
                Thread aThread = anEntry.Key as Thread;
                if ( aThread == null || aThread.ManagedThreadId != aMain.ManagedThreadId )
                    continue;

                string aText = anEntry.Value != null ? anEntry.Value.ToString() : null;
                return String.IsNullOrEmpty( aText ) ? "(no managed frames: the main thread is inside the engine)" : aText.TrimEnd();
            }

            return "(main thread not found in the thread dump)";
        }
        catch ( Exception anException )
        {
            // Invoke wraps the callee's exception, so the inner one carries the useful message.
            Exception anInner = anException.InnerException ?? anException;
            return "(stack capture failed: " + anInner.GetType().Name + ": " + anInner.Message + ")";
        }
    }

    static double ReadStallTestSeconds()
    {
        try
        {
            string aValue = Environment.GetEnvironmentVariable( StallTestVariable );
            double aSeconds;
            if ( !String.IsNullOrEmpty( aValue ) && Double.TryParse( aValue, NumberStyles.Float,
                CultureInfo.InvariantCulture, out aSeconds ) )
            {
                // Clamped to 0–600 s; e.g. "900" blocks for 600 s and "-5" disables the test.
                return Math.Min( Math.Max( aSeconds, 0 ), 600 );
            }
        }
        catch ( Exception )
        {
        }

        return 0;
    }
}
