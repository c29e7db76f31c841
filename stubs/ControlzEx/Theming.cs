// Stand-in for ControlzEx.Theming (not served here): a theme is a name such as "Dark.Blue"
// (base colour scheme "." accent). The theme manager keeps the current one per application and
// sets the window background and text brushes of its base scheme, also under the MahApps keys
// (MahApps.Brushes.ThemeBackground, MahApps.Brushes.Gray8) that Pribeno's XAML reads.
using System.Windows;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    public sealed class Theme
    {
        public Theme(string name) => Name = name;

        public string Name { get; }
        public string BaseColorScheme => Name.Split('.')[0];
    }

    public sealed class ThemeManager
    {
        private const string Key = "ControlzEx.Theming.CurrentTheme";

        public static ThemeManager Current { get; } = new();

        public Theme? DetectTheme(Application app) => app.Resources[Key] as Theme;

        public Theme ChangeTheme(Application app, string themeName)
        {
            var theme = new Theme(themeName);
            bool dark = theme.BaseColorScheme == "Dark";
            app.Resources[Key] = theme;
            app.Resources[SystemColors.WindowBrushKey] = new SolidColorBrush(dark ? Color.FromRgb(0x25, 0x25, 0x25) : Colors.White);
            app.Resources[SystemColors.WindowTextBrushKey] = new SolidColorBrush(dark ? Colors.White : Colors.Black);
            app.Resources["MahApps.Brushes.ThemeBackground"] = app.Resources[SystemColors.WindowBrushKey];
            app.Resources["MahApps.Brushes.Gray8"] = new SolidColorBrush(dark ? Color.FromRgb(0x4A, 0x4A, 0x4A) : Color.FromRgb(0xC6, 0xC6, 0xC6));
            return theme;
        }
    }
}
