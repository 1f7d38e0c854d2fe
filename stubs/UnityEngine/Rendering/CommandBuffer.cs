// Stand-in for UnityEngine.Rendering command buffers, RTHandles and CoreUtils (SRP Core):
// they draw nothing; every call is recorded in order so a test can read what a pass drew.
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
    public enum RenderBufferLoadAction { Load = 0, Clear = 1, DontCare = 2 }
    public enum RenderBufferStoreAction { Store = 0, Resolve = 1, StoreAndResolve = 2, DontCare = 3 }

    // One recorded call: its method name and arguments.
    public partial class RecordedCommand
    {
        public string name;
        public object[] args;
        public override string ToString() { return name + "(" + string.Join(", ", args) + ")"; }
    }

    public partial struct RenderTargetIdentifier
    {
        public Texture texture;
        public RenderTargetIdentifier(Texture theTexture) { texture = theTexture; }
        public static implicit operator RenderTargetIdentifier(Texture theTexture) { return new RenderTargetIdentifier(theTexture); }
        public static implicit operator RenderTargetIdentifier(RTHandle theHandle) { return new RenderTargetIdentifier(theHandle?.rt); }
        public static implicit operator RenderTargetIdentifier(TextureHandle theHandle) { return new RenderTargetIdentifier(theHandle.handle?.rt); }
        public override string ToString() { return texture != null ? texture.name : "target"; }
    }

    // Shared by CommandBuffer and RasterCommandBuffer; global values also reach Shader's globals,
    // since the buffer "executes" at once.
    public abstract partial class BaseCommandBuffer
    {
        public readonly List<RecordedCommand> commands = new List<RecordedCommand>();

        protected void Record(string theName, params object[] theArgs)
        {
            commands.Add(new RecordedCommand { name = theName, args = theArgs });
        }

        public void SetGlobalInt(int theId, int theValue) { Record("SetGlobalInt", theId, theValue); Shader.SetGlobalInt(theId, theValue); }
        public void SetGlobalFloat(int theId, float theValue) { Record("SetGlobalFloat", theId, theValue); Shader.SetGlobalFloat(theId, theValue); }
        public void SetGlobalBuffer(int theId, GraphicsBuffer theValue) { Record("SetGlobalBuffer", theId, theValue); Shader.SetGlobalBuffer(theId, theValue); }
        public void SetGlobalBuffer(int theId, ComputeBuffer theValue) { Record("SetGlobalBuffer", theId, theValue); Shader.SetGlobalBuffer(theId, theValue); }

        public void ClearRenderTarget(bool theDepth, bool theColor, Color theBackground) { Record("ClearRenderTarget", theDepth, theColor, theBackground); }
        public void SetViewport(Rect theRect) { Record("SetViewport", theRect); }

        public void DrawMesh(Mesh theMesh, Matrix4x4 theMatrix, Material theMaterial, int theSubmesh = 0, int thePass = -1, MaterialPropertyBlock theProperties = null)
        {
            Record("DrawMesh", theMesh, theMatrix, theMaterial, theSubmesh, thePass, theProperties);
        }
        public void DrawProcedural(Matrix4x4 theMatrix, Material theMaterial, int thePass, MeshTopology theTopology, int theVertexCount, int theInstanceCount = 1, MaterialPropertyBlock theProperties = null)
        {
            Record("DrawProcedural", theMatrix, theMaterial, thePass, theTopology, theVertexCount, theInstanceCount, theProperties);
        }
        public void DrawProceduralIndirect(GraphicsBuffer theIndexBuffer, Matrix4x4 theMatrix, Material theMaterial, int thePass, MeshTopology theTopology, GraphicsBuffer theArgs, int theArgsOffset = 0)
        {
            Record("DrawProceduralIndirect", theIndexBuffer, theMatrix, theMaterial, thePass, theTopology, theArgs, theArgsOffset);
        }
    }

    public partial class CommandBuffer : BaseCommandBuffer
    {
        public void SetRenderTarget(RenderTargetIdentifier theColor, RenderBufferLoadAction theColorLoad, RenderBufferStoreAction theColorStore,
            RenderBufferLoadAction theDepthLoad, RenderBufferStoreAction theDepthStore)
        {
            Record("SetRenderTarget", theColor, theColorLoad, theColorStore, theDepthLoad, theDepthStore);
        }
        public void Blit(RenderTargetIdentifier theSource, RenderTargetIdentifier theDest) { Record("Blit", theSource, theDest); }
        public void Blit(RenderTargetIdentifier theSource, RenderTargetIdentifier theDest, Material theMaterial) { Record("Blit", theSource, theDest, theMaterial); }
        public void Blit(RenderTargetIdentifier theSource, RenderTargetIdentifier theDest, Vector2 theScale, Vector2 theOffset) { Record("Blit", theSource, theDest, theScale, theOffset); }
    }

    public partial class RasterCommandBuffer : BaseCommandBuffer { }

    // The unsafe pass hands out this wrapper; GetNativeCommandBuffer unwraps it.
    public partial class UnsafeCommandBuffer
    {
        internal readonly CommandBuffer itsNative = new CommandBuffer();
    }

    public static partial class CommandBufferHelpers
    {
        public static CommandBuffer GetNativeCommandBuffer(UnsafeCommandBuffer theBuffer) { return theBuffer.itsNative; }
    }

    public partial class RTHandle
    {
        public RenderTexture rt { get; internal set; }
        public string name { get { return rt != null ? rt.name : ""; } }
        /// <summary>
        /// This only drops the reference; in SRP Core, Release also destroys the wrapped
        /// RenderTexture and removes the handle from its RTHandle system.
        /// </summary>
        public void Release() { rt = null; }
    }

    public static partial class RTHandles
    {
        public static RTHandle Alloc(RenderTexture theTexture) { return new RTHandle { rt = theTexture }; }
    }

    public static partial class CoreUtils
    {
        public static void Destroy(Object theObject)
        {
            // The object is always destroyed at once here; SRP Core's version calls Object.Destroy
            // in a player and in Play mode, and uses DestroyImmediate only in the editor outside
            // Play mode or while paused.
            if (theObject != null) Object.DestroyImmediate(theObject);
        }
    }
}
