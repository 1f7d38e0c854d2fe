using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KGF.Network;
using UnityEngine;
using Xunit;

// The project's own serialization layer: converters, draw commands, CBOR, blob store, normalizer, gzip,
// and the serializers built on them.
[Collection("Engine")]
public class SerializationTests
{
    private static readonly Guid theLayerID = Guid.NewGuid();

    private static TTDrawCommandAnimationAdd MakeAnimationAdd()
    {
        TTDrawCommandAnimationAdd aCommand = new TTDrawCommandAnimationAdd();
        aCommand.SetNodeID(theLayerID);
        aCommand.itsAnimationID = Guid.NewGuid();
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
        Guid aLineID = Guid.NewGuid();
        List<TTDrawCommandBase> aList = new List<TTDrawCommandBase>();

        TTDrawCommandIncludeFile aInclude = new TTDrawCommandIncludeFile();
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
        aImage.Init(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), true, Vector3.zero, 1f, Quaternion.identity,
            3f, 0f, 1f, "image-key");
        aList.Add(aImage);

        TTDrawCommandNodeCreateViewport aViewport = new TTDrawCommandNodeCreateViewport();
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
            aSendConverter.ResetToStart();
            byte[] aBytes = aCommand.GetBytes(aSendConverter, true);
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
        Assert.Equal(0.6f, aPoint.itsColorA);
        Assert.True(aPoint.itsSimpleMode);
        TTDrawCommandLineInit aInit = (TTDrawCommandLineInit)aReadAll[2];
        Assert.Equal(theLayerID, aInit.itsLayerID);
        Assert.Equal(TTData.eBrush.eEraser, aInit.itsBrush);
        Assert.True(aInit.itsHasStartEnding);
        TTDrawCommandNodeCreateLayer aLayer = (TTDrawCommandNodeCreateLayer)aReadAll[1];
        Assert.Equal(new Vector3(1f, 2f, 3f), aLayer.itsPosition);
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
        Assert.IsType<TTAnimationKeyFrame[]>(anAnimation.itsKeyFrames);
        TTAnimationKeyFrame aKey = (TTAnimationKeyFrame)anAnimation.itsKeyFrames[1];
        Assert.Equal(0.5f, aKey.GetTime());
        Assert.Equal(new Vector2(3f, -4f), aKey.itsPosition);
        Assert.Equal(2f, aKey.itsScale);
        Assert.Equal(0.7071f, aKey.itsRotation.w);
    }

    [Fact]
    public void DecodeRejectsAnotherKind()
    {
        TTDrawCommandLineFinish aFinish = new TTDrawCommandLineFinish();
        aFinish.Init(Guid.NewGuid());
        byte[] aBytes = aFinish.GetBytes(new NetworkDataConverter(), true);
        Assert.Throws<FormatException>(() => TTDrawCommandLineInit.Decode(new NetworkDataConverter(aBytes), true));
    }

    [Fact]
    public void ShallowCopyKeepsStateAndOwnsItsChildList()
    {
        TTDrawCommandNodeCreateGroup aGroup = (TTDrawCommandNodeCreateGroup)MakeAllKinds()[5];
        aGroup.SetIsLoadCommand(true);
        TTDrawCommandNodeCreateGroup aCopy = (TTDrawCommandNodeCreateGroup)aGroup.GetShallowCopy();
        Guid aFirstChild = aGroup.itsSubObjects[0];
        aCopy.itsSubObjects[0] = Guid.NewGuid();
        aCopy.SetNodeID(Guid.NewGuid().ToString());

        Assert.Equal(aFirstChild, aGroup.itsSubObjects[0]);
        Assert.NotEqual(aGroup.GetNodeID(), aCopy.GetNodeID());
        Assert.True(aCopy.GetIsLoadCommand());
        Assert.Equal(aGroup.GetRecordingNodeID(), aCopy.GetRecordingNodeID());
    }

    [Fact]
    public void NetworkConverterIsLittleEndianWithPrefixedStrings()
    {
        NetworkDataConverter aConverter = new NetworkDataConverter();
        aConverter.Add(1);
        aConverter.Add("hé");
        Assert.Equal(new byte[] { 1, 0, 0, 0, 3, 0, 0, 0, (byte)'h', 0xC3, 0xA9 }, aConverter.GetBytes());

        aConverter.ResetToStart();
        aConverter.Add(true);
        aConverter.Add((byte)200);
        aConverter.Add(new byte[] { 9, 8 });
        aConverter.Add(-5);
        aConverter.Add(long.MinValue);
        aConverter.Add(Math.PI);
        aConverter.Add(-2.5f);
        aConverter.Add("Ω name");

        // A written converter reads back its own bytes, and so does one made from them.
        foreach (NetworkDataConverter aReader in new[] { aConverter, new NetworkDataConverter(aConverter.GetBytes()) })
        {
            Assert.True(aReader.ReadBool());
            Assert.Equal(200, aReader.ReadByte());
            Assert.Equal(new byte[] { 9, 8 }, aReader.ReadData());
            Assert.Equal(-5, aReader.ReadInt());
            Assert.Equal(long.MinValue, aReader.ReadLong());
            Assert.Equal(Math.PI, aReader.ReadDouble());
            Assert.Equal(-2.5f, aReader.ReadFloat());
            Assert.True(aReader.HasBytesLeft());
            Assert.Equal("Ω name", aReader.ReadString());
            Assert.False(aReader.HasBytesLeft());
            Assert.Equal(aConverter.GetBytes().Length, aReader.GetByteIndex());
            Assert.Throws<FormatException>(() => aReader.ReadInt());
        }
    }

    [Fact]
    public void FileConverterReadsWhatItWrote()
    {
        FileDataConverter aWriter = new FileDataConverter();
        aWriter.Add((byte)7);
        aWriter.Add(123456);
        aWriter.Add(9876543210L);
        aWriter.Add("deck name");
        aWriter.Add(new byte[] { 4, 5, 6 });
        aWriter.Add(1.5f);
        aWriter.Add(false);

        FileDataConverter aReader = new FileDataConverter(aWriter.GetBytes());
        Assert.Equal(7, aReader.ReadByte());
        Assert.Equal(123456, aReader.ReadInt());
        Assert.Equal(9876543210L, aReader.ReadLong());
        Assert.Equal("deck name", aReader.ReadString());
        Assert.Equal(new byte[] { 4, 5, 6 }, aReader.ReadData());
        Assert.Equal(1.5f, aReader.ReadFloat());
        Assert.False(aReader.ReadBool());
        Assert.False(aReader.HasBytesLeft());
    }

    [Fact]
    public void CborUsesStandardEncoding()
    {
        CborCodec.CborWriter aWriter = new CborCodec.CborWriter();
        aWriter.WriteMapHeader(2);
        aWriter.WriteUInt(500);
        aWriter.WriteFloat(1.5f);
        aWriter.WriteText("a");
        aWriter.WriteBool(true);
        // Examples from RFC 8949 appendix A.
        Assert.Equal(new byte[] { 0xA2, 0x19, 0x01, 0xF4, 0xFA, 0x3F, 0xC0, 0x00, 0x00, 0x61, 0x61, 0xF5 }, aWriter.Finish());

        CborCodec.CborWriter aBig = new CborCodec.CborWriter();
        aBig.WriteUInt(1000000000000);
        aBig.WriteBytes(new byte[] { 1, 2, 3, 4 });
        aBig.WriteArrayHeader(24);
        Assert.Equal(new byte[] { 0x1B, 0, 0, 0, 0xE8, 0xD4, 0xA5, 0x10, 0x00, 0x44, 1, 2, 3, 4, 0x98, 24 }, aBig.Finish());
    }

    [Fact]
    public void CborRoundTripsAndSkips()
    {
        CborCodec.CborWriter aWriter = new CborCodec.CborWriter();
        aWriter.WriteArrayHeader(4);
        aWriter.WriteMapHeader(2);
        aWriter.WriteUInt(1); aWriter.WriteText("nested ü");
        aWriter.WriteUInt(2); aWriter.WriteArrayHeader(3); aWriter.WriteFloat(-0.25f); aWriter.WriteBool(false); aWriter.WriteBytes(new byte[300]);
        aWriter.WriteBytes(new byte[] { 4, 9, 9 });
        aWriter.WriteUInt(ulong.MaxValue);
        aWriter.WriteBytes(new byte[0]);
        byte[] aData = aWriter.Finish();

        CborCodec.CborReader aReader = new CborCodec.CborReader(aData);
        Assert.Equal(4, aReader.ReadArrayHeader());
        int aMapStart = aReader.Position;
        Assert.Equal(2, aReader.ReadMapHeader());
        Assert.Equal(1UL, aReader.ReadUInt());
        Assert.Equal("nested ü", aReader.ReadText());
        Assert.Equal(2UL, aReader.ReadUInt());
        Assert.Equal(3, aReader.ReadArrayHeader());
        Assert.Equal(-0.25f, aReader.ReadFloat());
        Assert.False(aReader.ReadBool());
        Assert.Equal(300, aReader.ReadBytes().Length);
        int aAfterMap = aReader.Position;

        aReader.Seek(aMapStart);
        aReader.Skip();
        Assert.Equal(aAfterMap, aReader.Position);
        aReader.SkipBytesPeekFirst(out byte aFirst);
        Assert.Equal(4, aFirst);
        Assert.Equal(ulong.MaxValue, aReader.ReadUInt());
        aReader.SkipBytesPeekFirst(out aFirst);
        Assert.Equal(0, aFirst);
        Assert.Equal(aData.Length, aReader.Position);
        Assert.Throws<FormatException>(() => aReader.ReadUInt());

        CborCodec.CborReader aWrongType = new CborCodec.CborReader(aData);
        Assert.Throws<FormatException>(() => aWrongType.ReadMapHeader());
    }

    private static string NewRoot()
    {
        string aRoot = Path.Combine(Path.GetTempPath(), "velreno-serial-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(aRoot);
        return aRoot;
    }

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

    private static byte[] AllBytes(List<TTDrawCommandBase> theCommands)
    {
        return TTDrawCommandBase.CommandsToBytes(theCommands, new FileDataConverter());
    }

    [Fact]
    public void NormalizerMakesEqualContentEqualAndRemapsBack()
    {
        Guid aLineA = Guid.NewGuid();
        List<TTDrawCommandBase> aLine = MakeLine(aLineA, theLayerID);
        List<TTDrawCommandBase> aOther = MakeLine(Guid.NewGuid(), Guid.NewGuid());

        List<TTDrawCommandBase> aNormalized = CommandNormalizer.NormalizeCommands(aLine).NormalizedCommands;
        Assert.Equal(AllBytes(aNormalized), AllBytes(CommandNormalizer.NormalizeCommands(aOther).NormalizedCommands));
        Assert.Equal(CommandNormalizer.MakePlaceholderGuid(0), aNormalized[0].GetNodeID());
        Assert.Equal(CommandNormalizer.MakePlaceholderGuid(1), ((TTDrawCommandLineInit)aNormalized[0]).itsLayerID);
        Assert.NotEqual(CommandNormalizer.MakePlaceholderGuid(0), CommandNormalizer.MakePlaceholderGuid(1));
        // The input is left alone.
        Assert.Equal(aLineA, aLine[0].GetNodeID());

        Dictionary<Guid, Guid> aBack = new Dictionary<Guid, Guid>
        {
            [CommandNormalizer.MakePlaceholderGuid(0)] = aLineA,
            [CommandNormalizer.MakePlaceholderGuid(1)] = theLayerID,
        };
        List<TTDrawCommandBase> aRemapped = CommandNormalizer.RemapCommands(aNormalized, aBack);
        Assert.Equal(AllBytes(aLine), AllBytes(aRemapped));
        Assert.Equal(CommandNormalizer.MakePlaceholderGuid(0), aNormalized[1].GetNodeID());
    }

    [Fact]
    public void RemapCoversEveryReferencedGuid()
    {
        List<TTDrawCommandBase> aCommands = MakeAllKinds();
        TTDrawCommandNodeCreateGroup aGroup = (TTDrawCommandNodeCreateGroup)aCommands[5];
        TTDrawCommandNodeCreateImage aImage = (TTDrawCommandNodeCreateImage)aCommands[6];
        TTDrawCommandAnimationAdd aAnimation = (TTDrawCommandAnimationAdd)aCommands[8];
        Guid aNewLayer = Guid.NewGuid();
        Guid aNewImage = Guid.NewGuid();
        Guid aNewAnimation = Guid.NewGuid();
        Guid aNewRecording = Guid.NewGuid();
        Dictionary<Guid, Guid> aMapping = new Dictionary<Guid, Guid>
        {
            [theLayerID] = aNewLayer,
            [aImage.GetImageID()] = aNewImage,
            [aAnimation.itsAnimationID] = aNewAnimation,
            [aGroup.GetRecordingNodeID()] = aNewRecording,
        };
        List<TTDrawCommandBase> aRemapped = CommandNormalizer.RemapCommands(aCommands, aMapping);

        Assert.Equal(aNewLayer, aRemapped[1].GetNodeID());
        Assert.Equal(aNewLayer, ((TTDrawCommandLineInit)aRemapped[2]).itsLayerID);
        Assert.Equal(aNewLayer, ((TTDrawCommandNodeCreateGroup)aRemapped[5]).itsSubObjects[0]);
        Assert.Equal(theLayerID, aGroup.itsSubObjects[0]);
        Assert.Equal(aNewRecording, ((TTDrawCommandNodeCreateGroup)aRemapped[5]).GetRecordingNodeID());
        Assert.Equal(aNewImage, ((TTDrawCommandNodeCreateImage)aRemapped[6]).GetImageID());
        Assert.Equal(aNewAnimation, ((TTDrawCommandAnimationAdd)aRemapped[8]).itsAnimationID);
        Assert.Equal(aNewLayer, ((TTDrawCommandNodeDelete)aRemapped[10]).itsNodeIDs[0]);
        Assert.Equal(theLayerID, ((TTDrawCommandNodeDelete)aCommands[10]).itsNodeIDs[0]);
        // Unmapped Guids stay.
        Assert.Equal(aCommands[3].GetNodeID(), aRemapped[3].GetNodeID());
    }

    [Fact]
    public void CompressionRoundTrips()
    {
        byte[] aData = Enumerable.Range(0, 5000).Select(i => (byte)(i % 17)).ToArray();
        byte[] aPacked = CompressionManager.Compress(aData);
        Assert.True(CompressionManager.IsGZipCompressed(aPacked));
        Assert.True(aPacked.Length < aData.Length);
        Assert.Equal(aData, CompressionManager.Decompress(aPacked));
        Assert.Empty(CompressionManager.Decompress(CompressionManager.Compress(new byte[0])));
        Assert.False(CompressionManager.IsGZipCompressed(aData));
        Assert.ThrowsAny<Exception>(() => CompressionManager.Decompress(new byte[] { 0x1f, 0x8b, 1, 2, 3 }));
    }

    // A scene document with one layer whose lines live in a blob, the way SceneDocSerializer writes it.
    private static byte[] MakeSceneDoc(int theVersion, Guid theLayer, byte[] theLineBlobHash)
    {
        CborCodec.CborWriter aWriter = new CborCodec.CborWriter();
        aWriter.WriteMapHeader(2);
        aWriter.WriteUInt(1); aWriter.WriteUInt((ulong)theVersion);
        aWriter.WriteUInt(2); aWriter.WriteArrayHeader(1);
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
        List<TTDrawCommandBase> aNormalized = CommandNormalizer.NormalizeCommands(theCommands).NormalizedCommands;
        CborCodec.CborWriter aWriter = new CborCodec.CborWriter();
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
        byte[] aHash = aStore.Write(MakeLineBlob(MakeLine(aLine, Guid.NewGuid())));

        SceneDocSerializer.DeserializeResult aResult = SceneDocSerializer.Deserialize(MakeSceneDoc(SceneDocSerializer.VERSION, aLayer, aHash), aStore);

        Assert.Equal(SceneDocSerializer.VERSION, aResult.FormatVersion);
        Assert.Equal(aLayer, aResult.RootGuid);
        Assert.Equal(4, aResult.Commands.Count);
        TTDrawCommandNodeCreateLayer aCreate = Assert.IsType<TTDrawCommandNodeCreateLayer>(aResult.Commands[0]);
        Assert.Equal(new Vector3(1f, 2f, 3f), aCreate.itsPosition);
        Assert.Equal(2f, aCreate.itsScale);
        TTDrawCommandLineInit aInit = Assert.IsType<TTDrawCommandLineInit>(aResult.Commands[1]);
        Assert.Equal(aLayer, aInit.itsLayerID);
        Assert.NotEqual(CommandNormalizer.MakePlaceholderGuid(0), aInit.GetNodeID());
        Assert.Equal(aInit.GetNodeID(), aResult.Commands[2].GetNodeID());
        Assert.IsType<TTDrawCommandLineFinish>(aResult.Commands[3]);
    }

    [Fact]
    public void SceneDocRejectsOtherVersions()
    {
        MemoryBlobStore aStore = new MemoryBlobStore();
        byte[] aHash = aStore.Write(MakeLineBlob(MakeLine(Guid.NewGuid(), Guid.NewGuid())));

        SceneDocSerializer.DeserializeResult aResult = SceneDocSerializer.Deserialize(MakeSceneDoc(SceneDocSerializer.VERSION + 1, Guid.NewGuid(), aHash), aStore);
        Assert.Equal(SceneDocSerializer.VERSION + 1, aResult.FormatVersion);
        Assert.Empty(aResult.Commands);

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
            byte[] aStale = DeckBlobStore.Write(aRoot, new byte[] { 1 });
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

            byte[] aRaw = CompressionManager.Decompress(aSidecar);
            aRaw[4] = 9;
            Assert.Null(MeshCacheSerializer.Deserialize(CompressionManager.Compress(aRaw), aCommandsHash, aRoot).Data);
            Assert.Null(MeshCacheSerializer.Deserialize(new byte[] { 1, 2, 3 }, aCommandsHash, aRoot).Data);
        }
        finally
        {
            Directory.Delete(aRoot, true);
        }
    }

    // A v2 deck item: one layer template (placeholder Guids) and one instance of it.
    private static byte[] MakeDeckV1(byte theVersion, Guid theLayer, Guid theLine)
    {
        TTDrawCommandNodeCreateLayer aCreate = new TTDrawCommandNodeCreateLayer();
        aCreate.Init(theLayer, Guid.NewGuid(), Guid.NewGuid(), false, false, Vector3.zero, 1f, Quaternion.identity, 0f, 1f, 1f);
        List<TTDrawCommandBase> aTemplate = new List<TTDrawCommandBase> { aCreate };
        aTemplate.AddRange(MakeLine(theLine, theLayer));
        return LegacyDeckFile.Write(theVersion, aTemplate);
    }

    [Fact]
    public void DeckCommandsExpandTemplatesAndCheckVersion()
    {
        Guid aLayer = Guid.NewGuid();
        Guid aLine = Guid.NewGuid();

        DeckCommandSerializer.DeserializeResult aResult = DeckCommandSerializer.DeserializeV1(MakeDeckV1(2, aLayer, aLine));
        Assert.Equal(aLayer, aResult.RootGuid);
        Assert.Equal(4, aResult.Commands.Count);
        Assert.Equal(aLayer, aResult.Commands[0].GetNodeID());
        Assert.Equal(aLine, aResult.Commands[1].GetNodeID());
        Assert.Equal(aLayer, ((TTDrawCommandLineInit)aResult.Commands[1]).itsLayerID);

        Assert.Single(DeckCommandSerializer.DeserializeV1(MakeDeckV1(2, aLayer, aLine), true).Commands);
        Assert.Empty(DeckCommandSerializer.DeserializeV1(MakeDeckV1(3, aLayer, aLine)).Commands);
        byte[] aWrongMagic = MakeDeckV1(2, aLayer, aLine);
        aWrongMagic[0] = 0x11;
        Assert.Empty(DeckCommandSerializer.DeserializeV1(aWrongMagic).Commands);
    }
}
