using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;
using Pribeno.Core.Licensing;
using Pribeno.Data;
using Pribeno.WPF.Services;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Views;

public partial class PlayersPage : UserControl
{
    // Add-Mode: wechselt das Picker-Panel zwischen Datenbank-Liste und Eingabemaske
    private enum AddMode { Database, Manual }

    private readonly AppDbContext _db;
    private readonly Tournament _tournament;
    private readonly TournamentPlayerService _gate;     // Lizenz/Privileg-Gate (Task 2)
    private AppDbContext? _acDb;   // AutoComplete player database
    private ObservableCollection<PlayerRow> _rows = new();
    private List<Player> _quickAddSuggestions = new();
    private AddMode _addMode = AddMode.Database;
    private List<PlayerDbRow> _pickerRows = new(); // Add-Mode: DB-Zeilen für Multi-Select

    public PlayersPage(AppDbContext db)
    {
        InitializeComponent();
        _db = db;
        _tournament = db.Tournaments.First();
        _gate = new TournamentPlayerService(_db);
        LoadPlayers();
        try { _acDb = DatabaseFactory.OpenPlayerDatabase(); } catch { }
    }

    private void LoadPlayers(string? filter = null)
    {
        var query = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _tournament.Id)
            .AsEnumerable();

        if (!string.IsNullOrWhiteSpace(filter))
        {
            var f = filter.ToLower();
            query = query.Where(tp =>
                tp.Player.LastName.ToLower().Contains(f) ||
                tp.Player.FirstName.ToLower().Contains(f) ||
                (tp.Player.Club ?? "").ToLower().Contains(f));
        }

        _rows = new ObservableCollection<PlayerRow>(
            query.OrderBy(tp => tp.StartingRank)
                 .Select(tp => new PlayerRow(tp, _db)));
        PlayerGrid.ItemsSource = _rows;
        TxtStatusBar.Text = string.Format(LocalizationManager.T("Pl_Status_PlayersInTournamentFmt"), _rows.Count);
        UpdateBracketBanner();
    }

    private void UpdateBracketBanner()
    {
        if (_tournament.Mode != TournamentMode.Knockout)
        {
            BannerBracket.Visibility = Visibility.Collapsed;
            return;
        }

        int playerCount = _rows.Count;
        int bracketNeeded = NextPowerOf2(Math.Max(playerCount, 1));
        int byes = bracketNeeded - playerCount;

        string byeText = byes switch
        {
            0 => LocalizationManager.T("Pl_Bracket_NoBye"),
            1 => LocalizationManager.T("Pl_Bracket_OneBye"),
            _ => string.Format(LocalizationManager.T("Pl_Bracket_ByesFmt"), byes),
        };

        TxtBracketBanner.Text = string.Format(LocalizationManager.T("Pl_Bracket_BannerFmt"), playerCount, bracketNeeded, byeText);

        if (_tournament.BracketSize > 0 && playerCount > _tournament.BracketSize)
            TxtBracketBanner.Text += string.Format(LocalizationManager.T("Pl_Bracket_ExceedsFmt"), _tournament.BracketSize);

        BannerBracket.Visibility = Visibility.Visible;
    }

    private static int NextPowerOf2(int n)
    {
        int p = 4;
        while (p < n) p <<= 1;
        return p;
    }

    // ── Add-Button (zeigt Panel, wählt Modus) ─────────────
    // Toggle-Verhalten: Klick schließt das Panel, falls schon dieser Modus aktiv ist.

    /// <summary>Task 2: zeigt die Ursache einer verweigerten Lizenz-Entscheidung verständlich an.</summary>
    private void ShowGate(AddGateResult gate)
    {
        if (gate.ErrorKey == "LIMIT_EXCEEDED")
            LicenseUpgradePrompt.Show(LocalizationManager.T("Pl_Lic_Over8Title"), gate.UserMessage ?? "", LicenseEdition.Verein);
        else
            AppDialog.Info(gate.UserMessage ?? LocalizationManager.T("Pl_Gate_ActionNotPossible"),
                           LocalizationManager.T("Pl_Gate_ReadOnlyTitle"));
    }

    private void BtnDatabaseAdd_Click(object sender, RoutedEventArgs e)
    {
        if (SidePanelAnimator.IsOpen(PickerPanel) && _addMode == AddMode.Database)
        {
            SidePanelAnimator.SlideOut(PickerPanel);
            return;
        }
        SetAddMode(AddMode.Database);
        if (!SidePanelAnimator.IsOpen(PickerPanel)) SidePanelAnimator.SlideIn(PickerPanel);
    }

    private void BtnAddPlayer_Click(object sender, RoutedEventArgs e)
    {
        // Manual Add: same License/Paywall gate as every other entry point.
        if (SidePanelAnimator.IsOpen(PickerPanel) && _addMode == AddMode.Manual)
        {
            SidePanelAnimator.SlideOut(PickerPanel);
            return;
        }
        var gate = _gate.CheckCanAdd(_tournament.Id, 1);
        if (!gate.Allowed) { ShowGate(gate); return; }
        SetAddMode(AddMode.Manual);
        if (!SidePanelAnimator.IsOpen(PickerPanel)) SidePanelAnimator.SlideIn(PickerPanel);
    }

    private void SetAddMode(AddMode mode)
    {
        _addMode = mode;
        bool isDb = mode == AddMode.Database;
        ViewDatabase.Visibility = isDb ? Visibility.Visible : Visibility.Collapsed;
        ViewManual.Visibility   = isDb ? Visibility.Collapsed : Visibility.Visible;
        TxtPickerTitle.Text    = isDb ? LocalizationManager.T("Pl_Picker_Title") : LocalizationManager.T("Pl_Add_TitleManual");
        TxtPickerSubtitle.Text = isDb ? LocalizationManager.T("Pl_Picker_Subtitle") : LocalizationManager.T("Pl_Add_SubtitleManual");

        if (isDb)
        {
            TxtPickerFilter.Text = "";
            TxtPickerStatus.Text = "";
            LoadPickerPlayers();
        }
        else
        {
            ResetManualForm();
            Dispatcher.BeginInvoke(new Action(() => TxtManualLastName.Focus()),
                System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void BtnPickerClose_Click(object sender, RoutedEventArgs e)
    {
        SidePanelAnimator.SlideOut(PickerPanel);
        LoadPlayers();
    }

    // ── Manual-Add-Formular ───────────────────────────────

    private void ResetManualForm()
    {
        TxtManualLastName.Text = "";
        TxtManualFirstName.Text = "";
        NumManualDwz.Value = null;
        NumManualElo.Value = null;
        NumManualBirthYear.Value = null;
        TxtManualClub.Text = "";
        TxtManualFideId.Text = "";
        CmbManualTitle.SelectedIndex = 0;
        TxtManualStatus.Text = "";
    }

    private void BtnManualSave_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtManualLastName.Text))
        {
            TxtManualStatus.Text = LocalizationManager.T("PEW_LastNameRequired");
            TxtManualLastName.Focus();
            return;
        }

        // Defense in Depth (Task 2): licence/paywall check before inserting
        var gate = _gate.CheckCanAdd(_tournament.Id, 1);
        if (!gate.Allowed) { ShowGate(gate); return; }

        try
        {
            var tag = (CmbManualTitle.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
            int? dwz  = NumManualDwz.Value is > 0 ? (int)NumManualDwz.Value.Value : null;
            int? elo  = NumManualElo.Value is > 0 ? (int)NumManualElo.Value.Value : null;
            int? year = NumManualBirthYear.Value is > 0 ? (int)NumManualBirthYear.Value.Value : null;
            var firstName = TxtManualFirstName.Text.Trim();
            var lastName  = TxtManualLastName.Text.Trim();
            var club      = TxtManualClub.Text.Trim();

            // Wiederverwenden, falls ein Spieler mit gleichem Namen + Verein schon existiert
            var existing = _db.Players.FirstOrDefault(p =>
                p.FirstName == firstName && p.LastName == lastName &&
                (p.Club ?? "") == (club ?? ""));

            Player player;
            if (existing != null)
            {
                // Schon im Turnier? Dann nichts tun.
                bool alreadyIn = _db.TournamentPlayers
                    .Any(tp => tp.TournamentId == _tournament.Id && tp.PlayerId == existing.Id);
                if (alreadyIn)
                {
                    TxtManualStatus.Text = string.Format(LocalizationManager.T("Pl_Picker_AlreadyIn"), existing.FullName);
                    return;
                }

                // Bestehende Stammdaten mit den eingetragenen Werten aktualisieren
                existing.DwzRating  = dwz;
                existing.FideRating = elo;
                existing.FideId     = TxtManualFideId.Text.Trim();
                existing.BirthYear  = year;
                existing.Title      = !string.IsNullOrEmpty(tag) ? tag : null;
                player = existing;
            }
            else
            {
                player = new Player
                {
                    LastName  = lastName,
                    FirstName = firstName,
                    DwzRating = dwz,
                    FideRating = elo,
                    Club       = club,
                    FideId     = TxtManualFideId.Text.Trim(),
                    BirthYear  = year,
                    Title      = !string.IsNullOrEmpty(tag) ? tag : null
                };
                _db.Players.Add(player);
            }

            int nextRank = (_db.TournamentPlayers
                .Where(tp => tp.TournamentId == _tournament.Id)
                .Max(tp => (int?)tp.StartingRank) ?? 0) + 1;
            int? usedRating = _tournament.RatingSystem == RatingSystem.Fide ? elo : dwz;

            _db.TournamentPlayers.Add(new TournamentPlayer
            {
                TournamentId = _tournament.Id,
                Player       = player,
                StartingRank = nextRank,
                RatingAtStart = usedRating
            });
            _db.SaveChanges();

            TxtManualStatus.Text = string.Format(LocalizationManager.T("Pl_Add_AddedFmt"), player.FullName, nextRank);
            LoadPlayers(TxtSearch.Text);   // Suchfilter respektieren

            // Feld für nächste Eingabe zurücksetzen
            ResetManualForm();
            TxtManualLastName.Focus();
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Pl_Err_Add"), ex.Message));
        }
    }

    // ── Add-Mode functions ───────────────────────────────

    private void TxtPickerFilter_TextChanged(object sender, TextChangedEventArgs e)
        => LoadPickerPlayers(TxtPickerFilter.Text);

    private void LoadPickerPlayers(string? filter = null)
    {
        if (_acDb == null)
        {
            TxtPickerStatus.Text = LocalizationManager.T("Pl_Picker_DbUnavailable");
            return;
        }

        var query = _acDb.Players.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(filter))
        {
            var f = filter.ToLower();
            query = query.Where(p =>
                p.LastName.ToLower().Contains(f) ||
                p.FirstName.ToLower().Contains(f) ||
                (p.Club ?? "").ToLower().Contains(f));
        }

        _pickerRows = query
            .OrderBy(p => p.LastName)
            .ThenBy(p => p.FirstName)
            .Take(400)
            .Select(p => new PlayerDbRow(p))
            .ToList();

        PickerGrid.ItemsSource = new ObservableCollection<PlayerDbRow>(_pickerRows);
        UpdatePickerButton();
    }

    private void PickerChkSelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox chk) return;
        bool check = chk.IsChecked == true;
        foreach (var row in _pickerRows) row.IsSelected = check;
        UpdatePickerButton();
    }

    private void PickerPlayerCheckbox_Click(object sender, RoutedEventArgs e) => UpdatePickerButton();

    private void UpdatePickerButton()
    {
        int n = _pickerRows.Count(r => r.IsSelected);
        BtnPickerAdd.IsEnabled = n > 0;
        BtnPickerAdd.Content = n > 1 ? string.Format(LocalizationManager.T("Pl_Picker_AddCountFmt"), n) : LocalizationManager.T("Pl_Picker_Add");
    }

    private void BtnPickerAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_acDb == null) return;
        var toAdd = _pickerRows.Where(r => r.IsSelected).ToList();
        if (toAdd.Count == 0) return;

        // Defense in Depth (Task 2): check once for the whole selection before committing
        var gate = _gate.CheckCanAdd(_tournament.Id, toAdd.Count);
        if (!gate.Allowed) { ShowGate(gate); return; }
        int added = 0;
        foreach (var row in toAdd)
        {
            var source = _acDb.Players.Find(row.PlayerId);
            if (source != null && AddPlayerFromGlobalDb(source)) added++;
        }

        foreach (var row in _pickerRows) row.IsSelected = false;
        UpdatePickerButton();

        TxtPickerStatus.Text = toAdd.Count == 1
            ? (added == 1 ? string.Format(LocalizationManager.T("Pl_Picker_AddedOne"), toAdd[0].FullName) : string.Format(LocalizationManager.T("Pl_Picker_AlreadyIn"), toAdd[0].FullName))
            : string.Format(LocalizationManager.T("Pl_Picker_AddedMany"), added, toAdd.Count);

        LoadPlayers();
    }

    private bool AddPlayerFromGlobalDb(Player globalPlayer)
    {
        try
        {
            // Re-prüfen, weil sich der Count zwischen UI-Check und Schreiben ändern kann.
            if (!_gate.CheckCanAdd(_tournament.Id, 1).Allowed) return false;

            var alreadyInTournament = _db.TournamentPlayers
                .Any(tp => tp.TournamentId == _tournament.Id &&
                    (globalPlayer.DwzId != null
                        ? tp.Player.DwzId == globalPlayer.DwzId
                        : tp.Player.LastName == globalPlayer.LastName &&
                          tp.Player.FirstName == globalPlayer.FirstName));

            if (alreadyInTournament) return false;

            var player = globalPlayer.DwzId != null
                ? _db.Players.FirstOrDefault(p => p.DwzId == globalPlayer.DwzId)
                : null;

            if (player == null)
            {
                player = new Player
                {
                    FirstName = globalPlayer.FirstName,
                    LastName = globalPlayer.LastName,
                    DwzRating = globalPlayer.DwzRating,
                    FideRating = globalPlayer.FideRating,
                    FideId = globalPlayer.FideId,
                    DwzId = globalPlayer.DwzId,
                    Club = globalPlayer.Club,
                    Title = globalPlayer.Title,
                    BirthYear = globalPlayer.BirthYear
                };
                _db.Players.Add(player);
                _db.SaveChanges();
            }

            var nextRank = (_db.TournamentPlayers
                .Where(tp => tp.TournamentId == _tournament.Id)
                .Max(tp => (int?)tp.StartingRank) ?? 0) + 1;

            var rating = _tournament.RatingSystem == RatingSystem.Fide ?
                globalPlayer.FideRating : globalPlayer.DwzRating;

            _db.TournamentPlayers.Add(new TournamentPlayer
            {
                TournamentId = _tournament.Id,
                PlayerId = player.Id,
                StartingRank = nextRank,
                RatingAtStart = rating
            });
            _db.SaveChanges();

            return true;
        }
        catch (Exception ex)
        {
            foreach (var entry in _db.ChangeTracker.Entries().Where(en => en.State == EntityState.Added).ToList())
                entry.State = EntityState.Detached;
            AppDialog.Error(string.Format(LocalizationManager.T("Pl_Err_Add"), ex.Message));
            return false;
        }
    }

    private void BtnRemovePlayers_Click(object sender, RoutedEventArgs e)
    {
        var selected = PlayerGrid.SelectedItems.OfType<PlayerRow>().ToList();
        if (selected.Count == 0)
        {
            TxtStatusBar.Text = LocalizationManager.T("Pl_NoSelection");
            return;
        }
        // Players with games can't be removed — split them off and
        // explain, instead of an all-or-nothing refusal.
        var locked = SplitOffPlayersWithGames(selected);
        if (locked.Count > 0 && !WithdrawInsteadOfRemove(locked))
            return; // the withdraw step was declined or failed — leave everything as it was
        if (selected.Count == 0) { LoadPlayers(TxtSearch.Text); return; } // nothing left to remove

        var names = string.Join(", ", selected.Select(r => r.Player.FullName));
        if (!AppDialog.Confirm(string.Format(LocalizationManager.T("Pl_Remove_ConfirmFmt"), selected.Count, names), LocalizationManager.T("Pl_Remove_Title")))
        {
            if (locked.Count > 0)
                LoadPlayers(TxtSearch.Text);
            return;
        }

        try
        {
            var playerIds = new List<int>();
            foreach (var row in selected)
            {
                var tp = _db.TournamentPlayers.Find(row.Id);
                if (tp != null)
                {
                    playerIds.Add(tp.PlayerId);
                    _db.TournamentPlayers.Remove(tp);
                }
            }
            _db.SaveChanges();

            // Spieler löschen, die in keinem Turnier mehr vorkommen
            foreach (var pid in playerIds.Distinct())
            {
                var remaining = _db.TournamentPlayers.Any(tp => tp.PlayerId == pid);
                if (!remaining)
                {
                    var p = _db.Players.Find(pid);
                    if (p != null) _db.Players.Remove(p);
                }
            }
            _db.SaveChanges();

            TxtStatusBar.Text = string.Format(LocalizationManager.T("Pl_Status_RemovedFmt"), selected.Count);
            LoadPlayers(TxtSearch.Text);
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Pl_Err_Remove"), ex.Message));
        }
    }

    /// <summary>
    /// Partition the selection by games played — removing a player with a game
    /// would delete their result rows. Returns the locked subset; the removable
    /// remainder is left in `selected` so its own success message still fires.
    /// </summary>
    private List<PlayerRow> SplitOffPlayersWithGames(List<PlayerRow> selected)
    {
        var paired = _gate.GetPlayerIdsWithGames(_tournament.Id, selected.Select(r => r.Id).ToList());
        var locked = selected.Where(r => paired.Contains(r.Id)).ToList();
        selected.RemoveAll(r => paired.Contains(r.Id));
        return locked;
    }

    /// <summary>
    /// Withdraw instead of remove for the games-locked players. Withdrawal keeps
    /// the games, and it's a licensed feature, so the upsell travels with it.
    /// Returns false when the user declined to withdraw or saving failed.
    /// </summary>
    private bool WithdrawInsteadOfRemove(List<PlayerRow> locked)
    {
        var names = string.Join(", ", locked.Select(r => r.Player.FullName));

        var players = locked.Select(r => _db.TournamentPlayers.Find(r.Id))
            .Where(tp => tp != null && !tp!.IsWithdrawn).ToList();

        if (players.Count == 0)
        {
            // Already withdrawn. Tell them, don't prompt.
            AppDialog.Info(string.Format(LocalizationManager.T("Pl_Remove_LockedWithdrawnFmt"), names), LocalizationManager.T("Pl_Remove_LockedTitle"));
            return true;
        }

        if (!LicenseService.Instance.IsFeatureEnabled(Feature.AbsenceWithdrawal))
        {
            // Withdrawal is not licensed — be explicit that removal is impossible.
            AppDialog.Warn(string.Format(LocalizationManager.T("Pl_Remove_LockedFmt"), names), LocalizationManager.T("Pl_Remove_LockedTitle"));
            LicenseUpgradePrompt.Show(LocalizationManager.T("TSet_Lic_WithdrawalTitle"),
                LocalizationManager.T("TSet_Lic_WithdrawalBody"), LicenseEdition.Verein);
            return true;
        }

        if (!AppDialog.Confirm(
            string.Format(LocalizationManager.T("Pl_Remove_WithdrawInsteadFmt"), names), LocalizationManager.T("Pl_Remove_LockedTitle")))
            return false;

        try
        {
            foreach (var tp in players)
            {
                tp!.IsWithdrawn = true;
                tp.IsAbsent = false; // withdrawal itself isn't a no-show
            }
            _db.SaveChanges();
            TxtStatusBar.Text = string.Format(LocalizationManager.T("Pl_Withdraw_DoneFmt"), players.Count);
            return true;
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Pl_Err_Remove"), ex.Message));
            return false;
        }
    }

    private void ChkSelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox chk)
        {
            if (chk.IsChecked == true)
                PlayerGrid.SelectAll();
            else
                PlayerGrid.UnselectAll();
        }
    }

    // Klick auf Spielername → Schachbund-Gesamtübersicht öffnen
    private void PlayerName_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Documents.Hyperlink link &&
            link.DataContext is PlayerRow row &&
            row.Player.DwzId != null)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = $"https://www.schachbund.de/spieler/{row.Player.DwzId}.html",
                UseShellExecute = true
            });
        }
    }

    // Klick auf Vereinsname → Verein im DSB-Portal suchen
    private void ClubName_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Documents.Hyperlink link &&
            link.DataContext is PlayerRow row &&
            !string.IsNullOrEmpty(row.Player.Club))
        {
            var searchUrl = $"https://www.schachbund.de/verein.html?search={Uri.EscapeDataString(row.Player.Club)}";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = searchUrl,
                UseShellExecute = true
            });
        }
    }

    // Toggled beim Klick auf die Bezahlt-Box; speichert sofort.
    private void PaidCheckbox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.CheckBox chk) return;
        if (chk.DataContext is not PlayerRow row) return;
        try
        {
            var tp = _db.TournamentPlayers.Find(row.Id);
            if (tp == null) return;
            tp.HasPaid = chk.IsChecked == true;
            _db.SaveChanges();
            TxtStatusBar.Text = tp.HasPaid
                ? string.Format(LocalizationManager.T("Pl_Paid_Yes"), row.Player.FullName)
                : string.Format(LocalizationManager.T("Pl_Paid_No"), row.Player.FullName);
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("TSet_Error_Generic"), ex.Message));
        }
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        => LoadPlayers(TxtSearch.Text);

    // ── Quick-Add (Autocomplete) ───────────────────────────

    private void TxtQuickAdd_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_acDb == null) { PopupQuickAdd.IsOpen = false; return; }
        var text = TxtQuickAdd.Text.Trim();
        if (text.Length < 2) { PopupQuickAdd.IsOpen = false; return; }

        _quickAddSuggestions = _acDb.Players
            .AsEnumerable()
            .Where(p => p.LastName.StartsWith(text, StringComparison.OrdinalIgnoreCase) ||
                        p.FirstName.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.LastName.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(p => p.LastName)
            .ThenBy(p => p.FirstName)
            .Take(12)
            .ToList();

        if (_quickAddSuggestions.Count == 0) { PopupQuickAdd.IsOpen = false; return; }

        QuickAddList.ItemsSource = _quickAddSuggestions
            .Select(p =>
            {
                var name = string.IsNullOrEmpty(p.FirstName) ? p.LastName : $"{p.LastName}, {p.FirstName}";
                return p.DwzRating.HasValue ? $"{name}  ({p.DwzRating})" : name;
            })
            .ToList();
        QuickAddList.SelectedIndex = 0;
        PopupQuickAdd.IsOpen = true;
    }

    private void TxtQuickAdd_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape bricht die Schnelleingabe ab
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            PopupQuickAdd.IsOpen = false;
            TxtQuickAdd.Clear();
            e.Handled = true;
            return;
        }
        if (!PopupQuickAdd.IsOpen) return;
        switch (e.Key)
        {
            case System.Windows.Input.Key.Tab:
            case System.Windows.Input.Key.Enter:
                int idx = QuickAddList.SelectedIndex >= 0 ? QuickAddList.SelectedIndex : 0;
                QuickAddCommit(_quickAddSuggestions.Count > 0 ? _quickAddSuggestions[idx] : null, TxtQuickAdd.Text.Trim());
                e.Handled = true;
                break;
            case System.Windows.Input.Key.Down:
                QuickAddList.Focus();
                QuickAddList.SelectedIndex = 0;
                (QuickAddList.ItemContainerGenerator
                    .ContainerFromIndex(0) as System.Windows.Controls.ListBoxItem)?.Focus();
                e.Handled = true;
                break;
        }
    }

    private void TxtQuickAdd_LostFocus(object sender, RoutedEventArgs e)
    {
        // Nach kurzer Verzögerung schließen (damit ListBox-Klick noch ankommt)
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!QuickAddList.IsKeyboardFocusWithin)
                PopupQuickAdd.IsOpen = false;
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void QuickAddList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case System.Windows.Input.Key.Tab:
            case System.Windows.Input.Key.Enter:
                if (QuickAddList.SelectedIndex >= 0)
                    QuickAddCommit(_quickAddSuggestions[QuickAddList.SelectedIndex], TxtQuickAdd.Text.Trim());
                e.Handled = true;
                break;
            case System.Windows.Input.Key.Escape:
                PopupQuickAdd.IsOpen = false;
                TxtQuickAdd.Focus();
                e.Handled = true;
                break;
        }
    }

    private void QuickAddList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (QuickAddList.SelectedIndex >= 0)
            QuickAddCommit(_quickAddSuggestions[QuickAddList.SelectedIndex], TxtQuickAdd.Text.Trim());
    }

    private void QuickAddCommit(Player? suggestion, string rawText)
    {
        PopupQuickAdd.IsOpen = false;

        Player source;
        if (suggestion != null)
        {
            source = suggestion;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(rawText)) return;
            var parts = rawText.Contains(',')
                ? rawText.Split(',', 2)
                : new[] { rawText.Trim() };
            source = new Player
            {
                LastName  = parts[0].Trim(),
                FirstName = parts.Length > 1 ? parts[1].Trim() : ""
            };
        }

        try
        {
            var alreadyIn = _db.TournamentPlayers
                .Include(tp => tp.Player)
                .Any(tp => tp.TournamentId == _tournament.Id &&
                           tp.Player.LastName == source.LastName &&
                           tp.Player.FirstName == source.FirstName);
            if (alreadyIn)
            {
                TxtStatusBar.Text = string.Format(LocalizationManager.T("Pl_Quick_AlreadyIn"), source.FullName);
                TxtQuickAdd.Clear();
                TxtQuickAdd.Focus();
                return;
            }

            // Defense in Depth (Task 2): licence/paywall check before inserting
            var gate = _gate.CheckCanAdd(_tournament.Id, 1);
            if (!gate.Allowed) { ShowGate(gate); TxtQuickAdd.Clear(); TxtQuickAdd.Focus(); return; }

            var newPlayer = new Player
            {
                FirstName    = source.FirstName,
                LastName     = source.LastName,
                DwzRating    = source.DwzRating,
                FideRating   = source.FideRating,
                Club         = source.Club,
                FideId       = source.FideId,
                DwzId        = source.DwzId,
                Title        = source.Title,
                BirthYear    = source.BirthYear,
                FederationCode = source.FederationCode
            };
            int maxRank = _db.TournamentPlayers
                .Where(tp => tp.TournamentId == _tournament.Id)
                .Max(tp => (int?)tp.StartingRank) ?? 0;
            var rating = _tournament.RatingSystem == RatingSystem.Fide ? source.FideRating : source.DwzRating;
            _db.Players.Add(newPlayer);
            _db.TournamentPlayers.Add(new TournamentPlayer
            {
                TournamentId  = _tournament.Id,
                Player        = newPlayer,
                StartingRank  = maxRank + 1,
                RatingAtStart = rating
            });
            _db.SaveChanges();

            TxtStatusBar.Text = string.Format(LocalizationManager.T("Pl_Quick_AddedFmt"), newPlayer.FullName, maxRank + 1);
            LoadPlayers(TxtSearch.Text);
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Pl_Err_Add"), ex.Message));
        }

        TxtQuickAdd.Clear();
        TxtQuickAdd.Focus();
    }
}
