/*
 * Keeps one WebSocket connection to the host and a local replica of its state. ConnectAsync
 * performs the first join. After success, RunAsync receives and applies messages on a background
 * task. When the connection drops, RunAsync joins again every three seconds, resending the last
 * seen sequence and session epoch. Submitted results stay in a persistent outbox until the host
 * accepts or rejects them, and each join resends all of them. All sends share one lock, because
 * pings, resends and submissions can run at the same time.
 */
using System.Net.WebSockets;
using System.Text;
using Pribeno.Sync.Protocol;

namespace Pribeno.Sync.Client;

/// <summary>
/// Reconnecting is set only by the background loop, after a join has already succeeded once.
/// </summary>
public enum SyncConnectionState { Disconnected, Connecting, Connected, Reconnecting }

/// <summary>Antwort des Hosts auf ein eingereichtes Ergebnis.</summary>
public sealed class ResultAckEventArgs(string eventId, bool accepted, string? reasonCode, string? message) : EventArgs
{
    public string EventId { get; } = eventId;
    public bool Accepted { get; } = accepted;
    public string? ReasonCode { get; } = reasonCode;
    public string? Message { get; } = message;
}

/// <summary>
/// Client-Seite des LAN-Sync: tritt per hello (Token oder Beitrittscode) bei, hält die Replik aktuell,
/// puffert eingereichte Ergebnisse in der Outbox, bis der Host sie bestätigt, und verbindet sich nach
/// einem Abbruch neu (mit Delta ab der zuletzt gesehenen Sequenz).
/// </summary>
public sealed class SyncClientService(SyncClientOptions options) : IAsyncDisposable
{
    /// <summary>
    /// Cancelled only in DisposeAsync. That cancellation stops the receive loop, the pinger, the
    /// reconnect delay and pending sends.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private ClientWebSocket? _socket;
    /// <summary>
    /// Created at the first welcome and kept across reconnects. Its path comes from the options or,
    /// failing that, from the tournament uid in the welcome.
    /// </summary>
    private ClientOutbox? _outbox;
    /// <summary>
    /// A ClientWebSocket allows only one send in progress at a time, so every send waits here
    /// first.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Session epoch from the last welcome, sent back in the next hello.
    /// </summary>
    private string? _epoch;
    private Task? _loop;

    public ClientReplica Replica { get; } = new();
    public SyncRole Role { get; private set; } = SyncRole.Display;
    public SyncConnectionState State { get; private set; } = SyncConnectionState.Disconnected;
    /// <summary>
    /// Reads 0 before the first join, because the outbox does not exist yet.
    /// </summary>
    public int PendingCount => _outbox?.Count ?? 0;

    public event EventHandler? StateChanged;
    public event EventHandler<ResultAckEventArgs>? ResultAcknowledged;

    /// <summary>
    /// Formatted with "N", giving 32 hex digits without hyphens.
    /// </summary>
    public static string NewEventId() => Guid.NewGuid().ToString("N");

    /// <summary>Erster Beitritt; bei Erfolg laufen Empfang und Wiederverbindung im Hintergrund weiter.</summary>
    public async Task<JoinResult> ConnectAsync()
    {
        SetState(SyncConnectionState.Connecting);
        JoinResult result;
        try { result = await JoinAsync(_cts.Token); }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or HttpRequestException)
        {
            // Network failures and cancellation during the first join all become the reason
            // "unreachable".
            result = new JoinResult(false, "unreachable", Role, null);
        }
        if (!result.Success)
        {
            SetState(SyncConnectionState.Disconnected);
            return result;
        }
        // A skipped update is fetched again by reconnecting: the hello carries the last seen
        // sequence, and the host answers with the missed entries or a new snapshot.
        Replica.GapDetected += (_, _) => _socket?.Abort();
        // The background loop starts only after a successful join. A failed ConnectAsync leaves
        // nothing running.
        _loop = Task.Run(() => RunAsync(_cts.Token));
        return result;
    }

    private async Task<JoinResult> JoinAsync(CancellationToken ct)
    {
        // Each join disposes the previous socket and opens a new one to the sync/v1 path of the
        // configured host and port.
        _socket?.Dispose();
        _socket = new ClientWebSocket();
        await _socket.ConnectAsync(new Uri($"ws://{options.Host}:{options.Port}/sync/v1"), ct);
        await SendAsync(SyncWire.Encode("hello", new HelloPayload(1, options.Token, options.JoinCode,
            options.ClientId, options.ClientName, options.AppVersion,
            Replica.HasSnapshot ? Replica.LastSeq : null, _epoch)), ct);

        // A close from the host yields null, which decodes to no envelope and ends up as
        // "unreachable".
        var envelope = SyncWire.TryDecodeEnvelope(await ReceiveAsync(ct) ?? "");
        if (envelope?.Type != "welcome" || SyncWire.TryDecodePayload<WelcomePayload>(envelope) is not { } welcome)
        {
            var rejected = envelope is null ? null : SyncWire.TryDecodePayload<JoinRejectedPayload>(envelope);
            // The reason comes from a decodable rejection payload. Anything else, including a
            // malformed reply, reports "unreachable".
            return new JoinResult(false, rejected?.Reason ?? "unreachable", Role, null);
        }

        // Without a delta the host sends a new snapshot; updates queued before it are dropped
        // instead of being taken for a gap.
        if (welcome.Resume != "delta") Replica.Reset();
        _epoch = welcome.SessionEpoch;
        Role = SyncRoleCodec.Parse(welcome.Role);
        _outbox ??= new ClientOutbox(options.OutboxPath ?? ClientOutbox.DefaultPath(welcome.TournamentUid));
        // Connected is set before the outbox is replayed, so SubmitResult may send new results
        // directly while the replay is running.
        SetState(SyncConnectionState.Connected);
        // Everything still unconfirmed is sent again; the host answers repeats from its cache.
        foreach (var pending in _outbox.Pending)
            await SendAsync(SyncWire.Encode("result_submit", pending), ct);
        return new JoinResult(true, null, Role, welcome.TournamentUid);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The linked source ends the pinger either with this connection or with disposal.
            using var pings = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var pinger = PingAsync(pings.Token);
            try
            {
                string? json;
                while ((json = await ReceiveAsync(ct)) is not null) Handle(json);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            pings.Cancel();
            // The pinger's own cancellation or send failure is ignored, since the connection is
            // already over.
            try { await pinger; } catch { /* ended with the connection */ }
            // Disposal ends the loop here, without an attempt to reconnect.
            if (ct.IsCancellationRequested) break;

            SetState(SyncConnectionState.Reconnecting);
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), ct);
                    // A join that the host rejects also returns false here, so the loop keeps
                    // retrying every three seconds until a join succeeds or the service is
                    // disposed.
                    if ((await JoinAsync(ct)).Success) break;
                }
                catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or HttpRequestException) { }
            }
        }
    }

    private async Task PingAsync(CancellationToken ct)
    {
        // The host drops a session that stays silent for 25 seconds.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        // The first ping goes out ten seconds after the connection starts, well within the host's
        // timeout.
        while (await timer.WaitForNextTickAsync(ct))
            await SendAsync(SyncWire.Encode("ping"), ct);
    }

    private void Handle(string json)
    {
        var envelope = SyncWire.TryDecodeEnvelope(json);
        if (envelope is null) return;
        // A missing sequence number becomes 0.
        long seq = envelope.Seq ?? 0;
        // Unknown message types and payloads that fail to decode fall through and are ignored.
        switch (envelope.Type)
        {
            case "state_snapshot" when SyncWire.TryDecodePayload<TournamentSnapshotDto>(envelope) is { } snapshot:
                Replica.ApplySnapshot(snapshot, seq);
                break;
            case "state_update" when SyncWire.TryDecodePayload<StateUpdatePayload>(envelope) is { } update:
                Replica.ApplyUpdate(update, seq);
                break;
            case "pairing_published" when SyncWire.TryDecodePayload<PairingPublishedPayload>(envelope) is { } published:
                Replica.ApplyPairingPublished(published, seq);
                break;
            case "role_changed" when SyncWire.TryDecodePayload<RoleChangedPayload>(envelope) is { } role:
                Role = SyncRoleCodec.Parse(role.Role);
                StateChanged?.Invoke(this, EventArgs.Empty);
                break;
            case "result_accepted" when SyncWire.TryDecodePayload<ResultAcceptedPayload>(envelope) is { } accepted:
                // Accepted and rejected results both leave the outbox, so a rejected result is not
                // sent again.
                _outbox?.Remove(accepted.EventId);
                ResultAcknowledged?.Invoke(this, new ResultAckEventArgs(accepted.EventId, true, null, null));
                break;
            case "result_rejected" when SyncWire.TryDecodePayload<ResultRejectedPayload>(envelope) is { } rejected:
                _outbox?.Remove(rejected.EventId);
                ResultAcknowledged?.Invoke(this, new ResultAckEventArgs(rejected.EventId, false, rejected.ReasonCode, rejected.Message));
                break;
        }
    }

    /// <summary>Puffert das Ergebnis (nach dem Beitritt) und sendet es, solange eine Verbindung besteht.</summary>
    public void SubmitResult(ResultSubmitPayload submit)
    {
        (_outbox ?? throw new InvalidOperationException("not joined")).Add(submit);
        // The result is already in the outbox at this point. If the send below fails or no
        // connection exists, the next successful join resends it.
        StateChanged?.Invoke(this, EventArgs.Empty);
        if (State == SyncConnectionState.Connected)
            _ = SendAsync(SyncWire.Encode("result_submit", submit), _cts.Token)
                .ContinueWith(t => _ = t.Exception, TaskScheduler.Default);
    }

    private async Task SendAsync(string json, CancellationToken ct)
    {
        // Throws before the first join, when no socket exists yet.
        var socket = _socket ?? throw new InvalidOperationException("not connected");
        await _sendLock.WaitAsync(ct);
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, ct); }
        finally { _sendLock.Release(); }
    }

    private async Task<string?> ReceiveAsync(CancellationToken ct)
    {
        var socket = _socket!;
        // A message can span several frames. The frames are read in 16 KiB chunks until
        // EndOfMessage and then decoded as one UTF-8 string.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        // GetBuffer avoids a copy, and the length limits decoding to the bytes actually written.
        return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
    }

    private void SetState(SyncConnectionState state)
    {
        State = state;
        // Raised on the calling thread, which is a thread-pool thread when the background loop
        // changes the state.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the loop before the socket is closed. The close handshake is
        // tried only while the socket is still open.
        _cts.Cancel();
        if (_loop is not null) try { await _loop; } catch { /* ending */ }
        if (_socket is { State: WebSocketState.Open })
            try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "leave", CancellationToken.None); } catch { /* best effort */ }
        _socket?.Dispose();
        SetState(SyncConnectionState.Disconnected);
    }
}
