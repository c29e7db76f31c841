using System.Text.Json.Serialization;

namespace Pribeno.Sync.Protocol;

/// <summary>
/// Source-generierter JSON-Kontext für das Sync-Wire-Protokoll.
/// Snake-Case-Naming, Null-Felder werden weggelassen.
/// </summary>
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
