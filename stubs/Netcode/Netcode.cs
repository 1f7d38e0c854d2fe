// Stand-in for Unity.Netcode's serialization interfaces that the discovery payloads implement.
namespace Unity.Netcode
{
    /// <summary>
    /// Only ushort and string serialize here; Netcode's IReaderWriter also offers IsReader,
    /// IsWriter and many other value types.
    /// </summary>
    public interface IReaderWriter
    {
        void SerializeValue(ref ushort theValue);
        void SerializeValue(ref string theValue);
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public partial struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        TReaderWriter itsImplementation;

        public BufferSerializer(TReaderWriter theImplementation) { itsImplementation = theImplementation; }

        public void SerializeValue(ref ushort theValue) => itsImplementation.SerializeValue(ref theValue);
        public void SerializeValue(ref string theValue) => itsImplementation.SerializeValue(ref theValue);
    }
}
