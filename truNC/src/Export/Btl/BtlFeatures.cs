/*
 * Finds the drilled holes and box-shaped notches of one timber member from its boundary faces,
 * working in the member's local frame, where axis 0 runs along the length, 1 across the height and
 * 2 across the width. Cylinder faces are first gathered into circles, and each circle must go
 * fully round, have a single diameter and start at a member face; a blind hole also claims its
 * flat bottom. The remaining flat faces then split the stock into a grid of cells, each marked cut
 * away or kept by a ray count, and connected cut-away cells become notches. The first shape that
 * fails a check ends the search with its reason, and nothing found before it is returned.
 */
using truNC.Model;

namespace truNC.Export.Btl;

/// <summary>
/// Picks holes and notches out of a solid's boundary.
/// A round face is a hole when its cylinders go all the way round a line square to a long
/// face; a box cut open on the member's outer faces is its notches, one per connected set
/// of cells of face planes. Anything else says why.
/// </summary>
public static class BtlFeatures
{
    public const string HoleInNotchText = "a hole starts inside a notch (not supported yet)";

    public const string BlindNoBottomText = "a blind hole has no flat bottom (not supported yet)";

    public const string HoleNotThroughText = "a hole does not start at a face of the member (not supported yet)";

    public const string NotchNotBoxText = "a notch is not one rectangular box " +
                                         "(an L-shaped or stepped notch is not supported yet)";

    public const string EndPocketText = "a pocket in an end face (not supported yet)";

    public const string NotRoundHoleText = "a curved face that is not a whole round hole, e.g. a rounded corner (not supported yet)";

    public const string CounterboreText = "a hole with a counterbore or a step in its diameter (not supported yet)";

    private const double Tol = 0.01;

    public static BtlFeatureResult Find(Brep brep, BtlFrame frame, TimberMember member)
    {
        Vec3 Local(Vec3 p) => frame.Local(p);

        // Which local axis a world direction lies along: 0-2, or -1 when it lies along none.
        int Axis(Vec3 worldDir)
        {
            // The direction is made unit length first, so a component above 1 - 1e-6 means it is
            // parallel to that axis, pointing either way; a direction with a largest component of
            // 0.99 lies on no axis.
            Vec3 d = frame.LocalDirection(Unit(worldDir));
            double[] a = [Math.Abs(d.X), Math.Abs(d.Y), Math.Abs(d.Z)];
            for (int axis = 0; axis < 3; axis++)
                if (a[axis] > 1 - 1e-6) return axis;
            return -1;
        }

        // Stock size by local axis, so stock[axis] is the member's extent along that axis, and
        // At(p, axis) for a point on the member runs from 0 to it.
        double[] stock = [member.Length, member.Height, member.Width];

        List<BtlHole> holes = new();

        // The bottom of a blind hole, kept apart from the notch to follow.
        HashSet<BrepFace> holeBottoms = [];

        List<BrepFace> cylinders = brep.Faces.Where(f => f.Surface is BrepCylinder).ToList();
        List<(int Axis, Vec3 Centre, double Radius, List<BrepFace> Faces)> circles = new();
        foreach (BrepFace f in cylinders)
        {
            BrepCylinder c = (BrepCylinder)f.Surface!;
            int axis = Axis(c.Axis);
            // Only holes along Y or Z pass; a cylinder along X, or a tilted one, ends the search.
            if (axis is not (1 or 2))
                return BtlFeatureResult.No("a hole is not square to a long face (not supported yet)");

            // Any point on the axis serves, taken in local coordinates.
            Vec3 at = Local(c.Location);
            // Pieces of one cylinder that edges have split join into one circle when they share
            // axis and radius and have the same centre across the axis, compared on X and on
            // At(.., 3 - axis), which is Z for a Y hole and Y for a Z hole; the coordinate along
            // the axis is left out because the axis point can lie anywhere on the line.
            int joined = circles.FindIndex(x => x.Axis == axis && Math.Abs(x.Radius - c.Radius) <= Tol &&
                                                Math.Abs(x.Centre.X - at.X) <= Tol &&
                                                Math.Abs(At(x.Centre, 3 - axis) - At(at, 3 - axis)) <= Tol);
            if (joined < 0)
                circles.Add((axis, at, c.Radius, [f]));
            else
                circles[joined].Faces.Add(f);
        }

        foreach ((int axis, Vec3 centre, double r, List<BrepFace> faces) in circles)
        {
            // The faces must go all the way round: no gap in angle wider than a quarter turn.
            // Another circle on the same line is a counterbore or a step.
            List<double> angles = faces
                .SelectMany(f => FaceGeometry.Boundaries(f)).SelectMany(l => l)
                .Concat(faces.SelectMany(f => f.Vertices))
                .Select(Local).Select(p => Math.Atan2(axis == 1 ? p.Z - centre.Z : p.Y - centre.Y, p.X - centre.X))
                .OrderBy(a => a).ToList();
            // The search starts from the gap that wraps from the last angle back round to the
            // first; with no points that gap is a full turn and the face is rejected. A
            // quarter-round fillet covers about pi/2 of angle, which leaves a wrap gap of about
            // 3pi/2, so it fails.
            double largest = angles.Count == 0 ? Math.PI * 2 : Math.PI * 2 - (angles[^1] - angles[0]);
            for (int i = 1; i < angles.Count; i++)
                largest = Math.Max(largest, angles[i] - angles[i - 1]);
            if (largest > Math.PI / 2)
                return BtlFeatureResult.No(NotRoundHoleText);
            // Pieces with the same radius on this line were already joined above, so a second
            // circle here must have a different radius.
            if (circles.Count(x => x.Axis == axis && Math.Abs(x.Centre.X - centre.X) <= Tol &&
                                   Math.Abs(At(x.Centre, 3 - axis) - At(centre, 3 - axis)) <= Tol) > 1)
                return BtlFeatureResult.No(CounterboreText);

            List<double> along = faces.SelectMany(f => FaceGeometry.Boundaries(f)).SelectMany(l => l)
                .Concat(faces.SelectMany(f => f.Vertices))
                .Select(Local).Select(p => At(p, axis)).ToList();
            // top and bottom are the least and greatest depth the hole reaches along its axis.
            // from means it reaches the face at 0, and to means the opposite face at stock[axis];
            // on a 200-high member, a Y hole from 0 to 60 is blind and enters at Y = 0.
            double top = along.Min();
            double bottom = along.Max();
            double length = stock[axis];

            bool from = top <= Tol;
            bool to = bottom >= length - Tol;

            // A hole that reaches neither face of the member starts inside a notch.
            if (!(from || to))
                return BtlFeatureResult.No(HoleInNotchText);
            bool through = from && to;
            if (!through)
            {
                // The blind end is the end away from the entry face. Its bottom must be a flat
                // face square to the axis, at that depth, with every outline point within the
                // hole's radius of its centre, so a wider notch floor at the same depth is not
                // taken for it.
                double at = from ? bottom : top;
                BrepFace? bottomFace = brep.Faces.FirstOrDefault(f =>
                    f.Surface is BrepPlane &&
                    Axis(FaceGeometry.PlaneNormal(f)) == axis &&
                    Math.Abs(At(Local(((BrepPlane)f.Surface!).Location), axis) - at) <= Tol &&
                    FaceGeometry.OutlinePoints(f).All(p => RadialDistance(Local(p), centre, axis) <= r + Tol));
                if (bottomFace is null)
                    return BtlFeatureResult.No(BlindNoBottomText);
                holeBottoms.Add(bottomFace);
            }

            holes.Add(new BtlHole(axis, centre.X, At(centre, 3 - axis), 2 * r, top, bottom, through));
        }

        // -----------------------------------------------------------------------------
        // Notches: the other thing a beam's boundary comes out as. The beam is a box, cut
        // open where a joint leaves its outer faces; the grid of face planes along every
        // axis is made of whole cells, so each cut is its own set of them, and its own notch.
        // -----------------------------------------------------------------------------

        List<BrepFace> flat = brep.Faces.Where(f => f.Surface is BrepPlane && !holeBottoms.Contains(f)).ToList();

        // Each axis starts with the stock's two outer faces, so the grid always spans the whole
        // member; a position within Tol of one already listed is not added again.
        var planes = new List<double>[3];
        for (int axis = 0; axis < 3; axis++) planes[axis] = [0, stock[axis]];

        // Each cross-section plane's outline, 2D in the others, for the in/out test below.
        List<(double Position, List<((double, double), (double, double))> Segments)> perp = new();
        foreach (BrepFace f in flat)
        {
            int axis = Axis(FaceGeometry.PlaneNormal(f));
            if (axis < 0) return BtlFeatureResult.No("an angled face (not supported yet)");

            double position = At(Local(((BrepPlane)f.Surface!).Location), axis);
            if (!planes[axis].Any(v => Math.Abs(v - position) <= Tol)) planes[axis].Add(position);

            // Only faces square to X feed the ray test below, each as its outline flattened to Y
            // and Z.
            if (axis == 0) perp.Add((position, Segments(f.Outline, Local)));
        }
        for (int axis = 0; axis < 3; axis++) planes[axis].Sort();

        // Cells lie between neighbouring sorted planes; an uncut member has just its two planes
        // per axis and so gives one cell.
        int cols = planes[0].Count - 1, rows = planes[1].Count - 1, sections = planes[2].Count - 1;
        bool[,,] cutAway = new bool[cols, rows, sections];

        for (int c = 0; c < cols; c++)
            for (int r = 0; r < rows; r++)
                for (int k = 0; k < sections; k++)
                {
                    double cx = (planes[0][c] + planes[0][c + 1]) / 2, cy = (planes[1][r] + planes[1][r + 1]) / 2,
                           cz = (planes[2][k] + planes[2][k + 1]) / 2;
                    // This casts a ray from the cell centre towards +X and counts the X-square
                    // faces beyond it whose outline holds the centre. Take a notch from X 1000 to
                    // 1200 and Y 0 to 50: a cell centred at X 1100, Y 25 is crossed by the wall at
                    // 1200 and by the far end, 2 hits, while one at Y 100 is crossed only by the
                    // far end, 1 hit.
                    int hits = perp.Count(p => p.Position > cx && Inside(p.Segments, cy, cz));
                    cutAway[c, r, k] = hits % 2 == 0;               // even: outside the member, so cut away
                }

        List<BtlNotch> notches = new();
        bool[,,] taken = new bool[cols, rows, sections];
        for (int c0 = 0; c0 < cols; c0++)
            for (int r0 = 0; r0 < rows; r0++)
                for (int k0 = 0; k0 < sections; k0++)
                {
                    if (!cutAway[c0, r0, k0] || taken[c0, r0, k0]) continue;

                    // Walk the connected cells: one notch is one set of them.
                    List<(int, int, int)> cells = new();
                    Stack<(int, int, int)> todo = new();
                    todo.Push((c0, r0, k0));
                    // Cells are marked when pushed rather than when popped, so none enters the
                    // stack twice; only the six face neighbours count, so cells that meet only at
                    // an edge become separate notches.
                    taken[c0, r0, k0] = true;
                    while (todo.Count > 0)
                    {
                        (int c, int r, int k) = todo.Pop();
                        cells.Add((c, r, k));
                        foreach ((int, int, int) step in new[] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) })
                        {
                            int c2 = c + step.Item1, r2 = r + step.Item2, k2 = k + step.Item3;
                            if (c2 < 0 || r2 < 0 || k2 < 0 || c2 >= cols || r2 >= rows || k2 >= sections ||
                                taken[c2, r2, k2] || !cutAway[c2, r2, k2]) continue;
                            taken[c2, r2, k2] = true;
                            todo.Push((c2, r2, k2));
                        }
                    }

                    // A notch is one rectangular box; anything else open here says so.
                    (int cMin, int cMax) = (cells.Min(c => c.Item1), cells.Max(c => c.Item1));
                    (int rMin, int rMax) = (cells.Min(c => c.Item2), cells.Max(c => c.Item2));
                    (int kMin, int kMax) = (cells.Min(c => c.Item3), cells.Max(c => c.Item3));
                    // A box fills its bounding range exactly; an L of three cells in a 2 by 2
                    // range gives 3 against 4 and is rejected.
                    if (cells.Count != (cMax - cMin + 1) * (rMax - rMin + 1) * (kMax - kMin + 1))
                        return BtlFeatureResult.No(NotchNotBoxText);

                    // Cell index cMin starts at plane cMin and cMax ends at plane cMax + 1, which
                    // gives the box's extent in stock coordinates.
                    BtlNotch notch = new(planes[0][cMin], planes[0][cMax + 1], planes[1][rMin], planes[1][rMax + 1],
                        planes[2][kMin], planes[2][kMax + 1]);

                    // A notch that reaches none of the four long faces is a pocket in an end face.
                    if (notch.Y0 > Tol && notch.Y1 < stock[1] - Tol && notch.Z0 > Tol && notch.Z1 < stock[2] - Tol)
                        return BtlFeatureResult.No(EndPocketText);

                    notches.Add(notch);
                }

        return new BtlFeatureResult(holes, notches.OrderBy(n => n.X0).ThenBy(n => n.Y0).ThenBy(n => n.Z0).ToList(), null);
    }

    /// <summary>
    /// Returns the straight distance in the hole's cross-plane, X with Z for a Y hole and X with Y
    /// for a Z hole, with the square root taken; the coordinate along the axis plays no part.
    /// </summary>
    private static double RadialDistance(Vec3 p, Vec3 centre, int axis)
    {
        double dx = p.X - centre.X;
        double dz = axis == 1 ? p.Z - centre.Z : p.Y - centre.Y;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Flattens a loop into 2D segments in local Y and Z; a line gives one segment and any other
    /// curve gives 64 chords over its parameter from 0 to 1, so arcs are approximated.
    /// </summary>
    private static List<((double, double), (double, double))> Segments(IReadOnlyList<BrepCurve> loop, Func<Vec3, Vec3> local)
    {
        List<((double, double), (double, double))> segments = new();
        foreach (BrepCurve c in loop)
        {
            int steps = c is BrepLine ? 1 : 64;
            Vec3 last = local(c.PointAt(0));
            for (int i = 1; i <= steps; i++)
            {
                Vec3 next = local(c.PointAt(i / (double)steps));
                segments.Add(((last.Y, last.Z), (next.Y, next.Z)));
                last = next;
            }
        }
        return segments;
    }

    private static bool Inside(List<((double, double), (double, double))> segs, double y, double z)
    {
        bool inside = false;
        foreach (((double y0, double z0), (double y1, double z1)) in segs)
            if ((z0 > z) != (z1 > z) && y < (y1 - y0) * (z - z0) / (z1 - z0) + y0) inside = !inside;
        return inside;
    }

    private static Vec3 Unit(Vec3 v) => 1 / v.Length * v;

    // A vector's coordinate along an axis: 0 is X, 1 is Y, anything else Z.
    internal static double At(Vec3 v, int axis) => axis switch { 1 => v.Y, 0 => v.X, _ => v.Z };
}
