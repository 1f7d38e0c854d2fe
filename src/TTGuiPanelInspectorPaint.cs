/*
 * Connects the paint inspector's brush controls to the shared TTData. Palette and color chooser
 * changes set the brush color, and size steps from the brushometer and the chooser adjust the
 * brush size. The aim and color-pick buttons forward presses and releases to ShiftToggle objects
 * built around TTData's start and end calls. Child control events are wired in KGFAwake, while
 * TTData is fetched and subscribed in Start. OnGuiStarted and changes to the IsPro setting switch
 * between palette UI and chooser UI.
 */
using UnityEngine;
using UnityEngine.UI;

public class TTGuiPanelInspectorPaint : TTGuiControl
{
    #region Vars
    public TTGuiBrushometer itsBrushometer;
    TTData itsData;
    public GameObject itsPanelLayerArea;
    ShiftToggle _aimToggle, _colorPickToggle;

    public TTGuiColorPalette itsColorPalette;
    public TTGuiColorChooser itsColorChooser;
    public TTGuiButton itsButtonAim;
    public TTGuiButtonLongEvent itsButtonColorPick;
    public TTGuiButton itsButtonEraser;
    public RectTransform itsPanelColorArea;
    public RectTransform itsLineHorizontal1, itsLineHorizontal2;
    #endregion Vars

    #region Unity Events
    protected override void KGFAwake()
    {
        base.KGFAwake();
        itsColorPalette.EventColorChanged += HandleEventColorPaletteColorChanged;
        itsBrushometer.EventBrushSizeChanged += HandleEventBrushSizeChanged;
        itsColorChooser.EventBrushSizeChanged += HandleEventBrushSizeChanged;
        itsColorChooser.EventColorChanged += HandleEventColorChooserColorChanged;
        itsButtonAim.EventPressed += HandleEventButtonAimPressed;
        itsButtonAim.EventReleased += HandleEventButtonAimReleased;
        itsButtonColorPick.EventPressed += HandleEventButtonColorPickPressed;
        itsButtonColorPick.EventReleased += HandleEventButtonColorPickReleased;
    }

    /***
	*	Initialize everything here
	*/
    void Start()
    {
        this.itsData = KGFAccessor.GetObject<TTData>();
        this.itsData.EventBrushColorChanged += HandleEventBrushColorChanged;
        // Each toggle receives TTData's start and end callbacks plus its button; the press and
        // release handlers below drive it.
        _aimToggle = new ShiftToggle(this.itsData.SetAimingStart, this.itsData.SetAimingEnd, this.itsButtonAim);
        _colorPickToggle = new ShiftToggle(this.itsData.SetColorPickingStart, this.itsData.SetColorPickingEnd, this.itsButtonColorPick);
        this.itsData.EventGuiModeChanged += HandleEventGuiModeChanged;

        // The starting size goes through SetBrushSize, so it is clamped into the range TTData
        // allows.
        SetBrushSize(0.75f);
    }
    #endregion Unity Events

    #region API
    /// <summary>
    ///     This code will only run after the GUI is started and ensures
    ///     that all code works fine
    /// </summary>
    public override void OnGuiStarted()
    {
        base.OnGuiStarted();
        this.UpdateSimpleMode();
    }
    #endregion API

    #region Methods
    void HandleEventButtonAimPressed(TTGuiButton theButton, UnityEngine.EventSystems.PointerEventData theData)
    {
        _aimToggle.HandlePressed();
    }

    void HandleEventButtonAimReleased(TTGuiButton theButton, UnityEngine.EventSystems.PointerEventData theData)
    {
        _aimToggle.HandleReleased();
    }

    /// <summary>
    /// Without Pro entitlement, color-pick presses and releases are not passed to the toggle.
    /// </summary>
    void HandleEventButtonColorPickPressed(TTGuiButton theButton, UnityEngine.EventSystems.PointerEventData theData)
    {
        if (!TTProductIdentity.HasProEntitlement)
        {
            return;
        }

        _colorPickToggle.HandlePressed();
    }

    void HandleEventButtonColorPickReleased(TTGuiButton theButton, UnityEngine.EventSystems.PointerEventData theData)
    {
        if (!TTProductIdentity.HasProEntitlement)
        {
            return;
        }

        _colorPickToggle.HandleReleased();
    }

    void HandleEventColorPaletteColorChanged(Color theColor)
    {
        // Palette colors arrive as RGB and are converted to HSL with alpha forced to 1, whereas
        // the chooser's handler below stores its color as delivered.
        Color nextColor = KGFUtility.RGB_to_HSL(theColor);
        nextColor.a = 1;
        this.itsData.SetBrushColorHSLA(nextColor);
    }

    void HandleEventColorChooserColorChanged(Color theColor)
    {
        this.itsData.SetBrushColorHSLA(theColor);
    }

    void HandleEventBrushSizeChanged(float theDifference)
    {
        // The event carries a step, not a size. The step is added to TTData's normalized size and
        // then clamped: 0.9 + 0.2 = 1.1, which is stored as 1.0.
        float showNormalized = this.itsData.GetBrushSizeNormalized() + theDifference;
        SetBrushSize(showNormalized);
    }

    void HandleEventBrushColorChanged()
    {
        // Mirrors TTData's brush color into the chooser, hue, saturation and lightness first and
        // then alpha.
        Color currentColor = this.itsData.GetBrushColorHSLA(true);
        this.itsColorChooser.SetColorHSL(currentColor, false);
        this.itsColorChooser.SetAlpha(currentColor.a, false);
    }
    #endregion Methods
    #region Brush API
    public void SetBrushSize(float theBrushSize)
    {
        // Clamps to the range from TTData's minimum to 1, then writes the same value to TTData and
        // the brushometer so both agree.
        theBrushSize = Mathf.Clamp(theBrushSize, this.itsData.GetBrushSizeMin(), 1.0f);
        
        this.itsData.SetBrushSize(theBrushSize);
        this.itsBrushometer.SetSize(theBrushSize);
    }

    void HandleEventGuiModeChanged(bool theVacuumLayers)
    {
        // Any change of GUI mode resets both toggles, whatever the new mode.
        _aimToggle.Reset();
        _colorPickToggle.Reset();
    }

    protected override void HandleSettingChanged(TTSetting theSetting)
    {
        base.HandleSettingChanged(theSetting);

        if (theSetting == TTSetting.IsPro)
        {
            UpdateSimpleMode();
        }
    }

    /// <summary>
    /// Basic UI turns clipping on, shows the palette, hides the chooser and presses the palette's
    /// default button. Pro UI turns clipping off, shows the chooser, hides the palette and sets the
    /// brush color to a fixed HSLA value. The Pro branch writes through itsData, which Start
    /// assigns.
    /// </summary>
    private void UpdateSimpleMode()
    {
        var simpleRectView = this.itsPanelColorArea.GetComponent<RectMask2D>();
        if (!TTProductIdentity.ShowProUI)
        {
            simpleRectView.enabled = true;
            this.itsColorPalette.gameObject.SetActive(true);
            this.itsColorChooser.gameObject.SetActive(false);
            this.itsColorChooser.CalculateScreenRect();
            this.itsColorPalette.GetComponent<TTGuiScrollView>().PressButtonDefault();
        }
        else
        {
            simpleRectView.enabled = false;
            this.itsColorPalette.gameObject.SetActive(false);
            this.itsColorChooser.gameObject.SetActive(true);
            this.itsColorChooser.CalculateScreenRect();

            this.itsData.SetBrushColorHSLA(new Color(0, 1, 1, 1));
        }
    }
    #endregion Brush API
}
