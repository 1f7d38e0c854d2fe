using System;
using System.Collections.Generic;
using System.Net;
using UnityEngine;

/// <summary>
/// The rows of the generated menus "network" and "share-deck-item", each backed by a method of the
/// network or the decks, and the peers of the session that a deck item can be sent to.
/// </summary>
public static class TTMenuActionBootstrap
{
    public struct Entry
    {
        public string itsName;
        public string itsLabel;
        public Action itsAction;
    }

    // Peer id -> name, from the server's client list, without this device.
    static readonly Dictionary<string, string> itsPeers = new Dictionary<string, string>();

    public static bool HasShareablePeers()
    {
        return itsPeers.Count > 0;
    }

    /// <summary>Follows the session's roster, which the client asks for whenever someone joins or is renamed.</summary>
    public static void Bind(TTNetworkClient theClient)
    {
        itsPeers.Clear();
        theClient.EventJoinedSession += theClient.SendRequestConnectedClientIDs;
        theClient.EventReceivedClientConnected += theID => theClient.SendRequestConnectedClientIDs();
        theClient.EventReceivedClientNameChanged += (theID, theName) => theClient.SendRequestConnectedClientIDs();
        theClient.EventReceivedClientDisconnected += theID => SetPeers(() => itsPeers.Remove(theID));
        theClient.EventLeftSession += () => SetPeers(itsPeers.Clear);
        theClient.EventReceivedClientList += theList => SetPeers(() => ReadClientList(theList, theClient.GetIP()));
        theClient.EventFoundSessionsChanged += () => TTGuiMenuBuilder.RequestDynamicRefresh("network");
        // The network rows follow the session, also when it ends while the menu is open.
        theClient.EventJoinedSession += () => TTGuiMenuBuilder.RequestDynamicRefresh("network");
        theClient.EventLeftSession += () => TTGuiMenuBuilder.RequestDynamicRefresh("network");
    }

    static void SetPeers(Action theChange)
    {
        theChange();
        TTGuiMenuBuilder.RequestDynamicRefresh("share-deck-item");
    }

    // "id;name;false,id;name;false"
    static void ReadClientList(string theList, string theOwnID)
    {
        itsPeers.Clear();
        foreach (string aClient in theList.Split(','))
        {
            string[] aParts = aClient.Split(';');
            if (aParts.Length >= 2 && aParts[0] != theOwnID)
                itsPeers[aParts[0]] = aParts[1];
        }
    }

    public static List<Entry> GetEntries(string thePath)
    {
        List<Entry> anEntries = new List<Entry>();
        if (thePath == "network")
            AddNetworkEntries(anEntries);
        else if (thePath == "share-deck-item")
        {
            foreach (KeyValuePair<string, string> aPeer in itsPeers)
                anEntries.Add(Row(aPeer.Value, aPeer.Value, () => SendSelectedDeckItems(aPeer.Key)));
        }
        return anEntries;
    }

    static void AddNetworkEntries(List<Entry> theEntries)
    {
        TTNetworkServer aServer = KGFAccessor.GetObject<TTNetworkServer>();
        TTNetworkClient aClient = KGFAccessor.GetObject<TTNetworkClient>();
        if (aServer.GetIsRunning() || aClient.InSession)
        {
            theEntries.Add(Localized("M_LeaveSession", () =>
            {
                // The host's own client leaves first, while still the host (it keeps its canvas);
                // an online room has no socket whose closing would end it.
                if (aClient.InSession)
                    aClient.ExitSession();
                if (aServer.GetIsRunning())
                    aServer.StopSession();
            }));
        }
        else
        {
            theEntries.Add(Localized("M_HostSession", aServer.StartSession));
            theEntries.Add(Localized("M_FindSessions", aClient.StartFindingSessions, false));
            foreach (KeyValuePair<string, string> aSession in aClient.GetFoundSessions())
            {
                // LAN beacons read "version;build;name" from an address; online rooms map a room name to its display name.
                string aName = aSession.Value.Substring(aSession.Value.LastIndexOf(';') + 1);
                IPAddress.TryParse(aSession.Key, out IPAddress anAddress);
                theEntries.Add(Row(aName, aName, () => aClient.JoinSession(anAddress, aSession.Key, false, aName)));
            }
        }
        theEntries.Add(Localized("M_YourName", AskNetworkName));
    }

    static void AskNetworkName()
    {
        TTNetwork aNetwork = KGFAccessor.GetObject<TTNetwork>();
        IInputPanel anInput = Locator.Resolve<IInputPanel>();
        anInput.Open(null, aNetwork.GetNetworkName(), "M_YourName", "M_YourName");
        anInput.EventFinishedInput += aNetwork.SetNetworkName;
    }

    static void SendSelectedDeckItems(string thePeer)
    {
        TTFileIO aFileIO = KGFAccessor.GetObject<TTFileIO>();
        TTNetworkClient aClient = KGFAccessor.GetObject<TTNetworkClient>();
        foreach (TTGuiDeckItem aGuiItem in KGFAccessor.GetObject<TTGuiDeckItems>().GetDeckItemsSelected())
        {
            TTDeckItem anItem = aGuiItem.GetDeckItem();
            byte[] aPreview = aFileIO.LoadScreenshot(anItem.GetDeck(), anItem) ?? new byte[0];
            byte[] aBundle = TTDeckItemBundle.Pack(aPreview, aFileIO.LoadSceneDoc(anItem.GetDeck(), anItem), aFileIO.GetPathToDeckItem(anItem.GetDeck(), anItem));
            aClient.SendBigData(TTNetworkMessageBigData.eBigDataType.eDeckItem, thePeer, aBundle,
                anItem.itsID + ";" + anItem.itsID + ";" + aPreview.Length + ";v3");
        }
    }

    // A row closes the menu before its action, unless it only changes what the menu lists.
    static Entry Localized(string theKey, Action theAction, bool theCloses = true)
    {
        return Row(theKey.Substring(2), LocalizationManager.GetLocalizedString(theKey), theAction, theCloses);
    }

    static Entry Row(string theName, string theLabel, Action theAction, bool theCloses = true)
    {
        Action anAction = theAction;
        if (theCloses)
            anAction = () => { KGFAccessor.GetObject<TTGuiMenuManager>().CloseAll(); theAction(); };
        return new Entry { itsName = theName, itsLabel = theLabel, itsAction = anAction };
    }
}
