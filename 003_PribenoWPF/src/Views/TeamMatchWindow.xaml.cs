/*
 * Lets the user enter per-board results for one team match and keeps the match record and the
 * tournament's team standings up to date. The board results live as JSON on the record: LoadBoards
 * turns them into the _boards list and builds one BoardRowVm per board for the grid. When a result
 * combo changes, the handler updates the matching entry and its row, writes the whole list back as
 * JSON and calls TeamPairingEngine.FinalizeMatch. It then recalculates standings if the match is
 * complete before or after the change, saves, and refreshes the score line.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Engines;
using Pribeno.Core.Models;
using System.Text.Json;
using Pribeno.Data;

namespace Pribeno.WPF.Views;

public partial class TeamMatchWindow : MahApps.Metro.Controls.MetroWindow
{
    private readonly TeamMatchRecord _record;
    private readonly AppDbContext _db;
    private List<BoardResultEntry> _boards = new();
    /// <summary>
    /// True only while LoadBoards runs; ResultCombo_Changed returns at once while it is set, so
    /// binding the grid does not count as an edit.
    /// </summary>
    private bool _loading = false;

    public TeamMatchWindow(TeamMatchRecord record, AppDbContext db, Tournament tournament)
    {
        InitializeComponent();
        _record = record;
        _db = db;

        // Find looks each team up by key; a team that is not found shows as a dash in the title.
        var home = db.Teams.Find(record.HomeTeamId);
        var away = db.Teams.Find(record.AwayTeamId);
        TxtMatchTitle.Text = $"{home?.Name ?? "–"}  vs  {away?.Name ?? "–"}";

        LoadBoards();
    }

    private void LoadBoards()
    {
        _loading = true;
        // A JSON literal null deserializes to null, which falls back to an empty list.
        _boards = JsonSerializer.Deserialize<List<BoardResultEntry>>(_record.BoardResultsJson!) ?? new();
        UpdateScore();

        BoardsGrid.ItemsSource = new ObservableCollection<BoardRowVm>(
            _boards.Select(b => new BoardRowVm(b)));
        _loading = false;
    }

    private void UpdateScore()
    {
        // A completed match shows the totals stored on the record by FinalizeMatch instead of
        // recomputing them from the boards.
        if (_record.IsComplete)
        {
            TxtMatchScore.Text = $"Endstand: {_record.HomeBoardPoints:0.#} – {_record.AwayBoardPoints:0.#} BP" +
                                  $"  |  MP: {_record.HomeMatchPoints:0} – {_record.AwayMatchPoints:0}";
        }
        else
        {
            // Each finished board adds the white and black scores to whichever side had that
            // colour; for example, if home played black and black won, home gains
            // res.BlackScore().
            double home = 0, away = 0;
            foreach (var b in _boards)
            {
                var res = (GameResult)b.Result;
                if (res == GameResult.Ongoing) continue;
                if (b.HomeIsWhite) { home += res.WhiteScore(); away += res.BlackScore(); }
                else               { home += res.BlackScore(); away += res.WhiteScore(); }
            }
            // Counts boards whose result is not Ongoing; three decided boards out of four give
            // "(3/4 Partien beendet)".
            int done = _boards.Count(b => b.Result != (int)GameResult.Ongoing);
            TxtMatchScore.Text = $"Zwischenstand: {home:0.#} – {away:0.#}  ({done}/{_boards.Count} Partien beendet)";
        }
    }

    private void ResultCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (sender is not ComboBox cb) return;
        if (cb.DataContext is not BoardRowVm row) return;

        // Index 1 is white wins, 2 black wins and 3 draw; 0 and any other index, including -1 for
        // no selection, mean Ongoing. BoardRowVm uses the same mapping.
        var newResult = cb.SelectedIndex switch
        {
            1 => GameResult.WhiteWins,
            2 => GameResult.BlackWins,
            3 => GameResult.Draw,
            _ => GameResult.Ongoing,
        };

        // Find the matching entry
        var entry = _boards.FirstOrDefault(b => b.Board == row.Board);
        // An unknown board number or an unchanged result leaves the record, standings and database
        // untouched.
        if (entry == null || entry.Result == (int)newResult) return;

        entry.Result = (int)newResult;
        row.UpdateResult(newResult);

        // Save back to DB
        _record.BoardResultsJson = JsonSerializer.Serialize(_boards);
        // Read before FinalizeMatch so that a match that was complete and is reopened by resetting
        // a board still triggers a standings recalculation.
        bool wasComplete = _record.IsComplete;
        TeamPairingEngine.FinalizeMatch(_record);

        // Recalculate standings when the match is complete or has just stopped being complete
        if (_record.IsComplete || wasComplete)
        {
            var teams = _db.Teams.Where(t => t.TournamentId == _record.TournamentId).ToList();
            // This query reads the database, where the edited record's new state is not yet saved.
            var allMatches = _db.TeamMatchRecords.Where(r => r.TournamentId == _record.TournamentId && r.IsComplete).ToList();
            // A record that has only just become complete is therefore added by Id, so it counts
            // in the standings.
            if (!allMatches.Any(r => r.Id == _record.Id)) allMatches.Add(_record);
            TeamPairingEngine.RecalcTeamStandings(teams, allMatches);
        }

        // A single save stores the new JSON, the finalized match fields and any changes made to
        // the tracked teams.
        _db.SaveChanges();
        UpdateScore();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// One grid row per board. ResultIndex is the combo's selected index, and it raises PropertyChanged
/// so that UpdateResult is reflected in the grid.
/// </summary>
public class BoardRowVm : INotifyPropertyChanged
{
    public int Board { get; }
    public string WhiteName { get; }
    public string BlackName { get; }
    private int _resultIndex;
    public int ResultIndex
    {
        get => _resultIndex;
        set { _resultIndex = value; OnPropertyChanged(nameof(ResultIndex)); }
    }

    public BoardRowVm(BoardResultEntry e)
    {
        Board = e.Board;
        WhiteName = e.WhiteName;
        BlackName = e.BlackName;
        // Result values outside the three decided outcomes map to index 0, which is Ongoing.
        _resultIndex = (GameResult)e.Result switch
        {
            GameResult.WhiteWins => 1,
            GameResult.BlackWins => 2,
            GameResult.Draw      => 3,
            _ => 0
        };
    }

    public void UpdateResult(GameResult r)
    {
        ResultIndex = r switch
        {
            GameResult.WhiteWins => 1,
            GameResult.BlackWins => 2,
            GameResult.Draw      => 3,
            _ => 0
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new(n));
}
