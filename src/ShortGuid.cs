using System;

/// <summary>
/// Wraps a Guid together with its 22-character URL-safe base64 form; every constructor and setter
/// keeps the two fields in step.
/// </summary>
public struct ShortGuid
{
    private Guid _guid;

    private string _value;

    public static readonly ShortGuid Empty = new ShortGuid(Guid.Empty);

    /// <summary>
    /// Initialize the ShortGuid class using a string value.
    /// </summary>
    public ShortGuid(string value)
    {
        _value = value;
        _guid = Decode(value);
    }

    /// <summary>
    /// Initialize the ShortGuid class using a Guid.
    /// </summary>
    public ShortGuid(Guid guid)
    {
        _value = Encode(guid);
        _guid = guid;
    }

    /// <summary>
    /// Get/Set the underlying Guid.
    /// </summary>
    public Guid Guid
    {
        get { return _guid; }
        set
        {
            if (value != _guid)
            {
                _guid = value;
                _value = Encode(value);
            }
        }
    }

    /// <summary>
    /// Get/Set the underlying short Guid.
    /// </summary>
    public string Value
    {
        get { return _value; }
        set
        {
            if (value != _value)
            {
                _value = value;
                _guid = Decode(value);
            }
        }
    }

    public override string ToString()
    {
        return _value;
    }

    public override bool Equals(object obj)
    {
        if (obj is ShortGuid)
            return _guid.Equals(((ShortGuid)obj)._guid);
        if (obj is Guid)
            return _guid.Equals((Guid)obj);
        // The string comparison is ordinal and case-sensitive, because base64 letters that differ
        // only by case are different values.
        if (obj is string)
            return _value == (string)obj;
        return false;
    }

    /// <summary>
    /// Hashes the Guid alone, which matches the ShortGuid and Guid branches of Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return _guid.GetHashCode();
    }

    /// <summary>
    /// Create a new ShortGuid from a Guid.
    /// </summary>
    public static ShortGuid NewGuid()
    {
        return new ShortGuid(Guid.NewGuid());
    }

    /// <summary>
    /// Encodes the given Guid string as a base64 string that is 22 characters long.
    /// </summary>
    public static string Encode(string value)
    {
        return Encode(new Guid(value));
    }

    /// <summary>
    /// Encodes the given Guid as a base64 string that is 22 characters long.
    /// </summary>
    public static string Encode(Guid guid)
    {
        // ToByteArray gives 16 bytes, which base64 turns into 24 characters ending in "==".
        string encoded = Convert.ToBase64String(guid.ToByteArray());
        // Swapping '/' and '+' for '_' and '-' keeps the text usable in URLs and file names.
        encoded = encoded.Replace("/", "_").Replace("+", "-");
        // Drops the two padding characters; Decode adds them back.
        return encoded.Substring(0, 22);
    }

    /// <summary>
    /// Decodes the given base64 string
    /// </summary>
    public static Guid Decode(string value)
    {
        // Expects exactly the 22-character form. Any other length makes FromBase64String or the
        // Guid constructor throw, and null throws on Replace.
        value = value.Replace("_", "/").Replace("-", "+");
        byte[] buffer = Convert.FromBase64String(value + "==");
        return new Guid(buffer);
    }

    public static bool operator ==(ShortGuid x, ShortGuid y)
    {
        return x._guid == y._guid;
    }

    public static bool operator !=(ShortGuid x, ShortGuid y)
    {
        return !(x == y);
    }

    #region implicit

    public static implicit operator string(ShortGuid shortGuid)
    {
        return shortGuid._value;
    }

    public static implicit operator Guid(ShortGuid shortGuid)
    {
        return shortGuid._guid;
    }

    public static implicit operator ShortGuid(string shortGuid)
    {
        return new ShortGuid(shortGuid);
    }

    public static implicit operator ShortGuid(Guid guid)
    {
        return new ShortGuid(guid);
    }

    #endregion
}
