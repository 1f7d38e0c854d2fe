/*
 * Declares matching Add/Read pairs over a byte buffer and builds Guid, Guid list and Color
 * encodings from them, so each concrete converter gets these without further code. Reads must
 * follow the same order and types as the Adds that wrote the data.
 */
using System.Collections.Generic;

// Base of the byte converters: FileDataConverter for files, KGF.Network.NetworkDataConverter for messages.
public abstract class DataConverter
{
    public abstract void Add(bool theBool);
    public abstract void Add(byte theNumber);
    public abstract void Add(byte[] theData);
    public abstract void Add(int theNumber);
    public abstract void Add(long theNumber);
    public abstract void Add(double theNumber);
    public abstract void Add(float theNumber);
    public abstract void Add(string theString);
    public abstract void ResetToStart();
    public abstract bool ReadBool();
    public abstract byte ReadByte();
    public abstract byte[] ReadData();
    public abstract int ReadInt();
    public abstract long ReadLong();
    public abstract string ReadString();
    public abstract float ReadFloat();
    public abstract double ReadDouble();
    public abstract byte[] GetBytes();
    public abstract bool HasBytesLeft();
    public abstract long GetByteIndex();

    // Guids travel as their 16 bytes, length-prefixed like any byte array.
    public void AddGuid(System.Guid theGuid)
    {
        Add(theGuid.ToByteArray());
    }

    public System.Guid ReadGuid()
    {
        // Guid(byte[]) throws unless the data is exactly 16 bytes.
        return new System.Guid(ReadData());
    }

    // A Guid list travels as its count, then each Guid.
    public void AddGuids(ICollection<System.Guid> theGuids)
    {
        Add(theGuids.Count);
        foreach (System.Guid aGuid in theGuids)
        {
            AddGuid(aGuid);
        }
    }

    public List<System.Guid> ReadGuids()
    {
        // The count comes first because AddGuids wrote it with Add(int).
        int aCount = ReadInt();
        List<System.Guid> aGuids = new List<System.Guid>(aCount);
        for (int i = 0; i < aCount; i++)
        {
            aGuids.Add(ReadGuid());
        }
        return aGuids;
    }

    public void AddColor(UnityEngine.Color theColor)
    {
        Add(theColor.r);
        Add(theColor.g);
        Add(theColor.b);
        Add(theColor.a);
    }

    public UnityEngine.Color ReadColor()
    {
        // C# evaluates arguments left to right, so the four reads come back as r, g, b, a, in the
        // order AddColor wrote them.
        return new UnityEngine.Color(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
    }
}
