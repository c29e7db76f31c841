/*
 * Pairs one round by current standing: players who are neither withdrawn nor absent are ranked by
 * points, then starting rating, then starting number, and the top half meets the bottom half in
 * mirror order. With an odd count, the lowest-ranked player gets a bye on board 1 before any games
 * are paired.
 */
using Pribeno.Core.Models;

namespace Pribeno.Core.Engines;

/// <summary>
/// Erzeugt die Paarungen einer einzelnen Runde: die Spieler werden nach Punkten, Startwertung und
/// Startnummer sortiert, der Erste spielt gegen den Letzten, der Zweite gegen den Vorletzten usw.
/// </summary>
public class SerpentinePairingEngine
{
    public List<Pairing> GenerateRound(List<TournamentPlayer> players, int roundId, int roundNumber)
    {
        // Abwesende (IsAbsent) und zurueckgezogene (IsWithdrawn) Spieler werden nicht gepaart.
        var active = players.Where(p => !p.IsWithdrawn && !p.IsAbsent)
                             .OrderByDescending(p => p.Points)
                             .ThenByDescending(p => p.RatingAtStart ?? 0)
                             .ThenBy(p => p.StartingRank)
                             .ToList();

        var pairings = new List<Pairing>();
        int boardNum = 1;

        // Standard-Serpentine: handle odd player counts by assigning a bye
        if (active.Count % 2 == 1)
        {
            // After sorting, active[^1] is the lowest-ranked player; removing it leaves an even
            // count.
            var byePlayer = active[^1];
            active.RemoveAt(active.Count - 1);
            pairings.Add(new Pairing
            {
                RoundId       = roundId,
                BoardNumber   = boardNum++,
                WhitePlayerId = byePlayer.Id,
                WhitePlayer   = byePlayer,
                BlackPlayerId = null,
                BlackPlayer   = null,
                Result        = GameResult.Bye
            });
        }

        // An empty list yields no pairings, and a single player gets only the bye.
        int half = active.Count / 2;
        for (int i = 0; i < half; i++)
        {
            var player1 = active[i];
            var player2 = active[^(i + 1)];

            // Colours alternate by board number, so a bye on board 1 shifts the pattern. With 5
            // players, board 2 has the 4th-ranked player as White against the 1st, and board 3 has
            // the 2nd as White against the 3rd.
            bool firstPlayerGetsWhite = boardNum % 2 == 1;

            var white   = firstPlayerGetsWhite ? player1 : player2;
            var black   = firstPlayerGetsWhite ? player2 : player1;

            pairings.Add(new Pairing
            {
                RoundId       = roundId,
                BoardNumber   = boardNum++,
                WhitePlayerId = white.Id,
                WhitePlayer   = white,
                BlackPlayerId = black.Id,
                BlackPlayer   = black,
                Result        = GameResult.Ongoing
            });
        }

        return pairings;
    }
}
