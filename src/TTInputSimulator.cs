/*
 * Draws an automatic stroke. StartSimulation opens a line on the current layer. While simulating,
 * each tick pulses the brush size, cycles the color and appends a point at itsDummy's position.
 * StopSimulation closes the line and resets the color chooser. itsObjectID links the init, point
 * and finish commands, and the references resolved in Start must exist before StartSimulation
 * runs.
 */
using System;
using UnityEngine;

public class TTInputSimulator : KGFObject, ITickable
{
    private TTData              itsData;
    private ICameraManager      itsCameraManager;
    private TTDataStore         itsDataStore;
    private TTSceneGraph        itsSceneGraph;
    private TTGuiColorChooser   itsColorChooser;

    public  TTGUI               itsTTGui;

    private float               itsBrushSizeCurrent;
    private float               itsBrushSizeLast;

    private Color               itsColorCurrent;

    public  Transform           itsDummy;

    private Guid                itsObjectID;

    private bool                itsIsSimulating = false;

    private Color               itsColorLast;
    private float               itsThicknessLast;

    private float               itsAngle    = 0;
    private float               itsAngle2   = 0;
    private float               itsColorAngle = 0;


    // Start is called before the first frame update
    void Start()
    {
        itsData         = KGFAccessor.GetObject<TTData>();
        itsCameraManager= Locator.Resolve<ICameraManager>();
        itsDataStore    = KGFAccessor.GetObject<TTDataStore>();
        itsSceneGraph   = KGFAccessor.GetObject<TTSceneGraph>();
        itsColorChooser = KGFAccessor.GetObject<TTGuiColorChooser>();

        itsObjectID     = System.Guid.NewGuid();
    }
    
    public void UpdateMethod()
    {
        if (itsIsSimulating == true)
        {
            ChangeBrushSize();
            ChangeColor();
            OnEventPoint();
        }
    }

    private void OnEventPoint()
    {
        Vector3 position    = itsDummy.position;
        // The dummy's depth is replaced by a fixed z of -90.
        position.z          = -90;
        // Thickness is 20 times the brush size; the color comes from ChangeColor, which
        // UpdateMethod calls just before this.
        float thickness     = itsData.GetBrushSize() * 20.0f;
        
        TTDrawCommandLineAddPoint command = new TTDrawCommandLineAddPoint();
        command.Init(itsObjectID, position, thickness, itsColorCurrent, Time.time, !TTProductIdentity.HasProEntitlement);
        itsDataStore.AddDrawCommand(command, false, true, false);
    }

    private void ChangeBrushSize()
    {
        // (sin + 1) / 2 maps the wave to 0..1. itsAngle2 advances 45 degrees per second, so over
        // an 8 second cycle the pulse speed swings between 45 and 720 degrees per second: fastest
        // at itsAngle2 = 90 and slowest at 270.
        float speedOffsetTarget      = Mathf.Sin(Mathf.Deg2Rad * itsAngle2);
        speedOffsetTarget           += 1.0f;
        speedOffsetTarget           /= 2.0f;

        float speedInterpolated     = Mathf.Lerp(45.0f, 720.0f, speedOffsetTarget);

        itsBrushSizeLast             = itsBrushSizeCurrent;
        itsBrushSizeCurrent          = Mathf.Sin(Mathf.Deg2Rad * itsAngle);
        itsBrushSizeCurrent         += 1.0f;
        itsBrushSizeCurrent         /= 2.0f;

        itsAngle                    += Time.deltaTime * speedInterpolated;
        itsAngle                    %= 360;

        itsAngle2                   += Time.deltaTime * 45.0f;
        itsAngle2                   %= 360;

        // Only the change since the last tick is passed to the color chooser, so the applied size
        // follows the sine wave. On the first tick ever, both sizes start at 0 and itsAngle at 0,
        // which gives a delta of 0.5.
        float brushSizeDiff          = itsBrushSizeCurrent - itsBrushSizeLast;
        itsColorChooser.ChangeBrushSize(brushSizeDiff, true);
    }

    private void ChangeColor()
    {
        // Each channel is a sine of the same angle at a different rate. The angle advances 20
        // degrees per second and wraps, so one cycle takes 18 seconds. At 90 degrees, R is 1, G is
        // 0 and B is about 0.71 before the HSL conversion.
        float rgbR  = Mathf.Sin(Mathf.Deg2Rad * itsColorAngle);
        float rgbG  = Mathf.Sin(Mathf.Deg2Rad * itsColorAngle * 2);
        float rgbB  = Mathf.Sin(Mathf.Deg2Rad * itsColorAngle * 0.5f);


        itsColorCurrent = KGFUtility.RGB_to_HSL(new Color(rgbR, rgbG, rgbB, 0.8f));
        
        itsColorAngle += Time.deltaTime * 20.0f;

        if (itsColorAngle >= 360.0f)
        {
            itsColorAngle -= 360;
        }
    }

    public void StartSimulation()
    {
        itsIsSimulating         = true;
        // A fresh ID for each run keeps every simulated stroke a separate line.
        itsObjectID             = System.Guid.NewGuid();

        Guid layerID            = itsData.GetCurrentLayerID();
        float layerScale        = itsSceneGraph.GetSceneGraphNode(layerID).GetScaleLocal();

        itsColorLast            = itsData.GetBrushColorHSLA(true);

        float screenDepth       = 1.0f;
        float thickness         = itsData.GetBrushSize();
        float zoomFactor        = itsCameraManager.GetOrthographicSize() / 2.0f;
        // Thickness scales with half the orthographic size and inversely with the layer scale:
        // size 0.1, orthographic size 10 and layer scale 2 give 0.1 * 5 / 2 = 0.25.
        float newThickness      = thickness * zoomFactor * screenDepth / layerScale;
        

        // send draw command to the data store
        TTDrawCommandLineInit command = new TTDrawCommandLineInit();
        command.Init(itsObjectID, layerID, TTData.eBrush.eLine, itsColorLast, newThickness, true);
        itsDataStore.AddDrawCommand(command, false, true, false);
    }

    public void StopSimulation()
    {
        TTDrawCommandLineFinish command = new TTDrawCommandLineFinish();
        command.Init(itsObjectID);
        itsDataStore.AddDrawCommand(command, false, true, false);


        itsIsSimulating = false;
        KGFAccessor.GetObject<TTGuiColorChooser>().ResetColor();
    }
}
