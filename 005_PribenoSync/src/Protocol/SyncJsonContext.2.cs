using System.Text.Json.Serialization;
using Pribeno.Core;

namespace Pribeno.Sync.Protocol;

// Source-generated context so AOT-published server binaries serialise the protocol types
// with the snake_case wire form and without null-valued properties.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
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
