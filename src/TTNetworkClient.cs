/*
 * Connects the app to a shared drawing session through one of two transports, a Photon room or the
 * ZALTATRAClient TCP client, chosen at runtime by itsPhotonManager.itsEnablePhoton. It turns local
 * scene-graph changes into wire messages and incoming messages back into public events. Outgoing
 * edits are sent at once through SendMessage, packed into size-capped command blocks by
 * BlockCommands, or held in per-object queues that UpdateMethod flushes through two TTSendGate
 * rates. Large payloads go through SendBigData, compressed and sometimes staged in cloud storage.
 * Incoming handlers are registered on each successful connect and raise the matching Event*
 * delegates, except node locks, which are buffered per sender and raised once per frame.
 * Initialize must run first, and ExitSession discards all queued, buffered and in-flight state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using UnityEngine;
using KGF.Network;
using System.Text;
using System.Runtime.Serialization;


/// <summary>
/// Every public Send* and Enqueue* method returns without effect while GetIsConnected is false, so
/// callers do not need to check the connection first. Nothing is queued while disconnected either.
/// UpdateMethod is the per-frame entry point that drains received locks, flushes the queues and
/// checks discovery timeouts.
/// </summary>
public class TTNetworkClient : KGFObject, IInitializable, ITickable
{
    #region Members

    /// <summary>
    /// Local address string, set only on the TCP connect path in HandleEventClientConnect. GetIP
    /// returns it when Photon is disabled; in Photon mode GetIP uses the Photon GUID instead and
    /// this field is not read.
    /// </summary>
    private string itsIP;
    /// <summary>
    /// Name shown in the connect, connected-to and left-session GUI messages. JoinSession sets it
    /// to the display name when one is given, otherwise to the server or room name passed in.
    /// </summary>
    private string itsServerName;

    private TTNetwork itsNetwork;
    /// <summary>
    /// Local server object. When it reports GetIsRunning in Photon mode, name changes and deck-item
    /// rejections are handed to it directly instead of going over the wire.
    /// GetSendPrerequisitesForHost reads its connected-client count.
    /// </summary>
    private TTNetworkServer itsServer;
    private TTNetworkDiscovery itsNetworkDiscovery;

    private TTGuiDeckItems itsGuiDeckItems;
    private TTFileIO itsFileIO;
    

    /// <summary>
    /// Transport used whenever Photon is disabled. Initialize subscribes its connect, fail,
    /// exception and close events, and RegisterDataHandlers binds its incoming message types.
    /// </summary>
    private ZALTATRAClient itsTCPClient;
    /// <summary>
    /// Public field that is assigned outside this class; Initialize does not resolve it. Its
    /// itsEnablePhoton flag selects the transport throughout, and its itsMaximalPhotonPackageSize
    /// caps command blocks on both transports.
    /// </summary>
    public PhotonManager itsPhotonManager;
    
    private TTData itsData;
    private TTDataStore itsDataStore;
    
    private TTInputPressure itsInputPressure;
    private ISpriteManager itsSpriteManager;
    private ICameraManager itsCameraManager;
    private IViewportManager itsSceneGraphViewportManager;
    
    private TTCloudTransfer itsCloudTransfer;
    /// <summary>
    /// One progress message shared by consecutive cloud uploads. SendBigData replaces it only when
    /// it is null or the message system no longer contains it, and AbortTransfers nulls it so the
    /// next upload gets a fresh one.
    /// </summary>
    private TTGuiMessage itsBatchCloudSendMessage;

    /// <summary>
    /// Coalescing queues filled by the Enqueue* methods. Each holds an object at most once because
    /// of the Contains check. Values are read from the object when the queue is flushed, so several
    /// changes between flushes produce one message carrying the latest value.
    /// </summary>
    private List<TTSceneGraphNode> itsNodeSyncTransformMessages;
    private List<TTSceneGraphAnimation> itsNodeSyncAnimationSpeedMessages;
    private List<TTSceneGraphAnimation> itsNodeSyncAnimationOffsetMessages;
    private List<TTSceneGraphNode> itsNodeSyncAlphaMessages;
    private List<TTSceneGraphNode> itsNodeSyncDepthMessages;
    private List<TTSceneGraphAnimations> itsLinearAnimationStrengthMessages;
    private List<TTSceneGraphLayer> itsLayerSetPointCountMessages;

    private string itsDeckItemID;
    private Guid itsRootCommandID;
    private int itsByteCount;
    private int itsByteCountScreenshot;
    private int itsChunkCount;
    private int itsChunkSize;
    private byte[] itsDataTotal;
    private byte[] itsDataScreenshot;
    private byte[] itsDataDeckItem;
    private bool itsJoiningAsHost;

    /// <summary>
    /// Reason code that HandleDeckItemReceive sends back when saving a received deck item fails. It
    /// travels as the third ';'-separated field of the rejection string.
    /// </summary>
    public const int REJECTION_REASON_BASIC_LIMIT = 1;

    /// <summary>
    /// Fine gate with a 1/30 s interval (about 33.3 ms). UpdateMethod flushes transform, alpha,
    /// offset and depth queues and the pending command block only when this gate opens.
    /// </summary>
    private TTSendGate itsSendRateGate = new TTSendGate(1.0 / 30.0);
    /// <summary>
    /// Coarse gate with a 0.1 s interval, used for animation speed, linear strength, layer point
    /// counts and the pending outgoing lock list.
    /// </summary>
    private TTSendGate itsCoarseGate = new TTSendGate(0.1);
    /// <summary>
    /// After each transform drain, EndSlot receives the nodes sent in that slot and fills
    /// itsTransformNodesAtRest with the nodes it reports as at rest. Those nodes then get one more
    /// transform message with the rest flag set.
    /// </summary>
    private readonly TTRestTracker<TTSceneGraphNode> itsTransformRestTracker = new TTRestTracker<TTSceneGraphNode>();
    /// <summary>
    /// Output list reused by every transform drain, so no new list is allocated per slot; it is
    /// cleared right after its nodes are sent.
    /// </summary>
    private readonly List<TTSceneGraphNode> itsTransformNodesAtRest = new List<TTSceneGraphNode>();
    // Most-recent received lock message per sender; only the newest raw payload
    // for each sender is applied.
    private readonly Dictionary<string, byte[]> itsLatestNodeLockRaw = new Dictionary<string, byte[]>();
    /// <summary>
    /// Latest received lock-active payload per sender. It works like itsLatestNodeLockRaw and is
    /// drained by DrainReceivedLocks after the lock dictionary.
    /// </summary>
    private readonly Dictionary<string, byte[]> itsLatestNodeLockActiveRaw = new Dictionary<string, byte[]>();
    /// <summary>
    /// Single converter reused by SendDrawCommand and reset to the start before each command. The
    /// include-file command and the other Send* methods build a fresh converter instead.
    /// </summary>
    private readonly KGF.Network.NetworkDataConverter itsSendConverter = new KGF.Network.NetworkDataConverter();
    #endregion

    #region Events
    /// <summary>
    /// Raised by JoinSession before the transport is asked to connect, so listeners can prepare
    /// before any connect event arrives.
    /// </summary>
    public Action EventBeforeJoinSession;
    public Action EventJoinSessionFailed;
    public Action EventJoinedSession;
    /// <summary>
    /// Arguments are whether Photon is enabled and the network type just set (host or client).
    /// </summary>
    public Action<bool, TTNetwork.eNetworkType> EventJoinedSessionWithInfo;
    public Action EventLeftSession;
    /// <summary>
    /// Argument is whether Photon was enabled when the session was left.
    /// </summary>
    public Action<bool> EventLeftSessionWithInfo;
    /// <summary>
    /// Raised only from HandleEventClientStop, after the network type is reset and received lock
    /// buffers are cleared.
    /// </summary>
    public Action EventReceivedClientDisconnect;
    public Action EventFoundSessionsChanged;

    /// <summary>
    /// Carries the client list string exactly as decoded from S2C_ReplyClientList; this class does
    /// not parse it.
    /// </summary>
    public Action<string> EventReceivedClientList;
    /// <summary>
    /// Argument is the connecting client's IP or Photon ID, taken from the second comma field of
    /// the connect message.
    /// </summary>
    public Action<string> EventReceivedClientConnected;
    public Action<string> EventReceivedClientDisconnected;

    public Action<TTNetworkMessageReceived> EventReceivedMessageReceived;
    public Action<TTNetworkMessageBase> EventReceivedMessage;
    public Action<TTDrawCommandBase> EventReceivedDrawCommand;
    /// <summary>
    /// The node sync events below mostly fire for entries unpacked from a received command block,
    /// not for standalone messages.
    /// </summary>
    public Action<TTNetworkMessageNodeSyncTransform> EventReceivedMessageNodeSyncTransform;
    public Action<TTNetworkMessageNodeSyncAlpha> EventReceivedMessageNodeSyncAlpha;
    public Action<TTNetworkMessageNodeSyncDepth> EventReceivedMessageNodeSyncDepth;
    public Action<TTNetworkMessageNodeSyncAnimationSpeed> EventReceivedMessageAnimationSpeed;
    /// <summary>
    /// Unlike the other events, the two lock events fire from DrainReceivedLocks on the next
    /// UpdateMethod, not when the message arrives.
    /// </summary>
    public Action<TTNetworkMessageNodeLock> EventReceivedMessageNodeLock;
    public Action<TTNetworkMessageNodeFreeze> EventReceivedMessageNodesFreeze;
    public Action<TTNetworkMessageNodeLockActive> EventReceivedMessageNodeLockActive;
    public Action<TTNetworkMessageNodeBake> EventReceivedMessageNodeBake;
    public Action<TTNetworkMessageFloat> EventReceivedMessageTimeSync;
    public Action<TTNetworkMessageAnimationsSyncTime> EventReceivedMessageAnimationsTimeSync;
    public Action<TTNetworkMessageAnimationsPlayPause> EventReceivedMessageAnimationsPlayPause;
    public Action<TTNetworkMessageAnimationsOffset> EventReceivedMessageAnimationsOffset;
    public Action<TTNetworkMessageLinearAnimationStrength> EventReceivedMessageAnimationStrength;
    public Action<TTNetworkMessageAnimationsManualControl> EventReceivedMessageAnimationManualControl;
    public Action<TTNetworkMessageColor> EventReceivedMessageBackgroundColor;
    public Action<TTNetworkMessageAimTrailCreate> EventReceivedMessageAimTrailCreate;
    public Action<TTNetworkMessageAimTrailDestroy> EventReceivedMessageAimTrailDestroy;
    public Action<TTNetworkMessageAimTrailSetPosition> EventReceivedMessageAimTrailSetPosition;
    /// <summary>
    /// Arguments are the duplicated source node ID and a map from each old node ID to its new ID.
    /// </summary>
    public Action<Guid, Dictionary<Guid, Guid>> EventReceivedMessageNodeDuplicate;
    public Action<TTNetworkMessageLayerSetPointCount> EventReceivedMessageLayerSetPointCount;
    public Action<TTNetworkMessageCanvasChanged> EventReceivedCanvasChanged;

    public Action<string, string> EventReceivedClientNameChanged; // ip, new name
    #endregion

    #region Public
    /// <summary>
    /// Must run before UpdateMethod and before any Enqueue* call, because the coalescing lists are
    /// only created here. The same handlers are subscribed on both transports, so whichever
    /// transport JoinSession uses drives connect, failure and close handling.
    /// </summary>
    public void Initialize()
    {
        itsNetwork = GetComponent<TTNetwork>();
        itsServer = KGFAccessor.GetObject<TTNetworkServer>();
        itsTCPClient = KGFAccessor.GetObject<ZALTATRAClient>();
        itsTCPClient.EventConnectedToServer += HandleEventClientConnect;
        itsPhotonManager.EventConnectedToServer += HandleEventClientConnect;
        itsTCPClient.EventConnectionFailed += HandleEventClientConnectFailed;
        itsPhotonManager.EventConnectionFailed += HandleEventClientConnectFailed;
        // Any exception reported by the TCP client ends the session through HandleMutedException
        // without a GUI message.
        itsTCPClient.EventException += HandleMutedException;
        itsTCPClient.EventSessionClosed += HandleEventSessionClosed;
        itsPhotonManager.EventSessionClosed += HandleEventSessionClosed;
        itsPhotonManager.EventReconnecting += HandleEventReconnecting;
        itsPhotonManager.EventReconnectFailed += HandleEventReconnectFailed;
        itsPhotonManager.EventTransferFailed += HandleEventTransferFailed;

        
        itsNetworkDiscovery = GetComponent<TTNetworkDiscovery>();
        itsNetworkDiscovery.EventBroadcastsChanged += HandleEventBroadcastsChanged;
        // Both LAN discovery broadcasts and the Photon room list feed one handler, so
        // EventFoundSessionsChanged fires for either source.
        itsPhotonManager.EventRoomListUpdate += HandleEventBroadcastsChanged;
        itsNetworkDiscovery.EventServerIsNotBroadcastingAnymore += HandleEventServerIsNotBroadcastingAnymore;
        
        itsGuiDeckItems = KGFAccessor.GetObject<TTGuiDeckItems>();
        itsFileIO = KGFAccessor.GetObject<TTFileIO>();
        
        itsData = KGFAccessor.GetObject<TTData>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();

        
        itsInputPressure = KGFAccessor.GetObject<TTInputPressure>();
        itsSpriteManager = Locator.Resolve<ISpriteManager>();
        itsCameraManager = Locator.Resolve<ICameraManager>();
        itsSceneGraphViewportManager = Locator.Resolve<IViewportManager>();

        itsNodeSyncTransformMessages = new List<TTSceneGraphNode>();
        itsNodeSyncAnimationSpeedMessages = new List<TTSceneGraphAnimation>();
        itsNodeSyncAnimationOffsetMessages = new List<TTSceneGraphAnimation>();
        itsNodeSyncAlphaMessages = new List<TTSceneGraphNode>();
        itsNodeSyncDepthMessages = new List<TTSceneGraphNode>();
        itsLinearAnimationStrengthMessages = new List<TTSceneGraphAnimations>();
        itsLayerSetPointCountMessages = new List<TTSceneGraphLayer>();
        
        // A local rename triggers SendClientNameChanged, which sends nothing unless InSession is
        // true.
        itsNetwork.EventNetworkNameChanged += SendClientNameChanged;

        itsCloudTransfer = KGFAccessor.GetObject<TTCloudTransfer>();
        // Cloud transfer is optional. Without it, SendBigData always sends directly, and received
        // cloud notifications are dropped in Decode without a download.
        if (itsCloudTransfer != null)
        {
            itsCloudTransfer.EventDataDownloaded += HandleCloudDataDownloaded;
            itsCloudTransfer.EventTransferFailed += HandleEventTransferFailed;
        }
    }
    
    /// <summary>
    /// Identity this client uses as sender and receiver ID. Received sender fields in
    /// OnReceivedClientConnected, OnClientNameChanged and Decode are compared against it.
    /// </summary>
    public string GetIP()
    {
        if (itsPhotonManager.itsEnablePhoton)
        {
            return itsPhotonManager.GetGuid().ToString();
        }
        else
        {
            return itsIP;    
        }
    }

    /// <summary>
    /// Called from HandleEventClientConnect on each TCP connect. The TCP client is keyed by the
    /// server-to-client S2AC and S2C types, while RegisterDataHandlersPhoton maps mostly C2S types
    /// to the same handlers.
    /// </summary>
    public void RegisterDataHandlers()
    {
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_ClientConnected, OnReceivedClientConnected);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_ClientDisconnected, OnReceivedClientDisconnected);
        
        // Only include-file and the four node-create commands have their own message types. Line,
        // animation, node-delete and per-node sync messages arrive inside S2AC_LineCommandBlock
        // and are routed by ProcessCommandBlockEntry.
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_AddDrawCommandIncludeFile, OnReceivedDrawCommandIncludeFile);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_AddDrawCommandNodeCreateGroup, OnReceivedDrawCommandCreateGroup);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_AddDrawCommandNodeCreateImage, OnReceivedDrawCommandCreateImage);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_AddDrawCommandNodeCreateLayer, OnReceivedDrawCommandCreateLayer);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_AddDrawCommandNodeCreateViewport, OnReceivedDrawCommandCreateViewport);

        // Lock and lock-active handlers only buffer the raw payload; decoding and events happen
        // later in DrainReceivedLocks.
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_NodeLock, OnReceivedNodeLock);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_NodesFreeze, OnReceivedNodesFreeze);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_LineCommandBlock, OnReceivedCommandBlock);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_NodeLockActive, OnReceivedNodeLockActive);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_NodeBake, OnReceivedNodeBake);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_TimeSync, OnReceivedTimeSync);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_AnimationsTimeSync, OnReceivedAnimationTimesSync);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_AnimationPlayPause, OnReceivedAnimationPlayPause);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_AnimationStrengthLinear, OnReceivedAnimationStrength);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_AnimationManualControl, OnReceivedAnimationManualControl);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_BackgroundColor, OnReceivedBackgroundColor);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_AimTrailCreate, OnReceivedAimTrailCreate);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_AimTrailDestroy, OnReceivedAimTrailDestroy);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_LayerSetPointCount, OnReceivedLayerSetPointCount);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_CanvasChanged, OnReceivedCanvasChanged);

        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2C_ReplyClientList, OnReceivedClientList);
        
        // Both big-data types share one handler. Whether the data went to everyone or to one
        // client is decided by the sender and server, not on receipt.
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_SendBigDataToAll, OnReceivedBigData);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2AC_SendBigDataToOne, OnReceivedBigData);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2C_MessageReceived, OnReceivedMessageReveived);
        
        itsTCPClient.RegisterHandler(85, OnClientNameChanged);
        itsTCPClient.RegisterHandler(TTNetwork.NetworkMessageType.S2C_DeckItemRejected, OnReceivedDeckItemRejected);


    }

    /// <summary>
    /// Called from HandleEventClientConnect on each Photon connect. Incoming messages are mostly
    /// keyed by the C2S type the sending client used, plus a few server-to-client types.
    /// </summary>
    public void RegisterDataHandlersPhoton()
    {
        Debug.Log("RegisterDataHandlersPhoton: ");
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.S2AC_ClientConnected, OnReceivedClientConnected);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.S2AC_ClientDisconnected, OnReceivedClientDisconnected);
        
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_AddDrawCommandIncludeFile, OnReceivedDrawCommandIncludeFile);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_AddDrawCommandNodeCreateGroup, OnReceivedDrawCommandCreateGroup);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_AddDrawCommandNodeCreateImage, OnReceivedDrawCommandCreateImage);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_AddDrawCommandNodeCreateLayer, OnReceivedDrawCommandCreateLayer);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_AddDrawCommandNodeCreateViewport, OnReceivedDrawCommandCreateViewport);
        
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_NodeLock, OnReceivedNodeLock);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_NodesFreeze, OnReceivedNodesFreeze);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_LineCommandBlock, OnReceivedCommandBlock);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_NodeLockActive, OnReceivedNodeLockActive);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_NodeBake, OnReceivedNodeBake);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_TimeSync, OnReceivedTimeSync);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_AnimationTimesSync, OnReceivedAnimationTimesSync);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_AnimationsPlayPause, OnReceivedAnimationPlayPause);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_AnimationStrengthLinear, OnReceivedAnimationStrength);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_AnimationManualControl, OnReceivedAnimationManualControl);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_BackgroundColor, OnReceivedBackgroundColor);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_AimTrailCreate, OnReceivedAimTrailCreate);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_AimTrailDestroy, OnReceivedAimTrailDestroy);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_LayerSetPointCount, OnReceivedLayerSetPointCount);
        
        
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_SendBigDataToAll, OnReceivedBigData);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_CanvasChanged, OnReceivedCanvasChanged);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.C2S_SendBigDataToOne, OnReceivedBigData);
        // In Photon mode three type numbers reach OnReceivedBigData: both C2S big-data types and
        // S2AC_SendBigDataToOne.
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.S2AC_SendBigDataToOne, OnReceivedBigData);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.S2C_ReplyClientList, OnReceivedClientList);
        itsPhotonManager.RegisterHandlerForClient(85, OnClientNameChanged);
        itsPhotonManager.RegisterHandlerForClient(TTNetwork.NetworkMessageType.S2C_DeckItemRejected, OnReceivedDeckItemRejected);
    }
    
    /// <summary>
    /// Short form with no message GUID, no Photon target and the normal (non-realtime) queue.
    /// </summary>
    public void SendMessage(short theMessageType, byte[] theBytes, string theLogMessage, string theLogCategory)
    {
        SendMessage(theMessageType, theBytes, theLogMessage, theLogCategory, Guid.Empty, Guid.Empty, false);
    }

    /// <summary>
    /// theMessageGuid is passed only to the TCP client, while theTargetIPForPhoton and
    /// theUseRealtimeQueue are passed only to Photon. C2S_AnimationTimesSync is the one type
    /// compressed here, on both transports; OnReceivedAnimationTimesSync always decompresses it.
    /// </summary>
    public void SendMessage(short theMessageType, byte[] theBytes, string theLogMessage, string theLogCategory, Guid theMessageGuid, Guid theTargetIPForPhoton, bool theUseRealtimeQueue = false)
    {
        // A null log message skips logging; SendAnimationsTimeSyncBatch relies on this to keep
        // frequent time syncs out of the log.
        if (theLogMessage != null)
        {
            Log(theLogMessage, theLogCategory);
        }

        if (itsPhotonManager != null && itsPhotonManager.itsEnablePhoton)
        {
            if (theMessageType == TTNetwork.NetworkMessageType.C2S_AnimationTimesSync)
            {
                byte[] bufferCompressed = CompressionManager.Compress(theBytes);
                itsPhotonManager.SendData(theMessageType, bufferCompressed, theTargetIPForPhoton, theUseRealtimeQueue);
            }
            else
            {
                itsPhotonManager.SendData(theMessageType, theBytes, theTargetIPForPhoton, theUseRealtimeQueue);
            }
        }
        else
        {
            if (theMessageType == TTNetwork.NetworkMessageType.C2S_AnimationTimesSync)
            {
                byte[] bufferCompressed = CompressionManager.Compress(theBytes);
                itsTCPClient.SendData(theMessageType, bufferCompressed, theMessageGuid);
            }
            else
            {
                itsTCPClient.SendData(theMessageType, theBytes, theMessageGuid);
            }
        }
    }
    #endregion

    /// <summary>
    /// Writes to the Unity console only when TTNetwork logging is enabled, wrapping the text in a
    /// rich-text color tag.
    /// </summary>
    private void Log(string theMessage, string theCategory = "")
    {
        if (itsNetwork.GetEnableLogging())
        {
            Debug.Log("<color=#00ffffff>" + theMessage + "</color>");
        }
    }

    /// <summary>
    /// Order matters. Received locks are applied before anything is sent, the coarse slot runs
    /// before the fine slot, and the fine slot ends by sending the command block. Anything the
    /// coarse slot added through BlockCommands in the same frame leaves in that block too. At 60
    /// frames per second the 30 Hz cap lets queued transforms go out roughly every second frame and
    /// the coarse gate roughly every sixth.
    /// </summary>
    public void UpdateMethod()
    {
        DrainReceivedLocks();

        // Coarse ~10 Hz flush of messages that coalesce to latest-wins on the
        // receiver: animation speed/strength, layer counts, and pending node locks.
        if (itsCoarseGate.TryOpen(Time.timeAsDouble, Time.deltaTime))
        {
            // Speed and strength sends go through BlockCommands, so they are only packed here and
            // reach the wire when the fine slot or a size overflow sends the block.
            foreach (TTSceneGraphAnimation messageNodeSyncAnimationSpeed in itsNodeSyncAnimationSpeedMessages)
            {
                SendNodeSyncAnimationSpeed(messageNodeSyncAnimationSpeed);
            }

            itsNodeSyncAnimationSpeedMessages.Clear();

            foreach (TTSceneGraphAnimations messageLinearAnimationStrength in itsLinearAnimationStrengthMessages)
            {
                SendLinearAnimationStrength(messageLinearAnimationStrength);
            }

            itsLinearAnimationStrengthMessages.Clear();

            foreach (TTSceneGraphLayer messageLayerSetPointCount in itsLayerSetPointCountMessages)
            {
                if (messageLayerSetPointCount != null)
                {
                    // The point count is read when the queue is flushed, not when the layer was
                    // enqueued. Null entries are skipped, and this send goes out as its own
                    // message rather than inside the command block.
                    SendLayerSetPointCount(messageLayerSetPointCount, messageLayerSetPointCount.GetNumberOfVisiblePoints());
                }
            }

            itsLayerSetPointCountMessages.Clear();

            // Outgoing locks leave in the coarse slot, so several EnqueueNodesLock calls within
            // about 0.1 s reach the wire as one message with the last list.
            DrainPendingNodesLock();
        }

        // 30 Hz send rate cap: transform/alpha/depth/offset coalesce per-node to latest state
        // before hitting the wire; while the rate gate is waiting for a slot, updates stay queued.
        if (itsSendRateGate.TryOpen(Time.timeAsDouble, Time.deltaTime))
        {
            // Passing false means the gesture is still running; only nodes the rest tracker
            // reports get the rest flag, and the tracker keeps its history.
            DrainNodeSyncTransforms(false);

            foreach (TTSceneGraphNode messageNodeSyncAlpha in itsNodeSyncAlphaMessages)
            {
                SendNodeSyncAlpha(messageNodeSyncAlpha);
            }

            itsNodeSyncAlphaMessages.Clear();

            // All queued animations go out in one offset message; SendAnimationOffset returns on
            // an empty list, so an empty queue sends nothing.
            SendAnimationOffset(itsNodeSyncAnimationOffsetMessages);
            itsNodeSyncAnimationOffsetMessages.Clear();

            foreach (TTSceneGraphNode messageNodeSyncDepth in itsNodeSyncDepthMessages)
            {
                SendNodeSyncDepth(messageNodeSyncDepth);
            }

            itsNodeSyncDepthMessages.Clear();

            // Sent last so transforms, alpha, offsets and depth packed above leave together in one
            // block, along with any draw commands packed since the previous slot.
            SendCommandBlock(true);
        }

        // Broadcast-timeout runs at local frame rate regardless of gate timing.
        itsNetworkDiscovery.CheckForTimeouts();
    }

    /// <summary>
    /// Sends every queued node's current local transform, then asks the rest tracker which nodes
    /// have settled and sends those once more with the rest flag. The queue is cleared at the end
    /// because EndSlot reads it first. With theGestureEnded true, queued nodes are already sent as
    /// rest and the tracker is reset.
    /// </summary>
    private void DrainNodeSyncTransforms(bool theGestureEnded)
    {
        // Coalescing is latest-wins: every queued node sends its current local transform.
        foreach (TTSceneGraphNode messageNodeSyncTransform in itsNodeSyncTransformMessages)
        {
            SendNodeSyncTransform(messageNodeSyncTransform, allowSmoothing: true, rest: theGestureEnded);
        }

        // EndSlot must run after the queued sends and before the queue is cleared, since it takes
        // this slot's node list as input.
        itsTransformRestTracker.EndSlot(itsNodeSyncTransformMessages, itsTransformNodesAtRest);
        foreach (TTSceneGraphNode nodeAtRest in itsTransformNodesAtRest)
        {
            SendNodeSyncTransform(nodeAtRest, allowSmoothing: true, rest: true);
        }

        itsTransformNodesAtRest.Clear();

        if (theGestureEnded)
        {
            // Clearing on gesture end means the next gesture starts with no rest history carried
            // over.
            itsTransformRestTracker.Clear();
        }

        itsNodeSyncTransformMessages.Clear();
    }

    /// <summary>Drains every coalesce queue immediately and restarts the send gates.
    /// With theTransformGestureEnded=true the queued transforms are sent as rest
    /// and the rest tracker is cleared.</summary>
    public void FlushPendingSyncsImmediate(bool theTransformGestureEnded = false)
    {
        // Does nothing while disconnected and leaves the queues untouched, so anything queued
        // stays until ExitSession clears it or a later flush sends it.
        if (!GetIsConnected())
        {
            return;
        }

        foreach (TTSceneGraphAnimation messageAnimationSpeed in itsNodeSyncAnimationSpeedMessages)
        {
            SendNodeSyncAnimationSpeed(messageAnimationSpeed);
        }
        itsNodeSyncAnimationSpeedMessages.Clear();

        SendAnimationOffset(itsNodeSyncAnimationOffsetMessages);
        itsNodeSyncAnimationOffsetMessages.Clear();

        foreach (TTSceneGraphAnimations messageLinearAnimationStrength in itsLinearAnimationStrengthMessages)
        {
            SendLinearAnimationStrength(messageLinearAnimationStrength);
        }
        itsLinearAnimationStrengthMessages.Clear();

        foreach (TTSceneGraphLayer messageLayerSetPointCount in itsLayerSetPointCountMessages)
        {
            if (messageLayerSetPointCount != null)
            {
                SendLayerSetPointCount(messageLayerSetPointCount, messageLayerSetPointCount.GetNumberOfVisiblePoints());
            }
        }
        itsLayerSetPointCountMessages.Clear();

        // Transforms are drained after the coarse queues but before alpha and depth, the same
        // relative order UpdateMethod uses inside its fine slot.
        DrainNodeSyncTransforms(theTransformGestureEnded);

        foreach (TTSceneGraphNode messageAlpha in itsNodeSyncAlphaMessages)
        {
            SendNodeSyncAlpha(messageAlpha);
        }
        itsNodeSyncAlphaMessages.Clear();

        foreach (TTSceneGraphNode messageDepth in itsNodeSyncDepthMessages)
        {
            SendNodeSyncDepth(messageDepth);
        }
        itsNodeSyncDepthMessages.Clear();

        // Sends the block now so everything packed by this flush leaves immediately instead of
        // waiting for the next fine slot.
        SendCommandBlock(true);

        // The pending lock goes out as a separate message after the command block.
        DrainPendingNodesLock();

        // Restart both gates so the next Update slot is a full interval away. Prevents
        // a back-to-back gate fire that would re-send just-drained state a few ms later.
        itsCoarseGate.Restart(Time.timeAsDouble);
        // Both gates restart from the same time, so the coarse and fine slots next open one full
        // interval after this flush.
        itsSendRateGate.Restart(Time.timeAsDouble);
    }
    
    #region Connection Events
    /// <summary>
    /// Runs on every successful connect from either transport and registers that transport's
    /// handlers first. The Photon path sets the network type and shows its GUI message immediately;
    /// the TCP path shows nothing here and leaves the message to OnReceivedClientConnected, when
    /// the server echoes this client's own connect.
    /// </summary>
    private void HandleEventClientConnect(string theIP, string theServerIP, bool isHost)
    {
        Debug.Log("Connected to server: " + theServerIP + "/" + theIP + " (isHost: " + isHost + ")");

        if (itsPhotonManager.itsEnablePhoton)
        {
            RegisterDataHandlersPhoton();

            if (isHost)
            {
                itsNetwork.SetNetworkType(TTNetwork.eNetworkType.eHost);
                var sNetworkName = itsNetwork.GetNetworkName();
                var sMessage = ": <color=#" + TTSceneGraphColorManager.itsColorUser + "> " + sNetworkName + " </color>";
                // Host message is colored as the local user and shows the local network name.
                itsNetwork.ShowGuiMessageCombined("MSG_NewSession", sMessage, false, false);
            }
            else
            {
                itsNetwork.SetNetworkType(TTNetwork.eNetworkType.eClient);
                var sMessage = ": <color=#" + TTSceneGraphColorManager.itsColorOthers + "> " + itsServerName + " </color>";
                // Client message is colored as others and shows itsServerName chosen in
                // JoinSession.
                itsNetwork.ShowGuiMessageCombined("MSG_ConnectedTo", sMessage, true, false);
            }
            
            SendClientConnect(theIP);
        }
        else
        {
            RegisterDataHandlers();

            // IPAddress.Parse throws on a string that is not an IP address, so a malformed theIP
            // stops here before the network type or itsIP is set.
            IPAddress aIP = IPAddress.Parse(theIP);

            if (isHost)
            {
                itsNetwork.SetNetworkType(TTNetwork.eNetworkType.eHost);
            }
            else
            {
                itsNetwork.SetNetworkType(TTNetwork.eNetworkType.eClient);
            }

            // Stored only on the TCP path, which is where GetIP reads it.
            itsIP = theIP;

            SendClientConnect(theIP);
        }

        // Set after SendClientConnect, which checks GetIsConnected rather than InSession, so the
        // connect message is still sent.
        InSession = true;

        if (!isHost)
        {
            // A joining client waits for the host's scene; ExitSession clears this flag again.
            itsDataStore.SetAwaitingSceneSync(true);
        }

        EventJoinedSession?.Invoke();

        EventJoinedSessionWithInfo?.Invoke(itsPhotonManager.itsEnablePhoton, itsNetwork.GetNetworkType());
    }

    /// <summary>
    /// Shows the failure and exits without the left-session message, since no session was joined.
    /// </summary>
    private void HandleEventClientConnectFailed(string theServerIP)
    {
        var sMessage = ": " + theServerIP;
        itsNetwork.ShowGuiMessageCombined("MSG_FailedToConnect", sMessage, false, false);
        Log("Connecting to server: " + theServerIP + " failed!", "");
        Debug.Log("Connecting to server: " + theServerIP + " failed!");

        EventJoinSessionFailed?.Invoke();

        ExitSession(false);
    }

    /// <summary>
    /// Shows the exception text to the user, then exits with the default left-session message.
    /// </summary>
    private void HandleException(Exception theException)
    {
        Debug.Log("Failed connecting to server");
        var sMessage = ": " + theException.Message;
        itsNetwork.ShowGuiMessageCombined("MSG_Exception", sMessage, false, false);
        Log("Exception while connecting to server: " + theException, "");
        Debug.Log("Exception while connecting to server: " + theException);

        ExitSession();
    }

    /// <summary>
    /// Unlike HandleException, nothing is shown to the user beyond the left-session message that
    /// ExitSession displays for clients.
    /// </summary>
    private void HandleMutedException(Exception theException)
    {
        Log("Exception, therefore exit", "");
        Debug.Log("Exception, therefore exit: " + theException);

        ExitSession();
    }

    /// <summary>
    /// Resets the network type and drops buffered received locks but leaves outgoing queues and
    /// InSession unchanged.
    /// </summary>
    private void HandleEventClientStop()
    {
        itsNetwork.SetNetworkType(TTNetwork.eNetworkType.eNone);
        itsLatestNodeLockRaw.Clear();
        itsLatestNodeLockActiveRaw.Clear();
        itsLockCoalesceDirty = false;
        EventReceivedClientDisconnect?.Invoke();
    }
    
    /// <summary>
    /// Calls only LAN discovery Stop; the Photon lobby joined by StartFindingSessions is not left
    /// here.
    /// </summary>
    public void StopFindingSessions()
    {
        itsNetworkDiscovery.Stop();
    }


    #endregion End Connection Events
    
    #region Session Stuff

    /// <summary>
    /// Photon mode lists sessions from the lobby, TCP mode from LAN broadcasts. Both update through
    /// HandleEventBroadcastsChanged.
    /// </summary>
    public void StartFindingSessions()
    {
        if (itsPhotonManager.itsEnablePhoton)
        {
            itsPhotonManager.JoinLobby();
        }
        else
        {
            itsNetworkDiscovery.StartClient();
        }
    }
    
    /// <summary>
    /// Returns whichever provider's dictionary is active; what its keys and values hold is defined
    /// by that provider.
    /// </summary>
    public Dictionary<string, string> GetFoundSessions()
    {
        if (itsPhotonManager.itsEnablePhoton)
        {
            return itsPhotonManager.GetRooms();
        }
        else
        {
            return itsNetworkDiscovery.GetBroadcastMessages();
        }
    }
    
    /// <summary>
    /// Starts the connect and returns; success or failure arrives later through
    /// HandleEventClientConnect or HandleEventClientConnectFailed. Photon mode joins the room named
    /// theServerName and does not use the IP address, while TCP mode connects to the IP on
    /// itsNetwork.itsPort.
    /// </summary>
    public void JoinSession(IPAddress theIPAdress, string theServerName, bool isHost = false, string theDisplayName = null)
    {
        Debug.Log("Join Session: " + theIPAdress + "/" + theServerName + " (isHost: " + isHost + ")");
        itsJoiningAsHost = isHost;

        if (EventBeforeJoinSession != null)
        {
            Debug.Log("invoke before join session event");
            EventBeforeJoinSession();
        }

        // Use the friendly display name if provided
        itsServerName = string.IsNullOrEmpty(theDisplayName) ? theServerName : theDisplayName;

        if (itsPhotonManager.itsEnablePhoton)
        {
            itsPhotonManager.JoinRoom(theServerName, isHost);
        }
        else
        {
            itsTCPClient.Init(itsNetwork.itsPort);
            itsTCPClient.ConnectToServer(theIPAdress, isHost);
        }
    }

    /// <summary>
    /// The network type is read before it is reset, so only clients and unconnected instances show
    /// the left-session message and restore the canvas; a host does neither. Everything queued or
    /// buffered is then dropped, so nothing from the old session leaks into the next one. The
    /// events fire last, after InSession is false.
    /// </summary>
    public void ExitSession(bool theShowLeftSessionMessage = true)
    {
        TTNetwork.eNetworkType aNetworkType = itsNetwork.GetNetworkType();

        if (aNetworkType == TTNetwork.eNetworkType.eClient || aNetworkType == TTNetwork.eNetworkType.eNone)
        {
            if (theShowLeftSessionMessage)
            {
                string aMessage = " <color=#"+ TTSceneGraphColorManager.itsColorOthers + "> " + itsServerName + " </color>";

                itsNetwork.ShowGuiMessageCombined("MSG_LeftSession", aMessage, false, false);
            }

            TTGlobals.RestoreCanvasAfterSession();
        }

        // Reset before the transport is closed, so anything that runs during the close already
        // sees no session type.
        itsNetwork.SetNetworkType(TTNetwork.eNetworkType.eNone);

        if (itsPhotonManager.itsEnablePhoton)
        {
            itsPhotonManager.LeaveRoom();
        }
        else
        {
            itsTCPClient.CloseClient();
        }

        // Clears every outgoing queue, the rest tracker, the pending outgoing lock and the
        // buffered received locks.
        itsNodeSyncTransformMessages.Clear();
        itsTransformRestTracker.Clear();
        itsTransformNodesAtRest.Clear();
        itsNodeSyncAnimationOffsetMessages.Clear();
        itsNodeSyncAnimationSpeedMessages.Clear();
        itsNodeSyncAlphaMessages.Clear();
        itsNodeSyncDepthMessages.Clear();
        itsLinearAnimationStrengthMessages.Clear();
        itsLayerSetPointCountMessages.Clear();
        itsPendingNodesLock?.Clear();
        itsPendingNodesLockDirty = false;
        itsLatestNodeLockRaw.Clear();
        itsLatestNodeLockActiveRaw.Clear();
        itsLockCoalesceDirty = false;

        // Discards any unsent command block; the next BlockCommands starts a new one with a zero
        // byte count.
        itsNetWorkMessageByteArrays = null;
        itsCurrentNumberOfBytes = 0;

        // Drops half-received scene creates and the awaiting-scene flag set for joining clients.
        itsDataStore.ClearPendingCreates();
        itsDataStore.SetAwaitingSceneSync(false);

        AbortTransfers();

        InSession = false;

        itsNetwork.ClearSessionDisplayName();

        EventLeftSession?.Invoke();
        EventLeftSessionWithInfo?.Invoke(itsPhotonManager.itsEnablePhoton);
    }

    // Dismiss the blocking in-progress status messages and cancel any in-flight
    // cloud transfer.
    public void AbortTransfers()
    {
        // Cancels transfers and forgets the shared progress message, so the next cloud upload
        // creates a new one.
        itsCloudTransfer?.CancelAll();
        itsBatchCloudSendMessage = null;
        Locator.Resolve<IMessageSystem>()?.HideAllProgressBarMessages();
    }

    // active connection indicator (flag)
    public bool InSession { get; private set; }
    #endregion End Session Stuff
    
    #region Outgoing Messages
    /// <summary>
    /// Reports the transport's live connection state, which can differ from InSession, a flag this
    /// class sets itself on connect and exit.
    /// </summary>
    public bool GetIsConnected()
    {
        if (itsPhotonManager.itsEnablePhoton)
        {
            if (itsPhotonManager == null)
            {
                return false;
            }
            else
            {
                return itsPhotonManager.GetIsConnected();
            }
        }
        else
        {
            if (itsTCPClient == null)
            {
                return false;
            }
            else
            {
                return itsTCPClient.IsConnected;
            }
        }
    }

    /// <summary>
    /// Announces this client as "&lt;name&gt;,&lt;ip&gt;" using C2S_ClientConnect. The receiver
    /// splits on commas and takes the first two fields, so the network name must not contain a
    /// comma for the ID to be read correctly.
    /// </summary>
    public void SendClientConnect(string theIP)
    {
        if (!GetIsConnected())
        {
            return;
        }

        // send connect message
        string networkName = itsNetwork.GetNetworkName();
        string clientIP = theIP;

        TTNetworkMessageString aMessage = new TTNetworkMessageString();
        aMessage.itsString = networkName + "," + clientIP;
        Debug.Log("Sent C2S_ClientConnect: " + aMessage.itsString);
        Log("Sent C2S_ClientConnect: " + aMessage.itsString, "cs");

        // convert message to bytes
        NetworkDataConverter aConverter = new NetworkDataConverter();
        Byte[] bytes = aMessage.GetBytes(aConverter);

        // send message
        if (itsPhotonManager != null && itsPhotonManager.itsEnablePhoton)
        {
            itsPhotonManager.SendData(TTNetwork.NetworkMessageType.C2S_ClientConnect, bytes, Guid.Empty, false);
        }
        else
        {
            itsTCPClient.SendData(TTNetwork.NetworkMessageType.C2S_ClientConnect, bytes, Guid.Empty);
        }
    }

    /// <summary>
    /// There are three routes. In Photon mode, a host running the local server sets its nickname,
    /// updates the server and room display name directly, and sends nothing. A Photon client sends
    /// C2S_ClientNameChanged after setting its nickname. TCP mode always sends the message, even
    /// when this instance hosts.
    /// </summary>
    public void SendClientNameChanged()
    {
        if (!InSession)
        {
            return;
        }

        string name = itsNetwork.GetNetworkName();
        if (itsPhotonManager != null && itsPhotonManager.itsEnablePhoton)
        {
            itsPhotonManager.SetNickName(name);

            if (itsServer.GetIsRunning())
            {
                itsServer.HandleNameChanged(GetIP(), name);
                itsPhotonManager.UpdateSessionDisplayName(name);
            }
            else
            {
                TTNetworkMessageString aMessage = new TTNetworkMessageString();
                aMessage.itsString = name;
                NetworkDataConverter aConverter = new NetworkDataConverter();
                Byte[] bytes = aMessage.GetBytes(aConverter);
                itsPhotonManager.SendData(TTNetwork.NetworkMessageType.C2S_ClientNameChanged, bytes, Guid.Empty, false);
            }
        }
        else
        {
            TTNetworkMessageString aMessage = new TTNetworkMessageString();
            aMessage.itsString = name;
            NetworkDataConverter aConverter = new NetworkDataConverter();
            Byte[] bytes = aMessage.GetBytes(aConverter);
            itsTCPClient.SendData(TTNetwork.NetworkMessageType.C2S_ClientNameChanged, bytes, Guid.Empty);
        }
    }

    /// <summary>
    /// Tells the original sender that a deck item was refused, as
    /// "&lt;sender&gt;;&lt;item&gt;;&lt;code&gt;". It does nothing outside a session or without a
    /// sender ID, and a Photon instance running the server hands the rejection straight to it.
    /// </summary>
    public void SendDeckItemRejected(string theOriginalSenderID, string theDeckItemID, int theReasonCode)
    {
        if (!InSession) { return; }
        if (string.IsNullOrEmpty(theOriginalSenderID)) { return; }

        if (itsPhotonManager != null && itsPhotonManager.itsEnablePhoton)
        {
            if (itsServer.GetIsRunning())
            {
                itsServer.HandleDeckItemRejected(GetIP(), theOriginalSenderID, theDeckItemID, theReasonCode);
            }
            else
            {
                TTNetworkMessageString aMessage = new TTNetworkMessageString();
                aMessage.itsString = $"{theOriginalSenderID};{theDeckItemID};{theReasonCode}";
                NetworkDataConverter aConverter = new NetworkDataConverter();
                Byte[] bytes = aMessage.GetBytes(aConverter);
                itsPhotonManager.SendData(TTNetwork.NetworkMessageType.C2S_DeckItemRejected, bytes, Guid.Empty, false);
            }
        }
        else
        {
            TTNetworkMessageString aMessage = new TTNetworkMessageString();
            aMessage.itsString = $"{theOriginalSenderID};{theDeckItemID};{theReasonCode}";
            NetworkDataConverter aConverter = new NetworkDataConverter();
            Byte[] bytes = aMessage.GetBytes(aConverter);
            itsTCPClient.SendData(TTNetwork.NetworkMessageType.C2S_DeckItemRejected, bytes, Guid.Empty);
        }
    }

    /// <summary>
    /// Sends an empty string; the answer arrives as S2C_ReplyClientList and is passed to
    /// OnReceivedClientList.
    /// </summary>
    public void SendRequestConnectedClientIDs()
    {
        if (!GetIsConnected())
        {
            return;
        }

        TTNetworkMessageString aMessageString = new TTNetworkMessageString();
        aMessageString.itsString = "";
        Log("Sent C2S_RequestClientList" + aMessageString, "cs");
        
        NetworkDataConverter aConverter = new NetworkDataConverter();
        Byte[] bytes = aMessageString.GetBytes(aConverter);

        if (itsPhotonManager.itsEnablePhoton)
        {
            itsPhotonManager.SendData(TTNetwork.NetworkMessageType.C2S_RequestClientList, bytes, Guid.Empty, false);
        }
        else
        {
            if (itsTCPClient != null)
            {
                itsTCPClient.SendData(TTNetwork.NetworkMessageType.C2S_RequestClientList, bytes, Guid.Empty);
            }
        }
    }

    /// <summary>
    /// Sends large files (scene, network wrappers and node files for duplication).
    /// Uses cloud transfer when the cloud transfer component decides so for the payload.
    /// </summary>
    public void SendBigData(TTNetworkMessageBigData.eBigDataType theType, string theClientIP, byte[] theBytes,
        string theAdditionalData, bool theSendToAllTargets = false, bool theShowMessage = true)
    {
        // A host that GetSendPrerequisitesForHost rejects sends nothing at all.
        if (!GetIsConnected()) { return; }

        if (!GetSendPrerequisitesForHost()) { return; }

        // The bytes are compressed once here, and both the cloud and direct paths carry these
        // compressed bytes. Receivers decompress in Decode or after a cloud download.
        byte[] aBytesCompressed = CompressionManager.Compress(theBytes);

        if (aBytesCompressed == null || aBytesCompressed.Length == 0)
        {
            Debug.LogError("[CompressionManager] compression failed!");
            return;
        }

        // Check if we should use cloud transfer
        if (itsCloudTransfer != null && itsCloudTransfer.ShouldUseCloudTransfer(theType, aBytesCompressed, itsPhotonManager.itsEnablePhoton))
        {
            // This GUID ties the upload to the progress message when a new one is created.
            Guid aCloudMessageGuid = Guid.NewGuid();
            
            var aMessageSystem = Locator.Resolve<IMessageSystem>();
            if (itsBatchCloudSendMessage == null || !aMessageSystem.ContainsMessage(itsBatchCloudSendMessage))
            {
                itsBatchCloudSendMessage = new TTGuiMessage 
                { 
                    itsMessageGuid = aCloudMessageGuid, 
                    itsMessage = "MSG_TransferringContent"
                };
                itsBatchCloudSendMessage.SetShowProgressBar(true);
                TTGuiMessageSystem.AddMessageStatic(itsBatchCloudSendMessage, false, "");
            }
            
            // Upload to cloud
            itsCloudTransfer.Upload(aBytesCompressed, aCloudMessageGuid, (objectKey) =>
            {
                if (objectKey != null)
                {
                    // Success: send small notification message
                    SendCloudTransferNotification(theType, theAdditionalData, objectKey, theClientIP, theSendToAllTargets);
                }
                else
                {
                    // Fall back to direct transfer
                    SendBigDataViaPhoton(theType, theClientIP, aBytesCompressed, theAdditionalData, theSendToAllTargets);
                }
            });
            
            // Returns so the direct transfer below does not also run while the upload is in
            // flight.
            return;
        }

        // Direct transfer
        SendBigDataViaPhoton(theType, theClientIP, aBytesCompressed, theAdditionalData, theSendToAllTargets);
    }

    /// <summary>
    /// Sends data directly via Photon (or TCP). Used for small transfers and as fallback.
    /// </summary>
    private void SendBigDataViaPhoton(TTNetworkMessageBigData.eBigDataType theType, string theClientIP, byte[] theBytesCompressed, string theAdditionalData, bool theSendToAllTargets)
    {
        // Builds the big-data message around the compressed payload and passes it to the
        // SendBigData message overload, which picks Photon or TCP through SendMessage.
        TTNetworkMessageBigData aMessageBigData = new TTNetworkMessageBigData();
        aMessageBigData.itsIPReceiver = theClientIP;
        aMessageBigData.itsIPSender = GetIP();
        aMessageBigData.itsPayloadSize = theBytesCompressed.Length;
        aMessageBigData.itsPayload = theBytesCompressed;
        aMessageBigData.itsSendToAllTargets = theSendToAllTargets;
        aMessageBigData.itsBigDataType = theType;
        aMessageBigData.itsAdditionalData = theAdditionalData;

        // Duplicate operations go through the realtime queue.
        bool aHighPriority = theType == TTNetworkMessageBigData.eBigDataType.eDuplicate;

        SendBigData(aMessageBigData, Guid.Empty, aHighPriority);
    }

    /// <summary>
    /// Sends the cloud key to one client instead of everyone.
    /// </summary>
    public void SendTargetedCloudTransferNotification(TTNetworkMessageBigData.eBigDataType theOriginalType, string theAdditionalData, string theObjectKey, string theTargetClientIP)
    {
        SendCloudTransferNotification(theOriginalType, theAdditionalData, theObjectKey, theTargetClientIP, false);
    }

    /// <summary>
    /// Sends a small notification carrying the cloud object key so receivers can download the payload.
    /// </summary>
    private void SendCloudTransferNotification(TTNetworkMessageBigData.eBigDataType theOriginalType, string theAdditionalData, string theObjectKey, string theClientIP, bool theSendToAllTargets)
    {
        // The notification carries the original type as an int, the additional data and the object
        // key in short JSON field names. Decode parses it back and starts the download.
        var aNotification = new TTCloudTransfer.CloudTransferNotification
        {
            t = (int)theOriginalType,
            d = theAdditionalData,
            k = theObjectKey
        };
        string aJson = JsonUtility.ToJson(aNotification);

        TTNetworkMessageBigData aMessageBigData = new TTNetworkMessageBigData();
        aMessageBigData.itsIPReceiver = theClientIP;
        aMessageBigData.itsIPSender = GetIP();
        aMessageBigData.itsSendToAllTargets = theSendToAllTargets;
        aMessageBigData.itsBigDataType = TTNetworkMessageBigData.eBigDataType.eCloudTransferNotification;
        aMessageBigData.itsAdditionalData = aJson;
        // The payload is empty; receivers find the data by the key in itsAdditionalData and do not
        // decompress anything for this type.
        aMessageBigData.itsPayload = new byte[0];
        aMessageBigData.itsPayloadSize = 0;

        Debug.Log($"[TTCloudTransfer] Sending notification for {theOriginalType}, key={theObjectKey}");
        SendBigData(aMessageBigData, Guid.Empty, false);
    }

    /// <summary>
    /// Dispatches a TTSB scene bundle. Unpacks the bundle, reads scene.cbor, stages
    /// per-image mesh payloads and stored line data on the DataStore (when present),
    /// and feeds the commands into the existing load pipeline.
    /// </summary>
    private bool HandleTTSBSceneData(byte[] theBundleBytes)
    {
        // Returns false on a bundle that fails to unpack, a scene with null commands, or any
        // exception during deserialize or staging; the shown callers ignore the result. Mesh
        // cache, line bytes and blobs are staged on the data store before the commands are loaded.
        if (!TTSceneSyncBundle.TryUnpack(theBundleBytes, out var aUnpacked))
        {
            return false;
        }

        try
        {
            var aDeserialized = SceneDocSerializer.Deserialize(aUnpacked.SceneCbor, aUnpacked.Blobs);

            if (aDeserialized.Commands == null)
            {
                Debug.LogError("[TTNetworkClient] TTSB: scene.cbor deserialize produced null commands");
                return false;
            }

            // Stage per-image mesh cache entries before pushing commands through the
            // normal receive pipeline.
            if (aDeserialized.MeshCache != null)
            {
                itsDataStore.SetLoadMeshCache(aDeserialized.MeshCache);
            }

            // Stage per-node stored-line cmd bytes and the blob dict before pushing
            // commands through the normal receive pipeline.
            if (aDeserialized.StoredLineCmdBytes != null && aDeserialized.StoredLineCmdBytes.Count > 0)
            {
                itsDataStore.SetLoadNodeLineCmdBytes(aDeserialized.StoredLineCmdBytes);
            }
            // Always called, even when the blob dictionary may be null. The second argument tells
            // the store whether the scene's format version equals 1.
            itsDataStore.SetLoadNodeLineBlobs(
                aDeserialized.StoredLineBlobs,
                aDeserialized.FormatVersion == 1);

            itsDataStore.LoadCommandsFromNetwork(aDeserialized.Commands);

            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"[TTNetworkClient] TTSB dispatch failed: {e}");
            return false;
        }
    }

    /// <summary>
    /// Decompresses the deck-item payload carried by TCP or Photon and saves it.
    /// The additionalData string is "<guid>;<name>;<screenshotLength>[;<format>]". With format "v3" the
    /// payload is a deck item bundle; otherwise the first screenshotLength bytes are the screenshot
    /// and the rest is the glb file bytes.
    /// </summary>
    private void HandleDeckItemReceive(string[] theAdditionalData, byte[] theDecompressedBuffer, string theSenderIP)
    {
        // Needs at least ID, name and a non-negative screenshot length; otherwise it logs and
        // stops. With format "v3" the length is parsed but not used. In the legacy layout,
        // "id;name;1024" with a 5000-byte buffer yields a 1024-byte screenshot and a 3976-byte
        // glb, and a length of 0 gives an empty screenshot with all bytes as glb.
        if (theAdditionalData == null || theAdditionalData.Length < 3)
        {
            Debug.LogError("[TTNetworkClient] eDeckItem metadata missing required fields");
            return;
        }

        string aItemID = theAdditionalData[0];
        string aItemName = theAdditionalData[1];
        if (!int.TryParse(theAdditionalData[2], out int aScreenshotSize) || aScreenshotSize < 0)
        {
            Debug.LogError($"[TTNetworkClient] eDeckItem: malformed screenshot length '{theAdditionalData[2]}'");
            return;
        }

        bool theSaved;
        string aFormatTag = theAdditionalData.Length > 3 ? theAdditionalData[3] : string.Empty;
        if (aFormatTag == "v3")
        {
            // v3 bundle: payload is a container wrapping scene_cbor, preview and blobs.
            if (!TTDeckItemBundle.TryUnpack(theDecompressedBuffer, out var aDeckUnpacked))
            {
                Debug.LogError($"[TTNetworkClient] eDeckItem: failed to unpack v3 bundle for {aItemID}");
                return;
            }
            theSaved = itsFileIO.SaveDeckItemFromNetworkV3(
                aItemID, aItemName, aDeckUnpacked.Preview, aDeckUnpacked.SceneCbor, aDeckUnpacked.Blobs, theSenderIP);
        }
        else
        {
            // legacy wire: raw [screenshot][glb].
            if (aScreenshotSize > theDecompressedBuffer.Length)
            {
                Debug.LogError($"[TTNetworkClient] eDeckItem: screenshot length {aScreenshotSize} exceeds payload {theDecompressedBuffer.Length}");
                return;
            }
            byte[] aScreenshot = new byte[aScreenshotSize];
            byte[] aGlbBytes = new byte[theDecompressedBuffer.Length - aScreenshotSize];
            Array.Copy(theDecompressedBuffer, 0, aScreenshot, 0, aScreenshotSize);
            Array.Copy(theDecompressedBuffer, aScreenshotSize, aGlbBytes, 0, aGlbBytes.Length);
            theSaved = itsFileIO.SaveDeckItemFromNetwork(aItemID, aItemName, aScreenshot, aGlbBytes, theSenderIP);
        }

        // Rejection is sent back only when saving fails and the sender ID is known; unpack and
        // length errors above only log.
        if (theSaved)
        {
            itsNetwork.ShowGuiMessage("MSG_ReceivedDeckItemNetwork");
        }
        else if (!string.IsNullOrEmpty(theSenderIP))
        {
            // The rejection goes to the sender's ID, whose server or client shows the refusal
            // toast.
            SendDeckItemRejected(theSenderIP, aItemID, REJECTION_REASON_BASIC_LIMIT);
        }
    }

    /// <summary>
    /// Processes a decompressed cloud transfer payload based on its type.
    /// </summary>
    private void HandleCloudDataDownloaded(TTNetworkMessageBigData.eBigDataType theType, string theAdditionalData, byte[] theDecompressedBytes, string theSenderIP)
    {
        // Mirrors Decode's type dispatch for payloads fetched from cloud storage. Null additional
        // data becomes an empty array, and types not listed here are ignored without a log.
        string[] aAdditional = theAdditionalData != null ? theAdditionalData.Split(';') : new string[0];

        if (theType == TTNetworkMessageBigData.eBigDataType.eDeckItem)
        {
            HandleDeckItemReceive(aAdditional, theDecompressedBytes, theSenderIP);
        }
        else if (theType == TTNetworkMessageBigData.eBigDataType.eAllSceneData)
        {
            if (TTSceneSyncBundle.HasMagic(theDecompressedBytes))
            {
                HandleTTSBSceneData(theDecompressedBytes);
            }
            else
            {
                Debug.LogError("[TTNetworkClient] eAllSceneData (Photon): payload missing TTSB magic — dropping (mismatched peer?)");
            }
        }
        else if (theType == TTNetworkMessageBigData.eBigDataType.eDuplicate)
        {
            // The duplicate mapping is ASCII "old;new;old;new", so "a;b;c;d" becomes {a→b, c→d};
            // entries are read in pairs.
            Guid aID = new Guid(aAdditional[0]);
            string aMapping = Encoding.ASCII.GetString(theDecompressedBytes);
            string[] aSplitMap = aMapping.Split(';');
            Dictionary<Guid, Guid> aDictionary = new Dictionary<Guid, Guid>();
            for (int i = 0; i < aSplitMap.Length; i += 2)
            {
                Guid aGuidOld = new Guid(aSplitMap[i]);
                Guid aGuidNew = new Guid(aSplitMap[i + 1]);
                aDictionary.Add(aGuidOld, aGuidNew);
            }
            EventReceivedMessageNodeDuplicate?.Invoke(aID, aDictionary);
        }
        else if (theType == TTNetworkMessageBigData.eBigDataType.eFile)
        {
            string aID = aAdditional[0];
            string aName = aAdditional[1];
            itsDataStore.AddFileFromNetwork(new Guid(aID), aName, theDecompressedBytes);
        }
    }
    
    /// <summary>
    /// Non-hosts always pass. A host passes only when the server reports at least two connected
    /// clients: a count of 0 or 1 blocks the send, and 2 allows it.
    /// </summary>
    public bool GetSendPrerequisitesForHost()
    {
        bool aResult = true;
        if (itsNetwork.GetNetworkType() == TTNetwork.eNetworkType.eHost) // if we host
        {
            int aNumberOfConnectedClients = itsServer.GetNumberOfConnectedClients();


            if (aNumberOfConnectedClients <= 1)
            {
                aResult = false;
            }
        }
        return aResult;
    }

    /// <summary>
    /// Sending to all uses C2S_SendBigDataToAll with no Photon target. A single target in Photon
    /// mode must be a GUID, since GetIP yields GUIDs there; an unparsable receiver is logged and
    /// dropped. TCP sends to one client with the receiver only inside the message.
    /// </summary>
    public void SendBigData(TTNetworkMessageBigData theBigData, Guid theMessageGuid, bool theUseRealtimeQueue = false)
    {
        if (!GetIsConnected()) { return; }

        NetworkDataConverter aConvert = new NetworkDataConverter();


        if (theBigData.itsSendToAllTargets)
        {
            SendMessage(TTNetwork.NetworkMessageType.C2S_SendBigDataToAll, theBigData.GetBytes(aConvert),
                "Sent C2S_SendBigData to all clients ", "cs", theMessageGuid, Guid.Empty, theUseRealtimeQueue);
        }
        else
        {
            if (itsPhotonManager.itsEnablePhoton)
            {
                // Parse Receiver GUID
                if (!Guid.TryParse(theBigData.itsIPReceiver, out Guid aReceiverGuid))
                {
                    Debug.LogError($"[TTNetworkClient] Invalid receiver GUID: {theBigData.itsIPReceiver}");
                    return;
                }
                
                SendMessage(TTNetwork.NetworkMessageType.C2S_SendBigDataToOne, theBigData.GetBytes(aConvert),
                    "Sent C2C_SendBigData to: " + theBigData.itsIPReceiver, "cs", theMessageGuid, aReceiverGuid, theUseRealtimeQueue);
            }
            else
            {
                SendMessage(TTNetwork.NetworkMessageType.C2S_SendBigDataToOne, theBigData.GetBytes(aConvert),
                    "Sent C2C_SendBigData to: " + theBigData.itsIPReceiver, "cs", theMessageGuid, Guid.Empty, theUseRealtimeQueue);
            }
        }
    }

    /// <summary>
    /// Pending outgoing command block. It is null until the first BlockCommands after start or
    /// ExitSession, then replaced by an empty block after each send.
    /// </summary>
    TTNetworkMessageByteArrays itsNetWorkMessageByteArrays;
    /// <summary>
    /// Sum of the byte lengths of the commands in the pending block, compared against the Photon
    /// package size limit before each add.
    /// </summary>
    int itsCurrentNumberOfBytes = 0;
    /// <summary>
    /// Commands of this many bytes or more are gzip-compressed one by one; ProcessCommandBlockEntry
    /// detects the gzip header per entry, so small raw and compressed entries can share a block.
    /// </summary>
    const int COMPRESS_THRESHOLD_BYTES = 256;
    
    /// <summary>
    /// Packs one command into the pending block and sends that block first when adding would exceed
    /// itsMaximalPhotonPackageSize. With a 1200-byte limit, 1000 bytes pending and a 300-byte
    /// command, the pending block is sent and the command opens the next one. The first command of
    /// a new block is added without a size check, so a single oversized command goes out alone.
    /// </summary>
    public void BlockCommands(int theType, byte[] theBytes)
    {
        if (!GetIsConnected())
        {
            return;
        }

        byte[] aCommandBytes;

        if (theBytes.Length >= COMPRESS_THRESHOLD_BYTES)
        {
            aCommandBytes = CompressionManager.Compress(theBytes);
        }
        else
        {
            aCommandBytes = theBytes;
        }

        if (itsNetWorkMessageByteArrays == null)
        {
            itsNetWorkMessageByteArrays = new TTNetworkMessageByteArrays();
            itsNetWorkMessageByteArrays.AddCommand(theType, aCommandBytes);
            itsCurrentNumberOfBytes += aCommandBytes.Length;
        }
        else
        {
            if (itsCurrentNumberOfBytes + aCommandBytes.Length > itsPhotonManager.itsMaximalPhotonPackageSize)
            {
                SendCommandBlock(false);
                itsNetWorkMessageByteArrays.AddCommand(theType, aCommandBytes);
                itsCurrentNumberOfBytes += aCommandBytes.Length;
            }
            else
            {
                itsNetWorkMessageByteArrays.AddCommand(theType, aCommandBytes);
                itsCurrentNumberOfBytes += aCommandBytes.Length;
            }
        }
    }

    /// <summary>
    /// Does nothing for a missing or empty block. While disconnected it discards the block and
    /// resets the counter without sending. Otherwise it sends the block as C2S_LineCommandBlock and
    /// starts an empty one.
    /// </summary>
    private void SendCommandBlock(bool theAutoSend = false)
    {
        if (itsNetWorkMessageByteArrays == null)
        {
            return;
        }

        if (itsNetWorkMessageByteArrays.itsTypes.Count == 0)
        {
            return;
        }

        if (!GetIsConnected())
        {
            itsNetWorkMessageByteArrays = null;
            itsCurrentNumberOfBytes = 0;
            return;
        }

        NetworkDataConverter aConverter = new NetworkDataConverter();

        SendMessage(TTNetwork.NetworkMessageType.C2S_LineCommandBlock, itsNetWorkMessageByteArrays.GetBytes(aConverter, true),
            "Sent C2S_LineCommandBlock ", "cs");

        itsNetWorkMessageByteArrays = new TTNetworkMessageByteArrays();
        itsCurrentNumberOfBytes = 0;
    }

    /// <summary>
    /// Dispatch compares exact runtime types, so a subclass of any listed command matches nothing,
    /// and unlisted command types are dropped without a message. Line, animation and node-delete
    /// commands are packed into the block, while create and include-file commands are sent at once
    /// as their own messages.
    /// </summary>
    public void SendDrawCommand(TTDrawCommandBase theDrawCommand)
    {
        if (!GetIsConnected())
        {
            return;
        }

        NetworkDataConverter aConverter = itsSendConverter;
        aConverter.ResetToStart();

        if (theDrawCommand.GetType() == typeof(TTDrawCommandAnimationAdd))
        {
            BlockCommands(TTNetwork.NetworkMessageType.C2S_AddDrawCommandAnimationAdd, theDrawCommand.GetBytes(aConverter, true));
        }
        else if (theDrawCommand.GetType() == typeof(TTDrawCommandAnimationDelete))
        {
            BlockCommands(TTNetwork.NetworkMessageType.C2S_AddDrawCommandAnimationDelete, theDrawCommand.GetBytes(aConverter, true));
        }
        else if (theDrawCommand.GetType() == typeof(TTDrawCommandIncludeFile))
        {
            // The include-file command is serialized with a new converter rather than the shared
            // one.
            SendMessage(TTNetwork.NetworkMessageType.C2S_AddDrawCommandIncludeFile,
                theDrawCommand.GetBytes(new NetworkDataConverter(), true),
                "Sent C2S_AddDrawCommandIncludeFile ", "cs");
        }
        else if (theDrawCommand.GetType() == typeof(TTDrawCommandLineAddPoint))
        {
            BlockCommands(TTNetwork.NetworkMessageType.C2S_AddDrawCommandLineAddPoint, theDrawCommand.GetBytes(aConverter, true));
        }
        else if (theDrawCommand.GetType() == typeof(TTDrawCommandLineFinish))
        {
            BlockCommands(TTNetwork.NetworkMessageType.C2S_AddDrawCommandLineFinish, theDrawCommand.GetBytes(aConverter, true));
        }
        else if (theDrawCommand.GetType() == typeof(TTDrawCommandLineInit))
        {
            BlockCommands(TTNetwork.NetworkMessageType.C2S_AddDrawCommandLineInit, theDrawCommand.GetBytes(aConverter, true));
        }
        else if (theDrawCommand.GetType() == typeof(TTDrawCommandNodeCreateGroup))
        {
            SendMessage(TTNetwork.NetworkMessageType.C2S_AddDrawCommandNodeCreateGroup, theDrawCommand.GetBytes(aConverter, true),
                "Sent C2S_AddDrawCommandNodeCreateGroup: " + theDrawCommand.GetNodeID(), "cs");
        }
        else if (theDrawCommand.GetType() == typeof(TTDrawCommandNodeCreateImage))
        {
            SendMessage(TTNetwork.NetworkMessageType.C2S_AddDrawCommandNodeCreateImage, theDrawCommand.GetBytes(aConverter, true),
                "Sent C2S_AddDrawCommandNodeCreateImage ", "cs");
        }
        else if (theDrawCommand.GetType() == typeof(TTDrawCommandNodeCreateLayer))
        {
            SendMessage(TTNetwork.NetworkMessageType.C2S_AddDrawCommandNodeCreateLayer, theDrawCommand.GetBytes(aConverter, true),
                "Sent C2S_AddDrawCommandNodeCreateLayer: " + theDrawCommand.GetNodeID(), "cs");
        }
        else if (theDrawCommand.GetType() == typeof(TTDrawCommandNodeCreateViewport))
        {
            SendMessage(TTNetwork.NetworkMessageType.C2S_AddDrawCommandNodeCreateViewport, theDrawCommand.GetBytes(aConverter, true),
                "Sent C2S_AddDrawCommandNodeCreateViewport ", "cs");
        }
        else if (theDrawCommand.GetType() == typeof(TTDrawCommandNodeDelete))
        {
            BlockCommands(TTNetwork.NetworkMessageType.C2S_AddDrawCommandNodeDelete, theDrawCommand.GetBytes(aConverter, true));
        }
    }

    /// <summary>
    /// The Contains check keeps each node in the queue once; later changes before the next fine
    /// slot need no new entry, because the flush reads the node's current transform.
    /// </summary>
    public void EnqueueNodeSyncTransform(TTSceneGraphNode theNode)
    {
        if (!GetIsConnected())
        {
            return;
        }

        if (!itsNodeSyncTransformMessages.Contains(theNode))
        {
            itsNodeSyncTransformMessages.Add(theNode);
        }
    }

    public void EnqueueNodeSyncAlpha(TTSceneGraphNode theNode)
    {
        if (!GetIsConnected())
        {
            return;
        }

        if (!itsNodeSyncAlphaMessages.Contains(theNode))
        {
            itsNodeSyncAlphaMessages.Add(theNode);
        }
    }

    public void EnqueueNodeSyncDepth(TTSceneGraphNode theNode)
    {
        if (!GetIsConnected())
        {
            return;
        }

        if (!itsNodeSyncDepthMessages.Contains(theNode))
        {
            itsNodeSyncDepthMessages.Add(theNode);
        }
    }

    public void EnqueueNodeSyncAnimationSpeed(TTSceneGraphAnimation theAnimation)
    {
        if (!GetIsConnected())
        {
            return;
        }

        if (!itsNodeSyncAnimationSpeedMessages.Contains(theAnimation))
        {
            itsNodeSyncAnimationSpeedMessages.Add(theAnimation);
        }
    }

    /// <summary>
    /// Adds each animation not already queued; the whole queue later goes out as one offset
    /// message.
    /// </summary>
    public void EnqueueNodeSyncAnimationOffset(List<TTSceneGraphAnimation> theAnimations)
    {
        if (!GetIsConnected())
        {
            return;
        }

        foreach (TTSceneGraphAnimation anAnimation in theAnimations)
        {
            if (!itsNodeSyncAnimationOffsetMessages.Contains(anAnimation))
            {
                itsNodeSyncAnimationOffsetMessages.Add(anAnimation);
            }
        }
    }

    /// <summary>
    /// Sends local position, the full local rotation quaternion and only the x component of local
    /// scale, so the receiver sees one scale value. A node without a transform sends nothing. The
    /// send time comes from real time since startup, converted by ToSendTimeMs, and the message is
    /// packed into the command block.
    /// </summary>
    public void SendNodeSyncTransform(TTSceneGraphNode theNode, bool allowSmoothing = false, bool rest = false)
    {
        if (!GetIsConnected())
        {
            return;
        }

        TTNetworkMessageNodeSyncTransform aMessage = new TTNetworkMessageNodeSyncTransform();
        var aNodeTransform = theNode.GetTransform();
        if (aNodeTransform == null)
        {
            return;
        }
        aMessage.itsNodeID = theNode.GetID();
        aMessage.itsPositionX = aNodeTransform.localPosition.x;
        aMessage.itsPositionY = aNodeTransform.localPosition.y;
        aMessage.itsPositionZ = aNodeTransform.localPosition.z;
        aMessage.itsRotationX = aNodeTransform.localRotation.x;
        aMessage.itsRotationY = aNodeTransform.localRotation.y;
        aMessage.itsRotationZ = aNodeTransform.localRotation.z;
        aMessage.itsRotationW = aNodeTransform.localRotation.w;
        aMessage.itsScale = aNodeTransform.localScale.x;
        aMessage.itsAllowSmoothing = allowSmoothing;
        aMessage.itsHasSendTime = true;
        aMessage.itsSendTimeMs = TTNetworkMessageNodeSyncTransform.ToSendTimeMs(Time.realtimeSinceStartupAsDouble);
        aMessage.itsRest = rest;

        NetworkDataConverter aConverter = new NetworkDataConverter();
        BlockCommands(TTNetwork.NetworkMessageType.C2S_NodeSyncTransform, aMessage.GetBytes(aConverter));
    }

    /// <summary>
    /// Sends the node's local alpha, not an inherited one, packed into the command block.
    /// </summary>
    public void SendNodeSyncAlpha(TTSceneGraphNode theNode)
    {
        if (!GetIsConnected())
        {
            return;
        }

        TTNetworkMessageNodeSyncAlpha aMessage = new TTNetworkMessageNodeSyncAlpha();
        aMessage.itsNodeID = theNode.GetID();
        aMessage.itsAlpha = theNode.GetAlphaLocal();

        NetworkDataConverter aConverter = new NetworkDataConverter();
        BlockCommands(TTNetwork.NetworkMessageType.C2S_NodeSyncAlpha, aMessage.GetBytes(aConverter));
    }

    public void SendNodeSyncDepth(TTSceneGraphNode theNode)
    {
        if (!GetIsConnected())
        {
            return;
        }

        TTNetworkMessageNodeSyncDepth aMessage = new TTNetworkMessageNodeSyncDepth();
        aMessage.itsNodeID = theNode.GetID();
        aMessage.itsDepth = theNode.GetDepth();

        NetworkDataConverter aConverter = new NetworkDataConverter();
        BlockCommands(TTNetwork.NetworkMessageType.C2S_NodeSyncDepth, aMessage.GetBytes(aConverter));
    }

    /// <summary>
    /// The ID is the animation's own ID, and the value is its local speed.
    /// </summary>
    public void SendNodeSyncAnimationSpeed(TTSceneGraphAnimation theAnimation)
    {
        if (!GetIsConnected())
        {
            return;
        }

        TTNetworkMessageNodeSyncAnimationSpeed aMessage = new TTNetworkMessageNodeSyncAnimationSpeed();
        aMessage.itsNodeID = theAnimation.GetID();
        aMessage.itsAnimationSpeed = theAnimation.GetAnimationSpeedLocal();

        NetworkDataConverter aConverter = new NetworkDataConverter();
        BlockCommands(TTNetwork.NetworkMessageType.C2S_NodeSyncAnimationSpeed, aMessage.GetBytes(aConverter));
    }

    /// <summary>
    /// Queues the layer once; the visible point count is read when the coarse slot flushes it.
    /// </summary>
    public void EnqueueLayerSetPointCount(TTSceneGraphLayer theLayer)
    {
        if (!GetIsConnected())
        {
            return;
        }

        if (!itsLayerSetPointCountMessages.Contains(theLayer))
        {
            itsLayerSetPointCountMessages.Add(theLayer);
        }
    }

    /// <summary>
    /// Sent as a standalone message with the layer ID as a string, not through the command block.
    /// </summary>
    public void SendLayerSetPointCount(TTSceneGraphLayer theLayer, int thePointCount)
    {
        if (!GetIsConnected())
        {
            return;
        }

        TTNetworkMessageLayerSetPointCount aMessage = new TTNetworkMessageLayerSetPointCount();
        aMessage.itsNodeID = theLayer.GetID().ToString();
        aMessage.itsPointCount = thePointCount;
        
        NetworkDataConverter aConverter = new NetworkDataConverter();
        SendMessage(TTNetwork.NetworkMessageType.C2S_LayerSetPointCount, aMessage.GetBytes(aConverter), "Sent C2S_LayerSetPointCount ", "cs");
    }

    /// <summary>
    /// Every node's ID is sent as given, without the ancestor filtering that SendNodesLock applies;
    /// the sender is identified by GetIP.
    /// </summary>
    public void SendNodesFreeze(List<TTSceneGraphNode> theNodes, bool theFreeze)
    {
        if (!GetIsConnected())
        {
            return;
        }
        
        List<Guid> aNodeIndices = new List<Guid>();

        foreach (TTSceneGraphNode aNode in theNodes)
        {
            aNodeIndices.Add(aNode.GetID());
        }

        var aMessage = new TTNetworkMessageNodeFreeze();
        aMessage.itsNodeIDs = aNodeIndices;
        aMessage.itsNetworkID = GetIP();
        aMessage.itsFreeze = theFreeze;

        NetworkDataConverter aConverter = new NetworkDataConverter();


        SendMessage(TTNetwork.NetworkMessageType.C2S_NodesFreeze, aMessage.GetBytes(aConverter), "Sent C2S_NodesFreeze ", "cs");
    }
    /// <summary>
    /// Latest list passed to EnqueueNodesLock. The list is reused between calls and kept after
    /// sending; only the dirty flag says whether it still needs to go out.
    /// </summary>
    private List<TTSceneGraphNode> itsPendingNodesLock;
    private bool itsPendingNodesLockDirty;
    /// <summary>
    /// Set by the received lock handlers and cleared by DrainReceivedLocks, ExitSession and
    /// HandleEventClientStop; while false, UpdateMethod skips lock draining entirely.
    /// </summary>
    private bool itsLockCoalesceDirty;

    /// <summary>
    /// Coalesced variant of SendNodesLock: stores the latest theNodes in a
    /// pending buffer that's flushed at the next coarse-cadence slot
    /// (DrainPendingNodesLock), so only the final state reaches the wire.
    /// </summary>
    public void EnqueueNodesLock(List<TTSceneGraphNode> theNodes)
    {
        // Copies the contents, so the caller may change its own list afterwards. An empty list
        // still marks the buffer dirty and is sent at the next drain as a lock message with no
        // node IDs.
        if (!GetIsConnected())
        {
            return;
        }

        if (itsPendingNodesLock == null)
        {
            itsPendingNodesLock = new List<TTSceneGraphNode>(theNodes.Count);
        }
        else
        {
            itsPendingNodesLock.Clear();
        }
        itsPendingNodesLock.AddRange(theNodes);
        itsPendingNodesLockDirty = true;
    }

    /// <summary>
    /// Only the flag is reset after sending; the list keeps its contents until the next
    /// EnqueueNodesLock clears it.
    /// </summary>
    private void DrainPendingNodesLock()
    {
        if (itsPendingNodesLockDirty)
        {
            SendNodesLock(itsPendingNodesLock);
            itsPendingNodesLockDirty = false;
        }
    }

    /// <summary>
    /// Decodes each stored payload only now, so each sender raises at most one lock event and one
    /// lock-active event per drain, carrying its newest payload. Lock events fire before
    /// lock-active events. The order across senders follows dictionary iteration, which this code
    /// does not fix.
    /// </summary>
    private void DrainReceivedLocks()
    {
        if (!itsLockCoalesceDirty)
        {
            return;
        }

        itsLockCoalesceDirty = false;

        if (itsLatestNodeLockRaw.Count > 0)
        {
            foreach (byte[] aRaw in itsLatestNodeLockRaw.Values)
            {
                var aMessage = TTNetworkMessageNodeLock.Decode(new NetworkDataConverter(aRaw));
                EventReceivedMessageNodeLock?.Invoke(aMessage);
            }
            itsLatestNodeLockRaw.Clear();
        }

        if (itsLatestNodeLockActiveRaw.Count > 0)
        {
            foreach (byte[] aRaw in itsLatestNodeLockActiveRaw.Values)
            {
                var aMessage = TTNetworkMessageNodeLockActive.Decode(new NetworkDataConverter(aRaw));
                EventReceivedMessageNodeLockActive?.Invoke(aMessage);
            }
            itsLatestNodeLockActiveRaw.Clear();
        }
    }

    // this method assumes that nobody will ever send the content of a group and the group itself in the same message (lock/unlock)!
    public void SendNodesLock(List<TTSceneGraphNode> theNodes)
    {
        if (!GetIsConnected())
        {
            return;
        }

        // filter node indices - only the highest layer made it into the list, not the content of the layer
        List<Guid> aNodeIndices = new List<Guid>();
        HashSet<TTSceneGraphNode> aNodeSet = new HashSet<TTSceneGraphNode>(theNodes);

        foreach (TTSceneGraphNode aNode in theNodes)
        {
            // filter content of a group if the group itself is in here too
            bool aNodeIsInTheList = false;
            TTSceneGraphNode aTmpNode = aNode.GetParent();

            while (aTmpNode != null)
            {
                if (aNodeSet.Contains(aTmpNode))
                {
                    aNodeIsInTheList = true;
                    break;
                }
                
                aTmpNode = aTmpNode.GetParent();
            }

            if (!aNodeIsInTheList)
            {
                aNodeIndices.Add(aNode.GetID());
            }
        }
        
        var aMessage = new TTNetworkMessageNodeLock();
        aMessage.itsNodeIDs = aNodeIndices;
        aMessage.itsNetworkID = GetIP();

        NetworkDataConverter aConverter = new NetworkDataConverter();


        SendMessage(TTNetwork.NetworkMessageType.C2S_NodeLock, aMessage.GetBytes(aConverter), "Sent C2S_NodeLock ", "cs");
    }

    // this method assumes that nobody will ever send the content of a group and the group itself in the same message (lock/unlock)!
    public void SendNodesLockActive(List<TTSceneGraphNode> theNodes)
    {
        if (!GetIsConnected())
        {
            return;
        }

        // filter node indices - only the highest layer made it into the list, not the content of the layer
        List<Guid> aNodeIndices = new List<Guid>();
        HashSet<TTSceneGraphNode> aNodeSet = new HashSet<TTSceneGraphNode>(theNodes);

        foreach (TTSceneGraphNode aNode in theNodes)
        {
            // filter content of a group if the group itself is in here too
            bool aNodeIsInTheList = false;
            TTSceneGraphNode aTmpNode = aNode.GetParent();

            while (aTmpNode != null)
            {
                if (aNodeSet.Contains(aTmpNode))
                {
                    aNodeIsInTheList = true;
                    break;
                }
                
                aTmpNode = aTmpNode.GetParent();
            }

            if (!aNodeIsInTheList)
            {
                aNodeIndices.Add(aNode.GetID());
            }
        }
        
        var aMessage = new TTNetworkMessageNodeLockActive();
        aMessage.itsNodeIDs = aNodeIndices;
        aMessage.itsNetworkID = TTNetwork.GetNetworkID();

        NetworkDataConverter aConverter = new NetworkDataConverter();


        SendMessage(TTNetwork.NetworkMessageType.C2S_NodeLockActive, aMessage.GetBytes(aConverter), "Sent C2S_NodeLockActive ", "cs");
    }
    /// <summary>
    /// Sent at once as its own message, carrying one node ID and the bake flag.
    /// </summary>
    public void SendNodeBake(Guid theNodeID, bool theBake)
    {
        if (!GetIsConnected())
        {
            return;
        }

        var aMessage = new TTNetworkMessageNodeBake();
        aMessage.itsNodeID = theNodeID;
        aMessage.itsBake = theBake;

        NetworkDataConverter aConverter = new NetworkDataConverter();


        SendMessage(TTNetwork.NetworkMessageType.C2S_NodeBake, aMessage.GetBytes(aConverter), "Sent C2S_NodeBake ", "cs");
    }

    /// <summary>
    /// Sends the canvas width and aspect ratio as their own message.
    /// </summary>
    public void SendCanvasChanged(int theCanvasWidth, float theCanvasAspect)
    {
        if (!GetIsConnected())
        {
            return;
        }

        TTNetworkMessageCanvasChanged aMessage = new TTNetworkMessageCanvasChanged();
        aMessage.itsCanvasWidth = theCanvasWidth;
        aMessage.itsCanvasAspect = theCanvasAspect;

        NetworkDataConverter aConverter = new NetworkDataConverter();
        SendMessage(TTNetwork.NetworkMessageType.C2S_CanvasChanged, aMessage.GetBytes(aConverter), "Sent C2S_CanvasChanged ", "cs");
    }

    /// <summary>
    /// Logged under the "crs" category, the same category as the animation time syncs.
    /// </summary>
    public void SendTimeSync(float theTime)
    {
        if (!GetIsConnected())
        {
            return;
        }

        var aMessage = new TTNetworkMessageFloat();
        aMessage.itsFloat = theTime;

        NetworkDataConverter aConverter = new NetworkDataConverter();


        SendMessage(TTNetwork.NetworkMessageType.C2S_TimeSync, aMessage.GetBytes(aConverter), "Sent C2S_TimeSync ", "crs");
    }

    /// <summary>
    /// Returns early on an empty dictionary, even before the connection check. Times are keyed by
    /// each animation's own ID string and split into messages of at most 100 entries. 250
    /// animations go out as 100, 100 and 50, and exactly 100 takes the single-message path.
    /// </summary>
    public void SendAnimationsTimeSync(Dictionary<Guid, TTSceneGraphAnimation> theAnimations)
    {
        if (theAnimations.Count == 0)
        {
            return;
        }

        if (!GetIsConnected())
        {
            return;
        }

        // Maximum animations per batch
        const int MAX_BATCH_SIZE = 100;
        
        if (theAnimations.Count <= MAX_BATCH_SIZE)
        {
            // small batch, send directly
            var aAnimationTimes = new Dictionary<string, float>();
            foreach (var kvp in theAnimations)
            {
                TTSceneGraphAnimation anAnimation = kvp.Value;
                aAnimationTimes.Add(anAnimation.GetID().ToString(), anAnimation.GetAnimationTimeCurrent());
            }
            
            SendAnimationsTimeSyncBatch(aAnimationTimes);
        }
        else
        {
            var aBatch = new Dictionary<string, float>();
            
            foreach (var kvp in theAnimations)
            {
                TTSceneGraphAnimation anAnimation = kvp.Value;
                aBatch.Add(anAnimation.GetID().ToString(), anAnimation.GetAnimationTimeCurrent());
                
                if (aBatch.Count >= MAX_BATCH_SIZE)
                {
                    SendAnimationsTimeSyncBatch(aBatch);
                    aBatch = new Dictionary<string, float>();
                }
            }
            
            if (aBatch.Count > 0)
            {
                SendAnimationsTimeSyncBatch(aBatch);
            }
        }
    }

    /// <summary>
    /// Sends a batch of animation time sync messages
    /// </summary>
    /// <param name="theAnimationTimes">Dictionary of animation times to sync</param>
    private void SendAnimationsTimeSyncBatch(Dictionary<string, float> theAnimationTimes)
    {
        var aMessage = new TTNetworkMessageAnimationsSyncTime();
        aMessage.itsAnimationTimes = theAnimationTimes;

        NetworkDataConverter aConverter = new NetworkDataConverter();
        SendMessage(TTNetwork.NetworkMessageType.C2S_AnimationTimesSync, aMessage.GetBytes(aConverter), null, "crs");
    }


    /// <summary>
    /// Unlike the dictionary overload, this sends everything in one message with no batching and
    /// logs each send.
    /// </summary>
    public void SendAnimationsTimeSync(List<TTSceneGraphAnimation> theAnimations)
    {
        if (theAnimations.Count == 0)
        {
            return;
        }

        if (!GetIsConnected())
        {
            return;
        }

        var aAnimationTimes = new Dictionary<string, float>();

        foreach (TTSceneGraphAnimation anAnimation in theAnimations)
        {
            aAnimationTimes.Add(anAnimation.GetID().ToString(), anAnimation.GetAnimationTimeCurrent());
        }

        var aMessage = new TTNetworkMessageAnimationsSyncTime();
        aMessage.itsAnimationTimes = aAnimationTimes;

        NetworkDataConverter aConverter = new NetworkDataConverter();


        SendMessage(TTNetwork.NetworkMessageType.C2S_AnimationTimesSync, aMessage.GetBytes(aConverter), "Sent C2S_AnimationTimesSync ", "crs");
    }
    /// <summary>
    /// Applies the same play flag to every listed animations node; each node's ID string is the
    /// key.
    /// </summary>
    public void SendAnimationPlayPause(List<TTSceneGraphAnimations> theAnimationNodes, bool thePlay)
    {
        if (!GetIsConnected())
        {
            return;
        }

        var aPlayPauses = new Dictionary<string, bool>();

        foreach (TTSceneGraphAnimations anAnimationNode in theAnimationNodes)
        {
            aPlayPauses.Add(anAnimationNode.GetID().ToString(), thePlay);
        }

        var aMessage = new TTNetworkMessageAnimationsPlayPause();
        aMessage.itsPlayPauseValues = aPlayPauses;

        NetworkDataConverter aConverter = new NetworkDataConverter();


        SendMessage(TTNetwork.NetworkMessageType.C2S_AnimationsPlayPause, aMessage.GetBytes(aConverter), "Sent C2S_AnimationTimesSync ", "cs");
    }

    /// <summary>
    /// Builds one message mapping each animation ID to its current time offset and packs it into
    /// the command block.
    /// </summary>
    public void SendAnimationOffset(List<TTSceneGraphAnimation> theAnimations)
    {
        if (!GetIsConnected())
        {
            return;
        }

        if (theAnimations.Count == 0)
        {
            return;
        }

        var aOffsets = new Dictionary<Guid, float>();

        foreach (TTSceneGraphAnimation anAnimationNode in theAnimations)
        {
            aOffsets.Add(anAnimationNode.GetID(), anAnimationNode.GetAnimationTimeOffset());
        }

        var aMessage = new TTNetworkMessageAnimationsOffset();
        aMessage.itsOffsets = aOffsets;

        NetworkDataConverter aConverter = new NetworkDataConverter();
        BlockCommands(TTNetwork.NetworkMessageType.C2S_AnimationsOffset, aMessage.GetBytes(aConverter));
    }

    public void EnqueueLinearAnimationStrength(TTSceneGraphAnimations theAnimationsNode)
    {
        if (!GetIsConnected())
        {
            return;
        }

        if (!itsLinearAnimationStrengthMessages.Contains(theAnimationsNode))
        {
            itsLinearAnimationStrengthMessages.Add(theAnimationsNode);
        }
    }

    /// <summary>
    /// The strength is read from the node when this runs, so a coalesced flush sends the latest
    /// value.
    /// </summary>
    public void SendLinearAnimationStrength(TTSceneGraphAnimations theAnimationsNode)
    {
        if (!GetIsConnected())
        {
            return;
        }


        var aMessage = new TTNetworkMessageLinearAnimationStrength();
        aMessage.itsAnimationNodeID = theAnimationsNode.GetID();
        aMessage.itsStrength = theAnimationsNode.GetLinearAnimationStrength();

        NetworkDataConverter aConverter = new NetworkDataConverter();
        BlockCommands(TTNetwork.NetworkMessageType.C2S_AnimationStrengthLinear, aMessage.GetBytes(aConverter));
    }

    /// <summary>
    /// Each node contributes its own current manual-control flag, unlike play/pause, which applies
    /// one flag to all.
    /// </summary>
    public void SendAnimationManualControl(List<TTSceneGraphAnimations> theAnimationNodes)
    {
        if (!GetIsConnected())
        {
            return;
        }

        var aManualControls = new Dictionary<string, bool>();

        foreach (TTSceneGraphAnimations anAnimationNode in theAnimationNodes)
        {
            aManualControls.Add(anAnimationNode.GetID().ToString(), anAnimationNode.GetManualControlEnabled());
        }

        var aMessage = new TTNetworkMessageAnimationsManualControl();
        aMessage.itsManualControls = aManualControls;

        NetworkDataConverter aConverter = new NetworkDataConverter();


        SendMessage(TTNetwork.NetworkMessageType.C2S_AnimationManualControl, aMessage.GetBytes(aConverter), "Sent C2S_AnimationManualControl ", "cs");
    }

    public void SendChangeBackgroundColor(Color theColor)
    {
        if (!GetIsConnected())
        {
            return;
        }

        var aMessage = new TTNetworkMessageColor();
        aMessage.SetColor(theColor);

        NetworkDataConverter aConverter = new NetworkDataConverter();


        SendMessage(TTNetwork.NetworkMessageType.C2S_BackgroundColor, aMessage.GetBytes(aConverter), "Sent C2S_BackgroundColor ", "cs");
    }
    
    /// <summary>
    /// The finger ID together with this client's network ID identifies the trail on receivers;
    /// destroy and set-position use the same pair.
    /// </summary>
    public void SendAimTrailCreate(int theFingerID)
    {
        if (!GetIsConnected())
        {
            return;
        }

        var aMessage = new TTNetworkMessageAimTrailCreate();
        aMessage.itsFingerID = theFingerID;
        aMessage.itsNetworkID = TTNetwork.GetNetworkID();

        NetworkDataConverter aConverter = new NetworkDataConverter();


        SendMessage(TTNetwork.NetworkMessageType.C2S_AimTrailCreate, aMessage.GetBytes(aConverter), "Sent C2S_AimTrailCreate ", "cs");
    }
    
    public void SendAimTrailDestroy(int theFingerID)
    {
        if (!GetIsConnected())
        {
            return;
        }

        var aMessage = new TTNetworkMessageAimTrailDestroy();
        aMessage.itsFingerID = theFingerID;
        aMessage.itsNetworkID = TTNetwork.GetNetworkID();

        NetworkDataConverter aConverter = new NetworkDataConverter();
        

        SendMessage(TTNetwork.NetworkMessageType.C2S_AimTrailDestroy, aMessage.GetBytes(aConverter), "Sent C2S_AimTrailDestroy ", "cs");
    }

    /// <summary>
    /// The brush size sent scales with pressure and camera zoom: brush size 10, pressure 0.5 and
    /// orthographic size 4 give 10 × 0.5 × 4 / 2 = 10. Position updates are packed into the command
    /// block, while create and destroy are sent at once.
    /// </summary>
    public void SendAimTrailSetPosition(int theFingerID, Vector3 thePosition, Color theColor)
    {
        if (!GetIsConnected())
        {
            return;
        }

        var aMessage = new TTNetworkMessageAimTrailSetPosition();
        aMessage.itsFingerID = theFingerID;
        aMessage.itsNetworkID = TTNetwork.GetNetworkID();
        aMessage.SetPosition(thePosition);
        aMessage.SetColor(theColor);
        aMessage.itsBrushSizeTimesPressure = itsData.GetBrushSize() * itsInputPressure.GetPreassureForFinger(theFingerID) * itsCameraManager.GetOrthographicSize() / 2f;

        NetworkDataConverter aConverter = new NetworkDataConverter();


        BlockCommands(TTNetwork.NetworkMessageType.C2S_AimTrailSetPosition, aMessage.GetBytes(aConverter));
    }

    /// <summary>
    /// Builds "old1;new1;old2;new2" and strips the final separator, then sends it as an eDuplicate
    /// big-data message to all with theNodeID as additional data. theNewGuids is read at each index
    /// of theOldGuids, so both lists must have the same length. The receiver string is only a
    /// placeholder text because the message goes to all targets.
    /// </summary>
    public void SendNodeDuplicate(string theNodeID, List<string> theOldGuids, List<string> theNewGuids)
    {
        if (!GetIsConnected())
        {
            return;
        }

        string aMapping = "";
        for (int i = 0; i < theOldGuids.Count; i++)
        {
            aMapping += theOldGuids[i];
            aMapping += ";";
            aMapping += theNewGuids[i];
            aMapping += ";";
        }

        aMapping = aMapping.Remove(aMapping.Length - 1);
        Byte[] aData = Encoding.ASCII.GetBytes(aMapping);

        SendBigData(TTNetworkMessageBigData.eBigDataType.eDuplicate, "IP not neccessarry, sending to all", aData, theNodeID, true);
    }
    
    #endregion End outgoing
    
    #region Incoming Messages
    /// <summary>
    /// Payload is "&lt;name&gt;,&lt;id&gt;". When the ID is this client's own, the message is the
    /// echo of its own connect: a differing name becomes the session display name, and on TCP the
    /// connected or new-session message is shown here. Any other ID shows that client joining.
    /// </summary>
    private void OnReceivedClientConnected(Byte[] theNetworkMessage)
    {
        TTNetworkMessageString aMessage =
            TTNetworkMessageString.Decode(new NetworkDataConverter(theNetworkMessage));
        string[] aInfoSplit = aMessage.itsString.Split(',');
        string aClientName = aInfoSplit[0];
        string aClientIP = aInfoSplit[1];
        
        Debug.Log("OnReceivedClientConnected: " + aClientName + "/" + aClientIP + "/" + GetIP());

        if (GetIP() == aClientIP)
        {
            if (aClientName != itsNetwork.GetNetworkName())
            {
                itsNetwork.SetSessionDisplayName(aClientName);
            }

            if (!itsPhotonManager.itsEnablePhoton)
            {
                if (itsNetwork.GetNetworkType() == TTNetwork.eNetworkType.eHost)
                {
                    var sMessage = ": <color=#" + TTSceneGraphColorManager.itsColorUser + "> " + aClientName + " </color>";
                    itsNetwork.ShowGuiMessageCombined("MSG_NewSession", sMessage, false, false);
                }
                else
                {
                    var sMessage = ": <color=#" + TTSceneGraphColorManager.itsColorOthers + "> " + itsServerName + " </color>";
                    itsNetwork.ShowGuiMessageCombined("MSG_ConnectedTo", sMessage, true, false);
                }
            }
        }
        else
        {
            var sMessage = "<color=#" + TTSceneGraphColorManager.itsColorOthers + "> " + aClientName + " </color> ";
            itsNetwork.ShowGuiMessageCombined("MSG_HasJoinedSession", sMessage, true, true);
        }

        EventReceivedClientConnected?.Invoke(aClientIP);

        Log("Received S2AC_ClientConnected: " + aClientName, "cr");
    }

    /// <summary>
    /// Invoked when a connected client renames itself. The payload is "<clientID>;<name>".
    /// </summary>
    private void OnClientNameChanged(Byte[] theNetworkMessage)
    {
        TTNetworkMessageString aMessage =
            TTNetworkMessageString.Decode(new NetworkDataConverter(theNetworkMessage));
        string[] aInfoSplit = aMessage.itsString.Split(";");
        if (aInfoSplit.Length < 2)
        {
            return;
        }

        string aClientID = aInfoSplit[0];
        string aClientName = aInfoSplit[1];

        if (aClientID == GetIP())
        {
            itsNetwork.SetSessionDisplayName(aClientName);
        }

        EventReceivedClientNameChanged?.Invoke(aClientID, aClientName);
    }

    /// <summary>
    /// Lets the local server path raise the same rename event without a network message.
    /// </summary>
    public void NotifyNameChanged(string theIP, string theName)
    {
        EventReceivedClientNameChanged?.Invoke(theIP, theName);
    }

    /// <summary>
    /// Payload is "&lt;refusing client&gt;;&lt;deck item&gt;;&lt;reason&gt;". A null string, fewer
    /// than three fields or a non-integer reason is ignored.
    /// </summary>
    private void OnReceivedDeckItemRejected(Byte[] theNetworkMessage)
    {
        var aMessage = TTNetworkMessageString.Decode(new NetworkDataConverter(theNetworkMessage))
            .itsString?.Split(';');
        if (aMessage == null || aMessage.Length < 3) { return; }

        string theRefusingClientID = aMessage[0];
        string theDeckItemID = aMessage[1];
        if (!int.TryParse(aMessage[2], out int theReasonCode)) { return; }

        ShowDeckItemRejectedToast(theRefusingClientID, theDeckItemID, theReasonCode);
    }

    /// <summary>
    /// Entry for the local server path, which shows the same toast without a network message.
    /// </summary>
    public void NotifyDeckItemRejected(string theRefusingClientID, string theDeckItemID, int theReasonCode)
    {
        ShowDeckItemRejectedToast(theRefusingClientID, theDeckItemID, theReasonCode);
    }

    /// <summary>
    /// The details only go to the console; the user sees the same message for every reason code.
    /// </summary>
    private void ShowDeckItemRejectedToast(string theRefusingClientID, string theDeckItemID, int theReasonCode)
    {
        Debug.Log($"[TTNetworkClient] Deck item {theDeckItemID} refused by {theRefusingClientID} (reason {theReasonCode})");

        TTGuiMessageSystem.AddMessageStatic("MSG_DeckItemRejectedBySender");
    }

    /// <summary>
    /// Payload is "&lt;name&gt;,&lt;id&gt;". Any buffered lock payloads from that ID are removed so
    /// a departed client's last lock is not raised at the next drain.
    /// </summary>
    private void OnReceivedClientDisconnected(Byte[] theNetworkMessage)
    {
        TTNetworkMessageString aMessage =
            TTNetworkMessageString.Decode(new NetworkDataConverter(theNetworkMessage));
        var aString = aMessage.itsString.Split(',');
        string aName = aString[0];
        string aClientIP = aString[1];
        
        var sMessage = ": <color=#" + TTSceneGraphColorManager.itsColorOthers + "> " + aName + " </color>";
        itsNetwork.ShowGuiMessageCombined("MSG_ClientDisconnected", sMessage, false, false);
        Log("Received S2AC_ClientDisconnected: " + aName, "cr");

        // Drop any pending lock raw for this client.
        itsLatestNodeLockRaw.Remove(aClientIP);
        itsLatestNodeLockActiveRaw.Remove(aClientIP);

        EventReceivedClientDisconnected?.Invoke(aClientIP);
    }

    /// <summary>
    /// Invokes the event without the null check and log condition used by the other draw-command
    /// handlers.
    /// </summary>
    private void OnReceivedDrawCommandAnimationAdd(Byte[] theNetworkMessage)
    {
        TTDrawCommandAnimationAdd aDrawCommand =
            TTDrawCommandAnimationAdd.Decode(new NetworkDataConverter(theNetworkMessage), true);

        Debug.Log("itsLinearAnimationStrength of drawCommand: " + aDrawCommand.itsLinearAnimationStrength);
        Log("Received S2AC_AddDrawCommandAnimationAdd: ", "cr");
        
        EventReceivedDrawCommand?.Invoke(aDrawCommand);
    }

    private void OnReceivedDrawCommandAnimationDelete(Byte[] theNetworkMessage)
    {
        TTDrawCommandAnimationDelete aDrawCommand =
            TTDrawCommandAnimationDelete.Decode(new NetworkDataConverter(theNetworkMessage), true);

        if (EventReceivedDrawCommand != null)
        {
            Log("Received S2AC_AddDrawCommandAnimationDelete: ", "cr");
            EventReceivedDrawCommand(aDrawCommand);
        }
    }

    private void OnReceivedDrawCommandIncludeFile(Byte[] theNetworkMessage)
    {
        TTDrawCommandIncludeFile aDrawCommand =
            TTDrawCommandIncludeFile.Decode(new NetworkDataConverter(theNetworkMessage), true);

        if (EventReceivedDrawCommand != null)
        {
            Log("Received S2AC_AddDrawCommandIncludeFile: ", "cr");
            EventReceivedDrawCommand(aDrawCommand);
        }
    }

    /// <summary>
    /// Reached only through ProcessCommandBlockEntry, with a buffer already decompressed when
    /// needed; the line finish and line init handlers below are reached the same way.
    /// </summary>
    private void OnReceivedDrawCommandLineAddPoint(Byte[] theNetworkMessage)
    {
        TTDrawCommandLineAddPoint aDrawCommandLineAddPoint =
            TTDrawCommandLineAddPoint.Decode(new NetworkDataConverter(theNetworkMessage), true);

        if (EventReceivedDrawCommand != null)
        {
            Log("Received S2AC_AddDrawCommandLineAddPoint: ", "cr");
            EventReceivedDrawCommand(aDrawCommandLineAddPoint);
        }
    }

    private void OnReceivedDrawCommandLineFinish(Byte[] theNetworkMessage)
    {
        TTDrawCommandLineFinish aDrawCommandLineFinish =
            TTDrawCommandLineFinish.Decode(new NetworkDataConverter(theNetworkMessage), true);

        if (EventReceivedDrawCommand != null)
        {
            Log("Received S2AC_AddDrawCommandLineFinish: ", "cr");
            EventReceivedDrawCommand(aDrawCommandLineFinish);
        }
    }

    private void OnReceivedDrawCommandLineInit(Byte[] theNetworkMessage)
    {
        TTDrawCommandLineInit aDrawCommandLineInit =
            TTDrawCommandLineInit.Decode(new NetworkDataConverter(theNetworkMessage), true);

        if (EventReceivedDrawCommand != null)
        {
            Log("Received S2AC_AddDrawCommandLineInit: ", "cr");
            EventReceivedDrawCommand(aDrawCommandLineInit);
        }
    }

    private void OnReceivedDrawCommandCreateGroup(Byte[] theNetworkMessage)
    {
        TTDrawCommandNodeCreateGroup aDrawCommand =
            TTDrawCommandNodeCreateGroup.Decode(new NetworkDataConverter(theNetworkMessage), true);

        if (EventReceivedDrawCommand != null)
        {
            Log("Received S2AC_AddDrawCommandNodeCreateGroup: " + aDrawCommand.GetNodeID(), "cr");
            EventReceivedDrawCommand(aDrawCommand);
        }
    }

    private void OnReceivedDrawCommandCreateImage(Byte[] theNetworkMessage)
    {
        TTDrawCommandNodeCreateImage aDrawCommandNodeCreateImage =
            TTDrawCommandNodeCreateImage.Decode(new NetworkDataConverter(theNetworkMessage), true);

        if (EventReceivedDrawCommand != null)
        {
            Log("Received S2AC_AddDrawCommandNodeCreateImage: ", "cr");
            EventReceivedDrawCommand(aDrawCommandNodeCreateImage);
        }
    }

    private void OnReceivedDrawCommandCreateLayer(Byte[] theNetworkMessage)
    {
        TTDrawCommandNodeCreateLayer aDrawCommand =
            TTDrawCommandNodeCreateLayer.Decode(new NetworkDataConverter(theNetworkMessage), true);

        if (EventReceivedDrawCommand != null)
        {
            Log("Received S2AC_AddDrawCommandNodeCreateLayer: " + aDrawCommand.GetNodeID(), "cr");
            EventReceivedDrawCommand(aDrawCommand);
        }
    }

    private void OnReceivedDrawCommandCreateViewport(Byte[] theNetworkMessage)
    {
        TTDrawCommandNodeCreateViewport aDrawCommand =
            TTDrawCommandNodeCreateViewport.Decode(new NetworkDataConverter(theNetworkMessage), true);

        if (EventReceivedDrawCommand != null)
        {
            Log("Received S2AC_AddDrawCommandNodeCreateViewport: ", "cr");
            EventReceivedDrawCommand(aDrawCommand);
        }
    }

    private void OnReceivedDrawCommandNodeDelete(Byte[] theNetworkMessage)
    {
        TTDrawCommandNodeDelete aDrawCommandNodeDelete =
            TTDrawCommandNodeDelete.Decode(new NetworkDataConverter(theNetworkMessage), true);

        if (EventReceivedDrawCommand != null)
        {
            Log("Received S2AC_AddDrawCommandNodeDelete: ", "cr");
            EventReceivedDrawCommand(aDrawCommandNodeDelete);
        }
    }

    /// <summary>
    /// Also reached only from a command block, where the sender packed it through
    /// SendNodeSyncTransform.
    /// </summary>
    private void OnReceivedNodeSyncTransform(Byte[] theNetworkMessage)
    {
        TTNetworkMessageNodeSyncTransform aNodeSyncTransform =
            TTNetworkMessageNodeSyncTransform.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageNodeSyncTransform != null)
        {
            Log("Received S2AC_NodeSyncTransform", "cr");
            EventReceivedMessageNodeSyncTransform(aNodeSyncTransform);
        }
    }

    private void OnReceivedNodeSyncAlpha(Byte[] theNetworkMessage)
    {
        TTNetworkMessageNodeSyncAlpha aNodeSyncAlpha =
            TTNetworkMessageNodeSyncAlpha.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageNodeSyncAlpha != null)
        {
            Log("Received S2AC_NodeSyncAlpha", "cr");
            EventReceivedMessageNodeSyncAlpha?.Invoke(aNodeSyncAlpha);
        }
    }

    private void OnReceivedNodeSyncDepth(Byte[] theNetworkMessage)
    {
        TTNetworkMessageNodeSyncDepth aNodeSyncDepth =
            TTNetworkMessageNodeSyncDepth.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageNodeSyncDepth != null)
        {
            Log("Received S2AC_NodeSyncDepth", "cr");
            EventReceivedMessageNodeSyncDepth(aNodeSyncDepth);
        }
    }

    private void OnReceivedNodeSyncAnimationSpeed(Byte[] theNetworkMessage)
    {
        TTNetworkMessageNodeSyncAnimationSpeed aNodeSyncAnimationSpeed =
            TTNetworkMessageNodeSyncAnimationSpeed.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageAnimationSpeed != null)
        {
            Log("Received S2AC_NodeSyncAnimationSpeed", "cr");
            EventReceivedMessageAnimationSpeed(aNodeSyncAnimationSpeed);
        }
    }

    /// <summary>
    /// Only the leading string is read, as the sender key, so the message's serialized form must
    /// begin with that ID. Overwriting the entry means a burst of toggles between frames from one
    /// sender produces a single event carrying the last payload.
    /// </summary>
    private void OnReceivedNodeLock(Byte[] theNetworkMessage)
    {
        // Stash latest raw payload per sender; the actual decode + Event fire is
        // deferred to DrainReceivedLocks so a burst of lock toggles collapses to
        // the most recent state per client.
        string aClientID = new NetworkDataConverter(theNetworkMessage).ReadString();
        itsLatestNodeLockRaw[aClientID] = theNetworkMessage;
        itsLockCoalesceDirty = true;

        Log("Received S2AC_NodeLock", "cr");
    }

    private void OnReceivedNodesFreeze(Byte[] theNetworkMessage)
    {
        TTNetworkMessageNodeFreeze aNodeFreeze =
            TTNetworkMessageNodeFreeze.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageNodesFreeze != null)
        {
            Log("Received S2AC_NodesFreeze", "cr");
            EventReceivedMessageNodesFreeze(aNodeFreeze);
        }
    }

    /// <summary>
    /// Entries are handled in the order the sender packed them, so a line's init, points and finish
    /// arrive in sequence. An exception in one entry is logged, and the loop continues with the
    /// next.
    /// </summary>
    private void OnReceivedCommandBlock(Byte[] theNetworkMessage)
    {
        TTNetworkMessageByteArrays aBlockCommandsMessage =
            TTNetworkMessageByteArrays.Decode(new NetworkDataConverter(theNetworkMessage), true);

        // Per-command isolation: a malformed entry inside one block message must not
        // stop remaining commands in the same block from processing.
        for (int i = 0; i < aBlockCommandsMessage.itsTypes.Count; i++)
        {
            try
            {
                int aType = aBlockCommandsMessage.itsTypes[i];
                byte[] aCommandBytes = aBlockCommandsMessage.itsCommands[i];

                ProcessCommandBlockEntry(aType, aCommandBytes);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[TTNetworkClient] Command block entry {i} (type {aBlockCommandsMessage.itsTypes[i]}) threw — skipping: {ex}");
            }
        }
    }

    /// <summary>
    /// Decompresses only entries that carry a gzip header, matching the 256-byte threshold in
    /// BlockCommands. A null or empty buffer is skipped. Types are matched against the C2S
    /// constants the sender packed, on both transports, and types not listed are ignored.
    /// </summary>
    private void ProcessCommandBlockEntry(int theType, byte[] aCommandBytes)
    {
        byte[] aBuffer;
        if (CompressionManager.IsGZipCompressed(aCommandBytes))
        {
            aBuffer = CompressionManager.Decompress(aCommandBytes);
        }
        else
        {
            aBuffer = aCommandBytes; // Use the original data
        }

        if (aBuffer == null || aBuffer.Length == 0)
        {
            return;
        }

        if (theType == TTNetwork.NetworkMessageType.C2S_AddDrawCommandLineAddPoint)
        {
            OnReceivedDrawCommandLineAddPoint(aBuffer);
        }
        else if (theType == TTNetwork.NetworkMessageType.C2S_AddDrawCommandLineFinish)
        {
            OnReceivedDrawCommandLineFinish(aBuffer);
        }
        else if (theType == TTNetwork.NetworkMessageType.C2S_AddDrawCommandLineInit)
        {
            OnReceivedDrawCommandLineInit(aBuffer);
        }
        else if (theType == TTNetwork.NetworkMessageType.C2S_NodeSyncTransform)
        {
            OnReceivedNodeSyncTransform(aBuffer);
        }
        else if (theType == TTNetwork.NetworkMessageType.C2S_NodeSyncAnimationSpeed)
        {
            OnReceivedNodeSyncAnimationSpeed(aBuffer);
        }
        else if (theType == TTNetwork.NetworkMessageType.C2S_AnimationsOffset)
        {
            OnReceivedAnimationOffset(aBuffer);
        }
        else if (theType == TTNetwork.NetworkMessageType.C2S_NodeSyncAlpha)
        {
            OnReceivedNodeSyncAlpha(aBuffer);
        }
        else if (theType == TTNetwork.NetworkMessageType.C2S_NodeSyncDepth)
        {
            OnReceivedNodeSyncDepth(aBuffer);
        }
        else if (theType == TTNetwork.NetworkMessageType.C2S_AddDrawCommandAnimationAdd)
        {
            OnReceivedDrawCommandAnimationAdd(aBuffer);
        }
        else if (theType == TTNetwork.NetworkMessageType.C2S_AddDrawCommandAnimationDelete)
        {
            OnReceivedDrawCommandAnimationDelete(aBuffer);
        }
        else if (theType == TTNetwork.NetworkMessageType.C2S_AddDrawCommandNodeDelete)
        {
            OnReceivedDrawCommandNodeDelete(aBuffer);
        }
        else if (theType == TTNetwork.NetworkMessageType.C2S_AimTrailSetPosition)
        {
            OnReceivedAimTrailSetPosition(aBuffer);
        }
        else if (theType == TTNetwork.NetworkMessageType.C2S_AnimationStrengthLinear)
        {
            OnReceivedAnimationStrength(aBuffer);
        }
    }

    /// <summary>
    /// Buffered per sender like OnReceivedNodeLock, but without a log line.
    /// </summary>
    private void OnReceivedNodeLockActive(Byte[] theNetworkMessage)
    {
        string aClientID = new NetworkDataConverter(theNetworkMessage).ReadString();
        itsLatestNodeLockActiveRaw[aClientID] = theNetworkMessage;
        itsLockCoalesceDirty = true;
    }

    /// <summary>
    /// Decodes the bake message and passes it on unchanged.
    /// </summary>
    private void OnReceivedNodeBake(Byte[] theNetworkMessage)
    {
        TTNetworkMessageNodeBake aNodeLockActive =
            TTNetworkMessageNodeBake.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageNodeBake != null)
        {
            EventReceivedMessageNodeBake(aNodeLockActive);
        }
    }

    private void OnReceivedTimeSync(Byte[] theNetworkMessage)
    {
        TTNetworkMessageFloat aMessage =
            TTNetworkMessageFloat.Decode(new NetworkDataConverter(theNetworkMessage));
        
        EventReceivedMessageTimeSync?.Invoke(aMessage);
    }

    /// <summary>
    /// Always decompresses, since SendMessage always compresses this type. A failed or empty result
    /// drops the message. Both transport branches decode the same way.
    /// </summary>
    private void OnReceivedAnimationTimesSync(Byte[] theNetworkMessage)
    {
        TTNetworkMessageAnimationsSyncTime aMessage = null;
        
        byte[] theNetworkMessageDecompressed = CompressionManager.Decompress(theNetworkMessage);

        if (theNetworkMessageDecompressed == null || theNetworkMessageDecompressed.Length == 0)
        {
            Debug.LogError("[TTNetworkClient] AnimationTimesSync: decompression failed — dropping message");
            return;
        }

        if (itsPhotonManager.itsEnablePhoton)
        {
            aMessage = TTNetworkMessageAnimationsSyncTime.Decode(new NetworkDataConverter(theNetworkMessageDecompressed));
        }
        else
        {
            aMessage = TTNetworkMessageAnimationsSyncTime.Decode(new NetworkDataConverter(theNetworkMessageDecompressed));
        }
        
        if (EventReceivedMessageAnimationsTimeSync != null)
        {
            EventReceivedMessageAnimationsTimeSync(aMessage);
        }
    }

    private void OnReceivedAnimationPlayPause(Byte[] theNetworkMessage)
    {
        TTNetworkMessageAnimationsPlayPause aMessage =
            TTNetworkMessageAnimationsPlayPause.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageAnimationsPlayPause != null)
        {
            Log("Received S2AC_AnimationPlayPause", "cr");
            EventReceivedMessageAnimationsPlayPause(aMessage);
        }
    }

    private void OnReceivedAnimationOffset(Byte[] theNetworkMessage)
    {
        TTNetworkMessageAnimationsOffset aMessage =
            TTNetworkMessageAnimationsOffset.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageAnimationsOffset != null)
        {
            Log("Received S2AC_AnimationOffset", "cr");
            EventReceivedMessageAnimationsOffset(aMessage);
        }
    }

    private void OnReceivedAnimationStrength(Byte[] theNetworkMessage)
    {
        TTNetworkMessageLinearAnimationStrength aMessage =
            TTNetworkMessageLinearAnimationStrength.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageAnimationStrength != null)
        {
            Log("Received S2AC_AnimationStrengthLinear", "cr");
            EventReceivedMessageAnimationStrength(aMessage);
        }
    }

    private void OnReceivedAnimationManualControl(Byte[] theNetworkMessage)
    {
        TTNetworkMessageAnimationsManualControl aMessage =
            TTNetworkMessageAnimationsManualControl.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageAnimationManualControl != null)
        {
            Log("Received S2AC_AnimationManualControl", "cr");
            EventReceivedMessageAnimationManualControl(aMessage);
        }
    }

    private void OnReceivedBackgroundColor(Byte[] theNetworkMessage)
    {
        TTNetworkMessageColor aMessage =
            TTNetworkMessageColor.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageBackgroundColor != null)
        {
            Log("Received S2AC_BackgroundColor", "cr");
            EventReceivedMessageBackgroundColor(aMessage);
        }
    }

    private void OnReceivedAimTrailCreate(Byte[] theNetworkMessage)
    {
        TTNetworkMessageAimTrailCreate aMessage =
            TTNetworkMessageAimTrailCreate.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageAimTrailCreate != null)
        {
            Log("Received S2AC_AimTrailCreate", "cr");
            EventReceivedMessageAimTrailCreate(aMessage);
        }
    }

    private void OnReceivedCanvasChanged(Byte[] theNetworkMessage)
    {
        TTNetworkMessageCanvasChanged aMessage =
            TTNetworkMessageCanvasChanged.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedCanvasChanged != null)
        {
            Log("Received S2AC_CanvasChanged", "cr");
            EventReceivedCanvasChanged(aMessage);
        }
    }

    private void OnReceivedAimTrailDestroy(Byte[] theNetworkMessage)
    {
        TTNetworkMessageAimTrailDestroy aMessage =
            TTNetworkMessageAimTrailDestroy.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageAimTrailDestroy != null)
        {
            Log("Received S2AC_AimTrailDestroy", "cr");
            EventReceivedMessageAimTrailDestroy(aMessage);
        }
    }

    private void OnReceivedAimTrailSetPosition(Byte[] theNetworkMessage)
    {
        TTNetworkMessageAimTrailSetPosition aMessage =
            TTNetworkMessageAimTrailSetPosition.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageAimTrailSetPosition != null)
        {
            Log("Received S2AC_AimTrailSetPosition", "cr");
            EventReceivedMessageAimTrailSetPosition(aMessage);
        }
    }

    private void OnReceivedLayerSetPointCount(Byte[] theNetworkMessage)
    {
        TTNetworkMessageLayerSetPointCount aMessage =
            TTNetworkMessageLayerSetPointCount.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageLayerSetPointCount != null)
        {
            Log("Received S2AC_LayerSetPointCount", "cr");
            EventReceivedMessageLayerSetPointCount(aMessage);
        }
    }


    /// <summary>
    /// Passes the decoded string on as-is; splitting it is left to listeners.
    /// </summary>
    private void OnReceivedClientList(Byte[] theNetworkMessage)
    {
        string aResult = TTNetworkMessageString.Decode(new NetworkDataConverter(theNetworkMessage))
            .itsString;
        Log("Received S2C_SendClientList: " + aResult, "cr");

        EventReceivedClientList?.Invoke(aResult);
    }

    /// <summary>
    /// Last big-data header per sender ID. OnReceivedBigData decodes at once and Decode removes the
    /// entry on every exit path, so an entry lives only during that call.
    /// </summary>
    private Dictionary<string, ISerializable> itsReceivedHeaders = new Dictionary<string, ISerializable>();

    /// <summary>
    /// Stores the header under its sender ID and decodes it immediately.
    /// </summary>
    private void OnReceivedBigData(Byte[] theNetworkMessage)
    {
        TTNetworkMessageBigData aMessageBigData =
            TTNetworkMessageBigData.Decode(new NetworkDataConverter(theNetworkMessage));
        string aSenderIP = aMessageBigData.itsIPSender;
        itsReceivedHeaders[aSenderIP] = aMessageBigData;
        Log("Received BigData: " + aMessageBigData.itsPayloadSize, "cr");
        DecodeBigData(aSenderIP);
    }

    private void OnReceivedMessageReveived(Byte[] theNetworkMessage)
    {
        TTNetworkMessageReceived aMessageReceived =
            TTNetworkMessageReceived.Decode(new NetworkDataConverter(theNetworkMessage));

        if (EventReceivedMessageReceived != null)
        {
            EventReceivedMessageReceived(aMessageReceived);
        }
    }

    /// <summary>
    /// Looks up the stored header and hands the sender ID to Decode, which reads the header again
    /// itself.
    /// </summary>
    private void DecodeBigData(string theSenderIP)
    {
        var aHeader = itsReceivedHeaders[theSenderIP];
        Decode(theSenderIP);
    }

    /// <summary>
    /// Drops this client's own data by a case-insensitive ID comparison. A cloud notification
    /// starts a download whose result arrives in HandleCloudDataDownloaded. Other types decompress
    /// the payload and dispatch by type. A failed decompress does nothing, and the header is
    /// removed in every case.
    /// </summary>
    private void Decode(string theSenderIP)
    {
        TTNetworkMessageBigData aBigDataHeader = itsReceivedHeaders[theSenderIP] as TTNetworkMessageBigData;
        
        // Don't import your own files (self loop prevention in case of full-mesh broadcasts)
        if (string.Equals(aBigDataHeader.itsIPSender, GetIP(), System.StringComparison.OrdinalIgnoreCase))
        {
            itsReceivedHeaders.Remove(theSenderIP);
            return;
        }
        
        // Handle cloud transfer notifications separately
        if (aBigDataHeader.itsBigDataType == TTNetworkMessageBigData.eBigDataType.eCloudTransferNotification)
        {
            if (itsCloudTransfer != null)
            {
                // The JSON fields are the original type, the additional data and the object key
                // set in SendCloudTransferNotification; a new GUID is passed to the download for
                // each notification.
                var aNotification = JsonUtility.FromJson<TTCloudTransfer.CloudTransferNotification>(aBigDataHeader.itsAdditionalData);
                itsCloudTransfer.Download(
                    aNotification.k,
                    (TTNetworkMessageBigData.eBigDataType)aNotification.t,
                    aNotification.d,
                    Guid.NewGuid(),
                    aBigDataHeader.itsIPSender);
            }
            itsReceivedHeaders.Remove(theSenderIP);
            return;
        }
        
        // Split before decompressing; eDeckItem, eDuplicate and eFile read their fields from this
        // array.
        var aAdditional = aBigDataHeader.itsAdditionalData.Split(';');
        
        byte[] aBuffer = CompressionManager.Decompress(aBigDataHeader.itsPayload);

        if (aBuffer != null && aBuffer.Length != 0)
        {
            if (aBigDataHeader.itsBigDataType == TTNetworkMessageBigData.eBigDataType.eDeckItem)
            {
                HandleDeckItemReceive(aAdditional, aBuffer, aBigDataHeader.itsIPSender);
            }
            else if (aBigDataHeader.itsBigDataType == TTNetworkMessageBigData.eBigDataType.eAllSceneData)
            {
                if (TTSceneSyncBundle.HasMagic(aBuffer))
                {
                    HandleTTSBSceneData(aBuffer);
                }
                else
                {
                    Debug.LogError("[TTNetworkClient] eAllSceneData (TCP): payload missing TTSB magic — dropping (mismatched peer?)");
                }
            }
            else if (aBigDataHeader.itsBigDataType == TTNetworkMessageBigData.eBigDataType.eDuplicate)
            {
                // Same pairwise parse as in HandleCloudDataDownloaded: "a;b;c;d" becomes {a→b,
                // c→d}, with the source node ID in the first additional field.
                Guid anID = new Guid(aAdditional[0]);
                string aMapping = Encoding.ASCII.GetString(aBuffer);
                string[] aSplitMap = aMapping.Split(';');
                Dictionary<Guid, Guid> aDictionary = new Dictionary<Guid, Guid>();

                for (int i = 0; i < aSplitMap.Length; i += 2)
                {
                    Guid aGuidOld = new Guid(aSplitMap[i]);
                    Guid aGuidNew = new Guid(aSplitMap[i + 1]);
                    aDictionary.Add(aGuidOld, aGuidNew);
                }

                if (EventReceivedMessageNodeDuplicate != null)
                {
                    EventReceivedMessageNodeDuplicate(anID, aDictionary);
                }
            }
            else if (aBigDataHeader.itsBigDataType == TTNetworkMessageBigData.eBigDataType.eFile)
            {
                string anID = aAdditional[0];
                string aName = aAdditional[1];
                itsDataStore.AddFileFromNetwork(new Guid(anID), aName, aBuffer);
            }
            else
            {
                Debug.LogWarning($"[TTNetworkClient] Unknown big-data type {(int)aBigDataHeader.itsBigDataType} — dropped (mismatched peer or retired type)");
            }
        }

        itsReceivedHeaders.Remove(theSenderIP);
    }
    #endregion

    #region Discovery Events
    /// <summary>
    /// Forwards room-list and broadcast changes as one event; listeners re-read GetFoundSessions.
    /// </summary>
    private void HandleEventBroadcastsChanged()
    {
        EventFoundSessionsChanged?.Invoke();
    }

    /// <summary>
    /// Only shows a message; the found-session list is not changed here.
    /// </summary>
    private void HandleEventServerIsNotBroadcastingAnymore(string theEndPoint)
    {
        itsNetwork.ShowGuiMessage("MSG_ServerWentOffline");
    }
    #endregion

    /// <summary>
    /// Calls the same discovery Stop as StopFindingSessions.
    /// </summary>
    public void StopDiscovery()
    {
        itsNetworkDiscovery.Stop();
    }

    #region Session Events

    /// <summary>
    /// Shows the server-closed message, then ExitSession shows its left-session message for clients
    /// as well.
    /// </summary>
    private void HandleEventSessionClosed()
    {
        Log("Session closed by server", "");
        itsNetwork.ShowGuiMessage("MSG_SessionClosedServer");
        ExitSession();
    }

    /// <summary>
    /// Only informs the user; session state, queues and InSession stay as they are during the
    /// attempt.
    /// </summary>
    private void HandleEventReconnecting(int theAttemptNumber)
    {
        Log("Reconnecting attempt " + theAttemptNumber, "");
        itsNetwork.ShowGuiMessage("MSG_Reconnecting");
    }

    /// <summary>
    /// Only informs the user; the session is not exited here, and exiting is left to the
    /// transport's close event.
    /// </summary>
    private void HandleEventReconnectFailed()
    {
        Log("Reconnection failed", "");
        itsNetwork.ShowGuiMessage("MSG_ReconnectFailed");
    }

    /// <summary>
    /// Raised by both Photon and cloud transfer failures. It drops pending creates and hides the
    /// progress bar before showing the failure message. The shared cloud progress message reference
    /// stays set, and a later SendBigData replaces it once the message system no longer contains
    /// it.
    /// </summary>
    private void HandleEventTransferFailed(Guid theMessageGuid)
    {
        Log("Transfer failed for message " + theMessageGuid, "");
        Debug.LogError($"[TTNetDiag] TRANSFER FAILED: guid={theMessageGuid}, pendingImages={itsDataStore.GetPendingImageCount()}, pendingGroups={itsDataStore.GetPendingGroupCount()}");

        // Drop any partial scene state so the client doesn't end up with a
        // half-applied load.
        itsDataStore.ClearPendingCreates();

        // Hide the in-progress bar first so the failure message doesn't sit
        // above a stale progress entry.
        TTGuiMessageSystem.HideProgressBarMessageStatic();

        itsNetwork.ShowGuiMessage("MSG_TransferFailed");
    }

    #endregion
}
