/*
 * Builds and advances single-elimination pairings for chess tournaments. CreateBracket checks the
 * licence first. It then seeds or shuffles the non-withdrawn players into a bracket and produces
 * round one, where missing opponents become byes. Each later round is built from the previous
 * round's pairings: GenerateNextRound pairs the winners of boards 1 and 2, 3 and 4 and so on,
 * while GenerateNextRoundRandomDraw shuffles all winners first. Both can add a third-place game on
 * board 2 when exactly two semifinals are passed in. GetWinner and GetLoser resolve results
 * through a player-by-Id lookup, and GetChampion and GetThirdPlaceWinner read the last round by
 * board order.
 */
using Pribeno.Core.Models;
using Pribeno.Core.Licensing;

namespace Pribeno.Core.Engines;

/// <summary>
/// Engine for knockout (Cup) tournaments with proper bye handling.
/// </summary>
public class KnockoutEngine
{
    /// <summary>
    /// Creates the first round of a knockout bracket.
    /// </summary>
    /// <param name="players">Players to include in the bracket.</param>
    /// <param name="roundId">Round ID.</param>
    /// <param name="bracketSize">Force a specific bracket size, or 0 for auto-calculate.</param>
    /// <param name="pairingMethod">Dutch for rating-seeded, Random for free draw.</param>
    public KnockoutBracket CreateBracket(List<TournamentPlayer> players, int roundId,
        int bracketSize = 0, PairingMethod pairingMethod = PairingMethod.Dutch)
    {
        // The licence check comes before any other work, so an unlicensed call throws
        // LicenseViolationException without reading the player list.
        if (!LicenseService.Instance.IsFeatureEnabled(Feature.Knockout))
            throw new LicenseViolationException(Feature.Knockout, LicenseViolationReason.NotLicensed);
        // Only withdrawn players are dropped here; absent players stay in the bracket, unlike in
        // RandomPairingEngine.
        var sortedPlayers = players.Where(p => !p.IsWithdrawn).ToList();

        // seeded ends up with seed 1 at index 0. In the Dutch branch a missing RatingAtStart
        // counts as 0, so unrated players sit below players with positive ratings, and equal
        // ratings fall back to StartingRank.
        List<TournamentPlayer> seeded;
        if (pairingMethod == PairingMethod.Random)
        {
            // Random draw: shuffle the players
            seeded = sortedPlayers.ToList();
            // The copy made just above is what gets shuffled, so sortedPlayers keeps its filtered
            // order.
            DrawRandom.Shuffle(seeded);
        }
        else
        {
            // Dutch: seed by rating (highest first), then by starting rank
            seeded = sortedPlayers
                .OrderByDescending(p => p.RatingAtStart ?? 0)
                .ThenBy(p => p.StartingRank)
                .ToList();
        }

        // Determine bracket size (next power of 2, or configured)
        if (bracketSize < 2 || bracketSize != NextPowerOfTwo(seeded.Count))
            bracketSize = NextPowerOfTwo(seeded.Count);

        // A requested size is kept only when it is at least 2 and equals the next power of two at
        // or above the player count. Otherwise that power of two is used, e.g. 5 players
        // give 8 slots. With 0 or 1 players the size becomes 1, the loop below runs zero times and
        // the bracket has no pairings.
        var bracket = new KnockoutBracket
        {
            TotalSlots = bracketSize,
            CurrentRound = 1
        };

        // Create first round pairings with proper bye handling
        var pairings = new List<Pairing>();
        // Board numbers count only the pairings actually created, so they stay consecutive from 1
        // even when slots are empty.
        int boardNumber = 1;

        // Standard bracket seeding: 1 vs N, 2 vs N-1, 3 vs N-2, etc.
        var slotOrder = BracketOrder(bracketSize);
        for (int k = 0; k < bracketSize / 2; k++)
        {
            int i = slotOrder[2 * k];
            // Slot i meets slot bracketSize-1-i, and boards follow bracket order so seeds 1 and 2
            // can meet only in the final. With 5 players in 8 slots, seed 1 gets a bye on board 1,
            // seed 4 plays seed 5 on board 2, and seeds 2 and 3 get byes on boards 3 and 4, so the
            // top seeds always receive the byes.
            var player1 = i < seeded.Count ? seeded[i] : null;
            var player2 = (bracketSize - 1 - i) < seeded.Count ? seeded[bracketSize - 1 - i] : null;

            // When player1 is null, i is at least the player count and the mirrored slot is higher
            // still, so both slots are empty and nothing is added for them.
            if (player1 != null && player2 != null)
            {
                // In round one the higher seed always takes white.
                pairings.Add(new Pairing
                {
                    RoundId = roundId,
                    BoardNumber = boardNumber++,
                    WhitePlayerId = player1.Id,
                    WhitePlayer = player1,
                    BlackPlayerId = player2.Id,
                    BlackPlayer = player2,
                    Result = GameResult.Ongoing
                });
            }
            else if (player1 != null)
            {
                // Bye for player1
                pairings.Add(new Pairing
                {
                    RoundId = roundId,
                    BoardNumber = boardNumber++,
                    WhitePlayerId = player1.Id,
                    WhitePlayer = player1,
                    BlackPlayerId = null,
                    Result = GameResult.Bye
                });
            }
        }

        bracket.Pairings = pairings;
        return bracket;
    }

    /// <summary>
    /// Generates the next knockout round by pairing the winners of adjacent boards.
    /// </summary>
    /// <param name="previousRound">Previous round pairings with results.</param>
    /// <param name="allPlayers">All tournament players.</param>
    /// <param name="roundId">Round ID.</param>
    /// <param name="thirdPlaceMatch">If true and only 2 pairings remain (semifinal),
    /// losers also play a third-place match.</param>
    public List<Pairing> GenerateNextRound(List<Pairing> previousRound,
        List<TournamentPlayer> allPlayers, int roundId, bool thirdPlaceMatch = false)
    {
        // ToDictionary throws ArgumentException if two players share an Id. The lookup lets
        // GetWinner and GetLoser turn pairing Ids into player objects.
        var playerById = allPlayers.ToDictionary(p => p.Id);

        // Get winners in order of their pairings
        var sortedPrevious = previousRound.OrderBy(p => p.BoardNumber).ToList();
        var winners = new List<Pairing>();

        // Boards are taken in pairs (1 with 2, 3 with 4, ...), so the previous round's board
        // numbers must follow bracket order. With an odd count the last board has no partner and
        // its winner gets a bye after the loop.
        for (int i = 0; i + 1 < sortedPrevious.Count; i += 2)
        {
            var winner = GetWinner(sortedPrevious[i], playerById);
            var winner2 = GetWinner(sortedPrevious[i + 1], playerById);

            // If either pairing has no decided winner (a draw, an unfinished game, or an Id
            // missing from allPlayers), this next-round game is not created and nothing reports
            // it.
            if (winner != null && winner2 != null)
            {
                // The board number comes from the pair index, e.g. previous boards 5 and 6 (i = 4)
                // give board 3, so a skipped pair leaves a gap in the numbering.
                int boardNumber = i / 2 + 1;
                // The first winner takes white if they last played black or their ColorBalance is
                // 0 or below; otherwise the second winner takes white, whatever that player's own
                // colour history is.
                bool assignWhiteToFirst = winner.LastColor == 'B' || winner.ColorBalance <= 0;
                winners.Add(new Pairing
                {
                    RoundId = roundId,
                    BoardNumber = boardNumber,
                    WhitePlayerId = assignWhiteToFirst ? winner.Id : winner2.Id,
                    WhitePlayer = assignWhiteToFirst ? winner : winner2,
                    BlackPlayerId = assignWhiteToFirst ? winner2.Id : winner.Id,
                    BlackPlayer = assignWhiteToFirst ? winner2 : winner,
                    Result = GameResult.Ongoing
                });
            }
        }

        if (sortedPrevious.Count % 2 == 1 && GetWinner(sortedPrevious[^1], playerById) is { } byePlayer)
        {
            winners.Add(new Pairing
            {
                RoundId = roundId,
                BoardNumber = sortedPrevious.Count / 2 + 1,
                WhitePlayerId = byePlayer.Id,
                WhitePlayer = byePlayer,
                BlackPlayerId = null,
                Result = GameResult.Bye
            });
        }

        // Exactly two previous pairings means the semifinals were just played, so the result holds
        // the final on board 1 and the third-place game on board 2.
        if (thirdPlaceMatch && sortedPrevious.Count == 2)
        {
            var l1 = GetLoser(sortedPrevious[0], playerById);
            var l2 = GetLoser(sortedPrevious[1], playerById);

            if (l1 != null && l2 != null)
            {
                // Same colour rule as for the winners, applied to the loser of the first
                // semifinal.
                bool assignWhiteToFirst = l1.LastColor == 'B' || l1.ColorBalance <= 0;
                winners.Add(new Pairing
                {
                    RoundId = roundId,
                    BoardNumber = 2,
                    WhitePlayerId = assignWhiteToFirst ? l1.Id : l2.Id,
                    WhitePlayer = assignWhiteToFirst ? l1 : l2,
                    BlackPlayerId = assignWhiteToFirst ? l2.Id : l1.Id,
                    BlackPlayer = assignWhiteToFirst ? l2 : l1,
                    Result = GameResult.Ongoing
                });
            }
        }

        return winners;
    }

    /// <summary>
    /// Generates next knockout round with random draw.
    /// </summary>
    /// <param name="previousRound">Previous round pairings with results.</param>
    /// <param name="allPlayers">All tournament players.</param>
    /// <param name="roundId">Round ID.</param>
    /// <param name="thirdPlaceMatch">If true and only 2 pairings remain (semifinal),
    /// losers also play a third-place match.</param>
    public List<Pairing> GenerateNextRoundRandomDraw(List<Pairing> previousRound,
        List<TournamentPlayer> allPlayers, int roundId, bool thirdPlaceMatch = false)
    {
        var playerById = allPlayers.ToDictionary(p => p.Id);

        // Get winners in order of their pairings
        var sortedPrevious = previousRound.OrderBy(p => p.BoardNumber).ToList();
        // Winners are collected in board order, with undecided pairings dropped, before the
        // shuffle, so the draw is taken from the whole pool of winners.
        var winners = sortedPrevious.Select(c => GetWinner(c, playerById))
            .Where(p => p != null)
            .Select(p => p!)
            .ToList();

        // Shuffle winners for random pairing
        DrawRandom.Shuffle(winners);

        var pairings = new List<Pairing>();
        int boardNumber = 1;

        // Pair winners sequentially (already shuffled)
        for (int i = 0; i + 1 < winners.Count; i += 2)
        {
            // Colours follow the same rule as GenerateNextRound: the first drawn player takes
            // white if they last had black or their ColorBalance is not positive.
            var player1 = winners[i];
            var player2 = winners[i + 1];
            bool assignWhiteToFirst = player1.LastColor == 'B' || player1.ColorBalance <= 0;
            pairings.Add(new Pairing
            {
                RoundId = roundId,
                BoardNumber = boardNumber++,
                WhitePlayerId = assignWhiteToFirst ? player1.Id : player2.Id,
                WhitePlayer = assignWhiteToFirst ? player1 : player2,
                BlackPlayerId = assignWhiteToFirst ? player2.Id : player1.Id,
                BlackPlayer = assignWhiteToFirst ? player2 : player1,
                Result = GameResult.Ongoing
            });
        }

        // Handle odd number of winners (one gets bye)
        if (winners.Count % 2 == 1)
        {
            // After the shuffle this player is last, so the bye goes to a random winner and takes
            // the board after the last game.
            var byePlayer = winners[^1];
            pairings.Add(new Pairing
            {
                RoundId = roundId,
                BoardNumber = boardNumber,
                WhitePlayerId = byePlayer.Id,
                WhitePlayer = byePlayer,
                BlackPlayerId = null,
                Result = GameResult.Bye
            });
        }

        // Optional 3rd-place match for semifinal round (only 2 remain)
        if (thirdPlaceMatch && sortedPrevious.Count == 2)
        {
            // The losers come from the first two boards by board order, not from the shuffled
            // list.
            var l1 = GetLoser(sortedPrevious[0], playerById);
            var l2 = GetLoser(sortedPrevious[1], playerById);

            if (l1 != null && l2 != null)
            {
                bool white = l1.LastColor == 'B' || l1.ColorBalance <= 0;
                pairings.Add(new Pairing
                {
                    RoundId = roundId,
                    BoardNumber = 2,
                    WhitePlayerId = white ? l1.Id : l2.Id,
                    WhitePlayer = white ? l1 : l2,
                    BlackPlayerId = white ? l2.Id : l1.Id,
                    BlackPlayer = white ? l2 : l1,
                    Result = GameResult.Ongoing
                });
            }
        }

        return pairings;
    }

    /// <summary>
    /// Gets the winner of a pairing.
    /// </summary>
    private static TournamentPlayer? GetWinner(Pairing pairing, Dictionary<int, TournamentPlayer> playerById)
    {
        // Byes get auto-advance to next round
        if (pairing.IsBye && pairing.WhitePlayerId.HasValue &&
            playerById.TryGetValue(pairing.WhitePlayerId.Value, out var byePlayer))
        {
            // A bye is resolved before the result is read, so its player advances whatever Result
            // holds, provided White's Id is in the lookup.
            return byePlayer;
        }

        // Regular and forfeit wins both count. Any other result, such as a draw or an unfinished
        // game, yields null, and so does a winner Id missing from the lookup.
        return pairing.Result switch
        {
            GameResult.WhiteWins or GameResult.WhiteWinsForfeit =>
                pairing.WhitePlayerId.HasValue ? playerById.GetValueOrDefault(pairing.WhitePlayerId.Value) : null,
            GameResult.BlackWins or GameResult.BlackWinsForfeit =>
                pairing.BlackPlayerId.HasValue ? playerById.GetValueOrDefault(pairing.BlackPlayerId.Value) : null,
            _ => null
        };
    }

    /// <summary>
    /// Gets the loser of a pairing.
    /// </summary>
    private static TournamentPlayer? GetLoser(Pairing pairing, Dictionary<int, TournamentPlayer> playerById)
    {
        // Because a bye yields null, a semifinal that was a bye prevents the third-place game from
        // being created.
        if (pairing.IsBye)
            return null; // Byes don't have losers

        // Mirrors GetWinner: on a white win the black player lost, and the reverse.
        return pairing.Result switch
        {
            GameResult.WhiteWins or GameResult.WhiteWinsForfeit =>
                pairing.BlackPlayerId.HasValue ? playerById.GetValueOrDefault(pairing.BlackPlayerId.Value) : null,
            GameResult.BlackWins or GameResult.BlackWinsForfeit =>
                pairing.WhitePlayerId.HasValue ? playerById.GetValueOrDefault(pairing.WhitePlayerId.Value) : null,
            _ => null
        };
    }

    /// <summary>
    /// Determines the tournament champion from the final round (the lowest board number).
    /// </summary>
    public TournamentPlayer? GetChampion(List<Pairing> finalRound, List<TournamentPlayer> allPlayers)
    {
        // A final round holds either the final alone or the final plus the third-place game, so
        // any other count returns null.
        if (finalRound.Count < 1 || finalRound.Count > 2)
            return null;

        // The lowest board is taken as the final, matching board 1 in the next-round methods. An
        // undecided final returns null.
        var finalPairing = finalRound.OrderBy(p => p.BoardNumber).First();
        var playerById = allPlayers.ToDictionary(p => p.Id);
        return GetWinner(finalPairing, playerById);
    }

    /// <summary>
    /// Determines the third-place player from a final round that also holds the third-place match.
    /// </summary>
    public TournamentPlayer? GetThirdPlaceWinner(List<Pairing> finalRound, List<TournamentPlayer> allPlayers)
    {
        // Only a round with exactly two pairings can contain a third-place game.
        if (finalRound.Count != 2)
            return null;

        var playerById = allPlayers.ToDictionary(p => p.Id);
        // The highest board is taken as the third-place game, which the next-round methods place
        // on board 2.
        return GetWinner(finalRound.OrderBy(p => p.BoardNumber).Last(), playerById);
    }

    /// <summary>
    /// Gets the total number of rounds needed for a knockout with N players.
    /// </summary>
    public int TotalRoundsNeeded(int playerCount)
    {
        // Rounds are log2 of the player count rounded up, e.g. 5 players: log2 5 ≈ 2.32 → 3.
        // Counts below 2 are raised to 2 and give 1 round.
        return (int)Math.Ceiling(Math.Log2(Math.Max(playerCount, 2)));
    }

    /// <summary>
    /// Gets total rounds for a specific bracket size (e.g., 32 slots = 5 rounds).
    /// </summary>
    public int TotalRoundsForBracket(int bracketSize)
    {
        // The logarithm is rounded up, so a power of two gives an exact count (32 → 5) while other
        // sizes round up, e.g. 24 → 5.
        return (int)Math.Ceiling(Math.Log2(Math.Max(bracketSize, 2)));
    }

    internal static List<int> BracketOrder(int size)
    {
        // Slot indices in bracket order, e.g. 8 → 0, 7, 3, 4, 1, 6, 2, 5.
        var order = new List<int> { 0 };
        while (order.Count < size)
        {
            int n = order.Count * 2;
            order = order.SelectMany(s => new[] { s, n - 1 - s }).ToList();
        }
        return order;
    }

    private static int NextPowerOfTwo(int n)
    {
        // Doubles from 1 until reaching n, so 5 → 8, 8 → 8, and 0 or 1 → 1.
        int power = 1;
        while (power < n)
            power *= 2;
        return power;
    }
}

/// <summary>
/// Represents a knockout bracket state.
/// </summary>
public class KnockoutBracket
{
    /// <summary>
    /// TotalSlots is the bracket size used for seeding, counting the empty slots that became byes.
    /// </summary>
    public int TotalSlots { get; set; }
    /// <summary>
    /// CreateBracket sets this to 1; nothing in the engine changes it afterwards.
    /// </summary>
    public int CurrentRound { get; set; }
    public List<Pairing> Pairings { get; set; } = new();
}
