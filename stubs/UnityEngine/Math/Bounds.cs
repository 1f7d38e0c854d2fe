// Stand-in for UnityEngine.Bounds (axis-aligned box).
using System;

namespace UnityEngine
{
    public partial struct Bounds : IEquatable<Bounds>
    {
        Vector3 itsCenter;
        Vector3 itsExtents;

        public Bounds(Vector3 center, Vector3 size) { itsCenter = center; itsExtents = size * 0.5f; }

        public Vector3 center { get => itsCenter; set => itsCenter = value; }
        public Vector3 extents { get => itsExtents; set => itsExtents = value; }
        public Vector3 size { get => itsExtents * 2f; set => itsExtents = value * 0.5f; }
        public Vector3 min { get => itsCenter - itsExtents; set => SetMinMax(value, max); }
        public Vector3 max { get => itsCenter + itsExtents; set => SetMinMax(min, value); }

        public void SetMinMax(Vector3 theMin, Vector3 theMax)
        {
            itsExtents = (theMax - theMin) * 0.5f;
            itsCenter = theMin + itsExtents;
        }

        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.center - b.extents); Encapsulate(b.center + b.extents); }

        public bool Contains(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
        }

        public bool Intersects(Bounds b)
        {
            Vector3 lo = min, hi = max, blo = b.min, bhi = b.max;
            return lo.x <= bhi.x && hi.x >= blo.x && lo.y <= bhi.y && hi.y >= blo.y && lo.z <= bhi.z && hi.z >= blo.z;
        }

        public static bool operator ==(Bounds a, Bounds b) => a.itsCenter == b.itsCenter && a.itsExtents == b.itsExtents;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);
        public bool Equals(Bounds o) => itsCenter.Equals(o.itsCenter) && itsExtents.Equals(o.itsExtents);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(itsCenter, itsExtents);
        public override string ToString() => "Center: " + itsCenter + ", Extents: " + itsExtents;
    }
}
