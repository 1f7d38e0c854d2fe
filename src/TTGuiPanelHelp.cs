/*
 * Shows the help screen as a set of topic pages. Each topic button hides all six scroll views
 * through CloseAll and then shows its own, so exactly one page is visible after any tap. Buttons
 * are wired in OnGuiStarted. Closing unloads the whole help scene rather than only hiding the
 * panel.
 */
using UnityEngine;
using UnityEngine.EventSystems;  //PointerEventData
using UnityEngine.SceneManagement;

public class TTGuiPanelHelp : TTGuiControl
{
    //Top
    public TTGuiButton itsButtonClose;
    public TTGuiButton itsButtonUrl;

    public TTGuiButton itsButtonBasic;
    public TTGuiButton itsButtonPainting;
    public TTGuiButton itsButtonLayers;
    public TTGuiButton itsButtonAnimation;
    public TTGuiButton itsButtonDecks;
    public TTGuiButton itsButtonMore;


    public GameObject itsScrollviewBasic;
    public GameObject itsScrollviewPainting;
    public GameObject itsScrollviewLayers;
    public GameObject itsScrollviewAnimation;
    public GameObject itsScrollviewDecks;
    public GameObject itsScrollviewMore;


    void Start()
    {
        TTLifecycle.StartGuiControl(this);
    }

    public override void OnGuiStarted()
    {
        base.OnGuiStarted();
        itsButtonClose.EventReleased += HandleButtonCloseReleased;
        itsButtonUrl.EventReleased += HandleButtonUrlReleased;

        itsButtonBasic.EventReleased += HandleButtonBasicReleased;
        itsButtonPainting.EventReleased += HandleButtonPaintingReleased;
        itsButtonLayers.EventReleased += HandleButtonLayersReleased;
        itsButtonAnimation.EventReleased += HandleButtonAnimationReleased;
        itsButtonDecks.EventReleased += HandleButtonDecksReleased;
        itsButtonMore.EventReleased += HandleButtonMoreReleased;
    }

    void HandleButtonCloseReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // Unloads the scene this panel belongs to, then frees assets no longer referenced, so the
        // help pages do not stay in memory.
        SceneManager.UnloadSceneAsync("VelreNoHelp");
        Resources.UnloadUnusedAssets();
    }
    
    void HandleButtonUrlReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // Hands the help page address to the platform, which opens it outside the app.
        Application.OpenURL("https://www.painting-app.example");
    }

    void HandleButtonBasicReleased(TTGuiButton theButton, PointerEventData theData)
    {
        CloseAll();
        itsScrollviewBasic.gameObject.SetActive(true);
    }

    void HandleButtonPaintingReleased(TTGuiButton theButton, PointerEventData theData)
    {
        CloseAll();
        itsScrollviewPainting.gameObject.SetActive(true);
    }

    void HandleButtonLayersReleased(TTGuiButton theButton, PointerEventData theData)
    {
        CloseAll();
        itsScrollviewLayers.gameObject.SetActive(true);
    }

    void HandleButtonAnimationReleased(TTGuiButton theButton, PointerEventData theData)
    {
        CloseAll();
        itsScrollviewAnimation.gameObject.SetActive(true);
    }

    void HandleButtonDecksReleased(TTGuiButton theButton, PointerEventData theData)
    {
        CloseAll();
        itsScrollviewDecks.gameObject.SetActive(true);
    }

    void HandleButtonMoreReleased(TTGuiButton theButton, PointerEventData theData)
    {
        CloseAll();
        itsScrollviewMore.gameObject.SetActive(true);
    }

    void CloseAll()
    {
        itsScrollviewBasic.gameObject.SetActive(false);
        itsScrollviewPainting.gameObject.SetActive(false);
        itsScrollviewLayers.gameObject.SetActive(false);
        itsScrollviewAnimation.gameObject.SetActive(false);
        itsScrollviewDecks.gameObject.SetActive(false);
        itsScrollviewMore.gameObject.SetActive(false);
    }

    /// <summary>
    /// Each time the panel is enabled, it returns to the Basic page with that tab drawn as toggled.
    /// The null arguments pass because the handler does not use them.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();
        itsButtonBasic.SetToggled(true);
        HandleButtonBasicReleased(null, null);
    }
}
