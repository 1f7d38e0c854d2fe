/*
 * Makes buttons mutually exclusive: a tap on any registered button untoggles every other one and
 * leaves the tapped one's state to the button itself. Start registers the inspector buttons, and
 * AddButton registers more later. ClearButtons empties the list but keeps the tap subscriptions.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiToggleGroup : MonoBehaviour
{
    public TTGuiButton[] itsButtons;

    private List<TTGuiButton> itsButtonsInternal = new List<TTGuiButton>();

    void Start()
    {
        foreach (var theButton in itsButtons)
        {
            itsButtonsInternal.Add(theButton);
            theButton.EventTap += HandleEventButtonTap;
        }
    }

    void HandleEventButtonTap(object theButton, PointerEventData theData)
    {
        for (int i = 0; i < itsButtonsInternal.Count; i++)
        {
            TTGuiButton aButton = itsButtonsInternal[i];
            // The sender is cast to TTGuiButton and compared with each entry, so only the tapped
            // button is skipped.
            if (aButton != (TTGuiButton)theButton)
            {
                aButton.SetToggled(false);
            }
        }
    }

    public void AddButton(TTGuiButton theButton)
    {
        itsButtonsInternal.Add(theButton);
        theButton.EventTap += HandleEventButtonTap;
    }

    public void ClearButtons()
    {
        itsButtonsInternal.Clear();
    }
}
