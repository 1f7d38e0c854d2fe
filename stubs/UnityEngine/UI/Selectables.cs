// Stand-in for UnityEngine.UI selectables: Selectable, Navigation, Button, Scrollbar.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp;
        public Selectable selectOnDown;
        public Selectable selectOnLeft;
        public Selectable selectOnRight;
    }

    public partial class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField] bool m_Interactable = true;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic;
        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }

        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup aGroup = t.GetComponent<CanvasGroup>();
                if (aGroup != null && aGroup.enabled && !aGroup.interactable) return false;
                if (aGroup != null && aGroup.ignoreParentGroups) break;
            }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }
        public virtual void OnSubmit(BaseEventData eventData) { Press(); }
    }

    // A pointer press or drag sets the value from the pointer's place in the track.
    public partial class Scrollbar : Selectable, IPointerDownHandler, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public partial class ScrollEvent : UnityEvent<float> { }
        public ScrollEvent onValueChanged = new ScrollEvent();
        public Direction direction;
        public RectTransform handleRect;
        [SerializeField] float m_Value;
        [SerializeField] float m_Size = 0.2f;

        public float size { get { return m_Size; } set { m_Size = Mathf.Clamp01(value); } }
        public float value { get { return m_Value; } set { Set(value, true); } }
        public void SetValueWithoutNotify(float theValue) { Set(theValue, false); }

        void Set(float theValue, bool theNotify)
        {
            float aValue = Mathf.Clamp01(theValue);
            if (m_Value == aValue) return;
            m_Value = aValue;
            if (theNotify) onValueChanged.Invoke(aValue);
        }

        void UpdateDrag(PointerEventData theData)
        {
            RectTransform aTrack = handleRect != null && handleRect.parent is RectTransform aParent ? aParent : transform as RectTransform;
            if (aTrack == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(aTrack, theData.position, null, out Vector2 aLocal)) return;
            Rect aRect = aTrack.rect;
            bool aVertical = direction == Direction.BottomToTop || direction == Direction.TopToBottom;
            int anAxis = aVertical ? 1 : 0;
            float aSize = anAxis == 0 ? aRect.width : aRect.height;
            if (aSize <= 0f) return;
            // Unity divides by the track length less the handle's share (size) and keeps where on
            // the handle the press began; here the whole track maps to 0..1, so size has no
            // effect.
            float aValue = Mathf.Clamp01((aLocal[anAxis] - aRect.min[anAxis]) / aSize);
            value = direction == Direction.RightToLeft || direction == Direction.TopToBottom ? 1f - aValue : aValue;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // In Unity a press off the handle steps the value by size, repeating while held,
            // rather than jumping to the pointer.
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) UpdateDrag(eventData);
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) UpdateDrag(eventData);
        }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { eventData.useDragThreshold = false; }
    }
}
