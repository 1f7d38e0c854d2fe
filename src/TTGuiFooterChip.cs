using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// Tints an icon + label uniformly on pointer-down and hover. `rest` = idle,
/// `hover` on IPointerEnter, `pressed` on IPointerDown, revert on
/// IPointerUp/Exit. Add to the footer button ROW (not the icon / label
/// objects) so both children pick up the alpha change together.
///
/// Keeps it in one place — callers that need per-child tweaks can override
/// the alpha targets in the Inspector.
/// </summary>
public sealed class TTGuiFooterChip : MonoBehaviour,
   IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
   /// <summary>
   /// 0.73333335 is 187/255, so the idle alpha matches a colour byte value of 187.
   /// </summary>
   [Range(0f, 1f)] public float restAlpha    = 0.73333335f;
   [Range(0f, 1f)] public float hoverAlpha   = 1f;
   [Range(0f, 1f)] public float pressedAlpha = 1f;

   public Image   icon;
   public TMP_Text label;

   bool _hovered;
   bool _pressed;

   /// <summary>
   /// Reapplies on enable so a chip that was disabled mid-hover or mid-press shows its stored
   /// state.
   /// </summary>
   void OnEnable()  => Apply();

   public void OnPointerEnter(PointerEventData e) { _hovered = true;  Apply(); }
   public void OnPointerExit (PointerEventData e) { _hovered = false; Apply(); }
   public void OnPointerDown (PointerEventData e) { _pressed = true;  Apply(); }
   public void OnPointerUp   (PointerEventData e) { _pressed = false; Apply(); }

   void Apply()
   {
      // Pressed wins over hover, so dragging out while held keeps the pressed alpha until pointer
      // up.
      float a = _pressed ? pressedAlpha
              : _hovered ? hoverAlpha
              : restAlpha;

      // Only alpha changes; the RGB tint set elsewhere is kept.
      if (icon  != null) { var c = icon.color;  c.a = a; icon.color  = c; }
      if (label != null) { var c = label.color; c.a = a; label.color = c; }
   }
}
