/*
 * One planned DXF file and the report of a DXF export, the mirrors of Nc1PlanItem and
 * Nc1ExportReport. A plan item with no file name is a skipped line: SkippedText then says why, as
 * "skipped — not a flat plate: <reason>" unless the planner gave its own reason.
 */
using truNC.Model;

namespace truNC.Export.Dxf;

/// <summary>
/// One planned DXF file. <paramref name="Profile"/> is what is drawn instead of the plate's own
/// profile (the plate seen from its other large face, or a face profile); ExportFace is 1-based.
/// </summary>
public sealed record DxfPlanItem(
    ExportPart Part,
    string? FileName,
    PlateResult Plate,
    PlateProfile? Profile,
    int? ExportFace,
    bool IsFaceProfile,
    string? SkipReason = null,
    string? ExportFaceNote = null,
    bool Forced = false)
{
    /// <summary>A file will be written for this part.</summary>
    public bool WillWrite => FileName != null;

    /// <summary>The profile the file draws.</summary>
    public PlateProfile? DrawnProfile => Profile ?? Plate.Profile;

    /// <summary>The line a skipped part gets in the report; null when the part is written.</summary>
    public string? SkippedText =>
        WillWrite ? null : SkipReason ?? $"{DxfExporter.SkippedPrefix}: {Plate.NotAPlateReason}";
}

/// <summary>What <see cref="DxfExporter.Write"/> produced: the files, the skipped parts and, by full path, the export face each file was drawn from.</summary>
public sealed record DxfExportReport(
    IReadOnlyList<(string File, ExportPart Part)> Written,
    IReadOnlyList<(ExportPart Part, string Reason)> Skipped,
    IReadOnlyDictionary<string, int>? ExportFaces);
