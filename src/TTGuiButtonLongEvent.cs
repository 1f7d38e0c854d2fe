using UnityEngine;
using UnityEngine.EventSystems;
using System;

/// <summary>
/// Supports long pointer down event-> which fires when a single pointer is held on the button for itsPointerDonwLongDuration seconds.
/// Event must be overriden by child class to support additional functionality.
/// </summary>
public class TTGuiButtonLongEvent : TTGuiButton {
    /// <summary>
    /// Seconds a single pointer must be held before the long event fires.
    /// </summary>
    public float itsPointerDonwLongDuration = 0.25f;
    private bool itsPointerDownLongEventFired = false; // Flag to ensure the event only fires once
    public Action EventPointerDownLong;
    private bool itsInterruptedBySecondPointer; // flag to indicate that this current pointer has been interrupted by another pointer, and so the long press event should not be sent

    public override void OnPointerDown(PointerEventData theData) {
        base.OnPointerDown(theData);
        // A second pointer on the button cancels the long press until every pointer is up.
        if(itsPointerIDs.Count>1) {
            itsInterruptedBySecondPointer = true;
        }
    }

    public override void OnPointerUp(PointerEventData theData) {
        //pointer that has has just gone up was either: 1) the inital pointer held down, 2) pointer that has interupted the held one,
        //or multiple pointers that have joined 1 and 2 (e.g. player holds down the button with three fingers)
        base.OnPointerUp(theData);

        // Clearing here allows one long event per press.
        itsPointerDownLongEventFired = false;
        if (itsPointerIDs.Count == 0) {//all pointers that were over the button have finished with it....
            itsInterruptedBySecondPointer = false; // reset flag when all pointers are up
        }
    }

    public virtual void OnPointerDownLong() {
        if (itsLockControl != default) { // already in use by another control
            return;
        }
        if (EventPointerDownLong != null) {
            EventPointerDownLong();
        }
    }

    private void EvaluatePointerDownLong() {
        // Fires only for exactly one held pointer on an interactable button that no second pointer
        // interrupted.
        if (GetInteractable() && !itsInterruptedBySecondPointer && itsPointerDownTimes.Count == 1) {
            foreach (var anEntry in itsPointerDownTimes) {
                if (Time.time > anEntry.Value + itsPointerDonwLongDuration && !itsPointerDownLongEventFired) {
                    OnPointerDownLong();
                    itsPointerDownLongEventFired = true;
                }
            }
        }
    }
    public override void SetLocked(TTGuiControl theControl) {
        base.SetLocked(theControl);
        // Locking to any control drops all tracked pointers, so no long press can fire from a
        // press that started before the lock.
        if (theControl != null) {
            itsPointerIDs.Clear();
            itsPointerDeltas.Clear();
            itsPointerPositions.Clear();
            itsPointerPositionsStart.Clear();
            itsPointerTotalDeltas.Clear();
            itsPointerDownTimes.Clear();
        }
    }

    void Update() {
        EvaluatePointerDownLong();
    }
}
