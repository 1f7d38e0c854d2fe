/*
 * Keeps the drawing's command database: a list of draw commands per node id, a node hierarchy of
 * layers, groups and viewports with line chains as layer children, and file bytes by file id.
 * Every command path (local edits, network commands, deck loads, duplicates, scene syncs) stores a
 * command and then dispatches it through ProcessCommand to the scene-graph managers. Loads prepare
 * shared load-time state (mesh cache, guid map, point capacities, deferred lines, the skip flag)
 * before CloneCommands runs; BakeReceivedTree reads that state and then clears it, so each
 * preparation covers one load only. Commands that need something not yet present (an image file, a
 * group's children, an animation's node) wait in pending lists and are retried when files arrive.
 * Scene-file line bytes and compressed line containers are kept per layer and indexed by array
 * identity, by content stamp and by mesh handles, so an unchanged layer can reuse its compressed
 * payload on save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Velreno.LWRPRendering;
using UnityEngine;
using Random = UnityEngine.Random;


/**
 * Holds all root nodes and all commands
 */

public class TTDataStore : KGFObject, IInitializable
{

    // Cache object accessors
    private TTSceneGraph itsSceneGraph;
    /// <summary>
    /// Filled in Initialize through KGFAccessor or Locator. The event handlers and load paths
    /// dereference these without null checks, so they need Initialize to have run first.
    /// </summary>
    private ICameraManager itsCameraManager;
    private TTSceneGraphNodeManager itsSceneGraphNodeManager; 
    private TTSceneGraphLayerManager itsSceneGraphLayerManager;
    private IViewportManager itsSceneGraphViewportManager;
    private TTSceneGraphEmptyManager itsSceneGraphEmptyManager;
    private TTSceneGraphImageManager itsSceneGraphImageManager;
    private TTSceneGraphAnimationManager itsSceneGraphAnimationManager;
    private IAnimationRecorder itsAnimationManager;
    private TTData itsData;
    private INodeDepthManager itsDepthManager;
    private ISnapshotManager itsSnapShotManager;
    private TTNetworkClient itsNetworkClient;
    private INetwork itsNetwork;
    private TTNetworkServer itsNetworkServer;
    private IDisplayManager itsDisplayManager;
    private TTDeckList itsDeckList;

    // All commands per node, all nodes, all files
    private Dictionary<Guid, List<TTDrawCommandBase>> itsDatabase = new Dictionary<Guid, List<TTDrawCommandBase>>();
    /// <summary>
    /// Hierarchy entries keyed by node id; the command lists themselves live in itsDatabase. A
    /// Layer's children are line-chain ids, and each chain's LineInit, AddPoint and LineFinish
    /// commands sit in itsDatabase under the chain id, not under the layer id.
    /// </summary>
    private Dictionary<Guid, Node> itsNodes = new Dictionary<Guid, Node>();
    /// <summary>
    /// Keyed by the string file id that image create commands carry in itsImage; CreateImage waits
    /// until its key is present here.
    /// </summary>
    private Dictionary<string, byte[]> itsFiles = new Dictionary<string, byte[]>();
    /// <summary>
    /// Cleared at the start of every StoreCurrentNodeStates call, so the two getters below report
    /// only the most recent pass.
    /// </summary>
    private List<(Guid guid, string description)> itsCorruptLayers = new List<(Guid guid, string description)>();
    /// <summary>
    /// Image creates whose file bytes have not arrived. AddDrawCommand has already stored them in
    /// itsDatabase; ProcessPendingImageCreates creates them once AddFile, AddFileFromNetwork or an
    /// include command supplies the file.
    /// </summary>
    private List<TTDrawCommandNodeCreateImage> itsPendingImageCreates = new List<TTDrawCommandNodeCreateImage>();
    /// <summary>
    /// Group creates whose sub-objects are not all in the scene graph yet; retried by
    /// ProcessPendingGroupCreates after new images appear.
    /// </summary>
    private List<TTDrawCommandNodeCreateGroup> itsPendingGroupCreates = new List<TTDrawCommandNodeCreateGroup>();
    /// <summary>
    /// Animation adds whose target node was missing when processed; applied by
    /// ProcessPendingAnimationAdds once the node exists.
    /// </summary>
    private List<TTDrawCommandAnimationAdd> itsPendingAnimationAdds = new List<TTDrawCommandAnimationAdd>();
    /// <summary>
    /// Filled by SaveSelectedRootNodeIDsAtStart and compared by CompareSelectedRootNodeIDsAtEnd to
    /// decide whether a selection-changed notification is due.
    /// </summary>
    private List<TTSceneGraphNode> itsRootNodesSelectedAtStart = new List<TTSceneGraphNode>();

    /// <summary>
    /// Carries a group id, the ids of its sub-items and a recursion flag as an event payload.
    /// </summary>
    public class GroupEventArgs : EventArgs
    {
        public readonly Guid GroupID;
        public readonly Guid[] SubItems;
        public readonly bool Recursive;
        public GroupEventArgs(Guid theGroupID, Guid[] theSubItems, bool theRecursive)
        {
            this.GroupID = theGroupID;
            this.SubItems = theSubItems;
            this.Recursive = theRecursive;
        }
    }

    public class AnimationAddedBaseEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Playback state of an animation on a node: key frames, current time, time offset and paused
    /// flag.
    /// </summary>
    public class AnimationAddedEventArgs : AnimationAddedBaseEventArgs
    {
        public readonly int itsNodeID;
        public readonly int itsAnimationID;
        public readonly TTAnimationKeyFrame[] itsKeyFrames;
        public readonly float itsAnimationTimeCurrent;
        public readonly float itsAnimationTimeOffset;
        public readonly bool itsIsPaused;

        public AnimationAddedEventArgs(int theNodeID, int theAnimationID, TTAnimationKeyFrame[] theKeyFrames, float theAnimationTimeCurrent, float theAnimationTimeOffset, bool theIsPaused)
        {
            this.itsNodeID = theNodeID;
            this.itsAnimationID = theAnimationID;
            this.itsKeyFrames = theKeyFrames;
            this.itsAnimationTimeCurrent = theAnimationTimeCurrent;
            this.itsAnimationTimeOffset = theAnimationTimeOffset;
            this.itsIsPaused = theIsPaused;
        }
    }

    /// <summary>
    /// Carries one object id with its timestamps and the session time.
    /// </summary>
    public class SyncEventArgs : EventArgs
    {
        public readonly int itsObjectID;
        public readonly float[] itsTimestamps;
        public readonly float itsSessionTime;

        public SyncEventArgs(int theObjectID, float[] theTimestamps, float theSessionTime)
        {
            this.itsObjectID = theObjectID;
            this.itsTimestamps = theTimestamps;
            this.itsSessionTime = theSessionTime;
        }
    }

    /// <summary>
    /// Picks how LoadCommandsDeck places a loaded tree: eInsertAtPosition rescales the root to
    /// deck-card size and moves it to the given world point, eInsertOriginal keeps the transform
    /// stored in the commands.
    /// </summary>
    public enum eLoadType
    {
        eInsertOriginal = 0,
        eInsertAtPosition = 1,
    }

    /// <summary>
    /// Raised by ClearDatabase once the databases, files, pending lists and line caches have been
    /// emptied.
    /// </summary>
    public event Action<object, EventArgs> EventCleared;
    /// <summary>
    /// Raised by GroupDelete for a root group just before its subtree is removed from the data
    /// store.
    /// </summary>
    public event Action<Guid> EventGroupDestroy;
    /// <summary>
    /// Raised by GroupUngroup for a root group before its children lose their parent link and the
    /// group entry is removed.
    /// </summary>
    public event Action<Guid> EventGroupUngroup;

    // Number of LineAddPoints per line, counted by PreAllocateForCommands before a load,
    // so that deferred lines can be created with the capacity they will need.
    // Null means unknown.
    internal Dictionary<Guid, int> itsLinePointCapacities;

    // Deferred lines of baked layers, per layer, while a load is running.
    internal Dictionary<Guid, List<TTPhantomLine>> itsPhantomLinesByLayer;

    // Mesh cache for the current load; consumed and cleared by BakeReceivedTree.
    private MeshCacheSerializer.MeshCacheData itsLoadMeshCache;

    // While set, cloned line commands are skipped because the layers take their meshes
    // from the mesh cache.
    private bool itsSkipAllLineCommands;

    // Maps the new layer guid back to the cache's OriginalLayerGuid.
    private Dictionary<Guid, Guid> itsLoadMeshCacheGuidMap;

    // Serialized LineInit/LineAddPoint commands per root node of a loaded scene file.
    // Keys are new node ids.
    private Dictionary<Guid, byte[][]> itsLoadNodeLineCmdBytes;

    // Decoded, still-compressed line containers. Expansion into byte[][]
    // happens only when a line command is actually consumed.
    private Dictionary<Guid, LineBlobCacheEntry> itsLoadNodeLineBlobs;

    // Preview that seeds the snapshot of the next deck load.
    private Texture2D itsLoadDeckPreview;

    // Stores the exact line-list array returned by SceneDocSerializer. If an
    // untouched layer is saved again, that identical array lets us restore the
    // original compressed payload instead of compressing it again.
    public sealed class LineBlobCacheEntry
    {
        /// <summary>
        /// Hash identifies Blob; SetLoadNodeLineBlobs checks it against DeckBlobStore.ComputeHash
        /// of the blob before keeping the compressed form. HasInProgressLine is stored alongside
        /// and handed back unchanged to callers.
        /// </summary>
        public byte[] Hash;
        public byte[] Blob;
        public bool HasInProgressLine;
    }

    // Identifies the line content of a layer: number of line lists, number of
    // commands and a hash over their ids and sizes.
    public readonly struct OwnLineContentStamp : IEquatable<OwnLineContentStamp>
    {
        /// <summary>
        /// Two stamps are equal only if all three fields match, so adding a line list, adding a
        /// command or changing the id order of a layer's lists yields a different stamp.
        /// </summary>
        public readonly int LineLists;
        public readonly int Commands;
        public readonly ulong Hash;

        public OwnLineContentStamp(int theLineLists, int theCommands, ulong theHash)
        {
            LineLists = theLineLists;
            Commands = theCommands;
            Hash = theHash;
        }

        public bool Equals(OwnLineContentStamp theOther)
        {
            return LineLists == theOther.LineLists
                && Commands == theOther.Commands
                && Hash == theOther.Hash;
        }

        public override bool Equals(object theObject)
        {
            return theObject is OwnLineContentStamp other && Equals(other);
        }

        /// <summary>
        /// Folds the low 32 bits of the hash with the command count; equal stamps always produce
        /// equal codes, which is what dictionary lookups need.
        /// </summary>
        public override int GetHashCode()
        {
            return unchecked((int)Hash ^ Commands);
        }
    }

    /// <summary>
    /// Pairs the stamp taken when a layer's lines were compressed with the resulting container;
    /// TryGetCachedOwnLineBlob discards it once the layer's current stamp differs.
    /// </summary>
    private sealed class OwnLineBlobEntry
    {
        public OwnLineContentStamp Stamp;
        public LineBlobCacheEntry Blob;
    }

    // Reference-equality index of loaded line arrays to their compressed containers.
    private ConditionalWeakTable<byte[][], LineBlobCacheEntry> itsLineBlobCache;
    // Compressed line containers of own layers, per layer.
    private Dictionary<Guid, OwnLineBlobEntry> itsOwnLineBlobCache;
    /// <summary>
    /// Maps the hex form of a container hash to a weak reference, so layers whose lines compress to
    /// the same bytes share one entry while any layer still holds it; dead references are pruned in
    /// StoreCachedOwnLineBlob.
    /// </summary>
    private Dictionary<string, WeakReference<LineBlobCacheEntry>> itsOwnLineBlobsByHash;
    /// <summary>
    /// Blob hashes of baked layers, keyed by their sequence of mesh handles rather than by layer
    /// id, so a layer that shares handles with another finds the same hash.
    /// </summary>
    private Dictionary<MeshBlobKey, byte[]> itsMeshBlobHashCache;

    /// <summary>
    /// Value key over an ordered array of mesh handles; the same handles in a different order form
    /// a different key.
    /// </summary>
    private readonly struct MeshBlobKey : IEquatable<MeshBlobKey>
    {
        private readonly MeshHandle[] itsHandles;
        private readonly int itsHashCode;

        public MeshBlobKey(MeshHandle[] theHandles)
        {
            itsHandles = theHandles;
            // The hash is computed once here: start at 17 and for each handle take hash * 31 +
            // handle hash, wrapping on overflow. Two handles with hash codes 1 and 2 give (17 * 31
            // + 1) * 31 + 2 = 528 * 31 + 2 = 16370.
            int hashCode = 17;
            for (int i = 0; i < theHandles.Length; i++) hashCode = hashCode * 31 + theHandles[i].GetHashCode();
            itsHashCode = hashCode;
        }

        public bool Equals(MeshBlobKey theOther)
        {
            // The stored hash and the length are compared first so most mismatches end without
            // walking the handles; equal keys then need every handle equal at the same position.
            if (itsHashCode != theOther.itsHashCode || itsHandles.Length != theOther.itsHandles.Length) return false;
            for (int i = 0; i < itsHandles.Length; i++) if (!itsHandles[i].Equals(theOther.itsHandles[i])) return false;
            return true;
        }
        public override bool Equals(object theObject) => theObject is MeshBlobKey other && Equals(other);
        public override int GetHashCode() => itsHashCode;
    }

    /// <summary>
    /// Compares mesh-group arrays by reference, not by content. BakeReceivedTree uses it so only
    /// layers that point at the very same CachedMeshGroup[] instance share mesh handles; two arrays
    /// with equal contents stay separate keys.
    /// </summary>
    private sealed class MeshGroupsReferenceComparer : IEqualityComparer<MeshCacheSerializer.CachedMeshGroup[]>
    {
        public static readonly MeshGroupsReferenceComparer Instance = new MeshGroupsReferenceComparer();

        public bool Equals(MeshCacheSerializer.CachedMeshGroup[] theA, MeshCacheSerializer.CachedMeshGroup[] theB)
        {
            return theA == theB;
        }

        public int GetHashCode(MeshCacheSerializer.CachedMeshGroup[] theObject)
        {
            return RuntimeHelpers.GetHashCode(theObject);
        }
    }

    /// <summary>
    /// Mutable box so PreAllocateForCommands can increment a count found in a dictionary without
    /// storing the value back.
    /// </summary>
    private sealed class Counter
    {
        public int value;
    }

    /// <summary>
    /// The Conditional attributes remove every call to this method unless UNITY_EDITOR or
    /// DEVELOPMENT_BUILD is defined, so the profiler queries cost nothing in release builds.
    /// </summary>
    [System.Diagnostics.Conditional("UNITY_EDITOR"), System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
    internal static void LogMemory(string theLabel)
    {
        // Integer division truncates to whole megabytes: 1,572,864 bytes (1.5 MB) is logged as 1.
        long used = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() / (1024 * 1024);
        long heap = UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong() / (1024 * 1024);
        long total = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / (1024 * 1024);
        UnityEngine.Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null,
            "[Mem] {0}: Used={1}MB Heap={2}MB Total={3}MB", theLabel, used, heap, total);
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR"), System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
    internal void LogMemoryDiag(string theLabel)
    {
        long mono = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() / (1024 * 1024);
        long monoHeap = UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong() / (1024 * 1024);
        long total = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / (1024 * 1024);
        // Passing false lets GC.GetTotalMemory report the current managed size without forcing a
        // collection first.
        long gc = GC.GetTotalMemory(false) / (1024 * 1024);

        int dsDb = itsDatabase.Count;
        int dsNodes = itsNodes.Count;
        int dsFiles = itsFiles.Count;
        // Counts deferred layers in both forms, expanded byte arrays and still-compressed
        // containers; each store may be null when no scene file has been loaded.
        int dsLnb = (itsLoadNodeLineCmdBytes != null ? itsLoadNodeLineCmdBytes.Count : 0) +
            (itsLoadNodeLineBlobs != null ? itsLoadNodeLineBlobs.Count : 0);
        int dsPendImg = itsPendingImageCreates.Count;
        int dsPendGrp = itsPendingGroupCreates.Count;
        int dsBufSync = itsBufferedSyncCommands != null ? itsBufferedSyncCommands.Count : 0;

        int meshLive = MeshContentManager.LiveSlotCount;
        int meshTotal = MeshContentManager.TotalSlotCount;
        int meshFree = MeshContentManager.FreeListCount;
        int meshRefs = MeshContentManager.TotalRefCount;
        int meshShared = MeshContentManager.SharedMeshCount;

        int dbVertCache = CachedDrawBuffer.MeshVertexCacheCount;
        int dbLayerInfo = CachedDrawBuffer.LayerCacheInfoCount;
        int dbUnbaked = CachedDrawBuffer.UnbakedLayerCount;

        // Resources.FindObjectsOfTypeAll also returns assets and inactive objects, so these counts
        // can exceed what the scene shows.
        int tex2d = Resources.FindObjectsOfTypeAll<Texture2D>().Length;
        int gos = Resources.FindObjectsOfTypeAll<GameObject>().Length;

        UnityEngine.Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null,
            "[MemDiag] {0} | Mono used={1}MB heap={2}MB total={3}MB gc={4}MB | " +
            "DS db={5} nodes={6} files={7} lineBytes={8} pendImg={9} pendGrp={10} bufSync={11} | " +
            "Mesh live={12}/{13} free={14} refs={15} shared={16} | " +
            "DrawBuf vCache={17} layers={18} unbaked={19} | Tex2D={20} GO={21}",
            theLabel, mono, monoHeap, total, gc,
            dsDb, dsNodes, dsFiles, dsLnb, dsPendImg, dsPendGrp, dsBufSync,
            meshLive, meshTotal, meshFree, meshRefs, meshShared,
            dbVertCache, dbLayerInfo, dbUnbaked,
            tex2d, gos);
    }

    /// <summary>
    /// Returns the number of layers that have corrupt data (baked with no line data and no images).
    /// </summary>
    public int GetLastCorruptLayerCount()
    {
        return itsCorruptLayers.Count;
    }

    /// <summary>
    /// Returns the list of corrupt layers (guid + description).
    /// </summary>
    public List<(Guid guid, string description)> GetLastCorruptLayers()
    {
        // Returns the live list, not a copy; the next StoreCurrentNodeStates call clears and
        // refills it under any caller still holding it.
        return itsCorruptLayers;
    }

    /// <summary>
    /// Returns the pending-image count.
    /// </summary>
    public int GetPendingImageCount()
    {
        return itsPendingImageCreates.Count;
    }

    public int GetPendingGroupCount()
    {
        return itsPendingGroupCreates.Count;
    }

    /// <summary>
    /// Drops the deferred creates along with the command lists and hierarchy entries stored for
    /// their node ids, so nothing remains of a root whose file or children never arrived.
    /// </summary>
    public void ClearPendingCreates()
    {
        int pendImg = itsPendingImageCreates.Count;
        int pendGrp = itsPendingGroupCreates.Count;
        int pendAnim = itsPendingAnimationAdds.Count;
        // Returns early when all three lists are empty, so no log line is written.
        if (pendImg == 0 && pendGrp == 0 && pendAnim == 0) return;

        // Image ids also lose their own-line blob entry, since they are layers that could have
        // one.
        for (int i = 0; i < itsPendingImageCreates.Count; i++)
        {
            Guid id = itsPendingImageCreates[i].GetNodeID();
            itsOwnLineBlobCache?.Remove(id);
            itsDatabase.Remove(id);
            itsNodes.Remove(id);
        }
        itsPendingImageCreates.Clear();

        for (int i = 0; i < itsPendingGroupCreates.Count; i++)
        {
            Guid id = itsPendingGroupCreates[i].GetNodeID();
            itsDatabase.Remove(id);
            itsNodes.Remove(id);
        }
        itsPendingGroupCreates.Clear();

        // Drop deferred animation operations along with their missing roots.
        itsPendingAnimationAdds.Clear();

        // Counts taken before clearing are logged, because the lists are empty by now.
        UnityEngine.Debug.Log($"[TTDataStore] Cleared {pendImg} pending image(s), {pendGrp} pending group(s) and {pendAnim} pending animation(s)");
    }

    // Gate realtime network commands until the scene sync has been applied.
    private bool itsIsAwaitingSceneSync = false;
    /// <summary>
    /// Invoked when waiting for a sync begins and whenever a file arrives through
    /// AddFileFromNetwork.
    /// </summary>
    public System.Action EventSceneSyncActivity;
    /// <summary>
    /// Stays null until AddDrawCommand buffers the first network command during a sync.
    /// </summary>
    private List<TTDrawCommandBase> itsBufferedSyncCommands;

    public bool GetIsAwaitingSceneSync()
    {
        return itsIsAwaitingSceneSync;
    }

    /// <summary>
    /// Setting true resets the buffer to null, so any commands still held from an earlier sync are
    /// dropped. Setting false only logs; the buffered commands are replayed by
    /// LoadCommandsFromNetwork after it applies the sync, not here.
    /// </summary>
    public void SetAwaitingSceneSync(bool theValue)
    {
        itsIsAwaitingSceneSync = theValue;
        if (theValue)
        {
            itsBufferedSyncCommands = null;
            EventSceneSyncActivity?.Invoke();
            UnityEngine.Debug.Log("[TTDataStore] Awaiting scene sync — buffering realtime commands for replay");
        }
        else
        {
            int bufferedCount = itsBufferedSyncCommands?.Count ?? 0;
            UnityEngine.Debug.Log($"[TTDataStore] Scene sync complete — accepting all commands (buffered {bufferedCount} realtime commands during sync)");
        }
    }

    // Replay realtime commands received during scene sync
    private void ReplayBufferedSyncCommands()
    {
        // Nothing to replay when no network command arrived during the sync.
        if (itsBufferedSyncCommands == null || itsBufferedSyncCommands.Count == 0) return;

        // The buffer is detached before the loop, so a command that arrives while replaying starts
        // a new list instead of being appended to the one being walked.
        var commands = itsBufferedSyncCommands;
        itsBufferedSyncCommands = null;

        UnityEngine.Debug.Log($"[TTDataStore] Replaying {commands.Count} buffered realtime commands after scene sync");

        for (int i = 0; i < commands.Count; i++)
        {
            // Replayed as received from the network and not sent back out; itsIsAwaitingSceneSync
            // is already false at this point, so AddDrawCommand processes them instead of
            // buffering them again.
            AddDrawCommand(commands[i], theIsLoading: false, theSendToNetwork: false, theGotFromNetwork: true);
        }
    }

    /// <summary>
    /// Registers the LineInit/AddPoint/LineFinish commands of a layer in the database
    /// without processing them.
    /// </summary>
    public void RegisterReplayedLineCommands(Guid theLayerID, List<TTDrawCommandBase> theCommands)
    {
        // Unknown ids and nodes that are not layers are ignored without error.
        if (!itsNodes.TryGetValue(theLayerID, out Node node)) return;
        if (node is not Layer layer) return;

        for (int i = 0; i < theCommands.Count; i++)
        {
            var cmd = theCommands[i];
            eDrawCommandType t = cmd.itsType;
            // Commands of any other type are skipped; only the three line types are kept.
            if (t is not (eDrawCommandType.eTTDrawCommandLineInit
                or eDrawCommandType.eTTDrawCommandLineAddPoint
                or eDrawCommandType.eTTDrawCommandLineFinish)) continue;
            // Each LineInit makes its chain id a child of the layer; this is how
            // GetNodeDrawCommands and the content stamp find the chain later.
            if (t == eDrawCommandType.eTTDrawCommandLineInit) layer.AddChild(cmd.GetNodeID());
            Guid lineID = cmd.GetNodeID();
            // Commands are grouped under the chain id and appended in order. Nothing is sent to
            // ProcessCommand, so no scene-graph line is built here.
            if (!itsDatabase.TryGetValue(lineID, out List<TTDrawCommandBase> list))
            {
                list = new List<TTDrawCommandBase>();
                itsDatabase[lineID] = list;
            }
            list.Add(cmd);
        }
    }

    /// <summary>
    /// Mesh cache whose layers are used by the next bake of received layers.
    /// Cleared again at the end of BakeReceivedTree.
    /// </summary>
    public void SetLoadMeshCache(MeshCacheSerializer.MeshCacheData theCache)
    {
        // Read by the next LoadCommandsDeck or LoadCommandsFromNetwork; BakeReceivedTree sets it
        // back to null.
        itsLoadMeshCache = theCache;
    }

    /// <summary>
    /// Maps new layer guids back to the cache's OriginalLayerGuid.
    /// Cleared again at the end of BakeReceivedTree.
    /// </summary>
    public void SetLoadMeshCacheGuidMap(Dictionary<Guid, Guid> theMap)
    {
        // LoadCommandsDeck replaces this map with one inverted from its own clone map whenever a
        // mesh cache is set, so a value set here only survives for loads that do not build one.
        itsLoadMeshCacheGuidMap = theMap;
    }

    /// <summary>Store per-root LineInit/AddPoint command bytes from a scene file for demand serialization.</summary>
    public void SetLoadNodeLineCmdBytes(Dictionary<Guid, byte[][]> theMap)
    {
        // A null or empty map changes nothing. Entries overwrite earlier bytes for the same id.
        if (theMap == null || theMap.Count == 0) return;
        if (itsLoadNodeLineCmdBytes == null) itsLoadNodeLineCmdBytes = new Dictionary<Guid, byte[][]>(theMap.Count);
        foreach (KeyValuePair<Guid, byte[][]> kv in theMap)
        {
            itsLoadNodeLineCmdBytes[kv.Key] = kv.Value;
            // Drops any compressed container for the same node, so each node is held in only one
            // form.
            itsLoadNodeLineBlobs?.Remove(kv.Key);
        }
    }

    /// <summary>Scene preview; consumed once by the next deck load.</summary>
    public void SetLoadDeckPreview(Texture2D thePreview)
    {
        // Unity objects compare equal to null once destroyed, so LoadCommandsDeck's null check
        // also skips a preview destroyed in the meantime.
        itsLoadDeckPreview = thePreview;
    }

    /// <summary>
    /// Serialized LineInit/AddPoint bytes for a scene-file root node: the expanded
    /// form of an incoming container, or the stored bytes.
    /// Null if the node is not deferred.
    /// </summary>
    public byte[][] GetStoredLineCmdBytes(Guid theLayerID)
    {
        // Expanded bytes win over a compressed container when both exist.
        if (itsLoadNodeLineCmdBytes != null && itsLoadNodeLineCmdBytes.TryGetValue(theLayerID, out byte[][] bytes))
            return bytes;

        if (itsLoadNodeLineBlobs != null && itsLoadNodeLineBlobs.TryGetValue(theLayerID, out LineBlobCacheEntry entry))
        {
            // Expansion is deferred until a caller first asks for the bytes of this node.
            byte[][] expanded = SceneDocSerializer.ExpandLineBlob(entry.Blob, entry.Hash, theLayerID);
            // A failed or empty expansion returns null and leaves the container in place, so the
            // next call tries again.
            if (expanded == null || expanded.Length == 0) return null;
            if (itsLoadNodeLineCmdBytes == null) itsLoadNodeLineCmdBytes = new Dictionary<Guid, byte[][]>();
            // Caching the expanded array means later calls return it without expanding again.
            itsLoadNodeLineCmdBytes[theLayerID] = expanded;
            // The expanded array is indexed by identity to the container it came from, so a later
            // save of the untouched layer finds it through TryGetCachedLineBlob and writes the
            // original compressed bytes.
            StoreCachedLineBlob(expanded, entry);
            return expanded;
        }
        return null;
    }

    /// <summary>Store undecoded line containers. Incoming scenes are considered
    /// original, so the same arrays seed the serializer's incremental cache.</summary>
    public void SetLoadNodeLineBlobs(Dictionary<Guid, LineBlobCacheEntry> theBlobs, bool theWriteBackAsRead)
    {
        // A null or empty map changes nothing. With theWriteBackAsRead false, valid stays false
        // for every entry, so each container is expanded right away and none is kept in compressed
        // form.
        if (theBlobs == null || theBlobs.Count == 0) return;
        // Remembers the check result per entry instance, so an entry shared by several nodes is
        // hashed only once.
        Dictionary<LineBlobCacheEntry, bool> checkedBlobs = null;
        foreach (KeyValuePair<Guid, LineBlobCacheEntry> entry in theBlobs)
        {
            LineBlobCacheEntry stored = entry.Value;
            // Entries without a hash or a blob are skipped entirely.
            if (stored == null || stored.Hash == null || stored.Blob == null) continue;

            if (checkedBlobs == null) checkedBlobs = new Dictionary<LineBlobCacheEntry, bool>();
            bool valid = false;
            // TryGetValue sets valid from an earlier check of the same instance; the hash is
            // computed only when that instance has not been seen.
            if (theWriteBackAsRead && !checkedBlobs.TryGetValue(stored, out valid))
            {
                valid = HashesEqual(DeckBlobStore.ComputeHash(stored.Blob), stored.Hash);
                checkedBlobs[stored] = valid;
                if (!valid)
                    UnityEngine.Debug.LogWarning("[SceneDoc] Line blob " + DeckBlobStore.BytesToHex(stored.Hash) + " does not match its hash; expanding it at load instead of keeping the blob");
            }

            // A verified container is kept compressed and any expanded bytes for the node are
            // dropped, so GetStoredLineCmdBytes expands it lazily later.
            if (valid)
            {
                if (itsLoadNodeLineBlobs == null) itsLoadNodeLineBlobs = new Dictionary<Guid, LineBlobCacheEntry>(theBlobs.Count);
                itsLoadNodeLineBlobs[entry.Key] = stored;
                itsLoadNodeLineCmdBytes?.Remove(entry.Key);
            }
            else
            {
                // A container that fails its hash check, or any container when theWriteBackAsRead
                // is false, is expanded now; when expansion yields nothing, neither store changes
                // for that node.
                byte[][] expanded = SceneDocSerializer.ExpandLineBlob(stored.Blob, stored.Hash, entry.Key);
                if (expanded != null && expanded.Length > 0)
                {
                    if (itsLoadNodeLineCmdBytes == null) itsLoadNodeLineCmdBytes = new Dictionary<Guid, byte[][]>();
                    itsLoadNodeLineCmdBytes[entry.Key] = expanded;
                    itsLoadNodeLineBlobs?.Remove(entry.Key);
                }
            }
        }
    }

    public bool TryGetStoredLineBlob(Guid theLayerID, out LineBlobCacheEntry theEntry)
    {
        theEntry = null;
        return itsLoadNodeLineBlobs != null && itsLoadNodeLineBlobs.TryGetValue(theLayerID, out theEntry);
    }

    public bool HasExpandedStoredLineBytes(Guid theLayerID)
    {
        return itsLoadNodeLineCmdBytes != null && itsLoadNodeLineCmdBytes.ContainsKey(theLayerID);
    }

    // Reference identity is intentional: the exact loaded array proves that the
    // layer is byte-for-byte identical to its compressed container.
    public bool TryGetCachedLineBlob(byte[][] theStored, out LineBlobCacheEntry theEntry)
    {
        // Matches by reference only: an array with equal contents but a different identity finds
        // nothing.
        theEntry = null;
        return theStored != null && itsLineBlobCache != null && itsLineBlobCache.TryGetValue(theStored, out theEntry);
    }

    // Used when the incremental path compressed a modified layer. The array becomes
    // the new baseline for direct blob reuse on the next save.
    public void StoreCachedLineBlob(byte[][] theStored, byte[] theHash, byte[] theBlob, bool theHasInProgressLine)
    {
        // Missing array, hash or blob makes this a no-op.
        if (theStored == null || theHash == null || theBlob == null) return;
        StoreCachedLineBlob(theStored, new LineBlobCacheEntry { Hash = theHash, Blob = theBlob, HasInProgressLine = theHasInProgressLine });
    }

    private void StoreCachedLineBlob(byte[][] theStored, LineBlobCacheEntry theEntry)
    {
        // ConditionalWeakTable keeps an entry only while its key array is alive, so the index
        // shrinks as expanded arrays are collected.
        itsLineBlobCache ??= new ConditionalWeakTable<byte[][], LineBlobCacheEntry>();
        // Add throws when the key is already present, so an older entry for the same array is
        // removed first.
        itsLineBlobCache.Remove(theStored);
        itsLineBlobCache.Add(theStored, theEntry);
    }

    // Stamp of the line content of a layer, used to validate its cached container.
    public bool TryGetOwnLineContentStamp(Guid theLayerID, out OwnLineContentStamp theStamp)
    {
        // False for unknown ids and for nodes that are not layers; theStamp is then the default
        // value.
        theStamp = default;
        if (!itsNodes.TryGetValue(theLayerID, out Node node) || node is not Layer) return false;
        List<Guid> children = node.GetChildren();
        int lineLists = 0, commands = 0;
        // Start value of the hash; each line list then mixes two values in, each by XOR followed
        // by multiplication with a fixed 64-bit constant, wrapping on overflow.
        ulong hash = 14695981039346656037UL;
        for (int i = 0; i < children.Count; i++)
        {
            // Children without a command list add nothing to the counts or to the hash.
            if (!itsDatabase.TryGetValue(children[i], out List<TTDrawCommandBase> list)) continue;
            lineLists++; commands += list.Count;
            // The int hash codes are reinterpreted as uint before mixing. Mixing follows the
            // children's order, so the same lists in another order give a different hash.
            hash = unchecked((hash ^ (uint)children[i].GetHashCode()) * 1099511628211UL);
            hash = unchecked((hash ^ (uint)list.Count) * 1099511628211UL);
        }
        // A layer whose two line lists hold 3 and 5 commands yields LineLists 2 and Commands 8,
        // plus the hash of both ids and both counts.
        theStamp = new OwnLineContentStamp(lineLists, commands, hash);
        return true;
    }

    /// <summary>
    /// False when nothing is cached for the layer or the stamp no longer matches.
    /// </summary>
    public bool TryGetCachedOwnLineBlob(Guid theLayerID, OwnLineContentStamp theStamp, out LineBlobCacheEntry theEntry)
    {
        theEntry = null;
        if (itsOwnLineBlobCache == null || !itsOwnLineBlobCache.TryGetValue(theLayerID, out OwnLineBlobEntry cached)) return false;
        // A stale entry is removed at once, so the next StoreCachedOwnLineBlob starts fresh for
        // this layer.
        if (!cached.Stamp.Equals(theStamp))
        {
            itsOwnLineBlobCache.Remove(theLayerID);
            return false;
        }
        theEntry = cached.Blob;
        return true;
    }

    // Equal compressed containers produced identical bytes; surviving lines retain
    // one canonical array so repeated saves do not duplicate RAM.
    public LineBlobCacheEntry StoreCachedOwnLineBlob(Guid theLayerID, OwnLineContentStamp theStamp,
        byte[] theHash, byte[] theBlob, bool theHasInProgressLine)
    {
        // Returns null and caches nothing when the hash or blob is missing.
        if (theHash == null || theBlob == null) return null;
        itsOwnLineBlobCache ??= new Dictionary<Guid, OwnLineBlobEntry>();
        itsOwnLineBlobsByHash ??= new Dictionary<string, WeakReference<LineBlobCacheEntry>>();
        // Hex text of the hash keys the shared-entry index, since byte arrays compare by reference
        // in a dictionary.
        string key = DeckBlobStore.BytesToHex(theHash);
        LineBlobCacheEntry blob = null;
        // When a live entry with the same hash exists, it is reused, and the blob and in-progress
        // flag passed in are not stored.
        if (itsOwnLineBlobsByHash.TryGetValue(key, out WeakReference<LineBlobCacheEntry> reference))
            reference.TryGetTarget(out blob);
        if (blob == null)
        {
            // Dead weak references are pruned only once the index holds more than 64 keys and more
            // than twice as many keys as there are cached layers; with 70 keys and 30 layers, 70 >
            // 60 triggers a sweep.
            if (itsOwnLineBlobsByHash.Count > 64 && itsOwnLineBlobsByHash.Count > 2 * itsOwnLineBlobCache.Count)
            {
                // Keys are collected first and removed afterwards, since a Dictionary cannot be
                // changed while it is being enumerated.
                List<string> dead = new List<string>();
                foreach (KeyValuePair<string, WeakReference<LineBlobCacheEntry>> pair in itsOwnLineBlobsByHash)
                    if (!pair.Value.TryGetTarget(out _)) dead.Add(pair.Key);
                for (int i = 0; i < dead.Count; i++) itsOwnLineBlobsByHash.Remove(dead[i]);
            }
            blob = new LineBlobCacheEntry { Hash = theHash, Blob = theBlob, HasInProgressLine = theHasInProgressLine };
            itsOwnLineBlobsByHash[key] = new WeakReference<LineBlobCacheEntry>(blob);
        }
        // The layer's entry points at the shared instance, which keeps that instance alive for the
        // weak index.
        itsOwnLineBlobCache[theLayerID] = new OwnLineBlobEntry { Stamp = theStamp, Blob = blob };
        return blob;
    }

    /// <summary>
    /// Removes a cached own-line container whose layer content is about to change. theNodeID may be
    /// a layer or a line chain.
    /// </summary>
    private void InvalidateOwnLineBlob(Guid theNodeID)
    {
        // With no cached containers there is nothing to invalidate, and the database lookup is
        // skipped.
        if (itsOwnLineBlobCache == null || itsOwnLineBlobCache.Count == 0) return;
        itsOwnLineBlobCache.Remove(theNodeID);
        // A node without commands, or with an empty list, needs only the direct removal above.
        if (!itsDatabase.TryGetValue(theNodeID, out List<TTDrawCommandBase> commands) || commands.Count == 0) return;

        // Any line list member invalidates its layer.
        if (commands[0] is TTDrawCommandLineInit init) itsOwnLineBlobCache.Remove(init.itsLayerID);
        else if (commands[0].itsType == eDrawCommandType.eTTDrawCommandLineAddPoint ||
                 commands[0].itsType == eDrawCommandType.eTTDrawCommandLineFinish) itsOwnLineBlobCache.Clear();
    }

    // Mesh handles are shared and immutable; a matching content-hash blob can be
    // reused even when the layer guid changed.
    private bool TryGetMeshBlobKey(Guid theLayerID, out MeshBlobKey theKey)
    {
        // False when the layer is missing, not baked, has no meshes or holds any invalid handle;
        // only then can two layers match on handles alone.
        theKey = default;
        TTSceneGraphLayer layer = itsSceneGraph.GetSceneGraphNode(theLayerID) as TTSceneGraphLayer;
        if (layer == null || !layer.GetIsBaked()) return false;
        List<TTSceneGraphMesh> meshes = layer.GetMeshes();
        if (meshes.Count == 0) return false;
        MeshHandle[] handles = new MeshHandle[meshes.Count];
        for (int i = 0; i < handles.Length; i++)
        {
            handles[i] = meshes[i].GetHandle();
            if (!handles[i].IsValid) return false;
        }
        theKey = new MeshBlobKey(handles);
        return true;
    }

    /// <summary>
    /// Needs both the cache and a valid handle key; any failure leaves theHash null.
    /// </summary>
    public bool TryGetCachedMeshBlobHash(Guid theLayerID, out byte[] theHash)
    {
        theHash = null;
        return itsMeshBlobHashCache != null && TryGetMeshBlobKey(theLayerID, out MeshBlobKey key) &&
            itsMeshBlobHashCache.TryGetValue(key, out theHash);
    }

    /// <summary>
    /// Silently skipped for a null hash or a layer without a valid handle key.
    /// </summary>
    public void StoreCachedMeshBlobHash(Guid theLayerID, byte[] theHash)
    {
        if (theHash == null || !TryGetMeshBlobKey(theLayerID, out MeshBlobKey key)) return;
        itsMeshBlobHashCache ??= new Dictionary<MeshBlobKey, byte[]>();
        itsMeshBlobHashCache[key] = theHash;
    }

    /// <summary>
    /// Byte-by-byte comparison; a null on either side counts as unequal, even when both are null.
    /// </summary>
    private static bool HashesEqual(byte[] a, byte[] b)
    {
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// Builds fresh line commands for a cloned layer from the bytes stored for its id (expanding a
    /// compressed container first if needed); returns an empty list when nothing is stored.
    /// </summary>
    public List<TTDrawCommandBase> ExpandStoredLineBytesForLayer(Guid thePostCloneLayerID)
    {
        List<TTDrawCommandBase> collected = new List<TTDrawCommandBase>();
        byte[][] payloads = GetStoredLineCmdBytes(thePostCloneLayerID);
        if (payloads == null || payloads.Length == 0) return collected;

        for (int j = 0; j < payloads.Length; j++)
        {
            byte[] bytes = payloads[j];
            // Each payload is parsed on its own; empty payloads and payloads that parse to null
            // are skipped without affecting the others.
            if (bytes == null || bytes.Length == 0) continue;
            FileDataConverter converter = new FileDataConverter(bytes);
            List<TTDrawCommandBase> parsed = TTDrawCommandBase.BytesToCommands(converter);
            if (parsed == null) continue;
            collected.AddRange(parsed);
        }
        // Chain ids are replaced so the same stored bytes can be expanded for several clones
        // without two layers sharing a line id.
        RemapLineCommandsForLayer(collected, thePostCloneLayerID);
        return collected;
    }

    // Every line-chain guid gets a fresh one; AddPoint/LineFinish follow their LineInit.
    public static void RemapLineCommandsForLayer(List<TTDrawCommandBase> theCommands, Guid thePostCloneLayerID)
    {
        // A command whose chain has no LineInit earlier in the list keeps its old id. For Init A,
        // AddPoint A, Finish A all three end up on one new id G, and the LineInit now points at
        // thePostCloneLayerID.
        if (theCommands == null || theCommands.Count == 0) return;
        Dictionary<Guid, Guid> oldToNew = new Dictionary<Guid, Guid>();
        for (int j = 0; j < theCommands.Count; j++)
        {
            TTDrawCommandBase cmd = theCommands[j];
            Guid oldChain = cmd.GetNodeID();
            if (cmd is TTDrawCommandLineInit init)
            {
                Guid freshChain = Guid.NewGuid();
                oldToNew[oldChain] = freshChain;
                init.SetNodeID(freshChain);
                init.itsLayerID = thePostCloneLayerID;
                continue;
            }
            if (oldToNew.TryGetValue(oldChain, out Guid mappedChain))
                cmd.SetNodeID(mappedChain);
        }
    }

    // Bytes of a stored file, or null.
    public byte[] GetFile(string theFileID)
    {
        // A null id returns null here, since a Dictionary lookup with a null key throws.
        if (theFileID == null) return null;
        itsFiles.TryGetValue(theFileID, out byte[] bytes);
        return bytes;
    }

    /// <summary>
    /// Builds the mesh cache data for an existing baked layer: its meshes are
    /// serialized with vertices, colors and triangles.
    /// Null if the layer is gone or not baked.
    /// </summary>
    public MeshCacheSerializer.MeshCacheData BuildMeshCacheDataForLayer(Guid theLayerID)
    {
        // Returns null for a missing or unbaked layer; otherwise one mesh group per scene-graph
        // mesh, in the layer's mesh order.
        TTSceneGraphLayer layer = itsSceneGraph.GetSceneGraphNode(theLayerID) as TTSceneGraphLayer;
        if (layer == null || !layer.GetIsBaked()) return null;
        List<TTSceneGraphMesh> meshes = layer.GetMeshes();

        MeshCacheSerializer.CachedMeshGroup[] groups = new MeshCacheSerializer.CachedMeshGroup[meshes.Count];
        for (int i = 0; i < meshes.Count; i++)
        {
            UnityEngine.Mesh mesh = meshes[i].GetMesh();
            groups[i].IsEraser = meshes[i].GetIsEraser();
            groups[i].Vertices = mesh.vertices;
            Color32[] colors = mesh.colors32;
            // A mesh without vertex colors gets a default Color32 array of the vertex count, so
            // every group carries one color per vertex.
            groups[i].Colors = colors.Length > 0 ? colors : new Color32[mesh.vertexCount];
            groups[i].Triangles = mesh.triangles;
        }
        MeshCacheSerializer.CachedLayer cachedLayer = new MeshCacheSerializer.CachedLayer
        {
            OriginalLayerGuid = theLayerID, TemplateIndex = -1, MeshGroups = groups
        };
        // The result holds exactly one layer, keyed by the current layer id as its original guid.
        return new MeshCacheSerializer.MeshCacheData { Layers = new[] { cachedLayer } };
    }

    public void Initialize()
    {
        // Besides caching managers, this subscribes the handlers below to TTData, the deck list,
        // the static image-chosen event and the network client and server; every command path into
        // this class starts from one of these subscriptions.
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsCameraManager = Locator.Resolve<ICameraManager>();
        itsSceneGraphNodeManager = KGFAccessor.GetObject<TTSceneGraphNodeManager>();
        itsSceneGraphLayerManager = KGFAccessor.GetObject<TTSceneGraphLayerManager>();
        itsSceneGraphViewportManager = Locator.Resolve<IViewportManager>();
        itsSceneGraphEmptyManager = KGFAccessor.GetObject<TTSceneGraphEmptyManager>();
        itsSceneGraphImageManager = KGFAccessor.GetObject<TTSceneGraphImageManager>();
        itsSceneGraphAnimationManager = KGFAccessor.GetObject<TTSceneGraphAnimationManager>();
        itsAnimationManager = Locator.Resolve<IAnimationRecorder>();
        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventNewLayer += this.HandleEventGUIDataNewLayer;
        itsData.EventGroupSelectedLayers += this.HandleEventGroupSelectedLayers;
        itsData.EventUnGroupSelectedLayers += this.HandleEventUnGroupSelectedLayers;
        itsData.EventNodeDelete += this.HandleEventNodeDelete;
        itsDepthManager = Locator.Resolve<INodeDepthManager>();
        itsSnapShotManager = Locator.Resolve<ISnapshotManager>();

        itsDeckList = KGFAccessor.GetObject<TTDeckList>();
        itsDeckList.EventLoadCommands += this.HandleLoadCommands;

        TTController.EventImageChosen += this.HandleEventImageChosen;

        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
        itsNetworkClient.EventReceivedDrawCommand += this.HandleEventReceivedDrawCommand;
        itsNetworkClient.EventJoinedSession += this.HandleEventClientConnect;

        itsNetwork = Locator.Resolve<INetwork>();

        itsNetworkServer = KGFAccessor.GetObject<TTNetworkServer>();
        itsNetworkServer.EventReceivedClientConnect += this.HandleEventHostReceivedClientConnect;

        itsDisplayManager = Locator.Resolve<IDisplayManager>();
    }

    private void Start()
    {
        // Runs after Initialize has cached the managers.
        StartCoroutine(StartSystem());
    }

    private IEnumerator StartSystem()
    {
        // Waits one frame, so ClearDatabase runs after the first frame's updates; anything added
        // to the stores during that frame is dropped.
        yield return null;
        ClearDatabase();
    }

    /// <summary>
    /// Loads a deck tree and then replaces the selection with the whole loaded tree.
    /// </summary>
    private void HandleLoadCommands(Guid theRootCommandID, List<TTDrawCommandBase> theCommands, Vector2 thePositionWorld, TTDataStore.eLoadType theLoadType)
    {
        Guid wDeckRootID = this.LoadCommandsDeck(theRootCommandID, theCommands, thePositionWorld, theLoadType);
        TTSceneGraphNode wRootNode = itsSceneGraph.GetSceneGraphNode( wDeckRootID);

        // deselect all nodes and select the loaded tree
        itsSceneGraph.DeselectNodesSelected();
        // Selects the root and its descendants before the single SelectionChanged notification.
        itsSceneGraph.SetTreeSelected( wRootNode, true);
        itsSceneGraph.SelectionChanged();
    }

    /// <summary>
    /// With theNewIDs null, fresh ids are generated, the copy gets a new creation depth and depths
    /// are redistributed and synced; with given ids, the stored depth is kept and none of those
    /// steps run.
    /// </summary>
    public Guid LoadCommandsDuplicate(Guid theRootCommandID, List<TTDrawCommandBase> theCommands, out Dictionary<Guid, Guid> theDuplicatedNodeIDs, Dictionary<Guid, Guid> theNewIDs)
    {
        var sw = Stopwatch.StartNew();
        var cloneSw = new Stopwatch();
        // Writes the source nodes' current transforms into their commands so the clones start from
        // the present state.
        StoreCurrentNodeStates(theCommands);
        Guid newID;

        long cloneMs = 0, bakeMs = 0, cmdMs = 0;
        // EndBulkCreation runs in the finally below even if cloning throws.
        itsSceneGraph.BeginBulkCreation();
        try
        {
        cloneSw.Restart();
        List<TTDrawCommandBase> cloneCommands = CloneCommands(theRootCommandID, theCommands, out newID, out theDuplicatedNodeIDs, theNewIDs);
        cloneMs = cloneSw.ElapsedMilliseconds;
        bool wIsViewport = (itsSceneGraph.GetSceneGraphViewport(newID) != null);
        /* the new root only receives a creation depth if no ids were given */
        if (theNewIDs == null)
        {
            // The two true flags are passed here only; LoadCommandsDeck and new layers pass false.
            float newDepth = itsDepthManager.GetNewCreationDepth(wIsViewport, true, true);
            itsDepthManager.SetNodeDepth(newID, newDepth, false);
        }

        cloneSw.Restart();
        // Maps original node ids to clone ids; only layer pairs are acted on below.
        foreach (var kvp in theDuplicatedNodeIDs)
        {
            var origLayer = itsSceneGraph.GetSceneGraphLayer(kvp.Key);
            var cloneLayer = itsSceneGraph.GetSceneGraphLayer(kvp.Value);
            // Only baked originals that already hold meshes are copied this way; because the clone
            // now owns meshes, BakeReceivedTree in StopLoadingCommands skips it.
            if (origLayer != null && cloneLayer != null && origLayer.GetIsBaked() && origLayer.GetMeshes().Count > 0)
            {
                foreach (var mesh in origLayer.GetMeshes())
                {
                    // Layer clones have identical immutable vertices; share the handles instead of copying.
                    MeshHandle sharedHandle = MeshContentManager.Share(mesh.GetHandle());
                    // Each shared handle becomes a new mesh node with a fresh id under the clone
                    // layer.
                    itsSceneGraphLayerManager.CreateMesh(Guid.NewGuid(), kvp.Value, sharedHandle, true);
                }
                // Line nodes under the clone are parked in the scene graph's nirvana; their
                // commands stay in the database.
                foreach (var line in cloneLayer.GetLines())
                {
                    itsSceneGraph.MoveNodeToOrFromNirvana(line, itsSceneGraph.GetNirvana());
                }
                cloneLayer.SetIsBaked(true);
                cloneLayer.CalculateBounds();
                // Reapplying the layer's own color colors the newly attached meshes.
                cloneLayer.SetColor(cloneLayer.GetColor());  // colour the baked mesh like the original
            }
        }
        // Raised once after all layers instead of once per cloned mesh.
        itsSceneGraphLayerManager.EventBakeStateChanged?.Invoke();
        bakeMs = cloneSw.ElapsedMilliseconds;

        cloneSw.Restart();
        bool wIsNewRootNode = (theNewIDs != null);
        // Given ids are passed as the network flag, so StopLoadingCommands neither makes the copy
        // the current layer nor canonicalizes its layer positions.
        StopLoadingCommands(newID, wIsNewRootNode);
        cmdMs = cloneSw.ElapsedMilliseconds;
        // Writes the clones' resulting state, including bake flags, back into their commands.
        StoreCurrentNodeStates(cloneCommands);
        }
        finally { itsSceneGraph.EndBulkCreation(); }
        if (theNewIDs == null)
        {
            HashSet<Guid> wSortRoots = new HashSet<Guid>();
            wSortRoots.Add(newID);
            // Only nodes whose depth changed are returned, and only those are queued for network
            // depth sync.
            IReadOnlyList<TTSceneGraphNode> wUpdatedNodes = itsDepthManager.Redistribute(wSortRoots);
            foreach (TTSceneGraphNode wNode in wUpdatedNodes)
            {
                itsNetworkClient.EnqueueNodeSyncDepth(wNode);
            }
        }

        // Runs once after bulk creation has ended and before the snapshot is taken.
        TTLifecycle.TickAll();
        itsSnapShotManager.UpdateSnapshotForNode(newID);

        sw.Stop();
        UnityEngine.Debug.Log($"[LoadDuplicate] Total: {sw.ElapsedMilliseconds}ms | CloneCommands: {cloneMs}ms | MeshClone: {bakeMs}ms | Bake: {cmdMs}ms | Commands: {theCommands.Count}");

        return newID;
    }

    /// <summary>
    /// Order matters: the mesh-cache guid map must exist before StopLoadingCommands bakes, and the
    /// scene bundle is built after StoreCurrentNodeStates so peers receive the final transforms.
    /// </summary>
    public Guid LoadCommandsDeck(Guid theRootCommandID, List<TTDrawCommandBase> theCommands, Vector2 thePositionWorld, TTDataStore.eLoadType theLoadType)
    {
        var sw = Stopwatch.StartNew();
        var cloneSw = new Stopwatch();

        // Batch scene graph Transform reparenting for the duration of the load.
        itsSceneGraph.BeginBulkCreation();

        Guid newID;
        try
        {
        // Line commands are skipped if the layers take their meshes from the mesh cache.
        itsSkipAllLineCommands = itsLoadMeshCache != null;

        // itsSkipAllLineCommands is read by CloneCommands, so it is set just above, before cloning
        // starts.
        cloneSw.Restart();
        List<TTDrawCommandBase> cloneCommands = CloneCommands(theRootCommandID, theCommands, out newID, out Dictionary<Guid, Guid> wDuplicatedNodeIDs, null);
        // Point capacities were needed only while cloning created deferred lines.
        long cloneMs = cloneSw.ElapsedMilliseconds;
        itsLinePointCapacities = null;
        // Empties the caller's list; callers must not reuse it after this call.
        theCommands.Clear();
        // Release the memory of the source commands before baking.
        System.GC.Collect();

        // Hand the mesh cache its guid map before the bake.
        if (itsLoadMeshCache != null)
        {
            // Invert the clone map (original guid → new guid).
            Dictionary<Guid, Guid> wInverted = new Dictionary<Guid, Guid>(wDuplicatedNodeIDs.Count);
            // The clone map runs original id to new id, while BakeReceivedTree looks up by new
            // layer id. Original L1 cloned to N1 gives N1 → L1, so N1 finds the cached layer
            // recorded for L1.
            foreach (var kvp in wDuplicatedNodeIDs) wInverted[kvp.Value] = kvp.Key;
            itsLoadMeshCacheGuidMap = wInverted;
        }

        bool wIsViewport = (itsSceneGraph.GetSceneGraphViewport(newID) != null);
        // Both false: a deck root gets a plain creation depth even when it is a viewport.
        float newDepth = itsDepthManager.GetNewCreationDepth(wIsViewport, false, false);
        itsDepthManager.SetNodeDepth(newID, newDepth, false);

        cloneSw.Restart();
        // Not from the network, so the loaded root becomes the current layer and its layer
        // positions are canonicalized.
        StopLoadingCommands(newID, false);
        long bakeMs = cloneSw.ElapsedMilliseconds;

        // BakeReceivedTree already cleared this; setting it again covers a bake that returned
        // without reaching its end.
        itsPhantomLinesByLayer = null;
        itsData.SetGuiMode(TTData.eGuiMode.eAnimation, true);

        /* now we have to find out how big the loaded commands actually are and set the size of the root node accordingly */
        if (theLoadType == TTDataStore.eLoadType.eInsertAtPosition)
        {
            TTSceneGraphNode wNode = itsSceneGraph.GetSceneGraphNode(newID);
            // Scales the root to card size and places it at the drop point; needs bounds, which
            // StopLoadingCommands calculated.
            AdaptSizeToDeckCardSize(wNode, thePositionWorld);
        }

        /* for animating cards in, start from alpha 0 */
        itsSceneGraphNodeManager.SetNodeAlpha(newID, 0f);
        // Applies the zero alpha set just above to the root nodes.
        itsSceneGraph.UpdateAlphaOnRootNodes();

        // Captures the post-bake, post-placement state into the cloned commands that now sit in
        // the database.
        StoreCurrentNodeStates(cloneCommands);

        // Send the loaded tree to the connected clients
        cloneSw.Restart();
        long serMs = 0;
        // Sent only while connected and allowed to send as host; images are embedded in the bundle
        // since no separate file transfer is made.
        if (itsNetworkClient.GetIsConnected() && itsNetworkClient.GetSendPrerequisitesForHost())
        {
            byte[] wSceneBytes = BuildSceneSyncBundle(new[] { newID }, true);
            // The IP string is not used for routing when sending to all clients.
            SendCommandsAsBytesToClient(wSceneBytes, "no ip needed, send to all clients is true", true, true);
            serMs = cloneSw.ElapsedMilliseconds;
        }

        sw.Stop();
        UnityEngine.Debug.Log($"[LoadDeck] Total: {sw.ElapsedMilliseconds}ms | CloneCommands: {cloneMs}ms | Bake: {bakeMs}ms | Serialize: {serMs}ms | Commands: {theCommands.Count}");
        }
        finally { itsSceneGraph.EndBulkCreation(); }

        TTLifecycle.TickAll();

        // Texture2D uses Unity's null check, which also treats a destroyed texture as null.
        if (itsLoadDeckPreview != null)
        {
            // Seeding runs before UpdateSnapshotForNode, and clearing the field makes the preview
            // apply to this one load only.
            itsSnapShotManager.SeedSnapshotFromTexture(newID, itsLoadDeckPreview);
            itsLoadDeckPreview = null;
        }
        itsSnapShotManager.UpdateSnapshotForNode(newID);

        return newID;
    }

    /// <summary>
    /// Returns the index of the earliest LineInit whose chain has no LineFinish anywhere in the
    /// list, or 0 when every chain is closed. For Init A(0), Init B(1), Finish A(2), AddPoint B(3)
    /// only B stays open, so 1 is returned.
    /// </summary>
    public int FindIndexOfLastNotFinishedLine(List<TTDrawCommandBase> theDrawCommands)
    {
        // Allocated only when a LineInit appears; a repeated LineInit for the same chain replaces
        // its index.
        Dictionary<Guid, int> activeLines = null;
        for (int i = 0; i < theDrawCommands.Count; i++)
        {
            TTDrawCommandBase cmd = theDrawCommands[i];
            if (cmd.itsType == eDrawCommandType.eTTDrawCommandLineInit)
            {
                if (activeLines == null) activeLines = new Dictionary<Guid, int>();
                activeLines[cmd.GetNodeID()] = i;
            }
            else if (cmd.itsType == eDrawCommandType.eTTDrawCommandLineFinish)
            {
                // A LineFinish closes its chain wherever it sits in the list, even before the
                // chain's LineInit.
                activeLines?.Remove(cmd.GetNodeID());
            }
        }
        if (activeLines == null || activeLines.Count == 0) return 0;
        // Start index of the EARLIEST unclosed line: all commands before it are self-contained.
        int earliest = int.MaxValue;
        foreach (KeyValuePair<Guid, int> inProgressLine in activeLines)
            if (inProgressLine.Value < earliest) earliest = inProgressLine.Value;
        return earliest;
    }

    /// <summary>
    /// Applies a full scene sync: skips nodes this peer already has, stores lines of host-baked
    /// layers as deferred lines, processes the rest as load commands, replays realtime commands
    /// buffered meanwhile and finally bakes and redraws.
    /// </summary>
    public void LoadCommandsFromNetwork(List<TTDrawCommandBase> theDrawCommands)
    {
        var sw = Stopwatch.StartNew();
        // A peer that left a session keeps its nodes, so joining again sends them once more;
        // the nodes it has already are kept as they are (taken before PreAllocate lists them).
        // Lines get new IDs in each sync, so a line goes with its layer.
        HashSet<Guid> wKnownNodes = new HashSet<Guid>();
        // A node counts as known when it already has a command list, or when it is a line whose
        // layer was found known earlier in this same list, so a known layer's create command must
        // precede its lines.
        foreach (TTDrawCommandBase wCommand in theDrawCommands)
        {
            if (itsDatabase.ContainsKey(wCommand.GetNodeID()) || (wCommand is TTDrawCommandLineInit wLine && wKnownNodes.Contains(wLine.itsLayerID)))
                wKnownNodes.Add(wCommand.GetNodeID());
        }
        // FindAll builds a new list, so the caller's list is not filtered; every command of a
        // known node is dropped.
        theDrawCommands = theDrawCommands.FindAll(theCommand => !wKnownNodes.Contains(theCommand.GetNodeID()));

        // Keyed by the incoming ids, because network loads do not clone; this also sets
        // itsLinePointCapacities for the deferred lines below.
        PreAllocateForCommands(theDrawCommands, null);

        /* Identify all layers that were baked in the host environment */
        HashSet<Guid> wHostBakedLayers = null;
        for (int i = 0; i < theDrawCommands.Count; i++)
        {
            // The baked flag in the host's create command decides which layers are rebuilt by
            // baking instead of drawing each line live.
            if (theDrawCommands[i] is TTDrawCommandNodeCreateLayer wLayerCmd && wLayerCmd.itsIsBaked)
            {
                wHostBakedLayers ??= new HashSet<Guid>();
                wHostBakedLayers.Add(wLayerCmd.GetNodeID());
            }
        }

        /* Lines of baked layers are deferred: they are only stored, and the layer gets
         * baked once all commands have been received. */
        HashSet<Guid> wBakedLinesDeferred = null;
        Dictionary<Guid, TTPhantomLine> wPhantomLinesByID = null;
        // The deferral structures exist only when the host sent at least one baked layer;
        // otherwise every command takes the normal path.
        if (wHostBakedLayers != null)
        {
            wBakedLinesDeferred = new HashSet<Guid>();
            wPhantomLinesByID = new Dictionary<Guid, TTPhantomLine>();
            itsPhantomLinesByLayer = new Dictionary<Guid, List<TTPhantomLine>>();
        }

        // Bulk creation, the end of sync waiting and the replay all run in the finally block, even
        // if a command throws.
        itsSceneGraph.BeginBulkCreation();
        try
        {
            // commands of lines that are still being drawn are processed as live commands
            int wIndexOfLastNotFinishedLine = FindIndexOfLastNotFinishedLine(theDrawCommands);
            for (int wIndex = 0; wIndex < theDrawCommands.Count; wIndex++)
            {
                TTDrawCommandBase wCommand = theDrawCommands[wIndex];
                wCommand.SetIsLoadCommand(true);
                // From the earliest open line onward every command is processed live, so lines
                // still being drawn by the host continue as live lines; a return of 0 leaves all
                // commands as load commands.
                if (wIndex >= wIndexOfLastNotFinishedLine && wIndexOfLastNotFinishedLine != 0)
                {
                    wCommand.SetIsLoadCommand(false);
                }

                Guid wNodeID = wCommand.GetNodeID();
                if (wHostBakedLayers != null)
                {
                    if (wCommand.itsType == eDrawCommandType.eTTDrawCommandLineInit)
                    {
                        TTDrawCommandLineInit wInit = (TTDrawCommandLineInit)wCommand;
                        // Only lines of host-baked layers are deferred; lines of other layers fall
                        // through to AddDrawCommand.
                        if (wHostBakedLayers.Contains(wInit.itsLayerID))
                        {
                            wBakedLinesDeferred.Add(wNodeID);
                            // Needs the layer's create command to have been processed earlier in
                            // this list; the scene-graph layer must exist to hand out the next
                            // line depth.
                            float wLineDepth = itsSceneGraph.GetSceneGraphLayer(wInit.itsLayerID).ConsumeLineDepth();
                            int wCapacity = 0;
                            // Pre-counted points let the deferred line allocate its point storage
                            // once; unknown lines start with 0.
                            if (itsLinePointCapacities != null && itsLinePointCapacities.TryGetValue(wNodeID, out int wKnownCapacity))
                            {
                                wCapacity = wKnownCapacity;
                            }
                            TTPhantomLine wPhantom = new TTPhantomLine(wNodeID, wInit.itsHasStartEnding, wInit.itsBrush, wLineDepth, wCapacity);
                            wPhantomLinesByID[wNodeID] = wPhantom;
                            if (!itsPhantomLinesByLayer.TryGetValue(wInit.itsLayerID, out List<TTPhantomLine> wPhantomList))
                            {
                                wPhantomList = new List<TTPhantomLine>();
                                itsPhantomLinesByLayer[wInit.itsLayerID] = wPhantomList;
                            }
                            wPhantomList.Add(wPhantom);

                            // The itsNodes indexer throws if the layer is missing, so this also
                            // relies on the layer arriving before its lines.
                            Layer wLayer = itsNodes[wInit.itsLayerID] as Layer;
                            if (wLayer != null)
                            {
                                // Registering the chain as a layer child keeps it visible to
                                // GetNodeDrawCommands, the content stamp and layer deletion.
                                wLayer.AddChild(wNodeID);
                            }

                            if (!itsDatabase.TryGetValue(wNodeID, out List<TTDrawCommandBase> wInitList))
                            {
                                wInitList = new List<TTDrawCommandBase>();
                                itsDatabase[wNodeID] = wInitList;
                            }
                            wInitList.Add(wCommand);
                            // Skips ProcessCommand, so no scene-graph line object is built for a
                            // deferred line.
                            continue;
                        }
                    }

                    // Every later command of a deferred chain is only stored; AddPoints also feed
                    // the deferred line's point list.
                    if (wBakedLinesDeferred != null && wBakedLinesDeferred.Contains(wNodeID))
                    {
                        if (wCommand.itsType == eDrawCommandType.eTTDrawCommandLineAddPoint)
                        {
                            wPhantomLinesByID[wNodeID].itsPointCommands.Add((TTDrawCommandLineAddPoint)wCommand);
                        }
                        if (!itsDatabase.TryGetValue(wNodeID, out List<TTDrawCommandBase> wLineList))
                        {
                            wLineList = new List<TTDrawCommandBase>();
                            itsDatabase[wNodeID] = wLineList;
                        }
                        wLineList.Add(wCommand);
                        continue;
                    }
                }

                // Sent with theGotFromNetwork false, so these commands are not buffered even while
                // itsIsAwaitingSceneSync is still true.
                AddDrawCommand(wCommand, wCommand.GetIsLoadCommand(), false, false);
            }
        }
        finally
        {
            itsSceneGraph.EndBulkCreation();
            // Cleared before the replay so replayed commands are processed instead of being
            // buffered again.
            itsIsAwaitingSceneSync = false;
            ReplayBufferedSyncCommands();
        }

        // Capacities were counted for this load only.
        itsLinePointCapacities = null;
        // Full collection after the bulk load releases the source command data before baking.
        System.GC.Collect();

        // Layers that the mesh cache can provide
        HashSet<Guid> wCachedLayers = new HashSet<Guid>();
        // Network loads keep the incoming ids, so unless a guid map was set, layer ids are matched
        // to the cache's OriginalLayerGuid directly.
        if (itsLoadMeshCache != null && itsLoadMeshCache.Layers != null)
        {
            for (int i = 0; i < itsLoadMeshCache.Layers.Length; i++)
            {
                wCachedLayers.Add(itsLoadMeshCache.Layers[i].OriginalLayerGuid);
            }
        }

        // Bake only layers baked on the host and images provided by the cache
        HashSet<Guid> wBakeWhitelist = new HashSet<Guid>();
        // Only host-baked layers and image layers that the cache provides are baked; any other
        // layer keeps its live lines.
        for (int i = 0; i < theDrawCommands.Count; i++)
        {
            TTDrawCommandBase wCommand = theDrawCommands[i];
            if (wCommand is TTDrawCommandNodeCreateLayer wLayerCommand && wLayerCommand.itsIsBaked)
            {
                wBakeWhitelist.Add(wLayerCommand.GetNodeID());
            }
            else if (wCommand is TTDrawCommandNodeCreateImage wImageCommand && wCachedLayers.Contains(wImageCommand.GetNodeID()))
            {
                wBakeWhitelist.Add(wImageCommand.GetNodeID());
            }
        }

        // Runs over every root, not only the received ones; layers that already hold meshes or are
        // not in the whitelist are left as they are.
        BakeReceivedTree(itsSceneGraph.GetSceneGraphRootNodes(), wBakeWhitelist);

        List<TTSceneGraphNode> wRootNodes = itsSceneGraph.GetSceneGraphRootNodes();
        foreach (TTSceneGraphNode wRootNode in wRootNodes)
        {
            // Children are sorted by depth and bounds recalculated before snapshots are taken
            // below.
            TTSceneGraphNode.SortChildrenByDepth(wRootNode);
            wRootNode.CalculateBounds();
        }

        TTLifecycle.TickAll();

        foreach (TTSceneGraphNode wRootNode in wRootNodes)
        {
            itsSnapShotManager.UpdateSnapshotForNode(wRootNode.GetID());
        }

        // Forces the cached draw buffer and property views to refresh after the bulk change.
        CachedDrawBuffer.MarkDirtyImmediate();
        TTSceneGraphNode.PropertiesDirty = true;

        sw.Stop();

        int wLayersTotal = itsSceneGraph.GetSceneGraphLayersAsDepthsortedList().Count;
        int wLayersActive = 0;
        int wLayersWithMeshes = 0;
        // Diagnostic counts only: active layers and how many of them ended up with meshes.
        foreach (TTSceneGraphLayer wLayer in itsSceneGraph.GetSceneGraphLayersAsDepthsortedList())
        {
            if (wLayer.GetGameObject().activeInHierarchy)
            {
                wLayersActive++;
                if (wLayer.GetMeshes().Count > 0)
                {
                    wLayersWithMeshes++;
                }
            }
        }

        UnityEngine.Debug.Log($"[LoadCommandsFromNetwork] Total: {sw.ElapsedMilliseconds}ms | Commands: {theDrawCommands.Count} | BakedLayers: {(wHostBakedLayers != null ? wHostBakedLayers.Count : 0)} | PhantomLines: {(wPhantomLinesByID != null ? wPhantomLinesByID.Count : 0)} | LayersTotal: {wLayersTotal} | LayersActive: {wLayersActive} | LayersBakedWithMeshes: {wLayersWithMeshes}");
        UnityEngine.Debug.Log($"[TTNetDiag] SCENE SYNC RECEIVED: layers={wLayersTotal}, layersActive={wLayersActive}, lines={itsSceneGraph.GetSceneGraphLines().Count}, commands={theDrawCommands.Count}, pendingImages={itsPendingImageCreates.Count}, pendingGroups={itsPendingGroupCreates.Count}");
    }

    /// <summary>
    /// Bakes all layers below the given roots that have no meshes yet. Layers found in the
    /// mesh cache take their meshes from it, all others bake their lines.
    /// </summary>
    private void BakeReceivedTree(IReadOnlyList<TTSceneGraphNode> theBakeRoots, HashSet<Guid> theBakeWhitelist = null)
    {
        // Indexes the cached layers by original id; a later entry with the same id overwrites an
        // earlier one.
        Dictionary<Guid, MeshCacheSerializer.CachedLayer> wCachedLayers = null;
        if (itsLoadMeshCache != null)
        {
            wCachedLayers = new Dictionary<Guid, MeshCacheSerializer.CachedLayer>();
            foreach (MeshCacheSerializer.CachedLayer wCachedLayer in itsLoadMeshCache.Layers)
            {
                wCachedLayers[wCachedLayer.OriginalLayerGuid] = wCachedLayer;
            }
        }

        int wFromCacheCount = 0;
        int wBakedCount = 0;
        // layers sharing the same cached mesh groups share their mesh handles
        Dictionary<MeshCacheSerializer.CachedMeshGroup[], MeshHandle[]> wHandlesByGroups = null;

        // Suppresses per-layer bake-state events while looping; the flag is reset in finally, and
        // a single event follows the loop when anything was baked.
        TTSceneGraphLayerManager.SuppressBakeStateEvent = true;
        try
        {
            List<TTSceneGraphNode> wTree = new List<TTSceneGraphNode>();
            foreach (TTSceneGraphNode wRoot in theBakeRoots)
            {
                if (wRoot == null)
                {
                    continue;
                }

                wTree.Clear();
                // Fills wTree with the root's whole subtree; the list is reused across roots.
                itsSceneGraph.GetNodeTree(wRoot, ref wTree);
                foreach (TTSceneGraphNode wNode in wTree)
                {
                    TTSceneGraphLayer wLayer = wNode as TTSceneGraphLayer;
                    // Layers that already own meshes are skipped, which is how duplicates that
                    // share mesh handles avoid a second bake.
                    if (wLayer == null || wLayer.GetMeshes().Count > 0)
                    {
                        continue;
                    }
                    // Without a whitelist every meshless layer under the roots is baked.
                    if (theBakeWhitelist != null && !theBakeWhitelist.Contains(wLayer.GetID()))
                    {
                        continue;
                    }

                    Guid wCacheID = wLayer.GetID();
                    // Loads with a guid map translate the new layer id to the cache's original id
                    // before the lookup.
                    if (itsLoadMeshCacheGuidMap != null && itsLoadMeshCacheGuidMap.TryGetValue(wCacheID, out Guid wOriginalID))
                    {
                        wCacheID = wOriginalID;
                    }

                    if (wCachedLayers != null && wCachedLayers.TryGetValue(wCacheID, out MeshCacheSerializer.CachedLayer wCached))
                    {
                        if (wHandlesByGroups == null)
                        {
                            wHandlesByGroups = new Dictionary<MeshCacheSerializer.CachedMeshGroup[], MeshHandle[]>(MeshGroupsReferenceComparer.Instance);
                        }

                        // A layer pointing at a group array already built in this bake gets shared
                        // copies of those handles instead of new meshes. For layers A, B, C where
                        // A and C reference the same array of 2 groups, A builds 2 meshes from
                        // data, C gets 2 shared handles and B builds its own.
                        if (wHandlesByGroups.TryGetValue(wCached.MeshGroups, out MeshHandle[] wHandles))
                        {
                            for (int i = 0; i < wHandles.Length; i++)
                            {
                                itsSceneGraphLayerManager.CreateMesh(Guid.NewGuid(), wLayer.GetID(), MeshContentManager.Share(wHandles[i]), true);
                            }
                        }
                        else
                        {
                            // First use of this group array: one mesh per group is created from
                            // the cached vertices, colors and triangles, and the handles are
                            // recorded for later layers.
                            wHandles = new MeshHandle[wCached.MeshGroups.Length];
                            for (int i = 0; i < wHandles.Length; i++)
                            {
                                MeshCacheSerializer.CachedMeshGroup wGroup = wCached.MeshGroups[i];
                                wHandles[i] = itsSceneGraphLayerManager.CreateMeshFromCacheData(wLayer.GetID(), wGroup.Vertices, wGroup.Colors, wGroup.Triangles, wGroup.IsEraser);
                            }
                            wHandlesByGroups[wCached.MeshGroups] = wHandles;
                        }

                        wLayer.SetIsBaked(true);
                        wLayer.CalculateBounds();
                        // Reapplying the layer's own color colors the new meshes.
                        wLayer.SetColor(wLayer.GetColor());
                        // Keys the cache's blob hash by the layer's new handles, so a later save
                        // can find the hash for these meshes without recomputing it.
                        StoreCachedMeshBlobHash(wLayer.GetID(), wCached.BlobHash);
                        wFromCacheCount++;
                    }
                    else
                    {
                        // No cached meshes for this layer, so its lines are baked into meshes.
                        itsSceneGraphLayerManager.BakeLinesToMeshInLayer(wLayer.GetID(), true, true, false);
                        wBakedCount++;
                    }

                    // The layer is done, so its deferred lines are dropped.
                    itsPhantomLinesByLayer?.Remove(wLayer.GetID());
                }
            }
        }
        finally
        {
            TTSceneGraphLayerManager.SuppressBakeStateEvent = false;
        }

        // Redraw work is skipped when nothing was baked or taken from the cache.
        if (wFromCacheCount > 0 || wBakedCount > 0)
        {
            itsSceneGraphLayerManager.EventBakeStateChanged?.Invoke();
            CachedDrawBuffer.RebuildImmediate();
        }

        if (wFromCacheCount > 0)
        {
            UnityEngine.Debug.Log($"[BakeReceivedTree] cache={wFromCacheCount} baked={wBakedCount}");
        }

        // Clearing these makes a mesh cache, guid map, skip flag and deferred lines apply to one
        // bake only; the next load must set them again.
        itsLoadMeshCache = null;
        itsLoadMeshCacheGuidMap = null;
        itsSkipAllLineCommands = false;
        itsPhantomLinesByLayer = null;
    }

    /// <summary>
    /// Completes a load under one root: bakes its subtree, sorts every root's children by depth and
    /// recalculates bounds.
    /// </summary>
    private void StopLoadingCommands(Guid theRootNodeID, bool theIsFromNetwork = false)
    {
        TTSceneGraphNode wRootNode = itsSceneGraph.GetSceneGraphNode(theRootNodeID);
        // No whitelist here: every meshless layer under this root is baked, from the cache when it
        // has the layer.
        BakeReceivedTree(new TTSceneGraphNode[] { wRootNode });

        // Network loads leave the local current layer unchanged.
        if (!theIsFromNetwork)
        {
            itsData.SetCurrentLayerID(theRootNodeID);
        }

        // Every root is re-sorted, not only the loaded one.
        foreach (TTSceneGraphNode wNode in itsSceneGraph.GetSceneGraphRootNodes())
        {
            TTSceneGraphNode.SortChildrenByDepth(wNode);
        }

        wRootNode.CalculateBounds();

        if (!theIsFromNetwork)
        {
            // Layer positions are canonicalized only for local loads, and bounds are recalculated
            // since positions changed.
            CanonicalizeLayersInTree(wRootNode);
            wRootNode.CalculateBounds();
        }
    }

    /// <summary>
    /// Recursion stops at the first layer on each path; only non-layer nodes are descended into.
    /// </summary>
    private static void CanonicalizeLayersInTree(TTSceneGraphNode theNode)
    {
        TTSceneGraphLayer wLayer = theNode as TTSceneGraphLayer;
        if (wLayer != null)
        {
            wLayer.CanonicalizePosition();
            return;
        }

        List<TTSceneGraphNode> wChildren = theNode.GetChildNodes();
        for (int i = 0; i < wChildren.Count; i++)
        {
            CanonicalizeLayersInTree(wChildren[i]);
        }
    }

    /// <summary>
    /// Scales the node to the size of a deck card, based on the 1536 pixel card resolution,
    /// and moves it to the given position.
    /// </summary>
    private void AdaptSizeToDeckCardSize(TTSceneGraphNode theNode, Vector2 thePositionWorld)
    {
        // GetBounds().Value throws when the node has no bounds, so bounds must have been
        // calculated first.
        Bounds wBounds = theNode.GetBounds().Value;
        float wMaxSize = wBounds.size.y;
        if (wBounds.size.x > wMaxSize)
        {
            wMaxSize = wBounds.size.x;
        }

        float wCardResolution = 1536f;
        float wCardSizeFactor = 120f / wCardResolution;
        // With orthographic size 5, bounds 10 × 4 and local scale 1: factor 120 / 1536 = 0.078125,
        // so scale = 5 × 2 × 0.078125 / 10 × 1 = 0.078125, and the larger side spans 0.78125 world
        // units.
        float wScale = itsCameraManager.GetCameraGraphics().GetCamera().orthographicSize * 2f * wCardSizeFactor / wMaxSize * theNode.GetScaleLocal();

        theNode.SetScaleLocal(wScale);
        // The point passed in is set as the node's local position.
        theNode.SetPositionLocal(thePositionWorld, true);
    }

    /// <summary>
    /// Writes the current state of the scene graph nodes into their create and
    /// animation commands and collects layers with corrupt data.
    /// </summary>
    public List<TTDrawCommandBase> StoreCurrentNodeStates(List<TTDrawCommandBase> theCommands)
    {
        // Changes the given command objects in place and returns the same list; the corrupt list
        // from any earlier call is cleared first.
        itsCorruptLayers.Clear();

        foreach (TTDrawCommandBase wCommand in theCommands)
        {
            // Line commands carry no node state and are left as they are.
            if (wCommand.itsType == eDrawCommandType.eTTDrawCommandLineAddPoint ||
                wCommand.itsType == eDrawCommandType.eTTDrawCommandLineFinish ||
                wCommand.itsType == eDrawCommandType.eTTDrawCommandLineInit)
            {
                continue;
            }

            Guid wNodeID = wCommand.GetNodeID();
            // Commands of nodes missing from the scene graph, such as pending images, are skipped.
            TTSceneGraphNode wNode = itsSceneGraph.HasSceneGraphNode(wNodeID) ? itsSceneGraph.GetSceneGraphNode(wNodeID) : null;
            if (wNode == null)
            {
                continue;
            }

            if (wCommand is TTDrawCommandAnimationAdd wAnimationCommand)
            {
                TTSceneGraphAnimations wAnimations = wNode.GetNodeAnimations();
                // Playback state is copied only when the node has animations and the animation id
                // still resolves.
                if (wAnimations != null && wAnimations.GetAnimations().Count != 0)
                {
                    TTSceneGraphAnimation wAnimation = itsSceneGraph.GetSceneGraphAnimation(wAnimationCommand.itsAnimationID);
                    if (wAnimation != null)
                    {
                        wAnimationCommand.itsAnimationCreateTime = wAnimation.GetAnimationTimeCurrent();
                        wAnimationCommand.itsAnimationTimeOffset = wAnimation.GetAnimationTimeOffset();
                        wAnimationCommand.itsIsPaused = wAnimation.GetIsPaused();
                        wAnimationCommand.itsAnimationSpeedLocal = wAnimation.GetAnimationSpeedLocal();
                        wAnimationCommand.itsLinearAnimationStrength = wAnimation.GetLinearAnimationStrength();
                    }
                }
            }

            if (wCommand is TTDrawCommandNodeCreate wCreateCommand)
            {
                // Every create command receives the node's local transform, depth, alpha and
                // animation speed.
                wCreateCommand.itsPosition = (Vector3)wNode.GetPositionLocal();
                wCreateCommand.itsScale = wNode.GetScaleLocal();
                wCreateCommand.itsRotation = wNode.GetRotationLocal();
                wCreateCommand.itsDepth = wNode.GetDepth();
                wCreateCommand.itsAlpha = wNode.GetAlphaLocal();
                wCreateCommand.itsAnimationSpeed = wNode.GetAnimationSpeedLocal();
            }

            if (wCommand is TTDrawCommandNodeCreateGroup wGroupCommand)
            {
                wGroupCommand.itsIsFavourite = wNode.GetIsFavourite();
            }

            if (wCommand is TTDrawCommandNodeCreateLayer wLayerCommand)
            {
                TTSceneGraphLayer wLayer = wNode as TTSceneGraphLayer;
                if (wLayer == null)
                {
                    // A layer create command whose node is not a layer is left after the transform
                    // update; the checks further down are skipped for it.
                    continue;
                }

                wLayerCommand.itsIsFavourite = wNode.GetIsFavourite();
                wLayerCommand.itsIsBaked = wLayer.GetIsBaked();

                // Only baked layers are checked: a baked layer with no line data in the database,
                // no images and no meshes is recorded as corrupt.
                if (wLayer.GetIsBaked() && itsNodes.TryGetValue(wNodeID, out Node wDataNode))
                {
                    List<Guid> wChildren = wDataNode.GetChildren();
                    bool wHasLineData = false;
                    int wChildrenInDatabase = 0;
                    for (int i = 0; i < wChildren.Count; i++)
                    {
                        if (itsDatabase.ContainsKey(wChildren[i]))
                        {
                            wHasLineData = true;
                            wChildrenInDatabase++;
                        }
                    }

                    bool wHasImages = wLayer.GetImages().Count > 0;
                    bool wHasMeshes = wLayer.GetMeshes().Count > 0;
                    if (!wHasLineData && !wHasImages && !wHasMeshes)
                    {
                        itsCorruptLayers.Add((wNodeID, "baked layer with no line data and no images " +
                            $"(children={wChildren.Count}, inDb={wChildrenInDatabase}, meshes={wLayer.GetMeshes().Count})"));
                    }
                }
            }

            if (wCommand is TTDrawCommandNodeCreateImage wImageCommand)
            {
                wImageCommand.itsIsFavourite = wNode.GetIsFavourite();
            }

            if (wCommand is TTDrawCommandNodeCreateViewport wViewportCommand)
            {
                // Viewport commands take the global canvas settings, not values read from the
                // node.
                wViewportCommand.itsCanvasWidth = TTGlobals.GetSettingCanvasResolution();
                wViewportCommand.itsCanvasAspect = TTGlobals.GetSettingCanvasAspect();
            }
        }

        return theCommands;
    }

    /// <summary>
    /// Clones the commands with new node ids (or the given ones) and processes the clones.
    /// Lines of baked layers are only stored, they get their meshes when the layer is baked.
    /// </summary>
    public List<TTDrawCommandBase> CloneCommands(Guid theRootCommandID, List<TTDrawCommandBase> theCommands, out Guid theCloneRootID, out Dictionary<Guid, Guid> theNodeIDsNew, Dictionary<Guid, Guid> theNewIDs = null)
    {
        // Two passes: the first assigns a new id to every referenced id (nodes, animations and
        // recording nodes, images, animations) and notes baked layers; the second clones and
        // stores or processes each command. With theNewIDs given, every such id must be in it, or
        // the indexer throws.
        List<TTDrawCommandBase> wClonedCommands = new List<TTDrawCommandBase>(theCommands.Count);
        theNodeIDsNew = new Dictionary<Guid, Guid>(theCommands.Count / 4);
        HashSet<Guid> wBakedLayers = new HashSet<Guid>();
        HashSet<Guid> wDeferredLines = new HashSet<Guid>();
        HashSet<Guid> wSkippedLines = new HashSet<Guid>();
        Dictionary<Guid, TTPhantomLine> wPhantomLinesByID = new Dictionary<Guid, TTPhantomLine>();
        // Replaced on every clone; BakeReceivedTree reads and then clears it.
        itsPhantomLinesByLayer = new Dictionary<Guid, List<TTPhantomLine>>();

        // The root is mapped before the loop.
        theNodeIDsNew[theRootCommandID] = theNewIDs != null ? theNewIDs[theRootCommandID] : Guid.NewGuid();

        // generate the new ids
        for (int wIndex = 0; wIndex < theCommands.Count; wIndex++)
        {
            TTDrawCommandBase wCommand = theCommands[wIndex];
            Guid wNodeID = wCommand.GetNodeID();
            // A node id keeps the first new id it was given, so all commands of one node share it.
            if (!theNodeIDsNew.ContainsKey(wNodeID))
            {
                theNodeIDsNew[wNodeID] = theNewIDs != null ? theNewIDs[wNodeID] : Guid.NewGuid();
            }

            // AddPoints carry only their chain id, which was mapped above.
            if (wCommand.itsType == eDrawCommandType.eTTDrawCommandLineAddPoint)
            {
                continue;
            }

            if (wCommand is TTDrawCommandNodeCreate wCreateCommand)
            {
                Guid wAnimationsNodeID = wCreateCommand.GetAnimationsNodeID();
                Guid wRecordingNodeID = wCreateCommand.GetRecordingNodeID();
                if (theNewIDs != null)
                {
                    theNodeIDsNew[wAnimationsNodeID] = theNewIDs[wAnimationsNodeID];
                    theNodeIDsNew[wRecordingNodeID] = theNewIDs[wRecordingNodeID];
                }
                else
                {
                    theNodeIDsNew[wAnimationsNodeID] = Guid.NewGuid();
                    theNodeIDsNew[wRecordingNodeID] = Guid.NewGuid();
                }

                // Baked layers are noted so their lines can be deferred in the second pass.
                if (wCommand is TTDrawCommandNodeCreateLayer wLayerCommand && wLayerCommand.itsIsBaked)
                {
                    wBakedLayers.Add(wNodeID);
                }
            }

            if (wCommand is TTDrawCommandNodeCreateImage wImageCommand)
            {
                Guid wImageID = wImageCommand.GetImageID();
                theNodeIDsNew[wImageID] = theNewIDs != null ? theNewIDs[wImageID] : Guid.NewGuid();
            }

            if (wCommand is TTDrawCommandAnimationAdd wAnimationCommand)
            {
                Guid wAnimationID = wAnimationCommand.itsAnimationID;
                theNodeIDsNew[wAnimationID] = theNewIDs != null ? theNewIDs[wAnimationID] : Guid.NewGuid();
            }
        }

        // stored line bytes follow their nodes
        if (itsLoadNodeLineCmdBytes != null)
        {
            // Stored bytes are also recorded under the new id, and the old key is kept, so
            // ExpandStoredLineBytesForLayer works with the clone's layer id.
            foreach (KeyValuePair<Guid, Guid> wPair in theNodeIDsNew)
            {
                if (itsLoadNodeLineCmdBytes.TryGetValue(wPair.Key, out byte[][] wBytes))
                {
                    itsLoadNodeLineCmdBytes[wPair.Value] = wBytes;
                }
            }
        }

        if (itsLoadNodeLineBlobs != null)
        {
            foreach (KeyValuePair<Guid, Guid> wPair in theNodeIDsNew)
            {
                if (itsLoadNodeLineBlobs.TryGetValue(wPair.Key, out LineBlobCacheEntry wBlob))
                {
                    // Same for compressed containers: the entry object is shared under both ids.
                    itsLoadNodeLineBlobs[wPair.Value] = wBlob;
                }
            }
        }

        // Each new id's text form is computed once, since SetNodeID takes both forms and a node
        // can have thousands of point commands.
        Dictionary<Guid, string> wIDStrings = new Dictionary<Guid, string>(theNodeIDsNew.Count);
        foreach (KeyValuePair<Guid, Guid> wPair in theNodeIDsNew)
        {
            wIDStrings[wPair.Value] = wPair.Value.ToString();
        }

        // Runs with the full id map, so lists and capacities are keyed by new ids.
        PreAllocateForCommands(theCommands, theNodeIDsNew);

        for (int wIndex = 0; wIndex < theCommands.Count; wIndex++)
        {
            TTDrawCommandBase wCommand = theCommands[wIndex];
            Guid wNewID = theNodeIDsNew[wCommand.GetNodeID()];

            // With the skip flag every AddPoint is dropped; otherwise only points of lines skipped
            // earlier in this pass are dropped.
            if (wCommand.itsType == eDrawCommandType.eTTDrawCommandLineAddPoint &&
                (itsSkipAllLineCommands || wSkippedLines.Contains(wNewID)))
            {
                continue;
            }

            // The clone takes its new id in both forms and is marked as a load command.
            TTDrawCommandBase wClone = wCommand.GetShallowCopy();
            wClone.SetNodeID(wIDStrings[wNewID], wNewID);
            wClone.SetIsLoadCommand(true);

            if (wCommand.itsType == eDrawCommandType.eTTDrawCommandLineAddPoint)
            {
                // Points of deferred lines are only stored and fed to the deferred line; other
                // points are processed at once.
                if (wPhantomLinesByID.TryGetValue(wNewID, out TTPhantomLine wPhantomOfPoint))
                {
                    if (!itsDatabase.TryGetValue(wNewID, out List<TTDrawCommandBase> wPointList))
                    {
                        wPointList = new List<TTDrawCommandBase>();
                        itsDatabase[wNewID] = wPointList;
                    }
                    wPointList.Add(wClone);
                    wPhantomOfPoint.itsPointCommands.Add((TTDrawCommandLineAddPoint)wClone);
                }
                else
                {
                    AddDrawCommandForLoad(wClone, wNewID);
                }
                wClonedCommands.Add(wClone);
                continue;
            }

            if (wClone is TTDrawCommandNodeCreate wCreateClone)
            {
                wCreateClone.SetAnimationsNodeID(theNodeIDsNew[wCreateClone.GetAnimationsNodeID()]);
                wCreateClone.SetRecordingNodeID(theNodeIDsNew[wCreateClone.GetRecordingNodeID()]);
            }

            if (wClone is TTDrawCommandNodeCreateImage wImageClone)
            {
                wImageClone.SetImageID(theNodeIDsNew[wImageClone.GetImageID()]);
            }

            // The clone's animation id is looked up from the source command and mapped.
            if (wClone.itsType == eDrawCommandType.eTTDrawCommandAnimationAdd)
            {
                TTDrawCommandAnimationAdd wAnimationCommand = (TTDrawCommandAnimationAdd)wCommand;
                ((TTDrawCommandAnimationAdd)wClone).itsAnimationID = theNodeIDsNew[wAnimationCommand.itsAnimationID];
            }

            // The clone's LineInit is pointed at the new id of its layer.
            if (wClone.itsType == eDrawCommandType.eTTDrawCommandLineInit)
            {
                TTDrawCommandLineInit wLineCommand = (TTDrawCommandLineInit)wCommand;
                ((TTDrawCommandLineInit)wClone).itsLayerID = theNodeIDsNew[wLineCommand.itsLayerID];
            }

            if (wClone.itsType == eDrawCommandType.eTTDrawCommandNodeCreateGroup)
            {
                TTDrawCommandNodeCreateGroup wGroupClone = (TTDrawCommandNodeCreateGroup)wClone;
                // Sub-object ids are rewritten in the clone's array; an id missing from the map is
                // logged, and the indexer that follows then throws.
                if (wGroupClone.itsSubObjects != null)
                {
                    for (int wSubIndex = 0; wSubIndex < wGroupClone.itsSubObjects.Length; wSubIndex++)
                    {
                        Guid wSubObject = wGroupClone.itsSubObjects[wSubIndex];
                        if (!theNodeIDsNew.ContainsKey(wSubObject))
                        {
                            UnityEngine.Debug.LogError("No new id for guid: " + wSubObject.ToString());
                        }
                        wGroupClone.itsSubObjects[wSubIndex] = theNodeIDsNew[wSubObject];
                    }
                }
            }

            if (wCommand.itsType == eDrawCommandType.eTTDrawCommandLineInit)
            {
                TTDrawCommandLineInit wInit = (TTDrawCommandLineInit)wCommand;
                // With the skip flag set, line chains are dropped entirely because the layers will
                // take their meshes from the mesh cache.
                if (itsSkipAllLineCommands)
                {
                    wSkippedLines.Add(wNewID);
                    continue;
                }

                // Lines of a baked layer are deferred: the chain becomes a child of the new layer
                // and a deferred line is created instead of a scene-graph line.
                if (wBakedLayers.Contains(wInit.itsLayerID))
                {
                    wDeferredLines.Add(wNewID);
                    Guid wNewLayerID = theNodeIDsNew[wInit.itsLayerID];
                    (itsNodes[wNewLayerID] as Layer).AddChild(wNewID);
                    // Needs the new layer to exist already, so its create command must come before
                    // its lines.
                    float wLineDepth = itsSceneGraph.GetSceneGraphLayer(wNewLayerID).ConsumeLineDepth();
                    int wCapacity = 0;
                    // Capacity comes from PreAllocateForCommands; 0 when no points were counted.
                    if (itsLinePointCapacities != null && itsLinePointCapacities.TryGetValue(wNewID, out int wKnownCapacity))
                    {
                        wCapacity = wKnownCapacity;
                    }
                    TTDrawCommandLineInit wInitClone = (TTDrawCommandLineInit)wClone;
                    TTPhantomLine wPhantom = new TTPhantomLine(wNewID, wInitClone.itsHasStartEnding, wInitClone.itsBrush, wLineDepth, wCapacity);
                    wPhantomLinesByID[wNewID] = wPhantom;
                    if (!itsPhantomLinesByLayer.TryGetValue(wNewLayerID, out List<TTPhantomLine> wPhantomList))
                    {
                        wPhantomList = new List<TTPhantomLine>();
                        itsPhantomLinesByLayer[wNewLayerID] = wPhantomList;
                    }
                    wPhantomList.Add(wPhantom);
                }
            }

            // Skipped chains are neither stored nor returned.
            if (!wSkippedLines.Contains(wNewID))
            {
                // Deferred chains are only stored; every other clone is stored and processed as a
                // load command.
                if (wDeferredLines.Contains(wNewID))
                {
                    if (!itsDatabase.TryGetValue(wNewID, out List<TTDrawCommandBase> wLineList))
                    {
                        wLineList = new List<TTDrawCommandBase>();
                        itsDatabase[wNewID] = wLineList;
                    }
                    wLineList.Add(wClone);
                }
                else
                {
                    AddDrawCommandForLoad(wClone, wNewID);
                }
                wClonedCommands.Add(wClone);
            }
        }

        theCloneRootID = theNodeIDsNew[theRootCommandID];
        return wClonedCommands;
    }

    /// <summary>
    /// Counts the commands per node, so the database lists and the line point
    /// capacities can be allocated up front.
    /// </summary>
    private void PreAllocateForCommands(List<TTDrawCommandBase> theCommands, Dictionary<Guid, Guid> theNodeIDsNew)
    {
        // Counts commands per node and points per line in one pass, so database lists and
        // deferred-line point storage can be sized up front. For CreateLayer L, Init A, AddPoint
        // A, AddPoint A, Finish A: L gets a list of 1, A a list of 4, capacity A = 2, and one
        // layer is preallocated.
        Dictionary<Guid, Counter> wCommandCounts = new Dictionary<Guid, Counter>(theNodeIDsNew != null ? theNodeIDsNew.Count : theCommands.Count / 4);
        Dictionary<Guid, Counter> wPointCounts = new Dictionary<Guid, Counter>();
        int wLayerCount = 0;

        for (int wIndex = 0; wIndex < theCommands.Count; wIndex++)
        {
            if (theCommands[wIndex].itsType == eDrawCommandType.eTTDrawCommandNodeCreateLayer)
            {
                wLayerCount++;
            }

            Guid wNodeID = theCommands[wIndex].GetNodeID();
            // With an id map, counts are keyed by the new ids.
            if (theNodeIDsNew != null)
            {
                wNodeID = theNodeIDsNew[wNodeID];
            }

            if (!wCommandCounts.TryGetValue(wNodeID, out Counter wCommandCounter))
            {
                wCommandCounts[wNodeID] = wCommandCounter = new Counter();
            }
            wCommandCounter.value++;

            if (theCommands[wIndex].itsType == eDrawCommandType.eTTDrawCommandLineAddPoint)
            {
                if (!wPointCounts.TryGetValue(wNodeID, out Counter wPointCounter))
                {
                    wPointCounts[wNodeID] = wPointCounter = new Counter();
                }
                wPointCounter.value++;
            }
        }

        foreach (KeyValuePair<Guid, Counter> wPair in wCommandCounts)
        {
            // TryAdd keeps any list already present, so a node loaded again is not replaced by an
            // empty list.
            itsDatabase.TryAdd(wPair.Key, new List<TTDrawCommandBase>(wPair.Value.value));
        }

        Dictionary<Guid, int> wCapacities = new Dictionary<Guid, int>(wPointCounts.Count);
        foreach (KeyValuePair<Guid, Counter> wPair in wPointCounts)
        {
            wCapacities[wPair.Key] = wPair.Value.value;
        }
        // Replaces any capacities from an earlier load.
        itsLinePointCapacities = wCapacities;

        itsSceneGraph.PreAllocate(wLayerCount);
    }

    public bool GetNodeIsGroup(Guid theNodeID)
    {
        return GetNode(theNodeID) is Group;
    }

    public List<TTSceneGraphNode> GetSelectedRootNodeIDsAtStart()
    {
        return itsRootNodesSelectedAtStart;
    }

    /// <summary>
    /// Captures the selected root nodes before a tool script runs.
    /// </summary>
    public void SaveSelectedRootNodeIDsAtStart()
    {
        itsRootNodesSelectedAtStart.Clear();
        itsRootNodesSelectedAtStart.AddRange(itsSceneGraph.GetSceneGraphRootNodesSelected());
    }

    /// <summary>
    /// A selection-changed notification is sent only if the selected root set differs from the one
    /// saved at the start.
    /// </summary>
    public void CompareSelectedRootNodeIDsAtEnd()
    {
        // check whether the selection changed during the tool script
        if (!CompareLists(itsSceneGraph.GetSceneGraphRootNodesSelected(), itsRootNodesSelectedAtStart))
        {
            itsSceneGraph.SelectionChanged();
        }
    }


    /// <summary>
    /// Equal counts, then every item of each list must be contained in the other; order does not
    /// matter, and each Contains call scans the list.
    /// </summary>
    public static bool CompareLists(List<Guid> theList1, List<Guid> theList2)
    {
        if (theList1.Count != theList2.Count)
        {
            return false;
        }

        foreach (Guid wID in theList1)
        {
            if (!theList2.Contains(wID))
            {
                return false;
            }
        }

        foreach (Guid wID in theList2)
        {
            if (!theList1.Contains(wID))
            {
                return false;
            }
        }

        return true;
    }

    public static bool CompareLists(List<TTSceneGraphNode> theList1, List<TTSceneGraphNode> theList2)
    {
        if (theList1.Count != theList2.Count)
        {
            return false;
        }

        foreach (TTSceneGraphNode wID in theList1)
        {
            if (!theList2.Contains(wID))
            {
                return false;
            }
        }

        foreach (TTSceneGraphNode wID in theList2)
        {
            if (!theList1.Contains(wID))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Unlike the list overloads, arrays are compared position by position, so order matters.
    /// </summary>
    public static bool CompareLists(int[] theArray1, int[] theArray2)
    {
        if (theArray1.Length != theArray2.Length)
        {
            return false;
        }

        for (int wIndex = 0; wIndex < theArray1.Length; wIndex++)
        {
            if (theArray1[wIndex] != theArray2[wIndex])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the child nodes of a group, an empty array for any other node.
    /// </summary>
    public Guid[] GetChildren(Guid theObjectID)
    {
        // Missing nodes, layers and viewports all yield an empty array.
        Node wNode = GetNode(theObjectID);

        if (wNode != null)
        {
            if (wNode is Group wGroup)
            {
                return wGroup.GetChildNodes();
            }
            else
            {
                return new Guid[] { };
            }
        }
        else
        {
            return new Guid[] { };
        }
    }

    /// <summary>
    /// Only commands of exactly TTDrawCommandIncludeFile are handled, so subclasses are skipped.
    /// </summary>
    public void GetLayerDrawCommandsDependencies(List<TTDrawCommandBase> theList)
    {
        for (int wIndex = 0; wIndex < theList.Count; wIndex++)
        {
            if (theList[wIndex].GetType() == typeof(TTDrawCommandIncludeFile))
            {
                TTDrawCommandIncludeFile wIncludeCommand = (TTDrawCommandIncludeFile)theList[wIndex];

                string wFileKeyToAccessItsData = wIncludeCommand.itsFileID;


                // could be the case in network mode, if the files comes after the commands
                if (!string.IsNullOrEmpty(wFileKeyToAccessItsData))
                {
                    Guid wObjectID = wIncludeCommand.GetNodeID();
                    // Fills the command with the stored bytes; the itsFiles indexer throws if the
                    // file id was never stored.
                    wIncludeCommand.Init(wObjectID, wFileKeyToAccessItsData, itsFiles[wFileKeyToAccessItsData]);
                }
            }
        }
    }

    /// <summary>
    /// Returns all draw command in the entire database.
    /// This method ignores selection *and* group memberships.
    /// It's a complete list of all instructions to regenerate
    /// the displayed scene.
    /// </summary>
    public List<TTDrawCommandBase> GetAllDrawCommands()
    {
        // Concatenates the commands of each root in root order; each root's list comes from
        // GetNodeDrawCommands.
        List<TTDrawCommandBase> wList = new List<TTDrawCommandBase>();

        foreach (TTSceneGraphNode wRootNode in itsSceneGraph.GetSceneGraphRootNodes())
        {
            List<TTDrawCommandBase> wListOfCommandsToAdd = this.GetNodeDrawCommands(wRootNode.GetID());

            wList.AddRange(wListOfCommandsToAdd);
        }

        return wList;
    }

    /// <summary>
    /// Returns the whole scene as a scene sync bundle.
    /// </summary>
    public byte[] GetAllDrawCommandsAsBytes(bool excludeViewports = false)
    {
        // Update the commands with the current node states
        StoreCurrentNodeStates(GetAllDrawCommands());

        // Warn about layers with incomplete data that will be sent over network
        if (itsCorruptLayers.Count > 0)
        {
            // The command objects refreshed above are the ones held in itsDatabase, so the bundle
            // serializes current node states.
            foreach (var corrupt in itsCorruptLayers)
            {
                UnityEngine.Debug.LogWarning($"[TTNetDiag] Layer {corrupt.guid} may have incomplete data: {corrupt.description}");
            }
            UnityEngine.Debug.LogWarning($"[TTNetDiag] Network sync contains {itsCorruptLayers.Count} potentially incomplete layer(s)");
        }

        var wRootIDs = new List<Guid>();
        foreach (var wNode in itsSceneGraph.GetSceneGraphRootNodes())
        {
            // Viewport roots can be left out of the bundle.
            if (excludeViewports && wNode is TTSceneGraphViewport)
                continue;
            wRootIDs.Add(wNode.GetID());
        }
        return BuildSceneSyncBundle(wRootIDs, true);
    }

    /// <summary>
    /// Serializes the given root nodes with their dependencies into a scene sync bundle.
    /// </summary>
    private byte[] BuildSceneSyncBundle(IReadOnlyList<Guid> theRootNodeIDs, bool theEmbedImageBlobs = true)
    {
        // An empty or null root list returns an empty array without serializing.
        if (theRootNodeIDs == null || theRootNodeIDs.Count == 0)
            return Array.Empty<byte>();

        var wBlobStore = new MemoryBlobStore();
        var wDoc = SceneDocSerializer.Serialize(theRootNodeIDs, this, wBlobStore, true, theEmbedImageBlobs);
        // Packs the document data with the blobs the serializer wrote into the memory store.
        return TTSceneSyncBundle.Pack(wDoc.Data, wBlobStore);
    }

    /// <summary>
    /// Returns the scene as a scene sync bundle without embedded images, and the
    /// included files separately.
    /// </summary>
    public void GetAllDrawCommandsSeparated(
        out byte[] theSceneBytes,
        out List<(Guid guid, string category, byte[] data)> theFiles)
    {
        // Builds a bundle without embedded images and returns each referenced file once, so files
        // can be sent separately from the scene.
        var wCommands = GetAllDrawCommands();

        // Update the commands with the current node states before serializing.
        StoreCurrentNodeStates(wCommands);

        theFiles = new List<(Guid, string, byte[])>();
        var wSeenFileIDs = new HashSet<string>();
        foreach (var wCommand in wCommands)
        {
            if (wCommand.itsType != eDrawCommandType.eTTDrawCommandIncludeFile)
                continue;

            var wIncludeFile = (TTDrawCommandIncludeFile)wCommand;
            if (string.IsNullOrEmpty(wIncludeFile.itsFileID))
                continue;
            // A file referenced by several include commands is returned only once.
            if (!wSeenFileIDs.Add(wIncludeFile.itsFileID))
                continue;

            byte[] wData = wIncludeFile.itsFileContent;
            if (wData == null || wData.Length == 0)
            {
                // Commands without content fall back to the bytes stored under their file id.
                if (itsFiles.ContainsKey(wIncludeFile.itsFileID))
                    wData = itsFiles[wIncludeFile.itsFileID];
            }
            if (wData != null && wData.Length > 0)
            {
                theFiles.Add((wIncludeFile.GetNodeID(), wIncludeFile.itsFileID, wData));
            }
        }

        var wRootIDs = new List<Guid>();
        foreach (var wNode in itsSceneGraph.GetSceneGraphRootNodes())
            wRootIDs.Add(wNode.GetID());
        // Images are not embedded, because the files travel separately.
        theSceneBytes = BuildSceneSyncBundle(wRootIDs, false);
    }

    private void HandleEventHostReceivedClientConnect(string theClientIP)
    {
        UnityEngine.Debug.Log("<b>Host received new client connect! Connected Clients: " + itsNetworkServer.GetNumberOfConnectedClients() + "</b>");

        // The host sends the files before the scene bundle, so most image creates find their file
        // already stored; any that do not wait in the pending list.
        if (itsNetworkClient.GetSendPrerequisitesForHost())
        {
            GetAllDrawCommandsSeparated(out byte[] wSceneBytes, out var wFiles);
            UnityEngine.Debug.Log($"<b>Initial sync: {wSceneBytes.Length} bytes scene commands, {wFiles.Count} files</b>");
            int wLayerCount = itsSceneGraph.GetSceneGraphLayers().Count;
            int wLineCount  = itsSceneGraph.GetSceneGraphLines().Count;
            UnityEngine.Debug.Log($"[TTNetDiag] SCENE SYNC START: client={theClientIP}, layers={wLayerCount}, lines={wLineCount}, sceneBytes={wSceneBytes.Length}, files={wFiles.Count}");

            // Send the files first
            foreach (var (wID, wFileID, wFileContent) in wFiles)
            {
                // The big-data context is the node id and the file id joined by a semicolon.
                string wGuidWithContext = wID.ToString() + ";" + wFileID;
                itsNetworkClient.SendBigData(
                    TTNetworkMessageBigData.eBigDataType.eFile,
                    theClientIP,
                    wFileContent,
                    wGuidWithContext,
                    false,
                    false);
            }

            // Then send the scene itself
            itsNetworkClient.SendBigData(
                TTNetworkMessageBigData.eBigDataType.eAllSceneData,
                theClientIP,
                wSceneBytes,
                "",
                false,
                true);

            // Depths are recalculated and sent one frame later, after the sync has gone out.
            StartCoroutine(UpdateNodeDepthOverNetwork());

            Color wColor = itsData.GetBackgroundColorHSLA(true);
            itsNetworkClient.SendChangeBackgroundColor(wColor);
        }
        else
        {
            UnityEngine.Debug.LogError("<b>SendPrerequisitesForHost == false</b>");
        }
    }

    public void HandleEventClientConnect()
    {
        // Only a client sends its own scene to the session on joining; viewports are left out.
        if (itsNetwork.GetNetworkType() == TTNetwork.eNetworkType.eClient)
        {
            byte[] wSceneBytes = GetAllDrawCommandsAsBytes(excludeViewports: true);

            UnityEngine.Debug.Log("length of draw commands: " + wSceneBytes.Length);
            // Nothing is sent when there is no root to serialize.
            if (wSceneBytes.Length > 0)
            {
                SendCommandsAsBytesToClient(wSceneBytes, "no ip needed, send to all clients is true", true, false);
            }
        }
    }

    public void SendCommandsAsBytesToClient(byte[] theBytes, string theClientIP, bool theSendToAllClients, bool theShowMessage = true)
    {
        // The all-clients path goes through the network client as scene data; otherwise the server
        // sends the bytes directly to the given IP.
        if (theSendToAllClients)
        {
            itsNetworkClient.SendBigData(
                TTNetworkMessageBigData.eBigDataType.eAllSceneData,
                theClientIP,
                theBytes,
                "",
                theSendToAllClients,
                theShowMessage);
        }
        else
        {
            itsNetworkServer.SendBigData(theClientIP, theBytes);
        }

        // Every send is followed by a depth redistribution and sync one frame later.
        StartCoroutine(UpdateNodeDepthOverNetwork());
    }

    /// <summary>
    /// Recalculates the depths and sends the depth of every root node except viewports.
    /// </summary>
    public IEnumerator UpdateNodeDepthOverNetwork()
    {
        yield return null;

        // Recalculate depths
        itsDepthManager.Redistribute(null);

        // Redistributes all depths, then queues the depth of every root except viewports for
        // network sync.
        foreach (TTSceneGraphNode wNode in itsSceneGraph.GetSceneGraphRootNodes())
        {
            if (wNode is TTSceneGraphViewport)
                continue;

            itsNetworkClient.EnqueueNodeSyncDepth(wNode);
        }

        yield return null;
    }

    public List<TTDrawCommandLineAddPoint> GetPointCommandsForLayer(Guid theLayerID)
    {
        List<TTDrawCommandBase> wListOfCompleteLayer = GetNodeDrawCommands(theLayerID);
        List<TTDrawCommandLineAddPoint> wListOfPointCommands = new List<TTDrawCommandLineAddPoint>();

        for (int wIndex = 0; wIndex < wListOfCompleteLayer.Count; wIndex++)
        {
            // Only commands of exactly TTDrawCommandLineAddPoint are returned, in the order
            // GetNodeDrawCommands yields them.
            if (wListOfCompleteLayer[wIndex].GetType() == typeof(TTDrawCommandLineAddPoint))
            {
                wListOfPointCommands.Add((TTDrawCommandLineAddPoint)wListOfCompleteLayer[wIndex]);
            }
        }

        return wListOfPointCommands;
    }


    /// <summary>
    /// For layers/viewports this methods includes all the instructions in the group
    /// the layer or viewport belongs to.
    /// For an empty the method only returns the commands for this empty not caring about
    /// the layers that are in the 'group' below the empty.
    /// If you want to get all drawcommands for layers/viewports. In other words: What is
    /// rendered in that viewport.
    /// </summary>
    public List<TTDrawCommandBase> GetNodeDrawCommands(Guid theNodeID)
    {
        // Viewports return their own commands; layers return their own commands followed by each
        // line chain's commands once; groups return every child's commands first and their own
        // after.
        List<TTDrawCommandBase> wList = new List<TTDrawCommandBase>();
        if (this.GetNode(theNodeID) != null)
        {
            Node wNode = itsNodes[theNodeID];
            if (wNode is Viewport)
            {
                if(itsDatabase.ContainsKey(theNodeID))
                {
                    wList.AddRange(itsDatabase[theNodeID]);
                }
            }

            if (wNode is Layer)
            {
                if(itsDatabase.ContainsKey(theNodeID))
                {
                    wList.AddRange(itsDatabase[theNodeID]);
                }
                List<Guid> wLineInitGuids = wNode.GetChildren();
                // Skips a chain id listed twice among the layer's children, so its commands are
                // not added twice.
                HashSet<Guid> wSeenLineInits = null;
                for (int i = 0; i < wLineInitGuids.Count; i++)
                {
                    Guid wLineInitGuid = wLineInitGuids[i];

                    if (wSeenLineInits == null)
                        wSeenLineInits = new HashSet<Guid>();
                    if (wSeenLineInits.Add(wLineInitGuid) && itsDatabase.ContainsKey(wLineInitGuid))
                    {
                        wList.AddRange(itsDatabase[wLineInitGuid]);
                    }
                }
            }

            if (wNode is Group wGroup)
            {
                // Children come before the group's own create command, which lets CreateGroup find
                // its children when these commands are replayed in order.
                Guid[] wChildIDs = wGroup.GetChildNodes();
                for (int wIndex = 0; wIndex < wChildIDs.Length; wIndex++)
                {
                    wList.AddRange(this.GetNodeDrawCommands(wChildIDs[wIndex]));
                }

                if (itsDatabase.ContainsKey(theNodeID))
                {
                    wList.AddRange(itsDatabase[theNodeID]);
                }
            }
        }

        return wList;
    }


    public List<TTDrawCommandBase> GetNodeOwnDrawCommands(Guid theNodeID)
    {
        Node wNode = this.GetNode(theNodeID);

        if (wNode == null)
        {
            return new List<TTDrawCommandBase>();
        }

        // For groups only their own commands, copied into a new list; every other node gets the
        // same result as GetNodeDrawCommands.
        if (wNode is Group)
        {
            if (itsDatabase.ContainsKey(theNodeID))
            {
                return new List<TTDrawCommandBase>(itsDatabase[theNodeID]);
            }

            return new List<TTDrawCommandBase>();
        }

        return GetNodeDrawCommands(theNodeID);
    }

    /**
     * retrieves the reference to the parent node (empty / group)
     */
    public bool GeParentNode(Guid theNodeID, out Guid theParentID)
    {
        Node wNode = GetNode(theNodeID);

        if (wNode != null)
        {
            if (wNode.GetParent().HasValue)
            {
                theParentID = wNode.GetParent().Value;
                return true;
            }
        }

        // When there is no parent, theParentID is set to the node's own id and false is returned.
        theParentID = theNodeID;
        return false;
    }


    /// <summary>
    /// Removes all commands in itsDatabase and all nodes in itsNodes
    /// </summary>
    public void ClearDatabase()
    {
        itsDatabase.Clear();
        itsNodes.Clear();
        itsFiles.Clear();
        itsPendingImageCreates.Clear();
        itsPendingGroupCreates.Clear();
        itsPendingAnimationAdds.Clear();
        // Stored line bytes and blob caches are dropped, and the caches are created again on
        // demand.
        itsLoadNodeLineCmdBytes = null;
        itsLoadNodeLineBlobs = null;
        itsLineBlobCache = null;
        itsMeshBlobHashCache = null;
        itsOwnLineBlobCache = null;
        itsOwnLineBlobsByHash = null;

        // Subscribers are told after every store has been emptied.
        if (EventCleared != null)
        {
            EventCleared(this, EventArgs.Empty);
        }
    }

    public Node GetNode(Guid theNodeID)
    {
        if (itsNodes.ContainsKey(theNodeID))
        {
            return itsNodes[theNodeID];
        }

        return null;
    }

    public void AddFile(string theFileID, byte[] theFileData)
    {
        itsFiles[theFileID] = theFileData;
        // A newly stored file may unblock pending image creates.
        ProcessPendingImageCreates();
    }

    public void AddFileFromNetwork(Guid theNodeID, string theFileID, byte[] theFileData)
    {
        // Store the file data
        itsFiles[theFileID] = theFileData;

        // Create the include file command
        TTDrawCommandIncludeFile wIncludeCommand = new TTDrawCommandIncludeFile();
        // The file bytes are stored above before the command is added, so even if AddDrawCommand
        // buffers the command during a sync, the pending image creates below can use the file.
        wIncludeCommand.Init(theNodeID, theFileID, theFileData);

        // Add to database WITHOUT sending over network (already received from network)
        AddDrawCommand(wIncludeCommand, theSendToNetwork: false, theGotFromNetwork: true);

        UnityEngine.Debug.Log($"[TTNetDiag] Image received: eFile ({theFileData.Length / 1024}KB) for node {theNodeID}, pending CreateImage={itsPendingImageCreates.Count}");

        // Signals sync activity for each file received.
        EventSceneSyncActivity?.Invoke();
        ProcessPendingImageCreates();
    }

    /// <summary>
    /// Remove a file from itsFiles
    /// </summary>
    public void RemoveFile(string theFileKey)
    {
        itsFiles.Remove(theFileKey);
    }

    /// <summary>
    /// Process pending image creates when files arrive
    /// </summary>
    private void ProcessPendingImageCreates()
    {
        // Creates every pending image whose file has arrived, then retries pending groups and
        // animations that may have been waiting for those image nodes.
        if (itsPendingImageCreates.Count == 0) return;

        bool wImageCreated = false;
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = itsPendingImageCreates.Count - 1; i >= 0; i--)
        {
            var wPendingCreate = itsPendingImageCreates[i];
            string wImageKey = wPendingCreate.itsImage;

            if (itsFiles.ContainsKey(wImageKey))
            {
                // File is now available, create the image layer
                itsPendingImageCreates.RemoveAt(i);
                // Removed before creation; the file now exists, so CreateImage builds the image
                // instead of deferring it again.
                CreateImage(wPendingCreate);
                wImageCreated = true;
            }
        }

        if (wImageCreated)
        {
            // Retry the groups and animations that were waiting for the new image nodes
            ProcessPendingGroupCreates();
            itsSceneGraph.ApplyPendingLocks();
            ProcessPendingAnimationAdds();
        }
    }

    private void ProcessPendingAnimationAdds()
    {
        int wIndex = 0;
        // The index advances only when an entry stays pending, since RemoveAt shifts the next
        // entry into the current slot.
        while (wIndex < itsPendingAnimationAdds.Count)
        {
            var wPending = itsPendingAnimationAdds[wIndex];
            if (itsSceneGraph.HasSceneGraphNode(wPending.GetNodeID()))
            {
                itsPendingAnimationAdds.RemoveAt(wIndex);
                itsSceneGraphAnimationManager.AddAnimation(
                    wPending.GetNodeID(), wPending.itsAnimationID, wPending.itsKeyFrames, wPending.itsAnimationTypes,
                    wPending.itsAnimationSpeedLocal, wPending.itsLinearAnimationStrength,
                    wPending.itsAnimationCreateTime, wPending.itsAnimationTimeOffset, wPending.itsIsPaused);
            }
            else
                wIndex++;
        }
    }

    /// <summary>
    /// Process pending groups by iterating until no more progress is made.
    /// Also called after an image create to retry groups that were waiting
    /// for a child image.
    /// </summary>
    private void ProcessPendingGroupCreates()
    {
        // Repeats passes until one creates nothing, so nested groups resolve in one call: if outer
        // G2 waits for inner G1, a pass may create G1 and the next pass creates G2.
        bool madeProgress = true;

        while (madeProgress && itsPendingGroupCreates.Count > 0)
        {
            madeProgress = false;

            // Go backwards so removals don't shift indices
            for (int i = itsPendingGroupCreates.Count - 1; i >= 0; i--)
            {
                var wPendingGroup = itsPendingGroupCreates[i];
                bool wAllChildrenReady = true;

                // Check if all children now exist
                if (wPendingGroup.itsSubObjects != null)
                {
                    foreach (var wChildID in wPendingGroup.itsSubObjects)
                    {
                        if (!itsSceneGraph.HasSceneGraphNode(wChildID))
                        {
                            wAllChildrenReady = false;
                            break;
                        }
                    }
                }

                if (wAllChildrenReady)
                {
                    UnityEngine.Debug.Log($"[TTDataStore] ProcessPendingGroupCreates: all children ready for group {wPendingGroup.GetNodeID()}, creating now");

                    // All children exist, create the group
                    itsPendingGroupCreates.RemoveAt(i);
                    CreateGroup(wPendingGroup);
                    madeProgress = true;
                }
            }
        }
    }

    /// <summary>
    /// Applies one command to the data store and the scene graph; AddDrawCommand and
    /// AddDrawCommandForLoad store it before calling this.
    /// </summary>
    private void ProcessCommand(TTDrawCommandBase theCommand, bool theIsLoading = false, bool theGotFromNetwork = false)
    {
        switch (theCommand.itsType)
        {
            case eDrawCommandType.eTTDrawCommandLineAddPoint:
                {
                    itsSceneGraphLayerManager.AddPoint((TTDrawCommandLineAddPoint)theCommand, theIsLoading, theGotFromNetwork);
                    break;
                }

            case eDrawCommandType.eTTDrawCommandLineInit:
                {
                    // The layer must already be in itsNodes as a Layer; the indexer and the cast
                    // throw otherwise.
                    TTDrawCommandLineInit wLineCommand = (TTDrawCommandLineInit)theCommand;
                    ((Layer)itsNodes[wLineCommand.itsLayerID]).AddChild(theCommand.GetNodeID());
                    itsSceneGraphLayerManager.CreateLine(wLineCommand.GetNodeID(), wLineCommand.itsLayerID, wLineCommand.itsHasStartEnding, wLineCommand.itsBrush, wLineCommand.GetIsLoadCommand(), theGotFromNetwork);
                    break;
                }

            case eDrawCommandType.eTTDrawCommandLineFinish:
                {
                    itsSceneGraphLayerManager.FinishLine(theCommand.GetNodeID(), theCommand.GetIsLoadCommand());
                    // Finishing a line also notifies TTData.
                    itsData.FinishLine();
                    break;
                }

            case eDrawCommandType.eTTDrawCommandNodeCreateLayer:
                {
                    CreateLayer((TTDrawCommandNodeCreateLayer)theCommand);
                    break;
                }

            case eDrawCommandType.eTTDrawCommandNodeCreateGroup:
                {
                    CreateGroup((TTDrawCommandNodeCreateGroup)theCommand);
                    break;

                }

            case eDrawCommandType.eTTDrawCommandNodeCreateViewport:
                {
                    CreateViewport((TTDrawCommandNodeCreateViewport)theCommand);
                    break;

                }

            case eDrawCommandType.eTTDrawCommandNodeCreateImage:
                {
                    CreateImage((TTDrawCommandNodeCreateImage)theCommand);

                    break;

                }
            case eDrawCommandType.eTTDrawCommandNodeDelete:
                {
                    TTDrawCommandNodeDelete wTempCommand = (TTDrawCommandNodeDelete)theCommand;

                    int wNumberOfProcessedNodes = 0;
                    int wNumberOfIgnoredNodes = 0;

                    // Nodes missing from the scene graph are counted as ignored and skipped.
                    foreach (Guid wID in wTempCommand.itsNodeIDs)
                    {
                        TTSceneGraphNode wNode = itsSceneGraph.GetSceneGraphNode(wID);

                        if (wNode == null)
                        {
                            ++wNumberOfIgnoredNodes;
                            continue;
                        }

                        // Empties are deleted with their subtree when the command is recursive and
                        // ungrouped otherwise.
                        if (wNode is TTSceneGraphEmpty)
                        {
                            if (wTempCommand.itsRecursive)
                            {
                                GroupDelete(wID);
                            }
                            else
                            {
                                GroupUngroup(wID);
                            }
                        }
                        else if (wNode is TTSceneGraphViewport || wNode is TTSceneGraphLayer)
                        {
                            LayerDelete(wID);
                        }
                        else
                        {
                            UnityEngine.Debug.LogError("cannot delete node with id: " + wID + " (unexpected type: " + wNode.GetType().Name + ")");
                        }

                        ++wNumberOfProcessedNodes;
                    }

                    // Only local deletes reset the current layer and the selection; network
                    // deletes leave the local selection unchanged.
                    if (!theGotFromNetwork)
                    {
                        itsData.SetCurrentLayerID(TTData.itsCurrentLayerIDNULL);
                        itsSceneGraph.SelectionChanged();
                    }

                    break;
                }
            case eDrawCommandType.eTTDrawCommandIncludeFile:
                {
                    TTDrawCommandIncludeFile wIncludeCommand = (TTDrawCommandIncludeFile)theCommand;

                    // A command carrying bytes stores them and may unblock pending images; one
                    // without bytes takes them from itsFiles, whose indexer throws when the file
                    // id is unknown.
                    if (wIncludeCommand.itsFileContent != null)
                    {
                        itsFiles[wIncludeCommand.itsFileID] = wIncludeCommand.itsFileContent;

                        // File is now available, check for pending image creates
                        ProcessPendingImageCreates();
                    }
                    else
                    {
                        // take the content from the stored file
                        wIncludeCommand.itsFileContent = itsFiles[wIncludeCommand.itsFileID];
                    }

                    break;
                }
            case eDrawCommandType.eTTDrawCommandAnimationAdd:
                {
                    TTDrawCommandAnimationAdd wAnimationCommand = (TTDrawCommandAnimationAdd)theCommand;

                    // The node may not exist yet during syncs or pending image creates; the
                    // command waits in the pending list.
                    if (!itsSceneGraph.HasSceneGraphNode(wAnimationCommand.GetNodeID()))
                    {
                        // The node has not arrived yet; the animation is applied once it does
                        itsPendingAnimationAdds.Add(wAnimationCommand);
                        break;
                    }

                    itsSceneGraphAnimationManager.AddAnimation(
                        theCommand.GetNodeID(), wAnimationCommand.itsAnimationID, wAnimationCommand.itsKeyFrames, wAnimationCommand.itsAnimationTypes,
                        wAnimationCommand.itsAnimationSpeedLocal, wAnimationCommand.itsLinearAnimationStrength, wAnimationCommand.itsAnimationCreateTime, wAnimationCommand.itsAnimationTimeOffset, wAnimationCommand.itsIsPaused
                    );

                    break;
                }
            case eDrawCommandType.eTTDrawCommandAnimationDelete:
                {
                    TTDrawCommandAnimationDelete wAnimationDeleteCommand = (TTDrawCommandAnimationDelete)theCommand;
                    ProcessCommandAnimationDelete(wAnimationDeleteCommand);
                    break;
                }
        }
    }

    private void ProcessCommandAnimationDelete(TTDrawCommandAnimationDelete theCommandAnimationDelete)
    {
        // Database cleanup runs before the scene-graph delete.
        RemoveAnimationCommands(theCommandAnimationDelete);

        itsSceneGraphAnimationManager.DeleteAnimation(theCommandAnimationDelete.GetNodeID(), theCommandAnimationDelete.IsGroup);
    }

    private void RemoveAnimationCommands(TTDrawCommandAnimationDelete theCommand)
    {
        // AddDrawCommand appended this delete command to the node's list just before processing
        // it. The copy is taken first, the delete command is removed, and the most recent
        // AnimationAdd in the copy is removed as well, so a replay of the node's commands neither
        // adds nor deletes that animation. If no add exists, Remove(null) simply returns false.
        List<TTDrawCommandBase> wListCopy = new List<TTDrawCommandBase>(itsDatabase[theCommand.GetNodeID()]);

        // always remove the correct command from the database to keep it in sync with the scene graph
        itsDatabase[theCommand.GetNodeID()].Remove(theCommand);

        // remove the last start command to stop the animation
        wListCopy.Reverse();

        TTDrawCommandAnimationAdd wAnimationCommand = null;
        foreach (var wLooper in wListCopy)
        {
            if (wLooper is TTDrawCommandAnimationAdd)
            {
                wAnimationCommand = wLooper as TTDrawCommandAnimationAdd;
                break;
            }
        }

        // remove command
        itsDatabase[theCommand.GetNodeID()].Remove(wAnimationCommand);
    }

    private void GroupUngroup(Guid theGroupID)
    {
        // Acts only on root groups; nested groups and unknown ids are left alone.
        Group wGroup = GetNode(theGroupID) as Group;

        if (wGroup != null)
        {
            if (!wGroup.GetParent().HasValue)
            {
                // flag those objects as root objects
                if (EventGroupUngroup != null)
                {
                    // Raised before the children lose their parent link, while the group is still
                    // in the store.
                    EventGroupUngroup(theGroupID);
                }

                Guid[] wSubObjects = wGroup.GetChildNodes();

                foreach (Guid wID in wSubObjects)
                {
                    Node wNode = GetNode(wID);

                    if (wNode != null)
                    {
                        // Children become parentless, which makes them root nodes in the data
                        // store.
                        wNode.ClearParent();
                    }
                }

                if (itsDatabase.ContainsKey(theGroupID))
                {
                    itsDatabase.Remove(theGroupID);
                }

                // The group's commands and hierarchy entry are removed.
                itsNodes.Remove(theGroupID);
            }

        }

        // Runs even when nothing was ungrouped.
        itsSnapShotManager.UpdateMissingSnapshots();
    }

    private void GroupDelete(Guid theGroupID)
    {
        Group wGroup = GetNode(theGroupID) as Group;

        if (wGroup != null)
        {
            // Only root groups are deleted; a group with a parent is left unchanged.
            if (!wGroup.GetParent().HasValue)
            {
                if (EventGroupDestroy != null)
                {
                    EventGroupDestroy(theGroupID);
                }

                // The event is raised before the data is removed.
                this.DeleteGroupSubtreeInternal(wGroup);
            }
        }
    }

    /// <summary>
    /// Removes a group's subtree from the data store only, depth first; scene-graph nodes are not
    /// deleted in this method.
    /// </summary>
    private void DeleteGroupSubtreeInternal(Group aGroup)
    {
        Guid wGroupID = aGroup.itsID;

        foreach (Guid wID in aGroup.GetChildNodes())
        {
            Node wNode = GetNode(wID);
            if (wNode != null)
            {
                var wChildGroup = wNode as Group;
                // Child groups recurse, and any other child is removed like a layer together with
                // its line chains.
                if (wChildGroup != null)
                {
                    DeleteGroupSubtreeInternal(wChildGroup);
                }
                else
                {
                    DeleteLayerInternal(wID, wNode);
                }
            }
        }

        // remove the group itself
        if (itsDatabase.ContainsKey(wGroupID))
        {
            itsDatabase.Remove(wGroupID);
        }
        itsNodes.Remove(wGroupID);

        // Stored line bytes and containers for the group id are dropped as well.
        itsLoadNodeLineCmdBytes?.Remove(wGroupID);
        itsLoadNodeLineBlobs?.Remove(wGroupID);
    }

    public void LayerDelete(Guid theNodeID)
    {
        if (itsNodes.ContainsKey(theNodeID))
        {
            Node wNode = GetNode(theNodeID);

            if (wNode != null)
            {
                // Only root layers and viewports are deleted; one inside a group is left
                // unchanged.
                if (!wNode.GetParent().HasValue)
                {
                    // Data is removed before the scene-graph node.
                    this.DeleteLayerInternal(theNodeID, wNode);
                    itsSceneGraph.DeleteSceneGraphNode(theNodeID);
                }
            }
        }
    }

    private void DeleteLayerInternal(Guid theNodeID, Node anObject)
    {
        // Drops the cached own-line container, the node's commands and the commands of every child
        // line chain.
        itsOwnLineBlobCache?.Remove(theNodeID);
        itsNodes.Remove(theNodeID);
        if (itsDatabase.ContainsKey(theNodeID))
        {
            itsDatabase.Remove(theNodeID);
        }
        List<Guid> wGuids = anObject.GetChildren();
        for (int i = 0; i < wGuids.Count; ++i)
        {
            Guid wGuid = wGuids[i];
            if (itsDatabase.ContainsKey(wGuid))
            {
                itsDatabase.Remove(wGuid);
            }
        }

        // Stored line bytes and containers for the node are dropped too.
        itsLoadNodeLineCmdBytes?.Remove(theNodeID);
        itsLoadNodeLineBlobs?.Remove(theNodeID);
    }

    private void CreateGroup(TTDrawCommandNodeCreateGroup theCommand)
    {
        // Check if all sub-objects exist before creating the group
        if (theCommand.itsSubObjects != null)
        {
            // If any sub-object is missing from the scene graph, the command is parked and the
            // group is not created.
            foreach (var childID in theCommand.itsSubObjects)
            {
                if (!itsSceneGraph.HasSceneGraphNode(childID))
                {
                    UnityEngine.Debug.Log($"[TTDataStore] CreateGroup: deferring group {theCommand.GetNodeID()} — child {childID} not yet in scene graph");

                    // Child doesn't exist yet, defer this group creation
                    itsPendingGroupCreates.Add(theCommand);
                    return;
                }
            }
        }

        // All children exist, proceed with creation
        List<Guid> wSubObjects = new List<Guid>(theCommand.itsSubObjects);
        // Children are ordered by current scene-graph depth, shallowest first, before the group
        // and its empty are built.
        wSubObjects.Sort(CompareByDepth);

        itsNodes[theCommand.GetNodeID()] = new Group(theCommand.GetNodeID(), wSubObjects.ToArray());
        itsSceneGraphEmptyManager.CreateEmpty(
            theCommand.GetNodeID(),
            theCommand.GetRecordingNodeID(),
            theCommand.GetAnimationsNodeID(),
            theCommand.itsIsFavourite,
            theCommand.itsPosition,
            theCommand.itsScale,
            theCommand.itsRotation,
            theCommand.itsDepth,
            theCommand.itsAlpha,
            theCommand.itsAnimationSpeed,
            wSubObjects.ToArray(),
            theCommand.GetIsLoadCommand());

        // Load commands do not update the snapshot; loaders update snapshots once after the whole
        // load.
        if (!theCommand.GetIsLoadCommand())
        {
            itsSnapShotManager.UpdateSnapshotForNode(theCommand.GetNodeID());
        }
    }

    private void CreateViewport(TTDrawCommandNodeCreateViewport theCommand)
    {
        // Replaces any existing entry with the same id.
        itsNodes[theCommand.GetNodeID()] = new Viewport(theCommand.GetNodeID());
        itsSceneGraphViewportManager.CreateViewportWithCamera(theCommand.GetNodeID(), theCommand.GetRecordingNodeID(), theCommand.GetAnimationsNodeID(), theCommand.itsPosition, theCommand.itsScale, theCommand.itsRotation, theCommand.itsDepth, theCommand.itsAlpha, theCommand.itsAnimationSpeed, theCommand.itsCanvasWidth, theCommand.itsCanvasAspect);
    }

    private void CreateImage(TTDrawCommandNodeCreateImage theCommand)
    {
        // Check if the image file is available
        string wImageFileKey = theCommand.itsImage;

        // Without its file the create is parked; AddFile, AddFileFromNetwork or an include command
        // retries it.
        if (itsFiles.ContainsKey(wImageFileKey))
        {
            // File is available, create the image immediately
            itsNodes[theCommand.GetNodeID()] = new Layer(theCommand.GetNodeID());
            itsSceneGraphLayerManager.CreateLayer(
                theCommand.GetNodeID(),
                theCommand.GetRecordingNodeID(),
                theCommand.GetAnimationsNodeID(),
                theCommand.itsIsFavourite,
                theCommand.itsPosition,
                theCommand.itsScale,
                theCommand.itsRotation,
                theCommand.itsDepth,
                theCommand.itsAlpha,
                theCommand.itsAnimationSpeed,
                theCommand.GetIsLoadCommand());

            // The image id is parsed from its stored text; the node itself is a Layer in the
            // hierarchy.
            var wImageID = new Guid(theCommand.itsImageID);
            var wObjectId = theCommand.GetNodeID();
            itsSceneGraphImageManager.CreateImage(wImageID, wObjectId, itsFiles[wImageFileKey], wImageFileKey, theCommand.GetIsLoadCommand());
        }
        else
        {
            // File not yet available, defer image creation
            itsPendingImageCreates.Add(theCommand);
        }
    }
    public void CreateLayer(TTDrawCommandNodeCreateLayer theCommand)
    {
        // Replaces any existing entry with the same id.
        itsNodes[theCommand.GetNodeID()] = new Layer(theCommand.GetNodeID());
        itsSceneGraphLayerManager.CreateLayer(
            theCommand.GetNodeID(),
            theCommand.GetRecordingNodeID(),
            theCommand.GetAnimationsNodeID(),
            theCommand.itsIsFavourite,
            theCommand.itsPosition,
            theCommand.itsScale,
            theCommand.itsRotation,
            theCommand.itsDepth,
            theCommand.itsAlpha,
            theCommand.itsAnimationSpeed,
            theCommand.GetIsLoadCommand());
    }

    /// <summary>
    /// Compare all child nodes by depth for sorting
    /// </summary>
    public int CompareByDepth(Guid theID1, Guid theID2)
    {
        TTSceneGraphNode wNode1 = itsSceneGraph.GetSceneGraphNode(theID1);
        TTSceneGraphNode wNode2 = itsSceneGraph.GetSceneGraphNode(theID2);

        // Existing nodes sort by depth ascending, and a missing node sorts after an existing one.
        // Depths 0.2 and 0.5 give -1; two missing nodes compare equal.
        if (wNode1 != null && wNode2 != null)
        {
            return wNode1.GetDepth().CompareTo(wNode2.GetDepth());
        }
        else
        {
            if (wNode1 != null)
            {
                return -1;
            }

            if (wNode2 != null)
            {
                return 1;
            }
        }

        return 0;
    }

    public void RemoveCommands(Guid theNodeID)
    {
        // Invalidation runs first because it reads the node's first command to find the owning
        // layer, which is no longer possible after removal.
        InvalidateOwnLineBlob(theNodeID);
        itsDatabase.Remove(theNodeID);
    }

    public void RemoveCommand(TTDrawCommandBase theCommand)
    {
        InvalidateOwnLineBlob(theCommand.GetNodeID());
        // The itsDatabase indexer throws when the node has no list; a list without this command is
        // only logged.
        if (itsDatabase[theCommand.GetNodeID()].Contains(theCommand))
        {
            itsDatabase[theCommand.GetNodeID()].Remove(theCommand);
        }
        else
        {
            UnityEngine.Debug.LogError("Cannot remove command: " + theCommand.GetNodeID() + "/" + theCommand.GetType());
        }
    }

    /// <summary>
    /// Try to replace an existing command in a list of commands.
    /// If we find a command of our own type in that list, we replace it.
    ///
    /// Otherwise we add the new command to the end of the list.
    /// </summary>
    private void ReplaceCommand(ref List<TTDrawCommandBase> theListCommands, TTDrawCommandBase theCommand)
    {

        // Last to first iteration. Because we replace the last one, breaking the
        // loop after removing it.
        for (int wIndex = theListCommands.Count - 1; wIndex >= 0; wIndex--)
        {
            // Matches the exact runtime type; the last match in the list is replaced and the loop
            // stops, and without a match the command is appended.
            if (theListCommands[wIndex].GetType() == theCommand.GetType())
            {
                theListCommands[wIndex] = theCommand;
                return;
            }
        }

        theListCommands.Add(theCommand);
    }

    // Stores the command under the given node id and processes it as a load command.
    private void AddDrawCommandForLoad(TTDrawCommandBase theCommand, Guid theNodeId)
    {
        // Stores under the id passed in, then processes the command as a load command that is
        // neither sent nor buffered.
        if (!itsDatabase.TryGetValue(theNodeId, out List<TTDrawCommandBase> wListCommands))
        {
            wListCommands = new List<TTDrawCommandBase>();
            itsDatabase[theNodeId] = wListCommands;
        }

        wListCommands.Add(theCommand);
        ProcessCommand(theCommand, true, false);
    }

    public void AddDrawCommand(TTDrawCommandBase theCommand, bool theIsLoading = false, bool theSendToNetwork = true, bool theGotFromNetwork = false)
    {
        // Sending happens before the buffering check, so a command is sent whenever
        // theSendToNetwork is true.
        if (theSendToNetwork)
        {
            // This is the central point where ALL commands are sent to network.
            itsNetworkClient.SendDrawCommand(theCommand);
        }

        // While waiting for the scene sync, commands from the network are buffered for replay
        if (itsIsAwaitingSceneSync & theGotFromNetwork)
        {
            // Only commands received from the network are held while a sync is awaited; local
            // commands still pass through.
            if (itsBufferedSyncCommands == null)
            {
                itsBufferedSyncCommands = new List<TTDrawCommandBase>();
            }
            itsBufferedSyncCommands.Add(theCommand);
            return;
        }

        Guid wNodeID = theCommand.GetNodeID();
        if (!itsDatabase.TryGetValue(wNodeID, out List<TTDrawCommandBase> wListCommands))
        {
            wListCommands = new List<TTDrawCommandBase>();
            itsDatabase[wNodeID] = wListCommands;
        }

        // Stored before processing, so ProcessCommand can find the command in the node's list, as
        // RemoveAnimationCommands does.
        wListCommands.Add(theCommand);

        ProcessCommand(theCommand, theIsLoading, theGotFromNetwork);
    }


    private void HandleEventGroupSelectedLayers()
    {
        GroupAllSelected();
    }

    private void HandleEventUnGroupSelectedLayers()
    {
        UnGroupAllSelected();
    }

    // Deletes the selected root nodes with their subtrees, here and on the peers.
    private void HandleEventNodeDelete()
    {
        // Deletes each selected root with its subtree, because the command is recursive.
        TTDrawCommandNodeDelete wCommand = new TTDrawCommandNodeDelete();
        wCommand.Init(itsSceneGraph.GetSceneGraphRootNodesSelected().ConvertAll(wNode => wNode.GetID()), true);
        AddDrawCommand(wCommand);
        itsSceneGraph.SelectionChanged();
    }

    private void HandleEventGUIDataNewLayer()
    {
        // Plain creation depth: not a viewport, both flags false.
        float newDepth = itsDepthManager.GetNewCreationDepth(false, false, false);

        // Generate guids
        Guid wNodeID = Guid.NewGuid();
        Guid wRecordingNodeID = Guid.NewGuid();
        Guid wAnimationsNodeID = Guid.NewGuid();

        // Create command to create NodeCreateLayer
        TTDrawCommandNodeCreateLayer wCommand = new TTDrawCommandNodeCreateLayer();
        // A new layer starts unbaked at the origin with unit scale, full alpha and normal speed.
        wCommand.Init(
            wNodeID,
            wRecordingNodeID,
            wAnimationsNodeID,
            theIsFavourite:false,
            theIsBaked: false,
            theCurrentPosition: Vector3.zero,
            theCurrentScale:1.0f,
            theCurrentRotation:Quaternion.identity,
            theCurrentDepth:newDepth,
            theCurrentAlpha:1.0f,
            theAnimationSpeed: 1.0f
        );

        // Add the command and send it over the network
        AddDrawCommand(wCommand);

        // Select only the new layer
        itsSceneGraph.DeselectNodesSelected();
        // Deselects everything, then selects only the new layer.
        TTSceneGraphNode wNewLayer = itsSceneGraph.GetSceneGraphNode(wNodeID);
        itsSceneGraph.SetNodeSelected(wNewLayer, true);
        itsSceneGraph.SelectionChanged();
    }

    private void HandleEventImageChosen(byte[] theData)
    {
        float newDepth = itsDepthManager.GetNewCreationDepth(false, false, false);
        // The file id is the current date and time as text, which is also the key the image create
        // refers to.
        string wContent = System.DateTime.Now.ToString();

        // Generate guids
        Guid wNodeID = Guid.NewGuid();
        Guid wRecordingNodeID = Guid.NewGuid();
        Guid wAnimationsNodeID = Guid.NewGuid();
        Guid wImageID = Guid.NewGuid();

        // Create command to include the file
        TTDrawCommandIncludeFile wIncludeFileCommand = new TTDrawCommandIncludeFile();
        wIncludeFileCommand.Init(wNodeID, wContent, theData);

        // send file over network
        string guidWithContext = "";
        // Same context format as in the host sync: node id, semicolon, file id.
        guidWithContext += wNodeID.ToString();
        guidWithContext += ";";
        guidWithContext += wContent;

        // The file is sent on its own first; the include command below is then added with sending
        // disabled, so the bytes go out once.
        itsNetworkClient.SendBigData(TTNetworkMessageBigData.eBigDataType.eFile, "no ip needed, send to all clients is true", theData, guidWithContext, true, true);
        if (itsNetworkClient.GetIsConnected())
        {
            UnityEngine.Debug.Log($"[TTNetDiag] Image propagate: sent eFile ({theData.Length / 1024}KB) for node {wNodeID}");
        }

        // Add the include file command first (so file is available when CreateImage processes)
        AddDrawCommand(wIncludeFileCommand, theSendToNetwork: false);

        // Create command to create NodeCreateImage (now file should be available)
        TTDrawCommandNodeCreateImage wCreateImageCommand = new TTDrawCommandNodeCreateImage();
        // The image create is sent normally; it starts at alpha 0.
        wCreateImageCommand.Init(
            wNodeID,
            wRecordingNodeID,
            wAnimationsNodeID,
            wImageID,
            false,
            theCurrentPosition: Vector3.zero,
            theCurrentScale: 1.0f,
            theCurrentRotation: Quaternion.identity,
            theCurrentDepth:newDepth,
            theCurrentAlpha:0.0f,
            theAnimationSpeed:1.0f,
            wContent);

        // Add the create image command and send it over the network
        AddDrawCommand(wCreateImageCommand);

        // Select only the new image layer
        itsSceneGraph.DeselectNodesSelected();
        // Selects only the new image layer.
        TTSceneGraphNode wNewImageLayer = itsSceneGraph.GetSceneGraphNode(wNodeID);
        itsSceneGraph.SetNodeSelected(wNewImageLayer, true);
        itsSceneGraph.SelectionChanged();
    }

    private void HandleEventReceivedDrawCommand(TTDrawCommandBase theDrawCommand)
    {
        // Network commands are not sent again; while a sync is awaited they are buffered.
        AddDrawCommand(theDrawCommand, theIsLoading: false, theSendToNetwork: false, theGotFromNetwork: true);
    }

    /// <summary>
    /// We group all currently selected objects. We do not care about empties being selected.
    /// Empties can not be grouped.
    /// </summary>
    public Guid GroupAllSelected()
    {
        // Groups the selected root nodes; the group's position and depth come from its children.
        Guid wNewGroupNode = Guid.NewGuid();

        // Generate guids
        Guid wRecordingNodeID = Guid.NewGuid();
        Guid wAnimationsNodeID = Guid.NewGuid();

        List<TTSceneGraphNode> wNodesSelected = itsSceneGraph.GetSceneGraphRootNodesSelected();
        Guid[] wSubObjects = new Guid[wNodesSelected.Count];

        for (int wIndex = 0; wIndex < wNodesSelected.Count; wIndex++)
        {
            wSubObjects[wIndex] = wNodesSelected[wIndex].GetID();
        }

        // Position and depth are derived from the selected children.
        itsSceneGraphEmptyManager.CalculateEmptyPositionBasedOnChildren(
            wSubObjects,
            out Vector3 wPosition,
            out float wDepth);

        // Create command to create NodeCreateEmpty
        TTDrawCommandNodeCreateGroup wCommand = new TTDrawCommandNodeCreateGroup();
        wCommand.Init(
            wNewGroupNode,
            wRecordingNodeID,
            wAnimationsNodeID,
            theIsFavourite:false,
            theCurrentPosition: wPosition,
            theCurrentScale:1.0f,
            theCurrentRotation:Quaternion.identity,
            theCurrentDepth:wDepth,
            theCurrentAlpha:1.0f,
            theAnimationSpeed:1.0f,
            wSubObjects
        );

        // Add the command and send it over the network
        AddDrawCommand(wCommand);

        // Select the group
        TTSceneGraphNode wNewGroup = itsSceneGraph.GetSceneGraphNode(wNewGroupNode);
        // Adds the group to the selection.
        itsSceneGraph.SetNodeSelected(wNewGroup, true);
        itsSceneGraph.SelectionChanged();

        return wNewGroupNode;
    }

    public void UnGroupAllSelected()
    {
        List<TTSceneGraphNode> wNodesSelected = itsSceneGraph.GetSceneGraphRootNodesSelected();
        List<TTSceneGraphNode> wEmptiesSelected = new List<TTSceneGraphNode>();

        // Only selected empties are ungrouped; other selected nodes are ignored.
        foreach (var wNode in wNodesSelected)
        {
            if (wNode is TTSceneGraphEmpty)
                wEmptiesSelected.Add(wNode);
        }

        // Their animations are cleared first, and OnReadyForUnGroup runs when that has finished.
        itsAnimationManager.ClearAnimationsAll(wEmptiesSelected, OnReadyForUnGroup, 10000);

        itsSceneGraph.SelectionChanged();
    }

    private void OnReadyForUnGroup(List<TTSceneGraphNode> theNodes)
    {
        List<Guid> wNodeIDs = new List<Guid>();

        foreach (var wNode in theNodes)
        {
            wNodeIDs.Add(wNode.GetID());
        }

        // Create command to ungroup the nodes
        TTDrawCommandNodeDelete wCommand = new TTDrawCommandNodeDelete();
        // A non-recursive delete makes ProcessCommand ungroup each empty instead of deleting its
        // children.
        wCommand.Init(wNodeIDs, false);

        // Add the command and send it over the network
        AddDrawCommand(wCommand);
    }
}
