using UnityEngine;

// Stateless math kernels shared by TTTransformSmoothing (slots) and TTCircle (circles),
// so the two implementations cannot diverge in their math.
public static class TTTransformSmoothing
{
  // Cutoff of the adaptive filter's derivative (velocity) lowpass, in Hz.
  public const float D_CUTOFF = 1.0F;
  // A sample gap above this fraction of the shorter period is a respawn, not motion.
  public const float SNAP_POSITION_FRACTION = 20.0F / 100.0F;
  // While a chase is running, a per-axis gap above this fraction of that axis' period is a respawn.
  public const float SNAP_STREAM_POSITION_FRACTION = 45.0F / 100.0F;
  // A rotation gap above this many degrees in one sample is treated as a respawn and snapped instead.
  public const float SNAP_ROTATION_DEGREES = 60.0F;
  // A scale ratio above this factor in one sample is treated as a respawn and snapped instead.
  public const float SNAP_SCALE_RATIO = 2.0F;
  // Hard cap on how far behind the target the view may trail, as a fraction of the period its gap is taken along.
  public const float MAX_POSITION_LAG_FRACTION = 20.0F / 100.0F;
  // Hard cap on how far behind the target the displayed rotation may trail, in degrees.
  public const float MAX_ROTATION_LAG_DEGREES = 90.0F;
  // Samples arriving more than this many seconds apart after the last one are treated as the first of a new burst.
  public const float SAMPLE_GAP_RESET_SECONDS = 0.5F;
  // Maximum positional lead, as a fraction of the shorter period.
  public const float MAX_LOOKAHEAD_POSITION_FRACTION = 5.0F / 100.0F;
  // Maximum angular lead, in degrees.
  public const float MAX_LOOKAHEAD_ROTATION_DEGREES = 20.0F;
  // Maximum logarithmically forecast scale multiplier.
  public const float MAX_LOOKAHEAD_SCALE_RATIO = 1.25F;
  // Lead is kept in full up to this sample age, in seconds.
  public const float LOOKAHEAD_HOLD_SECONDS = 0.3F;
  // Lookahead field fades back to zero over this many seconds after the hold window, so a long pause can't coast.
  public const float LOOKAHEAD_FADE_SECONDS = 0.2F;
  // Convergence thresholds; all of them must hold before a step settles on the target.
  public const float SETTLE_POSITION_EPSILON = 0.001F;
  public const float SETTLE_ROTATION_DEGREES = 0.1F;
  public const float SETTLE_SCALE_EPSILON = 0.001F;
  // Floor for magnitudes before divisions and logarithms.
  internal const float MIN_SCALE = 1.0E-06F;

  // One-euro smoothing factor for an exponential lowpass at the given cutoff frequency:
  // time constant = 1 / (2 * PI * cutoff). Non-positive delta times pass through undamped.
  public static float OneEuroAlpha( float theCutoff, float theDeltaTime )
  {
    if (theDeltaTime <= 0.0F)
      return 1.0F;
    // Example: a 1 Hz cutoff gives tau of about 0.159 s, so a delta time of 0.016 s yields an
    // alpha of about 0.091.
    float aTau = 1.0F / (2.0F * Mathf.PI * theCutoff);
    return 1.0F / (1.0F + aTau / theDeltaTime);
  }

  // How far ahead of the sample the target leads, in seconds: zero for a fresh sample, rising exponentially
  // toward the lookahead, then released linearly to zero over the fade window once the hold window has passed.
  public static float LeadSeconds( float theSampleAge, float theLookaheadSeconds )
  {
    if (theLookaheadSeconds <= 0.0F || theSampleAge <= 0.0F)
      return 0.0F;
    // Example: with a lookahead of 0.1 s and an age of 0.1 s the lead is about 0.063 s; it
    // approaches 0.1 s as the sample ages.
    float aLead = theLookaheadSeconds * (1.0F - Mathf.Exp(-theSampleAge / theLookaheadSeconds));
    // After the hold window the lead falls linearly, reaching zero at an age of 0.5 s (0.3 s hold
    // plus 0.2 s fade).
    if (theSampleAge > LOOKAHEAD_HOLD_SECONDS)
      aLead *= Mathf.Clamp01(1.0F - (theSampleAge - LOOKAHEAD_HOLD_SECONDS) / LOOKAHEAD_FADE_SECONDS);
    return aLead;
  }

  // Whole-period shift taking the next sample onto its wrapped bucket relative to an unwrapped current position:
  // the direct delta minus the toroid shortest-arc delta, snapped to whole periods per axis.
  public static Vector2 PeriodShift( Vector2 theFrom, Vector2 theTo, Vector2 thePeriod )
  {
    Vector2 aDirect = theTo - theFrom;
    Vector2 aShortest = TTToroidal.ShortestDelta(theFrom, theTo, thePeriod);
    Vector2 aShift = aDirect - aShortest;
    // Rounding removes float noise so the shift is an exact multiple of the period; a non-positive
    // period means the axis does not wrap and gets no shift.
    aShift.x = thePeriod.x > 0.0F ? Mathf.Round(aShift.x / thePeriod.x) * thePeriod.x : 0.0F;
    aShift.y = thePeriod.y > 0.0F ? Mathf.Round(aShift.y / thePeriod.y) * thePeriod.y : 0.0F;
    return aShift;
  }

  // Absolute natural log of a scale ratio, symmetric across zoom in and zoom out.
  public static float LogScaleRatio( float theA, float theB )
  {
    // Magnitudes are floored before division so a zero or negative scale cannot produce an
    // infinite or NaN logarithm.
    float a = Mathf.Max(Mathf.Abs(theA), MIN_SCALE);
    float b = Mathf.Max(Mathf.Abs(theB), MIN_SCALE);
    return Mathf.Abs(Mathf.Log(a / b));
  }
}
