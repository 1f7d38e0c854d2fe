/*
 * Builds the bytes of a template deck file in memory for tests. The template's commands are
 * normalized and serialized. After them come the ids of the layer's node, its recording and
 * animations nodes, and the node of the template's second command.
 */
using System;
using System.Collections.Generic;

/// <summary>A template deck file (format 0xDD): one layer template and one instance of it.</summary>
public static class LegacyDeckFile
{
    /// <summary>theTemplate starts with the layer's create command; its line follows.</summary>
    public static byte[] Write(byte theVersion, List<TTDrawCommandBase> theTemplate)
    {
        // The cast throws if the first command is not a layer create. The three layer ids written
        // below are read from it.
        TTDrawCommandNodeCreateLayer aCreate = (TTDrawCommandNodeCreateLayer)theTemplate[0];
        List<TTDrawCommandBase> aNormalized = CommandNormalizer.NormalizeCommands(theTemplate).NormalizedCommands;
        FileDataConverter aConverter = new FileDataConverter();
        aConverter.Add((byte)0xDD);
        aConverter.Add(theVersion);
        aConverter.Add(1);
        aConverter.Add((byte)0);
        aConverter.Add(TTDrawCommandBase.CommandsToBytes(aNormalized, new FileDataConverter()));
        aConverter.Add(4);
        aConverter.Add(0);
        // Four ids of 16 bytes each from Guid.ToByteArray, so this block is 64 bytes long. They
        // keep the order of the array below.
        List<byte> aGuids = new List<byte>();
        foreach (Guid aGuid in new[] { aCreate.GetNodeID(), aCreate.GetRecordingNodeID(), aCreate.GetAnimationsNodeID(), theTemplate[1].GetNodeID() })
        {
            aGuids.AddRange(aGuid.ToByteArray());
        }
        aConverter.Add(aGuids.ToArray());
        aConverter.Add(new byte[0]);
        aConverter.Add(0);
        return aConverter.GetBytes();
    }
}
