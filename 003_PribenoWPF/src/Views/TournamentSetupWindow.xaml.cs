/*
 * Collects a new tournament's settings in a dialog, maps the mode and rating combo boxes to enum
 * values, works out the round count for each mode, and saves one Tournament row through the shared
 * context. Choosing a mode shows or hides the round-robin, team, rounds and bracket controls and
 * updates the round-robin hint. The dialog result is true only after the row is saved; cancelling
 * sets it to false and leaves the database untouched.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using MahApps.Metro.Controls;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views
{
    public partial class TournamentSetupWindow : MetroWindow
    {
        private readonly AppDbContext _db;

        public TournamentSetupWindow(AppDbContext db)
        {
            InitializeComponent();
            _db = db;
            // Both dates start on today; if the start date is cleared, saving stores today
            // instead, while a cleared end date is saved as empty.
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                AppDialog.Warn("Bitte einen Turniernamen eingeben.", "Pflichtfeld");
                return;
            }

            // A team tournament is a Swiss tournament with the team flag.
            bool isTeam = CmbMode.SelectedIndex == 3;
            var mode = CmbMode.SelectedIndex switch
            {
                1 => TournamentMode.RoundRobin,
                2 => TournamentMode.Knockout,
                _ => TournamentMode.Swiss
            };

            // Index 0 and any unlisted index fall back to FIDE, the same as index 2.
            var ratingSystem = CmbRating.SelectedIndex switch
            {
                1  => RatingSystem.Dwz,
                2  => RatingSystem.Fide,
                _  => RatingSystem.Fide
            };

            // The double flag is stored only for round robin, whatever state the checkbox is in.
            var isDoubleRR = mode == TournamentMode.RoundRobin && (ChkDoubleRR.IsChecked ?? false);

            // An empty board field falls back to the application default, and the value is
            // truncated to an integer.
            var teamBoardCount    = (int)(NumTeamBoards.Value ?? App.Settings.Defaults.TeamBoardCount);
            var teamIsRoundRobin  = RbSetupTeamRR.IsChecked == true;

            int bracketSize = 0;
            int totalRounds;
            if (mode == TournamentMode.Knockout)
            {
                bracketSize = GetSelectedBracketSize();
                // The bracket size sets the round count: 8 gives 3 and 16 gives 4. A size of 12
                // gives 3.58, truncated to 3, and sizes below 2 are raised to 2, giving 1.
                totalRounds = (int)Math.Log2(Math.Max(bracketSize, 2));
            }
            else if (mode == TournamentMode.RoundRobin || isTeam)
            {
                // Round robin and team tournaments store 0; the hint text tells the user the count
                // is set when pairings are drawn.
                totalRounds = 0;
            }
            else
            {
                totalRounds = (int)(NumRounds.Value ?? 7);
            }

            // Non-team tournaments always store 4 boards and a false team round-robin flag.
            var t = new Tournament
            {
                Name            = TxtName.Text.Trim(),
                Location        = TxtLocation.Text.Trim(),
                Arbiter         = TxtArbiter.Text.Trim(),
                StartDate       = DpStart.SelectedDate ?? DateTime.Today,
                EndDate         = DpEnd.SelectedDate,
                Mode            = mode,
                RatingSystem    = ratingSystem,
                TotalRounds     = totalRounds,
                BracketSize     = bracketSize,
                IsDoubleRoundRobin = isDoubleRR,
                IsTeamTournament = isTeam,
                TeamBoardCount  = isTeam ? teamBoardCount : 4,
                TeamIsRoundRobin= isTeam && teamIsRoundRobin
            };
            _db.Tournaments.Add(t);
            _db.SaveChanges();

            // Setting DialogResult tells the ShowDialog caller that a tournament was created and
            // saved.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CmbMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The handler can fire while the XAML is still loading, before the panels below exist,
            // so it returns until they have been created.
            if (PanelRROptions == null) return;

            bool isRR   = CmbMode.SelectedIndex == 1;
            bool isKO   = CmbMode.SelectedIndex == 2;
            bool isTeam = CmbMode.SelectedIndex == 3;

            PanelRROptions.Visibility   = isRR   ? Visibility.Visible : Visibility.Collapsed;
            PanelTeamOptions.Visibility = isTeam ? Visibility.Visible : Visibility.Collapsed;

            // Doppelrundig nur für RR sinnvoll
            if (!isRR) ChkDoubleRR.IsChecked = false;

            // Rundenfeld je nach Modus ausblenden (K.O. und RR brauchen es nicht)
            bool showRounds = !isRR && !isKO && !isTeam;
            // The rounds field is visible only for plain Swiss, the one mode whose round count is
            // read from it on save.
            PanelRoundsColumn.Visibility  = showRounds ? Visibility.Visible : Visibility.Collapsed;
            CmbKoBracket.Visibility        = isKO       ? Visibility.Visible : Visibility.Collapsed;

            if (isKO)
                AutoSelectKoBracket();

            if (isTeam)
            {
                // Each switch to team mode resets the board count and the Swiss or round-robin
                // choice to the application defaults, overwriting earlier edits.
                NumTeamBoards.Value       = App.Settings.Defaults.TeamBoardCount;
                RbSetupTeamSwiss.IsChecked = !App.Settings.Defaults.TeamIsRoundRobin;
                RbSetupTeamRR.IsChecked    =  App.Settings.Defaults.TeamIsRoundRobin;
            }

            UpdateRRHint();
        }

        private void AutoSelectKoBracket()
        {
        }

        /// <summary>
        /// Reads the size from the selected bracket item's Tag and returns 8 when nothing is
        /// selected or the Tag does not parse as an integer.
        /// </summary>
        private int GetSelectedBracketSize()
        {
            if (CmbKoBracket.SelectedItem is System.Windows.Controls.ComboBoxItem item)
                if (int.TryParse(item.Tag?.ToString(), out int size))
                    return size;
            return 8;
        }

        private void ChkDoubleRR_Changed(object sender, RoutedEventArgs e) => UpdateRRHint();

        private void UpdateRRHint()
        {
            if (TxtRRHint == null) return;
            bool isDouble = ChkDoubleRR.IsChecked == true;
            TxtRRHint.Text = isDouble
                ? "Doppelrundig: 2 × (n-1) Runden — Anzahl wird beim Auslosen automatisch angepasst."
                : "Einfachrundig: (n-1) Runden — Anzahl wird beim Auslosen automatisch angepasst.";
        }
    }
}
