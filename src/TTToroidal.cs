using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pure math helpers for the bounded toroidal world: both axes wrap
/// around the world extent with a hard seam. All helpers are
/// period-parameterized and side-effect free.
/// </summary>
public static class TTToroidal
{
    //bit flags for BorderFlags / TileSlotFlags
    public const byte FlagLeft = 1;
    public const byte FlagRight = 2;
    public const byte FlagDown = 4;
    public const byte FlagUp = 8;
    public const int TileSlotCount = 9;

    //processing order for the 9 tile slots
    public static readonly int[] SpatialSlotOrder = { 6, 2, 8, 3, 0, 4, 5, 1, 7 };
    //per-slot grid cell offset
    public static readonly int[] TileCellX = { 0, 1, -1, 0, 0, 1, -1, 1, -1 };
    public static readonly int[] TileCellY = { 0, 0, 0, -1, 1, -1, -1, 1, 1 };

    /// <summary>
    /// Indexed as (dy + 1) * 3 + (dx + 1). Example: cell (1,-1) gives index 2, which is slot 5.
    /// </summary>
    private static readonly int[] TileSlotByCell =
    {
        //dx = -1   0  +1
        6, 3, 5, //dy = -1 (down-left, down, down-right)
        2, 0, 1, //dy =  0 (left, center, right)
        8, 4, 7, //dy = +1 (up-left, up, up-right)
    };

    /// <summary>
    /// The shift that snaps <paramref name="theValue"/> into the canonical band
    /// around zero for one wrap seam <paramref name="thePeriod"/>. Ties land on
    /// +period/2 deterministically.
    /// </summary>
    public static float CanonicalShift(float theValue, float thePeriod)
    {
        // A non-positive period means the axis does not wrap.
        if (thePeriod <= 0f)
        {
            return 0f;
        }
        // Example with period 10: 7 gives -3, 5 gives -5, and -5 stays -5. Results always lie in
        // [-5, 5).
        return -Mathf.Floor(theValue / thePeriod + 0.5f) * thePeriod;
    }

    public static Vector2 CanonicalShift(Vector2 thePoint, Vector2 thePeriod)
    {
        return new Vector2(CanonicalShift(thePoint.x, thePeriod.x),
                           CanonicalShift(thePoint.y, thePeriod.y));
    }

    /// <summary>
    /// Snaps a point into the canonical band; the wrap seam lives at
    /// +period/2 (ties land there deterministically).
    /// </summary>
    public static float Canonicalize(float theValue, float thePeriod)
    {
        return theValue + CanonicalShift(theValue, thePeriod);
    }

    public static Vector2 Canonicalize(Vector2 thePoint, Vector2 thePeriod)
    {
        return thePoint + CanonicalShift(thePoint, thePeriod);
    }

    /// <summary>
    /// Shortest signed difference theTo - theFrom, canonicalized. Its
    /// magnitude never exceeds half the period per axis.
    /// </summary>
    public static float ShortestDelta(float theFrom, float theTo, float thePeriod)
    {
        // Example with period 10: from 4 to -4 the raw delta -8 becomes +2.
        return Canonicalize(theTo - theFrom, thePeriod);
    }

    public static Vector2 ShortestDelta(Vector2 theFrom, Vector2 theTo, Vector2 thePeriod)
    {
        return Canonicalize(theTo - theFrom, thePeriod);
    }

    /// <summary>
    /// The representative of <paramref name="thePoint"/> (mod period) closest
    /// to <paramref name="theReference"/>.
    /// </summary>
    public static Vector2 WrapToward(Vector2 thePoint, Vector2 theReference, Vector2 thePeriod)
    {
        return theReference + ShortestDelta(theReference, thePoint, thePeriod);
    }

    /// <summary>
    /// Linear interpolation along the shortest seam-crossing path; endpoints
    /// on opposite sides of the wrap glide instead of flying across the world.
    /// </summary>
    public static Vector2 Lerp(Vector2 theFrom, Vector2 theTo, float theT, Vector2 thePeriod)
    {
        // The result is not canonicalized and can lie outside the band partway through.
        return theFrom + ShortestDelta(theFrom, theTo, thePeriod) * theT;
    }

    /// <summary>
    /// Arithmetic mean in wrap space: the first sample is the anchor, the
    /// remaining samples snap onto its shortest-wrap side each. A plain float
    /// average positions two points straddling the seam at the world center
    /// instead of on both sides of it.
    /// </summary>
    public static Vector2 Mean(IReadOnlyList<Vector2> thePoints, Vector2 thePeriod)
    {
        int aCount = thePoints != null ? thePoints.Count : 0;
        if (aCount == 0)
        {
            // A null or empty list gives the origin.
            return Vector2.zero;
        }

        Vector2 aAnchor = thePoints[0];
        Vector2 aSum = aAnchor;
        for (int i = 1; i < aCount; i++)
        {
            // Example with period 10: 4.5 and -4.5. The second point wraps to 5.5, the mean is 5,
            // and canonicalizing gives -5, on the seam instead of at 0.
            aSum += WrapToward(thePoints[i], aAnchor, thePeriod);
        }
        return Canonicalize(aSum / aCount, thePeriod);
    }

    /// <summary>
    /// True if the world-space AABB sticks out of the axis-aligned world extent
    /// (theHalfExtents = world bounds half extents).
    /// </summary>
    public static bool CrossesBorder(Bounds theWorldBounds, Vector2 theHalfExtents)
    {
        // The comparisons are strict, so bounds that exactly touch the border do not count as
        // crossing.
        return theWorldBounds.min.x < -theHalfExtents.x
               || theWorldBounds.max.x > theHalfExtents.x
               || theWorldBounds.min.y < -theHalfExtents.y
               || theWorldBounds.max.y > theHalfExtents.y;
    }

    /// <summary>
    /// Which world borders the AABB sticks out of, as FlagLeft / FlagRight /
    /// FlagDown / FlagUp (0 = fully interior).
    /// </summary>
    public static byte BorderFlags(Bounds theWorldBounds, Vector2 theHalfExtents)
    {
        byte aFlags = 0;
        if (theWorldBounds.min.x < -theHalfExtents.x)
        {
            aFlags |= FlagLeft;
        }
        if (theWorldBounds.max.x > theHalfExtents.x)
        {
            aFlags |= FlagRight;
        }
        if (theWorldBounds.min.y < -theHalfExtents.y)
        {
            aFlags |= FlagDown;
        }
        if (theWorldBounds.max.y > theHalfExtents.y)
        {
            aFlags |= FlagUp;
        }
        return aFlags;
    }

    /// <summary>
    /// World-space offset of a tile slot (0..8, see TileCellX/TileCellY).
    /// </summary>
    public static Vector2 TileOffset(int theSlot, Vector2 thePeriod)
    {
        switch (theSlot)
        {
            case 1: return new Vector2(thePeriod.x, 0f);
            case 2: return new Vector2(-thePeriod.x, 0f);
            case 3: return new Vector2(0f, -thePeriod.y);
            case 4: return new Vector2(0f, thePeriod.y);
            case 5: return new Vector2(thePeriod.x, -thePeriod.y);
            case 6: return new Vector2(-thePeriod.x, -thePeriod.y);
            case 7: return new Vector2(thePeriod.x, thePeriod.y);
            case 8: return new Vector2(-thePeriod.x, thePeriod.y);
            default: return Vector2.zero;
        }
    }

    /// <summary>
    /// Tile slot of a grid cell, -1 if out of the 3x3 block.
    /// </summary>
    public static int TileSlot(int theDx, int theDy)
    {
        if (theDx < -1 || theDx > 1 || theDy < -1 || theDy > 1)
        {
            return -1;
        }
        return TileSlotByCell[(theDy + 1) * 3 + (theDx + 1)];
    }

    /// <summary>
    /// Which borders a non-center tile slot borders (slot 0 returns 0).
    /// </summary>
    public static byte TileSlotFlags(int theSlot)
    {
        // Each flag names the border opposite the slot's offset. Slot 1 shifts by +period.x and
        // pairs with FlagLeft; slot 3 shifts by -period.y and pairs with FlagUp.
        switch (theSlot)
        {
            case 1: return FlagLeft;
            case 2: return FlagRight;
            case 3: return FlagUp;
            case 4: return FlagDown;
            case 5: return FlagLeft | FlagUp;
            case 6: return FlagRight | FlagUp;
            case 7: return FlagLeft | FlagDown;
            case 8: return FlagRight | FlagDown;
            default: return 0;
        }
    }

    /// <summary>
    /// Fills theTarget[theStartIndex .. +8] with the 9 tile offsets.
    /// </summary>
    public static void FillTileOffsets(Vector2 thePeriod, Vector2[] theTarget, int theStartIndex)
    {
        // theTarget needs at least theStartIndex + 9 entries. Position i holds slot i, so the
        // first entry is the zero offset.
        for (int i = 0; i < TileSlotCount; i++)
        {
            theTarget[theStartIndex + i] = TileOffset(i, thePeriod);
        }
    }

    /// <summary>
    /// Shift to put a footprint AABB back inside a viewport's readable area
    /// (center within theHalfExtents * (1 + theMarginFraction) per axis).
    /// Zero if already inside.
    /// </summary>
    public static Vector2 RestrictShift(Vector2 theCenter, Vector2 theHalfExtents, float theMarginFraction)
    {
        // Each axis moves at most one full width, 2 * halfExtents. Example: halfExtents 10 and
        // margin 0.1 give a limit of 11, so center 12 shifts by -20 to -8.
        Vector2 aShift = Vector2.zero;
        float aLimitX = theHalfExtents.x * (1f + theMarginFraction);
        float aLimitY = theHalfExtents.y * (1f + theMarginFraction);
        if (theCenter.x < -aLimitX)
        {
            aShift.x = theHalfExtents.x * 2f;
        }
        else if (theCenter.x > aLimitX)
        {
            aShift.x = -theHalfExtents.x * 2f;
        }
        if (theCenter.y < -aLimitY)
        {
            aShift.y = theHalfExtents.y * 2f;
        }
        else if (theCenter.y > aLimitY)
        {
            aShift.y = -theHalfExtents.y * 2f;
        }
        return aShift;
    }

    /// <summary>
    /// True when the local footprint (+ margin) can overlap itself across the
    /// wrap seam: the 3x3 world-tiling would then render a layer twice.
    /// </summary>
    public static bool SelfOverlaps(Vector2 theAabbSize, Vector2 thePeriod, float theMargin)
    {
        // An exact fit counts as overlapping. Example: period 20, size 18 and margin 1 give 20 >=
        // 20, which is true.
        return theAabbSize.x + 2f * theMargin >= thePeriod.x
               || theAabbSize.y + 2f * theMargin >= thePeriod.y;
    }
}
