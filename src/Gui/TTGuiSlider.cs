using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Slider driven by dragging: the press point is the reference, and the drag distance over the
/// control's size (times itsSensitivity) moves the value from where it was. The value is kept in
/// 0..1 and read back in itsOutputValueMin..Max. The bar itsRectTransformSliderControl shows it
/// through its anchors.
/// </summary>
public class TTGuiSlider : TTGuiButton
{
    public enum eWrapStyle
    {
        eNone,   // clamped to 0..1
        eRepeat  // wraps around
    }

    public Action EventValueChanged;

    public RectTransform itsRectTransformSliderControl;
    public float itsOutputValueMin = 0f;
    public float itsOutputValueMax = 1f;
    public bool itsIsVertical;
    public bool itsIsCenterSlider;
    public float itsSensitivity = 1f;
    public eWrapStyle itsWrapStyleX = eWrapStyle.eNone;
    public eWrapStyle itsWrapStyleY = eWrapStyle.eNone;

    protected float itsValue;
    protected float itsValueOld;
    protected float itsWidth = 1f;
    protected float itsHeight = 1f;
    protected float itsStartPositionX;
    protected float itsStartPositionY;
    protected float itsCurrentPositionX;
    protected float itsCurrentPositionY;
    protected float itsCurrentPositionOldX;
    protected float itsCurrentPositionOldY;

    public override void OnPointerDown(PointerEventData theData)
    {
        base.OnPointerDown(theData);
        if (itsLockControl == null)
        {
            DoOnPointerDown(theData);
        }
    }

    public virtual void DoOnPointerDown(PointerEventData theData)
    {
        if (GetInteractable())
        {
            Reset(theData.position);
        }
    }

    /// <summary>Makes thePosition the drag's reference and the current value its start.</summary>
    public void Reset(Vector2 thePosition)
    {
        Rect aRect = GetRectTransform().rect;
        itsWidth = Mathf.Max(1f, aRect.width);
        itsHeight = Mathf.Max(1f, aRect.height);
        itsStartPositionX = thePosition.x;
        itsStartPositionY = thePosition.y;
        itsCurrentPositionOldX = itsCurrentPositionX;
        itsCurrentPositionOldY = itsCurrentPositionY;
    }

    public override void OnDrag(PointerEventData theData)
    {
        base.OnDrag(theData);
        if (itsLockControl != null || !GetInteractable() || !itsPointerIDs.Contains(theData.pointerId))
        {
            return;
        }
        Vector2 aPosition = CalculateNormalizedValueDrag(theData.position, itsWrapStyleX, itsWrapStyleY);
        SetValueInternal(itsIsVertical ? aPosition.y : aPosition.x, true);
    }

    protected virtual Vector2 CalculateNormalizedValueDrag(Vector2 thePosition, eWrapStyle theWrapStyleX, eWrapStyle theWrapStyleY)
    {
        itsCurrentPositionX = Wrap(itsCurrentPositionOldX + (thePosition.x - itsStartPositionX) / (itsWidth / itsSensitivity), theWrapStyleX);
        itsCurrentPositionY = Wrap(itsCurrentPositionOldY + (thePosition.y - itsStartPositionY) / (itsHeight / itsSensitivity), theWrapStyleY);
        return new Vector2(itsCurrentPositionX, itsCurrentPositionY);
    }

    public static float Wrap(float theValue, eWrapStyle theWrapStyle)
    {
        if (theWrapStyle == eWrapStyle.eRepeat)
        {
            return theValue - Mathf.Floor(theValue);
        }
        return Mathf.Clamp01(theValue);
    }

    /// <summary>Sets the value in output units, and the drag goes on from there.</summary>
    public void SetValue(float theValue, bool theSendEvent)
    {
        float aNormalized = Mathf.InverseLerp(itsOutputValueMin, itsOutputValueMax, theValue);
        if (itsIsVertical)
            itsCurrentPositionY = aNormalized;
        else
            itsCurrentPositionX = aNormalized;
        SetValueInternal(aNormalized, theSendEvent);
    }

    public float GetValue()
    {
        return Mathf.Lerp(itsOutputValueMin, itsOutputValueMax, itsValue);
    }

    protected virtual void SetValueInternal(float theValue, bool theSendEvent)
    {
        itsValueOld = itsValue;
        itsValue = theValue;
        UpdateSliderControl(Mathf.Clamp01(theValue));
        if (theSendEvent && EventValueChanged != null)
        {
            EventValueChanged();
        }
    }

    // The bar spans 0..value, or from the centre to the value for a centre slider.
    void UpdateSliderControl(float theValue)
    {
        if (itsRectTransformSliderControl == null)
            return;
        Vector2 aMin = itsRectTransformSliderControl.anchorMin;
        Vector2 aMax = itsRectTransformSliderControl.anchorMax;
        float aFrom = itsIsCenterSlider ? Mathf.Min(theValue, 0.5f) : (itsIsVertical ? aMin.y : aMin.x);
        float aTo = itsIsCenterSlider ? Mathf.Max(theValue, 0.5f) : theValue;
        if (itsIsVertical)
        {
            aMin.y = aFrom;
            aMax.y = aTo;
        }
        else
        {
            aMin.x = aFrom;
            aMax.x = aTo;
        }
        itsRectTransformSliderControl.anchorMin = aMin;
        itsRectTransformSliderControl.anchorMax = aMax;
    }

    /// <summary>A multi slider reports whether one of its values reached an end; the single bar has no end marks.</summary>
    protected virtual void AdaptLines(bool theReachedMax, bool theReachedMin)
    {
    }

    public virtual void SetHideSliderImage(bool theHide)
    {
        itsRectTransformSliderControl.GetComponent<Image>().enabled = !theHide;
    }
}
