/*
 * Says whether Autodesk's Inventor Apprentice Server can be used here, before any thread or COM
 * object is made: it needs Windows, and the server registered under its class id.
 */
using Microsoft.Win32;

namespace truNC.Inventor;

/// <summary>Whether Inventor files can be opened on this computer.</summary>
internal static class ApprenticeAvailability
{
    /// <summary>The class id of Inventor's Apprentice Server (ApprenticeServerComponent).</summary>
    public const string Clsid = "C343ED84-A129-11D3-B799-0060B0F159EF";

    /// <summary>Null when Apprentice can be used; otherwise a plain sentence saying why not.</summary>
    public static string? Problem()
    {
        if (!OperatingSystem.IsWindows())
            return "Inventor files open through Autodesk's Inventor Apprentice Server, which runs only on Windows.";
        using var key = Registry.ClassesRoot.OpenSubKey(@"CLSID\{" + Clsid + "}");
        return key == null
            ? "Inventor files open through Autodesk's Inventor Apprentice Server, which is not installed on this computer. " +
              "Install Inventor or the free Inventor View, then open the file again."
            : null;
    }
}
