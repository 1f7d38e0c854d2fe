// Stand-in for UnityEngine.Graphics, SystemInfo (graphics part), RenderTextureDescriptor and Gizmos (nothing is drawn), and for the colliders
// and the trigger part of Physics: overlapping world bounds raise OnTriggerEnter/Stay/Exit.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Graphics
    {
        /// <summary>
        /// The source is copied pixel for pixel, with no shader or material. A null destination
        /// does nothing here, whereas Unity draws to the screen.
        /// </summary>
        public static void Blit(Texture theSource, RenderTexture theDest)
        {
            if (theDest != null) theDest.CopyPixelsFrom(theSource);
        }
    }

    public static partial class SystemInfo
    {
        public static string graphicsDeviceName { get { return "Null renderer"; } }
        /// <summary>
        /// These are fixed answers. Unity reports them per graphics device and API.
        /// </summary>
        public static bool supportsIndirectArgumentsBuffer { get { return true; } }
        public static bool usesReversedZBuffer { get { return true; } }

        // The null device multisamples every render texture size and format up to this many samples.
        static readonly int sMaxMSAASampleCount = 8;
        public static int GetRenderTextureSupportedMSAASampleCount(RenderTextureDescriptor theDescriptor) { return sMaxMSAASampleCount; }
    }

    // Describes a render texture for the support query above; the null device answers alike for every size.
    public partial struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int theWidth, int theHeight) { }
    }

    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawCube(Vector3 theCenter, Vector3 theSize) { }
        public static void DrawWireCube(Vector3 theCenter, Vector3 theSize) { }
        public static void DrawLine(Vector3 theFrom, Vector3 theTo) { }
        public static void DrawSphere(Vector3 theCenter, float theRadius) { }
    }

    public enum SimulationMode { FixedUpdate, Update, Script }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        protected virtual Bounds LocalBounds { get { return new Bounds(Vector3.zero, Vector3.one); } }

        // World-space box around the local bounds.
        public Bounds bounds
        {
            get
            {
                Bounds aLocal = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 aFirst = m.MultiplyPoint3x4(aLocal.min);
                var aWorld = new Bounds(aFirst, Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 c = new Vector3((i & 1) != 0 ? aLocal.max.x : aLocal.min.x, (i & 2) != 0 ? aLocal.max.y : aLocal.min.y, (i & 4) != 0 ? aLocal.max.z : aLocal.min.z);
                    aWorld.Encapsulate(m.MultiplyPoint3x4(c));
                }
                return aWorld;
            }
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Bounds LocalBounds { get { return new Bounds(center, size); } }
    }

    public partial class MeshCollider : Collider
    {
        Mesh itsMesh;
        // Like Unity, a new mesh collider takes the mesh of the MeshFilter beside it.
        public Mesh sharedMesh { get { return itsMesh ?? GetComponent<MeshFilter>()?.sharedMesh; } set { itsMesh = value; } }
        protected override Bounds LocalBounds { get { return sharedMesh != null ? sharedMesh.bounds : default; } }
    }

    // Only named by collision handlers; no collisions are simulated.
    public partial class Collision
    {
        public GameObject gameObject { get; internal set; }
    }

    public static partial class Physics
    {
        static readonly HashSet<(Collider, Collider)> sTouching = new HashSet<(Collider, Collider)>();

        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;

        // Called by the player loop every frame; steps only in FixedUpdate mode, as Unity's automatic simulation.
        internal static void AutoSimulate()
        {
            // This runs one step of 0.02 seconds per frame, whatever the frame time. Unity runs
            // zero or more steps per frame, each of Time.fixedDeltaTime.
            if (simulationMode == SimulationMode.FixedUpdate) Simulate(0.02f);
        }

        /// <summary>
        /// theStep is ignored, and pairs come only from overlapping world bounding boxes, with no
        /// Rigidbody needed. Unity tests the real collider shapes and sends trigger messages only
        /// when one side has a Rigidbody.
        /// </summary>
        public static void Simulate(float theStep)
        {
            Collider[] aLive = Object.sLive.OfType<Collider>()
                .Where(c => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy).ToArray();
            var aNow = new HashSet<(Collider, Collider)>();
            foreach (Collider aTrigger in aLive.Where(c => c.isTrigger))
                foreach (Collider aOther in aLive)
                    if (aOther != aTrigger && aOther.gameObject != aTrigger.gameObject && aTrigger.bounds.Intersects(aOther.bounds))
                        aNow.Add((aTrigger, aOther));

            foreach (var aPair in aNow) Notify(aPair, sTouching.Contains(aPair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var aPair in sTouching.Where(p => !aNow.Contains(p)).ToArray())
                if (aPair.Item1 != null && aPair.Item2 != null) Notify(aPair, "OnTriggerExit");
            sTouching.Clear();
            sTouching.UnionWith(aNow);
        }

        static void Notify((Collider, Collider) thePair, string theMessage)
        {
            Send(thePair.Item1, thePair.Item2, theMessage);
            Send(thePair.Item2, thePair.Item1, theMessage);
        }

        static void Send(Collider theSelf, Collider theOther, string theMessage)
        {
            foreach (MonoBehaviour b in theSelf.gameObject.GetComponents<MonoBehaviour>())
            {
                MethodInfo aMethod = b.isActiveAndEnabled ? Engine.FindMethod(b.GetType(), theMessage, 1) : null;
                if (aMethod == null) continue;
                try { aMethod.Invoke(b, new object[] { theOther }); }
                catch (TargetInvocationException anException) { Debug.LogException(anException.InnerException ?? anException); }
            }
        }
    }
}
