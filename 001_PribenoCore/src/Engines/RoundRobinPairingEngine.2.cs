using Pribeno.Core.Models;

namespace Pribeno.Core.Engines;

/// <summary>
/// Rundenweise Paarung für Rundenturnier / Doppelrundenturnier.
/// Liegt für die Spieleranzahl eine Tabelle in <see cref="FideBergerTables"/>
/// vor, wird sie verwendet, sonst das Kreisverfahren (Wandertabellen) unten.
/// </summary>
public class RoundRobinPairingEngine
{
    /// <summary>
    /// Generiert die Paarungen für Runde <paramref name="roundNumber"/>.
    /// Bei <paramref name="isDouble"/> = true entspricht Runde n+(N-1) der
    /// Rückrunde von Runde n.
    /// </summary>
    public List<Pairing> GenerateRound(
        List<TournamentPlayer> players,
        int roundId,
        int roundNumber,
        bool isDouble)
    {
        // Index positions follow StartingRank; table and rotation numbers refer to this order, so
        // changing the sort changes every pairing.
        var mixed = players
            .Where(p => !p.IsWithdrawn)
            .OrderBy(p => p.StartingRank)
            .ToList();

        if (mixed.Count < 2)
            throw new InvalidOperationException("Mindestens 2 Spieler erforderlich.");

        bool odd = mixed.Count % 2 == 1;
        // An odd field gets a phantom slot N-1; whoever meets it has the bye.
        int N = odd ? mixed.Count + 1 : mixed.Count;
        int roundsPerCycle = N - 1;

        // In a double round robin, rounds beyond N-1 replay the first cycle. Example: 6 players,
        // round 7 repeats round 2 with colors swapped.
        bool isReturnRound = isDouble && roundNumber > roundsPerCycle;
        int cycleRound = isReturnRound ? roundNumber - roundsPerCycle : roundNumber;

        // A single round robin rejects roundNumber above N-1; a double one rejects anything above
        // 2(N-1).
        if (cycleRound < 1 || cycleRound > roundsPerCycle)
            throw new InvalidOperationException(
                $"Ungültige Rundennummer {roundNumber} für {mixed.Count} Spieler.");

        // The table lookup uses the real player count, but the table is built for N, the
        // even-padded count.
        var roundTable = FideBergerTables.HasTable(mixed.Count)
            ? BuildFromTable(N, odd)
            : BuildCircle(N, odd);

        var slots = roundTable[cycleRound - 1];
        var pairings = new List<Pairing>();
        int boardNum = 1;

        foreach (var (a, b, whiteFirst) in slots)
        {
            // Only meaningful for odd fields; with an even field N-1 is a real player.
            bool isByeMatch = odd && (a == N - 1 || b == N - 1);

            if (isByeMatch)
            {
                int realIndex = (a == N - 1) ? b : a;
                var byePlayer = mixed[realIndex];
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
            else
            {
                var p1 = mixed[a];
                var p2 = mixed[b];
                bool flip = isReturnRound;
                // Return rounds invert every color so each pairing is played once with each color.
                bool p1White = whiteFirst ^ flip;

                pairings.Add(new Pairing
                {
                    RoundId = roundId,
                    BoardNumber = boardNum++,
                    WhitePlayerId = p1White ? p1.Id : p2.Id,
                    WhitePlayer = p1White ? p1 : p2,
                    BlackPlayerId = p1White ? p2.Id : p1.Id,
                    BlackPlayer = p1White ? p2 : p1,
                    Result = GameResult.Ongoing
                });
            }
        }

        return pairings;
    }

    /// <summary>
    /// Gibt die benötigte Rundenanzahl zurück (bei <paramref name="playerCount"/>
    /// Spielern und angegebener Art).
    /// </summary>
    public static int RequiredRounds(int playerCount, bool isDouble)
    {
        // Example: 5 players pad to 6, giving 5 rounds, or 10 for a double round robin.
        int N = playerCount % 2 == 1 ? playerCount + 1 : playerCount;
        int cycle = N - 1;
        return isDouble ? 2 * cycle : cycle;
    }

    // ---- Zugang zur FIDE C.05-Tabelle ----------------------------------

    /// <summary>
    /// Konvertiert die Tabelle aus <see cref="FideBergerTables"/> in die
    /// interne Slot-Darstellung mit 0-basierten Indizes. Bei ungerader
    /// Spieleranzahl steht der Index N-1 für das Freilos. Der erste Eintrag
    /// einer Paarung hat Weiß.
    /// </summary>
    private static List<List<(int a, int b, bool whiteFirst)>> BuildFromTable(
        int n, bool odd)
    {
        var raw = FideBergerTables.GetTable(n);
        var rounds = new List<List<(int a, int b, bool whiteFirst)>>(raw.Length);
        foreach (int[][] round in raw)
        {
            var slots = new List<(int a, int b, bool whiteFirst)>(round.Length);
            foreach (int[] match in round)
            {
                // Table entries are 1-based; the first entry always gets white here.
                int a = match[0] - 1;
                int b = match[1] - 1;
                slots.Add((a, b, true)); // erster Eintrag hat Weiß
            }
            rounds.Add(slots);
        }
        return rounds;
    }

    /// <summary>
    /// Berechne die Wandertabellenpaarungen für N Spieler (gerade oder ungerade+1).
    ///
    /// Paarungen je Runde aus <see cref="RotationTable_Pairs"/>. Farbregel:
    ///  - Paarungen mit dem Freilosplatzhalter bleiben farblos
    ///  - der feste Spieler N-1 hat Schwarz in den Runden 1, 3, 5, … und
    ///    Weiß in den Runden 2, 4, 6, …
    ///  - sonst hat a Weiß, wenn (b - a) mod (N-1) zwischen 1 und (N-2)/2 liegt
    /// </summary>
    private static List<List<(int a, int b, bool whiteFirst)>> BuildCircle(int N, bool odd)
    {
        var rotation = RotationTable_Pairs(N);
        int sitout = odd ? N - 1 : -1; // Platzhalter, mit Freilos ersetzen
        int fixedPlayer = N - 1;
        int cycleLength = N - 1;
        // Half the nonzero differences mod N-1 give white to a, the other half to b. Example: N=6
        // gives cycle 5 and half 2.
        int half = (cycleLength - 1) / 2;

        var rounds = new List<List<(int a, int b, bool whiteFirst)>>();

        int q = 0;
        foreach (var roundPairs in rotation)
        {
            var slots = new List<(int a, int b, bool whiteFirst)>();

            foreach (var (a, b) in roundPairs)
            {
                bool white;
                if (a == sitout || b == sitout)
                {
                    // Bye slots get false; GenerateRound ignores this flag for byes.
                    white = false; // Freilos, bekommt keine Farbe
                }
                else if (a == fixedPlayer || b == fixedPlayer)
                {
                    // q counts rounds from 0, so the fixed player is white in q = 1, 3, … which
                    // are rounds 2, 4, ….
                    bool onBoard = q % 2 == 1;
                    white = a == fixedPlayer ? onBoard : !onBoard;
                }
                else
                {
                    // The double modulo keeps the difference non-negative when b < a.
                    int diff = ((b - a) % cycleLength + cycleLength) % cycleLength;
                    white = diff >= 1 && diff <= half;
                }
                slots.Add((a, b, white));
            }

            rounds.Add(slots);
            q++;
        }

        return rounds;
    }

    /// <summary>
    /// Berechne die Sitzordnungs-Paare für alle Runden eines N-1-Zyklus
    /// (Kreisverfahren):
    ///  - drehende Spieler: [0, 1, ..., N-2], fester Spieler: N-1
    ///  - Paare je Runde: (N-1 vs arr[0]), (arr[j] vs arr[N-1-j]) für j=1..N/2-1
    ///  - nach jeder Runde wandert das erste Element ans Ende
    /// </summary>
    private static List<List<(int a, int b)>> RotationTable_Pairs(int N)
    {
        // Only N-1 players rotate; the fixed player N-1 stays out of the list.
        var arr = Enumerable.Range(0, N - 1).ToList();
        int fixedPlayer = N - 1;
        var rounds = new List<List<(int a, int b)>>();

        for (int r = 0; r < N - 1; r++)
        {
            var pairs = new List<(int a, int b)>();
            pairs.Add((fixedPlayer, arr[0]));

            // Pairs arr[j] with arr[N-1-j]. Example: N=6 gives arr[1]-arr[4] and arr[2]-arr[3].
            for (int j = 1; j <= N / 2 - 1; j++)
            {
                pairs.Add((arr[j], arr[N - 1 - j]));
            }
            rounds.Add(pairs);

            // Rotating left by one per round gives each rotating player a new opponent every round
            // over the N-1 round cycle.
            int first = arr[0];
            arr.RemoveAt(0);
            arr.Add(first);
        }

        return rounds;
    }
}
