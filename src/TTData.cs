/*
 * Holds shared UI state for the drawing app, such as GUI mode, tool flags, brush and background
 * colours, client rect and current layer ID, and acts as an event hub for it. Most setters store a
 * value and then raise the matching Action if anything is subscribed. Many methods hold no state
 * and only raise an event, so listeners do the real work. Dispatch and ClearDispatch pass a Guid
 * and an action to a Dispatcher that Start creates. Each UpdateMethod call then asks that
 * dispatcher to process one command, so Start must run before anything is dispatched.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using static TTData;
using KGF.Threading;

public class TTData : KGFObject, ITickable
{
    /// <summary>
    /// These events are public Action fields, not C# events. Subscribers must add handlers with +=,
    /// because a plain = anywhere replaces every handler, and any code holding a reference can
    /// invoke them. Each raiser below checks for null first, so raising an event with no subscriber
    /// does nothing.
    /// </summary>
    public System.Action EventGuiModeChange;
    public System.Action<bool> EventGuiModeChanged;
    public System.Action<bool> EventBackgroundColorChanged;
    public System.Action EventClientRectChanged;
    public System.Action EventClientRectActionButtonChanged;
    public System.Action EventPointersStartActInWorkspace;
    public System.Action EventPointersStopActInWorkspace;
    public System.Action EventZoomStart;
    public System.Action<PointerEventData> EventZoomEnd;
    public System.Action EventSelectStart;
    public System.Action EventSelectEnd;
    public System.Action EventZoomTap;
    public System.Action EventZoomIn;
    public System.Action EventZoomOut;
    public System.Action EventEraserStart;
    public System.Action EventEraserEnd;
    public System.Action EventAimingStart;
    public System.Action EventAimingEnd;
    public System.Action<System.Guid> EventAnimationPause;
    public System.Action<System.Guid> EventAnimationContinue;
    public System.Action<System.Guid> EventAnimationDelete;
    public System.Action<System.Guid> EventAnimationManualControlEnable;
    public System.Action<System.Guid> EventAnimationManualControlDisable;
    public System.Action EventColorPickingStart;
    public System.Action EventColorPickingEnd;
    public System.Action EventRecordingAnimationStatusChanged;
    public System.Action EventRecordingStart;
    public System.Action EventRecordingStop;
    public System.Action EventVideoSharingStart;
    public System.Action EventVideoSharingStop;
    public System.Action EventRewindStart;
    public System.Action EventRewindEnd;
    public System.Action EventNodeDelete;
    public System.Action EventFinishDeletingNode;
    public System.Action<bool> EventNodeEdit;
    public System.Action EventNewLayer;
    public System.Action EventNodeFlip;
    public System.Action EventNodeScaleUp;
    public System.Action EventNodeScaleDown;
    public System.Action EventDuplicateLayer;
    public System.Action EventFreezeSelection;
    public System.Action EventSaveNode;
    public System.Action<bool> EventFullScreenStart;
    public System.Action EventFullScreenEnd;
    public System.Action EventOpenPictureLibrary;
    public System.Action EventActivateCamera;
    public System.Action EventCaptureScreenshot;
    public System.Action EventGroupSelectedLayers;
    public System.Action EventUnGroupSelectedLayers;
    public System.Action EventBrushChange;
    public System.Action EventBrushColorChanged;
    public System.Action EventChangeFavourites;
    public System.Action EventChangeDeckItems;
    public System.Action EventEscape;
    public System.Action<bool> EventUseLagacyUiChanged;
    public System.Action<System.Guid, float> EventNodeAlphaChanged;
    public System.Action<System.Guid, float> EventNodeAnimationSpeedChanged;
    public System.Action<System.Guid, float> EventNodeAnimationOffsetChanged;
    public System.Action<System.Guid, float> EventNodeLinearAnimationStrengthChanged;
    public System.Action EventFinishLine;

    /// <summary>
    /// ePaint is 10, eFullScreen is 12 and eAnimation follows as 13. Both mode fields start at 0,
    /// which is eStarting.
    /// </summary>
    public enum eGuiMode
    {
        eStarting,
        ePaint = 10,
        eFullScreen = 12,
        eAnimation
    }

    public enum eBrush
    {
        eNone,
        eLine,
        ePoint,
        eEraser
    }

    public enum eRecordingAnimationStatus
    {
        eNone,
        eRecording,
        eRecordingLinear
    }

    eGuiMode itsGuiModeCurrent = 0;
    /// <summary>
    /// After each SetGuiMode call this holds the mode that was current before it, even when that
    /// call repeated the same mode.
    /// </summary>
    eGuiMode itsGuiModeLast = 0;

    bool itsPointersActiveInWorkspace = false;
    bool itsZoomActive = false;
    bool itsSelectActive = false;
    bool itsEraserActive = false;
    bool itsAimingActive = false;
    bool itsColorPickingActive = false;
    eRecordingAnimationStatus itsRecordingAnimationStatus = eRecordingAnimationStatus.eNone;
    bool itsRecording = false;
    bool itsUseNDi = false;
    bool itsVideoSharingRunning = false;
    bool itsRewindActive = false;
    bool itsFullScreenActive = false;
    public bool ShowCursorInFullscreen = true;
    bool itsLoadingScreenIsOpened = false;
    eBrush itsBrush = eBrush.eNone;
    float itsBrushSize = 0.1f;
    bool itsCurrentLayerAnimationState = false;

    public float itsAAMinBrush = 1;
    public float itsAAMaxBrush = 1;

    /// <summary>
    /// These colours carry HSL components plus alpha, with hue in the r channel, as the hue wrap in
    /// the getters shows. itsBackgroundColorRGBA is stored separately and nothing here derives it
    /// from the HSLA value.
    /// </summary>
    Color itsBrushColorHSLA = Color.white;
    Color itsBackgroundColorHSLA = Color.white;
    Color itsBackgroundColorRGBA = Color.black;
    /// <summary>
    /// GetBrushSize multiplies the stored normalized size by this factor. Because the field is
    /// public, it can also be set from outside this class.
    /// </summary>
    public float itsBrushSizeMultiplicator = 1;
    float itsMinBrushSize = 0.02f;
    Rect itsClientRect = new Rect();
    /// <summary>
    /// A random Guid is created once per run as a "no layer" marker. itsCurrentLayerID starts at
    /// this value and NodeEdit compares against it. The value differs from run to run.
    /// </summary>
    public static Guid itsCurrentLayerIDNULL = Guid.NewGuid();
    Guid itsCurrentLayerID = itsCurrentLayerIDNULL;

    public bool VideoSharingRunning { get { return itsVideoSharingRunning; } }

    /// <summary>
    /// This stays null until Start runs; only UpdateMethod checks for that.
    /// </summary>
    Dispatcher itsDispatcher;

    protected override void KGFAwake()
    {
        base.KGFAwake();
        // This replaces the white initializer with black converted through KGFUtility.RGB_to_HSL.
        // It runs after the base awake logic.
        itsBackgroundColorHSLA = KGFUtility.RGB_to_HSL(Color.black);
    }

#region UnityEvents

    private void Start()
    {
        // Initialize dispatcher
        itsDispatcher = new Dispatcher();
    }

    int itsDispatchFrameCounter = 0;

    public void UpdateMethod()
    {
        // Trace: the counter goes from 0 to 1, equals 1 and is reset to 0. So one command is
        // processed on every call.
        itsDispatchFrameCounter++;
        if (itsDispatchFrameCounter == 1)
        {
            if (itsDispatcher != null)
                itsDispatcher.ProcessOneCommand();
            itsDispatchFrameCounter = 0;
        }
    }

#endregion


#region Setter and Getter
    /// <summary>
    /// Both branches raise their event on every call, even when the flag already had that value.
    /// </summary>
    public void SetPointersActiveInWorkspace(bool theActive)
    {
        itsPointersActiveInWorkspace = theActive;
        if (itsPointersActiveInWorkspace)
        {
            if (EventPointersStartActInWorkspace != null)
                EventPointersStartActInWorkspace.Invoke();
        }
        else
        {
            if (EventPointersStopActInWorkspace != null)
                EventPointersStopActInWorkspace.Invoke();
        }
    }

    public bool GetArePointersActiveInWorkspace()
    {
        return itsPointersActiveInWorkspace;
    }

    public float GetAAMinBrush()
    {
        return itsAAMinBrush;
    }

    public float GetAAMaxBrush()
    {
        return itsAAMaxBrush;
    }

    /// <summary>
    /// EventGuiModeChange is raised before the switch on every call. EventGuiModeChanged is raised
    /// after it, only if the mode actually changed. theVacuumLayers is passed through to that
    /// second event unchanged.
    /// </summary>
    public void SetGuiMode(eGuiMode theGuiMode, bool theVacuumLayers = true)
    {
        if (EventGuiModeChange != null)
            EventGuiModeChange();

        itsGuiModeLast = itsGuiModeCurrent;
        itsGuiModeCurrent = theGuiMode;

        // Example: moving from ePaint to eAnimation sets last to ePaint and raises the event.
        // Calling again with eAnimation sets last to eAnimation and raises nothing.
        if (itsGuiModeLast != itsGuiModeCurrent && EventGuiModeChanged != null)
                EventGuiModeChanged(theVacuumLayers);
    }

    public void ReportUseLagacyUiChanged(bool useLegacy)
    {
        if (EventUseLagacyUiChanged != null)
            EventUseLagacyUiChanged(useLegacy);
    }

    public eGuiMode GetGuiMode()
    {
        return itsGuiModeCurrent;
    }

    public eGuiMode GetGuiModeLast()
    {
        return itsGuiModeLast;
    }

    /// <summary>
    /// itsDispatcher is only assigned in Start. Calling Dispatch or ClearDispatch before Start has
    /// run would throw a NullReferenceException.
    /// </summary>
    public void Dispatch(System.Guid theID, System.Action theAction)
    {
        itsDispatcher.Dispatch(theID, theAction);
    }

    public void ClearDispatch(System.Guid theID)
    {
        itsDispatcher.ClearDispatch(theID);
    }

    /// <summary>
    /// No event is raised here. Passing itsCurrentLayerIDNULL marks that no layer is current, which
    /// makes NodeEdit do nothing.
    /// </summary>
    public void SetCurrentLayerID (System.Guid theLayerID)
    {
        itsCurrentLayerID = theLayerID;
    }

    public System.Guid GetCurrentLayerID()
    {
        return itsCurrentLayerID;
    }

    public void SetCurrentLayerAnimationState(bool theAnimationState)
    {
        itsCurrentLayerAnimationState = theAnimationState;
    }

    public bool GetCurrentLayerAnimationState()
    {
        return itsCurrentLayerAnimationState;
    }

    /// <summary>
    /// The event carries no arguments, so listeners read the new rect through GetClientRect.
    /// </summary>
    public void SetClientRect(Rect theClientRect)
    {
        itsClientRect = theClientRect;
        if (EventClientRectChanged != null)
            EventClientRectChanged();
    }

    public void SetZoomStart()
    {
        itsZoomActive = true;
        if (EventZoomStart != null)
            EventZoomStart();
    }

    /// <summary>
    /// The pointer data that ends the zoom gesture is passed to listeners unchanged.
    /// </summary>
    public void SetZoomEnd(PointerEventData theData)
    {
        itsZoomActive = false;
        if (EventZoomEnd != null)
            EventZoomEnd(theData);
    }

    public void ZoomTap()
    {
        if (EventZoomTap != null)
            EventZoomTap();
    }

    public void SetSelectStart()
    {
        itsSelectActive = true;
        if (EventSelectStart != null)
            EventSelectStart();
    }

    public void SetSelectEnd()
    {
        itsSelectActive = false;
        if (EventSelectEnd != null)
            EventSelectEnd();
    }

    public bool GetSelectActive()
    {
        return itsSelectActive;
    }

    public bool GetZoomActive()
    {
        return itsZoomActive;
    }

    public void SetEraserStart()
    {
        itsEraserActive = true;
        if (EventEraserStart != null)
            EventEraserStart();
    }
    public void SetEraserEnd()
    {
        itsEraserActive = false;
        if (EventEraserEnd != null)
            EventEraserEnd();
    }

    public bool GetEraserActive()
    {
        return itsEraserActive;
    }

    public void SetAimingStart()
    {
        itsAimingActive = true;
        if (EventAimingStart != null)
            EventAimingStart();
    }
    public void SetAimingEnd()
    {
        itsAimingActive = false;
        if (EventAimingEnd != null)
            EventAimingEnd();
    }

    public bool GetAimingActive()
    {
        return itsAimingActive;
    }

    /// <summary>
    /// These node-targeted methods store nothing. They only forward the node Guid to whichever
    /// listeners are subscribed.
    /// </summary>
    public void SetAnimationManualControlEnable (System.Guid theNodeID)
    {
        if (EventAnimationManualControlEnable != null)
            EventAnimationManualControlEnable(theNodeID);
    }

    public void SetAnimationManualControlDisable (System.Guid theNodeID)
    {
        if (EventAnimationManualControlDisable != null)
            EventAnimationManualControlDisable(theNodeID);
    }

    public void SetAnimationPause(System.Guid theNodeID)
    {
        if (EventAnimationPause != null)
            EventAnimationPause(theNodeID);
    }

    public void SetAnimationContinue(System.Guid theNodeID)
    {
        if (EventAnimationContinue != null)
            EventAnimationContinue(theNodeID);
    }

    public void DeleteAnimation (System.Guid theNodeID)
    {
        if (EventAnimationDelete != null)
            EventAnimationDelete(theNodeID);
    }
    public void SetColorPickingStart()
    {
        itsColorPickingActive = true;
        if (EventColorPickingStart != null)
            EventColorPickingStart();
    }
    public void SetColorPickingEnd()
    {
        itsColorPickingActive = false;
        if (EventColorPickingEnd != null)
            EventColorPickingEnd();
    }

    public bool GetColorPickingActive()
    {
        return itsColorPickingActive;
    }

    [KGFEventExpose]
    public void SetRecordingAnimationStatus(eRecordingAnimationStatus theRecordingStatus)
    {
        // The status is stored before the event is raised, so a handler calling
        // GetRecordingAnimationStatus sees the new value.
        itsRecordingAnimationStatus = theRecordingStatus;
        if (EventRecordingAnimationStatusChanged != null)
            EventRecordingAnimationStatusChanged();
    }

    public eRecordingAnimationStatus GetRecordingAnimationStatus()
    {
        return itsRecordingAnimationStatus;
    }

    public void SetRecordingStart()
    {
        itsRecording = true;
        if (EventRecordingStart != null)
            EventRecordingStart();
    }


    public void SetRecordingStop()
    {
        itsRecording = false;
        if (EventRecordingStop != null)
            EventRecordingStop();
    }
    
    public bool GetRecording()
    {
        return itsRecording;
    }

    public bool GetUseNDI()
    {
        return itsUseNDi;
    }

    public void SetVideoSharingStart(bool theUseNDI = false)
    {
        // SetVideoSharingStop does not reset this flag, so GetUseNDI keeps reporting the last
        // start's choice after sharing stops.
        itsUseNDi = theUseNDI;
        itsVideoSharingRunning = true;
        if (EventVideoSharingStart != null)
            EventVideoSharingStart();
    }

    public void SetVideoSharingStop()
    {
        itsVideoSharingRunning = false;
        if (EventVideoSharingStop != null)
            EventVideoSharingStop();
    }
    public void SetRewindStart() {
        itsRewindActive = true;
        if (EventRewindStart != null)
            EventRewindStart();
    }


    public void SetRewindEnd() {
        itsRewindActive = false;
        if (EventRewindEnd != null)
            EventRewindEnd();
    }
	
    public bool GetRewindActive() {
        return itsRewindActive;
    }

    public Rect GetClientRect()
    {
        return itsClientRect;
    }

    /// <summary>
    /// The brush is stored only when the value differs; EventBrushChange is raised only when a
    /// handler is subscribed.
    /// </summary>
    public void SetBrush (eBrush theBrush)
    {
        // Example: calling SetBrush(eLine) twice raises EventBrushChange only once, unlike the
        // other setters here.
        if (itsBrush != theBrush)
        {
            itsBrush = theBrush;
            if (EventBrushChange != null)
                EventBrushChange();
        }
    }

    public eBrush GetBrush()
    {
        return itsBrush;
    }

    /// <summary>
    /// The value is stored as given, with no clamp against itsMinBrushSize.
    /// </summary>
    public void SetBrushSize (float theBrushSize)
    {
        itsBrushSize = theBrushSize;
    }

    public float GetBrushSizeNormalized()
    {
        return itsBrushSize;
    }
    /// <summary>
    /// Example: a normalized size of 0.1 with a multiplicator of 1 returns 0.1, and with a
    /// multiplicator of 50 it returns 5.
    /// </summary>
    public float GetBrushSize()
    {
        return itsBrushSize * itsBrushSizeMultiplicator;
    }

    public float GetBrushSizeMultiplicator()
    {
        return itsBrushSizeMultiplicator;
    }

    public float GetBrushSizeMin()
    {
        return itsMinBrushSize;
    }

    public void SetNodeAlpha(System.Guid theNodeID, float theAlpha)
    {
        if (EventNodeAlphaChanged != null)
            EventNodeAlphaChanged(theNodeID, theAlpha);
    }

    public void SetNodeAnimationSpeed(System.Guid theNodeID, float theAnimationSpeed)
    {
        if (EventNodeAnimationSpeedChanged != null)
            EventNodeAnimationSpeedChanged(theNodeID, theAnimationSpeed);
    }

    public void SetNodeAnimationOffset(System.Guid theNodeID, float theAnimationOffset)
    {
        if (EventNodeAnimationOffsetChanged != null)
            EventNodeAnimationOffsetChanged(theNodeID, theAnimationOffset);
    }

    public void SetNodeLinearAnimationStrength(System.Guid theNodeID, float theStrength)
    {
        if (EventNodeLinearAnimationStrengthChanged != null)
            EventNodeLinearAnimationStrengthChanged(theNodeID, theStrength);
    }

    public void FinishLine()
    {
        if (EventFinishLine != null)
            EventFinishLine();
    }

    public void SetBackgroundColorHSLA (Color theColor, bool theFromNetwork = false)
    {
        // theFromNetwork lets listeners tell local changes from changes received over the network.
        // The RGBA background value is not updated here.
        itsBackgroundColorHSLA = theColor;
        if (EventBackgroundColorChanged != null)
            EventBackgroundColorChanged(theFromNetwork);
    }

    public void SetBackgroundcolorRGBA (Color theColor)
    {
        itsBackgroundColorRGBA = theColor;
    }

    public Color GetBackgroundcolorRGBA()
    {
        return itsBackgroundColorRGBA;
    }

    public Color GetBackgroundColorHSLA(bool theHueIsNormalized)
    {
        Color theColor = itsBackgroundColorHSLA;

        if (theHueIsNormalized)
            theColor.r = theColor.r % 1;

        return theColor;
    }

    public void SetBrushColorHSLA(Color theColor)
    {
        itsBrushColorHSLA = theColor;
        if (EventBrushColorChanged != null)
            EventBrushColorChanged();
    }

    public void ChangeFavourites()
    {
        if (EventChangeFavourites != null)
            EventChangeFavourites();
    }

    public void ChangeDeckItems()
    {
        if (EventChangeDeckItems != null)
            EventChangeDeckItems();
    }

    public Color GetBrushColorHSLA(bool theHueIsNormalized)
    {
        Color theColor = itsBrushColorHSLA;

        if (theHueIsNormalized)
            theColor.r = theColor.r % 1;
        
        return theColor;
    }

    public void SetFullScreenStart(bool theShowCloseButton)
    {
        // The cursor shows or hides according to the public ShowCursorInFullscreen.
        Cursor.visible = ShowCursorInFullscreen;
        itsFullScreenActive = true;
        if (EventFullScreenStart != null)
            EventFullScreenStart(theShowCloseButton);
    }


    public void SetFullScreenEnd()
    {
        // The cursor is always made visible, whatever its state was before fullscreen began.
        Cursor.visible = true;
        itsFullScreenActive = false;
        if (EventFullScreenEnd != null)
            EventFullScreenEnd();
    }

    public bool GetFullScreen()
    {
        return itsFullScreenActive;
    }

    public bool GetVideoSharingRunning()
    {
        return itsVideoSharingRunning;
    }

    public void SetLoadingScreenIsOpened (bool theIsOpened)
    {
        itsLoadingScreenIsOpened = theIsOpened;
    }

    public bool GetLoadingScreenIsOpened ()
    {
        return itsLoadingScreenIsOpened;
    }

    public void CreateNewLayer ()
    {
        if (EventNewLayer != null)
            EventNewLayer();
    }
    public void NodeEdit(bool theSaveAnimationStateOfCurrentNode)
    {
        // The event is raised only when a handler exists and a real layer is current. Otherwise
        // the call is silently dropped.
        if (EventNodeEdit != null && GetCurrentLayerID() != itsCurrentLayerIDNULL)
            EventNodeEdit(theSaveAnimationStateOfCurrentNode);
    }

    public void DeleteNode()
    {
        if (EventNodeDelete != null)
            EventNodeDelete();
    }

    public void FinishDeletingNode()
    {
        if (EventFinishDeletingNode != null)
            EventFinishDeletingNode();
    }

    public void Escape()
    {
        // The log line is written only when a handler exists, so it shows that an escape actually
        // reached listeners.
        if (EventEscape != null)
        {
            Debug.Log("Escape1");
            EventEscape();
        }            
    }

    public void FlipNode ()
    {
        if (EventNodeFlip != null)
        {
            Debug.Log("Flip1");
            EventNodeFlip();
        }
    }

    public void DuplicateLayer()
    {
        if (EventDuplicateLayer != null)
            EventDuplicateLayer();
    }

    public void FreezeSelection()
    {
        if (EventFreezeSelection != null)
            EventFreezeSelection();
    }

    public void SaveNode()
    {
        if (EventSaveNode != null)
            EventSaveNode();
    }

    public void OpenPictureLibrary()
    {
        if (EventOpenPictureLibrary != null)
            EventOpenPictureLibrary();
    }

    public void ActivateCamera()
    {
        if (EventActivateCamera != null)
            EventActivateCamera();
    }

    public void CaptureScreenshot()
    {
        if (EventCaptureScreenshot != null)
            EventCaptureScreenshot();
    }

    public void GroupSelectedLayers()
    {
        if (EventGroupSelectedLayers != null)
            EventGroupSelectedLayers();
    }

    public void UnGroupSelectedLayers()
    {
        if (EventUnGroupSelectedLayers != null)
            EventUnGroupSelectedLayers();
    }
#endregion
}
