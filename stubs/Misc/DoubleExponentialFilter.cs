// Stand-in for the DoubleExponentialFilter snippet: Brown's double exponential smoothing of a Vector2 and of a float.
using UnityEngine;

public partial class DoubleExponentialFilterVector2
{
    public float alpha;
    Vector2 itsSingle, itsDouble;
    bool itsHasValue;

    public DoubleExponentialFilterVector2(float theAlpha) { alpha = theAlpha; }

    public void observe(Vector2 theValue)
    {
        if (!itsHasValue) { itsSingle = itsDouble = theValue; itsHasValue = true; return; }
        itsSingle = alpha * theValue + (1f - alpha) * itsSingle;
        itsDouble = alpha * itsSingle + (1f - alpha) * itsDouble;
    }

    // The level plus the trend times theSteps ahead.
    public Vector2 predict(float theSteps)
    {
        Vector2 aLevel = 2f * itsSingle - itsDouble;
        if (alpha >= 1f) return aLevel;
        return aLevel + (alpha / (1f - alpha)) * (itsSingle - itsDouble) * theSteps;
    }

    public void reset() { itsHasValue = false; itsSingle = itsDouble = Vector2.zero; }
}

namespace DoubleExponentialFilter
{
    public partial class DoubleExponentialFilterFloat
    {
        public float alpha;
        float itsSingle, itsDouble;
        bool itsHasValue;

        public DoubleExponentialFilterFloat(float theAlpha) { alpha = theAlpha; }

        public void observe(float theValue)
        {
            if (!itsHasValue) { itsSingle = itsDouble = theValue; itsHasValue = true; return; }
            itsSingle = alpha * theValue + (1f - alpha) * itsSingle;
            itsDouble = alpha * itsSingle + (1f - alpha) * itsDouble;
        }

        public float predict(float theSteps = 0f)
        {
            float aLevel = 2f * itsSingle - itsDouble;
            if (alpha >= 1f) return aLevel;
            return aLevel + (alpha / (1f - alpha)) * (itsSingle - itsDouble) * theSteps;
        }
    }
}
