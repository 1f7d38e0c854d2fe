using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;
using UnityEngine.Experimental.Rendering;
using KGFTools;
using System;

/// <summary>
/// This is a boilerplate template for creating custom render passes in the KGFEngine.
/// Features:
/// - Defines a settings class for user-configurable options, such as pass event timing.
/// - Implements the RecordRenderGraph method for use with Unity's Render Graph API.
/// - Demonstrates how to add a raster render pass, set render attachments, and assign a render function.
/// - Includes a PassData class for passing data between pass recording and execution stages.
/// - Provides an ExecutePass method for custom rendering logic.
/// - Contains a ValidatePass method for runtime checks before executing the pass.
/// - Uses private variables for internal state management.
/// - Encourages one pass per file for maintainability.
/// 
/// Instructions:
/// - Copy and rename this class for each new custom render pass.
/// - Fill in the ExecutePass and ValidatePass methods with your custom rendering and validation logic.
/// - Update the TemplateSettings class to expose any parameters your pass needs.
/// - Follow KGFEngine naming and folder conventions for best results.
/// - Remove any unused code for clarity.
/// 
/// Example usage:
/// var pass = new TemplateRenderPass(settings);
/// renderer.EnqueuePass(pass);
/// </summary>
public class TemplateRenderPass : ScriptableRenderPass
{
 private string _renderPassName = "TemplateRenderPass";

 /// <summary>
 /// Settings class for the render pass. Add user-configurable fields here.
 /// Example: material references, event timing, etc.
 /// </summary>
 [Serializable]
 public class TemplateSettings
 {
  public RenderPassEvent Event; // When in the render loop this pass runs
 }

 // This class stores the data needed by the RenderGraph pass.
 // It is not limited to also containing materials or texture handles.
 private class PassData
 {
 }

 /// <summary>
 /// Constructor sets up the pass with user settings.
 /// </summary>
 public TemplateRenderPass(TemplateSettings settings)
 {
  // The event is read once here, so changing the settings afterwards has no effect on this pass
  // instance.
  renderPassEvent = settings.Event;
 }

 /// <summary>
 /// Main entry point for RenderGraph recording.
 /// Validates the pass, sets up render attachments, and assigns the render function.
 /// </summary>
 public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
 {
  // Returning before AddRasterRenderPass leaves no pass in the graph for this frame, which is how
  // an invalid setup skips rendering.
  if (!ValidatePass())
   return;

  // The pass name labels this pass in the render graph and in frame debugging tools, so each copy
  // should use its own name.
  using (var builder = renderGraph.AddRasterRenderPass<PassData>(_renderPassName, out var passData))
  {
   var resourceData = frameData.Get<UniversalResourceData>();
   // Write-only access lets the graph skip loading the previous color contents; use ReadWrite
   // instead if the new pass blends over the frame.
   builder.SetRenderAttachment(resourceData.activeColorTexture, 0, AccessFlags.Write);
   // The render function runs later, when the graph executes, not while recording, so it should
   // read only what was stored in PassData or the pass fields.
   builder.SetRenderFunc((PassData data, RasterGraphContext context) => ExecutePass(data, context));
  }
 }


 /// <summary>
 /// Executes the actual rendering logic for the pass.
 /// User-defined: insert Blit, DrawMesh, or custom rendering code here.
 /// </summary>
 private void ExecutePass(PassData data, RasterGraphContext context)
 {
 }


 /// <summary>
 /// Ensures the pass is valid before execution.
 /// Add checks for required resources, settings, or state.
 /// </summary>
 private bool ValidatePass()
 {
  // Always true here, so the pass is recorded every frame until real checks are added.
  return true;
 }
}
