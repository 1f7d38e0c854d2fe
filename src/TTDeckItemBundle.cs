/*
 * Serializes a deck item into one little-endian byte buffer and parses it back. Pack collects blob
 * hashes and contents from DeckBlobStore, sizes the whole buffer up front, then writes the magic,
 * version, length-prefixed preview and scene.cbor, a blob count, and each blob as a 32-byte hash
 * followed by a length-prefixed body. TryUnpack reads the same order through bounds-checked
 * helpers and rejects a bad magic, an unknown version, truncation or an empty scene.cbor. The
 * layout must change in both methods together, with Version bumped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class TTDeckItemBundle
{
    /// <summary>
    /// Written as the first u32 of every bundle and compared by TryUnpack before anything else is
    /// read.
    /// </summary>
    private const uint Magic = 1229214804u;
    private const uint Version = 1u;
    private const int HashLen = 32;
    /// <summary>
    /// Smallest buffer TryUnpack will parse: five u32 fields (magic, version, preview length, scene
    /// length, blob count) of 4 bytes each give 20.
    /// </summary>
    private const int HeaderLen = 20;

    /// <summary>
    /// One stored blob; Pack copies exactly HashLen bytes from Hash, so every hash must be at least
    /// 32 bytes long.
    /// </summary>
    public struct BlobEntry
    {
        public byte[] Hash;
        public byte[] Content;
    }

    /// <summary>
    /// Result of TryUnpack; the arrays are fresh copies, not views into the wire buffer.
    /// </summary>
    public struct Unpacked
    {
        public byte[] Preview;
        public byte[] SceneCbor;
        public List<BlobEntry> Blobs;
    }

    // Packs the preview, scene.cbor and every blob stored under theDeckItemRoot into one
    // wire buffer.
    public static byte[] Pack(byte[] thePreview, byte[] theSceneCbor, string theDeckItemRoot)
    {
        // A null preview is written as a zero-length slice, so TryUnpack returns an empty array
        // rather than null.
        if (thePreview == null) thePreview = Array.Empty<byte>();

        // scene.cbor is required; refuse to pack without it.
        if (theSceneCbor == null || theSceneCbor.Length == 0)
            throw new ArgumentException("Cannot pack v3 deck item bundle without scene.cbor bytes", nameof(theSceneCbor));

        // Hashes and contents sit in parallel lists so a blob that fails to read is dropped from
        // both and the count stays consistent.
        var blobHashes = new List<byte[]>(32);
        var blobContents = new List<byte[]>(32);
        int totalBlobBytes = 0;

        foreach (var hash in DeckBlobStore.EnumerateHashes(theDeckItemRoot))
        {
            var path = DeckBlobStore.GetBlobPath(theDeckItemRoot, hash);
            byte[] content;
            try
            {
                content = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[TTDeckItemBundle] Skipping unreadable blob {path}: {e.Message}");
                continue;
            }
            blobHashes.Add(hash);
            blobContents.Add(content);
            // Each blob costs its 32-byte hash, a 4-byte length and its body; a 1000-byte blob
            // adds 1036.
            totalBlobBytes += HashLen + 4 + content.Length;
        }

        // The size must match the writes below exactly, since the cursor writes straight into a
        // fixed array.
        int totalSize = 4 + 4            // magic + version
                      + 4 + thePreview.Length
                      + 4 + theSceneCbor.Length
                      + 4                // blobCount
                      + totalBlobBytes;

        var result = new byte[totalSize];
        int pos = 0;
        WriteU32(result, ref pos, Magic);
        WriteU32(result, ref pos, Version);

        WriteU32(result, ref pos, (uint)thePreview.Length);
        // The copy is skipped for an empty preview; only the length field is written.
        if (thePreview.Length > 0)
        {
            Buffer.BlockCopy(thePreview, 0, result, pos, thePreview.Length);
            pos += thePreview.Length;
        }

        WriteU32(result, ref pos, (uint)theSceneCbor.Length);
        Buffer.BlockCopy(theSceneCbor, 0, result, pos, theSceneCbor.Length);
        pos += theSceneCbor.Length;

        // The count written is of blobs actually read, not of hashes enumerated.
        WriteU32(result, ref pos, (uint)blobHashes.Count);
        for (int i = 0; i < blobHashes.Count; i++)
        {
            var hash = blobHashes[i];
            var content = blobContents[i];
            Buffer.BlockCopy(hash, 0, result, pos, HashLen);
            pos += HashLen;
            WriteU32(result, ref pos, (uint)content.Length);
            Buffer.BlockCopy(content, 0, result, pos, content.Length);
            pos += content.Length;
        }

        return result;
    }

    // Returns false on malformed / truncated wire — caller is responsible for refusing
    // to seed a half-imported deck item.
    public static bool TryUnpack(byte[] theData, out Unpacked theResult)
    {
        theResult = default;
        // Rejects anything shorter than the fixed header before any unchecked ReadU32 call, which
        // is why magic and version can be read without TryReadU32.
        if (theData == null || theData.Length < HeaderLen)
        {
            Debug.LogError("[TTDeckItemBundle] Bundle too short for header");
            return false;
        }

        int pos = 0;
        uint magic = ReadU32(theData, ref pos);
        if (magic != Magic)
        {
            Debug.LogError($"[TTDeckItemBundle] Bad magic 0x{magic:X8}");
            return false;
        }
        uint version = ReadU32(theData, ref pos);
        if (version != Version)
        {
            Debug.LogError($"[TTDeckItemBundle] Unsupported bundle version {version}");
            return false;
        }

        // Each slice read advances pos past its length prefix and payload; a failure leaves
        // theResult at its default.
        if (!TryReadSlice(theData, ref pos, out var preview))
            return false;
        if (!TryReadSlice(theData, ref pos, out var sceneCbor))
            return false;

        // Mirrors Pack's rule that scene.cbor is mandatory.
        if (sceneCbor == null || sceneCbor.Length == 0)
        {
            Debug.LogError("[TTDeckItemBundle] scene.cbor payload is empty");
            return false;
        }

        if (!TryReadU32(theData, ref pos, out uint blobCount))
            return false;

        // Cap the initial list capacity so a corrupted wire can't OOM the receiver.
        var blobs = new List<BlobEntry>((int)Math.Min(blobCount, 1024));
        for (uint i = 0; i < blobCount; i++)
        {
            // A huge corrupted blob count fails here or in TryReadSlice once the data runs out.
            if (pos + HashLen > theData.Length)
            {
                Debug.LogError($"[TTDeckItemBundle] Truncated at blob {i} hash");
                return false;
            }
            var hash = new byte[HashLen];
            Buffer.BlockCopy(theData, pos, hash, 0, HashLen);
            pos += HashLen;

            if (!TryReadSlice(theData, ref pos, out var content))
                return false;

            blobs.Add(new BlobEntry { Hash = hash, Content = content });
        }

        // Extra bytes only produce a warning; the bundle is still accepted.
        if (pos != theData.Length)
        {
            Debug.LogWarning($"[TTDeckItemBundle] {theData.Length - pos} trailing byte(s) after last blob");
        }

        theResult.Preview = preview;
        theResult.SceneCbor = sceneCbor;
        theResult.Blobs = blobs;
        return true;
    }

    // ── LE binary helpers ───────────────────────────────────────────────────

    private static void WriteU32(byte[] buf, ref int cursor, uint value)
    {
        // Low byte first: 300 is written as 2C 01 00 00.
        buf[cursor++] = (byte)(value & 0xFF);
        buf[cursor++] = (byte)((value >> 8) & 0xFF);
        buf[cursor++] = (byte)((value >> 16) & 0xFF);
        buf[cursor++] = (byte)((value >> 24) & 0xFF);
    }

    private static uint ReadU32(byte[] buf, ref int cursor)
    {
        // The bytes are assembled into an int and reinterpreted, so 01 00 00 80 reads as
        // 0x80000001 rather than a negative value.
        int v = buf[cursor] | (buf[cursor + 1] << 8) | (buf[cursor + 2] << 16) | (buf[cursor + 3] << 24);
        cursor += 4;
        return unchecked((uint)v);
    }

    private static bool TryReadU32(byte[] buf, ref int cursor, out uint value)
    {
        if (cursor + 4 > buf.Length)
        {
            value = 0;
            Debug.LogError("[TTDeckItemBundle] Truncated u32");
            return false;
        }
        value = ReadU32(buf, ref cursor);
        return true;
    }

    private static bool TryReadSlice(byte[] buf, ref int cursor, out byte[] slice)
    {
        slice = null;
        if (!TryReadU32(buf, ref cursor, out uint len))
            return false;
        // The sum is taken in 64 bits so a declared length near uint.MaxValue cannot wrap around
        // and pass the check.
        if ((long)cursor + len > buf.Length)
        {
            Debug.LogError($"[TTDeckItemBundle] Slice length {len} exceeds remaining bytes");
            return false;
        }
        slice = new byte[len];
        // Zero-length slices return an empty array and leave the cursor where it is.
        if (len > 0) Buffer.BlockCopy(buf, cursor, slice, 0, (int)len);
        cursor += (int)len;
        return true;
    }
}
