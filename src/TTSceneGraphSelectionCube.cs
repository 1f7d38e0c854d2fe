/*
 * Turns trigger contacts into selection events: when a collider on a scene graph node enters,
 * stays in or leaves this cube's trigger, the cube invokes the matching subscribed callback with
 * that node's ID and the stored WrappingOffset. Stay events fire only while TTData reports
 * selection as active. Other code moves, scales and enables the cube through the setters, which
 * rely on the transform cached in KGFAwake.
 */
using System;
using UnityEngine;

public class TTSceneGraphSelectionCube : KGFObject
{
    /// <summary>
    /// Each callback runs only when something is subscribed, and it receives the node ID and the
    /// current WrappingOffset.
    /// </summary>
    public Action<Guid, Vector3> EventTriggerEntered;
    public Action<Guid, Vector3> EventTriggerExit;
    public Action<Guid, Vector3> EventTriggerStay;
    private Transform itsTransform;    
    
    /// <summary>
    /// Passed unchanged with every event, and stays zero until SetWrappingOffset is called.
    /// </summary>
    public Vector3 WrappingOffset { get; private set; } = Vector3.zero;

    private TTData itsData;
    
    public void SetWrappingOffset(Vector3 theOffset)
    {
        WrappingOffset = theOffset;
    }

    protected override void KGFAwake()
    {
        base.KGFAwake();
        // SetPosition, SetScale and GetScale use this cached transform, so they need KGFAwake to
        // have run first.
        itsTransform = transform;
    }

    void Start()
    {
        // OnTriggerStay reads the selection-active flag from this object.
        itsData = KGFAccessor.GetObject<TTData>();
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Solid collisions are only logged and raise no selection event.
        Debug.Log("OnCollisionEnter " + collision.gameObject.name);
    }

    private void OnCollisionExit(Collision collision)
    {
        Debug.Log("OnCollisionExit" + collision.gameObject.name);
    }
    
    void OnTriggerEnter(Collider theCollider)
    {
        if (EventTriggerEntered != null)
        {
            // The search covers the collider's own object and then its ancestors, and colliders
            // with no node component above them are ignored.
            TTSceneGraphNodeComponent nodeComponent = theCollider.GetComponentInParent<TTSceneGraphNodeComponent>();
            if (nodeComponent != null)
            {
                EventTriggerEntered(nodeComponent.GetID(), WrappingOffset);
            }
        }
    }

    void OnTriggerExit(Collider theCollider)
    {
        if (EventTriggerExit != null)
        {
            TTSceneGraphNodeComponent nodeComponent = theCollider.GetComponentInParent<TTSceneGraphNodeComponent>();
            if (nodeComponent != null)
            {
                EventTriggerExit(nodeComponent.GetID(), WrappingOffset);
            }
        }
    }

    private void OnTriggerStay(Collider theCollider)
    {
        // Unlike enter and exit, stay events are gated by the selection-active flag.
        if (itsData.GetSelectActive())
        {
            if (EventTriggerStay != null)
            {
                // Only the collider's immediate parent is checked, which is a narrower match than
                // the one used for enter and exit. A collider with no parent produces no event.
                Transform colliderParentTransform = theCollider.gameObject.transform.parent;
                GameObject colliderParent = colliderParentTransform != null ? colliderParentTransform.gameObject : null;
                if (colliderParent != null)
                {
                    TTSceneGraphNodeComponent nodeComponent = colliderParent.GetComponent<TTSceneGraphNodeComponent>();
                    if (nodeComponent != null)
                    {
                        EventTriggerStay(nodeComponent.GetID(), WrappingOffset);
                    }
                }
            }
        }
    }
    
    public void SetPosition(Vector3 thePosition)
    {
        itsTransform.position = thePosition;
    }

    public void SetScale(Vector3 theScale)
    {
        itsTransform.localScale = theScale;
    }

    public float GetScale()
    {
        // Returns only the x component of the local scale.
        return itsTransform.localScale.x;
    }

    public void SetColliderEnabled(bool theEnabled)
    {
        // Does nothing if this object has no Collider.
        Collider tempCollider = GetComponent<Collider>();
        if (tempCollider != null)
        {
            tempCollider.enabled = theEnabled;
        }
    }
}
