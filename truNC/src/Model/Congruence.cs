/*
 * Decides whether two parts have the same shape through a chain of cheap rejections: face and
 * vertex counts, then volume, then sorted face areas, then the sorted pairwise distances between
 * characteristic points, then their handedness. ShapePoints builds those points, Distances sorts
 * their distances and Handedness tells a part from its mirror image.
 * Close and the two tolerances set how near counts as equal.
 */
namespace truNC.Model;

/// <summary>
/// Have I seen this shape before? The same machined part turns up many times
/// in one assembly, in different places and facing different ways, so its
/// cost is paid once per shape rather than once per occurrence.
///
/// The test is deliberately cheap and deliberately asymmetric: it may wrongly
/// say NO, and then the part is simply handled again - correct, just slower -
/// but it must never say YES when the shapes differ. So it is equal face and
/// vertex counts, equal volume, sorted face areas, the whole distance
/// pattern between extremities and its handedness, and no more.
///
/// The extremities are the vertices, except that vertices lying on a seam
/// circle are replaced by the circle's centre. The sorted pairwise distances
/// are a rotation-invariant description of the configuration (a mirror
/// image has the same ones, hence the handedness), and stay
/// entirely in units that are already comparable (mm, mm², mm³).
/// Topology is never read.
/// </summary>
public static class Congruence
{
	public static bool SameShape(PartGeometry? a, PartGeometry? b)
	{
		// Two missing geometries count as the same, and one missing never matches.
		if (a is null || b is null)
			return a is null && b is null;
		if (ReferenceEquals(a, b))
			return true;

		var (x, y) = (a.Brep, b.Brep);
		if (x.Faces.Count != y.Faces.Count || x.Vertices.Count != y.Vertices.Count)
			return false;
		if (!Close(a.Volume, b.Volume))
			return false;

		// Sorting removes face order, and the equal face counts give both arrays one length. For
		// example, area 50 allows max(0.005, 0.01) = 0.01 difference, and area 10000 allows 1.
		var fx = x.Faces.Select(f => f.Area).OrderBy(v => v).ToArray();
		var fy = y.Faces.Select(f => f.Area).OrderBy(v => v).ToArray();
		for (int i = 0; i < fx.Length; i++)
			if (Math.Abs(fx[i] - fy[i]) > Math.Max(fx[i] * RelTol, LengthTol))
				return false;

		var px = ShapePoints(x);
		var py = ShapePoints(y);
		// Replacing seam vertices by centres can leave unequal point counts even when vertex
		// counts match, and the distance arrays must pair up index by index.
		if (px.Count != py.Count)
			return false;

		var dx = Distances(px);
		var dy = Distances(py);
		// Distances use only the absolute 0.01 tolerance, with no relative part.
		for (int i = 0; i < dx.Length; i++)
			if (Math.Abs(dx[i] - dy[i]) > LengthTol)
				return false;

		// Distances are the same for a part and its mirror image, so the handedness of the points
		// is compared too: a mirror image has the opposite value.
		if (Math.Abs(Handedness(px) - Handedness(py)) > HandednessTol)
			return false;

		return true;
	}

	/// <summary>
	/// A measure in mm of the points' handedness that moving and turning keep and mirroring
	/// negates: the mean over the points a, taken from their centroid, of (Ca ^ CCa)·a, where
	/// Cx = mean a(a·x), divided by the fourth power of the mean |a|². A part with a mirror plane
	/// or a centre of symmetry gives 0; a 100 x 50 x 20 box with one corner moved 10 mm along its
	/// length gives 0.008.
	/// </summary>
	static double Handedness(List<Vec3> points)
	{
		var zero = new Vec3(0, 0, 0);
		var centre = (1.0 / points.Count) * points.Aggregate(zero, (s, p) => s + p);
		var a = points.Select(p => p - centre).ToList();
		Vec3 C(Vec3 x) => (1.0 / a.Count) * a.Aggregate(zero, (s, p) => s + Vec3.Dot(p, x) * p);
		var ca = a.Select(C).ToList();
		var size = a.Average(p => Vec3.Dot(p, p));
		return size == 0 ? 0 : a.Select((p, i) => Vec3.Dot(ca[i] ^ C(ca[i]), p)).Average() / Math.Pow(size, 4);
	}

	static List<Vec3> ShapePoints(Brep brep)
	{
		var circles = brep.Faces
			.SelectMany(f => f.Outline.Concat(f.Holes.SelectMany(h => h)))
			.OfType<BrepCircle>()
			.ToList();
		if (circles.Count == 0)
			return brep.Vertices.ToList();

		// A vertex is on a seam when it lies at the radius from the centre and in the circle's
		// plane. The plane test is scaled by Normal.Length because the normal need not be unit.
		bool onSeam(Vec3 v) => circles.Any(c =>
			Math.Abs((v - c.Center).Length - c.Radius) <= LengthTol &&
			Math.Abs(Vec3.Dot(v - c.Center, c.Normal)) <= LengthTol * c.Normal.Length);

		var pts = brep.Vertices.Where(v => !onSeam(v)).ToList();
		// Each centre is added at most once, so circles sharing a centre, or a kept vertex already
		// there, add nothing more.
		foreach (var c in circles)
			if (!pts.Any(p => (p - c.Center).Length <= LengthTol))
				pts.Add(c.Center);
		return pts;
	}

	const double RelTol = 1e-4;
	const double LengthTol = 0.01; // mm = 10 µm
	const double HandednessTol = 0.001; // mm; a copy's rounding, up to LengthTol a point, changes Handedness far less
	/// <summary>
	/// For example, volumes 1000 and 1000.05 differ by 0.05, which is within 1000 × 1e-4 = 0.1, so
	/// they count as close.
	/// </summary>
	static bool Close(double x, double y)
		=> Math.Abs(x - y) <= Math.Max(Math.Abs(x), Math.Abs(y)) * RelTol;

	static double[] Distances(List<Vec3> v)
	{
		// n points give n(n-1)/2 distances, for example 8 box corners give 28. The cost grows
		// quadratically with point count.
		var d = new double[v.Count * (v.Count - 1) / 2];
		int k = 0;
		for (int i = 0; i < v.Count; i++)
			for (int j = i + 1; j < v.Count; j++)
				d[k++] = (v[i] - v[j]).Length;
		Array.Sort(d);
		return d;
	}
}
