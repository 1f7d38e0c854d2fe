// Stand-in for UnityEngine.Rendering.RenderGraphModule (+ .Util): a pass runs its render function
// as soon as its builder is disposed, with a command buffer that records the calls; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering
{
    public enum MSAASamples { None = 1, MSAA2x = 2, MSAA4x = 4, MSAA8x = 8 }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags]
    public enum AccessFlags { None = 0, Read = 1, Write = 2, Discard = 4, ReadWrite = Read | Write, WriteAll = Write | Discard }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData theData, ContextType theContext) where PassData : class, new();

    public partial struct TextureHandle
    {
        internal RTHandle handle;
        internal bool valid;
        public TextureDesc desc;
        public bool IsValid() { return valid; }
        public static explicit operator RTHandle(TextureHandle theHandle) { return theHandle.handle; }
        public override string ToString() { return handle?.rt != null ? handle.rt.name : desc.name ?? "texture"; }
    }

    public partial struct TextureDesc
    {
        public int width;
        public int height;
        public GraphicsFormat format;
        public MSAASamples msaaSamples;
        public bool clearBuffer;
        public bool discardBuffer;
        public string name;
        /// <summary>
        /// theDynamicResolution and theXrReady are ignored here, unlike in Unity's constructor.
        /// </summary>
        public TextureDesc(int theWidth, int theHeight, bool theDynamicResolution = false, bool theXrReady = false) : this()
        {
            width = theWidth;
            height = theHeight;
            msaaSamples = MSAASamples.None;
        }
    }

    public partial struct ImportResourceParams
    {
        public bool clearOnFirstUse;
        public Color clearColor;
        public bool discardOnLastUse;
    }

    public partial class RasterGraphContext { public RasterCommandBuffer cmd; }
    public partial class UnsafeGraphContext { public UnsafeCommandBuffer cmd; }

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle theTexture, AccessFlags theFlags = AccessFlags.Read);
        void AllowPassCulling(bool theValue);
        void AllowGlobalStateModification(bool theValue);
    }

    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle theTexture, int theIndex, AccessFlags theFlags = AccessFlags.Write);
        void SetRenderAttachmentDepth(TextureHandle theTexture, AccessFlags theFlags = AccessFlags.Write);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> theFunc) where PassData : class, new();
    }

    public interface IUnsafeRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> theFunc) where PassData : class, new();
    }

    // What one pass recorded: its name, the textures it wrote and the commands its render function issued.
    public partial class RecordedPass
    {
        public string name;
        public readonly List<TextureHandle> writes = new List<TextureHandle>();
        public List<RecordedCommand> commands = new List<RecordedCommand>();
    }

    internal sealed class PassBuilder : IRasterRenderGraphBuilder, IUnsafeRenderGraphBuilder
    {
        readonly RecordedPass itsPass;
        readonly object itsData;
        Action itsRun;

        public PassBuilder(RecordedPass thePass, object theData) { itsPass = thePass; itsData = theData; }

        public void UseTexture(in TextureHandle theTexture, AccessFlags theFlags = AccessFlags.Read)
        {
            if ((theFlags & AccessFlags.Write) != 0) itsPass.writes.Add(theTexture);
        }
        /// <summary>
        /// This stub does nothing here, so no pass is ever culled; Unity's RenderGraph culls passes
        /// whose outputs go unused unless culling is disallowed.
        /// </summary>
        public void AllowPassCulling(bool theValue) { }
        public void AllowGlobalStateModification(bool theValue) { }
        public void SetRenderAttachment(TextureHandle theTexture, int theIndex, AccessFlags theFlags = AccessFlags.Write) { UseTexture(theTexture, theFlags); }
        public void SetRenderAttachmentDepth(TextureHandle theTexture, AccessFlags theFlags = AccessFlags.Write) { UseTexture(theTexture, theFlags); }

        public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> theFunc) where PassData : class, new()
        {
            itsRun = () =>
            {
                var aContext = new RasterGraphContext { cmd = new RasterCommandBuffer() };
                itsPass.commands = aContext.cmd.commands;
                theFunc((PassData)itsData, aContext);
            };
        }
        public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> theFunc) where PassData : class, new()
        {
            itsRun = () =>
            {
                var aContext = new UnsafeGraphContext { cmd = new UnsafeCommandBuffer() };
                itsPass.commands = aContext.cmd.itsNative.commands;
                theFunc((PassData)itsData, aContext);
            };
        }

        public void Dispose()
        {
            Action aRun = itsRun;
            itsRun = null;
            // The render function runs as soon as the builder is disposed, whereas Unity's
            // RenderGraph only records the pass here and runs it later, when the whole graph
            // executes; clearing the stored function first means a pass runs at most once.
            aRun?.Invoke();
        }
    }

    public partial class RenderGraph
    {
        public readonly List<RecordedPass> passes = new List<RecordedPass>();
        public readonly int frame = Time.frameCount;

        IBaseRenderGraphBuilder AddPass<PassData>(string theName, out PassData theData) where PassData : class, new()
        {
            theData = new PassData();
            var aPass = new RecordedPass { name = theName };
            passes.Add(aPass);
            return new PassBuilder(aPass, theData);
        }

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string theName, out PassData theData) where PassData : class, new()
        {
            return (IRasterRenderGraphBuilder)AddPass(theName, out theData);
        }

        public IUnsafeRenderGraphBuilder AddUnsafePass<PassData>(string theName, out PassData theData) where PassData : class, new()
        {
            return (IUnsafeRenderGraphBuilder)AddPass(theName, out theData);
        }

        public TextureHandle ImportTexture(RTHandle theHandle, ImportResourceParams theParams = default)
        {
            var aDesc = new TextureDesc(theHandle?.rt != null ? theHandle.rt.width : 0, theHandle?.rt != null ? theHandle.rt.height : 0) { name = theHandle?.name };
            return new TextureHandle { handle = theHandle, valid = theHandle != null, desc = aDesc };
        }

        public TextureHandle CreateTexture(in TextureDesc theDesc)
        {
            // The handle holds no RTHandle, so casting it to RTHandle gives null in this stub,
            // while Unity allocates the texture when the graph executes.
            return new TextureHandle { valid = true, desc = theDesc };
        }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule.Util
{
    public static partial class RenderGraphUtils
    {
        public enum BlitFilterMode { ClampNearest, ClampBilinear }

        public static void AddBlitPass(this RenderGraph theGraph, TextureHandle theSource, TextureHandle theDestination, Vector2 theScale, Vector2 theOffset,
            int theSourceSlice = 0, int theDestinationSlice = 0, int theNumSlices = -1, int theSourceMip = 0, int theDestinationMip = 0, int theNumMips = 1,
            BlitFilterMode theFilterMode = BlitFilterMode.ClampBilinear, string thePassName = "Blit Pass Utility", bool theReturnBuilder = false)
        {
            // The slice, mip and filter-mode arguments are ignored in this stub; Unity's blit
            // utility uses them.
            using (var aBuilder = theGraph.AddUnsafePass<BlitData>(thePassName, out var aData))
            {
                aData.source = theSource;
                aData.destination = theDestination;
                aBuilder.UseTexture(theSource, AccessFlags.Read);
                aBuilder.UseTexture(theDestination, AccessFlags.Write);
                aBuilder.SetRenderFunc((BlitData theData, UnsafeGraphContext theContext) =>
                    CommandBufferHelpers.GetNativeCommandBuffer(theContext.cmd).Blit(theData.source, theData.destination, theScale, theOffset));
            }
        }

        class BlitData
        {
            public TextureHandle source;
            public TextureHandle destination;
        }
    }
}
