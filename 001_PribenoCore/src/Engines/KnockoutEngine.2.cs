/*
 * Builds and advances a single-elimination bracket. CreateBracket seeds the active players by
 * rating or shuffles them, lays them into a seed order and gives byes for empty slots.
 * GenerateNextRound takes each finished round and pairs the winners of adjacent boards.
 * GetChampion and GetThirdPlaceWinner read the last round. Winners and losers are looked up by Id,
 * so a player missing from the player list counts as no winner.
 */
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;

namespace Pribeno.Core.Engines;

/// <summary>
/// Einfaches K.-o.-Turnier (Single Elimination) mit optionalem Spiel um Platz drei.
/// </summary>
public class KnockoutEngine
{
    private readonly Random _random = new();
    
    public KnockoutBracket CreateBracket(List<TournamentPlayer> players,
        int roundId, int bracketSize = 0, PairingMethod pairingMethod = PairingMethod.Dutch)
    {
        // The license check runs first, so an unlicensed call throws before any player is read.
        if (!LicenseService.Instance.IsEnabled(Feature.Knockout))
            throw new LicenseViolationException(Feature.Knockout, LicenseViolationReason.NotLicensed);
        
        // Withdrawn players are dropped, but absent ones stay in the bracket.
        var ordered = players.Where(p => !p.IsWithdrawn).ToList();
        List<TournamentPlayer> ranked;

        if (pairingMethod == PairingMethod.Random)
        {
            // Fisher-Yates-Mischung
            ranked = ordered.ToList();
            for (int i = ranked.Count - 1; i > 0; i--)
            {
                int j = _random.Next(i + 1);
                (ranked[i], ranked[j]) = (ranked[j], ranked[i]);
            }
        }
        else
        {
            // Any non-random method seeds by rating, highest first. A missing rating counts as 0,
            // and ties are broken by starting rank. Index 0 becomes seed 1.
            ranked = ordered
                .OrderByDescending(p => p.RatingAtStart ?? 0)
                .ThenBy(p => p.StartingRank)
                .ToList();
        }

        // A requested size is kept only if it is at least 2 and fits everyone. For example, 16 for
        // 5 players gives every player a bye. Otherwise the size is rounded up, so 5 players give
        // 8. With zero or one player the size becomes 1 and no pairing is produced.
        if (bracketSize < 2 || bracketSize < ranked.Count)
            bracketSize = NextPowerOfTwo(ranked.Count);

        var bracket = new KnockoutBracket
        {
            TotalSlots = bracketSize,
            CurrentRound = 1
        };

        // Setzliste: 1 vs N, 2 vs N-1 … (N = bracketSize = nächste
        // Zweierpotenz ≥ Spieleranzahl); Freilose für fehlende Slots
        var pairings = new List<Pairing>();
        int boardNum = 1;
        // Slot i meets slot bracketSize-1-i. Example: 5 players in 8 slots gives 1-8, 2-7 and 3-6
        // as byes and 4-5 as the only game. Boards follow bracket order, so seeds 1 and 2 can only
        // meet in the final.
        var seedOrder = SeedOrder(bracketSize);
        for (int i = 0; i < bracketSize / 2; i++)
        {
            var p1 = seedOrder[2 * i] < ranked.Count ? ranked[seedOrder[2 * i]] : (TournamentPlayer?)null;
            var p2 = seedOrder[2 * i + 1] < ranked.Count
                ? ranked[seedOrder[2 * i + 1]]
                : null;

            // SeedOrder always lists the lower slot of a pair first, so an empty first slot means
            // both slots are empty and nothing is added.
            if (p1 == null) continue;

            if (p2 == null)
            {
                // Freilos
                pairings.Add(new Pairing
                {
                    RoundId = roundId,
                    BoardNumber = boardNum++,
                    WhitePlayerId = p1.Id,
                    WhitePlayer = p1,
                    BlackPlayerId = null,
                    Result = GameResult.Bye
                });
            }
            else
            {
                pairings.Add(new Pairing
                {
                    RoundId = roundId,
                    BoardNumber = boardNum++,
                    WhitePlayerId = p1.Id,
                    WhitePlayer = p1,
                    BlackPlayerId = p2.Id,
                    BlackPlayer = p2,
                    Result = GameResult.Ongoing
                });
            }
        }

        bracket.Pairings = pairings;
        return bracket;
    }

    /// <summary>
    /// Runde n+1 erzeugen: die Sieger benachbarter Bretter spielen gegeneinander.
    /// Optional zusätzlich das Spiel um Platz drei nach dem Halbfinale.
    /// </summary>
    public List<Pairing> GenerateNextRound(
        List<Pairing> previousRound,
        List<TournamentPlayer> allPlayers,
        int roundId,
        bool thirdPlaceMatch = false)
    {
        // ToDictionary throws if two players share an Id.
        var playerLookup = allPlayers.ToDictionary(p => p.Id);
        // Sorting by board number restores bracket order, which is what makes boards 1+2 and 3+4
        // the right feeders.
        var orderedPairings = previousRound.OrderBy(p => p.BoardNumber).ToList();
        
        var nextPairings = new List<Pairing>();

        // Boards 1+2, 3+4 … feed one match each; the winner of an odd trailing board gets a bye.
        for (int i = 0; i + 1 < orderedPairings.Count; i += 2)
        {
            // The new board number i/2+1 halves the old one, so boards 3 and 4 feed board 2.
            var m1 = orderedPairings[i];
            var m2 = orderedPairings[i + 1];

            var w1 = GetWinner(m1, playerLookup);
            // If w1's LastColor is not 'B' and its ColorBalance is above 0, w2 gets White;
            // otherwise w1 does.
            var w2 = GetWinner(m2, playerLookup);

            // A draw, an unfinished game or an unknown winner skips the whole match and leaves a
            // gap in the board numbers.
            if (w1 == null || w2 == null) continue;

            // Sieger des oberen Bretts erhält Weiß, sofern er zuletzt Schwarz
            // hatte oder keinen Weißüberhang hat
            nextPairings.Add(new Pairing
            {
                RoundId = roundId,
                BoardNumber = i / 2 + 1,
                WhitePlayerId = (w1.LastColor == 'B' || w1.ColorBalance <= 0) ? w1.Id : w2.Id,
                WhitePlayer = (w1.LastColor == 'B' || w1.ColorBalance <= 0) ? w1 : w2,
                BlackPlayerId = (w1.LastColor == 'B' || w1.ColorBalance <= 0) ? w2.Id : w1.Id,
                BlackPlayer = (w1.LastColor == 'B' || w1.ColorBalance <= 0) ? w2 : w1,
                Result = GameResult.Ongoing
            });
        }

        // The bye board follows the paired boards. For example, 5 boards give matches on boards 1
        // and 2 and the bye on board 3.
        if (orderedPairings.Count % 2 == 1 && GetWinner(orderedPairings[^1], playerLookup) is { } byePlayer)
        {
            nextPairings.Add(new Pairing
            {
                RoundId = roundId,
                BoardNumber = orderedPairings.Count / 2 + 1,
                WhitePlayerId = byePlayer.Id,
                WhitePlayer = byePlayer,
                BlackPlayerId = null,
                Result = GameResult.Bye
            });
        }

        // Optionales Spiel um Platz drei zwischen den Verlierern des Halbfinales
        if (thirdPlaceMatch && orderedPairings.Count == 2)
        {
            // This only runs when exactly two boards were fed in. A semifinal that was a bye or
            // had no decisive result has no loser, so no third-place game is added.
            var l1 = GetLoser(orderedPairings[0], playerLookup);
            var l2 = GetLoser(orderedPairings[1], playerLookup);

            if (l1 != null && l2 != null)
            {
                // The third-place game takes board 2, next to the final on board 1. GetChampion
                // and GetThirdPlaceWinner rely on that order.
                nextPairings.Add(new Pairing
                {
                    RoundId = roundId,
                    BoardNumber = 2,
                    WhitePlayerId = (l1.LastColor == 'B' || l1.ColorBalance <= 0) ? l1.Id : l2.Id,
                    WhitePlayer = (l1.LastColor == 'B' || l1.ColorBalance <= 0) ? l1 : l2,
                    BlackPlayerId = (l1.LastColor == 'B' || l1.ColorBalance <= 0) ? l2.Id : l1.Id,
                    BlackPlayer = (l1.LastColor == 'B' || l1.ColorBalance <= 0) ? l2 : l1,
                    Result = GameResult.Ongoing
                });
            }
        }

        return nextPairings;
    }

    private static TournamentPlayer? GetWinner(Pairing p,
        Dictionary<int, TournamentPlayer> players)
    {
        // A bye counts as a win for its White player whenever that player is in the lookup.
        if (p.IsBye && p.WhitePlayerId is int byeId && players.TryGetValue(byeId, out var byePlayer))
            return byePlayer;
        // Normal wins and forfeit wins both count. Any other result, including Ongoing, yields
        // null.
        return p.Result switch
        {
            GameResult.WhiteWins or GameResult.WhiteWinsForfeit =>
                p.WhitePlayerId is int id ? players.GetValueOrDefault(id) : null,
            GameResult.BlackWins or GameResult.BlackWinsForfeit =>
                p.BlackPlayerId is int id ? players.GetValueOrDefault(id) : null,
            _ => null
        };
    }

    private static TournamentPlayer? GetLoser(Pairing p,
        Dictionary<int, TournamentPlayer> players)
    {
        if (p.IsBye) return null;
        return p.Result switch
        {
            GameResult.WhiteWins or GameResult.WhiteWinsForfeit =>
                p.BlackPlayerId is int id ? players.GetValueOrDefault(id) : null,
            GameResult.BlackWins or GameResult.BlackWinsForfeit =>
                p.WhitePlayerId is int id ? players.GetValueOrDefault(id) : null,
            _ => null
        };
    }

    /// <summary>Sieger des Finales (erstes Brett der letzten Runde) = Turniersieger.</summary>
    public TournamentPlayer? GetChampion(List<Pairing> finalRound,
        List<TournamentPlayer> allPlayers)
    {
        // One pairing means a final alone; two mean a final plus the third-place game on the
        // higher board. Any other count returns null.
        if (finalRound.Count < 1 || finalRound.Count > 2) return null;

        var finalMatch = finalRound.OrderBy(p => p.BoardNumber).First();
        var playerLookup = allPlayers.ToDictionary(p => p.Id);
        return GetWinner(finalMatch, playerLookup);
    }
    
    public TournamentPlayer? GetThirdPlaceWinner(List<Pairing> finalRound,
        List<TournamentPlayer> allPlayers)
    {
            if (finalRound.Count != 2) return null;
            var thirdPlaceMatch = finalRound.OrderBy(p => p.BoardNumber).Last();
            var playerLookup = allPlayers.ToDictionary(p => p.Id);
            return GetWinner(thirdPlaceMatch, playerLookup);        
    }
    /// <summary>
    /// For example, 5 players give ceil(log2 5) = 3. Counts below 2 are treated as 2 and give 1.
    /// </summary>
    public int TotalRoundsNeeded(int playerCount)
            => (int)Math.Ceiling(Math.Log2(Math.Max(playerCount, 2)));
    
    /// <summary>
    /// Exact for power-of-two sizes, so 8 gives 3; the cast truncates any other size.
    /// </summary>
    public int TotalRoundsForBracket(int bracketSize)
        => (int)Math.Log2(Math.Max(bracketSize, 2));

    /// <summary>
    /// Each pass doubles the list by following every slot s with its mirror n-1-s. For 8 the order
    /// is 0,7,3,4,1,6,2,5, so the top two seeds start in opposite halves.
    /// </summary>
    private static int[] SeedOrder(int size)
    {
        var order = new List<int> { 0 };
        while (order.Count < size)
        {
            int n = order.Count * 2;
            order = order.SelectMany(s => new[] { s, n - 1 - s }).ToList();
        }
        // For a size that is not a power of two the loop overshoots, and a plain mirror pairing is
        // used instead. For example, 6 gives 0,5,1,4,2,3.
        if (order.Count == size) return order.ToArray();
        return Enumerable.Range(0, size / 2).SelectMany(i => new[] { i, size - 1 - i }).ToArray();
    }

    /// <summary>
    /// Smallest power of two that is at least n: 5 gives 8, and 0 or 1 give 1.
    /// </summary>
    private static int NextPowerOfTwo(int n)
    {
        int p = 1;
        while (p < n) p <<= 1;
        return p;
    }
}
