/*
 * Drives an anti-aliasing menu with two panels: the main panel picks the AA type (none, FXAA,
 * MSAA) and the MSAA panel picks the sample count (2x, 4x, 8x). StartInternal subscribes each
 * button's release event, and the handlers route into SwitchToAAType or SwitchMSAAQuality. Those
 * methods set the toggle states and the MSAA button label, then push the choice to the serialized
 * TTAASetting. When a panel opens, the same methods run with updateUIOnly set, so the UI mirrors
 * the values read back from TTAASetting without writing them again. OnEnable returns to the main
 * panel every time the menu is shown.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TTGuiMenuAASettings : TTGuiControl
{
    //-------------------------------------------------------------------------
    // public
    //-------------------------------------------------------------------------
    [Header("Buttons")]
    public TTGuiButton itsButtonBack;
    public TTGuiButton itsButtonBackToMain;
    
    public TTGuiButton itsButtonMSAASettings;
    public TTGuiText itsMSAASettingsGuiText;
    [Space(5f)]
    public TTGuiButton itsButtonDisable;
    public TTGuiButton itsButtonMedium;
    public TTGuiButton itsButtonMSAA;
    [Space(5f)]
    public TTGuiButton itsButton2xMSAA;
    public TTGuiButton itsButton4xMSAA;
    public TTGuiButton itsButton8xMSAA;
    
    //-------------------------------------------------------------------------
    // private
    //-------------------------------------------------------------------------
    [Header("References")]
    [SerializeField] private TTAASetting _itsAASetting;

    private TTGuiMenuManager _itsMenuManager;

    [Header("Panels")] 
    [SerializeField] private GameObject _mainPanel;
    [SerializeField] private GameObject _msaaPanel;
    
    private MSAAQuality _currentMSAAQuality;
    private string _cachedMSAAButtonText;
    
    //-------------------------------------------------------------------------
    // implemenation
    //-------------------------------------------------------------------------
    private void Start()
    {
        _cachedMSAAButtonText = itsButtonMSAASettings.GetText();

        // The separate text element is hidden, because the sample count is written into the MSAA
        // settings button's own label instead.
        itsMSAASettingsGuiText.enabled = false;
    }
    
    public override void StartInternal()
    {
        base.StartInternal();

        // The menu manager is looked up here because HandleButtonBackReleased needs it to return
        // to the graphics settings menu.
        _itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
        itsButtonBack.EventReleased += HandleButtonBackReleased;
        itsButtonMSAASettings.EventReleased += HandleMSAASettingsReleased;
        itsButtonBackToMain.EventReleased += HandleBackToMainReleased;

        itsButtonDisable.EventReleased += HandleButtonDisableReleased;
        // The FXAA ("medium") button is optional, so it is null-checked here and again in
        // SwitchToAAType; the other buttons are assumed to be assigned.
        if (itsButtonMedium != null) itsButtonMedium.EventReleased += HandleButtonMediumReleased;
        itsButtonMSAA.EventReleased += HandleButtonMSAAReleased;

        itsButton2xMSAA.EventReleased += Handle2xMSAAReleased;
        itsButton4xMSAA.EventReleased += Handle4xMSAAReleased;
        itsButton8xMSAA.EventReleased += Handle8xMSAAReleased;
    }
    
    /// <summary>
    /// Toggles on only the button whose type matches and leaves the MSAA sample-count button
    /// interactable only for MSAA. For example, FXAA gives Disable off, Medium on, MSAA off, and a
    /// non-interactable sample-count button. With updateUIOnly true, the stored setting is not
    /// written.
    /// </summary>
    private void SwitchToAAType(AAType type, bool updateUIOnly = false)
    {
        itsButtonDisable.SetToggled(type == AAType.None);
        if (itsButtonMedium != null) itsButtonMedium.SetToggled(type == AAType.FXAA);
        itsButtonMSAA.SetToggled(type == AAType.MSAA);
        itsButtonMSAASettings.SetInteractable(type == AAType.MSAA);

        if (updateUIOnly) 
            return;
        
        _itsAASetting.SwitchType(type);
    }
    
    /// <summary>
    /// Toggles on only the matching sample-count button and rebuilds the label. For x4, the label
    /// becomes " MSAA Sample Count:   4x". A value outside the three cases leaves the toggles
    /// unchanged and ends the label with no count.
    /// </summary>
    private void SwitchMSAAQuality(MSAAQuality quality, bool updateUIOnly = false)
    {
        string text = "";
        switch (quality)
        {
            case MSAAQuality.x2:
                text = "2x";
                itsButton2xMSAA.SetToggled(true);
                itsButton4xMSAA.SetToggled(false);
                itsButton8xMSAA.SetToggled(false);
                break;
            
            case MSAAQuality.x4:
                text = "4x";
                itsButton2xMSAA.SetToggled(false);
                itsButton4xMSAA.SetToggled(true);
                itsButton8xMSAA.SetToggled(false);
                break;
            
            case MSAAQuality.x8:
                text =  "8x";
                itsButton2xMSAA.SetToggled(false);
                itsButton4xMSAA.SetToggled(false);
                itsButton8xMSAA.SetToggled(true);
                break;
        }

        // UpdateData builds the same label format, so the two must be kept in step.
        itsButtonMSAASettings.SetText(" MSAA Sample Count:   " + text);

        if (updateUIOnly) 
            return;
        
        _itsAASetting.SetMSAAQuality(quality);
    }
    
    #region Event handling

    private void HandleButtonDisableReleased(TTGuiButton theButton, PointerEventData theData)
    {
        SwitchToAAType(AAType.None);
    }

    private void HandleButtonMediumReleased(TTGuiButton theButton, PointerEventData theData)
    {
        SwitchToAAType(AAType.FXAA);
    }

    private void HandleButtonMSAAReleased(TTGuiButton theButton, PointerEventData theData)
    {
        SwitchToAAType(AAType.MSAA);
    }
    
    private void Handle2xMSAAReleased(TTGuiButton theButton, PointerEventData theData)
    {
        SwitchMSAAQuality(MSAAQuality.x2);
    }

    private void Handle4xMSAAReleased(TTGuiButton theButton, PointerEventData theData)
    {
        SwitchMSAAQuality(MSAAQuality.x4);
    }
    
    private void Handle8xMSAAReleased(TTGuiButton theButton, PointerEventData theData)
    {
        SwitchMSAAQuality(MSAAQuality.x8);
    }

    private void HandleBackToMainReleased(TTGuiButton theButton, PointerEventData theData)
    {
        OpenMainPanel();
    }

    private void HandleButtonBackReleased(TTGuiButton theButton, PointerEventData theData)
    {
        _itsMenuManager.OpenMenuGraphicsSettings(true);
    }

    private void HandleMSAASettingsReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // A press is ignored unless SwitchToAAType has left this button interactable, which
        // happens only while MSAA is selected.
        if (!theButton.GetInteractable()) return;
        OpenMSAAPanel();
    }
    
    #endregion

    /// <summary>
    /// Swaps the panels, then refreshes the type toggles and the label through UpdateData. It then
    /// sets the 2x/4x/8x toggles from the stored quality with updateUIOnly, so nothing is written
    /// back.
    /// </summary>
    private void OpenMSAAPanel()
    {
        _mainPanel.SetActive(false);
        _msaaPanel.SetActive(true);
        UpdateData();
        
        MSAAQuality currentQuality = _itsAASetting.GetMSAAQuality();
        SwitchMSAAQuality(currentQuality, true);
    }

    private void OpenMainPanel()
    {
        _mainPanel.SetActive(true);
        _msaaPanel.SetActive(false);
    }

    /// <summary>
    /// Reads the AA type and MSAA quality from TTAASetting and updates the type toggles and the
    /// label without writing anything back. It does not touch the 2x/4x/8x toggles; OpenMSAAPanel
    /// sets those.
    /// </summary>
    public void UpdateData()
    {
        AAType currentType = _itsAASetting.GetAAType();
        SwitchToAAType(currentType, true);
        
        var text = "";
        var currentQuality = _itsAASetting.GetMSAAQuality();
        switch (currentQuality)
        {
            case MSAAQuality.x2: text = "2x"; break;
            case MSAAQuality.x4: text = "4x"; break;
            case MSAAQuality.x8: text = "8x"; break;
        }
        
        itsButtonMSAASettings.SetText(" MSAA Sample Count:   " + text);
    }
    
    /// <summary>
    /// Showing the menu always returns to the main panel, so an MSAA panel that was open earlier is
    /// not shown again.
    /// </summary>
    protected override void OnEnable()
    {
        OpenMainPanel();
    }
}
