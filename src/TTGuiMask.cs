/*
 * Sizes a mask strip so that one of its edges reaches the matching corner of a target rect, then
 * shows it. SetDisabled hides it again.
 */
using UnityEngine;

public class TTGuiMask : MonoBehaviour
{
    public eType itsType;

    private RectTransform itsRectTransform;

    /// <summary>
    /// GetWorldCorners returns bottom-left, top-left, top-right, bottom-right. Each case turns one
    /// corner into this mask's local space and uses its x or y as the size delta. Right and top are
    /// negated. The other axis keeps its size.
    /// </summary>
    public void SetEnabled(RectTransform theRectTransform)
    {
        var aRectTransform = GetComponent<RectTransform>();

        Vector3[] aTargetCorners = new Vector3[4];
        theRectTransform.GetWorldCorners(aTargetCorners);

        var sizeDelta = aRectTransform.sizeDelta;

        if (itsType == eType.eLeft)
        {
            // A null camera means the points are treated as screen-space overlay coordinates.
            var aPoint = RectTransformUtility.WorldToScreenPoint(null, aTargetCorners[0]);
            Vector2 aResult;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(aRectTransform, aPoint, null, out aResult);
            sizeDelta.x = aResult.x;
        }
        else if (itsType == eType.eRight)
        {
            var aPoint = RectTransformUtility.WorldToScreenPoint(null, aTargetCorners[2]);
            Vector2 aResult;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(aRectTransform, aPoint, null, out aResult);
            sizeDelta.x = -aResult.x;
        }
        else if (itsType == eType.eBottom)
        {
            var aPoint = RectTransformUtility.WorldToScreenPoint(null, aTargetCorners[3]);
            Vector2 aResult;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(aRectTransform, aPoint, null, out aResult);
            sizeDelta.y = aResult.y;
        }
        else if (itsType == eType.eTop)
        {
            var aPoint = RectTransformUtility.WorldToScreenPoint(null, aTargetCorners[1]);
            Vector2 aResult;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(aRectTransform, aPoint, null, out aResult);
            sizeDelta.y = -aResult.y;
        }

        aRectTransform.sizeDelta = sizeDelta;

        gameObject.SetActive(true);
    }

    public void SetDisabled()
    {
        gameObject.SetActive(false);
    }

    // Public enumerated types.

    public enum eType { eLeft, eTop, eRight, eBottom, }
}
