/*
 * Welcome panel whose starting visibility comes from the ShowWelcomeScreen setting. Both its
 * buttons close every menu through TTGuiMenuManager.CloseAll and turn that setting off, so the
 * manager's Start no longer opens the welcome screen.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TTGuiMenuWelcome : TTGuiControl
{
    TTGuiMenuManager itsMenuManager;

    public TTGuiButton itsButtonStart;
    public TTGuiButton itsButtonClose;

    public ScrollSnapRect itsSnapRect;

    public override void OnBeforeGuiStart()
    {
        // Read before base.OnBeforeGuiStart so the base control sees the starting visibility from
        // the setting.
        itsIsActiveOnStart = TTGlobals.GetSetting(TTSetting.ShowWelcomeScreen, 1);

        itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();

        base.OnBeforeGuiStart();
    }

    public override void OnGuiStarted()
    {
        base.OnGuiStarted();

        itsButtonStart.EventReleased += HandleEventReleaseStart;
        itsButtonClose.EventReleased += HandleEventReleaseClose;
    }

    void HandleEventReleaseStart(TTGuiButton theButton, PointerEventData theData)
    {
        // Closing first hides this panel through the manager; clearing the setting affects only
        // later starts.
        itsMenuManager.CloseAll();
        TTGlobals.SetSetting(TTSetting.ShowWelcomeScreen, false);
    }

    void HandleEventReleaseClose(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.CloseAll();
        TTGlobals.SetSetting(TTSetting.ShowWelcomeScreen, false);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // itsMenuManager stays null until OnBeforeGuiStart runs, so the pager resets to page 0
        // only on enables after GUI start, and each later showing opens on the first page.
        if (itsMenuManager != null)
        {
            itsSnapRect.SetPage(0);
            itsSnapRect.SetPageSelection(itsSnapRect.GetNearestPage());
        }
    }
}
