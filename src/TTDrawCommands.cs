/*
 * Defines the draw commands that record scene edits, together with their binary form. Each command
 * writes its type byte and node ID, then its own fields in AddFields, and ReadFields must read
 * those fields back in exactly the same order and types. BytesToCommands reads a type byte and
 * dispatches through Create to the subclass's Decode, which fills a fresh instance through the
 * shared generic Decode. CommandsToBytes appends every command to one converter. The node-creating
 * commands share a transform block in TTDrawCommandNodeCreate, and the commands holding arrays or
 * lists override GetShallowCopy so that a copy gets its own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// A command's bytes: its type byte, its node ID (16 bytes), then the fields of its kind.
// SceneDocSerializer peeks at the type byte of stored line commands.
public abstract class TTDrawCommandBase
{
    /// <summary>
    /// Set by each subclass constructor; it is the byte GetBytes writes first and the one Decode
    /// checks when theReadType is true.
    /// </summary>
    public eDrawCommandType itsType;
    private Guid itsNodeID;
    /// <summary>
    /// Not written by GetBytes, so it does not survive a round trip through bytes: a decoded
    /// command reads false.
    /// </summary>
    private bool itsIsLoadCommand;

    protected TTDrawCommandBase(eDrawCommandType theType)
    {
        itsType = theType;
    }

    public Guid GetNodeID()
    {
        return itsNodeID;
    }

    public void SetNodeID(Guid theNodeID)
    {
        itsNodeID = theNodeID;
    }

    public void SetNodeID(string theNodeID)
    {
        // new Guid throws FormatException on a malformed string and ArgumentNullException on null;
        // unlike ParseGuid, an empty string is not accepted.
        itsNodeID = new Guid(theNodeID);
    }

    // The caller passes both forms, so no string is parsed here.
    public void SetNodeID(string theNodeID, Guid theGuid)
    {
        itsNodeID = theGuid;
    }

    public bool GetIsLoadCommand()
    {
        return itsIsLoadCommand;
    }

    public void SetIsLoadCommand(bool theIsLoadCommand)
    {
        itsIsLoadCommand = theIsLoadCommand;
    }

    public virtual TTDrawCommandBase GetShallowCopy()
    {
        // MemberwiseClone copies reference fields as references, so arrays and lists stay shared
        // with the original unless a subclass overrides this.
        return (TTDrawCommandBase)MemberwiseClone();
    }

    // theResetConverter: start from an empty converter; otherwise the command is appended.
    public byte[] GetBytes(DataConverter theConverter, bool theResetConverter)
    {
        if (theResetConverter)
        {
            theConverter.ResetToStart();
        }
        // Type byte, then node ID, then subclass fields: Decode and BytesToCommands read in this
        // same order.
        theConverter.Add((byte)itsType);
        theConverter.AddGuid(itsNodeID);
        AddFields(theConverter);
        return theConverter.GetBytes();
    }

    protected abstract void AddFields(DataConverter theConverter);

    protected abstract void ReadFields(DataConverter theConverter);

    // theReadType: the converter still holds the type byte in front of the command.
    protected static T Decode<T>(T theCommand, DataConverter theConverter, bool theReadType) where T : TTDrawCommandBase
    {
        // BytesToCommands has already consumed the type byte to pick the class, so it passes
        // false.
        if (theReadType)
        {
            byte aType = theConverter.ReadByte();
            if (aType != (byte)theCommand.itsType)
            {
                // A mismatch throws before any field is read; asking LineInit to decode the bytes
                // of a LineFinish, for example, fails here.
                throw new FormatException("Expected draw command " + theCommand.itsType + " but found type " + aType);
            }
        }
        theCommand.itsNodeID = theConverter.ReadGuid();
        theCommand.ReadFields(theConverter);
        return theCommand;
    }

    public static List<TTDrawCommandBase> BytesToCommands(FileDataConverter theConverter)
    {
        List<TTDrawCommandBase> aCommands = new List<TTDrawCommandBase>();
        // Commands lie back to back with no separator, since each one's end is known only from its
        // own fields.
        while (theConverter.HasBytesLeft())
        {
            eDrawCommandType aType = (eDrawCommandType)theConverter.ReadByte();
            // Create throws on an unknown type byte, which ends the whole read, and the commands
            // decoded so far are not returned.
            aCommands.Add(Create(aType, theConverter));
        }
        return aCommands;
    }

    public static byte[] CommandsToBytes(List<TTDrawCommandBase> theCommands, FileDataConverter theConverter)
    {
        foreach (TTDrawCommandBase aCommand in theCommands)
        {
            // false appends each command after the previous one, giving the layout BytesToCommands
            // reads back.
            aCommand.GetBytes(theConverter, false);
        }
        return theConverter.GetBytes();
    }

    /// <summary>
    /// A new command type needs a case here, or loading it throws FormatException.
    /// </summary>
    private static TTDrawCommandBase Create(eDrawCommandType theType, DataConverter theConverter)
    {
        switch (theType)
        {
            case eDrawCommandType.eTTDrawCommandAnimationAdd: return TTDrawCommandAnimationAdd.Decode(theConverter, false);
            case eDrawCommandType.eTTDrawCommandAnimationDelete: return TTDrawCommandAnimationDelete.Decode(theConverter, false);
            case eDrawCommandType.eTTDrawCommandLineAddPoint: return TTDrawCommandLineAddPoint.Decode(theConverter, false);
            case eDrawCommandType.eTTDrawCommandLineFinish: return TTDrawCommandLineFinish.Decode(theConverter, false);
            case eDrawCommandType.eTTDrawCommandLineInit: return TTDrawCommandLineInit.Decode(theConverter, false);
            case eDrawCommandType.eTTDrawCommandNodeCreateLayer: return TTDrawCommandNodeCreateLayer.Decode(theConverter, false);
            case eDrawCommandType.eTTDrawCommandNodeCreateGroup: return TTDrawCommandNodeCreateGroup.Decode(theConverter, false);
            case eDrawCommandType.eTTDrawCommandNodeCreateImage: return TTDrawCommandNodeCreateImage.Decode(theConverter, false);
            case eDrawCommandType.eTTDrawCommandNodeCreateViewport: return TTDrawCommandNodeCreateViewport.Decode(theConverter, false);
            case eDrawCommandType.eTTDrawCommandNodeDelete: return TTDrawCommandNodeDelete.Decode(theConverter, false);
            case eDrawCommandType.eTTDrawCommandIncludeFile: return TTDrawCommandIncludeFile.Decode(theConverter, false);
            default: throw new FormatException("Unknown draw command type " + (int)theType);
        }
    }

    // Guids kept as strings by the commands; an empty string stands for Guid.Empty.
    protected static Guid ParseGuid(string theGuid)
    {
        // For example, null or "" gives Guid.Empty, while any other malformed string throws
        // FormatException from new Guid.
        return string.IsNullOrEmpty(theGuid) ? Guid.Empty : new Guid(theGuid);
    }
}

/// <summary>
/// Starts a stroke: its node ID is the line, and it carries the layer, brush, colour, thickness and
/// start-ending flag.
/// </summary>
public class TTDrawCommandLineInit : TTDrawCommandBase
{
    public Guid itsLayerID;
    public TTData.eBrush itsBrush;
    public Color itsColor;
    public float itsThickness;
    public bool itsHasStartEnding;

    public TTDrawCommandLineInit() : base(eDrawCommandType.eTTDrawCommandLineInit) { }

    public void Init(Guid theLineID, Guid theLayerID, TTData.eBrush theBrush, Color theColor, float theThickness, bool theHasStartEnding)
    {
        SetNodeID(theLineID);
        itsLayerID = theLayerID;
        itsBrush = theBrush;
        itsColor = theColor;
        itsThickness = theThickness;
        itsHasStartEnding = theHasStartEnding;
    }

    protected override void AddFields(DataConverter theConverter)
    {
        theConverter.AddGuid(itsLayerID);
        // The brush is written as an int and cast back on read, so reordering eBrush changes what
        // stored lines load as.
        theConverter.Add((int)itsBrush);
        theConverter.AddColor(itsColor);
        theConverter.Add(itsThickness);
        theConverter.Add(itsHasStartEnding);
    }

    protected override void ReadFields(DataConverter theConverter)
    {
        itsLayerID = theConverter.ReadGuid();
        itsBrush = (TTData.eBrush)theConverter.ReadInt();
        itsColor = theConverter.ReadColor();
        itsThickness = theConverter.ReadFloat();
        itsHasStartEnding = theConverter.ReadBool();
    }

    public static TTDrawCommandLineInit Decode(DataConverter theConverter, bool theReadType)
    {
        return Decode(new TTDrawCommandLineInit(), theConverter, theReadType);
    }
}

/// <summary>
/// One point of a stroke; the point is kept as three floats and the colour as four, so the command
/// holds no Unity structs.
/// </summary>
public class TTDrawCommandLineAddPoint : TTDrawCommandBase
{
    public float itsPointX;
    public float itsPointY;
    public float itsPointZ;
    public float itsColorR;
    public float itsColorG;
    public float itsColorB;
    public float itsColorA;
    public float itsThickness;
    public float itsTimeStamp;
    public bool itsSimpleMode;

    public TTDrawCommandLineAddPoint() : base(eDrawCommandType.eTTDrawCommandLineAddPoint) { }

    public void Init(Guid theLineID, Vector3 thePoint, float theThickness, Color theColor, float theTimeStamp, bool theSimpleMode)
    {
        SetNodeID(theLineID);
        itsPointX = thePoint.x;
        itsPointY = thePoint.y;
        itsPointZ = thePoint.z;
        itsThickness = theThickness;
        itsColorR = theColor.r;
        itsColorG = theColor.g;
        itsColorB = theColor.b;
        itsColorA = theColor.a;
        itsTimeStamp = theTimeStamp;
        itsSimpleMode = theSimpleMode;
    }

    public Vector3 GetPoint()
    {
        return new Vector3(itsPointX, itsPointY, itsPointZ);
    }

    protected override void AddFields(DataConverter theConverter)
    {
        // Wire order: position x, y, z; colour r, g, b, a; thickness; time stamp; simple mode.
        // ReadFields mirrors it field for field.
        theConverter.Add(itsPointX);
        theConverter.Add(itsPointY);
        theConverter.Add(itsPointZ);
        theConverter.Add(itsColorR);
        theConverter.Add(itsColorG);
        theConverter.Add(itsColorB);
        theConverter.Add(itsColorA);
        theConverter.Add(itsThickness);
        theConverter.Add(itsTimeStamp);
        theConverter.Add(itsSimpleMode);
    }

    protected override void ReadFields(DataConverter theConverter)
    {
        itsPointX = theConverter.ReadFloat();
        itsPointY = theConverter.ReadFloat();
        itsPointZ = theConverter.ReadFloat();
        itsColorR = theConverter.ReadFloat();
        itsColorG = theConverter.ReadFloat();
        itsColorB = theConverter.ReadFloat();
        itsColorA = theConverter.ReadFloat();
        itsThickness = theConverter.ReadFloat();
        itsTimeStamp = theConverter.ReadFloat();
        itsSimpleMode = theConverter.ReadBool();
    }

    public static TTDrawCommandLineAddPoint Decode(DataConverter theConverter, bool theReadType)
    {
        return Decode(new TTDrawCommandLineAddPoint(), theConverter, theReadType);
    }
}

/// <summary>
/// Carries only the line ID: both field methods are empty, so its bytes are just the type byte and
/// the ID.
/// </summary>
public class TTDrawCommandLineFinish : TTDrawCommandBase
{
    public TTDrawCommandLineFinish() : base(eDrawCommandType.eTTDrawCommandLineFinish) { }

    public void Init(Guid theLineID)
    {
        SetNodeID(theLineID);
    }

    protected override void AddFields(DataConverter theConverter) { }

    protected override void ReadFields(DataConverter theConverter) { }

    public static TTDrawCommandLineFinish Decode(DataConverter theConverter, bool theReadType)
    {
        return Decode(new TTDrawCommandLineFinish(), theConverter, theReadType);
    }
}

// The node ID of the created node plus its transform; the recording and animations node IDs are kept as strings.
public abstract class TTDrawCommandNodeCreate : TTDrawCommandBase
{
    /// <summary>
    /// Kept as strings; the getters convert them with ParseGuid, so an unset (null) ID reads as
    /// Guid.Empty.
    /// </summary>
    public string itsRecordingNodeID;
    public string itsAnimationsNodeID;
    public Vector3 itsPosition;
    /// <summary>
    /// These defaults give an unscaled, unrotated, fully opaque node at normal speed until Init or
    /// ReadFields sets them.
    /// </summary>
    public float itsScale = 1f;
    public Quaternion itsRotation = Quaternion.identity;
    public float itsDepth;
    public float itsAlpha = 1f;
    public float itsAnimationSpeed = 1f;

    protected TTDrawCommandNodeCreate(eDrawCommandType theType) : base(theType) { }

    public Guid GetRecordingNodeID()
    {
        return ParseGuid(itsRecordingNodeID);
    }

    public void SetRecordingNodeID(Guid theID)
    {
        itsRecordingNodeID = theID.ToString();
    }

    public Guid GetAnimationsNodeID()
    {
        return ParseGuid(itsAnimationsNodeID);
    }

    public void SetAnimationsNodeID(Guid theID)
    {
        itsAnimationsNodeID = theID.ToString();
    }

    protected void InitNode(Guid theNodeID, Guid theRecordingNodeID, Guid theAnimationsNodeID, Vector3 thePosition, float theScale,
        Quaternion theRotation, float theDepth, float theAlpha, float theAnimationSpeed)
    {
        SetNodeID(theNodeID);
        SetRecordingNodeID(theRecordingNodeID);
        SetAnimationsNodeID(theAnimationsNodeID);
        itsPosition = thePosition;
        itsScale = theScale;
        itsRotation = theRotation;
        itsDepth = theDepth;
        itsAlpha = theAlpha;
        itsAnimationSpeed = theAnimationSpeed;
    }

    protected override void AddFields(DataConverter theConverter)
    {
        // The string IDs go out as binary Guids, so an unset ID is written as Guid.Empty and after
        // reading is a non-null string.
        theConverter.AddGuid(GetRecordingNodeID());
        theConverter.AddGuid(GetAnimationsNodeID());
        theConverter.Add(itsPosition.x);
        theConverter.Add(itsPosition.y);
        theConverter.Add(itsPosition.z);
        theConverter.Add(itsScale);
        // Rotation goes out as x, y, z, w, the same order the Quaternion constructor takes in
        // ReadFields.
        theConverter.Add(itsRotation.x);
        theConverter.Add(itsRotation.y);
        theConverter.Add(itsRotation.z);
        theConverter.Add(itsRotation.w);
        theConverter.Add(itsDepth);
        theConverter.Add(itsAlpha);
        theConverter.Add(itsAnimationSpeed);
    }

    protected override void ReadFields(DataConverter theConverter)
    {
        SetRecordingNodeID(theConverter.ReadGuid());
        SetAnimationsNodeID(theConverter.ReadGuid());
        // C# evaluates arguments left to right, so the three reads fill x, y and z in the order
        // they were written.
        itsPosition = new Vector3(theConverter.ReadFloat(), theConverter.ReadFloat(), theConverter.ReadFloat());
        itsScale = theConverter.ReadFloat();
        itsRotation = new Quaternion(theConverter.ReadFloat(), theConverter.ReadFloat(), theConverter.ReadFloat(), theConverter.ReadFloat());
        itsDepth = theConverter.ReadFloat();
        itsAlpha = theConverter.ReadFloat();
        itsAnimationSpeed = theConverter.ReadFloat();
    }
}

/// <summary>
/// Adds the favourite and baked flags after the shared node block.
/// </summary>
public class TTDrawCommandNodeCreateLayer : TTDrawCommandNodeCreate
{
    public bool itsIsFavourite;
    public bool itsIsBaked;

    public TTDrawCommandNodeCreateLayer() : base(eDrawCommandType.eTTDrawCommandNodeCreateLayer) { }

    public void Init(Guid theNodeID, Guid theRecordingNodeID, Guid theAnimationsNodeID, bool theIsFavourite, bool theIsBaked,
        Vector3 theCurrentPosition, float theCurrentScale, Quaternion theCurrentRotation, float theCurrentDepth,
        float theCurrentAlpha, float theAnimationSpeed)
    {
        InitNode(theNodeID, theRecordingNodeID, theAnimationsNodeID, theCurrentPosition, theCurrentScale, theCurrentRotation,
            theCurrentDepth, theCurrentAlpha, theAnimationSpeed);
        itsIsFavourite = theIsFavourite;
        itsIsBaked = theIsBaked;
    }

    protected override void AddFields(DataConverter theConverter)
    {
        // base goes first: the shared block must come before the layer's own fields, as in
        // ReadFields.
        base.AddFields(theConverter);
        theConverter.Add(itsIsFavourite);
        theConverter.Add(itsIsBaked);
    }

    protected override void ReadFields(DataConverter theConverter)
    {
        base.ReadFields(theConverter);
        itsIsFavourite = theConverter.ReadBool();
        itsIsBaked = theConverter.ReadBool();
    }

    public static TTDrawCommandNodeCreateLayer Decode(DataConverter theConverter, bool theReadType)
    {
        return Decode(new TTDrawCommandNodeCreateLayer(), theConverter, theReadType);
    }
}

public class TTDrawCommandNodeCreateGroup : TTDrawCommandNodeCreate
{
    public bool itsIsFavourite;
    /// <summary>
    /// Starts empty rather than null; Init can still store null, which AddFields writes as an empty
    /// list.
    /// </summary>
    public Guid[] itsSubObjects = new Guid[0];

    public TTDrawCommandNodeCreateGroup() : base(eDrawCommandType.eTTDrawCommandNodeCreateGroup) { }

    public void Init(Guid theNodeID, Guid theRecordingNodeID, Guid theAnimationsNodeID, bool theIsFavourite,
        Vector3 theCurrentPosition, float theCurrentScale, Quaternion theCurrentRotation, float theCurrentDepth,
        float theCurrentAlpha, float theAnimationSpeed, Guid[] theSubObjects)
    {
        InitNode(theNodeID, theRecordingNodeID, theAnimationsNodeID, theCurrentPosition, theCurrentScale, theCurrentRotation,
            theCurrentDepth, theCurrentAlpha, theAnimationSpeed);
        itsIsFavourite = theIsFavourite;
        itsSubObjects = theSubObjects;
    }

    // Cloners rewrite the child IDs of the copy in place, so the copy gets its own array.
    public override TTDrawCommandBase GetShallowCopy()
    {
        TTDrawCommandNodeCreateGroup aCopy = (TTDrawCommandNodeCreateGroup)base.GetShallowCopy();
        // ?. keeps a null array null in the copy instead of throwing.
        aCopy.itsSubObjects = (Guid[])itsSubObjects?.Clone();
        return aCopy;
    }

    protected override void AddFields(DataConverter theConverter)
    {
        base.AddFields(theConverter);
        theConverter.Add(itsIsFavourite);
        theConverter.AddGuids(itsSubObjects ?? new Guid[0]);
    }

    protected override void ReadFields(DataConverter theConverter)
    {
        base.ReadFields(theConverter);
        itsIsFavourite = theConverter.ReadBool();
        itsSubObjects = theConverter.ReadGuids().ToArray();
    }

    public static TTDrawCommandNodeCreateGroup Decode(DataConverter theConverter, bool theReadType)
    {
        return Decode(new TTDrawCommandNodeCreateGroup(), theConverter, theReadType);
    }
}

/// <summary>
/// The image ID is stored as a string but written as a Guid, while itsImage is written as plain
/// text.
/// </summary>
public class TTDrawCommandNodeCreateImage : TTDrawCommandNodeCreate
{
    public bool itsIsFavourite;
    public string itsImageID;
    public string itsImage;

    public TTDrawCommandNodeCreateImage() : base(eDrawCommandType.eTTDrawCommandNodeCreateImage) { }

    public void Init(Guid theNodeID, Guid theRecordingNodeID, Guid theAnimationsNodeID, Guid theImageID, bool theIsFavourite,
        Vector3 theCurrentPosition, float theCurrentScale, Quaternion theCurrentRotation, float theCurrentDepth,
        float theCurrentAlpha, float theAnimationSpeed, string theImage)
    {
        InitNode(theNodeID, theRecordingNodeID, theAnimationsNodeID, theCurrentPosition, theCurrentScale, theCurrentRotation,
            theCurrentDepth, theCurrentAlpha, theAnimationSpeed);
        SetImageID(theImageID);
        itsIsFavourite = theIsFavourite;
        itsImage = theImage;
    }

    public Guid GetImageID()
    {
        return ParseGuid(itsImageID);
    }

    public void SetImageID(Guid theImageID)
    {
        itsImageID = theImageID.ToString();
    }

    protected override void AddFields(DataConverter theConverter)
    {
        base.AddFields(theConverter);
        theConverter.Add(itsIsFavourite);
        theConverter.AddGuid(GetImageID());
        // A null image is written as an empty string, so a decoded command never holds null here.
        theConverter.Add(itsImage ?? "");
    }

    protected override void ReadFields(DataConverter theConverter)
    {
        base.ReadFields(theConverter);
        itsIsFavourite = theConverter.ReadBool();
        SetImageID(theConverter.ReadGuid());
        itsImage = theConverter.ReadString();
    }

    public static TTDrawCommandNodeCreateImage Decode(DataConverter theConverter, bool theReadType)
    {
        return Decode(new TTDrawCommandNodeCreateImage(), theConverter, theReadType);
    }
}

/// <summary>
/// Carries the canvas as a width and an aspect ratio, and the display as a width, a height and an
/// ID string.
/// </summary>
public class TTDrawCommandNodeCreateViewport : TTDrawCommandNodeCreate
{
    public int itsCanvasWidth;
    public float itsCanvasAspect;
    public int itsDisplayWidth;
    public int itsDisplayHeight;
    public string itsDisplayID;

    public TTDrawCommandNodeCreateViewport() : base(eDrawCommandType.eTTDrawCommandNodeCreateViewport) { }

    public void Init(Guid theNodeID, Guid theRecordingNodeID, Guid theAnimationsNodeID, Vector3 theCurrentPosition,
        float theCurrentScale, Quaternion theCurrentRotation, float theCurrentDepth, float theCurrentAlpha, float theAnimationSpeed,
        int theCanvasWidth, float theCanvasAspect, int theDisplayWidth, int theDisplayHeight, string theDisplayID)
    {
        InitNode(theNodeID, theRecordingNodeID, theAnimationsNodeID, theCurrentPosition, theCurrentScale, theCurrentRotation,
            theCurrentDepth, theCurrentAlpha, theAnimationSpeed);
        itsCanvasWidth = theCanvasWidth;
        itsCanvasAspect = theCanvasAspect;
        itsDisplayWidth = theDisplayWidth;
        itsDisplayHeight = theDisplayHeight;
        itsDisplayID = theDisplayID;
    }

    protected override void AddFields(DataConverter theConverter)
    {
        base.AddFields(theConverter);
        theConverter.Add(itsCanvasWidth);
        theConverter.Add(itsCanvasAspect);
        theConverter.Add(itsDisplayWidth);
        theConverter.Add(itsDisplayHeight);
        theConverter.Add(itsDisplayID ?? "");
    }

    protected override void ReadFields(DataConverter theConverter)
    {
        base.ReadFields(theConverter);
        itsCanvasWidth = theConverter.ReadInt();
        itsCanvasAspect = theConverter.ReadFloat();
        itsDisplayWidth = theConverter.ReadInt();
        itsDisplayHeight = theConverter.ReadInt();
        itsDisplayID = theConverter.ReadString();
    }

    public static TTDrawCommandNodeCreateViewport Decode(DataConverter theConverter, bool theReadType)
    {
        return Decode(new TTDrawCommandNodeCreateViewport(), theConverter, theReadType);
    }
}

// Deletes (theRecursive) or ungroups the listed nodes; it belongs to no node, so its own node ID stays empty.
public class TTDrawCommandNodeDelete : TTDrawCommandBase
{
    public List<Guid> itsNodeIDs = new List<Guid>();
    public bool itsRecursive;

    public TTDrawCommandNodeDelete() : base(eDrawCommandType.eTTDrawCommandNodeDelete) { }

    public void Init(List<Guid> theNodeIDs, bool theRecursive)
    {
        // Keeps the caller's list itself, so later changes the caller makes to it show in this
        // command; GetShallowCopy copies the list instead.
        itsNodeIDs = theNodeIDs;
        itsRecursive = theRecursive;
    }

    public override TTDrawCommandBase GetShallowCopy()
    {
        TTDrawCommandNodeDelete aCopy = (TTDrawCommandNodeDelete)base.GetShallowCopy();
        // A new list, so editing the copy's IDs leaves the original command unchanged.
        aCopy.itsNodeIDs = new List<Guid>(itsNodeIDs);
        return aCopy;
    }

    protected override void AddFields(DataConverter theConverter)
    {
        theConverter.AddGuids(itsNodeIDs);
        theConverter.Add(itsRecursive);
    }

    protected override void ReadFields(DataConverter theConverter)
    {
        itsNodeIDs = theConverter.ReadGuids();
        itsRecursive = theConverter.ReadBool();
    }

    public static TTDrawCommandNodeDelete Decode(DataConverter theConverter, bool theReadType)
    {
        return Decode(new TTDrawCommandNodeDelete(), theConverter, theReadType);
    }
}

public class TTDrawCommandIncludeFile : TTDrawCommandBase
{
    public string itsFileID;
    public byte[] itsFileContent;

    public TTDrawCommandIncludeFile() : base(eDrawCommandType.eTTDrawCommandIncludeFile) { }

    public void Init(Guid theNodeID, string theFileID, byte[] theFileContent)
    {
        SetNodeID(theNodeID);
        itsFileID = theFileID;
        itsFileContent = theFileContent;
    }

    protected override void AddFields(DataConverter theConverter)
    {
        theConverter.Add(itsFileID ?? "");
        // A presence flag comes before the content, so null stays distinct from an empty array:
        // null writes false and reads back as null.
        theConverter.Add(itsFileContent != null);
        if (itsFileContent != null)
        {
            theConverter.Add(itsFileContent);
        }
    }

    protected override void ReadFields(DataConverter theConverter)
    {
        itsFileID = theConverter.ReadString();
        // The flag decides whether ReadData runs; without it, the next command's bytes would be
        // read as file content.
        itsFileContent = theConverter.ReadBool() ? theConverter.ReadData() : null;
    }

    public static TTDrawCommandIncludeFile Decode(DataConverter theConverter, bool theReadType)
    {
        return Decode(new TTDrawCommandIncludeFile(), theConverter, theReadType);
    }
}

// Keyframes go out as TTAnimationKeyFrame, the type the scene graph animation expects.
public class TTDrawCommandAnimationAdd : TTDrawCommandBase
{
    /// <summary>
    /// Identifies the animation being added; the node ID of the command names the node it belongs
    /// to.
    /// </summary>
    public Guid itsAnimationID;
    public TTAnimationKeyFrameBase[] itsKeyFrames = new TTAnimationKeyFrameBase[0];
    public List<TTAnimation.eAnimationType> itsAnimationTypes = new List<TTAnimation.eAnimationType>();
    public float itsAnimationSpeedLocal = 1f;
    public float itsLinearAnimationStrength;
    public float itsAnimationCreateTime;
    public float itsAnimationTimeOffset;
    public bool itsIsPaused;

    public TTDrawCommandAnimationAdd() : base(eDrawCommandType.eTTDrawCommandAnimationAdd) { }

    protected override void AddFields(DataConverter theConverter)
    {
        theConverter.AddGuid(itsAnimationID);
        // The count comes first so ReadFields can size the array before reading the frames.
        theConverter.Add(itsKeyFrames.Length);
        // Every element must be a TTAnimationKeyFrame: foreach casts each one, and any other
        // subclass throws InvalidCastException.
        foreach (TTAnimationKeyFrame aKey in itsKeyFrames)
        {
            // Eleven values per frame: time, x, y, scale, rotation x, y, z, w, depth, alpha,
            // speed.
            theConverter.Add(aKey.GetTime());
            theConverter.Add(aKey.itsX);
            theConverter.Add(aKey.itsY);
            theConverter.Add(aKey.itsScale);
            theConverter.Add(aKey.itsRotation.x);
            theConverter.Add(aKey.itsRotation.y);
            theConverter.Add(aKey.itsRotation.z);
            theConverter.Add(aKey.itsRotation.w);
            theConverter.Add(aKey.itsDepth);
            theConverter.Add(aKey.itsAlpha);
            theConverter.Add(aKey.GetSpeed());
        }
        // The animation types follow the frames as a count and then one int per type.
        theConverter.Add(itsAnimationTypes.Count);
        foreach (TTAnimation.eAnimationType aType in itsAnimationTypes)
        {
            // Written as ints, so reordering eAnimationType changes what stored types decode to.
            theConverter.Add((int)aType);
        }
        theConverter.Add(itsAnimationSpeedLocal);
        theConverter.Add(itsLinearAnimationStrength);
        theConverter.Add(itsAnimationCreateTime);
        theConverter.Add(itsAnimationTimeOffset);
        theConverter.Add(itsIsPaused);
    }

    protected override void ReadFields(DataConverter theConverter)
    {
        itsAnimationID = theConverter.ReadGuid();
        TTAnimationKeyFrame[] aKeys = new TTAnimationKeyFrame[theConverter.ReadInt()];
        for (int i = 0; i < aKeys.Length; i++)
        {
            float aTime = theConverter.ReadFloat();
            // Arguments are evaluated left to right, so x is read before y, as written.
            Vector2 aPosition = new Vector2(theConverter.ReadFloat(), theConverter.ReadFloat());
            float aScale = theConverter.ReadFloat();
            Quaternion aRotation = new Quaternion(theConverter.ReadFloat(), theConverter.ReadFloat(), theConverter.ReadFloat(), theConverter.ReadFloat());
            float aDepth = theConverter.ReadFloat();
            float aAlpha = theConverter.ReadFloat();
            // The constructor takes rotation before scale, unlike the wire order; the reads above
            // already follow the wire, so only the argument order differs.
            aKeys[i] = new TTAnimationKeyFrame(aTime, aPosition, aRotation, aScale, aDepth, aAlpha);
            // Speed is the last value of each frame and not a constructor argument, so it is set
            // after construction.
            aKeys[i].SetSpeed(theConverter.ReadFloat());
        }
        itsKeyFrames = aKeys;
        int aTypeCount = theConverter.ReadInt();
        // The list is created with room for exactly aTypeCount entries, and the loop fills them in
        // written order.
        itsAnimationTypes = new List<TTAnimation.eAnimationType>(aTypeCount);
        for (int i = 0; i < aTypeCount; i++)
        {
            itsAnimationTypes.Add((TTAnimation.eAnimationType)theConverter.ReadInt());
        }
        itsAnimationSpeedLocal = theConverter.ReadFloat();
        itsLinearAnimationStrength = theConverter.ReadFloat();
        itsAnimationCreateTime = theConverter.ReadFloat();
        itsAnimationTimeOffset = theConverter.ReadFloat();
        itsIsPaused = theConverter.ReadBool();
    }

    public static TTDrawCommandAnimationAdd Decode(DataConverter theConverter, bool theReadType)
    {
        return Decode(new TTDrawCommandAnimationAdd(), theConverter, theReadType);
    }
}

// Removes the last animation of its node (or of a group's tree when IsGroup).
public class TTDrawCommandAnimationDelete : TTDrawCommandBase
{
    /// <summary>
    /// The only field, so the command's bytes are its type byte, node ID and this one bool.
    /// </summary>
    public bool IsGroup;

    public TTDrawCommandAnimationDelete() : base(eDrawCommandType.eTTDrawCommandAnimationDelete) { }

    protected override void AddFields(DataConverter theConverter)
    {
        theConverter.Add(IsGroup);
    }

    protected override void ReadFields(DataConverter theConverter)
    {
        IsGroup = theConverter.ReadBool();
    }

    public static TTDrawCommandAnimationDelete Decode(DataConverter theConverter, bool theReadType)
    {
        return Decode(new TTDrawCommandAnimationDelete(), theConverter, theReadType);
    }
}
