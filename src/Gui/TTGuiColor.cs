using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The Pro colour chooser: a touch on its field picks hue (across) and lightness (up) at full
/// saturation. Colours are HSLA packed into a Color (r hue, g saturation, b lightness, a alpha).
/// </summary>
public class TTGuiColorChooser : TTGuiControl
{
    public Action<Color> EventColorChanged;
    public Action<float> EventBrushSizeChanged;

    private Color itsColorHSLA = new Color(0f, 1f, 1f, 1f);

    public void SetColorHSL(Color theColorHSL, bool theSendEvent)
    {
        itsColorHSLA = new Color(theColorHSL.r, theColorHSL.g, theColorHSL.b, itsColorHSLA.a);
        if (theSendEvent) SendColor();
    }

    public void SetAlpha(float theAlpha, bool theSendEvent)
    {
        itsColorHSLA.a = theAlpha;
        if (theSendEvent) SendColor();
    }

    public void ResetColor()
    {
        itsColorHSLA = new Color(0f, 1f, 1f, 1f);
        SendColor();
    }

    /// <summary>Passes a change of brush size on to the paint panel.</summary>
    public void ChangeBrushSize(float theDifference, bool theSendEvent)
    {
        if (theSendEvent && EventBrushSizeChanged != null)
            EventBrushSizeChanged(theDifference);
    }

    public override void OnPointerDown(PointerEventData theData)
    {
        base.OnPointerDown(theData);
        Pick(theData);
    }

    public override void OnDrag(PointerEventData theData)
    {
        base.OnDrag(theData);
        Pick(theData);
    }

    void Pick(PointerEventData theData)
    {
        if (itsLockControl != null || !itsPointerIDs.Contains(theData.pointerId))
            return;
        // The normalized position runs -0.5..0.5 about the centre.
        Vector2 aPosition = GetNormalizedControlSpacePosition(theData.position);
        SetColorHSL(new Color(Mathf.Clamp01(aPosition.x + 0.5f), 1f, Mathf.Clamp01(aPosition.y + 0.5f)), true);
    }

    void SendColor()
    {
        if (EventColorChanged != null)
            EventColorChanged(itsColorHSLA);
    }
}

/// <summary>
/// The Basic colour palette: a tap on one of its buttons chooses that button's colour (RGB). It
/// listens from Start on, when the paint panel that takes its colours has its data.
/// </summary>
public class TTGuiColorPalette : TTGuiControl
{
    public Action<Color> EventColorChanged;
    public TTGuiButton[] itsButtons = new TTGuiButton[0];
    public Color[] itsColors = new Color[0];

    void Start()
    {
        for (int i = 0; i < itsButtons.Length; i++)
        {
            Color aColor = itsColors[i];
            itsButtons[i].EventTap += (theSender, theData) => EventColorChanged?.Invoke(aColor);
        }
    }
}

/// <summary>
/// Colour picking, a Pro feature: each finger's picker reads the colour under it from the
/// workspace camera's output, and when the finger lifts the last colour read becomes the brush
/// colour. For a Basic user, starting to pick shows the Pro message and picks nothing.
/// </summary>
public class TTColorPicker : KGFObject
{
    public Action<int, Color> EventColorPicked;

    private readonly Dictionary<int, Color> itsPicked = new Dictionary<int, Color>();
    private TTData itsData;

    void Start()
    {
        itsData = KGFAccessor.GetObject<TTData>();
        itsData.EventColorPickingStart += HandleEventColorPickingStart;
    }

    public static bool IsEmpty(Color theColor)
    {
        return theColor.a <= 0f;
    }

    public void Clear()
    {
        itsPicked.Clear();
    }

    public void CreateColorpicker(int thePointerID)
    {
        if (TTProductIdentity.HasProEntitlement)
            itsPicked[thePointerID] = Color.clear;
    }

    public void SetPickPosition(int thePointerID, Vector3 thePositionWorld)
    {
        if (!itsPicked.ContainsKey(thePointerID))
            return;
        Color aColor = ReadColor(thePositionWorld);
        itsPicked[thePointerID] = aColor;
        EventColorPicked?.Invoke(thePointerID, aColor);
    }

    public void DestroyColorpicker(int thePointerID)
    {
        Color aColor;
        if (!itsPicked.TryGetValue(thePointerID, out aColor))
            return;
        itsPicked.Remove(thePointerID);
        if (!IsEmpty(aColor))
        {
            Color aHSLA = KGFUtility.RGB_to_HSL(aColor);
            aHSLA.a = aColor.a;
            itsData.SetBrushColorHSLA(aHSLA);
        }
    }

    void HandleEventColorPickingStart()
    {
        if (!TTProductIdentity.HasProEntitlement)
            Locator.Resolve<IMessageSystem>()?.ShowVelrenoProMessage();
    }

    // The pixel of the workspace camera's target under the point; empty without a target.
    static Color ReadColor(Vector3 thePositionWorld)
    {
        ICameraManager aCameras = Locator.Resolve<ICameraManager>();
        Camera aCamera = aCameras != null && aCameras.GetCameraGraphics() != null ? aCameras.GetCameraGraphics().GetCamera() : null;
        if (aCamera == null || aCamera.targetTexture == null)
            return Color.clear;
        Vector3 aScreen = aCamera.WorldToScreenPoint(thePositionWorld);
        RenderTexture aPrevious = RenderTexture.active;
        RenderTexture.active = aCamera.targetTexture;
        Texture2D aPixel = new Texture2D(1, 1);
        aPixel.ReadPixels(new Rect(aScreen.x, aScreen.y, 1, 1), 0, 0);
        RenderTexture.active = aPrevious;
        Color aColor = aPixel.GetPixels()[0];
        Destroy(aPixel);
        return aColor;
    }
}

/// <summary>
/// Aim trails: a marker per finger of each player (by network ID) that the output passes draw
/// with its trail while aiming.
/// </summary>
public class TTAim : KGFObject
{
    public class Aim
    {
        public Transform Transform;
        public Color Color;
        public Mesh Mesh;
        public TrailRenderer TrailRenderer;
    }

    private readonly Dictionary<string, Dictionary<int, Aim>> itsAims = new Dictionary<string, Dictionary<int, Aim>>();
    private Mesh itsMesh;
    private Material itsTrailMaterial;

    // The other players' aims come in through the session under their network IDs.
    void Start()
    {
        TTNetworkClient aClient = KGFAccessor.GetObject<TTNetworkClient>();
        aClient.EventReceivedMessageAimTrailCreate += HandleEventAimTrailCreate;
        aClient.EventReceivedMessageAimTrailSetPosition += HandleEventAimTrailSetPosition;
        aClient.EventReceivedMessageAimTrailDestroy += HandleEventAimTrailDestroy;
    }

    void HandleEventAimTrailCreate(TTNetworkMessageAimTrailCreate theMessage)
    {
        CreateTrail(theMessage.itsNetworkID, theMessage.itsFingerID);
    }

    void HandleEventAimTrailSetPosition(TTNetworkMessageAimTrailSetPosition theMessage)
    {
        SetTrailPosition(theMessage.itsNetworkID, theMessage.itsFingerID, theMessage.GetPosition(), theMessage.GetColor(), theMessage.itsBrushSizeTimesPressure);
    }

    void HandleEventAimTrailDestroy(TTNetworkMessageAimTrailDestroy theMessage)
    {
        DestroyTrail(theMessage.itsNetworkID, theMessage.itsFingerID);
    }

    public Dictionary<string, Dictionary<int, Aim>> GetAims()
    {
        return itsAims;
    }

    public void CreateTrail(string theNetworkID, int thePointerID)
    {
        Dictionary<int, Aim> aAims = GetPlayerAims(theNetworkID);
        if (aAims.ContainsKey(thePointerID))
            return;
        if (itsMesh == null)
        {
            itsMesh = new Mesh();
            itsMesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f) };
            itsMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            itsTrailMaterial = new Material(Shader.Find("Unlit/Color"));
        }
        GameObject anObject = new GameObject("Aim_" + thePointerID);
        anObject.transform.SetParent(transform);
        TrailRenderer aTrail = anObject.AddComponent<TrailRenderer>();
        aTrail.material = itsTrailMaterial;
        aAims[thePointerID] = new Aim { Transform = anObject.transform, Color = Color.white, Mesh = itsMesh, TrailRenderer = aTrail };
    }

    public void SetTrailPosition(string theNetworkID, int thePointerID, Vector3 thePosition, Color theColor, float theRadius)
    {
        Dictionary<int, Aim> aAims;
        Aim anAim;
        if (!itsAims.TryGetValue(theNetworkID ?? "", out aAims) || !aAims.TryGetValue(thePointerID, out anAim))
            return;
        anAim.Transform.position = thePosition;
        anAim.Transform.localScale = new Vector3(theRadius * 2f, theRadius * 2f, 1f);
        anAim.Color = theColor;
    }

    public void DestroyTrail(string theNetworkID, int thePointerID)
    {
        Dictionary<int, Aim> aAims;
        Aim anAim;
        if (!itsAims.TryGetValue(theNetworkID ?? "", out aAims) || !aAims.TryGetValue(thePointerID, out anAim))
            return;
        Destroy(anAim.Transform.gameObject);
        aAims.Remove(thePointerID);
        if (aAims.Count == 0)
            itsAims.Remove(theNetworkID ?? "");
    }

    // The network ID is null until the network starts; the local player's aims are kept under "".
    Dictionary<int, Aim> GetPlayerAims(string theNetworkID)
    {
        string aKey = theNetworkID ?? "";
        Dictionary<int, Aim> aAims;
        if (!itsAims.TryGetValue(aKey, out aAims))
        {
            aAims = new Dictionary<int, Aim>();
            itsAims[aKey] = aAims;
        }
        return aAims;
    }
}
