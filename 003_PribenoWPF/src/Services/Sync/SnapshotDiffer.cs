/*
 * Compares an earlier and a later snapshot of a tournament and returns the updates needed to bring
 * a peer from the first to the second. The tournament record and the standings are compared as
 * whole values. Players, pairings, teams and team matches are matched by key, and each added or
 * altered entry becomes one change. Rounds absent from the earlier snapshot are gathered into
 * publish payloads instead. Entries found only in the earlier snapshot produce nothing.
 */
using Pribeno.Sync.Protocol;

namespace Pribeno.WPF.Services.Sync;

/// <summary>
/// Computes the change set between two snapshots of the same tournament. Pairings are matched
/// by their ids.
/// </summary>
internal static class SnapshotDiffer
{
    internal sealed record DiffResult(List<SyncChange> Changes, List<PairingPublishedPayload> NewRounds)
    {
        /// <summary>
        /// IsEmpty is true only when both lists are empty, meaning there is nothing to send.
        /// </summary>
        public bool IsEmpty => Changes.Count == 0 && NewRounds.Count == 0;
    }

    /// <summary>
    /// Two values count as equal when their encoded strings match, so every field the encoder
    /// writes takes part in the comparison. The first and third arguments are fixed, so only the
    /// value varies.
    /// </summary>
    private static string Canon<T>(T value) => SyncWire.Encode("x", value, null);

    public static DiffResult Diff(TournamentSnapshotDto before, TournamentSnapshotDto after)
    {
        var changes = new List<SyncChange>();
        var newRounds = new List<PairingPublishedPayload>();

        if (Canon(before.Tournament) != Canon(after.Tournament))
            changes.Add(SyncChange.ForTournament(after.Tournament));

        // ToDictionary throws if a snapshot repeats a key (here a TpId), and the same holds for
        // the round numbers and ids keyed below.
        var beforePlayers = before.Players.ToDictionary(p => p.TpId);
        foreach (var p in after.Players)
            if (!beforePlayers.TryGetValue(p.TpId, out var prev) || Canon(prev) != Canon(p))
                changes.Add(SyncChange.ForPlayer(p));

        var beforeRounds = before.Rounds.ToDictionary(r => r.RoundNumber);
        foreach (var r in after.Rounds)
        {
            if (!beforeRounds.TryGetValue(r.RoundNumber, out var prevRound))
            {
                // A round missing from the earlier snapshot is published whole with its pairings
                // and no team matches. Its pairings are not also sent as separate changes.
                newRounds.Add(new PairingPublishedPayload(r.RoundNumber, r.Pairings, null));
                continue;
            }
            var beforePairings = prevRound.Pairings.ToDictionary(p => p.Id);
            foreach (var pr in r.Pairings)
                if (!beforePairings.TryGetValue(pr.Id, out var prev) || Canon(prev) != Canon(pr))
                    changes.Add(SyncChange.ForPairing(pr, r.RoundNumber));
        }

        if (Canon(before.Standings) != Canon(after.Standings))
            changes.Add(SyncChange.ForStandings(after.Standings));

        // Teams (snapshots may omit them).
        var beforeTeams = (before.Teams ?? new()).ToDictionary(t => t.Id);
        foreach (var t in after.Teams ?? new())
            if (!beforeTeams.TryGetValue(t.Id, out var prev) || Canon(prev) != Canon(t))
                changes.Add(SyncChange.ForTeam(t));

        // Team matches: modified ones and new ones in an already-known round go as changes;
        // matches of a brand-new round are carried in PairingPublished.
        var beforeMatches = (before.TeamMatches ?? new()).ToDictionary(m => m.Id);
        // Whether a round is new for team matches is judged from the earlier snapshot's team
        // matches, not from its Rounds list.
        var beforeRoundNumbers = new HashSet<int>((before.TeamMatches ?? new()).Select(m => m.RoundNumber));
        var newRoundMatches = new Dictionary<int, List<TeamMatchDto>>();
        foreach (var m in after.TeamMatches ?? new())
        {
            if (!beforeMatches.TryGetValue(m.Id, out var prev))
            {
                // Example: if earlier matches cover rounds 1 and 2, an unseen match in round 3 is
                // grouped under 3, while an unseen match in round 2 becomes a change.
                if (!beforeRoundNumbers.Contains(m.RoundNumber))
                { if (!newRoundMatches.TryGetValue(m.RoundNumber, out var l)) newRoundMatches[m.RoundNumber] = l = new(); l.Add(m); }
                else changes.Add(SyncChange.ForTeamMatch(m));
            }
            else if (Canon(prev) != Canon(m)) changes.Add(SyncChange.ForTeamMatch(m));
        }
        // Grouped rounds are appended in ascending round number, after any rounds added from
        // pairings, and each carries matches only.
        foreach (var (round, matches) in newRoundMatches.OrderBy(kv => kv.Key))
            newRounds.Add(new PairingPublishedPayload(round, null, matches));

        return new DiffResult(changes, newRounds);
    }
}
