/*
 * Keeps one open file's state per tab: its own view model, its full path, and the camera, export
 * folders and orientation that survive switching tabs. The static helpers work on the whole tab
 * list. Rename gives tabs unique display names, ForFile finds an open tab by path, OpenOrder sorts
 * paths before opening, and AfterClosing picks the next tab. Only Name and IsCurrent raise
 * PropertyChanged, through Set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Media3D;
using truNC.Export;
using truNC.Model;

namespace truNC.ViewModels;

// One camera: position, look direction and up direction.
using Camera = ValueTuple<Point3D, Vector3D, Vector3D>;

/// <summary>
/// A tab on the strip over the tree: its own MainViewModel and its own remembered 3D camera.
/// </summary>
public sealed class FileTab : INotifyPropertyChanged
{
    string _name = "";
    bool _isCurrent;

    public FileTab(MainViewModel vm, string path)
    {
        Vm = vm;
        // The path is made absolute here, so ForFile can compare it with another full path.
        Path = System.IO.Path.GetFullPath(path);
    }

    /// <summary>
    /// The tab's own view model.
    /// </summary>
    public MainViewModel Vm { get; }

    public string Path { get; }

    public string BaseName => System.IO.Path.GetFileName(Path);

    public string Name { get => _name; internal set => Set(ref _name, value); }

    public string ToolTip => Path;

    public bool IsCurrent { get => _isCurrent; internal set => Set(ref _isCurrent, value); }

    /// <summary>
    /// The tab's remembered camera.
    /// </summary>
    internal Camera? Camera { get; set; }

    /// <summary>
    /// The export folders last used from this tab.
    /// </summary>
    public ExportFolders? ExportFolders { get; set; }

    /// <summary>
    /// The tab's camera from before a part was isolated.
    /// </summary>
    internal Camera? CameraBeforeIsolate { get; set; }

    /// <summary>
    /// The tab's orientation of the body (Model.Orientation).
    /// </summary>
    public Orientation Orientation { get; set; }

    public bool OrientationMovesBtl { get; set; }

    /// <summary>
    /// Numbers repeated base names in order ("(2)", "(3)" from the second on), the first keeping the plain name.
    /// </summary>
    public static void Rename(IEnumerable<FileTab> tabs)
    {
        Dictionary<string, int> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (FileTab tab in tabs)
        {
            // Example: a.step, b.step and A.STEP give "a.step", "b.step" and "A.STEP (2)", since
            // the count ignores case but each tab keeps its own base name.
            int count = seen[tab.BaseName] = seen.GetValueOrDefault(tab.BaseName) + 1;
            tab.Name = count == 1 ? tab.BaseName : $"{tab.BaseName} ({count})";
        }
    }

    public static FileTab? ForFile(IEnumerable<FileTab> tabs, string path)
    {
        string full = System.IO.Path.GetFullPath(path);
        // Case is ignored, as Windows file names ignore it.
        return tabs.FirstOrDefault(t => string.Equals(t.Path, full, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The opening order of the given paths: by file name, then by full path, both ignoring case.
    /// </summary>
    public static IReadOnlyList<string> OpenOrder(IEnumerable<string> paths) =>
        paths.OrderBy(p => System.IO.Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
             .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
             .ToList();

    /// <summary>
    /// The tab that takes the selection when the given one is closed: the one to its left, else the first; null when none remain.
    /// </summary>
    public static FileTab? AfterClosing(IList<FileTab> tabs, FileTab closing)
    {
        // Example: closing index 2 of four tabs leaves three and picks rest[1], the tab that was
        // to its left; closing index 0 picks the new first tab. A tab not in the list gives an
        // index of -1, so the first tab is picked.
        int index = tabs.IndexOf(closing);
        List<FileTab> rest = [.. tabs.Where(t => t != closing)];
        return rest.Count == 0 ? null : rest[Math.Max(0, index - 1)];
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no event, so bindings are not refreshed when nothing changed.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        PropertyChanged?.Invoke(this, new(name));
    }
}
