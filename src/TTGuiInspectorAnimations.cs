/*
 * Drives an animation inspector panel. It shows one row per animation found under the selected
 * scene graph roots and their descendants, or under the selected favourites when any exist. Touch
 * drags on the panel become time scratching, speed changes or offset shifts, and each change is
 * queued for network sync. Data, scene graph and button events all lead to UpdateButtonStates.
 * That method rebuilds the rows through UpdateAnimationStates only when the leading animations
 * differ from the cached signature, then sets which buttons are interactable. OnGuiStarted
 * resolves the shared services and subscribes every handler, and OnEnable and HandleSettingChanged
 * check for those services before using them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


/// <summary>
/// Serves as the drag surface, counting fingers through the inherited itsPointerIDs, and as a tick
/// target whose UpdateMethod forwards each tick to the displayed rows.
/// </summary>
public class TTGuiInspectorAnimations : TTGuiButton, ITickable
{

  /// <summary>
  /// The limit is checked only after a row has been added, so up to one more row than this value is
  /// shown (11 with the default of 10). The signature window uses the same limit + 1.
  /// </summary>
  private int itsMaxNumberOfAnimationsToDisplay = 10;
  public Sprite itsPatternSpriteShort;
  public Sprite itsPatternSpriteLong;
  public Image itsPatternImage;
  /// <summary>
  /// Multiplies the horizontal drag for both one-finger scratching and two-finger speed changes.
  /// </summary>
  public float itsSensitivityScratch = 2f;
  public float itsSensitivitySpeed = 2f;
  /// <summary>
  /// Scales the three-finger offset drag, which OnDrag then also divides by 3.
  /// </summary>
  public float itsSensitivityOffset = 1f;
  public RectTransform itsPanelAnimations;
  public RectTransform itsAnimationSlots;
  public TTGuiButton itsButtonRecordAnimation;
  public TTGuiButton itsButtonDeleteAnimation;
  public TTGuiButton itsButtonPlayPause;
  /// <summary>
  /// Maps the scaled drag size to a time step. When it is unset or has no keys, OnGuiStarted builds
  /// a default curve.
  /// </summary>
  public AnimationCurve itsScratchCurve;

  private TTData itsData;
  private TTSceneGraph itsSceneGraph;
  private IAnimationRecorder itsAnimationManager;
  private IIAPManager itsIAPManager;
  private TTNetworkClient itsNetworkClient;

  /// <summary>
  /// When true, every node query reads the selected favourites instead of the selected root nodes.
  /// UpdatePlayPauseButton and UpdateButtonStates reset it from the favourite selection count.
  /// </summary>
  private bool itsUseFavourites = false;

  // Animation GUI controls
  private List<TTGuiAnimation> itsGuiAnimations = new List<TTGuiAnimation>();
  public TTGuiAnimation itsGuiAnimationTemplate;
  /// <summary>
  /// Rows hidden during a rebuild are pushed here and popped before any new row is instantiated.
  /// </summary>
  private Stack<TTGuiAnimation> itsGuiAnimationPool = new Stack<TTGuiAnimation>();
  /// <summary>
  /// Holds every animation of the current nodes in node order, not only the displayed ones.
  /// </summary>
  private List<TTSceneGraphAnimation> itsAnimations = new List<TTSceneGraphAnimation>();
  /// <summary>
  /// Holds the first limit + 1 entries of itsAnimations, compared by reference to decide whether
  /// the rows must be rebuilt. It is not used until the first rebuild marks it valid.
  /// </summary>
  private List<TTSceneGraphAnimation> itsAnimationsSignature = new List<TTSceneGraphAnimation>();
  private bool itsAnimationsSignatureValid = false;
  private List<TTSceneGraphAnimations> itsCachedAnimationNodes = new List<TTSceneGraphAnimations>();
  /// <summary>
  /// Three times the longest animation among the current nodes. It is the timeline length given to
  /// every row and the range for offset drags, and it keeps its old value when no nodes are found.
  /// </summary>
  private float itsMaximumAnimationLength = 0f;

  public override void OnGuiStarted()
  {
    base.OnGuiStarted();
    if (itsScratchCurve == null || itsScratchCurve.length == 0)
    {
      // The default maps a scaled drag of 0.25 to 0.03 and of 1 to 0.5, so slow drags move time
      // far less than fast ones.
      itsScratchCurve = new AnimationCurve(new Keyframe[] { new Keyframe(0, 0), new Keyframe(0.25f, 0.03f), new Keyframe(1, 0.5f) });
      for (int i = 0; i < itsScratchCurve.length; i++)
      {
        itsScratchCurve.SmoothTangents(i, 0);
      }
    }

    itsData = KGFAccessor.GetObject<TTData>();
    itsData.EventGuiModeChanged += HandleEventGuiModeChanged;
    itsData.EventFinishDeletingNode += HandleEventFinishDeletingNode;
    itsData.EventSelectEnd += HandleEventSelectEnd;

    itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
    itsSceneGraph.EventSelectionChanged += HandleEventSelectionChanged;
    itsSceneGraph.EventFavouriteSelectionChanged += HandleEventFavouriteSelectionChanged;
    itsSceneGraph.EventBulkCreationComplete += HandleEventBulkCreationComplete;

    itsAnimationManager = Locator.Resolve<IAnimationRecorder>();
    itsIAPManager = Locator.Resolve<IIAPManager>();
    TTSceneGraphAnimationManager animationManager = KGFAccessor.GetObject<TTSceneGraphAnimationManager>();
    // Without an animation manager, newly added animations refresh the panel only through the
    // other events.
    if (animationManager != null)
    {
      animationManager.EventAnimationAdded += HandleEventAnimationAdded;
    }

    itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();

    itsButtonRecordAnimation.EventPressed += HandleEventButtonAnimatePressed;
    itsButtonRecordAnimation.EventReleased += HandleEventButtonAnimateReleased;
    itsButtonPlayPause.EventTap += HandleButtonPlayPauseTapped;
    itsButtonDeleteAnimation.EventTap += HandleEventButtonDelteAnimationTap;

    // Force the pattern image type to sliced, so that the repeat images don't look ugly when animated.
    if (itsPatternImage != null)
    {
      itsPatternImage.type = Image.Type.Sliced;
    }
  }

  protected override void OnEnable()
  {
    base.OnEnable();
    // Subscribed here and removed in OnDisable, so resize relayouts happen only while the panel is
    // enabled.
    TTScreenResizeNotifier.EventScreenResized += HandleScreenResized;

    // itsSceneGraph stays null until OnGuiStarted has run, so an enable before that skips the
    // button refresh.
    if (itsSceneGraph != null)
    {
      UpdatePlayPauseButton();
    }
  }

  /// <summary>
  /// Tick callback that forwards to each displayed row, in display order.
  /// </summary>
  public void UpdateMethod()
  {
    foreach (TTGuiAnimation gui in itsGuiAnimations)
    {
      gui.UpdateMethod();
    }
  }

  protected override void HandleSettingChanged(TTSetting theSetting)
  {
    base.HandleSettingChanged(theSetting);

    // Settings can change before OnGuiStarted has resolved itsData.
    if (itsData == null)
    {
      return;
    }

    if (theSetting == TTSetting.IsPro)
    {
      RefreshVisibility();
    }
  }

  private void RefreshVisibility()
  {
    if (itsData == null)
    {
      return;
    }

    // The panel is hidden in paint mode. Its size below is still recomputed.
    if (itsData.GetGuiMode() == TTData.eGuiMode.ePaint)
    {
      itsPanelAnimations.gameObject.SetActive(false);
    }
    else
    {
      itsPanelAnimations.gameObject.SetActive(true);
    }

    // Example: a reference height of 1000 on a 2000x1000 screen gives 2000. With the deck panel
    // closed, totalHeight is 2000 - 510 - (-1) = 1491; with it open, it is 2000 - 510 - 169 =
    // 1321.
    float aspectRatio = (float)Screen.width / (float)Screen.height;
    float screenHeight = itsCanvasScaler.referenceResolution.y * aspectRatio;
    float panelHeight = 510;
    float deckPanelHeight = -1f;

    TTGuiPanelDecks panelDecks = KGFAccessor.GetObject<TTGuiPanelDecks>();

    itsPatternImage.sprite = itsPatternSpriteLong;

    // An open deck panel takes space, so the shorter pattern sprite is used.
    if (panelDecks.GetIsPanelDeckOpened() == true)
    {
      deckPanelHeight = 169f;
      itsPatternImage.sprite = itsPatternSpriteShort;
    }

    float totalHeight = screenHeight - panelHeight - deckPanelHeight;

    // Anchors the panel to the parent's left edge with no inset and sizes it along that axis to
    // totalHeight.
    itsPanelAnimations.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, totalHeight);
  }

  public override void OnTap(PointerEventData theData)
  {
    base.OnTap(theData);

    // A tap anywhere on the panel is passed on to the play/pause button.
    itsButtonPlayPause.OnTap(theData);
  }

  public void HandleButtonPlayPauseTapped(object theObject, PointerEventData theData)
  {
    // The toggled state is read after the button has handled the tap. Toggled means playing, so
    // each node continues; otherwise each node pauses.
    List<TTSceneGraphAnimation> animations = new List<TTSceneGraphAnimation>();

    List<TTSceneGraphAnimations> animNodes = GetAnimationNodesInSelectedRootNodesAndChildren();
    foreach (TTSceneGraphAnimations node in animNodes)
    {
      // Update the local paused state based on our current GUI state.
      if (itsButtonPlayPause.GetToggled() == true)
      {
        itsData.SetAnimationContinue(node.GetNodeID());
      }
      else
      {
        itsData.SetAnimationPause(node.GetNodeID());
      }

      // Collect the animations required to sync to other clients.
      animations.AddRange(node.GetAnimations());
    }

    // Send either the pause or continue state.
    itsNetworkClient.SendAnimationPlayPause(animNodes, itsButtonPlayPause.GetToggled());

    // Sync the animations.
    itsNetworkClient.SendAnimationsTimeSync(animations);
    
    // Recomputes the toggled state from the nodes' paused flags, so the button shows what the
    // nodes report.
    UpdatePlayPauseButton();
  }

  public override void OnDrag(PointerEventData theData)
  {
    base.OnDrag(theData);

    // Works in normalized control space, so the step does not depend on the panel's pixel size.
    // The sign is flipped, so a rightward drag gives a negative delta.
    Vector2 normCurrent = GetNormalizedControlSpacePosition(theData.position);
    Vector2 normLast = GetNormalizedControlSpacePosition(theData.position - theData.delta);
    float deltaX = -(normCurrent.x - normLast.x);

    // Scratch time.
    if (itsPointerIDs.Count == 1)
    {
      // Only the size goes through the curve, and the sign is restored afterwards. Example: a
      // normalized move of 0.125 with sensitivity 2 evaluates the curve at 0.25, which gives a
      // step of 0.03.
      float absX = (Mathf.Abs(deltaX) * itsSensitivityScratch);
      deltaX = Mathf.Sign(deltaX) * itsScratchCurve.Evaluate(absX);

      List<TTSceneGraphAnimations> theNodes = GetAnimationNodesInSelectedRootNodesAndChildren();
      List<TTSceneGraphAnimation> theAnimations = new List<TTSceneGraphAnimation>();

      foreach (TTSceneGraphAnimations node in theNodes)
      {
        // Only nodes put under manual control by OnPointerDown are scratched, which requires
        // exactly one pointer.
        if (node.GetManualControlEnabled() == true)
        {
          node.ModifyAnimationOffsetNormalized(deltaX, itsMaximumAnimationLength);
          theAnimations.AddRange(node.GetAnimations());
        }
      }

      // Schedule network sync.
      itsNetworkClient.EnqueueNodeSyncAnimationOffset(theAnimations);
    }

    // Animation speed.
    else if (itsPointerIDs.Count == 2)
    {
      // Speed reuses the scratch sensitivity without the curve. The result is added to the local
      // speed of the first animations in each selected tree.
      deltaX *= itsSensitivityScratch;

      List<TTSceneGraphAnimation> theAnimations = GetFirstAnimationsInTree();
      foreach (TTSceneGraphAnimation animation in theAnimations)
      {
        float animationSpeedLocal = animation.GetAnimationSpeedLocal();
        animationSpeedLocal += deltaX;

        animation.SetAnimationSpeedLocal(animationSpeedLocal);

        // Schedule network sync.
        itsNetworkClient.EnqueueNodeSyncAnimationSpeed(animation);
      }
    }

    // Animation offset.
    else if (itsPointerIDs.Count == 3 && itsIAPManager.IsPurchasedPro == true)
    {
      // Three fingers shift offsets only after the pro purchase. More than three fingers, or three
      // without pro, do nothing.
      deltaX *= itsSensitivityOffset;

      // Scale value from 3 fingers tapping.
      deltaX /= 3.0f;

      // Uses only each root's own animations node, not its descendants.
      List<TTSceneGraphAnimations> theNodes = GetAnimationNodesInSelectedRootNodes();
      List<TTSceneGraphAnimation> theAnimations = new List<TTSceneGraphAnimation>();

      // Step back to favour first node in the list.
      float factor = 1f;
      // Example: with 4 nodes the factors are 1, 0.75, 0.5 and 0.25. With no nodes the float
      // division gives infinity, but the loop body never runs.
      float factorDecay = factor / theNodes.Count;

      foreach (TTSceneGraphAnimations node in theNodes)
      {
        node.ModifyAnimationOffsetNormalized(deltaX * factor, itsMaximumAnimationLength);
        theAnimations.AddRange(node.GetAnimations());

        factor -= factorDecay;
      }
      
      // Schedule network sync.
      itsNetworkClient.EnqueueNodeSyncAnimationOffset(theAnimations);
    }
  }

  public void Update()
  {
    // Each press of A adds 0.5 to the local speed of the first animations in each selected tree,
    // sets it through itsData and queues a sync.
    if (Input.GetKeyDown(KeyCode.A))
    {
      // Increment the first local (and global?) animation speed.
      List<TTSceneGraphAnimation> theAnimations = GetFirstAnimationsInTree();

      foreach (TTSceneGraphAnimation animation in theAnimations)
      {
        float animationSpeedLocal = animation.GetAnimationSpeedLocal();
        animationSpeedLocal += 0.5f;
        itsData.SetNodeAnimationSpeed(animation.GetID(), animationSpeedLocal);
        itsNetworkClient.EnqueueNodeSyncAnimationSpeed(animation);
      }
    }
  }

  public override void OnPointerDown(PointerEventData theData)
  {
    base.OnPointerDown(theData);

    List<TTSceneGraphAnimations> aAnimationNodes = GetAnimationNodesInSelectedRootNodesAndChildren();
    // A local list, so the cache in the field itsAnimations is left as it is.
    List<TTSceneGraphAnimation> aAnimations = new List<TTSceneGraphAnimation>();
    foreach (TTSceneGraphAnimations anims in aAnimationNodes)
    {
      // Manual control is on only while exactly one pointer is tracked. A second finger turns it
      // off, so the drag switches from scratching to speed.
      anims.SetManualControlEnabled(itsPointerIDs.Count == 1);
      aAnimations.AddRange(anims.GetAnimations());
    }

    // The manual control flags are sent before the time sync.
    itsNetworkClient.SendAnimationManualControl(aAnimationNodes);
    itsNetworkClient.SendAnimationsTimeSync(aAnimations);
  }

  public override void OnPointerUp(PointerEventData theData)
  {
    base.OnPointerUp(theData);

    // Disable control in all nodes.
    List<TTSceneGraphAnimations> aAnimationNodes = GetAnimationNodesInSelectedRootNodesAndChildren();
    List<TTSceneGraphAnimation> aAnimations = new List<TTSceneGraphAnimation>();
    foreach (TTSceneGraphAnimations anims in aAnimationNodes)
    {
      // Every node is released regardless of how many pointers remain.
      anims.SetManualControlEnabled(false);
      aAnimations.AddRange(anims.GetAnimations());
    }

    itsNetworkClient.SendAnimationManualControl(aAnimationNodes);
    itsNetworkClient.SendAnimationsTimeSync(aAnimations);

    // Touch released: flush any pending animation syncs immediately.
    itsNetworkClient.FlushPendingSyncsImmediate(false);
  }

  /// <summary>
  /// Collects the animations nodes that GetChildrenOfType finds for the given root and drops any
  /// that hold no animations.
  /// </summary>
  private List<TTSceneGraphAnimations> GetAnimationNodesInSelectedRootNodeAndChildren(TTSceneGraphNode theSelectedRootNode)
  {
    List<TTSceneGraphAnimations> returnValue = new List<TTSceneGraphAnimations>();

    List<TTSceneGraphNode> theChildSceneGraphNodes = new List<TTSceneGraphNode>();
    itsSceneGraph.GetChildrenOfType<TTSceneGraphAnimations>(theSelectedRootNode, theChildSceneGraphNodes);

    foreach (TTSceneGraphAnimations node in theChildSceneGraphNodes)
    {
      if (node.GetAnimations().Count == 0)
      {
        continue;
      }

      returnValue.Add(node);
    }

    return returnValue;
  }

  private List<TTSceneGraphAnimation> GetFirstAnimationsInTree()
  {
    List<TTSceneGraphAnimation> theAnimations = new List<TTSceneGraphAnimation>();

    List<TTSceneGraphNode> theSelectedSceneGraphParentNodes = itsSceneGraph.GetSceneGraphRootNodesSelected();
    if (itsUseFavourites == true)
    {
      theSelectedSceneGraphParentNodes = itsSceneGraph.GetFavouritesSelected();
    }

    foreach (TTSceneGraphNode selectedSceneGraphParentNode in theSelectedSceneGraphParentNodes)
    {
      // Each selected root, or favourite, appends its tree's first animations to one shared list.
      selectedSceneGraphParentNode.GetFirstAnimationsInTree(theAnimations);
    }

    return theAnimations;
  }

  private List<TTSceneGraphAnimations> GetAnimationNodesInSelectedRootNodesAndChildren()
  {
    List<TTSceneGraphAnimations> returnValue = new List<TTSceneGraphAnimations>();

    List<TTSceneGraphNode> theSelectedSceneGraphParentNodes = itsSceneGraph.GetSceneGraphRootNodesSelected();
    if (itsUseFavourites == true)
    {
      theSelectedSceneGraphParentNodes = itsSceneGraph.GetFavouritesSelected();
    }

    foreach (TTSceneGraphNode selectedSceneGraphParentNode in theSelectedSceneGraphParentNodes)
    {
      returnValue.AddRange(GetAnimationNodesInSelectedRootNodeAndChildren(selectedSceneGraphParentNode));
    }

    return returnValue;
  }

  /// <summary>
  /// Unlike GetAnimationNodesInSelectedRootNodesAndChildren, this looks only at each root's own
  /// animations node.
  /// </summary>
  private List<TTSceneGraphAnimations> GetAnimationNodesInSelectedRootNodes()
  {
    List<TTSceneGraphAnimations> returnValue = new List<TTSceneGraphAnimations>();

    List<TTSceneGraphNode> theSelectedSceneGraphParentNodes = itsSceneGraph.GetSceneGraphRootNodesSelected();
    if (itsUseFavourites == true)
    {
      theSelectedSceneGraphParentNodes = itsSceneGraph.GetFavouritesSelected();
    }

    foreach (TTSceneGraphNode selectedSceneGraphParentNode in theSelectedSceneGraphParentNodes)
    {
      TTSceneGraphAnimations theSelectedChildSceneGraphNodeAnimations = selectedSceneGraphParentNode.GetNodeAnimations();
      // Check if it has animations...and does not return an empty list.
      if (theSelectedChildSceneGraphNodeAnimations.GetAnimations().Count != 0)
      {
        returnValue.Add(theSelectedChildSceneGraphNodeAnimations);
      }
    }

    return returnValue;
  }

  /// <summary>
  /// Callers that already gathered the nodes can pass them in to avoid a second query. Outside
  /// animation GUI mode, the method only refreshes itsUseFavourites.
  /// </summary>
  private void UpdatePlayPauseButton(List<TTSceneGraphAnimations> theAnimationsNodes = null)
  {
    // Set to Guest or Live mode...
    int theNumberOfSelectedFavourites = itsSceneGraph.GetFavouritesSelected().Count;
    itsUseFavourites = false;
    if (theNumberOfSelectedFavourites != 0)
    {
      itsUseFavourites = true;
    }

    if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
    {
      // Starts as paused and switches to playing as soon as any node is not paused.
      bool isPaused = true;

      if (theAnimationsNodes == null)
      {
        theAnimationsNodes = GetAnimationNodesInSelectedRootNodesAndChildren();
      }

      if (theAnimationsNodes.Count == 0)
      {
        itsButtonPlayPause.SetInteractable(false);
        SetInteractable(false);

        return;
      }
      else
      {
        SetInteractable(true);
        itsButtonPlayPause.SetInteractable(true);
      }

      foreach (TTSceneGraphAnimations node in theAnimationsNodes)
      {
        if (node.GetIsPaused() == false)
        {
          isPaused = false;
          break;
        }
      }

      if (isPaused == true)
      {
        // Set to paused.
        itsButtonPlayPause.SetToggled(false);
      }
      else
      {
        // Set to playing.
        itsButtonPlayPause.SetToggled(true);
      }
    }
  }

  private void UpdateButtonStates()
  {
    // The flag must be set before UpdateAnimationStates, because the node queries read it.
    itsUseFavourites = itsSceneGraph.GetFavouritesSelected().Count != 0;
    List<TTSceneGraphAnimations> theAnimationsNodes = UpdateAnimationStates();

    // The interactable state that UpdatePlayPauseButton sets on this control is overwritten by the
    // checks below.
    UpdatePlayPauseButton(theAnimationsNodes);

    // Set to Guest or Live mode...
    int theNumberOfSelectedFavourites = itsSceneGraph.GetFavouritesSelected().Count;
    itsUseFavourites = false;
    if (theNumberOfSelectedFavourites != 0)
    {
      itsUseFavourites = true;
    }

    // Recording needs at least one layer, viewport or empty in the active selection source.
    List<TTSceneGraphLayer> theLayerNodes = itsSceneGraph.GetSceneGraphRootLayersSelected();
    if (itsUseFavourites == true)
    {
      theLayerNodes = itsSceneGraph.GetSceneGraphFavouriteLayersSelected();
    }

    List<TTSceneGraphViewport> theViewportNodes = itsSceneGraph.GetSceneGraphRootViewportsSelected();
    if (itsUseFavourites == true)
    {
      theViewportNodes = itsSceneGraph.GetSceneGraphFavouriteViewportsSelected();
    }

    List<TTSceneGraphEmpty> theEmptyNodes = itsSceneGraph.GetSceneGraphRootEmptiesSelected();
    if (itsUseFavourites == true)
    {
      theEmptyNodes = itsSceneGraph.GetSceneGraphFavouriteEmptiesSelected();
    }

    // Disallow recording when we have no selection.
    if (theLayerNodes.Count + theViewportNodes.Count + theEmptyNodes.Count == 0)
    {
      itsButtonRecordAnimation.SetInteractable(false);
      SetInteractable(false);
      itsButtonDeleteAnimation.SetInteractable(false);

      return;
    }

    // Disallow recording when favourites selected.
    bool allowRecording = false == itsUseFavourites;

    // Allow only with animatable (Layers, Viewports, Emptys) selection.
    itsButtonRecordAnimation.SetInteractable(allowRecording);

    // Disallow toggle animate when we have no animations.
    if (GetAnimationNodesInSelectedRootNodes().Count == 0)
    {
      // Animations are checked on the roots' own nodes here, while the rows come from roots and
      // descendants.
      SetInteractable(false);

      // Disallow delete last animation when we have no animations.
      itsButtonDeleteAnimation.SetInteractable(false);

      return;
    }

    // Only enable for none favourites.
    SetInteractable(allowRecording);

    //At least one node has layers or viewports with animations, show toggle state.
    itsButtonDeleteAnimation.SetInteractable(allowRecording);
  }

  private List<TTSceneGraphAnimations> UpdateAnimationStates()
  {
    List<TTSceneGraphAnimations> theAnimationsNodes = GetAnimationNodesInSelectedRootNodesAndChildren();

    // When the leading animations are unchanged, the rows are kept and only the cached node list
    // is refreshed.
    if (AnimationSetMatchesCache(theAnimationsNodes))
    {
      itsCachedAnimationNodes.Clear();
      itsCachedAnimationNodes.AddRange(theAnimationsNodes);

      return itsCachedAnimationNodes;
    }

    // Disable animation slots for computation (but keep pooled GuiAnimations' GameObjects alloc-cheap).
    itsAnimationSlots.gameObject.SetActive(false);
    // Each row is emptied, hidden and pooled before the lists are cleared, so no row stays in
    // itsGuiAnimations.
    foreach (TTGuiAnimation gui in itsGuiAnimations)
    {
      gui.ClearTimeSlots();
      gui.gameObject.SetActive(false);
      itsGuiAnimationPool.Push(gui);
    }
    itsGuiAnimations.Clear();
    itsAnimations.Clear();

    if (theAnimationsNodes.Count != 0)
    {
      // The length is taken over every animation, including those past the display limit.
      itsMaximumAnimationLength = 0;
      foreach (TTSceneGraphAnimations node in theAnimationsNodes)
      {
        foreach (TTSceneGraphAnimation anim in node.GetAnimations())
        {
          itsAnimations.Add(anim);

          if (anim.GetAnimationLength() > itsMaximumAnimationLength)
          {
            itsMaximumAnimationLength = anim.GetAnimationLength();
          }
        }
      }
      // Example: a longest animation of 2 gives a timeline of 6.
      itsMaximumAnimationLength *= 3;

      // Limit the number of animations to display on the GUI.
      int theAnimationCount = 0;
      foreach (TTSceneGraphAnimation animation in itsAnimations)
      {
        TTGuiAnimation theAnimation;
        if (itsGuiAnimationPool.Count > 0)
        {
          theAnimation = itsGuiAnimationPool.Pop();
          theAnimation.gameObject.SetActive(true);
        }
        else
        {
          // A fresh row is created under itsAnimationSlots and started through TTLifecycle once;
          // pooled rows skip this step.
          theAnimation = Instantiate(itsGuiAnimationTemplate, itsAnimationSlots);
          TTLifecycle.StartGuiControl(theAnimation);
          theAnimation.gameObject.SetActive(true);
        }
        // Each row's local transform is reset, whether pooled or fresh, so earlier placement does
        // not carry over.
        theAnimation.transform.localPosition = Vector3.zero;
        theAnimation.transform.localRotation = Quaternion.identity;
        theAnimation.transform.localScale = Vector3.one;
        theAnimation.SetAnimation(animation, itsMaximumAnimationLength);

        itsGuiAnimations.Add(theAnimation);

        theAnimationCount++;
        if (theAnimationCount > itsMaxNumberOfAnimationsToDisplay)
        {
          break;
        }
      }
    }

    // Rows are laid out once the container is active again, and then the signature records the new
    // set.
    itsAnimationSlots.gameObject.SetActive(true);
    RelayoutAnimations();

    UpdateAnimationsSignature();

    itsCachedAnimationNodes.Clear();
    itsCachedAnimationNodes.AddRange(theAnimationsNodes);
    return theAnimationsNodes;
  }

  /// <summary>
  /// Walks the node animations in the same order used to build itsAnimations and compares each with
  /// the signature by reference. Example with the default limit: if the signature holds 11 entries
  /// and the new set starts with those same 11, any further animations are ignored and the result
  /// is true. A set that differs at any position, or ends sooner or runs longer within the window,
  /// returns false.
  /// </summary>
  private bool AnimationSetMatchesCache(List<TTSceneGraphAnimations> theNodes)
  {
    if (!itsAnimationsSignatureValid)
    {
      return false;
    }

    int maxDisplayed = itsMaxNumberOfAnimationsToDisplay + 1;
    int matched = 0;
    for (int n = 0; n < theNodes.Count; n++)
    {
      List<TTSceneGraphAnimation> anims = theNodes[n].GetAnimations();
      for (int a = 0; a < anims.Count; a++)
      {
        if (matched >= maxDisplayed)
        {
          // Beyond the displayed window; signature only records the window, so any size past this
          // point should match the cached count of baked-in entries.
          return matched == itsAnimationsSignature.Count;
        }
        if (matched >= itsAnimationsSignature.Count)
        {
          return false;
        }
        if (itsAnimationsSignature[matched] != anims[a])
        {
          return false;
        }
        matched++;
      }
    }
    return matched == itsAnimationsSignature.Count;
  }

  private void UpdateAnimationsSignature()
  {
    itsAnimationsSignature.Clear();
    int maxDisplayed = itsMaxNumberOfAnimationsToDisplay + 1;
    for (int i = 0; i < itsAnimations.Count && i < maxDisplayed; i++)
    {
      itsAnimationsSignature.Add(itsAnimations[i]);
    }
    // Set after every rebuild, so later calls can skip rebuilding.
    itsAnimationsSignatureValid = true;
  }

  private void RelayoutAnimations()
  {
    // With no rows there is nothing to place, and this also avoids dividing by zero below.
    if (itsGuiAnimations.Count == 0)
    {
      return;
    }

    float x = 2;
    float w = GetRectTransform().rect.width - x * 2;
    // Example: a height of 300 with 3 rows gives rows 100 high at y = 0, 100 and 200, each inset 2
    // from the left and 4 narrower than the panel.
    float h = GetRectTransform().rect.height / itsGuiAnimations.Count;
    float y = 0;
    float itsControlUIHeight = h;
    // A zero rect height would give zero-height rows, so one unit is used instead.
    if (itsControlUIHeight == 0)
    {
      itsControlUIHeight = 1;
    }

    // Example: a single row on a 300-high panel is 150 high at y = 75, which centres it.
    if (itsGuiAnimations.Count == 1)
    {
      itsControlUIHeight = GetRectTransform().rect.height / 2;
      y = itsControlUIHeight / 2;
    }

    foreach (TTGuiAnimation gui in itsGuiAnimations)
    {
      RectTransform r = gui.GetRectTransform();
      r.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, x, w);
      r.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, y, itsControlUIHeight);

      // Recompute RecHeight and controls inside animation play mode...
      gui.AdjustHeight();

      gui.RelayoutOnResize();

      y += h;
    }
  }

  private void HandleEventButtonAnimatePressed(TTGuiButton theButton, PointerEventData theData)
  {
    // Check the pointer count above so that if we press with 3 fingers, the other 2 will not cause
    // the recording button to trigger again during the 2+1=3 stage.
    if (itsButtonRecordAnimation.GetPointerCount() == 2)
    {
      itsData.SetRecordingAnimationStatus(TTData.eRecordingAnimationStatus.eRecordingLinear);
    }
    else
    {
      itsData.SetRecordingAnimationStatus(TTData.eRecordingAnimationStatus.eRecording);
    }
  }

  private void HandleEventButtonAnimateReleased(TTGuiButton theButton, PointerEventData theData)
  {
    // Recording stops only after every pointer has left the record button. The states refresh on
    // every release.
    if (itsButtonRecordAnimation.GetPointerCount() == 0)
    {
      itsAnimationManager.RecordAnimations(false);
      itsData.SetRecordingAnimationStatus(TTData.eRecordingAnimationStatus.eNone);
    }

    UpdateButtonStates();
  }

  private void HandleEventButtonDelteAnimationTap(object theObject, PointerEventData theData)
  {
    // Removes the last animation, then refreshes the rows and buttons.
    itsAnimationManager.DeleteLastAnimation();
    UpdateButtonStates();
  }

  private void HandleEventFinishDeletingNode()
  {
    UpdateButtonStates();
  }

  private void HandleEventAnimationAdded(System.Guid theNodeID)
  {
    // Skipped during bulk creation, because HandleEventBulkCreationComplete refreshes once at the
    // end.
    if (itsSceneGraph != null && itsSceneGraph.IsBulkCreating)
    {
      return;
    }
    UpdateButtonStates();
  }
  
  private void HandleEventBulkCreationComplete(System.Collections.Generic.List<System.Guid> theNodeIDs)
  {
    UpdateButtonStates();
  }

  private void HandleEventSelectEnd()
  {
    RefreshVisibility();
  }

  private void HandleScreenResized()
  {
    // Resizes the panel first, then lays out the rows, which read this control's rect.
    RefreshVisibility();
    RelayoutAnimations();
  }

  protected override void OnDisable()
  {
    TTScreenResizeNotifier.EventScreenResized -= HandleScreenResized;
    base.OnDisable();
  }

  private void HandleEventGuiModeChanged(bool theVacuumLayers)
  {
    // Rows and buttons are refreshed before the panel is shown or hidden for the new mode.
    UpdateButtonStates();
    RefreshVisibility();
  }

  private void HandleEventSelectionChanged(int theNumberOfSelectedObjects)
  {
    UpdateButtonStates();
  }

  private void HandleEventFavouriteSelectionChanged()
  {
    UpdateButtonStates();
  }
}
