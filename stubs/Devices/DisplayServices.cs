// Stand-in for the native external-display plugin (detection, per-display handling, external camera
// setup). It works on the Display stand-in: Display.Reconfigure plays the part of the OS hotplug hook.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public static partial class DisplayPlatformCapabilities
{
    // Desktop players can address each external display separately.
    public static bool IsSingleExternalDisplayPlatform { get { return false; } }
}

public partial class NativeDisplayIdentity
{
    public string DeviceId { get; set; }
    public int OsDisplayNumber { get; set; }
}

// Opaque to the code; it only passes it on.
public partial class DisplayCapabilities
{
    public int Width { get; set; }
    public int Height { get; set; }
}

public partial class DisplayDetectionService
{
    readonly List<Display> itsKnown = new List<Display>();

    // The displays connected at start are known without a connect event, as the OS reports them.
    public DisplayDetectionService()
    {
        itsKnown.AddRange(Display.displays.Skip(1));
    }

    public event Action<Display> OnDisplayConnected;
    public event Action<Display> OnDisplayDisconnected;

    // Compares the external displays with those seen by the previous poll.
    public void PollDisplays()
    {
        Display[] aNow = Display.displays;
        foreach (Display d in itsKnown.ToArray())
        {
            if (Array.IndexOf(aNow, d) > 0) continue;
            itsKnown.Remove(d);
            OnDisplayDisconnected?.Invoke(d);
        }
        for (int i = 1; i < aNow.Length; i++)
        {
            if (itsKnown.Contains(aNow[i])) continue;
            itsKnown.Add(aNow[i]);
            OnDisplayConnected?.Invoke(aNow[i]);
        }
    }

    public bool IsDisplayActive(int theIndex)
    {
        return theIndex > 0 && theIndex < Display.displays.Length && itsKnown.Contains(Display.displays[theIndex]);
    }
}

public partial class DisplayHandlingService
{
    Action itsHook;

    public void InstallDisplayChangeHook(Action theHook)
    {
        Shutdown();
        itsHook = theHook;
        Display.EventDisplaysChanged += itsHook;
    }

    public void Shutdown()
    {
        if (itsHook != null) Display.EventDisplaysChanged -= itsHook;
        itsHook = null;
    }

    // The external displays in Unity order: entry i is Unity display i + 1.
    public IReadOnlyList<NativeDisplayIdentity> EnumerateConnectedDisplayIdentities()
    {
        var aList = new List<NativeDisplayIdentity>();
        for (int i = 1; i < Display.displays.Length; i++) aList.Add(GetNativeIdentityForUnityIndex(i));
        return aList;
    }

    public NativeDisplayIdentity GetNativeIdentityForUnityIndex(int theIndex)
    {
        if (theIndex <= 0 || theIndex >= Display.displays.Length) return null;
        Display d = Display.displays[theIndex];
        return new NativeDisplayIdentity { DeviceId = $"DISPLAY{theIndex + 1}-{d.systemWidth}x{d.systemHeight}", OsDisplayNumber = theIndex + 1 };
    }

    public DisplayCapabilities GetDisplayCapabilities(int theIndex)
    {
        if (theIndex < 0 || theIndex >= Display.displays.Length) return null;
        return new DisplayCapabilities { Width = Display.displays[theIndex].systemWidth, Height = Display.displays[theIndex].systemHeight };
    }

    public bool HasHwndMigratedOffExternal(int theIndex) { return false; }
    public void ReleaseDisplay(int theIndex) { }
    public void ConfigureDisplay(int theIndex, int theWidth, int theHeight) { }
    public void NotifyDisplayActivated(int theIndex) { }
    public void EnsureMainWindowHasChrome() { }
}

public static partial class DisplayHandlerFactory
{
    public static DisplayHandlingService CreateHandler() { return new DisplayHandlingService(); }
}

public partial class ExternalDisplayCameraManager
{
    Camera itsCamera;

    // The external camera needs no intermediate textures nor post effects.
    public void ApplyUrpFeatureStripping(Camera theCamera)
    {
        if (theCamera == null) return;
        UniversalAdditionalCameraData aData = theCamera.GetUniversalAdditionalCameraData();
        aData.renderPostProcessing = false;
        aData.antialiasing = AntialiasingMode.None;
        aData.requiresColorOption = CameraOverrideOption.Off;
        aData.requiresDepthOption = CameraOverrideOption.Off;
        theCamera.allowMSAA = false;
    }

    public void SetupExternalCamera(Camera theCamera, int theDisplayIndex)
    {
        itsCamera = theCamera;
        theCamera.targetDisplay = theDisplayIndex;
        theCamera.enabled = true;
    }

    public void Release() { itsCamera = null; }
}
