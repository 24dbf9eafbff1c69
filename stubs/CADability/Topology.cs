/*
 * Part of the small replacement for the CADability library, written for truNC.
 * Solids as a STEP file describes them: shells of faces, each face bounded by loops of edges that
 * neighbouring faces share, each edge running between two vertices along its curve. Blocks group
 * objects into assemblies. A face triangulates itself: every edge is cut into points from its own
 * curve and the precision alone, so two faces meeting at an edge use the very same points and the
 * triangles of a whole solid close without cracks. Triangles are turned to face out of the solid,
 * so the volume is the sum over them of a·(b×c)/6.
 */
using Poly2Tri;

namespace CADability.GeoObject
{
    /// <summary>A solid, a block or any other object of a drawing.</summary>
    public interface IGeoObject
    {
    }

    /// <summary>The objects read from a file.</summary>
    public class GeoObjectList : List<IGeoObject>
    {
    }

    /// <summary>A named group of objects: an assembly.</summary>
    public class Block : IGeoObject
    {
        private readonly List<IGeoObject> items = new();
        public string Name { get; set; }
        public int Count => items.Count;
        public IGeoObject Item(int index) => items[index];
        public void Add(IGeoObject item) => items.Add(item);
    }

    public class Vertex
    {
        internal Vertex(GeoPoint position) { Position = position; }
        public GeoPoint Position { get; }
    }

    /// <summary>An edge between two vertices; its curve runs from StartVertex (t = 0) to EndVertex (t = 1).</summary>
    public class Edge
    {
        internal Edge(Vertex start, Vertex end, CurveBase curve)
        {
            StartVertex = start;
            EndVertex = end;
            Curve = curve;
        }
        internal Vertex StartVertex { get; }
        internal Vertex EndVertex { get; }
        internal CurveBase Curve { get; }
        public ICurve Curve3D => Curve;

        /// <summary>The edge cut into pieces within precision, from its start vertex to its end vertex.</summary>
        internal List<GeoPoint> Points(double precision)
        {
            int n = Curve.Segments(precision);
            var points = new List<GeoPoint> { StartVertex.Position };
            for (int i = 1; i < n; i++) points.Add(Curve.PointAt(i / (double)n));
            points.Add(EndVertex.Position);
            return points;
        }
    }

    /// <summary>A face: a surface bounded by an outline loop (Loops[0]) and hole loops of edges.</summary>
    public class Face
    {
        private readonly SurfaceBase surface;
        private readonly bool sameSense;   // a cylinder face's normal points away from the axis
        private readonly List<List<(Edge Edge, bool Forward)>> loops;

        internal Face(SurfaceBase surface, bool sameSense, List<List<(Edge Edge, bool Forward)>> loops)
        {
            this.surface = surface;
            this.sameSense = sameSense;
            this.loops = loops;
        }

        public ISurface Surface => surface;
        public IEnumerable<Edge> OutlineEdges => loops[0].Select(e => e.Edge);
        public int HoleCount => loops.Count - 1;
        public IEnumerable<Edge> HoleEdges(int index) => loops[index + 1].Select(e => e.Edge);
        internal IEnumerable<Edge> AllEdges => loops.SelectMany(l => l.Select(e => e.Edge));
        public IEnumerable<Vertex> Vertices =>
            AllEdges.SelectMany(e => new[] { e.StartVertex, e.EndVertex }).Distinct();

        /// <summary>The same face moved by m, with its edges and vertices taken from the maps.</summary>
        internal Face Modified(ModOp m, Func<Edge, Edge> edge) =>
            new(surface.Modified(m), sameSense != (m.Determinant < 0 && surface is OtherSurface),
                loops.Select(l => l.Select(e => (edge(e.Edge), e.Forward)).ToList()).ToList());

        /// <summary>
        /// Triangles that cover the face, outline minus holes, with their corners on the face's
        /// edges as cut for the precision. Each triangle is wound counter-clockwise seen from
        /// outside the solid.
        /// </summary>
        public void GetTriangulation(double precision, out GeoPoint[] points, out GeoPoint2D[] uvPoints,
            out int[] triangleIndex, out BoundingCube triangleExtent)
        {
            var rings = loops.Select(l => Ring(l, precision)).ToList();
            var all = rings.SelectMany(r => r).ToList();
            var uv = new GeoPoint2D[all.Count];
            var triangles = new List<int>();
            GeoVector flatNormal = Newell(rings[0]);
            switch (surface)
            {
                case CylindricalSurface cylinder:
                    triangles = Cylinder(cylinder, rings, uv);
                    break;
                default:
                    var (location, normal, x) = surface is PlaneSurface plane
                        ? (plane.Location, plane.Normal, plane.DirectionX)
                        : (all[0], flatNormal, Perpendicular(flatNormal));
                    x = 1 / x.Length * x;
                    var y = normal ^ x;
                    y = 1 / y.Length * y;
                    for (int i = 0; i < all.Count; i++) uv[i] = new GeoPoint2D((all[i] - location) * x, (all[i] - location) * y);
                    triangles = Triangulate(Numbered(rings).Select(r => r.Select(i => (uv[i], i)).ToList()).ToList(), 0);
                    break;
            }
            // Each triangle is turned to face out of the solid.
            for (int t = 0; t + 2 < triangles.Count; t += 3)
            {
                GeoPoint a = all[triangles[t]], b = all[triangles[t + 1]], c = all[triangles[t + 2]];
                var centroid = a + 1.0 / 3 * ((b - a) + (c - a));
                GeoVector outward = surface switch
                {
                    PlaneSurface plane => plane.Normal,
                    CylindricalSurface cylinder => (sameSense ? 1 : -1) * cylinder.Radial(centroid),
                    _ => (sameSense ? 1 : -1) * flatNormal,
                };
                if (((b - a) ^ (c - a)) * outward < 0) (triangles[t + 1], triangles[t + 2]) = (triangles[t + 2], triangles[t + 1]);
            }
            points = all.ToArray();
            uvPoints = uv;
            triangleIndex = triangles.ToArray();
            triangleExtent = BoundingCube.EmptyBoundingCube;
            foreach (var point in points) triangleExtent.MinMax(point);
        }

        /// <summary>A loop as points in order, each point once.</summary>
        private static List<GeoPoint> Ring(List<(Edge Edge, bool Forward)> loop, double precision)
        {
            var ring = new List<GeoPoint>();
            foreach (var (edge, forward) in loop)
            {
                var points = edge.Points(precision);
                if (!forward) points.Reverse();
                ring.AddRange(points.Take(points.Count - 1));
            }
            return ring;
        }

        /// <summary>The index of every point of every ring, counted through the rings in order.</summary>
        private static List<List<int>> Numbered(List<List<GeoPoint>> rings)
        {
            int next = 0;
            return rings.Select(r => Enumerable.Range(next, r.Count).Select(i => { next++; return i; }).ToList()).ToList();
        }

        /// <summary>
        /// A cylinder face, unrolled to (angle·radius, height). A patch whose loops all close in
        /// the unrolled plane (a fillet, a hole wall with a seam) is triangulated there; a band
        /// between two loops that each go once around is zipped from one loop to the other.
        /// </summary>
        private static List<int> Cylinder(CylindricalSurface cylinder, List<List<GeoPoint>> rings, GeoPoint2D[] uv)
        {
            var numbered = Numbered(rings);
            var unrolled = new List<List<(double Angle, double Height, int Index)>>();
            var windings = new List<int>();
            for (int r = 0; r < rings.Count; r++)
            {
                var list = new List<(double, double, int)>();
                double previous = 0, angle = 0;
                for (int i = 0; i < rings[r].Count; i++)
                {
                    var (raw, height) = cylinder.Unrolled(rings[r][i]);
                    angle = i == 0 ? raw : angle + Wrap(raw - previous);
                    previous = raw;
                    list.Add((angle, height, numbered[r][i]));
                }
                double closing = angle + Wrap(list[0].Item1 - previous);
                windings.Add((int)Math.Round((closing - list[0].Item1) / (2 * Math.PI)));
                unrolled.Add(list);
            }
            double radius = cylinder.RadiusX;
            if (windings.All(w => w == 0))
            {
                // Every loop is brought to the outline's side of the seam before triangulating.
                int outline = Enumerable.Range(0, unrolled.Count).OrderByDescending(r => Math.Abs(Area(unrolled[r]))).First();
                double middle = unrolled[outline].Average(p => p.Angle);
                var loops2d = unrolled.Select(l =>
                {
                    double shift = 2 * Math.PI * Math.Round((middle - l.Average(p => p.Angle)) / (2 * Math.PI));
                    return l.Select(p => (new GeoPoint2D((p.Angle + shift) * radius, p.Height), p.Index)).ToList();
                }).ToList();
                foreach (var (p, i) in loops2d.SelectMany(l => l)) uv[i] = p;
                return Triangulate(loops2d, outline);
            }
            if (unrolled.Count != 2 || windings.Any(w => Math.Abs(w) != 1)) return new List<int>();
            var a = Chain(unrolled[0], windings[0]);
            var b = Chain(unrolled[1], windings[1]);
            double turn = 2 * Math.PI * Math.Round((a[0].Angle - b[0].Angle) / (2 * Math.PI));
            b = b.Select(p => (p.Angle + turn, p.Height, p.Index)).ToList();
            foreach (var p in a.Concat(b)) uv[p.Index] = new GeoPoint2D(p.Angle * radius, p.Height);
            var triangles = new List<int>();
            int ia = 0, ib = 0;
            while (ia < a.Count - 1 || ib < b.Count - 1)
            {
                if (ib == b.Count - 1 || (ia < a.Count - 1 && a[ia + 1].Angle <= b[ib + 1].Angle))
                {
                    triangles.AddRange(new[] { a[ia].Index, a[ia + 1].Index, b[ib].Index });
                    ia++;
                }
                else
                {
                    triangles.AddRange(new[] { a[ia].Index, b[ib + 1].Index, b[ib].Index });
                    ib++;
                }
            }
            return triangles;
        }

        /// <summary>A loop going once around, turned to run with growing angle and closed by its first point.</summary>
        private static List<(double Angle, double Height, int Index)> Chain(List<(double Angle, double Height, int Index)> loop, int winding)
        {
            var list = winding > 0 ? loop.ToList() : Enumerable.Reverse(loop).ToList();
            for (int i = 1; i < list.Count; i++)
                list[i] = (list[i - 1].Angle + Wrap(list[i].Angle - list[i - 1].Angle), list[i].Height, list[i].Index);
            list.Add((list[0].Angle + 2 * Math.PI, list[0].Height, list[0].Index));
            return list;
        }

        private static double Area(List<(double Angle, double Height, int Index)> l)
        {
            double area = 0;
            for (int i = 0; i < l.Count; i++)
            {
                var (p, q) = (l[i], l[(i + 1) % l.Count]);
                area += p.Angle * q.Height - q.Angle * p.Height;
            }
            return area / 2;
        }

        /// <summary>The angle moved into -π..π.</summary>
        private static double Wrap(double angle) => angle - 2 * Math.PI * Math.Round(angle / (2 * Math.PI));

        /// <summary>Constrained triangles of a polygon with holes, as indices of its points.</summary>
        private static List<int> Triangulate(List<List<(GeoPoint2D P, int Index)>> loops, int outline)
        {
            List<PolygonPoint> Polygon(List<(GeoPoint2D P, int Index)> loop)
            {
                // Each point is put on a 1e-6 grid, so that a placed copy, whose points are the
                // original's give or take rounding noise, passes the very same points to the sweep.
                var points = new List<PolygonPoint>();
                foreach (var (p, i) in loop)
                {
                    var q = new PolygonPoint(Math.Round(p.x * 1e6) / 1e6, Math.Round(p.y * 1e6) / 1e6, i);
                    if (points.Count == 0 || !Same(points[^1], q)) points.Add(q);
                }
                while (points.Count > 1 && Same(points[0], points[^1])) points.RemoveAt(points.Count - 1);
                return points;
            }
            static bool Same(PolygonPoint a, PolygonPoint b) => a.X == b.X && a.Y == b.Y;

            var result = new List<int>();
            var rings = loops.Select(Polygon).ToList();
            if (rings[outline].Count < 3) return result;
            var polygon = new Polygon(rings[outline]);
            for (int i = 0; i < rings.Count; i++)
                if (i != outline && rings[i].Count >= 3) polygon.AddHole(new Polygon(rings[i]));
            try { P2T.Triangulate(polygon); }
            catch (Exception)
            {
                // The sweep gave up on a point it finds on an edge. The face is not dropped: its
                // points are triangulated without the edges as constraints, and the triangles whose
                // middle lies inside the outline and in no hole are kept.
                rings = rings.Where(r => r.Count >= 3).ToList();
                var set = new PointSet(rings.SelectMany(r => r).Select(p => new TriangulationPoint(p.X, p.Y, p.Index)).ToList());
                P2T.Triangulate(set);
                foreach (var t in set.Triangles)
                {
                    double x = t.Points.Sum(p => p.X) / 3, y = t.Points.Sum(p => p.Y) / 3;
                    if (rings.Count(r => Encloses(r, x, y)) % 2 == 1)
                        for (int k = 0; k < 3; k++) result.Add(t.Points[k].Index);
                }
                return result;
            }
            foreach (var t in polygon.Triangles)
                for (int k = 0; k < 3; k++) result.Add(t.Points[k].Index);
            return result;
        }

        /// <summary>Whether (x, y) lies inside the ring: a ray to the right crosses it an odd number of times.</summary>
        private static bool Encloses(List<PolygonPoint> ring, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if ((ring[i].Y > y) != (ring[j].Y > y) && x < ring[j].X + (y - ring[j].Y) * (ring[i].X - ring[j].X) / (ring[i].Y - ring[j].Y))
                    inside = !inside;
            return inside;
        }

        /// <summary>The normal of a ring by Newell's method: it points to where the ring runs counter-clockwise.</summary>
        private static GeoVector Newell(List<GeoPoint> ring)
        {
            var n = new GeoVector(0, 0, 0);
            for (int i = 0; i < ring.Count; i++)
            {
                GeoPoint a = ring[i], b = ring[(i + 1) % ring.Count];
                n += new GeoVector((a.y - b.y) * (a.z + b.z), (a.z - b.z) * (a.x + b.x), (a.x - b.x) * (a.y + b.y));
            }
            return n.Length > 0 ? 1 / n.Length * n : new GeoVector(0, 0, 1);
        }

        private static GeoVector Perpendicular(GeoVector n)
        {
            var seed = Math.Abs(n.x) < 0.9 ? new GeoVector(1, 0, 0) : new GeoVector(0, 1, 0);
            return seed + (-(seed * n)) * n;
        }
    }

    public class Shell
    {
        internal Shell(List<Face> faces) { Faces = faces; }
        public List<Face> Faces { get; }
        public IEnumerable<Vertex> Vertices => Faces.SelectMany(f => f.Vertices).Distinct();
    }

    /// <summary>A named solid bounded by shells of faces.</summary>
    public class Solid : IGeoObject
    {
        private List<Shell> shells;

        internal Solid(string name, List<Shell> shells) { Name = name; this.shells = shells; }

        public string Name { get; set; }
        public UserData UserData { get; } = new();
        public IEnumerable<Shell> Shells => shells;
        public IEnumerable<Edge> Edges => shells.SelectMany(s => s.Faces).SelectMany(f => f.AllEdges).Distinct();

        /// <summary>mm³, from the triangles at the precision.</summary>
        public double Volume(double precision)
        {
            double sum = 0;
            foreach (var face in shells.SelectMany(s => s.Faces))
            {
                face.GetTriangulation(precision, out var p, out _, out var t, out _);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    GeoVector a = p[t[i]] - new GeoPoint(), b = p[t[i + 1]] - new GeoPoint(), c = p[t[i + 2]] - new GeoPoint();
                    sum += a * (b ^ c) / 6;
                }
            }
            return Math.Abs(sum);
        }

        /// <summary>The tight box around the edges: their ends, and where curves reach furthest.</summary>
        public BoundingCube GetExtent(double precision)
        {
            var cube = BoundingCube.EmptyBoundingCube;
            foreach (var edge in Edges)
                foreach (var p in edge.Curve.Extremes()) cube.MinMax(p);
            return cube;
        }

        /// <summary>A deep copy, edges and vertices shared as in the original.</summary>
        public IGeoObject Clone()
        {
            return new Solid(Name, Copied(ModOp.Identity));
        }

        /// <summary>Moves the solid by m.</summary>
        public void Modify(ModOp m) => shells = Copied(m);

        private List<Shell> Copied(ModOp m)
        {
            var vertices = new Dictionary<Vertex, Vertex>();
            var edges = new Dictionary<Edge, Edge>();
            Vertex V(Vertex v) => vertices.TryGetValue(v, out var c) ? c : vertices[v] = new Vertex(m.Apply(v.Position));
            Edge E(Edge e) => edges.TryGetValue(e, out var c) ? c : edges[e] = new Edge(V(e.StartVertex), V(e.EndVertex), e.Curve.Modified(m));
            return shells.Select(s => new Shell(s.Faces.Select(f => f.Modified(m, E)).ToList())).ToList();
        }
    }
}
