// Stand-in for UnityEngine.Random: a process-wide pseudo-random source.
namespace UnityEngine
{
    public static partial class Random
    {
        static readonly System.Random sRandom = new System.Random();

        // Unity's float Range includes both ends; the int Range excludes max.
        public static float Range(float theMin, float theMax) => theMin + (float)sRandom.NextDouble() * (theMax - theMin);
        public static int Range(int theMin, int theMax) => theMax <= theMin ? theMin : sRandom.Next(theMin, theMax);
    }
}
