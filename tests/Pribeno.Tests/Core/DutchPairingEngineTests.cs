using Pribeno.Core.Engines;
using Pribeno.Core.Models;

namespace Pribeno.Tests.Core;

public class DutchPairingEngineTests
{
    private static List<TournamentPlayer> Players(int n) => Enumerable.Range(1, n).Select(i => new TournamentPlayer
    {
        Id = i, StartingRank = i, RatingAtStart = 2100 - i * 50,
        Player = new Player { Id = i, LastName = $"P{i}" }
    }).ToList();

    [Fact]
    public void FirstRoundPairsTopHalfAgainstBottomHalf()
    {
        var pairings = new DutchPairingEngine().GenerateRound(Players(6), 1, 1);
        Assert.Equal(3, pairings.Count);
        Assert.All(pairings, p => Assert.False(p.IsBye));
        var pairs = pairings.Select(p => (Math.Min(p.WhitePlayerId!.Value, p.BlackPlayerId!.Value),
            Math.Max(p.WhitePlayerId.Value, p.BlackPlayerId.Value))).OrderBy(x => x).ToList();
        Assert.Equal(new[] { (1, 4), (2, 5), (3, 6) }, pairs);
    }

    [Fact]
    public void OddCountGivesTheLowestPlayerTheByeOnTheLastBoard()
    {
        var pairings = new DutchPairingEngine().GenerateRound(Players(5), 1, 1);
        Assert.Equal(3, pairings.Count);
        var bye = pairings.Last();
        Assert.True(bye.IsBye);
        Assert.Equal(5, bye.WhitePlayerId ?? bye.BlackPlayerId);
    }
}
