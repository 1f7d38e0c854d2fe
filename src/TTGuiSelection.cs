/*
 * Base for rubber-band selection inside a UI panel. Pointer down snapshots the current selection
 * and opens a box in the selection box manager. Dragging clamps the pointer to this
 * RectTransform's rect, resizes the box and passes the press and current local y values to
 * UpdateSelection. Pointer up or the data object's select-end event removes the box and compares
 * the selection against the snapshot. Subclasses override UpdateSelection to decide what the band
 * selects, and a non-null itsBoxID is the only marker of an open box.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using UnityEngine.Apple.ReplayKit;

public class TTGuiSelection : MonoBehaviour
{
    private TTSelectionBoxManager itsSelectionBoxManager;
    protected TTDataStore itsDataStore;

    public Canvas itsCanvas;
    private TTData itsData;
    private RectTransform itsRectTransform;
    private int? itsBoxID;

    /// <summary>
    /// Local y of the press point. It is not clamped, unlike the drag position.
    /// </summary>
    private float itsPointTouchStart;

    public virtual void Start()
    {
        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventSelectEnd += HandleEventSelectEnd;
        itsSelectionBoxManager = KGFAccessor.GetObject<TTSelectionBoxManager>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
        itsCanvas = GetComponentInParent<Canvas>();
        itsRectTransform = GetComponent<RectTransform>();
    }

    /// <summary>
    /// Any box left over from an earlier press is removed first, so each component owns at most one
    /// box. A new box opens only while the data object reports selection as active, but the
    /// snapshot is taken on every press.
    /// </summary>
    public void OnPointerDown(PointerEventData theData, Vector2 theNormalizedPosition)
    {
        // Save previous selection for selections with shift key
        itsDataStore.SaveSelectedRootNodeIDsAtStart();

        if (itsBoxID != null)
        {
            itsSelectionBoxManager.RemoveBox((int)itsBoxID);
            itsBoxID = null;
        }

        if (itsData.GetSelectActive())
        {
            // Convert screen position of the mouse to local layer position
            RectTransformUtility.ScreenPointToLocalPointInRectangle(itsRectTransform, theData.position, null,
                out var localPosition);
            itsBoxID = itsSelectionBoxManager.AddBox(localPosition, LayerMask.NameToLayer("UI"), true);
            itsPointTouchStart = localPosition.y;
        }
    }

    // Do not put data.pointerCurrentRaycast.depht < 10 statement here, because data object is different in both functions
    public void OnPointerUp(PointerEventData theData)
    {
        EndSelection();
    }

    
    /// <summary>
    /// Acts only while a box is open. OnPointerUp calls EndSelection without that check, so a
    /// release with no box still runs the comparison.
    /// </summary>
    private void HandleEventSelectEnd()
    {
        if (itsBoxID != null)
        {
            EndSelection();
        }
    }

    private void EndSelection()
    {
        ClearBox();
        itsDataStore.CompareSelectedRootNodeIDsAtEnd();
    }

    /// <summary>
    /// Each axis is clamped to the rect, so a pointer at x 700 over a rect spanning -400 to 400
    /// becomes 400. The current depth passed to UpdateSelection therefore stays inside the rect,
    /// while the start depth may lie outside it.
    /// </summary>
    public void OnPointerDrag(PointerEventData theData, Vector2 theNormalizedPosition)
    {
        if (itsBoxID != null)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(itsRectTransform, theData.position, null,
                out var localPosition);

            // Set local position to the edge of the clip area
            if (localPosition.x < itsRectTransform.rect.xMin)
            {
                localPosition.x = itsRectTransform.rect.xMin;
            }
            if (localPosition.x > itsRectTransform.rect.xMax)
            {
                localPosition.x = itsRectTransform.rect.xMax;
            }
            if (localPosition.y < itsRectTransform.rect.yMin)
            {
                localPosition.y = itsRectTransform.rect.yMin;
            }
            if (localPosition.y > itsRectTransform.rect.yMax)
            {
                localPosition.y = itsRectTransform.rect.yMax;
            }

            itsSelectionBoxManager.UpdateBox((int)itsBoxID, localPosition);
            UpdateSelection(itsPointTouchStart, localPosition.y);
        }
    }

    /// <summary>
    /// Does nothing in the base class; subclasses supply the selection rule.
    /// </summary>
    protected virtual void UpdateSelection(float theDepth1, float theDepth2)
    {
    }

    public bool GetIsSelectionActive()
    {
        return itsBoxID != null;
    }

    public void ClearBox()
    {
        if (itsBoxID != null)
        {
            itsSelectionBoxManager.RemoveBox((int)itsBoxID);
            itsBoxID = null;
        }
    }
}
