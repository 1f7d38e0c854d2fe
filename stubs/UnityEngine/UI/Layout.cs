// Stand-in for UnityEngine.UI layout: LayoutElement, the horizontal and vertical layout groups, ContentSizeFitter, LayoutRebuilder, CanvasScaler, GraphicRaycaster, RectOffset.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int theLeft, int theRight, int theTop, int theBottom) { left = theLeft; right = theRight; top = theTop; bottom = theBottom; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }
}

namespace UnityEngine.UI
{
    public partial class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f, flexibleHeight = -1f;
    }

    public partial class CanvasScaler : UIBehaviour
    {
        public Vector2 referenceResolution = new Vector2(800f, 600f);
    }

    public partial class GraphicRaycaster : UIBehaviour { }

    public abstract partial class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
        public RectTransform rectTransform { get { return transform as RectTransform; } }

        protected List<RectTransform> LayoutChildren()
        {
            List<RectTransform> aChildren = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                RectTransform aChild = transform.GetChild(i) as RectTransform;
                if (aChild == null || !aChild.gameObject.activeInHierarchy) continue;
                LayoutElement anElement = aChild.GetComponent<LayoutElement>();
                if (anElement != null && anElement.enabled && anElement.ignoreLayout) continue;
                aChildren.Add(aChild);
            }
            return aChildren;
        }

        // Preferred size of a child on an axis: its LayoutElement, a nested group or text, else its current size.
        internal static float PreferredSize(RectTransform theChild, int theAxis)
        {
            LayoutElement anElement = theChild.GetComponent<LayoutElement>();
            float aMin = -1f;
            if (anElement != null && anElement.enabled)
            {
                float aPreferred = theAxis == 0 ? anElement.preferredWidth : anElement.preferredHeight;
                aMin = theAxis == 0 ? anElement.minWidth : anElement.minHeight;
                if (aPreferred >= 0f) return Mathf.Max(aPreferred, aMin);
            }
            LayoutGroup aGroup = theChild.GetComponent<LayoutGroup>();
            if (aGroup != null && aGroup.enabled) return Mathf.Max(aGroup.GetPreferredSize(theAxis), aMin);
            Text aText = theChild.GetComponent<Text>();
            if (aText != null) return Mathf.Max(theAxis == 0 ? aText.preferredWidth : aText.preferredHeight, aMin);
            // A child with no layout source keeps its current size here, where Unity's
            // LayoutUtility counts its preferred size as zero.
            return Mathf.Max(theChild.rect.size[theAxis], aMin);
        }

        public abstract float GetPreferredSize(int theAxis);
        public abstract void SetLayout();

        // The top-left of a child slot in the group's local space, from the group's pivot.
        protected Vector2 TopLeft()
        {
            Rect aRect = rectTransform.rect;
            return new Vector2(aRect.xMin + padding.left, aRect.yMax - padding.top);
        }

        protected static void Place(RectTransform theChild, float theLeft, float theTop, float theWidth, float theHeight)
        {
            // Children are placed with fixed anchors at the parent's centre so the size and position are absolute.
            RectTransform aParent = theChild.parent as RectTransform;
            Vector2 aCentre = aParent.rect.center;
            theChild.anchorMin = theChild.anchorMax = new Vector2(0.5f, 0.5f);
            theChild.sizeDelta = new Vector2(theWidth, theHeight);
            theChild.anchoredPosition = new Vector2(theLeft + theWidth * theChild.pivot.x, theTop - theHeight * (1f - theChild.pivot.y)) - aCentre;
        }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
        public bool childControlWidth = true, childControlHeight = true;
        protected abstract int MainAxis { get; }

        public override float GetPreferredSize(int theAxis)
        {
            List<RectTransform> aChildren = LayoutChildren();
            float aSize = 0f;
            foreach (RectTransform aChild in aChildren)
            {
                float aChildSize = PreferredSize(aChild, theAxis);
                aSize = theAxis == MainAxis ? aSize + aChildSize : Mathf.Max(aSize, aChildSize);
            }
            if (theAxis == MainAxis && aChildren.Count > 1) aSize += spacing * (aChildren.Count - 1);
            return aSize + (theAxis == 0 ? padding.horizontal : padding.vertical);
        }

        public override void SetLayout()
        {
            List<RectTransform> aChildren = LayoutChildren();
            Rect aRect = rectTransform.rect;
            Vector2 aStart = TopLeft();
            float anInnerWidth = aRect.width - padding.horizontal, anInnerHeight = aRect.height - padding.vertical;
            float aPosition = 0f;
            foreach (RectTransform aChild in aChildren)
            {
                float aWidth = childControlWidth ? PreferredSize(aChild, 0) : aChild.rect.width;
                float aHeight = childControlHeight ? PreferredSize(aChild, 1) : aChild.rect.height;
                // Force-expand on the main axis and childAlignment are not applied here; Unity's
                // groups share leftover space among children and align them.
                if (MainAxis == 1)
                {
                    if (childForceExpandWidth && childControlWidth) aWidth = anInnerWidth;
                    Place(aChild, aStart.x, aStart.y - aPosition, aWidth, aHeight);
                    aPosition += aHeight + spacing;
                }
                else
                {
                    if (childForceExpandHeight && childControlHeight) aHeight = anInnerHeight;
                    Place(aChild, aStart.x + aPosition, aStart.y, aWidth, aHeight);
                    aPosition += aWidth + spacing;
                }
            }
        }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis { get { return 0; } }
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis { get { return 1; } }
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit;
        public FitMode verticalFit;

        internal void Fit()
        {
            RectTransform aRect = transform as RectTransform;
            for (int anAxis = 0; anAxis < 2; anAxis++)
            {
                if ((anAxis == 0 ? horizontalFit : verticalFit) == FitMode.Unconstrained) continue;
                // MinSize is fitted to the preferred size here, while Unity fits it to the minimum
                // size.
                aRect.SetSizeWithCurrentAnchors(anAxis == 0 ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical, LayoutGroup.PreferredSize(aRect, anAxis));
            }
        }
    }

    public static partial class LayoutRebuilder
    {
        // Children first, so a parent measures the sizes its children settled on.
        public static void ForceRebuildLayoutImmediate(RectTransform theLayoutRoot)
        {
            // Each child is fully laid out before its parent in this stub, so its own layout uses
            // its size from before the parent resizes it; Unity measures children first but then
            // sets sizes from the parent down, horizontal before vertical.
            if (theLayoutRoot == null) return;
            for (int i = 0; i < theLayoutRoot.childCount; i++)
            {
                if (theLayoutRoot.GetChild(i) is RectTransform aChild) ForceRebuildLayoutImmediate(aChild);
            }
            foreach (ContentSizeFitter aFitter in theLayoutRoot.GetComponents<ContentSizeFitter>())
                if (aFitter.enabled) aFitter.Fit();
            foreach (LayoutGroup aGroup in theLayoutRoot.GetComponents<LayoutGroup>())
                if (aGroup.enabled) aGroup.SetLayout();
        }

        // Unity lays out the active canvases before they render, each frame.
        internal static void RebuildCanvases()
        {
            foreach (Canvas aCanvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (aCanvas.rootCanvas == aCanvas) RebuildActive((RectTransform)aCanvas.transform);
        }

        static void RebuildActive(RectTransform theRect)
        {
            for (int i = 0; i < theRect.childCount; i++)
                if (theRect.GetChild(i) is RectTransform aChild && aChild.gameObject.activeSelf) RebuildActive(aChild);
            foreach (ContentSizeFitter aFitter in theRect.GetComponents<ContentSizeFitter>())
                if (aFitter.enabled) aFitter.Fit();
            foreach (LayoutGroup aGroup in theRect.GetComponents<LayoutGroup>())
                if (aGroup.enabled) aGroup.SetLayout();
        }
    }
}
