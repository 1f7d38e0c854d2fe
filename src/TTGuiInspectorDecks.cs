/*
 * Handles the insert, share and delete buttons for the deck items selected in TTGuiDeckItems. It
 * shows its own GameObject only while at least one item is selected.
 */
using UnityEngine;
using UnityEngine.EventSystems;


public class TTGuiInspectorDecks : TTGuiControl
{
  private TTData itsData;
  private TTGuiDeckItems itsGuiDeckItems;
  private TTGuiMenuManager itsPanelTop;

  public TTGuiButton itsButtonInsert;
  public TTGuiButton itsButtonShare;
  public TTGuiButton itsButtonDelete;

  public override void OnGuiStarted()
  {
    base.OnGuiStarted();

    itsData = KGFAccessor.GetObject<TTData>();
    itsData.EventChangeDeckItems += HandleEventDeckItemsChanged;

    itsGuiDeckItems = KGFAccessor.GetObject<TTGuiDeckItems>();
    itsPanelTop = KGFAccessor.GetObject<TTGuiMenuManager>();

    itsButtonInsert.EventTap += HandleEventButtonInsert;
    itsButtonShare.EventTap += HandleEventButtonShare;
    itsButtonDelete.EventTap += HandleEventButtonDelete;
  }

  /// <summary>
  /// Only the itsData subscription is removed; the button subscriptions stay.
  /// </summary>
  private void OnDestroy()
  {
    if (itsData != null)
    {
      itsData.EventChangeDeckItems -= HandleEventDeckItemsChanged;
    }
  }

  private void HandleEventButtonInsert(object theObject, PointerEventData theData)
  {
    itsGuiDeckItems.LoadSelectedDeckItems();
  }

  private void HandleEventButtonShare(object theObject, PointerEventData theData)
  {
    // No-op when no peer to share with: just surface a quick message and skip the open.
    if (!TTMenuActionBootstrap.HasShareablePeers())
    {
      string label = LocalizationManager.GetLocalizedString("A_ShareWith_B");
      if (string.IsNullOrEmpty(label))
      {
        label = "No one here to share with.";
      }
      label = System.Text.RegularExpressions.Regex.Replace(label, @"\s+", " ").Trim();
      TTGuiMessageSystem.AddMessageStatic(
        new TTGuiMessage { itsMessage = label, itsSkipLocalization = true }, false, "");
      return;
    }

    RectTransform theAnchor = (itsButtonShare != null)
      ? itsButtonShare.GetComponent<RectTransform>()
      : null;
    // The share menu is anchored to the share button when it has a RectTransform; otherwise the
    // other overload is used.
    if (theAnchor != null)
    {
      itsPanelTop.OpenMenuGenerated("share-deck-item", theAnchor);
    }
    else
    {
      itsPanelTop.OpenMenuGenerated("share-deck-item", true);
    }
  }

  private void HandleEventButtonDelete(object theObject, PointerEventData theData)
  {
    itsGuiDeckItems.DeleteSelectedDeckItems();
  }

  private void HandleEventDeckItemsChanged()
  {
    // Runs on every change of deck items and hides the whole inspector when the selection is
    // empty.
    gameObject.SetActive(itsGuiDeckItems.GetDeckItemsSelected().Count > 0);
  }
}
