using System;
using KGFTools;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Renders a full-screen triangle using a custom mask shader.
/// Follows KGFEngine conventions and Unity RenderGraph best practices.
/// </summary>
public class UniverseMaskRenderPass : ScriptableRenderPass
{
 private Material _itsUniverseMaskMaterial;
 private string _renderPassName = "Universe Mask";
 private bool _globalsPushed = false;
 private TTUniverse _itsUniverse = null;
 private static readonly int s_universeHalfExtents = Shader.PropertyToID("_UniverseHalfExtents");
 private Vector4 _pushedHalfExtents;
 [Serializable]
 public class UniverseMaskSettings
 {
  public RenderPassEvent Event;
  public Material UniverseMaskMaterial;
 }

 private class PassData { }

 public UniverseMaskRenderPass(UniverseMaskSettings settings)
 {
  renderPassEvent = settings.Event;
  _itsUniverseMaskMaterial = settings.UniverseMaskMaterial;
 }

 public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
 {
  if (!ValidatePass())
   return;

  using (var builder = renderGraph.AddRasterRenderPass<PassData>(_renderPassName, out var passData))
  {
   var resourceData = frameData.Get<UniversalResourceData>();
   // ReadWrite keeps the existing color so the mask draws over the rendered frame rather than
   // replacing it.
   builder.SetRenderAttachment(resourceData.activeColorTexture, 0, AccessFlags.ReadWrite);
   // Depth is bound read-only, so the mask shader can depth-test but cannot change depth.
   builder.SetRenderAttachmentDepth(resourceData.activeDepthTexture, AccessFlags.Read);
   builder.SetRenderFunc((PassData data, RasterGraphContext context) => ExecutePass(data, context));
  }
 }

 private void ExecutePass(PassData data, RasterGraphContext context)
 {
  // Draw a full-screen triangle procedurally (3 verts)
  context.cmd.DrawProcedural(Matrix4x4.identity, _itsUniverseMaskMaterial, 0, MeshTopology.Triangles, 3, 1);
 }

 private bool ValidatePass()
 {
  if (_itsUniverseMaskMaterial == null)
   return false;
  // The lookup is retried each frame until a universe is found, then cached.
  if (_itsUniverse == null)
   _itsUniverse = KGFAccessor.GetObject<TTUniverse>();
  if (_itsUniverse == null)
   return false;
  // The half extents are pushed again whenever the universe's aspect or height changes.
  // Half width is aspect times height over two; aspect 1.5 and height 10 give 7.5, and half
  // height gives 5.
  float halfWidth = _itsUniverse.itsWorldAspect * _itsUniverse.itsWorldHeight * 0.5f;
  float halfHeight = _itsUniverse.itsWorldHeight * 0.5f;
  Vector4 halfExtents = new Vector4(halfWidth, halfHeight, 0f, 0f);
  if (!_globalsPushed || halfExtents != _pushedHalfExtents)
  {
   Shader.SetGlobalVector(s_universeHalfExtents, halfExtents);
   _pushedHalfExtents = halfExtents;
   _globalsPushed = true;
  }
  return true;
 }
}
