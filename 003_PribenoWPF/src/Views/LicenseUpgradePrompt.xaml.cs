using Pribeno.Core.Licensing;
using Pribeno.WPF.Localization;
using MahApps.Metro.Controls;

namespace Pribeno.WPF.Views;

/// <summary>MetroWindow prompt shown when a feature requires a paid license edition.</summary>
public partial class LicenseUpgradePrompt : MetroWindow
{
    private const string WebsiteUrl = "https://www.licence-shop.example";

    private LicenseUpgradePrompt(string title, string message, LicenseEdition requiredEdition)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        EditionText.Text = requiredEdition switch
        {
            LicenseEdition.Verein => LocalizationManager.T("Lic_EditionVerein"),
            LicenseEdition.Profi => LocalizationManager.T("Lic_EditionProfi"),
            _ => "Pribeno"
        };
    }

    public static void Show(string featureName, string message, LicenseEdition requiredEdition)
    {
        var dlg  = new LicenseUpgradePrompt(string.Format(LocalizationManager.T("Lic_TitleFmt"), featureName), message, requiredEdition);
        var owner = System.Windows.Application.Current.Windows
            .OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current.MainWindow;
        if (owner != null && owner != dlg) dlg.Owner = owner;
        dlg.ShowDialog();
    }

    private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    private void BtnWebsite_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = WebsiteUrl,
                UseShellExecute = true
            });
        }
        catch { }
        Close();
    }
}
