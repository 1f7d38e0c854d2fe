// Stand-in for UnityEngine.Apple.ReplayKit: only imported by the code, so the namespace has to exist.
namespace UnityEngine.Apple.ReplayKit
{
    internal static class ReplayKitNamespace { }
}
