/*
 * Builds one export from the dialog's rows. At construction, each format's exporter is asked for a
 * plan of the ticked parts set to that format, and the rows that will go nowhere are recorded.
 * Before writing, the caller can list the targets, look for files that already exist and apply
 * renames. Renames change file names only on plan items that will write. Write then resolves or
 * creates each format's folder, calls that format's exporter, and gathers written paths, failures
 * and created folders into shared lists that feed the returned message. If one format's folder or
 * write fails, it goes into Failed and the other formats still run.
 */
using truNC.Export.Btl;
using truNC.Export.Dxf;
using truNC.Export.Nc1;
using truNC.Model;

namespace truNC.Export;

/// <summary>
/// One export: the plan computed at the click and the write at OK. Formats that cannot write
/// (no output folder given) are reported and skipped; the rest still write.
/// </summary>
public sealed class ExportRun
{
    // MARK: Constants

    public const string DxfForcedText = "   forced: drawn from its export face";
    /// <summary>
    /// These texts are added to a written file's line in the message only when that file's plan
    /// item is marked Forced.
    /// </summary>
    public const string Nc1ForcedText = "   forced: written as a plate (profile code B) from its export face";
    public const string BtlForcedText = "   forced: a plain blank, no processings";

    /// <summary>
    /// These are kept from construction, so Existing, Rename and Write use the same model, options
    /// and folders that the plans were made with.
    /// </summary>
    private readonly CadModel _model;
    private readonly ExportOptions _options;
    private readonly ExportFolders _folders;

    // MARK: What each format will do, computed at the click; re-derived after a rename.

    public IReadOnlyList<DxfPlanItem> Dxf { get; private set; }
    /// <summary>
    /// Rename replaces Dxf and Nc1 with new lists. Btl never changes, because its one output file
    /// is named by BtlFileName instead of per item.
    /// </summary>
    public IReadOnlyList<Nc1PlanItem> Nc1 { get; private set; }
    public IReadOnlyList<BtlPlanItem> Btl { get; }
    public string BtlFileName { get; private set; }

    public ExportRun(ExportDialogModel dialog, ExportFolders folders, CadModel cadModel, ExportOptions options)
    {
        _model = cadModel;
        _options = options;
        _folders = folders;
        // Each plan sees only rows that are ticked and set to that format. BTL is planned without
        // a folder; its single file name is worked out on the next line.
        Dxf = DxfExporter.Plan(Parts(ExportFormat.Dxf), cadModel, options, Forced(ExportFormat.Dxf));
        Nc1 = Nc1Exporter.Plan(Parts(ExportFormat.Nc1), options, cadModel, Forced(ExportFormat.Nc1));
        Btl = BtlExporter.Plan(Parts(ExportFormat.Btl), options, Forced(ExportFormat.Btl));
        BtlFileName = BtlExporter.FileName(cadModel, options);
        // A row is listed if it could export normally or is ticked, and it is either unticked or
        // set to Skip. For example, an unticked row that can export normally is listed, and so is
        // a ticked row set to Skip. A ticked row set to DXF is not listed, and neither is an
        // unticked row that cannot export normally.
        NotExported = dialog.Rows
            .Where(r => (r.CanExportNormally || r.Included) && (!r.Included || r.Format == ExportFormat.Skip))
            .Select(r => r.Name)
            .ToList();

        // The parts currently set to this format.
        IReadOnlyList<ExportPart> Parts(ExportFormat f)
            => dialog.Rows.Where(r => r.Included && r.Format == f).Select(r => r.Part).ToList();

        // The nodes of the rows forced to this format.
        IReadOnlySet<AssemblyNode> Forced(ExportFormat f)
            => dialog.Rows
                .Where(r => r.Included && r.Format == f && r.IsForced)
                .Select(r => r.Part.Node)
                .ToHashSet();
    }

    /// <summary>The files every format will write, with their folders.</summary>
    public IReadOnlyList<ExportTarget> Targets()
    {
        // Only items with WillWrite become targets. BTL adds at most one target, because its items
        // share BtlFileName.
        var t = new List<ExportTarget>();
        t.AddRange(Dxf.Where(p => p.WillWrite).Select(p => new ExportTarget(ExportFormat.Dxf, _folders.Dxf, p.FileName)));
        t.AddRange(Nc1.Where(p => p.WillWrite).Select(p => new ExportTarget(ExportFormat.Nc1, _folders.Nc1, p.FileName)));
        if (Btl.Any(p => p.WillWrite)) t.Add(new ExportTarget(ExportFormat.Btl, _folders.Btl, BtlFileName));
        return t;
    }

    /// <summary>A rename from the existing-file warning; new names replace the old in the plan.</summary>
    public void Rename(IReadOnlyDictionary<ExportTarget, string> renames)
    {
        // Looks up a target by format, folder and current name; a name missing from the dictionary
        // stays as it is. Items that will not write are left alone, so they never take a rename.
        string Apply(ExportFormat f, string folder, string file)
            => renames.TryGetValue(new ExportTarget(f, folder, file), out var n) ? n : file;
        Dxf = Dxf.Select(p => p.WillWrite
            ? p with { FileName = Apply(ExportFormat.Dxf, _folders.Dxf, p.FileName) } : p).ToList();
        Nc1 = Nc1.Select(p => p.WillWrite
            ? p with { FileName = Apply(ExportFormat.Nc1, _folders.Nc1, p.FileName) } : p).ToList();
        // BtlFileName goes through Apply even when no BTL item writes; with no matching target, it
        // keeps its name.
        BtlFileName = Apply(ExportFormat.Btl, _folders.Btl, BtlFileName);
    }

    /// <summary>The parts that will go nowhere (unticked or Skip), in grid order.</summary>
    public IReadOnlyList<string> NotExported { get; }

    /// <summary>
    /// False when no plan item in any of the three formats will write, for example when every row
    /// is set to Skip.
    /// </summary>
    public bool HasWork
        => Dxf.Any(p => p.WillWrite) || Nc1.Any(p => p.WillWrite) || Btl.Any(p => p.WillWrite);

    /// <summary>Files that already exist in the chosen folders and would be overwritten.</summary>
    public IReadOnlyList<string> Existing()
    {
        // A folder that does not exist yet cannot hold files, so it is skipped. The names the
        // exporters return are joined with their folder to give full paths.
        var found = new List<string>();
        if (Directory.Exists(_folders.Dxf))
            found.AddRange(DxfExporter.Existing(Dxf, _folders.Dxf)
                .Select(f => Path.Combine(_folders.Dxf, f)));
        if (Directory.Exists(_folders.Nc1))
            found.AddRange(Nc1Exporter.Existing(Nc1, _folders.Nc1)
                .Select(f => Path.Combine(_folders.Nc1, f)));
        // BTL is checked directly, and only when it will write, because it produces a single file.
        if (Btl.Any(p => p.WillWrite) && File.Exists(Path.Combine(_folders.Btl, BtlFileName)))
            found.Add(Path.Combine(_folders.Btl, BtlFileName));
        return found;
    }

    // MARK: Write

    public List<string> Written { get; } = new();                         // full paths, for the status line
    /// <summary>
    /// Holds one reason per format. Folder failing means that format's write is never tried, so
    /// each format records at most one reason.
    /// </summary>
    public Dictionary<ExportFormat, string> Failed { get; } = new();      // format -> why it could not write
    public List<string> Created { get; } = new();                         // folders this run made, for the notes

    /// <summary>Write every format that has work; returns the message (result plus notes).</summary>
    public string Write(DateTime exportTime)
    {
        // Messages are joined with blank lines at the end. Notes are collected and added once,
        // after the failures and the not-exported list.
        var messages = new List<string>();
        var notes = new List<string>();

        // A format runs only when it has work. A null folder means Folder has already recorded the
        // failure, so the format is skipped quietly.
        if (Dxf.Any(p => p.WillWrite))
        {
            var dir = Folder(ExportFormat.Dxf, _folders.Dxf);
            if (dir is not null)
            {
                try
                {
                    var report = DxfExporter.Write(Dxf, dir, _model);
                    Written.AddRange(report.Written.Select(w => w.File));
                    messages.Add($"DXF: {report.Written.Count} file{S(report.Written.Count)} written to {dir}{CreatedNote(dir)}:\n" +
                        string.Join("\n", report.Written.Select(w =>
                        {
                            // ExportFaces may be null. The face number is shown only when the
                            // report lists this exact written path.
                            var forced = report.ExportFaces != null && report.ExportFaces.TryGetValue(w.File, out var f) ? $", export face #{f}" : "";
                            return $"  {Path.GetFileName(w.File)}   (quantity {w.Part.Quantity}{forced}){DxfForcedNote(w.File)}";
                        })) + Skipped(report.Skipped));
                    notes.Add("Check every DXF in your CAM software or with your fabricator before any cut.");
                }
                catch (Exception ex) { Fail(ExportFormat.Dxf, $"could not write to {dir}: {ex.Message}"); }
            }
        }
        if (Nc1.Any(p => p.WillWrite))
        {
            var dir = Folder(ExportFormat.Nc1, _folders.Nc1);
            if (dir is not null)
            {
                try
                {
                    // Unlike DXF, the .nc1 writer also gets the options, and its message ends with
                    // the weight note for those options.
                    var report = Nc1Exporter.Write(Nc1, dir, _model, _options);
                    Written.AddRange(report.Written.Select(w => w.File));
                    messages.Add($".nc1: {report.Written.Count} file{S(report.Written.Count)} written to {dir}{CreatedNote(dir)}:\n" +
                        string.Join("\n", report.Written.Select(w => $"  {Path.GetFileName(w.File)}   (quantity {w.Part.Quantity}){Nc1ForcedNote(w.File)}")) + Skipped(report.Skipped) +
                        "\n" + Nc1WeightNote(_options));
                    notes.Add("Check every .nc1 in a DSTV viewer or with your fabricator before any cut.");
                }
                catch (Exception ex) { Fail(ExportFormat.Nc1, $"could not write to {dir}: {ex.Message}"); }
            }
        }
        if (Btl.Any(p => p.WillWrite))
        {
            var dir = Folder(ExportFormat.Btl, _folders.Btl);
            if (dir is not null)
            {
                try
                {
                    // When report.File is null, nothing is added to Written. The piece count sums
                    // quantities: two parts with quantities 3 and 1 give "2 parts, 4 pieces".
                    var report = BtlExporter.Write(Btl, dir, _model, exportTime, _options, BtlFileName);
                    if (report.File is not null) Written.Add(report.File);
                    var pieces = report.Written.Sum(p => p.Quantity);
                    messages.Add($"BTL: {report.File} written{CreatedNote(dir)}: {report.Written.Count} part{S(report.Written.Count)}, {pieces} piece{S(pieces)}:\n" +
                        string.Join("\n", report.Written.Select(p => $"  {p.Name}   (quantity {p.Quantity}){BtlForcedNote(p)}")) +
                        Skipped(report.Skipped) + $"\n  Format: {_options.BtlFormatName}.");
                    notes.Add("Check every BTL in a BTL reader / with your fabricator before any cut.");
                }
                catch (Exception ex) { Fail(ExportFormat.Btl, $"could not write to {dir}: {ex.Message}"); }
            }
        }
        // Failures are listed after the successful formats, whether they came from Folder or from
        // a write that threw.
        foreach (var (f, why) in Failed) messages.Add($"{FormatName(f)}: not written: {why}");
        if (NotExported.Count > 0)
            messages.Add("Not exported (unticked or set to Skip):\n" + string.Join("\n", NotExported.Select(n => "  " + n)));
        if (notes.Count > 0) messages.Add(string.Join("\n", notes));
        return string.Join("\n\n", messages);
    }

    // MARK: The notes

    private string DxfForcedNote(string file)
        => Dxf.Any(p => p.Forced && string.Equals(p.FileName, Path.GetFileName(file), StringComparison.OrdinalIgnoreCase))
            ? DxfForcedText : "";

    /// <summary>
    /// The written path's file name is matched to plan names without regard to case. Because Rename
    /// updates the plan names, the note still applies after a rename.
    /// </summary>
    private string Nc1ForcedNote(string file)
        => Nc1.Any(p => p.Forced && string.Equals(p.FileName, Path.GetFileName(file), StringComparison.OrdinalIgnoreCase))
            ? Nc1ForcedText : "";

    /// <summary>
    /// BTL lines show part names rather than files, so the match is on the very same node object.
    /// </summary>
    private string BtlForcedNote(ExportPart part)
        => Btl.Any(p => p.Forced && ReferenceEquals(p.Part.Node, part.Node)) ? BtlForcedText : "";

    /// <summary>
    /// The sentence depends only on the option and is added to the end of the .nc1 message.
    /// </summary>
    public static string Nc1WeightNote(ExportOptions options)
        => options.Nc1SteelWeight
            ? "Weight per metre is written for steel: section area × 7850 kg/m³."
            : "Weight per metre is written as 0.00 (not computed).";

    // MARK: Helpers

    private string? Folder(ExportFormat format, string folder)
    {
        // A blank folder is turned into an exception so that it follows the same failure path. A
        // folder created here goes into Created so CreatedNote can mark it.
        try
        {
            if (string.IsNullOrWhiteSpace(folder)) throw new IOException("no folder given");
            var full = Path.GetFullPath(folder);
            if (!Directory.Exists(full)) { Directory.CreateDirectory(full); Created.Add(full); }
            return full;
        }
        catch (Exception ex)
        {
            Fail(format, $"could not create or use the folder {folder}: {ex.Message}");
            return null;
        }
    }

    private void Fail(ExportFormat f, string why) => Failed[f] = why;

    /// <summary>
    /// Compares the full path returned by Folder with Created, which also holds full paths from
    /// Folder.
    /// </summary>
    private string CreatedNote(string dir) => Created.Contains(dir) ? " (folder created)" : "";

    /// <summary>
    /// Gives "1 file" but "0 files" and "2 files".
    /// </summary>
    private static string S(int n) => n == 1 ? "" : "s";

    private static string Skipped(IReadOnlyList<(ExportPart Part, string Reason)> skipped)
        => skipped.Count == 0 ? ""
            : "\n  Skipped:\n" + string.Join("\n", skipped.Select(s => $"    {s.Part.Name}: {s.Reason}"));

    /// <summary>
    /// Any other value, including Skip itself, gives "Skip".
    /// </summary>
    public static string FormatName(ExportFormat f) => f switch
    {
        ExportFormat.Dxf => "DXF",
        ExportFormat.Nc1 => ".nc1",
        ExportFormat.Btl => "BTL",
        _ => "Skip",
    };
}
