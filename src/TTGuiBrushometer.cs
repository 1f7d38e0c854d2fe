using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

#if IS_ART_APP
    using TildaRuntime2D;
    using static TildaArt.GlobalData;
#else
    using static GlobalData;
#endif


public class TTGuiBrushometer : TTGuiButtonLongEvent, ITickable
{
	// Members 

	public Action<float> EventBrushSizeChanged;

	public float itsSensitivityBrush = 1.0f;
	public GameObject itsPickingImageBorder;
	public Image itsPickingImageAlpha;
	public Image itsPickingImageSolid;
	public Transform itsScaleTransform;
	public Transform itsPanelColor;
	public Material itsMaterialColor;
	public TTGuiBrushometerRing itsRing;

	private Vector3 itsMinScale;

    private Color itsColorBrushHSLA;
	private Color itsColorBrushRGBA;
	private Color itsColorBackgroundHSLA;

	Dictionary<int, TTPointer> itsDownPointers = new Dictionary<int, TTPointer>();
	private TTData itsData;

	float itsDistanceCurrent = 0.0f;
	float itsDistanceOld = 0.0f;

	public AnimationCurve itsCurveBrush;

    protected float[] itsCurrentPositionX;
    protected float[] itsCurrentPositionY;
    
    private float[] itsCurrentPositionOldX;
    private float[] itsCurrentPositionOldY;

    private float[] itsStartPositionX;
    private float[] itsStartPositionY;

    // Methods 
    
	public override void OnGuiStarted()
	{
		base.OnGuiStarted();

		itsData = KGFAccessor.GetObject<TTData>();
		itsData.EventColorPickingStart += HandleEventColorPickingStart;
		itsData.EventColorPickingEnd += HandleEventColorPickingEnd;
		itsData.EventBrushColorChanged += HandleEventBrushColorChanged;

		itsMinScale = Vector3.one * itsData.GetBrushSizeMin();

		itsCurrentPositionX = new float[2];
		itsCurrentPositionY = new float[2];

		itsCurrentPositionOldX = new float[2];
		itsCurrentPositionOldY = new float[2];

		itsStartPositionX = new float[2];
		itsStartPositionY = new float[2];
	}

	private void HandleEventBrushColorChanged()
	{
		Color aColor = itsData.GetBrushColorHSLA(true);

		SetColorBrushHSLA(aColor);
		SetAlpha(aColor.a);

		itsPickingImageAlpha.color = KGFUtility.HSL_to_RGB(aColor);

		aColor.a = 1.0f;
		itsPickingImageSolid.color = KGFUtility.HSL_to_RGB(aColor);
	}

	private void HandleEventColorPickingStart()
	{
		itsPickingImageBorder.gameObject.SetActive(true);
	}

	private void HandleEventColorPickingEnd()
	{
		itsPickingImageBorder.gameObject.SetActive(false);
	}

	protected override void UpdateAppearance()
	{
		base.UpdateAppearance();
	}

	public void SetSize(float theValue)
	{
		itsScaleTransform.localScale = Vector3.Lerp(itsMinScale, Vector3.one, theValue);
	}

	public Vector3 GetSize()
	{
		return itsScaleTransform.localScale;
	}

	public void SetAlpha(float theValue)
	{
		itsColorBrushHSLA.a = theValue;
		itsMaterialColor.SetFloat("_Alpha", itsColorBrushHSLA.a);
	}

	public void SetColorBrushHSLA(Color theColor)
	{
		itsColorBrushHSLA = theColor;
		itsMaterialColor.SetFloat("_Hue", itsColorBrushHSLA.r);
		itsMaterialColor.SetFloat("_Sat", itsColorBrushHSLA.g);
		itsMaterialColor.SetFloat("_Lum", itsColorBrushHSLA.b);

		itsColorBrushRGBA = KGFUtility.HSL_to_RGB(itsColorBrushHSLA);
	}

	public Color GetColorBrushHSLA()
	{
		return itsColorBrushHSLA;
	}

	public void SetColorBackgroundHSLA(Color theColor)
	{
		itsColorBackgroundHSLA.r = theColor.r;
		itsColorBackgroundHSLA.g = theColor.g;
		itsColorBackgroundHSLA.b = theColor.b;
		itsColorBackgroundHSLA.a = 1.0f;
	}

	void UpdateUVs(Mesh theMesh, ref Color theColorHSLA, ref Color theColorRGB, ref Vector2[] theUV1, ref Vector2[] theUV2)
	{
		Color aColorHSLA = theColorHSLA;

		aColorHSLA.r /= 8;
		aColorHSLA.r = aColorHSLA.r % 1f;

		Vector2 aUV1 = new Vector2(aColorHSLA.r, aColorHSLA.g);
		Vector2 aUV2 = new Vector2(aColorHSLA.a, aColorHSLA.b); // Stateful alpha, becomes erasing brush for example

		theColorHSLA.r = theColorHSLA.r % 1f;

		theColorRGB = KGFUtility.HSL_to_RGB(theColorHSLA);

		for (var i = 0; i < theUV1.Length; i++)
		{
			theUV1[i] = aUV1;
			theUV2[i] = aUV2;
		}

		theMesh.uv2 = theUV1;
		theMesh.uv3 = theUV2;
	}

	private void OnRenderObject()
	{
	}

	public override void OnPointerDown(PointerEventData theData)
	{
		base.OnPointerDown(theData);

		if (TTProductIdentity.ShowProUI)
		{
			return;
		}

		if (itsLockControl)
			return;

		Vector2 aMousePosition = GetMousePosition(theData.position);

		if (!itsDownPointers.ContainsKey(theData.pointerId))
		{
			TTPointer aPointer = new TTPointer();
			aPointer.itsPositionCurrent = aMousePosition;
			aPointer.itsPositionOld = aPointer.itsPositionCurrent;

			itsDownPointers.Add(theData.pointerId, aPointer);
		}

		if (itsDownPointers.Count == 1)
		{
			Vector2 aPosition = aMousePosition;
			Reset(0, aPosition);
		}
		else if (itsDownPointers.Count == 2)
		{
			List<TTPointer> aPoints = itsDownPointers.Values.ToDynList();

			Vector2 aPosition = (aPoints[0].itsPositionCurrent + aPoints[1].itsPositionCurrent) / 2;
			Reset(0, aPosition);
			itsDistanceOld = Vector2.Distance(aPoints[0].itsPositionCurrent, aPoints[1].itsPositionCurrent);
		}
	}

	public override void OnPointerUp(PointerEventData theData)
	{
		base.OnPointerUp(theData);

		if (TTProductIdentity.ShowProUI)
		{
			return;
		}

		if (itsDownPointers.ContainsKey(theData.pointerId))
		{
			itsDownPointers.Remove(theData.pointerId);
		}

		if (itsDownPointers.Count == 1)
		{
			List<TTPointer> aPoints = itsDownPointers.Values.ToDynList();
			Vector2 aPosition = aPoints[0].itsPositionCurrent;

			Reset(0, aPosition);
		}
	}

	public override void OnDrag(PointerEventData theData)
	{
		base.OnDrag(theData);

		if (TTProductIdentity.ShowProUI)
		{
			return;
		}

		Vector2 aMousePosition = GetMousePosition(theData.position);

		float aDifference = 0.0f;

		if (itsDownPointers.ContainsKey(theData.pointerId))
		{
			itsDownPointers[theData.pointerId].SetPosition(aMousePosition);
		}

		if (itsDownPointers.Count == 1)
		{
			int aPointerID = itsPointerIDs[0];
			Vector2 aPosition = itsDownPointers[aPointerID].itsPositionCurrent;
			Vector2 aPositionOld = itsDownPointers[aPointerID].itsPositionOld;
			aDifference = aPosition.y - aPositionOld.y;
		}
		else if (itsDownPointers.Count == 2 ||
			((Input.GetMouseButtonDown(0) && Input.GetMouseButtonDown(1))))
		{
			List<TTPointer> aPoints = itsDownPointers.Values.ToDynList();

			Vector2 aPointPosition1 = aPoints[0].itsPositionCurrent;
			Vector2 aPointPosition2 = aPoints[1].itsPositionCurrent;

			itsDistanceCurrent = Vector2.Distance(aPointPosition1, aPointPosition2);

			aDifference = (itsDistanceCurrent - itsDistanceOld);
		}

		if (itsDownPointers.Count == 1 || itsDownPointers.Count == 2)
		{
			aDifference /= itsWidthScreen;

			float aFactor = itsCurveBrush.Evaluate(Mathf.Abs(aDifference));
			aFactor *= itsSensitivityBrush;

			if (aDifference < 0.0f)
			{
				aFactor *= -1.0f;
			}

			ChangeBrushSize(aFactor, true);

			itsDistanceOld = itsDistanceCurrent;
		}
	}

	public virtual void Reset(int theIndex, Vector2 thePosition)
	{
        itsCurrentPositionOldX[theIndex] = itsCurrentPositionX[theIndex];
        itsCurrentPositionOldY[theIndex] = itsCurrentPositionY[theIndex];

        itsStartPositionX[theIndex] = thePosition.x;
        itsStartPositionY[theIndex] = thePosition.y;
    }

	public virtual void ChangeBrushSize(float theDifference, bool theFireEvent)
	{
		if (EventBrushSizeChanged != null && theFireEvent)
		{
			EventBrushSizeChanged(theDifference);
		}
	}

	public bool? CheckForSameDirection(Vector2 aDirection1, Vector2 aDirection2)
	{
		if (aDirection1 == Vector2.zero || aDirection2 == Vector2.zero)
		{
			return false;
		}

		if (aDirection1 == Vector2.zero && aDirection2 == Vector2.zero)
		{
			return null;
		}

		float aDot = Vector2.Dot(aDirection1, aDirection2);

		if (aDot > 0.0f) // Same direction
		{
			return true;
		}
		if (aDot < 0.0f) // Opposite directions
		{
			return false;
		}

		return null;
	}

    public void UpdateMethod()
	{
	}

	public void RenderGLRing(bool theRender)
	{
		itsRing.gameObject.SetActive(theRender);
	}

	protected Vector2 GetMousePosition(Vector2 thePosition)
	{
		Vector2 aResult = thePosition;
		if (TTGlobals.GetSettingLeftHanded())
		{
			aResult.x = Screen.width - aResult.x;
		}

		return aResult;
	}
}
