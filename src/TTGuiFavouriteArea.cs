/*
 * Passes pointer events to the TTGuiSelectionFavouriteArea on the same object, together with
 * positions in normalized control space. It follows one pointer at a time: a second finger's down
 * and any up from an untracked pointer are ignored, and drags are passed on only with a single
 * pointer.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiFavouriteArea : TTGuiButton
{
    TTGuiSelectionFavouriteArea itsTTGuiSelectionFavouriteArea;
    // Start is called before the first frame update
    void Start()
    {
        itsTTGuiSelectionFavouriteArea = GetComponent<TTGuiSelectionFavouriteArea>();
    }

    public override void OnPointerDown(PointerEventData theData)
    {
        // Any pointer already tracked makes a new press return early.
        if (itsPointerIDs.Count != 0)
            return;

        base.OnPointerDown(theData);
        var lSelectedNodePosition = GetNormalizedControlSpacePosition(theData.position);
        itsTTGuiSelectionFavouriteArea.OnPointerDown(theData, lSelectedNodePosition);
    }

    public override void OnPointerUp(PointerEventData theData)
    { 
        if (!itsPointerIDs.Contains(theData.pointerId))
            return;
        
        base.OnPointerUp(theData);
        itsTTGuiSelectionFavouriteArea.OnPointerUp(theData);
    }

    public override void OnTap(PointerEventData theData)
    {
        base.OnTap(theData);
        itsTTGuiSelectionFavouriteArea.OnTap(theData);
    }
    
    public override void OnDrag(PointerEventData theData)
    {
        base.OnDrag(theData);
        // Drags are passed on only while exactly one pointer is down.
        if (GetPointerCount() == 1)
        {
            Vector2 lSelectedNodePosition = GetNormalizedControlSpacePosition(theData.position);
            itsTTGuiSelectionFavouriteArea.OnPointerDrag(theData, lSelectedNodePosition);
        }
    }

    
}
