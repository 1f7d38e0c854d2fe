/*
 * Draws gizmos for every mesh in the scene graph, but only in play mode and only after Initialize
 * has fetched the scene graph.
 */
using UnityEngine;

public class TTSceneGraphMeshManager : KGFObject, IInitializable
{
    private TTSceneGraph itsSceneGraph;
    public void Initialize()
    {
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
    }
    private void OnDrawGizmos()
    {
        if (Application.isPlaying && itsSceneGraph != null)
        {
            foreach (TTSceneGraphMesh node in itsSceneGraph.GetSceneGraphMeshes().Values)
            {
                node.DrawGizmos();
            }
        }
    }
}
