// Stand-in for RenderHeads AVPro Movie Capture: capture components keep their settings and state,
// stop by themselves after a fixed length, and encode nothing (no file is written).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RenderHeads.Media.AVProMovieCapture
{
    public enum StopMode { None, FramesEncoded, SecondsEncoded, SecondsElapsed }

    public partial class Codec
    {
        public string Name { get; }
        public int Index { get; }
        public Codec(int theIndex, string theName) { Index = theIndex; Name = theName; }
        public override string ToString() { return Name; }
    }

    public static partial class CodecManager
    {
        public static readonly IReadOnlyList<Codec> VideoCodecs = new[]
        {
            new Codec(0, "H264"), new Codec(1, "HEVC"), new Codec(2, "ProRes422"), new Codec(3, "ProRes4444"),
            new Codec(4, "Hap"), new Codec(5, "Animation"), new Codec(6, "Motion JPEG"),
        };
    }

    public partial class CaptureBase : MonoBehaviour
    {
        bool itsCapturing;
        float itsStartTime;

        public float FrameRate { get; set; } = 30f;
        public StopMode StopMode { get; set; }
        public float StopAfterSecondsElapsed { get; set; }
        public string[] VideoCodecPriorityWindows { get; set; } = Array.Empty<string>();
        public string[] VideoCodecPriorityMacOS { get; set; } = Array.Empty<string>();
        public Codec SelectedVideoCodec { get; private set; }
        public string OutputFolderPath { get; set; } = "";
        public string FilenamePrefix { get; set; } = "MovieCapture";
        public string LastFilePath { get; private set; }

        public event Action<CaptureBase> BeginFinalFileWritingAction;
        public event Action<CaptureBase> CompletedFileWritingAction;

        // The first codec of the priority list that the codec list knows, else the first codec.
        public Codec SelectVideoCodec(bool theListCodecs = false)
        {
            string[] aPriority = Application.platform == RuntimePlatform.OSXPlayer ? VideoCodecPriorityMacOS : VideoCodecPriorityWindows;
            SelectedVideoCodec = null;
            foreach (string aName in aPriority)
            {
                foreach (Codec c in CodecManager.VideoCodecs)
                    if (SelectedVideoCodec == null && string.Equals(c.Name, aName, StringComparison.OrdinalIgnoreCase)) SelectedVideoCodec = c;
            }
            SelectedVideoCodec ??= CodecManager.VideoCodecs[0];
            return SelectedVideoCodec;
        }

        public bool IsCapturing() { return itsCapturing; }

        public virtual bool StartCapture()
        {
            if (itsCapturing) return false;
            if (SelectedVideoCodec == null) SelectVideoCodec();
            LastFilePath = Path.Combine(OutputFolderPath, FilenamePrefix + "-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".mp4");
            itsStartTime = Time.realtimeSinceStartup;
            itsCapturing = true;
            return true;
        }

        public virtual void StopCapture(bool theSkipPendingFrames = false, bool theIgnorePendingFileWrites = false)
        {
            if (!itsCapturing) return;
            itsCapturing = false;
            // Both events fire at once, inside StopCapture, and nothing exists at LastFilePath,
            // whereas AVPro raises CompletedFileWritingAction only once the file is finished.
            BeginFinalFileWritingAction?.Invoke(this);
            CompletedFileWritingAction?.Invoke(this);
        }

        protected virtual void Update()
        {
            // Only SecondsElapsed ends a capture here; FramesEncoded and SecondsEncoded never stop
            // it, whereas AVPro also stops once that many frames or seconds are encoded.
            if (itsCapturing && StopMode == StopMode.SecondsElapsed && Time.realtimeSinceStartup - itsStartTime >= StopAfterSecondsElapsed)
                StopCapture();
        }
    }

    public partial class CaptureFromTexture : CaptureBase
    {
        public Texture SourceTexture { get; private set; }
        public void SetSourceTexture(Texture theTexture) { SourceTexture = theTexture; }
    }
}
