namespace Pribeno.Core.Models;

/// <summary>
/// One completed (or in-progress) team match in a KO or Swiss team tournament.
/// MatchType == 3 is the third-place match.
/// </summary>
public class TeamMatchRecord
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public Tournament Tournament { get; set; } = null!;

    public int RoundNumber { get; set; }
    public int MatchNumber { get; set; }

    public int HomeTeamId { get; set; }
    public Team HomeTeam { get; set; } = null!;
    public int AwayTeamId { get; set; }
    public Team AwayTeam { get; set; } = null!;

    public double HomeMatchPoints { get; set; }
    public double AwayMatchPoints { get; set; }
    public double HomeBoardPoints { get; set; }
    public double AwayBoardPoints { get; set; }
    public double HomeBerlinerPoints { get; set; }
    public double AwayBerlinerPoints { get; set; }
    /// <summary>
    /// This records whether the home team went through; for the away team it is the negation.
    /// </summary>
    public bool HomeTeamAdvanced { get; set; }
    public int KoTieBreakCount { get; set; }

    /// <summary>0 = standard, <see cref="MatchTypeThirdPlace"/> = third-place play-off.</summary>
    public const int MatchTypeThirdPlace = 3;
    public int MatchType { get; set; }

    /// <summary>
    /// The default "[]" keeps an empty board list as valid JSON.
    /// </summary>
    public string BoardResultsJson { get; set; } = "[]";
    public bool IsComplete { get; set; }

    /// <summary>
    /// The format 0.# drops a trailing .0, so 2.5 and 1.5 show as "2.5–1.5" and 3 and 1 as "3–1";
    /// the separator is an en dash.
    /// </summary>
    public string ScoreDisplay => IsComplete
        ? $"{HomeBoardPoints:0.#}–{AwayBoardPoints:0.#}"
        : App.T("DashNoScore");
}
