/*
 * Runs the host side of a shared session, either as a local TCP server with network discovery or
 * as an online session through PhotonManager. Which one is used depends on itsEnablePhoton when
 * StartSession runs. Incoming client messages reach handlers keyed by message type. Most are
 * relayed unchanged to the other clients through per-client queues, while connect, rename and
 * disconnect messages update two name tables and broadcast the result. Each client id gets entries
 * in the name tables and in four queue dictionaries, created together on connect and removed
 * together when a disconnect is handled. UpdateMethod drains those queues one message per client
 * per call, big data before realtime messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using KGF.Network;
using UnityEngine;

public class
  TTNetworkServer : KGFObject, IInitializable, ITickable
{

  /// <summary>
  /// Local client object in this same process. Its id is compared with incoming ids, and it is told
  /// about renames and deck-item rejections directly instead of over the wire.
  /// </summary>
  TTNetworkClient itsNetworkClient;
  /// <summary>
  /// Transport for LAN sessions; its events are subscribed in Initialize and its handlers
  /// registered in RegisterDataHandlers.
  /// </summary>
  ZALTATRAServer itsTCPServer;
  /// <summary>
  /// Public and not looked up in Initialize, so it must be assigned before Initialize dereferences
  /// it. Its itsEnablePhoton flag decides at every send whether Photon or TCP carries the message.
  /// </summary>
  public PhotonManager itsPhotonManager;
  TTNetwork itsNetwork;
  TTNetworkDiscovery itsNetworkDiscovery;
  /// <summary>
  /// True between StartSession and a completed StopSession. StopSession returns early while it is
  /// false, so repeated stop events do nothing.
  /// </summary>
  bool itsIsRunning = false;
  /// <summary>
  /// Set when the OS pauses a running session. While it is set StopSession does nothing, which
  /// defers the stop until OnApplicationPause reports the resume.
  /// </summary>
  bool itsIsApplicationPaused = false;
  /// <summary>
  /// Set by OnApplicationPauseByCamera. If it is set during a pause, that pause neither sets
  /// itsIsApplicationPaused nor closes the session on resume.
  /// </summary>
  bool itsIsApplicationPausedByCamera = false;
  /// <summary>
  /// Maps a client id to the name shown to others, after disambiguation; its keys are the
  /// registered clients. In Photon mode the ids must be GUID strings, as the Guid.Parse calls below
  /// require; in LAN mode they are the TCP sender id strings.
  /// </summary>
  Dictionary<String, String> itsNetworkNames = new Dictionary<string, string>();
  /// <summary>
  /// Maps a client id to the name the client asked for. ResolveNameConflicts compares it with the
  /// assigned name to move a client back to its requested name once that name is free.
  /// </summary>
  Dictionary<string, string> itsOriginalNames = new Dictionary<string, string>();

  /// <summary>
  /// Per-client outgoing queue for big-data messages, paired index by index with itsBigDataTypes.
  /// Both lists are appended together and trimmed at the front together, so element i of one is the
  /// type of element i of the other.
  /// </summary>
  Dictionary<string, List<byte[]>> itsBigDataMessages = new Dictionary<string, List<byte[]>>();
  Dictionary<string, List<short>> itsBigDataTypes = new Dictionary<string, List<short>>();
  /// <summary>
  /// Same pairing for all other relayed messages. UpdateMethod sends from these only when that
  /// client's big-data queue is empty.
  /// </summary>
  Dictionary<string, List<byte[]>> itsRealtimeDataMessages = new Dictionary<string, List<byte[]>>();
  Dictionary<string, List<short>> itsRealtimeDataTypes = new Dictionary<string, List<short>>();

  /// <summary>
  /// Raised after a new client registers, except when the new client is the host's own local
  /// client.
  /// </summary>
  public Action<string> EventReceivedClientConnect;
  /// <summary>
  /// Both pass true for an online (Photon) session and false for a LAN session.
  /// </summary>
  public Action<bool> EventStopSession, EventSessionStarted;

  /// <summary>
  /// Resolves collaborators and wires transport events. A client leaving on either transport goes
  /// to HandleEventServerDisconnect. A closed TCP session, a left Photon room or losing every TCP
  /// client stops the session. TCP exceptions are only logged. StartSession uses the references
  /// resolved here, so this must run first.
  /// </summary>
  public void Initialize()
  {

    itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
    itsTCPServer = KGFAccessor.GetObject<ZALTATRAServer>();
    itsNetwork = GetComponent<TTNetwork>();
    itsNetworkDiscovery = GetComponent<TTNetworkDiscovery>();

    itsTCPServer.EventClientDisconnected += HandleEventServerDisconnect;
    itsPhotonManager.EventClientDisconnected += HandleEventServerDisconnect;
    itsPhotonManager.EventLeftRoom += HandleEventServerStop;
    itsTCPServer.EventSessionClosed += HandleEventServerStop;
    itsTCPServer.EventAllClientConnectionsLost += HandleEventAllClientConnectionsLost;
    itsTCPServer.EventException += HandleMutedException;

  }

  /// <summary>
  /// Hosts automatically when the start-as-host command-line argument is set; the session itself
  /// starts after the delay in StartSessionDelayed.
  /// </summary>
  void Start()
  {

    if ((bool)TTGlobals.GetCommandLineArg(eCommandLineArgs.eStartAsHost))
      StartCoroutine(StartSessionDelayed());

  }

  /// <summary>
  /// Has an effect only if called before the pause it explains, because OnApplicationPause reads
  /// the flag when thePause is true.
  /// </summary>
  public void OnApplicationPauseByCamera()
  {

    itsIsApplicationPausedByCamera = true;

  }

  /// <summary>
  /// A normal pause of a running session only marks it, and the session is closed on resume. A
  /// camera pause just clears its flag on resume and leaves the session running.
  /// </summary>
  public void OnApplicationPause(bool thePause)
  {

    if (itsIsRunning && thePause && !itsIsApplicationPausedByCamera)
    {
      itsIsApplicationPaused = true;
      Debug.Log("pausing the application. close session after resuming!");
    }

    if (!thePause && itsIsApplicationPaused)
    {
      // Cleared before StopSession is called, because StopSession returns immediately while this
      // flag is set.
      itsIsApplicationPaused = false;
      Debug.Log("resumed application, close server");
      StopSession();
    }

    if (!thePause && itsIsApplicationPausedByCamera)
    {
      itsIsApplicationPausedByCamera = false;
      Debug.Log("resumed application, do not close server because application was paused by camera");
    }

  }

  /// <summary>
  /// Waits 5 seconds, then sets online or LAN mode and privacy from command-line arguments before
  /// starting the session.
  /// </summary>
  IEnumerator StartSessionDelayed()
  {

    yield return new WaitForSeconds(5f);

    if ((bool)TTGlobals.GetCommandLineArg(eCommandLineArgs.eStartOnlineSession))
    {
      itsPhotonManager.itsEnablePhoton = true;
      // Online sessions are private unless the public-session argument is given.
      itsPhotonManager.itsUsePrivateSession = !(bool)TTGlobals.GetCommandLineArg(eCommandLineArgs.eStartSessionPublic);
    }
    else
    {
      itsPhotonManager.itsEnablePhoton = false;
      itsPhotonManager.itsUsePrivateSession = false;
    }

    string aHostName = (string)TTGlobals.GetCommandLineArg(eCommandLineArgs.eHostName);

    // An empty host-name argument keeps the current network name.
    if (aHostName != String.Empty)
    {
      itsNetwork.SetNetworkName(aHostName);
    }

    StartSession();

    yield return null;

  }

  /// <summary>
  /// LAN handler table mapping each C2S type to a handler that either decodes the message or relays
  /// it. StartSession calls it before the TCP server starts.
  /// </summary>
  public void RegisterDataHandlers()
  {

    //Common
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_ClientConnect, OnServerReceivedClientConnect);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_RequestClientList, OnServerReceivedRequestClientList);

    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AddDrawCommandAnimationAdd, OnServerReceivedAddDrawCommandAnimationAdd);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AddDrawCommandAnimationDelete, OnServerReceivedAddDrawCommandAnimationDelete);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AddDrawCommandIncludeFile, OnServerReceivedAddDrawCommandIncludeFile);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AddDrawCommandAddPoint, OnServerReceivedAddDrawCommandAddPoint);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AddDrawCommandLineFinish, OnServerReceivedAddDrawCommandLineFinish);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AddDrawCommandLineInit, OnServerReceivedAddDrawCommandLineInit);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AddDrawCommandNodeCreateGroup, OnServerReceivedAddDrawCommandNodeCreateGroup);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AddDrawCommandNodeCreateImage, OnServerReceivedAddDrawCommandNodeCreateImage);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AddDrawCommandNodeCreateLayer, OnServerReceivedAddDrawCommandNodeCreateLayer);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AddDrawCommandNodeCreateViewport, OnServerReceivedAddDrawCommandNodeCreateViewport);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AddDrawCommandNodeDelete, OnServerReceivedAddDrawCommandNodeDelete);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_NodeSyncTransform, OnServerReceivedNodeSyncTransform);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_NodeSyncAlpha, OnServerReceivedNodeSyncAlpha);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_NodeSyncDepth, OnServerReceivedNodeSyncDepth);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_NodeSyncAnimationSpeed, OnServerReceivedNodeSyncAnimationSpeed);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_NodeLock, OnServerReceivedNodeLock);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_NodesFreeze, OnServerReceivedNodesFreeze);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_LineCommandBlock, OnServerReceivedLineCommandBlock);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_NodeLockActive, OnServerReceivedNodeLockActive);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_NodeBake, OnServerReceivedNodeBake);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_TimeSync, OnServerReceivedTimeSync);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AnimationTimesSync, OnServerReceivedAnimationTimesSync);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AnimationsPlayPause, OnServerReceivedAnimationsPlayPause);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AnimationsOffsets, OnServerReceivedAnimationsOffsets);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AnimationStrengthLinear, OnServerReceivedAnimationStrengthLinear);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AnimationManualControl, OnServerReceivedAnimationManualControl);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_BackgroundColor, OnServerReceivedBackgroundColor);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AimTrailCreate, OnServerReceivedAimTrailCreate);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AimTrailDestroy, OnServerReceivedAimTrailDestroy);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_AimTrailSetPosition, OnServerReceivedAimTrailSetPosition);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_SendBigDataToAll, OnServerReceivedSendBigDataToAll);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_LayerSetPointCount, OnServerReceivedLayerSetPointCount);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_CanvasChanged, OnServerReceivedCanvasChanged);
    // The client-to-client big-data header goes to the single receiver named inside the message
    // rather than to everyone.
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2C_SendBigDataHeader, OnServerReceivedSendBigDataToOne);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.S2AC_ClientNameChanged, OnClientNameChanged);
    itsTCPServer.RegisterHandler((Int16)eNetworkMessages.C2S_DeckItemRejected, OnDeckItemRejected);

  }

  /// <summary>
  /// Photon gets only the connect, client-list, name-change and deck-rejection handlers, so the
  /// relay handlers below are reached only through the TCP server.
  /// </summary>
  public void RegisterDataHandlersPhoton()
  {
    //Common
    itsPhotonManager.RegisterHandlerForServer((Int16)eNetworkMessages.C2S_ClientConnect, OnServerReceivedClientConnect);
    itsPhotonManager.RegisterHandlerForServer((Int16)eNetworkMessages.C2S_RequestClientList, OnServerReceivedRequestClientList);
    itsPhotonManager.RegisterHandlerForServer((Int16)eNetworkMessages.S2AC_ClientNameChanged, OnClientNameChanged);
    itsPhotonManager.RegisterHandlerForServer((Int16)eNetworkMessages.C2S_DeckItemRejected, OnDeckItemRejected);
  }

  /// <summary>
  /// Writes only when TTNetwork logging is enabled, wrapping the message in a yellow rich-text
  /// color tag for the Unity console.
  /// </summary>
  private void Log(String theMessage, String theCategory = "")
  {

    String aCategory = theCategory;

    if (itsNetwork.GetEnableLogging())
    {

      if (aCategory == "")
      {
        aCategory = "<color=#ffff00ff>server</color>";
      }
      else
      {
        aCategory = ("<color=#ffff00ff>" + aCategory + "</color>");
      }

      Debug.Log("<color=#ffff00ff>" + theMessage + "</color>");
    }


  }

  /// <summary>
  /// Gets the number of connected clients
  /// </summary>
  public int GetNumberOfConnectedClients()
  {
    // Counts entries in itsNetworkNames, which are clients that completed C2S_ClientConnect and
    // have not been removed since.
    return itsNetworkNames.Count;
  }

  /// <summary>
  /// Removes a departing client's names and queues, broadcasts "name,id" to everyone, then lets
  /// other clients reclaim a name the departing client freed.
  /// </summary>
  void HandleEventServerDisconnect(String theClientIP)
  {

    // With one or no registered clients the event is ignored and no state is removed.
    if (itsNetworkNames.Count <= 1)
    {
      return;
    }

    if (itsNetworkNames.ContainsKey(theClientIP))
    {

      String aName = itsNetworkNames[theClientIP];
      itsNetworkNames.Remove(theClientIP);
      itsOriginalNames.Remove(theClientIP);

      // Messages still queued for this client are discarded, not sent.
      if (itsBigDataMessages.ContainsKey(theClientIP))
      {
        itsBigDataMessages[theClientIP].Clear();
        itsBigDataMessages.Remove(theClientIP);
      }

      if (itsBigDataTypes.ContainsKey(theClientIP))
      {
        itsBigDataTypes[theClientIP].Clear();
        itsBigDataTypes.Remove(theClientIP);
      }

      if (itsRealtimeDataMessages.ContainsKey(theClientIP))
      {
        itsRealtimeDataMessages[theClientIP].Clear();
        itsRealtimeDataMessages.Remove(theClientIP);
      }

      if (itsRealtimeDataTypes.ContainsKey(theClientIP))
      {
        itsRealtimeDataTypes[theClientIP].Clear();
        itsRealtimeDataTypes.Remove(theClientIP);
      }

      String aMessage = aName + "," + theClientIP;
      SendClientDisconnected(aMessage);
      // Runs after the entry is gone, so a client shown as "Pen (2)" can move back to "Pen".
      ResolveNameConflicts();
    }
    else
    {
      Debug.LogError("got server disconnected from wrong ip: " + theClientIP);
    }

  }

  void HandleEventServerStop()
  {

    StopSession();

  }

  void HandleEventAllClientConnectionsLost()
  {

    StopSession();

  }

  /// <summary>
  /// Shows the exception message in the GUI and also logs it. The subscription in Initialize uses
  /// HandleMutedException, which only logs.
  /// </summary>
  void HandleException(Exception theException)
  {
    string aExceptionMessage = ": " + theException.Message;
    itsNetwork.ShowGuiMessageCombined("MSG_Exception", aExceptionMessage, false, false);
    Log("Exception on server networking: " + theException);
  }

  void HandleMutedException(Exception theException)
  {
    Log("Exception on server networking: " + theException);
  }

  /// <summary>
  /// Returns the base name, appending a number (e.g. "Alice (2)") if another network client
  /// already uses the same base name. Names are matched case-sensitively.
  /// </summary>
  String GetDisambiguatedName(String theBaseName, String theExcludeIP = null)
  {

    // Counts other clients already assigned exactly theBaseName. theExcludeIP is skipped so that a
    // client never conflicts with itself.
    int aExistingCount = 0;
    foreach (KeyValuePair<String, String> aEntry in itsNetworkNames)
    {
      if (aEntry.Key != theExcludeIP && aEntry.Value == theBaseName)
      {
        aExistingCount++;
      }
    }

    // Only an exact match on the base name causes a suffix. If other clients hold only "Pen (2)",
    // "Pen" is returned unchanged.
    if (aExistingCount == 0)
    {
      return theBaseName;
    }

    // Tries " (2)", " (3)" and so on until no other client holds the candidate. Example: others
    // hold "Pen" and "Pen (2)", so the loop skips "Pen (2)" and returns "Pen (3)". The loop ends
    // because the number of clients is finite.
    for (int aSuffix = 2; ; aSuffix++)
    {
      String aCandidate = string.Format("{0} ({1})", theBaseName, aSuffix);
      bool aTaken = false;
      foreach (KeyValuePair<String, String> aEntry in itsNetworkNames)
      {
        if (aEntry.Key != theExcludeIP && aEntry.Value == aCandidate)
        {
          aTaken = true;
          break;
        }
      }

      if (!aTaken)
      {
        return aCandidate;
      }
    }
  }

  /// <summary>
  /// Walks every client's (original, assigned) history and fixes up assigned names so
  /// each client regains the highest-priority name they asked for. Earlier-joining
  /// clients keep their name; later-joining clients that were disambiguated from the
  /// freed slot get re-promoted once that name is free again.
  /// </summary>
  void ResolveNameConflicts()
  {

    // Changes are collected here and sent after the loop. itsNetworkNames is updated in place, so
    // later iterations already see earlier reassignments when they disambiguate.
    List<KeyValuePair<String, String>> aChanges = new List<KeyValuePair<string, string>>();

    foreach (KeyValuePair<String, String> aOriginal in itsOriginalNames)
    {
      String aIP = aOriginal.Key;
      String aOriginalName = aOriginal.Value;
      String aCurrentAssigned = itsNetworkNames.ContainsKey(aIP) ? itsNetworkNames[aIP] : null;

      // A client with no assigned name, or one already holding its requested name, needs no
      // change.
      if (aCurrentAssigned == null || aCurrentAssigned == aOriginalName)
      {
        continue;
      }

      // Example: A holds "Pen", and B joined as "Pen" and got "Pen (2)". After A leaves, B's
      // desired name is "Pen" again, so B is renamed and the change is broadcast.
      String aDesiredAssigned = GetDisambiguatedName(aOriginalName, aIP);
      if (aDesiredAssigned == aCurrentAssigned)
      {
        continue;
      }

      itsNetworkNames[aIP] = aDesiredAssigned;
      aChanges.Add(new KeyValuePair<string, string>(aIP, aDesiredAssigned));
    }

    // Each change is broadcast and also passed directly to the local client object.
    foreach (KeyValuePair<string, string> aChange in aChanges)
    {
      SendClientNameChanged(aChange.Key, aChange.Value);
      itsNetworkClient.NotifyNameChanged(aChange.Key, aChange.Value);
    }
  }

  /// <summary>
  /// Registers a client on its first C2S_ClientConnect; a repeat from an already registered id does
  /// nothing.
  /// </summary>
  void OnServerReceivedClientConnect(String theSenderIP, byte[] theNetworkMessage)
  {

    NetworkDataConverter aConverter = new NetworkDataConverter(theNetworkMessage);
    TTNetworkMessageString aMessage = TTNetworkMessageString.Decode(aConverter);
    // The payload is comma-separated and only its first field, the name, is used. The id comes
    // from the transport sender, not from the payload.
    String[] aMessageSplit = aMessage.itsString.Split(',');
    String aClientName = aMessageSplit[0];
    String aClientIP = theSenderIP;
    Log("Received C2S_ClientConnect from " + aClientIP + ": " + aClientName, "sr");

    if (!itsNetworkNames.ContainsKey(aClientIP))
    {

      // The requested name is stored before disambiguation so that ResolveNameConflicts can
      // restore it later.
      itsOriginalNames.Add(aClientIP, aClientName);
      String aAssignedName = GetDisambiguatedName(aClientName, aClientIP);
      itsNetworkNames.Add(aClientIP, aAssignedName);
      // All four queue lists are created here. SendToAllExcept iterates itsRealtimeDataMessages
      // and UpdateMethod indexes the other dictionaries with the same keys, so the four must keep
      // identical key sets.
      List<Byte[]> aBigDataMessages = new List<Byte[]>();
      itsBigDataMessages.Add(aClientIP, aBigDataMessages);
      List<Int16> aBigDataTypes = new List<Int16>();
      itsBigDataTypes.Add(aClientIP, aBigDataTypes);
      List<Byte[]> aRealtimeDataMessages = new List<Byte[]>();
      itsRealtimeDataMessages.Add(aClientIP, aRealtimeDataMessages);
      List<Int16> aRealtimeDataTypes = new List<Int16>();
      itsRealtimeDataTypes.Add(aClientIP, aRealtimeDataTypes);

      // Broadcast to everyone as "assignedName,id".
      String aMessageOut = aAssignedName + "," + aClientIP;
      SendClientConnected(aMessageOut);

      // If the requested name was taken, a separate rename message tells everyone the client's
      // suffixed name.
      if (aAssignedName != aClientName)
      {
        SendClientNameChanged(aClientIP, aAssignedName);
        itsNetworkClient.NotifyNameChanged(aClientIP, aAssignedName);
      }

      // The host's own local client is not reported through EventReceivedClientConnect.
      if (itsNetworkClient.GetIP() != aClientIP)
      {
        if (EventReceivedClientConnect != null)
        {
          EventReceivedClientConnect(aClientIP);
        }
      }
    }

  }

  /// <summary>
  /// The payload is the new requested name, and the sender id identifies which client is renaming.
  /// </summary>
  void OnClientNameChanged(String theSenderIP, byte[] theNetworkMessage)
  {
    NetworkDataConverter aConverter = new NetworkDataConverter(theNetworkMessage);
    TTNetworkMessageString aMessage = TTNetworkMessageString.Decode(aConverter);
    HandleNameChanged(theSenderIP, aMessage.itsString);
  }

  /// <summary>
  /// Updates a client's network name on the server. The assigned name is the requested
  /// base name, suffixed with " (n)" if another client already owns that base name.
  /// Also re-runs conflict resolution so any later-joining clients whose
  /// previous assigned name came from this freed slot can revert to their original.
  /// </summary>
  public void HandleNameChanged(String theClientIP, String theName)
  {
    if (itsNetworkNames.ContainsKey(theClientIP))
    {
      // Overwrites the stored request, so the client's earlier name is no longer a candidate for
      // re-promotion.
      itsOriginalNames[theClientIP] = theName;
      // Excludes the client itself, so renaming to its current name keeps it unsuffixed. Example:
      // A is "Pen" and B is "Pen (2)". A renames to "Ink" and gets "Ink", then
      // ResolveNameConflicts moves B to "Pen".
      String aAssignedName = GetDisambiguatedName(theName, theClientIP);
      itsNetworkNames[theClientIP] = aAssignedName;

      SendClientNameChanged(theClientIP, aAssignedName);
      itsNetworkClient.NotifyNameChanged(theClientIP, aAssignedName);

      ResolveNameConflicts();
    }
    else
    {
      Debug.LogError("Couldn't find NetworkName with key " + theClientIP + ". Could not update name.");
    }
  }

  /// <summary>
  /// Parses "owner;item;reason" sent by the rejecting client, ignoring any fields after the third.
  /// Fewer than three fields are logged and dropped. The sender id becomes the refusing client in
  /// the forwarded message.
  /// </summary>
  void OnDeckItemRejected(String theSenderIP, byte[] theNetworkMessage)
  {
    NetworkDataConverter aConverter = new NetworkDataConverter(theNetworkMessage);
    TTNetworkMessageString aMessage = TTNetworkMessageString.Decode(aConverter);
    String aPayload = aMessage.itsString;

    // Payload format: "<ownerClientId>;<deckItemId>;<reasonCode>"
    String[] aParts = aPayload?.Split(';');
    if (aParts == null || aParts.Length < 3)
    {
      Debug.LogWarning("[TTNetworkServer] C2S_DeckItemRejected from " + theSenderIP + ": malformed payload");
      return;
    }

    String aOwnerID = aParts[0];
    String aDeckItemID = aParts[1];
    int aReasonCode;
    // A reason code that is not an integer drops the message.
    if (!Int32.TryParse(aParts[2], out aReasonCode))
    {
      Debug.LogWarning("[TTNetworkServer] C2S_DeckItemRejected from " + theSenderIP + ": bad reasonCode '" + aParts[2] + "'");
      return;
    }

    HandleDeckItemRejected(theSenderIP, aOwnerID, aDeckItemID, aReasonCode);
  }

  /// <summary>
  /// Forwards a deck-item rejection from one client back to the owning client. If the server
  /// also happens to be the owner, notifies its own client object directly.
  /// </summary>
  public void HandleDeckItemRejected(String theRefusingClientID, String theTargetSenderID, String theDeckItemID, int theReasonCode)
  {
    // A null or empty owner id has no destination, so nothing is sent.
    if (String.IsNullOrEmpty(theTargetSenderID))
    {
      return;
    }

    TTNetworkMessageString aMessage = new TTNetworkMessageString();
    // The outgoing payload replaces the owner with the refusing client: "refuser;item;reason".
    aMessage.itsString = string.Format("{0};{1};{2}", theRefusingClientID, theDeckItemID, theReasonCode);
    NetworkDataConverter aConverter = new NetworkDataConverter();

    if (itsPhotonManager.itsEnablePhoton)
    {
      // The owner id is compared case-insensitively with the local client's id, and a match is
      // delivered in-process without networking.
      if (String.Equals(theTargetSenderID, itsNetworkClient.GetIP(), StringComparison.OrdinalIgnoreCase))
      {
        itsNetworkClient.NotifyDeckItemRejected(theRefusingClientID, theDeckItemID, theReasonCode);
      }
      else
      {
        // In Photon mode the owner id must be a GUID string; otherwise Guid.Parse throws a
        // FormatException.
        Guid aReceiverGuid = Guid.Parse(theTargetSenderID);
        itsPhotonManager.SendData((Int16)eNetworkMessages.S2C_DeckItemRejected, aMessage.GetBytes(aConverter), aReceiverGuid, false);
      }
    }
    else
    {
      if (String.Equals(theTargetSenderID, itsNetworkClient.GetIP(), StringComparison.OrdinalIgnoreCase))
      {
        itsNetworkClient.NotifyDeckItemRejected(theRefusingClientID, theDeckItemID, theReasonCode);
      }
      else
      {
        itsTCPServer.SendDataToClient(theTargetSenderID, (Int16)eNetworkMessages.S2C_DeckItemRejected, aMessage.GetBytes(aConverter));
      }
    }
  }

  void OnServerReceivedRequestClientList(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_RequestClientList from" + theSenderIP, "sr");
    // Only registered senders receive the client list.
    if (itsNetworkNames.ContainsKey(theSenderIP))
    {
      SendClientList(theSenderIP);
    }
  }

  #region DrawCommands

  /// <summary>
  /// Every relay handler in this region forwards the raw bytes unchanged, without decoding them, to
  /// every other registered client under the matching S2C type.
  /// </summary>
  void OnServerReceivedAddDrawCommandAnimationAdd(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AddDrawCommandAnimationAdd from " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AddDrawCommandAnimationAdd, theNetworkMessage);
  }

  void OnServerReceivedAddDrawCommandAnimationDelete(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AddDrawCommandAnimationDelete from " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AddDrawCommandAnimationDelete, theNetworkMessage);
  }

  void OnServerReceivedAddDrawCommandIncludeFile(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AddDrawCommandAnimationIncludeFile from " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AddDrawCommandIncludeFile, theNetworkMessage);
  }

  void OnServerReceivedAddDrawCommandAddPoint(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AddDrawCommandAddPoint from " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AddDrawCommandAddPoint, theNetworkMessage);
  }

  void OnServerReceivedAddDrawCommandLineFinish(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AddDrawCommandLineFinish from " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AddDrawCommandLineFinish, theNetworkMessage);
  }

  void OnServerReceivedAddDrawCommandLineInit(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AddDrawCommandLineInit from " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AddDrawCommandLineInit, theNetworkMessage);
  }

  void OnServerReceivedAddDrawCommandNodeCreateGroup(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AddDrawCommandNodeCreateGroup from " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AddDrawCommandNodeCreateGroup, theNetworkMessage);
  }

  void OnServerReceivedAddDrawCommandNodeCreateImage(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AddDrawCommandNodeCreateImage from " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AddDrawCommandNodeCreateImage, theNetworkMessage);
  }

  void OnServerReceivedAddDrawCommandNodeCreateLayer(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AddDrawCommandNodeCreateLayer from " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AddDrawCommandNodeCreateLayer, theNetworkMessage);
  }

  void OnServerReceivedAddDrawCommandNodeCreateViewport(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AddDrawCommandNodeCreateViewport from " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AddDrawCommandNodeCreateViewport, theNetworkMessage);
  }

  void OnServerReceivedAddDrawCommandNodeDelete(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AddDrawCommandNodeDeletefrom " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AddDrawCommandNodeDelete, theNetworkMessage);
  }

  void OnServerReceivedNodeSyncTransform(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_NodeSyncTransform " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_NodeSyncTransform, theNetworkMessage);
  }

  void OnServerReceivedNodeSyncAlpha(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_NodeSyncAlpha " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_NodeSyncAlpha, theNetworkMessage);
  }

  void OnServerReceivedNodeSyncDepth(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_NodeSyncDepth " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_NodeSyncDepth, theNetworkMessage);
  }

  void OnServerReceivedNodeSyncAnimationSpeed(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_NodeSyncAnimationSpeed " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_NodeSyncAnimationSpeed, theNetworkMessage);
  }

  void OnServerReceivedNodeLock(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_NodeLock " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_NodeLock, theNetworkMessage);
  }

  void OnServerReceivedNodesFreeze(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_NodesFreeze " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_NodesFreeze, theNetworkMessage);
  }

  void OnServerReceivedLineCommandBlock(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_LineCommandBlock " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_LineCommandBlock, theNetworkMessage);
  }

  void OnServerReceivedNodeLockActive(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_NodeLockActive " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_NodeLockActive, theNetworkMessage);
  }

  void OnServerReceivedNodeBake(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_NodeBake " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_NodeBake, theNetworkMessage);
  }

  /// <summary>
  /// Time and animation-time syncs are relayed without logging, unlike the other relays.
  /// </summary>
  void OnServerReceivedTimeSync(String theSenderIP, byte[] theNetworkMessage)
  {
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_TimeSync, theNetworkMessage);
  }

  void OnServerReceivedAnimationTimesSync(String theSenderIP, byte[] theNetworkMessage)
  {
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AnimationTimesSync, theNetworkMessage);
  }

  void OnServerReceivedAnimationsPlayPause(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AnimationsPlayPause " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AnimationsPlayPause, theNetworkMessage);
  }

  void OnServerReceivedAnimationsOffsets(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AnimationsOffsets " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AnimationsOffsets, theNetworkMessage);
  }

  void OnServerReceivedAnimationStrengthLinear(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AnimationStrengthLinear " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AnimationStrengthLinear, theNetworkMessage);
  }

  void OnServerReceivedAnimationManualControl(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AnimationManualControl " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AnimationManualControl, theNetworkMessage);
  }

  void OnServerReceivedBackgroundColor(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_BackgroundColor " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_BackgroundColor, theNetworkMessage);
  }

  void OnServerReceivedAimTrailCreate(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AimTrailCreate " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AimTrailCreate, theNetworkMessage);
  }
  void OnServerReceivedCanvasChanged(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_CanvasChanged " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_CanvasChanged, theNetworkMessage);
  }

  void OnServerReceivedAimTrailDestroy(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AimTrailDestroy " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AimTrailDestroy, theNetworkMessage);
  }

  void OnServerReceivedAimTrailSetPosition(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_AimTrailSetPosition " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_AimTrailSetPosition, theNetworkMessage);
  }

  void OnServerReceivedLayerSetPointCount(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_LayerSetPointCount " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_LayerSetPointCount, theNetworkMessage);
  }

  /// <summary>
  /// Decodes the message only to read itsIPReceiver and then forwards the original bytes. If the
  /// receiver is not registered, SendTo drops the message.
  /// </summary>
  void OnServerReceivedSendBigDataToOne(String theSenderIP, byte[] theNetworkMessage)
  {
    NetworkDataConverter aConverter = new NetworkDataConverter(theNetworkMessage);
    TTNetworkMessageBigData aMessage = TTNetworkMessageBigData.Decode(aConverter);

    Log("Received C2C_SendBigDataHeader from: " + theSenderIP, "sr");
    SendTo(aMessage.itsIPReceiver, (Int16)eNetworkMessages.S2C_SendBigData, theNetworkMessage);
  }

  /// <summary>
  /// Queued as big data for each other client, because SendToAllExcept routes S2C_SendBigDataToAll
  /// to the big-data queues.
  /// </summary>
  void OnServerReceivedSendBigDataToAll(String theSenderIP, byte[] theNetworkMessage)
  {
    Log("Received C2S_SendBigDataToAll from: " + theSenderIP, "sr");
    SendToAllExcept(theSenderIP, (Int16)eNetworkMessages.S2C_SendBigDataToAll, theNetworkMessage);
  }

  #endregion

  #region ClientServer Communication

  /// <summary>
  /// The mode is fixed by itsEnablePhoton at this moment. StopSession reads the same flag to decide
  /// what to shut down, so changing it mid-session makes StopSession take the other branch.
  /// </summary>
  public void StartSession()
  {
    bool aOnlineSession = itsPhotonManager.itsEnablePhoton;

    if (aOnlineSession)
    {
      // Online: handlers are registered with Photon and the session is created under the current
      // network name.
      RegisterDataHandlersPhoton();

      String aNetworkName = itsNetwork.GetNetworkName();
      Debug.Log("aNetworkName: " + aNetworkName);
      itsPhotonManager.CreateSession(aNetworkName);
      itsIsRunning = true;
    }
    else
    {
      // LAN: handlers are registered, the TCP server listens on itsNetwork.itsPort, discovery
      // starts, and the host's own client joins over loopback.
      RegisterDataHandlers();
      itsTCPServer.Init(itsNetwork.itsPort);
      itsTCPServer.StartServer();
      itsNetworkDiscovery.StartServer();

      itsIsRunning = true;

      TTNetworkClient aClient = KGFAccessor.GetObject<TTNetworkClient>();
      aClient.JoinSession(IPAddress.Loopback, "localhost", true);
      Log("Started session on:" + aClient.GetIP() + ":" + itsNetwork.itsPort.ToString(), "ss");
    }

    EventSessionStarted?.Invoke(aOnlineSession);
  }

  public bool GetIsRunning()
  {
    return itsIsRunning;
  }

  public void StopSession()
  {
    // Does nothing when no session is running, or while an OS pause is pending (see
    // OnApplicationPause).
    if (!itsIsRunning || itsIsApplicationPaused)
    {
      return;
    }

    bool aOnlineSession = itsPhotonManager.itsEnablePhoton;

    // Online mode disconnects Photon. LAN mode stops discovery and closes the TCP server if it is
    // still running. Both modes reset the network type and clear itsIsRunning.
    if (aOnlineSession)
    {
      itsPhotonManager.Disconnect();
      itsNetwork.SetNetworkType(TTNetwork.eNetworkType.eNone);
      itsIsRunning = false;
    }
    else
    {
      Debug.Log("network discovery server running");
      itsNetworkDiscovery.Stop();

      itsNetworkNames.Clear();
      itsOriginalNames.Clear();

      itsNetwork.SetNetworkType(TTNetwork.eNetworkType.eNone);
      itsIsRunning = false;

      if (itsTCPServer.Running)
      {
        itsTCPServer.CloseServer();
      }
    }

    // Per-client state is cleared for both modes, and queued messages that UpdateMethod had not
    // yet sent are dropped.
    itsNetworkNames.Clear();
    itsOriginalNames.Clear();

    foreach (List<Byte[]> aList in itsBigDataMessages.Values)
    {
      aList.Clear();
    }
    itsBigDataMessages.Clear();

    foreach (List<Int16> aList in itsBigDataTypes.Values)
    {
      aList.Clear();
    }
    itsBigDataTypes.Clear();

    foreach (List<Byte[]> aList in itsRealtimeDataMessages.Values)
    {
      aList.Clear();
    }
    itsRealtimeDataMessages.Clear();

    foreach (List<Int16> aList in itsRealtimeDataTypes.Values)
    {
      aList.Clear();
    }
    itsRealtimeDataTypes.Clear();

    // Null-conditional because itsNetworkClient is set only in Initialize.
    itsNetworkClient?.AbortTransfers();

    EventStopSession?.Invoke(aOnlineSession);
  }

  /// <summary>
  /// Broadcast to every client. In Photon mode Guid.Empty is passed as the receiver, unlike the
  /// per-client sends, which pass a parsed client GUID.
  /// </summary>
  public void SendClientConnected(String theNetworkID)
  {
    TTNetworkMessageString aMessage = new TTNetworkMessageString();
    aMessage.itsString = theNetworkID;
    Log("Sent S2AC_ClientConnected:" + theNetworkID, "ss");

    NetworkDataConverter aConverter = new NetworkDataConverter();

    if (itsPhotonManager.itsEnablePhoton)
    {
      itsPhotonManager.SendData((Int16)eNetworkMessages.S2AC_ClientConnected, aMessage.GetBytes(aConverter), Guid.Empty);
    }
    else
    {
      itsTCPServer.SendDataToAllClients((Int16)eNetworkMessages.S2AC_ClientConnected, aMessage.GetBytes(aConverter));
    }
  }

  public void SendClientNameChanged(String clientIP, String clientName)
  {
    TTNetworkMessageString aMessage = new TTNetworkMessageString();
    // The payload is "id;name", semicolon-separated, unlike the comma-separated connect and
    // disconnect messages.
    aMessage.itsString = clientIP + ";" + clientName;
    NetworkDataConverter aConverter = new NetworkDataConverter();

    if (itsPhotonManager.itsEnablePhoton)
    {
      itsPhotonManager.SendData((Int16)eNetworkMessages.S2AC_ClientNameChanged, aMessage.GetBytes(aConverter), Guid.Empty);
    }
    else
    {
      itsTCPServer.SendDataToAllClients((Int16)eNetworkMessages.S2AC_ClientNameChanged, aMessage.GetBytes(aConverter));
    }
  }

  public void SendClientDisconnected(String theMessage)
  {
    TTNetworkMessageString aMessage = new TTNetworkMessageString();
    aMessage.itsString = theMessage;

    Log("Sent S2AC_ClientDisconnected:" + theMessage, "ss");

    NetworkDataConverter aConverter = new NetworkDataConverter();

    if (itsPhotonManager.itsEnablePhoton)
    {
      itsPhotonManager.SendData((Int16)eNetworkMessages.S2AC_ClientDisconnected, aMessage.GetBytes(aConverter), Guid.Empty);
    }
    else
    {
      itsTCPServer.SendDataToAllClients((Int16)eNetworkMessages.S2AC_ClientDisconnected, aMessage.GetBytes(aConverter));
    }
  }

  /// <summary>
  /// Builds "id;name;false" for each client, joins them with commas, then removes the trailing
  /// comma. Example: two clients give "a;Pen;false,b;Ink;false".
  /// </summary>
  public void SendClientList(String theReceiverIP)
  {
    TTNetworkMessageString aMessage = new TTNetworkMessageString();
    aMessage.itsString = "";

    foreach (KeyValuePair<string, string> aNetNameTuple in itsNetworkNames)
    {
      aMessage.itsString += aNetNameTuple.Key;
      aMessage.itsString += ";";
      aMessage.itsString += aNetNameTuple.Value;
      aMessage.itsString += ";";
      aMessage.itsString += "false";
      aMessage.itsString += ",";
    }

    // Remove last comma
    aMessage.itsString = aMessage.itsString.Remove(aMessage.itsString.Length - 1, 1);

    Log("Sent S2C_SendClientList to" + theReceiverIP + ": " + aMessage.itsString, "ss");
    NetworkDataConverter aConverter = new NetworkDataConverter();
    if (itsPhotonManager.itsEnablePhoton)
    {
      // In Photon mode the receiver id must parse as a GUID.
      Guid aReceiverGuid = Guid.Parse(theReceiverIP);
      itsPhotonManager.SendData((Int16)eNetworkMessages.S2C_SendClientList, aMessage.GetBytes(aConverter), aReceiverGuid);
    }
    else
    {
      itsTCPServer.SendDataToClient(theReceiverIP, (Int16)eNetworkMessages.S2C_SendClientList, aMessage.GetBytes(aConverter));
    }
  }

  /// <summary>
  /// Enqueues the message for every registered client except the sender and calls UpdateMethod
  /// after each enqueue. UpdateMethod sends one message from every client's queue per call, so with
  /// empty queues each recipient's copy goes out at once. With backlogs, each call also advances
  /// the other clients' queues.
  /// </summary>
  void SendToAllExcept(String theIPNotToSendTo, Int16 theType, byte[] theMessage)
  {
    int fanout = 0;
    foreach (KeyValuePair<string, List<Byte[]>> aListTuple in itsRealtimeDataMessages)
    {
      String aReceivingClientIP = aListTuple.Key;
      if (aReceivingClientIP != theIPNotToSendTo)
      {
        fanout++;
        // Only S2C_SendBigDataToAll goes to the big-data queue; every other type is realtime.
        if (theType == (Int16)eNetworkMessages.S2C_SendBigDataToAll)
        {
          // The same byte array is queued for every recipient.
          itsBigDataMessages[aReceivingClientIP].Add(theMessage);
          itsBigDataTypes[aReceivingClientIP].Add(theType);
        }
        else
        {
          itsRealtimeDataMessages[aReceivingClientIP].Add(theMessage);
          itsRealtimeDataTypes[aReceivingClientIP].Add(theType);
        }

        UpdateMethod();
      }
    }
    // Logs a diagnostic only when more than one client receives the message.
    if (fanout > 1)
    {
      UnityEngine.Debug.Log(string.Format("[TTNetDiag] SendToAllExcept: type={0}, fanout={1}, msgSize={2}B",
        theType, fanout, theMessage.Length));
    }
  }

  void SendTo(String theReceiverIP, Int16 theType, byte[] theMessage)
  {
    // Queues for one client. An id with no queues, whether never registered or already removed, is
    // silently dropped. Only S2C_SendBigData uses the big-data queue.
    if (itsBigDataMessages.ContainsKey(theReceiverIP))
    {
      if (theType == (Int16)eNetworkMessages.S2C_SendBigData)
      {
        itsBigDataMessages[theReceiverIP].Add(theMessage);
        itsBigDataTypes[theReceiverIP].Add(theType);
      }
      else
      {
        itsRealtimeDataMessages[theReceiverIP].Add(theMessage);
        itsRealtimeDataTypes[theReceiverIP].Add(theType);
      }
      UpdateMethod();
    }
  }

  /// <summary>
  /// Sends at most one message per client per call: the head of its big-data queue if there is one,
  /// otherwise the head of its realtime queue. A backlog of big data therefore holds back that
  /// client's realtime messages until it is drained.
  /// </summary>
  public void UpdateMethod()
  {
    // Diagnostic: with more than one client and more than 10 messages queued in total, logs the
    // totals. Example: 2 clients with 4 big and 7 realtime messages queued give 11, which is
    // logged.
    if (itsBigDataMessages.Count > 1)
    {
      int totalBig = 0;
      int totalRealtime = 0;
      foreach (String k in itsBigDataMessages.Keys)
      {
        totalBig += itsBigDataMessages[k].Count;
        // Relies on itsRealtimeDataMessages having the same keys as itsBigDataMessages.
        totalRealtime += itsRealtimeDataMessages[k].Count;
      }
      if (totalBig + totalRealtime > 10)
      {
        UnityEngine.Debug.Log(string.Format("[TTNetDiag] ServerQueues: clients={0}, bigData={1}, realtime={2}",
          itsBigDataMessages.Count, totalBig, totalRealtime));
      }
    }

    foreach (String aReceivingClientIP in itsBigDataMessages.Keys)
    {
      List<Byte[]> aDataMessages = itsBigDataMessages[aReceivingClientIP];
      List<Int16> aDataTypes = itsBigDataTypes[aReceivingClientIP];

      // big data first
      if (aDataMessages.Count > 0)
      {
        // Type and message are removed from the front together so the paired lists stay aligned.
        Int16 aType = aDataTypes[0];
        byte[] aMessage = aDataMessages[0];
        aDataTypes.RemoveAt(0);
        aDataMessages.RemoveAt(0);


        // In Photon mode the client key is parsed as a GUID receiver; in LAN mode it is the id
        // string passed to the TCP server.
        if (itsPhotonManager.itsEnablePhoton)
        {

          Guid aReceiverGuid;
          if (aType == (Int16)eNetworkMessages.S2C_SendBigDataToAll)
          {
            aReceiverGuid = Guid.Parse(aReceivingClientIP);
            Debug.Log("#aReceiverGuid: " + aReceiverGuid);
          }

          aReceiverGuid = Guid.Parse(aReceivingClientIP);
          Guid aChannelGuid = Guid.NewGuid();
          itsPhotonManager.SendData(aType, aMessage, aReceiverGuid);

        }
        else
        {
          itsTCPServer.SendDataToClient(aReceivingClientIP, aType, aMessage);
        }

        Log("Sent big data: " + aType + " to " + aReceivingClientIP, "ss");
      }
      else
      {
        List<Byte[]> aDataMessagesRealtime = itsRealtimeDataMessages[aReceivingClientIP];
        List<Int16> aDataTypesRealtime = itsRealtimeDataTypes[aReceivingClientIP];

        if (aDataMessagesRealtime.Count > 0)
        {
          Int16 aType = aDataTypesRealtime[0];
          byte[] aMessage = aDataMessagesRealtime[0];
          aDataTypesRealtime.RemoveAt(0);
          aDataMessagesRealtime.RemoveAt(0);

          if (itsPhotonManager.itsEnablePhoton)
          {
            Guid aReceiverGuid = Guid.Parse(aReceivingClientIP);
            itsPhotonManager.SendData(aType, aMessage, aReceiverGuid);
          }
          else
          {
            itsTCPServer.SendDataToClient(aReceivingClientIP, aType, aMessage);
          }
          Log("Sent realtime: " + aType + " to " + aReceivingClientIP, "ss");
        }

      }
    }
  }

  /// <summary>
  /// Compresses the payload and queues it for one client as scene data. If compression yields null
  /// or an empty array, nothing is sent. The sender field is the host's own client id.
  /// </summary>
  public void SendBigData(String theIPReceiver, Byte[] theBytes)
  {
    Byte[] aCompressedBytes = CompressionManager.Compress(theBytes);

    if (aCompressedBytes != null && aCompressedBytes.Length != 0)
    {
      Debug.Log("compressed array from: " + theBytes.Length + " bytes to " + aCompressedBytes.Length + " bytes");

      TTNetworkMessageBigData aMessage = new TTNetworkMessageBigData();
      aMessage.itsIPReceiver = theIPReceiver;
      aMessage.itsIPSender = itsNetworkClient.GetIP();
      aMessage.itsPayloadSize = aCompressedBytes.Length;
      aMessage.itsPayload = aCompressedBytes;
      aMessage.itsSendToAllTargets = false;
      aMessage.itsBigDataType = TTNetworkMessageBigData.eBigDataType.eAllSceneData;
      aMessage.itsAdditionalData = "";

      NetworkDataConverter aConverter = new NetworkDataConverter();
      // Goes through SendTo as S2C_SendBigData, so it lands in the receiver's big-data queue and
      // is dropped if the receiver is not registered.
      SendTo(theIPReceiver, (Int16)eNetworkMessages.S2C_SendBigData, aMessage.GetBytes(aConverter));
    }
  }

  #endregion

}
