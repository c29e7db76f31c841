using Pribeno.Core.Licensing;
using Pribeno.WPF.Views;

#nullable enable

namespace Pribeno.WPF.Services;

/// <summary>
/// Tür für Online-Funktionen: prüft Lizenz und Abonnement, bevor eine
/// Online-Funktion läuft.
/// </summary>
public static class OnlineFeatureGate
{
    /// <summary>
    /// Prüft Lizenz und Abonnement. Kehrt <c>true</c> nur zurück, wenn die
    /// Funktion läuft; sonst öffnet sich das passende Fenster.
    /// </summary>
    public static bool Ensure(Feature feature, string featureName, string upgradeMessage, LicenseEdition requiredEdition)
    {
        var service = LicenseService.Instance;
        if (!service.IsFeatureEnabled(feature))
        {
            LicenseUpgradePrompt.Show(featureName, upgradeMessage, requiredEdition);
            return false;
        }
        if (!service.IsOnlineFeatureEnabled(feature))
        {
            SubscriptionExpiredPrompt.Show(featureName);
            return false;
        }
        return true;
    }
}
