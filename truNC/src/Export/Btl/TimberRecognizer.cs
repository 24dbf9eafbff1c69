/*
 * Decides whether a solid is a straight timber member with a rectangular section and measures it.
 * Recognize rejects unknown surface kinds, builds candidate length directions from perpendicular
 * pairs of flat faces, and tests each one with TryAxis. The longest direction that failed only on
 * unsupported processing gets a second try through FeatureAxis. Members found on any direction are
 * returned longest first. If none is found, the reason from the longest failed direction is
 * returned.
 */
using truNC.Model;
namespace truNC.Export.Btl;

public static class TimberRecognizer
{
    public const string NotRectangularPrefix = "skipped — not a straight rectangular member";
    public const string NotSupportedPrefix = "skipped — processing not supported yet";
    public const string AngledFeatureText = "it has a hole or notch and a face at an angle (an angled notch, or an angled end cut with a hole or notch, is not supported yet)";
    public static TimberResult Recognize(Brep brep)
    {
        var faces = brep.Faces;
        var other = faces.Select(f => f.Surface).OfType<BrepOtherSurface>().FirstOrDefault();
        if (other != null) return No("it has a " + other.Kind + " face");
        var flat = faces.Where(f => f.Surface is BrepPlane).ToList();
        if (flat.Count < 6) return No("it has fewer than six flat faces");
        // Each direction is flipped by PositiveAxis so that opposite directions match, and a
        // direction nearly parallel to one already kept is dropped; a plain box gives three
        // candidates.
        var pairs = new List<Vec3>();
        for (var i = 0; i < flat.Count; i++)
            for (var j = i + 1; j < flat.Count; j++)
            {
                var ni = FaceGeometry.PlaneNormal(flat[i]);
                var nj = FaceGeometry.PlaneNormal(flat[j]);
                // Pairs of faces that are not perpendicular within AngleTol are skipped, so
                // parallel faces and sloped cuts add no direction.
                if (Math.Abs(Vec3.Dot(ni, nj)) > AngleTol) continue;
                var d = PositiveAxis(Unit(ni ^ nj));
                if (!pairs.Any(c => Math.Abs(Vec3.Dot(c, d)) > 1 - AngleTol)) pairs.Add(d);
            }
        var found = new List<TimberMember>();
        TimberResult? bestBlocker = null;
        var bestLength = -1.0;
        // Only directions within 0.01 of this longest extent may retry through FeatureAxis.
        var longest = pairs.Count == 0 ? 0 : pairs.Max(d => Extent(brep.Vertices, d));
        foreach (var d in pairs)
        {
            var length = Extent(brep.Vertices, d);
            var result = TryAxis(brep, d, length);
            if (!result.IsMember && result.ProcessingNotSupported && length >= longest - 0.01) result = FeatureAxis(brep, d, length) ?? result;
            // A failure replaces the kept reason only when it is strictly longer, so among equal
            // lengths the first direction in pair order gives the reason.
            if (result.IsMember) found.Add(result.Member!);
            else if (length > bestLength) { bestBlocker = result; bestLength = length; }
        }
        if (found.Count > 0)
        {
            var members = Longest(found);
            return new TimberResult(members[0], null, false) { Orientations = members };
        }
        return bestBlocker ?? No("it is not a straight member");
    }

    /// <summary>
    /// Tests one length direction. Cylinders along it mean a round section, and cylinders across it
    /// or at an angle mean unsupported processing. The long faces must have exactly two
    /// perpendicular normal directions, number exactly four, and each lie on the outer bound of the
    /// section.
    /// </summary>
    private static TimberResult TryAxis(Brep brep, Vec3 primary, double length)
    {
        // Holds the absolute cosine between each cylinder axis and the length direction: near 1
        // means along it, near 0 means across it.
        var cylinders = brep.Faces.Select(f => f.Surface).OfType<BrepCylinder>().Select(c => Math.Abs(Vec3.Dot(Unit(c.Axis), primary))).ToList();
        if (cylinders.Any(a => a > 1 - AngleTol)) return No("the cross-section is not a rectangle (it has a rounded long face)");
        // A hole or a rounded cut shows up as a cylinder across the length.
        if (cylinders.Any(a => a < AngleTol)) return Unsupported("it has a hole or a rounded cut across it");
        if (cylinders.Count > 0) return Unsupported("it has a curved face at an angle to it");
        var longFaces = new List<BrepFace>();
        var ends = new List<BrepFace>();
        foreach (var face in brep.Faces)
        {
            // Every face whose normal is not perpendicular to the direction counts as an end face,
            // including sloped end cuts.
            if (Math.Abs(Vec3.Dot(FaceGeometry.PlaneNormal(face), primary)) < AngleTol) longFaces.Add(face);
            else ends.Add(face);
        }
        var normals = new List<Vec3>();
        foreach (var face in longFaces)
        {
            var n = FaceGeometry.PlaneNormal(face);
            if (!normals.Any(x => Math.Abs(Vec3.Dot(x, n)) > 1 - AngleTol)) normals.Add(n);
        }
        if (normals.Count != 2 || Math.Abs(Vec3.Dot(normals[0], normals[1])) > AngleTol) return No("the cross-section is not a rectangle");
        // A straight member keeps only its four sides along its length.
        if (longFaces.Count != 4) return Unsupported("it has a notch, step or pocket (more than four long faces)");
        var width = Unit(normals[0]);
        var height = Unit(normals[1]);
        var extentWidth = Extent(brep.Vertices, width);
        var extentHeight = Extent(brep.Vertices, height);
        foreach (var face in longFaces)
        {
            var normal = FaceGeometry.PlaneNormal(face);
            // The long faces have only two normal directions, so the dot product with width is
            // near 1 or near 0, and 0.5 separates them.
            var axis = Math.Abs(Vec3.Dot(normal, width)) > 0.5 ? width : height;
            var position = Vec3.Dot(axis, ((BrepPlane)face.Surface).Location);
            var low = brep.Vertices.Min(v => Vec3.Dot(axis, v));
            var high = brep.Vertices.Max(v => Vec3.Dot(axis, v));
            // The plane must sit at the lowest or highest vertex projection on its axis. For a
            // section spanning 0 to 200, a face at 80 is an inner step.
            if (Math.Abs(position - low) <= LengthTol || Math.Abs(position - high) <= LengthTol) continue;
            return Unsupported("it has a notch, step or pocket (a long face inside the section)");
        }
        var start = brep.Vertices.Min(v => Vec3.Dot(primary, v));
        var stop = brep.Vertices.Max(v => Vec3.Dot(primary, v));
        var startEnd = new List<BrepFace>();
        var stopEnd = new List<BrepFace>();
        foreach (var face in ends)
        {
            // With start 0 and stop 5000, a face averaging 100 goes to startEnd, and a face
            // exactly at 2500 goes to stopEnd.
            var position = face.Vertices.Count > 0
                ? face.Vertices.Average(v => Vec3.Dot(primary, v))
                : Vec3.Dot(primary, ((BrepPlane)face.Surface).Location);
            (position - start < stop - position ? startEnd : stopEnd).Add(face);
        }
        if (startEnd.Count == 0 || stopEnd.Count == 0) return No("it does not have faces at both ends");
        // The larger extent becomes the height. When the extents agree within LengthTol, the
        // normal with the larger Z, then X, then Y component becomes the height axis; a full tie
        // picks width.
        var widthIsTaller = Math.Abs(extentWidth - extentHeight) > LengthTol ? extentWidth >= extentHeight : !Before(height, width, HeightPreference);
        return new TimberResult(new TimberMember(
            length, Math.Max(extentWidth, extentHeight), Math.Min(extentWidth, extentHeight),
            primary, PositiveAxis(widthIsTaller ? width : height), PositiveAxis(widthIsTaller ? height : width),
            startEnd, stopEnd), null, false);
    }

    /// <summary>
    /// Sorts by length, then groups members within LengthTol of each group's longest and orders
    /// each group by LengthPreference. Lengths 5000, 4999.995 and 4999.985 give groups {5000,
    /// 4999.995} and {4999.985}.
    /// </summary>
    private static List<TimberMember> Longest(List<TimberMember> members)
    {
        var pool = members.OrderByDescending(m => m.Length).ToList();
        var kept = new List<TimberMember>();
        while (pool.Count > 0)
        {
            var top = pool[0].Length;
            var tied = pool.Where(m => top - m.Length <= LengthTol).ToList();
            tied.Sort((a, b) => Before(a.Axis, b.Axis, LengthPreference) ? -1 : Before(b.Axis, a.Axis, LengthPreference) ? 1 : 0);
            kept.AddRange(tied);
            pool.RemoveAll(tied.Contains);
        }
        return kept;
    }

    private static readonly int[] LengthPreference = { 0, 1, 2 };
    private static readonly int[] HeightPreference = { 2, 0, 1 };

    /// <summary>
    /// Compares absolute components in the order given by preference, and a wins at the first index
    /// where it is larger by more than AngleTol. Returns false when b wins or all components tie,
    /// so the order is strict.
    /// </summary>
    private static bool Before(Vec3 a, Vec3 b, int[] preference)
    {
        var av = new[] { Math.Abs(a.X), Math.Abs(a.Y), Math.Abs(a.Z) };
        var bv = new[] { Math.Abs(b.X), Math.Abs(b.Y), Math.Abs(b.Z) };
        foreach (var i in preference)
        {
            if (av[i] > bv[i] + AngleTol) return true;
            if (bv[i] > av[i] + AngleTol) return false;
        }
        return false;
    }

    /// <summary>
    /// The flag becomes ProcessingNotSupported, which decides whether Recognize retries the
    /// direction with FeatureAxis.
    /// </summary>
    private static TimberResult No(string reason) => new(null, reason, false);
    private static TimberResult Unsupported(string reason) => new(null, reason, true);

    /// <summary>
    /// Retries a direction for a member with holes or notches. It accepts only flat and cylindrical
    /// faces, exactly two perpendicular side-normal directions, no flat face sloped to the axis,
    /// and cylinders running across along a side normal. It returns null when the direction does
    /// not fit, so the TryAxis reason stands.
    /// </summary>
    private static TimberResult? FeatureAxis(Brep brep, Vec3 d, double length)
    {
        if (brep.Faces.Any(f => { var s = f.Surface; return s is not BrepPlane and not BrepCylinder; })) return null;
        var normals = brep.Faces.Where(f => f.Surface is BrepPlane).Select(FaceGeometry.PlaneNormal).ToList();
        var sideNormals = new List<Vec3>();
        foreach (var n in normals.Where(n => Math.Abs(Vec3.Dot(n, d)) < AngleTol))
            if (!sideNormals.Any(x => Math.Abs(Vec3.Dot(x, n)) > 1 - AngleTol)) sideNormals.Add(n);
        if (sideNormals.Count < 2) return null;
        if (sideNormals.Count > 2 || Math.Abs(Vec3.Dot(sideNormals[0], sideNormals[1])) > AngleTol)
            return Unsupported(AngledFeatureText);
        if (normals.Any(n => Math.Abs(Vec3.Dot(n, d)) > AngleTol && Math.Abs(Vec3.Dot(n, d)) < 1 - AngleTol))
            return Unsupported(AngledFeatureText);
        foreach (var cylinder in brep.Faces.Select(f => f.Surface).OfType<BrepCylinder>())
        {
            var axis = Unit(cylinder.Axis);
            if (Math.Abs(Vec3.Dot(axis, d)) > AngleTol) return null;
            if (!sideNormals.Any(x => Math.Abs(Vec3.Dot(x, axis)) > 1 - AngleTol))
                return Unsupported("it has a hole at an angle (not supported yet)");
        }
        var width = Unit(sideNormals[0]);
        var height = Unit(sideNormals[1]);
        var extentWidth = Extent(brep.Vertices, width);
        var extentHeight = Extent(brep.Vertices, height);
        var start = brep.Vertices.Min(v => Vec3.Dot(d, v));
        var stop = brep.Vertices.Max(v => Vec3.Dot(d, v));
        var flats = brep.Faces.Where(f => f.Surface is BrepPlane).ToList();
        // Keeps faces whose normal runs along d, and only those lying on the start or stop plane
        // become end faces, so a notch bottom inside the length is ignored.
        var ends = flats.Where(f => Math.Abs(Vec3.Dot(FaceGeometry.PlaneNormal(f), d)) > 1 - AngleTol).ToList();
        double FacePosition(BrepFace f) => Vec3.Dot(d, ((BrepPlane)f.Surface).Location);
        var startEnd = ends.Where(f => Math.Abs(FacePosition(f) - start) <= LengthTol).ToList();
        var stopEnd = ends.Where(f => Math.Abs(FacePosition(f) - stop) <= LengthTol).ToList();
        if (startEnd.Count == 0 || stopEnd.Count == 0) return No("it does not have faces at both ends");
        var widthIsTaller = Math.Abs(extentWidth - extentHeight) > LengthTol ? extentWidth >= extentHeight : !Before(height, width, HeightPreference);
        var member = new TimberMember(
            length, Math.Max(extentWidth, extentHeight), Math.Min(extentWidth, extentHeight),
            d, PositiveAxis(widthIsTaller ? width : height), PositiveAxis(widthIsTaller ? height : width),
            startEnd, stopEnd) { HasFeatures = true };
        return new TimberResult(member, null, false);
    }

    /// <summary>
    /// The span of the points projected onto dir, which is only the length along that line when dir
    /// is a unit vector; no points give 0.
    /// </summary>
    private static double Extent(IReadOnlyList<Vec3> points, Vec3 dir) => points.Count == 0 ? 0 : points.Max(p => Vec3.Dot(dir, p)) - points.Min(p => Vec3.Dot(dir, p));

    /// <summary>
    /// Flips v so that its largest-magnitude component is positive. On a tie, the earlier component
    /// decides because the ordering is stable, so (-0.7, 0.7, 0) becomes (0.7, -0.7, 0).
    /// </summary>
    private static Vec3 PositiveAxis(Vec3 v)
    {
        var c = new[] { v.X, v.Y, v.Z };
        var i = Enumerable.Range(0, 3).OrderByDescending(i => Math.Abs(c[i])).First();
        return c[i] < 0 ? -1 * v : v;
    }

    private static Vec3 Unit(Vec3 v) => (1.0 / v.Length) * v;
    /// <summary>
    /// Used against dot products of unit normals, while LengthTol is in model length units.
    /// </summary>
    private const double AngleTol = 1e-6;
    private const double LengthTol = 0.01;
}
