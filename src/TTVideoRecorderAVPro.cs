using System;
using RenderHeads.Media.AVProMovieCapture;
using UnityEngine;
using Velreno.LWRPRendering;

/// <summary>
/// Records the opaque canvas with AVPro Movie Capture while TTData says a recording runs. The
/// capture stops by itself at the fixed length, or at the longest length the licence allows.
/// </summary>
public class TTVideoRecorderAVPro : KGFObject, IInitializable
{
    public float itsMaxRecordingTimeBasic = 300f;
    public float itsMaxRecordingTimePro = 3600f;

    public event Action OnRecordingStart;
    public event Action OnRecordingEnd;

    TTData itsData;
    CaptureFromTexture itsCapture;
    string itsCodecPriority = "H264";
    bool itsIsRecording;

    public void Initialize()
    {
        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventRecordingStart += HandleEventRecordingStart;
        itsData.EventRecordingStop += HandleEventRecordingStop;
        itsCapture = GetComponent<CaptureFromTexture>();
        if (itsCapture == null)
        {
            itsCapture = gameObject.AddComponent<CaptureFromTexture>();
        }
        itsCapture.CompletedFileWritingAction += HandleCaptureCompleted;
        // The codec menu hands its choice over once it is opened; until then the saved one holds.
        SetVideoCodecPriority(TTGlobals.GetSettingVideoCodec());
    }

    public void SetVideoCodecPriority(string theCodec)
    {
        itsCodecPriority = theCodec;
    }

    public bool GetIsRecording()
    {
        return itsIsRecording;
    }

    public float GetMaxRecordingTime()
    {
        return TTProductIdentity.HasProEntitlement ? itsMaxRecordingTimePro : itsMaxRecordingTimeBasic;
    }

    // 50 and 60 fps are Pro; a stored Pro rate without Pro records at 30.
    int GetFrameRate()
    {
        eVideoFramerate aRate = TTGlobals.GetSettingVideoRecordingFramerate();
        if ((int)aRate >= (int)eVideoFramerate.e50 && !TTProductIdentity.HasProEntitlement)
        {
            aRate = eVideoFramerate.e30;
        }
        return (int)aRate;
    }

    void HandleEventRecordingStart()
    {
        if (itsIsRecording)
        {
            return;
        }
        // Set first: while it is true the viewport camera counts as an active output.
        itsIsRecording = true;
        Locator.Resolve<ISceneGraphCameraManager>()?.SetViewportCameraActive(true);
        itsCapture.SetSourceTexture(RenderTextureManager.OpaqueCanvasTexture);
        itsCapture.FrameRate = GetFrameRate();
        // The codec menu hands H264 and HEVC over as a priority; the other codecs it only saves.
        string aCodec = TTGlobals.GetSettingVideoCodec();
        if (aCodec == "H264" || aCodec == "HEVC")
        {
            aCodec = itsCodecPriority;
        }
        itsCapture.VideoCodecPriorityWindows = new[] { aCodec };
        itsCapture.VideoCodecPriorityMacOS = new[] { aCodec };
        itsCapture.SelectVideoCodec();
        float aLength = GetMaxRecordingTime();
        if (TTGlobals.GetSetting(TTSetting.UseFixedRecordingLength))
        {
            aLength = Mathf.Min(aLength, TTGlobals.GetSettingFixedRecordingLength());
        }
        itsCapture.StopMode = StopMode.SecondsElapsed;
        itsCapture.StopAfterSecondsElapsed = aLength;
        itsCapture.OutputFolderPath = TTGlobals.GetSettingSaveMediaLocation();
        if (!itsCapture.StartCapture())
        {
            itsIsRecording = false;
            itsData.SetRecordingStop();
            return;
        }
        Debug.Log($"[TTVideoRecorderAVPro] Recording started: codec={itsCapture.SelectedVideoCodec} fps={itsCapture.FrameRate} length={aLength}s file={itsCapture.LastFilePath}");
        OnRecordingStart?.Invoke();
    }

    void HandleEventRecordingStop()
    {
        if (itsCapture != null && itsCapture.IsCapturing())
        {
            itsCapture.StopCapture();
        }
    }

    // Also reached when the capture stops by itself; TTData then still says recording and is told.
    void HandleCaptureCompleted(CaptureBase theCapture)
    {
        itsIsRecording = false;
        Debug.Log("[TTVideoRecorderAVPro] Recording stopped: " + theCapture.LastFilePath);
        OnRecordingEnd?.Invoke();
        if (itsData.GetRecording())
        {
            itsData.SetRecordingStop();
        }
    }

    void OnDestroy()
    {
        if (itsData != null)
        {
            itsData.EventRecordingStart -= HandleEventRecordingStart;
            itsData.EventRecordingStop -= HandleEventRecordingStop;
        }
    }
}
