/*
 * Works with flat faces: it turns their boundaries into point chains, tests whether a point lies
 * on a face, and finds the display-mesh triangles that belong to a face. It also decides which
 * side of a face is outside the solid. OutwardNormal chains these steps. TrianglesOf, using
 * Contains, finds the face's triangles, and rays from the largest one's centroid are counted
 * against the whole mesh with RayHits.
 */
namespace truNC.Model;

/// <summary>
/// Geometry of faces for picking and export selection. Only a flat face
/// has a plane to report, and a flat face is identified by its plane.
/// </summary>
public static class FaceGeometry
{
	/// <summary>mm, distance from the plane still counted as on it.</summary>
	public const double PlaneTol = 1e-2;

	public static bool IsFlat(BrepFace face) => face.Surface is BrepPlane;

	public static Vec3 PlaneNormal(BrepFace face)
	{
		// The cast is unchecked, so callers must pass only faces that IsFlat accepts.
		Vec3 n = ((BrepPlane)face.Surface).Normal;
		return Unit(n); // the surface's normal need not be unit length
	}

	const int CurveSegments = 32; //arcs are subdivided, never thrown away

	/// <summary>Every loop of the face as chained points. All loops, so a rim
	/// carrying a screw hole does not drop the hole; arcs subdivided, so a circular
	/// rim is a circle and not its end points.</summary>
	public static IReadOnlyList<IReadOnlyList<Vec3>> Boundaries(BrepFace face)
		=> new[] { face.Outline }.Concat(face.Holes).Select(Polyline).ToList();

	/// <summary>First loop only — the outline without its holes.</summary>
	public static IReadOnlyList<Vec3> OutlinePoints(BrepFace face)
		=> Polyline(face.Outline).ToList();

	//circles and arcs are subdivided, lines are not
	static IReadOnlyList<Vec3> Polyline(IReadOnlyList<BrepCurve> loop)
	{
		var pts = new List<Vec3>();
		foreach (var c in loop)
		{
			// A line needs only its two ends, while a curve gives 33 points at t = 0, 1/32 … 1.
			// Both ends of every curve are added, so where curves meet the point appears twice.
			int n = c is BrepLine ? 1 : CurveSegments;
			for (int i = 0; i <= n; i++)
				pts.Add(c.PointAt(i / (double)n));
		}
		return pts;
	}

	/// <summary>Is the point on the face's plane and inside its outline?
	/// Even-odd count of the crossings of a scanline through the point with
	/// the outline and its holes, so a point inside a hole is outside.</summary>
	public static bool Contains(BrepFace face, Vec3 p)
	{
		// A curved face never contains a point, so curved faces get no triangles and no outward
		// normal.
		if (!IsFlat(face))
			return false;

		var plane = (BrepPlane)face.Surface;
		Vec3 n = PlaneNormal(face);
		// A point more than 0.01 mm off the plane is rejected before the outline is walked.
		if (Math.Abs(Vec3.Dot(n, p - plane.Location)) > PlaneTol)
			return false;

		(Vec3 u, Vec3 v) = Frame(n);
		//measured along the face's own axes
		double pu = Vec3.Dot(u, p), pv = Vec3.Dot(v, p);

		//Each edge is half-open in v, so a crossing at a shared vertex is counted once.
		int crossings = 0;
		// The outline and holes are walked as one edge set. Each crossing flips inside and
		// outside, so the inside of a hole counts as outside.
		foreach (var curve in face.Outline.Concat(face.Holes.SelectMany(h => h)))
		{
			int segments = curve is BrepLine ? 1 : CurveSegments; //arcs are subdivided
			Vec3 a = curve.PointAt(0);
			for (int i = 1; i <= segments; i++)
			{
				Vec3 b = curve.PointAt(i / (double)segments);
				double va = Vec3.Dot(v, a), vb = Vec3.Dot(v, b);
				// An edge counts only when its ends lie on opposite sides of the scanline v = pv.
				// The strict comparison puts an end exactly on the line above it, and an edge with
				// va == vb never enters, so the division below never divides by zero.
				if (va > pv != vb > pv)
				{
					double ua = Vec3.Dot(u, a), ub = Vec3.Dot(u, b);
					// This interpolates u where the edge meets the scanline and counts only
					// crossings to the right of the point. For example, an edge from (0,0) to
					// (2,2) at pv = 1 crosses at u = 1, so pu = 0.5 counts it.
					if (pu < ua + (pv - va) * (ub - ua) / (vb - va))
						crossings++;
				}
				a = b;
			}
		}
		return crossings % 2 == 1;
	}

	/// <summary>Triangles of the mesh that lie on the face. Membership is
	/// geometric: vertices on the plane AND centroid inside the outline.</summary>
	public static IReadOnlyList<int> TrianglesOf(DisplayMesh mesh, BrepFace face)
	{
		var result = new List<int>();
		if (!IsFlat(face))
			return result;

		var plane = (BrepPlane)face.Surface;
		Vec3 n = PlaneNormal(face);
		// Triangles holds three vertex indices per triangle, and the t*3+2 bound skips an
		// incomplete trailing triple.
		for (int t = 0; t * 3 + 2 < mesh.Triangles.Length; t++)
		{
			Vec3 a = Point(mesh, mesh.Triangles[t * 3]), b = Point(mesh, mesh.Triangles[t * 3 + 1]), c = Point(mesh, mesh.Triangles[t * 3 + 2]);
			// All three corners must be on the plane, so a neighbouring face's triangle that only
			// touches the plane along an edge is dropped.
			if (Math.Abs(Vec3.Dot(n, a - plane.Location)) > PlaneTol ||
				Math.Abs(Vec3.Dot(n, b - plane.Location)) > PlaneTol ||
				Math.Abs(Vec3.Dot(n, c - plane.Location)) > PlaneTol)
				continue;
			// The centroid test separates coplanar triangles of other faces in the same plane,
			// such as two separate pads at one height.
			if (Contains(face, 1.0 / 3.0 * (a + b + c)))
				result.Add(t);
		}
		return result;
	}

	/// <summary>The unit normal of a flat face, pointing out of the solid;
	/// null when the face is not flat or has no triangles in the mesh.</summary>
	public static Vec3? OutwardNormal(PartGeometry geometry, int faceIndex)
	{
		var faces = geometry.Brep.Faces;
		// An out-of-range index or a curved face returns null instead of throwing.
		if (faceIndex < 0 || faceIndex >= faces.Count || !IsFlat(faces[faceIndex]))
			return null;
		var face = faces[faceIndex];

		var mesh = geometry.Mesh;
		var tris = TrianglesOf(mesh, face);
		if (tris.Count == 0)
			return null;

		//The ray starts at the centre of the face's largest triangle.
		int largest = tris.OrderByDescending(k => TriangleArea(mesh, k)).First();
		Vec3 n = PlaneNormal(face);
		var (u, v) = Frame(n);

		// A centroid lies strictly inside its triangle, so the start point is off the triangle's
		// edges.
		Vec3 c = 1.0 / 3.0 * (Point(mesh, mesh.Triangles[largest * 3]) + Point(mesh, mesh.Triangles[largest * 3 + 1]) + Point(mesh, mesh.Triangles[largest * 3 + 2]));

		//A ray along the normal crossing the mesh an odd number of times means
		//the normal points into the solid. The small off-axis components keep the
		//ray off shared edges and vertices; three rays vote.
		Vec3[] dirs = { 0.013 * u + 0.007 * v, -0.011 * u + 0.017 * v, 0.005 * u - 0.019 * v };
		int votes = 0;
		foreach (Vec3 w in dirs)
		{
			// Each ray is the plane normal tilted by under 0.02 along the face's own axes, then
			// made unit length.
			Vec3 d = Unit(n + w);
			int hits = 0;
			// Every triangle is tested, including the face's own. The ray starts in their plane,
			// so their hit distance is near zero and RayHits' t > 1e-6 rejects them.
			for (int t = 0; t * 3 + 2 < mesh.Triangles.Length; t++)
				if (RayHits(c, d, Point(mesh, mesh.Triangles[t * 3]), Point(mesh, mesh.Triangles[t * 3 + 1]), Point(mesh, mesh.Triangles[t * 3 + 2])))
					hits++;
			if (hits % 2 == 1)
				votes++;
		}

		// This is a majority of three. For example, hit counts 3, 1 and 2 give two odd votes, so
		// the normal points inward and is flipped.
		return votes >= 2 ? -1.0 * n : n;
	}

	//Möller–Trumbore: does the ray from o along d hit the triangle in front of o?
	static bool RayHits(Vec3 o, Vec3 d, Vec3 a, Vec3 b, Vec3 c)
	{
		Vec3 e1 = b - a, e2 = c - a;
		Vec3 pv = d ^ e2;
		double det = Vec3.Dot(e1, pv);
		// A ray parallel to the triangle's plane never hits it.
		if (Math.Abs(det) < 1e-12) return false;
		double invDet = 1.0 / det;
		Vec3 tv = o - a;

		double u = Vec3.Dot(tv, pv) * invDet;
		// u and v are barycentric coordinates, and the point is inside only when u ≥ 0, v ≥ 0 and
		// u + v ≤ 1.
		if (u < 0 || u > 1) return false;
		Vec3 qv = tv ^ e1;
		double v = Vec3.Dot(d, qv) * invDet;
		if (v < 0 || u + v > 1) return false;
		double t = Vec3.Dot(e2, qv) * invDet;
		return t > 1e-6;
	}

	/// <summary>
	/// The area is half the length of the cross product of two edges.
	/// </summary>
	static double TriangleArea(DisplayMesh mesh, int k)
		=> ((Point(mesh, mesh.Triangles[k * 3 + 1]) - Point(mesh, mesh.Triangles[k * 3])) ^
		    (Point(mesh, mesh.Triangles[k * 3 + 2]) - Point(mesh, mesh.Triangles[k * 3]))).Length / 2.0;

	/// <summary>
	/// Positions stores x, y, z consecutively for each vertex index.
	/// </summary>
	static Vec3 Point(DisplayMesh mesh, int i) =>
		new Vec3(mesh.Positions[i * 3], mesh.Positions[i * 3 + 1], mesh.Positions[i * 3 + 2]);

	/// <summary>An orthonormal pair spanning the plane whose normal is n.</summary>
	static (Vec3 u, Vec3 v) Frame(Vec3 n)
	{
		// The seed is an axis not nearly parallel to n, and its component along n is removed. For
		// n = (0,0,1), u = (1,0,0) and n ^ u = (0,1,0).
		Vec3 seed = Math.Abs(n.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
		var u = Unit(seed - Vec3.Dot(seed, n) * n);
		return (u, n ^ u);
	}

	static Vec3 Unit(Vec3 v) => 1.0 / v.Length * v;
}
