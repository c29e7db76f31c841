/*
 * Keeps a participant-side copy of tournament state. A snapshot installs every list and sets the
 * sequence number; numbered updates and pairing publications are then applied only in strict
 * sequence order. Mutations, CurrentRound and PlayerByTpId share one lock, and Changed is raised
 * after that lock is released. Reset clears HasSnapshot, so after it every numbered event is
 * refused until the next snapshot arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pribeno.Sync.Protocol;

namespace Pribeno.Sync.Client;

/// <summary>
/// Lokale Replik des Turnierstands beim Teilnehmer.
/// </summary>
public sealed class ClientReplica
{
    private readonly object _lock = new();

    public TournamentDto? Tournament { get; private set; }
    public List<PlayerDto> Players { get; private set; } = new();
    public List<RoundDto> Rounds { get; private set; } = new();
    public List<StandingDto> Standings { get; private set; } = new();
    public List<TeamDto> Teams { get; private set; } = new();
    public List<TeamMatchDto> TeamMatches { get; private set; } = new();

    public bool HasSnapshot { get; private set; }
    public long LastSeq { get; private set; }

    public event EventHandler? Changed;
    public event EventHandler? GapDetected;

    /// <summary>Vor jeder (Neu-)Verbindung: verhindert Lücken-Fehlalarme über Reconnects hinweg.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            HasSnapshot = false;
            LastSeq = 0;
        }
    }

    public void ApplySnapshot(TournamentSnapshotDto snapshot, long seq)
    {
        lock (_lock)
        {
            Tournament = snapshot.Tournament;
            Players = snapshot.Players.ToList();
            // Each round gets its own copied pairings list, because pairing_changed later
            // overwrites entries in place and would otherwise write into the snapshot's
            // collections.
            Rounds = snapshot.Rounds.Select(r => new RoundDto(r.RoundNumber, r.Pairings.ToList())).ToList();
            Standings = snapshot.Standings.ToList();
            // Teams and team matches may be null in the snapshot; an empty list keeps later
            // RemoveAll and Add calls valid.
            Teams = snapshot.Teams?.ToList() ?? new List<TeamDto>();
            TeamMatches = snapshot.TeamMatches?.ToList() ?? new List<TeamMatchDto>();
            HasSnapshot = true;
            LastSeq = seq;
        }

        // Handlers run outside the lock, so they can read the replica through the locked
        // accessors.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool ApplyUpdate(StateUpdatePayload update, long seq)
    {
        lock (_lock)
        {
            // A rejected sequence number returns false with no change applied and LastSeq
            // untouched.
            if (!AcceptSeq(seq))
                return false;
            foreach (var change in update.Changes)
                ApplyChange(change);
            // LastSeq advances once per update, only after all of its changes are applied.
            LastSeq = seq;
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Auslosungs-Event: Paarungen und Mannschaftskämpfe der Runde lokal ersetzen und die
    /// Runde zur laufenden machen.
    /// </summary>
    public bool ApplyPairingPublished(PairingPublishedPayload payload, long seq)
    {
        lock (_lock)
        {
            if (!AcceptSeq(seq))
                return false;
            if (payload.Pairings is not null)
            {
                // A publication replaces the whole round. For example, round 3 arriving while
                // rounds 1 to 4 exist drops the old round 3, appends the new one and re-sorts to
                // keep ascending order.
                Rounds.RemoveAll(r => r.RoundNumber == payload.RoundNumber);
                Rounds.Add(new RoundDto(payload.RoundNumber, payload.Pairings.ToList()));
                Rounds.Sort((a, b) => a.RoundNumber.CompareTo(b.RoundNumber));
            }
            if (payload.TeamMatches is not null)
            {
                // Only that round's team matches are swapped, and the list is not re-sorted.
                TeamMatches.RemoveAll(m => m.RoundNumber == payload.RoundNumber);
                TeamMatches.AddRange(payload.TeamMatches);
            }
            // CurrentRound only moves forward: publishing round 2 while it is 4 leaves it at 4.
            if (Tournament is not null && payload.RoundNumber > Tournament.CurrentRound)
                Tournament = Tournament with { CurrentRound = payload.RoundNumber };
            LastSeq = seq;
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// With LastSeq 7, seq 8 is accepted, seq 7 or lower is silently dropped as already seen, and
    /// seq 10 raises GapDetected and is dropped. GapDetected fires while the caller still holds the
    /// lock.
    /// </summary>
    private bool AcceptSeq(long seq)
    {
        // Without a snapshot, numbered events are dropped without signalling a gap.
        if (!HasSnapshot)
        {
            return false;
        }

        if (seq <= LastSeq)
        {
            return false;
        }

        if (seq > LastSeq + 1)
        {
            GapDetected?.Invoke(this, EventArgs.Empty);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Unknown kinds and changes whose payload field is null are ignored.
    /// </summary>
    private void ApplyChange(SyncChange change)
    {
        switch (change.Kind)
        {
            case "tournament_changed":
                if (change.Tournament is not null)
                    Tournament = change.Tournament;
                break;
            case "player_changed":
                if (change.Player is not null)
                {
                    // Upsert by TpId, then re-sort by StartingRank so list order stays stable.
                    Players.RemoveAll(p => p.TpId == change.Player.TpId);
                    Players.Add(change.Player);
                    Players.Sort((a, b) => a.StartingRank.CompareTo(b.StartingRank));
                }
                break;
            case "pairing_changed":
                if (change.Pairing is not null)
                {
                    // Runde per Feld, sonst über die Paarungs-Id.
                    var round = Rounds.FirstOrDefault(r =>
                        change.RoundNumber is int n ? r.RoundNumber == n : r.Pairings.Any(p => p.Id == change.Pairing.Id));
                    // If no round matches, the change is discarded rather than creating a round. A
                    // known pairing Id is replaced in place; otherwise the pairing is appended.
                    if (round is not null)
                    {
                        var idx = round.Pairings.FindIndex(p => p.Id == change.Pairing.Id);
                        if (idx >= 0)
                            round.Pairings[idx] = change.Pairing;
                        else
                            round.Pairings.Add(change.Pairing);
                    }
                }
                break;
            case "standings_changed":
                // Standings arrive as a complete table and replace the old one entirely.
                if (change.Standings is not null)
                    Standings = change.Standings.ToList();
                break;
            case "team_changed":
                if (change.Team is not null)
                {
                    Teams.RemoveAll(t => t.Id == change.Team.Id);
                    Teams.Add(change.Team);
                    Teams.Sort((a, b) => a.StartingRank.CompareTo(b.StartingRank));
                }
                break;
            case "team_match_changed":
                if (change.TeamMatch is not null)
                {
                    // Upsert by Id; unlike players and teams, team matches are not sorted.
                    TeamMatches.RemoveAll(m => m.Id == change.TeamMatch.Id);
                    TeamMatches.Add(change.TeamMatch);
                }
                break;
        }
    }

    /// <summary>Offene Runde (current) aus dem Turnier-Meta-Feld.</summary>
    public RoundDto? CurrentRound
    {
        get
        {
            lock (_lock)
            {
                // Without a tournament, round number 0 is searched for.
                var nr = Tournament?.CurrentRound ?? 0;
                return Rounds.FirstOrDefault(r => r.RoundNumber == nr);
            }
        }
    }

    public PlayerDto? PlayerByTpId(int tpId)
    {
        lock (_lock)
        {
            // Returns null when no player has that TpId.
            return Players.FirstOrDefault(p => p.TpId == tpId);
        }
    }
}
