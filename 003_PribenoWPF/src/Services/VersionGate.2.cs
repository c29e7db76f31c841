using System.IO;
using Pribeno.Core.Licensing;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Services;

/// <summary>
/// Liest <c>release-date.json</c> aus den Assembly-Ressourcen, verifiziert die Ed25519-
/// Signatur (<see cref="ReleaseDateGuard.VerifyReleaseDate"/>), prüft <c>updates_until</c> der
/// aktuellen Lizenz und zeigt eine Warnung, falls der Release-Datum-Stempel
/// jenseits des Support-Fensters liegt.
/// </summary>
public static class VersionGate
{
    private const string ResourceSuffix = "release-date.json";

    /// <summary>
    /// Liest den Release-Datum-Stempel aus den Ressourcen und verifiziert die Signatur.
    /// Liefert <c>true</c>, wenn die aktuelle Lizenz das Release erlaubt.
    /// </summary>
    public static bool EnsureAllowedToRun()
    {
        var releaseDate = ReleaseDateGuard.VerifyReleaseDate(ReadSignedReleaseDate());
        var updatesUntil = LicenseService.Instance.Current.UpdatesUntil;

        if (ReleaseDateGuard.MayRunForLicense(releaseDate, updatesUntil))
            return true;

        // Lokaliser-Texte
        var bodyTemplate = LocalizationManager.T("VersionGate_Blocked_BodyFmt");
        var untilStr = updatesUntil?.ToString("dd.MM.yyyy") ?? "";
        AppDialog.Warn(string.Format(bodyTemplate, untilStr),
            LocalizationManager.T("VersionGate_Blocked_Title"));
        return false;
    }

    /// <summary>Liest release-date.json aus WPF-Assembly-Ressourcen. Null bei jedem Fehlerzustand.</summary>
    private static string? ReadSignedReleaseDate()
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase));
            if (resourceName is null) return null;

            using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream is null) return null;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
