using Pribeno.WPF.Localization;


namespace Pribeno.WPF.Services;

/// <summary>
/// Zentrale Wording-Quelle für die DSGVO-Hinweise der WPF-App. Die Wörter müssen
/// in allen Confirm-Dialogen identisch bleiben, sonst entsteht ein
/// inkonsistenter Eindruck aus Sicht der Nutzer. Texte laufen über LocalizationManager.T.
/// </summary>
public static class PrivacyNotice
{
    public static string OnlineSearchTitle => LocalizationManager.T("Privacy_OnlineSearchTitle");

    public static string OnlineSearch => LocalizationManager.T("Privacy_OnlineSearch");
}
