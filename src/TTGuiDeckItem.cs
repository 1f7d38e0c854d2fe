/*
 * Button that shows a deck item's texture in its first RawImage and marks the toggled state with a
 * dark, translucent overlay. The overlay is created lazily, either on GUI start or on the first
 * SetToggled, whichever comes first.
 */
using Klak.Ndi.Interop;
using UnityEngine;
using UnityEngine.UI;

public class TTGuiDeckItem : TTGuiButton
{
    private TTDeckItem itsDeckItem;

    private Image _selectionOverlay;
    private const float kSelectionOverlayAlpha = 0.3f;

    public override void OnGuiStarted()
    {
        base.OnGuiStarted();

        EnsureSelectionOverlay();
    }

    private void EnsureSelectionOverlay()
    {
        if (_selectionOverlay != null) return;

        var overlayObject = new GameObject("SelectionOverlay", typeof(RectTransform), typeof(Image));
        var overlayTransform = (RectTransform)overlayObject.transform;
        // The overlay is stretched to the full parent rect and made the last sibling, so it draws
        // over the content.
        overlayTransform.SetParent(transform, false);
        overlayTransform.SetAsLastSibling();
        overlayTransform.anchorMin = Vector2.zero;
        overlayTransform.anchorMax = Vector2.one;
        overlayTransform.offsetMin = Vector2.zero;
        overlayTransform.offsetMax = Vector2.zero;

        _selectionOverlay = overlayObject.GetComponent<Image>();
        // The overlay lets presses pass through to the button underneath.
        _selectionOverlay.raycastTarget = false;
        _selectionOverlay.color = new Color(0f, 0f, 0f, kSelectionOverlayAlpha);
        _selectionOverlay.enabled = GetToggled();
    }

    public override void SetToggled(bool theToggled)
    {
        base.SetToggled(theToggled);

        EnsureSelectionOverlay();
        if (_selectionOverlay != null)
        {
            _selectionOverlay.enabled = theToggled;
        }
    }

    public void SetDeckItem(TTDeckItem theDeckItem)
    {        
        itsDeckItem = theDeckItem;

        // The overlay is an Image rather than a RawImage, so this lookup still finds the content
        // image.
        GetComponentInChildren<RawImage>().texture = itsDeckItem.GetTexture();
    }

    public TTDeckItem GetDeckItem() { return itsDeckItem; }

}
