/*
 * Turns session messages into bytes and back through a NetworkDataConverter. A sender sets a
 * message's fields and calls GetBytes, which runs the subclass's Write on the converter and
 * returns the converter's bytes; a receiver calls the static Decode, which makes a new instance
 * and runs Read on it. Abstract bases for node lists, flag dictionaries and aim trails write their
 * shared fields first, and subclasses call base.Write and base.Read before handling their own
 * fields, so the shared fields lead the payload. The block message has its own Decode because it
 * does not derive from the generic base, and the big-data message can also be stored through
 * ISerializable.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using KGF.Network;
using UnityEngine;

// A session message writes its fields to a NetworkDataConverter and Decode reads them back in the same order.
public abstract class TTNetworkMessageBase
{
    /// <summary>
    /// The caller supplies the converter; GetObjectData below passes a new one each time.
    /// </summary>
    public byte[] GetBytes(NetworkDataConverter theConverter)
    {
        Write(theConverter);
        return theConverter.GetBytes();
    }

    /// <summary>
    /// Write and Read must handle the same fields, with the same types, in the same order: a field
    /// added to only one of them shifts every value read after it.
    /// </summary>
    protected abstract void Write(NetworkDataConverter theConverter);
    protected abstract void Read(NetworkDataConverter theConverter);

}

/// <summary>
/// The constraint refers back to the subclass itself, so Decode on TTNetworkMessageFloat returns a
/// TTNetworkMessageFloat, and new T() needs a public parameterless constructor.
/// </summary>
public abstract class TTNetworkMessage<T> : TTNetworkMessageBase where T : TTNetworkMessage<T>, new()
{
    /// <summary>
    /// Because the instance comes from new T(), field initializers have already run, so the lists
    /// and dictionaries that Read fills exist and start out empty.
    /// </summary>
    public static T Decode(NetworkDataConverter theConverter)
    {
        T aMessage = new T();
        aMessage.Read(theConverter);
        return aMessage;
    }
}

// Only opened with `using static` by TTDisplayManager.
public static partial class TTNetworkMessageServerToClient
{
}

public class TTNetworkMessageString : TTNetworkMessage<TTNetworkMessageString>
{
    public string itsString;

    protected override void Write(NetworkDataConverter theConverter) { theConverter.Add(itsString); }
    protected override void Read(NetworkDataConverter theConverter) { itsString = theConverter.ReadString(); }
}

public class TTNetworkMessageFloat : TTNetworkMessage<TTNetworkMessageFloat>
{
    public float itsFloat;

    protected override void Write(NetworkDataConverter theConverter) { theConverter.Add(itsFloat); }
    protected override void Read(NetworkDataConverter theConverter) { itsFloat = theConverter.ReadFloat(); }
}

// An acknowledgement without fields (id 148); nothing in the project sends one.
public class TTNetworkMessageReceived : TTNetworkMessage<TTNetworkMessageReceived>
{
    /// <summary>
    /// Write adds nothing and Read reads nothing, so the message carries no fields at all.
    /// </summary>
    protected override void Write(NetworkDataConverter theConverter) { }
    protected override void Read(NetworkDataConverter theConverter) { }
}

// Stored as ISerializable in TTNetworkClient's header table.
public class TTNetworkMessageBigData : TTNetworkMessage<TTNetworkMessageBigData>, ISerializable
{
    // The int value travels in cloud-transfer notifications, so the order is fixed.
    public enum eBigDataType
    {
        /// <summary>
        /// Write sends this as its int value and Read casts the int back; a number outside 0 to 4
        /// still casts without error and gives an enum value with no name.
        /// </summary>
        eAllSceneData = 0,
        eDeckItem = 1,
        eDuplicate = 2,
        eFile = 3,
        eCloudTransferNotification = 4
    }

    public string itsIPSender;
    public string itsIPReceiver;
    public bool itsSendToAllTargets;
    public eBigDataType itsBigDataType;
    public string itsAdditionalData;
    /// <summary>
    /// Written and read as its own int, separate from the length of itsPayload.
    /// </summary>
    public int itsPayloadSize;
    public byte[] itsPayload;

    protected override void Write(NetworkDataConverter theConverter)
    {
        theConverter.Add(itsIPSender);
        theConverter.Add(itsIPReceiver);
        theConverter.Add(itsSendToAllTargets);
        theConverter.Add((int)itsBigDataType);
        theConverter.Add(itsAdditionalData);
        theConverter.Add(itsPayloadSize);
        // A null payload is written as an empty array.
        theConverter.Add(itsPayload ?? Array.Empty<byte>());
    }

    protected override void Read(NetworkDataConverter theConverter)
    {
        itsIPSender = theConverter.ReadString();
        itsIPReceiver = theConverter.ReadString();
        itsSendToAllTargets = theConverter.ReadBool();
        itsBigDataType = (eBigDataType)theConverter.ReadInt();
        itsAdditionalData = theConverter.ReadString();
        itsPayloadSize = theConverter.ReadInt();
        itsPayload = theConverter.ReadData();
    }

    /// <summary>
    /// Stores the whole message under the single key "bytes", in the same layout GetBytes produces
    /// for the network.
    /// </summary>
    public void GetObjectData(SerializationInfo theInfo, StreamingContext theContext)
    {
        theInfo.AddValue("bytes", GetBytes(new NetworkDataConverter()));
    }
}

// A block of commands sent as one message (id 84): parallel type and payload lists.
public class TTNetworkMessageByteArrays : TTNetworkMessageBase
{
    /// <summary>
    /// The two lists are parallel: AddCommand adds to both, and Write loops over itsTypes.Count
    /// while indexing itsCommands, so both lists must always have the same length.
    /// </summary>
    public List<int> itsTypes = new List<int>();
    public List<byte[]> itsCommands = new List<byte[]>();

    public void AddCommand(int theType, byte[] theCommand)
    {
        itsTypes.Add(theType);
        itsCommands.Add(theCommand);
    }

    // The flag mirrors the draw commands' GetBytes/Decode; a block only ever goes over the network.
    public byte[] GetBytes(NetworkDataConverter theConverter, bool theForNetwork)
    {
        // Either value of theForNetwork gives the same bytes.
        return GetBytes(theConverter);
    }

    /// <summary>
    /// This class is not a TTNetworkMessage&lt;T&gt;, so it has its own Decode; theForNetwork is
    /// ignored here as well.
    /// </summary>
    public static TTNetworkMessageByteArrays Decode(NetworkDataConverter theConverter, bool theForNetwork)
    {
        TTNetworkMessageByteArrays aMessage = new TTNetworkMessageByteArrays();
        aMessage.Read(theConverter);
        return aMessage;
    }

    protected override void Write(NetworkDataConverter theConverter)
    {
        // The count comes first so that Read knows how many pairs to read. For example, two
        // commands give 2, type0, data0, type1, data1.
        theConverter.Add(itsTypes.Count);
        for (int i = 0; i < itsTypes.Count; i++)
        {
            theConverter.Add(itsTypes[i]);
            theConverter.Add(itsCommands[i]);
        }
    }

    protected override void Read(NetworkDataConverter theConverter)
    {
        int aCount = theConverter.ReadInt();
        for (int i = 0; i < aCount; i++)
        {
            // C# evaluates arguments left to right, so the type int is read before its data, in
            // the order that Write used.
            AddCommand(theConverter.ReadInt(), theConverter.ReadData());
        }
    }
}

public class TTNetworkMessageNodeSyncTransform : TTNetworkMessage<TTNetworkMessageNodeSyncTransform>
{
    public Guid itsNodeID;
    public float itsPositionX, itsPositionY, itsPositionZ;
    public float itsRotationX, itsRotationY, itsRotationZ, itsRotationW;
    public float itsScale;
    public bool itsAllowSmoothing;
    public bool itsHasSendTime;
    public int itsSendTimeMs;
    public bool itsRest;

    // Wraps after about 24 days; receivers only use differences between two send times.
    public static int ToSendTimeMs(double theSeconds)
    {
        // Seconds become rounded milliseconds as a long, and the unchecked cast keeps only the low
        // 32 bits. For example, 3.25 s gives 3250, while 2,147,483.648 s gives 2^31, which wraps
        // to -2147483648. The difference of two such values, taken with unchecked int subtraction,
        // stays correct across the wrap as long as the two times are less than about 24.8 days
        // apart.
        return unchecked((int)(long)Math.Round(theSeconds * 1000.0));
    }

    /// <summary>
    /// The layout is 16-byte-id Guid first, then position, rotation as x, y, z, w, scale, and then
    /// the three flags and the time. The time is written even when itsHasSendTime is false, so the
    /// layout never changes.
    /// </summary>
    protected override void Write(NetworkDataConverter theConverter)
    {
        theConverter.AddGuid(itsNodeID);
        theConverter.Add(itsPositionX);
        theConverter.Add(itsPositionY);
        theConverter.Add(itsPositionZ);
        theConverter.Add(itsRotationX);
        theConverter.Add(itsRotationY);
        theConverter.Add(itsRotationZ);
        theConverter.Add(itsRotationW);
        theConverter.Add(itsScale);
        theConverter.Add(itsAllowSmoothing);
        theConverter.Add(itsHasSendTime);
        theConverter.Add(itsSendTimeMs);
        theConverter.Add(itsRest);
    }

    protected override void Read(NetworkDataConverter theConverter)
    {
        itsNodeID = theConverter.ReadGuid();
        itsPositionX = theConverter.ReadFloat();
        itsPositionY = theConverter.ReadFloat();
        itsPositionZ = theConverter.ReadFloat();
        itsRotationX = theConverter.ReadFloat();
        itsRotationY = theConverter.ReadFloat();
        itsRotationZ = theConverter.ReadFloat();
        itsRotationW = theConverter.ReadFloat();
        itsScale = theConverter.ReadFloat();
        itsAllowSmoothing = theConverter.ReadBool();
        itsHasSendTime = theConverter.ReadBool();
        itsSendTimeMs = theConverter.ReadInt();
        itsRest = theConverter.ReadBool();
    }
}

public class TTNetworkMessageNodeSyncAlpha : TTNetworkMessage<TTNetworkMessageNodeSyncAlpha>
{
    public Guid itsNodeID;
    public float itsAlpha;

    /// <summary>
    /// Each of these small node messages writes the node Guid first and then its single value.
    /// </summary>
    protected override void Write(NetworkDataConverter theConverter) { theConverter.AddGuid(itsNodeID); theConverter.Add(itsAlpha); }
    protected override void Read(NetworkDataConverter theConverter) { itsNodeID = theConverter.ReadGuid(); itsAlpha = theConverter.ReadFloat(); }
}

public class TTNetworkMessageNodeSyncDepth : TTNetworkMessage<TTNetworkMessageNodeSyncDepth>
{
    public Guid itsNodeID;
    public float itsDepth;

    protected override void Write(NetworkDataConverter theConverter) { theConverter.AddGuid(itsNodeID); theConverter.Add(itsDepth); }
    protected override void Read(NetworkDataConverter theConverter) { itsNodeID = theConverter.ReadGuid(); itsDepth = theConverter.ReadFloat(); }
}

public class TTNetworkMessageNodeSyncAnimationSpeed : TTNetworkMessage<TTNetworkMessageNodeSyncAnimationSpeed>
{
    public Guid itsNodeID;
    public float itsAnimationSpeed;

    protected override void Write(NetworkDataConverter theConverter) { theConverter.AddGuid(itsNodeID); theConverter.Add(itsAnimationSpeed); }
    protected override void Read(NetworkDataConverter theConverter) { itsNodeID = theConverter.ReadGuid(); itsAnimationSpeed = theConverter.ReadFloat(); }
}

public class TTNetworkMessageLinearAnimationStrength : TTNetworkMessage<TTNetworkMessageLinearAnimationStrength>
{
    public Guid itsAnimationNodeID;
    public float itsStrength;

    protected override void Write(NetworkDataConverter theConverter) { theConverter.AddGuid(itsAnimationNodeID); theConverter.Add(itsStrength); }
    protected override void Read(NetworkDataConverter theConverter) { itsAnimationNodeID = theConverter.ReadGuid(); itsStrength = theConverter.ReadFloat(); }
}

public class TTNetworkMessageNodeBake : TTNetworkMessage<TTNetworkMessageNodeBake>
{
    public Guid itsNodeID;
    public bool itsBake;

    protected override void Write(NetworkDataConverter theConverter) { theConverter.AddGuid(itsNodeID); theConverter.Add(itsBake); }
    protected override void Read(NetworkDataConverter theConverter) { itsNodeID = theConverter.ReadGuid(); itsBake = theConverter.ReadBool(); }
}

// The node id travels as Guid text here, as the sender sets it.
public class TTNetworkMessageLayerSetPointCount : TTNetworkMessage<TTNetworkMessageLayerSetPointCount>
{
    /// <summary>
    /// Because the id is a string, it goes through Add and ReadString rather than AddGuid and
    /// ReadGuid.
    /// </summary>
    public string itsNodeID;
    public int itsPointCount;

    protected override void Write(NetworkDataConverter theConverter) { theConverter.Add(itsNodeID); theConverter.Add(itsPointCount); }
    protected override void Read(NetworkDataConverter theConverter) { itsNodeID = theConverter.ReadString(); itsPointCount = theConverter.ReadInt(); }
}

public class TTNetworkMessageCanvasChanged : TTNetworkMessage<TTNetworkMessageCanvasChanged>
{
    public int itsCanvasWidth;
    public float itsCanvasAspect;

    /// <summary>
    /// The width is written as an int and the aspect as a float, in that order.
    /// </summary>
    protected override void Write(NetworkDataConverter theConverter) { theConverter.Add(itsCanvasWidth); theConverter.Add(itsCanvasAspect); }
    protected override void Read(NetworkDataConverter theConverter) { itsCanvasWidth = theConverter.ReadInt(); itsCanvasAspect = theConverter.ReadFloat(); }
}

// The sender id comes first: receivers peek it with ReadString to keep the newest message per sender.
public abstract class TTNetworkMessageNodeList<T> : TTNetworkMessage<T> where T : TTNetworkMessageNodeList<T>, new()
{
    public string itsNetworkID;
    public List<Guid> itsNodeIDs = new List<Guid>();

    /// <summary>
    /// Subclasses that add fields call this first, so their own fields come after the Guid list.
    /// </summary>
    protected override void Write(NetworkDataConverter theConverter)
    {
        theConverter.Add(itsNetworkID);
        theConverter.AddGuids(itsNodeIDs);
    }

    protected override void Read(NetworkDataConverter theConverter)
    {
        itsNetworkID = theConverter.ReadString();
        itsNodeIDs = theConverter.ReadGuids();
    }
}

/// <summary>
/// This class and TTNetworkMessageNodeLockActive add no fields, so their bytes have the same layout
/// and nothing in the payload tells them apart.
/// </summary>
public class TTNetworkMessageNodeLock : TTNetworkMessageNodeList<TTNetworkMessageNodeLock>
{
}

public class TTNetworkMessageNodeLockActive : TTNetworkMessageNodeList<TTNetworkMessageNodeLockActive>
{
}

public class TTNetworkMessageNodeFreeze : TTNetworkMessageNodeList<TTNetworkMessageNodeFreeze>
{
    public bool itsFreeze;

    /// <summary>
    /// Because the base goes first, itsFreeze is the last field on the wire, and Read takes it only
    /// after the network id and the Guid list.
    /// </summary>
    protected override void Write(NetworkDataConverter theConverter) { base.Write(theConverter); theConverter.Add(itsFreeze); }
    protected override void Read(NetworkDataConverter theConverter) { base.Read(theConverter); itsFreeze = theConverter.ReadBool(); }
}

public class TTNetworkMessageAnimationsSyncTime : TTNetworkMessage<TTNetworkMessageAnimationsSyncTime>
{
    public Dictionary<string, float> itsAnimationTimes = new Dictionary<string, float>();

    protected override void Write(NetworkDataConverter theConverter)
    {
        // The count is written first, then one key and value per entry. Read does not depend on
        // the order in which the dictionary enumerates its entries.
        theConverter.Add(itsAnimationTimes.Count);
        foreach (KeyValuePair<string, float> aPair in itsAnimationTimes)
        {
            theConverter.Add(aPair.Key);
            theConverter.Add(aPair.Value);
        }
    }

    protected override void Read(NetworkDataConverter theConverter)
    {
        // A count of zero or less leaves the loop unrun, and the dictionary stays empty.
        int aCount = theConverter.ReadInt();
        for (int i = 0; i < aCount; i++)
        {
            // In an indexer assignment, C# evaluates the key before the right-hand side, so the
            // string is read before the float, as Write wrote them. If a key appears twice, the
            // later value replaces the earlier one.
            itsAnimationTimes[theConverter.ReadString()] = theConverter.ReadFloat();
        }
    }
}

public class TTNetworkMessageAnimationsOffset : TTNetworkMessage<TTNetworkMessageAnimationsOffset>
{
    public Dictionary<Guid, float> itsOffsets = new Dictionary<Guid, float>();

    protected override void Write(NetworkDataConverter theConverter)
    {
        theConverter.Add(itsOffsets.Count);
        foreach (KeyValuePair<Guid, float> aPair in itsOffsets)
        {
            theConverter.AddGuid(aPair.Key);
            theConverter.Add(aPair.Value);
        }
    }

    protected override void Read(NetworkDataConverter theConverter)
    {
        int aCount = theConverter.ReadInt();
        for (int i = 0; i < aCount; i++)
        {
            // Same pattern as above, with a Guid key: the key is read before the value, and a
            // repeated Guid keeps its last offset.
            itsOffsets[theConverter.ReadGuid()] = theConverter.ReadFloat();
        }
    }
}

// Play/pause and manual control both carry "animation id text -> flag".
public abstract class TTNetworkMessageFlags<T> : TTNetworkMessage<T> where T : TTNetworkMessageFlags<T>, new()
{
    /// <summary>
    /// Write reads from the dictionary that this returns, and Read fills that same instance, so
    /// decoded flags end up in the subclass's own public field.
    /// </summary>
    protected abstract Dictionary<string, bool> GetFlags();

    protected override void Write(NetworkDataConverter theConverter)
    {
        // Both subclasses return a field that is set by an initializer, which new T() in Decode
        // has already run before Read.
        Dictionary<string, bool> aFlags = GetFlags();
        theConverter.Add(aFlags.Count);
        foreach (KeyValuePair<string, bool> aPair in aFlags)
        {
            theConverter.Add(aPair.Key);
            theConverter.Add(aPair.Value);
        }
    }

    protected override void Read(NetworkDataConverter theConverter)
    {
        Dictionary<string, bool> aFlags = GetFlags();
        int aCount = theConverter.ReadInt();
        for (int i = 0; i < aCount; i++)
        {
            // The key string is read before its bool, because the index is evaluated first.
            aFlags[theConverter.ReadString()] = theConverter.ReadBool();
        }
    }
}

public class TTNetworkMessageAnimationsPlayPause : TTNetworkMessageFlags<TTNetworkMessageAnimationsPlayPause>
{
    public Dictionary<string, bool> itsPlayPauseValues = new Dictionary<string, bool>();

    protected override Dictionary<string, bool> GetFlags() { return itsPlayPauseValues; }
}

public class TTNetworkMessageAnimationsManualControl : TTNetworkMessageFlags<TTNetworkMessageAnimationsManualControl>
{
    public Dictionary<string, bool> itsManualControls = new Dictionary<string, bool>();

    protected override Dictionary<string, bool> GetFlags() { return itsManualControls; }
}

// The colour is HSLA as the colour manager keeps it; it is sent unconverted.
public class TTNetworkMessageColor : TTNetworkMessage<TTNetworkMessageColor>
{
    /// <summary>
    /// The field is private, so it is set and read only through SetColor and GetColor.
    /// </summary>
    private Color itsColor;

    public void SetColor(Color theColor) { itsColor = theColor; }
    public Color GetColor() { return itsColor; }

    protected override void Write(NetworkDataConverter theConverter) { theConverter.AddColor(itsColor); }
    protected override void Read(NetworkDataConverter theConverter) { itsColor = theConverter.ReadColor(); }
}

public abstract class TTNetworkMessageAimTrail<T> : TTNetworkMessage<T> where T : TTNetworkMessageAimTrail<T>, new()
{
    public int itsFingerID;
    public string itsNetworkID;

    /// <summary>
    /// The network id is written before the finger id, which is not the order in which the fields
    /// are declared; Read follows the written order.
    /// </summary>
    protected override void Write(NetworkDataConverter theConverter) { theConverter.Add(itsNetworkID); theConverter.Add(itsFingerID); }
    protected override void Read(NetworkDataConverter theConverter) { itsNetworkID = theConverter.ReadString(); itsFingerID = theConverter.ReadInt(); }
}

public class TTNetworkMessageAimTrailCreate : TTNetworkMessageAimTrail<TTNetworkMessageAimTrailCreate>
{
}

public class TTNetworkMessageAimTrailDestroy : TTNetworkMessageAimTrail<TTNetworkMessageAimTrailDestroy>
{
}

public class TTNetworkMessageAimTrailSetPosition : TTNetworkMessageAimTrail<TTNetworkMessageAimTrailSetPosition>
{
    /// <summary>
    /// One float that the sender has already multiplied; the size and the pressure do not travel
    /// apart.
    /// </summary>
    public float itsBrushSizeTimesPressure;
    private Vector3 itsPosition;
    private Color itsColor;

    public void SetPosition(Vector3 thePosition) { itsPosition = thePosition; }
    public void SetColor(Color theColor) { itsColor = theColor; }
    public Vector3 GetPosition() { return itsPosition; }
    public Color GetColor() { return itsColor; }

    protected override void Write(NetworkDataConverter theConverter)
    {
        // The base fields come first, so the payload starts with the network id and the finger id,
        // followed by the position, the colour and the brush value.
        base.Write(theConverter);
        theConverter.Add(itsPosition.x);
        theConverter.Add(itsPosition.y);
        theConverter.Add(itsPosition.z);
        theConverter.AddColor(itsColor);
        theConverter.Add(itsBrushSizeTimesPressure);
    }

    protected override void Read(NetworkDataConverter theConverter)
    {
        base.Read(theConverter);
        // Constructor arguments are evaluated left to right, so x, y and z are read in the order
        // that Write added them.
        itsPosition = new Vector3(theConverter.ReadFloat(), theConverter.ReadFloat(), theConverter.ReadFloat());
        itsColor = theConverter.ReadColor();
        itsBrushSizeTimesPressure = theConverter.ReadFloat();
    }
}
