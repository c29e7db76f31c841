using System.Globalization;
using System.Resources;

namespace Pribeno.Export.Localization;

/// <summary>
/// Экспортын текстүүд (нөөц файлаас).
/// </summary>
public static class ExportStrings
{
    /// <summary>
    /// The resource base name must match the embedded resource's full name, or every lookup returns
    /// null.
    /// </summary>
    private static readonly ResourceManager _rm = new("Pribeno.Export.Localization.ExportStrings", typeof(ExportStrings).Assembly);

    /// <summary>Одоогийн соёлын хэлээр (CurrentUICulture) мессежийг авна.</summary>
    public static string T(string key)
    {
        string? s = _rm.GetString(key, CultureInfo.CurrentUICulture);
        // A missing key returns the key in brackets instead of failing, so untranslated texts stay
        // visible in output.
        return s ?? $"[{key}]";
    }

    /// <summary>Формат аргументтай мессеж (ж: {0}).</summary>
    public static string T(string key, params object[] args)
        => string.Format(T(key), args);
}
