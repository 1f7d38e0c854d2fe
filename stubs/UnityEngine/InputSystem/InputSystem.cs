// Stand-in for the Input System package: InputAction with CallbackContext, InputBinding, InputActionAsset, PlayerInput, InputSystem.ListEnabledActions.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public partial struct InputBinding
    {
        public string path;
        public string overridePath;
        public InputBinding(string thePath) { path = thePath; overridePath = null; }
        public string effectivePath { get { return string.IsNullOrEmpty(overridePath) ? path : overridePath; } }
        // As Unity: the fields set in this binding must match the other's.
        public bool Matches(InputBinding theBinding)
        {
            return path == null || string.Equals(path, theBinding.path, StringComparison.OrdinalIgnoreCase);
        }
    }

    public partial class InputAction
    {
        static readonly List<InputAction> sAll = new List<InputAction>();
        readonly List<InputBinding> itsBindings = new List<InputBinding>();
        object itsValue;
        int itsPerformedFrame = -1;

        public string name { get; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public bool enabled { get { return phase != InputActionPhase.Disabled; } }
        public IReadOnlyList<InputBinding> bindings { get { return itsBindings; } }
        // True in the frame the action was performed, as Unity counts input updates.
        public bool triggered { get { return itsPerformedFrame == Time.frameCount; } }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) itsBindings.Add(new InputBinding(binding));
            sAll.Add(this);
        }

        public void Enable() { if (phase == InputActionPhase.Disabled) phase = InputActionPhase.Waiting; }
        public void Disable() { phase = InputActionPhase.Disabled; }

        public void RemoveAllBindingOverrides()
        {
            for (int i = 0; i < itsBindings.Count; i++) { InputBinding b = itsBindings[i]; b.overridePath = null; itsBindings[i] = b; }
        }

        public void ApplyBindingOverride(int theBindingIndex, string thePath)
        {
            InputBinding b = itsBindings[theBindingIndex];
            b.overridePath = thePath;
            itsBindings[theBindingIndex] = b;
        }

        /// <summary>
        /// A value of another type is converted with Convert.ChangeType, and default is returned if
        /// that fails. Unity throws InvalidOperationException when the requested type does not
        /// match the control's value type.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (itsValue is TValue aValue) return aValue;
            if (itsValue == null) return default;
            try { return (TValue)Convert.ChangeType(itsValue, typeof(TValue), System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception) { return default; }
        }

        // Drives the action as its control would: a press starts and performs it, a release (value 0) cancels it.
        internal void Drive(float theValue)
        {
            if (!enabled) return;
            itsValue = theValue;
            if (theValue == 0f)
            {
                if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed) Raise(InputActionPhase.Canceled, canceled);
                phase = InputActionPhase.Waiting;
                return;
            }
            if (phase == InputActionPhase.Waiting) Raise(InputActionPhase.Started, started);
            itsPerformedFrame = Time.frameCount;
            Raise(InputActionPhase.Performed, performed);
        }

        void Raise(InputActionPhase thePhase, Action<CallbackContext> theEvent)
        {
            phase = thePhase;
            try { theEvent?.Invoke(new CallbackContext(this, thePhase)); }
            catch (Exception anException) { Debug.LogException(anException); }
        }

        internal static IEnumerable<InputAction> All { get { return sAll.ToArray(); } }
        static InputAction() { PlayerHost.EventReset += () => sAll.Clear(); }

        public partial struct CallbackContext
        {
            readonly InputAction itsAction;
            readonly InputActionPhase itsPhase;
            internal CallbackContext(InputAction theAction, InputActionPhase thePhase) { itsAction = theAction; itsPhase = thePhase; }
            public InputAction action { get { return itsAction; } }
            public InputActionPhase phase { get { return itsPhase; } }
            public bool started { get { return itsPhase == InputActionPhase.Started; } }
            public bool performed { get { return itsPhase == InputActionPhase.Performed; } }
            public bool canceled { get { return itsPhase == InputActionPhase.Canceled; } }
            public TValue ReadValue<TValue>() where TValue : struct { return itsAction.ReadValue<TValue>(); }
        }
    }

    public partial class InputActionAsset : Object, IEnumerable<InputAction>
    {
        readonly List<InputAction> itsActions = new List<InputAction>();
        public InputAction AddAction(string theName, string theBinding = null)
        {
            InputAction anAction = new InputAction(theName, theBinding);
            itsActions.Add(anAction);
            return anAction;
        }
        public InputAction FindAction(string theName)
        {
            // Matching is by plain action name, ignoring case. Unity's FindAction also accepts
            // "map/action" names and action ids, and can be told to throw when nothing matches.
            return itsActions.Find(a => string.Equals(a.name, theName, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// An unknown name gives null here. Unity's asset indexer throws KeyNotFoundException
        /// instead.
        /// </summary>
        public InputAction this[string theName] { get { return FindAction(theName); } }
        public void Enable() { itsActions.ForEach(a => a.Enable()); }
        public void Disable() { itsActions.ForEach(a => a.Disable()); }
        public IEnumerator<InputAction> GetEnumerator() { return itsActions.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    // Calls its listeners for every phase of its actions, as Unity's PlayerInput does.
    public partial class PlayerInput : MonoBehaviour
    {
        public partial class ActionEvent : UnityEvent<InputAction.CallbackContext>
        {
            public string actionName;
            public ActionEvent() { }
            public ActionEvent(string theActionName) { actionName = theActionName; }
        }

        public InputActionAsset actions;
        public List<ActionEvent> actionEvents = new List<ActionEvent>();
        bool itsActive;

        void OnEnable() { ActivateInput(); }
        void OnDisable() { DeactivateInput(); }

        /// <summary>
        /// With no actions assigned, this returns without marking the input active, so a later call
        /// after actions is set still subscribes. Events always go to actionEvents; nothing here
        /// selects between notification behaviors as Unity does.
        /// </summary>
        public void ActivateInput()
        {
            if (itsActive || actions == null) return;
            itsActive = true;
            foreach (InputAction anAction in actions)
            {
                anAction.started += HandleAction;
                anAction.performed += HandleAction;
                anAction.canceled += HandleAction;
            }
            actions.Enable();
        }

        public void DeactivateInput()
        {
            if (!itsActive) return;
            itsActive = false;
            foreach (InputAction anAction in actions)
            {
                anAction.started -= HandleAction;
                anAction.performed -= HandleAction;
                anAction.canceled -= HandleAction;
            }
            actions.Disable();
        }

        void HandleAction(InputAction.CallbackContext theContext)
        {
            foreach (ActionEvent anEvent in actionEvents)
            {
                if (string.Equals(anEvent.actionName, theContext.action.name, StringComparison.OrdinalIgnoreCase)) anEvent.Invoke(theContext);
            }
        }
    }

    public static partial class InputSystem
    {
        public static List<InputAction> ListEnabledActions()
        {
            List<InputAction> aList = new List<InputAction>();
            foreach (InputAction anAction in InputAction.All) if (anAction.enabled) aList.Add(anAction);
            return aList;
        }
    }
}
