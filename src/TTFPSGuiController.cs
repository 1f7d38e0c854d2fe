/*
 * Shows current and average FPS from an FPSCounter in two text fields. A timer refreshes them
 * every _updateRate seconds, flooring each value and colouring it red, yellow or green by
 * threshold. The panel moves between a paint-mode and an animation-mode position when the GUI mode
 * or the left-handed setting changes, and its content is mirrored for left-handed use. Start
 * subscribes to both changes and OnDestroy unsubscribes. Clicking the panel opens the debug menu
 * when the menu manager enables it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class TTFPSGuiController : MonoBehaviour, IPointerClickHandler
{
    [Header("Component References")]
    [SerializeField] 
    private FPSCounter _fpsCounter;
    private TTData itsData;

    [Header("Object References")]
    [SerializeField] 
    private TMP_Text _fpsValueText; // Reference to FPS_Value
    [SerializeField] 
    private TMP_Text _avgValueText; // Reference to AVG_Value
    [SerializeField] 
    private GameObject _contentObject; // Reference to Content object

    [Header("Color Settings")]
    [SerializeField] 
    private int _greenThreshold = 49; // FPS value for green color
    [SerializeField] 
    private Color _greenColor; // Green color for FPS value
    [Space(5)]
    [SerializeField] 
    private int _yellowThreshold = 30; // FPS value for yellow color
    [SerializeField] 
    private Color _yellowColor; // Yellow color for FPS value
    [Space(5)]
    [SerializeField] 
    private Color _redColor; // Red color for FPS value below yellowThreshold

    [Header("Update Settings")]
    [SerializeField] 
    private float _updateRate = 0.1f; // How often to update the display in seconds

    [Header("Position Settings")]
    [SerializeField]
    private Vector3 _paintModePosition; // Position for paint mode
    [SerializeField]
    private Vector3 _animationModePosition; // Position for animation mode
    private Vector3 _lastAnchoredPosition;

    private bool _isPaintMode;
    private bool _isLeftHanded;
    private bool initialized = false;

    private TTGuiMenuManager _menuManager;
    private void Start()
    {
        itsData = KGFAccessor.GetObject<TTData>();
        _menuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
        TTGlobals.UI.Subscribe(HandleSettingChanged, TTSetting.LeftHanded);

        itsData.EventGuiModeChanged += HandleGuiModeChanged;

        EnsureRaycastTarget();

        // The method is found by its name string, so renaming UpdateFPS stops the updates without
        // any compile error. _updateRate is read only here, so changing it later has no effect.
        InvokeRepeating("UpdateFPS", 0f, _updateRate);
    }

    private void EnsureRaycastTarget()
    {
        // OnPointerClick needs a raycast target on this object. If none exists, a fully
        // transparent Image is added so the panel catches clicks without drawing anything.
        var image = GetComponent<Image>();
        if (image == null)
        {
            image = gameObject.AddComponent<Image>();
            image.color = Color.clear;
        }
        image.raycastTarget = true;
    }

    private void HandleSettingChanged(TTSetting theSetting)
    {
        if (theSetting == TTSetting.LeftHanded)
            UpdatePosition();
    }

    private void HandleGuiModeChanged(bool theVacuumLayers)
    {
        // In fullscreen the position is left alone, because HandleFullScreen manages it there.
        if (itsData != null && itsData.GetFullScreen())
            return;

        UpdatePosition();
    }

    private void UpdateFPS()
    {
        // Get FPS values from the FPSCounter
        int currentFPSRounded = Mathf.FloorToInt(_fpsCounter.GetCurrentFPS());
        // Example with the default thresholds of 30 and 49: 29 shows red, 30 to 48 show yellow,
        // and 49 and above show green. 48.9 floors to 48 and so shows yellow.
        _fpsValueText.text = currentFPSRounded.ToString();
        // Update color based on thresholds
        if (currentFPSRounded < _yellowThreshold)
        {
            _fpsValueText.color = _redColor;
        }
        else if (currentFPSRounded < _greenThreshold)
        {
            _fpsValueText.color = _yellowColor;
        }
        else
        {
            _fpsValueText.color = _greenColor;
        }

        // Update average FPS value
        int averageFPSRounded = Mathf.FloorToInt(_fpsCounter.GetAverageFPS());
        _avgValueText.text = averageFPSRounded.ToString();
        if (averageFPSRounded < _yellowThreshold)
        {
            _avgValueText.color = _redColor;
        }
        else if (averageFPSRounded < _greenThreshold)
        {
            _avgValueText.color = _yellowColor;
        }
        else
        {
            _avgValueText.color = _greenColor;
        }
    }

    private void UpdateMilliSeconds()
    {
        // Get milliseconds values from the FPSCounter
        string currentMS = _fpsCounter.GetCurrentMilliSeconds().ToString("##.00");
        string averageMS = _fpsCounter.GetAverageMilliSeconds().ToString("##.00");
    }


    public void UpdatePosition(bool forcePaintModePosition = false)
    {
        // OnEnable can run before Start on the first enable, so the data object is fetched here if
        // it is still missing. Unity's overloaded null check also catches a destroyed object.
        if (!itsData)
            itsData = KGFAccessor.GetObject<TTData>();

        // Every mode other than ePaint uses the animation position, including eStarting and
        // eFullScreen. forcePaintModePosition overrides this.
        _isPaintMode = itsData.GetGuiMode() == TTData.eGuiMode.ePaint;

        if (forcePaintModePosition)
            _isPaintMode = true;


        var rectTransform = GetComponent<RectTransform>();
        rectTransform.anchoredPosition = _isPaintMode ? _paintModePosition : _animationModePosition;
        // The stored position is what HandleFullScreen(false) restores when fullscreen ends.
        _lastAnchoredPosition = rectTransform.anchoredPosition;

        if (TTGlobals.GetSettingLeftHanded())
            _contentObject.transform.localScale = new Vector3(-1, 1, 1);
        else
            _contentObject.transform.localScale = new Vector3(1, 1, 1);
    }

    public void HandleFullScreen(bool active)
    {
        var rectTransform = GetComponent<RectTransform>();

        if (active)
            rectTransform.anchoredPosition = _paintModePosition;
        else
            rectTransform.anchoredPosition = _lastAnchoredPosition;
    }

    private void OnEnable()
    {
        UpdatePosition();
    }

    private void OnDestroy()
    {
        TTGlobals.UI.Unsubscribe(HandleSettingChanged);
        if (itsData != null)
            itsData.EventGuiModeChanged -= HandleGuiModeChanged;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (_menuManager != null && _menuManager.itsEnableDebugConsole)
        {
            _menuManager.OpenMenuDebug(true);
        }
    }
}
