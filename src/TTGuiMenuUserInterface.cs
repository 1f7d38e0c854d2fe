/*
 * Binds the user-interface settings menu. Each toggle button writes its state to a TTGlobals
 * setting on release, and some also notify other systems. The header and language buttons navigate
 * through the menu manager. StartInternal loads the legacy-UI toggle, writes it back and reports
 * it to TTData, so that choice takes effect before the menu is first opened. OnEnable reloads
 * every toggle from the stored settings when the menu is shown.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiMenuUserInterface : TTGuiControl
{
	private TTGuiMenuManager itsMenuManager;
	private TTData itsData;

	public TTGuiButton itsButtonHeader;

	public TTGuiButton itsButtonLeftHanded;
	public TTGuiButton itsButtonLanguage;
	public TTGuiButton itsButtonLearningMode;
	public TTGuiButton itsButtonButtonLabels;
	public TTGuiButton itsButtonShowFPSCounter;
	public TTGuiButton itsButtonPencilMode;
	public TTGuiButton itsButtonUseLagacyUI;

	public override void StartInternal()
	{
		base.StartInternal();

		itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
		itsData = KGFAccessor.GetObject<TTData>();

		itsButtonHeader.EventReleased += HandleButtonHeaderReleased;

		itsButtonLeftHanded.EventReleased += HandleButtonLeftHandedReleased;
		itsButtonLanguage.EventReleased += HandleButtonLanguageReleased;;
		itsButtonLearningMode.EventReleased += HandleButtonLearningModeReleased;
		itsButtonButtonLabels.EventReleased += HandleButtonButtonLabelsReleased;
		itsButtonPencilMode.EventReleased += HandleButtonPencilModeReleased;

		itsButtonShowFPSCounter.EventReleased += HandleButtonShowFPSCounterReleased;

		itsButtonUseLagacyUI.EventReleased += HandleButtonUseLagacyUiReleased;

		itsButtonShowFPSCounter.itsIsToggled = TTGlobals.GetSetting(TTSetting.ShowFPSCounter);
		itsButtonUseLagacyUI.itsIsToggled = TTGlobals.GetSetting(TTSetting.UseLagacyUI, 1);

		// Writing the loaded value back and reporting it means TTData learns the legacy-UI choice
		// at startup, not only on release.
		TTGlobals.SetSetting(TTSetting.UseLagacyUI, itsButtonUseLagacyUI.GetToggled());
		itsData.ReportUseLagacyUiChanged(itsButtonUseLagacyUI.itsIsToggled);
	}

	private void HandleButtonUseLagacyUiReleased(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.UseLagacyUI, itsButtonUseLagacyUI.GetToggled());
		// Same two steps as at startup: persist, then report the new state to TTData.
		itsData.ReportUseLagacyUiChanged(itsButtonUseLagacyUI.GetToggled());
	}

	private void HandleButtonShowFPSCounterReleased(TTGuiButton theButton, PointerEventData theData)	{
		TTGlobals.SetSetting(TTSetting.ShowFPSCounter, itsButtonShowFPSCounter.GetToggled());
		// Besides persisting the value, applies the counter's visibility immediately.
		itsMenuManager.ShowFPSCounter(itsButtonShowFPSCounter.GetToggled());
	}

	private void HandleButtonLeftHandedReleased(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.LeftHanded, itsButtonLeftHanded.GetToggled());
	}

	private void HandleButtonPencilModeReleased(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.PencilMode, itsButtonPencilMode.GetToggled());
	}

	private void HandleButtonLanguageReleased(TTGuiButton theButton, PointerEventData theData)
	{
		itsMenuManager.OpenMenuLanguage();
	}

	private void HandleButtonLearningModeReleased(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.LearningMode, itsButtonLearningMode.GetToggled());
		// After the setting changes, every menu is closed and the learning-mode manager applies
		// its default message. That manager is fetched here at use time rather than cached.
		itsMenuManager.CloseAll();
		KGFAccessor.GetObject<TTGuiLearningModeManager>().ApplyDefaultMessage();
	}

	private void HandleButtonButtonLabelsReleased(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.ShowButtonLabels, itsButtonButtonLabels.GetToggled());
	}

	private void HandleButtonHeaderReleased(TTGuiButton theButton, PointerEventData theData)
	{
		itsMenuManager.OpenMenuMain();
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		// Refreshed on each show so stored values appear. The FPS and legacy-UI buttons are
		// assigned through itsIsToggled, as in StartInternal.
		itsButtonPencilMode.SetToggled(TTGlobals.GetSetting(TTSetting.PencilMode));
		itsButtonLeftHanded.SetToggled(TTGlobals.GetSetting(TTSetting.LeftHanded));
		itsButtonLearningMode.SetToggled(TTGlobals.GetSetting(TTSetting.LearningMode));
		itsButtonButtonLabels.SetToggled(TTGlobals.GetSetting(TTSetting.ShowButtonLabels));
		itsButtonShowFPSCounter.itsIsToggled = TTGlobals.GetSetting(TTSetting.ShowFPSCounter);
		itsButtonUseLagacyUI.itsIsToggled = TTGlobals.GetSetting(TTSetting.UseLagacyUI);
	}
}
