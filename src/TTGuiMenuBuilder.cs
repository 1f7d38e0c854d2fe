using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The generated-menu panel. "main" shows the main menu that the panel holds; the other paths are
/// rows built at each open from TTMenuActionBootstrap, in a list from TTGuiMenuScrollListBuilder.
/// </summary>
public class TTGuiMenuBuilder : KGFObject, IInitializable
{
    public GameObject itsMenuMain;
    public RectTransform itsRowsArea;
    public float itsRowHeight = 64f;

    TTGuiMenuScrollListBuilder.ScrollList itsList;
    Vector3 itsHomePosition;

    public string CurrentPath { get; private set; }

    public void Initialize()
    {
        itsHomePosition = transform.position;
        itsList = TTGuiMenuScrollListBuilder.Build(itsRowsArea, "Viewport", "Rows");
        // The list fills its area, where a layout group would otherwise give it a height.
        itsList.Viewport.anchorMin = Vector2.zero;
        itsList.Viewport.anchorMax = Vector2.one;
        TTMenuActionBootstrap.Bind(KGFAccessor.GetObject<TTNetworkClient>());
    }

    public void OpenRoot(string thePath)
    {
        transform.position = itsHomePosition;
        OpenAt(thePath);
    }

    /// <summary>Opens as a dropdown of the button theAnchor.</summary>
    public void OpenRoot(string thePath, RectTransform theAnchor)
    {
        transform.position = theAnchor.position;
        OpenAt(thePath);
    }

    public void OpenAt(string thePath)
    {
        CurrentPath = thePath;
        bool anIsMain = thePath == "main";
        itsMenuMain.SetActive(anIsMain);
        itsRowsArea.gameObject.SetActive(!anIsMain);
        for (int i = itsList.RowsContent.childCount - 1; i >= 0; i--)
        {
            GameObject aRow = itsList.RowsContent.GetChild(i).gameObject;
            aRow.SetActive(false);
            Destroy(aRow);
        }
        if (anIsMain)
            return;
        List<TTMenuActionBootstrap.Entry> anEntries = TTMenuActionBootstrap.GetEntries(thePath);
        foreach (TTMenuActionBootstrap.Entry anEntry in anEntries)
            AddRow(anEntry);
        TTGuiMenuScrollListBuilder.ApplyOverflowState(itsList, anEntries.Count * itsRowHeight, itsRowsArea.rect.height);
        TTGuiMenuScrollListBuilder.ResetScrollToTop(itsList);
    }

    /// <summary>Lists the open generated menu's rows again (only at thePath, if given), after what they show has changed.</summary>
    public static void RequestDynamicRefresh(string thePath = null)
    {
        foreach (TTGuiMenuBuilder aBuilder in KGFAccessor.GetObjects<TTGuiMenuBuilder>())
        {
            if (aBuilder.isActiveAndEnabled && aBuilder.CurrentPath != null && (thePath == null || thePath == aBuilder.CurrentPath))
                aBuilder.OpenAt(aBuilder.CurrentPath);
        }
    }

    void AddRow(TTMenuActionBootstrap.Entry theEntry)
    {
        GameObject aRow = new GameObject(theEntry.itsName, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        aRow.transform.SetParent(itsList.RowsContent, false);
        aRow.GetComponent<LayoutElement>().preferredHeight = itsRowHeight;
        Text aLabel = new GameObject("Label", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
        aLabel.transform.SetParent(aRow.transform, false);
        aLabel.raycastTarget = false;
        aLabel.text = theEntry.itsLabel;
        TTGuiButton aButton = TTLifecycle.EmptyArrays(aRow.AddComponent<TTGuiButton>());
        System.Action anAction = theEntry.itsAction;
        aButton.EventReleased += (theButton, theData) => anAction();
        TTLifecycle.StartGuiControl(aButton);
    }
}
