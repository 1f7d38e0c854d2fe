/*
 * Lets the user pick the video recording framerate from five buttons that act as a radio group.
 * Each handler stores an eVideoFramerate through TTGlobals, clears all five toggles and toggles
 * its own button. The 50 and 60 options first check the PurchasedPro setting. Without it they
 * change nothing, close all menus and show a message. OnEnable re-syncs the selected button and
 * the pro badges each time the menu appears.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TTGuiMenuVideoFramerateSettings : TTGuiControl
{
	private TTGuiMenuManager itsMenuManager;
	private TTGuiMessageSystem itsMessageSystem;

	public TTGuiButton itsButtonHeader;
	public TTGuiButton itsButtonFramerate24;
	public TTGuiButton itsButtonFramerate25;
	public TTGuiButton itsButtonFramerate30;
	public TTGuiButton itsButtonFramerate50;
	public TTGuiButton itsButtonFramerate60;
	/// <summary>
	/// Badge objects shown only while PurchasedPro is false.
	/// </summary>
	public GameObject[] itsIconsPro;

	public override void StartInternal()
	{
		base.StartInternal();

		itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
		itsMessageSystem = KGFAccessor.GetObject<TTGuiMessageSystem>();

		itsButtonHeader.EventReleased += HandleButtonHeaderReleased;
		itsButtonFramerate24.EventReleased += HandleButtonFramerate24;
		itsButtonFramerate25.EventReleased += HandleButtonFramerate25;
		itsButtonFramerate30.EventReleased += HandleButtonFramerate30;
		itsButtonFramerate50.EventReleased += HandleButtonFramerate50;
		itsButtonFramerate60.EventReleased += HandleButtonFramerate60;
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		SetCurrentFramerateButtonSelected();
		UpdateProIcons();
	}

	private void SetCurrentFramerateButtonSelected()
	{
		// Clearing first leaves exactly the stored framerate toggled. A value matching no case
		// leaves every button off.
		UnselectAllButtons();

		switch (TTGlobals.GetSettingVideoRecordingFramerate())
		{
			case eVideoFramerate.e24:
			{
				itsButtonFramerate24.SetToggled(true);
			}
			break;

			case eVideoFramerate.e25:
			{
				itsButtonFramerate25.SetToggled(true);
			}
			break;

			case eVideoFramerate.e30:
			{
				itsButtonFramerate30.SetToggled(true);
			}
			break;

			case eVideoFramerate.e50:
			{
				itsButtonFramerate50.SetToggled(true);
			}
			break;

			case eVideoFramerate.e60:
			{
				itsButtonFramerate60.SetToggled(true);
			}
			break;
		}
	}

	private void UnselectAllButtons()
	{
		itsButtonFramerate24.SetToggled(false);
		itsButtonFramerate25.SetToggled(false);
		itsButtonFramerate30.SetToggled(false);
		itsButtonFramerate50.SetToggled(false);
		itsButtonFramerate60.SetToggled(false);
	}

	private void HandleButtonFramerate24(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSettingVideoRecordingFramerate(eVideoFramerate.e24);
		// Clearing after storing keeps one button toggled, matching the stored value.
		UnselectAllButtons();
		itsButtonFramerate24.SetToggled(true);
	}
	private void HandleButtonFramerate25(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSettingVideoRecordingFramerate(eVideoFramerate.e25);
		UnselectAllButtons();
		itsButtonFramerate25.SetToggled(true);
	}
	private void HandleButtonFramerate30(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSettingVideoRecordingFramerate(eVideoFramerate.e30);
		UnselectAllButtons();
		itsButtonFramerate30.SetToggled(true);
	}
	private void HandleButtonFramerate50(TTGuiButton theButton, PointerEventData theData)
	{
		// Example: with PurchasedPro false, releasing the 50 button leaves the stored framerate
		// and all toggles unchanged, closes every menu and shows the message.
		if (TTGlobals.GetSetting(TTSetting.PurchasedPro))
		{
			TTGlobals.SetSettingVideoRecordingFramerate(eVideoFramerate.e50);
			UnselectAllButtons();
			itsButtonFramerate50.SetToggled(true);
		}
		else
		{
			itsMenuManager.CloseAll();
			itsMessageSystem.ShowVelrenoProMessage("MSG_VelrenoProFeature");
		}
	}
	private void HandleButtonFramerate60(TTGuiButton theButton, PointerEventData theData)
	{
		if (TTGlobals.GetSetting(TTSetting.PurchasedPro))
		{
			TTGlobals.SetSettingVideoRecordingFramerate(eVideoFramerate.e60);
			UnselectAllButtons();
			itsButtonFramerate60.SetToggled(true);
		}
		else
		{
			itsMenuManager.CloseAll();
			itsMessageSystem.ShowVelrenoProMessage("MSG_VelrenoProFeature");
		}
	}

	private void HandleButtonHeaderReleased(TTGuiButton theButton, PointerEventData theData)
	{
		// The header returns to the capture settings menu, not the main menu.
		itsMenuManager.OpenMenuCaptureSettings();
	}

	private void UpdateProIcons()
	{
		bool pro = TTGlobals.GetSetting(TTSetting.PurchasedPro);

		foreach (GameObject itsIcon in itsIconsPro)
		{
			// Icons are visible until pro is purchased and hidden afterwards; this is rechecked on
			// each OnEnable.
			itsIcon.SetActive(!pro);
		}
	}
}
