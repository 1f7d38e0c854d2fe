using UnityEngine;

// Per-instance state for visual filtering of discrete sampled transforms across fixed integration steps, shared by slots and circles.
// The instance provides transform snapshots, axis assignment, respawn rules, and rest handling.
public sealed class TTTransformSmoothState
{
  public Vector2 TargetPosition;
  public Quaternion TargetRotation = Quaternion.identity;
  public float TargetScale = 1.0F;
  public Transform ParentTransform;
  // Lowpass-filtered sample speed that adapts the one-euro cutoff.
  public float FilteredSpeed { get; private set; }

  // Smoothing factor used by the most recent step.
  public float LastAlpha { get; private set; }

  // Ceiling on how far the stepped position may trail its chase target.
  public float MaxPositionLag { get; private set; }

  public float MaxPositionLead { get; private set; }

  // Seconds since the last fresh sample, for forecast ramp-up and full decay after a pause.
  public float SampleAge { get; private set; }

  // True while an exponential step is running toward an observed target.
  public bool Active { get; private set; }

  // True while a forecast from the two most recent samples is available.
  public bool HasVelocity { get; private set; }

  // Toroid-consistent per-second gap between the two most recent samples.
  public Vector2 Velocity { get; private set; }

  // Rotation axis times signed per-second turn from the two most recent samples.
  public Vector3 AngularVelocity { get; private set; }

  // Scale log-change per second from the two most recent samples.
  public float LogScaleVelocity { get; private set; }

  // Records the newest target for Step to converge toward.
  // Large gaps snap.
  // When theRest is true, forecasting returns to zero so resting at a sample is final.
  public TTTransformSmoothResult Observe( Vector2 theCurrentPosition, Quaternion theCurrentRotation,
    float theCurrentScale, Vector2 theTargetPosition, Quaternion theTargetRotation, float theTargetScale,
    float theNow, Vector2 thePeriod, float theNormalizeLength, out Vector2 thePeriodShift,
    bool theHasSendTime = false, int theSendTimeMs = 0, bool theRest = false )
  {
    float aNormalize = Mathf.Max(theNormalizeLength, TTTransformSmoothing.MIN_SCALE);
    // When either axis lacks a period, the normalize length stands in as the span for the lag,
    // lead and snap limits.
    float aSpanPeriod = thePeriod.x > 0.0F && thePeriod.y > 0.0F
      ? Mathf.Min(thePeriod.x, thePeriod.y)
      : aNormalize;
    // Derive the independent position ceilings from the current period dimensions.
    MaxPositionLag = TTTransformSmoothing.MAX_POSITION_LAG_FRACTION * aSpanPeriod;
    MaxPositionLead = TTTransformSmoothing.MAX_LOOKAHEAD_POSITION_FRACTION * aSpanPeriod;

    // thePeriodShift positions the current state's wrapped chase in the target's unwrapped frame.
    bool aChaseInProgress = Active && itsHasSample;
    thePeriodShift = TTTransformSmoothing.PeriodShift(
      aChaseInProgress ? itsLastSamplePosition : theCurrentPosition,
      theTargetPosition, thePeriod);
    Vector2 aPreviousPosition = itsHasSample ? itsLastSamplePosition : theCurrentPosition;
    Quaternion aPreviousRotation = itsHasSample ? itsLastSampleRotation : theCurrentRotation;
    float aPreviousScale = itsHasSample ? itsLastSampleScale : theCurrentScale;
    // This is the shortest wrapped gap from the previous sample, so a crossing of the wrap edge is
    // not mistaken for a long jump.
    Vector2 aRepresentedDelta = theTargetPosition - aPreviousPosition
      - TTTransformSmoothing.PeriodShift(aPreviousPosition, theTargetPosition, thePeriod);
    // A running chase uses a looser per-axis test of 45% of each period; otherwise the whole gap
    // is compared against 20% of the shorter period. Example: periods of 10 by 20 mean a 2.0 gap
    // snaps when idle but 4.5 along x is needed while chasing.
    bool aPositionGap = aChaseInProgress
      ? Mathf.Abs(aRepresentedDelta.x) > TTTransformSmoothing.SNAP_STREAM_POSITION_FRACTION
          * (thePeriod.x > 0.0F ? thePeriod.x : aNormalize)
        || Mathf.Abs(aRepresentedDelta.y) > TTTransformSmoothing.SNAP_STREAM_POSITION_FRACTION
          * (thePeriod.y > 0.0F ? thePeriod.y : aNormalize)
      : aRepresentedDelta.magnitude
        > TTTransformSmoothing.SNAP_POSITION_FRACTION * aSpanPeriod;
    // Any one channel over its limit snaps all of them; the log test is symmetric, so halving the
    // scale snaps as readily as doubling it.
    if (aPositionGap
      || Quaternion.Angle(aPreviousRotation, theTargetRotation)
        > TTTransformSmoothing.SNAP_ROTATION_DEGREES
      || TTTransformSmoothing.LogScaleRatio(aPreviousScale, theTargetScale)
        > Mathf.Log(TTTransformSmoothing.SNAP_SCALE_RATIO))
    {
      Active = false;
      FilteredSpeed = 0.0F;
      ClearVelocity();
      // The snapped sample still becomes the reference, so the next Observe measures its gap from
      // here and not from stale history.
      RememberSample(theTargetPosition, theTargetRotation, theTargetScale, theNow, theHasSendTime, theSendTimeMs);
      return TTTransformSmoothResult.Snap;
    }

    UpdateSpeedEstimate(theTargetPosition, theTargetRotation, theTargetScale,
      theNow, thePeriod, aNormalize, theHasSendTime, theSendTimeMs);
    // Rest is applied after the speed update, so the filtered speed keeps adapting while the
    // forecast is dropped.
    if (theRest)
      ClearVelocity();
    SampleAge = 0.0F;
    TargetPosition = theTargetPosition;
    TargetRotation = theTargetRotation;
    TargetScale = theTargetScale;
    Active = true;
    return TTTransformSmoothResult.Converge;
  }

  // Updates the filtered speed and the forecast from the newest sample. A first sample, or a gap above the reset
  // threshold (by send time when both samples carry one, else by receive time), starts a new burst with zero speed
  // and no forecast.
  private void UpdateSpeedEstimate( Vector2 thePosition, Quaternion theRotation, float theScale,
    float theNow, Vector2 thePeriod, float theNormalize, bool theHasSendTime, int theSendTimeMs )
  {
    bool aHasSendGap = itsHasSample && theHasSendTime && itsLastSampleHasSendTime;
    // Send times are preferred because they ignore network jitter in arrival; the int difference
    // is in milliseconds.
    float aGapSeconds = aHasSendGap ? (theSendTimeMs - itsLastSampleSendTimeMs) * 0.001F
      : theNow - itsLastSampleTime;
    if (!itsHasSample || aGapSeconds > TTTransformSmoothing.SAMPLE_GAP_RESET_SECONDS)
    {
      FilteredSpeed = 0.0F;
      ClearVelocity();
      RememberSample(thePosition, theRotation, theScale, theNow, theHasSendTime, theSendTimeMs);
      return;
    }
    // Equal or reordered timestamps are not used to update speed or the sample reference, which
    // also avoids a division by zero below.
    if (aGapSeconds <= 0.0F)
      return;

    Vector2 aShift = thePosition - itsLastSamplePosition - TTTransformSmoothing.PeriodShift(
      itsLastSamplePosition, thePosition, thePeriod);
    // Per-axis speeds (span lengths/s, turns/s, log-scale/s) are compared by magnitude; the largest drives
    // the filter. The cutoff is fixed at 1 Hz; one-euro factor then uses the most recent inter-sample gap.
    float aPositionSpeed = aShift.magnitude / theNormalize / aGapSeconds;
    float aRotationSpeed = Quaternion.Angle(itsLastSampleRotation, theRotation) / 360.0F / aGapSeconds;
    float aScaleSpeed = TTTransformSmoothing.LogScaleRatio(theScale, itsLastSampleScale) / aGapSeconds;
    float aAliveSpeed = Mathf.Max(aPositionSpeed, Mathf.Max(aRotationSpeed, aScaleSpeed));
    float aFilterAlpha = TTTransformSmoothing.OneEuroAlpha(TTTransformSmoothing.D_CUTOFF, aGapSeconds);
    FilteredSpeed = aFilterAlpha * aAliveSpeed + (1.0F - aFilterAlpha) * FilteredSpeed;
    // A forecast is built only from send-time gaps; with receive time alone the velocity is
    // cleared.
    if (aHasSendGap)
    {
      (theRotation * Quaternion.Inverse(itsLastSampleRotation)).ToAngleAxis(out float aSignedAngle, out Vector3 aAxis);
      // ToAngleAxis returns an angle in 0..360; folding it into -180..180 makes the lead take the
      // shorter turn.
      if (aSignedAngle > 180.0F)
        aSignedAngle -= 360.0F;
      bool aAxisIsFinite = !float.IsNaN(aAxis.x) && !float.IsInfinity(aAxis.x)
        && aAxis.sqrMagnitude > 0.5F; // A valid normalized axis is near one; zero or NaN omits angular velocity.

      HasVelocity = true;
      Velocity = aShift / aGapSeconds;
      AngularVelocity = aAxisIsFinite ? aAxis * (aSignedAngle / aGapSeconds) : Vector3.zero;
      LogScaleVelocity = Mathf.Log(Mathf.Max(Mathf.Abs(theScale), TTTransformSmoothing.MIN_SCALE)
        / Mathf.Max(Mathf.Abs(itsLastSampleScale), TTTransformSmoothing.MIN_SCALE)) / aGapSeconds;
    }
    else
      ClearVelocity();
    RememberSample(thePosition, theRotation, theScale, theNow, theHasSendTime, theSendTimeMs);
  }

  private void ClearVelocity()
  {
    HasVelocity = false;
    Velocity = Vector2.zero;
    AngularVelocity = Vector3.zero;
    LogScaleVelocity = 0.0F;
  }

  private void RememberSample( Vector2 thePosition, Quaternion theRotation, float theScale, float theNow,
    bool theHasSendTime, int theSendTimeMs )
  {
    itsHasSample = true;
    itsLastSampleTime = theNow;
    itsLastSampleHasSendTime = theHasSendTime;
    itsLastSampleSendTimeMs = theSendTimeMs;
    itsLastSamplePosition = thePosition;
    itsLastSampleRotation = theRotation;
    itsLastSampleScale = theScale;
  }

  // Steps the caller's position, rotation, and scale toward the current target.
  // theLookaheadSeconds > 0 additionally leads the target along its forecast trail,
  // released to zero once the hold and fade windows have passed.
  // Returns true once in convergence, so the caller can stop driving these values.
  public bool Step( ref Vector2 thePosition, ref Quaternion theRotation, ref float theScale,
    float theDeltaTime, float theMinCutoff, float theBeta, float theLookaheadSeconds = 0.0F )
  {
    if (!Active)
      return true;
    // Cutoff = minCutoff + beta * FilteredSpeed, so faster motion raises alpha and reduces lag.
    // The minimum cutoff floor keeps tau finite, and a negative beta is treated as zero.
    float aAlpha = Mathf.Clamp01(TTTransformSmoothing.OneEuroAlpha(
      Mathf.Max(theMinCutoff, 0.0001F) + Mathf.Max(theBeta, 0.0F) * FilteredSpeed, theDeltaTime));
    LastAlpha = aAlpha;
    SampleAge += theDeltaTime;

    Vector2 aChaseTarget = TargetPosition;
    Quaternion aChaseRotation = TargetRotation;
    float aChaseScale = TargetScale;
    bool aRotationLeadActive = false;
    // Lead only while a forecast is available.
    float aLeadSeconds = HasVelocity ? TTTransformSmoothing.LeadSeconds(SampleAge, theLookaheadSeconds) : 0.0F;
    if (aLeadSeconds > 0.0F)
    {
      // Each lead is capped: position by 5% of the shorter period, rotation by 20 degrees, and
      // scale by a factor of 1.25 either way.
      Vector2 aPositionLead = Vector2.ClampMagnitude(Velocity * aLeadSeconds, MaxPositionLead);
      float aPredictorSpeed = AngularVelocity.magnitude;
      float aAngularLeadDegrees = Mathf.Min(aPredictorSpeed * aLeadSeconds,
        TTTransformSmoothing.MAX_LOOKAHEAD_ROTATION_DEGREES);
      float aLogScaleLeadCap = Mathf.Log(TTTransformSmoothing.MAX_LOOKAHEAD_SCALE_RATIO);
      float aLogScaleLead = Mathf.Clamp(LogScaleVelocity * aLeadSeconds, -aLogScaleLeadCap, aLogScaleLeadCap);
      // While any lead is non-zero the step cannot settle, because the chase target still differs
      // from the real target.
      aRotationLeadActive = aPositionLead != Vector2.zero || aAngularLeadDegrees > 0.0F || aLogScaleLead != 0.0F;
      aChaseTarget += aPositionLead;
      if (aAngularLeadDegrees > 0.0F)
        aChaseRotation = Quaternion.AngleAxis(aAngularLeadDegrees,
          AngularVelocity / aPredictorSpeed) * TargetRotation;
      aChaseScale *= Mathf.Exp(aLogScaleLead);
    }

    thePosition = thePosition + (aChaseTarget - thePosition) * aAlpha;
    theRotation = Quaternion.Slerp(theRotation, aChaseRotation, aAlpha);
    theScale = Mathf.Lerp(theScale, aChaseScale, aAlpha);

    Vector2 aPositionGap = aChaseTarget - thePosition;
    float aPositionGapMagnitude = aPositionGap.magnitude;
    // If the gap exceeds the cap, the position is pulled onto the chase-to-position line at
    // exactly MaxPositionLag, whatever alpha is.
    if (aPositionGapMagnitude > MaxPositionLag)
      thePosition = aChaseTarget - aPositionGap * (MaxPositionLag / aPositionGapMagnitude);
    float aRotationGap = Quaternion.Angle(theRotation, aChaseRotation);
    if (aRotationGap > TTTransformSmoothing.MAX_ROTATION_LAG_DEGREES)
      theRotation = Quaternion.RotateTowards(theRotation, aChaseRotation,
        aRotationGap - TTTransformSmoothing.MAX_ROTATION_LAG_DEGREES);

    // Convergence is tested against the true target rather than the led target, so settling snaps
    // onto the received sample.
    bool aConverged = !aRotationLeadActive
      && (TargetPosition - thePosition).magnitude < TTTransformSmoothing.SETTLE_POSITION_EPSILON
      && Quaternion.Angle(theRotation, TargetRotation) < TTTransformSmoothing.SETTLE_ROTATION_DEGREES
      && Mathf.Abs(theScale - TargetScale) < TTTransformSmoothing.SETTLE_SCALE_EPSILON;
    if (!aConverged)
      return false;

    // On settling the values snap exactly to the target and Active turns off, so later Steps
    // return true without moving anything.
    thePosition = TargetPosition;
    theRotation = TargetRotation;
    theScale = TargetScale;
    Active = false;
    return true;
  }

  // Clears the chain to its just-enabled state, so the next Observe snaps instead of trusting stale history.
  public void Reset()
  {
    Active = false;
    FilteredSpeed = 0.0F;
    ClearVelocity();
    // Clearing the sample flag makes the next Observe compare against the displayed transform and
    // begin a new burst.
    itsHasSample = false;
  }

  // Sample bookkeeping for the toroid-consistent velocity estimator.
  private bool itsHasSample;
  private float itsLastSampleTime;
  private bool itsLastSampleHasSendTime;
  private int itsLastSampleSendTimeMs;
  private Vector2 itsLastSamplePosition;
  private Quaternion itsLastSampleRotation = Quaternion.identity;
  private float itsLastSampleScale = 1.0F;
}
