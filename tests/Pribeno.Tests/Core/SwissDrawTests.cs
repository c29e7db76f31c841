/*
 * Drives TournamentService through three Dutch rounds for seven players the way the pairings page
 * does, and checks a knockout round that has an odd number of winners.
 */
using Pribeno.Core.Models;
using Pribeno.Core.Services;

namespace Pribeno.Tests.Core;

public class SwissDrawTests
{
    [Fact]
    public void ThreeDutchRoundsForSevenPlayersHaveNoRematchAndOneByeEach()
    {
        var tournament = new Tournament { Mode = TournamentMode.Swiss, PairingMethod = PairingMethod.Dutch, TotalRounds = 3 };
        // Ratings fall from 2050 to 1750 as the starting rank rises, so rating order and rank
        // order agree.
        var players = Enumerable.Range(1, 7).Select(i => new TournamentPlayer
        {
            Id = i, StartingRank = i, RatingAtStart = 2100 - i * 50,
            Player = new Player { Id = i, LastName = $"P{i}" }
        }).ToList();
        var service = new TournamentService();
        var met = new HashSet<(int, int)>();
        var byes = new List<int>();

        for (int n = 1; n <= 3; n++)
        {
            // As the pairings page draws: no fallback, the round stored, then results entered.
            var round = service.GenerateNextRound(tournament, players, allowRematch: false);
            tournament.Rounds.Add(round);
            // The opponent history has to be updated right after each round is stored, or the next
            // draw could not see who has already met.
            service.UpdateOpponentHistory(round.Pairings, players);

            Assert.Equal(n, round.RoundNumber);
            // Seven players make three games plus one bye pairing, so four pairings.
            Assert.Equal(4, round.Pairings.Count);
            Assert.Equal(7, round.Pairings.SelectMany(p => new[] { p.WhitePlayerId, p.BlackPlayerId }).Count(id => id != null));
            var bye = Assert.Single(round.Pairings, p => p.IsBye);
            byes.Add(bye.WhitePlayerId!.Value);
            foreach (var p in round.Pairings.Where(p => !p.IsBye))
                Assert.True(met.Add((Math.Min(p.WhitePlayerId!.Value, p.BlackPlayerId!.Value), Math.Max(p.WhitePlayerId.Value, p.BlackPlayerId.Value))));

            foreach (var p in round.Pairings.Where(p => !p.IsBye))
                service.SaveResult(p, p.BoardNumber % 2 == 0 ? GameResult.Draw : GameResult.WhiteWins, players, tournament.Rounds);
            // Scores and colours are recalculated before the next GenerateNextRound call so that
            // the draw works from the new standings.
            service.RecalculateScoresAndColors(players, tournament.Rounds);
        }
        // Three rounds with three distinct bye players means nobody got a second bye.
        Assert.Equal(3, byes.Distinct().Count());
    }

    [Fact]
    public void KnockoutWinnerOfAnUnpartneredLastBoardAdvancesWithABye()
    {
        var players = Enumerable.Range(1, 6).Select(i => new TournamentPlayer { Id = i, StartingRank = i, ColorHistory = "", Player = new Player { Id = i } }).ToList();
        // The previous round is 1–2, 3–4 and 5–6, all white wins, so the winners are 1, 3 and 5.
        var previous = Enumerable.Range(0, 3).Select(b => new Pairing
        {
            BoardNumber = b + 1, WhitePlayerId = 2 * b + 1, BlackPlayerId = 2 * b + 2, Result = GameResult.WhiteWins
        }).ToList();

        var next = new Pribeno.Core.Engines.KnockoutEngine().GenerateNextRound(previous, players, roundId: 2);

        Assert.Equal(2, next.Count);
        // Three winners give one game and one bye, and the bye goes to 5, the winner from the last
        // board.
        Assert.Equal(5, Assert.Single(next, p => p.IsBye).WhitePlayerId);
    }
}
