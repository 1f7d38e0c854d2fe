// Stand-in for UnityEngine.Camera: it keeps its settings and does the real screen/world maths
// (orthographic and perspective) that hit-testing needs. Render() runs the URP stand-in's passes.
using System.Linq;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum TransparencySortMode { Default, Perspective, Orthographic, CustomAxis }

    public partial class Camera : Behaviour
    {
        float itsAspect = -1f;
        Rect itsRect = new Rect(0f, 0f, 1f, 1f);

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// This is fixed at 60 degrees and is not public, so every perspective conversion uses it;
        /// in Unity, fieldOfView is a settable property whose default is 60.
        /// </summary>
        const float fieldOfView = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int targetDisplay { get; set; }
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.SolidColor;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public TransparencySortMode transparencySortMode { get; set; }

        public static Camera[] allCameras
        {
            get { return Object.sLive.OfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ThenBy(c => c.GetInstanceID()).ToArray(); }
        }
        public static int allCamerasCount { get { return allCameras.Length; } }
        public static int GetAllCameras(Camera[] theCameras)
        {
            Camera[] aAll = allCameras;
            int n = System.Math.Min(aAll.Length, theCameras.Length);
            System.Array.Copy(aAll, theCameras, n);
            return n;
        }

        // Size of what the camera renders into: its texture, its display, or the screen.
        Vector2 TargetSize
        {
            get
            {
                if (targetTexture != null) return new Vector2(targetTexture.width, targetTexture.height);
                if (targetDisplay > 0 && targetDisplay < Display.displays.Length)
                    return new Vector2(Display.displays[targetDisplay].renderingWidth, Display.displays[targetDisplay].renderingHeight);
                return new Vector2(Screen.width, Screen.height);
            }
        }

        public Rect rect { get { return itsRect; } set { itsRect = value; } }
        public Rect pixelRect
        {
            get { Vector2 s = TargetSize; return new Rect(itsRect.x * s.x, itsRect.y * s.y, itsRect.width * s.x, itsRect.height * s.y); }
            set { Vector2 s = TargetSize; itsRect = new Rect(value.x / s.x, value.y / s.y, value.width / s.x, value.height / s.y); }
        }
        internal int pixelWidth { get { return (int)pixelRect.width; } }
        internal int pixelHeight { get { return (int)pixelRect.height; } }

        public float aspect
        {
            get { return itsAspect > 0f ? itsAspect : (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); }
            set { itsAspect = value; }
        }

        // Half extents of the view at distance theDepth in front of the camera.
        Vector2 HalfExtents(float theDepth)
        {
            float aHalfHeight = orthographic ? orthographicSize : System.MathF.Tan(fieldOfView * 0.5f * System.MathF.PI / 180f) * theDepth;
            return new Vector2(aHalfHeight * aspect, aHalfHeight);
        }

        public Vector3 ViewportToWorldPoint(Vector3 thePoint)
        {
            Vector2 aHalf = HalfExtents(thePoint.z);
            var aLocal = new Vector3((thePoint.x * 2f - 1f) * aHalf.x, (thePoint.y * 2f - 1f) * aHalf.y, thePoint.z);
            return transform.position + transform.rotation * aLocal;
        }

        Vector3 WorldToViewportPoint(Vector3 thePoint)
        {
            Vector3 aLocal = Quaternion.Inverse(transform.rotation) * (thePoint - transform.position);
            Vector2 aHalf = HalfExtents(aLocal.z);
            return new Vector3(aLocal.x / aHalf.x * 0.5f + 0.5f, aLocal.y / aHalf.y * 0.5f + 0.5f, aLocal.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 thePoint)
        {
            Rect r = pixelRect;
            return ViewportToWorldPoint(new Vector3((thePoint.x - r.x) / r.width, (thePoint.y - r.y) / r.height, thePoint.z));
        }

        public Vector3 WorldToScreenPoint(Vector3 thePoint)
        {
            Rect r = pixelRect;
            Vector3 v = WorldToViewportPoint(thePoint);
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }

        public void Render() { UniversalRenderPipeline.RenderCamera(this); }
    }
}
