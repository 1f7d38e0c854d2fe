/*
 * Adds nothing to TTGuiGestureHandler, so it gives a separate type with only the inherited
 * behavior.
 */
using UnityEngine;

public class TTGuiSwipeModeSwitcher : TTGuiGestureHandler
{

}
