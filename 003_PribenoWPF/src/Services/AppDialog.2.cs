using System.Windows;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Views;

namespace Pribeno.WPF.Services;

/// <summary>
/// Branded replacements for MessageBox: icon + title + message, with localized default titles.
/// All callers go through here.
/// </summary>
public static class AppDialog
{
    public static void Info(string message, string? title = null)
        => ShowOk(message, title ?? LocalizationManager.T("Dialog_Info"), AppDialogType.Info);

    public static void Warn(string message, string? title = null)
        => ShowOk(message, title ?? LocalizationManager.T("Dialog_Warning"), AppDialogType.Warning);

    public static void Error(string message, string? title = null)
        => ShowOk(message, title ?? LocalizationManager.T("Dialog_Error"), AppDialogType.Error);

    public static bool Confirm(string message, string? title = null)
        => Build(message, title ?? LocalizationManager.T("Dialog_Confirm"), AppDialogType.Confirm, showCancel: true)
            .ShowDialog() == true;

    public static AppDialogChoice Choose(string message, string title, string primaryLabel, string secondaryLabel,
                                         AppDialogType type = AppDialogType.Warning)
    {
        var w = Build(message, title, type, showCancel: false);
        w.ConfigureChoice(primaryLabel, secondaryLabel);
        w.ShowDialog();
        return w.Choice;
    }

    private static void ShowOk(string message, string title, AppDialogType type)
        => Build(message, title, type, showCancel: false).ShowDialog();

    private static AppDialogWindow Build(string message, string title, AppDialogType type, bool showCancel)
    {
        var dlg = new AppDialogWindow(message, title, type, showCancel);
        // Owner = active window (or the main window) so the dialog appears modally over it
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow;
        if (owner != null && owner != dlg) dlg.Owner = owner;
        return dlg;
    }
}
