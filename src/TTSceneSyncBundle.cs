using UnityEngine;

/// <summary>
/// Wire format for multi-RID scene-sync routers. Carries two payload kinds on
/// the same RID: the existing scene.cbor metadata blob and any number of
/// content-addressed blob files. Receivers sniff the first four bytes against
/// the magic value to tell a bundle apart from a raw CBOR blob and split it
/// back into the two payloads.
///
/// Wire layout (little-endian):
///   u32 magic     = 'TTSB' (0x42535454)
///   u32 version   = 1
///   u32 flags     reserved (always 0 in v1)
///   u32 cborLen
///   u8  cbor[cborLen]
///   u32 blobCount
///   for each blob:
///       u8  hash[32]
///       u32 dataLen
///       u8  data[dataLen]
/// </summary>
public static class TTSceneSyncBundle
{
    private const uint Magic = 0x42535454u; // 'T','T','S','B'
    private const uint Version = 1u;
    private const int HashLen = 32;                  // SHA-256
    private const int HeaderLen = 4 + 4 + 4 + 4 + 4; // magic + version + flags + cborLen + blobCount

    /// <summary>
    /// Build a bundle byte[] from the scene metadata blob and a content
    /// store. The store is enumerated synchronously — every entry's bytes
    /// end up inlined in the bundle, so receivers don't have to fetch.
    /// </summary>
    public static byte[] Pack(byte[] theSceneCbor, IBlobStore theBlobStore)
    {
        if (theSceneCbor == null || theSceneCbor.Length == 0)
            throw new System.ArgumentException(
                "Cannot pack TTSB bundle without scene.cbor bytes", nameof(theSceneCbor));
        if (theBlobStore == null) throw new System.ArgumentNullException(nameof(theBlobStore));

        // First pass: count entries and total byte size so we can allocate once.
        int aBlobCount = 0;
        // Sums in int, so a store totalling over about 2 GB overflows before the allocation below.
        int aBlobBytes = 0;
        // Enumerate runs twice, and the store must yield the same entries both times. Otherwise
        // the count and the buffer size no longer match the bytes written.
        foreach (var theEntry in theBlobStore.Enumerate())
        {
            byte[] aKey = theEntry.Item1;
            byte[] aVal = theEntry.Item2;
            // This skip must stay the same in both passes, or the count written below won't match
            // the entries.
            if (aKey == null || aVal == null) continue;
            ++aBlobCount;
            aBlobBytes += HashLen + 4 + aVal.Length;
        }

        byte[] aOut = new byte[HeaderLen + theSceneCbor.Length + aBlobBytes];
        int anIdx = 0;
        WriteU32(aOut, ref anIdx, Magic);
        WriteU32(aOut, ref anIdx, Version);
        WriteU32(aOut, ref anIdx, 0u);
        WriteU32(aOut, ref anIdx, (uint)theSceneCbor.Length);
        System.Buffer.BlockCopy(theSceneCbor, 0, aOut, anIdx, theSceneCbor.Length);
        anIdx += theSceneCbor.Length;
        WriteU32(aOut, ref anIdx, (uint)aBlobCount);

        foreach (var theEntry in theBlobStore.Enumerate())
        {
            byte[] aKey = theEntry.Item1;
            byte[] aVal = theEntry.Item2;
            if (aKey == null || aVal == null) continue;
            // Copies exactly HashLen bytes, so a key shorter than 32 bytes throws here.
            System.Buffer.BlockCopy(aKey, 0, aOut, anIdx, HashLen);
            anIdx += HashLen;
            WriteU32(aOut, ref anIdx, (uint)aVal.Length);
            System.Buffer.BlockCopy(aVal, 0, aOut, anIdx, aVal.Length);
            anIdx += aVal.Length;
        }

        return aOut;
    }

    /// <summary>
    /// Outcome of a successful <see cref="TryUnpack"/> call.
    /// </summary>
    public struct Unpacked
    {
        public uint Flags;
        public byte[] SceneCbor;
        public IBlobStore Blobs;
    }

    public static bool TryUnpack(byte[] theData, out Unpacked theResult)
    {
        theResult = default;
        if (theData == null || theData.Length < HeaderLen)
        {
            Debug.LogError("[TTSceneSyncBundle] Bundle too short for header");
            return false;
        }

        int anIdx = 0;
        uint aMagic = ReadU32(theData, ref anIdx);
        if (aMagic != Magic)
        {
            Debug.LogError($"[TTSceneSyncBundle] Bad magic 0x{aMagic:X8}");
            return false;
        }
        uint aVersion = ReadU32(theData, ref anIdx);
        if (aVersion != Version)
        {
            Debug.LogError($"[TTSceneSyncBundle] Unsupported bundle version {aVersion}");
            return false;
        }
        uint aFlags = ReadU32(theData, ref anIdx);

        if (!TryReadSlice(theData, ref anIdx, out byte[] aCbor)) return false;
        // Pack refuses empty metadata, so an empty slice here means the bundle was not built by
        // Pack.
        if (aCbor == null || aCbor.Length == 0) { Debug.LogError("[TTSceneSyncBundle] scene.cbor payload is empty"); return false; }

        uint aBlobCount;
        if (!TryReadU32(theData, ref anIdx, out aBlobCount)) return false;

        // The initial capacity is capped because blobCount comes off the wire. A forged count of 4
        // billion would otherwise reserve memory before any bytes are checked.
        var aBlobStore = new MemoryBlobStore((int)System.Math.Min(aBlobCount, 1024u));
        for (uint i = 0; i < aBlobCount; ++i)
        {
            // This bounds check runs before the copy. A bundle that claims more blobs than it
            // holds fails here instead of throwing.
            if (anIdx + HashLen > theData.Length)
            {
                Debug.LogError($"[TTSceneSyncBundle] Truncated at blob {i} hash");
                return false;
            }
            byte[] aHash = new byte[HashLen];
            System.Buffer.BlockCopy(theData, anIdx, aHash, 0, HashLen);
            anIdx += HashLen;

            if (!TryReadSlice(theData, ref anIdx, out byte[] aData)) return false;
            aBlobStore.WriteBytes(aHash, aData);
        }

        // Extra bytes are tolerated with a warning. Only a shortfall rejects the bundle.
        if (anIdx != theData.Length)
            Debug.LogWarning($"[TTSceneSyncBundle] {theData.Length - anIdx} trailing byte(s) after last blob");

        theResult.Flags = aFlags;
        theResult.SceneCbor = aCbor;
        theResult.Blobs = aBlobStore;
        return true;
    }

    /// <summary>Cheap magic-byte check for routers that need to know whether
    /// a packet is bundle-encoded or a raw CBOR blob without a full unpack.</summary>
    public static bool HasMagic(byte[] theData)
    {
        if (theData == null || theData.Length < 4) return false;
        // Compares the bytes in little-endian order, matching WriteU32. 0x42535454 therefore
        // appears on the wire as 54 54 53 42.
        return theData[0] == (byte)(Magic & 0xFF)
            && theData[1] == (byte)((Magic >> 8) & 0xFF)
            && theData[2] == (byte)((Magic >> 16) & 0xFF)
            && theData[3] == (byte)((Magic >> 24) & 0xFF);
    }

    private static void WriteU32(byte[] buf, ref int cursor, uint value)
    {
        buf[cursor++] = (byte)(value & 0xFF);
        buf[cursor++] = (byte)((value >> 8) & 0xFF);
        buf[cursor++] = (byte)((value >> 16) & 0xFF);
        buf[cursor++] = (byte)((value >> 24) & 0xFF);
    }

    /// <summary>
    /// Doesn't check bounds. Callers make sure four bytes remain, through the HeaderLen check or
    /// TryReadU32.
    /// </summary>
    private static uint ReadU32(byte[] buf, ref int cursor)
    {
        // Shifting byte 3 left by 24 can set the int sign bit, and the uint cast restores the
        // unsigned value.
        int value = buf[cursor] | (buf[cursor + 1] << 8) | (buf[cursor + 2] << 16) | (buf[cursor + 3] << 24);
        cursor += 4;
        return (uint)value;
    }

    private static bool TryReadU32(byte[] buf, ref int cursor, out uint value)
    {
        if (cursor + 4 > buf.Length) { value = 0; Debug.LogError("[TTSceneSyncBundle] Truncated u32"); return false; }
        value = ReadU32(buf, ref cursor);
        return true;
    }

    private static bool TryReadSlice(byte[] buf, ref int cursor, out byte[] slice)
    {
        slice = null;
        if (!TryReadU32(buf, ref cursor, out uint aLen)) return false;
        // The sum is done in long because aLen is uint, so a huge length can't wrap around and
        // pass the check.
        if (cursor + aLen > buf.Length)
        {
            Debug.LogError($"[TTSceneSyncBundle] Slice length {aLen} exceeds remaining bytes");
            return false;
        }
        slice = new byte[aLen];
        if (aLen > 0) System.Buffer.BlockCopy(buf, cursor, slice, 0, (int)aLen);
        cursor += (int)aLen;
        return true;
    }
}
