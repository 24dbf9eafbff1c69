/*
 * Part of the small replacement for the CADability library, written for truNC.
 * Points and vectors in model space, with the few operations the callers use: a point minus a
 * point is a vector, a vector has a length and a cross product (^).
 */
namespace CADability
{
    /// <summary>A point in 3D space.</summary>
    public struct GeoPoint
    {
        public double x, y, z;
        public GeoPoint(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static GeoVector operator -(GeoPoint a, GeoPoint b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static GeoPoint operator +(GeoPoint p, GeoVector v) => new(p.x + v.x, p.y + v.y, p.z + v.z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    /// <summary>A direction or displacement in 3D space.</summary>
    public struct GeoVector
    {
        public double x, y, z;
        public GeoVector(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double Length => Math.Sqrt(x * x + y * y + z * z);
        /// <summary>The cross product: (1,0,0) ^ (0,1,0) is (0,0,1).</summary>
        public static GeoVector operator ^(GeoVector a, GeoVector b) =>
            new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static GeoVector operator *(double s, GeoVector v) => new(s * v.x, s * v.y, s * v.z);
        public static GeoVector operator +(GeoVector a, GeoVector b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static double operator *(GeoVector a, GeoVector b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public override string ToString() => $"({x}, {y}, {z})";
    }
}
