// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture, Sprite and their enums. Textures keep
// their pixels in memory (RGBA32); render textures are only written by Blit/ReadPixels, since nothing draws.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, R8 = 16 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureMemoryless { None = 0, MSAA = 4 }

    public partial class Texture : Object
    {
        internal Color32[] itsPixels;
        internal int itsWidth;
        internal int itsHeight;

        public int width { get { return itsWidth; } }
        public int height { get { return itsHeight; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        // Nearest-pixel copy of theSource scaled to this texture's size; a source never written stays without pixels.
        internal void CopyPixelsFrom(Texture theSource)
        {
            if (theSource?.itsPixels == null || width <= 0 || height <= 0) { itsPixels = null; return; }
            var aPixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    aPixels[y * width + x] = theSource.itsPixels[(y * theSource.height / height) * theSource.width + x * theSource.width / width];
            itsPixels = aPixels;
        }
    }

    public partial class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int theWidth, int theHeight) : this(theWidth, theHeight, TextureFormat.RGBA32, true) { }
        public Texture2D(int theWidth, int theHeight, TextureFormat theFormat, bool theMipChain)
        {
            Reinitialize(theWidth, theHeight, theFormat, theMipChain);
        }

        internal bool Reinitialize(int theWidth, int theHeight, TextureFormat theFormat, bool theMipChain)
        {
            itsWidth = theWidth;
            itsHeight = theHeight;
            format = theFormat;
            itsPixels = new Color32[theWidth * theHeight];
            return true;
        }

        protected internal override Object CloneForInstantiate()
        {
            var aCopy = new Texture2D(width, height, format, false) { filterMode = filterMode, wrapMode = wrapMode, anisoLevel = anisoLevel };
            Array.Copy(itsPixels, aCopy.itsPixels, itsPixels.Length);
            return aCopy;
        }

        public Color32[] GetPixels32() { return (Color32[])itsPixels.Clone(); }
        /// <summary>
        /// An array of the wrong length is copied as far as both arrays reach, with no error. Unity
        /// requires the full pixel count.
        /// </summary>
        public void SetPixels32(Color32[] thePixels) { Array.Copy(thePixels, itsPixels, Math.Min(thePixels.Length, itsPixels.Length)); }
        public Color[] GetPixels()
        {
            var aColors = new Color[itsPixels.Length];
            for (int i = 0; i < aColors.Length; i++) aColors[i] = itsPixels[i];
            return aColors;
        }
        public void SetPixels(Color[] thePixels)
        {
            for (int i = 0; i < Math.Min(thePixels.Length, itsPixels.Length); i++) itsPixels[i] = thePixels[i];
        }
        public void Apply() { }
        /// <summary>
        /// Both arguments are ignored and nothing is uploaded, so the pixels stay readable even
        /// when theMakeNoLongerReadable is true. In Unity, that setting makes later pixel reads
        /// fail.
        /// </summary>
        public void Apply(bool theUpdateMipmaps, bool theMakeNoLongerReadable = false) { }

        // Copies from RenderTexture.active (rectangle theRect) to (theX, theY) of this texture.
        public void ReadPixels(Rect theRect, int theX, int theY, bool theRecalculateMipMaps = true)
        {
            RenderTexture aSource = RenderTexture.active;
            if (aSource == null) return;
            for (int y = 0; y < (int)theRect.height; y++)
                for (int x = 0; x < (int)theRect.width; x++)
                {
                    int sx = (int)theRect.x + x, sy = (int)theRect.y + y, tx = theX + x, ty = theY + y;
                    if (sx < aSource.width && sy < aSource.height && tx < width && ty < height)
                        itsPixels[ty * width + tx] = aSource.itsPixels != null ? aSource.itsPixels[sy * aSource.width + sx] : default;
                }
        }

        // The pixels in the byte layout of the texture's format, e.g. A,R,G,B for ARGB32.
        public NativeArray<T> GetPixelData<T>(int theMipLevel) where T : struct
        {
            int aChannels = format == TextureFormat.RGB24 ? 3 : 4;
            var aBytes = new byte[itsPixels.Length * aChannels];
            for (int i = 0; i < itsPixels.Length; i++)
            {
                Color32 c = itsPixels[i];
                byte[] aPixel = format switch
                {
                    TextureFormat.ARGB32 => new[] { c.a, c.r, c.g, c.b },
                    TextureFormat.RGB24 => new[] { c.r, c.g, c.b },
                    _ => new[] { c.r, c.g, c.b, c.a },
                };
                Array.Copy(aPixel, 0, aBytes, i * aChannels, aChannels);
            }
            // theMipLevel is ignored, and the result is a new copy, so writes to it never reach
            // the texture. The cast works only for T of byte. Unity returns a view onto the
            // texture's own memory and accepts other element types.
            return new NativeArray<T>((T[])(object)aBytes);
        }
    }

    public partial class RenderTexture : Texture
    {
        static readonly List<RenderTexture> sTemporaryPool = new List<RenderTexture>();
        bool itsCreated;

        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public RenderTextureMemoryless memorylessMode { get; set; }

        public RenderTexture(int theWidth, int theHeight, int theDepth) : this(theWidth, theHeight, theDepth, RenderTextureFormat.Default) { }
        public RenderTexture(int theWidth, int theHeight, int theDepth, RenderTextureFormat theFormat)
        {
            itsWidth = theWidth;
            itsHeight = theHeight;
            depth = theDepth;
            format = theFormat;
        }

        // Pixels exist only once something is blitted in; until then the texture reads as transparent black.
        public bool Create() { itsCreated = true; return true; }
        public bool IsCreated() { return itsCreated; }
        public void Release() { itsCreated = false; itsPixels = null; }

        public static RenderTexture GetTemporary(int theWidth, int theHeight, int theDepth = 0, RenderTextureFormat theFormat = RenderTextureFormat.Default)
        {
            int i = sTemporaryPool.FindIndex(t => t != null && t.width == theWidth && t.height == theHeight && t.depth == theDepth && t.format == theFormat);
            RenderTexture aTexture = i >= 0 ? sTemporaryPool[i] : new RenderTexture(theWidth, theHeight, theDepth, theFormat);
            if (i >= 0) sTemporaryPool.RemoveAt(i);
            aTexture.Create();
            return aTexture;
        }

        public static void ReleaseTemporary(RenderTexture theTexture)
        {
            if (theTexture != null && !sTemporaryPool.Contains(theTexture)) sTemporaryPool.Add(theTexture);
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot is dropped, and the sprite keeps only its texture and rect.
        /// </summary>
        public static Sprite Create(Texture2D theTexture, Rect theRect, Vector2 thePivot)
        {
            return new Sprite { texture = theTexture, rect = theRect };
        }
    }
}
