/*
 * A small working replacement for CADability's STEP import, written from truNC's calls and the
 * public ISO 10303-21 / AP203 / AP214 standard. Read parses the file, then builds one solid per
 * MANIFOLD_SOLID_BREP of each product, in millimetres whatever unit the file declares (an inch
 * file is scaled by 25.4). Each product becomes a Block named by its PRODUCT's name, holding its
 * own solids and then one object per NEXT_ASSEMBLY_USAGE_OCCURRENCE in entity-id order: a part is
 * a Block holding its solid, an assembly of one part a Block holding that Block. Every occurrence
 * gets its own solid, placed in the root's coordinates, with that placement kept in its UserData
 * under "STEP.Location". Planes and cylinders are read exactly, lines, circles and ellipses too; a
 * B-spline edge is followed through sampled points. What cannot be read is noted in Problems by
 * entity id and skipped; text that is not Part 21 gives Problems[0] starting "SyntaxError".
 */
using CADability.GeoObject;

namespace CADability
{
    /// <summary>Reads a STEP file into solids and blocks.</summary>
    public class ImportStep
    {
        /// <summary>Keep the assembly structure as Blocks, as truNC asks; this replacement always does.</summary>
        public bool HierarchyToBlocks { get; set; }

        /// <summary>What could not be read, by entity id; 0 for the file as a whole.</summary>
        public Dictionary<int, string> Problems { get; } = new();

        public GeoObjectList Read(string fileName)
        {
            var list = new GeoObjectList();
            Dictionary<int, StepInstance> data;
            try { data = StepParser.Parse(File.ReadAllText(fileName)); }
            catch (StepSyntaxException e)
            {
                Problems[0] = "SyntaxError: " + e.Message;
                return list;
            }
            list.AddRange(new StepModel(data, Problems).Objects());
            return list;
        }
    }
}

namespace CADability.GeoObject
{
    /// <summary>The products, shapes and placements of one parsed STEP file.</summary>
    internal sealed class StepModel
    {
        private readonly Dictionary<int, StepInstance> data;
        private readonly Dictionary<int, string> problems;
        private readonly Dictionary<int, List<Solid>> solidsOf = new();     // product definition → its solids, unplaced
        private readonly Dictionary<int, List<int>> representationsOf = new(); // product definition → its shape representations
        private readonly Dictionary<int, List<int>> related = new();        // representation → representations joined to it
        private readonly ILookup<int?, StepInstance> placementsOf;             // occurrence → its context dependent shape representations
        private readonly ILookup<int?, StepInstance> occurrencesIn;            // product definition → the occurrences it holds, by id

        public StepModel(Dictionary<int, StepInstance> data, Dictionary<int, string> problems)
        {
            this.data = data;
            this.problems = problems;
            foreach (var sdr in OfType("SHAPE_DEFINITION_REPRESENTATION"))
                if (Get(Get(sdr.Parameters[0])?.Parameters[2]) is { } pd && IsProductDefinition(pd) && sdr.Parameters[1] is StepRef rep)
                    Add(representationsOf, pd.Id, rep.Id);
            foreach (var srr in OfType("SHAPE_REPRESENTATION_RELATIONSHIP"))
                if (srr.Parameters[2] is StepRef a && srr.Parameters[3] is StepRef b)
                {
                    Add(related, a.Id, b.Id);
                    Add(related, b.Id, a.Id);
                }
            placementsOf = OfType("CONTEXT_DEPENDENT_SHAPE_REPRESENTATION").ToLookup(c => Get(Get(c.Parameters[1])?.Parameters[2])?.Id);
            occurrencesIn = OfType("NEXT_ASSEMBLY_USAGE_OCCURRENCE").ToLookup(n => (n.Parameters[3] as StepRef?)?.Id);
        }

        /// <summary>The top-level objects: one per product definition that no assembly uses.</summary>
        public List<IGeoObject> Objects()
        {
            var used = occurrencesIn.SelectMany(g => g).Select(n => (n.Parameters[4] as StepRef?)?.Id).ToHashSet();
            var result = new List<IGeoObject>();
            foreach (var pd in data.Values.Where(IsProductDefinition).OrderBy(e => e.Id).Where(pd => !used.Contains(pd.Id)))
                if (Build(pd, ModOp.Identity, 0) is { } o) result.Add(o);
            return result;
        }

        private IGeoObject Build(StepInstance pd, ModOp placement, int depth)
        {
            if (depth > 64) return null;
            string name = ProductName(pd);
            var own = Solids(pd, name).Select(s => Placed(s, placement, depth > 0)).ToList();
            var children = occurrencesIn[pd.Id].ToList();
            var block = new Block { Name = name };
            foreach (var s in own) block.Add(s);
            foreach (var nauo in children)
                if (Get(nauo.Parameters[4]) is { } child && Build(child, placement * Transform(nauo, pd, child), depth + 1) is { } o)
                    block.Add(o);
            return block.Count == 0 ? null : block;
        }

        private static Solid Placed(Solid solid, ModOp placement, bool inAssembly)
        {
            var placed = (Solid)solid.Clone();
            if (inAssembly)
            {
                placed.Modify(placement);
                placed.UserData.Add("STEP.Location", placement);
            }
            return placed;
        }

        /// <summary>
        /// Where an occurrence puts its product in the parent's coordinates. Its relationship
        /// joins the child's representation (rep_1) to the parent's (rep_2) through one placement
        /// in each: child → parent = M(item_2)·M(item_1)⁻¹, the inverse when the two are the other
        /// way round.
        /// </summary>
        private ModOp Transform(StepInstance nauo, StepInstance parent, StepInstance child)
        {
            foreach (var cdsr in placementsOf[nauo.Id])
            {
                var rr = Get(cdsr.Parameters[0]);
                var relation = rr?.Part("REPRESENTATION_RELATIONSHIP");
                var idt = Get(rr?.Part("REPRESENTATION_RELATIONSHIP_WITH_TRANSFORMATION")?[0]);
                if (relation == null || idt?.Type != "ITEM_DEFINED_TRANSFORMATION")
                {
                    problems[cdsr.Id] = "placement not read";
                    continue;
                }
                StepInstance rep1 = Get(relation[2]), rep2 = Get(relation[3]);
                var m1 = Frame(idt.Parameters[2], Scale(rep1));
                var m2 = Frame(idt.Parameters[3], Scale(rep2));
                bool childFirst = Closure(child.Id).Contains(rep1.Id) || !Closure(parent.Id).Contains(rep1.Id);
                return childFirst ? m2 * m1.GetInverse() : m1 * m2.GetInverse();
            }
            return ModOp.Identity;
        }

        /// <summary>The representations of a product definition, with those joined to them.</summary>
        private HashSet<int> Closure(int pd)
        {
            var seen = new HashSet<int>();
            var work = new Stack<int>(representationsOf.GetValueOrDefault(pd) ?? new List<int>());
            while (work.Count > 0)
            {
                int rep = work.Pop();
                if (!seen.Add(rep)) continue;
                foreach (var r in related.GetValueOrDefault(rep) ?? new List<int>()) work.Push(r);
            }
            return seen;
        }

        private List<Solid> Solids(StepInstance pd, string name)
        {
            if (solidsOf.TryGetValue(pd.Id, out var solids)) return solids;
            solids = new List<Solid>();
            var done = new HashSet<int>();
            foreach (int rep in Closure(pd.Id).OrderBy(r => r))
                if (data.TryGetValue(rep, out var representation))
                    solids.AddRange(SolidsIn(representation, name, done));
            return solidsOf[pd.Id] = solids;
        }

        private IEnumerable<Solid> SolidsIn(StepInstance rep, string name, HashSet<int> done)
        {
            if (rep.Parameters.Count < 3 || rep.Parameters[1] is not List<object> items) yield break;
            double scale = Scale(rep);
            foreach (var item in items.Select(Get))
            {
                if (item == null || (item.Type != "MANIFOLD_SOLID_BREP" && item.Type != "BREP_WITH_VOIDS")) continue;
                if (!done.Add(item.Id)) continue;
                if (BuildSolid(item, scale, name) is { } solid) yield return solid;
            }
        }

        // -- units ------------------------------------------------------------------------------

        /// <summary>Millimetres per length unit of a representation's context: 25.4 for inches.</summary>
        private double Scale(StepInstance rep)
        {
            var units = Get(rep?.Parameters.Count > 2 ? rep.Parameters[2] : null)?.Part("GLOBAL_UNIT_ASSIGNED_CONTEXT")?[0] as List<object>;
            foreach (var unit in units?.Select(Get) ?? Enumerable.Empty<StepInstance>())
                if (unit?.Part("LENGTH_UNIT") != null) return UnitFactor(unit, 0);
            return 1;
        }

        private double UnitFactor(StepInstance unit, int depth)
        {
            if (unit == null || depth > 8) return 1;
            if (unit.Part("SI_UNIT") is { } si)
            {
                double prefix = (si[0] as StepEnum)?.Name switch
                {
                    "KILO" => 1e3, "HECTO" => 1e2, "DECA" => 1e1, "DECI" => 1e-1, "CENTI" => 1e-2,
                    "MILLI" => 1e-3, "MICRO" => 1e-6, "NANO" => 1e-9, _ => 1,
                };
                return prefix * 1000;
            }
            if (unit.Part("CONVERSION_BASED_UNIT") is { } conversion && Get(conversion[1]) is { } measure)
            {
                var value = measure.Part("LENGTH_MEASURE_WITH_UNIT") ?? measure.Part("MEASURE_WITH_UNIT");
                if (value != null) return Num(value[0]) * UnitFactor(Get(value[1]), depth + 1);
            }
            return 1;
        }

        // -- topology ----------------------------------------------------------------------------

        private Solid BuildSolid(StepInstance brep, double scale, string name)
        {
            var vertices = new Dictionary<int, Vertex>();
            var edges = new Dictionary<int, Edge>();
            var faces = new List<Face>();
            var shell = Get(brep.Parameters[1]);
            foreach (var face in (shell?.Parameters[1] as List<object> ?? new List<object>()).Select(Get))
            {
                if (face == null) continue;
                try { faces.Add(BuildFace(face, scale, vertices, edges)); }
                catch (Exception e) when (e is InvalidCastException or NullReferenceException or ArgumentException or InvalidOperationException)
                {
                    problems[face.Id] = "face not read: " + e.Message;
                }
            }
            if (faces.Count == 0)
            {
                problems[brep.Id] = "solid without readable faces";
                return null;
            }
            return new Solid(name, new List<Shell> { new(faces) });
        }

        private Face BuildFace(StepInstance face, double scale, Dictionary<int, Vertex> vertices, Dictionary<int, Edge> edges)
        {
            bool sense = Bool(face.Parameters[3]);
            var loops = new List<List<(Edge Edge, bool Forward)>>();
            int outer = -1;
            foreach (var bound in ((List<object>)face.Parameters[1]).Select(Get))
            {
                var loop = Get(bound.Parameters[1]);
                if (loop.Type != "EDGE_LOOP") continue;   // a vertex loop bounds nothing
                var edgesOfLoop = ((List<object>)loop.Parameters[1]).Select(Get)
                    .Select(oe => (BuildEdge(Get(oe.Parameters[3]), scale, vertices, edges), Bool(oe.Parameters[4]))).ToList();
                if (!Bool(bound.Parameters[2]))
                {
                    edgesOfLoop.Reverse();
                    edgesOfLoop = edgesOfLoop.Select(e => (e.Item1, !e.Item2)).ToList();
                }
                if (bound.Type == "FACE_OUTER_BOUND" && outer < 0) outer = loops.Count;
                loops.Add(edgesOfLoop);
            }
            if (loops.Count == 0) throw new InvalidOperationException("no edge loop");
            var surface = BuildSurface(Get(face.Parameters[2]), scale, sense);
            if (outer < 0 && surface is PlaneSurface plane)
            {
                // Only inner bounds: the loop enclosing the others is the largest in the plane.
                outer = Enumerable.Range(0, loops.Count).OrderByDescending(i => Math.Abs(PlaneArea(loops[i], plane.Normal))).First();
            }
            if (outer > 0) (loops[0], loops[outer]) = (loops[outer], loops[0]);
            return new Face(surface, sense, loops);
        }

        private static double PlaneArea(List<(Edge Edge, bool Forward)> loop, GeoVector normal)
        {
            var ring = loop.SelectMany(e => e.Edge.Points(0.5)).ToList();
            var sum = new GeoVector(0, 0, 0);
            for (int i = 0; i < ring.Count; i++)
                sum += (ring[i] - new GeoPoint()) ^ (ring[(i + 1) % ring.Count] - new GeoPoint());
            return sum * normal / 2;
        }

        private Edge BuildEdge(StepInstance ec, double scale, Dictionary<int, Vertex> vertices, Dictionary<int, Edge> edges)
        {
            if (edges.TryGetValue(ec.Id, out var known)) return known;
            Vertex start = VertexOf(ec.Parameters[1], scale, vertices), end = VertexOf(ec.Parameters[2], scale, vertices);
            bool sense = Bool(ec.Parameters[4]);
            var curve = Get(ec.Parameters[3]);
            while ((curve.Part("SURFACE_CURVE") ?? curve.Part("SEAM_CURVE")) is { } onSurface) curve = Get(onSurface[1]);
            // A B-spline edge becomes a Polyline through 64 evenly spaced parameter samples, and
            // any curve type not listed here is drawn as a straight line between its vertices.
            // CADability instead builds a BSpline curve object for a B-spline edge.
            CurveBase c = curve.Type switch
            {
                "LINE" => new Line(start.Position, end.Position),
                "CIRCLE" => Conic(curve, Num(curve.Parameters[2]) * scale, Num(curve.Parameters[2]) * scale, start, end, sense, scale),
                "ELLIPSE" => Conic(curve, Num(curve.Parameters[2]) * scale, Num(curve.Parameters[3]) * scale, start, end, sense, scale),
                "POLYLINE" => Trimmed(((List<object>)curve.Parameters[1]).Select(p => Point(p, scale)).ToList(), start, end),
                _ when curve.Part("B_SPLINE_CURVE_WITH_KNOTS") != null => Trimmed(BSpline(curve, scale), start, end),
                _ => null,
            };
            if (c == null)
            {
                problems[curve.Id] = $"curve {curve.Type} drawn straight";
                c = new Line(start.Position, end.Position);
            }
            return edges[ec.Id] = new Edge(start, end, c);
        }

        /// <summary>
        /// The arc of a circle or ellipse from the start vertex to the end vertex: counter-clockwise
        /// about the axis when the edge runs with the curve, clockwise when against it, and all the
        /// way round when both ends are one vertex.
        /// </summary>
        private Ellipse Conic(StepInstance curve, double r1, double r2, Vertex start, Vertex end, bool sense, double scale)
        {
            var (o, x, y, _) = Axes(curve.Parameters[1], scale);
            double Angle(GeoPoint p) => Math.Atan2((p - o) * y / r2, (p - o) * x / r1);
            double Ccw(double from, double to)
            {
                double d = (to - from) % (2 * Math.PI);
                if (d < 0) d += 2 * Math.PI;
                return d < 1e-12 ? 2 * Math.PI : d;
            }
            double a = Angle(start.Position), b = Angle(end.Position);
            double sweep = ReferenceEquals(start, end) ? 2 * Math.PI : sense ? Ccw(a, b) : Ccw(b, a);
            return new Ellipse(o, r1 * x, r2 * y, a, sense ? sweep : -sweep);
        }

        /// <summary>The points of a curve from the one nearest the start vertex to the one nearest the end vertex.</summary>
        private static Polyline Trimmed(List<GeoPoint> points, Vertex start, Vertex end)
        {
            int Nearest(GeoPoint p) => Enumerable.Range(0, points.Count).OrderBy(i => (points[i] - p).Length).First();
            int i0 = Nearest(start.Position), i1 = Nearest(end.Position);
            var part = ReferenceEquals(start, end) ? points.ToList()
                : i0 <= i1 ? points.GetRange(i0, i1 - i0 + 1) : Enumerable.Reverse(points.GetRange(i1, i0 - i1 + 1)).ToList();
            if (part.Count < 2) part = new List<GeoPoint> { start.Position, end.Position };
            part[0] = start.Position;
            part[^1] = end.Position;
            return new Polyline(part);
        }

        /// <summary>A (rational) B-spline curve, sampled evenly in its parameter by de Boor's algorithm.</summary>
        private List<GeoPoint> BSpline(StepInstance curve, double scale)
        {
            var b = curve.Part("B_SPLINE_CURVE") ?? curve.Parameters.Skip(1).ToList();
            var k = curve.Part("B_SPLINE_CURVE_WITH_KNOTS");
            if (curve.Type == "B_SPLINE_CURVE_WITH_KNOTS") k = curve.Parameters.Skip(6).ToList();
            int degree = (int)Num(b[0]);
            var control = ((List<object>)b[1]).Select(p => Point(p, scale)).ToList();
            var weights = (curve.Part("RATIONAL_B_SPLINE_CURVE")?[0] as List<object>)?.Select(Num).ToList()
                ?? control.Select(_ => 1.0).ToList();
            var knots = new List<double>();
            var multiplicities = (List<object>)k[0];
            var values = (List<object>)k[1];
            for (int i = 0; i < values.Count; i++)
                for (int m = 0; m < (int)Num(multiplicities[i]); m++) knots.Add(Num(values[i]));
            double u0 = knots[degree], u1 = knots[control.Count];
            var points = new List<GeoPoint>();
            const int samples = 64;
            for (int s = 0; s <= samples; s++)
            {
                double u = u0 + (u1 - u0) * s / samples;
                int span = degree;
                while (span < control.Count - 1 && u >= knots[span + 1]) span++;
                var d = Enumerable.Range(0, degree + 1).Select(j =>
                {
                    var p = control[span - degree + j];
                    double w = weights[span - degree + j];
                    return (X: p.x * w, Y: p.y * w, Z: p.z * w, W: w);
                }).ToArray();
                for (int r = 1; r <= degree; r++)
                    for (int j = degree; j >= r; j--)
                    {
                        int i = span - degree + j;
                        double den = knots[i + degree - r + 1] - knots[i];
                        double alpha = den == 0 ? 0 : (u - knots[i]) / den;
                        d[j] = ((1 - alpha) * d[j - 1].X + alpha * d[j].X, (1 - alpha) * d[j - 1].Y + alpha * d[j].Y,
                            (1 - alpha) * d[j - 1].Z + alpha * d[j].Z, (1 - alpha) * d[j - 1].W + alpha * d[j].W);
                    }
                points.Add(new GeoPoint(d[degree].X / d[degree].W, d[degree].Y / d[degree].W, d[degree].Z / d[degree].W));
            }
            return points;
        }

        private SurfaceBase BuildSurface(StepInstance surface, double scale, bool sense)
        {
            switch (surface.Type)
            {
                case "PLANE":
                    var (o, x, _, z) = Axes(surface.Parameters[1], scale);
                    return new PlaneSurface(o, (sense ? 1 : -1) * z, x);
                case "CYLINDRICAL_SURFACE":
                    var (c, cx, _, cz) = Axes(surface.Parameters[1], scale);
                    return new CylindricalSurface(c, cz, cx, Num(surface.Parameters[2]) * scale);
                // Cones, spheres and tori come back as empty surfaces: their axis placement and
                // radii are never read here. CADability builds each of these surfaces from that
                // data.
                case "CONICAL_SURFACE": return new ConicalSurface();
                case "SPHERICAL_SURFACE": return new SphericalSurface();
                case "TOROIDAL_SURFACE": return new ToroidalSurface();
            }
            // A B-spline surface likewise keeps none of its control points, knots or weights in
            // this stub, whereas CADability builds a NURBS surface from them. Any other surface
            // type gives an UnknownSurface.
            return surface.Records.Any(r => r.Type.StartsWith("B_SPLINE_SURFACE", StringComparison.Ordinal))
                ? new BSplineSurface() : new UnknownSurface();
        }

        private Vertex VertexOf(object reference, double scale, Dictionary<int, Vertex> vertices)
        {
            var v = Get(reference);
            return vertices.TryGetValue(v.Id, out var known) ? known : vertices[v.Id] = new Vertex(Point(v.Parameters[1], scale));
        }

        // -- geometry ----------------------------------------------------------------------------

        private GeoPoint Point(object reference, double scale)
        {
            var c = (List<object>)Get(reference).Parameters[1];
            return new GeoPoint(Num(c[0]) * scale, Num(c[1]) * scale, c.Count > 2 ? Num(c[2]) * scale : 0);
        }

        private GeoVector Direction(object reference, GeoVector otherwise)
        {
            if (Get(reference) is not { } d) return otherwise;
            var c = (List<object>)d.Parameters[1];
            var v = new GeoVector(Num(c[0]), Num(c[1]), c.Count > 2 ? Num(c[2]) : 0);
            return 1 / v.Length * v;
        }

        /// <summary>An AXIS2_PLACEMENT_3D: its origin and axes, x made square to z and y = z × x.</summary>
        private (GeoPoint O, GeoVector X, GeoVector Y, GeoVector Z) Axes(object reference, double scale)
        {
            var a = Get(reference);
            var z = Direction(a.Parameters[2], new GeoVector(0, 0, 1));
            var x = Direction(a.Parameters[3], Math.Abs(z.x) < 0.9 ? new GeoVector(1, 0, 0) : new GeoVector(0, 1, 0));
            x = x + (-(x * z)) * z;
            if (x.Length < 1e-9) x = Math.Abs(z.x) < 0.9 ? new GeoVector(1, 0, 0) + (-z.x) * z : new GeoVector(0, 1, 0) + (-z.y) * z;
            x = 1 / x.Length * x;
            return (Point(a.Parameters[1], scale), x, z ^ x, z);
        }

        private ModOp Frame(object reference, double scale)
        {
            var (o, x, y, z) = Axes(reference, scale);
            return ModOp.FromFrame(o, x, y, z);
        }

        // -- access ------------------------------------------------------------------------------

        private StepInstance Get(object reference) =>
            reference is StepRef r && data.TryGetValue(r.Id, out var e) ? e : null;

        private IEnumerable<StepInstance> OfType(string type) => data.Values.Where(e => e.Type == type).OrderBy(e => e.Id);

        private static bool IsProductDefinition(StepInstance e) =>
            e.Type == "PRODUCT_DEFINITION" || e.Type?.StartsWith("PRODUCT_DEFINITION_WITH_", StringComparison.Ordinal) == true;

        /// <summary>PRODUCT.name, reached through the definition's formation.</summary>
        private string ProductName(StepInstance pd) => Get(Get(pd.Parameters[2])?.Parameters[2])?.Parameters[1] as string ?? "";

        private static double Num(object value) => value switch
        {
            double d => d,
            StepTyped t => Num(t.Parameters[0]),
            _ => throw new InvalidCastException("a number expected"),
        };

        private static bool Bool(object value) => value is StepEnum { Name: "T" or "TRUE" };

        private static void Add(Dictionary<int, List<int>> map, int key, int value)
        {
            if (!map.TryGetValue(key, out var list)) map[key] = list = new List<int>();
            list.Add(value);
        }
    }
}
