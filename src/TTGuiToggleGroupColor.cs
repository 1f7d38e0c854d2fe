/*
 * Mutual exclusion for color buttons, driven by EventPressed. Buttons are added only at runtime
 * through AddButton, and there is no way to remove them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiToggleGroupColor : MonoBehaviour
{
    private List<TTGuiButtonColor> itsButtons = new List<TTGuiButtonColor>();

    void HandleEventButtonPressed(TTGuiButtonColor theButton)
    {
        for (int i = 0; i < itsButtons.Count; i++)
        {
            TTGuiButtonColor aButton = itsButtons[i];
            // The pressed button is skipped, so its own toggle state is left as the button set it.
            if (aButton != theButton)
            {
                aButton.SetToggled(false);
            }
        }
    }

    public void AddButton(TTGuiButtonColor theButton)
    {
        itsButtons.Add(theButton);
        theButton.EventPressed += HandleEventButtonPressed;
    }
}
