/*
 * Stores content-addressed blobs: Write hashes the content and files it under that hash, and Read
 * and Exists look it up again. The same content always maps to the same path, so it is stored
 * once. WriteAndRecord also notes the hex hash in a caller's set. DeleteUnreferenced later uses
 * that set as the list of blobs to keep when it sweeps the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

// Deck blobs on disk: <root>/blobs/v5/<first two hex digits>/<hex>.blob, named by the SHA-256 of their content.
public static class DeckBlobStore
{
    private const string BlobExtension = ".blob";

    private static string GetBlobDirectory(string theRoot)
    {
        return Path.Combine(theRoot, "blobs", "v5");
    }

    public static string GetBlobPath(string theRoot, byte[] theHash)
    {
        string aHex = BytesToHex(theHash);
        // For a hash whose hex starts with "3f", the file is blobs/v5/3f/3f….blob under the root.
        // The two-digit subdirectory spreads the files across up to 256 folders.
        return Path.Combine(GetBlobDirectory(theRoot), aHex.Substring(0, 2), aHex + BlobExtension);
    }

    public static byte[] ComputeHash(byte[] theContent)
    {
        return SHA256.HashData(theContent);
    }

    public static string BytesToHex(byte[] theBytes)
    {
        // Lowercase, so the names match file names and the referenced set exactly.
        return Convert.ToHexString(theBytes).ToLowerInvariant();
    }

    public static bool TryHexToBytes(string theHex, out byte[] theBytes)
    {
        theBytes = null;
        // Empty and odd-length strings are refused up front; non-hex characters make FromHexString
        // throw, which becomes false.
        if (string.IsNullOrEmpty(theHex) || theHex.Length % 2 != 0)
        {
            return false;
        }
        try
        {
            theBytes = Convert.FromHexString(theHex);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static byte[] Write(string theRoot, byte[] theContent)
    {
        byte[] aHash = ComputeHash(theContent);
        WriteBytes(theRoot, aHash, theContent);
        return aHash;
    }

    // A blob that exists is kept as it is; a new one is written to a temp file first, so a crash leaves no partial blob.
    public static void WriteBytes(string theRoot, byte[] theHash, byte[] theContent)
    {
        string aPath = GetBlobPath(theRoot, theHash);
        if (File.Exists(aPath))
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(aPath));
        // A fresh Guid per call keeps concurrent writers of the same blob on separate temp files.
        string aTemp = aPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(aTemp, theContent);
        try
        {
            // Move without overwrite throws IOException when the target already exists.
            File.Move(aTemp, aPath);
        }
        catch (IOException)
        {
            // Another writer stored the same content first.
            File.Delete(aTemp);
        }
    }

    public static byte[] WriteAndRecord(string theRoot, byte[] theContent, HashSet<string> theReferenced)
    {
        byte[] aHash = Write(theRoot, theContent);
        theReferenced.Add(BytesToHex(aHash));
        return aHash;
    }

    public static byte[] Read(string theRoot, byte[] theHash)
    {
        string aPath = GetBlobPath(theRoot, theHash);
        // Returns null rather than throwing when the blob is absent.
        return File.Exists(aPath) ? File.ReadAllBytes(aPath) : null;
    }

    public static bool Exists(string theRoot, byte[] theHash)
    {
        return File.Exists(GetBlobPath(theRoot, theHash));
    }

    public static IEnumerable<byte[]> EnumerateHashes(string theRoot)
    {
        string aDirectory = GetBlobDirectory(theRoot);
        if (!Directory.Exists(aDirectory))
        {
            yield break;
        }
        foreach (string aPath in Directory.EnumerateFiles(aDirectory, "*" + BlobExtension, SearchOption.AllDirectories))
        {
            // Files whose names are not even-length hex are skipped rather than ending the walk.
            if (TryHexToBytes(Path.GetFileNameWithoutExtension(aPath), out byte[] aHash))
            {
                yield return aHash;
            }
        }
    }

    // Deletes every blob under theRoot whose hex hash is not in theReferenced; returns how many went.
    public static int DeleteUnreferenced(string theRoot, HashSet<string> theReferenced)
    {
        int aDeleted = 0;
        // The hashes are copied into a list first, so no file is deleted while the lazy directory
        // enumeration is still running.
        foreach (byte[] aHash in new List<byte[]>(EnumerateHashes(theRoot)))
        {
            if (!theReferenced.Contains(BytesToHex(aHash)))
            {
                File.Delete(GetBlobPath(theRoot, aHash));
                aDeleted++;
            }
        }
        return aDeleted;
    }
}
