/*
 * Tracks each pointer pressed on a UGUI element, keyed by pointer id, and turns releases into taps
 * or one-finger swipes raised through the Action fields. OnPointerDown fills the per-pointer
 * dictionaries (start position, press time, running deltas), OnDrag accumulates movement into
 * them, and OnPointerUp classifies the gesture from those totals before removing the pointer's
 * entries. Down, drag and up can be forwarded to child handlers and to the handlers in
 * itsPropagateEventsToOthers, each with its own forwarding test. While a lock control is set,
 * presses, drags and gesture events are ignored, but releases of tracked pointers still clean up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Base class for gesture and multitouch processing using UGUI EventSystem.
/// </summary>
public class TTGuiGestureHandler : KGFObject, IPointerDownHandler, IDragHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler {
	public List<TTGuiGestureHandler> itsPropagateEventsToOthers = new List<TTGuiGestureHandler>(); //This object will send its events directly to these objects
	public float itsMinTwoFingerGestureMovement = 0.01f;
	public float itsTapDuration = 0.2f;
	/// <summary>
	/// Seconds within which a moved single pointer must be released for a swipe to be evaluated.
	/// </summary>
	public float itsGestureDuration = 0.3f;

	public Action EventPinchHorizontal;
	public Action EventPinchVertical;
	public Action EventPinch;
	public Action EventSpreadHorizontal;
	public Action EventSpreadVertical;
	public Action EventSpread;

	public Action EventSwipeLeft;
	public Action EventSwipeRight;
	public Action EventSwipeUp;
	public Action EventSwipeDown;

	public Action EventPointerExitWhileDown;
	public Action<object, PointerEventData> EventTap;
	public Action<PointerEventData> EventPointerUp;
	public Action<PointerEventData> EventPointerDown;
	public Action<PointerEventData> EventPointerDrag;
	public Action EventPointerDownLearningMode;
	public Action EventPointerUpLearningMode;

	protected RectTransform itsRectTransform;
	protected ICameraManager itsCameraManager;
	/// <summary>
	/// These per-pointer dictionaries and itsPointerIDs gain entries together in OnPointerDown and
	/// lose them together in OnPointerUp, so an id found in one has entries in the others.
	/// </summary>
	protected Dictionary<int, float> itsPointerDownTimes = new Dictionary<int, float>();
	protected List<int> itsPointerIDs = new List<int>();
	/// <summary>
	/// Signed sum of drag deltas since the press; opposite moves cancel out.
	/// </summary>
	protected Dictionary<int, Vector2> itsPointerTotalDeltas = new Dictionary<int, Vector2>();
	/// <summary>
	/// Sum of absolute per-axis drag deltas, so back-and-forth movement keeps adding up.
	/// </summary>
	protected Dictionary<int, Vector2> itsPointerTotalAbsoluteDeltas = new Dictionary<int, Vector2>();
	protected Dictionary<int, Vector2> itsPointerDeltas = new Dictionary<int, Vector2>();
	protected Dictionary<int, Vector2> itsPointerPositions = new Dictionary<int, Vector2>();
	protected Dictionary<int, Vector2> itsPointerPositionsStart = new Dictionary<int, Vector2>();
	public bool itsPropagateEventsToChildren;
	public bool itsEvaluateTwoFingerGestures;
	protected bool itsMoreThanOneFinger;
	protected TTGuiControl itsLockControl;

	protected override void KGFAwake() {
		base.KGFAwake();
		itsRectTransform = GetComponent<RectTransform>();
	}

	public RectTransform GetRectTransform() {
		if (itsRectTransform == null) {
			itsRectTransform = GetComponent<RectTransform>();
		}
		return itsRectTransform;
	}

	public virtual void SetLocked(TTGuiControl theControl) {
		itsLockControl = theControl;
	}

	public TTGuiControl GetLockControl() {
		return itsLockControl;
	}

	public bool GetPointerIsPressed(int thePointerID) {
		return itsPointerIDs.Contains(thePointerID);
	}

	/// <summary>
	/// Adds the length of each pointer's absolute-delta vector: a pointer dragged 30 px right then
	/// 30 px left gives 60, though its signed total is zero.
	/// </summary>
	public float GetTotalAbsoluteDeltasSum() {
		float retVal = 0;
		foreach (Vector2 val in itsPointerTotalAbsoluteDeltas.Values) {
			retVal += val.magnitude;
		}
		return retVal;
	}

	private PointerEventData itsFirstPointerEventData;
	public PointerEventData GetFirstPointerEventData() {
		return itsFirstPointerEventData;
	}

	public virtual void OnPointerDown(PointerEventData theData) {
		// Stored before the lock and null checks, so the first press is remembered even while
		// locked.
		if (itsPointerIDs.Count == 0) {
			itsFirstPointerEventData = theData;
		}
		if (itsLockControl) {
			return;
		}
		// Resolved on each accepted press; TTGuiHUD reads it when placing markers.
		itsCameraManager = Locator.Resolve<ICameraManager>();
		if (theData == null) {
			return;
		}
		// Each add is guarded, so a second down for the same id, such as one forwarded from a
		// parent, keeps the original start position and press time.
		if (!itsPointerIDs.Contains(theData.pointerId)) {
			itsPointerIDs.Add(theData.pointerId);
		}
		if (!itsPointerTotalDeltas.ContainsKey(theData.pointerId)) {
			itsPointerTotalDeltas.Add(theData.pointerId, Vector2.zero);
		}
		if (!itsPointerTotalAbsoluteDeltas.ContainsKey(theData.pointerId)) {
			itsPointerTotalAbsoluteDeltas.Add(theData.pointerId, Vector2.zero);
		}
		if (!itsPointerDeltas.ContainsKey(theData.pointerId)) {
			itsPointerDeltas.Add(theData.pointerId, Vector2.zero);
		}
		if (!itsPointerPositions.ContainsKey(theData.pointerId)) {
			itsPointerPositions.Add(theData.pointerId, theData.position);
		}
		if (!itsPointerPositionsStart.ContainsKey(theData.pointerId)) {
			itsPointerPositionsStart.Add(theData.pointerId, theData.position);
		}
		if (!itsPointerDownTimes.ContainsKey(theData.pointerId)) {
			itsPointerDownTimes.Add(theData.pointerId, Time.time);
		}

		//Send to children
		if (itsPropagateEventsToChildren) {
			// GetComponentsInChildren includes this object itself, hence the self check; children
			// get the press only if it lands inside their rect.
			foreach (TTGuiGestureHandler handler in gameObject.GetComponentsInChildren<TTGuiGestureHandler>()) {
				if ((handler != this) && RectTransformUtility.RectangleContainsScreenPoint(handler.GetRectTransform(), theData.position)) {
					handler.OnPointerDown(theData);
				}
			}
		}
		if (EventPointerDown != null) {
			EventPointerDown(theData);
		}

		if (EventPointerDownLearningMode != null) {
			EventPointerDownLearningMode();
		}
		//Send to others
		foreach (TTGuiGestureHandler handler in itsPropagateEventsToOthers) {
			if (RectTransformUtility.RectangleContainsScreenPoint(handler.GetRectTransform(), theData.position)) {
				handler.OnPointerDown(theData);
			}
		}
	}

	public virtual void OnPointerUp(PointerEventData theData) {
		if (EventPointerUpLearningMode != null) {
			EventPointerUpLearningMode();
		}
		if (theData == null) {
			return;
        }
		// Pointers pressed while locked were never registered and end here.
		if (!itsPointerIDs.Contains(theData.pointerId)) {
			return;
		}
		// A release is a tap candidate when the signed total movement is within Screen.width/30 on
		// both axes; at 1920 px wide that is 64 px. Moving away and back still qualifies because
		// the total is signed.
		float maxDelta = Screen.width / 30f; //Maximum movement allowed for a tap
		if (Mathf.Abs(itsPointerTotalDeltas[theData.pointerId].x) <= maxDelta && Mathf.Abs(itsPointerTotalDeltas[theData.pointerId].y) <= maxDelta) {
			EvaluateTap(theData);
		} else if (GetPointerCount() == 1) {
			if (!itsPointerDownTimes.ContainsKey(theData.pointerId)) {
				Debug.Log("itsPointerDownTimes: " + gameObject.name);
			}
			if (Time.time < itsPointerDownTimes[theData.pointerId] + itsGestureDuration) {
				EvaluateOneFingerGestures(theData);
			}
		}
		// Entries are removed only after evaluation, which reads the press time and total delta.
		if (itsPointerIDs.Contains(theData.pointerId)) {
			itsPointerIDs.Remove(theData.pointerId);
		}
		if (itsPointerTotalDeltas.ContainsKey(theData.pointerId)) {
			itsPointerTotalDeltas.Remove(theData.pointerId);
		}
		if (itsPointerTotalAbsoluteDeltas.ContainsKey(theData.pointerId)) {
			itsPointerTotalAbsoluteDeltas.Remove(theData.pointerId);
		}
		if (itsPointerDeltas.ContainsKey(theData.pointerId)) {
			itsPointerDeltas.Remove(theData.pointerId);
		}
		if (itsPointerPositions.ContainsKey(theData.pointerId)) {
			itsPointerPositions.Remove(theData.pointerId);
		}
		if (itsPointerPositionsStart.ContainsKey(theData.pointerId)) {
			itsPointerPositionsStart.Remove(theData.pointerId);
		}
		if (itsPointerDownTimes.ContainsKey(theData.pointerId)) {
			itsPointerDownTimes.Remove(theData.pointerId);
		}

		//Send to children
		if (itsPropagateEventsToChildren) {
			// Releases go to all child handlers regardless of position; each drops ids it never
			// tracked at its own Contains check.
			foreach (TTGuiGestureHandler handler in gameObject.GetComponentsInChildren<TTGuiGestureHandler>()) {
				if ((handler != this)) {
					handler.OnPointerUp(theData);
				}
			}
		}
		if (EventPointerUp != null) {
			EventPointerUp(theData);
		}

		//Send to others
		foreach (TTGuiGestureHandler handler in itsPropagateEventsToOthers) {
			handler.OnPointerUp(theData);
		}
	}

	public virtual int GetPointerCount() {
		return itsPointerIDs.Count;
	}

	public virtual void OnDrag(PointerEventData theData) {
		if (itsLockControl) {
			return;
		}
		// Raised before the tracking check, so subscribers also see drags of pointers this handler
		// never registered.
		if (EventPointerDrag != null) {
			EventPointerDrag(theData);
		}

		if (!itsPointerTotalDeltas.ContainsKey(theData.pointerId) || !itsPointerDeltas.ContainsKey(theData.pointerId) || !itsPointerPositions.ContainsKey(theData.pointerId)) {
			return;
		}
		// theData.delta is the movement since the previous drag event; it is added to both running
		// totals and stored alone as the latest delta.
		itsPointerPositions[theData.pointerId] = theData.position;
		Vector2 pointerDelta = theData.delta;
		itsPointerTotalDeltas[theData.pointerId] += pointerDelta;
		itsPointerTotalAbsoluteDeltas[theData.pointerId] += new Vector2(Mathf.Abs(pointerDelta.x), Mathf.Abs(pointerDelta.y));
		itsPointerDeltas[theData.pointerId] = pointerDelta;

		//Send to children
		if (itsPropagateEventsToChildren) {
			foreach (TTGuiGestureHandler handler in gameObject.GetComponentsInChildren<TTGuiGestureHandler>()) {
				// Forwarded only to handlers that registered this pointer on press, so a drag that
				// leaves a child's rect keeps reaching it.
				if ((handler != this) && handler.GetPointerIsPressed(theData.pointerId)) {
					handler.OnDrag(theData);
				}
			}
		}

		//Send to others
		foreach (TTGuiGestureHandler handler in itsPropagateEventsToOthers) {
			if (handler.GetPointerIsPressed(theData.pointerId)) {
				handler.OnDrag(theData);
			}
		}
	}

	public virtual void OnPointerEnter(PointerEventData theData) {
	}

	public virtual void OnPointerExit(PointerEventData theData) {
		// Fires only when the pointer leaving is still held on this handler.
		if (itsPointerIDs.Contains(theData.pointerId) && (EventPointerExitWhileDown != null)) {
			EventPointerExitWhileDown();
		}
	}

	/// <summary>
	/// Each gesture method below drops the gesture while locked and otherwise raises its event if
	/// anyone subscribed.
	/// </summary>
	public virtual void OnPinchHorizontal() {
		if (itsLockControl) {
			return;
		}
		if (EventPinchHorizontal != null) {
			EventPinchHorizontal();
		}
	}
	public virtual void OnPinchVertical() {
		if (itsLockControl) {
			return;
		}
		if (EventPinchVertical != null) {
			EventPinchVertical();
		}
	}
	public virtual void OnPinch() {
		if (itsLockControl) {
			return;
		}
		if (EventPinch != null) {
			EventPinch();
		}
	}
	public virtual void OnSpreadHorizontal() {
		if (itsLockControl) {
			return;
		}
		if (EventSpreadHorizontal != null) {
			EventSpreadHorizontal();
		}
	}
	public virtual void OnSpreadVertical() {
		if (itsLockControl) {
			return;
		}
		if (EventSpreadVertical != null) {
			EventSpreadVertical();
		}
	}
	public virtual void OnSpread() {
		if (itsLockControl) {
			return;
		}
		if (EventSpread != null) {
			EventSpread();
		}
	}
	public virtual void OnSwipeLeft() {
		if (itsLockControl) {
			return;
		}
		if (EventSwipeLeft != null) {
			EventSwipeLeft();
		}
	}
	public virtual void OnSwipeRight() {
		if (itsLockControl) {
			return;
		}
		if (EventSwipeRight != null) {
			EventSwipeRight();
		}
	}
	public virtual void OnSwipeUp() {
		if (itsLockControl) {
			return;
		}
		if (EventSwipeUp != null) {
			EventSwipeUp();
		}
	}
	public virtual void OnSwipeDown() {
		if (itsLockControl) {
			return;
		}
		if (EventSwipeDown != null) {
			EventSwipeDown();
		}
	}

	public virtual void OnTap(PointerEventData theData) {
		if (itsLockControl) {
			return;
		}
		if (EventTap != null) {
			EventTap(this, theData);
		}
	}

	void EvaluateTap(PointerEventData theData) {
		if (itsLockControl) {
			return;
		}
		// A tap also needs a quick release: pressed at 1.00 s with itsTapDuration 0.2, it counts
		// only if released before 1.20 s.
		if (Time.time < itsPointerDownTimes[theData.pointerId] + itsTapDuration) {
			OnTap(theData);
		}
	}

	void EvaluateOneFingerGestures(PointerEventData theData) {
		if (itsLockControl) {
			return;
		}
		// The dominant axis of the signed total picks the direction: (100, -40) normalizes to
		// about (0.93, -0.37), so x wins and it is a right swipe. Equal magnitudes go to the
		// vertical branch.
		Vector2 normalizedvector = itsPointerTotalDeltas[theData.pointerId].normalized;

		if (Mathf.Abs(normalizedvector.x) > Mathf.Abs(normalizedvector.y)) {
			// A direction without subscribers raises nothing; the other axis is not tried.
			if ((normalizedvector.x) > 0 && (EventSwipeRight != null)) {
				OnSwipeRight();
			} else if ((normalizedvector.x) < 0 && (EventSwipeLeft != null)) {
				OnSwipeLeft();
			}
		} else {
			if ((normalizedvector.y) > 0 && (EventSwipeUp != null)) {
				OnSwipeUp();
			} else if ((normalizedvector.y) < 0 && (EventSwipeDown != null)) {
				OnSwipeDown();
			}
		}

	}

	private void ResetDeltas() {
		if (itsLockControl) {
			return;
		}
		// Keys are copied first so values can be overwritten while iterating; the entries stay, so
		// later lookups still succeed.
		List<int> indices = new List<int>(itsPointerTotalDeltas.Keys);
		foreach (int index in indices) {
			itsPointerTotalDeltas[index] = Vector2.zero;
		}
		indices = new List<int>(itsPointerTotalAbsoluteDeltas.Keys);
		foreach (int index in indices) {
			itsPointerTotalAbsoluteDeltas[index] = Vector2.zero;
		}
	}

	public Vector2 GetNormalizedControlSpacePosition(Vector2 thePosition) {
		Vector2 position;
		// A null camera treats the rect as on an overlay canvas; the local point is relative to
		// the pivot, so dividing by the size gives fractions, e.g. 0.5 at the right edge of a rect
		// with a centered pivot.
		RectTransformUtility.ScreenPointToLocalPointInRectangle(itsRectTransform, thePosition, null, out position);
		position.x /= itsRectTransform.rect.width;
		position.y /= itsRectTransform.rect.height;
		return position;
	}
}
