/*
 * Plays a key-framed loop on one scene-graph node, writing interpolated alpha, position, rotation,
 * scale and depth through the base node's setters. The constructor turns the animation types into
 * flags and fills itsKeyFramesOptimizedForward with one builder: circle points for linear
 * rotation, a resampled straight segment for linear moves, Catmull-Rom resampling, or a copy of
 * the source keys. Each tick, UpdateAnimations advances itsAnimationTimeCurrent by delta time
 * times speed and pulls it toward any pending network target. AnimateAuto then samples at current
 * time plus itsAnimationTimeOffset, wrapped to the loop length. Sampling settings sit in static
 * fields shared by all instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The loop length is the time of the last entry in itsKeyFrames (see GetAnimationLength). Every
/// wrap, phase and sync calculation below uses it as the period, and a length of zero or less turns
/// sampling and convergence off.
/// </summary>
public class TTSceneGraphAnimation : TTSceneGraphNode
{
    //////////////////
    // BEGIN OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE 
    //////////////////

    private INetwork itsNetwork; // network type of app instance

    /// <summary>
    /// Starts true, so a new animation does not advance in UpdateAnimations until StartAnimation or
    /// SetPaused passes false.
    /// </summary>
    private bool itsPaused = true;
    private TTSceneGraphNode itsNode;
    /// <summary>
    /// Source key frames as passed to the constructor; their last time sets the loop length. The
    /// linear-rotation builder sets the last frame's time to 1.0, and the linear-transform builder
    /// sets frame 2's time to 1.0.
    /// </summary>
    private TTAnimationKeyFrame[] itsKeyFrames;
    /// <summary>
    /// Frames actually sampled by Animate. It stays null when the copy/Catmull-Rom builder sees
    /// fewer than two source frames, and Animate then returns without touching the node.
    /// </summary>
    private TTAnimationKeyFrame[] itsKeyFramesOptimizedForward;
    public TTAnimationKeyFrame[] GetKeyFramesOptimizedForward() { return itsKeyFramesOptimizedForward; }

    public Guid GetNodeID() { return itsNode.GetID(); }

    /// <summary>
    /// Cursor handed by reference to TTKeyFrameLookup.Find in the pause-aware sampling path.
    /// Animate reads the frame before the returned index, so that index must be at least 1, which
    /// is where the cursor starts.
    /// </summary>
    private int     itsKeyCursor = 1;
    /// <summary>
    /// Computed once in the constructor, after the builders have run, and passed to every Find
    /// call.
    /// </summary>
    private bool    itsKeyTimesSorted;

    // Static cached copies of settings so that we don't have to access the 
    // SettingsManager on every animation frame - this can cost calls into C++ that can hamper performance.
    // The settings are refreshed whenever a subscribed setting reports a change.
    private static bool itsDoCatmullRomInterpolation = false;
    private static bool itsIncludeAnimationPauses = false;
    private static bool itsVideoRealtimeRecording = false;
    /// <summary>
    /// Seconds per recorded frame when recording in non-realtime mode. It is 1/30 until the
    /// settings are first read; a framerate setting of 60 gives about 0.0167.
    /// </summary>
    private static float itsVideoRecordingFramerateDelta = 1.0f / 30.0f;
    /// <summary>
    /// Set by the first constructor call so that only one instance subscribes
    /// HandleSettingsChanged; later instances reuse the cached statics.
    /// </summary>
    private static bool s_settingsSubscribed = false;

    private bool itsManualControlEnabled;

    /// <summary>
    /// Rate that maps loop time to a frame index in Animate and sizes the resampled arrays; at 60,
    /// a time of 0.5 is frame 30. For linear rotation the constructor replaces it with
    /// itsFramesPerSecondLinearRotation.
    /// </summary>
    private int itsFramesPerSecond = 60;
    private int itsFramesPerSecondLinearRotation = 90;


    /// <summary>
    /// Added to itsAnimationTimeCurrent before every wrap, so it shifts where in the loop the node
    /// is drawn without changing the clock. It may be negative or exceed the length because
    /// sampling wraps the sum.
    /// </summary>
    private float itsAnimationTimeOffset;
    private float itsAnimationTimeCurrent;

    // network sync convergence state
    private bool  itsSyncTargetActive;
    /// <summary>
    /// Phase the local clock is pulled toward. ApplyNetworkSyncConvergence advances it at the local
    /// speed each tick, so only the phase gap is corrected, not the playback rate.
    /// </summary>
    private float itsSyncTargetTime;
    /// <summary>
    /// Phase gaps larger than this, in loop time units, are applied as an immediate snap instead of
    /// a gradual correction.
    /// </summary>
    private const float SYNC_HARD_SNAP_THRESHOLD = 0.5f;
    /// <summary>
    /// The fraction of the phase gap closed per tick is min(1, 5 × dt). At dt = 1/60 that is about
    /// 0.083, so roughly 8% of the remaining gap is closed per frame.
    /// </summary>
    private const float SYNC_CONVERGENCE_SPEED = 5.0f;

    // network offset-sync convergence state (remote recipients only)
    private bool  itsOffsetSyncActive;
    /// <summary>
    /// Fixed phase the offset converges toward. Unlike itsSyncTargetTime it is not advanced per
    /// tick, since the offset itself does not move with time.
    /// </summary>
    private float itsOffsetSyncTarget;
    /// <summary>
    /// One-Euro parameters: the convergence cutoff is OFFSET_MIN_CUTOFF + OFFSET_BETA × |filtered
    /// velocity|, and OFFSET_D_CUTOFF smooths the velocity estimate itself. A velocity of 0.8 gives
    /// a cutoff of 1.5 + 1.2 = 2.7.
    /// </summary>
    private const float OFFSET_MIN_CUTOFF = 1.5f;
    private const float OFFSET_BETA = 1.5f;
    private const float OFFSET_D_CUTOFF = 1.0f;

    // velocity estimator state (reuses TTTransformSmoothing only for the OneEuroAlpha helper)
    private bool  itsOffsetVelInit;
    /// <summary>
    /// Smoothed rate, in time units per second, at which incoming offset targets move. The previous
    /// target phase and the Time.time it arrived at are kept to difference against the next sample.
    /// </summary>
    private float itsOffsetVelFiltered;
    private float itsOffsetLastSampleTarget;
    private float itsOffsetLastSampleTime;

    /// <summary>
    /// The constructor replaces this list with the caller's list reference, so GetAnimationTypes
    /// returns that same object. The has-flags below are derived from it once and do not follow
    /// later edits.
    /// </summary>
    private System.Collections.Generic.List<TTAnimation.eAnimationType> itsAnimationTypes = new System.Collections.Generic.List<TTAnimation.eAnimationType>();
    private bool itsHasAlphaAnimation;
    private bool itsHasTransformAnimation;
    /// <summary>
    /// Set for the linear rotation, horizontal, vertical and scale types. Such animations also
    /// count as transform animations, scale their speed by itsLinearAnimationStrength, and skip the
    /// even-spacing index mapping in Animate.
    /// </summary>
    private bool itsHasLinearAnimation;
    private bool itsHasDepthAnimation;
    private float itsLinearAnimationStrength;

    /// <summary>
    /// Pivot, radius and start angle of the circle used by AnimateLinearRotation, filled by
    /// CacheLinearRotationParameters from the first source frame.
    /// </summary>
    private bool itsIsLinearRotation;
    private Vector2 itsLinearRotationPivot;
    private float itsLinearRotationRadius;
    private float itsLinearRotationStartAngle;
    Vector2 itsLinearTransformDirectionLocal;
    /// <summary>
    /// Scratch vector reused by CalculateLinearRotationKeyFrame; all three components are written
    /// before it is read.
    /// </summary>
    private Vector3 aVectorCache;

    //////////////////
    // END OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE OPTIMIZE 
    //////////////////

    public TTSceneGraphAnimation(Guid theNodeID, string theName, TTSceneGraph theSceneGraph, TTUniverse theUniverse, TTSceneGraphNode theNode, TTAnimationKeyFrameBase[] theKeyFrames, List<TTAnimation.eAnimationType> theAnimationTypes, float theSpeed, float theLinearAnimationStrength) 
                            : base(theNodeID, false, theName, false, theSceneGraph, theUniverse)
    {
        // Network service used in ProgressAnimationTime to decide whether recording may use the
        // fixed frame delta.
        itsNetwork = Locator.Resolve<INetwork>();
        // Only the first instance reads the settings and subscribes. The handler is static, so one
        // subscription refreshes the shared cache for all instances.
        if(!s_settingsSubscribed)
        {
            s_settingsSubscribed = true;
            itsDoCatmullRomInterpolation = TTGlobals.GetSetting(TTSetting.EnableCatmullRom, 0);
            itsIncludeAnimationPauses = TTGlobals.GetSettingIncludeAnimationPauses();
            itsVideoRealtimeRecording = TTGlobals.GetSetting(TTSetting.VideoRealtimeRecording, 0);
            // Integer framerate converted to seconds per frame, e.g. 30 gives 0.0333.
            itsVideoRecordingFramerateDelta = 1.0f / (int)TTGlobals.GetSettingVideoRecordingFramerate();

            TTGlobals.Animation.Subscribe(HandleSettingsChanged);
            // Recording changes are filtered to the two settings read here, while the Animation
            // subscription passes no filter.
            TTGlobals.Recording.Subscribe(HandleSettingsChanged, new TTSetting[] { TTSetting.VideoRealtimeRecording, TTSetting.VideoRecordingFramerate });
        }   

        itsIsImportantForDepth = false; 

        // itsUniverse is taken from KGFAccessor.GetObject here, not from the theUniverse argument
        // given to the base constructor.
        itsUniverse = KGFAccessor.GetObject<TTUniverse>();
        // The array cast succeeds only if the runtime array is a TTAnimationKeyFrame[] or a
        // derived array type; otherwise it throws InvalidCastException. The array is kept by
        // reference, so builders that call SetTime on these frames change the caller's frame
        // objects.
        itsKeyFrames = (TTAnimationKeyFrame[])theKeyFrames;
        itsAnimationTypes = theAnimationTypes;

        if (itsAnimationTypes.Contains(TTAnimation.eAnimationType.eAlpha))
        {
            itsHasAlphaAnimation = true;
        }

        if (itsAnimationTypes.Contains(TTAnimation.eAnimationType.eDepth))
        {
            itsHasDepthAnimation = true;
        }

        // Linear types are folded into the transform flag so that Animate's transform branch
        // writes their sampled position and rotation.
        if(itsAnimationTypes.Contains(TTAnimation.eAnimationType.eTransform) 
            || itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformRotation) 
            || itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformHorizontal) 
            || itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformVertical)
            || itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformScale))
        {
            itsHasTransformAnimation = true;
        }

        if(itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformRotation)
            || itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformHorizontal)
            || itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformVertical)
            || itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformScale))
        {
            itsHasLinearAnimation = true;
        }

        // Linear rotation samples at 90 frames per time unit instead of 60, both when building
        // frames and when mapping time to a frame index.
        if(itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformRotation))
        {
            itsFramesPerSecond = itsFramesPerSecondLinearRotation;
            itsIsLinearRotation = true;
        }
            
        // Animation uses cached values for these settings for performance reasons.
        SetAnimationSpeedLocal(theSpeed);
        itsLinearAnimationStrength = theLinearAnimationStrength;

        itsNode = theNode;

        // Builder choice is ordered. Linear rotation wins over the other linear types, any other
        // linear type uses the straight-segment builder, and everything else goes through the copy
        // or Catmull-Rom path. itsNode and the frame rate must already be set at this point.
        if(itsIsLinearRotation)
        {
            CacheLinearRotationParameters();

            CalculateFramesForLinearRotation();
        }
        else if(itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformHorizontal)
            || itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformVertical) 
            || itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformScale))
        {
            CalculateFramesForLinearTransform();
        }
        else if (itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformScale))
        {
            CalculateFramesForLinearScale();
        }
        else
        {
            CalculateHighResolutionOptimizedAnimationKeyFrames();
        }

        // AdaptTimeForFlips can leave neighbouring frames with equal times before this check runs.
        itsKeyTimesSorted = TTKeyFrameLookup.IsSorted(itsKeyFramesOptimizedForward);

    }

    public List<TTAnimation.eAnimationType> GetAnimationTypes()
    {
        return itsAnimationTypes;
    }

    public void StartAnimation(float theAnimationCreateTime, float theAnimationTimeOffset, bool theIsPaused)
    {
        // Sets the clock to the creation time and the pause state, then samples once with Animate.
        // For linear types an offset of zero keeps whatever offset is already stored, such as the
        // start fraction set by CalculateFramesForLinearTransform; other types always take the
        // given offset.
        itsAnimationTimeCurrent = theAnimationCreateTime;

        if(itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformHorizontal)
            || itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformVertical)
            || itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformRotation)
            || itsAnimationTypes.Contains(TTAnimation.eAnimationType.eLinearTransformScale))
        {
            if(theAnimationTimeOffset != 0)
            {
                itsAnimationTimeOffset = theAnimationTimeOffset;
            }
        }
        else
        {
            itsAnimationTimeOffset = theAnimationTimeOffset;
        }
        
        itsPaused = theIsPaused;
        
        Animate();
    }

    public bool GetIsPaused()
    {
        return itsPaused;
    }

    public void SetPaused(bool thePaused)
    {
        itsPaused = thePaused;
    }

    public float GetDepthChange()
    {
        return 0.0f;
    }

    public float GetPercent()
    {
        // Animate wraps the clock into [0, length), so after any sample this ratio lies in [0, 1).
        return GetAnimationTimeCurrent() / GetAnimationLength();
    }

    // Can be negative or positive.
    public void ModifyAnimationOffsetNormalized(float theDifference, float theLongestAnimationTime)
    {
        // Turns a normalized change into time: |difference| × |speed| is used as a fraction of
        // theLongestAnimationTime, and Mathf.Lerp clamps that fraction to 1. Example: difference
        // -0.1, speed 2 and longest 10 give 0.2 × 10 = 2, so the offset drops by 2 before
        // resampling.
        float lAbsDiff = Mathf.Abs(theDifference);
        lAbsDiff *= Mathf.Abs(GetAnimationSpeedTotal());
        float lRealOffsetInc = Mathf.Lerp(0.0f, theLongestAnimationTime, lAbsDiff);

        float lOffsetMul = 1.0f;
        if (theDifference < 0.0f)
        {
            lOffsetMul = -1.0f;
        }

        itsAnimationTimeOffset += lOffsetMul * lRealOffsetInc;
        Animate();
    }

    public void SetAnimationOffsetNormalized(float theNormalizedOffset)
    {
        // Only the magnitude is used, reduced modulo the loop length, so the stored offset is
        // never negative; e.g. -7.5 with a length of 3 gives 1.5. The else branch only runs for
        // zero and stores -0, which equals zero.
        float lAbsOffset = Mathf.Abs(theNormalizedOffset);
        lAbsOffset = lAbsOffset % GetAnimationLength();
        if (lAbsOffset > 0.0f)
        {
            itsAnimationTimeOffset = lAbsOffset;
        }
        else
        {
            itsAnimationTimeOffset = -lAbsOffset;
        }
        
        Animate();
    }

    public float GetAnimationTimeCurrent()
    {
        return itsAnimationTimeCurrent;
    }

    public void SetAnimationTimeCurrent(float theAnimationTimeCurrent)
    {
        itsAnimationTimeCurrent = theAnimationTimeCurrent;
    }

    // set time from network sync, using bounded phase convergence instead of hard snap
    public void SetAnimationTimeFromNetworkSync(float theTargetTime)
    {
        // Converts both times to phases in [0, length) and takes the shortest signed gap around
        // the loop. Example with length 4: local 3.9 and target 0.1 give -3.8, which wraps to
        // +0.2; that is under the snap threshold, so the clock converges instead of snapping.
        float lLength = GetAnimationLength();
        if (lLength <= 0) { itsAnimationTimeCurrent = theTargetTime; itsSyncTargetActive = false; return; }

        float lLocalPhase = itsAnimationTimeCurrent % lLength;
        if (lLocalPhase < 0) lLocalPhase += lLength;
        float lTargetPhase = theTargetTime % lLength;
        if (lTargetPhase < 0) lTargetPhase += lLength;

        float lPhaseDiff = lTargetPhase - lLocalPhase;
        // wrap for shortest path around loop
        float lHalfLength = lLength * 0.5f;
        if (lPhaseDiff > lHalfLength) lPhaseDiff -= lLength;
        else if (lPhaseDiff < -lHalfLength) lPhaseDiff += lLength;

        // A paused animation snaps because convergence only runs from ProgressAnimationTime, which
        // is skipped while paused.
        if (Mathf.Abs(lPhaseDiff) > SYNC_HARD_SNAP_THRESHOLD || itsPaused)
        {
            // large divergence or paused — snap directly
            itsAnimationTimeCurrent = lTargetPhase;
            itsSyncTargetActive = false;
        }
        else
        {
            // small error — hold local time and converge gradually
            itsAnimationTimeCurrent = lLocalPhase; // keep local phase, drop accumulated drift
            // Convergence then continues in ApplyNetworkSyncConvergence until the gap falls below
            // 0.001 or another sync replaces the target.
            itsSyncTargetTime = lTargetPhase;
            itsSyncTargetActive = true;
        }
    }

    // get current local time offset
    public float GetAnimationTimeOffset()
    {
        return itsAnimationTimeOffset;
    }

    // set animation time offset directly (from network sync)
    public void SetAnimationTimeOffset(float theOffset)
    {
        // Applies the offset directly and resamples. Any pending offset convergence stays active
        // and keeps pulling toward its stored target.
        itsAnimationTimeOffset = theOffset;
        Animate();
    }

    // set time offset from network sync, using bounded phase convergence instead of hard snap
    public void SetAnimationTimeOffsetFromNetworkSync(float theTargetOffset)
    {
        // Uses the same phase wrapping as SetAnimationTimeFromNetworkSync, applied to the offset,
        // and also estimates how fast targets move. It has no pause check, because offset
        // convergence runs from UpdateAnimations(float) even while paused.
        float lLength = GetAnimationLength();
        if (lLength <= 0) { itsAnimationTimeOffset = theTargetOffset; itsOffsetSyncActive = false; Animate(); return; }

        float lLocalPhase = itsAnimationTimeOffset % lLength;
        if (lLocalPhase < 0) lLocalPhase += lLength;
        float lTargetPhase = theTargetOffset % lLength;
        if (lTargetPhase < 0) lTargetPhase += lLength;

        float lRawDiff = lTargetPhase - lLocalPhase;
        float lHalfLength = lLength * 0.5f;
        if (lRawDiff > lHalfLength) lRawDiff -= lLength;
        else if (lRawDiff < -lHalfLength) lRawDiff += lLength;

        // velocity estimator (One-Euro smoothing applied to phase velocity)
        float lNow = Time.time;
        // The velocity is updated only when a previous sample exists and time has advanced. The
        // first sync, or a second sync at the same Time.time, resets the estimate to zero, which
        // also avoids dividing by a zero interval.
        if (itsOffsetVelInit && lNow > itsOffsetLastSampleTime)
        {
            float lDT = lNow - itsOffsetLastSampleTime;
            // Target motion is unwrapped across the loop seam: with length 4, a previous target of
            // 3.8 and a new target of 0.2 give -3.6, which wraps to +0.4. After 0.5 seconds that
            // is a raw velocity of 0.8.
            float lPhaseUnwrap = lTargetPhase - itsOffsetLastSampleTarget;
            if (lPhaseUnwrap > lHalfLength) lPhaseUnwrap -= lLength;
            else if (lPhaseUnwrap < -lHalfLength) lPhaseUnwrap += lLength;
            float lRawVel = lPhaseUnwrap / lDT;

            // Exponential smoothing with a fixed derivative cutoff; the weight comes from
            // TTTransformSmoothing.OneEuroAlpha for the elapsed interval.
            float lAlpha = OneEuroAlpha(OFFSET_D_CUTOFF, lDT);
            itsOffsetVelFiltered = lAlpha * lRawVel + (1.0f - lAlpha) * itsOffsetVelFiltered;
        }
        else
        {
            itsOffsetVelFiltered = 0.0f;
            itsOffsetVelInit = true;
        }
        itsOffsetLastSampleTime = lNow;
        itsOffsetLastSampleTarget = lTargetPhase;

        // The snap decision uses the gap to the new target. The converging branch leaves sampling
        // to the next ApplyOffsetSyncConvergence tick instead of calling Animate now.
        if (Mathf.Abs(lRawDiff) > SYNC_HARD_SNAP_THRESHOLD)
        {
            itsAnimationTimeOffset = lTargetPhase;
            itsOffsetSyncActive = false;
            Animate();
        }
        else
        {
            itsAnimationTimeOffset = lLocalPhase;
            itsOffsetSyncTarget = lTargetPhase;
            itsOffsetSyncActive = true;
        }
    }

    // dt-scaled convergence toward the synced offset with a velocity-adaptive cutoff.
    private void ApplyOffsetSyncConvergence(float theDeltaTime)
    {
        // Runs once per UpdateAnimations(float) call while a target is pending. It rewraps both
        // phases, takes the shortest gap and moves the offset by a damped fraction of it;
        // faster-moving targets raise the cutoff and therefore the fraction.
        if (!itsOffsetSyncActive) return;

        float lLength = GetAnimationLength();
        if (lLength <= 0) { itsOffsetSyncActive = false; return; }

        float lLocalPhase = itsAnimationTimeOffset % lLength;
        if (lLocalPhase < 0) lLocalPhase += lLength;
        float lTargetPhase = itsOffsetSyncTarget % lLength;
        if (lTargetPhase < 0) lTargetPhase += lLength;

        float lPhaseDiff = lTargetPhase - lLocalPhase;
        float lHalfLength = lLength * 0.5f;
        if (lPhaseDiff > lHalfLength) lPhaseDiff -= lLength;
        else if (lPhaseDiff < -lHalfLength) lPhaseDiff += lLength;

        // Velocity-adaptive cutoff: converge faster while the target moves quickly.
        float lOmega = OFFSET_MIN_CUTOFF
                     + OFFSET_BETA * Mathf.Abs(itsOffsetVelFiltered);
        // Clamp01 keeps each step between no movement and the full gap, so the offset never passes
        // the target. Example: a gap of 0.2 with a factor of 0.1 moves the offset by 0.02.
        float lDampFactor  = Mathf.Clamp01(OneEuroAlpha(lOmega, theDeltaTime));
        float lPhaseAdjust = lPhaseDiff * lDampFactor;
        itsAnimationTimeOffset += lPhaseAdjust;

        // snap once error is imperceptible
        if (Mathf.Abs(lPhaseDiff) < 0.001f)
        {
            // Once the gap measured at the start of this tick is below 0.001, the offset lands
            // exactly on the target phase and the pending flag clears.
            itsAnimationTimeOffset = lTargetPhase;
            itsOffsetSyncActive = false;
        }

        Animate();
    }

    // One-Euro smoothing factor for velocity-filter state.
    private static float OneEuroAlpha(float theCutoff, float theDeltaTime)
    {
        return TTTransformSmoothing.OneEuroAlpha(theCutoff, theDeltaTime);
    }

    /// <summary>
    /// Loop length, taken as the last source frame's time. A null array, as after DestroyStuff,
    /// gives 0; an existing array is assumed to hold at least one frame.
    /// </summary>
    public float GetAnimationLength()
    {
        if(itsKeyFrames == null)
        {
            return 0;
        }
        return itsKeyFrames[itsKeyFrames.Length-1].GetTime();
    }

    /// <summary>
    /// Manual control stops UpdateAnimations from advancing the clock. Offset setters and network
    /// offset convergence still resample.
    /// </summary>
    public void SetManualControlEnabled()
    {
        itsManualControlEnabled = true;
    }

    public bool GetManualControlEnabled()
    {
        return itsManualControlEnabled;
    }

    public void SyncAnimation(float theAnimationTimeCurrent, float theSessionTime)
    {

    }

    public void SetManualControlDisabled()
    {
        itsManualControlEnabled = false;
    }

    /// <summary>
    /// Without Catmull-Rom, the sampled frames are a copy of the source array that holds the same
    /// frame objects, since CopyTo copies references. With Catmull-Rom, the loop is resampled at
    /// itsFramesPerSecond and flip times are adjusted afterwards.
    /// </summary>
    private void CalculateHighResolutionOptimizedAnimationKeyFrames()
    {
        if(itsKeyFrames.Length < 2)
        {
            return;
        }

        float lAnimationLength = GetAnimationLength();
        // The frame count rounds up so that samples cover the whole loop. Length 2.0 at 60 gives
        // 120 frames 1/60 apart; length 1.01 gives 61 frames about 0.01656 apart.
        int lNumberOfFrames = Mathf.CeilToInt(lAnimationLength * itsFramesPerSecond);
        float lStepTime = lAnimationLength / lNumberOfFrames;

        if(!itsDoCatmullRomInterpolation)
        {
            itsKeyFramesOptimizedForward = new TTAnimationKeyFrame[itsKeyFrames.Length];
            itsKeyFrames.CopyTo(itsKeyFramesOptimizedForward, 0);
            return;
        }
        else
        {
            itsKeyFramesOptimizedForward = new TTAnimationKeyFrame[lNumberOfFrames];
        }
        
        float lCurrentTime = 0;
        for (int i = 0; i < itsKeyFramesOptimizedForward.Length; i++)
        {
            // Each resampled frame is built fresh, so later SetTime calls from AdaptTimeForFlips
            // do not touch the source frames.
            TTAnimationKeyFrame lKeyframe = CatmullRomInterpolateKeyFrame(lCurrentTime);

            itsKeyFramesOptimizedForward[i] = lKeyframe;
            lCurrentTime += lStepTime;
        }

        AdaptTimeForFlips();
    }

    /// <summary>
    /// Where consecutive frames' forward axes fall on opposite sides of the view plane, the later
    /// frame gets the earlier frame's time, so the pair share a time stamp. The loop bound compares
    /// pairs only up to the second-to-last frame, so the final frame's time is never changed.
    /// </summary>
    private void AdaptTimeForFlips()
    {
        for (int i = 0; i < itsKeyFramesOptimizedForward.Length; i++)
        {
            TTAnimationKeyFrame lCurrentKeyFrame = itsKeyFramesOptimizedForward[i];
            if (i + 1 < itsKeyFramesOptimizedForward.Length - 1)
            {
                TTAnimationKeyFrame lNextKeyFrame = itsKeyFramesOptimizedForward[i + 1];
                if (CheckForFlip(lCurrentKeyFrame.itsRotation, lNextKeyFrame.itsRotation))
                {
                    lNextKeyFrame.SetTime(lCurrentKeyFrame.GetTime());
                }
            }
        }
    }

    /// <summary>
    /// The pivot is the first source frame's position. The start angle is measured from up to the
    /// pivot-to-origin vector and mirrored to 360 - angle when that vector points left, giving a
    /// clockwise 0–360 angle. Example: pivot (1, 0) gives vector (-1, 0), angle 90 mirrored to 270
    /// and radius 1; at 270 the circle point is (-1, 0) + pivot = (0, 0), the origin.
    /// </summary>
    private void CacheLinearRotationParameters()
    {
        // cache rotation pivot and radius
        itsLinearRotationPivot = itsKeyFrames[0].itsPosition;
        Vector2 lVecToPivot = -1 * itsLinearRotationPivot;
        itsLinearRotationStartAngle = Vector3.Angle(Vector3.up, lVecToPivot);
        if (lVecToPivot.x < 0.0f)
        {
            itsLinearRotationStartAngle = 360.0f - itsLinearRotationStartAngle;
        }
        itsLinearRotationRadius = lVecToPivot.magnitude;
    }

    /// <summary>
    /// Forces the loop length to 1 by setting the last source frame's time, then samples the circle
    /// at 90 steps per unit. That gives ceil(1 × 90) = 90 frames at times 0 to 89/90, plus one more
    /// frame at about 1, so the array ends where it started, 91 frames in all. The pivot values
    /// repeat those of CacheLinearRotationParameters.
    /// </summary>
    private void CalculateFramesForLinearRotation()
    {
        if(itsKeyFrames.Length > 1)
        {
            itsKeyFrames[itsKeyFrames.Length - 1].SetTime(1.0f);
        }
        else
        {
            itsKeyFrames[0].SetTime(1.0f);
        }

        int lNumberOfFrames = Mathf.CeilToInt(GetAnimationLength() * itsFramesPerSecondLinearRotation);

        float lStepTime = 1.0f / itsFramesPerSecondLinearRotation;

        itsKeyFramesOptimizedForward = new TTAnimationKeyFrame[lNumberOfFrames];
        float lCurrentTime = 0;

        Vector2 lPivotPoint = itsKeyFrames[0].itsPosition;
        Vector2 lVecToPivot = -1 * lPivotPoint;
        float lStartAngle = Vector3.Angle(Vector3.up, lVecToPivot);
        if (lVecToPivot.x < 0.0f)
        {
            lStartAngle = 360.0f - lStartAngle;
        }
        float lRadius = lVecToPivot.magnitude;

        for (int i = 0; i < itsKeyFramesOptimizedForward.Length; i++)
        {
            // if linear rotation this can't be a keyframe
            TTAnimationKeyFrame lKeyFrame = CalculateLinearRotationKeyFrame(lCurrentTime, lPivotPoint, lRadius, lVecToPivot, lStartAngle);

            itsKeyFramesOptimizedForward[i] = lKeyFrame;
            lCurrentTime += lStepTime;
        }

        TTAnimationKeyFrame lkeyframePlusOne;
        lkeyframePlusOne = CalculateLinearRotationKeyFrame(lCurrentTime, lPivotPoint, lRadius, lVecToPivot, lStartAngle);

        // The extra closing frame is appended by copying into an array one element longer.
        var temp = new TTAnimationKeyFrame[itsKeyFramesOptimizedForward.Length + 1];
        itsKeyFramesOptimizedForward.CopyTo(temp, 0);
        temp[temp.Length - 1] = lkeyframePlusOne;

        itsKeyFramesOptimizedForward = new TTAnimationKeyFrame[temp.Length];
        temp.CopyTo(itsKeyFramesOptimizedForward, 0);
    }

    private void CalculateFramesForLinearTransform()
    {
        // Source frames 1 and 2 are the segment's endpoints, so at least three source frames are
        // needed.
        Vector3 lPositionStart = itsKeyFrames[1].itsPosition;
        Vector3 lPositionEnd = itsKeyFrames[2].itsPosition;

        float lDistance = Vector3.Distance(lPositionEnd, lPositionStart);
        // The start position's distance from the origin, as a fraction of the segment length:
        // start (2, 0) and end (6, 0) give 2 / 4 = 0.5.
        float lPercentOfLengthFromStartTranslation = lPositionStart.magnitude / lDistance;
        // Sets frame 2's time to 1, which becomes the loop length when frame 2 is the last frame.
        itsKeyFrames[2].SetTime(1.0f);

        int lNumberOfFrames = Mathf.CeilToInt(GetAnimationLength() * itsFramesPerSecond);

        // Dividing by count - 1 puts the last frame exactly at time 1: with 60 frames the step is
        // 1/59, and frame i is lerped at i/59.
        float lStepTime = 1.0f / (lNumberOfFrames - 1); 

        itsKeyFramesOptimizedForward = new TTAnimationKeyFrame[lNumberOfFrames];

        // Actual frame calculation
        float lCurrentTime = 0;
        for (int i = 0; i < itsKeyFramesOptimizedForward.Length; i++)
        {
            float lPercentOfStepTimeFromStart = (float)i / (lNumberOfFrames-1);
            Vector3 lPosition = Vector3.Lerp(lPositionStart, lPositionEnd, lPercentOfStepTimeFromStart);

            TTAnimationKeyFrame lKeyFrame = new TTAnimationKeyFrame(lCurrentTime, lPosition, Quaternion.identity, 1, 0, 1);
            itsKeyFramesOptimizedForward[i] = lKeyFrame;
            lCurrentTime += lStepTime;
        }

        // The start offset is that fraction of the loop, 0.5 in the example, so playback begins
        // partway along the segment. StartAnimation keeps this offset when it is given zero.
        itsAnimationTimeOffset = GetAnimationLength() * lPercentOfLengthFromStartTranslation;
    }

    private void CalculateFramesForLinearScale()
    {

    }

    /// <summary>
    /// Places a point on the circle for a time. The angle is 360 × time / length plus the start
    /// angle, with sine giving x and cosine giving y, so the point moves clockwise from up. The
    /// z-rotation 360 - angle falls one degree for every degree travelled. Example: length 1, time
    /// 0.25 and start 270 give 360°, offset (0, r) from the pivot, and rotation 270.
    /// </summary>
    private TTAnimationKeyFrame CalculateLinearRotationKeyFrame(float theAnimationTime, Vector3 thePivot, float theRadius, Vector3 theDirectionToPivot, float theStartAngle) // if rotation we can't use keyframes, they are inbetween
    {
        // Calculate rotation position around pivot.
        float lAngle = 360.0f * theAnimationTime / GetAnimationLength();
        float lAngleWithOffset = lAngle + theStartAngle;
        float lX = Mathf.Sin(Mathf.Deg2Rad * lAngleWithOffset) * theRadius;
        float lY = Mathf.Cos(Mathf.Deg2Rad * lAngleWithOffset) * theRadius;
        aVectorCache.x = lX;
        aVectorCache.y = lY;
        aVectorCache.z = 0.0f;
        Vector3 lPosition = aVectorCache + thePivot;

        float lRotationAngle = 360 - lAngle;
        Quaternion lRotation = Quaternion.Euler(0, 0, lRotationAngle);
        return new TTAnimationKeyFrame(theAnimationTime, lPosition, lRotation, 1, 0, 1);
    }

    /// <summary>
    /// Finds the first source frame later than the time, searching from index 1, and interpolates
    /// between it and its predecessor by the fraction t through that segment. Only position uses
    /// the Catmull-Rom spline; rotation, scale, depth and alpha are blended linearly.
    /// </summary>
    private TTAnimationKeyFrame CatmullRomInterpolateKeyFrame(float theAnimationTime)
    {
        // Catmull key frames
        TTAnimationKeyFrame lKeyFram0 = null;
        TTAnimationKeyFrame lKeyFram1 = null;
        TTAnimationKeyFrame lKeyFram2 = null;
        TTAnimationKeyFrame lKeyFram3 = null;

        if(itsKeyFrames.Length == 1)
        {
            lKeyFram1 = itsKeyFrames[0];
            lKeyFram2 = itsKeyFrames[0];
        }
        else if(itsKeyFrames.Length == 2)
        {
            lKeyFram1 = itsKeyFrames[0];
            lKeyFram2 = itsKeyFrames[1];
        }
        else
        {
            for (int i = 1; i < itsKeyFrames.Length; i++)
            {
                TTAnimationKeyFrame lKeyFram = itsKeyFrames[i];
                if (lKeyFram.GetTime() > theAnimationTime)
                {
                    lKeyFram2 = lKeyFram;
                    lKeyFram1 = itsKeyFrames[i - 1];

                    //Check for closed loop
                    if (itsKeyFrames.Length - i >= 2 && i > 2)
                    {
                        // Spline neighbours are used only when the segment starts at index 2 or
                        // later and a frame exists after its end; otherwise position falls back to
                        // a straight lerp. Example: five frames at times 0–4 and time 2.5 give i =
                        // 3, neighbours at frames 1 and 4, and t = 0.5.
                        lKeyFram3 = itsKeyFrames[i+1];
                        lKeyFram0 = itsKeyFrames[i+0-2];
                    }
                    break;
                }
            }
        }


        float lTimeDiff = lKeyFram2.GetTime() - lKeyFram1.GetTime();

        float t = (theAnimationTime - lKeyFram1.GetTime()) / lTimeDiff;

        Quaternion lRotation = Quaternion.Lerp(lKeyFram1.itsRotation, lKeyFram2.itsRotation, t);

        Vector2 lPosition = Vector2.zero;
        if (lKeyFram3 != null && lKeyFram0 != null)
        {
            lPosition = CatmullPointOnCurve(lKeyFram0.itsPosition, lKeyFram1.itsPosition, lKeyFram2.itsPosition, lKeyFram3.itsPosition, t);
        }
        else
        {
            lPosition = Vector2.Lerp(lKeyFram1.itsPosition, lKeyFram2.itsPosition, t);
        }
        

        float lScale = Mathf.Lerp(lKeyFram1.itsScale, lKeyFram2.itsScale, t);

        float lDepth = Mathf.Lerp(lKeyFram1.itsDepth, lKeyFram2.itsDepth, t);

        float lAlpha = Mathf.Lerp(lKeyFram1.itsAlpha, lKeyFram2.itsAlpha, t);

        return new TTAnimationKeyFrame(theAnimationTime, lPosition, lRotation, lScale, lDepth, lAlpha);
    }


    /// <summary>
    /// Rotating forward by each quaternion and dotting with forward leaves the z component of the
    /// rotated axis. A sign change means the axis crossed the plane facing the viewer, as in a 180°
    /// turn about y; an exactly zero dot on either side does not count as a flip.
    /// </summary>
    private bool CheckForFlip(Quaternion theRotationKeyFrame1, Quaternion theRotationKeyFrame2)
    {
        Vector3 v1 = theRotationKeyFrame1 * Vector3.forward;
        Vector3 v2 = theRotationKeyFrame2 * Vector3.forward;

        float lDot1 = Vector3.Dot(v1, Vector3.forward);
        float lDot2 = Vector3.Dot(v2, Vector3.forward);

        // This checks if the dot has a different sign => if it's a 180 degree flip
        if ((lDot1 > 0.0f && lDot2 < 0.0f) || (lDot1 < 0.0f && lDot2 > 0.0f))
        {
            return true;
        }
        return false;

    }

    /// <summary>
    /// For each hold interval in the parallel lists (start, position, rotation and end at the same
    /// index), every sampled frame strictly inside the interval takes the hold's position and
    /// rotation, except frame 0. The other lists must be at least as long as theListOfStartTimes.
    /// </summary>
    private void RemoveInterpolationForKeyFrames(List<float> theListOfStartTimes, List<Vector3> theListOfPositions, List<Quaternion> theListOfRotations, List<float> theListOfEndTimes)
    {
        for (int i = 0; i < theListOfStartTimes.Count; i++)
        {
            float lStartTime = theListOfStartTimes[i];
            Vector3 lPosition = theListOfPositions[i];
            Quaternion lRotation = theListOfRotations[i];
            float lEndTime = theListOfEndTimes[i];

            for (int k = 0; k < itsKeyFramesOptimizedForward.Length; k++)
            {
                if (k > 0)          // We want to keep the original first key frame for interpolation
                {
                    TTAnimationKeyFrame lKeyframe = itsKeyFramesOptimizedForward[k];
                    if (lKeyframe.GetTime() > lStartTime && lKeyframe.GetTime() < lEndTime)
                    {
                        lKeyframe.itsPosition = lPosition;
                        lKeyframe.itsRotation = lRotation;
                    }
                }
            }

        }
    }


    /// <summary>
    /// Uniform Catmull-Rom basis in nested form, with each weight halved. t = 0 gives p1 (weights
    /// 0, 1, 0, 0) and t = 1 gives p2 (weights 0, 0, 1, 0), so the curve pieces meet at the key
    /// positions.
    /// </summary>
    public static Vector2 CatmullPointOnCurve(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t, bool theNormalized = false)
    {
        Vector2 a = Vector2.zero;
        float lFirstMul = ((-t + 2.0f) * t - 1.0f) *t ;
        float lSecondMul = ((3.0f*t - 5.0f) * t * t + 2.0f);
        float lThirdMul = ((-3.0f * t + 4.0f) * t + 1.0f) * t;
        float lFourthMul = (t - 1.0f) * t * t;

        a.x = p0.x * lFirstMul * 0.5f +
                p1.x * lSecondMul * 0.5f +
                p2.x * lThirdMul * 0.5f +
                p3.x * lFourthMul * 0.5f;

        a.y = p0.y * lFirstMul * 0.5f +
                      p1.y * lSecondMul * 0.5f +
                      p2.y * lThirdMul * 0.5f +
                      p3.y * lFourthMul * 0.5f;
        return a;
    }

    /// <summary>
    /// Draws a 0.1 sphere at each sampled frame, then a 0.3 sphere at each source frame from index
    /// 1: yellow where the step into it is a flip, black otherwise. Positions go through the
    /// parent's localToWorldMatrix, so key positions are treated as parent-local. The previous
    /// gizmo color is restored afterwards.
    /// </summary>
    public void DrawGizmos(Vector3 theParentPosition)
    {
        if(itsKeyFramesOptimizedForward != null)
        {
            foreach (TTAnimationKeyFrame lKeyframe in itsKeyFramesOptimizedForward)
            {
                Gizmos.DrawSphere(GetParent().GetTransform().localToWorldMatrix.MultiplyPoint(lKeyframe.itsPosition), 0.1f);
            }

            Color lPrevColor = Gizmos.color;

            for (int i = 0; i < itsKeyFrames.Length - 1; i++)
            {
                TTAnimationKeyFrame lPrevKeyFrame = itsKeyFrames[i];
                TTAnimationKeyFrame lKeyFrame = itsKeyFrames[i + 1];
                Vector3 lPosition = GetParent().GetTransform().localToWorldMatrix.MultiplyPoint(lKeyFrame.itsPosition);

                Gizmos.color = Color.black;
                if (CheckForFlip(lPrevKeyFrame.itsRotation, lKeyFrame.itsRotation))
                {
                    Gizmos.color = Color.yellow;
                }
                Gizmos.DrawSphere(lPosition, 0.3f);
            }
            Gizmos.color = lPrevColor;
        }
    }

    public void SetLinearAnimationStrength(float theStrength)
    {
        itsLinearAnimationStrength = theStrength;
    }

    public float GetLinearAnimationStrength()
    {
        return itsLinearAnimationStrength;
    }

    public void UpdateAnimations()
    {
        // Frame-rate-driven tick: the clock advances only when neither manual control nor pause is
        // on, and this overload runs no offset convergence.
        if(!itsManualControlEnabled && !itsPaused)
        {
            ProgressAnimationTime();
        }
    }

    // delta-aware overload: advances time and runs the per-frame offset-sync convergence tick.
    public void UpdateAnimations(float theDeltaTime)
    {
        if(!itsManualControlEnabled && !itsPaused)
        {
            ProgressAnimationTime(theDeltaTime);
        }

        // Offset convergence runs regardless of pause or manual control, since it moves the offset
        // and not the clock.
        if(itsOffsetSyncActive)
        {
            ApplyOffsetSyncConvergence(theDeltaTime);
        }
    }

    // dt-explicit progress (no Time.deltaTime).
    private void ProgressAnimationTime(float theDeltaTime)
    {
        // Linear animations scale the speed by their strength, so speed 2 with strength 0.5
        // advances the clock by 1 × dt. Convergence receives the same total, so its target keeps
        // pace with the clock.
        float lSpeedFactor = 1.0f;
        if (itsHasLinearAnimation)
        {
            lSpeedFactor = itsLinearAnimationStrength;
        }

        float lTotal = GetAnimationSpeedTotal() * lSpeedFactor;

        itsAnimationTimeCurrent += theDeltaTime * lTotal;
        ApplyNetworkSyncConvergence(theDeltaTime, lTotal);
        AnimateAuto();
    }

    private void ProgressAnimationTime()
    {
        float lSpeedFactor = 1.0f;
        if (itsHasLinearAnimation)
        {
            lSpeedFactor = itsLinearAnimationStrength;
        }

        // When recording in non-realtime mode without a network session, each tick advances by
        // exactly 1/framerate instead of Time.deltaTime. Recorded frames then step evenly whatever
        // the render time.
        float lDeltaTime = (!itsVideoRealtimeRecording && itsData.GetRecording() && itsNetwork.GetNetworkType() == TTNetwork.eNetworkType.eNone)
                           ? itsVideoRecordingFramerateDelta : Time.deltaTime;

        float lTotal = GetAnimationSpeedTotal() * lSpeedFactor;

        itsAnimationTimeCurrent += lDeltaTime * lTotal;
        ApplyNetworkSyncConvergence(lDeltaTime, lTotal);
        AnimateAuto();
    }

    // gradual network sync convergence: bounded velocity offset toward server target,
    // wrapped at animation length so the offset never accumulates and cannot produce a divergent reset.
    private void ApplyNetworkSyncConvergence(float theDeltaTime, float theSpeedFactor)
    {
        // Advances the target the same way as the clock, rewraps both, and adds min(1, 5 × dt) of
        // the shortest gap to the clock; a gap of 0.2 at dt 1/60 adds about 0.0167. The pending
        // flag clears once the gap is under 0.001, without snapping the clock, so a residual below
        // that remains.
        if(!itsSyncTargetActive) return;

        itsSyncTargetTime += theDeltaTime * theSpeedFactor;

        float lLength = GetAnimationLength();
        if(lLength <= 0) { itsSyncTargetActive = false; return; }
        itsSyncTargetTime = itsSyncTargetTime % lLength;
        if(itsSyncTargetTime < 0) itsSyncTargetTime += lLength;

        float lLocalPhase = itsAnimationTimeCurrent % lLength;
        if(lLocalPhase < 0) lLocalPhase += lLength;
        float lPhaseDiff = itsSyncTargetTime - lLocalPhase;
        float lHalf      = lLength * 0.5f;
        if(lPhaseDiff >  lHalf) lPhaseDiff -= lLength;
        else if(lPhaseDiff < -lHalf) lPhaseDiff += lLength;

        float lAlpha            = Mathf.Min(1.0f, SYNC_CONVERGENCE_SPEED * theDeltaTime);
        itsAnimationTimeCurrent += lPhaseDiff * lAlpha;

        if(Mathf.Abs(lPhaseDiff) < 0.001f)
        {
            itsSyncTargetActive = false;
        }
    }

    private bool GetIsClosedLoop()
    {
        // The loop counts as closed when the first and last source frames match by IsTheSameAs.
        return itsKeyFrames[0].IsTheSameAs(itsKeyFrames[itsKeyFrames.Length - 1]);
    }

    private float CalculateCorrectTime(float theTime)
    {
        // Adds the loop length until the time is non-negative, then wraps: -5 with length 2
        // becomes -3, -1, then 1, and 1 mod 2 stays 1.
        float lTime = theTime;

        // This happens when we have reached the end of the clip, and we have already started to look for the sample at time 0
        while (lTime < 0.0f)
        {
            lTime += GetAnimationLength();
        }
        lTime = lTime % GetAnimationLength();

        return lTime;
    }

    public void Animate()
    {
        // Samples the built frames at the wrapped time and writes alpha, transform and depth for
        // whichever flags are set. Nothing happens without a positive length and a built array.
        float lAnimationLength = GetAnimationLength();
        if (lAnimationLength <= 0 || itsKeyFramesOptimizedForward == null)
        {
            return;
        }

        // The clock itself is rewrapped so it never grows without bound, and the sum with the
        // offset wraps separately below. Example: length 2, clock 1.5 and offset 0.8 give a sample
        // time of 2.3 mod 2 = 0.3.
        itsAnimationTimeCurrent = itsAnimationTimeCurrent % lAnimationLength;

        // keep time inside [0, length) so downstream division stays defined
        // even if a network sync ever drops the time early.
        if (itsAnimationTimeCurrent < 0)
        {
            itsAnimationTimeCurrent += lAnimationLength;
        }

        // wrap the offset time into [0, length).
        float lAnimationTime = (itsAnimationTimeCurrent + itsAnimationTimeOffset) % lAnimationLength;
        if (lAnimationTime < 0)
        {
            lAnimationTime += lAnimationLength;
        }

        // Frame index from time: 0.3 at 60 is 18.0. For the resampled arrays, whose count is at
        // least ceil(length × rate), a sample time below the length keeps the floor inside the
        // array. The next index is clamped at the last frame.
        float lFrameTime = lAnimationTime * itsFramesPerSecond;
        float lStepFactor = 0;

        if (!itsIncludeAnimationPauses)
        {
            if (!itsDoCatmullRomInterpolation)
            {
                // We don't do this for bars, which are linear animations
                if (!itsHasLinearAnimation && (itsHasTransformAnimation || itsHasAlphaAnimation || itsHasDepthAnimation))
                {
                    // Copied source frames are indexed as if evenly spaced over the loop, ignoring
                    // their own times. Four frames, length 2 and time 0.3 give 0.3 / 2 × 4 = 0.6,
                    // so frames 0 and 1 are blended with factor 0.6.
                    lFrameTime = lAnimationTime / lAnimationLength * itsKeyFrames.Length;
                }
            }
            
            int lPrevIndex = Mathf.FloorToInt(lFrameTime);
            if(lPrevIndex < 0) lPrevIndex = 0;
            int lNextIndex = lPrevIndex + 1;
            if(lNextIndex > itsKeyFramesOptimizedForward.Length - 1) lNextIndex = itsKeyFramesOptimizedForward.Length - 1;

            lStepFactor = lFrameTime - lPrevIndex;

            TTAnimationKeyFrame lPrevAnimationKeyFrame = itsKeyFramesOptimizedForward[lPrevIndex];
            TTAnimationKeyFrame lNextAnimationKeyFrame = itsKeyFramesOptimizedForward[lNextIndex];

            if (itsHasAlphaAnimation)
            {
                float lAlpha = Mathf.Lerp(lPrevAnimationKeyFrame.itsAlpha, lNextAnimationKeyFrame.itsAlpha, lStepFactor);
                // When both frames share a time, as after AdaptTimeForFlips, alpha takes the next
                // frame's value instead of the blend.
                if (lPrevAnimationKeyFrame.GetTime() == lNextAnimationKeyFrame.GetTime())   // if animation has only one keyframe
                {
                    lAlpha = lNextAnimationKeyFrame.itsAlpha;
                }
                SetAlphaLocal(lAlpha);
            }

            if (itsHasTransformAnimation)
            {
                float lScale = Mathf.Lerp(lPrevAnimationKeyFrame.itsScale, lNextAnimationKeyFrame.itsScale, lStepFactor);

                Vector3 lPosition = Vector3.Lerp(lPrevAnimationKeyFrame.itsPosition, lNextAnimationKeyFrame.itsPosition, lStepFactor);

                Quaternion lRotation = Quaternion.Lerp(lPrevAnimationKeyFrame.itsRotation, lNextAnimationKeyFrame.itsRotation, lStepFactor);
                AnimateTransformDirect(lPosition, lRotation, lScale);
            }

            if (itsHasDepthAnimation)
            {
                // Depth is not blended: it takes the earlier frame's value, so it changes in steps
                // at frame boundaries.
                SetDepth(lPrevAnimationKeyFrame.itsDepth, false);
            }
        }
        else
        {
            // In the pause-aware path, frames are located by their real times. The code reads the
            // frame before the returned index and wraps an index equal to the array length to
            // frame 0, so Find must return a value from 1 to the array length.
            int lIndex = TTKeyFrameLookup.Find(
                itsKeyFramesOptimizedForward, lAnimationTime, itsKeyTimesSorted, ref itsKeyCursor);
            TTAnimationKeyFrame lKeyFrame1 = itsKeyFramesOptimizedForward[lIndex - 1];
            TTAnimationKeyFrame lKeyFrame2 = itsKeyFramesOptimizedForward[lIndex < itsKeyFramesOptimizedForward.Length ? lIndex : 0];

            float lKfTime1 = lKeyFrame1.GetTime();
            float lKfTime2 = lKeyFrame2.GetTime();
            // Blend factor from real frame times: frames at 1.0 and 1.5 with a sample time of 1.2
            // give 0.4.
            lStepFactor = (lAnimationTime - lKfTime1) / (lKfTime2 - lKfTime1);

            if(itsHasAlphaAnimation)
            {
                float lAlpha = Mathf.Lerp(lKeyFrame1.itsAlpha, lKeyFrame2.itsAlpha, lStepFactor);
                if (lKeyFrame1.GetTime() == lKeyFrame2.GetTime())   // if animation has only one keyframe
                {
                    lAlpha = lKeyFrame2.itsAlpha;
                }
                SetAlphaLocal(lAlpha);
            }

            if(itsHasTransformAnimation)
            {
                float lScale = Mathf.Lerp(lKeyFrame1.itsScale, lKeyFrame2.itsScale, lStepFactor);
                Vector3 lPosition = Vector3.Lerp(lKeyFrame1.itsPosition, lKeyFrame2.itsPosition, lStepFactor);
                Quaternion lRotation = Quaternion.Lerp(lKeyFrame1.itsRotation, lKeyFrame2.itsRotation, lStepFactor);

                AnimateTransformDirect(lPosition, lRotation, lScale);
            }
          
            if(itsHasDepthAnimation)
            {
                SetDepth(lKeyFrame1.itsDepth, false);
            }
        }
    }

    private void AnimateLinearRotation()
    {
        // Works like CalculateLinearRotationKeyFrame but uses the cached pivot, radius and start
        // angle, so no frame array is read. Scale is fixed at 1, and alpha and depth are not
        // written.
        float lAnimationLength = GetAnimationLength();
        if (lAnimationLength <= 0)
        {
            return;
        }

        itsAnimationTimeCurrent = itsAnimationTimeCurrent % lAnimationLength;

        // keep time inside [0, length) so division stays finite if a snap regresses.
        if (itsAnimationTimeCurrent < 0)
        {
            itsAnimationTimeCurrent += lAnimationLength;
        }

        // see Animate(): wrap the offset time into [0, length).
        float lAnimationTime = (itsAnimationTimeCurrent + itsAnimationTimeOffset) % lAnimationLength;
        if (lAnimationTime < 0)
        {
            lAnimationTime += lAnimationLength;
        }

        // Example: length 1, sample time 0.5 and start angle 270 give 180 + 270 = 450°, the point
        // opposite the start across the pivot, with a z-rotation of 180.
        float lAngle = 360.0f * lAnimationTime / lAnimationLength;
        float lAngleWithOffset = lAngle + itsLinearRotationStartAngle;

        // Calculate rotation position around pivot.
        float lX = Mathf.Sin(Mathf.Deg2Rad * lAngleWithOffset) * itsLinearRotationRadius;
        float lY = Mathf.Cos(Mathf.Deg2Rad * lAngleWithOffset) * itsLinearRotationRadius;
        Vector3 lPosition = new Vector3(lX + itsLinearRotationPivot.x, lY + itsLinearRotationPivot.y, 0);

        float lRotationAngle = 360 - lAngle;
        Quaternion lRotation = Quaternion.Euler(0, 0, lRotationAngle);

        AnimateTransformDirect(lPosition, lRotation, 1.0f);
    }


    public void AnimateAuto()
    {
        // Linear rotation is drawn from the cached circle parameters; every other animation
        // samples the frame array through Animate.
        if (itsIsLinearRotation)
        {
            AnimateLinearRotation();
            return;
        }

        Animate();
    }

    private static void HandleSettingsChanged(TTSetting theSetting)
    {
        // Rereads all four cached values, whichever setting changed.
        itsDoCatmullRomInterpolation = TTGlobals.GetSetting(TTSetting.EnableCatmullRom, 0);
        itsIncludeAnimationPauses = TTGlobals.GetSettingIncludeAnimationPauses();
        itsVideoRealtimeRecording = TTGlobals.GetSetting(TTSetting.VideoRealtimeRecording, 0);
        itsVideoRecordingFramerateDelta = 1.0f / (int)TTGlobals.GetSettingVideoRecordingFramerate();
    }

    // Overrided by the TTAnimations - This should really be in TTSceneGraphNode3d but different animation class needs
    override public void SetDepthWorld(float theDepth)
    {
        base.SetDepthWorld(theDepth);
    }
	
    protected override void DestroyStuff()
    {
        // After the base teardown, clears both frame arrays and drops them. GetAnimationLength
        // then returns 0 and Animate returns without sampling.
        base.DestroyStuff();

        Array.Clear(itsKeyFrames, 0, itsKeyFrames.Length);
        itsKeyFrames = null;
        if (itsKeyFramesOptimizedForward != null)
        {
            Array.Clear(itsKeyFramesOptimizedForward, 0, itsKeyFramesOptimizedForward.Length);
        }
        itsKeyFramesOptimizedForward = null;
    }
}
