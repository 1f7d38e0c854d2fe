namespace Tortavel
{
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.EventSystems;

    /// <summary>
    /// This is the same thing as Unity's built in ScrollRect component, except with some additions.
    /// 
    /// Scroll Snapping is now in another script.
    /// </summary>
    public class TTGuiScrollRect : ScrollRect
    {
        private bool itsIsDragging;
            
        /// <summary>
        /// OnBeginDrag is for handling dragging.
        /// </summary>
        /// <param name="eventData"></param>
        public override void OnBeginDrag(PointerEventData eventData)
        {
            // Set before the base call so listeners raised during the base handling already see
            // dragging as true.
            itsIsDragging = true;
            base.OnBeginDrag(eventData);
        }

        /// <summary>
        /// OnEndDrag is for handling the end of dragging.
        /// </summary>
        /// <param name="eventData"></param>
        public override void OnEndDrag(PointerEventData eventData)
        {
            // Cleared before the base call, so during the base end-drag handling the rect already
            // reports no dragging.
            itsIsDragging = false;
            base.OnEndDrag(eventData);
        }

        /// <summary>
        /// Gets whether the scroll rect is being dragged.
        /// </summary>
        /// <returns></returns>
        public bool GetIsDragging()
        {
            return itsIsDragging;
        }
    }
}
