/*
 * Tests for engine startup and supporting utilities. The boot tests start a TestBoot (some with a
 * scene-building callback), step frames, and then check captured output, the calls a probe
 * recorded, or Locator contents. The remaining tests call wrap math, ID allocation, run planning,
 * send gating, sticky actions and ShortGuid directly. Boot tests share engine and static state, so
 * they run in one serial collection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Velreno.LWRPRendering;
using Xunit;

// Records the lifecycle calls that reach a scene object.
public class LifecycleProbe : KGFObject, IInitializable, ITickable
{
    /// <summary>
    /// Static, so it outlives each boot and keeps calls from earlier tests until cleared.
    /// </summary>
    public static readonly List<string> sCalls = new List<string>();

    public void Initialize() { sCalls.Add("Initialize"); }
    void Start() { sCalls.Add("Start"); }
    public void UpdateMethod() { sCalls.Add("UpdateMethod"); }
}

public interface IProbeService { }

// Resolves in its Initialize a service that registers itself in its own, later, Initialize.
public class ProbeClient : KGFObject, IInitializable
{
    public IProbeService itsService;
    public void Initialize() { itsService = Locator.Resolve<IProbeService>(); }
}

public class ProbeService : KGFObject, IInitializable, IProbeService
{
    public void Initialize() { Locator.Register<IProbeService>(this); }
}

/// <summary>
/// xUnit runs tests in the same collection one at a time, so the shared engine state, the static
/// probe list and the global command-line arguments are not touched by two tests at once.
/// </summary>
[Collection("Engine")]
public class StartTests
{
    [Fact]
    public void TheStartTimelineRunsFromScriptStartToStartupComplete()
    {
        TestBoot aBoot = null;
        string aPrinted = TestBoot.Output(() =>
        {
            aBoot = TestBoot.Start();
            aBoot.Step();
        });
        using (aBoot)
        {
            // Keeps only the timeline lines, so other startup output cannot break the match.
            string aTimeline = string.Join("\n", aPrinted.Split('\n').Where(theLine => theLine.StartsWith(TTStartupTimeline.LogPrefix)));
            string[] aSteps =
            {
                "first script code", "assemblies loaded", "before splash screen", "before first scene load",
                "first scene loaded (Awake/OnEnable done)", "frame 1: frame begins", "frame 1: Start() batch begins",
                "frame 1: Start() batch done", "frame 1: Update() batch done", "frame 1: LateUpdate() batch done",
                "frame 1: rendering begins", "frame 1: rendering done", "frame 1: frame done", "startup complete"
            };
            // With (?s) the dot also matches newlines, so the .* between each escaped step checks
            // order and allows other lines in between.
            Assert.Matches("(?s)" + string.Join(".*", aSteps.Select(Regex.Escape)), aTimeline);
        }
    }

    [Fact]
    public void SceneObjectsGetInitializeThenStartThenUpdateMethod()
    {
        // Clearing first means earlier tests' calls cannot show up in the assertion.
        LifecycleProbe.sCalls.Clear();
        using TestBoot aBoot = TestBoot.Start(() =>
        {
            new GameObject("Probe").AddComponent<LifecycleProbe>();
            TTMainScene.Load();
        });
        aBoot.Step(3);

        // Three steps give one Initialize and one Start, with Initialize first, and then one
        // UpdateMethod per frame.
        Assert.Equal(new[] { "Initialize", "Start", "UpdateMethod", "UpdateMethod", "UpdateMethod" }, LifecycleProbe.sCalls);
    }

    [Fact]
    public void RegistrationComesBeforeEveryResolve()
    {
        ProbeClient aClient = null;
        ProbeService aService = null;
        using TestBoot aBoot = TestBoot.Start(() =>
        {
            aClient = new GameObject("Client").AddComponent<ProbeClient>();
            aService = new GameObject("Service").AddComponent<ProbeService>();
            TTMainScene.Load();
        });

        Assert.Same(aService, aClient.itsService);
        // Nothing registers under ITickable, so Resolve is expected to return null for it.
        Assert.Null(Locator.Resolve<ITickable>());
    }

    [Fact]
    public void ToroidalWrapLandsInTheBandAroundZero()
    {
        // The expected results describe a half-open band [-size/2, size/2): 7 wraps to 7-10 = -3,
        // 5 maps to -5, -5 stays, and a size of 0 returns the value unchanged.
        Assert.Equal(-3f, TTToroidal.Canonicalize(7f, 10f));
        Assert.Equal(-5f, TTToroidal.Canonicalize(5f, 10f));
        Assert.Equal(-5f, TTToroidal.Canonicalize(-5f, 10f));
        Assert.Equal(7f, TTToroidal.Canonicalize(7f, 0f));
        // Going from 9 to 1 on a ring of 10 is shorter forward, 9→10≡0→1, so the delta is +2 and
        // not -8.
        Assert.Equal(2f, TTToroidal.ShortestDelta(9f, 1f, 10f), 4);
    }

    [Fact]
    public void StableIdAllocatorReusesReleasedIdsLastInFirstOut()
    {
        StableIdAllocator anAllocator = new StableIdAllocator();
        Assert.Equal(new uint[] { 0, 1, 2 }, new[] { anAllocator.Allocate(), anAllocator.Allocate(), anAllocator.Allocate() });
        anAllocator.Release(1);
        anAllocator.Release(0);
        // Released IDs come back last-in-first-out, so 0, released last, returns first, then 1,
        // and only then the fresh ID 3.
        Assert.Equal(new uint[] { 0, 1, 3 }, new[] { anAllocator.Allocate(), anAllocator.Allocate(), anAllocator.Allocate() });
        Assert.Equal(4u, anAllocator.HighWaterMark);
    }

    [Fact]
    public void MergeRunPlannerMergesSharedCelsAndLeavesLoneOnes()
    {
        MergeRunPlanner.Candidate[] aCels = new MergeRunPlanner.Candidate[5];
        for (int i = 0; i < 3; i++)
            aCels[i] = new MergeRunPlanner.Candidate { Eligible = true, Shared = true, ContentIndexCount = 6, StableId = (uint)(10 + i) };
        // Index 3 stays a default candidate, and index 4 is eligible but not shared, so the
        // expected plan is a single shared run over indices 0–2 and nothing tagged.
        aCels[4] = new MergeRunPlanner.Candidate { Eligible = true, ContentIndexCount = 6 };
        MergeRunPlanner.Settings aSettings = new MergeRunPlanner.Settings { MaxRunLength = 8, TagBudget = 100, IndicesPerDraw = 6 };
        MergeRunPlanner.Run[] aRuns = null;

        int aCount = MergeRunPlanner.Plan(aCels, aCels.Length, aSettings, ref aRuns, out int aTagged);

        Assert.Equal(1, aCount);
        Assert.Equal(MergeRunPlanner.RunKind.Shared, aRuns[0].Kind);
        Assert.Equal(0, aRuns[0].First);
        Assert.Equal(3, aRuns[0].Count);
        Assert.Equal(0, aTagged);
        Assert.Equal(67108869, MergeRunPlanner.Tag(5, 1));
    }

    [Fact]
    public void SendGateOpensOncePerSlotAndReanchorsWhenBehind()
    {
        // Interval of 0.1 seconds; the second argument is the frame time passed to each call.
        TTSendGate aGate = new TTSendGate(0.1);
        Assert.True(aGate.TryOpen(0.0, 0.016));
        Assert.False(aGate.TryOpen(0.05, 0.016));
        // 0.095 counts as the 0.1 slot because it is within one 0.016 frame of it.
        Assert.True(aGate.TryOpen(0.095, 0.016));
        // That slot has already been used, so 0.15 stays shut.
        Assert.False(aGate.TryOpen(0.15, 0.016));
        // At 0.5 the gate is several slots behind and opens. The following asserts expect it to
        // re-anchor there, so 0.55 stays shut and 0.6 opens.
        Assert.True(aGate.TryOpen(0.5, 0.016));
        Assert.False(aGate.TryOpen(0.55, 0.016));
        Assert.True(aGate.TryOpen(0.6, 0.016));
    }

    [Fact]
    public void StickyActionRunsLateSubscribersAtOnce()
    {
        StickyAction anAction = new StickyAction();
        int anEarly = 0, aLate = 0;
        // A subscriber added before Initialize is not run when it is added.
        anAction += () => anEarly++;
        Assert.Equal(0, anEarly);
        anAction.Initialize();
        // After Initialize, a new subscriber runs at once; the earlier subscriber has already run
        // once, during Initialize.
        anAction += () => aLate++;
        Assert.Equal(1, anEarly);
        Assert.Equal(1, aLate);
        anAction.Invoke();
        Assert.Equal(2, anEarly);
        Assert.Equal(2, aLate);
    }

    [Fact]
    public void ShortGuidIsTwentyTwoUrlSafeCharactersAndRoundTrips()
    {
        System.Guid aGuid = System.Guid.NewGuid();
        string anEncoded = ShortGuid.Encode(aGuid);
        // Twenty-two characters with no "/" or "+" means the encoding is URL-safe.
        Assert.Equal(22, anEncoded.Length);
        Assert.DoesNotContain("/", anEncoded);
        Assert.DoesNotContain("+", anEncoded);
        Assert.Equal(aGuid, ShortGuid.Decode(anEncoded));
        Assert.Equal(new ShortGuid(aGuid), (ShortGuid)anEncoded);
    }

    [Fact]
    public void AFullScreenStartTicksNoHiddenPanelAndPaintModeFollowsItsEnd()
    {
        // Sets a global argument; the finally block clears it so later tests start windowed.
        TTGlobals.SetCommandLineArg(eCommandLineArgs.eStartFullscreen, true);
        try
        {
            TestBoot aBoot = null;
            string anOutput = TestBoot.Output(() =>
            {
                aBoot = TestBoot.Start();
                aBoot.Step(5);
            });
            using (aBoot)
            {
                // Checks that the fullscreen start frames logged no exception.
                Assert.DoesNotContain("Exception", anOutput);
                aBoot.Send("key Escape");
                aBoot.Step(2);
                // After Escape and two frames, the GUI mode is expected to be paint.
                Assert.Equal(TTData.eGuiMode.ePaint, KGFAccessor.GetObject<TTData>().GetGuiMode());
            }
        }
        finally
        {
            TTGlobals.SetCommandLineArg(eCommandLineArgs.eStartFullscreen, false);
        }
    }
}
