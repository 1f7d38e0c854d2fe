/*
 * Drives an inspector panel of action buttons and sliders whose visibility and interactability
 * follow the GUI mode (animation or paint), the selected scene graph nodes, favourites, and freeze
 * or lock state. OnGuiStarted resolves the shared services and subscribes to data, scene graph,
 * workspace and button events, and nearly every event only calls UpdateButtonStates, which raises
 * a dirty flag. LateUpdate then rebuilds at most once per frame: it hides and disables all
 * controls, chooses buttons by the shape of the selection, shows the transparency slider, and lays
 * out the top buttons. Button and slider handlers pass edits on to TTData, the layer manager and
 * the network client. When any favourite is selected, the favourite selection replaces the root
 * selection in most queries.
 */
using Newtonsoft.Json.Linq;
using RenderHeads.Media.AVProMovieCapture;
using System.Collections.Generic;
using PrisaVel.Contracts.Camera;
using PrisaVel.Contracts.Animation;
using PrisaVel.Ndi.Core.Commands;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class TTGuiInspectorActions : TTGuiControl
{
	/// <summary>
	/// Swapped in by ResizeSliderArea: the short sprite is used when more than two top buttons are
	/// active, the long one otherwise.
	/// </summary>
	public Sprite itsSpriteSliderLong;
	public Sprite itsSpriteSliderShort;
	public Image[] itsSliderImages;

	/// <summary>
	/// Recomputed on every rebuild in UpdateButtonStatesDefault and true when at least one
	/// favourite is selected; slider and helper methods then read the favourite selection instead
	/// of the root selection, using the value from the last rebuild.
	/// </summary>
	private bool itsUseFavourites;

	private TTData itsData;
	private TTSceneGraph itsSceneGraph;
	private TTSceneGraphLayerManager itsLayerManager;
	private TTNetworkClient itsNetworkClient;
	private TTDataStore itsDataStore;
	private IAnimationRecorder itsAnimationManager;
	private TTGuiWorkspaceTransform itsGuiWorkspaceTransform;
	private TTGuiDeckItems itsGuiDeckItems;

	public TTGuiMenuManager itsPanelTop;
	public GameObject itsIconRewind;
	public GameObject itsIconTransparency;

	/// <summary>
	/// Both positions are Vector3.zero until ResizeSliderArea first computes them; the label
	/// variant sits 15 units higher to leave room for the button label.
	/// </summary>
	private Vector3 itsIconPosition;
	private Vector3 itsIconPositionIncButtonLabel;

	public GameObject itsLabelRewindBackground;
	public GameObject itsLabelTransparencyBackground;

	public TTGuiButton itsButtonErasor;
	public TTGuiButton itsButtonAim;
	public TTGuiButton itsButtonCut;
	public TTGuiButton itsButtonEditLayer;
	public TTGuiButton itsButtonGroupNodeds;
	public TTGuiButton itsButtonUngroupNodes;
	public TTGuiButton itsButtonDeleteNode;
	public TTGuiButton itsButtonDuplicateNode;
	public TTGuiButton itsButtonFlipNode;
	public TTGuiButton itsButtonFavouriteTrue;
	public TTGuiButton itsButtonFavouriteFalse;

	public RectTransform itsButtonsTop;
	public RectTransform itsSliderLineTop;
	public RectTransform itsSliderArea;
	/// <summary>
	/// Rebuilt on each UpdateTopButtonsSizes call; the count left from the previous call decides
	/// whether the slider area must be resized.
	/// </summary>
	private List<TTGuiButton> itsActiveButtons = new List<TTGuiButton>();
	/// <summary>
	/// Shared evenly among the active top buttons, so 432 with three buttons gives each one 144
	/// units.
	/// </summary>
	public float itsTotalButtonHeight = 432;

	public TTGuiSlider itsSliderTransparency;
	public TTGuiControl itsSliderTransparencyRectTransform;

	public TTGuiSliderMulti itsSliderTransparencyMulti;
	public TTGuiControl itsSliderTransparencyMultiRectTransform;

	public TTGuiSlider itsSliderRewind;
	public TTGuiControl itsSliderRewindRectTransform;

	public TTGuiInspectorDecks itsInspectorDecks;

	/// <summary>
	/// OnDisable releases both transparency sliders with this pointer data when it is set; every
	/// rebuild clears it.
	/// </summary>
	private PointerEventData itsSliderData;

	/// <summary>
	/// Lets many events in one frame collapse into a single rebuild in LateUpdate.
	/// </summary>
	private bool _buttonStateDirty;
	/// <summary>
	/// Built in OnGuiStarted from the eraser start and end callbacks and the eraser button; reset
	/// whenever the GUI mode changes.
	/// </summary>
	private ShiftToggle _eraserToggle;

	public enum eSliderType
	{
		eDefault,
		eAnimation
	}

	/// <summary>
	/// Services must be resolved before anything subscribes to them or the eraser toggle binds to
	/// itsData methods; the method ends by marking state dirty so the first LateUpdate builds the
	/// panel.
	/// </summary>
	public override void OnGuiStarted()
	{
		base.OnGuiStarted();

		itsData = KGFAccessor.GetObject<TTData>();
		_eraserToggle = new ShiftToggle(itsData.SetEraserStart, itsData.SetEraserEnd, itsButtonErasor);
		itsData.EventGuiModeChanged += HandleEventGuiModeChanged;
		itsData.EventFinishDeletingNode += HandleEventFinishDeletingNode;
		itsData.EventRecordingAnimationStatusChanged += HandleEventRecordAnimationStatusChanged;
		itsData.EventChangeDeckItems += HandleEventDeckItemsChanged;
		itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
		itsDataStore = KGFAccessor.GetObject<TTDataStore>();
		itsSceneGraph.EventSelectionChanged += HandleEventSelectionChanged;
		itsSceneGraph.EventFreezingChanged += HandleEventFreezingChanged;
		itsSceneGraph.EventLockingChanged += HandleEventLockingChanged;
		itsSceneGraph.EventFavouriteSelectionChanged += HandleEventFavouriteSelectionChanged;
		itsLayerManager = KGFAccessor.GetObject<TTSceneGraphLayerManager>();
		itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
		itsCameraManager = Locator.Resolve<ICameraManager>();
		itsAnimationManager = Locator.Resolve<IAnimationRecorder>();
		itsGuiWorkspaceTransform = KGFAccessor.GetObject<TTGuiWorkspaceTransform>();
		itsGuiWorkspaceTransform.EventPointerDown += HandleEventGuiWorkspacePointerDown;
		itsGuiWorkspaceTransform.EventPointerUp += HandleEventGuiWorkspacePointerUp;
		itsGuiDeckItems = KGFAccessor.GetObject<TTGuiDeckItems>();

		itsButtonEditLayer.EventTap += HandleEventButtonEditLayer;
		itsButtonGroupNodeds.EventTap += HandleEventButtonAM_GroupLayersReleased;
		itsButtonUngroupNodes.EventTap += HandleEventButtonAM_UnGroupLayersReleased;
		itsButtonDeleteNode.EventTap += HandleEventButtonAM_DeleteLayerReleased;
		itsButtonDuplicateNode.EventTap += HandleEventButtonAM_DuplicateLayerReleased;
		itsButtonFavouriteTrue.EventTap += HandleEventButtonAnimationFavoriteTrue;
		itsButtonFavouriteFalse.EventTap += HandleEventButtonAnimationFavoriteFalse;
		itsSliderTransparency.EventValueChanged += HandleEventSliderTransparencyValueChanged;
		// Both transparency sliders share one handler, which uses the selection count to decide
		// which slider to read.
		itsSliderTransparencyMulti.EventValueChanged += HandleEventSliderTransparencyValueChanged;
		itsSliderRewind.EventValueChanged += HandleEventSliderRewindValueChanged;

		itsButtonErasor.EventPressed += HandleEventButtonEraserPressed;
		itsButtonErasor.EventReleased += HandleEventButtonEraserReleased;

		UpdateButtonStates();
	}

	private void HandleEventFinishDeletingNode()
	{
		UpdateButtonStates();
	}

	private void HandleEventRecordAnimationStatusChanged()
	{
		UpdateButtonStates();
	}

	/// <summary>
	/// Pro settings change which buttons may appear, so only a rebuild is needed; the label setting
	/// also moves the slider icons before the rebuild.
	/// </summary>
	protected override void HandleSettingChanged(TTSetting theSetting)
	{
		base.HandleSettingChanged(theSetting);
		if (theSetting == TTSetting.IsPro || theSetting == TTSetting.PurchasedPro)
		{
			UpdateButtonStates();
		}
		else if (theSetting == TTSetting.ShowButtonLabels)
		{
			AdaptIconPositions();
			UpdateButtonStates();
		}
	}

	/// <summary>
	/// Chooses between the two positions cached by ResizeSliderArea, so a call before the first
	/// resize places the icons at the origin.
	/// </summary>
	private void AdaptIconPositions()
	{
		if (TTGlobals.GetSetting(TTSetting.ShowButtonLabels, false))
		{
			itsIconRewind.transform.localPosition = itsIconPositionIncButtonLabel;
			itsIconTransparency.transform.localPosition = itsIconPositionIncButtonLabel;
		}
		else
		{
			itsIconRewind.transform.localPosition = itsIconPosition;
			itsIconTransparency.transform.localPosition = itsIconPosition;
		}
	}

	/// <summary>
	/// Resetting the eraser toggle keeps a held eraser state from carrying into the new mode; the
	/// rewind slider is re-evaluated at once, since the LateUpdate rebuild never touches it.
	/// </summary>
	private void HandleEventGuiModeChanged(bool theVacuumLayers)
	{
		_eraserToggle.Reset();
		UpdateButtonStates();
		ActivateSlidersRewind();
	}

	private void HandleEventSelectionChanged(int theNumberOfSelectedObjects)
	{
		UpdateButtonStates();
	}

	private void HandleEventFreezingChanged()
	{
		UpdateButtonStates();
	}

	private void HandleEventLockingChanged()
	{
		UpdateButtonStates();
	}

	private void HandleEventFavouriteSelectionChanged()
	{
		UpdateButtonStates();
	}

	private void HandleEventDeckItemsChanged()
	{
		UpdateButtonStates();
	}

	/// <summary>
	/// Compares only x: GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so
	/// corners 0 and 3 give the left and right edges, and y is ignored. The null camera converts
	/// world coordinates as screen space, which fits an overlay canvas. Inequalities are strict, so
	/// a pointer exactly on an edge counts as outside.
	/// </summary>
	private bool GetIsPointerInSlider(PointerEventData theData, TTGuiControl theControl)
	{
		Vector3[] anUIRectVertices = new Vector3[4];
		theControl.GetRectTransform().GetWorldCorners(anUIRectVertices);

		Vector2[] anUIRectVerticesScreen = new Vector2[4];
		anUIRectVerticesScreen[0] = RectTransformUtility.WorldToScreenPoint(null, anUIRectVertices[0]);
		anUIRectVerticesScreen[1] = RectTransformUtility.WorldToScreenPoint(null, anUIRectVertices[1]);
		anUIRectVerticesScreen[2] = RectTransformUtility.WorldToScreenPoint(null, anUIRectVertices[2]);
		anUIRectVerticesScreen[3] = RectTransformUtility.WorldToScreenPoint(null, anUIRectVertices[3]);

		Vector2 aScreenPosition = theData.position;
		return aScreenPosition.x < anUIRectVerticesScreen[3].x && aScreenPosition.x > anUIRectVerticesScreen[0].x;
	}

	/// <summary>
	/// Sends a pointer-up to both transparency sliders so a drag held while the panel is disabled
	/// ends, then drops the data so this happens only once.
	/// </summary>
	private void OnDisable()
	{
		if (itsSliderData != null)
		{
			itsSliderTransparency.OnPointerUp(itsSliderData);
			itsSliderTransparencyMulti.OnPointerUp(itsSliderData);
			itsSliderData = null;
		}
	}

	/// <summary>
	/// Reads the previous count before clearing the list. In animation mode with deck items
	/// selected the deck buttons fill the strip; otherwise delete, at most one of edit, group or
	/// ungroup (first visible wins), and duplicate with pro. Example: pro, edit visible, no deck
	/// items gives delete, edit and duplicate, three buttons of 144 each, with the second inset 144
	/// from the top.
	/// </summary>
	private void UpdateTopButtonsSizes()
	{
		int aNumberOfActiveButtons = itsActiveButtons.Count;
		itsActiveButtons.Clear();

		// Relies on UpdateButtonStatesDefault having already set activeInHierarchy on the edit,
		// group and ungroup buttons.
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			if (itsGuiDeckItems.GetDeckItemsSelected().Count > 0)
			{
				itsActiveButtons.Add(itsInspectorDecks.itsButtonDelete);
				itsActiveButtons.Add(itsInspectorDecks.itsButtonShare);
				itsActiveButtons.Add(itsInspectorDecks.itsButtonInsert);
			}
			else
			{
				itsActiveButtons.Add(itsButtonDeleteNode);
				if (itsButtonEditLayer.gameObject.activeInHierarchy)
				{
					itsActiveButtons.Add(itsButtonEditLayer);
				}
				else if (itsButtonGroupNodeds.gameObject.activeInHierarchy)
				{
					itsActiveButtons.Add(itsButtonGroupNodeds);
				}
				else if (itsButtonUngroupNodes.gameObject.activeInHierarchy)
				{
					itsActiveButtons.Add(itsButtonUngroupNodes);
				}
				if (TTProductIdentity.HasProEntitlement)
				{
					itsActiveButtons.Add(itsButtonDuplicateNode);
				}
			}
		}
		else if (itsData.GetGuiMode() == TTData.eGuiMode.ePaint)
		{
			if (TTProductIdentity.HasProEntitlement)
			{
				itsActiveButtons.Add(itsButtonAim);
			}
			itsActiveButtons.Add(itsButtonErasor);
		}

		float aTotalHeight = itsTotalButtonHeight;
		float aButtonCount = itsActiveButtons.Count;

		// With no active buttons the quotient is infinite, and the loop below then has nothing to
		// size.
		float aButtonHeight = aTotalHeight / aButtonCount;

		int i = 0;
		foreach (TTGuiButton aButton in itsActiveButtons)
		{
			aButton.GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, i * aButtonHeight, aButtonHeight);
			if (aButton.itsLegendeText)
			{
				// Legend text is anchored to the button bottom with height half the button minus
				// 10, e.g. 144 / 2 - 10 = 62.
				aButton.itsLegendeText.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 0, aButtonHeight / 2 - 10);
			}
			i++;
		}

		// Resizes only when the count changes; the list starts empty, so the first build with any
		// buttons always resizes.
		if (aNumberOfActiveButtons != itsActiveButtons.Count)
		{
			ResizeSliderArea();
		}
	}

	/// <summary>
	/// Splits the panel into the top button strip and the slider area beneath it. Example: a panel
	/// 1000 high with 432 for buttons puts the 2-unit divider at 431, and the slider area starts at
	/// 433 with height 567.
	/// </summary>
	private void ResizeSliderArea()
	{
		float aSliderAreaHeight;

		aSliderAreaHeight = GetRectTransform().rect.height - itsTotalButtonHeight;

		itsButtonsTop.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, itsTotalButtonHeight);
		itsSliderLineTop.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, itsTotalButtonHeight - 1, 2);
		itsSliderArea.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, itsTotalButtonHeight + 1, aSliderAreaHeight - 1);

		// Icon positions are cached from the new slider area center, so they are only refreshed
		// when the button count changes.
		itsIconPosition = itsSliderArea.rect.center;
		itsIconPositionIncButtonLabel = itsIconPosition;
		itsIconPositionIncButtonLabel.y += 15;

		AdaptIconPositions();

		if (itsActiveButtons.Count > 2)
		{
			foreach (Image aSliderImage in itsSliderImages)
			{
				aSliderImage.sprite = null;
				aSliderImage.sprite = itsSpriteSliderShort;
			}
		}
		else
		{
			foreach (Image aSliderImage in itsSliderImages)
			{
				aSliderImage.sprite = null;
				aSliderImage.sprite = itsSpriteSliderLong;
			}
		}
	}

	/// <summary>
	/// Only in animation mode; leaves both sliders hidden (DeactivateAllButtons hid them) when
	/// nothing is selected, anything selected is frozen or locked, or deck items are selected.
	/// Frozen and locked counts come from the whole selection even when favourites are in use.
	/// </summary>
	private void ActivateSlidersTransparency()
	{
		if (itsData != null && itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			List<TTSceneGraphNode> aNodes = itsSceneGraph.GetSceneGraphRootNodesSelected();
			int aFreezedNodes = itsSceneGraph.GetCountOfFreezedSelectedNodes();
			int aLockedNodes = itsSceneGraph.GetCountOfLockedSelectedNodes();
			if (itsUseFavourites)
			{
				aNodes = itsSceneGraph.GetFavouritesSelected();
			}
			if (aNodes.Count == 0 || aFreezedNodes != 0 || aLockedNodes != 0)
			{
				return;
			}
			if (itsGuiDeckItems.GetDeckItemsSelected().Count > 0)
			{
				return;
			}

			bool aMultiple = false;
			if (aNodes.Count > 1)
			{
				aMultiple = true;
			}
			if (!aMultiple)
			{
				// One node: the single slider shows that node's local alpha.
				TTSceneGraphNode aSGNode = aNodes[0];
				ActivateControl(itsSliderTransparencyRectTransform, true, true);
				float aLocalAlpha = aSGNode.GetAlphaLocal();
				itsSliderTransparency.SetValue(aLocalAlpha, false);
			}
			else
			{
				ActivateControl(itsSliderTransparencyMultiRectTransform, true, true);
				// Several nodes: the multi slider is cleared and refilled with one value per node
				// ID, which the value-changed handler later reads back by the same IDs.
				itsSliderTransparencyMulti.RemoveAllValues();
				float aLocalAlphaMult = 0;
				foreach (TTSceneGraphNode aNode in aNodes)
				{
					float aNodeLocalAlpha = aNode.GetAlphaLocal();
					itsSliderTransparencyMulti.InitValue(aNode.GetID(), aNodeLocalAlpha);
					aLocalAlphaMult += aNodeLocalAlpha;
				}
			}
		}
	}

	/// <summary>
	/// Always hides the rewind slider first and shows it again only in paint mode. The target layer
	/// is the first selected node (or favourite) cast to a layer, which is null for any other node
	/// type, or the current layer when nothing is selected.
	/// </summary>
	private void ActivateSlidersRewind()
	{
		ActivateControl(itsSliderRewindRectTransform, false, false);

		if (itsData != null)
		{
			if (itsData.GetGuiMode() == TTData.eGuiMode.ePaint)
			{
				List<TTSceneGraphNode> aNodes = itsSceneGraph.GetSceneGraphRootNodesSelected();
				if (itsUseFavourites)
				{
					aNodes = itsSceneGraph.GetFavouritesSelected();
				}

				TTSceneGraphLayer aCurrentLayer = null;
				if (aNodes.Count > 0)
				{
					aCurrentLayer = aNodes[0] as TTSceneGraphLayer;
				}
				else
				{
					aCurrentLayer = itsSceneGraph.GetSceneGraphLayer(itsData.GetCurrentLayerID());
				}
				if (itsGuiDeckItems.GetDeckItemsSelected().Count > 0)
				{
					return;
				}
				if (aCurrentLayer == null)
				{
					return;
				}
				if (aCurrentLayer.GetHasNonEraserContent() == false)
				{
					return; // We don't have any data at all so the slider should not be shown
				}
				ActivateControl(itsSliderRewindRectTransform, true, true);
				// Starts at 1 so the full drawing is shown each time the slider appears.
				itsSliderRewind.SetValue(1, false);
			}
		}
	}

	/// <summary>
	/// Hides every control and then shows the given one as interactable.
	/// </summary>
	private void DeactivateAllBut(TTGuiControl theControl)
	{
		DeactivateAllButtons();
		ActivateControl(theControl, true, true);
	}

	/// <summary>
	/// Defers the work to LateUpdate instead of rebuilding per event.
	/// </summary>
	private void UpdateButtonStates()
	{
		_buttonStateDirty = true;
	}

	/// <summary>
	/// The order matters: controls are hidden and disabled first so the rebuild only has to turn on
	/// what the current selection allows.
	/// </summary>
	private void LateUpdate()
	{
		if (_buttonStateDirty)
		{
			DeactivateAllButtons();
			MakeAllButtonsInteractable(false);
			UpdateButtonStatesDefault();
			_buttonStateDirty = false;
		}
	}

	/// <summary>
	/// Returns with every control hidden if no data store was resolved.
	/// </summary>
	private void UpdateButtonStatesDefault()
	{
		itsSliderData = null;
		if (itsDataStore == null)
		{
			return;
		}
		int aItemInFavourites = itsSceneGraph.GetFavouritesSelected().Count;

		itsUseFavourites = false;
		if (aItemInFavourites != 0)
		{
			itsUseFavourites = true;
		}

		// Each typed list is swapped for its favourite counterpart when favourites are in use.
		List<TTSceneGraphLayer> aRootLayers = itsSceneGraph.GetSceneGraphRootLayersSelected();
		if (itsUseFavourites)
		{
			aRootLayers = itsSceneGraph.GetSceneGraphFavouriteLayersSelected();
		}

		List<TTSceneGraphViewport> aRootViewports = itsSceneGraph.GetSceneGraphRootViewportsSelected();
		if (itsUseFavourites)
		{
			aRootViewports = itsSceneGraph.GetSceneGraphFavouriteViewportsSelected();
		}

		List<TTSceneGraphEmpty> aRootEmpties = itsSceneGraph.GetSceneGraphRootEmptiesSelected();
		if (itsUseFavourites)
		{
			aRootEmpties = itsSceneGraph.GetSceneGraphFavouriteEmptiesSelected();
		}

		// The root total decides which case applies below; frozen and locked counts are taken from
		// the selection regardless of favourites.
		int aRootNodes = aRootLayers.Count + aRootViewports.Count + aRootEmpties.Count;
		int aFreezedNodes = itsSceneGraph.GetCountOfFreezedSelectedNodes();
		int aLockedNodes = itsSceneGraph.GetCountOfLockedSelectedNodes();

		bool aLayersSelected = aRootLayers.Count != 0;
		bool aViewportsSelected = aRootViewports.Count != 0;
		bool aGroupsSelected = aRootEmpties.Count != 0;

		// Nothing selected, or anything frozen or locked: placeholder buttons are shown disabled.
		// The later branches require no frozen or locked nodes, so they never run in this case.
		if (aRootNodes == 0 || aFreezedNodes > 0 || aLockedNodes > 0)
		{
			MakeAllButtonsInteractable(false);
			ActivateButtonsForNothing();
		}

		// With one node, the type is checked as layer, then viewport, then group.
		if (aRootNodes == 1 && aFreezedNodes == 0 && aLockedNodes == 0)
		{
			if (aLayersSelected)
			{
				ActivateButtonsForOneLayer();
			}
			else if (aViewportsSelected)
			{
				ActivateButtonsForOneViewport();
			}
			else if (aGroupsSelected)
			{
				ActivateButtonsForOneGroup();
			}
		}
		else if (aRootNodes > 1 && aFreezedNodes == 0 && aLockedNodes == 0)
		{

			// Several nodes pick a case by which types are present; e.g. two layers and a viewport
			// land in ActivateButtonsForLayersViewports, showing the group button disabled.
			if (aLayersSelected && aViewportsSelected && aGroupsSelected)
			{
				ActivateButtonsForLayersViewportsAndGroups();
			}
			else if (aLayersSelected && aViewportsSelected)
			{
				ActivateButtonsForLayersViewports();
			}
			else if (aLayersSelected && aGroupsSelected)
			{
				ActivateButtonsForLayersGroups();
			}
			else if (aViewportsSelected && aGroupsSelected)
			{
				ActivateButtonsForViewportGroups();
			}
			else if (aLayersSelected)
			{
				ActivateButtonsForLayers();
			}
			else if (aViewportsSelected)
			{
				ActivateButtonsForViewports();
			}
			else if (aGroupsSelected)
			{
				ActivateButtonsForGroups();
			}
		}

		// Hides both favourite buttons, which also undoes the favourite button shown by
		// ActivateButtonsForNothing.
		ActivateButtonFavourite();
		ActivateSlidersTransparency();

		// Animation mode without favourites shows the transparency icon and hides the rewind icon.
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation && !itsUseFavourites)
		{
			itsIconRewind.SetActive(false);
			itsLabelRewindBackground.SetActive(false);
			itsLabelTransparencyBackground.SetActive(TTGlobals.GetSetting(TTSetting.ShowButtonLabels, false));
			itsIconTransparency.SetActive(true);

			// While a pointer is on the workspace with nodes selected, or anything is frozen or
			// locked, edit shows disabled and group and ungroup are hidden;
			// HandleEventGuiWorkspacePointerUp triggers a rebuild once the last pointer lifts.
			if ((itsGuiWorkspaceTransform.GetPointerCount() > 0 && aRootNodes > 0) || (aFreezedNodes > 0 || aLockedNodes > 0))
			{
				ActivateControl(itsButtonEditLayer, true, false);
				itsButtonGroupNodeds.gameObject.SetActive(false);
				itsButtonUngroupNodes.gameObject.SetActive(false);
			}
			else
			{
				itsButtonEditLayer.gameObject.SetActive(true);
				// Edit is enabled only for exactly one selected layer, shown disabled for no
				// selection, and hidden for any other selection.
				if (aRootNodes == 1 && aLayersSelected)
				{
					ActivateControl(itsButtonEditLayer, true, true);
				}
				else if (aRootNodes == 0)
				{
					ActivateControl(itsButtonEditLayer, true, false);
				}
				else
				{
					itsButtonEditLayer.gameObject.SetActive(false);
				}
			}
		}
		else if (itsData.GetGuiMode() == TTData.eGuiMode.ePaint || itsUseFavourites)
		{
			if (!TTProductIdentity.HasProEntitlement)
			{
				ActivateControl(itsButtonCut, false, false);
				ActivateControl(itsButtonErasor, true, true);
				ActivateControl(itsButtonAim, false, false);
			}
			else
			{
				ActivateControl(itsButtonCut, false, false);
				ActivateControl(itsButtonErasor, true, true);
				ActivateControl(itsButtonAim, true, true);
			}

			itsLabelRewindBackground.SetActive(TTGlobals.GetSetting(TTSetting.ShowButtonLabels, false));
			itsIconRewind.SetActive(true);

			itsLabelTransparencyBackground.SetActive(false);
			itsIconTransparency.SetActive(false);

			itsButtonEditLayer.gameObject.SetActive(false);
			itsButtonGroupNodeds.gameObject.SetActive(false);
			itsButtonUngroupNodes.gameObject.SetActive(false);
			itsButtonDeleteNode.gameObject.SetActive(false);
		}

		// Layout runs last because it reads which of the edit, group and ungroup buttons ended up
		// visible.
		UpdateTopButtonsSizes();
	}

	/// <summary>
	/// SetActive is called only when activeInHierarchy differs, comparing against the hierarchy
	/// state rather than the object's own flag; interactability is applied every time.
	/// </summary>
	private void ActivateControl(TTGuiControl theControl, bool theActive, bool theInteractable)
	{
		if (theControl.gameObject.activeInHierarchy != theActive)
		{
			theControl.gameObject.SetActive(theActive);
		}
		theControl.SetInteractable(theInteractable);
	}

	/// <summary>
	/// Without pro the control is forced inactive whatever theActive is.
	/// </summary>
	private void ActivateControlExceptInSimpleMode(TTGuiControl theControl, bool theActive, bool theInteractable)
	{
		ActivateControl(theControl, TTProductIdentity.HasProEntitlement & theActive, theInteractable);
	}

	/// <summary>
	/// The rewind slider is not in this list; ActivateSlidersRewind hides and shows it by itself.
	/// </summary>
	private void DeactivateAllButtons()
	{
		ActivateControl(itsButtonEditLayer, false, false);
		ActivateControl(itsButtonGroupNodeds, false, false);
		ActivateControl(itsButtonUngroupNodes, false, false);
		ActivateControl(itsButtonDeleteNode, false, false);
		ActivateControl(itsButtonDuplicateNode, false, false);
		ActivateControl(itsButtonErasor, false, false);
		ActivateControl(itsButtonAim, false, false);
		ActivateControl(itsButtonCut, false, false);
		ActivateControl(itsButtonFavouriteTrue, false, false);
		ActivateControl(itsButtonFavouriteFalse, false, false);
		ActivateControl(itsSliderTransparencyRectTransform, false, false);
		ActivateControl(itsSliderTransparencyMultiRectTransform, false, false);
	}

	private void MakeAllButtonsInteractable(bool theInteractable)
	{
		itsButtonEditLayer.SetInteractable(theInteractable);
		itsButtonGroupNodeds.SetInteractable(theInteractable);
		itsButtonUngroupNodes.SetInteractable(theInteractable);
		itsButtonDeleteNode.SetInteractable(theInteractable);
		itsButtonDuplicateNode.SetInteractable(theInteractable);
		itsButtonErasor.SetInteractable(theInteractable);
		itsButtonAim.SetInteractable(theInteractable);
		itsButtonCut.SetInteractable(theInteractable);
		itsButtonFavouriteTrue.SetInteractable(theInteractable);
		itsButtonFavouriteFalse.SetInteractable(theInteractable);
		itsSliderTransparencyRectTransform.SetInteractable(theInteractable);
		itsSliderTransparencyMultiRectTransform.SetInteractable(theInteractable);
		itsSliderRewindRectTransform.SetInteractable(theInteractable);
	}

	/// <summary>
	/// Buttons appear disabled rather than hidden, so the top strip keeps its buttons when nothing
	/// can be acted on.
	/// </summary>
	private void ActivateButtonsForNothing()
	{
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			ActivateControlExceptInSimpleMode(itsButtonDuplicateNode, true, false);
			ActivateControl(itsButtonDeleteNode, true, false);
		}
		ActivateControl(itsButtonFavouriteTrue, true, false);
		ActivateControl(itsButtonEditLayer, true, false);
	}

	private void ActivateButtonFavourite()
	{
		ActivateControl(itsButtonFavouriteTrue, false, false);
		ActivateControl(itsButtonFavouriteFalse, false, false);
	}

	/// <summary>
	/// Collects the nodes of every selected root, or favourite, that hold at least one animation,
	/// by merging the per-root results.
	/// </summary>
	private List<TTSceneGraphAnimations> GetAnimationNodesInSelectedRootNodesAndChildren()
	{
		List<TTSceneGraphAnimations> aRecordedNodes = new List<TTSceneGraphAnimations>();
		List<TTSceneGraphNode> aRootNodesSelected = itsSceneGraph.GetSceneGraphRootNodesSelected();
		if (itsUseFavourites)
		{
			aRootNodesSelected = itsSceneGraph.GetFavouritesSelected();
		}
		foreach (TTSceneGraphNode aRootNode in aRootNodesSelected)
		{
			aRecordedNodes.AddRange(GetAnimationNodesInSelectedRootNodeAndChildren(aRootNode));
		}
		return aRecordedNodes;
	}

	/// <summary>
	/// Keeps only the selected roots, or favourites, whose tree holds at least one recorded
	/// animation.
	/// </summary>
	private List<TTSceneGraphNode> GetSelectedRootNodesWithAnimationsInTree()
	{
		List<TTSceneGraphNode> aNodes = new List<TTSceneGraphNode>();
		List<TTSceneGraphNode> aRootNodesSelected = itsSceneGraph.GetSceneGraphRootNodesSelected();
		if (itsUseFavourites)
		{
			aRootNodesSelected = itsSceneGraph.GetFavouritesSelected();
		}
		foreach (TTSceneGraphNode aRootNode in aRootNodesSelected)
		{
			List<TTSceneGraphAnimations> aRecordedNodes = GetAnimationNodesInSelectedRootNodeAndChildren(aRootNode);
			if (aRecordedNodes.Count != 0)
			{
				aNodes.Add(aRootNode);
			}
		}
		return aNodes;
	}

	/// <summary>
	/// GetChildrenOfType fills the list with animation nodes under the given root; only those with
	/// a non-empty animation list are kept.
	/// </summary>
	private List<TTSceneGraphAnimations> GetAnimationNodesInSelectedRootNodeAndChildren(TTSceneGraphNode theSelectedRootNode)
	{
		List<TTSceneGraphAnimations> aRecordedNodes = new List<TTSceneGraphAnimations>();

		List<TTSceneGraphNode> aTTAnimationsOfSelectedRootNode = new List<TTSceneGraphNode>();
		itsSceneGraph.GetChildrenOfType<TTSceneGraphAnimations>(theSelectedRootNode, aTTAnimationsOfSelectedRootNode);
		foreach (TTSceneGraphAnimations aTTAnimations in aTTAnimationsOfSelectedRootNode)
		{
			if (aTTAnimations.GetAnimations().Count != 0)
			{
				aRecordedNodes.Add(aTTAnimations);
			}
		}

		return aRecordedNodes;
	}

	/// <summary>
	/// Checks only each root's own animations node, not its children.
	/// </summary>
	private List<TTSceneGraphAnimations> GetAnimationNodesInSelectedRootNodes()
	{
		List<TTSceneGraphAnimations> aRecordedNodes = new List<TTSceneGraphAnimations>();

		List<TTSceneGraphNode> aAllRootsSelected = itsSceneGraph.GetSceneGraphRootNodesSelected();
		if (itsUseFavourites)
		{
			aAllRootsSelected = itsSceneGraph.GetFavouritesSelected();
		}
		foreach (TTSceneGraphNode aNode in aAllRootsSelected)
		{
			TTSceneGraphAnimations aTTAnimations = aNode.GetNodeAnimations();
			if (aTTAnimations.GetAnimations().Count != 0)
			{
				aRecordedNodes.Add(aTTAnimations);
			}
		}

		return aRecordedNodes;
	}

	/// <summary>
	/// A single group enables ungroup, plus delete and duplicate in animation mode.
	/// </summary>
	private void ActivateButtonsForOneGroup()
	{
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			ActivateControlExceptInSimpleMode(itsButtonDuplicateNode, true, true);
			ActivateControl(itsButtonDeleteNode, true, true);
		}
		ActivateControl(itsButtonUngroupNodes, true, true);
	}

	private void ActivateButtonsForOneLayer()
	{
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			ActivateControlExceptInSimpleMode(itsButtonDuplicateNode, true, true);
			ActivateControl(itsButtonDeleteNode, true, true);
		}
	}

	private void ActivateButtonsForOneViewport()
	{
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			ActivateControlExceptInSimpleMode(itsButtonDuplicateNode, true, false);
			ActivateControl(itsButtonDeleteNode, true, false);
			ActivateControl(itsButtonEditLayer, true, false);
		}
	}

	/// <summary>
	/// Any mix that includes viewports shows delete, duplicate and edit disabled in animation mode.
	/// </summary>
	private void ActivateButtonsForLayersViewportsAndGroups()
	{
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			ActivateControlExceptInSimpleMode(itsButtonDuplicateNode, true, false);
			ActivateControl(itsButtonDeleteNode, true, false);
			ActivateControl(itsButtonEditLayer, true, false);
		}
		ActivateControl(itsButtonGroupNodeds, true, false);
	}

	private void ActivateButtonsForLayersViewports()
	{
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			ActivateControlExceptInSimpleMode(itsButtonDuplicateNode, true, false);
			ActivateControl(itsButtonDeleteNode, true, false);
			ActivateControl(itsButtonEditLayer, true, false);
		}
		ActivateControl(itsButtonGroupNodeds, true, false);
	}

	/// <summary>
	/// Layer and group mixes, with no viewports, enable delete, duplicate and grouping.
	/// </summary>
	private void ActivateButtonsForLayersGroups()
	{
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			ActivateControlExceptInSimpleMode(itsButtonDuplicateNode, true, true);
			ActivateControl(itsButtonDeleteNode, true, true);
		}
		ActivateControl(itsButtonGroupNodeds, true, true);
	}

	/// <summary>
	/// Grouping stays enabled here even though delete and duplicate are shown disabled.
	/// </summary>
	private void ActivateButtonsForViewportGroups()
	{
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			ActivateControlExceptInSimpleMode(itsButtonDuplicateNode, true, false);
			ActivateControl(itsButtonDeleteNode, true, false);
			ActivateControl(itsButtonEditLayer, true, false);
		}
		ActivateControl(itsButtonGroupNodeds, true, true);
	}

	private void ActivateButtonsForLayers()
	{
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			ActivateControlExceptInSimpleMode(itsButtonDuplicateNode, true, true);
			ActivateControl(itsButtonDeleteNode, true, true);
		}
		ActivateControl(itsButtonGroupNodeds, true, true);
	}

	private void ActivateButtonsForViewports()
	{
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			ActivateControlExceptInSimpleMode(itsButtonDuplicateNode, true, false);
			ActivateControl(itsButtonDeleteNode, true, false);
			ActivateControl(itsButtonEditLayer, true, false);
		}
		ActivateControl(itsButtonGroupNodeds, true, false);
	}

	private void ActivateButtonsForGroups()
	{
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation)
		{
			ActivateControlExceptInSimpleMode(itsButtonDuplicateNode, true, true);
			ActivateControl(itsButtonDeleteNode, true, true);
		}
		ActivateControl(itsButtonGroupNodeds, true, true);
	}

	private void HandleEventButtonAssignDisplayReleased(object theObject, PointerEventData theData)
	{
		itsPanelTop.CloseAll();
	}

	/// <summary>
	/// Puts the node into edit first, then switches to paint mode, which raises the mode change
	/// that resets this panel.
	/// </summary>
	private void HandleEventButtonEditLayer(object theObject, PointerEventData theData)
	{
		itsData.NodeEdit(true);
		itsData.SetGuiMode(TTData.eGuiMode.ePaint, true);
	}

	/// <summary>
	/// Runs in every mode while not zooming or aiming; ActivateSlidersRewind itself only shows the
	/// slider in paint mode.
	/// </summary>
	private void HandleEventGuiWorkspacePointerDown(PointerEventData theData)
	{
		if (!itsData.GetZoomActive() && !itsData.GetAimingActive())
		{
			ActivateSlidersRewind();
		}
	}

	private void HandleEventGuiWorkspacePointerUp(PointerEventData theData)
	{
		if (!itsData.GetZoomActive() && !itsData.GetAimingActive() && itsData.GetGuiMode() == TTData.eGuiMode.ePaint)
		{
			ActivateSlidersRewind();
		}
		// Outside paint mode, lifting the last pointer triggers a rebuild so the edit button
		// leaves its touch-time state.
		if (itsGuiWorkspaceTransform.GetPointerCount() == 0 && itsData.GetGuiMode() != TTData.eGuiMode.ePaint)
		{
			UpdateButtonStates();
		}
	}

	private void HandleEventButtonAM_GroupLayersReleased(object theObject, PointerEventData theData)
	{
		itsData.GroupSelectedLayers();
		itsPanelTop.CloseAll();
	}

	private void HandleEventButtonAM_UnGroupLayersReleased(object theObject, PointerEventData theData)
	{
		itsData.UnGroupSelectedLayers();
		itsPanelTop.CloseAll();
	}

	/// <summary>
	/// Deleting and then finishing the delete runs before the menus close.
	/// </summary>
	private void HandleEventButtonAM_DeleteLayerReleased(object theObject, PointerEventData theData)
	{
		itsData.DeleteNode();
		itsData.FinishDeletingNode();
		itsPanelTop.CloseAll();
	}

	private void HandleEventButtonAM_DuplicateLayerReleased(object theObject, PointerEventData theData)
	{
		itsData.DuplicateLayer();
		itsPanelTop.CloseAll();
	}

	private void HandleEventButtonFlip(object theObject, PointerEventData theData)
	{
		itsData.FlipNode();
	}

	/// <summary>
	/// Loops over a copy of the root selection, not the favourites, so setting flags does not rely
	/// on the selection list staying unchanged; the panel is then marked for rebuild.
	/// </summary>
	private void HandleEventButtonAnimationFavoriteTrue(object theObject, PointerEventData theData)
	{
		foreach (TTSceneGraphNode aNode in new List<TTSceneGraphNode>(itsSceneGraph.GetSceneGraphRootNodesSelected()))
		{
			aNode.SetIsFavourite(true);
		}
		UpdateButtonStates();
		itsData.ChangeFavourites();
	}

	private void HandleEventButtonAnimationFavoriteFalse(object theObject, PointerEventData theData)
	{
		foreach (TTSceneGraphNode aNode in new List<TTSceneGraphNode>(itsSceneGraph.GetSceneGraphRootNodesSelected()))
		{
			aNode.SetIsFavourite(false);
		}
		UpdateButtonStates();
		itsData.ChangeFavourites();
	}

	private void HandleEventSliderReleased()
	{
		itsPanelTop.CloseAll();
	}

	/// <summary>
	/// The slider to read follows the current selection count: one node reads the single slider,
	/// more read the multi slider by node ID. Each new alpha is stored and queued for network sync,
	/// then animations are recorded once after all nodes are updated.
	/// </summary>
	private void HandleEventSliderTransparencyValueChanged()
	{
		// Update
		List<TTSceneGraphNode> aRootSGNodesSelected = itsSceneGraph.GetSceneGraphRootNodesSelected();
		if (itsUseFavourites)
		{
			aRootSGNodesSelected = itsSceneGraph.GetFavouritesSelected();
		}
		bool aMultiple = false;
		if (aRootSGNodesSelected.Count > 1)
		{
			aMultiple = true;
		}
		if (!aMultiple)
		{
			float aLocalAlpha = itsSliderTransparency.GetValue();
			itsData.SetNodeAlpha(aRootSGNodesSelected[0].GetID(), aLocalAlpha);
			itsNetworkClient.EnqueueNodeSyncAlpha(aRootSGNodesSelected[0]);
		}
		else
		{
			float aAlphaValueMult = 0;
			foreach (TTSceneGraphNode aSGNode in aRootSGNodesSelected)
			{
				float aLocalAlphaMult = itsSliderTransparencyMulti.GetValue(aSGNode.GetID());
				itsData.SetNodeAlpha(aSGNode.GetID(), aLocalAlphaMult);
				itsNetworkClient.EnqueueNodeSyncAlpha(aSGNode);
				aAlphaValueMult += aLocalAlphaMult;
			}
		}

		itsAnimationManager.RecordAnimations(false);
	}

	/// <summary>
	/// Always acts on the current layer, not the selection. The shown point count is the slider
	/// fraction rounded up: 200 points at 0.5 shows 100 and marks the layer rewound, at 1 shows all
	/// 200 and clears the mark, and at 0.001 still shows 1.
	/// </summary>
	private void HandleEventSliderRewindValueChanged()
	{
		float aSliderValue = itsSliderRewind.GetValue();
		TTSceneGraphLayer aCurrentLayer = itsSceneGraph.GetSceneGraphLayer(itsData.GetCurrentLayerID());
		if (aCurrentLayer != null)
		{
			List<TTDrawCommandLineAddPoint> aPoints = itsDataStore.GetPointCommandsForLayer(aCurrentLayer.GetID());
			int aCountOfDisplayedCommands = Mathf.CeilToInt(aPoints.Count * aSliderValue);
			aCurrentLayer.IsRewinded = aCountOfDisplayedCommands < aPoints.Count;

			itsLayerManager.SetLayerPointCount(aCurrentLayer.GetID(), aCountOfDisplayedCommands);
			itsNetworkClient.EnqueueLayerSetPointCount(aCurrentLayer);
		}
	}

	/// <summary>
	/// Press and release go to the eraser toggle, which calls the eraser start and end callbacks it
	/// was built with.
	/// </summary>
	private void HandleEventButtonEraserPressed(TTGuiButton theButton, PointerEventData theData)
	{
		_eraserToggle.HandlePressed();
	}

	private void HandleEventButtonEraserReleased(TTGuiButton theButton, PointerEventData theData)
	{
		_eraserToggle.HandleReleased();
	}

	/// <summary>
	/// A pro change alters which buttons may appear, so the panel is marked for rebuild.
	/// </summary>
	protected void HandleEventProChanged()
	{
		UpdateButtonStates();
	}
}
