/*
 * Draws the outline of every workspace selection box as four line segments over the current color
 * target. RecordRenderGraph finds the selection box manager through ValidatePass and passes it to
 * the render function. DrawSelectionBoxes then uploads each box's edges into a compute buffer and
 * issues one procedural line draw per box. The buffers sit in a list that is reused from frame to
 * frame and released together in Dispose.
 */
using System;
using System.Collections.Generic;
using Velreno;
using Velreno.LWRPRendering;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

public class DrawSelectionBoxRenderPass : ScriptableRenderPass
{
    [Serializable]
    public class DrawSelectionBoxSettings
    {
        public RenderPassEvent Event;
        public Material LineMaterial;
        public Color LineColor;
        public float LineWeight;
    }

    private class PassData
    {
        public TTSelectionBoxManager SelectionBoxManager;
    }

    private Material _lineMaterial;
    private ComputeBuffer _linesBuffer;
    private readonly List<ComputeBuffer> _boxLineBuffers = new List<ComputeBuffer>();
    private Color _defaultColor;
    private float _lineWeight;
    private TTSelectionBoxManager _selectionBoxManager;

    public DrawSelectionBoxRenderPass(DrawSelectionBoxSettings settings)
    {
        renderPassEvent = settings.Event;
        _lineMaterial = settings.LineMaterial;
        _defaultColor = settings.LineColor;

        // Holds four elements of six floats each, enough for the two Vector3 endpoints of every
        // Line. This buffer also becomes slot 0 of the per-box list.
        _linesBuffer = new ComputeBuffer(4, sizeof(float) * 6);
        _boxLineBuffers.Add(_linesBuffer);
        // The color is set on the material passed in settings, not on a copy, so every user of
        // that material sees it.
        _lineMaterial.SetColor("_Color", _defaultColor);
    }

    public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
    {
        if (!ValidatePass())
        {
            return;
        }

        using (var builder = renderGraph.AddRasterRenderPass<PassData>("DrawSelectionBox", out var passData))
        {
            // setup pass inputs and outputs
            UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();
            passData.SelectionBoxManager = _selectionBoxManager;

            // Color is bound read-write so the lines are added over what is already rendered,
            // while depth is bound read-only.
            builder.SetRenderAttachment(resourceData.activeColorTexture, 0, AccessFlags.ReadWrite);
            builder.SetRenderAttachmentDepth(resourceData.activeDepthTexture, AccessFlags.Read);

            // handle render function
            builder.SetRenderFunc((PassData data, RasterGraphContext context) =>
            {
                ExecutePass(data, context);
            });
        }
    }


    private void ExecutePass(PassData data, RasterGraphContext context)
    {
        DrawSelectionBoxes(context.cmd, data.SelectionBoxManager);
    }


    private void DrawSelectionBoxes(RasterCommandBuffer cmd, TTSelectionBoxManager selectionBoxManager)
    {
        // Restarts at zero each frame, so buffers made in earlier frames are reused in order. The
        // list grows only when more boxes are shown than in any earlier frame.
        int boxIndex = 0;
        foreach (var selectionBox in selectionBoxManager.GetWorkspaceSelectionBoxes())
        {
            var rect = selectionBox.GetRect();
            var linesArray = new Line[4];
            // Edges lie in the z = 0 plane in the order bottom, top, left, right. For a rect
            // spanning x 0..2 and y 0..1, the bottom edge runs (0,0)-(2,0) and the left edge runs
            // (0,0)-(0,1).
            linesArray[0] = new Line { a = new Vector3(rect.xMin, rect.yMin, 0),  b = new Vector3(rect.xMax, rect.yMin, 0) };
            linesArray[1] = new Line { a = new Vector3(rect.xMin, rect.yMax, 0),  b = new Vector3(rect.xMax, rect.yMax, 0) };
            linesArray[2] = new Line { a = new Vector3(rect.xMin, rect.yMin, 0),  b = new Vector3(rect.xMin, rect.yMax, 0) };
            linesArray[3] = new Line { a = new Vector3(rect.xMax, rect.yMin, 0),  b = new Vector3(rect.xMax, rect.yMax, 0) };
            // Each box gets its own buffer, so it always holds the four edges of the
            // box being drawn.
            if (boxIndex == _boxLineBuffers.Count)
            {
                _boxLineBuffers.Add(new ComputeBuffer(4, sizeof(float) * 6));
            }
            var linesBuffer = _boxLineBuffers[boxIndex++];
            linesBuffer.SetData(linesArray);
            // A property block per draw binds this box's buffer without changing the shared
            // material between boxes.
            var properties = new MaterialPropertyBlock();
            properties.SetBuffer("_Lines", linesBuffer);
            // Eight vertices with line topology give four segments of two endpoints each.
            cmd.DrawProcedural(Matrix4x4.identity, _lineMaterial, 0, MeshTopology.Lines, 4 * 2, 1, properties);
        }
    }

    public void Dispose()
    {
        _linesBuffer?.Release();
        _linesBuffer = null;
        foreach (var buffer in _boxLineBuffers)
        {
            buffer?.Release();
        }
        // An emptied list makes a later draw allocate fresh buffers.
        _boxLineBuffers.Clear();
    }
    private bool ValidatePass()
    {
        // The ! test re-fetches the manager whenever the cached reference is missing or reads as
        // false, so the pass is skipped until a manager is found.
        if ( !_selectionBoxManager)
        {
            _selectionBoxManager = KGFAccessor.GetObject<TTSelectionBoxManager>() ;
        }
        return _selectionBoxManager != null;
    }
}
