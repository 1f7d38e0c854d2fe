// Stand-in for the Klak NDI and Spout sender packages: the senders keep their settings and send nothing.
using UnityEngine;

namespace Klak.Ndi
{
    public enum CaptureMethod { GameView, Camera, Texture }

    public partial class NdiResources : Object { }

    public partial class NdiSender : MonoBehaviour
    {
        public NdiResources resources { get; private set; }
        public string ndiName { get; set; }
        public bool keepAlpha { get; set; }
        public CaptureMethod captureMethod { get; set; }
        public Texture sourceTexture { get; set; }
        public void SetResources(NdiResources theResources) { resources = theResources; }
    }
}

// Only imported by the code; the namespace has to exist.
namespace Klak.Ndi.Interop
{
    internal static class InteropNamespace { }
}

namespace Klak.Spout
{
    public enum CaptureMethod { GameView, Camera, Texture }

    public partial class SpoutResources : Object { }

    public partial class SpoutSender : MonoBehaviour
    {
        public SpoutResources resources { get; private set; }
        public string spoutName { get; set; }
        public bool keepAlpha { get; set; }
        public CaptureMethod captureMethod { get; set; }
        public Texture sourceTexture { get; set; }
        public void SetResources(SpoutResources theResources) { resources = theResources; }
    }
}
