/*
 * Stores the latest normalized pressure and touch type for each finger, read from the legacy
 * Input.touches list once per tick by UpdateMethod. Both dictionaries are keyed by fingerId and
 * are filled and emptied together, so a finger is in both or neither. When a finger ends, is
 * canceled or drops out of the touch list, lookups for it return default values.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class TTInputPressure : KGFObject, ITickable
{
    // VARIABLES ///////////////////////////////////////////////////////////////////////////////
    public AnimationCurve         itsCurve;

    /// <summary>
    /// Holds each finger's pressure as a fraction of the device maximum, before the curve is
    /// applied.
    /// </summary>
    private Dictionary<int, float> itsFingerPreassure     = new Dictionary<int, float>();
    private Dictionary<int, TouchType> itsFingerTouchType = new Dictionary<int, TouchType>();

    // METHODS /////////////////////////////////////////////////////////////////////////////////
    void Start() 
    {
        // Nothing to do here
    }

    // Update is called once per frame
    public void UpdateMethod() 
    {
        // collect valid fingers
        HashSet<int> validFingers = new HashSet<int>();
        
        foreach(Touch touch in Input.touches)
        {
            validFingers.Add(touch.fingerId);
            if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
            {
                // remove fingers that left our ownership
                itsFingerPreassure.Remove(touch.fingerId);
                itsFingerTouchType.Remove(touch.fingerId);
            }
            else
            {
                float maxPreassure   = touch.maximumPossiblePressure;
                float clientPreassure= touch.pressure;
                float preassure      = 0;
                
                // A device that reports no pressure has a maximum of 0, so 0.5 is stored instead
                // of dividing by zero; with a maximum of 1.2, a pressure of 0.6 also stores 0.5.
                if (maxPreassure > 0)
                    preassure = clientPreassure / maxPreassure;
                else
                    preassure = 0.5f;            
    
                itsFingerPreassure[touch.fingerId] = preassure;                    
                itsFingerTouchType[touch.fingerId] = touch.type;
            }
        }
        
        // if we have touch init then remove the ones that we no longer track
        if (itsFingerPreassure.Count > 0)
        {
            // Stale IDs are collected first and removed after the loop, because removing from a
            // Dictionary while enumerating its Keys throws an InvalidOperationException.
            List<int> removedEntries = null;
            
            foreach(int fingerID in itsFingerPreassure.Keys)
            {
                if (validFingers.Contains(fingerID) == false)
                {
                    if (removedEntries == null)
                        removedEntries = new List<int>();
                    
                    removedEntries.Add(fingerID);
                }
            }
            
            if (removedEntries != null)
            {
                foreach(int fingerID in removedEntries)
                {
                    itsFingerPreassure.Remove(fingerID);
                    itsFingerTouchType.Remove(fingerID);
                }
            }
        }
    }
    
    /// <summary>
    /// A known finger returns its stored pressure mapped through itsCurve; an unknown finger
    /// returns 0.5 directly, without going through the curve.
    /// </summary>
    public float GetPreassureForFinger(int theFingerID)
    {
        if (itsFingerPreassure.ContainsKey(theFingerID))
            return itsCurve.Evaluate(itsFingerPreassure[theFingerID]);
        else
            return 0.5f;
    }
    
    public TouchType GetTouchTypeForFinger(int theFingerID)
    {
        if (itsFingerTouchType.TryGetValue(theFingerID, out var type))
            return type;
        else
            return TouchType.Direct;
    }
}
