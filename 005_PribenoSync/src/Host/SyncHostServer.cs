/*
 * Holds per-connection state for WebSocket sync clients: each ClientSession keeps its socket,
 * identity, role, timestamps, a cancellation source and an outbound message queue, and ToInfo
 * copies these into a ConnectedClientInfo record. PendingSubmit pairs a session with a submitted
 * result, and SubmitOutcome carries either acceptance with an optional sequence number or a
 * rejection reason.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using Pribeno.Sync.Protocol;

namespace Pribeno.Sync.Host;

public sealed record ConnectedClientInfo(
    Guid SessionId,
    string ClientId,
    string Name,
    string Ip,
    SyncRole Role,
    DateTime ConnectedUtc,
    DateTime LastSeenUtc);

internal sealed class ClientSession
{
    public Guid Id { get; } = Guid.NewGuid();
    public WebSocket Socket { get; }
    public string ClientId { get; }
    public string Name { get; set; }
    public string Ip { get; }
    public SyncRole Role { get; set; }
    public DateTime ConnectedUtc { get; }
    public DateTime LastSeenUtc { get; set; }
    public CancellationTokenSource Cts { get; } = new();
    /// <summary>
    /// SingleReader promises the channel that only one consumer drains this queue, while any number
    /// of threads may enqueue.
    /// </summary>
    public Channel<string> SendQueue { get; } = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions { SingleReader = true });

    public ClientSession(WebSocket socket, string clientId, string name, string ip, SyncRole role)
    {
        Socket = socket;
        ClientId = clientId;
        Name = name;
        Ip = ip;
        Role = role;
        ConnectedUtc = DateTime.UtcNow;
        LastSeenUtc = ConnectedUtc;
    }

    /// <summary>
    /// TryWrite on an unbounded channel fails only after the writer is completed, and the result is
    /// ignored, so later messages are dropped.
    /// </summary>
    public void Enqueue(string json) => SendQueue.Writer.TryWrite(json);

    public ConnectedClientInfo ToInfo() =>
        new(Id, ClientId, Name, Ip, Role, ConnectedUtc, LastSeenUtc);
}

internal sealed record PendingSubmit(ClientSession Session, ResultSubmitPayload Payload);

public sealed record SubmitOutcome(bool Accepted, long? Seq, string? RejectReason, string? RejectMessage)
{
    public static SubmitOutcome Ok(long? seq = null) => new(true, seq, null, null);
    public static SubmitOutcome Reject(string reasonCode, string? message = null) =>
        new(false, null, reasonCode, message);
}
