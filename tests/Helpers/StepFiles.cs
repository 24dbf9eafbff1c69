/*
 * Writes the STEP test files (ISO 10303-21, AP214 style) into a folder: a plate with two round
 * through-holes, a timber beam with a round drilling (and the same beam placed at negative x and
 * sloped), an I-section member with root fillets and two holes, an assembly of two plate copies
 * (the second turned about Z and hidden), the beam and a sub-assembly holding one plate turned
 * about X and hidden, a plain board, the plate in inches, and a text file that is not STEP.
 * Solids are prisms of a 2D profile, with holes along the prism and holes across it between two
 * of its side faces.
 */
using System.Globalization;
using System.Text;
using truNC.Model;

namespace truNC.Tests.Helpers;

public static class StepFiles
{
	static readonly Vec3 X = new(1, 0, 0), Y = new(0, 1, 0), Z = new(0, 0, 1);
	public static string Folder { get; } = Write();

	public static string Plate => Path.Combine(Folder, "plate.stp");
	public static string Beam => Path.Combine(Folder, "beam.stp");
	public static string Rafter => Path.Combine(Folder, "rafter.stp");
	public static string Member => Path.Combine(Folder, "member.step");
	public static string Board => Path.Combine(Folder, "board.stp");
	public static string Assembly => Path.Combine(Folder, "assembly.stp");
	public static string InchPlate => Path.Combine(Folder, "plate-inch.stp");
	public static string Broken => Path.Combine(Folder, "broken.stp");

	static string Write()
	{
		var folder = Path.Combine(Path.GetTempPath(), "truNC-step-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		void Save(string name, Action<StepWriter> fill, double scale = 1)
		{
			var w = new StepWriter(scale);
			fill(w);
			File.WriteAllText(Path.Combine(folder, name), w.Text());
		}
		Save("plate.stp", w => w.Part("PLATE", "Base plate", PlateSolid));
		Save("plate-inch.stp", w => w.Part("PLATE", "", PlateSolid), 25.4);
		Save("beam.stp", w => w.Part("BEAM", "", w => BeamSolid(w, new Vec3(0, 0, 0), X)));
		// The beam at x = -500, sloped 30° up along its length.
		Save("rafter.stp", w => w.Part("RAFTER", "", w => BeamSolid(w, new Vec3(-500, 0, 0), new Vec3(Math.Sqrt(3) / 2, 0, 0.5))));
		Save("member.step", w => w.Part("IPE200", "", MemberSolid));
		Save("board.stp", w => w.Part("BOARD", "", w => w.Prism("BOARD", Rectangle(1000, 200), new Vec3(0, 0, 0), X, Y, 20, [], [], seamHoles: false)));
		Save("assembly.stp", w =>
		{
			var plate = w.Part("PLATE", "Base plate", PlateSolid);
			var beam = w.Part("BEAM", "", w => BeamSolid(w, new Vec3(0, 0, 0), X));
			w.Material(beam, "C24");
			var asm = w.Assembly("ASM");
			w.Place(asm, plate, new Vec3(0, 0, 0), X);
			// Turned a quarter about Z, with the rounding noise CAD systems write (cos 90° = 6e-17).
			var hidden = w.Place(asm, plate, new Vec3(500, 300, 0), new Vec3(Math.Cos(Math.PI / 2), Math.Sin(Math.PI / 2), 0));
			w.Place(asm, beam, new Vec3(0, 500, 0), X);
			w.Hide(plate, hidden);
			// An assembly of one part: a plate turned half a turn about X, hidden in the file.
			var cap = w.Assembly("CAP");
			var capPlate = w.Place(cap, plate, new Vec3(0, 0, 10), X, new Vec3(0, Math.Sin(Math.PI), Math.Cos(Math.PI)));
			w.Hide(plate, w.Place(asm, cap, new Vec3(0, -300, 0), X), capPlate);
		});
		File.WriteAllText(Path.Combine(folder, "broken.stp"), "This is a text file, not a STEP file.\n");
		return folder;
	}

	/// <summary>200 × 100 × 10 with one corner cut off 20 × 20, holes Ø18 at (50, 50) and (150, 50).</summary>
	static int PlateSolid(StepWriter w) => w.Prism("PLATE", [(0, 0, null), (200, 0, null), (200, 80, null), (180, 100, null), (0, 100, null)],
		new Vec3(0, 0, 0), X, Y, 10,
		[(50, 50, 9), (150, 50, 9)], [], seamHoles: true);

	/// <summary>2000 long along <paramref name="x"/>, 80 wide, 120 high, drilled Ø16 through its height 500 along, 40 across.</summary>
	static int BeamSolid(StepWriter w, Vec3 at, Vec3 x) => w.Prism("BEAM", Rectangle(2000, 80), at, x, Y, 120,
		[(500, 40, 8)], [], seamHoles: false);

	/// <summary>
	/// An IPE-like member 3000 long along X: h 200, b 100, web 5.6, flanges 8.5, root radius 12,
	/// with a Ø22 hole through the web at x 500, height 100, and a Ø14 hole through the upper
	/// flange at x 800, 25 from the flange's edge.
	/// </summary>
	static int MemberSolid(StepWriter w)
	{
		double b = 50, h = 200, tw = 2.8, tf = 8.5, r = 12;
		var profile = new List<(double U, double V, (double U, double V)? Centre)>
		{
			(-b, 0, null), (b, 0, null), (b, tf, null), (tw + r, tf, (tw + r, tf + r)),
			(tw, tf + r, null), (tw, h - tf - r, (tw + r, h - tf - r)), (tw + r, h - tf, null), (b, h - tf, null),
			(b, h, null), (-b, h, null), (-b, h - tf, null), (-tw - r, h - tf, (-tw - r, h - tf - r)),
			(-tw, h - tf - r, null), (-tw, tf + r, (-tw - r, tf + r)), (-tw - r, tf, null), (-b, tf, null),
		};
		// The profile lies in the (Y, Z) plane and runs along X.
		return w.Prism("IPE200", profile, new Vec3(0, 0, 0), Y, Z, 3000, [],
			[(4, 12, new Vec3(500, 0, 100), Y, 11), (8, 6, new Vec3(800, 25, 200), Z, 7)], seamHoles: true);
	}

	static List<(double U, double V, (double U, double V)? Centre)> Rectangle(double u, double v) =>
		[(0, 0, null), (u, 0, null), (u, v, null), (0, v, null)];

	/// <summary>Builds the text of one STEP file; lengths are given in mm and written in the file's unit.</summary>
	public sealed class StepWriter(double mmPerUnit)
	{
		readonly StringBuilder _data = new();
		readonly Dictionary<string, int> _vertices = [], _edges = [];
		int _next = 1, _context, _applicationContext;
		readonly Dictionary<int, (int Pd, int Sr, int Origin, int Brep)> _parts = [];
		readonly Dictionary<int, int> _rrOfNauo = [];

		public int Add(string entity)
		{
			_data.Append('#').Append(_next).Append('=').Append(entity).Append(";\n");
			return _next++;
		}

		static string N(double v)
		{
			var s = v.ToString("R", CultureInfo.InvariantCulture);
			return s.Contains('.') || s.Contains('E') ? s : s + ".";
		}

		int Point(Vec3 p) => Add($"CARTESIAN_POINT('',({N(p.X / mmPerUnit)},{N(p.Y / mmPerUnit)},{N(p.Z / mmPerUnit)}))");
		int Direction(Vec3 d) => Add($"DIRECTION('',({N(d.X)},{N(d.Y)},{N(d.Z)}))");
		int Axes(Vec3 o, Vec3 z, Vec3 x) => Add($"AXIS2_PLACEMENT_3D('',#{Point(o)},#{Direction(z)},#{Direction(x)})");

		int Context()
		{
			if (_context != 0) return _context;
			_applicationContext = Add("APPLICATION_CONTEXT('automotive design')");
			int length;
			if (mmPerUnit == 1) length = Add("(LENGTH_UNIT() NAMED_UNIT(*) SI_UNIT(.MILLI.,.METRE.))");
			else
			{
				var mm = Add("(LENGTH_UNIT() NAMED_UNIT(*) SI_UNIT(.MILLI.,.METRE.))");
				var measure = Add($"LENGTH_MEASURE_WITH_UNIT(LENGTH_MEASURE({N(mmPerUnit)}),#{mm})");
				var dimensions = Add("DIMENSIONAL_EXPONENTS(1.,0.,0.,0.,0.,0.,0.)");
				length = Add($"(CONVERSION_BASED_UNIT('INCH',#{measure}) LENGTH_UNIT() NAMED_UNIT(#{dimensions}))");
			}
			var angle = Add("(NAMED_UNIT(*) PLANE_ANGLE_UNIT() SI_UNIT($,.RADIAN.))");
			var uncertainty = Add($"UNCERTAINTY_MEASURE_WITH_UNIT(LENGTH_MEASURE(1.E-07),#{length},'distance_accuracy_value','')");
			return _context = Add($"(GEOMETRIC_REPRESENTATION_CONTEXT(3) GLOBAL_UNCERTAINTY_ASSIGNED_CONTEXT((#{uncertainty})) " +
				$"GLOBAL_UNIT_ASSIGNED_CONTEXT((#{length},#{angle})) REPRESENTATION_CONTEXT('',''))");
		}

		/// <summary>A product with its shape: a shape representation joined to a B-rep representation.</summary>
		public int Part(string name, string description, Func<StepWriter, int> solid)
		{
			var pd = Product(name, description, out var pds);
			var origin = Axes(new Vec3(0, 0, 0), Z, X);
			var sr = Add($"SHAPE_REPRESENTATION('',(#{origin}),#{Context()})");
			Add($"SHAPE_DEFINITION_REPRESENTATION(#{pds},#{sr})");
			var brep = solid(this);
			var absr = Add($"ADVANCED_BREP_SHAPE_REPRESENTATION('',(#{Axes(new Vec3(0, 0, 0), Z, X)},#{brep}),#{Context()})");
			Add($"SHAPE_REPRESENTATION_RELATIONSHIP('','',#{sr},#{absr})");
			_parts[pd] = (pd, sr, origin, brep);
			return pd;
		}

		int Product(string name, string description, out int pds)
		{
			Context();
			var productContext = Add($"PRODUCT_CONTEXT('',#{_applicationContext},'mechanical')");
			var product = Add($"PRODUCT('{name}','{name}','{description}',(#{productContext}))");
			var formation = Add($"PRODUCT_DEFINITION_FORMATION('','',#{product})");
			var definitionContext = Add($"PRODUCT_DEFINITION_CONTEXT('part definition',#{_applicationContext},'design')");
			var pd = Add($"PRODUCT_DEFINITION('design','',#{formation},#{definitionContext})");
			pds = Add($"PRODUCT_DEFINITION_SHAPE('','',#{pd})");
			return pd;
		}

		public int Assembly(string name)
		{
			var pd = Product(name, "", out var pds);
			var origin = Axes(new Vec3(0, 0, 0), Z, X);
			_parts[pd] = (pd, 0, origin, 0);
			_assemblyPds[pd] = pds;
			return pd;
		}
		readonly Dictionary<int, int> _assemblyPds = [];
		readonly Dictionary<int, List<int>> _assemblyItems = [];

		/// <summary>Places a part or an assembly in an assembly, its axes turned to <paramref name="x"/> and <paramref name="z"/> (Z when not given).</summary>
		public int Place(int assembly, int part, Vec3 at, Vec3 x, Vec3? z = null)
		{
			var placement = Axes(at, z ?? Z, x);
			if (!_assemblyItems.TryGetValue(assembly, out var items)) _assemblyItems[assembly] = items = [_parts[assembly].Origin];
			items.Add(placement);
			var nauo = Add($"NEXT_ASSEMBLY_USAGE_OCCURRENCE('{_next}','','',#{assembly},#{part},$)");
			var pds = Add($"PRODUCT_DEFINITION_SHAPE('','',#{nauo})");
			var idt = Add($"ITEM_DEFINED_TRANSFORMATION('','',#{_parts[part].Origin},#{placement})");
			// An assembly's own representation is written last, so it is referenced ahead here.
			var rr = Add($"(REPRESENTATION_RELATIONSHIP('','',#{(_assemblyPds.ContainsKey(part) ? "ASM" + part : _parts[part].Sr)},#ASM{assembly}) " +
				$"REPRESENTATION_RELATIONSHIP_WITH_TRANSFORMATION(#{idt}) SHAPE_REPRESENTATION_RELATIONSHIP())");
			Add($"CONTEXT_DEPENDENT_SHAPE_REPRESENTATION(#{rr},#{pds})");
			_rrOfNauo[nauo] = rr;
			return nauo;
		}

		/// <summary>
		/// Hides a part reached through the occurrences of <paramref name="route"/>, from the top, the
		/// way CAD systems write it: an INVISIBILITY of an over-riding styled item.
		/// </summary>
		public void Hide(int part, params int[] route)
		{
			var style = Add("PRESENTATION_STYLE_ASSIGNMENT(())");
			var styled = Add($"STYLED_ITEM('',(#{style}),#{_parts[part].Brep})");
			var over = Add($"CONTEXT_DEPENDENT_OVER_RIDING_STYLED_ITEM('',(#{style}),#{_parts[part].Brep},#{styled},({string.Join(",", route.Select(n => "#" + _rrOfNauo[n]))}))");
			Add($"INVISIBILITY((#{over}))");
		}

		public void Material(int pd, string material)
		{
			var property = Add($"PROPERTY_DEFINITION('material property','material name',#{pd})");
			var item = Add($"DESCRIPTIVE_REPRESENTATION_ITEM('{material}','{material}')");
			var representation = Add($"REPRESENTATION('material name',(#{item}),#{Context()})");
			Add($"PROPERTY_DEFINITION_REPRESENTATION(#{property},#{representation})");
		}

		public string Text()
		{
			foreach (var (assembly, items) in _assemblyItems)
			{
				var sr = Add($"SHAPE_REPRESENTATION('',({string.Join(",", items.Select(i => "#" + i))}),#{Context()})");
				Add($"SHAPE_DEFINITION_REPRESENTATION(#{_assemblyPds[assembly]},#{sr})");
				_data.Replace($"#ASM{assembly})", $"#{sr})").Replace($"#ASM{assembly},", $"#{sr},");
			}
			return "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('truNC test'),'2;1');\n" +
				"FILE_NAME('test.stp','2026-01-01T00:00:00',(''),(''),'','','');\nFILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\nENDSEC;\n" +
				"DATA;\n" + _data + "ENDSEC;\nEND-ISO-10303-21;\n";
		}

		// -- topology --------------------------------------------------------------------------

		int Vertex(Vec3 p)
		{
			var key = Key(p);
			return _vertices.TryGetValue(key, out var v) ? v : _vertices[key] = Add($"VERTEX_POINT('',#{Point(p)})");
		}

		static string Key(params Vec3[] points) =>
			string.Join("|", points.Select(p => $"{Math.Round(p.X, 6)},{Math.Round(p.Y, 6)},{Math.Round(p.Z, 6)}"));

		/// <summary>An oriented edge from p to q, the same edge curve for both faces that meet there.</summary>
		string Edge(Vec3 p, Vec3 q, Func<string> curve, string kind)
		{
			if (_edges.TryGetValue(kind + Key(q, p), out var back)) return $"ORIENTED_EDGE('',*,*,#{back},.F.)";
			if (!_edges.TryGetValue(kind + Key(p, q), out var edge))
				_edges[kind + Key(p, q)] = edge = Add(curve().Replace("$V1", "#" + Vertex(p)).Replace("$V2", "#" + Vertex(q)));
			return $"ORIENTED_EDGE('',*,*,#{edge},.T.)";
		}

		string Line(Vec3 p, Vec3 q) => Edge(p, q, () =>
		{
			var d = q - p;
			var line = Add($"LINE('',#{Point(p)},#{Add($"VECTOR('',#{Direction(1 / d.Length * d)},{N(d.Length / mmPerUnit)})")})");
			return $"EDGE_CURVE('',$V1,$V2,#{line},.T.)";
		}, "L");

		/// <summary>An arc about <paramref name="axis"/> through centre c, counter-clockwise from p to q when ccw.</summary>
		string Arc(Vec3 c, Vec3 axis, Vec3 p, Vec3 q, bool ccw) => Edge(p, q, () =>
		{
			var circle = Add($"CIRCLE('',#{Axes(c, axis, 1 / (p - c).Length * (p - c))},{N((p - c).Length / mmPerUnit)})");
			return $"EDGE_CURVE('',$V1,$V2,#{circle},{(ccw ? ".T." : ".F.")})";
		}, "A" + Key(c));

		/// <summary>A full circle starting and ending at its seam point.</summary>
		string Circle(Vec3 c, Vec3 axis, double r, Vec3 seamDirection) =>
			Arc(c, axis, c + r * seamDirection, c + r * seamDirection, true);

		string Loop(IEnumerable<string> edges) => $"#{Add($"EDGE_LOOP('',({string.Join(",", edges.Select(e => "#" + Add(e)))}))")}";

		int Face(string surface, bool sense, List<IEnumerable<string>> loops) =>
			Add($"ADVANCED_FACE('',({string.Join(",", loops.Select((l, i) => "#" + Add($"{(i == 0 ? "FACE_OUTER_BOUND" : "FACE_BOUND")}('',{Loop(l)},.T.)")))}),#{Add(surface)},{(sense ? ".T." : ".F.")})");

		string Plane(Vec3 o, Vec3 normal, Vec3 x) => $"PLANE('',#{Axes(o, normal, x)})";
		string Cylinder(Vec3 o, Vec3 axis, Vec3 x, double r) => $"CYLINDRICAL_SURFACE('',#{Axes(o, axis, x)},{N(r / mmPerUnit)})";

		/// <summary>The wall of a round hole from centre a to centre b: one loop with a seam, or two circles.</summary>
		int HoleWall(Vec3 a, Vec3 b, double r, Vec3 seam, bool withSeam)
		{
			var axis = 1 / (b - a).Length * (b - a);
			List<IEnumerable<string>> loops = withSeam
				? [new[] { Circle(a, axis, r, seam), Line(a + r * seam, b + r * seam), Flip(Circle(b, axis, r, seam)), Line(b + r * seam, a + r * seam) }]
				: [new[] { Circle(a, axis, r, seam) }, new[] { Circle(b, axis, r, seam) }];
			return Face(Cylinder(a, axis, seam, r), false, loops);
		}

		/// <summary>
		/// A prism: the profile (counter-clockwise, each point with the centre of the arc that
		/// leads to the next one, if any) in the plane through o spanned by u and v, swept depth
		/// along u × v. End holes (u, v, radius) run along the prism; side holes run along an
		/// axis through a point, between the side faces of two profile segments.
		/// </summary>
		public int Prism(string name, List<(double U, double V, (double U, double V)? Centre)> profile, Vec3 o, Vec3 u, Vec3 v,
			double depth, List<(double U, double V, double R)> endHoles,
			List<(int A, int B, Vec3 Through, Vec3 Axis, double R)> sideHoles, bool seamHoles)
		{
			var w = u ^ v;
			Vec3 At(double pu, double pv, double h) => o + pu * u + pv * v + h * w;
			var faces = new List<int>();
			int n = profile.Count;
			string Segment(int i, double h)
			{
				var (pu, pv, centre) = profile[i];
				var (qu, qv, _) = profile[(i + 1) % n];
				if (centre is not { } c) return Line(At(pu, pv, h), At(qu, qv, h));
				return Arc(At(c.U, c.V, h), w, At(pu, pv, h), At(qu, qv, h), IsCcw(i));
			}
			foreach (var (h, normal) in new[] { (0.0, -1.0 * w), (depth, w) })
			{
				var loops = new List<IEnumerable<string>> { Enumerable.Range(0, n).Select(i => Segment(i, h)).ToList() };
				loops.AddRange(endHoles.Select(e => (IEnumerable<string>)[Circle(At(e.U, e.V, h), w, e.R, u)]));
				faces.Add(Face(Plane(At(0, 0, h), normal, u), true, loops));
			}
			for (int i = 0; i < n; i++)
			{
				var (pu, pv, centre) = profile[i];
				var (qu, qv, _) = profile[(i + 1) % n];
				var p = At(pu, pv, 0);
				var t = At(qu, qv, 0) - p;
				var loops = new List<IEnumerable<string>>
				{
					new[] { Segment(i, 0), Line(At(qu, qv, 0), At(qu, qv, depth)), Segment(i, depth), Line(At(pu, pv, depth), p) }
						.Select((e, k) => k == 2 ? Flip(e) : e).ToList(),
				};
				var outward = 1 / t.Length * (t ^ w);
				foreach (var hole in sideHoles.Where(s => s.A == i || s.B == i))
					loops.Add([Circle(Hit(hole, p, outward), hole.Axis, hole.R, w)]);
				if (centre is { } c)
				{
					var axis = At(c.U, c.V, 0);
					faces.Add(Face(Cylinder(axis, w, 1 / (p - axis).Length * (p - axis), (p - axis).Length), IsCcw(i), loops));
				}
				else faces.Add(Face(Plane(p, outward, 1 / t.Length * t), true, loops));
			}
			foreach (var e in endHoles)
				faces.Add(HoleWall(At(e.U, e.V, depth), At(e.U, e.V, 0), e.R, u, seamHoles));
			foreach (var s in sideHoles)
			{
				Vec3 Start(int k) => At(profile[k].U, profile[k].V, 0);
				Vec3 Out(int k) { var d = Start((k + 1) % n) - Start(k); return 1 / d.Length * (d ^ w); }
				faces.Add(HoleWall(Hit(s, Start(s.A), Out(s.A)), Hit(s, Start(s.B), Out(s.B)), s.R, w, seamHoles));
			}
			var shell = Add($"CLOSED_SHELL('',({string.Join(",", faces.Select(f => "#" + f))}))");
			return Add($"MANIFOLD_SOLID_BREP('{name}',#{shell})");

			bool IsCcw(int i)
			{
				var (pu, pv, c) = profile[i];
				var (qu, qv, _) = profile[(i + 1) % n];
				return (pu - c!.Value.U) * (qv - c.Value.V) - (pv - c.Value.V) * (qu - c.Value.U) > 0;
			}
		}

		/// <summary>Where a side hole's axis meets the plane through p with normal.</summary>
		static Vec3 Hit((int A, int B, Vec3 Through, Vec3 Axis, double R) hole, Vec3 p, Vec3 normal) =>
			hole.Through + Vec3.Dot(p - hole.Through, normal) / Vec3.Dot(hole.Axis, normal) * hole.Axis;

		/// <summary>The same oriented edge, run the other way.</summary>
		static string Flip(string orientedEdge) =>
			orientedEdge.EndsWith(".T.)") ? orientedEdge[..^4] + ".F.)" : orientedEdge[..^4] + ".T.)";
	}
}
