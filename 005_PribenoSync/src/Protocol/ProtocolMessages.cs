/*
 * Declares immutable payload records for the sync protocol, each binding its properties to fixed
 * camelCase JSON keys through JsonPropertyName so System.Text.Json reads and writes the same wire
 * names whatever naming policy is configured.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pribeno.Sync.Protocol;

/// <summary>
/// When a key is absent from incoming JSON, the matching constructor parameter gets its default, so
/// these strings can arrive null despite their non-nullable types.
/// </summary>
public sealed record WelcomePayload(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("sessionEpoch")] string SessionEpoch,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("tournamentUid")] string TournamentUid,
    [property: JsonPropertyName("resume")] string Resume);

public sealed record JoinRejectedPayload(
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("message")] string Message);

/// <summary>
/// PairingId, TeamMatchId and Board are nullable, so a submission may leave any of them unset; with
/// default serializer options an unset one is written as JSON null.
/// </summary>
public sealed record ResultSubmitPayload(
    [property: JsonPropertyName("eventId")] string EventId,
    [property: JsonPropertyName("target")] string Target,
    [property: JsonPropertyName("pairingId")] int? PairingId,
    [property: JsonPropertyName("teamMatchId")] int? TeamMatchId,
    [property: JsonPropertyName("board")] int? Board,
    [property: JsonPropertyName("result")] string Result);

/// <summary>
/// Seq is a 64-bit long, so sequence values beyond the int range still round-trip.
/// </summary>
public sealed record ResultAcceptedPayload(
    [property: JsonPropertyName("eventId")] string EventId,
    [property: JsonPropertyName("seq")] long Seq);

public sealed record ResultRejectedPayload(
    [property: JsonPropertyName("eventId")] string EventId,
    [property: JsonPropertyName("reasonCode")] string ReasonCode,
    [property: JsonPropertyName("message")] string Message);

public sealed record RoleChangedPayload(
    [property: JsonPropertyName("role")] string Role);

public sealed record PairingPublishedPayload(
    [property: JsonPropertyName("roundNumber")] int RoundNumber,
    [property: JsonPropertyName("pairings")] List<PairingDto> Pairings,
    [property: JsonPropertyName("teamMatches")] List<TeamMatchDto> TeamMatches);

public sealed record StateUpdatePayload(
    [property: JsonPropertyName("changes")] List<SyncChange> Changes);
