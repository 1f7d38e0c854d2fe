using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

/// <summary>The tests' shared helpers on the booted scene; callers import them with `using static TestHelpers;`.</summary>
public static class TestHelpers
{
    public static T Get<T>() where T : class
    {
        return KGFAccessor.GetObject<T>();
    }

    /// <summary>Selects the trees as a tap on their cards does; the inspector rebuilds in the next frames.</summary>
    public static void Select(params TTSceneGraphNode[] theNodes)
    {
        TTSceneGraph aSceneGraph = Get<TTSceneGraph>();
        aSceneGraph.DeselectNodesSelected();
        foreach (TTSceneGraphNode aNode in theNodes)
            aSceneGraph.SetTreeSelected(aNode, true);
        aSceneGraph.SelectionChanged();
        PlayerHost.Step(2);
    }

    /// <summary>A new layer, selected, as the new-layer button makes it.</summary>
    public static TTSceneGraphLayer NewLayer()
    {
        Get<TTData>().CreateNewLayer();
        PlayerHost.Step();
        return (TTSceneGraphLayer)Get<TTSceneGraph>().GetSceneGraphRootNodesSelected().Single();
    }

    /// <summary>A new layer with one line of thePoints points from theStart, by the draw commands a stroke sends.</summary>
    public static TTSceneGraphLayer LayerWithLine(float theX = 0f, float theY = 0f, int thePoints = 6)
    {
        TTSceneGraphLayer aLayer = NewLayer();
        TTDataStore aStore = Get<TTDataStore>();
        Guid aLineID = Guid.NewGuid();
        TTDrawCommandLineInit aInit = new TTDrawCommandLineInit();
        aInit.Init(aLineID, aLayer.GetID(), TTData.eBrush.eLine, Color.red, 1f, false);
        aStore.AddDrawCommand(aInit, false, true, false);
        for (int i = 0; i < thePoints; i++)
        {
            TTDrawCommandLineAddPoint aPoint = new TTDrawCommandLineAddPoint();
            aPoint.Init(aLineID, new Vector3(theX + i * 2f, theY + i, 0), 1f, Color.red, i * 0.02f, false);
            aStore.AddDrawCommand(aPoint, false, true, false);
        }
        TTDrawCommandLineFinish aFinish = new TTDrawCommandLineFinish();
        aFinish.Init(aLineID);
        aStore.AddDrawCommand(aFinish, false, true, false);
        PlayerHost.Step();
        return aLayer;
    }

    /// <summary>Runs frames until theDone holds; the test fails after theSeconds.</summary>
    public static void Until(Func<bool> theDone, double theSeconds = 10)
    {
        Stopwatch aWatch = Stopwatch.StartNew();
        while (!theDone())
        {
            Xunit.Assert.True(aWatch.Elapsed.TotalSeconds < theSeconds, "timed out waiting");
            PlayerHost.Step();
            Thread.Sleep(5);
        }
    }

    /// <summary>A loopback port that nothing listens on, since other runs may use the default ones.</summary>
    public static int FreePort(SocketType theType = SocketType.Stream)
    {
        using (Socket aSocket = new Socket(AddressFamily.InterNetwork, theType, theType == SocketType.Dgram ? ProtocolType.Udp : ProtocolType.Tcp))
        {
            aSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)aSocket.LocalEndPoint).Port;
        }
    }
}
