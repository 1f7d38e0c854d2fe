/*
 * Every frame, sizes and fades a ring Image around the brush preview. The ring's outset shrinks as
 * the preview scale grows. Its alpha drops as the brush's lightness times its alpha rises.
 */
using UnityEngine;
using UnityEngine.UI;

public class TTGuiBrushometerRing : KGFObject
{
	// Members 

	private float _lastRingOffset = float.NaN;
	/// <summary>
	/// NaN is unequal to every number, so the first Update always writes both the offsets and the
	/// color.
	/// </summary>
	private float _lastAlpha = float.NaN;

	public TTGuiBrushometer itsBrushometer;
	public float itsRingPixelWidth;

	private RectTransform itsRectTransform;
	private Image itsImage;

	// Methods 

	private void Start()
	{
		itsRectTransform = GetComponent<RectTransform>();
		itsImage = GetComponent<Image>();
	}

	private void Update()
	{
		// Do width correctly, independent of brush size
		float lum = itsBrushometer.GetColorBrushHSLA().b;
		float scale = itsBrushometer.itsScaleTransform.localScale.x;
		float ringOffset = itsRingPixelWidth / scale;

		if (ringOffset != _lastRingOffset)
		{
			_lastRingOffset = ringOffset;

			itsRectTransform.offsetMin = new Vector2(-ringOffset, -ringOffset);
			itsRectTransform.offsetMax = new Vector2(ringOffset, ringOffset);
		}

		// Do fade correctly
		float alpha = Mathf.Lerp(1.0f, -3.0f, lum * itsBrushometer.GetColorBrushHSLA().a);

		// Mathf.Lerp clamps its t, so alpha runs from 1 down to -3. For example, lightness times
		// alpha of 0.25 gives 0, and anything above that gives a negative alpha.
		if (alpha != _lastAlpha)
		{
			_lastAlpha = alpha;
			itsImage.color = new Color(1, 1, 1, alpha);
		}
	}
}
