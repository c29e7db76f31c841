/*
 * Lets the user pick a round up to the tournament's current round and shows its pairings as
 * editable rows. On save, the chosen results are written back onto the tracked pairings, and every
 * player's standings data is rebuilt from the stored rounds before saving. Choosing a round in
 * CmbRound calls LoadRound, which fills PairingsGrid with PairingCorrectionRow objects. Both save
 * buttons read those rows through ConfirmAndApplyResults, so a round must be loaded first. The
 * redraw path also queues removal of later rounds and their pairings and rewinds CurrentRound, and
 * one SaveChanges on the shared context commits everything.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using MahApps.Metro.Controls;
using Pribeno.Core.Models;
using Pribeno.Core.Tiebreakers;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

public partial class RoundCorrectionWindow : MetroWindow
{
    /// <summary>
    /// Every query, edit and removal in this window is tracked by this caller-supplied context
    /// until SaveChanges.
    /// </summary>
    private readonly AppDbContext      _db;
    /// <summary>
    /// First tournament in the context, loaded with its rounds and edited in place (CurrentRound,
    /// IsFinished).
    /// </summary>
    private readonly Tournament        _t;

    /// <summary>
    /// true, если пользователь нажал «Сохранить и перепроложить».
    /// Вызывающий код должен удалить все пары следующих туров и перезапустить проложение.
    /// </summary>
    public bool NeedsRedraw { get; private set; }


        /// <summary>
        /// A null initialRound falls through to the default branch, so the window opens on the last
        /// round.
        /// </summary>
        public RoundCorrectionWindow(AppDbContext db) : this(db, null) { }

        /// <summary>
        /// Choices for each row's result combo box, reached through its Window ancestor. The combo
        /// box shows Display and writes Value into SelectedResult. The labels are looked up once,
        /// when the window is built.
        /// </summary>
        public List<ResultOption> ResultOptions { get; } =
    [
        new(LocalizationManager.T("RCW_Res_Ongoing"),     GameResult.Ongoing),
        new(LocalizationManager.T("RCW_Res_WhiteWins"),   GameResult.WhiteWins),
        new(LocalizationManager.T("RCW_Res_BlackWins"),   GameResult.BlackWins),
        new(LocalizationManager.T("RCW_Res_Draw"),        GameResult.Draw),
        new(LocalizationManager.T("RCW_Res_ForfeitWhite"),GameResult.ForfeitWhite),
        new(LocalizationManager.T("RCW_Res_ForfeitBlack"),GameResult.ForfeitBlack),
        new(LocalizationManager.T("Common_Bye"),           GameResult.PointBye),
    ];

    /// <summary>
    /// initialRound (1..CurrentRound) — какой тур показать при открытии. Если null или вне диапазона — последний.
    /// </summary>
    public RoundCorrectionWindow(AppDbContext db, int? initialRound)
    {
        _db = db;
        // First() throws if the context holds no tournament.
        _t = db.Tournaments.Include(t => t.Rounds).First();

        InitializeComponent();


        // Items are round numbers 1..CurrentRound, so an item's index is its round number minus
        // one.
        for (int r = 1; r <= _t.CurrentRound; r++)
            CmbRound.Items.Add(r);

        // Setting SelectedIndex raises SelectionChanged, which loads the round. Example: with
        // CurrentRound 5, initialRound 2 gives index 1 (round 2), while 7 or null gives index 4
        // (round 5). With CurrentRound 0 nothing is selected and the grid stays empty.
        if (_t.CurrentRound > 0)
            CmbRound.SelectedIndex = initialRound is >= 1 && initialRound <= _t.CurrentRound
                ? initialRound.Value - 1
                : CmbRound.Items.Count - 1;
    }

    private void CmbRound_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A cleared selection leaves SelectedItem null, and nothing is loaded.
        if (CmbRound.SelectedItem is not int roundNum) return;
        LoadRound(roundNum);
    }

    private void LoadRound(int roundNum)
    {
        // Both sides are loaded through the tournament player to Player so that rows can show full
        // names.
        var rd = _db.Rounds
            .Include(r => r.Pairings)
                .ThenInclude(p => p.WhitePlayer)
                    .ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings)
                .ThenInclude(p => p.BlackPlayer)
                    .ThenInclude(tp => tp.Player)
            .FirstOrDefault(r => r.TournamentId == _t.Id && r.RoundNumber == roundNum);

        // An empty grid also makes both save buttons stop at ConfirmAndApplyResults.
        if (rd == null) { PairingsGrid.ItemsSource = null; TxtRoundStatus.Text = LocalizationManager.T("RCW_NotFound"); return; }

        TxtRoundStatus.Text = rd.IsComplete ? LocalizationManager.T("RCW_StatusDone") : LocalizationManager.T("RCW_StatusOpen");

        // Rows are sorted by board, and each copies the pairing's current result, so edits stay in
        // the rows until a save copies them back.
        var rows = rd.Pairings
            .OrderBy(p => p.BoardNumber)
            .Select(p => new PairingCorrectionRow(p))
            .ToList();
        PairingsGrid.ItemsSource = new ObservableCollection<PairingCorrectionRow>(rows);
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (CmbRound.SelectedItem is not int roundNum) return;
        // Nothing is saved when no round is selected or no rows are loaded.
        if (!ConfirmAndApplyResults(roundNum)) return;

        // Must follow applying results, because the recalculation queries return the same tracked
        // pairings with their edited Result values.
        RecalculateAllFromScratch();
        _db.SaveChanges();
        AppDialog.Info(string.Format(LocalizationManager.T("RCW_SavedFmt"), roundNum),
                        LocalizationManager.T("Common_Saved"));
        // Setting DialogResult closes the dialog and returns true to the caller.
        DialogResult = true;
    }

    /// <summary>
    /// Сохранить результаты выбранного тура и удалить все пары (и сами туры)
    /// следующих туров, чтобы проложение можно было выполнить заново.
    /// </summary>
    private void BtnSaveAndRedraw_Click(object sender, RoutedEventArgs e)
    {
        if (CmbRound.SelectedItem is not int roundNum) return;

        // Count of rounds to be deleted, e.g. CurrentRound 6 and roundNum 4 give 2. With 0, the
        // middle paragraph of the prompt is left out.
        int laterTours = _t.CurrentRound - roundNum;
        if (!AppDialog.Confirm(
            string.Format(LocalizationManager.T("RCW_Redraw_Head"), roundNum) + "\n\n" +
            (laterTours > 0
                ? string.Format(LocalizationManager.T("RCW_Redraw_Later"), laterTours) + "\n\n"
                : "") +
            LocalizationManager.T("RCW_Redraw_Tail"),
            LocalizationManager.T("RCW_BtnSaveRedraw")))
            return;

        // Results are applied only after confirmation, so cancelling the prompt leaves the context
        // untouched.
        if (!ConfirmAndApplyResults(roundNum)) return;

        // Удаляем пары всех последующих туров (затем сами туры из-за FK).
        var laterRounds = _db.Rounds
            .Include(r => r.Pairings)
            .Where(r => r.TournamentId == _t.Id && r.RoundNumber > roundNum)
            .ToList();
        var laterPairings = laterRounds.SelectMany(r => r.Pairings).ToList();
        _db.Pairings.RemoveRange(laterPairings);
        _db.Rounds.RemoveRange(laterRounds);

        // Makes the corrected round the latest one and reopens the tournament.
        _t.CurrentRound = roundNum;
        _t.IsFinished = false;

        // Totals are rebuilt before the single SaveChanges that also commits the deletions.
        RecalculateAllFromScratch();
        _db.SaveChanges();

        // Tells the caller to start a new draw once the dialog closes.
        NeedsRedraw = true;
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>Записывает выбранные результаты в БД. False если грид недоступен.</summary>
    private bool ConfirmAndApplyResults(int roundNum)
    {
        // Returns false when no round is loaded, so both callers skip saving.
        if (PairingsGrid.ItemsSource is not ObservableCollection<PairingCorrectionRow> rows) return false;
        foreach (var row in rows)
        {
            // Find returns an already tracked pairing without a new query, and a pairing that is
            // not found is skipped.
            var pairing = _db.Pairings.Find(row.PairingId);
            if (pairing == null) continue;
            // Выбранный «Бай» сохраняется как бай-результат,
            // соответствующий стоимости бая в настройках турнира.
            pairing.Result = row.SelectedResult.IsByeResult()
                ? GameResultExtensions.ByeResultFor(_t.ByeValue)
                : row.SelectedResult;
        }
        return true;
    }

    /// <summary>
    /// Полностью пересчитывает Points, историю цветов, соперников, бай-флаг
    /// по всем турам турнира, а тай-брейки — по законченным турам.
    /// </summary>
    private void RecalculateAllFromScratch()
    {
        // These player entities are tracked, so the resets and totals below are saved by the
        // caller's SaveChanges.
        var playerIds = _db.TournamentPlayers
            .Where(tp => tp.TournamentId == _t.Id)
            .ToList();

        // Every derived value is zeroed first, because the loops below rebuild it by adding round
        // by round. Without the reset, each save would add the totals again.
        foreach (var p in playerIds)
        {
            p.Points = 0;
            p.ColorHistory = string.Empty;
            p.OpponentHistory = string.Empty;
            p.ReceivedBye = false;
            p.BuchholzFull = 0;
            p.BuchholzCut1 = 0;
            p.BuchholzCut2 = 0;
            p.SonnebornBerger = 0;
            p.FloatStatus = FloatStatus.None;
        }

        // Keyed by tournament player id; a pairing side whose id is missing here is skipped.
        var pDict = playerIds.ToDictionary(p => p.Id);

        // Rounds are ordered by number so that colour and opponent histories are appended in play
        // order.
        var allRounds = _db.Rounds
            .Include(r => r.Pairings)
            .Where(r => r.TournamentId == _t.Id)
            .OrderBy(r => r.RoundNumber)
            .AsEnumerable()
            .Where(r => _db.Entry(r).State != EntityState.Deleted)
            .ToList();

        foreach (var rd in allRounds)
        {
            // Всегда регистрируем соперничество, даже если результат ещё не заполнен
            foreach (var pairing in rd.Pairings.Where(p => !p.IsBye))
            {
                if (pairing.WhitePlayerId.HasValue && pDict.TryGetValue(pairing.WhitePlayerId.Value, out var wOpp))
                    wOpp.AddOpponent(pairing.BlackPlayerId!.Value);
                if (pairing.BlackPlayerId.HasValue && pDict.TryGetValue(pairing.BlackPlayerId.Value, out var bOpp))
                    bOpp.AddOpponent(pairing.WhitePlayerId!.Value);
            }

            // Only results other than Ongoing add points and colours. Example: a player who is
            // White in rounds 1 and 3 and Black in round 2 gets ColorHistory "WBW".
            foreach (var pairing in rd.Pairings.Where(p => p.Result != GameResult.Ongoing))
            {
                if (pairing.WhitePlayerId.HasValue && pDict.TryGetValue(pairing.WhitePlayerId.Value, out var wp))
                {
                    wp.Points += pairing.Result.WhiteScore();
                    // A bye adds its score but no colour letter.
                    if (!pairing.IsBye) wp.ColorHistory += "W";
                    // Бай всегда записывается с поля White.
                    if (pairing.Result.IsByeResult()) wp.ReceivedBye = true;
                }
                if (pairing.BlackPlayerId.HasValue && pDict.TryGetValue(pairing.BlackPlayerId.Value, out var bp))
                {
                    bp.Points += pairing.Result.BlackScore();
                    bp.ColorHistory += "B";
                }
            }
        }

        // Tiebreaks use only rounds flagged complete, while the points above count finished
        // results from every round.
        var completedRounds = allRounds.Where(r => r.IsComplete).ToList();

        // Receives the same tracked player objects, the unplayed-game mode and the planned number
        // of rounds.
        TiebreakerCalculator.Recalculate(
            playerIds, completedRounds, _t.TiebreakUnplayedMode, _t.TotalRounds);
    }
    /// <summary>
    /// Value is what the combo box writes to SelectedResult, and Display is the shown label.
    /// </summary>
    public record ResultOption(string Display, GameResult Value);
}

/// <summary>
/// One grid row per pairing: display values copied at construction, plus a bindable result.
/// </summary>
public class PairingCorrectionRow : INotifyPropertyChanged
{
    public int    PairingId { get; }
    public int    Board     { get; }
    public string WhiteName { get; }
    public string BlackName { get; }
    /// <summary>
    /// False for bye pairings, which disables that row's result combo box.
    /// </summary>
    public bool   IsEditable { get; }

    private GameResult _selectedResult;
    public GameResult SelectedResult
    {
        get => _selectedResult;
        // Raises PropertyChanged on every set so that the bound combo box stays in step.
        set { _selectedResult = value; OnPropertyChanged(nameof(SelectedResult)); }
    }

    public PairingCorrectionRow(Pairing p)
    {
        PairingId     = p.Id;
        Board         = p.BoardNumber;
        // A missing side shows the localized bye label.
        WhiteName     = p.WhitePlayer?.Player.FullName ?? LocalizationManager.T("Common_Bye");
        BlackName     = p.BlackPlayer?.Player.FullName ?? LocalizationManager.T("Common_Bye");
        IsEditable    = !p.IsBye;
        _selectedResult = p.Result;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
