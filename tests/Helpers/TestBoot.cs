using System;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Boots the main scene in-process the way the player does, with a fresh data folder, and resets
/// the engine when disposed: `using TestBoot aBoot = TestBoot.Start();`.
/// </summary>
public sealed class TestBoot : IDisposable
{
    public readonly string itsDataDir;

    TestBoot(Action theLoadScene)
    {
        PlayerHost.Reset();
        ForgetSettings();
        // As in a new process: node ids are kept in a static set that a reset does not empty.
        ((System.Collections.Generic.HashSet<Guid>)typeof(TTSceneGraphNode)
            .GetField("itsListOfAlreadyUsedGuids", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        itsDataDir = Path.Combine(Path.GetTempPath(), "velreno-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(itsDataDir);
        Environment.SetEnvironmentVariable(Application.DataDirVariable, itsDataDir);
        PlayerHost.Boot(typeof(TTMainScene).Assembly, theLoadScene ?? TTMainScene.Load);
    }

    /// <summary>theLoadScene defaults to the main scene; a test may wrap it to add its own objects.</summary>
    public static TestBoot Start(Action theLoadScene = null)
    {
        return new TestBoot(theLoadScene);
    }

    public void Step(int theFrames = 1)
    {
        PlayerHost.Step(theFrames);
    }

    /// <summary>A returning user's start: the welcome screen of a first start stays closed.</summary>
    public static TestBoot StartReturning()
    {
        TestBoot aBoot = Start(() =>
        {
            TTGlobals.SetSetting(TTSetting.ShowWelcomeScreen, false);
            TTMainScene.Load();
        });
        aBoot.Step(3);
        return aBoot;
    }

    /// <summary>The next start of the program on the same data folder.</summary>
    public void Restart()
    {
        PlayerHost.Reset();
        Environment.SetEnvironmentVariable(Application.DataDirVariable, itsDataDir);
        PlayerHost.Boot(typeof(TTMainScene).Assembly, TTMainScene.Load);
        Step(3);
    }

    /// <summary>Draws a line in paint mode by a drag on the workspace and returns its layer.</summary>
    public TTSceneGraphLayer DrawLine(float theY = 500f)
    {
        Send("drag Canvas/Workspace 800 " + theY + " 1000 " + (theY + 100f));
        Step(2);
        return KGFAccessor.GetObject<TTSceneGraph>().GetSceneGraphLayer(KGFAccessor.GetObject<TTData>().GetCurrentLayerID());
    }

    public void SwitchToAnimationMode()
    {
        Send("tap Canvas/LayerArea/ButtonDone");
        Step(3);
        Xunit.Assert.Equal(TTData.eGuiMode.eAnimation, KGFAccessor.GetObject<TTData>().GetGuiMode());
    }

    /// <summary>The typed PATH of a GameObject: the names from the root joined by '/'.</summary>
    public static string PathOf(Transform theTransform)
    {
        return theTransform.parent == null ? theTransform.name : PathOf(theTransform.parent) + "/" + theTransform.name;
    }

    /// <summary>A typed command, as on standard input; returns once it and any wait it started are done.
    /// A command on a path with no active object only warns in the program, so here it fails the test.</summary>
    public void Send(string theCommandLine)
    {
        string aPrinted = Output(() => PlayerHost.Send(theCommandLine));
        Console.Out.Write(aPrinted);
        string aMissing = Array.Find(aPrinted.Split('\n'), theLine => theLine.Contains(": no active object at "));
        Xunit.Assert.True(aMissing == null, aMissing);
    }

    /// <summary>The settings store reads its data folder again, as at a program start.</summary>
    public static void ForgetSettings()
    {
        Type aStore = typeof(TTGlobals).Assembly.GetType("TTSettingsStore");
        foreach (string aField in new[] { "_loaded", "_dirty" })
            aStore.GetField(aField, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        aStore.GetField("_path", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
    }

    /// <summary>What theAction prints, as the program's standard output.</summary>
    public static string Output(Action theAction)
    {
        TextWriter anOut = Console.Out;
        StringWriter aCapture = new StringWriter();
        Console.SetOut(aCapture);
        try { theAction(); }
        finally { Console.SetOut(anOut); }
        return aCapture.ToString();
    }

    public void Dispose()
    {
        PlayerHost.Reset();
        ForgetSettings();
        Environment.SetEnvironmentVariable(Application.DataDirVariable, null);
        try
        {
            Directory.Delete(itsDataDir, true);
        }
        catch (IOException)
        {
        }
    }
}
