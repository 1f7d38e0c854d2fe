/*
 * Wraps a mesh, referenced by a MeshHandle, as a scene graph node with its own material property
 * blocks for color and alpha and a child object that can carry a collider. The constructor gets
 * the mesh and eraser flag from MeshContentManager and puts a MeshFilter holding that mesh on a
 * child object under the node's transform. The MeshCollider is only added on the first
 * ActivateCollider(true) call for a non-eraser mesh. DestroyStuff releases the handle before the
 * base teardown, and UpdateAlpha writes alpha only when the inherited dirty flag is set.
 */
using UnityEngine;
using System;
using Velreno.LWRPRendering;

public class TTSceneGraphMesh : TTSceneGraphNode
{
    private readonly MaterialPropertyBlock itsMaterialProperties;
    private readonly MaterialPropertyBlock itsOriginalMaterialProperties;
    private MeshHandle itsHandle;
    private readonly MeshFilter itsMeshFilterCollider;
    private Collider itsCollider;
    private readonly bool itsIsEraser;
    private bool itsColliderCreated;
    private readonly TTSceneGraphLayerManager itsLayerManager;

    public TTSceneGraphMesh(Guid theNodeID, MeshHandle theHandle, TTSceneGraph theSceneGraph, TTUniverse theUniverse)
        : base(theNodeID, false, "mesh", false, theSceneGraph, theUniverse)
    {
        itsLayerManager = KGFAccessor.GetObject<TTSceneGraphLayerManager>();

        itsHandle = theHandle;
        itsIsEraser = MeshContentManager.GetIsEraser(theHandle);
        Mesh theMesh = MeshContentManager.GetMesh(theHandle);

        // create a null-object which represents the mesh and can be used as
        // parent for the collider
        Transform theMeshObject = new GameObject("mesh_collider").transform;
        // The child gets an identity local transform so the collider sits exactly on the node's
        // mesh, and it goes on the collider render layer.
        theMeshObject.SetParent(GetTransform());
        theMeshObject.localPosition = Vector3.zero;
        theMeshObject.localRotation = Quaternion.identity;
        theMeshObject.localScale = Vector3.one;
        theMeshObject.gameObject.layer = TTSceneGraphLayerManager.itsRenderLayerCollider;

        itsMeshFilterCollider = theMeshObject.gameObject.AddComponent<MeshFilter>();
        // sharedMesh references the mesh from MeshContentManager instead of making a per-object
        // copy.
        itsMeshFilterCollider.sharedMesh = theMesh;

        itsMaterialProperties = new MaterialPropertyBlock();
        itsMaterialProperties.SetFloat("_Alpha", 1f);

        itsOriginalMaterialProperties = new MaterialPropertyBlock();
        itsOriginalMaterialProperties.SetFloat("_Alpha", 1f);
    }

    public void ActivateCollider(bool theActivate)
    {
        // itsColliderCreated makes sure the collider is created at most once, and later calls only
        // toggle enabled; calling with false before creation does nothing, and for erasers
        // itsCollider stays null.
        if (itsIsEraser == false && theActivate == true && itsColliderCreated == false) //no use to create eraser colliders
        {
            itsColliderCreated = true;
            itsCollider = itsMeshFilterCollider.gameObject.AddComponent<MeshCollider>();

            // deactivating/ activating the node is faster than directly calling Physics.SyncTransforms
            GetGameObject().SetActive(false);
            GetGameObject().SetActive(true);
        }

        if (itsCollider != null)
        {
            itsCollider.enabled = theActivate;
        }
    }


    private void RefreshPhysicsComponents()
    {
        if (!itsIsEraser) //no use to create eraser colliders
        {
            bool theActivated = false;
            // The old collider's enabled state is read before it is destroyed, so ActivateCollider
            // can give the new collider the same state.
            if (itsCollider != null)
            {
                theActivated = itsCollider.enabled;
                Component.DestroyImmediate(itsCollider);
            }
        
            itsCollider = itsMeshFilterCollider.gameObject.AddComponent<MeshCollider>();

            // deactivating/ activating the node is faster than directly calling Physics.SyncTransforms
            GetGameObject().SetActive(false);
            GetGameObject().SetActive(true);

            ActivateCollider(theActivated);
        }
    }

    public Mesh GetMesh()
    {
        return MeshContentManager.GetMesh(itsHandle);
    }

    public MeshHandle GetHandle()
    {
        return itsHandle;
    }

    public MaterialPropertyBlock GetMaterialProperties()
    {
        return itsMaterialProperties;
    }

    public MaterialPropertyBlock GetOriginalMaterialProperties()
    {
        return itsOriginalMaterialProperties;
    }

    protected override void DestroyStuff()
    {
        // The handle is released first and then set to Invalid, so the node no longer holds the
        // released handle.
        Velreno.LWRPRendering.MeshContentManager.Release(itsHandle);
        itsHandle = MeshHandle.Invalid;

        base.DestroyStuff();
    }

    public bool GetIsEraser()
    {
        return itsIsEraser;
    }

    public override Color GetGizmoColor()
    {
        return Color.white;
    }

    public override Bounds? CalculateBounds()
    {
        // Erasers report no bounds, and a handle that gives no mesh also returns null; otherwise
        // the mesh bounds go through Util.TransformBounds with the node's transform.
        if (!itsIsEraser)
        {
            Mesh theMesh = Velreno.LWRPRendering.MeshContentManager.GetMesh(itsHandle);
            if (theMesh == null)
            {
                return null;
            }
            else
            {
                return Util.TransformBounds(GetTransform(), theMesh.bounds);
            }
        }
        else
        {
            return null;
        }
    }


    public void SetMaterialColor(Color theColor)
    {
        itsMaterialProperties.SetColor("_Color", theColor);
        // Incrementing the static ColorGeneration, shared by all nodes, records that some node's
        // color changed.
        TTSceneGraphNode.ColorGeneration = TTSceneGraphNode.ColorGeneration + 1;
    }

    public void UpdateAlpha()
    {
        if (!itsAlphaDirty)
        {
            return;
        }
        itsAlphaDirty = false;
        // The working block gets the desaturated alpha and the original block gets the global
        // alpha.
        itsMaterialProperties.SetFloat("_Alpha", GetDesaturatedAlpha());
        itsOriginalMaterialProperties.SetFloat("_Alpha", GetAlphaGlobal());
    }
}
