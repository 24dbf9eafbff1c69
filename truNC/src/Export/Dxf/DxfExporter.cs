/*
 * Builds and carries out the DXF export plan for a list of parts. PlanNormal sorts each part into
 * a flat plate, a chosen face profile or a skipped line, and NextFile gives each written item a
 * unique name. Plan then swaps skipped items in the forced set for a face profile from Force, and
 * names all files again in one pass. Existing lists names already on disk so the caller can prompt
 * before Write, which hands each item to DxfWriter and gathers the written files, skip reasons and
 * face numbers into one report.
 */
namespace truNC.Export.Dxf;

using truNC.Model;

/// <summary>
/// Decides, in the plan shown by the dialog, what becomes a file, a skipped line,
/// or a forced line (the part's own choice). That is everything the dialog shows,
/// so it is everything the dialog must say.
///
/// The geometry behind a plate is never touched.
/// </summary>
public static class DxfExporter
{
    /// <summary>"skipped — not a flat plate", the skipped line the design names.</summary>
    public const string SkippedPrefix = "skipped — not a flat plate";

    /// <summary>"skipped — its export face cannot be drawn", a part whose chosen face has nothing to draw.</summary>
    public const string FaceNotDrawablePrefix = "skipped — its export face cannot be drawn";

    /// <summary>The reason for a forced part that has neither a usable chosen face nor a default one.</summary>
    public const string ForcedNoFaceText = "it has no flat face to draw";

    /// <summary>The reason for a part whose export face is a side face - not drawable for a DXF. The subject names the face chosen.</summary>
    public static string SideFaceText(int faceNumber) =>
        $"skipped — its export face (Face #{faceNumber}) is a side face; choose one of its two large faces";

    /// <summary>
    /// The export plan, parts in the given order.
    /// With no forced set this is the normal plan; with one, each skipped part in it is drawn by an export face where one can be drawn.
    /// </summary>
    public static IReadOnlyList<DxfPlanItem> Plan(
        IReadOnlyList<ExportPart> parts, CadModel? model = null,
        ExportOptions? options = null, IReadOnlySet<AssemblyNode>? forced = null)
    {
        // The normal plan comes first, and forcing only changes items it leaves unwritten, so a
        // part that is already drawn keeps its line even when it is in the forced set.
        var normal = PlanNormal(parts, model, options);
        if (forced == null || forced.Count == 0) return normal;
        options ??= ExportOptions.Default;

        // The file names are given again in one pass over the merged list, so two
        // parts with the same name still get two different files.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<DxfPlanItem>();
        foreach (var item in normal)
        {
            var current = item;
            if (!current.WillWrite && forced.Contains(current.Part.Node))
            {
                // When Force finds nothing drawable it returns null, and the item stays the normal
                // skipped line with its reason.
                var forcedItem = Force(current, model, options);
                if (forcedItem != null) current = forcedItem;
            }
            // Every written item, not only forced ones, is renamed from a fresh set in plan order,
            // so the names from PlanNormal and the one set by Force are replaced. Skipped items
            // keep theirs.
            merged.Add(current.WillWrite ? current with { FileName = NextFile(current.Part, used, options) } : current);
        }
        return merged;
    }

    /// <summary>
    /// One part forced: its chosen export face if that can be one, else the default
    /// face, drawn as a face profile. Null when there is no face or it cannot be
    /// drawn; the part then keeps its skipped line.
    /// </summary>
    private static DxfPlanItem? Force(DxfPlanItem item, CadModel? model, ExportOptions options)
    {
        var geometry = item.Part.Node.Geometry;
        if (geometry == null) return null;
        var brep = geometry.Brep;
        var chosen = model?.ExportFaces.Chosen(item.Part.Node.Name);
        // The chosen face wins only when CanBeExportFace accepts it. Otherwise the default face
        // for the DxfDefaultNearer option is used, and that default may itself be null.
        var face = chosen is int n && ExportFaces.CanBeExportFace(brep, n)
            ? n
            : ExportFaces.Default(brep, options.DxfDefaultNearer);
        if (face == null) return null;
        var profile = FaceProfiler.Profile(geometry, face.Value);
        if (!profile.IsDrawable) return null;
        // The face number is stored one-based, so face index 0 becomes Face #1. The item is
        // flagged as a face profile so that Write sends it to WriteFace.
        return new DxfPlanItem(item.Part, "forced", item.Plate, profile.Profile, face + 1, true, null, null, true);
    }

    /// <summary>Why a forced part has no face to draw - for the status line in the dialog, which lists the parts.</summary>
    public static string? ForcedReason(ExportPart part, CadModel? model, ExportOptions? options = null)
    {
        var geometry = part.Node.Geometry;
        if (geometry == null) return "no solid geometry";
        var brep = geometry.Brep;
        var chosen = model?.ExportFaces.Chosen(part.Node.Name);
        // Makes the same face choice as Force, so the status line explains exactly why Force gave
        // up on the part.
        var face = chosen is int n && ExportFaces.CanBeExportFace(brep, n)
            ? n
            : ExportFaces.Default(brep, (options ?? ExportOptions.Default).DxfDefaultNearer);
        if (face == null) return ForcedNoFaceText;
        // Returns the profiler's own reason for the face that Force would try.
        return FaceProfiler.Profile(geometry, face.Value).Reason;
    }

    /// <summary>The plan with no part forced.</summary>
    private static IReadOnlyList<DxfPlanItem> PlanNormal(
        IReadOnlyList<ExportPart> parts, CadModel? model, ExportOptions options)
    {
        // Plan passes the caller's options through unchanged, so a null is replaced with the
        // defaults here.
        options ??= ExportOptions.Default;

        // File names taken so far, so two parts with the same name get two different files.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<DxfPlanItem>();
        foreach (var p in parts)
        {
            if (p.Node.Geometry == null)
            {
                // A part without geometry cannot be drawn at all.
                items.Add(new DxfPlanItem(p, null, new PlateResult(null, "no solid geometry", null, null), null, null, false));
                continue;
            }
            var brep = p.Node.Geometry.Brep;
            // Recognized with both flags off. The result decides whether the part is a plate and
            // holds its two large faces.
            var plate = PlateRecognizer.Recognize(brep, false, false);
            // The export face: the part's chosen one if it is one of its faces, else none.
            var chosen = model?.ExportFaces.Chosen(p.Node.Name);
            // The chosen value is a zero-based face index. A negative or out-of-range value counts
            // as no choice; for example, 7 on a six-face body does.
            var exportFace = chosen != null && chosen >= 0 && chosen < brep.Faces.Count ? brep.Faces[chosen.Value] : null;
            DxfPlanItem item;
            if (plate.IsPlate)
            {
                // The plate's own large face is drawn as it is; its other large face
                // draws the plate mirrored, with a note unless the user chose that
                // face and the mirror is top to bottom.
                var face = exportFace ?? (options.DxfDefaultNearer ? plate.OppositeFace : plate.Face);
                // Drawn from its own large face, the plate needs no extra profile and no face
                // number, so its file carries no export-face line.
                if (face == plate.Face)
                {
                    item = new DxfPlanItem(p, NextFile(p, used, options), plate, null, null, false);
                }
                else if (face == plate.OppositeFace)
                {
                    // IndexOf is zero-based, and adding one gives the Face # shown to the user.
                    var number = IndexOf(brep, face) + 1;
                    var profile = PlateRecognizer.Recognize(brep, true, options.DxfMirrorX).Profile;
                    // The note stays null only for a chosen face with the top-to-bottom mirror,
                    // and DxfWriter then writes its own text saying the same thing. A default
                    // face, or a left-to-right mirror, always gets this note, for example "Export
                    // face: Face #2 (default: … mirrored left to right)".
                    string? note = exportFace != null && !options.DxfMirrorX
                        ? null
                        : $"Export face: Face #{number} ({(exportFace != null ? "chosen" : "default")}: " +
                          $"the plate seen from its other large face, " +
                          $"so mirrored {(options.DxfMirrorX ? "left to right" : "top to bottom")})";
                    item = new DxfPlanItem(p, NextFile(p, used, options), plate, profile, number, false, null, note);
                }
                else
                {
                    // A chosen face that is neither large face of the plate: a side face.
                    item = new DxfPlanItem(p, null, plate, null, null, false, SideFaceText(chosen!.Value + 1));
                }
            }
            else if (exportFace != null)
            {
                // A non-plate with a valid chosen face is profiled from that face alone. A
                // drawable result gets a file, and any other result gets a skipped line that puts
                // the profiler's reason after FaceNotDrawablePrefix.
                var faceProfile = FaceProfiler.Profile(p.Node.Geometry, chosen!.Value);
                item = faceProfile.IsDrawable
                    ? new DxfPlanItem(p, NextFile(p, used, options), plate, faceProfile.Profile, chosen + 1, true)
                    : new DxfPlanItem(p, null, plate, null, null, false, FaceNotDrawablePrefix + ": " + faceProfile.Reason);
            }
            else
            {
                // A non-plate with no usable chosen face is skipped, and no reason text is passed.
                item = new DxfPlanItem(p, null, plate, null, null, false);
            }
            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// Compares faces by reference and returns -1 when the face is not in the body's list.
    /// </summary>
    private static int IndexOf(Brep brep, BrepFace face)
    {
        for (var i = 0; i < brep.Faces.Count; i++)
            if (ReferenceEquals(brep.Faces[i], face)) return i;
        return -1;
    }

    /// <summary>The part's next free DXF file name.</summary>
    private static string NextFile(ExportPart part, HashSet<string> used, ExportOptions options)
    {
        var stem = ExportOptions.Stem(options.DxfPrepend, part.Name, options.DxfAppend);
        var file = stem + ".dxf";
        // Names are compared case-insensitively, and the plain name counts as the first, so a part
        // stem of Bracket gives Bracket.dxf, then Bracket (2).dxf, then Bracket (3).dxf.
        for (var n = 2; !used.Add(file); n++) file = $"{stem} ({n}).dxf";
        return file;
    }

    /// <summary>Files that already exist, per plan item (file name), for the overwrite prompt.</summary>
    public static IReadOnlyList<string> Existing(IReadOnlyList<DxfPlanItem> plan, string folder) =>
        plan.Where(p => p.WillWrite && File.Exists(Path.Combine(folder, p.FileName))).Select(p => p.FileName).ToList();

    /// <summary>Write every drawable plate to <paramref name="folder"/>, synchronously.</summary>
    public static DxfExportReport Write(
        IReadOnlyList<DxfPlanItem> plan, string folder, CadModel model)
    {
        var files = new List<(string Path, ExportPart Part)>();
        var skipped = new List<(ExportPart Part, string Reason)>();
        var faceUsed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Only the exact unit text "inch" switches the drawing to inches; any other unit is
        // written in millimetres.
        var inchUnit = model.LengthUnit == "inch";
        foreach (var item in plan)
        {
            if (!item.WillWrite)
            {
                // Skipped items are only reported, with their text, and no file is written for
                // them.
                skipped.Add((item.Part, item.SkippedText!));
                continue;
            }
            var filePath = Path.Combine(folder, item.FileName);
            // The material is looked up by node name in the model, and the source is only the file
            // name of the model's path.
            var info = new DxfPartInfo(item.Part.Name,
                PartProperties.MaterialOf(item.Part.Node.Name, model),
                item.Part.Quantity,
                Path.GetFileName(model.Path));
            // A face profile always carries a face number. A plate item may carry none, and then
            // its file has no export-face line.
            if (item.IsFaceProfile)
                DxfWriter.WriteFace(filePath, item.DrawnProfile!, info, inchUnit, item.ExportFace!.Value);
            else
                DxfWriter.Write(filePath, item.DrawnProfile!, info, inchUnit, item.ExportFace, item.ExportFaceNote);
            files.Add((filePath, item.Part));
            // Keyed by full path, and filled only for items that have a face number.
            if (item.ExportFace is { } face) faceUsed[filePath] = face;
        }
        return new DxfExportReport(files, skipped, faceUsed);
    }

    /// <summary>Assembly-tree name safe as a file name (the extension is added by the caller).</summary>
    public static string SafeFileName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes an underscore, then spaces are
        // trimmed and trailing dots removed; for example, "a/b." becomes "a_b".
        var stem = new string((from c in name
            select bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // A name that ends up empty, such as "...", falls back to "part".
        return stem.Length == 0 ? "part" : stem;
    }
}
