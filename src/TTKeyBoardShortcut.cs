/*
 * Fires this event on any frame where UpdateMethod runs and the configured key was pressed down
 * that frame.
 */
using UnityEngine;


public class TTKeyBoardShortcut : KGFEvent
{
  public KeyCode itsKeyCode;

  public void UpdateMethod()
  {
    if (Input.GetKeyDown(itsKeyCode))
      Trigger();
  }
}
