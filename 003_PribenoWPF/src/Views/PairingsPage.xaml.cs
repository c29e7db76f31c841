/*
 * Shows one round of the tournament at a time, records results, and draws or finishes rounds
 * against a single shared database context. The constructor loads the first tournament once and
 * keeps it as tracked shared state. The displayed round, the filter and the unfiltered row list
 * decide what LoadPairings and ApplyFilter put into the modern list and the classic grid.
 * BtnDrawRound_Click takes one of three paths: it finishes the tournament, draws every round-robin
 * round at once, or asks TournamentService for one round and offers a rematch-allowing fallback
 * when none is found. Every persist path follows the same order: add the round, save it to obtain
 * its Id, attach the pairings, save again, then recalculate scores.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Pribeno.Data;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Core.Engines;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views
{
    public partial class PairingsPage : UserControl
    {
        /// <summary>
        /// Every query and save on this page goes through this one context, so the tournament,
        /// rounds and players loaded by different methods are tracked together and written by
        /// whichever SaveChanges runs next.
        /// </summary>
        private readonly AppDbContext _db;
        /// <summary>
        /// Loaded with First(), so the page always works on the first tournament in the database;
        /// CurrentRound, TotalRounds and IsFinished are changed in place on this instance before
        /// SaveChanges.
        /// </summary>
        private readonly Tournament _tournament;
        /// <summary>
        /// Generates rounds, saves results and recalculates scores, tiebreakers and opponent
        /// history; every database write on this page goes through its calls plus SaveChanges.
        /// </summary>
        private readonly TournamentService _service = new TournamentService();
        /// <summary>
        /// Used here only for the constraint warning shown before a StandardFide draw.
        /// </summary>
        private readonly DutchPairingEngine _engine = new DutchPairingEngine();

        // ── State ─────────────────────────────────────────────
        private int  _displayRound;   // currently selected round (0=none yet)
        /// <summary>
        /// Set from the filter radio buttons' Tag; ApplyFilter treats any unrecognised value as
        /// "all".
        /// </summary>
        private string _currentFilter = "all";  // all | open | finished | top8
        /// <summary>
        /// True only while ApplyResult writes the new result into the row, so a SelectionChanged
        /// raised by that write returns early instead of saving the same result again.
        /// </summary>
        private bool _applyingResult = false;   // guard against re-entrant handlers
        /// <summary>
        /// The unfiltered rows of the displayed round, in board order; progress is always counted
        /// from this list, so the active filter never changes the progress figures.
        /// </summary>
        private List<PairingRow> _allRows = new List<PairingRow>();
        
        // For manual pairing
        private List<TournamentPlayer> _manualActivePlayers = new List<TournamentPlayer>();

        /// <summary>
        /// Passing no round means the page opens on the tournament's current round.
        /// </summary>
        public PairingsPage(AppDbContext db) : this(db, null) { }

        /// <summary>
        /// The tournament must be assigned before MaxNavigableRound runs, because that method reads
        /// _tournament.
        /// </summary>
        public PairingsPage(AppDbContext db, int? initialRound)
        {
            InitializeComponent();
            _db = db;
            _tournament = db.Tournaments
                .Include(t => t.Rounds)
                .ThenInclude(r => r.Pairings)
                .First();
            // A tournament with CurrentRound 0 has nothing drawn yet, and a display round of 0
            // makes LoadPairings show the "no round" header and an empty list.
            _displayRound = _tournament.CurrentRound > 0 ? _tournament.CurrentRound : 0;

            // Wenn der Caller eine konkrete Runde verlangt, respektieren wir
            // das — sofern sie existiert. Alles andere (nichts übergeben, Runde
            // liegt außerhalb) fällt auf die bisherige Auswahl-Logik zurück.
            if (initialRound is { } ir && ir >= 1 && ir <= MaxNavigableRound())
                _displayRound = ir;
            
            // Panel verbinden
            ManualPanel.Applied += ManualPanel_Applied;
            // Cancelling only slides the panel out; no round or pairing is written.
            ManualPanel.Cancelled += (_, _) => CloseManualPanel();

            // This first load can run before the control sits in a window, so its date-picker
            // update may find no MainWindow; the Loaded handler repeats that update once the page
            // is hosted.
            LoadPairings();
            Loaded += (_, _) => RefreshRoundDatePicker();
        }

        /// <summary>
        /// Frisches Laden der Paarungen nach einer Änderung von außerhalb dieser Ansicht.
        /// </summary>
        public void RefreshFromExternalChange() => LoadPairings();

        /// <summary>
        /// Die aktuell in der Tabelle angezeigte Runde.
        /// </summary>
        public int DisplayRound => _displayRound;

        // ── Display board ──────────────────────────────────────
        private void BtnDisplayBoard_Click(object sender, RoutedEventArgs e)
        {
            DisplayBoardWindow.OpenGated(_db, DisplayBoardMode.Pairings);
        }

        /// <summary>Offer the single round's date back to the global header bar
        /// (MainWindow owns the one picker for the whole shell).</summary>
        private void RefreshRoundDatePicker()
        {
            // The header date picker is updated only when the page is hosted in MainWindow; in any
            // other host the call is skipped.
            if (Window.GetWindow(this) is MainWindow main)
                main.UpdateShellRoundDate(_tournament.Id, _displayRound);
        }

        // ── Data loading ───────────────────────────────────────
        private void LoadPairings()
        {
            // Rebuilds the header, navigation, draw button and rows for _displayRound; every
            // navigation and every write ends by calling this method.
            if (_displayRound == 0)
            {
                TxtRoundHeader.Text = Localization.LocalizationManager.T("Pair_NoRound");
            }
            else
            {
                // In a fully drawn round robin no suffix is shown, because every round remains
                // open for entry. Otherwise, with CurrentRound 3, round 2 gets the completed
                // suffix, and round 3 gets the current suffix only while the tournament is not
                // finished.
                string suffix = IsRrAllDrawn()
                    ? ""
                    : _displayRound < _tournament.CurrentRound ? Localization.LocalizationManager.T("Pair_Suffix_Completed")
                    : _displayRound == _tournament.CurrentRound && !_tournament.IsFinished ? Localization.LocalizationManager.T("Pair_Suffix_Current")
                    : "";
                TxtRoundHeader.Text = string.Format(
                    Localization.LocalizationManager.T("Pair_RoundHeaderFmt"),
                    _displayRound, _tournament.TotalRounds, suffix);
            }

            RefreshRoundDatePicker();
            UpdateStepperButtons();
            UpdateDrawButton();
            // Hidden first so that the early returns below leave it hidden; it is shown again
            // further down only for a round that loaded and is read-only.
            BtnCorrectRound.Visibility = Visibility.Collapsed;

            // With no round to show, both the rows and the list are cleared so that the progress
            // display reads 0 / 0.
            if (_displayRound == 0)
            {
                _allRows.Clear();
                PairingList.ItemsSource = null;
                UpdateProgress();
                return;
            }

            // A fresh query with both players and their Player records, because _tournament.Rounds
            // was loaded without players and PairingRow needs them for names.
            var round = _db.Rounds
                .Include(r => r.Pairings)
                    .ThenInclude(p => p.WhitePlayer)
                        .ThenInclude(tp => tp.Player)
                .Include(r => r.Pairings)
                    .ThenInclude(p => p.BlackPlayer)
                        .ThenInclude(tp => tp.Player)
                .FirstOrDefault(r => r.TournamentId == _tournament.Id
                                  && r.RoundNumber  == _displayRound);

            // The round number may be in range while no round row exists, for example after a
            // correction; this is handled the same way as round 0.
            if (round == null)
            {
                _allRows.Clear();
                PairingList.ItemsSource = null;
                UpdateProgress();
                return;
            }

            // Results can be entered in every round of a fully drawn round robin, otherwise only
            // in the current round, and never after the tournament is finished. Example: Swiss
            // with CurrentRound 4 allows entry only in round 4.
            bool isEditable = (IsRrAllDrawn() || _displayRound == _tournament.CurrentRound)
                              && !_tournament.IsFinished;
            // Correction is offered for every read-only round, including all rounds once the
            // tournament is finished, but never in DutchManual mode.
            BtnCorrectRound.Visibility = !isEditable && _tournament.Mode != TournamentMode.DutchManual
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The editable flag is fixed per row when it is built, so a change in editability
            // needs a new LoadPairings call to take effect.
            _allRows = round.Pairings
                .OrderBy(p => p.BoardNumber)
                .Select(p => new PairingRow(p, _displayRound, isEditable))
                .ToList();

            ApplyFilter();
        }

        // ── Filter ─────────────────────────────────────────────
        private void ApplyFilter()
        {
            // The filter radio buttons can fire while InitializeComponent is still creating named
            // elements, so the list may still be null at that point.
            if (PairingList == null) return;
            // "open" leaves out byes because a bye has no game to enter. "top8" takes the first
            // eight rows by board number whatever their state, so it can include finished games
            // and byes.
            var filtered = _currentFilter switch
            {
                "open"     => _allRows.Where(r => !r.IsFinished && !r.IsBye),
                "finished" => _allRows.Where(r => r.IsFinished),
                "top8"     => _allRows.Take(8),
                _          => (IEnumerable<PairingRow>)_allRows
            };
            // Both views receive the same collection, so a result edited in the classic grid is
            // the same row object the modern list shows.
            var list = new System.Collections.ObjectModel.ObservableCollection<PairingRow>(filtered);
            PairingList.ItemsSource = list;
            // Classic grid uses the same underlying rows (two-way edit)
            if (ClassicGrid != null) ClassicGrid.ItemsSource = list;
            UpdateProgress();
        }

        private void FilterTab_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton rb) return;
            // A radio button without a Tag falls back to showing all rows.
            _currentFilter = rb.Tag?.ToString() ?? "all";
            ApplyFilter();
        }

        // ── Progress ───────────────────────────────────────────
        private void UpdateProgress()
        {
            // UpdateProgress can also run during initialisation before the progress controls
            // exist.
            if (TxtProgress == null || PrgProgress == null) return;
            // Byes are left out of both counts. The maximum is held at 1 or more so that a round
            // with no real games shows an empty bar rather than a zero maximum. Example: only byes
            // gives total 0, maximum 1, value 0.
            int total   = _allRows.Count(r => !r.IsBye);
            int done    = _allRows.Count(r => r.IsFinished && !r.IsBye);
            TxtProgress.Text    = $"{done} / {total}";
            PrgProgress.Maximum = Math.Max(total, 1);
            PrgProgress.Value   = done;
        }

        // ── Draw / Generate ────────────────────────────────────
        private void UpdateDrawButton()
        {
            // The button has four states: disabled after finishing, start/draw-all before round 1,
            // finish when the last round is reached, and draw-next otherwise.
            if (_tournament.IsFinished)
            {
                BtnDrawRound.Content   = Localization.LocalizationManager.T("Pair_Draw_Finished");
                BtnDrawRound.IsEnabled = false;
                return;
            }
            if (_tournament.CurrentRound == 0)
            {
                // Round robin draws every round in one step, so its label before round 1 differs
                // from the Swiss start label.
                BtnDrawRound.Content = _tournament.Mode == TournamentMode.RoundRobin
                    ? Localization.LocalizationManager.T("Pair_Draw_AllRounds")
                    : Localization.LocalizationManager.T("Pair_Draw_Start");
            }
            else if (_tournament.TotalRounds > 0 && _tournament.CurrentRound >= _tournament.TotalRounds)
                BtnDrawRound.Content = Localization.LocalizationManager.T("Pair_Draw_Finish");
            else
                BtnDrawRound.Content = Localization.LocalizationManager.T("Pair_Draw_Next");
            // With TotalRounds 0 the finish label never appears, so the button keeps offering the
            // next round.
            BtnDrawRound.IsEnabled = true;
        }

        // ── Navigation ────────────────────────────────────────
        private void BtnPrevRound_Click(object sender, RoutedEventArgs e)
        {
            // Round 1 is the lowest round you can step back to; round 0 is never reached by
            // stepping.
            if (_displayRound > 1) { _displayRound--; LoadPairings(); }
        }

        private void BtnNextRound_Click(object sender, RoutedEventArgs e)
        {
            // The upper bound comes from MaxNavigableRound, so rounds that have not been drawn
            // cannot be displayed.
            if (_displayRound < MaxNavigableRound()) { _displayRound++; LoadPairings(); }
        }

        /// <summary>RR complete with all rounds drawn → rounds stay browsable.</summary>
        private bool IsRrAllDrawn() =>
            _tournament.Mode == TournamentMode.RoundRobin
            && _tournament.CurrentRound == _tournament.TotalRounds
            && _tournament.TotalRounds > 0;

        /// <summary>
        /// The highest round the steppers and a requested initial round may reach.
        /// </summary>
        private int MaxNavigableRound()
        {
            if (IsRrAllDrawn()) return _tournament.TotalRounds;
            return _tournament.CurrentRound;
        }

        private void UpdateStepperButtons()
        {
            BtnPrevRound.IsEnabled = _displayRound > 1;
            // Forward stepping is disabled while no round is displayed.
            BtnNextRound.IsEnabled = _displayRound > 0 && _displayRound < MaxNavigableRound();
        }

        /// <summary>
        /// The same button finishes the tournament, draws all round-robin rounds, or draws one
        /// round, depending on the tournament's state.
        /// </summary>
        private void BtnDrawRound_Click(object sender, RoutedEventArgs e)
        {
            // Once CurrentRound reaches a positive TotalRounds, a click finishes the tournament
            // instead of drawing; a TotalRounds of 0 never takes this branch.
            if (_tournament.TotalRounds > 0 && _tournament.CurrentRound >= _tournament.TotalRounds)
            {
                FinishTournament();
                return;
            }

            try
            {
                // Only withdrawn players are excluded here; absent players stay in the draw,
                // unlike manual pairing, which also drops IsAbsent.
                var activePlayers = _db.TournamentPlayers
                    .Include(tp => tp.Player)
                    .Where(tp => tp.TournamentId == _tournament.Id && !tp.IsWithdrawn)
                    .ToList();

                if (activePlayers.Count < 2)
                {
                    AppDialog.Warn(Localization.LocalizationManager.T("Pair_Warn_Min2"), Localization.LocalizationManager.T("Pair_NotPossible"));
                    return;
                }

                string actionText;
                string confirmText;

                // RR draws ALL rounds at once (only at round 0)
                if (_tournament.Mode == TournamentMode.RoundRobin && _tournament.CurrentRound == 0)
                {
                    // needed is only shown in the confirmation text; the actual rounds come from
                    // GenerateAllRRRounds.
                    int needed = RoundRobinPairingEngine.RequiredRounds(activePlayers.Count,
                        _tournament.IsDoubleRoundRobin);
                    // With an odd player count the confirmation adds a note, for example for 7
                    // players.
                    string oddNote = activePlayers.Count % 2 == 1
                        ? string.Format(Localization.LocalizationManager.T("Pair_RR_OddNote"), activePlayers.Count)
                        : "";
                    if (!AppDialog.Confirm(
                        string.Format(Localization.LocalizationManager.T("Pair_RR_ConfirmAll"), needed, oddNote),
                        Localization.LocalizationManager.T("Pair_RR_ConfirmAllTitle")))
                        return;

                    PersistAllRRRounds(activePlayers);
                    return;
                }

                // Single round for Dutch or RR-rounds 2..n
                if (_tournament.Mode == TournamentMode.RoundRobin)
                {
                    // For later round-robin rounds, TotalRounds is brought in line with the
                    // current active player count. This is saved immediately, even if the user
                    // cancels the confirmation below.
                    int needed = RoundRobinPairingEngine.RequiredRounds(activePlayers.Count,
                        _tournament.IsDoubleRoundRobin);
                    if (_tournament.TotalRounds != needed)
                    {
                        _tournament.TotalRounds = needed;
                        _db.SaveChanges();
                    }
                }

                // Load all existing rounds for the service
                _tournament.Rounds = _db.Rounds
                    .Include(r => r.Pairings)
                    .Where(r => r.TournamentId == _tournament.Id)
                    .ToList();

                // The rounds were reloaded just above, so the service sees every earlier pairing
                // when it builds the next round.
                actionText = _tournament.CurrentRound == 0
                    ? Localization.LocalizationManager.T("Pair_Action_Start")
                    : Localization.LocalizationManager.T("Pair_Action_Draw");
                confirmText = _tournament.CurrentRound == 0
                    ? Localization.LocalizationManager.T("Pair_Confirm_Start")
                    : string.Format(Localization.LocalizationManager.T("Pair_Confirm_DrawFmt"), _tournament.CurrentRound + 1);

                // A constraint warning replaces the normal confirmation text instead of adding to
                // it.
                if (_tournament.Mode == TournamentMode.StandardFide)
                {
                    var warning = _engine.CheckConstraints(activePlayers);
                    if (warning != null)
                        confirmText = string.Format(Localization.LocalizationManager.T("Pair_Confirm_Warning"), warning.Message);
                }

                if (_tournament.Mode == TournamentMode.RoundRobin && activePlayers.Count % 2 == 1)
                    confirmText += string.Format(Localization.LocalizationManager.T("Pair_RR_OddAppend"), activePlayers.Count);

                if (!AppDialog.Confirm(confirmText, actionText))
                    return;

                // No valid pairing: fall back to a rematch-allowing draw after
                // confirmation instead of failing with a generic error.
                try
                {
                    // The first attempt forbids rematches; only the two exceptions below lead to
                    // the fallback, and any other failure reaches the outer catch.
                    var newRound = _service.GenerateNextRound(_tournament, activePlayers, allowRematch: false);
                    PersistGeneratedRound(newRound, activePlayers);
                }
                catch (NoValidPairingException)
                {
                    HandleNoValidPairing(activePlayers);
                }
                catch (PairingEngineFailedException ex)
                {
                    // The pairing engine could not construct a pairing at all,
                    // as opposed to finding no FIDE-compatible pairing
                    // (NoValidPairingException, above). Offer the fallback
                    // together with the failure reason.
                    HandleEngineFailure(activePlayers, ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Also catches failures raised inside the fallback handlers, since they run within
                // this try.
                AppDialog.Error(string.Format(Localization.LocalizationManager.T("Pair_Err_Draw"), ex.Message));
            }
        }

        // ── Round correction (Korrigieren) ────────────────────
        private void BtnCorrectRound_Click(object sender, RoutedEventArgs e)
        {
            // Round 0 has nothing to correct.
            if (_displayRound <= 0) return;

            try
            {
                var dlg = new RoundCorrectionWindow(_db, _displayRound) { Owner = Window.GetWindow(this) };
                // Only a confirmed dialog triggers the refresh below; cancelling leaves the view
                // as it was.
                if (dlg.ShowDialog() != true) return;

                // Round completed → the current round changed; never display one that
                // doesn't exist any more.
                if (_displayRound > _tournament.CurrentRound)
                    _displayRound = _tournament.CurrentRound;

                // The header and draw-button state in MainWindow depend on round completion, so
                // both are refreshed along with this page.
                LoadPairings();
                if (Window.GetWindow(this) is MainWindow main)
                {
                    main.RefreshTournamentHeader();
                    main.RefreshDrawButtonState();
                }
            }
            catch (Exception ex)
            {
                AppDialog.Error(string.Format(Localization.LocalizationManager.T("TSet_Error_Generic"), ex.Message));
            }
        }

        /// <summary>
        /// Offers two ways out when no rematch-free pairing exists: end the tournament now, or draw
        /// with rematches allowed.
        /// </summary>
        private void HandleNoValidPairing(List<TournamentPlayer> activePlayers)
        {
            var choice = AppDialog.Choose(
                string.Format(Localization.LocalizationManager.T("Pair_NoFide_Text"), _tournament.CurrentRound + 1),
                Localization.LocalizationManager.T("Pair_NoFide_Title"),
                Localization.LocalizationManager.T("Pair_NoFide_Finish"),
                Localization.LocalizationManager.T("Pair_NoFide_Allow"),
                Services.AppDialogType.Warning);

            // Closing the dialog without either choice falls through and changes nothing.
            switch (choice)
            {
                case Services.AppDialogChoice.Primary:
                    // TotalRounds is lowered to the current round for the finish step and restored
                    // if finishing does not go through (open games or a declined confirmation).
                    // Example: total 9, current 6 → 6 during finishing; back to 9 if declined,
                    // kept at 6 if finished, since FinishTournament saves it.
                    int originalTotalRounds = _tournament.TotalRounds;
                    _tournament.TotalRounds = _tournament.CurrentRound;
                    FinishTournament();
                    if (!_tournament.IsFinished)
                        _tournament.TotalRounds = originalTotalRounds;
                    break;
                case Services.AppDialogChoice.Secondary:
                    DrawWithFallback(activePlayers);
                    break;
            }
        }

        /// <summary>
        /// Refuses to finish while any round up to CurrentRound has unfinished games; with no such
        /// round stored, finishing is not blocked.
        /// </summary>
        private void FinishTournament()
        {
            var openRound = _db.Rounds.Include(r => r.Pairings).Where(r => r.TournamentId == _tournament.Id && r.RoundNumber <= _tournament.CurrentRound).AsEnumerable().OrderBy(r => r.RoundNumber).FirstOrDefault(r => !r.IsComplete);
            if (openRound != null)
            {
                AppDialog.Warn(
                    string.Format(Localization.LocalizationManager.T("Pair_Finish_OpenGames"), openRound.RoundNumber),
                    Localization.LocalizationManager.T("Pair_Finish_NotPossibleTitle"));
                return;
            }

            if (!AppDialog.Confirm(
                    string.Format(Localization.LocalizationManager.T("Pair_Finish_Confirm"), _tournament.Name),
                    Localization.LocalizationManager.T("Pair_Finish_Title")))
                return;

            // The finished flag is saved before the rating calculation and report step, so a
            // failure in either still leaves the tournament finished.
            _tournament.IsFinished = true;
            _db.SaveChanges();
            UpdateDrawButton();
            AppDialog.Info(
                string.Format(Localization.LocalizationManager.T("Pair_Finish_Done"), _tournament.Name),
                Localization.LocalizationManager.T("Pair_Finish_DoneTitle"));

            // The rating step runs only for rated tournaments, and it is further gated by licence
            // inside ShowRatingCalculation.
            if (_tournament.IsRated)
                ShowRatingCalculation();

            DsbOnlineReportFlow.OfferAfterFinishAsync(_db, _tournament);
        }

        // ── Rating Calculation ─────────────────────────────────

        private void ShowRatingCalculation()
        {
            // The step is skipped when the Rating feature is off, and also when the tournament has
            // no rating system and BlitzRating is off.
            var license = Core.Licensing.LicenseService.Instance;
            if (!license.IsFeatureEnabled(Core.Licensing.Feature.Rating) ||
                (_tournament.RatingSystem == RatingSystem.None &&
                 !license.IsFeatureEnabled(Core.Licensing.Feature.BlitzRating)))
                return;
            try
            {
                // Active players are passed in standings order: points first, then BuchholzCut1,
                // both descending.
                var players = _db.TournamentPlayers
                    .Include(tp => tp.Player)
                    .Where(tp => tp.TournamentId == _tournament.Id && !tp.IsWithdrawn)
                    .OrderByDescending(tp => tp.Points)
                    .ThenByDescending(tp => tp.BuchholzCut1)
                    .ToList();

                var allRounds = _db.Rounds
                    .Include(r => r.Pairings)
                    .Where(r => r.TournamentId == _tournament.Id)
                    .ToList();

                // The calculation gets every round of the tournament with its pairings, loaded
                // fresh above.
                var results = Pribeno.Core.Services.RatingCalculationService.Calculate(_tournament, players, allRounds);
                var win = new RatingResultWindow(_tournament, results) { Owner = Window.GetWindow(this) };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                AppDialog.Error(string.Format(Localization.LocalizationManager.T("Dash_Rating_Error"), ex.Message));
            }
        }

        // ── Result combo ───────────────────────────────────────
        private void ResultCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised while ApplyResult writes into the row.
            if (_applyingResult) return;
            if (sender is not ComboBox cb) return;
            if (cb.DataContext is not PairingRow row) return;
            // Byes and read-only rows never save, even if their combo box changes.
            if (!row.IsEditable || row.IsBye) return;
            if (cb.SelectedItem is not ComboBoxItem item) return;

            // Maps the item's Tag to a result; an unknown or missing Tag gives null and the change
            // is ignored.
            GameResult? newResult = item.Tag?.ToString() switch
            {
                "Ongoing"         => GameResult.Ongoing,
                "WhiteWins"       => GameResult.WhiteWins,
                "Draw"            => GameResult.Draw,
                "BlackWins"       => GameResult.BlackWins,
                "WhiteWinsForfeit" => GameResult.WhiteWinsForfeit,
                "BlackWinsForfeit" => GameResult.BlackWinsForfeit,
                _                 => null
            };
            // Re-selecting the stored result does not trigger a save.
            if (newResult == null || newResult == row.Result) return;

            ApplyResult(row, newResult.Value);
        }

        // ── Quick result buttons ───────────────────────────────
        private void QuickResult_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.DataContext is not PairingRow row) return;
            if (!row.IsEditable || row.IsBye) return;

            // Quick buttons cover only the three over-the-board results; forfeits and resetting to
            // ongoing are only available through the combo box.
            GameResult? newResult = btn.Tag?.ToString() switch
            {
                "WhiteWins" => GameResult.WhiteWins,
                "Draw"      => GameResult.Draw,
                "BlackWins" => GameResult.BlackWins,
                _           => null
            };
            if (newResult == null || newResult == row.Result) return;

            ApplyResult(row, newResult.Value);
        }

        // ── Modern / Classic view toggle ───────────────────────
        private void ViewMode_Changed(object sender, RoutedEventArgs e)
        {
            // The view toggle can fire during InitializeComponent before both views exist.
            if (ModernView == null || ClassicGrid == null) return;
            bool modern = RbViewModern.IsChecked == true;
            ModernView.Visibility  = modern ? Visibility.Visible : Visibility.Collapsed;
            ClassicGrid.Visibility = modern ? Visibility.Collapsed : Visibility.Visible;
        }

        // ── Core save logic ────────────────────────────────────
        private void ApplyResult(PairingRow row, GameResult newResult)
        {
            // Repeated here because ApplyResult is the shared entry point for both the combo box
            // and the quick buttons.
            if (newResult == row.Result) return;
            try
            {
                // The pairing is looked up again by id so that the tracked entity is changed, not
                // the row's copy of it.
                var pairing = _db.Pairings.Find(row.PairingId);
                if (pairing == null) return;

                // Unlike the draw, this player list includes withdrawn players.
                var players = _db.TournamentPlayers
                    .Where(tp => tp.TournamentId == _tournament.Id).ToList();
                var allRounds = _db.Rounds
                    .Include(r => r.Pairings)
                    .Where(r => r.TournamentId == _tournament.Id)
                    .ToList();

                // The result, the refreshed rounds and the tiebreakers are all changed in memory
                // first, then written by a single SaveChanges.
                _service.SaveResult(pairing, newResult, players, allRounds);
                // _tournament is given the freshly loaded rounds before it is handed to the
                // tiebreaker pass.
                _tournament.Rounds = allRounds;
                _service.RecalculateTiebreakers(_tournament, players);
                _db.SaveChanges();

                // Update the row in memory without reloading the whole list.
                _applyingResult = true;
                // Writing the row can raise a combo box selection change, which the flag turns
                // into a no-op.
                row.Result = newResult;
                _applyingResult = false;
                // Only progress is refreshed; the filtered list is not rebuilt, so a row stays
                // visible under "open" until the filter is applied again.
                UpdateProgress();

                // Notify main window that draw button state may have changed
                if (Window.GetWindow(this) is MainWindow mw) mw.RefreshDrawButtonState();
            }
            catch (Exception ex)
            {
                AppDialog.Error(string.Format(Localization.LocalizationManager.T("Pair_Err_SaveResult"), ex.Message));
            }
        }

        // ── Manual Pairing ─────────────────────────────────────

        private void BtnManualPairing_Click(object sender, RoutedEventArgs e)
        {
            // Manual pairing is allowed only after the current round is complete and while rounds
            // remain.
            try
            {
                var currentRound = _db.Rounds.Include(r => r.Pairings).FirstOrDefault(r => r.TournamentId == _tournament.Id && r.RoundNumber == _tournament.CurrentRound);
                if (currentRound != null && !currentRound.IsComplete)
                {
                    AppDialog.Warn(
                        string.Format(Localization.LocalizationManager.T("Pair_Manual_OpenGames"), _tournament.CurrentRound),
                        Localization.LocalizationManager.T("Pair_NotPossible"));
                    return;
                }

                // Blocks once CurrentRound reaches TotalRounds, for example 5 of 5; with
                // TotalRounds 0 this check always blocks.
                if (_tournament.CurrentRound >= _tournament.TotalRounds)
                {
                    AppDialog.Warn(Localization.LocalizationManager.T("Pair_Manual_AllPlayed"), Localization.LocalizationManager.T("Pair_NotPossible"));
                    return;
                }

                // Manual pairing leaves out absent as well as withdrawn players.
                var activePlayers = _db.TournamentPlayers
                    .Include(tp => tp.Player)
                    .Where(tp => tp.TournamentId == _tournament.Id && !tp.IsWithdrawn && !tp.IsAbsent)
                    .ToList();

                if (activePlayers.Count < 2)
                {
                    AppDialog.Warn(Localization.LocalizationManager.T("Pair_Manual_Min2"), Localization.LocalizationManager.T("Pair_NotPossible"));
                    return;
                }

                // Kept for ManualPanel_Applied, which needs the same player list to update
                // opponent history.
                _manualActivePlayers = activePlayers;
                // The panel is told the number of the round it is building, one past the current
                // round.
                ManualPanel.Begin(activePlayers, _tournament.CurrentRound + 1);
                Services.SidePanelAnimator.SlideIn(ManualPanel);
            }
            catch (Exception ex)
            {
                AppDialog.Error(string.Format(Localization.LocalizationManager.T("TSet_Error_Generic"), ex.Message));
            }
        }

        private void CloseManualPanel()
        {
            Services.SidePanelAnimator.SlideOut(ManualPanel);
        }

        /// <summary>
        /// The panel's result is one tuple per board; a null Black marks a bye.
        /// </summary>
        private void ManualPanel_Applied(object? sender, IReadOnlyList<(TournamentPlayer White, TournamentPlayer? Black)> result)
        {
            try
            {
                // CurrentRound is advanced in memory and saved by the next SaveChanges together
                // with the new round.
                _tournament.CurrentRound++;

                var round = new Round
                {
                    TournamentId = _tournament.Id,
                    RoundNumber  = _tournament.CurrentRound,
                    Date         = DateTime.Today
                };
                _db.Rounds.Add(round);
                // Saved first so the round has a database Id for its pairings.
                _db.SaveChanges();

                int board = 1;
                var newPairings = new List<Pairing>();
                foreach (var (white, black) in result)
                {
                    // A bye gets its result from the tournament's ByeValue setting; every other
                    // board starts as ongoing.
                    bool isBye = black == null;
                    var pairing = new Pairing
                    {
                        RoundId         = round.Id,
                        BoardNumber     = board++,
                        WhitePlayerId   = white?.Id,
                        BlackPlayerId   = black?.Id,
                        Result          = isBye
                            ? _tournament.ByeValue.ByeResultFor()
                            : GameResult.Ongoing
                    };
                    newPairings.Add(pairing);
                }

                _db.Pairings.AddRange(newPairings);
                // Opponent history is updated with the player list stored when the panel opened,
                // before the single save that commits the pairings.
                _service.UpdateOpponentHistory(newPairings, _manualActivePlayers);
                _db.SaveChanges();

                var allRounds = _db.Rounds
                    .Include(r => r.Pairings)
                    .Where(r => r.TournamentId == _tournament.Id)
                    .ToList();
                _service.RecalculateScoresAndColors(_db.TournamentPlayers
                    .Where(tp => tp.TournamentId == _tournament.Id).ToList(), allRounds);
                _db.SaveChanges();

                CloseManualPanel();
                // Jumps the view to the newly created round.
                _displayRound = _tournament.CurrentRound;
                LoadPairings();

                if (Window.GetWindow(this) is MainWindow mw)
                    mw.RefreshTournamentHeader();

                AppDialog.Info(
                    string.Format(Localization.LocalizationManager.T("Pair_Manual_Done"), _tournament.CurrentRound),
                    Localization.LocalizationManager.T("Common_Done"));
            }
            catch (Exception ex)
            {
                AppDialog.Error(string.Format(Localization.LocalizationManager.T("TSet_Error_Generic"), ex.Message));
            }
        }

        // ── Generate Round Robin ───────────────────────────────

        private void PersistAllRRRounds(List<TournamentPlayer> activePlayers)
        {
            // The service receives the tournament with every stored round loaded.
            _tournament.Rounds = _db.Rounds
                .Include(r => r.Pairings)
                .Where(r => r.TournamentId == _tournament.Id)
                .ToList();

            // Each generated round is stored separately: add the round, save it to obtain an Id,
            // then add its pairings.
            foreach (var emptyRound in _service.GenerateAllRRRounds(_tournament, activePlayers))
            {
                // The pairings are taken off the round so that adding the round does not insert
                // them with it; they are added later with the new RoundId.
                var pairings = emptyRound.Pairings.ToList();
                emptyRound.Pairings = new List<Pairing>();

                // Byes always go to the last boards. In TopSeed the boards are ordered by the sum
                // of both players' start ratings, so 2100+1900 = 4000 plays above 2000+1800 =
                // 3800. Otherwise the generator's board order is kept.
                pairings = _tournament.RrPairingSystem == RrPairingSystem.TopSeed
                    ? pairings
                        .OrderBy(p => p.IsBye)
                        .ThenByDescending(p => (p.WhitePlayer?.RatingAtStart ?? 0)
                                             + (p.BlackPlayer?.RatingAtStart ?? 0))
                        .ToList()
                    : pairings
                        .OrderBy(p => p.IsBye)
                        .ThenBy(p => p.BoardNumber)
                        .ToList();
                // Boards are renumbered 1..n after sorting, so the stored board numbers follow the
                // new order.
                for (int i = 0; i < pairings.Count; i++)
                    pairings[i].BoardNumber = i + 1;

                _db.Rounds.Add(emptyRound);
                _db.SaveChanges();

                foreach (var pairing in pairings)
                {
                    pairing.RoundId = emptyRound.Id;
                    // The player navigations are cleared so that adding the pairings does not also
                    // make the context track or insert the player objects they reference.
                    pairing.WhitePlayer = null;
                    pairing.BlackPlayer = null;
                }

                _db.Pairings.AddRange(pairings);
                _service.UpdateOpponentHistory(pairings, activePlayers);
                _db.SaveChanges();
            }

            // Scores and colours are recalculated once, after every round is stored, across all of
            // the tournament's players.
            var allPlayers = _db.TournamentPlayers.Where(tp => tp.TournamentId == _tournament.Id).ToList();
            var allRounds  = _db.Rounds
                .Include(r => r.Pairings)
                .Where(r => r.TournamentId == _tournament.Id)
                .ToList();
            _service.RecalculateScoresAndColors(allPlayers, allRounds);
            _db.SaveChanges();

            // After drawing all rounds the view starts on round 1.
            _displayRound = 1;
            LoadPairings();
            if (Window.GetWindow(this) is MainWindow mw) mw.RefreshTournamentHeader();
            AppDialog.Info(string.Format(Localization.LocalizationManager.T("Pair_RR_AllDone"), _tournament.TotalRounds),
                            Localization.LocalizationManager.T("Common_Done"));
        }

        // ── Persist generated round ───────────────────────────
        private void PersistGeneratedRound(Round newRound, List<TournamentPlayer> activePlayers)
        {
            // Same pattern as the round-robin path: take the pairings off the round, store the
            // round, then attach the pairings under its Id.
            var allPairings = newRound.Pairings.ToList();
            newRound.Pairings = new List<Pairing>();

            // Only StandardFide and RoundRobin get new board numbers; other modes keep the numbers
            // the service assigned.
            if (_tournament.Mode == TournamentMode.StandardFide || _tournament.Mode == TournamentMode.RoundRobin)
            {
                // Points are weighted by 100000, so one half point (50000) outweighs any rating
                // difference below 50000. Example: 5 points with ratings 4000 scores 504000 and
                // plays above 4.5 points with ratings 4400 (454400). Byes stay last.
                allPairings = allPairings.OrderBy(p => p.IsBye)
                                        .ThenByDescending(p => ((p.WhitePlayer?.Points ?? 0) +
                                                                (p.BlackPlayer?.Points ?? 0)) * 100000 +
                                                               (p.WhitePlayer?.RatingAtStart ?? 0) +
                                                               (p.BlackPlayer?.RatingAtStart ?? 0))
                                        .ToList();
                for (int i = 0; i < allPairings.Count; i++)
                    allPairings[i].BoardNumber = i + 1;
            }

            _db.Rounds.Add(newRound);
            _db.SaveChanges();

            foreach (var p in allPairings)
            {
                p.RoundId       = newRound.Id;
                // Cleared so that AddRange does not pull the referenced player objects into the
                // insert.
                p.WhitePlayer   = null;
                p.BlackPlayer   = null;
            }
            _db.Pairings.AddRange(allPairings);
            _service.UpdateOpponentHistory(allPairings, activePlayers);
            _db.SaveChanges();

            // Rounds are reloaded after the insert so that the recalculation includes the new
            // round.
            var allRounds = _db.Rounds
                .Include(r => r.Pairings)
                .Where(r => r.TournamentId == _tournament.Id)
                .ToList();
            _service.RecalculateScoresAndColors(_db.TournamentPlayers
                .Where(tp => tp.TournamentId == _tournament.Id).ToList(), allRounds);
            _db.SaveChanges();

            // Jumps the view to the tournament's current round.
            _displayRound = _tournament.CurrentRound;
            LoadPairings();
            if (Window.GetWindow(this) is MainWindow mw) mw.RefreshTournamentHeader();
            // Chooses the last-round message when CurrentRound has reached TotalRounds, which also
            // holds for TotalRounds 0.
            bool isLastRound = _tournament.CurrentRound >= _tournament.TotalRounds;
            AppDialog.Info(
                isLastRound
                    ? string.Format(Localization.LocalizationManager.T("Pair_Gen_LastRound"), _tournament.CurrentRound)
                    : string.Format(Localization.LocalizationManager.T("Pair_Gen_Round"), _tournament.CurrentRound),
                isLastRound ? Localization.LocalizationManager.T("Pair_LastRoundTitle") : Localization.LocalizationManager.T("Common_Done"));
        }

        // ── Print ──────────────────────────────────────────────
        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to print before a round is displayed.
            if (_displayRound == 0)
            {
                AppDialog.Info(Localization.LocalizationManager.T("Pair_Print_NoRound"), Localization.LocalizationManager.T("Dialog_Warning"));
                return;
            }
            // The export helper receives two callbacks, one for printing and one for PDF export,
            // both bound to the displayed round.
            Services.PdfDocumentExports.PrintOrPdf(
                () => Services.PdfDocumentExports.PrintPairings(_db, _displayRound),
                () => Services.PdfDocumentExports.ExportPairingsPdf(_db, _displayRound));
        }

        /// <summary>
        /// Lets the host run exactly the button's flow, including finishing the tournament when the
        /// last round is reached.
        /// </summary>
        public void TriggerDrawRound() => BtnDrawRound_Click(this, new RoutedEventArgs());
    }
}
