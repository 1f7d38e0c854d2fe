using System;
using System.Collections.Generic;
using Velreno;
using Velreno.LWRPRendering;
using UnityEngine;
using UnityEngine.EventSystems;
using Time = UnityEngine.Time;


/// <summary>
/// Box selection in animation mode: one trigger cube per pointer plus eight wrapped copies, whose
/// hits are checked against an off-screen render so erased or hidden pixels do not select.
/// </summary>
public class TTGuiWorkspaceSelection : TTGuiGestureHandler, ITickable
{
    public Action EventActivateSelected;

    TTGuiLayerArea itsLayerArea = null;
    TTSceneGraph itsSceneGraph = null;
    TTDataStore itsDataStore = null;
    TTUniverse itsUniverse = null;
    TTData itsData = null;
    TTSceneGraphLayerManager itsLayerManager = null;
    INodeDepthManager itsDepthManager = null;
    Camera itsCamera = null;

    public TTSelectionBoxManager itsModuleSelection = null;

    public TTNetworkClient itsNetworkClient = null;

    private Dictionary<int, TTSceneGraphSelectionCube> itsSelectionCubes = new Dictionary<int, TTSceneGraphSelectionCube>();
    private Dictionary<int, List<TTSceneGraphSelectionCube>> itsWrappedSelectionCubes = new Dictionary<int, List<TTSceneGraphSelectionCube>>();
    private Dictionary<int, Vector3> itsSelectionCubeStartPositions = new Dictionary<int, Vector3>();
    private Dictionary<int, int> itsSelectionBoxIDs = new Dictionary<int, int>();

    public TTSceneGraphSelectionCube itsSelectionCubeTemplate = null;

    public IReadOnlyDictionary<Guid, bool> SelectionStatesDuringOneAction => itsSelectionStatesDuringOneAction;
    private Dictionary<Guid, bool> itsSelectionStatesDuringOneAction = new Dictionary<Guid, bool>();

    private readonly SelectionHitTestCache itsHitTestCache = new SelectionHitTestCache();

    public TTSceneGraphLayer itsLayersWithEraserCheckedForSelection = null;
    // diagnostic only: caps the mismatch log so a systematic disagreement can't spam the console every gesture
    private int itsHitTestMismatchLogs = 0;

    private bool itsSelectionStatesDirty = false;
    private bool itsSelectionDelayCrossed = false;
    private float itsPointerDownTime = 0;
    private PointerEventData itsDataFirst = null;
    private TTSceneGraphNode itsLastSelectedRootNode = null;

    private Dictionary<int, float> itsSelectionCubeCreationTimes = new Dictionary<int, float>();

    private float itsScaleZFactor = 1.0F;

    public float itsSelectionDelay = 1.0F;

    private readonly List<TTSceneGraphNode> itsSelectTreeScratchList = new List<TTSceneGraphNode>();

    // defer selection edits to update so one gesture frame can land more than one stay
    private readonly HashSet<TTSceneGraphNode> itsProcessedRoots = new HashSet<TTSceneGraphNode>();
    // one reusable lambda and test object per selection cube: nothing hashes into the dispatch table, and the tables clear every gesture
    private readonly Dictionary<Guid, StayTest> itsStayTests = new Dictionary<Guid, StayTest>();
    private readonly HashSet<Guid> itsStayTestsQueued = new HashSet<Guid>();

    // Start
    void Start()
    {
        itsLayerArea = KGFAccessor.GetObject<TTGuiLayerArea>();
        itsLayerManager = KGFAccessor.GetObject<TTSceneGraphLayerManager>();
        itsDepthManager = Locator.Resolve<INodeDepthManager>();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
        itsUniverse = KGFAccessor.GetObject<TTUniverse>();
        itsModuleSelection = KGFAccessor.GetObject<TTSelectionBoxManager>();

        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventGuiModeChanged += HandleEventGuiModeChanged;
        itsData.EventSelectEnd += HandleEventSelectEnd;
        itsData.EventZoomStart += HandleZoomStart;
        itsCameraManager = Locator.Resolve<ICameraManager>();
        TTCameraGraphics aCameraGraphics = itsCameraManager.GetCameraGraphics();
        if (aCameraGraphics != null)
        {
            itsCamera = aCameraGraphics.GetCamera();
        }

        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();

        CalculateScaleFactorForPositionCuve();

        Physics.simulationMode = SimulationMode.Script;
    }

    // HandleEventGuiModeChanged
    void HandleEventGuiModeChanged(bool theVacuumLayers)
    {
        if (itsData.GetGuiMode() == TTData.eGuiMode.ePaint)
        {
            List<TTSceneGraphNode> aSceneGraphRootNodesSelected = itsSceneGraph.GetSceneGraphRootNodesSelected();

            if (aSceneGraphRootNodesSelected.Count > 0)
            {
                // The smallest depth among selected layers and empties becomes the creation depth
                // hint, so new paint starts at the frontmost selected depth.
                float aMinimumDepth = float.MaxValue;

                foreach (TTSceneGraphNode aTTSceneGraphNode in aSceneGraphRootNodesSelected)
                {
                    if (aTTSceneGraphNode is TTSceneGraphLayer || aTTSceneGraphNode is TTSceneGraphEmpty)
                    {
                        if (aTTSceneGraphNode.GetDepth() < aMinimumDepth)
                        {
                            aMinimumDepth = aTTSceneGraphNode.GetDepth();
                        }
                    }
                }

                if (aMinimumDepth < float.MaxValue)
                {
                    itsDepthManager.SetCreationDepthHint(aMinimumDepth);
                }
            }



            // Selection is kept while a layer is being edited; otherwise it is cleared when
            // entering paint mode.
            if (!itsLayerManager.GetIsEditingLayer())
            {
                itsSceneGraph.DeselectNodesSelected();
                itsSceneGraph.SelectionChanged();
            }

            MakeAllActiveSelected();
        }
    }

    // HandleEventSelectEnd
    void HandleEventSelectEnd()
    {
        if (itsPointerIDs.Count > 0)
        {
            EndAction(GetFirstPointerEventData().pointerId);
        }
    }

    // HandleZoomStart
    void HandleZoomStart()
    {
    }

    // OnPointerDown ()
    public override void OnPointerDown(PointerEventData theData)
    {
        if (itsData.GetGuiMode() != TTData.eGuiMode.eAnimation)
        {
            return;
        }

        if (GetLockControl() != null)
        {
            return;
        }

        // A second finger ends the running selection instead of starting a new one.
        if (itsPointerIDs.Count == 1)
        {
            itsPointerDownTime = 0;
            EndAction(itsDataFirst.pointerId);
            return;
        }
        else
        {
            itsDataFirst = theData;
        }

        // start of selection delay
        itsPointerDownTime = Time.time;

        // check if a selection is in progress -> no new selection also for 2 fingers allowed
        base.OnPointerDown(theData);

        // Check prerequisites
        if (!CheckPrerequisites())
        {
            return;
        }

        // save global selection state ids because gui mode is eAnimation
        itsDataStore.SaveSelectedRootNodeIDsAtStart();

        if (itsSceneGraph.GetSceneGraphNodesSelected().Count > 0)
        {
            // no matter what is selected: deselect existing selections.
            MakeAllSelectedActive();
        }

        // delete old caches
        itsSelectionStatesDuringOneAction.Clear();
        itsSelectionStatesDirty = false;
        itsSelectionDelayCrossed = false;
        itsHitTestCache.Clear();

        // rebuild the StayTest objects once per gesture, unless some are still queued
        if (itsStayTestsQueued.Count == 0)
        {
            itsStayTests.Clear();
        }

        // create new selection cube
        CreateNewSelectionCube(theData);
    }

    // OnPointerUp ()
    public override void OnPointerUp(PointerEventData theData)
    {
        if (itsData.GetGuiMode() != TTData.eGuiMode.eAnimation)
        {
            return;
        }

        if (GetLockControl() != null)
        {
            return;
        }

        itsPointerDownTime = 0;

        // end selection action
        if (itsPointerIDs.Contains(theData.pointerId))
        {
            EndAction(theData.pointerId);
        }

        base.OnPointerUp(theData);

        // Active nodes are turned back into selections only after the last pointer on this handler
        // and on the layer area is released.
        if (itsPointerIDs.Count == 0 && itsData.GetGuiMode() == TTData.eGuiMode.eAnimation && itsLayerArea.GetPointerCount() == 0)
        {
            MakeAllActiveSelected();
        }
    }

    void MakeAllSelectedActive()
    {
        if (!itsData.GetSelectActive() && itsData.GetGuiMode() == TTData.eGuiMode.eAnimation && !itsData.GetZoomActive())
        {
            itsSceneGraph.MakeAllSelectedActive();
        }
    }

    void MakeAllActiveSelected()
    {
        if (!itsData.GetSelectActive())
        {
            itsSceneGraph.MakeAllActiveSelected();
        }
    }

    // OnTap
    public override void OnTap(PointerEventData theData)
    {
        base.OnTap(theData);

        if (itsLayerArea.GetPointerCount() != 0)
        {
            return;
        }

        // Check prerequisites
        if (!CheckPrerequisites())
        {
            return;
        }

        SelectNodeDepenginOnDepth();
        EndAction(theData.pointerId);
    }

    void SelectNodeDepenginOnDepth()
    {
        // only working with layers -> examine further add
        Dictionary<Guid, bool> aNodesDictionarySelected = new Dictionary<Guid, bool>();

        foreach (var kvp in itsSelectionStatesDuringOneAction)
        {
            if (kvp.Value == true)
            {
                aNodesDictionarySelected.Add(kvp.Key, kvp.Value);
            }
        }

        List<Guid> aNodesListSelected = null;

        if (aNodesDictionarySelected.Count > 0)
        {
            aNodesListSelected = aNodesDictionarySelected.Keys.ToDynList();
            aNodesListSelected.Sort(itsLayerManager.CompareByWorldDepth);
        }

        if (aNodesListSelected != null)
        {
            Guid aID = aNodesListSelected[0];
            TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(aID);
            if (aNode == null) return; // node gone since capture, nothing to select

            TTSceneGraphNode aTappedRootNode = itsSceneGraph.GetRootNode(aNode);

            if (!itsData.GetSelectActive())
            {
                itsSceneGraph.DeselectNodesSelected();
                if (itsLastSelectedRootNode == null)
                {
                    itsLastSelectedRootNode = itsSceneGraph.GetRootNode(aNode);
                    SelectTreeContainingLayer(aID, aNodesDictionarySelected[aID], null);
                    return;
                }

                // always work on the captured tree: the last selected node can be the base layer, which no selection covers
                List<TTSceneGraphNode> aLastTree = new List<TTSceneGraphNode>();
                itsSceneGraph.GetNodeTree(itsLastSelectedRootNode, ref aLastTree);

                int? anIndex = GetDeepestIndexOfTree(aLastTree, aNodesListSelected);

                // last tree is no longer among the captured ones: select the frontmost layer
                if (anIndex == null)
                {
                    itsLastSelectedRootNode = itsSceneGraph.GetRootNode(aNode);
                    SelectTreeContainingLayer(aID, aNodesDictionarySelected[aID], null);
                    return;
                }

                // Repeated taps step one entry deeper from the deepest layer of the last tree,
                // wrapping from the last entry back to the first.
                int aNextIndex = ((int)anIndex + 1) % aNodesListSelected.Count;
                aID = aNodesListSelected[aNextIndex];
                aNode = itsSceneGraph.GetSceneGraphNode(aID);
                if (aNode == null) return;

                // If the step lands back in the same tree, the tree is deselected and the last
                // root reset, so the next tap starts the cycle again at the front.
                if (itsSceneGraph.GetRootNode(aNode) == itsLastSelectedRootNode)
                {
                    // do not lock nodes if selection was ended -> handled on EndAction()
                    itsSceneGraph.BeginBatchSelection();
                    foreach (TTSceneGraphNode aNodeLastSelected in aLastTree)
                    {
                        itsSceneGraph.SetNodeSelected(aNodeLastSelected, false);
                        aNodesDictionarySelected.Remove(aNodeLastSelected.GetID());
                    }
                    itsSceneGraph.EndBatchSelection();
                    itsNetworkClient.SendNodesLockActive(itsSceneGraph.GetSceneGraphNodesActive());
                    // reset to be able to complete cycle
                    itsLastSelectedRootNode = null;
                }
                else
                {
                    itsLastSelectedRootNode = itsSceneGraph.GetRootNode(aNode);
                    SelectTreeContainingLayer(aID, aNodesDictionarySelected[aID], null);
                }
            }
            else
            {
                // With a selection active, a tap toggles the tapped tree: a selected tree is
                // deselected, any other tree is selected.
                if (itsSceneGraph.GetSceneGraphNodesSelected().Contains(aNode))
                {
                    TTSceneGraphNode aRootNode = itsSceneGraph.GetRootNode(aNode);
                    List<TTSceneGraphNode> aNodes = new List<TTSceneGraphNode>();
                    itsSceneGraph.GetNodeTree(aRootNode, ref aNodes);
                    itsSceneGraph.BeginBatchSelection();
                    foreach (TTSceneGraphNode aRootNodes in aNodes)
                    {
                        itsSceneGraph.SetNodeSelected(aRootNodes, false);
                        aNodesDictionarySelected.Remove(aRootNodes.GetID());
                    }
                    itsSceneGraph.EndBatchSelection();
                    itsNetworkClient.SendNodesLockActive(itsSceneGraph.GetSceneGraphNodesActive());
                }
                else
                {
                    itsLastSelectedRootNode = itsSceneGraph.GetRootNode(aNode);
                    SelectTreeContainingLayer(aID, aNodesDictionarySelected[aID], null);
                }
            }
        }
        else
        {
            itsSceneGraph.DeselectNodesSelected();
            itsLastSelectedRootNode = null;
        }
    }

    int? GetDeepestIndexOfTree(List<TTSceneGraphNode> theLastSelectedTree, List<Guid> theLayerIDsSortedByDepth)
    {
        int? aDeepestIndexOfTree = null; // null = no depth-ordered layer found!

        foreach (TTSceneGraphNode aNode in theLastSelectedTree)
        {
            TTSceneGraphLayer aLayer = aNode as TTSceneGraphLayer;
            if (aLayer != null)
            {
                Guid aLayerID = aLayer.GetID();

                if (theLayerIDsSortedByDepth.Contains(aLayerID))
                {
                    int anIndex = theLayerIDsSortedByDepth.IndexOf(aLayerID);
                    // The largest index wins, so the deepest layer of the tree decides where the
                    // cycle continues.
                    if (aDeepestIndexOfTree == null || anIndex > aDeepestIndexOfTree)
                    {
                        aDeepestIndexOfTree = anIndex;
                    }
                }
            }
        }
        return aDeepestIndexOfTree;
    }

    // OnDrag ()
    public override void OnDrag(PointerEventData theData)
    {
        if (itsData.GetGuiMode() != TTData.eGuiMode.eAnimation)
        {
            return;
        }

        if (GetLockControl() != null)
        {
            return;
        }

        if (!itsData.GetSelectActive())
        {
            ActivateColliders(false);
        }

        if (itsPointerIDs.Count != 1)
        {
            return;
        }

        // check if a selection action is active -> else its done in base.At the moment this situration occurs for second touch.
        base.OnDrag(theData);

        // at the moment the selection stuff works only for one touch -> not two and more finger.
        // starting action is always started with only one finger.
        if (itsPointerIDs.Contains(theData.pointerId))
        {
            // Check prerequisites
            if (!CheckPrerequisites())
            {
                return;
            }

            if (itsData.GetSelectActive())
            {
                if (itsSelectionCubes.ContainsKey(theData.pointerId))
                {
                    Vector3? aCurrentSelectionCubePosition = CalculatePositionForSelectionCube(theData);

                    if (aCurrentSelectionCubePosition != null)
                    {
                        Vector3 aStartSelecionCubePosition = itsSelectionCubeStartPositions[theData.pointerId];
                        // The cube sits at the midpoint between the start and the current point,
                        // and the X and Y scale equal the drag extent, so the box spans both
                        // corners.
                        Vector3 aNewPosition = (aStartSelecionCubePosition + ((Vector3)aCurrentSelectionCubePosition)) / 2;

                        TTSceneGraphSelectionCube aSelectionCube = itsSelectionCubes[theData.pointerId];

                        aSelectionCube.SetPosition(aNewPosition);

                        float aScaleX = Mathf.Abs(aStartSelecionCubePosition.x - aCurrentSelectionCubePosition.Value.x);
                        float aScaleY = Mathf.Abs(aStartSelecionCubePosition.y - aCurrentSelectionCubePosition.Value.y);

                        Vector3 aScale = new Vector3(aScaleX, aScaleY, itsScaleZFactor);
                        aSelectionCube.SetScale(aScale);

                        if (itsWrappedSelectionCubes.ContainsKey(theData.pointerId))
                        {
                            foreach (TTSceneGraphSelectionCube aWrappedSelectionCube in itsWrappedSelectionCubes[theData.pointerId])
                            {
                                // Wrapped copies follow with the same scale, each shifted by its
                                // fixed tile offset.
                                aWrappedSelectionCube.SetPosition(aNewPosition + aWrappedSelectionCube.WrappingOffset);
                                aWrappedSelectionCube.SetScale(aScale);
                            }
                        }

                        Vector3 aDragPosition = itsCamera.ScreenToWorldPoint(theData.position);
                        aDragPosition = itsUniverse.CorrectWorldPoint(aDragPosition);

                        int aBoxID = itsSelectionBoxIDs[theData.pointerId];

                        itsModuleSelection.UpdateBox(aBoxID, (Vector2)aDragPosition);

                        // update camera to follow the selection box:
                        itsCameraManager.CameraSelectionMove(aNewPosition, aScaleX, aScaleY);
                    }
                }
            }
        }
    }

    private bool IsSelectionHiddenByErasor(Guid theNodeID)
    {
        TTSceneGraphNode aLayer = GetLayerForMeshID(theNodeID);
        if (aLayer == null)
        {
            return false;
        }

        TTSceneGraphLayer aTTSceneGraphLayer = aLayer as TTSceneGraphLayer;

        if (aTTSceneGraphLayer == null)
        {
            Debug.LogError($"Cannot get parent layer for node: {theNodeID}");
            return false;
        }

        // A layer with no eraser and no images has nothing that can hide its meshes, so it counts
        // as visible without a render.
        if (aTTSceneGraphLayer.GetHasEraser() == false && aTTSceneGraphLayer.GetImages().Count == 0)
        {
            return false;
        }

        itsLayersWithEraserCheckedForSelection = aTTSceneGraphLayer;

        // Consult the hit-test cache when one is wanted and the layer has a stable key. Lines read
        // guiTime in their fragment shader, which changes every frame, so their draw contribution
        // is not a function of the keyed state: such layers render every time, as before.
        SelectionHitTestCache.eMode aMode = SelectionHitTestCache.Mode;
        SelectionHitTestCache.Key aKey = default;
        // Layers that cannot be keyed are rendered every time and never stored in the cache.
        bool aTestable = aMode != SelectionHitTestCache.eMode.Off
                      && TryBuildHitTestKey(aTTSceneGraphLayer, out aKey);

        bool aCachedResult = false;
        bool aHasCachedResult = aTestable && itsHitTestCache.TryGet(in aKey, out aCachedResult);

        // On is the cheap path: a stay test on a layer whose draw is unchanged re-reads the result
        // of the one that produced it, and renders only when there is nothing to re-read.
        if (aHasCachedResult && aMode == SelectionHitTestCache.eMode.On)
        {
            SelectionHitTestDiagnostics.CountCacheHit(aCachedResult);
            return aCachedResult;
        }

        itsCameraManager.CameraSelectionRender(aTTSceneGraphLayer);

        bool aIsHidden = !CanFindNontransparentPixelInRenderTexture();
        SelectionHitTestDiagnostics.CountRender(aIsHidden);

        if (aHasCachedResult)
        {
            // In Verify the render runs regardless, and the cached answer is checked against it.
            bool aAgrees = aCachedResult == aIsHidden;
            SelectionHitTestDiagnostics.CountCacheVerify(aAgrees);

            // Post-increment stops the warnings after the first 20 mismatches for the life of this
            // component.
            if (!aAgrees && itsHitTestMismatchLogs++ < 20)
            {
                Debug.LogWarning("[Selection] hit-test cache mismatch: layer " + aTTSceneGraphLayer.GetID()
                               + " cached hidden=" + aCachedResult + ", rendered hidden=" + aIsHidden);
            }
        }

        if (aTestable)
        {
            itsHitTestCache.Store(in aKey, aIsHidden);
        }

        return aIsHidden;
    }

    /// <summary>
    /// Everything the cached selection render of one layer depends on.
    /// </summary>
    private bool TryBuildHitTestKey(TTSceneGraphLayer theLayer, out SelectionHitTestCache.Key theKey)
    {
        theKey = default;

        // A layer with lines has no fixed draw: its fragment shader reads guiTime every frame.
        if (theLayer.GetLines().Count > 0)
        {
            return false;
        }

        SelectionHitTestCache.KeyBuilder aBuilder = SelectionHitTestCache.KeyBuilder.Begin(theLayer.GetID());

        // The camera the render is taken with: its pose and projection.
        itsCameraManager.AddCameraSelectionToKey(ref aBuilder);

        // Everything DrawUtil.DrawLayerSelect reads from the meshes.
        List<TTSceneGraphMesh> aSceneMeshes = theLayer.GetMeshes();
        // The counts are added before the items so that lists of different lengths cannot produce
        // the same key sequence.
        aBuilder.Add(aSceneMeshes.Count);

        for (int i = 0; i < aSceneMeshes.Count; i++)
        {
            TTSceneGraphMesh aSceneMesh = aSceneMeshes[i];
            bool aActive = aSceneMesh.GetTransform().gameObject.activeInHierarchy;

            aBuilder.Add(aActive);

            // An inactive object draws nothing at all; the flag alone is then the whole reading.
            if (!aActive)
            {
                continue;
            }

            Mesh aMesh = aSceneMesh.GetMesh();
            // A missing mesh or texture is keyed as 0.
            aBuilder.Add(aMesh != null ? aMesh.GetInstanceID() : 0);
            aBuilder.Add(aSceneMesh.GetIsEraser());
            aBuilder.Add(DrawUtil.GetTransformationMatrix(aSceneMesh));
        }

        // The images MakeMeshes adds on its own.
        List<TTSceneGraphImage> aSceneImages = theLayer.GetImages();
        aBuilder.Add(aSceneImages.Count);

        for (int i = 0; i < aSceneImages.Count; i++)
        {
            TTSceneGraphImage aSceneImage = aSceneImages[i];
            bool aActive = aSceneImage.GetTransform().gameObject.activeInHierarchy;

            aBuilder.Add(aActive);

            if (!aActive)
            {
                continue;
            }

            Texture2D aTexture = aSceneImage.GetTexture();
            Mesh aMesh = aSceneImage.GetMesh();
            aBuilder.Add(aTexture != null ? aTexture.GetInstanceID() : 0);
            aBuilder.Add(aMesh != null ? aMesh.GetInstanceID() : 0);
            aBuilder.Add(DrawUtil.GetTransformationMatrix(aSceneImage));
        }

        theKey = aBuilder.Build();
        return true;
    }

    // CanFindNontransparentPixelInRenderTexture
    bool CanFindNontransparentPixelInRenderTexture()
    {
        Texture2D aTexture2D = itsCameraManager.GetCameraSelectionTexture();
        Unity.Collections.NativeArray<byte> inPixels = aTexture2D.GetPixelData<byte>(0);

        // alpha is the first byte for ARGB32, the last one otherwise.
        int i = aTexture2D.format == TextureFormat.ARGB32 ? 0 : 3;
        while (i < inPixels.Length)
        {
            // Alpha values up to 10 count as transparent, so faint edges do not select a layer.
            if (inPixels[i] > 10)
            {
                return true;
            }
            i += 4;
        }
        return false;
    }

    // EndAction
    void EndAction(int theFingerID)
    {
        // nothing happens while the drag is in progress -> a stale key could survive into the next gesture
        itsHitTestCache.Clear();

        if (itsSelectionCubes.ContainsKey(theFingerID))
        {
            DestroySelectionCube(theFingerID);
        }

        itsDataStore.CompareSelectedRootNodeIDsAtEnd();
    }

    // DestroySelectionCube
    void DestroySelectionCube(int theFingerID)
    {
        // deactivation is done after end, so check if cube really exists
        if (itsSelectionCubes.ContainsKey(theFingerID))
        {
            TTSceneGraphSelectionCube aSelectionCube = itsSelectionCubes[theFingerID];
            aSelectionCube.EventTriggerEntered -= HandleEventSelectionCubeTriggerEntered;
            aSelectionCube.EventTriggerExit -= HandleEventSelectionCubeTriggerExited;
            aSelectionCube.EventTriggerStay -= HandleEventSelectionCubeTriggerStay;
            GameObject.Destroy(aSelectionCube.gameObject);
            itsSelectionCubes.Remove(theFingerID);

            itsSelectionCubeStartPositions.Remove(theFingerID);

            if (itsWrappedSelectionCubes.ContainsKey(theFingerID))
            {
                foreach (TTSceneGraphSelectionCube aWrappedSelectionCube in itsWrappedSelectionCubes[theFingerID])
                {
                    aWrappedSelectionCube.EventTriggerEntered -= HandleEventSelectionCubeTriggerEntered;
                    aWrappedSelectionCube.EventTriggerExit -= HandleEventSelectionCubeTriggerExited;
                    aWrappedSelectionCube.EventTriggerStay -= HandleEventSelectionCubeTriggerStay;
                    GameObject.Destroy(aWrappedSelectionCube.gameObject);
                }

                itsWrappedSelectionCubes.Remove(theFingerID);
            }

            int aBoxID = itsSelectionBoxIDs[theFingerID];
            itsModuleSelection.RemoveBox(aBoxID);
            itsSelectionBoxIDs.Remove(theFingerID);
        }

        if (itsSelectionCubes.Count == 0)
        {
            ActivateColliders(false);
            Physics.simulationMode = SimulationMode.Script;
        }
    }

    // CheckPrerequisites
    bool CheckPrerequisites()
    {
        if (itsData.GetGuiMode() != TTData.eGuiMode.eAnimation)
        {
            return false;
        }

        return true;
    }

    // CreateNewSelectionCube
    void CreateNewSelectionCube(PointerEventData theData)
    {
        // first cube: let physics simulate so the triggers fire
        if (itsSelectionCubes.Count == 0)
        {
            Physics.simulationMode = SimulationMode.FixedUpdate;
        }

        ActivateColliders(true);

        itsSelectionCubeCreationTimes[theData.pointerId] = Time.time;

        TTSceneGraphSelectionCube aSelectionCube = UnityEngine.Object.Instantiate(itsSelectionCubeTemplate);
        aSelectionCube.gameObject.name = "SelectionCube_" + theData.pointerId;

        aSelectionCube.gameObject.layer = LayerMask.NameToLayer("selectioncube");

        aSelectionCube.transform.SetParent(itsSceneGraph.transform);

        aSelectionCube.EventTriggerEntered += HandleEventSelectionCubeTriggerEntered;
        aSelectionCube.EventTriggerExit += HandleEventSelectionCubeTriggerExited;
        aSelectionCube.EventTriggerStay += HandleEventSelectionCubeTriggerStay;
        itsSelectionCubes.Add(theData.pointerId, aSelectionCube);

        // calculate position for selection cube
        // x and y by position of selection and z between near and far plane of camera.
        Vector3? aStartPosition = CalculatePositionForSelectionCube(theData);

        if (aStartPosition != null)
        {
            itsSelectionCubeStartPositions[theData.pointerId] = (Vector3)aStartPosition;

            aSelectionCube.SetPosition((Vector3)aStartPosition);

            // The first size scales with the orthographic size: at size 45 the cube is 1 unit, at
            // size 90 it is 2 units.
            float aZoomFactor = itsCameraManager.GetCameraGraphics().GetOrthographicSize() / 45;
            aSelectionCube.SetScale(new Vector3(aZoomFactor, aZoomFactor, itsScaleZFactor));

            // add selection box
            Vector3 anInitialBoxPos = itsCamera.ScreenToWorldPoint(theData.position);
            int aBoxID = itsModuleSelection.AddBox(anInitialBoxPos, TTSceneGraphLayerManager.itsRenderLayerMain, false);
            itsSelectionBoxIDs.Add(theData.pointerId, aBoxID);

            Vector3[] aWrappingOffsets = GetAllWrappingOffsets();

            List<TTSceneGraphSelectionCube> aWrappedCubes = new List<TTSceneGraphSelectionCube>(8);

            for (int i = 0; i < aWrappingOffsets.Length; ++i)
            {
                TTSceneGraphSelectionCube aWrappedSelectionCube = UnityEngine.Object.Instantiate(itsSelectionCubeTemplate);
                aWrappedSelectionCube.gameObject.name = "SelectionCubeWrapped_" + theData.pointerId + "_" + i;

                aWrappedSelectionCube.gameObject.layer = LayerMask.NameToLayer("selectioncube");

                aWrappedSelectionCube.transform.SetParent(itsSceneGraph.transform);

                aWrappedSelectionCube.SetWrappingOffset(aWrappingOffsets[i]);

                aWrappedSelectionCube.EventTriggerEntered += HandleEventSelectionCubeTriggerEntered;
                aWrappedSelectionCube.EventTriggerExit += HandleEventSelectionCubeTriggerExited;
                aWrappedSelectionCube.EventTriggerStay += HandleEventSelectionCubeTriggerStay;

                aWrappedSelectionCube.SetPosition((Vector3)aStartPosition + aWrappingOffsets[i]);
                aWrappedSelectionCube.SetScale(new Vector3(aZoomFactor, aZoomFactor, itsScaleZFactor));

                aWrappedCubes.Add(aWrappedSelectionCube);
            }

            itsWrappedSelectionCubes[theData.pointerId] = aWrappedCubes;
        }

        float aScale = aSelectionCube.GetScale();

        // If the start position is null, this cast throws; CalculatePositionForSelectionCube as
        // shown never returns null.
        itsCameraManager.CameraSelectionMove((Vector3)aStartPosition, aScale, aScale);
    }

    // ActivateColliders
    void ActivateColliders(bool theActivate)
    {
        foreach (TTSceneGraphSelectionCube aCube in itsSelectionCubes.Values)
        {
            aCube.SetColliderEnabled(theActivate);
        }

        // ActivateColliders is called each time a new SelectionCube gets created! So wrappings are first created all together with this call.
        foreach (List<TTSceneGraphSelectionCube> aCubeList in itsWrappedSelectionCubes.Values)
        {
            foreach (TTSceneGraphSelectionCube aCube in aCubeList)
            {
                aCube.SetColliderEnabled(theActivate);
            }
        }

        Dictionary<Guid, TTSceneGraphLayer> aLayers = itsSceneGraph.GetSceneGraphLayers();

        foreach (TTSceneGraphLayer aLayer in aLayers.Values)
        {
            // Only baked layers have their mesh colliders switched, so those meshes are hit only
            // while a selection is running.
            if (aLayer.GetIsBaked())
            {
                List<TTSceneGraphMesh> aMeshes = aLayer.GetMeshes();

                foreach (TTSceneGraphMesh aMesh in aMeshes)
                {
                    aMesh.ActivateCollider(theActivate);
                }
            }
        }
    }

    // CalculatePositionForSelectionCube
    Vector3? CalculatePositionForSelectionCube(PointerEventData theData)
    {
        // Get screen point for x and y position.
        Vector2 aScreenPoint = theData.position;

        // calculate more near position in camera.
        Vector3 aPositionNearCam = itsCamera.ScreenToWorldPoint(new Vector3(aScreenPoint.x, aScreenPoint.y, itsCamera.nearClipPlane));
        // calculate most far position in camera.
        Vector3 aPositionMostFarCam = itsCamera.ScreenToWorldPoint(new Vector3(aScreenPoint.x, aScreenPoint.y, itsCamera.farClipPlane));

        // The midpoint between the near and far planes centres the cube in depth so its Z extent
        // covers the whole view.
        return (aPositionNearCam + aPositionMostFarCam) / 2;
    }

    // CalculateScaleFactorForPositionCuve
    void CalculateScaleFactorForPositionCuve()
    {
        // gets distance in units between near and most far camera viewport, without appling scale changes.
        if (itsCamera != null)
        {
            Vector3 aPositionNearCam = itsCamera.ScreenToWorldPoint(new Vector3(0, 0, itsCamera.nearClipPlane));
            Vector3 aPositionMostFarCam = itsCamera.ScreenToWorldPoint(new Vector3(0, 0, itsCamera.farClipPlane));

            // Z scale is the near-to-far distance, shrunk slightly below so the cube does not
            // reach past the planes.
            itsScaleZFactor = Vector3.Distance(aPositionNearCam, aPositionMostFarCam);

            // xxx: sometimes the distance is 10.00001f and a SelectionCube see in near field the objects but catch no trigger!? this happens for orthographic too!?
            itsScaleZFactor *= 0.9999f;
        }
    }

    /// <summary>
    /// Returns the eight (tile) offsets used to check wrapping (toroidial tiling!) selection boxes.
    /// </summary>
    private Vector3[] itsWrappingOffsets;
    Vector3[] GetAllWrappingOffsets()
    {
        if (itsWrappingOffsets == null)
        {
            Vector2 aWorldSize = itsUniverse.WorldSize;

            itsWrappingOffsets = new Vector3[8];

            // Tile indices 1 to 8 are taken; the offsets are cached on first use, so a later
            // change of the world size is not picked up.
            for (int i = 1; i < 9; ++i)
            {
                itsWrappingOffsets[i - 1] = TTToroidal.TileOffset(i, aWorldSize);
            }
        }

        return itsWrappingOffsets;
    }

    // HandleEventSelectionCubeTriggerEntered
    void HandleEventSelectionCubeTriggerEntered(Guid theNodeID, Vector3 theWrappingOffset)
    {
        // is there a wrapping cube colliding?
        if (theWrappingOffset != Vector3.zero)
        {
            // yes -> trick network functinality and renderings by translation by calling this function with wrapping offset as stay trigger.
            Vector3 aMoveWrappedPosition = itsCameraManager.GetCameraSelectionPosition();
            itsCameraManager.SetCameraSelectionPosition(aMoveWrappedPosition + theWrappingOffset);

            if (!IsSelectionHiddenByErasor(theNodeID))
            {
                SaveSelectionStates(theNodeID, true);
            }

            itsCameraManager.SetCameraSelectionPosition(aMoveWrappedPosition);
            return;
        }

        if (!IsSelectionHiddenByErasor(theNodeID))
        {
            SaveSelectionStates(theNodeID, true);
        }
    }

    // HandleEventSelectionCubeTriggerExited
    void HandleEventSelectionCubeTriggerExited(Guid theNodeID, Vector3 theWrappingOffset)
    {
        TTSceneGraphNode aExitedNode = itsSceneGraph.GetSceneGraphNode(theNodeID);

        if (aExitedNode == null) return;

        // withdraw a stay test that never ran: its cube is gone and the layer was not left selected
        TTSceneGraphNode aParentLayer = itsSceneGraph.GetFirstParentOfType<TTSceneGraphLayer>(theNodeID);
        if (aParentLayer != null)
        {
            // The same id as the stay handler is used, so an exit cancels exactly the pending test
            // of this layer and this tile.
            Guid aDispatchID = StayDispatchID(aParentLayer.GetID(), theWrappingOffset);
            itsData.ClearDispatch(aDispatchID);
            itsStayTestsQueued.Remove(aDispatchID);
        }

        TTSceneGraphNode aRootNode = itsSceneGraph.GetRootNode(aExitedNode);

        if (aRootNode == null) return;

        // Trees that were selected when the gesture started are never marked deselected by leaving
        // the box.
        if (!itsDataStore.GetSelectedRootNodeIDsAtStart().Contains(aRootNode))
        {
            SaveSelectionStates(theNodeID, false);
        }
    }

    // HandleEventSelectionCubeTriggerStay
    void HandleEventSelectionCubeTriggerStay(Guid theNodeID, Vector3 theWrappingOffset)
    {
        TTSceneGraphNode aSceneGraphNode = GetLayerForMeshID(theNodeID);

        if (aSceneGraphNode == null)
        {
            return;
        }

        // two selection cubes in the same place (an uncleared residue, or both ways of a wrapping pair)
        // re-test the same layer: only the first test takes the cached verdict
        Guid aDispatchID = StayDispatchID(aSceneGraphNode.GetID(), theWrappingOffset);
        // A test already queued for this layer and offset is not queued again; it clears itself
        // when it runs or when the cube exits.
        if (itsStayTestsQueued.Contains(aDispatchID))
        {
            return;
        }

        // one preallocated object per cube: each owns its lambda and delegate, allocated on the first gesture
        // over that cube, so a gesture allocates nothing. The layer's colliders were destroyed and rebuilt, so
        // the table entries left over from earlier gestures name layers that are gone: a recycled guid must not
        // test an unrelated survivor, so the tables are rebuilt once per gesture, alongside itsHitTestCache.Clear().
        if (!itsStayTests.TryGetValue(aDispatchID, out StayTest aTest))
        {
            aTest = new StayTest { DispatchID = aDispatchID };

            // The layer is resolved when the draw actually runs: the next update tick at worst, so a layer merged or removed in between is a normal case.
            StayTest aCaptured = aTest;
            aTest.Run = () => RunStayTest(aCaptured);

            itsStayTests[aDispatchID] = aTest;
        }

        // The mesh and offset are overwritten on every stay, so the queued test uses the latest
        // hit and not the first one.
        aTest.MeshID = theNodeID;
        aTest.Offset = theWrappingOffset;

        itsStayTestsQueued.Add(aDispatchID);
        itsData.Dispatch(aDispatchID, aTest.Run);
    }

    /// <summary>
    /// A stay test on one layer, for one wrapping of the selection cube.
    /// </summary>
    private sealed class StayTest
    {
        public Guid DispatchID;
        public Guid MeshID;
        public Vector3 Offset;
        public Action Run;
    }

    // DispatchID = layer id with its last eight bytes mixed with the bits of the wrapping offset,
    // so every tile offset of one layer gets its own dispatch id.
    private static Guid StayDispatchID(Guid theLayerID, Vector3 theOffset)
    {
        // The layer id bytes are copied and only bytes 8 to 15 are changed, so the first eight
        // bytes still match the layer id.
        Span<byte> aBytes = stackalloc byte[16];
        theLayerID.TryWriteBytes(aBytes);

        // the whole bits of the three offset floats are mixed in
        ulong aMix = 0x5DEECE66DUL;
        // Each step XORs in the raw float bits and multiplies with wrapping 64-bit overflow, so
        // offsets that differ in any bit almost always give different bytes; a zero offset still
        // changes the id.
        aMix = (aMix ^ (uint)BitConverter.SingleToInt32Bits(theOffset.x)) * 0x9E3779B97F4A7C15UL;
        aMix = (aMix ^ (uint)BitConverter.SingleToInt32Bits(theOffset.y)) * 0x9E3779B97F4A7C15UL;
        aMix = (aMix ^ (uint)BitConverter.SingleToInt32Bits(theOffset.z)) * 0x9E3779B97F4A7C15UL;

        // Byte i of the mix goes to byte 8+i, least significant byte first.
        for (int i = 0; i < 8; i++)
        {
            aBytes[8 + i] ^= (byte)(aMix >> (8 * i));
        }

        return new Guid(aBytes);
    }

    /// <summary>
    /// Runs one queued stay test and saves whether the layer is visibly hit.
    /// </summary>
    private void RunStayTest(StayTest theTest)
    {
        // Dequeue first so a stay in the same frame can queue the next test even if this one
        // returns early.
        itsStayTestsQueued.Remove(theTest.DispatchID);
        SelectionHitTestDiagnostics.CountStayTest();

        Guid aMeshID = theTest.MeshID;

        // The selection camera is moved to the wrapped tile and put back afterwards, so the shared
        // camera position is unchanged when the test returns.
        if (theTest.Offset != Vector3.zero)
        {
            // wrapping: the camera is moved by the offset for the test and moved back afterwards.
            Vector3 aSavedPosition = itsCameraManager.GetCameraSelectionPosition();
            itsCameraManager.SetCameraSelectionPosition(aSavedPosition + theTest.Offset);
            SaveSelectionStates(aMeshID, !IsSelectionHiddenByErasor(aMeshID));
            itsCameraManager.SetCameraSelectionPosition(aSavedPosition);
            return;
        }

        // decide whether the ray actually hits the layer - or just sits in an unobscured region of the layer's bounding box
        SaveSelectionStates(aMeshID, !IsSelectionHiddenByErasor(aMeshID));
    }

    // SaveSelectionStates
    void SaveSelectionStates(Guid theMeshID, bool theSelect)
    {
        TTSceneGraphNode aSceneGraphNode = GetLayerForMeshID(theMeshID);

        if (aSceneGraphNode == null)
        {
            return;
        }

        Guid aNodeLayerID = aSceneGraphNode.GetID();

        // The dirty flag is only raised on a real change, so repeated stays with the same verdict
        // do not cause a new selection pass.
        if (!itsSelectionStatesDuringOneAction.TryGetValue(aNodeLayerID, out bool aSelected) || aSelected != theSelect)
        {
            itsSelectionStatesDuringOneAction[aNodeLayerID] = theSelect;
            itsSelectionStatesDirty = true;
        }
    }

    /// <summary>
    /// Selects all nodes by one layer -> its RootNodes with all its childs.
    /// </summary>
    /// <param name="theLayerID"></param>
    void SelectTreeContainingLayer(Guid theLayerID, bool theForceSelect, List<TTSceneGraphNode> theNodesToLock)
    {
        TTSceneGraphNode aSceneGraphNode = itsSceneGraph.GetSceneGraphNode(theLayerID);

        if (aSceneGraphNode == null)
        {
            return;
        }

        // each node must be part of a root node!
        TTSceneGraphNode aRootNode = itsSceneGraph.GetRootNode(aSceneGraphNode);

        if (aRootNode == null)
        {
            return;
        }

        // The indexer throws when theLayerID was never recorded in this action, so callers must
        // pass an id taken from itsSelectionStatesDuringOneAction.
        bool aSelectTree = itsSelectionStatesDuringOneAction[theLayerID] || theForceSelect;

        if (aSelectTree && theNodesToLock != null)
        {
            if (aRootNode.GetInteractionState() == TTSceneGraphNode.InteractionState.Available)
            {
                // it seems we are going to select this tree -> add it to the list which should be locked
                theNodesToLock.Add(aRootNode);
            }
        }

        // early out, if the tree is already in the expected state
        if (itsSceneGraph.GetSceneGraphNodesSelected().Contains(aSceneGraphNode) == aSelectTree)
        {
            return;
        }

        // get every node contained in this tree now to check wrapped copies, too
        List<TTSceneGraphNode> aAllNodesInTree = itsSelectTreeScratchList;
        aAllNodesInTree.Clear();
        itsSceneGraph.GetNodeTree(aRootNode, ref aAllNodesInTree);

        // One recorded hit anywhere in the tree keeps the whole tree selected, so a wrapped copy
        // that left the box cannot deselect a tree that another copy still hits.
        foreach (TTSceneGraphNode aNodeInTree in aAllNodesInTree)
        {
            if (itsSelectionStatesDuringOneAction.ContainsKey(aNodeInTree.GetID()) && itsSelectionStatesDuringOneAction[aNodeInTree.GetID()] == true)
            {
                aSelectTree = true;
                break;
            }
        }

        // only apply if the tree is not yet in the expected state
        // this also fixes the rare bug, where the wrapped copies were still selected after the user already deselected the source
        if (itsSceneGraph.GetSceneGraphRootNodesSelected().Contains(aRootNode) != aSelectTree)
        {
            itsSceneGraph.BeginBatchSelection();
            foreach (TTSceneGraphNode aNodeInTree in aAllNodesInTree)
            {
                itsSceneGraph.SetNodeSelected(aNodeInTree, aSelectTree);
            }
            itsSceneGraph.EndBatchSelection();

            // Only deselection is sent from here; new selections are locked by the update pass or
            // the tap path.
            if (!aSelectTree)
            {
                // tell other clients the tree is no longer selected by us
                itsNetworkClient.SendNodesLockActive(itsSceneGraph.GetSceneGraphNodesActive());
            }
        }
    }

    // GetLayerForMeshID
    TTSceneGraphNode GetLayerForMeshID(Guid theNodeID)
    {
        TTSceneGraphNode aSceneGraphNode = itsSceneGraph.GetSceneGraphNode(theNodeID);

        if (aSceneGraphNode == null)
        {
            Debug.LogWarning($"GetLayerForMeshID: node not found: {theNodeID}");
            return null;
        }

        return itsSceneGraph.GetFirstParentOfType<TTSceneGraphLayer>(aSceneGraphNode.GetID());
    }

    // LockNodes
    void LockNodes(Guid theLayerID)
    {
    }

    // ITickable.UpdateMethod
    public void UpdateMethod()
    {
        // Zero means no pointer is down, so the delay check only runs between a pointer down and
        // its pointer up or end.
        if (itsPointerDownTime != 0 && Time.time > itsPointerDownTime + itsSelectionDelay)
        {
            if (!itsSelectionDelayCrossed)
            {
                itsSelectionDelayCrossed = true;
                // Stays recorded before the delay only set the dirty flag; this forces one pass
                // over them once the delay is crossed even if no new stay arrives.
                itsSelectionStatesDirty = true; // re-evaluate now the delay elapsed
            }

            // only past the delay the selection marks nodes; a short tap never toggles
            if (itsData.GetSelectActive() && itsSelectionStatesDirty)
            {
                itsSelectionStatesDirty = false;

                // deferred to here because stays can land more than once a frame
                int aSelectionCountBefore = itsSceneGraph.GetSceneGraphNodesSelected().Count;

                itsProcessedRoots.Clear();
                foreach (Guid aNodeID in itsSelectionStatesDuringOneAction.Keys)
                {
                    if (!itsSceneGraph.TryGetSceneGraphNode(aNodeID, out TTSceneGraphNode aNode))
                    {
                        // removed (or merged away) since the capture: the next test for its cube marks it again
                        continue;
                    }

                    TTSceneGraphNode aRootNode = itsSceneGraph.GetRootNode(aNode);

                    // A root is settled once per pass by its first hit layer, so a tree is not
                    // toggled again by its own layers.
                    if (aRootNode != null && !itsProcessedRoots.Contains(aRootNode))
                    {
                        SelectTreeContainingLayer(aNodeID, false, null);
                        if (itsSelectionStatesDuringOneAction[aNodeID])
                        {
                            itsProcessedRoots.Add(aRootNode);
                        }
                    }
                }

                // Locks are only queued while connected, and they cover every selected root, not
                // only the ones changed in this pass.
                if (aSelectionCountBefore != itsSceneGraph.GetSceneGraphNodesSelected().Count && itsNetworkClient.GetIsConnected())
                {
                    itsNetworkClient.EnqueueNodesLock(itsSceneGraph.GetSceneGraphRootNodesSelected());
                }
            }
        }
    }
}
