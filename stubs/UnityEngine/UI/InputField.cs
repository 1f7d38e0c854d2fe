// Stand-in for UnityEngine.UI.InputField: text, focus, selection, validation and the edit/submit events; typed input feeds it.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class InputField : Selectable, ISubmitHandler
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class EndEditEvent : UnityEvent<string> { }

        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public EndEditEvent onEndEdit = new EndEditEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public OnValidateInput onValidateInput;

        [SerializeField] string m_Text = "";
        int itsCaret;
        int itsAnchor;
        bool itsFocused;

        public bool isFocused { get { return itsFocused; } }
        public string text { get { return m_Text; } set { SetText(value, true); } }

        void SetText(string theText, bool theNotify)
        {
            theText = theText ?? "";
            if (m_Text == theText) return;
            m_Text = theText;
            itsCaret = Mathf.Min(itsCaret, m_Text.Length);
            itsAnchor = Mathf.Min(itsAnchor, m_Text.Length);
            if (theNotify) onValueChanged.Invoke(m_Text);
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            // Focus is set at once here; Unity's InputField defers activation to its next
            // LateUpdate, so isFocused stays false until then.
            itsFocused = true;
        }

        public void DeactivateInputField()
        {
            if (!itsFocused) return;
            itsFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public void MoveTextStart(bool theShift) { itsCaret = 0; if (!theShift) itsAnchor = 0; }
        public void MoveTextEnd(bool theShift) { itsCaret = m_Text.Length; if (!theShift) itsAnchor = itsCaret; }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !isFocused) ActivateInputField();
        }

        // A typed character replaces the selection, after onValidateInput may change or drop it ('\0').
        internal void Append(char theChar)
        {
            int aStart = Mathf.Min(itsCaret, itsAnchor), anEnd = Mathf.Max(itsCaret, itsAnchor);
            string aRest = m_Text.Remove(aStart, anEnd - aStart);
            if (onValidateInput != null) theChar = onValidateInput(aRest, aStart, theChar);
            if (theChar == '\0') return;
            itsCaret = itsAnchor = aStart + 1;
            SetText(aRest.Insert(aStart, theChar.ToString()), true);
            itsCaret = itsAnchor = Mathf.Min(aStart + 1, m_Text.Length);
        }

        // The Enter key on a focused single-line field: submit, then end the edit.
        internal void SubmitFromKeyboard()
        {
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }
    }
}
