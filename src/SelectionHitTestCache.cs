/*
 * Memoizes a boolean "hidden" answer for each key, where a key is built by hashing a layer Guid
 * and a sequence of values into two 64-bit accumulators. Callers start a KeyBuilder with a layer,
 * feed it ints, bools, floats, vectors, quaternions or matrices in a fixed order, call Build, then
 * TryGet or Store on one cache instance. The dictionary is capped at MaxEntries: when it is full,
 * a store under a new key wipes every answer instead of evicting one. The static Mode is read in
 * this class only by ModeText.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class SelectionHitTestCache
{
    public const int MaxEntries = 4096;

    public enum eMode
    {
        Off = 0,
        On = 1,
        Verify = 2
    }

    /// <summary>
    /// Mode starts as On and can only be changed from inside this class. ModeText maps Off to
    /// "off", On to "on" and any other value to "verify".
    /// </summary>
    public static eMode Mode { get; private set; } = eMode.On;

    public static string ModeText
    {
        get
        {
            if (Mode == eMode.Off)
            {
                return "off";
            }

            return Mode == eMode.On ? "on" : "verify";
        }
    }

    private readonly Dictionary<Key, bool> itsAnswers = new Dictionary<Key, bool>();

    public int Count
    {
        get { return itsAnswers.Count; }
    }

    public bool TryGet(in Key theKey, out bool theHidden)
    {
        return itsAnswers.TryGetValue(theKey, out theHidden);
    }

    /// <summary>
    /// Overwriting a key that is already present never triggers the clear. With MaxEntries at 4096,
    /// storing a 4097th distinct key empties the dictionary, and that key becomes its only entry.
    /// </summary>
    public void Store(in Key theKey, bool theHidden)
    {
        // Start over once the cache is full and a new key arrives
        if (itsAnswers.Count >= MaxEntries && !itsAnswers.ContainsKey(theKey))
        {
            itsAnswers.Clear();
        }

        itsAnswers[theKey] = theHidden;
    }

    public void Clear()
    {
        itsAnswers.Clear();
    }

    /// <summary>
    /// Equals compares Layer, A and B, but GetHashCode mixes only A's two 32-bit halves with Layer.
    /// Keys that differ only in B therefore share a hash but still compare unequal.
    /// </summary>
    public readonly struct Key : IEquatable<Key>
    {
        public readonly Guid Layer;
        public readonly ulong A;
        public readonly ulong B;

        public Key(Guid theLayer, ulong theA, ulong theB)
        {
            Layer = theLayer;
            A = theA;
            B = theB;
        }

        public bool Equals(Key theOther)
        {
            return A == theOther.A && B == theOther.B && Layer == theOther.Layer;
        }

        public override bool Equals(object theObject)
        {
            return theObject is Key other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (int)A ^ (int)(A >> 32) ^ Layer.GetHashCode();
        }
    }

    /// <summary>
    /// This is a mutable struct, so it must be kept in a variable and built up in place; calling
    /// Add on a copy leaves the original unchanged. Each Add depends on the state left by the calls
    /// before it, so feeding the same values in a different order gives a different key.
    /// </summary>
    public struct KeyBuilder
    {
        private Guid itsLayer;
        private ulong itsA;
        private ulong itsB;

        public static KeyBuilder Begin(Guid theLayer)
        {
            return new KeyBuilder
            {
                itsLayer = theLayer,
                itsA = 14695981039346656037UL,
                itsB = 11400714819323198485UL
            };
        }

        /// <summary>
        /// The int is reinterpreted as its 32 unsigned bits, so -1 enters as 4294967295. A does
        /// xor-then-multiply. B uses a different start value and multiplier, then rotates left by
        /// 27 bits, so the two accumulators diverge from the same input.
        /// </summary>
        public void Add(int theValue)
        {
            var value = (uint)theValue;
            itsA = (itsA ^ value) * 1099511628211UL;
            itsB = (itsB ^ value) * 13787848793156543929UL;
            itsB = (itsB << 27) | (itsB >> 37);
        }

        public void Add(bool theValue)
        {
            Add(theValue ? 1 : 0);
        }

        /// <summary>
        /// Floats are hashed by their bit pattern, so 0f and -0f produce different keys.
        /// </summary>
        public void Add(float theValue)
        {
            Add(BitConverter.SingleToInt32Bits(theValue));
        }

        public void Add(Vector3 theValue)
        {
            Add(theValue.x);
            Add(theValue.y);
            Add(theValue.z);
        }

        public void Add(Quaternion theValue)
        {
            Add(theValue.x);
            Add(theValue.y);
            Add(theValue.z);
            Add(theValue.w);
        }

        /// <summary>
        /// Unity's single-index Matrix4x4 accessor takes 0 to 15, so all sixteen elements are fed
        /// in index order.
        /// </summary>
        public void Add(Matrix4x4 theValue)
        {
            for (int i = 0; i < 16; i++)
            {
                Add(theValue[i]);
            }
        }

        public Key Build()
        {
            return new Key(itsLayer, itsA, itsB);
        }
    }
}
