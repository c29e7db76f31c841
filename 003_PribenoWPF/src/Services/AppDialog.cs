using System.Linq;
using System.Windows;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Views;

namespace Pribeno.WPF.Services
{
    /// <summary>
    /// Zentrale Schnittstelle fuer alle App-Dialoge.
    /// </summary>
    public static class AppDialog
    {
        public static void Info(string message, string? title = null)
            => ShowOk(message, title ?? LocalizationManager.T("Dialog_Info"), AppDialogType.Info);

        public static void Warn(string message, string? title = null)
            => ShowOk(message, title ?? LocalizationManager.T("Dialog_Warning"), AppDialogType.Warning);

        public static void Error(string message, string? title = null)
            => ShowOk(message, title ?? LocalizationManager.T("Dialog_Error"), AppDialogType.Error);

        /// <summary>Bestaetigung; true = bestaetigt (OK).</summary>
        public static bool Confirm(string message, string? title = null)
            => (Build(message, title ?? LocalizationManager.T("Dialog_Confirm"), AppDialogType.Confirm, showCancel: true)
                .ShowDialog() == true);

        /// <summary>2-Wege-Entscheidung: primary / secondary.</summary>
        public static AppDialogChoice Choose(string message,
            string title, string primaryLabel, string secondaryLabel,
            AppDialogType type = AppDialogType.Warning)
        {
            var dlg = Build(message, title, type, showCancel: false);
            dlg.ConfigureChoice(primaryLabel, secondaryLabel);
            dlg.ShowDialog();
            return dlg.Choice;
        }

        private static void ShowOk(string message, string title, AppDialogType type)
            => Build(message, title, type, showCancel: false).ShowDialog();

        private static AppDialogWindow Build(string message, string title,
            AppDialogType type, bool showCancel)
        {
            var dlg = new AppDialogWindow(message, title, type, showCancel);

            // Owner = aktives Fenster, sonst das Hauptfenster.
            var ownerCandidate = Application.Current?.Windows
                .OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? Application.Current?.MainWindow;

            if (ownerCandidate is not null && ownerCandidate != dlg)
                dlg.Owner = ownerCandidate;

            return dlg;
        }
    }
}
