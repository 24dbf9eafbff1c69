/*
 * What the Export dialog shows and changes: one row per ticked unique part, each with the format
 * it goes to, and one folder per format. A part's format starts as the first one whose exporter
 * would write it when planned alone, trying BTL, then .nc1, then DXF, so a plain rectangular beam
 * goes to the BTL although it is also a flat box; a part no format takes starts at Skip. A row set
 * to a format that would not write it is forced: ExportRun hands it to that exporter's forced set.
 */
using System.ComponentModel;
using truNC.Export.Btl;
using truNC.Export.Dxf;
using truNC.Export.Nc1;
using truNC.Model;
using truNC.ViewModels;

namespace truNC.Export;

/// <summary>One part of the Export dialog: whether it is exported, and to which format.</summary>
public sealed class ExportRow : INotifyPropertyChanged
{
    readonly IReadOnlySet<ExportFormat> _normal;
    bool _included = true;
    ExportFormat _format;

    internal ExportRow(ExportPart part, IReadOnlySet<ExportFormat> normal)
    {
        Part = part;
        _normal = normal;
        // BTL is tried first: a plain rectangular beam is also a flat box that DXF would take, and
        // belongs in the BTL. A part no format takes starts at Skip.
        DefaultFormat = new[] { ExportFormat.Btl, ExportFormat.Nc1, ExportFormat.Dxf }
            .Where(normal.Contains).DefaultIfEmpty(ExportFormat.Skip).First();
        _format = DefaultFormat;
    }

    public ExportPart Part { get; }
    public string Name => Part.Name;

    /// <summary>The format the part goes to without being forced, or Skip when none takes it.</summary>
    internal ExportFormat DefaultFormat { get; }

    public bool Included
    {
        get => _included;
        set { if (_included != value) { _included = value; Raise(nameof(Included)); } }
    }

    public ExportFormat Format
    {
        get => _format;
        set
        {
            if (_format == value) return;
            _format = value;
            Raise(nameof(Format));
            Raise(nameof(IsForced));
        }
    }

    /// <summary>Some format writes the part without forcing.</summary>
    public bool CanExportNormally => DefaultFormat != ExportFormat.Skip;

    /// <summary>
    /// The part is set to a format that writes it only when forced, such as the plate set to BTL:
    /// ExportRun hands it to that exporter's forced set, and the report marks it.
    /// </summary>
    public bool IsForced => Format != ExportFormat.Skip && !_normal.Contains(Format);

    public event PropertyChangedEventHandler? PropertyChanged;

    void Raise(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

/// <summary>The Export dialog's rows and folders.</summary>
public sealed class ExportDialogModel
{
    public ExportDialogModel(MainViewModel vm, ExportOptions options, ExportFolders folders)
    {
        Rows = RowsFor(vm, options);
        DxfFolder = folders.Dxf;
        Nc1Folder = folders.Nc1;
        BtlFolder = folders.Btl;
    }

    public IReadOnlyList<ExportRow> Rows { get; }

    public string DxfFolder { get; set; }
    public string Nc1Folder { get; set; }
    public string BtlFolder { get; set; }

    public ExportFolders Folders => new(DxfFolder, Nc1Folder, BtlFolder);

    /// <summary>True when every row is exported, false when none is, null when some are.</summary>
    public bool? AllIncluded
    {
        get => Rows.All(r => r.Included) ? true : Rows.Any(r => r.Included) ? null : false;
        set
        {
            if (value is not bool included) return;
            foreach (var row in Rows) row.Included = included;
        }
    }

    /// <summary>Every row to one format.</summary>
    public void SetAll(ExportFormat format)
    {
        foreach (var row in Rows) row.Format = format;
    }

    /// <summary>
    /// The BTL button's split of the ticked parts: those that go to the BTL, with those no format
    /// takes (so the BTL says why itself), and those left out because they go to DXF or .nc1.
    /// </summary>
    public static (IReadOnlyList<ExportPart> ToBtl, IReadOnlyList<ExportRow> LeftOut) QuickBtl(MainViewModel vm, ExportOptions options)
    {
        var rows = RowsFor(vm, options);
        // A part no format takes goes to the BTL too, so that the BTL's own report says why it
        // was not written.
        bool toBtl(ExportRow r) => r.DefaultFormat is ExportFormat.Btl or ExportFormat.Skip;
        return (rows.Where(toBtl).Select(r => r.Part).ToList(), rows.Where(r => !toBtl(r)).ToList());
    }

    /// <summary>Why a part is not in the BTL: it goes to another format.</summary>
    public static string LeftOutOfBtlText(ExportFormat format) => $"left out of the BTL — it goes to {ExportRun.FormatName(format)}";

    static IReadOnlyList<ExportRow> RowsFor(MainViewModel vm, ExportOptions options) =>
        ExportSelection.CheckedParts(vm).Select(p => new ExportRow(p, NormalFormats(p, vm.Model, options))).ToList();

    /// <summary>The formats whose exporter writes the part, planned alone and not forced.</summary>
    static IReadOnlySet<ExportFormat> NormalFormats(ExportPart part, CadModel? model, ExportOptions options)
    {
        var formats = new HashSet<ExportFormat>();
        if (DxfExporter.Plan([part], model, options)[0].WillWrite) formats.Add(ExportFormat.Dxf);
        if (Nc1Exporter.Plan([part], options, model)[0].WillWrite) formats.Add(ExportFormat.Nc1);
        // The BTL plans a part whose copies differ in size as several items; it takes the part only
        // when every item writes.
        if (BtlExporter.Plan([part], options) is { Count: > 0 } btl && btl.All(b => b.WillWrite)) formats.Add(ExportFormat.Btl);
        return formats;
    }
}
