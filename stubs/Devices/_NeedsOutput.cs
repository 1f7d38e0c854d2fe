// Stand-in members that the output code (render passes, draw cache) calls, added to other owners' stand-ins.
namespace UnityEngine
{
    public partial struct LayerMask
    {
        public int value { get { return itsMask; } set { itsMask = value; } }
    }
}
