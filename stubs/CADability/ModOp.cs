/*
 * Part of the small replacement for the CADability library, written for truNC.
 * A modification of model space: a 3x3 linear part and a translation, used for placements. A
 * point p becomes M·p + t, a vector v becomes M·v. Also the axis-aligned BoundingCube, the 2D
 * GeoPoint2D and UserData, the named values an object carries (such as "STEP.Location").
 */
namespace CADability
{
    /// <summary>A placement: the point p maps to M·p + t.</summary>
    public sealed class ModOp
    {
        private readonly double[] m; // row-major 3x3
        private readonly GeoVector t;

        public ModOp(double[] matrix, GeoVector translation) { m = matrix; t = translation; }

        public static ModOp Identity { get; } = new(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, new GeoVector(0, 0, 0));

        /// <summary>The placement whose columns are the axes x, y, z and whose origin is o.</summary>
        public static ModOp FromFrame(GeoPoint o, GeoVector x, GeoVector y, GeoVector z) =>
            new(new[] { x.x, y.x, z.x, x.y, y.y, z.y, x.z, y.z, z.z }, new GeoVector(o.x, o.y, o.z));

        public GeoPoint Apply(GeoPoint p) => new GeoPoint(0, 0, 0) + Apply(new GeoVector(p.x, p.y, p.z)) + t;

        public GeoVector Apply(GeoVector v) => new(
            m[0] * v.x + m[1] * v.y + m[2] * v.z,
            m[3] * v.x + m[4] * v.y + m[5] * v.z,
            m[6] * v.x + m[7] * v.y + m[8] * v.z);

        /// <summary>a * b applies b first, then a.</summary>
        public static ModOp operator *(ModOp a, ModOp b)
        {
            var r = new double[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i * 3 + j] = a.m[i * 3] * b.m[j] + a.m[i * 3 + 1] * b.m[3 + j] + a.m[i * 3 + 2] * b.m[6 + j];
            return new ModOp(r, a.Apply(b.t) + a.t);
        }

        /// <summary>The determinant of the linear part: negative for a mirror.</summary>
        public double Determinant =>
            m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) + m[2] * (m[3] * m[7] - m[4] * m[6]);

        public ModOp GetInverse()
        {
            double d = Determinant;
            var r = new[]
            {
                (m[4] * m[8] - m[5] * m[7]) / d, (m[2] * m[7] - m[1] * m[8]) / d, (m[1] * m[5] - m[2] * m[4]) / d,
                (m[5] * m[6] - m[3] * m[8]) / d, (m[0] * m[8] - m[2] * m[6]) / d, (m[2] * m[3] - m[0] * m[5]) / d,
                (m[3] * m[7] - m[4] * m[6]) / d, (m[1] * m[6] - m[0] * m[7]) / d, (m[0] * m[4] - m[1] * m[3]) / d,
            };
            var inverse = new ModOp(r, new GeoVector(0, 0, 0));
            return new ModOp(r, -1 * inverse.Apply(t));
        }
    }

    /// <summary>An axis-aligned box; empty until a point is added.</summary>
    public struct BoundingCube
    {
        public double Xmin, Xmax, Ymin, Ymax, Zmin, Zmax;

        public static BoundingCube EmptyBoundingCube => new()
        {
            Xmin = double.MaxValue, Ymin = double.MaxValue, Zmin = double.MaxValue,
            Xmax = double.MinValue, Ymax = double.MinValue, Zmax = double.MinValue,
        };

        public void MinMax(GeoPoint p)
        {
            Xmin = Math.Min(Xmin, p.x); Xmax = Math.Max(Xmax, p.x);
            Ymin = Math.Min(Ymin, p.y); Ymax = Math.Max(Ymax, p.y);
            Zmin = Math.Min(Zmin, p.z); Zmax = Math.Max(Zmax, p.z);
        }
    }

    /// <summary>A point in a surface's parameter plane.</summary>
    public struct GeoPoint2D
    {
        public double x, y;
        public GeoPoint2D(double x, double y) { this.x = x; this.y = y; }
    }

    /// <summary>Named values carried by a geometric object.</summary>
    public class UserData
    {
        private readonly Dictionary<string, object> data = new();
        public void Add(string name, object value) => data[name] = value;
        public bool ContainsData(string name) => data.ContainsKey(name);
        public object GetData(string name) => data.TryGetValue(name, out var v) ? v : null;
    }
}
