/*
 * Shows a modal message dialog for information, warnings, errors and confirmations. The
 * constructor fills in the title and message, colours the icon and title through ApplyType, and
 * sets localized button labels. With showCancel, a Yes/No layout is used. ConfigureChoice, called
 * after construction, replaces the labels with custom text and shows all three buttons. Each click
 * handler records Choice and DialogResult and then closes the window.
 */
using MahApps.Metro.Controls;
using Pribeno.WPF.Localization;
using System.Windows;
using System.Windows.Media;

namespace Pribeno.WPF.Views
{
    /// <summary>Icon and colour of a dialog.</summary>
    public enum AppDialogType { Info, Warning, Error, Confirm }

    /// <summary>The button that closed a dialog.</summary>
    public enum AppDialogChoice { Primary, Secondary, Cancel }

    /// <summary>
    /// Überschichtende Nachrichtendialog-Fenster (Informationen, Warnungen, Fehler, Bestätigungen).
    /// </summary>
    public partial class AppDialogWindow : MetroWindow
    {
        /// <summary>
        /// Starts as Cancel, so closing the window without pressing a button also reports Cancel.
        /// </summary>
        public AppDialogChoice Choice { get; private set; } = AppDialogChoice.Cancel;

        public AppDialogWindow(string message, string title, AppDialogType type, bool showCancel = false)
        {
            // Must come first, because it creates the named elements that the following lines set.
            InitializeComponent();

            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;

            ApplyType(type);

            // The labels are set before the showCancel check, so the Yes text below overwrites the
            // OK label.
            BtnCancel.Content = LocalizationManager.T("Common_Cancel");
            BtnNo.Content = LocalizationManager.T("Common_No");
            BtnOk.Content = LocalizationManager.T("Common_OK");

            // Despite its name, showCancel reveals the No button and turns OK into Yes.
            // BtnCancel's visibility is left unchanged here.
            if (showCancel)
            {
                BtnNo.Visibility = Visibility.Visible;
                BtnOk.Content = LocalizationManager.T("Common_Yes");
                BtnOk.Width = 90;
            }
        }

        /// <summary>
        /// Setting Width to NaN lets each button size itself to its custom label. MinWidth 90 keeps
        /// short labels at the usual button width. Calling this after the constructor overrides the
        /// fixed Yes width and the default labels.
        /// </summary>
        internal void ConfigureChoice(string primaryLabel, string secondaryLabel)
        {
            BtnOk.Content = primaryLabel;
            BtnOk.Width = double.NaN;
            BtnOk.MinWidth = 90;
            BtnOk.Padding = new Thickness(14, 0, 14, 0);
            BtnNo.Content = secondaryLabel;
            BtnNo.Width = double.NaN;
            BtnNo.MinWidth = 90;
            BtnNo.Padding = new Thickness(14, 0, 14, 0);
            BtnNo.Visibility = Visibility.Visible;
            BtnCancel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Info and Confirm keep the shared AppText title brush, while Warning and Error tint the
        /// title with the icon colour.
        /// </summary>
        private void ApplyType(AppDialogType type)
        {
            switch (type)
            {
                case AppDialogType.Info:
                    IconText.Text = "ℹ";
                    IconBorder.Background = new SolidColorBrush(Color.FromRgb(30, 58, 95));
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(96, 165, 250));
                    TitleText.Foreground = (Brush)Application.Current.Resources["AppText"];
                    break;
                case AppDialogType.Warning:
                    IconText.Text = "!";
                    IconBorder.Background = new SolidColorBrush(Color.FromRgb(69, 46, 5));
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
                    TitleText.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
                    break;
                case AppDialogType.Error:
                    IconText.Text = "✕";
                    IconBorder.Background = new SolidColorBrush(Color.FromRgb(69, 10, 10));
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                    TitleText.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                    break;
                case AppDialogType.Confirm:
                    IconText.Text = "?";
                    IconBorder.Background = new SolidColorBrush(Color.FromRgb(61, 40, 8));
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(200, 151, 30));
                    TitleText.Foreground = (Brush)Application.Current.Resources["AppText"];
                    break;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Only Primary gives DialogResult true; Secondary and Cancel both give false, so only
            // Choice tells them apart.
            Choice = AppDialogChoice.Primary;
            DialogResult = true;
            Close();
        }

        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            Choice = AppDialogChoice.Secondary;
            DialogResult = false;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Choice = AppDialogChoice.Cancel;
            DialogResult = false;
            Close();
        }
    }
}
