/*
 * A slider that moves several bars at once, one per Guid key, from a single drag. InitValue
 * registers a key: it maps the given value into 0..1, clones the hidden template control under
 * this slider's rect and stores the value, start value, rect and control in dictionaries keyed by
 * that Guid. SetValueInternal adds the change since the last value to every stored value, clamps
 * each to 0..1, redraws each bar and passes to AdaptLines whether any value hit an end. GetValue
 * maps a stored value back to the output range, and RemoveAllValues destroys the clones and
 * empties every dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TTGuiSliderMulti : TTGuiSlider
{
    /// <summary>
    /// Remembered so that clones created later in InitValue get the same Image visibility as the
    /// ones that already exist.
    /// </summary>
    private bool itsHideSliderImages;

    public override void OnGuiStarted()
    {
        base.OnGuiStarted();
        // The template itself is never shown; InitValue activates each clone made from it.
        itsRectTransformSliderControl.gameObject.SetActive(false);
    }

    public override void SetHideSliderImage(bool theHide)
    {
        itsHideSliderImages = theHide;
        foreach (TTGuiControl aControl in itsRectTransformSliderControls.Values)
        {
            aControl.GetComponent<UnityEngine.UI.Image>().enabled = !itsHideSliderImages;
        }
    }

    /// <summary>
    /// Linear mapping from the stored 0..1 value into itsOutputValueMin..itsOutputValueMax, e.g.
    /// with a range of 10..20 a stored 0.25 gives 12.5. A key that InitValue never added logs a
    /// message and returns 0.
    /// </summary>
    public float GetValue(Guid theNodeID)
    {
        if (itsValues.ContainsKey(theNodeID))
        {
            return Mathf.Lerp(itsOutputValueMin, itsOutputValueMax, itsValues[theNodeID]);
        }
        Debug.Log("No value for index: " + theNodeID);
        return 0;
    }

    /// <summary>
    /// The four dictionaries share their keys: InitValue adds one entry to each for a new Guid and
    /// RemoveAllValues clears all four, so a key taken from itsValues can index the others.
    /// </summary>
    private Dictionary<Guid, float> itsValues = new Dictionary<Guid, float>();
    private Dictionary<Guid, float> itsValuesStart = new Dictionary<Guid, float>();
    private Dictionary<Guid, RectTransform> itsRectTransformSliders = new Dictionary<Guid, RectTransform>();
    private Dictionary<Guid, TTGuiControl> itsRectTransformSliderControls = new Dictionary<Guid, TTGuiControl>();



    public override void SetColorContentNormal()
    {
        base.SetColorContentNormal();
        SetColorRectTransformsNormal();
    }

    public override void SetColorContentPressed()
    {
        base.SetColorContentPressed();
        SetColorRectTransformsPressed();
    }

    /// <summary>
    /// Only an interactable slider reacts to a press, by resetting from the press position.
    /// </summary>
    public override void DoOnPointerDown(UnityEngine.EventSystems.PointerEventData theData)
    {
        if(GetInteractable())
        {
            Reset(theData.position);
        }
    }

    private void SetColorRectTransformsPressed()
    {
        foreach (TTGuiControl aControl in itsRectTransformSliderControls.Values)
        {
            aControl.SetColorPressed();
            aControl.SetColorContentPressed();
            SetChildImageColor(aControl, itsControlStyle.itsColorIconPressed);
        }
    }

    private void SetColorRectTransformsNormal()
    {
        foreach (TTGuiControl aControl in itsRectTransformSliderControls.Values)
        {
            aControl.SetColorNormal();
            aControl.SetColorContentNormal();
            SetChildImageColor(aControl, itsControlStyle.itsColorIconNormal);
        }
    }

    private void SetColorRectTransformsDisabled()
    {
        foreach (TTGuiControl aControl in itsRectTransformSliderControls.Values)
        {
            aControl.SetColorDisabled();
            aControl.SetColorContentDisabled();
            SetChildImageColor(aControl, itsControlStyle.itsColorIconDisabled);
        }
    }

    /// <summary>
    /// Tints the child named "Image" of a clone. A null control, a missing child or a child without
    /// an Image is skipped silently.
    /// </summary>
    private void SetChildImageColor(TTGuiControl theControl, Color theColor)
    {
        if(theControl == null)
        {
            return;
        }
        Transform aChildImageTransform = theControl.transform.Find("Image");
        if(aChildImageTransform != null)
        {
            UnityEngine.UI.Image aImage = aChildImageTransform.GetComponent<UnityEngine.UI.Image>();
            if(aImage != null)
            {
                aImage.color = theColor;
            }
        }
    }

    /// <summary>
    /// After the base tint, one state is chosen for all clones: disabled takes precedence over
    /// pressed, and pressed over normal.
    /// </summary>
    protected override void SetContentColor(Color theColor)
    {
        base.SetContentColor(theColor);
        if (!GetInteractable())
        {
            SetColorRectTransformsDisabled();
            return;
        }
        if (itsIsPressed)
        {
            SetColorRectTransformsPressed();
            return;
        }
        SetColorRectTransformsNormal();
    }

    protected override void SetValueInternal(float theValue, bool theSendEvent)
    {
        itsValue = theValue;
        // Only the delta from the previous value is applied, so each bar keeps its offset to the
        // others. Example: bars at 0.2 and 0.7 with the slider moving from 0.5 to 0.6 give 0.3 and
        // 0.8. A bar pinned by the clamp loses that offset, so a further +0.3 gives 0.6 and 1.0.
        float aDifference = itsValue - itsValueOld;
        itsValueOld = itsValue;

        // The keys are copied into an array first, so the loop can write to itsValues without
        // enumerating it at the same time.
        Guid[] anIndexList = new Guid[itsValues.Keys.Count];
        itsValues.Keys.CopyTo(anIndexList, 0);

        bool anyValueReachedMax = false;
        bool anyValueReachedMin = false;
        for (int i = 0; i < anIndexList.Length; i++)
        {
            Guid anIndex = anIndexList[i];
            itsValues[anIndex] += aDifference;
            itsValues[anIndex] = Mathf.Clamp(itsValues[anIndex], 0f, 1f);
            // An exact comparison works because Clamp returns the bound itself for out-of-range
            // input. Because of the else, one bar can only set one of the two flags.
            if (itsValues[anIndex] == 1f)
            {
                anyValueReachedMax = true;
            }
            else if (itsValues[anIndex] == 0f)
            {
                anyValueReachedMin = true;
            }
            UpdateGraphicsRepresentation(anIndex, itsValues[anIndex]);
        }
        AdaptLines(anyValueReachedMax, anyValueReachedMin);
        // The event fires only when theSendEvent is true and something is subscribed.
        if (EventValueChanged != null && theSendEvent)
        {
            EventValueChanged();
        }
    }

    /// <summary>
    /// Example: with a range of -1..1, a value of 0 becomes 0.5. For a known key only the value is
    /// overwritten, and itsValuesStart keeps the first value it was given. A new key gets a clone
    /// named "Panel_Slider" followed by the Guid, parented with false so it keeps its local layout.
    /// Its Image is enabled unless images are hidden.
    /// </summary>
    public void InitValue(Guid theNodeID, float theValue)
    {
        float aNormalizedValue = Mathf.InverseLerp(itsOutputValueMin, itsOutputValueMax, theValue);
        if (itsValues.ContainsKey(theNodeID))
        {
            itsValues[theNodeID] = aNormalizedValue;
        }
        else
        {
            itsValues.Add(theNodeID, aNormalizedValue);
            itsValuesStart.Add(theNodeID, aNormalizedValue);
            GameObject aGameObject = Instantiate(itsRectTransformSliderControl.gameObject);
            aGameObject.SetActive(true);
            aGameObject.name = "Panel_Slider" + theNodeID;
            TTGuiControl aControl = aGameObject.GetComponent<TTGuiControl>();
            itsRectTransformSliderControls.Add(theNodeID, aControl);
            aControl.GetComponent<UnityEngine.UI.Image>().enabled = !itsHideSliderImages;
            RectTransform aRectTransform = aGameObject.GetComponent<RectTransform>();
            aRectTransform.SetParent(itsRectTransform, false);
            itsRectTransformSliders.Add(theNodeID, aRectTransform);
        }
        UpdateGraphicsRepresentation(theNodeID, aNormalizedValue);
        // Recomputed on every call, because each bar's alpha depends on how many bars there are.
        UpdateSliderColors();
    }

    /// <summary>
    /// Sets a bar's anchors along the slider axis. A plain slider only moves anchorMax to theValue.
    /// A center slider spans from 0.5 to theValue on whichever side theValue lies, e.g. 0.8 spans
    /// 0.5..0.8 and 0.3 spans 0.3..0.5. The dictionary indexer throws KeyNotFoundException for a
    /// key that InitValue did not add.
    /// </summary>
    public void UpdateGraphicsRepresentation(Guid theNodeID, float theValue)
    {
        if (!itsIsVertical)
        {
            if (itsIsCenterSlider)
            {
                if (theValue > 0.5f)
                {
                    itsRectTransformSliders[theNodeID].anchorMin = new Vector2(0.5f, itsRectTransformSliders[theNodeID].anchorMin.y);
                    itsRectTransformSliders[theNodeID].anchorMax = new Vector2(theValue, itsRectTransformSliders[theNodeID].anchorMax.y);
                }
                else
                {
                    itsRectTransformSliders[theNodeID].anchorMin = new Vector2(theValue, itsRectTransformSliders[theNodeID].anchorMin.y);
                    itsRectTransformSliders[theNodeID].anchorMax = new Vector2(0.5f, itsRectTransformSliders[theNodeID].anchorMax.y);
                }
            }
            else
            {
                itsRectTransformSliders[theNodeID].anchorMax = new Vector2(theValue, itsRectTransformSliders[theNodeID].anchorMax.y);
            }
        }
        else
        {
            if (itsIsCenterSlider)
            {
                if (theValue > 0.5f)
                {
                    itsRectTransformSliders[theNodeID].anchorMin = new Vector2(itsRectTransformSliders[theNodeID].anchorMin.x, 0.5f);
                    itsRectTransformSliders[theNodeID].anchorMax = new Vector2(itsRectTransformSliders[theNodeID].anchorMax.x, theValue);
                }
                else
                {
                    itsRectTransformSliders[theNodeID].anchorMin = new Vector2(itsRectTransformSliders[theNodeID].anchorMin.x, theValue);
                    itsRectTransformSliders[theNodeID].anchorMax = new Vector2(itsRectTransformSliders[theNodeID].anchorMax.x, 0.5f);
                }
            }
            else
            {
                itsRectTransformSliders[theNodeID].anchorMax = new Vector2(itsRectTransformSliders[theNodeID].anchorMax.x, theValue);
            }
        }
    }

    private void UpdateSliderColors()
    {
        UnityEngine.UI.Image aImage;
        Color aColor;
        foreach (RectTransform aTransform in itsRectTransformSliders.Values)
        {
            aImage = aTransform.GetComponent<UnityEngine.UI.Image>();
            aColor = aImage.color;
            aColor.a = 1;
            // With two or more bars, each bar gets the template style's normal alpha divided by
            // the bar count, e.g. 0.9 with 3 bars gives 0.3 each. A single bar is fully opaque.
            if (itsRectTransformSliders.Count > 1)
            {
                float aMaxAlpha = itsRectTransformSliderControl.GetComponent<TTGuiControl>().itsControlStyle.itsColorButtonNormal.a;
                aColor.a = aMaxAlpha / itsRectTransformSliders.Count;
            }
            aImage.color = aColor;
        }
    }

    public void RemoveAllValues()
    {
        // Unity's Destroy takes effect at the end of the frame, so the clones can outlive the
        // cleared dictionaries briefly.
        foreach (var anIndex in itsRectTransformSliders.Keys)
        {
            Destroy(itsRectTransformSliders[anIndex].gameObject);
        }
        itsValues.Clear();
        itsValuesStart.Clear();
        itsRectTransformSliders.Clear();
        itsRectTransformSliderControls.Clear();
    }

    /// <summary>
    /// The position is absolute from the press. It is the pixel offset divided by (width /
    /// sensitivity), added to the position held when the drag began. Example: width 200,
    /// sensitivity 2 and 50 px to the right add 0.5. The result is neither clamped nor wrapped, and
    /// both wrap style arguments are ignored.
    /// </summary>
    protected override Vector2 CalculateNormalizedValueDrag(Vector2 thePosition, eWrapStyle theWrapStyleX,
        eWrapStyle theWrapStyleY)
    {
        float aSensitivity = itsSensitivity;
        itsCurrentPositionX = (thePosition.x - itsStartPositionX) / (itsWidth / aSensitivity);
        itsCurrentPositionX += itsCurrentPositionOldX;
        itsCurrentPositionY = (thePosition.y - itsStartPositionY) / (itsHeight / aSensitivity);
        itsCurrentPositionY += itsCurrentPositionOldY;
        return new Vector2(itsCurrentPositionX, itsCurrentPositionY);
    }
}
