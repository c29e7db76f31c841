/*
 * Lets a participant join a sync session by a typed digit code, a pasted join link, the last saved
 * connection, or a join link read from a QR code with the camera. Every path ends in JoinAsync,
 * which builds a SyncClientService and connects it. On success it saves the connection for later
 * resume and raises Joined with the client; on failure it shows a localized error and disposes the
 * client. The camera is opened with FlashCap, and its frame callback runs a throttled live preview
 * and a one-at-a-time QR decode, handing UI work to the Dispatcher. The _camera field is shared
 * state: null means no camera, and the callback, preview update and QR handler all check it so
 * they stop working after StopCameraAsync.
 */
using FlashCap;
using Pribeno.Sync.Client;
using Pribeno.Sync.Host;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services.Sync;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ZXing.Windows.Compatibility;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Mouse = System.Windows.Input.Mouse;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace Pribeno.WPF.Views.Sync;

/// <summary>
/// Teilnehmer-Seite: Join-Link/Digit-Code + persistente ClientId + QR scannen (nativ über
/// FlashCap + ZXing, vollständig im EXE).
/// </summary>
public partial class SyncJoinPage : UserControl
{
    public event Action<SyncClientService>? Joined;
    public event Action? Back;

    private bool _joining;

    /// <summary>
    /// One static reader, set up once, that looks only for QR codes, tries rotated images and
    /// spends more effort per frame.
    /// </summary>
    private static readonly BarcodeReader QrReader = new()
    {
        AutoRotate = true,
        Options = new ZXing.Common.DecodingOptions
        {
            TryHarder = true,
            PossibleFormats = [ZXing.BarcodeFormat.QR_CODE],
        },
    };

    // --- QR-Kamera -------------------------------------------------------------
    private CaptureDevice? _camera;
    /// <summary>
    /// Environment.TickCount64 value of the last preview update, read and written with Interlocked
    /// from the frame callback.
    /// </summary>
    private long _lastPreviewTicks;
    /// <summary>
    /// Decode gate: 0 means idle and 1 means a decode is running. It is taken with CompareExchange
    /// so frames arriving meanwhile skip decoding.
    /// </summary>
    private int _decodeBusy;

    public SyncJoinPage()
    {
        InitializeComponent();
        TxtDeviceName.Text = Environment.MachineName;

        // The resume button stays hidden unless a last connection was saved, and its tooltip shows
        // that connection's host and port.
        var last = SyncClientIdentity.LoadLast();
        if (last != null)
        {
            BtnResumeLast.Visibility = Visibility.Visible;
            BtnResumeLast.ToolTip = $"{last.Host}:{last.Port}";
        }

        // Stops the camera when the page leaves the tree, so the device is not held open after
        // navigation.
        Unloaded += async (_, _) => await StopCameraAsync();
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e) => Back?.Invoke();

    private async void BtnJoin_Click(object sender, RoutedEventArgs e)
    {
        var code = TxtConnectCode.Text.Trim();
        if (code.Length == 0)
        {
            TxtJoinStatus.Text = LocalizationManager.T("Sync_Join_ErrCodeEmpty");
            return;
        }
        // The digit code is tried first and carries no token. Only when it fails to decode is the
        // text parsed as a join link, which can carry one.
        if (!ConnectCode.TryDecode(code, out var host, out var port, out var joinCode))
        {
            // keine gültige Ziffernfolge → als Join-Link versuchen
            if (!SyncJoinLink.TryParse(code, out host, out port, out var token, out joinCode))
            {
                TxtJoinStatus.Text = LocalizationManager.T("Sync_Join_ErrConnectCode");
                return;
            }
            await JoinAsync(host, port, token, joinCode);
            return;
        }

        await JoinAsync(host, port, null, joinCode);
    }

    private async void BtnResumeLast_Click(object sender, RoutedEventArgs e)
    {
        // Direktverbindung zur zuletzt benutzten Sitzung (LAN, wie der QR-Scan).
        var last = SyncClientIdentity.LoadLast();
        // The saved connection may have been removed since the constructor showed the button, so a
        // missing one is ignored without a message.
        if (last == null)
        {
            return;
        }
        await JoinAsync(last.Host, last.Port, last.Token, last.JoinCode);
    }

    private async Task JoinAsync(string host, int port, string? token, string? joinCode)
    {
        // This guard stops overlapping connects started from the join button, the resume button
        // and a QR hit.
        if (_joining)
        {
            return;
        }
        _joining = true;
        BtnJoin.IsEnabled = false;
        BtnResumeLast.IsEnabled = false;
        TxtJoinStatus.Text = LocalizationManager.T("Sync_Join_Connecting");

        var name = TxtDeviceName.Text.Trim();
        // A blank device name falls back to the machine name, as in the constructor.
        if (name.Length == 0) name = Environment.MachineName;

        var client = new SyncClientService(new SyncClientOptions(
            host,
            port,
            token,
            joinCode,
            SyncClientIdentity.ClientId, // persistent → Geräte-Wiedererkennung
            name,
            "1.2.3",
            null));

        try
        {
            var res = await client.ConnectAsync();
            if (!res.Success)
            {
                // Known reject reasons map to their own messages; any other value, including null,
                // is shown as unreachable.
                TxtJoinStatus.Text = res.RejectReason switch
                {
                    "invalid_token" => LocalizationManager.T("Sync_Join_ErrToken"),
                    "version_mismatch" => LocalizationManager.T("Sync_Join_ErrVersion"),
                    "kicked" => LocalizationManager.T("Sync_Join_ErrKicked"),
                    "rate_limited" => LocalizationManager.T("Sync_Join_ErrRateLimit"),
                    "client_limit" => LocalizationManager.T("Sync_Join_ErrLimit"),
                    _ => LocalizationManager.T("Sync_Join_ErrUnreachable"),
                };
                // The client is not handed on after a rejection, so it is disposed here.
                await client.DisposeAsync();
                return;
            }

            // Verbindung gelungen → für "Zuletzt verbunden" merken (Join-Code exakt
            // wiederverwenden, falls die Sitzung neu gestartet wird).
            SyncClientIdentity.SaveLast(new SyncClientIdentity.LastConnection(host, port, token, joinCode, name));
            // The camera stops before Joined fires. From then on the subscriber owns the client,
            // and this page does not dispose it.
            await StopCameraAsync();
            Joined?.Invoke(client);
        }
        catch (Exception ex)
        {
            TxtJoinStatus.Text = string.Format(LocalizationManager.T("Sync_Err_StartFmt"), ex.Message);
            await client.DisposeAsync();
        }
        finally
        {
            // Runs on success, rejection and exception alike, so the buttons never stay disabled.
            _joining = false;
            BtnJoin.IsEnabled = true;
            BtnResumeLast.IsEnabled = true;
        }
    }

    // --- QR scannen (nativ: FlashCap + ZXing; vollständig im EXE) --------------
    private async void BtnScanQr_Click(object sender, RoutedEventArgs e)
    {
        // The scan button is a toggle: it stops a running camera and otherwise starts one.
        if (_camera != null)
        {
            await StopCameraAsync();
            return;
        }
        await StartCameraAsync();
    }

    private async Task StartCameraAsync()
    {
        // Disabled while the device opens, so a second click cannot start a second camera.
        BtnScanQr.IsEnabled = false;
        try
        {
            var devices = new CaptureDevices();
            // Takes the first device that reports at least one capture format.
            var descriptor = devices.EnumerateDescriptors().FirstOrDefault(d => d.Characteristics.Length > 0);
            if (descriptor == null)
            {
                TxtScanStatus.Text = LocalizationManager.T("Sync_Join_NoCamera");
                return;
            }

            // niedrige Auflösung reicht zum QR-Lesen und spart CPU
            var characteristics = descriptor.Characteristics
                .Where(c => c.PixelFormat != PixelFormats.Unknown)
                .OrderBy(c => Math.Abs(c.Width - 640) + Math.Abs(c.Height - 480))
                .FirstOrDefault();
            // Formats are scored by distance from 640x480. For example, 640x480 scores 0, 320x240
            // scores 560 and 1280x720 scores 880, so 320x240 wins over 1280x720.
            if (characteristics == null)
            {
                TxtScanStatus.Text = LocalizationManager.T("Sync_Join_NoCamera");
                return;
            }

            // _camera is set before StartAsync, so the callback's null check already lets the
            // first frames through.
            var cam = await descriptor.OpenAsync(characteristics, OnCameraFrameAsync);
            _camera = cam;
            await cam.StartAsync();

            CamBorder.Visibility = Visibility.Visible;
            BtnScanQr.Content = LocalizationManager.T("Sync_Join_ScanStop");
            TxtScanStatus.Text = LocalizationManager.T("Sync_Join_ScanLooking");
        }
        catch (Exception ex)
        {
            TxtScanStatus.Text = string.Format(LocalizationManager.T("Common_ErrorFmt"), ex.Message);
            // Releases a device that may be partly opened and resets the scan UI.
            await StopCameraAsync();
        }
        finally
        {
            BtnScanQr.IsEnabled = true;
        }
    }

    private async Task StopCameraAsync()
    {
        // The field is cleared before stopping, so frame callbacks already running see null and
        // stop. A second call then finds no device to stop.
        var cam = _camera;
        _camera = null;
        if (cam != null)
        {
            // Errors from stop and dispose are swallowed, so the UI reset below always runs.
            try { await cam.StopAsync(); } catch { }
            try { cam.Dispose(); } catch { }
        }
        CamBorder.Visibility = Visibility.Collapsed;
        ImgCamPreview.Source = null;
        BtnScanQr.Content = LocalizationManager.T("Sync_Join_ScanQr");
    }

    private async Task OnCameraFrameAsync(PixelBufferScope bufferScope)
    {
        // Frames that arrive after StopCameraAsync are dropped.
        if (_camera == null) return;

        // Ein Wide-Format-Bild zum Decoden UND (gedrosselt ~10 fps) zum Live-Preview extrahieren.
        var ws = bufferScope.Buffer.ExtractImage();

        // Live-Vorschau (gedrosselt, auf UI-Thread → BitmapImage-Update)
        var now = Environment.TickCount64;
        // With the 100 ms gap, a 30 fps camera gives about every third frame to the preview,
        // roughly 10 fps.
        if (now - Interlocked.Read(ref _lastPreviewTicks) >= 100)
        {
            Interlocked.Exchange(ref _lastPreviewTicks, now);
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                using (var ms = new MemoryStream(ws))
                {
                    bmp.BeginInit();
                    // OnLoad decodes the image fully during EndInit, so disposing the stream
                    // afterwards does not empty the bitmap.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                // Freezing lets the bitmap built on the callback thread be used by the UI thread.
                bmp.Freeze();

                await Dispatcher.InvokeAsync(() =>
                {
                    // Checked again on the UI thread, because the camera may have been stopped
                    // while this call was queued.
                    if (_camera != null)
                        ImgCamPreview.Source = bmp;
                });
            }
            catch
            {
                // Vorschau-Fehler ignorieren (unkritisch)
            }
        }

        // QR decoden, aber nur ein Bild gleichzeitig (_decodeBusy == 0)
        if (Interlocked.CompareExchange(ref _decodeBusy, 1, 0) != 0)
            return;

        try
        {
            using var ms = new MemoryStream(ws);
            // ZXing's Windows compatibility reader takes a System.Drawing Bitmap, so the same
            // frame bytes are decoded a second time here.
            using var bmp = new Bitmap(ms);
            var res = QrReader.Decode(bmp);
            // Only text that parses as a join link is accepted. Its join code is dropped, and the
            // join runs with the link's host, port and token.
            if (res?.Text is { } text && SyncJoinLink.TryParse(text, out var h, out var p, out var t, out _))
            {
                await Dispatcher.InvokeAsync(async () =>
                {
                    // StopCameraAsync clears _camera, so when several frames queue a hit, only the
                    // first one joins and the rest return here.
                    if (_camera == null) return;
                    TxtScanStatus.Text = LocalizationManager.T("Sync_Join_QrDetected");
                    await StopCameraAsync();
                    await JoinAsync(h, p, t, null);
                });
            }
        }
        catch
        {
            // Decode-Fehler ignorieren (unkritisch)
        }
        finally
        {
            // The gate is reset in finally, so the next frame can decode even after a failure.
            Interlocked.Exchange(ref _decodeBusy, 0);
        }
    }
}
