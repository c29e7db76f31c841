using Pribeno.Core.Resources;

namespace Pribeno.Core;

/// <summary>Short form of <see cref="LocalizationManager.GetString"/> for display texts.</summary>
internal static class App
{
    public static string T(string key) => LocalizationManager.GetString(key);
}
