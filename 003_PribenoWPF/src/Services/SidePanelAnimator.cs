/*
 * Animates a side panel open by growing its width from 0 to a remembered width, and closed by
 * shrinking it back to 0, switching Visibility at the ends. ResolveTargetWidth stores each panel's
 * first positive width in a weak table. Later calls reuse that value even while Width is 0 or
 * changing. SlideOut puts Width back to the stored value once the panel has collapsed.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Animation;

namespace Pribeno.WPF.Services;

/// <summary>
/// Sanfte Slide-in/out-Animation für seitliche Info-Panels. Schiebt die Breite
/// zwischen 0 und Panel.Width und schaltet die Sichtbarkeit des Elements um.
/// </summary>
public static class SidePanelAnimator
{
    private const int OpenMs = 190;
    private const int CloseMs = 160;

    /// <summary>
    /// Keyed weakly by panel, so stored widths do not keep removed panels alive; values are boxed
    /// doubles.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, object?> _targets = new();

    public static void SlideIn(FrameworkElement panel)
    {
        var target = ResolveTargetWidth(panel);
        // Removes any running width animation first; otherwise it would keep overriding the local
        // Width set below.
        panel.BeginAnimation(FrameworkElement.WidthProperty, null);
        panel.Width = 0;
        panel.Visibility = Visibility.Visible;
        var anim = new DoubleAnimation(0, target, TimeSpan.FromMilliseconds(OpenMs))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        panel.BeginAnimation(FrameworkElement.WidthProperty, anim);
    }

    public static void SlideOut(FrameworkElement panel)
    {
        if (panel.Visibility != Visibility.Visible)
            return;
        var from = ResolveTargetWidth(panel);
        // Starts from ActualWidth, so a close that interrupts an opening slides from the width
        // reached so far.
        var anim = new DoubleAnimation(panel.ActualWidth, 0, TimeSpan.FromMilliseconds(CloseMs))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
        };
        // Once finished, releases the animation, collapses the panel and restores its full width
        // for the next layout.
        anim.Completed += (_, _) =>
        {
            panel.BeginAnimation(FrameworkElement.WidthProperty, null);
            panel.Visibility = Visibility.Collapsed;
            panel.Width = from;
        };
        panel.BeginAnimation(FrameworkElement.WidthProperty, anim);
    }

    public static bool IsOpen(FrameworkElement panel) => panel.Visibility == Visibility.Visible;

    private static double ResolveTargetWidth(FrameworkElement panel)
    {
        // A stored positive width wins. A panel first seen at 300 keeps returning 300 after
        // SlideIn set Width to 0.
        if (_targets.TryGetValue(panel, out var v) && v is double d && d > 0)
            return d;
        // Prefers explicit Width, then ActualWidth; a NaN Width on a panel never laid out
        // (ActualWidth 0) gives 360.
        var measured = !double.IsNaN(panel.Width) && panel.Width > 0
            ? panel.Width
            : panel.ActualWidth > 0 ? panel.ActualWidth : 360d;
        _targets.AddOrUpdate(panel, measured);
        return measured;
    }
}
