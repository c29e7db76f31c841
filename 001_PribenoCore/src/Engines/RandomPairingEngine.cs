/*
 * Pairs one round at random. Players who are neither withdrawn nor absent are shuffled, an odd one
 * out gets a bye, and the rest are paired two by two in shuffled order with a coin flip for
 * colours. Ratings and colour history are not used, so each call is independent of earlier rounds.
 */
using Pribeno.Core.Models;

namespace Pribeno.Core.Engines;

/// <summary>
/// Engine for randomly pairing tournament rounds.
/// </summary>
public class RandomPairingEngine
{
    /// <summary>
    /// Generate random pairings for a tournament round.
    /// Uses a shuffle algorithm to randomly assign players to boards.
    /// </summary>
    public List<Pairing> GenerateRound(List<TournamentPlayer> players, int roundId)
    {
        // Filter to only active (non-withdrawn, non-absent) players
        var activePlayers = players.Where(p => !p.IsWithdrawn && !p.IsAbsent).ToList();

        // Shuffle players randomly
        DrawRandom.Shuffle(activePlayers);

        var pairings = new List<Pairing>();
        int boardNumber = 1;

        // Handle odd number — last player gets a bye
        if (activePlayers.Count % 2 == 1)
        {
            // The bye goes to whoever the shuffle placed last and is put on board 1, ahead of all
            // games. Removing that player leaves an even count, so the loop below can always read
            // index i + 1.
            var byePlayer = activePlayers[^1];
            activePlayers.RemoveAt(activePlayers.Count - 1);
            pairings.Add(new Pairing
            {
                RoundId = roundId,
                BoardNumber = boardNumber++,
                WhitePlayerId = byePlayer.Id,
                WhitePlayer = byePlayer,
                BlackPlayerId = null,
                Result = GameResult.Bye
            });
        }

        // Pair players two by two with random color assignment
        for (int i = 0; i < activePlayers.Count; i += 2)
        {
            // Random coin flip to decide who plays white
            bool whiteFirst = DrawRandom.CoinFlip();
            // Colours depend only on the coin flip, so the same player can get the same colour in
            // several rounds.
            var white = whiteFirst ? activePlayers[i] : activePlayers[i + 1];
            var black = whiteFirst ? activePlayers[i + 1] : activePlayers[i];

            pairings.Add(new Pairing
            {
                RoundId = roundId,
                BoardNumber = boardNumber++,
                WhitePlayerId = white.Id,
                WhitePlayer = white,
                BlackPlayerId = black.Id,
                BlackPlayer = black,
                Result = GameResult.Ongoing
            });
        }

        // With no active players the list is empty; with one active player it holds only that
        // player's bye.
        return pairings;
    }
}
