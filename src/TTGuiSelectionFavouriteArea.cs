/*
 * Adds tap and band selection for the favourites list. A tap forwards to every favourite control
 * under the pointer, or clears the favourite selection when none is hit. During a drag, each
 * control is marked selected or not by comparing its vertical extent with the band between the
 * press and current local y.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;

public class TTGuiSelectionFavouriteArea : TTGuiSelection
{
    public RectTransform itsPanelFavourites;
    TTSceneGraph itsSceneGraph;
    TTGuiFavouriteList itsTTGuiFavouriteList;

    public override void Start()
    {
        base.Start();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsTTGuiFavouriteList = KGFAccessor.GetObject<TTGuiFavouriteList>();
    }

    /// <summary>
    /// Every control containing the point receives HandleEventButtonTap with null arguments, so
    /// overlapping controls are all tapped. The selection is cleared and its change announced only
    /// when no control is hit.
    /// </summary>
    public void OnTap(PointerEventData theData)
    {
        var controls = itsTTGuiFavouriteList.GetControls();

        bool controlSelected = false;
        foreach (var control in controls.Values)
        {
            bool inside = RectTransformUtility.RectangleContainsScreenPoint(control.GetRectTransform(), theData.position);
            if (inside)
            {
                control.HandleEventButtonTap(null, null);
                controlSelected = true;
            }
        }

        if (!controlSelected)
        {
            itsSceneGraph.ClearFavouritesSelected();
            itsSceneGraph.FavouriteSelectionChanged();
        }
    }

    /// <summary>
    /// The band ends are taken as |y − 1| of the raw local y values, so y values of -120 and -40
    /// give a band from 41 to 121. A control's depths are its |local y| and that plus its height
    /// and the list spacing, both divided by the panel height. For a 400-high panel, a control at y
    /// -100 with height 40 and spacing 10 spans 0.25 to 0.375.
    /// </summary>
    protected override void UpdateSelection(float theDepth1, float theDepth2)
    {
        float itsDropZoneHeight = itsPanelFavourites.rect.height;

        // Inverted selection when user select in bottom-up.
        float th1 = Math.Abs(theDepth1 - 1f);
        float th2 = Math.Abs(theDepth2 - 1f);

        float selectionFromDepth = Math.Min(th1, th2);
        float selectionToDepth = Math.Max(th1, th2);

        var controls = itsTTGuiFavouriteList.GetControls();

        foreach (var control in controls.Values)
        {
            RectTransform controlTransform = control.GetRectTransform();

            float depthControlFrom = Math.Abs(controlTransform.localPosition.y) / itsDropZoneHeight;
            float depthControlTo = (Math.Abs(controlTransform.localPosition.y) + controlTransform.rect.height + itsTTGuiFavouriteList.itsSpacing) / itsDropZoneHeight;


            // Each test is strict on both sides, so a control is selected only when its top or its
            // bottom lies strictly inside the band. A band lying wholly within one control leaves
            // that control unselected.
            if ((selectionToDepth > depthControlFrom && selectionFromDepth < depthControlFrom) || // Selection started over or in the middle of the control (downwards).
                (selectionToDepth > depthControlTo && selectionFromDepth < depthControlTo)) // Selection started over or in the middle of the control (upwards).
            {
                control.Select(true);
            }
            else
            {
                control.Select(false);
            }
        }
    }
}
