using System.Collections.Generic;

/// <summary>
/// Disk-backed implementation of IBlobStore.
/// Wraps the static DeckBlobStore class to provide instance-based IBlobStore semantics.
/// The deckRoot is bound at construction and used for all subsequent operations.
/// </summary>
public sealed class DiskBlobStore : IBlobStore
{
    private readonly string _deckRoot;

    public DiskBlobStore(string deckRoot)
    {
        _deckRoot = deckRoot;
    }

    public string DeckRoot { get { return _deckRoot; } }

    public byte[] Write(byte[] content)
    {
        // The hash returned by DeckBlobStore is the key that later Read and Contains calls use.
        return DeckBlobStore.Write(_deckRoot, content);
    }

    public void WriteBytes(byte[] hash, byte[] content)
    {
        DeckBlobStore.WriteBytes(_deckRoot, hash, content);
    }

    public byte[] Read(byte[] hash)
    {
        return DeckBlobStore.Read(_deckRoot, hash);
    }

    public bool Contains(byte[] hash)
    {
        return DeckBlobStore.Exists(_deckRoot, hash);
    }

    /// <summary>
    /// Each blob is read only when enumeration reaches it. Hashes whose Read returns null are
    /// skipped.
    /// </summary>
    public IEnumerable<(byte[] hash, byte[] content)> Enumerate()
    {
        foreach (byte[] hash in DeckBlobStore.EnumerateHashes(_deckRoot))
        {
            byte[] content = DeckBlobStore.Read(_deckRoot, hash);
            if (content != null)
            {
                yield return (hash, content);
            }
        }
    }
}
