/*
 * Builds and updates the Unity meshes that draw one stroke, either as a line or, for a single
 * point, as a filled disc. While a line is being drawn, RebuildLineSubMeshes writes points into a
 * chain of fixed-size strip submeshes and redraws a separate half-disc end cap at the moving last
 * point. FinishMesh then builds one final mesh with its own end cap embedded and destroys the
 * submeshes. SetNumberOfPointsToDisplay can later cut that final mesh back to a prefix of real
 * points. CalculateForBake produces the same geometry as plain lists instead of meshes, and the
 * activity flags are only stored here and read back through getters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TTLineMeshHandler : UnityEngine.Object
{
    /// <summary>
    /// Capacity of one strip submesh in points; each point adds two vertices, so the first submesh
    /// holds 320 vertices. Later submeshes get one extra point for the overlap point described in
    /// RebuildLineSubMeshes.
    /// </summary>
    private int itsPointsPerSubMesh = 80 * 2;
    /// Reference to the transform of the original TTLine.
    private UnityEngine.Transform itsOriginal;
    /// <summary>
    /// Selects line geometry; many line methods return early when it is false, and ResetForBake
    /// clears it.
    /// </summary>
    internal bool itsIsLine;

    /// The Unity Mesh.
    private UnityEngine.Mesh itsFinalMesh;
    /// <summary>
    /// Separate cap meshes, created by SetIsLine: the end cap follows the last point, and the start
    /// cap exists only when itsHasStartEnding is set.
    /// </summary>
    private UnityEngine.Mesh itsEndCapMesh;
    private UnityEngine.Mesh itsStartCapMesh;
    /// <summary>
    /// When false, no start cap mesh is created and SetStartCapsActive ignores its argument.
    /// </summary>
    private bool itsHasStartEnding;

    /// <summary>
    /// Visibility flags that are only stored and reported here; callers decide what to render from
    /// them.
    /// </summary>
    private bool itsIsEndCapActive;
    private bool itsIsStartCapActive;
    private bool itsIsStartCapFilled;
    private bool itsIsFinalMeshActive;

    /// Submeshes for rendering the line
    /// Only used for lines, and when the line is not finished.
    private List<UnityEngine.Mesh> itsSubMeshes = new List<UnityEngine.Mesh>();
    /// <summary>
    /// Vertex count of every half-disc cap. The first and last vertices are the line's two edge
    /// vertices and the other ten lie on the arc, giving ten fan triangles.
    /// </summary>
    private int itsPointsPerEndCap = 12;
    /// <summary>
    /// Kept index-aligned with itsSubMeshes, since CreateNewLineSubMesh appends to both lists
    /// together.
    /// </summary>
    private List<bool> itsIsSubmeshActive = new List<bool>();

    /// <summary>
    /// Bake output, null until CalculateForBake fills it and again after ResetForBake; HasBakeData
    /// and HasBakeStartCapData test for null. Vertex order matches the final mesh:
    /// itsVertex2/itsVertex1 pairs per point, then the end cap.
    /// </summary>
    internal List<Vector3> itsBakeVertices;
    internal List<Color> itsBakeColors;
    internal List<int> itsBakeTriangles;
    internal List<Vector3> itsBakeStartCapVertices;
    internal List<Color> itsBakeStartCapColors;
    internal List<int> itsBakeStartCapTriangles;

    public TTLineMeshHandler(Transform theOriginal, bool theHasStartEnding)
    {
        this.itsOriginal = theOriginal;
        this.itsHasStartEnding = theHasStartEnding;
    }

    /// <summary>
    /// Turning line mode on creates the end cap mesh and, with itsHasStartEnding, the start cap
    /// mesh; turning it off creates nothing and leaves existing meshes as they are.
    /// </summary>
    public void SetIsLine(bool theIsLine, bool theLoadingMode)
    {
        itsIsLine = theIsLine;
        if (itsIsLine)
        {
            // In loading mode no submesh is created for the line.
            if (!theLoadingMode)
            {
                CreateNewLineSubMesh(itsPointsPerSubMesh);
            }
            CreateNewEndCapMesh(itsPointsPerEndCap, out itsEndCapMesh, "endcap_realcolor");
            if (itsHasStartEnding)
            {
                CreateNewEndCapMesh(itsPointsPerEndCap, out itsStartCapMesh, "startcap_realcolor");
            }
        }
    }

    public bool GetIsLine()
    {
        return itsIsLine;
    }

    /// <summary>
    /// Builds a filled disc around thePoint in its colour: vertex 0 is the centre, followed by
    /// theVerticesPerPoint rim vertices. With 32 rim vertices the mesh has 33 vertices and 32 fan
    /// triangles, which is 96 indices.
    /// </summary>
    private void CreateFinalMeshPoint(
        int theVerticesPerPoint, TTLinePoint thePoint,
        out UnityEngine.Mesh theMesh, string theMeshName)
    {
        theMesh = new UnityEngine.Mesh();
        theMesh.MarkDynamic();
        theMesh.vertices = new Vector3[theVerticesPerPoint + 1];
        theMesh.triangles = new int[(theMesh.vertices.Length - 1) * 3];
        theMesh.colors = new Color[theMesh.vertices.Length];
        int[] mTriangles = theMesh.triangles;
        int count = 0;
        // Fans from the centre over consecutive rim pairs; with 33 vertices this writes 31
        // triangles, and the closing triangle below joins the last rim vertex back to vertex 1.
        for (int index = 0; index < theMesh.vertices.Length - 2; index++)
        {
            mTriangles[count] = 0;
            mTriangles[count + 1] = index + 2;
            mTriangles[count + 2] = index + 1;
            count += 3;
        }
        mTriangles[count] = 0;
        mTriangles[count + 1] = 1;
        mTriangles[count + 2] = theMesh.vertices.Length - 1;
        theMesh.triangles = mTriangles;

        Vector3[] vertices = theMesh.vertices;
        Color[] colors = theMesh.colors;

        vertices[0] = thePoint.itsPosition;
        colors[0] = new Color(thePoint.itsColor.r, thePoint.itsColor.g, thePoint.itsColor.b, thePoint.itsColor.a);

        // Angle step in radians. Rim vertex k sits at k times theta, at a radius of half the
        // thickness, offset from the point's position in the XY plane, so the last rim vertex
        // lands on a full turn.
        float theta = 360.0f / theVerticesPerPoint * Mathf.Deg2Rad;
        for (int point = 1; point < theMesh.vertices.Length; point++)
        {
            float y = Mathf.Sin(point * theta) * thePoint.itsThickness / 2.0f;
            float x = Mathf.Cos(point * theta) * thePoint.itsThickness / 2.0f;
            vertices[point] = new Vector3(x, y, 0.0f) + thePoint.itsPosition;
            colors[point] = new Color(thePoint.itsColor.r, thePoint.itsColor.g, thePoint.itsColor.b, thePoint.itsColor.a);
        }
        theMesh.vertices = vertices;
        theMesh.colors = colors;

        Array.Clear(vertices, 0, vertices.Length);
        Array.Clear(colors, 0, colors.Length);
    }

    /// Creates a mesh with the triangles for the endcap of a line.
    private void CreateNewEndCapMesh(int thePoinsPerEndCap, out UnityEngine.Mesh theMesh, string theMeshName)
    {
        // Only the fan topology is set here, with vertex 0 as the hub, giving thePoinsPerEndCap -
        // 2 triangles (10 for 12 vertices). Positions and colours stay zero until RebuildEndCap
        // writes them.
        theMesh = new UnityEngine.Mesh();
        theMesh.MarkDynamic();
        theMesh.vertices = new Vector3[thePoinsPerEndCap];
        theMesh.triangles = new int[(theMesh.vertices.Length - 2) * 3];
        theMesh.colors = new Color[theMesh.vertices.Length];
        int[] mTriangles = theMesh.triangles;
        int count = 0;
        for (int index = 0; index < theMesh.vertices.Length - 2; index++)
        {
            mTriangles[count] = 0;
            mTriangles[count + 1] = index + 2;
            mTriangles[count + 2] = index + 1;

            count += 3;
        }
        theMesh.triangles = mTriangles;
        // Endcap vertices are rebuilt repeatedly, so the bounds are fixed
        theMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 10000);
    }

    /// <summary>
    /// Allocates a strip mesh for thePointsToHold points with every position zero;
    /// RebuildLineSubMeshes fills in the vertices later.
    /// </summary>
    private void CreateNewLineSubMesh(int thePointsToHold, out UnityEngine.Mesh theMesh)
    {
        theMesh = new UnityEngine.Mesh();
        theMesh.MarkDynamic();
        theMesh.vertices = new Vector3[thePointsToHold * 2];
        int vertexCount = theMesh.vertices.Length;
        theMesh.triangles = new int[(vertexCount - 2) * 3];
        theMesh.colors = new Color[vertexCount];
        int[] mTriangles = theMesh.triangles;
        int count = 0;
        // Each step joins the pair (index, index+1) to the next pair with two triangles. For 3
        // points there are 6 vertices and 12 indices: (0,2,1), (2,3,1), (2,4,3) and (4,5,3).
        for (int index = 0; index < vertexCount - 2; index += 2)
        {
            mTriangles[count + 0] = (index + 0);
            mTriangles[count + 1] = (index + 2);
            mTriangles[count + 2] = (index + 1);
            mTriangles[count + 3] = (index + 2);
            mTriangles[count + 4] = (index + 3);
            mTriangles[count + 5] = (index + 1);
            count += 6;
        }
        theMesh.triangles = mTriangles;
        // Fixed large bounds, as for the end cap, because the vertices are rewritten later without
        // recalculating bounds.
        theMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 10000);
    }

    /// <summary>
    /// Allocates the final line mesh: two vertices per point followed by itsPointsPerEndCap cap
    /// vertices, with strip triangles for the line and a fan for the cap. Only topology is written
    /// here, and thePoints is not read; FinishMeshAsLine fills in positions and colours.
    /// </summary>
    private void CreateFinalMeshLine(List<TTLinePoint> thePoints, int thePointCount, out Mesh theFinalMesh)
    {
        // Without points an empty mesh is created
        int pointCount = thePointCount;
        if (pointCount == 0)
        {
            theFinalMesh = new Mesh();
            theFinalMesh.MarkDynamic();
            theFinalMesh.vertices = new Vector3[0];
            theFinalMesh.triangles = new int[0];
            theFinalMesh.colors = new Color[0];
            return;
        }

        // For example, 5 points give 10 line vertices and 24 line indices, plus 12 cap vertices
        // and 30 cap indices, for 22 vertices in total.
        int lineVertexCount = pointCount * 2;
        int lineTriangleCount = (lineVertexCount - 2) * 3;

        int endCapVertexCount = itsPointsPerEndCap;
        int endCapTriangleCount = (endCapVertexCount - 2) * 3;

        theFinalMesh = new Mesh();
        theFinalMesh.MarkDynamic();
        theFinalMesh.vertices = new Vector3[lineVertexCount + endCapVertexCount];
        theFinalMesh.triangles = new int[lineTriangleCount + endCapTriangleCount];
        theFinalMesh.colors = new Color[theFinalMesh.vertices.Length];


        int[] triangles = theFinalMesh.triangles;
        int count = 0;
        for (int index = 0; index < lineVertexCount - 2; index += 2)
        {
            triangles[count + 0] = (index + 0);
            triangles[count + 1] = (index + 2);
            triangles[count + 2] = (index + 1);
            triangles[count + 3] = (index + 2);
            triangles[count + 4] = (index + 3);
            triangles[count + 5] = (index + 1);
            count += 6;
        }
        // The cap fan uses the first cap vertex, at offset lineVertexCount, as its hub; this is
        // the CreateNewEndCapMesh fan shifted past the line vertices.
        for (int index = lineVertexCount;
             index < lineVertexCount + endCapVertexCount - 2;
             index++)
        {
            triangles[count + 0] = lineVertexCount;
            triangles[count + 1] = index + 2;
            triangles[count + 2] = index + 1;
            count += 3;
        }

        theFinalMesh.triangles = triangles;

        Array.Clear(triangles, 0, triangles.Length);

    }


    /// <summary>
    /// Returns 10000 when no final mesh exists.
    /// </summary>
    public int GetVertexCount()
    {
        if (this.itsFinalMesh == null)
        {
            return 10000;
        }
        return this.itsFinalMesh.vertexCount;
    }

    public bool HasFinalMesh()
    {
        if (this.itsFinalMesh != null)
        {
            return true;
        }
        return false;
    }

    private void SetEndCapsActive(bool theActive)
    {
        itsIsEndCapActive = theActive;
    }

    public bool IsEndCapsActive()
    {
        return itsIsEndCapActive;
    }

    private void SetStartCapsActive(bool theActive)
    {
        // Ignored when no start ending was requested, so the flag keeps its previous value.
        if (!this.itsHasStartEnding)
        {
            return;
        }
        itsIsStartCapActive = theActive;
    }

    public bool IsStartCapsActive()
    {
        return itsIsStartCapActive;
    }

    public bool IsStartCapFilled()
    {
        return itsIsStartCapFilled;
    }

    public bool IsFinalMeshActive()
    {
        return itsIsFinalMeshActive;
    }
    /// <summary>
    /// Turns a count of real (non-interpolated) points into the number of list entries up to and
    /// including that real point. For example, flags real, interp, interp, real, real with 2
    /// requested return 4. A request of zero returns 0, and a request that is negative or larger
    /// than the number of real points returns the whole list count.
    /// </summary>
    private int GetNumberOfRealPoints(List<TTLinePoint> thePointsInterpolated, int theNumberOfPointsToRender)
    {
        int numPointsToRender = theNumberOfPointsToRender;
        if (numPointsToRender == 0)
        {
            return 0;
        }
        int numRealPointsFound = 0;
        int numTotalPointsFound = 0;
        for (int i = 0; i < thePointsInterpolated.Count; ++i)
        {
            numTotalPointsFound += 1;
            if (!thePointsInterpolated[i].itsIsInterPolated)
            {
                numRealPointsFound += 1;
            }
            if (numRealPointsFound == numPointsToRender)
            {
                return numTotalPointsFound;
            }
        }
        return thePointsInterpolated.Count;
    }

    /// <summary>
    /// Cuts an already finished line back to its first theNumberOfPointsToRender real points by
    /// rewriting the final mesh vertices, and moves the end cap mesh to the last shown point. For a
    /// point stroke it only toggles whether the final mesh is shown.
    /// </summary>
    public void SetNumberOfPointsToDisplay(List<TTLinePoint> thePointsInterpolated, int theNumberOfPointsToRender)
    {
        if (GetIsLine())
        {
            itsIsFinalMeshActive = true;
            SetEndCapsActive(true);
            SetStartCapsActive(true);
            // Fewer than two points cannot form a segment, so the final mesh and both caps are
            // hidden.
            if (theNumberOfPointsToRender < 2)
            {
                itsIsFinalMeshActive = false;
                SetEndCapsActive(false);
                SetStartCapsActive(false);
                return;
            }
            int numPointsToRender = GetNumberOfRealPoints(thePointsInterpolated, theNumberOfPointsToRender);

            // Needs a final mesh from FinishMesh; without one, only the flags above change.
            if(itsFinalMesh == null)
            {
                return;
            }

            // Only positions are rewritten here; the colours stay as FinishMeshAsLine set them.
            Vector3[] verticesInterpolated = itsFinalMesh.vertices;
            int prevIndex = 0;
            for (int i = 0; i < numPointsToRender; ++i)
            {
                if (prevIndex >= verticesInterpolated.Length)
                {
                    Debug.Log("count: " + verticesInterpolated.Length + "/" + (prevIndex).ToString());
                }
                verticesInterpolated[prevIndex] = thePointsInterpolated[i].itsVertex2;
                verticesInterpolated[prevIndex + 1] = thePointsInterpolated[i].itsVertex1;
                prevIndex += 2;
            }
            // Every vertex after the shown prefix, including the cap vertices embedded in the
            // final mesh, is collapsed onto the last written itsVertex2. Their triangles then have
            // no area, and the separate end cap mesh takes over drawing the cap.
            Vector3 av;
            if (prevIndex >= 2)
            {
                av = verticesInterpolated[prevIndex - 2];
            } else {
                av = verticesInterpolated[0];
            }
            for (int i = prevIndex; i < verticesInterpolated.Length; ++i)
            {
                verticesInterpolated[i] = av;
            }
            itsFinalMesh.vertices = verticesInterpolated;
            Array.Clear(verticesInterpolated, 0, verticesInterpolated.Length);
            verticesInterpolated = null;

            // The end cap follows the last shown list entry.
            RebuildEndCap(thePointsInterpolated, ref itsEndCapMesh, numPointsToRender - 1);
        }
        // Points
        else
        {
            // For a point stroke, the mesh is shown whenever any point is requested.
            if (theNumberOfPointsToRender == 0)
            {
                itsIsFinalMeshActive = false;
            }
            else
            {
                itsIsFinalMeshActive = true;
            }
        }
    }



    /// <summary>
    /// Creates a submesh and registers it as active, keeping both lists aligned.
    /// </summary>
    private void CreateNewLineSubMesh(int thePointsToHold)
    {
        Mesh subMesh;
        CreateNewLineSubMesh(thePointsToHold, out subMesh);
        itsSubMeshes.Add(subMesh);
        itsIsSubmeshActive.Add(true);
    }

    /// Fills the latest submesh and the endcap.
    /// Updates the endcap meshes with the latest data. This needs to be done because the last point of the line moves as you move the pen.
    public void RebuildLineSubMeshes(List<TTLinePoint> thePoints)
    {
        if (!GetIsLine())
        {
            return;
        }

        int totalPoints = thePoints.Count;
        // A new submesh is needed once the points exceed the combined base capacity; with one
        // submesh, the 161st point creates a second submesh sized for 161 points.
        if (totalPoints > itsPointsPerSubMesh * itsSubMeshes.Count)
        {
            CreateNewLineSubMesh((itsPointsPerSubMesh) + 1);
        }

        // Only the newest submesh is rewritten; earlier ones keep the data already written to
        // them.
        int subMeshIndex = itsSubMeshes.Count - 1;
        Vector3[] subLineVertices = itsSubMeshes[subMeshIndex].vertices;
        Color[] colors = itsSubMeshes[subMeshIndex].colors;

        // First point stored in the newest submesh. With 2 submeshes, 160 minus the overlap point
        // gives 159, so point 159 appears in both submeshes.
        int firstPoint = itsPointsPerSubMesh * (itsSubMeshes.Count - 1);
        if (firstPoint != 0)
        {
            // A triangle strip is always drawn between 2 points,
            // so we need to draw from 1 point earlier to prevent gaps in lines
            // the only exception is the first point, there is nothing earlier to draw
            firstPoint -= 1;
        }

        int subMeshVertexIndex = 0;
        for (int pointIndex = firstPoint; pointIndex < totalPoints; ++pointIndex)
        {
            // stop when the submesh is full
            TTLinePoint point = thePoints[pointIndex];
            if (subMeshVertexIndex >= subLineVertices.Length)
            {
                break;
            }
            subLineVertices[subMeshVertexIndex] = point.itsVertex2;
            subLineVertices[subMeshVertexIndex + 1] = point.itsVertex1;
            Color pointsColor = point.itsColor;
            colors[subMeshVertexIndex] = pointsColor;
            colors[subMeshVertexIndex + 1] = pointsColor;
            subMeshVertexIndex += 2;
        }

        // if any points were written to the data
        if (subMeshVertexIndex != 0)
        {
            // empty out other points
            Vector3 lastPoint = subLineVertices[subMeshVertexIndex - 2];
            // Unused tail vertices repeat the last itsVertex2, so the remaining strip triangles
            // have no area.
            for (int index = subMeshVertexIndex; index < subLineVertices.Length; ++index)
            {
                subLineVertices[index] = lastPoint;
            }
        }

        itsSubMeshes[subMeshIndex].vertices  = subLineVertices;
        itsSubMeshes[subMeshIndex].colors = colors;

        // The end cap is rebuilt on every call because the last point keeps moving while drawing.
        RebuildEndCap(thePoints, ref itsEndCapMesh, thePoints.Count - 1);
    }

    /// <summary>
    /// Rewrites the half-disc cap at thePoints[theLastPointIndex] into theMesh, which is compared
    /// against itsEndCapMesh and itsStartCapMesh to pick its behaviour. The loop bound comes from
    /// itsPointsPerEndCap, so theMesh must have been created with that many vertices.
    /// </summary>
    public void RebuildEndCap(List<TTLinePoint> thePoints, ref UnityEngine.Mesh theMesh, int theLastPointIndex)
    {
        if (!GetIsLine())
        {
            return;
        }

        // The end cap needs at least a second point, while the start cap may use index 0.
        if (theLastPointIndex < 1)
        {
            if(theMesh == itsEndCapMesh)
            {
                return;
            }
        }

        Vector3[] vertices = theMesh.vertices;
        Color[] colors = theMesh.colors;

        TTLinePoint prevPoint = thePoints[theLastPointIndex];
        Vector3 cap0;
        Vector3 cap1;
        // The start cap swaps its edge vertices, which flips the side of the offset below and so
        // the side the arc bulges toward.
        if (theMesh == itsStartCapMesh)
        {
            cap0 = prevPoint.itsVertex2;
            cap1 = prevPoint.itsVertex1;
        }
        else {
            cap0 = prevPoint.itsVertex1;
            cap1 = prevPoint.itsVertex2;
        }
        // A short vector perpendicular to the edge in the XY plane. Without it, v1 and v2 would
        // point in opposite directions and the rotation direction would be undefined; tilting the
        // target by this offset fixes which side the arc takes.
        Vector3 offset = Vector3.Cross(new Vector3(0, 0, 1), cap1 - cap0).normalized * 0.1f;
        Vector3 center = (cap0 + cap1) / 2.0f;

        vertices[0] = cap0;

        for (int i = 1; i < itsPointsPerEndCap - 1; ++i)
        {
            // Interior vertices step evenly over half a turn: with 12 cap vertices, i = 1..10
            // gives 180*i/11 degrees, about 16.4 degrees apart. A magnitude delta of zero keeps
            // the radius at half the edge length.
            float angle = 180 * ((float)i / (itsPointsPerEndCap - 1));
            float rad = Mathf.Deg2Rad * angle;
            Vector3 v1 = cap0 - center;
            Vector3 v2 = cap1 - center - offset;
            Vector3 point = center + Vector3.RotateTowards(v1, v2, rad, 0);

            vertices[i] = point;
        }
        vertices[vertices.Length - 1] = cap1;

        Color prevPointColor = prevPoint.itsColor;
        for (int i = 0; i < vertices.Length; ++i)
        {
            colors[i] = new Color(prevPointColor.r, prevPointColor.g, prevPointColor.b, prevPointColor.a);
        }

        theMesh.vertices = vertices;
        theMesh.colors = colors;

        // Records that the start cap has received real positions.
        if (theMesh == itsStartCapMesh)
        {
            itsIsStartCapFilled = true;
        }
    }

    /// <summary>
    /// Turns the stroke into itsFinalMesh: one point gives a disc, and more give a line with its
    /// end cap embedded. Zero points only log an error. In every case, the line submeshes are
    /// destroyed afterwards.
    /// </summary>
    public void FinishMesh(List<TTLinePoint> thePoints, int theNumberOfPointsToRender)
    {
        if (thePoints.Count == 0)
        {
            Debug.LogError("Cannot finish mesh with 0 points!");
        }
        else if (thePoints.Count == 1)
        {
            FinishMeshAsPoint(thePoints, theNumberOfPointsToRender);
            itsIsFinalMeshActive = true;
        }
        else
        {
            FinishMeshAsLine(thePoints, theNumberOfPointsToRender);
            itsIsFinalMeshActive = true;
        }
        DestroyAllSubMeshes();
    }

    /// <summary>
    /// Branches the same way as FinishMesh, but fills the bake lists instead of creating a mesh;
    /// submeshes are destroyed afterwards here as well.
    /// </summary>
    public void CalculateForBake(List<TTLinePoint> thePoints, int theNumberOfPointsToRender)
    {
        if (thePoints.Count == 0)
        {
            Debug.LogError("Cannot calculate bake data with 0 points!");
        }
        else if (thePoints.Count == 1)
        {
            CalculateForBakeAsPoint(thePoints[0]);
        }
        else
        {
            CalculateForBakeAsLine(thePoints, theNumberOfPointsToRender);
        }
        DestroyAllSubMeshes();
    }

    private void CalculateForBakeAsLine(
        List<TTLinePoint> thePoints, int theNumberOfPointsToRender)
    {
        if (!GetIsLine())
        {
            return;
        }
        // A negative request means all points, and zero leaves the bake lists unchanged.
        int numPointsToRender = GetNumberOfRealPoints(thePoints, theNumberOfPointsToRender);
        if (theNumberOfPointsToRender < 0)
        {
            numPointsToRender = thePoints.Count;
        }
        if (numPointsToRender == 0)
        {
            return;
        }

        int numLineVertices = numPointsToRender * 2;
        int numEndCapVertices = itsPointsPerEndCap;
        int totalVertices = numLineVertices + numEndCapVertices;

        // build lists
        itsBakeVertices = new List<Vector3>(totalVertices);
        itsBakeColors = new List<Color>(totalVertices);
        for (int i = 0; i < numPointsToRender; ++i)
        {
            itsBakeVertices.Add(thePoints[i].itsVertex2);
            itsBakeVertices.Add(thePoints[i].itsVertex1);
            Color col = thePoints[i].itsColor;
            itsBakeColors.Add(col);
            itsBakeColors.Add(col);
        }
        // The end cap comes from the last included point, with the same orientation and arc as the
        // end cap mesh.
        TTLinePoint prevPoint = thePoints[numPointsToRender - 1];
        Vector3 cap0 = prevPoint.itsVertex1;
        Vector3 cap1 = prevPoint.itsVertex2;
        Vector3 offset = Vector3.Cross(new Vector3(0, 0, 1), cap1 - cap0).normalized * 0.1f;
        Vector3 center = (cap0 + cap1)/2.0f;
        itsBakeVertices.Add(cap0);
        for (int i = 1; i < itsPointsPerEndCap - 1; ++i)
        {
            float angle = 180 * ((float)i / (itsPointsPerEndCap - 1));
            float rad = Mathf.Deg2Rad * angle;
            Vector3 v1 = cap0 - center;
            Vector3 v2 = cap1 - center - offset;
            Vector3 point = center + Vector3.RotateTowards(v1, v2, rad, 0);
            itsBakeVertices.Add(point);
        }
        itsBakeVertices.Add(cap1);
        Color prevPointColor = new Color(prevPoint.itsColor.r, prevPoint.itsColor.g, prevPoint.itsColor.b, prevPoint.itsColor.a);
        for (int i = 0; i < itsPointsPerEndCap; ++i)
        {
            itsBakeColors.Add(prevPointColor);
        }

        // tris
        int numLineTris = (numLineVertices - 2) * 3;
        int numCapTris = (itsPointsPerEndCap - 2) * 3;
        int totalTris = numLineTris + numCapTris;
        itsBakeTriangles = new List<int>(totalTris);
        for (int index = 0; index < numLineVertices - 2; index += 2)
        {
            itsBakeTriangles.Add(index);
            itsBakeTriangles.Add(index + 2);
            itsBakeTriangles.Add(index + 1);
            itsBakeTriangles.Add(index + 2);
            itsBakeTriangles.Add(index + 3);
            itsBakeTriangles.Add(index + 1);
        }
        // Cap fan indices are offset past the line vertices, with the hub at numLineVertices.
        for (int index = numLineVertices; index < numLineVertices + itsPointsPerEndCap - 2; ++index)
        {
            itsBakeTriangles.Add(numLineVertices);
            itsBakeTriangles.Add(index + 2);
            itsBakeTriangles.Add(index + 1);
        }

        // The start cap goes into its own lists, with indices starting at 0.
        if(itsHasStartEnding)
        {
            CalculateStartCapForBake(thePoints, 0);
        }
    }

    /// <summary>
    /// Bakes a single point as a 32-segment disc: a centre plus 32 rim vertices, with 31 fan
    /// triangles and a closing one, the same layout as CreateFinalMeshPoint.
    /// </summary>
    private void CalculateForBakeAsPoint(
        TTLinePoint thePoint)
    {
        int pointCount = 32;
        int vertexCount = pointCount + 1;
        itsBakeVertices = new List<Vector3>(vertexCount);
        itsBakeColors = new List<Color>(vertexCount);
        itsBakeTriangles = new List<int>((vertexCount - 1) * 3);

        Color aColor = thePoint.itsColor;

        itsBakeVertices.Add(thePoint.itsPosition);
        itsBakeColors.Add(aColor);
        float angleStep = 360.0f / pointCount * Mathf.Deg2Rad;
        for (int point = 1; point <= pointCount; point++)
        {
            float y = Mathf.Sin(point * angleStep) * thePoint.itsThickness / 2.0f;
            float x = Mathf.Cos(point * angleStep) * thePoint.itsThickness / 2.0f;
            itsBakeVertices.Add(new Vector3(x, y, 0.0f) + thePoint.itsPosition);
            itsBakeColors.Add(aColor);
        }
        for (int index = 0; index < vertexCount - 2; index++)
        {
            itsBakeTriangles.Add(0);
            itsBakeTriangles.Add(index + 2);
            itsBakeTriangles.Add(index + 1);
        }
        // The closing triangle joins rim vertex 32 to rim vertex 1.
        itsBakeTriangles.Add(0);
        itsBakeTriangles.Add(1);
        itsBakeTriangles.Add(pointCount);
    }

    /// <summary>
    /// Builds the start cap at thePoints[theLastPointIndex] with the swapped edge order used for
    /// itsStartCapMesh.
    /// </summary>
    private void CalculateStartCapForBake(
        List<TTLinePoint> thePoints, int theLastPointIndex)
    {
        TTLinePoint prevPoint = thePoints[theLastPointIndex];
        Vector3 cap0 = prevPoint.itsVertex2;
        Vector3 cap1 = prevPoint.itsVertex1;
        Vector3 offset = Vector3.Cross(new Vector3(0, 0, 1), cap1 - cap0).normalized * 0.1f;
        Vector3 center = (cap0 + cap1) / 2.0f;

        // fill buffers
        itsBakeStartCapVertices = new List<Vector3>(itsPointsPerEndCap);
        itsBakeStartCapColors = new List<Color>(itsPointsPerEndCap);
        itsBakeStartCapTriangles = new List<int>((itsPointsPerEndCap - 2) * 3);

        itsBakeStartCapVertices.Add(cap0);
        for (int i = 1; i < itsPointsPerEndCap - 1; ++i)
        {
            float angle = 180 * ((float)i / (itsPointsPerEndCap - 1));
            float rad = Mathf.Deg2Rad * angle;
            Vector3 v1 = cap0 - center;
            Vector3 v2 = cap1 - center - offset;
            Vector3 point = center + Vector3.RotateTowards(v1, v2, rad, 0);
            itsBakeStartCapVertices.Add(point);
        }
        itsBakeStartCapVertices.Add(cap1);
        Color prevPointColor = new Color(prevPoint.itsColor.r, prevPoint.itsColor.g, prevPoint.itsColor.b, prevPoint.itsColor.a);
        for (int i = 0; i < itsPointsPerEndCap; ++i)
        {
            itsBakeStartCapColors.Add(prevPointColor);
        }
        for (int index = 0; index < itsPointsPerEndCap - 2; ++index)
        {
            itsBakeStartCapTriangles.Add(0);
            itsBakeStartCapTriangles.Add(index + 2);
            itsBakeStartCapTriangles.Add(index + 1);
        }
    }

    public bool HasBakeData()
    {
        return itsBakeVertices != null;
    }

    public bool HasBakeStartCapData()
    {
        return itsBakeStartCapVertices != null;
    }

    /// <summary>
    /// Clears all bake output and line mode; CalculateForBakeAsLine then returns without output
    /// until itsIsLine is true again.
    /// </summary>
    internal void ResetForBake(bool theHasStartEnding)
    {
        itsIsLine = false;
        itsHasStartEnding = theHasStartEnding;
        itsBakeVertices = null;
        itsBakeColors = null;
        itsBakeTriangles = null;
        itsBakeStartCapVertices = null;
        itsBakeStartCapColors = null;
        itsBakeStartCapTriangles = null;
    }

    /// <summary>
    /// Only lines can be unfinished; a point stroke keeps its final mesh.
    /// </summary>
    public void UnFinishMesh()
    {
        if (itsIsLine)
        {
            UnFinishMeshAsLine();
        }
    }

    /// <summary>
    /// Fills itsFinalMesh from the first real points, or all points when theNumberOfPointsToRender
    /// is negative. It then hides the separate end cap and the submeshes, because the final mesh
    /// carries its own cap.
    /// </summary>
    private void FinishMeshAsLine(List<TTLinePoint> thePoints, int theNumberOfPointsToRender)
    {
        if (!GetIsLine())
        {
            return;
        }

        int numPointsToRender = GetNumberOfRealPoints(thePoints, theNumberOfPointsToRender);
        if (theNumberOfPointsToRender < 0)
        {
            numPointsToRender = thePoints.Count;
        }
        int totalPoints = numPointsToRender * 2;
        int pointsInEndCap = itsPointsPerEndCap;
        CreateFinalMeshLine(thePoints, numPointsToRender, out itsFinalMesh);
        if (numPointsToRender > 0)
        {
            Vector3[] verticesInterpolated = itsFinalMesh.vertices;
            Color[] colors = itsFinalMesh.colors;
            // Copy the vertices into the mesh.
            { // scoping
                int vertsIndex = 0;
                for (int point = 0; point < numPointsToRender; ++point)
                {
                    verticesInterpolated[vertsIndex] = thePoints[point].itsVertex2;
                    verticesInterpolated[vertsIndex + 1] = thePoints[point].itsVertex1;
                    Color pointsColor = thePoints[point].itsColor;
                    colors[vertsIndex] = pointsColor;
                    colors[vertsIndex + 1] = pointsColor;
                    vertsIndex += 2;
                }                
            }
            {
                TTLinePoint prevPoint = thePoints[numPointsToRender - 1];
                Vector3 cap0 = prevPoint.itsVertex1;
                Vector3 cap1 = prevPoint.itsVertex2;
                Vector3 offset = Vector3.Cross(new Vector3(0, 0, 1), cap1 - cap0).normalized * 0.1f;
                Vector3 center = (cap0 + cap1) / 2.0f;
                // Cap vertices start right after the line vertices, at index totalPoints, which is
                // twice the point count.
                verticesInterpolated[totalPoints] = cap0;
                for (int i = totalPoints + 1; i < totalPoints + pointsInEndCap - 1; ++i)
                {
                    float angle = 180 * ((float)(i - totalPoints) / (itsPointsPerEndCap - 1));
                    float rad = Mathf.Deg2Rad * angle;
                    Vector3 v1 = cap0 - center;
                    Vector3 v2 = cap1 - center - offset;
                    Vector3 point = center + Vector3.RotateTowards(v1, v2, rad, 0);
                    verticesInterpolated[i] = point;
                }
                verticesInterpolated[totalPoints + pointsInEndCap - 1] = cap1;
                Color prevPointColor = prevPoint.itsColor;
                for (int i = totalPoints; i < totalPoints + pointsInEndCap; ++i)
                {
                    colors[i] = new Color(prevPointColor.r, prevPointColor.g, prevPointColor.b, prevPointColor.a);
                }
            }
            itsFinalMesh.vertices = verticesInterpolated;
            itsFinalMesh.colors = colors;
            // The start cap stays a separate mesh even in the finished line.
            if (itsHasStartEnding)
            {
                RebuildEndCap(thePoints, ref itsStartCapMesh, 0);
            }
            // Unlike the submeshes and caps, the final mesh has no fixed bounds, so its bounds are
            // computed from the written vertices.
            itsFinalMesh.RecalculateBounds();

            Array.Clear(verticesInterpolated, 0, verticesInterpolated.Length);
            Array.Clear(colors, 0, colors.Length);
        }
        SetEndCapsActive(false);

        // Hide all submeshes by disabling them
        EnableAllSubmeshes(false);
    }

    /// <summary>
    /// Reverses FinishMeshAsLine by dropping the final mesh and showing the end cap and the submesh
    /// flags again. Submeshes destroyed by FinishMesh are not recreated here.
    /// </summary>
    private void UnFinishMeshAsLine()
    {
        // Destroy these rather than disable to conserve memory space.
        UnityEngine.Object.Destroy(itsFinalMesh);

        SetEndCapsActive(true);
        // Show all submeshes by setting them to visible.
        EnableAllSubmeshes(true);
    }

    /// <summary>
    /// Builds a 32-segment disc from the first point; theNumberOfPointsToRender is not used.
    /// </summary>
    private void FinishMeshAsPoint(List<TTLinePoint> thePoints, int theNumberOfPointsToRender)
    {
        CreateFinalMeshPoint(32, thePoints[0], out itsFinalMesh, "finalmesh_realcolor");
        itsFinalMesh.RecalculateBounds();
    }

    /// <summary>
    /// Only changes the stored flags; the meshes themselves are left untouched.
    /// </summary>
    private void EnableAllSubmeshes(bool theEnable)
    {
        for (int index = 0; index < this.itsSubMeshes.Count; ++index)
        {
            itsIsSubmeshActive[index] = theEnable;
        }
    }


    #region Destructor functions

    /// <summary>
    /// Destroys the caps and the final mesh; submeshes are handled by DestroyAllSubMeshes.
    /// </summary>
    public void DestroyAllMeshes()
    {
        if (this.itsStartCapMesh != null)
        {
            UnityEngine.Object.Destroy(itsStartCapMesh);
        }
        if (itsEndCapMesh != null)
        {
            UnityEngine.Object.Destroy(itsEndCapMesh);
        }
        UnityEngine.Object.Destroy(itsFinalMesh);
    }

    /// <summary>
    /// Destroys every submesh and empties the list, while itsIsSubmeshActive keeps its entries.
    /// </summary>
    public void DestroyAllSubMeshes()
    {
        if (!GetIsLine())
        {
            return;
        }
        for (int i = 0; i < itsSubMeshes.Count; i++)
        {
            UnityEngine.Object.Destroy(itsSubMeshes[i]);
            itsSubMeshes[i] = null;
        }
        itsSubMeshes.Clear();
    }
    #endregion

    #region Getters
    public UnityEngine.Mesh GetMesh()
    {
        return this.itsFinalMesh;
    }

    public UnityEngine.Mesh GetMeshStartCap()
    {
        return itsStartCapMesh;
    }

    public UnityEngine.Mesh GetMeshEndCap()
    {
        return itsEndCapMesh;
    }

    /// <summary>
    /// Returns the internal list itself, so callers see later additions and clearing.
    /// </summary>
    public List<UnityEngine.Mesh> GetSubmeshes()
    {
        return itsSubMeshes;
    }

    /// <summary>
    /// Returns empty bounds at the origin when no final mesh exists.
    /// </summary>
    public UnityEngine.Bounds GetBounds()
    {
        if (itsFinalMesh != null)
        {
            return itsFinalMesh.bounds;
        }
        return new Bounds();
    }
    #endregion
}
