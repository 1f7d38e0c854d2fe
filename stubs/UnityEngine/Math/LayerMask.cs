// Stand-in for UnityEngine.LayerMask: the layer table of the project settings.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct LayerMask
    {
        static readonly List<string> sNames = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
        int itsMask;

        // Project layers are not written anywhere we can read; each new name takes the next user layer.
        public static int NameToLayer(string theName)
        {
            if (string.IsNullOrEmpty(theName)) return -1;
            lock (sNames)
            {
                int i = sNames.IndexOf(theName);
                if (i >= 0) return i;
                if (sNames.Count >= 32) return -1;
                sNames.Add(theName);
                return sNames.Count - 1;
            }
        }

        public static implicit operator int(LayerMask theMask) => theMask.itsMask;
        public static implicit operator LayerMask(int theValue) => new LayerMask { itsMask = theValue };
    }
}
