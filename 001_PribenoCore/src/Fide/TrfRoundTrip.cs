/*
 * Converts an imported tournament into a TrfTournament write model. It first recalculates
 * tie-breaks on the imported players and turns the requested acronyms into tie-break types. If
 * direct encounter is requested, it resets those scores within each equal-points group. It then
 * ranks players by a vector of points plus the requested tie values, and ties share a place.
 * Finally it emits one player line per starting rank, with one round entry per round and padding
 * up to the highest round number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Core.Tiebreakers;

namespace Pribeno.Core.Fide;

/// <summary>
/// Projects the domain model (<see cref="TournamentPlayer"/> / <see cref="Round"/>) into the
/// <see cref="TrfTournament"/> write model, mapping tie-break acronyms to the domain
/// <see cref="TiebreakerType"/> enum via <see cref="TieBreakMapping"/>.
/// </summary>
public static class TrfRoundTrip
{
    /// <summary>
    /// Builds the write model. <paramref name="tieBreaks"/> is the tie-break acronym list.
    /// Recalculates the tie breaks first, so the freshly computed values are used for the ranking.
    /// </summary>
    public static TrfTournament ToWriteModel(TrfImportResult import, IReadOnlyList<string>? tieBreaks = null, string? pairingController = null)
    {
        List<TournamentPlayer> players = import.Players;
        List<Round> rounds = import.Rounds;

        // Runs before the vectors are built so the ranking reads freshly computed values; the
        // header's declared round count is passed, not rounds.Count.
        TiebreakerCalculator.Recalculate(players, rounds, TiebreakUnplayedMode.Fide2024, import.Header.NumberOfRounds);

        // Tie-break types in the order the list declares them.
        var requestedTypes = new List<TiebreakerType>();
        if (tieBreaks is { Count: > 0 })
        {
            foreach (TieBreakDescriptor descriptor in TieBreakDescriptor.ParseList(tieBreaks))
            {
                // The ZZZ entry adds nothing to the ranking vector; it is only written back at the
                // head of the exported acronym list further down.
                if (descriptor.Acronym == ZZZ.Acronym)
                {
                    continue;
                }
                TiebreakerType? type = TieBreakMapping.ToTiebreakerType(descriptor);
                // Acronyms with no mapped type are left out of the ranking, but they still reach
                // TieBreaks212, which copies the raw input list.
                if (type is TiebreakerType t)
                {
                    requestedTypes.Add(t);
                }
            }
        }

        // Recalculate Direct Encounter per score group only if requested.
        bool wantsDE = requestedTypes.Contains(TiebreakerType.DirectEncounter);
        bool wantsDEF = requestedTypes.Contains(TiebreakerType.DirectEncounterForfeitsIncluded);
        if (wantsDE || wantsDEF)
        {
            // Groups on exact Points equality; each group's IDs form the tie set for the encounter
            // calculation, and a group where it is not applicable gets 0 for every member.
            foreach (IGrouping<double, TournamentPlayer> group in players.GroupBy(p => p.Points))
            {
                var tiePlayerIds = group.Select(p => p.Id).ToList();
                bool deApplicable = wantsDE && TiebreakerCalculator.IsDirectEncounterApplicable(tiePlayerIds, rounds, ignoreForfeits: false);
                bool defApplicable = wantsDEF && TiebreakerCalculator.IsDirectEncounterApplicable(tiePlayerIds, rounds, ignoreForfeits: true);
                foreach (TournamentPlayer p in group)
                {
                    p.DirectEncounterScore = deApplicable ? TiebreakerCalculator.CalcDirectEncounter(p.Id, tiePlayerIds, rounds, ignoreForfeits: false) : 0;
                    p.DirectEncounterForfeitsScore = defApplicable ? TiebreakerCalculator.CalcDirectEncounter(p.Id, tiePlayerIds, rounds, ignoreForfeits: true) : 0;
                }
            }
        }

        // Full tie-break vector per player: Points + requested tie values.
        Dictionary<int, double[]> vectors = players.ToDictionary(
            p => p.StartingRank,
            p =>
            {
                // Slot 0 holds points and slot i+1 the i-th requested type, so two requested types
                // give length 3; the dictionary is keyed by StartingRank, so duplicate starting
                // ranks make ToDictionary throw.
                double[] v = new double[1 + requestedTypes.Count];
                v[0] = p.Points;
                for (int i = 0; i < requestedTypes.Count; i++)
                {
                    v[i + 1] = TieBreakMapping.GetValue(p, requestedTypes[i]);
                }
                return v;
            });

        // The vector descending lexicographically (incl. the Direct-Encounter entries set above).
        List<TournamentPlayer> sorted = players
            .OrderByDescending(p => vectors[p.StartingRank], VectorComparer.Instance)
            .ToList();

        // Ties get the same rank (competition ranking).
        var preliminary = new Dictionary<int, int>(); // starting rank -> place
        // Only adjacent sorted entries are compared: vectors equal at sorted indexes 1 and 2 give
        // places 1, 2, 2, 4.
        int place = 1;
        for (int i = 0; i < sorted.Count; i++)
        {
            if (i > 0 && VectorComparer.Instance.Compare(vectors[sorted[i].StartingRank], vectors[sorted[i - 1].StartingRank]) != 0)
            {
                place = i + 1;
            }
            preliminary[sorted[i].StartingRank] = place;
        }

        // A missing name or federation falls back to "Turnier" or "GER"; a null starting rating
        // counts as unrated.
        var tournament = new TrfTournament
        {
            Name = import.Header.Name ?? "Turnier",
            City = import.Header.City,
            Federation = import.Header.Federation ?? "GER",
            StartDate = import.Header.StartDate,
            EndDate = import.Header.EndDate,
            NumberOfPlayers = players.Count,
            RatedPlayers = players.Count(p => p.RatingAtStart.GetValueOrDefault() > 0),
            TotalRounds = import.Header.NumberOfRounds,
            FirstRoundColorOfRankOne = import.Header.FirstRoundColor == FirstRoundColorRule.Black ? 'b' : 'w',
            PairingController = pairingController,
        };

        if (tieBreaks is { Count: > 0 })
        {
            tournament.TieBreaks212.AddRange(tieBreaks);
            // Keep the ZZZ acronym at the head of the list.
            if (!tournament.TieBreaks212[0].Equals(ZZZ.Acronym, StringComparison.OrdinalIgnoreCase))
            {
                // The check is case-insensitive; a ZZZ later in the input is moved to the head.
                tournament.TieBreaks212.RemoveAll(tb => tb.Equals(ZZZ.Acronym, StringComparison.OrdinalIgnoreCase));
                tournament.TieBreaks212.Insert(0, ZZZ.Acronym);
            }
        }

        // This is the highest round number, not the number of rounds; with rounds 1, 2 and 4 each
        // line gets a padded entry for round 3 between the entries for rounds 2 and 4.
        int roundCount = rounds.Count == 0 ? 0 : rounds.Max(r => r.RoundNumber);
        var startNoById = players.ToDictionary(p => p.Id, p => p.StartingRank);

        foreach (TournamentPlayer player in players.OrderBy(p => p.StartingRank))
        {
            // Without a first name, the name is the last name alone; a birth year becomes
            // year/01/01, and the place comes from the preliminary ranking.
            var line = new TrfPlayer
            {
                StartNo = player.StartingRank,
                Title = player.Player.Title ?? "",
                Name = string.IsNullOrEmpty(player.Player.FirstName)
                    ? player.Player.LastName
                    : player.Player.LastName + ", " + player.Player.FirstName,
                Rating = player.RatingAtStart ?? 0,
                FideId = player.Player.FideId ?? "",
                BirthDate = player.Player.BirthYear is int by ? $"{by}/01/01" : "",
                Points = player.Points,
                Rank = preliminary[player.StartingRank],
            };

            foreach (Round round in rounds.OrderBy(r => r.RoundNumber))
            {
                while (line.Rounds.Count < round.RoundNumber - 1)
                {
                    line.Rounds.Add(new TrfRound(0, '-', 'Z'));
                }
                // Uses the first pairing that contains the player; if there is none, ToTrfRound
                // yields an unplayed 'Z' entry.
                Pairing? pairing = round.Pairings.FirstOrDefault(pa => pa.WhitePlayerId == player.Id || pa.BlackPlayerId == player.Id);
                line.Rounds.Add(ToTrfRound(pairing, player.Id, startNoById));
            }

            // Pad missing rounds with unplayed entries so every line has a consistent width.
            while (line.Rounds.Count < roundCount)
            {
                line.Rounds.Add(new TrfRound(0, '-', 'Z'));
            }

            tournament.Players.Add(line);
        }

        return tournament;
    }

    private static TrfRound ToTrfRound(Pairing? pairing, int playerId, Dictionary<int, int> startNoById)
    {
        if (pairing is null)
        {
            // Opponent 0 with colour '-' marks an entry without a game.
            return new TrfRound(0, '-', 'Z');
        }

        if (pairing.IsBye)
        {
            // A half-point bye maps to 'H'; every other bye result maps to 'U'.
            return new TrfRound(0, '-', pairing.Result == GameResult.HalfPointBye ? 'H' : 'U');
        }

        bool playerIsWhite = pairing.WhitePlayerId == playerId;
        // The opponent's ID is written as its start number; a missing or unknown ID becomes 0.
        int opp = startNoById.GetValueOrDefault(playerIsWhite ? (pairing.BlackPlayerId ?? 0) : (pairing.WhitePlayerId ?? 0));
        char color = playerIsWhite ? 'w' : 'b';

        // Results are read from this player's side, so a white win is '1' for White and '0' for
        // Black; both-lose forfeits give '-' to each player, and unlisted results give '='.
        char result = pairing.Result switch
        {
            GameResult.WhiteWins => playerIsWhite ? '1' : '0',
            GameResult.BlackWins => playerIsWhite ? '0' : '1',
            GameResult.Draw => '=',
            GameResult.WhiteWinsForfeit => playerIsWhite ? '+' : '-',
            GameResult.BlackWinsForfeit => playerIsWhite ? '-' : '+',
            GameResult.BothLoseForfeit => '-',
            _ => '=',
        };

        return new TrfRound(opp, color, result);
    }

    /// <summary>
    /// Lexicographic comparison for tie-break vectors with a small epsilon so that floating-
    /// point noise does not break ties that should compare equal.
    /// </summary>
    private sealed class VectorComparer : IComparer<double[]>
    {
        /// <summary>
        /// Values within 0.001 count as equal, so 2.0004 and 2.0 tie and the next slot decides.
        /// </summary>
        private const double Epsilon = 0.001;
        public static readonly VectorComparer Instance = new();

        public int Compare(double[]? a, double[]? b)
        {
            // Only the shared length is compared; every vector built above has the same length,
            // and a NaN difference falls through to CompareTo.
            for (int i = 0; i < Math.Min(a!.Length, b!.Length); i++)
            {
                if (!(Math.Abs(a[i] - b[i]) <= Epsilon))
                {
                    return a[i].CompareTo(b[i]);
                }
            }
            return 0;
        }
    }
}
