/*
 * Drives one layer card in the layer area. Its texture is shown through a background material that
 * is told the card's aspect ratio. The card's vertical position eases toward a target depth each
 * time its owner calls UpdateMethod. A coroutine can give the card a short scale bounce. A tap
 * changes the scene-graph selection for the tree holding the card's layer. The shared data, scene
 * graph, workspace selection and layer area are looked up once in KGFAwake, so every other method
 * needs KGFAwake to have run first.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using UnityEngine.EventSystems;
using System.Collections;

public class TTGuiLayerCard : TTGuiButton
{
    private RectTransform itsTransform;
    public RawImage itsLine;
    public RawImage itsLine2; // Line for group drawing sign
    public RawImage itsBackground;

    /// <summary>
    /// Current y of the anchored position as last applied. UpdateMethod moves it toward
    /// itsTargetDepth.
    /// </summary>
    private float itsCurrentDepth;
    private float itsTargetDepth;
    /// <summary>
    /// Distance between current and target depth, taken when the target is set. It is used as the
    /// move speed, and any value other than zero means a move is still running.
    /// </summary>
    private float itsDifferenceDepth;

    public Texture2D itsTexture;
    public Guid itsLayerID;

    private TTGuiLayerArea itsLayerArea;

    private TTGuiButton itsButtonOK;
    private TTGuiButton itsButtonDone;
    private TTGuiButton itsButtonNewLayer;
    private TTGuiWorkspaceSelection itsGuiWorkspaceSelection;
    private TTSceneGraph itsSceneGraph;
    private TTData itsData;
    
    private Coroutine _bounceCoroutine;
    /// <summary>
    /// Set true by every depth setter except SetTargetDepth, and never reset here.
    /// </summary>
    public bool IsPositioned { get; private set; } = false;

    protected override void KGFAwake()
    {
        base.KGFAwake();
        
        itsTransform = GetComponent<RectTransform>();

        // This is only a visibility switch, so an alpha of 1 just makes sure the card is active.
        SetAlpha(1.0f);

        itsData = KGFAccessor.GetObject<TTData>();
        itsGuiWorkspaceSelection = KGFAccessor.GetObject<TTGuiWorkspaceSelection>();
        itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        itsLayerArea = KGFAccessor.GetObject<TTGuiLayerArea>();

        itsButtonOK = itsLayerArea.itsButtonOK;
        itsButtonDone = itsLayerArea.itsButtonDone;
        itsButtonNewLayer = itsLayerArea.itsButtonNewLayer;

        // Adds the layer area and its swipe mode switcher to the base class's
        // itsPropagateEventsToOthers list.
        itsPropagateEventsToOthers.Add(itsLayerArea);
        itsPropagateEventsToOthers.Add(itsLayerArea.GetComponent<TTGuiSwipeModeSwitcher>());
    }

    public void SetIsViewport()
    {
    }

    /// <summary>
    /// Keeps the aspect ratio while changing width. For example, a 200x100 card given width 300
    /// becomes 300x150, and the shader gets 2.
    /// </summary>
    public void SetScale(float width)
    {
        var height = itsTransform.sizeDelta.y * width / itsTransform.sizeDelta.x;
        itsTransform.sizeDelta = new Vector2(width, height);

        itsBackground.material.SetFloat("_CardAspectRatio", width / height);
    }

    public void SetTexture(Texture2D theTexture)
    {
        itsTexture = theTexture;
        itsBackground.texture = theTexture;
    }

    public Texture2D GetTexture()
    {
        return itsTexture;
    }

    public void SetLayerID(Guid theLayerID)
    {
        itsLayerID = theLayerID;
    }

    public Guid GetLayerID()
    {
        return itsLayerID;
    }

    public void SetLineColor(Color theColor)
    {
        itsLine.color = theColor;
        itsLine2.color = theColor;
    }

    /// <summary>
    /// After the material is swapped, the texture and aspect ratio are set again on the new
    /// material.
    /// </summary>
    public void SetBackgroundMaterial(Material theMaterial)
    {
        itsBackground.material = theMaterial;
        itsBackground.texture = itsTexture;
        
        itsBackground.material.SetFloat("_CardAspectRatio", itsTransform.sizeDelta.x / itsTransform.sizeDelta.y);
    }

    public void SetIsGroup(bool theIsGroup)
    {
        if (theIsGroup)
        {
            itsLine2.gameObject.SetActive(true);
        }
        else
        {
            itsLine2.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Sets no transparency: below 0.01 the card is deactivated, otherwise it is activated.
    /// </summary>
    public void SetAlpha(float theAlpha)
    {
        if (theAlpha < 0.01f)
        {
            gameObject.SetActive(false);
        }
        else
        {
            gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// The distance stored here makes each move take about a quarter second, whatever its length.
    /// For example, going from 0 to 100 moves at 400 units per second, about 6.7 per frame at 60
    /// fps.
    /// </summary>
    public void SetTargetDepth(float theDepth)
    {
        itsTargetDepth = theDepth;
        itsDifferenceDepth = Mathf.Abs(itsCurrentDepth - itsTargetDepth);
    }

    /// <summary>
    /// Jumps straight to the depth and cancels any running move.
    /// </summary>
    public void SetCurrentDepth(float theDepth)
    {
        IsPositioned = true;

        itsTargetDepth = theDepth;

        itsCurrentDepth = theDepth;

        itsDifferenceDepth = 0;

        SetDepth(itsCurrentDepth);
    }

    /// <summary>
    /// When the current depth already matches, it returns early, so a running move toward another
    /// target keeps going.
    /// </summary>
    public void SetCurrentDepthIfChanged(float theDepth)
    {
        IsPositioned = true;

        // You do not have to waste time doing this again, if they are the same
        if (Mathf.Approximately(itsCurrentDepth, theDepth))
            return;

        itsTargetDepth = theDepth;

        itsCurrentDepth = theDepth;

        itsDifferenceDepth = 0;

        SetDepth(itsCurrentDepth);
    }

    /// <summary>
    /// Compares against the target, not the current depth, so repeated calls with the same target
    /// don't restart the move.
    /// </summary>
    public void SetTargetDepthIfChanged(float theDepth)
    {
        IsPositioned = true;

        // You do not want to waste LOTS of time doing this again
        // if the value has not actually changed.
        if (Mathf.Approximately(itsTargetDepth, theDepth))
            return;

        SetTargetDepth(theDepth);
    }

    void SetDepth(float theDepth)
    {
        Vector2 aPosition = itsTransform.anchoredPosition;
        aPosition.y = theDepth;
        itsTransform.anchoredPosition = aPosition;
    }

    public void SetPosition(Vector2 thePosition)
    {
        itsTransform.anchoredPosition = thePosition;
    }

    /// <summary>
    /// Does nothing unless a move is pending. It snaps to the target once MoveTowards gets
    /// approximately there.
    /// </summary>
    public void UpdateMethod()
    {
        if (itsDifferenceDepth != 0.0f)
        {
            itsCurrentDepth = Mathf.MoveTowards(itsCurrentDepth, itsTargetDepth, itsDifferenceDepth * Time.deltaTime * 4.0f);

            SetDepth(itsCurrentDepth);

            if (Mathf.Approximately(itsCurrentDepth, itsTargetDepth))
            {
                itsCurrentDepth = itsTargetDepth;
                itsDifferenceDepth = 0.0f;
            }
        }
    }
    
    /// <summary>
    /// Restarts the bounce from the start if one is already running.
    /// </summary>
    public void Bounce()
    {
        if (_bounceCoroutine != null)
            StopCoroutine(_bounceCoroutine);
            
        _bounceCoroutine = StartCoroutine(BounceCoroutine());
    }
    
    /// <summary>
    /// Puts the scale back to magnitude 1 and keeps the sign of x, so a mirrored card stays
    /// mirrored.
    /// </summary>
    public void StopBounce()
    {
        if (_bounceCoroutine != null)
        {
            StopCoroutine(_bounceCoroutine);
            _bounceCoroutine = null;
        }
        
        // Reset to original scale while preserving mirroring
        float mirrorSign = Mathf.Sign(transform.localScale.x);
        transform.localScale = new Vector3(mirrorSign, 1f, 1f);
    }
    
    /// <summary>
    /// Runs for 0.8 s. The curve sin(progress*4π)*(1-progress) makes two oscillations that fade out
    /// linearly. At progress 0.125 it equals 0.875, so x and y scale to 1.13125 while z stays
    /// unchanged.
    /// </summary>
    private IEnumerator BounceCoroutine()
    {
        float duration = 0.8f;
        float elapsed = 0f;
        
        float mirrorSign = Mathf.Sign(transform.localScale.x);
        Vector3 originalScale = new Vector3(mirrorSign, 1f, 1f);
        Vector3 punchAmount = new Vector3(0.15f * mirrorSign, 0.15f, 0f);
        
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float progress = elapsed / duration;
            
            float punchCurve = Mathf.Sin(progress * Mathf.PI * 4) * (1f - progress);
            Vector3 scaleOffset = originalScale + (punchAmount * punchCurve);
            transform.localScale = scaleOffset;
            
            yield return null;
        }
        
        transform.localScale = originalScale;
        _bounceCoroutine = null;
    }

    /// <summary>
    /// Ignores the tap if any pointer is still on the OK, Done or New Layer buttons, or on the
    /// workspace selection.
    /// </summary>
    public override void OnTap(PointerEventData theData)
    {
        base.OnTap(theData);

        if (itsButtonOK.GetPointerCount() != 0)
            return;

        if (itsButtonDone.GetPointerCount() != 0)
            return;

        if (itsButtonNewLayer.GetPointerCount() != 0)
            return;

        if (itsGuiWorkspaceSelection.GetPointerCount() != 0)
            return;

        var aNode = itsSceneGraph.GetSceneGraphNode(itsLayerID);
        // Selection works on the root node, so tapping any layer of a group acts on the whole
        // tree.
        var aNodeRoot = itsSceneGraph.GetRootNode(aNode);

        // What selection mode are we in, if not in selection mode then select layer
        // otherwise add layer to layers in the selection

        if (!itsData.GetSelectActive())
        {
            itsSceneGraph.DeselectNodesSelected();
            itsSceneGraph.SetTreeSelected(aNodeRoot, true);
        }
        else
        {
            var aSelectedNodes = itsSceneGraph.GetSceneGraphNodesSelected();

            // Does it contain the currently selected node
            if (aSelectedNodes.Contains(aNodeRoot))
            {
                // Remove
                itsSceneGraph.SetTreeSelected(aNodeRoot, false);
            }
            else
            {
                // Add
                itsSceneGraph.SetTreeSelected(aNodeRoot, true);
            }
        }

        // Sets the layer area's itsLockTap after every tap that gets past the pointer checks.
        itsLayerArea.itsLockTap = true;
    }
}
