using UnityEngine;

/// <summary>The GUI start of TTGuiControls: skin, start-up visibility and their own start hooks.</summary>
public static partial class TTLifecycle
{
    /// <summary>Starts a control once: OnBeforeGuiStart, the skin, its start-up visibility, OnGuiStarted.</summary>
    public static void StartGuiControl(TTGuiControl theControl)
    {
        if (theControl == null || !theControl.MarkGuiStarted())
            return;
        theControl.OnBeforeGuiStart();
        TTGuiSkinManager aSkins = KGFAccessor.GetObject<TTGuiSkinManager>();
        if (aSkins != null)
            theControl.ApplyGuiSkin(aSkins);
        // Only hides: a control that is to show on start is already where the scene put it.
        if (!theControl.itsIsActiveOnStart)
            theControl.gameObject.SetActive(false);
        theControl.OnGuiStarted();
    }

    // Every registered control that no caller has started yet.
    static partial void StartGuiControls()
    {
        foreach (TTGuiControl aControl in KGFAccessor.GetObjects<TTGuiControl>())
        {
            if (!aControl.IsGuiStarted)
                StartGuiControl(aControl);
        }
    }
}
