using Pribeno.Core.Models;

namespace Pribeno.Core.Tiebreakers;

/// <summary>
/// Computes the tie-break values of every <see cref="TiebreakerType"/> onto the players from the given rounds.
/// Unplayed rounds (byes, forfeits, absence) follow <see cref="TiebreakUnplayedMode"/>: Fide2024 counts the
/// player's own score for them (dummy opponent); VirtualOpponentPre2024 counts a virtual opponent with the
/// player's score before that round, the opposite result in it and draws in all later rounds, and counts the
/// unplayed games of opponents as draws.
/// </summary>
public static class TiebreakerCalculator
{
    /// <summary>One round of a player: opponent (null when none), points scored, whether the game was played
    /// over the board and whether the player had black.</summary>
    private sealed record Game(TournamentPlayer? Opponent, double Score, bool OverTheBoard, bool Black);

    public static void Recalculate(List<TournamentPlayer> players, List<Round> rounds, TiebreakUnplayedMode mode, int totalRounds)
    {
        var ordered = rounds.OrderBy(r => r.RoundNumber).ToList();
        var byId = players.ToDictionary(p => p.Id);
        var games = players.ToDictionary(p => p.Id, p => ordered.Select(r => ToGame(p, r, byId)).ToList());
        var score = games.ToDictionary(g => g.Key, g => g.Value.Sum(x => x.Score));
        int roundsForVirtual = Math.Max(totalRounds, ordered.Count);

        double Adjusted(int id) => mode == TiebreakUnplayedMode.VirtualOpponentPre2024
            ? games[id].Sum(g => g.OverTheBoard ? g.Score : 0.5)
            : score[id];
        // Fore Buchholz: every last-round result counts as a draw.
        double Fore(int id) => ordered.Count == 0 ? 0 : score[id] - games[id][^1].Score + 0.5;
        List<double> Contributions(int id, Func<int, double> scoreOf) => games[id].Select((g, i) =>
            g.OverTheBoard ? scoreOf(g.Opponent!.Id)
            : mode == TiebreakUnplayedMode.Fide2024 ? scoreOf(id)
            : games[id].Take(i).Sum(x => x.Score) + 1 - g.Score + 0.5 * (roundsForVirtual - i - 1)).ToList();

        foreach (var p in players)
        {
            var own = games[p.Id];
            var buchholz = Contributions(p.Id, Adjusted);
            p.BuchholzFull = buchholz.Sum();
            p.BuchholzCut1 = Cut(buchholz, 1, 0);
            p.BuchholzCut2 = Cut(buchholz, 2, 0);
            p.MedianBuchholz = Cut(buchholz, 1, 1);
            p.ForeBuchholz = Contributions(p.Id, Fore).Sum();
            p.SonnebornBerger = buchholz.Zip(own, (value, g) => value * g.Score).Sum();
            p.Wins = own.Count(g => g.Opponent != null && g.Score == 1);
            p.FideWins = own.Count(g => g.Score == 1);
            p.GamesWonOtb = own.Count(g => g.OverTheBoard && g.Score == 1);
            p.BlackGamesPlayed = own.Count(g => g.OverTheBoard && g.Black);
            p.BlackGamesWon = own.Count(g => g.OverTheBoard && g.Black && g.Score == 1);
            // Rounds not elected to play: absence, half-point byes and lost forfeits.
            p.RoundsElectedToPlay = own.Count(g => g.OverTheBoard || g.Score == 1);
            p.Cumulative = own.Select((g, i) => own.Take(i + 1).Sum(x => x.Score)).Sum();
            p.StandardPoints = score[p.Id];

            double koyaLimit = ordered.Count / 2.0;
            double Koya(int delta) => own.Where(g => g.Opponent != null && score[g.Opponent.Id] >= koyaLimit + delta).Sum(g => g.Score);
            p.Koya = Koya(0);
            p.KoyaL1 = Koya(1);
            p.KoyaL2 = Koya(2);
            p.KoyaLM1 = Koya(-1);
            p.KoyaLM2 = Koya(-2);

            var rated = own.Where(g => g.OverTheBoard && g.Opponent!.RatingAtStart > 0)
                .Select(g => (Rating: g.Opponent!.RatingAtStart!.Value, g.Score)).ToList();
            p.AverageOpponentRating = rated.Count == 0 ? 0 : Math.Round(rated.Average(g => g.Rating));
            p.PerformanceRating = rated.Count == 0 ? 0
                : Math.Round(p.AverageOpponentRating + RatingDifference(rated.Average(g => g.Score)));
            p.PerfectPerformance = PerfectPerformance(rated);
        }

        // Values built on the opponents' values computed above.
        foreach (var p in players)
        {
            var opponents = games[p.Id].Where(g => g.OverTheBoard).Select(g => g.Opponent!).ToList();
            p.DoubleBuchholz = opponents.Sum(o => o.BuchholzFull);
            p.AverageOpponentBuchholz = Average(opponents.Select(o => o.BuchholzFull));
            p.AverageOpponentForeBuchholz = Average(opponents.Select(o => o.ForeBuchholz));
            p.AveragePerformanceOfOpponents = Math.Round(Average(opponents.Where(o => o.PerformanceRating > 0).Select(o => o.PerformanceRating)));
            p.AveragePerfectPerformanceOfOpponents = Math.Round(Average(opponents.Where(o => o.PerfectPerformance > 0).Select(o => o.PerfectPerformance)));
        }
    }

    /// <summary>
    /// True when every two of the given players have met. With <paramref name="ignoreForfeits"/> the forfeit
    /// status is ignored and forfeited games count as met; otherwise only games played over the board count.
    /// </summary>
    public static bool IsDirectEncounterApplicable(List<int> playerIds, List<Round> rounds, bool ignoreForfeits = false)
    {
        var met = Encounters(rounds, ignoreForfeits).Select(p => (p.WhitePlayerId!.Value, p.BlackPlayerId!.Value)).ToHashSet();
        return playerIds.All(a => playerIds.All(b => a == b || met.Contains((a, b)) || met.Contains((b, a))));
    }

    /// <summary>Points the player scored against the other given players (forfeits as in
    /// <see cref="IsDirectEncounterApplicable"/>).</summary>
    public static double CalcDirectEncounter(int playerId, List<int> playerIds, List<Round> rounds, bool ignoreForfeits = false) =>
        Encounters(rounds, ignoreForfeits)
            .Where(p => (p.WhitePlayerId == playerId && playerIds.Contains(p.BlackPlayerId!.Value))
                     || (p.BlackPlayerId == playerId && playerIds.Contains(p.WhitePlayerId!.Value)))
            .Sum(p => p.GetScore(playerId));

    private static IEnumerable<Pairing> Encounters(List<Round> rounds, bool ignoreForfeits) =>
        rounds.SelectMany(r => r.Pairings).Where(p => !p.IsBye && (IsOverTheBoard(p.Result) || (ignoreForfeits
            && p.Result is GameResult.WhiteWinsForfeit or GameResult.BlackWinsForfeit or GameResult.BothLoseForfeit)));

    private static bool IsOverTheBoard(GameResult result) =>
        result is GameResult.WhiteWins or GameResult.BlackWins or GameResult.Draw;

    private static Game ToGame(TournamentPlayer player, Round round, Dictionary<int, TournamentPlayer> byId)
    {
        var pairing = round.Pairings.FirstOrDefault(p => p.WhitePlayerId == player.Id || p.BlackPlayerId == player.Id);
        if (pairing == null) return new Game(null, 0, false, false);
        int? opponentId = pairing.WhitePlayerId == player.Id ? pairing.BlackPlayerId : pairing.WhitePlayerId;
        var opponent = opponentId is int id && byId.TryGetValue(id, out var found) ? found : null;
        return new Game(opponent, pairing.GetScore(player.Id), opponent != null && IsOverTheBoard(pairing.Result),
            pairing.BlackPlayerId == player.Id);
    }

    /// <summary>Sum after leaving out the <paramref name="lowest"/> lowest and <paramref name="highest"/> highest values.</summary>
    private static double Cut(List<double> values, int lowest, int highest) =>
        values.OrderBy(v => v).Skip(lowest).SkipLast(highest).Sum();

    private static double Average(IEnumerable<double> values) => values.DefaultIfEmpty(0).Average();

    private static double Expected(double rating, int opponentRating) =>
        1.0 / (1.0 + Math.Pow(10, (opponentRating - rating) / 400.0));

    /// <summary>Rating difference for a score fraction, from the same expectancy curve, capped at ±800.</summary>
    private static double RatingDifference(double fraction) =>
        fraction <= 0 ? -800 : fraction >= 1 ? 800 : Math.Clamp(-400 * Math.Log10(1 / fraction - 1), -800, 800);

    /// <summary>Lowest rating whose expected score against the rated opponents reaches the points scored
    /// against them; between the lowest opponent rating - 800 and the highest + 800.</summary>
    private static double PerfectPerformance(List<(int Rating, double Score)> rated)
    {
        if (rated.Count == 0) return 0;
        double points = rated.Sum(g => g.Score);
        int low = rated.Min(g => g.Rating) - 800, high = rated.Max(g => g.Rating) + 800;
        while (low < high)
        {
            int mid = low + (high - low) / 2;
            if (rated.Sum(g => Expected(mid, g.Rating)) >= points) high = mid; else low = mid + 1;
        }
        return low;
    }
}
