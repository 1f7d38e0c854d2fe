using System;
using UnityEngine;

namespace Velreno.LWRPRendering {
	/// <summary>
	/// Generational handle into MeshContentManager. Index + Generation uniquely identifies
	/// a mesh content slot. After a slot is released and reused, the generation increments
	/// so stale handles are rejected.
	/// </summary>
	public struct MeshHandle : IEquatable<MeshHandle> {
		public int Index;
		public int Generation;

		public static readonly MeshHandle Invalid = new MeshHandle { Index = -1, Generation = 0 };

		/// <summary>
		/// This only checks the sign of Index. Use MeshContentManager.IsValid to reject stale or
		/// released handles.
		/// </summary>
		public bool IsValid {
			get { return Index >= 0; }
		}

		public bool Equals(MeshHandle other) {
			return Index == other.Index && Generation == other.Generation;
		}

		public override bool Equals(object obj) {
			return obj is MeshHandle && Equals((MeshHandle)obj);
		}

		public override int GetHashCode() {
			unchecked {
				// The 397 multiplier spreads Index across the bits before Generation is xored in;
				// unchecked lets it wrap instead of throwing on overflow.
				return (Index * 397) ^ Generation;
			}
		}

		public override string ToString() {
			return $"MeshHandle(idx={Index}, gen={Generation})";
		}
	}

	/// <summary>
	/// Central ledger for render mesh content slots. Owns Unity Mesh objects and provides
	/// a refcount-based sharing mechanism so multiple Content nodes can share
	/// the same Mesh without duplicating GPU buffer uploads.
	///
	/// Lifecycle:
	///   Register(mesh, isEraser) -> refCount=1 -> MeshHandle
	///   Share(handle)            -> refCount++ -> same MeshHandle (clone)
	///   Release(handle)          -> refCount-- -> if 0, Destroy(Mesh)
	/// </summary>
	public static class MeshContentManager {
		struct Slot {
			public Mesh Asset;
			public int Generation;     // Increments on every release+reuse
			public int RefCount;       // 0 = free, 1 = owned, 2+ = shared
			public bool IsEraser;
		}

		static Slot[] _slots = new Slot[64];
		static int _usedSlotCount;       // How many slots have ever been used (high-water mark)
		static readonly System.Collections.Generic.Stack<int> _freeList = new System.Collections.Generic.Stack<int>();

		/// <summary>
		/// Registers a mesh and returns a handle with refCount=1.
		/// </summary>
		public static MeshHandle Register(Mesh mesh, bool isEraser) {
			int aIndex;
			// Freed slots are reused first, in LIFO order. Their Generation was already bumped on
			// release, so old handles to that index fail IsValid.
			if (_freeList.Count > 0) {
				aIndex = _freeList.Pop();
			} else {
				aIndex = _usedSlotCount;
				if (aIndex >= _slots.Length) {
					// Doubling keeps indices stable. Handles store only Index, so slots must never
					// move to a different index.
					System.Array.Resize(ref _slots, _slots.Length * 2);
				}
				_usedSlotCount++;
			}

			_slots[aIndex].Asset = mesh;
			_slots[aIndex].RefCount = 1;
			_slots[aIndex].IsEraser = isEraser;

			return new MeshHandle {
				Index = aIndex,
				Generation = _slots[aIndex].Generation,
			};
		}

		/// <summary>
		/// Increments the refcount on an existing slot and returns the same handle.
		/// The slot must already be owned (refCount > 0); otherwise a warning is logged and Invalid returned.
		/// </summary>
		public static MeshHandle Share(MeshHandle handle) {
			if (!IsValid(handle)) {
				Debug.LogWarning($"MeshContentManager.Share called with invalid handle: {handle}");
				return MeshHandle.Invalid;
			}
			// No upper bound is enforced. Every Share must be paired with a Release, or the mesh
			// is never destroyed.
			_slots[handle.Index].RefCount++;
			return handle;
		}

		/// <summary>
		/// Decrements the refcount on a slot. When it reaches zero, the Mesh is destroyed
		/// and the slot is returned to the free list.
		/// </summary>
		public static void Release(MeshHandle handle) {
			if (!IsValid(handle)) {
				return;
			}
			// The slot is taken by ref so the decrement and reset write into the array, not into a
			// copy of the struct.
			ref var aSlot = ref _slots[handle.Index];
			aSlot.RefCount--;
			if (aSlot.RefCount <= 0) {
				if (aSlot.Asset != null) {
					// The mesh is removed from CachedDrawBuffer before it is destroyed, so that no
					// cached entry keeps the destroyed mesh.
					CachedDrawBuffer.ForgetMesh(aSlot.Asset);
					UnityEngine.Object.Destroy(aSlot.Asset);
				}
				aSlot.Asset = null;
				aSlot.RefCount = 0;
				aSlot.IsEraser = false;
				// Bumping the generation here invalidates every outstanding copy of this handle,
				// including ones released twice.
				aSlot.Generation++;
				_freeList.Push(handle.Index);
			}
		}

		/// <summary>
		/// Returns the Mesh asset for a valid handle, or null if the handle is stale.
		/// </summary>
		public static Mesh GetMesh(MeshHandle handle) {
			if (!IsValid(handle)) {
				return null;
			}
			return _slots[handle.Index].Asset;
		}

		public static bool GetIsEraser(MeshHandle handle) {
			if (!IsValid(handle)) {
				return false;
			}
			return _slots[handle.Index].IsEraser;
		}

		/// <summary>
		/// Returns true if multiple Content nodes reference this mesh (refCount > 1).
		/// </summary>
		public static bool IsShared(MeshHandle handle) {
			if (!IsValid(handle)) {
				return false;
			}
			return _slots[handle.Index].RefCount > 1;
		}

		public static bool IsValid(MeshHandle handle) {
			if (handle.Index < 0 || handle.Index >= _usedSlotCount) {
				return false;
			}
			// A slot with RefCount 0 is free even when its generation matches, so a handle stays
			// invalid between release and reuse.
			return _slots[handle.Index].Generation == handle.Generation
				&& _slots[handle.Index].RefCount > 0;
		}

		/// <summary>
		/// Destroys all active mesh slots and resets the ledger.
		/// </summary>
		public static void Clear() {
			for (int i = 0; i < _usedSlotCount; i++) {
				if (_slots[i].RefCount > 0 && _slots[i].Asset != null) {
					CachedDrawBuffer.ForgetMesh(_slots[i].Asset);
					UnityEngine.Object.Destroy(_slots[i].Asset);
				}
				// Generation is kept and bumped across the reset, so handles issued before Clear
				// cannot match again once the index is reused.
				int aGeneration = _slots[i].Generation + 1;
				_slots[i] = default;
				_slots[i].Generation = aGeneration;
			}
			_freeList.Clear();
			_usedSlotCount = 0;
		}

		public static int TotalSlotCount {
			get { return _usedSlotCount; }
		}

		public static int FreeListCount {
			get { return _freeList.Count; }
		}

		public static int LiveSlotCount {
			get {
				int aLive = 0;
				for (int i = 0; i < _usedSlotCount; i++) {
					if (_slots[i].RefCount > 0) {
						aLive++;
					}
				}
				return aLive;
			}
		}

		public static int TotalRefCount {
			get {
				int aTotal = 0;
				for (int i = 0; i < _usedSlotCount; i++) {
					if (_slots[i].RefCount > 0) {
						aTotal += _slots[i].RefCount;
					}
				}
				return aTotal;
			}
		}

		/// <summary>
		/// Returns the number of mesh slots currently shared by more than one Content node.
		/// </summary>
		public static int SharedMeshCount {
			get {
				int aCount = 0;
				for (int i = 0; i < _usedSlotCount; i++) {
					if (_slots[i].RefCount > 1) {
						aCount++;
					}
				}
				return aCount;
			}
		}

		/// <summary>
		/// Estimates VRAM saved by mesh sharing: for each shared slot, saves
		/// (refCount - 1) copies of the mesh's vertex buffer size.
		/// Returns bytes saved.
		/// </summary>
		public static long EstimatedVRAMSaved {
			get {
				long aSaved = 0;
				for (int i = 0; i < _usedSlotCount; i++) {
					if (_slots[i].RefCount > 1 && _slots[i].Asset != null) {
						// Rough estimate: vertex count * 32 bytes per vertex (position+normal+uv)
						long aVertexCost = _slots[i].Asset.vertexCount * 32L;
						aSaved += aVertexCost * (_slots[i].RefCount - 1);
					}
				}
				return aSaved;
			}
		}
	}
}
