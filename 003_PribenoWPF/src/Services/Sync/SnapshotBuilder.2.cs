/*
 * Assembles a full tournament snapshot from the database: the tournament with its rounds and
 * pairings, its players, computed standings and, for team tournaments, teams and team matches.
 * Build loads the entities through the EF Core context and maps each part with the static To…
 * helpers. Enums become fixed wire strings, and tiebreakers become localized labels. The same
 * filtered tiebreaker list drives both the standing values and the tournament's label list, so
 * their positions match.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using Pribeno.Sync.Protocol;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Services.Sync;

/// <summary>Baut den vollen Stand eines Turniers für den ersten bzw. nachgeholten Snapshot.</summary>
internal static class SnapshotBuilder
{
    public static TournamentSnapshotDto Build(AppDbContext db, string tournamentUid)
    {
        var t = db.Tournaments
            .Include(x => x.Rounds).ThenInclude(r => r.Pairings)
            .First();

        // Player master data is included because the player DTOs and the rating fallback read it;
        // the same list later feeds the standings.
        var players = db.TournamentPlayers.Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id)
            .ToList();

        // The rating falls back from the rating at start, to DWZ, to FIDE, and otherwise stays
        // null; e.g. RatingAtStart null with DwzRating 1850 yields 1850.
        var playerDtos = players.OrderBy(tp => tp.StartingRank).Select(tp => new PlayerDto(
            tp.Id, tp.StartingRank, tp.Player.FirstName, tp.Player.LastName, tp.Player.Title,
            tp.Player.Club, tp.RatingAtStart ?? tp.Player.DwzRating ?? tp.Player.FideRating,
            tp.Points, tp.IsWithdrawn, tp.IsAbsent)).ToList();

        // Rounds are sorted by number and pairings by board, so the order does not depend on load
        // order.
        var rounds = t.Rounds.OrderBy(r => r.RoundNumber).Select(r => new RoundDto(
            r.RoundNumber,
            r.Pairings.OrderBy(p => p.BoardNumber).Select(ToPairingDto).ToList())).ToList();

        // Tie-breakers, die der Server nicht berechnen kann (Head-to-Head), werden
        // ausgelassen.
        var tiebreakers = (t.Tiebreakers ?? new List<TiebreakerType>())
            .Where(tb => tb != TiebreakerType.DirectEncounter).ToList();
        // The filtered list is passed on, so each standing's tiebreaker values line up index by
        // index with the labels in the tournament DTO.
        var standings = BuildStandings(t, players, tiebreakers);

        // These stay null for individual tournaments, and the snapshot carries null rather than
        // empty lists.
        List<TeamDto>? teams = null;
        List<TeamMatchDto>? teamMatches = null;
        if (t.IsTeamTournament)
        {
            // A method group cannot become an expression tree, so this Select binds to Enumerable
            // and maps the loaded teams in memory, with Members already included.
            teams = db.Teams.Include(x => x.Members)
                .Where(x => x.TournamentId == t.Id)
                .OrderBy(x => x.StartingRank)
                .Select(ToTeamDto).ToList();
            // AsEnumerable moves the mapping into memory, because ToTeamMatchDto deserializes
            // JSON, which the database query cannot express.
            teamMatches = db.TeamMatchRecords.Where(m => m.TournamentId == t.Id)
                .OrderBy(m => m.RoundNumber).ThenBy(m => m.MatchNumber)
                .AsEnumerable().Select(ToTeamMatchDto).ToList();
        }

        var tdto = new TournamentDto(
            tournamentUid, t.Name, t.Location, ModeWire(t.Mode), t.IsTeamTournament,
            t.TeamBoardCount, PairingMethodWire(t.PairingMethod), t.CurrentRound, t.TotalRounds,
            t.IsFinished, tiebreakers.Select(TiebreakLabel).ToList(),
            t.BracketSize, t.KoTieBreakEnabled, t.KoMaxTieBreaks);

        return new TournamentSnapshotDto(tdto, playerDtos, rounds, standings, teams, teamMatches);
    }

    /// <summary>
    /// The stored result is sent in its wire form from GameResultCodec.
    /// </summary>
    public static PairingDto ToPairingDto(Pairing p) => new(
        p.Id, p.BoardNumber, p.WhitePlayerId, p.BlackPlayerId,
        GameResultCodec.ToWire(p.Result), p.TieBreakCount);

    /// <summary>
    /// Members are sent in board order, carrying only the tournament player id and the board
    /// position.
    /// </summary>
    public static TeamDto ToTeamDto(Team team) => new(
        team.Id, team.Name, team.Club, team.StartingRank,
        team.MatchPoints, team.BoardPoints, team.BerlinerPoints,
        team.IsEliminated, team.EliminatedInRound, team.BracketPosition,
        team.Members.OrderBy(m => m.BoardOrder)
            .Select(m => new TeamMemberDto(m.TournamentPlayerId, m.BoardOrder)).ToList());

    public static TeamMatchDto ToTeamMatchDto(TeamMatchRecord m)
    {
        // A JSON literal null falls back to an empty board list; a stored integer Result is cast
        // to GameResult before encoding.
        var boards = System.Text.Json.JsonSerializer
            .Deserialize<List<BoardResultEntry>>(m.BoardResultsJson) ?? new List<BoardResultEntry>();
        return new TeamMatchDto(
            m.Id, m.RoundNumber, m.MatchNumber, m.HomeTeamId, m.AwayTeamId,
            m.HomeMatchPoints, m.AwayMatchPoints, m.HomeBoardPoints, m.AwayBoardPoints,
            m.HomeBerlinerPoints, m.AwayBerlinerPoints, m.IsComplete,
            m.MatchType, m.KoTieBreakCount, m.HomeTeamAdvanced,
            boards.OrderBy(b => b.Board).Select(b =>
                new TeamBoardDto(b.Board, b.WhiteTpId, b.BlackTpId,
                    b.HomeIsWhite, GameResultCodec.ToWire((GameResult)b.Result), b.WhiteName, b.BlackName))
                .ToList());
    }

    /// <summary>Tabelle in Rangfolge.</summary>
    public static List<StandingDto> BuildStandings(
        Tournament t, List<TournamentPlayer> players, List<TiebreakerType> tiebreakers)
    {
        var svc = new TournamentService();
        // Ranks come from the position in the sorted list, so the third entry gets rank 3 and
        // equal scores still receive distinct ranks.
        var sorted = svc.GetStandings(t, players);
        return sorted.Select((tp, i) => new StandingDto(
            i + 1, tp.Id, tp.Points,
            tiebreakers.Select(tb => TournamentService.GetTiebreakerValue(tp, tb)).ToList()))
            .ToList();
    }

    /// <summary>
    /// Any mode other than round robin or knockout is sent as "swiss".
    /// </summary>
    private static string ModeWire(TournamentMode m) => m switch
    {
        TournamentMode.RoundRobin => "round_robin",
        TournamentMode.Knockout => "knockout",
        _ => "swiss",
    };

    /// <summary>
    /// Any method without its own case is sent as "dutch".
    /// </summary>
    private static string PairingMethodWire(PairingMethod m) => m switch
    {
        PairingMethod.Random => "random",
        PairingMethod.Serpentine => "serpentine",
        PairingMethod.Manual => "manual",
        PairingMethod.Burstein => "burstein",
        _ => "dutch",
    };

    /// <summary>
    /// Labels are looked up through the localization manager, so they follow the current UI
    /// language; types without a case fall back to the enum name.
    /// </summary>
    private static string TiebreakLabel(TiebreakerType tb) => tb switch
    {
        TiebreakerType.BuchholzFull => LocalizationManager.T("TSet_Tb_BuchholzFull"),
        TiebreakerType.BuchholzCut1 => LocalizationManager.T("TSet_Tb_BuchholzCut1"),
        TiebreakerType.BuchholzCut2 => LocalizationManager.T("TSet_Tb_BuchholzCut2"),
        TiebreakerType.MedianBuchholz => LocalizationManager.T("TSet_Tb_MedianBuchholz"),
        TiebreakerType.DoubleBuchholz => LocalizationManager.T("TSet_Tb_DoubleBuchholz"),
        TiebreakerType.SonnebornBerger => LocalizationManager.T("TSet_Tb_SonnebornBerger"),
        TiebreakerType.Cumulative => LocalizationManager.T("TSet_Tb_SonnebornBerger"),
        TiebreakerType.Koya => LocalizationManager.T("TSet_Tb_Koya"),
        TiebreakerType.NumberOfWins => LocalizationManager.T("TSet_Tb_Wins"),
        _ => tb.ToString(),
    };
}
