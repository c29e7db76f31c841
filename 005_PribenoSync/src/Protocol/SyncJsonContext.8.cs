using Pribeno.Sync.Protocol.ServerToClient;
using System.Text.Json.Serialization;

namespace Pribeno.Sync.Protocol;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]
[JsonSerializable(typeof(SyncEnvelope))]
// Client -> Server
[JsonSerializable(typeof(HelloPayload))]
[JsonSerializable(typeof(ResultSubmitPayload))]
// Server -> Client
[JsonSerializable(typeof(WelcomePayload))]
[JsonSerializable(typeof(JoinRejectedPayload))]
[JsonSerializable(typeof(ResultAcceptedPayload))]
[JsonSerializable(typeof(ResultRejectedPayload))]
[JsonSerializable(typeof(RoleChangedPayload))]
[JsonSerializable(typeof(PairingPublishedPayload))]
[JsonSerializable(typeof(StateUpdatePayload))]
[JsonSerializable(typeof(TournamentSnapshotDto))]
internal partial class SyncJsonContext : JsonSerializerContext
{
}
