/*
 * Lists players from the global database and copies the selected ones into the tournament database
 * as tournament entries. LoadPlayers filters and sorts the global players into _rows, which backs
 * both the grid and all selection logic. UpdateButton refreshes the add button from the current
 * selection. BtnAdd_Click re-reads each selected player by Id and passes it to AddToTournament.
 * That method skips players already entered, reuses or creates a local Player copy, and appends a
 * TournamentPlayer with the next starting rank. Reads come from _globalDb, and writes go only to
 * _tournamentDb.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;
using Pribeno.Data;

namespace Pribeno.WPF.Views;

/// <summary>
/// Zeigt alle Spieler der globalen Datenbank und erlaubt das Hinzufügen
/// zum aktuellen Turnier. Spieler, die bereits im Turnier sind, werden
/// nicht erneut eingetragen (kein Doppeleintrag).
/// </summary>
public partial class TournamentPlayerPickerWindow : MahApps.Metro.Controls.MetroWindow
{
    private readonly AppDbContext _globalDb;
    private readonly AppDbContext _tournamentDb;
    private readonly Tournament   _tournament;
    /// <summary>
    /// Holds exactly the rows the grid shows and is rebuilt on every filter change, so select-all
    /// and the button count cover only filtered rows.
    /// </summary>
    private List<PlayerDbRow>     _rows = new();

    public TournamentPlayerPickerWindow(
        AppDbContext globalDb,
        AppDbContext tournamentDb,
        Tournament   tournament)
    {
        InitializeComponent();
        _globalDb     = globalDb;
        _tournamentDb = tournamentDb;
        _tournament   = tournament;

        TxtSubtitle.Text = $"Turnier: {tournament.Name}  –  Nur Spieler aus der globalen Datenbank auswählbar";
        LoadPlayers();
    }

    private void LoadPlayers(string? filter = null)
    {
        // AsEnumerable makes the filtering, sorting and 300-row limit below run in memory over all
        // loaded global players.
        var players = _globalDb.Players.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(filter))
        {
            // A case-insensitive substring match on last name, first name or club, with a null
            // club treated as empty; the filter "MÜL" matches "Müller".
            var f = filter.ToLower();
            players = players.Where(p =>
                p.LastName.ToLower().Contains(f)  ||
                p.FirstName.ToLower().Contains(f) ||
                (p.Club ?? "").ToLower().Contains(f));
        }

        // Only the first 300 matches, ordered by last name and then first name, are listed.
        _rows = players
            .OrderBy(p => p.LastName).ThenBy(p => p.FirstName)
            .Take(300)
            .Select(p => new PlayerDbRow(p))
            .ToList();

        PlayerGrid.ItemsSource = new ObservableCollection<PlayerDbRow>(_rows);
        UpdateButton();
    }

    private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e)
        => LoadPlayers(TxtFilter.Text);

    private void PlayerCheckbox_Click(object sender, RoutedEventArgs e) => UpdateButton();

    private void ChkSelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox chk) return;
        // A null (indeterminate) state counts as unchecked, so it clears every visible row.
        bool isChecked = chk.IsChecked == true;
        foreach (var row in _rows)
            row.IsSelected = isChecked;
        UpdateButton();
    }

    private void UpdateButton()
    {
        int count = _rows.Count(r => r.IsSelected);
        BtnAdd.IsEnabled = count > 0;
        BtnAdd.Content   = count > 1 ? $"Markierte zum Turnier hinzufügen ({count})" : "Markierte zum Turnier hinzufügen";
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        var selected = _rows.Where(r => r.IsSelected).ToList();
        if (!selected.Any()) return;

        int added = 0;
        string? error = null;
        foreach (var row in selected)
        {
            // Re-read from the global context; a player that is no longer found is skipped without
            // counting as added or as an error.
            var globalPlayer = _globalDb.Players.Find(row.PlayerId);
            if (globalPlayer == null) continue;
            try
            {
                if (AddToTournament(globalPlayer)) added++;
            }
            catch (Exception ex)
            {
                // Only the last error message is kept, and the loop goes on with the remaining
                // players.
                error = ex.GetBaseException().Message;
            }
        }

        // Alle Markierungen zurücksetzen
        foreach (var r in _rows) r.IsSelected = false;
        // Selections are cleared after every attempt, whether or not each player was added.
        UpdateButton();

        // Status anzeigen
        TxtStatus.Text = error != null
            ? $"{added} von {selected.Count} Spieler(n) zum Turnier hinzugefügt. Fehler: {error}"
            : selected.Count == 1
            ? (added == 1 ? $"{selected[0].FullName} zum Turnier hinzugefügt." : $"{selected[0].FullName} ist bereits im Turnier.")
            : $"{added} von {selected.Count} Spieler(n) zum Turnier hinzugefügt.";
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Fügt einen globalen Spieler zum aktuellen Turnier hinzu.
    /// Erstellt im Turnier-DB einen flachen Kopie (keine Navigation-Property-Konflikte).
    /// Gibt <c>true</c> zurück wenn der Spieler neu hinzugefügt wurde,
    /// <c>false</c> wenn er bereits im Turnier ist.
    /// </summary>
    private bool AddToTournament(Player globalPlayer)
    {
        // On an exception, unsaved additions are discarded and the exception is passed on to
        // the caller.
        try
        {
            // Prüfen ob Spieler bereits im Turnier ist
            var alreadyInTournament = _tournamentDb.TournamentPlayers
                .Any(tp => tp.TournamentId == _tournament.Id &&
                          (globalPlayer.DwzId != null
                              ? tp.Player.DwzId == globalPlayer.DwzId
                              : tp.Player.LastName == globalPlayer.LastName && tp.Player.FirstName == globalPlayer.FirstName));
            // Players count as duplicates by DwzId when the global player has one, otherwise by
            // exact first and last name; so two different players with the same name and no DwzId
            // count as one.
            if (alreadyInTournament)
                return false;

            // Spieler in der Turnier-DB suchen oder neu anlegen
            var tournamentPlayer = globalPlayer.DwzId != null
                ? _tournamentDb.Players.FirstOrDefault(p => p.DwzId == globalPlayer.DwzId)
                : null;

            // Without a DwzId no lookup is made, so a new local Player is always created once the
            // duplicate check passes.
            if (tournamentPlayer == null)
            {
                tournamentPlayer = new Player
                {
                    FirstName  = globalPlayer.FirstName,
                    LastName   = globalPlayer.LastName,
                    DwzRating  = globalPlayer.DwzRating,
                    FideRating = globalPlayer.FideRating,
                    FideId     = globalPlayer.FideId,
                    DwzId      = globalPlayer.DwzId,
                    Club       = globalPlayer.Club,
                    Title      = globalPlayer.Title,
                    BirthYear  = globalPlayer.BirthYear
                };
                _tournamentDb.Players.Add(tournamentPlayer);
                // Saved at once so that tournamentPlayer.Id holds the stored key before the
                // TournamentPlayer refers to it.
                _tournamentDb.SaveChanges();
            }

            // StartingRank: nächste freie Position
            int nextRank = _tournamentDb.TournamentPlayers
                .Where(tp => tp.TournamentId == _tournament.Id)
                .Select(tp => (int?)tp.StartingRank)
                .Max() ?? 0;
            // The highest existing rank plus one; with no entries Max returns null, which becomes
            // 0 and then 1, and ranks 1 to 8 give 9. Gaps are not refilled.
            nextRank++;

            // RatingAtStart: je nach Turnier-Wertungssystem
            int? rating = _tournament.RatingSystem == Pribeno.Core.Models.RatingSystem.Fide
                ? globalPlayer.FideRating
                : globalPlayer.DwzRating;

            // RatingAtStart uses the FIDE rating in FIDE tournaments and the DWZ rating otherwise,
            // taken from the global record; it may be null.
            var tp = new TournamentPlayer
            {
                TournamentId  = _tournament.Id,
                PlayerId      = tournamentPlayer.Id,
                StartingRank  = nextRank,
                RatingAtStart = rating,
            };
            _tournamentDb.TournamentPlayers.Add(tp);
            _tournamentDb.SaveChanges();
            return true;
        }
        catch
        {
            // Every entity in the Added state is detached, so a later SaveChanges on this shared
            // context does not retry it. ToList takes the snapshot before any states change.
            foreach (var entry in _tournamentDb.ChangeTracker.Entries().Where(en => en.State == EntityState.Added).ToList())
                entry.State = EntityState.Detached;
            // A bare throw rethrows the exception with its stack intact to BtnAdd_Click, which
            // records the message.
            throw;
        }
    }
}
