/*
 * Debug menu made of toggle buttons for feature flags and test tools. StartInternal wires the
 * release handlers and fetches the IAP and menu managers. Most handlers copy the button's toggle
 * state into a TTGlobals setting. Simulate-paint starts or stops TTInputSimulator, the pro toggle
 * goes through TTIAPManager, and player mode also opens the player menu. OnEnable reloads most
 * toggles from stored settings each time the menu is shown, while the network-caching toggle is
 * set once in StartInternal.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TTGuiMenuDebug : TTGuiControl
{
	//-------------------------------------------------------------------------
	// public
	//-------------------------------------------------------------------------
	public GameObject itsDebugInfo;
	
	public TTGuiButton itsButtonSimulatePaint;
	public TTGuiButton itsButtonUseRasterGraphics;
	public TTGuiButton itsButtonEnableFavourites;
	public TTGuiButton itsButtonEnablePro;
	public TTGuiButton itsButtonEnableViewports;
	public TTGuiButton itsButtonEnableConnectByIP;
	public TTGuiButton itsButtonEnableCatmullRom;
	public TTGuiButton itsButtonEnableVideoRecording;
	public TTGuiButton itsButtonEnablePlayerMode;
	public TTGuiButton itsButtonDisableClones;
	public TTGuiButton itsButtonIgnoreNetworkVersionCheck;
	
	public TTGuiButton itsButtonShowDebugConsole;
	public TTGuiButton itsButtonNetworkCaching;
	
	//-------------------------------------------------------------------------
	// private
	//-------------------------------------------------------------------------
	TTIAPManager itsIAPManager;
	TTGuiMenuManager itsMenuManager;
	
	//-------------------------------------------------------------------------
	// impl
	//-------------------------------------------------------------------------

	public override void StartInternal()
	{
		base.StartInternal();
		
		itsButtonSimulatePaint.EventReleased += HandleButtonSimulatePaintReleased;
		itsButtonUseRasterGraphics.EventReleased += HandleButtonUseRasterGraphicsReleased;
		itsButtonEnableFavourites.EventReleased += HandleButtonEnableFavouritesReleased;
		itsButtonEnablePro.EventReleased += HandleButtonEnableProReleased;
		itsButtonEnableViewports.EventReleased += HandleButtonEnableViewports;
		itsButtonEnableCatmullRom.EventReleased += HandleButtonCatmullRom;
		itsButtonEnableVideoRecording.EventReleased += HandleButtonEnableVideoRecording;
		itsButtonEnablePlayerMode.EventReleased += HandleButtonEnablePlayerMode;
		itsButtonDisableClones.EventReleased += HandleButtonDisableClones;
		itsButtonIgnoreNetworkVersionCheck.EventReleased += HandleButtonIgnoreNetworkVersionCheck;
		// The debug-console button is optional; Unity's implicit bool check skips it when it is
		// unassigned or destroyed.
		if (itsButtonShowDebugConsole)
		{
			itsButtonShowDebugConsole.EventReleased += HandleButtonShowDebugConsoleReleased;
		}

		itsButtonNetworkCaching.EventReleased += HandleButtonNetworkCachingReleased;

		// The managers are fetched after the subscriptions; that order is fine because the
		// handlers use the managers only when a button is released.
		itsIAPManager = KGFAccessor.GetObject<TTIAPManager>();
		itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();

		// Network caching is loaded by setting the field directly, and only here rather than in
		// OnEnable. After startup, only its own handler changes it.
		itsButtonNetworkCaching.itsIsToggled = TTGlobals.GetSettingNetworkCaching();
	}

	void HandleButtonNetworkCachingReleased(TTGuiButton arg1, PointerEventData arg2)
	{
		// Reads the toggle field directly, matching how StartInternal sets it.
		TTGlobals.SetSettingNetworkCaching(itsButtonNetworkCaching.itsIsToggled);
	}

    private void HandleButtonShowDebugConsoleReleased(TTGuiButton arg1, PointerEventData arg2)
    {
	    // Opens the menu manager's debug menu.
	    itsMenuManager.OpenMenuDebug(true);

    }
    
	private void HandleButtonBackReleased(TTGuiButton theButton, PointerEventData theData)
	{
	}
	
	private void HandleButtonSimulatePaintReleased(TTGuiButton theButton, PointerEventData theData)
	{
		// The simulator is looked up on each release rather than cached in StartInternal.
		TTInputSimulator theInputSimulator = KGFAccessor.GetObject<TTInputSimulator>();
		
		if (itsButtonSimulatePaint.GetToggled())
		{
			theInputSimulator.StartSimulation();
		}
		else
		{
			theInputSimulator.StopSimulation();
		}
	}
	
	private void HandleButtonUseRasterGraphicsReleased(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.UseRasterGraphics, itsButtonUseRasterGraphics.GetToggled());
	}
	
	private void HandleButtonEnableFavouritesReleased(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.UseFavourites, itsButtonEnableFavourites.GetToggled());
	}
	
	private void HandleButtonEnableProReleased(TTGuiButton theButton, PointerEventData theData)
	{
		// Pro is not written as a TTGlobals setting; it goes through the IAP manager, and OnEnable
		// displays it using TTGlobals.GetIsPro.
		bool newState = itsButtonEnablePro.GetToggled();
		
		itsIAPManager.SetForcedProUnlock(newState);
	}
	
	private void HandleButtonEnableViewports(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.EnableViewports, itsButtonEnableViewports.GetToggled());
	}
	
	private void HandleButtonEnableConnectByIP(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.EnableConnectByIP, itsButtonEnableConnectByIP.GetToggled());
	}
	
	private void HandleButtonCatmullRom(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.EnableCatmullRom, itsButtonEnableCatmullRom.GetToggled());
	}
	
	private void HandleButtonEnableVideoRecording(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.EnableVideoRecording, itsButtonEnableVideoRecording.GetToggled());
	}
	
	private void HandleButtonEnablePlayerMode(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.PlayerMode, itsButtonEnablePlayerMode.GetToggled());

        // Turning player mode on also opens the player menu; turning it off only stores the
        // setting.
        if (itsButtonEnablePlayerMode.GetToggled())
        {
            itsMenuManager.OpenMenuPlayer(true);
        }
	}
	
	private void HandleButtonDisableClones(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.DisableClones, itsButtonDisableClones.GetToggled());
	}
	
	private void HandleButtonIgnoreNetworkVersionCheck(TTGuiButton theButton, PointerEventData theData)
	{
		TTGlobals.SetSetting(TTSetting.IgnoreNetworkVersionCheck, itsButtonIgnoreNetworkVersionCheck.GetToggled());
	}

	/// <summary>
	/// Reloads the setting-backed toggles every time the menu is shown; the simulate-paint and
	/// network-caching toggles are not reloaded here.
	/// </summary>
	protected override void OnEnable()
	{
		itsButtonUseRasterGraphics.SetToggled(TTGlobals.GetSetting(TTSetting.UseRasterGraphics));
		itsButtonEnableFavourites.SetToggled(TTGlobals.GetSetting(TTSetting.UseFavourites));
		itsButtonEnablePro.SetToggled(TTGlobals.GetIsPro());
		itsButtonEnableViewports.SetToggled(TTGlobals.GetSetting(TTSetting.EnableViewports));
		itsButtonEnableCatmullRom.SetToggled(TTGlobals.GetSetting(TTSetting.EnableCatmullRom));
		itsButtonEnableVideoRecording.SetToggled(TTGlobals.GetSetting(TTSetting.EnableVideoRecording));
		itsButtonEnablePlayerMode.SetToggled(TTGlobals.GetSetting(TTSetting.PlayerMode));
		itsButtonDisableClones.SetToggled(TTGlobals.GetSetting(TTSetting.DisableClones));
		itsButtonIgnoreNetworkVersionCheck.SetToggled(TTGlobals.GetSetting(TTSetting.IgnoreNetworkVersionCheck));
	}
}
