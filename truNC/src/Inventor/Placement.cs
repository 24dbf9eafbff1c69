/*
 * Converts an occurrence's transformation into a rotation and a millimetre translation, composes
 * nested placements down an assembly chain, and lifts part geometry into the shared frame. That
 * geometry is breps with their faces, curves and vertices, plus display meshes. Positions get
 * rotation plus translation, while normals, axes and directions get rotation only. Arc sweeps are
 * multiplied by the sign of the rotation's determinant, so mirrored instances keep their arcs
 * turning the right way.
 */
using truNC.Model;

namespace truNC.Inventor;

/// <summary>A rigid placement - rotation plus translation. It maps a part's own
/// coordinates to an occurrence's absolute position.</summary>
internal sealed class Placement
{
    private readonly double[] _r;                // row-major 3x3
    private readonly Vec3 _t;                    // translation, mm

    private Placement(double[] r, Vec3 t) { _r = r; _t = t; }

    /// <summary>Inventor's ComponentOccurrence.Transformation. Cm is Inventor's
    /// model unit, and the scale goes to mm.</summary>
    public static Placement FromInventor(dynamic matrix, double mmPerCm)
    {
        // Only the upper-left 3x3 is copied, with 1-based cells mapped to 0-based indices, and the
        // rotation is unitless, so it is not scaled.
        var r = new double[9];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
                r[i * 3 + j] = (double)matrix.Cell(i + 1, j + 1);
        }
        // The fourth column holds the translation in centimetres, so 2.5 cm with mmPerCm of 10
        // becomes 25 mm.
        var t = new Vec3(
            (double)matrix.Cell(1, 4) * mmPerCm,
            (double)matrix.Cell(2, 4) * mmPerCm,
            (double)matrix.Cell(3, 4) * mmPerCm);
        return new Placement(r, t);
    }

    public static Placement Identity { get; } = new(new[] { 1.0, 0, 0, 0, 1, 0, 0, 0, 1 }, new Vec3(0, 0, 0));
    /// <summary>
    /// Only the shared Identity instance counts here, so an identity matrix built elsewhere takes
    /// the full composition path.
    /// </summary>
    public bool IsIdentity => ReferenceEquals(this, Identity);

    /// <summary>The placement of a child once this placement is composed in.</summary>
    public Placement Then(Placement child)
    {
        if (child.IsIdentity) return this;
        if (IsIdentity) return child;
        var r = new double[9];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
                r[i * 3 + j] = _r[i * 3 + 0] * child._r[0 * 3 + j]
                             + _r[i * 3 + 1] * child._r[1 * 3 + j]
                             + _r[i * 3 + 2] * child._r[2 * 3 + j];
        }
        // The rotation is this times child, and the child's offset is carried through this
        // placement: an unrotated parent shifting by (100,0,0) with a child shifting by (0,5,0)
        // gives (100,5,0).
        return new Placement(r, Point(child._t));
    }

    /// <summary>An absolute position, from the part's own coordinates.</summary>
    public Vec3 Point(Vec3 p) => Direction(p) + _t;

    /// <summary>A direction is rotation only - a normal, an axis, a sweep.</summary>
    public Vec3 Direction(Vec3 v) => new(
        _r[0] * v.X + _r[1] * v.Y + _r[2] * v.Z,
        _r[3] * v.X + _r[4] * v.Y + _r[5] * v.Z,
        _r[6] * v.X + _r[7] * v.Y + _r[8] * v.Z);

    /// <summary>The sign of the rotation's determinant: 1 where right-handed, -1
    /// where mirrored.</summary>
    private double Handedness => Math.Sign(
        _r[0] * (_r[4] * _r[8] - _r[5] * _r[7]) -
        _r[1] * (_r[3] * _r[8] - _r[5] * _r[6]) +
        _r[2] * (_r[3] * _r[7] - _r[4] * _r[6]));

    /// <summary>A brep, lifted into world coordinates.</summary>
    public Brep Apply(Brep brep) => new(
        brep.Faces.Select(Apply).ToList(),
        brep.Vertices.Select(Point).ToList());

    private BrepFace Apply(BrepFace f)
    {
        BrepSurface surface = f.Surface switch
        {
            BrepPlane p    => new BrepPlane(Point(p.Location), Direction(p.Normal)),
            BrepCylinder c => new BrepCylinder(Point(c.Location), Direction(c.Axis), c.Radius),
            var s          => s
        };
        // The area is read lazily from the source face, since rotation and translation leave it
        // unchanged.
        return new BrepFace(
            surface,
            f.Outline.Select(Apply).ToList(),
            f.Holes.Select(h => (IReadOnlyList<BrepCurve>)h.Select(Apply).ToList()).ToList(),
            f.Vertices.Select(Point).ToList(),
            () => f.Area);
    }

    /// <summary>
    /// A mirror reverses the turning direction, so a sweep of 90 under a mirrored placement becomes
    /// -90, while lengths and radii carry over unchanged.
    /// </summary>
    private BrepCurve Apply(BrepCurve c) => c switch
    {
        BrepLine l   => new BrepLine(Point(l.Start), Point(l.End), l.Length,
                          t => Point(l.PointAt(t))),
        BrepCircle k => new BrepCircle(Point(k.Center), k.Radius, Direction(k.Normal),
                          k.IsArc, k.Sweep * Handedness, Point(k.Start), Point(k.End),
                          k.Length, t => Point(k.PointAt(t))),
        _            => new BrepOtherCurve(c.Length, t => Point(c.PointAt(t)))
    };

    /// <summary>
    /// Triangle indices are reused as they are, because only the positions move.
    /// </summary>
    public DisplayMesh Apply(DisplayMesh m) => new(
        Points(m.Positions), m.Triangles, Points(m.EdgePoints));

    private double[] Points(double[] xyz)
    {
        var o = new double[xyz.Length];
        // Only whole xyz triples are transformed, and any trailing one or two values stay zero in
        // the output.
        for (int i = 0; i + 2 < xyz.Length; i += 3)
        {
            var p = Point(new Vec3(xyz[i], xyz[i + 1], xyz[i + 2]));
            o[i] = p.X; o[i + 1] = p.Y; o[i + 2] = p.Z;
        }
        return o;
    }
}
