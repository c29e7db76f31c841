/*
 * Checks the Dwz2026 rating arithmetic: expected score, the K factor and the new rating for a
 * three-game event, and the lower bound on a heavy loss.
 */
using Pribeno.Core.Services;

namespace Pribeno.Tests.Core;

public class Dwz2026Tests
{
    [Fact]
    public void NewRatingAfterThreeGames()
    {
        // 1500, aged 30, index 5, scores 2.5 against 1600, 1400 and 1500.
        // Expected score 1.5 (symmetric); base K = 40 (second row, index 5), +4 below 1600 = 44.
        int r0 = 1500;
        double we = new[] { 1600, 1400, 1500 }.Sum(o => Dwz2026.ExpectedScore(r0 - o));
        Assert.Equal(1.5, we, 9);
        double k = Dwz2026.CalcK(r0, 5, 30, wAtLeastWe: true);
        Assert.Equal(44, k);
        // The expected 1544 is 1500 + 44 × (2.5 − 1.5), so NewDwz adds K times the score above
        // expectation here.
        Assert.Equal(1544, Dwz2026.NewDwz(r0, k, 2.5, we));
    }

    [Fact]
    public void NewRatingNeverFallsBelowMinimum()
    {
        double k = Dwz2026.CalcK(1150, null, 40, wAtLeastWe: false);
        // Three losses against an expected 3 would push 1150 down, and the result must be clamped
        // at MinDwz.
        Assert.Equal(Dwz2026.MinDwz, Dwz2026.NewDwz(1150, k, 0, 3));
    }
}
