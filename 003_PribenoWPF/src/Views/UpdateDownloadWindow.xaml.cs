/*
 * Shows an available update, then downloads, verifies and silently runs its installer before
 * shutting the application down. The constructor fills the version labels and shows the release
 * notes only when there are any. A click on install sets _busy, disables both buttons and runs
 * download, verification and launch in order. Any failure goes through FailWithMessage, which
 * clears _busy and re-enables the buttons so the user can retry or close.
 */
using System;
using System.Security.Cryptography;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using Pribeno.Core.Licensing;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

public partial class UpdateDownloadWindow : MahApps.Metro.Controls.MetroWindow
{
    /// <summary>
    /// Supplies the download URL and is also passed to the verification of the downloaded file.
    /// </summary>
    private readonly ArtifactInfo _artifact;
    private readonly string _licenseKey;
    /// <summary>
    /// Set only by BtnInstall_Click and cleared only by FailWithMessage, so on the success path it
    /// stays set until shutdown.
    /// </summary>
    private bool _busy;

    public UpdateDownloadWindow(
        string currentVersion,
        string newVersion,
        ArtifactInfo artifact,
        string licenseKey,
        string? notes)
    {
        InitializeComponent();
        _artifact = artifact;
        _licenseKey = licenseKey;

        TxtCurrentVersion.Text = currentVersion;
        TxtNewVersion.Text = newVersion;

        // Null, empty or whitespace-only notes all collapse the panel instead of showing a blank
        // box.
        if (string.IsNullOrWhiteSpace(notes))
        {
            NotesPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            TxtNotes.Text = notes;
        }
    }

    private void BtnLater_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while an install is running, so the window cannot close mid-download.
        if (_busy) return;
        Close();
    }

    private async void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        BtnInstall.IsEnabled = false;
        BtnLater.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        TxtProgressStatus.Text = LocalizationManager.T("UDW_Connecting");

        try
        {
            // Progress<T> posts to the context it was created on, so this callback runs on the UI
            // thread and can set controls; p = 42 shows the formatted downloading text with 42, p
            // = 100 shows the done text.
            var progress = new Progress<int>(p =>
            {
                ProgressBar.Value = p;
                TxtProgressStatus.Text = p < 100
                    ? string.Format(LocalizationManager.T("UDW_DownloadingFmt"), p)
                    : LocalizationManager.T("UDW_DownloadDone");
            });

            string url = _artifact.Url;
            // Passing default means no cancellation token, so the download cannot be cancelled
            // from here.
            var installerPath = await UpdateChecker.DownloadInstallerAsync(url, progress, default, _licenseKey);

            TxtProgressStatus.Text = LocalizationManager.T("UDW_Verifying");
            var ok = await UpdateChecker.VerifyArtifactAsync(installerPath, _artifact);
            if (!ok)
            {
                // A failed delete is ignored so the mismatch message is still shown.
                try { File.Delete(installerPath); } catch { }
                FailWithMessage(LocalizationManager.T("UDW_Err_HashMismatch"));
                return;
            }

            // Installer aus dem Update-Cache mit fuenf Argumenten:
            //   /VERYSILENT            keine UI
            //   /SUPPRESSMSGBOXES      auch Inno-internen Prompts unterdruecken
            //   /CLOSEAPPLICATIONS     laufende Instanz automatisch beenden
            //   /RESTARTAPPLICATIONS   nach Install neu starten
            //   /NORESTART             keinen Windows-Neustart ausloesen
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /NORESTART",
                UseShellExecute = true
            };
            Process.Start(psi);
            // Waits 800 ms after launching the installer before shutting the application down.
            await System.Threading.Tasks.Task.Delay(800);
            Application.Current.Shutdown();
        }
        catch (HttpRequestException ex)
        {
            // The catch clauses run from specific to general, so network and file errors get their
            // own messages and anything else falls through to the generic one.
            FailWithMessage(string.Format(LocalizationManager.T("UDW_Err_DownloadFmt"), ex.Message));
        }
        catch (IOException ex)
        {
            FailWithMessage(string.Format(LocalizationManager.T("UDW_Err_WriteFmt"), ex.Message));
        }
        catch (Exception ex)
        {
            FailWithMessage(string.Format(LocalizationManager.T("UDW_Err_UpdateFmt"), ex.Message));
        }
    }

    /// <summary>
    /// Puts the window back into a retry state and relabels the Later button with the common close
    /// text.
    /// </summary>
    private void FailWithMessage(string msg)
    {
        _busy = false;
        ProgressPanel.Visibility = Visibility.Collapsed;
        BtnInstall.IsEnabled = true;
        BtnLater.IsEnabled = true;
        BtnLater.Content = LocalizationManager.T("Common_Close");
        AppDialog.Error(msg, LocalizationManager.T("UDW_ErrTitle"));
    }
}
