/*
 * Computes the world axis-aligned box that encloses a local box after the transform's rotation and
 * scale, so a turned object gets a bound that still contains it.
 */
using UnityEngine;

public static class Util
{
    /// <summary>
    /// Axis-aligned world box around a local box under the transform's rotation and scale.
    /// </summary>
    public static Bounds TransformBounds(Transform theTransform, Bounds theLocalBounds)
    {
        Vector3 aCenter = theTransform.TransformPoint(theLocalBounds.center);
        Vector3 aExtents = theLocalBounds.extents;
        Vector3 aAxisX = theTransform.TransformVector(aExtents.x, 0, 0);
        Vector3 aAxisY = theTransform.TransformVector(0, aExtents.y, 0);
        Vector3 aAxisZ = theTransform.TransformVector(0, 0, aExtents.z);
        // Each world half-size sums the absolute reach of the three transformed axes; extents
        // (1,1,0) turned 45° about z give x and y extents of about 1.414.
        aExtents.x = Mathf.Abs(aAxisX.x) + Mathf.Abs(aAxisY.x) + Mathf.Abs(aAxisZ.x);
        aExtents.y = Mathf.Abs(aAxisX.y) + Mathf.Abs(aAxisY.y) + Mathf.Abs(aAxisZ.y);
        aExtents.z = Mathf.Abs(aAxisX.z) + Mathf.Abs(aAxisY.z) + Mathf.Abs(aAxisZ.z);
        return new Bounds(aCenter, aExtents * 2);
    }
}
