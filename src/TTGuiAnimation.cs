using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

#if IS_ART_APP
    using TildaRuntime2D;
    using static TildaArt.GlobalData;
#else
    using static GlobalData;
#endif

public class TTGuiAnimation : TTGuiControl
{
	// Members 

	private float itsSize = 0.1f;
	private float itsMaxAnimationLenght = 10.0f;
	public Texture2D[] itsTextures;
	public float itsGuiPosition;
	public float itsGuiDuration = 5.0f;
	public float itsGuiSpeed = 1.0f;

	private TTSceneGraphAnimation itsAnimation;
	private List<RectTransform> itsTimeSlots = new List<RectTransform>();
	public RectTransform itsTimeSlotTemplate;
	private RectTransform itsRootTimeSlot;
	private float itsTimeSlotWidth;

	// Methods 

	public override void OnGuiStarted()
	{
		base.OnGuiStarted();
	}

	public void SetAnimation(TTSceneGraphAnimation theAnimation, float theMaximumLength)
	{
		SetAnimationNew(theAnimation, theMaximumLength);

		itsMaxAnimationLenght = theMaximumLength;
		itsAnimation = theAnimation;

		float aAnimationLength = itsAnimation.GetAnimationLength();
		aAnimationLength = Mathf.Clamp(aAnimationLength, 0.0f, itsMaxAnimationLenght);

		itsSize = itsMaxAnimationLenght / aAnimationLength;
	}

	public void ClearTimeSlots()
	{
		for (int i = 0; i < itsTimeSlots.Count; i++)
		{
			if (itsTimeSlots[i] != null)
			{
				UnityEngine.Object.Destroy(itsTimeSlots[i].gameObject);
			}
		}

		itsTimeSlots.Clear();
		itsRootTimeSlot = null;
		itsAnimation = null;
	}

	public void SetAnimationNew(TTSceneGraphAnimation theAnimation, float theMaximumLength)
	{
		float aAnimationLength = theAnimation.GetAnimationLength();

		int aTimeSlotCount = Mathf.CeilToInt(theMaximumLength / aAnimationLength) + 3;
		itsTimeSlotWidth = GetRectTransform().rect.width / theMaximumLength * aAnimationLength;

		RectTransform aLastTimeSlot = null;

		for (int i = 0; i < aTimeSlotCount; i++)
		{
			Transform aParent = (aLastTimeSlot == null) ? this.transform : aLastTimeSlot;

			RectTransform aTimeSlot = UnityEngine.Object.Instantiate<RectTransform>(itsTimeSlotTemplate, aParent, false);
			aTimeSlot.gameObject.SetActive(true);

			aLastTimeSlot = aTimeSlot;

			aTimeSlot.transform.localPosition = Vector3.zero;
			aTimeSlot.transform.localRotation = Quaternion.identity;
			aTimeSlot.transform.localScale = Vector3.one;

			float aInset = itsTimeSlotWidth;

			if (i == 0)
			{
				aInset = 0.0f;
				itsRootTimeSlot = aTimeSlot;
			}

			aTimeSlot.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, aInset, itsTimeSlotWidth);

			itsTimeSlots.Add(aTimeSlot);
		}
	}

	public void AdjustHeight()
	{
		foreach (RectTransform aRectTransform in itsTimeSlots)
		{
			aRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 0.0f, GetRectTransform().rect.height);
		}
	}

	public void RelayoutOnResize()
	{
		if (itsAnimation == null || itsMaxAnimationLenght <= 0.0f)
		{
			return;
		}

		if (itsTimeSlots.Count == 0)
		{
			return;
		}

		float aAnimationLength = Mathf.Clamp(itsAnimation.GetAnimationLength(), 0.0f, itsMaxAnimationLenght);
		if (aAnimationLength <= 0.0f)
		{
			return;
		}

		itsTimeSlotWidth = GetRectTransform().rect.width / itsMaxAnimationLenght * aAnimationLength;

		for (int i = 0; i < itsTimeSlots.Count; i++)
		{
			float aInset = (i == 0) ? 0.0f : itsTimeSlotWidth;
			itsTimeSlots[i].SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, aInset, itsTimeSlotWidth);
		}
	}

	public void UpdateMethod()
	{
		if (itsAnimation != null)
		{
			float aAnimationLength = itsAnimation.GetAnimationLength();
			if (aAnimationLength <= 0.0f || itsRootTimeSlot == null)
			{
				return;
			}
			float aCurrentAnimationSet = (itsAnimation.GetAnimationTimeOffset() + itsAnimation.GetAnimationTimeCurrent()) % aAnimationLength;
			float aOffsetValue = aCurrentAnimationSet / aAnimationLength;
			aOffsetValue -= itsSize * 0.5f;

			int aTimeSlotsToLeft = Mathf.CeilToInt(itsTimeSlots.Count * 0.5f);
			float aLocalPosition = (itsTimeSlotWidth * -aOffsetValue) - (itsTimeSlotWidth * aTimeSlotsToLeft);

			itsRootTimeSlot.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, aLocalPosition, itsTimeSlotWidth);
		}
	}
}
