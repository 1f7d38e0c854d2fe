/*
 * One entry in a skin list. Its More button reveals Trash and Rename for this entry only and
 * collapses every sibling entry under the same parent. Rename opens the input panel prefilled with
 * the skin name. When input finishes, the new name is stored on the skin and shown in the label.
 * SetSkin must run before renaming, since both rename steps read the skin.
 */
using UnityEngine.EventSystems;
using UnityEngine;

public class TTGuiButtonSkinMenuEntry : TTGuiButton
{
	public	TTGuiButton		itsButtonMore;
	public	TTGuiButton		itsButtonTrash;
	public 	TTGuiButton		itsButtonRename;
	public	bool			itsShowSubbuttons = true;
	
	private TTGuiSkin		itsSkin;
	private IInputPanel 	itsPanelDeckRename;	

	public override void OnBeforeGuiStart()
	{
		// Trash and Rename start hidden, so only More shows until an entry is expanded.
		itsButtonTrash.gameObject.SetActive(false);
		itsButtonTrash.EventReleased 	+= HandleButtonTrashReleased;
		
		itsButtonRename.gameObject.SetActive(false);
		itsButtonRename.EventReleased += HandleButtonRenameReleased;
		
		itsButtonMore.EventReleased += HandleButtonMoreReleased;
		
		base.OnBeforeGuiStart();
	}

	public override void OnGuiStarted()
	{
		base.OnGuiStarted();

		// With subbuttons off, all three stay hidden and ExpandSubButtons returns early.
		if ( !itsShowSubbuttons )
		{
			itsButtonMore.gameObject.SetActive( false );
			itsButtonTrash.gameObject.SetActive( false );
			itsButtonRename.gameObject.SetActive( false );
		}
	}
	
	private void HandleEventPanelDeckRenameFinishedInput( string theText)
	{
		itsSkin.SetName( theText );
		
		// Unsubscribing matters because each Rename press subscribes again. Leftover handlers
		// would rename this skin on later, unrelated panel input.
		itsPanelDeckRename.EventFinishedInput -= HandleEventPanelDeckRenameFinishedInput;
		
		SetText( theText );
	}
	
	private void HandleButtonMoreReleased( TTGuiButton theButton, PointerEventData theData )
	{
		// Siblings are found through the parent, so expanding one entry collapses the others. The
		// list also includes this entry.
		foreach ( TTGuiButtonSkinMenuEntry entry in transform.parent.GetComponentsInChildren<TTGuiButtonSkinMenuEntry>())
		{
			if ( entry == this )
			{
				entry.ExpandSubButtons( true );
			}
			else
			{
				entry.ExpandSubButtons( false );	
			}
		}
	}

	
	public void HandleButtonRenameReleased( TTGuiButton theButton, PointerEventData theData )
	{
		itsPanelDeckRename = Locator.Resolve<IInputPanel>();
		itsPanelDeckRename.EventFinishedInput += HandleEventPanelDeckRenameFinishedInput;
		itsPanelDeckRename.Open( null, itsSkin.GetName(), "Please enter the skin name", "Enter skin name...", false );
	}
	
	
	public void ExpandSubButtons( bool theExpand )
	{
		if ( !itsShowSubbuttons )
		{
			return;
		}

		if ( theExpand )
		{
			itsButtonMore.gameObject.SetActive( false );
			itsButtonTrash.gameObject.SetActive( true );
			itsButtonRename.gameObject.SetActive( true );
		}
		else
		{
			itsButtonMore.gameObject.SetActive( true );
			itsButtonTrash.gameObject.SetActive( false );
			itsButtonRename.gameObject.SetActive( false );
		}
	}
	
	
	private void HandleButtonTrashReleased( TTGuiButton theButton, PointerEventData theData )
	{
	}


	public void SetSkin( TTGuiSkin theSkin )
	{
		itsSkin = theSkin;
		itsLabel.text = itsSkin.GetName();
	}

	public TTGuiSkin GetSkin()
	{
		return itsSkin;
	}
}
