using System.Net;
using Pribeno.Sync.Protocol;

namespace Pribeno.Sync.Host;

/// <summary>Start-Einstellungen des Sync-Hosts.</summary>
public sealed class SyncHostOptions
{
    public string Token { get; init; } = "";
    public string JoinCode { get; init; } = "";
    public string TournamentUid { get; init; } = "";
    public string TournamentName { get; init; } = "";
    /// <summary>0 = vom Betriebssystem gewählter Port.</summary>
    public int Port { get; init; }
    public IPAddress ListenAddress { get; init; } = IPAddress.Any;
    public int MaxClients { get; init; } = 1;
    /// <summary>Vom Turnierleiter gespeicherte Rolle und Namen eines bekannten Clients.</summary>
    public Func<string, KnownClientInfo?>? ResolveKnownClient { get; init; }
}

public sealed record KnownClientInfo(string? NameOverride, SyncRole? Role);

/// <summary>Liefert dem Host den Turnierstand und wendet eingereichte Ergebnisse an.</summary>
public interface ISyncStateProvider
{
    Task<TournamentSnapshotDto> BuildSnapshotAsync();
    Task<SubmitOutcome> ApplyResultAsync(ResultSubmitPayload submit);
}

/// <summary>Die letzten veröffentlichten Ereignisse mit fortlaufender Sequenznummer, für Delta-Nachholen.</summary>
public sealed class SessionEventLog(int capacity)
{
    private readonly LinkedList<(long Seq, string Json)> _entries = new();
    private readonly object _lock = new();

    public long LastSeq { get; private set; }

    public (long Seq, string Json) Append(Func<long, string> encode)
    {
        lock (_lock)
        {
            var seq = LastSeq + 1;
            var json = encode(seq);
            _entries.AddLast((seq, json));
            if (_entries.Count > capacity) _entries.RemoveFirst();
            LastSeq = seq;
            return (seq, json);
        }
    }

    /// <summary>False, wenn Einträge nach <paramref name="seq"/> schon verdrängt sind oder seq in der Zukunft liegt.</summary>
    public bool TryGetSince(long seq, out List<string> missed)
    {
        lock (_lock)
        {
            missed = _entries.Where(e => e.Seq > seq).Select(e => e.Json).ToList();
            var oldest = _entries.First?.Value.Seq ?? LastSeq + 1;
            return seq <= LastSeq && seq >= oldest - 1;
        }
    }
}

/// <summary>Merkt sich die Antwort je Ereigniskennung, damit ein wiederholtes Einreichen dieselbe Antwort erhält.</summary>
public sealed class SubmitDeduplicator(int capacity)
{
    private readonly Dictionary<string, string> _replies = new();
    private readonly Queue<string> _order = new();
    private readonly object _lock = new();

    public bool TryGetCached(string eventId, out string reply)
    {
        lock (_lock) return _replies.TryGetValue(eventId, out reply!);
    }

    public void Store(string eventId, string reply)
    {
        lock (_lock)
        {
            if (_replies.TryAdd(eventId, reply)) _order.Enqueue(eventId);
            while (_order.Count > capacity) _replies.Remove(_order.Dequeue());
        }
    }
}
