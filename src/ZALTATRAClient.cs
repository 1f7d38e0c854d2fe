using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

public class ZALTATRAClient : KGFObject
{
	private Dictionary<short, Action<byte[]>> itsListOfDataHandler = new Dictionary<short, Action<byte[]>>();

	public int SendBufferSize;

    public bool IsConnected => serverConnection != null && serverConnection.IsConnected;

    private int port;
	private bool itsConnectingAsHost;

	private bool initialized = false;
	private Thread waitForServerConnectionThread;
	private ServerConnection serverConnection;
	private IPEndPoint serverEndpoint;

	// For aborting connecting socket
	private Socket connectingSocket;
	private volatile bool connectAborted;

	//Events
	private Queue<ServerConnection> connectEvents;
	private Queue<string> connectionFailedEvents;

	private Queue<ServerConnection> disconnectEvents;
	private Queue<bool> serverClosedEvents;

	private Queue<int> sentItems;
	private Queue<ZALTATRATransmissionProtocol.DataPackage> startReceivingData;
	private Queue<ZALTATRATransmissionProtocol.DataPackage> receivedItems;
	private Queue<Exception> exceptions;
	private Queue<bool> closeClientQueue;

	public Action<int, Guid> EventStartReceivingData;
	public Action<int> EventSentServerData;
	public Action<byte[], int> EventReceivedServerData;

	public Action<string, float, Guid> EventReceivingDataProgress;
	public Action<string, float, Guid> EventSendingDataProgress;

	public Action<string, string, bool> EventConnectedToServer;
	public Action<string> EventConnectionFailed;
	public Action EventSessionClosed;
	public Action<string> EventDisconnectedFromServer;

	public Action<Exception> EventException;

	private int frameCount;

	/// <summary>
	/// Initialized with the port number of the server
	/// </summary>
	/// <param name="port">e.g. 9111</param>
	public void Init(int port)
	{
		// Must run before ConnectToServer. Update, CloseClient and the worker threads all use
		// these queues, and the port is fixed for all later connects.
		this.port = port;

		receivedItems = new Queue<ZALTATRATransmissionProtocol.DataPackage>();
		sentItems = new Queue<int>();
		connectEvents = new Queue<ServerConnection>();
		disconnectEvents = new Queue<ServerConnection>();
		serverClosedEvents = new Queue<bool>();
		connectionFailedEvents = new Queue<string>();
		exceptions = new Queue<Exception>();
		startReceivingData = new Queue<ZALTATRATransmissionProtocol.DataPackage>();
		closeClientQueue = new Queue<bool>();

		initialized = true;
	}

	public void ConnectToServer(IPAddress ipAddress, bool isHost = false)
	{
		itsConnectingAsHost = isHost;

		Debug.Log("Connect to server " + ipAddress + ":" + port + " (isHost: " + isHost + ")");

		serverEndpoint = new IPEndPoint(ipAddress, port);
		connectAborted = false;

		// Connect in another thread, because the blocking sockets wont let Unity
		// run smoothly for a reasonable amount of time which causes the screen to
		// temporarily freeze.
		waitForServerConnectionThread = new Thread(AttemptConnection);
		waitForServerConnectionThread.IsBackground = true;
		waitForServerConnectionThread.Start();
		StartCoroutine(nameof(AttemptConnectionTimeout));
	}

	private System.Collections.IEnumerator AttemptConnectionTimeout()
	{
		yield return new WaitForSeconds(2);

		// After 2 s without a ServerConnection, the attempt is reported as failed and CloseClient
		// closes connectingSocket. That unblocks the Connect call on the other thread.
		if (serverConnection == null)
		{
			lock (connectionFailedEvents)
			{
				connectionFailedEvents.Enqueue(serverEndpoint.Address.ToString());
			}
			CloseClient();
		}
	}

	/// <summary>
	/// Registers a method with a byte argument to the data received event
	/// </summary>
	/// <param name="theDataType">the data type which should invoke the method</param>
	/// <param name="theHandler">the method which gets invoked with the received byte data</param>
	public void RegisterHandler(short theDataType, Action<byte[]> theHandler)
	{
		// Only one handler per type. A second registration is rejected and logged, so call
		// UnregisterHandlers before replacing one.
		if (!itsListOfDataHandler.ContainsKey(theDataType))
		{
			itsListOfDataHandler.Add(theDataType, theHandler);
		}
		else
		{
			Debug.LogError("Hanlder for Datatype: " + theDataType + " already registered");
		}
	}

	/// <summary>
	/// Unregisters all methods
	/// </summary>
	public void UnregisterHandlers()
	{
		itsListOfDataHandler.Clear();
		Debug.Log("UnregisterHandlers");
	}

	private bool Decode(byte[] theReceivedData)
	{
		// Payload layout is a 2-byte data type followed by the body, mirroring SendData. A payload
		// shorter than 2 bytes throws here.
		short aDataType = BitConverter.ToInt16(theReceivedData, 0);
		// Always 2, the size of a short. For a 10-byte payload the body is 8 bytes.
		int aTypeSize = BitConverter.GetBytes(aDataType).Length;
		byte[] aBody = new byte[theReceivedData.Length - aTypeSize];

		for (int i = 0; i < aBody.Length; i++)
		{
			aBody[i] = theReceivedData[i + aTypeSize];
		}

		// Returning false sends the raw payload, type prefix included, to EventReceivedServerData.
		if (itsListOfDataHandler.ContainsKey(aDataType))
		{
			itsListOfDataHandler[aDataType].Invoke(aBody);
			return true;
		}

		return false;
	}

	private object ByteArrayToObject(byte[] arrBytes)
	{
		string json = Encoding.UTF8.GetString(arrBytes, 0, arrBytes.Length);
		return Newtonsoft.Json.JsonConvert.DeserializeObject(json);
	}

	private byte[] ObjectToByteArray(object obj)
	{
		if (obj == null)
		{
			return null;
		}

		string json = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
		return Encoding.UTF8.GetBytes(json);
	}

	void Update()
	{
		frameCount = Time.frameCount;
		if (!initialized)
		{
			return;
		}
		// Closing runs before the other queues are drained. Events already queued in the same
		// frame are still delivered afterwards, because CloseClient clears none of the queues.
		lock (closeClientQueue)
		{
			if (closeClientQueue.Count > 0)
			{
				closeClientQueue.Clear();
				// CloseClient also calls UnregisterHandlers. Packages still in receivedItems then
				// fall through Decode to EventReceivedServerData.
				CloseClient();
			}
		}

		lock (serverClosedEvents)
		{
			if (serverClosedEvents.Count > 0)
			{
				serverClosedEvents.Clear();
				if (EventSessionClosed != null)
				{
					EventSessionClosed();
				}
			}
		}

		lock (connectEvents)
		{
			while (connectEvents.Count > 0)
			{
				ServerConnection connection = connectEvents.Dequeue();
				// Connected: the timeout must not fail this attempt once the session has ended.
				StopCoroutine(nameof(AttemptConnectionTimeout));
				if (EventConnectedToServer != null)
				{
					// itsIP is the local endpoint address. On a dual-stack socket it can be an
					// IPv4-mapped IPv6 address, so it is converted back to plain IPv4 for the
					// handler.
					IPAddress ip = IPAddress.Parse(connection.itsIP);
					if (ip.IsIPv4MappedToIPv6)
					{
						ip = ip.MapToIPv4();
					}

					EventConnectedToServer(ip.ToString(), connection.itsServerIP, itsConnectingAsHost);
				}
			}
		}

		lock (connectionFailedEvents)
		{
			while (connectionFailedEvents.Count > 0)
			{
				string ip = connectionFailedEvents.Dequeue();
				// The failure may come from the connect thread before the 2 s timeout. Stopping
				// the coroutine here keeps it from raising a second failure event for the same
				// attempt.
				StopCoroutine(nameof(AttemptConnectionTimeout));
				Debug.Log("connection failed event");
				if (EventConnectionFailed != null)
				{
					EventConnectionFailed(ip);
				}
			}
		}

		lock (disconnectEvents)
		{
			while (disconnectEvents.Count > 0)
			{
				ServerConnection connection = disconnectEvents.Dequeue();
				if (EventDisconnectedFromServer != null)
				{
					Debug.Log("EventDisconnectedFromServer: " + connection.itsServerIP);
					EventDisconnectedFromServer(connection.itsServerIP);
				}
			}
		}

		lock (exceptions)
		{
			while (exceptions.Count > 0)
			{
				Exception e = exceptions.Dequeue();
				if (EventException != null)
				{
					Debug.LogError("EventException: " + e);
					EventException(e);
				}
			}
		}

		lock (receivedItems)
		{
			while (receivedItems.Count > 0)
			{
				ZALTATRATransmissionProtocol.DataPackage dataPackage = receivedItems.Dequeue();
				if (!Decode(dataPackage.Payload))
				{
					if (EventReceivedServerData != null)
					{
						EventReceivedServerData(dataPackage.Payload, dataPackage.Payload.Length);
					}
				}
			}
		}

		lock (sentItems)
		{
			while (sentItems.Count > 0)
			{
				int sizeOfSendObject = sentItems.Dequeue();
				if (EventSentServerData != null)
				{
					EventSentServerData(sizeOfSendObject);
				}
			}
		}

		lock (startReceivingData)
		{
			while (startReceivingData.Count > 0)
			{
				ZALTATRATransmissionProtocol.DataPackage dataPackage = startReceivingData.Dequeue();
				if (EventStartReceivingData != null)
				{
					EventStartReceivingData((int)dataPackage.Header.MessageSize, dataPackage.Header.MessageID);
				}
			}
		}

		if (serverConnection != null)
		{
			lock (serverConnection.receivingProgress)
			{
				while (serverConnection.receivingProgress.Count > 0)
				{
					ZALTATRATransmissionProtocol.TransmissionProgress progressObject = serverConnection.receivingProgress.Dequeue();
					if (EventReceivingDataProgress != null)
					{
						EventReceivingDataProgress(serverConnection.itsServerIP, progressObject.progress, progressObject.guid);
					}
				}
			}

			lock (serverConnection.sendingProgress)
			{
				while (serverConnection.sendingProgress.Count > 0)
				{
					ZALTATRATransmissionProtocol.TransmissionProgress progressObject = serverConnection.sendingProgress.Dequeue();
					if (EventSendingDataProgress != null)
					{
						Guid guid = Guid.NewGuid();
						EventSendingDataProgress(serverConnection.itsServerIP, progressObject.progress, progressObject.guid);
					}
				}
			}
		}
	}

	void OnDisable()
	{
        CloseClient();
	}

	private void AttemptConnection()
	{
		Debug.Log("Start attempt connection thread");

        Socket socket;

		try
		{
			// Connect to a remote device
			socket = new Socket(serverEndpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			// Applied from the public field at connect time. Changing it later affects only the
			// next connection.
			socket.SendBufferSize = SendBufferSize;

			// Configure the socket for all platforms
			ZALTATRATransmissionProtocol.ConfigureSocket(socket);

			// Connect to a remote device
			connectingSocket = socket;
			try
			{
				// Connect
				socket.Connect(serverEndpoint);
				Debug.Log("Connected to servers socket");

				// Open connection to server
				serverConnection = new ServerConnection(this, socket, itsConnectingAsHost);
				lock (connectEvents)
				{
					connectEvents.Enqueue(serverConnection);
				}
				serverConnection.StartCommunication();
			}
			catch (Exception e)
			{
				// Connection failed, usually because device is not reachable
				Debug.Log("connection failed with error: " + e.Message);

				try
				{
					socket.Close();
				}
				catch (Exception) { }

				// The user might end the connection attempt before the timeout.
				// If the connection attempt is aborted, no error should be logged.
				if (!connectAborted)
				{
					lock (connectionFailedEvents)
					{
						connectionFailedEvents.Enqueue(serverEndpoint.Address.ToString());
					}
				}
			}
			finally
			{
				// Cleared in every outcome, so CloseClient only ever closes a socket whose connect
				// is still pending.
				connectingSocket = null;
			}
		}
		catch (Exception e)
		{
			lock (exceptions)
			{
				exceptions.Enqueue(e);
			}
		}
	}

	/// <summary>
	/// Sends the specified type and data
	/// </summary>
	/// <param name="theDataType">the specified data type to transmit</param>
	/// <param name="theData">the data in bytes</param>
	/// <param name="theGuid">the message id, a new one is created if empty</param>
	public void SendData(short theDataType, byte[] theData, Guid theGuid)
	{
		// Prefixes the body with the type as 2 bytes in BitConverter order. Decode on the peer
		// expects this layout. theData must not be null.
		byte[] aTypeBytes = BitConverter.GetBytes(theDataType);
		byte[] aPayload = new byte[aTypeBytes.Length + theData.Length];
		aTypeBytes.CopyTo(aPayload, 0);
		theData.CopyTo(aPayload, aTypeBytes.Length);

		if (theGuid == Guid.Empty)
		{
			theGuid = Guid.NewGuid();
		}

		// Without a live connection the data is dropped silently.
		serverConnection?.SendData(aPayload, theGuid);
	}

	public void CloseClient()
	{
		// Before Init the queues do not exist. Both OnDisable and the timeout can call this, so it
		// must tolerate being uninitialized.
		if (!initialized)
		{
			return;
		}

		if (serverConnection != null)
		{
			serverConnection.CloseConnection();
			serverConnection = null;
		}
		// Only the pending connect socket is closed here. The thread is not joined, as explained
		// below.
		if (waitForServerConnectionThread != null && waitForServerConnectionThread.IsAlive)
		{
			connectAborted = true;
			try
			{
				if (connectingSocket != null)
				{
					connectingSocket.Close();
				}
			}
			catch (Exception) { }
			// The thread might not have aborted. If it's a tcp connect, than it
			// might still be blocking, which means calling waitForServerConnectionThread.Join()
			// would freeze Unity. It is not needed to make sure the thread has aborted.
		}

		UnregisterHandlers();
	}

	public bool IsConnectedToServer()
	{
		return serverConnection != null && serverConnection.IsConnected;
	}

	public class ServerConnection
	{
		public Queue<ZALTATRATransmissionProtocol.TransmissionProgress> receivingProgress { get; private set; }
		public Queue<ZALTATRATransmissionProtocol.TransmissionProgress> sendingProgress { get; private set; }

		public bool IsConnected => clientSocket != null && clientSocket.Connected;
		public string itsServerIP { get; private set; }
		public string itsIP { get; private set; }

		private ZALTATRAClient tcpClient;
		private Thread readThread;
		private Thread writeThread;
		private Socket clientSocket;

		private readonly ZALTATRAWriteQueue writeQueue = new ZALTATRAWriteQueue();
		private readonly System.Diagnostics.Stopwatch keepAliveTimer = new System.Diagnostics.Stopwatch();
		private bool maintainingConnectionToServer;

		// Send buffer must drain within this window once the write loop begins;
		// otherwise the blocking socket send throws and the connection tears down.
		private const int SEND_TIMEOUT_MS = 60000;

		// Host loopback (client talking to its own server) gets no keep-alive
		// and no receive timeout.
		private readonly bool isHostLoopback;

		public ServerConnection(ZALTATRAClient tcpClient, Socket socket, bool isHostLoopback)
		{
			this.tcpClient = tcpClient;
			this.clientSocket = socket;
			this.isHostLoopback = isHostLoopback;
			itsServerIP = ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
			itsIP = ((IPEndPoint)socket.LocalEndPoint).Address.ToString();

			
			// Receive timeout for non-loopback connections to catch
			// truly dead connections
			if (!isHostLoopback)
			{
				// Loopback never receives keep-alives, so a read timeout there would close an idle
				// but healthy session.
				clientSocket.ReceiveTimeout = 30000;
			}
			
			// Always keep SendTimeout set. Without it, a write that fills the
			// kernel send buffer because the peer stopped reading blocks Send
			// forever inside the write loop.
			clientSocket.SendTimeout = SEND_TIMEOUT_MS;
			// TCP-level keep-alive is separate from the 5 s application keep-alive packages in
			// WriteToServer.
			clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
			receivingProgress = new Queue<ZALTATRATransmissionProtocol.TransmissionProgress>();
			sendingProgress = new Queue<ZALTATRATransmissionProtocol.TransmissionProgress>();
		}

		public void StartCommunication()
		{
			Debug.Log("Start communication threads with server");
			// Set before the threads start, otherwise their loops would exit immediately.
			maintainingConnectionToServer = true;
			keepAliveTimer.Restart();
			// Read and write in different threads, to enable full duplex functionality
			readThread = new Thread(ReadFromServer);
			readThread.IsBackground = true;
			readThread.Start();
			writeThread = new Thread(WriteToServer);
			writeThread.IsBackground = true;
			writeThread.Start();
		}

		public void SendData(byte[] bytesToSend, Guid guid)
		{
			ZALTATRATransmissionProtocol.Header header = new ZALTATRATransmissionProtocol.Header
			{
				MessageSize = (uint)bytesToSend.Length,
				MessageID = guid
			};
			ZALTATRATransmissionProtocol.DataPackage dataPackage = new ZALTATRATransmissionProtocol.DataPackage
			{
				Header = header,
				Payload = bytesToSend
			};

			writeQueue.Enqueue(dataPackage);
		}
		public void CloseConnection()
		{
			// Cleared before the socket is closed. The reader and writer then see it as false when
			// their blocking calls fail, and exit without reporting errors.
			maintainingConnectionToServer = false;
			writeQueue.Close();

			try
			{
				Debug.Log("Close connection, shutdown and close client socket");
				clientSocket.Shutdown(SocketShutdown.Both);
				clientSocket.Close();
			}
			catch (Exception e)
			{
				Debug.Log("Socket close exception (likely already disconnected): " + e.Message);
			}

			// Enqueued even if the socket was already gone, so every close yields exactly one
			// disconnect event on the main thread.
			lock (tcpClient.disconnectEvents)
			{
				tcpClient.disconnectEvents.Enqueue(this);
			}
		}

		private void WriteToServer()
		{
			while (maintainingConnectionToServer)
			{
				bool sendPackage = false;
				bool isKeepAlive = false;

				// 5 s keep-alive cadence; loopback skips it (no peer to keep alive).
				int waitMs = isHostLoopback
					? -1
					: (int)Math.Max(1L, 5000L - keepAliveTimer.ElapsedMilliseconds);
				var takeResult = writeQueue.Take(waitMs, out ZALTATRATransmissionProtocol.DataPackage dataPackage);

				if (takeResult == ZALTATRAWriteQueue.TakeResult.Closed)
				{
					return;
				}
				else if (takeResult == ZALTATRAWriteQueue.TakeResult.Data)
				{
					sendPackage = true;
				}
				else if (!isHostLoopback && keepAliveTimer.ElapsedMilliseconds >= 5000L)
				{
					dataPackage = ZALTATRATransmissionProtocol.CreateKeepAlivePackage();
					sendPackage = true;
					isKeepAlive = true;
				}

				if (sendPackage)
				{
					int sizeOfSendObject;
					try
					{
						// Track sending progress, except for keep-alive packages
						if (!isKeepAlive)
						{
							lock (sendingProgress)
							{
								// A 0 entry is queued first, so the main thread sees the transfer
								// start before WriteData reports its own progress into the same
								// queue.
								sendingProgress.Enqueue(new ZALTATRATransmissionProtocol.TransmissionProgress(0, dataPackage.Header.MessageID));
							}
						}
						sizeOfSendObject = ZALTATRATransmissionProtocol.WriteData(clientSocket, dataPackage, isKeepAlive ? null : sendingProgress);

						// Any successful write, data or keep-alive, restarts the 5 s window.
						// Steady traffic therefore suppresses keep-alive packages.
						keepAliveTimer.Restart();

						lock (tcpClient.sentItems)
						{
							if (!isKeepAlive)
							{
								tcpClient.sentItems.Enqueue(sizeOfSendObject);
							}
						}
					}
					catch (Exception e)
					{
						// A failed write during a deliberate close is expected and is swallowed.
						// Otherwise the error is reported and a close is queued for the main
						// thread, because CloseClient touches Unity state.
						if (maintainingConnectionToServer)
						{
							lock (tcpClient.exceptions)
							{
								tcpClient.exceptions.Enqueue(e);
							}
							lock (tcpClient.closeClientQueue)
							{
								tcpClient.closeClientQueue.Enqueue(true);
							}
						}
						break;
					}
				}
			}
		}

		private void ReadFromServer()
		{
			while (maintainingConnectionToServer)
			{
				ZALTATRATransmissionProtocol.DataPackage dataPackage;

				try
				{
					ZALTATRATransmissionProtocol.ReadDataCode code = ZALTATRATransmissionProtocol.ReadData(clientSocket, out dataPackage, tcpClient.startReceivingData, receivingProgress);
					// A disconnect reported by ReadData queues both a session-closed event and a
					// close request. Both are handled on the main thread in the next Update.
					if (code == ZALTATRATransmissionProtocol.ReadDataCode.Zero)
					{
						// After a deliberate close the end of the stream is no server closing.
						if (maintainingConnectionToServer)
						{
							lock (tcpClient.serverClosedEvents)
							{
								tcpClient.serverClosedEvents.Enqueue(true);
							}
							lock (tcpClient.closeClientQueue)
							{
								tcpClient.closeClientQueue.Enqueue(true);
							}
						}
						break;
					}
					else if (code == ZALTATRATransmissionProtocol.ReadDataCode.Invalid)
					{
						// An Invalid code goes through the catch below, so it is reported as an
						// exception and closes the client.
						throw new Exception("Received data that should not be received - data stream could be corrupted");
					}

					lock (tcpClient.receivedItems)
					{
						tcpClient.receivedItems.Enqueue(dataPackage);
					}
				}
				catch (Exception e)
				{
					// Exception while reading from server
					if (maintainingConnectionToServer)
					{
						// Treat silent idle (ReceiveTimeout fired) as a graceful close, not an error.
						if (e is SocketException socketEx && (socketEx.SocketErrorCode == SocketError.TimedOut || socketEx.SocketErrorCode == SocketError.WouldBlock))
						{
							Debug.Log("[ZALTATRAClient] Server silent for " + 30000 + "ms, treating as session closed.");
							lock (tcpClient.serverClosedEvents)
							{
								tcpClient.serverClosedEvents.Enqueue(true);
							}
						}
						else
						{
							lock (tcpClient.exceptions)
							{
								tcpClient.exceptions.Enqueue(e);
							}
						}

						lock (tcpClient.closeClientQueue)
						{
							tcpClient.closeClientQueue.Enqueue(true);
						}
					}
					break;
				}
			}
		}
	}
}
