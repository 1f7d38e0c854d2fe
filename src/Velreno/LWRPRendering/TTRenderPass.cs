/*
 * Declares plain rendering data types: a two-point line, a draw mode with fixed numbers, and a
 * vertex whose declared stride must match its fields.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Velreno.LWRPRendering
{
	public struct Line
	{
		public Vector3 a;
		public Vector3 b;
	}

	public enum DrawMode { Paint = 0, Animation = 1, Snapshot = 2 }

	public struct UnifiedVertex
	{
		public Vector3 Position;     // 12 bytes
		public Color32 Color;        // 4 bytes
		public Vector2 CloneOffset;  // 8 bytes
		public uint LayerInstanceId; // 4 bytes
		public uint Flags;           // 4 bytes
		/// <summary>
		/// Fields sum to 12 + 4 + 8 + 4 + 4 = 32. The constant is not computed, so adding or
		/// resizing a field needs it changed by hand.
		/// </summary>
		public const int Stride = 32;
	}
}
