/*
 * Part of the small replacement for the CADability library, written for truNC.
 * The edge curves of a solid, each already trimmed to its edge: PointAt(0) is the edge's start
 * and PointAt(1) its end, evenly in length (a line) or angle (an ellipse or circle). An Ellipse
 * runs from StartParameter through SweepParameter radians about its Normal, so a quarter circle
 * has SweepParameter ±π/2 and a full circle ±2π. Each curve also says how finely it is cut for a
 * given precision, and where it reaches furthest along x, y and z, for extents.
 */
namespace CADability.GeoObject
{
    /// <summary>A 3D curve with t running over 0..1.</summary>
    public interface ICurve
    {
        double Length { get; }
        GeoPoint PointAt(double t);
        GeoPoint StartPoint { get; }
        GeoPoint EndPoint { get; }
    }

    /// <summary>What the solid needs of every curve besides ICurve.</summary>
    public abstract class CurveBase : ICurve
    {
        internal CurveBase() { }
        public abstract double Length { get; }
        public abstract GeoPoint PointAt(double t);
        public GeoPoint StartPoint => PointAt(0);
        public GeoPoint EndPoint => PointAt(1);
        /// <summary>The same curve moved by m.</summary>
        internal abstract CurveBase Modified(ModOp m);
        /// <summary>How many straight pieces keep within precision of the curve.</summary>
        internal abstract int Segments(double precision);
        /// <summary>The points where the curve reaches furthest along x, y and z, with its ends.</summary>
        internal abstract IEnumerable<GeoPoint> Extremes();
    }

    public sealed class Line : CurveBase
    {
        private readonly GeoPoint start, end;
        internal Line(GeoPoint start, GeoPoint end) { this.start = start; this.end = end; }
        public override double Length => (end - start).Length;
        public override GeoPoint PointAt(double t) => start + t * (end - start);
        internal override CurveBase Modified(ModOp m) => new Line(m.Apply(start), m.Apply(end));
        internal override int Segments(double precision) => 1;
        internal override IEnumerable<GeoPoint> Extremes() => new[] { start, end };
    }

    /// <summary>An ellipse or circle, or an arc of one: Center + cos θ·MajorAxis + sin θ·MinorAxis.</summary>
    public sealed class Ellipse : CurveBase
    {
        private readonly GeoVector major, minor;
        private readonly double startParameter;

        internal Ellipse(GeoPoint center, GeoVector major, GeoVector minor, double startParameter, double sweep)
        {
            Center = center;
            this.major = major;
            this.minor = minor;
            this.startParameter = startParameter;
            SweepParameter = sweep;
        }

        public GeoPoint Center { get; }
        public double SweepParameter { get; }
        public bool IsCircle => Math.Abs(major.Length - minor.Length) <= 1e-9 * Math.Max(1, major.Length);
        public bool IsArc => Math.Abs(SweepParameter) < 2 * Math.PI - 1e-9;
        public double Radius => major.Length;
        public GeoVector Normal
        {
            get
            {
                var n = major ^ minor;
                return 1 / n.Length * n;
            }
        }

        public override GeoPoint PointAt(double t)
        {
            double a = startParameter + t * SweepParameter;
            return Center + (Math.Cos(a) * major + Math.Sin(a) * minor);
        }

        public override double Length
        {
            get
            {
                if (IsCircle) return Radius * Math.Abs(SweepParameter);
                // Simpson's rule over the speed |dP/dθ|, which is exact enough for an ellipse's arc.
                const int n = 256;
                double h = SweepParameter / n, sum = 0;
                for (int i = 0; i <= n; i++)
                {
                    double a = startParameter + i * h;
                    double speed = (-Math.Sin(a) * major + Math.Cos(a) * minor).Length;
                    sum += (i == 0 || i == n ? 1 : i % 2 == 1 ? 4 : 2) * speed;
                }
                return Math.Abs(h) / 3 * sum;
            }
        }

        internal override CurveBase Modified(ModOp m) =>
            new Ellipse(m.Apply(Center), m.Apply(major), m.Apply(minor), startParameter, SweepParameter);

        internal override int Segments(double precision)
        {
            double r = Math.Max(major.Length, minor.Length);
            double step = precision >= r ? Math.PI : 2 * Math.Acos(1 - precision / r);
            double sweep = Math.Abs(SweepParameter);
            return Math.Min(4096, Math.Max(1, (int)Math.Ceiling(Math.Max(sweep / step, sweep / (Math.PI / 4)) - 1e-9)));
        }

        internal override IEnumerable<GeoPoint> Extremes()
        {
            yield return StartPoint;
            yield return EndPoint;
            // Along axis k the curve reaches furthest where tan θ = minor_k / major_k.
            foreach (var (a, b) in new[] { (major.x, minor.x), (major.y, minor.y), (major.z, minor.z) })
            {
                double theta = Math.Atan2(b, a);
                foreach (var candidate in new[] { theta, theta + Math.PI })
                {
                    double t = Wrap(candidate - startParameter, SweepParameter) / SweepParameter;
                    if (t >= 0 && t <= 1) yield return PointAt(t);
                }
            }
        }

        /// <summary>The angle moved into the sweep's direction: 0..2π for a positive sweep, -2π..0 else.</summary>
        private static double Wrap(double angle, double sweep)
        {
            angle %= 2 * Math.PI;
            if (sweep >= 0 && angle < 0) angle += 2 * Math.PI;
            if (sweep < 0 && angle > 0) angle -= 2 * Math.PI;
            return angle;
        }
    }

    /// <summary>Any other curve, as the polyline through points sampled along it.</summary>
    public sealed class Polyline : CurveBase
    {
        private readonly GeoPoint[] points;
        private readonly double[] lengths; // running length at each point

        internal Polyline(IReadOnlyList<GeoPoint> points)
        {
            this.points = points.ToArray();
            lengths = new double[this.points.Length];
            for (int i = 1; i < this.points.Length; i++) lengths[i] = lengths[i - 1] + (this.points[i] - this.points[i - 1]).Length;
        }

        public override double Length => lengths[^1];

        public override GeoPoint PointAt(double t)
        {
            double s = Math.Clamp(t, 0, 1) * Length;
            int i = Array.BinarySearch(lengths, s);
            if (i >= 0) return points[i];
            i = Math.Min(~i, points.Length - 1);
            double piece = lengths[i] - lengths[i - 1];
            return piece <= 0 ? points[i] : points[i - 1] + (s - lengths[i - 1]) / piece * (points[i] - points[i - 1]);
        }

        internal override CurveBase Modified(ModOp m) => new Polyline(points.Select(m.Apply).ToList());
        internal override int Segments(double precision) => points.Length - 1;
        internal override IEnumerable<GeoPoint> Extremes() => points;
    }
}
