namespace Tortavel
{
    using System.Collections.Generic;
    using System.Reflection;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// RectMask2D variant whose PerformClipping computes its clip rect from world
    /// corners transformed into canvas local space (TransformPoint flips on a
    /// negative-scale transform) rather than from rootCanvas.transform.InverseTransformRect.
    ///
    /// This exists because Unity's yellow "automatic multi-display layout scaling"
    /// engineering-preview banner makes the root canvas Overlay transform mirrored,
    /// which makes InverseTransformRect build a garbage (empty / wrong) clip rect and
    /// silently blank the UI.
    ///
    /// Behaviour and internal-state handling follow Unity's RectMask2D during normal
    /// (non-flipped) rendering.
    /// </summary>
    public class TTGuiRectMask2DFlipSafe : RectMask2D
    {
        // We touch Unity's private state (dirty flags, clip target sets, last clip rect).
        private const BindingFlags kBF = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Each lookup is null when the named private member is absent; VerifyReflection checks all
        /// of them before any is used.
        /// </summary>
        private static readonly FieldInfo s_clipTargets     = typeof(RectMask2D).GetField("m_ClipTargets",                 kBF);
        private static readonly FieldInfo s_maskableTargets = typeof(RectMask2D).GetField("m_MaskableTargets",             kBF);
        private static readonly FieldInfo s_clippers        = typeof(RectMask2D).GetField("m_Clippers",                    kBF);
        private static readonly FieldInfo s_shouldRecalculate = typeof(RectMask2D).GetField("m_ShouldRecalculateClipRects", kBF);
        private static readonly FieldInfo s_lastClipRect    = typeof(RectMask2D).GetField("m_LastClipRectCanvasSpace",     kBF);
        private static readonly FieldInfo s_forceClip       = typeof(RectMask2D).GetField("m_ForceClip",                   kBF);
        private static readonly PropertyInfo s_canvasProp   = typeof(RectMask2D).GetProperty("Canvas",                     kBF);

        // Lazily fail-safe: if reflection breaks (Unity upgrade), log once and fall back
        // to base.PerformClipping() so the game keeps working (mask is just degraded).
        private static bool s_reflectionVerified;
        private static bool s_reflectionOk;

        private static bool VerifyReflection()
        {
            // The check runs once per process and its result is cached in static fields, so the
            // error is logged at most once.
            if (s_reflectionVerified) return s_reflectionOk;
            s_reflectionVerified = true;
            s_reflectionOk = s_clipTargets != null && s_maskableTargets != null
                          && s_clippers != null && s_shouldRecalculate != null
                          && s_lastClipRect != null && s_forceClip != null && s_canvasProp != null;
            if (!s_reflectionOk)
            {
                Debug.LogError("[TTGuiRectMask2DFlipSafe] Reflection lookup failed against Unity's RectMask2D "
                    + "— Unity version may have changed internal field names. "
                    + $"m_ClipTargets={s_clipTargets != null}, m_MaskableTargets={s_maskableTargets != null}, "
                    + $"m_Clippers={s_clippers != null}, m_ShouldRecalculateClipRects={s_shouldRecalculate != null}, "
                    + $"m_LastClipRectCanvasSpace={s_lastClipRect != null}, m_ForceClip={s_forceClip != null}, "
                    + $"Canvas property={s_canvasProp != null}. "
                    + "Falling back to base RectMask2D behaviour (lefthanded clipping will be broken).");
            }
            return s_reflectionOk;
        }

        // Reusable buffer: avoids allocating a new Vector3 array per GetWorldCorners
        // call. Mutating it is safe because every consumer (BuildAabb, the canvas
        // InverseTransformPoint loops below) copies corners out into value structs before
        // any other GetWorldCorners call.
        // NEVER store this buffer, read it across another GetWorldCorners call, or hand
        // it to a method that holds onto it.
        private readonly Vector3[] _corners = new Vector3[4];

        public override void PerformClipping()
        {
            if (!VerifyReflection())
            {
                base.PerformClipping();
                return;
            }

            // Reads the base class's private Canvas property; without a canvas there is no space
            // to clip in, so nothing is updated.
            Canvas canvas = (Canvas)s_canvasProp.GetValue(this);
            if (canvas == null) return;

            // IMPORTANT: these are the SAME collections/fields the base class uses
            // (shared via reflection). Iterating/setting them the same way keeps dirty state correct.
            List<RectMask2D> rectMaskParents = (List<RectMask2D>)s_clippers.GetValue(this);
            HashSet<IClippable> clipTargets = (HashSet<IClippable>)s_clipTargets.GetValue(this);
            HashSet<MaskableGraphic> maskableTargets = (HashSet<MaskableGraphic>)s_maskableTargets.GetValue(this);

            // Parent masks are re-collected only when the base class has flagged them dirty, and
            // the flag is cleared the same way the base class does.
            if ((bool)s_shouldRecalculate.GetValue(this))
            {
                MaskUtilities.GetRectMasksForClip(this, rectMaskParents);
                s_shouldRecalculate.SetValue(this, false);
            }

            // Our flip-safe world rect, built from corners (never InverseTransformRect).
            Rect clipRect = FlipSafeFindCullAndClipWorldRect(rectMaskParents, out bool validRect);

            if (canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                || canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceCamera)
            {
                // A mask lying fully off the root canvas gets an empty, invalid rect, so its
                // children are culled instead of drawn.
                if (!clipRect.Overlaps(FlipSafeRootCanvasRect(canvas), true))
                {
                    clipRect = Rect.zero;
                    validRect = false;
                }
            }

            Rect lastClipRect = (Rect)s_lastClipRect.GetValue(this);
            bool forceClip = (bool)s_forceClip.GetValue(this);

            // A changed rect is pushed to every target and every maskable graphic is re-culled; an
            // unchanged rect only re-culls.
            if (clipRect != lastClipRect)
            {
                foreach (var t in clipTargets)
                    t.SetClipRect(clipRect, validRect);
                foreach (var t in maskableTargets)
                {
                    t.SetClipRect(clipRect, validRect);
                    t.Cull(clipRect, validRect);
                }
            }
            else if (forceClip)
            {
                foreach (var t in clipTargets)
                    t.SetClipRect(clipRect, validRect);
                foreach (var t in maskableTargets)
                {
                    t.SetClipRect(clipRect, validRect);
                    if (t.canvasRenderer.hasMoved) t.Cull(clipRect, validRect);
                }
            }
            else
            {
                foreach (var t in maskableTargets)
                    t.Cull(clipRect, validRect);
            }

            // Stored back into the base field so the next frame's change check and the base class
            // see the same last rect.
            s_lastClipRect.SetValue(this, clipRect);
            s_forceClip.SetValue(this, false);
            UpdateClipSoftness();
        }

        /// <summary>
        /// Identical to RectMask2D.FindCullAndClipWorldRect EXCEPT the per-mask rect
        /// comes from FlipSafeCanvasRect (corner-based) instead of InverseTransformRect.
        /// </summary>
        private Rect FlipSafeFindCullAndClipWorldRect(List<RectMask2D> rectMaskParents, out bool validRect)
        {
            // With no enclosing masks nothing clips, so the result is an empty, invalid rect.
            if (rectMaskParents.Count == 0) { validRect = false; return new Rect(); }

            Rect c = FlipSafeCanvasRect(rectMaskParents[0]);
            Vector4 padding = rectMaskParents[0].padding;
            float left = c.xMin + padding.x, bottom = c.yMin + padding.y;
            float right = c.xMax - padding.z, top = c.yMax - padding.w;

            // Intersects every parent mask; e.g. x ranges 0..100 and 20..150 narrow to 20..100.
            for (int i = 1; i < rectMaskParents.Count; ++i)
            {
                Rect r = FlipSafeCanvasRect(rectMaskParents[i]);
                Vector4 p = rectMaskParents[i].padding;
                if (left < r.xMin + p.x) left = r.xMin + p.x;
                if (bottom < r.yMin + p.y) bottom = r.yMin + p.y;
                if (right > r.xMax - p.z) right = r.xMax - p.z;
                if (top > r.yMax - p.w) top = r.yMax - p.w;
            }

            // Disjoint masks give right <= left or top <= bottom, and that becomes an invalid,
            // empty rect.
            validRect = right > left && top > bottom;
            if (!validRect) return new Rect();
            return new Rect(left, bottom, right - left, top - bottom);
        }

        /// <summary>
        /// Corner-based world rect of a mask, converted into the local canvas's space.
        /// Never calls InverseTransformRect, so a negative-scale scaler
        /// (yellow banner) can't fold the rect inside-out.
        /// </summary>
        private Rect FlipSafeCanvasRect(RectMask2D mask)
        {
            Canvas maskCanvas = (Canvas)s_canvasProp.GetValue(mask);
            if (maskCanvas == null) return new Rect();

            mask.rectTransform.GetWorldCorners(_corners); // world space
            Transform t = maskCanvas.transform;
            for (int i = 0; i < 4; i++)
                _corners[i] = t.InverseTransformPoint(_corners[i]); // flips → mirrors back (CORRECT for clipping)

            return BuildAabb(_corners);
        }

        /// <summary>
        /// Corner-based rect of this mask relative to the ROOT canvas (used for the
        /// screen-space overlap check).
        /// </summary>
        private Rect FlipSafeRootCanvasRect(Canvas canvas)
        {
            // Measured against the root canvas, not the local one, because the overlap test is
            // done in root canvas space.
            rectTransform.GetWorldCorners(_corners);
            Transform t = canvas.rootCanvas.transform;
            for (int i = 0; i < 4; i++)
                _corners[i] = t.InverseTransformPoint(_corners[i]);
            return BuildAabb(_corners);
        }

        /// <summary>Sign-safe min/max across the four (already-transformed) corners.</summary>
        private static Rect BuildAabb(Vector3[] corners)
        {
            // Min and max across all four corners give a correct rect even when mirroring has
            // swapped corner order.
            float xMin = Mathf.Min(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
            float xMax = Mathf.Max(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
            float yMin = Mathf.Min(corners[0].y, corners[1].y, corners[2].y, corners[3].y);
            float yMax = Mathf.Max(corners[0].y, corners[1].y, corners[2].y, corners[3].y);
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }
    }
}
