// Stand-in for ExitGames.Client.Photon.Hashtable: a dictionary whose indexer answers null for a missing key.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public partial class Hashtable : Dictionary<object, object>
    {
        public new object this[object theKey]
        {
            get => TryGetValue(theKey, out object aValue) ? aValue : null;
            set => base[theKey] = value;
        }
    }
}
