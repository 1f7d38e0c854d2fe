/*
 * Builds the render side of the main scene. LoadRenderers first rebuilds the pipeline's renderer
 * list in a fixed order. LoadOutput then creates the output cameras and managers under an inactive
 * root, points each camera at a renderer by its index and fills the managers' fields, some
 * directly and some by name through Set. The snapshot camera made with the model is switched to
 * its own renderer, the root is activated, and two typed console commands are registered, one of
 * which dumps the last frame's render passes through LogDraws.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Velreno.LWRPRendering;

public static partial class TTMainScene
{
    // Renderer list of the pipeline asset; the viewport camera switches itself to the output
    // renderer (TTSceneGraphCameraManager.OutputRendererIndex = 4).
    const int WorkspaceRendererIndex = 0;
    /// <summary>
    /// Each index is the position of a renderer in the list that LoadRenderers fills, so the Add
    /// calls there must keep this order: workspace, snapshot, selection, blit, then output.
    /// Inserting a renderer anywhere shifts every later index.
    /// </summary>
    const int SnapshotRendererIndex = 1;
    const int SelectionRendererIndex = 2;
    const int BlitRendererIndex = 3;

    // The output side: the render pipeline's renderers and their features, the cameras and the
    // managers of cameras, displays, sharing, recording and anti-aliasing. Materials and the
    // NDI/Spout resources are blank placeholders.
    static partial void LoadOutput()
    {
        // Runs first, so the renderer list these indices refer to has already been rebuilt when
        // OutputCamera assigns them.
        LoadRenderers();
        GameObject aRoot = new GameObject("Output");
        // Every object below is parented to this root, so activating it at the end wakes all of
        // them in one step.
        aRoot.SetActive(false);
        Transform aParent = aRoot.transform;
        TTUniverse aUniverse = Object.FindFirstObjectByType<TTUniverse>();

        TTCameraGraphics aGraphics = OutputCamera("CameraGraphics", aParent, WorkspaceRendererIndex).gameObject.AddComponent<TTCameraGraphics>();
        // z = -10 puts the camera in front of the drawing plane z = 0;
        // TTCameraGraphics.ScreenPointToWorld takes its depth from this distance.
        aGraphics.transform.position = new Vector3(0f, 0f, -10f);
        // orthographicSize is half the visible height, so halving the world height makes the view
        // exactly one world tall; for example, itsWorldHeight 200 gives size 100. Without a
        // universe the size is 50, a view 100 units tall.
        aGraphics.GetCamera().orthographicSize = aUniverse != null ? aUniverse.itsWorldHeight * 0.5f : 50f;

        // Full screen shows the opaque canvas over the whole screen.
        Camera aFullscreen = OutputCamera("CameraFullscreen", aParent, BlitRendererIndex);
        aFullscreen.gameObject.AddComponent<TTCameraFullscreen>();
        aFullscreen.depth = TTCameraManager.itsCameraDepthFullscreen;
        // Starts disabled, so it draws only once something enables it; the blit is already
        // switched on for when it does.
        aFullscreen.enabled = false;
        DisplayBlitRenderFeature.SetCameraBlitEnabled(aFullscreen, true);

        // Instantiated by the camera manager; the copy only renders on request.
        Camera aSelectionPrefab = OutputCamera("SelectionBoxCamera", aParent, SelectionRendererIndex);
        aSelectionPrefab.gameObject.SetActive(false);

        TTCameraManager aCameraManager = OutputObject<TTCameraManager>("TTCameraManager", aParent);
        aCameraManager.itsCameraGraphics = aGraphics;
        // The field is given by name, so renaming it in TTCameraManager is not caught by the
        // compiler; the same holds for every Set call in this file.
        Set(aCameraManager, "itsCameraFullscreen", aFullscreen);
        aCameraManager.itsSelectionBoxCameraPrefab = aSelectionPrefab.gameObject;
        aCameraManager.itsRawImage = OutputObject<RawImage>("SelectionPreview", aParent);

        Camera anExternal = OutputCamera("ExternalDisplayCamera", aParent, BlitRendererIndex);
        anExternal.depth = TTCameraManager.itsCameraDepthExternalDisplay;
        Set(anExternal.gameObject.AddComponent<TTExternalDisplayController>(), "_externalDisplayCamera", anExternal);
        TTDisplayManager aDisplays = OutputObject<TTDisplayManager>("TTDisplayManager", aParent);
        aDisplays.itsExternalDisplayCamera = anExternal;
        aDisplays.itsFileIO = Object.FindFirstObjectByType<TTFileIO>();

        // The sharing camera draws nothing itself: the senders read the canvas textures.
        Camera aStreamCamera = OutputCamera("TTCameraStream", aParent, BlitRendererIndex);
        aStreamCamera.enabled = false;
        TTCameraStream aStream = aStreamCamera.gameObject.AddComponent<TTCameraStream>();
        Set(aStream, "_ndiResources", new Klak.Ndi.NdiResources());
        Set(aStream, "_spoutResources", new Klak.Spout.SpoutResources());

        OutputObject<TTVideoRecorderAVPro>("TTVideoRecorderAVPro", aParent);
        OutputObject<TTAASetting>("TTAASetting", aParent);
        OutputObject<FPSCounter>("FPSCounter", aParent);

        // The snapshot camera exists only if LoadModel made a TTSnapshotManager; the ?. and the
        // null check let the output load without one.
        Camera aSnapshotCamera = Object.FindFirstObjectByType<TTSnapshotManager>()?.itsCamera;
        if (aSnapshotCamera != null)
        {
            aSnapshotCamera.GetUniversalAdditionalCameraData().SetRenderer(SnapshotRendererIndex);
        }
        // Only now do the cameras and managers under the root wake; a field assigned after this
        // line would be missed by their Awake.
        aRoot.SetActive(true);
        PlayerHost.RegisterCommand("draws", _ => LogDraws());
        // Typed command "displays SPEC": plugs or unplugs displays, SPEC as in VELRENO_DISPLAYS.
        PlayerHost.RegisterCommand("displays", a => Display.Reconfigure(string.Join(",", a)));
    }

    /// <summary>The inspector fields of the FPS counter's GUI; the menus call it for their FPS panel.</summary>
    public static void SetFpsCounterFields(TTFPSGuiController theController)
    {
        // Looks up the FPSCounter that LoadOutput created, so called before LoadOutput this field
        // gets null.
        Set(theController, "_fpsCounter", Object.FindFirstObjectByType<FPSCounter>());
        Set(theController, "_greenColor", Color.green);
        Set(theController, "_yellowColor", Color.yellow);
        Set(theController, "_redColor", Color.red);
        Set(theController, "_paintModePosition", new Vector3(-60f, -30f, 0f));
        Set(theController, "_animationModePosition", new Vector3(-60f, -90f, 0f));
    }

    static void LoadRenderers()
    {
        // A new scene starts from an empty draw cache and a fresh renderer list.
        foreach (ScriptableRenderer aRenderer in UniversalRenderPipeline.renderers)
        {
            // The features of a previous load are disposed before their renderers are dropped from
            // the list, so what they hold is released rather than left behind.
            aRenderer.rendererFeatures.ForEach(f => f.Dispose());
        }
        UniversalRenderPipeline.renderers.Clear();
        CachedDrawBuffer.Dispose();
        RenderTextureManager.Release();

        // Each material is made once and shared; aLine, for example, goes to the workspace,
        // snapshot, selection and output renderers.
        Material aLine = OutputMaterial("velreno/Brushes");
        Material aLineDesaturated = OutputMaterial("velreno/BrushesDesaturated");
        Material anImage = OutputMaterial("velreno/Image");
        Material anImageDesaturated = OutputMaterial("velreno/ImageDesaturated");
        Material anEraser = OutputMaterial("velreno/Eraser");
        Material anAim = OutputMaterial("velreno/Aim");
        Material anOverlayLine = OutputMaterial("velreno/Lines");
        // ~0 sets every bit, so the workspace and output features draw on all layers.
        LayerMask aDrawn = ~0;
        // Renderer 0, the workspace: meshes after opaques, the universe mask before transparents,
        // then aim, selection boxes and viewport bounds after transparents.
        UniversalRenderPipeline.renderers.Add(new ScriptableRenderer(
            new DrawMeshesRenderFeature { itsSettings = { LayerMask = aDrawn, Event = RenderPassEvent.AfterRenderingOpaques, LineBrushMaterial = aLine,
                LineBrushDesaturatedMaterial = aLineDesaturated, ImageBrushMaterial = anImage, ImageBrushDesaturatedMaterial = anImageDesaturated,
                EraserMaterial = anEraser, AnimationModeColoring = true } },
            new UniverseMaskRenderFeature { itsSettings = { Event = RenderPassEvent.BeforeRenderingTransparents, UniverseMaskMaterial = OutputMaterial("velreno/UniverseMask") } },
            new DrawAimRenderFeature { itsSettings = { Event = RenderPassEvent.AfterRenderingTransparents, AimMaterial = anAim, ColorCoded = true } },
            new DrawSelectionBoxRenderFeature { itsSettings = { Event = RenderPassEvent.AfterRenderingTransparents, LineMaterial = anOverlayLine, LineColor = Color.white, LineWeight = 1f } },
            new DrawViewportBoundsRenderFeature { itsSettings = { Event = RenderPassEvent.AfterRenderingTransparents, LineMaterial = anOverlayLine,
                LinePaintModeBaseColor = Color.white, LineAnimationModeBaseColor = Color.gray } }));
        // Renderer 1, used by the snapshot camera: meshes with their own prepass materials,
        // without the aim or overlays.
        UniversalRenderPipeline.renderers.Add(new ScriptableRenderer(
            new DrawSnapshotMeshesRenderFeature { itsSettings = { Event = RenderPassEvent.AfterRenderingOpaques, LineBrushMaterial = aLine, ImageBrushMaterial = anImage,
                EraserMaterial = anEraser, LinePrepassMaterial = OutputMaterial("velreno/BrushesPrepass"), ImagePrepassMaterial = OutputMaterial("velreno/ImagePrepass") } }));
        UniversalRenderPipeline.renderers.Add(new ScriptableRenderer(
            new SelectionEraserRenderFeature { itsSettings = { LineMaterial = aLine, ImageMaterial = anImage, EraserMaterial = anEraser } }));
        UniversalRenderPipeline.renderers.Add(new ScriptableRenderer(
            new DisplayBlitRenderFeature { itsSettings = { BlitMaterial = OutputMaterial("velreno/DisplayBlit") } }));
        // Renderer 4, output: unlike the workspace, its aim is not colour-coded.
        UniversalRenderPipeline.renderers.Add(new ScriptableRenderer(
            new OutputRenderFeature { itsSettings = { LayerMask = aDrawn, LineBrushMaterial = aLine, ImageBrushMaterial = anImage, EraserMaterial = anEraser,
                CompositeMaterial = OutputMaterial("velreno/Composite"), AimMaterial = anAim, AimColorCoded = false } }));
    }

    // Made under the inactive root, so Awake runs once the fields are set.
    static T OutputObject<T>(string theName, Transform theParent) where T : Component
    {
        GameObject anObject = new GameObject(theName);
        anObject.transform.SetParent(theParent);
        return anObject.AddComponent<T>();
    }

    static Camera OutputCamera(string theName, Transform theParent, int theRenderer)
    {
        Camera aCamera = OutputObject<Camera>(theName, theParent);
        aCamera.orthographic = true;
        aCamera.GetUniversalAdditionalCameraData().SetRenderer(theRenderer);
        return aCamera;
    }

    static Material OutputMaterial(string theShader)
    {
        // The material is named after its shader path, so each one can be told apart by name.
        return new Material(Shader.Find(theShader)) { name = theShader };
    }

    // Typed command "draws": each camera's passes of the last frame and the draw cache's plan.
    static void LogDraws()
    {
        StringBuilder aText = new StringBuilder();
        // DefaultIfEmpty makes Max return 0 when no camera has a recorded graph, instead of
        // throwing on an empty sequence.
        int aLastFrame = UniversalRenderPipeline.lastGraphs.Values.Select(g => g.frame).DefaultIfEmpty().Max();
        foreach (var aGraph in UniversalRenderPipeline.lastGraphs)
        {
            // A key can be a destroyed camera, which Unity compares equal to null; such entries
            // are skipped.
            if (aGraph.Key == null)
            {
                continue;
            }
            aText.Append(aGraph.Key.name).Append(" [").Append(aGraph.Key.GetUniversalAdditionalCameraData().antialiasing)
                .Append(aGraph.Key.allowMSAA ? " MSAA" : "").Append(']');
            // A camera that rendered earlier, on request or before it was switched off.
            if (aGraph.Value.frame < aLastFrame)
            {
                // For example, a graph from frame 120 when the latest is 123 prints "(3 frames
                // ago)".
                aText.Append(" (").Append(aLastFrame - aGraph.Value.frame).Append(" frames ago)");
            }
            aText.Append(':');
            foreach (RecordedPass aPass in aGraph.Value.passes)
            {
                // Each pass prints as name(command count).
                aText.Append(' ').Append(aPass.name).Append('(').Append(aPass.commands.Count).Append(')');
            }
            aText.AppendLine();
        }
        aText.Append("canvas textures:");
        foreach (RenderTexture aTexture in new[] { RenderTextureManager.TransparentCanvasTexture, RenderTextureManager.OpaqueCanvasTexture,
            RenderTextureManager.StreamingCanvasTexture, RenderTextureManager.WorkspaceIntermediateTexture })
        {
            // Textures not allocated are left out of the list.
            if (aTexture != null)
            {
                aText.Append(' ').Append(aTexture.name).Append(' ').Append(aTexture.width).Append('x').Append(aTexture.height).Append(" aa").Append(aTexture.antiAliasing);
            }
        }
        Debug.Log(aText.ToString());
        CachedDrawBuffer.DumpDrawOrder();
    }
}
