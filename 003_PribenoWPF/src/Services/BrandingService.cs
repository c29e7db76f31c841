using Pribeno.Core.Licensing;
using Pribeno.Export.Localization;

namespace Pribeno.WPF.Services;

/// <summary>
/// Branding je nach Lizenz: eine Quelle fuer Produktname, Fusszeile und
/// Zusatz im Free-Betrieb. In der Vollversion unveraendert.
/// </summary>
public static class BrandingService
{
    /// <summary>Ist das Free-Branding aktiv (Entfernen der Fusszeile nicht freigeschaltet)?</summary>
    public static bool IsFreeBranding =>
        !LicenseService.Instance.IsFeatureEnabled(Feature.FooterRemove);

    /// <summary>Anzeigename im Titelkopf.</summary>
    public static string ProductLabel => IsFreeBranding ? "Pribeno Free" : "Pribeno";

    /// <summary>Suffix fuer Exporte (nur im Free-Zustand).</summary>
    public static string FooterSuffix => IsFreeBranding ? " · pribeno.example" : "";

    /// <summary>Free: Standard-Fusszeile; sonst null.</summary>
    public static string? PlainFooter => IsFreeBranding ? ExportStrings.T("FreeFooter") : null;
}
