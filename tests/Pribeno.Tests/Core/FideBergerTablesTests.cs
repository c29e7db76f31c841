/*
 * Checks that the six-player Berger table is a complete single round robin.
 */
using Pribeno.Core.Engines;

namespace Pribeno.Tests.Core;

public class FideBergerTablesTests
{
    [Fact]
    public void SixPlayersMeetEachOtherOnce()
    {
        Assert.True(FideBergerTables.HasTable(6));
        var table = FideBergerTables.GetTable(6);
        Assert.Equal(5, table.Length);
        var met = new HashSet<(int, int)>();
        foreach (var round in table)
        {
            Assert.Equal(3, round.Length);
            Assert.Equal(6, round.SelectMany(b => b).Distinct().Count());
            foreach (var board in round)
                Assert.True(met.Add((Math.Min(board[0], board[1]), Math.Max(board[0], board[1]))));
        }
        // Each round must seat all six players on three boards, and met.Add fails on any repeated
        // pair, so 15 = 6 × 5 / 2 distinct pairs means every pair meets exactly once.
        Assert.Equal(15, met.Count);
    }
}
