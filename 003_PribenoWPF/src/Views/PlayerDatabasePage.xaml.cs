using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Win32;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using Microsoft.EntityFrameworkCore;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

public partial class PlayerDatabasePage : UserControl
{
    private readonly AppDbContext _globalDb;
    private readonly AppDbContext _tournamentDb;
    private readonly DwzService    _dwzService = new();

    private List<PlayerDbRow> _localRows  = new();
    private List<PlayerDbRow> _searchRows = new();

    // ----------------------------------------------------------------
    // Initialisierung
    // ----------------------------------------------------------------
    public PlayerDatabasePage(AppDbContext tournamentDb)
    {
        InitializeComponent();
        _globalDb     = DatabaseFactory.OpenPlayerDatabase();
        _tournamentDb = tournamentDb;
        LoadLocalPlayers();
        UpdateFideStaleBanner();
    }

    // ----------------------------------------------------------------
    // Kapazität der globalen Spielerdatenbank
    // ----------------------------------------------------------------
    private int RemainingDbCapacity() =>
        Math.Max(0, LicenseService.Instance.MaxPlayerDatabaseSize - _globalDb.Players.Count());

    /// <summary>Hinweis auf die Obergrenze der Spielerdatenbank mit einer für die aktuelle Lizenzstufe passenden Handlung.</summary>
    private void ShowDbLimitPrompt()
    {
        int cap = LicenseService.Instance.MaxPlayerDatabaseSize;

        // Höchste Stufe bereits vorhanden — nur Hinweis, kein Upgrade-Angebot.
        if (LicenseService.Instance.IsFeatureEnabled(Feature.PlayerDbLarge))
        {
            AppDialog.Info(string.Format(LocalizationManager.T("Pdb_Limit_MaxReachedFmt"), cap),
                LocalizationManager.T("Pdb_Limit_Title"));
            return;
        }

        Pribeno.Core.Licensing.LicenseEdition needed =
            LicenseService.Instance.IsFeatureEnabled(Feature.PlayerDbMedium)
                ? LicenseEdition.Profi : LicenseEdition.Verein;
        LicenseUpgradePrompt.Show(LocalizationManager.T("Pdb_Limit_Title"), string.Format(LocalizationManager.T("Pdb_Limit_BodyFmt"), cap), needed);
    }

    /// <summary>
    /// Fügt Zeilen in die Datenbank ein — Duplikate werden übersprungen, und die
    /// Obergrenze der Lizenz greift auch hier.
    /// </summary>
    private (int added, int duplicates, int capacityBlocked) AddRowsToDb(IEnumerable<PlayerDbRow> rows)
    {
        int added = 0, duplicates = 0, capacity = 0;
        int remaining = RemainingDbCapacity();

        foreach (PlayerDbRow row in rows)
        {
            if (IsDuplicate(row)) { duplicates++; continue; }
            if (remaining <= 0)    { capacity++;   continue; }
            SaveToDb(row);
            remaining--;
            added++;
        }
        if (added > 0) _globalDb.SaveChanges();
        return (added, duplicates, capacity);
    }

    /// <summary>Status-Text und ggf. Limit-Hinweis nach einem Sammel-Hinzufügen.</summary>
    private void ReportAddResult((int added, int duplicates, int capacityBlocked) r)
    {
        TxtStatus.Text = string.Format(
            LocalizationManager.T("Pdb_AddStatusFmt"),
            r.added, r.duplicates, r.capacityBlocked);

        if (r.capacityBlocked > 0) ShowDbLimitPrompt();
        LoadLocalPlayers(TxtLocalFilter.Text);
    }

    // ----------------------------------------------------------------
    // Lokale Spielerliste laden / filtern
    // ----------------------------------------------------------------
    private void LoadLocalPlayers(string? filter = null)
    {
        int total = _globalDb.Players.Count();

        IEnumerable<Player> players = _globalDb.Players.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(filter))
        {
            string f = filter.ToLower();
            players = players.Where(p =>
                p.LastName.ToLower().Contains(f) ||
                p.FirstName.ToLower().Contains(f) ||
                (p.Club ?? "").ToLower().Contains(f));
        }

        _localRows = players.OrderBy(p => p.LastName).ThenBy(p => p.FirstName)
                            .Select(p => new PlayerDbRow(p)).ToList();

        // Selection state resets on filter — intentional
        foreach (var r in _localRows)
            r.PropertyChanged += (_, _) => UpdateDeleteButton();

        PlayerGrid.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<PlayerDbRow>(_localRows);

        TxtStatus.Text = string.IsNullOrWhiteSpace(filter)
            ? string.Format(LocalizationManager.T("Pdb_StatusCapacityFmt"), total, LicenseService.Instance.MaxPlayerDatabaseSize)
            : string.Format(LocalizationManager.T("Pdb_SearchMatchesFmt"), _localRows.Count, total);

        UpdateDeleteButton();
    }

    private void TxtLocalFilter_TextChanged(object sender, TextChangedEventArgs e)
        => LoadLocalPlayers(TxtLocalFilter.Text);

    // ----------------------------------------------------------------
    // DSB-Suche
    // ----------------------------------------------------------------
    private async void BtnDsbSearch_Click(object sender, RoutedEventArgs e)
        => await SearchDsbPlayerAsync();

    private async void TxtDsbQuery_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await SearchDsbPlayerAsync();
    }

    /// <summary>
    /// Einmalige Einwilligung vor der ersten Online-Suche; danach wird nicht erneut gefragt.
    /// </summary>
    private bool EnsureOnlineSearchConsent()
    {
        if (App.Settings.OnlineSearchDsgvoAccepted) return true;
        if (!AppDialog.Confirm(PrivacyNotice.OnlineSearch, PrivacyNotice.OnlineSearchTitle)) return false;
        App.Settings.OnlineSearchDsgvoAccepted = true;
        App.Settings.Save();
        return true;
    }

    private async Task SearchDsbPlayerAsync()
    {
        if (!OnlineFeatureGate.Ensure(Feature.DsbSearch, LocalizationManager.T("Pdb_Gate_OnlineSearchName"),
                LocalizationManager.T("Pdb_Gate_OnlineSearchBody"), LicenseEdition.Verein))
            return;

        string query = TxtDsbQuery.Text.Trim();
        if (query.Length < 3)
        {
            TxtDsbStatus.Text = LocalizationManager.T("Pdb_Min3LastName");
            return;
        }

        string firstName = TxtDsbFirstName.Text.Trim();
        string? firstNameArg = firstName.Length == 0 ? null : firstName;

        if (!EnsureOnlineSearchConsent())
        {
            TxtDsbStatus.Text = LocalizationManager.T("Pdb_SearchCancelled");
            return;
        }

        TxtDsbStatus.Text = LocalizationManager.T("Pdb_Searching");
        BtnDsbSearch.IsEnabled = false;

        try
        {
            List<PlayerDbRow> rows = (await _dwzService.SearchAsync(query, firstNameArg))
                                     .Select(p => new PlayerDbRow(p)).ToList();

            _searchRows.Clear();
            foreach (var r in rows)
            {
                r.PropertyChanged += (_, _) => UpdateAddButton();
                _searchRows.Add(r);
            }

            TxtResultTitle.Text    = string.Format(
                LocalizationManager.T("Pdb_PlayerSearchTitleFmt"), "DSB",
                firstNameArg is null ? query : $"{query}, {firstNameArg}");
            TxtResultSubtitle.Text = rows.Count == 0 ? LocalizationManager.T("DSB_NoHits")
                : string.Format(LocalizationManager.T("Pdb_PlayerHitsFmt"), rows.Count);
            TxtDsbStatus.Text      = rows.Count == 0 ? LocalizationManager.T("DSB_NoHits")
                : string.Format(LocalizationManager.T("Pdb_HitsFmt"), rows.Count);

            LstSearchResults.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<PlayerDbRow>(_searchRows);

            // Panel nur öffnen, wenn es Ergebnisse gibt — ein leeres Panel wirkt wie ein Absturz
            if (rows.Count > 0) OpenResultsPanel(clubMode: false);

            UpdateAddButton();
        }
        catch (Exception ex)
        {
            TxtDsbStatus.Text = string.Format(LocalizationManager.T("Common_ErrorFmt"), ex.Message);
        }
        finally
        {
            BtnDsbSearch.IsEnabled = true;
        }
    }

    private void BtnConfirmFide_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el || el.DataContext is not PlayerDbRow r) return;
        r.ConfirmFideLink();
        TxtStatus.Text = string.Format(
            LocalizationManager.T("Pdb_FideConfirmedFmt"),
            r.FullName, r.FideId);
    }

    // ----------------------------------------------------------------
    // Vereinssuche
    // ----------------------------------------------------------------
    private async void BtnClubSearch_Click(object sender, RoutedEventArgs e)
        => await SearchDsbClubAsync();

    private async void TxtClubQuery_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await SearchDsbClubAsync();
    }

    private async Task SearchDsbClubAsync()
    {
        if (!OnlineFeatureGate.Ensure(Feature.DsbSearch, LocalizationManager.T("Pdb_Gate_ClubName"),
                LocalizationManager.T("Pdb_Gate_OnlineSearchBody"), LicenseEdition.Verein))
            return;

        string query = TxtClubQuery.Text.Trim();
        if (query.Length < 3)
        {
            TxtClubStatus.Text = LocalizationManager.T("Pdb_Min3");
            return;
        }

        if (!EnsureOnlineSearchConsent())
        {
            TxtClubStatus.Text = LocalizationManager.T("Pdb_SearchCancelled");
            return;
        }

        TxtClubStatus.Text     = LocalizationManager.T("Pdb_Searching");
        BtnClubSearch.IsEnabled = false;

        try
        {
            List<ClubResult> clubs = await _dwzService.SearchClubsAsync(query);

            TxtClubStatus.Text = clubs.Count == 0 ? LocalizationManager.T("DSB_NoClub")
                : string.Format(LocalizationManager.T("Pdb_ClubHitsSearchFmt"), clubs.Count);

            if (clubs.Count > 0)
            {
                _searchRows.Clear();
                ClubPanel.Children.Clear();
                foreach (var club in clubs)
                    ClubPanel.Children.Add(BuildClubGroup(club));

                TxtResultTitle.Text    = string.Format(LocalizationManager.T("DSB_ClubSearchFmt"), query);
                TxtResultSubtitle.Text = string.Format(LocalizationManager.T("DSB_ClubHitsFmt"), clubs.Count);
                OpenResultsPanel(clubMode: true);
                UpdateAddButton();
            }
        }
        catch (Exception ex)
        {
            TxtClubStatus.Text = string.Format(LocalizationManager.T("Common_ErrorFmt"), ex.Message);
        }
        finally
        {
            BtnClubSearch.IsEnabled = true;
        }
    }

    private UIElement BuildClubGroup(ClubResult club)
    {
        var chevron = new TextBlock
        {
            Text              = "▸",
            FontSize          = 12,
            Margin            = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        chevron.SetResourceReference(TextBlock.ForegroundProperty, "SfAccentBrush");

        var nameText = new TextBlock
        {
            Text              = club.Name,
            FontWeight        = FontWeights.SemiBold,
            FontSize          = 12.5,
            TextTrimming      = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameText.SetResourceReference(TextBlock.ForegroundProperty, "SfTextBrush");

        var counter = new TextBlock
        {
            FontSize          = 11,
            Margin            = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        counter.SetResourceReference(TextBlock.ForegroundProperty, "SfTextMutedBrush");

        var headerRow = new Grid();
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(nameText, 1);
        Grid.SetColumn(counter,  2);
        headerRow.Children.Add(chevron);
        headerRow.Children.Add(nameText);
        headerRow.Children.Add(counter);

        var headerBorder = new Border
        {
            Child        = headerRow,
            Padding      = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(6),
            Cursor       = Cursors.Hand
        };
        headerBorder.SetResourceReference(Border.BackgroundProperty, "SfSurface2Brush");

        var addAllButton = new Button
        {
            Content  = LocalizationManager.T("DSB_AddAll"),
            Style    = TryFindResource("SfButtonAccent") as Style,
            Margin   = new Thickness(0, 0, 6, 0),
            IsEnabled = false
        };
        addAllButton.Click += AddAllClubMembers_Click;

        var deleteBtn = new Button
        {
            Content = LocalizationManager.T("DSB_DeleteFromDb"),
            Style   = TryFindResource("SfButton") as Style,
            Tag     = club
        };
        deleteBtn.SetResourceReference(Control.ForegroundProperty, "SfDangerBrush");
        deleteBtn.Click += DeleteClubFromDb_Click;

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(0, 6, 0, 4)
        };
        buttonRow.Children.Add(addAllButton);
        buttonRow.Children.Add(deleteBtn);

        var content = new StackPanel
        {
            Visibility = Visibility.Collapsed,
            Margin     = new Thickness(6, 0, 0, 8)   // indent to signal belonging to club group
        };
        content.Children.Add(buttonRow);

        var state = new ClubGroupState
        {
            Club        = club,
            Content     = content,
            Chevron     = chevron,
            CountBlock  = counter,
            AddAllButton = addAllButton
        };

        addAllButton.Tag = state;
        headerBorder.Tag = state;

        headerBorder.MouseLeftButtonUp += ClubHeader_Click;

        var outer = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        outer.Children.Add(headerBorder);
        outer.Children.Add(content);
        return outer;
    }

    private async void ClubHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border b || b.Tag is not ClubGroupState state) return;

        // Toggle: expand / collapse
        bool wasCollapsed = state.Content.Visibility != Visibility.Visible;
        state.Content.Visibility = wasCollapsed ? Visibility.Visible : Visibility.Collapsed;
        state.Chevron.Text       = wasCollapsed ? "▾" : "▸";

        if (!wasCollapsed || state.IsLoaded) return; // only fetch on first expand

        state.IsLoaded        = true;
        state.CountBlock.Text = LocalizationManager.T("DSB_Loading");

        try
        {
            List<Player> members = await _dwzService.GetClubMembersAsync(state.Club.Zps, state.Club.Name);

            // One PlayerDbRow per member — no grouping, flat rows like the player search
            var rows = new List<PlayerDbRow>();
            foreach (Player m in members)
            {
                var row = new PlayerDbRow(m);
                row.PropertyChanged += (_, _) => UpdateAddButton();
                rows.Add(row);
                _searchRows.Add(row); // flat list — SelectedRows / AddSelected work unchanged
            }
            state.MemberRows      = rows;
            state.CountBlock.Text = string.Format(LocalizationManager.T("DSB_MembersFmt"), members.Count);
            state.AddAllButton.IsEnabled = members.Count > 0;

            // Reuse the same row template as the player search
            var memberList = new ItemsControl
            {
                ItemTemplate = (DataTemplate)FindResource("SearchRowTemplate"),
                ItemsSource  = new System.Collections.ObjectModel.ObservableCollection<PlayerDbRow>(rows)
            };
            state.Content.Children.Add(memberList);
            UpdateAddButton();
        }
        catch (Exception ex)
        {
            state.CountBlock.Text = LocalizationManager.T("DSB_LoadError");
            var err = new TextBlock
            {
                Text         = string.Format(LocalizationManager.T("Common_ErrorFmt"), ex.Message),
                TextWrapping = TextWrapping.Wrap,
                FontSize     = 11,
                Margin       = new Thickness(0, 4, 0, 4)
            };
            err.SetResourceReference(TextBlock.ForegroundProperty, "SfDangerBrush");
            state.Content.Children.Add(err);
        }
    }

    private void AddAllClubMembers_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not ClubGroupState state) return;
        if (state.MemberRows.Count == 0) return;
        ReportAddResult(AddRowsToDb(state.MemberRows));
    }

    private void DeleteClubFromDb_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not ClubResult club) return;

        List<Player> toDelete = _globalDb.Players
            .Where(p => p.Club == club.Name)
            .ToList();

        if (toDelete.Count == 0)
        {
            AppDialog.Info(string.Format(
                LocalizationManager.T("DSB_Del_NoneFmt"),
                club.Name), LocalizationManager.T("DSB_Del_NoneTitle"));
            return;
        }

        if (!AppDialog.Confirm(string.Format(
                LocalizationManager.T("DSB_Del_ConfirmFmt"),
                toDelete.Count, club.Name), LocalizationManager.T("DSB_Del_Title")))
            return;

        _globalDb.Players.RemoveRange(toDelete);
        _globalDb.SaveChanges();
        TxtStatus.Text = string.Format(
            LocalizationManager.T("DSB_Del_OkFmt"),
            toDelete.Count, club.Name);
        LoadLocalPlayers(TxtLocalFilter.Text);
    }

    // ----------------------------------------------------------------
    // Ergebnis-Panel ein-/ausblenden + Events
    // ----------------------------------------------------------------
    private void OpenResultsPanel(bool clubMode)
    {
        LstSearchResults.Visibility  = clubMode ? Visibility.Collapsed : Visibility.Visible;
        ClubScrollViewer.Visibility  = clubMode ? Visibility.Visible   : Visibility.Collapsed;
        ChkPanelSelectAll.Visibility = clubMode ? Visibility.Collapsed : Visibility.Visible;
        ChkPanelSelectAll.IsChecked  = false;

        if (!SidePanelAnimator.IsOpen(PanelSearchResults))
            SidePanelAnimator.SlideIn(PanelSearchResults);
    }

    private void BtnCloseResults_Click(object sender, RoutedEventArgs e)
    {
        SidePanelAnimator.SlideOut(PanelSearchResults);
        _searchRows.Clear();
        LstSearchResults.ItemsSource = null;
        ClubPanel.Children.Clear();
    }

    // ----------------------------------------------------------------
    // Auswählen-Mechanik
    // ----------------------------------------------------------------
    private void BtnAddSelected_Click(object sender, RoutedEventArgs e)
    {
        List<PlayerDbRow> selected = _searchRows.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0) return;

        var result = AddRowsToDb(selected);

        // Hinzugefuegte wieder abwählen — sonst koennten sie versehentlich
        // ein zweites Mal uebernommen werden und zaehlten dann als "bereits vorhanden".
        foreach (var row in selected) row.IsSelected = false;
        UpdateAddButton();

        ReportAddResult(result);
    }

    private void ChkSelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox chk) return;
        bool val = chk.IsChecked == true;
        foreach (var r in _searchRows) r.IsSelected = val;
        UpdateAddButton();
    }

    // ----------------------------------------------------------------
    // UpdateAddButton
    // ----------------------------------------------------------------
    private void UpdateAddButton()
    {
        int count              = _searchRows.Count(r => r.IsSelected);
        BtnAddSelected.IsEnabled = count > 0;
        BtnAddSelected.Content   = count > 1
            ? string.Format(LocalizationManager.T("Pdb_AddSelectedCountFmt"), count)
            : LocalizationManager.T("Pdb_AddSelected");
    }

    // ----------------------------------------------------------------
    // UpdateDeleteButton
    // ----------------------------------------------------------------
    private void PlayerGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDeleteButton();
    }

    private void ChkLocalSelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox chk) return;
        bool val = chk.IsChecked == true;
        foreach (var r in _localRows) r.IsSelected = val;
        UpdateDeleteButton();
    }

    private void UpdateDeleteButton()
    {
        int count                = _localRows.Count(r => r.IsSelected);
        // Enabled when at least one is checked OR a row is highlighted (single-click)
        BtnDeletePlayer.IsEnabled = count > 0 || PlayerGrid.SelectedItem is PlayerDbRow;
        BtnDeletePlayer.Content   = count > 1
            ? string.Format(LocalizationManager.T("Pdb_RemoveCountFmt"), count)
            : LocalizationManager.T("Pdb_Remove");
    }

    // ----------------------------------------------------------------
    // Lokale Liste: Doppelklick = bearbeiten, Knopf = manuell anlegen
    // ----------------------------------------------------------------
    private void PlayerGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PlayerGrid.SelectedItem is not PlayerDbRow row) return;
        EditLocalPlayer(row);
    }

    private void BtnAddManual_Click(object sender, RoutedEventArgs e)
    {
        // Mit Hinweis — sonst tut der Knopf in einer vollen Datenbank schlicht nichts.
        if (RemainingDbCapacity() < 1) { ShowDbLimitPrompt(); return; }

        bool? result = new PlayerEditWindow(_globalDb, null, null) { Owner = Window.GetWindow(this) }.ShowDialog();
        if (result == true) LoadLocalPlayers(TxtLocalFilter.Text);
    }

    private void EditLocalPlayer(PlayerDbRow row)
    {
        Player? player = _globalDb.Players.Find(row.PlayerId);
        if (player is null) return;

        var tempTp = new TournamentPlayer { Player = player };
        bool? result = new PlayerEditWindow(_globalDb, null, tempTp) { Owner = Window.GetWindow(this) }.ShowDialog();
        if (result == true) LoadLocalPlayers(TxtLocalFilter.Text);
    }

    // ----------------------------------------------------------------
    // Spieler löschen
    // ----------------------------------------------------------------
    private void BtnDeletePlayer_Click(object sender, RoutedEventArgs e)
    {
        List<PlayerDbRow> toDelete = _localRows.Where(r => r.IsSelected).ToList();

        // Fallback: delete highlighted row if no checkboxes active
        if (toDelete.Count == 0 && PlayerGrid.SelectedItem is PlayerDbRow highlighted)
            toDelete.Add(highlighted);

        if (toDelete.Count == 0) return;

        string confirmMsg = toDelete.Count == 1
            ? string.Format(LocalizationManager.T("Pdb_RemoveSingleConfirmFmt"), toDelete[0].FullName)
            : string.Format(LocalizationManager.T("Pdb_RemoveMulti_ConfirmFmt"), toDelete.Count);

        if (!AppDialog.Confirm(confirmMsg, LocalizationManager.T("Pdb_Remove_Title"))) return;

        try
        {
            int removed = 0;
            foreach (PlayerDbRow row in toDelete)
            {
                Player? player = _globalDb.Players.Find(row.PlayerId);
                if (player is null) continue;
                _globalDb.Players.Remove(player);
                removed++;
            }
            _globalDb.SaveChanges();
            TxtStatus.Text = removed == 1
                ? string.Format(LocalizationManager.T("Pdb_RemovedFmt"), toDelete[0].FullName)
                : string.Format(LocalizationManager.T("Pdb_RemovedMultiFmt"), removed);
            LoadLocalPlayers(TxtLocalFilter.Text);
        }
        catch (Exception ex)
        {
            AppDialog.Error(ex.Message, null);
        }
    }

    // ----------------------------------------------------------------
    // Datenbank leeren
    // ----------------------------------------------------------------
    private void BtnClearDatabase_Click(object sender, RoutedEventArgs e)
    {
        int total = _globalDb.Players.Count();

        if (total == 0)
        {
            AppDialog.Info(LocalizationManager.T("Pdb_AlreadyEmpty"),
                LocalizationManager.T("Pdb_NothingToClear"));
            return;
        }

        if (!AppDialog.Confirm(
                string.Format(LocalizationManager.T("Pdb_ClearConfirmFmt"), total),
                LocalizationManager.T("Pdb_Clear_Title")))
            return;

        try
        {
            _globalDb.Players.RemoveRange(_globalDb.Players.ToList());
            _globalDb.SaveChanges();
            TxtStatus.Text = string.Format(LocalizationManager.T("Pdb_ClearedFmt"), total);
            LoadLocalPlayers();
        }
        catch (Exception ex)
        {
            AppDialog.Error(ex.Message, null);
        }
    }

    // ----------------------------------------------------------------
    // DSB-Sync — alle lokalen Spieler mit DWZ-ID per Name abgleichen
    // ----------------------------------------------------------------
    private async void BtnSyncDatabase_Click(object sender, RoutedEventArgs e)
    {
        if (!OnlineFeatureGate.Ensure(Feature.FideListSync, LocalizationManager.T("Pdb_Gate_Sync"),
                LocalizationManager.T("Pdb_Gate_SyncBody"), LicenseEdition.Verein))
            return;

        var toSync = _globalDb.Players.Where(p => p.DwzId != null).ToList();
        if (toSync.Count == 0)
        {
            AppDialog.Info(
                LocalizationManager.T("Pdb_Sync_None"),
                LocalizationManager.T("Pdb_Sync_NoneTitle"));
            return;
        }

        if (!AppDialog.Confirm(
                string.Format(LocalizationManager.T("Pdb_Sync_ConfirmFmt"), toSync.Count),
                LocalizationManager.T("Pdb_Sync_Title")))
            return;

        BtnSyncDatabase.IsEnabled = false;
        TxtSyncStatus.Text = LocalizationManager.T("Pdb_Syncing");

        int updated = 0, skipped = 0, errors = 0;

        try
        {
            // Group by last name to minimise API calls
            var groups = toSync.GroupBy(p => p.LastName.ToLower()).ToList();

            foreach (var group in groups)
            {
                try
                {
                    List<Pribeno.Core.Models.Player> live =
                        await _dwzService.SearchAsync(group.Key, null);

                    var liveById = live
                        .Where(r => r.DwzId != null)
                        .ToDictionary(r => r.DwzId!, StringComparer.OrdinalIgnoreCase);

                    foreach (Player local in group)
                    {
                        Player? match = null;

                        if (local.DwzId != null)
                            liveById.TryGetValue(local.DwzId, out match);

                        match ??= live.FirstOrDefault(r =>
                            string.Equals(r.LastName,  local.LastName,  StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(r.FirstName, local.FirstName, StringComparison.OrdinalIgnoreCase));

                        if (match is not null)
                        {
                            local.DwzRating = match.DwzRating;
                            local.FideRating = match.FideRating;
                            // Geburtsjahr und FideId bleiben unangetastet.
                            local.Club = match.Club ?? local.Club;
                            local.Title = match.Title ?? local.Title;
                            if (local.DwzId == null && match.DwzId != null)
                                local.DwzId = match.DwzId;
                            updated++;
                        }
                        else
                        {
                            skipped++;
                        }
                    }
                }
                catch
                {
                    errors += group.Count();
                }

                TxtSyncStatus.Text =
                    string.Format(LocalizationManager.T("Pdb_Sync_ProgressFmt"), updated, skipped, errors);
            }

            _globalDb.SaveChanges();
            LoadLocalPlayers(TxtLocalFilter.Text);
            TxtSyncStatus.Text =
                string.Format(LocalizationManager.T("Pdb_Sync_ProgressFmt"), updated, skipped, errors);
        }
        catch (Exception ex)
        {
            AppDialog.Error(ex.Message, null);
            TxtSyncStatus.Text = LocalizationManager.T("Pdb_Sync_Failed");
        }
        finally
        {
            BtnSyncDatabase.IsEnabled = true;
        }
    }

    // ----------------------------------------------------------------
    // FIDE-Liste holen / erneuern
    // ----------------------------------------------------------------
    private async void BtnSyncFide_Click(object sender, RoutedEventArgs e)
    {
        BtnSyncFide.IsEnabled = false;
        BtnSyncDatabase.IsEnabled = false;
        try
        {
            bool imported = await FideSyncFlow.RunAsync(_globalDb, msg => TxtSyncStatus.Text = msg);
            if (imported)
                LoadLocalPlayers(TxtLocalFilter.Text);
        }
        finally
        {
            BtnSyncFide.IsEnabled = true;
            BtnSyncDatabase.IsEnabled = true;
            UpdateFideStaleBanner();
        }
    }

    private void UpdateFideStaleBanner()
    {
        if (BannerFideStale is null) return;
        BannerFideStale.Visibility = FideSyncFlow.IsStale ? Visibility.Visible : Visibility.Collapsed;
        TxtFideStale.Text = App.Settings.LastFideListSyncUtc is { } ts
            ? string.Format(LocalizationManager.T("Pdb_FideStale_BannerFmt"), FideSyncFlow.LastSyncDisplay)
            : LocalizationManager.T("Pdb_FideStale_Never");
    }

    // ----------------------------------------------------------------
    // Profil-Link im Browser öffnen
    // ----------------------------------------------------------------
    private void ProfileLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        if (e.Uri != null && e.Uri.IsAbsoluteUri &&
            (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps))
        {
            Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
        }
        e.Handled = true;
    }

    // ----------------------------------------------------------------
    // Page unload — dispose global DB context
    // ----------------------------------------------------------------
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        _globalDb.Dispose();
    }

    // ----------------------------------------------------------------
    // Helpers
    // ----------------------------------------------------------------
    private bool IsDuplicate(PlayerDbRow row)
    {
        // FIDE-ID zuerst, dann DwzId.
        if (!string.IsNullOrWhiteSpace(row.FideId))
            if (_globalDb.Players.Any(p => p.FideId == row.FideId)) return true;

        if (row.DwzId != null)
            if (_globalDb.Players.Any(p => p.DwzId == row.DwzId)) return true;

        // Fallback: exact name + club match.
        if (!string.IsNullOrEmpty(row.FirstName))
            return _globalDb.Players.Any(p =>
                p.FirstName == row.FirstName &&
                p.LastName  == row.LastName &&
                p.Club      == row.Club);

        return false;
    }

    private void SaveToDb(PlayerDbRow row)
    {
        _globalDb.Players.Add(new Player
        {
            FirstName       = row.FirstName,
            LastName        = row.LastName,
            DwzRating       = row.DwzRating,
            FideRating      = row.FideRating,
            FideId          = row.FideId,
            DwzId           = row.DwzId,
            Club            = row.Club,
            Title           = row.Title,
            BirthYear       = row.BirthYear,
            FederationCode  = row.FederationCode
        });
    }

    // ----------------------------------------------------------------
    // Import-Hilfe-Fenster
    // ----------------------------------------------------------------
    private void BtnImportHelp_Click(object sender, RoutedEventArgs e)
    {
        var win = new ImportHelpWindow { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    // ----------------------------------------------------------------
    // Import-Knopf
    // ----------------------------------------------------------------
    private void BtnImportPlayers_Click(object sender, RoutedEventArgs e)
    {
        if (!LicenseService.Instance.IsFeatureEnabled(Feature.ClubImport))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("Pdb_Gate_ImportName"),
                LocalizationManager.T("Pdb_Gate_ImportBody"), LicenseEdition.Verein);
            return;
        }

        OpenFileDialog dlg = new()
        {
            Title            = LocalizationManager.T("Pdb_Import_Title"),
            Filter           = LocalizationManager.T("Pdb_Import_Filter"),
            InitialDirectory = DatabaseFactory.DefaultDirectory
        };

        if (dlg.ShowDialog() != true) return;

        (List<ImportedPlayer> parsed, string? parseError) = PlayerImportService.ParseFile(dlg.FileName);
        if (parseError is not null)
        {
            AppDialog.Error(parseError, LocalizationManager.T("Pdb_Import_FailedTitle"));
            return;
        }

        if (parsed.Count == 0)
        {
            AppDialog.Info(LocalizationManager.T("Pdb_Import_Empty"),
                LocalizationManager.T("Pdb_Import_EmptyTitle"));
            return;
        }

        // Alle vorhandenen Spieler in den Speicher laden (einmalig)
        List<Pribeno.Core.Models.Player> allPlayers = _globalDb.Players.ToList();

        List<ImportPreviewRow> rows = parsed.Select(p => new ImportPreviewRow
        {
            Source         = p,
            ExistingPlayer = FindIn(allPlayers, p)
        }).ToList();

        ImportPreviewWindow preview = new(rows) { Owner = Window.GetWindow(this) };
        preview.ShowDialog();
        if (!preview.Confirmed) return;

        int added = 0, updated = 0, capacityBlocked = 0;
        int remaining = RemainingDbCapacity();

        foreach (ImportPreviewRow row in rows)
        {
            if (!row.IsDuplicate)
            {
                if (remaining <= 0) { capacityBlocked++; continue; }
                _globalDb.Players.Add(new Player
                {
                    LastName       = row.Source.LastName,
                    FirstName      = row.Source.FirstName,
                    DwzRating      = row.Source.DwzRating,
                    FideRating     = row.Source.FideRating,
                    FideId         = row.Source.FideId,
                    DwzId          = row.Source.DwzId,
                    Club           = row.Source.Club,
                    BirthYear      = row.Source.BirthYear,
                    Title          = row.Source.Title,
                    FederationCode = row.Source.FederationCode
                });
                remaining--;
                added++;
            }
            else if (row.IsUpdate && row.ExistingPlayer is not null)
            {
                var existing = row.ExistingPlayer;
                if (row.Source.DwzRating  is > 0) existing.DwzRating  = row.Source.DwzRating;
                if (row.Source.FideRating is > 0) existing.FideRating = row.Source.FideRating;
                if (!string.IsNullOrWhiteSpace(row.Source.Club))  existing.Club  = row.Source.Club;
                if (!string.IsNullOrWhiteSpace(row.Source.Title)) existing.Title = row.Source.Title;
                if (row.Source.BirthYear  is > 0) existing.BirthYear  = row.Source.BirthYear;
                if (!string.IsNullOrWhiteSpace(row.Source.FideId) && existing.FideId == null)
                    existing.FideId = row.Source.FideId;
                if (!string.IsNullOrWhiteSpace(row.Source.DwzId) && existing.DwzId == null)
                    existing.DwzId = row.Source.DwzId;
                updated++;
            }
        }

        _globalDb.SaveChanges();
        LoadLocalPlayers(TxtLocalFilter.Text);
        TxtStatus.Text = string.Format(LocalizationManager.T("Pdb_ImportDoneFmt"), added, updated);
        if (capacityBlocked > 0)
        {
            TxtStatus.Text += $"  ·  " + string.Format(LocalizationManager.T("Pdb_ImportCapacitySkippedFmt"), capacityBlocked);
            ShowDbLimitPrompt();
        }
    }

    /// <summary>
    /// Sucht einen importierten Spieler in der vorhandenen Liste — zuerst per DwzId,
    /// sonst per Vor- und Nachname (ohne Beachtung der Groß-/Kleinschreibung).
    /// </summary>
    private static Player? FindIn(List<Player> allPlayers, ImportedPlayer p)
    {
        if (!string.IsNullOrWhiteSpace(p.DwzId))
        {
            string dwzId = p.DwzId.Trim();
            Player? byId = allPlayers.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.DwzId) && x.DwzId.Trim() == dwzId);
            if (byId is not null) return byId;
        }

        return allPlayers.FirstOrDefault(x =>
            string.Equals(x.LastName,  p.LastName,  StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.FirstName, p.FirstName, StringComparison.OrdinalIgnoreCase));
    }


    // ----------------------------------------------------------------
    // Vereinspanel: State je Vereinsgruppe
    // ----------------------------------------------------------------
    private sealed class ClubGroupState
    {
        public required ClubResult    Club         { get; init; }
        public required StackPanel    Content      { get; init; }
        public required TextBlock     Chevron      { get; init; }
        public required TextBlock     CountBlock   { get; init; }
        public required Button        AddAllButton { get; init; }
        public bool IsLoaded { get; set; }

        public List<PlayerDbRow> MemberRows { get; set; } = [];
    }
}
