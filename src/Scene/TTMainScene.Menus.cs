using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class TTMainScene
{
    static Transform itsMenus;

    // The menus, dialogs and messages under Canvas/Menus. Each menu's buttons, texts and panels are
    // children named after its fields (itsButtonQuit -> ButtonQuit). The tree is built inactive and
    // shown at the end, so every field is set before Awake; the menu manager's Start hides them.
    static partial void LoadMenus()
    {
        Canvas aCanvas = Object.FindFirstObjectByType<Canvas>();
        if (aCanvas == null)
        {
            aCanvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler)).GetComponent<Canvas>();
            aCanvas.GetComponent<CanvasScaler>().referenceResolution = new Vector2(1920, 1080);
        }
        GameObject aMenus = GuiStretch("Menus", aCanvas.transform);
        aMenus.SetActive(false);
        itsMenus = aMenus.transform;

        Wire(new GameObject("TTGuiSpriteManager").AddComponent<TTGuiSpriteManager>());
        TTGuiMenuManager aManager = itsMenus.gameObject.AddComponent<TTGuiMenuManager>();

        TTGuiPanelInputResolution aResolution = Menu<TTGuiPanelInputResolution>("DialogResolution");
        TTGuiPanelInputRecordingLength aLength = Menu<TTGuiPanelInputRecordingLength>("DialogRecordingLength");

        aManager.itsPanelGeneratedMenu = GuiStretch("MenuGenerated", itsMenus);
        TTGuiMenuBuilder aBuilder = aManager.itsPanelGeneratedMenu.AddComponent<TTGuiMenuBuilder>();
        aBuilder.itsMenuMain = Menu<TTGuiMenuMain>("MenuMain", aManager.itsPanelGeneratedMenu.transform).gameObject;
        aBuilder.itsRowsArea = GuiStretch("List", aManager.itsPanelGeneratedMenu.transform).GetComponent<RectTransform>();

        aManager.itsPanelMenuGraphicsSettings = Menu<TTGuiMenuGraphicsSettings>("MenuGraphics").gameObject;
        TTGuiMenuAASettings anAA = Menu<TTGuiMenuAASettings>("MenuAA", theSetFields: m => Set(m, "_itsAASetting", Object.FindFirstObjectByType<TTAASetting>()));
        aManager.itsPanelMenuAASettings = anAA.gameObject;
        // Each panel holds its own controls, so the sample counts show and act only in the MSAA panel.
        foreach (Component aPart in new Component[] { anAA.itsButtonMSAASettings, anAA.itsMSAASettingsGuiText, anAA.itsButtonDisable, anAA.itsButtonMedium, anAA.itsButtonMSAA })
            aPart.transform.SetParent(anAA.transform.Find("MainPanel"), false);
        foreach (Component aPart in new Component[] { anAA.itsButtonBackToMain, anAA.itsButton2xMSAA, anAA.itsButton4xMSAA, anAA.itsButton8xMSAA })
            aPart.transform.SetParent(anAA.transform.Find("MsaaPanel"), false);
        aManager.itsPanelMenuCanvasFormat = Menu<TTGuiMenuGraphicsSettingsCanvasFormat>("MenuCanvasFormat", theSetFields: m => m.itsPanelInputResolution = aResolution).gameObject;
        aManager.itsPanelMenuCaptureSettings = Menu<TTGuiMenuCaptureSettings>("MenuCapture").gameObject;
        aManager.itsPanelMenuVideoFramerate = Menu<TTGuiMenuVideoFramerateSettings>("MenuVideoFramerate").gameObject;
        aManager.itsPanelMenuVideoCodec = Menu<TTGuiVideoCodecController>("MenuVideoCodec", theSetFields: m => Set(m, "itsAvProManager", Object.FindFirstObjectByType<TTVideoRecorderAVPro>())).gameObject;
        aManager.itsPanelVideoLength = Menu<TTGuiVideoCaptureLengthController>("MenuVideoLength", theSetFields: m => Set(m, "_itsPanelRecordingLength", aLength)).gameObject;
        aManager.itsPanelVideoLengthInput = aLength.gameObject;
        TTGuiMenuOutput anOutput = Menu<TTGuiMenuOutput>("MenuOutput");
        // Idle, the menu offers the start buttons only; a sharing start swaps in its stop button.
        foreach (TTGuiButton aStop in new[] { anOutput.itsButtonStopSpout, anOutput.itsButtonStopSyphon, anOutput.itsButtonStopNdi })
            aStop.itsIsActiveOnStart = false;
        aManager.itsPanelMenuOutput = anOutput.gameObject;
        aManager.itsPanelMenuExternalDisplay = Menu<TTGuiMenuExternalDisplay>("MenuExternalDisplay").gameObject;
        aManager.itsPanelMenuExternalDisplaySettings = Menu<TTGuiMenuExternalDisplaySettings>("MenuExternalDisplaySettings").gameObject;
        aManager.itsPanelMenuOutputContent = Menu<TTGuiMenuOutputContent>("MenuOutputContent").gameObject;
        aManager.itsPanelMenuUserInterface = Menu<TTGuiMenuUserInterface>("MenuUserInterface").gameObject;
        aManager.itsPanelMenuLanguage = Menu<TTGuiMenuLanguage>("MenuLanguage").gameObject;
        aManager.itsPanelMenuHelp = Menu<TTGuiMenuHelp>("MenuHelp").gameObject;
        TTGuiMenuBackground aBackground = Menu<TTGuiMenuBackground>("MenuBackground", theSetFields: m =>
        {
            m.itsColorPalette = GuiStretch("ColorPalette", m.transform);
            m.itsColorPalette.AddComponent<TTGuiToggleGroup>().itsButtons = new TTGuiButton[0];
            TTGuiBackgroundPalette aPalette = m.itsColorPalette.AddComponent<TTGuiBackgroundPalette>();
            aPalette.itsFileIO = Object.FindFirstObjectByType<TTFileIO>();
            Wire(aPalette);
        });
        // The menu swaps its pickers when the Pro setting changes; until then it shows the one that fits.
        aBackground.itsColorChooser.itsIsActiveOnStart = TTProductIdentity.ShowProUI;
        aBackground.itsColorPalette.SetActive(!TTProductIdentity.ShowProUI);
        aManager.itsPanelMenuBackground = aBackground.gameObject;
        TTGuiMenuDecks aMenuDecks = Menu<TTGuiMenuDecks>("MenuDecks", theSetFields: m =>
        {
            m.gameObject.AddComponent<TTGuiToggleGroup>().itsButtons = new TTGuiButton[0];
            m.itsButtonTemplate = Wire((TTGuiButtonDeckMenuEntry)NewField(m.transform, "ButtonTemplate", typeof(TTGuiButtonDeckMenuEntry)));
            m.itsButtonTemplate.gameObject.SetActive(false);
        });
        aManager.itsPanelMenuDecks = aMenuDecks.gameObject;
        // The menu box sits in the centre, and the menu sets its height; the header's buttons and
        // each row's buttons lie side by side within them.
        RectTransform aBox = aMenuDecks.itsRectTransformMenu;
        aBox.anchorMin = aBox.anchorMax = new Vector2(0.5f, 0.5f);
        aBox.sizeDelta = new Vector2(600, 0);
        Place(aMenuDecks.itsButtonAddDeck, -150, 280);
        Place(aMenuDecks.itsButtonSavePath, 150, 280);
        Place(aMenuDecks.itsButtonTemplate.transform.Find("Label"), -120, 340);
        Place(aMenuDecks.itsButtonTemplate.itsButtonRename, 160, 80);
        Place(aMenuDecks.itsButtonTemplate.itsButtonTrash, 250, 80);
        Place(aMenuDecks.itsButtonTemplate.itsButtonMore, 250, 80);
        aManager.itsPanelMenuCredits = GuiStretch("MenuCredits", itsMenus);
        aManager.itsPanelMenuBuy = GuiStretch("MenuBuy", itsMenus);
        aManager.itsPanelMenuWelcome = Menu<TTGuiMenuWelcome>("MenuWelcome").gameObject;
        aManager.itsPanelMenuYesNo = Menu<TTGuiMenuYesNo>("MenuYesNo").gameObject;
        aManager.itsPanelMenuCustomCanvasResolution = aResolution.gameObject;
        aManager.itsPanelFPSCounter = Menu<TTFPSGuiController>("FPSCounter", theSetFields: SetFpsCounterFields).gameObject;
        // A small readout in the top right corner (its positions are from there), not a full-screen panel over every button.
        RectTransform aFps = (RectTransform)aManager.itsPanelFPSCounter.transform;
        aFps.anchorMin = aFps.anchorMax = Vector2.one;
        aFps.sizeDelta = new Vector2(100, 40);

        TTGuiLearningModePanel aTips = Menu<TTGuiLearningModePanel>("LearningModePanel");
        aTips.gameObject.AddComponent<TTGuiLearningModeManager>().itsLearningModeEntryDefault = aTips.gameObject.AddComponent<TTLearningModeEntry>();

        // The banner moves between its two panels, so they are siblings of it, not its children.
        Transform aMessages = GuiStretch("Messages", itsMenus).transform;
        RectTransform aBanner = GuiStretch("Panel", aMessages).GetComponent<RectTransform>();
        RectTransform aBanner2 = GuiStretch("Panel2", aMessages).GetComponent<RectTransform>();
        // Without a message the banner waits above the top edge.
        aBanner.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, -85f, 85f);
        aBanner2.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, -85f, 85f);
        TTGuiMessageSystem aMessageSystem = Menu<TTGuiMessageSystem>("MessageSystem", aBanner, m =>
        {
            m.itsPanel = aBanner;
            m.itsPanel2 = aBanner2;
            m.itsPhotonManager = Object.FindFirstObjectByType<PhotonManager>();
            m._tmpTexts = new TMP_Text[] { (TMP_Text)NewField(m.transform, "Text", typeof(TMP_Text)) };
            m.itsPicture = (RawImage)NewField(m.transform, "Picture", typeof(RawImage));
            m.itsPicture.gameObject.AddComponent<LayoutElement>();
        });
        // Idle, the banner shows no buttons (a message shows those it needs); in animation mode it
        // lies on screen, where idle buttons would take the taps meant for what is under them.
        foreach (TTGuiControl aPart in new TTGuiControl[] { aMessageSystem.itsButtonYes, aMessageSystem.itsButtonNo, aMessageSystem.itsLine1, aMessageSystem.itsLine2 })
            aPart.itsIsActiveOnStart = false;
        // The banner's parts lie side by side inside it.
        Transform aSystem = aBanner.GetChild(0);
        for (int i = 0; i < aSystem.childCount; i++)
        {
            RectTransform aPart = (RectTransform)aSystem.GetChild(i);
            aPart.sizeDelta = new Vector2(110, 50);
            aPart.anchoredPosition = new Vector2(-420 + 120 * i, 0);
        }

        // The dialogs open over the menus, and the banner over everything.
        Menu<TTGuiPanelInput>("DialogInput");
        aResolution.transform.SetAsLastSibling();
        aLength.transform.SetAsLastSibling();
        aMessages.SetAsLastSibling();

        // The deck strip beside the deck items, shown outside paint mode; its controls keep to its width.
        RectTransform aDecks = GuiStretch("PanelDecks", aCanvas.transform).GetComponent<RectTransform>();
        aDecks.anchorMax = new Vector2(0, 1);
        aDecks.sizeDelta = new Vector2(200, 0);
        aDecks.anchoredPosition = new Vector2(100, 0);
        aDecks.gameObject.SetActive(false);
        TTGuiPanelDecks aPanelDecks = aDecks.gameObject.AddComponent<TTGuiPanelDecks>();
        aPanelDecks.itsMenuDecks = aMenuDecks;
        aPanelDecks.itsPanelTop = aManager;
        aPanelDecks.itsTTDeckList = Object.FindFirstObjectByType<TTDeckList>();
        aPanelDecks.itsFileIO = Object.FindFirstObjectByType<TTFileIO>();
        aPanelDecks.itsDeckItems = Object.FindFirstObjectByType<TTGuiDeckItems>();
        aPanelDecks.itsPanelScrollview = (RectTransform)aPanelDecks.itsDeckItems.transform;
        Wire(aPanelDecks);
        foreach (RectTransform aControl in aDecks)
            aControl.sizeDelta = new Vector2(180, 50);
        // Full screen hides it with the other GUI panels.
        TTGUI aGui = aCanvas.GetComponent<TTGUI>();
        aGui.itsGuiPanels = aGui.itsGuiPanels.Append(aDecks.gameObject).ToArray();

        aMenus.SetActive(true);
        aDecks.gameObject.SetActive(true);
    }

    // A menu: a full-size panel with the component T, its fields filled with children.
    static T Menu<T>(string theName, Transform theParent = null, Action<T> theSetFields = null) where T : Component
    {
        T aMenu = GuiStretch(theName, theParent ?? itsMenus).AddComponent<T>();
        theSetFields?.Invoke(aMenu);
        return Wire(aMenu);
    }

    static void Place(Component theControl, float theX, float theWidth)
    {
        RectTransform aRect = (RectTransform)theControl.transform;
        aRect.anchoredPosition = new Vector2(theX, 0);
        aRect.sizeDelta = new Vector2(theWidth, 50);
    }

    static Component Child(Transform theParent, string theName, Type theType)
    {
        RectTransform aChild = new GameObject(theName, typeof(RectTransform)).GetComponent<RectTransform>();
        aChild.SetParent(theParent, false);
        // Controls stack down the panel, so that no two of them share a spot on the screen.
        aChild.sizeDelta = new Vector2(360, 50);
        aChild.anchoredPosition = new Vector2(0, 400 - 56 * (theParent.childCount - 1));
        return aChild.gameObject.AddComponent(theType);
    }

    static void Set(object theObject, string theField, object theValue)
    {
        theObject.GetType().GetField(theField, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(theObject, theValue);
    }

    // What the editor's serializer would hold: empty arrays everywhere, and (theFillOwnFields) for
    // the fields that a menu's own class declares, a child of the field's type named after the field.
    static T Wire<T>(T theComponent, bool theFillOwnFields = true) where T : Component
    {
        TTLifecycle.EmptyArrays(theComponent);
        if (!theFillOwnFields)
            return theComponent;
        foreach (FieldInfo aField in theComponent.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
            if ((!aField.IsPublic && aField.GetCustomAttribute<SerializeField>() == null) || aField.GetValue(theComponent) != null)
                continue;
            string aName = aField.Name.TrimStart('_');
            aName = aName.StartsWith("its") ? aName.Substring(3) : char.ToUpperInvariant(aName[0]) + aName.Substring(1);
            aField.SetValue(theComponent, NewField(theComponent.transform, aName, aField.FieldType));
        }
        return theComponent;
    }

    static object NewField(Transform theParent, string theName, Type theType)
    {
        if (theType == typeof(Sprite))
            return TTGuiSprites.CreateBlank(theName);
        if (theType == typeof(GameObject))
            return GuiStretch(theName, theParent);
        if (theType == typeof(RectTransform))
            return GuiStretch(theName, theParent).transform;
        if (theType == typeof(TMP_Text))
            theType = typeof(TextMeshProUGUI);
        if (typeof(Graphic).IsAssignableFrom(theType))
        {
            Graphic aGraphic = (Graphic)Child(theParent, theName, theType);
            aGraphic.raycastTarget = false;
            return aGraphic;
        }
        if (theType == typeof(TTGuiText))
            return ((Graphic)NewField(theParent, theName, typeof(Text))).gameObject.AddComponent<TTGuiText>();
        if (!typeof(TTGuiControl).IsAssignableFrom(theType) && !typeof(Selectable).IsAssignableFrom(theType) && theType != typeof(ScrollSnapRect))
            return null;
        GameObject aControl = Child(theParent, theName, typeof(Image)).gameObject;
        if (typeof(TTGuiButton).IsAssignableFrom(theType))
        {
            aControl.AddComponent<Button>();
            ((Text)Child(aControl.transform, "Label", typeof(Text))).raycastTarget = false;
        }
        Component aComponent = aControl.AddComponent(theType);
        if (aComponent is TTGuiButton aButton)
            aButton.itsIsToggle = true;
        return Wire(aComponent, false);
    }
}
