// Stand-in for MahApps.Metro (not served here): MetroWindow, NumericUpDown, ToggleSwitch and the
// TextBoxHelper.Watermark attached property, as Pribeno's XAML and code use them, on plain WPF controls.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>A window whose title bar can be hidden and which can cover the taskbar when maximized.</summary>
    public class MetroWindow : Window
    {
        private bool _showTitleBar = true;

        public Brush? GlowBrush { get; set; }
        public Brush? NonActiveGlowBrush { get; set; }
        public bool IgnoreTaskbarOnMaximize { get; set; }

        public bool ShowTitleBar
        {
            get => _showTitleBar;
            set
            {
                _showTitleBar = value;
                WindowStyle = value ? WindowStyle.SingleBorderWindow : WindowStyle.None;
            }
        }
    }

    /// <summary>A text box that holds a number between Minimum and Maximum; the arrow keys step it by Interval.</summary>
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((NumericUpDown)d).ShowValue(), (d, v) => ((NumericUpDown)d).Clamp((double?)v)));

        public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public double Minimum { get; set; } = double.MinValue;
        public double Maximum { get; set; } = double.MaxValue;
        public double Interval { get; set; } = 1;
        public bool HideUpDownButtons { get; set; }

        private double? Clamp(double? v) => v is null ? null : Math.Min(Maximum, Math.Max(Minimum, v.Value));

        private void ShowValue()
        {
            var text = Value?.ToString(CultureInfo.CurrentCulture) ?? "";
            if (Text != text) Text = text;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (string.IsNullOrWhiteSpace(Text)) Value = null;
            else if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)) Value = v;
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            ShowValue();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key is Key.Up or Key.Down)
            {
                Value = (Value ?? Math.Max(Minimum, 0)) + (e.Key == Key.Up ? Interval : -Interval);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }

    /// <summary>An on/off switch: a check box whose IsOn follows IsChecked and which raises Toggled.</summary>
    public class ToggleSwitch : CheckBox
    {
        public event RoutedEventHandler? Toggled;

        public object? Header { get; set; }

        public bool IsOn { get => IsChecked == true; set => IsChecked = value; }

        protected override void OnChecked(RoutedEventArgs e) { base.OnChecked(e); Toggled?.Invoke(this, e); }
        protected override void OnUnchecked(RoutedEventArgs e) { base.OnUnchecked(e); Toggled?.Invoke(this, e); }
    }

    /// <summary>The watermark text a text box shows while empty, kept as its tool tip.</summary>
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.RegisterAttached(
            "Watermark", typeof(string), typeof(TextBoxHelper),
            new PropertyMetadata(null, (d, e) => { if (d is FrameworkElement f) f.ToolTip ??= e.NewValue; }));

        public static string? GetWatermark(DependencyObject d) => (string?)d.GetValue(WatermarkProperty);
        public static void SetWatermark(DependencyObject d, string? value) => d.SetValue(WatermarkProperty, value);
    }
}
