/*
 * Switches the application's look in two steps. First it sets the MahApps base theme to
 * "Light.Blue" or "Dark.Blue". Then it either merges one of three design dictionaries and strips
 * the matching static brushes from Application.Resources, or drops that dictionary and writes the
 * default brown dark brushes directly. _designThemeDict holds the one dictionary this class
 * merged, so a later call can replace or remove it.
 */
using System.Windows;
using System.Windows.Media;
using ControlzEx.Theming;

namespace Pribeno.WPF.Services;

/// <summary>
/// Verwaltet UI-Themes der Anwendung.
///
/// Designthemes (Shadow Gold, Midnight Blue, Espresso Rich) werden als ResourceDictionary eingebunden.
/// Statische Farbwerte in Application.Resources werden dafür entfernt, damit die Werte des Themes greifen.
///
/// MahApps Base-Mode (Dark/Light/Auto) wird unabhängig davon gesetzt.
/// </summary>
public static class ThemeService
{
    /// <summary>
    /// The single design dictionary merged by this class, or null while the default colours are in
    /// use.
    /// </summary>
    private static ResourceDictionary? _designThemeDict;

    /// <summary>
    /// Any themeMode other than "Auto" or "Light" gives dark, and any designTheme outside 1 to 3
    /// takes the default branch, which does not use isLight.
    /// </summary>
    public static void Apply(int designTheme = 0, string themeMode = "Dark")
    {
        // Bestimme Base-Mode: Light oder Dark
        bool isLight = themeMode switch
        {
            "Auto" => IsSystemDarkMode() ? false : true,
            "Light" => true,
            _ => false
        };

        // MahApps Base-Mode
        string themeName = isLight ? "Light.Blue" : "Dark.Blue";
        // Compares first so the same base theme is not applied again.
        var currentTheme = ThemeManager.Current.DetectTheme(System.Windows.Application.Current);
        if (currentTheme?.Name != themeName)
            ThemeManager.Current.ChangeTheme(System.Windows.Application.Current, themeName);

        // Designthema anwenden
        if (designTheme is >= 1 and <= 3)
        {
            ApplyDesignThemeDict(designTheme, isLight);

            // Statische expliziten Farben aus App-Ressourcen entfernen,
            // damit DynamicResource-Bindings durch MergedDictionaries aufgelöst werden.

            var resources = System.Windows.Application.Current.Resources;
            // App-level keys take precedence over merged dictionaries, so they must go for the
            // theme's brushes to show; missing keys are skipped.
            foreach (var key in ColorKeys)
            {
                if (resources.Contains(key))
                    resources.Remove(key);
            }
        }
        else
        {
            // Default (0): Warmes Dunkelbraun ohne Dictionary – App.xaml-Werte
            RemoveDesignThemeDict();
            // Writes the keys straight into Application.Resources, where they override anything
            // merged; the themed branch therefore removes them again.
            ApplyDefaultDarkColors();
        }
    }

    private static void ApplyDesignThemeDict(int designTheme, bool light)
    {
        // For example, designTheme 2 with light gives Theme2_MidnightBlue.Light.xaml; dark uses
        // the file without a suffix.
        string suffix = light ? ".Light" : "";
        string? path = designTheme switch
        {
            1 => $"pack://application:,,,/Pribeno.WPF;component/Themes/Theme1_ShadowGold{suffix}.xaml",
            2 => $"pack://application:,,,/Pribeno.WPF;component/Themes/Theme2_MidnightBlue{suffix}.xaml",
            3 => $"pack://application:,,,/Pribeno.WPF;component/Themes/Theme3_EspressoRich{suffix}.xaml",
            _ => null
        };
        if (path is null) return;

        // Removes the previous dictionary so that only one design theme is merged at a time, for
        // example when switching from 1 to 3.
        RemoveDesignThemeDict();
        _designThemeDict = new ResourceDictionary { Source = new Uri(path) };
        System.Windows.Application.Current.Resources.MergedDictionaries.Add(_designThemeDict);
    }

    private static void RemoveDesignThemeDict()
    {
        if (_designThemeDict is not null)
        {
            System.Windows.Application.Current.Resources.MergedDictionaries.Remove(_designThemeDict);
            _designThemeDict = null;
        }
    }

    private static void ApplyDefaultDarkColors()
    {
        var r = System.Windows.Application.Current.Resources;
        r["AppBg"] = Brush("#0D0906");
        r["AppSurface"] = Brush("#1C1208");
        r["AppSurface2"] = Brush("#2A1C10");
        r["AppText"] = Brush("#F0DEB8");
        r["AppTextMuted"] = Brush("#8A6040");
        r["AppBorder"] = Brush("#5C3A1E");
        r["AppAccent"] = Brush("#C8971E");
        r["AppSidebar"] = Brush("#3D2010");
        r["AppHeader"] = Brush("#1C1208");
        r["MahApps.Brushes.Highlight"] = Brush("#1C1208");
    }

    private static bool IsSystemDarkMode()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A value of 0 means apps use dark mode; a missing key or a non-int value counts as
            // light, and registry errors also give false.
            return key?.GetValue("AppsUseLightTheme") is int v and 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Must list exactly the keys that ApplyDefaultDarkColors writes, so switching between themes
    /// clears the same set it restores.
    /// </summary>
    private static readonly string[] ColorKeys =
    {
        "AppBg", "AppSurface", "AppSurface2", "AppText",
        "AppTextMuted", "AppBorder", "AppAccent",
        "AppSidebar", "AppHeader",
        "MahApps.Brushes.Highlight"
    };

    /// <summary>
    /// Parses a "#RRGGBB" string; an unparsable string makes ConvertFromString throw.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));
}
