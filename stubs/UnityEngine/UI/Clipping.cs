// Stand-in for UnityEngine.UI clipping: RectMask2D (with the private state that TTGuiRectMask2DFlipSafe reads), IClippable, IClipper, ClipperRegistry, Clipping, MaskUtilities.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IClippable
    {
        GameObject gameObject { get; }
        void Cull(Rect theClipRect, bool theValidRect);
        void SetClipRect(Rect theClipRect, bool theValidRect);
    }

    public interface IClipper
    {
        void PerformClipping();
    }

    public partial class ClipperRegistry
    {
        static readonly List<IClipper> sClippers = new List<IClipper>();
        public static void Register(IClipper theClipper) { if (!sClippers.Contains(theClipper)) sClippers.Add(theClipper); }
        public static void Unregister(IClipper theClipper) { sClippers.Remove(theClipper); }
        public static void Cull()
        {
            foreach (IClipper aClipper in sClippers.ToArray()) aClipper.PerformClipping();
        }
    }

    public static partial class Clipping
    {
        // Intersection of the masks' canvas rects; invalid when they do not overlap.
        public static Rect FindCullAndClipWorldRect(List<RectMask2D> theRectMaskParents, out bool theValidRect)
        {
            theValidRect = false;
            if (theRectMaskParents.Count == 0) return new Rect();
            Rect aRect = theRectMaskParents[0].canvasRect;
            for (int i = 1; i < theRectMaskParents.Count; i++)
            {
                Rect r = theRectMaskParents[i].canvasRect;
                aRect = Rect.MinMaxRect(Mathf.Max(aRect.xMin, r.xMin), Mathf.Max(aRect.yMin, r.yMin), Mathf.Min(aRect.xMax, r.xMax), Mathf.Min(aRect.yMax, r.yMax));
            }
            theValidRect = aRect.width > 0f && aRect.height > 0f;
            return theValidRect ? aRect : new Rect();
        }
    }

    public static partial class MaskUtilities
    {
        // Every enabled RectMask2D from the clipper up to the root canvas, nearest first.
        public static void GetRectMasksForClip(RectMask2D theClipper, List<RectMask2D> theMasks)
        {
            theMasks.Clear();
            for (Transform t = theClipper.transform; t != null; t = t.parent)
            {
                foreach (RectMask2D aMask in t.GetComponents<RectMask2D>())
                    if (aMask.isActiveAndEnabled) theMasks.Add(aMask);
            }
        }

        public static RectMask2D GetRectMaskForClippable(IClippable theClippable)
        {
            for (Transform t = theClippable.gameObject.transform; t != null; t = t.parent)
            {
                RectMask2D aMask = t.GetComponent<RectMask2D>();
                if (aMask != null && aMask.isActiveAndEnabled && !ReferenceEquals(aMask.gameObject, theClippable.gameObject)) return aMask;
            }
            return null;
        }
    }

    public partial class RectMask2D : UIBehaviour, IClipper
    {
        HashSet<IClippable> m_ClipTargets = new HashSet<IClippable>();
        HashSet<MaskableGraphic> m_MaskableTargets = new HashSet<MaskableGraphic>();
        List<RectMask2D> m_Clippers = new List<RectMask2D>();
        bool m_ShouldRecalculateClipRects = true;
        Rect m_LastClipRectCanvasSpace;
        bool m_ForceClip;
        public Vector4 padding;

        Canvas Canvas { get { return GetComponentInParent<Canvas>(); } }
        public RectTransform rectTransform { get { return transform as RectTransform; } }

        // The mask's rect in its canvas's space.
        public Rect canvasRect
        {
            get
            {
                Canvas aCanvas = Canvas;
                if (aCanvas == null) return new Rect();
                Vector3[] aCorners = new Vector3[4];
                rectTransform.GetWorldCorners(aCorners);
                for (int i = 0; i < 4; i++) aCorners[i] = aCanvas.transform.InverseTransformPoint(aCorners[i]);
                Rect aRect = Rect.MinMaxRect(aCorners[0].x, aCorners[0].y, aCorners[2].x, aCorners[2].y);
                return Rect.MinMaxRect(aRect.xMin + padding.x, aRect.yMin + padding.y, aRect.xMax - padding.z, aRect.yMax - padding.w);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_ShouldRecalculateClipRects = true;
            ClipperRegistry.Register(this);
        }

        /// <summary>
        /// Enabling or disabling this mask does not notify child clippables here, as Unity does;
        /// they join or leave only through their own OnEnable and OnDisable.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            m_ClipTargets.Clear();
            m_MaskableTargets.Clear();
            m_Clippers.Clear();
            ClipperRegistry.Unregister(this);
        }

        public virtual void PerformClipping()
        {
            if (Canvas == null) return;
            if (m_ShouldRecalculateClipRects)
            {
                MaskUtilities.GetRectMasksForClip(this, m_Clippers);
                m_ShouldRecalculateClipRects = false;
            }
            Rect aClipRect = Clipping.FindCullAndClipWorldRect(m_Clippers, out bool aValid);
            if (aClipRect != m_LastClipRectCanvasSpace || m_ForceClip)
            {
                foreach (IClippable aTarget in m_ClipTargets) aTarget.SetClipRect(aClipRect, aValid);
                foreach (MaskableGraphic aTarget in m_MaskableTargets) aTarget.SetClipRect(aClipRect, aValid);
            }
            // This stub re-culls every maskable target on every pass; Unity re-culls targets whose
            // clip rect did not change only when their renderer has moved.
            foreach (MaskableGraphic aTarget in m_MaskableTargets) aTarget.Cull(aClipRect, aValid);
            m_LastClipRectCanvasSpace = aClipRect;
            m_ForceClip = false;
            UpdateClipSoftness();
        }

        // Soft edges are not drawn here.
        public virtual void UpdateClipSoftness() { }

        public void AddClippable(IClippable theClippable)
        {
            if (theClippable == null) return;
            m_ShouldRecalculateClipRects = true;
            if (theClippable is MaskableGraphic aGraphic) m_MaskableTargets.Add(aGraphic);
            else m_ClipTargets.Add(theClippable);
            m_ForceClip = true;
        }

        public void RemoveClippable(IClippable theClippable)
        {
            if (theClippable == null) return;
            m_ShouldRecalculateClipRects = true;
            theClippable.SetClipRect(new Rect(), false);
            if (theClippable is MaskableGraphic aGraphic) m_MaskableTargets.Remove(aGraphic);
            else m_ClipTargets.Remove(theClippable);
            m_ForceClip = true;
        }
    }
}
