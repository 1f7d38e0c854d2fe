/*
 * Stores a rectangle in the local XY plane of a Unity transform and reports it in world space.
 * SetBounds turns a world Bounds into local corners, bumps Version and drops the cache. GetBounds
 * then maps the corners and the local origin through the transform's matrix, reusing the result
 * until the matrix changes. GetWorldXYMinMax computes the same XY extent without touching the
 * cache. GetSize and DrawGizmos transform the corners afresh on every call.
 */
using UnityEngine;

public class TTBoundingBox
{
    private Vector2 _center;
    private Vector2 _topLeft;
    private Vector2 _topRight;
    private Vector2 _bottomLeft;
    private Vector2 _bottomRight;
    private Transform _transform;
    /// <summary>
    /// World bounds from the last GetBounds call, valid only while _hasCachedBounds is set and the
    /// passed matrix equals _lastTransformMatrix.
    /// </summary>
    private Bounds _cachedWorldBounds;
    private Matrix4x4 _lastTransformMatrix;
    private bool _hasCachedBounds;

    /// <summary>
    /// Incremented on each SetBounds call so callers can tell that the corners changed.
    /// </summary>
    public int Version { get; private set; }

    public TTBoundingBox(Transform connectedTransform) { _transform = connectedTransform; }

    public void SetBounds(Bounds bounds)
    {
        // Only two opposite corners of the world box are brought into local space, and only their
        // x and y are kept; after a rotation or negative scale localMin can exceed localMax, so
        // the stored corners may be inverted.
        Vector3 localMin = _transform.InverseTransformPoint(bounds.min);
        Vector3 localMax = _transform.InverseTransformPoint(bounds.max);

        float minX = localMin.x;
        float maxX = localMax.x;
        float minY = localMin.y;
        float maxY = localMax.y;

        _topLeft = new Vector2(minX, maxY);
        _topRight = new Vector2(maxX, maxY);
        _bottomLeft = new Vector2(minX, minY);
        _bottomRight = new Vector2(maxX, minY);
        // The center is the local origin, not the box middle, so world bounds built later always
        // contain the transform's own position.
        _center = Vector2.zero;
        // Clearing the flag forces the next GetBounds to rebuild even when the matrix is
        // unchanged.
        _hasCachedBounds = false;
        Version++;
    }

    public Bounds GetBounds()
    {
        Matrix4x4 currentMatrix = _transform.localToWorldMatrix;
        return GetBounds(in currentMatrix);
    }

    /// <summary>
    /// Pass the connected transform's localToWorldMatrix to get cached world bounds.
    /// This avoids repeatedly calling _transform.localToWorldMatrix and TransformPoint.
    /// </summary>
    public Bounds GetBounds(in Matrix4x4 currentMatrix)
    {
        // A cache hit needs an exact matrix match; any difference in the matrix rebuilds the
        // bounds.
        if (_hasCachedBounds && currentMatrix == _lastTransformMatrix)
        {
            return _cachedWorldBounds;
        }

        // Starting from a zero-size box at the mapped center and encapsulating all four mapped
        // corners gives the axis-aligned world box.
        Bounds bounds = new Bounds(TransformLocalPoint(in currentMatrix, _center), Vector3.zero);
        bounds.Encapsulate(TransformLocalPoint(in currentMatrix, _topLeft));
        bounds.Encapsulate(TransformLocalPoint(in currentMatrix, _topRight));
        bounds.Encapsulate(TransformLocalPoint(in currentMatrix, _bottomRight));
        bounds.Encapsulate(TransformLocalPoint(in currentMatrix, _bottomLeft));

        _cachedWorldBounds = bounds;
        _lastTransformMatrix = currentMatrix;
        _hasCachedBounds = true;
        return bounds;
    }

    private static Vector3 TransformLocalPoint(in Matrix4x4 theMatrix, Vector2 thePoint)
    {
        // Applies the matrix to (x, y, 0, 1): the third column drops out because local z is zero,
        // and the bottom row is ignored as for an affine transform.
        return new Vector3(
            theMatrix.m00 * thePoint.x + theMatrix.m01 * thePoint.y + theMatrix.m03,
            theMatrix.m10 * thePoint.x + theMatrix.m11 * thePoint.y + theMatrix.m13,
            theMatrix.m20 * thePoint.x + theMatrix.m21 * thePoint.y + theMatrix.m23);
    }

    /// <summary>Zero-allocation world-space XY min/max from cached local corners.</summary>
    public void GetWorldXYMinMax(in Matrix4x4 theMatrix, out Vector2 theMin, out Vector2 theMax)
    {
        // Min and Max reorder the local interval in case SetBounds stored inverted corners.
        float minLX = Mathf.Min(_bottomLeft.x, _topRight.x);
        float maxLX = Mathf.Max(_bottomLeft.x, _topRight.x);
        float minLY = Mathf.Min(_bottomLeft.y, _topRight.y);
        float maxLY = Mathf.Max(_bottomLeft.y, _topRight.y);

        // The sign of each matrix coefficient picks which end of the local interval gives the
        // extreme, e.g. m00 = -2, local x from 1 to 3, m01 = 0, m03 = 10 gives worldMinX = -2*3+10
        // = 4 and worldMaxX = -2*1+10 = 8.
        float worldMinX = theMatrix.m00 * (theMatrix.m00 >= 0 ? minLX : maxLX) + theMatrix.m01 * (theMatrix.m01 >= 0 ? minLY : maxLY) + theMatrix.m03;
        float worldMaxX = theMatrix.m00 * (theMatrix.m00 >= 0 ? maxLX : minLX) + theMatrix.m01 * (theMatrix.m01 >= 0 ? maxLY : minLY) + theMatrix.m03;
        float worldMinY = theMatrix.m10 * (theMatrix.m10 >= 0 ? minLX : maxLX) + theMatrix.m11 * (theMatrix.m11 >= 0 ? minLY : maxLY) + theMatrix.m13;
        float worldMaxY = theMatrix.m10 * (theMatrix.m10 >= 0 ? maxLX : minLX) + theMatrix.m11 * (theMatrix.m11 >= 0 ? maxLY : minLY) + theMatrix.m13;

        // The mapped center is folded in so the result matches the XY extent from GetBounds.
        float centerX = theMatrix.m00 * _center.x + theMatrix.m01 * _center.y + theMatrix.m03;
        float centerY = theMatrix.m10 * _center.x + theMatrix.m11 * _center.y + theMatrix.m13;
        theMin = new Vector2(worldMinX < centerX ? worldMinX : centerX, worldMinY < centerY ? worldMinY : centerY);
        theMax = new Vector2(worldMaxX > centerX ? worldMaxX : centerX, worldMaxY > centerY ? worldMaxY : centerY);
    }

    /// <summary>
    /// Returns the local center, zero after SetBounds, with z set to 0.
    /// </summary>
    public Vector3 GetCenter() { return _center; }

    public float GetSize()
    {
        // World lengths of the left and bottom edges, so the transform's scale is included; the
        // larger one is returned.
        float height = Vector3.Distance(_transform.TransformPoint(_bottomLeft), _transform.TransformPoint(_topLeft));
        float width = Vector3.Distance(_transform.TransformPoint(_bottomLeft), _transform.TransformPoint(_bottomRight));
        return (height > width) ? height : width;
    }

    public void DrawGizmos()
    {
        // Gizmos calls draw only inside Unity's gizmo callbacks; a unit cube marks the center and
        // four lines outline the rectangle.
        Gizmos.DrawCube(_transform.TransformPoint(_center), new Vector3(1.0f, 1.0f, 1.0f));
        Gizmos.DrawLine(_transform.TransformPoint(_topLeft), _transform.TransformPoint(_topRight));
        Gizmos.DrawLine(_transform.TransformPoint(_topRight), _transform.TransformPoint(_bottomRight));
        Gizmos.DrawLine(_transform.TransformPoint(_bottomRight), _transform.TransformPoint(_bottomLeft));
        Gizmos.DrawLine(_transform.TransformPoint(_bottomLeft), _transform.TransformPoint(_topLeft));
    }
}
