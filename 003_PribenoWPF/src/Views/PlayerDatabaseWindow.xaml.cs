/*
 * Window for browsing, filtering, editing and deleting players in the global player database, and
 * for bringing DSB player or club search results and rating updates into it. The window opens its
 * own global context in the constructor and disposes it in OnClosed. Each search, edit, delete,
 * sync or clear reuses that one context and then calls LoadLocalPlayers with the current filter
 * text, so the grid shows saved changes without losing the filter. Search result windows and edit
 * windows are modal and receive the same context, so anything they save shows up in the reload
 * that follows.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

public partial class PlayerDatabaseWindow : MetroWindow
{
    /// <summary>
    /// Context opened by this window and disposed when the window closes; the search result and
    /// edit windows work on it too.
    /// </summary>
    private readonly AppDbContext _globalDb;
    private readonly AppDbContext? _tournamentDb;
    private readonly Tournament? _tournament;
    private readonly DwzService _dwzService = new();
    private List<PlayerDbRow> _localRows = new();

    public PlayerDatabaseWindow(AppDbContext tournamentDb)
    {
        InitializeComponent();
        _globalDb       = DatabaseFactory.OpenPlayerDatabase();
        _tournamentDb   = tournamentDb;
        // Null-conditional, so this is null when no context is passed, and also when the database
        // has no tournament.
        _tournament     = tournamentDb?.Tournaments.FirstOrDefault();

        LoadLocalPlayers();
    }

    /// <summary>
    /// Rebuilds the grid from the global context, optionally filtered by a case-insensitive
    /// substring match on last name, first name or club.
    /// </summary>
    private void LoadLocalPlayers(string? filter = null)
    {
        // AsEnumerable makes the filter, sort and limit run in memory over every player loaded
        // from the database.
        var q = _globalDb.Players.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(filter))
        {
            var f = filter.ToLower();
            q = q.Where(p =>
                p.LastName.ToLower().Contains(f) ||
                p.FirstName.ToLower().Contains(f) ||
                (p.Club?.ToLower().Contains(f) ?? false));
        }

        // Sorting happens before Take, so with 250 matches the grid shows the first 100 by last
        // name, then first name, and the status reads "100 Spieler angezeigt".
        _localRows = q.OrderBy(p => p.LastName).ThenBy(p => p.FirstName)
                      .Take(100)
                      .Select(p => new PlayerDbRow(p))
                      .ToList();

        PlayerGrid.ItemsSource = new ObservableCollection<PlayerDbRow>(_localRows);
        TxtStatus.Text = $"{_localRows.Count} Spieler angezeigt";
        // The grid is replaced with a new collection and nothing is selected, so delete stays
        // disabled until a new selection is made.
        BtnDeletePlayer.IsEnabled = false;
    }

    // ── Lokale Datenbank ──────────────────────────────────────

    private void TxtLocalFilter_TextChanged(object sender, TextChangedEventArgs e)
        => LoadLocalPlayers(TxtLocalFilter.Text);

    // ── DSB-Suche ─────────────────────────────────────────────

    private async void BtnDsbSearch_Click(object sender, RoutedEventArgs e)
        => await SearchDsbPlayerAsync();

    private async void TxtDsbQuery_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await SearchDsbPlayerAsync();
    }

    private async Task SearchDsbPlayerAsync()
    {
        string query = TxtDsbQuery.Text.Trim();
        // The length is checked after trimming, so an input of "Li " counts as 2 characters and is
        // rejected without calling the service.
        if (query.Length < 3) { TxtDsbStatus.Text = "Mindestens 3 Zeichen."; return; }

        TxtDsbStatus.Text = "Suche läuft …";
        // Disabled until the finally block, so Enter or a click cannot start a second search while
        // one is running.
        BtnDsbSearch.IsEnabled = false;

        try
        {
            var results = await _dwzService.SearchAsync(query);
            TxtDsbStatus.Text = results.Count == 0
                ? "Keine Treffer."
                : $"{results.Count} Treffer";

            // The result window opens even when there are zero hits; it gets the shared context,
            // so players it adds appear after the reload below.
            var win = new DsbSearchResultWindow(_globalDb, _dwzService) { Owner = this };
            win.ShowPlayerResults(results, query);
            win.ShowDialog();
            LoadLocalPlayers(TxtLocalFilter.Text);
        }
        catch (Exception ex)
        {
            TxtDsbStatus.Text = "Fehler: " + ex.Message;
        }
        finally
        {
            BtnDsbSearch.IsEnabled = true;
        }
    }

    private async void BtnClubSearch_Click(object sender, RoutedEventArgs e)
        => await SearchDsbClubAsync();

    private async void TxtClubQuery_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await SearchDsbClubAsync();
    }

    /// <summary>
    /// Does the same as SearchDsbPlayerAsync, but searches clubs and reports to the club status
    /// text.
    /// </summary>
    private async Task SearchDsbClubAsync()
    {
        string query = TxtClubQuery.Text.Trim();
        if (query.Length < 3) { TxtClubStatus.Text = "Mindestens 3 Zeichen."; return; }

        TxtClubStatus.Text     = "Suche läuft …";
        BtnClubSearch.IsEnabled = false;

        try
        {
            var results = await _dwzService.SearchClubsAsync(query);
            TxtClubStatus.Text = results.Count == 0
                ? "Kein Verein gefunden."
                : $"{results.Count} Verein(e) gefunden";

            var win = new DsbSearchResultWindow(_globalDb, _dwzService) { Owner = this };
            win.ShowClubResults(results, query);
            win.ShowDialog();
            LoadLocalPlayers(TxtLocalFilter.Text);
        }
        catch (Exception ex)
        {
            TxtClubStatus.Text = "Fehler: " + ex.Message;
        }
        finally
        {
            BtnClubSearch.IsEnabled = true;
        }
    }

    // ── Einzel manuell anlegen / bearbeiten ───────────────────

    private void PlayerGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => BtnDeletePlayer.IsEnabled = PlayerGrid.SelectedItem is PlayerDbRow;

    private void PlayerGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PlayerGrid.SelectedItem is not PlayerDbRow row) return;
        EditLocalPlayer(row);
    }

    private void BtnAddManual_Click(object sender, RoutedEventArgs e)
    {
        // Passing null as the third argument opens the edit window for a new player.
        var win = new PlayerEditWindow(_globalDb, null, null) { Owner = this };
        if (win.ShowDialog() == true) LoadLocalPlayers(TxtLocalFilter.Text);
    }

    private void EditLocalPlayer(PlayerDbRow row)
    {
        // Find returns null when the row's player no longer exists, for example after it was
        // removed from another window; the edit is then skipped.
        var gPlayer = _globalDb.Players.Find(row.PlayerId);
        if (gPlayer == null) return;

        // A new TournamentPlayer wrapping the global player, used only so the edit window can take
        // an entry.
        var entryProxy = new TournamentPlayer { Player = gPlayer };
        var win = new PlayerEditWindow(_globalDb, null, entryProxy) { Owner = this };

        if (win.ShowDialog() == true) LoadLocalPlayers(TxtLocalFilter.Text);
    }

    private void BtnDeletePlayer_Click(object sender, RoutedEventArgs e)
    {
        if (PlayerGrid.SelectedItem is not PlayerDbRow row) return;
        var player = _globalDb.Players.Find(row.PlayerId);
        if (player == null) return;

        if (!AppDialog.Confirm(
                $"Spieler \"{row.FullName}\" dauerhaft aus der globalen Datenbank entfernen?\n\n" +
                "Dieser Vorgang kann nicht rückgängig gemacht werden.",
                "Spieler entfernen"))
            return;

        try
        {
            _globalDb.Players.Remove(player);
            _globalDb.SaveChanges();
            TxtStatus.Text = $"\"{row.FullName}\" aus der Datenbank entfernt.";
            LoadLocalPlayers(TxtLocalFilter.Text);
        }
        catch (Exception ex)
        {
            // A failed SaveChanges leaves the entity marked Deleted; resetting it to Unchanged
            // stops a later SaveChanges on this shared context, such as the sync's, from removing
            // it.
            if (_globalDb.Entry(player).State == EntityState.Deleted)
                _globalDb.Entry(player).State = EntityState.Unchanged;
            AppDialog.Error("Fehler:\n" + ex.Message, "Fehler");
        }
    }

    private async void BtnSyncDatabase_Click(object sender, RoutedEventArgs e)
    {
        // Only players with a DWZ id are loaded, and they are tracked, so the rating changes made
        // below are written by the single SaveChanges after the loop.
        var players = _globalDb.Players
            .Where(p => p.DwzId != null)
            .ToList();

        if (players.Count == 0)
        {
            AppDialog.Info("Keine Spieler mit DWZ-ID in der Datenbank vorhanden.",
                "Nichts zu synchronisieren");
            return;
        }

        if (!AppDialog.Confirm(
                $"{players.Count} Spieler mit DWZ-ID werden mit der DSB-Datenbank abgeglichen.\n\n" +
                "DWZ, ELO und Vereinszugehörigkeit werden aktualisiert. Fortfahren?",
                "Datenbank synchronisieren"))
            return;

        BtnSyncDatabase.IsEnabled = false;
        TxtSyncStatus.Text = "Synchronisierung läuft …";

        int updated = 0, skipped = 0, errors = 0;

        try
        {
            // Gruppiere nach Nachname, suche jede Gruppe einmal
            var grouped = players.GroupBy(p => p.LastName.ToLower()).ToList();

            foreach (var group in grouped)
            {
                try
                {
                    // One service call per lowercase last name; three local players named Müller
                    // cause one search for "müller".
                    var searchResults = await _dwzService.SearchAsync(group.Key);
                    // Keys compare case-insensitively; if the results hold the same DwzId twice,
                    // ToDictionary throws and the inner catch counts the whole group as errors.
                    var byDwz = searchResults
                        .Where(r => r.DwzId != null)
                        .ToDictionary(r => r.DwzId!, StringComparer.OrdinalIgnoreCase);

                    foreach (var local in group)
                    {
                        Player? found = null;
                        // A DwzId match comes first; if it fails, the fallback is a
                        // case-insensitive exact match on both last and first name.
                        if (local.DwzId != null) byDwz.TryGetValue(local.DwzId, out found);
                        found ??= searchResults.FirstOrDefault(r =>
                            string.Equals(r.LastName, local.LastName, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(r.FirstName, local.FirstName, StringComparison.OrdinalIgnoreCase));

                        if (found != null)
                        {
                            // Ratings are overwritten even when the search result has none, while
                            // club and title keep the local value if the result has null.
                            local.DwzRating = found.DwzRating;
                            local.FideRating = found.FideRating;
                            local.Club = found.Club ?? local.Club;
                            local.Title = found.Title ?? local.Title;
                            if (local.DwzId == null && found.DwzId != null)
                                local.DwzId = found.DwzId;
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
                    // For example, a failed search for a group of 3 players adds 3 to errors, and
                    // the remaining groups still run.
                    errors += group.Count();
                }

                // Updated after each group; the awaits give control back to the UI thread, so the
                // progress text is drawn while the sync runs.
                TxtSyncStatus.Text = $"Aktualisiert: {updated}  Nicht gefunden: {skipped}  Fehler: {errors}";
            }

            // Saved once for all groups; if this throws, the outer catch reports the failure and
            // the changed values stay tracked in the context.
            _globalDb.SaveChanges();
            LoadLocalPlayers(TxtLocalFilter.Text);
            TxtSyncStatus.Text = $"Fertig: {updated} aktualisiert, {skipped} nicht gefunden, {errors} Fehler.";
        }
        catch (Exception ex)
        {
            AppDialog.Error("Fehler:\n" + ex.Message, "Fehler");
            TxtSyncStatus.Text = "Synchronisierung fehlgeschlagen.";
        }
        finally
        {
            BtnSyncDatabase.IsEnabled = true;
        }
    }

    private void BtnClearDatabase_Click(object sender, RoutedEventArgs e)
    {
        int count = _globalDb.Players.Count();
        if (count == 0) { AppDialog.Info("Die Spielerdatenbank ist bereits leer.", "Hinweis"); return; }

        if (!AppDialog.Confirm(
                $"Alle {count} Spieler aus der globalen Datenbank unwiderruflich löschen?\n\n" +
                "Turnier-Daten bleiben unberührt.", "Datenbank leeren"))
            return;

        try
        {
            // Every player is loaded into the change tracker so RemoveRange can mark each one
            // Deleted before the single save.
            _globalDb.Players.RemoveRange(_globalDb.Players.ToList());
            _globalDb.SaveChanges();
            LoadLocalPlayers();
            TxtStatus.Text = "Datenbank geleert.";
        }
        catch (Exception ex)
        {
            // Resets every player still marked Deleted, for the same reason as the single-player
            // delete, so the shared context is not left with a pending mass delete.
            foreach (var entry in _globalDb.ChangeTracker.Entries<Player>().Where(x => x.State == EntityState.Deleted).ToList())
                entry.State = EntityState.Unchanged;
            AppDialog.Error("Fehler:\n" + ex.Message, "Fehler");
        }
    }

    private void ProfileLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the URI to the system's default handler; Handled stops the
        // hyperlink from navigating on its own.
        if (e.Uri != null)
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Only the global context opened in the constructor is disposed here; the tournament
        // context passed in is left alone.
        _globalDb.Dispose();
    }
}
