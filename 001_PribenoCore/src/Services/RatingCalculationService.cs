/*
 * Computes each player's rating change for a tournament under either FIDE Elo or DWZ, depending on
 * the tournament's rating system. Calculate first checks the license for the matching feature. It
 * then collects finished, non-bye pairings from all rounds, and GetGames turns them into score and
 * opponent-rating pairs for each player. The expected score comes from the logistic Elo formula or
 * from Dwz2026. The change is a K factor times actual minus expected, and the new rating is
 * floored. RatingResult carries each outcome and formats it for display.
 */
using Pribeno.Core.Licensing;
using Pribeno.Core.Localization;
using Pribeno.Core.Models;

namespace Pribeno.Core.Services;

public static class RatingCalculationService
{
    /// <summary>
    /// Throws LicenseViolationException before any work if the feature for the chosen system is not
    /// enabled. The returned list holds one entry per player, ordered by points and then Buchholz
    /// cut-1, both descending.
    /// </summary>
    public static List<RatingResult> Calculate(
        Tournament tournament,
        List<TournamentPlayer> players,
        List<Round> rounds)
    {
        var ratingFeature = tournament.RatingSystem == RatingSystem.Fide
            ? Licensing.Feature.EloCalculation
            : Licensing.Feature.DwzCalculation;
        if (!LicenseService.Instance.IsFeatureEnabled(ratingFeature))
            throw new LicenseViolationException(ratingFeature, LicenseViolationReason.NotLicensed);

        // ToDictionary throws if two players share an Id; GetGames uses this map to find each
        // opponent's rating.
        var playerById = players.ToDictionary(p => p.Id);
        // Ongoing games and byes are dropped here, so they never reach the actual or expected
        // score.
        var pairings = rounds.SelectMany(r => r.Pairings).Where(p => p.Result != GameResult.Ongoing && !p.IsBye).ToList();

        var results = new List<RatingResult>();

        foreach (var tp in players)
        {
            bool isFide = tournament.RatingSystem == RatingSystem.Fide;
            int? ratingBefore = isFide ? tp.Player.FideRating : tp.Player.DwzRating;

            // Gather games
            var games = GetGames(tp, pairings, playerById, isFide);
            // A player with no rating, or whose every game was skipped by GetGames, keeps the old
            // rating. ActualScore then shows tournament points rather than a sum of game scores,
            // and the note says which case applied.
            if (games.Count == 0 || ratingBefore == null)
            {
                results.Add(new RatingResult
                {
                    TournamentPlayer = tp,
                    RatingBefore = ratingBefore,
                    ActualScore = tp.Points,
                    ExpectedScore = null,
                    RatingChange = null,
                    RatingAfter = ratingBefore,
                    Note = ratingBefore == null ? Strings.Service_NoRating : Strings.Service_NoGames
                });
                continue;
            }

            double actual = games.Sum(g => g.score);
            double expected = isFide ? games.Sum(g => CalcExpectedFide(ratingBefore!.Value, g.opponentRating)) : games.Sum(g => Dwz2026.ExpectedScore(ratingBefore!.Value - g.opponentRating));
            // Age is the difference of calendar years, clamped at 0, so the birth month is
            // ignored; an unknown birth year leaves it null.
            int? age = tp.Player.BirthYear.HasValue ? Math.Max(0, DateTime.Today.Year - tp.Player.BirthYear.Value) : (int?)null;

            int? change;
            int? after;

            if (isFide)
            {
                // Rounding away from zero turns +7.5 into +8 and -7.5 into -8; the result is then
                // floored at 100.
                change = (int)Math.Round(CalcFideRatingChange(ratingBefore.Value, actual, expected, games.Count, age), MidpointRounding.AwayFromZero);
                after = Math.Max(100, ratingBefore.Value + change.Value);  // min FIDE 100
            }
            else
            {
                // DWZ case: defer to the 2026 formula.
                change = Dwz2026.Delta(Dwz2026.CalcK(ratingBefore.Value, tp.Player.DwzIndex, age, actual >= expected), actual, expected);
                after = Math.Max(1100, ratingBefore.Value + change.Value);  // min DWZ 1100
            }

            results.Add(new RatingResult
            {
                TournamentPlayer = tp,
                RatingBefore = ratingBefore,
                ActualScore = actual,
                ExpectedScore = Math.Round(expected, 2),
                RatingChange = change,
                RatingAfter = after,
                GamesPlayed = games.Count
            });
        }

        // Sort by points desc, then BH
        return results
            .OrderByDescending(r => r.TournamentPlayer.Points)
            .ThenByDescending(r => r.TournamentPlayer.BuchholzCut1)
            .ToList();
    }

    private static double CalcFideRatingChange(int rating, double actual, double expected, int games, int? age)
    {
        // Simplified FIDE formula
        int K;
        // Under 2300 the K is 40 for a player under 18 and 20 otherwise; from 2300 it is 20,
        // from 2400 it is 10.
        if (rating < 2300 && age.HasValue && age.Value < 18)
            K = 40;
        else if (rating < 2300)
            K = 20;
        else if (rating < 2400)
            K = 20;
        else
            K = 10;

        // For example, a 2000-rated adult with actual 3 and expected 2.4 gets K 20, so 20 × 0.6 =
        // 12; the same player aged 16 gets 24. An unknown age falls into the K 20 branch.
        return K * (actual - expected);
    }

    /// <summary>
    /// A 1800 player against 2000: 10^(200/400) ≈ 3.16, so the expected score ≈ 1/4.16 ≈ 0.24 per
    /// game; equal ratings give 0.5.
    /// </summary>
    private static double CalcExpectedFide(int rating, int opponentRating)
        => 1.0 / (1.0 + Math.Pow(10, (opponentRating - rating) / 400.0));

    /// <summary>
    /// Skips pairings with no opponent id, with an opponent missing from the map, or with an
    /// opponent unrated in the chosen system, so such games count in neither the actual nor the
    /// expected score.
    /// </summary>
    private static List<(double score, int opponentRating)> GetGames(
        TournamentPlayer tp, List<Pairing> pairings,
        Dictionary<int, TournamentPlayer> playerById, bool isFide)
    {
        var result = new List<(double, int)>();
        foreach (var p in pairings)
        {
            bool isWhite = p.WhitePlayerId == tp.Id;
            bool isBlack = p.BlackPlayerId == tp.Id;
            if (!isWhite && !isBlack) continue;

            int? oppId = isWhite ? p.BlackPlayerId : p.WhitePlayerId;
            if (oppId == null || !playerById.TryGetValue(oppId.Value, out var opp)) continue;

            int? oppRating = isFide ? opp.Player.FideRating : opp.Player.DwzRating;
            if (oppRating == null) continue;

            // The score is read from the player's own side of the recorded result.
            double score = isWhite ? (double)p.Result.WhiteScore() : (double)p.Result.BlackScore();
            result.Add((score, oppRating.Value));
        }
        return result;
    }
}

public class RatingResult
{
    public TournamentPlayer TournamentPlayer { get; init; } = null!;
    public int? RatingBefore { get; init; }
    public double ActualScore { get; init; }
    public double? ExpectedScore { get; init; }
    public int? RatingChange { get; init; }
    public int? RatingAfter { get; init; }
    public int GamesPlayed { get; init; }
    public string? Note { get; init; }

    /// <summary>
    /// Positive changes get an explicit plus sign; zero and negative values print as they are, and
    /// a missing change shows a dash.
    /// </summary>
    public string RatingChangeDisplay => RatingChange switch
    {
        null => "–",
        > 0 => $"+{RatingChange}",
        _ => RatingChange.ToString()!
    };

    public string RatingBeforeDisplay => RatingBefore?.ToString() ?? "–";
    public string RatingAfterDisplay => RatingAfter?.ToString() ?? "–";
    /// <summary>
    /// The number format comes from the localized strings rather than being fixed here.
    /// </summary>
    public string ExpectedScoreDisplay => ExpectedScore is null ? "–" : ExpectedScore.Value.ToString(Strings.RoundToHalf);
}
