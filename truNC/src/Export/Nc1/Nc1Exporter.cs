/*
 * Decides for each export part, in the given order, whether an NC1 file is written and under which
 * name, then writes those files. Plan runs the member recognizer on each part's solid. Parts that
 * are not members but are in the forced set get a plate outline and thickness from ForcedPlate,
 * which borrows the DXF planner's detection. Names wrap the part name in the options' prepend and
 * append and are made unique, ignoring case, within one plan. Write sends forced plates to the
 * plate writer and members to the member writer, and collects written paths and skip reasons into
 * a report; Existing lets a caller find files it would overwrite.
 */
using truNC.Export.Dxf;
using truNC.Model;

namespace truNC.Export.Nc1;

/// <summary>One planned NC1 file — mirror of <see cref="DxfPlanItem"/>.</summary>
public sealed record Nc1PlanItem(
	ExportPart Part,
	string? FileName,
	MemberResult Member,
	PlateProfile? Plate = null,
	double Thickness = 0)
{
	/// <summary>A file will be written for this part.</summary>
	public bool WillWrite => FileName != null;

	/// <summary>The part is written as a plate the user forced, not as a recognized member.</summary>
	public bool Forced => Plate != null;
}

/// <summary>What <see cref="Nc1Exporter.Write"/> produced — mirror of <see cref="DxfExportReport"/>.</summary>
public sealed record Nc1ExportReport(
	IReadOnlyList<(string File, ExportPart Part)> Written,
	IReadOnlyList<(ExportPart Part, string Reason)> Skipped);

/// <summary>
/// Plans the NC1 export: which parts are members, or plates the user
/// forced, and the file name each one gets, in the order the parts
/// are given.
///
/// Side effects: none in <see cref="Plan"/> — it only reads part geometry.
/// <see cref="Write"/> touches the folder.
///
/// Error handling: a part with no usable geometry is skipped with the
/// recognizer's reason, not thrown.
/// </summary>
public static class Nc1Exporter
{
	/// <summary>Skip-reason text for a part that is not a member.</summary>
	public const string SkippedPrefix = "skipped — not a straight member";

	/// <summary>The member was recognized but isn't one we understand — we still can't write the file.</summary>
	public const string UnsupportedPrefix = "skipped — profile not supported yet";

	/// <summary>Steel, kg/m³.</summary>
	public const double SteelDensity = 7850;

	/// <summary>Plans every part in the given order, computing its file name, ie <c>A1.nc1</c>.</summary>
	public static IReadOnlyList<Nc1PlanItem> Plan(
		IReadOnlyList<ExportPart> parts, ExportOptions? options = null,
		CadModel? model = null, IReadOnlySet<AssemblyNode>? forced = null)
	{
		options ??= ExportOptions.Default;

		// Names seen so far in this plan, compared ignoring case, so "A1.nc1" and "a1.NC1" count
		// as a clash.
		HashSet<string> taken = new(StringComparer.OrdinalIgnoreCase);
		var plan = new List<Nc1PlanItem>();

		foreach (ExportPart part in parts)
		{
			// A node with no geometry never reaches the recognizer; its result carries the reason
			// instead, which Write later puts in the skip list.
			MemberResult result = part.Node.Geometry is { } geometry
				? MemberRecognizer.Recognize(geometry.Brep)
				: new MemberResult(null, "no solid geometry");

			// A part that is not a member may still be written as a plate the user forced.
			PlateProfile? forcedPlate = null;
			double forcedThickness = 0;

			// The forced set is consulted only when recognition fails, so a recognized member is
			// always written as a member even if it is also forced.
			if (!result.IsMember && forced is not null && forced.Contains(part.Node))
			{
				if (ForcedPlate(part, model, options) is { } pr) { forcedPlate = pr.Outline; forcedThickness = pr.Thickness; }
			}

			string? file = null;
			// Only parts that will be written claim a name, so a skipped part never pushes a later
			// part to a numbered name.
			if (result.IsMember || forcedPlate is not null)
			{
				string stem = ExportOptions.Stem(options.Nc1Prepend, part.Name, options.Nc1Append);
				file = Take(stem + ".nc1");
			}

			plan.Add(new Nc1PlanItem(part, file, result, forcedPlate, forcedThickness));
		}

		return plan;

		// The first part named A1 gets "A1.nc1"; the next gets "A1 (2).nc1", then "A1 (3).nc1". If
		// another part already took "A1 (2).nc1" under that name, the loop moves on to (3).
		string Take(string name)
		{
			string candidate = name;
			int n = 2;
			while (!taken.Add(candidate)) candidate = $"{stemOf(name)} ({n++}).nc1";
			return candidate;
		}

		// Strips the fixed ".nc1" suffix that Plan always appends, so the number goes between the
		// stem and the extension.
		static string stemOf(string fileName)
			=> fileName[..^ ".nc1".Length];
	}

	/// <summary>The forced plate's outline and thickness, or null when there isn't one. It reuses <see cref="DxfExporter.Plan"/> for the detection.</summary>
	public static (PlateProfile Outline, double Thickness)? ForcedPlate(ExportPart part, CadModel? model, ExportOptions? options = null)
	{
		if (part.Node.Geometry == null) return null;

		// Plans this single part through the DXF planner with the part in its own forced set, so
		// index 0 is always its entry.
		DxfPlanItem planned = DxfExporter.Plan(
			[part], model, options, new HashSet<AssemblyNode> { part.Node })[0];

		if (!planned.WillWrite || planned.DrawnProfile is not { } outline) return null;

		// A recognized plate brings its own thickness.
		if (planned.Plate.IsPlate && !planned.IsFaceProfile) return (outline, planned.Plate.Profile!.Thickness);

		// Otherwise the thickness is the part's extent along the exported face's outward normal;
		// ExportFace is 1-based.
		if (planned.ExportFace is not { } face || FaceGeometry.OutwardNormal(part.Node.Geometry!, face - 1) is not { } normal) return null;

		double[] positions = part.Node.Geometry!.Mesh.Positions;

		double minD = double.MaxValue, maxD = double.MinValue;

		// Positions are flat x, y, z triples; a trailing incomplete triple is ignored. Each vertex
		// is projected onto the normal.
		for (int i = 0; i + 2 < positions.Length; i += 3)
		{
			double d = normal.X * positions[i] + normal.Y * positions[i + 1] + normal.Z * positions[i + 2];

			minD = Math.Min(minD, d);
			maxD = Math.Max(maxD, d);
		}

		// With normal (0, 0, 1) and vertex z values from 10 to 22, the thickness is 12.
		return (outline, maxD - minD);
	}

	/// <summary>Planned file names already on disk in <paramref name="folder"/>.</summary>
	public static IReadOnlyList<string> Existing(IReadOnlyList<Nc1PlanItem> plan, string folder)
		=> [
			.. from p in plan where p.WillWrite && File.Exists(Path.Combine(folder, p.FileName!))
			select p.FileName!
		];

	/// <summary>
	/// Writes every planned NC1 into <paramref name="folder"/>: forced
	/// plates through <see cref="Nc1PlateWriter"/>, members through
	/// <see cref="Nc1Writer"/>. The steel weight is filled in only when
	/// the options ask for it, otherwise it is 0.
	/// </summary>
	public static Nc1ExportReport Write(
		IReadOnlyList<Nc1PlanItem> plan,
		string folder,
		CadModel model,
		ExportOptions? options = null)
	{
		options ??= ExportOptions.Default;

		List<(string Path, ExportPart Part)> written = [];
		List<(ExportPart Part, string Reason)> skipped = [];

		foreach (Nc1PlanItem p in plan)
		{
			// The message joins the prefix and the recognizer's reason, e.g. "skipped — not a
			// straight member: no solid geometry".
			if (!p.WillWrite)
			{
				// An unsupported profile gets a different message than a part that is no member at all.
				skipped.Add((p.Part, (p.Member.ProfileNotSupported ? UnsupportedPrefix : SkippedPrefix) + ": " + p.Member.Reason!));
				continue;
			}

			// A material reported as "Not in file" is written as an empty quality field below.
			string quality = PartProperties.MaterialOf(p.Part.Node.Name, model);

			// The model's file name without its extension becomes the drawing field of every file.
			string fileBase = Path.GetFileNameWithoutExtension(model.Path);

			var info = new Nc1PartInfo(
				fileBase,
				p.Part.Name,
				quality == PartProperties.NotInFile ? "" : quality,
				p.Part.Quantity,
				p.Part.Node.Name,
				options.Nc1SteelWeight && p.Member.Member is { } m ? SteelWeightPerMetre(m) : 0);

			string path = Path.Combine(folder, p.FileName!);

			// The plan record decides the writer: a record that carries a plate goes to the plate
			// writer, which computes its own weight from the flag.
			if (p.Plate is { } f) Nc1PlateWriter.Write(path, f, p.Thickness, info, options.Nc1CodeBeforeName, options.Nc1SteelWeight);
			else Nc1Writer.Write(path, p.Member.Member!, info, options.Nc1CodeBeforeName);

			written.Add((path, p.Part));
		}

		return new Nc1ExportReport(written, skipped);
	}

	/// <summary>Steel weight per metre, kg: cross-section of flanges,
	/// web and root fillets × steel density.</summary>
	public static double SteelWeightPerMetre(IMember m) => (
		2 * m.FlangeWidth * m.FlangeThickness +
		(m.Height - 2 * m.FlangeThickness) * m.WebThickness +
		(4 - Math.PI) * m.Radius * m.Radius)
		* 1e-6 * SteelDensity;
}
