/*
 * The three output folders of an export, one per format. The first export of a file writes next
 * to the file: C:\work\frame.stp gives C:\work for all three.
 */
namespace truNC.Export;

/// <summary>Where each format's files go.</summary>
public sealed record ExportFolders(string Dxf, string Nc1, string Btl)
{
    /// <summary>Every format into the model file's own folder.</summary>
    public static ExportFolders DefaultFor(string modelPath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(modelPath)) ?? "";
        return new ExportFolders(folder, folder, folder);
    }
}
