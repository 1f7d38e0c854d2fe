using System.Collections.Generic;

/// <summary>
/// At-rest persistent packets.
///
/// Each slot the caller hands in the packets it's about to send; the tracker
/// diffs against last slot's send list. Anything we sent last slot that isn't
/// in this slot's batch is no longer being streamed live, so it ends up in the
/// at-rest queue. Anything that reappears is implicitly removed because it's
/// in this slot's send set again ("any packet that is sent again isn't at
/// rest") — the at-rest list is rebuilt fresh each slot.
/// </summary>
public sealed class TTRestTracker<T> where T : class
{
    /// <summary>
    /// Each slot's caller passes the full send list. theAtRest is overwritten, not appended to, so
    /// hold on to its contents only until the next call.
    /// </summary>
    public void EndSlot(List<T> theSent, List<T> theAtRest)
    {
        theAtRest.Clear();

        for (int aIdx = 0; aIdx < itsPrevious.Count; ++aIdx)
        {
            T aPrev = itsPrevious[aIdx];
            if (aPrev == null)
                continue;
            // Uses List.Contains, so membership is by T's equality and each previous item costs a
            // linear scan of theSent.
            if (theSent.Contains(aPrev))
                continue;
            theAtRest.Add(aPrev);
        }

        // Swapping the two lists keeps a copy of theSent without allocating each slot. Later edits
        // by the caller to theSent don't reach itsPrevious.
        List<T> aSpare = itsSpare;
        aSpare.Clear();
        aSpare.AddRange(theSent);
        itsSpare = itsPrevious;
        itsPrevious = aSpare;
    }

    public void Clear()
    {
        itsPrevious.Clear();
        itsSpare.Clear();
    }

    private List<T> itsPrevious = new List<T>();
    private List<T> itsSpare = new List<T>();
}
