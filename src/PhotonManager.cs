/*
 * Runs a Photon PUN networking layer: it connects to a region, lists, creates and joins rooms, and
 * carries typed byte payloads between players. CreateSession and ConnectToSession call JoinLobby,
 * which connects and then reaches OnConnectedToMaster and OnJoinedLobby; a host then creates its
 * room, and OnJoinedRoom raises EventConnectedToServer. SendData splits large payloads into chunks
 * and puts them on a realtime queue or a bulk queue, and Update drains each queue at a byte-rate
 * pace through the ReceiveData RPC. On the receiving side, ReceiveData filters out echoes and
 * messages meant for other players, reassembles chunks keyed by message GUID, and hands the
 * finished payload to Decode, which calls the handlers registered for that data type. The flags
 * itsIsServer, itsIsConnected, itsIsConnecting, itsIsReconnecting and
 * itsBackgroundedWhileConnected are shared by the callbacks and decide whether a disconnect leads
 * to a reconnect, a closed session or a failure event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// As a MonoBehaviourPunCallbacks subclass, this component gets the PUN connection and room
/// callbacks overridden below, and it exposes the photonView that SendRpc sends through.
/// </summary>
public class PhotonManager : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Master switch: when false, Update does nothing (no sends, no timeouts) and backgrounding
    /// never arms the close-on-drop guard.
    /// </summary>
    public bool itsEnablePhoton;
    /// <summary>
    /// Read by CreateAndJoinRoom to decide room visibility, and by IsHostingPrivateSession before a
    /// room exists.
    /// </summary>
    public bool itsUsePrivateSession;
    /// <summary>
    /// Raised from OnJoinedRoom with the normalized local GUID, an empty string and the
    /// itsJoiningAsHost flag.
    /// </summary>
    public System.Action<string, string, bool> EventConnectedToServer;
    public System.Action EventLeftRoom;
    //Sāk saņemt lielu failu no kāda lietotāja
    public Action<int, System.Guid> EventStartReceivingData;
    //Lielu failu progress 0...1
    public Action<string, float, System.Guid> EventReceivingDataProgress;

    // Lielu datu sūtīšanas progress 0..1
    public Action<string, float, System.Guid> EventSendingDataProgress;
    //Host: atvienots klients
    public System.Action<string> EventClientDisconnected;
    //Host: nevarēja izveidot sesiju
    public Action<string> EventConnectionFailed;
    /// <summary>
    /// Raised when the host leaves (seen through OnMasterClientSwitched), when a backgrounded
    /// client drops, and after all reconnect attempts fail.
    /// </summary>
    public Action EventSessionClosed;
    //Room list updated
    public Action EventRoomListUpdate;

    /// <summary>
    /// Not raised anywhere in this class; received payloads go to the registered handlers through
    /// Decode instead.
    /// </summary>
    public System.Action<byte[], int> EventReceivedData;
    //Transfer failed - data reassembly timed out after all retries
    public System.Action<System.Guid> EventTransferFailed;

    /// <summary>
    /// Receives the attempt number, 1 through MAX_RECONNECT_ATTEMPTS, once per attempt.
    /// </summary>
    public Action<int> EventReconnecting;
    /// <summary>
    /// Raised once, just before EventSessionClosed, when AttemptReconnect runs out of attempts.
    /// </summary>
    public Action EventReconnectFailed;

    /// <summary>
    /// Raised by CheckQueueCapacity each time a message is dropped because either the item cap or
    /// the byte cap is reached.
    /// </summary>
    public Action EventSendQueueFull;

    //ZALTATRAClient
    private ZALTATRAClient itsTcpClient;
    //TTNetwork Client un Internal client
    private TTNetworkClient itsNetworkClient;
    /// <summary>
    /// True for the session creator. It selects host behaviour in OnJoinedLobby, OnPlayerLeftRoom
    /// and OnMasterClientSwitched, and it turns off the client-only idle timeout in Update.
    /// </summary>
    private bool itsIsServer;
    private bool itsIsConnected;
    /// <summary>
    /// Passed through EventConnectedToServer so listeners know whether this join was a host join,
    /// separately from itsIsServer.
    /// </summary>
    private bool itsJoiningAsHost;

    /// <summary>
    /// Local player's normalized UserId, set on join. It is stamped into every outgoing packet as
    /// sender and compared against incoming targets and senders to filter messages.
    /// </summary>
    private string itsGuid;

    /// <summary>
    /// Target value meaning "everyone else". SendRpc sends to RpcTarget.Others when it sees it, and
    /// ReceiveData accepts it as addressed to us.
    /// </summary>
    private static readonly string EMPTY_GUID = System.Guid.Empty.ToString();

    // Connection-management message types the server also handles locally when broadcasting
    private static readonly HashSet<short> CONNECTION_MGMT_TYPES = new HashSet<short> { 348, 349, 48, 49 };

    //Queue for sending out data
    private const int MAX_SEND_QUEUE_SIZE = 500;
    /// <summary>
    /// The byte cap is 10 * 1024 * 1024 = 10485760 bytes, summed across both queues.
    /// </summary>
    private const long MAX_SEND_QUEUE_BYTES = 10 * 1024 * 1024;
    /// <summary>
    /// Running total of payload bytes waiting in both queues. It goes up on enqueue, down on
    /// dequeue in Update, and is reset by ClearQueuesAndReassemblyState.
    /// </summary>
    private long itsCurrentQueueBytes;
    /// <summary>
    /// Counts realtime sends; every BULK_CREDIT_INTERVAL of them earns one bulk credit.
    /// </summary>
    private int itsBulkRealtimeCounter;
    /// <summary>
    /// Lets a bulk chunk go out even while Photon's outgoing command queue is at 30 or more. It is
    /// capped at BULK_CREDIT_MAX, so a busy realtime stream cannot starve bulk transfers
    /// completely.
    /// </summary>
    private int itsBulkSendCredits;
    private const int BULK_CREDIT_INTERVAL = 4;
    private const int BULK_CREDIT_MAX = 3;
    /// <summary>
    /// Realtime pacing rate: after a 16384-byte item, the next realtime send waits 16384 / 300000 ≈
    /// 0.055 s.
    /// </summary>
    private const int REALTIME_BYTES_PER_SECOND = 300000;

    /// <summary>
    /// Small whole messages, plus chunked messages whose sender asked for the realtime path. Update
    /// sends at most one item from it per frame.
    /// </summary>
    private Queue<TTQueueData> itsRealtimeQueue = new Queue<TTQueueData>();
    /// <summary>
    /// Chunks of large messages. These are paced by itsBytesPerSecond and held back while the
    /// transport is congested.
    /// </summary>
    private Queue<TTQueueData> itsBulkDataQueue = new Queue<TTQueueData>();

    // Batch transfer (kopā: spake un gallerija) progresa paziņojuma rādīšanai
    private Dictionary<Guid, float> itsBatchSendProgress = new Dictionary<Guid, float>();

    /// <summary>
    /// Room name mapped to display name, kept in step with the lobby by OnRoomListUpdate and
    /// cleared by JoinLobby.
    /// </summary>
    private Dictionary<string, string> itsRooms = new Dictionary<string, string>();

    private ISpriteManager itsSpriteManager;
    private IMessageSystem itsMessageSystem;
    private Texture2D itsTexture;
    /// <summary>
    /// The single shared progress notification for all outgoing big-data transfers. It is averaged
    /// over itsBatchSendProgress and set to null once every tracked transfer finishes.
    /// </summary>
    private TTGuiMessage itsBatchSendMessage;

    // Connection timeout and reconnect state
    private float itsLastTimeReceivedData;
    /// <summary>
    /// Client-only idle limit: Update reacts when no accepted RPC has arrived for this many
    /// seconds.
    /// </summary>
    private float itsConnectionTimeoutSeconds = 30f;
    /// <summary>
    /// Attempt counter for AttemptReconnect; it is reset whenever a room is joined or a reconnect
    /// is cancelled or finishes.
    /// </summary>
    private int itsReconnectAttempts;
    private const int MAX_RECONNECT_ATTEMPTS = 3;
    /// <summary>
    /// Seconds AttemptReconnect waits after each attempt before checking itsIsConnected. Three
    /// attempts give about 6 s in total.
    /// </summary>
    private const float RECONNECT_DELAY_SECONDS = 2f;
    /// <summary>
    /// Set while AttemptReconnect runs. It stops Update's idle timeout and OnDisconnected from
    /// starting a second reconnect or raising EventConnectionFailed.
    /// </summary>
    private bool itsIsReconnecting;
    /// <summary>
    /// Name of the last joined room, used only for logging.
    /// </summary>
    private string itsLastRoomName = "";

    // App backgrounding: a disconnect while in the background closes the session instead of reconnecting
    private bool itsBackgroundedWhileConnected;
    /// <summary>
    /// Time.time after which Update clears the background guard if PUN is still connected; 0 means
    /// no window is open.
    /// </summary>
    private float itsResumeDisarmDeadline;
    /// <summary>
    /// Example: the app resumes at t=100, so the guard stays armed until t=112. A drop in that span
    /// closes the session instead of reconnecting.
    /// </summary>
    private const float BACKGROUND_DISARM_GRACE_SECONDS = 12f;

    /// <summary>
    /// True from JoinLobby until the lobby is joined or the attempt fails. It blocks repeat
    /// ConnectToSession calls and lets CreateSession defer room creation to OnJoinedLobby.
    /// </summary>
    private System.Boolean itsIsConnecting;
    /// <summary>
    /// Marks a connect started by JoinLobby. OnConnectedToMaster joins the lobby only when it is
    /// set, so reconnect-driven master connections do not re-enter the lobby.
    /// </summary>
    private bool itsIsIntentionalConnect;
    /// <summary>
    /// Handle to the running AttemptReconnect coroutine, so CancelReconnectCoroutine can stop it.
    /// </summary>
    private Coroutine itsReconnectCoroutine;
    /// <summary>
    /// Handle to ConnectAfterDisconnect. While it is set, OnDisconnected does not treat the
    /// deliberate disconnect as a failed connection.
    /// </summary>
    private Coroutine itsConnectAfterDisconnectCoroutine;

    // Photon players by normalized UserId
    private Dictionary<string, Player> itsPlayerCache = new Dictionary<string, Player>(StringComparer.OrdinalIgnoreCase);
    
    /// <summary>
    /// Assigned to PhotonNetwork.GameVersion on every connect.
    /// </summary>
    private string itsVersion = "1";
    /// <summary>
    /// Room name used by OnJoinedLobby, by the rejoin and recreate retries in OnJoinRoomFailed, and
    /// by CreateAndJoinRoom.
    /// </summary>
    private string itsSessionName = "";

    public PhotonManager()
    {
    }

    
    /// <summary>
    /// Resolves the sprite and message services, takes the WLAN sprite texture for transfer
    /// notifications, and subscribes to region setting changes.
    /// </summary>
    private void Start()
    {
        itsSpriteManager = Locator.Resolve<ISpriteManager>();
        itsMessageSystem = Locator.Resolve<IMessageSystem>();
        itsTexture = itsSpriteManager.GetSpriteWlan().texture;
        // Refreshes PUN's cached list of RPC methods on this object so the ReceiveData RPC can be
        // found.
        photonView.RefreshRpcMonoBehaviourCache();
        itsTcpClient = KGFAccessor.GetObject<ZALTATRAClient>();

        //chunk sending optimization test
        var aChunks = 10000000 / itsMaximalPhotonPackageSize;


        // From here on, a region change in settings rewrites PhotonServerSettings' FixedRegion
        // through HandleSettingChanged.
        TTGlobals.Network.Subscribe(HandleSettingChanged, TTSetting.Region);
        
        var aNetwork = Locator.Resolve<INetwork>();
        if (aNetwork != null)
        {
            // Uses the network service's name as the Photon nickname if that service is
            // registered; otherwise the empty name set in Awake stays.
            PhotonNetwork.NickName = aNetwork.GetNetworkName();
        }
        
        // Sets the realtime AppId used by ConnectUsingSettings and copied onto the client in
        // ConnectToRegionOrDefault.
        PhotonNetwork.PhotonServerSettings.AppSettings.AppIdRealtime = "***REMOVED_PHOTON_DEV_AS1***"; //Development App Id from API Key file
    }


    /// <summary>
    /// Removes the region subscription so the settings system no longer calls into a destroyed
    /// component.
    /// </summary>
    private void OnDestroy()
    {
        TTGlobals.Network.Unsubscribe(HandleSettingChanged);
    }
    
    //Regions
    public Dictionary<string, string> itsRegions = new Dictionary<string, string>();
    /// <summary>
    /// Configures PUN rates and builds itsRegions before Start runs.
    /// </summary>
    private void Awake()
    {
        PhotonNetwork.AutomaticallySyncScene = true;
        PhotonNetwork.NickName = "";
        PhotonNetwork.SendRate = 30; // Paketu biežums, paketu augums kļūst mazāks
        PhotonNetwork.SerializationRate = 15; // Paketu skaits, paketu augums liels
        // This overwrites the field initializer of 1000000, so bulk chunks of 16384 bytes are
        // paced about 0.33 s apart, roughly 3 chunks per second.
        itsBytesPerSecond = 50000; // Kompromiss

        Debug.Log($"[PhotonManager] Config: chunkSize={itsMaximalPhotonPackageSize}, bytesPerSec={itsBytesPerSecond}, sendRate={PhotonNetwork.SendRate}, serializationRate={PhotonNetwork.SerializationRate}");

        // Keys are display names matching ConvertRegionFromType's strings; values are Photon
        // region codes passed to ConnectToRegion and FixedRegion.
        itsRegions.Add("Asia", "asia");
        itsRegions.Add("Australia", "au");
        itsRegions.Add("Canada, East", "cae");
        itsRegions.Add("Europe", "eu");
        itsRegions.Add("India", "in");
        itsRegions.Add("Japan", "jp");
        itsRegions.Add("Russia", "ru");
        itsRegions.Add("Russia, East", "rue");
        itsRegions.Add("South America", "sa");
        itsRegions.Add("South Korea", "kr");
        itsRegions.Add("USA, East", "us");
        itsRegions.Add("USA, West", "usw");
    }

    //Šitiem Serveris/Klients kods nestrādās! - Regionu un tā numuru maiņa!!! Jānomaina, lai NN pareizi nolasa!!!
    public ServerRegion ConvertRegionFromString(string region)
    {
        // Matches the exact display strings used in itsRegions; any other input, including null,
        // yields Europe.
        switch (region)
        {
            case "Asia":
                return ServerRegion.Asia;
            case "Australia":
                return ServerRegion.Australia;
            case "Canada, East":
                return ServerRegion.CanadaEast;
            case "Europe":
                return ServerRegion.Europe;
            case "India":
                return ServerRegion.India;
            case "Japan":
                return ServerRegion.Japan;
            case "Russia":
                return ServerRegion.Russia;
            case "Russia, East":
                return ServerRegion.RussiaEast;
            case "South America":
                return ServerRegion.SouthAmerica;
            case "South Korea":
                return ServerRegion.SouthKorea;
            case "USA, East":
                return ServerRegion.USAEast;
            case "USA, West":
                return ServerRegion.USAWest;
            default:
                return ServerRegion.Europe;
        }
    }

    /// <summary>
    /// Inverse of ConvertRegionFromString. Unknown enum values map to "Europe", which is an
    /// itsRegions key, so HandleSettingChanged always finds a code.
    /// </summary>
    public string ConvertRegionFromType(ServerRegion serverRegion)
    {
        switch (serverRegion)
        {
            case ServerRegion.Asia:
                return "Asia";
            case ServerRegion.Australia:
                return "Australia";
            case ServerRegion.CanadaEast:
                return "Canada, East";
            case ServerRegion.Europe:
                return "Europe";
            case ServerRegion.India:
                return "India";
            case ServerRegion.Japan:
                return "Japan";
            case ServerRegion.Russia:
                return "Russia";
            case ServerRegion.RussiaEast:
                return "Russia, East";
            case ServerRegion.SouthAmerica:
                return "South America";
            case ServerRegion.SouthKorea:
                return "South Korea";
            case ServerRegion.USAEast:
                return "USA, East";
            case ServerRegion.USAWest:
                return "USA, West";
            default:
                return "Europe";
        }
    }


    /// <summary>
    /// Pausing arms the background guard; unpausing starts the grace window that may later disarm
    /// it.
    /// </summary>
    void OnApplicationPause(bool thePause)
    {
        if (thePause)
        {
            ArmBackgroundDropIfClientSession();
            return;
        }
        BeginResumeGraceWindow();
    }

    /// <summary>
    /// Losing focus is handled the same way as a pause, and regaining it the same way as a resume.
    /// </summary>
    void OnApplicationFocus(bool theHasFocus)
    {
        if (!theHasFocus)
        {
            ArmBackgroundDropIfClientSession();
            return;
        }
        BeginResumeGraceWindow();
    }

    /// <summary>
    /// Only a connected non-host client is armed, so a host that drops while backgrounded still
    /// goes through the normal reconnect logic in OnDisconnected.
    /// </summary>
    private void ArmBackgroundDropIfClientSession()
    {
        if (itsEnablePhoton && itsIsConnected && !itsIsServer)
        {
            itsBackgroundedWhileConnected = true;
        }
    }

    /// <summary>
    /// Opens the window only if the guard is armed; a resume without a prior arm leaves the
    /// deadline at 0.
    /// </summary>
    private void BeginResumeGraceWindow()
    {
        if (itsBackgroundedWhileConnected)
        {
            itsResumeDisarmDeadline = Time.time + BACKGROUND_DISARM_GRACE_SECONDS;
        }
    }

    /// <summary>
    /// Every frame this disarms the background guard, checks the client idle timeout, sweeps
    /// stalled reassemblies, logs diagnostics, and sends at most one realtime item and one bulk
    /// item.
    /// </summary>
    private void Update()
    {
        if (!itsEnablePhoton)
        {
            return;
        }

        // Still connected after the resume grace window: drop the background guard
        if (itsBackgroundedWhileConnected && itsResumeDisarmDeadline > 0f && Time.time > itsResumeDisarmDeadline && PhotonNetwork.IsConnected)
        {
            // Resume survived the grace window with PUN still connected, so later disconnects get
            // normal reconnect handling again.
            itsBackgroundedWhileConnected = false;
            itsResumeDisarmDeadline = 0f;
        }

        //Ja klients un nekas netiek saņemts - tad disconnect ja nav latency
        if (itsIsConnected && !itsIsServer && Time.time > itsLastTimeReceivedData + itsConnectionTimeoutSeconds && !itsIsReconnecting)
        {
            // Resets the idle clock so the check fires at most once per timeout period, whichever
            // branch runs.
            itsLastTimeReceivedData = Time.time; // Prevent repeated triggers

            // If PUN already considers itself connected, this timeout is likely bogus.
            // Don't tear down a healthy connection.
            if (PhotonNetwork.IsConnected)
            {
                Debug.LogWarning($"[TTNetDiag] No app RPC data for {itsConnectionTimeoutSeconds}s but PUN reports connected — not reconnecting");
            }
            else
            {
                Debug.LogWarning($"[PhotonManager] No data received for {itsConnectionTimeoutSeconds}s, attempting reconnect");
                // Only reached when PUN itself reports disconnected while this class still thinks
                // it is connected.
                itsReconnectCoroutine = StartCoroutine(AttemptReconnect());
            }
        }

        //Reassembly timeout check (every 2s to avoid every-frame iteration)
        if (Time.time > itsLastTimeoutCheckTime + 2f)
        {
            // The sweep runs about every 2 s, not every frame.
            itsLastTimeoutCheckTime = Time.time;
            if (itsBulkDataQueue.Count > 0 || itsReassemblyStates.Count > 0)
            {
                var aDiagPeer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
                if (aDiagPeer != null)
                {
                    Debug.Log($"[PhotonManager] eNet stats: RTT={aDiagPeer.RoundTripTime}ms, variance={aDiagPeer.RoundTripTimeVariance}ms, " +
                        $"outQueue={aDiagPeer.QueuedOutgoingCommands}, inQueue={aDiagPeer.QueuedIncomingCommands}, " +
                        $"resent={aDiagPeer.ResentReliableCommands}, sendQueue={itsBulkDataQueue.Count}+{itsRealtimeQueue.Count}");
                }
            }
            if (_sweepKeysToRemove == null)
            {
                _sweepKeysToRemove = new List<string>();
            }
            foreach (var aKvp in itsReassemblyStates)
            {
                // Timeout grows with size: a 100-chunk transfer may sit idle for 30 + 100 × 2 =
                // 230 s, while a 2-chunk one gets 34 s.
                var aDynamicTimeout = REASSEMBLY_BASE_TIMEOUT + aKvp.Value.ExpectedChunkCount * REASSEMBLY_PER_CHUNK_TIMEOUT;
                // Measured from the last chunk received, so a slow transfer that is still arriving
                // is not dropped.
                if (Time.time > aKvp.Value.LastChunkReceivedTime + aDynamicTimeout)
                {
                    var aElapsed = Time.time - aKvp.Value.CreatedAtTime;
                    var aIdle = Time.time - aKvp.Value.LastChunkReceivedTime;
                    Debug.LogWarning($"[PhotonManager] Transfer timeout for message {aKvp.Key} from {aKvp.Value.SenderIP} " +
                        $"({aKvp.Value.ReceivedChunks.Count}/{aKvp.Value.ExpectedChunkCount} chunks received, {aElapsed:F1}s elapsed, idle {aIdle:F1}s)");
                    // Keys are collected first and removed after the loop, because a Dictionary
                    // cannot be changed while it is being enumerated.
                    _sweepKeysToRemove.Add(aKvp.Key);
                    EventTransferFailed?.Invoke(aKvp.Value.MessageGuid);
                }
            }
            if (_sweepKeysToRemove.Count > 0)
            {
                foreach (var aKey in _sweepKeysToRemove)
                {
                    itsReassemblyStates.Remove(aKey);
                }
                _sweepKeysToRemove.Clear();
            }
        }

        // Diagnostic logging every 10s
        if (Time.time > itsLastDiagLogTime + 10f)
        {
            // Counters are reset every 10 s even when nothing is logged (one player or fewer), so
            // each log covers only the last window.
            itsLastDiagLogTime = Time.time;
            var aPeer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
            var aRoomDiag = PhotonNetwork.CurrentRoom;
            var aPlayerCount = aRoomDiag != null ? aRoomDiag.PlayerCount : 0;
            if (aPlayerCount > 1)
            {
                var aPressure = QueuePressure;
                Debug.Log($"[TTNetDiag] Players={aPlayerCount}, realtimeQ={itsRealtimeQueue.Count}, bulkQ={itsBulkDataQueue.Count}, " +
                    $"pressure={aPressure:P0}, queueBytes={itsCurrentQueueBytes / 1024}KB, reassembly={itsReassemblyStates.Count}, " +
                    $"outQ={aPeer?.QueuedOutgoingCommands ?? -1}, RTT={aPeer?.RoundTripTime ?? -1}ms, " +
                    $"filteredRPCs={itsDiagRpcFiltered}/{itsDiagRpcReceived}, dropped={itsDiagDroppedMessages}");
                // With MAX_SEND_QUEUE_SIZE 500, a pressure of 0.95 means 475 queued items, and 0.8
                // means 400.
                if (aPressure >= 0.95f)
                {
                    Debug.LogWarning($"[TTNetDiag] QUEUE PRESSURE CRITICAL: {aPressure:P0}, realtime={itsRealtimeQueue.Count}, bulk={itsBulkDataQueue.Count}");
                }
                else if (aPressure >= 0.8f)
                {
                    Debug.LogWarning($"[TTNetDiag] QUEUE PRESSURE WARNING: {aPressure:P0}, realtime={itsRealtimeQueue.Count}, bulk={itsBulkDataQueue.Count}");
                }
            }
            itsDiagRpcReceived = 0;
            itsDiagRpcFiltered = 0;
            itsDiagDroppedMessages = 0;
        }

        var aCurrentTime = Time.unscaledTimeAsDouble;

        //RealtimeQueue process
        if (aCurrentTime > itsRealtimeTimeLastSend + itsRealtimeWaitFor && itsRealtimeQueue.Count > 0)
        {
            // The byte total is reduced before sending, so capacity checks count only items still
            // waiting.
            var aItem = itsRealtimeQueue.Dequeue();
            itsCurrentQueueBytes -= aItem.itsData.Length;
            var aSentAmount = aItem.itsData.Length;
            SendRpc(photonView, aItem);
            aItem.itsData = null;

            // The wait depends on the size of the item just sent, so large items slow the realtime
            // rate more than small ones.
            itsRealtimeWaitFor = aSentAmount / (double)REALTIME_BYTES_PER_SECOND;
            itsRealtimeTimeLastSend = aCurrentTime;

            itsBulkRealtimeCounter++;
            if (itsBulkRealtimeCounter >= BULK_CREDIT_INTERVAL)
            {
                itsBulkRealtimeCounter = 0;
                // Example: after 8 realtime sends, credits go from 0 to 2; after 16 they stay at 3
                // because of BULK_CREDIT_MAX.
                itsBulkSendCredits = Math.Min(itsBulkSendCredits + 1, BULK_CREDIT_MAX);
            }
        }

        //itsDataQueue process
        if (aCurrentTime > itsBulkTimeLastSend + itsBulkWaitFor)
        {
            // aSentAmount stays 0 when nothing is sent, so the pacing timestamp is left alone and
            // the next frame tries again.
            var aSentAmount = 0;
            // A missing peer counts as 0 queued commands, so bulk sending is not held back before
            // the transport exists.
            var aTransportQueued = PhotonNetwork.NetworkingClient?.LoadBalancingPeer?.QueuedOutgoingCommands ?? 0;
            var aCreditAvailable = itsBulkSendCredits > 0;

            if (itsBulkDataQueue.Count > 0 && (aTransportQueued < 30 || aCreditAvailable))
            {
                // Transport busy: spend a credit earned by realtime sends
                if (aTransportQueued >= 30 && aCreditAvailable)
                {
                    // A credit is spent only when it is the reason the chunk is allowed out; with
                    // the transport below 30 commands, sending is free.
                    itsBulkSendCredits--;
                }

                var aItem = itsBulkDataQueue.Dequeue();
                itsCurrentQueueBytes -= aItem.itsData.Length;
                aSentAmount += aItem.itsData.Length;
                SendRpc(photonView, aItem);
                aItem.itsData = null;

                // Batch progress tikai lielajiem datiem (spakošana, gallerijas attēli)
                if (aItem.itsChunkCount != 1 && IsBigDataTransferType(aItem.itsDataType))
                {
                    // Only chunked big-data types drive the progress notification and
                    // EventSendingDataProgress; single-packet and other types skip this block.
                    Guid aMessageGuid;
                    if (Guid.TryParse(aItem.itsMessageGuid, out aMessageGuid))
                    {
                        // Chunk 0 starts tracking at 0 and shows the notification; the later-chunk
                        // branch below is the only one that raises EventSendingDataProgress.
                        if (aItem.itsChunkNumber == 0)
                        {
                            // Pirmais chunks — inicializē progresa ierakstu
                            itsBatchSendProgress[aMessageGuid] = 0f;
                            
                            // Parādi progress bar paziņojumu, ja to vēl nav
                            if (itsBatchSendMessage == null || !itsMessageSystem.ContainsMessage(itsBatchSendMessage))
                            {
                                // A new notification is created only when none is showing, so
                                // parallel transfers share one progress bar.
                                TTGuiMessage aMessage = new TTGuiMessage();
                                aMessage.itsMessageGuid = aMessageGuid;
                                aMessage.itsTexture = itsTexture;
                                aMessage.itsMessage = "MSG_TransferringContent";
                                aMessage.SetShowProgressBar(true);
                                itsBatchSendMessage = aMessage;
                                itsMessageSystem.AddMessage(aMessage, false);
                            }
                        }
                        else
                        {
                            // The chunk number is 0-based: for 4 chunks, chunk 1 gives (1+1)/4 =
                            // 0.5 and chunk 3 gives 1.0.
                            var aProgress = (float)(aItem.itsChunkNumber + 1) / aItem.itsChunkCount;
                            
                            if (itsBatchSendProgress.ContainsKey(aMessageGuid))
                            {
                                itsBatchSendProgress[aMessageGuid] = aProgress;
                                
                                if (itsBatchSendMessage != null)
                                {
                                    // Aprēķina kopējo vidējo progresu
                                    float aTotalProgress = 0f;
                                    // The bar shows the mean over unfinished transfers: with one
                                    // at 1.0 and one at 0.5, it shows 0.75, and then the finished
                                    // one is removed.
                                    foreach (var aProgressValue in itsBatchSendProgress.Values)
                                    {
                                        aTotalProgress += aProgressValue;
                                    }
                                    float aAverageProgress = aTotalProgress / itsBatchSendProgress.Count;
                                    
                                    itsBatchSendMessage.SetProgress(aAverageProgress);
                                    
                                    // Ja šī transfēra pabeigta (100%), noņem to no progres izsekošanas
                                    if (aProgress >= 1.0f)
                                    {
                                        // Removed only after the average is shown, so the bar
                                        // reaches its final value before the transfer drops out of
                                        // the set.
                                        itsBatchSendProgress.Remove(aMessageGuid);
                                    }
                                    
                                    // Ja visi transfēri pabeigti, notīri paziņojumu
                                    if (itsBatchSendProgress.Count == 0)
                                    {
                                        // Dropping the reference means the next transfer's first
                                        // chunk creates a new notification.
                                        itsBatchSendMessage = null;
                                    }
                                }
                            }

                            // Raised for every tracked chunk after the first, even if the GUID was
                            // not found in itsBatchSendProgress.
                            if (EventSendingDataProgress != null && aMessageGuid != Guid.Empty)
                            {
                                EventSendingDataProgress.Invoke(aItem.itsSenderIP, aProgress, aMessageGuid);
                            }
                        }
                    }
                    else
                    {
                        Debug.LogError($"[PhotonManager] Invalid message GUID in bulk queue: {aItem.itsMessageGuid}");
                    }
                }
            }

            if (aSentAmount > 0)
            {
                itsBulkWaitFor = aSentAmount / (double)itsBytesPerSecond;
                itsBulkTimeLastSend = aCurrentTime;
            }
        }
    }

    /// <summary>
    /// Item count across both queues; a chunked message counts once per chunk.
    /// </summary>
    public int GetSendQueueCount()
    {
        return itsRealtimeQueue.Count + itsBulkDataQueue.Count;
    }

    public long GetSendQueueBytes()
    {
        return itsCurrentQueueBytes;
    }

    /// <summary>Returns 0.0 (empty) to 1.0 (full) representing send queue utilization.</summary>
    public float QueuePressure => Mathf.Clamp01((float)(itsRealtimeQueue.Count + itsBulkDataQueue.Count) / MAX_SEND_QUEUE_SIZE);

    /// <summary>
    /// Joins as a client: the lobby connection fills itsRooms, from which a room is picked and
    /// JoinRoom is called.
    /// </summary>
    public void ConnectToSession(string theSessionName)
    {
        // Repeat calls are refused while a connect is running, so a second
        // disconnect-and-reconnect cycle cannot start.
        if (itsIsConnecting)
        {
            Debug.LogWarning("[PhotonManager] ConnectToSession ignored: connection already in progress");
            return;
        }

        itsSessionName = theSessionName;
        itsIsServer = false;

        JoinLobby();
    }

    /// <summary>
    /// Host path. The room is created now if already in the lobby, by OnJoinedLobby if a connect is
    /// running, or after a fresh JoinLobby otherwise.
    /// </summary>
    public void CreateSession(string theSessionName)
    {
        itsSessionName = theSessionName;
        itsIsServer = true;
        itsJoiningAsHost = true;

        if (PhotonNetwork.InLobby)
        {
            Debug.Log("[PhotonManager] CreateSession: already in lobby, creating room directly");
            // 12 is the player limit passed to RoomOptions.MaxPlayers.
            CreateAndJoinRoom(itsSessionName, 12);
        }
        else if (itsIsConnecting)
        {
            Debug.Log("[PhotonManager] CreateSession: connection in progress, will create room on lobby join");
        }
        else
        {
            JoinLobby();
        }
    }

    /// <summary>
    /// Empty until the first room join or failed join sets it.
    /// </summary>
    public System.String GetGuid()
    {
        return itsGuid;
    }

    /// <summary>Normalize a GUID string so comparisons and player lookups work regardless
    /// of the UserId's casing and format. Non-GUID strings are returned unchanged.</summary>
    private static string NormalizeGuid(string userId)
    {
        // Guid.ToString gives the lowercase hyphenated form, so "{ABCD…}" and "abcd…" map to the
        // same key; non-GUID ids are kept as they are.
        if (Guid.TryParse(userId, out var aGuid))
        {
            return aGuid.ToString();
        }
        return userId;
    }

    /// <summary>
    /// Reset to false by LeaveRoom, Disconnect, OnLeftRoom and failed create or join.
    /// </summary>
    public System.Boolean GetIsServer()
    {
        return itsIsServer;
    }

    /// <summary>True while the live Photon room is private (hidden from matchmaking lists).</summary>
    public bool IsHostingPrivateSession()
    {
        // Before a room exists, the value comes from the setting; once in a room, it comes from
        // the room's actual visibility.
        if (!itsEnablePhoton || !itsIsServer)
        {
            return false;
        }

        var aRoom = PhotonNetwork.CurrentRoom;
        if (aRoom == null)
        {
            return itsUsePrivateSession;
        }

        return !aRoom.IsVisible;
    }

    /// <summary>
    /// Sets the Photon nickname, which other players see in the room's player list.
    /// </summary>
    public void SetNickName(string theName)
    {
        PhotonNetwork.NickName = theName;
    }

    /// <summary>
    /// Only the host in a live room can rename it. Lobby listings pick up the change because
    /// "displayName" is exported to the lobby in CreateAndJoinRoom.
    /// </summary>
    public void UpdateSessionDisplayName(string theName)
    {
        if (!itsIsServer || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            return;
        }
        var aRoom = PhotonNetwork.CurrentRoom;
        // SetCustomProperties merges keys, so only displayName changes and hostId stays.
        var aProps = new ExitGames.Client.Photon.Hashtable();
        aProps.Add("displayName", theName);
        aRoom.SetCustomProperties(aProps);
    }

    /// <summary>
    /// True only while in a room; it is cleared on leave, disconnect and failed join.
    /// </summary>
    public bool GetIsConnected()
    {
        return itsIsConnected;
    }

    // invoked when PUN successfully connected to the Photon Master Server
    public override void OnConnectedToMaster()
    {
        // During AttemptReconnect the flag is false, so ReconnectAndRejoin's own rejoin is not
        // mixed with a lobby join.
        Debug.Log("[PhotonManager] OnConnectedToMaster: intentional=" + itsIsIntentionalConnect + ", reconnecting=" + itsIsReconnecting);
        if (itsIsIntentionalConnect)
        {
            PhotonNetwork.JoinLobby();
        }
    }

    /// <summary>Enable eNet checksums on the Photon transport — integrity defense with
    /// small CPU + bandwidth cost, catches accidental corruption and tampering on non-TLS
    /// transports. Called before connecting.</summary>
    private void EnablePeerCrc()
    {
        // CRC is turned on only once per peer, and only if a peer already exists.
        var aPeer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
        if (aPeer != null && !aPeer.CrcEnabled)
        {
            aPeer.CrcEnabled = true;
            Debug.Log("[PhotonManager] eNet CRC checking enabled");
        }
    }
    
    //Regiona maiņa pēc iestatījumu izmaiņas
    private void HandleSettingChanged(TTSetting theSetting)
    {
        // Looks the enum up by its display name, then writes the Photon region code. It affects
        // the next ConnectUsingSettings, not the current connection.
        if(theSetting == TTSetting.Region)
        {
            var aRegion = ConvertRegionFromType(TTGlobals.GetRegion());
            if(itsRegions.ContainsKey(aRegion))
            {
                var aRegionDomain = itsRegions[aRegion];
                PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = aRegionDomain;
                Debug.Log("[PhotonManager] Changing region to: "+ aRegion);
            }else
            {
                Debug.LogError("[PhotonManager] No region with name: "+ aRegion + " found! ");
            }
        }
    }

    /// <summary>
    /// Every lobby entry starts from a fresh connection: an existing one is dropped first, and any
    /// reconnect loop is stopped so it does not compete.
    /// </summary>
    public void JoinLobby()
    {
        itsRooms.Clear();
        itsIsConnecting = true;
        itsIsIntentionalConnect = true;
        // The reconnect must be cancelled before Disconnect, so the resulting OnDisconnected sees
        // itsIsReconnecting false and the coroutine handle set.
        CancelReconnectCoroutine();
        // ConnectToRegion or ConnectUsingSettings cannot start while PUN is still connected, so
        // the fresh connect goes through ConnectAfterDisconnect.
        if (PhotonNetwork.IsConnected)
        {
            PhotonNetwork.Disconnect();
            // Wait for full disconnect, then connect fresh
            itsConnectAfterDisconnectCoroutine = StartCoroutine(ConnectAfterDisconnect());
        }
        else
        {
            ConnectToRegionOrDefault();
        }
    }

    /// <summary>
    /// Waits one frame at a time until PUN has fully left the Connected and Disconnecting states,
    /// then starts a fresh connect.
    /// </summary>
    private IEnumerator ConnectAfterDisconnect()
    {
        // The flags are set again after the wait because the OnDisconnected caused by the
        // deliberate disconnect clears them.
        while (PhotonNetwork.IsConnected || PhotonNetwork.NetworkClientState == ClientState.Disconnecting)
            yield return null;
        itsIsConnecting = true;
        itsIsIntentionalConnect = true;
        itsConnectAfterDisconnectCoroutine = null;

        ConnectToRegionOrDefault();
    }

    /// <summary>
    /// Prefers the region chosen in settings and falls back to ConnectUsingSettings when that name
    /// is not in itsRegions.
    /// </summary>
    private void ConnectToRegionOrDefault()
    {
        // Turned on before connecting so CRC checking covers the new session's traffic.
        EnablePeerCrc();
        var aRegionLocation = TTGlobals.GetRegionAsString();
        if (itsRegions.ContainsKey(aRegionLocation))
        {
            var aLocation = itsRegions[aRegionLocation];
            // The AppId is copied onto the networking client because ConnectToRegion, unlike
            // ConnectUsingSettings, reads it from the client.
            PhotonNetwork.NetworkingClient.AppId = PhotonNetwork.PhotonServerSettings.AppSettings.AppIdRealtime;
            PhotonNetwork.ConnectToRegion(aLocation);
        }
        else
        {
            PhotonNetwork.ConnectUsingSettings();
        }
        // Every connect path writes the same version value.
        PhotonNetwork.GameVersion = itsVersion;
    }

    

    //Kad esam pievienoti lobby
    public override void OnJoinedLobby()
    {
        // The host creates its room right after joining the lobby; clients wait here for
        // OnRoomListUpdate.
        Debug.Log("[PhotonManager] OnJoinedLobby:");
        base.OnJoinedLobby();
        itsIsConnecting = false;
        if (itsIsServer)
        {
            CreateAndJoinRoom(itsSessionName, 12);
        }
    }
    
    
    //When the room list is updated, we can refresh lobbies
    public override void OnRoomListUpdate(List<RoomInfo> roomList)
    {
        // Photon delivers only changes, so itsRooms is updated entry by entry instead of being
        // rebuilt.
        base.OnRoomListUpdate(roomList);
        // Compared with each room's hostId so that a host never sees its own room in the list.
        var aHostId = PhotonNetwork.LocalPlayer.UserId;
        //Sync itsRooms with received list
        foreach (var aRoom in roomList)
        {
            // Rooms that closed, filled or went hidden arrive flagged as removed and are dropped.
            if (aRoom.RemovedFromList)
            {
                itsRooms.Remove(aRoom.Name);
            }
            else
            {
                // Hide rooms hosted by ourselves
                if (aRoom.CustomProperties.ContainsKey("hostId") &&
                    (string)aRoom.CustomProperties["hostId"] == aHostId)
                {
                    // Removed, not skipped, so an entry added earlier under the same name is also
                    // cleared.
                    itsRooms.Remove(aRoom.Name);
                }
                else
                {
                    // Display name fallback: a room "R1" with no displayName, or an empty one, is
                    // listed as "R1".
                    var aDisplayName = aRoom.CustomProperties.ContainsKey("displayName")
                        ? (string)aRoom.CustomProperties["displayName"]
                        : aRoom.Name;
                    if (string.IsNullOrEmpty(aDisplayName))
                    {
                        aDisplayName = aRoom.Name;
                    }
                    itsRooms[aRoom.Name] = aDisplayName;
                }
            }
        }


        if (EventRoomListUpdate != null)
        {
            EventRoomListUpdate();
        }
    }

    public Dictionary<string, string> GetRooms()
    {
        return itsRooms;
    }

    /// <summary>
    /// Joins the named room if it exists or creates it, with lobby-visible properties that let
    /// other clients filter and label it.
    /// </summary>
    void CreateAndJoinRoom(string theName, int aNumberOfPlayers)
    {
        Debug.Log("CreateAndJoinRoom: " + theName + "/" + aNumberOfPlayers.ToString());

        // Convert.ToByte throws for counts above 255; callers here pass 12.
        var aRoomOptions = new RoomOptions
        {
            IsOpen = true,
            IsVisible = !itsUsePrivateSession,
            MaxPlayers = Convert.ToByte(aNumberOfPlayers),
            PublishUserId = true,
            PlayerTtl = 10000, // 10 seconds — safety net. Normal reconnect uses Reconnect+Rejoin (resumes same slot).
            EmptyRoomTtl = 0,  // Removes empty rooms immediately.
            CustomRoomPropertiesForLobby = new[] { "hostId", "displayName" }
        };

        // hostId is what OnRoomListUpdate uses to hide our own room; displayName is the label
        // shown in lists.
        var aCustomProps = new ExitGames.Client.Photon.Hashtable();
        aCustomProps.Add("hostId", PhotonNetwork.LocalPlayer.UserId);
        aCustomProps.Add("displayName", theName);
        aRoomOptions.CustomRoomProperties = aCustomProps;
        // Success arrives through OnCreatedRoom or OnJoinedRoom, failure through
        // OnCreateRoomFailed or OnJoinRoomFailed.
        PhotonNetwork.JoinOrCreateRoom(theName, aRoomOptions, TypedLobby.Default);
    }

    /// <summary>
    /// Only logs; the session counts as live once OnJoinedRoom runs.
    /// </summary>
    public override void OnCreatedRoom()
    {
        Debug.Log("[PhotonManager] OnCreatedRoom:");
        base.OnCreatedRoom();
    }

    /// <summary>
    /// Resets host and connect state so a later CreateSession or ConnectToSession starts clean, and
    /// reports failure with an empty reason.
    /// </summary>
    public override void OnCreateRoomFailed(short returnCode, string message)
    {
        Debug.LogError("[PhotonManager] OnCreateRoomFailed: " + returnCode + " " + message);
        base.OnCreateRoomFailed(returnCode, message);
        itsIsServer = false;
        itsIsConnecting = false;
        itsIsIntentionalConnect = false;
        EventConnectionFailed?.Invoke("");
    }

    /// <summary>
    /// Reset at each JoinRoom and on success. It caps the rejoin and recreate retries in
    /// OnJoinRoomFailed at MAX_JOIN_RETRIES.
    /// </summary>
    private int itsJoinRetryCount;
    private const int MAX_JOIN_RETRIES = 2;

    /// <summary>
    /// itsIsServer is set to false even when isHost is true, so a host joining this way gets client
    /// behaviour while still reporting isHost to listeners.
    /// </summary>
    public void JoinRoom(string theName, bool isHost = false)
    {
        itsJoiningAsHost = isHost;
        itsIsServer = false;
        itsSessionName = theName;
        itsJoinRetryCount = 0;
        Debug.Log($"[PhotonManager] JoinRoom: {theName} (isHost: {isHost})");
        PhotonNetwork.JoinRoom(theName);
    }

    /// <summary>
    /// Session start: records our GUID, fills the player cache and resets every connect, reconnect
    /// and background flag before telling listeners.
    /// </summary>
    public override void OnJoinedRoom()
    {
        itsGuid = NormalizeGuid(PhotonNetwork.LocalPlayer.UserId);
        // The cache must exist before any send so SendRpc can resolve target GUIDs to players.
        RebuildPlayerCache();
        itsIsConnected = true;
        itsIsReconnecting = false;
        itsIsConnecting = false;
        itsIsIntentionalConnect = false;
        itsReconnectAttempts = 0;
        itsJoinRetryCount = 0;
        // Starts the idle clock at join time so the client timeout in Update does not fire at
        // once.
        itsLastTimeReceivedData = Time.time;
        itsLastRoomName = PhotonNetwork.CurrentRoom?.Name ?? "";
        itsBackgroundedWhileConnected = false;
        itsResumeDisarmDeadline = 0f;


        if (EventConnectedToServer != null)
        {
            EventConnectedToServer(itsGuid, "", itsJoiningAsHost);
        }
        Debug.Log("[PhotonManager] OnJoinedRoom: " + itsLastRoomName);
        base.OnJoinedRoom();
    }
    
    //When we cannot join a room
    public override void OnJoinRoomFailed(short returnCode, string message)
    {
        // Error 32749: Inactive UserId found — old user was deactivated by the same
        // UserId reconnect (new connection). Rejoin from that inactive actor slot.
        if (returnCode == 32749 && itsJoinRetryCount < MAX_JOIN_RETRIES)
        {
            // The retry uses RejoinRoom so the inactive actor slot, kept by PlayerTtl, is reused.
            itsJoinRetryCount++;
            Debug.Log($"[PhotonManager] Inactive UserId found, retrying as rejoin (attempt {itsJoinRetryCount}): {itsSessionName}");
            PhotonNetwork.RejoinRoom(itsSessionName);
            return;
        }

        // Error 32758: Room does not exist — empty room was automatically removed
        // by Photon before we could join. As host, create a fresh room instead.
        if (returnCode == 32758 && itsIsServer && itsJoinRetryCount < MAX_JOIN_RETRIES)
        {
            // Only a host recreates an expired room; a client falls through to the failure path
            // below.
            itsJoinRetryCount++;
            Debug.Log($"[PhotonManager] Room expired, creating new room (attempt {itsJoinRetryCount}): {itsSessionName}");
            CreateAndJoinRoom(itsSessionName, 12);
            return;
        }

        // The GUID is still recorded on failure, so GetGuid returns a value after a failed join.
        itsGuid = NormalizeGuid(PhotonNetwork.LocalPlayer.UserId);
        itsIsConnected = false;
        itsIsServer = false;
        itsIsConnecting = false;
        itsIsIntentionalConnect = false;
        EventConnectionFailed?.Invoke("");
        Debug.LogError("[PhotonManager] OnJoinRoomFailed: " + returnCode + " " + message);
        base.OnJoinRoomFailed(returnCode, message);
    }


    /// <summary>
    /// Clears state and every registered handler, so handlers must be registered again for the next
    /// session.
    /// </summary>
    public override void OnLeftRoom()
    {
        itsIsConnected = false;
        itsIsServer = false;
        UnregisterHandlers();
        if (EventLeftRoom != null)
        {
            EventLeftRoom();
        }
        Debug.Log("[PhotonManager] OnLeftRoom");
        base.OnLeftRoom();
    }
    
    /// <summary>
    /// The cache is rebuilt from PhotonNetwork.PlayerList instead of just adding one player, so it
    /// stays exact.
    /// </summary>
    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        Debug.Log("[PhotonManager] OnPlayerEnteredRoom: " + newPlayer.NickName);
        RebuildPlayerCache();
        base.OnPlayerEnteredRoom(newPlayer);
    }
    
    /// <summary>
    /// Rebuilds the cache, fails any transfers the leaving player was sending, and tells the host
    /// which client left.
    /// </summary>
    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        Debug.Log("[PhotonManager] OnPlayerLeftRoom: " + otherPlayer.NickName);
        RebuildPlayerCache();
        base.OnPlayerLeftRoom(otherPlayer);

        // Clean up any incomplete chunk reassembly states from the leaving player
        var aLeavingGuid = NormalizeGuid(otherPlayer.UserId);
        // Allocated only when a matching transfer exists, so the usual case allocates nothing.
        List<string> aKeysToRemove = null;
        foreach (var aKvp in itsReassemblyStates)
        {
            if (string.Equals(aKvp.Value.SenderIP, aLeavingGuid, StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogWarning($"[PhotonManager] Cleaning up incomplete transfer {aKvp.Key} from disconnected player {aLeavingGuid}");
                if (aKeysToRemove == null) aKeysToRemove = new List<string>();
                aKeysToRemove.Add(aKvp.Key);
                // Failure is raised per dropped transfer so receivers can clear their progress UI.
                EventTransferFailed?.Invoke(aKvp.Value.MessageGuid);
            }
        }
        if (aKeysToRemove != null)
        {
            foreach (var aKey in aKeysToRemove)
            {
                itsReassemblyStates.Remove(aKey);
            }
        }
        
        if (itsIsServer)
        {
            Debug.Log("OnPlayerLeftRoom: " + aLeavingGuid);
            if (EventClientDisconnected != null)
            {
                EventClientDisconnected(aLeavingGuid);
            }
        }
    }

    /// <summary>
    /// On a client, a master switch means the host has gone, so the room is closed and hidden and
    /// the session ends.
    /// </summary>
    public override void OnMasterClientSwitched(Player newMasterClient)
    {
        base.OnMasterClientSwitched(newMasterClient);
        if (!itsIsServer)
        {
            Debug.Log("[PhotonManager] Host left the room, closing session immediately.");
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                PhotonNetwork.CurrentRoom.IsOpen = false;
                PhotonNetwork.CurrentRoom.IsVisible = false;
            }
            if (EventSessionClosed != null)
            {
                EventSessionClosed();
            }
        }
    }


    //Labi būtu kļūdu un pievienosanas neveiksmju aprakstu nosūtīt klientam atpakaļ

    public void LeaveRoom()
    {
        // Leaves the room without dropping the Photon connection, and discards all pending sends
        // and partial receives.
        Debug.Log("[PhotonManager] LeaveRoom: ");
        CancelReconnectCoroutine();
        CancelConnectAfterDisconnectCoroutine();
        if (PhotonNetwork.InRoom)
        {
            PhotonNetwork.LeaveRoom();
        }
        itsIsConnected = false;
        itsIsServer = false;
        itsIsConnecting = false;
        itsIsReconnecting = false;
        itsReconnectAttempts = 0;
        itsBackgroundedWhileConnected = false;
        itsResumeDisarmDeadline = 0f;
        ClearQueuesAndReassemblyState();
        UnregisterHandlers();
    }

    /// <summary>
    /// Full teardown; a host first closes and hides its room so no one can join it while it
    /// empties.
    /// </summary>
    public void Disconnect()
    {
        Debug.Log("[PhotonManager] Disconnect: ");
        CancelReconnectCoroutine();
        CancelConnectAfterDisconnectCoroutine();
        if (itsIsServer && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            PhotonNetwork.CurrentRoom.IsOpen = false;
            PhotonNetwork.CurrentRoom.IsVisible = false;
        }
        // State is cleared after the call, so the OnDisconnected this triggers sees itsIsConnected
        // false and does not try to reconnect.
        PhotonNetwork.Disconnect();
        itsIsConnected = false;
        itsIsServer = false;
        itsIsConnecting = false;
        itsIsIntentionalConnect = false;
        itsIsReconnecting = false;
        itsReconnectAttempts = 0;
        itsBackgroundedWhileConnected = false;
        itsResumeDisarmDeadline = 0f;
        ClearQueuesAndReassemblyState();
        UnregisterHandlers();
    }

    /// <summary>
    /// Also resets the flags, so a cancelled reconnect does not leave Update's idle check or
    /// OnDisconnected blocked.
    /// </summary>
    private void CancelReconnectCoroutine()
    {
        if (itsReconnectCoroutine != null)
        {
            StopCoroutine(itsReconnectCoroutine);
            itsReconnectCoroutine = null;
        }
        itsIsReconnecting = false;
        itsReconnectAttempts = 0;
    }

    /// <summary>
    /// Stops a pending fresh connect, so a leave or disconnect is not followed by an unwanted
    /// connect.
    /// </summary>
    private void CancelConnectAfterDisconnectCoroutine()
    {
        if (itsConnectAfterDisconnectCoroutine != null)
        {
            StopCoroutine(itsConnectAfterDisconnectCoroutine);
            itsConnectAfterDisconnectCoroutine = null;
        }
    }

    /// <summary>
    /// The byte counter is reset together with the queues so CheckQueueCapacity starts from an
    /// empty total.
    /// </summary>
    private void ClearQueuesAndReassemblyState()
    {
        itsRealtimeQueue.Clear();
        itsBulkDataQueue.Clear();
        itsCurrentQueueBytes = 0;
        itsReassemblyStates.Clear();
        itsBatchSendMessage = null;
        itsBatchSendProgress.Clear();
    }

    /// <summary>
    /// Three outcomes: a backgrounded client closes the session; a live connection lost for a
    /// reconnectable reason retries; anything else just resets, raising a failure only for an
    /// interrupted connect.
    /// </summary>
    public override void OnDisconnected(DisconnectCause cause)
    {
        Debug.Log($"[PhotonManager] OnDisconnected: {cause}");
        base.OnDisconnected(cause);

        // Dropped while the app was in the background: close the session instead of reconnecting
        if (itsBackgroundedWhileConnected)
        {
            // The guard is consumed here, so it affects only this one disconnect.
            Debug.Log("[PhotonManager] Disconnect after app backgrounding — closing session cleanly (no silent reconnect)");
            itsBackgroundedWhileConnected = false;
            itsResumeDisarmDeadline = 0f;
            itsIsConnected = false;
            itsIsConnecting = false;
            itsIsIntentionalConnect = false;
            EventSessionClosed?.Invoke();
            return;
        }

        // Requires a live session; a drop during connecting or during a reconnect does not start a
        // new loop.
        if (itsIsConnected && !itsIsReconnecting && ShouldAttemptReconnect(cause))
        {
            itsIsConnected = false;
            itsReconnectCoroutine = StartCoroutine(AttemptReconnect());
        }
        else if (!itsIsReconnecting)
        {
            // Captured before clearing, so the event below can tell a failed connect from an
            // ordinary disconnect.
            bool aWasConnecting = itsIsConnecting;
            itsIsConnected = false;
            itsIsConnecting = false;
            itsIsIntentionalConnect = false;
            // Only fire EventConnectionFailed if we had a pending connection that failed
            // and we're not in a disconnect-then-reconnect sequence
            if (aWasConnecting && itsConnectAfterDisconnectCoroutine == null)
            {
                // Skipped while ConnectAfterDisconnect is pending, since that disconnect was
                // requested by JoinLobby.
                EventConnectionFailed?.Invoke("");
            }
        }
    }

    /// <summary>
    /// Only transport and timeout failures are retried; causes such as a client-requested
    /// disconnect return false.
    /// </summary>
    private bool ShouldAttemptReconnect(DisconnectCause cause)
    {
        switch (cause)
        {
            case DisconnectCause.ExceptionOnConnect:
            case DisconnectCause.DnsExceptionOnConnect:
            case DisconnectCause.ServerAddressInvalid:
            case DisconnectCause.Exception:
            case DisconnectCause.ServerTimeout:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Up to three tries, each followed by a 2 s wait. Success is judged only by itsIsConnected,
    /// which OnJoinedRoom sets.
    /// </summary>
    private IEnumerator AttemptReconnect()
    {
        itsIsReconnecting = true;
        itsReconnectAttempts = 0;

        while (itsReconnectAttempts < MAX_RECONNECT_ATTEMPTS)
        {
            itsReconnectAttempts++;
            Debug.Log($"[PhotonManager] Reconnect attempt {itsReconnectAttempts}/{MAX_RECONNECT_ATTEMPTS}");
            EventReconnecting?.Invoke(itsReconnectAttempts);

            // ReconnectAndRejoin returns false when PUN has no room to rejoin, so a plain
            // Reconnect is tried instead.
            if (!PhotonNetwork.ReconnectAndRejoin())
            {
                PhotonNetwork.Reconnect();
            }

            yield return new WaitForSeconds(RECONNECT_DELAY_SECONDS);

            if (itsIsConnected)
            {
                Debug.Log("[PhotonManager] Reconnected successfully");
                itsIsReconnecting = false;
                itsReconnectAttempts = 0;
                itsReconnectCoroutine = null;
                yield break;
            }
        }

        itsIsReconnecting = false;
        itsReconnectAttempts = 0;
        itsReconnectCoroutine = null;
        Debug.LogError("[PhotonManager] Reconnection failed after all attempts");
        EventReconnectFailed?.Invoke();
        EventSessionClosed?.Invoke();
    }

    /// <summary>
    /// Keys are normalized GUIDs, so the target strings SendRpc gets from Guid.ToString match them
    /// directly.
    /// </summary>
    private void RebuildPlayerCache()
    {
        itsPlayerCache.Clear();
        foreach (var aPlayer in PhotonNetwork.PlayerList)
        {
            // Players without a UserId are skipped because they cannot be addressed by GUID.
            if (!string.IsNullOrEmpty(aPlayer.UserId))
            {
                itsPlayerCache[NormalizeGuid(aPlayer.UserId)] = aPlayer;
            }
        }
    }

    // serialized via Photon (see Api Docs
    // https://doc.photonengine.com/en-us/pun/current/demos-and-tutorials/pun-basics-tutorial/raiseevent)
    private void SendRpc(PhotonView photonView, TTQueueData theData)
    {
        // Direct-player targeting: send to a specific Photon player when the target GUID
        // maps to a connected player.
        var aUsingBroadcast = !string.Equals(theData.itsTargetIP, EMPTY_GUID, StringComparison.OrdinalIgnoreCase);
        // Here aUsingBroadcast is true when the target is a specific GUID and not EMPTY_GUID.
        if (aUsingBroadcast)
        {
            if (itsPlayerCache.TryGetValue(theData.itsTargetIP, out var aTargetPlayer))
            {
                photonView.RPC("ReceiveData", aTargetPlayer,
                    theData.itsDataType,
                    theData.itsData,
                    theData.itsSenderIP,
                    theData.itsTargetIP,
                    theData.itsChunkCount,
                    theData.itsChunkNumber,
                    theData.itsMessageGuid);
            }
            else
            {
                // Target not in Photon player list. Fall back to broadcast.
                Debug.LogWarning($"[PhotonManager] Target player not found for GUID {theData.itsTargetIP}, falling back to broadcast");
                photonView.RPC("ReceiveData", RpcTarget.Others,
                    theData.itsDataType,
                    theData.itsData,
                    theData.itsSenderIP,
                    theData.itsTargetIP,
                    theData.itsChunkCount,
                    theData.itsChunkNumber,
                    theData.itsMessageGuid);
            }
        }
        else
        {
            photonView.RPC("ReceiveData", RpcTarget.Others,
                theData.itsDataType,
                theData.itsData,
                theData.itsSenderIP,
                theData.itsTargetIP,
                theData.itsChunkCount,
                theData.itsChunkNumber,
                theData.itsMessageGuid);
        }

        // Broadcast RPCs are not delivered to the sender, so the server processes
        // its own connection-management messages locally.
		if (itsIsServer && !aUsingBroadcast && CONNECTION_MGMT_TYPES.Contains(theData.itsDataType))
		{
			// Runs only on a host sending to EMPTY_GUID, for the four connection-management types
			// listed in CONNECTION_MGMT_TYPES, because RpcTarget.Others does not deliver back to
			// the sender.
			Decode(theData.itsDataType, theData.itsData, theData.itsSenderIP, theData.itsChunkCount, theData.itsChunkNumber);
		}
    }

    /// <summary>
    /// These four types drive the send-progress notification in Update and the
    /// EventStartReceivingData overlay in ReceiveData.
    /// </summary>
    private static bool IsBigDataTransferType(short theDataType)
    {
        return theDataType == 78
            || theDataType == 79
            || theDataType == 150
            || theDataType == 151;
    }

    /// <summary>
    /// Payloads larger than itsMaximalPhotonPackageSize are split into chunks; smaller ones always
    /// go whole to the realtime queue, whatever theUseRealtimeQueue says.
    /// </summary>
    public void SendData(short theDataType, byte[] theData, System.Guid theTargetIP, bool theUseRealtimeQueue = false)
    {
        var aPhotonView = PhotonView.Get(this);

        // A new GUID per message keys reassembly on receivers and separates concurrent transfers
        // from the same sender.
        var aMessageGuid = Guid.NewGuid();

        if(aPhotonView == null)
        {
            Debug.LogError("no photon view");
            return;
        }

        if (theData.Length > itsMaximalPhotonPackageSize)
        {
            if (theUseRealtimeQueue)
            {
                SendDataDelayedRealtime(theDataType, theData, theTargetIP, aMessageGuid);
            }
            else
            {
                SendDataDelayed(theDataType, theData, theTargetIP, aMessageGuid);
            }
        }
        else
        {
            // Capacity is checked per message; a dropped message is reported only through the log
            // and EventSendQueueFull.
            if (!CheckQueueCapacity(theData.Length, theDataType))
                return;

            var aPacket = new TTQueueData();
            aPacket.itsDataType = theDataType;
            aPacket.itsData = theData;
            aPacket.itsSenderIP = itsGuid;
            aPacket.itsTargetIP = theTargetIP.ToString();
            aPacket.itsChunkCount = 1;
            aPacket.itsChunkNumber = 0;
            aPacket.itsMessageGuid = aMessageGuid.ToString();

            itsRealtimeQueue.Enqueue(aPacket);
            itsCurrentQueueBytes += theData.Length;
        }
    }

    /// <summary>
    /// Rejects when 500 items are already queued, or when the new bytes would bring the total to
    /// 10485760 or more. With 10 MiB minus 100 bytes queued, a 100-byte message is refused.
    /// </summary>
    private bool CheckQueueCapacity(long additionalBytes, short theDataType = -1)
    {
        var aCount = itsRealtimeQueue.Count + itsBulkDataQueue.Count;
        if (aCount >= MAX_SEND_QUEUE_SIZE || itsCurrentQueueBytes + additionalBytes >= MAX_SEND_QUEUE_BYTES)
        {
            itsDiagDroppedMessages++;
            Debug.LogWarning($"[TTNetDiag] QUEUE OVERFLOW: dropping msgType={theDataType}, queue={aCount}/{MAX_SEND_QUEUE_SIZE}, " +
                $"bytes={itsCurrentQueueBytes / 1024}KB/{MAX_SEND_QUEUE_BYTES / 1024}KB, realtimeQ={itsRealtimeQueue.Count}, bulkQ={itsBulkDataQueue.Count}, " +
                $"totalDropped={itsDiagDroppedMessages}");
            EventSendQueueFull?.Invoke();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Example with 16384-byte chunks: 40000 bytes give CeilToInt(2.44) = 3 chunks of 16384, 16384
    /// and 7232 bytes, all sharing one message GUID and chunk count.
    /// </summary>
    private void SendDataDelayed(short theDataType, byte[] theData, System.Guid theTargetIP, System.Guid theMessageGuid)
    {
        var aTargetIP = theTargetIP.ToString();
        var aSenderIP = itsGuid;
        //send data as chunks
        var aChunks = Mathf.CeilToInt(theData.Length/(float)itsMaximalPhotonPackageSize);
        // The whole payload is checked once, so either all of its chunks are queued or none.
        if (!CheckQueueCapacity(theData.Length, theDataType))
            return;

        var aRemainingData = theData.Length;
        for (var aChunk = 0; aChunk < aChunks; aChunk++)
        {
            var aChunkSize = itsMaximalPhotonPackageSize;
            if (aRemainingData < itsMaximalPhotonPackageSize)
            {
                aChunkSize = aRemainingData;
            }

            var aChunkData = new byte[aChunkSize];
            System.Array.Copy(theData, aChunk * itsMaximalPhotonPackageSize, aChunkData, 0, aChunkSize);
            var aMessageGuidString = theMessageGuid.ToString();
            
            //Nosūtam datus pa vienam...
            var aPacket = new TTQueueData();
            aPacket.itsDataType = theDataType;
            aPacket.itsData = aChunkData;
            aPacket.itsSenderIP = aSenderIP;
            aPacket.itsTargetIP = aTargetIP;
            aPacket.itsChunkCount = aChunks;
            aPacket.itsChunkNumber = aChunk;
            aPacket.itsMessageGuid = aMessageGuidString;
            itsBulkDataQueue.Enqueue(aPacket);
            itsCurrentQueueBytes += aChunkSize;
            aRemainingData -= itsMaximalPhotonPackageSize;
        }
        
        Debug.Log($"[PhotonManager] Enqueued {aChunks} chunks ({theData.Length/1024}KB) to bulk queue (queue now: {itsBulkDataQueue.Count} items, {itsCurrentQueueBytes/1024}KB)");
    }
    
    /// <summary>
    /// Same chunking as SendDataDelayed, but the chunks go on the realtime queue and are paced at
    /// REALTIME_BYTES_PER_SECOND.
    /// </summary>
    private void SendDataDelayedRealtime(short theDataType, byte[] theData, System.Guid theTargetIP, System.Guid theMessageGuid)
    {
        var aTargetIP = theTargetIP.ToString();
        var aSenderIP = itsGuid;
        //send data as chunks
        var aChunks = Mathf.CeilToInt(theData.Length/(float)itsMaximalPhotonPackageSize);
        if (!CheckQueueCapacity(theData.Length, theDataType))
            return;

        var aRemainingData = theData.Length;
        for (var aChunk = 0; aChunk < aChunks; aChunk++)
        {
            var aChunkSize = itsMaximalPhotonPackageSize;
            if (aRemainingData < itsMaximalPhotonPackageSize)
            {
                aChunkSize = aRemainingData;
            }

            var aChunkData = new byte[aChunkSize];
            System.Array.Copy(theData, aChunk * itsMaximalPhotonPackageSize, aChunkData, 0, aChunkSize);
            var aMessageGuidString = theMessageGuid.ToString();
            
            //Nosūtam datus pa vienam...
            var aPacket = new TTQueueData();
            aPacket.itsDataType = theDataType;
            aPacket.itsData = aChunkData;
            aPacket.itsSenderIP = aSenderIP;
            aPacket.itsTargetIP = aTargetIP;
            aPacket.itsChunkCount = aChunks;
            aPacket.itsChunkNumber = aChunk;
            aPacket.itsMessageGuid = aMessageGuidString;
            itsRealtimeQueue.Enqueue(aPacket);
            itsCurrentQueueBytes += aChunkSize;
            aRemainingData -= itsMaximalPhotonPackageSize;
        }
        
        Debug.Log($"[PhotonManager] Enqueued {aChunks} chunks ({theData.Length/1024}KB) to realtime queue (queue now: {itsRealtimeQueue.Count} items, {itsCurrentQueueBytes/1024}KB)");
    }

    /// <summary>
    /// Called by PUN on remote peers. Every sent packet, whole or chunk, arrives here with the
    /// sender, target and chunk position.
    /// </summary>
    [PunRPC]
    public void ReceiveData(short theDataType, byte[] theData, string theSenderIP, string theTargetIP, int theChunkCount, int theChunkIndex, string theMessageGuid)
    {
        // Parse and validate message GUID
        Guid aMessageGuid;
        // Packets without a parsable GUID are dropped before they are counted, because reassembly
        // and progress events depend on it.
        if (!Guid.TryParse(theMessageGuid, out aMessageGuid))
        {
            Debug.LogError($"[PhotonManager] Invalid message GUID in ReceiveData: {theMessageGuid}");
            return;
        }
        
        itsDiagRpcReceived++;

        // Clients drop every echo of their own broadcasts; the host keeps echoes of
        // connection-management types.
        if (!itsIsServer)
        {
            // Ignore echoes of our own broadcasts
            bool aBroadcastToUs = string.Equals(theTargetIP, EMPTY_GUID, StringComparison.OrdinalIgnoreCase)
                && string.Equals(theSenderIP, itsGuid, StringComparison.OrdinalIgnoreCase);
            if (aBroadcastToUs)
            {
                itsDiagRpcFiltered++;
                return;
            }
            // Only clients refresh the idle clock; any accepted RPC counts, even one then filtered
            // out below as addressed to someone else.
            itsLastTimeReceivedData = Time.time;
        }
        else
        {
            // Server-bound: drop the server's own broadcast echoes,
            // except connection-management messages.
            bool aServerEcho = string.Equals(theTargetIP, EMPTY_GUID, StringComparison.OrdinalIgnoreCase)
                && string.Equals(theSenderIP, itsGuid, StringComparison.OrdinalIgnoreCase)
                && theDataType != 348
                && theDataType != 349
                && theDataType != 48
                && theDataType != 49;
            // The four exempt types match CONNECTION_MGMT_TYPES.
            if (aServerEcho)
            {
                itsDiagRpcFiltered++;
                return;
            }
        }

        // Ignore messages targeted to other players (only our own GUID or broadcast).
        // Compare case-insensitively: incoming target GUIDs may arrive in mixed case.
        if (!string.Equals(theTargetIP, EMPTY_GUID, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(theTargetIP, itsGuid, StringComparison.OrdinalIgnoreCase))
        {
            // Targeted packets for other players can arrive here when SendRpc falls back to
            // sending to all others.
            itsDiagRpcFiltered++;
            return;
        }

        // Large chunked payloads are reassembled before decoding
        if (theChunkCount > 1)
        {
            // Keyed by the message GUID string as received; all chunks of one message share it.
            ChunkReassemblyState aState;
            if (!itsReassemblyStates.TryGetValue(theMessageGuid, out aState))
            {
                aState = new ChunkReassemblyState
                {
                    SenderIP = theSenderIP,
                    DataType = theDataType,
                    ExpectedChunkCount = theChunkCount,
                    CreatedAtTime = Time.time,
                    LastChunkReceivedTime = Time.time,
                    MessageGuid = aMessageGuid
                };
                itsReassemblyStates[theMessageGuid] = aState;
                
                // Trigger download overlay only for big data transfer types
                if (IsBigDataTransferType(theDataType))
                {
                    // The first chunk of a big-data transfer opens the receive overlay, passing
                    // one more than the configured display threshold as the byte count.
                    EventStartReceivingData?.Invoke(TTGlobals.GetByteCountToShowTransferMessage(true) + 1, aMessageGuid);
                }
            }
            
            // Refreshed on every chunk, duplicates included, so the sweep in Update measures
            // idleness.
            aState.LastChunkReceivedTime = Time.time;

            // A duplicate index keeps the first copy and does not raise the count, so IsComplete
            // is not reached early.
            if (!aState.ReceivedChunks.ContainsKey(theChunkIndex))
            {
                aState.ReceivedChunks[theChunkIndex] = theData;
            }

            // Ziņojam par progresu
            var aProgress = (float)aState.ReceivedChunks.Count / (float)aState.ExpectedChunkCount;
            // Example: 3 of 10 distinct chunks received gives 0.3.
            EventReceivingDataProgress?.Invoke(theSenderIP, aProgress, aMessageGuid);
            
            // Check if all chunks received
            if (aState.IsComplete)
            {
                // The log's size is an upper bound, using the full chunk size for every chunk
                // including the shorter last one.
                var aElapsed = Time.time - aState.CreatedAtTime;
                var aThroughput = aState.ExpectedChunkCount / Mathf.Max(aElapsed, 0.001f);
                Debug.Log($"[PhotonManager] Transfer complete: {aState.ExpectedChunkCount} chunks in {aElapsed:F1}s " +
                    $"({aThroughput:F1} chunks/s, {aState.ExpectedChunkCount * itsMaximalPhotonPackageSize / 1024}KB)");
                // The entry is removed right after assembly, so a late duplicate chunk would start
                // a new transfer state.
                var aReassembledData = aState.Assemble();
                itsReassemblyStates.Remove(theMessageGuid);
                
                // Apstrādājam atkodēto paketi
                Decode(theDataType, aReassembledData, theSenderIP, theChunkCount, theChunkIndex);
            }
        }
        else
        {
            // Single packets skip reassembly and go straight to the handlers.
            Decode(theDataType, theData, theSenderIP, theChunkCount, theChunkIndex);
        }
    }

    /// <summary>
    /// Calls both the client and the server handler when both are registered for the type; an
    /// unregistered type is ignored silently.
    /// </summary>
    public void Decode(short theDataType, byte[] theData, string theSenderIP, int theChunkCount, int theChunkIndex)
    {
        if (itsListOfDataHandlerForClient.ContainsKey(theDataType))
        {
            itsListOfDataHandlerForClient[theDataType](theData);
        }

        if (itsListOfDataHandlerForServer.ContainsKey(theDataType))
        {
            itsListOfDataHandlerForServer[theDataType](theSenderIP, theData);
        }
    }

    /// <summary>
    /// One handler per type; registering again replaces the previous one and logs it.
    /// </summary>
    public void RegisterHandlerForClient(short theDataType, Action<byte[]> theHandler)
    {
        if (itsListOfDataHandlerForClient.ContainsKey(theDataType))
        {
            Debug.Log($"[PhotonManager] Replacing existing client handler for datatype {theDataType}");
        }
        itsListOfDataHandlerForClient[theDataType] = theHandler;
    }

    /// <summary>
    /// Server handlers also receive the sender GUID, so the host knows which client a payload came
    /// from.
    /// </summary>
    public void RegisterHandlerForServer(short theDataType, Action<string, byte[]> theHandler)
    {
        if (itsListOfDataHandlerForServer.ContainsKey(theDataType))
        {
            Debug.Log($"[PhotonManager] Replacing existing server handler for datatype {theDataType}");
        }
        itsListOfDataHandlerForServer[theDataType] = theHandler;
    }

    /// <summary>
    /// Called by OnLeftRoom, LeaveRoom and Disconnect, so handlers last for one session only.
    /// </summary>
    public void UnregisterHandlers()
    {
        itsListOfDataHandlerForClient.Clear();
        itsListOfDataHandlerForServer.Clear();
    }

    /// <summary>
    /// Chunk size for splitting outgoing payloads; Start uses it too, and receivers use it only for
    /// log estimates.
    /// </summary>
    public int itsMaximalPhotonPackageSize = 16384;
    /// <summary>
    /// Bulk-queue pacing rate in bytes per second; Awake overwrites this value.
    /// </summary>
    public int itsBytesPerSecond = 1000000;

    //------------------------------------------------------
    private Dictionary<short, System.Action<byte[]>> itsListOfDataHandlerForClient = new Dictionary<short, System.Action<byte[]>>();
    //Pirmajam stringam ir SenderIp, Otrajam ir saņemtie dati serializēti baitu masīvā
    private Dictionary<short, System.Action<System.String, byte[]>> itsListOfDataHandlerForServer = new Dictionary<short, System.Action<System.String, byte[]>>();
    
    
    //------------------------------------------------------
    //|	 	  		  		  		CHUNKING	    		   	|
    //------------------------------------------------------
    
    //Datu reasamblings - transfer state wrapper.
    // LastChunkReceivedTime is set on first chunk AND refreshed on each subsequent
    // chunk so the timeout in Update() fires on actual idleness, not on per-chunk age
    // (which would kill any transfer that took longer than the class timeout, even
    // while chunks were still actively arriving).
    // CreatedAtTime is kept for overall elapsed-time logging only.
    private class ChunkReassemblyState
    {
        /// <summary>
        /// Chunk index mapped to chunk bytes; Assemble reads indices 0 through ExpectedChunkCount -
        /// 1 in order.
        /// </summary>
        public Dictionary<int, byte[]> ReceivedChunks = new Dictionary<int, byte[]>();
        /// <summary>
        /// Sender GUID, used by OnPlayerLeftRoom to fail transfers from a player who left.
        /// </summary>
        public string SenderIP;
        public short DataType;
        /// <summary>
        /// Taken from the first chunk seen; it sets both completion and the idle timeout in Update.
        /// </summary>
        public int ExpectedChunkCount;
        public float CreatedAtTime;         // For total-elapsed logging
        public float LastChunkReceivedTime;  // For idle-timeout detection (reset on each new chunk)
        /// <summary>
        /// Parsed form of the dictionary key, passed to progress and failure events.
        /// </summary>
        public Guid MessageGuid;

        public bool IsComplete => ReceivedChunks.Count == ExpectedChunkCount;

        /// <summary>
        /// Two passes: first the total length, then each chunk copied at its offset. Chunks of
        /// 16384, 16384 and 7232 bytes become one 40000-byte buffer.
        /// </summary>
        public byte[] Assemble()
        {
            // Buferis, kurā savienosim visus paketus kopā
            var aTotalSize = 0;
            // The total is summed from actual chunk lengths because the last chunk is usually
            // shorter.
            for (var i = 0; i < ExpectedChunkCount; i++)
            {
                aTotalSize += ReceivedChunks[i].Length;
            }

            var aResult = new byte[aTotalSize];
            var aOffset = 0;
            for (var i = 0; i < ExpectedChunkCount; i++)
            {
                Array.Copy(ReceivedChunks[i], 0, aResult, aOffset, ReceivedChunks[i].Length);
                aOffset += ReceivedChunks[i].Length;
            }
            return aResult;
        }
    }

    // Queued outgoing packet (whole message or one chunk)
    private struct TTQueueData
    {
        /// <summary>
        /// Matched by Decode's handler tables and by the type checks in SendRpc, ReceiveData and
        /// IsBigDataTransferType.
        /// </summary>
        public short itsDataType;
        /// <summary>
        /// Set to null on the dequeued copy after it is sent; the byte total was already reduced
        /// from its length.
        /// </summary>
        public byte[] itsData;
        public string itsSenderIP;
        /// <summary>
        /// Either EMPTY_GUID for all others or a specific player's GUID string.
        /// </summary>
        public string itsTargetIP;
        /// <summary>
        /// 1 for a whole message; above 1, receivers reassemble.
        /// </summary>
        public int itsChunkCount;
        public int itsChunkNumber;
        /// <summary>
        /// Sent as a string and parsed on both ends; an unparsable value is logged and skipped.
        /// </summary>
        public string itsMessageGuid;
    }
    
    // GUID-based keys instead of sender IP, concurrent transfer support
    //Lielo daļu salasīšana un to kopējais buferis, atslēga ir guid
    private Dictionary<string, ChunkReassemblyState> itsReassemblyStates = new Dictionary<string, ChunkReassemblyState>();

    // Reassembly timeout values (base + per-chunk scaling for large transfers)
    private const float REASSEMBLY_BASE_TIMEOUT = 30.0f;       // Minimum timeout even for 1-chunk transfer
    /// <summary>
    /// Added once for each expected chunk, on top of the 30 s base.
    /// </summary>
    private const float REASSEMBLY_PER_CHUNK_TIMEOUT = 2.0f;    // Extra seconds per expected chunk
    private float itsLastTimeoutCheckTime;

    // Diagnostic tracking
    private float itsLastDiagLogTime;
    /// <summary>
    /// Counts of RPCs received and filtered, and of messages dropped, over the current 10 s
    /// diagnostic window.
    /// </summary>
    private int itsDiagRpcReceived;
    private int itsDiagRpcFiltered;
    private int itsDiagDroppedMessages;

    // Cached list for sweep — avoids allocating a new List on each timeout sweep
    private List<string> _sweepKeysToRemove;

    // Bulk queue send Optimization
    private double itsBulkTimeLastSend;
    /// <summary>
    /// Seconds to wait after the last bulk send, from the size of the last chunk sent divided by
    /// itsBytesPerSecond.
    /// </summary>
    private double itsBulkWaitFor;
    private double itsRealtimeTimeLastSend;
    /// <summary>
    /// Seconds to wait after the last realtime send, from the size of the last item sent divided by
    /// REALTIME_BYTES_PER_SECOND.
    /// </summary>
    private double itsRealtimeWaitFor;

}
