/*
 * Checks a flat part face and turns it into a 2D plate profile. Profile refuses the face early if
 * it is not flat, if it has no known outside, or if an opening has no equal opening on a parallel
 * face behind it. Only then are its loops laid into a 2D frame built from the face, moved so the
 * outline's lowest corner sits at the origin, and checked for closure. The through check flattens
 * loops into exact pieces plus sample points, and two loops match when each one's samples lie
 * within Tol of the other's pieces.
 */
namespace truNC.Export.Dxf;

using truNC.Model;

/// <summary>
/// Gives any flat part face the profile a plate drawing is made of: its outline at its
/// full extent, its openings at their full extent, and the face's plane.
/// </summary>
public static class FaceProfiler
{
    /// <summary>Said when an opening's walls do not run the way of its export face.</summary>
    public const string NotThroughText =
        "an opening in its export face does not go straight through (blind hole or pocket)";
    // Measured in the drawing's units, as the rest of the profile is.
    private const double Tol = 0.01;
    /// <summary>
    /// Used on the absolute dot product of two unit normals, so a value such as 0.9999995 still
    /// counts as parallel.
    /// </summary>
    private const double AngleTol = 1e-06;

    /// <summary>
    /// The face named by the index in the geometry, as its profile.
    /// </summary>
    public static FaceProfileResult Profile(PartGeometry geometry, int faceIndex)
    {
        var brep = geometry.Brep;
        if (faceIndex < 0 || faceIndex >= brep.Faces.Count || !FaceGeometry.IsFlat(brep.Faces[faceIndex]))
            return new FaceProfileResult(null, ExportFaces.NotFlatText);

        var face = brep.Faces[faceIndex];
        if (FaceGeometry.OutwardNormal(geometry, faceIndex) is not {} n)
            return new FaceProfileResult(null, "it cannot be told which side of its export face is outside");

        // Runs on the 3D faces before any projecting or shifting, so a blind opening is refused
        // before a profile is built.
        string? blind = OpeningProblem(brep, faceIndex, n);
        if (blind != null)
            return new FaceProfileResult(null, blind);

        var (u, w) = Frame(face, n);
        var outline = face.Outline.Select(e => PlateRecognizer.ToProfile(e, n, u, w)).ToList();
        var holes = face.Holes.Select(h => h.Select(e => PlateRecognizer.ToProfile(e, n, u, w)).ToList()).ToList();
        var (minX, minY, maxX, maxY) = PlateRecognizer.Extent(outline);
        // The offset comes from the outline alone and is also applied to the holes, so the
        // openings keep their place inside it; an extent starting at (12, -3) is moved by (-12,
        // 3).
        outline = outline.Select(e => PlateRecognizer.Shift(e, -minX, -minY)).ToList();
        holes = holes.Select(h => h.Select(e => PlateRecognizer.Shift(e, -minX, -minY)).ToList()).ToList();

        // Only the first failure is reported: the outline first, then openings numbered from 1.
        string? bad = PlateRecognizer.CheckClosed(outline, "outline")
                      ?? holes.Select((h, i) => PlateRecognizer.CheckClosed(h, $"opening {i + 1}")).FirstOrDefault(r => r != null);
        if (bad != null)
            return new FaceProfileResult(null, bad);

        return new FaceProfileResult(new PlateProfile(0, outline, holes, maxX - minX, maxY - minY), null);
    }

    /// <summary>
    /// What is wrong with the openings of a face, if anything. A drawing does not say whether an opening goes all the way through.
    /// </summary>
    public static string? OpeningProblem(Brep brep, int faceIndex, Vec3 outward)
    {
        var face = brep.Faces[faceIndex];
        if (face.Holes.Count == 0)
            return null;
        // The cast throws unless the face's surface is a BrepPlane, so callers must pass a flat
        // face.
        var origin = ((BrepPlane)face.Surface).Location;
        var (u, w) = Frame(face, outward);

        // Exit candidates are other flat faces with openings, parallel to this face, and lying
        // more than Tol behind it along the outward normal. Their openings are projected with this
        // face's axes, which drops the depth, so equal openings land on top of each other.
        var exits = brep.Faces
            .Where((f, i) => i != faceIndex && FaceGeometry.IsFlat(f) && f.Holes.Count > 0
                             && Math.Abs(Math.Abs(Vec3.Dot(FaceGeometry.PlaneNormal(f), outward)) - 1) < AngleTol
                             && Vec3.Dot(outward, origin - ((BrepPlane)f.Surface).Location) > Tol)
            .SelectMany(f => f.Holes)
            .Select(h => Flat(h, u, w))
            .ToList();

        foreach (var loop in face.Holes)
        {
            var shape = Flat(loop, u, w);
            if (!exits.Any(exit => SameShape(shape, exit)))
                return NotThroughText;
        }
        return null;
    }

    /// <summary>
    /// Two in-plane axes of the face: along its longest outline edge, pointed so that its largest component is positive, or, for a face with no usable edge, the X or Y axis laid into its plane.
    /// </summary>
    private static (Vec3 u, Vec3 w) Frame(BrepFace face, Vec3 n)
    {
        var edge = face.Outline.OfType<BrepLine>().OrderByDescending(l => l.Length).FirstOrDefault();
        Vec3 b;
        // Flipping so the largest component is positive gives the same axes however the edge
        // happens to run: an edge running along (0, -1, 0) becomes (0, 1, 0).
        if (edge is { Length: > Tol })
        {
            b = Unit(edge.End - edge.Start);
            var component = new[] { b.X, b.Y, b.Z };
            var major = Enumerable.Range(0, 3).OrderByDescending(i => Math.Abs(component[i])).First();
            if (component[major] < 0)
                b = -1.0 * b;
        }
        else
        {
            b = Reject(new Vec3(1, 0, 0), n);
            // A short rejected X axis means the normal runs close to X, so the Y axis is projected
            // instead.
            if (b.Length < 0.5)
                b = Reject(new Vec3(0, 1, 0), n);
            b = Unit(b);
        }
        return (b, n ^ b);
    }

    private static FlatLoop Flat(IReadOnlyList<BrepCurve> loop, Vec3 u, Vec3 w)
    {
        (double X, double Y) Point(Vec3 p) => (Vec3.Dot(u, p), Vec3.Dot(w, p));
        var pieces = new List<Piece>();
        var samples = new List<(double X, double Y)>();
        foreach (var curve in loop)
        {
            // Samples serve as probes: five points for a line, 25 for anything else.
            int n = curve is BrepLine ? 4 : 24;
            for (int i = 0; i <= n; i++)
                samples.Add(Point(curve.PointAt((double)i / n)));
            switch (curve)
            {
                case BrepLine line:
                    var (x1, y1) = Point(line.Start);
                    var (x2, y2) = Point(line.End);
                    pieces.Add(new Segment(x1, y1, x2, y2));
                    break;
                case BrepCircle circle:
                    var (cx, cy) = Point(circle.Center);
                    pieces.Add(new Round(cx, cy, circle.Radius));
                    break;
                default:
                    // Curves other than lines and circles are compared as a 65-point polyline.
                    pieces.Add(new Points(Enumerable.Range(0, 65).Select(i => Point(curve.PointAt(i / 64.0))).ToList()));
                    break;
            }
        }
        return new FlatLoop(pieces, samples);
    }

    /// <summary>
    /// The test runs both ways, so a small opening does not match part of a larger one.
    /// </summary>
    private static bool SameShape(FlatLoop a, FlatLoop b) =>
        a.Samples.All(p => b.Pieces.Any(q => Distance(q, p) <= Tol))
        && b.Samples.All(p => a.Pieces.Any(q => Distance(q, p) <= Tol));

    private static double Distance(Piece piece, (double X, double Y) p) => piece switch
    {
        Segment s => SegmentDistance(s.X1, s.Y1, s.X2, s.Y2, p),
        Round r => Math.Abs(Math.Sqrt((p.X - r.CX) * (p.X - r.CX) + (p.Y - r.CY) * (p.Y - r.CY)) - r.R),
        Points q => Enumerable.Range(0, q.Pts.Count - 1)
                            .Min(i => SegmentDistance(q.Pts[i].X, q.Pts[i].Y, q.Pts[i + 1].X, q.Pts[i + 1].Y, p)),
        _ => double.MaxValue,
    };

    private static double SegmentDistance(double x1, double y1, double x2, double y2, (double X, double Y) p)
    {
        double dx = x2 - x1, dy = y2 - y1;
        double length2 = dx * dx + dy * dy;
        // The point is projected onto the segment and clamped to its ends; a zero-length segment
        // measures to its start. For (0,0)-(10,0) and point (15,3), the parameter 1.5 is clamped
        // to 1, giving a distance of about 5.83.
        double u = length2 == 0 ? 0 : Math.Clamp(((p.X - x1) * dx + (p.Y - y1) * dy) / length2, 0, 1);
        double ex = x1 + u * dx - p.X, ey = y1 + u * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    private static Vec3 Unit(Vec3 v) => 1.0 / v.Length * v;
    /// <summary>
    /// Removes the part of v along n, which assumes n has unit length.
    /// </summary>
    private static Vec3 Reject(Vec3 v, Vec3 n) => v - Vec3.Dot(v, n) * n;

    /// <summary>
    /// A curve in the face's 2D frame: a straight run, a circle, or anything else as its points.
    /// </summary>
    private abstract record Piece;
    private sealed record Segment(double X1, double Y1, double X2, double Y2) : Piece;
    private sealed record Round(double CX, double CY, double R) : Piece;
    private sealed record Points(IReadOnlyList<(double X, double Y)> Pts) : Piece;
    /// <summary>
    /// Pieces are the exact shape other loops are measured against; Samples are this loop's own
    /// probe points.
    /// </summary>
    private sealed record FlatLoop(IReadOnlyList<Piece> Pieces, IReadOnlyList<(double X, double Y)> Samples);
}
