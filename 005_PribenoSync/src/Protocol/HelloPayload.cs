using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pribeno.Sync.Protocol;

/// <summary>
/// Hello payload sent by the client right after the WebSocket
/// endpoint is upgraded.
/// </summary>
public sealed record HelloPayload(int ProtocolVersion, string? Token, string? JoinCode,
    string ClientId, string ClientName, string AppVersion, long? LastSeq, string? LastEpoch);
