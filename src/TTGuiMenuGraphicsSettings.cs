/*
 * Settings menu panel that sends header and anti-aliasing presses to other menus and lets one
 * toggle button choose the target frame rate. StartInternal caches the menu manager and wires the
 * handlers. A tap writes the chosen rate, and OnEnable reads the stored rate back into the toggle
 * each time the panel is shown.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using RenderHeads.Media.AVProMovieCapture;

public class TTGuiMenuGraphicsSettings : TTGuiControl
{
    private TTGuiMenuManager itsMenuManager;
    private TTData itsData;

    public TTGuiButton itsButtonHeader;
    public TTGuiButton itsButtonAASettings;
    public TTGuiButton itsButtonTargetFrameRate;

    public override void StartInternal()
    {
        base.StartInternal();

        itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
        itsData = KGFAccessor.GetObject<TTData>();

        itsButtonHeader.EventReleased += HandleButtonHeaderReleased;
        itsButtonAASettings.EventReleased += HandleButtonAASettingsReleased;

        // The frame-rate button is switched on in code, so it shows however it was left in the
        // scene.
        itsButtonTargetFrameRate.gameObject.SetActive(true);

        itsButtonTargetFrameRate.EventTap += HandleButtonTargetFrameRateTap;
    }

    private void HandleButtonAASettingsReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.OpenAASettings(specialBack: true);
    }

    void HandleButtonTargetFrameRateTap(object theObject, PointerEventData theData)
    {
        // Toggled gives 60 fps and untoggled gives 50; no other rate can be chosen here.
        int fps = itsButtonTargetFrameRate.GetToggled() ? 60 : 50;
        // Both the engine's frame rate and the stored setting get the same value so they stay in
        // step.
        Application.targetFrameRate = fps;
        TTGlobals.SetSettingTargetFrameRate(fps);
    }

    void HandleButtonHeaderReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.OpenMenuMain(true);
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Update fps UI
        int fps = TTGlobals.GetSettingTargetFramerate();
        // Only a stored 60 shows as toggled, and 50 or any other stored value leaves it off. This
        // only updates the button; Application.targetFrameRate is not set here.
        itsButtonTargetFrameRate.SetToggled(fps == 60);
    }
}
