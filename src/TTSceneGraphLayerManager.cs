/*
 * Builds and maintains the drawable content of layers in a scene graph. It creates each layer with
 * a recording node and an animations node below it. It turns line commands into lines and sends
 * points to them. It bakes a layer's lines, plus any precomputed phantom lines, into one merged
 * mesh per run of same-brush strokes, or unbakes those meshes back into live lines. Baking is
 * triggered by entering animation mode, client departures, node unlocks and network bake messages,
 * and editing a layer unbakes it. CreateLine fills the line-to-brush and line-to-layer
 * dictionaries, which AddPoint, GetZ and GetBrushOfLine then read. The static
 * SuppressBakeStateEvent flag lets batch bakes raise EventBakeStateChanged and rebuild the draw
 * cache only once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using Velreno.LWRPRendering;
using UnityEngine.UI;

/// <summary>
/// Layers, lines and meshes are stored in the scene graph. This class keeps only side lookups keyed
/// by node ID, the shaders handed to new lines, and the edit and layer-created flags.
/// </summary>
public class TTSceneGraphLayerManager : KGFObject, IInitializable, ITickable {
    /// <summary>
    /// Pairs a queued add-point command with the loading flag it must be replayed with. Entries sit
    /// in _cachedAddPointsCommands and are consumed front first by AddPointFromCache.
    /// </summary>
    private struct AddPointCacheData {
        public TTDrawCommandLineAddPoint Command;
        public bool LoadingMode;
        public AddPointCacheData(TTDrawCommandLineAddPoint command, bool loadingMode) {
            Command = command;
            LoadingMode = loadingMode;
        }
    }

    // Required when mesh data should be stored (e.g. after bake to mesh)
    private struct TTMeshPosition {
        /// <summary>
        /// Each value describes one piece for the merge loop. Either itsMesh is set and the three
        /// lists are null, or itsMesh is null and the lists carry vertex data. The merge tests
        /// itsVertices for null to choose the source, so a piece must never have both unset.
        /// </summary>
        public Mesh itsMesh;
        public List<Vector3> itsVertices;
        public List<Color> itsColors;
        public List<int> itsTriangles;
        public Vector3 itsPosition;
        public Guid itsID;
    }

    // current depth counter per layer
    private volatile Dictionary<Guid, float> itsLayerCurrentDepth = new Dictionary<Guid, float>();

    // look up layer id for each line
    private volatile Dictionary<Guid, Guid> itsLineToLayer = new Dictionary<Guid, Guid>();

    // needed for loading from session file
    private volatile Dictionary<Guid, TTData.eBrush> itsDictLinesBrush = new Dictionary<Guid, TTData.eBrush>();

    /// <summary>
    /// These collaborators are resolved in Initialize, so they stay null until it has run; event
    /// handlers are subscribed there too and cannot fire earlier.
    /// </summary>
    private TTData itsData;
    private TTDataStore itsDataStore;
    private INodeDepthManager itsDataStoreNodeDepthManager;
    private TTSceneGraph itsSceneGraph;
    private TTUniverse itsUniverse;
    private ISnapshotManager itsSnapshotManager;
    private ISceneGraphColorManager itsColorManager;

    private TTNetworkClient itsNetworkClient;
    private INetwork itsNetwork;

    private TTGuiLayerArea itsLayerArea;

    private TTSceneGraphAnimationManager itsSceneGraphAnimationManager;

    /// <summary>
    /// The shader fields are filled by name in Start; a shader that is not found leaves its field
    /// null after logging an error.
    /// </summary>
    private Shader itsShaderMaterialLine;
    private Shader itsShaderMaterialLineAlphaMask;

    private Shader itsShaderMaterialImage;
    private Shader itsShaderMaterialImageAlphaMask;

    private Shader itsShaderMaterialRastergraphic;
    private Shader itsShaderMaterialRastergraphicAlphaMask;

    /// <summary>
    /// These are static, so every instance shares them. KGFAwake fills them through
    /// LayerMask.NameToLayer, which yields -1 for a layer name missing from the project settings.
    /// </summary>
    public static int itsRenderLayerDefault;
    public static int itsRenderLayerCollider;
    public static int itsRenderLayerMain;
    public static int itsRenderLayerSelectionCamera;
    public static int itsRenderLayerGUI;
    private float itsSnapshotTimer;

    /// <summary>
    /// This is the first selected node at the moment HandleNodeEdit ran. ReleaseEditedLayer and
    /// HandleJoinedSession set it back to null.
    /// </summary>
    private TTSceneGraphNode aNodeToEdit;

    /// <summary>
    /// HandleNodeEdit sets this only while some node is selected. ReleaseEditedLayer does nothing
    /// but reset the animation state unless this flag is set.
    /// </summary>
    private bool itsIsEditingLayer;
    /// <summary>
    /// This is only read and written through GetLayerCreated and SetLayerCreated. Entering
    /// animation mode and joining a session as a client both clear it.
    /// </summary>
    private bool itsLayerCreated = false;
    //Event to notify listeners that bake state changed
    public Action EventBakeStateChanged;

    // Flag to suppress bake state event during batch operations
    public static bool SuppressBakeStateEvent = false;

    private bool _checkRunning;


    /// <summary>
    /// The layer indices are resolved once at awake, before Initialize or Start, so they are ready
    /// for any code that runs later.
    /// </summary>
    protected override void KGFAwake() {
        base.KGFAwake();

        itsRenderLayerMain = LayerMask.NameToLayer("main");
        itsRenderLayerSelectionCamera = LayerMask.NameToLayer("selectioncamera");
        itsRenderLayerCollider = LayerMask.NameToLayer("content_collider");
        itsRenderLayerDefault = LayerMask.NameToLayer("Default");
        itsRenderLayerGUI = LayerMask.NameToLayer("UI");
    }

    /// <summary>
    /// Resolves services through Locator and KGFAccessor and wires this object to their events. The
    /// order matters only where an event is attached: itsNetworkClient and itsSceneGraph are
    /// assigned before their first subscription.
    /// </summary>
    public void Initialize() {
        itsSnapshotManager = Locator.Resolve<ISnapshotManager>();
        itsSnapshotManager.EventSnapshotFinished += OnFinishedSnapshot;

        itsColorManager = Locator.Resolve<ISceneGraphColorManager>();

        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
        itsNetworkClient.EventReceivedMessageNodeBake += HandleEventReceivedBakeLayer;
        itsNetworkClient.EventReceivedMessageLayerSetPointCount += HandleEventReceivedLayerSetPointCount;
        itsNetworkClient.EventJoinedSession += HandleJoinedSession;

        itsDataStoreNodeDepthManager = Locator.Resolve<INodeDepthManager>();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsNetworkClient.EventReceivedClientDisconnected += HandleClientDepartedString;
        itsNetworkClient.EventReceivedClientDisconnect += HandleClientDeparted;
        itsNetworkClient.EventLeftSession += HandleClientDeparted;
        itsSceneGraph.EventNodesFullyUnlocked += HandleNodesFullyUnlocked;

        itsUniverse = KGFAccessor.GetObject<TTUniverse>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventGuiModeChanged += HandleModeChanged;
        itsData.EventNodeEdit += HandleNodeEdit;

        itsNetwork = Locator.Resolve<INetwork>();

        itsLayerArea = KGFAccessor.GetObject<TTGuiLayerArea>();
        itsSceneGraphAnimationManager = KGFAccessor.GetObject<TTSceneGraphAnimationManager>();
    }


    /// <summary>
    /// Looks up each shader by name and logs an error for each one missing. A missing shader stays
    /// null, and CreateLine later passes the line shaders unchanged to every new line.
    /// </summary>
    void Start() {
        //---------------------------------
        // Fetch Shader for drawing Lines
        //---------------------------------
        itsShaderMaterialLine = Shader.Find("velreno/Brushes_Line");
        if (itsShaderMaterialLine == null) {
            Debug.LogError(
                "[TTSceneGraphLayerManager] cannot find shader velreno/Brush_Line!");
        }

        //---------------------------------
        // Fetch Shader for lines alpha mask
        //---------------------------------
        itsShaderMaterialLineAlphaMask = Shader.Find("velreno/Brushes_Line_AlphaMask");
        if (itsShaderMaterialLineAlphaMask == null) {
            Debug.LogError(
                "[TTSceneGraphLayerManager] cannot find shader velreno/Brushes_Line_AlphaMask!");
        }

        //---------------------------------
        // Fetch Shader for drawing Images
        //---------------------------------
        itsShaderMaterialImage = Shader.Find("velreno/Brushes_Image");
        if (itsShaderMaterialImage == null) {
            Debug.LogError(
                "[TTSceneGraphLayerManager] cannot find shader velreno/BrushImage!");
        }

        //---------------------------------
        // Fetch Shader for image alpha mask
        //---------------------------------
        itsShaderMaterialImageAlphaMask =
            Shader.Find("velreno/Brushes_Image_AlphaMask");
        if (itsShaderMaterialImageAlphaMask == null) {
            Debug.LogError(
                "[TTSceneGraphLayerManager] cannot find shader velreno/Brush_Image_AlphaMask!");
        }

        //---------------------------------
        // Fetch Shader for draw rastergraphics
        //---------------------------------
        itsShaderMaterialRastergraphic = Shader.Find("velreno/TextureColor");
        if (itsShaderMaterialRastergraphic == null) {
            Debug.LogError(
                "[TTSceneGraphLayerManager] cannot find shader velreno/TextureColor!");
        }

        //---------------------------------
        // Fetch Shader for rastergraphic masks
        //---------------------------------
        itsShaderMaterialRastergraphicAlphaMask =
            Shader.Find("velreno/TextureColor");
        if (itsShaderMaterialRastergraphicAlphaMask == null) {
            Debug.LogError(
                "[TTSceneGraphLayerManager] cannot find shader velreno/TextureColor!");
        }
    }

    /// <summary>
    /// Runs only in play mode after Initialize has set itsSceneGraph, and hands gizmo drawing to
    /// every layer.
    /// </summary>
    private void OnDrawGizmos() {
        if (Application.isPlaying && itsSceneGraph != null) {
            foreach (TTSceneGraphLayer lLayer in itsSceneGraph.GetSceneGraphLayers().Values) {
                lLayer.DrawGizmos();
            }
        }
    }

    /// <summary>
    /// Builds a three-node chain: the layer, a recording node parented to it, and an animations
    /// node built with the layer's ID and given the recording node. CreateLine and CreateMesh later
    /// parent lines and meshes under the animations node. The transform values are applied only
    /// after the chain exists.
    /// </summary>
    public void CreateLayer(
        Guid theNodeID,
        Guid theRecordingNodeID,
        Guid theAnimationsNodeID,
        bool theIsFavourite,
        Vector3 thePosition,
        float theScale,
        Quaternion theRotation,
        float theDepth,
        float theAlpha,
        float theAnimationSpeed,
        bool theIsLoadCommand = false) {
        TTSceneGraphLayer lLayer = new TTSceneGraphLayer(
            theNodeID, theIsFavourite, true, transform, itsSceneGraph, itsUniverse);
        itsSceneGraph.AddSceneGraphLayer(lLayer);
        // Subscribing here lets OnLayerDestroy drop the layer's depth counter once the layer is
        // destroyed.
        lLayer.EventDestroy += OnLayerDestroy;

        // actual input node (all our objects are children of this)
        TTSceneGraphRecording lNodeRecording = new TTSceneGraphRecording(
            theRecordingNodeID, "recordingnode", itsSceneGraph, itsUniverse);
        lLayer.SetNodeRecording(lNodeRecording);
        itsSceneGraph.AddSceneGraphRecording(lNodeRecording);
        lNodeRecording.SetParent(lLayer);
        lNodeRecording.SetTransformToIdentity();

        TTSceneGraphAnimations lNodeAnimations =
            new TTSceneGraphAnimations(theAnimationsNodeID, lLayer.GetID(),
                "animationsnode", itsSceneGraph, itsUniverse);
        lLayer.SetNodeAnimations(lNodeAnimations);
        itsSceneGraph.AddSceneGraphAnimationsNode(lNodeAnimations, lNodeRecording);
        lNodeAnimations.SetTransformToIdentity();

        // The cast to Vector2 drops the z of thePosition; depth comes only from theDepth through
        // SetDepth.
        lLayer.SetPositionLocal((Vector2) thePosition, false);
        lLayer.SetScaleLocal(theScale);
        lLayer.SetRotationLocal(theRotation);
        lLayer.SetDepth(theDepth, false);
        lLayer.SetAlphaLocal(theAlpha);
        lLayer.SetAnimationSpeedLocal(theAnimationSpeed);

        // For a new layer, the depth manager redistributes depths starting from that layer. Each
        // node it returns as changed is queued for a depth sync over the network. Load commands
        // skip this step and keep the depths already stored.
        if (!theIsLoadCommand) {
            HashSet<Guid> lRedistributeIds = new HashSet<Guid>();
            lRedistributeIds.Add(lLayer.GetID());
            List<TTSceneGraphNode> lUpdatedNodes =
                itsDataStoreNodeDepthManager.Redistribute(lRedistributeIds);
            foreach (TTSceneGraphNode lNode in lUpdatedNodes) {
                itsNetworkClient.EnqueueNodeSyncDepth(lNode);
            }
        }
    }

    /// <summary>
    /// Has the shape of a Comparison&lt;Guid&gt; and sorts ascending by depth from the depth
    /// manager. For example, depths 0.2 and 0.5 give -1, so the first ID sorts before the second.
    /// </summary>
    public int CompareByDepth(Guid theID1, Guid theID2) {
        float lDepth1 = itsDataStoreNodeDepthManager.GetNodeDepth(theID1);
        float lDepth2 = itsDataStoreNodeDepthManager.GetNodeDepth(theID2);
        return lDepth1.CompareTo(lDepth2);
    }

    /// <summary>
    /// Same ordering as CompareByDepth but on world depth, which can differ from local depth when
    /// parents carry their own depth.
    /// </summary>
    public int CompareByWorldDepth(Guid theID1, Guid theID2) {
        float lDepth1 = itsDataStoreNodeDepthManager.GetNodeDepthWorld(theID1);
        float lDepth2 = itsDataStoreNodeDepthManager.GetNodeDepthWorld(theID2);
        return lDepth1.CompareTo(lDepth2);
    }

    /// <summary>
    /// Removes the layer's depth counter from GetZ so a destroyed layer leaves no entry behind. An
    /// ID that was never counted is ignored.
    /// </summary>
    private void OnLayerDestroy(Guid theNodeID) {
        if (itsLayerCurrentDepth.ContainsKey(theNodeID)) {
            itsLayerCurrentDepth.Remove(theNodeID);
        }
    }

    public Shader GetShaderMaterialLineAlphaMask() {
        return itsShaderMaterialLineAlphaMask;
    }

    public Shader GetShaderMaterialLine() {
        return itsShaderMaterialLine;
    }

    public Shader GetShaderMaterialImageAlphaMask() {
        return itsShaderMaterialImageAlphaMask;
    }

    public Shader GetShaderMaterialImage() {
        return itsShaderMaterialImage;
    }

    public Shader GetShaderMaterialRastergraphic() {
        return itsShaderMaterialRastergraphic;
    }

    public Shader GetShaderMaterialRastergraphicAlphaMask() {
        return itsShaderMaterialRastergraphicAlphaMask;
    }

    private void AdaptRenderQueues() {
    }

    /// <summary>
    /// Called every tick from UpdateMethod, but it returns at once unless some node has set the
    /// static dirty flag. For each unbaked layer in the draw cache, it reads the global alpha of
    /// the animations node, or uses 1 when there is none. That alpha goes to the original material
    /// properties, and a copy clamped to 0.2 to 1 goes to the other properties. For example, alpha
    /// 0.05 writes 0.05 and 0.2, while alpha 0.7 writes 0.7 to both. Eraser meshes and lines are
    /// left untouched.
    /// </summary>
    public void AdaptAlphas() {
        if (!TTSceneGraphNode.AnyAlphaDirty)
            return;

        // The flag is cleared before the walk, not after it, so a flag set again while the walk
        // runs survives to the next call.
        TTSceneGraphNode.AnyAlphaDirty = false;

        foreach (TTSceneGraphLayer layer in Velreno.LWRPRendering.CachedDrawBuffer.GetUnbakedLayers()) {
            TTSceneGraphAnimations anims = layer.GetNodeAnimations();
            float alpha = anims != null ? anims.GetAlphaGlobal() : 1f;
            float lowQualityAlpha = Mathf.Clamp(alpha, 0.2f, 1f);

            foreach (var image in layer.GetImages()) {
                image.GetOriginalMaterialProperties().SetFloat("_Alpha", alpha);
                image.GetMaterialProperties().SetFloat("_Alpha", lowQualityAlpha);
            }

            foreach (var mesh in layer.GetMeshes()) {
                if (!mesh.GetIsEraser()) {
                    mesh.GetOriginalMaterialProperties().SetFloat("_Alpha", alpha);
                    mesh.GetMaterialProperties().SetFloat("_Alpha", lowQualityAlpha);
                }
            }

            // Lines are updated only when the layer holds no meshes; otherwise only images and
            // meshes receive the alpha.
            if (layer.GetMeshes().Count == 0) {
                foreach (var line in layer.GetLines()) {
                    if (!line.GetIsEraser()) {
                        line.GetOriginalMaterialProperties().SetFloat("_Alpha", alpha);
                        line.GetMaterialProperties().SetFloat("_Alpha", lowQualityAlpha);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Bakes every layer that is unbaked, unlocked and has content, optionally telling the network
    /// first. Per-layer bake events are suppressed, and a single event plus cache rebuild follows
    /// if at least one layer ended up baked.
    /// </summary>
    public void BakeAllLayers(bool theSendToNetwork) {
        // Iterating a copy keeps the loop apart from the scene graph's own collection while baking
        // adds mesh nodes.
        List<TTSceneGraphLayer> lLayerList =
            new List<TTSceneGraphLayer>(itsSceneGraph.GetSceneGraphLayers().Values);
        int lBakedCount = 0;
        // The caller's flag is saved and restored in finally, so an exception inside a bake cannot
        // leave events suppressed. A caller that was already suppressing keeps that state, and
        // then no event fires here: the outer caller is left to raise it.
        bool lSuppressOuter = SuppressBakeStateEvent;
        SuppressBakeStateEvent = true;
        try {
            foreach (TTSceneGraphLayer lLayer in lLayerList) {
                bool lUserCreatedAndLocal = true;
                if (!lLayer.GetIsBaked() && !itsSceneGraph.GetNodeIsLocked(lLayer) &&
                    lLayer.GetHasContent() && lUserCreatedAndLocal) {
                    // The network message goes out before the local bake, so remote peers are told
                    // even if the local bake finds nothing to merge.
                    if (theSendToNetwork) itsNetworkClient.SendNodeBake(lLayer.GetID(), true);
                    BakeLinesToMeshInLayer(lLayer.GetID(), true, false, true);
                    // A layer is counted only if it really ended up baked. If no layer was baked,
                    // the event and rebuild below are skipped.
                    if (lLayer.GetIsBaked()) lBakedCount++;
                }
            }
        } finally {
            SuppressBakeStateEvent = lSuppressOuter;
        }

        // Fire the event to refresh UI if we baked any layers
        if (lBakedCount > 0 && !lSuppressOuter) {
            EventBakeStateChanged?.Invoke();
            // Rebuild immediately — bake state changed, cache is stale
            Velreno.LWRPRendering.CachedDrawBuffer.RebuildImmediate();
        }
    }

    // Bake a single layer (called when a node is unlocked)
    public void BakeLayer(TTSceneGraphLayer aLayer, bool theSendToNetwork) {
        // Uses the same filter as BakeAllLayers for one layer. The event and cache rebuild happen
        // inside BakeLinesToMeshInLayer unless a caller has suppressed them.
        if (!aLayer.GetIsBaked() && !itsSceneGraph.GetNodeIsLocked(aLayer) &&
            aLayer.GetHasContent()) {
            if (theSendToNetwork) itsNetworkClient.SendNodeBake(aLayer.GetID(), true);
            BakeLinesToMeshInLayer(aLayer.GetID(), true, false, true);
        }
    }


    //this will remove all the commands that are after the partialPlayback bar to lower the number of the commands
    public void AdaptPointCountForLayer(TTSceneGraphLayer theLayer) {
        // Removes from the data store every add-point command of the layer at an index at or
        // beyond the visible point count, which is clamped to the range 0 to count. For example,
        // with 100 commands and 60 visible, indices 60 to 99 are removed. A visible count above
        // 100 removes nothing, and a negative one removes all of them.
        List<TTDrawCommandLineAddPoint> lAddPointCommands =
            itsDataStore.GetPointCommandsForLayer(theLayer.GetID());
        int lNumberOfPoints = lAddPointCommands.Count;
        for (int i = Mathf.Clamp(theLayer.GetNumberOfVisiblePoints(), 0,
                    lNumberOfPoints); i < lNumberOfPoints; i++) {
            TTDrawCommandLineAddPoint lAddPoint = lAddPointCommands[i];
            itsDataStore.RemoveCommand(lAddPoint);
        }

        // The hidden-points flag is cleared only after trimming, so callers that check
        // GetHasHiddenPoints trim at most once per partial playback.
        theLayer.ClearHasHiddenPoints();
    }

    /// <summary>
    /// Has two modes. With theBake set, it merges the layer's lines and phantom lines into one mesh
    /// per run of equal brushes and marks the layer baked. With theBake clear on a baked layer, it
    /// destroys those meshes and brings the lines back. Any other combination does nothing. Passing
    /// theForceRebake bakes an already baked layer again by unbaking it first.
    /// </summary>
    public void BakeLinesToMeshInLayer(Guid theLayerID, bool theBake,
        bool theForceRebake = false, bool theCleanupEmptyLines = false) {
        TTSceneGraphLayer lLayer = itsSceneGraph.GetSceneGraphLayer(theLayerID);
        // An unknown layer ID only logs an error and returns, so network messages for deleted
        // layers are harmless.
        if (lLayer == null) {
            Debug.LogError("no layer with id: " + theLayerID);
            return;
        }

        if (theCleanupEmptyLines) {
            lLayer.CleanupEmptyLines();
        }

        // Phantom lines are precomputed strokes the data store keeps per layer. They count as
        // content, so a layer holding only phantom lines still bakes.
        bool hasPhantomLines = itsDataStore.itsPhantomLinesByLayer != null
                               && itsDataStore.itsPhantomLinesByLayer.ContainsKey(theLayerID);

        if (theBake && (!lLayer.GetIsBaked() || theForceRebake) && (lLayer.GetHasContent() || hasPhantomLines)) {
            // A rebake first removes the existing merged meshes and restores the lines.
            if (lLayer.GetIsBaked()) {
                bool lSuppressOuter = SuppressBakeStateEvent;
                SuppressBakeStateEvent = true;
                try {
                    BakeLinesToMeshInLayer(theLayerID, false);
                } finally {
                    SuppressBakeStateEvent = lSuppressOuter;
                }
            }
            // Holds one bucket per run of consecutive strokes with the same brush, with a parallel
            // list holding the brush of each bucket. For example, brushes Line, Line, Eraser, Line
            // give three buckets of two, one and one strokes. A brush that comes back later opens
            // a new bucket, so stroke order between runs is kept.
            List<List<TTMeshPosition>> lBakedBrushMeshes = new List<List<TTMeshPosition>>();
            List<TTData.eBrush> lBakedBrushesInOrder = new List<TTData.eBrush>();
            // Hidden points are trimmed before baking only when the layer has no phantom lines.
            if (!hasPhantomLines && lLayer.GetHasHiddenPoints())
                AdaptPointCountForLayer(lLayer);

            // The loop works on a copy because each line is moved to nirvana inside it.
            List<TTSceneGraphLine> lLineList = new List<TTSceneGraphLine>(lLayer.GetLines());

            // Starting at eNone makes the first stroke open a bucket, unless its brush is itself
            // eNone.
            TTData.eBrush lLastBrush = TTData.eBrush.eNone;

            // Path 1: Committed lines
            foreach (TTSceneGraphLine lLine in lLineList) {
                lLine.Refinish();

                if (lLastBrush != lLine.GetLineBrush()) {
                    lBakedBrushMeshes.Add(new List<TTMeshPosition>());
                    lLastBrush = lLine.GetLineBrush();
                    lBakedBrushesInOrder.Add(lLastBrush);
                }

                // Pieces always go into the newest bucket, which belongs to the current brush.
                List<TTMeshPosition> lBakedMeshPositionsWithinList = lBakedBrushMeshes[^1];

                // An unfinished line is finished for baking, and its raw vertex lists are used
                // without building a Mesh; if it yields no bake data it adds nothing. A finished
                // line instead contributes its existing body mesh and start-cap mesh, each only
                // when not null.
                if (!lLine.IsFinished()) {
                    lLine.FinishForBake();
                    // Use bake vertex data instead of mesh
                    if (lLine.HasBakeData()) {
                        TTMeshPosition lMeshPosition;
                        lMeshPosition.itsMesh = null;
                        lMeshPosition.itsVertices = lLine.GetBakeVertices();
                        lMeshPosition.itsColors = lLine.GetBakeColors();
                        lMeshPosition.itsTriangles = lLine.GetBakeTriangles();
                        lMeshPosition.itsPosition = new Vector3(
                            lLine.GetPositionLocal().x,
                            lLine.GetPositionLocal().y,
                            lLine.GetDepthLocal());
                        lMeshPosition.itsID = lLine.GetID();
                        lBakedMeshPositionsWithinList.Add(lMeshPosition);

                        // Include start cap if present
                        if (lLine.HasBakeStartCapData()) {
                            // The start cap goes into the same bucket right after the body, so the
                            // merged mesh keeps the cap with its stroke.
                            TTMeshPosition lStartCapMeshPosition;
                            lStartCapMeshPosition.itsMesh = null;
                            lStartCapMeshPosition.itsVertices = lLine.GetBakeStartCapVertices();
                            lStartCapMeshPosition.itsColors = lLine.GetBakeStartCapColors();
                            lStartCapMeshPosition.itsTriangles = lLine.GetBakeStartCapTriangles();
                            lStartCapMeshPosition.itsPosition = new Vector3(
                                lLine.GetPositionLocal().x,
                                lLine.GetPositionLocal().y,
                                lLine.GetDepthLocal());
                            lStartCapMeshPosition.itsID = lLine.GetID();
                            lBakedMeshPositionsWithinList.Add(lStartCapMeshPosition);
                        }
                    }
                } else {
                    // Fallback: use mesh if no bake data available
                    if (lLine.GetMesh() != null) {
                        TTMeshPosition lMeshPosition;
                        lMeshPosition.itsMesh = lLine.GetMesh();
                        lMeshPosition.itsVertices = null;
                        lMeshPosition.itsColors = null;
                        lMeshPosition.itsTriangles = null;
                        lMeshPosition.itsPosition = new Vector3(
                            lLine.GetPositionLocal().x,
                            lLine.GetPositionLocal().y,
                            lLine.GetDepthLocal());
                        lMeshPosition.itsID = lLine.GetID();
                        lBakedMeshPositionsWithinList.Add(lMeshPosition);
                    }

                    // Also handle start cap mesh
                    if (lLine.GetMeshStartCap() != null) {
                        TTMeshPosition lStartCapMeshPosition;
                        lStartCapMeshPosition.itsMesh = lLine.GetMeshStartCap();
                        lStartCapMeshPosition.itsVertices = null;
                        lStartCapMeshPosition.itsColors = null;
                        lStartCapMeshPosition.itsTriangles = null;
                        lStartCapMeshPosition.itsPosition = new Vector3(
                            lLine.GetPositionLocal().x,
                            lLine.GetPositionLocal().y,
                            lLine.GetDepthLocal());
                        lStartCapMeshPosition.itsID = lLine.GetID();
                        lBakedMeshPositionsWithinList.Add(lStartCapMeshPosition);
                    }
                }

                // After collection each line is parked in the scene graph's nirvana node, and the
                // unbake branch moves it back under the animations node. The merged mesh therefore
                // replaces the lines in the visible tree.
                itsSceneGraph.MoveNodeToOrFromNirvana(lLine, itsSceneGraph.GetNirvana());
            }

            // Path 2: Phantom lines (pre-computed data from DataStore)
            List<TTPhantomLine> lPhantomLines = null;
            // TryGetValue leaves lPhantomLines null when the layer has no entry, which skips the
            // whole phantom path.
            if (itsDataStore.itsPhantomLinesByLayer != null) {
                itsDataStore.itsPhantomLinesByLayer.TryGetValue(theLayerID, out lPhantomLines);
            }

            if (lPhantomLines != null) {
                // Reusable working buffers — avoid per-phantom-line allocations
                List<TTLinePoint> lResampledBuf = new List<TTLinePoint>(256);
                // Both buffers are cleared and reused for every phantom line, and their capacity
                // only grows, to avoid allocating per stroke.
                List<TTLinePoint> lTempMeshBuf = new List<TTLinePoint>(768);
                // Reusable mesh handler for baking (avoids CalculateInternal side effects)
                TTLineMeshHandler lBakeMeshHandler = new TTLineMeshHandler(null, false);

                foreach (TTPhantomLine lPhantom in lPhantomLines) {
                    // A phantom line with no point commands is skipped before any bucket is
                    // opened, so it cannot create an empty mesh.
                    if (lPhantom.itsPointCommands.Count == 0) continue;

                    if (lLastBrush != lPhantom.itsBrush) {
                        lBakedBrushMeshes.Add(new List<TTMeshPosition>());
                        lLastBrush = lPhantom.itsBrush;
                        lBakedBrushesInOrder.Add(lLastBrush);
                    }

                    List<TTMeshPosition> lBakedMeshPositionsWithinList2 = lBakedBrushMeshes[^1];

                    // Depth starts at itsStartDepth and drops by itsPointThickness after each
                    // point, except for erasers, where every point keeps the start depth. For
                    // example, start 0.5 with thickness 0.001 gives 0.5, 0.499 and 0.498 for three
                    // points.
                    bool lIsEraser = lPhantom.itsBrush == TTData.eBrush.eEraser;
                    float lCurrentDepth = lPhantom.itsStartDepth;

                    // Reuse working buffer instead of creating new list per phantom
                    lResampledBuf.Clear();
                    int lCapacity = lPhantom.itsPointCommands.Count;
                    if (lResampledBuf.Capacity < lCapacity) lResampledBuf.Capacity = lCapacity;

                    foreach (TTDrawCommandLineAddPoint lCmd in lPhantom.itsPointCommands) {
                        float lPointDepth = lCurrentDepth;
                        if (!lIsEraser) {
                            lCurrentDepth -= TTDataStoreNodeDepthManager.itsPointThickness;
                        }

                        // Command color components go through KGFUtility.HSL_to_RGB here, while
                        // AddPoint passes them to live lines without that conversion.
                        Color lColor = KGFUtility.HSL_to_RGB(
                            new Color(lCmd.itsColorR, lCmd.itsColorG,
                                lCmd.itsColorB, lCmd.itsColorA));

                        // Simple mode: velocity-based alpha (same as live path)
                        if (lResampledBuf.Count > 3 && lCmd.itsSimpleMode) {
                            // Velocity alpha applies only when the command is in simple mode and
                            // at least four points are already buffered. It compares the two
                            // newest buffered points, so the first four points of a stroke keep
                            // their command alpha.
                            float lAlphaFactor = TTSceneGraphLine.AdaptColorByVelocity(
                                lResampledBuf[^2], lResampledBuf[^1]);
                            lColor.a *= lAlphaFactor;
                        }

                        lResampledBuf.Add(new TTLinePoint(
                            new Vector3(lCmd.GetPoint().x, lCmd.GetPoint().y, lPointDepth),
                            lColor, lCmd.itsThickness, lCmd.itsTimeStamp, false));
                    }

                    // Single-point stroke (dot) — skip Catmull-Rom
                    if (lResampledBuf.Count == 1) {
                        // A stroke with a single point skips Catmull-Rom and builds its mesh
                        // straight from that one point, placed at zero because the point positions
                        // are already absolute.
                        lBakeMeshHandler.ResetForBake(lPhantom.itsHasStartEnding);
                        lBakeMeshHandler.CalculateForBake(lResampledBuf, -1);
                        if (lBakeMeshHandler.HasBakeData()) {
                            TTMeshPosition lDotPos;
                            lDotPos.itsMesh = null;
                            lDotPos.itsVertices = lBakeMeshHandler.itsBakeVertices;
                            lDotPos.itsColors = lBakeMeshHandler.itsBakeColors;
                            lDotPos.itsTriangles = lBakeMeshHandler.itsBakeTriangles;
                            lDotPos.itsPosition = Vector3.zero;
                            lDotPos.itsID = lPhantom.itsLineID;
                            lBakedMeshPositionsWithinList2.Add(lDotPos);
                        }
                        continue;
                    }

                    // Curve interpolation (same as committed lines — no MLS smoothing)
                    lTempMeshBuf.Clear();
                    // The curve buffer reserves three entries per input point before
                    // interpolation; for example, 100 resampled points reserve 300.
                    int lMeshCapacity = lResampledBuf.Count * 3;
                    if (lTempMeshBuf.Capacity < lMeshCapacity) lTempMeshBuf.Capacity = lMeshCapacity;
                    TTSceneGraphLine.CatmullRom(lResampledBuf, lTempMeshBuf);
                    // Direct mesh creation (caps BEFORE body, same as committed lines)
                    lBakeMeshHandler.ResetForBake(lPhantom.itsHasStartEnding);
                    // itsIsLine is set only on the multi-point path; the single-point path above
                    // leaves it as ResetForBake set it.
                    lBakeMeshHandler.itsIsLine = true;
                    lBakeMeshHandler.CalculateForBake(lTempMeshBuf, -1);
                    if (lBakeMeshHandler.HasBakeData()) {
                        TTMeshPosition lMeshPos;
                        lMeshPos.itsMesh = null;
                        lMeshPos.itsVertices = lBakeMeshHandler.itsBakeVertices;
                        lMeshPos.itsColors = lBakeMeshHandler.itsBakeColors;
                        lMeshPos.itsTriangles = lBakeMeshHandler.itsBakeTriangles;
                        lMeshPos.itsPosition = Vector3.zero;
                        lMeshPos.itsID = lPhantom.itsLineID;
                        lBakedMeshPositionsWithinList2.Add(lMeshPos);

                        if (lBakeMeshHandler.HasBakeStartCapData()) {
                            TTMeshPosition lStartCapMeshPos;
                            lStartCapMeshPos.itsMesh = null;
                            lStartCapMeshPos.itsVertices = lBakeMeshHandler.itsBakeStartCapVertices;
                            lStartCapMeshPos.itsColors = lBakeMeshHandler.itsBakeStartCapColors;
                            lStartCapMeshPos.itsTriangles = lBakeMeshHandler.itsBakeStartCapTriangles;
                            lStartCapMeshPos.itsPosition = Vector3.zero;
                            lStartCapMeshPos.itsID = lPhantom.itsLineID;
                            lBakedMeshPositionsWithinList2.Add(lStartCapMeshPos);
                        }
                    }
                }
            }

            // Create actual fused meshes per brush
            List<Vector3> meshVertices = new List<Vector3>();
            // These three lists are scratch space for reading finished Mesh objects.
            // Mesh.GetVertices, GetColors and GetTriangles clear them and refill them for every
            // piece.
            List<Color> meshColors = new List<Color>();
            List<int> meshTriangles = new List<int>();
            List<Vector3> lCreateFusedMeshVertices = null;
            List<Color> lCreateFusedMeshColors = null;
            List<int> lCreateFusedMeshTriangles = null;
            int lBrushMeshIndex = 0;
            // Each bucket becomes one mesh. A first pass sums vertex and index counts to size the
            // buffers, and a second pass appends the data.
            foreach (List<TTMeshPosition> lBakedMeshPositionsList in lBakedBrushMeshes) {
                int lVertexCount = 0;
                int lTriangleCount = 0;
                foreach (TTMeshPosition lBakedMeshPosition in lBakedMeshPositionsList) {
                    // Calculate needed memory space for new mesh
                    if (lBakedMeshPosition.itsVertices != null) {
                        // Pre-baked data
                        lVertexCount += lBakedMeshPosition.itsVertices.Count;
                        // The index count comes from triangle indices, not from triangles, so it
                        // matches the number of ints that will be added below.
                        lTriangleCount += lBakedMeshPosition.itsTriangles.Count;
                    } else {
                        // Fallback: from mesh
                        lVertexCount += lBakedMeshPosition.itsMesh.vertexCount;
                        // GetIndexCount(0) covers submesh 0 only, the same submesh GetTriangles
                        // reads in the second pass.
                        lTriangleCount += (int) lBakedMeshPosition.itsMesh.GetIndexCount(0);
                    }
                }

                // The fused buffers are created for the first bucket, then cleared and grown for
                // later ones. This is only correct because each bucket's data is copied into its
                // Mesh before the next bucket starts.
                if (lCreateFusedMeshVertices == null) {
                    lCreateFusedMeshVertices = new List<Vector3>(lVertexCount);
                    lCreateFusedMeshColors = new List<Color>(lVertexCount);
                    lCreateFusedMeshTriangles = new List<int>(lTriangleCount);
                } else {
                    // Reuse the buffers of the previous brush mesh
                    lCreateFusedMeshVertices.Clear();
                    lCreateFusedMeshColors.Clear();
                    lCreateFusedMeshTriangles.Clear();
                    if (lCreateFusedMeshVertices.Capacity < lVertexCount) lCreateFusedMeshVertices.Capacity = lVertexCount;
                    if (lCreateFusedMeshColors.Capacity < lVertexCount) lCreateFusedMeshColors.Capacity = lVertexCount;
                    if (lCreateFusedMeshTriangles.Capacity < lTriangleCount) lCreateFusedMeshTriangles.Capacity = lTriangleCount;
                }

                // Each piece's indices are shifted by the number of vertices already appended. For
                // example, after a piece with 4 vertices, the next piece's triangle 0,1,2 becomes
                // 4,5,6.
                int lAdditionalVertexCount = 0;
                foreach (TTMeshPosition lBakedMeshPosition in lBakedMeshPositionsList) {
                    // Get data from pre-baked or mesh
                    if (lBakedMeshPosition.itsVertices != null) {
                        // Use pre-baked data
                        lCreateFusedMeshVertices.AddRange(lBakedMeshPosition.itsVertices);
                        lCreateFusedMeshColors.AddRange(lBakedMeshPosition.itsColors);

                        // Calculate triangleshifting
                        for (int j = 0; j < lBakedMeshPosition.itsTriangles.Count; j++) {
                            lCreateFusedMeshTriangles.Add(
                                lBakedMeshPosition.itsTriangles[j] + lAdditionalVertexCount);
                        }

                        lAdditionalVertexCount += lBakedMeshPosition.itsVertices.Count;
                    } else {
                        // Fallback: extract from mesh
                        lBakedMeshPosition.itsMesh.GetVertices(meshVertices);
                        lBakedMeshPosition.itsMesh.GetColors(meshColors);
                        lBakedMeshPosition.itsMesh.GetTriangles(meshTriangles, 0);

                        lCreateFusedMeshVertices.AddRange(meshVertices);
                        lCreateFusedMeshColors.AddRange(meshColors);

                        // Calculate triangleshifting
                        for (int j = 0; j < meshTriangles.Count; j++) {
                            lCreateFusedMeshTriangles.Add(meshTriangles[j] + lAdditionalVertexCount);
                        }

                        lAdditionalVertexCount += meshVertices.Count;
                    }
                }

                //Creation of mesh
                Mesh lBakedMergedMesh = new Mesh();
                // 32-bit indices let a merged mesh go beyond the 65,535-vertex limit of 16-bit
                // index buffers.
                lBakedMergedMesh.indexFormat = IndexFormat.UInt32;
                lBakedMergedMesh.SetVertices(lCreateFusedMeshVertices);
                lBakedMergedMesh.SetColors(lCreateFusedMeshColors);
                lBakedMergedMesh.SetTriangles(lCreateFusedMeshTriangles, 0);
                lBakedMergedMesh.RecalculateBounds();

                // lBrushMeshIndex walks lBakedBrushesInOrder in step with the buckets, so each
                // mesh is registered with its own bucket's eraser flag.
                bool lBakedMeshIsEraser = lBakedBrushesInOrder[lBrushMeshIndex] == TTData.eBrush.eEraser;
                MeshHandle lBakedMeshHandle = Velreno.LWRPRendering.MeshContentManager.Register(lBakedMergedMesh, lBakedMeshIsEraser);
                // Each merged mesh gets a new ID on every bake. It is added without preserving
                // order, unlike meshes restored from cache data.
                Guid newMeshGuid = Guid.NewGuid();
                CreateMesh(newMeshGuid, lLayer.GetID(), lBakedMeshHandle, false);

                lBrushMeshIndex++;
            }

            // Bounds are recalculated after the mesh nodes exist. The bake event and the immediate
            // cache rebuild are skipped while a batch suppresses them.
            lLayer.CalculateBounds();
            lLayer.SetIsBaked(true);
            if (!SuppressBakeStateEvent) {
                EventBakeStateChanged?.Invoke();
                Velreno.LWRPRendering.CachedDrawBuffer.RebuildImmediate();
            }
        } else if (!theBake && lLayer.GetIsBaked()) {
            // Meshes are destroyed from a copy, and the layer's own list is then cleared, so no
            // stale mesh entry is left even if Destroy leaves the list as it is.
            List<TTSceneGraphMesh> lList = new List<TTSceneGraphMesh>(lLayer.GetMeshes());
            foreach (TTSceneGraphMesh lMesh in lList) {
                lMesh.Destroy();
            }

            lLayer.GetMeshes().Clear();

            List<TTSceneGraphLine> lLines = new List<TTSceneGraphLine>(lLayer.GetLines());
            // If bake data was discarded (history mode), replay commands to restore lines
            if (lLines.Count == 0) {
                ReplayLineCommandsForLayer(theLayerID);
                lLines = new List<TTSceneGraphLine>(lLayer.GetLines());
            }

            // Each restored line is finished if needed and then moved from nirvana back under the
            // layer's animations node, which undoes the parking done during baking.
            foreach (TTSceneGraphLine lLine in lLines) {
                if (!lLine.IsFinished()) {
                    lLine.Finish(false);
                }

                TTSceneGraphAnimations lAnimations = lLayer.GetNodeAnimations();
                itsSceneGraph.MoveNodeToOrFromNirvana(lLine, lAnimations);
            }

            lLayer.SetIsBaked(false);
            if (!SuppressBakeStateEvent) {
                EventBakeStateChanged?.Invoke();
                Velreno.LWRPRendering.CachedDrawBuffer.RebuildImmediate();
            }
        }
    }

    /// <summary>
    /// Replay stored line-draw commands to recreate live scene graph lines.
    /// If replayed commands were kept, register them with DataStore so pure-history
    /// layers can restore both their commands and bake data together later.
    /// </summary>
    private void ReplayLineCommandsForLayer(Guid theLayerID) {
        List<TTDrawCommandBase> lCommands = itsDataStore.GetNodeDrawCommands(theLayerID);

        // Check if we already have line commands in memory (live editing case)
        bool lHasLineCommands = false;
        // Any init, add-point or finish command in memory means the live command list is used as
        // it is, and stored byte data is not expanded.
        for (int i = 0; i < lCommands.Count; i++) {
            eDrawCommandType lType = lCommands[i].itsType;
            if (lType == eDrawCommandType.eTTDrawCommandLineInit
                || lType == eDrawCommandType.eTTDrawCommandLineAddPoint
                || lType == eDrawCommandType.eTTDrawCommandLineFinish) {
                lHasLineCommands = true;
                break;
            }
        }

        // If no line commands in memory, try to expand per-layer byte data
        if (!lHasLineCommands) {
            // Expanded commands replace the list and are registered only when the expansion
            // produced some. Otherwise the loop below replays the in-memory list, which then holds
            // no line commands.
            List<TTDrawCommandBase> lExpanded =
                itsDataStore.ExpandStoredLineBytesForLayer(theLayerID);
            if (lExpanded.Count > 0) {
                lCommands = lExpanded;
                itsDataStore.RegisterReplayedLineCommands(theLayerID, lCommands);
            }
        }

        // Commands are replayed in list order with loading set, so an init must come before its
        // points and finish. Commands of any other type are skipped. Each finish also advances the
        // layer depth counter through FinishLine.
        foreach (TTDrawCommandBase lCommand in lCommands) {
            TTDrawCommandLineInit lLineInit = lCommand as TTDrawCommandLineInit;
            if (lLineInit != null) {
                CreateLine(lLineInit.GetNodeID(), lLineInit.itsLayerID,
                    lLineInit.itsHasStartEnding, lLineInit.itsBrush, true);
                continue;
            }

            TTDrawCommandLineAddPoint lAddPoint = lCommand as TTDrawCommandLineAddPoint;
            if (lAddPoint != null) {
                AddPoint(lAddPoint, true);
                continue;
            }

            TTDrawCommandLineFinish lFinish = lCommand as TTDrawCommandLineFinish;
            if (lFinish != null) {
                FinishLine(lFinish.GetNodeID(), true);
                continue;
            }
        }
    }

    /// <summary>
    /// An unknown layer ID is ignored. The layer receives its point commands together with the
    /// count, so it can decide which points stay visible.
    /// </summary>
    public void SetLayerPointCount(Guid theLayerID, int thePointCount) {
        TTSceneGraphLayer lLayer = itsSceneGraph.GetSceneGraphLayer(theLayerID);
        if (lLayer != null) {
            lLayer.SetNumberOfVisiblePoints(thePointCount,
                itsDataStore.GetPointCommandsForLayer(theLayerID));
        }
    }

    /// <summary>
    /// This list is used as a queue. AddPointFromCache reads index 0 and removes that entry only
    /// once the point has been applied.
    /// </summary>
    private List<AddPointCacheData> _cachedAddPointsCommands = new List<AddPointCacheData>();

    /// <summary>
    /// The line's brush must already be recorded by CreateLine. For an unknown line, the method
    /// logs an error and drops the point. Only line and eraser brushes receive points, and other
    /// brushes are ignored without a message. The point goes to the scene-graph line, and the
    /// command goes to the owning layer when the line-to-layer map knows it.
    /// </summary>
    public void AddPoint(TTDrawCommandLineAddPoint theCommandAddPoint, bool theLoadingMode = false,
        bool gotFromNetwork = false) {
        Guid lNodeID = theCommandAddPoint.GetNodeID();
        Vector3 lPoint = theCommandAddPoint.GetPoint();
        Color lColor = new Color(theCommandAddPoint.itsColorR, theCommandAddPoint.itsColorG,
            theCommandAddPoint.itsColorB, theCommandAddPoint.itsColorA);
        float lThickness = theCommandAddPoint.itsThickness;
        float lTimestamp = theCommandAddPoint.itsTimeStamp;
        bool lSimpleMode = theCommandAddPoint.itsSimpleMode;

        if (!itsDictLinesBrush.TryGetValue(lNodeID, out var lBrush)) {
            UnityEngine.Debug.LogError(
                $"[{GetType()}] Cannot add point to line: {lNodeID}");
            return;
        }

        switch (lBrush) {
            case TTData.eBrush.eLine:
            case TTData.eBrush.eEraser:
                itsSceneGraph.GetSceneGraphLine(lNodeID).AddPoint(lPoint, lColor,
                    lThickness, lTimestamp, lSimpleMode, theLoadingMode);
                if (itsLineToLayer.TryGetValue(lNodeID, out var lLayerID)) {
                    TTSceneGraphLayer lLayer = itsSceneGraph.GetSceneGraphLayer(lLayerID);
                    if (lLayer != null) {
                        lLayer.AddPoint(theCommandAddPoint);
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Waits one frame and then 0.01 seconds, applies at most one cached point, and then starts a
    /// new copy of itself. Once started, it keeps running at roughly one entry per cycle.
    /// </summary>
    private IEnumerator CheckPointCache() {
        yield return null;
        yield return new WaitForSeconds(0.01f);

        if (_cachedAddPointsCommands.Count > 0) {
            AddPointFromCache();
        }

        StartCoroutine(CheckPointCache());
    }

    /// <summary>
    /// Expects a non-empty list, which CheckPointCache checks. It applies the same checks as
    /// AddPoint and also skips a line missing from the scene graph. Each early return leaves the
    /// entry at the front of the list.
    /// </summary>
    private void AddPointFromCache() {
        var lCachedValue = _cachedAddPointsCommands[0];
        TTDrawCommandLineAddPoint lCommand = lCachedValue.Command;
        bool lLoadingMode = lCachedValue.LoadingMode;

        if (lCommand == null) {
            return;
        }

        Guid lNodeID = lCommand.GetNodeID();
        Vector3 lPoint = lCommand.GetPoint();
        Color lColor = new Color(lCommand.itsColorR, lCommand.itsColorG, lCommand.itsColorB,
            lCommand.itsColorA);
        float lThickness = lCommand.itsThickness;
        float lTimestamp = lCommand.itsTimeStamp;
        bool lSimpleMode = lCommand.itsSimpleMode;

        if (!itsDictLinesBrush.ContainsKey(lNodeID)) {
            UnityEngine.Debug.LogError(
                $"[{GetType()}] Cannot add point to line: {lNodeID}");
            return;
        }

        if (itsDictLinesBrush[lNodeID] != TTData.eBrush.eLine &&
            itsDictLinesBrush[lNodeID] != TTData.eBrush.eEraser) {
            return;
        }

        TTSceneGraphLine lLine = itsSceneGraph.GetSceneGraphLine(lNodeID);
        if (lLine != null) {
            lLine.AddPoint(lPoint, lColor, lThickness, lTimestamp, lSimpleMode, lLoadingMode);
        } else {
            return;
        }

        if (itsLineToLayer.ContainsKey(lNodeID)) {
            Guid lLayerID = itsLineToLayer[lNodeID];
            TTSceneGraphLayer lLayer = itsSceneGraph.GetSceneGraphLayer(lLayerID);
            if (lLayer != null) {
                lLayer.AddPoint(lCommand);
            }
        }

        _cachedAddPointsCommands.RemoveAt(0);
    }

    // WARNING: DO NOT THREAD THIS FUNCTION - it manipulates the graph
    public void CreateLine(Guid theNodeID, Guid theLayerID, bool theHasStartEnding, TTData.eBrush theBrush, bool theIsLoading, bool gotFromNetwork = false) {
        // A node ID that already has a line is ignored completely, including its brush and layer
        // mapping. The new line is created at (0,0,1), and its buffers are presized from the
        // stored point count if the data store has one. It is then parented under the layer's
        // animations node.
        Guid lLayerID = theLayerID;
        // Get Parent Layer
        TTSceneGraphLayer lLayer = itsSceneGraph.GetSceneGraphLayer(lLayerID);

        if (!itsSceneGraph.GetSceneGraphLines().ContainsKey(theNodeID)) {
            itsDictLinesBrush[theNodeID] = theBrush;

            TTSceneGraphLine lLine = new TTSceneGraphLine(lLayer, theNodeID,
                new Vector3(0, 0, 1.0f), theHasStartEnding, theBrush, itsSceneGraph, itsUniverse, GetShaderMaterialLine(), GetShaderMaterialLineAlphaMask());

            // Pre-size buffers from original point count (avoids mid-drawing resize spike)
            if (itsDataStore.itsLinePointCapacities != null &&
                itsDataStore.itsLinePointCapacities.TryGetValue(theNodeID, out int lCapacity)) {
                lLine.SetPointCapacity(lCapacity);
            }

            itsSceneGraph.AddSceneGraphLine(lLine);
            lLine.SetParent(lLayer.GetNodeAnimations());
            lLine.SetTransformToIdentity();

            // When the user draws live rather than loading, empty lines are removed first. Points
            // hidden by partial playback are also deleted before the new line is added, so new
            // strokes continue from the visible state.
            if (!theIsLoading) {
                lLayer.CleanupEmptyLines();

                if (lLayer.GetHasHiddenPoints()) {
                    AdaptPointCountForLayer(lLayer);
                }
            }

            lLayer.AddLine(lLine, theIsLoading);
            // This mapping is what lets AddPoint reach the layer and GetZ pick the right depth
            // counter.
            itsLineToLayer[theNodeID] = lLayerID;
        }
    }

    /// <summary>
    /// Registers a mesh node under the layer's animations node and adds it to the layer, keeping
    /// stored order when thePreserveOrder is set. It then copies the layer's current color so the
    /// mesh matches the layer.
    /// </summary>
    public TTSceneGraphMesh CreateMesh(Guid theNodeID, Guid theLayerID, MeshHandle theHandle, bool thePreserveOrder = false) {
        TTSceneGraphLayer lLayer = itsSceneGraph.GetSceneGraphLayer(theLayerID);
        TTSceneGraphMesh lMesh = new TTSceneGraphMesh(theNodeID, theHandle,
            itsSceneGraph, itsUniverse);
        itsSceneGraph.AddSceneGraphMesh(lMesh);

        TTSceneGraphAnimations lAnimationNode =
            lLayer.GetNodeAnimations();
        lMesh.SetParent(lAnimationNode);
        lMesh.SetTransformToIdentity();
        lLayer.AddMesh(lMesh, thePreserveOrder);
        // Synchronise color from the layer object
        lMesh.SetMaterialColor(lLayer.GetColor());
        return lMesh;
    }

    /// <summary>
    /// Rebuilds a mesh from cached arrays with 32-bit indices and registers it. It is attached
    /// under a new ID with order preserved, and the handle is returned, not the scene node.
    /// </summary>
    public MeshHandle CreateMeshFromCacheData(Guid theLayerID, Vector3[] theVertices, Color32[] theColors, int[] theTriangles, bool theIsEraser) {
        Mesh lMesh = new Mesh();
        lMesh.indexFormat = IndexFormat.UInt32;
        lMesh.vertices = theVertices;
        lMesh.colors32 = theColors;
        lMesh.triangles = theTriangles;
        lMesh.RecalculateBounds();
        MeshHandle lMeshHandle = Velreno.LWRPRendering.MeshContentManager.Register(lMesh, theIsEraser);

        CreateMesh(Guid.NewGuid(), theLayerID, lMeshHandle, true);
        return lMeshHandle;
    }

    private void OnFinishedSnapshot(Texture2D theTextureColor, Texture2D theTextureGrayscale,
        Guid theNodeID) {
    }

    /// <summary>
    /// Finishes the line if it exists, then calls GetZ ten times and discards the results. This
    /// advances the owning layer's depth counter by 10 per finished line. A line missing from the
    /// line-to-layer map leaves every counter unchanged.
    /// </summary>
    public void FinishLine(Guid theNodeID, bool theIsLoadingCommand) {
        TTSceneGraphLine lLine = itsSceneGraph.GetSceneGraphLine(theNodeID);
        if (lLine != null) {
            lLine.Finish(false);
        }

        // increase depth counter
        for (int i = 0; i < 10; i++)
            GetZ(theNodeID);
    }

    // z factor of depth algorithm
    private float GetZ(Guid theNodeID) {
        // Returns -0.1 times the layer's counter divided by 10000, then increments the counter.
        // For example, counter 25 gives -0.00025 and becomes 26, so the ten steps in FinishLine
        // move depth by 0.0001. An unmapped line gets 0.5 and changes no counter.
        if (itsLineToLayer.ContainsKey(theNodeID)) {
            Guid lLayerID = itsLineToLayer[theNodeID];
            if (!itsLayerCurrentDepth.ContainsKey(lLayerID))
                itsLayerCurrentDepth[lLayerID] = 0.0f;
            float lDepth = -0.1f * (float) itsLayerCurrentDepth[lLayerID] / 10000.0f;
            itsLayerCurrentDepth[lLayerID] += 1;
            return lDepth;
        } else {
            return 0.5f;
        }
    }

    /// <summary>
    /// A line that was never created here is reported as eLine.
    /// </summary>
    public TTData.eBrush GetBrushOfLine(Guid theLineID) {
        if (itsDictLinesBrush.ContainsKey(theLineID)) {
            return itsDictLinesBrush[theLineID];
        } else {
            return TTData.eBrush.eLine;
        }
    }

    private void HandleEventReceivedBakeLayer(TTNetworkMessageNodeBake theMessageNodeBake) {
        Guid lNodeID = theMessageNodeBake.itsNodeID;
        bool lBake = theMessageNodeBake.itsBake;
        // A bake message forces a rebake and cleans empty lines. It does not send anything back to
        // the network.
        BakeLinesToMeshInLayer(lNodeID, lBake, true, true);
        if (lBake) {
            // Deferred snapshot: defer by one frame so the baked mesh is visible
            // before we read it back for the thumbnail.
            StartCoroutine(DeferredSnapshotForNode(lNodeID));
        }
    }

    private IEnumerator DeferredSnapshotForNode(Guid theNodeID) {
        yield return null;
        itsSnapshotManager.UpdateSnapshotForNode(theNodeID);
    }

    private void HandleEventReceivedLayerSetPointCount(
        TTNetworkMessageLayerSetPointCount theMessageSetPointCount) {
        // Converts the message's node ID into a Guid and applies the count through
        // SetLayerPointCount, which ignores unknown layers.
        SetLayerPointCount(new Guid(theMessageSetPointCount.itsNodeID),
            theMessageSetPointCount.itsPointCount);
    }

    /// <summary>
    /// In animation mode, a departing client's layers are baked locally without a network message.
    /// In other modes, nothing happens.
    /// </summary>
    private void HandleClientDeparted() {
        if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation) {
            BakeAllLayers(false);
        }
    }

    /// <summary>
    /// Matches the string-carrying disconnect event and ignores the client value.
    /// </summary>
    private void HandleClientDepartedString(string theClient) {
        HandleClientDeparted();
    }

    /// <summary>
    /// In animation mode only, each unlocked layer is baked locally. Other node types in the list
    /// are skipped.
    /// </summary>
    private void HandleNodesFullyUnlocked(List<TTSceneGraphNode> theNodes) {
        if (itsData.GetGuiMode() != TTData.eGuiMode.eAnimation)
            return;

        for (int i = 0; i < theNodes.Count; i++) {
            if (theNodes[i] is TTSceneGraphLayer lLayer) {
                BakeLayer(lLayer, false);
            }
        }
    }

    /// <summary>
    /// Entering animation mode optionally vacuums empty layers and releases an edited layer,
    /// reselecting it and making it current. It also clears the layer-created flag and defers the
    /// bulk bake. Any other mode only refreshes the color coding.
    /// </summary>
    public void HandleModeChanged(bool theVacuumLayers) {
        if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation) {
            if (theVacuumLayers) VacuumLayers();
            if (itsIsEditingLayer) {
                TTSceneGraphNode lNode = ReleaseEditedLayer();
                if (lNode != null) {
                    itsSceneGraph.SetNodeSelected(lNode, true);
                    itsData.SetCurrentLayerID(lNode.GetID());
                }
            }

            SetLayerCreated(false);
            // Defer: let mode UI activate first
            StartCoroutine(DeferredModeChangeWork());
        } else {
            // Update Color Heat Map
            itsColorManager.UpdateColorCodingColors();
        }
    }

    /// <summary>
    /// The bake runs one frame late, with network messages. The missing snapshots follow one more
    /// frame later, so both are spread across frames.
    /// </summary>
    private IEnumerator DeferredModeChangeWork() {
        yield return null; // Wait for mode UI to activate
        BakeAllLayers(true);
        itsColorManager.UpdateColorCodingColors();
        yield return null; // Spread snapshot dispatches across frames
        itsSnapshotManager.UpdateMissingSnapshots();
    }

    /// <summary>
    /// Marks editing, but backs out if nothing is selected. The first selected node becomes the
    /// edit target and the current layer. It is unbaked locally and over the network, and its local
    /// alpha is saved before the unbake and applied again afterwards.
    /// </summary>
    private void HandleNodeEdit(bool theSaveAnimationStateOfCurrentNode) {
        itsIsEditingLayer = true;
        if (itsSceneGraph.GetSceneGraphNodesSelected().Count == 0) {
            itsIsEditingLayer = false;
            return;
        }

        aNodeToEdit = itsSceneGraph.GetSceneGraphNodesSelected()[0];
        itsData.SetCurrentLayerID(aNodeToEdit.GetID());
        float lAlpha = aNodeToEdit.GetAlphaLocal();
        BakeLinesToMeshInLayer(itsData.GetCurrentLayerID(), false, false, false);
        itsNetworkClient.SendNodeBake(itsData.GetCurrentLayerID(), false);
        aNodeToEdit.SetAlphaLocal(lAlpha);
    }

    /// <summary>
    /// Gathers every unlocked layer that, after empty-line cleanup, has no content other than
    /// eraser strokes. For example, a layer holding only eraser strokes is collected. All such
    /// layers are deleted through one delete command in the data store, so the deletion is recorded
    /// as a single command. Locked layers are skipped without cleanup.
    /// </summary>
    public void VacuumLayers(params int[] theLayerIDs) {
        List<Guid> lNodesToDelete = new List<Guid>();
        foreach (TTSceneGraphLayer lLayer in KGFUtility.ToDynList(itsSceneGraph.GetSceneGraphLayers().Values)) {
            if (itsSceneGraph.GetNodeIsLocked(lLayer)) continue;
            lLayer.CleanupEmptyLines();
                if (!lLayer.GetHasNonEraserContent()) {
                    lNodesToDelete.Add(lLayer.GetID());
                }
        }

        // No command is created when nothing qualifies, so a vacuum with no empty layers leaves
        // the command history unchanged.
        if (lNodesToDelete.Count > 0) {
            TTDrawCommandNodeDelete lCommandNodeDelete = new TTDrawCommandNodeDelete();
            lCommandNodeDelete.Init(lNodesToDelete, true);
            // Reason: vacuum should not inherit active color/thickness START_DRAW baseline.
            itsDataStore.AddDrawCommand(lCommandNodeDelete, false, true, false);
        }
    }

    /// <summary>
    /// Runs the per-tick work: alpha propagation, plus advancing the snapshot timer by the frame's
    /// delta time.
    /// </summary>
    public void UpdateMethod() {
        AdaptRenderQueues();
        AdaptAlphas();

        itsSnapshotTimer += Time.deltaTime;
    }

    private void HandleJoinedSession() {
        //client should be in view mode when joining a session => reset data which was maybe saved before due to
        //editing state
        if (itsNetwork.GetNetworkType() == TTNetwork.eNetworkType.eClient) {
            // Only clients reset edit state here; a host joining keeps its current editing layer.
            SetIsEditingLayer(false);
            aNodeToEdit = null;
            itsData.SetCurrentLayerAnimationState(false);
            SetLayerCreated(false);
        }
    }

    public bool GetIsEditingLayer() {
        return itsIsEditingLayer;
    }

    private void SetIsEditingLayer(bool value) {
        itsIsEditingLayer = value;
    }

    /// <summary>
    /// The current layer's animation state is read and cleared before the editing check, so it is
    /// reset to off even when nothing is being edited. The node is looked up again by ID, which
    /// gives null if it was removed. When animation had been on, it is unpaused and its play state
    /// and time are sent to the network.
    /// </summary>
    public TTSceneGraphNode ReleaseEditedLayer() {
        bool userHadAnimationOn = itsData.GetCurrentLayerAnimationState();
        itsData.SetCurrentLayerAnimationState(false);
        if (!itsIsEditingLayer) return null;
        itsIsEditingLayer = false;
        TTSceneGraphNode lNode = null;
        if (aNodeToEdit != null) {
            itsSceneGraph.TryGetSceneGraphNode(aNodeToEdit.GetID(), out lNode);
        }

        aNodeToEdit = null;
        if (lNode == null) return null;
        if (userHadAnimationOn) {
            TTSceneGraphAnimations anims = lNode.GetNodeAnimations();
            
            anims.SetPaused(false);
            List<TTSceneGraphAnimations> lList = new List<TTSceneGraphAnimations> {anims};
            itsNetworkClient.SendAnimationPlayPause(lList, true);
            itsNetworkClient.SendAnimationsTimeSync(anims.GetAnimations());
        }

        return lNode;
    }

    public bool GetLayerCreated() {
        return itsLayerCreated;
    }

    public void SetLayerCreated(bool value) {
        itsLayerCreated = value;
    }
}
