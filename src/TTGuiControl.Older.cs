/// <summary>
/// The older menus' names for the control's hooks: StartInternal is OnGuiStarted, and
/// HandleEventSettingsChanged (or HandleEventSettingsChange) is HandleSettingChanged.
/// </summary>
public partial class TTGuiControl
{
    /// <summary>Also hears the graphics and display settings, which some older menus show.</summary>
    public virtual void StartInternal()
    {
        TTGlobals.Graphics.Subscribe(HandleSettingChanged);
        TTGlobals.Display.Subscribe(HandleSettingChanged);
        EventDestroy += theControl =>
        {
            TTGlobals.Graphics.Unsubscribe(HandleSettingChanged);
            TTGlobals.Display.Unsubscribe(HandleSettingChanged);
        };
    }

    protected virtual void HandleEventSettingsChanged(object theSender, TTSetting theSetting)
    {
        HandleEventSettingsChange(theSender, theSetting);
    }

    protected virtual void HandleEventSettingsChange(object theSender, TTSetting theSetting)
    {
    }
}
