using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// v3 content-hashed scene serializer.
/// Tree-shaped CBOR document where mesh/image/gl-line data lives in a sibling
/// content-hashed blob store (DeckBlobStore v5).
///
/// File layout:
///   &lt;deck&gt;/scene.data       — v3 CBOR document, header byte = (5 &lt;&lt; 5)
///   &lt;deck&gt;/blobs/v5/&lt;sharded-hex&gt;.blob   — referenced blobs
///
/// Document schema (canonical CBOR map, integer keys):
///   {1: version=1, 2: roots=[&lt;node&gt;...]}
///   node = {1: nodeType, 2: nodeID, 3: recordingNodeID, 4: animationsNodeID,
///           5: position[3], 6: rotation[4], 7: scale, 8: depth, 9: alpha,
///           10: animationSpeed, 11: isBaked, 12: isFavourite,
///           13: children=[&lt;node&gt;...], 14: meshBlobHash, 15: lineCmdBytes=[&lt;bytes&gt;...],
///           16: animCmdBytes=[&lt;bytes&gt;...], 17: imageBlobHash}
/// Viewport-specific extras:   21: canvasWidth, 22: canvasAspect, 23: displayWidth,
///                             24: displayHeight, 25: displayID
/// Image-specific extras:      26: imageImageID (16 byte Guid),
///                             28: imageFileKey (text, only when 17 absent — backward compat)
/// Line content:               27: lineBlobHash
///
/// animCmdBytes uses opaque byte-strings to dodge CBOR streamability issues.
/// </summary>
public static class SceneDocSerializer
{
    public const int VERSION = 1;

    private const int NT_LAYER = 0;
    private const int NT_GROUP = 1;
    private const int NT_VIEWPORT = 2;
    private const int NT_IMAGE = 3;

    private static class K
    {
        public const ulong VERSION = 1;
        public const ulong ROOTS = 2;

        public const ulong TYPE = 1;
        public const ulong NODE_ID = 2;
        public const ulong REC_ID = 3;
        public const ulong ANIM_ID = 4;
        public const ulong POSITION = 5;
        public const ulong ROTATION = 6;
        public const ulong SCALE = 7;
        public const ulong DEPTH = 8;
        public const ulong ALPHA = 9;
        public const ulong ANIM_SPEED = 10;
        public const ulong IS_BAKED = 11;
        public const ulong IS_FAVOURITE = 12;
        public const ulong CHILDREN = 13;
        public const ulong MESH_BLOB_HASH = 14;
        public const ulong LINE_CMD_BYTES = 15;
        public const ulong ANIM_CMD_BYTES = 16;
        public const ulong IMAGE_BLOB_HASH = 17;
        public const ulong VP_CANVAS_WIDTH = 21;
        public const ulong VP_CANVAS_ASPECT = 22;
        public const ulong VP_DISPLAY_WIDTH = 23;
        public const ulong VP_DISPLAY_HEIGHT = 24;
        public const ulong VP_DISPLAY_ID = 25;
        public const ulong IMAGE_IMAGE_ID = 26;
        public const ulong LINE_BLOB_HASH = 27;
        public const ulong IMAGE_FILE_KEY = 28;
    }

    /// <summary>
    /// After Deserialize, every dictionary is non-null, even on failure, and RootGuid is Guid.Empty
    /// when nothing loaded.
    /// </summary>
    public struct DeserializeResult
    {
        public List<TTDrawCommandBase> Commands;
        public Guid RootGuid;
        public MeshCacheSerializer.MeshCacheData MeshCache;
        public Dictionary<Guid, byte[][]> StoredLineCmdBytes;
        /// <summary>v3 line blobs, one entry per layer. Deduped by blob hash at
        /// read time: layers sharing a blob share the cached entry.</summary>
        public Dictionary<Guid, TTDataStore.LineBlobCacheEntry> StoredLineBlobs;
        /// <summary>Memo of every line blob loaded, keyed by hash-hex:
        /// null entry = known-missing/unusable. Not part of the public result.</summary>
        internal Dictionary<string, TTDataStore.LineBlobCacheEntry> LineBlobEntriesByHex;
        public int FormatVersion;
        /// <summary>All root GUIDs for multi-root documents. Null or length-1 for single-root docs.</summary>
        public Guid[] RootGuids;
    }

    public struct SerializeResult
    {
        public byte[] Data;
        public Guid RootGuid;
        /// <summary>All v5 blob hex keys referenced by the document (for save GC).</summary>
        public HashSet<string> ReferencedBlobHex;
    }

    public static bool IsV3Format(byte[] theData)
    {
        if (theData == null || theData.Length < 1) return false;
        // The top three bits of a CBOR initial byte are the major type, and 5 is a map. This
        // checks only that the data starts with a map, not the version inside it.
        return (theData[0] >> 5) == 5;
    }

    public static SerializeResult Serialize(Guid theRootNodeID, TTDataStore theDataStore, string theDeckRoot)
    {
        return Serialize(theRootNodeID, theDataStore, new DiskBlobStore(theDeckRoot));
    }

    public static SerializeResult Serialize(Guid theRootNodeID, TTDataStore theDataStore, IBlobStore theBlobStore)
    {
        var result = Serialize(new[] { theRootNodeID }, theDataStore, theBlobStore);
        result.RootGuid = theRootNodeID;
        return result;
    }

    public static SerializeResult Serialize(IReadOnlyList<Guid> theRootNodeIDs, TTDataStore theDataStore, string theDeckRoot)
    {
        return Serialize(theRootNodeIDs, theDataStore, new DiskBlobStore(theDeckRoot), false);
    }

    public static SerializeResult Serialize(IReadOnlyList<Guid> theRootNodeIDs, TTDataStore theDataStore, IBlobStore theBlobStore,
                                            bool thePreserveInProgressLineGuids = false, bool theEmbedImageBlobs = true)
    {
        if (theRootNodeIDs == null) throw new ArgumentNullException(nameof(theRootNodeIDs));
        // An empty list is rejected because RootGuid is taken from the first entry.
        if (theRootNodeIDs.Count == 0) throw new ArgumentException("At least one root ID required", nameof(theRootNodeIDs));
        if (theBlobStore == null) throw new ArgumentNullException(nameof(theBlobStore));

        var w = new CborCodec.CborWriter();
        var referenced = new HashSet<string>();

        // Two entries give a first byte of 0xA2 (162), and 162 >> 5 = 5, the CBOR map major type
        // that IsV3Format tests for.
        w.WriteMapHeader(2);
        w.WriteUInt(K.VERSION); w.WriteUInt(VERSION);
        w.WriteUInt(K.ROOTS);
        w.WriteArrayHeader(theRootNodeIDs.Count);
        for (int i = 0; i < theRootNodeIDs.Count; i++)
            WriteNode(w, theRootNodeIDs[i], theDataStore, theBlobStore, referenced, thePreserveInProgressLineGuids, theEmbedImageBlobs);

        byte[] r = w.Finish();
        int referencedCount = referenced.Count;
        Debug.Log($"[SceneDoc] Serialized v3: {theRootNodeIDs.Count} root(s), {referencedCount} referenced blob(s), {r.Length} bytes");
        return new SerializeResult { Data = r, RootGuid = theRootNodeIDs[0], ReferencedBlobHex = referenced };
    }

    /// <summary>
    /// Every hash written into the document must also be added to theReferenced, because
    /// ReferencedBlobHex is meant to list every blob the document uses. Each helper below adds the
    /// hash at every point where it returns one.
    /// </summary>
    private static byte[] WriteAndRecord(IBlobStore theBlobStore, byte[] content, HashSet<string> theReferenced)
    {
        byte[] hash = theBlobStore.Write(content);
        theReferenced.Add(DeckBlobStore.BytesToHex(hash));
        return hash;
    }

    private static void WriteNode(CborCodec.CborWriter theWriter, Guid theNodeID,
                                  TTDataStore theDataStore, IBlobStore theBlobStore,
                                  HashSet<string> theReferenced,
                                  bool thePreserveInProgressLineGuids,
                                  bool theEmbedImageBlobs)
    {
        var cmds = theDataStore.GetNodeOwnDrawCommands(theNodeID);
        var childIDs = theDataStore.GetChildren(theNodeID);

        TTDrawCommandNodeCreate create = FindCreate(cmds);
        if (create == null)
        {
            // Defensive — orphan with no Create command (e.g. stale children entry).
            // Write a minimal placeholder node so the parent still saves.
            theWriter.WriteMapHeader(2);
            // On load, this becomes a group with no children, scale 1, identity rotation, and
            // every other field at its default.
            theWriter.WriteUInt(K.TYPE); theWriter.WriteUInt(NT_GROUP);
            theWriter.WriteUInt(K.NODE_ID); theWriter.WriteBytes(theNodeID.ToByteArray());
            Debug.LogError($"[SceneDoc] Node {theNodeID} has no CreateXxx command — wrote placeholder");
            return;
        }

        int type;
        if (create is TTDrawCommandNodeCreateLayer) type = NT_LAYER;
        else if (create is TTDrawCommandNodeCreateGroup) type = NT_GROUP;
        else if (create is TTDrawCommandNodeCreateViewport) type = NT_VIEWPORT;
        else if (create is TTDrawCommandNodeCreateImage) type = NT_IMAGE;
        else
        {
            Debug.LogError($"[SceneDoc] Unknown CreateXxx type {create.GetType().Name}");
            type = NT_GROUP;
        }

        // Categorize per-node commands by their command type.
        List<TTDrawCommandAnimationAdd> animAdds = null;
        List<TTDrawCommandBase> ownLineCmds = null;
        bool hasInit = false;

        for (int i = 0; i < cmds.Count; i++)
        {
            var c = cmds[i];
            switch (c.itsType)
            {
                case eDrawCommandType.eTTDrawCommandAnimationAdd:
                    (animAdds ?? (animAdds = new List<TTDrawCommandAnimationAdd>())).Add((TTDrawCommandAnimationAdd)c);
                    break;
                case eDrawCommandType.eTTDrawCommandLineInit:
                case eDrawCommandType.eTTDrawCommandLineFinish:
                case eDrawCommandType.eTTDrawCommandLineAddPoint:
                    if (ownLineCmds == null) ownLineCmds = new List<TTDrawCommandBase>();
                    ownLineCmds.Add(c);
                    if (c.itsType == eDrawCommandType.eTTDrawCommandLineInit) hasInit = true;
                    break;
            }
        }

        // Only layers and images get mesh and line content. Line commands found on a group or
        // viewport are never written.
        bool canHaveMeshCache = (type == NT_LAYER || type == NT_IMAGE);
        // A layer without own line commands writes its stored line payload instead.
        bool nodeHasInProgressLine = canHaveMeshCache && !hasInit
                                     && (ownLineCmds == null || ownLineCmds.Count == 0);
        byte[] meshHash = null;
        byte[] lineHash = null;
        byte[] imageHash = null;

        byte[][] ownLineInlineBytes = null;
        if (canHaveMeshCache)
        {
            meshHash = TryWriteMeshBlobForLayer(theNodeID, theDataStore, theBlobStore, theReferenced);
            if (nodeHasInProgressLine)
            {
                lineHash = WriteStoredLineContent(theNodeID, theDataStore, theBlobStore,
                                                  theReferenced, thePreserveInProgressLineGuids,
                                                  out ownLineInlineBytes);
            }
            else
                lineHash = WriteOwnLineContent(theNodeID, ownLineCmds, theDataStore, theBlobStore,
                                               theReferenced, thePreserveInProgressLineGuids,
                                               out ownLineInlineBytes);
        }

        // Image sibling blob (only meaningful for NT_IMAGE)
        string imageFileKey = null;
        if (type == NT_IMAGE)
        {
            if (create is TTDrawCommandNodeCreateImage imageCmd)
            {
                // With embedding on, a missing or empty image file leaves out both key 17 and key
                // 28, and the loaded image gets an empty file key.
                if (theEmbedImageBlobs)
                {
                    imageHash = TryWriteImageBlob(imageCmd, theDataStore, theBlobStore, theReferenced);
                }
                else if (!string.IsNullOrEmpty(imageCmd.itsImage))
                {
                    // Without embedded blobs the image is referenced by its file key.
                    imageFileKey = imageCmd.itsImage;
                }
            }
        }

        byte[] imageImageIDBytes = null;
        if (type == NT_IMAGE)
        {
            imageImageIDBytes = ParseGuidBytes(((TTDrawCommandNodeCreateImage)create).itsImageID);
        }

        // Compute key count: 10 fixed keys (type..animSpeed) + isBaked (layer only) +
        // isFavourite (not viewport) + children (group/viewport) + optional blob keys.
        int keyCount = 1; // 1: type
        keyCount++;       // K.NODE_ID
        keyCount += 2;    // K.REC_ID, K.ANIM_ID
        keyCount += 6;    // K.POSITION, K.ROTATION, K.SCALE, K.DEPTH, K.ALPHA, K.ANIM_SPEED
        bool writeBaked = (type == NT_LAYER);
        bool writeIsFavourite = (type != NT_VIEWPORT);
        if (writeBaked) keyCount++;
        if (writeIsFavourite) keyCount++;
        if (type == NT_GROUP || type == NT_VIEWPORT) keyCount++;
        if (meshHash != null) keyCount++;
        if (lineHash != null) keyCount++;       // K.LINE_BLOB_HASH
        if (ownLineInlineBytes != null) keyCount++; // K.LINE_CMD_BYTES
        bool hasAnims = animAdds != null && animAdds.Count > 0;
        if (hasAnims) keyCount++;
        if (imageHash != null) keyCount++;
        if (imageFileKey != null) keyCount++;
        // ParseGuidBytes never returns null, so every image node writes key 26. An empty or
        // unparseable image ID is written as Guid.Empty, which the reader replaces with the node
        // ID.
        bool writeImageID = (type == NT_IMAGE && imageImageIDBytes != null);
        if (writeImageID) keyCount++;

        // Viewport-specific extra keys
        int vpExtraCount = 0;
        var vp = create as TTDrawCommandNodeCreateViewport;
        if (type == NT_VIEWPORT && vp != null) { vpExtraCount = 5; keyCount += vpExtraCount; }

        // The map header has a fixed length, so keyCount must equal the number of key/value pairs
        // written below. Adding a key, or making one conditional, means changing both the count
        // above and the writes here. A wrong count puts the reader out of step for every later
        // node.
        theWriter.WriteMapHeader(keyCount);
        theWriter.WriteUInt(K.TYPE);            theWriter.WriteUInt((ulong)type);
        theWriter.WriteUInt(K.NODE_ID);         theWriter.WriteBytes(theNodeID.ToByteArray());
        theWriter.WriteUInt(K.REC_ID);          theWriter.WriteBytes(ParseGuidBytes(create.itsRecordingNodeID));
        theWriter.WriteUInt(K.ANIM_ID);         theWriter.WriteBytes(ParseGuidBytes(create.itsAnimationsNodeID));
        theWriter.WriteUInt(K.POSITION);        theWriter.WriteArrayHeader(3); theWriter.WriteFloat(create.itsPosition.x); theWriter.WriteFloat(create.itsPosition.y); theWriter.WriteFloat(create.itsPosition.z);
        theWriter.WriteUInt(K.ROTATION);        theWriter.WriteArrayHeader(4); theWriter.WriteFloat(create.itsRotation.x); theWriter.WriteFloat(create.itsRotation.y); theWriter.WriteFloat(create.itsRotation.z); theWriter.WriteFloat(create.itsRotation.w);
        theWriter.WriteUInt(K.SCALE);           theWriter.WriteFloat(create.itsScale);
        theWriter.WriteUInt(K.DEPTH);           theWriter.WriteFloat(create.itsDepth);
        theWriter.WriteUInt(K.ALPHA);           theWriter.WriteFloat(create.itsAlpha);
        theWriter.WriteUInt(K.ANIM_SPEED);      theWriter.WriteFloat(create.itsAnimationSpeed);

        if (writeBaked)
        {
            var layerCreate = (TTDrawCommandNodeCreateLayer)create;
            theWriter.WriteUInt(K.IS_BAKED);    theWriter.WriteBool(layerCreate.itsIsBaked);
        }
        if (writeIsFavourite)
        {
            bool favourited = false;
            if (create is TTDrawCommandNodeCreateLayer layerCreate2)   favourited = layerCreate2.itsIsFavourite;
            else if (create is TTDrawCommandNodeCreateGroup groupCreate) favourited = groupCreate.itsIsFavourite;
            else if (create is TTDrawCommandNodeCreateImage imageCreate) favourited = imageCreate.itsIsFavourite;
            theWriter.WriteUInt(K.IS_FAVOURITE); theWriter.WriteBool(favourited);
        }
        // Only groups and viewports carry key 13, so children returned for a layer or image are
        // never saved.
        if (type == NT_GROUP || type == NT_VIEWPORT)
        {
            theWriter.WriteUInt(K.CHILDREN);
            theWriter.WriteArrayHeader(childIDs.Length);
            for (int i = 0; i < childIDs.Length; i++)
                WriteNode(theWriter, childIDs[i], theDataStore, theBlobStore, theReferenced, thePreserveInProgressLineGuids, theEmbedImageBlobs);
        }
        if (meshHash != null)  { theWriter.WriteUInt(K.MESH_BLOB_HASH);    theWriter.WriteBytes(meshHash); }
        if (lineHash != null)  { theWriter.WriteUInt(K.LINE_BLOB_HASH);    theWriter.WriteBytes(lineHash); }
        if (ownLineInlineBytes != null)
        {
            theWriter.WriteUInt(K.LINE_CMD_BYTES);
            theWriter.WriteArrayHeader(ownLineInlineBytes.Length);
            for (int i = 0; i < ownLineInlineBytes.Length; i++) theWriter.WriteBytes(ownLineInlineBytes[i]);
        }
        if (hasAnims)
        {
            theWriter.WriteUInt(K.ANIM_CMD_BYTES);
            theWriter.WriteArrayHeader(animAdds.Count);
            // The converter is reset after each command, so the next encoding starts from its
            // beginning.
            var conv = new FileDataConverter();
            for (int i = 0; i < animAdds.Count; i++)
            {
                byte[] bytes = animAdds[i].GetBytes(conv, false);
                theWriter.WriteBytes(bytes);
                conv.ResetToStart();
            }
        }
        if (imageHash != null) { theWriter.WriteUInt(K.IMAGE_BLOB_HASH);   theWriter.WriteBytes(imageHash); }
        if (imageFileKey != null)
        { theWriter.WriteUInt(K.IMAGE_FILE_KEY); theWriter.WriteText(imageFileKey); }

        if (type == NT_IMAGE && imageImageIDBytes != null)
        {
            theWriter.WriteUInt(K.IMAGE_IMAGE_ID); theWriter.WriteBytes(imageImageIDBytes);
        }

        // Viewport-specific extra keys
        if (type == NT_VIEWPORT && vp != null)
        {
            theWriter.WriteUInt(K.VP_CANVAS_WIDTH);   theWriter.WriteUInt((ulong)vp.itsCanvasWidth);
            theWriter.WriteUInt(K.VP_CANVAS_ASPECT);  theWriter.WriteFloat(vp.itsCanvasAspect);
            theWriter.WriteUInt(K.VP_DISPLAY_WIDTH);  theWriter.WriteUInt((ulong)vp.itsDisplayWidth);
            theWriter.WriteUInt(K.VP_DISPLAY_HEIGHT); theWriter.WriteUInt((ulong)vp.itsDisplayHeight);
            theWriter.WriteUInt(K.VP_DISPLAY_ID);     theWriter.WriteText(vp.itsDisplayID ?? string.Empty);
        }
    }

    private static TTDrawCommandNodeCreate FindCreate(List<TTDrawCommandBase> theCommands)
    {
        for (int i = 0; i < theCommands.Count; i++)
        {
            if (theCommands[i] is TTDrawCommandNodeCreate c) return c;
        }
        return null;
    }

    /// <summary>
    /// Returns Guid.Empty bytes, rather than throwing, for null, empty or unparseable input, so one
    /// bad ID string never aborts a save.
    /// </summary>
    private static byte[] ParseGuidBytes(string theGuidString)
    {
        if (string.IsNullOrEmpty(theGuidString)) return new byte[16];
        try
        {
            Guid guid = new Guid(theGuidString);
            return guid.ToByteArray();
        }
        catch { return new byte[16]; }
    }

    /// <summary>True iff theLineCommands contains a LineInit whose LineID was
    /// not subsequently finished by a LineFinish.</summary>
    private static bool HasInProgressLine(List<TTDrawCommandBase> theLineCommands)
    {
        // Line IDs are each command's node ID, and a Finish with no earlier Init is ignored.
        // Example: Init A, Init B, Finish A returns true, because B is still open.
        if (theLineCommands == null || theLineCommands.Count == 0) return false;
        HashSet<Guid> inProgress = null;
        for (int i = 0; i < theLineCommands.Count; i++)
        {
            var cmd = theLineCommands[i];
            if (cmd.itsType == eDrawCommandType.eTTDrawCommandLineInit)
            {
                if (inProgress == null) inProgress = new HashSet<Guid>();
                inProgress.Add(cmd.GetNodeID());
            }
            else if (cmd.itsType == eDrawCommandType.eTTDrawCommandLineFinish)
            {
                inProgress?.Remove(cmd.GetNodeID());
            }
        }
        return inProgress != null && inProgress.Count > 0;
    }

    // ═══════════════════════════════════════════════════════════════════
    //  Blob-producing helpers
    // ═══════════════════════════════════════════════════════════════════

    private static byte[] TryWriteImageBlob(TTDrawCommandNodeCreateImage theCmd,
                                            TTDataStore theDataStore,
                                            IBlobStore theBlobStore,
                                            HashSet<string> theReferenced)
    {
        string fileKey = theCmd.itsImage;
        if (string.IsNullOrEmpty(fileKey)) return null;
        byte[] bytes = theDataStore.GetFile(fileKey);
        if (bytes == null || bytes.Length == 0)
        {
            Debug.LogWarning($"[SceneDoc] Image {theCmd.GetNodeID()} has no file bytes for key {fileKey}");
            return null;
        }
        return WriteAndRecord(theBlobStore, bytes, theReferenced);
    }

    private static byte[] TryWriteMeshBlobForLayer(Guid theLayerID, TTDataStore theDataStore,
                                                   IBlobStore theBlobStore,
                                                   HashSet<string> theReferenced)
    {
        // A still-valid cached hash skips the per-save bake.
        if (theDataStore.TryGetCachedMeshBlobHash(theLayerID, out byte[] cachedHash)
            && (theReferenced.Contains(DeckBlobStore.BytesToHex(cachedHash))
                || theBlobStore.Contains(cachedHash)))
        {
            theReferenced.Add(DeckBlobStore.BytesToHex(cachedHash));
            return cachedHash;
        }
        var meshCacheData = theDataStore.BuildMeshCacheDataForLayer(theLayerID);
        // Empty or missing mesh data returns null, so the node gets no key 14. On load, its line
        // content is then expanded into commands instead of being kept stored.
        if (meshCacheData == null || meshCacheData.Layers == null || meshCacheData.Layers.Length == 0) return null;

        // Only the first cached layer is serialized; each mesh blob holds one layer.
        var layer = meshCacheData.Layers[0];
        byte[] blob = MeshCacheSerializer.SerializeLayerBlob(layer);
        // The cached hash exists but this store lacks its blob. The freshly baked blob is written
        // under the cached key rather than under its own hash, so the hash recorded for the layer
        // does not change.
        if (cachedHash != null)
        {
            // Cached but purged from this store — rewrite under the cached key.
            theBlobStore.WriteBytes(cachedHash, blob);
            theReferenced.Add(DeckBlobStore.BytesToHex(cachedHash));
            return cachedHash;
        }
        byte[] hash = WriteAndRecord(theBlobStore, blob, theReferenced);
        theDataStore.StoreCachedMeshBlobHash(theLayerID, hash);
        return hash;
    }

    private static byte[] TryWriteLineBlobForLayer(List<TTDrawCommandBase> theLineCommands,
                                                   IBlobStore theBlobStore,
                                                   HashSet<string> theReferenced,
                                                   out byte[] theBlob)
    {
        theBlob = null;
        if (theLineCommands == null || theLineCommands.Count == 0) return null;

        // Normalize the line commands before encoding them into the blob.
        var nr = CommandNormalizer.NormalizeCommands(theLineCommands);
        var canonical = nr.NormalizedCommands;

        var enc = new CborCodec.CborWriter();
        enc.WriteArrayHeader(canonical.Count);
        var conv = new FileDataConverter();
        for (int i = 0; i < canonical.Count; i++)
        {
            byte[] bytes = canonical[i].GetBytes(conv, false);
            enc.WriteBytes(bytes);
            conv.ResetToStart();
        }
        byte[] blob = enc.Finish();
        theBlob = blob;
        return WriteAndRecord(theBlobStore, blob, theReferenced);
    }

    /// <summary>Encode commands as opaque inline byte strings (no dedup) —
    /// the preservation fallback for an in-progress gl-line whose author
    /// GUIDs must be kept. Full commands, so lossless.</summary>
    private static byte[][] EncodeInlineLineCmdBytes(List<TTDrawCommandBase> theLineCommands)
    {
        var conv = new FileDataConverter();
        var result = new byte[theLineCommands.Count][];
        for (int i = 0; i < theLineCommands.Count; i++)
        {
            result[i] = theLineCommands[i].GetBytes(conv, false);
            conv.ResetToStart();
        }
        return result;
    }

    /// <summary>Write a layer's own gl-line content as a hash-identified blob,
    /// reusing the per-node blob memo when its stamp still matches. A memoized
    /// blob containing an in-progress line is only reusable when the caller
    /// isn't preserving in-progress line GUIDs; callers that keep them get the
    /// commands back as inline bytes instead.</summary>
    public static byte[] WriteOwnLineContent(Guid theNodeID, List<TTDrawCommandBase> theLineCommands,
                                             TTDataStore theDataStore, IBlobStore theBlobStore,
                                             HashSet<string> theReferenced,
                                             bool thePreserveInProgressLineGuids,
                                             out byte[][] theInlineBytes)
    {
        theInlineBytes = null;
        if (theLineCommands == null || theLineCommands.Count == 0) return null;

        TTDataStore.OwnLineContentStamp stamp;
        // The stamp counts as current only when its command count matches the present list. A
        // stale stamp bypasses the memo and also stops a new memo being stored below.
        bool haveStamp = theDataStore.TryGetOwnLineContentStamp(theNodeID, out stamp)
                         && stamp.Commands == theLineCommands.Count;
        bool nodeHasInProgressLine;
        if (haveStamp && theDataStore.TryGetCachedOwnLineBlob(theNodeID, stamp, out var entry))
        {
            // The memoized blob is written to the store again on every save, so a store that never
            // held it, or has lost it, gets the bytes under the memoized hash.
            if (!thePreserveInProgressLineGuids || !entry.HasInProgressLine)
            {
                theBlobStore.WriteBytes(entry.Hash, entry.Blob);
                theReferenced.Add(DeckBlobStore.BytesToHex(entry.Hash));
                return entry.Hash;
            }
            nodeHasInProgressLine = true; // memoized blob has the line; this caller keeps it inline
        }
        else
            nodeHasInProgressLine = HasInProgressLine(theLineCommands);

        // A caller that preserves author GUIDs must not receive a normalized
        // blob for a layer whose line is still in progress.
        if (thePreserveInProgressLineGuids && nodeHasInProgressLine)
        {
            theInlineBytes = EncodeInlineLineCmdBytes(theLineCommands);
            return null;
        }

        var hash = TryWriteLineBlobForLayer(theLineCommands, theBlobStore, theReferenced, out var blob);
        // A memo is stored only when a current stamp exists. It records whether the blob holds an
        // in-progress line, so a later caller that preserves GUIDs knows it must inline.
        if (hash != null && haveStamp)
            theDataStore.StoreCachedOwnLineBlob(theNodeID, stamp, hash, blob, nodeHasInProgressLine);
        return hash;
    }

    /// <summary>Write the layer's stored line-command payload as a
    /// hash-identified blob (reused from the stored line blob when available),
    /// or null when the layer has no usable payload. When the caller preserves
    /// author GUIDs, an in-progress line is handed back as inline bytes
    /// instead of a blob.</summary>
    public static byte[] WriteStoredLineContent(Guid theNodeID, TTDataStore theDataStore, IBlobStore theBlobStore,
                                                HashSet<string> theReferenced,
                                                bool thePreserveInProgressLineGuids,
                                                out byte[][] theInlineBytes)
    {
        // A stored line blob kept from load is reused directly, and its bytes are written again so
        // this store holds them.
        if (theDataStore.TryGetStoredLineBlob(theNodeID, out var stored))
        {
            if (!thePreserveInProgressLineGuids || !stored.HasInProgressLine)
            {
                theInlineBytes = null;
                theBlobStore.WriteBytes(stored.Hash, stored.Blob);
                theReferenced.Add(DeckBlobStore.BytesToHex(stored.Hash));
                return stored.Hash;
            }
        }

        // Falls back to the stored per-command bytes when no stored blob exists, or when the
        // stored blob holds an in-progress line that this caller must keep inline.
        return WriteStoredLineContent(theNodeID, theDataStore.GetStoredLineCmdBytes(theNodeID),
                                      theDataStore, theBlobStore, theReferenced,
                                      thePreserveInProgressLineGuids, out theInlineBytes);
    }

    public static byte[] WriteStoredLineContent(Guid theNodeID, byte[][] theStored, TTDataStore theDataStore,
                                                IBlobStore theBlobStore,
                                                HashSet<string> theReferenced,
                                                bool thePreserveInProgressLineGuids,
                                                out byte[][] theInlineBytes)
    {
        theInlineBytes = null;
        if (theStored == null || theStored.Length == 0) return null;

        // This cache is keyed by the stored byte arrays themselves. A hit skips expansion and
        // normalization, and its blob is written again so this store holds it.
        if (theDataStore.TryGetCachedLineBlob(theStored, out var c))
        {
            // If the caller preserves author GUIDs, an in-progress blob is not
            // usable — fall through and inline instead.
            if (!thePreserveInProgressLineGuids || !c.HasInProgressLine)
            {
                theBlobStore.WriteBytes(c.Hash, c.Blob);
                theReferenced.Add(DeckBlobStore.BytesToHex(c.Hash));
                return c.Hash;
            }
        }
        var decoded = theDataStore.ExpandStoredLineBytesForLayer(theNodeID);
        if (decoded == null || decoded.Count == 0) return null;

        bool hasInProgress = HasInProgressLine(decoded);

        // If author GUIDs must stay attributable, preserve the materialized
        // commands inline rather than as a normalized blob.
        if (thePreserveInProgressLineGuids && hasInProgress)
        {
            theInlineBytes = EncodeInlineLineCmdBytes(decoded);
            return null;
        }

        var hash = TryWriteLineBlobForLayer(decoded, theBlobStore, theReferenced, out var blob);
        if (hash != null)
            theDataStore.StoreCachedLineBlob(theStored, hash, blob, hasInProgress);
        return hash;
    }

    /// <summary>Deserialize from a v3 document, reading blobs from a v5 deck store.</summary>
    public static DeserializeResult Deserialize(byte[] theCborBytes, string theDeckRoot)
    {
        return Deserialize(theCborBytes, new DiskBlobStore(theDeckRoot));
    }

    public static DeserializeResult Deserialize(byte[] theCborBytes, IBlobStore theBlobStore)
    {
        var result = new DeserializeResult();
        result.Commands = new List<TTDrawCommandBase>();
        result.RootGuid = Guid.Empty;
        result.MeshCache = null;
        result.StoredLineCmdBytes = new Dictionary<Guid, byte[][]>();
        result.StoredLineBlobs = new Dictionary<Guid, TTDataStore.LineBlobCacheEntry>();
        result.LineBlobEntriesByHex = new Dictionary<string, TTDataStore.LineBlobCacheEntry>();

        try
        {
            var r = new CborCodec.CborReader(theCborBytes);
            int rootN = r.ReadMapHeader();
            int version = 0;
            List<ParsedNode> roots = null;
            for (int i = 0; i < rootN; i++)
            {
                // Keys may arrive in any order, and unknown keys are skipped. Key numbers are per
                // map level, so 1 means version here but node type inside a node.
                ulong k = r.ReadUInt();
                switch (k)
                {
                    case K.VERSION: version = (int)r.ReadUInt(); break;
                    case K.ROOTS:
                    {
                        int rn = r.ReadArrayHeader();
                        roots = new List<ParsedNode>(rn);
                        for (int j = 0; j < rn; j++) roots.Add(ParseNode(r));
                        break;
                    }
                    default: r.Skip(); break;
                }
            }
            // FormatVersion is set before the version check. An unsupported version therefore
            // comes back as nonzero, while a missing version or a parse failure leaves 0.
            result.FormatVersion = version;

            if (version != VERSION)
            {
                Debug.LogError($"[SceneDoc] Unsupported version {version} (expected {VERSION})");
                return result;
            }
            if (roots == null || roots.Count == 0)
            {
                Debug.LogError("[SceneDoc] Document has no roots");
                return result;
            }

            // Build the mesh cache first, then flatten commands.
            var meshLayers = new List<MeshCacheSerializer.CachedLayer>();
            // Shared across all roots, so a mesh blob referenced from several roots is read and
            // decoded only once.
            var decodedMeshBlobs = new Dictionary<string, DecodedMeshBlob>();
            for (int rootIdx = 0; rootIdx < roots.Count; rootIdx++)
            {
                BuildMeshCacheFromTree(roots[rootIdx], theBlobStore, meshLayers, decodedMeshBlobs);
            }

            if (meshLayers.Count > 0)
            {
                result.MeshCache = new MeshCacheSerializer.MeshCacheData { Layers = meshLayers.ToArray() };
            }

            var rootGuids = new Guid[roots.Count];
            for (int rootIdx = 0; rootIdx < roots.Count; rootIdx++)
            {
                FlattenNode(roots[rootIdx], theBlobStore, result);
                rootGuids[rootIdx] = roots[rootIdx].Id;
            }
            result.RootGuid = roots[0].Id;
            result.RootGuids = rootGuids;

            Debug.Log($"[SceneDoc] Deserialized v3: {roots.Count} root(s), {result.Commands.Count} commands, mesh cache={(result.MeshCache != null ? result.MeshCache.Layers.Length : 0)} layers");
        }
        catch (Exception e)
        {
            Debug.LogError($"[SceneDoc] Deserialize failed: {e.Message}");
            // Any exception discards the commands already flattened. The result is then empty,
            // with FormatVersion 0 and RootGuids null, never a partial scene.
            result = new DeserializeResult
            {
                Commands = new List<TTDrawCommandBase>(),
                RootGuid = Guid.Empty,
                MeshCache = null,
                StoredLineCmdBytes = new Dictionary<Guid, byte[][]>(),
                StoredLineBlobs = new Dictionary<Guid, TTDataStore.LineBlobCacheEntry>(),
                LineBlobEntriesByHex = new Dictionary<string, TTDataStore.LineBlobCacheEntry>()
            };
        }

        return result;
    }

    // ═══════════════════════════════════════════════════════════════════
    //  Parsed-tree representation
    // ═══════════════════════════════════════════════════════════════════

    private struct DecodedMeshBlob
    {
        public MeshCacheSerializer.CachedMeshGroup[] Groups;
        /// <summary>False when the blob's bytes don't match its filename hash:
        /// do not stamp it onto the loaded layer as its content-hash.</summary>
        public bool HashMatches;
    }

    /// <summary>
    /// An intermediate tree, so that the mesh-cache pass and the flatten pass can each walk all
    /// nodes. Keys absent from a node leave its fields at their defaults.
    /// </summary>
    private sealed class ParsedNode
    {
        public int        Type;
        public Guid       Id;
        public Guid       RecordingId;
        public Guid       AnimationsId;
        public Vector3    Pos;
        public Quaternion Rot;
        public float      Scale;
        public float      Depth;
        public float      Alpha;
        public float      AnimSpeed;
        public bool       IsBaked;
        public bool       IsFavourite;
        public byte[]     MeshBlobHash;        // null if absent
        public byte[]     ImageBlobHash;       // null if absent
        public string     ImageFileKey;        // null if absent (pre-blob-store docs)
        public Guid       ImageImageID;        // Guid.Empty if absent
        public byte[]     LineBlobHash;        // null if absent
        public byte[][]   LineCmdBytes;        // null if absent
        public byte[][]   AnimCmdBytes;        // null if absent
        public List<ParsedNode> Children;      // null if absent
        public int        VpCanvasWidth;
        public float      VpCanvasAspect;
        public int        VpDisplayWidth;
        public int        VpDisplayHeight;
        public string     VpDisplayID;
    }

    private static ParsedNode ParseNode(CborCodec.CborReader r)
    {
        // Defaults for keys a node omits: scale 1 and identity rotation. Every other field stays
        // zero, false or null.
        var n = new ParsedNode
        {
            Scale = 1f,
            Rot = Quaternion.identity,
        };

        int mapN = r.ReadMapHeader();
        for (int i = 0; i < mapN; i++)
        {
            ulong k = r.ReadUInt();
            switch (k)
            {
                case K.TYPE:         n.Type = (int)r.ReadUInt(); break;
                case K.NODE_ID:      n.Id = new Guid(r.ReadBytes()); break;
                case K.REC_ID:       n.RecordingId = new Guid(r.ReadBytes()); break;
                case K.ANIM_ID:      n.AnimationsId = new Guid(r.ReadBytes()); break;
                case K.POSITION:
                {
                    int pn = r.ReadArrayHeader();
                    float x = 0f, y = 0f, z = 0f;
                    if (pn > 0) x = r.ReadFloat();
                    if (pn > 1) y = r.ReadFloat();
                    if (pn > 2) z = r.ReadFloat();
                    for (int j = 3; j < pn; j++) r.Skip(); // forward-compat: skip extra elements
                    n.Pos = new Vector3(x, y, z);
                    break;
                }
                case K.ROTATION:
                {
                    int rn = r.ReadArrayHeader();
                    // A short rotation array keeps w at 1, so both [] and [0,0,0] load as
                    // identity.
                    float qx = 0f, qy = 0f, qz = 0f, qw = 1f;
                    if (rn > 0) qx = r.ReadFloat();
                    if (rn > 1) qy = r.ReadFloat();
                    if (rn > 2) qz = r.ReadFloat();
                    if (rn > 3) qw = r.ReadFloat();
                    for (int j = 4; j < rn; j++) r.Skip(); // forward-compat: skip extra elements
                    n.Rot = new Quaternion(qx, qy, qz, qw);
                    break;
                }
                case K.SCALE:        n.Scale = r.ReadFloat(); break;
                case K.DEPTH:        n.Depth = r.ReadFloat(); break;
                case K.ALPHA:        n.Alpha = r.ReadFloat(); break;
                case K.ANIM_SPEED:   n.AnimSpeed = r.ReadFloat(); break;
                case K.IS_BAKED:     n.IsBaked = r.ReadBool(); break;
                case K.IS_FAVOURITE: n.IsFavourite = r.ReadBool(); break;
                case K.CHILDREN:
                {
                    int cn = r.ReadArrayHeader();
                    n.Children = new List<ParsedNode>(cn);
                    for (int j = 0; j < cn; j++) n.Children.Add(ParseNode(r));
                    break;
                }
                case K.MESH_BLOB_HASH: n.MeshBlobHash  = r.ReadBytes(); break;
                case K.IMAGE_BLOB_HASH: n.ImageBlobHash = r.ReadBytes(); break;
                case K.LINE_BLOB_HASH: n.LineBlobHash = r.ReadBytes(); break;
                case K.LINE_CMD_BYTES:
                {
                    int ln = r.ReadArrayHeader();
                    n.LineCmdBytes = new byte[ln][];
                    for (int j = 0; j < ln; j++) n.LineCmdBytes[j] = r.ReadBytes();
                    break;
                }
                case K.ANIM_CMD_BYTES:
                {
                    int ln = r.ReadArrayHeader();
                    n.AnimCmdBytes = new byte[ln][];
                    for (int j = 0; j < ln; j++) n.AnimCmdBytes[j] = r.ReadBytes();
                    break;
                }
                case K.VP_CANVAS_WIDTH:   n.VpCanvasWidth = (int)r.ReadUInt(); break;
                case K.VP_CANVAS_ASPECT:  n.VpCanvasAspect = r.ReadFloat(); break;
                case K.VP_DISPLAY_WIDTH:  n.VpDisplayWidth = (int)r.ReadUInt(); break;
                case K.VP_DISPLAY_HEIGHT: n.VpDisplayHeight = (int)r.ReadUInt(); break;
                case K.VP_DISPLAY_ID:     n.VpDisplayID = r.ReadText(); break;
                case K.IMAGE_IMAGE_ID:    n.ImageImageID = new Guid(r.ReadBytes()); break;
                case K.IMAGE_FILE_KEY:    n.ImageFileKey = r.ReadText(); break;
                default:             r.Skip(); break;
            }
        }
        return n;
    }

    // ═══════════════════════════════════════════════════════════════════
    //  Tree-walk to build MeshCacheData
    // ═══════════════════════════════════════════════════════════════════

    /// <summary>Build a MeshCacheData entry for every layer or image node
    /// carrying meshBlobHash.</summary>
    private static void BuildMeshCacheFromTree(ParsedNode n, IBlobStore theBlobStore,
                                                List<MeshCacheSerializer.CachedLayer> theOut,
                                                Dictionary<string, DecodedMeshBlob> theDecoded)
    {
        if ((n.Type == NT_LAYER || n.Type == NT_IMAGE) && n.MeshBlobHash != null)
        {
            // Shared meshes reference one blob from many layers: decode once
            // per hash, reuse the (immutable) groups for every referencing layer.
            string hex = DeckBlobStore.BytesToHex(n.MeshBlobHash);
            // A missing blob is memoized with null Groups. Later layers with the same hash skip
            // the read but still log their own warning.
            if (!theDecoded.TryGetValue(hex, out var decoded))
            {
                byte[] blob = theBlobStore.Read(n.MeshBlobHash);
                if (blob != null)
                {
                    // A blob whose bytes don't match its hash is still usable,
                    // but must not seed the save cache with that hash.
                    decoded.HashMatches = HashesEqual(DeckBlobStore.ComputeHash(blob), n.MeshBlobHash);
                    if (!decoded.HashMatches)
                        Debug.LogWarning($"[SceneDoc] Mesh blob {hex} does not match its hash; not seeding the save cache with it");
                    decoded.Groups = MeshCacheSerializer.DeserializeLayerBlob(blob);
                }
                theDecoded[hex] = decoded;
            }

            if (decoded.Groups != null)
            {
                var cached = new MeshCacheSerializer.CachedLayer
                {
                    OriginalLayerGuid = n.Id,
                    TemplateIndex = -1,
                    MeshGroups = decoded.Groups,
                    BlobHash = decoded.HashMatches ? n.MeshBlobHash : null,
                };
                theOut.Add(cached);
            }
            else
            {
                Debug.LogWarning($"[SceneDoc] Missing mesh blob {hex} for layer {n.Id} — falling back to bake");
            }
        }

        if (n.Children != null)
        {
            for (int i = 0; i < n.Children.Count; i++)
                BuildMeshCacheFromTree(n.Children[i], theBlobStore, theOut, theDecoded);
        }
    }

    private static bool HashesEqual(byte[] a, byte[] b)
    {
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>Walk parsed tree children-first, appending each node's
    /// create-command and per-node commands (animations, lines) to
    /// theResult.Commands. Image blobs become IncludeFile commands emitted
    /// ahead of their CreateImage so the file is stored by the time the node
    /// is instantiated.</summary>
    private static void FlattenNode(ParsedNode n, IBlobStore theBlobStore, DeserializeResult theResult)
    {
        // Children are emitted first, so every child's create command comes before its parent's
        // create command.
        if (n.Children != null)
        {
            for (int i = 0; i < n.Children.Count; i++)
                FlattenNode(n.Children[i], theBlobStore, theResult);
        }

        // Image blob -> emit IncludeFile command BEFORE create.
        if (n.Type == NT_IMAGE && n.ImageBlobHash != null)
        {
            var bytes = theBlobStore.Read(n.ImageBlobHash);
            if (bytes != null)
            {
                // This key must match the one BuildCreateCommand derives from the same hash, so
                // the CreateImage names the included file. When the blob is missing, the create
                // still names this key but no file is included.
                string key = "blob-" + DeckBlobStore.BytesToHex(n.ImageBlobHash);
                var incl = new TTDrawCommandIncludeFile();
                incl.Init(n.Id, key, bytes);
                theResult.Commands.Add(incl);
            }
            else
            {
                Debug.LogWarning($"[SceneDoc] Missing image blob {DeckBlobStore.BytesToHex(n.ImageBlobHash)} for image {n.Id}");
            }
        }

        // Create command for THIS node
        var create = BuildCreateCommand(n);
        if (create == null)
        {
            Debug.LogWarning($"[SceneDoc] Unknown node type {n.Type} for {n.Id} — skipping");
            return;
        }
        theResult.Commands.Add(create);

        // Animations on this node — emitted before the line commands.
        if (n.AnimCmdBytes != null)
        {
            for (int i = 0; i < n.AnimCmdBytes.Length; i++)
            {
                var c = DecodeOpaque(n.AnimCmdBytes[i]);
                if (c != null) theResult.Commands.Add(c);
            }
        }

        // Layer line content. v3 layers with both a mesh blob and a line
        // blob stay lazy: only a deduped blob entry is recorded.
        if (n.Type == NT_LAYER || n.Type == NT_IMAGE)
        {
            // A layer or image with both a mesh blob and a line blob stays lazy: its lines are
            // neither expanded nor remapped here, and only the shared blob entry is recorded. If
            // that entry is null, the node gets no line content at all. The early return skips
            // nothing, because line handling is the last step.
            if (n.LineBlobHash != null && n.MeshBlobHash != null)
            {
                var entry = LoadedLineBlobEntry(theResult, n.LineBlobHash, n.Id, theBlobStore);
                if (entry != null) theResult.StoredLineBlobs[n.Id] = entry;
                return;
            }

            byte[][] lineCmds = null;
            if (n.LineBlobHash != null)
            {
                lineCmds = ReadAndRemapLineBlob(n.LineBlobHash, n.Id, theBlobStore);
            }
            else if (n.LineCmdBytes != null)
            {
                lineCmds = n.LineCmdBytes;
            }
            if (lineCmds != null && lineCmds.Length > 0)
            {
                // With a mesh blob, line bytes are kept in StoredLineCmdBytes rather than
                // expanded. Without one, they become commands in the result.
                if (n.MeshBlobHash != null)
                {
                    theResult.StoredLineCmdBytes[n.Id] = lineCmds;
                }
                else
                {
                    // No mesh cache — expand into actual commands.
                    for (int i = 0; i < lineCmds.Length; i++)
                    {
                        var c = DecodeOpaque(lineCmds[i]);
                        if (c != null) theResult.Commands.Add(c);
                    }
                }
            }
        }
    }

    /// <summary>Read a line blob from the store and expand it into commands with
    /// placeholder identities rewritten. Returns null if the blob is missing or
    /// carries no drawing content (the layer loads empty).</summary>
    private static byte[][] ReadAndRemapLineBlob(byte[] theBlobHash, Guid theLayerID, IBlobStore theBlobStore)
    {
        var blob = theBlobStore.Read(theBlobHash);
        if (blob == null)
        {
            LogMissingLineBlob(theBlobHash, theLayerID);
            return null;
        }
        return ExpandLineBlob(blob, theBlobHash, theLayerID);
    }

    private static void LogMissingLineBlob(byte[] theBlobHash, Guid theLayerID)
    {
        Debug.LogWarning($"[SceneDoc] Missing line blob {DeckBlobStore.BytesToHex(theBlobHash)} for layer {theLayerID} — layer will load empty");
    }

    /// <summary>Expand a line-blob into its command tuple, mapping the layer
    /// placeholder onto the real layer id and every other referenced identity
    /// onto a fresh GUID (see RegisterLineTarget). Returns null when the blob
    /// carries no drawing content (the layer loads empty).</summary>
    public static byte[][] ExpandLineBlob(byte[] theBlob, byte[] theBlobHash, Guid theLayerID)
    {
        var reader = new CborCodec.CborReader(theBlob);
        int n = reader.ReadArrayHeader();
        // An empty array, or one with nothing decodable, returns null, and the layer loads with no
        // lines.
        if (n == 0) return null;

        var commands = new List<TTDrawCommandBase>(n);
        for (int i = 0; i < n; i++)
        {
            var cmds = TTDrawCommandBase.BytesToCommands(new FileDataConverter(reader.ReadBytes()));
            if (cmds != null) commands.AddRange(cmds);
        }
        if (commands.Count == 0) return null;

        // The first LineInit's layer reference is the layer placeholder.
        Guid placeholderLayerID = Guid.Empty;
        bool foundInit = false;
        for (int i = 0; i < commands.Count; i++)
        {
            if (commands[i] is TTDrawCommandLineInit init)
            {
                placeholderLayerID = init.itsLayerID;
                foundInit = true;
                break;
            }
        }
        if (!foundInit)
        {
            // No LineInit -> this blob would expand to a line-less tuple whose
            // LineFinish has no LineInit to finish. Drop it so the layer loads empty.
            Debug.LogWarning($"[SceneDoc] Line blob {DeckBlobStore.BytesToHex(theBlobHash)} for layer {theLayerID} contained no LineInit — dropping");
            return null;
        }

        var mapping = new Dictionary<Guid, Guid>();
        for (int i = 0; i < commands.Count; i++)
        {
            var c = commands[i];
            // Every command's own node ID, and every LineInit's layer reference, goes through the
            // mapping. The layer placeholder becomes theLayerID and every other identity gets a
            // fresh GUID. Expanding the same blob twice therefore gives different line IDs each
            // time, which is why callers that preserve author GUIDs keep lines inline.
            RegisterLineTarget(mapping, c.GetNodeID(), placeholderLayerID, theLayerID);
            if (c.itsType != eDrawCommandType.eTTDrawCommandLineAddPoint
                && c is TTDrawCommandLineInit cInit)
                RegisterLineTarget(mapping, cInit.itsLayerID, placeholderLayerID, theLayerID);
        }
        var normalized = CommandNormalizer.RemapCommands(commands, mapping);

        var expanded = new byte[normalized.Count][];
        var conv = new FileDataConverter();
        for (int i = 0; i < normalized.Count; i++)
        {
            expanded[i] = normalized[i].GetBytes(conv, false);
            conv.ResetToStart();
        }
        return expanded;
    }

    /// <summary>The v3 line blob reference for a node: taken from the
    /// deserialize-time memo when one exists (or the blob is known missing),
    /// else read from the blob store and scanned without expanding.</summary>
    private static TTDataStore.LineBlobCacheEntry LoadedLineBlobEntry(DeserializeResult theResult, byte[] theHash, Guid theLayerID, IBlobStore theBlobStore)
    {
        string hex = DeckBlobStore.BytesToHex(theHash);
        if (theResult.LineBlobEntriesByHex.TryGetValue(hex, out var entry))
        {
            // A null memo entry means missing or unusable. The missing-blob warning is repeated
            // only while the store still lacks the blob, so a blob dropped for having no LineInit
            // is not reported again.
            if (entry == null && !theBlobStore.Contains(theHash))
                LogMissingLineBlob(theHash, theLayerID);
            return entry;
        }

        entry = null;
        var blob = theBlobStore.Read(theHash);
        if (blob == null)
        {
            LogMissingLineBlob(theHash, theLayerID);
        }
        else
        {
            // Only the line elements are decoded here, to detect a LineInit
            // and in-progress lines; the blob itself is memoized as is.
            var reader = new CborCodec.CborReader(blob);
            int n = reader.ReadArrayHeader();
            List<TTDrawCommandBase> cmds = null;
            bool identityDone = false;
            for (int i = 0; i < n; i++)
            {
                // Remember where the element starts. SkipBytesPeekFirst moves past it, and a
                // second reader seeks back here to decode only the chosen elements.
                int start = reader.Position;
                reader.SkipBytesPeekFirst(out byte firstByte);
                // 4 marks a LineInit element.
                if (firstByte == 4 || firstByte == 3)
                {
                    var tupleReader = new CborCodec.CborReader(blob);
                    tupleReader.Seek(start);
                    var part = TTDrawCommandBase.BytesToCommands(new FileDataConverter(tupleReader.ReadBytes()));
                    if (part != null)
                    {
                        if (cmds == null) cmds = new List<TTDrawCommandBase>();
                        cmds.AddRange(part);
                        if (firstByte == 4) identityDone = true;
                    }
                }
            }
            // An empty array (n == 0) also yields a null entry, with no warning, and is memoized
            // like a missing blob.
            if (n > 0 && !identityDone)
            {
                // Same invariant as ExpandLineBlob: a LineInit-less tuple is dropped.
                Debug.LogWarning($"[SceneDoc] Line blob {hex} for layer {theLayerID} contained no LineInit — dropping");
            }
            else if (n > 0)
            {
                entry = new TTDataStore.LineBlobCacheEntry
                {
                    Hash = theHash,
                    Blob = blob,
                    HasInProgressLine = HasInProgressLine(cmds),
                };
            }
        }
        // Null results are memoized as well. A later layer with the same hash neither reads the
        // blob again nor builds a second entry, so layers sharing a hash share one entry object.
        theResult.LineBlobEntriesByHex[hex] = entry;
        return entry;
    }

    /// <summary>Placeholder remap used by the v3 line-blob expansion: the
    /// layer placeholder maps to the real layer id, any other placeholder
    /// gets a fresh GUID. The first mapping registered for a placeholder wins.</summary>
    private static void RegisterLineTarget(Dictionary<Guid, Guid> theMapping, Guid thePlaceholder,
                                           Guid theLayerPlaceholder, Guid theRealLayerID)
    {
        // The first registration wins, so an identity seen both as a node ID and as a layer
        // reference maps to one target. Example: with layer placeholder P and real layer L, P maps
        // to L, and a line placeholder X seen three times maps to one single new GUID.
        if (theMapping.ContainsKey(thePlaceholder)) return;
        theMapping[thePlaceholder] = thePlaceholder == theLayerPlaceholder
            ? theRealLayerID
            : Guid.NewGuid();
    }

    /// <summary>Construct the in-memory create command for a given node type.</summary>
    private static TTDrawCommandBase BuildCreateCommand(ParsedNode n)
    {
        switch (n.Type)
        {
            case NT_LAYER:
            {
                var c = new TTDrawCommandNodeCreateLayer();
                c.Init(n.Id, n.RecordingId, n.AnimationsId,
                    n.IsFavourite, n.IsBaked, n.Pos, n.Scale, n.Rot,
                    n.Depth, n.Alpha, n.AnimSpeed);
                return c;
            }
            case NT_GROUP:
            {
                var c = new TTDrawCommandNodeCreateGroup();
                // Group's child IDs need to be derived from children nodes
                Guid[] childIDs = n.Children == null
                    ? new Guid[0]
                    : new Guid[n.Children.Count];
                if (n.Children != null)
                {
                    for (int i = 0; i < n.Children.Count; i++) childIDs[i] = n.Children[i].Id;
                }
                c.Init(n.Id, n.RecordingId, n.AnimationsId, n.IsFavourite, n.Pos, n.Scale, n.Rot,
                    n.Depth, n.Alpha, n.AnimSpeed, childIDs);
                return c;
            }
            case NT_VIEWPORT:
            {
                var c = new TTDrawCommandNodeCreateViewport();
                c.Init(n.Id, n.RecordingId, n.AnimationsId, n.Pos, n.Scale, n.Rot,
                    n.Depth, n.Alpha, n.AnimSpeed,
                    n.VpCanvasWidth, n.VpCanvasAspect, n.VpDisplayWidth, n.VpDisplayHeight,
                    n.VpDisplayID ?? string.Empty);
                return c;
            }
            case NT_IMAGE:
            {
                var c = new TTDrawCommandNodeCreateImage();
                // Prefer blob-store key when image blob is present, else old key
                string fileKey = n.ImageBlobHash != null
                    ? "blob-" + DeckBlobStore.BytesToHex(n.ImageBlobHash)
                    : n.ImageFileKey ?? string.Empty;
                // imageID: prefer separate image ID from CBOR, fall back to node ID
                Guid imgID = (n.ImageImageID != Guid.Empty) ? n.ImageImageID : n.Id;
                c.Init(n.Id, n.RecordingId, n.AnimationsId, imgID, n.IsFavourite,
                    n.Pos, n.Scale, n.Rot, n.Depth, n.Alpha, n.AnimSpeed, fileKey);
                return c;
            }
            default:
                Debug.LogError($"[SceneDoc] Unknown node type {n.Type}");
                return null;
        }
    }

    /// <summary>Decode an opaque sub-command (animation tuple bytes) back into a
    /// single TTDrawCommandBase. Animation tuples decode to one command, so we
    /// read the first element of the returned list.</summary>
    private static TTDrawCommandBase DecodeOpaque(byte[] theBytes)
    {
        if (theBytes == null || theBytes.Length == 0) return null;
        var c = new FileDataConverter(theBytes);
        var cmds = TTDrawCommandBase.BytesToCommands(c);
        if (cmds == null || cmds.Count == 0) return null;
        // Line command bytes also pass through here. If a payload decodes to several commands,
        // only the first is added.
        if (cmds.Count > 1)
        {
            Debug.LogWarning($"[SceneDoc] Opaque payload decoded into {cmds.Count} commands (expected 1); using first");
        }
        return cmds[0];
    }
}
