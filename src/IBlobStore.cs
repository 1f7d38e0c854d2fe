using System.Collections.Generic;

// Content-addressed blob storage: a blob's key is its SHA-256 hash (DeckBlobStore.ComputeHash).
public interface IBlobStore
{
    byte[] Write(byte[] content);
    void WriteBytes(byte[] hash, byte[] content);
    byte[] Read(byte[] hash);
    bool Contains(byte[] hash);
    IEnumerable<(byte[] hash, byte[] content)> Enumerate();
}
