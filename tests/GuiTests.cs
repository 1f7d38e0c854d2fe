/*
 * Drives the GUI through text commands that a TestBoot delivers as player input (taps, drags, held
 * keys, values), then checks the results in TTData, the scene graph and the GUI components. Each
 * test starts its own boot in a using block, so it is disposed when the test ends. Step(n) lets
 * frames pass after commands whose effects appear in later frames. LinesOf and RootLayers read the
 * scene graph, and MaxWhile samples a probe once per rendered frame while one command runs. The
 * Engine collection keeps xUnit from running these tests in parallel with the other tests in that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static TestHelpers;

// The GUI jobs through typed input, as the player delivers it, and the rules they rest on.
[Collection("Engine")]
public class GuiTests
{
    const string kRecord = "Canvas/Inspectors/PanelAnimations/ButtonRecordAnimation";

    /// <summary>
    /// Each test gets a freshly started boot, and the caller's using block disposes it.
    /// </summary>
    static TestBoot Boot()
    {
        return TestBoot.StartReturning();
    }

    /// <summary>
    /// Filters every line in the scene graph down to those whose layer is theLayer. A layer with no
    /// lines gives an empty list.
    /// </summary>
    static List<TTSceneGraphLine> LinesOf(TTSceneGraphLayer theLayer)
    {
        return Get<TTSceneGraph>().GetSceneGraphLines().Values.Where(l => l.GetLayer() == theLayer).ToList();
    }

    static List<TTSceneGraphLayer> RootLayers()
    {
        return Get<TTSceneGraph>().GetSceneGraphRootLayers();
    }

    // The greatest value theProbe returned in any frame while theCommand ran.
    static int MaxWhile(TestBoot theBoot, string theCommand, Func<int> theProbe)
    {
        // Starts at 0, so a probe that never rises above 0 gives 0.
        int aMax = 0;
        // Keeps the largest value seen. For example, probes of 0, 1, 1, 0 over four frames give 1.
        Action aRecord = () => aMax = Math.Max(aMax, theProbe());
        // Hooks the render event so the probe runs on every frame the command takes, not just once
        // after it.
        PlayerHost.EventRender += aRecord;
        try
        {
            theBoot.Send(theCommand);
        }
        finally
        {
            // Unhooks in finally so a failing command does not leave the probe attached to the
            // static event for later tests.
            PlayerHost.EventRender -= aRecord;
        }
        return aMax;
    }

    [Fact]
    public void PaintDragDrawsALineOnANewLayerAndASecondDragAddsToIt()
    {
        using TestBoot aBoot = Boot();
        // Paint is the mode right after start, so the DrawLine calls below paint lines.
        Assert.Equal(TTData.eGuiMode.ePaint, Get<TTData>().GetGuiMode());

        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        Assert.NotNull(aLayer);
        Assert.Single(RootLayers());
        Assert.Single(LinesOf(aLayer));

        // The second stroke goes 300 further along. It joins the current layer instead of making a
        // new root, so there is still one root and now two lines.
        aBoot.DrawLine(300f);
        Assert.Single(RootLayers());
        Assert.Equal(2, LinesOf(aLayer).Count);
    }

    [Fact]
    public void EraserDragDrawsAnEraserLine()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        // Erase is pressed and a frame passes before the stroke, so the stroke is drawn in eraser
        // mode.
        aBoot.Send("key Erase down");
        aBoot.Step(1);
        aBoot.DrawLine();
        aBoot.Send("key Erase up");

        // Only the second stroke is an eraser line. Releasing the key turns eraser mode off again.
        Assert.Equal(1, LinesOf(aLayer).Count(l => l.GetIsEraser()));
        Assert.False(Get<TTData>().GetEraserActive());
    }

    [Fact]
    public void NewLayerByButtonAndByKey()
    {
        using TestBoot aBoot = Boot();
        // Counts relative to the starting root layers, so the test does not depend on how many
        // exist at boot.
        int aCount = RootLayers().Count;
        aBoot.Send("tap Canvas/LayerArea/ButtonNewLayer");
        aBoot.Step(2);
        Assert.Equal(aCount + 1, RootLayers().Count);

        aBoot.Send("key NewLayer");
        aBoot.Step(2);
        Assert.Equal(aCount + 2, RootLayers().Count);
        // The layer made by the key is both the current layer and the only selected root.
        Assert.Equal(Get<TTData>().GetCurrentLayerID(), Get<TTSceneGraph>().GetSceneGraphRootNodesSelected().Single().GetID());
    }

    [Fact]
    public void BrushometerDragChangesTheBrushSize()
    {
        using TestBoot aBoot = Boot();
        TTData aData = Get<TTData>();
        float aBefore = aData.GetBrushSizeNormalized();

        // Dragging 60 px from y 960 to y 900 lowers the normalized brush size.
        aBoot.Send("drag Canvas/PanelPaint/Brushometer 100 960 100 900");

        Assert.True(aData.GetBrushSizeNormalized() < aBefore);
    }

    [Fact]
    public void PaletteTapChangesTheBrushColour()
    {
        using TestBoot aBoot = Boot();
        aBoot.Send("tap Canvas/PanelPaint/PanelColorArea/ColorPalette/Color2");

        // Both sides go through the same HSL conversion. Only r (hue) and b (luminance) are
        // compared, matching the channel order used in ValueKeysSetBrushColourAndSize.
        Color anExpected = KGFUtility.RGB_to_HSL(Color.red);
        Color aColor = Get<TTData>().GetBrushColorHSLA(true);
        Assert.Equal(anExpected.r, aColor.r, 3);
        Assert.Equal(anExpected.b, aColor.b, 3);
    }

    [Fact]
    public void AnimationModeTapSelectsTheLayerUnderTheFinger()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        aBoot.SwitchToAnimationMode();
        // Clearing the selection first means any selection afterwards can only come from the tap.
        Get<TTSceneGraph>().DeselectNodesSelected();

        aBoot.Send("tap Canvas/Workspace");
        aBoot.Step(3);

        Assert.Contains(aLayer, Get<TTSceneGraph>().GetSceneGraphRootNodesSelected());
    }

    [Fact]
    public void LayerCardTapSelectsItsTree()
    {
        using TestBoot aBoot = Boot();
        aBoot.DrawLine();
        aBoot.Send("key NewLayer");
        TTSceneGraphLayer aSecond = aBoot.DrawLine(300f);
        aBoot.SwitchToAnimationMode();
        Get<TTSceneGraph>().DeselectNodesSelected();

        // The later card lies on top where the cards overlap.
        TTGuiLayerCard aCard = Get<TTGuiLayerArea>().GetLayerCardByNode(aSecond);
        aBoot.Send("tap Canvas/LayerArea/" + aCard.name);

        // Compares the whole selection, so the first layer must not be selected too.
        Assert.Equal(new TTSceneGraphNode[] { aSecond }, Get<TTSceneGraph>().GetSceneGraphRootNodesSelected());
    }

    [Fact]
    public void BoxDragInTheLayerAreaSelectsTheCardsInTheBand()
    {
        using TestBoot aBoot = Boot();
        aBoot.DrawLine();
        aBoot.Send("key NewLayer");
        aBoot.DrawLine(300f);
        aBoot.SwitchToAnimationMode();
        Get<TTSceneGraph>().DeselectNodesSelected();

        // From the top of the panel to its bottom covers every card.
        aBoot.Send("key Select down");
        aBoot.Step(1);
        aBoot.Send("drag Canvas/LayerArea 1700 1070 1700 110");
        aBoot.Send("key Select up");
        aBoot.Step(1);

        Assert.Equal(2, Get<TTSceneGraph>().GetSceneGraphRootNodesSelected().Count);
    }

    [Fact]
    public void DragInAnimationModeMovesTheSelection()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        aBoot.SwitchToAnimationMode();
        TTSceneGraph aSceneGraph = Get<TTSceneGraph>();
        // Only this layer is selected, so the drag has a single target to move.
        aSceneGraph.DeselectNodesSelected();
        aSceneGraph.SetTreeSelected(aLayer, true);
        Vector2 aBefore = aLayer.GetPositionGlobal();

        aBoot.Send("drag Canvas/Workspace 900 500 1100 500 5");

        // The expected move is the world-space distance between the two screen points, here a 200
        // px horizontal drag.
        Vector3 anExpected = TTGuiWorkspaceTransform.ScreenToWorld(new Vector2(1100, 500)) - TTGuiWorkspaceTransform.ScreenToWorld(new Vector2(900, 500));
        Assert.Equal(aBefore.x + anExpected.x, aLayer.GetPositionGlobal().x, 2);
        Assert.Equal(aBefore.y + anExpected.y, aLayer.GetPositionGlobal().y, 2);
    }

    [Fact]
    public void FavouriteTapSelectsItsLayer()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraph aSceneGraph = Get<TTSceneGraph>();
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        aBoot.Send("key NewLayer");
        aBoot.DrawLine(300f);
        aBoot.SwitchToAnimationMode();
        // Each layer gets a take: two fingers on record and a drag.
        foreach (TTSceneGraphLayer aRoot in RootLayers())
        {
            // Makes this root the selection, so the take is recorded on it.
            Select(aRoot);
            // Two downs on the record button count as two held fingers, and the drag in between
            // records the take.
            aBoot.Send("down " + kRecord);
            aBoot.Send("down " + kRecord);
            aBoot.Send("drag Canvas/Workspace 900 500 1000 500 3");
            aBoot.Send("up " + kRecord);
            aBoot.Send("up " + kRecord);
        }
        // Selects every root and then groups them, so aLayer gains a group root that GetRootNode
        // finds below.
        foreach (TTSceneGraphLayer aRoot in RootLayers())
            aSceneGraph.SetTreeSelected(aRoot, true);
        aBoot.Send("key GroupLayers");
        aBoot.Step(3);

        // The favourites of a selected group are listed.
        aLayer.SetIsFavourite(true);
        aSceneGraph.DeselectNodesSelected();
        aSceneGraph.SetTreeSelected(aSceneGraph.GetRootNode(aLayer), true);
        aSceneGraph.SelectionChanged();
        aBoot.Step(2);

        // The group holds one favourite, so the list must show exactly one control.
        TTGuiFavouriteControl aControl = Get<TTGuiFavouriteList>().GetControls().Values.Single();
        aBoot.Send("tap Canvas/Favourites/List/" + aControl.name);
        aBoot.Step(2);

        Assert.Contains(aLayer, aSceneGraph.GetFavouritesSelected());
        // The animation panel shows the favourite's take only.
        Assert.Single(Get<TTGuiInspectorAnimations>().GetComponentsInChildren<TTGuiAnimation>());
    }

    [Fact]
    public void KeysScaleAndFlipTheSelection()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraph aSceneGraph = Get<TTSceneGraph>();
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        aBoot.SwitchToAnimationMode();
        aSceneGraph.SetTreeSelected(aLayer, true);

        float aScale = aLayer.GetScaleGlobal();
        aBoot.Send("key ScaleUp");
        // ScaleUp multiplies the scale by 1.2 and ScaleDown divides it back. For example, 2
        // becomes 2.4 and then 2 again.
        Assert.Equal(aScale * 1.2f, aLayer.GetScaleGlobal(), 3);
        aBoot.Send("key ScaleDown");
        Assert.Equal(aScale, aLayer.GetScaleGlobal(), 3);

        bool aFlipped = aLayer.IsFlippedLocal();
        aBoot.Send("key Flip");
        // Flip toggles the mirrored state, whichever it was before.
        Assert.NotEqual(aFlipped, aLayer.IsFlippedLocal());
    }

    [Fact]
    public void HeldKeysSwitchTheirModesInTTData()
    {
        using TestBoot aBoot = Boot();
        TTData aData = Get<TTData>();
        (string, Func<bool>)[] aModes =
        {
            ("Aiming", aData.GetAimingActive),
            ("Zoom", aData.GetZoomActive),
            ("Select", aData.GetSelectActive),
            ("Erase", aData.GetEraserActive),
            ("PickColor", aData.GetColorPickingActive)
        };
        // Press and release come in different frames, as from a keyboard.
        foreach ((string aKey, Func<bool> anIsActive) in aModes)
        {
            // Each mode must be active while its key is held. The key name is passed as the
            // assertion message so a failure shows which mode failed.
            aBoot.Send("key " + aKey + " down");
            aBoot.Step(1);
            Assert.True(anIsActive(), aKey);
            aBoot.Send("key " + aKey + " up");
            aBoot.Step(1);
        }
        // After its release, aiming is off again.
        Assert.False(aData.GetAimingActive());

        aBoot.Send("key Recording down");
        aBoot.Step(1);
        // Recording is active only while its key is held, then returns to eNone.
        Assert.Equal(TTData.eRecordingAnimationStatus.eRecording, aData.GetRecordingAnimationStatus());
        aBoot.Send("key Recording up");
        aBoot.Step(1);
        Assert.Equal(TTData.eRecordingAnimationStatus.eNone, aData.GetRecordingAnimationStatus());
    }

    [Fact]
    public void ZoomKeysNarrowAndWidenTheWorkspaceView()
    {
        using TestBoot aBoot = Boot();
        ICameraManager aCameras = Locator.Resolve<ICameraManager>();
        // The view size at start is the reference. One ZoomIn and two ZoomOut must land back on
        // it, so the extra ZoomOut is expected not to widen the view past the start size.
        float aFull = aCameras.GetOrthographicSize();

        aBoot.Send("key ZoomIn");
        Assert.True(aCameras.GetOrthographicSize() < aFull);
        aBoot.Send("key ZoomOut");
        aBoot.Send("key ZoomOut");
        Assert.Equal(aFull, aCameras.GetOrthographicSize(), 3);
    }

    [Fact]
    public void ValueKeysSetBrushColourAndSize()
    {
        using TestBoot aBoot = Boot();
        TTData aData = Get<TTData>();
        // The four value keys fill the HSLA channels stored as r, g, b and a, in that order.
        aBoot.Send("key ColorHue 0.25");
        aBoot.Send("key ColorSaturation 0.5");
        aBoot.Send("key ColorLuminance 0.75");
        aBoot.Send("key ColorAlpha 0.6");
        Color aColor = aData.GetBrushColorHSLA(true);
        Assert.Equal(new[] { 0.25f, 0.5f, 0.75f, 0.6f }, new[] { aColor.r, aColor.g, aColor.b, aColor.a });

        aBoot.Send("key BrushSize 0.5");
        Assert.Equal(0.5f, aData.GetBrushSizeNormalized(), 3);
    }

    [Fact]
    public void AimShowsAMarkerAndATrailWhileTheFingerIsDown()
    {
        using TestBoot aBoot = Boot();
        aBoot.Send("key Aiming down");
        aBoot.Step(1);
        Transform aHUD = PlayerHost.FindPath("Canvas/Workspace/HUD").transform;
        // Markers are counted as clones under the HUD and trails as the summed aim lists. Each
        // count is the maximum over the frames of a drag.
        int aMarkers = MaxWhile(aBoot, "drag Canvas/Workspace 800 500 900 500 5", () => aHUD.Cast<Transform>().Count(t => t.name.EndsWith("(Clone)")));
        int aTrails = MaxWhile(aBoot, "drag Canvas/Workspace 800 500 900 500 5", () => Get<TTAim>().GetAims().Values.Sum(d => d.Count));
        aBoot.Send("key Aiming up");
        aBoot.Step(1);

        Assert.Equal(1, aMarkers);
        Assert.Equal(1, aTrails);
        // Once Aiming is released, no aim trail remains.
        Assert.Equal(0, Get<TTAim>().GetAims().Values.Sum(d => d.Count));
    }

    [Fact]
    public void ColourPickIsProOnlySoABasicUserGetsTheProMessage()
    {
        using TestBoot aBoot = Boot();
        TTData aData = Get<TTData>();
        Color aColor = aData.GetBrushColorHSLA(true);

        // A basic user pressing PickColor gets a message, and the drag afterwards leaves the brush
        // colour unchanged.
        aBoot.Send("key PickColor down");
        aBoot.Step(1);
        Assert.True(Locator.Resolve<IMessageSystem>().GetIsShowingMessage());
        aBoot.Send("drag Canvas/Workspace 800 500 900 500 5");
        aBoot.Send("key PickColor up");
        aBoot.Step(1);

        Assert.Equal(aColor, aData.GetBrushColorHSLA(true));
    }

    [Fact]
    public void TheImportButtonMakesAnImageNodeFromTheChosenPicture()
    {
        using TestBoot aBoot = Boot();
        // Writes a 4x4 PNG into the boot's data folder and points the file dialog at it through
        // the environment variable.
        string aPicture = System.IO.Path.Combine(aBoot.itsDataDir, "picture.png");
        Texture2D aTexture = new Texture2D(4, 4);
        System.IO.File.WriteAllBytes(aPicture, aTexture.EncodeToPNG());
        Environment.SetEnvironmentVariable("VELRENO_FILE_DIALOG", aPicture);
        try
        {
            aBoot.SwitchToAnimationMode();
            aBoot.Send("tap Canvas/PanelMeta/Bar/ButtonImportImage");
            aBoot.Step(3);
        }
        finally
        {
            // Cleared in finally so a failure here cannot hand the picture to later tests.
            Environment.SetEnvironmentVariable("VELRENO_FILE_DIALOG", null);
        }
        Assert.Single(Get<TTSceneGraph>().GetSceneGraphImages());
    }

    [Fact]
    public void FullScreenHidesTheGuiUntilEscape()
    {
        using TestBoot aBoot = Boot();
        aBoot.SwitchToAnimationMode();

        aBoot.Send("tap Canvas/PanelMeta/Bar/ButtonFullscreen");
        Assert.True(Get<TTData>().GetFullScreen());
        Assert.False(Locator.Resolve<IGuiRoot>().GetIsGuiActive());
        // While in full screen the layer area is not found at its path. Escape brings it back.
        Assert.Null(PlayerHost.FindPath("Canvas/LayerArea"));

        aBoot.Send("key Escape");
        Assert.False(Get<TTData>().GetFullScreen());
        Assert.NotNull(PlayerHost.FindPath("Canvas/LayerArea"));
    }

    // Rules

    [Fact]
    public void ATapMayMoveAThirtiethOfTheScreenWidthAndNoMore()
    {
        using TestBoot aBoot = Boot();
        TTGuiButton aButton = PlayerHost.FindPath("Canvas/LayerArea/ButtonOK").GetComponent<TTGuiButton>();
        int aTaps = 0;
        aButton.EventTap += (theSender, theData) => aTaps++;
        Vector2 aCentre = RectTransformUtility.WorldToScreenPoint(null, aButton.transform.position);
        // The tap limit is a thirtieth of the screen width. At 1920 px wide that is 64 px, so the
        // first drag (63 px) taps and the second (65 px) does not.
        float aLimit = Screen.width / 30f;

        aBoot.Send(FormattableString.Invariant($"drag Canvas/LayerArea/ButtonOK {aCentre.x} {aCentre.y} {aCentre.x + aLimit - 1f} {aCentre.y} 1"));
        aBoot.Send(FormattableString.Invariant($"drag Canvas/LayerArea/ButtonOK {aCentre.x} {aCentre.y} {aCentre.x + aLimit + 1f} {aCentre.y} 1"));

        Assert.Equal(1, aTaps);
    }

    [Fact]
    public void ASwipeIsAFastMoveBeyondTheTapLimit()
    {
        using TestBoot aBoot = Boot();
        TTGuiLayerArea anArea = Get<TTGuiLayerArea>();
        int aSwipes = 0;
        anArea.EventSwipeDown += () => aSwipes++;

        // A fast move beyond the tap limit is a swipe; as slow as the gesture time allows, it is not.
        aBoot.Send("drag Canvas/LayerArea 1700 800 1700 500 2");
        Assert.Equal(1, aSwipes);

        // With no gesture time allowed, the same fast drag no longer counts as a swipe, so the
        // count stays 1.
        anArea.itsGestureDuration = 0f;
        aBoot.Send("drag Canvas/LayerArea 1700 800 1700 500 2");
        Assert.Equal(1, aSwipes);
    }

    [Fact]
    public void APressLocksTheOtherControlsUntilItIsReleased()
    {
        using TestBoot aBoot = Boot();
        TTGuiButton aPressed = PlayerHost.FindPath("Canvas/LayerArea/ButtonOK").GetComponent<TTGuiButton>();
        TTGuiButton anOther = PlayerHost.FindPath("Canvas/LayerArea/ButtonNewLayer").GetComponent<TTGuiButton>();

        // The probe gives 1 on frames where the pressed button locks the other one. A maximum of 1
        // shows the lock held for at least one frame of the tap.
        int aLockedFrames = MaxWhile(aBoot, "tap Canvas/LayerArea/ButtonOK 0.1", () => anOther.GetLockControl() == aPressed ? 1 : 0);

        Assert.Equal(1, aLockedFrames);
        // Releasing the button clears the lock.
        Assert.Null(anOther.GetLockControl());
    }

    static float CentreX(string thePath)
    {
        Vector3[] aCorners = new Vector3[4];
        ((RectTransform)PlayerHost.FindPath(thePath).transform).GetWorldCorners(aCorners);
        // GetWorldCorners fills the corners starting at bottom-left, so corners 0 and 2 are
        // opposite. Their mean x is the centre.
        return (aCorners[0].x + aCorners[2].x) / 2f;
    }

    [Fact]
    public void LeftHandedMirrorsTheCanvasAlsoAtTheNextStart()
    {
        using TestBoot aBoot = Boot();
        // By default the layer area sits right of x 960.
        Assert.True(CentreX("Canvas/LayerArea") > 960f);
        Get<TTGuiMenuManager>().OpenMenuUserInterface(true);
        // A frame passes so the menu is open before its button is tapped.
        aBoot.Step();
        aBoot.Send("tap Canvas/Menus/MenuUserInterface/ButtonLeftHanded");

        // The restart checks that the left-handed choice is kept. The layer area then moves left
        // of 960 and the paint panel moves right of it.
        aBoot.Restart();
        Assert.True(CentreX("Canvas/LayerArea") < 960f);
        Assert.True(CentreX("Canvas/PanelPaint") > 960f);
    }
}
