/*
 * Checks two things. The message classes must encode through NetworkDataConverter and decode back
 * to the same values and bytes. The discovery and ZALTATRA components must then carry real traffic
 * over loopback sockets. NetworkMessageTests uses no sockets at all: every message is built,
 * encoded, decoded and then encoded again. NetworkTransportTests starts real servers, clients and
 * raw sockets on free ports, registers handlers and event callbacks before traffic flows, and
 * polls with Until until the asynchronous side reports. It also writes hand-made 20-byte frame
 * headers to drive the error and timeout paths.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using KGF.Network;
using UnityEngine;
using Xunit;
using static TestHelpers;

// Session messages through the converter, LAN discovery and the ZALTATRA transport, all on 127.0.0.1.
public class NetworkMessageTests
{
    /// <summary>
    /// Encodes the message, decodes it with the given Decode delegate, then encodes the decoded
    /// copy again and requires identical bytes. A field that is written but not read back, or read
    /// in a different order, therefore fails here even when the test checks no value for it. Each
    /// encode and decode gets a new converter, so no read or write position carries over between
    /// the steps.
    /// </summary>
    static T RoundTrip<T>(T theMessage, Func<NetworkDataConverter, T> theDecode) where T : TTNetworkMessageBase
    {
        byte[] aBytes = theMessage.GetBytes(new NetworkDataConverter());
        T aBack = theDecode(new NetworkDataConverter(aBytes));
        Assert.Equal(aBytes, aBack.GetBytes(new NetworkDataConverter()));
        return aBack;
    }

    [Fact]
    public void EachKindRoundTrips()
    {
        // One node ID is shared by every node-based message below, so each decode must restore the
        // same 16 bytes of the Guid.
        Guid anID = Guid.NewGuid();
        Assert.Equal("Ann,127.0.0.1", RoundTrip(new TTNetworkMessageString { itsString = "Ann,127.0.0.1" }, TTNetworkMessageString.Decode).itsString);
        Assert.Equal(12.5f, RoundTrip(new TTNetworkMessageFloat { itsFloat = 12.5f }, TTNetworkMessageFloat.Decode).itsFloat);
        RoundTrip(new TTNetworkMessageReceived(), TTNetworkMessageReceived.Decode);

        var aTransform = RoundTrip(new TTNetworkMessageNodeSyncTransform
        {
            itsNodeID = anID, itsPositionX = 1, itsPositionY = -2, itsPositionZ = 3, itsRotationX = 0.1f, itsRotationY = 0.2f,
            itsRotationZ = 0.3f, itsRotationW = 0.9f, itsScale = 2, itsAllowSmoothing = true, itsHasSendTime = true,
            itsSendTimeMs = TTNetworkMessageNodeSyncTransform.ToSendTimeMs(12.3456), itsRest = true
        }, TTNetworkMessageNodeSyncTransform.Decode);
        Assert.Equal(anID, aTransform.itsNodeID);
        Assert.Equal(-2f, aTransform.itsPositionY);
        Assert.Equal(0.9f, aTransform.itsRotationW);
        // ToSendTimeMs turns 12.3456 seconds into the integer 12346, so 12345.6 ms comes out
        // rounded up to a whole millisecond after the round trip.
        Assert.Equal(12346, aTransform.itsSendTimeMs);
        Assert.True(aTransform.itsAllowSmoothing && aTransform.itsHasSendTime && aTransform.itsRest);

        Assert.Equal(0.25f, RoundTrip(new TTNetworkMessageNodeSyncAlpha { itsNodeID = anID, itsAlpha = 0.25f }, TTNetworkMessageNodeSyncAlpha.Decode).itsAlpha);
        Assert.Equal(7f, RoundTrip(new TTNetworkMessageNodeSyncDepth { itsNodeID = anID, itsDepth = 7 }, TTNetworkMessageNodeSyncDepth.Decode).itsDepth);
        var aSpeed = RoundTrip(new TTNetworkMessageNodeSyncAnimationSpeed { itsNodeID = anID, itsAnimationSpeed = 1.5f }, TTNetworkMessageNodeSyncAnimationSpeed.Decode);
        Assert.Equal((anID, 1.5f), (aSpeed.itsNodeID, aSpeed.itsAnimationSpeed));
        var aStrength = RoundTrip(new TTNetworkMessageLinearAnimationStrength { itsAnimationNodeID = anID, itsStrength = 0.4f }, TTNetworkMessageLinearAnimationStrength.Decode);
        Assert.Equal((anID, 0.4f), (aStrength.itsAnimationNodeID, aStrength.itsStrength));
        var aBake = RoundTrip(new TTNetworkMessageNodeBake { itsNodeID = anID, itsBake = true }, TTNetworkMessageNodeBake.Decode);
        Assert.True(aBake.itsBake && aBake.itsNodeID == anID);
        // Unlike the other node messages, this one carries the node ID as a string, so the check
        // compares it with the Guid's text form.
        var aPoints = RoundTrip(new TTNetworkMessageLayerSetPointCount { itsNodeID = anID.ToString(), itsPointCount = 42 }, TTNetworkMessageLayerSetPointCount.Decode);
        Assert.Equal((anID.ToString(), 42), (aPoints.itsNodeID, aPoints.itsPointCount));
        var aCanvas = RoundTrip(new TTNetworkMessageCanvasChanged { itsCanvasWidth = 1920, itsCanvasAspect = 16f / 9f }, TTNetworkMessageCanvasChanged.Decode);
        Assert.Equal((1920, 16f / 9f), (aCanvas.itsCanvasWidth, aCanvas.itsCanvasAspect));

        // The freeze message carries a list of node IDs as well as the sender's network ID, so the
        // list length and each Guid must survive the encoding.
        var aFreeze = RoundTrip(new TTNetworkMessageNodeFreeze { itsNetworkID = "peer", itsNodeIDs = new List<Guid> { anID }, itsFreeze = true }, TTNetworkMessageNodeFreeze.Decode);
        Assert.True(aFreeze.itsFreeze && aFreeze.itsNodeIDs[0] == anID && aFreeze.itsNetworkID == "peer");

        // The dictionary messages start with an empty dictionary that the collection initialisers
        // fill. The float value 3 becomes 3f, and lookup by key after decoding shows the keys were
        // written along with the values.
        var aTimes = RoundTrip(new TTNetworkMessageAnimationsSyncTime { itsAnimationTimes = { ["a"] = 1.25f, ["b"] = 3 } }, TTNetworkMessageAnimationsSyncTime.Decode);
        Assert.Equal(3f, aTimes.itsAnimationTimes["b"]);
        var aPlay = RoundTrip(new TTNetworkMessageAnimationsPlayPause { itsPlayPauseValues = { ["a"] = true, ["b"] = false } }, TTNetworkMessageAnimationsPlayPause.Decode);
        Assert.True(aPlay.itsPlayPauseValues["a"] && !aPlay.itsPlayPauseValues["b"]);
        var aManual = RoundTrip(new TTNetworkMessageAnimationsManualControl { itsManualControls = { ["m"] = true } }, TTNetworkMessageAnimationsManualControl.Decode);
        Assert.True(aManual.itsManualControls["m"]);
        // Here the dictionary is keyed by Guid rather than by string.
        var anOffsets = RoundTrip(new TTNetworkMessageAnimationsOffset { itsOffsets = { [anID] = 0.75f } }, TTNetworkMessageAnimationsOffset.Decode);
        Assert.Equal(0.75f, anOffsets.itsOffsets[anID]);

        // The colour message is filled through SetColor and read back through GetColor, so the
        // check covers the conversion in both directions and not just the stored fields.
        var aColor = new TTNetworkMessageColor();
        aColor.SetColor(new Color(0.1f, 0.2f, 0.3f, 0.4f));
        Assert.Equal(0.3f, RoundTrip(aColor, TTNetworkMessageColor.Decode).GetColor().b);

        var aCreate = RoundTrip(new TTNetworkMessageAimTrailCreate { itsFingerID = 3, itsNetworkID = "peer" }, TTNetworkMessageAimTrailCreate.Decode);
        Assert.Equal((3, "peer"), (aCreate.itsFingerID, aCreate.itsNetworkID));
        var aDestroy = RoundTrip(new TTNetworkMessageAimTrailDestroy { itsFingerID = 4, itsNetworkID = "peer" }, TTNetworkMessageAimTrailDestroy.Decode);
        Assert.Equal(4, aDestroy.itsFingerID);
        // The position and colour go in through setters, so only the brush value is compared.
        // RoundTrip's byte comparison still covers the position and colour.
        var aPosition = new TTNetworkMessageAimTrailSetPosition { itsFingerID = 5, itsNetworkID = "peer", itsBrushSizeTimesPressure = 10 };
        aPosition.SetPosition(new Vector3(1, 2, 3));
        aPosition.SetColor(new Color(1, 0, 0, 1));
        Assert.Equal(10f, RoundTrip(aPosition, TTNetworkMessageAimTrailSetPosition.Decode).itsBrushSizeTimesPressure);

        // Two commands with their type codes, the second with an empty byte array, to show that a
        // zero-length command survives the round trip.
        var aBlock = new TTNetworkMessageByteArrays();
        aBlock.AddCommand(52, new byte[] { 1, 2, 3 });
        aBlock.AddCommand(61, new byte[0]);
        // Encoding and decoding both receive the extra true argument, so the two sides must be
        // called with the same value. This block cannot use RoundTrip because its calls take that
        // extra argument.
        var aBlockBack = TTNetworkMessageByteArrays.Decode(new NetworkDataConverter(aBlock.GetBytes(new NetworkDataConverter(), true)), true);
        Assert.Equal(new List<int> { 52, 61 }, aBlockBack.itsTypes);
        Assert.Equal(new byte[] { 1, 2, 3 }, aBlockBack.itsCommands[0]);
    }

    [Fact]
    public void LockMessagesStartWithTheSenderID()
    {
        // Two node IDs are used so the list, not just a single entry, has to decode in order.
        var aLock = new TTNetworkMessageNodeLock { itsNetworkID = "sender-1", itsNodeIDs = new List<Guid> { Guid.NewGuid(), Guid.NewGuid() } };
        byte[] aBytes = aLock.GetBytes(new NetworkDataConverter());
        // A fresh converter reading one string from the start of the encoded bytes gets the sender
        // ID. The sender must therefore be the first field written, ahead of the node list.
        Assert.Equal("sender-1", new NetworkDataConverter(aBytes).ReadString());
        Assert.Equal(aLock.itsNodeIDs, TTNetworkMessageNodeLock.Decode(new NetworkDataConverter(aBytes)).itsNodeIDs);

        var anActive = new TTNetworkMessageNodeLockActive { itsNetworkID = "sender-2" };
        // The decoded lock-active message is encoded again and its first string read back. This
        // shows the sender ID also leads after a round trip.
        Assert.Equal("sender-2", new NetworkDataConverter(RoundTrip(anActive, TTNetworkMessageNodeLockActive.Decode).GetBytes(new NetworkDataConverter())).ReadString());
    }

    [Fact]
    public void BigDataRoundTripsAndSerializes()
    {
        // Both IP strings, the all-targets flag, a three-byte payload with a matching size, the
        // type and the additional data are set. Every field has to survive the round trip.
        var aBigData = new TTNetworkMessageBigData
        {
            itsIPSender = "127.0.0.1", itsIPReceiver = "10.0.0.2", itsSendToAllTargets = true, itsPayload = new byte[] { 9, 8, 7 },
            itsPayloadSize = 3, itsBigDataType = TTNetworkMessageBigData.eBigDataType.eDeckItem, itsAdditionalData = "id;name;0;v3"
        };
        var aBack = RoundTrip(aBigData, TTNetworkMessageBigData.Decode);
        Assert.Equal(TTNetworkMessageBigData.eBigDataType.eDeckItem, aBack.itsBigDataType);
        Assert.Equal(new byte[] { 9, 8, 7 }, aBack.itsPayload);
        Assert.Equal(("10.0.0.2", "id;name;0;v3", 3), (aBack.itsIPReceiver, aBack.itsAdditionalData, aBack.itsPayloadSize));

        // A cloud notification has no payload and may have no additional data yet.
        var aNote = RoundTrip(new TTNetworkMessageBigData { itsBigDataType = TTNetworkMessageBigData.eBigDataType.eCloudTransferNotification }, TTNetworkMessageBigData.Decode);
        // The payload comes back as an empty array, not null, even though none was ever set.
        Assert.Empty(aNote.itsPayload);

        // Through the ISerializable interface, GetObjectData stores the message under the key
        // "bytes". The value is exactly what GetBytes produces, so both forms of storage share one
        // encoding. A default StreamingContext is enough for this.
        ISerializable aStored = aBigData;
        var anInfo = new SerializationInfo(typeof(TTNetworkMessageBigData), new FormatterConverter());
        aStored.GetObjectData(anInfo, default);
        Assert.Equal(aBigData.GetBytes(new NetworkDataConverter()), (byte[])anInfo.GetValue("bytes", typeof(byte[])));
    }
}

/// <summary>
/// Membership in the xUnit collection "Engine" keeps these tests from running in parallel with the
/// other Engine tests, because they all create GameObjects and sockets.
/// </summary>
[Collection("Engine")]
public class NetworkTransportTests
{
    /// <summary>
    /// Connects a plain TcpClient to the server port and retries until the connection succeeds.
    /// After a SocketException the failed client is disposed and a new one is created on the next
    /// attempt, because a TcpClient whose connect has failed is not reused.
    /// </summary>
    static TcpClient ConnectRaw(int thePort)
    {
        TcpClient aRaw = null;
        // The server's listener thread may not be bound yet.
        Until(() =>
        {
            try { aRaw = new TcpClient(); aRaw.Connect(IPAddress.Loopback, thePort); return true; }
            catch (SocketException) { aRaw.Dispose(); return false; }
        });
        return aRaw;
    }

    /// <summary>
    /// Builds a 20-byte frame header: the 16 bytes of the Guid followed by the 4-byte size in the
    /// machine's byte order. The tests write it straight to a socket to announce a payload size
    /// without going through the client's send code. For example, a size of 1000 is later reported
    /// by the client as the announced size.
    /// </summary>
    static byte[] Header(Guid theID, uint theSize)
    {
        byte[] aHeader = new byte[20];
        theID.ToByteArray().CopyTo(aHeader, 0);
        BitConverter.GetBytes(theSize).CopyTo(aHeader, 16);
        return aHeader;
    }

    [Fact]
    public void DiscoveryBeaconIsSeenOnLoopback()
    {
        // Clearing the variable means the host has to pick its default broadcast address, which
        // the assertion below expects to be loopback.
        Environment.SetEnvironmentVariable("VELRENO_DISCOVERY_ADDRESS", null);
        int aPort = FreePort(SocketType.Dgram);
        GameObject anObject = new GameObject("discovery");
        TTNetworkDiscovery aHost = anObject.AddComponent<TTNetworkDiscovery>();
        TTNetworkDiscovery aListener = new GameObject("listener").AddComponent<TTNetworkDiscovery>();
        aHost.itsBroadcastPort = aListener.itsBroadcastPort = aPort;
        Assert.Equal("127.0.0.1", aHost.itsBroadcastAddress);
        int aChanges = 0;
        string aGone = null;
        // These counters record what the listener reports: how often its list of broadcasts
        // changed, and which key went silent.
        aListener.EventBroadcastsChanged += () => aChanges++;
        aListener.EventServerIsNotBroadcastingAnymore += theKey => aGone = theKey;
        try
        {
            // The listener starts first so that it is already receiving when the host sends its
            // first beacon.
            aListener.StartClient();
            // The trailing NUL is part of the data sent. The listener's stored message at 169
            // lacks it, so the receiving side strips it.
            aHost.BroadcastData = "1.4.0;312;Ann\0";
            aHost.StartServer();
            Assert.True(aHost.IsRunning && aListener.IsRunning);
            Until(() => { aListener.CheckForTimeouts(); return aListener.GetBroadcastMessages().Count > 0; });
            Assert.Equal("1.4.0;312;Ann", aListener.GetBroadcastMessages()["127.0.0.1"]);
            // Exactly one change event has been raised by the time the first beacon is stored.
            Assert.Equal(1, aChanges);

            aHost.Stop();
            Assert.False(aHost.IsRunning);
            // After the host stops sending, only the listener's timeout check notices the silence.
            // It then raises the event with the sender's key and removes that entry, which leaves
            // the list empty.
            Until(() => { aListener.CheckForTimeouts(); return aGone != null; });
            Assert.Equal("127.0.0.1", aGone);
            Assert.Empty(aListener.GetBroadcastMessages());
        }
        finally
        {
            // Both GameObjects are destroyed even when an assertion fails, so that the components
            // do not keep the UDP port across tests.
            UnityEngine.Object.DestroyImmediate(anObject);
            UnityEngine.Object.DestroyImmediate(aListener.gameObject);
        }
    }

    [Fact]
    public void HostClientOverLoopbackAndLostConnection()
    {
        int aPort = FreePort(SocketType.Stream);
        ZALTATRAServer aServer = new GameObject("server").AddComponent<ZALTATRAServer>();
        ZALTATRAClient aClient = new GameObject("client").AddComponent<ZALTATRAClient>();
        // A fixed, small send buffer is set before the client connects.
        aClient.SendBufferSize = 8192;
        string aReceivedName = null, aSender = null, aRoster = null, aDisconnected = null;
        bool aConnected = false, aSessionClosed = false;
        aServer.Init(aPort);
        // The server handler gets the sender's IP and the raw message bytes. It decodes the name
        // and sends it back to every connected client as a roster message, so one client send
        // yields both a server-side and a client-side result.
        aServer.RegisterHandler((short)eNetworkMessages.C2S_ClientConnect, (theIP, theBytes) =>
        {
            aSender = theIP;
            aReceivedName = TTNetworkMessageString.Decode(new NetworkDataConverter(theBytes)).itsString;
            aServer.SendDataToAllClients((short)eNetworkMessages.S2AC_ClientConnected, new TTNetworkMessageString { itsString = aReceivedName }.GetBytes(new NetworkDataConverter()));
        });
        // Registered before StartServer so that no disconnect can be missed.
        aServer.EventClientDisconnected += theIP => aDisconnected = theIP;
        aServer.StartServer();
        try
        {
            aClient.Init(aPort);
            aClient.EventConnectedToServer += (theOwnIP, theServerIP, theIsHost) => aConnected = true;
            aClient.EventSessionClosed += () => aSessionClosed = true;
            // Connects to loopback; the true argument is passed through to the connection.
            aClient.ConnectToServer(IPAddress.Loopback, true);
            Until(() => aConnected);
            // Registered only after the connection is confirmed but before the send at 211, so the
            // reply from the server's handler has a handler to reach.
            aClient.RegisterHandler((short)eNetworkMessages.S2AC_ClientConnected, theBytes => aRoster = TTNetworkMessageString.Decode(new NetworkDataConverter(theBytes)).itsString);
            // Guid.Empty is passed as the ID argument of SendData.
            aClient.SendData((short)eNetworkMessages.C2S_ClientConnect, new TTNetworkMessageString { itsString = "Ann,127.0.0.1" }.GetBytes(new NetworkDataConverter()), Guid.Empty);
            Until(() => aRoster != null);
            // The name went from client to server and back, and the server saw the client as
            // 127.0.0.1.
            Assert.Equal(("Ann,127.0.0.1", "127.0.0.1", "Ann,127.0.0.1"), (aReceivedName, aSender, aRoster));

            // The host goes away: the client sees its session closed, the server its client gone.
            aServer.CloseServer();
            Until(() => aSessionClosed && aDisconnected != null);
            Assert.False(aClient.IsConnectedToServer());
        }
        finally
        {
            // The server is closed again in finally, so it is shut down even if an assertion above
            // failed.
            aServer.CloseServer();
            UnityEngine.Object.DestroyImmediate(aServer.gameObject);
            UnityEngine.Object.DestroyImmediate(aClient.gameObject);
        }
    }

    [Fact]
    public void BadFrameClosesTheConnection()
    {
        int aPort = FreePort(SocketType.Stream);
        ZALTATRAServer aServer = new GameObject("server").AddComponent<ZALTATRAServer>();
        Exception aFailure = null;
        string aConnected = null, aDisconnected = null;
        aServer.Init(aPort);
        // Registered before StartServer so that the connect, the exception and the disconnect of
        // the raw client are all recorded.
        aServer.EventClientConnected += (theIP, theServerIP) => aConnected = theIP;
        aServer.EventClientDisconnected += theIP => aDisconnected = theIP;
        aServer.EventException += theException => aFailure = theException;
        aServer.StartServer();
        try
        {
            using (TcpClient aRaw = ConnectRaw(aPort))
            {
                // The connection is reported before the bad frame closes it.
                Until(() => aConnected != null);
                // A header announcing more than the 256 MB limit.
                aRaw.GetStream().Write(Header(Guid.NewGuid(), 300u * 1024 * 1024));
                // The bad size causes both an exception report and a disconnect, and the test
                // waits for both before checking them.
                Until(() => aFailure != null && aDisconnected != null);
            }
            Assert.Equal("127.0.0.1", aConnected);
            // The exception message names the frame as corrupted.
            Assert.Contains("corrupted", aFailure.Message);
            // The connection is removed from the server's list once the bad frame is detected.
            Assert.Empty(aServer.clientConnections);
        }
        finally
        {
            aServer.CloseServer();
            UnityEngine.Object.DestroyImmediate(aServer.gameObject);
        }
    }

    [Fact]
    public void TimedOutChunkEndsTheSession()
    {
        int aPort = FreePort(SocketType.Stream);
        // A raw TcpListener stands in for the server, so the test controls exactly which bytes
        // reach the client.
        TcpListener aRawServer = new TcpListener(IPAddress.Loopback, aPort);
        aRawServer.Start();
        ZALTATRAClient aClient = new GameObject("client").AddComponent<ZALTATRAClient>();
        aClient.Init(aPort);
        int anAnnounced = 0;
        bool aClosed = false, aHandled = false;
        // Records the size that the client reads from a frame header before the payload arrives.
        aClient.EventStartReceivingData += (theSize, theID) => anAnnounced = theSize;
        aClient.EventSessionClosed += () => aClosed = true;
        aClient.RegisterHandler(0x0101, theBytes => aHandled = true);
        Socket aSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        aSocket.Connect(IPAddress.Loopback, aPort);
        // A ServerConnection is built directly on an already connected socket, which bypasses
        // ConnectToServer.
        ZALTATRAClient.ServerConnection aConnection = new ZALTATRAClient.ServerConnection(aClient, aSocket, false);
        // The 30 s read deadline of a remote peer, shortened for the test.
        aSocket.ReceiveTimeout = 300;
        try
        {
            using (Socket aPeer = aRawServer.AcceptSocket())
            {
                aConnection.StartCommunication();
                // The header announces 1000 bytes, but only 10 follow. The client keeps waiting
                // for the rest until the socket's receive timeout expires and the session closes.
                aPeer.Send(Header(Guid.NewGuid(), 1000));
                aPeer.Send(new byte[] { 1, 1, 2, 3, 4, 5, 6, 7, 8, 9 });
                Until(() => aClosed);
            }
            // The announced size was reported from the header even though the payload never
            // completed.
            Assert.Equal(1000, anAnnounced);
            // The registered handler never ran with the partial payload.
            Assert.False(aHandled);
        }
        finally
        {
            // Closes the client's connection and stops the raw listener even if an assertion
            // failed, so the port is released.
            aConnection.CloseConnection();
            aRawServer.Stop();
            UnityEngine.Object.DestroyImmediate(aClient.gameObject);
        }
    }
}
