/*
 * Paints the attached Image an opaque dark grey (38/255 per channel) when the component starts.
 */
using UnityEngine;
using UnityEngine.UI;

public class TTGuiBackground : MonoBehaviour
{
	// Members 

	Color itsColorNormal = new Color(38.0f / 255.0f, 38.0f / 255.0f, 38.0f / 255.0f, 1.0f);
	private Image itsImage;

	// Methods 

	void Start()
	{
		itsImage = GetComponent<Image>();
		itsImage.color = itsColorNormal;
	}
}
