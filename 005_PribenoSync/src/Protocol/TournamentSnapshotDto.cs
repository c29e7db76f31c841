using Pribeno.Sync.Protocol;

namespace Pribeno.Sync.Protocol;

/// <summary>
/// Full snapshot of a tournament, sent to clients on initial connection.
/// </summary>
public sealed record TournamentSnapshotDto(
    TournamentDto Tournament,
    List<PlayerDto> Players,
    List<RoundDto> Rounds,
    List<StandingDto> Standings,
    List<TeamDto> Teams,
    List<TeamMatchDto> TeamMatches);
