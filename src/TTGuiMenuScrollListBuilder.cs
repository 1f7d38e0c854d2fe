using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Tortavel;

/// <summary>
/// One place for vertical scroll lists: Viewport → RowsContent (VerticalLayoutGroup) + TTGuiScrollRect.
///
/// Pass extra <paramref name="extraViewportComponents"/> for per-feature components.
/// The components are added atomically in a single <see cref="GameObject"/> constructor, so their
/// <c>Awake</c> sees them in the expected dependency order.
/// </summary>
public static class TTGuiMenuScrollListBuilder
{
    public const float ScrollbarWidth = 10f;

    /// <summary>Inset of the scrollbar from the right edge of the viewport.</summary>
    public const float ScrollbarSideInset = 2f;

    /// <summary>Extra right padding reserved on the rows when the content overflows so text never overlaps the bar.</summary>
    public const float RowsRightInsetWhenBarVisible = 14f;

    /// <summary>Rubber-band factor when the user drags past the edge. Subtle by design.</summary>
    public const float Elasticity = 0.1f;

    /// <summary>Pixels scrolled per wheel notch.</summary>
    public const float ScrollSensitivity = 60f;

    /// <summary>Per-frame deceleration; gives the list a touch of momentum.</summary>
    public const float DecelerationRate = 0.135f;

    /// <summary>Dark panel behind the stacked rows.</summary>
    public static readonly Color RowAreaBackground = new(0.09f, 0.09f, 0.09f, 1f);

    public struct ScrollList
    {
        public RectTransform Viewport;
        public RectTransform RowsContent;
        public TTGuiScrollRect ScrollRect;
        public LayoutElement ViewportLayout;
        public VerticalLayoutGroup RowsVlg;
        /// <summary>Vertical scrollbar on the viewport's right edge; null if building failed. Auto-hidden by the scroll rect when not needed.</summary>
        public Scrollbar Scrollbar;
    }

    /// <summary>Create viewport + rows content + <see cref="TTGuiScrollRect"/> under <paramref name="parent"/>.
    /// Extra per-feature components can be added atomically in the GameObject
    /// constructor via <paramref name="extraViewportComponents"/>.
    ///
    /// A custom vertical <see cref="Scrollbar"/> is attached on the viewport's right edge and wired to the scroll rect with
    /// auto-hide visibility; <see cref="ApplyOverflowState"/> makes rows reserve right padding so text never overlaps it.</summary>
    public static ScrollList Build(RectTransform parent, string viewportName, string rowsContentName, params Type[] extraViewportComponents)
    {
        // Every created object inherits the parent's layer, so the same cameras and raycasters see
        // it.
        int L = parent.gameObject.layer;

        // The capacity is the five built-in components plus any extras, so the list never grows.
        List<Type> viewportComponents = new(5 + (extraViewportComponents?.Length ?? 0))
        {
            typeof(RectTransform),
            typeof(LayoutElement),
            typeof(TTGuiRectMask2DFlipSafe),
            typeof(Image),
            typeof(TTGuiScrollRect),
        };
        if (extraViewportComponents != null && extraViewportComponents.Length > 0)
            viewportComponents.AddRange(extraViewportComponents);

        // All components are passed to the constructor so each Awake runs with its siblings
        // already present. Extra types are added after TTGuiScrollRect.
        GameObject viewportGo = new(viewportName, viewportComponents.ToArray()) { layer = L };
        RectTransform viewport = viewportGo.transform as RectTransform;
        viewport.SetParent(parent, false);

        // Stretch horizontally across the parent, centred vertically.
        viewport.anchorMin = new Vector2(0f, 0.5f);
        viewport.anchorMax = new Vector2(1f, 0.5f);
        viewport.pivot = new Vector2(0.5f, 0.5f);
        viewport.anchoredPosition = Vector2.zero;
        viewport.sizeDelta = Vector2.zero;

        LayoutElement le = viewportGo.GetComponent<LayoutElement>();
        // A value of -1 leaves flexible sizing unset, so a parent layout gives the viewport no
        // share of spare space.
        le.flexibleHeight = -1f;
        le.flexibleWidth = -1f;

        Image areaImage = viewportGo.GetComponent<Image>();
        areaImage.color = RowAreaBackground;
        // This is a raycast target so wheel and drag over empty space between rows still reach the
        // scroll rect.
        areaImage.raycastTarget = true;

        GameObject rowsGo = new(rowsContentName, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter)) { layer = L };
        RectTransform rowsRt = rowsGo.transform as RectTransform;
        rowsRt.SetParent(viewport, false);
        // The content is anchored and pivoted at the top, so it grows downward. A
        // verticalNormalizedPosition of 1 shows the first row.
        rowsRt.anchorMin = new Vector2(0f, 1f);
        rowsRt.anchorMax = new Vector2(1f, 1f);
        rowsRt.pivot = new Vector2(0.5f, 1f);
        rowsRt.anchoredPosition = Vector2.zero;
        rowsRt.sizeDelta = Vector2.zero;

        VerticalLayoutGroup vlg = rowsGo.GetComponent<VerticalLayoutGroup>();
        vlg.childControlWidth = true;
        vlg.childControlHeight = true;
        // Rows are stretched to the content width, so the right padding set later narrows every
        // row at once.
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;
        vlg.childAlignment = TextAnchor.UpperCenter;
        // Right padding is toggled in ApplyOverflowState() when the content overflows.
        vlg.padding = new RectOffset(0, 0, 0, 0);
        vlg.spacing = 0f;

        ContentSizeFitter csf = rowsGo.GetComponent<ContentSizeFitter>();
        // The content height follows the rows' preferred height. Only content taller than the
        // viewport makes the scroll rect scroll or show the bar.
        csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        TTGuiScrollRect sr = viewportGo.GetComponent<TTGuiScrollRect>();
        sr.viewport = viewport;
        sr.content = rowsRt;
        sr.horizontal = false;
        sr.vertical = true;
        // Clamped so the user cannot rubber-band past the content's top / bottom.
        sr.movementType = ScrollRect.MovementType.Clamped;
        sr.elasticity = Elasticity;
        sr.scrollSensitivity = ScrollSensitivity;
        sr.inertia = true;
        sr.decelerationRate = DecelerationRate;

        Scrollbar scrollbar = BuildVerticalScrollbar(viewport, L);
        if (scrollbar != null)
        {
            sr.verticalScrollbar = scrollbar;
            // Auto-hide so short lists don't show a bar.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            sr.verticalScrollbarSpacing = 0f;
        }

        return new ScrollList
        {
            Viewport = viewport,
            RowsContent = rowsRt,
            ScrollRect = sr,
            ViewportLayout = le,
            RowsVlg = vlg,
            Scrollbar = scrollbar,
        };
    }

    /// <summary>After layout rebuild: elastic movement when the content overflows, clamped otherwise; add right padding when the content overflows.</summary>
    public static void ApplyOverflowState(in ScrollList list, float rowsTotalHeight, float viewportHeight)
    {
        // The half-pixel tolerance keeps layout rounding from counting as overflow. For example,
        // rows of 300.4 in a 300 viewport stay clamped and get no right padding.
        bool overflow = rowsTotalHeight > viewportHeight + 0.5f;
        if (list.ScrollRect != null)
            list.ScrollRect.movementType = overflow ? ScrollRect.MovementType.Elastic : ScrollRect.MovementType.Clamped;

        if (list.RowsVlg == null || list.RowsContent == null)
            return;

        // Reserve space on the right so the text never slides behind the scrollbar.
        int rightInset = overflow ? (int)Mathf.Ceil(RowsRightInsetWhenBarVisible) : 0;
        // The rebuild runs only when the inset actually changes. Calling this on every layout pass
        // does not trigger a rebuild each time.
        if (list.RowsVlg.padding.right != rightInset)
        {
            list.RowsVlg.padding = new RectOffset(0, rightInset, 0, 0);
            LayoutRebuilder.ForceRebuildLayoutImmediate(list.RowsContent);
        }
    }

    /// <summary>Snaps the list back to the top: sets <see cref="ScrollRect.verticalNormalizedPosition"/> to 1 and stops any momentum.
    /// Rebuilds the content layout first so the new size is reflected synchronously.</summary>
    public static void ResetScrollToTop(in ScrollList list)
    {
        if (list.ScrollRect == null)
            return;

        // The layout is rebuilt first, so the normalized position applies to the current content
        // height and not to a stale one.
        if (list.RowsContent != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(list.RowsContent);

        // Momentum is stopped before the position is set, so inertia cannot carry the list away
        // from the top afterward.
        list.ScrollRect.StopMovement();
        list.ScrollRect.verticalNormalizedPosition = 1f;
    }

    /// <summary>Scrolls so the given row index (0-based, top-down) is fully visible at the bottom of the viewport when the list overflows.</summary>
    public static void ScrollToRow(in ScrollList list, int rowIndex, int totalRows, int visibleRowCount)
    {
        if (list.ScrollRect == null)
            return;

        if (list.RowsContent != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(list.RowsContent);

        // Rows on the first page are already visible without scrolling, and a negative index also
        // lands here. Both cases go to the top.
        if (totalRows <= visibleRowCount || rowIndex < visibleRowCount)
        {
            list.ScrollRect.StopMovement();
            list.ScrollRect.verticalNormalizedPosition = 1f;
            return;
        }

        // This assumes rows of equal height. For example, with 10 rows and 4 visible, row 6 gives
        // maxScroll 6, bound 3 and norm 0.5. Row 9 gives bound 6 and norm 0, which is the bottom.
        int maxScroll = totalRows - visibleRowCount;
        int visibleBottomBound = rowIndex + 1 - visibleRowCount;
        // When maxScroll is 0 or less, this falls back to the top instead of dividing by zero.
        float norm = maxScroll > 0 ? 1f - (float)visibleBottomBound / maxScroll : 1f;

        // Momentum is stopped so the chosen position is not overwritten by ongoing inertia.
        list.ScrollRect.StopMovement();
        list.ScrollRect.verticalNormalizedPosition = Mathf.Clamp01(norm);
    }

    /// <summary>Creates a child scrollbar (<see cref="Scrollbar"/>) on the right edge of <paramref name="viewport"/>.
    /// Returns null when there is no viewport so the caller simply ships without a visible scrollbar.</summary>
    private static Scrollbar BuildVerticalScrollbar(RectTransform viewport, int layer)
    {
        if (viewport == null)
            return null;

        GameObject barGo = new(
            "MenuRowsScrollbar",
            typeof(RectTransform),
            typeof(Image),
            typeof(Scrollbar))
        { layer = layer };
        RectTransform barRt = barGo.transform as RectTransform;
        barRt.SetParent(viewport, false);
        barRt.anchorMin = new Vector2(1f, 0f);
        barRt.anchorMax = new Vector2(1f, 1f);
        barRt.pivot = new Vector2(1f, 0.5f);
        // The pivot is on the right edge, so the negative x moves the bar 2 pixels in from the
        // viewport's right side. The bar spans 2 to 12 pixels from the edge, and the 14-pixel row
        // inset leaves a 2-pixel gap.
        barRt.anchoredPosition = new Vector2(-ScrollbarSideInset, 0f);
        barRt.sizeDelta = new Vector2(ScrollbarWidth, 0f);

        Image barBg = barGo.GetComponent<Image>();
        barBg.color = new Color(1f, 1f, 1f, 0.08f);
        barBg.raycastTarget = true;

        GameObject areaGo = new("Sliding Area", typeof(RectTransform)) { layer = layer };
        RectTransform areaRt = areaGo.transform as RectTransform;
        areaRt.SetParent(barRt, false);
        areaRt.anchorMin = Vector2.zero;
        areaRt.anchorMax = Vector2.one;
        areaRt.pivot = new Vector2(0.5f, 0.5f);
        areaRt.anchoredPosition = Vector2.zero;
        areaRt.sizeDelta = Vector2.zero;

        GameObject handleGo = new("Handle", typeof(RectTransform), typeof(Image)) { layer = layer };
        RectTransform handleRt = handleGo.transform as RectTransform;
        handleRt.SetParent(areaRt, false);
        handleRt.anchorMin = Vector2.zero;
        // The handle fills the sliding area. The Scrollbar resizes it by changing its anchors to
        // match the visible fraction of the content.
        handleRt.anchorMax = Vector2.one;
        handleRt.pivot = new Vector2(0.5f, 0.5f);
        handleRt.anchoredPosition = Vector2.zero;
        handleRt.sizeDelta = Vector2.zero;

        Image handleImg = handleGo.GetComponent<Image>();
        handleImg.color = new Color(1f, 1f, 1f, 0.35f);
        handleImg.raycastTarget = true;

        Scrollbar sb = barGo.GetComponent<Scrollbar>();
        // The handle image is the target graphic, so hover and press tinting apply to the handle
        // and not to the track.
        sb.targetGraphic = handleImg;
        sb.handleRect = handleRt;
        // BottomToTop matches the scroll rect's convention that a normalized value of 1 means the
        // top.
        sb.direction = Scrollbar.Direction.BottomToTop;

        return sb;
    }
}
