/*
 * Declares a fullscreen camera type that inherits TTCamera with no additions.
 */
using UnityEngine;

public class TTCameraFullscreen : TTCamera
{ 
}
