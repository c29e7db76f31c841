/*
 * Immutable positional records describe a tournament: players, rounds of board pairings, standings
 * and teams, all linked to players through the shared TpId.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pribeno.Sync.Protocol;

/// <summary>
/// Points is a double, so fractional scores fit; a null Rating means no rating value is given.
/// </summary>
public sealed record PlayerDto(
    int     TpId,
    int     StartingRank,
    string  FirstName,
    string  LastName,
    string  Title,
    string  Club,
    int?    Rating,
    double  Points,
    bool    IsWithdrawn,
    bool    IsAbsent);

public sealed record RoundDto(
    int               RoundNumber,
    List<PairingDto>  Pairings);

/// <summary>
/// Either colour's TpId can be null, so a pairing may have only one player.
/// </summary>
public sealed record PairingDto(
    int     Id,
    int     Board,
    int?    WhiteTpId,
    int?    BlackTpId,
    string? Result,
    int     TieBreakCount);

public sealed record StandingDto(
    int          Rank,
    int          TpId,
    double       Points,
    List<double> Tiebreaks);

/// <summary>
/// Members point back to players by TpId; the elimination round and bracket position are nullable.
/// </summary>
public sealed record TeamDto(
    int                  Id,
    string               Name,
    string               Club,
    int                  StartingRank,
    double               MatchPoints,
    double               BoardPoints,
    double               BerlinerPoints,
    bool                 IsEliminated,
    int?                 EliminatedInRound,
    int?                 BracketPosition,
    List<TeamMemberDto>  Members);

/// <summary>A team member: the tournament player and the board order in the team.</summary>
public sealed record TeamMemberDto(
    int     TpId,
    int     BoardOrder);
