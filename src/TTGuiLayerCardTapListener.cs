/*
 * Changes the selection on pointer down, using the same rules as TTGuiLayerCard.OnTap. It does not
 * do that method's checks for pointers on other buttons, and it does not set itsLockTap. Pointer
 * up only writes a log message.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TTGuiLayerCardTapListener : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    private TTSceneGraph _sceneGraph;
    private TTData _data;
    private TTGuiLayerCard _layerCard;

    private void Awake()
    {
        _sceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        _data = KGFAccessor.GetObject<TTData>();
        // Searches the parents, so this component must sit at or below a TTGuiLayerCard. The layer
        // ID is read when the press happens.
        _layerCard = GetComponentInParent<TTGuiLayerCard>();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        Debug.Log("pointer down");

        var node = _sceneGraph.GetSceneGraphNode(_layerCard.itsLayerID);
        var nodeRoot = _sceneGraph.GetRootNode(node);

        if (!_data.GetSelectActive())
        {
            _sceneGraph.DeselectNodesSelected();
            _sceneGraph.SetTreeSelected(nodeRoot, true);
        }
        else
        {
            var selectedNodes = _sceneGraph.GetSceneGraphNodesSelected();

            if (selectedNodes.Contains(nodeRoot))
            {
                // Remove
                _sceneGraph.SetTreeSelected(nodeRoot, false);
            }
            else
            {
                // Add
                _sceneGraph.SetTreeSelected(nodeRoot, true);
            }
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        Debug.Log("pointer up");
    }
}
