using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Helper that adds shift-toggle behaviour for screen-space buttons.
/// Logic:
/// - PointerDown: if already toggled -> disable toggle and call onEnd (the following release is ignored).
///   Otherwise if the Shift key is held, enable toggle mode and call onStart. Otherwise call onStart
///   (behaves like a pressed button).
/// - PointerUp: if toggle mode is active do nothing (remain on). Otherwise call onEnd.
/// </summary>
public class ShiftToggle
{
    private readonly System.Action _onStart;
    private readonly System.Action _onEnd;
    private readonly TTGuiButton _button;

    private bool _toggleMode;
    private bool _deactivatedOnPress;

    /// <summary>
    /// With no button, visual updates are skipped.
    /// </summary>
    public ShiftToggle(System.Action onStart, System.Action onEnd, TTGuiButton button = null)
    {
        _onStart = onStart;
        _onEnd = onEnd;
        _button = button;
    }

    public bool IsToggleMode => _toggleMode;

    public void HandlePressed()
    {
        // reset the per-press marker
        _deactivatedOnPress = false;

        if (_toggleMode)
        {
            // If we're already toggled, pressing should turn the toggle OFF (release will no-op)
            _toggleMode = false;
            // Marks this press as the one that ended the latch, so the release that follows does
            // not call onEnd a second time.
            _deactivatedOnPress = true;
            _onEnd.Invoke();
            _button?.SetToggledVisual(false);
            return;
        }

        // Shift is read only at press time; releasing it while latched changes nothing.
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (shift)
        {
            _toggleMode = true;
            _onStart.Invoke();
            _button?.SetToggledVisual(true);
        }
        else
        {
            _onStart.Invoke();
        }
    }

    public void HandleReleased()
    {
        // Suppress the release handling if we disabled the toggle on press
        if (_toggleMode || _deactivatedOnPress)
            return;

        // if not in toggle mode, treat as normal release
        _onEnd.Invoke();
    }

    public void Reset()
    {
        // Only a latched state is cleared here; a plain hold in progress still ends on its own
        // release.
        if (_toggleMode)
        {
            _toggleMode = false;
            _onEnd.Invoke();
            _button?.SetToggledVisual(false);
        }
    }
}
