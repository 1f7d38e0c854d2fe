/*
 * Runs a TCP server for a Unity object: a background accept thread creates a ClientConnection per
 * client socket, and each connection runs its own read and write threads. Worker threads never
 * raise events; they push received frames, send results, connects, disconnects, exceptions and
 * progress into queues, each locked on itself. Update, which reads Time.frameCount and so runs on
 * Unity's main thread, drains those queues, routes payloads to handlers by their 2-byte type
 * prefix and raises the public events. Init must run before StartServer, because it creates the
 * queues and the connection list that the threads use, and CloseServer stops accepting, closes
 * every connection and clears the handlers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using System.Linq;

public class ZALTATRAServer : KGFObject
{
    /// <summary>
    /// Set true by StartServer and false by CloseServer; no code here reads it.
    /// </summary>
    public bool Running { get; set; }
    /// <summary>
    /// Copied onto each accepted socket, and WriteData passes at most socket.SendBufferSize bytes
    /// per Send call, so with 1024 a 3020-byte frame is handed over in at least three chunks, each
    /// reported as sending progress.
    /// </summary>
    public int SendBufferSize = 1024;

    /// <summary>
    /// One handler per 2-byte data type, looked up by Decode from Update. The dictionary is not
    /// locked, so registering while Update runs on another thread is not guarded.
    /// </summary>
    private Dictionary<short, Action<string, byte[]>> itsListOfDataHandler = new Dictionary<short, Action<string, byte[]>>();

    /// <summary>
    /// Set by Init and read by the accept thread when it binds.
    /// </summary>
    private int port;
    /// <summary>
    /// Gates Update and CloseServer until Init has created the queues.
    /// </summary>
    private bool initialized = false;
    /// <summary>
    /// Created on the accept thread and closed by StopListeningForConnections.
    /// </summary>
    private Socket connectionListener;
    private Thread newConnectionListenerThread;
    /// <summary>
    /// Also serves as the lock object; the accept thread adds and connection threads remove, so
    /// readers work on a copy from GetClientConnectionsSnapshot.
    /// </summary>
    public List<ClientConnection> clientConnections { get; private set; }
    /// <summary>
    /// Loop flag of the accept thread; when false, an exception from Accept is treated as shutdown
    /// rather than an error.
    /// </summary>
    private bool listeningForConnections;
    private ManualResetEvent _connectionListenerReset;

    /// <summary>
    /// Each queue below is filled by worker threads and drained by Update, always under a lock on
    /// the queue itself.
    /// </summary>
    private Queue<ReceivedItem> receivedItems;
    private Queue<SentItem> sentItems;
    /// <summary>
    /// Filled by ReadData as soon as a frame's 20-byte header has arrived, before its payload is
    /// read.
    /// </summary>
    private Queue<ZALTATRATransmissionProtocol.DataPackage> startReceivingData;
    private Queue<ClientConnection> connectEvents;
    private Queue<ClientConnection> disconnectEvents;
    private Queue<Exception> exceptions;
    /// <summary>
    /// An entry means the accept loop failed; Update raises EventSessionClosed once and clears all
    /// entries, so several entries in one frame give one event.
    /// </summary>
    private Queue<bool> closeServerQueue;
    
    /// <summary>
    /// All events below are raised from Update, except EventSessionClosed, which OnDisable also
    /// raises directly.
    /// </summary>
    public Action<int, Guid> EventStartReceivingData;
    public Action<string, int> EventSentClientData;
    public Action<string, byte[]> EventReceivedClientData;
    public Action<string, float, Guid> EventReceivingDataProgress;
    public Action<string, float, Guid> EventSendingDataProgress;
    public Action<string, string> EventClientConnected;
    public Action<string> EventClientDisconnected;
    public Action EventSessionClosed;
    public Action<Exception> EventException;
    public Action EventAllClientConnectionsLost;

    /// <summary>
    /// Counter used to number the client connections, reset on Init.
    /// </summary>
    private static uint connectionID;

    /// <summary>
    /// Register a handler for a specific data type
    /// </summary>
    /// <param name="theDataType">The message type to handle</param>
    /// <param name="theHandler">The message handler</param>
    public void RegisterHandler(short theDataType, Action<string, byte[]> theHandler)
    {
        // A second registration for the same type is logged and ignored, so the first handler
        // stays in place.
        if (!itsListOfDataHandler.ContainsKey(theDataType))
            itsListOfDataHandler.Add(theDataType, theHandler);
        else Debug.LogError("Handler for Datatype: " + theDataType + " already registered");
    }
    
    public void UnregisterHandlers()
    {
        // CloseServer calls this, so handlers must be registered again after a close before they
        // can run.
        itsListOfDataHandler.Clear();
    }

    /// <summary>
    /// Calling Init again replaces the list and every queue, so pending items are dropped and
    /// existing connections no longer appear in the list.
    /// </summary>
    public void Init(int port)
    {
        this.port = port;
        clientConnections = new List<ClientConnection>();
        receivedItems = new Queue<ReceivedItem>();
        sentItems = new Queue<SentItem>();
        connectEvents = new Queue<ClientConnection>();
        disconnectEvents = new Queue<ClientConnection>();
        exceptions = new Queue<Exception>();
        startReceivingData = new Queue<ZALTATRATransmissionProtocol.DataPackage>();
        closeServerQueue = new Queue<bool>();
        // The counter is static, so every server instance shares it and Init resets it for all of
        // them.
        connectionID = 0;
        initialized = true;
    }

    /// <summary>
    /// Decodes the DataType through a delegate
    /// The first two bytes is the dataType
    /// The rest is the actual data
    /// </summary>
    /// <param name="theReceivedItem">The received data to decode</param>
    /// <returns>"True" if a registered message type was found, "False" otherwise</returns>
    private bool Decode(ReceivedItem theReceivedItem)
    {
        // Payloads under 2 bytes are not decoded; Update then passes them to
        // EventReceivedClientData.
        if (theReceivedItem.data.Payload == null || theReceivedItem.data.Payload.Length < sizeof(short))
            return false;
        // Reads the prefix in the machine's byte order, as the send methods write it: on a
        // little-endian machine a payload of 05 00 AA BB gives type 5 and body AA BB.
        var dataType = BitConverter.ToInt16(theReceivedItem.data.Payload, 0);
        // The array is always 2 bytes long, so the body is the payload minus its first two bytes.
        var aTypeBytes = BitConverter.GetBytes(dataType);
        var aBody = new byte[theReceivedItem.data.Payload.Length - aTypeBytes.Length];
        for (var i = 0; i < aBody.Length; i++)
            aBody[i] = theReceivedItem.data.Payload[i+aTypeBytes.Length];
        // An unregistered type returns false, and Update then passes the whole payload, prefix
        // included, to EventReceivedClientData.
        if (itsListOfDataHandler.ContainsKey(dataType))
        {
            itsListOfDataHandler[dataType](theReceivedItem.itsSenderIP, aBody);
            return true;
        }
        else
        {
            return false;
        }
    }

    private int frameCount = 0;

    /// <summary>
    /// Checks if there are any new events
    /// </summary>
    private void Update()
    {
        frameCount = Time.frameCount;
        // Before Init the queues are null, so nothing can be drained.
        if (!initialized) return;

        // The drain order below also fixes the event order within one frame: for a client that
        // connected and sent data in the same frame, its data is delivered before
        // EventClientConnected.
        lock (closeServerQueue)
        {
            if (closeServerQueue.Count > 0)
            {
                closeServerQueue.Clear();
                if (EventSessionClosed != null)
                    EventSessionClosed();
            }
        }
        
        // Handlers run while this lock is held, so read threads trying to enqueue a frame block
        // until every handler in this batch has returned.
        lock (receivedItems)
        {
            while (receivedItems.Count > 0)
            {
                var nextItem = receivedItems.Dequeue();
                if (!Decode(nextItem))
                {
                    if (EventReceivedClientData != null)
                        EventReceivedClientData(nextItem.itsSenderIP, nextItem.data.Payload);
                }
            }
        }
        
        lock (sentItems)
        {
            while (sentItems.Count > 0)
            {
                var nextItem = sentItems.Dequeue();
                // Items are dequeued even when nobody subscribes, so they are dropped rather than
                // kept for later.
                if (EventSentClientData != null)
                {
                    Debug.Log("EventSentClientData");
                    EventSentClientData(nextItem.itsClientIP, nextItem.dataLength);
                }        
            }
        }
        
        lock (connectEvents)
        {
            while (connectEvents.Count > 0)
            {
                var nextEvent = connectEvents.Dequeue();
                if (EventClientConnected != null)
                {
                    Debug.Log("EventClientConnected");
                    EventClientConnected(nextEvent.itsClientIP, nextEvent.itsServerIP);
                }
            }
        }
        lock (disconnectEvents)
        {
            while (disconnectEvents.Count > 0)
            {
                var nextEvent = disconnectEvents.Dequeue();
                // The entry is dequeued and logged whether or not a subscriber exists.
                Debug.Log("client disconnected from server event");
                if (EventClientDisconnected != null)
                {
                    Debug.Log("EventClientDisconnected");
                    EventClientDisconnected(nextEvent.itsClientIP);
                }
                    
            }
        }
        
        // Without a subscriber, exceptions are discarded without being logged here.
        lock (exceptions)
        {
            while (exceptions.Count > 0)
            {
                var nextException = exceptions.Dequeue();
                if (EventException != null)
                {
                    Debug.Log("Exception: " + nextException);
                    EventException(nextException);
                }
            }
        }
        
        // MessageSize is at most 256 MB, because ReadData rejects larger headers, so the cast to
        // int cannot overflow.
        lock (startReceivingData)
        {
            while (startReceivingData.Count > 0)
            {
                var nextDataPackage = startReceivingData.Dequeue();
                if(EventStartReceivingData != null)
                    EventStartReceivingData((int)nextDataPackage.Header.MessageSize, nextDataPackage.Header.MessageID);
            }
        }
        
        // Connections removed this frame are not in the snapshot, so their undrained progress
        // entries are never raised.
        var connectionsSnapshot = GetClientConnectionsSnapshot();
        foreach (var clientConnection in connectionsSnapshot)
        {
            lock (clientConnection.receivingProgress)
            {
                while (clientConnection.receivingProgress.Count > 0)
                {
                    var nextProgress = clientConnection.receivingProgress.Dequeue();
                    if(EventReceivingDataProgress != null)
                        EventReceivingDataProgress(clientConnection.itsClientIP, nextProgress.progress, nextProgress.guid);
                }
            }
            lock (clientConnection.sendingProgress)
            {
                while (clientConnection.sendingProgress.Count > 0)
                {
                    var nextProgress = clientConnection.sendingProgress.Dequeue();
                    if(EventSendingDataProgress != null)
                        EventSendingDataProgress(clientConnection.itsClientIP, nextProgress.progress, nextProgress.guid);
                }
            }
        }
    }

    /// <summary>
    /// Raises the event without closing the listener or any client socket.
    /// </summary>
    private void OnDisable()
    {
        if (EventSessionClosed != null)
            EventSessionClosed();
    }

    /// <summary>
    /// Starts the TCP Server, sets up all events
    /// </summary>
    public void StartServer()
    {
        Debug.Log("start server");
        // A background thread does not keep the process alive when the application quits.
        newConnectionListenerThread = new Thread(ListenForNewConnections);
        newConnectionListenerThread.IsBackground = true;
        Debug.Log("started new connection listener thread");
        // Set before Start so the accept loop's first check sees true.
        listeningForConnections = true;
        newConnectionListenerThread.Start();

        Running = true;
    }

    /// <summary>
    /// Returns a point-in-time copy of the connection list so send and stop
    /// loops do not iterate it while a connection thread adds or removes entries.
    /// </summary>
    /// <returns>A snapshot of the currently registered client connections.</returns>
    private List<ClientConnection> GetClientConnectionsSnapshot()
    {
        // Locks the same object that ClientConnected and ClientDisconnected lock, so the copy
        // never sees a half-finished add or remove.
        lock (clientConnections)
        {
            return new List<ClientConnection>(clientConnections);
        }
    }

    /// <summary>
    /// Send data to a specific client
    /// </summary>
    /// <param name="theClientIP">Client to send data to</param>
    /// <param name="theDataType">The message type</param>
    /// <param name="theData">Data to send</param>
    public void SendDataToClient(string theClientIP, short theDataType, byte[] theData)
    {
        // The frame payload is the 2-byte type followed by the data: type 7 with 3 data bytes
        // gives a 5-byte payload, and the header makes it 25 bytes on the wire.
        var dataTypeBytes = BitConverter.GetBytes(theDataType);
        var sendBytes = new byte[dataTypeBytes.Length + theData.Length];
        dataTypeBytes.CopyTo(sendBytes, 0);
        theData.CopyTo(sendBytes, dataTypeBytes.Length);
        
        var connectionsSnapshot = GetClientConnectionsSnapshot();
        foreach (var clientConnection in connectionsSnapshot)
        {
            // Matches by address only, so every connection from that address gets a copy.
            if (clientConnection.itsClientIP == theClientIP)
                clientConnection.SendData(sendBytes);
        }
    }

    /// <summary>
    /// Send data to all clients currently connected
    /// </summary>
    /// <param name="theDataType">The message type</param>
    /// <param name="theData">Data to send</param>
    public void SendDataToAllClients(short theDataType, byte[] theData)
    {
        var dataTypeBytes = BitConverter.GetBytes(theDataType);
        var sendBytes = new byte[dataTypeBytes.Length + theData.Length];
        dataTypeBytes.CopyTo(sendBytes, 0);
        theData.CopyTo(sendBytes, dataTypeBytes.Length);

        var connectionsSnapshot = GetClientConnectionsSnapshot();
        // The same byte array is queued for every connection.
        foreach (var clientConnection in connectionsSnapshot)
            clientConnection.SendData(sendBytes);
    }

    /// <summary>
    /// Send data to all clients currently connected, except a
    /// specified client.
    /// </summary>
    /// <param name="theDataType">The message type</param>
    /// <param name="theData">Data to send</param>
    /// <param name="theIPNotToSendTo">Client not to send to</param>
    public void SendDataToAllClientsExcept(short theDataType, byte[] theData, string theIPNotToSendTo)
    {
        var dataTypeBytes = BitConverter.GetBytes(theDataType);
        var sendBytes = new byte[dataTypeBytes.Length + theData.Length];
        dataTypeBytes.CopyTo(sendBytes, 0);
        theData.CopyTo(sendBytes, dataTypeBytes.Length);

        var connectionsSnapshot = GetClientConnectionsSnapshot();
        foreach (var clientConnection in connectionsSnapshot)
        {
            // Every connection from the excluded address is skipped, not just one.
            if(clientConnection.itsClientIP != theIPNotToSendTo)
                clientConnection.SendData(sendBytes);
        }
    }

    /// <summary>
    /// Stop listening for new connections
    /// </summary>
    public void StopListeningForConnections()
    {
        // With no listener socket, clearing the flag is enough: an accept loop that has not
        // started yet will not enter.
        if (connectionListener == null)
        {
            listeningForConnections = false;
            return;
        }
        // Cleared first, so the accept loop takes the failing Accept for the shutdown it is.
        listeningForConnections = false;
        try
        {
            // Shut down the listener socket so a blocking Accept returns
            // without waiting for a new client.
            connectionListener.Shutdown(SocketShutdown.Both);
        }
        catch (Exception)
        {
            // Expected when the listener socket is already closed or not connected.
            // Silently catch as this is a valid shutdown path.
        }
        finally
        {
            // Closing makes a blocked Accept throw; because the flag is already false, the accept
            // thread's catch queues nothing.
            connectionListener.Close();
        }
    }

    /// <summary>
    /// Disconnect all clients, stop listening for new ones and stop server thread
    /// </summary>
    public void CloseServer()
    {
        // Without Init there is no connection list or queue to work on.
        if (!initialized)
            return;
        Running = false;
        //Stop accepting new connections
        StopListeningForConnections();

        //Disconnect all clients
        var connectionsSnapshot = GetClientConnectionsSnapshot();
        // CloseConnection removes each connection from the list through ClientDisconnected, which
        // is why the loop runs over a copy.
        foreach (var clientConnection in connectionsSnapshot)
            clientConnection.CloseConnection();

        // Clears the handlers, so frames still queued are passed to EventReceivedClientData.
        UnregisterHandlers();
    }

    /// <summary>
    /// Adds a new connection to the list of clients that is connected
    /// </summary>
    /// <param name="clientSocket">Connection to the new client</param>
    public void ClientConnected(Socket clientSocket)
    {
        // Runs on the accept thread; the post-increment gives the first client ID 0 after Init.
        var clientConnection = new ClientConnection(this, clientSocket, (int)connectionID++);

        lock (clientConnections)
        {
            clientConnections.Add(clientConnection);
        }

        // The connect event is queued before the threads start, so it is in the queue before any
        // data the client sends.
        lock (connectEvents)
        {
            connectEvents.Enqueue(clientConnection);
        }

        clientConnection.StartCommunication();
    }

    /// <summary>
    /// Removing a connection that is no longer in the list changes nothing, but the disconnect
    /// event is still queued.
    /// </summary>
    public void ClientDisconnected(ClientConnection clientConnection)
    {
        lock (disconnectEvents)
        {
            disconnectEvents.Enqueue(clientConnection);
        }

        lock (clientConnections)
        {
            clientConnections.Remove(clientConnection);
        }
    }

    private void ListenForNewConnections()
    {
        _connectionListenerReset = new ManualResetEvent(false);
        // IPAddress.Any binds every IPv4 interface on the given port.
        var endpoint = new IPEndPoint(IPAddress.Any, port);

        connectionListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            connectionListener.Bind(endpoint);
            // Up to 10 connections can wait in the backlog before Accept takes them.
            connectionListener.Listen(10);
            
            while (listeningForConnections)
            {
                var client = connectionListener.Accept();
                // SendBufferSize is read at accept time, so a change affects only clients accepted
                // afterwards.
                client.SendBufferSize = SendBufferSize;
                ZALTATRATransmissionProtocol.ConfigureSocket(client);
                // Blocks this thread only long enough to register the client and start its two
                // threads.
                ClientConnected(client);
            }
        }
        catch (Exception e)
        {
            // Only a failure while listening is reported; it queues the exception and a
            // session-closed signal and ends the accept loop, while clients that are already
            // connected keep running.
            if (listeningForConnections)
            {
                Debug.Log(e.Message);
                lock (exceptions)
                {
                    exceptions.Enqueue(e);
                }

                lock (closeServerQueue)
                {
                    closeServerQueue.Enqueue(true);
                }
            }
        }
    }

    /// <summary>
    /// Checks whether none of the registered clients is still connected
    /// </summary>
    /// <returns>"True" if no client connection is connected, "False" otherwise</returns>
    private bool AreAllConnectionsDown()
    {
        // With no connections at all, the loop is skipped and the result is true.
        var connectionsSnapshot = GetClientConnectionsSnapshot();
        foreach (var clientConnection in connectionsSnapshot)
        {
            if (clientConnection.IsConnected)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Pairs a received frame with the sender's address so Update can route it.
    /// </summary>
    private struct ReceivedItem
    {
        public ZALTATRATransmissionProtocol.DataPackage data { set; get; }
        public string itsSenderIP { set; get; }
    }

    /// <summary>
    /// Records the byte count WriteData returned, header included, for EventSentClientData.
    /// </summary>
    private struct SentItem
    {
        public int dataLength { get; set; }
        public string itsClientIP { get; set; }
    }
    
    /// <summary>
    /// Owns one client socket and its two threads: the read thread turns frames into server queue
    /// entries, and the write thread is the only one that takes frames off writeQueue.
    /// </summary>
    public class ClientConnection
    {
        private ZALTATRAServer tcpServer;
        private Thread readThread;
        private Thread writeThread;
        private Socket socket;
        public string itsClientIP { get; private set; }
        private int clientID;
        /// <summary>
        /// Both threads loop while this is true; CloseConnection clears it first, so socket errors
        /// that follow are treated as shutdown instead of being reported.
        /// </summary>
        private bool maintainingConnectionToClient;
        /// <summary>
        /// Filled by ReadData and WriteData on this connection's threads and drained by the
        /// server's Update under a lock on each queue.
        /// </summary>
        public Queue<ZALTATRATransmissionProtocol.TransmissionProgress> receivingProgress { get; private set; }
        public Queue<ZALTATRATransmissionProtocol.TransmissionProgress> sendingProgress { get; private set; }
        
        /// <summary>
        /// How long the write thread waits for queued data before it
        /// re-checks whether the connection is still maintained.
        /// </summary>
        private const int WRITE_WAIT_MS = 1000;
        
        /// <summary>True when the remote endpoint is the local machine. Loopback
        /// connections get no receive timeout.</summary>
        private readonly bool isLoopbackPeer;

        /// <summary>
        /// Socket.Connected reflects the state after the last socket operation, so a peer that is
        /// gone can still read as connected until a read or write fails.
        /// </summary>
        public bool IsConnected => socket != null && socket.Connected;

        public string itsServerIP { get; private set; }

        /// <summary>
        /// Queue drained by WriteToClient alone, so the wire carries whole frames only.
        /// </summary>
        private readonly ZALTATRAWriteQueue writeQueue = new ZALTATRAWriteQueue();

        public ClientConnection(ZALTATRAServer tcpServer, Socket clientSocket, int clientNumber)
        {
            this.tcpServer = tcpServer;
            socket = clientSocket;
            // The client and server addresses are taken once here and used as the client's
            // identity for all routing and events.
            itsClientIP = ((IPEndPoint) clientSocket.RemoteEndPoint).Address.ToString();
            itsServerIP = ((IPEndPoint) clientSocket.LocalEndPoint).Address.ToString();
            clientID = clientNumber;
            
            IPAddress remoteAddress;
            isLoopbackPeer = IPAddress.TryParse(itsClientIP, out remoteAddress) && IPAddress.IsLoopback(remoteAddress);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            
            if (!isLoopbackPeer)
            {
                // Each Receive call that gets no data for 30000 ms throws a SocketException with
                // TimedOut, which ReadFromClient treats as a silent client and closes.
                socket.ReceiveTimeout = 30000;
            }
            receivingProgress = new Queue<ZALTATRATransmissionProtocol.TransmissionProgress>();
            sendingProgress = new Queue<ZALTATRATransmissionProtocol.TransmissionProgress>();
        }

        public void StartCommunication()
        {
            Debug.Log("start read thread");
            // Set before either thread starts so both loops run their first pass.
            maintainingConnectionToClient = true;
            readThread = new Thread(ReadFromClient);
            readThread.IsBackground = true;
            readThread.Start();
            Debug.Log("start write thread");
            writeThread = new Thread(WriteToClient);
            writeThread.IsBackground = true;
            writeThread.Start();
        }

        public void CloseConnection()
        {
            // Can run on the read thread, the write thread or from CloseServer; clearing the flag
            // first keeps the other thread from reporting its failing socket call.
            maintainingConnectionToClient = false;
            // Release the write thread parked on an empty queue so the shutdown
            // below is the only thing that can touch the socket's write side.
            writeQueue.Close();

            Debug.Log("Close connection");
            if (socket != null)
            {
                try
                {
                    Debug.Log("try to shut down socket");
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception e)
                {
                    Debug.Log("Trying to close socket that is not connected. Was probably already closed by client. " + e);
                }
                finally
                {
                    Debug.Log("close socket");
                    socket.Close();
                }
            }

            // Removes this connection from the server list and queues a disconnect event.
            tcpServer.ClientDisconnected(this);
        }
        
        public void SendData(byte[] sendBytes)
        {
            var header = new ZALTATRATransmissionProtocol.Header();
            // Each frame gets a new GUID, which tags its sending progress.
            header.MessageSize = (uint) sendBytes.Length;
            header.MessageID = Guid.NewGuid();

            var message = new ZALTATRATransmissionProtocol.DataPackage();
            message.Header = header;
            message.Payload = sendBytes;
            // Queued instead of socket.Send so frames from logic/receive threads never interleave.
            writeQueue.Enqueue(message);
        }

        private void ReadFromClient()
        {
            while (maintainingConnectionToClient)
            {
                ZALTATRATransmissionProtocol.DataPackage dataPackage;
                try
                {
                    // Blocks until a whole frame has arrived, emitting the start marker to the
                    // server queue and progress entries to this connection's queue along the way.
                    var dataCode = ZALTATRATransmissionProtocol.ReadData(socket, out dataPackage, tcpServer.startReceivingData, receivingProgress);
                    
                    // Zero also covers a peer that closes partway through a frame.
                    if (dataCode == ZALTATRATransmissionProtocol.ReadDataCode.Zero)
                    {
                        // Peer closed the socket in an orderly way.
                        CloseConnection();
                        break;
                    }
                    if (dataCode == ZALTATRATransmissionProtocol.ReadDataCode.Invalid)
                    {
                        // Invalid includes headers announcing more than 256 MB; the throw leads to
                        // the catch below, which reports it and closes the connection.
                        throw new Exception("Received data that should not be received - data stream could be corrupted");
                    }
                    // Keep-alive frames must never reach the application handlers.
                    if (ZALTATRATransmissionProtocol.IsKeepAlive(dataPackage))
                    {
                        // A keep-alive is a 2-byte payload holding only the keep-alive type; it is
                        // dropped, but its start marker and progress entries have already been
                        // queued.
                        continue;
                    }
                    lock (tcpServer.receivedItems)
                    {
                        tcpServer.receivedItems.Enqueue(new ReceivedItem
                        {
                            data = dataPackage,
                            itsSenderIP = itsClientIP,
                        });
                    }
                }
                catch (Exception e)
                {
                    // A false flag means CloseConnection has already run, so the error comes from
                    // that shutdown and is not reported.
                    if (maintainingConnectionToClient)
                    {
                        SocketException socketEx = e as SocketException;
                        // A timeout is logged as client silence and not raised through
                        // EventException.
                        if (socketEx != null && (socketEx.SocketErrorCode == SocketError.TimedOut || socketEx.SocketErrorCode == SocketError.WouldBlock))
                        {
                            Debug.Log($"[ZALTATRAServer] Client {itsClientIP} silent for {30000}ms, closing connection.");
                        }
                        else
                        {
                            lock (tcpServer.exceptions)
                            {
                                tcpServer.exceptions.Enqueue(e);
                            }
                        }
                        // Closes the socket, which releases the write thread through the closed
                        // queue.
                        CloseConnection();
                    }
                    break;
                }
            }
        }

        private void WriteToClient()
        {
            while (maintainingConnectionToClient)
            {
                ZALTATRATransmissionProtocol.DataPackage dataPackage;
                // Bounded wait so the loop re-checks maintainingConnectionToClient even when idle.
                ZALTATRAWriteQueue.TakeResult takeResult = writeQueue.Take(WRITE_WAIT_MS, out dataPackage);
                if (takeResult == ZALTATRAWriteQueue.TakeResult.Closed)
                {
                    // Queue was closed by CloseConnection; stop so the single consumer
                    // never writes after socket shutdown.
                    break;
                }
                if (takeResult == ZALTATRAWriteQueue.TakeResult.Timeout)
                {
                    // An idle timeout only returns to the loop check.
                    continue;
                }
                try
                {
                    int dataLength = 0;
                    // The returned count includes the 20-byte header, so a 5-byte payload reports
                    // 25.
                    dataLength = ZALTATRATransmissionProtocol.WriteData(socket, dataPackage, sendingProgress);
                    SentItem sent = new SentItem
                    {
                        dataLength = dataLength,
                        itsClientIP = itsClientIP,
                    };
                    lock (tcpServer.sentItems)
                    {
                        tcpServer.sentItems.Enqueue(sent);
                    }
                }
                catch (Exception e)
                {
                    // As on the read side, errors after CloseConnection has cleared the flag are
                    // not reported.
                    if (maintainingConnectionToClient)
                    {
                        lock (tcpServer.exceptions)
                        {
                            tcpServer.exceptions.Enqueue(e);
                        }

                        CloseConnection();
                    }
                    break;
                }
            }
        }
    }
    
    
}
