/*
 * Writes a console message for each pointer down and up on the layer card area, and does nothing
 * else.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiLayerCardAreaTapListener : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public void OnPointerDown(PointerEventData eventData)
    {
        Debug.Log("layer card area pointer down");
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        Debug.Log("layer card area pointer up");
    }
}
