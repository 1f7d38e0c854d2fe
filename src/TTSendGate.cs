/// <summary>
/// Fixed-interval send throttle for high-volume senders.
///
/// Schedules slots at multiples of <see cref="Interval"/>. Each slot fires no
/// more than once across all callers that consult the same gate — the first
/// <see cref="TryOpen"/> call after the next slot passes opens the gate and
/// schedules the next one, everyone after waits for it.
///
/// The gate opens slightly early, by a tolerance of half the smaller of the
/// frame delta time and the interval. If the gate fell behind, the next slot
/// is re-anchored to the current time; if the next slot would come less than
/// half an interval away, one slot is skipped — so we skip whole slots, never
/// squeeze a send in between. Idle phases (no change to broadcast) re-anchor
/// the slot to the current time via <see cref="Restart"/>, so transitions out
/// of idle aren't penalised by leftover phase offset.
/// </summary>
public struct TTSendGate
{
    private readonly double itsInterval;
    private double itsNextSlot;

    public TTSendGate(double theIntervalSeconds)
    {
        itsInterval = theIntervalSeconds;
        itsNextSlot = 0.0;
    }

    public double Interval
    {
        get { return itsInterval; }
    }

    public bool TryOpen(double theNow, double theFrameDeltaTime)
    {
        // Example: with interval 0.1 and frame delta 0.016, the tolerance is 0.008, so a frame
        // landing just before the slot still sends. A negative delta gives no early opening.
        double aTolerance = 0.5 * (theFrameDeltaTime < itsInterval ? theFrameDeltaTime : itsInterval);
        if (aTolerance < 0.0)
            aTolerance = 0.0;
        if (theNow < itsNextSlot - aTolerance)
            return false;

        // Advancing from the old slot, not from theNow, keeps the slots on their fixed grid while
        // the gate keeps pace.
        itsNextSlot += itsInterval;
        if (itsNextSlot <= theNow)
        {
            // Fell behind by a whole interval or more. Re-anchoring here drops the missed slots
            // instead of firing them back to back.
            itsNextSlot = theNow + itsInterval;
        }
        else if ((itsNextSlot - theNow) < 0.5 * itsInterval)
        {
            // Example: with interval 0.1, opening at 0.095 against slot 0.1 moves next to 0.2.
            // That is 0.105 away, so nothing is skipped. Had next been within 0.05, it would move
            // one slot further.
            itsNextSlot += itsInterval;
        }
        return true;
    }

    public void Restart(double theNow)
    {
        itsNextSlot = theNow + itsInterval;
    }
}
