// Stand-in for UnityEngine.UI selectables: Selectable, Navigation, Button, Toggle, ToggleGroup, Slider, Scrollbar.
using System;
using System.Collections.Generic;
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

    public partial class ToggleGroup : UIBehaviour
    {
        public bool allowSwitchOff;
        internal readonly List<Toggle> itsToggles = new List<Toggle>();
        internal void NotifyToggleOn(Toggle theToggle)
        {
            foreach (Toggle aToggle in itsToggles.ToArray())
                if (aToggle != theToggle) aToggle.isOn = false;
        }
    }

    public partial class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public partial class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] bool m_IsOn;
        ToggleGroup itsGroup;

        public ToggleGroup group
        {
            get { return itsGroup; }
            set
            {
                itsGroup?.itsToggles.Remove(this);
                itsGroup = value;
                itsGroup?.itsToggles.Add(this);
                if (m_IsOn) itsGroup?.NotifyToggleOn(this);
            }
        }

        public bool isOn { get { return m_IsOn; } set { Set(value, true); } }

        void Set(bool theValue, bool theNotify)
        {
            if (m_IsOn == theValue) return;
            m_IsOn = theValue;
            if (m_IsOn) itsGroup?.NotifyToggleOn(this);
            if (theNotify) onValueChanged.Invoke(m_IsOn);
        }

        void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (m_IsOn && itsGroup != null && !itsGroup.allowSwitchOff) return;
            isOn = !isOn;
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) InternalToggle();
        }
        public virtual void OnSubmit(BaseEventData eventData) { InternalToggle(); }
    }

    // Shared by Slider and Scrollbar: a pointer press or drag sets the value from the pointer's place in the track.
    public abstract partial class PointerValueControl : Selectable, IPointerDownHandler, IDragHandler, IInitializePotentialDragHandler
    {
        public RectTransform handleRect;
        protected abstract bool IsVerticalAxis { get; }
        protected abstract bool IsReversed { get; }
        protected abstract void SetNormalized(float theValue);

        protected void UpdateDrag(PointerEventData theData)
        {
            RectTransform aTrack = handleRect != null && handleRect.parent is RectTransform aParent ? aParent : transform as RectTransform;
            if (aTrack == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(aTrack, theData.position, null, out Vector2 aLocal)) return;
            Rect aRect = aTrack.rect;
            int anAxis = IsVerticalAxis ? 1 : 0;
            float aSize = anAxis == 0 ? aRect.width : aRect.height;
            if (aSize <= 0f) return;
            float aValue = Mathf.Clamp01((aLocal[anAxis] - aRect.min[anAxis]) / aSize);
            SetNormalized(IsReversed ? 1f - aValue : aValue);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) UpdateDrag(eventData);
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) UpdateDrag(eventData);
        }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { eventData.useDragThreshold = false; }
    }

    public partial class Slider : PointerValueControl
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public partial class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public Direction direction;
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        [SerializeField] float m_Value;

        public float value { get { return m_Value; } set { Set(value, true); } }
        public float normalizedValue
        {
            get { return Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, m_Value); }
            set { this.value = Mathf.Lerp(minValue, maxValue, value); }
        }

        void Set(float theValue, bool theNotify)
        {
            float aValue = Mathf.Clamp(theValue, minValue, maxValue);
            if (wholeNumbers) aValue = Mathf.Round(aValue);
            if (m_Value == aValue) return;
            m_Value = aValue;
            if (theNotify) onValueChanged.Invoke(aValue);
        }

        protected override bool IsVerticalAxis { get { return direction == Direction.BottomToTop || direction == Direction.TopToBottom; } }
        protected override bool IsReversed { get { return direction == Direction.RightToLeft || direction == Direction.TopToBottom; } }
        protected override void SetNormalized(float theValue) { normalizedValue = theValue; }
    }

    public partial class Scrollbar : PointerValueControl
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public partial class ScrollEvent : UnityEvent<float> { }
        public ScrollEvent onValueChanged = new ScrollEvent();
        public Direction direction;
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

        protected override bool IsVerticalAxis { get { return direction == Direction.BottomToTop || direction == Direction.TopToBottom; } }
        protected override bool IsReversed { get { return direction == Direction.RightToLeft || direction == Direction.TopToBottom; } }
        protected override void SetNormalized(float theValue) { value = theValue; }
    }
}
