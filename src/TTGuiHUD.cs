/*
 * Extends the gesture handler to draw a marker under each held pointer while TTData reports aiming
 * or color picking active, plus a demo marker for each raw touch when the VisualizeTouches setting
 * is on. TTData's start events create markers for pointers already down, OnPointerDown adds one
 * per new press, OnDrag moves it and pushes its world position to the aim trail (locally and
 * through TTNetworkClient) or to the color picker, and OnPointerUp and the end events destroy
 * markers with their trail or picker. Colors reported by the picker tint the marker of that
 * pointer. Demo markers follow Input.touches in Update, apart from the gesture state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Heads Up Display.
/// Some gui elements are placed here that don't need other guis.
/// </summary>
public class TTGuiHUD : TTGuiGestureHandler {
	private Dictionary<int, RectTransform> itsPointerMarkers = new Dictionary<int, RectTransform>();
	private Dictionary<int, Image> itsPointerMarkerImagesSolid = new Dictionary<int, Image>();	//For color pick
	private Dictionary<int, Image> itsPointerMarkerImagesAlpha = new Dictionary<int, Image>();  //For color pick
	private Dictionary<int, RectTransform> itsDemoMarkers = new Dictionary<int, RectTransform>();
	private IViewportManager itsSceneGraphViewportManager;
	public RectTransform itsPointerMarkerTemplatePick;
	public RectTransform itsPointerMarkerTemplateAim;
	public RectTransform itsPointerMarkerTemplateDemoMode;
	private TTColorPicker itsColorPicker;
	private TTAim itsAim;
	private TTData itsData;
	private TTInputPressure itsPressure;
	private TTNetworkClient itsNetworkClient;

	void Start() {
		itsSceneGraphViewportManager = Locator.Resolve<IViewportManager>();
		itsColorPicker = KGFAccessor.GetObject<TTColorPicker>();
		itsAim = KGFAccessor.GetObject<TTAim>();
		itsData = KGFAccessor.GetObject<TTData>();
		// Aiming and picking share the same start and end handlers; OnDestroy undoes these
		// subscriptions.
		itsData.EventAimingStart += HandleEventStart;
		itsData.EventAimingEnd += HandleEventEnd;
		itsData.EventColorPickingStart += HandleEventStart;
		itsData.EventColorPickingEnd += HandleEventEnd;
		itsColorPicker.EventColorPicked += HandleEventColorPicked;
		itsPressure = KGFAccessor.GetObject<TTInputPressure>();
		itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
	}

	void OnDestroy() {
		if (itsColorPicker != null) {
			itsColorPicker.EventColorPicked -= HandleEventColorPicked;
		}
		if (itsData != null) {
			itsData.EventAimingStart -= HandleEventStart;
			itsData.EventAimingEnd -= HandleEventEnd;
			itsData.EventColorPickingStart -= HandleEventStart;
			itsData.EventColorPickingEnd -= HandleEventEnd;
		}
	}

	void HandleEventColorPicked(int pointerID, Color pickedColor) {
		// A color that IsEmpty reports becomes half-transparent grey.
		if (TTColorPicker.IsEmpty(pickedColor)) {
			pickedColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
		}
		Image markerBorder;
		// The alpha image keeps the picked alpha while the solid image is forced opaque; both
		// exist only for markers made during picking, so aim markers are left alone.
		if (itsPointerMarkerImagesAlpha.TryGetValue(pointerID, out markerBorder)) {
			markerBorder.color = pickedColor;
		}
		Image markerObject;
		if (itsPointerMarkerImagesSolid.TryGetValue(pointerID, out markerObject)) {
			markerObject.color = new Color(pickedColor.r, pickedColor.g, pickedColor.b, 1);
		}
	}

	void HandleEventStart() {
		// Starting either mode first clears the picker, then gives every held pointer a marker;
		// each id in itsPointerIDs has a position because both are filled on press.
		itsColorPicker.Clear();
		foreach (int id in itsPointerIDs) {
			Vector2 pos = itsPointerPositions[id];
			CreatePointerMarker(id, pos);
		}
	}
	void HandleEventEnd() {
		if (itsPointerMarkers.Count > 0) {
			// Keys are copied because DestroyPointerMarker removes entries; which trail or picker
			// cleanup runs depends on the mode TTData reports when the end event fires.
			foreach (int id in new List<int>(itsPointerMarkers.Keys.ToDynList())) {
				DestroyPointerMarker(id);
			}
		}
	}

	public override void OnPointerDown(PointerEventData theData) {
		// The base call records the position read below, so it has to come first.
		base.OnPointerDown(theData);
		if (itsData.GetAimingActive() || itsData.GetColorPickingActive()) {
			Vector2 position = itsPointerPositions[theData.pointerId];
			CreatePointerMarker(theData.pointerId, position);
		}
	}

	public override void OnPointerUp(PointerEventData theData) {
		base.OnPointerUp(theData);
		DestroyPointerMarker(theData.pointerId);
	}

	public override void OnDrag(PointerEventData theData) {
		base.OnDrag(theData);
		// Reads the position the base OnDrag just updated; pointers without a marker are ignored
		// further down.
		Vector2 position = itsPointerPositions[theData.pointerId];
		CalculatePointerMarkerPosition(theData.pointerId, position);
	}

	//Needed to display the same depth the pointer is attacked to
	public Vector3 GetMarkerWorldPosition(RectTransform theMarker) {
		Camera cam = itsCameraManager.GetCameraGraphics().GetCamera();
		// The marker is turned into a screen point as on an overlay canvas, then through the
		// graphics camera into world space; that screen point has z 0, so callers set depth
		// themselves, as the aiming branch does.
		Vector3 p = RectTransformUtility.WorldToScreenPoint(null, theMarker.position);
		return cam.ScreenToWorldPoint(p);

	}

	private void CalculatePointerMarkerPosition(int thePointerID, Vector2 thePointerPosition) {
		Vector3 markerPosition;
		// Normalizing and then scaling by the same rect size gives the pivot-relative local point,
		// e.g. (0.25, 0) on an 800x600 rect becomes (200, 0) before the half-height shift.
		markerPosition = (Vector3)GetNormalizedControlSpacePosition(thePointerPosition);
		markerPosition.x *= GetRectTransform().rect.width;
		markerPosition.y *= GetRectTransform().rect.height;
		markerPosition.y += GetRectTransform().rect.height / 2; //Anchormarker into the center
		markerPosition.z = 0;
		if (itsPointerMarkers.ContainsKey(thePointerID)) {
			RectTransform marker = itsPointerMarkers[thePointerID];
			marker.anchoredPosition = markerPosition;
			Vector3 markerWorldPos = GetMarkerWorldPosition(marker);

			if (itsData.GetAimingActive()) {
				markerWorldPos.z = itsSceneGraphViewportManager.GetMainViewport().GetTransform().position.z + 0.11f; //Hack! We know that markers are dragged only on the front plane - 0.01f on top of the front plane
				float orthographicSize = itsCameraManager.GetOrthographicSize();
				// The trail radius scales with brush size, this finger's pressure and half the
				// orthographic size: brush 0.1, pressure 1, size 5 gives 0.25.
				float radius = itsData.GetBrushSize() * itsPressure.GetPreassureForFinger(thePointerID) * orthographicSize / 2;
				itsAim.SetTrailPosition(TTNetwork.GetNetworkID(), thePointerID, markerWorldPos, itsData.GetBrushColorHSLA(true), radius);
				itsNetworkClient.SendAimTrailSetPosition(thePointerID, markerWorldPos, itsData.GetBrushColorHSLA(true));
			} else if (itsData.GetColorPickingActive()) {
				itsColorPicker.SetPickPosition(thePointerID, markerWorldPos);
			}

		}
	}

	private void CreatePointerMarker(int thePointerID, Vector2 thePosition) {
		// One marker per pointer; repeated calls, such as a start event for a pointer that already
		// has one, do nothing.
		if (!itsPointerMarkers.ContainsKey(thePointerID)) {

			// The pick template is used whenever picking is active, the aim template otherwise.
			RectTransform pointerMarkerTemplate = itsPointerMarkerTemplateAim;
			if (itsData.GetColorPickingActive()) {
				pointerMarkerTemplate = itsPointerMarkerTemplatePick;
			}

			RectTransform pointerMarker = GameObject.Instantiate(pointerMarkerTemplate);
			pointerMarker.SetParent(transform);
			pointerMarker.localPosition = Vector3.zero;
			pointerMarker.localRotation = Quaternion.identity;
			pointerMarker.localScale = Vector3.one;
			itsPointerMarkers.Add(thePointerID, pointerMarker);
            if (itsData.GetAimingActive()) {
                itsAim.CreateTrail(TTNetwork.GetNetworkID(), thePointerID);
                itsNetworkClient.SendAimTrailCreate(thePointerID);
            } else if (itsData.GetColorPickingActive()) {
				// The pick template needs children with these exact names; their Images are the
				// ones HandleEventColorPicked tints.
				Transform trans = pointerMarker.transform.Find("PointerMarkerPickSolid");
				itsPointerMarkerImagesSolid.Add(thePointerID, trans.GetComponent<Image>());
				trans = pointerMarker.transform.Find("PointerMarkerPickAlpha");
				itsPointerMarkerImagesAlpha.Add(thePointerID, trans.GetComponent<Image>());
				itsColorPicker.CreateColorpicker(thePointerID);
			}
			// Placed after the trail or picker exists, since positioning also moves them, and
			// before activation so the marker first appears at the pointer.
			CalculatePointerMarkerPosition(thePointerID, thePosition);
			pointerMarker.gameObject.SetActive(true);
		}
	}

	private void DestroyPointerMarker(int thePointerID) {
		if (itsPointerMarkers.ContainsKey(thePointerID)) {
			GameObject.Destroy(itsPointerMarkers[thePointerID].gameObject);
			itsPointerMarkers.Remove(thePointerID);
			// Image entries exist only for pick markers; Remove on a missing key just returns
			// false.
			itsPointerMarkerImagesSolid.Remove(thePointerID);
			itsPointerMarkerImagesAlpha.Remove(thePointerID);
            if (itsData.GetAimingActive()) {
                itsAim.DestroyTrail(TTNetwork.GetNetworkID(), thePointerID);
                itsNetworkClient.SendAimTrailDestroy(thePointerID);
            } else if (itsData.GetColorPickingActive()) {
				itsColorPicker.DestroyColorpicker(thePointerID);
			}
		}
	}

	void Update() {
		// Demo markers follow Input.touches directly rather than the UGUI events, so they cover
		// every current touch.
		if (Input.touchCount > 0 && TTGlobals.GetSetting(TTSetting.VisualizeTouches, 0)) {
			foreach (Touch touch in Input.touches) {
				CreateDemoMarker(touch.fingerId, touch.position);
				CalculateDemoMarkerPosition(touch.fingerId, touch.position);
			}
		}
		// Fingers no longer in Input.touches lose their markers; ids are collected first because
		// removing from the dictionary while enumerating its keys would throw. This runs even with
		// the setting off, so existing markers disappear as fingers lift.
		List<int> noLongerNeededIndices = new List<int>();
		foreach (int key in itsDemoMarkers.Keys) {
			bool doesExist = false;
			foreach (Touch touch in Input.touches) {
				if (touch.fingerId == key) {
					doesExist = true;
					break;
				}
			}
			if (!doesExist) {
				noLongerNeededIndices.Add(key);
			}
		}
		foreach (int key in noLongerNeededIndices) {
			DestroyDemoMarker(key);
		}
	}

	private void CreateDemoMarker(int thePointerID, Vector2 thePosition) {
		if (!itsDemoMarkers.ContainsKey(thePointerID)) {
			RectTransform pointerMarkerTemplate = itsPointerMarkerTemplateDemoMode;
			RectTransform pointerMarker = GameObject.Instantiate(pointerMarkerTemplate);
			pointerMarker.SetParent(transform);
			pointerMarker.localPosition = Vector3.zero;
			pointerMarker.localRotation = Quaternion.identity;
			pointerMarker.localScale = Vector3.one;
			itsDemoMarkers.Add(thePointerID, pointerMarker);
			CalculateDemoMarkerPosition(thePointerID, thePosition);
			pointerMarker.gameObject.SetActive(true);
		}
	}


	private void CalculateDemoMarkerPosition(int thePointerID, Vector2 thePointerPosition) {
		Vector3 demoMarkerPosition;
		demoMarkerPosition = (Vector3)GetNormalizedControlSpacePosition(thePointerPosition);
		demoMarkerPosition.x *= GetRectTransform().rect.width;
		demoMarkerPosition.y *= GetRectTransform().rect.height;
		demoMarkerPosition.y += GetRectTransform().rect.height / 2; //Anchormarker into the center
		demoMarkerPosition.z = -2; //Default render distance at 0,0,0
		if (itsDemoMarkers.ContainsKey(thePointerID)) {
			RectTransform demoMarker = itsDemoMarkers[thePointerID];
			demoMarker.anchoredPosition = demoMarkerPosition;
		}
	}

	private void DestroyDemoMarker(int thePointerID) {
		if (itsDemoMarkers.ContainsKey(thePointerID)) {
			GameObject.Destroy(itsDemoMarkers[thePointerID].gameObject);
			itsDemoMarkers.Remove(thePointerID);
		}
	}
}
