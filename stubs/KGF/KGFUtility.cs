// Stand-in for the KGF framework's KGFUtility: colour space conversion and transform helpers that src calls.
using System.Collections.Generic;
using UnityEngine;

public static partial class KGFUtility
{
    // HSL colours travel in a Color: r = hue (0..1), g = saturation, b = lightness, a = alpha.
    public static Color RGB_to_HSL(Color theRGB)
    {
        float r = theRGB.r, g = theRGB.g, b = theRGB.b;
        float aMax = Mathf.Max(r, Mathf.Max(g, b)), aMin = Mathf.Min(r, Mathf.Min(g, b));
        float h = 0f, s = 0f, l = (aMax + aMin) / 2f;
        float d = aMax - aMin;
        if (d > 0f)
        {
            s = l > 0.5f ? d / (2f - aMax - aMin) : d / (aMax + aMin);
            if (aMax == r) h = (g - b) / d + (g < b ? 6f : 0f);
            else if (aMax == g) h = (b - r) / d + 2f;
            else h = (r - g) / d + 4f;
            h /= 6f;
        }
        return new Color(h, s, l, theRGB.a);
    }

    public static Color HSL_to_RGB(Color theHSL)
    {
        float h = theHSL.r, s = theHSL.g, l = theHSL.b;
        if (s <= 0f) return new Color(l, l, l, theHSL.a);
        float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
        float p = 2f * l - q;
        return new Color(Hue(p, q, h + 1f / 3f), Hue(p, q, h), Hue(p, q, h - 1f / 3f), theHSL.a);
    }

    static float Hue(float p, float q, float t)
    {
        t -= Mathf.Floor(t);
        if (t < 1f / 6f) return p + (q - p) * 6f * t;
        if (t < 0.5f) return q;
        if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
        return p;
    }

    public static void SetLPZ(Transform theTransform, float theZ)
    {
        Vector3 aPos = theTransform.localPosition;
        aPos.z = theZ;
        theTransform.localPosition = aPos;
    }

    public static void SetScaleRecursively(Transform theTransform, Vector3 theScale)
    {
        theTransform.localScale = theScale;
        foreach (Transform aChild in theTransform) SetScaleRecursively(aChild, theScale);
    }

    public static void ResetLocal(Transform theTransform)
    {
        theTransform.localPosition = Vector3.zero;
        theTransform.localRotation = Quaternion.identity;
        theTransform.localScale = Vector3.one;
    }

    public static List<T> ToDynList<T>(this IEnumerable<T> theItems) { return new List<T>(theItems); }
}

// Namespaces that src imports and uses nothing from; a namespace exists only with a type in it.
namespace KGFTools { internal static class NamespaceAnchor { } }
namespace KGFramework { internal static class NamespaceAnchor { } }
