/*
 * A multi-bar slider whose drag is speed dependent: the pointer movement in each drag step,
 * measured since the previous step, is shaped by itsCurve and added to the current position.
 * OnPointerDown seeds the last positions from the press start, so the first step is measured from
 * there.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiSliderMultiSpeedDependent : TTGuiSliderMulti
{
    public AnimationCurve itsCurve;

    private float itsPositionXLast;
    private float itsPositionYLast;

    public override void OnPointerDown(PointerEventData theData)
    {
        base.OnPointerDown(theData);
        itsPositionXLast = itsStartPositionX;
        itsPositionYLast = itsStartPositionY;
    }

    protected override Vector2 CalculateNormalizedValueDrag(Vector2 thePosition, eWrapStyle theWrapStyleX,
    eWrapStyle theWrapStyleY)
    {
        float aSensitivity = itsSensitivity;
        float xDifference = (thePosition.x - itsPositionXLast) / (itsWidth / aSensitivity);
        // The curve is evaluated on the magnitude and the sign is applied afterwards, so a step of
        // -0.1 yields minus the curve value at 0.1. The curve only needs to be defined for input
        // of zero or more.
        float aCurveValue = itsCurve.Evaluate(Mathf.Abs(xDifference));
        float aSign = 1;
        if (xDifference < 0)
        {
            aSign = -1;
        }
        aCurveValue = aCurveValue * aSign;

        itsPositionXLast = thePosition.x;
        // The position accumulates step by step with no clamping or wrapping here.
        itsCurrentPositionX += aCurveValue;


        float yDifference = (thePosition.y - itsPositionYLast) / (itsHeight / aSensitivity);
        float aCurveValueY = itsCurve.Evaluate(Mathf.Abs(yDifference));
        aSign = 1;
        if (yDifference < 0)
        {
            aSign = -1;
        }
        aCurveValueY = aCurveValueY * aSign;
        itsPositionYLast = thePosition.y;
        itsCurrentPositionY += aCurveValueY;

        return new Vector2(itsCurrentPositionX, itsCurrentPositionY);
    }
}
