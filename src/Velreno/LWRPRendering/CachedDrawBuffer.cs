/*
 * Keeps baked scene-graph layers in GPU buffers and draws them with indirect or procedural draws,
 * while unbaked layers are redrawn from their CPU data in the same depth order. UpdateIfNeeded
 * runs once per frame. When the layer set is dirty, RebuildCache lists the valid layers, records
 * per-instance entries, packs vertices, indices and indirect args into one of two buffer slots,
 * and builds the dispatch units; UpdateInstanceData then rewrites the per-instance transforms,
 * colors and alphas that changed. Before an Execute, a RefreshFrustumForCamera or
 * RefreshCullVolumeForBounds call may set a cull rect. Execute fills per-layer frame state, hands
 * the units to DispatchPlanner, and a DrawSink turns the planner's tokens into draws on either a
 * CommandBuffer or a RasterCommandBuffer. All state is static: Initialize, UpdateIfNeeded and
 * Execute share it, and Dispose resets it.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System;
using System.Text;

namespace Velreno.LWRPRendering
{
    /// <summary>
    /// GPU-cached drawing for baked scene graph layers.
    /// Unbaked layers still use the existing CPU path (DrawUtil) since their geometry changes every frame.
    /// </summary>
    public static class CachedDrawBuffer
    {
        // Per-instance data uploaded to GPU
        public struct InstanceData
        {
            /// <summary>
            /// For a per-layer slot this is the layer's draw matrix moved by its canonical wrap
            /// shift. For an image instance it is the image's own matrix moved by that shift, and
            /// for an image clone it is additionally moved by the clone's offset.
            /// </summary>
            public Matrix4x4 Transform;
            /// <summary>
            /// UpdateInstanceData always writes Vector4.one here; the layer's color read from its
            /// property source goes into AnimColor instead.
            /// </summary>
            public Vector4 OriginalColor;
            public Vector4 AnimColor;
            /// <summary>
            /// OriginalAlpha is the animations node's global alpha (1 without a node); AnimAlpha is
            /// the same value clamped to the range 0.2 to 1.
            /// </summary>
            public float OriginalAlpha;
            public float AnimAlpha;
            /// <summary>
            /// Written as the layer index times _depthBiasPerLayer, e.g. layer 4 with a magnitude
            /// of 0.0002 gives 0.0008, negated when the Z buffer is not reversed.
            /// </summary>
            public float LayerDepthBias; // per-dispatch depth offset for correct layer ordering
            /// <summary>
            /// With the pad, Marshal.SizeOf gives 112 bytes: 64 for the matrix, 32 for the two
            /// color vectors and 16 for the four floats. That size is the stride of the instance
            /// and placeholder buffers and the per-entry size in GpuBufferBytes, so adding or
            /// reordering fields changes what every reader of _InstanceBuffer sees.
            /// </summary>
            public float _pad1;          // alignment padding
        }

        /// <summary>
        /// Holds _bufferCapacity entries: every recorded instance first, then one per-layer slot
        /// for each stable id, starting at index _instanceCount.
        /// </summary>
        private static ComputeBuffer _instanceBuffer;
        /// <summary>
        /// CPU mirror uploaded to _instanceBuffer. A NativeArray cannot be tested for null, so
        /// _instanceDataAllocated records whether it currently owns memory that must be disposed.
        /// </summary>
        private static NativeArray<InstanceData> _instanceDataArray;
        private static bool _instanceDataAllocated;
        /// <summary>
        /// Number of entries in _instances, and also the base index of the per-layer stable-id
        /// slots in the instance data, the vertex LayerInstanceId values and the clone-offset
        /// blocks.
        /// </summary>
        private static int _instanceCount;
        /// <summary>
        /// ColorGeneration value already folded into the cached layer colors; a different current
        /// value means some color changed since the last forced or property-dirty update.
        /// </summary>
        private static int _colorGenerationSeen;

        // Mesh vertex cache (destroyed meshes are pruned on rebuild)
        private struct MeshVertexCache
        {
            /// <summary>
            /// Arrays read once from the Unity mesh. Colors may be shorter than Positions; vertices
            /// without a color are packed as opaque white.
            /// </summary>
            public Vector3[] Positions;
            public Color32[] Colors;
            public int[] Indices;
        }

        // Per-instance source draw data, built during cache rebuild
        private struct InstanceEntry
        {
            /// <summary>
            /// The mesh or image this instance draws; clone entries repeat their source image's
            /// node.
            /// </summary>
            public TTSceneGraphNode Node;
            public MaterialPropertyBlock OriginalProps;
            /// <summary>
            /// The AnimProps of a layer's property-source instance supplies the _Color value that
            /// becomes the layer's CachedAnimColor.
            /// </summary>
            public MaterialPropertyBlock AnimProps;
            /// <summary>
            /// Clone entries are added right after their source image in _instances, and
            /// UpdateInstanceData relies on that order when it moves the last non-clone image
            /// matrix by each clone's offset.
            /// </summary>
            public bool IsClone;
            public Vector2 CloneOffset;  // local-space offset for wrapping clones
            public bool UseLayerMatrix;  // meshes use layer-level matrix, images have their own transform
        }

        // Draw commands for non-baked elements (images) - drawn via DrawMesh from this path
        private struct DrawCommand
        {
            /// <summary>
            /// One DrawMesh call for an image or one of its clones. InstanceId is the index into
            /// _instances, and therefore into the instance buffer, that the draw passes to the
            /// shader as _BaseInstanceID.
            /// </summary>
            public Mesh Mesh;
            public Material Material;
            public int InstanceId;
            public Texture Texture;
        }

        // Per-layer args offsets into the indirect argument buffer
        private struct LayerArgs
        {
            /// <summary>
            /// Byte offsets of the first per-clone-slot args record for each draw kind; adding slot
            /// times PerCloneArgsStride selects one copy slot. Merged stays -1 for layers that do
            /// not start a merge run.
            /// </summary>
            public int Eraser;
            public int Content;
            public int Combined;
            public int Merged;
        }

        // Where a layer's indices and indirect args live in the unified buffers
        private struct LayerBufferSlot
        {
            /// <summary>
            /// Allocated in baked-layer order on every rebuild; _instanceCount plus StableId
            /// addresses the layer's per-layer instance slot and its nine-entry clone-offset block.
            /// </summary>
            public uint StableId;
            /// <summary>
            /// The eraser range always ends exactly where the content range begins, which is what
            /// lets the combined args draw both with one start index and the summed count.
            /// </summary>
            public int EraserIndexStart;
            public int EraserIndexCount;
            public int ContentIndexStart;
            public int ContentIndexCount;
            /// <summary>
            /// These three offsets point at single records drawn with 1 plus the clone count as
            /// instance count; each PerClone offset starts a block of MaxClonesPerLayer records
            /// drawn with one instance.
            /// </summary>
            public int EraserArgsOffset;
            public int ContentArgsOffset;
            public int CombinedArgsOffset;
            /// <summary>
            /// MergedLayerCount and PerCloneMergedContentArgsOffset are set only on the first layer
            /// of a merge run; every other layer keeps 0 and -1.
            /// </summary>
            public int MergedLayerCount;
            /// <summary>
            /// SharedLayerInstanceId is the instance slot a shared-mesh follower draws with, -1
            /// otherwise. SharedRunFirstInstanceId is the first member's slot of a Shared or Tagged
            /// merge run, -1 for classic runs and non-first layers.
            /// </summary>
            public int SharedLayerInstanceId;
            public int SharedRunFirstInstanceId;
            public int PerCloneEraserArgsOffset;
            public int PerCloneContentArgsOffset;
            public int PerCloneCombinedArgsOffset;
            public int PerCloneMergedContentArgsOffset;
            /// <summary>
            /// True when wrapping was on at the last rebuild and the layer's clone flags are
            /// nonzero; layers that are not eligible have zero-count records in copy slots 1 to 8.
            /// </summary>
            public bool IsWrapEligible;
        }

        /// <summary>
        /// One record per valid layer in depth order, baked and unbaked alike. Its list index is
        /// the layer index shared by the planner layout, _layerBounds, the cull entries, _frame and
        /// _layerArgs, so all of these must be rebuilt or invalidated together.
        /// </summary>
        private struct LayerCacheInfo
        {
            public TTSceneGraphLayer Layer;
            public TTSceneGraphAnimations AnimationsNode;
            /// <summary>
            /// Number of clone translations used for image clones, zero without wrapping;
            /// DrawLayerImages steps through draw commands with 1 plus this value.
            /// </summary>
            public int CachedCloneCount;
            /// <summary>
            /// The layer's instances are _instances from InstanceStart up to InstanceStart plus
            /// InstanceCount. A count of zero marks an unbaked layer, or a baked-type layer whose
            /// meshes and images were all inactive or meshless.
            /// </summary>
            public int InstanceStart;
            public int InstanceCount;
            /// <summary>
            /// Transform of the animations node; its matrix places every mesh of the layer, and its
            /// hasChanged flag signals a moved layer.
            /// </summary>
            public Transform SharedParent;
            /// <summary>
            /// Index of the first non-clone instance that is not an eraser mesh, falling back to
            /// InstanceStart when there is none; its AnimProps color becomes CachedAnimColor.
            /// </summary>
            public int PropertySourceIndex;
            public bool HasImages;
            /// <summary>
            /// A layer's draw commands run from here up to the next layer's DrawCommandStart, or to
            /// the end of _drawCommands for the last layer.
            /// </summary>
            public int DrawCommandStart;
            public float CachedOriginalAlpha;
            public Vector4 CachedAnimColor;
            public float CachedAnimAlpha;
            /// <summary>
            /// Vertex and index totals over the layer's active meshes, used only to size the
            /// staging arrays before the unified buffers are packed.
            /// </summary>
            public int CachedBaseVertexCount;
            public int CachedBaseIndexCount;
            public byte CachedCloneFlags;
            /// <summary>
            /// Translation that moves the layer's center into the canonical wrap cell; zero without
            /// wrapping. Recomputed by UpdateInstanceData for each layer it rewrites.
            /// </summary>
            public Vector2 CanonicalShift;
            public LayerBufferSlot BufferSlot;
            /// <summary>
            /// Local-space box of the layer's eraser vertices. It widens the overlap box used by
            /// the self-overlap test, since eraser geometry can reach beyond the layer's bounds.
            /// </summary>
            public bool HasEraserExtent;
            public Vector2 EraserLocalMin;
            public Vector2 EraserLocalMax;
            /// <summary>
            /// Cacheable and the two active counts form the content state that
            /// CacheMatchesSceneGraph compares to decide whether a depth reorder needs a rebuild.
            /// </summary>
            public bool Cacheable;
            public int ActiveMeshCount;
            public int ActiveImageCount;
        }

        // Index ranges of the leader layer of a shared-mesh group
        private struct SharedGroupData
        {
            /// <summary>
            /// Published by a shared group's leader while it is packed. Followers always come later
            /// in layer order, so they copy these ranges and eraser extent instead of packing their
            /// own vertices and indices.
            /// </summary>
            public int EraserIndexStart;
            public int EraserIndexCount;
            public int ContentIndexStart;
            public int ContentIndexCount;
            public bool HasEraserExtent;
            public Vector2 EraserLocalMin;
            public Vector2 EraserLocalMax;
        }

        /// <summary>
        /// LeaderLayerIndex is the first layer, in order, whose first active mesh has this handle.
        /// A group whose MemberCount stays 1 is treated as unshared.
        /// </summary>
        private struct SharedGroupEntry
        {
            public int LeaderLayerIndex;
            public int MemberCount;
        }

        // Cached per-layer cull result, keyed by bounds stamp and canonical shift
        private struct CullEntry
        {
            /// <summary>
            /// Bounds stamp the entry was computed from. Stamps are never 0, so an entry cleared to
            /// 0 never matches and is recomputed on first use.
            /// </summary>
            public int Stamp;
            public Vector2 Shift;
            /// <summary>
            /// One bit per copy slot, set when that copy's box meets the cull rect, e.g. 0x1FF when
            /// all nine wrap slots are visible.
            /// </summary>
            public ushort Mask;
            public bool SelfOverlap;
        }

        // Stored cache data
        private static readonly List<DrawCommand> _drawCommands = new List<DrawCommand>();
        /// <summary>
        /// RebuildCache clears and refills _drawCommands, _instances and _layerCacheInfos together;
        /// their indices point into each other, so none may be changed on its own.
        /// </summary>
        private static readonly List<InstanceEntry> _instances = new List<InstanceEntry>();
        /// <summary>
        /// Unbaked layers in depth order. BuildUnitList matches them, one by one and in the same
        /// order, against the zero-instance layers of _layerCacheInfos.
        /// </summary>
        private static readonly List<TTSceneGraphLayer> _unbakedLayers = new List<TTSceneGraphLayer>();
        // Depth-sort positions of the unbaked layers, parallel to _unbakedLayers (index-paired).
        private static readonly List<int> _unbakedLayerDrawOrders = new List<int>();
        private static readonly List<LayerCacheInfo> _layerCacheInfos = new List<LayerCacheInfo>();
        /// <summary>
        /// _geometryDirty requests a rebuild. _forceFullUpdate makes the next UpdateInstanceData
        /// rewrite every baked layer. _anyTransformChanged lets that update run when something may
        /// have moved.
        /// </summary>
        private static bool _geometryDirty = true;
        private static bool _forceFullUpdate = true;
        private static bool _anyTransformChanged = true;
        // Generation of the position/scale inputs already folded into the per-instance GPU data.
        // -1 never matches a real generation, forcing the first full update to do real work.
        private static int _lastTransformGeneration = -1;
        /// <summary>
        /// Whether UpdateInstanceData may read and clear Transform.hasChanged on the shared parents
        /// in this frame's update.
        /// </summary>
        private static bool _consumeTransformChanges = true;
        /// <summary>
        /// Time.frameCount of the last UpdateIfNeeded run; a second call in the same frame returns
        /// at once.
        /// </summary>
        private static int _lastUpdateFrame = -1;
        /// <summary>
        /// Last DepthSortGeneration seen. A new value makes UpdateIfNeeded compare the cached layer
        /// list against the scene graph.
        /// </summary>
        private static int _lastDepthSortGeneration = -1;
        /// <summary>
        /// Frame in which MarkDirty first set _geometryDirty; a deferred rebuild waits for any
        /// later frame.
        /// </summary>
        private static int _dirtyFrame = -1;
        private static bool _immediateRebuild = false;
        /// <summary>
        /// Capacity, in entries, of both _instanceBuffer and _instanceDataArray.
        /// </summary>
        private static int _bufferCapacity = 0;
        // Without indirect argument buffer support the indices are fetched manually in the shader.
        private static bool _manualIndexFetch = !SystemInfo.supportsIndirectArgumentsBuffer;

        // Shader property IDs
        private static readonly int BaseInstanceIdProp = Shader.PropertyToID("_BaseInstanceID");
        private static readonly int UseCachedProp = Shader.PropertyToID("_UseCachedInstancing");
        private static readonly int UseAnimColorProp = Shader.PropertyToID("_UseAnimColor");
        private static readonly int InstanceBufferProp = Shader.PropertyToID("_InstanceBuffer");
        private static readonly int MainTexProp = Shader.PropertyToID("_MainTex");
        private static readonly int ColorProp = Shader.PropertyToID("_Color");
        private static readonly int AlphaProp = Shader.PropertyToID("_Alpha");
        private static readonly int LayerDepthBiasProp = Shader.PropertyToID("_LayerDepthBias");
        private static readonly int CloneIdxOverrideProp = Shader.PropertyToID("_CloneIdxOverride");

        // Double-buffered unified vertex/index/indirect-args buffers. Each upload writes into the
        // opposite slot from the one the GPU may still be reading for the previous frame.
        private static readonly GraphicsBuffer[] _unifiedVertexBuffers = new GraphicsBuffer[2];
        private static readonly GraphicsBuffer[] _unifiedIndexBuffers = new GraphicsBuffer[2];
        private static readonly GraphicsBuffer[] _indirectArgsBuffers = new GraphicsBuffer[2];
        /// <summary>
        /// Per-slot element capacities. ComputeCapacity compares against them when refitting, and
        /// GpuBufferBytes multiplies them by the element sizes.
        /// </summary>
        private static readonly int[] _vertexCapacities = new int[2];
        private static readonly int[] _indexCapacities = new int[2];
        private static readonly int[] _argsCapacities = new int[2];
        /// <summary>
        /// Slot that Execute binds. UploadUnifiedBuffers writes the other slot and only then flips
        /// this index.
        /// </summary>
        private static int _activeBufferIdx = 0;
        /// <summary>
        /// Element counts of the packed data. _unifiedArgsCount counts five-uint args records, not
        /// single uints.
        /// </summary>
        private static int _unifiedVertexCount;
        private static int _unifiedIndexCount;
        private static int _unifiedArgsCount;

        // Per-layer stable ids, allocated in layer order on every rebuild.
        private static readonly StableIdAllocator _stableIds = new StableIdAllocator();

        // Per-stable-id clone offsets, MaxClonesPerLayer entries per id.
        private static readonly GraphicsBuffer[] _cloneOffsetBuffers = new GraphicsBuffer[2];
        private static readonly int[] _cloneOffsetCapacities = new int[2];
        private static readonly int CloneOffsetsProp = Shader.PropertyToID("_CloneOffsets");
        private const int MaxClonesPerLayer = 9; // 3x3: own copy + 8 neighbours
        /// <summary>
        /// CPU staging for the clone offsets: MaxClonesPerLayer Vector2 values for every
        /// instance-slot index up to _instanceCount plus the layer count.
        /// </summary>
        private static Vector2[] _cloneOffsetStaging;

        /// <summary>
        /// Staging arrays hold the whole packed content before upload. The manual index path also
        /// reads args from _argsStaging at draw time, so it must stay in step with the active slot.
        /// </summary>
        private static UnifiedVertex[] _vertexStaging;
        private static int[] _indexStaging;
        private static uint[] _argsStaging;

        // Reusable per-layer scratch for the unified buffer build
        private static int[] _tempMeshVertStarts;
        /// <summary>
        /// Per-mesh scratch indexed by the mesh's position in its layer's list; valid only while
        /// one layer is being packed.
        /// </summary>
        private static bool[] _tempMeshIsEraser;
        private static MeshVertexCache[] _tempMeshCaches;
        private static bool[] _tempMeshActive;
        /// <summary>
        /// Set by the shared-mesh grouping: shared marks every member of a group with two or more
        /// layers, follower marks every member except the leader.
        /// </summary>
        private static bool[] _layerIsSharedFollower;
        private static bool[] _layerIsShared;

        /// <summary>
        /// Keyed by the Unity mesh. Entries for destroyed meshes are removed at the start of each
        /// BuildUnifiedBuffers, and ForgetMesh removes one entry on request.
        /// </summary>
        private static readonly Dictionary<Mesh, MeshVertexCache> _meshVertexCache = new Dictionary<Mesh, MeshVertexCache>();
        // Reusable scratch for prune candidates — the prune must not mutate _meshVertexCache
        // while enumerating it, and this runs every rebuild so allocate it once.
        private static readonly List<Mesh> _meshPruneList = new List<Mesh>();
        /// <summary>
        /// _sharedGroups counts members per mesh handle during grouping; _sharedGroupData receives
        /// each leader's packed ranges once that leader has been packed.
        /// </summary>
        private static readonly Dictionary<MeshHandle, SharedGroupEntry> _sharedGroups = new Dictionary<MeshHandle, SharedGroupEntry>();
        private static readonly Dictionary<MeshHandle, SharedGroupData> _sharedGroupData = new Dictionary<MeshHandle, SharedGroupData>();
        private static readonly int UseVertexPullingProp = Shader.PropertyToID("_UseVertexPulling");
        private static readonly int UnifiedVertexBufferProp = Shader.PropertyToID("_UnifiedVertexBuffer");
        private static readonly int UseSharedMeshProp = Shader.PropertyToID("_UseSharedMesh");
        private static readonly int SharedLayerInstanceIdProp = Shader.PropertyToID("_SharedLayerInstanceId");
        private static readonly int UnifiedIndexBufferProp = Shader.PropertyToID("_UnifiedIndexBuffer");
        private static readonly int IndexStartProp = Shader.PropertyToID("_IndexStart");
        private static readonly int ManualIndexFetchProp = Shader.PropertyToID("_ManualIndexFetch");

        // Placeholder buffers for when cached instancing is off
        private static GraphicsBuffer _placeholderVertexBuffer;
        private static GraphicsBuffer _placeholderCloneOffsetBuffer;
        // 1-element stub for the _UnifiedIndexBuffer binding — the manual path binds the live
        // slot's buffer directly instead (see IndexBufferForShader).
        private static GraphicsBuffer _placeholderIndexBuffer;
        /// <summary>
        /// Guards Initialize against running twice; Dispose clears it.
        /// </summary>
        private static ComputeBuffer _placeholderInstanceBuffer;
        private static bool _initialized;

        // Per-frame tile offsets array (reused each frame to avoid allocation)
        private static readonly Vector2[] _tileOffsets = new Vector2[MaxClonesPerLayer];

        // Per-layer wrap-copy offsets (reused each frame to avoid allocation)
        private static readonly Vector2[] _unbakedCopyOffsets = new Vector2[MaxClonesPerLayer];
        /// <summary>
        /// When set, UpdateIfNeeded always reports a transform change and UpdateInstanceData runs
        /// every frame, because image instance matrices are recomputed from their nodes on each
        /// pass.
        /// </summary>
        private static bool _anyBakedLayerHasImages;

        // Reusable MPB for image draw commands (avoid allocation per frame)
        private static MaterialPropertyBlock _imageMPB;

        // When set, eraser mesh indices are left out of the unified index buffer.
        private static bool _ignoreErasers = false;

        // Counters of the last Execute, read by DumpDrawOrder and the public statistics.
        private static int _execDispatch;
        private static int _execClear;
        private static int _execImage;
        private static int _execUnbaked;
        /// <summary>
        /// Frame whose FrameDispatchCount and FrameClearCount are currently being summed.
        /// </summary>
        private static int _counterFrame = -1;

        // Cull state
        private static Vector2 _cullMin;
        /// <summary>
        /// Cull rect in world XY, already widened by the margin on every side.
        /// </summary>
        private static Vector2 _cullMax;
        private static float _cullMarginWorldUnits;
        /// <summary>
        /// Set by the refresh calls and cleared at the end of every Execute, so an Execute culls
        /// only if a refresh came before it; otherwise all slots count as visible.
        /// </summary>
        private static bool _frustumValidThisCall;
        /// <summary>
        /// Kept per-layer world boxes, indexed like _layerCacheInfos and grown on demand.
        /// </summary>
        private static LayerBoundsState[] _layerBounds;
        /// <summary>
        /// Least-recently-used set of four cull contexts, so a few alternating cull keys keep their
        /// cached entries instead of clearing one shared table on every call.
        /// </summary>
        private static readonly CullContext[] _cullContexts = new CullContext[4];
        private const int CullContextCount = 4;

        // Dispatch plan
        private static DispatchPlanner.Unit[] _units;
        /// <summary>
        /// _units up to _unitCount are the dispatch units in draw order; _unitOfLayer maps each
        /// layer to its unit or -1, and _rootOfLayer to its root group.
        /// </summary>
        private static int _unitCount;
        private static DispatchPlanner.LayerFrameState[] _frame;
        /// <summary>
        /// Per-layer base arg offsets read by DrawSink.Draw.
        /// </summary>
        private static LayerArgs[] _layerArgs;
        private static int[] _unitOfLayer;
        private static int[] _rootOfLayer;
        private static int _layoutLayerCount;
        private static readonly DispatchPlanner.Scratch _planScratch = new DispatchPlanner.Scratch();

        // Oversized buffer slots are released a few frames after the switch away from them.
        private const int DeferredReleaseFrames = 3;
        /// <summary>
        /// Slot waiting to be disposed and the frame from which it may be; a slot of -1 means
        /// nothing is pending.
        /// </summary>
        private static int _deferredReleaseFrame;
        private static int _deferredReleaseSlot = -1;

        // Cull entries computed for one cull key (rect, slot count, period, margin).
        private sealed class CullContext
        {
            /// <summary>
            /// Key fields compared by Matches; Entries holds one cull entry per layer index.
            /// </summary>
            public bool Cull;
            public int Slots;
            public Vector2 CullMin;
            public Vector2 CullMax;
            public Vector2 Period;
            public float Margin;
            public CullEntry[] Entries;
            /// <summary>
            /// Frame of last use for least-recently-used recycling. -1, set at creation and by
            /// invalidation, makes a context the first to be reused.
            /// </summary>
            public int LastUsedFrame = -1;

            public bool Matches(bool cull, int slots, Vector2 cullMin, Vector2 cullMax, Vector2 period, float margin)
            {
                // Scalar keys are compared exactly, so any change in period or margin selects a
                // different context.
                return Entries != null
                    && Cull == cull && Slots == slots && Period.Equals(period) && Margin == margin
                    // Non-cull entries never read the cull rect.
                    && (!cull || (CullMin.Equals(cullMin) && CullMax.Equals(cullMax)));
            }
        }

        /// <summary>
        /// Dispatch and depth-clear totals summed over every Execute call of the current frame.
        /// </summary>
        public static int FrameDispatchCount { get; private set; }
        public static int FrameClearCount { get; private set; }

        // Per-layer world-space box kept between frames.
        private struct LayerBoundsState
        {
            /// <summary>
            /// Stamp is 0 only for a never-computed or cleared entry.
            /// </summary>
            public int Stamp;     // bumps each time the box is recomputed
            public int BoxVersion; // the node's box version captured at the last recompute
            /// <summary>
            /// World XY box of the layer, computed from its animations node under the shared
            /// parent's raw, unflipped matrix.
            /// </summary>
            public Vector2 Min;
            public Vector2 Max;
            public Vector2 Center;       // box center for the canonical shift
            public Vector2 OverlapMin;   // combined box/eraser extent
            public Vector2 OverlapMax;
        }

        // Draw target abstraction shared by CommandBuffer and RasterCommandBuffer.
        private interface ICmd
        {
            /// <summary>
            /// ExecuteUnifiedPath and DrawSink are generic over the two struct adapters below, so
            /// one planning path drives both buffer types.
            /// </summary>
            void SetGlobalInt(int theId, int theValue);
            void ClearDepth();
            void DrawIndirect(Material theMat, int thePass, int theArgsByteOffset);
            void DrawImages(int theLayerIdx, int theSlot, Material theImageMat);
            void DrawUnbaked(Material theLineMat, Material theImageMat, Material theEraserMat, Vector2 theUniverseSize, bool theWrapping, bool theColorCoding, int theUnbakedIdx);
            void DrawUnbakedCopy(Material theLineMat, Material theImageMat, Material theEraserMat, Vector2 theUniverseSize, bool theWrapping, bool theColorCoding, int theUnbakedIdx, int theSlot);
        }

        /// <summary>
        /// Forwards to the CommandBuffer overloads of this class. Used as a struct type argument,
        /// it is called without boxing.
        /// </summary>
        private readonly struct CmdBufAdapter : ICmd
        {
            private readonly CommandBuffer _cmd;

            public CmdBufAdapter(CommandBuffer cmd)
            {
                _cmd = cmd;
            }

            public void SetGlobalInt(int theId, int theValue)
            {
                _cmd.SetGlobalInt(theId, theValue);
            }

            public void ClearDepth()
            {
                CachedDrawBuffer.ClearDepth(_cmd);
            }

            public void DrawIndirect(Material theMat, int thePass, int theArgsByteOffset)
            {
                // With indirect-argument support the GPU reads index count, instance count and
                // start index from the active args buffer at the given byte offset.
                if (!_manualIndexFetch)
                {
                    _cmd.DrawProceduralIndirect(_unifiedIndexBuffers[_activeBufferIdx], Matrix4x4.identity, theMat, thePass,
                        MeshTopology.Triangles, _indirectArgsBuffers[_activeBufferIdx], theArgsByteOffset);
                    return;
                }
                // Without it, the same record is read from _argsStaging on the CPU; a record with
                // zero indices or zero instances draws nothing.
                if (!TryReadManualArgs(theArgsByteOffset, out int indexCount, out int instanceCount, out int startIndex))
                {
                    return;
                }
                // DrawProcedural takes no start index, so it is sent as _IndexStart for the
                // shader's own reads from _UnifiedIndexBuffer.
                _cmd.SetGlobalInt(IndexStartProp, startIndex);
                _cmd.DrawProcedural(Matrix4x4.identity, theMat, thePass, MeshTopology.Triangles, indexCount, instanceCount);
            }

            public void DrawImages(int theLayerIdx, int theSlot, Material theImageMat)
            {
                DrawLayerImages(_cmd, theLayerIdx, theSlot, theImageMat);
            }

            public void DrawUnbaked(Material theLineMat, Material theImageMat, Material theEraserMat, Vector2 theUniverseSize, bool theWrapping, bool theColorCoding, int theUnbakedIdx)
            {
                DrawUnbakedLayer(_cmd, theLineMat, theImageMat, theEraserMat, theUniverseSize, theWrapping, theColorCoding, theUnbakedIdx);
            }

            public void DrawUnbakedCopy(Material theLineMat, Material theImageMat, Material theEraserMat, Vector2 theUniverseSize, bool theWrapping, bool theColorCoding, int theUnbakedIdx, int theSlot)
            {
                DrawUnbakedLayerCopy(_cmd, theLineMat, theImageMat, theEraserMat, theUniverseSize, theWrapping, theColorCoding, theUnbakedIdx, theSlot);
            }
        }

        /// <summary>
        /// Same forwarding for the render-graph path through a RasterCommandBuffer.
        /// </summary>
        private readonly struct RasterCmdBufAdapter : ICmd
        {
            private readonly RasterCommandBuffer _cmd;

            public RasterCmdBufAdapter(RasterCommandBuffer cmd)
            {
                _cmd = cmd;
            }

            public void SetGlobalInt(int theId, int theValue)
            {
                _cmd.SetGlobalInt(theId, theValue);
            }

            public void ClearDepth()
            {
                CachedDrawBuffer.ClearDepth(_cmd);
            }

            public void DrawIndirect(Material theMat, int thePass, int theArgsByteOffset)
            {
                if (!_manualIndexFetch)
                {
                    _cmd.DrawProceduralIndirect(_unifiedIndexBuffers[_activeBufferIdx], Matrix4x4.identity, theMat, thePass,
                        MeshTopology.Triangles, _indirectArgsBuffers[_activeBufferIdx], theArgsByteOffset);
                    return;
                }
                if (!TryReadManualArgs(theArgsByteOffset, out int indexCount, out int instanceCount, out int startIndex))
                {
                    return;
                }
                _cmd.SetGlobalInt(IndexStartProp, startIndex);
                _cmd.DrawProcedural(Matrix4x4.identity, theMat, thePass, MeshTopology.Triangles, indexCount, instanceCount);
            }

            public void DrawImages(int theLayerIdx, int theSlot, Material theImageMat)
            {
                DrawLayerImages(_cmd, theLayerIdx, theSlot, theImageMat);
            }

            public void DrawUnbaked(Material theLineMat, Material theImageMat, Material theEraserMat, Vector2 theUniverseSize, bool theWrapping, bool theColorCoding, int theUnbakedIdx)
            {
                DrawUnbakedLayer(_cmd, theLineMat, theImageMat, theEraserMat, theUniverseSize, theWrapping, theColorCoding, theUnbakedIdx);
            }

            public void DrawUnbakedCopy(Material theLineMat, Material theImageMat, Material theEraserMat, Vector2 theUniverseSize, bool theWrapping, bool theColorCoding, int theUnbakedIdx, int theSlot)
            {
                DrawUnbakedLayerCopy(_cmd, theLineMat, theImageMat, theEraserMat, theUniverseSize, theWrapping, theColorCoding, theUnbakedIdx, theSlot);
            }
        }

        // Receives the planner's draw tokens and turns them into draws, setting globals only on change.
        private struct DrawSink<TCmd> : DispatchPlanner.ISink where TCmd : struct, ICmd
        {
            /// <summary>
            /// Mirrors of the last values sent for the shared-mesh flag, shared id and clone slot,
            /// so consecutive draws with the same values skip redundant SetGlobalInt calls.
            /// </summary>
            private readonly TCmd _cmd;
            private readonly Material _lineMat;
            private readonly Material _imageMat;
            private readonly Material _eraserMat;
            private readonly Vector2 _universeSize;
            private readonly bool _wrapping;
            private readonly bool _colorCoding;
            private int _prevCloneIdx;
            private bool _prevShared;
            private int _prevSharedId;

            public DrawSink(TCmd cmd, Material lineMat, Material imageMat, Material eraserMat, Vector2 universeSize, bool wrapping, bool colorCoding)
            {
                _cmd = cmd;
                _lineMat = lineMat;
                _imageMat = imageMat;
                _eraserMat = eraserMat;
                _universeSize = universeSize;
                _wrapping = wrapping;
                _colorCoding = colorCoding;
                _prevCloneIdx = -1;
                _prevShared = false;
                _prevSharedId = -1;
            }

            /// <summary>
            /// Without the unified material nothing is drawn and no dispatch is counted.
            /// </summary>
            public void Draw(int theLayerIdx, int theSlot, DispatchPlanner.DrawKind theKind, int theSharedLayerInstanceId)
            {
                if (_uberMat == null)
                {
                    return;
                }

                // A non-negative id turns on the shared-mesh path with that instance slot; -1
                // turns it off if it was on.
                if (theSharedLayerInstanceId >= 0)
                {
                    if (!_prevShared || _prevSharedId != theSharedLayerInstanceId)
                    {
                        _cmd.SetGlobalInt(UseSharedMeshProp, 1);
                        _cmd.SetGlobalInt(SharedLayerInstanceIdProp, theSharedLayerInstanceId);
                        _prevShared = true;
                        _prevSharedId = theSharedLayerInstanceId;
                    }
                }
                else
                {
                    ResetShared();
                }

                // The copy slot goes to _CloneIdxOverride only when it differs from the last value
                // sent.
                if (theSlot != _prevCloneIdx)
                {
                    _cmd.SetGlobalInt(CloneIdxOverrideProp, theSlot);
                    _prevCloneIdx = theSlot;
                }

                LayerArgs args = _layerArgs[theLayerIdx];
                // Records for consecutive copy slots are PerCloneArgsStride bytes apart, e.g. slot
                // 4 adds 80 bytes to the layer's base offset for the chosen kind.
                int slotOffset = theSlot * PerCloneArgsStride;
                switch (theKind)
                {
                    // Combined draws with pass -1, every pass of the material; Eraser uses pass 0;
                    // Content and MergedContent use pass 1.
                    case DispatchPlanner.DrawKind.Combined:
                        _cmd.DrawIndirect(_uberMat, -1, args.Combined + slotOffset);
                        break;
                    case DispatchPlanner.DrawKind.Content:
                        _cmd.DrawIndirect(_uberMat, 1, args.Content + slotOffset);
                        break;
                    case DispatchPlanner.DrawKind.Eraser:
                        _cmd.DrawIndirect(_uberMat, 0, args.Eraser + slotOffset);
                        break;
                    case DispatchPlanner.DrawKind.MergedContent:
                        _cmd.DrawIndirect(_uberMat, 1, args.Merged + slotOffset);
                        break;
                }
                _execDispatch++;
            }

            /// <summary>
            /// Images are drawn with DrawMesh from instance data, so vertex pulling is switched off
            /// and cached instancing on around the call, then both are set back for the planner's
            /// next draws.
            /// </summary>
            public void Images(int theLayerIdx, int theSlot)
            {
                ResetShared();
                _cmd.SetGlobalInt(UseVertexPullingProp, 0);
                _cmd.SetGlobalInt(UseCachedProp, 1);
                _cmd.DrawImages(theLayerIdx, theSlot, _baseImgMat);
                _cmd.SetGlobalInt(UseCachedProp, 0);
                _cmd.SetGlobalInt(UseVertexPullingProp, 1);
            }

            /// <summary>
            /// Unbaked layers draw plain CPU meshes: both cached flags are off during the draw, and
            /// vertex pulling is switched back on afterwards.
            /// </summary>
            public void Unbaked(int theLayerIdx, int theUnbakedIdx)
            {
                ResetShared();
                _cmd.SetGlobalInt(UseVertexPullingProp, 0);
                _cmd.SetGlobalInt(UseCachedProp, 0);
                _cmd.DrawUnbaked(_lineMat, _imageMat, _eraserMat, _universeSize, _wrapping, _colorCoding, theUnbakedIdx);
                _cmd.SetGlobalInt(UseVertexPullingProp, 1);
            }

            public void UnbakedCopy(int theLayerIdx, int theUnbakedIdx, int theSlot)
            {
                ResetShared();
                _cmd.SetGlobalInt(UseVertexPullingProp, 0);
                _cmd.SetGlobalInt(UseCachedProp, 0);
                _cmd.DrawUnbakedCopy(_lineMat, _imageMat, _eraserMat, _universeSize, _wrapping, _colorCoding, theUnbakedIdx, theSlot);
                _cmd.SetGlobalInt(UseVertexPullingProp, 1);
            }

            public void ClearDepth()
            {
                _cmd.ClearDepth();
            }

            private void ResetShared()
            {
                if (!_prevShared)
                {
                    return;
                }
                _cmd.SetGlobalInt(UseSharedMeshProp, 0);
                _prevShared = false;
            }

            /// <summary>
            /// Leaves the globals as later passes expect them: shared mesh off and clone override
            /// -1.
            /// </summary>
            public void Finish()
            {
                ResetShared();
                if (_prevCloneIdx != -1)
                {
                    _cmd.SetGlobalInt(CloneIdxOverrideProp, -1);
                    _prevCloneIdx = -1;
                }
            }
        }

        // Drops a mesh's cached vertex data.
        internal static void ForgetMesh(UnityEngine.Mesh theMesh)
        {
            // A null mesh is ignored. After removal, the next GetOrCacheMesh for that mesh reads
            // its arrays from Unity again.
            if (theMesh != null)
            {
                _meshVertexCache.Remove(theMesh);
            }
        }

        // Cached vertex data for one mesh, read once from the Unity mesh.
        private static CachedDrawBuffer.MeshVertexCache GetOrCacheMesh(Mesh unityMesh)
        {
            CachedDrawBuffer.MeshVertexCache cached;
            // Mesh arrays are read from Unity only on a miss; changes made later to a cached
            // mesh's data stay unseen until its entry is dropped.
            if (_meshVertexCache.TryGetValue(unityMesh, out cached))
            {
                return cached;
            }
            cached = new CachedDrawBuffer.MeshVertexCache
            {
                Positions = unityMesh.vertices,
                Colors = unityMesh.colors32,
                Indices = unityMesh.triangles
            };
            _meshVertexCache[unityMesh] = cached;
            return cached;
        }

        /// <summary>
        /// Capacity for a buffer currently holding theCurrent, needing theRequired: the next power
        /// of two at or above minimum and required when growing; shrunk to that power only once the
        /// need drops below a quarter of the current capacity.
        /// Pure function of its inputs, so the policy is testable without buffers.
        /// </summary>
        public static int ComputeCapacity(int theCurrent, int theRequired, int theMinimum)
        {
            // Candidate is the next power of two of the larger of required and minimum, e.g.
            // required 300 with minimum 256 gives 512.
            int aCandidate = NextPowerOfTwo(Mathf.Max(theRequired, theMinimum));
            // Grows whenever the candidate exceeds the current capacity, e.g. current 512 and
            // required 600 give 1024; current 0 and required 0 with minimum 256 give 256.
            if (theCurrent < aCandidate)
            {
                return aCandidate;
            }
            // Shrinks only when the need drops below a quarter: current 1024 and required 200 give
            // candidate 256, and 200 is below 256, so 256 is returned. With required 300 the
            // candidate is 512, but 300 is not below 256, so 1024 stays.
            if (theCurrent > aCandidate && theRequired < theCurrent / SizeShrinkDivisor)
            {
                return aCandidate;
            }
            return theCurrent;
        }

        // Shrink threshold: content below a quarter of capacity releases the buffer to the smaller size.
        private const int SizeShrinkDivisor = 4;

        /// <summary>
        /// Reallocates without copying whenever the policy gives another size, so contents are lost
        /// on growth and on shrink; callers refill the whole array afterwards. The minimum is 256
        /// elements.
        /// </summary>
        private static void EnsureStagingCapacity<T>(ref T[] array, int required)
        {
            int capacity = ComputeCapacity(array != null ? array.Length : 0, required, 256);
            if (array == null || array.Length != capacity)
            {
                array = new T[capacity];
            }
        }

        /// <summary>
        /// Grows only, never shrinks, and copies the first keep elements. Used where tagged indices
        /// are appended after indices already packed in the same array.
        /// </summary>
        private static void GrowStagingKeeping<T>(ref T[] array, int required, int keep)
        {
            if (array != null && array.Length >= required)
            {
                return;
            }
            int capacity = ComputeCapacity(array != null ? array.Length : 0, required, 256);
            T[] grown = new T[capacity];
            if (array != null && keep > 0)
            {
                Array.Copy(array, grown, keep);
            }
            array = grown;
        }

        /// <summary>
        /// Turns a byte offset into a uint index: dividing by 20 gives the record number, and times
        /// 5 its first uint. E.g. byte 600 is record 30, starting at uint 150.
        /// </summary>
        private static bool TryReadManualArgs(int theArgsByteOffset, out int theIndexCount, out int theInstanceCount, out int theStartIndex)
        {
            theIndexCount = 0;
            theInstanceCount = 0;
            theStartIndex = 0;
            int argsIdx = theArgsByteOffset / PerCloneArgsStride * 5;
            // Fails when nothing was packed or the record lies beyond the packed args.
            if (_argsStaging == null || argsIdx < 0 || argsIdx + 2 >= _unifiedArgsCount * 5)
            {
                return false;
            }
            theIndexCount = (int)_argsStaging[argsIdx];
            theInstanceCount = (int)_argsStaging[argsIdx + 1];
            theStartIndex = (int)_argsStaging[argsIdx + 2];
            // Counts are stored as uint and read back as int here.
            return theIndexCount > 0 && theInstanceCount > 0;
        }

        // The live slot's index buffer when indices are fetched manually, else the 1-element stub.
        private static GraphicsBuffer IndexBufferForShader()
        {
            // Created on demand, so a call before Initialize or after Dispose still has a stub to
            // bind.
            if (_placeholderIndexBuffer == null)
            {
                _placeholderIndexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(int));
            }
            GraphicsBuffer indexBuffer = _unifiedIndexBuffers[_activeBufferIdx];
            // Returns the live index buffer only when it exists and was created with the
            // Structured target, which UploadUnifiedBuffers uses only in manual mode; otherwise
            // the stub is bound.
            if (_manualIndexFetch && indexBuffer != null && indexBuffer.target == GraphicsBuffer.Target.Structured)
            {
                return indexBuffer;
            }
            return _placeholderIndexBuffer;
        }

        /// <summary>
        /// Initialize the cache. Call once after the scene graph itself is set up.
        /// </summary>
        public static void Initialize(TTSceneGraph sceneGraph, TTSceneGraphLayerManager layerManager)
        {
            // Repeat calls do nothing until Dispose clears the flag.
            if (_initialized)
            {
                return;
            }

            // Node creation, node destruction and bake-state changes mark the cache dirty for a
            // deferred rebuild; a finished bulk creation asks for an immediate one.
            sceneGraph.EventNodeCreated += id => OnNodeCreated(sceneGraph, id);
            sceneGraph.EventBulkCreationComplete += _ => MarkDirtyImmediate();
            sceneGraph.EventNodeDestroyedLayer += _ => MarkDirty();
            layerManager.EventBakeStateChanged += () => MarkDirty();

            // Sign of the per-layer depth bias: positive with a reversed Z buffer, negative
            // otherwise. RebuildCache later scales the magnitude down for large layer counts.
            _depthBiasPerLayer = SystemInfo.usesReversedZBuffer ? DepthBiasPerLayerMagnitude : -DepthBiasPerLayerMagnitude;
            Shader.SetGlobalInt(CloneIdxOverrideProp, -1);

            // One-element placeholders keep every global buffer bound to something valid before
            // any cached data exists.
            if (_placeholderInstanceBuffer == null)
            {
                _placeholderInstanceBuffer = new ComputeBuffer(1, Marshal.SizeOf<InstanceData>());
            }
            // Create placeholder vertex buffer for when vertex pulling is off (no caching mode)
            if (_placeholderVertexBuffer == null)
            {
                _placeholderVertexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1,
                    Marshal.SizeOf<UnifiedVertex>());
            }
            if (_placeholderCloneOffsetBuffer == null)
            {
                _placeholderCloneOffsetBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(float) * 2);
            }
            if (_placeholderIndexBuffer == null)
            {
                _placeholderIndexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(int));
            }
            Shader.SetGlobalBuffer(InstanceBufferProp, _placeholderInstanceBuffer);
            Shader.SetGlobalBuffer(UnifiedVertexBufferProp, _placeholderVertexBuffer);
            Shader.SetGlobalBuffer(CloneOffsetsProp, _placeholderCloneOffsetBuffer);
            Shader.SetGlobalBuffer(UnifiedIndexBufferProp, _placeholderIndexBuffer);
            Shader.SetGlobalInt(ManualIndexFetchProp, _manualIndexFetch ? 1 : 0);
            Shader.SetGlobalInt(IndexStartProp, 0);

            _initialized = true;
        }

        /// <summary>
        /// Only a new line whose layer is currently in _unbakedLayers skips the dirty mark. Any
        /// other node, including a line of a baked layer, marks the cache dirty.
        /// </summary>
        private static void OnNodeCreated(TTSceneGraph sceneGraph, Guid nodeId)
        {
            TTSceneGraphLine sceneGraphLine = sceneGraph.GetSceneGraphLine(nodeId);
            if (sceneGraphLine != null)
            {
                TTSceneGraphLayer layer = sceneGraphLine.GetLayer();
                if (layer != null && _unbakedLayers.Contains(layer))
                {
                    return; // Unbaked layers are drawn from CPU each frame; no cache rebuild needed.
                }
            }
            MarkDirty();
        }

        // Runs at most once per frame. MarkDirty defers the rebuild until a later frame;
        // MarkDirtyImmediate rebuilds on the next call.
        public static void UpdateIfNeeded(
            TTSceneGraph sceneGraph,
            Vector2 universeSize,
            bool wrapping,
            LayerMask layerMask,
            Material lineMaterial,
            Material imageMaterial,
            Material eraserMaterial)
        {
            // Guards every per-frame step, including the deferred release and the instance upload,
            // against repeated calls in one frame.
            if (Time.frameCount == _lastUpdateFrame)
            {
                return;
            }

            _lastUpdateFrame = Time.frameCount;
            // Frees an oversized buffer slot once its delay has passed.
            ReleaseDeferredSlot();

            // Kept for RebuildImmediate and DumpDrawOrder, which run without these arguments.
            _baseLnMat = lineMaterial;
            _baseImgMat = imageMaterial;
            _baseEraserMat = eraserMaterial;
            _cachedSceneGraph = sceneGraph;
            _cachedUniverseSize = universeSize;
            _cachedWrapping = wrapping;
            _cachedLayerMask = layerMask;

            // Created once. While the shader is missing, DrawSink.Draw skips every cached draw and
            // this lookup is repeated each frame.
            if (_uberMat == null)
            {
                Shader uberShader = Shader.Find("velreno/Brushes_Unified");
                if (uberShader != null)
                {
                    _uberMat = new Material(uberShader);
                }
                else
                {
                    Debug.LogError("CachedDrawBuffer: Brushes_Unified shader not found");
                }
            }

            if (sceneGraph.DepthSortGeneration != _lastDepthSortGeneration)
            {
                _lastDepthSortGeneration = sceneGraph.DepthSortGeneration;
                // A reorder only forces a rebuild when the cached layer set no longer matches.
                if (!CacheMatchesSceneGraph(sceneGraph, layerMask))
                {
                    MarkDirty();
                }
            }

            // The node transform generation is bumped by every move; the per-layer hasChanged scan
            // then tells whether a baked layer was actually moved.
            int transformGeneration = TTSceneGraphNode.TransformGeneration;
            // Reading the generation also records it, so each change is evaluated by exactly one
            // UpdateIfNeeded call.
            bool generationChanged = transformGeneration != _lastTransformGeneration;
            _lastTransformGeneration = transformGeneration;
            bool scanFound = false;
            // The scan runs only when no rebuild or forced update is pending; those cases already
            // set _anyTransformChanged below.
            if (generationChanged && !_geometryDirty && !_forceFullUpdate)
            {
                // With image layers present the per-frame pass runs anyway, so the scan is skipped.
                scanFound = _anyBakedLayerHasImages || ScanForTransformChanges();
            }
            // hasChanged flags may be consumed only for a new generation that either precedes a
            // pending rebuild or was confirmed by the scan; otherwise UpdateInstanceData leaves
            // them untouched.
            _consumeTransformChanges = generationChanged && (_geometryDirty || scanFound);
            _anyTransformChanged = _geometryDirty || _forceFullUpdate || _anyBakedLayerHasImages || scanFound;

            if (_geometryDirty)
            {
                // Defer by one Time.frameCount value to absorb a burst of geometry events from one
                // frame, unless an immediate rebuild was requested.
                if (_immediateRebuild || Time.frameCount > _dirtyFrame)
                {
                    // A rebuild sets _forceFullUpdate, so the instance update that follows
                    // rewrites every baked layer.
                    RebuildCache(sceneGraph, universeSize, wrapping, layerMask, lineMaterial, imageMaterial, eraserMaterial);
                    _geometryDirty = false;
                    _immediateRebuild = false;
                }
            }

            // Called every frame; it returns early itself when nothing changed.
            UpdateInstanceData(universeSize);
        }

        /// <summary>
        /// Sets the cull rect from the world-space corners of the camera's frustum.
        /// </summary>
        public static void RefreshFrustumForCamera(Camera cam, Vector2 universeSize, float marginWorldUnits)
        {
            // Without a camera the next Execute draws every slot.
            if (cam == null)
            {
                _frustumValidThisCall = false;
                return;
            }

            float near = cam.nearClipPlane;
            float far = cam.farClipPlane;
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            // Corner i takes viewport x from bit 0, y from bit 1 and the near or far plane from
            // bit 2, covering all eight frustum corners; only their XY extent is kept.
            for (int i = 0; i < 8; i++)
            {
                Vector3 world = cam.ViewportToWorldPoint(new Vector3(i & 1, (i >> 1) & 1, (i & 4) != 0 ? far : near));
                min = Vector2.Min(min, world);
                max = Vector2.Max(max, world);
            }

            SetCullRect(min, max, universeSize, marginWorldUnits);
        }

        // Sets the cull rect from an explicit world-space volume.
        public static void RefreshCullVolumeForBounds(Bounds cullVolume, Vector2 universeSize, float marginWorldUnits)
        {
            // Only the XY part of the volume is used.
            Vector2 center = cullVolume.center;
            Vector2 extents = cullVolume.extents;
            SetCullRect(center - extents, center + extents, universeSize, marginWorldUnits);
        }

        private static void SetCullRect(Vector2 min, Vector2 max, Vector2 universeSize, float marginWorldUnits)
        {
            // A negative margin counts as zero. The margin widens the rect and is also part of the
            // cull context key.
            float margin = Mathf.Max(0f, marginWorldUnits);
            _cullMin = min - new Vector2(margin, margin);
            _cullMax = max + new Vector2(margin, margin);
            _cullMarginWorldUnits = margin;
            // Refreshes the nine tile offsets that VisibleSlotMask tests against the rect.
            DrawUtil.FillCloneOffsets(in universeSize, _tileOffsets, 0);
            _frustumValidThisCall = true;
        }

        /// <summary>
        /// Execute all cached GPU draw commands. Should be called from OnCameraRender
        /// alongside the existing unbaked layer drawing.
        /// </summary>
        public static void Execute(CommandBuffer cmd, bool useAnimColor, Material lineMat, Material imageMat, Material eraserMat, Vector2 universeSize, bool wrapping, bool colorCoding)
        {
            // Ensure placeholder buffers exist (cached path may not have allocated them).
            if (_placeholderInstanceBuffer == null)
            {
                _placeholderInstanceBuffer = new ComputeBuffer(1, Marshal.SizeOf<InstanceData>());
            }
            if (_placeholderVertexBuffer == null)
            {
                _placeholderVertexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1,
                    Marshal.SizeOf<UnifiedVertex>());
            }
            if (_placeholderCloneOffsetBuffer == null)
            {
                _placeholderCloneOffsetBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(float) * 2);
            }
            // Bind the shared buffers once.
            cmd.SetGlobalBuffer(InstanceBufferProp, _instanceBuffer ?? _placeholderInstanceBuffer);
            // Falls back to placeholders while the active slot has no buffer, e.g. before the
            // first rebuild or after an empty rebuild released the slot.
            cmd.SetGlobalBuffer(UnifiedVertexBufferProp, _unifiedVertexBuffers[_activeBufferIdx] ?? _placeholderVertexBuffer);
            cmd.SetGlobalBuffer(CloneOffsetsProp, _cloneOffsetBuffers[_activeBufferIdx] ?? _placeholderCloneOffsetBuffer);
            cmd.SetGlobalBuffer(UnifiedIndexBufferProp, IndexBufferForShader());
            cmd.SetGlobalInt(ManualIndexFetchProp, _manualIndexFetch ? 1 : 0);

            BeginExecuteCounters();
            // With nothing cached and no unbaked layers, the cull rect is still invalidated and
            // the counters still closed, so the statistics read zero.
            if (_instanceCount == 0 && _unbakedLayers.Count == 0)
            {
                _frustumValidThisCall = false;
                EndExecuteCounters();
                return;
            }

            var sink = new CmdBufAdapter(cmd);
            ExecuteUnifiedPath(sink, useAnimColor, lineMat, imageMat, eraserMat, universeSize, wrapping, colorCoding);
            // After the plan, the cached flags and depth bias are reset so later draws on this
            // buffer start from the plain path.
            cmd.SetGlobalInt(UseCachedProp, 0);
            cmd.SetGlobalInt(UseVertexPullingProp, 0);
            cmd.SetGlobalFloat(LayerDepthBiasProp, 0f);
            _frustumValidThisCall = false;
            EndExecuteCounters();
        }

        /// <summary>
        /// Render-graph variant of Execute, drawing through a RasterCommandBuffer.
        /// </summary>
        public static void Execute(RasterCommandBuffer cmd, bool useAnimColor, Material lineMat, Material imageMat, Material eraserMat, Vector2 universeSize, bool wrapping, bool colorCoding)
        {
            // Same sequence as the CommandBuffer overload, drawing through RasterCmdBufAdapter.
            if (_placeholderInstanceBuffer == null)
            {
                _placeholderInstanceBuffer = new ComputeBuffer(1, Marshal.SizeOf<InstanceData>());
            }
            if (_placeholderVertexBuffer == null)
            {
                _placeholderVertexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1,
                    Marshal.SizeOf<UnifiedVertex>());
            }
            if (_placeholderCloneOffsetBuffer == null)
            {
                _placeholderCloneOffsetBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(float) * 2);
            }

            cmd.SetGlobalBuffer(InstanceBufferProp, _instanceBuffer ?? _placeholderInstanceBuffer);
            cmd.SetGlobalBuffer(UnifiedVertexBufferProp, _unifiedVertexBuffers[_activeBufferIdx] ?? _placeholderVertexBuffer);
            cmd.SetGlobalBuffer(CloneOffsetsProp, _cloneOffsetBuffers[_activeBufferIdx] ?? _placeholderCloneOffsetBuffer);
            cmd.SetGlobalBuffer(UnifiedIndexBufferProp, IndexBufferForShader());
            cmd.SetGlobalInt(ManualIndexFetchProp, _manualIndexFetch ? 1 : 0);

            BeginExecuteCounters();
            if (_instanceCount == 0 && _unbakedLayers.Count == 0)
            {
                _frustumValidThisCall = false;
                EndExecuteCounters();
                return;
            }

            var sink = new RasterCmdBufAdapter(cmd);
            ExecuteUnifiedPath(sink, useAnimColor, lineMat, imageMat, eraserMat, universeSize, wrapping, colorCoding);
            cmd.SetGlobalInt(UseCachedProp, 0);
            cmd.SetGlobalInt(UseVertexPullingProp, 0);
            cmd.SetGlobalFloat(LayerDepthBiasProp, 0f);
            _frustumValidThisCall = false;
            EndExecuteCounters();
        }

        /// <summary>
        /// Binds placeholder buffers and disables the cached paths, for passes that draw without the cache.
        /// </summary>
        public static void BindPlaceholderBuffers(RasterCommandBuffer cmd)
        {
            if (_placeholderVertexBuffer == null)
            {
                _placeholderVertexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1,
                    Marshal.SizeOf<UnifiedVertex>());
            }
            if (_placeholderCloneOffsetBuffer == null)
            {
                _placeholderCloneOffsetBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(float) * 2);
            }
            // The live instance buffer stays bound when there is one; only the vertex,
            // clone-offset and index bindings fall back to placeholders.
            if (_instanceBuffer != null)
            {
                cmd.SetGlobalBuffer(InstanceBufferProp, _instanceBuffer);
            }
            else
            {
                if (_placeholderInstanceBuffer == null)
                {
                    _placeholderInstanceBuffer = new ComputeBuffer(1, Marshal.SizeOf<InstanceData>());
                }
                cmd.SetGlobalBuffer(InstanceBufferProp, _placeholderInstanceBuffer);
            }
            cmd.SetGlobalBuffer(UnifiedVertexBufferProp, _placeholderVertexBuffer);
            cmd.SetGlobalBuffer(CloneOffsetsProp, _placeholderCloneOffsetBuffer);
            if (_placeholderIndexBuffer == null)
            {
                _placeholderIndexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(int));
            }
            cmd.SetGlobalBuffer(UnifiedIndexBufferProp, _placeholderIndexBuffer);
            cmd.SetGlobalInt(ManualIndexFetchProp, _manualIndexFetch ? 1 : 0);
            cmd.SetGlobalInt(IndexStartProp, 0);
            // All cached paths off and no clone override, the same globals Execute leaves behind.
            cmd.SetGlobalInt(UseCachedProp, 0);
            cmd.SetGlobalInt(UseVertexPullingProp, 0);
            cmd.SetGlobalInt(CloneIdxOverrideProp, -1);
        }

        // Shared shape of the two Execute entry points: uniforms, frame state, then the planned units.
        private static void ExecuteUnifiedPath<TCmd>(TCmd cmd, bool useAnimColor, Material lineMat, Material imageMat, Material eraserMat, Vector2 universeSize, bool wrapping, bool colorCoding) where TCmd : struct, ICmd
        {
            // Start state for the planner's draws: vertex pulling on, which DrawSink's image and
            // unbaked calls switch off and back on around their own draws.
            cmd.SetGlobalInt(UseVertexPullingProp, 1);
            cmd.SetGlobalInt(UseCachedProp, 0);
            cmd.SetGlobalInt(UseAnimColorProp, useAnimColor ? 1 : 0);
            cmd.SetGlobalInt(UseSharedMeshProp, 0);
            cmd.SetGlobalInt(CloneIdxOverrideProp, -1);

            // Must run before Plan, which reads _frame for visible slots, erasers, self-overlap
            // and wrap cells.
            FillLayerFrameState(universeSize, wrapping);
            var sink = new DrawSink<TCmd>(cmd, lineMat, imageMat, eraserMat, universeSize, wrapping, colorCoding);
            var layout = new DispatchPlanner.Layout
            {
                Units = _units, UnitCount = _unitCount, LayerCount = _layoutLayerCount,
                UnitOfLayer = _unitOfLayer, RootOfLayer = _rootOfLayer
            };
            // Plan calls the sink's Draw, Images, Unbaked, UnbakedCopy and ClearDepth in draw
            // order. The sink is passed by ref so its change-tracking fields persist across calls.
            DispatchPlanner.Plan(in layout, _frame, _planScratch, ref sink);
            sink.Finish();
        }

        /// <summary>
        /// Fills _frame for every cached layer: the visible copy slots (all slots without culling),
        /// whether the layer has an eraser, whether its copies overlap each other, and its
        /// canonical wrap cell.
        /// </summary>
        private static void FillLayerFrameState(Vector2 universeSize, bool wrapping)
        {
            int layerCount = _layerCacheInfos.Count;
            if (_frame == null || _frame.Length < layerCount)
            {
                // Grows to a power of two of at least four entries; every entry up to layerCount
                // is overwritten below.
                _frame = new DispatchPlanner.LayerFrameState[NextPowerOfTwo(Mathf.Max(layerCount, CullContextCount))];
            }
            bool cull = _frustumValidThisCall;
            // Nine copy slots with wrapping, one without; nine gives everySlot 0x1FF and one gives
            // 1.
            int slots = wrapping ? MaxClonesPerLayer : 1;
            ushort everySlot = (ushort)((1 << slots) - 1);
            // The universe size is a half extent, so the wrap period is twice it, e.g. half size
            // (10, 5) gives period (20, 10).
            Vector2 period = universeSize * 2f;
            float margin = _cullMarginWorldUnits;
            // Cached cull entries for this key, with room for at least layerCount layers.
            CullEntry[] cullStates = AcquireCullContext(cull, slots, period, margin, layerCount).Entries;
            for (int i = 0; i < layerCount; i++)
            {
                LayerCacheInfo info = _layerCacheInfos[i];
                TTSceneGraphLayer layer = info.Layer;
                bool empty = info.InstanceCount == 0;
                // A layer with instances takes its eraser state from the packed eraser range; an
                // unbaked layer asks the layer itself.
                bool hasEraser = empty ? layer != null && layer.GetHasEraser() : info.BufferSlot.EraserIndexCount > 0;
                ushort visible = everySlot;
                bool selfOverlap = false;
                Vector2 shift = info.CanonicalShift;
                // Kept bounds apply only to layers with instances, an animations node and a shared
                // parent; other layers fall through to GetBounds.
                if (!empty && TryGetKeptBounds(i, in info, out LayerBoundsState hit))
                {
                    // The cull result is cached per bounds stamp and shift value.
                    ref CullEntry e = ref cullStates[i];
                    if (e.Stamp != hit.Stamp || !e.Shift.Equals(shift))
                    {
                        e.Stamp = hit.Stamp;
                        e.Shift = shift;
                        e.Mask = cull
                            ? DispatchPlanner.VisibleSlotMask(hit.Min, hit.Max, shift, _tileOffsets, slots,
                                _cullMin, _cullMax)
                            : everySlot;
                        // Self-overlap is only computed for layers with erasers and more than one
                        // slot; otherwise it stays false.
                        e.SelfOverlap = hasEraser && slots > 1
                            && TTToroidal.SelfOverlaps(hit.OverlapMax - hit.OverlapMin, period, margin);
                    }
                    visible = e.Mask;
                    selfOverlap = e.SelfOverlap;
                }
                else
                {
                    // A layer with no bounds stays fully visible, not self-overlapping, and keeps
                    // its cached shift.
                    Bounds? bounds = layer?.GetBounds();
                    if (bounds != null)
                    {
                        Bounds b = bounds.Value;
                        if (empty)
                        {
                            // Unbaked layers have no cached shift, so it is taken from the current
                            // bounds center.
                            shift = wrapping ? TTToroidal.CanonicalShift(b.center, period) : Vector2.zero;
                        }
                        if (cull)
                        {
                            visible = DispatchPlanner.VisibleSlotMask(b.min, b.max,
                                shift, _tileOffsets, slots, _cullMin, _cullMax);
                        }
                        if (hasEraser && slots > 1)
                        {
                            if (empty)
                            {
                                // An unbaked layer with an eraser and several slots is always
                                // treated as self-overlapping.
                                selfOverlap = true;
                            }
                            else
                            {
                                // A baked layer reaching this branch builds its overlap box from
                                // the layer bounds plus the eraser extent transformed by the
                                // shared parent's draw matrix.
                                Vector2 overlapMin = b.min, overlapMax = b.max;
                                if (info.HasEraserExtent && info.SharedParent != null)
                                {
                                    Matrix4x4 m = GetTransformMatrix(info.SharedParent);
                                    DrawUtil.EncapsulateTransformedRect(ref overlapMin, ref overlapMax, m,
                                        info.EraserLocalMin, info.EraserLocalMax);
                                }
                                selfOverlap = TTToroidal.SelfOverlaps(overlapMax - overlapMin, period,
                                    margin);
                            }
                        }
                    }
                }
                // The cell is the shift in whole periods, e.g. shift (-20, 10) with period (20,
                // 10) gives cell (-1, 1); a zero period gives cell 0.
                _frame[i] = new DispatchPlanner.LayerFrameState
                {
                    VisibleSlots = visible,
                    HasEraser = hasEraser,
                    SelfOverlap = selfOverlap,
                    CellX = period.x > 0f ? (short)Mathf.RoundToInt(shift.x / period.x) : (short)0,
                    CellY = period.y > 0f ? (short)Mathf.RoundToInt(shift.y / period.y) : (short)0,
                };
            }
        }

        // Returns the context matching the current cull key, else recycles the least recently used one.
        private static CullContext AcquireCullContext(bool cull, int slots, Vector2 period, float margin,
            int layerCount)
        {
            CullContext found = null;
            CullContext oldest = null;
            // Takes the first matching context with enough entries; otherwise remembers the least
            // recently used one, where never-used contexts (-1) win.
            for (int i = 0; i < CullContextCount; i++)
            {
                CullContext context = _cullContexts[i] ?? (_cullContexts[i] = new CullContext());
                if (context.Entries != null && context.Entries.Length >= layerCount
                    && context.Matches(cull, slots, _cullMin, _cullMax, period, margin))
                {
                    found = context;
                    break;
                }
                if (oldest == null || context.LastUsedFrame < oldest.LastUsedFrame)
                {
                    oldest = context;
                }
            }

            if (found == null)
            {
                found = oldest;
                // A recycled context gets fresh or cleared entries, so every Stamp is 0 and each
                // layer recomputes its mask on first use.
                if (found.Entries == null || found.Entries.Length < layerCount)
                {
                    found.Entries = new CullEntry[NextPowerOfTwo(Mathf.Max(layerCount, CullContextCount))];
                }
                else
                {
                    Array.Clear(found.Entries, 0, found.Entries.Length);
                }
                found.Cull = cull;
                found.Slots = slots;
                found.CullMin = _cullMin;
                found.CullMax = _cullMax;
                found.Period = period;
                found.Margin = margin;
            }
            found.LastUsedFrame = Time.frameCount;
            return found;
        }

        // Kept bounds of a layer: reused while the node's bounds version is unchanged, recomputed
        // otherwise. Fails for layers without animations node or shared parent.
        private static bool TryGetKeptBounds(int layerIdx, in LayerCacheInfo info, out LayerBoundsState state)
        {
            // Reuse needs a recorded stamp, meaning nonzero, and an unchanged bounds version from
            // the animations node.
            if (_layerBounds != null && layerIdx < _layerBounds.Length && info.AnimationsNode != null)
            {
                state = _layerBounds[layerIdx];
                if (state.Stamp != 0 && state.BoxVersion == info.AnimationsNode.GetBoundsVersion())
                {
                    return true;
                }
            }
            // Without an animations node or shared parent nothing can be computed, and the caller
            // falls back to GetBounds.
            if (info.AnimationsNode == null || info.SharedParent == null)
            {
                state = default;
                return false;
            }
            Matrix4x4 matrix = info.SharedParent.localToWorldMatrix;
            // Recomputes from the current raw matrix; the flipped draw matrix is only used for the
            // eraser extent.
            RefreshLayerBounds(layerIdx, in info, in matrix, FlipForDraw(matrix));
            state = _layerBounds[layerIdx];
            return true;
        }

        // Recomputes one layer's kept box; drawMatrix is the draw path's (Z-flipped) convention.
        private static void RefreshLayerBounds(int layerIdx, in LayerCacheInfo info,
            in Matrix4x4 rawMatrix, in Matrix4x4 drawMatrix)
        {
            // Grows to the next power of two of the layer count, at least 4, copying old entries
            // so other layers keep their stamps.
            if (_layerBounds == null || _layerBounds.Length < _layerCacheInfos.Count)
            {
                var grown = new LayerBoundsState[NextPowerOfTwo(Mathf.Max(_layerCacheInfos.Count, CullContextCount))];
                if (_layerBounds != null)
                {
                    Array.Copy(_layerBounds, grown, _layerBounds.Length);
                }
                _layerBounds = grown;
            }
            info.AnimationsNode.GetWorldXYMinMax(in rawMatrix, out Vector2 min, out Vector2 max);
            ref LayerBoundsState state = ref _layerBounds[layerIdx];
            // Stamps run 1, 2, 3 and wrap from int.MaxValue back to 1, never 0, so a recorded
            // stamp never equals a cleared one.
            state.Stamp = state.Stamp == int.MaxValue ? 1 : state.Stamp + 1;
            state.BoxVersion = info.AnimationsNode.GetBoundsVersion();
            state.Min = min;
            state.Max = max;
            state.Center = (min + max) * 0.5f;
            state.OverlapMin = state.Min;
            state.OverlapMax = state.Max;
            // Without eraser vertices the overlap box equals the layer box.
            if (info.HasEraserExtent)
            {
                DrawUtil.EncapsulateTransformedRect(ref state.OverlapMin, ref state.OverlapMax, drawMatrix,
                    info.EraserLocalMin, info.EraserLocalMax);
            }
        }

        /// <summary>
        /// Called after every rebuild, because layer indices may now refer to different layers;
        /// cleared stamps force bounds and cull entries to be recomputed.
        /// </summary>
        private static void InvalidateKeptLayerState()
        {
            if (_layerBounds != null)
            {
                Array.Clear(_layerBounds, 0, _layerBounds.Length);
            }
            // Full recompute on next use in every context.
            for (int i = 0; i < CullContextCount; i++)
            {
                CullContext context = _cullContexts[i];
                if (context != null)
                {
                    if (context.Entries != null)
                    {
                        Array.Clear(context.Entries, 0, context.Entries.Length);
                    }
                    context.LastUsedFrame = -1;
                }
            }
        }

        /// <summary>
        /// Draws the cloneIdx-th copy of every image of the layer. Commands are stored per image as
        /// the original followed by its clones, so stepping by 1 plus CachedCloneCount from
        /// DrawCommandStart plus cloneIdx visits one copy per image. E.g. two images with 8 clones
        /// give stride 9, and slot 3 draws commands start+3 and start+12.
        /// </summary>
        private static void DrawLayerImages(CommandBuffer cmd, int layerIdx, int cloneIdx, Material imageMat)
        {
            var info = _layerCacheInfos[layerIdx];
            int layerDrawCmdEnd = (layerIdx + 1 < _layerCacheInfos.Count)
                ? _layerCacheInfos[layerIdx + 1].DrawCommandStart
                : _drawCommands.Count;
            int stride = 1 + info.CachedCloneCount;
            int cmdIdx = info.DrawCommandStart + cloneIdx;

            while (cmdIdx < layerDrawCmdEnd)
            {
                var dc = _drawCommands[cmdIdx];
                // The instance index goes to _BaseInstanceID while the draw matrix is identity;
                // UpdateInstanceData writes that instance's matrix.
                cmd.SetGlobalInt(BaseInstanceIdProp, dc.InstanceId);
                if (_imageMPB == null)
                {
                    _imageMPB = new MaterialPropertyBlock();
                }

                // One property block is reused for every image draw, only its texture changing.
                _imageMPB.SetTexture(MainTexProp, dc.Texture);
                cmd.DrawMesh(dc.Mesh, Matrix4x4.identity, imageMat, 0, 0, _imageMPB);
                _execImage++;
                cmdIdx += stride;
            }
        }

        /// <summary>
        /// Same walk as the CommandBuffer overload, for the render-graph path.
        /// </summary>
        private static void DrawLayerImages(RasterCommandBuffer cmd, int layerIdx, int cloneIdx, Material imageMat)
        {
            var info = _layerCacheInfos[layerIdx];
            int layerDrawCmdEnd = (layerIdx + 1 < _layerCacheInfos.Count)
                ? _layerCacheInfos[layerIdx + 1].DrawCommandStart
                : _drawCommands.Count;
            int stride = 1 + info.CachedCloneCount;
            int cmdIdx = info.DrawCommandStart + cloneIdx;

            while (cmdIdx < layerDrawCmdEnd)
            {
                var dc = _drawCommands[cmdIdx];
                cmd.SetGlobalInt(BaseInstanceIdProp, dc.InstanceId);
                if (_imageMPB == null)
                {
                    _imageMPB = new MaterialPropertyBlock();
                }

                _imageMPB.SetTexture(MainTexProp, dc.Texture);
                cmd.DrawMesh(dc.Mesh, Matrix4x4.identity, imageMat, 0, 0, _imageMPB);
                _execImage++;
                cmdIdx += stride;
            }
        }

        /// <summary>
        /// Draws one unbaked layer from its CPU data, once per wrap copy.
        /// </summary>
        private static void DrawUnbakedLayer(CommandBuffer cmd, Material lineMat, Material imageMat, Material eraserMat,
            Vector2 universeSize, bool wrapping, bool colorCoding, int unbakedIdx)
        {
            // The bias uses the layer's depth-sort position, e.g. position 3 with 0.0002 gives
            // 0.0006, the same scale baked layers get from their index.
            cmd.SetGlobalInt(UseCachedProp, 0);
            cmd.SetGlobalFloat(LayerDepthBiasProp, _unbakedLayerDrawOrders[unbakedIdx] * _depthBiasPerLayer);
            TTSceneGraphLayer layer = _unbakedLayers[unbakedIdx];
            _execUnbaked++;

            // Returns how many copy offsets were written into _unbakedCopyOffsets.
            int copyCount = DrawUtil.FillWrapCopyOffsets(layer, in universeSize, wrapping, _unbakedCopyOffsets);
            // With an eraser, each wrap copy after the first clears depth first so the copies
            // don't erase each other.
            bool isolateCopies = copyCount > 1 && layer.GetHasEraser();
            for (int copyIdx = 0; copyIdx < copyCount; copyIdx++)
            {
                if (copyIdx > 0 && isolateCopies)
                {
                    ClearDepth(cmd);
                }

                DrawUnbakedLayerContent(cmd, lineMat, imageMat, eraserMat, layer, _unbakedCopyOffsets[copyIdx], colorCoding);
            }

            // Bias reset so following draws are not offset.
            cmd.SetGlobalFloat(LayerDepthBiasProp, 0f);
        }

        // A layer without wrapping is drawn at its own position; a wrapping one places each copy slot
        // at the layer's canonical translation plus the slot's tile translation.
        private static Vector2 UnbakedCopyOffset(TTSceneGraphLayer layer, Vector2 universeSize, bool wrapping, int slot)
        {
            if (!wrapping)
            {
                return Vector2.zero;
            }
            // E.g. half size (10, 10) gives period (20, 20); the copy lands at the canonical shift
            // of the bounds center plus the slot's tile offset.
            Vector2 period = universeSize * 2f;
            // A layer without bounds gets no canonical shift.
            Vector2 shift = layer?.GetBounds() is Bounds b ? TTToroidal.CanonicalShift(b.center, period) : Vector2.zero;
            return shift + TTToroidal.TileOffset(slot, period);
        }

        /// <summary>
        /// Planner-driven variant of DrawUnbakedLayer: draws a single copy slot.
        /// </summary>
        private static void DrawUnbakedLayerCopy(CommandBuffer cmd, Material lineMat, Material imageMat, Material eraserMat,
            Vector2 universeSize, bool wrapping, bool colorCoding, int unbakedIdx, int slot)
        {
            // Draws a single copy slot and never clears depth itself; the planner issues any
            // clears through the sink's ClearDepth.
            cmd.SetGlobalInt(UseCachedProp, 0);
            cmd.SetGlobalFloat(LayerDepthBiasProp, _unbakedLayerDrawOrders[unbakedIdx] * _depthBiasPerLayer);
            TTSceneGraphLayer layer = _unbakedLayers[unbakedIdx];
            _execUnbaked++;

            Vector2 offset = UnbakedCopyOffset(layer, universeSize, wrapping, slot);
            DrawUnbakedLayerContent(cmd, lineMat, imageMat, eraserMat, layer, offset, colorCoding);

            cmd.SetGlobalFloat(LayerDepthBiasProp, 0f);
        }

        private static void DrawUnbakedLayerContent(CommandBuffer cmd, Material lineMat, Material imageMat, Material eraserMat,
            TTSceneGraphLayer layer, Vector2 cloneOffset, bool colorCoding)
        {
            // Lines and images come straight from the layer on every call, so edits show without a
            // rebuild.
            var lines = layer.GetLines();
            var images = layer.GetImages();

            // Leading eraser lines first, then images, then the remaining lines.
            int firstFinished = 0;
            // Inactive lines are skipped without ending the leading run; the first active
            // non-eraser line stops it, and firstFinished marks where the last loop resumes.
            for (; firstFinished < lines.Count; firstFinished++)
            {
                var line = lines[firstFinished];
                if (!line.GetTransform().gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (!line.GetIsEraser())
                {
                    break;
                }
                if (line.IsFinished())
                {
                    DrawUtil.DrawFinishedLine(cmd, line, eraserMat, cloneOffset, colorCoding);
                }
                else
                {
                    DrawUtil.DrawUnfinishedLine(cmd, line, eraserMat, cloneOffset, colorCoding);
                }
            }

            // Images sit between the leading eraser lines and the rest, the same order
            // RebuildCache records for baked layers.
            foreach (var image in images)
            {
                if (!image.GetTransform().gameObject.activeInHierarchy)
                {
                    continue;
                }
                DrawUtil.DrawImage(cmd, image, imageMat, cloneOffset, colorCoding);
            }

            // Every remaining active line uses lineMat: finished ones through DrawFinishedLine,
            // in-progress ones through DrawUnfinishedLine.
            for (; firstFinished < lines.Count; firstFinished++)
            {
                var line = lines[firstFinished];
                if (!line.GetTransform().gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (line.IsFinished())
                {
                    DrawUtil.DrawFinishedLine(cmd, line, lineMat, cloneOffset, colorCoding);
                }
                else
                {
                    DrawUtil.DrawUnfinishedLine(cmd, line, lineMat, cloneOffset, colorCoding);
                }
            }
        }

        /// <summary>
        /// Clears depth only, keeping color, and counts the clear for the statistics.
        /// </summary>
        private static void ClearDepth(CommandBuffer cmd)
        {
            _execClear++;
            cmd.ClearRenderTarget(true, false, Color.clear);
        }

        private static void ClearDepth(RasterCommandBuffer cmd)
        {
            _execClear++;
            cmd.ClearRenderTarget(true, false, Color.clear);
        }

        /// <summary>
        /// RasterCommandBuffer versions of the unbaked drawing methods, with the same draw order,
        /// copy isolation and bias handling.
        /// </summary>
        private static void DrawUnbakedLayer(RasterCommandBuffer cmd, Material lineMat, Material imageMat, Material eraserMat,
            Vector2 universeSize, bool wrapping, bool colorCoding, int unbakedIdx)
        {
            cmd.SetGlobalInt(UseCachedProp, 0);
            cmd.SetGlobalFloat(LayerDepthBiasProp, _unbakedLayerDrawOrders[unbakedIdx] * _depthBiasPerLayer);
            TTSceneGraphLayer layer = _unbakedLayers[unbakedIdx];
            _execUnbaked++;

            int copyCount = DrawUtil.FillWrapCopyOffsets(layer, in universeSize, wrapping, _unbakedCopyOffsets);
            bool isolateCopies = copyCount > 1 && layer.GetHasEraser();
            for (int copyIdx = 0; copyIdx < copyCount; copyIdx++)
            {
                if (copyIdx > 0 && isolateCopies)
                {
                    ClearDepth(cmd);
                }

                DrawUnbakedLayerContent(cmd, lineMat, imageMat, eraserMat, layer, _unbakedCopyOffsets[copyIdx], colorCoding);
            }

            cmd.SetGlobalFloat(LayerDepthBiasProp, 0f);
        }

        private static void DrawUnbakedLayerCopy(RasterCommandBuffer cmd, Material lineMat, Material imageMat, Material eraserMat,
            Vector2 universeSize, bool wrapping, bool colorCoding, int unbakedIdx, int slot)
        {
            cmd.SetGlobalInt(UseCachedProp, 0);
            cmd.SetGlobalFloat(LayerDepthBiasProp, _unbakedLayerDrawOrders[unbakedIdx] * _depthBiasPerLayer);
            TTSceneGraphLayer layer = _unbakedLayers[unbakedIdx];
            _execUnbaked++;

            Vector2 offset = UnbakedCopyOffset(layer, universeSize, wrapping, slot);
            DrawUnbakedLayerContent(cmd, lineMat, imageMat, eraserMat, layer, offset, colorCoding);

            cmd.SetGlobalFloat(LayerDepthBiasProp, 0f);
        }

        private static void DrawUnbakedLayerContent(RasterCommandBuffer cmd, Material lineMat, Material imageMat, Material eraserMat,
            TTSceneGraphLayer layer, Vector2 cloneOffset, bool colorCoding)
        {
            var lines = layer.GetLines();
            var images = layer.GetImages();

            int firstFinished = 0;
            for (; firstFinished < lines.Count; firstFinished++)
            {
                var line = lines[firstFinished];
                if (!line.GetTransform().gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (!line.GetIsEraser())
                {
                    break;
                }
                if (line.IsFinished())
                {
                    DrawUtil.DrawFinishedLine(cmd, line, eraserMat, cloneOffset, colorCoding);
                }
                else
                {
                    DrawUtil.DrawUnfinishedLine(cmd, line, eraserMat, cloneOffset, colorCoding);
                }
            }

            foreach (var image in images)
            {
                if (!image.GetTransform().gameObject.activeInHierarchy)
                {
                    continue;
                }
                DrawUtil.DrawImage(cmd, image, imageMat, cloneOffset, colorCoding);
            }

            for (; firstFinished < lines.Count; firstFinished++)
            {
                var line = lines[firstFinished];
                if (!line.GetTransform().gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (line.IsFinished())
                {
                    DrawUtil.DrawFinishedLine(cmd, line, lineMat, cloneOffset, colorCoding);
                }
                else
                {
                    DrawUtil.DrawUnfinishedLine(cmd, line, lineMat, cloneOffset, colorCoding);
                }
            }
        }

        /// <summary>
        /// Draws for the post-UI overlay phase. Unbaked layers are drawn inline by Execute,
        /// so there is no residual per-frame work.
        /// </summary>
        public static void DrawLiveContent(CommandBuffer cmd, Material lineMat, Material imageMat, Material eraserMat,
            Vector2 universeSize, bool wrapping, bool colorCoding)
        {
        }

        /// <summary>
        /// Only the first mark records the frame, so marks arriving in later frames while still
        /// dirty do not push the rebuild further out.
        /// </summary>
        public static void MarkDirty()
        {
            if (!_geometryDirty)
            {
                _geometryDirty = true;
                _dirtyFrame = Time.frameCount;
            }
        }

        /// <summary>
        /// The next UpdateIfNeeded rebuilds without waiting for a later frame; _dirtyFrame is left
        /// unchanged.
        /// </summary>
        public static void MarkDirtyImmediate()
        {
            _geometryDirty = true;
            _immediateRebuild = true;
        }

        /// <summary>
        /// Returns the live list, which RebuildCache clears and refills.
        /// </summary>
        public static List<TTSceneGraphLayer> GetUnbakedLayers()
        {
            return _unbakedLayers;
        }

        public static int MeshVertexCacheCount => _meshVertexCache.Count;
        public static int LayerCacheInfoCount => _layerCacheInfos.Count;
        public static int UnbakedLayerCount => _unbakedLayers.Count;
        public static int InstanceBufferCapacity => _bufferCapacity;

        /// <summary>
        /// Element capacities of one buffer slot, 0 or 1: vertices, index entries, args uints and
        /// clone offsets.
        /// </summary>
        public static (int, int, int, int) GetSlotCapacities(int theSlot)
        {
            return (_vertexCapacities[theSlot], _indexCapacities[theSlot], _argsCapacities[theSlot], _cloneOffsetCapacities[theSlot]);
        }

        /// <summary>
        /// Counts 32 bytes per vertex, 4 per index and args uint and 8 per clone offset over both
        /// slots, plus the instance buffer at InstanceData size.
        /// </summary>
        public static long GpuBufferBytes
        {
            get
            {
                long bytes = (long)_bufferCapacity * Marshal.SizeOf<InstanceData>();
                for (int slot = 0; slot < 2; slot++)
                {
                    bytes += _vertexCapacities[slot] * 32L + _indexCapacities[slot] * 4L
                        + _argsCapacities[slot] * 4L + _cloneOffsetCapacities[slot] * 4L * 2L;
                }
                return bytes;
            }
        }

        /// <summary>
        /// Same per-element sizes applied to the CPU staging arrays.
        /// </summary>
        public static long StagingBytes
        {
            get
            {
                return (_vertexStaging?.Length ?? 0) * 32L + (_indexStaging?.Length ?? 0) * 4L
                    + (_argsStaging?.Length ?? 0) * 4L + (_cloneOffsetStaging?.Length ?? 0) * 4L * 2L;
            }
        }

        // Indirect args: (1 + MaxClonesPerLayer) slots are addressed with this byte stride (5 uints × 4 bytes).
        private const int PerCloneArgsStride = 20;
        /// <summary>
        /// Upper bound on layers per merge run, passed to MergeRunPlanner.
        /// </summary>
        private const int MaxMergedRunLength = 64;
        /// <summary>
        /// Tag budget handed to the planner; replaced by zero when the vertex count rules out
        /// tagging.
        /// </summary>
        private const int TaggedIndexBudget = 4194304;
        /// <summary>
        /// Passed to the planner as its IndicesPerDraw setting.
        /// </summary>
        private const int TaggedIndicesPerDraw = 65536;

        // Consecutive eligible layers are merged into runs by MergeRunPlanner and drawn with one
        // indirect draw per copy slot.
        private static MergeRunPlanner.Candidate[] _runCandidates;
        private static MergeRunPlanner.Run[] _runs;
        /// <summary>
        /// Tagged index count of the last rebuild, reserved in the next rebuild's index staging
        /// size.
        /// </summary>
        private static int _lastTaggedIndexCount;

        /// <summary>
        /// Frame totals reset only on the first Execute of a new frame, so several Execute calls in
        /// one frame add up; the per-call counters always restart.
        /// </summary>
        private static void BeginExecuteCounters()
        {
            if (Time.frameCount != _counterFrame)
            {
                _counterFrame = Time.frameCount;
                FrameDispatchCount = 0;
                FrameClearCount = 0;
            }
            _execDispatch = 0;
            _execClear = 0;
            _execImage = 0;
            _execUnbaked = 0;
        }

        private static void EndExecuteCounters()
        {
            LastExecuteDispatchCount = _execDispatch;
            LastExecuteClearCount = _execClear;
            LastExecuteImageDrawCount = _execImage;
            LastExecuteUnbakedLayerCount = _execUnbaked;
            FrameDispatchCount += _execDispatch;
            FrameClearCount += _execClear;
        }

        public static int LastExecuteDispatchCount { get; private set; }
        public static int LastExecuteClearCount { get; private set; }
        public static int LastExecuteImageDrawCount { get; private set; }
        public static int LastExecuteUnbakedLayerCount { get; private set; }
        /// <summary>
        /// Run counts by kind from the last rebuild's merge planning.
        /// </summary>
        public static int LastSharedRunCount { get; private set; }
        public static int LastClassicRunCount { get; private set; }
        // Merge runs of the last rebuild.
        public static int LastTaggedRunCount { get; private set; }
        public static int LastTaggedIndexCount { get; private set; }
        /// <summary>
        /// Inputs of the last UpdateIfNeeded, reused by RebuildImmediate and DumpDrawOrder.
        /// </summary>
        private static UnityEngine.Material _baseLnMat;
        private static UnityEngine.Material _baseImgMat;
        private static UnityEngine.Material _baseEraserMat;
        private static TTSceneGraph _cachedSceneGraph;
        private static UnityEngine.Vector2 _cachedUniverseSize;
        private static bool _cachedWrapping;
        private static UnityEngine.LayerMask _cachedLayerMask;
        /// <summary>
        /// Material on the unified shader, created in UpdateIfNeeded and destroyed in Dispose.
        /// </summary>
        private static UnityEngine.Material _uberMat;

        public static bool ManualIndexFetch => _manualIndexFetch;

        // Per-layer depth offset, scaled down so the total stays within MaxTotalDepthBias.
        private const float DepthBiasPerLayerMagnitude = 0.0002f;
        /// <summary>
        /// RebuildCache divides this by the layer count when that is smaller, e.g. 5000 layers give
        /// 0.0001 per layer, while up to 2500 layers the full 0.0002 applies.
        /// </summary>
        private const float MaxTotalDepthBias = 0.5f;
        /// <summary>
        /// Signed per-layer bias: positive with a reversed Z buffer, negative otherwise.
        /// </summary>
        private static float _depthBiasPerLayer;
        public static float DepthBiasPerLayer => _depthBiasPerLayer;

        /// <summary>
        /// Logs the cached layers, the dispatch units and the last frame's per-layer state.
        /// </summary>
        public static void DumpDrawOrder()
        {
            // The cached universe size is treated as a half extent; the margin is 10% of it, used
            // only for the beyondMargin flags.
            Vector2 universeHalf = _cachedUniverseSize;
            Vector2 margin = universeHalf * 0.1f;
            Vector2[] copyOffsets = new Vector2[MaxClonesPerLayer];
            // Tile offsets of the nine slots, used only for the universeCopies list.
            DrawUtil.FillCloneOffsets(in universeHalf, copyOffsets, 0);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[CDB.Dump] layers={0} units={1} wrapping={2} universeHalf=({3:F2},{4:F2}) lastExecute: dispatches={5} clears={6} images={7} unbaked={8} frame: dispatches={9} clears={10} runs: shared={11} classic={12} tagged={13} taggedIndices={14}",
                _layerCacheInfos.Count, _unitCount, _cachedWrapping, universeHalf.x, universeHalf.y,
                LastExecuteDispatchCount, LastExecuteClearCount, LastExecuteImageDrawCount, LastExecuteUnbakedLayerCount,
                FrameDispatchCount, FrameClearCount, LastSharedRunCount, LastClassicRunCount, LastTaggedRunCount, LastTaggedIndexCount));

            int linesSinceFlush = 0;
            for (int i = 0; i < _layerCacheInfos.Count; i++)
            {
                LayerCacheInfo info = _layerCacheInfos[i];
                TTSceneGraphLayer layer = info.Layer;
                if (layer == null)
                {
                    sb.AppendLine(string.Format("  [{0}] <null layer>", i));
                    continue;
                }

                string boundsText = "bounds=none";
                string copies = "";
                Bounds? bounds = layer.GetBounds();
                if (bounds.HasValue)
                {
                    Bounds b = bounds.Value;
                    bool beyondX = Mathf.Abs(b.center.x) > universeHalf.x + margin.x;
                    bool beyondY = Mathf.Abs(b.center.y) > universeHalf.y + margin.y;
                    boundsText = string.Format("center=({0:F2},{1:F2}) ext=({2:F2},{3:F2}) beyondMargin=({4},{5})",
                        b.center.x, b.center.y, b.extents.x, b.extents.y, beyondX, beyondY);
                    if (info.HasEraserExtent)
                    {
                        Vector2 eraserMin = b.min;
                        Vector2 eraserMax = b.max;
                        if (info.SharedParent != null)
                        {
                            Matrix4x4 m = GetTransformMatrix(info.SharedParent);
                            DrawUtil.EncapsulateTransformedRect(ref eraserMin, ref eraserMax, m, info.EraserLocalMin, info.EraserLocalMax);
                        }
                        boundsText += string.Format(" withEraser=[({0:F1},{1:F1})..({2:F1},{3:F1})]",
                            eraserMin.x, eraserMin.y, eraserMax.x, eraserMax.y);
                    }
                    for (int slot = 0; slot < MaxClonesPerLayer; slot++)
                    {
                        Vector2 offset = copyOffsets[slot];
                        // A slot is listed when the bounds moved by its offset overlap the square
                        // from minus to plus the half extent on both axes.
                        if (b.min.x + offset.x <= universeHalf.x && b.max.x + offset.x >= -universeHalf.x
                            && b.min.y + offset.y <= universeHalf.y && b.max.y + offset.y >= -universeHalf.y)
                        {
                            copies = copies + (copies.Length == 0 ? "" : ",") + slot.ToString();
                        }
                    }
                }

                TTSceneGraphNode rootNode = layer.GetRootNode();
                Vector3 position = layer.GetTransform().position;
                // -1 when the unit layout does not cover this index.
                int rootIdx = _rootOfLayer != null && i < _layoutLayerCount ? _rootOfLayer[i] : -1;
                sb.AppendLine(string.Format("  [{0}] {1} root#{2}={3} depth={4:F4} z={5:F3} pos=({6:F2},{7:F2}) baked={8} eraser={9} images={10} instances={11} merged={12} shift=({13:F1},{14:F1}) {15} universeCopies=[{16}]",
                    i, layer.GetID(), rootIdx, rootNode != null ? rootNode.GetID().ToString() : "-",
                    layer.GetDepthModyfiedByAnimations(), position.z, position.x, position.y,
                    layer.GetIsBaked(), layer.GetHasEraser(), info.HasImages, info.InstanceCount,
                    info.BufferSlot.MergedLayerCount, info.CanonicalShift.x, info.CanonicalShift.y, boundsText, copies));
                // Flushed every 60 layer lines to keep each log message a bounded size.
                if (++linesSinceFlush >= 60)
                {
                    Debug.Log(sb.ToString());
                    sb.Clear();
                    linesSinceFlush = 0;
                }
            }

            sb.Append("  units (kind:layerFirst[-layerLast][E=eraser][C=content][S=shared follower]): ");
            for (int u = 0; u < _unitCount; u++)
            {
                DispatchPlanner.Unit unit = _units[u];
                sb.Append(unit.Kind).Append(':').Append(unit.LayerFirst);
                if (unit.LayerLast != unit.LayerFirst)
                {
                    sb.Append('-').Append(unit.LayerLast);
                }
                if (unit.HasEraser)
                {
                    sb.Append('E');
                }
                if (unit.HasContent)
                {
                    sb.Append('C');
                }
                if (unit.SharedLayerInstanceId >= 0)
                {
                    sb.Append('S');
                }
                sb.Append(' ');
                // A line break after every 20 units.
                if (u % 20 == 19)
                {
                    sb.AppendLine();
                }
            }
            sb.AppendLine();

            sb.Append("  last frame root objects with several copies (root#:layerFirst-layerLast copies=(x,y)…[/I=eraser isolation]): ");
            // Reads the planner's scratch from the last Plan call; roots with fewer than two
            // copies are skipped.
            for (int root = 0; root < _planScratch.RootCount; root++)
            {
                if (_planScratch.CopyCount[root] < 2)
                {
                    continue;
                }
                sb.Append(root).Append(':').Append(_planScratch.RootFirst[root]).Append('-').Append(_planScratch.RootLast[root]).Append(" copies=");
                for (int c = 0; c < _planScratch.CopyCount[root]; c++)
                {
                    int key = _planScratch.CopyKeys[_planScratch.CopyStart[root] + c];
                    sb.Append('(').Append(DispatchPlanner.UnpackCopyX(key)).Append(',').Append(DispatchPlanner.UnpackCopyY(key)).Append(')');
                }
                if (_planScratch.Isolate[root])
                {
                    sb.Append("/I");
                }
                sb.Append(' ');
            }
            sb.AppendLine();

            sb.Append("  last frame state (layer:visibleSlotsHex[/E=eraser][/O=self-overlap][@cellX,cellY]): ");
            int frameCount = _frame != null ? Mathf.Min(_frame.Length, _layerCacheInfos.Count) : 0;
            for (int i = 0; i < frameCount; i++)
            {
                DispatchPlanner.LayerFrameState state = _frame[i];
                // Visible slots in hex, e.g. 1FF when all nine are visible.
                sb.Append(i).Append(':').Append(state.VisibleSlots.ToString("X"));
                if (state.HasEraser)
                {
                    sb.Append("/E");
                }
                if (state.SelfOverlap)
                {
                    sb.Append("/O");
                }
                if (state.CellX != 0 || state.CellY != 0)
                {
                    sb.Append('@').Append(state.CellX).Append(',').Append(state.CellY);
                }
                sb.Append(' ');
                if (i % 20 == 19)
                {
                    sb.AppendLine();
                }
            }
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Rebuilds the cache now with the inputs of the last UpdateIfNeeded call.
        /// </summary>
        public static void RebuildImmediate()
        {
            // Does nothing before the first UpdateIfNeeded has stored a scene graph.
            if (_cachedSceneGraph == null)
            {
                return;
            }
            RebuildCache(_cachedSceneGraph, _cachedUniverseSize, _cachedWrapping, _cachedLayerMask, _baseLnMat, _baseImgMat, _baseEraserMat);
            _geometryDirty = false;
            // A forced full update makes UpdateInstanceData write every baked layer right away.
            _forceFullUpdate = true;
            UpdateInstanceData(_cachedUniverseSize);
        }

        /// <summary>
        /// Frees every GPU buffer, the native array and the material, and returns counters, flags
        /// and generations to their starting values, so Initialize can run again.
        /// </summary>
        public static void Dispose()
        {
            _drawCommands.Clear();
            _instanceBuffer?.Dispose();
            _instanceBuffer = null;
            if (_instanceDataAllocated)
            {
                _instanceDataArray.Dispose();
                _instanceDataAllocated = false;
            }
            _instances.Clear();
            _unbakedLayers.Clear();
            _unbakedLayerDrawOrders.Clear();
            _layerCacheInfos.Clear();
            _instanceCount = 0;
            _bufferCapacity = 0;
            _geometryDirty = true;
            _dirtyFrame = -1;
            _lastDepthSortGeneration = -1;
            _forceFullUpdate = true;
            _anyTransformChanged = true;
            _consumeTransformChanges = true;
            _anyBakedLayerHasImages = false;
            _lastTransformGeneration = -1;
            _imageMPB = null;
            _initialized = false;
            _placeholderVertexBuffer?.Dispose();
            _placeholderVertexBuffer = null;
            _placeholderCloneOffsetBuffer?.Dispose();
            _placeholderCloneOffsetBuffer = null;
            _placeholderIndexBuffer?.Dispose();
            _placeholderIndexBuffer = null;
            _placeholderInstanceBuffer?.Dispose();
            _placeholderInstanceBuffer = null;
            for (int slot = 0; slot < 2; slot++)
            {
                _unifiedVertexBuffers[slot]?.Dispose();
                _unifiedVertexBuffers[slot] = null;
                _unifiedIndexBuffers[slot]?.Dispose();
                _unifiedIndexBuffers[slot] = null;
                _indirectArgsBuffers[slot]?.Dispose();
                _indirectArgsBuffers[slot] = null;
                _cloneOffsetBuffers[slot]?.Dispose();
                _cloneOffsetBuffers[slot] = null;
                _vertexCapacities[slot] = 0;
                _indexCapacities[slot] = 0;
                _argsCapacities[slot] = 0;
                _cloneOffsetCapacities[slot] = 0;
            }
            _activeBufferIdx = 0;
            _deferredReleaseSlot = -1;
            _vertexStaging = null;
            _indexStaging = null;
            _argsStaging = null;
            _cloneOffsetStaging = null;
            _unifiedVertexCount = 0;
            _unifiedIndexCount = 0;
            _unifiedArgsCount = 0;
            _stableIds.Reset();
            _meshVertexCache.Clear();
            _meshPruneList.Clear();
            _tempMeshVertStarts = null;
            _tempMeshIsEraser = null;
            _tempMeshCaches = null;
            _tempMeshActive = null;
            _sharedGroups.Clear();
            _sharedGroupData.Clear();
            _layerIsSharedFollower = null;
            _layerIsShared = null;
            _runCandidates = null;
            _runs = null;
            _lastTaggedIndexCount = 0;
            _units = null;
            _unitCount = 0;
            _frame = null;
            _layerBounds = null;
            for (int i = 0; i < CullContextCount; i++)
            {
                _cullContexts[i] = null;
            }
            _layerArgs = null;
            _unitOfLayer = null;
            _rootOfLayer = null;
            _layoutLayerCount = 0;
            if (_uberMat != null)
            {
                // DestroyImmediate frees the material at once rather than at the end of the frame.
                UnityEngine.Object.DestroyImmediate(_uberMat);
                _uberMat = null;
            }
        }

        /// <summary>
        /// Rebuilds all per-layer records from the depth-sorted layers, then packs the buffers,
        /// builds the units, invalidates kept bounds and resizes the instance buffer. It must
        /// complete before UpdateInstanceData reads _layerCacheInfos.
        /// </summary>
        private static void RebuildCache(TTSceneGraph sceneGraph, Vector2 universeSize, bool wrapping, LayerMask layerMask,
            Material lineMaterial, Material imageMaterial, Material eraserMaterial)
        {
            _drawCommands.Clear();
            _instances.Clear();
            _unbakedLayers.Clear();
            _unbakedLayerDrawOrders.Clear();
            _layerCacheInfos.Clear();
            _instanceCount = 0;

            List<TTSceneGraphLayer> layers = sceneGraph.GetSceneGraphLayersAsDepthsortedList();
            // Counts every valid layer, baked or not, so it equals the layer's index in
            // _layerCacheInfos.
            int drawOrder = 0;
            foreach (TTSceneGraphLayer layer in layers)
            {
                if (!IsLayerValid(layer, layerMask))
                {
                    continue;
                }

                List<TTSceneGraphMesh> meshes = layer.GetMeshes();
                // With wrapping every layer uses clone flags 15; the translations come from
                // DrawUtil, and only image instances record clone entries.
                byte cloneFlags = wrapping ? (byte)15 : (byte)0;
                List<Vector2> cloneTranslations = wrapping ? DrawUtil.GetCloneTranslationsFromFlags(15, in universeSize) : null;
                int cloneCount = cloneTranslations?.Count ?? 0;
                int instanceStart = _instanceCount;
                int drawCommandStart = _drawCommands.Count;
                bool hasImages = false;

                // Baked when the layer has meshes, or has images but no lines; anything else takes
                // the CPU path. GetLayerContentState applies the same test as Cacheable.
                if (meshes.Count > 0 || layer.GetImages().Count > 0 && layer.GetLines().Count == 0)
                {
                    // Baked: leading eraser meshes, then images, then the remaining meshes.
                    int meshIdx = 0;
                    // Leading eraser meshes are recorded first; inactive meshes are skipped
                    // without ending the run, and the first active non-eraser stops it.
                    for (; meshIdx < meshes.Count; meshIdx++)
                    {
                        TTSceneGraphMesh mesh = meshes[meshIdx];
                        if (!mesh.GetTransform().gameObject.activeInHierarchy)
                        {
                            continue;
                        }
                        if (!mesh.GetIsEraser())
                        {
                            break;
                        }
                        RecordMeshDraw(mesh);
                    }

                    foreach (TTSceneGraphImage image in layer.GetImages())
                    {
                        if (image.GetTransform().gameObject.activeInHierarchy)
                        {
                            // Each active image adds its instance and draw command, then one of
                            // each per clone translation.
                            RecordImageDraw(image, imageMaterial, cloneTranslations);
                            hasImages = true;
                        }
                    }

                    for (; meshIdx < meshes.Count; meshIdx++)
                    {
                        TTSceneGraphMesh mesh = meshes[meshIdx];
                        if (mesh.GetTransform().gameObject.activeInHierarchy)
                        {
                            RecordMeshDraw(mesh);
                        }
                    }
                }
                else
                {
                    // An unbaked layer records no instances; its draw order is kept for the depth
                    // bias.
                    _unbakedLayers.Add(layer);
                    _unbakedLayerDrawOrders.Add(drawOrder);
                    List<TTSceneGraphImage> images = layer.GetImages();
                    if (images.Count > 0)
                    {
                        TTSceneGraphAnimations animations = layer.GetNodeAnimations();
                        // Alpha is pushed into the images' property blocks: the original block
                        // gets the animations node's global alpha, or 1 without a node, and the
                        // animated block the value clamped to 0.2 to 1.
                        float alpha = animations != null ? animations.GetAlphaGlobal() : 1f;
                        float animAlpha = Mathf.Clamp(alpha, 0.2f, 1f);
                        foreach (TTSceneGraphImage image in images)
                        {
                            image.GetOriginalMaterialProperties().SetFloat("_Alpha", alpha);
                            image.GetMaterialProperties().SetFloat("_Alpha", animAlpha);
                        }
                    }
                }

                // Colors come from the first non-clone instance that is not an eraser mesh.
                int propertySourceIndex = instanceStart;
                // Clones and eraser meshes are passed over, e.g. instances [eraser mesh, image,
                // image clone] select the image.
                for (int idx = instanceStart; idx < _instanceCount; idx++)
                {
                    if (_instances[idx].IsClone)
                    {
                        continue;
                    }
                    TTSceneGraphMesh sourceMesh = _instances[idx].Node as TTSceneGraphMesh;
                    if (sourceMesh == null || !sourceMesh.GetIsEraser())
                    {
                        propertySourceIndex = idx;
                        break;
                    }
                }

                TTSceneGraphAnimations animationsNode = layer.GetNodeAnimations();
                Transform sharedParent = animationsNode != null ? animationsNode.GetTransform() : null;
                float originalAlpha = animationsNode != null ? animationsNode.GetAlphaGlobal() : 1f;
                int baseVertexCount = 0;
                int baseIndexCount = 0;
                // Vertex and index totals are counted only for layers that recorded instances;
                // this also fills the mesh cache.
                if (_instanceCount - instanceStart > 0)
                {
                    foreach (TTSceneGraphMesh mesh in meshes)
                    {
                        if (!mesh.GetTransform().gameObject.activeInHierarchy)
                        {
                            continue;
                        }
                        Mesh unityMesh = mesh.GetMesh();
                        if (unityMesh == null)
                        {
                            continue;
                        }
                        MeshVertexCache cache = GetOrCacheMesh(unityMesh);
                        baseVertexCount += cache.Positions.Length;
                        baseIndexCount += cache.Indices.Length;
                    }
                }

                GetLayerContentState(layer, out bool cacheable, out int activeMeshCount, out int activeImageCount);
                _layerCacheInfos.Add(new LayerCacheInfo
                {
                    Cacheable = cacheable,
                    ActiveMeshCount = activeMeshCount,
                    ActiveImageCount = activeImageCount,
                    Layer = layer,
                    AnimationsNode = animationsNode,
                    CachedCloneCount = cloneCount,
                    InstanceStart = instanceStart,
                    InstanceCount = _instanceCount - instanceStart,
                    SharedParent = sharedParent,
                    PropertySourceIndex = propertySourceIndex,
                    HasImages = hasImages,
                    DrawCommandStart = drawCommandStart,
                    CachedBaseVertexCount = baseVertexCount,
                    CachedBaseIndexCount = baseIndexCount,
                    CachedCloneFlags = cloneFlags,
                    CachedOriginalAlpha = originalAlpha,
                    CachedAnimAlpha = Mathf.Clamp(originalAlpha, 0.2f, 1f)
                });
                drawOrder++;
            }

            // E.g. 100 layers: min(0.0002, 0.005) keeps 0.0002; 4000 layers: 0.5 / 4000 gives
            // 0.000125.
            float biasMagnitude = drawOrder > 0
                ? Mathf.Min(DepthBiasPerLayerMagnitude, MaxTotalDepthBias / drawOrder)
                : DepthBiasPerLayerMagnitude;
            _depthBiasPerLayer = SystemInfo.usesReversedZBuffer ? biasMagnitude : -biasMagnitude;

            _anyBakedLayerHasImages = false;
            // Set when any baked layer with instances has images, making UpdateIfNeeded refresh
            // instance data every frame.
            for (int i = 0; i < _layerCacheInfos.Count; i++)
            {
                if (_layerCacheInfos[i].HasImages && _layerCacheInfos[i].InstanceCount > 0)
                {
                    _anyBakedLayerHasImages = true;
                    break;
                }
            }

            // Order matters: packing fills each BufferSlot, the unit list reads those slots, and
            // invalidation drops bounds keyed to the old layer indices.
            BuildUnifiedBuffers(_layerCacheInfos, wrapping, universeSize);
            BuildUnitList(_layerCacheInfos);
            InvalidateKeptLayerState();
            _forceFullUpdate = true;
            if (_unbakedLayers.Count > 0)
            {
                TTSceneGraphNode.AnyAlphaDirty = true;
            }

            // Instance entries plus one per-layer slot per stable id, e.g. 10 instances and 3
            // baked layers need 13 entries, giving capacity 16.
            int required = _instanceCount + (int)_stableIds.HighWaterMark;
            // A need of zero releases both buffers; otherwise the shared grow and shrink policy
            // decides, with a minimum of 1.
            int capacity = required == 0 ? 0 : ComputeCapacity(_bufferCapacity, required, 1);
            if (capacity != _bufferCapacity)
            {
                _instanceBuffer?.Dispose();
                _instanceBuffer = null;
                if (_instanceDataAllocated)
                {
                    _instanceDataArray.Dispose();
                }
                _instanceDataAllocated = false;
                if (capacity > 0)
                {
                    _instanceBuffer = new ComputeBuffer(capacity, Marshal.SizeOf<InstanceData>());
                    // ClearMemory zeroes the new entries, so slots not yet written upload as
                    // zeros.
                    _instanceDataArray = new NativeArray<InstanceData>(capacity, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                    _instanceDataAllocated = true;
                }
                _bufferCapacity = capacity;
            }
        }

        /// <summary>
        /// Cacheable uses the same baked test as RebuildCache; the counts include only objects
        /// active in the hierarchy and stay zero for non-cacheable layers.
        /// </summary>
        private static void GetLayerContentState(TTSceneGraphLayer layer, out bool cacheable, out int activeMeshCount, out int activeImageCount)
        {
            List<TTSceneGraphMesh> meshes = layer.GetMeshes();
            List<TTSceneGraphImage> images = layer.GetImages();
            cacheable = meshes.Count > 0 || images.Count > 0 && layer.GetLines().Count == 0;
            activeMeshCount = 0;
            activeImageCount = 0;
            if (!cacheable)
            {
                return;
            }
            for (int i = 0; i < meshes.Count; i++)
            {
                if (meshes[i].GetTransform().gameObject.activeInHierarchy)
                {
                    activeMeshCount++;
                }
            }
            for (int i = 0; i < images.Count; i++)
            {
                if (images[i].GetTransform().gameObject.activeInHierarchy)
                {
                    activeImageCount++;
                }
            }
        }

        // True while the valid layers and their content state are those the cache was built from.
        private static bool CacheMatchesSceneGraph(TTSceneGraph sceneGraph, LayerMask layerMask)
        {
            // Walks the valid layers in depth order against the cached list; a missing, extra or
            // swapped layer, or a changed content state, returns false.
            List<TTSceneGraphLayer> layers = sceneGraph.GetSceneGraphLayersAsDepthsortedList();
            int cachedIdx = 0;
            for (int i = 0; i < layers.Count; i++)
            {
                TTSceneGraphLayer layer = layers[i];
                if (!IsLayerValid(layer, layerMask))
                {
                    continue;
                }
                if (cachedIdx >= _layerCacheInfos.Count)
                {
                    return false;
                }
                LayerCacheInfo info = _layerCacheInfos[cachedIdx++];
                if (info.Layer != layer)
                {
                    return false;
                }
                GetLayerContentState(layer, out bool cacheable, out int activeMeshCount, out int activeImageCount);
                if (cacheable != info.Cacheable || activeMeshCount != info.ActiveMeshCount || activeImageCount != info.ActiveImageCount)
                {
                    return false;
                }
            }
            // Also false when the cache holds more layers than are now valid.
            return cachedIdx == _layerCacheInfos.Count;
        }

        private static void RecordMeshDraw(TTSceneGraphMesh mesh)
        {
            // A node without a Unity mesh records nothing and adds no instance.
            if (mesh.GetMesh() == null)
            {
                return;
            }
            // Mesh instances use the layer matrix and get no clone entries.
            _instanceCount++;
            _instances.Add(new InstanceEntry
            {
                Node = mesh,
                OriginalProps = mesh.GetOriginalMaterialProperties(),
                AnimProps = mesh.GetMaterialProperties(),
                IsClone = false,
                UseLayerMatrix = true
            });
        }

        private static void RecordImageDraw(TTSceneGraphImage image, Material material, List<Vector2> cloneTranslations)
        {
            // The image's instance index is also its draw command's InstanceId.
            int instanceId = _instanceCount++;
            _instances.Add(new InstanceEntry
            {
                Node = image,
                OriginalProps = image.GetOriginalMaterialProperties(),
                AnimProps = image.GetMaterialProperties(),
                IsClone = false,
                UseLayerMatrix = false
            });
            _drawCommands.Add(new DrawCommand
            {
                Mesh = image.GetMesh(),
                Material = material,
                InstanceId = instanceId,
                Texture = image.GetTexture()
            });
            RecordClones(image, image.GetOriginalMaterialProperties(), image.GetMaterialProperties(), image.GetMesh(), material, cloneTranslations, image.GetTexture());
        }

        private static void RecordClones(TTSceneGraphNode node, MaterialPropertyBlock originalProps, MaterialPropertyBlock animProps,
            Mesh mesh, Material material, List<Vector2> cloneTranslations, Texture texture = null)
        {
            // No translations exist without wrapping, so no clones are recorded.
            if (cloneTranslations == null)
            {
                return;
            }
            foreach (Vector2 translation in cloneTranslations)
            {
                int instanceId = _instanceCount++;
                _instances.Add(new InstanceEntry
                {
                    Node = node,
                    OriginalProps = originalProps,
                    AnimProps = animProps,
                    IsClone = true,
                    CloneOffset = translation
                });
                // A clone draw command is added only when a texture is given.
                if (texture != null)
                {
                    _drawCommands.Add(new DrawCommand
                    {
                        Mesh = mesh,
                        Material = material,
                        InstanceId = instanceId,
                        Texture = texture
                    });
                }
            }
        }

        // Packs every baked layer's vertices and indices into the unified buffers and writes its
        // indirect args (whole, per clone slot, and per merge run). Layers sharing one mesh reuse
        // the leader's indices.
        private static void BuildUnifiedBuffers(List<LayerCacheInfo> layerInfos, bool wrapping, Vector2 universeSize)
        {
            // Stable ids restart at zero, so baked layers get 0, 1, 2 in layer order.
            _stableIds.Reset();
            _meshPruneList.Clear();
            // Destroyed meshes compare equal to null under Unity's object equality and are removed
            // from the cache here.
            foreach (Mesh mesh in _meshVertexCache.Keys)
            {
                if (mesh == null)
                {
                    _meshPruneList.Add(mesh);
                }
            }
            for (int i = 0; i < _meshPruneList.Count; i++)
            {
                _meshVertexCache.Remove(_meshPruneList[i]);
            }

            _unifiedVertexCount = 0;
            _unifiedIndexCount = 0;
            _unifiedArgsCount = 0;
            _sharedGroups.Clear();
            _sharedGroupData.Clear();

            int layerCount = layerInfos.Count;
            // The flag arrays grow to at least 32 entries; on reuse only the first layerCount
            // entries are cleared.
            if (_layerIsSharedFollower == null || _layerIsSharedFollower.Length < layerCount)
            {
                _layerIsSharedFollower = new bool[Mathf.Max(layerCount, 32)];
                _layerIsShared = new bool[Mathf.Max(layerCount, 32)];
            }
            else
            {
                Array.Clear(_layerIsSharedFollower, 0, layerCount);
                Array.Clear(_layerIsShared, 0, layerCount);
            }

            // Group layers by the shared content of their first active mesh.
            for (int layerIdx = 0; layerIdx < layerCount; layerIdx++)
            {
                LayerCacheInfo info = layerInfos[layerIdx];
                if (info.InstanceCount == 0)
                {
                    continue;
                }
                List<TTSceneGraphMesh> meshes = info.Layer.GetMeshes();
                MeshHandle handle = MeshHandle.Invalid;
                for (int m = 0; m < meshes.Count; m++)
                {
                    if (meshes[m].GetTransform().gameObject.activeInHierarchy)
                    {
                        handle = meshes[m].GetHandle();
                        break;
                    }
                }
                // Only handles the content manager reports as shared are grouped; the first such
                // layer becomes the leader.
                if (handle.IsValid && MeshContentManager.IsShared(handle))
                {
                    if (_sharedGroups.TryGetValue(handle, out SharedGroupEntry entry))
                    {
                        entry.MemberCount++;
                        _sharedGroups[handle] = entry;
                    }
                    else
                    {
                        _sharedGroups[handle] = new SharedGroupEntry { LeaderLayerIndex = layerIdx, MemberCount = 1 };
                    }
                }
            }

            // Second pass: a group of one is ignored, so a lone layer with a shared handle packs
            // its own data and is not marked shared.
            for (int layerIdx = 0; layerIdx < layerCount; layerIdx++)
            {
                LayerCacheInfo info = layerInfos[layerIdx];
                if (info.InstanceCount == 0)
                {
                    continue;
                }
                List<TTSceneGraphMesh> meshes = info.Layer.GetMeshes();
                MeshHandle handle = MeshHandle.Invalid;
                for (int m = 0; m < meshes.Count; m++)
                {
                    if (meshes[m].GetTransform().gameObject.activeInHierarchy)
                    {
                        handle = meshes[m].GetHandle();
                        break;
                    }
                }
                if (handle.IsValid && _sharedGroups.TryGetValue(handle, out SharedGroupEntry entry) && entry.MemberCount > 1)
                {
                    _layerIsShared[layerIdx] = true;
                    if (layerIdx != entry.LeaderLayerIndex)
                    {
                        _layerIsSharedFollower[layerIdx] = true;
                    }
                }
            }

            int vertexTotal = 0;
            int indexTotal = 0;
            int argsTotal = 0;
            for (int layerIdx = 0; layerIdx < layerInfos.Count; layerIdx++)
            {
                LayerCacheInfo info = layerInfos[layerIdx];
                if (info.InstanceCount == 0)
                {
                    continue;
                }
                if (!_layerIsSharedFollower[layerIdx])
                {
                    vertexTotal += info.CachedBaseVertexCount;
                    indexTotal += info.CachedBaseIndexCount;
                }
                // Thirty records per baked layer: three whole-layer records plus three blocks of
                // nine per-clone records.
                argsTotal += 30;
            }
            // Ten more per layer leave room for the merge runs, which write nine records each.
            argsTotal += layerInfos.Count * 10;
            EnsureStagingCapacity(ref _vertexStaging, vertexTotal);
            // Index staging reserves the last rebuild's tagged count on top, as tagged indices are
            // appended after the packed ones.
            EnsureStagingCapacity(ref _indexStaging, indexTotal == 0 ? 0 : indexTotal + _lastTaggedIndexCount);
            EnsureStagingCapacity(ref _argsStaging, argsTotal * 5);
            // Room for a nine-offset block at every index up to _instanceCount plus the layer
            // count, which covers _instanceCount plus any stable id.
            EnsureStagingCapacity(ref _cloneOffsetStaging, (_instanceCount + layerInfos.Count) * MaxClonesPerLayer);

            for (int layerIdx = 0; layerIdx < layerInfos.Count; layerIdx++)
            {
                LayerCacheInfo info = layerInfos[layerIdx];
                if (info.InstanceCount == 0)
                {
                    continue;
                }
                uint stableId = _stableIds.Allocate();
                // Whole-layer records draw 1 plus the clone count as instances; without wrapping
                // just one.
                int cloneCount = wrapping ? info.CachedCloneCount : 0;
                byte cloneFlags = wrapping ? info.CachedCloneFlags : (byte)0;
                // With wrapping every layer carries flags 15, so wrap eligibility follows the
                // wrapping setting.
                bool wrapEligible = cloneFlags != 0;
                uint instances = (uint)(1 + cloneCount);

                int eraserIndexStart;
                int eraserIndexCount;
                int contentIndexStart;
                int contentIndexCount;
                bool hasEraserExtent;
                Vector2 eraserMin;
                Vector2 eraserMax;

                // A follower comes after its leader in layer order, so _sharedGroupData already
                // holds the leader's ranges.
                if (_layerIsSharedFollower[layerIdx])
                {
                    // Followers draw the leader's indices.
                    List<TTSceneGraphMesh> followerMeshes = info.Layer.GetMeshes();
                    MeshHandle handle = MeshHandle.Invalid;
                    for (int m = 0; m < followerMeshes.Count; m++)
                    {
                        if (followerMeshes[m].GetTransform().gameObject.activeInHierarchy)
                        {
                            handle = followerMeshes[m].GetHandle();
                            break;
                        }
                    }
                    SharedGroupData shared = _sharedGroupData[handle];
                    eraserIndexStart = shared.EraserIndexStart;
                    eraserIndexCount = shared.EraserIndexCount;
                    contentIndexStart = shared.ContentIndexStart;
                    contentIndexCount = shared.ContentIndexCount;
                    hasEraserExtent = shared.HasEraserExtent;
                    eraserMin = shared.EraserLocalMin;
                    eraserMax = shared.EraserLocalMax;
                }
                else
                {
                    List<TTSceneGraphMesh> meshes = info.Layer.GetMeshes();
                    int meshCount = meshes.Count;
                    // Scratch grows to the largest mesh count seen, at least 32.
                    if (_tempMeshVertStarts == null || _tempMeshVertStarts.Length < meshCount)
                    {
                        _tempMeshVertStarts = new int[Mathf.Max(meshCount, 32)];
                        _tempMeshIsEraser = new bool[_tempMeshVertStarts.Length];
                        _tempMeshCaches = new MeshVertexCache[_tempMeshVertStarts.Length];
                        _tempMeshActive = new bool[_tempMeshVertStarts.Length];
                    }

                    hasEraserExtent = false;
                    eraserMin = new Vector2(float.MaxValue, float.MaxValue);
                    eraserMax = new Vector2(float.MinValue, float.MinValue);
                    for (int m = 0; m < meshes.Count; m++)
                    {
                        TTSceneGraphMesh mesh = meshes[m];
                        // Meshes that are inactive or lack a Unity mesh are flagged off and
                        // skipped by both index loops.
                        _tempMeshActive[m] = mesh.GetTransform().gameObject.activeInHierarchy;
                        if (!_tempMeshActive[m])
                        {
                            continue;
                        }
                        Mesh unityMesh = mesh.GetMesh();
                        if (unityMesh == null)
                        {
                            _tempMeshActive[m] = false;
                            continue;
                        }
                        _tempMeshIsEraser[m] = mesh.GetIsEraser();
                        _tempMeshCaches[m] = GetOrCacheMesh(unityMesh);
                        // Records where this mesh's vertices start, so its local indices can be
                        // offset below.
                        _tempMeshVertStarts[m] = _unifiedVertexCount;
                        MeshVertexCache cache = _tempMeshCaches[m];
                        uint flags = _tempMeshIsEraser[m] ? 1u : 0u;
                        if (_tempMeshIsEraser[m])
                        {
                            // The eraser extent covers eraser vertices only, in the layer's local
                            // space.
                            for (int v = 0; v < cache.Positions.Length; v++)
                            {
                                Vector3 position = cache.Positions[v];
                                if (position.x < eraserMin.x)
                                {
                                    eraserMin.x = position.x;
                                }
                                if (position.y < eraserMin.y)
                                {
                                    eraserMin.y = position.y;
                                }
                                if (position.x > eraserMax.x)
                                {
                                    eraserMax.x = position.x;
                                }
                                if (position.y > eraserMax.y)
                                {
                                    eraserMax.y = position.y;
                                }
                                hasEraserExtent = true;
                            }
                        }
                        for (int v = 0; v < cache.Positions.Length; v++)
                        {
                            // Every vertex carries the layer's instance slot, _instanceCount plus
                            // stableId, and flag 1 for erasers or 0 for content.
                            _vertexStaging[_unifiedVertexCount++] = new UnifiedVertex
                            {
                                Position = cache.Positions[v],
                                Color = v < cache.Colors.Length ? cache.Colors[v] : new Color32(255, 255, 255, 255),
                                CloneOffset = Vector2.zero,
                                LayerInstanceId = (uint)_instanceCount + stableId,
                                Flags = flags
                            };
                        }
                    }

                    eraserIndexStart = _unifiedIndexCount;
                    // Eraser indices are written first and content right after, so the two ranges
                    // are adjacent; e.g. a mesh whose vertices start at 100 stores 100 plus each
                    // local index.
                    for (int m = 0; m < meshes.Count && !_ignoreErasers; m++)
                    {
                        if (!_tempMeshActive[m] || !_tempMeshIsEraser[m])
                        {
                            continue;
                        }
                        MeshVertexCache cache = _tempMeshCaches[m];
                        int vertexStart = _tempMeshVertStarts[m];
                        for (int k = 0; k < cache.Indices.Length; k++)
                        {
                            _indexStaging[_unifiedIndexCount++] = vertexStart + cache.Indices[k];
                        }
                    }
                    eraserIndexCount = _unifiedIndexCount - eraserIndexStart;

                    contentIndexStart = _unifiedIndexCount;
                    for (int m = 0; m < meshes.Count; m++)
                    {
                        if (!_tempMeshActive[m] || _tempMeshIsEraser[m])
                        {
                            continue;
                        }
                        MeshVertexCache cache = _tempMeshCaches[m];
                        int vertexStart = _tempMeshVertStarts[m];
                        for (int k = 0; k < cache.Indices.Length; k++)
                        {
                            _indexStaging[_unifiedIndexCount++] = vertexStart + cache.Indices[k];
                        }
                    }
                    contentIndexCount = _unifiedIndexCount - contentIndexStart;

                    // A leader publishes its ranges after packing; the handle comes from its first
                    // mesh that was packed.
                    if (_layerIsShared[layerIdx])
                    {
                        // Group leader: publish the index ranges for the followers.
                        MeshHandle handle = MeshHandle.Invalid;
                        for (int m = 0; m < meshes.Count; m++)
                        {
                            if (_tempMeshActive[m])
                            {
                                handle = meshes[m].GetHandle();
                                break;
                            }
                        }
                        if (handle.IsValid)
                        {
                            _sharedGroupData[handle] = new SharedGroupData
                            {
                                EraserIndexStart = eraserIndexStart,
                                EraserIndexCount = eraserIndexCount,
                                ContentIndexStart = contentIndexStart,
                                ContentIndexCount = contentIndexCount,
                                HasEraserExtent = hasEraserExtent,
                                EraserLocalMin = eraserMin,
                                EraserLocalMax = eraserMax
                            };
                        }
                    }
                }

                // Nine tile offsets at the layer's instance-slot index times nine, e.g. slot 12
                // fills entries 108 to 116.
                DrawUtil.FillCloneOffsets(in universeSize, _cloneOffsetStaging, (_instanceCount + (int)stableId) * MaxClonesPerLayer);

                // Args offsets are in bytes: record index times 5 uints times 4 bytes. The first
                // baked layer gets 0, 20 and 40, its per-clone blocks start at 60, 240 and 420,
                // and the next layer starts at 600.
                int eraserArgsOffset = _unifiedArgsCount * 5 * 4;
                WriteIndirectArgs(_unifiedArgsCount++, (uint)eraserIndexCount, eraserIndexStart, instances);
                int contentArgsOffset = _unifiedArgsCount * 5 * 4;
                WriteIndirectArgs(_unifiedArgsCount++, (uint)contentIndexCount, contentIndexStart, instances);
                int combinedArgsOffset = _unifiedArgsCount * 5 * 4;
                // Combined starts at the eraser start and spans both counts, which holds because
                // content directly follows the eraser range.
                WriteIndirectArgs(_unifiedArgsCount++, (uint)(eraserIndexCount + contentIndexCount), eraserIndexStart, instances);

                // Per-clone args: slot 0 always, the other slots only for wrapping layers.
                int perCloneEraserOffset = _unifiedArgsCount * 5 * 4;
                // Slot 0 always gets real args; slots 1 to 8 only for wrap-eligible layers, others
                // get zero records that draw nothing.
                for (int slot = 0; slot < MaxClonesPerLayer; slot++)
                {
                    if (slot == 0 || wrapEligible)
                    {
                        WriteIndirectArgs(_unifiedArgsCount++, (uint)eraserIndexCount, eraserIndexStart, 1u);
                    }
                    else
                    {
                        WriteIndirectArgs(_unifiedArgsCount++, 0u, 0, 0u);
                    }
                }
                int perCloneContentOffset = _unifiedArgsCount * 5 * 4;
                for (int slot = 0; slot < MaxClonesPerLayer; slot++)
                {
                    if (slot == 0 || wrapEligible)
                    {
                        WriteIndirectArgs(_unifiedArgsCount++, (uint)contentIndexCount, contentIndexStart, 1u);
                    }
                    else
                    {
                        WriteIndirectArgs(_unifiedArgsCount++, 0u, 0, 0u);
                    }
                }
                int perCloneCombinedOffset = _unifiedArgsCount * 5 * 4;
                for (int slot = 0; slot < MaxClonesPerLayer; slot++)
                {
                    if (slot == 0 || wrapEligible)
                    {
                        WriteIndirectArgs(_unifiedArgsCount++, (uint)(eraserIndexCount + contentIndexCount), eraserIndexStart, 1u);
                    }
                    else
                    {
                        WriteIndirectArgs(_unifiedArgsCount++, 0u, 0, 0u);
                    }
                }

                // info is a copy, so it is written back into the list after the update.
                info.HasEraserExtent = hasEraserExtent;
                info.EraserLocalMin = eraserMin;
                info.EraserLocalMax = eraserMax;
                // PerCloneMergedContentArgsOffset and SharedRunFirstInstanceId start at -1 and are
                // set below only for the first layer of each run. A follower's
                // SharedLayerInstanceId is its own instance slot, since the vertices it draws
                // carry the leader's.
                info.BufferSlot = new LayerBufferSlot
                {
                    StableId = stableId,
                    EraserIndexStart = eraserIndexStart,
                    EraserIndexCount = eraserIndexCount,
                    ContentIndexStart = contentIndexStart,
                    ContentIndexCount = contentIndexCount,
                    EraserArgsOffset = eraserArgsOffset,
                    ContentArgsOffset = contentArgsOffset,
                    CombinedArgsOffset = combinedArgsOffset,
                    PerCloneEraserArgsOffset = perCloneEraserOffset,
                    PerCloneContentArgsOffset = perCloneContentOffset,
                    PerCloneCombinedArgsOffset = perCloneCombinedOffset,
                    PerCloneMergedContentArgsOffset = -1,
                    IsWrapEligible = wrapEligible,
                    SharedLayerInstanceId = _layerIsSharedFollower[layerIdx] ? _instanceCount + (int)stableId : -1,
                    SharedRunFirstInstanceId = -1
                };
                layerInfos[layerIdx] = info;
            }

            // Merge runs of consecutive content-only layers.
            if (_runCandidates == null || _runCandidates.Length < layerCount)
            {
                _runCandidates = new MergeRunPlanner.Candidate[Mathf.Max(layerCount, 32)];
            }
            // Eligible layers are baked, image-free and eraser-free, and have content; Shared and
            // Follower let the planner form shared-mesh runs.
            for (int layerIdx = 0; layerIdx < layerCount; layerIdx++)
            {
                LayerCacheInfo info = layerInfos[layerIdx];
                LayerBufferSlot slot = info.BufferSlot;
                _runCandidates[layerIdx] = new MergeRunPlanner.Candidate
                {
                    Eligible = info.InstanceCount > 0 && !info.HasImages && slot.EraserIndexCount == 0 && slot.ContentIndexCount > 0,
                    WrapEligible = slot.IsWrapEligible,
                    Shared = _layerIsShared[layerIdx],
                    Follower = _layerIsSharedFollower[layerIdx],
                    ContentIndexStart = slot.ContentIndexStart,
                    ContentIndexCount = slot.ContentIndexCount,
                    StableId = slot.StableId
                };
            }
            // Tagging needs free vertex-index bits.
            bool tagFits = _unifiedVertexCount < 67108863;
            var settings = new MergeRunPlanner.Settings
            {
                MaxRunLength = MaxMergedRunLength,
                TagBudget = tagFits ? TaggedIndexBudget : 0,
                IndicesPerDraw = TaggedIndicesPerDraw
            };
            // The planner fills _runs, growing it through ref as needed, and reports how many
            // tagged indices it planned.
            int runCount = MergeRunPlanner.Plan(_runCandidates, layerCount, in settings, ref _runs, out int taggedIndexCount);
            _lastTaggedIndexCount = taggedIndexCount;
            if (taggedIndexCount > 0)
            {
                // Grows the index staging keeping the packed indices, since tagged copies are
                // appended after them and read from them.
                GrowStagingKeeping(ref _indexStaging, _unifiedIndexCount + taggedIndexCount, _unifiedIndexCount);
            }

            int sharedRuns = 0;
            int classicRuns = 0;
            int taggedRuns = 0;
            for (int r = 0; r < runCount; r++)
            {
                MergeRunPlanner.Run run = _runs[r];
                LayerBufferSlot first = layerInfos[run.First].BufferSlot;
                int sharedFirstInstanceId = -1;
                uint indexCount;
                int indexStart;
                uint instanceCount = 1u;
                switch (run.Kind)
                {
                    // Shared run: one draw of the first layer's content with one instance per
                    // member, addressed from the first member's instance slot.
                    case MergeRunPlanner.RunKind.Shared:
                        indexCount = (uint)first.ContentIndexCount;
                        indexStart = first.ContentIndexStart;
                        instanceCount = (uint)run.Count;
                        sharedFirstInstanceId = _instanceCount + (int)first.StableId;
                        sharedRuns++;
                        break;
                    case MergeRunPlanner.RunKind.Tagged:
                        // Tagged run: each member's content indices are copied after the packed
                        // data, tagged with the member's lane number, and drawn as one range.
                        indexStart = _unifiedIndexCount;
                        for (int lane = 0; lane < run.Count; lane++)
                        {
                            LayerBufferSlot laneSlot = layerInfos[run.First + lane].BufferSlot;
                            int end = laneSlot.ContentIndexStart + laneSlot.ContentIndexCount;
                            for (int idx = laneSlot.ContentIndexStart; idx < end; idx++)
                            {
                                _indexStaging[_unifiedIndexCount++] = MergeRunPlanner.Tag(_indexStaging[idx], lane);
                            }
                        }
                        indexCount = (uint)(_unifiedIndexCount - indexStart);
                        sharedFirstInstanceId = _instanceCount + (int)first.StableId;
                        taggedRuns++;
                        break;
                    // Classic run: one range from the first member's content start over the summed
                    // counts; it spans the members only where their content ranges lie back to
                    // back, as they do for consecutive eraser-free layers that pack their own
                    // indices.
                    default:
                        indexStart = first.ContentIndexStart;
                        int total = 0;
                        for (int layerIdx = run.First; layerIdx < run.First + run.Count; layerIdx++)
                        {
                            total += layerInfos[layerIdx].BufferSlot.ContentIndexCount;
                        }
                        indexCount = (uint)total;
                        classicRuns++;
                        break;
                }

                int mergedArgsOffset = _unifiedArgsCount * 5 * 4;
                // Nine merged records per run; slots 1 to 8 stay zero unless the first member is
                // wrap-eligible.
                for (int slot = 0; slot < MaxClonesPerLayer; slot++)
                {
                    if (slot == 0 || first.IsWrapEligible)
                    {
                        WriteIndirectArgs(_unifiedArgsCount++, indexCount, indexStart, instanceCount);
                    }
                    else
                    {
                        WriteIndirectArgs(_unifiedArgsCount++, 0u, 0, 0u);
                    }
                }

                // Only the first member records the run; BuildUnitList reads MergedLayerCount
                // there.
                LayerCacheInfo firstInfo = layerInfos[run.First];
                firstInfo.BufferSlot.PerCloneMergedContentArgsOffset = mergedArgsOffset;
                firstInfo.BufferSlot.MergedLayerCount = run.Count;
                firstInfo.BufferSlot.SharedRunFirstInstanceId = sharedFirstInstanceId;
                layerInfos[run.First] = firstInfo;
            }
            LastSharedRunCount = sharedRuns;
            LastClassicRunCount = classicRuns;
            LastTaggedRunCount = taggedRuns;
            LastTaggedIndexCount = taggedIndexCount;

            // Uploaded last, once tagged indices and merged args are in staging.
            UploadUnifiedBuffers();
        }

        private static void WriteIndirectArgs(int argIndex, uint indexCount, int startIndex, uint instanceCount = 1u)
        {
            // Record layout: index count, instance count, start index, then base vertex and start
            // instance, both written as zero.
            int offset = argIndex * 5;
            _argsStaging[offset] = indexCount;
            _argsStaging[offset + 1] = instanceCount;
            _argsStaging[offset + 2] = (uint)startIndex;
            _argsStaging[offset + 3] = 0u;
            _argsStaging[offset + 4] = 0u;
        }

        // Uploads the staging data into the inactive slot and makes it the active one.
        private static void UploadUnifiedBuffers()
        {
            // Writes go to the slot that was not bound last; a pending release of that slot is
            // cancelled because it is about to hold live data.
            int slot = _activeBufferIdx ^ 1;
            if (_deferredReleaseSlot == slot)
            {
                _deferredReleaseSlot = -1;
            }
            // With no args at all, every buffer in the slot is released.
            bool empty = _unifiedArgsCount == 0;
            int stableIdCount = (int)_stableIds.HighWaterMark;
            int cloneIdRange = _instanceCount + stableIdCount;

            // Vertex stride is 32 bytes.
            FitBuffer(ref _unifiedVertexBuffers[slot], ref _vertexCapacities[slot], _unifiedVertexCount, 256,
                GraphicsBuffer.Target.Structured, 32, empty);
            if (_unifiedVertexCount > 0)
            {
                _unifiedVertexBuffers[slot].SetData(_vertexStaging, 0, 0, _unifiedVertexCount);
            }

            // In manual mode indices go into a Structured buffer for the shader's own reads;
            // otherwise into an Index buffer for DrawProceduralIndirect.
            FitBuffer(ref _unifiedIndexBuffers[slot], ref _indexCapacities[slot], _unifiedIndexCount, 256,
                _manualIndexFetch ? GraphicsBuffer.Target.Structured : GraphicsBuffer.Target.Index, 4, empty);
            if (_unifiedIndexCount > 0)
            {
                _unifiedIndexBuffers[slot].SetData(_indexStaging, 0, 0, _unifiedIndexCount);
            }

            // Manual index fetch reads the args from the staging array, so no GPU args buffer is kept.
            FitBuffer(ref _indirectArgsBuffers[slot], ref _argsCapacities[slot], _unifiedArgsCount * 5, 10,
                GraphicsBuffer.Target.IndirectArguments, 4, empty || _manualIndexFetch);
            if (_unifiedArgsCount > 0 && !_manualIndexFetch)
            {
                _indirectArgsBuffers[slot].SetData(_argsStaging, 0, 0, _unifiedArgsCount * 5);
            }

            // Clone offsets cover every instance-slot index, nine per index, at 8 bytes each.
            FitBuffer(ref _cloneOffsetBuffers[slot], ref _cloneOffsetCapacities[slot], cloneIdRange * MaxClonesPerLayer, 256,
                GraphicsBuffer.Target.Structured, 8, empty);
            // Uploaded only when baked layers exist, covering the index range of every stable-id
            // slot.
            if (!empty && stableIdCount > 0)
            {
                _cloneOffsetBuffers[slot].SetData(_cloneOffsetStaging, 0, 0, cloneIdRange * MaxClonesPerLayer);
            }

            _activeBufferIdx = slot;
            int previousSlot = slot ^ 1;
            // The previous slot is scheduled for release three frames later only if it is larger
            // than the current content needs; otherwise it is kept for the next upload.
            if (SlotOversized(previousSlot, empty, cloneIdRange))
            {
                _deferredReleaseSlot = previousSlot;
                _deferredReleaseFrame = Time.frameCount + DeferredReleaseFrames;
            }
        }

        /// <summary>
        /// Release disposes the buffer and zeroes its capacity. Otherwise the buffer is recreated,
        /// empty, when the policy capacity or the target changes, and callers then upload the full
        /// content.
        /// </summary>
        private static void FitBuffer(ref GraphicsBuffer theBuffer, ref int theCapacity, int theRequired, int theMinimum,
            GraphicsBuffer.Target theTarget, int theStride, bool theRelease)
        {
            if (theRelease)
            {
                theBuffer?.Dispose();
                theBuffer = null;
                theCapacity = 0;
                return;
            }
            int capacity = ComputeCapacity(theCapacity, theRequired, theMinimum);
            if (theBuffer != null && capacity == theCapacity && theBuffer.target == theTarget)
            {
                return;
            }
            theBuffer?.Dispose();
            theBuffer = new GraphicsBuffer(theTarget, capacity, theStride);
            theCapacity = capacity;
        }

        // True when the slot holds buffers larger than the current content needs.
        private static bool SlotOversized(int theSlot, bool theEmpty, int theCloneIdRange)
        {
            // An empty build counts any remaining buffer as oversized.
            if (theEmpty)
            {
                return _unifiedVertexBuffers[theSlot] != null || _unifiedIndexBuffers[theSlot] != null
                    || _indirectArgsBuffers[theSlot] != null || _cloneOffsetBuffers[theSlot] != null;
            }
            // Otherwise the slot is oversized when any of its four capacities would shrink under
            // the policy.
            return ComputeCapacity(_vertexCapacities[theSlot], _unifiedVertexCount, 256) < _vertexCapacities[theSlot]
                || ComputeCapacity(_indexCapacities[theSlot], _unifiedIndexCount, 256) < _indexCapacities[theSlot]
                || ComputeCapacity(_argsCapacities[theSlot], _unifiedArgsCount * 5, 10) < _argsCapacities[theSlot]
                || ComputeCapacity(_cloneOffsetCapacities[theSlot], theCloneIdRange * MaxClonesPerLayer, 256) < _cloneOffsetCapacities[theSlot];
        }

        private static void ReleaseDeferredSlot()
        {
            // Nothing is pending, or the delay has not passed.
            if (_deferredReleaseSlot < 0 || Time.frameCount < _deferredReleaseFrame)
            {
                return;
            }
            int slot = _deferredReleaseSlot;
            _deferredReleaseSlot = -1;
            // A slot that was uploaded again and became active in the meantime is kept.
            if (slot == _activeBufferIdx)
            {
                return;
            }
            _unifiedVertexBuffers[slot]?.Dispose();
            _unifiedVertexBuffers[slot] = null;
            _unifiedIndexBuffers[slot]?.Dispose();
            _unifiedIndexBuffers[slot] = null;
            _indirectArgsBuffers[slot]?.Dispose();
            _indirectArgsBuffers[slot] = null;
            _cloneOffsetBuffers[slot]?.Dispose();
            _cloneOffsetBuffers[slot] = null;
            _vertexCapacities[slot] = 0;
            _indexCapacities[slot] = 0;
            _argsCapacities[slot] = 0;
            _cloneOffsetCapacities[slot] = 0;
        }

        // Builds the dispatch units (unbaked, image, merged run, baked layer) and the root grouping of the layers.
        private static void BuildUnitList(List<LayerCacheInfo> layerInfos)
        {
            // Arrays grow to a power of two with at least four entries.
            int layerCount = layerInfos.Count;
            if (_units == null || _units.Length < layerCount)
            {
                _units = new DispatchPlanner.Unit[NextPowerOfTwo(Mathf.Max(layerCount, 4))];
            }
            if (_layerArgs == null || _layerArgs.Length < layerCount)
            {
                _layerArgs = new LayerArgs[NextPowerOfTwo(Mathf.Max(layerCount, 4))];
            }
            if (_frame == null || _frame.Length < layerCount)
            {
                _frame = new DispatchPlanner.LayerFrameState[NextPowerOfTwo(Mathf.Max(layerCount, 4))];
            }
            if (_unitOfLayer == null || _unitOfLayer.Length < layerCount)
            {
                _unitOfLayer = new int[NextPowerOfTwo(Mathf.Max(layerCount, 4))];
            }
            if (_rootOfLayer == null || _rootOfLayer.Length < layerCount)
            {
                _rootOfLayer = new int[NextPowerOfTwo(Mathf.Max(layerCount, 4))];
            }
            _unitCount = 0;
            _layoutLayerCount = layerCount;

            int unbakedIdx = 0;
            // Root groups: a new group starts at each layer whose root node differs from the
            // previous layer's, and at every layer without a root node.
            int root = -1;
            TTSceneGraphNode prevRoot = null;
            for (int i = 0; i < layerCount; i++)
            {
                LayerCacheInfo info = layerInfos[i];
                LayerBufferSlot slot = info.BufferSlot;
                _unitOfLayer[i] = -1;
                TTSceneGraphNode rootNode = info.Layer != null ? info.Layer.GetRootNode() : null;
                if (i == 0 || rootNode == null || rootNode != prevRoot)
                {
                    root++;
                }
                prevRoot = rootNode;
                _rootOfLayer[i] = root;
                // Per-layer base args; the member layers of merged runs are refilled below.
                _layerArgs[i] = new LayerArgs
                {
                    Eraser = slot.PerCloneEraserArgsOffset,
                    Content = slot.PerCloneContentArgsOffset,
                    Combined = slot.PerCloneCombinedArgsOffset,
                    Merged = slot.PerCloneMergedContentArgsOffset
                };

                // A zero-instance layer becomes an Unbaked unit only if it is the next entry of
                // _unbakedLayers; a baked-type layer with nothing active gets no unit.
                if (info.InstanceCount == 0)
                {
                    if (unbakedIdx < _unbakedLayers.Count && _unbakedLayers[unbakedIdx] == info.Layer)
                    {
                        _unitOfLayer[i] = _unitCount;
                        _units[_unitCount++] = new DispatchPlanner.Unit
                        {
                            Kind = DispatchPlanner.UnitKind.Unbaked,
                            LayerFirst = i,
                            LayerLast = i,
                            UnbakedIdx = unbakedIdx,
                            SharedLayerInstanceId = -1
                        };
                        unbakedIdx++;
                    }
                    continue;
                }

                bool hasEraser = slot.EraserIndexCount > 0;
                bool hasContent = slot.ContentIndexCount > 0;
                // Layers with images are never merge candidates and always get their own unit.
                if (info.HasImages)
                {
                    _unitOfLayer[i] = _unitCount;
                    _units[_unitCount++] = new DispatchPlanner.Unit
                    {
                        Kind = DispatchPlanner.UnitKind.ImageLayer,
                        HasEraser = hasEraser,
                        HasContent = hasContent,
                        LayerFirst = i,
                        LayerLast = i,
                        SharedLayerInstanceId = slot.SharedLayerInstanceId
                    };
                }
                else if (slot.MergedLayerCount > 1)
                {
                    // A run covers MergedLayerCount consecutive layers starting here, all mapped
                    // to one unit, e.g. a run of 3 at layer 5 covers layers 5, 6 and 7.
                    int last = i + slot.MergedLayerCount - 1;
                    for (int layerIdx = i; layerIdx <= last; layerIdx++)
                    {
                        _unitOfLayer[layerIdx] = _unitCount;
                    }
                    for (int layerIdx = i + 1; layerIdx <= last; layerIdx++)
                    {
                        LayerBufferSlot memberSlot = layerInfos[layerIdx].BufferSlot;
                        _layerArgs[layerIdx] = new LayerArgs
                        {
                            Eraser = memberSlot.PerCloneEraserArgsOffset,
                            Content = memberSlot.PerCloneContentArgsOffset,
                            Combined = memberSlot.PerCloneCombinedArgsOffset,
                            Merged = memberSlot.PerCloneMergedContentArgsOffset
                        };
                    }
                    _units[_unitCount++] = new DispatchPlanner.Unit
                    {
                        Kind = DispatchPlanner.UnitKind.MergedRun,
                        HasContent = true,
                        LayerFirst = i,
                        LayerLast = last,
                        SharedLayerInstanceId = slot.SharedRunFirstInstanceId
                    };
                    // Members still get root groups by the same rule, then the loop jumps past the
                    // run.
                    for (int layerIdx = i + 1; layerIdx <= last; layerIdx++)
                    {
                        TTSceneGraphNode memberRoot = layerInfos[layerIdx].Layer != null ? layerInfos[layerIdx].Layer.GetRootNode() : null;
                        if (memberRoot == null || memberRoot != prevRoot)
                        {
                            root++;
                        }
                        prevRoot = memberRoot;
                        _rootOfLayer[layerIdx] = root;
                    }
                    i = last;
                }
                else if (hasEraser || hasContent)
                {
                    // A baked layer with neither eraser nor content indices gets no unit.
                    _unitOfLayer[i] = _unitCount;
                    _units[_unitCount++] = new DispatchPlanner.Unit
                    {
                        Kind = DispatchPlanner.UnitKind.BakedLayer,
                        HasEraser = hasEraser,
                        HasContent = hasContent,
                        LayerFirst = i,
                        LayerLast = i,
                        SharedLayerInstanceId = slot.SharedLayerInstanceId
                    };
                }
            }
        }

        /// <summary>
        /// True as soon as any baked layer's shared parent reports hasChanged; the flags are not
        /// cleared here.
        /// </summary>
        private static bool ScanForTransformChanges()
        {
            for (int i = 0; i < _layerCacheInfos.Count; i++)
            {
                LayerCacheInfo info = _layerCacheInfos[i];
                if (info.InstanceCount != 0 && info.SharedParent != null && info.SharedParent.hasChanged)
                {
                    return true;
                }
            }
            return false;
        }

        // Refreshes the per-instance transforms, colors and alphas of the layers that changed and uploads them.
        private static void UpdateInstanceData(Vector2 universeSize)
        {
            // Reads and clears the global properties flag, so each property change is handled by
            // one update.
            bool propertiesDirty = TTSceneGraphNode.PropertiesDirty;
            TTSceneGraphNode.PropertiesDirty = false;
            if (!_forceFullUpdate && !_anyTransformChanged && !propertiesDirty)
            {
                return;
            }

            // Colors are compared only on a forced update or when the color generation moved.
            bool colorChanged = _forceFullUpdate || TTSceneGraphNode.ColorGeneration != _colorGenerationSeen;
            if (_forceFullUpdate || propertiesDirty)
            {
                _colorGenerationSeen = TTSceneGraphNode.ColorGeneration;
            }

            Matrix4x4 instanceMatrix = default;
            for (int layerIdx = 0; layerIdx < _layerCacheInfos.Count; layerIdx++)
            {
                LayerCacheInfo info = _layerCacheInfos[layerIdx];
                if (info.InstanceCount == 0)
                {
                    continue;
                }
                // hasChanged is trusted only when UpdateIfNeeded allowed consuming it this frame.
                bool transformChanged = _consumeTransformChanges && info.SharedParent != null && info.SharedParent.hasChanged;
                // Layers with images are always processed, since their image matrices are
                // recomputed every pass.
                if (!_forceFullUpdate && !transformChanged && !info.HasImages && !propertiesDirty)
                {
                    continue;
                }

                Matrix4x4 layerMatrix = default;
                bool haveLayerMatrix = false;
                if (info.SharedParent != null && (_forceFullUpdate || transformChanged))
                {
                    // hasChanged is cleared as the new matrix is taken, and the kept bounds are
                    // refreshed with it.
                    info.SharedParent.hasChanged = false;
                    Matrix4x4 rawMatrix = info.SharedParent.localToWorldMatrix;
                    layerMatrix = FlipForDraw(rawMatrix);
                    haveLayerMatrix = true;
                    if (info.AnimationsNode != null)
                    {
                        RefreshLayerBounds(layerIdx, in info, in rawMatrix, in layerMatrix);
                    }
                }

                bool propsChanged = _forceFullUpdate;
                float alpha = 0f;
                bool haveAlpha = false;
                // Alpha is fetched only when properties are dirty and compared with the cached
                // value.
                if (!propsChanged && propertiesDirty && info.AnimationsNode != null)
                {
                    alpha = info.AnimationsNode.GetAlphaGlobal();
                    haveAlpha = true;
                    if (alpha != info.CachedOriginalAlpha)
                    {
                        propsChanged = true;
                    }
                }
                // The color is compared only if alpha has not already marked a change.
                if (!propsChanged && propertiesDirty && colorChanged)
                {
                    InstanceEntry source = _instances[info.PropertySourceIndex];
                    Vector4 animColor = source.AnimProps != null ? (Vector4)source.AnimProps.GetColor(ColorProp) : Vector4.one;
                    if (animColor != info.CachedAnimColor)
                    {
                        propsChanged = true;
                    }
                }

                if (propsChanged)
                {
                    if (info.AnimationsNode != null)
                    {
                        // Cached alpha, clamped alpha and color are updated together and written
                        // back to the list.
                        float originalAlpha = haveAlpha ? alpha : info.AnimationsNode.GetAlphaGlobal();
                        info.CachedOriginalAlpha = originalAlpha;
                        info.CachedAnimAlpha = Mathf.Clamp(originalAlpha, 0.2f, 1f);
                    }
                    if (colorChanged)
                    {
                        InstanceEntry source = _instances[info.PropertySourceIndex];
                        info.CachedAnimColor = source.AnimProps != null ? (Vector4)source.AnimProps.GetColor(ColorProp) : Vector4.one;
                    }
                    _layerCacheInfos[layerIdx] = info;
                }

                // Nothing to write: no property change, no move, no images and no forced update.
                if (!propsChanged && !transformChanged && !info.HasImages && !_forceFullUpdate)
                {
                    continue;
                }

                // The shift is recomputed for every written layer and stored only when it differs.
                Vector2 shift = ComputeCanonicalShift(layerIdx, in info, universeSize);
                if (shift != info.CanonicalShift)
                {
                    info.CanonicalShift = shift;
                    _layerCacheInfos[layerIdx] = info;
                }

                // Bias grows with the layer index, e.g. index 7 with 0.0002 gives 0.0014.
                float depthBias = layerIdx * _depthBiasPerLayer;
                // Every baked layer got a stable id at the last rebuild, so it writes its
                // per-layer slot at _instanceCount plus StableId, e.g. 10 plus 2 gives 12.
                if (info.BufferSlot.StableId < _stableIds.HighWaterMark)
                {
                    // Vertex-pulled layers share one instance per layer, addressed by stable id.
                    Matrix4x4 matrix;
                    if (haveLayerMatrix)
                    {
                        matrix = layerMatrix;
                    }
                    else if (info.SharedParent != null)
                    {
                        matrix = GetTransformMatrix(info.SharedParent);
                    }
                    else
                    {
                        matrix = Matrix4x4.identity;
                    }
                    // The canonical shift is applied on top of the layer matrix.
                    if (shift != Vector2.zero)
                    {
                        matrix = DrawUtil.TranslateTransformationMatrix(matrix, shift);
                    }
                    _instanceDataArray[_instanceCount + (int)info.BufferSlot.StableId] = new InstanceData
                    {
                        Transform = matrix,
                        OriginalColor = Vector4.one,
                        AnimColor = info.CachedAnimColor,
                        OriginalAlpha = info.CachedOriginalAlpha,
                        AnimAlpha = info.CachedAnimAlpha,
                        LayerDepthBias = depthBias
                    };

                    if (info.HasImages)
                    {
                        int end = info.InstanceStart + info.InstanceCount;
                        for (int idx = info.InstanceStart; idx < end; idx++)
                        {
                            InstanceEntry entry = _instances[idx];
                            if (!(entry.Node is TTSceneGraphImage))
                            {
                                continue;
                            }
                            if (!entry.IsClone)
                            {
                                // A non-clone image sets the matrix its following clones reuse,
                                // each moved by its CloneOffset.
                                instanceMatrix = DrawUtil.TranslateTransformationMatrix(DrawUtil.GetTransformationMatrix(entry.Node), shift);
                            }
                            _instanceDataArray[idx] = new InstanceData
                            {
                                Transform = entry.IsClone ? DrawUtil.TranslateTransformationMatrix(instanceMatrix, entry.CloneOffset) : instanceMatrix,
                                OriginalColor = Vector4.one,
                                AnimColor = info.CachedAnimColor,
                                OriginalAlpha = info.CachedOriginalAlpha,
                                AnimAlpha = info.CachedAnimAlpha,
                                LayerDepthBias = depthBias
                            };
                        }
                    }
                }
                else
                {
                    // Fallback path that writes every instance of the layer individually.
                    int end = info.InstanceStart + info.InstanceCount;
                    for (int idx = info.InstanceStart; idx < end; idx++)
                    {
                        InstanceEntry entry = _instances[idx];
                        if (!entry.IsClone)
                        {
                            if (entry.UseLayerMatrix && haveLayerMatrix)
                            {
                                instanceMatrix = layerMatrix;
                            }
                            else if (!entry.UseLayerMatrix)
                            {
                                instanceMatrix = DrawUtil.TranslateTransformationMatrix(DrawUtil.GetTransformationMatrix(entry.Node), shift);
                            }
                            else if (transformChanged || _forceFullUpdate)
                            {
                                instanceMatrix = DrawUtil.TranslateTransformationMatrix(DrawUtil.GetTransformationMatrix(entry.Node), shift);
                            }
                            else
                            {
                                // Layer-matrix instances of an unchanged layer keep the matrix
                                // they already had.
                                instanceMatrix = _instanceDataArray[idx].Transform;
                            }
                        }
                        _instanceDataArray[idx] = new InstanceData
                        {
                            Transform = entry.IsClone ? DrawUtil.TranslateTransformationMatrix(instanceMatrix, entry.CloneOffset) : instanceMatrix,
                            OriginalColor = Vector4.one,
                            AnimColor = info.CachedAnimColor,
                            OriginalAlpha = info.CachedOriginalAlpha,
                            AnimAlpha = info.CachedAnimAlpha,
                            LayerDepthBias = depthBias
                        };
                    }
                }
            }

            // Cleared only after a complete pass.
            _forceFullUpdate = false;
            // Uploads the instance entries and the per-layer slots in one call.
            int count = _instanceCount + (int)_stableIds.HighWaterMark;
            if (count > 0)
            {
                _instanceBuffer.SetData(_instanceDataArray, 0, 0, count);
            }
        }

        private static bool IsLayerValid(TTSceneGraphLayer layer, LayerMask layerMask)
        {
            if (!layer.GetGameObject().activeInHierarchy)
            {
                return false;
            }
            // Bit test of the GameObject's layer in the mask, e.g. layer 8 needs bit value 256.
            if ((layerMask.value & (1 << layer.GetGameObject().layer)) == 0)
            {
                return false;
            }
            return true;
        }

        // Translation that moves the layer's center into the canonical wrap cell (zero without wrapping).
        private static Vector2 ComputeCanonicalShift(int layerIdx, in LayerCacheInfo info, Vector2 universeSize)
        {
            // Uses the wrapping value stored by UpdateIfNeeded.
            if (!_cachedWrapping || info.Layer == null)
            {
                return Vector2.zero;
            }
            // Kept bounds center when available, else the layer's current bounds center; no bounds
            // means no shift.
            if (TryGetKeptBounds(layerIdx, in info, out LayerBoundsState state))
            {
                return TTToroidal.CanonicalShift(state.Center, universeSize * 2f);
            }
            Bounds? bounds = info.Layer.GetBounds();
            if (!bounds.HasValue)
            {
                return Vector2.zero;
            }
            return TTToroidal.CanonicalShift(bounds.Value.center, universeSize * 2f);
        }

        private static Matrix4x4 GetTransformMatrix(Transform t)
        {
            return FlipForDraw(t.localToWorldMatrix);
        }

        // Makes the Z axis point forward for drawing.
        private static Matrix4x4 FlipForDraw(Matrix4x4 m)
        {
            // A third column with negative Z, e.g. from a negative Z scale, is negated so it
            // points along +Z; the X and Y columns stay as they are.
            if (m.GetColumn(2).z < 0f)
            {
                m.SetColumn(2, m.GetColumn(2) * -1f);
            }
            return m;
        }

        private static int NextPowerOfTwo(int v)
        {
            // Smears the highest set bit of v minus 1 downward, e.g. 5 becomes 4 (100b), then
            // 111b, then 8; a power of two maps to itself and 0 maps to 0.
            v--;
            v |= v >> 1;
            v |= v >> 2;
            v |= v >> 4;
            v |= v >> 8;
            v |= v >> 16;
            return v + 1;
        }
    }
}
