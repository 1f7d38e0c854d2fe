/*
 * Captures per-node preview textures and full-canvas screenshots for the scene graph. Initialize
 * registers the manager, subscribes to node-deletion events and resolves the camera services, so
 * it must run before any capture. Snapshot entry points write the shared fields itsNodeID,
 * itsCaptureMode and itsForceOpaqueLayerAlpha, and TakeSnapshotReturning then reads them to frame
 * an orthographic camera on the node's bounds and render into a temporary render texture. Results
 * are cached in two dictionaries keyed by node ID and announced through EventSnapshotFinished, and
 * the deletion handlers destroy cached textures for nodes that are gone. CreateScreenshot runs a
 * coroutine that renders the main viewport camera, waits for the end of the frame, copies a canvas
 * render texture and writes it to disk as a PNG.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Velreno.LWRPRendering;
using UnityEngine;
using Object = UnityEngine.Object;


public class TTSnapshotManager : KGFObject, IInitializable, ISnapshotManager
{
    public enum eCaptureMode
    {
        Snapshot,
        Screenshot,
        Colorpicker
    }

    /// <summary>
    /// Global alpha below which UpdateSnapshotForNode treats a node as invisible. Such a node only
    /// gets a snapshot when none is cached, and that snapshot is taken with the force-opaque flag
    /// set.
    /// </summary>
    public const float kFadeInAlphaEpsilon = 0.01f;
    public const float kDeckSaveIdentifiableAlpha = 0.10f;

    /// <summary>
    /// Side length in pixels of the square render target. With 512 every snapshot is 512x512 ARGB32
    /// with a 24-bit depth buffer, whatever the aspect of the framed bounds.
    /// </summary>
    public int itsSnapshotResolution = 512;

    TTSceneGraphLayerManager itsSceneGraphLayerManager;
    TTSceneGraph itsSceneGraph;
    ICameraManager itsCameraManager;
    ISceneGraphCameraManager itsSceneGraphCameraManager;
    public Texture2D itsTextureWhite;
    public Camera itsCamera;

    /// <summary>
    /// Capture parameters passed from the public entry points to TakeSnapshotReturning through
    /// fields. CreateSnapshot and CaptureIdentificationTexture reset the force flag to false right
    /// after the render, so GetForceOpaqueLayerAlpha reports true only while such a capture is
    /// running.
    /// </summary>
    private eCaptureMode itsCaptureMode;
    private System.Guid itsNodeID;
    private Color itsBackgroundColor = Color.black;
    private bool itsForceOpaqueLayerAlpha;

    // One texture per layer
    private Dictionary<System.Guid, Texture2D> itsSnapShotsColor = new();
    /// <summary>
    /// Within this class, entries reach this dictionary only through CloneSnapshots, which copies
    /// an existing grayscale entry. Captures and SeedSnapshotFromTexture store color textures only.
    /// </summary>
    private Dictionary<System.Guid, Texture2D> itsSnapShotsGrayscale = new();
    /// <summary>
    /// Width over height of the padded extents last framed by TakeSnapshotReturning. For example,
    /// extents (4, 2) become 4.4 and 2.2, giving an aspect of 2.
    /// </summary>
    private float itsBoundsAspect = 1.0f;
    /// <summary>
    /// The handle and the enumerator are both kept so that CreateScreenshot can stop a running
    /// capture and also dispose its iterator.
    /// </summary>
    private Coroutine itsScreenshotCoroutine;
    private IEnumerator itsScreenshotEnumerator;

    /// <summary>
    /// Arguments are the color texture, the grayscale texture and the node ID. The grayscale
    /// argument is null except from CloneSnapshots when the source node had a grayscale copy.
    /// </summary>
    public event Action<Texture2D, Texture2D, System.Guid> EventSnapshotFinished;

    protected override void KGFAwake()
    {
        base.KGFAwake();
    }

    public void Initialize()
    {
        Locator.Register<ISnapshotManager>(this);

        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        // Destruction of both empty nodes and layer nodes routes to DeleteSnapshots for that
        // single ID.
        itsSceneGraph.EventNodeDestroyedEmpty += HandleNodeDestroyed;
        itsSceneGraph.EventNodeDestroyedLayer += HandleNodeDestroyed;
        // Coalesces snapshot cleanup to a single handler invocation per bulk
        // delete (select-all + delete) instead of N per-node invocations.
        itsSceneGraph.EventBulkDeletionComplete += HandleBulkDeletionComplete;
        itsSceneGraphLayerManager = KGFAccessor.GetObject<TTSceneGraphLayerManager>();
        
        itsCameraManager = Locator.Resolve<ICameraManager>();
        itsSceneGraphCameraManager = Locator.Resolve<ISceneGraphCameraManager>();
    }

    public void SetBackgroundColor(Color theColor)
    {
        itsBackgroundColor = theColor;
    }

    public Color GetBackgroundColor()
    {
        return itsBackgroundColor;
    }
    
    /// <summary>
    /// Returns false only for viewport nodes. An unknown ID gives a null node, which fails the type
    /// test, so the method returns true for it.
    /// </summary>
    private bool CheckSnapShotDependencies(Guid theNodeID)
    {
        TTSceneGraphNode aNode = KGFAccessor.GetObject<TTSceneGraph>().GetSceneGraphNode(theNodeID);
        
        if (aNode is TTSceneGraphViewport)
        {
            //is a workaround because viewports are currently not beeing displayed in the background
            return false;
        }
        return true;
    }
        

    public Texture2D GetSnapshotColorsReal(System.Guid theNodeID)
    {
        if (itsSnapShotsColor.ContainsKey(theNodeID) == true)
        {
            return itsSnapShotsColor[theNodeID];
        }
        else
        {
            return null;
        }
    }

    public eCaptureMode GetCaptureMode()
    {
        return itsCaptureMode;
    }

    public bool GetForceOpaqueLayerAlpha()
    {
        return itsForceOpaqueLayerAlpha;
    }

    private void HandleNodeDestroyed(System.Guid theNodeID)
    {
        DeleteSnapshots(theNodeID);
    }

    /// <summary>
    /// IDs are collected first and deleted afterwards, because removing entries while enumerating a
    /// dictionary's Keys throws InvalidOperationException. The second loop checks the list so that
    /// a node missing from both dictionaries is listed once.
    /// </summary>
    private void HandleBulkDeletionComplete()
    {
        // Diff our stored snapshots against the graph's current node IDs and
        // delete anything that's no longer there.
        var aToDelete = new List<System.Guid>();
        foreach (System.Guid theNodeID in itsSnapShotsColor.Keys)
        {
            if (!itsSceneGraph.HasSceneGraphNode(theNodeID))
            {
                aToDelete.Add(theNodeID);
            }
        }
        foreach (System.Guid theNodeID in itsSnapShotsGrayscale.Keys)
        {
            if (!itsSceneGraph.HasSceneGraphNode(theNodeID) && !aToDelete.Contains(theNodeID))
            {
                aToDelete.Add(theNodeID);
            }
        }
        foreach (System.Guid theNodeID in aToDelete)
        {
            DeleteSnapshots(theNodeID);
        }
    }

    /// <summary>
    /// Textures are destroyed before their entries are removed, so no cached texture outlives its
    /// key. An ID with no entries is ignored.
    /// </summary>
    public void DeleteSnapshots(System.Guid theNodeID)
    {
        if (itsSnapShotsColor.ContainsKey(theNodeID))
        {
            Object.Destroy(itsSnapShotsColor[theNodeID]);
            itsSnapShotsColor.Remove(theNodeID);
        }
        if (itsSnapShotsGrayscale.ContainsKey(theNodeID))
        {
            Object.Destroy(itsSnapShotsGrayscale[theNodeID]);
            itsSnapShotsGrayscale.Remove(theNodeID);
        }
    }
    
    
    public Texture2D GetSnapshotColorsGrayscale(System.Guid theNodeID)
    {
        if (itsSnapShotsGrayscale.ContainsKey(theNodeID) == true)
        {
            UnityEngine.Debug.Log("get grayscale snapshot: " + itsSnapShotsGrayscale[theNodeID].width);
            return itsSnapShotsGrayscale[theNodeID];
        }
        else
        {
            return null;
        }
    }
    
    /// <summary>
    /// Walks only the root nodes and skips any node that already has a color snapshot, so existing
    /// snapshots are never refreshed here. UpdateSnapshotForNode applies the remaining filters.
    /// </summary>
    public void UpdateMissingSnapshots()
    {
        // loop root nodes to get all valid node ids
        List<TTSceneGraphNode> aRootNodes = itsSceneGraph.GetSceneGraphRootNodes();
        foreach (TTSceneGraphNode aCurrentNode in aRootNodes)
        {
            System.Guid aNodeID = aCurrentNode.GetID();
            
            // only update missing snapshots
            Texture2D aSnapshot = GetSnapshotColorsReal(aNodeID);
            if (aSnapshot == null)
            {
                UpdateSnapshotForNode(aNodeID);
            }
        }
    }

    public void UpdateSnapshotForNode(System.Guid theNodeID)
    {
        //filter nodes out that should never have a snapshot
        TTSceneGraphViewport aViewport = itsSceneGraph.GetSceneGraphViewport(theNodeID);
        TTSceneGraphRecording aRecording = itsSceneGraph.GetSceneGraphRecording(theNodeID);
        TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(theNodeID);
        // A snapshot is considered only for an existing node with content that is neither the
        // nirvana node, nor a viewport, nor a recording.
        if (theNodeID != TTSceneGraph.itsIDNirvana
                && aViewport == null
                && aRecording == null
                && aNode != null
                && itsSceneGraph.GetNodeHasContent(aNode))
        {
            if (aNode.GetAlphaGlobal() < kFadeInAlphaEpsilon)
            {
                // Invisible card (alpha below the snapshot threshold): importantly,
                // do NOT delete the existing snapshot. We only regenerate while the
                // node stays invisible if no snapshot exists yet.
                if (itsSnapShotsColor.ContainsKey(theNodeID))
                {
                    return;
                }
                // For example, a node with global alpha 0.005 and no cached snapshot is captured
                // here with the force-opaque flag set for the duration of the render.
                CreateSnapshot(theNodeID, false, true);
            }
            else
            {
                CreateSnapshot(theNodeID);
            }
        }
    }

    /// <summary>
    /// Each pair maps an old node ID to a new one. Object.Instantiate makes separate texture
    /// copies, so destroying the snapshots of one node leaves the other node's textures intact. An
    /// old ID without a color snapshot is logged and skipped, even when it has a grayscale one.
    /// </summary>
    public void CloneSnapshots(Dictionary<System.Guid, System.Guid> theNewLayerIDs)
    {
        foreach (KeyValuePair<System.Guid, System.Guid> entry in theNewLayerIDs)
        {
            System.Guid aOldLayerID = entry.Key;
            System.Guid aNewLayerID = entry.Value;
            
            if (itsSnapShotsColor.ContainsKey(aOldLayerID) == false
               )
            {
                Debug.LogError("snapshot not available: " + aOldLayerID);
                continue;
            }
            Texture2D aTextureSavedColor = Object.Instantiate(itsSnapShotsColor[aOldLayerID]);
            itsSnapShotsColor[aNewLayerID] = aTextureSavedColor;
            Texture2D aTextureSavedGrayscale = null;
            if (itsSnapShotsGrayscale.ContainsKey(aOldLayerID) == true)
            {
                aTextureSavedGrayscale = Object.Instantiate(itsSnapShotsGrayscale[aOldLayerID]);
                itsSnapShotsGrayscale[aNewLayerID] = aTextureSavedGrayscale;
            }

            if (EventSnapshotFinished != null)
            {
                EventSnapshotFinished(aTextureSavedColor, aTextureSavedGrayscale, aNewLayerID);
            }
        }
    }
    /// <summary>
    /// Existing snapshots are deleted before the render. If the render produces no texture, the
    /// node is left with no snapshot and no event is raised.
    /// </summary>
    public void CreateSnapshot(System.Guid theNodeID, bool theUseBackgroundColor = false, bool theForceOpaqueLayerAlpha = false)
    {
        if (CheckSnapShotDependencies(theNodeID) == false)
        {
            return;
        }

        itsNodeID = theNodeID;
        itsCaptureMode = eCaptureMode.Snapshot;
        itsForceOpaqueLayerAlpha = theForceOpaqueLayerAlpha;

        DeleteSnapshots(itsNodeID);
        TakeSnapshot();

        itsForceOpaqueLayerAlpha = false;
    }

    /// <summary>
    /// The source is copied, so the caller keeps ownership of theSource. Clamp matches the wrap
    /// mode that ReadSnapshotToTexture gives to captured textures. DeleteSnapshots also drops any
    /// grayscale entry for the node.
    /// </summary>
    public void SeedSnapshotFromTexture(Guid theNodeID, Texture2D theSource)
    {
        if (theSource == null)
        {
            return;
        }

        Texture2D aCopy = Object.Instantiate(theSource);
        aCopy.wrapMode = TextureWrapMode.Clamp;

        DeleteSnapshots(theNodeID);
        itsSnapShotsColor[theNodeID] = aCopy;

        if (EventSnapshotFinished != null)
        {
            EventSnapshotFinished.Invoke(aCopy, null, theNodeID);
        }
    }

    /// <summary>
    /// Captures a white-on-black alpha-coverage identification texture for a node
    /// WITHOUT registering it in the snapshot pipeline (no DeleteSnapshots, no cache
    /// store, no EventSnapshotFinished). The caller owns the
    /// returned texture and must Destroy it when done.
    /// </summary>
    public Texture2D CaptureIdentificationTexture(Guid theNodeID)
    {
        if (CheckSnapShotDependencies(theNodeID) == false)
        {
            return null;
        }

        // This still overwrites itsNodeID and itsCaptureMode, so GetSnapshotNodeID reports this
        // node afterwards.
        itsNodeID = theNodeID;
        itsCaptureMode = eCaptureMode.Snapshot;
        itsForceOpaqueLayerAlpha = true;

        Texture2D aTexture = TakeSnapshotReturning();

        itsForceOpaqueLayerAlpha = false;
        return aTexture;
    }
    
    /// <summary>
    /// A new request cancels a running one. Disposing the stopped iterator runs its finally block,
    /// which keeps each BeginScreenshotConsumerScope paired with an EndScreenshotConsumerScope.
    /// </summary>
    public void CreateScreenshot()
    {
        if (itsScreenshotCoroutine != null)
        {
            StopCoroutine(itsScreenshotCoroutine);
            // Disposing the stopped iterator runs its finally block, so the consumer scope ends.
            if (itsScreenshotEnumerator is IDisposable aDisposable)
            {
                aDisposable.Dispose();
            }
        }

        itsCaptureMode = eCaptureMode.Screenshot;

        itsScreenshotEnumerator = CaptureScreenshotCoroutine();
        itsScreenshotCoroutine = StartCoroutine(itsScreenshotEnumerator);
    }

    /// <summary>
    /// Nimmt einen Snapshot mit aktuellem Bildausschnitt. Die Funktion benutzt nicht die eigentlichen shotcams dafuer.
    /// </summary>
    private void TakeSnapshot()
    {
        Texture2D aTexture = TakeSnapshotReturning();
        // A failed capture leaves the cache untouched and raises no event.
        if (aTexture == null)
        {
            return;
        }

        if (itsSnapShotsColor.ContainsKey(itsNodeID))
        {
            Texture2D aOldTexture = itsSnapShotsColor[itsNodeID];
            if (aOldTexture != null)
            {
                Destroy(aOldTexture);
            }
        }
        itsSnapShotsColor[itsNodeID] = aTexture;

        if (EventSnapshotFinished != null)
        {
            EventSnapshotFinished.Invoke(aTexture, null, itsNodeID);
        }
    }

    private Texture2D TakeSnapshotReturning()
    {
        // Only Snapshot mode renders. Every other mode returns null without touching the camera.
        if (itsCaptureMode == eCaptureMode.Snapshot)
        {
            RenderTexture aRenderTexture = RenderTexture.GetTemporary(
                    itsSnapshotResolution, 
                    itsSnapshotResolution, 
                    24,
                    RenderTextureFormat.ARGB32);
            
            // Copying the main graphics camera's clip planes gives the snapshot the same depth
            // range as the visible scene.
            itsCamera.nearClipPlane = itsCameraManager.GetCameraGraphics().GetCamera().nearClipPlane;
            itsCamera.farClipPlane = itsCameraManager.GetCameraGraphics().GetCamera().farClipPlane;
            TTSceneGraphNode aNode = itsSceneGraph.GetSceneGraphNode(itsNodeID);
            if (aNode == null)
            {
                Debug.LogError("aNode is null: " + itsNodeID);
            }
            Bounds? aBounds;
            // For an empty node, the bounds are the union of every layer whose root node is this
            // node. The union starts as a zero-size box at the first layer's center, so the origin
            // is not pulled into the union the way a default Bounds would pull it. When no layer
            // matches, aBounds stays null and the error branch below is taken.
            if (aNode is TTSceneGraphEmpty)
            {
                // For area nodes, calculate bounds from all nested layers
                aBounds = null;
                List<TTSceneGraphLayer> aLayers = itsSceneGraph.GetSceneGraphLayersAsDepthsortedList();
                foreach (TTSceneGraphLayer aLayer in aLayers)
                {
                    System.Guid aRootNodeID = aLayer.GetRootNode().GetID();
                    if (itsNodeID.Equals(aRootNodeID))
                    {
                        Bounds? aLayerBounds = aLayer.GetBounds();
                        if (aLayerBounds.HasValue)
                        {
                            if (!aBounds.HasValue)
                            {
                                aBounds = new Bounds(aLayerBounds.Value.center, Vector3.zero);
                            }
                            Bounds aCombinedBounds = aBounds.Value;
                            aCombinedBounds.Encapsulate(aLayerBounds.Value);
                            aBounds = aCombinedBounds;
                        }
                    }
                }
            }
            else
            {
                aBounds = aNode.GetBounds();
            }
            if (aBounds.HasValue)
            {
                // compute extents and handle zero-size bounds
                float aWidth = aBounds.Value.extents.x * 1.10f;
                float aHeight = aBounds.Value.extents.y * 1.10f;
                if (aWidth == 0 || aHeight == 0)
                {
                    aWidth = 1.0f;
                    aHeight = 1.0f;
                }
                itsBoundsAspect = aWidth / aHeight;

                // position camera to center of bounds
                Vector3 aNewPosition = aBounds.Value.center;
                aNewPosition.z = -100;
                itsCamera.transform.position = aNewPosition;

                // adjust FOV to contain the bounds
                itsCamera.orthographicSize = Mathf.Max(aWidth, aHeight);
                itsCamera.transparencySortMode = TransparencySortMode.Orthographic;
            }
            else
            {
                Debug.LogError("no bounds found for snapshot!");
            }
            
            itsCamera.targetTexture = aRenderTexture;
            itsCamera.rect = new Rect(0, 0, 1, 1);
            itsCamera.Render();
            Texture2D aTexture = ReadSnapshotToTexture(aRenderTexture);
            // The target is cleared before the temporary texture is released, so the camera keeps
            // no reference to a released texture. Disabling the camera stops it from rendering
            // every frame on its own, while Render still works on demand.
            itsCamera.targetTexture = null;
            RenderTexture.ReleaseTemporary(aRenderTexture);
            itsCamera.enabled = false;

            return aTexture;
        }

        return null;
    }

    public Guid GetSnapshotNodeID()
    {
        return itsNodeID;
    }

    /// <summary>
    /// Liest die Snapshot-Texture aus.
    /// </summary>
    /// <returns></returns>
    private Texture2D ReadSnapshotToTexture(RenderTexture theRenderTexture)
    {
        // A texture that is null or not yet created on the GPU yields null, which TakeSnapshot
        // treats as a failed capture.
        if (theRenderTexture == null || theRenderTexture.IsCreated() == false)
        {
            Debug.LogError("Render texture is not valid for snapshot");
            return null;
        }

        Rect aRectangle;
        aRectangle = new Rect(0, 0, theRenderTexture.width, theRenderTexture.height);
        Texture2D aTexture = new Texture2D(theRenderTexture.width, theRenderTexture.height, TextureFormat.ARGB32, false);

        aTexture.wrapMode = TextureWrapMode.Clamp;
        
        // ReadPixels reads from RenderTexture.active, so that texture is swapped in for the read
        // and the previous one is restored afterwards for other rendering.
        RenderTexture aPreviousRenderTexture = RenderTexture.active;
        RenderTexture.active = theRenderTexture;

        aTexture.ReadPixels(aRectangle, 0, 0);
        aTexture.Apply();

        RenderTexture.active = aPreviousRenderTexture;

        return aTexture;
    }
    
    /// <summary>
    /// The consumer scope begins before the try block, and the finally block ends it on normal
    /// completion, on yield break, on exceptions and on Dispose from CreateScreenshot. The
    /// transparency setting is read once, before the frame wait.
    /// </summary>
    private IEnumerator CaptureScreenshotCoroutine()
    {
        if (itsSceneGraphCameraManager != null)
        {
            itsSceneGraphCameraManager.BeginScreenshotConsumerScope();
        }
        bool aUseTransparency = TTGlobals.GetSettingTransparentBackground();
        try
        {
            // Die Kamera des Hauptviewports muss einmal im aktuellen Frame rendern,
            // bevor die Canvas-RT gelesen wird.
            IViewportManager aViewportManager = Locator.Resolve<IViewportManager>();
            if (aViewportManager != null)
            {
                TTSceneGraphViewport aMainViewport = aViewportManager.GetMainViewport();
                if (aMainViewport != null)
                {
                    TTSceneGraphCamera aMainCam = itsSceneGraph.GetSceneGraphCamera(aMainViewport.GetCameraID());

                    if (aMainCam != null && aMainCam.GetCamera() != null)
                    {
                        aMainCam.GetCamera().Render();
                    }
                }
            }

            // Waiting for the end of the frame lets the canvas textures hold this frame's fully
            // rendered image before they are read.
            yield return new WaitForEndOfFrame();

            // Capture from RenderTextureManager canvas textures (with or without backdrop)
            RenderTexture aCanvasTexture;
            string aCaptureLabel;

            if (aUseTransparency)
            {
                aCanvasTexture = RenderTextureManager.TransparentCanvasTexture;
                aCaptureLabel = "Transparent";
            }
            else
            {
                aCanvasTexture = RenderTextureManager.OpaqueCanvasTexture;
                aCaptureLabel = "Opaque";
            }

            if (aCanvasTexture == null || !aCanvasTexture.IsCreated())
            {
                Debug.LogError("RenderTextureManager texture is not available for screenshot");
                // The handle is cleared on this early exit as well, so a later CreateScreenshot
                // does not try to stop a finished coroutine.
                itsScreenshotCoroutine = null;
                yield break;
            }

            Debug.Log($"Capturing screenshot from {aCaptureLabel} texture: {aCanvasTexture.width}x{aCanvasTexture.height}");

            Texture2D aTexture = new Texture2D(aCanvasTexture.width, aCanvasTexture.height, TextureFormat.ARGB32, false);
            
            // Create temporary render texture with ARGB32 format for alpha support
            RenderTexture aTempRenderTexture = RenderTexture.GetTemporary(
                aCanvasTexture.width, 
                aCanvasTexture.height, 
                0, 
                RenderTextureFormat.ARGB32);

            // Copy from RenderTextureManager texture to ARGB32 temp texture
            Graphics.Blit(aCanvasTexture, aTempRenderTexture);

            // Then read pixels from ARGB32 texture (which preserves alpha)
            RenderTexture aPreviousRenderTexture = RenderTexture.active;
            RenderTexture.active = aTempRenderTexture;

            // The rectangle covers the whole temporary texture, whose size equals both the canvas
            // and aTexture, so the read fills the texture exactly.
            Rect aRectangle = new Rect(0, 0, aTempRenderTexture.width, aTempRenderTexture.height);
            aTexture.ReadPixels(aRectangle, 0, 0);
            aTexture.Apply();

            RenderTexture.active = aPreviousRenderTexture;
            RenderTexture.ReleaseTemporary(aTempRenderTexture);

            // The texture is not destroyed here, because SaveScreenshotToDevice hands it to the
            // message it shows.
            SaveScreenshotToDevice(aTexture);
            itsScreenshotCoroutine = null;
        }
        finally
        {
            if (itsSceneGraphCameraManager != null)
            {
                itsSceneGraphCameraManager.EndScreenshotConsumerScope();
            }
        }
    }
    
    private void SaveScreenshotToDevice(Texture2D theTexture)
    {
        // The name carries the local time to the second. File.WriteAllBytes replaces an existing
        // file, so two screenshots taken within the same second end up at one path.
        string aScreenshotFileName = "SavedScreen"
             + System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png";
        string aPath = Path.Combine(TTGlobals.GetSettingSaveMediaLocation(),aScreenshotFileName);
        byte[] aByteArray = theTexture.EncodeToPNG();
        File.WriteAllBytes(aPath, aByteArray);
        
        // es soll der Screenflash ausgeloest werden, damit der User sieht, dass der Screenshot erstellt wurde
        TTGuiFlash.GenerateFlash(null);
        
        // nun wird die Meldung ueber das gespeicherte bild angezeigt
        IMessageSystem aMessageSystem = Locator.Resolve<IMessageSystem>();
        TTGuiMessage aMessage = new TTGuiMessage();
        aMessage.itsShowBigTexture = true;
        aMessage.itsTexture = theTexture;
        aMessage.itsMessage = "MSG_SavedScreenshot";
        // The message keeps a reference to the captured texture for its large preview.
        aMessageSystem.AddMessage(aMessage);
        
        Debug.Log("Saved screenshot to: " + aPath);
    }
}
