/*
 * Drives the output settings menu. Header, external-display and transparency buttons call the menu
 * manager or write a global setting. Taps on the streaming start and stop buttons become
 * video-sharing requests on TTData. The tap handlers never rearrange buttons; the start/stop
 * layout is rebuilt only from TTData's EventVideoSharingStart and EventVideoSharingStop. OnEnable
 * re-syncs the transparency toggle and the streaming buttons each time the menu is shown, using
 * the references cached in StartInternal.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiMenuOutput : TTGuiControl
{
	/// <summary>
	/// Both references are looked up once in StartInternal; OnEnable guards itsData against null
	/// because it may run before that assignment.
	/// </summary>
	private TTGuiMenuManager itsMenuManager;
	private TTData itsData;

	[Header("Navigation")]
	public TTGuiButton itsButtonHeader;

	[Header("External Display")]
	[Tooltip("Opens TTGuiMenuExternalDisplaySettings — the container for Destination + Content pickers (desktop) or Use-external-display toggle + Content (iPad/Android).")]
	public TTGuiButton itsButtonExternalDisplay;

	[Header("Streaming")]
	public TTGuiButton itsButtonStartSpout;
	public TTGuiButton itsButtonStopSpout;
	public TTGuiButton itsButtonStartSyphon;
	public TTGuiButton itsButtonStopSyphon;
	public TTGuiButton itsButtonStartNdi;
	public TTGuiButton itsButtonStopNdi;

	[Header("Transparency")]
	public TTGuiButton itsButtonTransparentBackground;

	public override void StartInternal()
	{
		base.StartInternal();

		itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
		itsData = KGFAccessor.GetObject<TTData>();

		itsButtonHeader.EventReleased += HandleButtonHeaderReleased;
		itsButtonExternalDisplay.EventReleased += HandleButtonExternalDisplayReleased;
		// Streaming buttons react to EventTap while the other buttons use EventReleased.
		itsButtonStartNdi.EventTap += HandleEventButtonStartNdi;
		itsButtonStopNdi.EventTap += HandleEventButtonStopNdi;
		itsButtonStartSpout.EventTap += HandleEventButtonStartSpout;
		itsButtonStopSpout.EventTap += HandleEventButtonStopSpout;
		itsButtonStartSyphon.EventTap += HandleEventButtonStartSyphon;
		itsButtonStopSyphon.EventTap += HandleEventButtonStopSyphon;
		itsButtonTransparentBackground.EventReleased += HandleButtonTransparentBackgroundReleased;

		// These subscriptions, not the tap handlers, swap start and stop buttons, so the layout
		// always follows TTData's sharing events.
		itsData.EventVideoSharingStart += HandleEventVideoSharingStart;
		itsData.EventVideoSharingStop += HandleEventVideoSharingStop;

		SetupPlatformStreamingButtons();
	}

	private void HandleButtonTransparentBackgroundReleased(TTGuiButton theButton, PointerEventData theData)
	{
		// Stores the button's toggled state after release; OnEnable reads the same setting back to
		// restore the toggle.
		TTGlobals.SetSetting(TTSetting.TransparentBackground, itsButtonTransparentBackground.GetToggled());
	}

	private void HandleButtonExternalDisplayReleased(TTGuiButton theButton, PointerEventData theData)	{
		itsMenuManager.OpenMenuExternalDisplaySettings();
	}

	private void SetupPlatformStreamingButtons()
	{
		// Show both Spout and NDI "start" buttons - user picks which backend to use.
		itsButtonStartSpout.gameObject.SetActive(true);
		itsButtonStartNdi.gameObject.SetActive(true);
		// Every call resets itsButtonStartSyphon to hidden, including those made from the sharing
		// event handlers.
		itsButtonStartSyphon.gameObject.SetActive(false);
	}


	private void HandleEventButtonStartSpout(object theObject, PointerEventData theData)
	{
		// The argument is the only difference from the NDI start handler, which passes true.
		itsData.SetVideoSharingStart(false);
	}

	public void HandleEventButtonStopSpout(object theObject, PointerEventData theData)
	{
		itsData.SetVideoSharingStop();
	}

	private void HandleEventButtonStartNdi(object theObject, PointerEventData theData)
	{
		itsData.SetVideoSharingStart(true);
	}

	private void HandleEventButtonStopNdi(object theObject, PointerEventData theData)
	{
		itsData.SetVideoSharingStop();
	}

	private void HandleEventButtonStartSyphon(object theObject, PointerEventData theData)
	{
		itsData.SetVideoSharingStart(false);
	}

	public void HandleEventButtonStopSyphon(object theObject, PointerEventData theData)
	{
		itsData.SetVideoSharingStop();
	}

	/// <summary>
	/// Called first in both event handlers so at most one stop button is ever visible.
	/// </summary>
	private void HideAllStopButtons()
	{
		itsButtonStopNdi.gameObject.SetActive(false);
		itsButtonStopSpout.gameObject.SetActive(false);
		itsButtonStopSyphon.gameObject.SetActive(false);
	}

	/// <summary>
	/// Rebuilds the layout for a running share: hides all stop buttons, restores the default start
	/// buttons, disables every start button, then swaps the active backend's start for its stop.
	/// Example: GetUseNDI true hides itsButtonStartNdi and shows itsButtonStopNdi; false swaps
	/// itsButtonStartSpout for itsButtonStopSpout. Start buttons stay non-interactable until the
	/// stop event.
	/// </summary>
	private void HandleEventVideoSharingStart()
	{
		HideAllStopButtons();
		SetupPlatformStreamingButtons();

		itsButtonStartSpout.SetInteractable(false);
		itsButtonStartNdi.SetInteractable(false);
		itsButtonStartSyphon.SetInteractable(false);

		// Swap the "start" button of the active backend for a Stop button.
		if (itsData.GetUseNDI())
		{
			itsButtonStartNdi.gameObject.SetActive(false);
			itsButtonStopNdi.gameObject.SetActive(true);
		}
		else
		{
			itsButtonStartSpout.gameObject.SetActive(false);
			itsButtonStopSpout.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Returns to the idle layout: no stop buttons, default start buttons, and all start buttons
	/// interactable again.
	/// </summary>
	private void HandleEventVideoSharingStop()
	{
		HideAllStopButtons();
		SetupPlatformStreamingButtons();

		itsButtonStartSpout.SetInteractable(true);
		itsButtonStartNdi.SetInteractable(true);
		itsButtonStartSyphon.SetInteractable(true);
	}

	private void HandleButtonHeaderReleased(TTGuiButton theButton, PointerEventData theData)
	{
		itsMenuManager.OpenMenuMain();
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		// Refreshed on every show so the toggle matches the stored setting.
		itsButtonTransparentBackground.SetToggled(TTGlobals.GetSetting(TTSetting.TransparentBackground, 0));

		/// check for server already working
		if (itsData != null && itsData.GetVideoSharingRunning())
		{
			// Reuses the start-event handler so a share already running when the menu opens shows
			// its stop button.
			HandleEventVideoSharingStart();
		}
		else
			SetupPlatformStreamingButtons();
	}
}
