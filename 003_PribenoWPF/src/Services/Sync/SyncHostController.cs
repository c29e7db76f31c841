using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.Sync.Discovery;
using Pribeno.Sync.Host;
using Pribeno.Sync.Protocol;

namespace Pribeno.WPF.Services.Sync;

/// <summary>
/// Composition root for the tournament's host side: binds the
/// <see cref="SyncSession"/> settings to the <see cref="SyncHostService"/> (e.g. <c>Enabled = false</c> means
/// no TCP listener).
/// Lives in the WPF project (not Sync) because it touches EF Core / the data layer, which the Sync project must
/// stay free of.
/// </summary>
public sealed class SyncHostController : IDisposable
{
    /// <summary>
    /// The data context is shared with the UI thread; it is only touched from the UI thread or
    /// through the dispatcher.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly Dispatcher _dispatcher;
    private readonly Tournament _tournament;
    private SyncHostCoordinator? _coordinator;
    private IServiceAnnouncer? _announcer;

    public SyncHostController(AppDbContext db, Dispatcher dispatcher, Tournament tournament)
    {
        _db = db;
        _dispatcher = dispatcher;
        _tournament = tournament;
        // Runs in the constructor, so Session is never null and always has a uid, token, join
        // code, port and announce name.
        Session = EnsureSession();
    }

    /// <summary>Produces the network beacon announcer. Injected by the app shell.</summary>
    public Func<IServiceAnnouncer>? AnnouncerFactory { get; set; }

    public SyncHostService? Host { get; private set; }
    public SyncSession Session { get; }
    public bool IsRunning => Host?.IsRunning ?? false;

    public event EventHandler? ClientsChanged;
    public event EventHandler? DataChangedByClient;
    public event EventHandler? RunningChanged;

    private SyncSession EnsureSession()
    {
        // Only the first row is used; there is one sync session per database.
        var session = _db.SyncSessions.FirstOrDefault();
        if (session is null)
        {
            session = new SyncSession();
            _db.SyncSessions.Add(session);
        }
        var changed = false;
        if (string.IsNullOrEmpty(session.TournamentUid)) { session.TournamentUid = Guid.NewGuid().ToString(); changed = true; }
        if (string.IsNullOrEmpty(session.Token)) { session.Token = SyncToken.Generate(); changed = true; }
        if (string.IsNullOrEmpty(session.JoinCode)) { session.JoinCode = JoinCode.Generate(); changed = true; }
        // Zero or negative means unset; such a port is replaced with the default 47230 and saved.
        if (session.Port <= 0) { session.Port = 47230; changed = true; }
        if (string.IsNullOrEmpty(session.AnnounceName)) { session.AnnounceName = _tournament.Name; changed = true; }
        // A new row has Id 0 until saved, so it is persisted even when every field was already
        // filled.
        if (changed || session.Id == 0) _db.SaveChanges();
        // Seeds the cache read by the network thread; a null JSON becomes the empty string, which
        // means no known clients.
        _knownClientsCache = session.KnownClientsJson ?? "";
        return session;
    }

    public async Task StartAsync()
    {
        // Calling it again while running does nothing, so a repeat start never opens a second
        // listener.
        if (IsRunning) return;
        _coordinator = new SyncHostCoordinator(_db, _dispatcher, Session.TournamentUid);
        _coordinator.DataChangedByClient += (s, e) => DataChangedByClient?.Invoke(this, e);
        var host = new SyncHostService(
            _coordinator,
            new SyncHostOptions
            {
                Token = Session.Token,
                JoinCode = Session.JoinCode,
                TournamentUid = Session.TournamentUid,
                TournamentName = _tournament.Name,
                Port = Session.Port,
                ResolveKnownClient = ResolveKnownClient,
                MaxClients = LicenseService.Instance.MaxSyncClients,
            });
        // Must be set before the host starts, because the coordinator's save handler publishes
        // through it.
        _coordinator.Host = host;
        host.ClientsChanged += (s, e) => ClientsChanged?.Invoke(this, e);
        try
        {
            await host.StartAsync();
        }
        catch
        {
            // On a failed start everything is torn down and the error is rethrown, so Host stays
            // null and IsRunning stays false.
            _coordinator.Dispose();
            _coordinator = null;
            await host.DisposeAsync();
            throw;
        }
        // Host is only assigned after a successful start; a failed attempt leaves the controller
        // stopped.
        Host = host;

        // Best effort: announce the tournament on the local network. A failing announcer (no network, port
        // permission) must not keep the host from running.
        if (AnnouncerFactory is not null)
        {
            try
            {
                _announcer = AnnouncerFactory();
                // host.BoundPort is announced rather than Session.Port, since the port actually
                // bound is the one clients must reach.
                await _announcer.StartAsync(new ServiceAnnouncement(
                    Session.AnnounceName,
                    host.BoundPort,
                    new Dictionary<string, string>
                    {
                        ["tn"] = _tournament.Name,
                        ["hn"] = Environment.MachineName,
                        ["pv"] = "1",
                    }));
            }
            catch
            {
                if (_announcer is not null)
                {
                    try { await _announcer.DisposeAsync(); } catch { /* best effort */ }
                }
                _announcer = null;
            }
        }
        RunningChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task StopAsync()
    {
        // Captured before teardown so RunningChanged is raised only when something was actually
        // stopped.
        var wasRunning = Host is not null;
        if (_announcer is not null)
        {
            try { await _announcer.StopAsync(); } catch { /* never crash on shutdown */ }
            await _announcer.DisposeAsync();
            _announcer = null;
        }
        if (Host is not null)
        {
            await Host.DisposeAsync();
            Host = null;
        }
        _coordinator?.Dispose();
        _coordinator = null;
        if (wasRunning) RunningChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Synchronous best-effort stop for app shutdown paths.</summary>
    public void StopBlocking()
    {
        try
        {
            // Runs on the thread pool so that a StopAsync continuation never needs the blocked UI
            // thread. Shutdown waits at most 5 seconds, and a timeout is not reported.
            Task.Run(StopAsync).Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // best effort (e.g. port still listening); never crash the app on shutdown
        }
    }

    public void Dispose() => StopBlocking();

    // --- setting mutations: persist to SyncSession; if running, restart the service to apply ---

    public async Task SetEnabledAsync(bool enabled)
    {
        Session.Enabled = enabled;
        _db.SaveChanges();
        // Enabling while already running returns early in StartAsync; disabling when not running
        // raises no event.
        if (enabled) await StartAsync();
        else await StopAsync();
    }

    public async Task RenewTokenAsync()
    {
        // The join code is renewed together with the token, so both old pairing credentials stop
        // working.
        Session.Token = SyncToken.Generate();
        Session.JoinCode = JoinCode.Generate();
        _db.SaveChanges();
        if (IsRunning)
        {
            // Settings only reach the service when it is constructed, so a running host is
            // restarted to apply them.
            await StopAsync();
            await StartAsync();
        }
    }

    public async Task SetPortAsync(int port)
    {
        // Ports below 1024 and above 65535 are ignored, and so is an unchanged value, which avoids
        // a needless restart.
        if (port is < 1024 or > 65535 || port == Session.Port) return;
        Session.Port = port;
        _db.SaveChanges();
        if (IsRunning)
        {
            await StopAsync();
            await StartAsync();
        }
    }

    public async Task SetAnnounceNameAsync(string name)
    {
        name = name.Trim();
        // An empty or unchanged name is ignored after trimming.
        if (name.Length == 0 || name == Session.AnnounceName) return;
        Session.AnnounceName = name;
        _db.SaveChanges();
        if (IsRunning)
        {
            await StopAsync();
            await StartAsync();
        }
    }

    /// <summary>
    /// Rename/role changes are persisted in <see cref="SyncSession.KnownClientsJson"/>, keyed by the client's
    /// stable id, so the host recognises a returning device even after the app or Wi-Fi restarted. A connected
    /// client is also updated in memory so the list reflects it right away.
    /// </summary>
    public void RenameClient(ConnectedClientInfo client, string newName)
    {
        var known = LoadKnownClients();
        // A rename keeps the remembered role, and a role change keeps the remembered name; a
        // missing side stays null.
        known[client.ClientId] = new KnownClientEntry(newName, known.TryGetValue(client.ClientId, out var prev) ? prev.Role : null);
        SaveKnownClients(known);
        Host?.RenameClient(client.SessionId, newName);
    }

    public void SetClientRole(ConnectedClientInfo client, SyncRole role)
    {
        var known = LoadKnownClients();
        known[client.ClientId] = new KnownClientEntry(known.TryGetValue(client.ClientId, out var prev) ? prev.Name : null,
            SyncRoleCodec.ToWire(role));
        SaveKnownClients(known);
        Host?.SetClientRole(client.SessionId, role);
    }

    /// <summary>Forget a remembered client for good (e.g. a scanner to retire) — it is removed from the known
    /// list and, if currently connected, kicked.</summary>
    public void RemoveClient(ConnectedClientInfo client)
    {
        var known = LoadKnownClients();
        known.Remove(client.ClientId);
        SaveKnownClients(known);
        // Removal from the saved list happens first, so a kicked device that reconnects is treated
        // as unknown.
        Host?.KickClient(client.SessionId);
    }

    private Dictionary<string, KnownClientEntry> LoadKnownClients()
    {
        // Unreadable JSON gives an empty map, so the next save overwrites it rather than failing.
        if (string.IsNullOrWhiteSpace(Session.KnownClientsJson))
            return new Dictionary<string, KnownClientEntry>();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, KnownClientEntry>>(Session.KnownClientsJson)
                   ?? new Dictionary<string, KnownClientEntry>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, KnownClientEntry>();
        }
    }

    private void SaveKnownClients(Dictionary<string, KnownClientEntry> clients)
    {
        Session.KnownClientsJson = JsonSerializer.Serialize(clients);
        _db.SaveChanges();
        // The cache is refreshed only after the save succeeds, so the network thread never sees
        // unsaved entries.
        _knownClientsCache = Session.KnownClientsJson;
    }

    /// <summary>
    /// Called by the host from the network thread, so it reads the cached string and never touches
    /// Session.
    /// </summary>
    private KnownClientInfo? ResolveKnownClient(string clientId)
    {
        if (!LoadKnownClientsSnapshot().TryGetValue(clientId, out var entry)) return null;
        return new KnownClientInfo(entry.Name, entry.Role is null ? null : SyncRoleCodec.Parse(entry.Role));
    }

    /// <summary>Cached copy of the known-clients JSON — deserialized on demand so the
    /// network thread never reads the same object graph EF Core may be materializing on the UI thread.</summary>
    private volatile string _knownClientsCache = "";

    private Dictionary<string, KnownClientEntry> LoadKnownClientsSnapshot()
    {
        var json = _knownClientsCache;
        if (json.Length == 0) return new Dictionary<string, KnownClientEntry>();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, KnownClientEntry>>(json)
                   ?? new Dictionary<string, KnownClientEntry>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, KnownClientEntry>();
        }
    }

    private sealed record KnownClientEntry(string? Name, string? Role);

    public string BuildQrPayload(string hostIp)
    {
        // Before the host starts, the configured port is used; once it runs, the bound port is
        // used.
        var port = IsRunning ? Host!.BoundPort : Session.Port;
        return "pribeno-sync://v1"
               + $"?host={Uri.EscapeDataString(hostIp)}"
               + $"&port={port}"
               + $"&token={Uri.EscapeDataString(Session.Token)}"
               + $"&name={Uri.EscapeDataString(Session.AnnounceName)}";
    }
}
