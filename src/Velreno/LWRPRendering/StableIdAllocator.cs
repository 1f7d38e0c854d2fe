/*
 * Hands out uint ids, reusing the most recently released id before issuing a new number;
 * HighWaterMark counts the new numbers issued.
 */
using System.Collections.Generic;

namespace Velreno.LWRPRendering
{
    public class StableIdAllocator
    {
        private readonly Stack<uint> _freeIds = new Stack<uint>();
        private uint _nextId;

        public uint HighWaterMark => _nextId;

        public uint Allocate()
        {
            return _freeIds.Count > 0 ? _freeIds.Pop() : _nextId++;
        }

        public void Release(uint id)
        {
            // Ids are not checked here, so releasing one twice lets it be handed out twice.
            _freeIds.Push(id);
        }

        public void Reset()
        {
            _freeIds.Clear();
            _nextId = 0;
        }
    }
}
