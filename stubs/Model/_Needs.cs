// Stand-in for the UnityEngine.Animations namespace: TTSceneGraphCameraManager imports it and uses nothing from it.
namespace UnityEngine.Animations { internal static class NamespaceAnchor { } }
