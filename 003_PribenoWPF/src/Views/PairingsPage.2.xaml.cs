/*
 * Shows one tournament round's pairings, lets the user step between rounds, filter boards and
 * enter results, and starts the draw, manual-pairing and finish flows. Every database read and
 * write goes through the single shared context `_db`, and `_tournament` is one tracked instance
 * that the handlers change and save. A draw either generates one round through the service or, for
 * a round robin that has not started, generates all rounds at once. Each new round is saved before
 * its pairings so that they can take its id, and then scores and colours are rebuilt from every
 * stored pairing. `LoadPairings` rebuilds the header, the buttons and `_allRows`, and
 * `ApplyFilter` turns those rows into the list shown by both views.
 */
using Pribeno.Core.Engines;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.WPF.Localization;
using Pribeno.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System; using Pribeno.WPF.Services; using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Pribeno.WPF.Views;

public partial class PairingsPage : UserControl
{
    /// <summary>
    /// Generates rounds, saves results and recalculates scores and tiebreakers. It is used for
    /// every change the page makes to round data.
    /// </summary>
    private readonly TournamentService _service = new();
    /// <summary>
    /// Used here only for the Swiss pre-draw constraint check, whose warning replaces the
    /// confirmation text.
    /// </summary>
    private readonly DutchPairingEngine _engine = new();
    /// <summary>
    /// Shared context for all queries and saves on this page. Entities loaded through it stay
    /// tracked, so later SaveChanges calls also store changes made to `_tournament`.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Loaded once in the constructor and changed in place (CurrentRound, TotalRounds, IsFinished,
    /// Rounds). The button labels and step limits all read from this instance.
    /// </summary>
    private readonly Tournament _tournament;
    /// <summary>
    /// Round shown in the list. 0 means no round has been drawn yet, and only the hint header is
    /// shown.
    /// </summary>
    private int _displayRound;
    /// <summary>Aktuell aktiver Filter-Tab (Tag-Key). Default "all".</summary>
    private string _currentFilter = "all";
    /// <summary>Vollständige Liste aller PairingRows, der Filter wirkt als View.</summary>
    private List<PairingRow> _allRows = new();
    /// <summary>
    /// Players handed to the manual panel. They are kept so that `ManualPanel_Applied` can update
    /// opponent history for the same set once the panel reports its pairs.
    /// </summary>
    private List<TournamentPlayer> _manualActivePlayers = new();
    /// <summary>
    /// True only while `ApplyResult` writes `row.Result`, so a selection change raised by that
    /// write is ignored in `ResultCombo_Changed`.
    /// </summary>
    private bool _applyingResult;

    /// <summary>
    /// Takes the app's context and binds the page to the first tournament it holds.
    /// </summary>
    public PairingsPage(AppDbContext db)
    {
        InitializeComponent();
        _db = db;
        // `First()` throws when there is no tournament row, so the page can only be built once a
        // tournament exists.
        _tournament = db.Tournaments
            .Include(t => t.Rounds).ThenInclude(r => r.Pairings)
            .First();
        // Starts on the tournament's current round. A non-positive CurrentRound becomes 0 (no
        // round).
        _displayRound = _tournament.CurrentRound > 0 ? _tournament.CurrentRound : 0;
        // The panel reports its pairs through Applied, and Cancelled only slides the panel out
        // without saving anything.
        ManualPanel.Applied   += ManualPanel_Applied;
        ManualPanel.Cancelled += (_, _) => CloseManualPanel();
        LoadPairings();
        // The header call inside `LoadPairings` finds no window while the constructor runs, so the
        // round date is pushed again once the page is loaded.
        Loaded += (_, _) => RefreshRoundDatePicker();
    }

    /// <summary>
    /// Wird von außen aufgerufen, wenn sich die Daten geändert haben. Lädt die Paarungen
    /// der angezeigten Runde neu aus der DB.
    /// </summary>
    public void RefreshFromExternalChange() => LoadPairings();

    private void BtnDisplayBoard_Click(object sender, RoutedEventArgs e)
        => DisplayBoardWindow.OpenGated(_db, DisplayBoardMode.Pairings);

    /// <summary>
    /// Lets the main window show the date of the round on display. It does nothing while the page
    /// is not inside a `MainWindow`.
    /// </summary>
    private void RefreshRoundDatePicker()
    {
        if (Window.GetWindow(this) is MainWindow mw)
            mw.UpdateShellRoundDate(_tournament.Id, _displayRound);
    }

    /// <summary>
    /// Rebuilds the header, the stepper and draw buttons, and the row list for `_displayRound`. The
    /// rows are reloaded from the database each time, so the page picks up changes made elsewhere.
    /// </summary>
    private void LoadPairings()
    {
        // Noch keine Runde gezogen → nur Hinweistext
        if (_displayRound == 0)
        {
            TxtRoundHeader.Text = LocalizationManager.T("Pair_NoRound");
        }
        else
        {
            // A fully drawn round robin gets no suffix, because all its rounds exist at once.
            // Otherwise, with current round 4, round 2 shows the completed suffix, round 4 shows
            // the current suffix while the tournament is not finished, and anything else shows
            // none.
            string suffix = IsRrAllDrawn()
                ? ""
                : _displayRound < _tournament.CurrentRound ? LocalizationManager.T("Pair_Suffix_Completed")
                : _displayRound == _tournament.CurrentRound && !_tournament.IsFinished ? LocalizationManager.T("Pair_Suffix_Current")
                : "";
            TxtRoundHeader.Text = string.Format(LocalizationManager.T("Pair_RoundHeaderFmt"), _displayRound, _tournament.TotalRounds, suffix);
        }
        RefreshRoundDatePicker();

        UpdateStepperButtons();
        UpdateDrawButton();

        // With no round there are no rows: the list is cleared and the progress shows 0 / 0.
        if (_displayRound == 0)
        {
            _allRows.Clear();
            PairingList.ItemsSource = null;
            UpdateProgress();
            return;
        }

        // Loads both players and their Player records for every pairing, so the rows can show
        // names without further queries.
        var round = _db.Rounds
            .Include(r => r.Pairings)
                .ThenInclude(p => p.WhitePlayer)
                    .ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings)
                .ThenInclude(p => p.BlackPlayer)
                    .ThenInclude(tp => tp.Player)
            .FirstOrDefault(r => r.TournamentId == _tournament.Id && r.RoundNumber == _displayRound);

        // A round number with no stored round, for example after outside changes, is treated like
        // an empty round.
        if (round == null)
        {
            _allRows.Clear();
            PairingList.ItemsSource = null;
            UpdateProgress();
            return;
        }

        // Results can be entered only in the current round, or in any round of a fully drawn round
        // robin, and never once the tournament is finished.
        bool isEditable = (IsRrAllDrawn() || _displayRound == _tournament.CurrentRound) && !_tournament.IsFinished;

        // Rows are kept in board order. The "top8" filter relies on this to take the first eight
        // boards.
        _allRows = round.Pairings
            .OrderBy(p => p.BoardNumber)
            .Select(p => new PairingRow(p, _displayRound, isEditable))
            .ToList();

        ApplyFilter();
    }

    /// <summary>Wendet aktuelle Filter-Auswahl auf _allRows an und aktualisiert UI.</summary>
    private void ApplyFilter()
    {
        // Guards against calls before the named elements exist, such as a filter tab's Checked
        // event raised while the XAML is still loading.
        if (PairingList == null) return;
        // Unknown or missing tab tags fall through to showing all rows. "open" leaves out byes,
        // while "finished" keeps any finished row, byes included.
        var filtered = _currentFilter switch
        {
            "open"     => _allRows.Where(r => !r.IsFinished && !r.IsBye),
            "finished" => _allRows.Where(r =>  r.IsFinished),
            "top8"     => _allRows.Take(8),
            _          => (IEnumerable<PairingRow>)_allRows
        };
        // Both views get the same collection instance, so switching view mode needs no reload.
        var list = new System.Collections.ObjectModel.ObservableCollection<PairingRow>(filtered);
        PairingList.ItemsSource = list;
        if (ClassicGrid != null)
            ClassicGrid.ItemsSource = list;
        UpdateProgress();
    }

    /// <summary>Tab-Click (Alle/Offen/Erledigt/Top-Paarungen) — Filter ändern und View neu rendern.</summary>
    private void FilterTab_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb) return;
        // The RadioButton's Tag is the filter key, and a missing Tag means "all".
        _currentFilter = rb.Tag?.ToString() ?? "all";
        ApplyFilter();
    }

    /// <summary>Aktualisiert die X/Y-Progress-Bar oben rechts: Anteil beendeter Spiele in dieser Runde
    /// (Bye-Zeilen werden nicht mitgezählt).</summary>
    private void UpdateProgress()
    {
        // Returns early while the progress elements are not yet created.
        if (TxtProgress == null || PrgProgress == null) return;
        // Counts are always taken from all rows, not the filtered view, so the bar does not change
        // with the selected tab.
        int total = _allRows.Count(r => !r.IsBye);
        int done  = _allRows.Count(r => r.IsFinished && !r.IsBye);
        TxtProgress.Text = $"{done} / {total}";
        // The maximum is kept at least 1. With no rows, or only byes, the text reads "0 / 0" and
        // the bar has a valid range of 0..1.
        PrgProgress.Maximum = Math.Max(total, 1);
        PrgProgress.Value   = done;
    }

    /// <summary>
    /// Checks states in priority order: finished (disabled), not started (start, or draw all rounds
    /// for a round robin), every round drawn (finish), otherwise next round.
    /// </summary>
    private void UpdateDrawButton()
    {
        if (_tournament.IsFinished)
        {
            BtnDrawRound.Content = LocalizationManager.T("Pair_Draw_Finished");
            BtnDrawRound.IsEnabled = false;
            return;
        }

        if (_tournament.CurrentRound == 0)
        {
            BtnDrawRound.Content = _tournament.Mode == TournamentMode.RoundRobin
                ? LocalizationManager.T("Pair_Draw_AllRounds")
                : LocalizationManager.T("Pair_Draw_Start");
            BtnDrawRound.IsEnabled = true;
            return;
        }

        // TotalRounds 0 never reaches the finish state. For example, with 7 of 7 rounds drawn the
        // button offers to finish.
        if (_tournament.TotalRounds > 0
            && _tournament.CurrentRound >= _tournament.TotalRounds)
        {
            BtnDrawRound.Content = LocalizationManager.T("Pair_Draw_Finish");
            BtnDrawRound.IsEnabled = true;
            return;
        }

        BtnDrawRound.Content = LocalizationManager.T("Pair_Draw_Next");
        BtnDrawRound.IsEnabled = true;
    }

    private void BtnPrevRound_Click(object sender, RoutedEventArgs e)
    {
        // Round 1 is the lowest round that can be shown, so stepping back stops there.
        if (_displayRound > 1) { _displayRound--; LoadPairings(); }
    }

    private void BtnNextRound_Click(object sender, RoutedEventArgs e)
    {
        // Stepping forward stops at `MaxNavigableRound`, which keeps the view away from rounds
        // that have no stored data.
        if (_displayRound < MaxNavigableRound()) { _displayRound++; LoadPairings(); }
    }

    /// <summary>
    /// True wenn ein RR-Turnier bereits vollständig ausgelost ist (alle Runden im Voraus
    /// generiert).
    /// </summary>
    private bool IsRrAllDrawn()
        => _tournament.Mode == TournamentMode.RoundRobin
           && _tournament.CurrentRound == _tournament.TotalRounds
           && _tournament.TotalRounds > 0;

    /// <summary>
    /// Oberste anzeigbare Runden-Nummer beim Stepper-Navigation. Bei RR-Turnieren die bereits
    /// alle Runden voraus gezogen sind → TotalRounds (alle bereits generiert). Sonst
    /// CurrentRound (Standard-Cap, weil spätere Runden noch nicht existieren).
    /// </summary>
    private int MaxNavigableRound() =>
        IsRrAllDrawn() ? _tournament.TotalRounds : _tournament.CurrentRound;

    /// <summary>
    /// Keeps the buttons in step with the limits used by the click handlers. Next stays disabled
    /// while no round is shown.
    /// </summary>
    private void UpdateStepperButtons()
    {
        BtnPrevRound.IsEnabled = _displayRound > 1;
        BtnNextRound.IsEnabled = _displayRound > 0 && _displayRound < MaxNavigableRound();
    }

    /// <summary>
    /// Either finishes the tournament, draws all round-robin rounds, or draws the next round. Each
    /// path asks for confirmation first, and any unexpected exception ends in one error dialog.
    /// </summary>
    private void BtnDrawRound_Click(object sender, RoutedEventArgs e)
    {
        // Same condition as the finish label in `UpdateDrawButton`, so a click does what the
        // button says.
        if (_tournament.TotalRounds > 0 && _tournament.CurrentRound >= _tournament.TotalRounds)
        {
            FinishTournament();
            return;
        }

        try
        {
            // Zurückgezogene Spieler ausschließen, sie dürfen nicht mehr ausgelost werden
            var activePlayers = _db.TournamentPlayers
                .Include(tp => tp.Player)
                .Where(tp => tp.TournamentId == _tournament.Id && !tp.IsWithdrawn)
                .ToList();

            // At least two non-withdrawn players are needed for any draw.
            if (activePlayers.Count < 2)
            {
                AppDialog.Warn(LocalizationManager.T("Pair_Warn_Min2"), LocalizationManager.T("Pair_NotPossible"));
                return;
            }

            // A round robin that has not started is drawn in full at once. `RequiredRounds` gives
            // the count for the confirmation text, and an odd player count adds a note.
            if (_tournament.Mode == TournamentMode.RoundRobin && _tournament.CurrentRound == 0)
            {
                int required = RoundRobinPairingEngine.RequiredRounds(activePlayers.Count, _tournament.IsDoubleRoundRobin);
                string oddNote = activePlayers.Count % 2 == 1
                    ? string.Format(LocalizationManager.T("Pair_RR_OddNote"), activePlayers.Count) : "";
                if (!AppDialog.Confirm(
                        string.Format(LocalizationManager.T("Pair_RR_ConfirmAll"), required, oddNote),
                        LocalizationManager.T("Pair_RR_ConfirmAllTitle")))
                    return;

                PersistAllRRRounds(activePlayers);
                return;
            }

            // RR mit fester Rundenzahl: TotalRounds pro Auslosung auf den aktuellen
            // Teilnehmer-Bedarf nachziehen, falls die initiale Schätzung abweicht
            // (Spieler nachträglich hinzugefügt/entfernt)
            if (_tournament.Mode == TournamentMode.RoundRobin)
            {
                // For example, if a player is added after the start, `RequiredRounds` may return a
                // different count. TotalRounds is then stored anew before the next draw.
                int required = RoundRobinPairingEngine.RequiredRounds(activePlayers.Count, _tournament.IsDoubleRoundRobin);
                if (_tournament.TotalRounds != required)
                {
                    _tournament.TotalRounds = required;
                    _db.SaveChanges();
                }
            }

            // Reloads all rounds with their pairings so the service sees the stored history,
            // including changes made outside this page.
            _tournament.Rounds = _db.Rounds
                .Include(r => r.Pairings)
                .Where(r => r.TournamentId == _tournament.Id)
                .ToList();

            string actionLabel = _tournament.CurrentRound == 0 ? LocalizationManager.T("Pair_Action_Start") : LocalizationManager.T("Pair_Action_Draw");
            string confirmMsg = _tournament.CurrentRound == 0
                ? LocalizationManager.T("Pair_Confirm_Start")
                : string.Format(LocalizationManager.T("Pair_Confirm_DrawFmt"), _tournament.CurrentRound + 1);

            // Only Swiss draws run the constraint check. A warning replaces the whole standard
            // confirmation text.
            if (_tournament.Mode == TournamentMode.Swiss)
            {
                var warning = _engine.CheckConstraints(activePlayers);
                if (warning != null)
                    confirmMsg = string.Format(LocalizationManager.T("Pair_Confirm_Warning"), warning.Message);
            }

            if (_tournament.Mode == TournamentMode.RoundRobin && activePlayers.Count % 2 == 1)
            {
                confirmMsg += string.Format(LocalizationManager.T("Pair_RR_OddAppend"), activePlayers.Count);
            }

            if (!AppDialog.Confirm(confirmMsg, actionLabel))
                return;

            try
            {
                // `false` keeps rematches forbidden in the normal draw, and the two catch blocks
                // below offer the relaxed draw instead.
                var newRound = _service.GenerateNextRound(_tournament, activePlayers, false);
                PersistGeneratedRound(newRound, activePlayers);
            }
            catch (NoValidPairingException)
            {
                // No FIDE-valid completion possible — ask before resorting to pairings outside the
                // Dutch system (FIDE C.07 US10).
                HandleNoValidPairing(activePlayers);
            }
            catch (PairingEngineFailedException ex)
            {
                // The engine could not pair at all (for instance bbpPairings missing or failing):
                // offer the rematch-allowing fallback with the reason.
                HandleEngineFailure(activePlayers, ex.Message);
            }
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Pair_Err_Draw"), ex.Message));
        }
    }

    /// <summary>
    /// Mirrors FIDE C.07 US10 "Special Procedure (5)": the Dutch draw can't produce a FIDE-valid pairing
    /// for round N. The arbiter chooses: finish the tournament now (= play rounds 1–(N-1) only) or ignore
    /// the Dutch system's prohibitions (C.04.3) and absolute criteria (C.04.4) for this round.
    /// </summary>
    private void HandleNoValidPairing(List<TournamentPlayer> activePlayers)
    {
        // Primary ends the tournament after the rounds already played, Secondary draws with
        // relaxed constraints, and any other choice leaves the round undrawn.
        var choice = AppDialog.Choose(
            string.Format(LocalizationManager.T("Pair_NoFide_Text"), _tournament.CurrentRound + 1),
            LocalizationManager.T("Pair_NoFide_Title"),
            LocalizationManager.T("Pair_NoFide_Finish"),
            LocalizationManager.T("Pair_NoFide_Allow"),
            AppDialogType.Warning);

        if (choice == AppDialogChoice.Primary)
        {
            // "Tournament ends now": restrict to the already-played rounds and run the normal
            // finish flow. Aborts cleanly if an earlier round still has open games.
            int originalTotal = _tournament.TotalRounds;
            // Setting TotalRounds to CurrentRound makes the finish flow treat the played rounds as
            // the whole tournament. If the flow is confirmed, this value is saved together with
            // IsFinished.
            _tournament.TotalRounds = _tournament.CurrentRound;
            FinishTournament();
            if (!_tournament.IsFinished)
                _tournament.TotalRounds = originalTotal;   // aborted — keep the tournament unfinished
        }
        else if (choice == AppDialogChoice.Secondary)
        {
            // Arbiter override: pair anyway with the rule-breaking constraints relaxed (this round only).
            DrawWithFallback(activePlayers);
        }
        // Cancel/close → do nothing, the round stays unpaired.
    }

    /// <summary>
    /// The pairing engine can fail to build a pairing at all, so that
    /// <see cref="TournamentService.GenerateNextRound"/> surfaces
    /// <see cref="PairingEngineFailedException"/>. Offers the same
    /// rematch-allowing fallback as <see cref="HandleNoValidPairing"/>
    /// (<see cref="DrawWithFallback"/>, which reports any rematches after persisting).
    /// </summary>
    private void HandleEngineFailure(List<TournamentPlayer> activePlayers, string reason)
    {
        // CurrentRound + 1 is the round that could not be drawn; declining leaves the database
        // untouched.
        if (!AppDialog.Confirm(
            string.Format(LocalizationManager.T("Pair_EngineFail_Text"), _tournament.CurrentRound + 1, reason),
            LocalizationManager.T("Pair_EngineFail_Title")))
            return;

        // Runs only after the user confirms the dialog that shows the engine's failure reason.
        DrawWithFallback(activePlayers);
    }

    /// <summary>Shared fallback pairing step that allows rematches and reports
    /// them afterwards.</summary>
    private void DrawWithFallback(List<TournamentPlayer> activePlayers)
    {
        // Same call as the normal draw but with rematches allowed; a failure here propagates
        // to the caller's outer catch.
        var fallback = _service.GenerateNextRound(_tournament, activePlayers, allowRematch: true);

        // A rematch is FIDE-irregular → tell the arbiter which ones were paired.
        var names = activePlayers.GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.First().Player.FullName);
        // Pairings are compared only against rounds numbered below the new one. Names are
        // keyed by player id after grouping, so duplicate player rows cannot break the
        // dictionary, and any id not in the dictionary shows as "?".
        var rematches = TournamentService.FindRematches(fallback.Pairings,
                _tournament.Rounds.Where(r => r.RoundNumber < fallback.RoundNumber))
            .Select(p => $"{names.GetValueOrDefault(p.WhitePlayerId!.Value, "?")} – {names.GetValueOrDefault(p.BlackPlayerId!.Value, "?")}")
            .ToList();
        
        // The round is stored before the warning appears, so dismissing the warning keeps the
        // draw.
        PersistGeneratedRound(fallback, activePlayers);
        
        // Only irregular pairings trigger a warning. The text lists one "white – black" line per
        // rematch.
        if (rematches.Count > 0)
        {
            AppDialog.Warn(
                string.Format(LocalizationManager.T("Pair_Rematch_Text"), fallback.RoundNumber, string.Join("\n", rematches)),
                LocalizationManager.T("Pair_Rematch_Title"));
        }
    }

    /// <summary>
    /// Refuses while an earlier or current round has open games, then asks for confirmation, marks
    /// the tournament finished and saves. After that it may offer the rating calculation and the
    /// online report.
    /// </summary>
    private void FinishTournament()
    {
        // The rounds are loaded first and then filtered in memory, so the open round reported is
        // the lowest-numbered one that is not complete.
        var openRound = _db.Rounds
            .Include(r => r.Pairings)
            .Where(r => r.TournamentId == _tournament.Id && r.RoundNumber <= _tournament.CurrentRound)
            .AsEnumerable().OrderBy(r => r.RoundNumber).FirstOrDefault(r => !r.IsComplete);

        // Finishing is refused while any round up to the current one has open games. A missing
        // round row does not block it.
        if (openRound != null)
        {
            AppDialog.Warn(string.Format(LocalizationManager.T("Pair_Finish_OpenGames"), openRound.RoundNumber), LocalizationManager.T("Pair_Finish_NotPossibleTitle"));
            return;
        }

        if (!AppDialog.Confirm(string.Format(LocalizationManager.T("Pair_Finish_Confirm"), _tournament.Name), LocalizationManager.T("Pair_Finish_Title")))
            return;

        // The first write in this flow. Declining the confirmation leaves the tournament
        // unchanged.
        _tournament.IsFinished = true;
        _db.SaveChanges();
        // Refreshes the button to its disabled finished state before the follow-up dialogs appear.
        UpdateDrawButton();
        AppDialog.Info(string.Format(LocalizationManager.T("Pair_Finish_Done"), _tournament.Name), LocalizationManager.T("Pair_Finish_DoneTitle"));

        // Only rated tournaments go on to the rating calculation.
        if (_tournament.IsRated)
            ShowRatingCalculation();

        // Called last, after the finished state is saved and the rating step is done.
        DsbOnlineReportFlow.OfferAfterFinishAsync(_db, _tournament);
    }

    /// <summary>
    /// Computes rating results for the non-withdrawn players from all rounds and shows them in a
    /// modal window. Errors are shown in a dialog, so the finish flow still completes.
    /// </summary>
    private void ShowRatingCalculation()
    {
        var license = Pribeno.Core.Licensing.LicenseService.Instance;
        // The Elo feature gates every rating calculation. A Dwz tournament also needs the Dwz
        // feature, and if either is missing nothing is shown.
        if (!license.IsFeatureEnabled(Pribeno.Core.Licensing.Feature.EloCalculation) ||
            (_tournament.RatingSystem == Core.Models.RatingSystem.Dwz &&
             !license.IsFeatureEnabled(Pribeno.Core.Licensing.Feature.DwzCalculation)))
            return;

        try
        {
            // Players are passed in standings order: points first, then BuchholzCut1, both
            // descending.
            var players = _db.TournamentPlayers
                .Include(tp => tp.Player)
                .Where(tp => tp.TournamentId == _tournament.Id && !tp.IsWithdrawn)
                .OrderByDescending(tp => tp.Points)
                .ThenByDescending(tp => tp.BuchholzCut1)
                .ToList();

            var rounds = _db.Rounds
                .Include(r => r.Pairings)
                .Where(r => r.TournamentId == _tournament.Id)
                .ToList();

            var results = Pribeno.Core.Services.RatingCalculationService
                .Calculate(_tournament, players, rounds);

            var win = new RatingResultWindow(_tournament, results)
            {
                Owner = Window.GetWindow(this)
            };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Dash_Rating_Error"), ex.Message));
        }
    }

    /// <summary>
    /// Maps the combo's Tag to a result and saves it. It skips rows that cannot be edited, byes,
    /// unknown tags and unchanged values.
    /// </summary>
    private void ResultCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The combo is bound to `row.Result`, so the write in `ApplyResult` can raise this event
        // again, and this guard stops that from saving twice.
        if (_applyingResult) return;
        if (sender is ComboBox combo && combo.DataContext is PairingRow row)
        {
            if (!row.IsEditable) return;
            if (row.IsBye) return;
            if (combo.SelectedItem is not ComboBoxItem item) return;
            var tag = item.Tag?.ToString();
            GameResult? newResult = tag switch
            {
                "Ongoing"         => GameResult.Ongoing,
                "WhiteWins"       => GameResult.WhiteWins,
                "Draw"            => GameResult.Draw,
                "BlackWins"       => GameResult.BlackWins,
                "WhiteWinsForfeit"=> GameResult.WhiteWinsForfeit,
                "BlackWinsForfeit"=> GameResult.BlackWinsForfeit,
                _ => null    // unknown Tag (malformed XAML) → no-op below, never coerce to Ongoing
            };
            if (newResult == null) return;
            if (newResult == row.Result) return;
            ApplyResult(row, newResult.Value);
        }
    }

    /// <summary>
    /// Quick buttons cover only the three regular results. Forfeits and Ongoing are set through the
    /// combo.
    /// </summary>
    private void QuickResult_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is PairingRow row)
        {
            if (!row.IsEditable) return;
            if (row.IsBye) return;
            var newResult = btn.Tag?.ToString() switch
            {
                "WhiteWins" => GameResult.WhiteWins,
                "Draw"      => GameResult.Draw,
                "BlackWins" => GameResult.BlackWins,
                _ => (GameResult?)null    // unknown Tag → no-op, never silently record a Draw
            };
            if (newResult == null) return;
            if (newResult == row.Result) return;
            ApplyResult(row, newResult.Value);
        }
    }

    /// <summary>
    /// Switches between the modern list and the classic grid. Both already share the same
    /// ItemsSource, so nothing is reloaded.
    /// </summary>
    private void ViewMode_Changed(object sender, RoutedEventArgs e)
    {
        // These elements can be missing while the XAML is still loading, and then the switch is
        // skipped.
        if (ModernView == null || ClassicGrid == null) return;
        bool modern = RbViewModern.IsChecked == true;
        ModernView.Visibility = modern ? Visibility.Visible : Visibility.Collapsed;
        ClassicGrid.Visibility = modern ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Saves one result, recalculates tiebreakers over all rounds and saves, then updates the row
    /// and progress. The in-memory row is changed only after the database save succeeds.
    /// </summary>
    private void ApplyResult(PairingRow row, GameResult newResult)
    {
        if (newResult == row.Result) return;

        try
        {
            var pairing = _db.Pairings.Find(row.PairingId);
            // A pairing deleted elsewhere leaves the row unchanged and shows no error.
            if (pairing == null) return;

            // Unlike the draw paths, this query keeps withdrawn players, so their scores are
            // recalculated as well.
            var activePlayers = _db.TournamentPlayers
                .Where(tp => tp.TournamentId == _tournament.Id)
                .ToList();

            var allRounds = _db.Rounds
                .Include(r => r.Pairings)
                .Where(r => r.TournamentId == _tournament.Id)
                .ToList();

            _service.SaveResult(pairing, newResult, activePlayers, allRounds);

            // Tiebreakers read the tournament's rounds, so the freshly loaded list is attached
            // before recalculating.
            _tournament.Rounds = allRounds;
            _service.RecalculateTiebreakers(_tournament, activePlayers);
            _db.SaveChanges();

            _applyingResult = true;
            row.Result = newResult;
            _applyingResult = false;

            UpdateProgress();

            // The main window's draw button depends on whether the round is complete, so it is
            // refreshed after each result.
            if (Window.GetWindow(this) is MainWindow mw)
                mw.RefreshDrawButtonState();
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Pair_Err_SaveResult"), ex.Message));
        }
    }

    /// <summary>
    /// Checks that the current round is complete and that rounds remain, then opens the side panel
    /// for the next round number with all non-withdrawn, non-absent players.
    /// </summary>
    private void BtnManualPairing_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Letzte Runde muss erledigt sein (wie DrawRound-Normalpfad)
            var lastRound = _db.Rounds
                .Include(r => r.Pairings)
                .FirstOrDefault(r => r.TournamentId == _tournament.Id && r.RoundNumber == _tournament.CurrentRound);
            if (lastRound != null && !lastRound.IsComplete)
            {
                AppDialog.Warn(string.Format(LocalizationManager.T("Pair_Manual_OpenGames"), _tournament.CurrentRound), LocalizationManager.T("Pair_NotPossible"));
                return;
            }
            // Note that this path also excludes absent players, which the automatic draw does not.
            if (_tournament.CurrentRound >= _tournament.TotalRounds)
            {
                AppDialog.Warn(LocalizationManager.T("Pair_Manual_AllPlayed"), LocalizationManager.T("Pair_NotPossible"));
                return;
            }

            var activePlayers = _db.TournamentPlayers
                .Include(tp => tp.Player)
                .Where(tp => tp.TournamentId == _tournament.Id && !tp.IsWithdrawn && !tp.IsAbsent)
                .ToList();

            if (activePlayers.Count < 2)
            {
                AppDialog.Warn(LocalizationManager.T("Pair_Manual_Min2"), LocalizationManager.T("Pair_NotPossible"));
                return;
            }

            // Spieler nicht sortieren — Reihenfolge wie aus der DB geladen
            _manualActivePlayers = activePlayers;
            // The panel builds pairs for CurrentRound + 1, and nothing is stored until it raises
            // Applied.
            ManualPanel.Begin(activePlayers, _tournament.CurrentRound + 1);
            SidePanelAnimator.SlideIn(ManualPanel);
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("TSet_Error_Generic"), ex.Message));
        }
    }

    private void CloseManualPanel()
    {
        SidePanelAnimator.SlideOut(ManualPanel);
    }

    /// <summary>
    /// Stores the panel's pairs as a new round. CurrentRound is incremented first, so the new round
    /// takes the next number and becomes the displayed one.
    /// </summary>
    private void ManualPanel_Applied(object sender, IReadOnlyList<(TournamentPlayer? White, TournamentPlayer? Black)> result)
    {
        try
        {
            _tournament.CurrentRound++;
            var newRound = new Round
            {
                TournamentId = _tournament.Id,
                RoundNumber = _tournament.CurrentRound,
                Date = DateTime.Today
            };
            _db.Rounds.Add(newRound);
            // The round is saved on its own first so that its id can be given to each pairing
            // below.
            _db.SaveChanges();

            int board = 1;
            var pairings = new List<Pairing>();
            foreach (var (white, black) in result)
            {
                // A pair without a black player becomes a bye whose result comes from the
                // tournament's bye setting. Every other pair starts as Ongoing.
                bool isBye = black == null;
                pairings.Add(new Pairing
                {
                    RoundId = newRound.Id,
                    BoardNumber = board++,
                    WhitePlayerId = white?.Id,
                    BlackPlayerId = black?.Id,
                    Result = isBye ? _tournament.ByeValue.ByeResultFor()
                                   : GameResult.Ongoing
                });
            }

            _db.Pairings.AddRange(pairings);
            // Opponent history is updated from the manual players kept when the panel opened.
            _service.UpdateOpponentHistory(pairings, _manualActivePlayers);
            _db.SaveChanges();
            // Scores and colours are rebuilt from all stored pairings, so bye results count right
            // away.
            RecalculateAndSave();
            CloseManualPanel();

            _displayRound = _tournament.CurrentRound;
            LoadPairings();
            if (Window.GetWindow(this) is MainWindow mw) mw.RefreshTournamentHeader();
            AppDialog.Info(string.Format(LocalizationManager.T("Pair_Manual_Done"), _tournament.CurrentRound), LocalizationManager.T("Common_Done"));
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("TSet_Error_Generic"), ex.Message));
        }
    }

    /// <summary>
    /// Generiert alle Round-Robin-Runden im Voraus und persistiert sie Runde für Runde.
    /// </summary>
    private void PersistAllRRRounds(List<TournamentPlayer> activePlayers)
    {
        // Attaches the stored rounds so the service generates from the current state.
        _tournament.Rounds = _db.Rounds.Include(r => r.Pairings).Where(r => r.TournamentId == _tournament.Id).ToList();

        var newRounds = _service.GenerateAllRRRounds(_tournament, activePlayers);

        foreach (var newRound in newRounds)
        {
            // Pairings are taken off each round so the round can be saved alone first and give its
            // id.
            var sorted = newRound.Pairings.ToList();
            newRound.Pairings = new List<Pairing>();

            // Bye zuerst, dann absteigend nach Rating-Summe.
            sorted = sorted.OrderBy(p => p.IsBye)
                .ThenByDescending(p => (p.WhitePlayer?.RatingAtStart ?? 0) + (p.BlackPlayer?.RatingAtStart ?? 0))
                .ToList();
            for (int i = 0; i < sorted.Count; i++)
                sorted[i].BoardNumber = i + 1;

            _db.Rounds.Add(newRound);
            _db.SaveChanges();

            foreach (var p in sorted)
            {
                p.RoundId = newRound.Id;
                // The player navigation properties are cleared only after sorting has read
                // RatingAtStart, so the pairings are stored through their player ids alone.
                p.WhitePlayer = null!;
                p.BlackPlayer = null!;
            }
            _db.Pairings.AddRange(sorted);
            _service.UpdateOpponentHistory(sorted, activePlayers);
            _db.SaveChanges();
        }

        // Scores/Farben EINMAL am Ende aus allen Pairings rekalkulieren.
        RecalculateAndSave();

        // After an all-at-once draw the view jumps to round 1.
        _displayRound = 1;
        LoadPairings();
        if (Window.GetWindow(this) is MainWindow mw) mw.RefreshTournamentHeader();
        AppDialog.Info(string.Format(LocalizationManager.T("Pair_RR_AllDone"), _tournament.TotalRounds), LocalizationManager.T("Common_Done"));
    }

    /// <summary>
    /// Numbers the boards, saves the round and then its pairings, updates opponent history and
    /// rebuilds scores. It then shows the current round and reports whether it is the last one.
    /// </summary>
    private void PersistGeneratedRound(Round newRound, List<TournamentPlayer> activePlayers)
    {
        // Pairings vom Round-Graph lösen, damit sie nach dem Speichern der Runde separat
        // persistiert werden.
        var pairings = newRound.Pairings.ToList();
        newRound.Pairings = new List<Pairing>();

        // Bretter neu nummerieren: Bye zuletzt, dann absteigend nach Punkten, bei Gleichstand
        // nach Rating-Summe.
        if (_tournament.Mode is TournamentMode.Swiss or TournamentMode.RoundRobin)
        {
            // Sort key = (sum of points) × 100000 + sum of start ratings, with byes last. For
            // example, 2 and 1 points with ratings 1800 and 1700 give 303500, which is placed
            // before any pair totalling 2 points. Points outweigh ratings while the rating sum
            // stays below 100000.
            pairings = pairings.OrderBy(p => p.IsBye)
                .ThenByDescending(p => ((p.WhitePlayer?.Points ?? 0) + (p.BlackPlayer?.Points ?? 0)) * 100000
                                       + ((p.WhitePlayer?.RatingAtStart ?? 0) + (p.BlackPlayer?.RatingAtStart ?? 0)))
                .ToList();
            for (int i = 0; i < pairings.Count; i++)
                pairings[i].BoardNumber = i + 1;
        }

        // The round is saved without its pairings so that its generated id can be set on each
        // pairing.
        _db.Rounds.Add(newRound);
        _db.SaveChanges();

        foreach (var pairing in pairings)
        {
            pairing.RoundId = newRound.Id;
            // Cleared after the sort above, which still needed Points and RatingAtStart from these
            // references.
            pairing.WhitePlayer = null!;
            pairing.BlackPlayer = null!;
        }

        _db.Pairings.AddRange(pairings);
        _service.UpdateOpponentHistory(pairings, activePlayers);
        _db.SaveChanges();

        RecalculateAndSave();

        _displayRound = _tournament.CurrentRound;
        LoadPairings();
        if (Window.GetWindow(this) is MainWindow mw) mw.RefreshTournamentHeader();
        // True once the current round reaches TotalRounds. The info dialog then uses the
        // last-round text and title.
        bool lastRound = _tournament.CurrentRound >= _tournament.TotalRounds;
        AppDialog.Info(lastRound
                ? string.Format(LocalizationManager.T("Pair_Gen_LastRound"), _tournament.CurrentRound)
                : string.Format(LocalizationManager.T("Pair_Gen_Round"), _tournament.CurrentRound),
            lastRound ? LocalizationManager.T("Pair_LastRoundTitle") : LocalizationManager.T("Common_Done"));
    }

    /// <summary>Rebuilds every player's score and colours from all stored pairings and saves them.</summary>
    private void RecalculateAndSave()
    {
        // Reloads players and every round, so the scores rest on all pairings stored so far and
        // not on entities held in memory.
        var players = _db.TournamentPlayers.Where(tp => tp.TournamentId == _tournament.Id).ToList();
        var rounds = _db.Rounds.Include(r => r.Pairings).Where(r => r.TournamentId == _tournament.Id).ToList();
        _service.RecalculateScoresAndColors(players, rounds);
        _db.SaveChanges();
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // With no round shown there is nothing to print, so only a hint appears.
        if (_displayRound == 0)
        {
            AppDialog.Info(LocalizationManager.T("Pair_Print_NoRound"), LocalizationManager.T("Dialog_Warning"));
            return;
        }
        // The first callback prints and the second exports a PDF. Both use the round currently on
        // display.
        PdfDocumentExports.PrintOrPdf(
            () => PrintService.PrintPairings(_db, _displayRound),
            () => PdfDocumentExports.ExportPairingsPdf(_db, _displayRound));
    }

    /// <summary>
    /// Runs the same flow as clicking the draw button, for callers outside this page.
    /// </summary>
    public void TriggerDrawRound()
    {
        BtnDrawRound_Click(this, new RoutedEventArgs());
    }
}
