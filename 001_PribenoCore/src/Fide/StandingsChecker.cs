/*
 * Recomputes every player's tie-break values from a TRF import and checks the file's declared
 * points and places against them. Check first runs TiebreakerCalculator on the players and rounds.
 * It then turns the header's tie-break codes into TiebreakerType values through TieBreakDescriptor
 * and TieBreakMapping, and fills direct-encounter scores for each points group. Declared points
 * are compared with the recalculated points. Declared places are compared with ranks built from a
 * sort key of points followed by the mapped tie-break values. Issues and applied and unsupported
 * codes go into the returned StandingsReport, and the players' tie-break fields are changed along
 * the way.
 */
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Core.Tiebreakers;

namespace Pribeno.Core.Fide;

/// <summary>
/// Vergleicht die in einer TRF-Datei gemeldeten Punkte und Plätze mit den neu berechneten Werten.
/// </summary>
public static class StandingsChecker
{
    /// <summary>
    /// Compares sort keys position by position; values within 0.001 of each other count as equal,
    /// and the first position that differs by more decides via double.CompareTo. Only the common
    /// prefix is compared, but every key here has the same length from BuildSortKey.
    /// </summary>
    private sealed class SortKeyComparer : IComparer<double[]>
    {
        public int Compare(double[] c, double[] d)
        {
            return SortKeyComparer.CompareKeys(c, d);
        }

        public static int CompareKeys(double[] c, double[] d)
        {
            for (int e = 0; e < Math.Min(c.Length, d.Length); e++)
            {
                // Example: 3.5 against 3.5004 counts as equal and the loop moves on, while 3.5
                // against 3.0 returns 1.
                if (!(Math.Abs(c[e] - d[e]) <= 0.001))
                {
                    return c[e].CompareTo(d[e]);
                }
            }

            return 0;
        }
    }

    /// <summary>
    /// Toleranz für den Vergleich von Punktwerten.
    /// </summary>
    private const double TotalError = 0.001;

    /// <summary>
    /// Prüft eine Rangliste aus einer TRF-Datei.
    /// </summary>
    public static StandingsReport Check(TrfImportResult import)
    {
        StandingsReport standingsReport = new StandingsReport();
        List<TournamentPlayer> players = import.Players;
        // With no players the report is returned empty and nothing is recalculated.
        if (players.Count == 0)
        {
            return standingsReport;
        }

        // Recalculates tie-breaks with FIDE 2024 handling of unplayed games; all later steps read
        // player values after this call.
        TiebreakerCalculator.Recalculate(players, import.Rounds, TiebreakUnplayedMode.Fide2024, import.Header.NumberOfRounds);
        List<TiebreakerType> types = new List<TiebreakerType>();
        List<string> unparsed = new List<string>();
        foreach (TieBreakDescriptor descriptor in TieBreakDescriptor.ParseList(import.Header.TieBreaks, unparsed))
        {
            TiebreakerType? tiebreakerType = TieBreakMapping.ToTiebreakerType(descriptor);
            if (tiebreakerType.HasValue)
            {
                types.Add(tiebreakerType.Value);
                // Mapped types keep the file's order, which becomes the order of the sort key; the
                // report gets the normalised ToString text, while unmapped codes report their raw
                // text.
                standingsReport.AppliedTieBreaks.Add(descriptor.ToString());
            }
            else
            {
                standingsReport.UnsupportedTieBreaks.Add(descriptor.Raw);
            }
        }

        // Parts the parser could not read, such as unknown options or team scores, are reported as
        // unsupported too.
        standingsReport.UnsupportedTieBreaks.AddRange(unparsed);
        bool directEncounter = types.Contains(TiebreakerType.DirectEncounter);
        bool directEncounterForfeits = types.Contains(TiebreakerType.DirectEncounterForfeitsIncluded);
        if (directEncounter || directEncounterForfeits)
        {
            // Grouping uses exact double equality on points, so the direct encounter only involves
            // players with identical totals; if it is not applicable to a group, every member gets
            // 0.
            foreach (IGrouping<double, TournamentPlayer> group in players.GroupBy(p => p.Points))
            {
                List<int> ids = group.Select(p => p.Id).ToList();
                bool applicable = directEncounter && TiebreakerCalculator.IsDirectEncounterApplicable(ids, import.Rounds, false);
                bool applicableForfeits = directEncounterForfeits && TiebreakerCalculator.IsDirectEncounterApplicable(ids, import.Rounds, true);
                foreach (TournamentPlayer player in group)
                {
                    player.DirectEncounterScore = applicable ? TiebreakerCalculator.CalcDirectEncounter(player.Id, ids, import.Rounds, false) : 0.0;
                    player.DirectEncounterForfeitsScore = applicableForfeits ? TiebreakerCalculator.CalcDirectEncounter(player.Id, ids, import.Rounds, true) : 0.0;
                }
            }
        }

        foreach (TournamentPlayer player in players)
        {
            // Players without a declared result in the file are not checked.
            if (!import.DeclaredResults.TryGetValue(player.StartingRank, out TrfDeclaredResult declared))
            {
                continue;
            }

            double? points = declared.Points;
            // Example: a declared 4.5 against a computed 4.0 differs by 0.5 and is reported; a
            // missing declared value is skipped.
            if (points.HasValue && Math.Abs(points.Value - player.Points) > TotalError)
            {
                string message = CheckedText.Participant + player.StartingRank
                    + CheckedText.ResultAccounts + points.Value.ToString(CheckedText.PointsFormat)
                    + CheckedText.Computed + player.Points.ToString(CheckedText.PointsFormat);
                standingsReport.Issues.Add(new StandingsIssue(player.StartingRank, CheckedText.Schema, message));
            }
        }

        // Ohne gemeldete Plätze gibt es nichts zu vergleichen.
        if (!players.Any(p => import.DeclaredResults.TryGetValue(p.StartingRank, out TrfDeclaredResult r) && r.Rank > 0))
        {
            return standingsReport;
        }

        // Each key is points followed by one value per mapped tie-break, e.g. [5, 12.5, 3] for two
        // tie-breaks.
        Dictionary<int, double[]> sortKeys = players.ToDictionary(p => p.StartingRank, p => BuildSortKey(p, types));
        List<TournamentPlayer> ordered = players.OrderByDescending(p => sortKeys[p.StartingRank], new SortKeyComparer()).ToList();
        Dictionary<int, int> computedRanks = new Dictionary<int, int>();
        // Assigns competition ranks: the rank jumps to index + 1 only when a key differs from the
        // previous one, so keys with points 5, 5, 4 get ranks 1, 1, 3.
        int rank = 1;
        for (int index = 0; index < ordered.Count; index++)
        {
            if (index > 0 && SortKeyComparer.CompareKeys(sortKeys[ordered[index].StartingRank], sortKeys[ordered[index - 1].StartingRank]) != 0)
            {
                rank = index + 1;
            }

            computedRanks[ordered[index].StartingRank] = rank;
        }

        foreach (TournamentPlayer player in ordered)
        {
            if (!import.DeclaredResults.TryGetValue(player.StartingRank, out TrfDeclaredResult declared))
            {
                continue;
            }

            int? declaredRank = declared.Rank;
            if (!declaredRank.HasValue || declaredRank.Value <= 0)
            {
                continue;
            }

            int computedRank = computedRanks[player.StartingRank];
            // Counts players whose key equals this one, the player included, which is the size of
            // the tie.
            int tied = ordered.Count(p => SortKeyComparer.CompareKeys(sortKeys[p.StartingRank], sortKeys[player.StartingRank]) == 0);
            // A declared place anywhere within the shared range is accepted; e.g. computed 1 with
            // tied 2 accepts 1 or 2 but reports 3, and the range text is appended when more than
            // one player is tied.
            if (declaredRank.Value < computedRank || declaredRank.Value > computedRank + tied - 1)
            {
                string message = CheckedText.Participant + player.StartingRank
                    + CheckedText.ClosedPlace + declaredRank.Value
                    + CheckedText.Computed + computedRank;
                string range = (tied <= 1) ? CheckedText.Item : (CheckedText.SharedPlaces + computedRank + CheckedText.RangeTo + (computedRank + tied - 1) + CheckedText.RangeEnd);
                standingsReport.Issues.Add(new StandingsIssue(player.StartingRank, CheckedText.Place, message + range));
            }
        }

        return standingsReport;
    }

    /// <summary>
    /// Builds the sort key: points at index 0, then the tie-break values in the order of types.
    /// </summary>
    private static double[] BuildSortKey(TournamentPlayer player, List<TiebreakerType> types)
    {
        double[] key = new double[1 + types.Count];
        key[0] = player.Points;
        for (int index = 0; index < types.Count; index++)
        {
            key[index + 1] = TieBreakMapping.GetValue(player, types[index]);
        }

        return key;
    }
}
