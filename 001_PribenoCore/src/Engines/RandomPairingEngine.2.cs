/*
 * Pairs one round at random. Active players are shuffled, an odd one out takes the bye on board 1,
 * and the rest are paired in shuffled order with a coin flip deciding colours.
 */
using Pribeno.Core.Models;

namespace Pribeno.Core.Engines;

/// <summary>
/// Zufallspaarung. Mischt die Spieler per Fisher-Yates-Verfahren und paart
/// benachbarte Positionen: (1,2), (3,4) …
/// Bei ungerader Spieleranzahl erhält der letzte Spieler ein Freilos.
/// </summary>
public class RandomPairingEngine
{
    private readonly Random _random = new();

    public List<Pairing> GenerateRound(List<TournamentPlayer> players, int roundId)
    {
        // Absent players are left out as well as withdrawn ones; with no one left, the result is
        // an empty list.
        var mixed = players
            .Where(p => !p.IsWithdrawn && !p.IsAbsent)
            .ToList();

        // Fisher-Yates shuffle
        for (int i = mixed.Count - 1; i > 0; i--)
        {
            int j = _random.Next(i + 1);
            (mixed[i], mixed[j]) = (mixed[j], mixed[i]);
        }

        var pairings = new List<Pairing>();
        int boardNum = 1;

        // Ungerade: letzter Spieler bekommt Freilos
        if (mixed.Count % 2 == 1)
        {
            // Because the list was shuffled first, the bye goes to a random player. Removing that
            // player leaves an even count, so i+1 stays in range below.
            var byePlayer = mixed[^1];
            mixed.RemoveAt(mixed.Count - 1);

            pairings.Add(new Pairing
            {
                RoundId = roundId,
                BoardNumber = boardNum++,
                WhitePlayerId = byePlayer.Id,
                WhitePlayer = byePlayer,
                BlackPlayerId = null,
                Result = GameResult.Bye
            });
        }

        // Paarung: benachbarte Positionen (1,2), (3,4) …; Farbe pro Spiel
        // zufällig.
        for (int i = 0; i < mixed.Count; i += 2)
        {
            // Each board gets its own coin flip, so colour history plays no part.
            bool whiteFirst = _random.Next(2) == 0;
            var p1 = whiteFirst ? mixed[i] : mixed[i + 1];
            var p2 = whiteFirst ? mixed[i + 1] : mixed[i];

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

        return pairings;
    }
}
