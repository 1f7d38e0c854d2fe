using SFB;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;

/// <summary>
/// Output menu for the external display's destination and content. It owns its button labels at
/// runtime instead of using the static localized keys.
/// </summary>
public class TTGuiMenuExternalDisplaySettings : TTGuiControl
{
	//-------------------------------------------------------------------------
	// private
	//-------------------------------------------------------------------------
	TTGuiMenuManager itsMenuManager;

	//-------------------------------------------------------------------------
	// public
	//-------------------------------------------------------------------------
	[Header("Navigation")]
	public TTGuiButton itsButtonHeader;

	[Header("Destination (desktop)")]
	[Tooltip("Submenu trigger that opens the multi-display picker. Label updates at runtime to the current selection — e.g. 'Display 1 (1920×1080)' or 'Off'.")]
	public TTGuiButton itsButtonDestination;

	[Header("Content")]
	[Tooltip("Submenu trigger that opens the Canvas / UI picker. Label updates at runtime to 'Content: <selection>'.")]
	public TTGuiButton itsButtonContent;

	[Header("Destination (iPad / Android)")]
	[Tooltip("Optional. Binary toggle replacing itsButtonDestination on single-external-display platforms. Its label is rewritten at runtime to a toggle-aware status — 'Off' when off, 'Auto (1920 × 1080)' when on and connected, 'Auto (no display)' when on but no display detected. The 'Auto (...)' form names the toggle's function. The MenuButtonLabel's LocalizeStringEvent must be disabled so the dynamic text sticks.")]
	public TTGuiButton itsButtonUseExternalDisplay;

	//-------------------------------------------------------------------------
	// impl
	//-------------------------------------------------------------------------

	public override void StartInternal()
	{
		base.StartInternal();
		itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();

		itsButtonHeader.EventReleased += HandleButtonHeaderReleased;
		itsButtonContent.EventReleased += HandleButtonContentReleased;

		// The single-display toggle is hidden; the destination picker is shown.
		if (itsButtonUseExternalDisplay != null)
			itsButtonUseExternalDisplay.gameObject.SetActive(false);
		itsButtonDestination.gameObject.SetActive(true);
		itsButtonDestination.EventReleased += HandleButtonDestinationReleased;

		TTDisplayManager dm = KGFAccessor.GetObject<TTDisplayManager>();
		if (dm != null)
		{
			dm.EventNumberOfDisplaysChanged += UpdateDestinationButtonLabel;
			// Both handlers run on every display-count change, keeping the label and interactable
			// state current while the menu is open. They are never unsubscribed.
			dm.EventNumberOfDisplaysChanged += RefreshDestinationInteractable;
		}
	}

	private void HandleButtonDestinationReleased(TTGuiButton theButton, PointerEventData theData)
	{
		itsMenuManager.OpenMenuExternalDisplay(true);
	}

	// Disable the destination button when no external display is available, so the user
	// can't open the submenu and see an empty list.
	private void RefreshDestinationInteractable()
	{
		if (itsButtonDestination == null) return;
		TTDisplayManager dm = KGFAccessor.GetObject<TTDisplayManager>();
		if (dm == null) return;

		// Any available entry enables the picker. If no display manager is found, the button keeps
		// whatever state it had.
		bool any = dm.GetAvailableDisplayInfo().Count > 0;
		itsButtonDestination.SetInteractable(any);
	}

	public void UpdateDestinationButtonLabel()
	{
		if (itsButtonDestination == null) return;

		// Disable the standard LocalizeStringEvent so we own the text — otherwise it re-applies the
		// static "Destination" key on next refresh and reverts whatever dynamic value we set.
		foreach (var locEvt in itsButtonDestination.GetComponentsInChildren<LocalizeStringEvent>(true))
			locEvt.enabled = false;

		int mode = TTGlobals.GetSettingExternalDisplayMode();
		string value;
		// Modes -1 and 0 both mean no destination. Any other value is taken as a Unity display
		// index.
		if (mode == -1 || mode == 0)
		{
			value = LocalizationManager.GetLocalizedString("M_DisplayNone");
		}
		else
		{
			value = FormatDisplaySelection(mode);
		}

		itsButtonDestination.SetText(value);

		// The text is also written into every TMP child, so labels not driven by SetText still
		// show the value.
		foreach (var txt in itsButtonDestination.GetComponentsInChildren<TMPro.TMP_Text>(true))
			txt.text = value;
	}

	// Label = "Display N (W × H)" where N is the OS display number; falls back to the
	// 1..N list position when unavailable, or to the bare resolution when only one display exists.
	private string FormatDisplaySelection(int unityDisplayIndex)
	{
		TTDisplayManager dm = KGFAccessor.GetObject<TTDisplayManager>();
		if (dm == null) return LocalizationManager.GetLocalizedString("M_DisplayNone");

		var available = dm.GetAvailableDisplayInfo();
		for (int i = 0; i < available.Count; i++)
		{
			if (available[i].DisplayIndex != unityDisplayIndex) continue;
			var di = available[i];

			// Example: display index 2 with OS number 3 at 1920×1080 shows as "Display 3 (1920 ×
			// 1080)". Without an OS number, the list position i+1 is used unless this is the only
			// entry.
			if (di.OsDisplayNumber > 0)
			{
				return string.Format(
					LocalizationManager.GetLocalizedString("M_DisplayWithRes"),
					di.OsDisplayNumber, di.Width, di.Height);
			}

			if (available.Count == 1)
			{
				return string.Format(
					LocalizationManager.GetLocalizedString("M_DisplayWithResNoNumber"),
					di.Width, di.Height);
			}

			int unknownPositionIndex = i + 1;
			return string.Format(
				LocalizationManager.GetLocalizedString("M_DisplayWithRes"),
				unknownPositionIndex, di.Width, di.Height);
		}
		// A saved index that is no longer in the available list shows as None; the stored mode
		// stays unchanged.
		return LocalizationManager.GetLocalizedString("M_DisplayNone");
	}

	private void SyncUseExternalDisplayToggle()
	{
		if (itsButtonUseExternalDisplay == null) return;
		// Only -1 counts as off.
		itsButtonUseExternalDisplay.SetToggled(TTGlobals.GetSettingExternalDisplayMode() != -1);
	}

	// Variant of UpdateDestinationButtonLabel for the toggle button. Format: "Auto (1920 × 1080)"
	// when on and connected, "Auto (no display)" when on but nothing attached, "Off" when off.
	private void UpdateUseExternalDisplayLabel()
	{
		if (itsButtonUseExternalDisplay == null) return;

		// Disable any standard LocalizeStringEvent on this button so the dynamic value sticks
		// (same pattern UpdateDestinationButtonLabel uses).
		foreach (var locEvt in itsButtonUseExternalDisplay.GetComponentsInChildren<LocalizeStringEvent>(true))
			locEvt.enabled = false;

		string value;
		if (TTGlobals.GetSettingExternalDisplayMode() == -1)
		{
			value = LocalizationManager.GetLocalizedString("M_Off");
		}
		else
		{
			// Take the first available display.
			var available = KGFAccessor.GetObject<TTDisplayManager>()?.GetAvailableDisplayInfo();
			// The toggle form always reports the first available display, whatever index is
			// stored.
			if (available != null && available.Count > 0)
			{
				var di = available[0];
				value = string.Format(
					LocalizationManager.GetLocalizedString("M_AutoConnected"),
					di.Width, di.Height);
			}
			else
			{
				value = LocalizationManager.GetLocalizedString("M_AutoNoDisplay");
			}
		}

		itsButtonUseExternalDisplay.SetText(value);
		foreach (var txt in itsButtonUseExternalDisplay.GetComponentsInChildren<TMPro.TMP_Text>(true))
			txt.text = value;
	}

	private void HandleButtonContentReleased(TTGuiButton theButton, PointerEventData theData)
	{
		itsMenuManager.OpenMenuOutputContent(true);
	}

	// Label = "Content: <selection>" where selection is either Canvas or Mirror User Interface.
	public void UpdateContentButtonLabel()
	{
		if (itsButtonContent == null) return;

		foreach (var locEvt in itsButtonContent.GetComponentsInChildren<LocalizeStringEvent>(true))
			locEvt.enabled = false;

		// The DemoMode setting decides between the mirrored UI and the canvas.
		bool isMirror = TTGlobals.GetSetting(TTSetting.DemoMode);
		string stateLabel = isMirror
			? LocalizationManager.GetLocalizedString("M_MirrorUserInterface")
			: LocalizationManager.GetLocalizedString("M_Canvas");
		string value = string.Format(LocalizationManager.GetLocalizedString("M_ContentLabel"), stateLabel);

		itsButtonContent.SetText(value);
		foreach (var txt in itsButtonContent.GetComponentsInChildren<TMPro.TMP_Text>(true))
			txt.text = value;
	}

    private void HandleButtonHeaderReleased(TTGuiButton theButton, PointerEventData theData)
	{
        itsMenuManager.OpenMenuOutput(true);
	}

	/// <summary>
	/// Only external display mode and demo mode changes refresh labels. Display-count changes come
	/// through the display manager events instead.
	/// </summary>
	protected override void HandleEventSettingsChanged(object theSender, TTSetting theSetting)
	{
		base.HandleEventSettingsChanged(theSender, theSetting);
		if (theSetting == TTSetting.ExternalDisplayMode)
		{
			UpdateDestinationButtonLabel();
			SyncUseExternalDisplayToggle();
			UpdateUseExternalDisplayLabel();
		}
		else if (theSetting == TTSetting.DemoMode)
		{
			UpdateContentButtonLabel();
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		UpdateDestinationButtonLabel();
		UpdateContentButtonLabel();
		SyncUseExternalDisplayToggle();
		UpdateUseExternalDisplayLabel();
		// Run last so that after every label is rewritten, the picker's enabled state matches the
		// current display list.
		RefreshDestinationInteractable();
	}
}
