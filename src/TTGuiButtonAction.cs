/*
 * Adds no members; all behaviour, long press included, comes from TTGuiButtonLongEvent.
 */
using UnityEngine;
using UnityEngine.UI;

public class TTGuiButtonAction : TTGuiButtonLongEvent {

}
