// Stand-in for UnityEngine.RectTransformUtility (UI module): screen points against rect transforms, with a null camera for overlay canvases.
namespace UnityEngine
{
    public static partial class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera theCamera, Vector3 theWorldPoint)
        {
            if (theCamera == null) return new Vector2(theWorldPoint.x, theWorldPoint.y);
            Vector3 aScreen = theCamera.WorldToScreenPoint(theWorldPoint);
            return new Vector2(aScreen.x, aScreen.y);
        }

        // Where the ray through the screen point meets the rect's plane, in the rect's local space.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform theRect, Vector2 theScreenPoint, Camera theCamera, out Vector2 theLocalPoint)
        {
            theLocalPoint = Vector2.zero;
            Vector3 anOrigin, aDirection;
            if (theCamera == null)
            {
                anOrigin = new Vector3(theScreenPoint.x, theScreenPoint.y, -1000f);
                aDirection = Vector3.forward;
            }
            else
            {
                anOrigin = theCamera.ScreenToWorldPoint(new Vector3(theScreenPoint.x, theScreenPoint.y, theCamera.nearClipPlane));
                aDirection = theCamera.ScreenToWorldPoint(new Vector3(theScreenPoint.x, theScreenPoint.y, theCamera.nearClipPlane + 1f)) - anOrigin;
            }
            Vector3 aNormal = theRect.rotation * Vector3.forward;
            float aFacing = Vector3.Dot(aNormal, aDirection);
            if (Mathf.Abs(aFacing) < 1e-6f) return false;
            // Unity's plane raycast gives false when the rect's plane lies behind the ray's start;
            // here a negative distance is not refused, so a point and true still come back.
            float aDistance = Vector3.Dot(aNormal, theRect.position - anOrigin) / aFacing;
            Vector3 aLocal = theRect.InverseTransformPoint(anOrigin + aDirection * aDistance);
            theLocalPoint = new Vector2(aLocal.x, aLocal.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform theRect, Vector2 theScreenPoint)
        {
            return RectangleContainsScreenPoint(theRect, theScreenPoint, null);
        }

        public static bool RectangleContainsScreenPoint(RectTransform theRect, Vector2 theScreenPoint, Camera theCamera)
        {
            return theRect != null && ScreenPointToLocalPointInRectangle(theRect, theScreenPoint, theCamera, out Vector2 aLocal) && theRect.rect.Contains(aLocal);
        }
    }
}
