/*
 * Unity component that stores a scene-graph node's Guid together with its string form.
 */
using System;
using UnityEngine;

public class TTSceneGraphNodeComponent : MonoBehaviour
{
    public System.Guid itsGuid;
    public string itsIDString;

    public void SetID(Guid theID)
    {
        this.itsGuid = theID;
        this.itsIDString = theID.ToString();
    }

    public Guid GetID()
    {
        // Parses the stored string when the Guid is still empty, and caches the result.
        if (this.itsGuid == Guid.Empty && !string.IsNullOrEmpty(this.itsIDString))
        {
            this.itsGuid = new Guid(this.itsIDString);
        }
        return this.itsGuid;
    }
}
