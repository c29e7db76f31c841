namespace Pribeno.Sync.Discovery;

/// <summary>Macht einen laufenden Host im lokalen Netz bekannt.</summary>
public interface IServiceAnnouncer : IAsyncDisposable
{
    Task StartAsync(ServiceAnnouncement announcement);
    Task StopAsync();
}

/// <summary>Sucht Hosts im lokalen Netz.</summary>
public interface IServiceBrowser
{
    event EventHandler<DiscoveredHost>? HostFound;
    event EventHandler<DiscoveredHost>? HostLost;
    void Start();
    void Stop();
}
