/*
 * Writes a fixed console message for every pointer-down, pointer-up and drag event this object
 * receives, and ignores the event data.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TTEventTester : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
{
    public void OnPointerDown(PointerEventData theData)
    {
        Debug.Log($"OnPointerDown");
    }
    public void OnPointerUp(PointerEventData theData)
    {
        Debug.Log($"OnPointerUp");
    }
    public void OnDrag(PointerEventData theData)
    {
        Debug.Log($"OnDrag");
    }
}
