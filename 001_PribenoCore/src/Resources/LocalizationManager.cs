using System.Resources;

namespace Pribeno.Core.Resources;

/// <summary>Looks up the core's own texts (Strings.resx) in the current UI culture.</summary>
public static class LocalizationManager
{
    private static readonly ResourceManager Rm = new("Pribeno.Core.Resources.Strings", typeof(LocalizationManager).Assembly);

    public static string GetString(string key) => Rm.GetString(key) ?? key;
}
