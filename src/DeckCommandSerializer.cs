/*
 * Reads and rewrites the deck byte format: a magic byte, a version byte, a template table (type,
 * command bytes, GUID count and, for groups, child template indices), then a depth-first tree of
 * instance records. DeserializeV1 parses the table, then ReadAndExpandInstance walks the tree. For
 * each instance it parses the template's command bytes once into a shared cache, maps placeholder
 * GUIDs to the instance's GUIDs, applies per-instance overrides and appends the commands to one
 * flat list. DeserializeV1MultiRoot runs DeserializeV1 on each embedded root blob and merges the
 * results, shifting template indices. ParseTemplateTable and RepackWithCleanedTemplates read the
 * same header without expanding it; the repack swaps in new template bytes and copies the instance
 * tree unchanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class DeckCommandSerializer
{
    /// <summary>
    /// First byte of a single-root deck; IsV1Format and DeserializeV1 check it, and
    /// RepackWithCleanedTemplates copies whatever first byte it finds.
    /// </summary>
    private const byte MAGIC_BYTE = 0xDD;
    /// <summary>
    /// First byte of the multi-root container, whose body is a root count followed by
    /// length-prefixed single-root blobs.
    /// </summary>
    private const byte MAGIC_MULTI_ROOT = 0xDE;
    /// <summary>
    /// DeserializeV1 accepts this version or 1, and instance records carry a per-instance blob only
    /// from this version on; DeserializeV1MultiRoot accepts only this value.
    /// </summary>
    private const byte FORMAT_VERSION = 2;
    /// <summary>
    /// Template type whose entries carry a child index list and whose instance records are followed
    /// by nested instance records.
    /// </summary>
    private const byte TEMPLATE_TYPE_GROUP = 1;

    // PerInstanceData flag bits
    private const byte PID_HAS_CREATE_NODE  = 0x01;  // create node position data present
    /// <summary>
    /// The two kind bits decide which trailing bools follow the eleven floats in the per-instance
    /// blob, so the writer and ApplyPerInstanceData must agree on them.
    /// </summary>
    private const byte PID_KIND_MASK        = 0x06;  // bits 1-2: create node kind
    private const byte PID_KIND_LAYER       = 0x00;  // TTDrawCommandNodeCreateLayer
    private const byte PID_KIND_GROUP       = 0x02;  // TTDrawCommandNodeCreateGroup
    private const byte PID_KIND_IMAGE       = 0x04;  // TTDrawCommandNodeCreateImage
    /// <summary>
    /// The viewport kind reads no trailing bools.
    /// </summary>
    private const byte PID_KIND_VIEWPORT    = 0x06;  // TTDrawCommandNodeCreateViewport

    /// <summary>
    /// Returns true if the data starts with the v1 magic byte.
    /// </summary>
    public static bool IsV1Format(byte[] theData)
    {
        // Only the first byte is inspected; the version byte is not checked here, though at least
        // two bytes are required.
        return theData != null && theData.Length > 1 && theData[0] == MAGIC_BYTE;
    }

    /// <summary>
    /// Returns true if the data is in v1 multi-root format (magic byte 0xDE).
    /// </summary>
    public static bool IsV1MultiRootFormat(byte[] theData)
    {
        return theData != null && theData.Length > 1 && theData[0] == MAGIC_MULTI_ROOT;
    }

    /// <summary>
    /// Applies per-instance data to deserialized commands.
    /// </summary>
    private static void ApplyPerInstanceData(List<TTDrawCommandBase> theCommands, byte[] thePerInstanceData)
    {
        // With no blob the instance keeps its template values, and no animation entries are read
        // either.
        if (thePerInstanceData == null || thePerInstanceData.Length == 0)
            return;

        FileDataConverter pid = new FileDataConverter(thePerInstanceData);
        // Flag bit 0 says whether create-node transform data follows; bits 1 and 2 give the node
        // kind.
        byte flags = pid.ReadByte();

        if ((flags & PID_HAS_CREATE_NODE) != 0)
        {
            // Find the create node command
            TTDrawCommandNodeCreate createNode = null;
            // Only the first create-node command in the list receives the transform values.
            for (int i = 0; i < theCommands.Count; i++)
            {
                createNode = theCommands[i] as TTDrawCommandNodeCreate;
                if (createNode != null) break;
            }

            // All eleven floats are read even when no create-node command was found, so that the
            // cursor stays aligned for the animation block that follows.
            float posX = pid.ReadFloat();
            float posY = pid.ReadFloat();
            float posZ = pid.ReadFloat();
            float scale = pid.ReadFloat();
            float rotX = pid.ReadFloat();
            float rotY = pid.ReadFloat();
            float rotZ = pid.ReadFloat();
            float rotW = pid.ReadFloat();
            float depth = pid.ReadFloat();
            float alpha = pid.ReadFloat();
            float animSpeed = pid.ReadFloat();

            bool isBaked = false;
            bool isFavourite = false;
            // Example: flags 0x05 has bit 0 set and kind 0x04 (image), so exactly one bool,
            // favourite, is read after the floats.
            byte kind = (byte)(flags & PID_KIND_MASK);
            // Layers store two bools in the order baked, then favourite; this read order must
            // match the writer.
            if (kind == PID_KIND_LAYER)
            {
                isBaked = pid.ReadBool();
                isFavourite = pid.ReadBool();
            }
            else if (kind == PID_KIND_GROUP || kind == PID_KIND_IMAGE)
            {
                isFavourite = pid.ReadBool();
            }

            if (createNode != null)
            {
                createNode.itsPosition = new Vector3(posX, posY, posZ);
                createNode.itsScale = scale;
                createNode.itsRotation = new Quaternion(rotX, rotY, rotZ, rotW);
                createNode.itsDepth = depth;
                createNode.itsAlpha = alpha;
                createNode.itsAnimationSpeed = animSpeed;

                if (createNode is TTDrawCommandNodeCreateLayer layer)
                {
                    layer.itsIsBaked = isBaked;
                    layer.itsIsFavourite = isFavourite;
                }
                else if (createNode is TTDrawCommandNodeCreateGroup group)
                {
                    group.itsIsFavourite = isFavourite;
                }
                else if (createNode is TTDrawCommandNodeCreateImage image)
                {
                    image.itsIsFavourite = isFavourite;
                }
            }
        }

        // Apply animation add per-instance data
        byte animCount = pid.ReadByte();
        // Counts how many animation entries have been consumed, so that no more than animCount
        // entries are read.
        int appliedCount = 0;
        // Entries are matched in list order to AnimationAdd commands, each taking 17 bytes (four
        // floats and one bool). With animCount 2 and three such commands, the third keeps its
        // template values.
        for (int i = 0; i < theCommands.Count && appliedCount < animCount; i++)
        {
            if (theCommands[i] is TTDrawCommandAnimationAdd animAdd)
            {
                animAdd.itsAnimationCreateTime = pid.ReadFloat();
                animAdd.itsAnimationTimeOffset = pid.ReadFloat();
                animAdd.itsIsPaused = pid.ReadBool();
                animAdd.itsAnimationSpeedLocal = pid.ReadFloat();
                animAdd.itsLinearAnimationStrength = pid.ReadFloat();
                appliedCount++;
            }
        }
    }

    /// <summary>
    /// Deserializes a v1 byte[] back to a flat TTDrawCommand list.
    /// The root node ID is returned in RootGuid.
    /// </summary>
    public static DeserializeResult DeserializeV1(byte[] theData, bool theSkipLineCommands = false)
    {
        FileDataConverter converter = new FileDataConverter(theData);

        byte magic = converter.ReadByte();
        // On a bad magic byte, the method returns an empty command list and Guid.Empty, with
        // NodeTemplateMap and TemplateTable left null.
        if (magic != MAGIC_BYTE)
        {
            Debug.LogError("DeckCommandSerializer.DeserializeV1: invalid magic byte: " + magic);
            return new DeserializeResult { Commands = new List<TTDrawCommandBase>(), RootGuid = Guid.Empty };
        }

        byte version = converter.ReadByte();
        // The accepted version is passed down to the instance reader, where it decides whether a
        // per-instance blob is present.
        if (version != FORMAT_VERSION && version != 1)
        {
            Debug.LogError("DeckCommandSerializer.DeserializeV1: unsupported version: " + version);
            return new DeserializeResult { Commands = new List<TTDrawCommandBase>(), RootGuid = Guid.Empty };
        }

        // Read template table
        int templateCount = ReadCount(converter, theData.Length, 9);

        DeserTemplate[] templates = new DeserTemplate[templateCount];
        for (int i = 0; i < templateCount; i++)
        {
            DeserTemplate t = new DeserTemplate();
            t.Type = converter.ReadByte();
            t.CommandData = converter.ReadData();
            // The number of leading GUIDs in each instance's GUID blob that replace this
            // template's placeholders 0 to n-1.
            t.GuidCount = converter.ReadInt();

            if (t.Type == TEMPLATE_TYPE_GROUP)
            {
                // Each child entry is one 4-byte int.
                int childCount = ReadCount(converter, theData.Length, 4);
                t.ChildTemplateIndices = new int[childCount];
                for (int c = 0; c < childCount; c++)
                {
                    t.ChildTemplateIndices[c] = converter.ReadInt();
                }
            }

            templates[i] = t;
        }

        // Per-template deserialized command cache (parse each template once)
        List<TTDrawCommandBase>[] templateCommandCache = new List<TTDrawCommandBase>[templateCount];

        // Expand instance tree into flat commands with the instance GUIDs from the stream
        List<TTDrawCommandBase> result = new List<TTDrawCommandBase>();
        // Filled only for non-group instances: each instance root GUID maps to its template index.
        Dictionary<Guid, int> nodeTemplateMap = new Dictionary<Guid, int>();
        // Reads a single top-level record, which recursively consumes all nested ones; a
        // FormatException from malformed records propagates to the caller.
        Guid rootGuid = ReadAndExpandInstance(converter, templates, templateCommandCache, result, nodeTemplateMap, version, theSkipLineCommands);

        // Build sidecar template table from deserialized templates
        StoredTemplate[] templateTable = new StoredTemplate[templateCount];
        // StoredTemplate is a struct, so the array elements are assigned in place; the indices
        // match the template-local indices in nodeTemplateMap.
        for (int i = 0; i < templateCount; i++)
        {
            templateTable[i].CommandData = templates[i].CommandData;
            templateTable[i].GuidCount = templates[i].GuidCount;
        }

        Debug.Log(string.Format("[DeckSerializer] Deserialized: {0} templates, {1} commands", templateCount, result.Count));

        return new DeserializeResult { Commands = result, RootGuid = rootGuid, NodeTemplateMap = nodeTemplateMap, TemplateTable = templateTable };
    }

    /// <summary>
    /// Reads an instance entry from the stream and recursively expands it into flat commands.
    /// Returns the root node GUID for this instance.
    /// Caches deserialized template commands so each template is parsed only once.
    /// </summary>
    private static Guid ReadAndExpandInstance(FileDataConverter theConverter, DeserTemplate[] theTemplates, List<TTDrawCommandBase>[] theTemplateCommandCache, List<TTDrawCommandBase> theResult, Dictionary<Guid, int> theNodeTemplateMap, byte theVersion, bool theSkipLineCommands = false)
    {
        // Record layout: template index, length-prefixed GUID blob, a length-prefixed per-instance
        // blob (version 2 and later), then the sub-object count, followed by that many nested
        // records for group templates.
        int templateIndex = theConverter.ReadInt();
        byte[] guidBytes = theConverter.ReadData();
        byte[] perInstanceData = null;
        if (theVersion >= 2)
        {
            perInstanceData = theConverter.ReadData();
        }
        int subObjectCount = theConverter.ReadInt();

        // Validation happens after all header fields are read, so the error reports the value
        // found in the stream.
        if (templateIndex < 0 || templateIndex >= theTemplates.Length)
        {
            throw new FormatException("Invalid template index in deck data: " + templateIndex);
        }
        if (subObjectCount < 0)
        {
            throw new FormatException("Invalid sub-object count in deck data: " + subObjectCount);
        }

        DeserTemplate tem = theTemplates[templateIndex];

        // Each GUID takes 16 bytes. For example, GuidCount 3 needs at least 48 bytes; any surplus
        // bytes are ignored.
        if (tem.GuidCount > guidBytes.Length / 16)
        {
            throw new FormatException("Instance GUID data is shorter than the template GUID count: " + tem.GuidCount);
        }

        // Map template placeholder GUIDs to the instance GUIDs
        byte[] guidBuffer = new byte[16];
        // Placeholder i, built by CommandNormalizer.MakePlaceholderGuid, maps to the i-th GUID of
        // this instance; index 0 is the instance root.
        Dictionary<Guid, Guid> guidMap = new Dictionary<Guid, Guid>(tem.GuidCount);
        // Remains Guid.Empty when the template has a GuidCount of zero.
        Guid inRootGuid = Guid.Empty;

        for (int i = 0; i < tem.GuidCount; i++)
        {
            Buffer.BlockCopy(guidBytes, i * 16, guidBuffer, 0, 16);
            Guid localGuid = new Guid(guidBuffer);
            guidMap[CommandNormalizer.MakePlaceholderGuid(i)] = localGuid;
            if (i == 0) inRootGuid = localGuid;
        }

        // The cache is shared across the whole tree, so a template used by many instances is
        // parsed from bytes only on its first use.
        List<TTDrawCommandBase> templateCommands = theTemplateCommandCache[templateIndex];
        if (templateCommands == null)
        {
            FileDataConverter tempConverter = new FileDataConverter(tem.CommandData);
            templateCommands = TTDrawCommandBase.BytesToCommands(tempConverter);
            theTemplateCommandCache[templateIndex] = templateCommands;
        }

        // Only group templates consume nested records; for other types the sub-object count is
        // read but nothing further is taken from the stream.
        if (tem.Type == TEMPLATE_TYPE_GROUP)
        {
            // Read child sub-object GUIDs from the stream (depth-first)
            List<Guid> subGuidList = new List<Guid>();
            for (int i = 0; i < subObjectCount; i++)
            {
                // Children are expanded before the group's own commands are appended. For a group
                // G with children A and B, the flat result is A's commands, then B's, then G's.
                subGuidList.Add(ReadAndExpandInstance(theConverter, theTemplates, theTemplateCommandCache, theResult, theNodeTemplateMap, theVersion, theSkipLineCommands));
            }
            Guid[] subGuids = subGuidList.ToArray();

            // Remap the cached template commands to this instance's GUIDs
            // and apply per-instance data.
            List<TTDrawCommandBase> cmds = CommandNormalizer.RemapCommands(templateCommands, guidMap);
            ApplyPerInstanceData(cmds, perInstanceData);

            // Find the group command and wire sub-GUIDs
            for (int i = 0; i < cmds.Count; i++)
            {
                // Only the first group-create command receives the child GUIDs, in the order they
                // were read.
                if (cmds[i].itsType == eDrawCommandType.eTTDrawCommandNodeCreateGroup)
                {
                    TTDrawCommandNodeCreateGroup grp = (TTDrawCommandNodeCreateGroup)cmds[i];
                    grp.itsSubObjects = subGuids;
                    break;
                }
            }

            // Group commands are appended without line filtering, and groups are not recorded in
            // the node-template map.
            theResult.AddRange(cmds);
        }
        else
        {
            // Remap the cached template commands to this instance's GUIDs.
            List<TTDrawCommandBase> cmds = CommandNormalizer.RemapCommands(templateCommands, guidMap);
            ApplyPerInstanceData(cmds, perInstanceData);

            // Skip line commands if requested
            if (theSkipLineCommands)
            {
                // Drops the init, add-point and finish line commands while keeping every other
                // command in order.
                for (int i = 0; i < cmds.Count; i++)
                {
                    eDrawCommandType ct = cmds[i].itsType;
                    if (ct == eDrawCommandType.eTTDrawCommandLineInit ||
                        ct == eDrawCommandType.eTTDrawCommandLineAddPoint ||
                        ct == eDrawCommandType.eTTDrawCommandLineFinish)
                    {
                        continue;
                    }
                    theResult.Add(cmds[i]);
                }
            }
            else
            {
                theResult.AddRange(cmds);
            }
            // If the same root GUID appears twice, the later instance's template index wins.
            theNodeTemplateMap[inRootGuid] = templateIndex;
        }

        // The parent group collects this value as one of its sub-object GUIDs.
        return inRootGuid;
    }

    /// <summary>
    /// Deserializes a v1 multi-root byte[] back to a flat TTDrawCommand list.
    /// Each root has its own independent template table.
    /// Returns the root GUID of the first root.
    /// </summary>
    public static DeserializeResult DeserializeV1MultiRoot(byte[] theData)
    {
        // Container layout: magic 0xDE, version, root count, then each root as a length-prefixed
        // single-root blob with its own template table.
        FileDataConverter converter = new FileDataConverter(theData);

        byte magic = converter.ReadByte();
        if (magic != MAGIC_MULTI_ROOT)
        {
            Debug.LogError("DeckCommandSerializer.DeserializeV1MultiRoot: invalid magic byte: " + magic);
            return new DeserializeResult { Commands = new List<TTDrawCommandBase>(), RootGuid = Guid.Empty };
        }

        byte version = converter.ReadByte();
        // Unlike DeserializeV1, the container accepts only version 2.
        if (version != FORMAT_VERSION)
        {
            Debug.LogError("DeckCommandSerializer.DeserializeV1MultiRoot: unsupported version: " + version);
            return new DeserializeResult { Commands = new List<TTDrawCommandBase>(), RootGuid = Guid.Empty };
        }

        // A zero or negative count skips the loop and yields an empty command list with null map
        // and table.
        int rootCount = converter.ReadInt();

        List<TTDrawCommandBase> allCommands = new List<TTDrawCommandBase>();
        Dictionary<Guid, int> nodeTemplateMap = new Dictionary<Guid, int>();
        List<StoredTemplate> allTemplates = new List<StoredTemplate>();
        Guid firstRootGuid = Guid.Empty;

        for (int r = 0; r < rootCount; r++)
        {
            byte[] rootBlob = converter.ReadData();
            // Each blob is expanded with line commands kept; a blob with a bad magic byte
            // contributes nothing, and the loop continues.
            DeserializeResult blobResult = DeserializeV1(rootBlob);
            allCommands.AddRange(blobResult.Commands);

            // Offsets the local indices into the merged table. For example, if root 0 has 3
            // templates, index 1 in root 1 becomes 4.
            int templateOffset = allTemplates.Count;
            if (blobResult.TemplateTable != null)
            {
                allTemplates.AddRange(blobResult.TemplateTable);
            }
            if (blobResult.NodeTemplateMap != null)
            {
                foreach (KeyValuePair<Guid, int> kvp in blobResult.NodeTemplateMap)
                {
                    nodeTemplateMap[kvp.Key] = kvp.Value + templateOffset;
                }
            }

            if (r == 0)
            {
                // The result's RootGuid comes from the first root only, even when that root
                // yielded Guid.Empty.
                firstRootGuid = blobResult.RootGuid;
            }
        }

        Debug.Log(string.Format("[DeckSerializer] DeserializeV1MultiRoot: {0} roots, {1} commands, {2} templates",
            rootCount, allCommands.Count, allTemplates.Count));
        // The map and table are null when empty, whereas DeserializeV1 returns them as empty
        // collections.
        return new DeserializeResult { Commands = allCommands, RootGuid = firstRootGuid, NodeTemplateMap = nodeTemplateMap.Count > 0 ? nodeTemplateMap : null, TemplateTable = allTemplates.Count > 0 ? allTemplates.ToArray() : null };
    }

    /// <summary>
    /// Parses the template table from a v1 deck file without expanding commands.
    /// Returns the raw template data for direct serialization round-trip.
    /// </summary>
    public static ParsedTemplateTable ParseTemplateTable(byte[] theData)
    {
        // Magic and version are skipped without checking, so the caller must pass single-root
        // data.
        FileDataConverter converter = new FileDataConverter(theData);
        converter.ReadByte(); // magic
        converter.ReadByte(); // version
        int templateCount = ReadCount(converter, theData.Length, 9);

        // ChildIndices entries stay null for non-group templates.
        ParsedTemplateTable result = new ParsedTemplateTable
        {
            Templates = new StoredTemplate[templateCount],
            Types = new byte[templateCount],
            ChildIndices = new int[templateCount][]
        };

        for (int i = 0; i < templateCount; i++)
        {
            result.Types[i] = converter.ReadByte();
            result.Templates[i].CommandData = converter.ReadData();
            result.Templates[i].GuidCount = converter.ReadInt();

            if (result.Types[i] == TEMPLATE_TYPE_GROUP)
            {
                int childCount = ReadCount(converter, theData.Length, 4);
                result.ChildIndices[i] = new int[childCount];
                for (int c = 0; c < childCount; c++)
                {
                    result.ChildIndices[i][c] = converter.ReadInt();
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Repacks raw v1 file data with replaced template command data.
    /// Keeps the entire instance tree unchanged (uses memcpy for the tail).
    /// </summary>
    public static byte[] RepackWithCleanedTemplates(byte[] theOriginalData, StoredTemplate[] theCleanedTemplates)
    {
        // Parse original template table structure
        FileDataConverter reader = new FileDataConverter(theOriginalData);
        // Magic and version are copied to the new header exactly as found.
        byte magic = reader.ReadByte();
        byte version = reader.ReadByte();
        // Must equal the length of the cleaned array, because instance records in the tail refer
        // to templates by index.
        int templateCount = reader.ReadInt();

        if (templateCount != theCleanedTemplates.Length)
        {
            Debug.LogError(string.Format("[Repack] Template count mismatch: file has {0}, cleaned has {1}", templateCount, theCleanedTemplates.Length));
            return null;
        }

        // Save original templates' type and child indices, then skip them
        byte[] templateTypes = new byte[templateCount];
        int[][] templateChildIndices = new int[templateCount][];

        for (int i = 0; i < templateCount; i++)
        {
            templateTypes[i] = reader.ReadByte();
            reader.ReadData(); // skip original command data
            reader.ReadInt();  // skip original guid count

            if (templateTypes[i] == TEMPLATE_TYPE_GROUP)
            {
                int childCount = ReadCount(reader, theOriginalData.Length, 4);
                templateChildIndices[i] = new int[childCount];
                for (int c = 0; c < childCount; c++)
                {
                    templateChildIndices[i][c] = reader.ReadInt();
                }
            }
        }

        // Offset where the instance tree begins; everything from here on is copied byte for byte.
        int tailStart = (int)reader.GetByteIndex();

        // Build new header with cleaned template data
        FileDataConverter headerConverter = new FileDataConverter();
        headerConverter.Add(magic);
        headerConverter.Add(version);
        headerConverter.Add(templateCount);

        for (int i = 0; i < templateCount; i++)
        {
            headerConverter.Add(templateTypes[i]);
            headerConverter.Add(theCleanedTemplates[i].CommandData);
            // The instance GUID blobs in the tail are kept, so a new GuidCount larger than their
            // stored GUIDs makes DeserializeV1 throw FormatException at the length check.
            headerConverter.Add(theCleanedTemplates[i].GuidCount);

            if (templateTypes[i] == TEMPLATE_TYPE_GROUP && templateChildIndices[i] != null)
            {
                headerConverter.Add(templateChildIndices[i].Length);
                for (int c = 0; c < templateChildIndices[i].Length; c++)
                {
                    headerConverter.Add(templateChildIndices[i][c]);
                }
            }
        }

        byte[] newHeader = headerConverter.GetBytes();

        // Concatenate new header + original tail bytes
        int tailLength = theOriginalData.Length - tailStart;
        // Example: a 120-byte new header and a 500-byte original with the tail at 100 give a
        // 520-byte result.
        byte[] result = new byte[newHeader.Length + tailLength];
        Buffer.BlockCopy(newHeader, 0, result, 0, newHeader.Length);
        Buffer.BlockCopy(theOriginalData, tailStart, result, newHeader.Length, tailLength);

        return result;
    }

    /// <summary>
    /// Deduplicates identical line groups in v1 format command data.
    /// Keeps the first of each set of identical line groups.
    /// Returns null if no duplicates found (caller should keep original data).
    /// </summary>
    public static byte[] DeduplicateTemplateContent(byte[] theCommandData)
    {
        // The input is one template's serialized command list.
        FileDataConverter reader = new FileDataConverter(theCommandData);
        List<TTDrawCommandBase> commands = TTDrawCommandBase.BytesToCommands(reader);

        // Separate line commands from non-line commands
        List<TTDrawCommandBase> nonLineCommands = new List<TTDrawCommandBase>();
        List<List<TTDrawCommandBase>> lineGroups = new List<List<TTDrawCommandBase>>();
        List<TTDrawCommandBase> currentLine = null;

        // A LineInit opens a group and replaces any open one; add-point and finish commands with
        // no open group fall into nonLineCommands; a group counts only once its finish command is
        // seen.
        for (int i = 0; i < commands.Count; i++)
        {
            eDrawCommandType ct = commands[i].itsType;
            if (ct == eDrawCommandType.eTTDrawCommandLineInit)
            {
                currentLine = new List<TTDrawCommandBase>();
                currentLine.Add(commands[i]);
            }
            else if (ct == eDrawCommandType.eTTDrawCommandLineAddPoint && currentLine != null)
            {
                currentLine.Add(commands[i]);
            }
            else if (ct == eDrawCommandType.eTTDrawCommandLineFinish && currentLine != null)
            {
                currentLine.Add(commands[i]);
                lineGroups.Add(currentLine);
                currentLine = null;
            }
            else
            {
                nonLineCommands.Add(commands[i]);
            }
        }

        // With zero or one complete line group there is nothing to compare, so null is returned.
        if (lineGroups.Count <= 1)
        {
            return null; // nothing to deduplicate
        }

        // Find duplicates by content hash
        HashSet<string> seenHashes = new HashSet<string>();
        List<List<TTDrawCommandBase>> deduped = new List<List<TTDrawCommandBase>>();
        Guid zeroGuid = Guid.Empty;

        for (int i = 0; i < lineGroups.Count; i++)
        {
            List<TTDrawCommandBase> group = lineGroups[i];

            // Save originals
            Guid[] origIDs = new Guid[group.Count];
            for (int j = 0; j < group.Count; j++)
            {
                origIDs[j] = group[j].GetNodeID();
                group[j].SetNodeID(zeroGuid.ToString());
            }
            // The cast holds because every group begins with the LineInit that opened it.
            TTDrawCommandLineInit initCmd = (TTDrawCommandLineInit)group[0];
            Guid origLayerID = initCmd.itsLayerID;
            initCmd.itsLayerID = zeroGuid;

            // Hash
            FileDataConverter tempConv = new FileDataConverter();
            byte[] serialized = TTDrawCommandBase.CommandsToBytes(group, tempConv);

            // Restore
            for (int j = 0; j < group.Count; j++)
            {
                group[j].SetNodeID(origIDs[j].ToString());
            }
            initCmd.itsLayerID = origLayerID;

            string hash;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hashBytes = sha.ComputeHash(serialized);
                // The SHA-256 bytes are turned into a dashed hex string for use as the set key.
                hash = BitConverter.ToString(hashBytes);
            }

            // The first group with a given hash is kept and later ones are dropped.
            if (seenHashes.Add(hash))
            {
                deduped.Add(group);
            }
            // else: duplicate, skip
        }

        // When every hash was unique, null tells the caller to keep the original bytes.
        if (deduped.Count == lineGroups.Count)
        {
            return null; // no duplicates
        }

        Debug.Log(string.Format("[DeckSerializer] Template dedup: {0} → {1} line groups (removed {2} duplicates)",
            lineGroups.Count, deduped.Count, lineGroups.Count - deduped.Count));

        // Rebuild command list: non-line commands + deduplicated line groups
        List<TTDrawCommandBase> finalCommands = new List<TTDrawCommandBase>(nonLineCommands.Count + deduped.Count * 10);
        // The output order is all non-line commands first, then the kept line groups in their
        // original order, so the original interleaving is not preserved.
        finalCommands.AddRange(nonLineCommands);
        for (int i = 0; i < deduped.Count; i++)
        {
            finalCommands.AddRange(deduped[i]);
        }

        FileDataConverter finalConv = new FileDataConverter();
        return TTDrawCommandBase.CommandsToBytes(finalCommands, finalConv);
    }

    /// <summary>
    /// Reads an item count and checks that the remaining data can hold that many items.
    /// </summary>
    private static int ReadCount(FileDataConverter theConverter, int theDataLength, int theMinItemSize)
    {
        // The remaining length is measured after the count itself. For example, a 100-byte buffer
        // at index 10 with a 9-byte minimum allows a count of up to 10.
        int count = theConverter.ReadInt();
        long remaining = theDataLength - theConverter.GetByteIndex();
        if (count < 0 || (long)count * theMinItemSize > remaining)
        {
            throw new FormatException("Invalid count in deck data: " + count);
        }
        return count;
    }

    // Deserialized template (internal use)
    private class DeserTemplate
    {
        public byte Type;
        public byte[] CommandData;
        public int GuidCount;
        /// <summary>
        /// Null unless Type is TEMPLATE_TYPE_GROUP.
        /// </summary>
        public int[] ChildTemplateIndices;
    }

    public struct DeserializeResult
    {
        public List<TTDrawCommandBase> Commands;
        public Guid RootGuid;
        /// <summary>
        /// Null on the magic and version failure paths of both deserializers.
        /// </summary>
        public Dictionary<Guid, int> NodeTemplateMap;
        public StoredTemplate[] TemplateTable;
    }

    /// <summary>
    /// Parsed template table without expanded commands.
    /// Used for raw round-trip serialization.
    /// </summary>
    public struct ParsedTemplateTable
    {
        public StoredTemplate[] Templates;
        public byte[] Types;
        /// <summary>
        /// One array per template, null for non-group templates.
        /// </summary>
        public int[][] ChildIndices;
    }

    /// <summary>
    /// Raw template command data with its GUID count.
    /// </summary>
    public struct StoredTemplate
    {
        public byte[] CommandData;
        public int GuidCount;
    }
}
