/*
 * Lets a ScrollRect scroll vertically only while one pointer drags mostly up or down. Each pointer
 * gets its own smoothing filter of drag deltas. Vertical scrolling is switched off while two or
 * more pointers are down, or once the filtered drag turns horizontal.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TTGuiAnimationScrollview : TTGuiControl
{
	// Members 

	private ScrollRect itsScrollRect;
	public Dictionary<int, DoubleExponentialFilterVector2> itsFilterDrag = new Dictionary<int, DoubleExponentialFilterVector2>();

	// Methods 

	protected override void KGFAwake()
	{
		base.KGFAwake();

		itsScrollRect = GetComponent<ScrollRect>();
	}

	public override void OnPointerDown(PointerEventData theData)
	{
		base.OnPointerDown(theData);

		if (!itsFilterDrag.ContainsKey(theData.pointerId))
		{
			itsFilterDrag.Add(theData.pointerId, new DoubleExponentialFilterVector2(0.01f));
		}

		// Vertical scrolling is cleared first and only turned back on when itsPointerIDs holds
		// exactly one pointer, so a two-finger touch does not scroll.
		itsScrollRect.vertical = false;

		if (itsPointerIDs.Count == 1)
		{
			itsScrollRect.vertical = true;
		}
	}

	public override void OnPointerUp(PointerEventData theData)
	{
		base.OnPointerUp(theData);

		if (itsFilterDrag.ContainsKey(theData.pointerId))
		{
			itsFilterDrag.Remove(theData.pointerId);
		}

		itsScrollRect.vertical = false;

		if (itsPointerIDs.Count <= 1)
		{
			itsScrollRect.vertical = true;
		}
	}

	public override void OnDrag(PointerEventData theData)
	{
		base.OnDrag(theData);

		itsFilterDrag[theData.pointerId].observe(itsPointerTotalDeltas[theData.pointerId]);
		Vector2 aPrediction = itsFilterDrag[theData.pointerId].predict(0.0f);

		// A filtered prediction such as (12, 5) has the larger x part, so vertical scrolling stays
		// off until the next pointer down or up turns it back on.
		if (Mathf.Abs(aPrediction.x) > Mathf.Abs(aPrediction.y))
		{
			itsScrollRect.vertical = false;
		}
	}
}
