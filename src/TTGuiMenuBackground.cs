/*
 * Keeps the background colour in step between the colour chooser, TTData and the network. Chooser
 * changes are stored in TTData as HSLA and RGBA and sent to the network client. Changes to the
 * data's colour are pushed back into the chooser. The IsPro setting switches between the chooser
 * and the older palette.
 */
using UnityEngine;

public class TTGuiMenuBackground : TTGuiControl
{
    private TTData itsData = null;

    public TTGuiColorChooser itsColorChooser = null;

    public GameObject itsColorPalette = null;

    /// <summary>
    /// Any value set in the Inspector is replaced by the lookup in OnGuiStarted.
    /// </summary>
    public TTNetworkClient itsNetworkClient;

    // Unity method: called from KGFObject during variable initialisation.
    // Called AFTER KGFAwake is completed.
    public override void OnGuiStarted()
    {
        base.OnGuiStarted();

        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventBackgroundColorChanged += HandleEventBackgroundColorChanged;

        itsColorChooser.EventColorChanged += HandleEventColorChooserColorChanged;

        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
    }

    protected override void HandleSettingChanged(TTSetting theSetting)
    {
        base.HandleSettingChanged(theSetting);

        if (theSetting == TTSetting.IsPro)
        {
            if (!TTProductIdentity.ShowProUI)
            {
                // hide the rainbow color picker
                itsColorChooser.gameObject.SetActive(false);

                // show the old non-pro palette
                itsColorPalette.SetActive(true);
            }
            else
            {
                // show the rainbow color picker
                itsColorChooser.gameObject.SetActive(true);

                // hide the old non-pro palette
                itsColorPalette.SetActive(false);
            }
        }
    }

    // Event handling methods.

    void HandleEventColorChooserColorChanged(Color theColor)
    {
        Color aColor = theColor;
        // Alpha is forced to 1 before the colour is stored or sent.
        aColor.a = 1.0f;

        itsData.SetBackgroundColorHSLA(aColor, false);
        // RGBA is worked out from the HSLA value read back from the data, not from the raw chooser
        // colour.
        itsData.SetBackgroundcolorRGBA(KGFUtility.HSL_to_RGB(itsData.GetBackgroundColorHSLA(true)));

        // The colour sent is the chooser's HSL-form value with alpha 1.
        itsNetworkClient.SendChangeBackgroundColor(aColor);
    }

    void HandleEventBackgroundColorChanged(bool theFromNetwork)
    {
        // OnEnable can run before OnGuiStarted has set itsData.
        if (itsData == null)
            return;

        Color aBackgroundColorHSL = itsData.GetBackgroundColorHSLA(true);
        // theFromNetwork is not used, so local and network changes update the chooser the same
        // way.
        itsColorChooser.SetColorHSL(aBackgroundColorHSL, false);
        itsColorChooser.SetAlpha(aBackgroundColorHSL.a, false);
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Brings the chooser in line with the stored colour every time the menu is enabled.
        HandleEventBackgroundColorChanged(false);
    }
}
