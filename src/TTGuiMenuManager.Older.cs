/*
 * Adds fields for fourteen older settings panels to the menu manager, with one opener for each.
 * Each opener goes through OpenOlderMenu. Opening first calls CloseAll so that only the chosen
 * panel stays open, while closing affects only that one panel. CloseOlderMenus passes all fourteen
 * panels to MenuOpen with false.
 */
using UnityEngine;

/// <summary>
/// The older settings menus, each a panel of its own that opens as the other menus do.
/// </summary>
public partial class TTGuiMenuManager
{
    public GameObject itsPanelMenuGraphicsSettings;
    public GameObject itsPanelMenuAASettings;
    public GameObject itsPanelMenuCanvasFormat;
    public GameObject itsPanelMenuCaptureSettings;
    public GameObject itsPanelMenuVideoFramerate;
    public GameObject itsPanelMenuVideoCodec;
    public GameObject itsPanelMenuOutput;
    public GameObject itsPanelMenuOutputContent;
    public GameObject itsPanelMenuExternalDisplay;
    public GameObject itsPanelMenuExternalDisplaySettings;
    public GameObject itsPanelMenuUserInterface;
    public GameObject itsPanelMenuLanguage;
    public GameObject itsPanelMenuHelp;
    public GameObject itsPanelMenuPlayer;

    public void OpenMenuMain()
    {
        // Forwards to the overload that takes a bool, passing true.
        OpenMenuMain(true);
    }

    /// <summary>The message system's Pro offer opens the buy panel.</summary>
    public void OpenMenuBuy(bool theOpenControlEditor, bool theOpen = true)
    {
        OpenMenuBuy(theOpen);
    }

    public void OpenMenuGraphicsSettings(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuGraphicsSettings); }
    public void OpenAASettings(bool specialBack = false) { OpenOlderMenu(true, itsPanelMenuAASettings); }
    public void OpenMenuGraphicsSettingsCanvasFormat(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuCanvasFormat); }
    public void OpenMenuCaptureSettings(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuCaptureSettings); }
    public void OpenMenuVideoFramerate(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuVideoFramerate); }
    public void OpenMenuVideoCodec(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuVideoCodec); }
    public void OpenMenuOutput(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuOutput); }
    public void OpenMenuOutputContent(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuOutputContent); }
    public void OpenMenuExternalDisplay(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuExternalDisplay); }
    public void OpenMenuExternalDisplaySettings(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuExternalDisplaySettings); }
    public void OpenMenuUserInterface(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuUserInterface); }
    public void OpenMenuLanguage(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuLanguage); }
    public void OpenMenuHelp(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuHelp); }
    public void OpenMenuPlayer(bool theOpen = true) { OpenOlderMenu(theOpen, itsPanelMenuPlayer); }

    void OpenOlderMenu(bool theOpen, GameObject thePanel)
    {
        if (theOpen)
        {
            // Closes every other panel first, so that at most this one stays open.
            CloseAll();
            // Opening passes a fourth argument of false, while closing uses the three-argument
            // form.
            MenuOpen(true, thePanel, null, false);
        }
        else
        {
            MenuOpen(false, thePanel, null);
        }
    }

    void CloseOlderMenus()
    {
        // The array is rebuilt on each call and passes every panel field as it is, including any
        // that were not assigned.
        foreach (GameObject aPanel in new[] { itsPanelMenuGraphicsSettings, itsPanelMenuAASettings, itsPanelMenuCanvasFormat,
            itsPanelMenuCaptureSettings, itsPanelMenuVideoFramerate, itsPanelMenuVideoCodec, itsPanelMenuOutput,
            itsPanelMenuOutputContent, itsPanelMenuExternalDisplay, itsPanelMenuExternalDisplaySettings,
            itsPanelMenuUserInterface, itsPanelMenuLanguage, itsPanelMenuHelp, itsPanelMenuPlayer })
        {
            MenuOpen(false, aPanel, null);
        }
    }
}
