using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MahApps.Metro.Controls;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

/// <summary>
/// Players page: add / remove / paid flag.
///
/// Tournament-size limiting lives in the shared <see cref="TournamentPlayerService"/>.
/// This page only presents the result: a blocked add shows
/// <see cref="AddGateResult.UserMessage"/>, with the license prompt for size limits.
///
/// Adding a player offers two side-panel paths which both feed the same tournament:
///   a) Database picker (SidePanelAnimator) — pick from the app's player database.
///   b) Manual entry (same side panel).
/// </summary>
public partial class PlayersPage : UserControl
{
    private readonly AppDbContext _db;
    private readonly Tournament _tournament;
    private readonly TournamentPlayerService _gate;
    private ObservableCollection<PlayerRow> _rows = new();

    // ---- side panel state ----
    private enum AddMode { Database, Manual }
    private AddMode _addMode;
    private AppDbContext? _acDb;   // app-wide player database (picker + quick-add)
    private List<Player> _quickAddSuggestions = new();
    private List<PlayerDbRow> _pickerRows = new();

    public PlayersPage(AppDbContext db)
    {
        InitializeComponent();
        _db = db;
        _tournament = db.Tournaments.First();
        _gate = new TournamentPlayerService(_db);
        LoadPlayers();

        // Open the app database so the picker and quick-add work.
        try { _acDb = DatabaseFactory.OpenPlayerDatabase(); }
        catch { /* no app DB yet */ }
    }

    // ===== Player list ===================================================

    private void LoadPlayers(string? filter = null)
    {
        var allTp = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _tournament.Id)
            .AsEnumerable();

        if (!string.IsNullOrWhiteSpace(filter))
        {
            var f = filter.ToLower();
            allTp = allTp.Where(tp =>
                tp.Player.LastName.ToLower().Contains(f) ||
                tp.Player.FirstName.ToLower().Contains(f) ||
                (tp.Player.Club ?? "").ToLower().Contains(f));
        }

        _rows = new ObservableCollection<PlayerRow>(allTp
            .OrderBy(tp => tp.StartingRank)
            .Select(tp => new PlayerRow(tp, _db)));

        PlayerGrid.ItemsSource = _rows;
        TxtStatusBar.Text = string.Format(LocalizationManager.T("Pl_Status_PlayersFmt"), _rows.Count);
        UpdateBracketBanner();
    }

    /// <summary>
    /// Elimination (KO) brackets always run with 2^k slots: participants are
    /// padded up with byes. Show the composition before the bracket is drawn,
    /// so over- and under-filled classes are obvious at a glance.
    /// </summary>
    private void UpdateBracketBanner()
    {
        if (_tournament.Mode != TournamentMode.Elimination) { BannerBracket.Visibility = Visibility.Collapsed; return; }
        int players = _rows.Count;
        int target  = NextPowerOf2(Math.Max(players, 1));
        int byes    = target - players;
        string byeText = byes switch
        {
            1 => LocalizationManager.T("Pl_Bracket_OneBye"),
            0 => LocalizationManager.T("Pl_Bracket_NoBye"),
            _ => string.Format(LocalizationManager.T("Pl_Bracket_ByesFmt"), byes),
        };
        TxtBracketBanner.Text = string.Format(LocalizationManager.T("Pl_Bracket_BannerFmt"), players, target, byeText);
        if (_tournament.BracketSize > 0 && players > _tournament.BracketSize)
        {
            TxtBracketBanner.Text += string.Format(LocalizationManager.T("Pl_Bracket_SlotsFmt"), _tournament.BracketSize);
        }
        BannerBracket.Visibility = Visibility.Visible;
    }

    private static int NextPowerOf2(int n)
    {
        int p = 4;
        while (p < n) p <<= 1;
        return p;
    }

    /// <summary>
    /// Shows the service's block message. A SIZE block gets the license prompt
    /// (the lever is a license upgrade); any other block (e.g. tournament state)
    /// is an action problem, so a plain message fits better.
    /// </summary>
    private void ShowGate(AddGateResult gate)
    {
        if (gate.ErrorKey == "LIMIT_EXCEEDED")
            LicenseUpgradePrompt.Show(LocalizationManager.T("Pl_Lic_Over8Title"), gate.UserMessage ?? "", LicenseEdition.School);
        else
            AppDialog.Info(gate.UserMessage ?? LocalizationManager.T("Pl_Gate_ActionNotPossible"),
                LocalizationManager.T("Pl_Gate_ReadOnlyTitle"));
    }

    // ===== Add player ====================================================

    /// <summary>Toggle the DB picker. If a manual form is open, switch to picker.</summary>
    private void BtnDatabaseAdd_Click(object sender, RoutedEventArgs e)
    {
        if (SidePanelAnimator.IsOpen(PickerPanel) && _addMode == AddMode.Database)
            SidePanelAnimator.SlideOut(PickerPanel);
        else
        {
            SetAddMode(AddMode.Database);
            if (!SidePanelAnimator.IsOpen(PickerPanel))
                SidePanelAnimator.SlideIn(PickerPanel);
        }
    }

    /// <summary>Toggle the manual-entry form.</summary>
    private void BtnAddPlayer_Click(object sender, RoutedEventArgs e)
    {
        if (SidePanelAnimator.IsOpen(PickerPanel) && _addMode == AddMode.Manual)
            SidePanelAnimator.SlideOut(PickerPanel);
        else
        {
            // check gate (no panel open, or switching mode — one more player is requested).
            var gate = _gate.CheckCanAdd(_tournament.Id);
            if (!gate.Allowed)
            {
                ShowGate(gate);
                return;
            }
            SetAddMode(AddMode.Manual);
            if (!SidePanelAnimator.IsOpen(PickerPanel))
                SidePanelAnimator.SlideIn(PickerPanel);
        }
    }

    private void SetAddMode(AddMode mode)
    {
        _addMode = mode;
        bool isDb = mode == AddMode.Database;

        ViewDatabase.Visibility = isDb ? Visibility.Visible : Visibility.Collapsed;
        ViewManual.Visibility = isDb ? Visibility.Collapsed : Visibility.Visible;

        TxtPickerTitle.Text = isDb ? LocalizationManager.T("Pl_Picker_Title") : LocalizationManager.T("Pl_Add_TitleManual");
        TxtPickerSubtitle.Text = isDb
            ? LocalizationManager.T("Pl_Picker_Subtitle")
            : LocalizationManager.T("Pl_Add_SubtitleManual");

        if (isDb)
        {
            TxtPickerFilter.Text = "";
            TxtPickerStatus.Text = "";
            LoadPickerPlayers();
        }
        else
        {
            ResetManualForm();
            // focus the first manual entry
            Dispatcher.BeginInvoke(new Action(() => TxtManualLastName.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void BtnPickerClose_Click(object sender, RoutedEventArgs e)
    {
        SidePanelAnimator.SlideOut(PickerPanel);
        LoadPlayers(); // refresh list in case players were added
    }

    // ===== manual add path ======================================================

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

        // size gate
        var gate = _gate.CheckCanAdd(_tournament.Id);
        if (!gate.Allowed)
        {
            ShowGate(gate);
            return;
        }

        try
        {
            string? selectedTitle = (CmbManualTitle.SelectedItem as ComboBoxItem)?.Content?.ToString();
            int? dwz = (NumManualDwz.Value is { } dwzVal && dwzVal > 0) ? (int)dwzVal : null;
            int? elo = (NumManualElo.Value is { } eloVal && eloVal > 0) ? (int)eloVal : null;
            int? birth = (NumManualBirthYear.Value is { } byVal && byVal > 0) ? (int)byVal : null;

            var fn = TxtManualFirstName.Text.Trim();
            var ln = TxtManualLastName.Text.Trim();
            var selClub = TxtManualClub.Text.Trim();
            var existing = _db.Players.FirstOrDefault(p => p.FirstName == fn && p.LastName == ln && (p.Club ?? "") == (selClub ?? ""));

            if (existing != null)
            {
                if (_db.TournamentPlayers.Any(tp => tp.TournamentId == _tournament.Id && tp.PlayerId == existing.Id))
                {
                    TxtManualStatus.Text = string.Format(LocalizationManager.T("Pl_Picker_AlreadyIn"), existing.FullName);
                    return;
                }
                existing.DwzRating = dwz;
                existing.FideRating = elo;
                existing.FideId = TxtManualFideId.Text.Trim();
                existing.BirthYear = birth;
                existing.Title = string.IsNullOrEmpty(selectedTitle) ? null : selectedTitle;
            }
            else
            {
                var player = new Player
                {
                    LastName = ln, FirstName = fn,
                    DwzRating = dwz,
                    FideRating = elo,
                    Club = selClub,
                    FideId = TxtManualFideId.Text.Trim(),
                    Title = string.IsNullOrEmpty(selectedTitle) ? null : selectedTitle,
                    BirthYear = birth
                };
                _db.Players.Add(player);
                existing = player;
            }

            int lastRank = _db.TournamentPlayers
                .Where(tp => tp.TournamentId == _tournament.Id)
                .Select(tp => (int?)tp.StartingRank)
                .Max() ?? 0;

            int? newRating = _tournament.RatingSystem == RatingSystem.UscfElo ? elo : dwz;
            var tp = new TournamentPlayer
            {
                TournamentId = _tournament.Id,
                Player = existing,
                StartingRank = lastRank + 1,
                RatingAtStart = newRating
            };
            _db.TournamentPlayers.Add(tp);
            _db.SaveChanges();

            TxtManualStatus.Text = string.Format(LocalizationManager.T("Pl_Add_AddedFmt"), existing.FullName, lastRank + 1);

            // Refresh list and keep panel open for rapid entry
            LoadPlayers(TxtSearch.Text);
            ResetManualForm();
            TxtManualLastName.Focus();
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Pl_Err_Add"), ex.Message));
        }
    }

    // ===== Database picker path (columns + filter + multi-select) ========

    private void TxtPickerFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        LoadPickerPlayers(TxtPickerFilter.Text);
    }

    /// <summary>
    /// Reload the database-picker grid from the app DB, optionally filtered by
    /// name/club substring, and refresh the Add button count + label.
    /// </summary>
    private void LoadPickerPlayers(string? filter = null)
    {
        if (_acDb == null)
        {
            TxtPickerStatus.Text = LocalizationManager.T("Pl_Picker_DbUnavailable");
            return;
        }

        var players = _acDb.Players.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(filter))
        {
            var f = filter.ToLower();
            players = players.Where(p =>
                p.LastName.ToLower().Contains(f) ||
                p.FirstName.ToLower().Contains(f) ||
                (p.Club ?? "").ToLower().Contains(f));
        }

        _pickerRows = players
            .OrderBy(p => p.LastName).ThenBy(p => p.FirstName)
            .Take(400)
            .Select(p => new PlayerDbRow(p))
            .ToList();

        PickerGrid.ItemsSource = new ObservableCollection<PlayerDbRow>(_pickerRows);
        UpdatePickerButton();
    }

    /// <summary>
    /// Header checkbox toggles *every* row.
    /// </summary>
    private void PickerChkSelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        bool on = cb.IsChecked == true;
        foreach (var row in _pickerRows) row.IsSelected = on;
        UpdatePickerButton();
    }

    private void PickerPlayerCheckbox_Click(object sender, RoutedEventArgs e)
    {
        UpdatePickerButton();
    }

    private void UpdatePickerButton()
    {
        int count = _pickerRows.Count(r => r.IsSelected);
        BtnPickerAdd.IsEnabled = count > 0;
        BtnPickerAdd.Content = count > 1
            ? string.Format(LocalizationManager.T("Pl_Picker_AddCountFmt"), count)
            : LocalizationManager.T("Pl_Picker_AddOne");
    }

    private void BtnPickerAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_acDb == null) return;

        var selected = _pickerRows.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0) return;

        // Gate for the whole selection up front — never write a half-added batch
        // past the cap.
        var batchGate = _gate.CheckCanAdd(_tournament.Id, selected.Count);
        if (!batchGate.Allowed)
        {
            ShowGate(batchGate);
            return;
        }

        int added = 0;
        foreach (var row in selected)
        {
            var globalPlayer = _acDb.Players.Find(row.PlayerId);
            if (globalPlayer == null) continue;
            if (AddPlayerFromGlobalDb(globalPlayer)) added++;
        }

        // Clear picker selection so a second click starts fresh
        foreach (var row in _pickerRows) row.IsSelected = false;
        UpdatePickerButton();

        TxtPickerStatus.Text = selected.Count == 1
            ? (added == 1 ? string.Format(LocalizationManager.T("Pl_Picker_AddedOne"), selected[0].FullName) : string.Format(LocalizationManager.T("Pl_Picker_AlreadyIn"), selected[0].FullName))
            : string.Format(LocalizationManager.T("Pl_Picker_AddedMany"), added, selected.Count);

        LoadPlayers();
    }

    /// <summary>
    /// Copy a player from the app DB into the active tournament. Returns
    /// false if the player is already in this tournament, the gate blocks
    /// the add, or saving fails.
    /// </summary>
    private bool AddPlayerFromGlobalDb(Player globalPlayer)
    {
        try
        {
            var gate = _gate.CheckCanAdd(_tournament.Id);
            if (!gate.Allowed) return false;

            if (_db.TournamentPlayers.Any(tp =>
                tp.TournamentId == _tournament.Id &&
                (globalPlayer.DwzId != null ? tp.Player.DwzId == globalPlayer.DwzId : (tp.Player.LastName == globalPlayer.LastName && tp.Player.FirstName == globalPlayer.FirstName))))
                return false;

            var existing = globalPlayer.DwzId != null ? _db.Players.FirstOrDefault(p => p.DwzId == globalPlayer.DwzId) : null;
            if (existing == null)
            {
                existing = new Player
                {
                    FirstName = globalPlayer.FirstName, LastName = globalPlayer.LastName,
                    DwzRating = globalPlayer.DwzRating, FideRating = globalPlayer.FideRating, FideId = globalPlayer.FideId, DwzId = globalPlayer.DwzId,
                    Club = globalPlayer.Club,
                    Title = globalPlayer.Title,
                    BirthYear = globalPlayer.BirthYear,
                };
                _db.Players.Add(existing);
                _db.SaveChanges();
            }

            int lastRank = _db.TournamentPlayers
                .Where(tp => tp.TournamentId == _tournament.Id)
                .Select(tp => (int?)tp.StartingRank).Max() ?? 0;

            int? newRating = _tournament.RatingSystem == RatingSystem.UscfElo
                ? globalPlayer.FideRating : globalPlayer.DwzRating;

            _db.TournamentPlayers.Add(new TournamentPlayer
            {
                TournamentId = _tournament.Id,
                PlayerId = existing.Id,
                StartingRank = lastRank + 1,
                RatingAtStart = newRating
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
        if (selected.Count == 0) { TxtStatusBar.Text = LocalizationManager.T("Pl_NoSelection"); return; }

        // Players with games can't be removed — split them off and
        // explain, instead of an all-or-nothing refusal.
        var locked = SplitOffPlayersWithGames(selected);
        if (locked.Count > 0 && !WithdrawInsteadOfRemove(locked))
            return; // the withdraw step was declined or failed — leave everything as it was
        if (selected.Count == 0) { LoadPlayers(TxtSearch.Text); return; } // nothing left to remove

        var names = string.Join(", ", selected.Select(r => r.Player.FullName));
        if (!AppDialog.Confirm(
            string.Format(LocalizationManager.T("Pl_Remove_ConfirmFmt"), selected.Count, names), LocalizationManager.T("Pl_Remove_Title")))
        {
            if (locked.Count > 0)
                LoadPlayers(TxtSearch.Text);
            return;
        }

        try
        {
            var removedPlayerIds = new List<int>();
            foreach (var row in selected)
            {
                var tp = _db.TournamentPlayers.Find(row.Id);
                if (tp != null)
                {
                    removedPlayerIds.Add(tp.PlayerId);
                    _db.TournamentPlayers.Remove(tp);
                }
            }
            _db.SaveChanges();

            // Clean up Player rows that are no longer referenced by any tournament
            foreach (var pid in removedPlayerIds.Distinct())
            {
                if (!_db.TournamentPlayers.Any(tp => tp.PlayerId == pid))
                {
                    var player = _db.Players.Find(pid);
                    if (player != null) _db.Players.Remove(player);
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

    // ===== Grid events ===================================================

    /// <summary>
    /// Header checkbox: select or deselect all rows.
    /// </summary>
    private void ChkSelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb)
        {
            if (cb.IsChecked == true)
            {
                PlayerGrid.SelectAll();
            }
            else
            {
                PlayerGrid.UnselectAll();
            }
        }
    }

    private void PlayerName_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Hyperlink link && link.DataContext is PlayerRow row)
        {
            if (row.Player.DwzId != null)
            {
                var url = $"https://www.schachbund.de/spieler/{row.Player.DwzId}.html";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
        }
    }

    private void ClubName_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Hyperlink link && link.DataContext is PlayerRow row)
        {
            if (!string.IsNullOrEmpty(row.Player.Club))
            {
                var searchParam = Uri.EscapeDataString(row.Player.Club);
                var url = $"https://www.schachbund.de/verein.html?search={searchParam}";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
        }
    }

    private void PaidCheckbox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && cb.DataContext is PlayerRow row)
        {
            try
            {
                var tp = _db.TournamentPlayers.Find(row.Id);
                if (tp == null) return;
                tp.HasPaid = cb.IsChecked == true;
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
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        LoadPlayers(TxtSearch.Text);
    }

    // ===== Quick-add — autocomplete over Player master ===================

    private void TxtQuickAdd_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_acDb == null) { PopupQuickAdd.IsOpen = false; return; }

        string text = TxtQuickAdd.Text.Trim();
        if (text.Length < 2) { PopupQuickAdd.IsOpen = false; return; }

        _quickAddSuggestions = _acDb.Players.AsEnumerable()
            .Where(p => p.LastName.StartsWith(text, StringComparison.OrdinalIgnoreCase)
                     || p.FirstName.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.LastName.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(p => p.LastName).ThenBy(p => p.FirstName)
            .Take(12)
            .ToList();

        if (_quickAddSuggestions.Count == 0) { PopupQuickAdd.IsOpen = false; return; }

        QuickAddList.ItemsSource = _quickAddSuggestions.Select(p =>
        {
            string name = string.IsNullOrEmpty(p.FirstName) ? p.LastName : $"{p.LastName}, {p.FirstName}";
            string rating = p.DwzRating.HasValue ? $"  ({p.DwzRating})" : "";
            return name + rating;
        }).ToList();
        QuickAddList.SelectedIndex = 0;
        PopupQuickAdd.IsOpen = true;
    }

    private void TxtQuickAdd_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            PopupQuickAdd.IsOpen = false;
            TxtQuickAdd.Clear();
            e.Handled = true;
            return;
        }
        if (!PopupQuickAdd.IsOpen) return;
        switch (e.Key)
        {
            case Key.Tab:
            case Key.Return:
                int idx = QuickAddList.SelectedIndex >= 0 ? QuickAddList.SelectedIndex : 0;
                QuickAddCommit(_quickAddSuggestions.Count > 0 ? _quickAddSuggestions[idx] : null, TxtQuickAdd.Text.Trim());
                e.Handled = true;
                break;
            case Key.Down:
                QuickAddList.Focus();
                QuickAddList.SelectedIndex = 0;
                (QuickAddList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                e.Handled = true;
                break;
        }
    }

    private void TxtQuickAdd_LostFocus(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!QuickAddList.IsKeyboardFocusWithin)
                PopupQuickAdd.IsOpen = false;
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void QuickAddList_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Tab:
            case Key.Return:
                if (QuickAddList.SelectedIndex >= 0)
                    QuickAddCommit(_quickAddSuggestions[QuickAddList.SelectedIndex], TxtQuickAdd.Text.Trim());
                e.Handled = true; break;
            case Key.Escape:
                PopupQuickAdd.IsOpen = false;
                TxtQuickAdd.Focus();
                e.Handled = true; break;
        }
    }

    private void QuickAddList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (QuickAddList.SelectedIndex >= 0)
            QuickAddCommit(_quickAddSuggestions[QuickAddList.SelectedIndex], TxtQuickAdd.Text.Trim());
    }

    /// <summary>
    /// Add a player from the quick-add strip. Accepts either a suggestion
    /// picked from the Player master dropdown or raw "Last, First" typed text.
    /// Bypasses the side panel — direct path. Re-focuses the strip afterwards
    /// so many names can be entered in a row without reaching for the mouse.
    /// </summary>
    private void QuickAddCommit(Player? suggestion, string rawText)
    {
        PopupQuickAdd.IsOpen = false;

        Player? source;
        if (suggestion != null)
        {
            source = suggestion;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(rawText)) return;
            string ln, fn = "";
            if (rawText.Contains(','))
            {
                var parts = rawText.Split(',', 2);
                ln = parts[0].Trim();
                fn = parts[1].Trim();
            }
            else
            {
                ln = rawText.Trim();
            }
            source = new Player { LastName = ln, FirstName = fn };
        }

        try
        {
            if (_db.TournamentPlayers.Include(tp => tp.Player).Any(tp =>
                tp.TournamentId == _tournament.Id &&
                 tp.Player.LastName == source.LastName &&
                 tp.Player.FirstName == source.FirstName))
            {
                TxtStatusBar.Text = string.Format(LocalizationManager.T("Pl_Quick_AlreadyIn"), source.FullName);
                TxtQuickAdd.Clear();
                TxtQuickAdd.Focus();
                return;
            }

            var gate = _gate.CheckCanAdd(_tournament.Id);
            if (!gate.Allowed)
            {
                ShowGate(gate);
                TxtQuickAdd.Clear();
                TxtQuickAdd.Focus();
                return;
            }

            var newPlayer = new Player
            {
                FirstName = source.FirstName, LastName = source.LastName,
                DwzRating = source.DwzRating, FideRating = source.FideRating, Club = source.Club,
                FideId = source.FideId, DwzId = source.DwzId, Title = source.Title,
                BirthYear = source.BirthYear, FederationCode = source.FederationCode,
            };
            int lastRank = _db.TournamentPlayers
                .Where(tp => tp.TournamentId == _tournament.Id)
                .Select(tp => (int?)tp.StartingRank).Max() ?? 0;

            int? newRating = _tournament.RatingSystem == RatingSystem.UscfElo
                ? (int?)source.FideRating : source.DwzRating;

            _db.Players.Add(newPlayer);
            _db.TournamentPlayers.Add(new TournamentPlayer
            {
                TournamentId = _tournament.Id,
                Player = newPlayer,
                StartingRank = lastRank + 1,
                RatingAtStart = newRating
            });
            _db.SaveChanges();

            TxtStatusBar.Text = string.Format(LocalizationManager.T("Pl_Quick_AddedFmt"), newPlayer.FullName, lastRank + 1);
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
