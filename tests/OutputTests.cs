/*
 * Boots the main scene and checks its output features through what the render pipeline recorded
 * and through the components' state. The features covered are render passes, the draw plan with
 * wrapped copies, canvas textures, anti-aliasing, an external display, video sharing, recording,
 * the FPS display and full screen. Boot resets the displays, optionally runs setup before the
 * scene loads, and advances a few frames. Pass and Draws then inspect the render graph recorded
 * for a camera in the last frame. Field reads private state through reflection where nothing
 * public exposes it. The tests after the "Rules" marker call DispatchPlanner, TTToroidal and
 * CachedDrawBuffer directly with hand-built inputs and need no scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RenderHeads.Media.AVProMovieCapture;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using Velreno.LWRPRendering;
using Xunit;
using static TestHelpers;

// The output jobs on the booted scene (render passes, draw plan, canvas, anti-aliasing, external
// display, sharing, recording, FPS, full screen); then the rules they rest on.
[Collection("Engine")]
public class OutputTests
{
    /// <summary>
    /// Flags that match both instance and static members, public or not, so one set of flags finds
    /// any field or method declared on the exact type.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Display.Reconfigure("1") resets to a single display before every boot, so display setups
    /// from earlier tests do not leak in. When a setup action is given, it runs before
    /// TTMainScene.Load, so settings and command-line flags are already set when the scene starts.
    /// Three frames are then stepped so that the first frames have rendered.
    /// </summary>
    static TestBoot Boot(Action theBefore = null)
    {
        Display.Reconfigure("1");
        TestBoot aBoot = TestBoot.Start(theBefore == null ? null : () => { theBefore(); TTMainScene.Load(); });
        aBoot.Step(3);
        return aBoot;
    }

    /// <summary>
    /// Finds the first pass whose name starts with the given prefix in the render graph last
    /// recorded for this camera. It returns null when the camera rendered nothing, for example when
    /// it is disabled, which lets tests assert that a camera stopped drawing.
    /// </summary>
    static RecordedPass Pass(Camera theCamera, string theName)
    {
        return UniversalRenderPipeline.lastGraphs.TryGetValue(theCamera, out RenderGraph aGraph)
            ? aGraph.passes.FirstOrDefault(p => p.name.StartsWith(theName)) : null;
    }

    static int Draws(RecordedPass thePass)
    {
        // Counts the recorded commands whose names start with "Draw". Clears and binds are left
        // out, so a result above zero means something was actually drawn.
        return thePass.commands.Count(c => c.name.StartsWith("Draw"));
    }

    static Camera GraphicsCamera()
    {
        return Locator.Resolve<ICameraManager>().GetCameraGraphics().GetCamera();
    }

    /// <summary>
    /// When given a Type, reads a static field of that type; otherwise reads an instance field of
    /// the object's runtime type. GetField with these flags does not see private fields declared on
    /// a base class, so only fields of the exact type can be reached.
    /// </summary>
    static T Field<T>(object theObject, string theName)
    {
        Type aType = theObject as Type ?? theObject.GetType();
        return (T)aType.GetField(theName, Any).GetValue(theObject is Type ? null : theObject);
    }

    [Fact]
    public void WorkspaceFrameDrawsTheLayersWithWrapCopiesNearTheEdge()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraphLayer aCentre = LayerWithLine(-5f, 0f);
        Vector2 aHalf = KGFAccessor.GetObject<TTUniverse>().WorldSize / 2f;
        // This line sits 8 units inside the right edge of the world, close enough to the
        // wrap-around that its layer also shows up beside the left edge.
        TTSceneGraphLayer anEdge = LayerWithLine(aHalf.x - 8f, 0f);
        // Only the centre layer is baked and the edge layer stays unbaked; both kinds must still
        // end up in the draw buffer.
        KGFAccessor.GetObject<TTSceneGraphLayerManager>().BakeLayer(aCentre, false);
        // Forces the draw buffer to rebuild before the next frames instead of waiting to notice
        // the new layers itself.
        CachedDrawBuffer.MarkDirtyImmediate();
        aBoot.Step(3);

        Assert.True(Draws(Pass(GraphicsCamera(), "DrawMeshes")) > 0);
        // One cache entry per layer, so two layers give two entries.
        Assert.Equal(2, CachedDrawBuffer.LayerCacheInfoCount);
        Assert.True(CachedDrawBuffer.InstanceBufferCapacity > 0);
        // The first two slots together hold at least 256 entries; 256 is the minimum capacity in
        // the ComputeCapacity rule further down.
        Assert.True(CachedDrawBuffer.GetSlotCapacities(0).Item1 + CachedDrawBuffer.GetSlotCapacities(1).Item1 >= 256);

        // The edge layer is drawn in its own cell and in the wrapped cell to the left; the centre one once.
        DispatchPlanner.Scratch aPlan = Field<DispatchPlanner.Scratch>(typeof(CachedDrawBuffer), "_planScratch");
        // Maps each layer cache entry to its root, which indexes the plan's per-root arrays.
        int[] aRoots = Field<int[]>(typeof(CachedDrawBuffer), "_rootOfLayer");
        var aInfos = Field<System.Collections.IList>(typeof(CachedDrawBuffer), "_layerCacheInfos");
        // The edge layer's index is found by comparing each cache entry's private Layer field,
        // because the order of the entries is not fixed by the test.
        int aEdgeIdx = Enumerable.Range(0, aInfos.Count).Single(i => Field<TTSceneGraphLayer>(aInfos[i], "Layer") == anEdge);
        int aRoot = aRoots[aEdgeIdx];
        // A root's copy keys are stored together: CopyCount[root] entries starting at
        // CopyStart[root]. Each key packs a cell offset that UnpackCopyX and UnpackCopyY decode.
        int[] aCopies = Enumerable.Range(0, aPlan.CopyCount[aRoot]).Select(c => aPlan.CopyKeys[aPlan.CopyStart[aRoot] + c]).ToArray();
        Assert.Equal(new[] { (-1, 0), (0, 0) }, aCopies.Select(k => (DispatchPlanner.UnpackCopyX(k), DispatchPlanner.UnpackCopyY(k))));
        // With two entries, 1 - aEdgeIdx is the centre layer, which gets a single copy.
        Assert.Equal(1, aPlan.CopyCount[aRoots[1 - aEdgeIdx]]);

        // The colour-sampling camera draws only the requested layer.
        ICameraManager aCameras = Locator.Resolve<ICameraManager>();
        aCameras.CameraSelectionRender(aCentre);
        Assert.True(Draws(Pass(Field<Camera>(aCameras, "itsCameraSelection"), "SelectionEraser")) > 0);
    }

    [Fact]
    public void SnapshotPassRendersTheNodesLayers()
    {
        using TestBoot aBoot = Boot();
        // A single line gives the snapshot something to draw.
        TTSceneGraphLayer aLayer = LayerWithLine(0f, 0f);
        TTSnapshotManager aSnapshots = KGFAccessor.GetObject<TTSnapshotManager>();
        // Requests a snapshot of one layer by its ID; two frames are stepped so that the snapshot
        // camera renders.
        aSnapshots.CreateSnapshot(aLayer.GetID());
        aBoot.Step(2);

        RecordedPass aPass = Pass(aSnapshots.itsCamera, "DrawSnapshotMeshesPass");
        Assert.NotNull(aPass);
        Assert.True(Draws(aPass) > 0);
        // The sampled colours for that layer are available once the pass has run.
        Assert.NotNull(aSnapshots.GetSnapshotColorsReal(aLayer.GetID()));
    }

    [Fact]
    public void CanvasFormatResizesTheCanvasTextures()
    {
        using TestBoot aBoot = Boot();
        // At width 1280 and aspect 16/9, the height is 1280 / (16/9) = 720, which the opaque
        // canvas texture must match.
        TTGlobals.SetSettingCanvas(1280, 16f / 9f);
        aBoot.Step();
        Assert.Equal(1280, RenderTextureManager.TransparentCanvasTexture.width);
        Assert.Equal(720, RenderTextureManager.OpaqueCanvasTexture.height);

        TTGlobals.SetSetting(TTSetting.CanvasResolutionAuto, true);
        aBoot.Step();
        // In auto mode the canvas width is the rounded x of the computed automatic resolution, and
        // the textures follow it.
        Vector2 anAuto = TTGlobals.CalculateAutoCanvasResolution();
        Assert.Equal(Mathf.RoundToInt(anAuto.x), RenderTextureManager.CanvasWidth);
        Assert.Equal(RenderTextureManager.CanvasWidth, RenderTextureManager.TransparentCanvasTexture.width);
    }

    [Fact]
    public void AntiAliasingSwitchesTheTypeAndTheCanvasSamples()
    {
        using TestBoot aBoot = Boot();
        TTAASetting aSetting = UnityEngine.Object.FindFirstObjectByType<TTAASetting>();
        // The type is switched to MSAA before the quality is set, and the canvas texture picks up
        // 8 samples on the next frame.
        aSetting.SwitchType(AAType.MSAA);
        aSetting.SetMSAAQuality(MSAAQuality.x8);
        aBoot.Step();
        Assert.Equal(8, RenderTextureManager.TransparentCanvasTexture.antiAliasing);

        aSetting.SwitchType(AAType.FXAA);
        aBoot.Step();
        Assert.Equal(AAType.FXAA, aSetting.GetAAType());
        // With FXAA the canvas texture drops back to a single sample.
        Assert.Equal(1, RenderTextureManager.TransparentCanvasTexture.antiAliasing);
    }

    /// <summary>
    /// Joins the text of every queued message and then the text of the first visible label. A check
    /// with Contains finds a message whether it is still waiting in the queue or already on screen.
    /// </summary>
    static string Toasts()
    {
        TTGuiMessageSystem aMessages = UnityEngine.Object.FindFirstObjectByType<TTGuiMessageSystem>();
        List<TTGuiMessage> aQueue = Field<List<TTGuiMessage>>(aMessages, "itsMessageQueue");
        TMP_Text[] aTexts = Field<TMP_Text[]>(aMessages, "_tmpTexts");
        return string.Join("|", aQueue.Select(m => m.itsMessage)) + "|" + aTexts[0].text;
    }

    [Fact]
    public void ExternalDisplayConnectedAtStartIsPinnedFromTheMenuAndItsUnplugNoticed()
    {
        using TestBoot aBoot = Boot(() => Display.Reconfigure("1920x1080,1280x720"));
        aBoot.Send("wait 4");
        TTDisplayManager aDisplays = KGFAccessor.GetObject<TTDisplayManager>();
        Camera aCamera = aDisplays.itsExternalDisplayCamera;
        // Only one display is offered as a target, 1280 wide, so the main display is left out of
        // the list.
        Assert.Equal(1280, Assert.Single(aDisplays.GetAvailableDisplayInfo()).Width);
        Choose(aBoot, "ButtonDisplay1");
        Assert.True(aDisplays.HasDisplayConnected);
        Assert.True(DisplayBlitRenderFeature.IsCameraBlitEnabled(aCamera));
        // Target display 1 is the second display. The saved identity names it DISPLAY2 together
        // with its size.
        Assert.Equal(1, aCamera.targetDisplay);
        Assert.NotNull(Pass(aCamera, "DisplayBlitPass"));
        Assert.Equal(1, TTGlobals.GetSettingExternalDisplayMode());
        Assert.Equal("DISPLAY2-1280x720", TTGlobals.GetSettingExternalDisplayIdentity());

        // Off releases the display and forgets it.
        Choose(aBoot, "ButtonDisplayNone");
        // Choosing none clears the saved identity to an empty string and disables the output
        // camera.
        Assert.Equal("", TTGlobals.GetSettingExternalDisplayIdentity());
        Assert.False(aDisplays.HasDisplayConnected);
        Assert.False(aCamera.enabled);

        Choose(aBoot, "ButtonDisplay1");
        // Reconfiguring to one display unplugs the display that was just chosen again. The
        // disconnect is noticed within two frames, and a message is shown.
        aBoot.Send("displays 1");
        aBoot.Step(2);
        Assert.False(aDisplays.HasDisplayConnected);
        Assert.False(DisplayBlitRenderFeature.IsCameraBlitEnabled(aCamera));
        Assert.Contains("Display 1 disconnected", Toasts());

        aBoot.Send("displays 1920x1080,1280x720");
        aBoot.Step(3);
        // Plugging it back in announces the connection together with its size.
        Assert.Contains("Display 1 connected (1280 × 720)", Toasts());
    }

    /// <summary>
    /// Opens the external display menu, taps the named button by its scene path, and steps two
    /// frames so the choice can take effect.
    /// </summary>
    static void Choose(TestBoot theBoot, string theButton)
    {
        KGFAccessor.GetObject<TTGuiMenuManager>().OpenMenuExternalDisplay();
        theBoot.Send("tap Canvas/Menus/MenuExternalDisplay/" + theButton);
        theBoot.Step(2);
    }

    [Fact]
    public void SharingStartsFromTheCommandLineAndStopRemovesTheSender()
    {
        using TestBoot aBoot = Boot(() => TTGlobals.SetCommandLineArg(eCommandLineArgs.eStartSpout, true));
        TTData aData = KGFAccessor.GetObject<TTData>();
        TTCameraStream aStream = KGFAccessor.GetObject<TTCameraStream>();
        // Waits 5.3 seconds of play time, after which the Spout sender has appeared.
        aBoot.Send("wait 5.3");
        Klak.Spout.SpoutSender aSpout = aStream.GetComponent<Klak.Spout.SpoutSender>();
        Assert.NotNull(aSpout);
        Assert.Equal("Velreno", aSpout.spoutName);
        // The sender shares the opaque canvas texture itself, the same object the recorder uses.
        Assert.Same(RenderTextureManager.OpaqueCanvasTexture, aSpout.sourceTexture);
        Assert.True(aStream.GetStreamActive());

        // Stopping removes the sender component, not just disables it.
        aData.SetVideoSharingStop();
        aBoot.Step();
        Assert.Null(aStream.GetComponent<Klak.Spout.SpoutSender>());

        // Started with true, sharing uses NDI instead of Spout, under a lowercase name.
        aData.SetVideoSharingStart(true);
        aBoot.Step();
        Assert.Equal("velreno", aStream.GetComponent<Klak.Ndi.NdiSender>().ndiName);
        aData.SetVideoSharingStop();
        aBoot.Step();
        Assert.Null(aStream.GetComponent<Klak.Ndi.NdiSender>());
        // The command-line flag is process-wide, so it is cleared before later boots.
        TTGlobals.SetCommandLineArg(eCommandLineArgs.eStartSpout, false);
    }

    [Fact]
    public void VideoRecordingUsesCodecAndFrameRateAndAFixedLengthStopsIt()
    {
        using TestBoot aBoot = Boot();
        TTData aData = KGFAccessor.GetObject<TTData>();
        TTVideoRecorderAVPro aRecorder = KGFAccessor.GetObject<TTVideoRecorderAVPro>();
        CaptureFromTexture aCapture = aRecorder.GetComponent<CaptureFromTexture>();
        int anEnds = 0;
        aRecorder.OnRecordingEnd += () => anEnds++;
        // The codec priority and the frame rate are both set before the start; the capture
        // component reads them when recording starts.
        aRecorder.SetVideoCodecPriority("HEVC");
        TTGlobals.SetSettingVideoRecordingFramerate(eVideoFramerate.e25);
        aData.SetRecordingStart();
        Assert.True(aRecorder.GetIsRecording());
        Assert.Equal("HEVC", aCapture.SelectedVideoCodec.Name);
        Assert.Equal(25f, aCapture.FrameRate);
        Assert.Same(RenderTextureManager.OpaqueCanvasTexture, aCapture.SourceTexture);
        aData.SetRecordingStop();
        Assert.False(aRecorder.GetIsRecording());
        // Stopping ends the recording synchronously and raises the end event exactly once.
        Assert.Equal(1, anEnds);

        // 60 fps is Pro; without it the recording runs at 30.
        TTGlobals.SetSettingVideoRecordingFramerate(eVideoFramerate.e60);
        TTGlobals.SetSetting(TTSetting.UseFixedRecordingLength, true);
        TTGlobals.SetSettingFixedRecordingLength(1f);
        // The codec menu only saves ProRes; the recorder reads it from the setting.
        TTGlobals.SetSettingVideoCodec("ProRes422");
        aData.SetRecordingStart();
        // The 60 fps setting comes out as 30 fps.
        Assert.Equal(30f, aCapture.FrameRate);
        Assert.Equal("ProRes422", aCapture.SelectedVideoCodec.Name);
        // The fixed length is 1 second; after 1.3 seconds the recording has stopped by itself,
        // both in the recorder and in TTData.
        aBoot.Send("wait 1.3");
        Assert.False(aRecorder.GetIsRecording());
        Assert.False(aData.GetRecording());
        // The maximum recording time is the basic limit.
        Assert.Equal(aRecorder.itsMaxRecordingTimeBasic, aRecorder.GetMaxRecordingTime());
    }

    [Fact]
    public void FpsCounterShowsCurrentAndAverageValues()
    {
        using TestBoot aBoot = Boot();
        TTGlobals.SetSetting(TTSetting.ShowFPSCounter, true);
        aBoot.Step(5);
        TTFPSGuiController aGui = PlayerHost.FindPath("Canvas/Menus/FPSCounter").GetComponent<TTFPSGuiController>();
        // The display refreshes every 0.1 s, so it shows a recent reading in its threshold's colour.
        foreach (string aField in new[] { "_fpsValueText", "_avgValueText" })
        {
            TMP_Text aText = Field<TMP_Text>(aGui, aField);
            int aValue = int.Parse(aText.text);
            Assert.True(aValue > 0);
            // Each value is checked against the threshold colours, for example a reading of 55
            // must be green.
            Assert.Equal(aValue >= 49 ? Color.green : aValue >= 30 ? Color.yellow : Color.red, aText.color);
        }
        Assert.True(FPSCounter.Instance.GetAverageFPS() > 0f);

        // The thresholds: green from 49, yellow from 30, red below.
        MethodInfo anUpdate = typeof(TTFPSGuiController).GetMethod("UpdateFPS", Any);
        TMP_Text aCurrent = Field<TMP_Text>(aGui, "_fpsValueText");
        TMP_Text anAverage = Field<TMP_Text>(aGui, "_avgValueText");
        foreach ((float theFps, Color theColour) in new[] { (49f, Color.green), (48.9f, Color.yellow), (30f, Color.yellow), (29f, Color.red) })
        {
            // The counter's static current and average values are overwritten through reflection
            // and UpdateFPS is invoked directly. This tests exact boundary values without
            // depending on the real frame rate.
            typeof(FPSCounter).GetField("_lastFPSCalculated", Any).SetValue(null, theFps);
            typeof(FPSCounter).GetField("_averageFPS", Any).SetValue(null, theFps);
            anUpdate.Invoke(aGui, null);
            Assert.Equal(theColour, aCurrent.color);
            Assert.Equal(theColour, anAverage.color);
            // The text shows the value rounded down, so 48.9 is displayed as "48" in yellow, while
            // 49 shows as green.
            Assert.Equal(Mathf.FloorToInt(theFps).ToString(), aCurrent.text);
        }
    }

    [Fact]
    public void FullScreenSwitchesTheCameras()
    {
        using TestBoot aBoot = Boot();
        TTData aData = KGFAccessor.GetObject<TTData>();
        Camera aFullscreen = UnityEngine.Object.FindFirstObjectByType<TTCameraFullscreen>().GetComponent<Camera>();
        Assert.False(aFullscreen.enabled);
        // A line gives the workspace something to draw, so its DrawMeshes pass exists when full
        // screen is not active.
        LayerWithLine(0f, 0f);

        aData.SetFullScreenStart(false);
        aBoot.Step();
        Assert.True(aFullscreen.enabled);
        Assert.NotNull(Pass(aFullscreen, "DisplayBlitPass"));
        // In full screen the graphics camera records no DrawMeshes pass; the full-screen camera
        // blits instead.
        Assert.Null(Pass(GraphicsCamera(), "DrawMeshes"));

        aData.SetFullScreenEnd();
        aBoot.Step();
        Assert.False(aFullscreen.enabled);
        // Leaving full screen disables the full-screen camera and brings the workspace pass back.
        Assert.NotNull(Pass(GraphicsCamera(), "DrawMeshes"));
    }

    // Rules

    struct RecordingSink : DispatchPlanner.ISink
    {
        /// <summary>
        /// Records every callback from the planner as a short string of kind, layer and slot. The
        /// test can then compare the exact order of the planned draws.
        /// </summary>
        public List<string> itsDraws;
        public void Draw(int theLayerIdx, int theSlot, DispatchPlanner.DrawKind theKind, int theSharedId) { itsDraws.Add($"{theKind} {theLayerIdx}@{theSlot}"); }
        public void Images(int theLayerIdx, int theSlot) { itsDraws.Add($"Images {theLayerIdx}@{theSlot}"); }
        /// <summary>
        /// The unbaked index is not recorded; the layer index is enough to identify the draw.
        /// </summary>
        public void Unbaked(int theLayerIdx, int theUnbakedIdx) { itsDraws.Add($"Unbaked {theLayerIdx}"); }
        public void UnbakedCopy(int theLayerIdx, int theUnbakedIdx, int theSlot) { itsDraws.Add($"UnbakedCopy {theLayerIdx}@{theSlot}"); }
        public void ClearDepth() { itsDraws.Add("ClearDepth"); }
    }

    [Fact]
    public void DispatchPlannerDrawsPerCopyAndIsolatesAnEraserThatOverlapsItself()
    {
        // Root 0: layers 0 and 1 in neighbouring cells; root 1: an eraser layer whose copies
        // overlap; root 2: a live layer nobody culled.
        var aLayout = new DispatchPlanner.Layout
        {
            Units = new[]
            {
                new DispatchPlanner.Unit { Kind = DispatchPlanner.UnitKind.BakedLayer, LayerFirst = 0, LayerLast = 0, HasContent = true, SharedLayerInstanceId = -1 },
                new DispatchPlanner.Unit { Kind = DispatchPlanner.UnitKind.ImageLayer, LayerFirst = 1, LayerLast = 1, SharedLayerInstanceId = -1 },
                new DispatchPlanner.Unit { Kind = DispatchPlanner.UnitKind.BakedLayer, LayerFirst = 2, LayerLast = 2, HasEraser = true, HasContent = true, SharedLayerInstanceId = -1 },
                new DispatchPlanner.Unit { Kind = DispatchPlanner.UnitKind.Unbaked, LayerFirst = 3, LayerLast = 3, UnbakedIdx = 0, SharedLayerInstanceId = -1 },
            },
            UnitCount = 4,
            LayerCount = 4,
            UnitOfLayer = new[] { 0, 1, 2, 3 },
            RootOfLayer = new[] { 0, 0, 1, 2 },
        };
        var aFrame = new[]
        {
            new DispatchPlanner.LayerFrameState { VisibleSlots = 0b11 },                  // slots 0, 1: cells (0,0), (1,0)
            new DispatchPlanner.LayerFrameState { VisibleSlots = 0b101, CellX = 1 },      // slots 0, 2: cells (1,0), (0,0)
            new DispatchPlanner.LayerFrameState { VisibleSlots = 0b101, HasEraser = true, SelfOverlap = true },
            new DispatchPlanner.LayerFrameState { VisibleSlots = 0x1FF },
        };
        var aScratch = new DispatchPlanner.Scratch();
        var aSink = new RecordingSink { itsDraws = new List<string>() };
        // Plan groups draws by root, and within a root by copy cell. Root 0 draws cell (0,0)
        // first, which is layer 0 slot 0 and layer 1 slot 2, then cell (1,0), which is layer 0
        // slot 1 and layer 1 slot 0. The eraser root draws its two copies with a depth clear
        // between them, because they overlap each other. The unbaked root draws once, even though
        // all nine slots are visible.
        DispatchPlanner.Plan(in aLayout, aFrame, aScratch, ref aSink);

        Assert.Equal(new[]
        {
            "Content 0@0", "Images 1@2",
            "Content 0@1", "Images 1@0",
            "Combined 2@2", "ClearDepth", "Combined 2@0",
            "Unbaked 3",
        }, aSink.itsDraws);
        Assert.Equal(3, aScratch.RootCount);
        // Only the eraser root is isolated; the root without an eraser is not.
        Assert.True(aScratch.Isolate[1]);
        Assert.False(aScratch.Isolate[0]);
        // The eraser root's first copy is cell (-1,0), which is why its slot 2 copy is drawn
        // before slot 0.
        Assert.Equal(-1, DispatchPlanner.UnpackCopyX(aScratch.CopyKeys[aScratch.CopyStart[1]]));
        Assert.Equal(0, DispatchPlanner.UnpackCopyY(aScratch.CopyKeys[aScratch.CopyStart[1]]));
    }

    [Fact]
    public void VisibleSlotMaskKeepsTheCopiesInsideTheCullRect()
    {
        var aOffsets = new Vector2[9];
        // Fills nine tile offsets for a 10x10 world, with slot 0 as the original position.
        TTToroidal.FillTileOffsets(new Vector2(10f, 10f), aOffsets, 0);
        Vector2 aCullMin = new Vector2(-5f, -5f), aCullMax = new Vector2(5f, 5f);
        Assert.Equal(0b1, DispatchPlanner.VisibleSlotMask(new Vector2(-1f, -1f), new Vector2(1f, 1f), Vector2.zero, aOffsets, 9, aCullMin, aCullMax));
        // Bounds from x 4 to 6 cross the cull edge at 5. Slot 0 overlaps from 4 to 5. Slot 2,
        // shifted to -6 to -4, overlaps from -5 to -4. The result is 0b101.
        Assert.Equal(0b101, DispatchPlanner.VisibleSlotMask(new Vector2(4f, -1f), new Vector2(6f, 1f), Vector2.zero, aOffsets, 9, aCullMin, aCullMax));
        // With the slot count limited to 1, only slot 0 is tested, so the wrapped copy is not
        // counted.
        Assert.Equal(0b1, DispatchPlanner.VisibleSlotMask(new Vector2(4f, -1f), new Vector2(6f, 1f), Vector2.zero, aOffsets, 1, aCullMin, aCullMax));
    }

    [Fact]
    public void CachedDrawBufferCapacityGrowsByPowersOfTwoAndShrinksBelowAQuarter()
    {
        // The arguments are the current capacity, the number needed and the minimum. From 0, a
        // need of 300 grows to the next power of two, 512. A need of 10 is raised to the minimum,
        // 256.
        Assert.Equal(512, CachedDrawBuffer.ComputeCapacity(0, 300, 256));
        Assert.Equal(256, CachedDrawBuffer.ComputeCapacity(0, 10, 256));
        // 300 is still at least a quarter of 1024, so the capacity stays. A need of 200 is below
        // 256, so it shrinks to 256.
        Assert.Equal(1024, CachedDrawBuffer.ComputeCapacity(1024, 300, 256));
        Assert.Equal(256, CachedDrawBuffer.ComputeCapacity(1024, 200, 256));
    }

    [Fact]
    public void RenderTextureManagerSizesAndCountsStreamingReferences()
    {
        using TestBoot aBoot = Boot();
        RenderTextureManager.UpdateCanvasResolution(800, 600);
        Assert.Equal(800, RenderTextureManager.TransparentCanvasTexture.width);
        Assert.Equal(600, RenderTextureManager.OpaqueCanvasTexture.height);
        // The camera target stays 1 pixel wide while the workspace intermediate texture follows
        // the screen width.
        Assert.Equal(1, RenderTextureManager.CameraTarget.width);
        Assert.Equal(Screen.width, RenderTextureManager.WorkspaceIntermediateTexture.width);

        // Two requests mean two references; the texture takes the current canvas size and follows
        // later resolution changes.
        RenderTextureManager.RequestStreamingTexture();
        RenderTextureManager.RequestStreamingTexture();
        RenderTexture aStreaming = RenderTextureManager.StreamingCanvasTexture;
        Assert.Equal(800, aStreaming.width);
        RenderTextureManager.UpdateCanvasResolution(640, 480);
        Assert.Equal(640, RenderTextureManager.StreamingCanvasTexture.width);
        RenderTextureManager.ReleaseStreamingTextureRef();
        Assert.NotNull(RenderTextureManager.StreamingCanvasTexture);
        // Only the second release, which drops the count to zero, frees the streaming texture.
        RenderTextureManager.ReleaseStreamingTextureRef();
        Assert.Null(RenderTextureManager.StreamingCanvasTexture);
    }

    [Fact]
    public void TheSavedCodecRecordsFromTheNextStartOn()
    {
        using TestBoot aBoot = Boot();
        KGFAccessor.GetObject<TTGuiMenuManager>().OpenMenuVideoCodec();
        aBoot.Step();
        // Tapping the HEVC button saves the choice; the check happens after a restart, when the
        // recorder starts from the saved setting.
        aBoot.Send("tap Canvas/Menus/MenuVideoCodec/Button_HEVC");

        aBoot.Restart();
        KGFAccessor.GetObject<TTData>().SetRecordingStart();
        Assert.Equal("HEVC", KGFAccessor.GetObject<TTVideoRecorderAVPro>().GetComponent<CaptureFromTexture>().SelectedVideoCodec.Name);
        KGFAccessor.GetObject<TTData>().SetRecordingStop();
    }
}
