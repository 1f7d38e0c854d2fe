/*
 * Creates the drawing model's objects in a fixed sequence, one new root GameObject per component
 * type, through AddModelObject. Some managers then get their references filled in code: the
 * snapshot manager gets a disabled orthographic camera, the selection box manager an inactive
 * RectTransform template, the camera manager a display material and an inactive viewport camera
 * template, and the viewport manager the TTFileIO found in the scene. Nothing is initialized here;
 * the objects only exist and hold their references once LoadModel returns.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

public static partial class TTMainScene
{
    // The drawing model: the GUI state hub, the command store, the scene graph and the managers
    // that build, colour and animate its nodes. Prefabs and materials that the editor assigned are
    // blank placeholders made here.
    static partial void LoadModel()
    {
        AddModelObject<TTUniverse>("TTUniverse");
        AddModelObject<TTData>("TTData");
        AddModelObject<TTDataStore>("TTDataStore");
        AddModelObject<TTSceneGraph>("TTSceneGraph");
        AddModelObject<TTDataStoreNodeDepthManager>("TTDataStoreNodeDepthManager");
        AddModelObject<TTTimeManager>("TTTimeManager");
        AddModelObject<TTAnimationRecorder>("TTAnimationRecorder");
        AddModelObject<TTController>("TTController");

        // The snapshot camera is disabled, so it never renders in the normal frame loop, and it is
        // parented under its manager so it goes with that object. LoadOutput later finds it
        // through the manager and sets its renderer.
        TTSnapshotManager aSnapshots = AddModelObject<TTSnapshotManager>("TTSnapshotManager");
        aSnapshots.itsCamera = new GameObject("SnapshotCamera").AddComponent<Camera>();
        aSnapshots.itsCamera.orthographic = true;
        aSnapshots.itsCamera.enabled = false;
        aSnapshots.itsCamera.transform.SetParent(aSnapshots.transform);

        TTSelectionBoxManager aSelectionBoxes = AddModelObject<TTSelectionBoxManager>("TTSelectionBoxManager");
        aSelectionBoxes.itsLayerCardSelectionBoxPrefab = new GameObject("LayerCardSelectionBox", typeof(RectTransform));
        aSelectionBoxes.itsLayerCardSelectionBoxPrefab.transform.SetParent(aSelectionBoxes.transform);
        aSelectionBoxes.itsLayerCardSelectionBoxPrefab.SetActive(false);

        AddModelObject<TTSceneGraphLayerManager>("TTSceneGraphLayerManager");
        AddModelObject<TTSceneGraphEmptyManager>("TTSceneGraphEmptyManager");
        AddModelObject<TTSceneGraphNodeManager>("TTSceneGraphNodeManager");
        AddModelObject<TTSceneGraphAnimationManager>("TTSceneGraphAnimationManager");
        AddModelObject<TTSceneGraphColorManager>("TTSceneGraphColorManager");
        AddModelObject<TTSceneGraphImageManager>("TTSceneGraphImageManager").itsPhotoTexture = new Texture2D(2, 2);

        TTSceneGraphCameraManager aCameras = AddModelObject<TTSceneGraphCameraManager>("TTSceneGraphCameraManager");
        aCameras.itsExternalDisplayMaterial = new Material(Shader.Find("Unlit/Texture"));
        // The template stays inactive under its manager; Instantiate copies it for each viewport.
        GameObject aCameraPrefab = new GameObject("ViewportCamera");
        aCameraPrefab.SetActive(false);
        aCameraPrefab.transform.SetParent(aCameras.transform);
        aCameraPrefab.AddComponent<Camera>().orthographic = true;
        aCameraPrefab.AddComponent<UniversalAdditionalCameraData>();
        aCameras.itsViewportCameraPrefab = aCameraPrefab;

        TTSceneGraphViewportManager aViewports = AddModelObject<TTSceneGraphViewportManager>("TTSceneGraphViewportManager");
        // FindFirstObjectByType returns null when no TTFileIO exists, so this reference depends on
        // that object having been created before LoadModel runs.
        aViewports.itsFileIO = Object.FindFirstObjectByType<TTFileIO>();
    }

    /// <summary>
    /// AddComponent on an active GameObject runs Awake at once, so Awake sees the fields that
    /// callers assign afterwards still unset.
    /// </summary>
    static T AddModelObject<T>(string theName) where T : Component
    {
        return new GameObject(theName).AddComponent<T>();
    }
}
