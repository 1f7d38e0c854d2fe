/*
 * Base UI control that tracks hover, press, interactable and lock state and recolours its own
 * image, backgrounds, content images, texts and child controls from a skin style. On awake it
 * finds a CanvasScaler and subscribes to UI and identity setting changes; OnDestroy removes those
 * subscriptions unless bulk cleanup is suppressed. Pressing an interactable, unlocked control can
 * lock every other control through LockAllOtherControlsOnPress, and releasing the last pointer
 * frees the controls it locked. Changes of hover, press, lock and interactable state call
 * UpdateAppearance, which does nothing until ApplyGuiSkin or UpdateStyle has supplied a style. It
 * also caches the control's screen-space rectangle and can mirror itself horizontally when the
 * left-handed setting changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public partial class TTGuiControl : TTGuiGestureHandler
{
    public TTGuiSkin.eControlType itsControlType = TTGuiSkin.eControlType.eButton;
    public Text itsLegendeText;
    public string itsLegende;

    public bool itsIsActiveOnStart = true;
    private bool itsIsInteractable = true;
    public Font itsFont;    
    public Action<TTGuiControl> EventDestroy;
    /// <summary>
    /// While true, OnDestroy skips unsubscribing from the setting sources and sets
    /// AnyCleanupSuppressed instead.
    /// </summary>
    internal static bool SuppressBulkCleanup;
    internal static bool AnyCleanupSuppressed;
    /// <summary>
    /// When true, pressing this control locks all other controls until its last pointer is
    /// released.
    /// </summary>
    public bool itsLockOtherButtonsOnPress = true;
    /// <summary>
    /// Controls exempt from this control's lock. The list is also checked in reverse, so a control
    /// that lists this one is not locked by it either.
    /// </summary>
    public List<TTGuiControl> itsButtonToNotLock = new List<TTGuiControl>();

    protected CanvasScaler itsCanvasScaler;
    /// <summary>
    /// LockAllOtherControlsOnPress sets this when it locks a control but never clears it on
    /// release.
    /// </summary>
    public static bool itsSomeControlsAreLocked;

    protected override void KGFAwake()
    {
        base.KGFAwake();

        // Ancestors are searched first, then descendants; the field stays null if neither has a
        // CanvasScaler.
        itsCanvasScaler = GetComponentInParent<CanvasScaler>();
        if(itsCanvasScaler == null)
        {
            itsCanvasScaler = GetComponentInChildren<CanvasScaler>();
        }

        TTGlobals.UI.Subscribe(HandleSettingChanged);   
        TTGlobals.Identity.Subscribe(HandleSettingChanged);
    }

    #region Locking
    /// <summary>
    /// Locks (theLock true) or releases every registered control except theControl and any
    /// TTGuiLayerCard. Locking skips exempt controls and controls that are already locked, so the
    /// first locker owns a control until it releases it. Releasing with a control frees only the
    /// controls it owns; releasing with null frees all of them. Example: if A locked B and C locks
    /// later, B keeps owner A, so C's release leaves B locked and A's release frees it.
    /// </summary>
    public static void LockAllOtherControlsOnPress(bool theLock, TTGuiControl theControl)
    {
        List<TTGuiControl> controls = KGFAccessor.GetObjects<TTGuiControl>();

        HashSet<TTGuiControl> buttonsNotToLock = null;
        if(theLock && theControl != null)
        {
            // The exemption list is copied into a set once so lookups inside the loop are fast. It
            // stays null when unlocking, and the unlock branch never reads it.
            buttonsNotToLock = new HashSet<TTGuiControl>(theControl.GetControlsNotToLock());
        }

        foreach (TTGuiControl control in controls)
        {
            if (control is TTGuiLayerCard) continue;
            if(control == theControl) continue;

            if(theLock)
            {
                // A null locker cannot be recorded as owner, so each candidate control is skipped
                // with an error.
                if(theControl == null)
                {
                    Debug.LogError("Cannot lock with null control!");
                    continue;
                }

                // we dont lock controls that are in the buttonsNotToLock list of the control that is locking
                if(buttonsNotToLock.Contains(control)) continue;
                // we dont lock controls if they contain the control that is locking in their buttonsNotToLock list!
                // this happens if a page is on top of the deck button and is stacked under the page!
                if(control.GetControlsNotToLock().Contains(theControl)) continue;
                // if control is already locked, dont lock it again!
                if(control.GetLockControl() != null) continue;

                itsSomeControlsAreLocked = true;
                control.SetLocked(theControl);
            }    
            else
            {
                if(theControl != null)
                {
                    // Only locks owned by this control are released, so locks held by another
                    // pressed control stay in place.
                    if(control.GetLockControl() == theControl)
                    {
                        control.SetLocked(null);
                    }    
                }
                else
                {
                    control.SetLocked(null);
                }
            }
        }
    }

    public List<TTGuiControl> GetControlsNotToLock()
    {
        return itsButtonToNotLock;
    }

    public void AddControlNotToLock(TTGuiControl theControl)
    {
        itsButtonToNotLock.Add(theControl);
    }

    public void RemoveButtonNotToLock(TTGuiButton theButton)
    {
        itsButtonToNotLock.Remove(theButton);
    }

    /// <summary>
    /// Locked controls are drawn with disabled colours, so the appearance is refreshed after the
    /// owner changes.
    /// </summary>
    public override void SetLocked(TTGuiControl theControl)
    {        
        base.SetLocked(theControl);
        UpdateAppearance();
    }
    #endregion

    protected Vector3  itsBottomLeftScreen;
    protected Vector3  itsTopLeftScreen;
    protected Vector3  itsTopRightScreen;
    protected Vector3  itsBottomRightScreen;
    protected float itsWidthScreen;
    protected float itsHeightScreen;

    public bool itsIgnoreFlip;

    #region GuiRect
    public Rect GetScreenRect()
    {
        // Screen y grows upward, so the bottom-left corner gives the rectangle's minimum y.
        return new Rect(itsTopLeftScreen.x, itsBottomLeftScreen.y, itsWidthScreen, itsHeightScreen);
    }

    public float GetWidthScreen()
    {
        return itsWidthScreen;
    }

    public float GetHeightScreen()
    {
        return itsHeightScreen;
    }

    public virtual void CalculateScreenRect()
    {
        if(itsRectTransform == null) return;

        Vector3[] corners = new Vector3[4];
        // GetWorldCorners fills the array with bottom-left, top-left, top-right and bottom-right,
        // in that order, which matches the indices below.
        itsRectTransform.GetWorldCorners(corners);

        Vector3 bottomLeftWorld = corners[0];
        Vector3 topLeftWorld = corners[1];
        Vector3 topRightWorld = corners[2];
        Vector3 bottomRightWorld = corners[3];

        // With a null camera the world position is used directly as the screen position, as for a
        // screen-space overlay canvas.
        itsBottomLeftScreen = RectTransformUtility.WorldToScreenPoint(null, bottomLeftWorld);
        itsTopLeftScreen = RectTransformUtility.WorldToScreenPoint(null, topLeftWorld);
        itsTopRightScreen = RectTransformUtility.WorldToScreenPoint(null, topRightWorld);
        itsBottomRightScreen = RectTransformUtility.WorldToScreenPoint(null, bottomRightWorld);

        // Calculate the width and height in screen space
        itsWidthScreen = Mathf.Abs(itsTopRightScreen.x - itsTopLeftScreen.x);
        // The width uses an absolute value because FlipHorizontal's scale of -1 puts the top-right
        // corner left of the top-left one. For example, x values of 100 and 300 still give a width
        // of 200. The y axis is never mirrored, so the height is a plain difference.
        itsHeightScreen = itsTopRightScreen.y - itsBottomRightScreen.y;
    }
    #endregion

    #region GuiStarted
    public bool IsGuiStarted { get { return itsIsGuiStarted; } }

    public virtual void OnBeforeGuiStart() {}
    public virtual void OnGuiStarted() { StartInternal(); }

    /// <summary>
    /// Marks this control's GUI setup as started.
    /// </summary>
    /// <returns>True if this call started GUI setup for this control, false if GUI setup was already in-flight or complete.</returns>
    public bool MarkGuiStarted()
    {
        // itsIsGuiStarted is never cleared in this class, so every call after the first returns
        // false.
        if(itsIsGuiStarted) return false;

        itsIsGuiStarted = true;
        return true;
    }
    #endregion
    #region Setup

    public void ApplyGuiSkin(TTGuiSkinManager theSkinManager)
    {
        theSkinManager.RegisterControl(this);
        itsControlStyle = theSkinManager.GetControlStyle(itsControlType);
        // The image is cached here. Until the skin is applied, SetColor and GetColor treat the
        // control as having no image.
        itsImage = GetComponent<Image>();

        if (itsControlStyle != null)
        {
            UpdateAppearance();
        }
    }
    #endregion

    #region State

    /// <summary>
    /// UpdateAppearance draws a non-interactable control the same way as a locked one.
    /// </summary>
    public virtual void SetInteractable(bool theInteractable)
    {
        itsIsInteractable = theInteractable;
        UpdateAppearance();
    }

    public bool GetInteractable()
    {
        return itsIsInteractable;
    }
    #endregion

    public TTGuiSkin.TTGuiControlStyle itsControlStyle;

    #region Image
    public bool itsIgnoreSkin;
    public void SetImageTexture(Sprite theSprite)
    {
        itsImage.sprite = theSprite;
    }

    /// <summary>
    /// Paints this image and its backgrounds unless the skin is ignored, then forwards the state to
    /// child controls. The raw colour is not passed on. It is matched against this style's button
    /// colours in the order normal, disabled, pressed, toggled, hover, and each child then applies
    /// its own style's colour for that state. A colour that matches none of them is not forwarded,
    /// and if two states share a colour the earlier one wins.
    /// </summary>
    public virtual void SetColor(Color theColor)
    {
        if(itsImage != null && !itsIgnoreSkin)
        {
            itsImage.color = theColor;
            foreach (var background in itsBackgrounds)
            {
                if(background == null)
                {
                    Debug.LogError("null: " + gameObject.name);
                    continue;
                }
                background.color = theColor;
            }
        }

        // color all child controls as well!
        foreach (var control in itsChildControls)
        {
            if(itsControlStyle != null && !itsIgnoreSkin)
            {
                if(theColor == itsControlStyle.itsColorButtonNormal)
                {
                    if(control == null)
                    {
                        Debug.Log("null: " + gameObject.name);
                        continue;
                    }

                    control.SetColorNormal();
                }
                else if(theColor == itsControlStyle.itsColorButtonDisabled)
                {
                    control.SetColorDisabled();
                }
                else if(theColor == itsControlStyle.itsColorButtonPressed)
                {
                    control.SetColorPressed();
                }
                else if(theColor == itsControlStyle.itsColorButtonToggled)
                {
                    control.SetColorToggled();
                }
                else if(theColor == itsControlStyle.itsColorButtonHover)
                {
                    control.SetColorHover();
                }
            }
        }
    }

    /// <summary>
    /// Hover is reset on both enable and disable, so a control never comes back active still marked
    /// as hovered.
    /// </summary>
    protected virtual void OnDisable()
    {
        itsIsHovered = false;
        UpdateAppearance();
    }

    protected virtual void OnEnable()
    {
        itsIsHovered = false;
        UpdateAppearance();
    }

    private bool itsIsGuiStarted;
    [HideInInspector]protected bool itsIsPressed;
    [HideInInspector]public bool itsIsHovered;

    public override void OnPointerEnter(PointerEventData theData)
    {
        base.OnPointerEnter(theData);

        itsIsHovered = true;
        UpdateAppearance();
    }

    public override void OnPointerExit(PointerEventData theData)
    {
        base.OnPointerExit(theData);

        itsIsHovered = false;
        UpdateAppearance();
    }

    public override void OnPointerDown(PointerEventData theData)
    {
        base.OnPointerDown(theData);

        // A control locked by another press ignores the press entirely: it does not mark itself
        // pressed or refresh its appearance.
        if(itsLockControl) return;

        if(GetInteractable())
        {   
            itsIsPressed = true;
            if(itsLockOtherButtonsOnPress)
            {
                LockAllOtherControlsOnPress(true, this);
            }
        }

        UpdateAppearance();
    }

    public override void OnPointerUp(PointerEventData theData)
    {
        base.OnPointerUp(theData);
        // This check runs after the base handler. While any pointer ID remains, the control stays
        // pressed and keeps its lock, so lifting one of two fingers does not release the others.
        if(itsPointerIDs.Count == 0)
        {
            LockAllOtherControlsOnPress(false, this);
            itsIsPressed = false;        
        }
        itsIsHovered = false;
        UpdateAppearance();
    }

    #endregion

    #region colorHelper

    protected Image itsImage;
    public Image[] itsBackgrounds;
    public Image[] itsImages;
    public Text[] itsTexts;
    public TMP_Text[] _tmpTexts;
    public TTGuiControl[] itsChildControls;


    public virtual void SetColorContentNormal()
    {
        if(itsControlStyle != null)
        {
            SetContentColor(itsControlStyle.itsColorIconNormal);
        }
    }

    public void SetColorContentDisabled()
    {
        if(itsControlStyle != null)
        {
            SetContentColor(itsControlStyle.itsColorIconDisabled);
        }
    }
    
    public virtual void SetColorContentPressed()
    {
        if(itsControlStyle != null)
        {
            SetContentColor(itsControlStyle.itsColorIconPressed);
        }
    }

    public void SetColorContentToggled()
    {
        if(itsControlStyle != null)
        {
            SetContentColor(itsControlStyle.itsColorIconToggled);
        }
    }

    public void SetColorContentHover()
    {
        if(itsControlStyle != null)
        {
            SetContentColor(itsControlStyle.itsColorIconHover);
        }
    }

    public void SetColorNormal()
    {
        if(itsControlStyle != null)
        {
            SetColor(itsControlStyle.itsColorButtonNormal);
        }
    }

    public void SetColorDisabled()
    {
        if(itsControlStyle != null)
        {
            SetColor(itsControlStyle.itsColorButtonDisabled);
        }
    }

    public void SetColorPressed()
    {
        if(itsControlStyle != null)
        {
            SetColor(itsControlStyle.itsColorButtonPressed);
        }
    }

    public void SetColorToggled()
    {
        if(itsControlStyle != null)
        {
            SetColor(itsControlStyle.itsColorButtonToggled);
        }
    }

    public void SetColorHover()
    {
        if(itsControlStyle != null)
        {
            SetColor(itsControlStyle.itsColorButtonHover);
        }
    }

    public Color GetColor()
    {
        if(itsImage != null)
        {
            return itsImage.color;
        }
        else
        {
            return Color.white;
        }
    }

    public Color GetContentColor()
    {
        if(itsImages[0] != null)
        {
            return itsImages[0].color;
        }
        else
        {
            return Color.white;
        }
    }

    /// <summary>
    /// Unlike SetColor, this recurses by passing the same colour to each child's SetContentColor,
    /// so each child's own itsIgnoreSkin still applies. TMP texts are coloured last, after the
    /// children.
    /// </summary>
    protected virtual void SetContentColor(Color theColor)
    {
        if(itsIgnoreSkin) return;

        foreach (var image in itsImages)
        {
            if(image == null)
            {
                Debug.Log("Image is null: " + gameObject.name); 
                continue;
            }
            image.color = theColor;
        }
        foreach (var text in itsTexts)
        {
            if(text == null)
            {
                Debug.LogError("nulltext!" + gameObject.name);
                continue;
            }
            text.color = theColor;
        }

        // color all child controls as well!
        foreach (var control in itsChildControls)
        {
            control.SetContentColor(theColor);
        }

        foreach (var text in _tmpTexts)
        {
            text.color = theColor;            
        }
    }
    #endregion

    #region styleAssetStuff

    public void UpdateStyle(TTGuiSkin.TTGuiControlStyle theStyle)
    {
        itsControlStyle = theStyle;
        UpdateAppearance();
    }

    protected virtual void UpdateAppearance()
    {
        // Inactive controls are skipped; OnEnable calls this again once the control is active.
        if(!gameObject.activeInHierarchy) return;

        if(itsControlStyle != null)
        {
            // Being locked by another control looks the same as being non-interactable. This
            // method only ever picks normal or disabled colours, never the pressed, hover or
            // toggled ones.
            if(!GetInteractable() || itsLockControl)
            {     
                SetColor(itsControlStyle.itsColorButtonDisabled);
                SetContentColor(itsControlStyle.itsColorIconDisabled);
            }
            else
            {
                SetColor(itsControlStyle.itsColorButtonNormal);
                SetContentColor(itsControlStyle.itsColorIconNormal);
            }
        }
    }
    #endregion

    #region Settings

    protected virtual void HandleSettingChanged(TTSetting theSetting)
    {
        // Every setting change is forwarded first; only LeftHanded also updates the flip.
        HandleEventSettingsChanged(this, theSetting);
        switch(theSetting)
        {
            case TTSetting.LeftHanded:
                {
                    UpdateFlipState();
                }
                break;
        }
    }

    public void UpdateFlipState()
    {
        // The control is mirrored only when the left-handed setting and itsIgnoreFlip are both
        // true; in every other case the normal scale is restored.
        if(TTGlobals.GetSettingLeftHanded() && itsIgnoreFlip)
        {
            FlipHorizontal(true);
        }
        else
        {
            FlipHorizontal(false);
        }        
    }
    #endregion

    #region lifeCycle

    void OnDestroy()
    {   
        // During suppressed bulk cleanup the unsubscribe is skipped, and the static flag records
        // that at least one control left its subscriptions in place.
        if (!SuppressBulkCleanup)
        {
            TTGlobals.UI.Unsubscribe(HandleSettingChanged);
            TTGlobals.Identity.Unsubscribe(HandleSettingChanged);
        }
        else
        {
            AnyCleanupSuppressed = true;
        }

        if(EventDestroy != null)
        {
            EventDestroy(this);
        }
    }
    #endregion

    protected virtual void FlipHorizontal(bool theFlip)
    {
        if(theFlip)
        {
            // The whole local scale is overwritten, so any other scale on this transform is lost.
            // The screen rect is recalculated afterwards because the corners have moved.
            transform.localScale = new Vector3(-1, 1, 1);
        }
        else
        {
            transform.localScale = new Vector3(1, 1, 1);
        }

        CalculateScreenRect();
    }
}
