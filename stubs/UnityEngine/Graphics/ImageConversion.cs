// Stand-in for UnityEngine.ImageConversion: a real PNG codec (8-bit RGB and RGBA, filters 0-4 on
// decode). Unity keeps row 0 at the bottom, PNG at the top, so rows are flipped both ways.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        static readonly byte[] sSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static byte[] EncodeToPNG(this Texture2D theTexture)
        {
            int aWidth = theTexture.width, aHeight = theTexture.height;
            bool aAlpha = theTexture.format != TextureFormat.RGB24;
            int aChannels = aAlpha ? 4 : 3;
            var aRaw = new MemoryStream();
            for (int y = aHeight - 1; y >= 0; y--)
            {
                aRaw.WriteByte(0);
                for (int x = 0; x < aWidth; x++)
                {
                    Color32 c = theTexture.itsPixels[y * aWidth + x];
                    aRaw.WriteByte(c.r); aRaw.WriteByte(c.g); aRaw.WriteByte(c.b);
                    if (aAlpha) aRaw.WriteByte(c.a);
                }
            }
            var aCompressed = new MemoryStream();
            using (var aZlib = new ZLibStream(aCompressed, CompressionLevel.Optimal, true))
                aRaw.WriteTo(aZlib);

            var aOut = new MemoryStream();
            aOut.Write(sSignature);
            var aHeader = new byte[13];
            WriteInt(aHeader, 0, aWidth);
            WriteInt(aHeader, 4, aHeight);
            aHeader[8] = 8;
            aHeader[9] = (byte)(aAlpha ? 6 : 2);
            WriteChunk(aOut, "IHDR", aHeader);
            WriteChunk(aOut, "IDAT", aCompressed.ToArray());
            WriteChunk(aOut, "IEND", Array.Empty<byte>());
            return aOut.ToArray();
        }

        /// <summary>
        /// theMarkNonReadable is ignored here, so the pixels stay readable; Unity drops the CPU
        /// copy when it is true. Only PNG data is accepted, while Unity's LoadImage also reads JPG.
        /// </summary>
        public static bool LoadImage(this Texture2D theTexture, byte[] theData, bool theMarkNonReadable = false)
        {
            if (theData == null || theData.Length < 8 || !theData.AsSpan(0, 8).SequenceEqual(sSignature)) return false;
            int aWidth = 0, aHeight = 0, aColorType = -1, aDepth = 0, aInterlace = 0;
            var aIdat = new MemoryStream();
            for (int p = 8; p + 8 <= theData.Length;)
            {
                int aLength = ReadInt(theData, p);
                string aType = Encoding.ASCII.GetString(theData, p + 4, 4);
                int aStart = p + 8;
                if (aLength < 0 || aStart + aLength > theData.Length) return false;
                if (aType == "IHDR")
                {
                    aWidth = ReadInt(theData, aStart);
                    aHeight = ReadInt(theData, aStart + 4);
                    aDepth = theData[aStart + 8];
                    aColorType = theData[aStart + 9];
                    aInterlace = theData[aStart + 12];
                }
                else if (aType == "IDAT") aIdat.Write(theData, aStart, aLength);
                else if (aType == "IEND") break;
                p = aStart + aLength + 4;
            }
            // Only 8-bit, non-interlaced RGB or RGBA images pass this check, and anything else
            // returns false with the texture unchanged; Unity also loads grayscale, palette and
            // 16-bit PNGs. Chunk CRCs are never checked.
            if (aDepth != 8 || aInterlace != 0 || (aColorType != 2 && aColorType != 6) || aWidth <= 0 || aHeight <= 0) return false;

            int aChannels = aColorType == 6 ? 4 : 3;
            int aStride = aWidth * aChannels;
            var aRaw = new byte[(aStride + 1) * aHeight];
            aIdat.Position = 0;
            using (var aZlib = new ZLibStream(aIdat, CompressionMode.Decompress))
            {
                int aRead = 0, n;
                while (aRead < aRaw.Length && (n = aZlib.Read(aRaw, aRead, aRaw.Length - aRead)) > 0) aRead += n;
                if (aRead < aRaw.Length) return false;
            }

            var aPrev = new byte[aStride];
            var aLine = new byte[aStride];
            // Colour type 2 loads as RGB24 and type 6 as RGBA32; Unity's LoadImage puts PNG data
            // into ARGB32 whatever the colour type.
            theTexture.Reinitialize(aWidth, aHeight, aColorType == 6 ? TextureFormat.RGBA32 : TextureFormat.RGB24, false);
            for (int y = 0; y < aHeight; y++)
            {
                int aRow = y * (aStride + 1);
                byte aFilter = aRaw[aRow];
                for (int i = 0; i < aStride; i++)
                {
                    int a = i >= aChannels ? aLine[i - aChannels] : 0;
                    int b = aPrev[i];
                    int c = i >= aChannels ? aPrev[i - aChannels] : 0;
                    int x = aRaw[aRow + 1 + i];
                    aLine[i] = (byte)(aFilter switch
                    {
                        1 => x + a,
                        2 => x + b,
                        3 => x + ((a + b) >> 1),
                        4 => x + Paeth(a, b, c),
                        _ => x,
                    });
                }
                int aTarget = (aHeight - 1 - y) * aWidth;
                for (int xPix = 0; xPix < aWidth; xPix++)
                {
                    int o = xPix * aChannels;
                    theTexture.itsPixels[aTarget + xPix] = new Color32(aLine[o], aLine[o + 1], aLine[o + 2], aChannels == 4 ? aLine[o + 3] : (byte)255);
                }
                (aPrev, aLine) = (aLine, aPrev);
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static int ReadInt(byte[] theData, int theAt)
        {
            return (theData[theAt] << 24) | (theData[theAt + 1] << 16) | (theData[theAt + 2] << 8) | theData[theAt + 3];
        }

        static void WriteInt(byte[] theData, int theAt, int theValue)
        {
            theData[theAt] = (byte)(theValue >> 24); theData[theAt + 1] = (byte)(theValue >> 16);
            theData[theAt + 2] = (byte)(theValue >> 8); theData[theAt + 3] = (byte)theValue;
        }

        static void WriteChunk(Stream theOut, string theType, byte[] theData)
        {
            var aHead = new byte[8];
            WriteInt(aHead, 0, theData.Length);
            Encoding.ASCII.GetBytes(theType, 0, 4, aHead, 4);
            theOut.Write(aHead);
            theOut.Write(theData);
            var aCrc = new byte[4];
            WriteInt(aCrc, 0, (int)Crc(aHead.AsSpan(4), theData));
            theOut.Write(aCrc);
        }

        static uint[] sCrcTable;

        static uint Crc(ReadOnlySpan<byte> theType, byte[] theData)
        {
            if (sCrcTable == null)
            {
                var aTable = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    aTable[n] = c;
                }
                sCrcTable = aTable;
            }
            uint aCrc = 0xFFFFFFFFu;
            foreach (byte b in theType) aCrc = sCrcTable[(aCrc ^ b) & 0xFF] ^ (aCrc >> 8);
            foreach (byte b in theData) aCrc = sCrcTable[(aCrc ^ b) & 0xFF] ^ (aCrc >> 8);
            return aCrc ^ 0xFFFFFFFFu;
        }
    }
}
