using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

/// <summary>
/// The deck and file store, on the layout that TTDeckConverter writes: the deck save folder holds
/// data.dat (the deck list data) and one folder &lt;name&gt;_&lt;id&gt; per deck with its data.dat; each
/// item folder below holds data.dat, preview.png, and scene.cbor with its blobs (blobs/v5) or the
/// legacy commands.dat with its mesh cache sidecar. The data files are BinaryFormatter, as the
/// converter writes them.
/// </summary>
public class TTFileIO : KGFObject, IInitializable
{
    const string kVersion = "1.0";
    const int kBuildNumber = 1;
    const string kDataFile = "data.dat";
    const string kPreviewFile = "preview.png";
    const string kSceneDocFile = "scene.cbor";
    const string kCommandsFile = "commands.dat";
    const string kMeshCacheFile = "commands.tmc";
    const int kBasicItemLimit = 10;

    public Action EventFinishedReadingBackgrounds;
    public Action EventFinishedReadingAllData;

    TTDeckList itsDeckList;
    string itsBackgroundData = "";

    /// <summary>
    /// Reads before the GUI starts, so the deck panel finds the last opened deck.
    /// </summary>
    public void Initialize()
    {
        itsDeckList = KGFAccessor.GetObject<TTDeckList>();
        TTDeckConverter aConverter = KGFAccessor.GetObject<TTDeckConverter>();
        if (aConverter != null)
        {
            aConverter.StartConversion();
        }
        LoadDecksFromFile();

        TextAsset aPalette = Resources.Load<TextAsset>("background_palette");
        itsBackgroundData = aPalette != null ? aPalette.text.Trim() : "";
    }

    /// <summary>
    /// The finished events create the main viewport, so they wait a frame past the data store's
    /// first clear, which its Start schedules.
    /// </summary>
    IEnumerator Start()
    {
        yield return null;
        yield return null;
        EventFinishedReadingBackgrounds?.Invoke();
        EventFinishedReadingAllData?.Invoke();
    }

    public string GetVersion()
    {
        return kVersion;
    }

    public int GetBuildNumber()
    {
        return kBuildNumber;
    }

    public string GetBackgroundData()
    {
        return itsBackgroundData;
    }

    /// <summary>
    /// Reads every deck of the deck save folder into the deck list; my deck is made when the folder
    /// has none. Only the last opened deck stays selected.
    /// </summary>
    public void LoadDecksFromFile()
    {
        itsDeckList.ClearDecks();
        string aRoot = GetPathToDecks();
        TTDeckListSaveData aSaveData = ReadData<TTDeckListSaveData>(Path.Combine(aRoot, kDataFile)) ?? new TTDeckListSaveData();
        if (aSaveData.GetLastOpenedDeckID() == "")
        {
            aSaveData.SetLastOpenedDeckID(TTDeckList.itsMyDeckID);
        }
        itsDeckList.SetSaveData(aSaveData);

        TTDeck aMyDeck = null;
        foreach (string aDeckDir in Directory.GetDirectories(aRoot))
        {
            TTDeck aDeck = ReadData<TTDeck>(Path.Combine(aDeckDir, kDataFile));
            if (aDeck == null)
            {
                continue;
            }
            // The converter copies a v1.0 deck file as it is, so for my deck only the folder name
            // holds the new id.
            string aDirName = Path.GetFileName(aDeckDir);
            aDeck.itsID = aDirName.Substring(aDirName.LastIndexOf('_') + 1);
            SelectIfLastOpened(aDeck, aSaveData);
            if (aDeck.itsID == TTDeckList.itsMyDeckID)
            {
                aDeck.IsMyDeck = true;
                aMyDeck = aDeck;
                // Listed, but without the destroy handler that AddDeckBatch gives.
                itsDeckList.GetDecks().Add(aDeck);
            }
            else
            {
                itsDeckList.AddDeckBatch(aDeck);
            }

            foreach (string aItemDir in Directory.GetDirectories(aDeckDir))
            {
                TTDeckItem aItem = ReadData<TTDeckItem>(Path.Combine(aItemDir, kDataFile));
                if (aItem == null)
                {
                    continue;
                }
                itsDeckList.InitDeckItemBatch(aDeck, aItem, null);
                string aPreview = Path.Combine(aItemDir, kPreviewFile);
                if (File.Exists(aPreview))
                {
                    aItem.SetScreenshotPath(aPreview);
                }
            }
            itsDeckList.FinishBatchInitDeckItems(aDeck);
        }

        if (aMyDeck == null)
        {
            aMyDeck = new TTDeck();
            aMyDeck.itsID = TTDeckList.itsMyDeckID;
            aMyDeck.itsName = "My Deck";
            aMyDeck.IsMyDeck = true;
            SelectIfLastOpened(aMyDeck, aSaveData);
            itsDeckList.GetDecks().Add(aMyDeck);
            SaveDeckData(aMyDeck);
        }
        itsDeckList.SetMyDeck(aMyDeck);
        itsDeckList.FinishBatchAddDecks();
        SaveDataToFile();
    }

    // Before the deck list hooks the deck, so the flag changes without events.
    void SelectIfLastOpened(TTDeck theDeck, TTDeckListSaveData theSaveData)
    {
        if (theDeck.itsID == theSaveData.GetLastOpenedDeckID())
        {
            theDeck.SetSelected();
        }
        else
        {
            theDeck.SetDeselected();
        }
    }

    public void SaveDataToFile()
    {
        WriteData(Path.Combine(GetPathToDecks(), kDataFile), itsDeckList.GetSaveData());
    }

    /// <summary>
    /// Writes the deck and the data of its items, which hold their order and main flag.
    /// </summary>
    public void SaveDeckData(TTDeck theDeck)
    {
        WriteData(Path.Combine(GetPathToDeck(theDeck.GetName(), theDeck.itsID), kDataFile), theDeck);
        foreach (TTDeckItem lItem in theDeck.GetDeckItems())
        {
            SaveDeckItemData(lItem);
        }
    }

    public void SaveDeckItemData(TTDeckItem theDeckItem)
    {
        WriteData(Path.Combine(GetPathToDeckItem(theDeckItem.GetDeck(), theDeckItem), kDataFile), theDeckItem);
    }

    /// <summary>
    /// Moves the deck folder to the new name; false when the folder cannot take that name.
    /// </summary>
    public bool RenameDeck(TTDeck theDeck, string theNewName)
    {
        string aOldPath = GetPathToDeck(theDeck.GetName(), theDeck.itsID);
        string aNewPath = GetPathToDeck(theNewName, theDeck.itsID);
        try
        {
            if (Directory.Exists(aOldPath))
            {
                Directory.Move(aOldPath, aNewPath);
            }
            return true;
        }
        catch (Exception anException)
        {
            Debug.LogWarning("Cannot rename deck folder " + aOldPath + " to " + aNewPath + ": " + anException.Message);
            return false;
        }
    }

    public void DeleteDeckFromFile(TTDeck theDeck)
    {
        DeleteDirectory(GetPathToDeck(theDeck.GetName(), theDeck.itsID));
    }

    public void DeleteDeckItemFromFile(TTDeckItem theDeckItem, TTDeck theDeck)
    {
        DeleteDirectory(GetPathToDeckItem(theDeck, theDeckItem));
    }

    /// <summary>
    /// Numbers the items 1..n in their order again, as the item panel's reordering expects.
    /// </summary>
    public void RestoreOrder(TTDeck theDeck)
    {
        List<TTDeckItem> aItems = theDeck.GetDeckItems();
        for (int i = 0; i < aItems.Count; i++)
        {
            aItems[i].SetOrder(i + 1);
            SaveDeckItemData(aItems[i]);
        }
    }

    public string GetPathToDeckItem(TTDeck theDeck, TTDeckItem theDeckItem)
    {
        return Path.Combine(GetPathToDeck(theDeck.GetName(), theDeck.itsID), theDeckItem.itsID);
    }

    public void SaveScreenShot(TTDeck theDeck, TTDeckItem theDeckItem, byte[] thePng)
    {
        WriteItemFile(theDeck, theDeckItem, kPreviewFile, thePng);
    }

    public byte[] LoadScreenshot(TTDeck theDeck, TTDeckItem theDeckItem)
    {
        return ReadItemFile(theDeck, theDeckItem, kPreviewFile);
    }

    public void SaveSceneDoc(TTDeck theDeck, TTDeckItem theDeckItem, byte[] theSceneDoc)
    {
        WriteItemFile(theDeck, theDeckItem, kSceneDocFile, theSceneDoc);
    }

    public byte[] LoadSceneDoc(TTDeck theDeck, TTDeckItem theDeckItem)
    {
        return ReadItemFile(theDeck, theDeckItem, kSceneDocFile);
    }

    public byte[] LoadDeckItemCommands(TTDeck theDeck, TTDeckItem theDeckItem)
    {
        return ReadItemFile(theDeck, theDeckItem, kCommandsFile);
    }

    public void DeleteLegacyDeckItemArtefacts(TTDeck theDeck, TTDeckItem theDeckItem)
    {
        string aDir = GetPathToDeckItem(theDeck, theDeckItem);
        File.Delete(Path.Combine(aDir, kCommandsFile));
        File.Delete(Path.Combine(aDir, kMeshCacheFile));
    }

    public List<TTDrawCommandBase> LoadCommands(TTDeck theDeck, TTDeckItem theDeckItem, int theVersion, out Dictionary<Guid, int> theNodeTemplateMap, out DeckCommandSerializer.StoredTemplate[] theTemplateTable, out byte[] theMeshCache, bool theSkipLineCommands)
    {
        return LoadCommandsFromBytes(theDeck, theDeckItem, theVersion, LoadDeckItemCommands(theDeck, theDeckItem), out theNodeTemplateMap, out theTemplateTable, out theMeshCache, theSkipLineCommands);
    }

    /// <summary>
    /// Decodes a legacy commands file: the template format of DeckCommandSerializer (single or
    /// multi root) by its magic byte, else the plain command list of v1.0. A mesh cache sidecar
    /// that still matches the commands is staged for the load, and returned as theMeshCache.
    /// </summary>
    public List<TTDrawCommandBase> LoadCommandsFromBytes(TTDeck theDeck, TTDeckItem theDeckItem, int theVersion, byte[] theCommands, out Dictionary<Guid, int> theNodeTemplateMap, out DeckCommandSerializer.StoredTemplate[] theTemplateTable, out byte[] theMeshCache, bool theSkipLineCommands)
    {
        theNodeTemplateMap = null;
        theTemplateTable = null;
        theMeshCache = null;
        if (theCommands == null || theCommands.Length == 0)
        {
            Debug.LogError("No commands file for deck item " + theDeckItem.itsID);
            return null;
        }

        if (!DeckCommandSerializer.IsV1Format(theCommands) && !DeckCommandSerializer.IsV1MultiRootFormat(theCommands))
        {
            return TTDrawCommandBase.BytesToCommands(new FileDataConverter(theCommands));
        }

        DeckCommandSerializer.DeserializeResult aResult = DeckCommandSerializer.IsV1MultiRootFormat(theCommands)
            ? DeckCommandSerializer.DeserializeV1MultiRoot(theCommands)
            : DeckCommandSerializer.DeserializeV1(theCommands, theSkipLineCommands);
        theNodeTemplateMap = aResult.NodeTemplateMap;
        theTemplateTable = aResult.TemplateTable;

        string aDir = GetPathToDeckItem(theDeck, theDeckItem);
        string aSidecarPath = Path.Combine(aDir, kMeshCacheFile);
        if (File.Exists(aSidecarPath))
        {
            theMeshCache = File.ReadAllBytes(aSidecarPath);
            MeshCacheSerializer.DeserializeResult aCache = MeshCacheSerializer.Deserialize(theMeshCache, DeckBlobStore.ComputeHash(theCommands), aDir);
            if (aCache.MigratedSidecarBytes != null)
            {
                theMeshCache = aCache.MigratedSidecarBytes;
                File.WriteAllBytes(aSidecarPath, theMeshCache);
            }
            if (aCache.Data != null)
            {
                KGFAccessor.GetObject<TTDataStore>().SetLoadMeshCache(aCache.Data);
            }
        }
        return aResult.Commands;
    }

    /// <summary>
    /// A received v3 item goes into my deck; false when a Basic user's deck is full.
    /// </summary>
    public bool SaveDeckItemFromNetworkV3(string theItemID, string theItemName, byte[] thePreview, byte[] theSceneCbor, List<TTDeckItemBundle.BlobEntry> theBlobs, string theSenderIP)
    {
        TTDeckItem aItem = CreateNetworkItem(TTDeckItem.itsSerializerVersion);
        if (aItem == null)
        {
            return false;
        }
        string aDir = GetPathToDeckItem(aItem.GetDeck(), aItem);
        foreach (TTDeckItemBundle.BlobEntry lBlob in theBlobs)
        {
            DeckBlobStore.WriteBytes(aDir, lBlob.Hash, lBlob.Content);
        }
        SaveSceneDoc(aItem.GetDeck(), aItem, theSceneCbor);
        return AddNetworkItem(aItem, thePreview);
    }

    /// <summary>
    /// The legacy wire carries the screenshot and the item's commands file.
    /// </summary>
    public bool SaveDeckItemFromNetwork(string theItemID, string theItemName, byte[] theScreenshot, byte[] theCommands, string theSenderIP)
    {
        TTDeckItem aItem = CreateNetworkItem(0);
        if (aItem == null)
        {
            return false;
        }
        WriteItemFile(aItem.GetDeck(), aItem, kCommandsFile, theCommands);
        return AddNetworkItem(aItem, theScreenshot);
    }

    TTDeckItem CreateNetworkItem(int theVersion)
    {
        TTDeck aDeck = itsDeckList.GetMyDeck();
        if (!TTGlobals.GetSetting(TTSetting.PurchasedPro, 0) && aDeck.GetDeckItems().Count >= kBasicItemLimit)
        {
            return null;
        }
        int aOrder = 0;
        foreach (TTDeckItem lItem in aDeck.GetDeckItems())
        {
            aOrder = Math.Max(aOrder, lItem.GetOrder());
        }
        TTDeckItem aItem = new TTDeckItem();
        aItem.itsID = Guid.NewGuid().ToString();
        aItem.SetVersion(theVersion);
        aItem.SetOrder(aOrder + 1);
        aItem.SetDeck(aDeck);
        return aItem;
    }

    bool AddNetworkItem(TTDeckItem theItem, byte[] thePreview)
    {
        TTDeck aDeck = theItem.GetDeck();
        Texture2D aTexture = new Texture2D(0, 0);
        if (thePreview != null && thePreview.Length > 0)
        {
            SaveScreenShot(aDeck, theItem, thePreview);
            aTexture.LoadImage(thePreview);
        }
        itsDeckList.InitDeckItem(aDeck, theItem, aTexture);
        SaveDeckItemData(theItem);
        itsDeckList.EventDecksItemsChanged?.Invoke(false);
        return true;
    }

    string GetPathToDecks()
    {
        string aPath = TTGlobals.GetSettingDeckSavePath();
        Directory.CreateDirectory(aPath);
        return aPath;
    }

    string GetPathToDeck(string theDeckName, string theDeckID)
    {
        return Path.Combine(GetPathToDecks(), TTDeckConverter.GetSafeFileName(theDeckName) + "_" + theDeckID);
    }

    void WriteItemFile(TTDeck theDeck, TTDeckItem theDeckItem, string theFileName, byte[] theBytes)
    {
        string aDir = GetPathToDeckItem(theDeck, theDeckItem);
        Directory.CreateDirectory(aDir);
        File.WriteAllBytes(Path.Combine(aDir, theFileName), theBytes);
    }

    byte[] ReadItemFile(TTDeck theDeck, TTDeckItem theDeckItem, string theFileName)
    {
        string aPath = Path.Combine(GetPathToDeckItem(theDeck, theDeckItem), theFileName);
        return File.Exists(aPath) ? File.ReadAllBytes(aPath) : null;
    }

    static void DeleteDirectory(string thePath)
    {
        if (Directory.Exists(thePath))
        {
            Directory.Delete(thePath, true);
        }
    }

    static void WriteData(string thePath, object theData)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(thePath));
        using (FileStream aStream = File.Create(thePath))
        {
            new BinaryFormatter().Serialize(aStream, theData);
        }
    }

    // A missing or unreadable file gives null, so one broken deck does not stop the others.
    static T ReadData<T>(string thePath) where T : class
    {
        if (!File.Exists(thePath))
        {
            return null;
        }
        try
        {
            using (FileStream aStream = File.OpenRead(thePath))
            {
                return new BinaryFormatter().Deserialize(aStream) as T;
            }
        }
        catch (Exception anException)
        {
            Debug.LogError("Cannot read " + thePath + ": " + anException.Message);
            return null;
        }
    }
}
