using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace KGF.Network
{
    // Message bytes: little-endian numbers, byte arrays and UTF-8 strings prefixed with an int length.
    public class NetworkDataConverter : DataConverter
    {
        private readonly MemoryStream itsStream;
        private byte[] itsRead;
        private int itsIndex;

        public NetworkDataConverter()
        {
            itsStream = new MemoryStream();
            itsRead = Array.Empty<byte>();
        }

        public NetworkDataConverter(byte[] theBytes)
        {
            itsRead = theBytes ?? Array.Empty<byte>();
            itsStream = new MemoryStream();
            itsStream.Write(itsRead, 0, itsRead.Length);
        }

        public override void Add(bool theBool)
        {
            itsStream.WriteByte(theBool ? (byte)1 : (byte)0);
        }

        public override void Add(byte theNumber)
        {
            itsStream.WriteByte(theNumber);
        }

        public override void Add(byte[] theData)
        {
            Add(theData.Length);
            itsStream.Write(theData, 0, theData.Length);
        }

        public override void Add(int theNumber)
        {
            Span<byte> aBuffer = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(aBuffer, theNumber);
            itsStream.Write(aBuffer);
        }

        public override void Add(long theNumber)
        {
            Span<byte> aBuffer = stackalloc byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(aBuffer, theNumber);
            itsStream.Write(aBuffer);
        }

        public override void Add(double theNumber)
        {
            Add(BitConverter.DoubleToInt64Bits(theNumber));
        }

        public override void Add(float theNumber)
        {
            Add(BitConverter.SingleToInt32Bits(theNumber));
        }

        public override void Add(string theString)
        {
            Add(Encoding.UTF8.GetBytes(theString ?? ""));
        }

        public override void ResetToStart()
        {
            itsStream.SetLength(0);
            itsRead = Array.Empty<byte>();
            itsIndex = 0;
        }

        // Reads see what was written so far, so a converter can read back its own bytes.
        private ReadOnlySpan<byte> Take(int theCount)
        {
            if (itsRead.Length != itsStream.Length)
            {
                itsRead = itsStream.ToArray();
            }
            if (theCount < 0 || theCount > itsRead.Length - itsIndex)
            {
                throw new FormatException("NetworkDataConverter: read past the end (" + theCount + " bytes at " + itsIndex + ")");
            }
            ReadOnlySpan<byte> aSpan = new ReadOnlySpan<byte>(itsRead, itsIndex, theCount);
            itsIndex += theCount;
            return aSpan;
        }

        public override bool ReadBool()
        {
            return Take(1)[0] != 0;
        }

        public override byte ReadByte()
        {
            return Take(1)[0];
        }

        public override byte[] ReadData()
        {
            return Take(ReadInt()).ToArray();
        }

        public override int ReadInt()
        {
            return BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        }

        public override long ReadLong()
        {
            return BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        }

        public override string ReadString()
        {
            return Encoding.UTF8.GetString(Take(ReadInt()));
        }

        public override float ReadFloat()
        {
            return BitConverter.Int32BitsToSingle(ReadInt());
        }

        public override double ReadDouble()
        {
            return BitConverter.Int64BitsToDouble(ReadLong());
        }

        public override byte[] GetBytes()
        {
            return itsStream.ToArray();
        }

        public override bool HasBytesLeft()
        {
            return itsIndex < itsStream.Length;
        }

        public override long GetByteIndex()
        {
            return itsIndex;
        }
    }
}
