/*
 * Help menu whose buttons either switch to another menu through the menu manager (main, welcome
 * screens, credits) or hand a web address to the platform through Application.OpenURL.
 * StartInternal caches the manager and subscribes each handler. The privacy policy button is
 * optional and is only wired when it is assigned.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Michsky.UI.ModernUIPack;
using TMPro;

public class TTGuiMenuHelp : TTGuiControl
{
    /// <summary>
    /// Fixed address opened by the privacy policy button.
    /// </summary>
    const string PRIVACY_POLICY_URL = "https://www.vendor.example/privacy-policy";

    private TTGuiMenuManager itsMenuManager;

    public TTGuiButton itsButtonHeader;
    public TTGuiButton itsButtonWelcomeScreens;
    public TTGuiButton itsButtonCommunity;
    public TTGuiButton itsButtonCredits;
    public TTGuiButton itsButtonPrivacyPolicy;

    public override void StartInternal()
    {
        base.StartInternal();

        itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();

        itsButtonHeader.EventReleased += HandleButtonHeaderReleased;
        itsButtonWelcomeScreens.EventReleased += HandleButtonWelcomeScreensReleased;
        itsButtonCommunity.EventReleased += HandleButtonCommunityReleased;

        // Credits goes through the menu manager like the other menu buttons.
        itsButtonCredits.EventReleased += HandleEventButtonCreditsReleased;

        // Privacy button might not be set up in older prefabs - check for null.
        if (itsButtonPrivacyPolicy != null)
        {
            itsButtonPrivacyPolicy.EventReleased += HandleButtonPrivacyPolicyReleased;
        }
    }

    private void HandleButtonPrivacyPolicyReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // Opening the page leaves the menu state unchanged; the platform handles the link.
        Application.OpenURL(PRIVACY_POLICY_URL);
    }

    private void HandleEventButtonCreditsReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.OpenMenuCredits(true);
    }

    private void HandleButtonWelcomeScreensReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.OpenMenuWelcome(true);
    }

    private void HandleButtonCommunityReleased(TTGuiButton theButton, PointerEventData theData)
    {
        // The community page is opened the same way as the privacy page, with the address written
        // inline.
        Application.OpenURL("https://www.community.example/");
    }

    private void HandleButtonHeaderReleased(TTGuiButton theButton, PointerEventData theData)
    {
        itsMenuManager.OpenMenuMain(true);
    }
}
