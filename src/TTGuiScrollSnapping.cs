using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Handles scroll panel snapping. Should be added into the scroll rect's container.
/// </summary>
[RequireComponent(typeof(ScrollRect))]
public class TTGuiScrollSnapping : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    /// <summary>
    /// Velocity threshold to trigger the snapping.
    /// </summary>
    public float itsSnapVelocity = 300f;

    /// <summary>
    /// The speed of the snapping lerping for each screen.
    /// </summary>
    public float itsSnapSpeed = 20f;

    /// <summary>
    /// 0 is the main menu, 1 is the tools menu, and 2 is the generated menu.
    /// </summary>
    public int StartingScreen = 1;
    public Transform itsScreenContainer;
    private ScrollRect itsScrollRect;
    private List<Vector3> itsSnapTargets = new();
    private Vector3 itsSnapTarget;
    private bool itsSnap;

    private void Start()
    {
        itsScrollRect = this.gameObject.GetComponent<ScrollRect>();
        itsSnap = false;
    }

    private void Update()
    {
        // Targets exist only after the first pointer down, and the clamp below indexes the last of
        // them.
        if(itsSnapTargets.Count <= 0)
        {
            return;
        }

        float scrollVelocity = Mathf.Abs(itsScrollRect.velocity.x);

        // Snapping waits until the fling slows under the threshold, so a fast swipe can carry on
        // to another screen first.
        if (itsSnap && scrollVelocity < itsSnapVelocity)
        {
            // Vector3.one marks a target not yet chosen; the frame that picks the target does not
            // move the container.
            if(itsSnapTarget == Vector3.one)
            {
                itsSnapTarget = FindClosestFrom(itsScreenContainer.localPosition, itsSnapTargets);
            }
            else
            {
                // Each frame covers a fixed fraction of the remaining distance, so the motion
                // slows near the target and ends under the 0.001 cutoff.
                itsScreenContainer.localPosition = Vector3.Lerp(itsScreenContainer.localPosition, itsSnapTarget, itsSnapSpeed * Time.deltaTime);
                if (Vector3.Distance(itsScreenContainer.localPosition, itsSnapTarget) < 0.001f)
                {
                    itsSnap = false;
                }
            }
        }

        //We don't want the scroll rect to go any more right than to its original position.
        if (itsScreenContainer.localPosition.x > 0)
        {
            itsScreenContainer.localPosition = new Vector3(0, itsScreenContainer.localPosition.y, itsScreenContainer.localPosition.z);
        }

        //We don't want the scroll rect to go any more left than where the last menu is at.
        if (itsScreenContainer.localPosition.x < itsSnapTargets[itsSnapTargets.Count - 1].x)
        {
            itsScreenContainer.localPosition = new Vector3(itsSnapTargets[itsSnapTargets.Count - 1].x, itsScreenContainer.localPosition.y, itsScreenContainer.localPosition.z);
        }
    }

    /// <summary>
    /// Fired when the pointer is pressed on the scroll panel; recalculates the snap targets.
    /// </summary>
    /// <param name="theData">The pointer event data.</param>
    public void OnPointerDown(PointerEventData theData)
    {
        // Targets are rebuilt on every press, so changed screen widths or spacing after a resize
        // are picked up.
        itsSnapTargets.Clear();
        itsSnapTarget = Vector3.one;

        // Calculate the snap targets:
        float spacing = itsScreenContainer.GetComponent<HorizontalLayoutGroup>().spacing;
        int menuCount = itsScreenContainer.childCount;
        // Every screen is taken to be as wide as the first child; with no children this call
        // fails.
        float screenWidth = itsScreenContainer.GetChild(0).GetComponent<RectTransform>().rect.width;
        Vector3 newDestinationX = Vector3.zero;

        for (int i = 0; i < menuCount; i++)
        {
            itsSnapTargets.Add(newDestinationX);
            // Each screen sits one width plus spacing further left; e.g. width 800 and spacing 20
            // give 0, -820, -1640.
            newDestinationX.x -= screenWidth + spacing;
        }

        itsSnap = false;
    }

    /// <summary>
    /// Fired when the pointer is released; starts the snapping.
    /// </summary>
    /// <param name="theData">The pointer event data.</param>
    public void OnPointerUp(PointerEventData theData)
    {
        itsSnap = true;
    }

    /// <summary>
    /// Finds the closest position from the list.
    /// </summary>
    /// <param name="start">The position from where the calculation starts.</param>
    /// <param name="positions">The list of positions to compare to.</param>
    /// <returns>A position from the passed positions list that is closest to the start position.</returns>
    private Vector3 FindClosestFrom(Vector3 start, List<Vector3> positions)
    {
        Vector3 closest = Vector3.zero;
        float minD = float.PositiveInfinity;
        // Compares against the stored target list, not the positions argument; with equal
        // distances the earlier target wins.
        foreach (Vector3 pos in itsSnapTargets)
        {
            if (Vector3.Distance(start, pos) < minD)
            {
                minD = Vector3.Distance(start, pos);
                closest = pos;
            }
        }
        return closest;
    }
}
