/*
 * Turns a plate's 2D profile and thickness into NC1 text and writes it as UTF-8 without a
 * byte-order mark. Text emits a fixed-order ST header, then AK with the outer contour, BO with the
 * single-circle holes, one IK per other hole, and EN. Contour chains a loop's lines, arcs, circles
 * and polylines into one closed point list, matching endpoints within Tol and reversing pieces as
 * needed. ArcPoints splits arcs so no chord strays more than ChordTol from the arc.
 */
using System.Globalization;
using System.Text;
using truNC.Export.Dxf;

namespace truNC.Export.Nc1;

/// <summary>
/// Writes the NC1 a plate part gets, from the outline and thickness
/// the DXF part of the app already computed: the header, the outline as
/// <c>AK</c>, one <c>BO</c> hole per circular hole and every other inner
/// loop as <c>IK</c>, to the hundredth.
///
/// Side effects: none but the one file written.
/// Error handling: a contour that doesn't close raises.
/// </summary>
public static class Nc1PlateWriter
{
	/// <summary>Profile code of a plate: <c>B</c>.</summary>
	public const string ProfileCode = "B";

	/// <summary>Arc deviation tolerance, mm.</summary>
	private const double ChordTol = 0.01;

	/// <summary>Points equal within this count as the same, mm.</summary>
	private const double Tol = 0.01;

	/// <summary>One plate NC1's text.</summary>
	public static string Text(PlateProfile profile, double thickness, Nc1PartInfo info, bool codeBeforeName = false, bool steelWeight = false)
	{
		var sb = new StringBuilder();
		// Every line ends in a bare '\n', whatever the platform, and header values are indented by
		// two spaces.
		void Line(string s) => sb.Append(s).Append('\n');
		void Field(string s) => Line("  " + s);
		void Num(double v) => Field(F(v));

		Identification(Line, info, ProfileCode, codeBeforeName);
		Num(profile.Width);
		Num(profile.Height);
		Num(thickness);
		Num(thickness);
		Num(thickness);
		Num(0);
		// Height in mm × thickness in mm × 1e-6 gives m², and × 7850 kg/m³ gives kg per metre of
		// length.
		Num(steelWeight ? profile.Height * thickness * 1e-6 * Nc1Exporter.SteelDensity : 0);
		// This is the only header value written to three decimals; 2 × (Height + thickness) /
		// 1000, so Height 200 and thickness 10 give "0.420".
		Field((2 * (profile.Height + thickness) / 1000).ToString("0.000", CultureInfo.InvariantCulture));
		Ending(Line, info);

		// Outer contour, then one BO per circular hole.
		Line("AK");
		foreach ((double X, double Y) in Contour(profile.Outline)) Line($"  v  {F(X)}  {F(Y)}  {F(0)}");

		// Only a hole loop made of exactly one circle entity counts as a drilled hole; a circle
		// drawn as two arcs goes to IK.
		List<ProfileCircle> circs = [.. profile.Holes.Where(h => h.Count == 1 && h[0] is ProfileCircle).Select(h => (ProfileCircle)h[0])];
		if (circs.Count > 0)
		{
			Line("BO");
			// The third value is the diameter, 2R.
			foreach (ProfileCircle c in circs) Line($"  v  {F(c.CX)}  {F(c.CY)}  {F(2 * c.R)}  {F(0)}");
		}

		// Every other inner loop (slot, rectangular hole) as an inner contour.
		foreach (IReadOnlyList<ProfileEntity> h in profile.Holes.Where(h => !(h.Count == 1 && h[0] is ProfileCircle)))
		{
			Line("IK");
			foreach ((double X, double Y) in Contour(h)) Line($"  v  {F(X)}  {F(Y)}  {F(0)}");
		}

		Line("EN");

		return sb.ToString();
	}

	/// <summary>Writes the file to <paramref name="path"/>.</summary>
	public static void Write(string path, PlateProfile profile, double thickness, Nc1PartInfo info, bool codeBeforeName = false, bool steelWeight = false)
		=> File.WriteAllText(
			path,
			Text(profile, thickness, info, codeBeforeName, steelWeight),
			new UTF8Encoding(false));

	/// <summary>The outline as one closed point list (first == last), from <paramref name="loop"/>'s entities touching end to end.</summary>
	public static IReadOnlyList<(double X, double Y)> Contour(IReadOnlyList<ProfileEntity> loop)
	{
		// Each entity becomes a chain of points in its own drawing direction.
		List<List<(double X, double Y)>> chains = [.. loop.Select(Points)];
		var outline = new List<(double X, double Y)>(chains[0]);
		List<List<(double X, double Y)>> rest = [.. chains.Skip(1)];
		bool flipped = false;
		while (rest.Count > 0)
		{
			(double X, double Y) end = outline[^1];

			// A chain that starts at the current end is preferred; only if none does, one that
			// ends there is taken reversed.
			int i = rest.FindIndex(p => Near(p[0], end));
			bool reverse = false;

			if (i < 0)
			{
				i = rest.FindIndex(p => Near(p[^1], end));
				reverse = i >= 0;
			}

			// Reversing is allowed only while no chain has been attached yet, so a loop whose
			// first piece points the wrong way still closes.
			if (i < 0)
			{
				// Nothing continues from the first piece's end: reverse it once and go on from its other end; otherwise the outline does not close.
				if (!flipped && rest.Count == chains.Count - 1)
				{
					outline.Reverse();
					flipped = true;
				}
				else throw new InvalidOperationException("an outline that does not close");
			}

			else
			{
				// The first point of the joined chain repeats the current end, so it is skipped to
				// avoid a duplicate point.
				List<(double X, double Y)> next = reverse ? [.. rest[i].AsEnumerable().Reverse()] : [.. rest[i]];
				outline.AddRange(next.Skip(1));
				rest.RemoveAt(i);
			}
		}

		// Closed ⇒ end = start exactly.
		if (!Near(outline[0], outline[^1])) outline.Add(outline[0]);
		else outline[^1] = outline[0];

		return outline;
	}

	/// <summary>
	/// The match is a square box of ±Tol on each axis, not a circle.
	/// </summary>
	private static bool Near((double X, double Y) a, (double X, double Y) b)
		=> Math.Abs(a.X - b.X) <= Tol && Math.Abs(a.Y - b.Y) <= Tol;

	/// <summary>A piece's points in its own direction (arcs to the 0.01 tolerance).</summary>
	private static List<(double X, double Y)> Points(ProfileEntity e) => e switch
	{
		ProfileLine l => [(l.X1, l.Y1), (l.X2, l.Y2)],
		ProfileArc a => ArcPoints(a.CX, a.CY, a.R, a.StartDeg,
			((a.EndDeg - a.StartDeg) % 360 + 360) % 360),
		ProfileCircle c => ArcPoints(c.CX, c.CY, c.R, 0, 360),

		ProfilePolyline p => [.. p.Points],
		_ => throw new InvalidOperationException("an outline piece of an unknown kind"),
	};

	/// <summary>An arc as points at <see cref="ChordTol"/> sag.</summary>
	private static List<(double X, double Y)> ArcPoints(
		double cx, double cy, double r, double startDeg, double sweepDeg)
	{
		// A sweep of 0, from equal start and end angles, is drawn as a full circle. For a non-zero
		// sweep, the caller has already brought it into 0–360, e.g. start 350° and end 10° give a
		// sweep of 20°.
		if (sweepDeg <= 0) sweepDeg = 360;

		// A chord over angle θ sags r·(1 − cos(θ/2)) from the arc, so the largest step is 2·acos(1
		// − ChordTol/r). For r = 100 that is about 1.62°, so a 90° arc gets 56 segments. A radius
		// at or below the tolerance uses 90° steps.
		double maxStep = r <= ChordTol ? 90 : 2 * Math.Acos(1 - ChordTol / r) * 180 / Math.PI;
		int n = Math.Max(1, (int)Math.Ceiling(sweepDeg / maxStep));
		List<(double X, double Y)> pts = [];

		// The loop is inclusive, so n segments give n + 1 points, and both ends fall exactly on
		// the start and end angles.
		for (int i = 0; i <= n; i++)
		{
			double a = (startDeg + sweepDeg * i / n) * Math.PI / 180;
			pts.Add((cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
		}

		return pts;
	}

	/// <summary>
	/// The "ST" line and the header's first fields, the same for every NC1: order, drawing, phase,
	/// piece, steel quality, quantity, then the profile name and its code.
	/// </summary>
	internal static void Identification(Action<string> line, Nc1PartInfo info, string profileCode, bool codeBeforeName)
	{
		void Field(string s) => line("  " + s);
		line("ST");
		Field("-");
		Field(info.Drawing);
		Field("-");
		Field(info.Piece);
		Field(info.SteelQuality);
		Field(info.Quantity.ToString(CultureInfo.InvariantCulture));
		// codeBeforeName swaps the order of the profile code ("B" for a plate) and the profile
		// name; exactly one of these two lines writes the code.
		if (codeBeforeName) Field(profileCode);
		Field(info.Profile);
		if (!codeBeforeName) Field(profileCode);
	}

	/// <summary>
	/// The header's last fields, the same for every NC1: both ends square cut, then the piece as
	/// the first text and three blank ones.
	/// </summary>
	internal static void Ending(Action<string> line, Nc1PartInfo info)
	{
		void Field(string s) => line("  " + s);
		Field(F(0));
		Field(F(0));
		Field(F(0));
		Field(F(0));
		Field(info.Piece);
		Field("");
		Field("");
		Field("");
	}

	/// <summary>mm to two decimals (0.00, never -0.00).</summary>
	internal static string F(double v)
		=> (Math.Abs(v) < 0.005 ? 0 : v).ToString("0.00", CultureInfo.InvariantCulture);
}
