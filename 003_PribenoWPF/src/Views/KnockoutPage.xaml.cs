/*
 * Runs a knockout tournament on a WPF page backed by EF Core: it reads the first tournament row,
 * shows one round's pairings in a grid, and writes results, new rounds and the finished state back
 * through the shared context. LoadRound is the central refresh. It clamps _displayRound into
 * 1..CurrentRound, updates the headers, stepper and action buttons, rebuilds the grid rows, and
 * shows the champion panel once the tournament is finished. Bracket creation, round advance and
 * finishing each check the current round, change _tournament, save, then call LoadRound. Result
 * edits arrive through ResultCombo_SelectionChanged, which is muted by _loadingKo while the grid
 * is being rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using Pribeno.Core.Engines;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

public partial class KnockoutPage : Page
{
    /// <summary>
    /// One context serves every query and save on the page; _tournament is read through it, and the
    /// handlers change its properties and then call _db.SaveChanges to persist them.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly Tournament   _tournament;
    private readonly KnockoutEngine _engine = new();
    /// <summary>
    /// True only while the grid's ItemsSource is being replaced, so SelectionChanged events raised
    /// by the new bindings are not treated as user edits.
    /// </summary>
    private bool _loadingKo;
    /// <summary>
    /// Round shown in the grid and stepper; it may be below CurrentRound when browsing earlier
    /// rounds, and stays 0 only while no bracket exists.
    /// </summary>
    private int _displayRound;

    /// <summary>
    /// Without a start round the page opens on the tournament's current round.
    /// </summary>
    public KnockoutPage(AppDbContext db)
        : this(db, null)
    {
    }

    /// <param name="initialRound">Shell-Start (Rundentag); bleibt gültig bis ≤ <see cref="Tournament.CurrentRound"/>.</param>
    public KnockoutPage(AppDbContext db, int? initialRound)
    {
        InitializeComponent();
        _db = db;
        // First throws if there is no tournament row, so the page cannot be built before one
        // exists.
        _tournament = db.Tournaments
            .Include(t => t.Rounds)
            .First();

        _displayRound = _tournament.CurrentRound;
        // A requested start round is used only when it lies in 1..CurrentRound; with CurrentRound
        // 3, a request for 5 is ignored and round 3 is shown, and with no bracket (0) every
        // request is ignored.
        if (initialRound is { } ir && ir >= 1 && ir <= _tournament.CurrentRound)
            _displayRound = ir;

        LoadRound();
        // Window.GetWindow returns null until the page sits in a window, so the shell date picker
        // is updated again once the page has loaded.
        Loaded += (_, _) => RefreshRoundDatePicker();
    }

    public void RefreshFromExternalChange() => LoadRound();

    /// <summary>Shell-DatePicker: aktuell angezeigte KO-Runde (0 = noch kein KO).</summary>
    public int DisplayRound => _displayRound;

    /// <summary>
    /// Rebuilds the whole view from _tournament and the stored round; every handler that changes
    /// data calls it afterwards rather than patching the grid.
    /// </summary>
    private void LoadRound()
    {
        PanelChampion.Visibility = Visibility.Collapsed;
        BtnCreateBracket.Visibility = _tournament.CurrentRound == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        StepperBorder.Visibility = _tournament.CurrentRound > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Keeps the shown round valid after external changes; for example, _displayRound 4 with
        // CurrentRound 2 becomes 2, and 0 becomes the current round right after a bracket is
        // created.
        if (_displayRound > _tournament.CurrentRound)
            _displayRound = _tournament.CurrentRound;
        if (_displayRound < 1 && _tournament.CurrentRound > 0)
            _displayRound = _tournament.CurrentRound;

        UpdateRoundHeader();
        UpdateStepperButtons();

        // With no bracket yet the grid is cleared and only the create-bracket button stays
        // visible.
        if (_tournament.CurrentRound == 0)
        {
            KoGrid.ItemsSource = null;
            UpdateKoButtons();
            return;
        }

        var round = LoadRoundFromDb(_displayRound);

        if (round == null)
        {
            KoGrid.ItemsSource = null;
            UpdateKoButtons();
            return;
        }

        // Only the current round of an unfinished tournament can be edited; earlier rounds and
        // every round after finishing are read-only.
        bool isEditable = !_tournament.IsFinished && _displayRound == _tournament.CurrentRound;
        // Finale mit Platz-3: nur die letzte Rundeninstanz hat 2 Spiele (Board 1 = Finale, 2 = Spiel um Platz 3).
        bool finalWithThird = _tournament.ThirdPlaceMatch
            && _displayRound == _tournament.TotalRounds
            && round.Pairings.Count == 2;

        _loadingKo = true;
        // Rows follow board order; a row label is passed only in the final-with-third-place case,
        // where board 1 is labelled as the final and any other board as the third-place game.
        KoGrid.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<KoRow>(
            round.Pairings.OrderBy(p => p.BoardNumber).Select(p =>
                new KoRow(p, isEditable, _tournament.KoMaxTieBreaks, finalWithThird
                    ? (p.BoardNumber == 1
                        ? LocalizationManager.T("Ko_Round_Final")
                        : LocalizationManager.T("Ko_Label_ThirdPlace"))
                    : null)));
        _loadingKo = false;

        // Finale mit Siegerehrung: erst aufgedeckt wenn _tournament.IsFinished
        if (_tournament.IsFinished && _displayRound == _tournament.CurrentRound)
        {
            // Withdrawn players are not filtered out here, so the engine can resolve every player
            // who appears in the final round.
            var players = _db.TournamentPlayers
                .Include(tp => tp.Player)
                .Where(tp => tp.TournamentId == _tournament.Id)
                .ToList();

            // The third-place panel is shown only when the engine returns a winner for that game;
            // otherwise its text is blanked and it stays collapsed.
            var champion = _engine.GetChampion(round.Pairings.ToList(), players);
            if (champion != null)
            {
                TxtChampion.Text  = champion.Player.FullName;
                PanelChampion.Visibility = Visibility.Visible;
                var third = _engine.GetThirdPlaceWinner(round.Pairings.ToList(), players);
                TxtThirdPlace.Text = third?.Player.FullName ?? "";
                PanelThirdPlace.Visibility = third != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        UpdateKoButtons();
    }

    /// <summary>
    /// The suffix marks rounds before CurrentRound as done, the current round as current while the
    /// tournament runs, and adds nothing to the current round once it is finished.
    /// </summary>
    private void UpdateRoundHeader()
    {
        if (_tournament.CurrentRound == 0)
        {
            TxtKoHeader.Text = LocalizationManager.T("Ko_Header_ChooseSize");
            TxtRoundHeader.Text = LocalizationManager.T("Ko_RoundDash");
            RefreshRoundDatePicker();
            return;
        }

        var roundLabel = GetRoundLabel(_displayRound, _tournament.TotalRounds);
        var suffix = _displayRound < _tournament.CurrentRound
            ? LocalizationManager.T("Ko_Suffix_Done")
            : !_tournament.IsFinished ? LocalizationManager.T("Ko_Suffix_Current") : "";
        TxtKoHeader.Text = string.Format(LocalizationManager.T("Ko_Header_RoundFmt"),
            roundLabel, _displayRound, _tournament.TotalRounds, suffix);
        TxtRoundHeader.Text = string.Format(LocalizationManager.T("Ko_Stepper_Fmt"),
            roundLabel, _displayRound, _tournament.TotalRounds);
        RefreshRoundDatePicker();
    }

    private void BtnDisplayBoard_Click(object sender, RoutedEventArgs e)
        => DisplayBoardWindow.OpenGated(_db, DisplayBoardMode.Pairings);

    /// <summary>
    /// The shell receives 0 while no bracket exists, otherwise the round currently on display.
    /// </summary>
    private void RefreshRoundDatePicker()
    {
        if (Window.GetWindow(this) is MainWindow main)
            main.UpdateShellRoundDate(_tournament.Id, _tournament.CurrentRound > 0 ? _displayRound : 0);
    }

    /// <summary>
    /// Back is enabled from round 2 upward, forward only while an earlier round is shown; with
    /// _displayRound 0 both stay disabled.
    /// </summary>
    private void UpdateStepperButtons()
    {
        BtnPrevRound.IsEnabled = _displayRound > 1;
        BtnNextRound.IsEnabled = _displayRound > 0 && _displayRound < _tournament.CurrentRound;
    }

    private void BtnPrevRound_Click(object sender, RoutedEventArgs e)
    {
        if (_displayRound <= 1) return;
        _displayRound--;
        LoadRound();
    }

    private void BtnNextRound_Click(object sender, RoutedEventArgs e)
    {
        if (_displayRound >= _tournament.CurrentRound) return;
        _displayRound++;
        LoadRound();
    }

    /// <summary>
    /// Both actions appear only while the current round is on display and the tournament is
    /// unfinished; with TotalRounds 3, rounds 1 and 2 show the next-round button and round 3 shows
    /// the finish button.
    /// </summary>
    private void UpdateKoButtons()
    {
        var hasRound  = _tournament.CurrentRound > 0;
        var atFinal   = hasRound && _tournament.CurrentRound == _tournament.TotalRounds;
        var finished  = _tournament.IsFinished;
        var onCurrent = _displayRound == _tournament.CurrentRound;

        BtnNextKoRound.Visibility = (hasRound && !atFinal && !finished && onCurrent)
            ? Visibility.Visible : Visibility.Collapsed;
        BtnFinishTournament.Visibility = (atFinal && !finished && onCurrent)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Loads both players and their Player records for each pairing, which the grid rows need for
    /// display names.
    /// </summary>
    private Round? LoadRoundFromDb(int roundNumber)
    {
        return _db.Rounds
            .Include(r => r.Pairings)
                .ThenInclude(p => p.WhitePlayer)
                    .ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings)
                .ThenInclude(p => p.BlackPlayer)
                    .ThenInclude(tp => tp.Player)
            .FirstOrDefault(r => r.TournamentId == _tournament.Id && r.RoundNumber == roundNumber);
    }

    private void BtnCreateBracket_Click(object sender, RoutedEventArgs e)
    {
        if (_tournament.CurrentRound > 0)
        {
            AppDialog.Info(LocalizationManager.T("Ko_Info_AlreadyCreated"),
                LocalizationManager.T("Ko_Title_Note"));
            return;
        }

        // Withdrawn players are left out of the bracket; at least two active players are required.
        var players = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _tournament.Id && !tp.IsWithdrawn)
            .ToList();

        if (players.Count < 2)
        {
            AppDialog.Warn(LocalizationManager.T("Ko_Warn_Min2"),
                LocalizationManager.T("Ko_Title_NotPossible"));
            return;
        }

        // A preset BracketSize above 0 caps the field, and more active players than that is
        // refused; 0 lets the size follow the player count.
        int spielgroesse = _tournament.BracketSize;
        if (spielgroesse > 0 && players.Count > spielgroesse)
        {
            AppDialog.Warn(string.Format(LocalizationManager.T("Ko_Warn_TooManyFmt"), players.Count, spielgroesse),
                LocalizationManager.T("Ko_Title_TooMany"));
            return;
        }

        // The size is the power of two for the round count, as the engine lays the bracket out
        // (a preset only caps the field); if TotalRoundsNeeded returns 3 for 5 players, size is
        // 1 << 3 = 8 and freilose is 8 - 5 = 3.
        int totalRounds = _engine.TotalRoundsNeeded(players.Count);
        int size   = 1 << totalRounds;
        int freilose = size - players.Count;

        var oldTotalRounds = _tournament.TotalRounds;
        var oldBracketSize = _tournament.BracketSize;
        Round? firstRound = null;
        try
        {
            _db.Database.BeginTransaction();
            _tournament.TotalRounds  = totalRounds;
            _tournament.BracketSize  = size;
            _tournament.CurrentRound = 1;
            firstRound = new Round
            {
                TournamentId = _tournament.Id,
                RoundNumber  = 1,
                Date         = DateTime.Today
            };
            _db.Rounds.Add(firstRound);
            // This save gives firstRound its generated Id, which CreateBracket and each pairing's
            // RoundId need.
            _db.SaveChanges();

            var bracket = _engine.CreateBracket(players, firstRound.Id, size, _tournament.PairingMethod);

            // Clearing the navigations leaves only the key values on each pairing, so AddRange
            // adds just the pairing rows.
            foreach (var p in bracket.Pairings)
            {
                p.RoundId = firstRound.Id;
                p.WhitePlayer = null;
                p.BlackPlayer = null;
            }

            _db.Pairings.AddRange(bracket.Pairings);
            _db.SaveChanges();
            _db.Database.CommitTransaction();

            _displayRound = _tournament.CurrentRound;
            LoadRound();
            if (Window.GetWindow(this) is MainWindow mw0)
                mw0.RefreshTournamentHeader();
            // The bye note is added to the confirmation only when at least one bye exists.
            var byeNote = freilose > 0 ? string.Format(LocalizationManager.T("Ko_ByeNoteFmt"), freilose) : "";
            AppDialog.Info(string.Format(LocalizationManager.T("Ko_Info_CreatedFmt"),
                size, players.Count, totalRounds, byeNote),
                LocalizationManager.T("Common_Done"));
        }
        catch (Exception ex)
        {
            // A transaction still open means the bracket was not committed.
            if (_db.Database.CurrentTransaction is not null)
            {
                UndoNewRound(firstRound);
                _tournament.TotalRounds  = oldTotalRounds;
                _tournament.BracketSize  = oldBracketSize;
                _tournament.CurrentRound = 0;
            }
            AppDialog.Error(string.Format(LocalizationManager.T("Ko_Err_GenericFmt"), ex.Message),
                LocalizationManager.T("Ko_Title_Error"));
        }
    }

    private void BtnNextKoRound_Click(object sender, RoutedEventArgs e)
    {
        var currentRound = _db.Rounds
            .Include(r => r.Pairings)
            .FirstOrDefault(r => r.TournamentId == _tournament.Id && r.RoundNumber == _tournament.CurrentRound);

        // The next round can only be drawn from a round that reports itself complete.
        if (currentRound == null || !currentRound.IsComplete)
        {
            AppDialog.Warn(LocalizationManager.T("Ko_Warn_RoundIncomplete"),
                LocalizationManager.T("Ko_Title_NotPossible"));
            return;
        }

        // Any non-bye pairing still stored as a draw blocks the advance until a decisive result is
        // entered.
        var drawn = currentRound.Pairings.Where(p => !p.IsBye && p.Result == GameResult.Draw).ToList();
        if (drawn.Count > 0)
        {
            AppDialog.Warn(
                string.Format(LocalizationManager.T("Ko_Warn_DrawsFmt"), drawn.Count),
                LocalizationManager.T("Ko_Title_NoDraw"));
            return;
        }

        if (_tournament.CurrentRound >= _tournament.TotalRounds)
        {
            AppDialog.Info(LocalizationManager.T("Ko_Info_AllPlayed"),
                LocalizationManager.T("Ko_Title_Finished"));
            return;
        }

        var oldCurrentRound = _tournament.CurrentRound;
        Round? nextRound = null;
        try
        {
            // All registered players, withdrawn ones included, are passed so the engine can look
            // up everyone in the finished round.
            var players = _db.TournamentPlayers
                .Include(tp => tp.Player)
                .Where(tp => tp.TournamentId == _tournament.Id)
                .ToList();

            // KoRandomDraw chooses between a fresh random draw of the winners and the engine's
            // fixed progression; both receive the third-place setting.
            var nextPairings = _tournament.KoRandomDraw
                ? _engine.GenerateNextRoundRandomDraw(currentRound.Pairings.ToList(), players,
                    roundId: 0, thirdPlaceMatch: _tournament.ThirdPlaceMatch)
                : _engine.GenerateNextRound(currentRound.Pairings.ToList(), players,
                    roundId: 0, thirdPlaceMatch: _tournament.ThirdPlaceMatch);

            // The counter is raised first so the new round's RoundNumber matches it, and both are
            // written by the same save, which also supplies nextRound.Id for the pairings.
            _db.Database.BeginTransaction();
            _tournament.CurrentRound++;
            nextRound = new Round
            {
                TournamentId = _tournament.Id,
                RoundNumber  = _tournament.CurrentRound,
                Date         = DateTime.Today
            };
            _db.Rounds.Add(nextRound);
            _db.SaveChanges();

            foreach (var p in nextPairings)
            {
                p.RoundId = nextRound.Id;
                p.WhitePlayer = null;
                p.BlackPlayer = null;
            }

            _db.Pairings.AddRange(nextPairings);
            _db.SaveChanges();
            _db.Database.CommitTransaction();

            if (Window.GetWindow(this) is MainWindow mw1)
                mw1.RefreshTournamentHeader();

            _displayRound = _tournament.CurrentRound;
            LoadRound();
        }
        catch (Exception ex)
        {
            if (_db.Database.CurrentTransaction is not null)
            {
                UndoNewRound(nextRound);
                _tournament.CurrentRound = oldCurrentRound;
            }
            AppDialog.Error(string.Format(LocalizationManager.T("Ko_Err_GenericFmt"), ex.Message),
                LocalizationManager.T("Ko_Title_Error"));
        }
    }

    /// <summary>
    /// Rolls back an unfinished round creation: the open transaction, every entity still waiting
    /// to be added, and the round itself.
    /// </summary>
    private void UndoNewRound(Round? round)
    {
        _db.Database.RollbackTransaction();
        foreach (var entry in _db.ChangeTracker.Entries()
                     .Where(en => en.State == EntityState.Added).ToList())
            entry.State = EntityState.Detached;
        if (round is null) return;
        _db.Entry(round).State = EntityState.Detached;
        _tournament.Rounds.Remove(round);
    }

    /// <summary>
    /// Finishes only after the final round is complete, holds no draws, and yields a champion; if
    /// any check fails, IsFinished stays false.
    /// </summary>
    private void BtnFinishTournament_Click(object sender, RoutedEventArgs e)
    {
        var finalRound = _db.Rounds
            .Include(r => r.Pairings)
                .ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings)
                .ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp.Player)
            .FirstOrDefault(r => r.TournamentId == _tournament.Id
                              && r.RoundNumber == _tournament.CurrentRound);

        if (finalRound == null || !finalRound.IsComplete)
        {
            AppDialog.Warn(LocalizationManager.T("Ko_Warn_FinalIncomplete"),
                LocalizationManager.T("Ko_Title_NotPossible"));
            return;
        }

        var lostOnDraw = finalRound.Pairings.Where(p => !p.IsBye && p.Result == GameResult.Draw).ToList();
        if (lostOnDraw.Count > 0)
        {
            AppDialog.Warn(
                LocalizationManager.T("Ko_Warn_FinalDraw"),
                LocalizationManager.T("Ko_Title_NoDraw"));
            return;
        }

        var players = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _tournament.Id)
            .ToList();

        var champion = _engine.GetChampion(finalRound.Pairings.ToList(), players);
        if (champion == null)
        {
            AppDialog.Warn(LocalizationManager.T("Ko_Warn_NoChampion"),
                LocalizationManager.T("Ko_Title_Error"));
            return;
        }

        // Once IsFinished is saved, LoadRound hides the action buttons, locks the grid and shows
        // the champion and third-place panels.
        _tournament.IsFinished = true;
        _db.SaveChanges();
        LoadRound();
        if (Window.GetWindow(this) is MainWindow mw2)
            mw2.RefreshTournamentHeader();
        AppDialog.Info(string.Format(LocalizationManager.T("Ko_Info_ChampionFmt"), champion.Player.FullName),
            LocalizationManager.T("Ko_Title_Finished"));
        // The online report offer starts after the champion message and its result is not awaited.
        DsbOnlineReportFlow.OfferAfterFinishAsync(_db, _tournament);
    }

    /// <summary>
    /// Saves a result as soon as a combo box selection changes on an editable row.
    /// </summary>
    private void ResultCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingKo) return;
        if (sender is not ComboBox combo) return;
        if (combo.DataContext is not KoRow row) return;
        if (!row.IsEditable) return;
        if (combo.SelectedItem is not ComboBoxItem item) return;

        // Maps the item's Tag to a result; any other tag gives Unknown.
        GameResult newResult = item.Tag?.ToString() switch
        {
            "WhiteWins" => GameResult.WhiteWins,
            "BlackWins" => GameResult.BlackWins,
            "Draw" => GameResult.Draw,
            _ => GameResult.Ongoing
        };

        // Reselecting the value the row already holds does nothing.
        if (newResult == row.Result) return;

        try
        {
            // The pairing is reloaded by id and changed in the context; the grid row only supplies
            // the id and display names.
            var pairing = _db.Pairings.Find(row.PairingId);
            if (pairing == null) return;

            // Local lookup handed to KnockoutResultService so it can reach the players of the
            // pairing.
            TournamentPlayer? Find(int id) => _db.TournamentPlayers.Find(id);

            // A draw is not stored as a result: the previous result is reverted and the pairing's
            // tie-break counter goes up by one.
            if (newResult == GameResult.Draw)
            {
                KnockoutResultService.RevertResult(pairing, Find);
                pairing.TieBreakCount++;

                // With tie-breaks disabled the raised counter is still saved, a warning is shown
                // and the grid reloads.
                if (!_tournament.KoTieBreakEnabled)
                {
                    _db.SaveChanges();
                    AppDialog.Warn(LocalizationManager.T("Ko_Warn_DrawDisabled"),
                        LocalizationManager.T("Ko_Title_DrawNotPossible"));
                    LoadRound();
                    return;
                }

                // With KoMaxTieBreaks 3, the first and second draws show tie-break messages, and
                // the third draw brings the count to 3 and is settled by a coin flip.
                if (pairing.TieBreakCount >= _tournament.KoMaxTieBreaks)
                {
                    // True gives the game to White, false to Black, and that result is applied
                    // like any decisive one.
                    bool whiteWins = DrawRandom.CoinFlip();
                    newResult = whiteWins ? GameResult.WhiteWins : GameResult.BlackWins;

                    KnockoutResultService.ApplyDecisiveResult(pairing, newResult, Find);
                    _db.SaveChanges();

                    // The winner's name comes from the row's display strings for the chosen
                    // colour.
                    string luckyName = whiteWins ? row.WhiteDisplay : row.BlackDisplay;
                    AppDialog.Info(
                        string.Format(LocalizationManager.T("Ko_Info_MaxTieBreakFmt"), _tournament.KoMaxTieBreaks, luckyName),
                        LocalizationManager.T("Ko_Title_Lot"));
                    LoadRound();
                    return;
                }

                // The count is read before saving so the message shows this tie-break's number
                // against the maximum.
                int tieBreakNumber = pairing.TieBreakCount;
                _db.SaveChanges();
                AppDialog.Info(
                    string.Format(LocalizationManager.T("Ko_Info_DrawTieBreakFmt"), tieBreakNumber, _tournament.KoMaxTieBreaks),
                    string.Format(LocalizationManager.T("Ko_TieBreakFmt"), tieBreakNumber, _tournament.KoMaxTieBreaks));
                LoadRound();
            }
            else
            {
                // A decisive result goes through the service, then the grid is rebuilt from the
                // saved data.
                KnockoutResultService.ApplyDecisiveResult(pairing, newResult, Find);
                _db.SaveChanges();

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

    /// <summary>
    /// Names a round by how many rounds remain; with 5 rounds in total, round 2 leaves 3 and is
    /// labelled the last sixteen, while round 1 leaves 4 and gets a numbered label.
    /// </summary>
    private static string GetRoundLabel(int roundNumber, int totalRounds)
    {
        int remaining = totalRounds - roundNumber;
        return remaining switch
        {
            0 => LocalizationManager.T("Ko_Round_Final"),
            1 => LocalizationManager.T("Ko_Round_Semi"),
            2 => LocalizationManager.T("Ko_Round_Quarter"),
            3 => LocalizationManager.T("Ko_Round_Last16"),
            _ => string.Format(LocalizationManager.T("Ko_Round_NumFmt"), roundNumber)
        };
    }
}
