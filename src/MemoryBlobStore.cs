/*
 * Keeps blobs in a dictionary keyed by the hex string of their hash. Write hashes the content
 * through DeckBlobStore, while WriteBytes uses the hash the caller gives. In both cases the first
 * stored content for a key is kept. Enumerate converts the keys back to hash bytes.
 */
using System.Collections.Generic;

/// <summary>
/// In-memory implementation of IBlobStore. No filesystem I/O.
/// </summary>
public sealed class MemoryBlobStore : IBlobStore
{
    private readonly Dictionary<string, byte[]> _blobs;

    public MemoryBlobStore()
    {
        _blobs = new Dictionary<string, byte[]>();
    }

    public MemoryBlobStore(int expectedCapacity)
    {
        _blobs = new Dictionary<string, byte[]>(expectedCapacity);
    }

    public byte[] Write(byte[] content)
    {
        byte[] hash = DeckBlobStore.ComputeHash(content);
        string key = DeckBlobStore.BytesToHex(hash);
        // A repeated write of the same hash leaves the original content in place.
        if (!_blobs.ContainsKey(key))
        {
            _blobs[key] = content;
        }
        return hash;
    }

    public void WriteBytes(byte[] hash, byte[] content)
    {
        // The content is stored under the given hash without recomputing it.
        string key = DeckBlobStore.BytesToHex(hash);
        if (!_blobs.ContainsKey(key))
        {
            _blobs[key] = content;
        }
    }

    public byte[] Read(byte[] hash)
    {
        string key = DeckBlobStore.BytesToHex(hash);
        byte[] content;
        // Returns null when the hash is absent.
        return _blobs.TryGetValue(key, out content) ? content : null;
    }

    public bool Contains(byte[] hash)
    {
        return _blobs.ContainsKey(DeckBlobStore.BytesToHex(hash));
    }

    public IEnumerable<(byte[] hash, byte[] content)> Enumerate()
    {
        foreach (KeyValuePair<string, byte[]> kvp in _blobs)
        {
            byte[] hashBytes;
            // Keys that fail to parse back to bytes are left out of the enumeration.
            if (DeckBlobStore.TryHexToBytes(kvp.Key, out hashBytes))
            {
                yield return (hashBytes, kvp.Value);
            }
        }
    }

    public int Count { get { return _blobs.Count; } }
}
