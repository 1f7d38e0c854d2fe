/*
 * Reaches the menus, dialogs and message banners as a user would, through the menu manager's open
 * calls and typed "tap", "type", "key" and "wait" commands on paths under "Canvas/Menus/". Every
 * test starts from a fresh install through Boot. Boot clears the purchase flag, starts the scene
 * on a new data folder and, unless asked otherwise, closes the welcome screen with a tap. Results
 * are checked three ways: Shown tests for an active object at a path, Saved reads a key back from
 * settings.json, and BannerText reads the message on screen. The tests share one in-process
 * engine, so they sit in the "Engine" collection and do not run in parallel within it.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static TestHelpers;

// The menus, dialogs and messages as a user reaches them: through the menu manager and taps.
[Collection("Engine")]
public class MenuTests
{
    /// <summary>
    /// Ends with a slash, so menu paths are appended to it as they stand.
    /// </summary>
    const string Menus = "Canvas/Menus/";

    /// <summary>
    /// Both are resolved on every access, because each boot replaces the scene's objects.
    /// </summary>
    static TTGuiMenuManager Manager => KGFAccessor.GetObject<TTGuiMenuManager>();
    static TTGuiMessageSystem Messages => KGFAccessor.GetObject<TTGuiMessageSystem>();

    // A fresh install: the settings store reads the new data folder.
    static TestBoot Boot(bool theWelcome = false)
    {
        // The flag is static and this class has no Dispose, so Boot clears it itself before each
        // start.
        StoreStandIn.SetPurchasedForTest(false);
        TestBoot aBoot = TestBoot.Start();
        // Two frames bring the welcome screen up. Send fails the test if the close button is not
        // active at the moment of the tap.
        aBoot.Step(2);
        if (!theWelcome)
            aBoot.Send("tap " + Menus + "MenuWelcome/ButtonClose");
        return aBoot;
    }

    /// <summary>
    /// True when FindPath finds an active object at the path under the menus root.
    /// </summary>
    static bool Shown(string thePath) => PlayerHost.FindPath(Menus + thePath) != null;

    /// <summary>
    /// Reads the file again on each call, so a value written by the last tap is seen. For a missing
    /// key the JObject indexer returns null, which the Pro test guards against with ?.
    /// </summary>
    static JToken Saved(string theKey) =>
        JObject.Parse(File.ReadAllText(Path.Combine(Application.persistentDataPath, "settings.json")))["settings"][theKey];

    /// <summary>
    /// The first text of the message system holds the banner's message.
    /// </summary>
    static string BannerText() => Messages._tmpTexts[0].text;

    /// <summary>
    /// Each row gives the route to the submenu, the button to tap, the settings key and the text
    /// expected in settings.json. A null value means the e25 framerate value cast to int, computed
    /// at run time.
    /// </summary>
    [Theory]
    [InlineData("GraphicsSettings", "MenuGraphics/ButtonTargetFrameRate", "TargetFrameRate", "50")]
    [InlineData("Canvas", "MenuCanvasFormat/Button1024", "CanvasResolution", "1024")]
    [InlineData("Canvas", "MenuCanvasFormat/ButtonAuto", "CanvasResolutionAuto", "1")]
    [InlineData("Capture", "MenuCapture/ButtonRealtimeRecording", "VideoRealtimeRecording", "0")]
    [InlineData("Framerate", "MenuVideoFramerate/ButtonFramerate25", "VideoRecordingFramerate", null)]
    [InlineData("Codec", "MenuVideoCodec/Button_HEVC", "VideoCodec", "HEVC")]
    [InlineData("Length", "MenuVideoLength/ButtonUseFixedLength", "UseFixedRecordingLength", "1")]
    [InlineData("Output", "MenuOutput/ButtonTransparentBackground", "TransparentBackground", "1")]
    [InlineData("Display", "MenuExternalDisplay/ButtonDisplayNone", "ExternalDisplayMode", "-1")]
    [InlineData("UserInterface", "MenuUserInterface/ButtonLeftHanded", "LeftHanded", "1")]
    [InlineData("UserInterface", "MenuUserInterface/ButtonPencilMode", "PencilMode", "1")]
    [InlineData("UserInterface", "MenuUserInterface/ButtonButtonLabels", "ShowButtonLabels", "1")]
    [InlineData("UserInterface", "MenuUserInterface/ButtonLearningMode", "LearningMode", "1")]
    [InlineData("UserInterface", "MenuUserInterface/ButtonShowFPSCounter", "ShowFPSCounter", "1")]
    [InlineData("UserInterface", "MenuUserInterface/ButtonUseLagacyUI", "UseLagacyUI", "0")]
    [InlineData("Language", "MenuLanguage/ButtonDE", "Language", "de")]
    public void ASubmenuButtonChangesItsSettingInSettingsJson(string theMenu, string theButton, string theKey, string theValue)
    {
        using TestBoot aBoot = Boot();
        Manager.OpenMenuMain();
        aBoot.Step();
        Assert.True(Shown("MenuGenerated/MenuMain"));
        // Rows whose submenu hangs off the main menu tap its button there. The other rows first
        // open the parent submenu through the manager and then tap the button that leads on. The
        // display row checks that its button opens the display settings, then opens the display
        // mode menu through the manager.
        switch (theMenu)
        {
            case "GraphicsSettings": aBoot.Send("tap " + Menus + "MenuGenerated/MenuMain/ButtonGraphicsSettings"); break;
            case "Canvas": aBoot.Send("tap " + Menus + "MenuGenerated/MenuMain/ButtonCanvasFormat"); break;
            case "Capture": aBoot.Send("tap " + Menus + "MenuGenerated/MenuMain/ButtonDesktopSettings"); break;
            case "Framerate": Manager.OpenMenuCaptureSettings(); aBoot.Send("tap " + Menus + "MenuCapture/ButtonVideoFramerate"); break;
            case "Codec": Manager.OpenMenuCaptureSettings(); aBoot.Send("tap " + Menus + "MenuCapture/ButtonVideoCodec"); break;
            case "Length": Manager.OpenMenuCaptureSettings(); aBoot.Send("tap " + Menus + "MenuCapture/ButtonVideoLength"); break;
            case "Output": aBoot.Send("tap " + Menus + "MenuGenerated/MenuMain/ButtonOutput"); break;
            case "Display": Manager.OpenMenuOutput(); aBoot.Send("tap " + Menus + "MenuOutput/ButtonExternalDisplay");
                Assert.True(Shown("MenuExternalDisplaySettings")); Manager.OpenMenuExternalDisplay(); break;
            case "UserInterface": aBoot.Send("tap " + Menus + "MenuGenerated/MenuMain/ButtonUserInterface"); break;
            case "Language": Manager.OpenMenuUserInterface(); aBoot.Send("tap " + Menus + "MenuUserInterface/ButtonLanguage"); break;
        }
        aBoot.Step();
        // Moving into a submenu hides the generated main menu.
        Assert.False(Shown("MenuGenerated"));
        Assert.True(Shown(theButton));
        aBoot.Send("tap " + Menus + theButton);
        // The token's text is compared, so a flag reads "1" or "0" and the language reads "de".
        Assert.Equal(theValue ?? ((int)eVideoFramerate.e25).ToString(), Saved(theKey).ToString());
    }

    [Fact]
    public void TheMetaBarOpensTheMainMenuAndTheChosenLanguageIsApplied()
    {
        using TestBoot aBoot = Boot();
        // The bar shows in animation mode.
        aBoot.Send("tap Canvas/LayerArea/ButtonDone");
        aBoot.Send("tap Canvas/PanelMeta/Bar/ButtonMainMenu");
        Assert.True(Shown("MenuGenerated/MenuMain"));
        aBoot.Send("tap " + Menus + "MenuGenerated/MenuMain/ButtonUserInterface");
        // The FPS counter keeps to its corner and leaves the menu's buttons free.
        aBoot.Send("tap " + Menus + "MenuUserInterface/ButtonShowFPSCounter");
        Assert.True(Shown("FPSCounter"));
        aBoot.Send("tap " + Menus + "MenuUserInterface/ButtonLanguage");
        aBoot.Send("tap " + Menus + "MenuLanguage/ButtonDE");
        // The choice is both saved and applied to Unity's localization settings.
        Assert.Equal("de", Saved("Language").ToString());
        Assert.Equal("de", UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code);
        TTGuiMenuLanguage aLanguages = Manager.itsPanelMenuLanguage.GetComponent<TTGuiMenuLanguage>();
        // Only the chosen language's button is toggled.
        Assert.True(aLanguages.itsButtonDE.GetToggled());
        Assert.False(aLanguages.itsButtonEN.GetToggled());
    }

    [Fact]
    public void TheCaptureFolderComesFromTheFolderDialog()
    {
        using TestBoot aBoot = Boot();
        // The folder dialog answers with this variable's value, which the assertion below expects.
        // finally clears the variable so no later test inherits it.
        Environment.SetEnvironmentVariable("VELRENO_FOLDER_DIALOG", aBoot.itsDataDir);
        try
        {
            Manager.OpenMenuCaptureSettings();
            aBoot.Step();
            aBoot.Send("tap " + Menus + "MenuCapture/ButtonSaveLocation");
            Assert.Equal(aBoot.itsDataDir, TTGlobals.GetSettingSaveMediaLocation());
            // Choosing the folder also closes the capture menu.
            Assert.False(Shown("MenuCapture"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELRENO_FOLDER_DIALOG", null);
        }
    }

    [Fact]
    public void QuitAsksYesOrNo()
    {
        using TestBoot aBoot = Boot();
        // The private quit flag is read by reflection to see whether a quit was requested.
        FieldInfo aQuit = typeof(Application).GetField("sQuitRequested", BindingFlags.Static | BindingFlags.NonPublic);
        Manager.OpenMenuMain();
        aBoot.Step();
        aBoot.Send("tap " + Menus + "MenuGenerated/MenuMain/ButtonQuit");
        Assert.True(Shown("MenuYesNo"));
        Assert.Equal("Do you really want to quit?", Manager.GetPanelMenuYesNo().itsText.text);
        aBoot.Send("tap " + Menus + "MenuYesNo/ButtonNo");
        // Gives the main menu time to come back after No. The flag stays false.
        aBoot.Send("wait 0.2");
        Assert.True(Shown("MenuGenerated/MenuMain"));
        Assert.False((bool)aQuit.GetValue(null));
        aBoot.Send("tap " + Menus + "MenuGenerated/MenuMain/ButtonQuit");
        // Yes sets the flag.
        aBoot.Send("tap " + Menus + "MenuYesNo/ButtonYes");
        Assert.True((bool)aQuit.GetValue(null));
    }

    [Fact]
    public void TheWelcomeScreenShowsOnlyUntilItIsClosed()
    {
        // Boot(true) skips the close tap, so the welcome screen is up as it is on a first start.
        using (TestBoot aBoot = Boot(true))
        {
            Assert.True(Shown("MenuWelcome"));
            aBoot.Send("tap " + Menus + "MenuWelcome/ButtonStart");
            Assert.False(Shown("MenuWelcome"));
            // Start saves ShowWelcomeScreen as "0". Restart boots again on the same data folder,
            // so the screen stays shut.
            Assert.Equal("0", Saved("ShowWelcomeScreen").ToString());
            aBoot.Restart();
            Assert.False(Shown("MenuWelcome"));
        }
    }

    [Fact]
    public void HelpOpensItsAddressesAndTheCredits()
    {
        using TestBoot aBoot = Boot();
        Manager.OpenMenuMain();
        aBoot.Step();
        aBoot.Send("tap " + Menus + "MenuGenerated/MenuMain/ButtonAbout");
        // Output captures standard output during each tap. Opening an address prints it after
        // "OpenURL: ", so the check needs no browser.
        Assert.Contains("OpenURL: https://www.vendor.example/privacy-policy", TestBoot.Output(() => aBoot.Send("tap " + Menus + "MenuHelp/ButtonPrivacyPolicy")));
        Assert.Contains("OpenURL: https://www.community.example/", TestBoot.Output(() => aBoot.Send("tap " + Menus + "MenuHelp/ButtonCommunity")));
        // Credits replace the help menu rather than opening over it.
        aBoot.Send("tap " + Menus + "MenuHelp/ButtonCredits");
        Assert.True(Shown("MenuCredits"));
        Assert.False(Shown("MenuHelp"));
    }

    [Fact]
    public void LearningModeTipsShowTheirTextsAndHideBehindMenusAndMessages()
    {
        using TestBoot aBoot = Boot();
        Manager.OpenMenuUserInterface();
        aBoot.Step();
        // Turning learning mode on shows the tips panel with the texts for paint mode, which is
        // the mode a fresh start is in.
        aBoot.Send("tap " + Menus + "MenuUserInterface/ButtonLearningMode");
        TTGuiLearningModePanel aTips = KGFAccessor.GetObject<TTGuiLearningModePanel>();
        Assert.True(Shown("LearningModePanel"));
        Assert.Equal("Paint mode", aTips.itsTitle.text);
        Assert.Equal("Draw with your finger or pen. New lines go on the selected layer.", aTips.itsDescription.text);
        // An open menu hides the tips, and CloseAll brings them back. A message banner hides them
        // again after two frames.
        Manager.OpenMenuHelp();
        Assert.False(Shown("LearningModePanel"));
        Manager.CloseAll();
        Assert.True(Shown("LearningModePanel"));
        TTGuiMessageSystem.AddMessageStatic("MSG_SavedScreenshot");
        aBoot.Step(2);
        Assert.False(Shown("LearningModePanel"));
    }

    [Fact]
    public void BannersAndProgressBarsShowAndTimeOut()
    {
        using TestBoot aBoot = Boot();
        // A stay of 0.2 seconds lets Until see the banner go well before its ten-second limit.
        TTGuiMessageSystem.AddMessageStatic(new TTGuiMessage { itsMessage = "MSG_SavedScreenshot", itsDurationStay = 0.2f });
        aBoot.Step(2);
        Assert.True(Messages.GetIsShowingMessage());
        Assert.Equal("Screenshot saved.", BannerText());
        Until(() => !Messages.GetIsShowingMessage());
        Assert.False(Messages.GetIsShowingMessage());

        // No stay is set for this message. It shows its bar after the wait and goes once its
        // progress is set to 1, after which it is no longer in the queue.
        TTGuiMessage aProgress = new TTGuiMessage { itsMessage = "MSG_TransferringContent" };
        aProgress.SetShowProgressBar(true);
        Messages.AddMessage(aProgress);
        aBoot.Send("wait 1");
        Assert.True(Shown("Messages/Panel/MessageSystem/ProgressBarContainer"));
        aProgress.SetProgress(1f);
        Until(() => !Messages.GetIsShowingMessage());
        Assert.False(Messages.GetIsShowingMessage());
        Assert.False(Messages.ContainsMessage(aProgress));
    }

    [Fact]
    public void TheMessageQueueShowsOneBannerAfterTheOther()
    {
        using TestBoot aBoot = Boot();
        TTGuiMessage aFirst = new TTGuiMessage { itsMessage = "MSG_SavedScreenshot", itsDurationStay = 0.2f };
        TTGuiMessage aSecond = new TTGuiMessage { itsMessage = "MSG_NewSession", itsDurationStay = 0.2f };
        // Both messages are queued at once, and the second waits in the queue while the first
        // shows.
        Messages.AddMessage(aFirst);
        Messages.AddMessage(aSecond);
        aBoot.Step(2);
        Assert.Equal("Screenshot saved.", BannerText());
        Assert.True(Messages.ContainsMessage(aSecond));
        // Once the first message is gone, two frames bring the second one up.
        Until(() => !Messages.ContainsMessage(aFirst));
        aBoot.Step(2);
        Assert.Equal("New session", BannerText());
        Until(() => !Messages.ContainsMessage(aSecond));
        Assert.False(Messages.ContainsMessage(aSecond));
    }

    [Theory]
    [InlineData("Alice", "Alice")]
    [InlineData("a/b*c", "abc")]
    public void TheTextDialogAcceptsANameWithoutForbiddenCharacters(string theTyped, string theName)
    {
        using TestBoot aBoot = Boot();
        string aResult = null;
        IInputPanel anInput = Locator.Resolve<IInputPanel>();
        anInput.Open(null, "", "M_EnterDeckName", "M_EnterDeckName");
        // The handler is added after Open and before the typing. "type" both fills and submits the
        // field, since the dialog is closed afterwards.
        anInput.EventFinishedInput += theText => aResult = theText;
        aBoot.Step(2);
        aBoot.Send("type " + theTyped);
        Assert.Equal(theName, aResult);
        Assert.False(Shown("DialogInput"));
    }

    [Fact]
    public void TheTextDialogGivesThePlaceholderForAnEmptyName()
    {
        using TestBoot aBoot = Boot();
        string aResult = null;
        IInputPanel anInput = Locator.Resolve<IInputPanel>();
        // The last argument is the placeholder, and confirming an empty field returns the
        // placeholder's text.
        anInput.Open(null, "", "M_EnterDeckName", "M_NewDeck");
        anInput.EventFinishedInput += theText => aResult = theText;
        aBoot.Step(2);
        aBoot.Send("tap " + Menus + "DialogInput/ButtonConfirm");
        Assert.Equal("New Deck", aResult);
    }

    [Theory]
    [InlineData("2000", null)]
    [InlineData("50", "The minimum resolution is 100.")]
    [InlineData("20000", "The maximum resolution is 15360.")]
    public void TheResolutionDialogChecksTheSize(string theWidth, string theMessage)
    {
        using TestBoot aBoot = Boot();
        KGFAccessor.GetObject<TTGuiPanelInputResolution>().Open();
        aBoot.Step(2);
        aBoot.Send("type " + theWidth);
        aBoot.Step(2);
        // The dialog stays open exactly when a message is expected.
        Assert.Equal(theMessage != null, Shown("DialogResolution"));
        if (theMessage == null)
            Assert.Equal("2000", Saved("CanvasResolutionCustomWidth").ToString());
        else
            Assert.Equal(theMessage, BannerText());
    }

    [Fact]
    public void CancelOnTheResolutionDialogGivesTheKeysBack()
    {
        using TestBoot aBoot = Boot();
        KGFAccessor.GetObject<TTGuiPanelInputResolution>().Open();
        aBoot.Step(2);
        // The NewLayer key is sent right after Cancel, and exactly one root layer is expected
        // afterwards.
        aBoot.Send("tap " + Menus + "DialogResolution/ButtonCancel");
        aBoot.Send("key NewLayer");
        aBoot.Step(2);
        Assert.Single(Get<TTSceneGraph>().GetSceneGraphRootLayers());
    }

    [Theory]
    [InlineData("2", 120f + 0, null)]
    [InlineData("0", 1f, "The shortest recording length is 1 second.")]
    [InlineData("999", -1f, "The recording length was set to the longest allowed. Velreno Pro allows longer recordings.")]
    public void TheRecordingLengthDialogKeepsTheLengthInRange(string theMinutes, float theLength, string theMessage)
    {
        using TestBoot aBoot = Boot();
        // Set to zero first, so the value checked comes from the dialog.
        TTGlobals.SetSettingFixedRecordingLength(0);
        Manager.OpenMenuVideoLength(true);
        aBoot.Step();
        // Fixed length is switched on before the entry dialog is opened from the same menu.
        aBoot.Send("tap " + Menus + "MenuVideoLength/ButtonUseFixedLength");
        aBoot.Send("tap " + Menus + "MenuVideoLength/ButtonEnterFixedLength");
        Assert.True(Shown("DialogRecordingLength"));
        aBoot.Step(2);
        aBoot.Send("type " + theMinutes);
        aBoot.Step(2);
        Assert.False(Shown("DialogRecordingLength"));
        float aMax = KGFAccessor.GetObject<TTVideoRecorderAVPro>().GetMaxRecordingTime();
        Assert.Equal(theLength < 0 ? aMax : theLength, TTGlobals.GetSettingFixedRecordingLength());
        if (theMessage != null)
            Assert.Equal(theMessage, BannerText());
    }

    [Fact]
    public void BuyProOpensTheBuyPanelAndAProButtonShowsTheProMessage()
    {
        using TestBoot aBoot = Boot();
        Manager.OpenMenuMain();
        aBoot.Step();
        // The header button opens the buy panel, and nothing has been bought.
        aBoot.Send("tap " + Menus + "MenuGenerated/MenuMain/ButtonHeader");
        Assert.True(Manager.GetIsBuyMenuOpened());
        Assert.False(Locator.Resolve<IIAPManager>().IsPurchasedPro);

        Manager.OpenMenuVideoFramerate();
        aBoot.Step();
        // Without Pro, the 60 fps button closes the menu, shows the Pro message and leaves the
        // saved framerate unchanged. ?. covers a key that was never written.
        aBoot.Send("tap " + Menus + "MenuVideoFramerate/ButtonFramerate60");
        aBoot.Step(2);
        Assert.False(Shown("MenuVideoFramerate"));
        Assert.Equal("This is a Velreno Pro feature.", BannerText());
        Assert.NotEqual(((int)eVideoFramerate.e60).ToString(), Saved("VideoRecordingFramerate")?.ToString());
        // The banner's Yes button leads to the buy panel.
        aBoot.Send("tap " + Menus + "Messages/Panel/MessageSystem/ButtonYes");
        Assert.True(Manager.GetIsBuyMenuOpened());
    }

    [Fact]
    public void TheGeneratedMenusOpenWithTheirRows()
    {
        using TestBoot aBoot = Boot();
        const string Rows = "MenuGenerated/List/Viewport/Rows/";
        // The bar shows only in animation mode; its menu opens with the idle banner over the first row.
        Assert.Null(PlayerHost.FindPath("Canvas/PanelMeta/Bar"));
        aBoot.Send("tap Canvas/LayerArea/ButtonDone");
        aBoot.Send("tap Canvas/PanelMeta/Bar/ButtonNetwork");
        // The network button opens a generated menu with session rows, not the main menu.
        Assert.False(Shown("MenuGenerated/MenuMain"));
        Assert.True(Shown(Rows + "HostSession"));
        Assert.True(Shown(Rows + "FindSessions"));
        aBoot.Send("tap " + Menus + Rows + "YourName");
        aBoot.Step(2);
        // "type" sets the network name that the name row asks for.
        aBoot.Send("type Zed");
        Assert.Equal("Zed", KGFAccessor.GetObject<TTNetwork>().GetNetworkName());

        // A free port, since other runs may host on the default one.
        KGFAccessor.GetObject<TTNetwork>().itsPort = FreePort();
        aBoot.Send("tap Canvas/PanelMeta/Bar/ButtonNetwork");
        aBoot.Send("tap " + Menus + Rows + "HostSession");
        aBoot.Send("wait 0.3");
        TTNetworkServer aServer = KGFAccessor.GetObject<TTNetworkServer>();
        Assert.True(aServer.GetIsRunning());
        // Reopened while hosting, the network menu has no host row, and leaving stops the server.
        Manager.OpenMenuGenerated("network");
        aBoot.Step();
        Assert.False(Shown(Rows + "HostSession"));
        aBoot.Send("tap " + Menus + Rows + "LeaveSession");
        Assert.False(aServer.GetIsRunning());

        Assert.False(TTMenuActionBootstrap.HasShareablePeers());
        // Feeding a client list to the client's event makes a peer shareable, so the share menu
        // lists that peer as a row by name.
        KGFAccessor.GetObject<TTNetworkClient>().EventReceivedClientList("peer-1;Bob;false");
        Assert.True(TTMenuActionBootstrap.HasShareablePeers());
        Manager.OpenMenuGenerated("share-deck-item");
        aBoot.Step();
        Assert.True(Shown(Rows + "Bob"));
        // The builder's CurrentPath names the generated menu it shows.
        Assert.Equal("share-deck-item", KGFAccessor.GetObject<TTGuiMenuBuilder>().CurrentPath);
        // Opening the main menu replaces the share rows.
        Manager.OpenMenuMain();
        aBoot.Step();
        Assert.True(Shown("MenuGenerated/MenuMain"));
        Assert.False(Shown(Rows + "Bob"));
    }

    [Fact]
    public void AnOpenMenuLocksTheControlsUntilItCloses()
    {
        using TestBoot aBoot = Boot();
        // The lock panel is active while a menu is open, stays active when one menu replaces
        // another, and is inactive after CloseAll.
        GameObject aLock = Locator.Resolve<IGuiRoot>().GetPanelLockControls();
        Assert.False(aLock.activeSelf);
        Manager.OpenMenuGraphicsSettings();
        Assert.True(aLock.activeSelf);
        Assert.NotNull(Manager.itsPanelMenuGraphicsSettings.GetComponent<TTGuiMenuFlipFreeze>());
        // OpenAASettings replaces the graphics menu without releasing the lock.
        Manager.OpenAASettings();
        Assert.True(aLock.activeSelf);
        Assert.False(Shown("MenuGraphics"));
        Manager.CloseAll();
        Assert.False(aLock.activeSelf);
    }

    [Fact]
    public void TheContentPickerOfTheExternalDisplayMirrorsTheUserInterface()
    {
        using TestBoot aBoot = Boot();
        Manager.OpenMenuExternalDisplaySettings();
        aBoot.Step();
        // The content button opens the content picker, and choosing to mirror the interface saves
        // DemoMode as "1".
        aBoot.Send("tap " + Menus + "MenuExternalDisplaySettings/ButtonContent");
        Assert.True(Shown("MenuOutputContent"));
        aBoot.Send("tap " + Menus + "MenuOutputContent/ButtonMirrorUserInterface");
        Assert.Equal("1", Saved("DemoMode").ToString());
    }
}
