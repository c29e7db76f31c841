/*
 * Read-only rows for the standings and cross-table grids: StandingRow copies a TournamentPlayer's
 * identity, start rating and place, and turns each score into one-decimal text. CrossTableRow
 * holds a place, a name, a total and one text cell per column.
 */
using Pribeno.Core.Models;

namespace Pribeno.WPF.Views;

public class StandingRow
{
    public int Place { get; }
    public string FullName { get; }
    public string Title { get; }
    public string Club { get; }
    public int? Rating { get; }
    public string Points { get; }
    public string BuchholzCut1 { get; }
    public string BuchholzFull { get; }
    public string SonnebornBerger { get; }
    /// <summary>Knockout placing: winner, runner-up, third, the round a player went out, or still in.</summary>
    public string KoStatus { get; init; } = "";
    /// <summary>
    /// Place comes from the caller and is not worked out from the scores. Each score uses the "0.0"
    /// format in the current culture, so 3 shows as "3.0" and 2.5 as "2.5", and a comma culture
    /// shows "2,5".
    /// </summary>
    public StandingRow(TournamentPlayer tp, int place)
    {
        Place = place;
        FullName = tp.Player.FullName;
        Title = tp.Player.Title;
        Club = tp.Player.Club;
        Rating = tp.RatingAtStart;
        Points = tp.Points.ToString("0.0");
        BuchholzCut1 = tp.BuchholzCut1.ToString("0.0");
        BuchholzFull = tp.BuchholzFull.ToString("0.0");
        SonnebornBerger = tp.SonnebornBerger.ToString("0.0");
    }
}

public class CrossTableRow
{
    public int Place { get; set; }
    public string Name { get; set; } = "";
    public string Points { get; set; } = "0.0";
    /// <summary>
    /// Starts as an empty list, so a row with no cells still binds without a null check.
    /// </summary>
    public List<string> Cells { get; set; } = [];
}
