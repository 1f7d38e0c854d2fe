// Stand-in for UnityEngine.UI.ScrollRect: content dragged inside the viewport, clamped or elastic, with inertia and normalized positions.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public partial class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float elasticity = 0.1f;
        public bool inertia = true;
        public float decelerationRate = 0.135f;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public float verticalScrollbarSpacing;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        public Vector2 velocity;

        bool itsDragging;
        Vector2 itsPointerStart;
        Vector2 itsContentStart;
        Vector2 itsPrevPosition;

        RectTransform ViewRect { get { return viewport != null ? viewport : transform as RectTransform; } }

        // Content bounds in the view's local space.
        void GetBounds(out Vector2 theContentMin, out Vector2 theContentMax)
        {
            Vector3[] aCorners = new Vector3[4];
            content.GetWorldCorners(aCorners);
            theContentMin = new Vector2(float.MaxValue, float.MaxValue);
            theContentMax = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 aCorner in aCorners)
            {
                Vector3 aLocal = ViewRect.InverseTransformPoint(aCorner);
                theContentMin = Vector2.Min(theContentMin, aLocal);
                theContentMax = Vector2.Max(theContentMax, aLocal);
            }
        }

        // How far the content must move to lie within the view (zero when it already does).
        Vector2 CalculateOffset(Vector2 theDelta)
        {
            GetBounds(out Vector2 aMin, out Vector2 aMax);
            aMin += theDelta; aMax += theDelta;
            Rect aView = ViewRect.rect;
            Vector2 anOffset = Vector2.zero;
            for (int anAxis = 0; anAxis < 2; anAxis++)
            {
                if ((anAxis == 0 && !horizontal) || (anAxis == 1 && !vertical)) continue;
                float aContentSize = aMax[anAxis] - aMin[anAxis], aViewSize = aView.max[anAxis] - aView.min[anAxis];
                // Unity places content smaller than the view by the content's pivot, not by a
                // fixed edge.
                if (aContentSize <= aViewSize)
                {
                    // Content smaller than the view stays at the top (vertical) or left (horizontal).
                    anOffset[anAxis] = anAxis == 1 ? aView.max[1] - aMax[1] : aView.min[0] - aMin[0];
                }
                else if (aMin[anAxis] > aView.min[anAxis]) anOffset[anAxis] = aView.min[anAxis] - aMin[anAxis];
                else if (aMax[anAxis] < aView.max[anAxis]) anOffset[anAxis] = aView.max[anAxis] - aMax[anAxis];
            }
            return anOffset;
        }

        void SetContentAnchoredPosition(Vector2 thePosition)
        {
            if (!horizontal) thePosition.x = content.anchoredPosition.x;
            if (!vertical) thePosition.y = content.anchoredPosition.y;
            if (thePosition == content.anchoredPosition) return;
            content.anchoredPosition = thePosition;
            UpdateScrollbars();
            onValueChanged.Invoke(normalizedPosition);
        }

        float GetNormalized(int theAxis)
        {
            if (content == null) return 0f;
            GetBounds(out Vector2 aMin, out Vector2 aMax);
            Rect aView = ViewRect.rect;
            float aRange = (aMax[theAxis] - aMin[theAxis]) - (aView.max[theAxis] - aView.min[theAxis]);
            if (aRange <= 0f) return aView.min[theAxis] > aMin[theAxis] ? 1f : 0f;
            return (aView.min[theAxis] - aMin[theAxis]) / aRange;
        }

        void SetNormalized(float theValue, int theAxis)
        {
            if (content == null) return;
            GetBounds(out Vector2 aMin, out Vector2 aMax);
            Rect aView = ViewRect.rect;
            float aRange = (aMax[theAxis] - aMin[theAxis]) - (aView.max[theAxis] - aView.min[theAxis]);
            float aWantedMin = aView.min[theAxis] - theValue * aRange;
            Vector2 aPosition = content.anchoredPosition;
            aPosition[theAxis] += aWantedMin - aMin[theAxis];
            if (Mathf.Abs(aPosition[theAxis] - content.anchoredPosition[theAxis]) < 0.01f) return;
            content.anchoredPosition = aPosition;
            velocity[theAxis] = 0f;
            UpdateScrollbars();
            onValueChanged.Invoke(normalizedPosition);
        }

        public float horizontalNormalizedPosition { get { return GetNormalized(0); } set { SetNormalized(value, 0); } }
        public float verticalNormalizedPosition { get { return GetNormalized(1); } set { SetNormalized(value, 1); } }
        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }

        void UpdateScrollbars()
        {
            // Unity also sets the scrollbar's size from the view-to-content ratio and drives a
            // horizontal scrollbar; this stub sets only the vertical value and raises no event for
            // it.
            verticalScrollbar?.SetValueWithoutNotify(GetNormalized(1));
        }

        public void StopMovement() { velocity = Vector2.zero; }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { velocity = Vector2.zero; }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (content == null || !IsActive()) return;
            // Unity ignores drags by buttons other than the left and maps the pointer with the
            // press camera; here any button starts a drag, and the null camera treats the view as
            // an overlay.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, null, out itsPointerStart);
            itsContentStart = content.anchoredPosition;
            itsPrevPosition = itsContentStart;
            itsDragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!itsDragging || content == null || !IsActive()) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, null, out Vector2 aLocal)) return;
            Vector2 aPosition = itsContentStart + (aLocal - itsPointerStart);
            Vector2 anOffset = CalculateOffset(aPosition - content.anchoredPosition);
            // Unity's Elastic mode damps the overshoot while dragging; here Elastic content
            // follows the pointer fully, like Unrestricted.
            if (movementType == MovementType.Clamped) aPosition += anOffset;
            SetContentAnchoredPosition(aPosition);
        }

        public virtual void OnEndDrag(PointerEventData eventData) { itsDragging = false; }

        protected virtual void LateUpdate()
        {
            if (content == null) return;
            float aDeltaTime = Time.unscaledDeltaTime;
            if (aDeltaTime <= 0f) return;
            Vector2 anOffset = CalculateOffset(Vector2.zero);
            if (!itsDragging && (anOffset != Vector2.zero || velocity != Vector2.zero))
            {
                Vector2 aPosition = content.anchoredPosition;
                for (int anAxis = 0; anAxis < 2; anAxis++)
                {
                    // Unity springs back with SmoothDamp and keeps its speed as velocity; this
                    // stub moves a fixed share per frame, deltaTime over elasticity, and zeroes
                    // velocity.
                    if (movementType == MovementType.Elastic && anOffset[anAxis] != 0f)
                    {
                        // Springs back over about `elasticity` seconds.
                        aPosition[anAxis] += anOffset[anAxis] * Mathf.Min(1f, aDeltaTime / Mathf.Max(elasticity, 0.0001f));
                        velocity[anAxis] = 0f;
                    }
                    else if (inertia)
                    {
                        velocity[anAxis] *= Mathf.Pow(decelerationRate, aDeltaTime);
                        if (Mathf.Abs(velocity[anAxis]) < 1f) velocity[anAxis] = 0f;
                        aPosition[anAxis] += velocity[anAxis] * aDeltaTime;
                    }
                    else velocity[anAxis] = 0f;
                }
                if (movementType == MovementType.Clamped) aPosition += CalculateOffset(aPosition - content.anchoredPosition);
                SetContentAnchoredPosition(aPosition);
            }
            if (itsDragging && inertia)
            {
                velocity = Vector2.Lerp(velocity, (content.anchoredPosition - itsPrevPosition) / aDeltaTime, aDeltaTime * 10f);
            }
            itsPrevPosition = content.anchoredPosition;
        }
    }
}
