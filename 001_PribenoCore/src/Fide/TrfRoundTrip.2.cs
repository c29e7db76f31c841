/*
 * Converts an imported tournament into the writable TRF model. Tiebreaks are first recalculated on
 * the imported player objects. The requested 212 codes then become calculator types, and each
 * player gets a score vector of points followed by those tiebreaks. Players are sorted by that
 * vector and equal vectors share a rank. Header fields are copied, and each player becomes a
 * TrfPlayer in start-number order with one round record per round number; ToTrfRound turns each
 * pairing into opponent start number, colour and result as seen from that player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Core.Tiebreakers;

namespace Pribeno.Core.Fide;

/// <summary>Converts an imported TRF tournament into the writable TRF model.</summary>
public static class TrfRoundTrip
{
    /// <summary>Builds a TRF model from an import (recalculates tiebreaks; ranks by
    /// points and tiebreaks). <paramref name="tieBreaks"/> yields a 212 line in that order.</summary>
    /// <param name="pairingController">Pairing software name to store on the model
    /// (null = none).</param>
    public static TrfTournament ToWriteModel(TrfImportResult import,
        IReadOnlyList<string>? tieBreaks = null,
        string? pairingController = null)
    {
        List<TournamentPlayer> players = import.Players;
        List<Round> rounds = import.Rounds;
        // Tiebreak values are recomputed on the shared player objects here, before the values are
        // read further down.
        TiebreakerCalculator.Recalculate(players, rounds, TiebreakUnplayedMode.Fide2024,
            totalRounds: import.Header.NumberOfRounds);

        List<TiebreakerType> tb = [];
        if (tieBreaks != null && tieBreaks.Count > 0)
        {
            foreach (TieBreakDescriptor d in TieBreakDescriptor.ParseList(tieBreaks))
            {
                // Slot 0 of every score vector already holds points, so keeping Points here would
                // count it twice.
                if (d.Acronym == TieBreakIds.Points) // Points is always emitted
                {
                    continue;
                }
                // Codes with no calculator type are dropped, so the ranking vector can be shorter
                // than the 212 line written later.
                TiebreakerType? type = TieBreakMapping.ToTiebreakerType(d);
                if (type.HasValue)
                {
                    tb.Add(type.Value);
                }
            }
        }

        // Direct encounter is computed within each group of players with exactly equal points; if
        // it does not apply to a group, every member gets 0.
        if (tb.Contains(TiebreakerType.DirectEncounter))
        {
            foreach (IGrouping<double, TournamentPlayer> mpg in players.GroupBy(p => p.Points))
            {
                List<int> mpIds = mpg.Select(p => p.Id).ToList();
                bool applicable = TiebreakerCalculator.IsDirectEncounterApplicable(mpIds, rounds);
                foreach (TournamentPlayer p in mpg)
                {
                    p.DirectEncounterScore = applicable
                        ? TiebreakerCalculator.CalcDirectEncounter(p.Id, mpIds, rounds)
                        : 0;
                }
            }
        }

        // Keyed by start number; vector layout is [points, tb[0], tb[1], …], for example [4.5, 27,
        // 31.5] for two tiebreaks.
        Dictionary<int, double[]> values = players.ToDictionary(
            p => p.StartingRank,
            p =>
            {
                double[] v = new double[1 + tb.Count];
                v[0] = p.Points;
                for (int i = 0; i < tb.Count; i++)
                {
                    v[i + 1] = TieBreakMapping.GetValue(p, tb[i]);
                }
                return v;
            });

        // OrderByDescending is a stable sort, so players whose vectors compare equal keep their
        // import order.
        List<TournamentPlayer> ranked = players
            .OrderByDescending(p => values[p.StartingRank], TieVectorComparer.Instance)
            .ToList();
        Dictionary<int, int> rankBySno = new();
        int rank = 1;
        // Standard competition ranking: vectors [5], [4.5], [4.5], [3] give ranks 1, 2, 2, 4. A
        // rank only changes when a vector differs from the one directly before it.
        for (int i = 0; i < ranked.Count; i++)
        {
            if (i > 0 && TieVectorComparer.Instance.Compare(
                values[ranked[i].StartingRank], values[ranked[i - 1].StartingRank]) != 0)
            {
                rank = i + 1;
            }
            rankBySno[ranked[i].StartingRank] = rank;
        }

        TrfTournament t = new()
        {
            Name = import.Header.Name ?? "",
            City = import.Header.City,
            Federation = import.Header.Federation ?? "",
            StartDate = import.Header.StartDate,
            EndDate = import.Header.EndDate,
            NumberOfPlayers = players.Count,
            RatedPlayers = players.Count(p => (p.RatingAtStart ?? 0) > 0),
            TotalRounds = import.Header.NumberOfRounds,
            FirstRoundColorOfRankOne = import.Header.FirstRoundColor == FirstRoundColorRule.Black ? 'b' : 'w',
            PairingController = pairingController
        };

        if (tieBreaks != null && tieBreaks.Count > 0)
        {
            t.TieBreaks212.AddRange(tieBreaks);
            // Points is put first in the 212 line so it matches the vector used for ranking; the
            // check ignores case, and a Points later in the list is moved to the head.
            if (!t.TieBreaks212[0].Equals(TieBreakIds.Points, StringComparison.OrdinalIgnoreCase))
            {
                t.TieBreaks212.RemoveAll(tb => tb.Equals(TieBreakIds.Points, StringComparison.OrdinalIgnoreCase));
                t.TieBreaks212.Insert(0, TieBreakIds.Points);
            }
        }

        // Uses the highest round number rather than the number of rounds, so the padding below
        // also covers gaps in numbering.
        int maxRound = rounds.Count == 0 ? 0 : rounds.Max(r => r.RoundNumber);
        Dictionary<int, int> startNoById = players.ToDictionary(p => p.Id, p => p.StartingRank);
        foreach (TournamentPlayer p in players.OrderBy(p => p.StartingRank))
        {
            TrfPlayer tp = new()
            {
                StartNo = p.StartingRank,
                Title = p.Player.Title ?? "",
                Name = string.IsNullOrEmpty(p.Player.FirstName)
                    ? p.Player.LastName
                    : p.Player.LastName + ", " + p.Player.FirstName,
                Rating = p.RatingAtStart ?? 0,
                FideId = p.Player.FideId ?? "",
                BirthDate = p.Player.BirthYear is { } y ? $"{y}/01/01" : "",
                Points = p.Points,
                Rank = rankBySno[p.StartingRank]
            };

            // Pairings are searched by internal Id; opponent ids are written out as start numbers.
            foreach (Round r in rounds.OrderBy(r => r.RoundNumber))
            {
                // Pads rounds whose number has no Round object. With rounds 1 and 3 present, one Z
                // record is added before round 3 so it lands in the third slot.
                while (tp.Rounds.Count < r.RoundNumber - 1)
                {
                    tp.Rounds.Add(new TrfRound(0, '-', 'Z'));
                }
                // Only the first pairing containing the player is used; if there is none, the
                // round is written as unplayed (Z).
                Pairing? pr = r.Pairings.FirstOrDefault(x =>
                    x.WhitePlayerId == p.Id || x.BlackPlayerId == p.Id);
                tp.Rounds.Add(ToTrfRound(pr, p.Id, startNoById));
            }

            // Players who joined later carry unplayed-round markers (Z) up to the
            // last materialized round, so round-to-column numbering stays exact.
            while (tp.Rounds.Count < maxRound)
            {
                tp.Rounds.Add(new TrfRound(0, '-', 'Z'));
            }

            t.Players.Add(tp);
        }

        return t;
    }

    private static TrfRound ToTrfRound(Pairing? pr, int playerId, Dictionary<int, int> startNoById)
    {
        if (pr == null)
        {
            return new TrfRound(0, '-', 'Z');
        }

        if (pr.IsBye)
        {
            // A half-point bye is written as H; every other bye result becomes U.
            char bye = pr.Result == GameResult.HalfPointBye ? 'H' : 'U';
            return new TrfRound(0, '-', bye);
        }

        bool asWhite = pr.WhitePlayerId == playerId;
        // A missing or unknown opponent id becomes 0, the same value used for a bye.
        int oppSno = startNoById.GetValueOrDefault(asWhite ? pr.BlackPlayerId ?? 0 : pr.WhitePlayerId ?? 0);
        char color = asWhite ? 'w' : 'b';

        // Results are written from this player's side, so a white win is '1' for White and '0' for
        // Black. Any result not listed is written as a draw.
        char result = pr.Result switch
        {
            GameResult.WhiteWins => asWhite ? '1' : '0',
            GameResult.BlackWins => asWhite ? '0' : '1',
            GameResult.Draw => '=',
            GameResult.WhiteWinsForfeit => asWhite ? '+' : '-',
            GameResult.BlackWinsForfeit => asWhite ? '-' : '+',
            GameResult.BothLoseForfeit => '-',
            _ => '='
        };

        return new TrfRound(oppSno, color, result);
    }

    /// <summary>Compares score vectors element by element; differences within a small
    /// tolerance count as equal.</summary>
    private sealed class TieVectorComparer : IComparer<double[]>
    {
        /// <summary>
        /// Vector entries that differ by at most 0.001 count as equal, which absorbs floating-point
        /// noise in fractional tiebreaks.
        /// </summary>
        private const double Tolerance = 0.001;

        public static readonly TieVectorComparer Instance = new();

        public int Compare(double[]? x, double[]? y)
        {
            // Only the common length is compared, so a shorter vector that matches as far as it
            // goes counts as equal; all vectors built above have the same length.
            int n = Math.Min(x!.Length, y!.Length);
            for (int i = 0; i < n; i++)
            {
                // The negated test also treats a NaN difference as unequal and falls through to
                // CompareTo.
                if (!(Math.Abs(x[i] - y[i]) <= Tolerance))
                {
                    return x[i].CompareTo(y[i]);
                }
            }

            return 0;
        }
    }
}
