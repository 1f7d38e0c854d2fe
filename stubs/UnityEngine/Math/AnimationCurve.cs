// Stand-in for UnityEngine.AnimationCurve and Keyframe: Hermite evaluation, clamped outside the keys.
using System;

namespace UnityEngine
{
    public partial struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public partial class AnimationCurve
    {
        Keyframe[] itsKeys;

        public AnimationCurve(params Keyframe[] keys)
        {
            itsKeys = (Keyframe[])(keys ?? new Keyframe[0]).Clone();
            Array.Sort(itsKeys, (a, b) => a.time.CompareTo(b.time));
        }

        public Keyframe[] keys { get => (Keyframe[])itsKeys.Clone(); set => itsKeys = (Keyframe[])value.Clone(); }
        public int length => itsKeys.Length;
        public Keyframe this[int i] => itsKeys[i];

        // Weight 0 gives the key the slope between its neighbours; an end key takes its segment's slope.
        public void SmoothTangents(int index, float weight)
        {
            if (itsKeys.Length < 2) return;
            var k = itsKeys[index];
            var p = itsKeys[Math.Max(index - 1, 0)];
            var n = itsKeys[Math.Min(index + 1, itsKeys.Length - 1)];
            float dx = n.time - p.time;
            float m = dx != 0f ? (n.value - p.value) / dx : 0f;
            k.inTangent = k.outTangent = m * (1f - weight);
            itsKeys[index] = k;
        }

        /// <summary>
        /// Times outside the keys always clamp to the end values here; Unity's curve does that only
        /// under its default clamp wrap modes and can also loop or ping-pong through preWrapMode
        /// and postWrapMode.
        /// </summary>
        public float Evaluate(float t)
        {
            int n = itsKeys.Length;
            if (n == 0) return 0f;
            if (t <= itsKeys[0].time) return itsKeys[0].value;
            if (t >= itsKeys[n - 1].time) return itsKeys[n - 1].value;
            int i = 0;
            while (t > itsKeys[i + 1].time) i++;
            Keyframe a = itsKeys[i], b = itsKeys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt
                 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }
    }
}
