namespace Pribeno.Core.Licensing;

/// <summary>
/// Warum eine Aktion durch die Lizenz blockiert wird.
/// </summary>
public enum LicenseViolationReason
{
    /// <summary>Keine passende Lizenz vorhanden.</summary>
    NotLicensed,

    /// <summary>Abo abgelaufen.</summary>
    SubscriptionExpired
}
