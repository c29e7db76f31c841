using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pribeno.Sync.Protocol;

/// <summary>
/// Centralised <see cref="JsonSerializerContext"/> for the
/// LAN-sync wire format. Sits at the seam between the typed
/// envelope/payload records and the bytes that go over the
/// WebSocket; both directions go through
/// <c>JsonSerializer.Serialize(value, SyncJsonContext.Default.X)</c>
/// so we get source-generated, AOT-friendly serialisation with
/// snake-case property naming.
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
internal partial class SyncJsonContext : JsonSerializerContext
{
}
