/*
 * Keeps the in-memory list of decks and their deck items, with the player's own deck held apart,
 * and mirrors changes to disk through TTFileIO. Decks and items are kept sorted ascending by their
 * order value. Handlers hooked onto each deck and item route their destroy, select and set-main
 * actions back here. Capturing turns selected scene-graph root nodes into deck items in several
 * steps: it takes a snapshot texture, stores the node state, serializes a scene doc with blob
 * cleanup, and then writes the deck data. Selecting an item loads its commands back, from a v3
 * scene doc or from legacy bytes, and hands them out through EventLoadCommands. Initialize must
 * run before anything that touches the data store, scene graph, snapshots or files, and
 * SetSaveData must run before any deck is selected.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.IO;

public class TTDeckList : KGFObject, IInitializable
{
   public static string itsMyDeckID = "a7jsl6523akj0981vb12";

   /// <summary>
   /// The player's own deck, held apart from itsDecks. GetSelectedDeck, GetDeckWithID and
   /// AddDeckItemToSelectedDeck check it or fall back to it, and CreateDeckItem skips empty layers
   /// and viewports only when it is the target.
   /// </summary>
   private TTDeck itsMyDeck;

   public Action EventDecksChanged;
   /// <summary>
   /// Raised with true when an item is removed, and with false when items are added or the main
   /// item changes.
   /// </summary>
   public Action<bool> EventDecksItemsChanged;
   public Action EventDeckSelectionChanged;

   /// <summary>
   /// Carries the root command id, the loaded commands, and the world position and load type passed
   /// into HandleDeckItemSelect.
   /// </summary>
   public Action<Guid, List<TTDrawCommandBase>, Vector2, TTDataStore.eLoadType> EventLoadCommands;

   private TTDeckListSaveData itsSaveData;
   /// <summary>
   /// Re-sorted ascending by GetOrder after every non-batch add, so lower order values come first.
   /// </summary>
   private List<TTDeck> itsDecks = new();
   public TTDataStore itsDataStore;

   private TTSceneGraph itsSceneGraph;
   private ISnapshotManager itsSnapshotManager;
   private ISpriteManager itsSpriteManager;
   private TTDeckConverter itsDeckConverter;
   private TTFileIO itsFileIO;

   // KGF: legacies
   public List<TTDeck> GetDecks()
   {
      return itsDecks;
   }

   /// <summary>
   /// Fills the collaborator fields that almost every other method dereferences, so it must run
   /// first.
   /// </summary>
   public void Initialize()
   {
      itsDataStore = KGFAccessor.GetObject<TTDataStore>();
      itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();

      itsSnapshotManager = Locator.Resolve<ISnapshotManager>();
      itsSpriteManager = Locator.Resolve<ISpriteManager>();
      itsFileIO = KGFAccessor.GetObject<TTFileIO>();
   }

   public TTDeck GetMyDeck()
   {
      return itsMyDeck;
   }

   public void SetMyDeck(TTDeck theDeck)
   {
      itsMyDeck = theDeck;
      // Only the select handler is hooked for this deck, so it has no destroy routing through
      // HandleDeckDestroy.
      itsMyDeck.ActionSelect += HandleDeckSelect;
   }

   public TTDeckListSaveData GetSaveData()
   {
      return itsSaveData;
   }

   public void SetSaveData(TTDeckListSaveData theSaveData)
   {
      itsSaveData = theSaveData;
   }

   /// <summary>
   /// Stores the current scene selection as new items of the player's own deck, with that deck's
   /// filtering of empty layers and viewports.
   /// </summary>
   public void TrashSelectedWorkspaceItems()
   {
      CreateDeckItem(itsMyDeck);
   }

   public void AddDeck(TTDeck theDeck)
   {
      // Routes the deck's destroy and select requests into DestroyDeck and HandleDeckSelect.
      theDeck.ActionDestroy += HandleDeckDestroy;
      theDeck.ActionSelect += HandleDeckSelect;

      itsDecks.Add(theDeck);
      itsDecks.Sort(CompareDecks);

      EventDecksChanged?.Invoke();
   }

   /// <summary>
   /// Same as AddDeck but without the sort and the change event. Call FinishBatchAddDecks once
   /// after the last deck, so the list is sorted and listeners are notified a single time.
   /// </summary>
   public void AddDeckBatch(TTDeck theDeck)
   {
      theDeck.ActionDestroy += HandleDeckDestroy;
      theDeck.ActionSelect += HandleDeckSelect;
      itsDecks.Add(theDeck);
   }

   public void FinishBatchAddDecks()
   {
      itsDecks.Sort(CompareDecks);
      EventDecksChanged?.Invoke();
   }

   /// <summary>
   /// Attaches an already-loaded item to a deck: sets its texture, routes its actions here and
   /// re-sorts the deck's items. Nothing is written to disk.
   /// </summary>
   public void InitDeckItem(TTDeck theDeck, TTDeckItem theDeckItem, Texture2D theTexture)
   {
      theDeckItem.SetTexture(theTexture);
      theDeckItem.ActionDestroy += HandleDestroyDeckItem;
      theDeckItem.ActionSelect += HandleDeckItemSelect;
      theDeckItem.ActionSetMain += HandleDeckItemSetMain;
      theDeckItem.SetDeck(theDeck);

      theDeck.GetDeckItems().Add(theDeckItem);
      theDeck.GetDeckItems().Sort(CompareDeckItems);
   }

   /// <summary>
   /// Batch form of InitDeckItem without the sort. FinishBatchInitDeckItems must follow for each
   /// deck touched.
   /// </summary>
   public void InitDeckItemBatch(TTDeck theDeck, TTDeckItem theDeckItem, Texture2D theTexture)
   {
      theDeckItem.SetTexture(theTexture);
      theDeckItem.ActionDestroy += HandleDestroyDeckItem;
      theDeckItem.ActionSelect += HandleDeckItemSelect;
      theDeckItem.ActionSetMain += HandleDeckItemSetMain;
      theDeckItem.SetDeck(theDeck);

      theDeck.GetDeckItems().Add(theDeckItem);
   }

   public void FinishBatchInitDeckItems(TTDeck theDeck)
   {
      theDeck.GetDeckItems().Sort(CompareDeckItems);
   }

   /// <summary>
   /// Ascending by order, e.g. orders 3, -2 and 0 sort as -2, 0, 3.
   /// </summary>
   private int CompareDecks(TTDeck theDeck1, TTDeck theDeck2)
   {
      return theDeck1.GetOrder().CompareTo(theDeck2.GetOrder());
   }
   private int CompareDeckItems(TTDeckItem theDeckItem1, TTDeckItem theDeckItem2)
   {
      return theDeckItem1.GetOrder().CompareTo(theDeckItem2.GetOrder());
   }

   /// <summary>
   /// Returns the smallest order among decks other than my deck, never above 0 because the scan
   /// starts at 0. For example, orders 2 and 5 give 0, while orders 0, -1 and -3 give -3.
   /// </summary>
   private int GetLowestDeckOrder()
   {
      int lowestOrder = 0;
      foreach (TTDeck deck in itsDecks)
      {
         if (deck.IsMyDeck == false && deck.GetOrder() < lowestOrder)
         {
            lowestOrder = deck.GetOrder();
         }
      }
      return lowestOrder;
   }

   private void RemoveDeck(TTDeck theDeck)
   {
      bool lWasSelected = theDeck.GetSelected();
      int lIndex = itsDecks.IndexOf(theDeck);
      itsDecks.Remove(theDeck);

      if (!lWasSelected)
         return;

      // Selection passes to the deck that slid into the removed slot, else to the new last deck,
      // else to my deck. With decks A, B, C, removing a selected B selects C, removing a selected
      // C selects B, and removing the only deck selects my deck.
      TTDeck lNewSelection = null;
      if (lIndex >= 0 && lIndex < itsDecks.Count)
         lNewSelection = itsDecks[lIndex];
      else if (itsDecks.Count > 0)
         lNewSelection = itsDecks[itsDecks.Count - 1];

      if (lNewSelection == null)
         lNewSelection = itsMyDeck;

      lNewSelection.SetSelected();
   }

   /// <summary>
   /// theDestroying is true when the whole deck is being torn down. It skips main-item reassignment
   /// because the remaining items are about to go too.
   /// </summary>
   private void RemoveDeckItem(TTDeckItem theDeckItem, TTDeck theDeck, bool theDestroying)
   {
      theDeck.GetDeckItems().Remove(theDeckItem);

      // Keeps one main item in the deck. A lone survivor becomes main, and when several remain
      // with none marked main, the first, lowest-order item is promoted.
      if (theDestroying == false)
      {
         List<TTDeckItem> lItems = theDeck.GetDeckItems();
         if (lItems.Count == 1)
         {
            lItems[0].SetMain(true);
         }
         else if (lItems.Count > 1)
         {
            bool lHasMain = false;
            foreach (TTDeckItem lItem in lItems)
            {
               if (lItem.GetIsMain())
                  lHasMain = true;
            }

            if (lHasMain == false)
               lItems[0].SetMain(true);
         }
      }

      EventDecksItemsChanged?.Invoke(true);
   }

   public void ClearDecks()
   {
      itsDecks.Clear();
   }

   /// <summary>
   /// Persists every cached deck's deck data to disk.
   /// Only rewrites the deck data, not the per-item command files.
   /// </summary>
   public void SaveDecksToFiles()
   {
      foreach (TTDeck lDeck in itsDecks)
         itsFileIO.SaveDeckData(lDeck);
   }

   /// <summary>
   /// Names compare case-insensitively against every deck except theExcludeDeck, so a deck being
   /// renamed can keep its own name. With "Deck" and "deck (2)" present, "Deck" yields "Deck (3)".
   /// </summary>
   public string GenerateUniqueName(string theBaseName, TTDeck theExcludeDeck = null)
   {
      if (!IsNameTaken(theBaseName, theExcludeDeck))
         return theBaseName;

      for (int i = 2; i < 10000; i++)
      {
         string lCandidate = theBaseName + " (" + i + ")";
         if (!IsNameTaken(lCandidate, theExcludeDeck))
            return lCandidate;
      }

      // Reached only after suffixes 2 through 9999 are all taken. The suffix is then the first six
      // hex characters of a new Guid.
      string lFallback = theBaseName + " (" + Guid.NewGuid().ToString("N").Substring(0, 6) + ")";
      return lFallback;
   }

   private bool IsNameTaken(string theName, TTDeck theExcludeDeck)
   {
      foreach (TTDeck lDeck in itsDecks)
      {
         if (ReferenceEquals(lDeck, theExcludeDeck))
            continue;
         if (string.Equals(lDeck.GetName(), theName, StringComparison.OrdinalIgnoreCase))
            return true;
      }
      return false;
   }

   /// <summary>
   /// An empty guiID gets a fresh Guid string. A negative order places the deck one below
   /// GetLowestDeckOrder, e.g. -4 when the lowest is -3, so it sorts first. The deck is then added,
   /// all deck data is saved, and the deck is selected, which also persists it as last selected.
   /// </summary>
   public TTDeck CreateDeck(string theName, int order = -1, string guiID = "")
   {
      TTDeck lNewDeck = new TTDeck();

      if (guiID != "")
      {
         lNewDeck.itsID = guiID;
      }
      else
      {
         lNewDeck.itsID = GetGUID();
      }

      lNewDeck.itsName = theName;
      if (order >= 0)
      {
         lNewDeck.SetOrder(order);
      }
      else
      {
         int lOrder = GetLowestDeckOrder();
         lNewDeck.SetOrder(lOrder - 1);

      }
      AddDeck(lNewDeck);
      SaveDecksToFiles();
      lNewDeck.SetSelected();

      return lNewDeck;
   }

   /// <summary>
   /// Each selected scene-graph root node becomes one item of theDeck. The returned array is sized
   /// to the selection and holds each new item id at its node's selection index. Entries skipped
   /// for my deck stay null, and all entries stay null when theDeck is null.
   /// </summary>
   public string[] CreateDeckItem(TTDeck theDeck)
   {
      List<TTSceneGraphNode> lSelectedRootNodes = itsSceneGraph.GetSceneGraphRootNodesSelected();
      string[] lDeckItemIDs = new string[lSelectedRootNodes.Count];
      for (int j = 0; j < lSelectedRootNodes.Count; j++)
      {
         TTSceneGraphLayer lLayer = lSelectedRootNodes[j] as TTSceneGraphLayer;
         if (theDeck == itsMyDeck)
         {
            // KGF: don't save an empty layer.
            if (lLayer != null && lLayer.GetHasContent() == false)
               continue;

            if (lSelectedRootNodes[j] is TTSceneGraphViewport)
               continue;
         }

         // Refreshes the node's snapshot before the textures below are read.
         itsSnapshotManager.UpdateSnapshotForNode(lSelectedRootNodes[j].GetID());

         // KGF: Invisible selected nodes: edge case we need to substitute the identification bound texture. Bassed on alpha threshold.
         Texture2D aScreenshot;
         bool aIsIdentBoundTex;
         // A node with global alpha under 0.1 would give a near-blank colour snapshot, so the
         // identification texture is tried first, with the colour snapshot as the fallback when
         // that comes back null. aIsIdentBoundTex records which of the two is held.
         if (lSelectedRootNodes[j].GetAlphaGlobal() < 0.1f)
         {
            aScreenshot = itsSnapshotManager.CaptureIdentificationTexture(lSelectedRootNodes[j].GetID());

            aIsIdentBoundTex = aScreenshot != null;
            if (aScreenshot == null)
            {
               aScreenshot = itsSnapshotManager.GetSnapshotColorsReal(lSelectedRootNodes[j].GetID());
            }
         }
         else
         {
            aScreenshot = itsSnapshotManager.GetSnapshotColorsReal(lSelectedRootNodes[j].GetID());
            aIsIdentBoundTex = false;
         }

         if (aScreenshot == null)
         {
            Debug.LogError("aScreenshot: is null!");
         }

         Guid aCommandID = lSelectedRootNodes[j].GetID();
         // Collects the node's draw commands, then lets the data store add their dependencies into
         // the same list.
         List<TTDrawCommandBase> lDrawCommands = itsDataStore.GetNodeDrawCommands(aCommandID);
         itsDataStore.GetLayerDrawCommandsDependencies(lDrawCommands);

         TTDeck lDestinationDeck = theDeck;
         if (lDestinationDeck != null)
         {
            // Serialize exactly the node being screenshotted — its Guid, its drawing command
            // dependencies, and its node state.
            itsDataStore.StoreCurrentNodeStates(lDrawCommands);

            // If any layers flagged as corrupt during this save, surface it loudly in the
            // console instead of silently discovering a defective deck item later.
            var lCorruptInfo = itsDataStore.GetLastCorruptLayers();
            // The save is not aborted for corrupt layers; each one is logged, followed by a count.
            if (lCorruptInfo.Count > 0)
            {
               foreach (var lPair in lCorruptInfo)
                  Debug.LogWarning(string.Format("[DeckSave] Layer {0} may have incomplete data: {1}", lPair.Item1, lPair.Item2));
               Debug.LogWarning(string.Format("[DeckSave] Proceeding with save — {0} layer(s) may be incomplete on reload", lCorruptInfo.Count));
            }

            TTDeckItem lNewDeckItem = new TTDeckItem();

            lNewDeckItem.itsID = GetGUID();
            lNewDeckItem.SetVersion(TTDeckItem.itsSerializerVersion);
            // The order is taken before the item is added, so it is one above the deck's current
            // highest, e.g. 6 when the orders are 1, 2 and 5.
            lNewDeckItem.SetOrder(GetNextDeckitemOrderNumber(theDeck));
            lNewDeckItem.itsRootCommandID = aCommandID;
            lNewDeckItem.ActionDestroy += HandleDestroyDeckItem;
            lNewDeckItem.ActionSelect += HandleDeckItemSelect;
            lNewDeckItem.ActionSetMain += HandleDeckItemSetMain;
            lNewDeckItem.SetTexture(aScreenshot);
            lNewDeckItem.SetDeck(lDestinationDeck);

            if (aScreenshot != null)
               itsFileIO.SaveScreenShot(lDestinationDeck, lNewDeckItem, aScreenshot.EncodeToPNG());

            // The PNG is read back from disk into a new texture, which LoadImage resizes to the
            // image's size, so the item holds the on-disk copy rather than the captured texture.
            Texture2D lLoadedTexture = new Texture2D(0, 0);
            lLoadedTexture.LoadImage(itsFileIO.LoadScreenshot(lDestinationDeck, lNewDeckItem));
            lLoadedTexture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            lNewDeckItem.SetTexture(lLoadedTexture);

            // KGF: If we captured identification texture, use it as texture but destroy original after saving it to disk
            if (aIsIdentBoundTex && aScreenshot != null)
               UnityEngine.Object.Destroy(aScreenshot);

            // The new item has the highest order, so after sorting it sits last.
            lDestinationDeck.GetDeckItems().Add(lNewDeckItem);
            lDestinationDeck.GetDeckItems().Sort(CompareDeckItems);

            // The first item of any deck other than my deck becomes that deck's main item.
            if (lDestinationDeck.GetDeckItems().Count == 1 && theDeck != itsMyDeck)
            {
               lDestinationDeck.GetDeckItems()[0].SetMain(true);
            }

            // After the scene doc is written, blobs not referenced by this save are deleted.
            string lDeckItemDir = itsFileIO.GetPathToDeckItem(lDestinationDeck, lNewDeckItem);
            // Serializes the chain rooted at the node into the item's folder. The result supplies
            // the actual root Guid, the document bytes and the blob hashes the document
            // references.
            var lResult = SceneDocSerializer.Serialize(aCommandID, itsDataStore, lDeckItemDir);

            // v3: the deck item's root id is the actual root of the saved chain.
            lNewDeckItem.itsRootCommandID = lResult.RootGuid;

            // The scene doc and item data are written before DeleteUnreferenced, so blobs are
            // pruned only against the set this save just referenced.
            itsFileIO.SaveSceneDoc(lDestinationDeck, lNewDeckItem, lResult.Data);
            itsFileIO.SaveDeckItemData(lNewDeckItem);
            DeckBlobStore.DeleteUnreferenced(lDeckItemDir, lResult.ReferencedBlobHex);

            // Remove old-format artefacts from this save-path if they happen to exist —
            // harmless when the folder is already v3.
            itsFileIO.DeleteLegacyDeckItemArtefacts(lDestinationDeck, lNewDeckItem);

            // KGF: refresh the deck's data file so it includes the new item.
            itsFileIO.SaveDeckData(lDestinationDeck);

            lDeckItemIDs[j] = lNewDeckItem.itsID;
         }
      }

      // Fired once for the whole selection, with false, even when no item was created.
      EventDecksItemsChanged?.Invoke(false);

      return lDeckItemIDs;
   }

   /// <summary>
   /// Builds an item from a given id, root command id and texture without capturing or serializing
   /// scene data. The target is the selected deck, or my deck when none is selected, and only that
   /// deck's data file is saved.
   /// </summary>
   public TTDeckItem AddDeckItemToSelectedDeck(string theDeckItemID, Guid theRootCommandID, Texture2D theTexture)
   {
      TTDeckItem lNewDeckItem = new TTDeckItem();
      lNewDeckItem.itsID = theDeckItemID;
      lNewDeckItem.SetTexture(theTexture);
      lNewDeckItem.SetMain(false);
      lNewDeckItem.itsRootCommandID = theRootCommandID;
      lNewDeckItem.ActionDestroy += HandleDestroyDeckItem;
      lNewDeckItem.ActionSelect += HandleDeckItemSelect;
      lNewDeckItem.ActionSetMain += HandleDeckItemSetMain;

      TTDeck lSelectedDeck = GetSelectedDeck();
      if (lSelectedDeck == null)
         lSelectedDeck = itsMyDeck;

      lNewDeckItem.SetOrder(GetNextDeckitemOrderNumber(lSelectedDeck));
      lNewDeckItem.SetDeck(lSelectedDeck);
      lSelectedDeck.GetDeckItems().Add(lNewDeckItem);
      lSelectedDeck.GetDeckItems().Sort(CompareDeckItems);

      if (lSelectedDeck.GetDeckItems().Count == 1 && lSelectedDeck != itsMyDeck)
      {
         lSelectedDeck.GetDeckItems()[0].SetMain(true);
      }

      itsFileIO.SaveDeckData(lSelectedDeck);
      EventDecksItemsChanged?.Invoke(false);

      return lNewDeckItem;
   }

   /// <summary>
   /// Returns the highest existing order plus one. The scan starts from 0, so an empty deck gives
   /// 1.
   /// </summary>
   private int GetNextDeckitemOrderNumber(TTDeck theDeck)
   {
      int highestOrder = 0;
      foreach (TTDeckItem deckItem in theDeck.GetDeckItems())
      {
         if (deckItem.GetOrder() > highestOrder)
         {
            highestOrder = deckItem.GetOrder();
         }
      }
      return highestOrder + 1;
   }

   private void HandleDeckDestroy(TTDeck theDeck)
   {
      DestroyDeck(theDeck);
   }

   /// <summary>
   /// Deletes the item's files, removes it from the deck with main-item reassignment, then calls
   /// TTFileIO.RestoreOrder for that deck.
   /// </summary>
   private void HandleDestroyDeckItem(TTDeckItem theDeckItem, TTDeck theDeck)
   {
      itsFileIO.DeleteDeckItemFromFile(theDeckItem, theDeck);
      RemoveDeckItem(theDeckItem, theDeck, false);
      itsFileIO.RestoreOrder(theDeck);
   }

   /// <summary>
   /// Deselects every other listed deck, and my deck as well when a different deck was chosen, then
   /// persists the choice. This requires SetSaveData first, because SetLastSelectedDeckID
   /// dereferences the save data.
   /// </summary>
   private void HandleDeckSelect(TTDeck theDeck)
   {
      foreach (TTDeck deck in itsDecks)
      {
         if (theDeck != deck)
         {
            deck.SetDeselected();
         }
      }
      
      if (theDeck != itsMyDeck)
      {
         if (itsMyDeck != null)
            itsMyDeck.SetDeselected();
      }
      
      SetLastSelectedDeckID(theDeck.itsID);

      EventDeckSelectionChanged?.Invoke();
   }

   /// <summary>
   /// Writes the id into the save data and immediately flushes the whole save file.
   /// </summary>
   public void SetLastSelectedDeckID(string theLastSelectedDeckID)
   {
      itsSaveData.SetLastOpenedDeckID(theLastSelectedDeckID);
      itsFileIO.SaveDataToFile();
   }

   /// <summary>
   /// Returns an empty string when no save data has been set yet.
   /// </summary>
   public string GetLastOpenedDeckID()
   {
      if (itsSaveData == null)
         return string.Empty;
      return itsSaveData.GetLastOpenedDeckID();
   }

   /// <summary>
   /// Uses an exact, case-sensitive match on itsName; the first match wins, and my deck is not
   /// searched. Returns null with an error log when no deck matches.
   /// </summary>
   public TTDeck GetDeckWithName(string theName)
   {
      foreach (TTDeck deck in itsDecks)
      {
         if (deck.itsName == theName)
            return deck;
      }
      Debug.LogError("No Deck with id: " + theName + " found!");
      return null;
   }
   /// <summary>
   /// Checks my deck first, then the list. Returns null with an error log when no id matches.
   /// </summary>
   public TTDeck GetDeckWithID(string theID)
   {
      if (itsMyDeck != null && itsMyDeck.itsID == theID)
         return itsMyDeck;

      foreach (TTDeck deck in itsDecks)
      {
         if (deck.itsID == theID)
            return deck;
      }
      Debug.LogError("No Deck with id: " + theID + " found!");
      return null;
   }

   /// <summary>
   /// Clears the main flag on every other item of the currently selected deck, then saves every
   /// deck's data.
   /// </summary>
   private void HandleDeckItemSetMain(TTDeckItem theDeckItem)
   {
      TTDeck lSelectedDeck = GetSelectedDeck();
      foreach (TTDeckItem deckItem in lSelectedDeck.GetDeckItems())
      {
         if (deckItem != theDeckItem)
            deckItem.SetMain(false);
      }

      EventDecksItemsChanged?.Invoke(false);
      SaveDecksToFiles();
   }

   private void HandleDeckItemSelect(TTDeckItem theDeckItem, Vector2 theWorldPosition, TTDataStore.eLoadType theLoadType)
   {
      // Items written by a newer serializer version are refused with a user message instead of
      // being loaded.
      if (theDeckItem.GetVersion() > TTDeckItem.itsSerializerVersion)
      {
         // KGF: alert user this item needs newer Mine-app and abort import
         IMessageSystem lMessages = Locator.Resolve<IMessageSystem>();
         TTGuiMessage lMessage = new TTGuiMessage();
         lMessage.itsShowBigTexture = false;
         lMessage.itsTexture = itsSpriteManager.GetSpriteMessage().texture;
         lMessage.itsMessage = "MSG_CannotLoadDeckItem";
         lMessages.AddMessage(lMessage, false, "");

         return;
      }

      string lSelectedDeckItemDirPath = itsFileIO.GetPathToDeckItem(theDeckItem.GetDeck(), theDeckItem);

      // Prefer v3 scene-doc when present; v1/v2 per-file pickles remain loadable.
      var lSceneDoc = itsFileIO.LoadSceneDoc(theDeckItem.GetDeck(), theDeckItem);
      // The scene doc is used only when it is present and recognized as v3; otherwise the legacy
      // command bytes are loaded.
      if (lSceneDoc != null && SceneDocSerializer.IsV3Format(lSceneDoc))
      {
         // Deserializes against the item's folder. The mesh cache, line command bytes, line blobs
         // and preview texture are all staged in the data store before EventLoadCommands fires, so
         // they are in place when the listeners run.
         var lCmds = SceneDocSerializer.Deserialize(lSceneDoc, lSelectedDeckItemDirPath);
         if (lCmds.Commands == null || lCmds.Commands.Count == 0)
         {
            Debug.LogError("[SceneDoc] No commands in v3 deck item " + theDeckItem.itsID);
            return;
         }

         // v3: use the serialized root id.
         theDeckItem.itsRootCommandID = lCmds.RootGuid;

         // v3: stage side tables that the create-path reads via DataStore.
         itsDataStore.SetLoadMeshCache(lCmds.MeshCache);
         itsDataStore.SetLoadNodeLineCmdBytes(lCmds.StoredLineCmdBytes);
         // The second argument is true only for scene docs whose format version is 1.
         itsDataStore.SetLoadNodeLineBlobs(lCmds.StoredLineBlobs, lCmds.FormatVersion == 1);
         // Stage the deckitem preview texture for the layer created from these commands.
         itsDataStore.SetLoadDeckPreview(theDeckItem.GetTexture());

         if (EventLoadCommands != null)
            EventLoadCommands.Invoke(theDeckItem.itsRootCommandID, lCmds.Commands, theWorldPosition, theLoadType);
         return;
      }

      // v1/v2 legacy path.
      byte[] lDeckItemCommands = itsFileIO.LoadDeckItemCommands(theDeckItem.GetDeck(), theDeckItem);
      // Only the command list is used; the other outputs are discarded.
      List<TTDrawCommandBase> lCommands = itsFileIO.LoadCommandsFromBytes(
         theDeckItem.GetDeck(), theDeckItem, theDeckItem.GetVersion(), lDeckItemCommands,
         out Dictionary<Guid, int> _, out DeckCommandSerializer.StoredTemplate[] _, out byte[] _, false);

      // A null result returns silently, while an empty list is logged as an error.
      if (lCommands == null)
         return;

      if (lCommands.Count == 0)
      {
         Debug.LogError("No commands to load in deckitem with id: " + theDeckItem.itsID);
         return;
      }

      itsDataStore.SetLoadDeckPreview(theDeckItem.GetTexture());
      Debug.Log("[DeckLoad] Loaded legacy v1/v2 deck item " + theDeckItem.itsID + " — next save will emit v3");

      if (EventLoadCommands != null)
         EventLoadCommands.Invoke(theDeckItem.itsRootCommandID, lCommands, theWorldPosition, theLoadType);
   }

   /// <summary>
   /// Returns the first listed deck flagged as selected, or my deck when none is.
   /// </summary>
   public TTDeck GetSelectedDeck()
   {
      foreach (TTDeck deck in itsDecks)
      {
         if (deck.GetSelected())
            return deck;
      }
      return itsMyDeck;
   }

   private void DestroyDeck(TTDeck theDeck)
   {
      // Iterates over a copy because each DestroyDeckItem removes the item from the deck's own
      // list, which would otherwise change the collection mid-enumeration. The items go first,
      // then the deck leaves the list with selection handoff, and finally its files are deleted.
      foreach (TTDeckItem lDeckItem in theDeck.GetDeckItems().ToArray())
      {
         DestroyDeckItem(lDeckItem, theDeck);
      }
      RemoveDeck(theDeck);
      itsFileIO.DeleteDeckFromFile(theDeck);
   }

   private void DestroyDeckItem(TTDeckItem theDeckItem, TTDeck theDeck)
   {
      itsFileIO.DeleteDeckItemFromFile(theDeckItem, theDeck);
      RemoveDeckItem(theDeckItem, theDeck, true);
      itsFileIO.RestoreOrder(theDeck);
   }

   private string GetGUID()
   {
      return Guid.NewGuid().ToString();
   }

   private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
   {
      // Get the subdirectories for the specified directory.
      DirectoryInfo lDir = new DirectoryInfo(sourceDirName);

      if (!lDir.Exists)
      {
         throw new DirectoryNotFoundException(
             "Source directory does not exist or could not be found: "
             + sourceDirName);
      }

      DirectoryInfo[] lDirs = lDir.GetDirectories();
      // If the destination directory doesn't exist, create it. 
      if (!Directory.Exists(destDirName))
      {
         Directory.CreateDirectory(destDirName);
      }

      // Get the files in the directory and copy them to the new location.
      FileInfo[] lFiles = lDir.GetFiles();
      foreach (FileInfo file in lFiles)
      {
         string tempPath = Path.Combine(destDirName, file.Name);
         file.CopyTo(tempPath, false);
      }

      // If copying subdirectories, copy them and their contents to new location. 
      if (copySubDirs)
      {
         foreach (DirectoryInfo leSubdir in lDirs)
         {
            string lTempPath = Path.Combine(destDirName, leSubdir.Name);
            DirectoryCopy(leSubdir.FullName, lTempPath, copySubDirs);
         }
      }
   }
}
