/*
 * Declares the payload records that the sync protocol exchanges, plus a source-generated
 * System.Text.Json context for them. The context writes property names in lower snake case, so
 * ProtocolVersion becomes protocol_version and LastSeq becomes last_seq. When writing, it leaves
 * out any property whose value is null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pribeno.Sync.Protocol;

/// <summary>
/// Groups the tournament with its rounds, players, pairings and standings, and travels inside
/// WelcomePayload.
/// </summary>
public sealed record TournamentSnapshotDto(
    TournamentDto Tournament,
    List<RoundDto> Rounds,
    List<PlayerDto> Players,
    List<PairingDto> Pairings,
    List<StandingDto> Standings);

/// <summary>
/// Token, JoinCode, LastSeq and LastEpoch are nullable, so any left null are missing from the
/// serialized JSON rather than written as null.
/// </summary>
public sealed record HelloPayload(
    int ProtocolVersion,
    string? Token,
    string? JoinCode,
    string ClientId,
    string ClientName,
    string AppVersion,
    long? LastSeq,
    string? LastEpoch);

/// <summary>
/// LastSeq defaults to null, so a welcome built without it carries no last_seq field.
/// </summary>
public sealed record WelcomePayload(
    string SyncEpoch,
    string ServerId,
    string Role,
    TournamentSnapshotDto Snapshot,
    long? LastSeq = null);

public sealed record JoinRejectedPayload(string Reason, string Message);

public sealed record ResultSubmitPayload(
    string AssignmentId,
    string WhitePlayerId,
    string BlackPlayerId,
    string DesiredPoints,
    string TournamentSyncId);

public sealed record ResultAcceptedPayload(
    string SubmissionId,
    string AssignmentId,
    long Version,
    string Epoch,
    string ForPlayerId);

public sealed record ResultRejectedPayload(
    string SubmissionId,
    string AssignmentId,
    string Reason,
    string Message);

public sealed record RoleChangedPayload(string NewRole, string Message);

public sealed record StateUpdatePayload(long Seq, List<SyncChange> Changes);

/// <summary>
/// TeamBoards is nullable and is dropped from the JSON when null.
/// </summary>
public sealed record PairingPublishedPayload(
    string PairingId,
    string RoundSyncId,
    List<string> WhitePlayerIds,
    List<string> BlackPlayerIds,
    string Status,
    string MaterialEpoch,
    List<TeamBoardDto>? TeamBoards);

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(SyncEnvelope))]
[JsonSerializable(typeof(HelloPayload))]
[JsonSerializable(typeof(WelcomePayload))]
[JsonSerializable(typeof(JoinRejectedPayload))]
[JsonSerializable(typeof(ResultSubmitPayload))]
[JsonSerializable(typeof(ResultAcceptedPayload))]
[JsonSerializable(typeof(ResultRejectedPayload))]
[JsonSerializable(typeof(RoleChangedPayload))]
[JsonSerializable(typeof(PairingPublishedPayload))]
[JsonSerializable(typeof(StateUpdatePayload))]
[JsonSerializable(typeof(TournamentSnapshotDto))]
internal partial class SyncJsonContext : JsonSerializerContext;
