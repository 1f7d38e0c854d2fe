/*
 * Keeps the button label showing the local network name, rebuilt on each name-change event and on
 * re-enable once the network has been resolved.
 */
using UnityEngine;


public class TTGuiButtonSessionName : TTGuiButton
{
	private INetwork	itsNetwork;
	
	public override void OnGuiStarted()
	{
		base.OnGuiStarted();
		
		itsNetwork = Locator.Resolve<INetwork>();
		itsNetwork.EventNetworkNameChanged 		+= HandleNetworkIDChanged;
	}
	
	private void HandleNetworkIDChanged()
	{
		if ( itsNetwork != null )
		{
			string labelUserNameIs = LocalizationManager.GetLocalizedString("M_MyNameIs");
			// The name is wrapped in a rich-text colour tag that uses the user colour hex.
			string labelUserName = labelUserNameIs + "<color=#"+TTSceneGraphColorManager.itsColorUser+"> " + itsNetwork.GetNetworkName() + " </color>";
			SetText( labelUserName );
		}
	} 
	
	protected override void OnEnable()
	{
		base.OnEnable();
		
		if ( itsNetwork != null )
		{
			HandleNetworkIDChanged();
		}
	}	
}
