/*
 * Shows the skin picker as a scrolling list. RefreshButtons destroys the previous entries and
 * clones itsButtonTemplate once per skin into the scroll content. Every clone and the fixed
 * default entry go into one TTGuiToggleGroup. ResizeMenu then sizes the menu, viewport and content
 * from the entry count, capped at itsMaxEntries visible rows. Releasing an entry calls SetSelected
 * on its skin; adding and closing are reported through EventCreateSkin and EventClosed. Opening
 * and closing also toggle TTGUI's inspector and dropdown lock.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Tortavel;

public class TTGuiMenuSkins : TTGuiControl
{
	public System.Action EventClosed;
	public System.Action EventCreateSkin;

	public TTGuiButton itsButtonAddSkin;
	public TTGuiButtonSkinMenuEntry itsButtonDefault;

	public RectTransform itsRectTransformMenu;
	public RectTransform itsRectTransformButtonTrash;
	public RectTransform itsRectTransformFooter;

	private TTGuiToggleGroup itsToggleGroup;

	public TTGuiButtonSkinMenuEntry itsButtonTemplate;
	public RectTransform itsRectTransformScrollview;
	public RectTransform itsRectTransformScrollviewContent;

	public TTGuiScrollRect itsScrollRect;
	public Scrollbar itsScrollbar;

	/// <summary>
	/// Rows visible before the list scrolls; the default entry counts as one row.
	/// </summary>
	public int itsMaxEntries = 3;

	/// <summary>
	/// Holds only the generated clones; itsButtonDefault is never destroyed here.
	/// </summary>
	List<TTGuiButtonSkinMenuEntry> itsButtons = new List<TTGuiButtonSkinMenuEntry>();

	private TTGUI itsTTGui;

	public override void StartInternal()
	{
		base.StartInternal();

		itsButtonDefault.EventReleased += HandleEventButtonSkinReleased;
		itsButtonAddSkin.EventReleased += HandleEventButtonAddSkinReleased;

		itsTTGui = KGFAccessor.GetObject<TTGUI>();
	}

	public void RefreshButtons(List<TTGuiSkin> theListOfSkins, TTGuiSkin theSelectedSkin)
	{
		// Old clones are destroyed first so repeated refreshes don't stack entries.
		foreach (TTGuiButtonSkinMenuEntry oldButton in itsButtons)
		{
			Destroy(oldButton.gameObject);
		}
		itsButtons.Clear();

		// The toggle group is cleared and refilled on every refresh, so removed skins leave no
		// stale members.
		this.itsToggleGroup = GetComponent<TTGuiToggleGroup>();
		this.itsToggleGroup.ClearButtons();

		float removeButtonHeight = itsRectTransformButtonTrash.sizeDelta.y;
		float buttonHeight = this.itsButtonTemplate.GetComponent<RectTransform>().sizeDelta.y;
		float buttonWidth = this.itsButtonTemplate.GetComponent<RectTransform>().sizeDelta.x;

		int index = 0;
		foreach (TTGuiSkin theSkin in theListOfSkins)
		{
			TTGuiButtonSkinMenuEntry button = Instantiate(itsButtonTemplate);
			button.StartInternal();
			button.gameObject.SetActive(true);

			button.SetScrollRect(itsScrollRect);
			button.SetSkin(theSkin);

			if (theSkin == theSelectedSkin)
			{
				button.SetToggled(true);
			}

			button.EventReleased += HandleEventButtonSkinReleased;

			RectTransform rectTransform = button.gameObject.GetComponent<RectTransform>();

			rectTransform.SetParent(itsRectTransformScrollviewContent, false);

			// Entries stack upward above a strip the trash button's height. Example: trash height
			// 40 and row height 100 give the third skin (index 2) a bottom inset of 40 + 200 = 240
			// and height 100.
			rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, removeButtonHeight + buttonHeight * index, buttonHeight);
			rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, buttonWidth);

			// Scale and local z are reset after reparenting into the content.
			KGFUtility.SetScaleRecursively(rectTransform, Vector3.one);
			KGFUtility.SetLPZ(rectTransform, 0);

			itsButtons.Add(button);
			this.itsToggleGroup.AddButton(button);

			index++;
		}

		itsButtonDefault.SetScrollRect(itsScrollRect);
		itsToggleGroup.AddButton(itsButtonDefault);
		// If no entry's skin equals theSelectedSkin, nothing starts toggled.
		if (itsButtonDefault.GetSkin() == theSelectedSkin)
		{
			itsButtonDefault.SetToggled(true);
		}

		// The +1 counts the default entry. Example: with itsMaxEntries 3, three skins give 4 rows
		// and the scrollbar shows; two skins give 3 rows and it hides.
		if (theListOfSkins.Count + 1 > itsMaxEntries)
		{
			itsScrollbar.gameObject.SetActive(true);
		}
		else
		{
			itsScrollbar.gameObject.SetActive(false);
		}

		ResizeMenu(index);
	}

	public void ScrollToTop()
	{
		this.itsScrollRect.verticalNormalizedPosition = 1.0f;

		// Starts renaming the last generated clone as if its rename button were released; needs at
		// least one clone in itsButtons.
		TTGuiButtonSkinMenuEntry button = this.itsButtons[this.itsButtons.Count - 1];
		button.HandleButtonRenameReleased(null, null);
	}

	public void SetSkinDefault(TTGuiSkin theSkinDefault)
	{
		itsButtonDefault.SetSkin(theSkinDefault);
	}

	public void OpenMenu(List<TTGuiSkin> theListOfSkins, TTGuiSkin theSelectedSkin)
	{
		OpenMenu(true, itsRectTransformMenu);
		RefreshButtons(theListOfSkins, theSelectedSkin);
	}

	/// <summary>
	/// Visible rows are the clones plus the default entry, capped at itsMaxEntries. Example: max 3
	/// with 1 skin gives maxCount 2, so the viewport and content are both 2 rows. With 5 skins,
	/// maxCount is 3: the viewport shows 3 rows of a 6-row content.
	/// </summary>
	private void ResizeMenu(int theNumberOfButtons)
	{
		float footerHeight = itsRectTransformFooter.sizeDelta.y;
		float buttonHeight = this.itsButtonTemplate.GetComponent<RectTransform>().sizeDelta.y;

		float headerHeight = 128;
		int maxCount = itsMaxEntries;
		if (theNumberOfButtons + 1 < itsMaxEntries)
		{
			maxCount = theNumberOfButtons + 1;
		}
		float menuHeight = footerHeight + headerHeight + maxCount * buttonHeight;
		itsRectTransformMenu.sizeDelta = new Vector2(itsRectTransformMenu.sizeDelta.x, menuHeight);

		itsRectTransformScrollview.sizeDelta = new Vector2(itsRectTransformScrollview.sizeDelta.x, maxCount * buttonHeight);
		itsRectTransformScrollviewContent.sizeDelta = new Vector2(itsRectTransformScrollviewContent.sizeDelta.x, (theNumberOfButtons + 1) * buttonHeight);
	}

	public void CloseMenu(bool theSendEvent = true)
	{
		OpenMenu(false, itsRectTransformMenu);

		// Passing false closes without notifying EventClosed listeners.
		if (theSendEvent && EventClosed != null)
		{
			EventClosed();
		}
	}

	private void OpenMenu(bool theOpen, RectTransform theRectTransformMenu)
	{
		itsTTGui.ActivatePanelLockInspectorAndDropdowns(theOpen);

		gameObject.SetActive(theOpen);

		return;
	}

	/// Handlers

	private void HandleEventButtonSkinReleased(TTGuiButton theButton, PointerEventData theData)
	{
		// The cast relies on every registered sender being a TTGuiButtonSkinMenuEntry, as the
		// default entry and the clones are.
		TTGuiSkin theSkin = (theButton as TTGuiButtonSkinMenuEntry).GetSkin();
		theSkin.SetSelected();
	}

	private void HandleEventButtonAddSkinReleased(TTGuiButton theButton, PointerEventData theData)
	{
		if (EventCreateSkin != null)
		{
			EventCreateSkin();
		}
	}
}
