/*
 * Turns a player list into the pairings for one round of a round robin. GenerateRound filters and
 * orders the active players. It then picks a schedule of triples (top slot, bottom slot, top gets
 * White) from the Berger tables, the circle rotation or the fallback schedule, and maps the slots
 * to players. With an odd count, slot oddSize-1 marks the bye. Every table builder returns one
 * list per round over an even slot count, indexed by local round minus one. RequiredRounds uses
 * the same slot arithmetic to report the schedule length.
 */
using Pribeno.Core.Models;

namespace Pribeno.Core.Engines;

/// <summary>
/// Erzeugt die Paarungen einer Runde eines einfachen oder doppelten Rundenturniers, wahlweise
/// anhand der Berger-Tabellen in <see cref="FideBergerTables"/> oder eines Rotationsverfahrens.
/// </summary>
public class RoundRobinPairingEngine
{
    public List<Pairing> GenerateRound(List<TournamentPlayer> players, int roundId, int roundNumber, bool isDouble,
        RrPairingSystem system = RrPairingSystem.Berger)
    {
        // Nur nicht zurueckgezogene Spieler, sortiert nach Startnummer.
        var active = players.Where(p => !p.IsWithdrawn).OrderBy(p => p.StartingRank).ToList();
        if (active.Count < 2)
            throw new InvalidOperationException("Zu wenige Spieler für Rundenrobin.");

        bool hasBye  = active.Count % 2 == 1;
        // The schedule always works on an even slot count; e.g. 5 active players give 6 slots, 5
        // rounds per half, and slot 5 is the bye.
        int  oddSize = hasBye ? active.Count + 1 : active.Count;
        int  roundsPerHalf = oddSize - 1;

        // Doppelrundig: Runden nach der Hinrunde spielen die Tabelle erneut mit getauschten Farben.
        bool opening = isDouble && roundNumber > roundsPerHalf;
        // Example with 6 slots in a double tournament: round 7 maps to local round 2 of the same
        // table, played with colours swapped.
        int  localRound = opening ? roundNumber - roundsPerHalf : roundNumber;

        // Rejects round numbers outside the schedule before the table is indexed, e.g. round 6 of
        // a single round robin with 6 slots, or round 11 of a double one.
        if (localRound < 1 || localRound > roundsPerHalf)
            throw new InvalidOperationException(
                $"Runde {roundNumber} nicht mit {active.Count} Spielern und dem gewaehlten Rundenrobin-Modus erreichbar.");

        // Bei ungerader Spielerzahl steht der Index oddSize-1 fuer das Freilos.
        var roundTables = system switch
        {
            RrPairingSystem.SlideForward  => CircleTable(oddSize, isEqualNumbers: false),
            RrPairingSystem.SlideBackward => CircleTable(oddSize, isEqualNumbers: true),
            _ => FideBergerTables.HasTable(oddSize)
                ? BuildBergerTable(oddSize, hasBye)
                : HaikoelerTables(oddSize, hasBye),
        };
        // The Berger branch is used only when FideBergerTables has a table for the slot count;
        // otherwise the rotation-based fallback is built.
        var table = roundTables[localRound - 1];
        var pairings = new List<Pairing>();
        int boardNum = 1;

        foreach (var (topIdx, botIdx, topGetsWhite) in table)
        {
            bool idx1IsPlaceholder = hasBye && topIdx == oddSize - 1;
            bool idx2IsPlaceholder = hasBye && botIdx == oddSize - 1;

            if (idx1IsPlaceholder || idx2IsPlaceholder)
            {
                // The real player is whichever slot is not the bye slot; the bye is stored with
                // that player as White, no Black and a Bye result, on the next board number in
                // table order.
                int bIdx = idx1IsPlaceholder ? botIdx : topIdx;
                var byePlayer = active[bIdx];
                pairings.Add(new Pairing
                {
                    RoundId       = roundId,
                    BoardNumber   = boardNum++,
                    WhitePlayerId = byePlayer.Id,
                    WhitePlayer   = byePlayer,
                    BlackPlayerId = null,
                    BlackPlayer   = null,
                    Result        = GameResult.Bye,
                });
                continue;
            }

            var p1 = active[topIdx];
            var p2 = active[botIdx];

            // Farbzuweisung laut Tabelle; in der Rueckrunde werden die Farben getauscht.
            bool topWhite = topGetsWhite ^ opening;
            var white     = topWhite ? p1 : p2;
            var black     = topWhite ? p2 : p1;

            pairings.Add(new Pairing
            {
                RoundId       = roundId,
                BoardNumber   = boardNum++,
                WhitePlayerId = white.Id,
                WhitePlayer   = white,
                BlackPlayerId = black.Id,
                BlackPlayer   = black,
                Result        = GameResult.Ongoing,
            });
        }

        return pairings;
    }

    /// <summary>
    /// Anzahl der benoetigten Runden fuer die gegebene Spielerzahl (bei doppelrundigem Turnier doppelt).
    /// </summary>
    public static int RequiredRounds(int playerCount, bool isDouble)
    {
        // Same rounding as in GenerateRound: 7 players give 8 slots, so 7 rounds single or 14
        // double; the count is used as passed, without filtering withdrawn players.
        int oddSize = playerCount % 2 == 1 ? playerCount + 1 : playerCount;
        return isDouble ? 2 * (oddSize - 1) : oddSize - 1;
    }

    /// <summary>
    /// Uebernimmt die Berger-Tabelle fuer <paramref name="c"/> Plaetze (1-basiert) als 0-basierte Paare;
    /// der erstgenannte Spieler erhaelt jeweils Weiss.
    /// </summary>
    private static List<(int, int, bool)>[] BuildBergerTable(int c, bool hasBye)
    {
        var roundTables = FideBergerTables.GetTable(c);
        var result = new List<(int, int, bool)>[roundTables.Length];
        for (int round = 0; round < roundTables.Length; round++)
        {
            var list = new List<(int, int, bool)>(roundTables[round].Length);
            foreach (var b in roundTables[round])
            {
                // Converts the 1-based table entries to 0-based slots; the third value is always
                // true, so the first listed player gets White.
                int top = b[0] - 1, bottom = b[1] - 1;
                bool bottomLIsOdd = true;
                list.Add((top, bottom, bottomLIsOdd));
            }
            result[round] = list;
        }
        return result;
    }

    /// <summary>
    /// Rotationsverfahren: Platz 0 bleibt fest, die uebrigen Plaetze werden je Runde um eine
    /// Position verschoben (vorwaerts oder rueckwaerts).
    /// </summary>
    private static List<(int, int, bool)>[] CircleTable(int c, bool isEqualNumbers)
    {
        // Slot 0 stays fixed while slots 1..c-1 rotate; Rotate maps any shifted value back into
        // 1..mod, and the double modulo keeps negative shifts non-negative.
        int mod = c - 1;
        var result = new List<(int, int, bool)>[mod];
        for (int round = 1; round <= mod; round++)
        {
            int shift = isEqualNumbers ? round - 1 : -(round - 1);
            int Rotate(int x) => ((x - 1 + shift) % mod + mod) % mod + 1;

            // Board one pairs the fixed slot with the last rotated slot and alternates its colour
            // by round; the other boards pair mirror positions with the top slot White. For c = 4,
            // forward, round 2: shift -1, Rotate(3) = 2, giving (0, 2, false) and (3, 1, true).
            var list = new List<(int, int, bool)>(c / 2) { (0, Rotate(c - 1), round % 2 == 1) };
            for (int j = 2; j <= c / 2; j++)
                list.Add((Rotate(j - 1), Rotate(c - j), true));
            result[round - 1] = list;
        }
        return result;
    }

    /// <summary>
    /// Ersatztabelle, wenn keine Berger-Tabelle vorliegt: Rundenplan aus <see cref="FideSwissTables"/>
    /// mit abgeleiteter Farbverteilung.
    /// </summary>
    private static List<(int, int, bool)>[] HaikoelerTables(int c, bool hasBye)
    {
        // With a bye, pairs that contain the last slot get false, and GenerateRound turns them
        // into the bye; without a bye, the last slot is the fixed slot of FideSwissTables.
        int idx2  = hasBye ? c - 1 : -1;
        int idxL  = c - 1;
        int other = c - 1;
        int half  = (other - 1) / 2;

        var swiss = FideSwissTables(c);
        var result = new List<(int, int, bool)>[swiss.Count];
        int round = 0;
        foreach (var sl in swiss)
        {
            var list = new List<(int, int, bool)>(sl.Count);
            foreach (var pr in sl)
            {
                var (a, b) = pr;
                bool odd;
                if (a == idx2 || b == idx2) { odd = false; }
                else if (a == idxL || b == idxL)
                {
                    // The fixed slot alternates colour: in even-indexed rounds its opponent is
                    // White, in odd-indexed rounds the fixed slot is.
                    bool even = round % 2 == 1;
                    odd = (a == idxL) ? even : !even;
                }
                else
                {
                    // For other pairs the top slot is White when the bottom lies 1..half steps
                    // ahead on a circle of size other; e.g. c = 4: (1, 2) and (2, 0) both have
                    // distance 1, so slots 1 and 2 get White.
                    int dist = ((b - a) % other + other) % other;
                    odd = dist >= 1 && dist <= half;
                }
                list.Add((a, b, odd));
            }
            result[round] = list;
            round++;
        }
        return result;
    }

    /// <summary>
    /// Circle method: the last slot is fixed and plays idx[0], the rest pair from both ends inward,
    /// and the list then rotates left by one each round. For c = 4 this gives (3,0)(1,2),
    /// (3,1)(2,0), (3,2)(0,1); c must be even, which oddSize ensures.
    /// </summary>
    private static List<List<(int a, int b)>> FideSwissTables(int c)
    {
        var idx    = Enumerable.Range(0, c - 1).ToList();
        int idxL   = c - 1;
        var swiss  = new List<List<(int, int)>>();
        for (int round = 0; round < c - 1; round++)
        {
            var row = new List<(int, int)>();
            row.Add((idxL, idx[0]));
            for (int j = 1; j <= c / 2 - 1; j++)
                row.Add((idx[j], idx[c - 1 - j]));
            swiss.Add(row);
            int first = idx[0];
            idx.RemoveAt(0);
            idx.Add(first);
        }
        return swiss;
    }
}
