using System.Runtime.InteropServices;

namespace CaltaTor.Windows.Native;

/// <summary>
/// Win32 calls for top-level windows. It takes raw window handles and holds no WPF types, so
/// projects without WPF can compile it.
/// </summary>
public static class DesktopWindow
{
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>
    /// Attribute 20 is DWMWA_USE_IMMERSIVE_DARK_MODE from Windows 10 20H1; builds 17763 to 18362
    /// used 19. Returns false when neither is accepted.
    /// </summary>
    public static bool DarkTitleBar(IntPtr window, bool dark)
    {
        if (window == IntPtr.Zero || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763)) return false;
        int value = dark ? 1 : 0;
        return DwmSetWindowAttribute(window, 20, ref value, sizeof(int)) == 0 || DwmSetWindowAttribute(window, 19, ref value, sizeof(int)) == 0;
    }
}
