namespace Pribeno.WPF.Localization;

/// <summary>Test helper: the WPF LocalizationManager needs WPF; the linked import service gets its keys back.</summary>
internal static class LocalizationManager
{
    public static string T(string key) => key;
}
