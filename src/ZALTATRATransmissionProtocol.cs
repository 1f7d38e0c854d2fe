using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;

/// <summary>
/// Framing rules shared by the ZALTATRA server and client: every frame is a
/// 20-byte header (GUID + payload length) followed by the payload.
/// </summary>
public static class ZALTATRATransmissionProtocol
{
    /// <summary>
    /// Read deadline used between logical messages.
    /// </summary>
    public const int RECEIVE_TIMEOUT_MS = 30000;

    /// <summary>
    /// Interval between keep-alive frames on an otherwise idle connection.
    /// </summary>
    public const int KEEPALIVE_INTERVAL_MS = 5000;
    
    /// <summary>
    /// Applies the transport options the framing assumes are on every accepted
    /// socket: Nagle's algorithm is turned off.
    /// </summary>
    /// <param name="theSocket">The newly accepted client socket.</param>
    public static void ConfigureSocket(Socket theSocket)
    {
        theSocket.NoDelay = true;
    }

    /// <summary>
    /// Builds the liveness frame: a 2-byte payload holding the keep-alive data type
    /// and an empty message GUID.
    /// </summary>
    public static DataPackage CreateKeepAlivePackage()
    {
        // The payload is only the 2-byte type with no data, which is exactly the shape IsKeepAlive
        // checks for.
        byte[] payload = BitConverter.GetBytes((short)TTNetwork.NetworkMessageType.C2S_KeepAlive);
        DataPackage package = new DataPackage();
        package.Header = new Header
        {
            MessageID = Guid.Empty,
            MessageSize = (uint)payload.Length,
        };
        package.Payload = payload;
        return package;
    }

    public static bool IsKeepAlive(DataPackage thePackage)
    {
        // The length must be exactly 2. A message of this type with extra data is delivered as
        // normal data.
        return thePackage.Payload != null && thePackage.Payload.Length == 2 &&
            BitConverter.ToInt16(thePackage.Payload, 0) == TTNetwork.NetworkMessageType.C2S_KeepAlive;
    }

    public struct Header
    {
        public Guid MessageID { get; set; }

        public uint MessageSize { get; set; }
    }

    public struct TransmissionProgress
    {
        public float progress;
        public Guid guid;

        public TransmissionProgress(float progress, Guid guid)
        {
            this.progress = progress;
            this.guid = guid;
        }
    }

    public struct DataPackage
    {
        public Header Header;
        public byte[] Payload;
    }

    /// <summary>
    /// Result of reading one frame: <see cref="Zero"/> on an orderly peer shutdown,
    /// <see cref="Invalid"/> for an incomplete or implausible header, <see cref="Ok"/> otherwise.
    /// </summary>
    public enum ReadDataCode
    {
        Zero,
        Invalid,
        Ok
    }

    /// <summary>
    /// Reads one complete frame from the socket.
    /// <para>
    /// Message start markers (<paramref name="startReceivingData"/>,
    /// <paramref name="receivingProgress"/> initial 0) are emitted only after the
    /// 20-byte header is complete, before the payload read begins.
    /// </para>
    /// </summary>
    public static ReadDataCode ReadData(Socket socket, out DataPackage dataPackage, Queue<DataPackage>? startReceivingData = null, Queue<TransmissionProgress>? receivingProgress = null)
    {
        dataPackage = default;
        
        byte[] headerbytes = new byte[20];
        int bytesRead = 0;
        // Receive may return fewer bytes than asked, so the loop keeps reading until all 20 header
        // bytes arrive.
        while (bytesRead < 20)
        {
            int result = socket.Receive(headerbytes, bytesRead, 20 - bytesRead, SocketFlags.None);
            if (result == 0)
            {
                // A close mid-header also returns Zero, so a partial header is reported as an
                // orderly close.
                return ReadDataCode.Zero;
            }
            else
            {
                bytesRead += result;
            }
        }
        
        if (bytesRead < 20)
        {
            return ReadDataCode.Invalid;
        }
        
        byte[] guidBytes = new byte[16];
        Array.Copy(headerbytes, guidBytes, 16);
        Header header = new Header();
        header.MessageID = new Guid(guidBytes);
        // The length sits in bytes 16-19 in machine byte order, after the 16-byte GUID.
        header.MessageSize = BitConverter.ToUInt32(headerbytes, 16);
        
        // Reject implausible sizes before allocating the payload buffer: a corrupted
        // or hostile header would otherwise make the payload allocation fail and
        // tear down the read thread. 256 MB is well above any legitimate message.
        const uint MAX_MESSAGE_BYTES = 256u * 1024u * 1024u;
        // The limit is 268,435,456 bytes. Rejecting here happens before any payload byte is read.
        if (header.MessageSize > MAX_MESSAGE_BYTES)
        {
            Debug.LogError($"[ZALTATRATransmissionProtocol] Rejecting message with invalid size: {header.MessageSize} bytes");
            return ReadDataCode.Invalid;
        }
        
        dataPackage.Header = header;
        
        // The header is complete, so a message is genuinely in flight — tell observers
        // the guid and size now.
        if (receivingProgress != null)
        {
            // This 0 marker is queued once per message, before any payload chunk.
            lock (receivingProgress)
            {
                receivingProgress.Enqueue(new TransmissionProgress(0, header.MessageID));
            }
        }
        
        if (startReceivingData != null)
        {
            lock (startReceivingData)
            {
                startReceivingData.Enqueue(dataPackage);
            }
        }
        
        // The cast to int cannot overflow because the size is at most 256 MB.
        byte[] rBuffer = new byte[(int)header.MessageSize];
        long totalBytesRead = 0;
        int rDataReceived = 0;
        
        while (totalBytesRead < header.MessageSize)
        {
            // Chunks are capped by ReceiveBufferSize. For example, 1,000,000 bytes with a 65,536
            // buffer take at least 16 receives.
            int readThisRound = (int)Math.Min((long)(header.MessageSize - totalBytesRead), (long)socket.ReceiveBufferSize);
            rDataReceived = socket.Receive(rBuffer, (int)totalBytesRead, readThisRound, SocketFlags.None);
            if (rDataReceived == 0)
            {
                // If the peer closes mid-payload, the partial data is discarded and Zero is
                // returned.
                return ReadDataCode.Zero;
            }
            totalBytesRead += rDataReceived;
            if (receivingProgress != null)
            {
                lock (receivingProgress)
                {
                    // For example, 32,768 of 65,536 bytes gives 0.5. A zero-size message skips
                    // this loop, so only the 0 marker is sent.
                    receivingProgress.Enqueue(new TransmissionProgress((float)totalBytesRead / header.MessageSize, header.MessageID));
                }
            }
        }
        
        dataPackage.Payload = rBuffer;
        return ReadDataCode.Ok;
    }

    /// <summary>
    /// Writes one complete frame: 20-byte header (GUID + length) followed by the
    /// payload. Callers serialize writes per socket so two frames never interleave.
    /// Progress is reported as 0 first and then per chunk sent, up to 1, tagged
    /// with the message GUID.
    /// </summary>
    public static int WriteData(Socket socket, DataPackage message, Queue<TransmissionProgress>? sendingProgress = null)
    {
        if (sendingProgress != null)
        {
            lock (sendingProgress)
            {
                sendingProgress.Enqueue(new TransmissionProgress(0, message.Header.MessageID));
            }
        }

        // Header and payload go into one buffer. A 5-byte payload gives 25 bytes: GUID in 0-15,
        // length in 16-19, payload from 20.
        byte[] headerbytes = new byte[(int)message.Header.MessageSize + 20];
        message.Header.MessageID.ToByteArray().CopyTo(headerbytes, 0);
        uint length = message.Header.MessageSize;
        byte[] messageLengthBytes = BitConverter.GetBytes(length);
        messageLengthBytes.CopyTo(headerbytes, 16);
        // The buffer is sized from MessageSize, so a Payload longer than that makes CopyTo throw.
        message.Payload.CopyTo(headerbytes, 20);

        int totalBytesWritten = 0;
        while (totalBytesWritten < headerbytes.Length)
        {
            // Send may accept fewer bytes than offered, and the loop resumes at the returned
            // offset. Chunks are capped by SendBufferSize.
            totalBytesWritten += socket.Send(headerbytes, totalBytesWritten, Math.Min(headerbytes.Length - totalBytesWritten, socket.SendBufferSize), SocketFlags.None);
            if (sendingProgress != null)
            {
                lock (sendingProgress)
                {
                    sendingProgress.Enqueue(new TransmissionProgress((float)totalBytesWritten / headerbytes.Length, message.Header.MessageID));
                }
            }
        }

        return totalBytesWritten;
    }
}
