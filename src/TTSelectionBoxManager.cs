/*
 * Keeps selection boxes in a dictionary keyed by increasing integer IDs and creates each one
 * through TTSelectionBox.Create. Boxes flagged as layer card boxes also get a UI instance of the
 * prefab under the layer area. UpdateBox copies the box's rect onto that instance's RectTransform.
 * The manager holds one reference to that UI instance, and AddBox overwrites it while RemoveBox
 * destroys it.
 */
using System.Collections.Generic;
using UnityEngine;

public class TTSelectionBoxManager : KGFObject
{
    public GameObject itsLayerCardSelectionBoxPrefab;
    private GameObject itsLayerCardSelectionBoxInstance;
    private Dictionary<int, TTSelectionBox> itsDict = new Dictionary<int, TTSelectionBox>();
    private int itsIDUnused;
    private TTGuiLayerArea layerArea;

    private void Start()
    {
        layerArea = FindFirstObjectByType<TTGuiLayerArea>();
    }

    public int AddBox(Vector3 thePositionWorld, int theLayerID, bool layercardBox)
    {
        // IDs start at 0 and are never reused. For example, after adding 0 and 1 and then removing
        // 0, the next box gets 2.
        int newID = itsIDUnused++;
        itsDict[newID] = TTSelectionBox.Create(newID, this, theLayerID, thePositionWorld, layercardBox);

        if (layercardBox)
        {
            // layerArea is looked up in Start, so adding a layer card box needs Start to have run.
            itsLayerCardSelectionBoxInstance = Instantiate(itsLayerCardSelectionBoxPrefab, layerArea.transform);
        }

        // The Vector3 converts implicitly to Vector2, dropping z, so (3, 4, 5) becomes (3, 4).
        UpdateBox(newID, thePositionWorld);
        return newID;
    }

    public void RemoveBox(int theID)
    {
        if (itsDict.ContainsKey(theID))
        {
            // The shared UI instance is destroyed before the box itself, and unknown IDs are
            // ignored.
            if (itsDict[theID].IsLayercardBox())
            {
                Destroy(itsLayerCardSelectionBoxInstance);
            }
            itsDict[theID].Destroy();
            itsDict.Remove(theID);
        }
    }

    public Dictionary<int, TTSelectionBox> GetSelectionBoxes()
    {
        // Returns the live dictionary rather than a copy, so callers' changes affect the manager.
        return itsDict;
    }

    public List<TTSelectionBox> GetWorkspaceSelectionBoxes()
    {
        // Each call builds a new list, and together with GetLayercardSelectionBoxes it splits all
        // boxes by the layer card flag.
        List<TTSelectionBox> boxes = new List<TTSelectionBox>();

        foreach (var box in itsDict.Values)
        {
            if (box.IsLayercardBox() == false)
            {
                boxes.Add(box);
            }
        }

        return boxes;
    }

    public List<TTSelectionBox> GetLayercardSelectionBoxes()
    {
        List<TTSelectionBox> boxes = new List<TTSelectionBox>();

        foreach (var box in itsDict.Values)
        {
            if (box.IsLayercardBox())
            {
                boxes.Add(box);
            }
        }

        return boxes;
    }

    public void UpdateBox(int theID, Vector2 thePos)
    {
        if (itsDict.ContainsKey(theID))
        {
            // update selection box data
            TTSelectionBox selectionBox = itsDict[theID];
            selectionBox.UpdateRect(thePos);

            if (selectionBox.IsLayercardBox())
            {             
                // The rect is read after UpdateRect, so it already reflects the new position.
                Rect rect = selectionBox.GetRect();

                // layercardbox is in canvas ui space
                RectTransform rectTransform = itsLayerCardSelectionBoxInstance.GetComponent<RectTransform>();

                Rect correctedRect = selectionBox.EnsurePositiveSize(rect);
                // The corrected rect's position and size become the UI box's anchored position and
                // size inside the layer area.
                rectTransform.anchoredPosition = correctedRect.position;
                rectTransform.sizeDelta = correctedRect.size;
            }
        }
    }
}
