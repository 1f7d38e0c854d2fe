// Stand-in for UnityEngine.Rect.
using System;
using System.Globalization;

namespace UnityEngine
{
    public partial struct Rect : IEquatable<Rect>
    {
        float itsX, itsY, itsWidth, itsHeight;

        public Rect(float x, float y, float width, float height) { itsX = x; itsY = y; itsWidth = width; itsHeight = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => itsX; set => itsX = value; }
        public float y { get => itsY; set => itsY = value; }
        public float width { get => itsWidth; set => itsWidth = value; }
        public float height { get => itsHeight; set => itsHeight = value; }
        public Vector2 position { get => new Vector2(itsX, itsY); set { itsX = value.x; itsY = value.y; } }
        public Vector2 size { get => new Vector2(itsWidth, itsHeight); set { itsWidth = value.x; itsHeight = value.y; } }
        public Vector2 center
        {
            get => new Vector2(itsX + itsWidth / 2f, itsY + itsHeight / 2f);
            set { itsX = value.x - itsWidth / 2f; itsY = value.y - itsHeight / 2f; }
        }
        public Vector2 min { get => new Vector2(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
        public Vector2 max { get => new Vector2(xMax, yMax); set { xMax = value.x; yMax = value.y; } }
        /// <summary>
        /// With a negative width or height these give the lesser or greater edge, unlike Unity,
        /// where xMin and yMin are x and y as stored and xMax is x + width.
        /// </summary>
        public float xMin { get => Math.Min(itsX, itsX + itsWidth); set { float m = xMax; itsX = value; itsWidth = m - itsX; } }
        public float yMin { get => Math.Min(itsY, itsY + itsHeight); set { float m = yMax; itsY = value; itsHeight = m - itsY; } }
        public float xMax { get => Math.Max(itsX, itsX + itsWidth); set => itsWidth = value - itsX; }
        public float yMax { get => Math.Max(itsY, itsY + itsHeight); set => itsHeight = value - itsY; }

        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Contains(Vector3 p) => Contains((Vector2)p);

        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;
        public bool Overlaps(Rect o, bool allowInverse)
        {
            Rect a = this;
            if (allowInverse) { a = OrderMinMax(a); o = OrderMinMax(o); }
            return a.Overlaps(o);
        }
        static Rect OrderMinMax(Rect r)
        {
            if (r.itsWidth < 0f) { r.itsX += r.itsWidth; r.itsWidth = -r.itsWidth; }
            if (r.itsHeight < 0f) { r.itsY += r.itsHeight; r.itsHeight = -r.itsHeight; }
            return r;
        }

        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect o) => itsX == o.itsX && itsY == o.itsY && itsWidth == o.itsWidth && itsHeight == o.itsHeight;
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(itsX, itsY, itsWidth, itsHeight);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", itsX, itsY, itsWidth, itsHeight);
    }
}
