using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Pribeno.Sync.Protocol;

/// <summary>Rolle eines Teilnehmers: Ergebnisse eingeben oder nur anzeigen.</summary>
public enum SyncRole { Display, Input }

/// <summary>Mannschaftskampf im Snapshot und in state_update/pairing_published.</summary>
public sealed record TeamMatchDto(
    int Id, int RoundNumber, int MatchNumber, int HomeTeamId, int AwayTeamId,
    double HomeMatchPoints, double AwayMatchPoints, double HomeBoardPoints, double AwayBoardPoints,
    double HomeBerlinerPoints, double AwayBerlinerPoints, bool IsComplete,
    int MatchType, int KoTieBreakCount, bool HomeTeamAdvanced, List<TeamBoardDto> Boards);

/// <summary>Ein Brett eines Mannschaftskampfs; Result in der Schreibweise von <see cref="GameResultCodec"/>.</summary>
public sealed record TeamBoardDto(
    int Board, int? WhiteTpId, int? BlackTpId, bool HomeIsWhite, string Result, string? WhiteName, string? BlackName);

/// <summary>Hülle jeder Nachricht: Typ, optionale Sequenznummer des Ereignisprotokolls und Nutzlast.</summary>
public sealed record SyncEnvelope(string Type, long? Seq, JsonElement? Payload);

/// <summary>Kodiert und dekodiert Nachrichten im Wire-Format (snake_case, null-Felder weggelassen).</summary>
public static class SyncWire
{
    private static readonly JsonSerializerOptions Options = new(SyncJsonContext.Default.Options)
    {
        TypeInfoResolver = JsonTypeInfoResolver.Combine(SyncJsonContext.Default, new DefaultJsonTypeInfoResolver()),
    };

    public static string Encode(string type) => Encode<object?>(type, null, null);

    public static string Encode<T>(string type, T payload, long? seq = null) =>
        JsonSerializer.Serialize(new SyncEnvelope(type, seq,
            payload is null ? null : JsonSerializer.SerializeToElement(payload, Options)), Options);

    public static SyncEnvelope? TryDecodeEnvelope(string json)
    {
        try { return JsonSerializer.Deserialize<SyncEnvelope>(json, Options) is { Type: not null } e ? e : null; }
        catch (JsonException) { return null; }
    }

    public static T? TryDecodePayload<T>(SyncEnvelope envelope)
    {
        if (envelope.Payload is not { } payload) return default;
        try { return payload.Deserialize<T>(Options); }
        catch (JsonException) { return default; }
    }
}
