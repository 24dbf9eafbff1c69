/*
 * Decides whether a solid is a plate of even thickness and, if so, flattens one of its two largest
 * planar faces into a 2D profile that starts at the origin. Recognize checks in order: the two
 * largest planes must be parallel and apart, every other face must be square to them, and every
 * vertex must lie in one of the two planes. It then builds an in-plane frame, maps the edges
 * through ToProfile, moves them using Extent and Shift, and tests each loop with CheckClosed. Any
 * failure returns a result holding only a reason.
 */
using truNC.Model;

namespace truNC.Export.Dxf;

public static class PlateRecognizer
{
    private const double AngleTol = 1e-6;
    private const double LengthTol = 0.01;
    private const int CurveSegments = 32;

    public static PlateResult Recognize(Brep brep, bool fromOppositeFace = false, bool flipX = false)
    {
        var faces = brep.Faces;

        // Planar faces sorted largest first, so the first two are taken as the plate's broad
        // faces.
        var flats = faces.Where(f => f.Surface is BrepPlane)
            .Select(f => (f, area: f.Area))
            .OrderByDescending(p => p.area)
            .ToList();
        if (flats.Count < 2)
            return No("fewer than two flat faces");

        var (big1, _) = flats[0];
        var (big2, _) = flats[1];
        var n1 = Unit(((BrepPlane)big1.Surface).Normal);
        var n2 = Unit(((BrepPlane)big2.Surface).Normal);
        // Normals pointing the same way or opposite ways both pass; only the angle between the
        // planes matters.
        if (Math.Abs(Math.Abs(Dot(n1, n2)) - 1.0) > AngleTol)
            return No("its two largest flat faces are not parallel");

        // Orient the thickness axis the same way whichever pair we pick: the
        // largest component positive must always be used.
        var comps = new[] { n1.X, n1.Y, n1.Z };
        // Example: a normal of (0, 0, -1) has its largest component in Z and it is negative, so it
        // is flipped to (0, 0, 1).
        int axis = Enumerable.Range(0, 3).OrderByDescending(i => Math.Abs(comps[i])).First();
        if (comps[axis] < 0)
            n1 = -1.0 * n1;

        var p1 = ((BrepPlane)big1.Surface).Location;
        var p2 = ((BrepPlane)big2.Surface).Location;
        // These are the offsets of the two planes along the oriented normal; their difference is
        // the thickness, and the face with the larger offset becomes upper.
        double offset1 = Dot(n1, p1);
        double offset2 = Dot(n1, p2);
        double thickness = Math.Abs(offset2 - offset1);
        if (thickness < LengthTol)
            return No("its two largest flat faces lie in the same plane");

        var upper = offset2 > offset1 ? big2 : big1;
        double minD = Math.Min(offset1, offset2);
        double maxD = Math.Max(offset1, offset2);

        foreach (var face in faces)
        {
            if (ReferenceEquals(face, big1) || ReferenceEquals(face, big2))
                continue;
            switch (face.Surface)
            {
                case BrepPlane pl:
                {
                    // A side plane must be square to the broad faces (along near 0) or parallel to
                    // them (along near 1); a parallel plane lying between them is still refused by
                    // the vertex check below.
                    double along = Math.Abs(Dot(Unit(pl.Normal), n1));
                    if (along > AngleTol && Math.Abs(along - 1.0) > AngleTol)
                        return No("a flat face is not square to its two largest flat faces");
                    break;
                }
                case BrepCylinder cy:
                    // A cylinder's axis must run along the thickness direction, so round holes and
                    // rounded edges pass straight through the plate.
                    if (Math.Abs(Math.Abs(Dot(Unit(cy.Axis), n1)) - 1.0) > AngleTol)
                        return No("a curved face is not square to its two largest flat faces");
                    break;
                case BrepOtherSurface other:
                    return No($"it has a {Describe(other.Kind)} face");
            }
        }

        // Example: with planes at offsets 0 and 20, a vertex at offset 10 is more than LengthTol
        // from both, so the solid is refused.
        foreach (var v in brep.Vertices)
        {
            double d = Dot(n1, v);
            if (Math.Abs(d - minD) > LengthTol && Math.Abs(d - maxD) > LengthTol)
                return No("it is not the same thickness everywhere");
        }

        // lower is the broad face that is not upper; with fromOppositeFace the profile is read
        // from it, viewed along the reversed normal.
        var lower = ReferenceEquals(upper, big1) ? big2 : big1;
        var chosen = fromOppositeFace ? lower : upper;
        var outward = fromOppositeFace ? -1.0 * n1 : n1;

        // In-plane axis: world X projected onto the chosen face, or world Y
        // when X runs almost along the face normal.
        var alongX = Reject(new Vec3(1.0, 0.0, 0.0), outward);
        // The projection of unit X has length sqrt(1 - x²), where x is the normal's X component,
        // so Y takes over once |x| exceeds about 0.87.
        if (alongX.Length < 0.5)
            alongX = Reject(new Vec3(0.0, 1.0, 0.0), outward);
        alongX = Unit(alongX);

        if (fromOppositeFace && flipX)
            alongX = -1.0 * alongX;

        // normal = alongX ^ (outward ^ alongX) equals outward, because alongX is a unit vector
        // square to it; it serves as the viewing normal that sets each arc's direction.
        var alongY = outward ^ alongX;
        var normal = alongX ^ alongY;
        var outer = chosen.Outline.Select(e => ToProfile(e, normal, alongX, alongY)).ToList();
        var holes = chosen.Holes
            .Select(h => h.Select(e => ToProfile(e, normal, alongX, alongY)).ToList())
            .ToList();

        // Move the profile so its extent starts at the origin.
        var (minX, minY, maxX, maxY) = Extent(outer);
        outer = outer.Select(e => Shift(e, -minX, -minY)).ToList();
        holes = holes.Select(h => h.Select(e => Shift(e, -minX, -minY)).ToList()).ToList();

        // The outline is tested first, then the holes in order; only the first problem is
        // reported, with holes numbered from 1.
        string problem = CheckClosed(outer, "outline") ??
            holes.Select((h, i) => CheckClosed(h, $"hole {i + 1}")).FirstOrDefault(r => r != null);
        if (problem != null)
            return No(problem);

        // Width and height come from the extent taken before the move, and the move does not
        // change them.
        return new PlateResult(new PlateProfile(
                thickness,
                outer,
                holes,
                maxX - minX,
                maxY - minY),
            null, upper, lower);
    }

    private static PlateResult No(string reason) => new(null, reason, null, null);

    /// <summary>
    /// Maps an edge to 2D by dotting its points with u and w; n only decides which way an arc
    /// turns.
    /// </summary>
    internal static ProfileEntity ToProfile(BrepCurve curve, Vec3 n, Vec3 u, Vec3 w)
    {
        (double x, double y) At(Vec3 p) => (Dot(u, p), Dot(w, p));
        switch (curve)
        {
            case BrepLine line:
            {
                var (x1, y1) = At(line.Start);
                var (x2, y2) = At(line.End);
                return new ProfileLine(x1, y1, x2, y2);
            }
            case BrepCircle c:
            {
                var (cx, cy) = At(c.Center);
                // A circle whose sweep is a full turn within 1e-9 is written as a whole circle,
                // not an arc.
                if (!c.IsArc || Math.Abs(Math.Abs(c.Sweep) - 2 * Math.PI) < 1e-9)
                    return new ProfileCircle(cx, cy, c.Radius);

                var (x1, y1) = At(c.Start);
                var (x2, y2) = At(c.End);
                // Atan2 gives angles in (-180, 180] degrees, so start and end angles can be
                // negative.
                double a1 = Deg(Math.Atan2(y1 - cy, x1 - cx));
                double a2 = Deg(Math.Atan2(y2 - cy, x2 - cx));
                // Report it counter-clockwise.
                bool ccw = (c.Sweep > 0) == (Dot(Unit(c.Normal), n) > 0);
                return ccw ? new ProfileArc(cx, cy, c.Radius, a1, a2)
                           : new ProfileArc(cx, cy, c.Radius, a2, a1);
            }
            default:
            {
                // Any other curve is sampled at CurveSegments + 1 evenly spaced parameters from 0
                // to 1, which gives 32 straight segments.
                var pts = Enumerable.Range(0, CurveSegments + 1)
                    .Select(i => At(curve.PointAt(i / (double)CurveSegments)))
                    .ToList();
                return new ProfilePolyline(pts);
            }
        }
    }

    /// <summary>
    /// Every end point of a boundary has to meet another one; a boundary
    /// that does not join up is refused.
    /// </summary>
    internal static string? CheckClosed(IReadOnlyList<ProfileEntity> loop, string what)
    {
        if (loop.Count == 1 && loop[0] is ProfileCircle)
            return null;

        var ends = loop.SelectMany(Ends).ToList();
        foreach (var p in ends)
        {
            // The count includes p itself, so a joined end gives 2 and a loose end gives 1.
            // Circles inside a longer loop add no ends.
            int joins = ends.Count(q => Math.Abs(q.x - p.x) < LengthTol && Math.Abs(q.y - p.y) < LengthTol);
            if (joins % 2 != 0)
                return $"its {what} does not close (gap near {p.x:F2}, {p.y:F2} mm)";
        }
        return null;
    }

    private static IEnumerable<(double x, double y)> Ends(ProfileEntity e) => e switch
    {
        ProfileLine l => [(l.X1, l.Y1), (l.X2, l.Y2)],
        ProfileArc a => [Polar(a, a.StartDeg), Polar(a, a.EndDeg)],
        ProfilePolyline p => [p.Points[0], p.Points[^1]],
        _ => Array.Empty<(double, double)>(),
    };

    private static (double x, double y) Polar(ProfileArc a, double deg) =>
    (
        a.CX + a.R * Math.Cos(deg * Math.PI / 180),
        a.CY + a.R * Math.Sin(deg * Math.PI / 180)
    );

    internal static (double minX, double minY, double maxX, double maxY) Extent(IEnumerable<ProfileEntity> entities)
    {
        // Because these start at the extreme values, an empty input returns MaxValue minimums and
        // MinValue maximums.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        void Add(double x, double y)
        {
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
        }
        foreach (var e in entities)
        {
            switch (e)
            {
                case ProfileLine l: Add(l.X1, l.Y1); Add(l.X2, l.Y2); break;
                case ProfileCircle c: Add(c.CX - c.R, c.CY - c.R); Add(c.CX + c.R, c.CY + c.R); break;
                case ProfileArc a:
                {
                    // Include the cardinal points the arc passes through.
                    var (sx, sy) = Polar(a, a.StartDeg); Add(sx, sy);
                    var (ex, ey) = Polar(a, a.EndDeg); Add(ex, ey);
                    // Example: an arc from 350 to 10 has sweep 20, and angle 0 lies 10 past its
                    // start, so the point at 0 degrees is included.
                    double sweep = ((a.EndDeg - a.StartDeg) % 360 + 360) % 360;
                    for (int d = 0; d < 360; d += 90)
                    {
                        double along = ((d - a.StartDeg) % 360 + 360) % 360;
                        if (along <= sweep) { var (x, y) = Polar(a, d); Add(x, y); }
                    }
                    break;
                }
                case ProfilePolyline p:
                    foreach (var (x, y) in p.Points) Add(x, y);
                    break;
            }
        }
        return (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Arcs keep their angles and only their centre moves; unknown entity kinds are returned
    /// unchanged.
    /// </summary>
    internal static ProfileEntity Shift(ProfileEntity e, double dx, double dy) => e switch
    {
        ProfileLine l => new ProfileLine(l.X1 + dx, l.Y1 + dy, l.X2 + dx, l.Y2 + dy),
        ProfileCircle c => new ProfileCircle(c.CX + dx, c.CY + dy, c.R),
        ProfileArc a => a with { CX = a.CX + dx, CY = a.CY + dy },
        ProfilePolyline p => new ProfilePolyline(p.Points.Select(q => (q.X + dx, q.Y + dy)).ToList()),
        _ => e,
    };

    private static string Describe(string kind) => kind switch
    {
        "toroidal" => "toroidal (rounded)",
        _ => kind,
    };

    private static double Dot(Vec3 a, Vec3 b) => Vec3.Dot(a, b);
    private static Vec3 Unit(Vec3 v) => (1.0 / v.Length) * v;
    private static Vec3 Reject(Vec3 v, Vec3 n) => v - Dot(v, n) * n;
    private static double Deg(double rad) => rad * 180.0 / Math.PI;
}
