/*
 * Network payloads for discovery: the broadcast carries no fields, and the response serializes
 * Port and then ServerName, so both sides must keep that order.
 */
using Unity.Netcode;

public struct DiscoveryBroadcastData : INetworkSerializable 
{
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    { }
}

public struct DiscoveryResponseData : INetworkSerializable
{
    public ushort Port;
    public string ServerName;

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter 
    {
        serializer.SerializeValue(ref Port);
        serializer.SerializeValue(ref ServerName);
    }
}
