/*
 * Builds copied command lists whose Guids all pass through one mapping function. Rewrite
 * shallow-copies each command and sends its node ID, and the Guids its concrete type carries,
 * through that function. NormalizeCommands supplies a function that numbers each new non-empty
 * Guid; RemapCommands supplies a dictionary lookup.
 */
using System;
using System.Collections.Generic;

// Rewrites the Guids that commands carry. Normalizing replaces them by placeholders numbered in order
// of first use, so equal content gives equal bytes; remapping maps placeholders back to real IDs.
public static class CommandNormalizer
{
    public class NormalizeResult
    {
        public List<TTDrawCommandBase> NormalizedCommands;
    }

    /// <summary>
    /// The index fills the first 32-bit field and the other fields are fixed non-zero constants, so
    /// each index gives a distinct Guid that never equals Guid.Empty.
    /// </summary>
    public static Guid MakePlaceholderGuid(int theIndex)
    {
        return new Guid(theIndex, 0x5454, 0x504C, 0x41, 0x43, 0x45, 0x48, 0x4F, 0x4C, 0x44, 0x52);
    }

    public static NormalizeResult NormalizeCommands(List<TTDrawCommandBase> theCommands)
    {
        // The mapping lives only for this call, so numbering restarts at 0 for each list: commands
        // that mention A, B, A get placeholders 0, 1, 0.
        Dictionary<Guid, Guid> aMapping = new Dictionary<Guid, Guid>();
        List<TTDrawCommandBase> aResult = Rewrite(theCommands, theGuid =>
        {
            // Guid.Empty passes through, so an unset ID takes no placeholder index.
            if (theGuid == Guid.Empty)
            {
                return theGuid;
            }
            if (!aMapping.TryGetValue(theGuid, out Guid aPlaceholder))
            {
                // The count before adding is the next free index.
                aPlaceholder = MakePlaceholderGuid(aMapping.Count);
                aMapping[theGuid] = aPlaceholder;
            }
            return aPlaceholder;
        });
        return new NormalizeResult { NormalizedCommands = aResult };
    }

    // Returns remapped copies; Guids missing from theMapping stay as they are, and the input is not changed.
    public static List<TTDrawCommandBase> RemapCommands(List<TTDrawCommandBase> theCommands, Dictionary<Guid, Guid> theMapping)
    {
        return Rewrite(theCommands, theGuid => theMapping.TryGetValue(theGuid, out Guid aNew) ? aNew : theGuid);
    }

    private static List<TTDrawCommandBase> Rewrite(List<TTDrawCommandBase> theCommands, Func<Guid, Guid> theMap)
    {
        List<TTDrawCommandBase> aResult = new List<TTDrawCommandBase>(theCommands.Count);
        foreach (TTDrawCommandBase aCommand in theCommands)
        {
            // Mapping order decides placeholder numbers: the node ID first, then the type's own
            // fields in the order below.
            TTDrawCommandBase aCopy = aCommand.GetShallowCopy();
            aCopy.SetNodeID(theMap(aCopy.GetNodeID()));
            switch (aCopy)
            {
                case TTDrawCommandLineInit aInit:
                    aInit.itsLayerID = theMap(aInit.itsLayerID);
                    break;
                // Image and group creation match this case too, so their recording and animations
                // IDs are mapped before their own Guids.
                case TTDrawCommandNodeCreate aCreate:
                    aCreate.SetRecordingNodeID(theMap(aCreate.GetRecordingNodeID()));
                    aCreate.SetAnimationsNodeID(theMap(aCreate.GetAnimationsNodeID()));
                    if (aCreate is TTDrawCommandNodeCreateImage aImage)
                    {
                        aImage.SetImageID(theMap(aImage.GetImageID()));
                    }
                    else if (aCreate is TTDrawCommandNodeCreateGroup aGroup && aGroup.itsSubObjects != null)
                    {
                        for (int i = 0; i < aGroup.itsSubObjects.Length; i++)
                        {
                            aGroup.itsSubObjects[i] = theMap(aGroup.itsSubObjects[i]);
                        }
                    }
                    break;
                case TTDrawCommandNodeDelete aDelete:
                    // Each deleted node ID is mapped in list order.
                    for (int i = 0; i < aDelete.itsNodeIDs.Count; i++)
                    {
                        aDelete.itsNodeIDs[i] = theMap(aDelete.itsNodeIDs[i]);
                    }
                    break;
                case TTDrawCommandAnimationAdd aAnimation:
                    aAnimation.itsAnimationID = theMap(aAnimation.itsAnimationID);
                    break;
            }
            aResult.Add(aCopy);
        }
        return aResult;
    }
}
