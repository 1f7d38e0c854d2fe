/// <summary>
/// Holds one node of a scene-graph tree and mirrors it onto a Unity GameObject. Each node keeps a
/// parent link and a child list, parents its Transform under the parent's, and exposes getters and
/// setters for position, rotation, uniform scale, ordering depth, alpha and animation speed. Alpha
/// and animation speed are inherited multiplicatively: alpha is recomputed up the parent chain on
/// each read, while animation speed is pushed down to children whenever it changes. Transform and
/// hierarchy changes bump the static TransformGeneration counter and raise static dirty flags
/// shared by all nodes, and depth reads are cached against the scene graph's DepthCalcGeneration.
/// Movement can be wrapped into the universe's world size, and node IDs stay in a static set from
/// construction until Destroy or DestroyTree.
/// </summary>
public class TTSceneGraphNode
{
    #region PROTECTED_MEMBERS

    protected TTData itsData;
    protected TTDataStore itsDataStore;
    protected TTUniverse itsUniverse;
    /// <summary>
    /// When true, ApplyDonutRestriction and CanonicalizePosition may shift the node to keep it
    /// within the universe's world size; when false they never shift it.
    /// </summary>
    protected bool itsUseDonutMovement;

    #endregion PROTECTED_MEMBERS

    #region PRIVATE_MEMBERS

    /// <summary>
    /// Shared by all node instances: IDs are added in the constructor and removed in Destroy and
    /// DestroyTree, so a duplicate is detected only while an earlier node with that ID is still
    /// registered.
    /// </summary>
    private static System.Collections.Generic.HashSet<System.Guid> itsListOfAlreadyUsedGuids = new System.Collections.Generic.HashSet<System.Guid>();

    /// <summary>
    /// Raised with false after SetParent attaches the node and with true after SetIsRootNode makes
    /// it a root.
    /// </summary>
    public System.Action<TTSceneGraphNode, bool> EventChangeRootStatus;
    /// <summary>
    /// Raised with the node's ID at the end of Destroy, and at the end of DestroyTree unless it is
    /// told to skip events.
    /// </summary>
    public System.Action<System.Guid> EventDestroy;

    private System.Guid itsID;
    private bool itsIsFavourite;
    private TTSceneGraphNode itsParentNode;
    /// <summary>
    /// Order matters: when a node flagged important for depth joins or leaves, this list is
    /// re-sorted ascending by GetDepth through DepthLocalSort.
    /// </summary>
    private System.Collections.Generic.List<TTSceneGraphNode> itsChildNodes = new System.Collections.Generic.List<TTSceneGraphNode>();
    private TTSceneGraphAnimations itsNodeAnimations;
    private TTSceneGraphRecording itsNodeRecording;

    protected TTSceneGraph itsSceneGraph;

    private UnityEngine.GameObject itsGameObject;
    protected UnityEngine.Transform itsTransform;
    private UnityEngine.Transform itsTransformBoundingBoxCenter;
    protected bool itsForceAlphaToOne = false;

    /// <summary>
    /// Ordering depth among siblings, separate from the Transform's z; change it through SetDepth
    /// so the cached animation-modified depth is invalidated.
    /// </summary>
    protected float itsDepth = 0;
    /// <summary>
    /// Local z written by SetDepthWorld and SetTransformToIdentity; AnimateTransformDirect uses it
    /// instead of reading the Transform, so the two agree only while z changes go through those
    /// methods.
    /// </summary>
    private float itsLocalZCache;
    /// <summary>
    /// Returned by GetDepthModyfiedByAnimations while _cachedDepthCalcGen matches the scene graph's
    /// DepthCalcGeneration.
    /// </summary>
    protected float _cachedDepthModByAnims = 0;
    protected bool itsIsImportantForDepth = false;
    protected bool itsIsImportantForNodeSync = false;

    /// <summary>
    /// Own speed factor; the effective speed is this times itsAnimationSpeedTotalParent, as
    /// GetAnimationSpeedTotal computes.
    /// </summary>
    private float itsAnimationSpeedLocal = 1;
    /// <summary>
    /// Product of all ancestors' speeds, pushed down by the parent through
    /// SetAnimationSpeedTotalParent rather than read upward.
    /// </summary>
    private float itsAnimationSpeedTotalParent = 1;

    /// <summary>
    /// Own alpha factor; the visible alpha is the product along the parent chain, see
    /// GetAlphaGlobal.
    /// </summary>
    protected float itsAlphaLocal = 1;
    protected bool itsAlphaDirty = true;

    // Generation counter for GetDepthModyfiedByAnimations() caching.
    protected int _cachedDepthCalcGen = -1;

    // Dirty flag for property updates — set when the hierarchy or alpha changes.
    public static bool PropertiesDirty;

    // Global generation counter for transform changes.
    public static int TransformGeneration = 0;

    // Global generation counter for alpha/color changes.
    public static int ColorGeneration = 0;

    // Flag set true by alpha-change methods.
    public static bool AnyAlphaDirty = true;

    /// <summary>
    /// Toggled by Flip and recomputed from the local rotation by CheckIfFlipped; IsFlippedGlobal
    /// combines it with the ancestors' flags.
    /// </summary>
    protected bool itsIsFlippedLocal = false;

    /// <summary>
    /// Scratch vector reused by SetPositionLocal and EnsureCorrectEulerAngles to avoid allocating;
    /// each use overwrites all three components before assigning.
    /// </summary>
    private UnityEngine.Vector3 aVectorCache;
    /// <summary>
    /// Mirror of the Transform's local scale, kept by SetScaleLocal and AnimateTransformDirect; its
    /// z stays 1, and AnimateTransformDirect compares against it instead of the Transform.
    /// </summary>
    private UnityEngine.Vector3 itsScaleCache = UnityEngine.Vector3.one;

    #endregion PRIVATE_MEMBERS

    // Networking
    protected TTNetworkClient itsNetworkClient;

    /// <summary>
    /// A duplicate ID logs an error and queues a GUI message, but the node is still built with that
    /// ID; the ID is added to the shared set only when it is new. Unless the scene graph is bulk
    /// creating, the GameObject name gets the first five characters of the ID appended, so "Image"
    /// becomes something like "Image_1a2b3".
    /// </summary>
    public TTSceneGraphNode(System.Guid theNodeID, bool theIsFavourite, string theName, bool theUseDonutMovement, TTSceneGraph theSceneGraph, TTUniverse theUniverse)
    {
        itsID = theNodeID;

        if (itsListOfAlreadyUsedGuids.Contains(theNodeID))
        {
            TTGuiMessage aMessage = new TTGuiMessage();
            UnityEngine.Debug.LogError(string.Format("NODE with ID:{0} already exists!! This will create corrupt deckitems!!!.", theNodeID));
            aMessage.itsMessage = "MSG_NodeWithIDExists";
            aMessage.itsEventYes += HandleEventYes;
            TTGuiMessageSystem.AddDynamicMessageStatic(aMessage, theNodeID.ToString(), false, "");
        }
        else
        {
            itsListOfAlreadyUsedGuids.Add(theNodeID);
        }
        itsIsFavourite = theIsFavourite;
        //For debugging
        string finalName = theSceneGraph.IsBulkCreating ? theName : theName + "_" + itsID.ToString().Substring(0, 5);
        itsGameObject = new UnityEngine.GameObject(finalName, typeof(TTSceneGraphNodeComponent));
        itsTransform = itsGameObject.transform;
        // The attached component receives the same ID, which links the GameObject back to this
        // node.
        itsGameObject.GetComponent<TTSceneGraphNodeComponent>().SetID(itsID);
        itsData = KGFAccessor.GetObject<TTData>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
        itsUniverse = theUniverse;
        itsUseDonutMovement = theUseDonutMovement;
        itsSceneGraph = theSceneGraph;

        // Networking
        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();

        // A new node changes what the alpha consumers must see, so the shared flag is raised.
        AnyAlphaDirty = true;
    }

    /// <summary>
    /// Callback for the duplicate-ID message's yes event; it only logs.
    /// </summary>
    private void HandleEventYes()
    {
        UnityEngine.Debug.Log("User read message");
    }

    /// <summary>
    /// Picks one state in priority order. An active node during any recording status other than
    /// eNone wins outright. An unselected node is Available unless locked, and then LockedActive or
    /// Locked. A selected node is Selected, becomes SelectedFavourite when it is a favourite that
    /// is either the selected favourite or a root, and is overridden by Active if it is in the
    /// active set. For example, a selected, active, favourite root while not recording returns
    /// Active.
    /// </summary>
    public InteractionState GetInteractionState()
    {
        InteractionState state = InteractionState.Available;

        bool selected = itsSceneGraph.GetSceneGraphNodesSelected().Contains(this);
        bool available = !itsSceneGraph.GetNodeIsLocked(this);
        bool activeLocked = itsSceneGraph.GetNodeIsLockedActive(this);

        // An active node while recording wins over every other state, including selection and
        // locks.
        if (itsData.GetRecordingAnimationStatus() != TTData.eRecordingAnimationStatus.eNone && itsSceneGraph.GetSceneGraphNodesActive().Contains(this))
        {
            state = InteractionState.SelectedRecording;
        }
        else if (!selected)
        {
            if (available)
            {
                state = InteractionState.Available;
            }
            else if (activeLocked)
            {
                state = InteractionState.LockedActive;
            }
            else
            {
                state = InteractionState.Locked;
            }
        }
        else
        {
            state = InteractionState.Selected;
            if (GetIsFavourite())
            {
                if (itsSceneGraph.GetIsFavouriteSelected(this) || GetIsRootNode())
                {
                    state = InteractionState.SelectedFavourite;
                }
            }
            if (itsSceneGraph.GetSceneGraphNodesActive().Contains(this))
            {
                state = InteractionState.Active;
            }
        }

        return state;
    }

    /// <summary>
    /// Base nodes use the depth manager's shared line thickness; subclasses may override this.
    /// </summary>
    public virtual float GetThickness()
    {
        return TTDataStoreNodeDepthManager.itsLineThickness;
    }

    public bool GetIsImportantForDepth()
    {
        return itsIsImportantForDepth;
    }

    public bool GetIsImportantForNodeSync()
    {
        return itsIsImportantForNodeSync;
    }

    public bool GetIsFavourite()
    {
        return itsIsFavourite;
    }
    public void SetIsFavourite(bool theIsFavourite)
    {
        itsIsFavourite = theIsFavourite;
    }

    public void SetName(string theName)
    {
        itsTransform.gameObject.name = theName;
    }

    public string GetName()
    {
        return itsTransform.gameObject.name;
    }

    /// <summary>
    /// The base node only forwards the layer to each child, recursively through the whole subtree.
    /// </summary>
    public virtual void SetRenderLayer(int theRenderLayerOriginal)
    {
        foreach (TTSceneGraphNode child in GetChildNodes())
        {
            child.SetRenderLayer(theRenderLayerOriginal);
        }
    }

    /// <summary>
    /// Returns the the gizmo color for this instance to be drawn in the editor
    /// </summary>
    /// <returns></returns>
    public virtual UnityEngine.Color GetGizmoColor()
    {
        return UnityEngine.Color.gray;
    }

    /// <summary>
    /// Base OnDrawGizmos method that can be used in deriving classes as UnityEngine.OnDrawGizmos()
    /// only works for MonoBehaviour (but being a POCO this object doesn't inherit from that)
    /// </summary>
    public virtual void DrawGizmos()
    {
        UnityEngine.Gizmos.color = GetGizmoColor();
    }

    /// <summary>
    /// Attaches each given node through SetParent, which also removes it from its previous parent.
    /// Current children that are not in the list stay in place, and null does nothing.
    /// </summary>
    public void SetChildNodes(System.Collections.Generic.List<TTSceneGraphNode> theChildNodes)
    {
        if (theChildNodes != null)
        {
            foreach (TTSceneGraphNode child in theChildNodes)
            {
                child.SetParent(this);
            }
        }
    }

    public System.Collections.Generic.List<TTSceneGraphNode> GetChildNodes()
    {
        return itsChildNodes;
    }

    /// <summary>
    /// Depth-first collection of the nearest TTSceneGraphAnimation nodes: an animation is added and
    /// its subtree is not searched further, while any other child is descended into. Results are
    /// appended, so the caller supplies the list and clears it if needed.
    /// </summary>
    public void GetFirstAnimationsInTree(System.Collections.Generic.List<TTSceneGraphAnimation> theAnimations)
    {
        foreach (TTSceneGraphNode child in GetChildNodes())
        {
            if (child is TTSceneGraphAnimation)
            {
                theAnimations.Add(child as TTSceneGraphAnimation);
            }
            else
            {
                child.GetFirstAnimationsInTree(theAnimations);
            }
        }
    }

    /// <summary>
    /// Sorts descending by GetDepthModyfiedByAnimations; depths 1, 3, 2 come out as 3, 2, 1.
    /// </summary>
    public static readonly System.Collections.Generic.IComparer< TTSceneGraphNode > DepthModByAnimationsSort
        = new DepthModByAnimationsComparer();

    /// <summary>
    /// Sorts ascending by GetDepth; depths 1, 3, 2 come out as 1, 2, 3. This is the sort used on
    /// child lists.
    /// </summary>
    public static readonly System.Collections.Generic.IComparer<TTSceneGraphNode> DepthLocalSort
        = new DepthLocalComparer();

    private class DepthModByAnimationsComparer : System.Collections.Generic.IComparer<TTSceneGraphNode>
    {
        public int Compare(TTSceneGraphNode x, TTSceneGraphNode y)
        {
            // Descending order
            return y.GetDepthModyfiedByAnimations().CompareTo(x.GetDepthModyfiedByAnimations());
        }
    }

    private class DepthLocalComparer : System.Collections.Generic.IComparer<TTSceneGraphNode>
    {
        public int Compare(TTSceneGraphNode x, TTSceneGraphNode y)
        {
            return x.GetDepth().CompareTo(y.GetDepth());
        }
    }

    public static void SortChildrenByDepth(TTSceneGraphNode theParent)
    {
        foreach (TTSceneGraphNode child in theParent.GetChildNodes())
        {
            SortChildrenByDepth(child);
        }
    }

    public enum InteractionState
    {
        Available,
        Selected,
        SelectedFavourite,
        SelectedRecording,
        Active,
        Locked,
        LockedActive
    }

    /// <summary>
    /// Steps run in this order. Detach from the old parent's list, re-sorting it only if this node
    /// is important for depth, and invalidate that parent's cached bounds. Then attach to the new
    /// parent's list, reparent the Transform, raise the dirty flags, push the parent's total
    /// animation speed down this subtree and invalidate the new parent's bounds.
    /// </summary>
    public virtual void SetParent(TTSceneGraphNode theParentNode)
    {
        itsSceneGraph.MarkStructureDirty();
        if (itsParentNode != null)
        {
            itsParentNode.GetChildNodes().Remove(this);
            if (itsIsImportantForDepth)
            {
                itsParentNode.GetChildNodes().Sort(DepthLocalSort);
            }

            // Notify outgoing parent of bounds change
            if (itsParentNode is TTSceneGraphEmpty oldParent)
                oldParent.InvalidateBoundsCache();
        }

        itsParentNode = theParentNode;

        if (itsParentNode == null)
        {
            UnityEngine.Debug.LogError("Parent is null: " + GetID());
        }
        System.Collections.Generic.List<TTSceneGraphNode> siblings = itsParentNode.GetChildNodes();

        siblings.Add(this);
        if (itsIsImportantForDepth)
        {
            siblings.Sort(DepthLocalSort);
        }

        // Assigning Transform.parent keeps the world position, rotation and scale, so the local
        // values are recomputed relative to the new parent.
        itsTransform.parent = itsParentNode.GetTransform();
        TransformGeneration++;
        AnyAlphaDirty = true;
        PropertiesDirty = true;
        // Children of this node receive the new product through AdaptAnimationSpeedChildren.
        SetAnimationSpeedTotalParent(itsParentNode.GetAnimationSpeedTotal());

        // Notify new parent of bounds change
        if (itsParentNode is TTSceneGraphEmpty newParent)
            newParent.InvalidateBoundsCache();

        if (EventChangeRootStatus != null)
        {
            EventChangeRootStatus(this, false);
        }
    }

    /// <summary>
    /// Makes the node a root under theParentTransform while keeping how it looks. Global alpha is
    /// captured before the parent link is cleared and becomes the local alpha. The local speed of
    /// the TTSceneGraphEmpty the scene graph finds above the original parent is folded into the
    /// local speed. For example, a parent with global alpha 0.5 and a local alpha of 0.8 give a new
    /// local alpha of 0.4. An empty with speed 2 and an own speed of 1.5 give a local speed of 3,
    /// with the parent total reset to 1.
    /// </summary>
    public virtual void SetIsRootNode(UnityEngine.Transform theParentTransform, TTSceneGraphNode theOriginalParent)
    {
        itsSceneGraph.MarkStructureDirty();
        float localSpeed = 1.0f;
        if (theOriginalParent != null)
        {
            TTSceneGraphNode empty = itsSceneGraph.GetFirstParentOfType<TTSceneGraphEmpty>(theOriginalParent.GetID());
            if (empty != null)
                localSpeed = empty.GetAnimationSpeedLocal();

            // The node is removed from theOriginalParent's list, not from itsParentNode's, and
            // that list is always re-sorted.
            theOriginalParent.GetChildNodes().Remove(this);
            theOriginalParent.GetChildNodes().Sort(DepthLocalSort);
        }
        // Must run before itsParentNode is cleared, otherwise only the local alpha would be
        // returned.
        float globalAlpha = GetAlphaGlobal();
        itsParentNode = null;
        itsTransform.parent = theParentTransform;
        TransformGeneration++;

        itsAlphaLocal = globalAlpha;
        AnyAlphaDirty = true;
        PropertiesDirty = true;
        
        // Reset before the local speed changes, so the totals propagated to the children start
        // from 1.
        SetAnimationSpeedTotalParent(1.0f);
        float animSpeedLocal = GetAnimationSpeedLocal();
        float newSpeedLocal = localSpeed * animSpeedLocal;
        SetAnimationSpeedLocal(newSpeedLocal);

        if (EventChangeRootStatus != null)
        {
            EventChangeRootStatus(this, true);
        }
    }

    public bool GetIsRootNode()
    {
        return itsParentNode == null;
    }

    /// <summary>
    /// Walks the parent links recursively; a root returns itself.
    /// </summary>
    public TTSceneGraphNode GetRootNode()
    {
        if (itsParentNode == null)
        {
            return this;
        }
        return itsParentNode.GetRootNode();
    }

    public TTSceneGraphNode GetParent()
    {
        return itsParentNode;
    }

    public virtual TTSceneGraphAnimations GetNodeAnimations()
    {
        return itsNodeAnimations;
    }

    public void SetNodeAnimations(TTSceneGraphAnimations theAnimations)
    {
        itsNodeAnimations = theAnimations;
    }

    public TTSceneGraphRecording GetNodeRecording()
    {
        return itsNodeRecording;
    }

    public void SetNodeRecording(TTSceneGraphRecording theNodeRecording)
    {
        itsNodeRecording = theNodeRecording;
    }

    public System.Guid GetID()
    {
        return itsID;
    }

    public UnityEngine.Transform GetTransform()
    {
        return itsTransform;
    }

    public UnityEngine.GameObject GetGameObject()
    {
        return itsGameObject;
    }

    /// <summary>
    /// Returns the depth of a node in world terms which is the distance from the camera
    /// </summary>
    /// <returns></returns>
    public float GetDepthWorld()
    {
        return itsTransform.position.z;
    }

    /// <summary>
    /// Moves the node to world z theDepth while keeping its local x and y exactly as they were. The
    /// world assignment recomputes every local component, so only the resulting local z is kept and
    /// written back with the old x and y. That z is cached for AnimateTransformDirect. A value
    /// approximately equal to the current world z returns without bumping TransformGeneration.
    /// </summary>
    public virtual void SetDepthWorld(float theDepth)
    {
        if (UnityEngine.Mathf.Approximately(itsTransform.position.z, theDepth))
            return;
        TransformGeneration++;
        UnityEngine.Vector3 oldLocalPosition = itsTransform.localPosition;
        itsTransform.position = new UnityEngine.Vector3(itsTransform.position.x, itsTransform.position.y, theDepth);
        float zAfterSet = itsTransform.localPosition.z;
        itsTransform.localPosition = new UnityEngine.Vector3(oldLocalPosition.x, oldLocalPosition.y, zAfterSet);
        itsLocalZCache = zAfterSet;
    }

    /// <summary>
    /// Retuns the depth in local terms used for ordering relative
    /// to siblings in a node graph.
    /// </summary>
    /// <returns></returns>
    public virtual float GetDepth()
    {
        return itsDepth;
    }

    /// <summary>
    /// Returns a calculated value that is the sum of the original depth + modifications due to animations.
    /// The point of these modifications is that animations can create different depths while they animate
    /// and when recording this will be included. Otherwise, when animations are split into separate node graphs
    /// due to removed root status there would only be sorting relative to animations in the original node graph
    /// and items not modified by the animation effects the animations would not pop forward or backward in the
    /// hierarchy because their depth was not altered. Ordering is calculated by sorting the items by their
    /// depth modified by animations and then sorting each group by their depth.
    /// </summary>
    /// <returns></returns>
    public virtual float GetDepthModyfiedByAnimations()
    {
        // The base implementation is just itsDepth, cached per scene-graph DepthCalcGeneration;
        // SetDepth forces a recompute by setting the stored generation to -1.
        if (_cachedDepthCalcGen == itsSceneGraph.DepthCalcGeneration)
            return _cachedDepthModByAnims;
        _cachedDepthModByAnims = itsDepth;
        _cachedDepthCalcGen = itsSceneGraph.DepthCalcGeneration;
        return _cachedDepthModByAnims;
    }

    /// <summary>
    /// The exact-equality early return keeps writes that change nothing from marking depth dirty in
    /// the scene graph.
    /// </summary>
    public virtual void SetDepth(float theDepth, bool theModifyRecordingNode = false)
    {
        if (itsDepth == theDepth)
            return;
        itsDepth = theDepth;
        _cachedDepthCalcGen = -1;
        itsSceneGraph.MarkDepthDirty();
    }

    /// <summary>
    /// Base nodes only recurse, passing the same sorted list down to every child.
    /// </summary>
    public virtual void RecalculateWorldDepth(System.Collections.Generic.List<TTSceneGraphNode> theSceneGraphNodesSortedByDepth)
    {
        foreach (TTSceneGraphNode child in GetChildNodes())
        {
            child.RecalculateWorldDepth(theSceneGraphNodesSortedByDepth);
        }
    }

    /// <summary>
    /// Returns the localspace z-position = the depth used by unity's camera's orthographic projection
    /// </summary>
    /// <returns></returns>
    public float GetDepthLocal()
    {
        return itsTransform.localPosition.z;
    }

    /// <summary>
    /// Ascending comparison by GetDepth, the delegate form of DepthLocalSort.
    /// </summary>
    public static int CompareDepth(TTSceneGraphNode theNode1, TTSceneGraphNode theNode2)
    {
        return theNode1.GetDepth().CompareTo(theNode2.GetDepth());
    }

    /// <summary>
    /// Delegate form of DepthModByAnimationsSort, with the same descending order.
    /// </summary>
    public static int CompareDepthModyfiedByAnimations(TTSceneGraphNode theNode1, TTSceneGraphNode theNode2)
    {
        // Descending order
        return theNode2.GetDepthModyfiedByAnimations().CompareTo(theNode1.GetDepthModyfiedByAnimations());
    }

    /// <summary>
    /// With theModifyRecordingNode true, the values go to the recording node and this node is left
    /// untouched, which needs a recording node to be set. Position is applied before scale and
    /// rotation, and the scale is applied as local even though position and rotation are global.
    /// </summary>
    public virtual void SetTransformGlobal(UnityEngine.Vector2 thePosition, UnityEngine.Quaternion theRotation, float theScale, bool theModifyRecordingNode = false)
    {
        if (theModifyRecordingNode == true)
        {
            TTSceneGraphRecording recording = GetNodeRecording();
            recording.SetPositionGlobal(thePosition);
            recording.SetScaleLocal(theScale);
            recording.SetRotationGlobal(theRotation);
            return;
        }
        SetPositionGlobal(thePosition);
        SetScaleLocal(theScale);
        SetRotationGlobal(theRotation);
    }

    protected UnityEngine.Vector3 itsPositionCache = UnityEngine.Vector3.zero;
    /// <summary>
    /// Keeps the current world z so only x and y move, then applies the donut restriction, which
    /// may shift the final position.
    /// </summary>
    public virtual void SetPositionGlobal(UnityEngine.Vector2 thePosition)
    {
        float lastDepth = itsTransform.position.z;
        itsPositionCache.x = thePosition.x;
        itsPositionCache.y = thePosition.y;
        itsPositionCache.z = lastDepth;
        TransformGeneration++;
        itsTransform.position = itsPositionCache;
        ApplyDonutRestriction();
    }

    /// <summary>
    /// Copies another node's world-space look: global position, rotation, scale and alpha. Scale
    /// and alpha are applied as local values, so they match the other node only when this node's
    /// parent chain adds no scale or alpha of its own.
    /// </summary>
    public void CopyValuesFromNode(TTSceneGraphNode theNode)
    {
        //This is used when emptying an empty into a parent, the image will be positioned in the group container
        UnityEngine.Vector3 position = theNode.GetPositionGlobal();
        UnityEngine.Quaternion rotation = theNode.GetRotationGlobal();
        float scaleLocal = theNode.GetScaleGlobal();
        float alpha = theNode.GetAlphaGlobal();
        SetPositionGlobal(position);
        SetRotationGlobal(rotation);
        SetScaleLocal(scaleLocal);
        SetAlphaLocal(alpha);
    }

    public virtual UnityEngine.Vector2 GetPositionGlobal()
    {
        return itsTransform.position;
    }

    /// <summary>
    /// Returns before the donut restriction when x and y already match, so an unchanged position is
    /// never restricted again; z is always kept.
    /// </summary>
    public virtual void SetPositionLocal(UnityEngine.Vector2 thePosition, bool theUseRestriction = true)
    {
        UnityEngine.Vector3 current = itsTransform.localPosition;
        if (current.x == thePosition.x && current.y == thePosition.y)
            return;
        aVectorCache.x = thePosition.x;
        aVectorCache.y = thePosition.y;
        aVectorCache.z = current.z;
        TransformGeneration++;
        itsTransform.localPosition = aVectorCache;
        if (theUseRestriction == true)
        {
            ApplyDonutRestriction();
        }
    }

    public UnityEngine.Vector2 GetPositionLocal()
    {
        return itsTransform.localPosition;
    }

    /// <summary>
    /// Skipped for nodes without donut movement and for locked nodes. Otherwise the shift from
    /// RestrictObjectPosition is added in world space, and the parent empty's bounds cache is
    /// invalidated because its extent changed.
    /// </summary>
    private void ApplyDonutRestriction()
    {
        if (!itsUseDonutMovement)
            return;
        if (itsSceneGraph.GetNodeIsLocked(this))
            return;

        UnityEngine.Vector2 shift = RestrictObjectPosition();
        if (shift != UnityEngine.Vector2.zero)
        {
            TransformGeneration++;
            itsTransform.position += new UnityEngine.Vector3(shift.x, shift.y, 0);
            InvalidateParentBoundsCache();
        }
    }

    /// <summary>
    /// Takes the centre of GetBounds when available and falls back to GetBoundsCenter, which is
    /// zero in the base class. It then asks TTToroidal for a shift from that centre, half the
    /// universe's world size and a spacing of 0.1.
    /// </summary>
    protected virtual UnityEngine.Vector2 RestrictObjectPosition()
    {
        UnityEngine.Bounds? limitedBounds = GetBounds();
        UnityEngine.Vector2 center = limitedBounds.HasValue
            ? ((UnityEngine.Bounds)limitedBounds).center
            : GetBoundsCenter();
        float space = 0.1f;
        UnityEngine.Vector2 halfWorldSize = itsUniverse.WorldSize * 0.5f;
        return TTToroidal.RestrictShift(center, halfWorldSize, space);
    }

    /// <summary>
    /// Like ApplyDonutRestriction, but it asks TTToroidal for a canonical shift against the full
    /// world size, has no fallback when GetBounds is null, and returns whether the node actually
    /// moved.
    /// </summary>
    public bool CanonicalizePosition()
    {
        if (!itsUseDonutMovement) return false;
        if (itsSceneGraph.GetNodeIsLocked(this)) return false;

        UnityEngine.Bounds? bounds = GetBounds();
        if (!bounds.HasValue) return false;

        UnityEngine.Vector2 shift = TTToroidal.CanonicalShift(bounds.Value.center, itsUniverse.WorldSize);
        if (shift == UnityEngine.Vector2.zero) return false;

        TransformGeneration++;
        itsTransform.position += new UnityEngine.Vector3(shift.x, shift.y, 0);
        InvalidateParentBoundsCache();
        return true;
    }

    /// <summary>
    /// Scale is uniform and non-negative: the absolute value goes to x and y with z fixed at 1, so
    /// -2 gives (2, 2, 1). Only x is compared for the early return, which relies on x and y being
    /// kept equal.
    /// </summary>
    public virtual void SetScaleLocal(float theScale)
    {
        float result = UnityEngine.Mathf.Abs(theScale);
        if (itsTransform.localScale.x == result)
            return;
        itsScaleCache.x = result;
        itsScaleCache.y = result;
        itsScaleCache.z = 1;
        TransformGeneration++;
        itsTransform.localScale = itsScaleCache;
    }

    /// <summary>
    /// Absolute value of x, matching the uniform non-negative scale written by SetScaleLocal.
    /// </summary>
    public virtual float GetScaleLocal()
    {
        return UnityEngine.Mathf.Abs(itsTransform.localScale.x);
    }

    /// <summary>
    /// Unity's lossyScale x, which combines the scales up the Transform hierarchy.
    /// </summary>
    public float GetScaleGlobal()
    {
        return itsTransform.lossyScale.x;
    }

    /// <summary>
    /// After assigning, EnsureCorrectEulerAngles snaps the rotation so that only a z spin and a 0
    /// or 180 degree y flip remain.
    /// </summary>
    public virtual void SetRotationLocal(UnityEngine.Quaternion theRotation)
    {
        if (itsTransform.localRotation == theRotation)
            return;
        TransformGeneration++;
        itsTransform.localRotation = theRotation;
        EnsureCorrectEulerAngles();
    }

    /// <summary>
    /// Same as SetRotationLocal but without the euler snapping, so any rotation is kept as given.
    /// </summary>
    public void SetRotationLocalDirect(UnityEngine.Quaternion theRotation)
    {
        if (itsTransform.localRotation == theRotation)
            return;
        TransformGeneration++;
        itsTransform.localRotation = theRotation;
    }

    /// <summary>
    /// Fast path for animation playback: one SetLocalPositionAndRotation call, with z taken from
    /// itsLocalZCache instead of thePosition.z. Scale is written only when it differs from
    /// itsScaleCache. No euler snapping or donut restriction runs here.
    /// </summary>
    public void AnimateTransformDirect(UnityEngine.Vector3 thePosition, UnityEngine.Quaternion theRotation, float theScale)
    {
        TransformGeneration++;
        itsTransform.SetLocalPositionAndRotation(new UnityEngine.Vector3(thePosition.x, thePosition.y, itsLocalZCache), theRotation);
        float clampedScale = UnityEngine.Mathf.Abs(theScale);
        if (itsScaleCache.x != clampedScale)
        {
            itsScaleCache.x = clampedScale;
            itsScaleCache.y = clampedScale;
            itsTransform.localScale = itsScaleCache;
        }
    }

    /// <summary>
    /// Unlike AnimateTransformDirect, this reads the current local z from the Transform and routes
    /// scale through SetScaleLocal, which also keeps itsScaleCache in step.
    /// </summary>
    public void SetLocalTransformSmoothed(UnityEngine.Vector2 thePosition, UnityEngine.Quaternion theRotation, float theScale)
    {
        float z = itsTransform.localPosition.z;
        TransformGeneration++;
        itsTransform.SetLocalPositionAndRotation(new UnityEngine.Vector3(thePosition.x, thePosition.y, z), theRotation);
        SetScaleLocal(theScale);
    }


    public bool GetUseDonutMovement()
    {
        return itsUseDonutMovement;
    }

    /// <summary>
    /// Keeps only a y flip and a z spin. x becomes 0, y snaps to 180 when it lies within 90 degrees
    /// of 180 and to 0 otherwise, and z is kept. For example, y of 170 gives 180 - 170 = 10, which
    /// is below 90, so y becomes 180. A y of 350 gives a delta of -10, and 180 - 10 = 170, so y
    /// becomes 0. Exactly 90 also gives 0.
    /// </summary>
    private void EnsureCorrectEulerAngles()
    {
        UnityEngine.Vector3 euler = itsTransform.localEulerAngles;
        float sx = 0;
        float sy = UnityEngine.Mathf.Abs(UnityEngine.Mathf.DeltaAngle(0, euler.y));
        if ((180 - sy) < 90)
        {
            sy = 180;
        }
        else
        {
            sy = 0;
        }
        float sz = euler.z;
        aVectorCache.x = sx;
        aVectorCache.y = sy;
        aVectorCache.z = sz;
        TransformGeneration++;
        itsTransform.localEulerAngles = aVectorCache;
    }

    public UnityEngine.Quaternion GetRotationLocal()
    {
        return itsTransform.localRotation;
    }

    /// <summary>
    /// Toggles this node's flipped flag even when the recording node is the one moved. The target
    /// rotates 180 degrees about theFlipAxis in its own space, and its position is mirrored about
    /// the pivot: pivot minus position is reflected with theFlipAxis as the normal and added back
    /// to the pivot. For example, pivot (0,0,0), position (2,1,0) and axis (1,0,0) give (-2,-1,0),
    /// reflected to (2,-1,0), which is the new position.
    /// </summary>
    public virtual void Flip(UnityEngine.Vector3 theFlipPivot, UnityEngine.Vector3 theFlipAxis, bool theModifyRecordingNode)
    {
        itsIsFlippedLocal = !itsIsFlippedLocal;

        TTSceneGraphNode node = this;
        if (theModifyRecordingNode == true)
        {
            node = GetNodeRecording();
        }
        TransformGeneration++;
        node.GetTransform().Rotate(theFlipAxis, 180);
        UnityEngine.Vector3 pos = node.GetPositionGlobal();
        UnityEngine.Vector3 p = -(pos - theFlipPivot);
        UnityEngine.Vector3 pr = UnityEngine.Vector3.Reflect(p, theFlipAxis);
        UnityEngine.Vector3 newPos = theFlipPivot + pr;
        // SetPositionGlobal keeps the target's world z and applies its donut restriction.
        node.SetPositionGlobal(newPos);
        itsSceneGraph.MarkDepthDirty();
    }

    /// <summary>
    /// Unlike SetRotationLocal there is no early return, so each call bumps TransformGeneration and
    /// snaps the euler angles.
    /// </summary>
    public virtual void SetRotationGlobal(UnityEngine.Quaternion theRotation)
    {
        TransformGeneration++;
        itsTransform.rotation = theRotation;
        EnsureCorrectEulerAngles();
    }

    public UnityEngine.Quaternion GetRotationGlobal()
    {
        return itsTransform.rotation;
    }

    public bool IsFlippedLocal()
    {
        return itsIsFlippedLocal;
    }

    public void SetIsFlippedLocal(bool aFlipped)
    {
        itsIsFlippedLocal = aFlipped;
    }

    /// <summary>
    /// XOR along the parent chain, so two flips cancel: a flipped node under a flipped parent
    /// reports false.
    /// </summary>
    public bool IsFlippedGlobal()
    {
        if(itsParentNode == null)
        {
            return itsIsFlippedLocal;
        }
        return itsIsFlippedLocal ^ itsParentNode.IsFlippedGlobal();
    }

    private UnityEngine.Quaternion itsCachedLocalRotation = UnityEngine.Quaternion.identity;
    /// <summary>
    /// Recomputes the flag only when the local rotation has changed since the last call, comparing
    /// the raw components. The cache starts at identity, so a node still at identity on its first
    /// call keeps its current flag. Flipped means a local euler y of approximately 180.
    /// </summary>
    public void CheckIfFlipped()
    {
        UnityEngine.Quaternion localRotation = GetTransform().localRotation;

        // Fast-path: if rotation unchanged, skip the flip check
        // Unrolled comparison — avoids Quaternion.operator!=
        if (localRotation.x == itsCachedLocalRotation.x
            && localRotation.y == itsCachedLocalRotation.y
            && localRotation.z == itsCachedLocalRotation.z
            && localRotation.w == itsCachedLocalRotation.w)
        {
            return; // rotation hasn't changed, skip everything
        }
        itsCachedLocalRotation = localRotation;
        itsIsFlippedLocal = UnityEngine.Mathf.Approximately(localRotation.eulerAngles.y, 180);
    }

    /// <summary>
    /// Resets position, the cached local z and the ordering depth to zero, rotation to identity and
    /// scale to 1. Rotation goes through SetRotationLocal, so its early return and snapping apply.
    /// </summary>
    public void SetTransformToIdentity()
    {
        if (itsTransform == null)
        {
            UnityEngine.Debug.Log("transform null for node: " + GetID().ToString() + "/" + GetType().ToString());
        }
        TransformGeneration++;
        itsTransform.localPosition = UnityEngine.Vector3.zero;
        itsLocalZCache = 0f;
        SetDepth(0, false);
        SetRotationLocal(UnityEngine.Quaternion.identity);
        SetScaleLocal(1f);
    }

    /// <summary>
    /// The exact-equality check skips writes that change nothing, so the shared dirty flags are
    /// raised only on real changes.
    /// </summary>
    public virtual void SetAlphaLocal(float theAlpha)
    {
        if (itsAlphaLocal == theAlpha)
            return;
        itsAlphaLocal = theAlpha;
        AnyAlphaDirty = true;
        PropertiesDirty = true;
    }

    public float GetAlphaLocal()
    {
        return itsAlphaLocal;
    }

    /// <summary>
    /// Global alpha is derived on read by GetAlphaGlobal, so this method and AdaptAlphaChildren
    /// only raise the shared dirty flags.
    /// </summary>
    public virtual void SetAlphaGlobalOfParent(float theAlpha)
    {
        AnyAlphaDirty = true;
        PropertiesDirty = true;
    }

    public void AdaptAlphaChildren()
    {
        AnyAlphaDirty = true;
        PropertiesDirty = true;
    }

    /// <summary>
    /// Replaces only the alpha channel: 1 when forced, otherwise the global alpha clamped to
    /// 0.2..1. A global alpha of 0.05 still renders at 0.2.
    /// </summary>
    public UnityEngine.Color GetAlphaDependentColor(UnityEngine.Color theOriginalColor)
    {
        UnityEngine.Color c = theOriginalColor;
        if (itsForceAlphaToOne)
        {
            c.a = 1;
        }
        else
        {
            float alphaApplied = UnityEngine.Mathf.Clamp(GetAlphaGlobal(), 0.2f, 1);
            c.a = alphaApplied;
        }

        return c;
    }

    /// <summary>
    /// Same clamp as GetAlphaDependentColor, returned as a bare value.
    /// </summary>
    public float GetDesaturatedAlpha()
    {
        if (itsForceAlphaToOne)
        {
            return 1f;
        }
        else
        {
            return UnityEngine.Mathf.Clamp(GetAlphaGlobal(), 0.2f, 1);
        }
    }

    /// <summary>
    /// Recurses to the root on each call. Forcing alpha to one on this node returns 1 whatever the
    /// ancestors hold, and a forced ancestor contributes 1 for the whole chain above it. For
    /// example, 0.8 under a parent with global alpha 0.5 gives 0.4.
    /// </summary>
    public float GetAlphaGlobal()
    {
        // Alpha inheritance is purely multiplicative, recomputed along the parent path.
        if (itsForceAlphaToOne)
        {
            return 1;
        }
        return itsAlphaLocal * (itsParentNode != null ? itsParentNode.GetAlphaGlobal() : 1);
    }

    /// <summary>
    /// Each change pushes the new total down the whole subtree through AdaptAnimationSpeedChildren,
    /// so the cost grows with the subtree's size.
    /// </summary>
    public virtual void SetAnimationSpeedLocal(float theAnimationSpeed)
    {
        itsAnimationSpeedLocal = theAnimationSpeed;
        AdaptAnimationSpeedChildren();
    }

    public float GetAnimationSpeedLocal()
    {
        return itsAnimationSpeedLocal;
    }

    public virtual void SetAnimationSpeedTotalParent(float theAnimationSpeed)
    {
        itsAnimationSpeedTotalParent = theAnimationSpeed;
        AdaptAnimationSpeedChildren();
    }

    public float GetAnimationSpeedTotalParent()
    {
        return itsAnimationSpeedTotalParent;
    }

    /// <summary>
    /// Recursive: each child stores the product and forwards its own product. For example, a parent
    /// total of 2 and a local speed of 0.5 give 1 to every child.
    /// </summary>
    private void AdaptAnimationSpeedChildren()
    {
        float totalSpeed = GetAnimationSpeedTotal();
        foreach (TTSceneGraphNode child in GetChildNodes())
        {
            child.SetAnimationSpeedTotalParent(totalSpeed);
        }
    }

    public float GetAnimationSpeedTotal()
    {
        float total = itsAnimationSpeedTotalParent * itsAnimationSpeedLocal;
        return total;
    }

    /// <summary>
    /// Unions the bounds of all children that report any. The union starts as a zero-size box at
    /// the first result's centre, so the origin is never pulled in. Returns null when there are no
    /// children or none of them report bounds.
    /// </summary>
    public virtual UnityEngine.Bounds? CalculateBounds()
    {
        UnityEngine.Bounds? result = null;

        System.Collections.Generic.List<TTSceneGraphNode> children = GetChildNodes();
        if (children.Count > 0)
        {
            for (int i = 0; i < children.Count; i++)
            {
                UnityEngine.Bounds? childBounds = children[i].CalculateBounds();
                if (childBounds != null)
                {
                    if (result == null)
                    {
                        result = new UnityEngine.Bounds(childBounds.Value.center, UnityEngine.Vector3.zero);
                    }
                    UnityEngine.Bounds b = result.Value;
                    b.Encapsulate(childBounds.Value);
                    result = b;
                }
            }
        }

        return result;
    }

    protected void InvalidateParentBoundsCache()
    {
        if (itsParentNode is TTSceneGraphEmpty empty)
            empty.InvalidateBoundsCache();
    }

    /// <summary>
    /// Same union over the children's GetBounds; the donut restriction and CanonicalizePosition use
    /// its centre.
    /// </summary>
    public virtual UnityEngine.Bounds? GetBounds()
    {
        UnityEngine.Bounds? bounds = null;

        System.Collections.Generic.List<TTSceneGraphNode> children = GetChildNodes();
        if (children.Count > 0)
        {
            for (int i = 0; i < children.Count; i++)
            {
                UnityEngine.Bounds? b = children[i].GetBounds();
                if (b != null)
                {
                    if (bounds == null)
                    {
                        bounds = new UnityEngine.Bounds(b.Value.center, UnityEngine.Vector3.zero);
                    }
                    UnityEngine.Bounds bb = bounds.Value;
                    bb.Encapsulate(b.Value);
                    bounds = bb;
                }
            }
        }
        return bounds;
    }
    private UnityEngine.Bounds TransformBounds(UnityEngine.Transform transform, UnityEngine.Bounds localBounds)
    {
        // Transform center point
        UnityEngine.Vector3 center = transform.TransformPoint(localBounds.center);

        // Get local extents
        UnityEngine.Vector3 extents = localBounds.extents;

        // Transform corners
        UnityEngine.Vector3 axisX = transform.TransformVector(extents.x, 0, 0);
        UnityEngine.Vector3 axisY = transform.TransformVector(0, extents.y, 0);
        UnityEngine.Vector3 axisZ = transform.TransformVector(0, 0, extents.z);

        // Calculate new world-space extents
        extents.x = UnityEngine.Mathf.Abs(axisX.x) + UnityEngine.Mathf.Abs(axisY.x) + UnityEngine.Mathf.Abs(axisZ.x);
        extents.y = UnityEngine.Mathf.Abs(axisX.y) + UnityEngine.Mathf.Abs(axisY.y) + UnityEngine.Mathf.Abs(axisZ.y);
        extents.z = UnityEngine.Mathf.Abs(axisX.z) + UnityEngine.Mathf.Abs(axisY.z) + UnityEngine.Mathf.Abs(axisZ.z);

        // Return transformed bounds
        return new UnityEngine.Bounds
        {
            center = center,
            extents = extents
        };
    }

    /// <summary>
    /// Zero in the base class; RestrictObjectPosition uses it only when GetBounds is null.
    /// </summary>
    public virtual UnityEngine.Vector3 GetBoundsCenter()
    {
        return UnityEngine.Vector3.zero;
    }

    /// <summary>
    /// Runs in this order: the DestroyStuff hook, detaching from the parent and re-sorting its
    /// list, destroying each child subtree with events skipped, clearing the list, destroying the
    /// GameObject, removing stored commands for this ID, freeing the ID, and finally raising
    /// EventDestroy. Children's GameObjects are not destroyed one by one; Unity destroys them with
    /// this one because their Transforms are parented under it.
    /// </summary>
    public virtual void Destroy()
    {
        DestroyStuff();
        TTSceneGraphNode parent = GetParent();
        if (parent != null)
        {
            parent.GetChildNodes().Remove(this);
            parent.GetChildNodes().Sort(DepthLocalSort);
        }
        System.Collections.Generic.List<TTSceneGraphNode> children = GetChildNodes();
        foreach (TTSceneGraphNode child in children)
        {
            child.DestroyTree(false, true);
        }
        children.Clear();
        if (itsTransform != null)
        {
            UnityEngine.Object.Destroy(itsTransform.gameObject);
        }
        itsDataStore.RemoveCommands(GetID());
        itsListOfAlreadyUsedGuids.Remove(GetID());
        if (EventDestroy != null)
        {
            EventDestroy(GetID());
        }
    }

    /// <summary>
    /// Tears down this subtree without detaching it from the parent's list. Children are always
    /// called with false and true, so only the top call can destroy a GameObject and raise
    /// EventDestroy. Each child instead calls RemoveNodeFromTrackingFast on the scene graph.
    /// </summary>
    public virtual void DestroyTree(bool theDestroyGameObject = true, bool theSkipEvents = false)
    {
        DestroyStuff();
        System.Collections.Generic.List<TTSceneGraphNode> children = GetChildNodes();
        foreach (TTSceneGraphNode child in children)
        {
            child.DestroyTree(false, true);
        }
        children.Clear();
        if (theDestroyGameObject == true && itsTransform != null)
        {
            UnityEngine.Object.Destroy(itsTransform.gameObject);
        }
        itsDataStore.RemoveCommands(GetID());
        itsListOfAlreadyUsedGuids.Remove(GetID());

        // Skip event cascade when requested; only remove from tracking
        if (theSkipEvents)
        {
            itsSceneGraph.RemoveNodeFromTrackingFast(this);
            return;
        }

        if (EventDestroy != null)
        {
            EventDestroy(GetID());
        }
    }

    /// <summary>
    /// Hook that Destroy and DestroyTree run first, before the children and the GameObject are
    /// gone; empty in the base class.
    /// </summary>
    protected virtual void DestroyStuff()
    {
    }

}
