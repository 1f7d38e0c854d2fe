/*
 * Builds a grid of color buttons for choosing the background color. When the file reader reports
 * that background data has been read, the built-in colors are replaced by the colors parsed from
 * that data. One button per color is then created in the container and added to a toggle group.
 * Pressing a button stores its color as HSLA and sends it through the network client. The read
 * handler is hooked in Awake, but the data and network objects are fetched in Start, so a button
 * press relies on Start having run.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TTGuiBackgroundPalette : MonoBehaviour
{
	// Members 

	private Color[] itsColorsBG = {
		new Color( 0/255f,   0/255f,   0/255f),
		new Color( 49/255f,  49/255f,  49/255f),
		new Color( 70/255f,  70/255f,  70/255f),
		new Color( 97/255f,  95/255f,  87/255f),
		new Color(145/255f, 140/255f, 134/255f),
		new Color(154/255f, 154/255f, 154/255f),
		new Color(242/255f, 242/255f, 242/255f),
		new Color(217/255f,  82/255f,  75/255f),
		new Color(213/255f, 145/255f,   0/255f),
		new Color(  2/255f, 156/255f, 128/255f),
		new Color( 28/255f, 143/255f, 197/255f),
		new Color( 16/255f,  70/255f, 110/255f),
	};

	public TTFileIO itsFileIO;

	private TTData itsData;

	private bool itsIsInitialized = false;
	private TTNetworkClient itsNetworkClient;
	public RectTransform itsRectTransformContainer;
	public TTGuiButton itsButtonTemplate;

	TTGuiButton itsButtonToSelectAtStart;

	// Methods 

	private void Awake()
	{
		itsFileIO.EventFinishedReadingBackgrounds += HandleEventFinishedReadingBackgrounds;
	}

	private void Start()
	{
		itsData = KGFAccessor.GetObject<TTData>();
		itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
	}

	private void HandleEventFinishedReadingBackgrounds()
	{
		string aFileContent = itsFileIO.GetBackgroundData();

		InitColors(ref itsColorsBG, aFileContent);
		InitGUIControls(itsRectTransformContainer);
	}

	/// <summary>
	/// Input is a list of colors separated by ';', where each color's first three comma-separated
	/// parts are hex red, green and blue bytes, so "FF,80,00" gives (1, 0.502, 0). An empty string
	/// leaves the array unchanged. Any other input replaces the array with one color per ';' part.
	/// </summary>
	private void InitColors(ref Color[] aColorArray, string theFileContent)
	{
		string aLine = theFileContent;
		if (aLine != string.Empty)
		{
			string[] aLineSplit = aLine.Split(';');
			int aSplitCount = aLineSplit.Length;
			aColorArray = new Color[aSplitCount];

			for (int ri = 0; ri < aSplitCount; ri++)
			{
				string[] aColorRGBAStrings = aLineSplit[ri].Split(',');

				float r = (int.Parse(aColorRGBAStrings[0], NumberStyles.HexNumber)) / 255.0f;
				float g = (int.Parse(aColorRGBAStrings[1], NumberStyles.HexNumber)) / 255.0f;
				float b = (int.Parse(aColorRGBAStrings[2], NumberStyles.HexNumber)) / 255.0f;

				aColorArray[ri] = new Color(r, g, b);
			}
		}
	}

	private void InitGUIControls(RectTransform theContainer)
	{
		int aColorCountVertical = 6;
		// Each row holds six buttons, and the row count is the color count divided by six, rounded
		// down. With the twelve built-in colors this makes two rows, and colors beyond the last
		// full row get no button.
		int aColorCountHorizontal = itsColorsBG.Length / aColorCountVertical;

		float aMinWidth = 0.0f;

		RectTransform aMyRectTransform = GetComponent<RectTransform>();
		float aTileWidth = (aMyRectTransform.rect.width - 2.0f * aMinWidth) / aColorCountVertical;
		// Height is also taken from the width, so every tile is a square one sixth of this
		// object's width.
		float aTileHeight = (aMyRectTransform.rect.width - 2.0f * aMinWidth) / aColorCountVertical;

		TTGuiToggleGroup aToggleGroup = GetComponent<TTGuiToggleGroup>();

		int aColorIndex = 0;
		for (int ri = 0; ri < aColorCountHorizontal; ri++)
		{
			for (int ci = 0; ci < aColorCountVertical; ci++)
			{
				TTGuiButton aButton = Instantiate<TTGuiButton>(itsButtonTemplate);
				aButton.gameObject.name = "color_" + itsColorsBG[aColorIndex].ToString();

				TTLifecycle.StartGuiControl(aButton);

				RectTransform aRectTransform = aButton.GetComponent<RectTransform>();
				aRectTransform.SetParent(theContainer, false);
				aRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, aTileWidth * ci, aTileWidth);
				aRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, aTileHeight * ri, aTileHeight);

				KGFUtility.SetScaleRecursively(aRectTransform, Vector3.one);
				KGFUtility.SetLPZ(aRectTransform, 0.0f);

				aButton.itsIgnoreSkin = false;
				aButton.SetColor(itsColorsBG[aColorIndex]);
				aButton.itsIgnoreSkin = true;
				aButton.EventPressed += HandleColorButtonPressed;

				aToggleGroup.AddButton(aButton);

				aColorIndex++;

				// The button at index 32, the 33rd, is the one marked for selection at start. If
				// there are fewer than 33 colors, no button is marked.
				if (aColorIndex == 33)
				{
					itsButtonToSelectAtStart = aButton;
				}
			}
		}

		Destroy(itsButtonTemplate.gameObject);
	}

	void OnEnable()
	{
		// Until the marked button exists, itsIsInitialized stays false, so a later enable tries
		// the selection again. Once it succeeds, it is applied only that once.
		if (!itsIsInitialized)
		{
			if (itsButtonToSelectAtStart != null)
			{
				itsButtonToSelectAtStart.SetToggled(true);
				itsIsInitialized = true;
			}
		}
	}

	private void HandleColorButtonPressed(TTGuiButton theButton, PointerEventData theData)
	{
		// The color is converted from RGB to HSLA before it is stored locally and sent to the
		// network client.
		Color aHSLA = KGFUtility.RGB_to_HSL(theButton.GetColor());

		itsData.SetBackgroundColorHSLA(aHSLA, false);

		itsNetworkClient.SendChangeBackgroundColor(aHSLA);
	}
}
