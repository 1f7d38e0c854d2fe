using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Handles user input for the drawing application.
/// Coordinates between player input, GUI components, and data model.
/// </summary>
public class TTInput : KGFObject, IInitializable
{
    /// <summary>
    /// Step added to or subtracted from the brush size for each scroll event; the Range attribute
    /// limits it to 0.01–0.1 in the Inspector.
    /// </summary>
    [Header("Settings")]
    [SerializeField][Range(0.01f, 0.1f)]
    private float _brushSizeSpeed = 0.04f;
    
    private TTData                itsData;
    private TTGuiPanelInspectorPaint itsInspectorPaint;
    private TTGuiWorkspaceDraw    itsWorkspaceDraw;
    private TTGuiLayerArea        itsLayerArea;
    private TTSceneGraph          itsSceneGraph;

    [Header("References")]
    public TTGuiSlider itsSliderLayerTransparency;
    public TTGuiSlider itsSliderLayerTransparencyMulti;

    [SerializeField]
    private PlayerInput _playerInput;

    /// <summary>
    /// Resolved again on every access and never cached, so it can be null when no recorder is
    /// registered.
    /// </summary>
    private IAnimationRecorder itsAnimationManager
    {
        get { return Locator.Resolve<IAnimationRecorder>(); }
    }

    /// <summary>
    /// Initializes references to all required game components.
    /// </summary>
    public void Initialize()
    {
        // Must run before any input handler fires; the handlers use these fields without null
        // checks.
        itsData              = KGFAccessor.GetObject<TTData>();
        itsInspectorPaint    = KGFAccessor.GetObject<TTGuiPanelInspectorPaint>();
        itsWorkspaceDraw     = KGFAccessor.GetObject<TTGuiWorkspaceDraw>();
        itsLayerArea         = KGFAccessor.GetObject<TTGuiLayerArea>();
        itsSceneGraph        = KGFAccessor.GetObject<TTSceneGraph>();
    }

    /// <summary>
    /// Applies saved input action overrides at game start.
    /// </summary>
    private void Start()
    {
        // Only actions that are enabled at this point receive the saved overrides.
        ApplyOverrides();
    }
    
    /// <summary>
    /// Loads and applies any saved input action overrides from user settings.
    /// </summary>
    public void ApplyOverrides()
    {
        // load overrides
        Dictionary<string, string> overrides = TTGlobals.GetInputOverrides();
        
        // apply them to the action
        foreach (InputAction action in InputSystem.ListEnabledActions())
        {
            // Clear any existing overrides
            action.RemoveAllBindingOverrides();
            // All overrides are cleared first, so a binding whose path is no longer in the saved
            // set goes back to its default.
            foreach (var binding in action.bindings)
            {
                // Saved overrides are keyed by the binding's default path, so every binding in
                // this action with that path gets the same override.
                if (overrides.ContainsKey(binding.path))
                {
                    int index = GetBindingIndex(action, binding);
                    action.ApplyBindingOverride(index, overrides[binding.path]);
                }
            }
        }
    }
    
    /// <summary>
    /// Finds the binding index for a given binding within an action.
    /// </summary>
    /// <param name="theAction">The input action containing the binding</param>
    /// <param name="theBinding">The binding to find the index for</param>
    /// <returns>The binding index or 0 if not found</returns>
    public int GetBindingIndex(InputAction theAction, InputBinding theBinding)
    {
        // Returns 0 both for a match at index 0 and for no match, so a caller cannot tell the two
        // apart.
        int index = 0;
        while (index < theAction.bindings.Count)
        {
            var binding = theAction.bindings[index];
            if (binding.Matches(theBinding)) return index;
            index++;
        }
        return 0;
    }

    /// <summary>
    /// Input handler for deleting the currently selected scene graph node.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void DeleteNode(InputAction.CallbackContext context)
    {
        // Callbacks also arrive for phases other than the triggering one; acting only when
        // triggered runs the command once per press.
        if (context.action.triggered == false)
            return;

        itsData.DeleteNode();
    }

    /// <summary>
    /// Input handler for duplicating the currently selected scene graph node.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void DuplicateNode(InputAction.CallbackContext context)
    {
        if (context.action.triggered == false)
            return;

        itsData.DuplicateLayer();
    }

    /// <summary>
    /// Input handler for aiming mode.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void Aiming(InputAction.CallbackContext context)
    {
        // Any callback that is not the triggering one counts as a release, so the End call can
        // come more than once per press or without a Start, and must tolerate that.
        if (context.action.triggered == true)
            itsData.SetAimingStart();
        else
            itsData.SetAimingEnd();
    }

    /// <summary>
    /// Input handler for grouping selected scene graph layers.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void GroupLayers(InputAction.CallbackContext context)
    {
        if (context.action.triggered == false)
            return;

        itsData.GroupSelectedLayers();
    }

    /// <summary>
    /// Input handler for ungrouping selected scene graph layers.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void UnGroupLayers(InputAction.CallbackContext context)
    {
        if (context.action.triggered == false)
            return;

        itsData.UnGroupSelectedLayers();
    }

    /// <summary>
    /// Input handler for animation recording toggle.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void Recording(InputAction.CallbackContext context)
    {
        if (context.action.triggered == true)
        {
            itsData.SetRecordingAnimationStatus(TTData.eRecordingAnimationStatus.eRecording);
        }
        else
        {
            // Recording is stopped in the recorder before the status drops to eNone. With no
            // recorder registered, only the status changes.
            itsAnimationManager?.RecordAnimations(false);
            itsData.SetRecordingAnimationStatus(TTData.eRecordingAnimationStatus.eNone);
        }
    }

    /// <summary>
    /// Input handler for zoom functionality.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void Zoom(InputAction.CallbackContext context)
    {
        if (context.action.triggered == true)
            itsData.SetZoomStart();
        else
            itsData.SetZoomEnd(null);
    }

    /// <summary>
    /// Input handler for selection functionality.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void Select(InputAction.CallbackContext context)
    {
        if (context.action.triggered == true)
        {
            itsData.SetSelectStart();
        }
        else
        {
            itsData.SetSelectEnd();
        }
    }

    /// <summary>
    /// Input handler for eraser functionality.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void Erase(InputAction.CallbackContext context)
    {
        if (context.action.triggered == true)
            itsData.SetEraserStart();
        else
            itsData.SetEraserEnd();
    }

    /// <summary>
    /// Input handler for flipping the selected node.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void Flip(InputAction.CallbackContext context)
    {
        if (context.action.triggered == false)
            return;

        itsData.FlipNode();
    }

    /// <summary>
    /// Input handler for color picking from the canvas.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void PickColor(InputAction.CallbackContext context)
    {
        if (context.action.triggered == true)
            itsData.SetColorPickingStart();
        else
            itsData.SetColorPickingEnd();
    }

    /// <summary>
    /// Input handler for creating a new layer in the scene graph.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void NewLayer(InputAction.CallbackContext context)
    {
        // Outside paint mode the first press only switches to paint mode; no layer is created
        // until the next press.
        if (context.action.triggered == true)
        {
            if (itsData.GetGuiMode() == TTData.eGuiMode.ePaint)
            {
                TTGuiFlash.GenerateFlash(null);

                // Pointers held during the press are released before the layer is created and
                // pressed again afterwards, so they do not stay down across the layer change.
                itsWorkspaceDraw.AllPointersUp();
                itsLayerArea.CreateNewLayer();
                itsWorkspaceDraw.AllPointersDown();
            }
            else
            {
                itsLayerArea.SwitchToPaintMode();
            }
        }
    }

    /// <summary>
    /// Input handler for scaling up the currently selected node.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void ScaleUp(InputAction.CallbackContext context)
    {
        if (context.action.triggered == false)
            return;

        itsData.EventNodeScaleUp.Invoke();
    }

    /// <summary>
    /// Input handler for scaling down the currently selected node.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void ScaleDown(InputAction.CallbackContext context)
    {
        if (context.action.triggered == false)
            return;

        itsData.EventNodeScaleDown.Invoke();
    }

    /// <summary>
    /// Input handler for zooming in the camera view.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void ZoomIn(InputAction.CallbackContext context)
    {
        if (context.action.triggered == false)
            return;

        itsData.EventZoomIn.Invoke();
    }

    /// <summary>
    /// Input handler for zooming out the camera view.
    /// </summary>
    /// <param name="context">Input action context containing trigger state</param>
    public void ZoomOut(InputAction.CallbackContext context)
    {
        if (context.action.triggered == false)
            return;

        itsData.EventZoomOut.Invoke();
    }

    /// <summary>
    /// Input handler for adjusting the hue of the brush color.
    /// </summary>
    /// <param name="context">Input action context with slider value</param>
    public void ColorHue(InputAction.CallbackContext context)
    {
        // The HSLA color is packed into a Color as r=hue, g=saturation, b=luminance, a=alpha.
        // Reading the current value first means only the one channel changes. The input value is
        // passed on without clamping.
        Color color = itsData.GetBrushColorHSLA(true);
        color.r = context.action.ReadValue<float>();
        itsData.SetBrushColorHSLA(color);
    }

    /// <summary>
    /// Input handler for adjusting the saturation of the brush color.
    /// </summary>
    /// <param name="context">Input action context with slider value</param>
    public void ColorSaturation(InputAction.CallbackContext context)
    {
        Color color = itsData.GetBrushColorHSLA(true);
        color.g = context.action.ReadValue<float>();
        itsData.SetBrushColorHSLA(color);
    }

    /// <summary>
    /// Input handler for adjusting the luminance of the brush color.
    /// </summary>
    /// <param name="context">Input action context with slider value</param>
    public void ColorLuminance(InputAction.CallbackContext context)
    {
        Color color = itsData.GetBrushColorHSLA(true);
        color.b = context.action.ReadValue<float>();
        itsData.SetBrushColorHSLA(color);
    }

    /// <summary>
    /// Input handler for adjusting the alpha (transparency) of the brush color.
    /// </summary>
    /// <param name="context">Input action context with slider value</param>
    public void ColorAlpha(InputAction.CallbackContext context)
    {
        Color color = itsData.GetBrushColorHSLA(true);
        color.a = context.action.ReadValue<float>();
        itsData.SetBrushColorHSLA(color);
    }

    /// <summary>
    /// Input handler for adjusting the size of the brush.
    /// </summary>
    /// <param name="context">Input action context with slider value</param>
    public void BrushSize(InputAction.CallbackContext context)
    {
        itsInspectorPaint.SetBrushSize(context.action.ReadValue<float>());
    }
    
    /// <summary>
    /// Input handler for adjusting brush size by mouse scroll wheel increments.
    /// </summary>
    /// <param name="context">Input action context with scroll wheel value</param>
    public void BrushSizeScroll(InputAction.CallbackContext context)
    {
        float scrollInput = context.action.ReadValue<float>();
        // Only the sign of the scroll counts, not its size. For example, with size 0.5 and speed
        // 0.04, a scroll of -120 gives 0.46.
        if (scrollInput == 0) return;
        
        // Only the x component of the brushometer size is used as the current size.
        Vector3 currentSize = itsInspectorPaint.itsBrushometer.GetSize();
        
        // Determine direction and set increment value
        float sizeChange = currentSize.x;
        if (scrollInput < 0) // Scroll down - decrease size
            sizeChange -= _brushSizeSpeed;
        else if (scrollInput > 0) // Scroll up - increase size
            sizeChange += _brushSizeSpeed;
            
        itsInspectorPaint.SetBrushSize(sizeChange);
    }

    /// <summary>
    /// Input handler for adjusting the opacity of the current layer.
    /// </summary>
    /// <param name="context">Input action context with slider value</param>
    public void LayerAlpha(InputAction.CallbackContext context)
    {
        ChangeLayerAlpha(context.action.ReadValue<float>());
    }
    
    /// <summary>
    /// Updates the opacity of the selected layer(s) based on their selection state.
    /// Handles both single layer and multi-layer selection scenarios.
    /// </summary>
    /// <param name="theAlpha">New alpha value for the layer(s)</param>
    private void ChangeLayerAlpha(float theAlpha)
    {
        // With nothing selected, nothing changes. One root node uses the single-layer slider, and
        // two or more use the multi-layer slider.
        var selectedNodes = itsSceneGraph.GetSceneGraphRootNodesSelected();
        bool useMultiSlider = false;
        
        // Determine which slider to use
        if (selectedNodes.Count > 1)
            useMultiSlider = true;
            
        if (selectedNodes.Count > 0)
        {
            if (useMultiSlider == false)
                itsSliderLayerTransparency.SetValue(theAlpha, true);            
            else
                itsSliderLayerTransparencyMulti.SetValue(theAlpha, true);
        }
    }

    /// <summary>
    /// Input handler for the escape key.
    /// </summary>
    public void Escape()
    {
        itsData.Escape();
    }

    /// <summary>
    /// Locks or unlocks input controls.
    /// </summary>
    /// <param name="active">Whether input should be unlocked (true) or locked (false)</param>
    public void SetPlayerInputActive(bool active)
    {
        // While input is deactivated, none of the handlers above receive callbacks.
        if (active == true)
            _playerInput.ActivateInput();
        else
            _playerInput.DeactivateInput();
    }
}
