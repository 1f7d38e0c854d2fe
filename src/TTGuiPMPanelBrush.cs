/*
 * Brush toolbar that forwards eraser and aimer presses and releases to two ShiftToggle objects.
 * Each toggle is built with a start and end callback from TTData and its button. The toggles are
 * created in Start, so button events can reach them only after Start has run. A GUI mode change
 * resets both toggles, and the brush button's press and release handlers do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiPMPanelBrush : TTGuiControl
{
    public TTGuiButton itsButtonBrush;
    public TTGuiButton itsButtonEraser;
    public TTGuiButton itsButtonAimer;

    TTData itsData;

    ShiftToggle _eraserToggle;
    ShiftToggle _aimToggle;

    void Start()
    {
        itsData = KGFAccessor.GetObject<TTData>();

        // Each toggle gets its TTData start and end actions and its button; press and release are
        // forwarded to it unchanged.
        _eraserToggle = new ShiftToggle(itsData.SetEraserStart, itsData.SetEraserEnd, itsButtonEraser);
        _aimToggle    = new ShiftToggle(itsData.SetAimingStart,  itsData.SetAimingEnd,  itsButtonAimer);

        itsData.EventGuiModeChanged += HandleEventGuiModeChanged;

        itsButtonBrush.EventPressed += HandleEventButtonBrushPressed;
        itsButtonBrush.EventReleased += HandleEventButtonBrushReleased;

        itsButtonEraser.EventPressed += HandleEventButtonEraserPressed;
        itsButtonEraser.EventReleased += HandleEventButtonEraserReleased;

        itsButtonAimer.EventPressed += HandleEventButtonAimerPressed;
        itsButtonAimer.EventReleased += HandleEventButtonAimerReleased;
    }

    void Update()
    {

    }

    void HandleEventButtonBrushPressed(TTGuiButton theButton, PointerEventData theData)
    {

    }

    void HandleEventButtonBrushReleased(TTGuiButton theButton, PointerEventData theData)
    {

    }

    void HandleEventButtonEraserPressed(TTGuiButton theButton, PointerEventData theData)
    {
        _eraserToggle.HandlePressed();
    }

    void HandleEventButtonEraserReleased(TTGuiButton theButton, PointerEventData theData)
    {
        _eraserToggle.HandleReleased();
    }

    void HandleEventButtonAimerPressed(TTGuiButton theButton, PointerEventData theData)
    {
        _aimToggle.HandlePressed();
    }

    void HandleEventButtonAimerReleased(TTGuiButton theButton, PointerEventData theData)
    {
        _aimToggle.HandleReleased();
    }

    /// <summary>
    /// The vacuum-layers flag is ignored, and both toggles are reset on any mode change.
    /// </summary>
    void HandleEventGuiModeChanged(bool theVacuumLayers)
    {
        _eraserToggle.Reset();
        _aimToggle.Reset();
    }
}
