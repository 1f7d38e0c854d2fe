/*
 * Drives the selection inspector, the animation panel and the deck item buttons as a user would,
 * through typed "tap", "drag" and "key" commands on GameObject paths, then checks the scene graph,
 * the data object and the widgets. Each test boots its own scene through Boot, and the scene is
 * disposed at the end of the test's using scope. Most tests draw a line, switch to animation mode
 * and select the new layer, in that order, before they touch a button. The purchase flag is static
 * and outlives a boot, so Dispose resets it after every test. The "Engine" collection keeps these
 * tests from running in parallel with the others in it, since they all share one in-process
 * engine.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static TestHelpers;

// The inspectors through typed input: the selection inspector's buttons and sliders, the
// animation touch panel, the deck item buttons, and the joins they rest on.
[Collection("Engine")]
public class InspectorTests : IDisposable
{
    /// <summary>
    /// Paths are built by concatenation, so kButtons ends with a slash and a button name is
    /// appended as it is. kActions has no slash, and each use adds "/SliderArea/..." itself.
    /// </summary>
    const string kActions = "Canvas/Inspectors/InspectorActions";
    const string kButtons = kActions + "/ButtonsTop/";
    const string kAnimations = "Canvas/Inspectors/PanelAnimations/";

    /// <summary>
    /// xUnit makes one instance of this class per test and calls Dispose after it, so a test that
    /// booted with thePro still leaves the next test a non-Pro purchase state.
    /// </summary>
    public void Dispose()
    {
        StoreStandIn.SetPurchasedForTest(false);
    }

    // A Pro user buys and switches Pro on once the program runs.
    static TestBoot Boot(bool thePro = false)
    {
        // StartReturning keeps the welcome screen closed, which leaves the canvas free for the
        // taps and drags that follow.
        TestBoot aBoot = TestBoot.StartReturning();
        if (thePro)
        {
            StoreStandIn.SetPurchasedForTest(true);
            TTGlobals.SetSetting(TTSetting.IsPro, true);
            aBoot.Step(2);
        }
        return aBoot;
    }

    /// <summary>
    /// Looked up on each use, because every test boots a new scene whose objects replace those of
    /// the last one.
    /// </summary>
    static TTSceneGraph SceneGraph => Get<TTSceneGraph>();

    static GameObject Find(string thePath)
    {
        // The tests read a null result as the widget not being shown.
        return PlayerHost.FindPath(thePath);
    }

    [Fact]
    public void TheDeleteButtonDeletesTheSelection()
    {
        using TestBoot aBoot = Boot();
        // The line is drawn in paint mode. The delete button is tapped only after the switch to
        // animation mode and the selection.
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        aBoot.SwitchToAnimationMode();
        Select(aLayer);

        aBoot.Send("tap " + kButtons + "ButtonDeleteNode");
        aBoot.Step(2);

        // Deleting the only drawn layer leaves no root layer and no selection.
        Assert.Empty(SceneGraph.GetSceneGraphRootLayers());
        Assert.Empty(SceneGraph.GetSceneGraphRootNodesSelected());
    }

    [Fact]
    public void APressOnAnInspectorButtonDoesNotAlsoDrawOnTheWorkspaceUnderIt()
    {
        using TestBoot aBoot = Boot();
        aBoot.DrawLine();
        // The count is taken before the tap, so a line that the press drew on the workspace would
        // show up as a difference.
        int aLines = SceneGraph.GetSceneGraphLines().Count;

        aBoot.Send("tap " + kButtons + "ButtonEraser 0.3");
        aBoot.Step(2);
        Assert.Equal(aLines, SceneGraph.GetSceneGraphLines().Count);
    }

    [Fact]
    public void TheDuplicateButtonIsProAndDuplicatesTheSelection()
    {
        using (TestBoot aBoot = Boot())
        {
            // Without Pro the duplicate button is not there at all, so Find returns null. This
            // first boot is disposed before the second one starts on a new data folder.
            Select(aBoot.DrawLine());
            aBoot.SwitchToAnimationMode();
            aBoot.Step(2);
            Assert.Null(Find(kButtons + "ButtonDuplicateNode"));
        }
        using (TestBoot aBoot = Boot(thePro: true))
        {
            TTSceneGraphLayer aLayer = aBoot.DrawLine();
            aBoot.SwitchToAnimationMode();
            Select(aLayer);

            aBoot.Send("tap " + kButtons + "ButtonDuplicateNode");
            aBoot.Step(3);
            // The original and its copy are the two root layers. Single then picks the one that is
            // not the original.
            Assert.Equal(2, SceneGraph.GetSceneGraphRootLayers().Count);
            // Animation mode baked the line into the layer's mesh, and the copy has it too.
            TTSceneGraphLayer aCopy = SceneGraph.GetSceneGraphRootLayers().Single(theLayer => theLayer != aLayer);
            Assert.NotEmpty(aCopy.GetMeshes());
            // Compares vertex counts mesh by mesh, in order, so the number of meshes and the size
            // of each must both match.
            Assert.Equal(aLayer.GetMeshes().Select(m => m.GetMesh().vertexCount), aCopy.GetMeshes().Select(m => m.GetMesh().vertexCount));
        }
    }

    [Fact]
    public void TheGroupAndUngroupButtonsGroupAndUngroupTheSelection()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraphLayer aFirst = aBoot.DrawLine();
        // A second layer becomes current, so the next DrawLine lands on it. That drag runs from y
        // 300 to 400 instead of 500 to 600.
        aBoot.Send("key NewLayer");
        TTSceneGraphLayer aSecond = aBoot.DrawLine(300f);
        aBoot.SwitchToAnimationMode();
        Select(aFirst, aSecond);

        aBoot.Send("tap " + kButtons + "ButtonGroupNodes");
        aBoot.Step(3);
        // Assert.Single returns the one empty node at the root, which is the group the button
        // made.
        TTSceneGraphEmpty aGroup = Assert.Single(SceneGraph.GetSceneGraphRootNodes().OfType<TTSceneGraphEmpty>());
        // Both layers now have that group as their root node.
        Assert.All(new[] { aFirst, aSecond }, theLayer => Assert.Same(aGroup, theLayer.GetRootNode()));

        // Ungroup acts on the group, so the group is selected alone first.
        Select(aGroup);
        aBoot.Send("tap " + kButtons + "ButtonUngroupNodes");
        aBoot.Step(3);
        Assert.Empty(SceneGraph.GetSceneGraphRootNodes().OfType<TTSceneGraphEmpty>());
        // Ungrouping removes the empty node and puts both layers back at the root.
        Assert.Equal(2, SceneGraph.GetSceneGraphRootLayers().Count);
    }

    [Fact]
    public void AFrozenSelectionDisablesTheButtonsAndTheAlphaSlider()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        aBoot.SwitchToAnimationMode();
        Select(aLayer);
        Assert.True(Find(kActions + "/SliderArea/SliderTransparency").GetComponent<TTGuiSlider>().GetInteractable());

        // FreezeSelection toggles: this call freezes and the later one thaws. While frozen, the
        // buttons stay in place but are not interactable, and the transparency slider is gone
        // altogether.
        Get<TTData>().FreezeSelection();
        aBoot.Step(2);
        Assert.False(Find(kButtons + "ButtonDeleteNode").GetComponent<TTGuiButton>().GetInteractable());
        Assert.Null(Find(kActions + "/SliderArea/SliderTransparency"));
        // A tap on the disabled button must not delete anything, so the layer is still at the
        // root.
        aBoot.Send("tap " + kButtons + "ButtonDeleteNode");
        aBoot.Step(2);
        Assert.Contains(aLayer, SceneGraph.GetSceneGraphRootLayers());

        // The same toggle thaws it.
        Get<TTData>().FreezeSelection();
        aBoot.Step(2);
        Assert.True(Find(kButtons + "ButtonDeleteNode").GetComponent<TTGuiButton>().GetInteractable());
    }

    [Fact]
    public void TheAlphaSliderAndTheLayerAlphaKeySetTheSelectionsAlpha()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraphLayer aFirst = aBoot.DrawLine();
        aBoot.Send("key NewLayer");
        TTSceneGraphLayer aSecond = aBoot.DrawLine(300f);
        aBoot.SwitchToAnimationMode();
        Select(aFirst);
        // A fresh layer has full alpha. The 3 is the number of decimal places compared.
        Assert.Equal(1f, aFirst.GetAlphaLocal(), 3);

        // Of four steps of a quarter of the slider's height, the first only takes the finger's place
        // and the next three take 0.75 off.
        Vector3[] aCorners = new Vector3[4];
        ((RectTransform)Find(kActions + "/SliderArea/SliderTransparency").transform).GetWorldCorners(aCorners);
        // Unity's world corners start at bottom-left and then top-left, so corner 1 minus corner 0
        // is the height. The drag starts one unit below the top edge and ends a full height lower.
        // With a top at 400 and a height of 200, it runs from 399 to 199 in steps of 50.
        float aTop = aCorners[1].y - 1f;
        float aBottom = aTop - (aCorners[1].y - aCorners[0].y);
        // Invariant formatting keeps a dot as the decimal separator under every culture, so the
        // command parser can read the floats. The trailing 4 is the step count.
        aBoot.Send(FormattableString.Invariant($"drag {kActions}/SliderArea/SliderTransparency 1440 {aTop} 1440 {aBottom} 4"));
        // 1 minus 0.75 gives 0.25, and the second layer, which is not selected, keeps 1.
        Assert.Equal(0.25f, aFirst.GetAlphaLocal(), 3);
        Assert.Equal(1f, aSecond.GetAlphaLocal(), 3);

        // After the key, the selected layer's alpha reads 0.75.
        aBoot.Send("key LayerAlpha 0.75");
        Assert.Equal(0.75f, aFirst.GetAlphaLocal(), 3);

        // Two selected layers move together on the multi slider.
        Select(aFirst, aSecond);
        // With two layers selected, the inspector shows the multi slider.
        Assert.NotNull(Find(kActions + "/SliderArea/SliderTransparencyMulti"));
        aBoot.Send("drag " + kActions + "/SliderArea/SliderTransparencyMulti 1440 390 1440 330");
        // One drag lowers both alphas below where they were, 0.75 and 1.
        Assert.True(aFirst.GetAlphaLocal() < 0.75f);
        Assert.True(aSecond.GetAlphaLocal() < 1f);
    }

    [Fact]
    public void TheRewindSliderHidesTheLatestPointsOfTheLayer()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        // The rewind slider is used in paint mode, with no switch to animation mode.
        string aSlider = kActions + "/SliderArea/SliderRewind";
        Assert.NotNull(Find(aSlider));
        Assert.False(aLayer.IsRewinded);

        // A downward drag rewinds the layer. The drag back up, in 20 steps to a point above the
        // start, undoes it.
        aBoot.Send("drag " + aSlider + " 1440 390 1440 160");
        Assert.True(aLayer.IsRewinded);
        aBoot.Send("drag " + aSlider + " 1440 160 1440 398 20");
        Assert.False(aLayer.IsRewinded);
    }

    [Fact]
    public void TheAnimationPanelRecordsPlaysPausesAndChangesSpeedAndOffset()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        aBoot.SwitchToAnimationMode();
        Select(aLayer);

        // While one finger holds record, another moves the layer; the move stands in for it here.
        Vector2 aStart = aLayer.GetPositionGlobal();
        // Sums the moves, so a value above zero shows that at least one frame ran while recording
        // was active.
        float aMoved = 0f;
        // Runs on every rendered frame, but moves the layer only while a recording is active. Each
        // move adds 0.2 units along x, measured from the position before the tap.
        Action aMove = () =>
        {
            if (Get<TTData>().GetRecordingAnimationStatus() == TTData.eRecordingAnimationStatus.eNone)
                return;
            aMoved += 0.2f;
            aLayer.SetTransformGlobal(aStart + new Vector2(aMoved, 0f), aLayer.GetRotationGlobal(), aLayer.GetScaleGlobal(), true);
        };
        // The handler is removed in finally, so no later frame, in this test or another, moves the
        // layer.
        PlayerHost.EventRender += aMove;
        try
        {
            aBoot.Send("tap " + kAnimations + "ButtonRecordAnimation 0.5");
        }
        finally
        {
            PlayerHost.EventRender -= aMove;
        }
        // Once the tap is done, recording has stopped and the move has become one animation.
        aBoot.Step(3);
        Assert.True(aMoved > 0f);
        Assert.Equal(TTData.eRecordingAnimationStatus.eNone, Get<TTData>().GetRecordingAnimationStatus());
        TTSceneGraphAnimations aNode = aLayer.GetNodeAnimations();
        TTSceneGraphAnimation anAnimation = Assert.Single(aNode.GetAnimations());
        TTGuiButton aPlayPause = Find(kAnimations + "ButtonPlayPause").GetComponent<TTGuiButton>();
        Assert.True(aPlayPause.GetInteractable());
        // The play/pause button is toggled while the new animation plays. One tap pauses it and a
        // second tap resumes it.
        Assert.True(aPlayPause.GetToggled());

        aBoot.Send("tap " + kAnimations + "ButtonPlayPause");
        Assert.True(aNode.GetIsPaused());
        aBoot.Send("tap " + kAnimations + "ButtonPlayPause");
        Assert.False(aNode.GetIsPaused());

        // The A key adds half a unit of speed.
        float aSpeed = anAnimation.GetAnimationSpeedLocal();
        aBoot.Send("key A");
        Assert.Equal(aSpeed + 0.5f, anAnimation.GetAnimationSpeedLocal(), 3);

        // One finger on the panel scrubs the time offset.
        float anOffset = anAnimation.GetAnimationTimeOffset();
        // A 500-unit horizontal drag across the panel changes the time offset.
        aBoot.Send("drag " + kAnimations + "InspectorAnimations 800 65 1300 65");
        Assert.NotEqual(anOffset, anAnimation.GetAnimationTimeOffset());

        // The delete button removes the node's only animation.
        aBoot.Send("tap " + kAnimations + "ButtonDeleteAnimation");
        aBoot.Step(2);
        Assert.Empty(aNode.GetAnimations());
    }

    [Fact]
    public void TheDeckItemButtonsInsertShareAndDelete()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        aBoot.SwitchToAnimationMode();
        Select(aLayer);
        // The deck item buttons appear only while a deck item is selected.
        Assert.Null(Find(kButtons + "InspectorDecks"));
        // The add-item button's path is built from its transform with PathOf, because the button
        // is reached only through the panel's field.
        aBoot.Send("tap " + TestBoot.PathOf(Get<TTGuiPanelDecks>().itsButtonAddItem.transform));
        aBoot.Step(2);
        TTDeck aDeck = Get<TTDeckList>().GetSelectedDeck();
        // Adding puts the selected layer into the selected deck as its one item.
        Assert.Single(aDeck.GetDeckItems());

        SelectDeckItem(aBoot);
        Assert.NotNull(Find(kButtons + "InspectorDecks"));
        aBoot.Send("tap " + kButtons + "InspectorDecks/ButtonInsert");
        aBoot.Step(3);
        // Insert adds a layer from the item, so the drawn layer and the inserted one make two.
        Assert.Equal(2, SceneGraph.GetSceneGraphRootLayers().Count);
        // The inserted layer is the selection now, so the deck item is not.
        Assert.Null(Find(kButtons + "InspectorDecks"));

        // Alone in the session there is no one to share with.
        SelectDeckItem(aBoot);
        aBoot.Send("tap " + kButtons + "InspectorDecks/ButtonShare");
        // Until keeps running frames, and fails after ten seconds, until the first banner text
        // shows the reply.
        Until(() => Get<TTGuiMessageSystem>()._tmpTexts[0].text == "No one here to share with.");

        aBoot.Send("tap " + kButtons + "InspectorDecks/ButtonDelete");
        aBoot.Step(2);
        // Delete empties the deck again.
        Assert.Empty(aDeck.GetDeckItems());
    }

    // A tap on the deck's one item selects it, which shows the deck item buttons.
    static void SelectDeckItem(TestBoot theBoot)
    {
        // Single fails unless there is exactly one item card.
        TTGuiDeckItem anItem = Get<TTGuiDeckItems>().GetComponentsInChildren<TTGuiDeckItem>().Single();
        theBoot.Send("tap " + TestBoot.PathOf(anItem.transform));
        theBoot.Step(2);
        Assert.Single(Get<TTGuiDeckItems>().GetDeckItemsSelected());
    }
}
