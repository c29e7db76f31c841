using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using MahApps.Metro.Controls;

namespace Pribeno.WPF.Services;

/// <summary>
/// Win11-Fensteranpassungen: abgerundete Ecken via DWM <c>DWMWA_WINDOW_CORNER_PREFERENCE</c>,
/// das pro Window beim Laden gesetzt wird. Bei MetroWindows werden zusätzlich die Glow-Brushes
/// entfernt. Auf Builds unter 22000 wird nichts registriert.
/// </summary>
internal static class Win11WindowChrome
{
    // DWM window attribute constants
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwcpRound = 2;

    [DllImport("dwmapi.dll", CharSet = CharSet.Unicode)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    internal static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

    internal static void Register()
    {
        if (!IsSupported) return;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
            {
                if (sender is not Window window) return;
                ApplyRoundedCorners(window);

                if (window is MetroWindow mw)
                {
                    mw.GlowBrush = null;
                    mw.NonActiveGlowBrush = null;
                }
            }), handledEventsToo: true);
    }

    private static void ApplyRoundedCorners(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        int pref = DwmwcpRound;
        DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref pref, sizeof(int));
    }
}
