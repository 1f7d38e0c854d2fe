using UnityEngine;

public class TTGuiCanvasFlip : KGFObject
{
	protected override void KGFAwake()
	{
		TTGlobals.UI.Subscribe( new System.Action<TTSetting>(HandleSettingChanged), TTSetting.LeftHanded);
		// The saved setting holds from the start, not only from its next change.
		UpdateFlipState();
	}

	void OnDestroy()
	{
		TTGlobals.UI.Unsubscribe(HandleSettingChanged);
	}

	void HandleSettingChanged(TTSetting theSetting)
	{
		if (theSetting == TTSetting.LeftHanded)
		{
			UpdateFlipState();
		}
	}
	
	public void UpdateFlipState()
	{
		if (TTGlobals.GetSettingLeftHanded())
		{
			// A negative X scale mirrors the whole canvas for left-handed layout; children are
			// mirrored with it.
			transform.localScale = new Vector3(-1, 1, 1);
		}
		else
		{
			transform.localScale = new Vector3(1, 1, 1);
		}
	}
}
