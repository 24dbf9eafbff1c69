/*
 * Opening the STEP test files: the assembly tree with its hidden routes, turned copies, materials
 * and descriptions, the recognized part kinds, arcs and the closed mesh, inch files and a broken file.
 */
using truNC.Export.Btl;
using truNC.Export.Dxf;
using truNC.Export.Nc1;
using truNC.Model;
using truNC.Step;
using truNC.Tests.Helpers;
using Xunit;

namespace truNC.Tests.Step;

/// <summary>Opening STEP files as the program does, through ModelReaders.Read.</summary>
public class StepReaderTests
{
	static IEnumerable<Vec3> Points(AssemblyNode n) => n.Geometry!.Brep.Vertices;

	[Fact]
	public void The_assembly_opens_with_its_tree_hidden_copy_materials_and_descriptions()
	{
		var model = ModelReaders.Read(StepFiles.Assembly);

		var root = Assert.Single(model.Roots);
		Assert.Equal(("ASM", NodeKind.Assembly), (root.Name, root.Kind));
		Assert.Equal(["PLATE", "PLATE", "BEAM", "CAP"], root.Children.Select(c => c.Name));
		Assert.Equal([false, true, false, false], root.Children.Select(c => c.HiddenInFile));
		// CAP holds one part: it keeps its level, and the route CAP > PLATE the file hides finds it.
		var cap = root.Children[3];
		Assert.Equal(("CAP", NodeKind.Assembly, "PLATE"), (cap.Name, cap.Kind, Assert.Single(cap.Children).Name));
		Assert.Equal([(root.Children[1], "PLATE"), (cap.Children[0], "CAP > PLATE")], HiddenInFile.Topmost(model));
		Assert.Equal("millimetre", model.LengthUnit);
		Assert.Equal("C24", PartProperties.MaterialOf("BEAM", model));
		Assert.Equal("Not in file", PartProperties.MaterialOf("PLATE", model));
		Assert.Equal("Base plate", PartProperties.DescriptionOf("PLATE", model));
		Assert.Null(PartProperties.DescriptionOf("BEAM", model));

		// Faces and vertices: the plate has 2 broad faces, 5 sides and 2 hole walls; each hole adds a seam vertex per side.
		var (plate, copy, beam) = (root.Children[0], root.Children[1], root.Children[2]);
		Assert.Equal((9, 14), (plate.Geometry!.Brep.Faces.Count, plate.Geometry.Brep.Vertices.Count));
		Assert.Equal((7, 10), (beam.Geometry!.Brep.Faces.Count, beam.Geometry.Brep.Vertices.Count));
		Assert.False(Congruence.SameShape(plate.Geometry, beam.Geometry));
		// The copy turned a quarter about Z and moved to (500, 300) has the plate's corner (200, 0) at (500, 500); the
		// one turned half about X and moved to (0, -300, 10) has it at (200, -300, 10). Each face keeps its area.
		Assert.Contains(Points(copy), p => (p - new Vec3(500, 500, 0)).Length < 1e-9);
		Assert.Contains(Points(cap.Children[0]), p => (p - new Vec3(200, -300, 10)).Length < 1e-9);
		static IEnumerable<double> Areas(AssemblyNode n) => n.Geometry!.Brep.Faces.Select(f => Math.Round(f.Area, 6));
		Assert.All([copy, cap.Children[0]], c =>
		{
			Assert.True(Congruence.SameShape(plate.Geometry, c.Geometry));
			Assert.Equal(Areas(plate), Areas(c));
		});
		Assert.Contains(Points(beam), p => (p - new Vec3(2000, 580, 120)).Length < 1e-9);
	}

	[Fact]
	public void Each_test_part_is_recognized_as_the_kind_it_is()
	{
		var plate = ModelReaders.Read(StepFiles.Plate).Roots[0].Geometry!;
		var beam = ModelReaders.Read(StepFiles.Beam).Roots[0].Geometry!;
		var member = ModelReaders.Read(StepFiles.Member).Roots[0].Geometry!;

		var profile = PlateRecognizer.Recognize(plate.Brep).Profile!;
		Assert.Equal(10, profile.Thickness, 6);
		Assert.Equal(5, profile.Outline.Count);
		Assert.All(profile.Holes, h => Assert.Equal(9, Assert.IsType<ProfileCircle>(Assert.Single(h)).R, 6));
		Assert.False(PlateRecognizer.Recognize(beam.Brep).IsPlate);

		var timber = TimberRecognizer.Recognize(beam.Brep);
		Assert.True(timber.IsMember, timber.Reason);
		Assert.False(TimberRecognizer.Recognize(member.Brep).IsMember);

		var i = MemberRecognizer.Recognize(member.Brep).Member!;
		Assert.Equal((3000, 200, 100, 8.5, 5.6, 12), (i.Length, Math.Round(i.Height, 6), Math.Round(i.FlangeWidth, 6),
			Math.Round(i.FlangeThickness, 6), Math.Round(i.WebThickness, 6), Math.Round(i.Radius, 6)));
		Assert.Equal(['o', 'v'], i.Holes.Select(h => h.Face));
		Assert.False(MemberRecognizer.Recognize(plate.Brep).IsMember);
	}

	[Fact]
	public void Arcs_follow_their_edge_and_the_mesh_is_closed()
	{
		var member = ModelReaders.Read(StepFiles.Member).Roots[0].Geometry!;

		// The root fillets are arcs written against their circle's sense: each must be the quarter between its ends.
		var arcs = member.Brep.Faces.SelectMany(f => f.Outline).OfType<BrepCircle>().Where(c => c.IsArc).ToList();
		Assert.Equal(8, arcs.Count / 2);
		Assert.All(arcs, a =>
		{
			Assert.Equal(Math.PI / 2, Math.Abs(a.Sweep), 9);
			Assert.True((a.PointAt(0) - a.Start).Length < 1e-9 && (a.PointAt(1) - a.End).Length < 1e-9);
			Assert.Equal(12, (a.PointAt(0.5) - a.Center).Length, 9);
		});
		// Every flat face finds its outward side by counting crossings with the whole mesh: the side the file says.
		var faces = member.Brep.Faces;
		for (int k = 0; k < faces.Count; k++)
			if (faces[k].Surface is BrepPlane plane)
				Assert.Equal(plane.Normal, FaceGeometry.OutwardNormal(member, k));
		var volume = 3000 * (2 * 100 * 8.5 + 183 * 5.6 + (4 - Math.PI) * 144) - Math.PI * 121 * 5.6 - Math.PI * 49 * 8.5;
		Assert.Equal(volume, member.Volume, volume * 2e-3);
	}

	[Fact]
	public void An_inch_file_is_read_in_millimetres_and_a_broken_file_is_refused()
	{
		var inch = ModelReaders.Read(StepFiles.InchPlate);
		var mm = ModelReaders.Read(StepFiles.Plate);

		Assert.Equal("inch", inch.LengthUnit);
		Assert.Equal(200, Points(inch.Roots[0]).Max(p => p.X), 9);
		Assert.Equal(mm.Roots[0].Geometry!.Volume, inch.Roots[0].Geometry!.Volume, 6);
		var broken = Assert.Throws<StepReadException>(() => ModelReaders.Read(StepFiles.Broken));
		Assert.StartsWith("Not a readable STEP file (SyntaxError", broken.Message);
	}
}
