// Stand-in for UnityEngine.GraphicsBuffer, ComputeBuffer and Unity.Collections.NativeArray: GPU buffers
// are plain byte stores, so GetData returns what SetData stored.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public abstract partial class GpuBufferBase
    {
        byte[] itsBytes;
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }

        protected GpuBufferBase(int theCount, int theStride)
        {
            count = theCount;
            stride = theStride;
            itsBytes = new byte[(long)theCount * theStride];
        }

        public bool IsValid() { return itsBytes != null; }
        public void Release() { itsBytes = null; }
        public void Dispose() { Release(); }

        public void SetData<T>(T[] theData) where T : struct { SetData(theData, 0, 0, theData.Length); }
        public void SetData<T>(List<T> theData) where T : struct { SetData(theData.ToArray(), 0, 0, theData.Count); }
        public void SetData<T>(List<T> theData, int theManagedStart, int theBufferStart, int theCount) where T : struct
        {
            SetData(theData.ToArray(), theManagedStart, theBufferStart, theCount);
        }
        public void SetData<T>(Unity.Collections.NativeArray<T> theData, int theManagedStart, int theBufferStart, int theCount) where T : struct
        {
            SetData(theData.itsItems, theManagedStart, theBufferStart, theCount);
        }
        public void SetData<T>(T[] theData, int theManagedStart, int theBufferStart, int theCount) where T : struct
        {
            ReadOnlySpan<byte> aSource = MemoryMarshal.AsBytes(theData.AsSpan(theManagedStart, theCount));
            aSource.CopyTo(itsBytes.AsSpan(theBufferStart * Unsafe.SizeOf<T>()));
        }

        public void GetData<T>(T[] theData) where T : struct { GetData(theData, 0, 0, Math.Min(theData.Length, itsBytes.Length / Unsafe.SizeOf<T>())); }
        public void GetData<T>(T[] theData, int theManagedStart, int theBufferStart, int theCount) where T : struct
        {
            int aSize = Unsafe.SizeOf<T>();
            itsBytes.AsSpan(theBufferStart * aSize, theCount * aSize).CopyTo(MemoryMarshal.AsBytes(theData.AsSpan(theManagedStart, theCount)));
        }
    }

    public partial class GraphicsBuffer : GpuBufferBase
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, IndirectArguments = 256, Structured = 16 }

        public Target target { get; }
        public GraphicsBuffer(Target theTarget, int theCount, int theStride) : base(theCount, theStride) { target = theTarget; }
    }

    public partial class ComputeBuffer : GpuBufferBase
    {
        public ComputeBuffer(int theCount, int theStride) : base(theCount, theStride) { }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public partial struct NativeArray<T> : IDisposable where T : struct
    {
        internal T[] itsItems;

        /// <summary>
        /// The allocator and options are ignored: the items are a managed array, so they are always
        /// zeroed, even with UninitializedMemory, which in Unity leaves the memory uninitialized.
        /// </summary>
        public NativeArray(int theLength, Allocator theAllocator, NativeArrayOptions theOptions = NativeArrayOptions.ClearMemory)
        {
            itsItems = new T[theLength];
        }
        internal NativeArray(T[] theItems) { itsItems = theItems; }

        public int Length { get { return itsItems?.Length ?? 0; } }
        public bool IsCreated { get { return itsItems != null; } }
        public T this[int theIndex] { get { return itsItems[theIndex]; } set { itsItems[theIndex] = value; } }
        /// <summary>
        /// Only this copy's reference is cleared, so other copies of the struct still reach the
        /// same items; in Unity, disposing marks the shared allocation as disposed for all copies.
        /// </summary>
        public void Dispose() { itsItems = null; }
    }
}
