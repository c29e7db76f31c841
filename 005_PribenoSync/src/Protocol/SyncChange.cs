/*
 * Builds host-to-client change events in which the Kind string tells clients which optional
 * payload field holds data. Each factory method pairs one fixed kind string with its payload and
 * leaves every other field null.
 */
using Pribeno.Sync.Protocol;

namespace Pribeno.Sync.Protocol;

/// <summary>
/// A change event sent from the host to connected clients.
/// </summary>
public sealed record SyncChange(
    string Kind,
    PairingDto? Pairing = null,
    int? RoundNumber = null,
    PlayerDto? Player = null,
    TournamentDto? Tournament = null,
    List<StandingDto>? Standings = null,
    TeamDto? Team = null,
    TeamMatchDto? TeamMatch = null)
{
    /// <summary>
    /// Pairing changes are the only kind that sets two fields: the pairing and its round number.
    /// </summary>
    public static SyncChange ForPairing(PairingDto pairing, int roundNumber) =>
        new("pairing_changed", Pairing: pairing, RoundNumber: roundNumber);

    public static SyncChange ForPlayer(PlayerDto player) =>
        new("player_changed", Player: player);

    public static SyncChange ForTournament(TournamentDto tournament) =>
        new("tournament_changed", Tournament: tournament);

    /// <summary>
    /// Standings changes carry a whole list rather than a single entry.
    /// </summary>
    public static SyncChange ForStandings(List<StandingDto> standings) =>
        new("standings_changed", Standings: standings);

    public static SyncChange ForTeam(TeamDto team) =>
        new("team_changed", Team: team);

    public static SyncChange ForTeamMatch(TeamMatchDto match) =>
        new("team_match_changed", TeamMatch: match);
}
