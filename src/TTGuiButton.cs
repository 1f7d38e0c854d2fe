/*
 * Wraps a Unity UI Button as a TTGuiControl that raises EventPressed and EventReleased with the
 * pointer data, can act as a toggle, and colours its background, icon and label from the control
 * style by disabled, pressed, hovered and toggled state. KGFAwake finds the "Icon" and "Label"
 * children and records the icon's resting position plus one 15 units higher. OnGuiStarted then
 * applies colours, toggle state and interactability, and builds an optional legend text. The
 * ShowButtonLabels setting shows or hides the legend and the TMP label, and moves the icon between
 * the two recorded positions. Once a TTGuiScrollRect is assigned, pointer-down and drag callbacks
 * go to it, and the button takes the lock control instead of firing EventPressed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Metadata;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Components;
using Tortavel;

public class TTGuiButton : TTGuiControl, IBeginDragHandler, IEndDragHandler, IInitializePotentialDragHandler {
    /// <summary>
    /// Raised only from DoOnPointerDown and only while the control is interactable; listeners
    /// receive the button and the pointer data.
    /// </summary>
    public Action<TTGuiButton, PointerEventData> EventPressed;
    /// <summary>
    /// Raised from OnPointerUp unless that release is filtered out as a drag or as a blocked press.
    /// </summary>
    public Action<TTGuiButton, PointerEventData> EventReleased;
    /// <summary>
    /// When false, SetToggled does nothing and OnTap does not flip state, though SetToggledVisual
    /// still writes itsIsToggled.
    /// </summary>
    public bool itsIsToggle;
    /// <summary>
    /// With false, tapping a toggled button leaves it toggled, so it behaves like one option of a
    /// group.
    /// </summary>
    public bool itsCanBeUntoggled = true;
    public Sprite itsSpriteToggled;
    /// <summary>
    /// Captured from the icon in KGFAwake so UpdateAppearance can put it back after
    /// itsSpriteToggled was shown.
    /// </summary>
    private Sprite itsSpriteDefault;
    public bool itsIsToggled;
    private Button itsButton;
    protected Image itsIconImage;
    private Vector3 itsIconPosition;
    /// <summary>
    /// Icon position used while a label is shown; it is itsIconPosition raised by 15 units.
    /// </summary>
    private Vector3 itsIconPositionIncButtonLabel;
    protected Text itsLabel;
    [SerializeField]
    private TMP_Text _buttonLabel; // TMP_Text component for button label
    [SerializeField]
    private bool isMenuLabel = true; // Determines if this is a menu label
    [SerializeField]
    private LocalizeStringEvent _localizedString; // Localized label
    private TTGuiScrollRect itsGuiScrollRect; // supports scrolling via buttons

    // used for supporting multi-pointer input on touch devices, or in testing when using tinyTouch unitys virtual input
    private HashSet<int> itsActivePressedPointerIds = new HashSet<int>();

    protected override void KGFAwake() {
        base.KGFAwake();
        itsButton = GetComponent<Button>();
        // Only a direct child named "Icon" is found; without it the icon fields stay null, and the
        // positioning and colouring code checks itsIconImage before using it.
        Transform anIcon = transform.Find("Icon");
        if(anIcon != null) {
            itsIconImage = anIcon.GetComponent<Image>();
            itsSpriteDefault = itsIconImage.sprite;
            itsIconPosition = itsIconImage.GetComponent<RectTransform>().anchoredPosition;
            itsIconPositionIncButtonLabel = itsIconPosition;
            // Example: an icon anchored at (0, -5) gets (0, 10) as its position when labels are
            // shown.
            itsIconPositionIncButtonLabel.y += 15f;
        }
        Transform aLabel = transform.Find("Label");
        if(aLabel != null) {
            itsLabel = aLabel.GetComponent<Text>();
        } else {
            // Fallback when there is no "Label" child: the first Text found on this object or its
            // children becomes the label.
            Text aChildLabel = GetComponentInChildren<Text>();
            if(aChildLabel) {
                itsLabel = aChildLabel;
            }
        }
    }

    public override void OnGuiStarted() {
        base.OnGuiStarted();
        if(itsControlStyle != null) {
            SetIconColor(itsControlStyle.itsColorIconNormal);
        }
        if(itsIsToggle) {
            SetToggled(itsIsToggled);
        }
        // Pushes the control's interactable flag onto the Button component, so both agree from the
        // start.
        SetInteractable(GetInteractable());
        CreateText();
    }

    /// <summary>
    /// Reacts to two settings: ShowButtonLabels toggles label visibility and icon position, and
    /// Language re-reads the legend text.
    /// </summary>
    protected override void HandleSettingChanged(TTSetting theSetting) {
        base.HandleSettingChanged(theSetting);
        // A legend text may exist without an icon, so the icon is only moved when present.
        if(theSetting == TTSetting.ShowButtonLabels && itsLegendeText != null) {
            bool anActive = TTGlobals.GetSetting(TTSetting.ShowButtonLabels);
            if(anActive) {
                itsLegendeText.gameObject.SetActive(true);
                if(itsIconImage != null) {
                    itsIconImage.GetComponent<RectTransform>().anchoredPosition = itsIconPositionIncButtonLabel;
                }
            } else {
                // The legend is hidden here and shown again when labels are turned back on.
                itsLegendeText.gameObject.SetActive(false);
                if(itsIconImage != null) {
                    itsIconImage.GetComponent<RectTransform>().anchoredPosition = itsIconPosition;
                }
            }
        } else if(theSetting == TTSetting.Language && itsLegendeText != null && itsLegende != string.Empty) {
            itsLegendeText.text = LocalizationManager.GetLocalizedString(itsLegende);
        }
        // The TMP label follows the setting only when it is a menu label; non-menu labels stay as
        // CreateText left them.
        if(_buttonLabel && isMenuLabel) {
            if(theSetting == TTSetting.ShowButtonLabels) {
                bool anNewActive = TTGlobals.GetSetting(TTSetting.ShowButtonLabels);
                _buttonLabel.gameObject.SetActive(anNewActive);
                if(itsIconImage != null) {
                    // Repeats the icon move done for the legend above, so a button with both a
                    // legend and a TMP label ends with the icon at the same position.
                    itsIconImage.GetComponent<RectTransform>().anchoredPosition = anNewActive ? itsIconPositionIncButtonLabel : itsIconPosition;
                }
            } 
        }
    }

    /// <summary>
    /// Builds the legend Text child at runtime, only when a legend key and a font are set, then
    /// applies the label-visibility rule to both the legend and the TMP label.
    /// </summary>
    private void CreateText() {
        if(itsLegende != string.Empty && itsFont != null) {
            GameObject aTextGO = new GameObject("Text");
            aTextGO.transform.SetParent(transform);
            aTextGO.transform.localPosition = Vector3.zero;
            aTextGO.transform.localRotation = Quaternion.identity;
            aTextGO.transform.localScale = Vector3.one;
            itsLegendeText = aTextGO.AddComponent<Text>();
            // The legend spans the button's full width and sits on its bottom edge; for a button
            // 100 units high the legend is 100 / 2 - 10 = 40 units high.
            itsLegendeText.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0f, GetRectTransform().rect.width);
            itsLegendeText.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 0f, GetRectTransform().rect.height / 2f - 10f);
            itsLegendeText.text = LocalizationManager.GetLocalizedString(itsLegende);
            itsLegendeText.font = itsFont;
            itsLegendeText.fontSize = 18;
            itsLegendeText.alignment = TextAnchor.UpperCenter;
            itsLegendeText.raycastTarget = false;
            itsLegendeText.color = Color.white;
            // The array is rebuilt through a list so the legend joins the texts already held by
            // the base control.
            List<Text> aTextList = new List<Text>(itsTexts);
            aTextList.Add(itsLegendeText);
            itsTexts = aTextList.ToArray();
            bool aShowLegend = TTGlobals.GetSetting(TTSetting.ShowButtonLabels);
            itsLegendeText.gameObject.SetActive(aShowLegend);
            if(itsIconImage != null) {
                itsIconImage.GetComponent<RectTransform>().anchoredPosition = aShowLegend ? itsIconPositionIncButtonLabel : itsIconPosition;
            }
        }
        if(_buttonLabel) {
            // A non-menu label is always shown; a menu label is shown only while ShowButtonLabels
            // is on.
            bool anActive = !isMenuLabel || TTGlobals.GetSetting(TTSetting.ShowButtonLabels);
            _buttonLabel.gameObject.SetActive(anActive);
        }
    }

    /// <summary>
    /// Prefixes the key with "M_", so "Play" looks up "M_Play" in the General Localization Table;
    /// needs _localizedString to be assigned.
    /// </summary>
    public void SetLocalizationKey(string key) {
        string anEntryKey = "M_" + key;
        LocalizedString aLocalizedString = new LocalizedString();
        aLocalizedString.TableReference = "General Localization Table";
        aLocalizedString.TableEntryReference = anEntryKey;
        _localizedString.StringReference = aLocalizedString;
    }


    /// <summary>
    /// Once set, OnPointerDown takes the lock instead of firing EventPressed, and the drag
    /// callbacks are passed on to this scroll rect.
    /// </summary>
    public void SetScrollRect(TTGuiScrollRect theScrollRect) {
        itsGuiScrollRect = theScrollRect;
    }

    /// <summary>
    /// Passed on so the scroll rect sees the whole drag sequence from the first contact.
    /// </summary>
    public void OnInitializePotentialDrag(PointerEventData eventData) {
        if (itsGuiScrollRect != null) {
            itsGuiScrollRect.OnInitializePotentialDrag(eventData);
        }
    }
    // Hands manual dragging over to the ScrollRect as soon as you start moving.
    public void OnBeginDrag(PointerEventData eventData) {
        if (itsGuiScrollRect != null) {
            // Pressed and hovered are cleared so the button does not stay highlighted while the
            // content scrolls.
            itsIsPressed = false;
            itsIsHovered = false;
            // The lock is taken only when no control holds one.
            if(GetLockControl() == null) {
                SetLocked(this);
            }
            itsGuiScrollRect.OnBeginDrag(eventData);
        }
    }
    public override void OnDrag(PointerEventData theData) {
        // Base drag handling runs before the scroll rect moves.
        base.OnDrag(theData);
        // ScrollRect physically moves
        if (itsGuiScrollRect != null) {
            itsGuiScrollRect.OnDrag(theData);
        }
    }
    public void OnEndDrag(PointerEventData eventData) {
        if (itsGuiScrollRect != null) {
            itsGuiScrollRect.OnEndDrag(eventData);
        }
    }

    public override void SetInteractable(bool theInteractable) {
        // Fetched again here in case this runs before KGFAwake.
        if(itsButton == null) {
            itsButton = GetComponent<Button>();
        }
        if(itsButton == null) {
            // Without a Button the error is logged, but the base interactable flag is still
            // updated below.
            Debug.LogError("No button component found on: " + gameObject.name);
        } else {
            itsButton.interactable = theInteractable;
        }
        base.SetInteractable(theInteractable);
    }

    public void ShowIconRight(bool show) {
        // Shows or hides only the icon image; needs an "Icon" child.
        itsIconImage.enabled = show;
    }

    /////////////////////////////////////////////////////////
    //
    // Events
    //

    public override void OnPointerDown(PointerEventData theData) {
        // Base handling runs first, even when another control already holds the lock.
        base.OnPointerDown(theData);
        if(itsLockControl != default) {// allready in use by another control
            return;
        }
        // Inside a GuiScrollRect the button takes the locking control so the scroll rect can handle dragging
        if (itsGuiScrollRect != null) {
            // Inside a scroll rect, no EventPressed fires and no pointer id is recorded; the
            // release is then decided by the checks in OnPointerUp.
            itsIsPressed = false;
            itsIsHovered = false;
            if(GetLockControl() == null) {
                SetLocked(this);
            }
            UpdateAppearance();
        } else {
            DoOnPointerDown(true, theData);
        }
    }

    /// <summary>
    /// With theSendEvent false nothing happens, and a pointer id is recorded only when EventPressed
    /// has a listener.
    /// </summary>
    protected void DoOnPointerDown(bool theSendEvent, PointerEventData theData) {
        if(GetInteractable()) {
            if(EventPressed != null && theSendEvent) {
                EventPressed(this, theData);
                // A recorded id makes OnPointerUp send the release even if the pointer moved or a
                // lock appeared meanwhile.
                itsActivePressedPointerIds.Add(theData.pointerId);
            }
        }
    }

    public override void OnPointerUp(PointerEventData theData) {
        // if we are being dragged, release is handled by the backing scroll rect
        if(GetLockControl() == this) {
            // The lock is released before the base call and the checks below, so they see the
            // unlocked state.
            SetLocked(null);
        }
        base.OnPointerUp(theData);
        bool anWasPressed = itsActivePressedPointerIds.Remove(theData.pointerId);
        Vector2 aTotalMotion = theData.position - theData.pressPosition;
        // Example: on a 1920-pixel-wide screen the threshold is 64 pixels along either axis.
        float aThreshold = UnityEngine.Screen.width / 30f; // 1/30th is probably none, but using for prototyping
        // if the pointer was moved too far from its down position do not send the release 
        if (theData.dragging && (Mathf.Abs(aTotalMotion.x) > aThreshold || Mathf.Abs(aTotalMotion.y) > aThreshold) && anWasPressed == false) {
            return;
        } else if (anWasPressed == false && (!GetInteractable() || itsLockControl != default)) {
            return;
        }
        if(EventReleased != null) {
            EventReleased(this, theData);
        }
    }

    public override void OnTap(PointerEventData theData) {
        if(itsLockControl != default) {// allready in use by another control
            return;
        }
        // Reads the Button component's flag rather than GetInteractable; SetInteractable keeps the
        // two in step.
        if(itsButton.interactable) {
            if(itsIsToggle) {
                bool anIsToggled = GetToggled();
                // Example: toggled with itsCanBeUntoggled false, neither branch runs and the
                // button stays toggled, but base.OnTap still runs.
                if(anIsToggled && itsCanBeUntoggled) {
                    SetToggled(false);
                } else if(!anIsToggled) {
                    SetToggled(true);
                }
            }
            base.OnTap(theData);
        }
    }

    /// <summary>
    /// Ignored for non-toggle buttons; SetToggledVisual below writes the state regardless of
    /// itsIsToggle.
    /// </summary>
    public virtual void SetToggled(bool theToggled) {
        if(itsIsToggle) {
            itsIsToggled = theToggled;
            UpdateAppearance();
        }
    }

    public void SetToggledVisual(bool theToggled) {
        itsIsToggled = theToggled;
        UpdateAppearance();
    }

    public bool GetToggled() {
        return itsIsToggled;
    }

    protected override void UpdateAppearance() {
        // Skipped while inactive in the hierarchy, so state changes made while hidden show only on
        // the next call.
        if(!gameObject.activeInHierarchy) {
            return;
        }
        if(itsControlStyle != null) {
            // Priority is disabled or locked, then pressed, then hovered, then toggled, then
            // normal. Any lock control, including this button after a scroll-rect press, gives the
            // disabled colours.
            if(!GetInteractable() || itsLockControl) {
                SetColor(itsControlStyle.itsColorButtonDisabled);
                SetIconColor(itsControlStyle.itsColorIconDisabled);
                SetContentColor(itsControlStyle.itsColorIconDisabled);
            } else if(itsIsPressed) {
                SetColor(itsControlStyle.itsColorButtonPressed);
                SetIconColor(itsControlStyle.itsColorIconPressed);
                SetContentColor(itsControlStyle.itsColorIconPressed);
            } else if(itsIsHovered) {
                SetColor(itsControlStyle.itsColorButtonHover);
                SetIconColor(itsControlStyle.itsColorIconHover);
                SetContentColor(itsControlStyle.itsColorIconHover);
            } else if(itsIsToggle || itsIsToggled) {
                if(itsIsToggled) {
                    SetColor(itsControlStyle.itsColorButtonToggled);
                    SetIconColor(itsControlStyle.itsColorIconToggled);
                    SetContentColor(itsControlStyle.itsColorIconToggled);
                    // Sprites change only in this branch; the other branches keep whatever sprite
                    // was set last.
                    if(itsSpriteToggled != null && itsIconImage!=null) {
                        itsIconImage.sprite = itsSpriteToggled;
                    }
                }
                else {
                    SetColor(itsControlStyle.itsColorButtonNormal);
                    SetIconColor(itsControlStyle.itsColorIconNormal);
                    SetContentColor(itsControlStyle.itsColorIconNormal);
                    if(itsSpriteDefault != null && itsIconImage != null) {
                        itsIconImage.sprite = itsSpriteDefault;
                    }
                }
            } else {
                SetColor(itsControlStyle.itsColorButtonNormal);
                SetIconColor(itsControlStyle.itsColorIconNormal);
                SetContentColor(itsControlStyle.itsColorIconNormal);
            }
        }
    }

    /// <summary>
    /// The icon and the legacy Text label always share one colour.
    /// </summary>
    protected void SetIconColor(Color theColor) {
        if(itsIconImage != null) {
            itsIconImage.color = theColor;
        }
        if(itsLabel != null) {
            itsLabel.color = theColor;
        }
    }

    public void SetIcon(Sprite theSprite) {
        itsIconImage.sprite = theSprite;
    }
    /// <summary>
    /// The legacy Text label takes precedence; with neither label an empty string is returned.
    /// </summary>
    public string GetText() {
        if (itsLabel) {
            return itsLabel.text;
        }
        if(_buttonLabel) {
            return _buttonLabel.text;
        }
        return "";
    }

    public void SetText(string theText) {
        // Writes every label that exists, so a button with both keeps them in step.
        if (itsLabel) {
            itsLabel.text = theText;
        }
        if(_buttonLabel) {
            _buttonLabel.text = theText;
        }
    }

    public override void SetColor(Color theColor) {
        base.SetColor(theColor);
    }

    public Sprite GetIconImage() {
        if(itsIconImage != null) {
            return itsIconImage.sprite;
        }
        return null;
    }

    protected override void OnDisable() {
        // Disabling clears pressed and toggled state, so a toggle shows untoggled when it is
        // enabled again.
        itsIsPressed = false;
        itsIsToggled = false;
        base.OnDisable();
    }
}
