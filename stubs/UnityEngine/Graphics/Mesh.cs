// Stand-in for UnityEngine.Mesh, MeshFilter, Renderer, MeshRenderer and TrailRenderer: meshes keep
// their geometry (the code reads it back to bake and to pack GPU buffers); renderers draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        Vector3[] itsVertices = Array.Empty<Vector3>();
        Color[] itsColors = Array.Empty<Color>();
        Vector2[] itsUv = Array.Empty<Vector2>();
        int[] itsTriangles = Array.Empty<int>();

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get { return itsVertices.Length; } }

        // Like Unity, the getters hand out copies.
        public Vector3[] vertices { get { return (Vector3[])itsVertices.Clone(); } set { itsVertices = (Vector3[])value.Clone(); } }
        public int[] triangles { get { return (int[])itsTriangles.Clone(); } set { itsTriangles = (int[])value.Clone(); RecalculateBounds(); } }
        public Vector2[] uv { get { return (Vector2[])itsUv.Clone(); } set { itsUv = (Vector2[])value.Clone(); } }
        // Extra channels are set by the code but never read back.
        public Vector2[] uv2 { set { } }
        public Vector2[] uv3 { set { } }
        public Color[] colors { get { return (Color[])itsColors.Clone(); } set { itsColors = (Color[])value.Clone(); } }
        public Color32[] colors32
        {
            get { return Array.ConvertAll(itsColors, c => (Color32)c); }
            set { itsColors = Array.ConvertAll(value, c => (Color)c); }
        }

        public void SetVertices(List<Vector3> theVertices) { itsVertices = theVertices.ToArray(); }
        public void GetVertices(List<Vector3> theVertices) { theVertices.Clear(); theVertices.AddRange(itsVertices); }
        public void SetColors(List<Color> theColors) { itsColors = theColors.ToArray(); }
        public void GetColors(List<Color> theColors) { theColors.Clear(); theColors.AddRange(itsColors); }
        /// <summary>
        /// The submesh argument is ignored, so every call replaces the single index list. Unity
        /// keeps a separate list per submesh.
        /// </summary>
        public void SetTriangles(List<int> theTriangles, int theSubmesh) { triangles = theTriangles.ToArray(); }
        public void GetTriangles(List<int> theTriangles, int theSubmesh) { theTriangles.Clear(); theTriangles.AddRange(itsTriangles); }
        public uint GetIndexCount(int theSubmesh) { return (uint)itsTriangles.Length; }

        public void Clear()
        {
            itsVertices = Array.Empty<Vector3>();
            itsColors = Array.Empty<Color>();
            itsUv = Array.Empty<Vector2>();
            itsTriangles = Array.Empty<int>();
            bounds = default;
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (itsVertices.Length == 0) { bounds = default; return; }
            Vector3 aMin = itsVertices[0], aMax = itsVertices[0];
            foreach (Vector3 v in itsVertices) { aMin = Vector3.Min(aMin, v); aMax = Vector3.Max(aMax, v); }
            var aBounds = new Bounds();
            aBounds.SetMinMax(aMin, aMax);
            bounds = aBounds;
        }

        protected internal override Object CloneForInstantiate()
        {
            var aCopy = new Mesh { indexFormat = indexFormat };
            aCopy.itsVertices = itsVertices; aCopy.itsColors = itsColors; aCopy.itsUv = itsUv; aCopy.itsTriangles = itsTriangles;
            aCopy.bounds = bounds;
            return aCopy;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh returns the shared mesh itself, so edits reach every filter that shares it.
        /// Unity instead makes and returns a copy for this filter on the first read.
        /// </summary>
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public partial class Renderer : Component
    {
        public Material material { get; set; }
        // No per-renderer copies are made, so the shared material is the same one.
        public Material sharedMaterial { get { return material; } set { material = value; } }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class TrailRenderer : Renderer
    {
        // No trail is simulated, so the baked mesh stays empty.
        public void BakeMesh(Mesh theMesh, Camera theCamera, bool theUseTransform = false) { theMesh.Clear(); }
    }
}
