/*
 * Forwards pointer down, up and drag to a linked slider after handling them as a button, so
 * pressing the button also drives the slider.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiButtonSlider : TTGuiButton
{
	public TTGuiControl itsSlider;

	public override void OnPointerDown( PointerEventData theData )
	{
		base.OnPointerDown( theData );
		itsSlider.OnPointerDown( theData );
	}
	
	public override void OnPointerUp( PointerEventData theData )
	{
		base.OnPointerUp( theData );
		itsSlider.OnPointerUp( theData );
	}

	public override void OnDrag( PointerEventData theData )
	{
		base.OnDrag( theData );
		itsSlider.OnDrag( theData );
	}
	
	public override void SetLocked( TTGuiControl theControl )
	{
		base.SetLocked( theControl );
		
		// The slider is interactable only while no control holds the lock.
		itsSlider.SetInteractable( theControl == null );
	}
	
}
