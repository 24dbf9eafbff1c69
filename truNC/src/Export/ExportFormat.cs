/*
 * Declares export formats, how to treat existing files, and the prompt for each conflicting file.
 */
using truNC.Model;

namespace truNC.Export;

public enum ExportFormat { Dxf, Nc1, Btl, Skip }
public enum ExistingAction { Replace, Rename, Cancel }

public interface IExistingFilesPrompt
{
    ExistingAnswer Ask(ExportTarget file, int left);
    IReadOnlyList<string> Rename(IReadOnlyList<RenameRow> rows);
}
