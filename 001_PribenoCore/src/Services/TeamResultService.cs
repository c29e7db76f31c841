using System.Text.Json;
using Pribeno.Core.Engines;
using Pribeno.Core.Localization;
using Pribeno.Core.Models;

namespace Pribeno.Core.Services;

/// <summary>
/// Single point for team win/draw/loss processing.
/// </summary>
public static class TeamResultService
{
    /// <param name="MatchComplete">Whether the team match is complete.</param>
    /// <param name="TieBreakCreated">
    ///  KO only: new tiebreak match, otherwise <c>null</c>.
    /// </param>
    public sealed record TeamBoardOutcome(bool MatchComplete, TeamMatchRecord? TieBreakCreated);

    /// <summary>
    /// Applies the recorded board result to the affected <paramref name="record"/>
    /// and triggers the subsequent recalculation.
    /// <para>
    /// Round-Robin: match-point accumulation via <c>FinalizeMatch</c> and
    /// <c>RecalcTeamStandings(teams, completedMatches)</c>.
    /// </para>
    /// <para>
    /// KO: winner determination via <c>FinalizeKOMatch</c>. If a tiebreak is pending
    /// with <see cref="TournamentMode.Knockout"/>, a tiebreak match is created.
    /// </para>
    /// </summary>
    public static TeamBoardOutcome ApplyBoardResult(
        TeamMatchRecord record,
        int board,
        GameResult result,
        Tournament tournament,
        List<Team> teams,
        List<TeamMatchRecord> completedMatches)
    {
        // The board list is changed in memory and written back whole, so the record's JSON always
        // holds every board.
        var boards = JsonSerializer.Deserialize<List<BoardResultEntry>>(record.BoardResultsJson) ?? new();
        var entry = boards.FirstOrDefault(b => b.Board == board)
                    ?? throw new InvalidOperationException(string.Format(Strings.Team_BoardNotFoundFormat, board, record.Id));
        entry.Result = (int)result;
        record.BoardResultsJson = JsonSerializer.Serialize(boards);

        if (tournament.Mode == TournamentMode.Knockout)
        {
            var home = teams.FirstOrDefault(t => t.Id == record.HomeTeamId);
            var away = teams.FirstOrDefault(t => t.Id == record.AwayTeamId);
            // Missing teams are passed on as null; a tiebreak is created only when both teams
            // exist and differ.
            var (_, tieBreakPending) = TeamPairingEngine.FinalizeKOMatch(record, tournament, home, away);

            TeamMatchRecord? tieBreak = null;
            if (tieBreakPending && home is not null && away is not null && home.Id != away.Id)
            {
                tieBreak = new TeamPairingEngine().CreateTieBreakMatch(record, tournament, home, away);
            }

            // In knockout mode standings are not recalculated and completedMatches is left as it
            // is.
            return new TeamBoardOutcome(record.IsComplete, tieBreak);
        }

        // Round-Robin.
        TeamPairingEngine.FinalizeMatch(record);
        if (record.IsComplete)
        {
            // The check by Id keeps a match from being counted twice when one of its boards is
            // entered again after it is complete.
            if (!completedMatches.Any(m => m.Id == record.Id)) completedMatches.Add(record);
            // Standings are rebuilt from the whole completed list, not added to step by step, so
            // entering a result again does not count it twice.
            TeamPairingEngine.RecalcTeamStandings(teams, completedMatches);
        }

        return new TeamBoardOutcome(record.IsComplete, null);
    }
}
