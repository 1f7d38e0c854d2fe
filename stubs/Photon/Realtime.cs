// Stand-in for Photon.Realtime: players, rooms, room options, client state and the peer statistics.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>
    /// Only some of Photon's disconnect causes exist here; causes such as a client timeout or
    /// failed authentication have no member.
    /// </summary>
    public enum DisconnectCause
    {
        None, ExceptionOnConnect, DnsExceptionOnConnect, ServerAddressInvalid, Exception, ServerTimeout, DisconnectByClientLogic
    }

    public enum ClientState
    {
        PeerCreated, ConnectingToMasterServer, ConnectedToMasterServer, JoiningLobby, JoinedLobby, Joining, Joined, Leaving, Disconnecting, Disconnected
    }

    public partial class Player
    {
        public Player(string theNickName, int theActorNumber, bool theIsLocal)
        {
            NickName = theNickName;
            ActorNumber = theActorNumber;
            IsLocal = theIsLocal;
        }

        public string NickName { get; set; }
        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }
        public string UserId { get; internal set; }
        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    public partial class RoomInfo
    {
        public RoomInfo(string theName, Hashtable theProperties)
        {
            Name = theName;
            CustomProperties = theProperties ?? new Hashtable();
        }

        public string Name { get; }
        public Hashtable CustomProperties { get; }
        public bool RemovedFromList { get; internal set; }
        public virtual int PlayerCount { get; internal set; }
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public int MaxPlayers { get; internal set; }
    }

    public partial class Room : RoomInfo
    {
        internal readonly SortedDictionary<int, Player> itsPlayers = new SortedDictionary<int, Player>();
        internal int itsLastActor;
        internal string[] itsLobbyProperties = new string[0];

        public Room(string theName, RoomOptions theOptions) : base(theName, new Hashtable())
        {
            if (theOptions == null) return;
            IsOpen = theOptions.IsOpen;
            IsVisible = theOptions.IsVisible;
            MaxPlayers = theOptions.MaxPlayers;
            itsLobbyProperties = theOptions.CustomRoomPropertiesForLobby ?? new string[0];
            if (theOptions.CustomRoomProperties != null) SetCustomProperties(theOptions.CustomRoomProperties);
        }

        public override int PlayerCount => itsPlayers.Count;
        /// <summary>
        /// A new dictionary is built on each read, so changing the result leaves the room's players
        /// as they were; Photon's Room returns its own dictionary.
        /// </summary>
        public Dictionary<int, Player> Players => new Dictionary<int, Player>(itsPlayers);

        /// <summary>
        /// The change lands in CustomProperties at once and the call returns true, with no server
        /// round trip; Photon's Room sends the properties to the server and can return false.
        /// </summary>
        public bool SetCustomProperties(Hashtable theProperties)
        {
            foreach (var p in theProperties)
            {
                if (p.Value == null) CustomProperties.Remove(p.Key);
                else CustomProperties[p.Key] = p.Value;
            }
            return true;
        }

        // What a lobby sees: only the properties the room lists for the lobby.
        internal RoomInfo ToLobbyInfo(bool theRemoved)
        {
            var aProps = new Hashtable();
            foreach (string k in itsLobbyProperties)
            {
                if (CustomProperties.ContainsKey(k)) aProps[k] = CustomProperties[k];
            }
            return new RoomInfo(Name, aProps) { RemovedFromList = theRemoved, PlayerCount = PlayerCount, IsOpen = IsOpen, IsVisible = IsVisible, MaxPlayers = MaxPlayers };
        }
    }

    public partial class RoomOptions
    {
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public int MaxPlayers { get; set; }
        public bool PublishUserId { get; set; }
        public int PlayerTtl { get; set; }
        public int EmptyRoomTtl { get; set; }
        public string[] CustomRoomPropertiesForLobby { get; set; }
        public Hashtable CustomRoomProperties { get; set; }
    }

    public partial class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();
    }

    public partial class AppSettings
    {
        public string AppIdRealtime { get; set; }
        public string FixedRegion { get; set; }
    }

    // Nothing travels, so the transport statistics stay at rest.
    public partial class LoadBalancingPeer
    {
        public int RoundTripTime => 0;
        public int RoundTripTimeVariance => 0;
        public int QueuedOutgoingCommands => 0;
        public int QueuedIncomingCommands => 0;
        public int ResentReliableCommands => 0;
        public bool CrcEnabled { get; set; }
    }

    public partial class LoadBalancingClient
    {
        public string AppId { get; set; }
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
    }
}
