/*
 * Tests the drawing model on a freshly booted main scene. xUnit makes a new instance for each
 * fact, so each fact gets its own boot and data folder, and Dispose resets the engine afterwards.
 * Facts build layers with the same draw commands a stroke or the GUI sends. They then run frames
 * with PlayerHost.Step so that queued commands take effect before the asserts. Delete wraps a
 * delete command, RecordMove wraps a recording session, and AddTake adds an animation with chosen
 * key frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;
using static TestHelpers;

// The drawing model's jobs, driven as the GUI drives them: TTData setters and events and
// TTDataStore.AddDrawCommand, on the booted main scene; then the rules they rest on.
[Collection("Engine")]
public class ModelTests : IDisposable
{
    readonly TestBoot itsBoot;
    readonly TTData itsData;
    readonly TTDataStore itsStore;
    readonly TTSceneGraph itsSceneGraph;

    public ModelTests()
    {
        // This is a plain start with no welcome-screen setting changed. Three frames run before
        // the singletons are looked up.
        itsBoot = TestBoot.Start();
        itsBoot.Step(3);
        // These are cached for the whole fact; they belong to this fact's boot only.
        itsData = KGFAccessor.GetObject<TTData>();
        itsStore = KGFAccessor.GetObject<TTDataStore>();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
    }

    public void Dispose()
    {
        // Resets the engine and removes the data folder, so static state from this fact does not
        // reach the next one.
        itsBoot.Dispose();
    }

    /// <summary>
    /// Deletes a node through the store as a command. It is recursive by default, so the node's
    /// children go too. One frame then runs before returning.
    /// </summary>
    void Delete(TTSceneGraphNode theNode, bool theRecursive = true)
    {
        TTDrawCommandNodeDelete aDelete = new TTDrawCommandNodeDelete();
        aDelete.Init(new List<Guid> { theNode.GetID() }, theRecursive);
        itsStore.AddDrawCommand(aDelete);
        PlayerHost.Step();
    }

    // Moves the recording node, as the workspace does while recording, over a few frames.
    TTSceneGraphAnimation RecordMove(TTSceneGraphLayer theLayer)
    {
        Select(theLayer);
        itsData.SetRecordingAnimationStatus(TTData.eRecordingAnimationStatus.eRecording);
        // Six frames, each at least 20 ms apart, move the recording node to x = 1 through 6. The
        // take therefore ends at x 6, and its key times spread over real time.
        for (int i = 1; i <= 6; i++)
        {
            Thread.Sleep(20);
            theLayer.GetNodeRecording().SetPositionLocal(new Vector2(i, 0));
            PlayerHost.Step();
        }
        // The take is ended before the status returns to none. The layer's last animation is then
        // the new take, or null if no take was made.
        Locator.Resolve<IAnimationRecorder>().RecordAnimations(false);
        itsData.SetRecordingAnimationStatus(TTData.eRecordingAnimationStatus.eNone);
        PlayerHost.Step();
        return theLayer.GetNodeAnimations().GetAnimations().LastOrDefault();
    }

    [Fact]
    public void DrawingALineMakesALineNodeWithItsMesh()
    {
        TTSceneGraphLayer aLayer = LayerWithLine(thePoints: 8);
        TTSceneGraphLine aLine = Assert.Single(aLayer.GetLines());

        Assert.NotNull(aLine.GetFinalMesh());
        Assert.True(aLayer.GetVertexCount() > 0);
        Assert.NotNull(aLayer.GetBounds());
    }

    [Fact]
    public void NewLayerIsSelectedAndCanBeDeselected()
    {
        TTSceneGraphLayer aFirst = NewLayer();
        TTSceneGraphLayer aSecond = NewLayer();

        Assert.Equal(2, itsSceneGraph.GetSceneGraphLayers().Count);
        Assert.Equal(new[] { aSecond }, itsSceneGraph.GetSceneGraphRootNodesSelected());
        // Select deselects first, so afterwards exactly these two layers are selected.
        Select(aFirst, aSecond);
        Assert.Equal(2, itsSceneGraph.GetSceneGraphRootLayersSelected().Count);
        itsSceneGraph.DeselectNodesSelected();
        Assert.Empty(itsSceneGraph.GetSceneGraphNodesSelected());
    }

    [Fact]
    public void DeleteRemovesTheLayerAndItsTree()
    {
        TTSceneGraphLayer aLayer = LayerWithLine(thePoints: 4);
        TTSceneGraphLine aLine = aLayer.GetLines().Single();
        List<Guid> aDestroyed = new List<Guid>();
        // Collects the ids of destroyed layers. Only the layer's id is expected here, not the id
        // of its line.
        itsSceneGraph.EventNodeDestroyedLayer += aDestroyed.Add;

        Delete(aLayer);

        Assert.Equal(new[] { aLayer.GetID() }, aDestroyed);
        Assert.False(itsSceneGraph.HasSceneGraphNode(aLayer.GetID()));
        Assert.False(itsSceneGraph.HasSceneGraphNode(aLine.GetID()));
        Assert.DoesNotContain(aLayer, itsSceneGraph.GetSceneGraphRootNodes());
    }

    [Fact]
    public void FreezeTogglesTheSelection()
    {
        TTSceneGraphLayer aLayer = NewLayer();
        Select(aLayer);
        int aChanges = 0;
        itsSceneGraph.EventFreezingChanged += () => aChanges++;

        // Each call flips the freeze of the selection. Each flip raises EventFreezingChanged once,
        // so two calls give two changes.
        itsData.FreezeSelection();
        Assert.True(itsSceneGraph.GetNodeIsFreezed(aLayer));
        itsData.FreezeSelection();

        Assert.False(itsSceneGraph.GetNodeIsFreezed(aLayer));
        Assert.Equal(2, aChanges);
    }

    [Fact]
    public void ALockFromAPeerLocksTheTreeUntilReleased()
    {
        TTSceneGraphLayer aLayer = LayerWithLine(thePoints: 4);
        TTSceneGraphLine aLine = aLayer.GetLines().Single();
        List<TTSceneGraphNode> aUnlocked = null;
        itsSceneGraph.EventNodesFullyUnlocked += theNodes => aUnlocked = theNodes;
        TTNetworkClient aClient = KGFAccessor.GetObject<TTNetworkClient>();

        // A lock message from another network id, holding the layer's id. The check is made on the
        // line, so the lock covers the layer's children.
        TTNetworkMessageNodeLock aLock = new TTNetworkMessageNodeLock();
        aLock.itsNetworkID = "peer";
        aLock.itsNodeIDs = new List<Guid> { aLayer.GetID() };
        aClient.EventReceivedMessageNodeLock(aLock);
        Assert.True(itsSceneGraph.GetNodeIsLocked(aLine));

        // The same peer then sends an empty list. This releases what it held, and the unlock event
        // names the layer.
        aLock.itsNodeIDs = new List<Guid>();
        aClient.EventReceivedMessageNodeLock(aLock);
        Assert.False(itsSceneGraph.GetNodeIsLocked(aLayer));
        Assert.Contains(aLayer, aUnlocked);
    }

    [Fact]
    public void PointCountLimitsTheVisiblePoints()
    {
        TTSceneGraphLayer aLayer = LayerWithLine(thePoints: 10);
        TTSceneGraphLine aLine = aLayer.GetLines().Single();

        // With 10 points and a count of 4, only 4 points render and the layer reports hidden
        // points.
        KGFAccessor.GetObject<TTSceneGraphLayerManager>().SetLayerPointCount(aLayer.GetID(), 4);

        Assert.Equal(4, aLine.GetPointCountToRender());
        Assert.True(aLayer.GetHasHiddenPoints());
    }

    [Fact]
    public void ARecordedMovementPlaysAndIsControlled()
    {
        TTSceneGraphLayer aLayer = LayerWithLine(thePoints: 4);
        TTSceneGraphAnimation aAnimation = RecordMove(aLayer);
        TTSceneGraphAnimations aNode = aLayer.GetNodeAnimations();
        Assert.NotNull(aAnimation);
        // The recording node was moved to x 6, yet it reads zero once recording has ended.
        Assert.Equal(Vector2.zero, aLayer.GetNodeRecording().GetPositionLocal());

        itsData.SetAnimationPause(aLayer.GetID());
        Assert.True(aNode.GetIsPaused() && aAnimation.GetIsPaused());
        itsData.SetAnimationContinue(aLayer.GetID());
        Assert.False(aAnimation.GetIsPaused());

        // The node's speed shows up in the take's total speed.
        itsData.SetNodeAnimationSpeed(aLayer.GetID(), 2f);
        Assert.Equal(2f, aAnimation.GetAnimationSpeedTotal());

        itsData.SetAnimationManualControlEnable(aLayer.GetID());
        Assert.True(aAnimation.GetManualControlEnabled());
        // Under manual control, time does not advance: 20 ms and two frames later the current time
        // is unchanged.
        float aTime = aAnimation.GetAnimationTimeCurrent();
        Thread.Sleep(20);
        PlayerHost.Step(2);
        Assert.Equal(aTime, aAnimation.GetAnimationTimeCurrent());
        itsData.SetAnimationManualControlDisable(aLayer.GetID());

        itsData.SetNodeAnimationOffset(aLayer.GetID(), 0.05f);
        Assert.Equal(0.05f, aAnimation.GetAnimationTimeOffset(), 3);

        itsData.SetNodeLinearAnimationStrength(aLayer.GetID(), 0.5f);
        Assert.Equal(0.5f, aAnimation.GetLinearAnimationStrength());
    }

    [Fact]
    public void DeleteLastAnimationRemovesTheNewestOnly()
    {
        TTSceneGraphLayer aLayer = LayerWithLine(thePoints: 4);
        TTSceneGraphAnimation aFirst = RecordMove(aLayer);
        // Two takes on the same layer; the second is last in the list.
        TTSceneGraphAnimation aSecond = RecordMove(aLayer);
        Assert.Equal(2, aLayer.GetNodeAnimations().GetAnimations().Count);

        Select(aLayer);
        Locator.Resolve<IAnimationRecorder>().DeleteLastAnimation();

        Assert.Equal(new[] { aFirst }, aLayer.GetNodeAnimations().GetAnimations());
        Assert.False(itsSceneGraph.HasSceneGraphNode(aSecond.GetID()));
        // After the delete, the animations node hangs under the newest remaining take, which here
        // is the first.
        Assert.Same(aFirst, aLayer.GetNodeAnimations().GetParent());
    }

    // A peer's or a deck's take may hold fewer keys than the recorder writes.
    [Fact]
    public void ShortTakesPlayAndAreDeleted()
    {
        TTSceneGraphLayer aLayer = LayerWithLine(thePoints: 4);
        // The last key is at 0.5, yet the take's length reads back as 1.
        AddTake(aLayer, TTAnimation.eAnimationType.eLinearTransformRotation, new TTKeyFrame(0f, new Vector2(1, 0), Quaternion.identity, 1, 0, 1),
            new TTKeyFrame(0.5f, new Vector2(1, 0), Quaternion.Euler(0, 0, 90), 1, 0, 1));
        Assert.Equal(1f, aLayer.GetNodeAnimations().GetAnimations().Last().GetAnimationLength());
        // This take has a single key. It is deleted first, then the two-key take.
        AddTake(aLayer, TTAnimation.eAnimationType.eTransform, new TTKeyFrame(0.5f, new Vector2(2, 0), Quaternion.identity, 1, 0, 1));
        Assert.Equal(2, aLayer.GetNodeAnimations().GetAnimations().Count);

        Select(aLayer);
        Locator.Resolve<IAnimationRecorder>().DeleteLastAnimation();
        Locator.Resolve<IAnimationRecorder>().DeleteLastAnimation();

        Assert.Empty(aLayer.GetNodeAnimations().GetAnimations());
    }

    /// <summary>
    /// Adds a take directly through an animation-add command. It carries the given keys, one
    /// animation type, and a local speed and linear strength of 1.
    /// </summary>
    void AddTake(TTSceneGraphLayer theLayer, TTAnimation.eAnimationType theType, params TTKeyFrame[] theKeys)
    {
        TTDrawCommandAnimationAdd aCommand = new TTDrawCommandAnimationAdd();
        aCommand.SetNodeID(theLayer.GetID());
        aCommand.itsAnimationID = Guid.NewGuid();
        aCommand.itsKeyFrames = theKeys;
        aCommand.itsAnimationTypes = new List<TTAnimation.eAnimationType> { theType };
        aCommand.itsAnimationSpeedLocal = 1;
        aCommand.itsLinearAnimationStrength = 1;
        itsStore.AddDrawCommand(aCommand);
        PlayerHost.Step();
    }

    [Fact]
    public void AChosenImageMakesAnImageNode()
    {
        // The texture is 4x2, so the image mesh is expected to be wider than it is tall.
        Texture2D aPicture = new Texture2D(4, 2);
        byte[] aPng = aPicture.EncodeToPNG();

        TTController.EventImageChosen(aPng);
        PlayerHost.Step();

        TTSceneGraphImage aImage = itsSceneGraph.GetSceneGraphImages().Values.Single();
        Assert.Equal(4, aImage.GetTexture().width);
        Assert.True(aImage.GetMesh().bounds.size.x > aImage.GetMesh().bounds.size.y);
        // The image gets a layer as its root node.
        Assert.IsType<TTSceneGraphLayer>(aImage.GetRootNode());
    }

    [Fact]
    public void AViewportCommandMakesAViewportWithItsCamera()
    {
        int aBefore = itsSceneGraph.GetSceneGraphViewports().Count;
        TTDrawCommandNodeCreateViewport aCommand = new TTDrawCommandNodeCreateViewport();
        // The display is itsDisplayIDNone, yet the new viewport is still the one the viewport
        // manager reports as main.
        aCommand.Init(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Vector3.zero, 1f, Quaternion.identity, 0, 1f, 1f, 1280, 16f / 9f, 0, 0, TTSceneGraphViewportManager.itsDisplayIDNone);

        itsStore.AddDrawCommand(aCommand);
        PlayerHost.Step();

        TTSceneGraphViewport aViewport = itsSceneGraph.GetSceneGraphViewport(aCommand.GetNodeID());
        Assert.Equal(aBefore + 1, itsSceneGraph.GetSceneGraphViewports().Count);
        Assert.NotNull(aViewport.GetViewportCamera().GetCamera());
        Assert.Same(aViewport, Locator.Resolve<IViewportManager>().GetMainViewport());
    }

    [Fact]
    public void RedistributionSpreadsTheRootDepths()
    {
        for (int i = 0; i < 4; i++)
        {
            NewLayer();
        }

        // Redistribute must give the four new layers distinct depths, all from 0 to 1.
        Locator.Resolve<INodeDepthManager>().Redistribute();

        List<float> aDepths = itsSceneGraph.GetSceneGraphRootLayers().Select(aLayer => aLayer.GetDepth()).ToList();
        Assert.Equal(aDepths.Count, aDepths.Distinct().Count());
        Assert.All(aDepths, aDepth => Assert.InRange(aDepth, 0f, 1f));
    }

    [Fact]
    public void ANodeMovedPastTheEdgeWrapsAround()
    {
        TTSceneGraphLayer aLayer = LayerWithLine(thePoints: 4);
        aLayer.CalculateBounds();
        float aHalfWidth = KGFAccessor.GetObject<TTUniverse>().WorldSize.x * 0.5f;

        // With world width W, the position is 0.8 W. Wrapping by one width gives -0.2 W, which
        // lies inside the asserted range of ±0.55 W.
        aLayer.SetPositionGlobal(new Vector2(aHalfWidth * 1.6f, 0));

        // One step moves the footprint back by a whole world width.
        Assert.InRange(aLayer.GetBounds().Value.center.x, -aHalfWidth * 1.1f, aHalfWidth * 1.1f);
    }

    [Fact]
    public void TheRecorderKeysTheMovementFromItsStart()
    {
        TTSceneGraphLayer aLayer = LayerWithLine(thePoints: 4);

        TTSceneGraphAnimation aAnimation = RecordMove(aLayer);
        // The take is stored as the layer's only animation-add command.
        TTDrawCommandAnimationAdd aCommand = itsStore.GetNodeDrawCommands(aLayer.GetID()).OfType<TTDrawCommandAnimationAdd>().Single();

        // At least three keys are expected: the start key and the keys of the moves.
        Assert.True(aCommand.itsKeyFrames.Length >= 3);
        TTAnimationKeyFrame aFirst = (TTAnimationKeyFrame)aCommand.itsKeyFrames[0];
        TTAnimationKeyFrame aLast = (TTAnimationKeyFrame)aCommand.itsKeyFrames[aCommand.itsKeyFrames.Length - 1];
        // The first key is at time 0 and position zero, where the layer was before the first move.
        // The last key is at x 6, and the take's length equals the last key's time.
        Assert.Equal(0f, aFirst.GetTime());
        Assert.Equal(Vector2.zero, aFirst.itsPosition);
        Assert.Equal(6f, aLast.itsPosition.x, 3);
        Assert.Contains(TTAnimation.eAnimationType.eTransform, aCommand.itsAnimationTypes);
        Assert.Equal(aLast.GetTime(), aAnimation.GetAnimationLength());
    }
}
