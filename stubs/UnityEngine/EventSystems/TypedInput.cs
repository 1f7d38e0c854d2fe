// Stand-in for the touch, mouse and keyboard of Unity's input module: the typed commands tap, drag, down, up, key and
// type, delivered through the EventSystems handlers as Unity's touch input module delivers each finger.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public static partial class TypedInput
    {
        // Fingers kept down by `down`, in the order they went down, with the PATH each was typed with.
        static readonly List<KeyValuePair<string, PointerEventData>> sHeld = new List<KeyValuePair<string, PointerEventData>>();

        static TypedInput() { PlayerHost.EventReset += sHeld.Clear; }

        // A new finger takes the lowest id that no held finger has, as a touch screen numbers its fingers from 0.
        static int FreePointerId()
        {
            int anId = 0;
            while (sHeld.Exists(h => h.Value.pointerId == anId)) anId++;
            return anId;
        }

        static float ParseFloat(string theText) { return float.Parse(theText, CultureInfo.InvariantCulture); }

        // The object's centre on the screen.
        static Vector2 ScreenCentre(GameObject theObject)
        {
            RectTransform aRect = theObject.transform as RectTransform;
            if (aRect == null) return new Vector2(Screen.width / 2f, Screen.height / 2f);
            Vector3[] aCorners = new Vector3[4];
            aRect.GetWorldCorners(aCorners);
            Vector3 aCentre = (aCorners[0] + aCorners[2]) / 2f;
            Canvas aCanvas = theObject.GetComponentInParent<Canvas>();
            Camera aCamera = aCanvas != null && aCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? aCanvas.rootCanvas.worldCamera : null;
            return RectTransformUtility.WorldToScreenPoint(aCamera, aCentre);
        }

        // What a finger at the point would hit: the top-most raycast target. A target inside PATH is used as is; without
        // any hit (no graphic laid out there) the PATH object itself is pressed; a covering object takes the press, as it would.
        static GameObject PressTarget(GameObject thePathObject, PointerEventData theData)
        {
            RaycastResult aHit = Raycast(theData);
            if (!aHit.isValid) return thePathObject;
            if (aHit.gameObject.transform.IsChildOf(thePathObject.transform)) return aHit.gameObject;
            Debug.Log("[TypedInput] " + thePathObject.name + " is covered by " + aHit.gameObject.name + " at " + theData.position);
            return aHit.gameObject;
        }

        static RaycastResult Raycast(PointerEventData theData)
        {
            List<RaycastResult> aResults = new List<RaycastResult>();
            EventSystem.RaycastGraphics(theData, aResults);
            RaycastResult aResult = aResults.Count > 0 ? aResults[0] : new RaycastResult();
            theData.pointerCurrentRaycast = aResult;
            return aResult;
        }

        // Enter goes to the new object and its parents, exit to the old one and its parents, up to the common parent.
        static void HandleEnterExit(PointerEventData theData, GameObject theNewEnter)
        {
            if (theData.pointerEnter == theNewEnter) return;
            Transform aCommon = null;
            if (theData.pointerEnter != null && theNewEnter != null)
            {
                for (Transform t = theData.pointerEnter.transform; t != null && aCommon == null; t = t.parent)
                    if (theNewEnter.transform.IsChildOf(t)) aCommon = t;
            }
            if (theData.pointerEnter != null)
            {
                for (Transform t = theData.pointerEnter.transform; t != null && t != aCommon; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, theData, ExecuteEvents.pointerExitHandler);
                    theData.hovered.Remove(t.gameObject);
                }
            }
            theData.pointerEnter = theNewEnter;
            if (theNewEnter == null) return;
            for (Transform t = theNewEnter.transform; t != null && t != aCommon; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, theData, ExecuteEvents.pointerEnterHandler);
                theData.hovered.Add(t.gameObject);
            }
        }

        static PointerEventData Press(GameObject thePathObject, Vector2 thePosition)
        {
            int anId = FreePointerId();
            PointerEventData aData = new PointerEventData(EventSystem.current)
            {
                pointerId = anId, position = thePosition, pressPosition = thePosition, delta = Vector2.zero,
                button = PointerEventData.InputButton.Left, eligibleForClick = true, useDragThreshold = true
            };
            Input.PointerDown(anId, thePosition);
            GameObject anOver = PressTarget(thePathObject, aData);
            aData.pointerPressRaycast = aData.pointerCurrentRaycast;

            // A press elsewhere deselects, as Unity's input module does.
            EventSystem aSystem = EventSystem.current;
            if (aSystem != null && ExecuteEvents.GetEventHandler<ISelectHandler>(anOver) != aSystem.currentSelectedGameObject)
                aSystem.SetSelectedGameObject(null);

            HandleEnterExit(aData, anOver);
            GameObject aPressed = ExecuteEvents.ExecuteHierarchy(anOver, aData, ExecuteEvents.pointerDownHandler);
            if (aPressed == null) aPressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(anOver);
            aData.pointerPress = aPressed;
            aData.rawPointerPress = anOver;
            aData.clickTime = Time.unscaledTime;
            aData.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(anOver);
            if (aData.pointerDrag != null) ExecuteEvents.Execute(aData.pointerDrag, aData, ExecuteEvents.initializePotentialDrag);
            return aData;
        }

        static void Move(PointerEventData theData, Vector2 thePosition)
        {
            theData.delta = thePosition - theData.position;
            theData.position = thePosition;
            Input.PointerMove(theData.pointerId, thePosition);
            RaycastResult aHit = Raycast(theData);
            HandleEnterExit(theData, aHit.gameObject);
            if (theData.pointerDrag == null || theData.delta == Vector2.zero) return;

            float aThreshold = EventSystem.current != null ? EventSystem.current.pixelDragThreshold : 10f;
            if (!theData.dragging && (!theData.useDragThreshold || (theData.position - theData.pressPosition).sqrMagnitude >= aThreshold * aThreshold))
            {
                ExecuteEvents.Execute(theData.pointerDrag, theData, ExecuteEvents.beginDragHandler);
                theData.dragging = true;
            }
            if (!theData.dragging) return;
            // Once a drag starts on another handler, the pressed object is released and gets no click.
            if (theData.pointerPress != theData.pointerDrag)
            {
                ExecuteEvents.Execute(theData.pointerPress, theData, ExecuteEvents.pointerUpHandler);
                theData.eligibleForClick = false;
                theData.pointerPress = null;
                theData.rawPointerPress = null;
            }
            ExecuteEvents.Execute(theData.pointerDrag, theData, ExecuteEvents.dragHandler);
        }

        static void Release(PointerEventData theData)
        {
            theData.delta = Vector2.zero;
            Input.PointerUp(theData.pointerId);
            GameObject anOver = theData.pointerCurrentRaycast.gameObject ?? theData.pointerEnter;
            ExecuteEvents.Execute(theData.pointerPress, theData, ExecuteEvents.pointerUpHandler);
            GameObject aClickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(anOver);
            if (theData.pointerPress != null && theData.pointerPress == aClickHandler && theData.eligibleForClick)
                ExecuteEvents.Execute(theData.pointerPress, theData, ExecuteEvents.pointerClickHandler);
            if (theData.pointerDrag != null && theData.dragging)
                ExecuteEvents.Execute(theData.pointerDrag, theData, ExecuteEvents.endDragHandler);
            theData.eligibleForClick = false;
            theData.pointerPress = null;
            theData.rawPointerPress = null;
            theData.dragging = false;
            theData.pointerDrag = null;
            // A lifted finger leaves whatever it was over.
            HandleEnterExit(theData, null);
        }

        static GameObject FindOrWarn(string theCommand, string thePath)
        {
            GameObject anObject = PlayerHost.FindPath(thePath);
            if (anObject == null) Debug.LogWarning(theCommand + ": no active object at " + thePath);
            return anObject;
        }

        // tap PATH [SECONDS]: down in one frame, up, click and exit in the next (or after SECONDS, a long press).
        [PlayerCommand("tap")]
        static void CommandTap(string[] theArgs)
        {
            if (theArgs.Length == 0) { Debug.LogWarning("usage: tap PATH [SECONDS]"); return; }
            float aHold = 0f;
            string aPath = string.Join(" ", theArgs);
            if (theArgs.Length > 1 && float.TryParse(theArgs[theArgs.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float aSeconds))
            {
                aHold = aSeconds;
                aPath = string.Join(" ", theArgs, 0, theArgs.Length - 1);
            }
            GameObject anObject = FindOrWarn("tap", aPath);
            if (anObject == null) return;
            PlayerHost.RunCommandRoutine(TapRoutine(anObject, aHold));
        }

        static IEnumerator TapRoutine(GameObject theObject, float theHold)
        {
            PointerEventData aData = Press(theObject, ScreenCentre(theObject));
            float anUpTime = Time.time + theHold;
            do yield return null; while (Time.time < anUpTime);
            Release(aData);
        }

        // drag PATH X1 Y1 X2 Y2 [STEPS]: down at X1,Y1, a move in each of STEPS frames to X2,Y2, then up in the next frame.
        [PlayerCommand("drag")]
        static void CommandDrag(string[] theArgs)
        {
            if (theArgs.Length < 5) { Debug.LogWarning("usage: drag PATH X1 Y1 X2 Y2 [STEPS]"); return; }
            int aSteps = 10;
            int aNumbers = 4;
            if (theArgs.Length >= 6 && int.TryParse(theArgs[theArgs.Length - 1], out int aParsed) && float.TryParse(theArgs[theArgs.Length - 5], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                aSteps = Math.Max(1, aParsed);
                aNumbers = 5;
            }
            int aFirst = theArgs.Length - aNumbers;
            GameObject anObject = FindOrWarn("drag", string.Join(" ", theArgs, 0, aFirst));
            if (anObject == null) return;
            Vector2 aFrom = new Vector2(ParseFloat(theArgs[aFirst]), ParseFloat(theArgs[aFirst + 1]));
            Vector2 aTo = new Vector2(ParseFloat(theArgs[aFirst + 2]), ParseFloat(theArgs[aFirst + 3]));
            PlayerHost.RunCommandRoutine(DragRoutine(anObject, aFrom, aTo, aSteps));
        }

        static IEnumerator DragRoutine(GameObject theObject, Vector2 theFrom, Vector2 theTo, int theSteps)
        {
            PointerEventData aData = Press(theObject, theFrom);
            for (int i = 1; i <= theSteps; i++)
            {
                yield return null;
                Move(aData, Vector2.Lerp(theFrom, theTo, i / (float)theSteps));
            }
            yield return null;
            Release(aData);
        }

        // down PATH [X Y]: a new finger down at X,Y on PATH (its centre without X Y), kept down while other commands act.
        [PlayerCommand("down")]
        static void CommandDown(string[] theArgs)
        {
            int aPathWords = theArgs.Length >= 3 && float.TryParse(theArgs[theArgs.Length - 2], NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                && float.TryParse(theArgs[theArgs.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? theArgs.Length - 2 : theArgs.Length;
            if (aPathWords == 0) { Debug.LogWarning("usage: down PATH [X Y]"); return; }
            string aPath = string.Join(" ", theArgs, 0, aPathWords).Trim('/');
            GameObject anObject = FindOrWarn("down", aPath);
            if (anObject == null) return;
            Vector2 aPosition = aPathWords < theArgs.Length ? new Vector2(ParseFloat(theArgs[aPathWords]), ParseFloat(theArgs[aPathWords + 1])) : ScreenCentre(anObject);
            sHeld.Add(new KeyValuePair<string, PointerEventData>(aPath, Press(anObject, aPosition)));
        }

        // up PATH: lifts the first finger that `down` holds on PATH.
        [PlayerCommand("up")]
        static void CommandUp(string[] theArgs)
        {
            string aPath = string.Join(" ", theArgs).Trim('/');
            int anIndex = sHeld.FindIndex(h => h.Key == aPath);
            if (anIndex < 0) { Debug.LogWarning("up: no finger is held on " + aPath); return; }
            PointerEventData aData = sHeld[anIndex].Value;
            sHeld.RemoveAt(anIndex);
            Release(aData);
        }

        // key NAME [down|up|VALUE]: the input actions named NAME (or bound to a control named NAME) and the legacy key NAME.
        // Without a word the key is pressed in one frame and released in the next.
        [PlayerCommand("key")]
        static void CommandKey(string[] theArgs)
        {
            if (theArgs.Length == 0) { Debug.LogWarning("usage: key NAME [down|up|VALUE]"); return; }
            string aName = theArgs[0];
            List<InputAction> anActions = new List<InputAction>();
            foreach (InputAction anAction in InputAction.All)
            {
                if (string.Equals(anAction.name, aName, StringComparison.OrdinalIgnoreCase)) { anActions.Add(anAction); continue; }
                foreach (InputBinding aBinding in anAction.bindings)
                {
                    string aPath = aBinding.effectivePath ?? "";
                    if (string.Equals(aPath.Substring(aPath.LastIndexOf('/') + 1), aName, StringComparison.OrdinalIgnoreCase)) { anActions.Add(anAction); break; }
                }
            }
            bool anIsKey = Enum.TryParse(aName, true, out KeyCode aKey) && !int.TryParse(aName, out _);
            if (anActions.Count == 0 && !anIsKey) { Debug.LogWarning("key: no input action or key named " + aName); return; }
            string aMode = theArgs.Length > 1 ? theArgs[1].ToLowerInvariant() : "";
            if (aMode == "down" || aMode == "up")
            {
                float aValue = aMode == "down" ? 1f : 0f;
                if (anIsKey) { if (aValue > 0f) Input.KeyDown(aKey); else Input.KeyUp(aKey); }
                foreach (InputAction anAction in anActions) anAction.Drive(aValue);
            }
            else if (aMode.Length > 0)
            {
                float aValue = ParseFloat(aMode);
                foreach (InputAction anAction in anActions) anAction.Drive(aValue);
            }
            else PlayerHost.RunCommandRoutine(KeyRoutine(anIsKey ? aKey : KeyCode.None, anActions));
        }

        static IEnumerator KeyRoutine(KeyCode theKey, List<InputAction> theActions)
        {
            if (theKey != KeyCode.None) Input.KeyDown(theKey);
            foreach (InputAction anAction in theActions) anAction.Drive(1f);
            yield return null;
            if (theKey != KeyCode.None) Input.KeyUp(theKey);
            foreach (InputAction anAction in theActions) anAction.Drive(0f);
        }

        // type TEXT: the characters go into the open input field, then Enter submits it.
        [PlayerCommand("type")]
        static void CommandType(string[] theArgs)
        {
            InputField aField = OpenInputField();
            if (aField == null) { Debug.LogWarning("type: no input field is open"); return; }
            if (!aField.isFocused) aField.ActivateInputField();
            aField.MoveTextStart(false);
            aField.MoveTextEnd(true);
            foreach (char c in string.Join(" ", theArgs)) aField.Append(c);
            PlayerHost.RunCommandRoutine(SubmitRoutine(aField));
        }

        // Enter is held for one frame: the field submits and ends its edit, then the selected object gets the submit event.
        static IEnumerator SubmitRoutine(InputField theField)
        {
            Input.KeyDown(KeyCode.Return);
            if (theField.isFocused) theField.SubmitFromKeyboard();
            GameObject aSelected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (aSelected != null) ExecuteEvents.Execute(aSelected, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
            yield return null;
            Input.KeyUp(KeyCode.Return);
        }

        // The focused field, else the selected one, else the only active one.
        static InputField OpenInputField()
        {
            List<InputField> anActive = new List<InputField>();
            foreach (InputField aField in Object.FindObjectsByType<InputField>(FindObjectsSortMode.None))
            {
                if (!aField.isActiveAndEnabled || !aField.IsInteractable()) continue;
                if (aField.isFocused) return aField;
                anActive.Add(aField);
            }
            GameObject aSelected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            InputField aSelectedField = aSelected != null ? aSelected.GetComponent<InputField>() : null;
            if (aSelectedField != null && aSelectedField.isActiveAndEnabled) return aSelectedField;
            return anActive.Count == 1 ? anActive[0] : null;
        }
    }
}
