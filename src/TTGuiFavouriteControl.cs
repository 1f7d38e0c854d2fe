/*
 * Shows one favourite node as a tile: its icon, one dot per animation of the node, and a frame.
 * The selection colour of the dots and frame, and the button's toggle state, follow the scene
 * graph's favourite selection. A tap toggles that selection, first clearing other favourites when
 * multi-select is off; the scene graph then reports the change.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TTGuiFavouriteControl : TTGuiControl
{
    public VerticalLayoutGroup itsSubAnimationsLayoutGroup;
    public Image itsSubAnimationDot;
    public Image itsBackgroundImage;
    public RawImage itsIconImage;
    public Image itsImageSelection;
    public Sprite itsSpriteLonely;

    List<Image> itsSubAnimations = new List<Image>();

    public TTGuiButtonLongEvent itsButton;

    TTSceneGraphNode itsFavouriteNode;
    
    TTSceneGraph itsSceneGraph;
    TTData itsData;

    public TTGuiButton GetButton()
    {
        return itsButton;
    }

    public override void OnGuiStarted()
    {
        base.OnGuiStarted();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsData = KGFAccessor.GetObject<TTData>();
        // The button shows the lonely sprite until other code changes it.
        itsButton.SetImageTexture(itsSpriteLonely);
    }

    public void Init(Texture2D theTitleImage, TTSceneGraphNode theFavoriteNode, string theName)
    {
        itsFavouriteNode = theFavoriteNode;

        SetTitleImage(theTitleImage);

        TTSceneGraphAnimations aAnimations = theFavoriteNode.GetNodeAnimations();

        // Dots are cloned from the hidden template into its parent as first siblings, so later
        // animations appear before earlier ones. Calling Init again adds another set of dots.
        Transform aParent = itsSubAnimationDot.transform.parent;
        foreach (TTSceneGraphAnimation aAnimation in aAnimations.GetAnimations())
        {
            Image aNewDot = Instantiate(itsSubAnimationDot);
            aNewDot.gameObject.SetActive(true);
            aNewDot.transform.SetParent(aParent);
            aNewDot.transform.localPosition = Vector2.zero;
            aNewDot.transform.localScale = Vector2.one;
            aNewDot.transform.SetAsFirstSibling();
            itsSubAnimations.Add(aNewDot);
        }
        UpdateGraphicsRepresentation();
    }

    public void SetTitleImage(Texture2D theTitleImage)
    {
        itsIconImage.texture = theTitleImage;
    }

    public void HandleEventButtonTap(object theObject, PointerEventData theData)
    {
        // The state is read before the clear, so tapping the only selected favourite deselects it
        // instead of selecting it again.
        bool aIsSelected = itsSceneGraph.GetIsFavouriteSelected(itsFavouriteNode);
        if (!itsData.GetSelectActive())
        {
            itsSceneGraph.ClearFavouritesSelected();
        }
        Select(!aIsSelected);
    }

    public void Select(bool theSelect)
    {
        itsSceneGraph.SetFavouriteSelected(itsFavouriteNode, theSelect);
        // This only updates the scene graph and raises its notification; colours change when
        // UpdateGraphicsRepresentation runs.
        itsSceneGraph.FavouriteSelectionChanged();
    }

    /// <summary>
    /// Sets every dot, the frame and the button's toggle from the scene graph's selection state for
    /// this node.
    /// </summary>
    public void UpdateGraphicsRepresentation()
    {
        bool aIsSelected = itsSceneGraph.GetIsFavouriteSelected(itsFavouriteNode);
        foreach (Image aDot in itsSubAnimations)
        {
            if (aIsSelected)
            {
                aDot.color = TTSceneGraphColorManager.itsColorSelectedFavourite;
            }
            else
            {
                aDot.color = TTSceneGraphColorManager.itsColorAvailable;
            }
        }

        if (aIsSelected)
        {
            itsImageSelection.color = TTSceneGraphColorManager.itsColorSelectedFavourite;
        }
        else
        {
            itsImageSelection.color = TTSceneGraphColorManager.itsColorAvailable;
        }

        itsButton.SetToggled(aIsSelected);
    }
}
