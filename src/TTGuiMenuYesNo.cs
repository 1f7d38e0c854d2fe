/*
 * Confirmation dialog that shows a message and runs the yes or no callback that the menu manager
 * set before showing it. After the callback, a press normally closes every menu. Setting
 * ForceMenuClose to false skips that close for one press, and it then turns itself back on. Each
 * time the dialog is enabled, the buttons are laid out side by side, or one fills the whole width
 * when the other has no callback.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TTGuiMenuYesNo : TTGuiControl
{
    TTGuiMenuManager itsMenuManager;

    public RectTransform itsPanelMenu;

    public TTGuiButton itsButtonYes;
    public TTGuiButton itsButtonNo;

    public Text itsText;

    // used for when we have yes action and no action
    // but target menu opens something and we dont want the welcome (well, any yesno really) menu to close on open
    // but open the other one
    // this one has to be manually set each time we want to continue
    public bool ForceMenuClose = true;

    /// <summary>
    /// Replaced on every SetEventYes or SetEventNo call; null means the matching button is hidden
    /// at the next enable.
    /// </summary>
    System.Action itsEventYes;
    System.Action itsEventNo;

    public override void OnGuiStarted()
    {
        base.OnGuiStarted();

        itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();

        itsButtonYes.EventReleased += HandleButtonYesReleased;
        itsButtonNo.EventReleased += HandleButtonNoReleased;

        if (itsText != null)
        {
            // Best fit is turned off so the message uses the fixed body size from TTMenuScale,
            // rounded to whole points.
            itsText.resizeTextForBestFit = false;
            itsText.fontSize             = Mathf.RoundToInt(TTMenuScale.Body);
        }
    }

    void HandleButtonYesReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // The callback runs before CloseAll, so a menu it opens is closed again unless
        // ForceMenuClose was set to false first.
        if (itsEventYes != null)
            itsEventYes();

        if(ForceMenuClose == true)
            itsMenuManager.CloseAll();
        else
            ForceMenuClose = true;
    }

    void HandleButtonNoReleased(TTGuiButton theButton, PointerEventData theData)
    {
        if(itsEventNo != null)
            itsEventNo();

        if(ForceMenuClose == true)
            itsMenuManager.CloseAll();
        else
            ForceMenuClose = true;
    }

    public void SetEventYes(System.Action theEventYes)
    {
        itsEventYes = theEventYes;
    }

    public void SetEventNo(System.Action theEventNo)
    {
        itsEventNo = theEventNo;
    }

    public void SetText(string theText)
    {
        itsText.text = theText;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Skipped until OnGuiStarted has set itsMenuManager, so the first enable before GUI start
        // does no layout.
        if (itsMenuManager != null)
        {
            itsButtonNo. gameObject.SetActive(true);
            itsButtonYes.gameObject.SetActive(true);

            // Example: with a 400-wide panel, yes takes 0 to 200 and no takes 200 to 400; with no
            // "no" callback, yes spans 0 to 400. When both are null, only the first case applies.
            float sizeX = itsPanelMenu.rect.width;

            itsButtonYes.GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, sizeX / 2f);
            itsButtonNo .GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, sizeX / 2f, sizeX / 2f);

            if (itsEventNo == null)
            {
                itsButtonNo.gameObject.SetActive(false);
                itsButtonYes.GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, sizeX);
            }
            else if (itsEventYes == null)
            {
                itsButtonYes.gameObject.SetActive(false);
                itsButtonNo.GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, sizeX);
            }
        }
    }
}
