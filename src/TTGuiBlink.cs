using UnityEngine;

#if IS_ART_APP
    using TildaRuntime2D;
    using static TildaArt.GlobalData;
#else
    using static GlobalData;
#endif

public class TTGuiBlink : KGFObject
{
	private TTGuiControl itsControl;
	public UnityEngine.Color itsColor1;
	public UnityEngine.Color itsColor2;
	public float itsBlinkSpeed = 1.0f;
	private bool itsIsBlinking = false;

	private float itsTime;

	protected override void KGFAwake()
	{
		base.KGFAwake();
		itsControl = GetComponent<TTGuiControl>();
	}

	public void Blink()
	{
		if (itsIsBlinking)
		{
			if (itsControl == null)
			{
				// Race condition
				itsControl = GetComponent<TTGuiControl>();
				return;
			}

			itsTime += Time.deltaTime * itsBlinkSpeed * 360;

			itsTime %= 360;

			float alpha = (Mathf.Sin(itsTime * Mathf.Deg2Rad) + 1.0f) / 2.0f;

			itsControl.SetColor(Color.Lerp(itsColor1, itsColor2, alpha));
		}
	}

	public void StartBlinking()
	{
		itsControl.SetColor(itsColor1);
		itsIsBlinking = true;
	}

	public void StopBlinking()
	{
		itsControl.SetColor(itsColor1);
		itsIsBlinking = false;
	}

	void Update()
	{
		Blink();
	}

	public Color GetOriginalColor()
	{
		return itsColor1;
	}

	public void SetBlinkColor(Color originalColor, Color blinkColor, float alpha)
	{
		float invAlpha = 1f - alpha;

		itsColor1 = originalColor;
		itsColor2 = originalColor * invAlpha + blinkColor * alpha;
	}
}
