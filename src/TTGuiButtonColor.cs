/*
 * Toggle-like control whose Press flips itsIsToggled, swaps the "Icon" child's sprite between its
 * default and itsSpriteToggled, and then raises EventPressed; colours are never restyled, because
 * UpdateAppearance is empty.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;

public class TTGuiButtonColor : TTGuiControl {
    public Action<TTGuiButtonColor> EventPressed;
    public Action EventReleased;
    public bool itsIsToggle = false;
    public bool itsCanBeUntoggled = true;
    public Sprite itsSpriteToggled;
    private Sprite itsSpriteDefault;
    public bool itsIsToggled;
    private Image itsButtonImage;
    private Image itsIconImage;


    public override void OnBeforeGuiStart() {
        // Needs an "Icon" child with an Image, which is tinted white once.
        itsIconImage = transform.Find("Icon").GetComponent<Image>();
        itsIconImage.color = Color.white;
        itsSpriteDefault = itsIconImage.sprite;
        base.OnBeforeGuiStart();
    }

    public override void OnGuiStarted() {
        base.OnGuiStarted();
        SetToggled(false);
    }

    public void Press(PointerEventData theData) {
        // A toggled button that cannot be untoggled ignores Press entirely, EventPressed included.
        if(GetToggled() && !itsCanBeUntoggled) {
            return;
        }
        SetToggled(!GetToggled());
        if(EventPressed != null) {
            EventPressed(this);
        }
    }

    public void SetToggled(bool theToggled) {
        itsIsToggled = theToggled;
        if(theToggled) {
            if(itsSpriteToggled != null) {
                itsIconImage.sprite = itsSpriteToggled;
            }
        }
        else {
            // The default sprite is restored only when a toggled sprite exists, since the icon
            // never changed otherwise.
            if(itsSpriteToggled != null) {
                itsIconImage.sprite = itsSpriteDefault;
            }
        }
    }

    public bool GetToggled() {
        return itsIsToggled;
    }

    protected override void UpdateAppearance() {
    }
}
