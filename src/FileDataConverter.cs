/*
 * Serializes and parses primitive values into a byte buffer. Add appends to a growable list, with
 * ints, longs, floats and doubles in BitConverter's machine byte order, and byte arrays and
 * strings prefixed by a 4-byte length. Reads advance a single cursor. Byte, bool and data reads
 * index the list, while multi-byte and string reads use the array given to the constructor, so
 * they see only the bytes supplied at construction and not later Add calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;


public class FileDataConverter : DataConverter
{
    private byte[] itsDataArr;
    private List<byte> itsData;
    private int itsIndex;


    public override void Add(bool theBool)
    {
        if (theBool)
        {
            itsData.Add(1);
        }
        else
        {
            itsData.Add(0);
        }
    }

    public override void Add(byte theNumber)
    {
        itsData.Add(theNumber);
    }

    public override void Add(byte[] theData)
    {
        Add(theData.Length);
        itsData.AddRange(theData);
    }

    public override void Add(int theNumber)
    {
        itsData.AddRange(BitConverter.GetBytes(theNumber));
    }

    public override void Add(long theNumber)
    {
        itsData.AddRange(BitConverter.GetBytes(theNumber));
    }
    
    public override void Add(double theNumber)
    {
        itsData.AddRange(BitConverter.GetBytes(theNumber));
    }

    public override void Add(float theNumber)
    {
        itsData.AddRange(BitConverter.GetBytes(theNumber));
    }

    public override void Add(string theString)
    {
        // 1073741823 characters times 2 bytes each is 2147483646, which still fits the int length
        // prefix.
        if (theString.Length > 1073741823)
        {
            theString = theString.Substring(0, 1073741823);
        }
        // The prefix is a byte count, not a character count.
        byte[] stringData = Encoding.BigEndianUnicode.GetBytes(theString);
        Add(stringData.Length);
        itsData.AddRange(stringData);
    }

    /// <summary>
    /// This rewinds the cursor and clears the list; the construction array is left as it was.
    /// </summary>
    public override void ResetToStart()
    {
        itsIndex = 0;
        itsData.Clear();
    }

   


    public override bool ReadBool()
    {
        byte data = itsData[itsIndex];
        itsIndex++;
        if (data == 0)
        {
            return false;
        }
        else
        {
            return true;
        }
    }

    public override byte ReadByte()
    {
        byte data = itsData[itsIndex];
        itsIndex++;
        return data;
    }

    public override byte[] ReadData()
    {
        int length = ReadInt();

        // Rejects a negative length or one running past the end of the list before allocating.
        if (length < 0 || length > itsData.Count - itsIndex)
        {
            throw new FormatException("Invalid data length: " + length);
        }

        byte[] arr = new byte[length];
        itsData.CopyTo(itsIndex, arr, 0, length);
        itsIndex += length;
        return arr;
    }

    public override int ReadInt()
    {
        int data = BitConverter.ToInt32(itsDataArr, itsIndex);
        itsIndex += 4;
        return data;
    }

    public override long ReadLong()
    {
        long data = BitConverter.ToInt64(itsDataArr, itsIndex);
        itsIndex += 8;
        return data;
    }

    public override string ReadString()
    {
        int length = ReadInt();
        // The length is in bytes of big-endian UTF-16, matching the Add(string) overload.
        string Temp = System.Text.Encoding.BigEndianUnicode.GetString(itsDataArr, itsIndex, length);
        itsIndex += length;
        return Temp;
    }

    public override float ReadFloat()
    {
        float temp = BitConverter.ToSingle(itsDataArr, itsIndex);
        itsIndex += 4;
        return temp;
    }

    public override double ReadDouble()
    {
        double temp = BitConverter.ToDouble(itsDataArr, itsIndex);
        itsIndex += 8;
        return temp;
    }
       
    public FileDataConverter()
    {
        itsData = new List<byte>();
        itsDataArr = new byte[0];
    }

    public FileDataConverter(byte[] theBytes)
    {
        // A null input becomes an empty buffer, so any read then fails with an index exception.
        if (theBytes == null)
        {
            Debug.LogWarning("FileDataConverter: Received null bytes, using empty array");
            theBytes = new byte[0];
        }

        itsData = new List<byte>(theBytes);
        itsDataArr = theBytes;
    }

    public override byte[] GetBytes()
    {
        return itsData.ToArray();
    }

    public override bool HasBytesLeft()
    {
        if (itsIndex < itsData.Count)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// ReadCount and RepackWithCleanedTemplates use this cursor to measure how many bytes remain or
    /// where the tail starts.
    /// </summary>
    public override long GetByteIndex()
    {
        return itsIndex;
    }
}
