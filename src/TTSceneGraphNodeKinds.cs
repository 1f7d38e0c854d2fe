/*
 * Defines the animation kinds and four node types built on TTSceneGraphNode.
 * TTSceneGraphAnimations holds a node's content and keeps a chain of TTSceneGraphAnimation nodes
 * between the recording node and itself: AddAnimation inserts the newest at the top and
 * RemoveAnimation unwinds it. Settings such as pause, manual control, offset and strength are
 * forwarded to every animation in the list. Its bounds are cached in its own local space, so world
 * boxes follow its current pose without remeasuring. TTSceneGraphEmpty caches its bounds behind a
 * dirty flag, TTSceneGraphImage builds an aspect-correct quad, and TTSceneGraphCamera drives a
 * Unity camera from its node's pose and scale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class TTAnimation
{
    public enum eAnimationType
    {
        eAlpha,
        /// <summary>
        /// eDepth is the type that makes AddAnimation call MarkDepthDirty and that
        /// GetDepthAnimationsAttached looks for.
        /// </summary>
        eDepth,
        eTransform,
        eLinearTransformRotation,
        eLinearTransformHorizontal,
        eLinearTransformVertical,
        eLinearTransformScale
    }
}

/// <summary>
/// Holds a node's content. Each added animation is inserted between the recording node and this
/// node, newest on top, so the content follows every animation and the recording node above them.
/// </summary>
public class TTSceneGraphAnimations : TTSceneGraphNode
{
    /// <summary>
    /// Set from the constructor and returned by GetNodeID; it is separate from this node's own ID.
    /// </summary>
    Guid itsOwnerID;
    List<TTSceneGraphAnimation> itsAnimations = new List<TTSceneGraphAnimation>();
    /// <summary>
    /// Set to the newest animation's paused flag by AddAnimation, or to the SetPaused value.
    /// </summary>
    bool itsPaused;
    bool itsManualControlEnabled;
    float itsLinearAnimationStrength = 1;
    // Content box in this node's space, so animation poses move it without a recount.
    Bounds? itsLocalBounds;
    /// <summary>
    /// Incremented by every CalculateBounds call, even when no bounds were found.
    /// </summary>
    int itsBoundsVersion;

    public TTSceneGraphAnimations(Guid theNodeID, Guid theOwnerID, string theName, TTSceneGraph theSceneGraph, TTUniverse theUniverse)
        : base(theNodeID, false, theName, false, theSceneGraph, theUniverse)
    {
        itsOwnerID = theOwnerID;
    }

    public Guid GetNodeID() { return itsOwnerID; }
    public List<TTSceneGraphAnimation> GetAnimations() { return itsAnimations; }
    public bool GetIsPaused() { return itsPaused; }
    public bool GetManualControlEnabled() { return itsManualControlEnabled; }
    public float GetLinearAnimationStrength() { return itsLinearAnimationStrength; }
    public int GetBoundsVersion() { return itsBoundsVersion; }

    public TTSceneGraphAnimation AddAnimation(Guid theAnimationID, TTSceneGraphNode theNode, TTAnimationKeyFrameBase[] theKeyFrames,
        List<TTAnimation.eAnimationType> theAnimationTypes, float theSpeed, float theLinearAnimationStrength,
        float theAnimationCreateTime, float theAnimationTimeOffset, bool theIsPaused)
    {
        TTSceneGraphAnimation aAnimation = new TTSceneGraphAnimation(theAnimationID, "animation", itsSceneGraph, itsUniverse, theNode,
            theKeyFrames, theAnimationTypes, theSpeed, theLinearAnimationStrength);
        // With recording R above this node N, the first call puts A1 under R and N under A1; the
        // second climbs from A1 to R and gives R, A2, A1, N.
        TTSceneGraphNode aTop = GetParent();
        // The newest animation sits right under the recording node, whose motion it replays.
        while (aTop is TTSceneGraphAnimation)
        {
            aTop = aTop.GetParent();
        }
        // Expects this node to sit under a parent whose climb ends at a child that is either an
        // animation or this node.
        TTSceneGraphNode aBelow = aTop.GetChildNodes().Find(aChild => aChild is TTSceneGraphAnimation || aChild == this);
        aAnimation.SetParent(aTop);
        // The new level starts with no offset of its own.
        aAnimation.SetTransformToIdentity();
        aBelow.SetParent(aAnimation);
        itsAnimations.Add(aAnimation);
        if (theAnimationTypes.Contains(TTAnimation.eAnimationType.eDepth))
        {
            // Only depth animations can change the depth order, so other types leave it untouched.
            itsSceneGraph.MarkDepthDirty();
        }
        aAnimation.StartAnimation(theAnimationCreateTime, theAnimationTimeOffset, theIsPaused);
        // Earlier animations keep their own paused state; only this flag follows the newest.
        itsPaused = theIsPaused;
        return aAnimation;
    }

    /// <summary>
    /// Removes the newest animation; its children move up to its parent with their local pose. A
    /// group keeps its animations on its own node too, so the group flag needs nothing more.
    /// </summary>
    public void RemoveAnimation(bool theIsGroup)
    {
        if (itsAnimations.Count == 0)
        {
            return;
        }
        // The newest animation is the last in the list and the top of the chain, so its child, the
        // next animation or this node, moves up to its parent.
        TTSceneGraphAnimation aAnimation = itsAnimations[itsAnimations.Count - 1];
        itsAnimations.RemoveAt(itsAnimations.Count - 1);
        TTSceneGraphNode aParent = aAnimation.GetParent();
        foreach (TTSceneGraphNode aChild in new List<TTSceneGraphNode>(aAnimation.GetChildNodes()))
        {
            // Pose is read before SetParent and written back after it, so each child keeps the
            // same local values under its new parent.
            Vector3 aPosition = aChild.GetTransform().localPosition;
            Quaternion aRotation = aChild.GetTransform().localRotation;
            Vector3 aScale = aChild.GetTransform().localScale;
            aChild.SetParent(aParent);
            aChild.GetTransform().localPosition = aPosition;
            aChild.GetTransform().localRotation = aRotation;
            aChild.GetTransform().localScale = aScale;
        }
        // The list is cleared before Destroy so the moved children are no longer listed under the
        // destroyed node.
        aAnimation.GetChildNodes().Clear();
        aAnimation.Destroy();
        // Local alpha is written again, and depth and transform are invalidated, so dependents
        // recompute for the shorter chain.
        SetAlphaLocal(GetAlphaLocal());
        itsSceneGraph.MarkDepthDirty();
        TransformGeneration++;
    }

    public void SetPaused(bool thePaused)
    {
        itsPaused = thePaused;
        foreach (TTSceneGraphAnimation aAnimation in itsAnimations)
        {
            aAnimation.SetPaused(thePaused);
        }
    }

    public void SetManualControlEnabled(bool theEnabled)
    {
        itsManualControlEnabled = theEnabled;
        foreach (TTSceneGraphAnimation aAnimation in itsAnimations)
        {
            // Each animation is switched on or off individually to match the node's new flag.
            if (theEnabled)
            {
                aAnimation.SetManualControlEnabled();
            }
            else
            {
                aAnimation.SetManualControlDisabled();
            }
        }
    }

    public void ModifyAnimationOffsetNormalized(float theDifference, float theLongestAnimationTime)
    {
        foreach (TTSceneGraphAnimation aAnimation in itsAnimations)
        {
            // The same difference and longest time go to every animation.
            aAnimation.ModifyAnimationOffsetNormalized(theDifference, theLongestAnimationTime);
        }
    }

    public void SetAnimationOffsetNormalized(float theOffset)
    {
        foreach (TTSceneGraphAnimation aAnimation in itsAnimations)
        {
            aAnimation.SetAnimationOffsetNormalized(theOffset);
        }
    }

    public void SetLinearAnimationStrength(float theStrength)
    {
        itsLinearAnimationStrength = theStrength;
        foreach (TTSceneGraphAnimation aAnimation in itsAnimations)
        {
            aAnimation.SetLinearAnimationStrength(theStrength);
        }
    }

    public bool GetDepthAnimationsAttached()
    {
        // True if any attached animation has the eDepth type.
        return itsAnimations.Exists(aAnimation => aAnimation.GetAnimationTypes().Contains(TTAnimation.eAnimationType.eDepth));
    }

    /// <summary>
    /// The depth that the animations add to their node.
    /// </summary>
    public override float GetDepth()
    {
        // Sum of all animations' depths: 0.5 and -0.2 give 0.3, and no animations give 0.
        float aDepth = 0;
        foreach (TTSceneGraphAnimation aAnimation in itsAnimations)
        {
            aDepth += aAnimation.GetDepth();
        }
        return aDepth;
    }

    public override Bounds? CalculateBounds()
    {
        Bounds? aWorld = base.CalculateBounds();
        // A missing world box also clears the local cache, so GetBounds then returns null.
        itsLocalBounds = null;
        if (aWorld.HasValue)
        {
            Matrix4x4 aToLocal = GetTransform().worldToLocalMatrix;
            // The box starts as a point and grows around all eight corners; a world box centred at
            // (2,0,0) with the node unrotated and unscaled at (1,0,0) gets local centre (1,0,0).
            Bounds aLocal = new Bounds(aToLocal.MultiplyPoint3x4(aWorld.Value.center), Vector3.zero);
            foreach (Vector3 aCorner in Corners(aWorld.Value))
            {
                aLocal.Encapsulate(aToLocal.MultiplyPoint3x4(aCorner));
            }
            itsLocalBounds = aLocal;
        }
        itsBoundsVersion++;
        return aWorld;
    }

    public override Bounds? GetBounds()
    {
        if (!itsLocalBounds.HasValue)
        {
            return null;
        }
        // Rebuilt from the cached local box with the current matrix, so a moved or animated node
        // needs no recount; the result has zero depth and its z taken from the node.
        GetWorldXYMinMax(GetTransform().localToWorldMatrix, out Vector2 aMin, out Vector2 aMax);
        Vector3 aCenter = (aMin + aMax) * 0.5f;
        aCenter.z = GetTransform().position.z;
        return new Bounds(aCenter, new Vector3(aMax.x - aMin.x, aMax.y - aMin.y, 0));
    }

    public void GetWorldXYMinMax(in Matrix4x4 theMatrix, out Vector2 theMin, out Vector2 theMax)
    {
        // Start values are the extreme floats, so the first corner always replaces them.
        theMin = new Vector2(float.MaxValue, float.MaxValue);
        theMax = new Vector2(float.MinValue, float.MinValue);
        if (!itsLocalBounds.HasValue)
        {
            // Without a local box, min and max both become the matrix's image of the origin.
            theMin = theMax = theMatrix.MultiplyPoint3x4(Vector3.zero);
            return;
        }
        foreach (Vector3 aCorner in Corners(itsLocalBounds.Value))
        {
            Vector2 aPoint = theMatrix.MultiplyPoint3x4(aCorner);
            theMin = Vector2.Min(theMin, aPoint);
            theMax = Vector2.Max(theMax, aPoint);
        }
    }

    static Vector3[] Corners(Bounds theBounds)
    {
        // Returns all eight combinations of min and max per axis.
        Vector3 aMin = theBounds.min;
        Vector3 aMax = theBounds.max;
        return new Vector3[]
        {
            new Vector3(aMin.x, aMin.y, aMin.z), new Vector3(aMax.x, aMin.y, aMin.z),
            new Vector3(aMin.x, aMax.y, aMin.z), new Vector3(aMax.x, aMax.y, aMin.z),
            new Vector3(aMin.x, aMin.y, aMax.z), new Vector3(aMax.x, aMin.y, aMax.z),
            new Vector3(aMin.x, aMax.y, aMax.z), new Vector3(aMax.x, aMax.y, aMax.z)
        };
    }

    public override void DrawGizmos()
    {
        base.DrawGizmos();
        foreach (TTSceneGraphAnimation aAnimation in itsAnimations)
        {
            // Each animation draws relative to this node's world position.
            aAnimation.DrawGizmos(GetTransform().position);
        }
    }
}

/// <summary>
/// Group node. Its children's content boxes are measured again only after a child moved in or
/// out; the group's own pose is applied on every read.
/// </summary>
public class TTSceneGraphEmpty : TTSceneGraphNode
{
    /// <summary>
    /// Starts true so the first GetBounds measures.
    /// </summary>
    bool itsBoundsDirty = true;

    public TTSceneGraphEmpty(Guid theNodeID, bool theIsFavourite, string theName, TTSceneGraph theSceneGraph, TTUniverse theUniverse)
        : base(theNodeID, theIsFavourite, theName, true, theSceneGraph, theUniverse)
    {
        itsIsImportantForDepth = true;
    }

    public void InvalidateBoundsCache()
    {
        itsBoundsDirty = true;
        // Ancestors are invalidated too, so enclosing groups remeasure.
        InvalidateParentBoundsCache();
    }

    public override Bounds? GetBounds()
    {
        if (itsBoundsDirty)
        {
            // The flag is cleared before CalculateBounds, so a nested GetBounds call during the
            // measurement won't start it again.
            itsBoundsDirty = false;
            CalculateBounds();
        }
        return base.GetBounds();
    }

    public override Vector3 GetBoundsCenter()
    {
        Bounds? aBounds = GetBounds();
        // Falls back to the node's position when there are no bounds.
        return aBounds.HasValue ? aBounds.Value.center : GetTransform().position;
    }

    public override Color GetGizmoColor()
    {
        return Color.yellow;
    }
}

/// <summary>
/// A picture on a quad whose sides follow the texture's aspect; one texture may be shared by
/// several images.
/// </summary>
public class TTSceneGraphImage : TTSceneGraphNode
{
    Texture2D itsTexture;
    string itsFileKey;
    Mesh itsMesh;
    MaterialPropertyBlock itsMaterialProperties = new MaterialPropertyBlock();
    /// <summary>
    /// Both blocks get the same texture and alpha, but SetMaterialColor changes only
    /// itsMaterialProperties, so this one keeps the starting values.
    /// </summary>
    MaterialPropertyBlock itsOriginalMaterialProperties = new MaterialPropertyBlock();

    public TTSceneGraphImage(Guid theNodeID, Texture2D theTexture, string theFileKey, TTSceneGraph theSceneGraph, TTUniverse theUniverse)
        : base(theNodeID, false, "image", false, theSceneGraph, theUniverse)
    {
        itsTexture = theTexture;
        itsFileKey = theFileKey;
        itsMesh = new Mesh();
        foreach (MaterialPropertyBlock aBlock in new[] { itsMaterialProperties, itsOriginalMaterialProperties })
        {
            aBlock.SetTexture("_MainTex", theTexture);
            aBlock.SetFloat("_Alpha", 1f);
        }
    }

    public Texture2D GetTexture() { return itsTexture; }
    public string GetFileKey() { return itsFileKey; }
    public Mesh GetMesh() { return itsMesh; }
    public MaterialPropertyBlock GetMaterialProperties() { return itsMaterialProperties; }
    public MaterialPropertyBlock GetOriginalMaterialProperties() { return itsOriginalMaterialProperties; }

    /// <summary>
    /// Builds the quad so that its longer side spans a quarter of the world's height.
    /// </summary>
    public void CalculateScaling()
    {
        // With a world height of 8 the side is 2; a 1920x1080 texture gives half sizes 1 and
        // 0.5625, a 1080x1920 one gives 0.5625 and 1.
        float aSide = itsUniverse.WorldSize.y * 0.25f;
        // A missing texture or zero height falls back to a square.
        float aAspect = itsTexture != null && itsTexture.height > 0 ? (float)itsTexture.width / itsTexture.height : 1f;
        float aHalfWidth = (aAspect >= 1 ? aSide : aSide * aAspect) * 0.5f;
        float aHalfHeight = (aAspect >= 1 ? aSide / aAspect : aSide) * 0.5f;
        itsMesh.vertices = new[]
        {
            new Vector3(-aHalfWidth, -aHalfHeight, 0), new Vector3(aHalfWidth, -aHalfHeight, 0),
            new Vector3(-aHalfWidth, aHalfHeight, 0), new Vector3(aHalfWidth, aHalfHeight, 0)
        };
        itsMesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        // Two triangles over the four corners, with UVs matching the vertex order.
        itsMesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        // Refreshes mesh bounds so CalculateBounds uses the new quad.
        itsMesh.RecalculateBounds();
    }

    public void SetMaterialColor(Color theColor)
    {
        itsMaterialProperties.SetColor("_Color", theColor);
        // The counter advances so anything comparing it notices the color change.
        ColorGeneration++;
    }

    public override Bounds? CalculateBounds()
    {
        // The mesh's local box is carried into world space through this node's transform.
        return Util.TransformBounds(GetTransform(), itsMesh.bounds);
    }

    public override Color GetGizmoColor()
    {
        return Color.blue;
    }
}

/// <summary>
/// Node for a viewport's camera: the Unity camera follows this node's pose and scale.
/// </summary>
public class TTSceneGraphCamera : TTSceneGraphNode
{
    Camera itsCamera;
    int itsCanvasWidth;
    float itsCanvasAspect;
    Color itsColor = Color.white;
    /// <summary>
    /// Called from DestroyStuff with this camera, before the base cleanup.
    /// </summary>
    public Action<TTSceneGraphCamera> OnDestroy;

    public TTSceneGraphCamera(Guid theNodeID, int theCanvasWidth, float theCanvasAspect, string theName, Camera theCamera, TTSceneGraph theSceneGraph, TTUniverse theUniverse)
        : base(theNodeID, false, theName, false, theSceneGraph, theUniverse)
    {
        itsCamera = theCamera;
        itsCanvasWidth = theCanvasWidth;
        itsCanvasAspect = theCanvasAspect;
    }

    public Camera GetCamera() { return itsCamera; }
    public Color GetColor() { return itsColor; }

    public void SetColor(Color theColor)
    {
        itsColor = theColor;
    }

    public void SetBackgroundColor(Color theColor)
    {
        if (itsCamera != null)
        {
            itsCamera.backgroundColor = theColor;
        }
    }

    public void ChangeCanvasSettings(int theCanvasWidth, float theCanvasAspect)
    {
        itsCanvasWidth = theCanvasWidth;
        itsCanvasAspect = theCanvasAspect;
        // Applies the new canvas settings to the camera right away.
        UpdateViewport();
    }

    public void UpdateViewport()
    {
        // Without a Unity camera nothing is updated.
        if (itsCamera == null)
        {
            return;
        }
        Vector3 aPosition = GetTransform().position;
        // Only X and Y follow the node; the camera keeps its own z.
        itsCamera.transform.position = new Vector3(aPosition.x, aPosition.y, itsCamera.transform.position.z);
        itsCamera.transform.rotation = GetTransform().rotation;
        itsCamera.aspect = itsCanvasAspect;
        // The absolute global scale is used, so a base size of 5 with scale -2 gives 10, never a
        // negative size.
        itsCamera.orthographicSize = TTSceneGraphCameraManager.CalculateOrthographicSize(itsCanvasAspect) * Mathf.Abs(GetScaleGlobal());
    }

    /// <summary>
    /// The view's corners in perimeter order: bottom left, bottom right, top right, top left.
    /// </summary>
    public Vector3[] GetCornersWorldSpace()
    {
        float aHalfHeight = TTSceneGraphCameraManager.CalculateOrthographicSize(itsCanvasAspect);
        // Half width is half height times aspect; 5 and 1.6 give 8, and the matrix then applies
        // the node's pose and scale.
        float aHalfWidth = aHalfHeight * itsCanvasAspect;
        Matrix4x4 aMatrix = GetTransform().localToWorldMatrix;
        return new[]
        {
            aMatrix.MultiplyPoint3x4(new Vector3(-aHalfWidth, -aHalfHeight, 0)),
            aMatrix.MultiplyPoint3x4(new Vector3(aHalfWidth, -aHalfHeight, 0)),
            aMatrix.MultiplyPoint3x4(new Vector3(aHalfWidth, aHalfHeight, 0)),
            aMatrix.MultiplyPoint3x4(new Vector3(-aHalfWidth, aHalfHeight, 0))
        };
    }

    public override Bounds? CalculateBounds()
    {
        Vector3[] aCorners = GetCornersWorldSpace();
        // Seeded at the first corner with zero size, then grown around all four.
        Bounds aBounds = new Bounds(aCorners[0], Vector3.zero);
        foreach (Vector3 aCorner in aCorners)
        {
            aBounds.Encapsulate(aCorner);
        }
        return aBounds;
    }

    protected override void DestroyStuff()
    {
        // Listeners are called while the node is still intact, before the base cleanup.
        OnDestroy?.Invoke(this);
        base.DestroyStuff();
    }
}
