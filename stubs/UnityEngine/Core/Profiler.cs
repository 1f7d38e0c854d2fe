// Stand-in for UnityEngine.Profiling.Profiler (memory readings from the .NET runtime) and UnityEngine.Assertions.
using System;

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() { return GC.GetTotalMemory(false); }
        public static long GetTotalReservedMemoryLong() { return GC.GetGCMemoryInfo().HeapSizeBytes; }
        public static long GetMonoUsedSizeLong() { return GC.GetTotalMemory(false); }
        public static long GetMonoHeapSizeLong() { return GC.GetGCMemoryInfo().HeapSizeBytes; }
    }
}

// Imported by src with nothing used from it; a namespace exists only with a type in it.
namespace UnityEngine.Assertions
{
    internal static class NamespaceAnchor { }
}
