/*
 * The program's version, read from the assembly: shown in MainWindow's status bar and the About
 * window, and written into the DXF, BTL and BTLx files.
 */
using System.Reflection;

namespace truNC;

/// <summary>Facts about the program itself.</summary>
public static class AppInfo
{
    /// <summary>The version alone, such as "1.0.0"; callers put "truNC " before it.</summary>
    public static string VersionText { get; } =
        typeof(AppInfo).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
}
