/*
 * A single-axis slider where each drag step is the pointer movement since the previous step,
 * shaped by itsCurve and accumulated into the current position. OnPointerDown arms a flag, so the
 * first drag call only records the pointer and returns the position unchanged. Only the axis
 * chosen by itsIsVertical moves.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

public class TTGuiSliderSpeedDependent : TTGuiSlider
{
    public AnimationCurve itsCurve;

    private float itsPositionXLast;
    private float itsPositionYLast;
    private bool itsIsFirstDragAfterPointerDown;

    private Vector3 iconPosition;
    private Vector3 iconPositionIncButtonLabel;

    /// <summary>
    /// Stores the icon's anchored position and a copy raised by 15 units.
    /// </summary>
    protected override void KGFAwake()
    {
        base.KGFAwake();
        iconPosition = itsIconImage.GetComponent<RectTransform>().anchoredPosition;
        iconPositionIncButtonLabel = iconPosition;
        iconPositionIncButtonLabel.y += 15f;
    }

    public override void OnPointerDown(UnityEngine.EventSystems.PointerEventData theData)
    {
        base.OnPointerDown(theData);
        itsPositionXLast = itsStartPositionX;
        itsPositionYLast = itsStartPositionY;
        itsIsFirstDragAfterPointerDown = true;
    }

    protected override Vector2 CalculateNormalizedValueDrag(Vector2 thePosition, eWrapStyle theWrapStyleX,
        eWrapStyle theWrapStyleY)
    {
        if (itsIsFirstDragAfterPointerDown)
        {
            itsIsFirstDragAfterPointerDown = false;
            //this happens because the drag distance is relative to the startposition of the tap on the slider.
            itsPositionXLast = thePosition.x;
            itsPositionYLast = thePosition.y;
            return new Vector2(itsCurrentPositionX, itsCurrentPositionY);
        }
        float aSensitivity = itsSensitivity;
        if (itsIsVertical)
        {
            float aVerticalDifference = (thePosition.y - itsPositionYLast) / (itsHeight / aSensitivity);
            // Mathf.Sign returns 1 for 0, so a step with no movement still adds the curve's value
            // at 0.
            float aVerticalCurveValue = Mathf.Sign(aVerticalDifference) * itsCurve.Evaluate(Mathf.Abs(aVerticalDifference));

            itsPositionYLast = thePosition.y;
            itsCurrentPositionY += aVerticalCurveValue;

            // eNone clamps to 0..1. eRepeat wraps once per step into 0..1 by taking the remainder
            // and shifting negatives up by 1.
            if (theWrapStyleY == eWrapStyle.eNone)
            {
                itsCurrentPositionY = Mathf.Clamp(itsCurrentPositionY, 0f, 1f);
            }
            else if (theWrapStyleY == eWrapStyle.eRepeat)
            {
                itsCurrentPositionY = itsCurrentPositionY % 1f;
                if (itsCurrentPositionY < 0f)
                {
                    itsCurrentPositionY = 1f + itsCurrentPositionY;
                }
            }

            return new Vector2(itsCurrentPositionX, itsCurrentPositionY);
        }
        else
        {
            float anHorizontalDifference = (thePosition.x - itsPositionXLast) / (itsWidth / aSensitivity);
            float anHorizontalCurveValue = Mathf.Sign(anHorizontalDifference) * itsCurve.Evaluate(Mathf.Abs(anHorizontalDifference));

            itsPositionXLast = thePosition.x;
            itsCurrentPositionX += anHorizontalCurveValue;
            
            // Unlike Y, X with eRepeat wraps over 0..8, and only once per step: -0.5 becomes 7.5,
            // 8.3 becomes 0.3, and exactly 8 stays 8.
            if (theWrapStyleX == eWrapStyle.eNone)
            {
                itsCurrentPositionX = Mathf.Clamp(itsCurrentPositionX, 0f, 1f);
            }
            else if (theWrapStyleX == eWrapStyle.eRepeat)
            {
                if (itsCurrentPositionX < 0)
                {
                    itsCurrentPositionX = 8f + itsCurrentPositionX;
                }
                else if (itsCurrentPositionX > 8f)
                {
                    itsCurrentPositionX -= 8f;
                }
            }
            return new Vector2(itsCurrentPositionX, itsCurrentPositionY);
        }
    }
}
