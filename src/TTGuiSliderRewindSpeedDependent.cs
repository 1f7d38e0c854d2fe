/*
 * A vertical scrub slider. Each drag step is shaped by itsCurve, scaled by sensitivity and divided
 * by the number of point commands on the current scene graph layer. OnGuiStarted fetches the scene
 * graph, data and data store through KGFAccessor, and they are needed by every drag step.
 * OnPointerDown restarts accumulation at the current value, so scrubbing continues from where the
 * slider stands.
 */
using UnityEngine;
using Random = UnityEngine.Random;

public class TTGuiSliderRewindSpeedDependent : TTGuiSlider
{
    public AnimationCurve itsCurve;

    private float itsPositionYLast;
    private TTSceneGraph itsSceneGraph;
    private TTData itsData;
    private TTDataStore itsDataStore;

    public override void OnGuiStarted()
    {
        base.OnGuiStarted();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsData = KGFAccessor.GetObject<TTData>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
    }

    public override void OnPointerDown(UnityEngine.EventSystems.PointerEventData theData)
    {
        base.OnPointerDown(theData);
        itsPositionYLast = itsStartPositionY;
        itsCurrentPositionY = itsValue;
    }

    protected override Vector2 CalculateNormalizedValueDrag(Vector2 thePosition, eWrapStyle theWrapStyleX,
        eWrapStyle theWrapStyleY)
    {
        float yDifference = (thePosition.y - itsPositionYLast) / itsHeight;
        // The Y offset, as a fraction of the height, is multiplied by 10 before the curve, e.g. 20
        // px on a 200 px slider gives a curve input of 1.0. Sensitivity multiplies the curve
        // output instead of dividing the height.
        yDifference = yDifference * 10;
        float aCurveValueY = itsCurve.Evaluate(Mathf.Abs(yDifference));
        float aSign = 1;
        if (yDifference < 0)
        {
            aSign = -1;
        }

        aCurveValueY = aCurveValueY * aSign;

        aCurveValueY = aCurveValueY * itsSensitivity;

        //The more magnets there are, the more distance there is in the valueScrub, proportionally across all
        TTSceneGraphLayer aLayer = itsSceneGraph.GetSceneGraphLayer(itsData.GetCurrentLayerID());
        // When no layer is found, the step keeps its unscaled size.
        if (aLayer != null)
        {
            int aCommandCount = itsDataStore.GetPointCommandsForLayer((aLayer.GetID())).Count;
            // If the layer has zero commands, the step is left unscaled.
            aCurveValueY = aCurveValueY / Mathf.Max(aCommandCount, 1);
        }

        itsPositionYLast = thePosition.y;
        itsCurrentPositionY += aCurveValueY;

        // eNone clamps to 0..1. eRepeat wraps into 0..1, and since C# % keeps the sign, -0.2 % 1
        // is -0.2, which is then shifted to 0.8. Any other style leaves Y unbounded, and X is
        // returned unchanged.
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
}
