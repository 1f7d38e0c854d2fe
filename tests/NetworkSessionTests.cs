using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using KGF.Network;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static TestHelpers;

// A peer of the host's TCP server from its own loopback address (127.0.0.2, ...), so the server,
// which tells peers apart by address, sees it apart from the host's own client at 127.0.0.1.
sealed class RawPeer : IDisposable
{
    /// <summary>
    /// Bound to a chosen loopback address before connecting, so the server sees that address as
    /// this peer's identity.
    /// </summary>
    readonly Socket itsSocket;
    /// <summary>
    /// Filled by the reader thread and drained only by Received, so the test thread never touches
    /// the socket.
    /// </summary>
    readonly ConcurrentQueue<(short, byte[])> itsReceived = new ConcurrentQueue<(short, byte[])>();
    /// <summary>
    /// Keeps every message ever received, so repeated Received calls return cumulative lists and
    /// tests compare counts before and after a step.
    /// </summary>
    readonly List<(short, byte[])> itsTaken = new List<(short, byte[])>();

    public RawPeer(string theLocalAddress, int thePort)
    {
        itsSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // Port 0 lets the OS pick the local port; only the address matters here.
        itsSocket.Bind(new IPEndPoint(IPAddress.Parse(theLocalAddress), 0));
        itsSocket.Connect(IPAddress.Loopback, thePort);
        // A background thread, so a reader blocked in ReadData cannot keep the test process alive.
        new Thread(Read) { IsBackground = true }.Start();
    }

    void Read()
    {
        try
        {
            // Stops on any result other than Ok, for example when the server closes the
            // connection.
            while (ZALTATRATransmissionProtocol.ReadData(itsSocket, out var aPackage) == ZALTATRATransmissionProtocol.ReadDataCode.Ok)
            {
                // Each payload starts with a two-byte message type; the type and the remaining
                // bytes are stored separately, and keep-alives are dropped.
                if (!ZALTATRATransmissionProtocol.IsKeepAlive(aPackage))
                    itsReceived.Enqueue((BitConverter.ToInt16(aPackage.Payload, 0), aPackage.Payload.Skip(2).ToArray()));
            }
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
        {
        }
    }

    public void Send(eNetworkMessages theType, TTNetworkMessageBase theMessage)
    {
        // Builds the same layout Read expects: the short type from BitConverter, in machine byte
        // order, followed by the message's own bytes.
        byte[] aPayload = BitConverter.GetBytes((short)theType).Concat(theMessage.GetBytes(new NetworkDataConverter())).ToArray();
        // MessageSize must equal the payload length, because the receiver uses it to frame the
        // data.
        ZALTATRATransmissionProtocol.WriteData(itsSocket, new ZALTATRATransmissionProtocol.DataPackage
        {
            Header = new ZALTATRATransmissionProtocol.Header { MessageID = Guid.NewGuid(), MessageSize = (uint)aPayload.Length },
            Payload = aPayload
        });
    }

    public List<byte[]> Received(eNetworkMessages theType)
    {
        // Moves everything queued so far into the taken list before filtering, so nothing is lost
        // between calls.
        while (itsReceived.TryDequeue(out var anItem))
            itsTaken.Add(anItem);
        return itsTaken.Where(m => m.Item1 == (short)theType).Select(m => m.Item2).ToList();
    }

    public List<string> Strings(eNetworkMessages theType)
    {
        // Only valid for types whose body is a TTNetworkMessageString; any other body would be
        // decoded wrongly.
        return Received(theType).Select(b => TTNetworkMessageString.Decode(new NetworkDataConverter(b)).itsString).ToList();
    }

    public void Dispose()
    {
        // Closing the socket makes the blocked read fail, so the Read thread ends through its
        // catch or a non-Ok code.
        itsSocket.Close();
    }
}

/// <summary>
/// Shares the Engine collection, so xunit runs these tests one after another rather than alongside
/// others in that collection.
/// </summary>
[Collection("Engine")]
public class NetworkSessionTests
{
    /// <summary>
    /// Resets the four host switches that -h, online and public can set, so one test's command line
    /// cannot carry into the next boot.
    /// </summary>
    static void ClearHostSwitches()
    {
        TTGlobals.SetCommandLineArg(eCommandLineArgs.eStartAsHost, false);
        TTGlobals.SetCommandLineArg(eCommandLineArgs.eHostName, string.Empty);
        TTGlobals.SetCommandLineArg(eCommandLineArgs.eStartOnlineSession, false);
        TTGlobals.SetCommandLineArg(eCommandLineArgs.eStartSessionPublic, false);
    }

    // The main scene with the session on free ports; theArgs are the program's switches.
    static TestBoot Boot(int thePort, params string[] theArgs)
    {
        // Clears any discovery address from the environment so discovery uses the broadcast port
        // chosen below.
        Environment.SetEnvironmentVariable("VELRENO_DISCOVERY_ADDRESS", null);
        // A free UDP port for discovery broadcasts, picked before boot so the lambda can capture
        // it.
        int aDiscoveryPort = FreePort(SocketType.Dgram);
        return TestBoot.Start(() =>
        {
            // Clears first because Apply only sets the switches named in theArgs.
            ClearHostSwitches();
            TTCommandLine.Apply(TTCommandLine.Parse(theArgs));
            TTMainScene.Load();
            // Ports are set after Load, because the components exist only once the scene is
            // loaded.
            KGFAccessor.GetObject<TTNetwork>().itsPort = thePort;
            KGFAccessor.GetObject<TTNetwork>().GetComponent<TTNetworkDiscovery>().itsBroadcastPort = aDiscoveryPort;
        });
    }

    static TTNetwork Network => KGFAccessor.GetObject<TTNetwork>();
    static TTNetworkServer Server => KGFAccessor.GetObject<TTNetworkServer>();

    // Hosts as the menu does, with the name set first, and waits for the host's own client.
    static void Host(TestBoot theBoot, string theName)
    {
        // Gives the scene two steps to finish starting before the menu-style calls below.
        theBoot.Step(2);
        Network.SetNetworkName(theName);
        Server.StartSession();
        // The count of one is the host's own client; peers joining later raise it.
        Until(() => Network.GetNetworkType() == TTNetwork.eNetworkType.eHost && Server.GetNumberOfConnectedClients() == 1);
    }

    /// <summary>
    /// Connects a RawPeer from theAddress and announces it with the "name,address" string the
    /// server expects.
    /// </summary>
    static RawPeer Join(TestBoot theBoot, string theAddress, int thePort, string theName)
    {
        RawPeer aPeer = new RawPeer(theAddress, thePort);
        aPeer.Send(eNetworkMessages.C2S_ClientConnect, new TTNetworkMessageString { itsString = theName + "," + theAddress });
        // Matches on the address suffix only, because the server may rename the peer (a taken name
        // comes back numbered).
        Until(() => aPeer.Strings(eNetworkMessages.S2AC_ClientConnected).Any(s => s.EndsWith("," + theAddress)));
        return aPeer;
    }

    /// <summary>
    /// With -h and a name the app hosts on its own, joins its own server, advertises the name by
    /// discovery and sends its whole scene to a joining peer.
    /// </summary>
    [Fact]
    public void HostFromTheCommandLineJoinsItsOwnServerAndSendsTheSceneToAPeer()
    {
        int aPort = FreePort(SocketType.Stream);
        using TestBoot aBoot = Boot(aPort, "-h", "Stage");
        try
        {
            // The host starts five seconds after the scene.
            Until(() => Server.GetIsRunning() && Network.GetNetworkType() == TTNetwork.eNetworkType.eHost && Server.GetNumberOfConnectedClients() == 1, 15);
            Assert.Equal("Stage", Network.GetNetworkName());
            Assert.True(Network.GetIsNetworkDiscoveryRunning());
            // The broadcast string ends with ";" plus the session name and a terminating NUL
            // character.
            Assert.EndsWith(";Stage\0", Network.GetComponent<TTNetworkDiscovery>().BroadcastData);
            Assert.True(KGFAccessor.GetObject<TTNetworkClient>().InSession);

            using RawPeer aPeer = Join(aBoot, "127.0.0.2", aPort, "Guest");
            Until(() => aPeer.Received(eNetworkMessages.S2C_SendBigData).Count > 0);
            // The first big-data message after joining is expected to be the scene, addressed by
            // IP to the peer.
            TTNetworkMessageBigData aScene = TTNetworkMessageBigData.Decode(new NetworkDataConverter(aPeer.Received(eNetworkMessages.S2C_SendBigData)[0]));
            Assert.Equal(TTNetworkMessageBigData.eBigDataType.eAllSceneData, aScene.itsBigDataType);
            Assert.Equal("127.0.0.2", aScene.itsIPReceiver);
            // The scene payload is compressed; after decompressing it must start with the
            // scene-sync bundle's magic.
            Assert.True(TTSceneSyncBundle.HasMagic(CompressionManager.Decompress(aScene.itsPayload)));
            // Two clients: the host's own and the raw peer.
            Assert.Equal(2, Server.GetNumberOfConnectedClients());
        }
        finally
        {
            // Stops the session before clearing switches so the next test starts without a running
            // server.
            Server.StopSession();
            ClearHostSwitches();
        }
    }

    /// <summary>
    /// Relayed messages reach every peer except the sender, while big data with a receiver reaches
    /// only that receiver.
    /// </summary>
    [Fact]
    public void ServerRelaysToEveryOtherPeerAndBigDataToItsReceiverOnly()
    {
        int aPort = FreePort(SocketType.Stream);
        using TestBoot aBoot = Boot(aPort);
        try
        {
            // Only the peers' times in this test.
            KGFAccessor.GetObject<TTTimeManager>().itsSyncInterval = 1000;
            // Both peers then join; B's wait below makes sure B has its scene before counting
            // starts.
            Host(aBoot, "Stage");
            using RawPeer anA = Join(aBoot, "127.0.0.2", aPort, "A");
            using RawPeer aB = Join(aBoot, "127.0.0.3", aPort, "B");
            Until(() => aB.Received(eNetworkMessages.S2C_SendBigData).Count > 0);

            float aHostTime = -1;
            // The host's own client also hears the relayed time, so both it and B must get 42.
            KGFAccessor.GetObject<TTNetworkClient>().EventReceivedMessageTimeSync += m => aHostTime = m.itsFloat;
            anA.Send(eNetworkMessages.C2S_TimeSync, new TTNetworkMessageFloat { itsFloat = 42 });
            Until(() => aHostTime == 42 && aB.Received(eNetworkMessages.S2C_TimeSync).Count > 0);
            Assert.Equal(42f, TTNetworkMessageFloat.Decode(new NetworkDataConverter(aB.Received(eNetworkMessages.S2C_TimeSync)[0])).itsFloat);

            // A already holds its scene message, so the wait below counts past that number rather
            // than checking for any.
            int aBeforeA = anA.Received(eNetworkMessages.S2C_SendBigData).Count;
            aB.Send(eNetworkMessages.C2C_SendBigDataHeader, new TTNetworkMessageBigData
            {
                itsIPSender = "127.0.0.3", itsIPReceiver = "127.0.0.2", itsBigDataType = TTNetworkMessageBigData.eBigDataType.eFile,
                itsAdditionalData = Guid.NewGuid() + ";file", itsPayload = CompressionManager.Compress(new byte[] { 1, 2, 3 }), itsPayloadSize = 3
            });
            Until(() => anA.Received(eNetworkMessages.S2C_SendBigData).Count > aBeforeA);
            // Extra steps give a wrongly relayed message time to arrive before the negative
            // checks.
            aBoot.Step(5);
            // A sent the time itself, so the relay must have skipped it.
            Assert.Empty(anA.Received(eNetworkMessages.S2C_TimeSync));
            Assert.Equal("127.0.0.3", TTNetworkMessageBigData.Decode(new NetworkDataConverter(anA.Received(eNetworkMessages.S2C_SendBigData).Last())).itsIPSender);
            // B sent the big data, so none of B's received big data may carry B's own address as
            // sender.
            Assert.DoesNotContain(aB.Received(eNetworkMessages.S2C_SendBigData), b => TTNetworkMessageBigData.Decode(new NetworkDataConverter(b)).itsIPSender == "127.0.0.3");
        }
        finally
        {
            Server.StopSession();
        }
    }

    /// <summary>
    /// A duplicate name gets a " (2)" suffix, the rename reaches the host's client and the peer,
    /// and later renames and the client list carry the current names.
    /// </summary>
    [Fact]
    public void ASecondPeerWithTheSameNameIsNumberedAndRenamesReachTheOthers()
    {
        int aPort = FreePort(SocketType.Stream);
        using TestBoot aBoot = Boot(aPort);
        try
        {
            // The host takes the name first, so the peer's identical name is the one that gets
            // numbered.
            Host(aBoot, "Ann");
            var aRenames = new List<(string, string)>();
            KGFAccessor.GetObject<TTNetworkClient>().EventReceivedClientNameChanged += (theIP, theName) => aRenames.Add((theIP, theName));

            using RawPeer aPeer = Join(aBoot, "127.0.0.2", aPort, "Ann");
            Assert.Contains("Ann (2),127.0.0.2", aPeer.Strings(eNetworkMessages.S2AC_ClientConnected));
            // Name changes travel as "ip;name".
            Until(() => aPeer.Strings(eNetworkMessages.S2AC_ClientNameChanged).Contains("127.0.0.2;Ann (2)"));
            Assert.Contains(("127.0.0.2", "Ann (2)"), aRenames);

            // The peer sends only the new name; the server is expected to add the sender's
            // address, since the host's client sees it paired with 127.0.0.2.
            aPeer.Send(eNetworkMessages.S2AC_ClientNameChanged, new TTNetworkMessageString { itsString = "Bo" });
            Until(() => aRenames.Contains(("127.0.0.2", "Bo")));

            // The host's rename goes out as its own client's message and the peer hears it.
            Network.SetNetworkName("Cy");
            Until(() => aPeer.Strings(eNetworkMessages.S2AC_ClientNameChanged).Contains("127.0.0.1;Cy"));

            aPeer.Send(eNetworkMessages.C2S_RequestClientList, new TTNetworkMessageString { itsString = "" });
            Until(() => aPeer.Strings(eNetworkMessages.S2C_SendClientList).Count > 0);
            // The list is comma-separated "ip;name;flag" entries, the host's own client first.
            Assert.Equal("127.0.0.1;Cy;false,127.0.0.2;Bo;false", aPeer.Strings(eNetworkMessages.S2C_SendClientList)[0]);
        }
        finally
        {
            Server.StopSession();
        }
    }

    /// <summary>
    /// Three peers join with one name; after the first leaves, the other two must still hold
    /// distinct names.
    /// </summary>
    [Fact]
    public void NumberedNamesStayDistinctWhenTheirBaseNameIsFreed()
    {
        int aPort = FreePort(SocketType.Stream);
        using TestBoot aBoot = Boot(aPort);
        try
        {
            Host(aBoot, "Stage");
            // Not in a using block, because it is disposed partway through the test.
            RawPeer aFirst = Join(aBoot, "127.0.0.2", aPort, "Ann");
            using RawPeer aSecond = Join(aBoot, "127.0.0.3", aPort, "Ann");
            using RawPeer aThird = Join(aBoot, "127.0.0.4", aPort, "Ann");
            aFirst.Dispose();
            // Three clients: the host's own and the two peers still connected.
            Until(() => Server.GetNumberOfConnectedClients() == 3);
            // Extra steps let the server finish handling the disconnect before the list is
            // requested.
            aBoot.Step(5);

            aSecond.Send(eNetworkMessages.C2S_RequestClientList, new TTNetworkMessageString { itsString = "" });
            Until(() => aSecond.Strings(eNetworkMessages.S2C_SendClientList).Count > 0);
            Assert.Equal("127.0.0.1;Stage;false,127.0.0.3;Ann;false,127.0.0.4;Ann (2);false", aSecond.Strings(eNetworkMessages.S2C_SendClientList)[0]);
        }
        finally
        {
            Server.StopSession();
        }
    }

    /// <summary>
    /// A bake request from a peer for a layer already baked on the host must not add a second set
    /// of meshes.
    /// </summary>
    [Fact]
    public void APeersBakeOfALayerBakedHereKeepsOneSetOfMeshes()
    {
        int aPort = FreePort(SocketType.Stream);
        using TestBoot aBoot = Boot(aPort);
        try
        {
            Host(aBoot, "Stage");
            using RawPeer aPeer = Join(aBoot, "127.0.0.2", aPort, "Ann");
            TTSceneGraphLayer aLayer = LayerWithLine();
            // Baked locally first; the mesh count taken next is the baseline.
            KGFAccessor.GetObject<TTSceneGraphLayerManager>().BakeLayer(aLayer, true);
            int aMeshes = aLayer.GetMeshes().Count;

            // The peer asks to bake the same layer ID again.
            aPeer.Send(eNetworkMessages.C2S_NodeBake, new TTNetworkMessageNodeBake { itsNodeID = aLayer.GetID(), itsBake = true });
            // Waits half a second for the server to handle the request before counting again.
            aBoot.Send("wait 0.5");
            Assert.Equal(aMeshes, aLayer.GetMeshes().Count);
        }
        finally
        {
            Server.StopSession();
        }
    }

    [Fact]
    public void HostSendsItsTimeAndTheClientTakesIt()
    {
        int aPort = FreePort(SocketType.Stream);
        using TestBoot aBoot = Boot(aPort);
        try
        {
            TTTimeManager aTime = KGFAccessor.GetObject<TTTimeManager>();
            // An interval of 1 makes the host send its time soon after the peer joins.
            aTime.itsSyncInterval = 1;
            Host(aBoot, "Stage");
            using RawPeer aPeer = Join(aBoot, "127.0.0.2", aPort, "Guest");
            Until(() => aPeer.Received(eNetworkMessages.S2C_TimeSync).Count > 0, 5);
            float aSent = TTNetworkMessageFloat.Decode(new NetworkDataConverter(aPeer.Received(eNetworkMessages.S2C_TimeSync)[0])).itsFloat;
            // A wide range, since only a plausible scene time since boot is expected.
            Assert.InRange(aSent, 0.5f, 100f);

            // The host's own client is a client too: a time from the session is taken as it is.
            aPeer.Send(eNetworkMessages.C2S_TimeSync, new TTNetworkMessageFloat { itsFloat = 77.5f });
            // The upper bound leaves one second for the clock to run on after taking 77.5.
            Until(() => aTime.GetTime() >= 77.5f && aTime.GetTime() < 78.5f, 5);
        }
        finally
        {
            Server.StopSession();
        }
    }

    /// <summary>
    /// With -h and online the app creates a Photon room named after the session, enters it as
    /// master client and leaves it when the session stops.
    /// </summary>
    [Fact]
    public void OnlineHostFromTheCommandLineCreatesThePhotonRoomAndIsInIt()
    {
        using TestBoot aBoot = Boot(FreePort(SocketType.Stream), "-h", "Stage", "online");
        try
        {
            PhotonManager aPhoton = UnityEngine.Object.FindFirstObjectByType<PhotonManager>();
            Assert.NotNull(aPhoton.GetComponent<PhotonView>());
            // 15 seconds covers the delayed host start plus the Photon connection.
            Until(() => PhotonNetwork.InRoom && Network.GetNetworkType() == TTNetwork.eNetworkType.eHost && Server.GetNumberOfConnectedClients() == 1, 15);
            Assert.True(aPhoton.itsEnablePhoton && aPhoton.GetIsServer() && aPhoton.GetIsConnected());
            Assert.Equal("Stage", PhotonNetwork.CurrentRoom.Name);
            // The room also carries the name as its displayName custom property.
            Assert.Equal("Stage", PhotonNetwork.CurrentRoom.CustomProperties["displayName"]);
            // Without "public" the room is private, so the name stays locked.
            Assert.False(PhotonNetwork.CurrentRoom.IsVisible);
            Assert.True(aPhoton.IsHostingPrivateSession());
            Assert.Contains(PhotonNetwork.LocalPlayer, PhotonNetwork.PlayerList);
            Assert.True(PhotonNetwork.IsMasterClient);

            // Stopping the session must also take the app out of the room.
            Server.StopSession();
            Until(() => !PhotonNetwork.InRoom && Network.GetNetworkType() == TTNetwork.eNetworkType.eNone);
        }
        finally
        {
            ClearHostSwitches();
        }
    }

    // An online room has no socket whose closing ends the host's own client, so the menu's row ends both.
    [Fact]
    public void TheNetworkMenusLeaveRowEndsAnOnlineHostsSession()
    {
        using TestBoot aBoot = Boot(FreePort(SocketType.Stream), "-h", "Stage", "online");
        try
        {
            // Waits until both the Photon room and the host's own client are active.
            Until(() => PhotonNetwork.InRoom && KGFAccessor.GetObject<TTNetworkClient>().InSession, 15);
            // Runs the same action as the network menu's LeaveSession entry.
            TTMenuActionBootstrap.GetEntries("network").Single(e => e.itsName == "LeaveSession").itsAction();
            Until(() => !PhotonNetwork.InRoom);
            Assert.False(KGFAccessor.GetObject<TTNetworkClient>().InSession);
            Assert.False(Server.GetIsRunning());
            // After leaving, the menu offers hosting again.
            Assert.Contains(TTMenuActionBootstrap.GetEntries("network"), e => e.itsName == "HostSession");
        }
        finally
        {
            ClearHostSwitches();
        }
    }

    // The worker's two routes, served from memory on 127.0.0.1.
    sealed class Worker : IDisposable
    {
        /// <summary>
        /// Base URL including the chosen free port; the app is pointed at it through the settings.
        /// </summary>
        public readonly string itsUrl;
        /// <summary>
        /// Uploaded bodies keyed by the path after the upload prefix; downloads are served from
        /// here, and tests can inspect it.
        /// </summary>
        public readonly ConcurrentDictionary<string, byte[]> itsObjects = new ConcurrentDictionary<string, byte[]>();
        readonly HttpListener itsListener = new HttpListener();

        public Worker()
        {
            // The port is picked before the listener starts, so another process could take it in
            // between.
            itsUrl = "http://127.0.0.1:" + FreePort(SocketType.Stream) + "/";
            itsListener.Prefixes.Add(itsUrl);
            itsListener.Start();
            // Background thread, so a blocked GetContext does not keep the process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (itsListener.IsListening)
            {
                HttpListenerContext aContext;
                // GetContext throws once Dispose closes the listener, which ends the loop.
                try { aContext = itsListener.GetContext(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { return; }
                string aPath = aContext.Request.Url.AbsolutePath;
                // A PUT under /upload/transfer/ stores the whole body under the rest of the path,
                // replacing any earlier value.
                if (aContext.Request.HttpMethod == "PUT" && aPath.StartsWith("/upload/transfer/"))
                {
                    MemoryStream aBody = new MemoryStream();
                    aContext.Request.InputStream.CopyTo(aBody);
                    itsObjects[aPath.Substring("/upload/transfer/".Length)] = aBody.ToArray();
                    aContext.Response.StatusCode = 200;
                }
                else if (aContext.Request.HttpMethod == "GET" && aPath.StartsWith("/download/transfer/") && itsObjects.TryGetValue(aPath.Substring("/download/transfer/".Length), out byte[] aData))
                {
                    aContext.Response.OutputStream.Write(aData, 0, aData.Length);
                }
                else
                {
                    aContext.Response.StatusCode = 404;
                }
                // Each response is closed so the client sees it complete.
                aContext.Response.Close();
            }
        }

        public void Dispose()
        {
            itsListener.Close();
        }
    }

    /// <summary>
    /// Upload and download of compressed big data go through the local worker, and the app decides
    /// per data type and flag whether to use it.
    /// </summary>
    [Fact]
    public void CloudTransferGoesThroughTheWorkerOn127001()
    {
        using Worker aWorker = new Worker();
        using TestBoot aBoot = TestBoot.Start(() =>
        {
            // Set before Load, so the cloud transfer component starts with the worker's URL.
            TTGlobals.SetSetting(TTSetting.CloudTransferWorkerUrl, aWorker.itsUrl);
            TTMainScene.Load();
        });
        aBoot.Step(2);
        TTCloudTransfer aCloud = KGFAccessor.GetObject<TTCloudTransfer>();
        Assert.True(aCloud.IsAvailable());

        byte[] aData = new byte[200000];
        // Seeded random bytes barely compress, so the compressed data stays large.
        new System.Random(7).NextBytes(aData);
        byte[] aCompressed = CompressionManager.Compress(aData);
        Assert.True(aCloud.ShouldUseCloudTransfer(TTNetworkMessageBigData.eBigDataType.eDeckItem, aCompressed, true));
        // With the last argument false the same data is not sent through the cloud.
        Assert.False(aCloud.ShouldUseCloudTransfer(TTNetworkMessageBigData.eBigDataType.eDeckItem, aCompressed, false));
        // Duplicate-type data is not sent through the cloud even with the flag set.
        Assert.False(aCloud.ShouldUseCloudTransfer(TTNetworkMessageBigData.eBigDataType.eDuplicate, aCompressed, true));

        string aKey = null;
        // A null key becomes "failed", so the wait below also ends on failure and the length check
        // then fails.
        aCloud.Upload(aCompressed, Guid.NewGuid(), k => aKey = k ?? "failed");
        Until(() => aKey != null);
        Assert.Equal(64, aKey.Length);
        // The worker holds exactly the compressed bytes that were uploaded.
        Assert.Equal(aCompressed, aWorker.itsObjects[aKey]);

        byte[] aDownloaded = null;
        string anExtra = null, aSender = null;
        // The event passes the type, the extra info, the bytes and the sender; the tuple keeps the
        // last three.
        aCloud.EventDataDownloaded += (theType, theExtra, theBytes, theSender) => (aDownloaded, anExtra, aSender) = (theBytes, theExtra, theSender);
        // The session's client hears it too and stores the file: "node id;file name".
        string aFileInfo = Guid.NewGuid() + ";image.png";
        aCloud.Download(aKey, TTNetworkMessageBigData.eBigDataType.eFile, aFileInfo, Guid.NewGuid(), "host");
        Until(() => aDownloaded != null);
        // The downloaded bytes equal the original data, so the download event delivers
        // decompressed data.
        Assert.Equal(aData, aDownloaded);
        // The extra info and sender passed to Download come back unchanged.
        Assert.Equal((aFileInfo, "host"), (anExtra, aSender));
    }

    static TTNetworkClient Client => KGFAccessor.GetObject<TTNetworkClient>();

    // The host's end of the session's TCP transport on the port, without a scene of its own.
    static ZALTATRAServer BareHost(int thePort)
    {
        ZALTATRAServer aServer = new GameObject("BareHost").AddComponent<ZALTATRAServer>();
        aServer.Init(thePort);
        aServer.StartServer();
        return aServer;
    }

    static void HostSends(ZALTATRAServer theHost, eNetworkMessages theType, TTNetworkMessageBase theMessage)
    {
        // Sends the raw type and message bytes to every connected client, the way the real host's
        // server messages arrive.
        theHost.SendDataToAllClients((short)theType, theMessage.GetBytes(new NetworkDataConverter()));
    }

    // A peer's drawing from before it joins goes to the host, without its viewports.
    [Fact]
    public void AJoiningPeerSendsItsOwnLayersToTheHost()
    {
        int aPort = FreePort(SocketType.Stream);
        using TestBoot aBoot = Boot(aPort);
        aBoot.Step(3);
        // Closes the welcome menu so the drawing input reaches the canvas.
        aBoot.Send("tap Canvas/Menus/MenuWelcome/ButtonClose");
        aBoot.DrawLine(300);
        // A new layer between the two lines gives two layers, checked below.
        aBoot.Send("key NewLayer");
        aBoot.Step(2);
        aBoot.DrawLine(600);
        Assert.Equal(2, KGFAccessor.GetObject<TTSceneGraph>().GetSceneGraphLayers().Count);
        ZALTATRAServer aHost = BareHost(aPort);
        List<TTDrawCommandBase> aScene = null;
        // Unpacks the bundle the joining client sends to all and keeps its draw commands for the
        // checks below.
        aHost.RegisterHandler((short)eNetworkMessages.C2S_SendBigDataToAll, (theIP, theBytes) =>
        {
            TTNetworkMessageBigData aData = TTNetworkMessageBigData.Decode(new NetworkDataConverter(theBytes));
            Assert.True(TTSceneSyncBundle.TryUnpack(CompressionManager.Decompress(aData.itsPayload), out var aBundle));
            aScene = SceneDocSerializer.Deserialize(aBundle.SceneCbor, aBundle.Blobs).Commands;
        });
        try
        {
            // The app joins as a client over loopback to the bare host on the boot's port.
            Client.JoinSession(IPAddress.Loopback, "Stage");
            Until(() => aScene != null);
            Assert.Equal(2, aScene.OfType<TTDrawCommandNodeCreateLayer>().Count());
            // Layers are sent, but viewports are not part of the upload.
            Assert.Empty(aScene.OfType<TTDrawCommandNodeCreateViewport>());
        }
        finally
        {
            // Leaves without the usual cleanup flag, then closes the bare host so the port is
            // released.
            Client.ExitSession(false);
            aHost.CloseServer();
        }
    }

    // A peer keeps the host's nodes when it leaves; the scene of the next join brings them again.
    [Fact]
    public void APeerThatLeavesAndJoinsAgainGetsTheHostsSceneOnce()
    {
        byte[] aHostScene;
        // A separate boot draws one line and captures its draw commands as the host's scene bytes,
        // then shuts down.
        using (TestBoot aHostBoot = TestBoot.StartReturning())
        {
            aHostBoot.DrawLine();
            aHostScene = KGFAccessor.GetObject<TTDataStore>().GetAllDrawCommandsAsBytes();
        }
        int aPort = FreePort(SocketType.Stream);
        using TestBoot aBoot = Boot(aPort);
        ZALTATRAServer aHost = BareHost(aPort);
        // As the host does, each peer that announces itself gets the scene.
        aHost.RegisterHandler((short)eNetworkMessages.C2S_ClientConnect, (theIP, theBytes) => HostSends(aHost, eNetworkMessages.S2C_SendBigData,
            new TTNetworkMessageBigData { itsIPSender = "host", itsIPReceiver = theIP, itsBigDataType = TTNetworkMessageBigData.eBigDataType.eAllSceneData,
                itsAdditionalData = "", itsPayload = CompressionManager.Compress(aHostScene), itsPayloadSize = aHostScene.Length }));
        try
        {
            // Output is captured for the whole loop so duplicate-node messages from either join
            // are caught.
            string anOutput = TestBoot.Output(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    Client.JoinSession(IPAddress.Loopback, "Stage");
                    // Waits until joined and the scene sync has been applied.
                    Until(() => Client.InSession && !KGFAccessor.GetObject<TTDataStore>().GetIsAwaitingSceneSync());
                    Assert.Single(KGFAccessor.GetObject<TTSceneGraph>().GetSceneGraphLayers());
                    Assert.Single(KGFAccessor.GetObject<TTSceneGraph>().GetSceneGraphLines());
                    // Leaves through the menu's entry, so the next iteration joins again.
                    TTMenuActionBootstrap.GetEntries("network").Single(e => e.itsName == "LeaveSession").itsAction();
                }
            });
            // An "already exists" message would show nodes being created twice on the second join.
            Assert.DoesNotContain("already exists", anOutput);
        }
        finally
        {
            aHost.CloseServer();
        }
    }

    /// <summary>
    /// Runs the draws command and returns the aim render pass text found after "CameraGraphics" on
    /// one output line; no match gives an empty string.
    /// </summary>
    static string AimPass(TestBoot theBoot)
    {
        string anOutput = TestBoot.Output(() => theBoot.Send("draws"));
        // The greedy .* picks the last aim pass on that line.
        return System.Text.RegularExpressions.Regex.Match(anOutput, @"CameraGraphics .*(Draw Aim RenderPass\(\d+\))").Groups[1].Value;
    }

    // The host's aim reaches the peer as create, a position in a command block, and destroy.
    [Fact]
    public void ThePeerDrawsTheHostsAimWhileTheHostAims()
    {
        int aPort = FreePort(SocketType.Stream);
        using TestBoot aBoot = Boot(aPort);
        ZALTATRAServer aHost = BareHost(aPort);
        try
        {
            Client.JoinSession(IPAddress.Loopback, "Stage");
            // One connection at the bare host means the app's client is connected.
            Until(() => Client.InSession && aHost.clientConnections.Count == 1);
            HostSends(aHost, eNetworkMessages.S2C_AimTrailCreate, new TTNetworkMessageAimTrailCreate { itsFingerID = 1, itsNetworkID = "host" });
            var aPosition = new TTNetworkMessageAimTrailSetPosition { itsFingerID = 1, itsNetworkID = "host", itsBrushSizeTimesPressure = 2 };
            aPosition.SetPosition(new Vector3(3, 4, 0));
            var aBlock = new TTNetworkMessageByteArrays();
            // The position goes inside a command block, tagged with the client-to-server type, and
            // the block itself travels as a server message.
            aBlock.AddCommand((int)eNetworkMessages.C2S_AimTrailSetPosition, aPosition.GetBytes(new NetworkDataConverter()));
            HostSends(aHost, eNetworkMessages.S2C_LineCommandBlock, aBlock);
            TTAim anAim = KGFAccessor.GetObject<TTAim>();
            // The aim is stored per network ID and finger ID, so "host" finger 1 must reach the
            // sent position.
            Until(() => anAim.GetAims().TryGetValue("host", out var anAims) && anAims[1].Transform.position == new Vector3(3, 4, 0));
            // One step renders a frame, so the draws output reflects the aim.
            aBoot.Step();
            Assert.Equal("Draw Aim RenderPass(2)", AimPass(aBoot));

            HostSends(aHost, eNetworkMessages.S2C_AimTrailDestroy, new TTNetworkMessageAimTrailDestroy { itsFingerID = 1, itsNetworkID = "host" });
            // Destroying the only trail leaves no aims at all.
            Until(() => anAim.GetAims().Count == 0);
            aBoot.Step();
            Assert.Equal("Draw Aim RenderPass(0)", AimPass(aBoot));
        }
        finally
        {
            Client.ExitSession(false);
            // Closes the bare host after the client has left.
            aHost.CloseServer();
        }
    }
}
