/*
 * Wraps gzip for byte arrays. Compress favours speed over size, Decompress inflates a whole
 * stream, and IsGZipCompressed checks the two gzip magic bytes.
 */
using System.IO;
using System.IO.Compression;

public static class CompressionManager
{
    public static byte[] Compress(byte[] theData)
    {
        using (MemoryStream aOutput = new MemoryStream())
        {
            using (GZipStream aZip = new GZipStream(aOutput, CompressionLevel.Fastest))
            {
                aZip.Write(theData, 0, theData.Length);
            }
            // The array is read only after the GZipStream is disposed, since disposing writes the
            // final block and the trailer.
            return aOutput.ToArray();
        }
    }

    // Throws on data that is not gzip; callers catch that.
    public static byte[] Decompress(byte[] theData)
    {
        using (GZipStream aZip = new GZipStream(new MemoryStream(theData), CompressionMode.Decompress))
        using (MemoryStream aOutput = new MemoryStream())
        {
            aZip.CopyTo(aOutput);
            return aOutput.ToArray();
        }
    }

    public static bool IsGZipCompressed(byte[] theData)
    {
        return theData != null && theData.Length >= 2 && theData[0] == 0x1f && theData[1] == 0x8b;
    }
}
