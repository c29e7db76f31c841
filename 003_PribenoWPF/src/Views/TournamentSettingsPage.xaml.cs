/*
 * Edits the settings of the tournament loaded from the AppDbContext it is given, in sections that
 * TopicList switches between. The save handlers copy one section's controls into the shared
 * Tournament entity _t and call SaveChanges on that same context. The form fields are filled from
 * _t once, in the constructor. Clicking a mode tile only changes a pending mode. Saving a
 * different mode, or a different knockout bracket size after round 1, first clears rounds,
 * pairings and standings through WipeTournamentResults. The sync section borrows the host
 * controller from the MainWindow and re-reads it whenever the section is shown or its client list
 * changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Pribeno.Data;
using Pribeno.Core.Models;
using Pribeno.Core.Licensing;
using Pribeno.WPF.Services;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Views;

public partial class TournamentSettingsPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The context is shared with the dialogs opened from this page. Every SaveChanges here writes
    /// all changes tracked in it, not just those of the current section.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// The tournament being edited, with its players and their Player records loaded. Each save
    /// handler writes directly into this entity before saving.
    /// </summary>
    private readonly Tournament   _t;
    /// <summary>
    /// The players shown in LstWithdraw, in the same order as the displayed strings, so the list's
    /// selected index picks the player directly.
    /// </summary>
    private List<TournamentPlayer> _activePlayers = new();
    /// <summary>
    /// The mode highlighted by the tiles, which can differ from _t.Mode until BtnSaveModus writes
    /// it. Comparing the two decides whether the save wipes the results.
    /// </summary>
    private TournamentMode _currentMode;
    /// <summary>
    /// Set while code fills the time-control text boxes, so TcTime_TextChanged does not clear the
    /// preset highlight or recompute the info text for each single field.
    /// </summary>
    private bool _updatingTc;
    /// <summary>
    /// The tiebreaker list the three boxes showed after loading or after the last save.
    /// BtnSaveWertung replaces the stored list only when the picks differ from it.
    /// </summary>
    private List<TiebreakerType> _loadedTb = new();

    /// <summary>
    /// Entries for the three tiebreaker boxes, in display order. Index is the integer value of a
    /// TiebreakerType, so the display order does not follow the index order. The entry with -1
    /// means no tiebreaker and is dropped by PickedTiebreakers.
    /// </summary>
    private static readonly (string Key, int Index)[] _tbItems =
    {
        ("TSet_Tb_BuchholzFull",    0),
        ("TSet_Tb_BuchholzCut1",    1),
        ("TSet_Tb_BuchholzCut2",    2),
        ("TSet_Tb_MedianBuchholz",  10),
        ("TSet_Tb_DoubleBuchholz",  11),
        ("TSet_Tb_SonnebornBerger", 3),
        ("TSet_Tb_DirectEncounter", 4),
        ("TSet_Tb_Koya",            12),
        ("TSet_Tb_Wins",            5),
        ("TSet_Tb_None",            -1)
    };

    /// <summary>
    /// The constructor order matters. The combos must hold their items before LoadAllSettings
    /// selects entries in them, and the navigation setup reads the loaded mode.
    /// </summary>
    public TournamentSettingsPage(AppDbContext db)
    {
        InitializeComponent();
        _db     = db;
        // Takes the first tournament in the context together with its players. First throws if the
        // context holds no tournament.
        _t      = db.Tournaments
                      .Include(t => t.TournamentPlayers)
                          .ThenInclude(tp => tp.Player)
                      .First();

        _currentMode = _t.Mode;

        // Each box gets its full item list here. SelectTb in LoadAllSettings can only match a
        // stored value once those items exist.
        PopulateTiebreakerCombos();
        LoadAllSettings();
        ConfigureNavItems();

        // Removes the ClientsChanged handler when the page leaves the tree, so the controller does
        // not keep calling back into a page that is no longer shown.
        Unloaded += (_, _) => UnhookSyncEvents();
        // When the page is loaded again with the sync panel still open, this re-hooks the handler
        // and refreshes the section. If another panel is open, the hook is restored only when the
        // sync section is selected again.
        Loaded   += (_, _) => { if (PanelSync.Visibility == Visibility.Visible) LoadSyncSection(); };

        // Setting the index raises TopicList_SelectionChanged, which shows the panel matching the
        // first item's tag.
        TopicList.SelectedIndex = 0; // Grunddaten beim ersten Öffnen
    }

    // ── Nav-Items konfigurieren ───────────────────────────────────────────────

    private void ConfigureNavItems()
    {
        // The mode warning shows only once a round has been started, because a mode change then
        // wipes real results.
        TxtModeWarning.Visibility = _t.CurrentRound > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Wertung: je nach Modus anpassen
        ApplyWertungModeVisibility();
    }

    /// <summary>
    /// Blendet modus-abhängige Wertungs-Blöcke ein/aus.
    /// In KO-Systemen bestimmt der Turnierbaum den Sieger; Punktesystem und
    /// Feinwertung werden dann ausgeblendet.
    /// </summary>
    private void ApplyWertungModeVisibility()
    {
        // Decided from the saved mode, not the pending tile selection, so the scoring blocks
        // change only after BtnSaveModus has stored a new mode.
        bool isKo    = _t.Mode == TournamentMode.Knockout;
        bool isRR    = _t.Mode == TournamentMode.RoundRobin;
        BorderWertungHint.Visibility = isKo ? Visibility.Visible : Visibility.Collapsed;
        BorderPunktesystem.Visibility= isKo ? Visibility.Collapsed : Visibility.Visible;
        // Byes occur only in Swiss mode here, so the bye-value block is hidden for knockout and
        // round-robin.
        BorderBye.Visibility         = (isKo || isRR) ? Visibility.Collapsed : Visibility.Visible;
        // Farben-R1: für jeden Modus relevant.
        BorderColorR1.Visibility     = Visibility.Visible;
        BorderTiebreak.Visibility    = isKo ? Visibility.Collapsed : Visibility.Visible;
    }

    // ── Section-Navigation ────────────────────────────────────────────────────

    private void TopicList_SelectionChanged(object sender,
        System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Hides all ten panels, then shows the one named by the item's tag. A missing tag counts
        // as "grunddaten". An unknown tag leaves every panel hidden and the title unchanged.
        if (TopicList.SelectedItem is not System.Windows.Controls.ListBoxItem item) return;
        string tag = item.Tag?.ToString() ?? "grunddaten";

        PanelGrunddaten.Visibility = Visibility.Collapsed;
        PanelModus.Visibility      = Visibility.Collapsed;
        PanelWertung.Visibility    = Visibility.Collapsed;
        PanelBedenkzeit.Visibility = Visibility.Collapsed;
        PanelRegelwerk.Visibility  = Visibility.Collapsed;
        PanelTeilnehmer.Visibility = Visibility.Collapsed;
        PanelSync.Visibility       = Visibility.Collapsed;
        PanelAktionen.Visibility   = Visibility.Collapsed;
        PanelTeamMode.Visibility   = Visibility.Collapsed;
        PanelTeamScoring.Visibility= Visibility.Collapsed;

        // Team tournaments reuse the mode and scoring topics but show the team panels,
        // PanelTeamMode and PanelTeamScoring, instead of the individual ones.
        bool isTeam = _t.IsTeamTournament;

        switch (tag)
        {
            case "grunddaten":
                PanelGrunddaten.Visibility = Visibility.Visible;
                TxtTopicTitle.Text = LocalizationManager.T("TSet_Section_BasicData");
                break;
            case "modus":
                if (isTeam)
                {
                    PanelTeamMode.Visibility = Visibility.Visible;
                    TxtTopicTitle.Text = LocalizationManager.T("TSet_Section_Mode");
                }
                else
                {
                    PanelModus.Visibility = Visibility.Visible;
                    TxtTopicTitle.Text = LocalizationManager.T("TSet_Section_Mode");
                }
                break;
            case "wertung":
                if (isTeam)
                {
                    PanelTeamScoring.Visibility = Visibility.Visible;
                    TxtTopicTitle.Text = LocalizationManager.T("TSet_Section_Scoring");
                }
                else
                {
                    PanelWertung.Visibility = Visibility.Visible;
                    TxtTopicTitle.Text = LocalizationManager.T("TSet_Section_Scoring");
                }
                break;
            case "bedenkzeit":
                PanelBedenkzeit.Visibility = Visibility.Visible;
                TxtTopicTitle.Text = LocalizationManager.T("TSet_Section_TimeControl");
                break;
            case "regelwerk":
                PanelRegelwerk.Visibility = Visibility.Visible;
                TxtTopicTitle.Text = LocalizationManager.T("TSet_Section_Rules");
                break;
            case "teilnehmer":
                PanelTeilnehmer.Visibility = Visibility.Visible;
                TxtTopicTitle.Text = LocalizationManager.T("TSet_Section_Participants");
                break;
            // The sync section is reloaded every time it is opened, so status, addresses and the
            // device list reflect the controller at that moment.
            case "sync":
                PanelSync.Visibility = Visibility.Visible;
                TxtTopicTitle.Text = LocalizationManager.T("TSet_Section_Sync");
                LoadSyncSection();
                break;
            case "aktionen":
                PanelAktionen.Visibility = Visibility.Visible;
                TxtTopicTitle.Text = LocalizationManager.T("TSet_Section_Actions");
                break;
        }
    }

    // ── Sync-Abschnitt ────────────────────────────────────────────────────────

    /// <summary>Host-Controller der aktuell geöffneten Turnier-Datei (vom MainWindow geliehen).</summary>
    private Services.Sync.SyncHostController? SyncController =>
        (Window.GetWindow(this) as MainWindow)?.SyncController;

    /// <summary>
    /// True while code writes sync controls itself. Their Changed and LostFocus handlers then
    /// return early instead of pushing the same values back to the controller.
    /// </summary>
    private bool _syncUiLoading;
    /// <summary>
    /// The controller whose ClientsChanged event is currently hooked, or null. It stays non-null
    /// only between LoadSyncSection and UnhookSyncEvents.
    /// </summary>
    private Services.Sync.SyncHostController? _hookedSyncCtl;

    /// <summary>
    /// Dispatcher.Invoke runs the refresh on the UI thread and blocks the raising thread until it
    /// finishes.
    /// </summary>
    private void OnSyncClientsChanged(object? sender, object? e) => Dispatcher.Invoke(RefreshSyncClients);

    /// <summary>
    /// Detaches from the controller that was actually hooked, which may no longer be the one
    /// SyncController returns.
    /// </summary>
    private void UnhookSyncEvents()
    {
        if (_hookedSyncCtl != null) _hookedSyncCtl.ClientsChanged -= OnSyncClientsChanged;
        _hookedSyncCtl = null;
    }

    /// <summary>
    /// If no MainWindow controller is reachable, the whole panel is disabled and nothing else is
    /// read.
    /// </summary>
    private void LoadSyncSection()
    {
        var ctl = SyncController;
        PanelSync.IsEnabled = ctl != null;
        if (ctl == null) return;

        // Hooks only once per load cycle, so selecting the section repeatedly does not add
        // duplicate handlers.
        if (_hookedSyncCtl is null)
        {
            // The handler is hooked while the page is loaded and removed when it unloads. The
            // controller can raise it from another thread, so the refresh is marshalled to the UI thread.
            _hookedSyncCtl = ctl;
            ctl.ClientsChanged += OnSyncClientsChanged;
        }

        // The three controls are set under _syncUiLoading, so their handlers do not call
        // SetEnabledAsync, SetPortAsync or SetAnnounceNameAsync with the values just read.
        _syncUiLoading = true;
        ChkSyncEnabled.IsChecked = ctl.Session.Enabled;
        TxtSyncAnnounceName.Text = ctl.Session.AnnounceName;
        TxtSyncPort.Text = ctl.Session.Port.ToString();
        _syncUiLoading = false;

        // Status first, then the device list. Both also run after every change the user makes in
        // this section.
        RefreshSyncConnectionUi();
        RefreshSyncClients();
    }

    /// <summary>Liest den Status aus dem echten Host (tatsächlicher Port, Kopplungscode).</summary>
    private void RefreshSyncConnectionUi()
    {
        // With no controller, or with sync disabled, the connection and device blocks collapse.
        // Without a controller the status text is left as it was.
        var ctl = SyncController;
        bool on = ctl?.Session.Enabled == true;
        BorderSyncConn.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        BorderSyncDevices.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (ctl == null) return;

        // While running, the status shows the port the host actually bound, which is read from the
        // host rather than from the session.
        TxtSyncStatus.Text = ctl.IsRunning
            ? string.Format(LocalizationManager.T("Sync_Status_RunningFmt"), ctl.Host.BoundPort)
            : LocalizationManager.T("Sync_Status_Stopped");

        // When sync is disabled, the status line is updated but join code, addresses, QR code and
        // connect code keep their previous contents.
        if (!on) return;

        TxtSyncJoinCode.Text = ctl.Session.JoinCode;

        var addresses = GetLanAddresses();
        // The same port choice as the firewall button uses: the bound port while the host runs,
        // otherwise the configured session port.
        int port = ctl.IsRunning ? ctl.Host.BoundPort : ctl.Session.Port;
        TxtSyncAddresses.Text = addresses.Count == 0
            ? "—"
            : string.Join(Environment.NewLine, addresses.Select(ip => $"{ip}:{port}"));

        ImgSyncQr.Source = BuildQrImage(ctl.BuildQrPayload(addresses.FirstOrDefault() ?? "0.0.0.0"));
        // The connect code needs the first address as a parsed IPAddress. If none exists or it
        // does not parse, a dash is shown instead.
        TxtSyncConnectCode.Text = addresses.FirstOrDefault() is { } ip && System.Net.IPAddress.TryParse(ip, out var ipAddr)
            ? Pribeno.Sync.Host.ConnectCode.Encode(ipAddr, port, ctl.Session.JoinCode)
            : "—";   // kein LAN-Adapter aktiv → kein Code
    }

    /// <summary>Aktive IPv4-Adressen der LAN-Adapter (keine Loopback-/APIPA-Adressen).</summary>
    private static List<string> GetLanAddresses() =>
        System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                     && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString())
            .Where(ip => !ip.StartsWith("169.254."))
            .Distinct()
            .ToList();

    /// <summary>
    /// Renders the payload as a QR code with error correction level Q and 6 pixels per module, and
    /// returns it as a frozen WPF image.
    /// </summary>
    private static System.Windows.Media.ImageSource BuildQrImage(string payload)
    {
        using var gen  = new QRCoder.QRCodeGenerator();
        using var data = gen.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q);
        byte[] png = new QRCoder.PngByteQRCode(data).GetGraphic(6);
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        // The MemoryStream is disposed when the method returns. BitmapCacheOption.OnLoad makes
        // EndInit read the whole stream first, so the bitmap stays usable afterwards.
        using var ms = new System.IO.MemoryStream(png);
        bmp.BeginInit();
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        // Freezing makes the bitmap immutable, so it can be shared and used from other threads.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Builds one row per connected client. With no controller or no host, the list is empty and
    /// the "no devices" hint shows.
    /// </summary>
    private void RefreshSyncClients()
    {
        // RoleIndex 0 stands for Display and 1 for any other role. SyncClientRole_Changed maps the
        // same indices back, with 1 becoming Input.
        var rows = (SyncController?.Host?.Clients ?? new List<Pribeno.Sync.Host.ConnectedClientInfo>())
            .Select(c => new SyncClientRow
            {
                Info = c,
                Name = c.Name,
                IpAndStatus = $"{c.Ip} · {c.LastSeenUtc.ToLocalTime():HH:mm:ss}",
                RoleIndex = c.Role == Pribeno.Sync.Protocol.SyncRole.Display ? 0 : 1
            })
            .ToList();

        // Replacing ItemsSource creates new row controls. Their bindings can raise the name and
        // role handlers, which _syncUiLoading keeps from reaching the controller.
        _syncUiLoading = true;
        LstSyncClients.ItemsSource = rows;
        _syncUiLoading = false;

        // The header shows the current count against the licence limit, for example 2 of 5
        // devices.
        TxtSyncNoDevices.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtSyncDevicesHeader.Text = string.Format(LocalizationManager.T("Sync_Devices_HeaderFmt"),
            rows.Count, LicenseService.Instance.MaxSyncClients);
    }

    /// <summary>
    /// Switching sync on needs the MultiDeviceSync feature. Without it the box is unchecked again
    /// under the loading guard and the upgrade prompt is shown.
    /// </summary>
    private async void ChkSyncEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncUiLoading) return;
        var ctl = SyncController; if (ctl == null) return;
        bool target = ChkSyncEnabled.IsChecked == true;

        if (target && !LicenseService.Instance.IsFeatureEnabled(Feature.MultiDeviceSync))
        {
            _syncUiLoading = true;
            ChkSyncEnabled.IsChecked = false;
            _syncUiLoading = false;
            LicenseUpgradePrompt.Show(LocalizationManager.T("Sync_Lic_Title"),
                LocalizationManager.T("Sync_Lic_Body"), LicenseEdition.Verein);
            return;
        }

        // If enabling throws, the box is unchecked and the controller is told to disable again. A
        // failure of that second call is ignored, so only the first error message is shown.
        try { await ctl.SetEnabledAsync(target); }
        catch (Exception ex)
        {
            _syncUiLoading = true;
            ChkSyncEnabled.IsChecked = false;
            _syncUiLoading = false;
            try { await ctl.SetEnabledAsync(false); } catch { }
            AppDialog.Error(string.Format(LocalizationManager.T("Sync_Err_StartFmt"), ex.Message));
        }
        // Runs after both success and failure, so the shown blocks match whatever state the
        // controller ended up in.
        RefreshSyncConnectionUi();
        RefreshSyncClients();
    }

    /// <summary>
    /// Asks for confirmation, then renews through the controller and refreshes the connection view,
    /// which shows the session's join code.
    /// </summary>
    private async void BtnSyncRenewToken_Click(object sender, RoutedEventArgs e)
    {
        var ctl = SyncController; if (ctl == null) return;
        if (!AppDialog.Confirm(LocalizationManager.T("Sync_RenewToken_Confirm"),
                LocalizationManager.T("TSet_Nav_Sync"))) return;
        await ctl.RenewTokenAsync();
        RefreshSyncConnectionUi();
    }

    /// <summary>
    /// Text that does not parse as an integer is not sent. Either way the box is then reset to the
    /// session's port, so it always shows the value the controller holds.
    /// </summary>
    private async void TxtSyncPort_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_syncUiLoading) return;
        var ctl = SyncController; if (ctl == null) return;
        if (int.TryParse(TxtSyncPort.Text.Trim(), out int p)) await ctl.SetPortAsync(p);
        TxtSyncPort.Text = ctl.Session.Port.ToString();
        RefreshSyncConnectionUi();
    }

    private async void TxtSyncAnnounceName_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_syncUiLoading) return;
        var ctl = SyncController; if (ctl == null) return;
        // The text is passed untrimmed. The box is then overwritten with the session's name,
        // showing the value the controller kept.
        await ctl.SetAnnounceNameAsync(TxtSyncAnnounceName.Text);
        TxtSyncAnnounceName.Text = ctl.Session.AnnounceName;
        RefreshSyncConnectionUi();
    }

    /// <summary>Legt eine Windows-Firewall-Inbound-Regel für den Sync-TCP-Port an
    /// (fordert UAC-Bestätigung an).</summary>
    private void BtnSyncFirewall_Click(object sender, RoutedEventArgs e)
    {
        // Uses the bound port while the host runs, otherwise the configured one, so the rule
        // covers the port clients will connect to.
        var ctl = SyncController; if (ctl == null) return;
        int port = ctl.IsRunning ? ctl.Host.BoundPort : ctl.Session.Port;
        try
        {
            // The "runas" verb requires UseShellExecute and starts netsh elevated. A refused UAC
            // prompt surfaces as Win32Exception, which is caught below.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = "advfirewall firewall add rule name=\"Pribeno Sync\" " +
                            $"dir=in action=allow protocol=TCP localport={port}",
                Verb = "runas", UseShellExecute = true
            });
        }
        catch (System.ComponentModel.Win32Exception) { /* UAC abgebrochen */ }
    }

    private void SyncClientName_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_syncUiLoading) return;
        // Each row's TextBox carries its SyncClientRow in Tag, and that row supplies the client
        // object the controller needs.
        if (sender is not TextBox tb || tb.Tag is not SyncClientRow row) return;
        var ctl = SyncController; if (ctl == null) return;
        string name = tb.Text.Trim();
        // An empty name or an unchanged name is not sent to the controller.
        if (name.Length == 0 || name == row.Info.Name) return;
        ctl.RenameClient(row.Info, name);
    }

    private void SyncClientRole_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncUiLoading) return;
        if (sender is not ComboBox cb || cb.Tag is not SyncClientRow row) return;
        var ctl = SyncController; if (ctl == null) return;
        // Index 0 maps to Display and every other index to Input. The call is made only when the
        // role actually differs, so rebinding a row does not resend its role.
        var want = cb.SelectedIndex == 0 ? Pribeno.Sync.Protocol.SyncRole.Display
                                         : Pribeno.Sync.Protocol.SyncRole.Input;
        if (want != row.Info.Role) ctl.SetClientRole(row.Info, want);
    }

    /// <summary>
    /// Asks for confirmation with the row's name, removes the client, and rebuilds the list at once
    /// instead of waiting for ClientsChanged.
    /// </summary>
    private void SyncClientRemove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not SyncClientRow row) return;
        var ctl = SyncController; if (ctl == null) return;
        if (!AppDialog.Confirm(string.Format(LocalizationManager.T("Sync_Remove_ConfirmFmt"), row.Name),
                LocalizationManager.T("TSet_Nav_Sync"))) return;
        ctl.RemoveClient(row.Info);
        RefreshSyncClients();
    }

    // ── Tiebreaker-Auswahl ────────────────────────────────────────────────────

    private void PopulateTiebreakerCombos()
    {
        // All three boxes get the same localized list, with the TiebreakerType integer stored in
        // each item's Tag.
        var combos = new[] { CmbTTb1, CmbTTb2, CmbTTb3 };
        foreach (var cmb in combos)
        {
            cmb.Items.Clear();
            foreach (var (key, idx) in _tbItems)
                cmb.Items.Add(new System.Windows.Controls.ComboBoxItem
                              {
                                  Content = LocalizationManager.T(key),
                                  Tag     = idx
                              });
        }
    }

    /// <summary>
    /// Selects the item whose Tag equals the given index. If no item matches, the first item is
    /// selected, so an unlisted stored type shows up as the first entry.
    /// </summary>
    private void SelectTb(System.Windows.Controls.ComboBox cmb, int tbIndex)
    {
        foreach (System.Windows.Controls.ComboBoxItem item in cmb.Items)
        {
            if ((int)item.Tag == tbIndex)
            {
                cmb.SelectedItem = item;
                return;
            }
        }
        cmb.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the selected item's Tag, or -1 when nothing is selected, which PickedTiebreakers
    /// treats like "none".
    /// </summary>
    private static int GetTb(System.Windows.Controls.ComboBox cmb)
    {
        if (cmb.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            return (int)item.Tag;
        return -1;
    }

    // ── Einstellungen laden ───────────────────────────────────────────────────

    private void LoadAllSettings()
    {
        // Grunddaten
        TxtName.Text            = _t.Name;
        // Null text fields are shown as empty boxes. Noe turns empty boxes back into null on save.
        TxtLocation.Text        = _t.Location ?? "";
        TxtArbiter.Text         = _t.Arbiter  ?? "";
        DpStartDate.SelectedDate= _t.StartDate;
        DpEndDate.SelectedDate  = _t.EndDate;
        ChkIsRated.IsChecked    = _t.IsRated;
        TxtOrganizer.Text       = _t.Organizer        ?? "";
        TxtOrganizerContact.Text= _t.OrganizerContact ?? "";
        TxtOrganizerAddress.Text= _t.OrganizerAddress ?? "";
        // Fide maps to "elo", Both to "both", and any other value to "dwz". BtnSaveGrunddaten uses
        // the reverse mapping.
        SelectComboByTag(CmbRatingSystem, _t.RatingSystem switch
        {
            RatingSystem.Fide  => "elo",
            RatingSystem.Both => "both",
            _                 => "dwz"
        });

        // Modus
        _currentMode = _t.Mode;
        // Resets the pending mode to the saved one and highlights its tile and sub-panel.
        SelectModeTile(_currentMode);

        // Each Swiss radio is checked only for its own method. If the stored method matches none
        // of them, no radio is checked and saving falls back to Dutch.
        NumTotalRounds.Value      = _t.TotalRounds;
        RbSwissDutch.IsChecked    = _t.PairingMethod == PairingMethod.Dutch;
        RbSwissBurstein.IsChecked = _t.PairingMethod == PairingMethod.Burstein;
        RbSwissSerpentine.IsChecked = _t.PairingMethod == PairingMethod.Serpentine;
        RbSwissRandom.IsChecked   = _t.PairingMethod == PairingMethod.Random;
        RbSwissManual.IsChecked   = _t.PairingMethod == PairingMethod.Manual;
        ChkSwissAccelerated.IsChecked= _t.AcceleratedPairing;
        ChkSwissClubProtection.IsChecked= _t.ClubProtection;
        NumSwissClubRounds.Value = _t.ClubProtectionRounds;

        // Berger is the only round-robin option loaded, so it is always checked.
        RbRrBerger.IsChecked      = true;
        ChkDoubleRR.IsChecked     = _t.IsDoubleRoundRobin;

        SelectKoBracket(_t.BracketSize);
        // Every method other than Serpentine, Random and Manual, for example Dutch or Burstein,
        // shows as the Dutch knockout radio.
        bool koSwiss = _t.PairingMethod != PairingMethod.Serpentine
                    && _t.PairingMethod != PairingMethod.Random
                    && _t.PairingMethod != PairingMethod.Manual;
        RbKoDutch.IsChecked       = koSwiss;
        RbKoSerpentine.IsChecked  = _t.PairingMethod == PairingMethod.Serpentine;
        RbKoRandom.IsChecked      = _t.PairingMethod == PairingMethod.Random;
        RbKoManual.IsChecked      = _t.PairingMethod == PairingMethod.Manual;
        ChkKoThirdPlace.IsChecked = _t.ThirdPlaceMatch;
        ChkKoTieBreak.IsChecked   = _t.KoTieBreakEnabled;
        ChkKoClubProtection.IsChecked     = _t.ClubProtection;
        SelectKoClubRounds(_t.ClubProtectionRounds);

        // Zero or negative stored values fall back to defaults: 2 tiebreak games and 300 seconds.
        NumKoMaxTieBreaks.Value = _t.KoMaxTieBreaks > 0 ? _t.KoMaxTieBreaks : 2;
        // With the 300-second default, the boxes read 5 minutes and 0 seconds. A stored 90 would
        // give 1 and 30.
        int tbSecs = _t.KoTiebreakTimeSecs > 0 ? _t.KoTiebreakTimeSecs : 300;
        TxtKoTbMinutes.Text   = (tbSecs / 60).ToString();
        TxtKoTbSeconds.Text   = (tbSecs % 60).ToString();
        TxtKoTbIncrement.Text = _t.KoTiebreakIncrement.ToString();
        ChkKoArmageddon.IsChecked = _t.KoArmageddonEnabled;
        UpdateKoTiebreakDetailVisibility();

        // Wertung
        RbTScoreStandard.IsChecked= _t.ScoreSystem == ScoreSystem.Standard;
        RbTScoreFootball.IsChecked= _t.ScoreSystem == ScoreSystem.Football;
        // Any bye value of 1.0 or more counts as a win and anything lower as a draw. That matches
        // the 1.0 and 0.5 written on save.
        RbTByeWin.IsChecked       = _t.ByeValue >= 1.0;
        RbTByeDraw.IsChecked      = _t.ByeValue < 1.0;
        RbTUnplayedFide2024.IsChecked = _t.TiebreakUnplayedMode == TiebreakUnplayedMode.Fide2024;
        RbTUnplayedVirtual.IsChecked  = _t.TiebreakUnplayedMode == TiebreakUnplayedMode.VirtualOpponentPre2024;
        RbTColorRandom.IsChecked  = _t.FirstRoundColor == FirstRoundColorRule.Random;
        RbTColorWhite.IsChecked   = _t.FirstRoundColor == FirstRoundColorRule.White;
        RbTColorBlack.IsChecked   = _t.FirstRoundColor == FirstRoundColorRule.Black;

        // With no stored tiebreakers, a default list is used. Only its first three entries reach
        // the three boxes.
        List<TiebreakerType> storedTb = _t.Tiebreakers?.Count > 0
            ? _t.Tiebreakers
            : [ TiebreakerType.BuchholzCut1,
                TiebreakerType.BuchholzFull,
                TiebreakerType.SonnebornBerger,
                TiebreakerType.DirectEncounter ];

        // The fallbacks apply only when the list has fewer than three entries. For example, a
        // one-entry list shows its entry in box 1, and BuchholzFull and SonnebornBerger in boxes 2
        // and 3.
        SelectTb(CmbTTb1, storedTb.Count > 0 ? (int)storedTb[0] : (int)TiebreakerType.BuchholzCut1);
        SelectTb(CmbTTb2, storedTb.Count > 1 ? (int)storedTb[1] : (int)TiebreakerType.BuchholzFull);
        SelectTb(CmbTTb3, storedTb.Count > 2 ? (int)storedTb[2] : (int)TiebreakerType.SonnebornBerger);
        // Records what the boxes show after loading, which may differ from the stored list, for
        // example when a stored type had no entry. BtnSaveWertung compares against this.
        _loadedTb = PickedTiebreakers();

        // Bedenkzeit
        LoadTcSettings();

        // Regelwerk
        TxtRulesBody.Text           = _t.RulesBody        ?? "";
        TxtRulesAssociation.Text    = _t.RulesAssociation ?? "";
        TsNotation.IsOn         = _t.RulesNotationRequired;
        TsNoPhones.IsOn         = _t.RulesNoPhonesAllowed;
        TsAntiCheating.IsOn     = _t.RulesAntiCheating;
        TsAllowByes.IsOn        = _t.RulesAllowByes;

        // Mannschafts-spezifische Settings
        if (_t.IsTeamTournament)
        {
            // Team settings are loaded only for team tournaments. Otherwise _currentTeamMode keeps
            // its default value.
            NumTeamBoardCount.Value = _t.TeamBoardCount;
            // Knockout is stored directly in Mode. For the other modes the TeamIsRoundRobin flag
            // decides between round-robin and Swiss.
            _currentTeamMode = _t.Mode == TournamentMode.Knockout
                ? TournamentMode.Knockout
                : (_t.TeamIsRoundRobin ? TournamentMode.RoundRobin : TournamentMode.Swiss);
            SelectTeamModeTile(_currentTeamMode);

            // A bracket size of 0 or less selects the item tagged "8". SelectComboByTag falls back
            // to the first item if that tag is missing.
            SelectComboByTag(CmbTeamKoBracket, _t.BracketSize > 0 ? _t.BracketSize.ToString() : "8");
            ChkTeamKoThirdPlace.IsChecked = _t.ThirdPlaceMatch;
            SelectComboByTag(CmbTeamKoTieBreakMode, _t.TeamKoTieBreakMode.ToString());
            // Knockout bracket, third-place match and tiebreak mode can be changed only before
            // round 1. BtnSaveTeamSettings applies them only then.
            CmbTeamKoBracket.IsEnabled     = _t.CurrentRound == 0;
            ChkTeamKoThirdPlace.IsEnabled  = _t.CurrentRound == 0;
            CmbTeamKoTieBreakMode.IsEnabled= _t.CurrentRound == 0;
            TxtTeamKoTieBreakHint.Visibility = _t.CurrentRound == 0 ? Visibility.Collapsed : Visibility.Visible;

            // A stored round count of 0 or less shows as 7, the same default the save uses when
            // the box is empty.
            NumTeamRounds.Value = _t.TotalRounds > 0 ? _t.TotalRounds : 7;

            RbTeamSeedRandom.IsChecked     = _t.PairingMethod == PairingMethod.Random;
            RbTeamSeedManual.IsChecked     = _t.PairingMethod == PairingMethod.Manual;
            RbTeamSeedSerpentine.IsChecked = _t.PairingMethod == PairingMethod.Serpentine;
            // Fall back to Dutch when no other radio is set.
            RbTeamSeedDutch.IsChecked      = _t.PairingMethod == PairingMethod.Dutch
                                          || (!RbTeamSeedRandom.IsChecked!.Value
                                              && !RbTeamSeedManual.IsChecked!.Value
                                              && !RbTeamSeedSerpentine.IsChecked!.Value);

            // Uses the same 1.0 threshold as the individual bye radios.
            RbTeamByeWin.IsChecked  = _t.ByeValue >= 1.0;
            RbTeamByeDraw.IsChecked = _t.ByeValue < 1.0;

            RbTeamScoringMP.IsChecked = _t.TeamScoringMode == TeamScoringMode.MatchPoints;
            RbTeamScoringBW.IsChecked = _t.TeamScoringMode == TeamScoringMode.BerlinerWertung;
            // Disable after round 1 (scoring mode changes would corrupt standings)
            bool hasRound = _t.CurrentRound > 0;
            // Locked once a round exists. BtnSaveTeamSettings also skips the scoring mode after
            // round 1, so the lock holds even if a radio changes.
            RbTeamScoringMP.IsEnabled = !hasRound;
            RbTeamScoringBW.IsEnabled = !hasRound;
            TxtTeamScoringHint.Visibility = hasRound ? Visibility.Visible : Visibility.Collapsed;

            SelectComboByTag(CmbTeamTb1, _t.TeamTiebreaker1.ToString());
            SelectComboByTag(CmbTeamTb2, _t.TeamTiebreaker2.ToString());

            // Farbverteilung
            RbTeamColorHome.IsChecked = _t.TeamColorScheme == TeamColorScheme.HomeWhiteOnBoard1;
            // The "Away" radio button is labelled DSB and maps to TeamColorScheme.AwayWhiteOnBoard1. The
            // collapsed RbTeamColorDsb is never read here.
            RbTeamColorAway.IsChecked = _t.TeamColorScheme == TeamColorScheme.AwayWhiteOnBoard1;
            // With a scheme that none of the three radios covers, none is checked. Saving then
            // writes HomeWhiteOnBoard1.
            RbTeamColorFide.IsChecked = _t.TeamColorScheme == TeamColorScheme.AlternatePerRound;
            // Wie der Scoring-Modus ab Runde 1 gesperrt.
            RbTeamColorHome.IsEnabled = !hasRound;
            RbTeamColorAway.IsEnabled = !hasRound;
            RbTeamColorFide.IsEnabled = !hasRound;
            TxtTeamColorHint.Visibility = hasRound ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Fills both time-control phases from _t, then computes the summary once.
    /// </summary>
    private void LoadTcSettings()
    {
        // Keeps TcTime_TextChanged from clearing the preset highlight and recomputing the summary
        // for each of the eight boxes filled below.
        _updatingTc = true;
        // With no stored seconds, a total is taken from the stored category: Bullet 60, Blitz 300,
        // Rapid 900, otherwise 5400.
        int total = _t.TcSeconds > 0 ? _t.TcSeconds :
            (_t.TimeControl == TimeControl.Bullet ? 60 :
             _t.TimeControl == TimeControl.Blitz  ? 300 :
             _t.TimeControl == TimeControl.Rapid  ? 900 : 5400);
        // Splits the total into hours, minutes and seconds. For example, 5400 gives 1, 30 and 0,
        // and 3725 gives 1, 2 and 5.
        int h = total / 3600, m = (total % 3600) / 60, s = total % 60;
        TxtTcHours.Text   = h.ToString();
        TxtTcMinutes.Text = m.ToString();
        TxtTcSeconds.Text = s.ToString();
        TxtTcIncrement.Text = _t.TcIncrement.ToString();

        ChkTcTwoPhase.IsChecked = _t.TcTwoPhase;
        PanelTcPhase2.Visibility = _t.TcTwoPhase ? Visibility.Visible : Visibility.Collapsed;
        // Phase-two fields are filled even when two-phase mode is off, so turning it on shows the
        // stored values. The move limit defaults to 40.
        NumTcMoveLimit.Value = _t.TcMoveLimit > 0 ? _t.TcMoveLimit : 40;
        int total2 = _t.TcTime2Secs;
        TxtTcHours2.Text = (total2 / 3600).ToString();
        TxtTcMinutes2.Text = (total2 % 3600 / 60).ToString();
        TxtTcSeconds2.Text = (total2 % 60).ToString();
        TxtTcIncrement2.Text = _t.TcIncrement2.ToString();

        // The guard is cleared before UpdateTcInfo, which then reads the complete set of values.
        _updatingTc = false;
        UpdateTcInfo();
    }

    /// <summary>
    /// Marks the given mode's tile with the accent brush and shows only its options panel. Built-in
    /// brushes are used if the theme resources are missing.
    /// </summary>
    private void SelectModeTile(TournamentMode mode)
    {
        var accentBrush = TryFindResource("SfAccentBrush") as System.Windows.Media.Brush
                          ?? System.Windows.Media.Brushes.Goldenrod;
        var borderBrush = TryFindResource("SfBorderBrush") as System.Windows.Media.Brush
                          ?? System.Windows.Media.Brushes.Gray;

        ModeTileSwiss.BorderBrush = mode == TournamentMode.Swiss
            ? accentBrush : borderBrush;
        ModeTileRR.BorderBrush    = mode == TournamentMode.RoundRobin
            ? accentBrush : borderBrush;
        ModeTileKO.BorderBrush    = mode == TournamentMode.Knockout
            ? accentBrush : borderBrush;

        PanelModusSwiss.Visibility = mode == TournamentMode.Swiss      ? Visibility.Visible : Visibility.Collapsed;
        PanelModusRR.Visibility    = mode == TournamentMode.RoundRobin ? Visibility.Visible : Visibility.Collapsed;
        PanelModusKO.Visibility    = mode == TournamentMode.Knockout   ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Handles the knockout tiebreak checkbox by showing or hiding the detail panel.
    /// </summary>
    private void ChkKoTieBreak_Changed(object sender, RoutedEventArgs e)
    {
        UpdateKoTiebreakDetailVisibility();
    }

    private void UpdateKoTiebreakDetailVisibility()
    {
        // Checked events can fire while InitializeComponent is still building the tree, before the
        // panel field has been set.
        if (PanelKoTiebreakDetail == null) return;
        PanelKoTiebreakDetail.Visibility = ChkKoTieBreak.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Changes only the pending mode. The database is written, and results are wiped, in
    /// BtnSaveModus.
    /// </summary>
    private void ModeTile_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.Border b) return;
        // An unknown or missing tag resolves to the current pending mode and returns at the next
        // check without effect.
        TournamentMode newMode = b.Tag?.ToString() switch
        {
            "swiss" => TournamentMode.Swiss,
            "rr"    => TournamentMode.RoundRobin,
            "ko"    => TournamentMode.Knockout,
            _       => _currentMode
        };
        if (newMode == _currentMode) return;

        // Without the Knockout feature, the upgrade prompt is shown and the highlight is restored
        // to the pending mode.
        if (newMode == TournamentMode.Knockout &&
            !LicenseService.Instance.IsFeatureEnabled(Feature.Knockout))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("TSet_Lic_KnockoutTitle"),
                LocalizationManager.T("TSet_Lic_KnockoutBody"), LicenseEdition.Verein);
            SelectModeTile(_currentMode);
            return;
        }

        // Saving a changed mode wipes the entire tournament (standings, pairings, bracket).
        // Show a confirmation dialog before allowing the user to switch the pending mode.
        if (!AppDialog.Confirm(
            LocalizationManager.T("TSet_Confirm_ModeSwitchBody"),
            LocalizationManager.T("TSet_Confirm_ModeSwitchTitle")))
        {
            SelectModeTile(_currentMode);   // Restore highlight on cancel
            return;
        }

        // _t.Mode is left unchanged here, so reloading the page or leaving it without saving drops
        // the switch.
        _currentMode = newMode;   // Update only the pending tile; no DB write yet
        SelectModeTile(_currentMode);
    }

    /// <summary>
    /// Selects the item whose Tag text equals the given string. A null tag leaves the selection as
    /// it is, and no match selects the first item.
    /// </summary>
    private static void SelectComboByTag(System.Windows.Controls.ComboBox cmb, string tag)
    {
        if (tag is null) return;
        foreach (System.Windows.Controls.ComboBoxItem item in cmb.Items)
            if (item.Tag?.ToString() == tag) { cmb.SelectedItem = item; return; }
        if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
    }

    /// <summary>
    /// Compares the numeric value of each item's Tag with the size. A size with no item, including
    /// 0, selects the first item.
    /// </summary>
    private void SelectKoBracket(int size)
    {
        foreach (System.Windows.Controls.ComboBoxItem item in CmbTKoBracket.Items)
            if (int.TryParse(item.Tag?.ToString(), out int s) && s == size)
            { CmbTKoBracket.SelectedItem = item; return; }
        CmbTKoBracket.SelectedIndex = 0;
    }

    // ── Speichern: Grunddaten ─────────────────────────────────────────────────

    private static string? Noe(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private void SelectKoClubRounds(int rounds)
    {
        // Maps 1 round to index 0 and 2 rounds to index 1. Any other value, such as 0 or 5,
        // selects index 2, whose Tag value is then what gets saved.
        NumKoClubRounds.SelectedIndex = rounds switch { 1 => 0, 2 => 1, _ => 2 };
    }

    /// <summary>
    /// Reads the selected item's Tag as a number. If nothing is selected or the Tag does not parse,
    /// 3 is used.
    /// </summary>
    private int GetKoClubRounds() =>
        NumKoClubRounds.SelectedItem is ComboBoxItem item &&
        int.TryParse(item.Tag?.ToString(), out int v) ? v : 3;

    private void BtnSaveGrunddaten_Click(object sender, RoutedEventArgs e)
    {
        // The name is the only required field. A blank name stops the save before _t is touched.
        if (string.IsNullOrWhiteSpace(TxtName.Text))
        { AppDialog.Warn(LocalizationManager.T("TSet_Warn_NameRequired"), LocalizationManager.T("TSet_Warn_NameRequiredTitle")); return; }

        // Noe stores blank optional fields as null and trims the others.
        _t.Name           = TxtName.Text.Trim();
        _t.Location       = Noe(TxtLocation.Text);
        _t.Arbiter        = Noe(TxtArbiter.Text);
        // A cleared start date keeps the stored one, while a cleared end date is saved as null.
        _t.StartDate      = DpStartDate.SelectedDate ?? _t.StartDate;
        _t.EndDate        = DpEndDate.SelectedDate;
        _t.IsRated        = ChkIsRated.IsChecked == true;
        _t.Organizer      = Noe(TxtOrganizer.Text);
        _t.OrganizerContact = Noe(TxtOrganizerContact.Text);
        _t.OrganizerAddress = Noe(TxtOrganizerAddress.Text);
        // "elo" maps to Fide, "both" to Both, and anything else, including no selection, to Dwz.
        _t.RatingSystem     = (CmbRatingSystem.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() switch
        {
            "elo"  => RatingSystem.Fide,
            "both" => RatingSystem.Both,
            _      => RatingSystem.Dwz
        };

        // The main window reads the tournament header from the same data, so it is refreshed after
        // saving.
        _db.SaveChanges();

        // Titel in der TitleBar aktualisieren
        if (Window.GetWindow(this) is MainWindow mw)
            mw.RefreshTournamentHeader();

        AppDialog.Info(LocalizationManager.T("TSet_Saved_BasicData"), LocalizationManager.T("Common_Saved"));
    }

    // ── Speichern: Modus ──────────────────────────────────────────────────────

    private void BtnSaveModus_Click(object sender, RoutedEventArgs e)
    {
        // The licence checks run before anything is written. The first one that fails shows its
        // prompt and leaves _t unchanged.
        var license = LicenseService.Instance;
        if (_currentMode == TournamentMode.Knockout && !license.IsFeatureEnabled(Feature.Knockout))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("TSet_Lic_KnockoutTitle"),
                LocalizationManager.T("TSet_Lic_KnockoutBody"), LicenseEdition.Verein);
            return;
        }
        // The double round-robin check applies only when round-robin is the pending mode, so an
        // unused checkbox elsewhere does not block the save.
        if (_currentMode == TournamentMode.RoundRobin && ChkDoubleRR.IsChecked == true
            && !license.IsFeatureEnabled(Feature.DoubleRoundRobin))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("TSet_Lic_DoubleRrTitle"),
                LocalizationManager.T("TSet_Lic_DoubleRrBody"), LicenseEdition.Verein);
            return;
        }
        // Serpentine is checked for Swiss and knockout, the two modes that offer it.
        if (((_currentMode == TournamentMode.Swiss && RbSwissSerpentine.IsChecked == true) ||
             (_currentMode == TournamentMode.Knockout && RbKoSerpentine.IsChecked == true)) &&
            !license.IsFeatureEnabled(Feature.Serpentine))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("TSet_Lic_SerpentineTitle"),
                LocalizationManager.T("TSet_Lic_SerpentineBody"), LicenseEdition.Verein);
            return;
        }
        // Burstein is offered only in Swiss, and its prompt names the Profi edition instead of
        // Verein.
        if (_currentMode == TournamentMode.Swiss && RbSwissBurstein.IsChecked == true
            && !license.IsFeatureEnabled(Feature.BursteinPairing))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("TSet_Lic_BursteinTitle"),
                LocalizationManager.T("TSet_Lic_BursteinBody"), LicenseEdition.Profi);
            return;
        }
        if (((_currentMode == TournamentMode.Swiss && RbSwissManual.IsChecked == true) ||
             (_currentMode == TournamentMode.Knockout && RbKoManual.IsChecked == true)) &&
            !license.IsFeatureEnabled(Feature.ManualPairing))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("TSet_Lic_ManualTitle"),
                LocalizationManager.T("TSet_Lic_ManualBody"), LicenseEdition.Verein);
            return;
        }

        // A mode different from the saved one clears all rounds, pairings and standings before the
        // new mode is written. The user confirmed this on the tile click.
        bool redrawAll   = _currentMode != _t.Mode;
        bool bracketRedraw = false;

        if (redrawAll)
            WipeTournamentResults();

        _t.Mode = _currentMode;

        // Each branch writes only the settings of the pending mode. Fields belonging to the other
        // modes keep their stored values.
        switch (_currentMode)
        {
            case TournamentMode.Swiss:
                // An empty numeric box keeps the stored round count.
                int rounds = (int)(NumTotalRounds.Value ?? _t.TotalRounds);
                // The total cannot drop below the rounds already played. With CurrentRound 5,
                // entering 4 shows the warning and the method returns.
                if (rounds < _t.CurrentRound)
                {
                    AppDialog.Warn(string.Format(LocalizationManager.T("TSet_Warn_RoundsTooLow"), _t.CurrentRound), LocalizationManager.T("TSet_Warn_InvalidTitle"));
                    return;
                }
                _t.TotalRounds            = rounds;
                // Radios are checked in order: Random, Serpentine, Burstein, Manual. If none is
                // checked, Dutch is written.
                _t.PairingMethod          = RbSwissRandom.IsChecked  == true ? PairingMethod.Random
                                          : RbSwissSerpentine.IsChecked == true ? PairingMethod.Serpentine
                                          : RbSwissBurstein.IsChecked == true ? PairingMethod.Burstein
                                          : RbSwissManual.IsChecked == true ? PairingMethod.Manual
                                          : PairingMethod.Dutch;
                _t.AcceleratedPairing     = ChkSwissAccelerated.IsChecked == true;
                _t.ClubProtection         = ChkSwissClubProtection.IsChecked == true;
                // An empty box stores 3 rounds of club protection.
                _t.ClubProtectionRounds   = (int)(NumSwissClubRounds.Value ?? 3);
                break;

            // Round-robin writes no round count here, and club protection is switched off with
            // zero rounds.
            case TournamentMode.RoundRobin:
                _t.IsDoubleRoundRobin = ChkDoubleRR.IsChecked == true;
                _t.ClubProtection     = false;
                _t.ClubProtectionRounds = 0;
                break;

            case TournamentMode.Knockout:
                // Bracket-Größe aus ComboBox lesen
                int newBracketSize = _t.BracketSize;
                // An item whose Tag does not parse keeps the stored bracket size.
                if (CmbTKoBracket.SelectedItem is System.Windows.Controls.ComboBoxItem bsItem &&
                    int.TryParse(bsItem.Tag?.ToString(), out int bs))
                    newBracketSize = bs;

                // Bracket-Größe ändern nach Runde 1: Turnier zurücksetzen und neu ausreihen.
                // Bei einem Moduswechsel wurde ohnehin schon zurückgesetzt.
                if (!redrawAll && _t.CurrentRound > 0 && newBracketSize != _t.BracketSize)
                {
                    // Sobald echte Ergebnisse vorliegen, ist die Größe gesperrt.
                    if (HasRealKoResults())
                    {
                        // Once a pairing has a real result the size stays fixed. The combo is
                        // reset so it does not show an unsaved size.
                        AppDialog.Warn(
                            LocalizationManager.T("TSet_Bracket_LockedBody"),
                            LocalizationManager.T("TSet_Bracket_LockedTitle"));
                        // ComboBox zurückklappen, damit der Manager die nicht persistierte UI-Änderung sieht
                        SelectKoBracket(_t.BracketSize);
                        return;
                    }

                    // A size of 0 or less is shown with the localized "auto" text in the
                    // confirmation.
                    string oldSize = _t.BracketSize > 0 ? _t.BracketSize.ToString() : LocalizationManager.T("TSet_Bracket_Auto");
                    string newSize = newBracketSize > 0 ? newBracketSize.ToString() : LocalizationManager.T("TSet_Bracket_Auto");
                    if (!AppDialog.Confirm(
                        string.Format(LocalizationManager.T("TSet_Bracket_RedrawBodyFmt"), oldSize, newSize),
                        LocalizationManager.T("TSet_Bracket_RedrawTitle")))
                    {
                        SelectKoBracket(_t.BracketSize);
                        return;
                    }

                    // Clears the draw for the new size and sets CurrentRound to 0. The new size is
                    // written to _t just below and saved with it.
                    WipeTournamentResults();
                    bracketRedraw = true;
                }
                // Written on every knockout save, including before round 1, when no confirmation
                // is needed.
                _t.BracketSize        = newBracketSize;
                _t.PairingMethod      = RbKoRandom.IsChecked == true   ? PairingMethod.Random
                                      : RbKoSerpentine.IsChecked == true ? PairingMethod.Serpentine
                                      : RbKoManual.IsChecked == true     ? PairingMethod.Manual
                                      : PairingMethod.Dutch;
                _t.ThirdPlaceMatch    = ChkKoThirdPlace.IsChecked == true;
                _t.KoTieBreakEnabled  = ChkKoTieBreak.IsChecked == true;
                _t.ClubProtection     = ChkKoClubProtection.IsChecked == true;
                _t.ClubProtectionRounds = GetKoClubRounds();
                _t.KoMaxTieBreaks     = (int)(NumKoMaxTieBreaks.Value ?? 2);
                // An unparseable minutes box counts as 5. Seconds are clamped to 0–59, so "3" and
                // "75" give 3 * 60 + 59 = 239 seconds.
                int kottm = int.TryParse(TxtKoTbMinutes.Text, out int ttm) ? Math.Max(0, ttm) : 5;
                int ttS   = int.TryParse(TxtKoTbSeconds.Text, out int tts) ? Math.Clamp(tts, 0, 59) : 0;
                int tkinc = int.TryParse(TxtKoTbIncrement.Text, out int tki) ? Math.Max(0, tki) : 0;
                _t.KoTiebreakTimeSecs  = kottm * 60 + ttS;
                _t.KoTiebreakIncrement = tkinc;
                _t.KoArmageddonEnabled = ChkKoArmageddon.IsChecked == true;
                break;
        }

        // One SaveChanges persists the wipe and the new settings together.
        _db.SaveChanges();

        // The warning is hidden after any successful save, and the scoring blocks follow the mode
        // that was just stored.
        TxtModeWarning.Visibility = Visibility.Collapsed;
        ApplyWertungModeVisibility();

        if (Window.GetWindow(this) is MainWindow mwm)
        {
            mwm.RefreshTournamentHeader();
            // A wipe sets CurrentRound to 0, so any redraw sends the user to the dashboard, where
            // the new draw starts.
            if ((redrawAll || bracketRedraw) && _t.CurrentRound == 0)
                mwm.NavigateToDashboard();
        }

        // After a bracket redraw the user sees the redraw message, otherwise the normal mode-saved
        // message.
        AppDialog.Info(bracketRedraw
            ? LocalizationManager.T("TSet_Bracket_RedrawDone")
            : LocalizationManager.T("TSet_Saved_Mode"), LocalizationManager.T("Common_Saved"));
    }

    /// <summary>Hat mindestens eine Paarung des Turniers ein echtes Ergebnis
    /// (weder offen noch Freilos)? Nötig für die Sperre einer KO-Bracket-Größenänderung nach Runde 1.</summary>
    private bool HasRealKoResults()
    {
        // The query runs in the database over every pairing of every round of this tournament.
        var pairings = _db.Rounds
            .Where(r => r.TournamentId == _t.Id)
            .SelectMany(r => r.Pairings);
        // Open games and both kinds of bye do not count. Any other result, such as a decisive game
        // or a draw, locks the bracket.
        return pairings.Any(p => p.Result != GameResult.Ongoing
                              && p.Result != GameResult.Bye
                              && p.Result != GameResult.HalfPointBye);
    }

    // ── Speichern: Wertung ────────────────────────────────────────────────────

    private List<TiebreakerType> PickedTiebreakers() =>
        new[] { GetTb(CmbTTb1), GetTb(CmbTTb2), GetTb(CmbTTb3) }
            .Where(i => i >= 0)
            .Select(i => (TiebreakerType)i)
            .ToList();

    private void BtnSaveWertung_Click(object sender, RoutedEventArgs e)
    {
        // PickedTiebreakers drops boxes set to "none" and keeps the box order. Duplicates are
        // kept, so picking the same type twice gives a list with it twice.
        var picked = PickedTiebreakers();

        // The licence check compares against the stored list. Choosing all "none" gives an empty
        // list, which never counts as a change.
        bool tiebreakersChanged = picked.Count > 0
            && !picked.SequenceEqual(_t.Tiebreakers ?? new List<TiebreakerType>());

        if (tiebreakersChanged && !LicenseService.Instance.IsFeatureEnabled(Feature.TiebreakConfig))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("TSet_Lic_TiebreakTitle"),
                LocalizationManager.T("TSet_Lic_TiebreakBody"), LicenseEdition.Verein);
            return;
        }

        // Only the Football radio selects Football. Everything else, including no selection,
        // stores Standard.
        _t.ScoreSystem        = RbTScoreFootball.IsChecked == true ? ScoreSystem.Football : ScoreSystem.Standard;
        // The draw radio stores 0.5, and any other state stores 1.0.
        _t.ByeValue           = RbTByeDraw.IsChecked == true ? 0.5 : 1.0;
        _t.TiebreakUnplayedMode = RbTUnplayedVirtual.IsChecked == true ? TiebreakUnplayedMode.VirtualOpponentPre2024 : TiebreakUnplayedMode.Fide2024;
        _t.FirstRoundColor    = RbTColorWhite.IsChecked == true ? FirstRoundColorRule.White
                              : RbTColorBlack.IsChecked == true ? FirstRoundColorRule.Black
                              : FirstRoundColorRule.Random;
        // The stored list is replaced only when the boxes differ from what they showed on load, so
        // a list longer than three keeps its further entries.
        if (picked.Count > 0 && !picked.SequenceEqual(_loadedTb)) { _t.Tiebreakers = picked; _loadedTb = picked; }

        // The scoring fields above are saved even when the tiebreaker list was left unchanged.
        _db.SaveChanges();
        AppDialog.Info(LocalizationManager.T("TSet_Saved_Scoring"), LocalizationManager.T("Common_Saved"));
    }

    // ── Speichern: Bedenkzeit ─────────────────────────────────────────────────

    private void TcPreset_Click(object sender, MouseButtonEventArgs e)
    {
        // Each preset tile's Tag names its preset, and the four fields are filled to match.
        if (sender is not System.Windows.Controls.Border b) return;
        // The guard keeps TcTime_TextChanged from clearing the highlight while four boxes change
        // one after another.
        _updatingTc = true;
        switch (b.Tag?.ToString())
        {
            case "Bullet":   TxtTcHours.Text = "0"; TxtTcMinutes.Text = "1"; TxtTcSeconds.Text = "0"; TxtTcIncrement.Text = "0"; break;
            case "Blitz":    TxtTcHours.Text = "0"; TxtTcMinutes.Text = "5"; TxtTcSeconds.Text = "0"; TxtTcIncrement.Text = "3"; break;
            case "Rapid":    TxtTcHours.Text = "0"; TxtTcMinutes.Text = "15"; TxtTcSeconds.Text = "0"; TxtTcIncrement.Text = "10"; break;
            // Standard is 1 hour 30 minutes with a 30-second increment. An unknown tag changes no
            // field and leaves all tiles unhighlighted.
            case "Standard": TxtTcHours.Text = "1"; TxtTcMinutes.Text = "30"; TxtTcSeconds.Text = "0"; TxtTcIncrement.Text = "30"; break;
        }
        _updatingTc = false;
        // Highlighting and the summary are updated once, after the guard has been cleared.
        HighlightTcPreset(b.Tag?.ToString());
        UpdateTcInfo();
    }

    /// <summary>
    /// Gives the matching preset tile the accent brush and a 2-pixel border and the others 1 pixel.
    /// Null clears every highlight.
    /// </summary>
    private void HighlightTcPreset(string? presetTag)
    {
        var accentBrush = TryFindResource("SfAccentBrush") as System.Windows.Media.Brush
                          ?? System.Windows.Media.Brushes.Goldenrod;
        var borderBrush = TryFindResource("SfBorderBrush") as System.Windows.Media.Brush
                          ?? System.Windows.Media.Brushes.Gray;

        foreach (var (border, tag) in new[] { (TcBullet, "Bullet"), (TcBlitz, "Blitz"), (TcRapid, "Rapid"), (TcStandard, "Standard") })
        {
            border.BorderBrush = tag == presetTag ? accentBrush : borderBrush;
            border.BorderThickness = new Thickness(tag == presetTag ? 2 : 1);
        }
    }

    /// <summary>
    /// Blocks typed text containing any non-digit character, so the boxes receive only digits from
    /// the keyboard.
    /// </summary>
    private void TcTime_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(char.IsDigit);
    }

    /// <summary>
    /// Any manual edit means the values may no longer match a preset, so the highlight is cleared.
    /// Changes made by code under _updatingTc are skipped.
    /// </summary>
    private void TcTime_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingTc) return;
        HighlightTcPreset(null);
        UpdateTcInfo();
    }

    /// <summary>
    /// Normalizes the box that lost focus. Text that does not parse becomes 0.
    /// </summary>
    private void TcTime_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (!int.TryParse(tb.Text, out int val)) val = 0;
        // Hours are limited to 0–9, minutes and seconds to 0–59, and the increment to 0–999. Other
        // boxes using this handler are only rewritten, so "" becomes "0".
        if (tb == TxtTcHours)     val = Math.Clamp(val, 0, 9);
        else if (tb == TxtTcMinutes) val = Math.Clamp(val, 0, 59);
        else if (tb == TxtTcSeconds) val = Math.Clamp(val, 0, 59);
        else if (tb == TxtTcIncrement) val = Math.Clamp(val, 0, 999);
        tb.Text = val.ToString();
        UpdateTcInfo();
    }

    /// <summary>
    /// Shows or hides the phase-two fields as the checkbox changes.
    /// </summary>
    private void ChkTcTwoPhase_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can run while InitializeComponent is still creating controls and the panel
        // does not exist yet.
        if (PanelTcPhase2 == null) return;
        PanelTcPhase2.Visibility = ChkTcTwoPhase.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateTcInfo()
    {
        // Guards against calls made during InitializeComponent, when the summary or the time boxes
        // may not exist yet.
        if (TxtTcInfo == null) return;
        int h = int.TryParse(TxtTcHours?.Text, out int hv) ? hv : 0;
        int m = int.TryParse(TxtTcMinutes?.Text, out int mv) ? mv : 0;
        int s = int.TryParse(TxtTcSeconds?.Text, out int sv) ? sv : 0;
        int inc = int.TryParse(TxtTcIncrement?.Text, out int iv) ? iv : 0;
        // Empty or unparseable boxes count as 0. The label keeps only the units needed: 1, 5 and 0
        // give "1h 05m 00s", and 0, 3 and 7 give "3m 07s".
        int total = h * 3600 + m * 60 + s;
        string timeLabel = total >= 3600 ? $"{h}h {m:D2}m {s:D2}s" :
                          total >= 60    ? $"{m}m {s:D2}s"          : $"{s}s";
        // Uses the increment format only for an increment above 0.
        TxtTcInfo.Text = inc > 0 ? string.Format(LocalizationManager.T("TSet_Tc_InfoWithInc"), timeLabel, inc) : string.Format(LocalizationManager.T("TSet_Tc_Info"), timeLabel);
    }

    private void BtnSaveBedenkzeit_Click(object sender, RoutedEventArgs e)
    {
        // Negative values are raised to 0. Upper limits come only from TcTime_LostFocus.
        int h   = int.TryParse(TxtTcHours.Text, out int hv) ? Math.Max(0, hv) : 0;
        int min = int.TryParse(TxtTcMinutes.Text, out int mv) ? Math.Max(0, mv) : 0;
        int s   = int.TryParse(TxtTcSeconds.Text, out int sv) ? Math.Max(0, sv) : 0;
        int inc = int.TryParse(TxtTcIncrement.Text, out int iv) ? Math.Max(0, iv) : 0;

        int total = h * 3600 + min * 60 + s;
        _t.TcSeconds   = total;
        _t.TcIncrement = inc;
        // The category is derived from the total: up to 120 seconds is Bullet, up to 899 Blitz, up
        // to 3599 Rapid, and more is Standard. For example, 300 gives Blitz, 900 Rapid and 3600
        // Standard.
        _t.TimeControl =
            total <= 2 * 60    ? TimeControl.Bullet :
            total <= 14 * 60 + 59 ? TimeControl.Blitz  :
            total <= 59 * 60 + 59 ? TimeControl.Rapid  :
                                    TimeControl.Standard;

        _t.TcTwoPhase = ChkTcTwoPhase.IsChecked == true;
        // Phase-two values are written only while two-phase is on. Otherwise the stored values
        // remain, and LoadTcSettings shows them again.
        if (_t.TcTwoPhase)
        {
            // An empty move-limit box stores 40.
            _t.TcMoveLimit = (int)(NumTcMoveLimit.Value ?? 40);
            int h2 = int.TryParse(TxtTcHours2.Text, out int h2v) ? Math.Max(0, h2v) : 0;
            int m2 = int.TryParse(TxtTcMinutes2.Text, out int m2v) ? Math.Max(0, m2v) : 0;
            int s2 = int.TryParse(TxtTcSeconds2.Text, out int s2v) ? Math.Max(0, s2v) : 0;
            int inc2 = int.TryParse(TxtTcIncrement2.Text, out int inc2v) ? Math.Max(0, inc2v) : 0;
            // Stored in seconds like phase one. For example, 0, 30 and 0 give 1800.
            _t.TcTime2Secs = h2 * 3600 + m2 * 60 + s2;
            _t.TcIncrement2 = inc2;
        }

        _db.SaveChanges();
        AppDialog.Info(LocalizationManager.T("TSet_Saved_TimeControl"), LocalizationManager.T("Common_Saved"));
    }

    // ── Speichern: Regelwerk ──────────────────────────────────────────────────

    private void BtnSaveRegelwerk_Click(object sender, RoutedEventArgs e)
    {
        // Empty boxes are stored as empty strings, not null as in the basic-data section.
        _t.RulesBody              = TxtRulesBody.Text.Trim();
        _t.RulesAssociation       = TxtRulesAssociation.Text.Trim();
        _t.RulesNotationRequired  = TsNotation.IsOn;
        _t.RulesNoPhonesAllowed   = TsNoPhones.IsOn;
        _t.RulesAntiCheating      = TsAntiCheating.IsOn;
        _t.RulesAllowByes         = TsAllowByes.IsOn;
        _db.SaveChanges();
        AppDialog.Info(LocalizationManager.T("TSet_Saved_Rules"), LocalizationManager.T("Common_Saved"));
    }

    // ── Späteinstieg ──────────────────────────────────────────────────────────

    private void BtnLateEntry_Click(object sender, RoutedEventArgs e)
    {
        // Opens the player dialog modally, owned by this page's window.
        Window? parentWin = Window.GetWindow(this);
        var win = new PlayerEditWindow(_db, _t, null);
        win.Owner = parentWin;
        // Shows the late-entry note only when the dialog closes with a positive result.
        if (win.ShowDialog() == true)
            AppDialog.Info(LocalizationManager.T("TSet_Info_LateEntry"), LocalizationManager.T("TSet_Info_LateEntryTitle"));
    }

    // ── Zurückziehung ─────────────────────────────────────────────────────────

    private void BtnWithdrawToggle_Click(object sender, RoutedEventArgs e)
    {
        // Panel togglen
        if (PanelWithdraw.Visibility == Visibility.Visible)
        {
            // A second click on the toggle just closes the open panel, without a licence check.
            PanelWithdraw.Visibility = Visibility.Collapsed;
            return;
        }

        // The panel opens only with the AbsenceWithdrawal feature enabled.
        if (!LicenseService.Instance.IsFeatureEnabled(Feature.AbsenceWithdrawal))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("TSet_Lic_WithdrawalTitle"),
                LocalizationManager.T("TSet_Lic_WithdrawalBody"), LicenseEdition.Verein);
            return;
        }

        // Nur nicht-zurückgezogene Spieler anzeigen
        _activePlayers = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _t.Id && !tp.IsWithdrawn)
            .OrderBy(tp => tp.StartingRank)
            .ToList();

        // The list shows plain strings such as "3. name" in the same order as _activePlayers, so
        // index i on screen is _activePlayers[i].
        LstWithdraw.ItemsSource = _activePlayers.Select(tp => $"{tp.StartingRank}. {tp.Player.FullName}").ToList();
        // Clears the selection, so confirming without a pick shows the select-player warning.
        LstWithdraw.SelectedIndex = -1;
        PanelWithdraw.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Closes the withdraw panel without changing anything.
    /// </summary>
    private void BtnWithdrawCancel_Click(object sender, RoutedEventArgs e)
    {
        PanelWithdraw.Visibility = Visibility.Collapsed;
    }

    private void BtnWithdrawConfirm_Click(object sender, RoutedEventArgs e)
    {
        // The licence is checked again, because the panel may have been opened before the licence
        // state changed.
        if (!LicenseService.Instance.IsFeatureEnabled(Feature.AbsenceWithdrawal))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("TSet_Lic_WithdrawalTitle"),
                LocalizationManager.T("TSet_Lic_WithdrawalBody"), LicenseEdition.Verein);
            return;
        }

        // The index must lie inside the list loaded on opening. -1, meaning no selection, is
        // rejected.
        if (LstWithdraw.SelectedIndex < 0 || LstWithdraw.SelectedIndex >= _activePlayers.Count)
        { AppDialog.Warn(LocalizationManager.T("TSet_Warn_SelectPlayer"), LocalizationManager.T("TSet_Warn_SelectPlayerTitle")); return; }

        var tp = _activePlayers[LstWithdraw.SelectedIndex];
        bool confirm = AppDialog.Confirm(
            string.Format(LocalizationManager.T("TSet_Confirm_WithdrawBody"), tp.Player.FullName),
            LocalizationManager.T("TSet_Confirm_WithdrawTitle"));
        if (!confirm) return;

        try
        {
            // Zurückgezogene Spieler behalten alle bisherigen Ergebnisse und nehmen
            // nur an weiteren Runden nicht mehr teil — daher keine Neuberechnung hier.
            tp.IsWithdrawn = true;
            // A withdrawn player is no longer counted as absent, and only this flag change is
            // saved.
            tp.IsAbsent    = false;
            _db.SaveChanges();
            // On success the panel closes. On an exception it stays open with the error shown.
            AppDialog.Info(string.Format(LocalizationManager.T("TSet_Info_Withdrawn"), tp.Player.FullName), LocalizationManager.T("Common_Done"));
            PanelWithdraw.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        { AppDialog.Error(string.Format(LocalizationManager.T("TSet_Error_Generic"), ex.Message)); }
    }

    // ── Rundenkorrektur ───────────────────────────────────────────────────────

    private void BtnRoundCorrection_Click(object sender, RoutedEventArgs e)
    {
        // With no round started there is nothing to correct, so only a notice is shown.
        if (_t.CurrentRound == 0)
        {
            AppDialog.Info(LocalizationManager.T("TSet_Info_NoRounds"), LocalizationManager.T("Dialog_Warning"));
            return;
        }

        Window? parentWin = Window.GetWindow(this);
        // The correction dialog works on the same context and is modal, owned by this page's
        // window.
        var win = new RoundCorrectionWindow(_db) { Owner = parentWin };
        win.ShowDialog();
    }

    /// <summary>
    /// Löscht alle vorhandenen Paarungen und Runden + setzt Spielerstände auf 0 zurück.
    /// Wird beim Moduswechsel und beim Turnier-Reset verwendet.
    /// </summary>
    private void WipeTournamentResults()
    {
        // Selects pairings through their round's tournament id and removes them before the rounds
        // they belong to.
        var pairings = _db.Pairings
            .Where(p => _db.Rounds.Any(r => r.Id == p.RoundId && r.TournamentId == _t.Id))
            .ToList();
        _db.Pairings.RemoveRange(pairings);

        // Removes every round of this tournament.
        var rounds = _db.Rounds.Where(r => r.TournamentId == _t.Id).ToList();
        _db.Rounds.RemoveRange(rounds);

        // Mannschaft: Match-Records entfernen
        var mrs = _db.TeamMatchRecords.Where(m => m.TournamentId == _t.Id).ToList();
        // Team match records of this tournament are removed for individual and team tournaments
        // alike.
        _db.TeamMatchRecords.RemoveRange(mrs);

        // Every tracked statistic, history string and status flag goes back to its starting value.
        // This includes withdrawn and absent flags, so withdrawn players take part again.
        foreach (var tp in _db.TournamentPlayers.Where(tp => tp.TournamentId == _t.Id))
        {
            tp.Points               = 0;
            tp.ColorHistory         = "";
            tp.OpponentHistory      = "";
            tp.BuchholzFull         = 0;
            tp.BuchholzCut1         = 0;
            tp.BuchholzCut2         = 0;
            tp.SonnebornBerger      = 0;
            tp.Wins                 = 0;
            tp.DirectEncounterScore = 0;
            tp.ReceivedBye          = false;
            tp.FloatStatus          = 0;
            tp.IsAbsent             = false;
            tp.IsWithdrawn          = false;
        }

        // Team points, elimination state and bracket position are cleared, so a knockout draw
        // starts fresh.
        foreach (var team in _db.Teams.Where(t => t.TournamentId == _t.Id))
        {
            team.MatchPoints   = 0;
            team.BoardPoints   = 0;
            team.BerlinerPoints= 0;
            team.IsEliminated  = false;
            team.EliminatedInRound = null;
            team.BracketPosition   = null;
        }

        // CurrentRound 0 is what later checks read as "before round 1", which unlocks bracket,
        // scoring mode and colour scheme.
        _t.CurrentRound = 0;
        _t.IsFinished   = false;
        // Kein SaveChanges hier — die Aufrufer speichern anschließend selbst.
    }

    // ── Reset ─────────────────────────────────────────────────────────────────

    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation names whether a team or an individual tournament is being reset,
        // together with its name.
        string kind = _t.IsTeamTournament
            ? LocalizationManager.T("TSet_Reset_ScopeTeam")
            : LocalizationManager.T("TSet_Reset_ScopeIndividual");

        bool confirm = AppDialog.Confirm(
            string.Format(LocalizationManager.T("TSet_Confirm_ResetBody"), kind, _t.Name),
            LocalizationManager.T("TSet_Confirm_ResetTitle"));
        if (!confirm) return;

        try
        {
            // Wipe and save run in one try block, so a failed save shows the generic error instead
            // of navigating.
            WipeTournamentResults();
            _db.SaveChanges();
            TxtModeWarning.Visibility = Visibility.Collapsed;

            // Nach Reset zum Dashboard navigieren
            if (Window.GetWindow(this) is MainWindow mw)
            {
                mw.RefreshTournamentHeader();
                // Goes to the dashboard once the header has been refreshed with the reset round
                // state.
                mw.NavigateToDashboard();
            }

            AppDialog.Info(LocalizationManager.T("TSet_Info_Reset"), LocalizationManager.T("Common_Done"));
        }
        catch (Exception ex)
        { AppDialog.Error(string.Format(LocalizationManager.T("TSet_Error_Generic"), ex.Message)); }
    }

    // ── Mannschaft: Einstellungen ─────────────────────────────────────────────

    private TournamentMode _currentTeamMode;

    /// <summary>
    /// Opens the rules view at the "Dutch" entry in the main window, if the page sits in one.
    /// </summary>
    private void BtnHelpSeeding_Click(object sender, RoutedEventArgs e)
    {
        (System.Windows.Window.GetWindow(this) as MainWindow)?.NavigateToFideRules("Dutch");
    }

    /// <summary>
    /// Team counterpart of ModeTile_Click. It updates only the pending team mode, with the same
    /// licence check and confirmation.
    /// </summary>
    private void TeamModeTile_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.Border b) return;
        TournamentMode newMode = b.Tag?.ToString() switch
        {
            "swiss" => TournamentMode.Swiss,
            "rr"    => TournamentMode.RoundRobin,
            "ko"    => TournamentMode.Knockout,
            _       => _currentTeamMode
        };
        // An unknown tag resolves to the current pending mode and ends here without effect.
        if (newMode == _currentTeamMode) return;

        if (newMode == TournamentMode.Knockout &&
            !LicenseService.Instance.IsFeatureEnabled(Feature.Knockout))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("TSet_Lic_KnockoutTitle"),
                LocalizationManager.T("TSet_Lic_KnockoutBody"), LicenseEdition.Verein);
            SelectTeamModeTile(_currentTeamMode);
            return;
        }

        if (!AppDialog.Confirm(
            LocalizationManager.T("TSet_Confirm_TeamModeSwitchBody"),
            LocalizationManager.T("TSet_Confirm_ModeSwitchTitle")))
        {
            SelectTeamModeTile(_currentTeamMode);
            return;
        }

        // No database write here. BtnSaveTeamSettings compares this value with _t.Mode and wipes
        // on a difference.
        _currentTeamMode = newMode;
        SelectTeamModeTile(_currentTeamMode);
    }

    /// <summary>
    /// Highlights the team tile and shows the blocks that belong to the mode.
    /// </summary>
    private void SelectTeamModeTile(TournamentMode mode)
    {
        var accentBrush = TryFindResource("SfAccentBrush") as System.Windows.Media.Brush
                          ?? System.Windows.Media.Brushes.Goldenrod;
        var borderBrush = TryFindResource("SfBorderBrush") as System.Windows.Media.Brush
                          ?? System.Windows.Media.Brushes.Gray;

        TeamModeTileSwiss.BorderBrush = mode == TournamentMode.Swiss      ? accentBrush : borderBrush;
        TeamModeTileRR.BorderBrush    = mode == TournamentMode.RoundRobin ? accentBrush : borderBrush;
        TeamModeTileKO.BorderBrush    = mode == TournamentMode.Knockout   ? accentBrush : borderBrush;

        // Round-robin shows an info block instead of the round-count box.
        bool isRR = mode == TournamentMode.RoundRobin;
        BorderTeamRounds.Visibility    = isRR ? Visibility.Collapsed : Visibility.Visible;
        BorderTeamRoundsInfo.Visibility= isRR ? Visibility.Visible   : Visibility.Collapsed;

        bool isKo = mode == TournamentMode.Knockout;
        // Bye scoring shows only in Swiss mode. The knockout blocks replace the scoring-mode
        // block.
        BorderTeamByeScoring.Visibility= (isRR || isKo) ? Visibility.Collapsed : Visibility.Visible;
        BorderTeamKoSettings.Visibility= isKo ? Visibility.Visible : Visibility.Collapsed;
        BorderTeamKoTieBreak.Visibility= isKo ? Visibility.Visible : Visibility.Collapsed;
        BorderTeamScoringMode.Visibility = isKo ? Visibility.Collapsed : Visibility.Visible;
        // Knockout hides both round blocks, overriding the round-robin settings made above.
        if (isKo) { BorderTeamRounds.Visibility = Visibility.Collapsed; BorderTeamRoundsInfo.Visibility = Visibility.Collapsed; }
    }

    private void BtnSaveTeamSettings_Click(object sender, RoutedEventArgs e)
    {
        // An empty box stores 4 boards. The board count is saved regardless of rounds played.
        _t.TeamBoardCount = (int)(NumTeamBoardCount.Value ?? 4);

        // A changed team mode clears all results before the new mode is written, which resets
        // CurrentRound to 0.
        if (_currentTeamMode != _t.Mode)
            WipeTournamentResults();
        _t.Mode           = _currentTeamMode;
        // Round-robin is stored both as Mode and in the TeamIsRoundRobin flag that LoadAllSettings
        // reads.
        _t.TeamIsRoundRobin = _currentTeamMode == TournamentMode.RoundRobin;

        // Knockout options are applied only before round 1. After a mode-change wipe that is
        // always the case.
        if (_currentTeamMode == TournamentMode.Knockout && _t.CurrentRound == 0)
        {
            // Bracket size — applied only before round 1
            if (CmbTeamKoBracket.SelectedItem is ComboBoxItem bsItem &&
                int.TryParse(bsItem.Tag?.ToString(), out int bs))
                _t.BracketSize = bs;
            _t.ThirdPlaceMatch = ChkTeamKoThirdPlace.IsChecked == true;

            if (CmbTeamKoTieBreakMode.SelectedItem is ComboBoxItem tbmItem &&
                Enum.TryParse<TeamKoTieBreakMode>(tbmItem.Tag?.ToString(), out var tbm))
                _t.TeamKoTieBreakMode = tbm;
        }

        // Scoring-Modus + Farbverteilung: nur vor Runde 1 wählbar.
        if (_t.CurrentRound == 0)
        {
            // The Berliner Wertung radio selects that mode, and anything else stores match points.
            // The colour radios are checked Fide first, then Away, with Home as the fallback.
            _t.TeamScoringMode = RbTeamScoringBW.IsChecked  == true ? TeamScoringMode.BerlinerWertung  : TeamScoringMode.MatchPoints;
            _t.TeamColorScheme = RbTeamColorFide.IsChecked  == true ? TeamColorScheme.AlternatePerRound
                                  : RbTeamColorAway.IsChecked == true ? TeamColorScheme.AwayWhiteOnBoard1
                                  : TeamColorScheme.HomeWhiteOnBoard1;
        }

        // A tiebreaker is replaced only when the selected Tag parses as a TeamTiebreaker.
        // Otherwise the stored one stays.
        if (CmbTeamTb1.SelectedItem is ComboBoxItem p1 &&
            Enum.TryParse<TeamTiebreaker>(p1.Tag?.ToString(), out var t1))
            _t.TeamTiebreaker1 = t1;
        if (CmbTeamTb2.SelectedItem is ComboBoxItem p2 &&
            Enum.TryParse<TeamTiebreaker>(p2.Tag?.ToString(), out var t2))
            _t.TeamTiebreaker2 = t2;

        // The same order as the individual seeding radios: Random, Manual, Serpentine, otherwise
        // Dutch.
        _t.PairingMethod =
            RbTeamSeedRandom.IsChecked     == true ? PairingMethod.Random
          : RbTeamSeedManual.IsChecked     == true ? PairingMethod.Manual
          : RbTeamSeedSerpentine.IsChecked == true ? PairingMethod.Serpentine
          : PairingMethod.Dutch;

        // Swiss and knockout store a round count and bye value. The count must not drop below
        // rounds already played.
        if (!_t.TeamIsRoundRobin)
        {
            int rounds = (int)(NumTeamRounds.Value ?? 7);
            if (rounds < _t.CurrentRound)
                { AppDialog.Warn(string.Format(LocalizationManager.T("TSet_Warn_RoundsTooLow"), _t.CurrentRound), LocalizationManager.T("TSet_Warn_InvalidTitle")); return; }
            _t.TotalRounds = rounds;
            _t.ByeValue    = RbTeamByeDraw.IsChecked == true ? 0.5 : 1.0;
        }
        else if (_t.CurrentRound == 0)
        {
            // Round-robin stores 0 total rounds, and only before round 1.
            _t.TotalRounds = 0;
        }

        _db.SaveChanges();

        if (Window.GetWindow(this) is MainWindow mw)
            mw.RefreshTournamentHeader();

        AppDialog.Info(LocalizationManager.T("TSet_Saved_TeamSettings"), LocalizationManager.T("Common_Saved"));
    }

    /// <summary>
    /// One row in the sync device list. Info is the controller's client object and is passed back
    /// for rename, role change and removal.
    /// </summary>
    public sealed class SyncClientRow
    {
        public required Pribeno.Sync.Host.ConnectedClientInfo Info { get; init; }
        /// <summary>
        /// The index of the role combo: 0 for Display, 1 for any other role.
        /// </summary>
        public int RoleIndex { get; set; }
        public string Name { get; set; } = "";
        public string IpAndStatus { get; set; } = "";
    }
}
