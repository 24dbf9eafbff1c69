/*
 * The boundary representation of one placed part: its faces, each on a plane, a cylinder or some
 * other surface and bounded by an outline and holes of curves, and its vertices. Faces and
 * curves are classes, so a face is known by its identity. A face's area and a curve's points are
 * functions handed in by the reader, so a face's area is worked out only when it is read.
 */
namespace truNC.Model;

/// <summary>A part's faces and vertices, in the reader's order.</summary>
public sealed class Brep
{
	public Brep(IReadOnlyList<BrepFace> faces, IReadOnlyList<Vec3> vertices)
	{
		Faces = faces;
		Vertices = vertices;
	}

	public IReadOnlyList<BrepFace> Faces { get; }
	public IReadOnlyList<Vec3> Vertices { get; }
}

/// <summary>One face: its surface, its outer loop, its inner loops and its vertices.</summary>
public sealed class BrepFace
{
	readonly Lazy<double> _area;

	public BrepFace(BrepSurface surface, IReadOnlyList<BrepCurve> outline,
		IReadOnlyList<IReadOnlyList<BrepCurve>> holes, IReadOnlyList<Vec3> vertices, Func<double> area)
	{
		Surface = surface;
		Outline = outline;
		Holes = holes;
		Vertices = vertices;
		_area = new Lazy<double>(area);
	}

	public BrepSurface Surface { get; }
	public IReadOnlyList<BrepCurve> Outline { get; }
	public IReadOnlyList<IReadOnlyList<BrepCurve>> Holes { get; }
	public IReadOnlyList<Vec3> Vertices { get; }
	/// <summary>mm², worked out on the first read.</summary>
	public double Area => _area.Value;
}

/// <summary>The surface a face lies on.</summary>
public abstract class BrepSurface
{
}

/// <summary>A plane through Location; Normal need not be unit length.</summary>
public sealed class BrepPlane(Vec3 location, Vec3 normal) : BrepSurface
{
	public Vec3 Location { get; } = location;
	public Vec3 Normal { get; } = normal;
}

/// <summary>A cylinder whose axis runs through Location along Axis.</summary>
public sealed class BrepCylinder(Vec3 location, Vec3 axis, double radius) : BrepSurface
{
	public Vec3 Location { get; } = location;
	public Vec3 Axis { get; } = axis;
	public double Radius { get; } = radius;
}

/// <summary>Any other surface, known only by its kind, such as "toroidal".</summary>
public sealed class BrepOtherSurface(string kind) : BrepSurface
{
	public string Kind { get; } = kind;
}

/// <summary>An edge curve: its length and its points for t from 0 (start) to 1 (end).</summary>
public abstract class BrepCurve(double length, Func<double, Vec3> pointAt)
{
	public double Length { get; } = length;
	public Vec3 PointAt(double t) => pointAt(t);
}

public sealed class BrepLine(Vec3 start, Vec3 end, double length, Func<double, Vec3> pointAt)
	: BrepCurve(length, pointAt)
{
	public Vec3 Start { get; } = start;
	public Vec3 End { get; } = end;
}

/// <summary>
/// A full circle (IsArc false, Sweep 2π) or an arc from Start to End. Sweep is signed in radians:
/// positive turns counter-clockwise about Normal.
/// </summary>
public sealed class BrepCircle(Vec3 center, double radius, Vec3 normal, bool isArc, double sweep,
	Vec3 start, Vec3 end, double length, Func<double, Vec3> pointAt) : BrepCurve(length, pointAt)
{
	public Vec3 Center { get; } = center;
	public double Radius { get; } = radius;
	public Vec3 Normal { get; } = normal;
	public bool IsArc { get; } = isArc;
	public double Sweep { get; } = sweep;
	public Vec3 Start { get; } = start;
	public Vec3 End { get; } = end;
}

/// <summary>Any other edge curve, such as an ellipse or a spline.</summary>
public sealed class BrepOtherCurve(double length, Func<double, Vec3> pointAt) : BrepCurve(length, pointAt)
{
}
