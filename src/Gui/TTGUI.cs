using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The GUI root on the canvas: shows the panels that lock parts of the GUI while a menu or dialog is
/// open, and hides the GUI for full screen (a tap on the close button or Escape ends it).
/// </summary>
public class TTGUI : KGFObject, IGuiRoot
{
    public Canvas itsCanvas;
    public GameObject itsPanelLockInspectorAndDropdowns;
    public GameObject itsButtonClickAnywhere;
    public GameObject itsPanelLockControls;
    public TTGuiButton itsButtonCloseFullscreen;
    // The GUI parts that full screen hides.
    public GameObject[] itsGuiPanels = new GameObject[0];

    private TTData itsData;
    private bool itsIsGuiActive = true;

    protected override void KGFAwake()
    {
        base.KGFAwake();
        Locator.Register<IGuiRoot>(this);
    }

    void Start()
    {
        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventEscape += HandleEventEscape;
        itsButtonCloseFullscreen.EventTap += HandleEventButtonCloseFullscreenTap;
        // -f starts on the full-screen path.
        if ((bool)TTGlobals.GetCommandLineArg(eCommandLineArgs.eStartFullscreen))
            SetFullscreen(true);
    }

    public void ActivatePanelLockInspectorAndDropdowns(bool theActive)
    {
        itsPanelLockInspectorAndDropdowns.SetActive(theActive);
    }

    public void ActivateButtonClickAnywhere(bool theActive)
    {
        itsButtonClickAnywhere.SetActive(theActive);
    }

    public void ActivatePanelLockControls(bool theActive)
    {
        itsPanelLockControls.SetActive(theActive);
    }

    public GameObject GetPanelLockControls()
    {
        return itsPanelLockControls;
    }

    public bool GetIsGuiActive()
    {
        return itsIsGuiActive;
    }

    public Canvas GetCanvas()
    {
        return itsCanvas;
    }

    public void SetFullscreen(bool theFullscreen)
    {
        if (itsIsGuiActive != theFullscreen)
            return;
        itsIsGuiActive = !theFullscreen;
        foreach (GameObject aPanel in itsGuiPanels)
        {
            aPanel.SetActive(itsIsGuiActive);
        }
        itsButtonCloseFullscreen.gameObject.SetActive(theFullscreen);
        if (theFullscreen)
            itsData.SetFullScreenStart(true);
        else
            itsData.SetFullScreenEnd();
    }

    void HandleEventEscape()
    {
        SetFullscreen(false);
    }

    void HandleEventButtonCloseFullscreenTap(object theSender, PointerEventData theData)
    {
        SetFullscreen(false);
    }
}
