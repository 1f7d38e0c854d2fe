using System;
using System.IO;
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

    /// <summary>A typed command, as on standard input; returns once it and any wait it started are done.</summary>
    public void Send(string theCommandLine)
    {
        PlayerHost.Send(theCommandLine);
    }

    public void Dispose()
    {
        PlayerHost.Reset();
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
