/*
 * Records that carry each planned export file's format, folder and name, the user's answer for an
 * existing file, and rename suggestions with their reason, all settled before writing.
 */
namespace truNC.Export;

/// <summary>What an export is going to be called and where, shown and checked
/// before anything is written.</summary>
public sealed record ExportTarget(ExportFormat Format, string Folder, string FileName)
{
    public string FullPath => Path.Combine(Folder, FileName);
}

/// <summary>A name already taken, and what to do about it.</summary>
public sealed record ExistingAnswer(ExistingAction Action, bool ForAll);

/// <summary>A row of the rename list: the file, the name offered and what was
/// wrong with the name that was asked for.</summary>
public sealed record RenameRow(ExportTarget File, string Suggested, string Problem);
