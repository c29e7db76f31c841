using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pribeno.Sync.Protocol;

/// <summary>
/// Generiertes STJ-Manifest für alle Sync.Protocol-DTOs. Source-Gen statt
/// Reflection, damit Trimming/AOT sauber bleibt.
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
