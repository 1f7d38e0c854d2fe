/*
 * Adds no behavior to its base selection class, because Awake only calls the base Awake.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;

public class TTGuiWorkspaceSelectionFinal : TTGuiWorkspaceSelection 
{
    protected override void Awake()
    {
        base.Awake();
    }
}
