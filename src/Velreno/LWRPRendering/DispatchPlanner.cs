/*
 * Turns one frame's per-layer visibility and wrap cells into an ordered stream of sink calls. Plan
 * splits the layout's units into runs of one root each. For each root, PlanRoot first gathers the
 * distinct absolute cells the root is seen in, then replays the root's units once per cell in
 * sorted order. Scratch arrays persist between plans and hold every root's cell keys back to back
 * in CopyKeys. Unbaked units visible in every slot skip the per-cell replay and are sent once.
 */
using System;
using UnityEngine;

namespace Velreno.LWRPRendering
{
    /// <summary>
    /// Orders one frame's draws of the cached layers: per root object, per wrap copy (absolute
    /// cell), the units in layer order. Copies of a root whose eraser reaches its own neighbour
    /// copy are isolated by a depth clear, so one copy's eraser cannot cut into another.
    /// </summary>
    public static class DispatchPlanner
    {
        public enum UnitKind : byte
        {
            Unbaked,
            ImageLayer,
            MergedRun,
            BakedLayer
        }

        public enum DrawKind : byte
        {
            Combined,
            Content,
            Eraser,
            MergedContent
        }

        /// <summary>
        /// LayerFirst to LayerLast is an inclusive layer range; LayerFirst anchors the unit, giving
        /// its root and wrap cell, and is the layer index passed to the sink.
        /// </summary>
        public struct Unit
        {
            public UnitKind Kind;
            public int LayerFirst;
            public int LayerLast;
            public int UnbakedIdx;
            public bool HasEraser;
            public bool HasContent;
            public int SharedLayerInstanceId;
        }

        /// <summary>
        /// VisibleSlots has bit s set when tile slot s is visible; CellX and CellY are the layer's
        /// absolute wrap cell, and HasEraser together with SelfOverlap on any one layer isolates
        /// its root's copies.
        /// </summary>
        public struct LayerFrameState
        {
            public ushort VisibleSlots;
            public bool HasEraser;
            public bool SelfOverlap;
            public short CellX;
            public short CellY;
        }

        /// <summary>
        /// Units of one root must be adjacent and RootOfLayer must not decrease, because Plan ends
        /// a root's run at the first unit of another root and counts roots from the last layer.
        /// </summary>
        public struct Layout
        {
            public Unit[] Units;
            public int UnitCount;
            public int LayerCount;
            public int[] UnitOfLayer;
            public int[] RootOfLayer;
        }

        /// <summary>Per-root results of the last plan, kept for inspection; grown, never shrunk.</summary>
        public sealed class Scratch
        {
            public int RootCount;
            public int[] RootFirst = new int[0];
            public int[] RootLast = new int[0];
            public int[] CopyCount = new int[0];
            public int[] CopyStart = new int[0];
            public int[] CopyKeys = new int[0];
            public bool[] Isolate = new bool[0];

            /// <summary>
            /// Old contents are dropped when an array grows, which is fine because each Plan
            /// refills what it reads; doubling keeps regrowth rare.
            /// </summary>
            internal void Ensure(int theRoots, int theKeys)
            {
                if (RootFirst.Length < theRoots)
                {
                    int aSize = Mathf.Max(theRoots, RootFirst.Length * 2);
                    RootFirst = new int[aSize];
                    RootLast = new int[aSize];
                    CopyCount = new int[aSize];
                    CopyStart = new int[aSize];
                    Isolate = new bool[aSize];
                }
                if (CopyKeys.Length < theKeys)
                {
                    CopyKeys = new int[Mathf.Max(theKeys, CopyKeys.Length * 2)];
                }
            }
        }

        /// <summary>
        /// Plan is generic over a struct sink passed by ref, so calls need no boxing and state the
        /// sink keeps in its fields survives from call to call.
        /// </summary>
        public interface ISink
        {
            void Draw(int theLayerIdx, int theSlot, DrawKind theKind, int theSharedLayerInstanceId);
            void Images(int theLayerIdx, int theSlot);
            void Unbaked(int theLayerIdx, int theUnbakedIdx);
            void UnbakedCopy(int theLayerIdx, int theUnbakedIdx, int theSlot);
            void ClearDepth();
        }

        /// <summary>
        /// One bit per tile slot; a unit whose combined mask equals this counts as visible
        /// everywhere.
        /// </summary>
        const ushort AllSlots = (1 << TTToroidal.TileSlotCount) - 1;

        // A copy key is the absolute wrap cell x * 65536 + y, so plain int order is x, then y: the
        // spatial slot order of TTToroidal.
        static int PackCopy(int theX, int theY)
        {
            return theX * 65536 + theY;
        }

        public static int UnpackCopyY(int theKey)
        {
            return (short)theKey;
        }

        public static int UnpackCopyX(int theKey)
        {
            // Subtracting the signed low half leaves x in the high bits: x 2, y -1 packs to
            // 131071, whose low half reads -1, and (131071 + 1) >> 16 gives 2.
            return (theKey - (short)theKey) >> 16;
        }

        /// <summary>Bit s set when the box, moved by theShift and slot s's tile offset, meets the cull rect.</summary>
        public static ushort VisibleSlotMask(Vector2 theMin, Vector2 theMax, Vector2 theShift, Vector2[] theTileOffsets,
            int theSlots, Vector2 theCullMin, Vector2 theCullMax)
        {
            int aMask = 0;
            for (int s = 0; s < theSlots; s++)
            {
                Vector2 aOffset = theShift + theTileOffsets[s];
                // Edges are inclusive, so a box that only touches the cull rect still sets its
                // bit.
                if (theMin.x + aOffset.x <= theCullMax.x && theMax.x + aOffset.x >= theCullMin.x
                    && theMin.y + aOffset.y <= theCullMax.y && theMax.y + aOffset.y >= theCullMin.y)
                {
                    aMask |= 1 << s;
                }
            }
            return (ushort)aMask;
        }

        public static void Plan<TSink>(in Layout theLayout, LayerFrameState[] theFrame, Scratch theScratch, ref TSink theSink)
            where TSink : struct, ISink
        {
            int aLayers = theLayout.LayerCount;
            int aRoots = aLayers > 0 ? theLayout.RootOfLayer[aLayers - 1] + 1 : 0;
            // Each unit adds at most one key per slot, so layers times slots plus one is room for
            // all roots' key slices when each unit starts at its own layer.
            theScratch.Ensure(aRoots, aLayers * TTToroidal.TileSlotCount + 1);
            theScratch.RootCount = aRoots;
            for (int i = 0; i < aRoots; i++)
            {
                // -1 marks a root with no layers; RootLast is only written for roots that have
                // layers.
                theScratch.RootFirst[i] = -1;
                theScratch.CopyCount[i] = 0;
                theScratch.CopyStart[i] = 0;
                theScratch.Isolate[i] = false;
            }
            for (int i = 0; i < aLayers; i++)
            {
                int aRoot = theLayout.RootOfLayer[i];
                if (theScratch.RootFirst[aRoot] < 0)
                {
                    theScratch.RootFirst[aRoot] = i;
                }
                theScratch.RootLast[aRoot] = i;
            }

            int aKeyCount = 0;
            int u = 0;
            while (u < theLayout.UnitCount)
            {
                int aRoot = theLayout.RootOfLayer[theLayout.Units[u].LayerFirst];
                int aEnd = u;
                // Each root's keys start where the previous root's slice ended, so the running key
                // count is threaded through.
                while (aEnd < theLayout.UnitCount && theLayout.RootOfLayer[theLayout.Units[aEnd].LayerFirst] == aRoot)
                {
                    aEnd++;
                }
                aKeyCount = PlanRoot(in theLayout, theFrame, theScratch, ref theSink, aRoot, u, aEnd, aKeyCount);
                u = aEnd;
            }
        }

        static int PlanRoot<TSink>(in Layout theLayout, LayerFrameState[] theFrame, Scratch theScratch, ref TSink theSink,
            int theRoot, int theUnitFirst, int theUnitEnd, int theKeyStart) where TSink : struct, ISink
        {
            int[] aKeys = theScratch.CopyKeys;
            int aCount = 0;
            bool aIsolate = false;
            int aWholeKey = int.MinValue;
            // First pass collects the distinct cells the root is seen in, each an anchor cell plus
            // a visible slot's cell offset; a unit anchored at (0,0) and visible in a slot with
            // offset (1,0) adds key 65536.
            for (int u = theUnitFirst; u < theUnitEnd; u++)
            {
                Unit aUnit = theLayout.Units[u];
                LayerFrameState aAnchor = theFrame[aUnit.LayerFirst];
                int aMask = UnitMask(in aUnit, theFrame);
                for (int l = aUnit.LayerFirst; l <= aUnit.LayerLast; l++)
                {
                    // One layer with an eraser that overlaps its own copies is enough to isolate
                    // every copy of the root.
                    aIsolate |= theFrame[l].HasEraser && theFrame[l].SelfOverlap;
                }
                if (IsWholeUnbaked(in aUnit, aMask))
                {
                    // Drawn once with its own border copies; it adds no copy of its own.
                    aWholeKey = PackCopy(aAnchor.CellX, aAnchor.CellY);
                    continue;
                }
                for (int s = 0; s < TTToroidal.TileSlotCount; s++)
                {
                    if ((aMask & (1 << s)) != 0)
                    {
                        aCount = AddKey(aKeys, theKeyStart, aCount,
                            PackCopy(aAnchor.CellX + TTToroidal.TileCellX[s], aAnchor.CellY + TTToroidal.TileCellY[s]));
                    }
                }
            }
            // A root made only of whole unbaked units still needs one pass to be drawn, so it
            // takes the cell of the last such unit.
            if (aCount == 0 && aWholeKey != int.MinValue)
            {
                aKeys[theKeyStart] = aWholeKey;
                aCount = 1;
            }
            // Sorting puts the copies in x then y order; Isolate is only set when there are at
            // least two copies to keep apart.
            Array.Sort(aKeys, theKeyStart, aCount);
            theScratch.CopyStart[theRoot] = theKeyStart;
            theScratch.CopyCount[theRoot] = aCount;
            theScratch.Isolate[theRoot] = aIsolate && aCount > 1;

            for (int c = 0; c < aCount; c++)
            {
                // Depth is cleared between copies but never before the first, so each later copy
                // starts on empty depth.
                if (c > 0 && theScratch.Isolate[theRoot])
                {
                    theSink.ClearDepth();
                }
                int aX = UnpackCopyX(aKeys[theKeyStart + c]);
                int aY = UnpackCopyY(aKeys[theKeyStart + c]);
                for (int u = theUnitFirst; u < theUnitEnd; u++)
                {
                    Unit aUnit = theLayout.Units[u];
                    int aMask = UnitMask(in aUnit, theFrame);
                    if (IsWholeUnbaked(in aUnit, aMask))
                    {
                        // A whole unbaked unit is sent once, inside the first copy, whatever the
                        // copy count.
                        if (c == 0)
                        {
                            theSink.Unbaked(aUnit.LayerFirst, aUnit.UnbakedIdx);
                        }
                        continue;
                    }
                    LayerFrameState aAnchor = theFrame[aUnit.LayerFirst];
                    // The copy's cell is turned back into a slot relative to this unit's anchor,
                    // since units of one root may sit in different cells; a negative or invisible
                    // slot draws nothing for this unit.
                    int aSlot = TTToroidal.TileSlot(aX - aAnchor.CellX, aY - aAnchor.CellY);
                    if (aSlot >= 0 && (aMask & (1 << aSlot)) != 0)
                    {
                        Emit(in aUnit, aSlot, ref theSink);
                    }
                }
            }
            // Returns where the next root's key slice begins.
            return theKeyStart + aCount;
        }

        // A merged run draws all members per slot, so it is visible where any member is.
        static int UnitMask(in Unit theUnit, LayerFrameState[] theFrame)
        {
            int aMask = 0;
            for (int l = theUnit.LayerFirst; l <= theUnit.LayerLast; l++)
            {
                aMask |= theFrame[l].VisibleSlots;
            }
            return aMask;
        }

        // An unculled live layer is drawn whole: its CPU path copies only across the borders it crosses.
        static bool IsWholeUnbaked(in Unit theUnit, int theMask)
        {
            return theUnit.Kind == UnitKind.Unbaked && theMask == AllSlots;
        }

        /// <summary>
        /// A linear search within the root's slice keeps keys distinct; on a duplicate the count
        /// comes back unchanged.
        /// </summary>
        static int AddKey(int[] theKeys, int theStart, int theCount, int theKey)
        {
            for (int i = 0; i < theCount; i++)
            {
                if (theKeys[theStart + i] == theKey)
                {
                    return theCount;
                }
            }
            theKeys[theStart + theCount] = theKey;
            return theCount + 1;
        }

        static void Emit<TSink>(in Unit theUnit, int theSlot, ref TSink theSink) where TSink : struct, ISink
        {
            int aLayer = theUnit.LayerFirst;
            switch (theUnit.Kind)
            {
                case UnitKind.Unbaked:
                    // A partly visible unbaked layer is drawn once per visible slot instead of
                    // whole.
                    theSink.UnbakedCopy(aLayer, theUnit.UnbakedIdx, theSlot);
                    break;
                case UnitKind.ImageLayer:
                    // Leading erasers, then the images, then the remaining content, as baked.
                    if (theUnit.HasEraser)
                    {
                        theSink.Draw(aLayer, theSlot, DrawKind.Eraser, theUnit.SharedLayerInstanceId);
                    }
                    theSink.Images(aLayer, theSlot);
                    if (theUnit.HasContent)
                    {
                        theSink.Draw(aLayer, theSlot, DrawKind.Content, theUnit.SharedLayerInstanceId);
                    }
                    break;
                case UnitKind.MergedRun:
                    theSink.Draw(aLayer, theSlot, DrawKind.MergedContent, theUnit.SharedLayerInstanceId);
                    break;
                default:
                    // For baked layers, eraser and content together give Combined and eraser alone
                    // gives Eraser; content alone, or neither flag, falls back to Content.
                    DrawKind aKind = theUnit.HasEraser && theUnit.HasContent ? DrawKind.Combined
                        : theUnit.HasEraser ? DrawKind.Eraser : DrawKind.Content;
                    theSink.Draw(aLayer, theSlot, aKind, theUnit.SharedLayerInstanceId);
                    break;
            }
        }
    }
}
