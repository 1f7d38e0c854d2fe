using UnityEngine;

/// <summary>
/// Diese Klasse definiert ein Selektiertes Rechteck
/// </summary>
public class TTSelectionBox : KGFObject
{
    //zugehoeriger Manager
    private TTSelectionBoxManager itsManager = null;
    //falls es sich um eine layercard box handelt, ist hier das zugehörige gameobject angegeben
    private GameObject itsLayercardBoxInstance = null;

    //ID
    private int itsID = -1;

    //rechteck
    private Rect itsSelectionRect;
    //ist die box benutzbar (optimierung, da sie mit dem maus-klick sofort neu erstellt wird, beim loslassen aber valide sein soll, sonst verwerfen)
    private bool itsUsable = false;

    private bool isLayerCardBox = false;


    /// <summary>
    /// Returns the component, not the GameObject. Callers remove the box through Destroy, which
    /// removes the whole object.
    /// </summary>
    public static TTSelectionBox Create(int theID, TTSelectionBoxManager theManager, int theLayerID, Vector2 thePositionWorld, bool layercardBox)
    {
        GameObject aBoxObject = new GameObject("SelectionBox");
        aBoxObject.transform.parent = theManager.transform;
        KGFUtility.ResetLocal(aBoxObject.transform);

        TTSelectionBox aBox = aBoxObject.AddComponent<TTSelectionBox>();
        aBox.Init(theID, theManager, theLayerID, thePositionWorld, layercardBox);

        return aBox;
    }

    private void Init(int theID, TTSelectionBoxManager theManager, int theLayerID, Vector2 thePositionWorld, bool layercardBox)
    {
        itsID = theID;
        itsManager = theManager;

        // Only the start corner is set here. Unity's xMin/yMin setters keep xMax/yMax fixed, so
        // the size stays unusable until UpdateRect sets the far corner.
        itsSelectionRect.xMin = thePositionWorld.x;
        itsSelectionRect.yMin = thePositionWorld.y;

        isLayerCardBox = layercardBox;
    }

    public void Destroy()
    {
        Object.Destroy(gameObject);
    }

    public bool IsLayercardBox()
    {
        return isLayerCardBox;
    }

    public Rect GetRect()
    {
        return itsSelectionRect;
    }

    public void UpdateRect(Vector2 theNewWorldPoint)
    {
        // Dragging left or down leaves xMax below xMin, which gives a negative width or height.
        // Pass the rect through EnsurePositiveSize before using its size.
        itsSelectionRect.xMax = theNewWorldPoint.x;
        itsSelectionRect.yMax = theNewWorldPoint.y;

        // This is the only place that sets the flag, so a box that was clicked but never dragged
        // stays unusable.
        itsUsable = true;
    }

    /// <summary>
    /// Sorgt dafuer, dass die Koordinaten des Rects so sind, dass es eine positive groesse hat.
    /// </summary>
    /// <param name="theRect"></param>
    /// <returns></returns>
    public Rect EnsurePositiveSize(Rect theRect)
    {
        // Example: xMin 5, xMax 2 becomes 2..5. Each axis is swapped on its own.
        if (theRect.xMin > theRect.xMax)
        {
            float save = theRect.xMin;
            theRect.xMin = theRect.xMax;
            theRect.xMax = save;
        }
        if (theRect.yMin > theRect.yMax)
        {
            float save = theRect.yMin;
            theRect.yMin = theRect.yMax;
            theRect.yMax = save;
        }
        return theRect;
    }
}
