/*
 * Chooses which face of each part lies flat in exported cutting files, and stores and recovers
 * that choice. Default uses the recognized plate face when the part is a plate, and otherwise the
 * largest flat face, with ties broken by the position of each face's centre. Current prefers a
 * face stored in the model over that default. Choose checks a face index against the first copy
 * and stores it under the part name. It does so only when every copy gathered by CopiesOf passes
 * SameNumbering, so the one stored index means the same face on each copy.
 */
using truNC.Export.Dxf;
using truNC.Model;

namespace truNC.Export;

/// <summary>
///     Says which face of each part goes flat on the machine, and how a chosen face is remembered
///     and worked out again.
/// </summary>
public static class ExportFaces
{
    /// <summary>Why a face may not be chosen.</summary>
    public const string NotFlatText = "Only a flat face can be an export face";

    /// <summary>
    ///     The fraction of the largest area within which flat faces count as equally large, and the
    ///     relative tolerance when comparing the areas of two copies' faces.
    /// </summary>
    private const double TieFraction = 0.0001;

    /// <summary>The tolerance for comparing positions and distances.</summary>
    private const double CentreTol = 0.01;

    /// <summary>
    ///     The face an exporter uses when none is chosen for the part. For a plate this is its face,
    ///     or with <paramref name="nearer" /> the opposite face; otherwise the largest flat face.
    /// </summary>
    public static int? Default(Brep brep, bool nearer = false)
    {
        var plate = PlateRecognizer.Recognize(brep);
        if (plate.IsPlate)
        {
            // IndexOf matches by reference, so it throws if the recognizer returns a face object
            // that is not in brep.Faces.
            return IndexOf(brep, nearer ? plate.OppositeFace : plate.Face);
        }

        // The original index travels with each face because the result must be a position in
        // brep.Faces, not in this filtered list.
        var faces = brep.Faces
            .Select((f, i) => (Face: f, Index: i))
            .Where(x => FaceGeometry.IsFlat(x.Face))
            .ToList();
        if (faces.Count == 0)
        {
            // Without a flat face there is no default, so Current also gives null unless the model
            // has a stored choice.
            return null;
        }

        // Largest area first; among ties the face whose centre is highest, then furthest along Y,
        // then furthest along X.
        var largest = faces.Max(x => x.Face.Area);
        // For example, if the largest area is 10000, every flat face of at least 9999 counts as
        // equally large.
        var tied = faces.Where(x => x.Face.Area >= largest * (1.0 - TieFraction)).ToList();
        // A face replaces the pick only when it is strictly further along, so among fully tied
        // faces the earliest listed one wins.
        var pick = tied[0];
        foreach (var other in tied.Skip(1))
        {
            if (FurtherAlong(Centre(other.Face), Centre(pick.Face)))
            {
                pick = other;
            }
        }

        return pick.Index;
    }

    /// <summary>
    ///     The part's face: what the model records, and failing that what the exporters would use.
    /// </summary>
    public static int? Current(CadModel model, string partName, Brep brep) =>
        model.ExportFaces.Chosen(partName) ?? Default(brep, model.ExportFaces.DefaultNearer);

    /// <summary>Is a face a candidate: an existing face that is flat.</summary>
    public static bool CanBeExportFace(Brep brep, int faceIndex) =>
        faceIndex >= 0 && faceIndex < brep.Faces.Count && FaceGeometry.IsFlat(brep.Faces[faceIndex]);

    /// <summary>
    ///     The refusal for a part whose copies do not number their faces the same way.
    /// </summary>
    public static string CopiesDifferText(string partName, int copies) =>
        $"The {copies} copies of {partName} do not list their faces the same way, so one export " +
        "face cannot be chosen for all of them. Nothing was changed.";

    /// <summary>
    ///     Set the chosen face for every copy, or refuse and set none. Returns the refusal, or
    ///     <c>null</c> on success.
    /// </summary>
    public static string? Choose(CadModel model, string partName, IReadOnlyList<Brep> copies, int faceIndex)
    {
        var first = copies[0];
        // Only the first copy is checked for flatness and range; the others are accepted because
        // their numbering matches it.
        if (!CanBeExportFace(first, faceIndex))
        {
            return NotFlatText;
        }

        // One face index is stored for all copies, so they must all number their faces alike.
        if (copies.Skip(1).Any(other => !SameNumbering(first, other)))
        {
            return CopiesDifferText(partName, copies.Count);
        }

        // The index is stored once under the part name, not per copy, which is why matching
        // numbering is required first.
        model.ExportFaces.Set(partName, faceIndex);
        return null;
    }

    /// <summary>All of the part's leaves - the picked node, then its other copies.</summary>
    public static IReadOnlyList<Brep> CopiesOf(CadModel model, AssemblyNode picked) =>
        new[] { picked.Geometry!.Brep }
            .Concat(model.Roots
                .SelectMany(Parts)
                .Where(p => p != picked && p.Name == picked.Name && p.Geometry != null)
                .Select(p => p.Geometry!.Brep))
            .ToList();

    /// <summary>
    /// A Part node is returned without descending into its children; other nodes are searched
    /// recursively.
    /// </summary>
    private static IEnumerable<AssemblyNode> Parts(AssemblyNode n) =>
        n.Kind == NodeKind.Part ? new[] { n } : n.Children.SelectMany(Parts);

    /// <summary>
    ///     Would the two parts number a face the same way? The same number of faces, each of the
    ///     same surface kind and area, with the same distances between their reference points.
    /// </summary>
    public static bool SameNumbering(Brep a, Brep b)
    {
        // Checking the count first also keeps the index-by-index loop below within range on b.
        if (a.Faces.Count != b.Faces.Count)
        {
            return false;
        }

        // Reference points are computed once per face so the pairwise loop does not recompute
        // them.
        var ca = a.Faces.Select(ReferencePoint).ToList();
        var cb = b.Faces.Select(ReferencePoint).ToList();
        for (var i = 0; i < a.Faces.Count; i++)
        {
            var fa = a.Faces[i];
            var fb = b.Faces[i];
            // The area tolerance is the larger of the relative and the absolute one. For an area
            // of 500 it is 0.05, while for an area of 50 the floor of 0.01 applies.
            if (fa.Surface.GetType() != fb.Surface.GetType() ||
                Math.Abs(fa.Area - fb.Area) > Math.Max(fa.Area * TieFraction, CentreTol))
            {
                return false;
            }

            // Only distances between reference points are compared, and distances do not change
            // when a copy is moved or rotated, so copies placed differently still match. Each pair
            // is checked once, because j starts after i.
            for (var j = i + 1; j < a.Faces.Count; j++)
            {
                // For example, distances of 120.004 and 120.012 differ by 0.008, which is within
                // 0.01, so the pair matches.
                if (Math.Abs((ca[i] - ca[j]).Length - (cb[i] - cb[j]).Length) > CentreTol)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    ///     A face's reference point for comparing two parts: the average of its vertices, or of its
    ///     outline points when it has no vertices.
    /// </summary>
    private static Vec3 ReferencePoint(BrepFace f)
    {
        // Faces with no vertices fall back to outline points so that every face still gets a
        // point.
        var outline = f.Vertices.Count > 0 ? f.Vertices : FaceGeometry.OutlinePoints(f);
        // This is the plain mean of the points: their sum scaled by one over their count.
        return (1.0 / outline.Count) * outline.Aggregate(new Vec3(0, 0, 0), (s, p) => s + p);
    }

    /// <summary>
    ///     The part's face at a point: of the faces containing it, the one whose plane is nearest.
    /// </summary>
    public static int? FaceAt(Brep brep, Vec3 point)
    {
        int? pick = null;
        var best = double.MaxValue;
        for (var i = 0; i < brep.Faces.Count; i++)
        {
            var face = brep.Faces[i];
            if (!FaceGeometry.Contains(face, point))
            {
                continue;
            }

            // The offset is the point's distance from the face's plane through its Location,
            // measured along PlaneNormal. A strict comparison keeps the earlier face when two
            // offsets are equal.
            var off = Math.Abs(Vec3.Dot(FaceGeometry.PlaneNormal(face), point - ((BrepPlane)face.Surface).Location));
            if (off < best)
            {
                best = off;
                pick = i;
            }
        }

        // Returns null when no face contains the point.
        return pick;
    }

    /// <summary>
    ///     The face's position in the part's face list, found by reference.
    /// </summary>
    private static int IndexOf(Brep brep, BrepFace face)
    {
        for (var i = 0; i < brep.Faces.Count; i++)
        {
            if (ReferenceEquals(brep.Faces[i], face))
            {
                return i;
            }
        }

        throw new InvalidOperationException("the plate's face is not one of its faces");
    }

    /// <summary>The middle of a face's outline's bounding box.</summary>
    private static Vec3 Centre(BrepFace face)
    {
        // This is the middle of the bounding box, not the mean of the points, so unevenly spaced
        // outline points do not shift it.
        var outline = FaceGeometry.OutlinePoints(face);
        return new Vec3(
            (outline.Min(p => p.X) + outline.Max(p => p.X)) / 2.0,
            (outline.Min(p => p.Y) + outline.Max(p => p.Y)) / 2.0,
            (outline.Min(p => p.Z) + outline.Max(p => p.Z)) / 2.0);
    }

    /// <summary>Is <paramref name="a" /> further along - higher, then greater in Y, then greater in X?</summary>
    private static bool FurtherAlong(Vec3 a, Vec3 b)
    {
        // Height is compared first, then Y, then X. Differences within CentreTol count as equal
        // and pass the decision to the next axis.
        foreach (var (p, q) in new[] { (a.Z, b.Z), (a.Y, b.Y), (a.X, b.X) })
        {
            if (Math.Abs(p - q) > CentreTol)
            {
                return p > q;
            }
        }

        // When all three axes are within tolerance the result is false, so Default keeps its
        // current pick.
        return false;
    }
}
