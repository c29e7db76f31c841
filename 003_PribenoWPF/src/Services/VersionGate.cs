/*
 * Decides at startup whether this build may run under the current license. It compares a signed
 * release date, read from an embedded assembly resource and checked by ReleaseDateGuard, with the
 * license's UpdatesUntil date. If the check fails, it shows a localized warning that includes the
 * date as dd.MM.yyyy and returns false.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Pribeno.Core.Licensing;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Services;

public static class VersionGate
{
    private const string ResourceSuffix = "release-date.json";

    /// <summary>
    /// True, wenn die App laufen darf. Andernfalls wird ein Hinweis angezeigt und false
    /// zurückgegeben.
    /// </summary>
    public static bool EnsureAllowedToRun()
    {
        // Root-Key verifizieren BEVOR die Lizenz den Wert benutzt.
        var releaseDate = ReleaseDateGuard.VerifyReleaseDate(ReadSignedReleaseDate());
        var updatesUntil = LicenseService.Instance.Current.UpdatesUntil;

        // A null UpdatesUntil is passed through to MayRunForLicense and appears as an empty date
        // in the warning.
        if (ReleaseDateGuard.MayRunForLicense(releaseDate, updatesUntil)) return true;

        AppDialog.Warn(
            string.Format(
                LocalizationManager.T("VersionGate_Blocked_BodyFmt"),
                updatesUntil?.ToString("dd.MM.yyyy") ?? ""),
            LocalizationManager.T("VersionGate_Blocked_Title"));
        return false;
    }

    private static string? ReadSignedReleaseDate()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // The first resource whose name ends with release-date.json, in any case, is used.
            var name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase));
            if (name == null) return null;

            using Stream? s = asm.GetManifestResourceStream(name);
            if (s == null) return null;
            using var reader = new StreamReader(s);
            return reader.ReadToEnd();
        }
        catch { return null; }
    }
}
