using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

// LAN session discovery over UDP. The host sends BroadcastData ("version;build;name") once a second;
// a listener keeps the newest beacon per sender address and drops senders that fall silent.
public class TTNetworkDiscovery : MonoBehaviour
{
    // This machine by default. To reach other devices set the LAN broadcast address here or in
    // the environment variable VELRENO_DISCOVERY_ADDRESS.
    public string itsBroadcastAddress = "127.0.0.1";
    public int itsBroadcastPort = 47777;

    public Action EventBroadcastsChanged;
    public Action<string> EventServerIsNotBroadcastingAnymore;

    public string BroadcastData { get; set; } = "";

    public bool IsRunning
    {
        get { return itsBeacon != null || itsListener != null; }
    }

    private const int BEACON_INTERVAL_MS = 1000;
    private const double SILENCE_TIMEOUT_SECONDS = 3.0;

    private UdpClient itsSender;
    private Timer itsBeacon;
    private UdpClient itsListener;
    private readonly Dictionary<string, string> itsBroadcasts = new Dictionary<string, string>();
    private readonly Dictionary<string, double> itsLastSeen = new Dictionary<string, double>();
    private readonly Stopwatch itsClock = Stopwatch.StartNew();

    public void StartServer()
    {
        Stop();
        string anAddress = Environment.GetEnvironmentVariable("VELRENO_DISCOVERY_ADDRESS");
        IPEndPoint aTarget = new IPEndPoint(IPAddress.Parse(string.IsNullOrEmpty(anAddress) ? itsBroadcastAddress : anAddress), itsBroadcastPort);
        UdpClient aSender = new UdpClient(AddressFamily.InterNetwork);
        aSender.EnableBroadcast = true;
        itsSender = aSender;
        // The timer thread sends; only the socket and the target are shared with it.
        itsBeacon = new Timer(_ => SendBeacon(aSender, aTarget), null, 0, BEACON_INTERVAL_MS);
    }

    public void StartClient()
    {
        Stop();
        itsBroadcasts.Clear();
        itsLastSeen.Clear();
        itsListener = new UdpClient();
        itsListener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // Any address, so that LAN broadcasts arrive as well as beacons sent to this machine.
        itsListener.Client.Bind(new IPEndPoint(IPAddress.Any, itsBroadcastPort));
    }

    public void Stop()
    {
        itsBeacon?.Dispose();
        itsBeacon = null;
        itsSender?.Close();
        itsSender = null;
        itsListener?.Close();
        itsListener = null;
    }

    // Keyed by the sender's address, which is what a join connects to.
    public Dictionary<string, string> GetBroadcastMessages()
    {
        return new Dictionary<string, string>(itsBroadcasts);
    }

    // Runs every tick on the main thread: takes in the beacons that arrived, then drops silent senders.
    public void CheckForTimeouts()
    {
        bool aChanged = false;
        double aNow = itsClock.Elapsed.TotalSeconds;
        while (itsListener != null && itsListener.Available > 0)
        {
            IPEndPoint aFrom = null;
            byte[] aBytes = itsListener.Receive(ref aFrom);
            string aKey = aFrom.Address.ToString();
            // The payload ends with a NUL.
            string aData = Encoding.UTF8.GetString(aBytes).Split('\0')[0];
            aChanged |= !itsBroadcasts.TryGetValue(aKey, out string anOld) || anOld != aData;
            itsBroadcasts[aKey] = aData;
            itsLastSeen[aKey] = aNow;
        }

        foreach (KeyValuePair<string, double> aPair in new List<KeyValuePair<string, double>>(itsLastSeen))
        {
            if (aNow - aPair.Value > SILENCE_TIMEOUT_SECONDS)
            {
                itsLastSeen.Remove(aPair.Key);
                itsBroadcasts.Remove(aPair.Key);
                aChanged = true;
                EventServerIsNotBroadcastingAnymore?.Invoke(aPair.Key);
            }
        }

        if (aChanged)
        {
            EventBroadcastsChanged?.Invoke();
        }
    }

    private void SendBeacon(UdpClient theSender, IPEndPoint theTarget)
    {
        try
        {
            byte[] aBytes = Encoding.UTF8.GetBytes(BroadcastData ?? "");
            theSender.Send(aBytes, aBytes.Length, theTarget);
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
        {
            // Stop closed the socket while a beacon was due, or the network is down; the next tick retries.
        }
    }

    void OnDestroy()
    {
        Stop();
    }
}
