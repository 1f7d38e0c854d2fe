using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>A scroll view of buttons with a default one, which can be pressed from code.</summary>
public class TTGuiScrollView : MonoBehaviour
{
    public TTGuiButton itsButtonDefault;

    public void PressButtonDefault()
    {
        if (itsButtonDefault != null)
            itsButtonDefault.OnTap(new PointerEventData(EventSystem.current));
    }
}

/// <summary>The decks list's view: its rows are made at runtime, and the first is the default.</summary>
public class TTGuiScrollViewDecks : TTGuiScrollView
{
    public void ClearButtons()
    {
        itsButtonDefault = null;
    }

    public void AddButton(TTGuiButton theButton)
    {
        if (itsButtonDefault == null)
            itsButtonDefault = theButton;
    }
}
