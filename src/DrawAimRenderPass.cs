/*
 * Draws every active aim object as a mesh and then its trail into the camera color target, with
 * camera depth attached read-only. RecordRenderGraph looks up TTData and TTAim through
 * KGFAccessor, keeps them once found, and records nothing while either is missing. At execution
 * DrawAim walks the two-level aim collection, sets each aim's color on one shared property block
 * (tinted toward a fixed scene-graph color in animation mode when color coding is on), draws the
 * aim mesh, and bakes its trail into a mesh from a pool. The pool index resets at the start of
 * each draw so the same meshes are reused frame after frame, and Dispose destroys them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

public class DrawAimRenderPass : ScriptableRenderPass
{
    /// <summary>
    /// ColorCoded is off by default; AimTrailMaterial is optional and falls back to each trail
    /// renderer's own shared material.
    /// </summary>
    [System.Serializable]
    public class DrawAimSettings
    {
        public RenderPassEvent Event;
        public Material AimMaterial;
        public Material AimTrailMaterial;
        public bool ColorCoded = false;
    }

    /// <summary>
    /// References copied at record time for the render function.
    /// </summary>
    private class PassData
    {
        public TTData Data;
        public TTAim Aim;
        public Camera Camera;
    }

    Material _aimMaterial;
    Material _aimTrailMaterial;
    bool _colorCoded;
    /// <summary>
    /// One block reused for every aim; its color is overwritten before each aim's mesh and trail
    /// draws.
    /// </summary>
    MaterialPropertyBlock _aimMaterialProperties;

    // Mesh pool for trail baking
    readonly List<Mesh> _trailMeshPool = new List<Mesh>();
    /// <summary>
    /// Index of the next pool mesh to hand out; the pool grows to the largest number of active aims
    /// drawn in one frame.
    /// </summary>
    int _trailMeshPoolIndex = 0;

    private TTData _data;
    private TTAim _aim;
    private string _renderPassName = "Draw Aim RenderPass";

    public DrawAimRenderPass(DrawAimSettings settings)
    {
        // Settings are dereferenced directly, so a null settings object throws here.
        renderPassEvent = settings.Event;
        _aimMaterial = settings.AimMaterial;
        _aimTrailMaterial = settings.AimTrailMaterial;
        _aimMaterialProperties = new MaterialPropertyBlock();
        _colorCoded = settings.ColorCoded;
    }

    public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
    {
        if (!ValidatePass())
            return;

        using (var builder = renderGraph.AddRasterRenderPass<PassData>(_renderPassName, out var passData))
        {
            UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();
            UniversalCameraData cameraData = frameData.Get<UniversalCameraData>();

            passData.Data = _data;
            passData.Aim = _aim;
            // Trails are baked from this camera's point of view.
            passData.Camera = cameraData.camera;

            // Color is read-write so aims draw over what is already there; depth is only read, for
            // testing.
            builder.SetRenderAttachment(resourceData.activeColorTexture, 0, AccessFlags.ReadWrite);
            builder.SetRenderAttachmentDepth(resourceData.activeDepthTexture, AccessFlags.Read);
            builder.SetRenderFunc((PassData data, RasterGraphContext context) => { ExecutePass(data, context); });
        }
    }

    private void ExecutePass(PassData data, RasterGraphContext context)
    {
        DrawAim(data, context);
    }

    void DrawAim(PassData passData, RasterGraphContext context)
    {
        var guiMode = passData.Data.GetGuiMode();

        // Reset trail mesh pool for this frame
        _trailMeshPoolIndex = 0;

        foreach (var aims in passData.Aim.GetAims().Values)
        {
            foreach (var aim in aims.Values)
            {
                // Inactive aims are skipped entirely, so they take no pool mesh either.
                if (aim.Transform.gameObject.activeInHierarchy)
                {
                    if (_colorCoded && guiMode == TTData.eGuiMode.eAnimation)
                    {
                        // Luma weights, e.g. pure red (1,0,0) gives 0.3, so the Lerp yields about
                        // 0.333 + 0.667 × 0.3 ≈ 0.533 times the locked-active color; white keeps
                        // it at full strength and black at a third.
                        var greyscale = Vector3.Dot(new Vector3(aim.Color.r, aim.Color.g, aim.Color.b),
                            new Vector3(0.3f, 0.59f, 0.11f));
                        Color desaturated = Mathf.Lerp(0.333f, 1f, greyscale) *
                                            TTSceneGraphColorManager.itsColorByType[
                                                TTSceneGraphColorManager.ColorType.LockedActive];
                        // Scaling also scaled alpha, so it is reset to fully opaque.
                        desaturated.a = 1.0f;
                        _aimMaterialProperties.SetColor("_Color", desaturated);
                    }
                    else
                    {
                        _aimMaterialProperties.SetColor("_Color", aim.Color);
                    }

                    // Submesh 0 drawn with shader pass 0.
                    context.cmd.DrawMesh(aim.Mesh, aim.Transform.localToWorldMatrix, _aimMaterial, 0, 0,
                        _aimMaterialProperties);

                    // Use pooled mesh for trail baking to eliminate GC allocations
                    Mesh trailMesh = GetPooledTrailMesh();
                    // The baked trail is drawn with the identity matrix, so its vertices are used
                    // as world-space positions.
                    aim.TrailRenderer.BakeMesh(trailMesh, passData.Camera, false);
                    // Shader pass -1 draws all passes; the trail gets the same property block and
                    // therefore the same color as its aim.
                    context.cmd.DrawMesh(trailMesh, Matrix4x4.identity, _aimTrailMaterial != null ? _aimTrailMaterial : aim.TrailRenderer.sharedMaterial, 0, -1,
                        _aimMaterialProperties);
                }
            }
        }
    }

    /// <summary>
    /// Gets a pooled mesh for trail baking or creates a new one if pool is exhausted
    /// </summary>
    Mesh GetPooledTrailMesh()
    {
        // Reused meshes are cleared first so no geometry from the previous frame remains before
        // baking.
        if (_trailMeshPoolIndex < _trailMeshPool.Count)
        {
            Mesh pooledMesh = _trailMeshPool[_trailMeshPoolIndex];
            pooledMesh.Clear(); // Reset the mesh for reuse
            _trailMeshPoolIndex++;
            return pooledMesh;
        }

        // Pool exhausted, create new mesh and add to pool
        Mesh newMesh = new Mesh();
        // New meshes stay in the pool for later frames; the pool only shrinks in Dispose.
        _trailMeshPool.Add(newMesh);
        _trailMeshPoolIndex++;
        return newMesh;
    }

    public void Dispose()
    {
        // Clean up trail meshes to prevent memory leaks
        foreach (var mesh in _trailMeshPool)
        {
            if (mesh != null)
            {
                // Pool meshes are not owned by any scene object, so they are destroyed here;
                // afterwards the pool is empty and the next draw starts creating meshes again.
                Object.DestroyImmediate(mesh);
            }
        }

        _trailMeshPool.Clear();
    }

    private bool ValidatePass()
    {
        // Lookups are retried on every record until they succeed, then reused.
        if (_data == null)
            _data = KGFAccessor.GetObject<TTData>();
        if (_aim == null)
            _aim = KGFAccessor.GetObject<TTAim>();
        return _data != null && _aim != null;
    }
}
