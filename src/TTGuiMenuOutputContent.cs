/*
 * Lets the user pick what the external display shows, by writing the DemoMode setting and toggling
 * the two buttons to match. The header button goes back to the external display settings menu.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Picker for what the external display shows: the canvas, or the user interface mirrored. The
/// choice is the DemoMode setting, which TTDisplayManager follows.
/// </summary>
public class TTGuiMenuOutputContent : TTGuiControl
{
	private TTGuiMenuManager itsMenuManager;

	[Header("Navigation")]
	public TTGuiButton itsButtonHeader;

	[Header("Content")]
	public TTGuiButton itsButtonCanvas;
	public TTGuiButton itsButtonMirrorUserInterface;

	public override void StartInternal()
	{
		// The base call also subscribes this control to the Graphics and Display channels until it
		// is destroyed.
		base.StartInternal();

		itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();

		itsButtonHeader.EventReleased += HandleButtonHeaderReleased;
		itsButtonCanvas.EventReleased += HandleButtonCanvasReleased;
		itsButtonMirrorUserInterface.EventReleased += HandleButtonMirrorUserInterfaceReleased;
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		// Refreshed on every enable, because DemoMode may have changed while the panel was hidden.
		SetCurrentContentButtonSelected();
	}

	private void SetCurrentContentButtonSelected()
	{
		// True means the user interface is mirrored; false means the canvas is shown.
		bool aMirror = TTGlobals.GetSetting(TTSetting.DemoMode);
		itsButtonCanvas.SetToggled(!aMirror);
		itsButtonMirrorUserInterface.SetToggled(aMirror);
	}

	private void HandleButtonCanvasReleased(TTGuiButton theButton, PointerEventData theData)
	{
		// SetSetting saves the value and fires the channel only if it changed; the buttons are
		// refreshed from the stored value either way.
		TTGlobals.SetSetting(TTSetting.DemoMode, false);
		SetCurrentContentButtonSelected();
	}

	private void HandleButtonMirrorUserInterfaceReleased(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.DemoMode, true);
		SetCurrentContentButtonSelected();
	}

	private void HandleButtonHeaderReleased(TTGuiButton theButton, PointerEventData theData)
	{
		itsMenuManager.OpenMenuExternalDisplaySettings(true);
	}
}
