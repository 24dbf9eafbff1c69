/*
 * Asks the desktop window manager to draw a WPF window's caption dark by setting two attributes on
 * the window's native handle: first the dark-mode flag, then the caption colour.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace truNC.Services;

/// <summary>
/// Makes a window's title bar dark instead of Windows' default light one.
/// WPF has no control over this, so it is the one thing the program reaches
/// out to Windows for — and only ever for looks, never for behaviour: if the
/// call does not exist, or refuses, the title bar just stays light.
/// </summary>
public static class DarkTitleBar
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute,
        ref int value, int size);

    public static void Apply(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // The handle is zero until the window's native source exists, so a call made before then
        // does nothing.
        if (hwnd == IntPtr.Zero) return;

        var dark = 1;
        // Both return codes are ignored, so a refused call leaves that attribute as it was.
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));

        var colour = 0;   // 0x00000000 — black
        DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref colour, sizeof(int));
    }
}
