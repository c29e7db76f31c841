/*
 * Shows a window for correcting the game results of one already-drawn round of the first
 * tournament in the database, and then rebuilds every player's standings from the stored rounds.
 * Picking a round loads its pairings into editable grid rows. Saving writes the chosen results
 * onto the tracked pairings, replays all rounds to recompute points, colours, opponents and
 * tiebreaks, and commits. The redraw path also deletes every later round, rewinds the tournament
 * to the corrected round and sets NeedsRedraw so the caller knows to continue drawing.
 */
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;
using Pribeno.Core.Tiebreakers;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;


namespace Pribeno.WPF.Views;


public partial class RoundCorrectionWindow : MahApps.Metro.Controls.MetroWindow
{
    /// <summary>
    /// Shared context: pairings fetched through it stay tracked, so edits made in
    /// ConfirmAndApplyResults are written by the later SaveChanges calls.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Loaded once with First(), which throws InvalidOperationException when no tournament exists;
    /// CurrentRound and IsFinished are changed directly on this tracked instance.
    /// </summary>
    private readonly Tournament   _t;
    /// <summary>
    /// Only the redraw button sets this; the caller reads it after the dialog closes to decide
    /// whether to draw again.
    /// </summary>
    public bool NeedsRedraw { get; private set; } = false;

    /// <summary>
    /// Pairs a localized label with the enum value it stands for.
    /// </summary>
    public record ResultOption(string Display, GameResult Value);

    /// <summary>
    /// Labels are looked up once when the window is built. The ForfeitWhite key carries
    /// BlackWinsForfeit and ForfeitBlack carries WhiteWinsForfeit, so those two entries must be
    /// changed together.
    /// </summary>
    public List<ResultOption> ResultOptions { get; } = new()
    {
        new(LocalizationManager.T("RCW_Res_Ongoing"),     GameResult.Ongoing),
        new(LocalizationManager.T("RCW_Res_WhiteWins"),   GameResult.WhiteWins),
        new(LocalizationManager.T("RCW_Res_BlackWins"),   GameResult.BlackWins),
        new(LocalizationManager.T("RCW_Res_Draw"),        GameResult.Draw),
        new(LocalizationManager.T("RCW_Res_ForfeitWhite"),GameResult.BlackWinsForfeit),
        new(LocalizationManager.T("RCW_Res_ForfeitBlack"),GameResult.WhiteWinsForfeit),
        new(LocalizationManager.T("Common_Bye"),GameResult.Bye),
    };

    public RoundCorrectionWindow(AppDbContext db)
    {
        _db = db;
        _t  = db.Tournaments.Include(t => t.Rounds).First();

        InitializeComponent();

        // Alle bisher ausgelosten Runden in ComboBox eintragen
        for (int i = 1; i <= _t.CurrentRound; i++)
            CmbRound.Items.Add(i);

        // Selecting the last entry fires SelectionChanged, which loads that round; when
        // CurrentRound is 0 nothing is selected and the grid stays empty.
        if (_t.CurrentRound > 0)
            CmbRound.SelectedIndex = CmbRound.Items.Count - 1; // letzte Runde
    }

    private void CmbRound_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbRound.SelectedItem is not int roundNum) return;
        LoadRound(roundNum);
    }

    private void LoadRound(int roundNum)
    {
        // Both colour sides are loaded down to Player because each row reads the player's full
        // name; a missing side is shown with the bye label.
        var round = _db.Rounds
            .Include(r => r.Pairings)
                .ThenInclude(p => p.WhitePlayer)
                    .ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings)
                .ThenInclude(p => p.BlackPlayer)
                    .ThenInclude(tp => tp.Player)
            .FirstOrDefault(r => r.TournamentId == _t.Id && r.RoundNumber == roundNum);

        // Clearing ItemsSource here also makes a later save do nothing, because
        // ConfirmAndApplyResults then finds no row collection.
        if (round is null) 
        {
            PairingsGrid.ItemsSource = null;
            TxtRoundStatus.Text = LocalizationManager.T("RCW_NotFound");
            return; // Exit if round is not found to prevent NullReferenceException
        }

        TxtRoundStatus.Text = round.IsComplete ? LocalizationManager.T("RCW_StatusDone") : LocalizationManager.T("RCW_StatusOpen");


        // Nur Paarungen der gewählten Runde anzeigen
        var rows = round.Pairings
                        .OrderBy(p => p.BoardNumber)
                        .Select(p => new PairingCorrectionRow(p))
                        .ToList();

        // The collection type matters: ConfirmAndApplyResults only accepts an ObservableCollection
        // of PairingCorrectionRow.
        PairingsGrid.ItemsSource = new ObservableCollection<PairingCorrectionRow>(rows);
    }

    // ── Nur Ergebnisse der gewählten Runde anpassen, kein Re-Paaring ──────
    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (CmbRound.SelectedItem is not int roundNum) return;

        // Returns false only when the grid holds no rows, in which case nothing is recalculated or
        // saved.
        if (!ConfirmAndApplyResults(roundNum)) return;

        // The recount's queries hand back the tracked pairings carrying the new results, so a
        // single save writes both the edits and the recomputed values.
        RecalculateAllFromScratch();
        _db.SaveChanges();

        AppDialog.Info(string.Format(LocalizationManager.T("RCW_SavedFmt"), roundNum), LocalizationManager.T("Common_Saved"));
        // Setting DialogResult closes the modal window with a positive result; NeedsRedraw stays
        // false on this path.
        DialogResult = true;
    }

    // ── Ergebnis ändern + ab hier neu auslosen ────────────────────────────
    private void BtnSaveAndRedraw_Click(object sender, RoutedEventArgs e)
    {
        if (CmbRound.SelectedItem is not int roundNum) return;

        // Example: CurrentRound 7 and round 5 selected give 2 rounds to delete; at 0 that
        // paragraph is left out of the message.
        int roundsLeft = _t.CurrentRound - roundNum;
        var confirm = AppDialog.Confirm(
            string.Format(LocalizationManager.T("RCW_Redraw_Head"), roundNum) + "\n\n" +
            (roundsLeft > 0 ? string.Format(LocalizationManager.T("RCW_Redraw_Later"), roundsLeft) + "\n\n" : "") +
            LocalizationManager.T("RCW_Redraw_Tail"),
            LocalizationManager.T("RCW_BtnSaveRedraw"));
        if (!confirm) return;

        // 1. Ergebnisse der gewählten Runde speichern
        if (!ConfirmAndApplyResults(roundNum)) return;

        // 2. Alle Folgerunden löschen
        var roundsAfter = _db.Rounds
                             .Include(r => r.Pairings)
                             .Where(r => r.TournamentId == _t.Id && r.RoundNumber > roundNum)
                             .ToList();

        // Pairings of the later rounds are removed explicitly alongside the rounds themselves.
        var pairingsAfter = roundsAfter.SelectMany(r => r.Pairings).ToList();
        _db.Pairings.RemoveRange(pairingsAfter);
        _db.Rounds.RemoveRange(roundsAfter);

        // 3. CurrentRound zurücksetzen
        _t.CurrentRound = roundNum;
        // The tournament cannot stay finished once rounds after the corrected one are gone.
        _t.IsFinished   = false;

        // The results and the deletions are saved first, so the recount no longer sees the
        // removed rounds; a second save writes the recomputed values.
        _db.SaveChanges();

        // 4. Alles neu berechnen
        RecalculateAllFromScratch();
        _db.SaveChanges();

        // Signal an die aufrufende Seite: weiter auslosen
        NeedsRedraw = true;
        DialogResult = true;
    }

    /// <summary>
    /// Edits only reach tracked pairings inside the save handlers, so cancelling leaves the
    /// database untouched.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    { DialogResult = false; Close(); }

    // ── Gemeinsame Hilfsmethode: DataGrid-Ergebnisse auf DB-Paarungen anwenden
    private bool ConfirmAndApplyResults(int roundNum)
    {
        if (PairingsGrid.ItemsSource is not ObservableCollection<PairingCorrectionRow> rows)
            return false;

        foreach (var row in rows)
        {
            // Find returns the tracked instance if LoadRound already loaded it, otherwise it
            // queries; rows whose pairing is gone are skipped.
            var pairing = _db.Pairings.Find(row.PairingId);
            if (pairing is null) continue;
            // Any bye-type choice is replaced by the result the tournament's ByeValue setting maps
            // to; every other choice is stored as picked.
            pairing.Result = row.SelectedResult.IsByeResult() ? _t.ByeValue.ByeResultFor() : row.SelectedResult;
        }
        return true;
    }

    // ── Punkte, Farben, Gegner, BH und WL komplett neu berechnen ─────────
    private void RecalculateAllFromScratch()
    {
        var players = _db.TournamentPlayers
                         .Where(tp => tp.TournamentId == _t.Id)
                         .ToList();
        
        // Every derived field is zeroed so the replay below rebuilds it purely from stored
        // pairings.
        foreach (var tp in players)
        {
            tp.Points           = 0;
            tp.ColorHistory     = string.Empty;
            tp.OpponentHistory  = string.Empty;
            tp.ReceivedBye      = false;
            tp.BuchholzFull     = 0;
            tp.BuchholzCut1     = 0;
            tp.BuchholzCut2     = 0;
            tp.SonnebornBerger  = 0;
            tp.FloatStatus      = FloatStatus.None;
        }

        var playerById = players.ToDictionary(p => p.Id);

        // Alle Runden in Nummernfolge verarbeiten
        var allRounds = _db.Rounds
                           .Include(r => r.Pairings)
                           .Where(r => r.TournamentId == _t.Id)
                           .OrderBy(r => r.RoundNumber)
                           .ToList();

        // Rounds are processed in number order so the colour and opponent strings are built in
        // playing order.
        foreach (var round in allRounds)
        {
            // Gegnerhistorie (ohne Freilose, nötig für Folgerundenauslosung)
            foreach (var pairing in round.Pairings.Where(p => !p.IsBye))
            {
                if (pairing.WhitePlayerId.HasValue &&
                    playerById.TryGetValue(pairing.WhitePlayerId!.Value, out var wp))
                    wp.AddOpponent(pairing.BlackPlayerId!.Value);

                if (pairing.BlackPlayerId.HasValue &&
                    playerById.TryGetValue(pairing.BlackPlayerId!.Value, out var bp))
                    bp.AddOpponent(pairing.WhitePlayerId!.Value);
            }

            // Punkte und Farbhistorie nur für gespielte Paarungen
            foreach (var pairing in round.Pairings.Where(p => p.Result != GameResult.Ongoing))
            {
                if (pairing.WhitePlayerId.HasValue &&
                    playerById.TryGetValue(pairing.WhitePlayerId!.Value, out var white))
                {
                    white.Points += pairing.Result.WhiteScore();

                    // A bye sits in the white slot and earns its points but adds no colour letter;
                    // ReceivedBye follows the stored result, not the IsBye flag.
                    if (!pairing.IsBye)
                        white.ColorHistory += "W";
                    if (pairing.Result.IsByeResult())
                        white.ReceivedBye = true;
                }

                if (pairing.BlackPlayerId.HasValue &&
                    playerById.TryGetValue(pairing.BlackPlayerId!.Value, out var black))
                {
                    black.Points      += pairing.Result.BlackScore();
                    black.ColorHistory += "B";
                }
            }
        }

        // BH-1, BH-2, SB über den TiebreakerCalculator neu berechnen
        var completedRounds = allRounds.Where(r => r.IsComplete).ToList();
        TiebreakerCalculator.Recalculate(players, completedRounds, _t.TiebreakUnplayedMode, _t.TotalRounds);
    }
}

// ── DataGrid-Zeile ─────────────────────────────────────────────────────────
public class PairingCorrectionRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Snapshot of one pairing for the grid; only SelectedResult can change, and
    /// ConfirmAndApplyResults uses PairingId to find the pairing again.
    /// </summary>
    public int PairingId { get; }
    public int    Board      { get; }
    public string WhiteName  { get; }
    public string BlackName  { get; }
    public bool   IsEditable { get; }

    private GameResult _selectedResult;
    public GameResult SelectedResult
    {
        get => _selectedResult;
        // Raises PropertyChanged on every assignment, even when the value is unchanged.
        set { _selectedResult = value; OnPropertyChanged(nameof(SelectedResult)); }
    }

    public PairingCorrectionRow(Pairing p)
    {
        PairingId    = p.Id;
        Board        = p.BoardNumber;
        // A side without a player shows the localized bye label instead of a name.
        WhiteName    = p.WhitePlayer?.Player.FullName ?? LocalizationManager.T("Common_Bye");
        BlackName    = p.BlackPlayer?.Player.FullName ?? LocalizationManager.T("Common_Bye");
        // Bye pairings are flagged as not editable.
        IsEditable   = !p.IsBye;
        _selectedResult = p.Result;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
