// Stand-in for ScrollSnapRect (a paging helper for a horizontal ScrollRect): it snaps to whole pages and marks the page icon.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class ScrollSnapRect : MonoBehaviour, IBeginDragHandler, IEndDragHandler
{
    public int startingPage;
    public float decelerationRate = 10f;
    public Sprite unselectedPage;
    public Sprite selectedPage;
    public Transform pageSelectionIcons;
    ScrollRect itsScrollRect;
    bool itsLerping;
    float itsLerpTo;
    int itsSelectedPage = -1;

    ScrollRect Rect { get { return itsScrollRect != null ? itsScrollRect : (itsScrollRect = GetComponent<ScrollRect>()); } }

    int PageCount
    {
        get
        {
            int aCount = 0;
            if (Rect != null && Rect.content != null)
                for (int i = 0; i < Rect.content.childCount; i++) if (Rect.content.GetChild(i).gameObject.activeSelf) aCount++;
            return aCount;
        }
    }

    float PageToNormalized(int thePage) { return PageCount > 1 ? thePage / (PageCount - 1f) : 0f; }

    void Start()
    {
        SetPage(startingPage);
        SetPageSelection(startingPage);
    }

    public void SetPage(int thePage)
    {
        if (Rect == null) return;
        itsLerping = false;
        Rect.StopMovement();
        Rect.horizontalNormalizedPosition = PageToNormalized(Mathf.Clamp(thePage, 0, Mathf.Max(0, PageCount - 1)));
    }

    public int GetNearestPage()
    {
        if (Rect == null || PageCount <= 1) return 0;
        return Mathf.Clamp(Mathf.RoundToInt(Rect.horizontalNormalizedPosition * (PageCount - 1)), 0, PageCount - 1);
    }

    public void SetPageSelection(int thePage)
    {
        if (pageSelectionIcons == null || thePage == itsSelectedPage) return;
        SetIcon(itsSelectedPage, unselectedPage);
        SetIcon(thePage, selectedPage);
        itsSelectedPage = thePage;
    }

    void SetIcon(int thePage, Sprite theSprite)
    {
        if (thePage < 0 || thePage >= pageSelectionIcons.childCount) return;
        Image anImage = pageSelectionIcons.GetChild(thePage).GetComponent<Image>();
        if (anImage != null) anImage.sprite = theSprite;
    }

    public void OnBeginDrag(PointerEventData eventData) { itsLerping = false; }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (Rect == null) return;
        itsLerpTo = PageToNormalized(GetNearestPage());
        itsLerping = true;
        Rect.StopMovement();
    }

    void Update()
    {
        if (!itsLerping || Rect == null) return;
        float aPosition = Mathf.Lerp(Rect.horizontalNormalizedPosition, itsLerpTo, decelerationRate * Time.deltaTime);
        if (Mathf.Abs(aPosition - itsLerpTo) < 0.001f) { aPosition = itsLerpTo; itsLerping = false; }
        Rect.horizontalNormalizedPosition = aPosition;
        SetPageSelection(GetNearestPage());
    }
}
