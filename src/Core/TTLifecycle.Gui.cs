using System.Collections.Generic;
using UnityEngine;

/// <summary>The GUI start of TTGuiControls: skin, start-up visibility and their own start hooks.</summary>
public static partial class TTLifecycle
{
    // Scene-placed controls that were not awake when the scene started; each starts once it wakes.
    static HashSet<TTGuiControl> itsWaitingControls = new HashSet<TTGuiControl>();

    /// <summary>Starts a control once: OnBeforeGuiStart, the skin, its start-up visibility, OnGuiStarted.</summary>
    public static void StartGuiControl(TTGuiControl theControl)
    {
        StartGuiControl(theControl, true);
    }

    static void StartGuiControl(TTGuiControl theControl, bool theApplyActiveOnStart)
    {
        if (theControl == null || !theControl.MarkGuiStarted())
            return;
        theControl.OnBeforeGuiStart();
        TTGuiSkinManager aSkins = KGFAccessor.GetObject<TTGuiSkinManager>();
        if (aSkins != null)
            theControl.ApplyGuiSkin(aSkins);
        // Only hides: a control that is to show on start is already where the scene put it.
        if (theApplyActiveOnStart && !theControl.itsIsActiveOnStart)
            theControl.gameObject.SetActive(false);
        theControl.OnGuiStarted();
    }

    // At the scene start every control of the scene; later only those that were asleep then, and
    // without the start-up hiding, since something has just opened them. Clones are started by
    // the code that makes them.
    static partial void StartGuiControls(bool theSceneStart)
    {
        if (theSceneStart)
            itsWaitingControls = new HashSet<TTGuiControl>(Resources.FindObjectsOfTypeAll<TTGuiControl>());
        foreach (TTGuiControl aControl in KGFAccessor.GetObjects<TTGuiControl>())
        {
            if (itsWaitingControls.Remove(aControl))
                StartGuiControl(aControl, theSceneStart);
        }
    }
}
