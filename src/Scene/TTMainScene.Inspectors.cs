using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static partial class TTMainScene
{
    // The inspectors over the workspace: the selection inspector (top buttons, alpha and rewind
    // sliders) at its right edge with the deck item buttons in its top strip, and the animation
    // touch panel along the bottom. They lie in Canvas/Inspectors, which starts right of the deck
    // items and sits under the other GUI panels and the lock panels. Built inactive, as a loaded
    // scene wakes with its fields set. Needs the menu manager, so it comes after LoadMenus.
    static partial void LoadInspectors()
    {
        Transform aCanvas = Object.FindFirstObjectByType<TTGUI>().transform;
        List<Transform> aPanelsAbove = aCanvas.Cast<Transform>().Where(t => t.name != "Workspace").ToList();
        GameObject anInspectors = GuiRect("Inspectors", aCanvas, Vector2.zero, Vector2.one, new Vector2(0f, 0.5f), new Vector2(360f, 0f), new Vector2(-360f, 0f));
        anInspectors.SetActive(false);
        foreach (Transform aPanel in aPanelsAbove)
            aPanel.SetAsLastSibling();

        TTGuiButtonWorkspace aWorkspaceButton = LoadInspectorWorkspaceButton(aCanvas.Find("Workspace"));
        TTGuiInspectorActions anActions = LoadInspectorActions(anInspectors.transform);
        LoadInspectorAnimations(anInspectors.transform, aWorkspaceButton);

        // The keyboard's layer alpha goes through the inspector's sliders, as a finger on them would.
        TTInput anInput = Object.FindFirstObjectByType<TTInput>();
        anInput.itsSliderLayerTransparency = anActions.itsSliderTransparency;
        anInput.itsSliderLayerTransparencyMulti = anActions.itsSliderTransparencyMulti;

        // The deck items panel hit-tests its items itself, and the selection it makes shows these
        // inspectors' deck buttons; so a finger on an item reaches the panel under it.
        Object.FindFirstObjectByType<TTGuiDeckItems>().itsDeckItemTemplate.GetComponent<Image>().raycastTarget = false;

        TTGUI aGui = aCanvas.GetComponent<TTGUI>();
        aGui.itsGuiPanels = aGui.itsGuiPanels.Append(anInspectors).ToArray();
        anInspectors.SetActive(true);
    }

    // The workspace's stand-in among the controls: a press on any control over the workspace locks
    // it, and it hands the lock to the workspace tools, so that the finger does not also draw or
    // move there. It has no graphic of its own, so it takes no finger.
    static TTGuiButtonWorkspace LoadInspectorWorkspaceButton(Transform theWorkspace)
    {
        GameObject anObject = GuiStretch("ButtonWorkspace", theWorkspace);
        anObject.SetActive(false);
        anObject.AddComponent<Button>();
        TTGuiButtonWorkspace aButton = anObject.AddComponent<TTGuiButtonWorkspace>();
        Wire(aButton, false);
        aButton.itsWorkspaceCrosshair = theWorkspace.GetComponentInChildren<TTGuiWorkspaceCrosshair>();
        aButton.itsWorkspaceSelection = theWorkspace.GetComponentInChildren<TTGuiWorkspaceSelection>();
        aButton.itsWorkspaceDraw = theWorkspace.GetComponentInChildren<TTGuiWorkspaceDraw>();
        aButton.itsWorkspaceTransform = theWorkspace.GetComponentInChildren<TTGuiWorkspaceTransform>();
        aButton.itsWorkspaceZoom = theWorkspace.GetComponentInChildren<TTGuiWorkspaceZoom>();
        anObject.SetActive(true);
        return aButton;
    }

    // A column of 120 x 700 at the workspace's right edge: the buttons share the top 432, the
    // sliders fill the rest; the inspector lays them out itself.
    static TTGuiInspectorActions LoadInspectorActions(Transform theParent)
    {
        GameObject anObject = GuiRect("InspectorActions", theParent, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(1020f, 140f), new Vector2(120f, 700f));
        anObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.2f);
        TTGuiInspectorActions anActions = anObject.AddComponent<TTGuiInspectorActions>();
        Wire(anActions, false);
        anActions.itsPanelTop = KGFAccessor.GetObject<TTGuiMenuManager>();
        anActions.itsSpriteSliderLong = TTGuiSprites.CreateBlank("SliderLong");
        anActions.itsSpriteSliderShort = TTGuiSprites.CreateBlank("SliderShort");

        anActions.itsButtonsTop = (RectTransform)GuiRect("ButtonsTop", anObject.transform, new Vector2(0f, 1f), Vector2.one, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, 432f)).transform;
        anActions.itsSliderLineTop = (RectTransform)GuiImage("SliderLineTop", anObject.transform).transform;
        anActions.itsSliderArea = (RectTransform)GuiRect("SliderArea", anObject.transform, Vector2.zero, new Vector2(1f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(0f, 268f)).transform;

        Transform aTop = anActions.itsButtonsTop;
        anActions.itsButtonDeleteNode = InspectorButton("ButtonDeleteNode", aTop);
        anActions.itsButtonEditLayer = InspectorButton("ButtonEditLayer", aTop);
        anActions.itsButtonGroupNodeds = InspectorButton("ButtonGroupNodes", aTop);
        anActions.itsButtonUngroupNodes = InspectorButton("ButtonUngroupNodes", aTop);
        anActions.itsButtonDuplicateNode = InspectorButton("ButtonDuplicateNode", aTop);
        anActions.itsButtonErasor = InspectorButton("ButtonEraser", aTop);
        anActions.itsButtonAim = InspectorButton("ButtonAim", aTop);
        anActions.itsButtonCut = InspectorButton("ButtonCut", aTop);
        anActions.itsButtonFavouriteTrue = InspectorButton("ButtonFavouriteTrue", aTop);
        anActions.itsButtonFavouriteFalse = InspectorButton("ButtonFavouriteFalse", aTop);

        // The deck item buttons take the node buttons' places while deck items are selected.
        GameObject aDecksObject = GuiStretch("InspectorDecks", aTop);
        TTGuiInspectorDecks aDecks = aDecksObject.AddComponent<TTGuiInspectorDecks>();
        Wire(aDecks, false);
        aDecks.itsIsActiveOnStart = false;
        aDecks.itsButtonDelete = InspectorButton("ButtonDelete", aDecksObject.transform);
        aDecks.itsButtonShare = InspectorButton("ButtonShare", aDecksObject.transform);
        aDecks.itsButtonInsert = InspectorButton("ButtonInsert", aDecksObject.transform);
        anActions.itsInspectorDecks = aDecks;

        Transform anArea = anActions.itsSliderArea;
        anActions.itsSliderTransparency = InspectorSlider<TTGuiSliderSpeedDependent>("SliderTransparency", anArea);
        ((TTGuiSliderSpeedDependent)anActions.itsSliderTransparency).itsCurve = GuiLinearCurve();
        TTGuiSliderMultiSpeedDependent aMulti = InspectorSlider<TTGuiSliderMultiSpeedDependent>("SliderTransparencyMulti", anArea);
        aMulti.itsCurve = GuiLinearCurve();
        anActions.itsSliderTransparencyMulti = aMulti;
        TTGuiSliderRewindSpeedDependent aRewind = InspectorSlider<TTGuiSliderRewindSpeedDependent>("SliderRewind", anArea);
        aRewind.itsCurve = GuiLinearCurve();
        anActions.itsSliderRewind = aRewind;
        // Each slider is its own shown or hidden control.
        anActions.itsSliderTransparencyRectTransform = anActions.itsSliderTransparency;
        anActions.itsSliderTransparencyMultiRectTransform = aMulti;
        anActions.itsSliderRewindRectTransform = aRewind;
        anActions.itsSliderImages = new[] { anActions.itsSliderTransparency.GetComponent<Image>(), aMulti.GetComponent<Image>(), aRewind.GetComponent<Image>() };

        anActions.itsIconRewind = GuiImage("IconRewind", anArea).gameObject;
        anActions.itsIconTransparency = GuiImage("IconTransparency", anArea).gameObject;
        anActions.itsLabelRewindBackground = GuiImage("LabelRewindBackground", anArea).gameObject;
        anActions.itsLabelTransparencyBackground = GuiImage("LabelTransparencyBackground", anArea).gameObject;
        return anActions;
    }

    static TTGuiButton InspectorButton(string theName, Transform theParent)
    {
        return GuiButton<TTGuiButton>(theName, theParent, new Vector2(0.5f, 1f), new Vector2(0f, -40f));
    }

    // A vertical slider over the slider area; it starts hidden, the inspector shows the one that fits.
    static T InspectorSlider<T>(string theName, Transform theParent) where T : TTGuiSlider
    {
        T aSlider = GuiSlider<T>(theName, theParent);
        RectTransform aRect = (RectTransform)aSlider.transform;
        aRect.anchorMin = Vector2.zero;
        aRect.anchorMax = Vector2.one;
        aRect.anchoredPosition = Vector2.zero;
        aRect.sizeDelta = new Vector2(-20f, -20f);
        aSlider.itsIsVertical = true;
        return aSlider;
    }

    // The bar along the bottom: record, delete last and play/pause, then the touch panel with a
    // row per animation. The inspector sizes the bar from the left edge of Canvas/Inspectors.
    static void LoadInspectorAnimations(Transform theParent, TTGuiButtonWorkspace theWorkspaceButton)
    {
        GameObject aPanel = GuiRect("PanelAnimations", theParent, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(1140f, 130f));
        Transform aBar = aPanel.transform;
        TTGuiInspectorAnimations anAnimations = GuiButton<TTGuiInspectorAnimations>("InspectorAnimations", aBar, new Vector2(0f, 0.5f), new Vector2(710f, 0f));
        ((RectTransform)anAnimations.transform).sizeDelta = new Vector2(820f, 120f);
        anAnimations.itsPanelAnimations = (RectTransform)aBar;
        anAnimations.itsPatternImage = anAnimations.GetComponent<Image>();
        anAnimations.itsPatternSpriteLong = TTGuiSprites.CreateBlank("PatternLong");
        anAnimations.itsPatternSpriteShort = TTGuiSprites.CreateBlank("PatternShort");
        anAnimations.itsButtonRecordAnimation = GuiButton<TTGuiButton>("ButtonRecordAnimation", aBar, new Vector2(0f, 0.5f), new Vector2(50f, 0f));
        // One finger holds record while another moves the selection on the workspace.
        anAnimations.itsButtonRecordAnimation.AddControlNotToLock(theWorkspaceButton);
        anAnimations.itsButtonDeleteAnimation = GuiButton<TTGuiButton>("ButtonDeleteAnimation", aBar, new Vector2(0f, 0.5f), new Vector2(140f, 0f));
        anAnimations.itsButtonPlayPause = GuiButton<TTGuiButton>("ButtonPlayPause", aBar, new Vector2(0f, 0.5f), new Vector2(230f, 0f));
        anAnimations.itsButtonPlayPause.itsIsToggle = true;
        // A tap on the panel is a tap on play/pause, which the panel's own press must leave unlocked.
        anAnimations.AddControlNotToLock(anAnimations.itsButtonPlayPause);

        anAnimations.itsAnimationSlots = (RectTransform)GuiStretch("AnimationSlots", anAnimations.transform).transform;
        GameObject aRowObject = GuiStretch("AnimationTemplate", anAnimations.itsAnimationSlots);
        aRowObject.SetActive(false);
        TTGuiAnimation aRow = aRowObject.AddComponent<TTGuiAnimation>();
        Wire(aRow, false);
        GameObject aSlot = GuiStretch("TimeSlot", aRowObject.transform);
        aSlot.AddComponent<Image>().raycastTarget = false;
        aSlot.SetActive(false);
        aRow.itsTimeSlotTemplate = (RectTransform)aSlot.transform;
        anAnimations.itsGuiAnimationTemplate = aRow;
    }
}
