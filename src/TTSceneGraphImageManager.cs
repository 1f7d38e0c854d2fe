/*
 * Builds image nodes from file contents and shares their textures by file key. CreateImage decodes
 * a file once per key into a cache entry with a reference count, then attaches the new image under
 * the given layer's animations node. ReleaseTexture counts one user down and, at zero, destroys
 * the texture and removes the file from both the cache and the data store. Each CreateImage call
 * for a key is thus matched by one ReleaseTexture call.
 */
using KGF;
using System.Collections.Generic;
using UnityEngine;

public class TTSceneGraphImageManager : KGFObject, IInitializable
{
    /// <summary>
    /// Template cloned for every newly decoded texture; LoadImage then replaces its contents.
    /// </summary>
    public Texture2D itsPhotoTexture;

    private TTSceneGraph itsSceneGraph;
    private TTUniverse itsUniverse;
    private ISnapshotManager itsSnapShotManager;
    private TTDataStore itsDataStore;

    private Dictionary<string, SharedTextureEntry> itsTextureCache
    = new Dictionary<string, SharedTextureEntry>();

    public void Initialize()
    {
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsUniverse = KGFAccessor.GetObject<TTUniverse>();
        itsSnapShotManager = Locator.Resolve<ISnapshotManager>();
        itsDataStore = KGFAccessor.GetObject<TTDataStore>();
    }

    private void OnDrawGizmos()
    {
        if (Application.isPlaying&& itsSceneGraph != null) 
        {
            foreach (TTSceneGraphImage image in itsSceneGraph.GetSceneGraphImages().Values)
            {
                image.DrawGizmos();
            }
        }
    }

    public void CreateImage(System.Guid theImageID, System.Guid theLayerID, byte[] theFileContent, string theFileKey, bool theIsLoadCommand)
    {
        TTSceneGraphLayer layer = itsSceneGraph.GetSceneGraphLayer(theLayerID);

        Texture2D texture;

        // A cached key reuses the texture and bumps its count, and theFileContent is then not read
        // at all.
        if (itsTextureCache.TryGetValue(theFileKey, out SharedTextureEntry entry))
        {
            texture = entry.Texture;
            entry.RefCount++;
        }
        else
        {
            texture = Instantiate(itsPhotoTexture);
            texture.LoadImage(theFileContent);

            // Premultiplying must come before Apply, which here also builds mipmaps and marks the
            // texture no longer readable, so GetPixels would fail afterwards.
            PremultiplyAlpha(texture);

            texture.Apply(true, true);
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            texture.wrapMode = TextureWrapMode.Clamp;

            itsTextureCache[theFileKey] = new SharedTextureEntry(texture);
        }

        TTSceneGraphImage image = new TTSceneGraphImage(theImageID, texture, theFileKey, itsSceneGraph, itsUniverse);

        itsSceneGraph.AddSceneGraphImage(image);
        // The image hangs under the layer's animations node with an identity transform and takes
        // the layer's color. The layer's bounds are then recalculated to include it.
        image.SetParent(layer.GetNodeAnimations());
        image.SetTransformToIdentity();
        image.CalculateScaling();
        layer.AddImage(image);
        image.SetMaterialColor(layer.GetColor());

        layer.CalculateBounds();

        // Load commands skip the snapshot refresh for the layer.
        if (!theIsLoadCommand)
            itsSnapShotManager.UpdateSnapshotForNode(theLayerID);
    }

    public void ReleaseTexture(string theFileKey)
    {
        // A null key is ignored, as is a key that is not in the cache.
        if (theFileKey == null)
            return;

        if (itsTextureCache.TryGetValue(theFileKey, out SharedTextureEntry entry))
        {
            entry.RefCount--;
            // With two images on one key, the first release leaves the count at 1. The second
            // reaches 0 and frees the texture, the cache entry and the stored file.
            if (entry.RefCount <= 0)
            {
                Destroy(entry.Texture);
                itsTextureCache.Remove(theFileKey);
                itsDataStore.RemoveFile(theFileKey);
            }
        }
    }

    private class SharedTextureEntry
    {
        public Texture2D Texture;
        public int RefCount;

        public SharedTextureEntry(Texture2D theTexture)
        {
            Texture = theTexture;
            // A new entry starts at one, counting the image whose creation caused the decode.
            RefCount = 1;
        }
    }

    private void PremultiplyAlpha(Texture2D texture)
    {
        Color[] pixels = texture.GetPixels();
        for (int i = 0; i < pixels.Length; i++)
        {
            // Each color channel is scaled by alpha while alpha itself is kept, so (1, 0.5, 0,
            // 0.5) becomes (0.5, 0.25, 0, 0.5).
            float a = pixels[i].a;
            pixels[i].r *= a;
            pixels[i].g *= a;
            pixels[i].b *= a;
        }
        texture.SetPixels(pixels);
    }
}
