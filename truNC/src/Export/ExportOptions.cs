/*
 * Holds export settings as an immutable record whose properties are init-only and have defaults,
 * so other settings are built from Default with a with-expression. Each format has a prepend and
 * an append text, and Stem joins them around a name and passes the result through
 * DxfExporter.SafeFileName. The BTL, NC1 and DXF options are kept here for those exporters.
 */
using truNC.Export.Btl;
using truNC.Export.Dxf;
using truNC.Model;

namespace truNC.Export;

/// <summary>
///     Settings for exported files: what is prepended and appended to each format's file name,
///     and format-specific options. "" means nothing is added.
/// </summary>
public sealed record ExportOptions
{
    /// <summary>The default settings.</summary>
    public static ExportOptions Default { get; } = new();

    /// <summary>Text put before the name of an exported DXF file.</summary>
    public string DxfPrepend { get; init; } = "";

    /// <summary>
    /// Every affix defaults to empty, so without settings a name reaches Stem unchanged apart from
    /// the file-name cleaning.
    /// </summary>
    public string DxfAppend { get; init; } = "";
    public string Nc1Prepend { get; init; } = "";
    public string Nc1Append { get; init; } = "";
    public string BtlPrepend { get; init; } = "";
    public string BtlAppend { get; init; } = "";

    /// <summary>
    ///     The BTLx schema version to write, or <c>null</c> for BTL 10.6.
    /// </summary>
    public string? BtlxVersion { get; init; }

    /// <summary>The name of the BTL format in use.</summary>
    public string BtlFormatName => BtlxVersion == null ? "BTL 10.6" : "BTLx " + BtlxVersion;

    /// <summary>
    /// This is the only flag that defaults to true; the other flags are false unless set.
    /// </summary>
    public bool BtlNoDescriptionTreeName { get; init; } = true;

    /// <summary>The BTL description written when there is none.</summary>
    public string BtlNoDescription { get; init; } = BtlExporter.None;

    /// <summary>The BTL material written when there is none.</summary>
    public string BtlNoMaterial { get; init; } = BtlExporter.None;

    public bool BtlGrainLongest { get; init; }

    /// <summary>How a BTL part is set on the bed.</summary>
    public Orientation BtlOrientation { get; init; }

    /// <summary>
    /// This and the following flags are plain bools, so Default has them all false.
    /// </summary>
    public bool Nc1CodeBeforeName { get; init; }

    public bool Nc1SteelWeight { get; init; }

    public bool DxfDefaultNearer { get; init; }

    public bool DxfMirrorX { get; init; }

    /// <summary>
    ///     The file name stem: prepend, name and append, made safe for the file system as
    ///     <see cref="DxfExporter.SafeFileName" /> makes it.
    /// </summary>
    public static string Stem(string prepend, string name, string append) => DxfExporter.SafeFileName(prepend + name + append);
}
