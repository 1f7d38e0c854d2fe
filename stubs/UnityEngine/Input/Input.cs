// Stand-in for Unity's legacy Input: touches, mouse and keys. It reports the pointers and keys of the typed input, or none.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public enum TouchType { Direct, Indirect, Stylus }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public partial struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
        public TouchType type { get; set; }
        public float pressure { get; set; }
        public float maximumPossiblePressure { get; set; }
    }

    public static partial class Input
    {
        // Pointer and key state kept by the typed input, stamped with frame numbers so "this frame" needs no reset.
        internal sealed class PointerState
        {
            public int itsId;
            public Vector2 itsPosition;
            public int itsDownFrame = -1, itsMoveFrame = -1, itsUpFrame = -1;
        }
        internal static readonly Dictionary<int, PointerState> sPointers = new Dictionary<int, PointerState>();
        internal static readonly Dictionary<KeyCode, int> sKeyDownFrames = new Dictionary<KeyCode, int>();
        internal static readonly HashSet<KeyCode> sKeysHeld = new HashSet<KeyCode>();

        internal static void PointerDown(int theId, Vector2 thePosition)
        {
            sPointers[theId] = new PointerState { itsId = theId, itsPosition = thePosition, itsDownFrame = Time.frameCount };
        }

        internal static void PointerMove(int theId, Vector2 thePosition)
        {
            if (!sPointers.TryGetValue(theId, out PointerState aState)) return;
            aState.itsPosition = thePosition;
            aState.itsMoveFrame = Time.frameCount;
        }

        internal static void PointerUp(int theId)
        {
            if (sPointers.TryGetValue(theId, out PointerState aState)) aState.itsUpFrame = Time.frameCount;
        }

        internal static void KeyDown(KeyCode theKey) { sKeysHeld.Add(theKey); sKeyDownFrames[theKey] = Time.frameCount; }
        internal static void KeyUp(KeyCode theKey)
        {
            sKeysHeld.Remove(theKey);
        }

        static Input() { PlayerHost.EventReset += Reset; }

        static void Reset()
        {
            sPointers.Clear(); sKeyDownFrames.Clear(); sKeysHeld.Clear();
        }

        // Pointers released in an earlier frame are gone; one released this frame shows as Ended.
        static List<PointerState> LivePointers()
        {
            List<PointerState> aLive = new List<PointerState>();
            foreach (PointerState aState in new List<PointerState>(sPointers.Values))
            {
                if (aState.itsUpFrame >= 0 && aState.itsUpFrame < Time.frameCount) sPointers.Remove(aState.itsId);
                else aLive.Add(aState);
            }
            aLive.Sort((a, b) => a.itsId.CompareTo(b.itsId));
            return aLive;
        }

        static Touch ToTouch(PointerState theState)
        {
            int aFrame = Time.frameCount;
            TouchPhase aPhase = theState.itsUpFrame == aFrame ? TouchPhase.Ended
                : theState.itsDownFrame == aFrame ? TouchPhase.Began
                : theState.itsMoveFrame == aFrame ? TouchPhase.Moved : TouchPhase.Stationary;
            // Every pointer reports as a direct touch at full pressure, 1 of a possible 1,
            // whatever device produced it.
            return new Touch
            {
                fingerId = theState.itsId, position = theState.itsPosition, phase = aPhase,
                type = TouchType.Direct, pressure = 1f, maximumPossiblePressure = 1f
            };
        }

        public static int touchCount { get { return LivePointers().Count; } }
        public static Touch[] touches { get { return LivePointers().ConvertAll(ToTouch).ToArray(); } }
        public static Touch GetTouch(int theIndex) { return ToTouch(LivePointers()[theIndex]); }

        // A touch also drives mouse button 0, as Unity's simulateMouseWithTouches does.
        public static bool GetMouseButtonDown(int theButton) { return theButton == 0 && LivePointers().Exists(p => p.itsDownFrame == Time.frameCount); }

        public static bool GetKey(KeyCode theKey) { return sKeysHeld.Contains(theKey); }
        public static bool GetKeyDown(KeyCode theKey) { return sKeyDownFrames.TryGetValue(theKey, out int aFrame) && aFrame == Time.frameCount; }
    }
}
