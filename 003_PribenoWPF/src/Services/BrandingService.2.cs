using Pribeno.Core.Licensing;

namespace Pribeno.WPF.Services;

/// <summary>
/// Central branding flag: when the licensed branding feature is not enabled, "Free" hints
/// appear next to the product name.
/// </summary>
public static class BrandingService
{
    public static bool IsFreeBranding =>
        !LicenseService.Instance.IsFeatureEnabled(Feature.UnbrandedExport);

    /// <summary>Product name WITHOUT version suffix - window title, export document header, about.</summary>
    public static string ProductLabel =>
        IsFreeBranding ? "Pribeno Free"
                       : "Pribeno";

    /// <summary>Footer addition within the status ticker, empty when not in Free mode.</summary>
    public static string FooterSuffix =>
        IsFreeBranding ? " · pribeno.example" : "";

    /// <summary>Footer line of the export documents in Free mode, else null
    /// (the exporters then create their standard line themselves).</summary>
    public static string? PlainFooter =>
        IsFreeBranding ? Export.Localization.ExportStrings.T("FreeFooter") : null;
}
