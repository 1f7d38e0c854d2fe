// Stand-in for Photon.Pun: an in-process Photon cloud. Connect, lobby, create, join and leave succeed
// on the next frame and raise their callbacks; rooms and players are kept here and nothing is relayed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class PunRPC : Attribute { }

    public partial class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
    }

    public partial class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView itsView;
        public PhotonView photonView => itsView ? itsView : (itsView = PhotonView.Get(this));
    }

    public partial class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable() { PhotonNetwork.AddCallbackTarget(this); }
        public virtual void OnDisable() { PhotonNetwork.RemoveCallbackTarget(this); }

        public virtual void OnConnectedToMaster() { }
        public virtual void OnJoinedLobby() { }
        public virtual void OnRoomListUpdate(List<RoomInfo> roomList) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
    }

    public partial class PhotonView : MonoBehaviour
    {
        public static PhotonView Get(Component theComponent) => theComponent.GetComponentInParent<PhotonView>();

        /// <summary>
        /// An empty body here, since Execute looks the components up on every call; PUN keeps a
        /// cached list of RPC behaviours that this call refreshes.
        /// </summary>
        public void RefreshRpcMonoBehaviourCache() { }

        // Only this client is in the room, so an RPC runs here when it targets this client, and
        // goes nowhere when it targets the others.
        public void RPC(string theMethodName, RpcTarget theTarget, params object[] theParameters)
        {
            // Buffered and ViaServer targets run once here just like All, and nothing is kept for
            // players who join later, whereas PUN buffers such calls on the server.
            bool aLocal = theTarget == RpcTarget.All || theTarget == RpcTarget.AllBuffered || theTarget == RpcTarget.AllViaServer
                || theTarget == RpcTarget.AllBufferedViaServer || (theTarget == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (aLocal) Execute(theMethodName, theParameters);
        }

        public void RPC(string theMethodName, Player theTargetPlayer, params object[] theParameters)
        {
            if (theTargetPlayer != null && theTargetPlayer.IsLocal) Execute(theMethodName, theParameters);
        }

        void Execute(string theMethodName, object[] theParameters)
        {
            foreach (MonoBehaviour aBehaviour in GetComponents<MonoBehaviour>())
            {
                // Methods match by name, PunRPC and parameter count only, so one with a trailing
                // PhotonMessageInfo, which PUN accepts, is not found, and a name with no match is
                // silently ignored where PUN logs an error.
                MethodInfo aMethod = aBehaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == theMethodName && m.GetCustomAttribute<PunRPC>() != null && m.GetParameters().Length == theParameters.Length);
                if (aMethod != null) aMethod.Invoke(aBehaviour, theParameters);
            }
        }
    }

    // Raises the queued callbacks once a frame, as PUN's PhotonHandler dispatches incoming messages.
    public partial class PhotonHandler : MonoBehaviour
    {
        void Update() { PhotonNetwork.Dispatch(); }
    }

    public static partial class PhotonNetwork
    {
        static readonly Dictionary<string, Room> sCloud = new Dictionary<string, Room>();
        static readonly List<MonoBehaviourPunCallbacks> sTargets = new List<MonoBehaviourPunCallbacks>();
        static readonly Queue<Action> sPending = new Queue<Action>();
        static PhotonHandler sHandler;
        static string sLastRoom;

        static PhotonNetwork() { PlayerHost.EventReset += HandleReset; }

        // A new run starts with an empty cloud and a client that never connected.
        static void HandleReset()
        {
            sCloud.Clear();
            sTargets.Clear();
            sPending.Clear();
            sHandler = null;
            sLastRoom = null;
            CurrentRoom = null;
            NetworkClientState = ClientState.PeerCreated;
            LocalPlayer.ActorNumber = -1;
            LocalPlayer.UserId = null;
        }

        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer { get; } = new Player("", -1, true);
        public static ClientState NetworkClientState { get; private set; } = ClientState.PeerCreated;
        public static Room CurrentRoom { get; private set; }
        public static bool AutomaticallySyncScene { get; set; }
        /// <summary>
        /// AutomaticallySyncScene, SendRate and SerializationRate are only stored, whereas PUN
        /// sends and serializes at these rates per second.
        /// </summary>
        public static int SendRate { get; set; } = 30;
        public static int SerializationRate { get; set; } = 10;
        public static string GameVersion { get; set; }

        public static string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        public static bool IsConnected => NetworkClientState != ClientState.PeerCreated && NetworkClientState != ClientState.Disconnected;
        public static bool InLobby => NetworkClientState == ClientState.JoinedLobby;
        public static bool InRoom => NetworkClientState == ClientState.Joined && CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.itsPlayers.Keys.FirstOrDefault() == LocalPlayer.ActorNumber;
        public static Player[] PlayerList => InRoom ? CurrentRoom.itsPlayers.Values.ToArray() : new Player[0];

        internal static void AddCallbackTarget(MonoBehaviourPunCallbacks theTarget) { if (!sTargets.Contains(theTarget)) sTargets.Add(theTarget); }
        internal static void RemoveCallbackTarget(MonoBehaviourPunCallbacks theTarget) { sTargets.Remove(theTarget); }

        static void Later(Action theAction)
        {
            if (!sHandler)
            {
                var aObject = new GameObject("PhotonMono");
                aObject.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(aObject);
                sHandler = aObject.AddComponent<PhotonHandler>();
            }
            sPending.Enqueue(theAction);
        }

        // Runs what was queued before this frame; what the callbacks queue runs on the next one.
        internal static void Dispatch()
        {
            for (int n = sPending.Count; n > 0 && sPending.Count > 0; n--) sPending.Dequeue()();
        }

        static void Raise(Action<MonoBehaviourPunCallbacks> theCallback)
        {
            foreach (var t in sTargets.ToArray())
            {
                if (!t) continue;
                try { theCallback(t); }
                catch (Exception anException) { Debug.LogException(anException); }
            }
        }

        public static bool ConnectUsingSettings()
        {
            if (IsConnected) return false;
            NetworkClientState = ClientState.ConnectingToMasterServer;
            if (LocalPlayer.UserId == null) LocalPlayer.UserId = Guid.NewGuid().ToString();
            Later(() =>
            {
                if (NetworkClientState != ClientState.ConnectingToMasterServer) return;
                NetworkClientState = ClientState.ConnectedToMasterServer;
                Raise(t => t.OnConnectedToMaster());
            });
            return true;
        }

        /// <summary>
        /// The region is ignored, whereas PUN connects to that region's master server.
        /// </summary>
        public static bool ConnectToRegion(string theRegion) => ConnectUsingSettings();
        public static bool Reconnect() => ConnectUsingSettings();

        public static bool ReconnectAndRejoin()
        {
            if (sLastRoom == null || IsConnected || !ConnectUsingSettings()) return false;
            string aRoom = sLastRoom;
            Later(() => JoinRoom(aRoom));
            return true;
        }

        public static bool JoinLobby()
        {
            if (NetworkClientState != ClientState.ConnectedToMasterServer) return false;
            NetworkClientState = ClientState.JoiningLobby;
            Later(() =>
            {
                if (NetworkClientState != ClientState.JoiningLobby) return;
                NetworkClientState = ClientState.JoinedLobby;
                Raise(t => t.OnJoinedLobby());
                // The room list is sent once, on joining; rooms created or removed later raise no
                // OnRoomListUpdate, unlike PUN, which keeps sending updates while in the lobby.
                var aList = sCloud.Values.Where(r => r.IsVisible).Select(r => r.ToLobbyInfo(false)).ToList();
                Raise(t => t.OnRoomListUpdate(aList));
            });
            return true;
        }

        static bool CanJoin => NetworkClientState == ClientState.ConnectedToMasterServer || NetworkClientState == ClientState.JoinedLobby;

        public static bool JoinOrCreateRoom(string theName, RoomOptions theOptions, TypedLobby theLobby)
        {
            if (!CanJoin) return false;
            NetworkClientState = ClientState.Joining;
            Later(() =>
            {
                if (sCloud.ContainsKey(theName))
                {
                    Enter(theName);
                    return;
                }
                var aRoom = new Room(theName, theOptions);
                sCloud[theName] = aRoom;
                Enter(theName, () => Raise(t => t.OnCreatedRoom()));
            });
            return true;
        }

        public static bool JoinRoom(string theName)
        {
            if (!CanJoin) return false;
            NetworkClientState = ClientState.Joining;
            Later(() => Enter(theName));
            return true;
        }

        /// <summary>
        /// Rejoining takes a new actor number like any join, whereas PUN's RejoinRoom returns the
        /// player to its previous actor number.
        /// </summary>
        public static bool RejoinRoom(string theName) => JoinRoom(theName);

        static void Enter(string theName, Action theBeforeJoined = null)
        {
            if (NetworkClientState != ClientState.Joining) return;
            // A closed room fails with the same "Game does not exist" as a missing one, whereas
            // PUN reports a closed game with its own code.
            if (!sCloud.TryGetValue(theName, out Room aRoom) || (!aRoom.IsOpen && !aRoom.itsPlayers.ContainsValue(LocalPlayer)))
            {
                NetworkClientState = ClientState.ConnectedToMasterServer;
                Raise(t => t.OnJoinRoomFailed(32758, "Game does not exist"));
                return;
            }
            if (aRoom.MaxPlayers > 0 && aRoom.PlayerCount >= aRoom.MaxPlayers)
            {
                NetworkClientState = ClientState.ConnectedToMasterServer;
                Raise(t => t.OnJoinRoomFailed(32765, "Game full"));
                return;
            }
            LocalPlayer.ActorNumber = ++aRoom.itsLastActor;
            aRoom.itsPlayers[LocalPlayer.ActorNumber] = LocalPlayer;
            CurrentRoom = aRoom;
            sLastRoom = theName;
            NetworkClientState = ClientState.Joined;
            theBeforeJoined?.Invoke();
            Raise(t => t.OnJoinedRoom());
        }

        // Takes the local player out of the room; an empty room is gone at once (EmptyRoomTtl 0).
        static bool Vacate()
        {
            Room aRoom = CurrentRoom;
            if (aRoom == null) return false;
            aRoom.itsPlayers.Remove(LocalPlayer.ActorNumber);
            if (aRoom.PlayerCount == 0) sCloud.Remove(aRoom.Name);
            CurrentRoom = null;
            LocalPlayer.ActorNumber = -1;
            return true;
        }

        public static bool LeaveRoom()
        {
            if (!InRoom) return false;
            NetworkClientState = ClientState.Leaving;
            sLastRoom = null;
            Later(() =>
            {
                if (NetworkClientState != ClientState.Leaving) return;
                Vacate();
                NetworkClientState = ClientState.ConnectedToMasterServer;
                Raise(t => t.OnLeftRoom());
                Raise(t => t.OnConnectedToMaster());
            });
            return true;
        }

        public static void Disconnect()
        {
            if (!IsConnected) return;
            NetworkClientState = ClientState.Disconnecting;
            sLastRoom = null;
            Later(() =>
            {
                if (NetworkClientState != ClientState.Disconnecting) return;
                bool aWasInRoom = Vacate();
                NetworkClientState = ClientState.Disconnected;
                if (aWasInRoom) Raise(t => t.OnLeftRoom());
                Raise(t => t.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
            });
        }
    }
}
