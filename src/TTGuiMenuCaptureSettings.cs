/*
 * Drives the capture settings menu: picking a media save folder, opening the framerate, codec and
 * length submenus, and a realtime-recording toggle that governs a microphone toggle. Settings are
 * read and written through TTGlobals. StartInternal wires the button handlers and subscribes to
 * TTData's recording start and stop events, which lock and unlock the framerate, mic and realtime
 * buttons while a recording runs. OnEnable loads the stored toggles, then calls SetRealtimeVideo
 * to store the realtime state and bring the mic toggle into line with it.
 */
using SFB;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TTGuiMenuCaptureSettings : TTGuiControl
{	
	//-------------------------------------------------------------------------
	// public
	//-------------------------------------------------------------------------
	public TTGuiButton itsButtonHeader;
	
	public TTGuiButton itsButtonSaveLocation;

	public TTGuiButton itsButtonVideoFramerate;
	public TTGuiButton itsButtonVideoCodec;
	public TTGuiButton itsButtonVideoLength;

	public TTGuiButton itsButtonRealtimeRecording;
	public TTGuiButton itsButtonMicRecording;

	//-------------------------------------------------------------------------
	// private
	//-------------------------------------------------------------------------
	TTGuiMenuManager itsMenuManager;
	TTData itsData;
	
	//-------------------------------------------------------------------------
	// impl
	//-------------------------------------------------------------------------

	public override void StartInternal()
	{
		base.StartInternal();
		
		itsData = KGFAccessor.GetObject<TTData>();
		itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
		
		itsButtonHeader.EventReleased += HandleButtonHeaderReleased;
		itsButtonSaveLocation.EventReleased += HandleButtonSaveLocationReleased;
		
		itsButtonVideoFramerate.EventReleased += HandleButtonVideoFramerateReleased;
		itsButtonVideoCodec.EventReleased += HandleVideoCodecReleased;
		itsButtonVideoLength.EventReleased += HandleEventVideoLengthReleased;

		itsButtonRealtimeRecording.EventReleased += HandleButtonFixedTimestepReleased;
		
		itsData.EventRecordingStart += HandleRecordingStart;
		itsData.EventRecordingStop += HandleRecordingStop;
		
		// Mic recording is hidden
		itsButtonMicRecording.gameObject.SetActive(false);
	}

	/// <summary>
	/// Opens a native single-folder picker that starts at the current save location. Once a folder
	/// is chosen, the path is stored, every menu is closed, and a message showing the path is
	/// posted. A cancelled dialog changes nothing.
	/// </summary>
	private void HandleButtonSaveLocationReleased(TTGuiButton theButton, PointerEventData theData)
	{
		string currentPath = TTGlobals.GetSettingSaveMediaLocation();

		var paths = StandaloneFileBrowser.OpenFolderPanel("Save Location", currentPath, false);
		// The folder dialog can return an empty array, for example on cancel; that case becomes an
		// empty path and is skipped below.
		string path = paths.Length > 0 ? paths[0] : "";

		if (!string.IsNullOrEmpty(path))
		{
			TTGlobals.SetSettingSaveMediaLocation(path);
			itsMenuManager.CloseAll();
			TTGuiMessageSystem.AddMessageStaticCombined(
				new TTGuiMessage() { itsMessage = "MSG_MediaSavePathSet" }, path, false, false);
		}
	}
	
	private void HandleButtonVideoFramerateReleased(TTGuiButton theButton, PointerEventData theData)
	{
		// Ignored while the button is non-interactable, which HandleRecordingStart causes for the
		// whole length of a recording.
		if (!itsButtonVideoFramerate.GetInteractable())
			return;
		
		itsMenuManager.OpenMenuVideoFramerate(true);
	}
	
	private void HandleVideoCodecReleased(TTGuiButton theButton, PointerEventData theData)
	{
		if (!itsButtonVideoCodec.GetInteractable())
			return;
		
		itsMenuManager.OpenMenuVideoCodec(true);
	}
	
	private void HandleEventVideoLengthReleased(TTGuiButton theButton, PointerEventData theData)
	{
		if (!itsButtonVideoLength.GetInteractable())
			return;
		
		itsMenuManager.OpenMenuVideoLength(true);
	}
	
	private void HandleButtonMicRecordingReleased(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.RecordMicWithVideo, itsButtonMicRecording.GetToggled());
	}
	
	private void HandleButtonFixedTimestepReleased(TTGuiButton theButton, PointerEventData theData)
	{
		// Uses the toggle state the button holds after the release and stores it as the
		// realtime-recording setting.
		SetRealtimeVideo(itsButtonRealtimeRecording.GetToggled());
	}
	
	/// <summary>
	/// Writes the realtime setting first, then makes the mic toggle usable only when realtime is
	/// on. With on false, the mic toggle is shown off but RecordMicWithVideo keeps its stored
	/// value, so switching realtime back on restores the user's previous mic choice.
	/// </summary>
	private void SetRealtimeVideo(bool on)
	{
		TTGlobals.SetSetting(TTSetting.VideoRealtimeRecording, on);
		
		if (on)
		{
			// Re-enable mic
			itsButtonMicRecording.SetInteractable(true);
			
			bool state = TTGlobals.GetSetting(TTSetting.RecordMicWithVideo);
			itsButtonMicRecording.SetToggled(state);
		}
		else
		{
			// Disable mic and its toggle
			itsButtonMicRecording.SetInteractable(false);
			itsButtonMicRecording.SetToggled(false);
		}
		
		if (!TTGlobals.GetSetting(TTSetting.VideoRealtimeRecording))
		{
			itsButtonMicRecording.SetToggled(false);
		}
		else
		{
			itsButtonMicRecording.SetToggled(TTGlobals.GetSetting(TTSetting.RecordMicWithVideo));
		}
	}
	
	/// <summary>
	/// Locks the settings that must not change mid-recording; the codec and length buttons stay
	/// interactable.
	/// </summary>
	private void HandleRecordingStart()
	{
		itsButtonVideoFramerate.SetInteractable(false);
		itsButtonMicRecording.SetInteractable(false);
		itsButtonRealtimeRecording.SetInteractable(false);
	}
	
	/// <summary>
	/// Restores interactability of the three buttons locked in HandleRecordingStart.
	/// </summary>
	private void HandleRecordingStop()
	{
		itsButtonVideoFramerate.SetInteractable(true);
		itsButtonMicRecording.SetInteractable(true);
		itsButtonRealtimeRecording.SetInteractable(true);
	}

	private void HandleButtonHeaderReleased(TTGuiButton theButton, PointerEventData theData)
	{
		itsMenuManager.OpenMenuMain(true);
	}
	
	protected override void OnEnable()
	{
		base.OnEnable();
		
		// The save-location button is re-shown every time the menu is enabled.
		itsButtonSaveLocation.gameObject.SetActive(true);

		var micToggle = TTGlobals.GetSetting(TTSetting.RecordMicWithVideo);
		itsButtonMicRecording.SetToggled(micToggle);

		itsButtonRealtimeRecording.SetToggled(TTGlobals.GetSetting(TTSetting.VideoRealtimeRecording));

		// When the setting has never been stored, realtime defaults to on. For example, on first
		// run HasSetting is false, so realtimeToggle is true and SetRealtimeVideo(true) writes
		// true.
		var realtimeToggle =
			!TTGlobals.HasSetting(TTSetting.VideoRealtimeRecording) || TTGlobals.GetSetting(TTSetting.VideoRealtimeRecording);
		
		SetRealtimeVideo(realtimeToggle);
	}
}
