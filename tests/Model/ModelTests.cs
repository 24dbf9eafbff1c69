/*
 * The model's rules: congruence, flat faces, hidden subtrees, readers, placements, orienting
 * to a face, and the Inventor reader where Apprentice cannot run.
 */
using truNC.Inventor;
using truNC.Model;
using truNC.Tests.Helpers;
using Xunit;

namespace truNC.Tests.Model;

/// <summary>The model's own rules, on hand-built parts and on the STEP test plate.</summary>
public class ModelTests
{
	/// <summary>
	/// The origin shared by every hand-built part below.
	/// </summary>
	static readonly Vec3 O = new(0, 0, 0);

	/// <summary>
	/// Each given area becomes one face, all on the same plane, so two parts differ only in the
	/// numbers the test passes; the mesh is empty and the volume is fixed.
	/// </summary>
	static PartGeometry Part(double volume, double[] areas, params Vec3[] vertices) => new(
		() => new Brep(areas.Select(a => new BrepFace(new BrepPlane(O, new Vec3(0, 0, 1)), [], [], [], () => a)).ToList(), vertices),
		() => new DisplayMesh([], [], []), () => volume, () => O);

	[Fact]
	public void Congruence_rejects_at_each_step_of_its_chain()
	{
		// The kite differs from the square only in its last vertex, (0, 11) instead of (0, 10), so
		// counts, volume and areas can match while the distances between vertices do not.
		Vec3[] square = [O, new(10, 0, 0), new(10, 10, 0), new(0, 10, 0)];
		Vec3[] kite = [O, new(10, 0, 0), new(10, 10, 0), new(0, 11, 0)];
		var a = Part(100, [10, 20], square);

		Assert.True(Congruence.SameShape(null, null));
		Assert.False(Congruence.SameShape(a, null));
		// Face areas and vertices in another order and a volume off by 0.005 still count as the
		// same shape.
		Assert.True(Congruence.SameShape(a, Part(100.005, [20, 10], square.Reverse().ToArray())));
		// Each following check changes exactly one value from part a, so each step of the chain is
		// tested on its own.
		Assert.False(Congruence.SameShape(a, Part(100, [10, 20, 30], square)));      // face count
		Assert.False(Congruence.SameShape(a, Part(100, [10, 20], square[..3])));    // vertex count
		Assert.False(Congruence.SameShape(a, Part(101, [10, 20], square)));        // volume
		Assert.False(Congruence.SameShape(a, Part(100, [10, 20.1], square)));       // face areas
		Assert.False(Congruence.SameShape(a, Part(100, [10, 20], kite)));           // distances

		// Negating X keeps every distance between these five corners, so a mirror image has to be
		// rejected by something beyond distances.
		Vec3[] corner = [O, new(10, 0, 0), new(0, 20, 0), new(0, 0, 30), new(10, 20, 30)];
		Assert.False(Congruence.SameShape(Part(100, [10, 20], corner),
			Part(100, [10, 20], corner.Select(p => new Vec3(-p.X, p.Y, p.Z)).ToArray())));   // mirror image
	}

	[Fact]
	public void A_flat_face_contains_its_area_but_not_its_holes_and_knows_its_outside()
	{
		// The plate is 10 thick, so its top face is the flat face above z = 5 with a normal along
		// Z.
		var plate = ModelReaders.Read(StepFiles.Plate).Roots[0].Geometry!;
		int top = Enumerable.Range(0, plate.Brep.Faces.Count)
			.First(i => plate.Brep.Faces[i].Surface is BrepPlane p && p.Location.Z > 5 && Math.Abs(p.Normal.Z) > 0.9);
		var face = plate.Brep.Faces[top];

		Assert.True(FaceGeometry.Contains(face, new Vec3(100, 50, 10)));
		// (50, 50) is the centre of a Ø18 hole.
		Assert.False(FaceGeometry.Contains(face, new Vec3(50, 50, 10)));     // in a hole
		// The corner cut runs from (200, 80) to (180, 100), the line x + y = 280; at (195, 95) the
		// sum is 290, outside the plate.
		Assert.False(FaceGeometry.Contains(face, new Vec3(195, 95, 10)));    // in the cut-off corner
		Assert.False(FaceGeometry.Contains(face, new Vec3(100, 50, 9)));     // off the plane
		Assert.Equal(new Vec3(0, 0, 1), FaceGeometry.OutwardNormal(plate, top));
		// The prism writes the two ends, then the profile sides, then the hole walls, so the last
		// face is a cylindrical hole wall.
		Assert.Null(FaceGeometry.OutwardNormal(plate, plate.Brep.Faces.Count - 1));   // a hole wall is not flat
		Assert.Equal(top, truNC.Export.ExportFaces.FaceAt(plate.Brep, new Vec3(100, 50, 10)));
	}

	[Fact]
	public void Hidden_subtrees_are_reported_topmost_and_removed_by_Without()
	{
		var bolt = AssemblyNode.Part("Bolt");
		var nut = AssemblyNode.Part("Nut", hiddenInFile: true);
		var frame = AssemblyNode.Assembly("Frame", [bolt, nut]);
		var cover = AssemblyNode.Assembly("Cover", [AssemblyNode.Part("Lid", hiddenInFile: true)], hiddenInFile: true);
		var one = new CadModel("a.stp", [AssemblyNode.Assembly("Top", [frame, cover])], 0);
		var two = new CadModel("a.stp", [frame, AssemblyNode.Assembly("Other", [AssemblyNode.Part("Hidden", hiddenInFile: true)])], 0);

		// Cover is hidden itself, so its hidden Lid is not listed again; paths join names with " >
		// ".
		Assert.Equal(["Frame > Nut", "Cover"], HiddenInFile.Topmost(one).Select(t => t.Path));
		Assert.Equal(["Frame > Nut", "Other > Hidden"], HiddenInFile.Topmost(two).Select(t => t.Path));
		// Dropping the hidden nodes leaves Top with only Frame, and Frame with only the Bolt
		// instance.
		var kept = HiddenInFile.Without(one)!;
		Assert.Same(bolt, kept.Roots[0].Children[0].Children.Single());
		Assert.Equal(["Frame"], kept.Roots[0].Children.Select(c => c.Name));
		// When the only root is hidden, nothing is left and Without gives null.
		Assert.Null(HiddenInFile.Without(new CadModel("b.stp", [cover], 0)));
	}

	[Fact]
	public void Readers_are_chosen_by_extension()
	{
		Assert.Equal("All CAD files truNC opens (*.stp;*.step;*.ipt;*.iam)|*.stp;*.step;*.ipt;*.iam|STEP files (*.stp;*.step)|*.stp;*.step|" +
			"Inventor files (*.ipt;*.iam)|*.ipt;*.iam|All files (*.*)|*.*", ModelReaders.FileDialogFilter);
		// The extension is matched regardless of case.
		Assert.IsType<truNC.Step.StepModelReader>(ModelReaders.For("A.STEP"));
		var unknown = Assert.Throws<UnsupportedFileTypeException>(() => ModelReaders.Read("frame.dwg"));
		Assert.Equal("truNC cannot open '.dwg' files. It opens: .stp, .step, .ipt, .iam.", unknown.Message);
	}

	[Fact]
	public void An_Inventor_file_says_why_Apprentice_cannot_open_it_here()
	{
		var problem = ApprenticeAvailability.Problem();

		Assert.NotNull(problem);
		// The read of an Inventor file fails with exactly the text Problem() reports.
		Assert.Equal(problem, Assert.Throws<InventorReadException>(() => ModelReaders.Read("bracket.ipt")).Message);
	}

	/// <summary>An Inventor transformation matrix: rotation rows and a translation in cm.</summary>
	public sealed class Matrix(double[,] cells)
	{
		/// <summary>
		/// Cells are one-based, so Cell(1, 1) is cells[0, 0].
		/// </summary>
		public double Cell(int i, int j) => cells[i - 1, j - 1];
	}

	[Fact]
	public void Placements_compose_down_the_chain_and_a_mirror_turns_arcs_back()
	{
		// The scale 10 turns cm into mm: the parent shifts x by 10 cm = 100 mm, and the child
		// turns 90° about Z and shifts y by 0.5 cm = 5 mm.
		var parent = Placement.FromInventor(new Matrix(new double[,] { { 1, 0, 0, 10 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 } }), 10);
		var child = Placement.FromInventor(new Matrix(new double[,] { { 0, -1, 0, 0 }, { 1, 0, 0, 0.5 }, { 0, 0, 1, 0 } }), 10);
		var mirror = Placement.FromInventor(new Matrix(new double[,] { { -1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 } }), 10);

		// The child comes first: (10, 0, 0) turns to (0, 10, 0), shifts to (0, 15, 0), then the
		// parent moves it to (100, 15, 0).
		Assert.Equal(new Vec3(100, 15, 0), parent.Then(child).Point(new Vec3(10, 0, 0)));
		Assert.Same(child, Placement.Identity.Then(child));
		// A quarter arc about Z, counter-clockwise from (1, 0, 0) to (0, 1, 0).
		var arc = new BrepCircle(O, 1, new Vec3(0, 0, 1), true, Math.PI / 2, new Vec3(1, 0, 0), new Vec3(0, 1, 0), Math.PI / 2,
			t => new Vec3(Math.Cos(t * Math.PI / 2), Math.Sin(t * Math.PI / 2), 0));
		var face = new BrepFace(new BrepPlane(O, new Vec3(0, 0, 1)), [arc], [], [], () => 1);
		// Mirroring in x sends the start to (-1, 0, 0) and reverses the direction of turning, so
		// the sweep becomes -π/2.
		var mirrored = (BrepCircle)mirror.Apply(new Brep([face], [])).Faces[0].Outline[0];
		Assert.Equal(-Math.PI / 2, mirrored.Sweep);
		Assert.Equal(new Vec3(-1, 0, 0), mirrored.Start);
	}

	[Fact]
	public void Orient_to_face_puts_the_clicked_face_down_on_the_ground()
	{
		// The clicked face has normal +X through (10, 3, 5); its normal has to end up pointing
		// down, along -Z.
		var side = Orientation.ToGround(new Vec3(1, 0, 0), new Vec3(10, 3, 5));
		// The normal (0, 0, 2) is not of unit length.
		var top = Orientation.ToGround(new Vec3(0, 0, 2), new Vec3(0, 0, 7));

		Assert.True((side.Turn(new Vec3(1, 0, 0)) - new Vec3(0, 0, -1)).Length < 1e-12);
		Assert.Equal(0, side.Apply(new Vec3(10, 3, 5)).Z, 12);
		// (10, 50, -20) lies on the same plane x = 10, so it lands at z = 0 as well.
		Assert.Equal(0, side.Apply(new Vec3(10, 50, -20)).Z, 12);    // the whole face lies on the ground
		Assert.Equal(new Vec3(0, 0, -1), top.Turn(new Vec3(0, 0, 1)));
		Assert.Equal(0, top.Apply(new Vec3(4, 4, 7)).Z, 12);
	}
}
