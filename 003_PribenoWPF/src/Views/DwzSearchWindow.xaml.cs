/*
 * Searches a rating service for players by name and enrolls a chosen result into the given
 * tournament. A search needs at least three trimmed characters and replaces the grid contents.
 * Double-click or the select button enrolls the grid's selected player. Enrollment reuses a stored
 * player with the same DwzId, appends at the next starting rank and records the rating from the
 * tournament's rating system. Search errors appear in the status text, enrollment errors in a
 * dialog.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using MahApps.Metro.Controls;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views
{
    public partial class DwzSearchWindow : MetroWindow
    {
        private readonly AppDbContext _db;
        private readonly DwzService _dwzService = new();
        private readonly Tournament _tournament;

        public DwzSearchWindow(AppDbContext db, Tournament tournament)
        {
            InitializeComponent();
            _db         = db;
            _tournament = tournament;
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e) => await SearchAsync();
        private async void TxtSearch_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) await SearchAsync(); }

        private async Task SearchAsync()
        {
            var query = TxtSearchQuery.Text.Trim();
            if (query.Length < 3)
            {
                TxtStatus.Text = "Mindestens 3 Zeichen eingeben.";
                return;
            }

            TxtStatus.Text = "Suche läuft...";
            // Clears old results first, so a failed search leaves the grid empty.
            ResultGrid.ItemsSource = null;

            try
            {
                var results = await _dwzService.SearchAsync(query);
                ResultGrid.ItemsSource = new ObservableCollection<Player>(results);
                TxtStatus.Text = $"{results.Count} Treffer";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Fehler: " + ex.Message;
            }
        }

        private void AddSelectedPlayer()
        {
            if (ResultGrid.SelectedItem is not Player selected) return;

            try
            {
                // Finds the highest starting rank in this tournament, or 0 when there are none.
                // Existing ranks 1 to 4 give the new player rank 5.
                var maxRank = _db.TournamentPlayers
                    .Where(tp => tp.TournamentId == _tournament.Id)
                    .Select(tp => (int?)tp.StartingRank)
                    .Max() ?? 0;

                int? rating = _tournament.RatingSystem == RatingSystem.Fide
                    ? selected.FideRating
                    : selected.DwzRating;

                // Spieler anlegen oder vorhandenen verwenden
                var existing = _db.Players.FirstOrDefault(p =>
                    p.DwzId == selected.DwzId && selected.DwzId != null);

                // Runs only for an already stored player, since a new one cannot be enrolled yet.
                if (existing != null && _db.TournamentPlayers.Any(tp =>
                        tp.TournamentId == _tournament.Id && tp.Player.DwzId == existing.DwzId))
                {
                    TxtStatus.Text = $"{selected.FullName} ist bereits im Turnier.";
                    return;
                }

                if (existing == null)
                {
                    // The search result object itself becomes tracked and is inserted.
                    _db.Players.Add(selected);
                    existing = selected;
                }

                _db.TournamentPlayers.Add(new TournamentPlayer
                {
                    Tournament   = _tournament,
                    Player       = existing,
                    StartingRank = maxRank + 1,
                    RatingAtStart = rating
                });

                _db.SaveChanges();
                TxtStatus.Text = $"{selected.FullName} hinzugefügt.";
                // Clears the results after success, so a repeated click finds nothing selected.
                ResultGrid.ItemsSource = null;
            }
            catch (Exception ex)
            {
                AppDialog.Error($"Fehler beim Hinzufügen:\n{ex.Message}", "Fehler");
            }
        }

        private void ResultGrid_DoubleClick(object sender, MouseButtonEventArgs e) => AddSelectedPlayer();
        private void BtnSelect_Click(object sender, RoutedEventArgs e) => AddSelectedPlayer();

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
