/*
 * Encodes and decodes CBOR items for callers that walk a known layout field by field. CborWriter
 * appends each item's head and content to one growing MemoryStream, and Finish hands back the
 * bytes. CborReader keeps a cursor into a caller-owned byte array. Each of its Read methods checks
 * the item's major type, advances past the whole item, and throws FormatException on a wrong type
 * or on data that runs out. Skip and Seek let a reader pass over items it does not decode, or
 * return to an earlier one.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

// The subset of CBOR (RFC 8949) that the scene document uses: unsigned ints, byte and text strings,
// arrays, maps, booleans and floats, all with definite lengths.
public static class CborCodec
{
    /// <summary>
    /// CBOR major types, kept in the top three bits of each item's initial byte; the low five bits
    /// are the additional information.
    /// </summary>
    private const int MajorUInt = 0;
    private const int MajorNegInt = 1;
    private const int MajorBytes = 2;
    private const int MajorText = 3;
    private const int MajorArray = 4;
    private const int MajorMap = 5;
    private const int MajorTag = 6;
    private const int MajorSimple = 7;

    /// <summary>
    /// Writes only definite lengths, so a header needs its exact count before its items:
    /// WriteMapHeader(2) must be followed by four items, each key then its value.
    /// </summary>
    public sealed class CborWriter
    {
        private readonly MemoryStream itsStream = new MemoryStream();

        /// <summary>
        /// Uses the shortest head the value fits. Values below 24 sit in the initial byte itself;
        /// larger ones get info 24 to 27 and a 1, 2, 4 or 8 byte big-endian argument. A map of 500
        /// entries gives 0xB9 (0xA0 | 25), then 0x01 0xF4.
        /// </summary>
        private void WriteHead(int theMajor, ulong theValue)
        {
            int aMajor = theMajor << 5;
            if (theValue < 24)
            {
                itsStream.WriteByte((byte)(aMajor | (int)theValue));
            }
            else if (theValue <= byte.MaxValue)
            {
                itsStream.WriteByte((byte)(aMajor | 24));
                itsStream.WriteByte((byte)theValue);
            }
            else if (theValue <= ushort.MaxValue)
            {
                itsStream.WriteByte((byte)(aMajor | 25));
                Span<byte> aBuffer = stackalloc byte[2];
                BinaryPrimitives.WriteUInt16BigEndian(aBuffer, (ushort)theValue);
                itsStream.Write(aBuffer);
            }
            else if (theValue <= uint.MaxValue)
            {
                itsStream.WriteByte((byte)(aMajor | 26));
                Span<byte> aBuffer = stackalloc byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(aBuffer, (uint)theValue);
                itsStream.Write(aBuffer);
            }
            else
            {
                itsStream.WriteByte((byte)(aMajor | 27));
                Span<byte> aBuffer = stackalloc byte[8];
                BinaryPrimitives.WriteUInt64BigEndian(aBuffer, theValue);
                itsStream.Write(aBuffer);
            }
        }

        public void WriteMapHeader(int theCount)
        {
            WriteHead(MajorMap, (ulong)theCount);
        }

        public void WriteArrayHeader(int theCount)
        {
            WriteHead(MajorArray, (ulong)theCount);
        }

        public void WriteUInt(ulong theValue)
        {
            WriteHead(MajorUInt, theValue);
        }

        public void WriteBytes(byte[] theBytes)
        {
            WriteHead(MajorBytes, (ulong)theBytes.Length);
            itsStream.Write(theBytes, 0, theBytes.Length);
        }

        /// <summary>
        /// The head carries the UTF-8 byte count, not the character count, so "é" gets length 2.
        /// </summary>
        public void WriteText(string theText)
        {
            byte[] aBytes = Encoding.UTF8.GetBytes(theText);
            WriteHead(MajorText, (ulong)aBytes.Length);
            itsStream.Write(aBytes, 0, aBytes.Length);
        }

        public void WriteBool(bool theValue)
        {
            // 0xF5 and 0xF4 are CBOR's simple values true and false, and they have no argument
            // bytes.
            itsStream.WriteByte(theValue ? (byte)0xF5 : (byte)0xF4);
        }

        public void WriteFloat(float theValue)
        {
            // 0xFA is the single-precision head (major 7, info 26); floats are always written as
            // four bytes and never shortened.
            itsStream.WriteByte(0xFA);
            Span<byte> aBuffer = stackalloc byte[4];
            BinaryPrimitives.WriteSingleBigEndian(aBuffer, theValue);
            itsStream.Write(aBuffer);
        }

        public byte[] Finish()
        {
            // ToArray returns a copy of everything written so far.
            return itsStream.ToArray();
        }
    }

    public sealed class CborReader
    {
        /// <summary>
        /// The array is held as given, and Take's spans point into it.
        /// </summary>
        private readonly byte[] itsData;
        /// <summary>
        /// Index of the next unread byte; each public read moves it past the whole item.
        /// </summary>
        private int itsPosition;

        public CborReader(byte[] theData)
        {
            itsData = theData;
        }

        public int Position
        {
            get { return itsPosition; }
        }

        public void Seek(int thePosition)
        {
            // The end of the data counts as a valid position; anything beyond it throws.
            if (thePosition < 0 || thePosition > itsData.Length)
            {
                throw new FormatException("CBOR seek out of range: " + thePosition);
            }
            itsPosition = thePosition;
        }

        private ReadOnlySpan<byte> Take(int theCount)
        {
            // Compares against the bytes left rather than adding to the position, so a huge count
            // cannot overflow the int; a negative count is refused too.
            if (theCount < 0 || theCount > itsData.Length - itsPosition)
            {
                throw new FormatException("CBOR data ends early at " + itsPosition);
            }
            ReadOnlySpan<byte> aSpan = new ReadOnlySpan<byte>(itsData, itsPosition, theCount);
            itsPosition += theCount;
            return aSpan;
        }

        // Reads an item head; theInfo is the additional-information bits (needed for simple values and floats).
        private ulong ReadHead(out int theMajor, out int theInfo)
        {
            byte aInitial = Take(1)[0];
            theMajor = aInitial >> 5;
            theInfo = aInitial & 0x1F;
            // Major 7 items (simple values and floats) leave their argument bytes unread here and
            // return 0; ReadFloat and Skip handle those bytes from the info bits.
            if (theMajor == MajorSimple)
            {
                return 0;
            }
            // Info 24 to 27 reads a big-endian argument of 1, 2, 4 or 8 bytes, and info below 24
            // is the value itself. Info 28 to 31 throws, so indefinite lengths are refused.
            switch (theInfo)
            {
                case 24: return Take(1)[0];
                case 25: return BinaryPrimitives.ReadUInt16BigEndian(Take(2));
                case 26: return BinaryPrimitives.ReadUInt32BigEndian(Take(4));
                case 27: return BinaryPrimitives.ReadUInt64BigEndian(Take(8));
                default:
                    if (theInfo < 24)
                    {
                        return (ulong)theInfo;
                    }
                    // itsPosition - 1 is the offset of the initial byte just read.
                    throw new FormatException("Unsupported CBOR length encoding " + theInfo + " at " + (itsPosition - 1));
            }
        }

        private ulong ReadHead(int theExpectedMajor)
        {
            ulong aValue = ReadHead(out int aMajor, out _);
            if (aMajor != theExpectedMajor)
            {
                throw new FormatException("Expected CBOR major type " + theExpectedMajor + " but found " + aMajor + " at " + itsPosition);
            }
            return aValue;
        }

        private int ReadLength(int theExpectedMajor)
        {
            ulong aLength = ReadHead(theExpectedMajor);
            // Lengths index ints, spans and arrays, so anything above int.MaxValue is refused
            // before the cast.
            if (aLength > int.MaxValue)
            {
                throw new FormatException("CBOR length too large: " + aLength);
            }
            return (int)aLength;
        }

        public int ReadMapHeader()
        {
            return ReadLength(MajorMap);
        }

        public int ReadArrayHeader()
        {
            return ReadLength(MajorArray);
        }

        public ulong ReadUInt()
        {
            return ReadHead(MajorUInt);
        }

        public byte[] ReadBytes()
        {
            // ToArray copies the content, so the result does not share memory with the reader's
            // array.
            return Take(ReadLength(MajorBytes)).ToArray();
        }

        public string ReadText()
        {
            return Encoding.UTF8.GetString(Take(ReadLength(MajorText)));
        }

        public bool ReadBool()
        {
            byte aInitial = Take(1)[0];
            // Only these two exact bytes are accepted; any other byte throws with the cursor
            // already past it.
            if (aInitial == 0xF5) return true;
            if (aInitial == 0xF4) return false;
            throw new FormatException("Expected CBOR bool at " + (itsPosition - 1));
        }

        // Accepts half, single and double precision, and plain integers.
        public float ReadFloat()
        {
            byte aInitial = Take(1)[0];
            switch (aInitial)
            {
                case 0xF9: return (float)BinaryPrimitives.ReadHalfBigEndian(Take(2));
                case 0xFA: return BinaryPrimitives.ReadSingleBigEndian(Take(4));
                case 0xFB: return (float)BinaryPrimitives.ReadDoubleBigEndian(Take(8));
            }
            // Steps back over the initial byte so ReadHead can decode it as an ordinary integer
            // head.
            itsPosition--;
            ulong aValue = ReadHead(out int aMajor, out _);
            if (aMajor == MajorUInt) return aValue;
            // CBOR stores a negative integer as -1 - n, so head 0x29 (major 1, argument 9) gives
            // -10.
            if (aMajor == MajorNegInt) return -1f - aValue;
            // Major 7 items other than the three float heads land here too, since ReadHead returns
            // them as major 7.
            throw new FormatException("Expected CBOR float at " + itsPosition);
        }

        // Skips one complete item, including nested arrays, maps and tags.
        public void Skip()
        {
            // ReadHead has already consumed the argument bytes for every major type but 7, so
            // integers need nothing more.
            ulong aValue = ReadHead(out int aMajor, out int aInfo);
            switch (aMajor)
            {
                case MajorBytes:
                case MajorText:
                    // Checked against the bytes left before the int cast, so a length past the end
                    // throws instead of moving the cursor out of range.
                    if (aValue > (ulong)(itsData.Length - itsPosition))
                    {
                        throw new FormatException("CBOR data ends early at " + itsPosition);
                    }
                    itsPosition += (int)aValue;
                    break;
                case MajorArray:
                    for (ulong i = 0; i < aValue; i++) Skip();
                    break;
                case MajorMap:
                    // A map of n entries holds 2n items, each key followed by its value.
                    for (ulong i = 0; i < aValue * 2; i++) Skip();
                    break;
                case MajorTag:
                    // The head's value is the tag number; the tagged item follows and is skipped
                    // in turn.
                    Skip();
                    break;
                case MajorSimple:
                    // ReadHead left these payloads unread: info 24 is a one-byte simple value, and
                    // 25 to 27 are half, single and double floats. Below 24 there is no payload,
                    // and above 27 throws.
                    if (aInfo == 24) Take(1);
                    else if (aInfo == 25) Take(2);
                    else if (aInfo == 26) Take(4);
                    else if (aInfo == 27) Take(8);
                    else if (aInfo > 27) throw new FormatException("Unsupported CBOR simple value " + aInfo);
                    break;
            }
        }

        // Skips a byte string and hands back its first content byte (0 when empty).
        public void SkipBytesPeekFirst(out byte theFirstByte)
        {
            int aLength = ReadLength(MajorBytes);
            // Looks at the byte without advancing, then Take moves past the whole string and
            // throws if it runs past the data. The position check keeps the peek inside the array.
            theFirstByte = aLength > 0 && itsPosition < itsData.Length ? itsData[itsPosition] : (byte)0;
            Take(aLength);
        }
    }
}
