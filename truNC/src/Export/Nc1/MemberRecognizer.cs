/*
 * Recognize tries the normal of every planar face as the member's length direction and hands each
 * candidate to TryAxis, returning the first attempt that yields a member. TryAxis sorts the faces
 * into end faces, corner fillets and hole walls, reads the cross-section from the start end face
 * and checks it with TryISection in both orientations. It then checks the solid's extents against
 * that section. GroupHoles merges cylinder walls into holes, which TryAxis files as upper flange,
 * lower flange or web holes, placed from the start end. Failures are either "not a member" or
 * "profile not supported", and the latter wins when reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using truNC.Model;

namespace truNC.Export.Nc1;

/// <summary>
/// Works out whether a solid is a member we can export. An exportable member is straight, has two
/// square-cut ends and a symmetric I cross-section with flanges of one thickness. This class also
/// reads the member's size and its through-holes in the flanges and the web.
/// A solid that is a member but has a cross-section or hole we don't cover is reported as
/// "profile not supported", apart from solids that are no member at all.
/// </summary>
public static class MemberRecognizer
{
    /// <summary>
    /// Compared against absolute cosines: within it of 1 means parallel to the axis, below it means
    /// square to the axis.
    /// </summary>
    private const double AngleTol = 1e-6;
    /// <summary>
    /// Tolerance in model units for sizes, positions, hole depths and for grouping hole walls.
    /// </summary>
    private const double LengthTol = 0.01;

    public static MemberResult Recognize(Brep brep)
    {
        var faces = brep.Faces;
        var points = brep.Vertices;

        MemberResult? fallback = null;
        foreach (var face in faces.Where(f => f.Surface is BrepPlane))
        {
            // Each plane's normal is tried as the member's axis, turned to its positive side.
            var d = PositiveAxis(Unit(((BrepPlane)face.Surface).Normal));
            var attempt = TryAxis(faces, points, d);
            if (attempt.IsMember)
                return attempt;
            // An unsupported-profile result replaces an earlier plain No; otherwise the first
            // failure stays. A kept plain No only leads to the generic message below, so its own
            // reason is never shown.
            if (fallback == null || (attempt.ProfileNotSupported && !fallback.ProfileNotSupported))
                fallback = attempt;
        }
        // A solid with no planar faces leaves fallback null and also gets the generic message.
        return fallback?.ProfileNotSupported == true
            ? fallback
            : No("it is not straight with two square-cut ends");
    }

    /// <summary>Try the member assuming d is along its length. May still turn out to be NOT a member, or a profile we don't support.</summary>
    private static MemberResult TryAxis(IReadOnlyList<BrepFace> faces, IReadOnlyList<Vec3> points, Vec3 d)
    {
        // Its length -- the span of its vertices along d.
        var lengthMin = points.Min(p => Dot(d, p));
        // The span of all vertex projections. lengthMin is the start end that every hole X is
        // measured from.
        var length = points.Max(p => Dot(d, p)) - lengthMin;
        if (length < LengthTol)
            return No("no length");
        var ends = new List<BrepFace>();
        var walls = new List<(BrepFace Face, BrepCylinder Cylinder)>();
        foreach (var face in faces)
        {
            switch (face.Surface)
            {
                case BrepPlane p:
                    // Taking the absolute value lets an end face count whichever way its normal
                    // points; any cosine between AngleTol and nearly 1 is a slanted face.
                    var cosine = Math.Abs(Dot(Unit(p.Normal), d));
                    if (Math.Abs(cosine - 1) < AngleTol)
                        ends.Add(face); // square end (either direction)
                    else if (cosine > AngleTol)
                        return No("an end is not cut square, or a face is not along the member");
                    break;
                case BrepCylinder c:
                    var cosineC = Math.Abs(Dot(Unit(c.Axis), d));
                    // A cylinder along d is ignored as a corner fillet, and one square to d is
                    // kept as a hole wall; any tilt in between ends the attempt.
                    if (Math.Abs(cosineC - 1) < AngleTol)
                        break; // a rounded corner along the member
                    if (cosineC < AngleTol)
                        walls.Add((face, c));
                    else
                        return No("a curved face is neither along nor across the member");
                    break;
                case BrepOtherSurface o:
                    return No("it has a " + o.Kind + " face");
            }
        }
        if (ends.Count != 2)
            return No("it does not have exactly two square end faces");
        // The end lying lower along d is the start. It supplies the cross-section and must sit at
        // lengthMin, the same origin the hole positions use.
        var startFace = ends.OrderBy(e => Dot(d, ((BrepPlane)e.Surface).Location)).First();
        if (Math.Abs(Dot(d, ((BrepPlane)startFace.Surface).Location) - lengthMin) > LengthTol)
            return No("end faces are not at the ends");

        // Its cross-section, read from the starting end face in a basis e1, e2 across d.
        var e1 = Unit(Reject(Math.Abs(d.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0), d));
        var e2 = d ^ e1;
        // Each line is kept as its start and end in (e1, e2) coordinates; arcs give only their
        // radii, since TryISection needs only their count and size.
        var outline = new List<(double, double, double, double)>();
        var radii = new List<double>();
        var outlineLength = 0.0;
        foreach (var c in startFace.Outline)
        {
            // Lines and arcs alike add to this perimeter, which is passed on with the member.
            outlineLength += c.Length;
            switch (c)
            {
                case BrepLine l:
                    outline.Add((Dot(e1, l.Start), Dot(e2, l.Start), Dot(e1, l.End), Dot(e2, l.End)));
                    break;
                case BrepCircle a:
                    radii.Add(a.Radius);
                    break;
                default:
                    return Unsupported("the cross-section has a curve that is not a line or a circular arc (only I-shapes are supported so far)");
            }
        }
        if (startFace.Holes.Count != 0)
            return Unsupported("the cross-section is hollow (only I-shapes are supported so far)");
        // The flanges may run along e1 or along e2; both are tried.
        var section = TryISection(outline, radii, horizontalIsE1: true)
            ?? TryISection(outline, radii, horizontalIsE1: false);
        if (section == null)
            return Unsupported("the cross-section is not a symmetric I with parallel flanges (only I-shapes are supported so far)");

        // The member's extent along the web (up) and along the flanges (side).
        var up = PositiveAxis(section.Value.HorizontalIsE1 ? e2 : e1); // along the web
        var side = d ^ up; // across the web, along the flanges
        var upMin = points.Min(p => Dot(up, p));
        var upMax = points.Max(p => Dot(up, p));
        var sideMin = points.Min(p => Dot(side, p));
        var sideMax = points.Max(p => Dot(side, p));
        // Catches solids whose vertices reach beyond the start-end section, for height along up
        // and width along side alike.
        if (Math.Abs(upMax - upMin - section.Value.Height) > LengthTol || Math.Abs(sideMax - sideMin - section.Value.Width) > LengthTol)
            return No("the member's size does not match its cross-section");

        // The holes: a hole through a flange has its axis along the web and its bore spans the
        // flange thickness; it goes to the upper flange (o) when it lies above the middle, else to
        // the lower one (u). A hole through the web (v) has its axis along the flanges and its
        // bore spans the web thickness.
        var holes = new List<MemberHole>();
        // Each group is one hole: coaxial walls of one radius that touch along the axis.
        foreach (var (cylinder, parts) in GroupHoles(walls))
        {
            var axis = Unit(cylinder.Axis);
            var center = cylinder.Location;
            var diameter = 2 * cylinder.Radius;
            var x = Dot(d, center) - lengthMin;
            // Start at the extremes so the first vertex sets both; depth is the wall's span along
            // the hole axis.
            var boreStart = double.MaxValue;
            var boreEnd = double.MinValue;
            foreach (var part in parts)
            {
                foreach (var v in part.Vertices)
                {
                    var a = Dot(axis, v);
                    boreStart = Math.Min(boreStart, a);
                    boreEnd = Math.Max(boreEnd, a);
                }
            }
            var depth = boreEnd - boreStart;
            // The axis is parallel to up, whichever way it points: a flange hole.
            if (Math.Abs(Math.Abs(Dot(axis, up)) - 1) < AngleTol)
            {
                if (Math.Abs(depth - section.Value.FlangeThickness) > LengthTol)
                    return Unsupported("a flange hole does not go straight through the flange (only through-holes are supported so far)");
                // Multiplying by the sign turns the axis coordinate into an up coordinate. For
                // example, with up=(0,0,1), axis=(0,0,-1) and a bore at z 180..190, the values
                // -190..-180 give a midpoint of -185, times -1 gives 185. That is above a middle
                // of 95, so the hole goes to 'o'.
                var upper = (boreStart + boreEnd) / 2 * Math.Sign(Dot(axis, up)) > (upMin + upMax) / 2;
                var s = Dot(side, center) - sideMin;
                holes.Add(new MemberHole(upper ? 'o' : 'u', x, s, diameter));
            }
            else if (Math.Abs(Math.Abs(Dot(axis, side)) - 1) < AngleTol)
            {
                if (Math.Abs(depth - section.Value.WebThickness) > LengthTol)
                    return Unsupported("a web hole does not go straight through the web (only through-holes are supported so far)");
                // A web hole's second coordinate is its height above the bottom of the member.
                holes.Add(new MemberHole('v', x, Dot(up, center) - upMin, diameter));
            }
            else
                return Unsupported("a hole is not square to a flange or the web (not supported so far)");
        }
        // One fixed order, whatever order the faces came in.
        holes = holes.OrderBy(h => h.Face).ThenBy(h => h.X).ThenBy(h => h.Y).ToList();
        return new MemberResult(new IMember(length, section.Value.Height, section.Value.Width, section.Value.FlangeThickness, section.Value.WebThickness, section.Value.Radius, outlineLength, holes), null);
    }

    /// <summary>An exportable I-section: its sizes, and whether its flanges run along e1.</summary>
    private readonly record struct ISection(bool HorizontalIsE1, double Height, double Width, double FlangeThickness, double WebThickness, double Radius);

    /// <summary>The cross-section as a symmetric I: twelve straight lines, no or four equal corner arcs, flanges of one thickness and the web in the middle. Radius is 0 when there are no arcs.</summary>
    private static ISection? TryISection(List<(double P1, double P2, double Q1, double Q2)> lines, List<double> radii, bool horizontalIsE1)
    {
        // After the swap, P1/Q1 always run along the flanges (u) and P2/Q2 along the web (w), so
        // the checks below are written once.
        lines = lines.Select(l => horizontalIsE1 ? (l.P1, l.P2, l.Q1, l.Q2) : (l.P2, l.P1, l.Q2, l.Q1)).ToList();
        if (lines.Count != 12 || (radii.Count != 0 && radii.Count != 4)) // a rolled profile has its radius at all four corners
            return null;
        if (radii.Count == 4 && radii.Any(r => Math.Abs(r - radii[0]) > LengthTol))
            return null;
        var uMin = lines.Min(q => Math.Min(q.P1, q.Q1)); // the bounding box gives width and height
        var uMax = lines.Max(q => Math.Max(q.P1, q.Q1));
        var wMin = lines.Min(q => Math.Min(q.P2, q.Q2));
        var wMax = lines.Max(q => Math.Max(q.P2, q.Q2));
        var width = uMax - uMin;
        var height = wMax - wMin;
        // Lines with constant w run along the flanges and lines with constant u run along the web;
        // a slanted line lands in neither list and breaks the 6/6 count.
        var horiz = lines.Where(q => Math.Abs(q.P2 - q.Q2) < LengthTol).ToList();
        var vert = lines.Where(q => Math.Abs(q.P1 - q.Q1) < LengthTol).ToList();
        if (horiz.Count != 6 || vert.Count != 6)
            return null; // I-section: two outer flange faces and four inner ones
        // An outer flange face must be one line spanning the full width at the bottom or top of
        // the box.
        bool WidthLine(double w) => horiz.Any(q => Math.Abs(q.P2 - w) < LengthTol && Math.Abs(Math.Abs(q.Q1 - q.P1) - width) < LengthTol);
        if (!WidthLine(wMin) || !WidthLine(wMax))
            return null;
        // The four horizontal lines not at the outer faces are the inner flange faces, two on each
        // side of the web.
        var rails = horiz.Select(q => q.P2).Where(w => Math.Abs(w - wMin) > LengthTol && Math.Abs(w - wMax) > LengthTol).ToList();
        if (rails.Count != 4)
            return null;
        // For example, a section 190 high with rails at w 10, 10, 180 and 180 gives 10 - 0 = 10
        // for the bottom flange and 190 - 180 = 10 for the top flange, so they match.
        var flangeThickness = rails.Min() - wMin;
        if (Math.Abs(flangeThickness - (wMax - rails.Max())) > LengthTol || flangeThickness < LengthTol)
            return null; // flanges of one thickness, the top flange no thinner or thicker than the bottom one
        // Of the six vertical lines, four are flange tips at uMin/uMax; the other two are the web
        // faces, merged within tolerance. For example, u 96.75 and 103.25 give a web of 6.5
        // centred on 100 in a width of 200.
        var webFaces = vert.Select(q => q.P1).Where(u => Math.Abs(u - uMin) > LengthTol && Math.Abs(u - uMax) > LengthTol).Distinct(new TolComparer()).ToList();
        if (webFaces.Count != 2)
            return null;
        var webThickness = Math.Abs(webFaces[1] - webFaces[0]);
        var uMid = (uMin + uMax) / 2;
        if (Math.Abs((webFaces[0] + webFaces[1]) / 2 - uMid) > LengthTol)
            return null;
        // Radius 0 stands for a section with sharp corners.
        return new ISection(horizontalIsE1, height, width, flangeThickness, webThickness, radii.Count == 4 ? radii[0] : 0);
    }

    /// <summary>
    /// Groups the cylindrical walls by hole: walls on the same axis line with the same radius
    /// belong together as long as their extents along the axis touch or overlap; coaxial walls
    /// apart along the axis make separate holes.
    /// </summary>
    static IEnumerable<(BrepCylinder Surface, List<BrepFace> Walls)> GroupHoles(List<(BrepFace Face, BrepCylinder Cylinder)> walls)
    {
        var groups = new List<(BrepCylinder Surface, List<BrepFace> Walls)>();
        foreach (var (wall, c) in walls)
        {
            // A wall joins the first group whose radius matches, whose axis is parallel to its
            // own, and whose location lies on that group's axis line.
            var group = groups.FirstOrDefault(g => Math.Abs(g.Surface.Radius - c.Radius) < LengthTol
                                            && Math.Abs(Math.Abs(Dot(Unit(g.Surface.Axis), Unit(c.Axis))) - 1) < AngleTol
                                            && Reject(c.Location - g.Surface.Location, Unit(g.Surface.Axis)).Length < LengthTol);
            // FirstOrDefault gives a default tuple with null Walls when nothing matches. The list
            // inside a found tuple is shared, so Add changes the group itself.
            if (group.Walls != null)
                group.Walls.Add(wall);
            else
                groups.Add((c, new List<BrepFace> { wall }));
        }
        foreach (var (surface, faces) in groups)
        {
            var axis = Unit(surface.Axis);
            // Sorting walls by where they start along the axis lets one pass merge those that
            // overlap or touch.
            var ends = faces.Select(w => (Face: w, Start: w.Vertices.Min(v => Dot(axis, v)), End: w.Vertices.Max(v => Dot(axis, v)))) // each wall's extent along the axis
                            .OrderBy(e => e.Start).ToList();
            var run = new List<BrepFace>();
            var runEnd = double.MinValue;
            foreach (var e in ends)
            {
                // A gap larger than LengthTol starts a new hole. For example, coaxial walls at
                // 0..10 and 180..190, bored through both flanges, become two holes.
                if (run.Count > 0 && e.Start > runEnd + LengthTol)
                {
                    yield return (surface, run);
                    run = new List<BrepFace>();
                    runEnd = double.MinValue;
                }
                run.Add(e.Face);
                runEnd = Math.Max(runEnd, e.End);
            }
            // Every group has at least one wall, so the last run is never empty.
            yield return (surface, run);
        }
    }

    /// <summary>Not a member.</summary>
    static MemberResult No(string reason) => new(null, reason);

    /// <summary>The solid is a member, but one this exporter doesn't cover yet.</summary>
    static MemberResult Unsupported(string reason) => new(null, reason, ProfileNotSupported: true);

    /// <summary>The same axis, turned so that its largest component is positive.</summary>
    static Vec3 PositiveAxis(Vec3 v)
    {
        double[] c = { v.X, v.Y, v.Z };
        // On a tie the stable sort keeps the lower index, so X wins over Y and Y over Z. Opposite
        // normals of a face pair therefore give the same axis.
        var i = Enumerable.Range(0, 3).OrderByDescending(k => Math.Abs(c[k])).First();
        return c[i] < 0 ? -1 * v : v;
    }

    static double Dot(Vec3 a, Vec3 b) => Vec3.Dot(a, b);

    /// <summary>
    /// The result has length 1 for any vector with non-zero length.
    /// </summary>
    static Vec3 Unit(Vec3 v) => 1.0 / v.Length * v;

    /// <summary>
    /// Removes the part of v along n; n must have length 1 for the result to lie square to n.
    /// </summary>
    static Vec3 Reject(Vec3 v, Vec3 n) => v - Dot(v, n) * n;

    // Treats values closer than LengthTol as equal.
    sealed class TolComparer : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < LengthTol;
        /// <summary>
        /// Every value hashes alike, so Distinct compares each new value against the ones it has
        /// kept so far with the tolerance test.
        /// </summary>
        public int GetHashCode(double v) => 0; // all in one bucket, so Equals decides
    }
}
