/*
 * Fades the attached Image's alpha down to zero in a short coroutine, then invokes a
 * caller-supplied callback; GenerateFlash starts this on the instance KGFAccessor returns.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Flash effect that fades out an image.
/// </summary>
public class TTGuiFlash : KGFObject {
	public delegate void EndMethod();

	public static void GenerateFlash(EndMethod theEndMethod) {
		KGFAccessor.GetObject<TTGuiFlash>().Flash(theEndMethod);
	}

	private Color itsColor;
	private Image itsImage;
	public EndMethod itsEndMethod;

	protected override void KGFAwake() {
		base.KGFAwake();
		itsImage = GetComponent<Image>();
		// The starting color is kept so SetAlpha only swaps its alpha channel.
		itsColor = itsImage.color;
		SetAlpha(0);
	}

	public void Flash(EndMethod theEndMethod) {
		itsEndMethod = theEndMethod;
		SetAlpha(1);
		StartCoroutine(FlashCoroutine());
	}

	private IEnumerator FlashCoroutine() {
		float time = 0.3f;
		float elapsed = 0;

		while (elapsed < time) {
			elapsed += Time.deltaTime;
			// Alpha falls linearly from 0.5 to 0 over 0.3 s; at 0.15 s elapsed it is 0.25.
			SetAlpha(Mathf.Lerp(0.5f, 0, elapsed / time));

			yield return null;
		}

		SetAlpha(0);
		if (itsEndMethod != null) {
			itsEndMethod();
		}
	}

	private void SetAlpha(float theAlpha) {
		itsColor.a = theAlpha;
		itsImage.color = itsColor;
	}
}
