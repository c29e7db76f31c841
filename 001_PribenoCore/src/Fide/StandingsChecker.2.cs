/*
 * Checks a TRF import's declared points and ranks against values computed here. Check recalculates
 * the players' tie-break data, turns the header's tie-break codes into an ordered list of
 * criteria, and fills Direct Encounter within each group of players on equal points. It then
 * compares declared points with the recalculated ones. If any player has a positive declared rank,
 * it ranks the players by a key vector and checks each declared rank. Every mismatch becomes a
 * StandingsIssue in the returned report, and an empty player list gives an empty report.
 */
using Pribeno.Core.Models;
using Pribeno.Core.Services;

namespace Pribeno.Core.Fide;

/// <summary>
/// Recomputes points and tie-breaks and compares the resulting ranking with the points and ranks recorded
/// in the file.
/// </summary>
public static class StandingsChecker
{
    /// <summary>
    /// Absolute margin under which two doubles count as equal, both for points and for each element
    /// of a ranking key.
    /// </summary>
    private const double Tolerance = 0.001;

    /// <summary>
    /// Writes DirectEncounterScore on the imported player objects and ranks them by the fields the
    /// recalculation leaves on them.
    /// </summary>
    public static StandingsReport Check(TrfImportResult import)
    {
        var report = new StandingsReport();
        var players = import.Players;
        if (players.Count == 0)
            return report;

        Tiebreakers.TiebreakerCalculator.Recalculate(players, import.Rounds, TiebreakUnplayedMode.Fide2024,
            import.Header.NumberOfRounds);

        // Tie-break criteria in the order given in the file — applied after the points.
        var ordered = new List<TiebreakerType>();
        var unknown = new List<string>();
        foreach (var descriptor in TieBreakDescriptor.ParseList(import.Header.TieBreaks, unknown))
        {
            // RS is skipped without a trace: it is neither applied nor reported as unsupported.
            if (descriptor.Acronym == "RS")
                continue;
            var mapped = TieBreakMapping.ToTiebreakerType(descriptor);
            if (mapped is null)
            {
                // Unmapped codes are reported in their raw uppercased form, while applied ones use
                // the normalized ToString form.
                report.UnsupportedTieBreaks.Add(descriptor.Raw);
                continue;
            }

            ordered.Add(mapped.Value);
            report.AppliedTieBreaks.Add(descriptor.ToString());
        }

        report.UnsupportedTieBreaks.AddRange(unknown);

        // Direct Encounter is computed within each group of players with the same points.
        if (ordered.Contains(TiebreakerType.DirectEncounter))
        {
            // Grouping uses exact double equality on Points, not Tolerance. When Direct Encounter
            // does not apply to a group, every member gets 0, so the criterion leaves that group
            // tied.
            foreach (var sameScore in players.GroupBy(p => p.Points))
            {
                var list = sameScore.Select(p => p.Id).ToList();
                var applicable = Tiebreakers.TiebreakerCalculator.IsDirectEncounterApplicable(list, import.Rounds);
                foreach (var p in sameScore)
                    p.DirectEncounterScore = applicable
                        ? Tiebreakers.TiebreakerCalculator.CalcDirectEncounter(p.Id, list, import.Rounds)
                        : 0;
            }
        }

        // Points as recorded in the file compared with the recalculated ones.
        foreach (var player in players)
        {
            // Players with no declared entry or no declared points are not checked.
            if (!import.DeclaredResults.TryGetValue(player.StartingRank, out var declared) ||
                declared.Points is not { } filePoints)
                continue;

            if (Math.Abs(filePoints - player.Points) > Tolerance)
                report.Issues.Add(new StandingsIssue(player.StartingRank, "Score",
                    $"Starting rank {player.StartingRank}: rank {filePoints:0.#} in the file vs {player.Points:0.#}"));
        }

        // The whole rank check is skipped unless at least one player has a declared rank above
        // zero.
        if (!players.Any(p => import.DeclaredResults.TryGetValue(p.StartingRank, out var d) && d.Rank is > 0))
            return report;

        // Each key is the points followed by every applied criterion in header order, so all
        // vectors have the same length, e.g. [5.5, 30.5, 2].
        var keys = players.ToDictionary(p => p.StartingRank,
            p => new[] { p.Points }.Concat(ordered.Select(t => TieBreakMapping.GetValue(p, t))).ToArray());
        var sorted = players.OrderByDescending(p => keys[p.StartingRank], new KeyVectorComparer()).ToList();

        // Competition ranking: players whose whole key is identical share a rank.
        var recalcRank = new Dictionary<int, int>();
        var rank = 1;
        for (int i = 0; i < sorted.Count; i++)
        {
            // Competition ranking: when a key differs from its predecessor, the rank jumps to
            // index + 1. Keys 6, 5.5, 5.5 and 5 give ranks 1, 2, 2, 4.
            if (i > 0 && KeyVectorComparer.CompareKeys(keys[sorted[i].StartingRank], keys[sorted[i - 1].StartingRank]) != 0)
                rank = i + 1;
            recalcRank[sorted[i].StartingRank] = rank;
        }

        // A declared rank must lie within the rank range of the player's tie group.
        foreach (var player in sorted)
        {
            if (!import.DeclaredResults.TryGetValue(player.StartingRank, out var declared) ||
                declared.Rank is not { } declaredRank || declaredRank <= 0)
                continue;

            // back is the first rank of the tie group and forward is the group's size. With three
            // players tied from rank 4, a declared 4, 5 or 6 passes.
            var back = recalcRank[player.StartingRank];
            var forward = sorted.Count(p =>
                KeyVectorComparer.CompareKeys(keys[p.StartingRank], keys[player.StartingRank]) == 0);

            if (declaredRank < back || declaredRank > back + forward - 1)
            {
                report.Issues.Add(new StandingsIssue(player.StartingRank, "Rank",
                    $"Starting rank {player.StartingRank}: {declaredRank} in the file vs {back}" +
                    (forward <= 1 ? "" : $" (range {back}–{back + forward - 1} recalculated)")));
            }
        }

        return report;
    }

    /// <summary>
    /// Compares key vectors element by element, treating elements within Tolerance as equal; only
    /// the shared prefix is compared.
    /// </summary>
    private sealed class KeyVectorComparer : IComparer<double[]>
    {
        int IComparer<double[]>.Compare(double[]? x, double[]? y) => CompareKeys(x!, y!);

        public static int CompareKeys(double[] x, double[] y)
        {
            for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                // The negated <= makes a NaN on either side count as a difference, which goes to
                // CompareTo, and CompareTo sorts NaN below every number.
                if (!(Math.Abs(x[i] - y[i]) <= Tolerance))
                    return x[i].CompareTo(y[i]);
            }

            return 0;
        }
    }
}
