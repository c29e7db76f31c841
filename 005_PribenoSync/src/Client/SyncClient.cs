using Pribeno.Sync.Protocol;

namespace Pribeno.Sync.Client;

/// <summary>Verbindungsdaten eines Clients zum TD-Host.</summary>
public sealed record SyncClientOptions(
    string Host,
    int Port,
    string Token,
    string JoinCode,
    string ClientId,
    string ClientName,
    string AppVersion,
    string? OutboxPath = null);

/// <summary>Ergebnis des Beitritts zu einem Turnier.</summary>
public sealed record JoinResult(bool Success, string? RejectReason, SyncRole Role, string? TournamentUid);
