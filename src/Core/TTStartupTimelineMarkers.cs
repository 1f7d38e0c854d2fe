/// <summary>
/// The player loop marker types: TTStartupTimeline tells its systems apart from Unity's by being
/// nested in Markers.
/// </summary>
public static partial class TTStartupTimeline
{
    public static class Markers
    {
        public struct FrameBegin { }
        public struct StartBatchBegin { }
        public struct StartBatchEnd { }
        public struct UpdateBatchEnd { }
        public struct LateUpdateBatchEnd { }
        public struct RenderBegin { }
        public struct RenderEnd { }
        public struct FrameEnd { }
    }
}
