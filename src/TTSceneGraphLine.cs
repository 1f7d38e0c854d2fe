using System.Collections.Generic;
using DoubleExponentialFilter;
using Velreno.LWRPRendering;
using UnityEngine;

/// <summary>
/// Represents a line consisting of points with position, color and thickness, as well as a mesh derived from those points. <br/>
/// Points are added to the scene graph node as the user creates the line in the app, line points cannot be changed after they are added.
/// </summary>
public class TTSceneGraphLine : TTSceneGraphNode
{
    /// <summary>
    /// Fields below are set once in the constructor; points, the interpolated list, the finished
    /// flag and the render count change over the stroke's life.
    /// </summary>
    private readonly TTSceneGraphLayer itsLayer;
    private readonly TTLineMeshHandler itsMeshHandler;
    private readonly MaterialPropertyBlock itsMaterialProperties;
    private readonly MaterialPropertyBlock itsOriginalMaterialProperties;
    private readonly TTData.eBrush itsBrush;
    private bool itsIsFinished;
    private readonly Shader itsShaderMaterialLine;
    private readonly Shader itsShaderMaterialAlphaMask;
    /// <summary>
    /// Sentinel for itsNumberOfPointsToRender meaning no limit; SetPointCountToRender passes
    /// whatever count it gets straight to the mesh handler.
    /// </summary>
    private const int DisplayAllPoints = -1;
    /// <summary>
    /// Only read by DrawGizmos; nothing shown here assigns it, so the white sphere sits at the zero
    /// vector.
    /// </summary>
    private Vector3 itsInterpolatedPoint;

    /// <summary>
    /// Only reserves list storage for a known point count, for example before loading; it does not
    /// limit how many points can be added.
    /// </summary>
    public void SetPointCapacity(int theCapacity)
    {
        itsPoints.Capacity = theCapacity;
    }

    // set 2 if you are creating local strokes, 5 for remote strokes
    private int itsNumberOfPointsToBeALine = 2;

    /// <summary>
    /// A list of points that were explicitly added, for rendering also look at itsPointsInterpolated.
    /// </summary>
    private List<TTLinePoint> itsPoints = new List<TTLinePoint>();

    /// <summary>
    /// This is a list of points that is used to create the mesh. <br />
    /// Each point explicitly added is represented by at least one other point to create a smooth line. <br/>
    /// If a curve is determined adaptively or if the first/ last point are duplicated,  additional points will be created. <br/>
    /// Every point added during smoothing of the curve is marked as an interpolated point and is usually sparser and smoother. <br/>
    /// Best used for rendering a final or "good looking" line.
    /// </summary>
    private List<TTLinePoint> itsPointsInterpolated = new List<TTLinePoint>();

    /// <summary>
    /// Starts as DisplayAllPoints, so Finish and FinishForBake draw the full line until
    /// SetPointCountToRender changes it.
    /// </summary>
    private int itsNumberOfPointsToRender = DisplayAllPoints;

    /// <summary>
    /// Smooths the velocity-based alpha across points so one fast or slow sample does not make the
    /// stroke flicker; it is only fed in simple mode.
    /// </summary>
    DoubleExponentialFilterFloat itsFilterAlpha = new DoubleExponentialFilterFloat(0.2f);

    /// <summary>
    /// Use the CreateLine method in the SceneGraphManager to create this SceneGraphNode
    /// </summary>
    /// <param name="theLayer"></param>
    /// <param name="theID"></param>
    /// <param name="theNormal"></param>
    /// <param name="theHasStartEnding"></param>
    /// <param name="theBrush"></param>
    /// <param name="theSceneGraph"></param>
    /// <param name="theUniverse"></param>
    /// <param name="theShaderMaterialLine"></param>
    /// <param name="theShaderMaterialAlphaMask"></param>
    public TTSceneGraphLine(TTSceneGraphLayer theLayer, System.Guid theID, Vector3 theNormal, bool theHasStartEnding,
        TTData.eBrush theBrush, TTSceneGraph theSceneGraph, TTUniverse theUniverse, Shader theShaderMaterialLine,
        Shader theShaderMaterialAlphaMask)
        : base(theID, false, "line", false, theSceneGraph, theUniverse)
    {
        // Both shaders are stored but not used by any code shown in this class.
        itsShaderMaterialLine = theShaderMaterialLine;
        itsShaderMaterialAlphaMask = theShaderMaterialAlphaMask;
        // Two property blocks: itsMaterialProperties gets the desaturated alpha and the colour,
        // while the original block keeps the global alpha only (see UpdateAlpha).
        itsMaterialProperties = new MaterialPropertyBlock();
        itsMaterialProperties.SetFloat("_Alpha", 1f);
        itsOriginalMaterialProperties = new MaterialPropertyBlock();
        itsOriginalMaterialProperties.SetFloat("_Alpha", 1f);
        // Eraser strokes get a recognisable GameObject name; other lines keep the name the base
        // class gives them.
        if (theBrush == TTData.eBrush.eEraser)
        {
            GetGameObject().name = "eraser_" + theID;
        }

        itsLayer = theLayer;
        itsBrush = theBrush;
        // The mesh handler must exist before SetMaterialColor runs and before any point is added;
        // the initial colour comes from the layer.
        itsMeshHandler = new TTLineMeshHandler(GetTransform(), theHasStartEnding);
        SetMaterialColor(itsLayer.GetColor());
    }

    public int GetVertexCount()
    {
        return itsMeshHandler.GetVertexCount();
    }

    public Mesh GetEndCapMesh()
    {
        return itsMeshHandler.GetMeshEndCap();
    }

    public Mesh GetStartCapMesh()
    {
        return itsMeshHandler.GetMeshStartCap();
    }
    public bool IsStartCapFilled()
    {
        return itsMeshHandler.IsStartCapFilled();
    }

    public List<Mesh> GetSubMeshes()
    {
        return itsMeshHandler.GetSubmeshes();
    }

    public Mesh GetFinalMesh()
    {
        return itsMeshHandler.GetMesh();
    }

    public TTSceneGraphLayer GetLayer()
    {
        return itsLayer;
    }

    public MaterialPropertyBlock GetMaterialProperties()
    {
        return itsMaterialProperties;
    }

    public MaterialPropertyBlock GetOriginalMaterialProperties()
    {
        return itsOriginalMaterialProperties;
    }

    public bool GetIsEraser()
    {
        return itsBrush == TTData.eBrush.eEraser;
    }

    public TTData.eBrush GetLineBrush()
    {
        return itsBrush;
    }

    /// <summary>
    /// Sets the depth (z) for all points of this stroke, used when a line is loaded from a file and the depth mode changed. <br />
    /// Normally sets a depth per stroke, but if each line needs a separate depth this method could be expanded.
    /// </summary>
    /// <param name="theDepth"></param>
    public void SetPointDepth(float theDepth)
    {
        itsDepth = theDepth;
    }

    public void SetMaterialColor(Color theColor)
    {
        itsMaterialProperties.SetColor("_Color", theColor);
        // Raising the shared counter marks that some node's colour changed, so anything watching
        // ColorGeneration can refresh.
        TTSceneGraphNode.ColorGeneration = TTSceneGraphNode.ColorGeneration +1;
    }

    /// <summary>
    /// Adds a point to the scene graph node, each point can only be added once
    /// </summary>
    /// <param name="thePoint"></param>
    /// <param name="theColor"></param>
    /// <param name="theThickness"></param>
    /// <param name="theTimeStamp"></param>
    /// <param name="theSimpleMode"></param>
    /// <param name="theLoadingMode"></param>
    public void AddPoint(Vector3 thePoint, Color theColor, float theThickness, float theTimeStamp, bool theSimpleMode = false, bool theLoadingMode = false)
    {
        Vector3 p = thePoint;

        //we manually set the depth, because negative depths can break our pipeline, because then the scene
        //bounding box becomes negative
        p.z = itsDepth;

        //eraser strokes have their own depth to make sure they are shown above all other strokes
        if (GetIsEraser() == false)
        {
            //otherwise for all strokes depth is increased for each point added, so the lines are drawn in the right order
            itsDepth -= TTDataStoreNodeDepthManager.itsPointThickness;
        }

        // The incoming colour is treated as HSL and converted, so the points always store RGB.
        Color aRGBColor = KGFUtility.HSL_to_RGB(theColor);
        // Velocity-based alpha only starts once more than three points exist, and it is measured
        // between the two points added before this one, so it runs one point behind.
        if (itsPoints.Count > 3 && theSimpleMode)
        {
            float theAlpha = AdaptColorByVelocity(itsPoints[itsPoints.Count - 2], itsPoints[itsPoints.Count - 1]);
            itsFilterAlpha.observe(theAlpha);
            aRGBColor.a *= itsFilterAlpha.predict();
        }

        
        // Build the point after depth and alpha are set; a point's position and colour never
        // change once stored.
        TTLinePoint lp = new TTLinePoint(p, aRGBColor, theThickness, theTimeStamp, false);
        itsPoints.Add(lp);

        int theCount = itsPoints.Count;

        //if we exceed the number of points needed to draw a line, set this node to be a line
        if (theCount == itsNumberOfPointsToBeALine)
        {
            // Checks equality rather than >=, so SetIsLine runs exactly once, when the count
            // reaches the threshold (2 by default).
            itsMeshHandler.SetIsLine(true, theLoadingMode);
        }

        //only generate the mesh while we are live, it will be generated in the end after loading from file.
        //also only generate the mesh if we have two points so lines created from one point wont be considered lines
        if (theLoadingMode == false)
        {
            //we add the first 2 points we get manually
            if (theCount <= 2)
            {
                // The first two raw points go straight into the interpolated list as real points,
                // because a Catmull-Rom segment needs four control points.
                AddPointInterpolated(itsPoints[theCount - 1], false, true);
            }

            //Once we have more than 2 points, we start interpolating, adaptively when the line gets a kink in it.
            if (theCount >= 4)
            {
                // Compares the direction of the first segment in the 4-point window with the last
                // one; a sharper turn gives more samples.
                Vector3 d1 = itsPoints[theCount - 4].itsPosition - itsPoints[theCount - 3].itsPosition;
                Vector3 d2 = itsPoints[theCount - 2].itsPosition - itsPoints[theCount - 1].itsPosition;

                //take an angle of 10° as a base, the angle further interpolates this line
                int theAdaptiveFactor = (int)(Vector3.Angle(d1, d2) / 10f);
                // Angles under 10° would give zero samples, so at least one point is always added
                // for the middle segment. Example: 35° gives 3 samples at t = 1/3, 2/3 and 1.
                if (theAdaptiveFactor == 0)
                {
                    theAdaptiveFactor = 1;
                }

                // Samples the segment between points count-3 and count-2; the third raw point is
                // never added on its own, and the final sample at t = 1 lands on point count-2.
                for (var theIndex = 1; theIndex < theAdaptiveFactor + 1; theIndex++)
                {
                    TTLinePoint thePointSmooth = CatmullPointOnCurve(itsPoints[theCount - 4], itsPoints[theCount - 3], itsPoints[theCount - 2], itsPoints[theCount - 1],
                        (1.0f / theAdaptiveFactor) * theIndex);

                    // Only the t = 1 sample lies on a real input point, so only it is marked as
                    // not interpolated; this matches the blue and green gizmo colours.
                    if (theIndex == theAdaptiveFactor)
                    {
                        AddPointInterpolated(thePointSmooth, false, true);
                    }
                    else
                    {
                        AddPointInterpolated(thePointSmooth, true, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps drawing speed to alpha: slow strokes are opaque and fast ones fade, clamped to 0.2–1.0.
    /// Example: 600 units in 1 time unit gives 1 - 0.6 = 0.4.
    /// </summary>
    internal static float AdaptColorByVelocity(TTLinePoint theLinePointPrevious, TTLinePoint theLinePointCurrent)
    {
        // Equal timestamps make the time zero, so the division gives infinity, which clamps to
        // 0.2; zero distance counts as zero speed.
        float theDeltaTime = Mathf.Abs(theLinePointPrevious.itsTimeStamp - theLinePointCurrent.itsTimeStamp);
        float theDistance = Vector3.Distance(theLinePointPrevious.itsPosition, theLinePointCurrent.itsPosition);

        //alpha = velocity   v=s/t
        float alpha = theDistance > 0f ? theDistance / theDeltaTime : 0f;

        //maximum Speed from tuning, everything over this results in an alpha of 1.0f
        float theMaxSpeed = 1000.0f; 

        //normalize between 0 and 1
        float theAlphaThickness = alpha / theMaxSpeed;

        //invert, so velocity of 0 means alpha 1.0 and vice versa
        theAlphaThickness = 1.0f - theAlphaThickness;

        //clamp to values from 0.2 to 1.0
        //normal thickness - max. thickness
        const float theMinimumAlpha = 0.2f;
        const float theMaximumAlpha = 1.0f;

        // Speeds of 800 or more all end at the 0.2 minimum.
        float resultingAlpha = Mathf.Clamp(theAlphaThickness, theMinimumAlpha, theMaximumAlpha);

        return resultingAlpha;
    }

    /// <summary>
    /// Adds a point to the list of interpolated points and optionally rebuilds the line meshes.
    /// </summary>
    /// <param name="theLinePoint"></param>
    /// <param name="theIsInterpolated"></param>
    /// <param name="theRebuildMesh"></param>
    private void AddPointInterpolated(TTLinePoint theLinePoint, bool theIsInterpolated, bool theRebuildMesh)
    {
        // The point is a struct, so the flag is set on this copy before it is stored.
        theLinePoint.itsIsInterPolated = theIsInterpolated;
        itsPointsInterpolated.Add(theLinePoint);
        // Vertices are computed only for the newest point, and for the first one when count is 2;
        // earlier points keep their existing vertices.
        CalculateVerticesForPoint(ref itsPointsInterpolated, itsPointsInterpolated.Count);

        int theCount = itsPointsInterpolated.Count;
        // The submeshes are rebuilt after every point, so live drawing cost grows with stroke
        // length.
        if (theCount >= itsNumberOfPointsToBeALine && theRebuildMesh)
        {
            itsMeshHandler.RebuildLineSubMeshes(itsPointsInterpolated);
        }
    }

    /// <summary>
    /// thePointCount is a 1-based count: it names the newest point whose vertices must
    /// be computed, using the point before it.
    /// </summary>
    internal static void CalculateVerticesForPoint(ref List<TTLinePoint> theLinePoints, int thePointCount, float theThicknessfactor = 1.0f)
    {
        // A single point has no direction, so both vertices sit on the point itself, giving zero
        // width until a second point arrives.
        if (thePointCount == 1)
        {
            TTLinePoint tempPoint = theLinePoints[0];
            tempPoint.itsVertex1 = tempPoint.itsPosition;
            tempPoint.itsVertex2 = tempPoint.itsPosition;
            theLinePoints[0] = tempPoint;
        }

        // At two points the first point's vertices are also recomputed, now that a direction
        // exists.
        if (thePointCount == 2)
        {
            TTLinePoint tempPoint = theLinePoints[0];
            // Passes the point as both this and current, so e is zero and only the incoming
            // direction d sets the width direction.
            CalculateVerticesForPoint(ref tempPoint, theLinePoints[0], theLinePoints[1], theThicknessfactor);
            theLinePoints[0] = tempPoint;

            tempPoint = theLinePoints[1];
            CalculateVerticesForPoint(ref tempPoint, theLinePoints[0], theLinePoints[1], theThicknessfactor);
            theLinePoints[1] = tempPoint;
        }

        // The third point only uses the segment from point 2. Counts 3 and 4+ behave the same; the
        // early return just skips the later check.
        if (thePointCount == 3)
        {
            TTLinePoint tempPoint = theLinePoints[2];
            CalculateVerticesForPoint(ref tempPoint, theLinePoints[1], theLinePoints[2], theThicknessfactor);
            theLinePoints[2] = tempPoint;
            return;
        }
        if (thePointCount >= 4)
        {
            TTLinePoint tempPoint = theLinePoints[thePointCount - 1];
            CalculateVerticesForPoint(ref tempPoint, theLinePoints[thePointCount - 2], theLinePoints[thePointCount - 1], theThicknessfactor);
            theLinePoints[thePointCount - 1] = tempPoint;
        }
    }

    /// <summary>
    /// The offset direction is perpendicular, in the XY plane, to the sum of the incoming and
    /// outgoing unit directions, so a corner gets a mitered edge. If both are zero (for example
    /// repeated positions), perp stays zero and the point has no width.
    /// </summary>
    private static void CalculateVerticesForPoint(ref TTLinePoint thePoint, TTLinePoint thePreviousPoint, TTLinePoint theCurrentPoint, float theThicknessfactor = 1.0f)
    {
        Vector3 d = (thePoint.itsPosition - thePreviousPoint.itsPosition);
        Vector3 e = (theCurrentPoint.itsPosition - thePoint.itsPosition);
        Vector3 perp = Vector3.Cross(d.normalized + e.normalized, new Vector3(0, 0, 1));
        perp.Normalize();

        // Vertices sit half the thickness on each side, scaled by the factor. Example: thickness 4
        // and factor 1 gives ±2 along perp.
        thePoint.itsVertex1 = thePoint.itsPosition + perp * (thePoint.itsThickness / 2) * theThicknessfactor;
        thePoint.itsVertex2 = thePoint.itsPosition - perp * (thePoint.itsThickness / 2) * theThicknessfactor;
    }

    /// <summary>
    /// Recomputes every point in order; each pass depends on the vertices already set for the point
    /// before it.
    /// </summary>
    internal static void CalculateVerticesForPoints(ref List<TTLinePoint> theLinePoints, float theThicknessfactor = 1.0f)
    {
        for (int i = 0; i < theLinePoints.Count; i++)
        {
            CalculateVerticesForPoint(ref theLinePoints, i + 1, theThicknessfactor);
        }
    }

    protected override void DestroyStuff()
    {
        // Base teardown runs first, then the handler's meshes are freed.
        base.DestroyStuff();

        // destroy meshes
        itsMeshHandler.DestroyAllMeshes();
    }

    /// <summary>
    /// Builds the final mesh. <br/>
    /// No further points can be added after this process. <br />
    /// Any line created from one point only will destroy itself. <br />
    /// Meshes and materials are using material property blocks, meaning they can still be changed after creation and finishing.
    /// </summary>
    public void Finish(bool theRefinish)
    {
        //if we have a final mesh, and do not force a refinish, return early
        if (itsMeshHandler.HasFinalMesh() && !theRefinish)
        {
            // Already has a mesh and no refinish was asked for, so it is only marked finished and
            // the mesh is not rebuilt.
            itsIsFinished = true;
            return;
        }

        //A strokes needs at least 2 points to be actual mesh otherwise it will destroy itself.
        //handle "1 point line" as a special case, so we draw a dot instead.
        if (itsPoints.Count == 1)
        {
            // A single point is meshed from the raw list, so it is drawn as a dot rather than
            // destroyed.
            itsMeshHandler.FinishMesh(itsPoints, itsNumberOfPointsToRender);
            itsIsFinished = true;
            itsLayer.CalculateBounds();
            return;
        }

        // With the default threshold of 2, only a zero-point line reaches Destroy below; a higher
        // threshold also destroys short strokes.
        if (itsPoints.Count >= itsNumberOfPointsToBeALine)
        {
            // The final mesh is rebuilt from the raw points with a full Catmull-Rom pass,
            // replacing the live incremental samples.
            itsPointsInterpolated.Clear();
            CatmullRom(itsPoints);
            itsMeshHandler.FinishMesh(itsPointsInterpolated, itsNumberOfPointsToRender);
            itsIsFinished = true;

            //update the bounds for the layer. Needed because the eraser tool needs bounds to detect intersections
            itsLayer.CalculateBounds();
            return;
        }

        //if there are not enough points, destroy this line
        Destroy();
    }

    /// <summary>
    /// Builds the data necessary for baking this line to a baked meshor static post. <br />
    /// See also Finish() which builds the live - interpolated mesh.
    /// </summary>
    public void FinishForBake()
    {
        //handle "1 point line" as a special case, so we calculate the start cap to draw a dot instead.
        if (itsPoints.Count == 1)
        {
            // Unlike Finish, baking never destroys the line and never sets itsIsFinished; too few
            // points just leave no bake data.
            itsMeshHandler.CalculateForBake(itsPoints, itsNumberOfPointsToRender);
            return;
        }

        if (itsPoints.Count >= itsNumberOfPointsToBeALine)
        {
            itsPointsInterpolated.Clear();
            CatmullRom(itsPoints);
            itsMeshHandler.CalculateForBake(itsPointsInterpolated, itsNumberOfPointsToRender);
        }
    }

    public bool HasBakeData()
    {
        return itsMeshHandler.HasBakeData();
    }

    public bool HasBakeStartCapData()
    {
        return itsMeshHandler.HasBakeStartCapData();
    }

    /// <summary>
    /// These getters return the handler's lists directly, so callers must not change them.
    /// </summary>
    public List<Vector3> GetBakeVertices()
    {
        return itsMeshHandler.itsBakeVertices;
    }

    public List<Color> GetBakeColors()
    {
        return itsMeshHandler.itsBakeColors;
    }

    public List<int> GetBakeTriangles()
    {
        return itsMeshHandler.itsBakeTriangles;
    }

    public List<Vector3> GetBakeStartCapVertices()
    {
        return itsMeshHandler.itsBakeStartCapVertices;
    }

    public List<Color> GetBakeStartCapColors()
    {
        return itsMeshHandler.itsBakeStartCapColors;
    }

    public List<int> GetBakeStartCapTriangles()
    {
        return itsMeshHandler.itsBakeStartCapTriangles;
    }

    /// <summary>
    /// Destroys this SceneGraphNode
    /// </summary>
    public override void Destroy()
    {
        // Base destruction first, then this line's editor commands are removed so they do not
        // point to a gone node.
        base.Destroy();
        //we need to remove them from the editorCommands too.
        itsDataStore.RemoveCommands(GetID());
    }

    /// <summary>
    /// Reverts the finishing step of building a mesh. <br/>
    /// The line can be further changed when it is not finished.
    /// </summary>
    public void UnFinish()
    {
        // Clearing the flag before unfinishing the mesh lets Finish(true) rebuild it from scratch.
        itsIsFinished = false;
        itsMeshHandler.UnFinishMesh();
    }

    public void Refinish()
    {
        //we have only one mesh, so we check for this only.
        if (itsMeshHandler.IsEndCapsActive() && itsMeshHandler.HasFinalMesh())
        {
            //unfinish the line so can add an end cap later.
            UnFinish();
            Finish(true);
        }
    }

    public bool IsFinished() => itsIsFinished;

    public Mesh GetMesh()
    {
        return itsMeshHandler.GetMesh();
    }

    public Mesh GetMeshStartCap()
    {
        return itsMeshHandler.GetMeshStartCap();
    }

    public bool IsEndCapActive()
    {
        return itsMeshHandler.IsEndCapsActive();
    }

    public bool IsStartCapActive()
    {
        return itsMeshHandler.IsStartCapsActive();
    }

    public bool IsFinalMeshActive()
    {
        return itsMeshHandler.IsFinalMeshActive();
    }

    public override Color GetGizmoColor()
    {
        return Color.red;
    }

    public override Bounds? CalculateBounds()
    {
        // Eraser lines report no bounds, so they are left out of the layer bounds.
        if (GetIsEraser() == false)
            return Util.TransformBounds(GetTransform(), itsMeshHandler.GetBounds());
        else
            return null;
    }

    public void UpdateAlpha()
    {
        // Only does work when the base class has marked alpha dirty, so calling this every frame
        // is cheap.
        if (itsAlphaDirty == false)
        {
            return;
        }

        itsAlphaDirty = false;
        // The working block gets the desaturated alpha; the original block keeps the plain global
        // alpha.
        itsMaterialProperties.SetFloat("_Alpha", GetDesaturatedAlpha());
        itsOriginalMaterialProperties.SetFloat("_Alpha", GetAlphaGlobal());
    }

    public override void DrawGizmos()
    {
        base.DrawGizmos();
        // Every gizmo is drawn at the node's world depth, not at the per-point depth stored in the
        // points.
        float theZOffset = GetDepthWorld();
        Gizmos.color = Color.white;
        Gizmos.DrawSphere(itsInterpolatedPoint, 0.4f);

        for (int i = 0; i < itsPoints.Count; i++)
        {
            Gizmos.color = Color.magenta;
            Vector3 pos = itsPoints[i].itsPosition;
            pos.z = theZOffset;
            Gizmos.DrawSphere(pos, 0.4f);
        }
        for (int i = 0; i < itsPointsInterpolated.Count; i++)
        {
            if (itsPointsInterpolated[i].itsIsInterPolated)
            {
                Gizmos.color = Color.green;
            }
            else
            {
                Gizmos.color = Color.blue;
            }
            Vector3 pos = itsPointsInterpolated[i].itsPosition;
            pos.z = theZOffset;
            Gizmos.DrawSphere(pos, 0.1f);

            Gizmos.color = Color.grey;

            Vector3 pos1 = itsPointsInterpolated[i].itsVertex1;
            pos1.z = theZOffset;
            Vector3 pos2 = itsPointsInterpolated[i].itsVertex2;
            pos2.z = theZOffset;

            Gizmos.DrawSphere(pos1, 0.2f);
            Gizmos.DrawSphere(pos2, 0.2f);
        }
    }

    public int GetPointCountToRender()
    {
        return itsNumberOfPointsToRender;
    }

    public bool GetIsLine()
    {
        return itsMeshHandler.GetIsLine();
    }

    /// <summary>
    /// When the node is not a line yet, null is passed because there are no interpolated points to
    /// draw.
    /// </summary>
    public void SetPointCountToRender(int theCount)
    {
        itsNumberOfPointsToRender = theCount;
        if (itsMeshHandler.GetIsLine())
        {
            itsMeshHandler.SetNumberOfPointsToDisplay(itsPointsInterpolated, itsNumberOfPointsToRender);
        }
        else
        {
            itsMeshHandler.SetNumberOfPointsToDisplay(null, itsNumberOfPointsToRender);
        }
    }

    /// <summary>
    /// Given a set of points and a minimum angle, strip out all points in the middle without an angle inbetween the current and next segment. <br />
    /// This is not the actual mesh-angle but the angle of the line segments itself, used by the catmull rom curve path calculation
    /// which splits all curves into line segments with about 8° angle. This function groups all of those line segments back up to smoother 
    /// segments when there is no actual kink in the line. Has nothing to do with mesh scaling, the "last points" are ignored (optional).
    /// </summary>
    /// <param name="theInPoints">The points that will be filtered</param>
    /// <param name="theOutPoints">The filtered points</param>
    /// <param name="theAngle">The angle to filter (e.g. 20 degrees)</param>
    private void FilterCurve(List<TTLinePoint> theInPoints, out List<TTLinePoint> theOutPoints, float theAngle)
    {
        // Fewer than two points returns a null list, not an empty one, so callers must check for
        // null.
        if (theInPoints == null || theInPoints.Count < 2)
        {
            theOutPoints = null;
            return;
        }

        theOutPoints = new List<TTLinePoint>();

        //first and last point are needed to create the curve
        theOutPoints.Add(theInPoints[0]);

        //if we have 3 points we cannot do much here. 
        if (theInPoints.Count == 3)
        {
            theOutPoints.Add(theInPoints[1]);
        }
        else
        {

            //between first and last point, we need at least one more. we filtered all points out that differ from
            //the average angle
            for (var i = 2; i < theInPoints.Count; i++)
            {
                //skip first and second items
                Vector3 d1 = theInPoints[i - 2].itsPosition - theInPoints[i - 1].itsPosition;
                var p0 = theInPoints[i - 1].itsPosition;
                var p1 = theInPoints[i].itsPosition;

                Vector3 d2 = p0 - p1;

                float a = Vector3.Angle(d1, d2);

                //determine if this line piece is equal to the last
                float t = theInPoints[i - 2].itsThickness - theInPoints[i - 1].itsThickness;

                if (a > theAngle || t != 0)
                {
                    theOutPoints.Add(theInPoints[i - 1]);
                }
            }
        }

        //first and last point are needed to create the curve
        theOutPoints.Add(theInPoints[theInPoints.Count - 1]);
    }

    /// <summary>
    /// Interpolates a list of points to a catmull rom curve and writes the output to a new list (itsPointsInterpolated).
    /// </summary>
    /// <param name="theInCoordinates"></param>
    /// <returns></returns>
    private bool CatmullRom(List<TTLinePoint> theInCoordinates)
    {

        return CatmullRom(theInCoordinates, itsPointsInterpolated);
    }

    internal static bool CatmullRom(List<TTLinePoint> theInput, List<TTLinePoint> theOutput)
    {
        // Logs an error and adds nothing for fewer than two points.
        if (theInput.Count < 2)
        {
            Debug.LogError("this is no line!");
            return false;
        }

        //if we have 2 points, create a line using the already existing 2 as line.
        if (theInput.Count == 2)
        {
            // Two points are copied as they are, with no smoothing.
            AddPointToList(theOutput, theInput[0], false);
            AddPointToList(theOutput, theInput[1], false);
        }

        //if we have 3 points, duplicate the last point and create a line as if we had 4 points
        if (theInput.Count == 3)
        {
            //add first point from input
            AddPointToList(theOutput, theInput[0], false);
            AddPointToList(theOutput, theInput[1], false);

            //continue from last line segment
            CalculateSamplesLastPointStatic(theInput, theOutput);

            // Three points return false even though output was written; callers shown here ignore
            // the result.
            return false;
        }
        //if we have 4 points... points 1-4, start or continue catmull interpolation
        if (theInput.Count >= 4)
        {
            // The first two points are copied as is, then every 4-point window adds samples ending
            // at its third point, and the last point is added by hand.
            AddPointToList(theOutput, theInput[0], false);
            AddPointToList(theOutput, theInput[1], false);

            // interpolate third segment and further ones (starting from point index 2 to end)
            for (int i = 3; i < theInput.Count; i++)
            {
                CalculateSamplesStatic(theInput[i - 3], theInput[i - 2], theInput[i - 1], theInput[i], theOutput);
            }

            //add end point manually
            AddPointToList(theOutput, theInput[theInput.Count - 1], false);
        }
        return true;
    }

    /// <summary>
    /// The point is copied, flagged and appended, and its vertices are computed right away from the
    /// point before it.
    /// </summary>
    private static void AddPointToList(List<TTLinePoint> theOutput, TTLinePoint thePoint, bool theIsInterpolated)
    {
        thePoint.itsIsInterPolated = theIsInterpolated;
        theOutput.Add(thePoint);
        CalculateVerticesForPoint(ref theOutput, theOutput.Count);
    }

    private static void CalculateSamplesStatic(TTLinePoint p1, TTLinePoint p2, TTLinePoint p3, TTLinePoint p4, List<TTLinePoint> theOutput)
    {
        // d1 = PREVIOUS_POINT - POINT = d1
        Vector3 d1 = p1.itsPosition - p2.itsPosition;

        // d2 = POINT - NEXT POINT = d1
        Vector3 d2 = p3.itsPosition - p4.itsPosition;

        // angle(d1, d2)
        float angle = Vector3.Angle(d1, d2);

        //take an angle of 10° as a base, the angle further interpolates this line
        int i = (int)(angle / 10f);
        if (i == 0)
        {
            i = 1;
        }

        for (var j = 1; j < i + 1; j++)
        {
            // Only the last sample of each segment, at t = 1, lands on an input point and is not
            // marked as interpolated.
            bool isInterpolated = i != j;
            AddPointToList(theOutput, CatmullPointOnCurve(p1, p2, p3, p4, (1.0f / i) * j), isInterpolated);
        }
    }

    /// <summary>
    /// Continues smoothing the line beyond its last segment.
    /// </summary>
    /// <param name="theInput"></param>
    /// <param name="theOutput"></param>
    private static void CalculateSamplesLastPointStatic(List<TTLinePoint> theInput, List<TTLinePoint> theOutput)
    {
        //get the segment between last and second to last point
        int theCount = theInput.Count;
        // Makes a fake fourth control point past the last one so that the final segment can still
        // be smoothed with Catmull-Rom.
        Vector3 lastSegment = theInput[theCount - 1].itsPosition - theInput[theCount - 2].itsPosition;
        Vector3 secondToLastSegment = theInput[theCount - 3].itsPosition - theInput[theCount - 2].itsPosition;

        //get the modulus of the last sement doubled, plus the modulus of the sencond to last segment
        float newDistance = secondToLastSegment.magnitude * 2 + lastSegment.magnitude;

        //add the new distance to the third to last point in the direction of the last segment
        var endCap = theInput[theCount - 3].itsPosition + lastSegment.normalized * newDistance;

        //create a [temporary] end point
        TTLinePoint endCapPoint = new TTLinePoint(endCap, theInput[theCount - 1].itsColor, theInput[theCount - 1].itsThickness, theInput[theCount - 1].itsTimeStamp, true);

        // A fixed 3 samples are used here, not the angle-based count.
        int theAngle = 3;

        //interpolate the last segments using the artificial end point
        TTLinePoint pA = theInput[theCount - 3];
        TTLinePoint pB = theInput[theCount - 2];
        TTLinePoint pC = theInput[theCount - 1];
        TTLinePoint pD = endCapPoint;

        for (var j = 1; j < theAngle + 1; j++)
        {
            bool isInterpolated = theAngle != j;
            AddPointToList(theOutput, CatmullPointOnCurve(pA, pB, pC, pD, (1.0f / theAngle) * j), isInterpolated);
        }
    }

    /// <summary>
    /// Calculates a vector for the Catmull Rom Spline Algorithm
    /// </summary>
    /// <param name="p0"></param>
    /// <param name="p1"></param>
    /// <param name="p2"></param>
    /// <param name="p3"></param>
    /// <param name="t"></param>
    /// <param name="theNormalized"></param>
    /// <returns></returns>
    public static TTLinePoint CatmullPointOnCurve(TTLinePoint p0, TTLinePoint p1, TTLinePoint p2, TTLinePoint p3,
        float t, bool theNormalized = false)
    {
        // Only position, thickness and colour are blended; vertices, timestamp and the
        // interpolation flag stay at their defaults.
        TTLinePoint newPosition;
        newPosition = new TTLinePoint();

        //Based on an idea from an argentinian developer
        //http://forum.devmaster.net/t/catmull-rom-spline-optimization/18487/4

        //formula as describe on WIKI and other websites is slower:
        //https://godotengine.org/qa/56057/catmull-rom-spline-alternative
        //https://forum.unity.com/threads/waypoint-movement-along-spline.1163797/#post-7421127

        float alpha50 = (((((-t + 2.0f) * t) - 1.0f) * t) * 0.5f);          //(-t * t * t + 2.0f * t * t - t) * 0.5f;
        // These are the uniform Catmull-Rom weights. At t = 0 they are (0,1,0,0) and at t = 1 they
        // are (0,0,1,0), so the curve passes through p1 and p2.
        float alpha100 = ((((3.0f * t) - 5.0f) * t * t) + 2.0f) * 0.5f;     //(3.0f * t * t * t - 5.0f * t * t + 2.0f) * 0.5f;
        float alpha150 = ((((-3.0f * t) + 4.0f) * t) + 1.0f) * t * 0.5f;    //(-3.0f * t * t * t + 4.0f * t * t + t) * 0.5f;
        float alpha200 = ((t - 1.0f) * t) * t * 0.5f;                       //(t * t * t - t * t) * 0.5f;

        // calculate blended position.
        newPosition.itsPosition.x = p0.itsPosition.x * alpha50 + p1.itsPosition.x * alpha100 + p2.itsPosition.x * alpha150 + p3.itsPosition.x * alpha200;
        newPosition.itsPosition.y = p0.itsPosition.y * alpha50 + p1.itsPosition.y * alpha100 + p2.itsPosition.y * alpha150 + p3.itsPosition.y * alpha200;
        newPosition.itsPosition.z = p0.itsPosition.z * alpha50 + p1.itsPosition.z * alpha100 + p2.itsPosition.z * alpha150 + p3.itsPosition.z * alpha200;
        newPosition.itsThickness = p0.itsThickness * alpha50 + p1.itsThickness * alpha100 + p2.itsThickness * alpha150 + p3.itsThickness * alpha200;

        newPosition.itsColor.r = p0.itsColor.r * alpha50 + p1.itsColor.r * alpha100 + p2.itsColor.r * alpha150 + p3.itsColor.r * alpha200;
        newPosition.itsColor.g = p0.itsColor.g * alpha50 + p1.itsColor.g * alpha100 + p2.itsColor.g * alpha150 + p3.itsColor.g * alpha200;
        newPosition.itsColor.b = p0.itsColor.b * alpha50 + p1.itsColor.b * alpha100 + p2.itsColor.b * alpha150 + p3.itsColor.b * alpha200;
        // The blend can overshoot, so colour parts and thickness may leave their input range on
        // sharp turns.
        newPosition.itsColor.a = p0.itsColor.a * alpha50 + p1.itsColor.a * alpha100 + p2.itsColor.a * alpha150 + p3.itsColor.a * alpha200;

        return newPosition;
    }
}
