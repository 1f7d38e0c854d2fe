/// <summary>
/// Node without favourite status or donut movement; its bounds centre comes from its first child,
/// so it needs one.
/// </summary>
public class TTSceneGraphRecording : TTSceneGraphNode
{
    public TTSceneGraphRecording(System.Guid theID, string theName, TTSceneGraph theSceneGraph, TTUniverse theUniverse)
       : base(theID, false, theName, false, theSceneGraph, theUniverse)
    {
    }

    public override UnityEngine.Vector3 GetBoundsCenter()
    {
        return GetChildNodes()[0].GetBoundsCenter();
    }
}
