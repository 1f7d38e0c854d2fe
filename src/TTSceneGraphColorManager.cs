/*
 * Chooses a color category for each scene-graph node from its frozen, selected, locked, favourite
 * and recording-active state and the current GUI mode. It applies the mapped color to layers and
 * to viewport cameras and raises EventNodeColorChanged for each non-null node it evaluates.
 * Initialize registers the manager with Locator and subscribes to scene-graph, data and network
 * events. Most handlers recolor immediately, but locking changes and EnqueueDirtyNodes only mark
 * work that LateUpdate performs once per frame. During batch recolors, the selected and active
 * node lists are copied into hash sets, so each node check is a set lookup. It also owns the
 * background color, pushing changes to three camera and snapshot managers and saving them to
 * settings after a half-second debounce.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Globalization;

public class TTSceneGraphColorManager : KGFObject, IInitializable, ISceneGraphColorManager
{
  /// <summary>
  /// Values are keys into itsColorByType.
  /// </summary>
  public enum ColorType
  {
    Undefined = 0,        // color not set  
    Paint = 1,            // painter tool mode
    Available = 2,        // not selected  
    Selected = 3,         // selected
    SelectedFavourite = 4,// selected favourite
    SelectedRecording = 5,// selected for recording
    Active = 6,           // recording
    Locked = 7,           // locked
    LockedActive = 8,     // locked and active
    Freezed = 9,          // freezed
    FreezedAndSelected = 10// freezed and selected
  }

  /// <summary>
  /// Eight hex digits in the layout HexToColorDecimal parses: two each for red, green, blue and
  /// alpha.
  /// </summary>
  public static string itsColorRed = "ff0000ff";
  public static string itsColorGreen = "00ff00ff";
  public static string itsColorUser = "ffd500ff";
  public static string itsColorOthers = "00b3ffff";
  public static string itsColorUniverse = "161616ff";
  public static Color itsColorPaint = Color.white;
  public static Color itsColorFreezed = new Color(0.23f, 0.617f, 0.46f);
  public static Color itsColorFreezedAndSelected = new Color(0.378f, 1, 0.75f, 1);
  public static Color itsColorAvailable = new Color(0.5f, 0.5f, 0.5f);
  public static Color itsColorSelected = Color.yellow;
  public static Color itsColorSelectedFavourite = new Color(0.6f, 1, 0);
  public static Color itsColorSelectedRecording = Color.red;
  public static Color itsColorActive = Color.white;
  public static Color itsColorLocked = new Color(0, 0.7f, 1);
  public static Color itsColorLockedActive = new Color(0.5f, 0.84f, 1);

  /// <summary>
  /// Built once from the static Color fields above; since Color is a struct, later reassigning one
  /// of those fields does not change this map. UpdateColorForNode assigns a type in every branch,
  /// so Undefined never comes from it.
  /// </summary>
  public static Dictionary<ColorType, Color> itsColorByType = new Dictionary<ColorType, Color> {
    {ColorType.Undefined, Color.magenta}, {ColorType.Paint, itsColorPaint}, {ColorType.Available, itsColorAvailable},
    {ColorType.Selected, itsColorSelected},{ColorType.SelectedFavourite, itsColorSelectedFavourite},
    {ColorType.SelectedRecording, itsColorSelectedRecording},{ColorType.Active, itsColorActive},{ColorType.Locked, itsColorLocked},
    {ColorType.LockedActive, itsColorLockedActive},{ColorType.Freezed, itsColorFreezed},{ColorType.FreezedAndSelected, itsColorFreezedAndSelected}
  };
  /// <summary>
  /// Last color passed to SetBackgroundColor; GetBackgroundColor returns it.
  /// </summary>
  private Color itsBackgroundColor = Color.black;

  private TTSceneGraph itsSceneGraph;
  private ICameraManager itsCameraManager;
  private ISceneGraphCameraManager itsSceneGraphCameraManager;
  private ISnapshotManager itsSnapShotManager;
  private TTData itsData;
  private TTNetworkClient itsNetworkClient;
  private TTGuiMenuManager itsMenuManager;

  public event Action<Guid, ColorType> EventNodeColorChanged;

  /// <summary>
  /// Debounce state: LateUpdate counts itsSaveTimer down from itsSaveDelay and persists
  /// itsPendingSaveColor when it reaches zero.
  /// </summary>
  private Color itsPendingSaveColor;
  private bool itsHasPendingSave;
  private float itsSaveTimer;
  private const float itsSaveDelay = 0.5f; // 500 milliseconds

  /// <summary>
  /// Parses two hex digits per channel at offsets 0, 2, 4 and 6 and returns channels in the 0 to
  /// 255 range, not 0 to 1. Input shorter than 8 characters makes Substring throw, and non-hex
  /// digits make byte.Parse throw.
  /// </summary>
  public static Color HexToColorDecimal(string theHexString)
  {
    float red = byte.Parse(theHexString.Substring(0, 2), NumberStyles.HexNumber);
    float green = byte.Parse(theHexString.Substring(2, 2), NumberStyles.HexNumber);
    float blue = byte.Parse(theHexString.Substring(4, 2), NumberStyles.HexNumber);
    float alpha = byte.Parse(theHexString.Substring(6, 2), NumberStyles.HexNumber);
    itsColorCache.r = red;
    itsColorCache.g = green;
    itsColorCache.b = blue;
    itsColorCache.a = alpha;
    return itsColorCache;
  }

  /// <summary>
  /// Divides every channel, alpha included, by 255; for example ff becomes 1.0 and 80 becomes about
  /// 0.502.
  /// </summary>
  public static Color HexToColorNormalized(string theHexString)
  {
    return HexToColorDecimal(theHexString) / 255.0f;
  }

  public void Initialize()
  {
    Locator.Register<ISceneGraphColorManager>(this);

    itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
    itsSceneGraph.EventNodeCreated += HandleNodeCreated;
    itsSceneGraph.EventBulkCreationComplete += HandleBulkCreationComplete;

    itsSceneGraph.EventNodeSelected += HandleEventNodeSelectionstateChanged;
    itsSceneGraph.EventNodeDeselected += HandleEventNodeSelectionstateChanged;
    itsSceneGraph.EventNodeActivated += HandleEventNodeSelectionstateChanged;
    itsSceneGraph.EventNodeDeactivated += HandleEventNodeSelectionstateChanged;

    itsCameraManager = Locator.Resolve<ICameraManager>();
    itsSceneGraphCameraManager = Locator.Resolve<ISceneGraphCameraManager>();

    // Refresh dynamic colors when lock state changes (this affects node/viewport color)
    itsSceneGraph.EventLockingChanged += HandleEventLockingChanged;

    // When freezing changes (e.g. selection/binding actions)
    itsSceneGraph.EventFreezingChanged += HandleEventFreezingChanged;

    //Recompute all colours when the user toggles “favourite-selection” mode
    itsSceneGraph.EventFavouriteSelectionChanged += HandleEventFavouriteSelectionChanged;
    itsSnapShotManager = Locator.Resolve<ISnapshotManager>();

    itsData = KGFAccessor.GetObject<TTData>();
    itsData.EventRecordingAnimationStatusChanged += HandleEventRecordAnimationChanged;
    itsData.EventGuiModeChanged += HandleModeChanged;
    itsData.EventBackgroundColorChanged += HandleEventGUIDataBackgroundColorChanged;

    itsData.EventChangeFavourites += HandleEventChangeFavourites;

    itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
    itsNetworkClient.EventReceivedMessageBackgroundColor += HandleEventBackgroundColorChanged;

    itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
  }

  /// <summary>
  /// The setting is stored without '#', which TryParseHtmlString requires, so it is prefixed here;
  /// an unparsable setting leaves the data unchanged.
  /// </summary>
  private void Start()
  {
    string aBackgroundColor = TTGlobals.GetSettingBackgroundColor();
    if (ColorUtility.TryParseHtmlString("#" + aBackgroundColor, out Color aColor))
    {
      Color aHSLA = KGFUtility.RGB_to_HSL(aColor);
      itsData.SetBackgroundColorHSLA(aHSLA, false);
    }
  }

  private void HandleModeChanged(bool theVacuumLayers)
  {
    // Animation mode forces a black camera background without touching the stored color or the
    // save timer.
    if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
    {
      itsCameraManager.SetBackgroundColor(Color.black);
      return;
    }
    // Leaving animation mode reapplies the data's color, which also restarts the save debounce.
    HandleEventGUIDataBackgroundColorChanged(false);
  }

  /// <summary>
  /// Shared by select, deselect, activate and deactivate; outside a batch the lookups are null, so
  /// the node queries the scene graph directly.
  /// </summary>
  private void HandleEventNodeSelectionstateChanged(Guid aNodeID)
  {
    TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(aNodeID);
    UpdateColorForNode(aNode);
  }

  private void HandleEventFavouriteSelectionChanged()
  {
    UpdateColorCodingColors();
  }

  private void HandleEventRecordAnimationChanged()
  {
    UpdateColorCodingColors();
  }

  /// <summary>
  /// Set by locking changes and consumed in LateUpdate, so several lock changes in one frame cause
  /// a single full recolor.
  /// </summary>
  private bool _colorCodingDirty = false;

  private void HandleEventLockingChanged()
  {
    _colorCodingDirty = true;
  }

  private void HandleEventFreezingChanged()
  {
    UpdateColorCodingColors();
  }

  private void HandleNodeCreated(Guid theNodeID)
  {
    TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(theNodeID);
    UpdateColorForNode(aNode);
  }

  /// <summary>
  /// IDs that no longer resolve to a node are skipped.
  /// </summary>
  private void HandleBulkCreationComplete(List<Guid> nodeIds)
  {
    for (int i = 0; i < nodeIds.Count; i++)
    {
      TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(nodeIds[i]);
      if (aNode != null)
      {
        UpdateColorForNode(aNode);
      }
    }
  }

  /// <summary>
  /// A union, so a node queued several times before LateUpdate is recolored once.
  /// </summary>
  public void EnqueueDirtyNodes(HashSet<TTSceneGraphNode> theNodes)
  {
    _deferredDirtyNodes.UnionWith(theNodes);
  }

  private HashSet<TTSceneGraphNode> _deferredDirtyNodes = new HashSet<TTSceneGraphNode>();
  private HashSet<TTSceneGraphNode> _selectedLookup;
  private HashSet<TTSceneGraphNode> _activeLookup;

  private void LateUpdate()
  {
    if (itsHasPendingSave)
    {
      // For example, starting at 0.5 with 0.2 s frames, the timer goes 0.3, 0.1, -0.1, so the save
      // happens on the third frame.
      itsSaveTimer -= Time.deltaTime;
      if (itsSaveTimer <= 0f)
      {
        // Lowercase RGBA hex without '#', the same format Start reads back.
        TTGlobals.SetSettingBackgroundColor(ColorUtility.ToHtmlStringRGBA(itsPendingSaveColor).ToLower());
        itsHasPendingSave = false;
      }
    }

    if (_deferredDirtyNodes.Count > 0)
    {
      // Lookups are built once for the whole dirty set and cleared afterwards, so later
      // single-node calls query live state.
      _selectedLookup = new HashSet<TTSceneGraphNode>(itsSceneGraph.GetSceneGraphNodesSelected());
      _activeLookup = new HashSet<TTSceneGraphNode>(itsSceneGraph.GetSceneGraphNodesActive());

      foreach (TTSceneGraphNode aNode in _deferredDirtyNodes)
      {
        UpdateColorForNode(aNode);
      }

      _selectedLookup = null;
      _activeLookup = null;
      _deferredDirtyNodes.Clear();
    }

    if (_colorCodingDirty)
    {
      _colorCodingDirty = false;
      UpdateColorCodingColors();
    }
  }

  /// <summary>
  /// No lookups are built here, so each node queries the scene graph.
  /// </summary>
  public void UpdateColorForNodes(HashSet<TTSceneGraphNode> theNodes)
  {
    foreach (TTSceneGraphNode aNode in theNodes)
    {
      UpdateColorForNode(aNode);
    }
  }

  /// <summary>
  /// The finally block clears the lookups even if a recolor throws, so stale sets are never used by
  /// later calls.
  /// </summary>
  public void UpdateColorCodingColors()
  {
    if (itsSceneGraph != null)
    {
      _selectedLookup = new HashSet<TTSceneGraphNode>(itsSceneGraph.GetSceneGraphNodesSelected());
      _activeLookup = new HashSet<TTSceneGraphNode>(itsSceneGraph.GetSceneGraphNodesActive());

      try
      {
        foreach (TTSceneGraphLayer aLayer in itsSceneGraph.GetSceneGraphLayers().Values)
        {
          UpdateColorForNode(aLayer);
        }
        foreach (TTSceneGraphEmpty aEmpty in itsSceneGraph.GetSceneGraphEmpties().Values)
        {
          UpdateColorForNode(aEmpty);
        }
        foreach (TTSceneGraphViewport aViewPort in itsSceneGraph.GetSceneGraphViewports().Values)
        {
          UpdateColorForNode(aViewPort);
        }
      }
      finally
      {
        _selectedLookup = null;
        _activeLookup = null;
      }
    }
  }

  /// <summary>
  /// Priority order: frozen first, then non-animation mode (Selected or Paint), then
  /// recording-active, then the lock state for unselected nodes, then selected, favourite and
  /// active states.
  /// </summary>
  public void UpdateColorForNode(TTSceneGraphNode theNode)
  {
    if (theNode == null)
    {
      return;
    }

    ColorType aColorType = ColorType.Undefined;
    // Uses the batch set when one is built; otherwise it asks the scene graph.
    bool aIsSelected = _selectedLookup != null
      ? _selectedLookup.Contains(theNode)
      : itsSceneGraph.GetSceneGraphNodesSelected().Contains(theNode);

    bool aIsAvailable = !itsSceneGraph.GetNodeIsLocked((theNode));
    bool aIsLockedActive = itsSceneGraph.GetNodeIsLockedActive(theNode);
    bool aIsFreezed = itsSceneGraph.GetNodeIsFreezed(theNode);

    if (aIsFreezed && aIsSelected)
    {
      aColorType = ColorType.FreezedAndSelected;
    }
    else if (aIsFreezed)
    {
      aColorType = ColorType.Freezed;
    }
    else if (itsData.GetGuiMode() != TTData.eGuiMode.eAnimation)
    {
      aColorType = aIsSelected ? ColorType.Selected : ColorType.Paint;
    }
    else
    {
      bool aIsRecordingActive = false;
      // Active membership counts as recording only while the recording status is not eNone.
      if (itsData.GetRecordingAnimationStatus() != TTData.eRecordingAnimationStatus.eNone)
      {
        aIsRecordingActive = _activeLookup != null ? _activeLookup.Contains(theNode) : itsSceneGraph.GetSceneGraphNodesActive().Contains(theNode);
      }

      if (aIsRecordingActive)
      {
        aColorType = ColorType.SelectedRecording;
      }
      else if (!aIsSelected)
      {
        if (aIsAvailable)
        {
          aColorType = ColorType.Available;
        }
        else if (aIsLockedActive)
        {
          aColorType = ColorType.LockedActive;
        }
        else
        {
          aColorType = ColorType.Locked;
        }
      }
      else
      {
        aColorType = ColorType.Selected;
        if (theNode.GetIsFavourite())
        {
          // A selected favourite is highlighted only if it is also favourite-selected or is the
          // root node.
          if (itsSceneGraph.GetIsFavouriteSelected(theNode) || theNode.GetIsRootNode())
          {
            aColorType = ColorType.SelectedFavourite;
          }
        }
        // Active overrides Selected and SelectedFavourite for a selected node.
        if (_activeLookup != null ? _activeLookup.Contains(theNode) : itsSceneGraph.GetSceneGraphNodesActive().Contains(theNode))
        {
          aColorType = ColorType.Active;
        }
      }
    }

    // Viewports color their camera and layers color themselves; other node types get no color
    // applied, but the event below still fires.
    if (theNode is TTSceneGraphViewport)
    {
      TTSceneGraphViewport aViewPort = (TTSceneGraphViewport)theNode;
      itsSceneGraph.GetSceneGraphCamera(aViewPort.GetCameraID()).SetColor(itsColorByType[aColorType]);
    }
    else if (theNode is TTSceneGraphLayer)
    {
      ((TTSceneGraphLayer)theNode).SetColor(itsColorByType[aColorType]);
    }

    EventNodeColorChanged?.Invoke(theNode.GetID(), aColorType);
  }

  public Color GetBackgroundColor()
  {
    return itsBackgroundColor;
  }

  /// <summary>
  /// Converts the data's HSLA color to RGB and applies it, then restarts the save timer, so rapid
  /// changes result in a single save.
  /// </summary>
  void HandleEventGUIDataBackgroundColorChanged(bool theFromNetwork = false)
  {
    Color aBackgroundColor = KGFUtility.HSL_to_RGB(itsData.GetBackgroundColorHSLA(true));

    SetBackgroundColor(aBackgroundColor);

    itsPendingSaveColor = aBackgroundColor;
    itsHasPendingSave = true;
    itsSaveTimer = itsSaveDelay;
    // A network-originated change in animation mode returns the camera to black unless the
    // background menu is open, matching HandleModeChanged.
    if (theFromNetwork && itsData.GetGuiMode() == TTData.eGuiMode.eAnimation && !itsMenuManager.GetIsBackgroundMenuOpened())
    {
      itsCameraManager.SetBackgroundColor(Color.black);
    }
  }

  /// <summary>
  /// Shared buffer that HexToColorDecimal fills and returns by value.
  /// </summary>
  private static Color itsColorCache;

  void HandleEventBackgroundColorChanged(TTNetworkMessageColor theMessageColor)
  {
    // Stores the received color in the data with the flag set to true.
    itsData.SetBackgroundColorHSLA(theMessageColor.GetColor(), true);
  }

  /// <summary>
  /// Updates the cached color and pushes it to the camera, snapshot and scene-graph camera
  /// managers.
  /// </summary>
  void SetBackgroundColor(Color theColor)
  {
    itsBackgroundColor = theColor;
    itsCameraManager.SetBackgroundColor(itsBackgroundColor);
    itsSnapShotManager.SetBackgroundColor(itsBackgroundColor);
    itsSceneGraphCameraManager.SetBackgroundColor(itsBackgroundColor);
  }

  /// <summary>
  /// Favourite changes can alter SelectedFavourite for any node, so all layers, empties and
  /// viewports are recolored.
  /// </summary>
  void HandleEventChangeFavourites()
  {
    UpdateColorCodingColors();
  }
}
