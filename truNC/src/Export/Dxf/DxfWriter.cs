/*
 * Turns a planned profile into a netDxf document and saves it. Write and WriteFace each start from
 * NewDocument and add their own header lines, then the shared material, quantity, source and
 * caution lines. They then add the entities from AddEntities and save to the given path. Profiles
 * arrive in millimetres and are multiplied by k, which is 1 for millimetres and 1/25.4 for inches,
 * so 50.8 mm becomes 2.
 */
namespace truNC.Export.Dxf;

using netDxf;
using netDxf.Entities;

public static class DxfWriter
{
    private const double MmPerInch = 25.4;

    /// <summary>
    /// Writes a flat plate's profile with its header comments. The profile is in mm; the drawing
    /// is written in inches when <paramref name="inches"/> is set.
    /// </summary>
    public static void Write(string path, PlateProfile profile, DxfPartInfo info, bool inches,
        int? exportFace = null, string? exportFaceNote = null)
    {
        var k = inches ? 1 / MmPerInch : 1;
        var doc = NewDocument(inches);
        doc.Comments.Add("truNC " + AppInfo.VersionText + " - flat plate profile");
        doc.Comments.Add("Part: " + info.PartName);
        if (exportFace != null)
        {
            // Which large face was drawn.
            doc.Comments.Add(exportFaceNote ??
                $"Export face: Face #{exportFace} (chosen: the plate seen from its other large face, " +
                $"so mirrored top to bottom)");
        }
        // Uses invariant culture and at most four decimals, so 3 mm in inches prints as 0.1181
        // with a dot in every locale.
        doc.Comments.Add("Thickness: " + (profile.Thickness * k).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + " " + (inches ? "in" : "mm"));
        AddCommonComments(doc, info);
        AddEntities(doc, profile, k);
        doc.Save(path);
    }

    /// <summary>
    /// Writes the profile of one face of a part that is not a flat plate: its outline and the
    /// openings through it, with no thickness line; the header says what was exported.
    /// </summary>
    public static void WriteFace(string path, PlateProfile profile, DxfPartInfo info, bool inches, int exportFace)
    {
        var doc = NewDocument(inches);
        doc.Comments.Add("truNC " + AppInfo.VersionText + " - export face profile (not a flat plate)");
        doc.Comments.Add("Part: " + info.PartName);
        doc.Comments.Add($"Export face: Face #{exportFace} (its outline and the openings straight through it)");
        AddCommonComments(doc, info);
        AddEntities(doc, profile, inches ? 1 / MmPerInch : 1);
        doc.Save(path);
    }

    /// <summary>The drawing the file opens as - millimetres or inches - with no label comments of its own.</summary>
    private static DxfDocument NewDocument(bool inches)
    {
        // InsUnits records the drawing unit, so a reader can tell inches from millimetres.
        var doc = new DxfDocument { DrawingVariables = { InsUnits = inches ? netDxf.Units.DrawingUnits.Inches : netDxf.Units.DrawingUnits.Millimeters } };
        // Removes any comments the new document starts with, so the header holds only the lines
        // added here.
        doc.Comments.Clear();
        return doc;
    }

    /// <summary>The material, quantity and source comments - the same on a plate and a face profile.</summary>
    private static void AddCommonComments(DxfDocument doc, DxfPartInfo info)
    {
        doc.Comments.Add("Material: " + info.Material);
        doc.Comments.Add($"Quantity: {info.Quantity}");
        doc.Comments.Add("Source: " + info.SourceFile);
        doc.Comments.Add("Not verified for cutting: check in your CAM / with your fabricator before use.");
    }

    /// <summary>The outline, then every hole, scaled by <paramref name="k"/>.</summary>
    private static void AddEntities(DxfDocument doc, PlateProfile profile, double k)
    {
        // The outline is added first, then each hole loop in its order.
        foreach (var e in profile.Outline.Concat(profile.Holes.SelectMany(h => h)))
            doc.Entities.Add(ToDxf(e, k));
    }

    /// <summary>
    /// An unknown entity type throws NotSupportedException naming the type, before Save runs, so no
    /// file is saved for that part.
    /// </summary>
    private static EntityObject ToDxf(ProfileEntity e, double k) => e switch
    {
        ProfileLine l => new Line(new Vector2(l.X1 * k, l.Y1 * k), new Vector2(l.X2 * k, l.Y2 * k)),
        ProfileCircle c => new Circle(new Vector2(c.CX * k, c.CY * k), c.R * k),
        ProfileArc a => new Arc(new Vector2(a.CX * k, a.CY * k), a.R * k, Norm(a.StartDeg), Norm(a.EndDeg)),
        ProfilePolyline p => new Polyline2D(p.Points.Select(q => new Polyline2DVertex(q.X * k, q.Y * k))),
        _ => throw new NotSupportedException(e.GetType().Name),
    };

    /// <summary>
    /// Maps any angle into the range 0 to under 360, so -90 becomes 270 and 450 becomes 90. The
    /// second modulo handles negative remainders.
    /// </summary>
    private static double Norm(double deg) => ((deg % 360d) + 360d) % 360d;
}
