/*
 * Checks that draw commands survive encoding and decoding through the network and file converters.
 * It also checks that the scene document, mesh cache and deck serializers read back what they
 * wrote, and give empty results for input they reject. MakeAllKinds returns one command of each
 * kind in a fixed order, and the round-trip test reaches into its results by index, so the list
 * order and those indices must change together. MakeLine and MakeLineBlob build the line blob that
 * MakeSceneDoc points to by hash through a MemoryBlobStore. The mesh cache test writes real files
 * under a temporary directory and deletes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KGF.Network;
using UnityEngine;
using Xunit;

// The project's own serialization layer: draw commands and the serializers built on the converters,
// CBOR, blob store, normalizer and gzip.
[Collection("Engine")]
public class SerializationTests
{
    /// <summary>
    /// One layer Guid shared by the layer create, line init, animation commands, the group's first
    /// child and the delete list, so decoded references can be compared against a single known
    /// value.
    /// </summary>
    private static readonly Guid theLayerID = Guid.NewGuid();

    /// <summary>
    /// Fills every field of an animation-add command with distinct, mostly non-zero values, so a
    /// decoder that drops or swaps a field shows up as a mismatch in the round-trip asserts.
    /// </summary>
    private static TTDrawCommandAnimationAdd MakeAnimationAdd()
    {
        TTDrawCommandAnimationAdd aCommand = new TTDrawCommandAnimationAdd();
        aCommand.SetNodeID(theLayerID);
        aCommand.itsAnimationID = Guid.NewGuid();
        // The array is typed by the base key-frame class but holds concrete TTAnimationKeyFrame
        // items; the round-trip test checks that the decoded array comes back as the concrete
        // array type.
        aCommand.itsKeyFrames = new TTAnimationKeyFrameBase[]
        {
            new TTAnimationKeyFrame(0f, new Vector2(1f, 2f), Quaternion.identity, 1f, 0.5f, 1f),
            new TTAnimationKeyFrame(0.5f, new Vector2(3f, -4f), new Quaternion(0f, 0f, 0.7071f, 0.7071f), 2f, 0.25f, 0.5f),
        };
        aCommand.itsAnimationTypes = new List<TTAnimation.eAnimationType> { TTAnimation.eAnimationType.eTransform, TTAnimation.eAnimationType.eAlpha };
        aCommand.itsAnimationSpeedLocal = 1.5f;
        aCommand.itsLinearAnimationStrength = 0.75f;
        aCommand.itsAnimationCreateTime = 12.5f;
        aCommand.itsAnimationTimeOffset = 0.3f;
        aCommand.itsIsPaused = true;
        return aCommand;
    }

    // One command of every kind, in an order a scene could hold them.
    private static List<TTDrawCommandBase> MakeAllKinds()
    {
        // aLineID ties the init, add-point and finish commands to the same line.
        Guid aLineID = Guid.NewGuid();
        // Resulting indices: 0 include file, 1 layer, 2 line init, 3 add point, 4 finish, 5 group,
        // 6 image, 7 viewport, 8 animation add, 9 animation delete, 10 node delete; the round-trip
        // and shallow-copy tests cast by these positions.
        List<TTDrawCommandBase> aList = new List<TTDrawCommandBase>();

        TTDrawCommandIncludeFile aInclude = new TTDrawCommandIncludeFile();
        // The content includes 250, above the signed byte range, and the round-trip test compares
        // these four bytes exactly.
        aInclude.Init(Guid.NewGuid(), "image-key", new byte[] { 1, 2, 3, 250 });
        aList.Add(aInclude);

        TTDrawCommandNodeCreateLayer aLayer = new TTDrawCommandNodeCreateLayer();
        aLayer.Init(theLayerID, Guid.NewGuid(), Guid.NewGuid(), true, true, new Vector3(1f, 2f, 3f), 2f,
            new Quaternion(0f, 0.6f, 0f, 0.8f), 4f, 0.5f, 1.25f);
        aList.Add(aLayer);

        TTDrawCommandLineInit aInit = new TTDrawCommandLineInit();
        aInit.Init(aLineID, theLayerID, TTData.eBrush.eEraser, new Color(0.1f, 0.2f, 0.3f, 0.4f), 0.05f, true);
        aList.Add(aInit);

        TTDrawCommandLineAddPoint aPoint = new TTDrawCommandLineAddPoint();
        aPoint.Init(aLineID, new Vector3(-1f, 2.5f, -90f), 0.7f, new Color(0.9f, 0.8f, 0.7f, 0.6f), 3.25f, true);
        aList.Add(aPoint);

        TTDrawCommandLineFinish aFinish = new TTDrawCommandLineFinish();
        aFinish.Init(aLineID);
        aList.Add(aFinish);

        TTDrawCommandNodeCreateGroup aGroup = new TTDrawCommandNodeCreateGroup();
        aGroup.Init(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), true, Vector3.one, 1f, Quaternion.identity, 2f, 1f, 1f,
            new[] { theLayerID, Guid.NewGuid() });
        aList.Add(aGroup);

        TTDrawCommandNodeCreateImage aImage = new TTDrawCommandNodeCreateImage();
        // The image uses the same key string as the include-file command above.
        aImage.Init(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), true, Vector3.zero, 1f, Quaternion.identity,
            3f, 0f, 1f, "image-key");
        aList.Add(aImage);

        TTDrawCommandNodeCreateViewport aViewport = new TTDrawCommandNodeCreateViewport();
        // The display height 720 and the id "display-2" are read back and checked after decoding.
        aViewport.Init(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Vector3.zero, 1f, Quaternion.identity, 0f, 1f, 1f,
            1920, 16f / 9f, 1280, 720, "display-2");
        aList.Add(aViewport);

        aList.Add(MakeAnimationAdd());

        TTDrawCommandAnimationDelete aAnimationDelete = new TTDrawCommandAnimationDelete();
        aAnimationDelete.SetNodeID(theLayerID);
        aAnimationDelete.IsGroup = true;
        aList.Add(aAnimationDelete);

        TTDrawCommandNodeDelete aDelete = new TTDrawCommandNodeDelete();
        aDelete.Init(new List<Guid> { theLayerID, Guid.NewGuid() }, true);
        aList.Add(aDelete);
        return aList;
    }

    /// <summary>
    /// Shared comparison form: two commands count as equal when their file-converter encodings,
    /// written with false as the second argument, match byte for byte.
    /// </summary>
    private static byte[] Bytes(TTDrawCommandBase theCommand)
    {
        return theCommand.GetBytes(new FileDataConverter(), false);
    }

    [Fact]
    public void CommandsRoundTripThroughTheNetworkAndFileConverters()
    {
        List<TTDrawCommandBase> aCommands = MakeAllKinds();
        List<TTDrawCommandBase> aReadAll = new List<TTDrawCommandBase>();
        NetworkDataConverter aSendConverter = new NetworkDataConverter();
        foreach (TTDrawCommandBase aCommand in aCommands)
        {
            // The one send converter is reset before each encode, so aBytes holds this command's
            // payload without anything left over from the previous one.
            aSendConverter.ResetToStart();
            byte[] aBytes = aCommand.GetBytes(aSendConverter, true);
            // Each kind has its own static Decode, so the decoder is picked from the original's
            // runtime type; a new command kind needs an arm here, or the default arm throws.
            TTDrawCommandBase aRead = aCommand switch
            {
                TTDrawCommandLineInit => TTDrawCommandLineInit.Decode(new NetworkDataConverter(aBytes), true),
                TTDrawCommandLineAddPoint => TTDrawCommandLineAddPoint.Decode(new NetworkDataConverter(aBytes), true),
                TTDrawCommandLineFinish => TTDrawCommandLineFinish.Decode(new NetworkDataConverter(aBytes), true),
                TTDrawCommandNodeCreateLayer => TTDrawCommandNodeCreateLayer.Decode(new NetworkDataConverter(aBytes), true),
                TTDrawCommandNodeCreateGroup => TTDrawCommandNodeCreateGroup.Decode(new NetworkDataConverter(aBytes), true),
                TTDrawCommandNodeCreateImage => TTDrawCommandNodeCreateImage.Decode(new NetworkDataConverter(aBytes), true),
                TTDrawCommandNodeCreateViewport => TTDrawCommandNodeCreateViewport.Decode(new NetworkDataConverter(aBytes), true),
                TTDrawCommandNodeDelete => TTDrawCommandNodeDelete.Decode(new NetworkDataConverter(aBytes), true),
                TTDrawCommandIncludeFile => TTDrawCommandIncludeFile.Decode(new NetworkDataConverter(aBytes), true),
                TTDrawCommandAnimationAdd => TTDrawCommandAnimationAdd.Decode(new NetworkDataConverter(aBytes), true),
                TTDrawCommandAnimationDelete => TTDrawCommandAnimationDelete.Decode(new NetworkDataConverter(aBytes), true),
                _ => throw new InvalidOperationException(),
            };
            Assert.Equal(aCommand.GetType(), aRead.GetType());
            Assert.Equal(aCommand.GetNodeID(), aRead.GetNodeID());
            // Comparing file encodings covers every field the file form writes, whatever the
            // network form left out.
            Assert.Equal(Bytes(aCommand), Bytes(aRead));
            // Raw network payloads must never look like gzip, or the receiver would try to unpack them.
            Assert.False(CompressionManager.IsGZipCompressed(aBytes));
            aReadAll.Add(aRead);
        }
        // A file holds the same bytes, one command after the other.
        Assert.Equal(aCommands.Select(Bytes), TTDrawCommandBase.BytesToCommands(new FileDataConverter(TTDrawCommandBase.CommandsToBytes(aCommands, new FileDataConverter()))).Select(Bytes));

        // Each field comes back, not only the bytes that both sides write.
        TTDrawCommandLineAddPoint aPoint = (TTDrawCommandLineAddPoint)aReadAll[3];
        Assert.Equal(new Vector3(-1f, 2.5f, -90f), aPoint.GetPoint());
        // 0.6 is the alpha channel of the colour passed to the add-point command.
        Assert.Equal(0.6f, aPoint.itsColorA);
        Assert.True(aPoint.itsSimpleMode);
        TTDrawCommandLineInit aInit = (TTDrawCommandLineInit)aReadAll[2];
        Assert.Equal(theLayerID, aInit.itsLayerID);
        Assert.Equal(TTData.eBrush.eEraser, aInit.itsBrush);
        Assert.True(aInit.itsHasStartEnding);
        TTDrawCommandNodeCreateLayer aLayer = (TTDrawCommandNodeCreateLayer)aReadAll[1];
        Assert.Equal(new Vector3(1f, 2f, 3f), aLayer.itsPosition);
        // The recording node ID was generated, not given as a literal, so it is checked against
        // the command before encoding.
        Assert.Equal(((TTDrawCommandNodeCreateLayer)aCommands[1]).GetRecordingNodeID(), aLayer.GetRecordingNodeID());
        Assert.True(aLayer.itsIsBaked && aLayer.itsIsFavourite);
        Assert.Equal(new byte[] { 1, 2, 3, 250 }, ((TTDrawCommandIncludeFile)aReadAll[0]).itsFileContent);
        TTDrawCommandNodeCreateViewport aViewport = (TTDrawCommandNodeCreateViewport)aReadAll[7];
        Assert.Equal("display-2", aViewport.itsDisplayID);
        Assert.Equal(720, aViewport.itsDisplayHeight);
        Assert.Equal(((TTDrawCommandNodeCreateImage)aCommands[6]).GetImageID(), ((TTDrawCommandNodeCreateImage)aReadAll[6]).GetImageID());
        Assert.Equal(((TTDrawCommandNodeCreateGroup)aCommands[5]).itsSubObjects, ((TTDrawCommandNodeCreateGroup)aReadAll[5]).itsSubObjects);
        Assert.True(((TTDrawCommandNodeDelete)aReadAll[10]).itsRecursive);

        TTDrawCommandAnimationAdd anAnimation = (TTDrawCommandAnimationAdd)aReadAll[8];
        Assert.Equal(((TTDrawCommandAnimationAdd)aCommands[8]).itsAnimationID, anAnimation.itsAnimationID);
        Assert.Equal(((TTDrawCommandAnimationAdd)aCommands[8]).itsAnimationTypes, anAnimation.itsAnimationTypes);
        Assert.Equal(0.75f, anAnimation.itsLinearAnimationStrength);
        Assert.True(anAnimation.itsIsPaused);
        // Must be the concrete array type, not only the base one, because the next line casts an
        // element to TTAnimationKeyFrame.
        Assert.IsType<TTAnimationKeyFrame[]>(anAnimation.itsKeyFrames);
        TTAnimationKeyFrame aKey = (TTAnimationKeyFrame)anAnimation.itsKeyFrames[1];
        Assert.Equal(0.5f, aKey.GetTime());
        Assert.Equal(new Vector2(3f, -4f), aKey.itsPosition);
        Assert.Equal(2f, aKey.itsScale);
        // 0.7071 is the w part of the second key frame's quaternion.
        Assert.Equal(0.7071f, aKey.itsRotation.w);
    }

    [Fact]
    public void DecodeRejectsAnotherKind()
    {
        TTDrawCommandLineFinish aFinish = new TTDrawCommandLineFinish();
        aFinish.Init(Guid.NewGuid());
        byte[] aBytes = aFinish.GetBytes(new NetworkDataConverter(), true);
        // Bytes of a line-finish passed to the line-init decoder must raise FormatException
        // instead of being read as an init.
        Assert.Throws<FormatException>(() => TTDrawCommandLineInit.Decode(new NetworkDataConverter(aBytes), true));
    }

    [Fact]
    public void ShallowCopyKeepsStateAndOwnsItsChildList()
    {
        TTDrawCommandNodeCreateGroup aGroup = (TTDrawCommandNodeCreateGroup)MakeAllKinds()[5];
        // The load-command flag is set before copying, so the assert further down can show that
        // the copy carries it.
        aGroup.SetIsLoadCommand(true);
        TTDrawCommandNodeCreateGroup aCopy = (TTDrawCommandNodeCreateGroup)aGroup.GetShallowCopy();
        Guid aFirstChild = aGroup.itsSubObjects[0];
        // Writing into the copy's child list must leave the original's first child unchanged,
        // which shows the copy has its own list.
        aCopy.itsSubObjects[0] = Guid.NewGuid();
        // This overload of SetNodeID takes the Guid as a string.
        aCopy.SetNodeID(Guid.NewGuid().ToString());

        Assert.Equal(aFirstChild, aGroup.itsSubObjects[0]);
        Assert.NotEqual(aGroup.GetNodeID(), aCopy.GetNodeID());
        Assert.True(aCopy.GetIsLoadCommand());
        // The recording node ID is shared by original and copy even after the copy's node ID
        // changes.
        Assert.Equal(aGroup.GetRecordingNodeID(), aCopy.GetRecordingNodeID());
    }

    private static string NewRoot()
    {
        // Each call makes a new uniquely named directory under the temp path; the caller must
        // delete it.
        string aRoot = Path.Combine(Path.GetTempPath(), "velreno-serial-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(aRoot);
        return aRoot;
    }

    /// <summary>
    /// The smallest complete stroke: init, one point and finish, all under theLineID and pointing
    /// at theLayer.
    /// </summary>
    private static List<TTDrawCommandBase> MakeLine(Guid theLineID, Guid theLayer)
    {
        TTDrawCommandLineInit aInit = new TTDrawCommandLineInit();
        aInit.Init(theLineID, theLayer, TTData.eBrush.eLine, Color.white, 0.1f, false);
        TTDrawCommandLineAddPoint aPoint = new TTDrawCommandLineAddPoint();
        aPoint.Init(theLineID, new Vector3(1f, 1f, 0f), 0.1f, Color.white, 1f, false);
        TTDrawCommandLineFinish aFinish = new TTDrawCommandLineFinish();
        aFinish.Init(theLineID);
        return new List<TTDrawCommandBase> { aInit, aPoint, aFinish };
    }

    // A scene document with one layer whose lines live in a blob, the way SceneDocSerializer writes it.
    private static byte[] MakeSceneDoc(int theVersion, Guid theLayer, byte[] theLineBlobHash)
    {
        CborCodec.CborWriter aWriter = new CborCodec.CborWriter();
        // Top-level map of two pairs: key 1 holds the version, key 2 an array with a single layer
        // map. A definite-length CBOR header must match the number of pairs that follow, or the
        // reader misaligns.
        aWriter.WriteMapHeader(2);
        aWriter.WriteUInt(1); aWriter.WriteUInt((ulong)theVersion);
        aWriter.WriteUInt(2); aWriter.WriteArrayHeader(1);
        // Six pairs: key 1 with 0, key 2 the layer Guid as 16 bytes, key 5 the position as three
        // floats, key 7 the scale, key 99 an entry the reader must pass over, and key 27 the hash
        // of the line blob in the store.
        aWriter.WriteMapHeader(6);
        aWriter.WriteUInt(1); aWriter.WriteUInt(0);
        aWriter.WriteUInt(2); aWriter.WriteBytes(theLayer.ToByteArray());
        aWriter.WriteUInt(5); aWriter.WriteArrayHeader(3); aWriter.WriteFloat(1f); aWriter.WriteFloat(2f); aWriter.WriteFloat(3f);
        aWriter.WriteUInt(7); aWriter.WriteFloat(2f);
        aWriter.WriteUInt(99); aWriter.WriteText("unknown key is skipped");
        aWriter.WriteUInt(27); aWriter.WriteBytes(theLineBlobHash);
        return aWriter.Finish();
    }

    private static byte[] MakeLineBlob(List<TTDrawCommandBase> theCommands)
    {
        // The commands are normalized before being stored, as a blob holds them; the scene test
        // then checks that expansion gives the line a Guid other than MakePlaceholderGuid(0).
        List<TTDrawCommandBase> aNormalized = CommandNormalizer.NormalizeCommands(theCommands).NormalizedCommands;
        CborCodec.CborWriter aWriter = new CborCodec.CborWriter();
        // The blob is a CBOR array of byte strings, each one command's file-converter encoding.
        aWriter.WriteArrayHeader(aNormalized.Count);
        foreach (TTDrawCommandBase aCommand in aNormalized)
        {
            aWriter.WriteBytes(aCommand.GetBytes(new FileDataConverter(), false));
        }
        return aWriter.Finish();
    }

    [Fact]
    public void SceneDocExpandsLineBlobOntoTheLayer()
    {
        MemoryBlobStore aStore = new MemoryBlobStore();
        Guid aLayer = Guid.NewGuid();
        Guid aLine = Guid.NewGuid();
        // The store returns the hash under which it keeps the blob; the line is made under an
        // unrelated random layer, so the itsLayerID assert below shows the layer comes from the
        // document.
        byte[] aHash = aStore.Write(MakeLineBlob(MakeLine(aLine, Guid.NewGuid())));

        SceneDocSerializer.DeserializeResult aResult = SceneDocSerializer.Deserialize(MakeSceneDoc(SceneDocSerializer.VERSION, aLayer, aHash), aStore);

        Assert.Equal(SceneDocSerializer.VERSION, aResult.FormatVersion);
        Assert.Equal(aLayer, aResult.RootGuid);
        // 4 = the layer create built from the document map, plus init, point and finish expanded
        // from the blob.
        Assert.Equal(4, aResult.Commands.Count);
        TTDrawCommandNodeCreateLayer aCreate = Assert.IsType<TTDrawCommandNodeCreateLayer>(aResult.Commands[0]);
        Assert.Equal(new Vector3(1f, 2f, 3f), aCreate.itsPosition);
        // Position (1, 2, 3) and scale 2 are the floats written under keys 5 and 7.
        Assert.Equal(2f, aCreate.itsScale);
        TTDrawCommandLineInit aInit = Assert.IsType<TTDrawCommandLineInit>(aResult.Commands[1]);
        Assert.Equal(aLayer, aInit.itsLayerID);
        Assert.NotEqual(CommandNormalizer.MakePlaceholderGuid(0), aInit.GetNodeID());
        // The add point gets the same new line ID as the init, so the stroke still holds together
        // after expansion.
        Assert.Equal(aInit.GetNodeID(), aResult.Commands[2].GetNodeID());
        Assert.IsType<TTDrawCommandLineFinish>(aResult.Commands[3]);
    }

    [Fact]
    public void SceneDocRejectsOtherVersions()
    {
        MemoryBlobStore aStore = new MemoryBlobStore();
        byte[] aHash = aStore.Write(MakeLineBlob(MakeLine(Guid.NewGuid(), Guid.NewGuid())));

        // A newer version is reported back in FormatVersion, but no commands are produced.
        SceneDocSerializer.DeserializeResult aResult = SceneDocSerializer.Deserialize(MakeSceneDoc(SceneDocSerializer.VERSION + 1, Guid.NewGuid(), aHash), aStore);
        Assert.Equal(SceneDocSerializer.VERSION + 1, aResult.FormatVersion);
        Assert.Empty(aResult.Commands);

        // Input that ends partway through is rejected with version 0 and an empty command list
        // instead of an exception.
        SceneDocSerializer.DeserializeResult aBroken = SceneDocSerializer.Deserialize(new byte[] { 0xA2, 0x01 }, aStore);
        Assert.Equal(0, aBroken.FormatVersion);
        Assert.Empty(aBroken.Commands);
    }

    [Fact]
    public void MeshCacheRoundTripsAndChecksVersion()
    {
        string aRoot = NewRoot();
        try
        {
            // One mesh group: three vertices with colours and a single triangle, enough to compare
            // arrays after the round trip.
            MeshCacheSerializer.CachedMeshGroup aGroup = new MeshCacheSerializer.CachedMeshGroup
            {
                IsEraser = false,
                Vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f) },
                Colors = new[] { new Color32(255, 0, 0, 255), new Color32(0, 255, 0, 255), new Color32(0, 0, 255, 128) },
                Triangles = new[] { 0, 1, 2 },
            };
            Guid aLayer = Guid.NewGuid();
            MeshCacheSerializer.MeshCacheData aData = new MeshCacheSerializer.MeshCacheData
            {
                Layers = new[] { new MeshCacheSerializer.CachedLayer { OriginalLayerGuid = aLayer, TemplateIndex = 3, MeshGroups = new[] { aGroup } } },
            };
            // A blob written before Serialize; the assert after it shows that Serialize leaves
            // nothing stored under this hash.
            byte[] aStale = DeckBlobStore.Write(aRoot, new byte[] { 1 });
            // Only hashed, never stored: the sidecar is tied to this commands hash, and a
            // different hash must make Deserialize return no data.
            byte[] aCommandsHash = DeckBlobStore.ComputeHash(new byte[] { 2 });

            byte[] aSidecar = MeshCacheSerializer.Serialize(aData, aCommandsHash, aRoot);
            Assert.False(DeckBlobStore.Exists(aRoot, aStale));

            MeshCacheSerializer.DeserializeResult aRead = MeshCacheSerializer.Deserialize(aSidecar, aCommandsHash, aRoot);
            Assert.NotNull(aRead.Data);
            MeshCacheSerializer.CachedLayer aLayerRead = Assert.Single(aRead.Data.Layers);
            Assert.Equal(aLayer, aLayerRead.OriginalLayerGuid);
            Assert.Equal(3, aLayerRead.TemplateIndex);
            Assert.Equal(aGroup.Vertices, aLayerRead.MeshGroups[0].Vertices);
            Assert.Equal(aGroup.Triangles, aLayerRead.MeshGroups[0].Triangles);

            Assert.Null(MeshCacheSerializer.Deserialize(aSidecar, DeckBlobStore.ComputeHash(new byte[] { 3 }), aRoot).Data);

            // The sidecar is gzip data; changing the byte at offset 4 of its uncompressed form and
            // compressing again must make Deserialize return no data.
            byte[] aRaw = CompressionManager.Decompress(aSidecar);
            aRaw[4] = 9;
            Assert.Null(MeshCacheSerializer.Deserialize(CompressionManager.Compress(aRaw), aCommandsHash, aRoot).Data);
            // Three bytes that are not a sidecar give null Data rather than an exception.
            Assert.Null(MeshCacheSerializer.Deserialize(new byte[] { 1, 2, 3 }, aCommandsHash, aRoot).Data);
        }
        finally
        {
            // Removes the temporary root together with every blob written into it, even when an
            // assert fails.
            Directory.Delete(aRoot, true);
        }
    }

    // A v2 deck item: one layer template (placeholder Guids) and one instance of it.
    private static byte[] MakeDeckV1(byte theVersion, Guid theLayer, Guid theLine)
    {
        // The layer create comes first, followed by the three line commands that point at it.
        TTDrawCommandNodeCreateLayer aCreate = new TTDrawCommandNodeCreateLayer();
        aCreate.Init(theLayer, Guid.NewGuid(), Guid.NewGuid(), false, false, Vector3.zero, 1f, Quaternion.identity, 0f, 1f, 1f);
        List<TTDrawCommandBase> aTemplate = new List<TTDrawCommandBase> { aCreate };
        aTemplate.AddRange(MakeLine(theLine, theLayer));
        // theVersion goes into the file as written, so the test can produce both accepted and
        // rejected versions.
        return LegacyDeckFile.Write(theVersion, aTemplate);
    }

    [Fact]
    public void DeckCommandsExpandTemplatesAndCheckVersion()
    {
        Guid aLayer = Guid.NewGuid();
        Guid aLine = Guid.NewGuid();

        DeckCommandSerializer.DeserializeResult aResult = DeckCommandSerializer.DeserializeV1(MakeDeckV1(2, aLayer, aLine));
        Assert.Equal(aLayer, aResult.RootGuid);
        // 4 = the layer create plus init, point and finish of the one line.
        Assert.Equal(4, aResult.Commands.Count);
        // The Guids come back as the ones passed in, and the line init points at that layer again.
        Assert.Equal(aLayer, aResult.Commands[0].GetNodeID());
        Assert.Equal(aLine, aResult.Commands[1].GetNodeID());
        Assert.Equal(aLayer, ((TTDrawCommandLineInit)aResult.Commands[1]).itsLayerID);

        // With true as the second argument, only one command comes back from the same file.
        Assert.Single(DeckCommandSerializer.DeserializeV1(MakeDeckV1(2, aLayer, aLine), true).Commands);
        // Version 3 is rejected and gives no commands.
        Assert.Empty(DeckCommandSerializer.DeserializeV1(MakeDeckV1(3, aLayer, aLine)).Commands);
        byte[] aWrongMagic = MakeDeckV1(2, aLayer, aLine);
        // Changing only the first byte makes the file unreadable, and the result is empty.
        aWrongMagic[0] = 0x11;
        Assert.Empty(DeckCommandSerializer.DeserializeV1(aWrongMagic).Commands);
    }
}
