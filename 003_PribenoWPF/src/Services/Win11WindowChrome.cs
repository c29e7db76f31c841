using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using MahApps.Metro.Controls;

namespace Pribeno.WPF.Services;

/// <summary>
/// Windows-11-Anmutung: abgerundete Fensterecken (DWMWCP_ROUND am nativen Fenster) und kein
/// farbiger Glow bei MetroWindow (GlowBrush = null). Nur unter Windows 11 — auf
/// Windows 10 ist das Modul ein No-op, Fenster bleiben rechtwinklig.
/// </summary>
internal static class Win11WindowChrome
{
    // Win11-only (DWM 22000+).
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwcpRound = 2;

    /// <summary>Nur unter Windows 11 (Build 22000+) — auf Windows 10 greift kein Fallback.</summary>
    internal static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

    internal static void Register()
    {
        if (!IsSupported) return;

        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is not Window window) return;
                ApplyRoundedCorners(window);
                // MetroWindow ohne farbigen Glow.
                if (window is MetroWindow metro)
                {
                    metro.GlowBrush = null;
                    metro.NonActiveGlowBrush = null;
                }
            }), true);
    }

    private static void ApplyRoundedCorners(Window window)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        int preference = DwmwcpRound;
        DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref preference,
                              Marshal.SizeOf<int>());
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attribute, ref int value, int size);
}
