/*
 * Converts a CAD solid body, reached through late-bound dynamic calls, into millimetre model data.
 * Read builds the boundary representation from faces, edge loops and vertices, tessellates a
 * display mesh with edge lines and scales the volume, then derives the overall size from all of
 * these. Each edge becomes an exact line or circle or a sampled polyline, each with a PointAt
 * function over 0 to 1 that the mesh edge lines reuse. Place wraps a read part in lazy accessors,
 * so a placement is applied only when the geometry is read. Host values arrive in centimetres and
 * pass through P or a unit factor before use.
 */
using truNC.Model;

namespace truNC.Inventor;

/// <summary>
/// Reads Brep and display geometry from Inventor solid bodies through late-bound
/// COM access.
/// </summary>
internal static class InventorGeometry
{
    /// <summary>Inventor works in centimetres; the model works in millimetres.</summary>
    private const double MmPerCm = 10d;

    /// <summary>Chords drawn per edge in the display mesh for edges that are not lines.</summary>
    private const int CurveSegments = 24;
    /// <summary>
    /// Evenly spaced samples taken from each edge that is neither a line nor a circle: 32 segments
    /// give 33 sample points.
    /// </summary>
    private const int SampleSegments = 32;

    private const int PlaneSurface = 5890;
    private const int CylinderSurface = 5891;
    private const int LineCurve = 5122;
    private const int LineSegmentCurve = 5123;
    private const int CircleCurve = 5124;
    private const int CircularArcCurve = 5125;

    /// <summary>
    /// Names for surface-type codes other than plane and cylinder. FaceOf falls back to "unknown"
    /// for any code not listed here.
    /// </summary>
    private static readonly Dictionary<int, string> OtherSurfaceKinds = new()
    {
        [5889] = "unknown",
        [5892] = "elliptical cylinder",
        [5893] = "conical",
        [5894] = "elliptical cone",
        [5895] = "toroidal",
        [5896] = "spherical",
        [5897] = "nurbs",
    };

    /// <summary>A solid body's geometry: topology, display mesh, volume and own size.</summary>
    internal sealed record PartData(Brep Brep, DisplayMesh Mesh, double Volume, Vec3 OwnSize);

    /// <summary>All of a solid body's geometry: topology, display mesh and volume.</summary>
    public static PartData Read(dynamic body)
    {
        Brep brep = BrepOf(body);
        DisplayMesh mesh = MeshOf(body);
        // Volume comes in cubic centimetres, so the factor of 10 is applied three times, 1000 in
        // all: 2.5 cm³ becomes 2500 mm³.
        double volume = (double)body.Volume(0.0001) * MmPerCm * MmPerCm * MmPerCm;
        // OwnSizeOf needs both the Brep and the mesh, so it runs after both are built.
        return new(brep, mesh, volume, OwnSizeOf(brep, mesh));
    }

    /// <summary>
    /// With an identity placement the stored geometry is returned as is. Otherwise the Brep and
    /// mesh are transformed inside the accessors, so that work happens only when they are read.
    /// Volume and own size pass through unplaced in both cases.
    /// </summary>
    public static PartGeometry Place(PartData part, Placement placement) =>
        placement.IsIdentity ? new(() => part.Brep, () => part.Mesh, () => part.Volume, () => part.OwnSize)
                             : new(() => placement.Apply(part.Brep), () => placement.Apply(part.Mesh),
                                   () => part.Volume, () => part.OwnSize);

    /// <summary>A part's own size: the extent of the Brep points, the mesh corners and the
    /// extreme points of its circles and arcs.</summary>
    private static Vec3 OwnSizeOf(Brep brep, DisplayMesh mesh)
    {
        var points = brep.Vertices.ToList();
        // Positions are flat x, y, z triples. The i + 2 bound skips any trailing partial triple.
        for (int i = 0; i + 2 < mesh.Positions.Length; i += 3)
            points.Add(new(mesh.Positions[i], mesh.Positions[i + 1], mesh.Positions[i + 2]));
        // Circle and arc extremes are added because a round face's vertices alone can miss its
        // bulge, for example a full circle that has only one seam vertex.
        foreach (var face in brep.Faces)
            foreach (var curve in face.Outline.Concat(face.Holes.SelectMany(h => h)))
                if (curve is BrepCircle circle)
                    points.AddRange(CircleExtremes(circle));
        // An empty body yields a zero size instead of failing in Max and Min.
        if (points.Count == 0) return new(0, 0, 0);
        return new(points.Max(p => p.X) - points.Min(p => p.X), points.Max(p => p.Y) - points.Min(p => p.Y),
                   points.Max(p => p.Z) - points.Min(p => p.Z));
    }

    /// <summary>The extreme points of a circle along the axes that lie on it.</summary>
    private static IEnumerable<Vec3> CircleExtremes(BrepCircle c)
    {
        var n = Unit(c.Normal);
        var radial = c.Start - c.Center;
        foreach (var axis in new Vec3[] { new(1, 0, 0), new(0, 1, 0), new(0, 0, 1) })
        {
            // Projecting the axis onto the circle's plane gives the direction in which the circle
            // reaches furthest along that axis. For a circle with normal Z, X and Y each give
            // centre ± radius, and Z is skipped.
            var u = axis - Vec3.Dot(axis, n) * n;     // the in-plane direction of this axis
            if (u.Length < 1e-9) continue;            // the circle's plane is perpendicular to it
            u = Unit(u);
            foreach (var sign in new double[] { 1, -1 })
            {
                var p = c.Center + sign * c.Radius * u;
                // Full circles keep all their extremes. Arcs keep only those inside their sweep,
                // measured from the start point.
                if (!c.IsArc || OnArc(radial, p - c.Center, n, c.Sweep)) yield return p;
            }
        }
    }

    private static bool OnArc(Vec3 start, Vec3 point, Vec3 n, double sweep)
    {
        // This is the signed angle from start to point around n, in the range -π to π.
        double angle = Math.Atan2(Vec3.Dot(n, start ^ point), Vec3.Dot(start, point));
        // The angle is wrapped to the sweep's direction. With a sweep of π/2, a point at -π/2
        // becomes 3π/2 and is rejected, while a point at π/4 is kept. The 1e-9 slack keeps the end
        // points themselves.
        if (sweep >= 0)
        {
            if (angle < -1e-9) angle += 2 * Math.PI;
            return angle <= sweep + 1e-9;
        }
        if (angle > 1e-9) angle -= 2 * Math.PI;
        return angle >= sweep - 1e-9;
    }

    /// <summary>
    /// Converts a host point from centimetres to millimetres. D below copies a direction without
    /// scaling, since normals and axes carry no length unit.
    /// </summary>
    private static Vec3 P(dynamic point) => new((double)point.X * MmPerCm, (double)point.Y * MmPerCm, (double)point.Z * MmPerCm);

    private static Vec3 D(dynamic vector) => new((double)vector.X, (double)vector.Y, (double)vector.Z);

    private static IEnumerable<dynamic> Items(dynamic collection)
    {
        // Host collections are indexed from 1 to Count inclusive. Count is read once, before the
        // loop.
        int count = collection.Count;
        for (int i = 1; i <= count; i++) yield return collection.Item(i);
    }

    private static Brep BrepOf(dynamic body)
    {
        var faces = new List<BrepFace>();
        // The cast lets foreach enumerate the iterator, which comes back typed as dynamic.
        foreach (var face in (System.Collections.IEnumerable)Items(body.Faces)) faces.Add(FaceOf(face));
        var vertices = new List<Vec3>();
        foreach (dynamic vertex in (System.Collections.IEnumerable)Items(body.Vertices)) vertices.Add(P(vertex.Point));
        return new(faces, vertices);
    }

    private static BrepFace FaceOf(dynamic f)
    {
        int kind = (int)f.SurfaceType;
        dynamic geometry = f.Geometry;
        // A plane keeps its root point and normal; a cylinder keeps its base point, axis and
        // radius in millimetres; any other surface keeps only its name.
        BrepSurface surface = kind == PlaneSurface ? new BrepPlane(P(geometry.RootPoint), D(geometry.Normal))
            : kind == CylinderSurface ? new BrepCylinder(P(geometry.BasePoint), D(geometry.AxisVector),
                    (double)geometry.Radius * MmPerCm)
            : new BrepOtherSurface(OtherSurfaceKinds.TryGetValue(kind, out string? name) ? name : "unknown");
        IReadOnlyList<BrepCurve> outline = Array.Empty<BrepCurve>();
        var holes = new List<IReadOnlyList<BrepCurve>>();
        foreach (dynamic loop in (System.Collections.IEnumerable)Items(f.EdgeLoops))
        {
            var edges = new List<BrepCurve>();
            foreach (var edge in (System.Collections.IEnumerable)Items(loop.Edges)) edges.Add(CurveOf(edge));
            // A loop flagged as outer becomes the outline and every other loop becomes a hole. If
            // no loop is flagged, the outline stays empty; if several are, a later one replaces an
            // earlier one.
            if ((bool)loop.IsOuterEdgeLoop) outline = edges; else holes.Add(edges);
        }
        var vertices = new List<Vec3>();
        foreach (dynamic vertex in (System.Collections.IEnumerable)Items(f.Vertices)) vertices.Add(P(vertex.Point));
        // Area is scaled by 10² and captured once, so the accessor never calls the host again.
        double area = (double)f.Evaluator.Area * MmPerCm * MmPerCm;
        return new(surface, outline, holes, vertices, () => area);
    }

    /// <summary>An edge's own geometry. Lines and circles are kept exactly; other
    /// kinds — ellipses, splines — are sampled.</summary>
    private static BrepCurve CurveOf(dynamic edge)
    {
        int kind = (int)edge.GeometryType;
        if (kind == LineCurve || kind == LineSegmentCurve)
        {
            Vec3 start = P(edge.StartVertex.Point), end = P(edge.StopVertex.Point);
            // Length is the straight distance, and PointAt interpolates linearly from the start
            // vertex at t = 0 to the stop vertex at t = 1.
            return new BrepLine(start, end, (end - start).Length, t => start + t * (end - start));
        }
        if (kind == CircularArcCurve)
        {
            dynamic circle = edge.Geometry;
            Vec3 center = P(circle.Center), normal = Unit(D(circle.Normal));
            Vec3 start = P(circle.StartPoint), end = P(circle.EndPoint);
            double radius = (double)circle.Radius * MmPerCm;
            double sweep = (double)circle.SweepAngle;
            // The sweep is used as radians. Arc length is |sweep| · radius, so a quarter arc of
            // radius 20 mm is about 31.4 mm, and PointAt rotates the start point by t · sweep.
            return new BrepCircle(center, radius, normal, true, sweep, start, end, Math.Abs(sweep) * radius,
                                  t => Rotate(center, start, normal, t * sweep));
        }
        if (kind == CircleCurve)
        {
            dynamic circle = edge.Geometry;
            Vec3 center = P(circle.Center), normal = Unit(D(circle.Normal));
            double radius = (double)circle.Radius * MmPerCm;
            // A full circle starts and ends at the same seam point. Without a start vertex, the
            // point one radius away along a direction perpendicular to the normal is used instead.
            Vec3 seam = TryPoint(edge) ?? center + radius * Perpendicular(normal);
            return new BrepCircle(center, radius, normal, false, 2 * Math.PI, seam, seam, 2 * Math.PI * radius,
                                  t => Rotate(center, seam, normal, t * 2 * Math.PI));
        }
        return Sampled(edge);
    }

    /// <summary>The point an edge starts at, where it has a start vertex.</summary>
    private static Vec3? TryPoint(dynamic edge)
    {
        // Any exception from the late-bound access yields null.
        try { return P(edge.StartVertex.Point); }
        catch { return null; }
    }

    /// <summary>An edge sampled at evenly spaced parameters through its evaluator.</summary>
    private static BrepCurve Sampled(dynamic edge)
    {
        dynamic evaluator = edge.Evaluator;
        double start = 0, end = 0, length = 0;
        // The parameter extents and the length over them come back through out arguments; the
        // length is scaled to millimetres when the curve is built.
        evaluator.GetParamExtents(out start, out end);
        evaluator.GetLengthAtParam(start, end, out length);
        var points = new Vec3[SampleSegments + 1];
        for (int i = 0; i <= SampleSegments; i++)
        {
            double[] param = { start + (end - start) * i / SampleSegments };
            double[] xyz = new double[3];
            evaluator.GetPointAtParam(ref param, ref xyz);
            points[i] = new(xyz[0] * MmPerCm, xyz[1] * MmPerCm, xyz[2] * MmPerCm);
        }
        return new BrepOtherCurve(length * MmPerCm, t =>
        {
            // t is clamped to 0..1 and mapped onto a segment. For example, t = 0.5 gives s = 16,
            // which is exactly points[16]. The Min keeps t = 1 on the last segment, at its far
            // end.
            double s = Math.Clamp(t, 0, 1) * SampleSegments;
            int i = Math.Min((int)s, SampleSegments - 1);
            return points[i] + (s - i) * (points[i + 1] - points[i]);
        });
    }

    private static Vec3 Rotate(Vec3 c, Vec3 start, Vec3 n, double angle)
    {
        var r = start - c;
        // Rodrigues' rotation of start about axis n through c. The rotation needs n to be a unit
        // vector, which CurveOf ensures with Unit.
        return c + Math.Cos(angle) * r + Math.Sin(angle) * (n ^ r) + (1 - Math.Cos(angle)) * Vec3.Dot(n, r) * n;
    }

    private static Vec3 Unit(Vec3 v) => 1 / v.Length * v;

    private static Vec3 Perpendicular(Vec3 n)
    {
        // X is projected unless n lies close to X, where the projection would be near zero. For n
        // = (1, 0, 0), Y is used instead and gives (0, 1, 0).
        var axis = Math.Abs(n.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
        return Unit(axis - Vec3.Dot(axis, n) * n);
    }

    private static DisplayMesh MeshOf(dynamic body)
    {
        var points = new List<Vec3>();
        foreach (dynamic vertex in (System.Collections.IEnumerable)Items(body.Vertices))
            points.Add(P(vertex.Point));
        double size = points.Count == 0 ? 0
            : new Vec3(points.Max(p => p.X) - points.Min(p => p.X), points.Max(p => p.Y) - points.Min(p => p.Y),
                       points.Max(p => p.Z) - points.Min(p => p.Z)).Length;
        // The facet tolerance grows with the bounding diagonal: 400 mm gives 0.2 mm, while 50 mm
        // would give 0.025 mm and is raised to 0.05 mm. It is passed to the host in centimetres.
        double tolerance = Math.Max(0.05, size / 2000);   // mm, scaled to the part
        int vertexCount = 0, triangleCount = 0;
        double[] coords = new double[0], normals = new double[0];
        int[] indices = new int[0];
        // The empty buffers are passed by ref and filled by the host.
        body.CalculateFacets(tolerance / MmPerCm, ref vertexCount, ref triangleCount, ref coords,
                             ref normals, ref indices);
        var positions = coords.Select(c => c * MmPerCm).ToArray();
        // Host facet indices start at 1, so each one is shifted to be 0-based.
        var triangles = indices.Select(i => i - 1).ToArray();
        var edges = new List<double>();
        foreach (var edge in (System.Collections.IEnumerable)Items(body.Edges))
        {
            // The cast gives the dynamic result a static type, so the pattern test and PointAt
            // bind normally.
            var curve = (BrepCurve)CurveOf(edge);
            int segments = curve is BrepLine ? 1 : CurveSegments;   // a line needs no chords
            Vec3 prev = curve.PointAt(0);
            for (int i = 1; i <= segments; i++)
            {
                Vec3 next = curve.PointAt((double)i / segments);
                // Each chord adds both of its end points, six numbers per segment, so shared
                // points repeat in the flat edge list.
                AddPoint(prev); AddPoint(next);
                prev = next;
            }
        }
        return new(positions, triangles, edges.ToArray());

        // Appends a point's coordinates in x, y, z order.
        void AddPoint(Vec3 p) { edges.Add(p.X); edges.Add(p.Y); edges.Add(p.Z); }
    }
}
