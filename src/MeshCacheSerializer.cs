/*
 * Stores cached layer meshes as content-hashed per-layer blobs in a deck folder, plus a small
 * compressed refs sidecar that lists each layer's GUID, template index and blob hash, and reads
 * them back. Serialize encodes each layer with SerializeLayerBlob, hands the bytes to
 * DeckBlobStore, prunes blobs not recorded in this save, then builds the sidecar. Deserialize
 * decompresses the sidecar, checks the header and branches on version: v4 loads each blob by hash
 * and decodes it with DeserializeLayerBlob, while v3 reads meshes inline through the shared
 * ReadMeshGroup and re-saves them as v4. Every failure is logged and yields a default result whose
 * Data is null.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// v4: per-layer mesh blobs live at separate .tmcl files; refs sidecar (.tmc)
/// holds per-layer hashes. v3 files are migrated to the v4 layout in MigrateV3ToV4.
/// </summary>
public static class MeshCacheSerializer
{
    /// <summary>
    /// Four-byte header written first by SerializeRefsSidecar and compared byte by byte in
    /// Deserialize before the version is read.
    /// </summary>
    private static readonly byte[] Magic = { 0x54, 0x54, 0x4D, 0x43 };
    private const ushort FormatVersion = 4;
    /// <summary>
    /// Version 3 files carry every mesh group inline after each layer header instead of a blob
    /// hash, and are only read, never written.
    /// </summary>
    private const ushort FormatVersionLegacyMonolithic = 3;

    // ─── Result shape ───────────────────────────────────────────────

    public struct DeserializeResult
    {
        /// <summary>
        /// Null when deserialization failed, because every failure path returns
        /// default(DeserializeResult).
        /// </summary>
        public MeshCacheData Data;
        public byte[] MigratedSidecarBytes; // non-null when v3 was migrated; caller can write to user path to persist
    }

    // ─── Public API ─────────────────────────────────────────────────

    public static byte[] Serialize(MeshCacheData theData, byte[] theCommandsHash, string theDeckRoot)
    {
        // One hash slot per layer, filled in layer order so SerializeRefsSidecar can pair hash l
        // with layer l.
        byte[][] xLayerHashes = new byte[theData.Layers.Length][];
        System.Collections.Generic.HashSet<string> xReferenced = new System.Collections.Generic.HashSet<string>();
        for (int i = 0; i < theData.Layers.Length; i++)
        {
            byte[] blob = SerializeLayerBlob(theData.Layers[i]);
            xLayerHashes[i] = DeckBlobStore.WriteAndRecord(theDeckRoot, blob, xReferenced);
        }
        // Runs only after every layer has been written and recorded, so the set it receives holds
        // the hashes of all layers in this save.
        DeckBlobStore.DeleteUnreferenced(theDeckRoot, xReferenced);
        return SerializeRefsSidecar(theData, xLayerHashes, theCommandsHash);
    }

    /// <summary>
    /// Returns a default result (Data null) on failed decompression, wrong magic, unknown version,
    /// hash mismatch, missing blob or any exception thrown while parsing, including those from the
    /// v3 re-save.
    /// </summary>
    public static DeserializeResult Deserialize(byte[] theCompressedData, byte[] theExpectedHash, string theDeckRoot)
    {
        byte[] decompressed;

        try
        {
            decompressed = CompressionManager.Decompress(theCompressedData);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[MeshCache] Decompression failed: {e.Message}");
            // Decompression failure is caught separately so its log line differs from a parse
            // error.
            return default(DeserializeResult);
        }

        try
        {
            using (MemoryStream stream = new MemoryStream(decompressed))
            using (BinaryReader r = new BinaryReader(stream))
            {
                byte[] magic = r.ReadBytes(4);

                if (magic.Length != 4 || magic[0] != Magic[0] || magic[1] != Magic[1] ||
                    magic[2] != Magic[2] || magic[3] != Magic[3])
                {
                    Debug.LogWarning("[MeshCache] Invalid magic bytes");
                    return default(DeserializeResult);
                }

                // The version is a ushort written right after the magic; only 4 and 3 are
                // accepted.
                ushort version = r.ReadUInt16();

                if (version == FormatVersion)
                {
                    return DeserializeV4(r, theExpectedHash, theDeckRoot);
                }
                else if (version == FormatVersionLegacyMonolithic)
                {
                    return MigrateV3ToV4(r, theExpectedHash, theDeckRoot);
                }

                Debug.LogWarning($"[MeshCache] Unsupported version {version}");
                return default(DeserializeResult);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[MeshCache] Parse error: {e.Message}");
            return default(DeserializeResult);
        }
    }

    // ─── Refs sidecar (per-user .tmc, v4 layout) ───────────────────

    private static byte[] SerializeRefsSidecar(MeshCacheData theData, byte[][] theLayerHashes, byte[] theCommandsHash)
    {
        using (MemoryStream stream = new MemoryStream())
        using (BinaryWriter w = new BinaryWriter(stream))
        {
            // Header layout: magic, ushort version, commands hash, uint layer count; DeserializeV4
            // reads the hash back as exactly 32 bytes, so a hash of any other length would shift
            // every later field.
            w.Write(Magic);
            w.Write(FormatVersion);
            w.Write(theCommandsHash); // staleness key
            w.Write((uint)theData.Layers.Length);

            for (int l = 0; l < theData.Layers.Length; l++)
            {
                // Per layer the record is 16 GUID bytes, an int template index and the blob hash,
                // in the same order DeserializeV4 reads them.
                w.Write(theData.Layers[l].OriginalLayerGuid.ToByteArray());
                w.Write(theData.Layers[l].TemplateIndex);
                w.Write(theLayerHashes[l]);
            }

            // The whole sidecar is compressed, which is why Deserialize decompresses before
            // looking at the magic.
            return CompressionManager.Compress(stream.ToArray());
        }
    }

    private static DeserializeResult DeserializeV4(BinaryReader r, byte[] theExpectedHash, string theDeckRoot)
    {
        byte[] storedHash = r.ReadBytes(32);

        // A null expected hash skips the staleness check, so any stored hash is accepted.
        if (theExpectedHash != null && !BytesEqual(storedHash, theExpectedHash))
        {
            Debug.LogWarning("[MeshCache] Hash mismatch — cache invalidated");
            return default(DeserializeResult);
        }

        uint layerCount = r.ReadUInt32();
        // Layers is sized from the stored count before any layer is read; an early return discards
        // the partly filled array.
        MeshCacheData data = new MeshCacheData { Layers = new CachedLayer[layerCount] };
        byte[] guidBytes = new byte[16];

        for (int l = 0; l < layerCount; l++)
        {
            // BinaryReader.Read can return fewer than 16 bytes at end of stream, so a short read
            // is turned into an exception that the caller's catch logs.
            if (r.Read(guidBytes, 0, 16) != 16)
                throw new EndOfStreamException("Unexpected EOF reading layer GUID");

            data.Layers[l].OriginalLayerGuid = new Guid(guidBytes);
            data.Layers[l].TemplateIndex = r.ReadInt32();

            byte[] layerHash = r.ReadBytes(32);
            // One missing blob invalidates the whole cache rather than returning the layers
            // already decoded.
            byte[] blob = DeckBlobStore.Read(theDeckRoot, layerHash);
            if (blob == null)
            {
                Debug.LogWarning($"[MeshCache] Missing blob {DeckBlobStore.BytesToHex(layerHash)} — cache invalidated");
                return default(DeserializeResult);
            }

            data.Layers[l].MeshGroups = DeserializeLayerBlob(blob);
        }

        return new DeserializeResult { Data = data };
    }

    // ─── Per-layer blob codec (deck-global .tmcl) ──────────────────

    public static byte[] SerializeLayerBlob(CachedLayer theLayer)
    {
        using (MemoryStream stream = new MemoryStream())
        using (BinaryWriter w = new BinaryWriter(stream))
        {
            // Blob layout: ushort group count, then per group an eraser byte, uint vertex and
            // triangle counts, the x, y and z planes as floats, the r, g, b and a planes as bytes,
            // and the triangle indices as int deltas.
            w.Write((ushort)theLayer.MeshGroups.Length);

            foreach (CachedMeshGroup group in theLayer.MeshGroups)
            {
                w.Write(group.IsEraser ? (byte)1 : (byte)0);

                int theVertexCount = group.Vertices.Length;
                int theTriangleCount = group.Triangles.Length;

                w.Write((uint)theVertexCount);
                w.Write((uint)theTriangleCount);

                // One scratch float array and byte array are reused for all three coordinate
                // planes, each plane copied as raw memory with Buffer.BlockCopy.
                float[] theFloats = new float[theVertexCount];
                byte[] theFloatBytes = new byte[theVertexCount * 4];

                for (int i = 0; i < theVertexCount; i++) theFloats[i] = group.Vertices[i].x;
                Buffer.BlockCopy(theFloats, 0, theFloatBytes, 0, theFloatBytes.Length);
                stream.Write(theFloatBytes, 0, theFloatBytes.Length);

                for (int i = 0; i < theVertexCount; i++) theFloats[i] = group.Vertices[i].y;
                Buffer.BlockCopy(theFloats, 0, theFloatBytes, 0, theFloatBytes.Length);
                stream.Write(theFloatBytes, 0, theFloatBytes.Length);

                for (int i = 0; i < theVertexCount; i++) theFloats[i] = group.Vertices[i].z;
                Buffer.BlockCopy(theFloats, 0, theFloatBytes, 0, theFloatBytes.Length);
                stream.Write(theFloatBytes, 0, theFloatBytes.Length);

                // Colors are read once per vertex index, so Colors must hold at least as many
                // entries as Vertices.
                byte[] theChannel = new byte[theVertexCount];

                for (int i = 0; i < theVertexCount; i++) theChannel[i] = group.Colors[i].r;
                stream.Write(theChannel, 0, theVertexCount);

                for (int i = 0; i < theVertexCount; i++) theChannel[i] = group.Colors[i].g;
                stream.Write(theChannel, 0, theVertexCount);

                for (int i = 0; i < theVertexCount; i++) theChannel[i] = group.Colors[i].b;
                stream.Write(theChannel, 0, theVertexCount);

                for (int i = 0; i < theVertexCount; i++) theChannel[i] = group.Colors[i].a;
                stream.Write(theChannel, 0, theVertexCount);

                // Each index is stored as the difference from the previous one, starting from 0:
                // triangles 5, 6, 7, 6, 7, 8 become 5, 1, 1, -1, 1, 1.
                int[] theTriangleDeltas = new int[theTriangleCount];
                int thePreviousIndex = 0;

                for (int i = 0; i < theTriangleCount; i++)
                {
                    theTriangleDeltas[i] = group.Triangles[i] - thePreviousIndex;
                    thePreviousIndex = group.Triangles[i];
                }

                byte[] theTriangleBytes = new byte[theTriangleCount * 4];
                Buffer.BlockCopy(theTriangleDeltas, 0, theTriangleBytes, 0, theTriangleBytes.Length);
                stream.Write(theTriangleBytes, 0, theTriangleBytes.Length);
            }

            return stream.ToArray();
        }
    }

    public static CachedMeshGroup[] DeserializeLayerBlob(byte[] theBytes)
    {
        using (MemoryStream stream = new MemoryStream(theBytes))
        using (BinaryReader r = new BinaryReader(stream))
        {
            // The group count must match what SerializeLayerBlob wrote as a ushort; each group is
            // then decoded in place by ReadMeshGroup.
            ushort theGroupCount = r.ReadUInt16();
            CachedMeshGroup[] theGroups = new CachedMeshGroup[theGroupCount];

            for (int g = 0; g < theGroupCount; g++)
            {
                theGroups[g] = ReadMeshGroup(r);
            }

            return theGroups;
        }
    }

    /// <summary>
    /// Decodes one group in the blob layout from the reader's current position; used both for v4
    /// blobs and for groups stored inline in v3 files.
    /// </summary>
    private static CachedMeshGroup ReadMeshGroup(BinaryReader r)
    {
        CachedMeshGroup group = new CachedMeshGroup();
        group.IsEraser = r.ReadByte() == 1;

        uint vn = r.ReadUInt32();
        uint tn = r.ReadUInt32();

        // The cap keeps count * 4 inside int range for the byte buffers below: 536870911 * 4 =
        // 2147483644, while one more would exceed int.MaxValue.
        if (vn > 536870911 || tn > 536870911)
            throw new InvalidDataException($"Mesh group too large: vn={vn} tn={tn}");

        int theVertexCount = (int)vn;
        int theTriangleCount = (int)tn;

        Vector3[] theVertices = new Vector3[theVertexCount];
        float[] theFloats = new float[theVertexCount];
        byte[] theFloatBytes = new byte[theVertexCount * 4];

        // Plane bytes are pulled straight from BaseStream with ReadFully, so a truncated blob
        // throws EndOfStreamException instead of leaving zeros.
        ReadFully(r.BaseStream, theFloatBytes, theVertexCount * 4);
        Buffer.BlockCopy(theFloatBytes, 0, theFloats, 0, theVertexCount * 4);
        for (int i = 0; i < theVertexCount; i++) theVertices[i].x = theFloats[i];

        ReadFully(r.BaseStream, theFloatBytes, theVertexCount * 4);
        Buffer.BlockCopy(theFloatBytes, 0, theFloats, 0, theVertexCount * 4);
        for (int i = 0; i < theVertexCount; i++) theVertices[i].y = theFloats[i];

        ReadFully(r.BaseStream, theFloatBytes, theVertexCount * 4);
        Buffer.BlockCopy(theFloatBytes, 0, theFloats, 0, theVertexCount * 4);
        for (int i = 0; i < theVertexCount; i++) theVertices[i].z = theFloats[i];

        group.Vertices = theVertices;

        Color32[] theColors = new Color32[theVertexCount];
        byte[] theChannel = new byte[theVertexCount];

        ReadFully(r.BaseStream, theChannel, theVertexCount);
        for (int i = 0; i < theVertexCount; i++) theColors[i].r = theChannel[i];

        ReadFully(r.BaseStream, theChannel, theVertexCount);
        for (int i = 0; i < theVertexCount; i++) theColors[i].g = theChannel[i];

        ReadFully(r.BaseStream, theChannel, theVertexCount);
        for (int i = 0; i < theVertexCount; i++) theColors[i].b = theChannel[i];

        ReadFully(r.BaseStream, theChannel, theVertexCount);
        for (int i = 0; i < theVertexCount; i++) theColors[i].a = theChannel[i];

        group.Colors = theColors;

        byte[] theTriangleBytes = new byte[theTriangleCount * 4];
        ReadFully(r.BaseStream, theTriangleBytes, theTriangleCount * 4);

        int[] theDeltas = new int[theTriangleCount];
        Buffer.BlockCopy(theTriangleBytes, 0, theDeltas, 0, theTriangleCount * 4);

        int[] theTriangles = new int[theTriangleCount];
        int thePreviousIndex = 0;

        // A running sum undoes the delta encoding: deltas 5, 1, 1, -1, 1, 1 give back 5, 6, 7, 6,
        // 7, 8.
        for (int i = 0; i < theTriangleCount; i++)
        {
            thePreviousIndex += theDeltas[i];
            theTriangles[i] = thePreviousIndex;
        }

        group.Triangles = theTriangles;

        return group;
    }

    /// <summary>
    /// Reads a v3 body, writes its layers out as v4 blobs and builds a v4 sidecar, returning both
    /// the decoded data and the sidecar bytes.
    /// </summary>
    private static DeserializeResult MigrateV3ToV4(BinaryReader r, byte[] theExpectedHash, string theDeckRoot)
    {
        byte[] storedHash = r.ReadBytes(32);

        if (theExpectedHash != null && !BytesEqual(storedHash, theExpectedHash))
        {
            Debug.LogWarning("[MeshCache] Hash mismatch (v3) — cache invalidated");
            return default(DeserializeResult);
        }

        uint layerCount = r.ReadUInt32();
        MeshCacheData data = new MeshCacheData { Layers = new CachedLayer[layerCount] };
        byte[] guidBytes = new byte[16];

        for (int l = 0; l < layerCount; l++)
        {
            if (r.Read(guidBytes, 0, 16) != 16)
                throw new EndOfStreamException("Unexpected EOF reading layer GUID (v3)");

            data.Layers[l].OriginalLayerGuid = new Guid(guidBytes);
            data.Layers[l].TemplateIndex = r.ReadInt32();

            // In v3 each layer header is followed by a ushort group count and the groups
            // themselves, in the same per-group layout the v4 blobs use.
            ushort groupCount = r.ReadUInt16();
            data.Layers[l].MeshGroups = new CachedMeshGroup[groupCount];
            for (int m = 0; m < groupCount; m++)
            {
                data.Layers[l].MeshGroups[m] = ReadMeshGroup(r);
            }
        }

        // Write v4 blobs + refs sidecar so future opens skip the migration.
        byte[][] theHashes = new byte[data.Layers.Length][];
        // Same write, record and prune sequence as Serialize, so the deck folder ends up holding
        // exactly what the new sidecar references.
        System.Collections.Generic.HashSet<string> theReferenced = new System.Collections.Generic.HashSet<string>();
        for (int i = 0; i < data.Layers.Length; i++)
        {
            byte[] blob = SerializeLayerBlob(data.Layers[i]);
            theHashes[i] = DeckBlobStore.WriteAndRecord(theDeckRoot, blob, theReferenced);
        }
        DeckBlobStore.DeleteUnreferenced(theDeckRoot, theReferenced);
        // The stored v3 hash becomes the v4 staleness key, so the new sidecar matches the same
        // expected hash this file was checked against.
        byte[] sidecar = SerializeRefsSidecar(data, theHashes, storedHash);

        Debug.Log($"[MeshCache] Migrated v3 → v4 ({data.Layers.Length} layers) at {theDeckRoot}");
        // MigratedSidecarBytes is only set here; the v4 path leaves it null.
        return new DeserializeResult { Data = data, MigratedSidecarBytes = sidecar };
    }

    private static bool BytesEqual(byte[] a, byte[] b)
    {
        // A null on either side or a length difference counts as unequal, so a short stored hash
        // fails the check.
        if (a == null || b == null || a.Length != b.Length)
            return false;

        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
                return false;
        }

        return true;
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so the loop repeats until theCount bytes are
    /// in theBuffer; a zero read means the stream ended early.
    /// </summary>
    private static void ReadFully(Stream theStream, byte[] theBuffer, int theCount)
    {
        int offset = 0;

        while (offset < theCount)
        {
            int read = theStream.Read(theBuffer, offset, theCount - offset);

            if (read == 0)
                throw new EndOfStreamException($"[MeshCache] Unexpected EOF at offset {offset}/{theCount}");

            offset += read;
        }
    }

    // ─── Data types ─────────────────────────────────────────────────

    public class MeshCacheData
    {
        public CachedLayer[] Layers;
    }

    public struct CachedLayer
    {
        public Guid OriginalLayerGuid;
        public int TemplateIndex;
        public CachedMeshGroup[] MeshGroups;
        /// <summary>
        /// Not assigned or read anywhere in this class.
        /// </summary>
        public byte[] BlobHash;
    }

    public struct CachedMeshGroup
    {
        public bool IsEraser;
        /// <summary>
        /// Vertices, Colors and Triangles are written and read as parallel planes, with Colors
        /// indexed by vertex.
        /// </summary>
        public Vector3[] Vertices;
        public Color32[] Colors;
        public int[] Triangles;
    }
}
