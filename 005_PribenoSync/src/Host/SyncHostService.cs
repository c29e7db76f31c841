/*
 * Runs a Kestrel WebSocket server that lets LAN clients join a session, receive the host's event
 * stream and submit results. StartAsync binds a port, then starts one submit worker and one
 * stale-session sweeper. Each connection goes through AuthenticateAsync, which reads hello and
 * registers the session, then runs a send loop that drains the session's queue alongside a receive
 * loop that handles ping and result_submit. Submissions pass through a single-reader channel to
 * ProcessSubmitsAsync, which applies them one at a time and caches each outcome by event id.
 * _publishLock makes log appends, broadcasts and a joining client's catch-up happen in one order.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pribeno.Core.Licensing;
using Pribeno.Sync.Protocol;

namespace Pribeno.Sync.Host;

/// <summary>
/// Der LAN-Sync-Host (ADR-002). Eine minimale ASP.NET-Core-WebSocket-Anwendung in der eigenen
/// Pribeno-Instanz: Sessions authentifizieren, Ergebnisse serialisiert annehmen (ein
/// Konsument, keine nebenläufigen SQLite-Schreiber — ADR-002 §"Keine nebenläufigen
/// Schreibtransaktionen"), jede Annahme einmal im SessionEventLog aufzeichnen und per
/// state_update an alle Clients verteilen.
/// </summary>
/// <remarks>
/// <para>Protokoll/Authentifizierung: docs/interfaces/sync-protocol-v1.md, docs/decisions/ADR-002-lan-sync-protocol-v1.md.</para>
/// </remarks>
public sealed class SyncHostService : IAsyncDisposable
{
    private readonly ISyncStateProvider _stateProvider;
    private readonly SyncHostOptions _options;
    private WebApplication? _app;
    private CancellationTokenSource? _cts;
    private Task? _submitWorker;
    private Task? _sweeper;

    /// <summary>
    /// ReceiveTextAsync gives up once a message grows past 131072 bytes and returns null, which
    /// callers treat like a closed connection.
    /// </summary>
    private const int MaxMessageBytes = 128 * 1024;
    /// <summary>
    /// When TryGetSince on this log fails, a reconnecting client gets a full snapshot instead of a
    /// delta.
    /// </summary>
    private readonly SessionEventLog _log = new(500);
    /// <summary>
    /// Maps an event id to the already encoded outcome JSON, so a repeated submission gets the
    /// identical reply without being applied again.
    /// </summary>
    private readonly SubmitDeduplicator _dedup = new(5000);
    /// <summary>
    /// Keyed by the remote IP string; only failed token or join-code checks are registered against
    /// it.
    /// </summary>
    private readonly JoinRateLimiter _rateLimiter = new();
    /// <summary>
    /// Keyed by the per-connection session Id, not by ClientId, so a reconnect of the same client
    /// is a new entry that replaces the old one.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ClientSession> _sessions = new();
    /// <summary>
    /// Used as a set of ClientIds; the byte value carries no meaning.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _kickedClientIds = new();
    /// <summary>
    /// Not readonly because StartAsync creates a fresh channel on each start: StopAsync completes
    /// the writer, and a completed channel accepts no more writes.
    /// </summary>
    private Channel<PendingSubmit> _submits =
        Channel.CreateUnbounded<PendingSubmit>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Guards log append plus broadcast, and the check, catch-up and registration of a joining
    /// session, so a joiner cannot miss an event published in between.
    /// </summary>
    private readonly object _publishLock = new();

    public SyncHostService(ISyncStateProvider stateProvider, SyncHostOptions options)
    {
        _stateProvider = stateProvider;
        _options = options;
    }

    /// <summary>Session-Epoch der laufenden Instanz; ändert sich bei jedem Start des Hosts.</summary>
    public Guid SessionEpoch { get; private set; }

    /// <summary>Der tatsächlich gebundene Port (für Port 0 = dynamisch, ADR-002 §"Port").</summary>
    public int BoundPort { get; private set; }

    /// <summary>
    /// StopAsync clears _app first, so this is already false while shutdown is still running.
    /// </summary>
    public bool IsRunning => _app is not null;

    /// <summary>Thread-sichere Kopie der aktuell verbundenen Teilnehmer (UI bindet daran).</summary>
    public IReadOnlyList<ConnectedClientInfo> Clients =>
        _sessions.Values.Select(s => s.ToInfo()).OrderBy(c => c.ConnectedUtc).ToList();

    /// <summary>Wird bei Ein-/Austritt, Rollenwechsel und Umbenennung ausgelöst.</summary>
    public event EventHandler? ClientsChanged;

    /// <summary>
    /// Startet den Host. Bei belegtem Port (nur relevant bei festem Port) werden bis zu 10
    /// Folge-Ports versucht (ADR-002 §"Port" / P29.2).
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_app is not null) throw new InvalidOperationException("Sync-Host läuft bereits.");
        LicenseService.Instance.RequireFeature(Feature.MultiDeviceSync);
        // A new epoch on every start means a client reporting an older epoch never gets a delta
        // and falls back to a snapshot.
        SessionEpoch = Guid.NewGuid();
        _cts = new CancellationTokenSource();

        Exception? lastError = null;
        // Example: Port 5000 tries 5000 through 5010; Port 0 makes one attempt and lets the OS
        // choose.
        var attempts = _options.Port == 0 ? 1 : 11;  // Port 0 = dynamisch, keine Wiederholung
        for (var offset = 0; offset < attempts && _app is null; offset++)
        {
            // Only address-in-use failures are swallowed; any other startup exception leaves the
            // loop and propagates to the caller.
            try { _app = await BuildAndStartAsync(_options.Port == 0 ? 0 : _options.Port + offset, ct); }
            catch (Exception ex) when (IsAddressInUse(ex))
            {
                lastError = ex;
                // Versuche den nächsten Port.
            }
        }
        // Rethrows the last address-in-use exception if every port was taken.
        if (_app is null) throw lastError ?? new InvalidOperationException("Sync-Host konnte nicht starten.");

        // With Port 0 this is the only way to learn the port the OS actually assigned.
        BoundPort = ResolveBoundPort(_app);
        _submits = Channel.CreateUnbounded<PendingSubmit>(new UnboundedChannelOptions { SingleReader = true });
        // The worker needs the new channel, so it must start after the channel is replaced.
        _submitWorker = Task.Run(ProcessSubmitsAsync);
        _sweeper = Task.Run(SweepStaleSessionsAsync);
    }

    /// <summary>Stoppt den Host: Endpunkte und WebSockets werden geschlossen.</summary>
    public async Task StopAsync()
    {
        var app = _app;
        if (app is null) return;
        _app = null;

        // Cancelling the host token ends the sweeper and every connection's linked token.
        _cts?.Cancel();
        // Completing the writer lets ProcessSubmitsAsync drain what is queued and then leave its
        // loop.
        _submits.Writer.TryComplete();
        // Sessions are cancelled and cleared here; their own finally blocks then fail TryRemove,
        // so ClientsChanged is raised once, just below.
        foreach (var session in _sessions.Values) session.Cts.Cancel();
        _sessions.Clear();
        RaiseClientsChanged();

        // Gives Kestrel at most 3 seconds to shut down gracefully.
        using (var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
        {
            try { await app.StopAsync(stopCts.Token); } catch { /* best effort */ }
        }
        await app.DisposeAsync();

        // Waits at most 2 seconds per background task and continues even if it is still running.
        if (_submitWorker is not null)
            try { await Task.WhenAny(_submitWorker, Task.Delay(TimeSpan.FromSeconds(2))); } catch { /* best effort */ }
        if (_sweeper is not null)
            try { await Task.WhenAny(_sweeper, Task.Delay(TimeSpan.FromSeconds(2))); } catch { /* best effort */ }
        _submitWorker = null;
        _sweeper = null;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task<WebApplication> BuildAndStartAsync(int port, CancellationToken ct)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Listens only on the configured address, on the port chosen for this attempt.
        builder.WebHost.ConfigureKestrel(k => k.Listen(_options.ListenAddress, port));

        var app = builder.Build();
        app.UseWebSockets();

        // The info response is serialized once per build and returned unchanged for every request.
        var infoJson = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["name"] = _options.TournamentName,
            ["protocol_version"] = 1,
        });
        app.MapGet("/sync/v1/info", () => Results.Text(infoJson, "application/json"));
        // Every request on this path, WebSocket or not, goes to HandleWebSocketAsync.
        app.Map("/sync/v1", HandleWebSocketAsync);

        await app.StartAsync(ct);
        return app;
    }

    private static bool IsAddressInUse(Exception ex)
    {
        // Kestrel meldet einen belegten Port als SocketException oder als interne
        // AddressInUseException, ggf. verpackt als InnerException.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            // Walks the InnerException chain because Kestrel may wrap the socket error.
            if (e is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.AddressAlreadyInUse })
                return true;
            // Compared by type name because that type is not public.
            if (e.GetType().Name == "AddressInUseException") return true; // Kestrel-interne Klasse
        }
        return false;
    }

    private static int ResolveBoundPort(WebApplication app)
    {
        var addresses = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?.Addresses;
        var first = addresses?.FirstOrDefault();
        // Returns 0 when no address is reported or the first one does not parse as an absolute
        // URI.
        return first is not null && Uri.TryCreate(first, UriKind.Absolute, out var uri) ? uri.Port : 0;
    }

    /// <summary>
    /// Setzt die Rolle eines Teilnehmers. Bei unveränderter Rolle geschieht nichts (keine Ereignisveröffentlichung).
    /// </summary>
    public void SetClientRole(Guid sessionId, SyncRole role)
    {
        if (!_sessions.TryGetValue(sessionId, out var session) || session.Role == role) return;
        session.Role = role;
        // Only the affected client is told. The worker reads the role when it processes a
        // submission, so submissions already queued are judged under the new role.
        session.Enqueue(SyncWire.Encode("role_changed", new RoleChangedPayload(SyncRoleCodec.ToWire(role))));
        RaiseClientsChanged();
    }

    public void RenameClient(Guid sessionId, string name)
    {
        if (!_sessions.TryGetValue(sessionId, out var session)) return;
        // Changes only the host-side name; nothing is sent to the client.
        session.Name = name;
        RaiseClientsChanged();
    }

    public void KickClient(Guid sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out var session)) return;
        // Recorded by ClientId, so a later hello from the same client is rejected as kicked until
        // ReadmitClient removes it.
        _kickedClientIds[session.ClientId] = 1;   // nicht wieder aufnehmen
        // Cancelling ends the connection's loops; its finally block removes the session and raises
        // ClientsChanged.
        session.Cts.Cancel();
    }

    /// <summary>Hebt die Kick-Sperre eines Clients auf.</summary>
    public void ReadmitClient(string clientId) => _kickedClientIds.TryRemove(clientId, out _);

    /// <summary>Zeichnet eine Zustandsänderung im Ereignisprotokoll auf und verteilt sie an alle Clients.</summary>
    public long PublishStateUpdate(List<SyncChange> changes)
    {
        lock (_publishLock)
        {
            // Append hands the new sequence number to the encoder, so each message carries its own
            // seq, and the lock keeps broadcast order equal to seq order.
            var (seq, json) = _log.Append(s => SyncWire.Encode("state_update", new StateUpdatePayload(changes), s));
            Broadcast(json);
            return seq;
        }
    }

    /// <summary>Zeichnet eine veröffentlichte Paarung im Ereignisprotokoll auf und verteilt sie an alle Clients.</summary>
    public long PublishPairingPublished(PairingPublishedPayload payload)
    {
        lock (_publishLock)
        {
            var (seq, json) = _log.Append(s => SyncWire.Encode("pairing_published", payload, s));
            Broadcast(json);
            return seq;
        }
    }

    /// <summary>
    /// Only enqueues; each session's send loop does the socket I/O, so a slow client does not hold
    /// _publishLock.
    /// </summary>
    private void Broadcast(string json)
    {
        foreach (var session in _sessions.Values)
            session.Enqueue(json);
    }

    private async Task HandleWebSocketAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            // A plain HTTP request to the WebSocket path gets 400 and no upgrade.
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var ip = context.Connection.RemoteIpAddress?.ToString() ?? "?";
        // Falls back to no cancellation when _cts was never created.
        var hostCt = _cts?.Token ?? CancellationToken.None;

        ClientSession? session = null;

        try
        {
            session = await AuthenticateAsync(socket, ip, hostCt);
            if (session is null) return;

            // Fires on host stop, kick, sweeper timeout or replacement by a newer connection of
            // the same client.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(hostCt, session.Cts.Token);

            Task sendTask = SendLoopAsync(session, linked.Token);

            // Returns on timeout, close frame, oversize message or cancellation; the send loop is
            // then cancelled.
            await ReceiveLoopAsync(session, linked.Token);

            linked.Cancel();
            try { await sendTask; } catch { /* Send-Loop endet, sobald der Kanal geschlossen wird. */ }
        }
        catch (OperationCanceledException) { /* Host-Stopp oder Kick. */ }
        catch (WebSocketException) { /* Verbindung abgebrochen. */ }
        finally
        {
            // TryRemove fails for sessions already removed by replacement or StopAsync, which
            // avoids a second ClientsChanged.
            if (session is not null && _sessions.TryRemove(session.Id, out _))
                RaiseClientsChanged();

            if (socket.State == WebSocketState.Open)
            {
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None); } catch { /* best effort */ }
            }
        }
    }

    /// <summary>
    /// Erwartet ein hello mit Token oder Beitrittscode, prüft Version, Rate-Limit, Kick-Sperre und
    /// Teilnehmerlimit und sendet welcome samt Delta oder Snapshot.
    /// </summary>
    private async Task<ClientSession?> AuthenticateAsync(WebSocket socket, string ip, CancellationToken ct)
    {
        // A client has 10 seconds to send hello or the connection is dropped without a reply.
        var helloJson = await ReceiveTextAsync(socket, TimeSpan.FromSeconds(10), ct);
        if (helloJson is null) return null;

        var envelope = SyncWire.TryDecodeEnvelope(helloJson);
        var hello = envelope?.Type == "hello" ? SyncWire.TryDecodePayload<HelloPayload>(envelope) : null;
        if (hello is null || string.IsNullOrEmpty(hello.ClientId))
        {
            await RejectAsync(socket, "invalid_token", "hello erwartet");
            return null;
        }
        if (hello.ProtocolVersion != 1)
        {
            await RejectAsync(socket, "version_mismatch", "Host-Protokollversion 1");
            return null;
        }
        // Checked before the credentials, so a blocked IP is refused even with a correct token.
        if (_rateLimiter.IsBlocked(ip))
        {
            await RejectAsync(socket, "rate_limited", null);
            return null;
        }
        // Either the session token or the join code is enough.
        if (!SyncToken.Matches(_options.Token, hello.Token) && !JoinCode.Matches(_options.JoinCode, hello.JoinCode))
        {
            _rateLimiter.RegisterFailure(ip);
            await RejectAsync(socket, "invalid_token", null);
            return null;
        }
        if (_kickedClientIds.ContainsKey(hello.ClientId))
        {
            await RejectAsync(socket, "kicked", null);
            return null;
        }

        // Eine ältere Verbindung desselben Clients wird durch die neue ersetzt.
        foreach (var stale in _sessions.Values.Where(s => s.ClientId == hello.ClientId))
        {
            if (_sessions.TryRemove(stale.Id, out var removed))
                removed.Cts.Cancel();
        }

        // A cheap early check; it is repeated under the lock because concurrent joins can fill the
        // last slot.
        if (_sessions.Count >= _options.MaxClients)
        {
            await RejectAsync(socket, "client_limit", $"max. {_options.MaxClients}");
            return null;
        }

        // A known client keeps its stored role and name override; others join as Input with the
        // name from hello.
        var known = _options.ResolveKnownClient?.Invoke(hello.ClientId);
        var role = known?.Role ?? SyncRole.Input;
        var name = string.IsNullOrWhiteSpace(known?.NameOverride) ? hello.ClientName : known.NameOverride;
        var session = new ClientSession(socket, hello.ClientId, name, ip, role);

        List<string>? missed = null;
        bool delta;
        var full = false;
        lock (_publishLock)
        {
            // Delta only when the epoch matches, LastSeq is present and the log still holds
            // everything after it. Example: the same epoch with LastSeq 40 queues welcome and then
            // every logged entry after 40.
            delta = hello.LastEpoch == SessionEpoch.ToString()
                && hello.LastSeq is long lastSeq
                && _log.TryGetSince(lastSeq, out missed);

            // Queue order is send order, so welcome always goes out before any catch-up entry.
            session.Enqueue(SyncWire.Encode("welcome", new WelcomePayload(
                1,
                SessionEpoch.ToString(),
                SyncRoleCodec.ToWire(role),
                _options.TournamentUid,
                delta ? "delta" : "snapshot")));
            if (delta)
            {
                foreach (var entry in missed!)
                    session.Enqueue(entry);
            }
            // All registrations happen here under the lock, so the count check and insert cannot
            // race with another join.
            full = _sessions.Count >= _options.MaxClients;
            if (!full) _sessions[session.Id] = session;
        }

        // The queued welcome is never sent because no send loop runs for this session; the
        // rejection is written to the socket directly.
        if (full)
        {
            await RejectAsync(socket, "client_limit", $"max. {_options.MaxClients}");
            return null;
        }

        // The snapshot is built outside the lock and tagged with the log's last sequence number read
        // before building. Events published since then are queued again behind it.
        if (!delta)
        {
            // The seq is read before the snapshot is built, and the build runs outside the lock so
            // publishing is not blocked meanwhile.
            var snapshotSeq = _log.LastSeq;
            var snapshot = await _stateProvider.BuildSnapshotAsync();
            lock (_publishLock)
            {
                // The snapshot message carries snapshotSeq; entries logged after it are queued
                // behind it.
                session.Enqueue(SyncWire.Encode("state_snapshot", snapshot, snapshotSeq));
                if (_log.TryGetSince(snapshotSeq, out var later))
                    foreach (var entry in later!) session.Enqueue(entry);
            }
        }

        RaiseClientsChanged();
        return session;
    }

    /// <summary>Lehnt einen Beitritt per join_rejected ab und schließt die Verbindung.</summary>
    private static async Task RejectAsync(WebSocket socket, string reason, string? message)
    {
        try
        {
            // Written straight to the socket, then closed with PolicyViolation and the reason as
            // close description; any failure is ignored.
            var bytes = SyncWire.Encode("join_rejected", new JoinRejectedPayload(reason, message));
            await SendTextAsync(socket, bytes, CancellationToken.None);
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None);
        }
        catch { /* best effort */ }
    }

    private async Task ReceiveLoopAsync(ClientSession session, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && session.Socket.State == WebSocketState.Open)
        {
            // Any message resets the 25 seconds; a client that stays silent that long ends its own
            // receive loop.
            var json = await ReceiveTextAsync(session.Socket, TimeSpan.FromSeconds(25), ct);
            if (json is null) return; // 25-s-Frist oder Close-Frame
            // Read by the sweeper to find silent sessions.
            session.LastSeenUtc = DateTime.UtcNow;

            var envelope = SyncWire.TryDecodeEnvelope(json);
            // Messages that do not decode as an envelope are ignored without closing the
            // connection.
            if (envelope is null) continue;

            switch (envelope.Type)
            {
                case "ping":
                    // Jede Nachricht hält die 25 s; ping bedarf keines weiteren Zustands.
                    session.Enqueue(SyncWire.Encode("pong"));
                    break;

                case "result_submit":
                    var submit = SyncWire.TryDecodePayload<ResultSubmitPayload>(envelope);
                    if (submit is null || string.IsNullOrEmpty(submit.EventId)) continue;
                    // Answers known duplicates right away without queuing them for the worker.
                    if (_dedup.TryGetCached(submit.EventId, out var cached))
                    {
                        session.Enqueue(cached); // Duplikat-Ausgang reproduzieren, nichts erneut anwenden.
                    }
                    else
                    {
                        // On an unbounded channel this fails only after StopAsync completed the
                        // writer, so the submission is silently dropped then.
                        _submits.Writer.TryWrite(new PendingSubmit(session, submit));
                    }
                    break;

                default:
                    break; // Unbekannte Nachrichtentypen werden ignoriert.
            }
        }
    }

    private static async Task SendLoopAsync(ClientSession session, CancellationToken ct)
    {
        // Ends by OperationCanceledException when the linked token is cancelled.
        await foreach (var json in session.SendQueue.Reader.ReadAllAsync(ct))
            await SendTextAsync(session.Socket, json, ct);
    }

    /// <summary>
    /// Einziger Konsument des Ergebniskanals: Einreichungen werden nacheinander angewendet, damit
    /// nie zwei Schreiber gleichzeitig auf die Datenbank zugreifen (ADR-002 §"Host-Validierung in genau einer Fassung").
    /// </summary>
    private async Task ProcessSubmitsAsync()
    {
        // No token here: the loop ends only when the writer is completed and the channel is
        // drained.
        await foreach (var pending in _submits.Reader.ReadAllAsync())
        {
            var eventId = pending.Payload.EventId!;
            try
            {
                // Zweimal einreichen erzeugt einen vollkommen gleichen Ergebnisausgang (ADR-002 §"dieselbe Ergebniskennung").
                if (_dedup.TryGetCached(eventId, out var cached))
                {
                    pending.Session.Enqueue(cached);
                    continue;
                }

                SubmitOutcome outcome;
                // Display clients are rejected without touching the state provider.
                if (pending.Session.Role != SyncRole.Input)
                {
                    outcome = SubmitOutcome.Reject("role_display");
                }
                else
                {
                    outcome = await _stateProvider.ApplyResultAsync(pending.Payload);
                }

                string json;
                if (outcome.Accepted)
                {
                    // Falls back to the log's current last seq when the provider reports no seq.
                    json = SyncWire.Encode("result_accepted", new ResultAcceptedPayload(eventId, outcome.Seq ?? _log.LastSeq));
                }
                else
                {
                    json = SyncWire.Encode("result_rejected", new ResultRejectedPayload(eventId, outcome.RejectReason, outcome.RejectMessage));
                }
                // Accepted and rejected outcomes are both cached; the exception path below caches
                // nothing, so a resubmission after an error is applied again.
                _dedup.Store(eventId, json);
                pending.Session.Enqueue(json);
            }
            catch (Exception ex)
            {
                // Fehler beim Anwenden werden als ungültiges Ergebnis gemeldet.
                var json = SyncWire.Encode("result_rejected", new ResultRejectedPayload(eventId, "invalid_result", ex.Message));
                pending.Session.Enqueue(json);
            }
        }
    }

    private async Task SweepStaleSessionsAsync()
    {
        var ct = _cts!.Token;
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Checked every 5 seconds against a 25-second deadline, so a silent session is
                // cancelled between 25 and 30 seconds after its last message.
                var deadline = DateTime.UtcNow.AddSeconds(-25);
                foreach (var session in _sessions.Values)
                    if (session.LastSeenUtc < deadline) session.Cts.Cancel();
            }
        }
        catch (OperationCanceledException) { }
    }

    private static async Task SendTextAsync(WebSocket socket, string json, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        // Sends the whole message as one text frame.
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
    }

    private static async Task<string?> ReceiveTextAsync(WebSocket socket, TimeSpan timeout, CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout is linked to the caller's token, so either one ends the wait.
        timeoutCts.CancelAfter(timeout);
        // Messages larger than the 16 KiB buffer arrive in several reads and are collected in the
        // stream.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeoutCts.Token);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
                if (message.Length > MaxMessageBytes) return null;
            } while (!result.EndOfMessage);
            // GetBuffer avoids a copy; only the written length is decoded.
            return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
        }
        catch (OperationCanceledException) { return null; }
        catch (WebSocketException) { return null; }
    }

    /// <summary>
    /// Raised on whichever thread made the change, including connection and worker threads.
    /// </summary>
    private void RaiseClientsChanged()
        => ClientsChanged?.Invoke(this, EventArgs.Empty);
}
