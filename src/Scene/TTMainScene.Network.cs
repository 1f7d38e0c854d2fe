using Photon.Pun;
using UnityEngine;

public static partial class TTMainScene
{
    // The session side: TTNetwork and its server, client and discovery find each other on one
    // GameObject; the TCP transport; PhotonManager with the PhotonView its RPCs go through; cloud
    // transfer. The time manager is placed with the model.
    static partial void LoadNetwork()
    {
        new GameObject("ZALTATRAServer").AddComponent<ZALTATRAServer>();
        new GameObject("ZALTATRAClient").AddComponent<ZALTATRAClient>().SendBufferSize = 1024;

        GameObject aPhotonObject = new GameObject("PhotonManager");
        aPhotonObject.AddComponent<PhotonView>();
        PhotonManager aPhoton = aPhotonObject.AddComponent<PhotonManager>();

        GameObject aNetworkObject = new GameObject("Network");
        TTNetwork aNetwork = aNetworkObject.AddComponent<TTNetwork>();
        aNetwork.itsPort = 9111;
        aNetwork.itsWlanIcon = new Texture2D(2, 2);
        aNetwork.itsChainIcon = new Texture2D(2, 2);
        aNetworkObject.AddComponent<TTNetworkServer>().itsPhotonManager = aPhoton;
        aNetworkObject.AddComponent<TTNetworkClient>().itsPhotonManager = aPhoton;
        aNetworkObject.AddComponent<TTNetworkDiscovery>();

        new GameObject("TTCloudTransfer").AddComponent<TTCloudTransfer>();
    }
}
