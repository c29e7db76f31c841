/*
 * Checks the tiebreak calculator on a fixed six-player Swiss fixture. It covers Buchholz and
 * Sonneborn-Berger under two rules for unplayed rounds, direct encounter with and without
 * forfeits, the standings checker against declared TRF ranks, and the TRF write model's use of
 * start numbers in place of ids.
 */
using Pribeno.Core.Fide;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Core.Tiebreakers;

namespace Pribeno.Tests.Tiebreakers;

public class TiebreakerCalculatorTests
{
    // 6 players, 3 rounds. R1: 1-4 1-0, 2-5 draw, 3-6 won by forfeit. R2: 1-3 draw, 4-2 0-1, 5 bye, 6 absent.
    // R3: 2-1 0-1, 3-5 1-0, 6-4 draw. Points: 1 and 3 2.5, 2 and 5 1.5, 4 and 6 0.5.
    private static (List<TournamentPlayer> Players, List<Round> Rounds) Swiss()
    {
        // Id equals StartingRank until the last test reverses the start numbers.
        var players = Enumerable.Range(1, 6).Select(i => new TournamentPlayer { Id = i, StartingRank = i }).ToList();
        Pairing Game(int white, int? black, GameResult result) => new()
            { WhitePlayerId = white, WhitePlayer = players[white - 1], BlackPlayerId = black,
              BlackPlayer = black is int b ? players[b - 1] : null, Result = result };
        var rounds = new List<Round>
        {
            new() { RoundNumber = 1, Pairings = [Game(1, 4, GameResult.WhiteWins), Game(2, 5, GameResult.Draw), Game(3, 6, GameResult.WhiteWinsForfeit)] },
            new() { RoundNumber = 2, Pairings = [Game(1, 3, GameResult.Draw), Game(4, 2, GameResult.BlackWins), Game(5, null, GameResult.Bye)] },
            new() { RoundNumber = 3, Pairings = [Game(2, 1, GameResult.BlackWins), Game(3, 5, GameResult.WhiteWins), Game(6, 4, GameResult.Draw)] },
        };
        // Points are summed from each pairing's score, so they include the forfeit win and the
        // bye.
        foreach (var p in players) p.Points = rounds.SelectMany(r => r.Pairings).Sum(x => x.GetScore(p.Id));
        return (players, rounds);
    }

    [Fact]
    public void Fide2024CountsOwnScoreForUnplayedRounds()
    {
        var (players, rounds) = Swiss();
        // Player 3's forfeit round is unplayed and counts with his own 2.5, and his opponents 1
        // and 5 add 2.5 and 1.5, for 6.5. Cut 1 drops the 1.5, leaving 5.0. Player 6 gets 0.5 +
        // 0.5 + 0.5 = 1.5.
        TiebreakerCalculator.Recalculate(players, rounds, TiebreakUnplayedMode.Fide2024, 3);

        Assert.Equal(new[] { 4.5, 4.5, 6.5, 4.5, 5.5, 1.5 }, players.Select(p => p.BuchholzFull));
        Assert.Equal(new[] { 4.0, 4.0, 5.0, 4.0, 4.0, 1.0 }, players.Select(p => p.BuchholzCut1));
        Assert.Equal(new[] { 3.25, 1.25, 5.25, 0.25, 2.25, 0.25 }, players.Select(p => p.SonnebornBerger));
    }

    [Fact]
    public void VirtualOpponentPre2024()
    {
        var (players, rounds) = Swiss();
        TiebreakerCalculator.Recalculate(players, rounds, TiebreakUnplayedMode.VirtualOpponentPre2024, 3);

        // Player 3: virtual opponent 0 + 0 + 2 x 0.5 = 1, player 1 with 2.5, player 5 with its bye counted as a draw = 1.
        Assert.Equal(4.5, players[2].BuchholzFull);
        // Players 4 and 2 played all their games, so the total of 4.0 means player 3 enters here
        // as 2.0 instead of 2.5: 0.5 + 2.0 + 1.5.
        Assert.Equal(4.0, players[0].BuchholzFull);
    }

    [Fact]
    public void DirectEncounterCountsForfeitsOnlyWhenAsked()
    {
        var (_, rounds) = Swiss();
        // The only game between 3 and 6 is the round-1 forfeit. The check passes only with
        // ignoreForfeits set, and then player 3 scores 1 from that game.
        Assert.False(TiebreakerCalculator.IsDirectEncounterApplicable([3, 6], rounds));
        Assert.True(TiebreakerCalculator.IsDirectEncounterApplicable([3, 6], rounds, ignoreForfeits: true));
        Assert.Equal(1, TiebreakerCalculator.CalcDirectEncounter(3, [3, 6], rounds, ignoreForfeits: true));
    }

    [Fact]
    public void StandingsCheckerReportsPlacesAgainstBuchholzOrder()
    {
        var (players, rounds) = Swiss();
        var import = new TrfImportResult
        {
            Players = players, Rounds = rounds,
            Header = new TrfHeader { NumberOfRounds = 3, TieBreaks = ["BH/C1"] },
            // Declared: 1 first, 3 second; Buchholz cut 1 puts 3 (5.0) before 1 (4.0); 5 and 2 tie, so 3 and 4 both fit.
            DeclaredResults = new() { [1] = new(2.5, 1), [3] = new(2.5, 2), [5] = new(1.5, 3), [2] = new(1.5, 4) },
        };

        var report = StandingsChecker.Check(import);

        // Only the tie break named in the header is reported as applied.
        Assert.Equal(new[] { "BH/C1" }, report.AppliedTieBreaks);
        Assert.Equal(new[] { 1, 3 }, report.Issues.Select(i => i.StartNo).Order());
    }

    [Fact]
    public void RoundTripWritesOpponentsByStartNumberNotById()
    {
        var (players, rounds) = Swiss();
        // Start numbers are reversed to 7 - id, so ids and start numbers differ for every player
        // and any output written by id would fail the check.
        foreach (var p in players) { p.StartingRank = 7 - p.Id; p.Player = new Player { Id = p.Id, LastName = $"P{p.Id}" }; }

        var model = TrfRoundTrip.ToWriteModel(new TrfImportResult { Players = players, Rounds = rounds, Header = new TrfHeader { NumberOfRounds = 3 } });

        // Player 1 (start number 6) met players 4, 3 and 2, whose start numbers are 3, 4 and 5.
        Assert.Equal(new[] { 3, 4, 5 }, model.Players.Single(p => p.StartNo == 6).Rounds.Select(r => r.OpponentStartNo));
    }
}
