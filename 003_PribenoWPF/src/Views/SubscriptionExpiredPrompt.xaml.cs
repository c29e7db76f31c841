/*
 * Modal notice that a feature is locked because the subscription has run out, with the feature
 * name put into a localized title and body. Show is the only way to open it because the
 * constructor is private. Later just closes it, and Renew opens the renewal address through the
 * shell before closing.
 */
using System.Diagnostics;
using System.Windows;
using MahApps.Metro.Controls;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Views;

/// <summary>
/// Dezenter Hinweis, dass das Abo abgelaufen ist und die gewählte Funktion dadurch gesperrt ist.
/// </summary>
public partial class SubscriptionExpiredPrompt : MetroWindow
{
    private const string RenewUrl = "https://www.renewal.example";

    private SubscriptionExpiredPrompt(string featureName)
    {
        InitializeComponent();
        TitleText.Text = string.Format(LocalizationManager.T("SubExp_TitleFmt"), featureName);
        MessageText.Text = string.Format(LocalizationManager.T("SubExp_BodyFmt"), featureName);
    }

    /// <summary>
    /// Show blocks until the user closes the dialog.
    /// </summary>
    public static void Show(string featureName)
    {
        var dlg = new SubscriptionExpiredPrompt(featureName);
        // The active window becomes the owner, or the main window if no window is active. The
        // check on the next line skips the owner when it is missing or is the dialog itself.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
        if (owner is not null && owner != dlg) dlg.Owner = owner;
        dlg.ShowDialog();
    }

    private void BtnLater_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnRenew_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute makes the OS open the address in the default browser. Any exception from
        // the launch is ignored, and the window closes either way.
        try { Process.Start(new ProcessStartInfo { FileName = RenewUrl, UseShellExecute = true }); }
        catch { }
        Close();
    }
}
