/*
 * Each test starts the program through Boot, drives it by calling its objects or by the boot's
 * text commands (tap, type, drag, key) on scene paths, and often restarts it to check what the
 * same folder gives back. Boot clears remembered settings, sets the store's purchase flag, runs
 * the optional set-up around TTMainScene.Load and steps three frames; Dispose clears the settings
 * and the flag again. The object properties look their objects up on each use, so they are read
 * afresh after every Restart. The drawing helpers make a one-line layer, save it into the selected
 * deck as an item and load an item back the way a tap does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using Xunit;
using static TestHelpers;

// Decks and their files through TTDeckList and TTFileIO as the program joins them: on a fresh data
// folder, then on the same folder at the next start.
[Collection("Engine")]
public class DeckTests : IDisposable
{
    /// <summary>
    /// Expression-bodied, so each use calls KGFAccessor.GetObject again instead of holding an
    /// object from before a Restart.
    /// </summary>
    static TTDeckList Decks => KGFAccessor.GetObject<TTDeckList>();
    static TTFileIO Files => KGFAccessor.GetObject<TTFileIO>();
    static TTSceneGraph SceneGraph => KGFAccessor.GetObject<TTSceneGraph>();
    static TTDataStore Store => KGFAccessor.GetObject<TTDataStore>();
    /// <summary>
    /// Read from the setting on each use, so it follows the folder chosen in
    /// TheDecksReloadFromANewlyChosenFolder.
    /// </summary>
    static string DeckRoot => TTGlobals.GetSettingDeckSavePath();

    /// <summary>
    /// xUnit disposes the test class after each test, so a Pro purchase or a changed setting does
    /// not reach the next test.
    /// </summary>
    public void Dispose()
    {
        TestBoot.ForgetSettings();
        StoreStandIn.SetPurchasedForTest(false);
    }

    // theBeforeScene fills the new data folder; theAfterScene runs before the first frame.
    static TestBoot Boot(bool thePro = false, Action theBeforeScene = null, Action theAfterScene = null)
    {
        // Cleared here as well as in Dispose, before TestBoot.Start, so the start sequence runs
        // with the defaults and the purchase flag asked for.
        TestBoot.ForgetSettings();
        StoreStandIn.SetPurchasedForTest(thePro);
        TestBoot aBoot = TestBoot.Start(() =>
        {
            theBeforeScene?.Invoke();
            TTMainScene.Load();
            theAfterScene?.Invoke();
        });
        // By the end of these three frames the start-up reading has raised its finished events, as
        // the first test checks by counting them.
        aBoot.Step(3);
        return aBoot;
    }

    /// <summary>
    /// A deck's folder is its name, an underscore and its ID, as in "My Deck_" plus itsMyDeckID
    /// below, so renaming a deck changes the expected folder.
    /// </summary>
    static string DeckDir(TTDeck theDeck) => Path.Combine(DeckRoot, theDeck.GetName() + "_" + theDeck.itsID);

    static void WriteData(string thePath, object theData)
    {
        // File.Create fails on a missing folder, and in a new data folder none of the deck folders
        // exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(thePath));
        using FileStream aStream = File.Create(thePath);
        new BinaryFormatter().Serialize(aStream, theData);
    }

    static byte[] Png()
    {
        // Four by two, eight red pixels; a width of 4 is what the conversion test looks for to
        // know the old screenshot was carried over.
        Texture2D aTexture = new Texture2D(4, 2);
        aTexture.SetPixels(Enumerable.Repeat(Color.red, 8).ToArray());
        return aTexture.EncodeToPNG();
    }

    /// <summary>
    /// Five commands: create the layer, start a line on it, add two points, finish; the conversion
    /// test counts five and LegacyTemplateFile drops the second point.
    /// </summary>
    static List<TTDrawCommandBase> LayerCommands(Guid theLayer)
    {
        TTDrawCommandNodeCreateLayer aCreate = new TTDrawCommandNodeCreateLayer();
        aCreate.Init(theLayer, Guid.NewGuid(), Guid.NewGuid(), false, false, Vector3.zero, 1f, Quaternion.identity, 0f, 1f, 1f);
        Guid aLine = Guid.NewGuid();
        TTDrawCommandLineInit aInit = new TTDrawCommandLineInit();
        aInit.Init(aLine, theLayer, TTData.eBrush.eLine, Color.white, 0.1f, false);
        TTDrawCommandLineAddPoint aPoint = new TTDrawCommandLineAddPoint();
        aPoint.Init(aLine, new Vector3(1f, 1f, 0f), 0.1f, Color.white, 1f, false);
        TTDrawCommandLineAddPoint aPoint2 = new TTDrawCommandLineAddPoint();
        aPoint2.Init(aLine, new Vector3(2f, 1f, 0f), 0.1f, Color.white, 1.1f, false);
        TTDrawCommandLineFinish aFinish = new TTDrawCommandLineFinish();
        aFinish.Init(aLine);
        return new List<TTDrawCommandBase> { aCreate, aInit, aPoint, aPoint2, aFinish };
    }

    // A layer with one line, selected, as drawn in the workspace.
    static TTSceneGraphLayer DrawLayer()
    {
        TTSceneGraphLayer aLayer = LayerWithLine();
        Select(aLayer);
        return aLayer;
    }

    // Saves the drawn layer into the selected deck, as the add-item button does.
    static TTDeckItem SaveLayerAsItem()
    {
        DrawLayer();
        TTDeck aDeck = Decks.GetSelectedDeck();
        // Single throws unless exactly one item ID comes back, and the item is then found by that
        // ID in the selected deck.
        string aID = Decks.CreateDeckItem(aDeck).Single();
        return aDeck.GetDeckItems().Single(i => i.itsID == aID);
    }

    // Loads an item as a tap on it does, and returns the layer it made.
    static TTSceneGraphLayer LoadItem(TTDeckItem theItem)
    {
        theItem.Select(Vector2.zero, TTDataStore.eLoadType.eInsertOriginal);
        // The result is read after two frames: the loaded layer must be the only selected root
        // node, or Single or the cast throws.
        PlayerHost.Step(2);
        return (TTSceneGraphLayer)SceneGraph.GetSceneGraphRootNodesSelected().Single();
    }

    [Fact]
    public void AFreshStartMakesMyDeckAndRaisesTheFinishedEvents()
    {
        int aBackgrounds = 0;
        int aAllData = 0;
        using TestBoot aBoot = Boot(theAfterScene: () =>
        {
            // Attached after the scene loads but before any frame runs, so each counter sees every
            // raise during start-up.
            Files.EventFinishedReadingBackgrounds += () => aBackgrounds++;
            Files.EventFinishedReadingAllData += () => aAllData++;
        });

        TTDeck aMyDeck = Decks.GetMyDeck();
        Assert.Equal(1, aBackgrounds);
        Assert.Equal(1, aAllData);
        Assert.Equal(TTDeckList.itsMyDeckID, aMyDeck.itsID);
        Assert.Equal("My Deck", aMyDeck.GetName());
        Assert.True(aMyDeck.IsMyDeck);
        Assert.Same(aMyDeck, Decks.GetDecks().Single());
        Assert.Same(aMyDeck, Decks.GetSelectedDeck());
        Assert.Equal(TTDeckList.itsMyDeckID, Decks.GetLastOpenedDeckID());
        Assert.Equal(Path.Combine(Application.persistentDataPath, "decks"), DeckRoot);
        // Both the deck list's own data.dat at the root and My Deck's one in its folder are
        // written at the first start.
        Assert.True(File.Exists(Path.Combine(DeckDir(aMyDeck), "data.dat")));
        Assert.True(File.Exists(Path.Combine(DeckRoot, "data.dat")));
        Assert.StartsWith("00,00,00;31,31,31;", Files.GetBackgroundData());
        Assert.Equal(12, Files.GetBackgroundData().Split(';').Length);

        // Restart reads the same folder again; My Deck must come back once, not be made a second
        // time.
        aBoot.Restart();
        Assert.Equal(TTDeckList.itsMyDeckID, Decks.GetDecks().Single().itsID);
    }

    [Fact]
    public void AV10DecklistFolderIsConvertedAndTheOldFolderRenamed()
    {
        // The same GUID is the item's root command ID and the layer's ID in its commands, so the
        // first loaded command can be matched to it.
        Guid aLayer = Guid.NewGuid();
        TTDeckItem aOldItem = new TTDeckItem { itsID = Guid.NewGuid().ToString(), itsRootCommandID = aLayer };
        aOldItem.SetOrder(1);
        TTDeckItem aOldMine = new TTDeckItem { itsID = Guid.NewGuid().ToString(), itsRootCommandID = Guid.NewGuid() };
        aOldMine.SetOrder(1);
        using TestBoot aBoot = Boot(theBeforeScene: () =>
        {
            string aOld = Path.Combine(Application.persistentDataPath, "decklist");
            TTDeck aDeck = new TTDeck { itsID = "olddeck", itsName = "Old Deck" };
            aDeck.SetOrder(-1);
            aDeck.GetDeckItemsForConverter().Add(aOldItem);
            WriteData(Path.Combine(aOld, "deck_olddeck.dat"), aDeck);
            File.WriteAllBytes(Path.Combine(aOld, "item_commands_" + aOldItem.itsID + ".dat"), TTDrawCommandBase.CommandsToBytes(LayerCommands(aLayer), new FileDataConverter()));
            File.WriteAllBytes(Path.Combine(aOld, "item_screenshot_" + aOldItem.itsID + ".png"), Png());
            // An old deck named My Deck under another ID: conversion must fold its item into the
            // fixed My Deck, not keep two decks of that name.
            TTDeck aMine = new TTDeck { itsID = "oldmine", itsName = "My Deck" };
            aMine.GetDeckItemsForConverter().Add(aOldMine);
            WriteData(Path.Combine(aOld, "deck_mine.dat"), aMine);
        });

        // Conversion moves the old folder rather than only deleting it: the old name is gone and
        // its deck file is found under backup_v1-0.
        Assert.False(Directory.Exists(Path.Combine(Application.persistentDataPath, "decklist")));
        Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "backup_v1-0", "deck_olddeck.dat")));
        TTDeck aConverted = Decks.GetDecks().Single(d => d.GetName() == "Old Deck");
        Assert.Equal("olddeck", aConverted.itsID);
        TTDeckItem aItem = Assert.Single(aConverted.GetDeckItems());
        Assert.Equal(aOldItem.itsID, aItem.itsID);
        // Width 4 shows the item's texture is the Png() written as its old screenshot.
        Assert.Equal(4, aItem.GetTexture().width);
        Assert.Equal(TTDeckList.itsMyDeckID, Decks.GetMyDeck().itsID);
        Assert.Equal(aOldMine.itsID, Assert.Single(Decks.GetMyDeck().GetDeckItems()).itsID);
        Assert.Single(Decks.GetDecks(), d => d.GetName() == "My Deck");

        // The converted commands are all five from the old file, starting with the layer they
        // create.
        List<TTDrawCommandBase> aCommands = Files.LoadCommands(aConverted, aItem, 0, out _, out _, out _, false);
        Assert.Equal(5, aCommands.Count);
        Assert.Equal(aLayer, aCommands[0].GetNodeID());
        TTSceneGraphLayer aLoaded = LoadItem(aItem);
        Assert.Single(aLoaded.GetLines());

        // A second start must not convert again or add decks: one Old Deck and one My Deck.
        aBoot.Restart();
        Assert.Single(Decks.GetDecks(), d => d.GetName() == "Old Deck");
        Assert.Single(Decks.GetDecks(), d => d.IsMyDeck);
    }

    [Fact]
    public void TheDecksMenuCreatesRenamesSelectsAndDeletesADeck()
    {
        const string kMenu = "Canvas/Menus/MenuDecks/RectTransformMenu/ProgrammaticContent/";
        // The newest deck's row comes first.
        const string kRow = kMenu + "DecksRowsViewport/DecksRowsContent/ButtonTemplate(Clone)/";
        // A Pro user (bought, Pro switched on) starts without an exception.
        TestBoot aBoot = null;
        // TestBoot.Output gives back what was printed while its action ran, so aBoot is assigned
        // inside it and disposed by the using below.
        string aStart = TestBoot.Output(() => aBoot = Boot(true, () => TTGlobals.SetSetting(TTSetting.IsPro, true)));
        using (aBoot)
        {
            Assert.DoesNotContain("Exception", aStart);
            aBoot.Send("tap Canvas/Menus/MenuWelcome/ButtonClose");
            OpenDecksMenu(aBoot);
            aBoot.Send("tap " + kMenu + "Header/ButtonAddDeck");
            // A name that another deck has, in any case, is numbered.
            aBoot.Send("type my deck");
            // The typed name matches "My Deck" apart from case, so the new deck gets " (2)" and is
            // selected at once.
            TTDeck aDeck = Decks.GetDecks().Single(d => d.GetName() == "my deck (2)");
            Assert.Same(aDeck, Decks.GetSelectedDeck());

            string anOldDir = DeckDir(aDeck);
            aBoot.Send("tap " + kRow + "ButtonMore");
            aBoot.Send("tap " + kRow + "ButtonRename");
            aBoot.Send("type Tour");
            Assert.Equal("Tour", aDeck.GetName());
            Assert.False(Directory.Exists(anOldDir));
            Assert.True(File.Exists(Path.Combine(DeckDir(aDeck), "data.dat")));

            // My Deck is selected in code first so that tapping the row, named by kRow without its
            // final slash, has a change to make.
            Decks.GetMyDeck().SetSelected();
            aBoot.Send("tap " + kRow.TrimEnd('/'));
            Assert.Same(aDeck, Decks.GetSelectedDeck());
            Assert.Equal(aDeck.itsID, Decks.GetLastOpenedDeckID());

            // The next start keeps the deck, its name and the selection.
            Assert.DoesNotContain("Exception", TestBoot.Output(aBoot.Restart));
            TTDeck aLoaded = Decks.GetSelectedDeck();
            Assert.Equal(aDeck.itsID, aLoaded.itsID);
            Assert.Equal("Tour", aLoaded.GetName());
            Assert.Equal(aDeck.itsID, Decks.GetLastOpenedDeckID());

            OpenDecksMenu(aBoot);
            aBoot.Send("tap " + kRow + "ButtonMore");
            aBoot.Send("tap " + kRow + "ButtonTrash");
            Assert.Equal("Do you really want to delete the deck <color=#ffffff><b>Tour</b></color>?", KGFAccessor.GetObject<TTGuiMenuManager>().GetPanelMenuYesNo().itsText.text);
            aBoot.Send("tap Canvas/Menus/MenuYesNo/ButtonYes");
            Assert.DoesNotContain(aLoaded, Decks.GetDecks());
            Assert.False(Directory.Exists(DeckDir(aLoaded)));
            // With the deck gone, both the selection and the last-opened ID fall back to My Deck.
            Assert.Same(Decks.GetMyDeck(), Decks.GetSelectedDeck());
            Assert.Equal(TTDeckList.itsMyDeckID, Decks.GetLastOpenedDeckID());
        }
    }

    [Fact]
    public void ADeckNamedWithASlashIsThereAtTheNextStart()
    {
        using TestBoot aBoot = Boot(true);
        // A '/' is a folder separator in a path built like DeckDir; the test checks only that the
        // name comes back whole after a restart.
        Decks.CreateDeck("Live/Tour");
        aBoot.Restart();
        Assert.Single(Decks.GetDecks(), d => d.GetName() == "Live/Tour");
    }

    // The decks menu, from its toggle in animation mode.
    static void OpenDecksMenu(TestBoot theBoot)
    {
        theBoot.Send("tap Canvas/LayerArea/ButtonDone");
        theBoot.Step(2);
        theBoot.Send("tap Canvas/PanelDecks/ToggleDecks");
    }

    [Fact]
    public void SelectedLayersAreSavedAsAnItemWithSnapshotAndSceneDocAndLoadBack()
    {
        using TestBoot aBoot = Boot();
        TTDeckItem aItem = SaveLayerAsItem();
        string aDir = Files.GetPathToDeckItem(aItem.GetDeck(), aItem);

        Assert.Same(Decks.GetMyDeck(), aItem.GetDeck());
        // Each file is checked by content: the preview must decode as an image and scene.cbor must
        // be in the V3 scene format.
        Assert.True(new Texture2D(0, 0).LoadImage(File.ReadAllBytes(Path.Combine(aDir, "preview.png"))));
        Assert.True(SceneDocSerializer.IsV3Format(File.ReadAllBytes(Path.Combine(aDir, "scene.cbor"))));
        Assert.True(File.Exists(Path.Combine(aDir, "data.dat")));
        // At least one blob is stored in the item folder beside the scene doc.
        Assert.NotEmpty(DeckBlobStore.EnumerateHashes(aDir));
        Assert.Equal(TTDeckItem.itsSerializerVersion, aItem.GetVersion());
        Assert.Equal(1, aItem.GetOrder());

        aBoot.Restart();
        TTDeckItem aLoadedItem = Assert.Single(Decks.GetMyDeck().GetDeckItems());
        Assert.Equal(aItem.itsID, aLoadedItem.itsID);
        Assert.NotNull(aLoadedItem.GetTexture());
        TTSceneGraphLayer aLayer = LoadItem(aLoadedItem);
        Assert.Single(aLayer.GetLines());
        Assert.True(aLayer.GetVertexCount() > 0);
    }

    [Fact]
    public void ABasicOwnDeckHoldsTenItemsAndTheEleventhShowsTheProMessage()
    {
        using TestBoot aBoot = Boot();
        // The basic limit is ten: all ten saves succeed and the eleventh below is refused.
        for (int i = 0; i < 10; i++)
        {
            SaveLayerAsItem();
        }
        Assert.Equal(10, Decks.GetMyDeck().GetDeckItems().Count);

        DrawLayer();
        // The add-item button is tapped from animation mode, one frame after switching to it.
        KGFAccessor.GetObject<TTData>().SetGuiMode(TTData.eGuiMode.eAnimation);
        aBoot.Step();
        TTGuiPanelDecks aPanel = KGFAccessor.GetObject<TTGuiPanelDecks>();
        aBoot.Send("tap " + TestBoot.PathOf(aPanel.itsButtonAddItem.transform));
        aBoot.Step(2);
        Assert.Equal(10, Decks.GetMyDeck().GetDeckItems().Count);
        Assert.Equal("More layers are a Velreno Pro feature.", KGFAccessor.GetObject<TTGuiMessageSystem>()._tmpTexts[0].text);

        // An item from a peer is refused the same way.
        Assert.False(Files.SaveDeckItemFromNetwork(Guid.NewGuid().ToString(), "item", Png(), new byte[] { 1 }, "127.0.0.1"));
        // The same payload is refused and then accepted, so only the purchase flag decides the
        // outcome.
        StoreStandIn.SetPurchasedForTest(true);
        Assert.True(Files.SaveDeckItemFromNetwork(Guid.NewGuid().ToString(), "item", Png(), new byte[] { 1 }, "127.0.0.1"));
        Assert.Equal(11, Decks.GetMyDeck().GetDeckItems().Count);
    }

    [Fact]
    public void AnItemDraggedOntoTheWorkspaceComesBackThereWithItsLineAndAnimation()
    {
        using TestBoot aBoot = Boot();
        aBoot.Send("tap Canvas/Menus/MenuWelcome/ButtonClose");
        // Screen coordinates: this drag draws in the workspace, and ButtonDone with two frames
        // leaves the new layer selected.
        aBoot.Send("drag Canvas/Workspace 800 500 1000 600");
        aBoot.Send("tap Canvas/LayerArea/ButtonDone");
        aBoot.Step(2);
        TTSceneGraphLayer aSaved = (TTSceneGraphLayer)SceneGraph.GetSceneGraphRootNodesSelected().Single();
        // Holding the Recording key during the second drag gives the layer its one animation,
        // checked below.
        aBoot.Send("key Recording down");
        aBoot.Send("drag Canvas/Workspace 900 550 1200 550 20");
        aBoot.Send("key Recording up");
        aBoot.Step(2);
        aBoot.Send("tap Canvas/PanelDecks/ButtonAddItem");
        aBoot.Step(2);

        // The newest item lies at the top of the strip, and the workspace begins right of it.
        aBoot.Send("drag Canvas/DeckItems 280 1005 1000 500");
        aBoot.Step(3);
        // Exactly one root layer other than the drawn one exists: the layer loaded from the item.
        TTSceneGraphLayer aLoaded = SceneGraph.GetSceneGraphRootLayers().Single(l => l != aSaved);
        // Animation mode baked the line into the layer's mesh, and the mesh comes back.
        Assert.NotEmpty(aLoaded.GetMeshes());
        // Vertex counts are compared mesh by mesh in order, so the same mesh layout must come
        // back.
        Assert.Equal(aSaved.GetMeshes().Select(m => m.GetMesh().vertexCount), aLoaded.GetMeshes().Select(m => m.GetMesh().vertexCount));
        Assert.Single(aSaved.GetNodeAnimations().GetAnimations());
        Assert.Single(aLoaded.GetNodeAnimations().GetAnimations());
        // The drop point (1000, 500) mapped to world space by the graphics camera; the layer's
        // position must match it to one decimal place.
        Vector3 aDrop = Locator.Resolve<ICameraManager>().GetCameraGraphics().GetCamera().ScreenToWorldPoint(new Vector3(1000f, 500f, 0f));
        Assert.Equal(aDrop.x, aLoaded.GetPositionGlobal().x, 1);
        Assert.Equal(aDrop.y, aLoaded.GetPositionGlobal().y, 1);

        // A press on the strip's empty part picks no item, so dragging it out loads nothing.
        aBoot.Send("drag Canvas/DeckItems 280 300 1000 500");
        aBoot.Step(3);
        Assert.Equal(2, SceneGraph.GetSceneGraphRootLayers().Count());
    }

    [Fact]
    public void ReorderedAndDeletedItemsKeepTheirOrderAtTheNextStart()
    {
        using TestBoot aBoot = Boot();
        TTDeckItem aFirst = SaveLayerAsItem();
        TTDeckItem aSecond = SaveLayerAsItem();
        TTDeckItem aThird = SaveLayerAsItem();

        // The strip shows third, second, first from the top; the first, dragged out and back above
        // the third, goes on top: the deck's order (bottom up) is second, third, first.
        aBoot.Send("tap Canvas/Menus/MenuWelcome/ButtonClose");
        aBoot.Send("drag Canvas/DeckItems 280 700 420 1060");
        Assert.Equal(new[] { aSecond, aThird, aFirst }, Decks.GetMyDeck().GetDeckItems());
        // Destroying the middle item deletes its folder and renumbers the rest: third 1, first 2.
        aSecond.Destroy();
        Assert.False(Directory.Exists(Files.GetPathToDeckItem(Decks.GetMyDeck(), aSecond)));
        Assert.Equal(new[] { 1, 2 }, Decks.GetMyDeck().GetDeckItems().Select(i => i.GetOrder()));

        aBoot.Restart();
        Assert.Equal(new[] { aThird.itsID, aFirst.itsID }, Decks.GetMyDeck().GetDeckItems().Select(i => i.itsID));
        Assert.Equal(new[] { 1, 2 }, Decks.GetMyDeck().GetDeckItems().Select(i => i.GetOrder()));
    }

    [Fact]
    public void AnItemFromAPeerIsSavedWithItsBlobsAndLoads()
    {
        using TestBoot aBoot = Boot();
        TTDeckItem aItem = SaveLayerAsItem();
        string aDir = Files.GetPathToDeckItem(aItem.GetDeck(), aItem);
        // Preview, scene doc and the item folder's blobs go into one bundle, which must unpack
        // again before being saved as a peer's item.
        byte[] aBundle = TTDeckItemBundle.Pack(Files.LoadScreenshot(aItem.GetDeck(), aItem), Files.LoadSceneDoc(aItem.GetDeck(), aItem), aDir);
        Assert.True(TTDeckItemBundle.TryUnpack(aBundle, out TTDeckItemBundle.Unpacked aUnpacked));

        // Saved under the sending item's ID, yet the result has its own ID, so the copy does not
        // share the original's ID in the same deck.
        Assert.True(Files.SaveDeckItemFromNetworkV3(aItem.itsID, "item", aUnpacked.Preview, aUnpacked.SceneCbor, aUnpacked.Blobs, "127.0.0.1"));
        TTDeckItem aReceived = Decks.GetMyDeck().GetDeckItems().Last();
        Assert.NotEqual(aItem.itsID, aReceived.itsID);
        Assert.Equal(2, aReceived.GetOrder());
        Assert.Equal(DeckBlobStore.EnumerateHashes(aDir).Count(), DeckBlobStore.EnumerateHashes(Files.GetPathToDeckItem(aReceived.GetDeck(), aReceived)).Count());
        Assert.Single(LoadItem(aReceived).GetLines());
    }

    [Fact]
    public void TheDecksReloadFromANewlyChosenFolder()
    {
        using TestBoot aBoot = Boot(true);
        string aDefault = DeckRoot;
        TTDeck aDeck = Decks.CreateDeck("Elsewhere");
        string aChosen = Path.Combine(aBoot.itsDataDir, "chosen");

        // As the save-path button of the decks menu does with the folder dialog's answer.
        KGFAccessor.GetObject<TTGuiMenuManager>().OpenMenuDecks(true);
        aBoot.Step();
        // The folder dialog takes its answer from this variable; it is cleared in finally so a
        // failed tap does not leave it set for later tests.
        Environment.SetEnvironmentVariable("VELRENO_FOLDER_DIALOG", aChosen);
        try
        {
            aBoot.Send("tap " + TestBoot.PathOf(KGFAccessor.GetObject<TTGuiMenuDecks>().itsButtonSavePath.transform));
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELRENO_FOLDER_DIALOG", null);
        }
        Assert.Equal(aChosen, DeckRoot);
        // Only My Deck is found in the new folder; the Elsewhere deck stays behind in the default
        // one.
        Assert.Equal(TTDeckList.itsMyDeckID, Decks.GetDecks().Single().itsID);
        Assert.True(File.Exists(Path.Combine(aChosen, "My Deck_" + TTDeckList.itsMyDeckID, "data.dat")));

        TTGlobals.SetSettingDeckSavePath(aDefault);
        // Pointing the setting back and reloading brings Elsewhere back, selected as before the
        // switch.
        Files.LoadDecksFromFile();
        Assert.Contains(Decks.GetDecks(), d => d.itsID == aDeck.itsID);
        Assert.Same(Decks.GetDecks().Single(d => d.itsID == aDeck.itsID), Decks.GetSelectedDeck());
    }

    // Rules

    [Fact]
    public void ALegacyCommandsFileLoadsWithItsTemplatesAndMeshCache()
    {
        Guid aLayer = Guid.NewGuid();
        TTDeckItem aItem = new TTDeckItem { itsID = Guid.NewGuid().ToString(), itsRootCommandID = aLayer };
        aItem.SetOrder(1);
        byte[] aCommands = null;
        using TestBoot aBoot = Boot(theBeforeScene: () =>
        {
            // The folder name follows the same name-underscore-ID rule as DeckDir.
            string aDeckDir = Path.Combine(Application.persistentDataPath, "decks", "My Deck_" + TTDeckList.itsMyDeckID);
            WriteData(Path.Combine(aDeckDir, "data.dat"), new TTDeck { itsID = TTDeckList.itsMyDeckID, itsName = "My Deck" });
            string aDir = Path.Combine(aDeckDir, aItem.itsID);
            WriteData(Path.Combine(aDir, "data.dat"), aItem);
            // Kept for the later checks: the stored commands must be these exact bytes, and the
            // mesh cache is written against their hash.
            aCommands = LegacyTemplateFile(aLayer);
            File.WriteAllBytes(Path.Combine(aDir, "commands.dat"), aCommands);
            MeshCacheSerializer.MeshCacheData aCache = new MeshCacheSerializer.MeshCacheData
            {
                Layers = new[] { new MeshCacheSerializer.CachedLayer { OriginalLayerGuid = aLayer, MeshGroups = new MeshCacheSerializer.CachedMeshGroup[0] } },
            };
            File.WriteAllBytes(Path.Combine(aDir, "commands.tmc"), MeshCacheSerializer.Serialize(aCache, DeckBlobStore.ComputeHash(aCommands), aDir));
        });

        TTDeckItem aLoaded = Assert.Single(Decks.GetMyDeck().GetDeckItems());
        // No scene.cbor was written, so the item is read through its legacy commands file.
        Assert.Null(Files.LoadSceneDoc(aLoaded.GetDeck(), aLoaded));
        Assert.Equal(aCommands, Files.LoadDeckItemCommands(aLoaded.GetDeck(), aLoaded));
        List<TTDrawCommandBase> aResult = Files.LoadCommands(aLoaded.GetDeck(), aLoaded, 0, out Dictionary<Guid, int> aMap, out DeckCommandSerializer.StoredTemplate[] aTemplates, out byte[] aMeshCache, false);
        // Four commands: the five of LayerCommands less the point LegacyTemplateFile removed.
        Assert.Equal(4, aResult.Count);
        Assert.Equal(aLayer, aResult[0].GetNodeID());
        Assert.Single(aTemplates);
        Assert.NotNull(aMeshCache);
        Store.SetLoadMeshCache(null);

        // With no bytes given, loading yields null rather than commands.
        Assert.Null(Files.LoadCommandsFromBytes(aLoaded.GetDeck(), aLoaded, 0, null, out _, out _, out _, false));
        Files.DeleteLegacyDeckItemArtefacts(aLoaded.GetDeck(), aLoaded);
        // Once the legacy artefacts are deleted, no commands file is read any more.
        Assert.Null(Files.LoadDeckItemCommands(aLoaded.GetDeck(), aLoaded));
    }

    // A template deck file: one layer template with one line and one instance of it.
    static byte[] LegacyTemplateFile(Guid theLayer)
    {
        List<TTDrawCommandBase> aTemplate = LayerCommands(theLayer);
        // Index 3 is the second added point, so the template line keeps one point.
        aTemplate.RemoveAt(3);
        return LegacyDeckFile.Write(2, aTemplate);
    }

    [Fact]
    public void TheSceneDocKeepsItsBlobsAndPrunesTheOthers()
    {
        using TestBoot aBoot = Boot();
        TTSceneGraphLayer aLayer = DrawLayer();
        string aDir = Path.Combine(aBoot.itsDataDir, "item");
        // A blob that nothing in the scene doc refers to, written before saving.
        byte[] aStray = DeckBlobStore.Write(aDir, new byte[] { 7, 7, 7 });

        SceneDocSerializer.SerializeResult aSaved = SceneDocSerializer.Serialize(aLayer.GetID(), Store, aDir);
        // Pruning keeps exactly the blobs the serialized doc lists as referenced.
        DeckBlobStore.DeleteUnreferenced(aDir, aSaved.ReferencedBlobHex);
        Assert.False(DeckBlobStore.Exists(aDir, aStray));
        Assert.Equal(aSaved.ReferencedBlobHex.Count, DeckBlobStore.EnumerateHashes(aDir).Count());

        // Reading back from the same folder gives the layer's root ID and its create-layer
        // command.
        SceneDocSerializer.DeserializeResult aRead = SceneDocSerializer.Deserialize(aSaved.Data, aDir);
        Assert.Equal(aLayer.GetID(), aRead.RootGuid);
        Assert.Contains(aRead.Commands, c => c is TTDrawCommandNodeCreateLayer && c.GetNodeID() == aLayer.GetID());
    }

    [Fact]
    public void AScreenshotIsWrittenToTheMediaFolder()
    {
        using TestBoot aBoot = Boot();
        DrawLayer();
        KGFAccessor.GetObject<TTData>().CaptureScreenshot();
        // Three frames pass before the media folder is checked, so the capture has been written by
        // then.
        aBoot.Step(3);

        string aPng = Assert.Single(Directory.GetFiles(TTGlobals.GetSettingSaveMediaLocation(), "SavedScreen*.png"));
        Assert.True(new Texture2D(0, 0).LoadImage(File.ReadAllBytes(aPng)));
        Assert.Equal("Screenshot saved.", KGFAccessor.GetObject<TTGuiMessageSystem>()._tmpTexts[0].text);
    }
}
