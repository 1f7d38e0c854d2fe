using UnityEngine;
using Xunit;

// The gestures of more than one finger, through the typed input's held fingers (down and up).
[Collection("Engine")]
public class GestureTests
{
    const string kRecord = "Canvas/Inspectors/PanelAnimations/ButtonRecordAnimation";

    [Fact]
    public void TwoFingersOnRecordAndADragRecordALinearAnimation()
    {
        using TestBoot aBoot = TestBoot.StartReturning();
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        aBoot.SwitchToAnimationMode();

        aBoot.Send("down " + kRecord);
        aBoot.Send("down " + kRecord);
        aBoot.Send("drag Canvas/Workspace 900 500 1100 500 5");
        aBoot.Send("up " + kRecord);
        aBoot.Send("up " + kRecord);
        aBoot.Step(2);

        TTSceneGraphAnimation anAnimation = Assert.Single(aLayer.GetNodeAnimations().GetAnimations());
        Assert.Equal(new[] { TTAnimation.eAnimationType.eLinearTransformHorizontal }, anAnimation.GetAnimationTypes());
        // A linear take lasts one second and runs along the drag at an even pace.
        float aLength = (TTGuiWorkspaceTransform.ScreenToWorld(new Vector2(1100, 500)) - TTGuiWorkspaceTransform.ScreenToWorld(new Vector2(900, 500))).x;
        for (int i = 0; i < 3; i++)
        {
            aBoot.Send("wait 0.1");
            Assert.Equal(aLength * anAnimation.GetAnimationTimeCurrent(), anAnimation.GetPositionLocal().x, 0.05f * aLength);
            Assert.Equal(0f, anAnimation.GetPositionLocal().y, 3);
        }
    }

    [Fact]
    public void TwoFingersOnTheWorkspaceScaleAndTurnTheSelection()
    {
        using TestBoot aBoot = TestBoot.StartReturning();
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        aBoot.SwitchToAnimationMode();
        float aScale = aLayer.GetScaleGlobal();

        // One finger stays; the other moves from 200 px right of it to 200 right and 200 up: the
        // span between them grows by √2 and turns by 45°.
        aBoot.Send("down Canvas/Workspace 800 500");
        aBoot.Send("drag Canvas/Workspace 1000 500 1000 700 5");
        aBoot.Send("up Canvas/Workspace");

        Assert.Equal(aScale * Mathf.Sqrt(2f), aLayer.GetScaleGlobal(), 3);
        Assert.Equal(45f, aLayer.GetRotationGlobal().eulerAngles.z, 1);
    }

    [Fact]
    public void ALayerFlippedTwiceAndTurnedIsNotMirrored()
    {
        using TestBoot aBoot = TestBoot.StartReturning();
        TTSceneGraphLayer aLayer = aBoot.DrawLine();
        aBoot.SwitchToAnimationMode();
        // A turn of 135° and two flips leave a rotation whose euler y is just below 360.
        aBoot.Send("down Canvas/Workspace 800 500");
        aBoot.Send("drag Canvas/Workspace 1000 500 659 641 5");
        aBoot.Send("up Canvas/Workspace");
        TestHelpers.Select(aLayer);
        aBoot.Send("key Flip");
        aBoot.Send("key Flip");
        TestHelpers.Select(aLayer);
        aBoot.Send("down Canvas/Workspace 800 500");
        aBoot.Send("drag Canvas/Workspace 1000 500 1000 700 5");
        aBoot.Send("up Canvas/Workspace");

        Assert.Equal(0f, Mathf.DeltaAngle(0f, aLayer.GetTransform().localEulerAngles.y), 0);
    }
}
