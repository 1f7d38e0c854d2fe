/*
 * Measures frame rate and frame time each frame over rolling windows: the last 60 unscaled frame
 * durations give the current FPS, and the last 180 FPS and millisecond readings give the averages.
 * Update runs the steps in a fixed order, and the getters return the latest results.
 */
using System.Collections.Generic;
using UnityEngine;

public class FPSCounter : MonoBehaviour
{
    private int _maxFrames = 60;
    private int _maxAvgFrames = 180;
    private List<float> _frameTimes = new List<float>();
    private static float _lastFPSCalculated = 0;
    private List<float> _fpsList = new List<float>();
    private static float _averageFPS = 0;
    
    private float _lastMilliseconds = 0;
    private List<float> _msList = new List<float>();

    private float _avgMilliseconds = 0;

    public static FPSCounter Instance { get; private set; }
    
    /// <summary>
    /// Keeps the first instance; a later one removes only this component, not its GameObject.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(this);
        }
    }

    void Start()
    {
        _lastFPSCalculated = 0;
        _frameTimes.Clear();
    }

    void Update()
    {
        // Each calculation reads a list appended to earlier in this same call, so none averages an
        // empty list.
        AddFrame();
        CalculateFPS();
        CalculateAverageFPS();
        CalculateMilliSeconds();
        CalculateAverageMilliSeconds();
    }
    
    void CalculateAverageMilliSeconds()
    {
        float sum = 0;
        foreach (float ms in _msList)
        {
            sum += ms;
        }
        _avgMilliseconds = sum / _msList.Count;
    }
    
    void CalculateMilliSeconds()
    {
        float ms = Time.deltaTime * 1000.0f;
        // Uses scaled time, unlike AddFrame; only a change above 0.1 ms replaces the stored value,
        // so small jitter keeps the previous reading.
        if (Mathf.Abs(_lastMilliseconds - ms) > 0.1f)
        {
            _lastMilliseconds = ms;
        }
        _msList.Add(_lastMilliseconds);
        if (_msList.Count > _maxAvgFrames)
        {
            _msList.RemoveAt(0);
        }
    }
    
    void CalculateAverageFPS()
    {
        float sum = 0;
        foreach (float fps in _fpsList)
        {
            sum += fps;
        }

        _averageFPS = sum / _fpsList.Count;
    }
    
    void CalculateFPS()
    {
        float sum = 0;
        foreach (float time in _frameTimes)
        {
            sum += time;
        }

        // Frames per second is frame count over total time, e.g. 60 frames summing 1.0 s give 60.
        _lastFPSCalculated = _frameTimes.Count / sum;
        _fpsList.Add(_lastFPSCalculated);

        if (_fpsList.Count > _maxAvgFrames)
        {
            _fpsList.RemoveAt(0);
        }
    }

    void AddFrame()
    {
        _frameTimes.Add(Time.unscaledDeltaTime);
        if (_frameTimes.Count > _maxFrames)
        {
            _frameTimes.RemoveAt(0);
        }
    }
    
    public float GetCurrentFPS()
    {
        return _lastFPSCalculated;
    }
    
    public float GetAverageFPS()
    {
        return _averageFPS;
    }

    public float GetCurrentMilliSeconds()
    {
        return _lastMilliseconds;
    }
    
    public float GetAverageMilliSeconds()
    {
        return _avgMilliseconds;
    }
}
