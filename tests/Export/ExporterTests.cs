/*
 * The quick exports of single test parts, read back from the files: the plate to DXF, the I member
 * to .nc1, the beam to BTL 10.6 and BTLx.
 */
using truNC.Export;
using truNC.Export.Btl;
using truNC.Export.Dxf;
using truNC.Export.Nc1;
using truNC.Model;
using truNC.Tests.Helpers;
using Xunit;

namespace truNC.Tests.Export;

/// <summary>The quick exports as MainWindow runs them: Plan, then Write into a folder, then read the file back.</summary>
public class ExporterTests
{
	/// <summary>
	/// Reads a test file and makes an export part from its first root node, named after that node
	/// unless a name is passed, with 1 as its third argument; the model comes back too because the
	/// exporters' Plan and Write take it.
	/// </summary>
	static (CadModel Model, ExportPart Part) Open(string file, string? name = null)
	{
		var model = ModelReaders.Read(file);
		var node = model.Roots[0];
		return (model, new ExportPart(name ?? node.Name, node, 1));
	}

	/// <summary>The (code, value) pairs of a DXF file.</summary>
	static List<(int Code, string Value)> Groups(string file)
	{
		var lines = File.ReadAllLines(file);
		return Enumerable.Range(0, lines.Length / 2).Select(i => (int.Parse(lines[2 * i]), lines[2 * i + 1])).ToList();
	}

	/// <summary>
	/// Entity types are the values of code 0 groups after the ENTITIES marker; the section end and
	/// file end markers are left out.
	/// </summary>
	static List<string> Entities(List<(int Code, string Value)> groups) =>
		groups.SkipWhile(g => g.Value != "ENTITIES").Skip(1).Where(g => g.Code == 0 && g.Value != "ENDSEC" && g.Value != "EOF").Select(g => g.Value).ToList();

	/// <summary>
	/// One row per unit: $INSUNITS 4 is millimetres and 1 is inches, so the Ø18 holes have radius 9
	/// mm or 9 / 25.4 ≈ 0.3543 in, and 10 mm thickness shows as 0.3937 in.
	/// </summary>
	[Theory]
	[InlineData(false, "4", 9.0, "Thickness: 10 mm")]
	[InlineData(true, "1", 9 / 25.4, "Thickness: 0.3937 in")]
	public void The_plate_gives_a_DXF_of_its_outline_and_holes(bool inch, string insUnits, double radius, string thickness)
	{
		var (model, part) = Open(inch ? StepFiles.InchPlate : StepFiles.Plate);
		var folder = TempFolder.Make();

		var plan = DxfExporter.Plan([part], model, ExportOptions.Default);
		var report = DxfExporter.Write(plan, folder, model);

		var (file, written) = Assert.Single(report.Written);
		Assert.Equal(Path.Combine(folder, "PLATE.dxf"), file);
		Assert.Same(part, written);
		var groups = Groups(file);
		// The outline has five straight edges (the 200 × 100 rectangle with one corner cut off)
		// and the plate has two round holes, so there are five LINE and two CIRCLE entities in
		// that order.
		Assert.Equal(["LINE", "LINE", "LINE", "LINE", "LINE", "CIRCLE", "CIRCLE"], Entities(groups));
		// A header variable's name group is directly followed by its value group.
		Assert.Equal(insUnits, groups[groups.FindIndex(g => g.Value == "$INSUNITS") + 1].Value);
		// Code 999 groups are DXF comments; the first one carries the version banner.
		var comments = groups.Where(g => g.Code == 999).Select(g => g.Value).ToList();
		Assert.Equal("truNC " + AppInfo.VersionText + " - flat plate profile", comments[0]);
		Assert.Contains("Part: PLATE", comments);
		Assert.Contains(thickness, comments);
		Assert.Contains("Material: Not in file", comments);
		// Code 40 groups hold the circle radii, compared to 9 decimal places.
		Assert.All(groups.Where(g => g.Code == 40), g => Assert.Equal(radius, double.Parse(g.Value, System.Globalization.CultureInfo.InvariantCulture), 9));
		// Codes 10 and 11 hold the X coordinates of points; the plate reaches x = 200 mm, which is
		// 200 / 25.4 ≈ 7.874 in for the inch file.
		var xs = groups.Where(g => g.Code is 10 or 11).Select(g => double.Parse(g.Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
		Assert.Equal(200 / (inch ? 25.4 : 1), xs.Max(), 9);
	}

	[Fact]
	public void A_part_that_is_no_plate_is_skipped_with_its_reason_and_repeated_names_are_numbered()
	{
		var (model, plate) = Open(StepFiles.Plate);
		var beam = Open(StepFiles.Beam).Part;
		var folder = TempFolder.Make();

		// The plate is planned twice with one name; the second copy gets "(2)" instead of
		// overwriting the first, and the beam, which is no plate, is reported skipped.
		var plan = DxfExporter.Plan([plate, beam, plate with { Quantity = 2 }], model);
		var report = DxfExporter.Write(plan, folder, model);

		Assert.Equal(["PLATE.dxf", "PLATE (2).dxf"], report.Written.Select(w => Path.GetFileName(w.File)));
		var (skipped, reason) = Assert.Single(report.Skipped);
		Assert.Same(beam, skipped);
		Assert.StartsWith(DxfExporter.SkippedPrefix + ": ", reason);
		// The .nc1 planner numbers two members of the same name in the same way.
		Assert.Equal(["IPE200.nc1", "IPE200 (2).nc1"], Nc1Exporter.Plan([Open(StepFiles.Member).Part, Open(StepFiles.Member).Part]).Select(p => p.FileName));
	}

	[Fact]
	public void The_I_member_gives_a_DSTV_file_with_its_section_and_holes()
	{
		var (model, part) = Open(StepFiles.Member);
		var folder = TempFolder.Make();

		// The plate is added so that exactly one part, not the member, lands in the skipped list
		// with its reason.
		var plan = Nc1Exporter.Plan([part, Open(StepFiles.Plate).Part], ExportOptions.Default, model);
		var report = Nc1Exporter.Write(plan, folder, model, ExportOptions.Default);

		var lines = File.ReadAllText(Assert.Single(report.Written).File).Split('\n');
		// Splitting on '\n' keeps each line's two-space indent; the section values match the
		// member built in StepFiles: length 3000, height 200, width 100, flange 8.5, web 5.6
		// (twice the half-web 2.8) and root radius 12.
		Assert.Equal(["ST", "  -", "  member", "  -", "  IPE200", "  ", "  1", "  IPE200", "  I",
			"  3000.00", "  200.00", "  100.00", "  8.50", "  5.60", "  12.00", "  0.00", "  0.768"], lines[..17]);
		// The hole lines sit between BO and EN: the Ø14 hole on face o at x 800, 25 from the
		// flange edge, and the Ø22 hole on face v at x 500, height 100.
		var holes = lines.SkipWhile(l => l != "BO").Skip(1).TakeWhile(l => l != "EN").ToList();
		Assert.Equal(["  o  800.00  25.00  14.00  0.00", "  v  500.00  100.00  22.00  0.00"], holes);
		Assert.StartsWith(Nc1Exporter.UnsupportedPrefix + ": the cross-section is hollow", Assert.Single(report.Skipped).Reason);
	}

	/// <summary>
	/// A null BTLx version writes BTL text for the sloped rafter; a version writes BTLx XML for the
	/// beam, and the file name follows the model file.
	/// </summary>
	[Theory]
	[InlineData(null, "rafter.btl")]
	[InlineData("2.3.1", "beam.btlx")]
	public void The_beam_gives_one_BTL_file_with_its_drilling_and_end_cuts(string? btlx, string name)
	{
		var (model, part) = Open(btlx == null ? StepFiles.Rafter : StepFiles.Beam);
		var options = ExportOptions.Default with { BtlxVersion = btlx };
		var folder = TempFolder.Make();

		var plan = BtlExporter.Plan([part], options);
		// The date is fixed, so the written text does not depend on when the test runs.
		var report = BtlExporter.Write(plan, folder, model, new DateTime(2026, 12, 18), options, BtlExporter.FileName(model, options));

		Assert.Equal(Path.Combine(folder, name), report.File);
		var text = File.ReadAllText(report.File!);
		if (btlx == null)
		{
			Assert.Contains("DESIGNATION: \"RAFTER\"", text);
			// Placed at x = -500 and sloped: negative values are signed 8-character numbers too.
			var fields = text.Split('\n').Single(l => l.StartsWith("TRANSFORMATION:"))[15..].Trim().Split(' ');
			// Each field is two letters, a colon and eight characters: eight digits, or a minus
			// sign and seven digits.
			Assert.All(fields, f => Assert.Matches(@"^[OXY][XYZ]:(\d{8}|-\d{7})$", f));
			var value = fields.ToDictionary(f => f[..2], f => int.Parse(f[3..]));
			// Lengths are in hundredths of a millimetre, so x = -500 gives OX -50000; direction
			// parts are scaled by a million, so cos 30° ≈ 0.866025 gives XX 866025 and sin 30°
			// gives XZ 500000.
			Assert.Equal((-50000, 866025, 500000), (value["OX"], value["XX"], value["XZ"]));
			// The 2000 mm beam length is 200000 hundredths, padded to eight digits.
			Assert.Contains("LENGTH: 00200000", text);
			// Splitting on PROCESSKEY: gives one piece per process; exactly two of them have a
			// line ending in "Cut", one for each end.
			Assert.Equal(2, text.Split("PROCESSKEY:").Count(p => p.Contains("Cut\n") || p.Contains("Cut\r\n")));
			Assert.Contains("PROCESSKEY: 4-040-1 Drilling", text);
		}
		else
		{
			var xml = System.Xml.Linq.XDocument.Parse(text);
			// The two end cuts come before the drilling, whose diameter 16 is the Ø16 drilled
			// through the beam.
			var processings = xml.Descendants().Single(e => e.Name.LocalName == "Processings").Elements().ToList();
			Assert.Equal(["JackRafterCut", "JackRafterCut", "Drilling"], processings.Select(p => p.Name.LocalName));
			Assert.Equal("16", processings[2].Elements().Single(e => e.Name.LocalName == "Diameter").Value);
		}
	}
}
