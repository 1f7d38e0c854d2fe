/*
 * Row button in the deck list for one TTDeck given through SetDeck, with a More button that
 * reveals Trash and Rename sub-buttons. Pressing More expands this row and collapses every other
 * row under the same parent. Rename opens the shared IInputPanel and, when input finishes, makes
 * the name unique, renames the deck through TTFileIO, saves it and refreshes the decks menu. Trash
 * closes the decks menu, locks the inspector and dropdowns, and asks a yes/no question; both
 * answers unlock and reopen the menu, but only yes destroys the deck. The deck whose ID is
 * TTDeckList.itsMyDeckID gets no sub-buttons.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using Photon.Pun;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;


public class TTGuiButtonDeckMenuEntry : TTGuiButton {
    private ISpriteManager itsSpriteManager;
    private TTGuiMenuManager itsMenuManager;
    public TTGuiButton itsButtonMore;
    public TTGuiButton itsButtonTrash;
    public TTGuiButton itsButtonRename;
    private TTDeck itsDeck;
    private IGuiRoot itsTTGui;
    private IInputPanel itsPanelDeckRename;
    public bool itsShowSubbuttons = true;

    public override void OnBeforeGuiStart() {
        // Handlers are attached before the base start, and Trash and Rename start hidden, so each
        // row begins collapsed.
        itsButtonTrash.gameObject.SetActive(false);
        itsButtonTrash.EventReleased += HandleButtonTrashReleased;
        itsButtonRename.gameObject.SetActive(false);
        itsButtonRename.EventReleased += HandleButtonRenameReleased;
        itsButtonMore.EventReleased += HandleButtonMoreReleased;
        base.OnBeforeGuiStart();
    }

    public override void OnGuiStarted() {
        base.OnGuiStarted();
        if(!itsShowSubbuttons) {
            itsButtonMore.gameObject.SetActive(false);
            itsButtonTrash.gameObject.SetActive(false);
            itsButtonRename.gameObject.SetActive(false);
        }
        // The services are resolved only here, so the Rename and Trash handlers rely on the GUI
        // having started.
        itsSpriteManager = Locator.Resolve<ISpriteManager>();
        itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
        itsTTGui = Locator.Resolve<IGuiRoot>();
    }

    private void HandleEventPanelDeckRenameFinishedInput(String theText) {
        // Unsubscribing first means one panel session renames at most once; placeholder, empty or
        // unchanged text then ends without any change.
        itsPanelDeckRename.EventFinishedInput-=HandleEventPanelDeckRenameFinishedInput;
        bool aTextIsPlaceholder = theText == itsPanelDeckRename.GetPlaceholderText();
        bool aTextIsEmpty = theText == "";
        bool aTextIsUnchanged = theText == itsDeck.itsName;
        if(aTextIsPlaceholder || aTextIsEmpty || aTextIsUnchanged) {
            return;
        }
        TTDeckList aDeckList = KGFAccessor.GetObject<TTDeckList>();
        string aName = aDeckList.GenerateUniqueName(theText, itsDeck);
        // When the unique name differs from the typed one, the user is told after the rename that
        // the name already existed.
        bool aNameChanged = aName != theText;
        TTFileIO aTTFileIO = KGFAccessor.GetObject<TTFileIO>();
        // If the rename fails, the deck keeps its old name, nothing is saved, and a delayed
        // message is queued.
        if(!aTTFileIO.RenameDeck(itsDeck, aName)) {
            IMessageSystem aMessageSystem = Locator.Resolve<IMessageSystem>();
            if(aMessageSystem != null) {
                aMessageSystem.AddMessageDelayed("MSG_DeckRenameFailed", 1f);
            }
            return;
        }
        // The in-memory name and the saved data change only after the rename succeeded.
        itsDeck.SetName(aName);
        aTTFileIO.SaveDeckData(itsDeck);
        if(aNameChanged) {
            IMessageSystem aMessageSystem = Locator.Resolve<IMessageSystem>();
            if(aMessageSystem != null) {
                aMessageSystem.AddMessageDelayed("MSG_DeckNameExists", 1f);
            }
        }
        TTGuiMenuDecks aMenu = KGFAccessor.GetObject<TTGuiMenuDecks>();
        aMenu.RefreshButtons(aDeckList.GetDecks(), itsDeck);
    }

    private void HandleButtonMoreReleased(TTGuiButton theButton, PointerEventData theData) {
        // GetComponentsInChildren also finds nested rows under the parent; exactly this row
        // expands and all others collapse.
        TTGuiButtonDeckMenuEntry[] aEntries = transform.parent.GetComponentsInChildren<TTGuiButtonDeckMenuEntry>();
        for(int i = 0; i < aEntries.Length; i++) {
            TTGuiButtonDeckMenuEntry anEntry = aEntries[i];
            if(anEntry == this) {
                anEntry.ExpandSubButtons(true);
            } else {
                anEntry.ExpandSubButtons(false);
            }
        }
    }

    public void HandleButtonRenameReleased(TTGuiButton theButton, PointerEventData theData) {
        // The panel is resolved on each press, and the current deck name is passed to Open.
        itsPanelDeckRename = Locator.Resolve<IInputPanel>();
        itsPanelDeckRename.EventFinishedInput+=HandleEventPanelDeckRenameFinishedInput;
        itsPanelDeckRename.EventCanceledInput+=HandleEventRenameCanceled;
        itsPanelDeckRename.Open(itsSpriteManager.GetSpriteDeck(), itsDeck.GetName(), "M_EnterDeckName", "M_EnterDeckName", false);
    }

    private void HandleEventRenameCanceled() {
        // Only the finished-input handler is removed here.
        itsPanelDeckRename = Locator.Resolve<IInputPanel>();
        itsPanelDeckRename.EventFinishedInput-=HandleEventPanelDeckRenameFinishedInput;
    }

    public void ExpandSubButtons(bool theExpand) {
        // With sub-buttons disabled, all three stay hidden whatever theExpand is.
        if(!itsShowSubbuttons) {
            itsButtonMore.gameObject.SetActive(false);
            itsButtonTrash.gameObject.SetActive(false);
            itsButtonRename.gameObject.SetActive(false);
            return;
        }
        if(theExpand) {
            itsButtonMore.gameObject.SetActive(false);
            itsButtonTrash.gameObject.SetActive(true);
            itsButtonRename.gameObject.SetActive(true);
        } else {
            itsButtonMore.gameObject.SetActive(true);
            itsButtonTrash.gameObject.SetActive(false);
            itsButtonRename.gameObject.SetActive(false);
        }
    }

    private void HandleButtonTrashReleased(TTGuiButton theButton, PointerEventData theData) {
        itsMenuManager.OpenMenuDecks(false);
        itsTTGui.ActivatePanelLockInspectorAndDropdowns(true);
       
        // This is asynchronous, so it may not get a value back right away. Defaulting it to "".
        string localizedString = "";
        var operation = LocalizationSettings.StringDatabase.GetLocalizedStringAsync(
                tableReference: "General Localization Table",
                tableEntryReference: "M_DeleteDeck"
            );
        // If the lookup has not finished, the question is built and opened once the result arrives.
        if(operation.IsDone) {
            localizedString = operation.Result;
        } else {
            // When the lookup is still pending, the callback formats and opens the question
            // itself, and the return stops it from also opening with an empty text; the menu is
            // already closed and the lock active in the meantime.
            operation.Completed += (op) => {
                localizedString = op.Result;
                string aLateText = string.Format(localizedString, "<color=#ffffff><b>" + itsDeck.GetName() + "</b></color>");
                itsMenuManager.GetPanelMenuYesNo().ForceMenuClose = false;
                itsMenuManager.OpenMenuYesNo(true, aLateText, HandleEventDeleteDeck, HandleEventDoNotDeleteDeck, false);
            };
            return;
        }
        string aDeckNameBold = "<color=#ffffff><b>" + itsDeck.GetName() + "</b></color>"; // Bold deck name, inserted at {0} of the M_DeleteDeck entry in the Localization Table.
        string aText = string.Format(localizedString, aDeckNameBold);
        itsMenuManager.GetPanelMenuYesNo().ForceMenuClose = false;
        itsMenuManager.OpenMenuYesNo(true, aText, HandleEventDeleteDeck, HandleEventDoNotDeleteDeck, false);
    }

    private void HandleEventDeleteDeck() {
        // Only the yes answer destroys the deck; both answers unlock and reopen the decks menu.
        itsDeck.Destroy();
        itsTTGui.ActivatePanelLockInspectorAndDropdowns(false);
        itsMenuManager.OpenMenuDecks(true);
    }

    private void HandleEventDoNotDeleteDeck() {
        itsTTGui.ActivatePanelLockInspectorAndDropdowns(false);
        itsMenuManager.OpenMenuDecks(true);
    }

    public void SetDeck(TTDeck theDeck) {
        itsDeck = theDeck;
        // Clearing itsShowSubbuttons makes later ExpandSubButtons calls keep all three sub-buttons
        // hidden for this deck.
        if(theDeck.itsID == TTDeckList.itsMyDeckID) {
            itsShowSubbuttons = false;
            itsButtonMore.gameObject.SetActive(false);
            itsButtonTrash.gameObject.SetActive(false);
            itsButtonRename.gameObject.SetActive(false);
        }

        // The name is compared literally with "My Deck" and shown as the M_MyDeck translation; a
        // pending lookup first leaves the label empty, then the callback fills it in.
        if(itsDeck.GetName()== "My Deck") {
            // This is asynchronous, so it may not get a value back right away. Defaulting it to "".
            string localizedText = "";
            var operation = LocalizationSettings.StringDatabase.GetLocalizedStringAsync(
                    tableReference: "General Localization Table",
                    tableEntryReference: "M_MyDeck"
                );
            if(operation.IsDone) {
                localizedText = operation.Result;
            } else {
                operation.Completed += (op) => {
                    localizedText = op.Result;
                    if(itsLabel != null) {
                        itsLabel.text = localizedText;
                    }
                };
            }
            itsLabel.text = localizedText;
        } else {
            itsLabel.text = itsDeck.GetName();
        }

        if (itsLabel != null) {
            // Best fit is turned off, so the size is fixed from TTMenuScale.Body, rounded; for
            // example 27.6 becomes 28.
            itsLabel.resizeTextForBestFit = false;
            int newSize = Mathf.RoundToInt(TTMenuScale.Body);
            itsLabel.fontSize = newSize;
        }
    }

    public TTDeck GetDeck() {
        return itsDeck;
    }
}
