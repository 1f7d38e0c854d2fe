/*
 * Shows the network role on a button. The icon gets a status tint: white offline, the user colour
 * as host and the others colour as client. While networked with Photon enabled, the icon also
 * becomes a globe. OnGuiStarted resolves the network, subscribes to type changes, caches the
 * sprites and the Photon manager, then applies the current type. Each change event resets the tint
 * and the icon and repaints.
 */
using UnityEngine;

public class TTGuiButtonNetwork : TTGuiButton
{
	private INetwork	itsNetwork;
	private Color		itsColorNetworkNone		= Color.white;
	private Color		itsColorNetworkHost		= TTSceneGraphColorManager.HexToColorDecimal(TTSceneGraphColorManager.itsColorUser);
	private Color		itsColorNetworkClient	= TTSceneGraphColorManager.HexToColorDecimal(TTSceneGraphColorManager.itsColorOthers);
	private Color		itsColorNetworkStatus;

	private Sprite		itsSpriteSession;
	private Sprite		itsSpriteGlobe;
	
	private PhotonManager itsPhotonManager;

	public override void OnGuiStarted()
	{
		base.OnGuiStarted();

		itsNetwork = Locator.Resolve<INetwork>();
		itsNetwork.EventChangedNetworkType += HandleEventChangedNetworkType;

		// Kept as the fallback icon, so leaving the network restores the button's own sprite.
		itsSpriteSession = GetIconImage();
		itsSpriteGlobe = TTMenuIconSet.Instance != null ? TTMenuIconSet.Instance.Get( "language" ) : null;

		TTNetworkServer server = KGFAccessor.GetObject<TTNetworkServer>();
		itsPhotonManager = server != null ? server.itsPhotonManager : null;

		// White is neutral under multiplication, so the icon keeps its style colours until a
		// type-change event sets a tint.
		itsColorNetworkStatus = itsColorNetworkNone;
		ApplyNetworkIcon( itsNetwork.GetNetworkType() );

		UpdateAppearance();
	}
	
	private void HandleEventChangedNetworkType( TTNetwork.eNetworkType theNetworkType )
	{
		if ( theNetworkType == TTNetwork.eNetworkType.eNone )
		{
			itsColorNetworkStatus = Color.white;
		}
		else if ( theNetworkType == TTNetwork.eNetworkType.eHost )
		{
			itsColorNetworkStatus = itsColorNetworkHost;
		}
		else
		{
			itsColorNetworkStatus = itsColorNetworkClient;
		}

		ApplyNetworkIcon( theNetworkType );
		UpdateAppearance();
	}

	private void ApplyNetworkIcon( TTNetwork.eNetworkType theNetworkType )
	{
		if ( itsIconImage == null )
		{
			return;
		}

		Sprite sessionSprite = itsSpriteSession;
		// The globe needs a live role, a Photon manager and Photon enabled; if any of these is
		// missing, the session sprite is used.
		Sprite desiredSprite = theNetworkType != TTNetwork.eNetworkType.eNone && itsPhotonManager != null && itsPhotonManager.itsEnablePhoton ? itsSpriteGlobe : sessionSprite;
		// A null sprite, such as a missing globe icon, leaves the current icon in place.
		if ( desiredSprite != null )
		{
			SetIcon( desiredSprite );
		}
	}

	protected override void UpdateAppearance()
	{
		if ( !gameObject.activeInHierarchy )
		{
			return;
		}

		if ( itsControlStyle != null )
		{
			// Disabled or locked wins over pressed, and pressed wins over hover.
			if ( !GetInteractable() || itsLockControl )
			{
				SetColor( itsControlStyle.itsColorButtonDisabled );
				// Colour multiplication is per channel: an icon colour (0.5,0.5,0.5,1) tinted by
				// (1,0,0,1) becomes (0.5,0,0,1). The content colour stays untinted.
				SetIconColor( itsControlStyle.itsColorIconDisabled * itsColorNetworkStatus );
				SetContentColor( itsControlStyle.itsColorIconDisabled );
			}
			else
			{
				if ( itsIsPressed )
				{
					SetColor( itsControlStyle.itsColorButtonPressed );
					SetIconColor( itsControlStyle.itsColorIconPressed * itsColorNetworkStatus );
					SetContentColor( itsControlStyle.itsColorIconPressed );
				}
				else					
				{
					if ( itsIsHovered )
					{
						SetColor( itsControlStyle.itsColorButtonHover );
						SetIconColor( itsControlStyle.itsColorIconHover * itsColorNetworkStatus );
						SetContentColor( itsControlStyle.itsColorIconHover );
					}
					else
					{
						SetColor( itsControlStyle.itsColorButtonNormal );
						SetIconColor( itsControlStyle.itsColorIconNormal * itsColorNetworkStatus );
						SetContentColor( itsControlStyle.itsColorIconNormal );
					}
				}
			}
		}
	}
}
