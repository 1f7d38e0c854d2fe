/*
 * Holds one GUI message's text, optional texture, yes/no and hide callbacks, pin flag, stay time
 * and a progress bar whose shown value is eased toward a set target.
 */
using System;
using UnityEngine;

public class TTGuiMessage
{
    public Guid itsMessageGuid;
    public string itsMessage = "";
    public bool itsShowBigTexture;
    public Texture2D itsTexture;

    public Action itsEventYes;
    public Action itsEventNo;
    public Action<TTGuiMessage> itsEventHideMessage;

    public bool itsPinMessage;

    public float itsProgressBarProgressTarget;
    public float itsProgressBarProgressCurrent;
    private float itsProgressBarProgressMax = 1f;
    public float itsDurationStay = 2f;
    public bool itsShowProgressBar;

    public bool itsSkipLocalization;

    public TTGuiMessage()
    {
        // Each instance gets a new Guid, so two messages with the same text still differ.
        itsMessageGuid = Guid.NewGuid();
    }

    public void SetShowProgressBar(bool theShow)
    {
        itsShowProgressBar = theShow;
    }

    public bool GetShowProgressBar()
    {
        return itsShowProgressBar;
    }

    public void SetProgress(float theProgress)
    {
        itsProgressBarProgressTarget = theProgress;
    }

    public void LerpProgress()
    {
        if (itsProgressBarProgressMax != 0f)
        {
            // Each call closes 4×deltaTime of the remaining gap: at 60 fps, going from 0 toward 1
            // adds about 0.067.
            itsProgressBarProgressCurrent = Mathf.Lerp(itsProgressBarProgressCurrent, itsProgressBarProgressTarget, 4f * Time.deltaTime);
        }
    }

    public string GetProgressString()
    {
        // Reports the target, not the eased current value: a target of 0.5 gives "(0.5)".
        string res = "";
        res += "(";
        res+=itsProgressBarProgressTarget.ToString();
        res += ")";
        return res;
    }

    public float GetProgress()
    {
        return itsProgressBarProgressTarget;
    }
}
