/*
 * Derives BTLx end-cut processes for a timber member from its end faces, and holds the records for
 * an export's plan and report. For moves the part's brep vertices into the part's frame and
 * orients each end face's plane to point out of that end. It rejects an end if any vertex lies in
 * front of a plane, then passes one plane to Cut or two to DoubleCut. Both try the four reference
 * sides from Sides, use Angles for BTLx's two angles, and keep the preferred side. The start end
 * is handled first, so its process comes first in the list.
 */
using truNC.Model;

namespace truNC.Export.Btl;

/// <summary>
/// Beam end cuts as BTLx processes, from the member's end faces and the part's reference sides.
/// </summary>
/// <remarks>
/// An end with one planar face becomes a Cut; an end with two faces becomes a V-cut, placed at the
/// point where both cut planes cross a reference side.
/// </remarks>
public static class BtlEndCuts
{
    /// <summary>
    /// Returned by For as the blocker for the whole member; the first end that fails decides which
    /// text is given.
    /// </summary>
    public const string TooManyFacesText = "an end has more than two cut faces (not supported yet)";
    public const string ReentrantText = "an end is cut inwards (a re-entrant end cut is not supported yet)";
    /// <summary>
    /// The cut cannot be put on any lateral side of the part.
    /// </summary>
    public const string NoSideText = "an end cut cannot be described from any reference side";

    /// <summary>
    /// Length tolerance, used for the in-front-of-a-plane test, for a V-cut point's reach past a
    /// side's width, and for comparing V-cut positions.
    /// </summary>
    private const double Tol = 0.01; // mm
    /// <summary>
    /// Threshold for near-zero products of unit vectors and determinants, not for lengths.
    /// </summary>
    private const double Eps = 1e-9;

    /// <summary>
    /// A reference side of the part: its BTLx number, outward normal, the direction across it,
    /// the start of its reference edge and its width.
    /// </summary>
    private sealed record Side(int Number, Vec3 Normal, Vec3 Across, Vec3 EdgeStart, double Width);

    /// <summary>
    /// A cut plane in the part's frame, with its normal pointing out of the part.
    /// </summary>
    private sealed record Plane(Vec3 Point, Vec3 Outward);

    /// <summary>
    /// The part spans Y from 0 to h and Z from 0 to w, and EdgeStart plus Across times Width stays
    /// on each face; side 2, for example, runs from (0,h,0) down to Y=0 on Z=0. On ties, Cut and
    /// DoubleCut keep the side that comes first here.
    /// </summary>
    private static IReadOnlyList<Side> Sides(double h, double w) => new[]
    {
        new Side(2, new Vec3(0, 0, -1), new Vec3(0, -1, 0), new Vec3(0, h, 0), h),
        new Side(4, new Vec3(0, 0, 1), new Vec3(0, 1, 0), new Vec3(0, 0, w), h),
        new Side(1, new Vec3(0, -1, 0), new Vec3(0, 0, 1), new Vec3(0, 0, 0), w),
        new Side(3, new Vec3(0, 1, 0), new Vec3(0, 0, -1), new Vec3(0, h, w), w),
    };

    /// <returns>The processes for both ends of one member, or null and the reason they cannot be written.</returns>
    public static (IReadOnlyList<BtlProcess>? Processes, string? Blocker) For(TimberMember m, Brep brep, BtlFrame frame)
    {
        var local = brep.Vertices.Select(v => frame.Local(v)).ToList();
        var all = new List<BtlProcess>();
        foreach (var start in new[] { true, false })
        {
            var faces = start ? m.StartFaces : m.EndFaces;
            if (faces.Count > 2) return (null, TooManyFacesText);

            // The outward-facing plane, reoriented to the part's frame.
            var planes = faces.Select(f =>
            {
                var outward = Unit(frame.LocalDirection(FaceGeometry.PlaneNormal(f)));
                // After this the normal points towards -X at the start end and +X at the other
                // end, and the vertex test and angle signs below rely on that.
                if ((outward.X < 0) != start) outward = -1.0 * outward; // make it face the right way regardless of the surface's own orientation
                return new Plane(frame.Local(((BrepPlane)f.Surface).Location), outward);
            }).ToList();

            // With outward normals, every vertex of a convex end lies on or behind each plane; a
            // vertex more than Tol in front of one means the faces form an inward notch.
            if (planes.Any(p => local.Any(v => Vec3.Dot(p.Outward, v - p.Point) > Tol))) return (null, ReentrantText);

            var process = planes.Count == 1 ? Cut(planes[0], start, m) : DoubleCut(planes[0], planes[1], start, m);
            if (process is null) return (null, NoSideText);
            all.Add(process);
        }
        return (all, null);
    }

    private static BtlProcess? Cut(Plane p, bool start, TimberMember m)
    {
        // The first side whose angles are in range and whose second angle is square wins;
        // otherwise the first side whose angles are in range at all.
        BtlProcess? first = null;
        foreach (var side in Sides(m.Height, m.Width))
        {
            var n = p.Outward.X;
            if (Math.Abs(n) < Eps) continue; // the cut is parallel to the beam's axis (a longitudinal cut)
            // The X at which the plane crosses the side's reference edge line EdgeStart +
            // t·(1,0,0); solving Outward·(EdgeStart + t·X − Point) = 0 gives this t.
            var position = Vec3.Dot(p.Outward, p.Point - side.EdgeStart) / n;
            var angles = Angles(p, side, start);
            if (angles is not null && angles.Value.Angle1 >= 0.1 && angles.Value.Angle1 <= 179.9 && angles.Value.Angle2 >= 0.1 && angles.Value.Angle2 <= 179.9)
            {
                // The name starts with 2 for the start end and 1 for the other; P02 and P03 are
                // always written as zero.
                var process = new BtlProcess(
                    $"{(start ? 2 : 1)}-010-{side.Number} Cut",
                    new[] { ("P01", position), ("P02", 0.0), ("P03", 0.0), ("P06", angles.Value.Angle1), ("P07", angles.Value.Angle2) },
                    "Cut");
                if (Math.Abs(angles.Value.Angle2 - 90.0) < 1e-6) return process; // square on this side: preferred
                first ??= process;
            }
        }
        return first;
    }

    private static BtlProcess? DoubleCut(Plane p1, Plane p2, bool start, TimberMember m)
    {
        BtlProcess? best = null;
        bool bestStraight = false;
        double bestPosition = 0;
        foreach (var side in Sides(m.Height, m.Width))
        {
            // The point where the line shared by both cut planes passes through this side's plane;
            // null when the three planes have no single common point.
            var point = Solve(side.Normal, Vec3.Dot(side.Normal, side.EdgeStart), p1.Outward, Vec3.Dot(p1.Outward, p1.Point), p2.Outward, Vec3.Dot(p2.Outward, p2.Point));
            if (point is null) continue;
            // Distance of that point across the side from its reference edge; it must lie within
            // the width, allowing Tol either side.
            var position = Vec3.Dot(point.Value - side.EdgeStart, side.Across);
            if (position < -Tol || position > side.Width + Tol) continue;
            var a1 = Angles(p1, side, start);
            var a2 = Angles(p2, side, start);
            if (a1 is null || a2 is null) continue;
            // b1 is the plane with the larger Angle1, so P06/P07 and P08/P09 do not depend on the
            // order of the faces.
            var (b1, b2) = a1.Value.Angle1 >= a2.Value.Angle1 ? (a1.Value, a2.Value) : (a2.Value, a1.Value);
            if (new[] { b1.Angle1, b1.Angle2, b2.Angle1, b2.Angle2 }.Any(x => x < 1.0 || x > 179.0)) continue;
            var process = new BtlProcess(
                $"{(start ? 2 : 1)}-011-{side.Number} V-cut",
                new[] { ("P01", point.Value.X), ("P02", position), ("P06", b1.Angle1), ("P07", b1.Angle2), ("P08", b2.Angle1), ("P09", b2.Angle2) },
                "V-cut");
            var straight = Math.Abs(b1.Angle2 - 90.0) < 1e-6 && Math.Abs(b2.Angle2 - 90.0) < 1e-6; // both planes at right angles to the side
            // A straight V-cut beats a slanted one; between equals, one whose point lies more than
            // Tol nearer the reference edge wins; otherwise the earlier side stays.
            if (best is null || (straight && !bestStraight) || (straight == bestStraight && position < bestPosition - Tol))
            {
                best = process; bestStraight = straight; bestPosition = position;
            }
        }
        return best;
    }

    /// <summary>
    /// BTLx's two angles for a plane that cuts a side.
    /// </summary>
    /// <remarks>
    /// Angle1 lies in the side's plane, between the line where the cut meets the side and the
    /// beam's axis; Angle2 is between the side and the cut plane, measured across that line.
    /// </remarks>
    private static (double Angle1, double Angle2)? Angles(Plane p, Side side, bool start)
    {
        var u = side.Normal ^ p.Outward; // the direction of the line where the cut meets the side
        if (u.Length < Eps) return null; // the cut plane is parallel to the side
        u = Unit(u);
        var across = Vec3.Dot(u, side.Across);
        if (Math.Abs(across) < Eps) return null; // the line runs along the beam's axis
        // Turning u so it runs positively across the side keeps the atan2 below between 0 and 180
        // degrees.
        if (across < 0) u = -1.0 * u;
        var sign = start ? 1.0 : -1.0;
        // At the other end the axis is read towards -X. Example: a cut square to the axis at the
        // start gives u along Across, so Angle1 = atan2(1, 0) = 90.
        var angle1 = Deg(Math.Atan2(Vec3.Dot(u, side.Across), sign * u.X));
        // v lies in the side and w in the cut plane, both at right angles to the line and turned
        // into the part; Angle2 is the angle between them, 90 for a square cut. The clamp keeps
        // Acos defined when rounding goes just past ±1.
        var v = Unit(u ^ side.Normal);
        if (Vec3.Dot(v, p.Outward) > 0) v = -1.0 * v;
        var w = Unit(u ^ p.Outward);
        if (Vec3.Dot(w, side.Normal) > 0) w = -1.0 * w;
        var angle2 = Deg(Math.Acos(Math.Clamp(Vec3.Dot(v, w), -1.0, 1.0)));
        return (angle1, angle2);
    }

    /// <summary>
    /// The point where three planes cross, or null if they do not meet in a single point.
    /// </summary>
    private static Vec3? Solve(Vec3 a, double da, Vec3 b, double db, Vec3 c, double dc)
    {
        // Cramer's rule for a·x = da, b·x = db, c·x = dc, with ^ as the cross product; the triple
        // product is near zero when two planes are parallel or all three share a line.
        var denom = Vec3.Dot(a, b ^ c);
        if (Math.Abs(denom) < Eps) return null;
        return 1.0 / denom * ((da * (b ^ c)) + (db * (c ^ a)) + (dc * (a ^ b)));
    }

    private static Vec3 Unit(Vec3 v) => 1.0 / v.Length * v;
    private static double Deg(double r) => r * 180.0 / Math.PI;
}

/// <summary>
/// One exported part: either the TimberMember to write, or the reason it is skipped.
/// </summary>
public sealed record BtlPlanItem(ExportPart Part, TimberMember? Member, string? SkipReason,
    IReadOnlyList<BtlProcess>? Processes = null, IReadOnlyList<BtlFrame>? Frames = null,
    bool Forced = false)
{
    /// <summary>
    /// An item is written exactly when it has a member; SkipReason plays no part in this.
    /// </summary>
    public bool WillWrite => Member is not null;
}

/// <summary>What was written and what was skipped, for the caller to put in the status bar.</summary>
public sealed record BtlExportReport(string File, IReadOnlyList<ExportPart> Written, IReadOnlyList<(ExportPart Part, string Reason)> Skipped);
