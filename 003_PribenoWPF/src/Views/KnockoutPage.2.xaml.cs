/*
 * Runs the knockout-bracket page. It shows one round's pairings in a grid and lets the user step
 * back through rounds already played, create the first round, advance to the next round, enter
 * results and finish the tournament. All handlers share the tracked `_tournament` entity, the
 * `_displayRound` cursor and the `_loadingKo` flag. After every change they call `LoadRound`,
 * which rebuilds the header, buttons, grid rows and champion panel. Creating or advancing a round
 * saves the round before its pairings, inside a transaction. If that fails, `UndoNewRound` rolls
 * back and detaches the added entities, and the handler restores the tournament fields it changed.
 */
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Engines;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;
using System.Windows;
using System.Windows.Controls;

namespace Pribeno.WPF.Views;

public partial class KnockoutPage : Page
{
    private readonly AppDbContext _db;
    private readonly KnockoutEngine _engine = new();
    /// <summary>
    /// This is the first tournament in the database, loaded once with its rounds and tracked by
    /// `_db`. Handlers change its properties directly, and the next `SaveChanges` persists them.
    /// </summary>
    private readonly Tournament _tournament;
    /// <summary>
    /// While true, `ResultCombo_SelectionChanged` ignores everything, so replacing the grid's rows
    /// cannot be taken as a result entry.
    /// </summary>
    private bool _loadingKo;
    /// <summary>
    /// This is the round shown in the grid. Once a bracket exists it lies between 1 and
    /// `CurrentRound`. It can be below `CurrentRound` when the user steps back.
    /// </summary>
    private int _displayRound;

    public KnockoutPage(AppDbContext db)
    {
        InitializeComponent();
        _db = db;
        // The rounds are included so that `UndoNewRound` can remove a failed new round from this
        // collection.
        _tournament = db.Tournaments.Include(t => t.Rounds).First();
        _displayRound = _tournament.CurrentRound;
        LoadRound();
        // `Window.GetWindow` returns null until the page sits in a window, so the shell's round
        // date is pushed again once the page has loaded.
        Loaded += (_, _) => RefreshRoundDatePicker();
    }

    /// <summary>
    /// This reloads the displayed round; `LoadRound` clamps `_displayRound` if the round count
    /// changed.
    /// </summary>
    public void RefreshFromExternalChange() => LoadRound();

    // ── Lade aktuelle Runde ────────────────────────────────────────────

    private void LoadRound()
    {
        // The champion panel starts hidden and is shown further down only for a finished
        // tournament.
        PanelChampion.Visibility  = Visibility.Collapsed;
        BtnCreateBracket.Visibility = _tournament.CurrentRound == 0
            ? Visibility.Visible : Visibility.Collapsed;
        StepperBorder.Visibility = _tournament.CurrentRound > 0
            ? Visibility.Visible : Visibility.Collapsed;

        // Sicherheit: _displayRound nicht über CurrentRound
        if (_displayRound > _tournament.CurrentRound)
            _displayRound = _tournament.CurrentRound;
        // With `CurrentRound` 3, a `_displayRound` of 5 is cut to 3 by the check above. A
        // `_displayRound` of 0, left from before the bracket existed, jumps to 3 here.
        if (_displayRound < 1 && _tournament.CurrentRound > 0)
            _displayRound = _tournament.CurrentRound;

        UpdateRoundHeader();
        UpdateStepperButtons();

        // With no bracket yet there are no rows; only the create button and the size header apply.
        if (_tournament.CurrentRound == 0)
        {
            KoGrid.ItemsSource = null;
            UpdateKoButtons();
            return;
        }

        // The round is queried fresh, with pairings and players, rather than taken from
        // `_tournament.Rounds`.
        var round = LoadRoundFromDb(_displayRound);
        if (round is null)
        {
            KoGrid.ItemsSource = null;
            UpdateKoButtons();
            return;
        }

        // Only the current round of an unfinished tournament is editable; earlier rounds are
        // read-only.
        var isEditable = !_tournament.IsFinished && _displayRound == _tournament.CurrentRound;
        // Example: with `ThirdPlaceMatch` set, `TotalRounds` 3 and round 3 shown with two
        // pairings, board 1 gets the final label and the other board the third-place label. Any
        // other round passes a null label.
        var finalWithThird = _tournament.ThirdPlaceMatch
                             && _displayRound == _tournament.TotalRounds
                             && round.Pairings.Count == 2;

        // This suppresses combo events raised while the new row collection is bound.
        _loadingKo = true;
        KoGrid.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<KoRow>(
            round.Pairings
                .OrderBy(p => p.BoardNumber)
                .Select(p => new KoRow(p, isEditable, _tournament.KoMaxTieBreaks,
                    finalWithThird
                        ? (p.BoardNumber == 1
                            ? LocalizationManager.T("Ko_Round_Final")
                            : LocalizationManager.T("Ko_Label_ThirdPlace"))
                        : null)));
        _loadingKo = false;

        // The champion is shown only when the tournament is finished and the final, which is the
        // current round, is displayed.
        if (_tournament.IsFinished && _displayRound == _tournament.CurrentRound)
        {
            var players = _db.TournamentPlayers.Include(tp => tp.Player)
                .Where(tp => tp.TournamentId == _tournament.Id).ToList();
            var champion = _engine.GetChampion(round.Pairings.ToList(), players);
            if (champion is not null)
            {
                TxtChampion.Text         = champion.Player.FullName;
                PanelChampion.Visibility = Visibility.Visible;

                // The third-place panel shows only if the engine finds a winner; otherwise its
                // text is emptied and it is hidden.
                var third = _engine.GetThirdPlaceWinner(round.Pairings.ToList(), players);
                TxtThirdPlace.Text              = third?.Player.FullName ?? "";
                PanelThirdPlace.Visibility      = third is not null
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        UpdateKoButtons();
    }

    private void UpdateRoundHeader()
    {
        if (_tournament.CurrentRound == 0)
        {
            TxtKoHeader.Text     = LocalizationManager.T("Ko_Header_ChooseSize");
            TxtRoundHeader.Text  = LocalizationManager.T("Ko_RoundDash");
            RefreshRoundDatePicker();
            return;
        }
        var roundName = GetRoundLabel(_displayRound, _tournament.TotalRounds);
        // Earlier rounds get the done suffix. The current round gets the current suffix, or none
        // once the tournament is finished.
        var suffix = _displayRound < _tournament.CurrentRound
            ? LocalizationManager.T("Ko_Suffix_Done")
            : _tournament.IsFinished ? "" : LocalizationManager.T("Ko_Suffix_Current");
        TxtKoHeader.Text = string.Format(LocalizationManager.T("Ko_Header_RoundFmt"),
            roundName, _displayRound, _tournament.TotalRounds, suffix);
        TxtRoundHeader.Text = string.Format(LocalizationManager.T("Ko_Stepper_Fmt"),
            roundName, _displayRound, _tournament.TotalRounds);
        RefreshRoundDatePicker();
    }

    private void BtnDisplayBoard_Click(object sender, RoutedEventArgs e) =>
        DisplayBoardWindow.OpenGated(_db, DisplayBoardMode.Pairings);

    private void RefreshRoundDatePicker()
    {
        // This does nothing while the page is not in a `MainWindow`. Round 0 is passed when no
        // bracket exists.
        if (Window.GetWindow(this) is MainWindow main)
            main.UpdateShellRoundDate(_tournament.Id,
                _tournament.CurrentRound > 0 ? _displayRound : 0);
    }

    private void UpdateStepperButtons()
    {
        // Back is enabled from round 2 on, forward only below the current round. With
        // `_displayRound` 0 both are disabled.
        BtnPrevRound.IsEnabled = _displayRound > 1;
        BtnNextRound.IsEnabled = _displayRound > 0 && _displayRound < _tournament.CurrentRound;
    }

    private void BtnPrevRound_Click(object sender, RoutedEventArgs e)
    {
        // The bound is checked again here even though the button state already enforces it.
        if (_displayRound > 1) { _displayRound--; LoadRound(); }
    }

    private void BtnNextRound_Click(object sender, RoutedEventArgs e)
    {
        if (_displayRound < _tournament.CurrentRound) { _displayRound++; LoadRound(); }
    }

    private void UpdateKoButtons()
    {
        var hasKo      = _tournament.CurrentRound > 0;
        var isFinal    = hasKo && _tournament.CurrentRound == _tournament.TotalRounds;
        // The advance and finish buttons apply only while the current round is displayed, not a
        // past one.
        var playingNow = _displayRound == _tournament.CurrentRound;

        // Advancing is offered for every non-final round of an unfinished tournament; finishing is
        // offered only in the final round.
        BtnNextKoRound.Visibility = hasKo && !isFinal && !_tournament.IsFinished && playingNow
            ? Visibility.Visible : Visibility.Collapsed;

        BtnFinishTournament.Visibility = isFinal && !_tournament.IsFinished && playingNow
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// This loads the round with its pairings and both sides' players. Returns null if that round
    /// number does not exist for this tournament.
    /// </summary>
    private Round? LoadRoundFromDb(int roundNumber) =>
        _db.Rounds
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
            .FirstOrDefault(r => r.TournamentId == _tournament.Id && r.RoundNumber == roundNumber);

    // ── Bracket anlegen ───────────────────────────────────────────────

    private void BtnCreateBracket_Click(object sender, RoutedEventArgs e)
    {
        // The bracket can be created only once, while `CurrentRound` is still 0.
        if (_tournament.CurrentRound > 0)
        {
            AppDialog.Info(LocalizationManager.T("Ko_Info_AlreadyCreated"),
                LocalizationManager.T("Ko_Title_Note"));
            return;
        }

        // Zurückgezogene Spieler ausschließen
        var players = _db.TournamentPlayers.Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _tournament.Id && !tp.IsWithdrawn).ToList();

        // Withdrawn players are not counted, so at least two active players are required.
        if (players.Count < 2)
        {
            AppDialog.Warn(LocalizationManager.T("Ko_Warn_Min2"),
                LocalizationManager.T("Ko_Title_NotPossible"));
            return;
        }

        // Ziel-Bracket-Größe (0 = automatisch aus der Spielerzahl)
        var bracket = _tournament.BracketSize;
        // A fixed bracket size must hold every active player.
        if (bracket > 0 && players.Count > bracket)
        {
            AppDialog.Warn(
                string.Format(LocalizationManager.T("Ko_Warn_TooManyFmt"), players.Count, bracket),
                LocalizationManager.T("Ko_Title_TooMany"));
            return;
        }

        var rounds = bracket > 0 ? _engine.TotalRoundsForBracket(bracket) : _engine.TotalRoundsNeeded(players.Count);
        // Example: 5 players, `BracketSize` 0, and the engine returns 3 rounds. Then `bracketSize`
        // is 1 << 3 = 8 and `byeCount` is 3. With a fixed size, the bracket value is used
        // unchanged.
        var bracketSize = bracket > 0 ? bracket : 1 << rounds;
        var byeCount = bracketSize - players.Count;

        // The old values are kept so that a failed save can restore the tournament to its
        // pre-bracket state.
        var oldTotalRounds = _tournament.TotalRounds;
        var oldBracketSize = _tournament.BracketSize;
        Round? round = null;
        var saved = false;
        try
        {
            // The round and its pairings are committed together or not at all.
            _db.Database.BeginTransaction();
            _tournament.TotalRounds   = rounds;
            _tournament.BracketSize   = bracketSize;
            _tournament.CurrentRound  = 1;

            round = new Round
            {
                TournamentId = _tournament.Id, RoundNumber = 1,
                Date         = DateTime.Today
            };
            _db.Rounds.Add(round);
            // The round is saved first so that `round.Id` holds its inserted key before the
            // pairings are built with it.
            _db.SaveChanges();

            var bracket2 = _engine.CreateBracket(players, round.Id, bracketSize, _tournament.PairingMethod);
            foreach (var p in bracket2.Pairings)
            {
                p.RoundId     = round.Id;
                // The navigation references are cleared before `AddRange`, so only the pairing
                // rows themselves are added through this graph.
                p.WhitePlayer = null;
                p.BlackPlayer = null;
            }

            _db.Pairings.AddRange(bracket2.Pairings);
            _db.SaveChanges();
            _db.Database.CommitTransaction();
            // After the commit the data stands. Later failures in refresh or dialogs must not undo
            // it, which the `saved` flag prevents.
            saved = true;

            _displayRound = _tournament.CurrentRound;
            LoadRound();

            if (Window.GetWindow(this) is MainWindow main)
                main.RefreshTournamentHeader();

            var byeNote = byeCount > 0
                ? string.Format(LocalizationManager.T("Ko_ByeNoteFmt"), byeCount) : "";
            AppDialog.Info(
                string.Format(LocalizationManager.T("Ko_Info_CreatedFmt"),
                    bracketSize, players.Count, rounds, byeNote),
                LocalizationManager.T("Common_Done"));
        }
        catch (Exception ex)
        {
            // Only an uncommitted attempt is rolled back and the tournament fields restored.
            if (!saved)
            {
                UndoNewRound(round);
                _tournament.TotalRounds  = oldTotalRounds;
                _tournament.BracketSize  = oldBracketSize;
                // `CurrentRound` goes back to 0, since this handler only runs when it was 0.
                _tournament.CurrentRound = 0;
            }
            AppDialog.Error(string.Format(LocalizationManager.T("Ko_Err_GenericFmt"), ex.Message),
                LocalizationManager.T("Ko_Title_Error"));
        }
    }

    // ── Nächste KO-Runde ──────────────────────────────────────────────

    private void BtnNextKoRound_Click(object sender, RoutedEventArgs e)
    {
        // Only the pairings are needed here; the engine receives the player list separately.
        var currentRound = _db.Rounds.Include(r => r.Pairings)
            .FirstOrDefault(r => r.TournamentId == _tournament.Id
                                 && r.RoundNumber == _tournament.CurrentRound);

        if (currentRound is null || !currentRound.IsComplete)
        {
            AppDialog.Warn(LocalizationManager.T("Ko_Warn_RoundIncomplete"),
                LocalizationManager.T("Ko_Title_NotPossible"));
            return;
        }

        // Knockout rounds cannot advance past a drawn game. Bye pairings are excluded from this
        // check.
        var draws = currentRound.Pairings.Where(p => !p.IsBye && p.Result == GameResult.Draw).ToList();
        if (draws.Count > 0)
        {
            AppDialog.Warn(
                string.Format(LocalizationManager.T("Ko_Warn_DrawsFmt"), draws.Count),
                LocalizationManager.T("Ko_Title_NoDraw"));
            return;
        }

        // When the last round is reached, finishing is the next step, not advancing.
        if (_tournament.CurrentRound >= _tournament.TotalRounds)
        {
            AppDialog.Info(LocalizationManager.T("Ko_Info_AllPlayed"),
                LocalizationManager.T("Ko_Title_Finished"));
            return;
        }

        var oldCurrentRound = _tournament.CurrentRound;
        Round? newRound = null;
        var savedNext = false;
        try
        {
            // This takes every tournament player, including withdrawn ones, unlike bracket
            // creation.
            var players    = _db.TournamentPlayers.Include(tp => tp.Player)
                .Where(tp => tp.TournamentId == _tournament.Id).ToList();
            // Pairings are generated before the transaction opens, so an engine failure leaves
            // nothing to undo.
            var nextPairings = _engine.GenerateNextRound(
                currentRound.Pairings.ToList(), players, startBoard: 0,
                addThirdPlaceMatch: _tournament.ThirdPlaceMatch);

            _db.Database.BeginTransaction();
            // `CurrentRound` is incremented first, so the new round's `RoundNumber` equals the new
            // `CurrentRound`.
            _tournament.CurrentRound++;
            newRound = new Round
            {
                TournamentId = _tournament.Id, RoundNumber = _tournament.CurrentRound,
                Date         = DateTime.Today
            };
            _db.Rounds.Add(newRound);
            _db.SaveChanges();

            foreach (var p in nextPairings)
            {
                p.RoundId     = newRound.Id;
                p.WhitePlayer = null;
                p.BlackPlayer = null;
            }

            _db.Pairings.AddRange(nextPairings);
            _db.SaveChanges();
            _db.Database.CommitTransaction();
            savedNext = true;

            if (Window.GetWindow(this) is MainWindow main)
                main.RefreshTournamentHeader();

            _displayRound = _tournament.CurrentRound;
            LoadRound();
        }
        catch (Exception ex)
        {
            // Only an uncommitted attempt is undone, restoring the previous round number.
            if (!savedNext)
            {
                UndoNewRound(newRound);
                _tournament.CurrentRound = oldCurrentRound;
            }
            AppDialog.Error(string.Format(LocalizationManager.T("Ko_Err_GenericFmt"), ex.Message),
                LocalizationManager.T("Ko_Title_Error"));
        }
    }

    // ── Turnier beenden ───────────────────────────────────────────────

    private void BtnFinishTournament_Click(object sender, RoutedEventArgs e)
    {
        var finalRound = _db.Rounds
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
            .FirstOrDefault(r => r.TournamentId == _tournament.Id
                                 && r.RoundNumber == _tournament.CurrentRound);

        if (finalRound is null || !finalRound.IsComplete)
        {
            AppDialog.Warn(LocalizationManager.T("Ko_Warn_FinalIncomplete"),
                LocalizationManager.T("Ko_Title_NotPossible"));
            return;
        }

        // As when advancing, a drawn non-bye game in the final blocks finishing.
        if (finalRound.Pairings.Where(p => !p.IsBye && p.Result == GameResult.Draw).ToList().Count > 0)
        {
            AppDialog.Warn(LocalizationManager.T("Ko_Warn_FinalDraw"),
                LocalizationManager.T("Ko_Title_NoDraw"));
            return;
        }

        var players  = _db.TournamentPlayers.Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _tournament.Id).ToList();
        var champion = _engine.GetChampion(finalRound.Pairings.ToList(), players);

        // Without a determined champion the tournament is left unfinished.
        if (champion is null)
        {
            AppDialog.Warn(LocalizationManager.T("Ko_Warn_NoChampion"),
                LocalizationManager.T("Ko_Title_Error"));
            return;
        }

        // Only the finished flag changes here, so a plain `SaveChanges` without a transaction
        // persists it.
        _tournament.IsFinished = true;
        _db.SaveChanges();
        LoadRound();

        if (Window.GetWindow(this) is MainWindow main)
            main.RefreshTournamentHeader();

        AppDialog.Info(
            string.Format(LocalizationManager.T("Ko_Info_ChampionFmt"), champion.Player.FullName),
            LocalizationManager.T("Ko_Title_Finished"));

        // The report offer runs in the background; the handler does not wait for it or observe its
        // outcome.
        _ = DsbOnlineReportFlow.OfferAfterFinishAsync(_db, _tournament);
    }

    // ── ResultCombo-Handler ───────────────────────────────────────────

    private void ResultCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Events raised while `LoadRound` binds the rows are not treated as user input.
        if (_loadingKo) return;
        if (sender is not ComboBox combo) return;
        if (combo.DataContext is not KoRow row) return;
        if (!row.IsEditable) return;
        if (combo.SelectedItem is not ComboBoxItem item) return;

        // The result comes from the item's Tag; a missing or unknown tag maps to `NotSet`.
        var newResult = item.Tag?.ToString() switch
        {
            "WhiteWins" => GameResult.WhiteWins,
            "BlackWins" => GameResult.BlackWins,
            "Draw"      => GameResult.Draw,
            _           => GameResult.NotSet
        };

        // Reselecting the stored result does nothing.
        if (newResult == row.Result) return;

        try
        {
            var pairing = _db.Pairings.Find(row.PairingId);
            if (pairing is null) return;

            // These local helpers only save the context and look up tournament players by id for
            // `KnockoutResultService`.
            void SaveWithoutNotification() => _db.SaveChanges();
            TournamentPlayer? Find(int id) => _db.TournamentPlayers.Find(id);

            // A draw reverts any previous result on the pairing and counts one more tie-break,
            // leaving the game undecided.
            if (newResult == GameResult.Draw)
            {
                KnockoutResultService.RevertResult(pairing, Find);
                pairing.TieBreakCount++;

                // With tie-breaks disabled, the reverted result and raised counter are still saved
                // before the warning. `LoadRound` then resets the combo.
                if (!_tournament.KoTieBreakEnabled)
                {
                    SaveWithoutNotification();
                    AppDialog.Warn(LocalizationManager.T("Ko_Warn_DrawDisabled"),
                        LocalizationManager.T("Ko_Title_DrawNotPossible"));
                    LoadRound();
                    return;
                }

                // Example: with `KoMaxTieBreaks` 3, the third draw raises the count to 3 and the
                // winner is drawn by lot.
                if (pairing.TieBreakCount >= _tournament.KoMaxTieBreaks)
                {
                    // `Next(2)` returns 0 or 1, so each side wins the lot with equal chance.
                    var forWhite = Random.Shared.Next(2) == 0;
                    newResult = forWhite ? GameResult.WhiteWins : GameResult.BlackWins;
                    var winner = forWhite ? row.WhiteDisplay : row.BlackDisplay;

                    KnockoutResultService.ApplyDecisiveResult(pairing, newResult, Find);

                    SaveWithoutNotification();
                    AppDialog.Info(
                        string.Format(LocalizationManager.T("Ko_Info_MaxTieBreakFmt"),
                            _tournament.KoMaxTieBreaks, winner),
                        LocalizationManager.T("Ko_Title_Lot"));
                    LoadRound();
                    return;
                }

                // Below the limit, the saved count is reported against the maximum, for example 1
                // of 3.
                var count = pairing.TieBreakCount;
                SaveWithoutNotification();
                AppDialog.Info(string.Format(LocalizationManager.T("Ko_Info_DrawTieBreakFmt"),
                    count, _tournament.KoMaxTieBreaks),
                    string.Format(LocalizationManager.T("Ko_TieBreakFmt"), count, _tournament.KoMaxTieBreaks));
                LoadRound();
            }
            else
            {
                // A win is applied through `KnockoutResultService` and saved at once; nothing else
                // is checked first.
                KnockoutResultService.ApplyDecisiveResult(pairing, newResult, Find);

                SaveWithoutNotification();
                // The row is updated before the rebuild, though `LoadRound` replaces all rows
                // anyway.
                row.Result = newResult;
                LoadRound();
            }
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Ko_Err_GenericFmt"), ex.Message),
                LocalizationManager.T("Ko_Title_Error"));
        }
    }

    private void UndoNewRound(Round? round)
    {
        // Rolling back first discards anything already written in the open transaction.
        if (_db.Database.CurrentTransaction is not null)
            _db.Database.RollbackTransaction();
        // Every entity still marked Added is detached, including the round and any pairings. The
        // query is copied to a list before the states change.
        foreach (var entry in _db.ChangeTracker.Entries()
                     .Where(en => en.State == EntityState.Added).ToList())
            entry.State = EntityState.Detached;
        if (round is null) return;
        // The round itself is detached and taken out of the tournament's loaded `Rounds`
        // collection, so it no longer appears there.
        _db.Entry(round).State = EntityState.Detached;
        _tournament.Rounds.Remove(round);
    }

    /// <summary>
    /// The label depends on the distance from the last round. Example: with 5 rounds, round 2 is
    /// the last 16 and round 1 gets the numbered format.
    /// </summary>
    private static string GetRoundLabel(int roundNumber, int totalRounds)
    {
        var fromEnd = totalRounds - roundNumber;
        return fromEnd switch
        {
            0 => LocalizationManager.T("Ko_Round_Final"),
            1 => LocalizationManager.T("Ko_Round_Semi"),
            2 => LocalizationManager.T("Ko_Round_Quarter"),
            3 => LocalizationManager.T("Ko_Round_Last16"),
            _ => string.Format(LocalizationManager.T("Ko_Round_NumFmt"), roundNumber),
        };
    }
}
