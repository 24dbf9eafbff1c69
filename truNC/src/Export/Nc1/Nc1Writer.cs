/*
 * Turns a recognized I member into NC1 (DSTV) text and writes it as UTF-8 without a byte-order
 * mark, the way Nc1PlateWriter writes a plate: the ST header with profile code I, the member's
 * length and section sizes, weight and surface per metre and square-cut ends, then its holes in
 * one BO block, each on its face (o upper flange, u lower flange, v web), then EN.
 */
using System.Globalization;
using System.Text;

namespace truNC.Export.Nc1;

/// <summary>What the header of an NC1 file says about the part.</summary>
public sealed record Nc1PartInfo(string Drawing, string Piece, string SteelQuality, int Quantity, string Profile,
	double WeightPerMetre);

/// <summary>Writes the NC1 an I-section member gets.</summary>
public static class Nc1Writer
{
	/// <summary>Profile code of an I section: <c>I</c>.</summary>
	public const string ProfileCode = "I";

	/// <summary>One member NC1's text.</summary>
	public static string Text(IMember member, Nc1PartInfo info, bool codeBeforeName = false)
	{
		var sb = new StringBuilder();
		void Line(string s) => sb.Append(s).Append('\n');
		void Field(string s) => Line("  " + s);
		void Num(double v) => Field(Nc1PlateWriter.F(v));

		Nc1PlateWriter.Identification(Line, info, ProfileCode, codeBeforeName);
		Num(member.Length);
		Num(member.Height);
		Num(member.FlangeWidth);
		Num(member.FlangeThickness);
		Num(member.WebThickness);
		Num(member.Radius);
		Num(info.WeightPerMetre);
		// The surface per metre is the section's perimeter in metres: 0.776 for 776 mm.
		Field((member.SectionPerimeter / 1000).ToString("0.000", CultureInfo.InvariantCulture));
		Nc1PlateWriter.Ending(Line, info);

		if (member.Holes.Count > 0)
		{
			Line("BO");
			// Depth 0 means through.
			foreach (MemberHole h in member.Holes) Line($"  {h.Face}  {Nc1PlateWriter.F(h.X)}  {Nc1PlateWriter.F(h.Y)}  {Nc1PlateWriter.F(h.Diameter)}  {Nc1PlateWriter.F(0)}");
		}

		Line("EN");
		return sb.ToString();
	}

	/// <summary>Writes the file to <paramref name="path"/>.</summary>
	public static void Write(string path, IMember member, Nc1PartInfo info, bool codeBeforeName = false)
		=> File.WriteAllText(path, Text(member, info, codeBeforeName), new UTF8Encoding(false));
}
