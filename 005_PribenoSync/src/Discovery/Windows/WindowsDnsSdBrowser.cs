/*
 * Browses for _pribeno._tcp services via DNS-SD and turns native callbacks into HostFound and
 * HostLost events. Start issues the browse request and holds the callback delegate in a field
 * while native code may call it. OnBrowseResult reads each instance, updates _known keyed by the
 * full instance name, and frees the native instance. Stop cancels the browse, keeps the delegate
 * referenced briefly and clears _known without raising HostLost.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Pribeno.Sync.Discovery.Windows;

[SupportedOSPlatform("windows10.0.17763")]
public sealed class WindowsDnsSdBrowser : IServiceBrowser, IDisposable
{
	public event EventHandler<DiscoveredHost>? HostFound;
	public event EventHandler<DiscoveredHost>? HostLost;

	private readonly ConcurrentDictionary<string, DiscoveredHost> _known = new();
	private DnsSdNativeMethods.DNS_SERVICE_BROWSE_REQUEST _request;
	private DnsSdNativeMethods.DNS_SERVICE_CANCEL _cancel;
	private DnsSdNativeMethods.DNS_SERVICE_BROWSE_CALLBACK? _callback;
	private bool _running;

	public void Start()
	{
		if (_running) return;

		// Der Browser wertet alle eingehenden Records selbst aus.
		_callback = OnBrowseResult;

		_request = new DnsSdNativeMethods.DNS_SERVICE_BROWSE_REQUEST
		{
			Version        = DnsSdNativeMethods.DNS_QUERY_REQUEST_VERSION2,
			InterfaceIndex = 0,
			QueryName      = "_pribeno._tcp.local",
			pBrowseCallback = _callback,
			pQueryContext  = IntPtr.Zero
		};

		int rc = DnsSdNativeMethods.DnsServiceBrowse(ref _request, ref _cancel);
		if (rc != DnsSdNativeMethods.DNS_REQUEST_PENDING)
		{
			_callback = null;
			throw new InvalidOperationException($"DnsServiceBrowse fehlgeschlagen (Code {rc}).");
		}

		_running = true;
	}

	public void Stop()
	{
		if (!_running) return;
		_running = false;

		try { DnsSdNativeMethods.DnsServiceBrowseCancel(ref _cancel); }
		catch { }
		DnsSdCallbackKeeper.KeepAlive(_callback);
		_callback = null;
		_known.Clear();
	}

	public void Dispose() => Stop();

	private void OnBrowseResult(uint status, IntPtr context, IntPtr pInstance)
	{
		if (pInstance == IntPtr.Zero) return;
		// After Stop, or on a nonzero status, the instance is only freed, so late callbacks raise
		// no events.
		if (!_running || status != 0) { TryFree(pInstance); return; }

		try
		{
			var (instance, host, port, props, ip4) =
				DnsSdNativeMethods.ReadInstance(pInstance);

			if (string.IsNullOrEmpty(instance)) return;

			// The display name is the first label with underscores turned back into spaces:
			// "Tisch_1._pribeno._tcp.local" gives "Tisch 1".
			string name = instance.Split('.')[0].Replace('_', ' ');

			// Port 0 bedeutet, dass der Anbieter sein Verzeichnis verlässt.
			if (port == 0)
			{
				if (_known.TryRemove(instance, out var gone))
					HostLost?.Invoke(this, gone);
				return;
			}

			var found = new DiscoveredHost(
				InstanceName:    name,
				HostName:        host,
				Address:         ip4 ?? host,
				Port:            port,
				ProtocolVersion: props.TryGetValue("pv", out var pv) && int.TryParse(pv, out var v) ? v : 0,
				TournamentName:  props.TryGetValue("tn", out var tn) ? tn : name);

			// Records compare by value, so an unchanged repeat announcement raises no HostFound,
			// while any changed field, such as a new port, does.
			bool changed = !_known.TryGetValue(instance, out var prev) || prev != found;
			_known[instance] = found;
			if (changed) HostFound?.Invoke(this, found);
		}
		finally
		{
			TryFree(pInstance);
		}
	}

	private static void TryFree(IntPtr pInstance)
	{
		try { DnsSdNativeMethods.DnsServiceFreeInstance(pInstance); } catch { }
	}
}
