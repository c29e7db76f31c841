/*
 * Shows the application settings in five panels picked from a topic list, fills every control from
 * App.Settings and its Defaults when built, and writes the form back in SaveToSettings when Save
 * is clicked. Theme card, light or dark mode, language, font size, table density and logo zoom are
 * instead saved and applied at once by their own handlers. The shared _loading flag silences those
 * handlers while the page sets controls from code. License activation, the update check and the
 * player database sync await service calls and disable their button meanwhile. A chosen logo is
 * re-encoded as PNG to one fixed AppData path, and the main window is told after each logo change.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;
using System.IO;
using Pribeno.WPF.Services;
using Pribeno.WPF.Localization;
using Licensing = Pribeno.Core.Licensing;

namespace Pribeno.WPF.Views
{
    public partial class AppSettingsPage : UserControl
    {
        /// <summary>
        /// Opened in the browser when the update check has no license key, when the licensing
        /// client is not configured, or when no installer is offered and the user agrees.
        /// </summary>
        private const string WebsiteUrl = "https://www.tournament-app.example";

        /// <summary>
        /// Passing null skips the tag search, so the page opens on the first topic.
        /// </summary>
        public AppSettingsPage() : this(null) { }

        // Oeffnet auf Wunsch direkt einen bestimmten Reiter (Tag im Themen-Eintrag links) :
        // "design", "general", "behavior", "export" oder "about".
        private bool _loading = true;
        /// <summary>
        /// _loading starts true, so the change handlers fired while LoadFromSettings sets radio
        /// buttons, combo boxes and the slider neither save nor apply anything.
        /// </summary>
        public AppSettingsPage(string initialTab)
        {
            InitializeComponent();

            LoadFromSettings();
            // Cleared only after loading, so from here on every user change in the form is handled
            // live.
            _loading = false;

            if (!string.IsNullOrEmpty(initialTab))
            {
                foreach (ListBoxItem i in TopicList.Items)
                {
                    // Tags match without regard to case, so "Export" opens the "export" topic. An
                    // item without a Tag never matches.
                    if (string.Equals(i.Tag?.ToString(), initialTab, StringComparison.OrdinalIgnoreCase))
                    {
                        // Setting SelectedItem raises TopicList_SelectionChanged, which shows the
                        // matching panel and title.
                        TopicList.SelectedItem = i;
                        // Returning here skips the fallback below. It only runs when no tag was
                        // given or none matched.
                        return;
                    }
                }
            }
            // Selecting index 0 also goes through TopicList_SelectionChanged, so a panel is always
            // visible after construction.
            TopicList.SelectedIndex = 0;
        }

        /// <summary>Aktuell geoeffneter Reiter (Tag im Themen-Eintrag), z. B. "behavior".</summary>
        public string? CurrentTab => (TopicList.SelectedItem as ListBoxItem)?.Tag?.ToString();

        // ==================== Themen & Einstellungen ====================

        private void TopicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also returns when the selection is cleared, which leaves the current panel as it is.
            if (TopicList.SelectedItem is not ListBoxItem item) return;
            // An item with no Tag counts as the design topic.
            string panel = item.Tag?.ToString() ?? "design";

            // All five panels are collapsed first, then the chosen one is shown. A tag outside the
            // five cases leaves every panel hidden and the title unchanged.
            PanelDesign.Visibility   = Visibility.Collapsed;
            PanelGeneral.Visibility  = Visibility.Collapsed;
            PanelBehavior.Visibility = Visibility.Collapsed;
            PanelExport.Visibility   = Visibility.Collapsed;
            PanelAbout.Visibility    = Visibility.Collapsed;

            switch (panel)
            {
                case "design":
                    PanelDesign.Visibility = Visibility.Visible;
                    TxtTopicTitle.Text     = LocalizationManager.T("ASet_Section_Design");
                    break;
                case "general":
                    PanelGeneral.Visibility = Visibility.Visible;
                    TxtTopicTitle.Text      = LocalizationManager.T("ASet_Section_General");
                    break;
                case "behavior":
                    PanelBehavior.Visibility = Visibility.Visible;
                    TxtTopicTitle.Text       = LocalizationManager.T("ASet_Section_Behavior");
                    break;
                case "export":
                    PanelExport.Visibility = Visibility.Visible;
                    TxtTopicTitle.Text     = LocalizationManager.T("ASet_Section_Export");
                    break;
                case "about":
                    PanelAbout.Visibility = Visibility.Visible;
                    TxtTopicTitle.Text    = LocalizationManager.T("ASet_Section_About");
                    break;
            }
        }

        /// <summary>
        /// Called from the constructor and from the defaults reset, in both cases with _loading
        /// set, so nothing here is saved back by the change handlers.
        /// </summary>
        private void LoadFromSettings()
        {
            var s = App.Settings;
            var d = s.Defaults;

            // Design
            SelectThemeCard(s.DesignTheme);
            // Any ThemeMode other than "Light" or "Auto", null included, shows as Dark. This
            // matches SaveToSettings, which writes "Dark" when neither of the other two is
            // checked.
            RbModeLight.IsChecked  = (s.ThemeMode == "Light");
            RbModeAuto.IsChecked   = (s.ThemeMode == "Auto");
            RbModeDark.IsChecked   = (s.ThemeMode != "Light" && s.ThemeMode != "Auto");

            // Sprache
            RbLangEn.IsChecked = (s.Language == "en");
            // Every language other than "en" shows as German, which SaveToSettings then stores as
            // "de".
            RbLangDe.IsChecked = (s.Language != "en");

            // Schriftgröße
            SelectComboByTag(CmbFontSize, s.FontSizePercent.ToString());

            // Turnierverwaltung (Tabellendichte)
            SelectComboByTag(CmbTableDensity, s.TableDensity);

            // Paarung
            RbPairingDutch.IsChecked      = (d.DefaultPairingMethod == 0);
            // The pairing codes are 0 Dutch, 1 Random, 2 Serpentine and 3 Manual, as also used in
            // SaveToSettings. A code outside 0 to 3 leaves all four unchecked, and saving then
            // stores 3.
            RbPairingSerpentine.IsChecked = (d.DefaultPairingMethod == 2);
            RbPairingRandom.IsChecked     = (d.DefaultPairingMethod == 1);
            RbPairingManual.IsChecked     = (d.DefaultPairingMethod == 3);

            // Wertung
            RbScoreStandard.IsChecked = (d.ScoreSystem == 0);
            // A score system other than 0 or 1 leaves both unchecked, and saving then stores 0.
            RbScoreFootball.IsChecked = (d.ScoreSystem == 1);

            // Freilos
            RbByeWin.IsChecked  = (d.ByeValue >= 1.0);
            // The split is at 1.0: a bye worth 1.0 shows as a win and 0.5 as a draw. Saving writes
            // only these two values back.
            RbByeDraw.IsChecked = (d.ByeValue < 1.0);

            // Farbe
            RbColorRandom.IsChecked = (d.FirstRoundColor == 0);
            RbColorWhite.IsChecked  = (d.FirstRoundColor == 1);
            RbColorBlack.IsChecked  = (d.FirstRoundColor == 2);

            // Elo
            NumDefaultRating.Value = d.DefaultRatingUnrated;

            // Automatisch speichern
            TsAutoSave.IsOn = s.AutoSave;
            // The interval text is read back and clamped to 1 to 60 minutes in SaveToSettings.
            TxtAutoSaveInterval.Text = s.AutoSaveIntervalMinutes.ToString();
            // The interval row is only visible while autosave is on. TsAutoSave_Toggled keeps this
            // in step afterwards.
            PanelAutoSaveInterval.Visibility = s.AutoSave ? Visibility.Visible : Visibility.Collapsed;

            // Arbiter & Turnierleiter
            TxtDefaultArbiter.Text    = d.DefaultArbiter;
            TxtDefaultOrganizer.Text   = d.DefaultOrganizer;
            TxtDefaultVenue.Text       = d.DefaultVenue;

            // Logo
            RefreshLogoPreview();

            // FIDE-Sync (Lokale Datenbank)
            RefreshFideSyncStatus();

            // Über
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            TxtVersion.Text = v is not null ? $"Version {v.Major}.{v.Minor}.{v.Build}" : "Version 1.2.3";

            RefreshLicenseUI();
        }

        /// <summary>Aktualisiert Kopf, Badge und Detailtext der Lizenz-Karte.</summary>
        private void RefreshLicenseUI()
        {
            // The heading text falls back to the Free edition for any edition other than Verein or
            // Profi.
            var li = Licensing.LicenseService.Instance.Current;
            TxtLicenseType.Text = li.Edition switch
            {
                Licensing.LicenseEdition.Verein => LocalizationManager.T("ASet_License_Verein"),
                Licensing.LicenseEdition.Profi  => LocalizationManager.T("ASet_License_Profi"),
                _                               => LocalizationManager.T("ASet_License_Free"),
            };
            // The badge has two states only: Free, or active for every paid edition.
            LblEditionBadge.Text = li.Edition == Licensing.LicenseEdition.Free
                ? LocalizationManager.T("ASet_License_BadgeFree")
                : LocalizationManager.T("ASet_License_BadgeActive");
            // A Free license shows only the info text and hides the deactivate button, as there is
            // nothing to release.
            if (li.Edition == Licensing.LicenseEdition.Free)
            {
                TxtLicenseInfo.Text = LocalizationManager.T("ASet_License_InfoFree");
                BtnDeactivate.Visibility = Visibility.Collapsed;
                return;
            }
            // The detail line is built from up to three parts: licensee name, update term and
            // device count, joined with a spaced middle dot.
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(li.LicenseeName))
                parts.Add(string.Format(LocalizationManager.T("ASet_License_Licensee"), li.LicenseeName));
            // A missing UpdatesUntil means unlimited updates. A set date uses the expired or the
            // until text, chosen by MaintenanceExpired, with the date as day.month.year.
            if (li.UpdatesUntil is DateTime u)
                parts.Add(string.Format(LocalizationManager.T(li.MaintenanceExpired
                    ? "ASet_License_OnlineExpiredFmt" : "ASet_License_OnlineUntilFmt"), u.ToString("dd.MM.yyyy")));
            else
                parts.Add(LocalizationManager.T("ASet_License_Unlimited"));
            // The device count is always added for paid editions.
            parts.Add(string.Format(LocalizationManager.T("ASet_License_Devices"), li.MaxMachines));
            TxtLicenseInfo.Text = string.Join("  ·  ", parts);
            BtnDeactivate.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Trims the key, shows a hint for an empty or whitespace-only key, then awaits activation
        /// with the button disabled so the same key is not sent twice.
        /// </summary>
        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            string key = TxtLicenseKey.Text?.Trim() ?? "";
            if (key.Length == 0) { TxtActivationStatus.Text = LocalizationManager.T("ASet_License_EnterKey"); return; }
            BtnActivate.IsEnabled = false;
            TxtActivationStatus.Text = LocalizationManager.T("ASet_License_Activating");
            try
            {
                var res = await Licensing.LicenseService.Instance.ActivateAsync(key);
                // The service's message is shown whether activation succeeded or not.
                TxtActivationStatus.Text = res.Message;
                // The key box is cleared and the license card redrawn only on success, so a
                // mistyped key stays for editing.
                if (res.Success) { TxtLicenseKey.Clear(); RefreshLicenseUI(); }
            }
            finally { BtnActivate.IsEnabled = true; }
        }

        /// <summary>
        /// Asks for confirmation first. After deactivation the license card is redrawn, which for a
        /// Free result hides this button again.
        /// </summary>
        private async void BtnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            if (!AppDialog.Confirm(LocalizationManager.T("ASet_License_DeactivateConfirm"), LocalizationManager.T("ASet_License_Deactivate"))) return;
            BtnDeactivate.IsEnabled = false;
            TxtActivationStatus.Text = LocalizationManager.T("ASet_License_Deactivating");
            try
            {
                await Licensing.LicenseService.Instance.DeactivateAsync();
                TxtActivationStatus.Text = LocalizationManager.T("ASet_License_DeactivatedMsg");
                RefreshLicenseUI();
            }
            finally { BtnDeactivate.IsEnabled = true; }
        }

        // ==================== Design ====================

        private void SelectThemeCard(int theme)
        {
            // Brushes are looked up from the current resources so the highlight follows the active
            // theme. The fixed colours are used only when a key is not found.
            var accentBrush = TryFindResource("SfAccentBrush") as System.Windows.Media.Brush
                              ?? System.Windows.Media.Brushes.Goldenrod;
            var borderBrush = TryFindResource("SfBorderBrush") as System.Windows.Media.Brush
                              ?? System.Windows.Media.Brushes.Gray;

            // Each card is paired with its theme number 1 to 3. The matching card gets the accent
            // border at thickness 2, and the others the plain border at 1. A theme outside 1 to 3
            // highlights none.
            foreach (var (border, val) in new[] { (ThemeCard1, 1), (ThemeCard2, 2), (ThemeCard3, 3) })
            {
                border.BorderBrush     = val == theme ? accentBrush : borderBrush;
                border.BorderThickness = new Thickness(val == theme ? 2 : 1);
            }
        }

        /// <summary>
        /// Selects the item whose Tag text equals tag. A null tag leaves the selection alone, and a
        /// tag with no match falls back to the first item, so a FontSizePercent of 115 with no
        /// "115" item selects item 0.
        /// </summary>
        private static void SelectComboByTag(ComboBox cmb, string? tag)
        {
            if (tag == null) return;
            foreach (ComboBoxItem item in cmb.Items)
            {
                if (item.Tag?.ToString() == tag) { cmb.SelectedItem = item; return; }
            }
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        }

        /// <summary>
        /// Copies the whole form into App.Settings and its Defaults, then saves and asks the main
        /// window to restart autosave so a changed toggle or interval takes effect. The theme
        /// family is not written here, because ThemeCard_Click stores it. With no pairing radio
        /// checked this stores 3, and an empty rating box stores 1400.
        /// </summary>
        private void SaveToSettings()
        {
            var s = App.Settings;
            var d = s.Defaults;

            // Theme
            s.ThemeMode = RbModeLight.IsChecked == true ? "Light" : RbModeAuto.IsChecked == true ? "Auto" : "Dark";
            // (Design-Themen-Familie wird beim Klick auf eine Themen-Karte gesetzt.)

            // Sprache
            s.Language = RbLangEn.IsChecked == true ? "en" : "de";

            // Schriftgröße
            if (CmbFontSize.SelectedItem is ComboBoxItem fontSizeItem
                && int.TryParse(fontSizeItem.Tag?.ToString(), out int fontSize))
                s.FontSizePercent = fontSize;

            // Turnierverwaltung (Tabellendichte)
            s.TableDensity = (CmbTableDensity.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Komfortabel";

            // Paarung
            d.DefaultPairingMethod = RbPairingDutch.IsChecked == true ? 0
                                                   : RbPairingSerpentine.IsChecked == true ? 2
                                                   : RbPairingRandom.IsChecked == true ? 1
                                                   : 3;

            // Wertung
            d.ScoreSystem = RbScoreFootball.IsChecked == true ? 1 : 0;

            // Freilos
            d.ByeValue = RbByeDraw.IsChecked == true ? 0.5 : 1.0;

            // Farbe
            d.FirstRoundColor = RbColorWhite.IsChecked == true ? 1 : RbColorBlack.IsChecked == true ? 2 : 0;

            // Elo
            d.DefaultRatingUnrated = (int)(NumDefaultRating.Value ?? 1400);

            // Automatisch speichern
            s.AutoSave = TsAutoSave.IsOn;
            // A non-numeric interval stores 5 minutes. Numbers are clamped to 1 to 60, so "0"
            // becomes 1 and "90" becomes 60.
            s.AutoSaveIntervalMinutes = int.TryParse(TxtAutoSaveInterval.Text, out int mins) ? Math.Clamp(mins, 1, 60) : 5;

            // Arbiter & Turnierleiter
            d.DefaultArbiter   = TxtDefaultArbiter.Text.Trim();
            // Names and venue are trimmed before storing, so surrounding spaces do not reach new
            // tournaments.
            d.DefaultOrganizer = TxtDefaultOrganizer.Text.Trim();
            d.DefaultVenue     = TxtDefaultVenue.Text.Trim();
            // FIDE-Sync: Manuell über Schaltfläche „Jetzt aktualisieren", daher keine feste Einstellung

            s.Save();
            ((MainWindow?)Application.Current.MainWindow)?.RestartAutoSave();
        }

        /// <summary>
        /// The clicked card's Tag holds its theme number. A card without a numeric Tag is ignored.
        /// </summary>
        private void ThemeCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border) return;
            if (!int.TryParse(border.Tag?.ToString(), out int theme)) return;

            // Themen 2 und 3 erfordern eine Lizenz — Free darf Theme 1 nutzen.
            if (theme != 1 && !Licensing.LicenseService.Instance.IsFeatureEnabled(Licensing.Feature.AllThemes))
            {
                // Themes 2 and 3 need the AllThemes feature. Without it the upgrade prompt names
                // Verein as the edition needed.
                LicenseUpgradePrompt.Show(
                    LocalizationManager.T("ASet_Lic_ThemesTitle"),
                    LocalizationManager.T("ASet_Lic_ThemesBody"),
                    Licensing.LicenseEdition.Verein);
                // Redraws the cards from the stored theme so the highlight stays on the theme that
                // is actually in use.
                SelectThemeCard(App.Settings.DesignTheme);
                return;
            }

            // DesignTheme and ThemeFamily are both set to the same number and saved at once,
            // without waiting for the Save button.
            App.Settings.DesignTheme = theme;
            App.Settings.ThemeFamily = theme;
            App.Settings.Save();

            // The theme is applied with the current light, dark or auto mode, so a theme switch
            // keeps the chosen mode.
            ThemeService.Apply(theme, App.Settings.ThemeMode);
            SelectThemeCard(theme);
        }

        /// <summary>
        /// Handles every mode radio button and uses the same mapping as SaveToSettings.
        /// </summary>
        private void RbThemeMode_Changed(object sender, RoutedEventArgs e)
        {
            // Skipped during loading, so setting IsChecked from code does not save or restyle the
            // app.
            if (_loading) return;
            string mode = RbModeLight.IsChecked == true ? "Light" : RbModeAuto.IsChecked == true ? "Auto" : "Dark";
            App.Settings.ThemeMode = mode;
            App.Settings.Save();
            // Reapplies the current design theme in the new mode straight away.
            ThemeService.Apply(App.Settings.DesignTheme, mode);
        }

        // ==================== Sprache ====================

        private void RbLanguage_Changed(object sender, RoutedEventArgs e)
        {
            // Skipped during loading, as in the other live handlers.
            if (_loading) return;
            string lang = RbLangEn.IsChecked == true ? "en" : "de";
            App.Settings.Language = lang;
            App.Settings.Save();
            // Switches the culture first, so the main window refresh below reads texts in the new
            // language.
            LocalizationManager.Instance.SetCulture(lang);
            // Hauptfenster aktualisieren falls vorhanden
            if (Window.GetWindow(this) is MainWindow mainWin)
                mainWin.RefreshLanguage();
        }

        // ==================== Schriftgröße ====================

        private void CmbFontSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during loading. An item whose Tag is not a whole number is ignored.
            if (_loading) return;
            if (CmbFontSize.SelectedItem is ComboBoxItem item &&
                int.TryParse(item.Tag?.ToString(), out int percent))
            {
                // Saved straight away, then the main window rescales to the new percentage.
                App.Settings.FontSizePercent = percent;
                App.Settings.Save();
                // MainWindow aktualisieren
                if (Window.GetWindow(this) is MainWindow mainWin)
                    mainWin.ApplyFontScale(percent);
            }
        }

        // ==================== Tabellendichte ====================

        private void CmbTableDensity_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during loading.
            if (_loading) return;
            if (CmbTableDensity.SelectedItem is ComboBoxItem item)
            {
                // An item without a Tag stores "Komfortabel", the same default that SaveToSettings
                // uses.
                string density = item.Tag?.ToString() ?? "Komfortabel";
                App.Settings.TableDensity = density;
                App.Settings.Save();
                if (Window.GetWindow(this) is MainWindow mainWin)
                    mainWin.ApplyTableDensity(density);
            }
        }

        // ==================== FIDE-Sync ====================

        private void RefreshFideSyncStatus()
            => TxtFideSyncLast.Text = string.Format(LocalizationManager.T("ASet_FideSync_LastFmt"), FideSyncFlow.LastSyncDisplay);

        /// <summary>
        /// Disables the button while the sync runs. The finally block enables it again and
        /// refreshes the last-sync text even when opening the database or the sync throws.
        /// </summary>
        private async void BtnFideSyncNow_Click(object sender, RoutedEventArgs e)
        {
            BtnFideSyncNow.IsEnabled = false;
            try
            {
                // The player database is disposed when the try block ends, after the sync has
                // finished.
                using var db = Pribeno.Data.DatabaseFactory.OpenPlayerDatabase();
                await FideSyncFlow.RunAsync(db);
            }
            finally
            {
                BtnFideSyncNow.IsEnabled = true;
                RefreshFideSyncStatus();
            }
        }

        // ==================== Autosave ====================

        private void TsAutoSave_Toggled(object sender, RoutedEventArgs e)
        {
            if (PanelAutoSaveInterval is null) return;  // Initial-Toggled vor InitializeComponent
            // Only shows or hides the interval row. The toggle value itself is stored by
            // SaveToSettings.
            PanelAutoSaveInterval.Visibility = TsAutoSave.IsOn ? Visibility.Visible : Visibility.Collapsed;
        }

        // ==================== Button-Handler ====================

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // After saving, the stored font scale and table density are applied to the main window
            // that hosts this page, then a confirmation is shown.
            SaveToSettings();
            if (Window.GetWindow(this) is MainWindow mainWin)
            {
                mainWin.ApplyFontScale(App.Settings.FontSizePercent);
                mainWin.ApplyTableDensity(App.Settings.TableDensity);
            }
            AppDialog.Info(LocalizationManager.T("ASet_Saved_Msg"), LocalizationManager.T("Common_Saved"));
        }

        /// <summary>
        /// After confirmation, replaces only the tournament defaults with a new TournamentDefaults.
        /// Theme, language, font size, density and autosave keep their values.
        /// </summary>
        private void BtnResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            if (!AppDialog.Confirm(
                    LocalizationManager.T("ASet_ResetConfirm"),
                    LocalizationManager.T("ASet_Btn_ResetDefaults"))) return;

            App.Settings.Defaults = new TournamentDefaults();
            // Reloads under _loading so the handlers do not react to the refilled controls.
            // Nothing is saved here, so the reset values reach disk through SaveToSettings.
            _loading = true;
            LoadFromSettings();
            _loading = false;
        }

        // ==================== Hyperlinks ====================

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Shell execution opens the link with the system's default handler for its scheme.
                Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
                // Marked handled only on success. A failure shows the error message in a dialog.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                AppDialog.Error(string.Format(LocalizationManager.T("ASet_LinkError"), ex.Message));
            }
        }

        // Datenschutz & Transparenz (DSGVO-Hinweis zur Online-Spielersuche, Art. 13/14)
        private void BtnShowPrivacy_Click(object sender, RoutedEventArgs e)
            => AppDialog.Info(Services.PrivacyNotice.OnlineSearch, Services.PrivacyNotice.OnlineSearchTitle);

        /// <summary>
        /// Checks for a newer release with the stored license key, shows the result in the status
        /// text, and offers a download window or the website. The button is disabled during the
        /// check.
        /// </summary>
        private async void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            BtnCheckUpdates.IsEnabled = false;
            TxtUpdateStatus.Text = LocalizationManager.T("ASet_Updates_Checking");
            // Each outcome below sets its own colour: muted while checking, on error or without a
            // key, accent when an upgrade is found or maintenance has expired, normal text when up
            // to date.
            TxtUpdateStatus.Foreground = TryFindResource("SfTextMutedBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;

            var currentVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
            string currentVerStr = $"{currentVer.Major}.{currentVer.Minor}.{currentVer.Build}";
            string? key = Licensing.LicenseService.Instance.CurrentLicenseKey;

            // Without a license key or a configured licensing client no online check is made. The
            // website is opened instead, and the button is enabled again here because this return
            // comes before the finally block.
            if (string.IsNullOrEmpty(key) || !Licensing.KeygenConfig.IsConfigured)
            {
                TxtUpdateStatus.Text = LocalizationManager.T("ASet_Updates_FreeManual");
                TxtUpdateStatus.Foreground = TryFindResource("SfTextMutedBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
                OpenInBrowser(WebsiteUrl);
                BtnCheckUpdates.IsEnabled = true;
                return;
            }

            try
            {
                var client = new Licensing.KeygenClient();
                var upgrade = await client.CheckUpgradeAsync(key, currentVerStr);

                if (!upgrade.HasUpgrade || !Version.TryParse(upgrade.Version, out var remoteVer) || remoteVer <= currentVer)
                {
                    // With expired maintenance the message says this is the latest version the
                    // license covers, not that the app is up to date.
                    if (Licensing.LicenseService.Instance.Current.MaintenanceExpired)
                    {
                        TxtUpdateStatus.Text = LocalizationManager.T("ASet_Updates_LicenseLatest");
                        TxtUpdateStatus.Foreground = TryFindResource("SfAccentBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Goldenrod;
                    }
                    else
                    {
                        // Shows the current version and the time of the check as hours and
                        // minutes.
                        TxtUpdateStatus.Text = string.Format(LocalizationManager.T("ASet_Updates_UpToDate"),
                            currentVerStr, DateTime.Now.ToString("HH:mm"));
                        TxtUpdateStatus.Foreground = TryFindResource("SfTextBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black;
                    }
                    // The finally block still enables the button again after this return.
                    return;
                }

                TxtUpdateStatus.Text = string.Format(LocalizationManager.T("ASet_Updates_Available"), remoteVer);
                TxtUpdateStatus.Foreground = TryFindResource("SfAccentBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Goldenrod;

                // The installer is fetched only once an upgrade is known. When none is returned,
                // the user may open the website instead.
                var artifact = await client.GetInstallerArtifactAsync(key, upgrade.ReleaseId);
                if (artifact is null)
                {
                    if (AppDialog.Confirm(
                        string.Format(LocalizationManager.T("ASet_Updates_NoLinkConfirm"), remoteVer),
                        LocalizationManager.T("ASet_Updates_AvailableTitle")))
                    {
                        OpenInBrowser(WebsiteUrl);
                    }
                    return;
                }

                // The download window gets the version strings, the artifact, the key and the
                // release notes, and it is shown modally over the window that holds this page.
                var win = new UpdateDownloadWindow(currentVerStr, remoteVer.ToString(3), artifact, key, upgrade.Notes)
                {
                    Owner = Window.GetWindow(this)
                };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                // Only the exception's type name is shown, not its message.
                TxtUpdateStatus.Text = string.Format(LocalizationManager.T("ASet_Updates_Failed"), ex.GetType().Name);
                TxtUpdateStatus.Foreground = TryFindResource("SfTextMutedBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
            }
            finally
            {
                BtnCheckUpdates.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens a URL with the default browser and ignores any failure, unlike
        /// Hyperlink_RequestNavigate, which reports one.
        /// </summary>
        private static void OpenInBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { /* ignorieren */ }
        }

        // ==================== Logo ====================

        private void BtnUploadLogo_Click(object sender, RoutedEventArgs e)
        {
            // Profi-Funktion: Vereinslogo.
            if (!Licensing.LicenseService.Instance.IsFeatureEnabled(Licensing.Feature.LogoBranding))
            {
                // The club logo needs the LogoBranding feature. Without it the prompt names Profi
                // as the edition needed and no file dialog opens.
                LicenseUpgradePrompt.Show(
                    LocalizationManager.T("ASet_Lic_LogoTitle"),
                    LocalizationManager.T("ASet_Lic_LogoBody"),
                    Licensing.LicenseEdition.Profi);
                return;
            }
            var dlg = new OpenFileDialog
            {
                Title  = LocalizationManager.T("ASet_Logo_DialogTitle"),
                Filter = LocalizationManager.T("ASet_Logo_Filter")
            };

            // Cancelling the dialog changes nothing.
            if (dlg.ShowDialog() != true) return;

            var fi = new FileInfo(dlg.FileName);
            // The limit is 2 × 1024 × 1024 = 2,097,152 bytes and is checked before decoding, so
            // larger files are never read.
            if (fi.Length > 2 * 1024 * 1024)   // 2 MB
            {
                AppDialog.Warn(LocalizationManager.T("ASet_Logo_TooBig"), LocalizationManager.T("ASet_Logo_TooBigTitle"));
                return;
            }

            try
            {
                // Bild laden und in AppData kopieren (als PNG speichern)
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                // OnLoad decodes the whole image while the stream is open, so the stream can be
                // closed right after. Freeze makes the bitmap read-only.
                using (var stream = File.OpenRead(dlg.FileName))
                {
                    bmp.BeginInit();
                    bmp.StreamSource = stream;
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // Only the width is given, so the height follows the image's aspect ratio.
                    bmp.DecodePixelWidth = 400;   // Breite über 400px hinaus ist unnötig
                    bmp.EndInit();
                    bmp.Freeze();
                }

                // The target folder comes from the fixed logo path and is created if it does not
                // exist yet.
                string destDir  = Path.GetDirectoryName(AppSettings.LogoAppDataPath)!;
                Directory.CreateDirectory(destDir);

                // Immer als PNG speichern (Transparenz erhalten)
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                // File.Create overwrites any earlier logo at the same path.
                using (var fs = File.Create(AppSettings.LogoAppDataPath))
                    encoder.Save(fs);

                // The setting always points at the fixed AppData copy, never at the file the user
                // picked.
                App.Settings.ClubLogoPath = AppSettings.LogoAppDataPath;
                App.Settings.Save();
                // The preview reloads from the new file and the main window is told to redraw its
                // logo.
                RefreshLogoPreview();
                (Window.GetWindow(this) as MainWindow)?.NotifyLogoChanged();
            }
            catch (Exception ex)
            {
                // Any failure while decoding, creating the folder or writing the file is reported,
                // and the setting is left unchanged.
                AppDialog.Error(string.Format(LocalizationManager.T("ASet_Logo_SaveError"), ex.Message));
            }
        }

        private void BtnRemoveLogo_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation before deleting the stored logo.
            if (!AppDialog.Confirm(LocalizationManager.T("ASet_Logo_RemoveConfirm"), LocalizationManager.T("ASet_Logo_RemoveTitle"))) return;
            try
            {
                // A failed delete is reported, and the setting is kept so it matches the file.
                if (File.Exists(AppSettings.LogoAppDataPath)) File.Delete(AppSettings.LogoAppDataPath);
            }
            catch (Exception ex) { AppDialog.Error(ex.Message); return; }
            // Reached only when the file was deleted or did not exist. The path is then cleared
            // and saved, and the preview falls back to the placeholder.
            App.Settings.ClubLogoPath = "";
            App.Settings.Save();
            RefreshLogoPreview();
            (Window.GetWindow(this) as MainWindow)?.NotifyLogoChanged();
        }

        // Zoom-Slider: Vorschau anpassen, speichern und Hauptfenster benachrichtigen.
        private void SldLogoZoom_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Also skipped while TxtLogoZoom is still null, because the slider can raise
            // ValueChanged while the XAML is being built.
            if (_loading || TxtLogoZoom is null) return;
            double zoom = SldLogoZoom.Value;
            // The zoom factor is shown as a whole percentage, so 1.25 reads as 125.
            TxtLogoZoom.Text = string.Format(LocalizationManager.T("ASet_Logo_ZoomFmt"), (int)Math.Round(zoom * 100));
            ApplyZoomToPreview(zoom);
            // Saved on every slider movement, and the main window is told each time.
            App.Settings.ClubLogoZoom = zoom;
            App.Settings.Save();
            (Window.GetWindow(this) as MainWindow)?.NotifyLogoChanged();
        }

        private void BtnResetZoom_Click(object sender, RoutedEventArgs e)
        {
            // Setting Value raises SldLogoZoom_Changed, which updates the text and preview, saves
            // the zoom and notifies the main window.
            SldLogoZoom.Value = 1.0;
        }

        private void ApplyZoomToPreview(double zoom)
        {
            // A relative centre of 0.5, 0.5 scales about the middle of the brush, so 2.0 doubles
            // the image around its centre inside the round preview.
            LogoPreviewBrush.RelativeTransform = new System.Windows.Media.ScaleTransform(zoom, zoom, 0.5, 0.5);
        }

        private void RefreshLogoPreview()
        {
            // Looks at the fixed AppData path, not at ClubLogoPath, so the preview shows whatever
            // file is stored there.
            if (System.IO.File.Exists(AppSettings.LogoAppDataPath))
            {
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    // Decoded with OnLoad so the file is closed at once and can be overwritten or
                    // deleted later.
                    using (var stream = File.OpenRead(AppSettings.LogoAppDataPath))
                    {
                        bmp.BeginInit();
                        bmp.StreamSource = stream;
                        bmp.CacheOption  = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                    }
                    LogoPreviewBrush.ImageSource       = bmp;
                    LogoPreviewEllipse.Visibility      = Visibility.Visible;
                    LogoPreviewPlaceholder.Visibility  = Visibility.Collapsed;
                    LogoPreviewPawn.Visibility         = Visibility.Collapsed;
                    TxtLogoFileName.Text               = System.IO.Path.GetFileName(AppSettings.LogoAppDataPath);
                    BtnRemoveLogo.Visibility           = Visibility.Visible;

                    // Zoom-Slider/Anzeige und Brush-Transform synchronisieren
                    double zoom = App.Settings.ClubLogoZoom;
                    // The slider is set under _loading so SldLogoZoom_Changed does not save the
                    // value that was just read from settings.
                    _loading = true;
                    SldLogoZoom.Value = zoom;
                    _loading = false;
                    // The text and transform are set here directly, since the guarded handler did
                    // not do it.
                    TxtLogoZoom.Text  = string.Format(LocalizationManager.T("ASet_Logo_ZoomFmt"), (int)Math.Round(zoom * 100));
                    ApplyZoomToPreview(zoom);
                    // The zoom controls are shown only when a logo loaded. Any failure to read or
                    // decode it falls through to the placeholder.
                    PanelLogoZoom.Visibility = Visibility.Visible;
                }
                catch { ResetLogoPreview(); }
            }
            else
            {
                ResetLogoPreview();
            }
        }

        /// <summary>Setzt die Logo-Vorschau auf den Platzhalter zurück und blendet den Zoom aus, wenn kein Logo gesetzt ist.</summary>
        private void ResetLogoPreview()
        {
            // Hides the round image and shows the placeholder with the pawn. The file name shows
            // the no-logo text, and the remove button and zoom panel are hidden.
            LogoPreviewEllipse.Visibility     = Visibility.Collapsed;
            LogoPreviewPlaceholder.Visibility = Visibility.Visible;
            LogoPreviewPawn.Visibility        = Visibility.Visible;
            TxtLogoFileName.Text               = LocalizationManager.T("ASet_Logo_None");
            BtnRemoveLogo.Visibility           = Visibility.Collapsed;
            PanelLogoZoom.Visibility           = Visibility.Collapsed;
        }
    }
}
