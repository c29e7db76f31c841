/*
 * Code-behind for the About window: it checks whether a newer release exists, shows its notes,
 * then downloads and starts the installer and shuts the application down. A check stores the
 * fetched info in _pendingUpdate, which the download handler needs. The download's cancellation
 * source is kept so that closing the window cancels it. Both handlers disable the buttons while
 * they run and re-enable them on every failure path.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

public partial class AboutWindow : MahApps.Metro.Controls.MetroWindow
{
    /// <summary>
    /// Set only when a check finds a newer version; the download handler returns at once while it
    /// is null.
    /// </summary>
    private UpdateInfo? _pendingUpdate;
    /// <summary>
    /// Created anew for each download; BtnClose cancels it, which reaches the download handler as
    /// OperationCanceledException.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;

    public AboutWindow()
    {
        InitializeComponent();
        // The same "1.0.0" literal is also used in the comparison and in the up-to-date message,
        // so all three must change together.
        TxtCurrentVersion.Text = "1.0.0";
    }

    private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        BtnCheckUpdate.IsEnabled = false;
        BtnDownloadUpdate.Visibility = Visibility.Collapsed;
        PanelReleaseNotes.Visibility = Visibility.Collapsed;

        SetStatus("Suche nach Updates…", Colors.Gray);

        // A null result means the server could not be reached; the button is re-enabled before
        // returning so the user can retry.
        var info = await UpdateChecker.FetchUpdateInfoAsync();

        if (info is null)
        {
            SetStatus("⚠ Updateserver nicht erreichbar. Bitte Internetverbindung prüfen.", Colors.OrangeRed);
            BtnCheckUpdate.IsEnabled = true;
            return;
        }

        if (UpdateChecker.IsNewer(info.Version, "1.0.0"))
        {
            _pendingUpdate = info;
            TxtNewVersion.Text = $"Neue Version verfügbar: {info.Version}";
            TxtReleaseNotes.Text = string.IsNullOrWhiteSpace(info.ReleaseNotes)
                ? "(Keine Versionshinweise)"
                : info.ReleaseNotes;
            PanelReleaseNotes.Visibility = Visibility.Visible;
            BtnDownloadUpdate.Visibility = Visibility.Visible;
            SetStatus($"Version {info.Version} ist verfügbar.", Color.FromRgb(74, 222, 128));
        }
        else
        {
            SetStatus("✔ Pribeno ist aktuell (Version 1.0.0).", Color.FromRgb(74, 222, 128));
        }

        BtnCheckUpdate.IsEnabled = true;
    }

    private async void BtnDownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingUpdate is null) return;

        BtnDownloadUpdate.IsEnabled = false;
        BtnCheckUpdate.IsEnabled = false;
        ProgressDownload.Visibility = Visibility.Visible;
        ProgressDownload.Value = 0;
        SetStatus("Lade Update herunter…", Colors.CornflowerBlue);

        _cts = new System.Threading.CancellationTokenSource();
        // Progress<int> created on the UI thread posts each report back to that thread, so the
        // lambda can update controls directly.
        var progress = new Progress<int>(pct =>
        {
            ProgressDownload.Value = pct;
            SetStatus($"Lade Update herunter… {pct} %", Colors.CornflowerBlue);
        });

        string? installerPath;
        try
        {
            installerPath = await UpdateChecker.DownloadInstallerAsync(
                _pendingUpdate.DownloadUrl, progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Download abgebrochen.", Colors.Gray);
            ResetDownloadUI();
            return;
        }
        catch (Exception ex)
        {
            SetStatus($"⚠ Download fehlgeschlagen: {ex.Message}", Colors.OrangeRed);
            ResetDownloadUI();
            return;
        }

        SetStatus("Download abgeschlossen. Installer wird gestartet…", Color.FromRgb(74, 222, 128));
        // Keeps the completion message visible for 800 ms before the installer starts and the
        // application exits.
        await System.Threading.Tasks.Task.Delay(800);

        UpdateChecker.LaunchInstaller(installerPath);
        Application.Current.Shutdown();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        Close();
    }

    private void SetStatus(string text, Color color)
    {
        TxtUpdateStatus.Text = text;
        TxtUpdateStatus.Foreground = new SolidColorBrush(color);
    }

    private void ResetDownloadUI()
    {
        ProgressDownload.Visibility = Visibility.Collapsed;
        BtnDownloadUpdate.IsEnabled = true;
        BtnCheckUpdate.IsEnabled = true;
    }
}
